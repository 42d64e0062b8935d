using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>The main window.</summary>
    public partial class ZXspectrumForm : Form
    {
        /// <summary>Folder of the program, ending in a backslash.</summary>
        public static string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + "\\";
        /// <summary>Folder of the user's data, ending in a backslash.</summary>
        public static string AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\LordeNo\\";
        /// <summary>0 normal, 1 debug output, 2 test loading.</summary>
        public static int DebugMode;
        public static string LatestVersion = "";
        public static bool SoundInitiated;
        public static Stopwatch RealTimeTimer = Stopwatch.StartNew();
        public static bool PS2_Keyboard_Enable, ExtKeyUsed;
        /// <summary>Set when a menu check mark may have changed.</summary>
        public static bool Refreshni_ZaskrtnutiVsehoMoznyho;
        public static bool KillAssemblerEditor;
        public static AssemblerEditor AsmEditor_Window;
        public static DebugWindow Debug_Window;
        public static DebugWatch Debug_Watch;
        public static HGFX_monitor HGFXMon;

        /// <summary>BASIC keywords of the codes 165 to 255.</summary>
        public static readonly string[] Basic48Code165 =
        {
            "RND", "INKEY$", "PI", "FN", "POINT", "SCREEN$", "ATTR", "AT", "TAB", "VAL$", "CODE",
            "VAL", "LEN", "SIN", "COS", "TAN", "ASN", "ACS", "ATN", "LN", "EXP", "INT", "SQR", "SGN",
            "ABS", "PEEK", "IN", "USR", "STR$", "CHR$", "NOT", "BIN", "OR", "AND", "<=", ">=", "<>",
            "LINE", "THEN", "TO", "STEP", "DEF FN", "CAT", "FORMAT", "MOVE", "ERASE", "OPEN #",
            "CLOSE #", "MERGE", "VERIFY", "BEEP", "CIRCLE", "INK", "PAPER", "FLASH", "BRIGHT",
            "INVERSE", "OVER", "OUT", "LPRINT", "LLIST", "STOP", "READ", "DATA", "RESTORE", "NEW",
            "BORDER", "CONTINUE", "DIM", "REM", "FOR", "GO TO", "GO SUB", "INPUT", "LOAD", "LIST",
            "LET", "PAUSE", "NEXT", "POKE", "PRINT", "PLOT", "RUN", "SAVE", "RANDOMIZE", "IF", "CLS",
            "DRAW", "CLEAR", "RETURN", "COPY"
        };

        /// <summary>
        /// The Spectrum keys, five to a half-row from port 0xFEFE to 0x7FFE, bit 0 first: q is Caps
        /// Shift, e Enter, x Symbol Shift.
        /// </summary>
        const string ZxKeys = "qZXCVASDFGQWERT1234509876POIUYeLKJH xMNB";
        static readonly byte[] Matrix = { 255, 255, 255, 255, 255, 255, 255, 255 };
        /// <summary>Frame (XNA.Frames) of each key's last press, and the keys whose release waits.</summary>
        static readonly long[] PressedAt = new long[40];
        static readonly bool[] ReleaseLater = new bool[40];
        /// <summary>PS/2 set 2 scan codes of the keys A to Z, then 0 to 9.</summary>
        static readonly byte[] Ps2Codes =
        {
            0x1C, 0x32, 0x21, 0x23, 0x24, 0x2B, 0x34, 0x33, 0x43, 0x3B, 0x42, 0x4B, 0x3A, 0x31, 0x44, 0x4D,
            0x15, 0x2D, 0x1B, 0x2C, 0x3C, 0x2A, 0x1D, 0x22, 0x35, 0x1A,
            0x45, 0x16, 0x1E, 0x26, 0x25, 0x2E, 0x36, 0x3D, 0x3E, 0x46
        };
        static System.Drawing.Point MouseLast;
        /// <summary>The joystick's PC keys: left, right, down, up and fire.</summary>
        static readonly Keys[] JoystickPcKeys = { Keys.Left, Keys.Right, Keys.Down, Keys.Up, Keys.Insert };
        /// <summary>
        /// Per joystick type, left, right, down, up and fire as Kempston bit numbers (port 0x1F), then
        /// as the Spectrum keys of Sinclair 1, Sinclair 2 and Protek.
        /// </summary>
        static readonly string[] JoystickMap = { "10234", "67890", "12345", "58670" };

        public ZXspectrumForm()
        {
            InitializeComponent();
            MenusInit();
            foreach (string folder in new[] { "DBdata", "DBpreview", "ONcache", "ONpreview", "temp", "MB03", "Element" })
                Directory.CreateDirectory(AppDataPath + folder);
            LnxCompiler.ProjectPath = Properties.Settings.Default.AsmProjectPath;
            ULA.Init();
            ULA.SparrowRomLoad();
            VideoTablesInit();
            // Device firmware may be missing: the device then stays off.
            try
            {
                DivIDE.LoadSettings();
            }
            catch (IOException e)
            {
                DivIDE.Enable = false;
                if (Properties.Settings.Default.DivIDE) XNA.Info(e.Message);
            }
            try
            {
                MB03.LoadSettings();
            }
            catch (IOException e)
            {
                MB03.Enable = false;
                XNA.Info(e.Message);
            }
            Audio.Init();
            ChangeModel(ULA.ModelSpectrum48);
            LibraryStart();
        }

        /// <summary>Fills the display line addresses and the colours as 0xAABBGGRR.</summary>
        internal static void VideoTablesInit()
        {
            for (int y = 0; y < 192; y++)
                ULA.VideoAdressTable[y] = ((y & 0xC0) << 5) | ((y & 7) << 8) | ((y & 0x38) << 2);
            ULA.SelectedColorMode = ULA.ColorModeOriginal;
            for (int i = 0; i < 16; i++)
            {
                System.Drawing.Color c = ULA.ZXColors[i];
                ULA.ZXColorsUINT[i] = 0xFF000000 | (uint)(c.B << 16 | c.G << 8 | c.R);
            }
        }

        /// <summary>Switches to the model and resets it; a missing ROM leaves it unbooted, with a message.</summary>
        public static void ChangeModel(int model)
        {
            try
            {
                ULA.ChangeHW(model, false);
            }
            catch (IOException e)
            {
                MessageBox.Show("ROM missing: " + e.Message, ULA.ModelName(model), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ULA.Reset();
        }

        /// <summary>Opens a file as one given on the command line: a tape, a snapshot or a screen.</summary>
        public static void OpenFile(string path)
        {
            ProgramInfoDef prog = new ProgramInfoDef();
            bool ok = false;
            try
            {
                prog.Data = File.ReadAllBytes(path);
                prog.Name = Path.GetFileNameWithoutExtension(path);
                prog.Extension = Path.GetExtension(path).ToLower();
                switch (prog.Extension)
                {
                    case ".tap":
                    case ".tzx":
                        ok = SoftList.InsertTape(prog);
                        break;
                    case ".sna":
                    case ".lsn":
                        ok = SoftList.InsertSnapshot(prog);
                        break;
                    case ".scr":
                        ok = SoftList.InsertSCR(prog.Data) >= 0;
                        break;
                }
                if (ok && prog.Extension != ".scr") LastOpened = prog;
            }
            catch (Exception e)
            {
                XNA.Info(e.Message);
                return;
            }
            XNA.Info((ok ? "Opened " : "Cannot open ") + path);
        }

        /// <summary>
        /// Presses or releases a Spectrum key (a character of ZxKeys) in the ULA keyboard rows. The ROM
        /// reads the keys once a frame, so a key let go within 2 frames of its press is let go later,
        /// by ReleaseDueKeys.
        /// </summary>
        public static void ZxKey(char key, bool down)
        {
            int i = ZxKeys.IndexOf(key);
            if (i < 0) return;
            lock (Matrix)
            {
                ReleaseLater[i] = !down && XNA.Frames - PressedAt[i] < 2;
                if (ReleaseLater[i]) return;
                if (down)
                {
                    PressedAt[i] = XNA.Frames;
                    Matrix[i / 5] &= (byte)~(1 << i % 5);
                }
                else Matrix[i / 5] |= (byte)(1 << i % 5);
                ULA.Keyb_FE = Matrix[0];
                ULA.Keyb_FD = Matrix[1];
                ULA.Keyb_FB = Matrix[2];
                ULA.Keyb_F7 = Matrix[3];
                ULA.Keyb_EF = Matrix[4];
                ULA.Keyb_DF = Matrix[5];
                ULA.Keyb_BF = Matrix[6];
                ULA.Keyb_7F = Matrix[7];
            }
        }

        /// <summary>Called once a frame: lets go of the keys whose release waited.</summary>
        internal static void ReleaseDueKeys()
        {
            lock (Matrix)
            {
                for (int i = 0; i < 40; i++)
                    if (ReleaseLater[i]) ZxKey(ZxKeys[i], false);
            }
        }

        /// <summary>
        /// A PC key goes to the Spectrum keys (Shift is Caps Shift, Ctrl Symbol Shift; Backspace and
        /// the arrows are Caps Shift with 0 and 5 to 8) and, with the PS/2 keyboard on, to its scan
        /// code. With a joystick type other than cursor keys chosen, the arrows and Insert (fire) are
        /// that joystick.
        /// </summary>
        internal static void PcKey(Keys key, bool down)
        {
            int direction = Array.IndexOf(JoystickPcKeys, key);
            if (direction >= 0 && ULA.Joystick != ULA.Joystick_Cursor)
            {
                char map = JoystickMap[ULA.Joystick - 1][direction];
                if (ULA.Joystick != ULA.Joystick_Kempston) ZxKey(map, down);
                else if (down) ULA.MHB_A |= (byte)(1 << map - '0');
                else ULA.MHB_A &= (byte)~(1 << map - '0');
                return;
            }
            string zx = "";
            int scan = 0;
            if (key >= Keys.A && key <= Keys.Z)
            {
                zx = ((char)key).ToString();
                scan = Ps2Codes[key - Keys.A];
            }
            else if (key >= Keys.D0 && key <= Keys.D9)
            {
                zx = ((char)key).ToString();
                scan = Ps2Codes[26 + key - Keys.D0];
            }
            else
                switch (key)
                {
                    case Keys.Enter: zx = "e"; scan = 0x5A; break;
                    case Keys.Space: zx = " "; scan = 0x29; break;
                    case Keys.ShiftKey: zx = "q"; scan = 0x12; break;
                    case Keys.ControlKey: zx = "x"; scan = 0x14; break;
                    case Keys.Back: zx = "q0"; scan = 0x66; break;
                    case Keys.Escape: scan = 0x76; break;
                    // 0x100 marks an extended (E0) scan code.
                    case Keys.Left: zx = "q5"; scan = 0x16B; break;
                    case Keys.Down: zx = "q6"; scan = 0x172; break;
                    case Keys.Up: zx = "q7"; scan = 0x175; break;
                    case Keys.Right: zx = "q8"; scan = 0x174; break;
                }
            foreach (char c in zx) ZxKey(c, down);
            if (PS2_Keyboard_Enable && scan != 0)
            {
                ULA.uScanCode = (byte)scan;
                // Status: bit 7 a new code, bit 1 an extended key, bit 0 a release.
                ULA.uKeyStat = (byte)(0x80 | (scan >> 7 & 2) | (down ? 0 : 1));
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With Alt a key is the menus' (whose window takes its release): it stays off the Spectrum.
            if (!e.Alt && !XNA.LibraryKey(e.KeyCode)) PcKey(e.KeyCode, true);
            e.Handled = true;
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            PcKey(e.KeyCode, false);
            e.Handled = true;
            base.OnKeyUp(e);
        }

        /// <summary>Plain letters are Spectrum keys: the menus' mnemonics take them only with Alt.</summary>
        protected override bool ProcessDialogChar(char charCode)
        {
            return (ModifierKeys & Keys.Alt) != 0 && base.ProcessDialogChar(charCode);
        }

        // The Kempston mouse: moves in surface pixels; buttons are active low, bit 0 right, 1 left, 2 middle.
        void Surface_MouseMove(object sender, MouseEventArgs e)
        {
            ULA.KempstonMouseX += e.X - MouseLast.X;
            ULA.KempstonMouseY += e.Y - MouseLast.Y;
            MouseLast = e.Location;
        }

        static byte MouseButtonBit(MouseButtons button)
        {
            return (byte)(button == MouseButtons.Right ? 1 : button == MouseButtons.Left ? 2 : button == MouseButtons.Middle ? 4 : 0);
        }

        void Surface_MouseDown(object sender, MouseEventArgs e) { ULA.KempstonMouseButtons &= (byte)~MouseButtonBit(e.Button); }
        void Surface_MouseUp(object sender, MouseEventArgs e) { ULA.KempstonMouseButtons |= MouseButtonBit(e.Button); }

        /// <summary>The debug log (DebugMode 1): a text file in the user's data folder.</summary>
        public static void EmuDebugWriteLn(string text, int level)
        {
            if (DebugMode == 1) File.AppendAllText(AppDataPath + "debug.log", level + " " + text + Environment.NewLine);
        }

        public static void EmuDebugClear()
        {
            if (DebugMode == 1) File.Delete(AppDataPath + "debug.log");
        }

        public IntPtr getDrawSurface() { return Surface.Handle; }

        void RefreshTimer_Tick(object sender, EventArgs e)
        {
            if (Refreshni_ZaskrtnutiVsehoMoznyho)
            {
                Refreshni_ZaskrtnutiVsehoMoznyho = false;
                Text = "LordeNo - " + ULA.ModelName(ULA.SelectedModel);
                RefreshMenuChecks();
            }
            if (KillAssemblerEditor)
            {
                KillAssemblerEditor = false;
                AsmEditor_Window = null;
            }
            string file = RemoteServer.Arguments;
            if (file != "")
            {
                RemoteServer.Arguments = "";
                OpenFile(file);
            }
        }

        void AssemblerEditor_Click(object sender, EventArgs e)
        {
            if (AsmEditor_Window == null)
            {
                AsmEditor_Window = new AssemblerEditor();
                AsmEditor_Window.Show();
            }
            AsmEditor_Window.Activate();
        }

        void Debugger_Click(object sender, EventArgs e)
        {
            if (Debug_Window == null)
            {
                Debug_Window = new DebugWindow();
                Debug_Window.Show();
            }
            Debug_Window.Activate();
        }

        /// <summary>Ends the emulation: the CPU thread stops, the MB03/Element memories are written, the settings saved.</summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Z80.Quit = true;
            if (ULA.CPUrun != null) ULA.CPUrun.Join(2000);
            SoftList.SaveDB_THR.Exit();
            MB03.Memory_dispose();
            Element.Memory_dispose();
            Properties.Settings.Default.Save();
            base.OnFormClosed(e);
        }
    }
}
