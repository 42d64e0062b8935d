using System;
using System.Diagnostics;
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

        public static void EmuDebugWriteLnOff(string text, int level) { throw new NotImplementedException(); }
        public static void EmuDebugClear() { throw new NotImplementedException(); }
        public IntPtr getDrawSurface() { throw new NotImplementedException(); }
    }
}
