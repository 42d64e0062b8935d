/*
 * Shows, in a window refreshed every 200 ms, how the emulated machine touches memory, together
 * with the bandwidth counters and a hex and text dump. The combo box and check boxes write
 * straight into Z80 fields. The timer tick turns the shared Z80.RamCheck array into a bitmap and
 * fades the access marks it has just read. ReadByte serves the dump from whichever source
 * MemMonitor selects, and closing the window stops the timer and moves MemMonitor off both
 * sources.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// Memory monitor: the access map of Z80.RamCheck as a picture (red read, green write, yellow
    /// fetch, blue the data byte), the read/write bandwidth and a hex dump, of the 64K view
    /// (MemMonitor 0) or the Element SRAM (MemMonitor 1).
    /// </summary>
    public class View_Memory : Form
    {
        ComboBox Source = new ComboBox();
        TextBox AdrBox = new TextBox(), Dump = new TextBox();
        Label Bandwidth = new Label();
        PictureBox Map = new PictureBox();
        Timer Tim = new Timer();

        public View_Memory()
        {
            Text = "Memory";
            ClientSize = new Size(900, 560);
            Font = new Font(FontFamily.GenericMonospace, 9);
            FlowLayoutPanel Bar = new FlowLayoutPanel();
            Bar.Dock = DockStyle.Top;
            Bar.AutoSize = true;
            Source.DropDownStyle = ComboBoxStyle.DropDownList;
            Source.Items.AddRange(new object[] { "64K", "Element SRAM" });
            // The handler is subscribed before SelectedIndex is set, so setting index 0 on the
            // next line already runs it and sets MemMonitor to 0 when the window opens.
            Source.SelectedIndexChanged += delegate { Z80.MemMonitor = Source.SelectedIndex; };
            Source.SelectedIndex = 0;
            CheckBox ShowData = new CheckBox(), DataDT = new CheckBox();
            ShowData.Text = "Accesses";
            ShowData.Checked = Z80.MemMonitorShowData;
            ShowData.CheckedChanged += delegate { Z80.MemMonitorShowData = ShowData.Checked; };
            DataDT.Text = "Data";
            DataDT.Checked = Z80.RamCheckDT;
            DataDT.CheckedChanged += delegate { Z80.RamCheckDT = DataDT.Checked; };
            AdrBox.Text = "0";
            Bandwidth.AutoSize = true;
            Bar.Controls.AddRange(new Control[] { Source, ShowData, DataDT, AdrBox, Bandwidth });
            Map.Dock = DockStyle.Left;
            Map.Width = 260;
            Dump.Multiline = Dump.ReadOnly = true;
            Dump.Dock = DockStyle.Fill;
            // Docking is laid out from the last control in the collection to the first. Bar takes
            // the top, Map takes the left of what remains, and Dump, added first, fills the rest.
            Controls.AddRange(new Control[] { Dump, Map, Bar });
            // The Windows Forms timer ticks on the UI thread, so Tim_Tick can touch the controls
            // directly.
            Tim.Interval = 200;
            Tim.Tick += Tim_Tick;
            Tim.Start();
        }

        static byte ReadByte(int Adr)
        {
            // Any source other than 1 reads the 64K view, with the address masked to 16 bits, so a
            // dump running past 0xFFFF wraps to 0.
            if (Z80.MemMonitor != 1) return Z80.peekB_Fast(Adr & 0xffff);
            // Addresses past the end of eSRAM, or any address while eSRAM is null, read as 0xff
            // instead of throwing.
            return Element.eSRAM != null && Adr < Element.eSRAM.Length ? Element.eSRAM[Adr] : (byte)0xff;
        }

        void Tim_Tick(object sender, EventArgs e)
        {
            Bandwidth.Text = "Read " + Z80.BandWidthRamR + "  Write " + Z80.BandWidthRamW;

            // One pixel a cell: a byte of the 64K view, or MemoryMonitorDivider bytes of SRAM.
            int Cells = Z80.MemMonitor == 1 ? Math.Min(65536, Math.Max(256, Element.Max_eSram / Element.MemoryMonitorDivider)) : 65536;
            // Cells stays between 256 and 65536; in 64K mode all 65536 addresses give a 256 by 256
            // picture.
            int[] Px = new int[Cells];
            // RamCheck is used in place, three bytes per cell, so it must hold at least Cells
            // times 3 bytes.
            byte[] RC = Z80.RamCheck;
            // Per cell, the marks are first copied into the pixel and then halved: a full 255
            // falls through 127, 63, 31, 15, 7, 3 and 1 to 0 in eight ticks, about 1.6 s. The blue
            // data byte is not faded.
            for (int i = 0; i < Cells; i++)
            {
                // In the ARGB integer the cell's second byte goes to red, the third to green and
                // the first to blue, with alpha forced opaque, so a cell both read and written
                // shows yellow.
                Px[i] = unchecked((int)0xff000000) | RC[i * 3 + 1] << 16 | RC[i * 3 + 2] << 8 | RC[i * 3];
                // The access marks fade, so the picture shows recent accesses.
                RC[i * 3 + 1] >>= 1;
                RC[i * 3 + 2] >>= 1;
            }
            Bitmap Bmp = new Bitmap(256, Cells / 256, PixelFormat.Format32bppArgb);
            BitmapData BD = Bmp.LockBits(new Rectangle(0, 0, 256, Cells / 256), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(Px, 0, BD.Scan0, Cells);
            Bmp.UnlockBits(BD);
            // The previous bitmap is disposed once it is replaced, since a new one is made every
            // tick.
            if (Map.Image != null) Map.Image.Dispose();
            Map.Image = Bmp;

            int Start;
            // The start address is hex with an optional leading #, so "#4000" gives 0x4000. Text
            // that does not parse leaves the dump as it was, after the map has already been drawn.
            if (!int.TryParse(AdrBox.Text.Trim().TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out Start)) return;
            string S = "";
            // 32 rows of 16 bytes show 512 bytes from Start.
            for (int Row = 0; Row < 32; Row++)
            {
                string Chars = "";
                S += (Start + Row * 16).ToString("X5") + " ";
                for (int c = 0; c < 16; c++)
                {
                    byte B = ReadByte(Start + Row * 16 + c);
                    S += " " + B.ToString("X2");
                    // Only printable ASCII, 32 to 126, shows as itself in the text column.
                    Chars += B >= 32 && B < 127 ? (char)B : '.';
                }
                S += "  " + Chars + "\r\n";
            }
            // The text is replaced only when it differs, so an unchanged dump is not reset and
            // redrawn on every tick.
            if (Dump.Text != S) Dump.Text = S;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is disposed first, so no tick reads Z80 state after closing. MemMonitor is
            // then left at -1, which is neither of the source indexes that the combo box sets.
            Tim.Dispose();
            Z80.MemMonitor = -1;
            base.OnFormClosed(e);
        }
    }
}
