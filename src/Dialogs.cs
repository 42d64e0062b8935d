/*
 * Builds the editor's small modal dialogs on one base form. The base stacks controls top-down in
 * an auto-sizing panel, so the window fits whatever a subclass adds. Each subclass adds its
 * controls in its constructor and calls AddButtons last, so OK and Cancel end up at the bottom.
 * The OK handler reads the controls, writes the dialog's public fields and returns true to close;
 * callers then read those fields, usually an OK flag, rather than a dialog result. SaveBinForm
 * also reads emulator memory and encodes it as a tape file or raw bytes, chosen by the file
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>Base of the editor's small dialogs: controls flow top-down, OK and Cancel at the bottom.</summary>
    public class SimpleDialog : Form
    {
        /// <summary>
        /// The panel that holds every added control; with AutoSize and GrowAndShrink on both panel
        /// and form, the window resizes to fit the panel's contents.
        /// </summary>
        protected FlowLayoutPanel Body = new FlowLayoutPanel();

        public SimpleDialog(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Body.FlowDirection = FlowDirection.TopDown;
            Body.AutoSize = true;
            Body.Padding = new Padding(8);
            Controls.Add(Body);
        }

        /// <summary>
        /// Returns the same control it was given, so a caller can create, add and keep a reference
        /// in one expression.
        /// </summary>
        protected T Add<T>(T c) where T : Control
        {
            Body.Controls.Add(c);
            return c;
        }

        protected Label AddLabel(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            return Add(l);
        }

        protected TextBox AddTextBox(string text)
        {
            TextBox t = new TextBox();
            t.Text = text;
            // The fixed width keeps the auto-sized panel from shrinking each text box to its
            // initial text.
            t.Width = 240;
            return Add(t);
        }

        /// <summary>Adds OK (runs onOK, which closes the dialog when it returns true) and Cancel.</summary>
        protected void AddButtons(Func<bool> onOK)
        {
            // The buttons sit in their own auto-sized panel so they lay out side by side inside
            // the top-down body.
            FlowLayoutPanel p = Add(new FlowLayoutPanel());
            p.AutoSize = true;
            Button ok = new Button();
            ok.Text = "OK";
            // A handler that returns false leaves the dialog open, which lets it show an error or
            // wait for a corrected entry.
            ok.Click += (s, e) => { if (onOK()) Close(); };
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Click += (s, e) => Close();
            p.Controls.AddRange(new Control[] { ok, cancel });
            // AcceptButton makes Enter run the same OK handler, and CancelButton makes Escape
            // close the dialog without calling it.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    /// <summary>Asks for a file name: OK and Name are set when the user confirms a non-empty name.</summary>
    public class NewASMform : SimpleDialog
    {
        public bool OK;
        /// <summary>
        /// Hides Form.Name; this field holds the typed file name, not the control name.
        /// </summary>
        public new string Name;

        public NewASMform(string title, string name) : base(title)
        {
            AddLabel("File name:");
            TextBox t = AddTextBox(name);
            // The text is trimmed first, so a name of only spaces counts as empty, leaves OK false
            // and keeps the dialog open.
            AddButtons(() => { Name = t.Text.Trim(); OK = Name != ""; return OK; });
        }
    }

    /// <summary>Saves a memory range as a .tap or .tzx CODE block, or as raw bytes (any other extension).</summary>
    public class SaveBinForm : SimpleDialog
    {
        public SaveBinForm() : base("Save binary")
        {
            AddLabel("Start address (# or $ for hex):");
            // The defaults describe the ZX screen area: 16384 is its start and 6912 its length of
            // pixels plus attributes.
            TextBox start = AddTextBox("16384");
            AddLabel("Length:");
            TextBox length = AddTextBox("6912");
            AddButtons(() => Save(start.Text, length.Text));
        }

        private static int Number(string s)
        {
            s = s.Trim();
            // A leading # or $ selects hex, so "#4000" and "$4000" both give 16384; any text
            // Convert cannot parse throws, and Save catches that.
            if (s.StartsWith("#") || s.StartsWith("$")) return Convert.ToInt32(s.Substring(1), 16);
            return Convert.ToInt32(s);
        }

        private bool Save(string startText, string lengthText)
        {
            int start, length;
            try
            {
                start = Number(startText);
                length = Number(lengthText);
                // Out-of-range values are turned into the same FormatException, so one message
                // covers both bad syntax and bad range.
                if (start < 0 || start > 65535 || length < 1 || length > 65535) throw new FormatException();
            }
            catch
            {
                MessageBox.Show("Start must be 0 to 65535 and length 1 to 65535", "Save binary", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Tape (*.tap)|*.tap|TZX tape (*.tzx)|*.tzx|Binary (*.bin)|*.bin|All files|*.*";
            // Cancelling the file picker returns false, which keeps this dialog open.
            if (dlg.ShowDialog() != DialogResult.OK) return false;
            byte[] data = new byte[length];
            // Addresses wrap at 64K, so start 65000 with length 1000 reads 65000 to 65535 and then
            // 0 to 463.
            for (int i = 0; i < length; i++) data[i] = Z80.peekB_Fast((start + i) & 0xFFFF);
            File.WriteAllBytes(dlg.FileName, Encode(dlg.FileName, start, data));
            return true;
        }

        /// <summary>The file's bytes by its extension; the tape name is the file name.</summary>
        public static byte[] Encode(string fileName, int start, byte[] data)
        {
            string name = Path.GetFileName(fileName);
            // ToLower makes ".TAP" and ".tap" match; the .tap branch passes the name with its
            // extension, while the .tzx branch drops it.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".tap":
                    return SaveDialogs.SaveData.ZxSaveCode(name, start, data);
                case ".tzx":
                    return TzxFile(SaveDialogs.SaveData.ZxSaveCodeTZX(Path.GetFileNameWithoutExtension(name), start, data));
                default:
                    return data;
            }
        }

        /// <summary>A TZX 1.20 file: the header, then each block as a standard speed block (ID 0x10) with a 1 s pause.</summary>
        internal static byte[] TzxFile(TzxDef[] blocks)
        {
            // The header is "ZXTape!", byte 1Ah, then major version 1 and minor version 14h (20).
            List<byte> tzx = new List<byte>(System.Text.Encoding.ASCII.GetBytes("ZXTape!\x1A\x01\x14"));
            foreach (TzxDef b in blocks)
            {
                int l = b.DataBlock.Length;
                // Block ID 10h, pause E8h 03h (1000 ms, low byte first), then the block length low
                // byte first, so a 19-byte block gives 13h 00h.
                tzx.AddRange(new byte[] { 0x10, 0xE8, 0x03, (byte)l, (byte)(l >> 8) });
                tzx.AddRange(b.DataBlock);
            }
            return tzx.ToArray();
        }
    }
}

namespace LordeNo.LnxDialogs
{
    /// <summary>Asks for a line number from 1 to count; LineNumber is 1-based.</summary>
    public class GoToLineForm : SimpleDialog
    {
        public bool OK;
        public int LineNumber;

        public GoToLineForm(int current, int count) : base("Go to line")
        {
            AddLabel("Line number (1 - " + count + "):");
            TextBox t = AddTextBox(current.ToString());
            AddButtons(() =>
            {
                // Text that is not an integer leaves the dialog open with OK still false.
                if (!int.TryParse(t.Text.Trim(), out LineNumber)) return false;
                // Out-of-range input is clamped instead of rejected: with count 50, typing 80
                // gives 50 and typing 0 gives 1.
                LineNumber = Math.Max(1, Math.Min(count, LineNumber));
                OK = true;
                return true;
            });
        }
    }
}

namespace LordeNo.NorvinoDialogs
{
    /// <summary>
    /// Shows a picture and lets the user choose how NorvinoPicConvertor turns it into data: Mode,
    /// DarkerFirst and CompressData are read when shown and written back on OK.
    /// </summary>
    public class GfxConvertType : SimpleDialog
    {
        /// <summary>
        /// Set by the caller before the dialog is shown; OnLoad puts it into the preview.
        /// </summary>
        public Image OBR;
        public int Mode;
        /// <summary>
        /// DarkerFirst starts true, so the box is checked unless the caller clears the field first.
        /// </summary>
        public bool DarkerFirst = true, CompressData, OK;

        private PictureBox Picture = new PictureBox();
        private ComboBox Modes = new ComboBox();
        private CheckBox Darker = new CheckBox(), Compress = new CheckBox();

        public GfxConvertType() : base("Picture conversion")
        {
            Picture.Size = new Size(512, 384);
            Picture.SizeMode = PictureBoxSizeMode.Zoom;
            Picture.BackColor = Color.Gray;
            Add(Picture);
            AddLabel("Data layout:");
            Modes.DropDownStyle = ComboBoxStyle.DropDownList;
            Modes.Width = 360;
            Modes.Items.AddRange(new object[] {
                "0: pixels only, line by line",
                "1: pixels only, 8x8 cell by cell",
                "2: pixel lines, attribute row after every 8 lines",
                "3: per cell 8 pixel bytes and the attribute",
                "4: all pixels, then all attributes",
                "5: ZX screen layout (256x192 only)" });
            Add(Modes);
            Darker.Text = "Darker colour is paper";
            Compress.Text = "Compress data";
            Darker.AutoSize = Compress.AutoSize = true;
            Add(Darker);
            Add(Compress);
            AddButtons(() =>
            {
                // The list order matches the mode numbers, so the selected index is stored as
                // Mode.
                Mode = Modes.SelectedIndex;
                DarkerFirst = Darker.Checked;
                CompressData = Compress.Checked;
                OK = true;
                return true;
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            Picture.Image = OBR;
            // The fields are copied to the controls here, not in the constructor, because the
            // caller sets them after construction; a Mode outside 0 to 5 selects mode 0.
            Modes.SelectedIndex = Mode >= 0 && Mode < Modes.Items.Count ? Mode : 0;
            Darker.Checked = DarkerFirst;
            Compress.Checked = CompressData;
            base.OnLoad(e);
        }
    }
}
