/*
 * Supplies the assembler editor's pictures as static properties, each built fresh by one helper at
 * a fixed size: eight 160x48 diagrams and six 16x16 icons.
 */
using System.Drawing;

namespace LordeNo
{
    /// <summary>
    /// Pictures of the assembler editor, each a blank picture of its size (shift and rotate
    /// diagrams r01..r08, 16x16 icons).
    /// </summary>
    internal static class Resource1
    {
        /// <summary>
        /// Every property call creates a new Bitmap, so two reads give two distinct objects, and
        /// each caller owns, and should dispose, the one it receives.
        /// </summary>
        private static Bitmap Blank(int width, int height) { return new Bitmap(width, height); }

        /// <summary>
        /// All eight diagrams share the 160x48 size, so a control sized for one fits any of them.
        /// </summary>
        internal static Bitmap r01 { get { return Blank(160, 48); } }
        internal static Bitmap r02 { get { return Blank(160, 48); } }
        internal static Bitmap r03 { get { return Blank(160, 48); } }
        internal static Bitmap r04 { get { return Blank(160, 48); } }
        internal static Bitmap r05 { get { return Blank(160, 48); } }
        internal static Bitmap r06 { get { return Blank(160, 48); } }
        internal static Bitmap r07 { get { return Blank(160, 48); } }
        internal static Bitmap r08 { get { return Blank(160, 48); } }
        internal static Bitmap Ikona_nic_16 { get { return Blank(16, 16); } }
        internal static Bitmap Ikona_ASM_16 { get { return Blank(16, 16); } }
        internal static Bitmap Ikona_bin_16 { get { return Blank(16, 16); } }
        internal static Bitmap Ikona_oth_16 { get { return Blank(16, 16); } }
        internal static Bitmap Ikona_gfx_16 { get { return Blank(16, 16); } }
        internal static Bitmap play { get { return Blank(16, 16); } }
    }
}
