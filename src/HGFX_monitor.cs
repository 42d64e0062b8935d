/*
 * Opens a window that shows ULA's HGFX state and refreshes it on a timer. Every 250 ms it reads,
 * by reflection, every public static field of ULA whose name starts with HGFX_, plus
 * Z80.HGFX_FastMode, and lists them as name = value lines. On close it stops the timer and sets
 * ZXspectrumForm.HGFXMon to null.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>The HGFX registers and mode as ULA holds them (its public HGFX_ fields).</summary>
    public class HGFX_monitor : Form
    {
        TextBox Info = new TextBox();
        /// <summary>
        /// A Windows Forms timer, so Tim_Tick runs on the UI thread and can set the text box
        /// directly.
        /// </summary>
        Timer Tim = new Timer();

        public HGFX_monitor()
        {
            Text = "HGFX monitor";
            ClientSize = new Size(300, 600);
            Info.Multiline = Info.ReadOnly = true;
            Info.ScrollBars = ScrollBars.Vertical;
            Info.Dock = DockStyle.Fill;
            Info.Font = new Font(FontFamily.GenericMonospace, 9);
            Controls.Add(Info);
            Tim.Interval = 250;
            Tim.Tick += Tim_Tick;
            Tim.Start();
        }

        void Tim_Tick(object sender, EventArgs e)
        {
            string S = "FastMode = " + Z80.HGFX_FastMode + "\r\n";
            // Constants and arrays are skipped; an array would print only as its type name and
            // could not be converted to a number.
            foreach (FieldInfo F in typeof(ULA).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (F.Name.StartsWith("HGFX_") && !F.IsLiteral && !F.FieldType.IsArray)
                {
                    object V = F.GetValue(null);
                    // The HGFX_ prefix is cut off; bools and floats are shown as they are, and
                    // other values also get hex, so 255 reads "255 (FFh)".
                    S += F.Name.Substring(5) + " = " + V + (V is bool || V is float ? "" : " (" + Convert.ToInt32(V).ToString("X") + "h)") + "\r\n";
                }
            // The box is reassigned only when the text changed, so a steady state is not rewritten
            // four times a second.
            if (Info.Text != S) Info.Text = S;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Disposing the timer first ensures no tick fires against the closing form.
            Tim.Dispose();
            ZXspectrumForm.HGFXMon = null;
            base.OnFormClosed(e);
        }
    }
}
