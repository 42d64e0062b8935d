using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// Takes a window positions and sizes and packs into single well formed nice friendly integer ready to be passed into settings file. This thing also checks that returned size and position will fit into available screens when unpacked.
    /// </summary>
    public static class WindowPositionHelper
    {
        /// <summary>
        /// "packs" the position which is <see cref="Point"/> into a single unsigned integer.
        /// </summary>
        /// <param name="location">location of window</param>
        public static uint EncodePosition(Point location)
        {
            // Casting through short keeps negative coordinates, such as screens left of or above
            // the primary one, in 16 bits. For example, (-10, 20) packs to 0x0014FFF6.
            uint packed = (ushort)(short)location.Y;
            packed <<= 0x10;
            packed |= ((ushort)(short)location.X);
            return packed;
        }

        /// <summary>
        /// takes the packed location and extracts plain xy point out of it
        /// </summary>
        /// <param name="packed">packed location</param>
        public static Point DecodePosition(uint packed)
        {
            // Casting to short sign-extends each half again, restoring the negative values.
            return new Point((short)(packed & 0xFFFF), (short)(packed >> 0x10));
        }

        /// <summary>
        /// "packs" the size
        /// size is <see cref="Size"/> most of the time here is no reason for window size be either negative nor large number therefore packed signed integer stores unsigned value of size.
        /// </summary>
        /// <param name="size">size to pack</param>
        public static uint EncodeSize(Size size)
        {
            // The halves are not masked, so a width above 65535 would spill into the height bits.
            uint packed = (uint)size.Height;
            packed <<= 0x10;
            packed |= (uint)size.Width;
            return packed;
        }

        /// <summary>
        /// takes the packed size and extracts the <see cref="Size"/> out of it.
        /// </summary>
        /// <param name="packed">packed value</param>
        public static Size DecodeSize(uint packed)
        {
            return new Size((ushort)(packed & 0xFFFF), (ushort)(packed >> 0x10));
        }

        /// <summary>
        /// takes the location and checks is it safe to use it as WinForms form position - make sure it appears on one of the screens. 
        /// this is done by checking that form is at least partially intersects with working area of one of the screens.
        /// </summary>
        /// <remarks>
        /// this is here intentionally not to be associated with concrete form, so that this is entirely reusable function.
        /// </remarks>
        /// <param name="location">location to check</param>
        /// <param name="size">size to check</param>
        public static Point GetSafeLocation(Point location, Size size)
        {
            // Only a strip at the top of the window is tested, at least 100 pixels wide and 40
            // pixels high. A window counts as visible when this strip reaches a working area.
            var rect = new Rectangle(location.X, location.Y, Math.Max(size.Width,100), 40);

            foreach (var screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(rect))
                {
                    // window appears at least partially within bounds of one off the screen
                    // we'll allow it to appear here
                    return location;
                }
            }

            // if we're checking it against single screen environment it is obvious it won't work there
            // therefore forcing this window into the viewport
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // A window off every screen is placed 60 pixels inside the primary screen's working
            // area.
            return new Point(workingArea.X + 60, workingArea.Y + 60);
        }

        /// <summary>
        /// make sure the specified size is not smaller than minimal size which can be used by calling client and also it fits into current available working space.
        /// </summary>
        /// <param name="location">location window will be placed at</param>
        /// <param name="size">window size to check</param>
        /// <param name="minSize">minimal available size</param>
        public static Size GetSafeSize(Point location, Size size, Size minSize)
        {
            // The minimum is applied first and the screen limit second, so a working area smaller
            // than minSize wins.
            if (size.Width < minSize.Width) size.Width = minSize.Width;
            if (size.Height < minSize.Height) size.Height = minSize.Height;

            // The screen containing the window's location sets the limit, not the primary screen.
            var desktopBounds = Screen.FromPoint(location);
            var workingArea = desktopBounds.WorkingArea;

            if (size.Width > workingArea.Width) size.Width = workingArea.Width;
            if (size.Height > workingArea.Height) size.Height = workingArea.Height;
            return size;
        }
    }
}
