/*
 * Implements a text editor for assembly source that paints into a PictureBox instead of using a
 * text control. The whole text lives in one string, split by the Text setter into per-line records
 * with each line's starting offset, block-comment flag and region color, and every edit rebuilds
 * these records. Mouse, keyboard and scrollbar handlers move a character-index cursor and
 * selection, mapping between pixels and text offsets by re-splitting a line into words with pixel
 * positions. Refresh repaints visible lines into an off-screen bitmap with keyword coloring,
 * selection, cursor, hover hints and a panel of values read from the Z80 class, while a 50 ms
 * timer blinks the cursor, eases scrolling and follows the program counter. Undo keeps up to 256
 * whole-text snapshots in a circular buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;


namespace LordeNo
{

    /// <summary>
    /// Shares all editing and drawing state through fields. TXT stays null until Text is first
    /// assigned, and most public entry points return early or do nothing useful before that.
    /// </summary>
    class AsmE
    {
        //Font
        readonly Font Fnt9 = new Font("Consolas", 9);
        /// <summary>
        /// All fonts are monospaced; layout does not measure glyphs but assumes every character
        /// occupies CharWidthPx pixels, so a font of another width would misplace the cursor and
        /// selection.
        /// </summary>
        readonly Font Fnt8 = new Font("Consolas", 8);
        readonly Font Fnt7 = new Font("Consolas", 7);
        readonly Font Fnt10 = new Font("Consolas", 10);
        readonly Font Fnt10i = new Font("Consolas", 10, FontStyle.Italic);

        /// <summary>
        /// Only AlignLeft is configured (tab stops are set at the end of the constructor); it is
        /// used when drawing the register panel so that its tab-separated columns line up.
        /// </summary>
        readonly StringFormat AlignCenter = new StringFormat();
        readonly StringFormat AlignRight = new StringFormat();
        readonly StringFormat AlignLeft = new StringFormat();
        /// <summary>
        /// A single 80-pixel tab stop for the register panel text, so pairs such as "H: .. L: .."
        /// form two columns.
        /// </summary>
        float[] tabs = new float[] { 80 };
        /// <summary>
        /// Selection fill color with alpha 200, so selected text drawn afterwards on the same cell
        /// still shows through.
        /// </summary>
        Color BarvaSelect = Color.FromArgb(200, 200, 220, 255);

        //brush cache – vyhnutí se opakovaným new SolidBrush
        readonly Dictionary<Color, SolidBrush> BrushCache = new Dictionary<Color, SolidBrush>();
        /// <summary>
        /// Returns one brush per distinct Color value, alpha included, creating it on first request
        /// and reusing it for every later fill or string draw in the paint loop.
        /// </summary>
        SolidBrush GetBrush(Color c)
        {
            SolidBrush b;
            if (!BrushCache.TryGetValue(c, out b)) { b = new SolidBrush(c); BrushCache[c] = b; }
            return b;
        }

        // pen cache pro poslední řádek před ret/jr/jp
        readonly Pen PenDarkGray = new Pen(Color.DarkGray);

        /// <summary>
        /// Index of a line painted with a salmon background by RefreshLine; -1 matches no line.
        /// DebuggerPosition sets it together with scrolling to that line.
        /// </summary>
        int DebuggerPositionTmp = -1;
        /// <summary>
        /// Cursor X in content pixels (view X plus PxPosX), written by LnxDrawString while
        /// painting, so it always reflects the last painted frame; stays -1 until the cursor has
        /// been drawn once, and CursorHorizontalFocus does nothing while it is negative.
        /// </summary>
        int CursorXTruePosition = -1;
        /// <summary>
        /// Set from CursorXTruePosition on the first Up/Down/PageUp/PageDown and kept for following
        /// vertical moves, so passing through a short line does not lose the column; Left, Right,
        /// Home, End and mouse presses reset it to -1.
        /// </summary>
        int CursorXLockPosition = -1; // Памятает нужную позицию в случае вертикального смещения
        /// <summary>
        /// Cursor Y in content pixels, also written during painting; vertical key moves add or
        /// subtract line heights from it and map the result back to text with GetRealPos.
        /// </summary>
        int CursorYTruePosition = -1; // Проверка видимости курсора

        /// <summary>
        /// Debug1 receives the milliseconds spent in the last Text assignment; Debug2 receives
        /// click-sequence labels and, on slow timer ticks, the cursor line index.
        /// </summary>
        public string Debug1 = "";
        public string Debug2 = "";

        /// <summary>
        /// When true, assigning Text skips AutoTab and the vertical scrollbar update, leaving the
        /// tab stops and scroll range as they were.
        /// </summary>
        public bool FastPaste = false;
        /// <summary>
        /// With Animation false, Refresh copies PxPosY into PxPosYtemp immediately; with it true,
        /// the painted scroll position only moves through the easing in Tim_Tick.
        /// </summary>
        public bool Animation = false;
        /// <summary>
        /// Enables hover help: slow timer ticks call RefreshInfo and Refresh draws Info near the
        /// mouse while this is true.
        /// </summary>
        public bool AltKey = false;
        /// <summary>
        /// Copied into EmuLib.HEX right before the register panel text is built, so it selects how
        /// that panel formats its numbers.
        /// </summary>
        public bool HEX = false;

        /// <summary>
        /// Separators for DeToken; each occurrence becomes a one-character word of its own, so "ld
        /// a,(ix+5)" yields separate words around space, comma and plus, while parentheses stay
        /// attached to their word.
        /// </summary>
        char[] rozdel = { ' ', '\t', ',', '\n', ';', '.', '+', '-', '*', '/', '=', '"' };
        /// <summary>
        /// Lowercase token text to the lowest tokenArray index holding that text; built once by
        /// BuildTokenIndexMap.
        /// </summary>
        private Dictionary<string, int> TokenIndexMap;
        /// <summary>
        /// The full document text with every "\r" removed, so offsets count a line break as one
        /// character.
        /// </summary>
        string TextTemp = "";
        /// <summary>
        /// Groups undo snapshots: a run of Space, Backspace or Delete stores a snapshot only at its
        /// first key, because the snapshot is taken only when the key differs from LastChar.
        /// MouseDown sets it to '#' so the next such key starts a new run.
        /// </summary>
        char LastChar = ' ';
        /// <summary>
        /// Selection is the half-open range SelectionStart..SelectionEnd in TextTemp offsets;
        /// SelectionFirst is the anchor from which Shift-selection grows, set to the cursor by
        /// ClearSelection.
        /// </summary>
        public int SelectionStart;
        public int CursorPosition;
        public int SelectionEnd;
        public int SelectionFirst;
        /// <summary>
        /// Size of tokenArray; the constructor fills every index from 0 to 148.
        /// </summary>
        public const int PocetSlov = 149;
        /// <summary>
        /// Used as a bit mask: index &amp; 255 wraps undo positions around the 256 slots that
        /// UndoReset allocates.
        /// </summary>
        private const int UndoSteps = 255;
        /// <summary>
        /// Maximum milliseconds between mouse events that still count as the same double or triple
        /// click sequence.
        /// </summary>
        private const int MultiClick = 200;

        /// <summary>
        /// Width of one character cell in pixels; word positions, cursor columns, widths and
        /// horizontal scroll snapping are all multiples of it.
        /// </summary>
        private const int CharWidthPx = 8;

        /// <summary>
        /// Click states stored in Click: MouseDown sets Down1, Down2 or Down3 for the first, second
        /// or third press of a sequence, and MouseUp sets Click1, Click2 or Click3; MouseMove keeps
        /// updating the selection only while a Down state is active.
        /// </summary>
        private const int Click1 = 1;
        private const int Click2 = 3;
        private const int Click3 = 5;
        private const int Down1 = 2;
        private const int Down2 = 4;
        private const int Down3 = 6;
        private const int VyskaRadky = 16;
        /// <summary>
        /// Width of the gray gutter at the left; text starts at x = 32 and GetRealPos clamps clicks
        /// left of it to the first column.
        /// </summary>
        private const int Tab0 = 32;

        Color ColRegister = Color.DarkRed;
        Color ColFlag = Color.Red;
        /// <summary>
        /// Stored in LastChar while Delete is held so that a run of Delete presses produces a
        /// single undo snapshot.
        /// </summary>
        const char DeleteMarker = (char)127;
        /// <summary>
        /// Indices of the two "c" entries in tokenArray: the index map resolves "c" to the register
        /// entry 7, and RefreshLine swaps it to the condition entry 17 on lines containing a jump
        /// or call.
        /// </summary>
        private const int tokenC_register = 7;
        private const int tokenC_flag = 17;

        /// <summary>
        /// One record per line, in order; each Text ends with '\n' and FirstChar is its offset in
        /// TextTemp, so FirstChar grows strictly from line to line, which the binary searches in
        /// GetLineFromCharIndex and GetCursorLine rely on.
        /// </summary>
        List<TXT_line_Def> TXT;
        /// <summary>
        /// Target vertical scroll in content pixels; PxPosX is the horizontal scroll, kept a
        /// multiple of CharWidthPx by SnapToChar.
        /// </summary>
        int PxPosY;
        int PxPosX;
        /// <summary>
        /// Widest line in pixels including the gutter, computed by the Text setter and passed to
        /// ScrollH_Refresh.
        /// </summary>
        int MaxLineWidthPx;
        /// <summary>
        /// Vertical scroll actually used for painting and hit testing; it equals PxPosY unless
        /// Animation is on, in which case the timer moves it toward PxPosY.
        /// </summary>
        float PxPosYtemp;
        /// <summary>
        /// POS1 is overwritten by every GetRealPos call, so it holds the most recent mapped
        /// position; the Down and End keys read its CursorLine. POS2 is the anchor of a mouse drag
        /// or Shift selection.
        /// </summary>
        Position_Def POS1;
        Position_Def POS2;
        /// <summary>
        /// True while a repaint requested by the horizontal scrollbar is queued, so a burst of
        /// scrollbar events schedules only one Refresh.
        /// </summary>
        bool HRefreshPending;
        PictureBox PicBox;
        VScrollBar ScrollV;
        HScrollBar ScrollH;
        /// <summary>
        /// Off-screen bitmap and its Graphics, recreated whenever the PictureBox size changes and
        /// assigned as the PictureBox image after each paint.
        /// </summary>
        Bitmap bi;
        Graphics gr;
        public Token[] tokenArray;
        System.Windows.Forms.Timer Tim;
        /// <summary>
        /// Position in the click sequence: 0 idle, then each MouseDown and MouseUp within
        /// MultiClick advances it by one up to 6; a pause longer than MultiClick returns it to 0.
        /// </summary>
        int DClickCounter;
        int Click;
        /// <summary>
        /// Cursor blink phase; the cursor bar is painted only while true, and cursor moves set it
        /// true so the cursor shows immediately.
        /// </summary>
        bool CursorTick;
        /// <summary>
        /// Last mouse position in view pixels; MouseY is clamped to the picture height by
        /// PicBox_MouseMove.
        /// </summary>
        int MouseX;
        int MouseY;
        /// <summary>
        /// Set by PreviewKeyDown on the Shift key and cleared only through DeShift; it selects redo
        /// over undo and makes clicks extend the selection.
        /// </summary>
        bool Shift;
        bool IfUsedColor;
        /// <summary>
        /// Circular undo buffer: UndoActualPos is the next slot to write or the slot currently
        /// restored, UndoMaxRedo the newest stored slot (-1 when nothing is stored) and
        /// UndoLastHistory the oldest slot that Undo may reach.
        /// </summary>
        public Undo_def[] UndoData;
        public int UndoActualPos;
        public int UndoMaxRedo;
        public int UndoLastHistory;
        /// <summary>
        /// Hash of the text at the last stored snapshot; StoreNewUndo compares against it to avoid
        /// storing an unchanged text twice.
        /// </summary>
        int LastTextHash;
        int LastCursorPos;
        Stopwatch DClickTimer = new Stopwatch();
        /// <summary>
        /// Countdown that runs the slow part of Tim_Tick: after a reset to 5 the values 5 to 0 fail
        /// the test and -1 passes, so it runs every 7th 50 ms tick, about every 350 ms.
        /// </summary>
        int SlowTim = 6;
        /// <summary>
        /// Indices, within the words of the line just drawn, of the last instruction word and the
        /// last condition word; RefreshLine resets both to -1 per line and uses them to decide
        /// whether to draw the separator line.
        /// </summary>
        int Instr = -1;
        int Flag = -1;
        /// <summary>
        /// Tab stop positions in pixels from the left edge of the content. AutoTab overwrites all
        /// four with character counts while scanning and converts them to pixels at its end.
        /// </summary>
        public int Tab1 = 208;
        public int Tab2 = 288;
        public int Tab3 = 448;
        public int Tab4 = 608;
        /// <summary>
        /// Hover text built by RefreshInfo; an empty string means no tooltip is drawn.
        /// </summary>
        string Info = "";
        /// <summary>
        /// One-based line number to highlight: RefreshLine compares LineHighlight - 1 with the
        /// zero-based line index, so -1 and -2 match no line.
        /// </summary>
        public int LineHighlight = -1;
        public Color LineHighlightColor = Color.LightSeaGreen;
        /// <summary>
        /// regColorDef is the region color in effect while scanning lines in order; regColorTemp is
        /// the color assigned to the line just scanned. Both are written by GetRegionColor.
        /// </summary>
        Color regColorTemp = Color.White;
        Color regColorDef = Color.White;

        /// <summary>
        /// Wires the mouse, resize and scrollbar events and starts the timer at once; the timer and
        /// handlers do nothing until Text is first assigned because TXT is null.
        /// </summary>
        public AsmE(PictureBox PictureB, VScrollBar VScroll, HScrollBar HScroll)
        {
            ScrollV = VScroll;
            ScrollH = HScroll;
            PicBox = PictureB;
            PicBox.MouseDown += PicBox_MouseDown;
            PicBox.MouseUp += PicBox_MouseUp;
            PicBox.SizeChanged += PicBox_SizeChanged;
            PicBox.MouseMove += PicBox_MouseMove;
            ScrollV.ValueChanged += ScrollV_ValueChanged;
            ScrollH.ValueChanged += ScrollH_ValueChanged;
            Tim = new System.Windows.Forms.Timer();
            Tim.Interval = 50;
            Tim.Tick += Tim_Tick;
            Tim.Enabled = true;

            //Náhradní font, pokud Consolas není k dispozici
            if (Fnt8.FontFamily.Name != "Consolas")
            {
                // Fields marked readonly may still be reassigned here because this is the
                // constructor. The check reads Fnt8's family name, which differs from "Consolas"
                // when that font was substituted.
                Fnt9 = new Font("Courier New", 9);
                Fnt8 = new Font("Courier New", 8);
                Fnt7 = new Font("Courier New", 7);
                Fnt10 = new Font("Courier New", 10);
            }

            // Typ: 1 instrukce, 2 registr, 4 podmínka, 8 direktiva
            Func<string, Color, int, Token> NewToken = (Slovo, Barva, Typ) => new Token(Slovo, Barva, new Font("Courier New", 10, FontStyle.Bold), Typ);

            // Index positions matter: tokenC_register and tokenC_flag name positions 7 and 17, and
            // for texts listed twice ("c", "ei", "ini") the index map keeps only the lowest index.
            tokenArray = new Token[PocetSlov];
            tokenArray[0] = NewToken("hl", ColRegister, 2);
            tokenArray[1] = NewToken("de", ColRegister, 2);
            tokenArray[2] = NewToken("bc", ColRegister, 2);
            tokenArray[3] = NewToken("af", ColRegister, 2);
            tokenArray[4] = NewToken("af´", ColRegister, 2);
            tokenArray[5] = NewToken("a", ColRegister, 2);
            tokenArray[6] = NewToken("b", ColRegister, 2);
            tokenArray[7] = NewToken("c", ColRegister, 2);
            tokenArray[8] = NewToken("d", ColRegister, 2);
            tokenArray[9] = NewToken("e", ColRegister, 2);
            tokenArray[10] = NewToken("h", ColRegister, 2);
            tokenArray[11] = NewToken("l", ColRegister, 2);
            tokenArray[12] = NewToken("i", ColRegister, 2);
            tokenArray[13] = NewToken("r", ColRegister, 2);
            tokenArray[14] = NewToken("sp", ColRegister, 2);
            tokenArray[15] = NewToken("z", ColFlag, 4);
            tokenArray[16] = NewToken("nz", ColFlag, 4);
            tokenArray[17] = NewToken("c", ColFlag, 4);
            tokenArray[18] = NewToken("nc", ColFlag, 4);
            tokenArray[19] = NewToken("po", ColFlag, 4);
            tokenArray[20] = NewToken("pe", ColFlag, 4);
            tokenArray[21] = NewToken("p", ColFlag, 4);
            tokenArray[22] = NewToken("m", ColFlag, 4);
            tokenArray[23] = NewToken("ixh", ColRegister, 2);
            tokenArray[24] = NewToken("ixl", ColRegister, 2);
            tokenArray[25] = NewToken("iyh", ColRegister, 2);
            tokenArray[26] = NewToken("iyl", ColRegister, 2);
            tokenArray[27] = NewToken("ix", ColRegister, 2);
            tokenArray[28] = NewToken("iy", ColRegister, 2);
            tokenArray[29] = NewToken("nop", Color.Blue, 1);
            tokenArray[30] = NewToken("ld", Color.Blue, 1);
            tokenArray[31] = NewToken("inc", Color.Blue, 1);
            tokenArray[32] = NewToken("dec", Color.Blue, 1);
            tokenArray[33] = NewToken("add", Color.Blue, 1);
            tokenArray[34] = NewToken("adc", Color.Blue, 1);
            tokenArray[35] = NewToken("sub", Color.Blue, 1);
            tokenArray[36] = NewToken("sbc", Color.Blue, 1);
            tokenArray[37] = NewToken("rlca", Color.Blue, 1);
            tokenArray[38] = NewToken("ex", Color.Blue, 1);
            tokenArray[39] = NewToken("exx", Color.Blue, 1);
            tokenArray[40] = NewToken("rrca", Color.Blue, 1);
            tokenArray[41] = NewToken("djnz", Color.Blue, 1);
            tokenArray[42] = NewToken("rra", Color.Blue, 1);
            tokenArray[43] = NewToken("scf", Color.Blue, 1);
            tokenArray[44] = NewToken("ccf", Color.Blue, 1);
            tokenArray[45] = NewToken("di", Color.Blue, 1);
            tokenArray[46] = NewToken("ei", Color.Blue, 1);
            tokenArray[47] = NewToken("call", Color.Blue, 1);
            tokenArray[48] = NewToken("ret", Color.Blue, 1);
            tokenArray[49] = NewToken("retn", Color.Blue, 1);
            tokenArray[50] = NewToken("jr", Color.Blue, 1);
            tokenArray[51] = NewToken("jp", Color.Blue, 1);
            tokenArray[52] = NewToken("ei", Color.Blue, 1);
            tokenArray[53] = NewToken("and", Color.Blue, 1);
            tokenArray[54] = NewToken("or", Color.Blue, 1);
            tokenArray[55] = NewToken("xor", Color.Blue, 1);
            tokenArray[56] = NewToken("push", Color.Blue, 1);
            tokenArray[57] = NewToken("pop", Color.Blue, 1);
            tokenArray[58] = NewToken("rst", Color.Blue, 1);
            tokenArray[59] = NewToken("out", Color.Blue, 1);
            tokenArray[60] = NewToken("in", Color.Blue, 1);
            tokenArray[61] = NewToken("cp", Color.Blue, 1);
            tokenArray[62] = NewToken("cpi", Color.Blue, 1);
            tokenArray[63] = NewToken("ldi", Color.Blue, 1);
            tokenArray[64] = NewToken("ldir", Color.Blue, 1);
            tokenArray[65] = NewToken("ldd", Color.Blue, 1);
            tokenArray[66] = NewToken("bit", Color.Blue, 1);
            tokenArray[67] = NewToken("res", Color.Blue, 1);
            tokenArray[68] = NewToken("set", Color.Blue, 1);
            tokenArray[69] = NewToken("neg", Color.Blue, 1);
            tokenArray[70] = NewToken("rld", Color.Blue, 1);
            tokenArray[71] = NewToken("rdd", Color.Blue, 1);
            tokenArray[72] = NewToken("outi", Color.Blue, 1);
            tokenArray[73] = NewToken("ini", Color.Blue, 1);
            tokenArray[74] = NewToken("outd", Color.Blue, 1);
            tokenArray[75] = NewToken("ini", Color.Blue, 1);
            tokenArray[76] = NewToken("im", Color.Blue, 1);
            tokenArray[77] = NewToken("reti", Color.Blue, 1);
            tokenArray[78] = NewToken("rrd", Color.Blue, 1);
            tokenArray[79] = NewToken("cpd", Color.Blue, 1);
            tokenArray[80] = NewToken("ind", Color.Blue, 1);
            tokenArray[81] = NewToken("cpir", Color.Blue, 1);
            tokenArray[82] = NewToken("inir", Color.Blue, 1);
            tokenArray[83] = NewToken("otir", Color.Blue, 1);
            tokenArray[84] = NewToken("lddr", Color.Blue, 1);
            tokenArray[85] = NewToken("cppd", Color.Blue, 1);
            tokenArray[86] = NewToken("indr", Color.Blue, 1);
            tokenArray[87] = NewToken("otdr", Color.Blue, 1);
            tokenArray[88] = NewToken("rlc", Color.Blue, 1);
            tokenArray[89] = NewToken("rrc", Color.Blue, 1);
            tokenArray[90] = NewToken("rl", Color.Blue, 1);
            tokenArray[91] = NewToken("rr", Color.Blue, 1);
            tokenArray[92] = NewToken("sla", Color.Blue, 1);
            tokenArray[93] = NewToken("sra", Color.Blue, 1);
            tokenArray[94] = NewToken("sll", Color.Blue, 1);
            tokenArray[95] = NewToken("srl", Color.Blue, 1);
            tokenArray[96] = NewToken("rla", Color.Blue, 1);
            tokenArray[97] = NewToken("cpl", Color.Blue, 1);
            tokenArray[98] = NewToken("halt", Color.Blue, 1);
            tokenArray[99] = NewToken("cpdr", Color.Blue, 1);
            tokenArray[100] = NewToken("daa", Color.Blue, 1);
            tokenArray[101] = NewToken("ent", Color.Teal, 8);
            tokenArray[102] = NewToken("org", Color.Teal, 8);
            tokenArray[103] = NewToken("defb", Color.Blue, 8);
            tokenArray[104] = NewToken("defw", Color.Blue, 8);
            tokenArray[105] = NewToken("fill", Color.Blue, 8);
            tokenArray[106] = NewToken("defs", Color.Blue, 8);
            tokenArray[107] = NewToken("defm", Color.Blue, 8);
            tokenArray[108] = NewToken("include", Color.Teal, 8);
            tokenArray[109] = NewToken("#model", Color.OrangeRed, 8);
            tokenArray[110] = NewToken("#rampage", Color.OrangeRed, 8);
            tokenArray[111] = NewToken("#rompage", Color.OrangeRed, 8);
            tokenArray[112] = NewToken("equ", Color.Teal, 8);
            tokenArray[113] = NewToken("hfill", Color.Blue, 8);
            tokenArray[114] = NewToken("defg", Color.Blue, 8);
            tokenArray[115] = NewToken("#region", Color.OrangeRed, 8);
            tokenArray[116] = NewToken("#endregion", Color.OrangeRed, 8);
            tokenArray[117] = NewToken("put", Color.Teal, 8);
            tokenArray[118] = NewToken("orgt", Color.Teal, 8);
            tokenArray[119] = NewToken("orgb", Color.Teal, 8);
            tokenArray[120] = NewToken("#color", Color.OrangeRed, 8);
            tokenArray[121] = NewToken("#endcolor", Color.OrangeRed, 8);
            tokenArray[122] = NewToken("#watchreg", Color.OrangeRed, 8);
            tokenArray[123] = NewToken("#watch", Color.OrangeRed, 8);
            tokenArray[124] = NewToken("#watchres", Color.OrangeRed, 8);
            tokenArray[125] = NewToken("db", Color.Blue, 8);
            tokenArray[126] = NewToken("dw", Color.Blue, 8);
            tokenArray[127] = NewToken("ds", Color.Blue, 8);
            tokenArray[128] = NewToken("dm", Color.Blue, 8);
            tokenArray[129] = NewToken("dg", Color.Blue, 8);
            tokenArray[130] = NewToken("#macro", Color.OrangeRed, 8);
            tokenArray[131] = NewToken("#endm", Color.OrangeRed, 8);
            tokenArray[132] = NewToken("#ifused", Color.OrangeRed, 8);
            tokenArray[133] = NewToken("#if", Color.OrangeRed, 8);
            tokenArray[134] = NewToken("#else", Color.OrangeRed, 8);
            tokenArray[135] = NewToken("#endif", Color.OrangeRed, 8);
            tokenArray[136] = NewToken("#overlap_protect_on", Color.OrangeRed, 8);
            tokenArray[137] = NewToken("#overlap_protect_off", Color.OrangeRed, 8);
            tokenArray[138] = NewToken("#open", Color.OrangeRed, 8);
            tokenArray[139] = NewToken("#write", Color.OrangeRed, 8);
            tokenArray[140] = NewToken("#divide_rampage", Color.OrangeRed, 8);
            tokenArray[141] = NewToken("#rom_write_enable", Color.OrangeRed, 8);
            tokenArray[142] = NewToken("incbin", Color.Teal, 8);
            tokenArray[143] = NewToken("af'", ColRegister, 2);
            tokenArray[144] = NewToken("#mb03_rampage", ColRegister, 2);
            tokenArray[145] = NewToken("#element_rampage", ColRegister, 2);
            tokenArray[146] = NewToken("#bpl", ColRegister, 2);
            tokenArray[147] = NewToken("align", Color.Blue, 8);
            tokenArray[148] = NewToken("#extmem", ColRegister, 2);
            // Must run after the array is filled, since the map is built once from its current
            // contents and never refreshed.
            BuildTokenIndexMap();
            // Gives the left-aligned format its tab stop for the register panel.
            AlignLeft.SetTabStops(0, tabs);
        }

        /// <summary>
        /// Fills the lookup from token text to index; null entries are skipped and the first index
        /// wins for a repeated text. Keys keep the stored case, so callers lowercase before lookup
        /// as RefreshLine does.
        /// </summary>
        void BuildTokenIndexMap()
        {
            TokenIndexMap = new Dictionary<string, int>();
            for (int t = 0; t < tokenArray.Length; t++)
            {
                if (tokenArray[t] != null && !TokenIndexMap.ContainsKey(tokenArray[t].Text))
                    TokenIndexMap[tokenArray[t].Text] = t;
            }
        }

        /// <summary>
        /// Reads TXT directly, so it needs Text to have been assigned first.
        /// </summary>
        public int GetLinesCount() { return TXT.Count; }

        /// <summary>
        /// Derived from start and end rather than stored: setting the length moves SelectionEnd
        /// relative to the current SelectionStart, so SelectionStart must be assigned before the
        /// length.
        /// </summary>
        public int SelectionLength
        {
            get
            {
                return (SelectionEnd - SelectionStart);
            }
            set
            {
                SelectionEnd = SelectionStart + value;
            }
        }

        public string Text
        {
            get
            {
                return TextTemp;
            }
            // Rebuilds all line records from the new text: it splits at each '\n', appends '\n' to
            // every line (the last one too), and records each line's offset. Example: "ld
            // a,1\nret" gives "ld a,1\n" at FirstChar 0 and "ret\n" at FirstChar 7; an empty
            // string gives one line "\n"; a text ending in '\n' gives a last empty line.
            set
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                bool PoznamkaBlok = false;
                // Removing "\r" first keeps every line break one character long, so FirstChar
                // offsets match positions in TextTemp.
                value = value.Replace("\r", "");
                TextTemp = value;    //Datový
                int FC = 0;
                TXT = new List<TXT_line_Def>();
                int Start = -1;
                int p = -1;
                // Region and conditional coloring state is rebuilt from the top of the text each
                // time, since every line's color depends on the lines above it.
                regColorDef = Color.White;
                IfUsedColor = false;

                int MaxWidthPx = 0;
                do
                {
                    Start = p + 1;
                    p = value.IndexOf('\n', Start);
                    if (p == -1) { p = value.Length; };
                    TXT_line_Def LINE = new TXT_line_Def
                    {
                        Text = value.Substring(Start, p - Start),
                        FirstChar = FC
                    };

                    int CommentPos = LINE.Text.IndexOf(';');
                    if (CommentPos == -1) { CommentPos = LINE.Text.IndexOf("//"); }
                    int BlockCommentPos = LINE.Text.IndexOf("/*");
                    if (BlockCommentPos != -1)
                    {
                        if (CommentPos == -1 || CommentPos > BlockCommentPos) { PoznamkaBlok = true; }
                    }
                    LINE.IsPoznamka = PoznamkaBlok;
                    if (LINE.Text.IndexOf("*/") != -1) { PoznamkaBlok = false; }
                    // Updates regColorDef and regColorTemp as side effects; the line gets the
                    // color computed for itself.
                    GetRegionColor(LINE.Text);
                    LINE.RegionColor = regColorTemp;

                    // Width is measured before the newline is appended; MeasureLineWidthPx also
                    // ignores a trailing '\n'.
                    int LineWidthPx = MeasureLineWidthPx(LINE.Text);
                    if (LineWidthPx > MaxWidthPx) MaxWidthPx = LineWidthPx;

                    // FC advances by the length including the newline, so the next line's
                    // FirstChar points just past this line's break.
                    LINE.Text += '\n';
                    TXT.Add(LINE);
                    FC += LINE.Text.Length;

                } while (p < value.Length);

                // — MaxLineWidthPx je celková šířka s offsetem Tab0 —
                MaxLineWidthPx = MaxWidthPx;
                // Resets POS1 to the position at the top-left of the view, because the line
                // records it referred to were just replaced and the Down and End keys read
                // POS1.CursorLine.
                POS1 = GetActPos(0, 0);

                sw.Stop();
                Debug1 = sw.ElapsedMilliseconds.ToString();

                // FastPaste: bez AutoTab a ScrollV_Refresh
                if (FastPaste)
                    return;

                // AutoTab recomputes the four tab stops from the new lines before the scrollbar
                // range is updated; later paints and hit tests use these stops.
                AutoTab();
                ScrollV_Refresh();
            }
        }

        /// <summary>
        /// Rewrites every line into a fixed layout: a '#', '{' or '}' keyword at column 0 or any
        /// other keyword lowercased after one tab, then a tab and the operands with register names
        /// lowercased, then any comment after one or two tabs. A line whose second token is a
        /// keyword is treated as label plus keyword. The result goes back through Text via
        /// RefreshInternatTXT.
        /// </summary>
        public void Reformat()
        {
            for (int t = 0; t < TXT.Count; t++)
            {
                string BREAK = "";
                string POZNAMKA = "";
                string ActualText = TXT[t].Text.Replace("\n", "");
                // A leading '●' is taken off before formatting and put back in front of the
                // rebuilt line.
                if (ActualText.Length > 0 && ActualText.Substring(0, 1) == "●")
                {
                    BREAK = "●";
                    ActualText = ActualText.Substring(1);
                }
                // A result of 0 leaves the line untouched; -1 means there is no comment part; any
                // other value splits the line there, with the tail kept in POZNAMKA.
                int Poznamka = LnxCompiler.GetRealPoznamkaPos(ActualText);
                if (Poznamka != 0)//Ukládám jen neprázdné řádky
                {
                    if (Poznamka != -1)
                    {
                        POZNAMKA = ActualText.Substring(Poznamka);
                        ActualText = StringExtensions.Left(ActualText, Poznamka);
                    }
                    // Collapsing ", " to "," makes operand lists uniform before tokenizing, so "ld
                    // a, 1" ends up as "a,1".
                    ActualText = ActualText.Replace(", ", ",");
                    string[] Rozdel = LnxCompiler.Tokenize(ActualText);
                    // With no tokens the line becomes just the marker and newline, or, when only
                    // whitespace precedes a comment, the comment moved out by three tabs.
                    if (Rozdel.Length == 0)
                    {
                        if (POZNAMKA.Length == 0)
                        {
                            TXT[t].Text = BREAK + "\n";
                        }
                        else
                        {
                            if (ActualText.Length != 0) TXT[t].Text = BREAK + "\t\t\t" + POZNAMKA + '\n';
                        }
                    }
                    else
                    {
                        bool IsKeyword = ZXspectrumForm.AsmEditor_Window.TestToken(Rozdel[0].ToLower());
                        if (IsKeyword)//Если это инструкция
                        {
                            // Example: "LD A,1" becomes "\tld\ta,1", while "#Region io" keeps its
                            // case and starts at column 0.
                            string Ramcek = (Rozdel[0].Substring(0, 1) == "#") ? Rozdel[0] : "\t" + Rozdel[0];
                            switch (Rozdel[0].Substring(0, 1))
                            {
                                case "#":
                                case "{":
                                case "}":
                                    Ramcek = Rozdel[0];
                                    break;
                                default:
                                    Ramcek = "\t" + Rozdel[0].ToLower();
                                    break;
                            }
                            // After these directives a space is used instead of a tab, so their
                            // name argument follows on the same column.
                            switch (Rozdel[0].ToLower())
                            {
                                case "#region":
                                case "#watch":
                                case "#watchreg":
                                case "#watchres":
                                    Ramcek = Ramcek + " ";
                                    break;
                                default:
                                    if (Rozdel.Length > 1) Ramcek += "\t";
                                    break;
                            }
                            // Operands are everything after the first occurrence of the keyword;
                            // the loop then trims spaces and tabs from both ends one character at
                            // a time until neither end has one.
                            int Poz1 = ActualText.IndexOf(Rozdel[0]);
                            string Parametry = ActualText.Substring(Poz1 + Rozdel[0].Length);
                            while (true)
                            {
                                if (Parametry.Length == 0) break;
                                if (Parametry.Substring(0, 1) == " " || Parametry.Substring(0, 1) == "\t") Parametry = Parametry.Substring(1); else
                                {
                                    if (Parametry.Substring(Parametry.Length - 1, 1) == " " || Parametry.Substring(Parametry.Length - 1, 1) == "\t") Parametry = Parametry.Substring(0, Parametry.Length - 1); else break;
                                }
                            }
                            if (Rozdel.Length > 1)
                            {
                                // An operand of length 3 or 5 starting with '&' is rewritten with
                                // an 'h' suffix: "&FF" becomes "FFh" and "&1234" becomes "1234h".
                                // Replace changes every occurrence in the operand text.
                                for (int t1 = 1; t1 < Rozdel.Length; t1++)//hexC coding
                                {
                                    if (Rozdel[t1].Length == 3 || Rozdel[t1].Length == 5)
                                    {
                                        if (StringExtensions.Left(Rozdel[t1], 1) == "&")
                                        {
                                            Parametry = Parametry.Replace(Rozdel[t1], Rozdel[t1].Substring(1) + "h");
                                        }
                                    }
                                }
                            }
                            // Only register-shaped operands change case; labels and numbers keep
                            // theirs.
                            Ramcek += TxtRegister(Parametry);//Zpracování Registrů
                            // Two tabs when there are no operands, one tab otherwise, so comments
                            // move toward the next column.
                            if (POZNAMKA != "")
                            {
                                if (Parametry == "") { Ramcek = Ramcek + "\t\t" + POZNAMKA; } else Ramcek = Ramcek + "\t" + POZNAMKA;
                            }
                            TXT[t].Text = BREAK + Ramcek + '\n';
                        }

                        //Tested 2 Token
                        if (Rozdel.Length > 1)
                        {
                            // Handles "label keyword operands". Example: "loop DJNZ loop" becomes
                            // "loop\tdjnz\tloop". When both this and the first-token check match,
                            // this later assignment is what the line keeps.
                            IsKeyword = ZXspectrumForm.AsmEditor_Window.TestToken(Rozdel[1].ToLower());
                            if (IsKeyword)//Если это инструкция
                            {
                                string Ramcek;
                                // "#ifused" is kept on the label's line with a space; any other
                                // keyword gets a tab and is lowercased.
                                if (Rozdel[1].ToLower() == "#ifused") { Ramcek = Rozdel[0] + " " + Rozdel[1]; } else Ramcek = Rozdel[0] + "\t" + Rozdel[1].ToLower();
                                if (Rozdel.Length > 2) Ramcek += "\t";
                                // The search starts after the first token so the operand text is
                                // cut after the keyword occurrence, not after an earlier match
                                // inside the label.
                                int Poz1 = ActualText.IndexOf(Rozdel[1], Rozdel[0].Length + 1);
                                string Parametry = ActualText.Substring(Poz1 + Rozdel[1].Length);
                                while (true)
                                {
                                    if (Parametry.Length == 0) break;
                                    if (Parametry.Substring(0, 1) == " " || Parametry.Substring(0, 1) == "\t") Parametry = Parametry.Substring(1); else
                                    {
                                        if (Parametry.Substring(Parametry.Length - 1, 1) == " " || Parametry.Substring(Parametry.Length - 1, 1) == "\t") Parametry = Parametry.Substring(0, Parametry.Length - 1); else break;
                                    }
                                }
                                if (Rozdel.Length > 2)
                                {
                                    for (int t1 = 1; t1 < Rozdel.Length; t1++)//HEX coding
                                    {
                                        if (Rozdel[t1].Length == 3 || Rozdel[t1].Length == 5)
                                        {
                                            if (StringExtensions.Left(Rozdel[t1], 1) == "&")
                                            {
                                                Parametry = Parametry.Replace(Rozdel[t1], Rozdel[t1].Substring(1) + "h");
                                            }
                                        }
                                    }
                                }
                                Ramcek += TxtRegister(Parametry);//Zpracování Registrů
                                if (POZNAMKA != "")
                                {
                                    if (Parametry == "") { Ramcek = Ramcek + "\t\t" + POZNAMKA; } else Ramcek = Ramcek + "\t" + POZNAMKA;
                                }
                                TXT[t].Text = BREAK + Ramcek + '\n';
                            }
                        }
                    }
                }
            }
            // Rebuilding through Text recomputes offsets, comment flags, region colors and tab
            // stops for the rewritten lines.
            RefreshInternatTXT();
        }

        /// <summary>
        /// Case-insensitive match against register names, condition names and register-indirect
        /// forms; "c" counts as both a register and a condition here.
        /// </summary>
        bool IsRegister(string TOK)
        {
            switch (TOK.ToLower())
            {
                case "a":
                case "b":
                case "c":
                case "d":
                case "e":
                case "h":
                case "l":
                case "i":
                case "r":
                case "hl":
                case "de":
                case "bc":
                case "af":
                case "sp":
                case "ix":
                case "iy":
                case "af'":
                case "(c)":
                case "(hl)":
                case "(de)":
                case "(bc)":
                case "(ix)":
                case "(iy)":
                case "z":
                case "nz":
                case "nc":
                case "p":
                case "m":
                case "pe":
                case "po":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A whole operand that is a register is lowercased. Otherwise the text is split at the
        /// first comma and each half that is a register is lowercased, and an "(ix+", "(ix-",
        /// "(iy+" or "(iy-" prefix is lowercased while the displacement keeps its case. Example:
        /// "(IX+Ofs),A" gives "(ix+Ofs),a"; with more than one comma everything after the first
        /// stays together in the second half.
        /// </summary>
        string TxtRegister(string TOK)
        {
            if (IsRegister(TOK))
            {
                return TOK.ToLower();
            }
            else
            {
                int Fpoz = TOK.IndexOf(',');
                if (Fpoz != -1)
                {
                    string Reg1 = StringExtensions.Left(TOK, Fpoz);
                    string Reg2 = TOK.Substring(Fpoz + 1);
                    if (IsRegister(Reg1)) Reg1 = Reg1.ToLower();
                    if (IsRegister(Reg2)) Reg2 = Reg2.ToLower();

                    if (Reg1.Length > 4)
                    {
                        string Ix1 = StringExtensions.Left(Reg1, 4).ToLower();
                        if (Ix1 == "(ix+" || Ix1 == "(ix-" || Ix1 == "(iy+" || Ix1 == "(iy-")
                            Reg1 = Ix1 + Reg1.Substring(4);
                    }

                    if (Reg2.Length > 4)
                    {
                        string Ix2 = StringExtensions.Left(Reg2, 4).ToLower();
                        if (Ix2 == "(ix+" || Ix2 == "(ix-" || Ix2 == "(iy+" || Ix2 == "(iy-")
                            Reg2 = Ix2 + Reg2.Substring(4);
                    }

                    TOK = Reg1 + "," + Reg2;
                }
                return TOK;
            }
        }

        /// <summary>
        /// Concatenates every stored line, each with its newline, and assigns the result to Text so
        /// the line records are rebuilt from the edited lines.
        /// </summary>
        void RefreshInternatTXT()
        {
            string TMP = "";
            for (int t = 0; t < TXT.Count; t++)
            {
                TMP += TXT[t].Text;
            }
            Text = TMP;
        }

        /// <summary>
        /// The range allows scrolling five lines past the last one: 100 lines in a 400-pixel view
        /// gives (105 * 16) - 400 = 1280. ScrVenable is cleared during the update so the
        /// programmatic Value change is not fed back into PxPosY.
        /// </summary>
        void ScrollV_Refresh()
        {
            ScrVenable = false;
            int VScroll = (TXT.Count + 5) * VyskaRadky - PicBox.Height;
            if (VScroll < 0) VScroll = 0;
            if (ScrollV.Minimum != 0) ScrollV.Minimum = 0;
            if (ScrollV.Maximum != VScroll) ScrollV.Maximum = VScroll;
            int poz = PxPosY;
            if (poz > VScroll) poz = VScroll;
            if (poz < 0) poz = 0;
            if (ScrollV.Value != poz) ScrollV.Value = poz;
            ScrVenable = true;
        }

        /// <summary>
        /// Floors to a multiple of the character width and clamps negatives to 0: 37 gives 32, -5
        /// gives 0.
        /// </summary>
        int SnapToChar(int px) { if (px < 0) return 0; return (px / CharWidthPx) * CharWidthPx; }

        /// <summary>
        /// A WinForms scrollbar's Value can only reach Maximum - LargeChange + 1, so Maximum is set
        /// to MaxScroll + LargeChange - 1 to make MaxScroll reachable. Example: content 900 px,
        /// view 600 px gives MaxScroll 340; with LargeChange 10 Maximum becomes 349. The bar is
        /// hidden when everything fits within the 40-pixel margin.
        /// </summary>
        void ScrollH_Refresh(int MaxWidth)
        {
            int MaxScroll = MaxWidth - PicBox.Width + 40;
            if (MaxScroll < 0) MaxScroll = 0;

            PxPosX = SnapToChar(PxPosX);
            if (PxPosX > MaxScroll) PxPosX = SnapToChar(MaxScroll);

            int LC = ScrollH.LargeChange; if (LC < 1) LC = 1;
            int desiredMax = MaxScroll + (LC - 1);
            bool shouldShow = MaxScroll > 0;

            ScrHenable = false;
            if (ScrollH.Maximum != desiredMax) ScrollH.Maximum = desiredMax;
            if (ScrollH.Visible != shouldShow) ScrollH.Visible = shouldShow;
            if (ScrollH.Value != PxPosX) ScrollH.Value = PxPosX;
            ScrHenable = true;
        }

        // snap na char boundary při manuálním posunu scrollbarem
        void ScrollH_ValueChanged(object sender, EventArgs e)
        {
            // Skips changes made by ScrollH_Refresh itself; a user value that is not on a
            // character boundary is snapped and written back with the guard off.
            if (!ScrHenable) return;
            int snapped = SnapToChar(ScrollH.Value);
            PxPosX = snapped;
            if (ScrollH.Value != snapped) { ScrHenable = false; ScrollH.Value = snapped; ScrHenable = true; }
            // The repaint is posted through BeginInvoke rather than run here, and the pending flag
            // lets a burst of scroll events share one Refresh.
            if (!HRefreshPending) { HRefreshPending = true; PicBox.BeginInvoke((Action)(() => { HRefreshPending = false; Refresh(); })); }
        }


        /// <summary>
        /// Adjusts PxPosX only as far as needed to bring the cursor between the gutter edge and the
        /// last whole character cell. Example: cursor at content X 700, view 600 wide, PxPosX 0:
        /// relX 700 exceeds 592, so PxPosX becomes 108 and snaps to 104. It relies on the cursor
        /// position from the last paint.
        /// </summary>
        void CursorHorizontalFocus()
        {
            if (CursorXTruePosition < 0) return;

            int LeftBoundary = Tab0;                                // левый край вьюпорта = конец id колонки (Tab0=32)
            int RightBoundary = PicBox.Width - CharWidthPx;         // последний полностью видимый char
            if (RightBoundary < LeftBoundary) RightBoundary = LeftBoundary;

            int relX = CursorXTruePosition - PxPosX;                // визуальная позиция курсора

            if (relX < LeftBoundary)
                PxPosX = CursorXTruePosition - LeftBoundary;        // влево: край под курсором
            else if (relX > RightBoundary)
                PxPosX = CursorXTruePosition - RightBoundary;       // вправо: курсор у правого края

            PxPosX = SnapToChar(PxPosX);
        }

        /// <summary>
        /// Follows the same tab rule as DeToken to get a line's pixel width: each character adds 8,
        /// a tab jumps to the next stop. Example with Tab1 = 208: "ld\ta" gives 32 + 16 = 48, the
        /// tab moves to 208, "a" ends at 216. Unlike DeToken, a tab beyond Tab4 adds ten character
        /// widths.
        /// </summary>
        int MeasureLineWidthPx(string LineText)
        {
            int len = LineText.Length;
            if (len > 0 && LineText[len - 1] == '\n') len--;
            int xC = Tab0;
            for (int i = 0; i < len; i++)
            {
                if (LineText[i] == '\t')
                {
                    int tw = Tab0;
                    if (xC > 0 && xC < Tab1) tw = Tab1;
                    if (xC >= Tab1 && xC < Tab2) tw = Tab2;
                    if (xC >= Tab2 && xC < Tab3) tw = Tab3;
                    if (xC >= Tab3 && xC < Tab4) tw = Tab4;
                    if (xC < tw) xC = tw; else xC += CharWidthPx * 10;
                }
                else xC += CharWidthPx;
            }
            return xC;
        }
        /// <summary>
        /// Stores an undo snapshot before changing anything, copies the selection to the clipboard,
        /// removes it and puts the cursor where it started. Exceptions, such as a clipboard
        /// failure, are caught and leave the method without further changes.
        /// </summary>
        public void Cut()
        {
            if (SelectionLength == 0) return;

            StoreNewUndo();
            if (SelectionLength > 0)
            {
                try
                {
                    string tmp = Text;
                    // Clamps a selection that runs past the end of the text; if nothing remains
                    // after clamping, nothing is cut.
                    if (SelectionEnd > tmp.Length)
                    {
                        SelectionEnd = tmp.Length - 1;
                        SelectionLength = SelectionEnd - SelectionStart;
                        if (SelectionLength <= 0) return;
                    }
                    Clipboard.SetText(tmp.Substring(SelectionStart, SelectionLength));
                    tmp = tmp.Remove(SelectionStart, SelectionLength);
                    Text = tmp;
                    CursorPosition = SelectionStart;
                    ClearSelection();
                    CursorFocus();
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the selected range with the same clamping as Cut; the text and selection
        /// otherwise stay unchanged, and exceptions are swallowed.
        /// </summary>
        public void Copy()
        {
            try
            {
                if (SelectionLength > 0)
                {
                    string tmp = Text;
                    if (SelectionEnd > tmp.Length)
                    {
                        SelectionEnd = tmp.Length - 1;
                        SelectionLength = SelectionEnd - SelectionStart;
                        if (SelectionLength <= 0) return;
                    }
                    Clipboard.SetText(tmp.Substring(SelectionStart, SelectionLength));
                }
            }
            catch { }
        }

        /// <summary>
        /// The snapshot is stored before pasting so a single Undo returns to the text without the
        /// pasted content.
        /// </summary>
        public void PasteFromClipboard()
        {
            StoreNewUndo();
            Paste(Clipboard.GetText());
        }

        /// <summary>
        /// Applies one typed character. Undo snapshots are taken before the change: digits and
        /// letters never trigger one, so a typed word is undone together, punctuation and newlines
        /// always request one, and Space or Backspace only at the start of a run. StoreNewUndo
        /// still skips a text identical to the last stored one.
        /// </summary>
        public void InsertKey(char Str)
        {
            if (TXT == null) return;

            if (Str == ' ' || Str == (char)8)//Zpoždění pro dlouhý Space a BackSpace
            {
                if (Str != LastChar)
                {
                    LastChar = Str;
                    StoreNewUndo();
                }
            }
            else
            {
                bool Snapshot = true;
                if (Str >= '0' && Str <= '9') Snapshot = false;
                if (Str >= 'a' && Str <= 'z') Snapshot = false;
                if (Str >= 'A' && Str <= 'Z') Snapshot = false;
                if (Snapshot) StoreNewUndo();
            }

            // Enter arrives as '\r' but the text only uses '\n' as line break.
            if (Str == '\r') Str = '\n'; //Aby bylo možné dávat do textu Enter
            if (Str == (char)8)
            {   // BackSpace                
                if (SelectionLength > 0)
                {
                    string T = Text;
                    T = T.Remove(SelectionStart, SelectionLength);
                    CursorPosition = SelectionStart;
                    ClearSelection();
                    Text = T;
                    CursorFocus();
                }
                else
                {
                    // With no selection, removes the character before the cursor, which joins two
                    // lines when that character is a newline; at offset 0 nothing happens.
                    if (CursorPosition > 0)
                    {
                        string T = Text;
                        CursorPosition--;
                        T = T.Remove(CursorPosition, 1);
                        Text = T;
                        ClearSelection();
                        Refresh();
                    }
                }
                return;
            }
            else
            {
                LastChar = Str;

                if (Str == '\n')
                {
                    int EnterLine = GetCursorLine();
                    Paste(Str.ToString());
                    // Auto-indent: when the line Enter was pressed on starts with a tab, the new
                    // line gets one too. EnterLine is read before the paste, so it still points at that
                    // line.
                    if (EnterLine < TXT.Count() && TXT[EnterLine].Text.Substring(0, 1) == "\t") Paste("\t");

                    // Scrolls so the line now holding the cursor is visible, then keeps the cursor
                    // column in view.
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                }
                else
                    Paste(Str.ToString());
                Refresh();
            }
        }

        /// <summary>
        /// Collapses the selection onto the cursor and makes the cursor the anchor for the next
        /// Shift-extension.
        /// </summary>
        public void ClearSelection()
        {
            SelectionStart = CursorPosition;
            SelectionEnd = SelectionStart;
            SelectionLength = 0;
            SelectionFirst = CursorPosition;
        }

        /// <summary>
        /// Replaces the current selection with Str, or inserts at the selection start when nothing
        /// is selected, and places the cursor after the inserted text. Example: text "abc",
        /// selection start 1 length 1, Str "XY" gives "aXYc" with the cursor at 3. It stores no
        /// undo snapshot itself; callers that need one store it first.
        /// </summary>
        public void Paste(string Str)
        {
            if (TXT == null) return;

            Str = Str.Replace("\r", "");

            // Копируем текст и позиции, чтобы не читать их несколько раз в процессе
            string txt = Text;
            // Works from SelectionStart rather than CursorPosition; both are equal whenever the
            // selection is empty after ClearSelection.
            int start = SelectionStart;
            int selLen = SelectionLength;

            // Защита от выхода за границу (SelectionEnd > txt.Length)
            if (selLen > 0 && SelectionEnd > txt.Length)
            {
                // A selection reaching past the text end is shortened to the end; if nothing
                // remains, the paste is abandoned.
                SelectionEnd = txt.Length;
                selLen = SelectionEnd - start;
                if (selLen <= 0) return;
            }

            if (start < 0) return;

            StringBuilder NewText = new StringBuilder(txt);
            if (selLen > 0)
                NewText.Remove(start, selLen);

            // Append работает быстрее Insert для вставки в конец
            if (start >= NewText.Length)
                NewText.Append(Str);
            else
                NewText.Insert(start, Str);

            // Assigning Text rebuilds all line records, and only then are the cursor and selection
            // moved to the new offsets.
            Text = NewText.ToString();
            CursorPosition = start + Str.Length;
            ClearSelection();
        }
        

        /// <summary>
        /// While false, the matching ValueChanged handler ignores scrollbar changes so that
        /// programmatic updates do not feed back into the scroll position.
        /// </summary>
        bool ScrVenable = true;
        bool ScrHenable = true;

        #region "Pozice kurzoru a cihel"
        /// <summary>
        /// PreviewKeyDown only ever sets Shift, so the host must call this when Shift is released.
        /// </summary>
        public void DeShift() { Shift = false; }
        #endregion

        #region "MOUSEUP, MOUSEDOWN, KeyPress"
        /// <summary>
        /// A release more than MultiClick after the previous event ends the sequence. Otherwise odd
        /// counter values 1, 3 and 5 mean the first, second or third press is being released and
        /// select cursor placement, word selection or line selection respectively.
        /// </summary>
        void PicBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                POS2 = null;
                if (DClickTimer.ElapsedMilliseconds > MultiClick) { DClickTimer.Stop(); DClickCounter = 0; Click = 0; Debug2 = ""; return; }
                switch (DClickCounter)
                {
                    case 1: //Klasický Click
                        DClickCounter++; Debug2 = "1 Click"; Click = Click1; MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart(); break;
                    case 3: //DoubleClick
                        DClickCounter++; Debug2 = "2 Click"; Click = Click2; MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart(); break;
                    case 5: //TrippleClick
                        DClickCounter++; Debug2 = "3 Click"; Click = Click3; MouseChangePos();
                        LineFocus(GetCursorLine());
                        CursorHorizontalFocus();
                        DClickTimer.Restart(); break;
                }
            }
        }
        /// <summary>
        /// Advances the click sequence on presses at counter 0, 2 and 4; at counter 6 further quick
        /// presses are ignored until the MultiClick pause resets the counter. A first press without
        /// Shift drops the selection and drag anchor.
        /// </summary>
        void PicBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (TXT == null) return;
            LastChar = '#';
            CursorXLockPosition = -1;
            if (DClickCounter == 0 && Shift == false) { ClearSelection(); POS2 = null; }

            if (e.Button == MouseButtons.Left)
            {
                if (DClickTimer.ElapsedMilliseconds > MultiClick) { DClickCounter = 0; Debug2 = ""; }
                switch (DClickCounter)
                {
                    case 0: //Uložení 1. výběru
                        POS1 = null; POS2 = null;
                        DClickCounter++;
                        DClickTimer.Restart();
                        Debug2 = "1 Down"; Click = Down1; MouseChangePos();
                        DClickTimer.Restart(); break;
                    case 2: //Uložení 2. výběru
                        DClickCounter++; Debug2 = "2 Down"; Click = Down2; MouseChangePos();
                        DClickTimer.Restart(); break;
                    case 4: //Uložení 3. výběru
                        DClickCounter++; Debug2 = "3 Down"; Click = Down3; MouseChangePos(); DClickTimer.Restart(); break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Character 25 is Ctrl+Y: it redoes while Shift is held and undoes otherwise. Escape (27)
        /// is ignored; any other character goes through InsertKey.
        /// </summary>
        public void KeyPress(KeyPressEventArgs e)
        {
            if (PicBox.Focused == false) return;
            if (e.KeyChar == (char)25)
            {
                if (Shift)
                    Redo();
                else
                    Undo();
                return;
            }
            if (e.KeyChar == (char)27) return;
            InsertKey(e.KeyChar);
            Refresh();
        }

        /// <summary>
        /// Performs a forward delete of the selection, or of the character at the cursor when
        /// nothing is selected, for whatever key is passed; the key only decides whether an undo
        /// snapshot is considered, and only Delete is grouped by DeleteMarker.
        /// </summary>
        public void KeyPress(Keys Key)
        {
            if (PicBox.Focused == false) return;
            if (Key == Keys.Delete)
            {
                if (DeleteMarker != LastChar)
                {
                    LastChar = DeleteMarker;
                    StoreNewUndo();
                }
            }
            if (SelectionLength > 0)
            {
                string tmp = Text;
                tmp = tmp.Remove(SelectionStart, SelectionLength);
                CursorPosition = SelectionStart;
                ClearSelection();
                Text = tmp;
                CursorFocus();
            }
            else
            {
                if (CursorPosition < Text.Length)
                {
                    string tmp = Text;
                    tmp = tmp.Remove(CursorPosition, 1);
                    Text = tmp;
                    ClearSelection();
                    Refresh();
                }
            }
        }
        #endregion

        /// <summary>
        /// Sets a value whose line number minus one is -3, so no line matches the highlight.
        /// </summary>
        public void HighLight_reset() { LineHighlight = -2; }

        /// <summary>
        /// Consumes the follow-PC request only after a successful compile, and moves the cursor to
        /// the PC address only while the CPU is paused. Setting SlowTim to 0 makes the slow tick
        /// run on the second tick from now.
        /// </summary>
        void AktualizacePoziceKurzoru()
        {
            if (Z80.FollowPC_Change_ASME && LnxCompiler.ProgramCompiledOK)
            {
                Z80.FollowPC_Change_ASME = false;
                SlowTim = 0;
                if (Z80.CPU_is_paused) { ZXspectrumForm.AsmEditor_Window.CursorNaAdresu(Z80.PC); }
            }
        }

        /// <summary>
        /// Stops further ticks; painting and handlers otherwise stay wired.
        /// </summary>
        public void Editor_Exit()
        {
            Tim.Dispose();
        }

        /// <summary>
        /// Every tick checks for a pending PC-follow request; every seventh tick blinks the cursor
        /// (kept off while the picture box lacks focus), refreshes hover help, repaints and eases
        /// the painted scroll position.
        /// </summary>
        void Tim_Tick(object sender, EventArgs e)
        {
            if (TXT == null) return;
            AktualizacePoziceKurzoru();

            if (SlowTim-- < 0)
            {
                SlowTim = 5;
                if (PicBox.Focused) CursorTick = !CursorTick; else CursorTick = false;

                if (AltKey)
                {
                    try { RefreshInfo(); } catch { }
                }

                Refresh();

                // Each slow tick moves PxPosYtemp a fifth of the remaining distance: from 0 toward
                // 160 it goes to 32, then 57.6, then 78.08. This is only seen when Animation is
                // on, since Refresh otherwise copies PxPosY over it.
                if (PxPosY > PxPosYtemp)
                {
                    float ROZDIL = (PxPosY - PxPosYtemp) / 5;
                    PxPosYtemp += ROZDIL;
                }
                if (PxPosY < PxPosYtemp)
                {
                    float ROZDIL = (PxPosYtemp - PxPosY) / 5;
                    PxPosYtemp -= ROZDIL;
                }
                Debug2 = GetCursorLine().ToString();
            }
        }

        /// <summary>
        /// Returns the word that starts before the cursor column on the cursor's line. Example: for
        /// "\tld\ta,1" with the cursor at column 2, the scan stops at the tab at column 3 and steps
        /// back to "ld"; with the cursor exactly at column 1 it returns the tab before "ld". A word
        /// inside a comment yields "".
        /// </summary>
        public string GetWordOnCursor()
        {
            if (CursorPosition < 0) return "";
            int Line = this.GetLineFromCharIndex(CursorPosition);
            string Text = TXT[Line].Text;
            List<Slova_Def> Slova = DeToken(Text);
            int CharPos = CursorPosition - TXT[Line].FirstChar;
            int WordIndex = 0;
            while (true)
            {
                if (WordIndex >= Slova.Count) break;
                Slova_Def SLOVA = Slova[WordIndex];
                if (SLOVA.Pos >= CharPos) break;
                WordIndex++;
            }
            if (WordIndex > 0) WordIndex--;
            if (Slova[WordIndex].Comment) return "";
            return Slova[WordIndex].Text;
        }

        /// <summary>
        /// Builds the hover text for the word under the mouse, ignoring comment parts and anything
        /// right of the line's last word. The word also becomes the search text, so matching words
        /// are tinted green on the next paint. Register names show current values, and other words
        /// are evaluated as numbers or labels. When nothing is under the mouse, Info is cleared.
        /// </summary>
        void RefreshInfo()
        {
            Position_Def POS = GetActPos(MouseX, MouseY, true);
            if (POS != null && POS.Word_Len != -1 && MouseX + PxPosX < POS.LineWidth)
            {
                string Txt = TextTemp.Substring(POS.Word_Start, POS.Word_Len).ToLower();

                LnxCompiler.SearchText = Txt;
                LnxCompiler.SourceChecker_Refresh = true;

                Info = "";
                switch (Txt)
                {
                    case "#watchreg":
                        Info = "#WatchReg Register Name";
                        break;
                    case "#watchres":
                        Info = "#WatchRes Name";
                        break;
                    case "#watch":
                        Info = "#Watch Name";
                        break;
                    case "fill":
                        Info = "Fill NN\nFill NN,N\n\nPC < NN";
                        break;
                    case "hfill":
                        Info = "Hfill\nHfill N\n\n(PC & ffh) <> 0";
                        break;
                    case "#open":
                        Info = "#Open #K, Path";
                        break;
                    case "#write":
                        Info = "#Write #K, Label";
                        break;
                    case "hl":
                        Info = "HL: " + Z80.HL().ToString();
                        break;
                    case "de":
                        Info = "DE: " + Z80.DE().ToString();
                        break;
                    case "bc":
                        Info = "BC: " + Z80.BC().ToString();
                        break;
                    case "sp":
                        Info = "SP: " + Z80.SP.ToString();
                        break;
                    case "af":
                        Info = "AF: " + Z80.AF().ToString();
                        break;
                    case "ix":
                        Info = "IX: " + Z80._IX.ToString();
                        break;
                    case "iy":
                        Info = "IY: " + Z80._IY.ToString();
                        break;
                    case "a":
                        Info = "A: " + Z80.A.ToString();
                        break;
                    case "b":
                        Info = "B: " + Z80.B.ToString();
                        break;
                    case "c":
                        Info = "C: " + Z80.C.ToString();
                        break;
                    case "d":
                        Info = "D: " + Z80.D.ToString();
                        break;
                    case "e":
                        Info = "E: " + Z80.E.ToString();
                        break;
                    case "h":
                        Info = "H: " + Z80.H.ToString();
                        break;
                    case "l":
                        Info = "L: " + Z80.L.ToString();
                        break;
                    case "i":
                        Info = "I: " + Z80.I.ToString();
                        break;
                    case "r":
                        Info = "R: " + Z80._R.ToString();
                        break;
                    case "(hl)":
                        Info = "(HL):\nByte: " + Z80.peekB_Fast(Z80.HL()).ToString() + "\nWord: " + Z80.peekW_Fast(Z80.HL()).ToString();
                        break;
                    case "(de)":
                        Info = "(DE): " + Z80.peekW_Fast(Z80.DE()).ToString();
                        break;
                    case "(bc)":
                        Info = "(BC): " + Z80.peekW_Fast(Z80.BC()).ToString();
                        break;
                    case "(c)":
                        Info = " C: " + Z80.C.ToString() + "\nBC: " + Z80.BC().ToString();
                        break;
                    // DeToken splits at '+' and '-', so hovering the register part of "(ix+5)"
                    // yields the word "(ix".
                    case "(ix":
                        Info += "IX: " + Z80._IX.ToString() + "\n";
                        // Looks up the compiled address of the hovered line; if the line was not
                        // compiled, the hint keeps only the IX value.
                        GetMemoryBankAdress(out int IXbankL, out int IXadrL, POS.CursorLine);
                        if (IXbankL == -1) return;
                        ushort UIXadresa = (ushort)IXadrL;
                        // The displacement byte is read two bytes past the instruction's start
                        // address. Values below 128 are shown as positive offsets, others as 256
                        // minus the value: byte 254 gives "(IX-2)" and reads memory at IX - 2.
                        UIXadresa += 2;
                        ushort IXposunutiL = Z80.peekB_Fast(UIXadresa);
                        if (IXposunutiL < 128)
                        {
                            ushort UIXnovaadresa = (ushort)(Z80._IX + IXposunutiL);
                            Info += "(IX+" + IXposunutiL.ToString() + "): " + Z80.peekB_Fast(UIXnovaadresa).ToString();
                        }
                        else
                        {
                            IXposunutiL = (ushort)(256 - IXposunutiL);
                            ushort UIXnovaadresa = (ushort)(Z80._IX - IXposunutiL);
                            Info += "(IX-" + IXposunutiL.ToString() + "): " + Z80.peekB_Fast(UIXnovaadresa).ToString();
                        }
                        break;
                    case "(iy":
                        Info += "IY: " + Z80._IY.ToString() + "\n";
                        GetMemoryBankAdress(out int IYbank, out int IYadr, POS.CursorLine);
                        if (IYbank == -1) return;
                        ushort UIYadresa = (ushort)IYadr;
                        UIYadresa += 2;
                        ushort IYposunuti = Z80.peekB_Fast(UIYadresa);
                        if (IYposunuti < 128)
                        {
                            ushort UIYnovaadresa = (ushort)(Z80._IY + IYposunuti);
                            Info += "(IY+" + IYposunuti.ToString() + "): " + Z80.peekB_Fast(UIYnovaadresa).ToString();
                        }
                        else
                        {
                            IYposunuti = (ushort)(256 - IYposunuti);
                            ushort UIYnovaadresa = (ushort)(Z80._IY - IYposunuti);
                            Info += "(IY-" + IYposunuti.ToString() + "): " + Z80.peekB_Fast(UIYnovaadresa).ToString();
                        }
                        break;
                    // For shift and rotate mnemonics Info holds the mnemonic itself, which Refresh
                    // turns into a picture instead of a text box.
                    case "sll":
                    case "sla":
                    case "sra":
                    case "srl":
                    case "rl":
                    case "rla":
                    case "rlc":
                    case "rlca":
                    case "rr":
                    case "rra":
                    case "rrc":
                    case "rrca":
                        Info = Txt;
                        break;
                    case "#bpl":
                        Info = "#bpl file.png/gif parameters\n pN     N=Planes\n wN     N=Sprite Width\n hN     N=Sprite Height\n mask   Generate Mask\n fl     hfill 0 behind each sprite\n tN     N=Transparency Index\n pal    Write Palette RGB\n palBGR Write Palette BGR\n ch     Chunky data\n aN-N   Write block\n rev    Reverse planes\n c      Compress All\n cb     Compress each BPL";
                        break;
                    case "#extmem":
                        Info = "#ExtMem Reset / Start / Allocate\n\n#ExtMem Reset\n Initiate Extended Memory\n\n#ExtMem Allocate label size sign\n label   label name\n size    allocation size (URAM pages)\n sign    allocation signature (optional)\n\nExample:\n #ExtMem Reset\n #ExtMem Allocate MEM1 10 \"Test\"\n\n#ExtMem Start ZnAn Len Label\n Zn    Zone 0-3\n An    Area 0-1\n Len   Length of the RPG block to map\n Label Label of allocated memory\n\nExample:\n #ExtMem Start Z3A0 2 MEM1";
                        break;
                    default:
                        // Brackets and colons are removed so "(label)" and "label:" evaluate as
                        // the plain label; the three error codes leave Info empty.
                        Txt = Txt.Replace("(", "");
                        Txt = Txt.Replace(")", "");
                        Txt = Txt.Replace(":", "");
                        int pom = LnxCompiler.DecodeNN(Txt, -1, "");
                        switch (pom)
                        {
                            case LnxCompiler.ERR_BezHodnoty:
                            case LnxCompiler.ERR_NedefinovanyLabel:
                            case LnxCompiler.ERR_BadValue:
                                break;
                            default:
                                Info = pom.ToString();
                                break;
                        }
                        break;
                }
                return;
            }
            Info = "";
        }

        /// <summary>
        /// Scans the compiler's address table for the first entry, in row order, that belongs to
        /// the edited module and to the given source line. The start address is RealAdress - type +
        /// 1, for example RealAdress 32770 with type 3 gives 32768. Both outputs stay -1 when no
        /// entry matches.
        /// </summary>
        void GetMemoryBankAdress(out int Bank, out int Adr, int Line)
        {
            Adr = -1; Bank = -1;
            RamInfoDef[,] RAMinfo_Temp = LnxCompiler.RAMinfo;
            int UB0 = RAMinfo_Temp.GetUpperBound(0);
            int UB1 = RAMinfo_Temp.GetUpperBound(1);
            for (int t = RAMinfo_Temp.GetLowerBound(0); t <= UB0; t++)
            {
                for (int t1 = RAMinfo_Temp.GetLowerBound(1); t1 <= UB1; t1++)
                {
                    var x = RAMinfo_Temp[t, t1];
                    if (x.type != 0)
                    {
                        if (x.Module == LnxCompiler.EditedModule && x.LineInAsm == Line)
                        {
                            Adr = x.RealAdress - x.type + 1;
                            Bank = x.RamPage;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tracks the mouse in view pixels; while a button press is in a Down state each move
        /// extends the selection, which is how dragging selects text.
        /// </summary>
        void PicBox_MouseMove(object sender, MouseEventArgs e)
        {
            MouseX = e.X; MouseY = e.Y;
            if (MouseY < 0) MouseY = 0;
            if (MouseY > PicBox.Height) MouseY = PicBox.Height;
            if (Click == Down1 || Click == Down2 || Click == Down3) { MouseChangePos(); }
        }
        /// <summary>
        /// Applies the current click state to the mouse position: single click places the cursor,
        /// double selects a word, triple a whole line including its newline. The Down states select
        /// from the drag anchor POS2 to the mouse by characters, words or whole lines, and with
        /// Shift held every state extends from the anchor instead.
        /// </summary>
        void MouseChangePos()
        {
            Position_Def POS = GetActPos();
            switch (Click)
            {
                case Click1:
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift == false) { SelectionStart = CursorPosition; SelectionEnd = SelectionStart; SelectionLength = 0; }//Ничего не выделено
                    else SetKeySelection();
                    break;
                case Click2:
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift == false) { SelectionStart = POS.Word_Start; SelectionEnd = POS.Word_End; SelectionLength = POS.Word_Len; }
                    else SetKeySelection();
                    break;
                case Click3:
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift == false) { SelectionStart = TXT[POS.CursorLine].FirstChar; SelectionEnd = TXT[POS.CursorLine].FirstChar + TXT[POS.CursorLine].Text.Length; SelectionLength = SelectionEnd - SelectionStart; }
                    else SetKeySelection();
                    break;
                case Down1:
                    // The first call of a drag fixes the anchor; MouseDown and MouseUp clear POS2,
                    // so each press starts a new anchor.
                    if (POS2 == null) POS2 = POS;
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift)
                        SetKeySelection();
                    else
                    {
                        // Orders the two positions so SelectionStart is always the smaller offset,
                        // whichever direction the mouse moves.
                        if (POS.TextCursorPosition > POS2.TextCursorPosition)
                        {
                            SelectionStart = POS2.TextCursorPosition;
                            SelectionLength = POS.TextCursorPosition - POS2.TextCursorPosition;
                            SelectionEnd = POS.TextCursorPosition;
                        }
                        else
                        {
                            SelectionStart = POS.TextCursorPosition;
                            SelectionLength = POS2.TextCursorPosition - POS.TextCursorPosition;
                            SelectionEnd = POS2.TextCursorPosition;
                        }
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Down2:
                    if (POS2 == null) POS2 = POS;
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift)
                        SetKeySelection();
                    else
                    {
                        if (POS.TextCursorPosition > POS2.TextCursorPosition)
                        {
                            this.SelectionStart = POS2.Word_Start;
                            SelectionLength = POS.Word_End - POS2.Word_Start;
                            SelectionEnd = POS.Word_End;
                        }
                        else
                        {
                            this.SelectionStart = POS.Word_Start;
                            SelectionLength = POS2.Word_End - POS.Word_Start;
                            SelectionEnd = POS2.Word_End;
                        }
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Down3:
                    if (POS2 == null) POS2 = POS;
                    if (POS.TextCursorPosition >= 0) CursorPosition = POS.TextCursorPosition;
                    if (Shift)
                        SetKeySelection();
                    else
                    {
                        if (POS.TextCursorPosition > POS2.TextCursorPosition)
                        {
                            this.SelectionStart = TXT[POS2.CursorLine].FirstChar;
                            SelectionEnd = TXT[POS.CursorLine].FirstChar + TXT[POS.CursorLine].Text.Length;
                            SelectionLength = SelectionEnd - SelectionStart;
                        }
                        else
                        {
                            this.SelectionStart = TXT[POS.CursorLine].FirstChar;
                            SelectionEnd = TXT[POS2.CursorLine].FirstChar + TXT[POS2.CursorLine].Text.Length;
                            SelectionLength = SelectionEnd - SelectionStart;
                        }
                    }
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
            }
            Refresh();
        }
        /// <summary>
        /// Handles editing keys that KeyPress does not receive. Vertical moves convert the
        /// remembered cursor pixel position one line or one page away back to a text offset through
        /// GetRealPos; horizontal moves change the offset directly. Each key then scrolls to keep
        /// the cursor visible, and with Shift held extends the selection from its anchor.
        /// </summary>
        public void PreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            if (TXT == null) return;
            switch (e.KeyCode)
            {
                case Keys.Tab:
                    InsertKey('\t');
                    break;
                case Keys.ShiftKey:
                    Shift = true;
                    // Pressing Shift with nothing selected makes the cursor the anchor, so the
                    // following moves select from there.
                    if (SelectionLength == 0) { ClearSelection(); POS2 = POS1; }
                    break;
                case Keys.Down:
                    if (POS1.CursorLine < TXT.Count - 1)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition + VyskaRadky);
                        CursorPosition = POS1.TextCursorPosition; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    // Marking the key as input keeps the arrow keys in the editor instead of
                    // moving focus to another control.
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.PageDown:
                    if (POS1.CursorLine < TXT.Count - 1)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        // A page is the view height minus four lines: a 400-pixel view moves 336
                        // pixels, 21 lines.
                        int PageDownPx = PicBox.Height - VyskaRadky * 4;
                        if (PageDownPx < 0) PageDownPx = 0;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition + PageDownPx);
                        CursorPosition = POS1.TextCursorPosition; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.Up:
                    if (CursorPosition > 0)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition - VyskaRadky);
                        CursorPosition = POS1.TextCursorPosition; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.PageUp:
                    if (CursorPosition > 0)
                    {
                        if (CursorXLockPosition == -1) CursorXLockPosition = CursorXTruePosition;
                        int PageUpPx = PicBox.Height - VyskaRadky * 4;
                        if (PageUpPx < 0) PageUpPx = 0;
                        POS1 = GetRealPos(CursorXLockPosition, CursorYTruePosition - PageUpPx);
                        CursorPosition = POS1.TextCursorPosition; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.Left:
                    if (CursorPosition > 0)
                    {
                        CursorXLockPosition = -1;
                        CursorPosition--; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.Right:
                    if (CursorPosition < TextTemp.Length)
                    {
                        CursorXLockPosition = -1;
                        CursorPosition++; CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                // Ctrl+Home goes to offset 0, Home alone to the line's first character; nothing
                // moves when the cursor is already at offset 0.
                case Keys.Home:
                    if (CursorPosition > 0)
                    {
                        CursorXLockPosition = -1;
                        if (e.Control == true)
                        {
                            CursorPosition = 0;
                        }
                        else
                        {
                            int Line = GetCursorLine();
                            CursorPosition = TXT[Line].FirstChar;
                        }
                        CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
                case Keys.End:
                    if (POS1.CursorLine < TXT.Count - 1 || CursorPosition < this.Text.Length - 1)
                    {
                        CursorXLockPosition = -1;
                        if (e.Control == true)
                        {
                            CursorPosition = this.Text.Length;
                        }
                        else
                        {
                            int Line = GetCursorLine();
                            // The line end is the position of its newline, FirstChar + Length - 1,
                            // so the cursor stays on the same line.
                            CursorPosition = TXT[Line].FirstChar + TXT[Line].Text.Length - 1;
                        }
                        CursorTick = true;
                        if (e.Shift) SetKeySelection(); else ClearSelection();
                        Refresh();
                    }
                    e.IsInputKey = true;
                    LineFocus(GetCursorLine());
                    CursorHorizontalFocus();
                    break;
            }
        }
        /// <summary>
        /// Returns -1 for an index outside the line list instead of throwing.
        /// </summary>
        public int GetFirstCharIndexFromLine(int Line)
        {
            if (Line < 0 || Line >= TXT.Count) return -1;
            return TXT[Line].FirstChar;
        }
        public int GetLineFromCharIndex(int Position)  // binární search O(log n)
        {
            if (TXT == null) return -1;
            int lo = 0, hi = TXT.Count - 1, ret = -1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (TXT[mid].FirstChar <= Position) { ret = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return ret;
        }
        /// <summary>
        /// SelectionLength follows automatically because it is derived from start and end; the
        /// cursor is not moved.
        /// </summary>
        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionEnd = this.Text.Length;
        }
        /// <summary>
        /// With an anchor, the selection runs from the anchor to the cursor: anchor 10 and cursor
        /// moved to 14 selects 10..14, and returning to 10 empties it. Without an anchor the
        /// selection only grows to include the cursor.
        /// </summary>
        void SetKeySelection()
        {
            if (SelectionFirst != -1)
            {
                if (CursorPosition == SelectionFirst) SelectionStart = SelectionEnd = CursorPosition;
                if (CursorPosition > SelectionFirst) SelectionEnd = CursorPosition; else SelectionStart = CursorPosition;
                SelectionLength = (SelectionEnd - SelectionStart);
            }
            else
            {
                if (SelectionStart > CursorPosition) { SelectionStart = CursorPosition; SelectionLength = (SelectionEnd - SelectionStart); }
                if (SelectionEnd < CursorPosition) { SelectionEnd = CursorPosition; SelectionLength = (SelectionEnd - SelectionStart); }
            }
        }

        /// <summary>
        /// Half the wheel delta is scrolled in pixels, so a 120-unit notch moves 60 pixels. With
        /// Shift it scrolls horizontally on character boundaries; otherwise it sets the scrollbar,
        /// whose ValueChanged handler updates PxPosY and repaints.
        /// </summary>
        public void MouseWheel(object sender, MouseEventArgs e)
        {
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                PxPosX = SnapToChar(PxPosX - e.Delta / 2);
                Refresh();
                return;
            }
            int Pos = ScrollV.Value;
            Pos -= e.Delta / 2;
            if (Pos < 0) Pos = 0;
            if (Pos > ScrollV.Maximum) Pos = ScrollV.Maximum;
            ScrollV.Value = Pos;
        }

        /// <summary>
        /// Ignored while ScrollV_Refresh is changing the scrollbar itself.
        /// </summary>
        void ScrollV_ValueChanged(object sender, EventArgs e)
        {
            if (ScrVenable)
            {
                PxPosY = ScrollV.Value;
                if (PxPosY < 0) PxPosY = 0;
                Refresh();
            }
        }
        void PicBox_SizeChanged(object sender, EventArgs e)
        {
            Refresh();
        }
        /// <summary>
        /// Converts the mouse position from view to content pixels using the painted scroll
        /// PxPosYtemp, so the result matches what is on screen during eased scrolling.
        /// </summary>
        Position_Def GetActPos()
        {
            int X = MouseX + PxPosX;
            int Y = MouseY + (int)PxPosYtemp;
            return GetRealPos(X, Y);
        }
        Position_Def GetActPos(int X, int Y)
        {
            X += PxPosX;
            Y += (int)PxPosYtemp;
            return GetRealPos(X, Y);
        }
        Position_Def GetActPos(int X, int Y, bool BezPoznamek)
        {
            X += PxPosX;
            Y += (int)PxPosYtemp;
            return GetRealPos(X, Y, BezPoznamek);
        }
        Position_Def GetRealPos(int X, int Y)
        {
            return GetRealPos(X, Y, false);
        }
        /// <summary>
        /// Maps a content pixel to a text position: Y / 16 gives the line (clamped to the last
        /// line), X below the gutter is clamped to it, and the word under X is the last one
        /// starting at or left of X. Example with Tab1 = 208: in "\tld\ta,1\n", X 215 hits "ld" at
        /// 208 and gives column 1; X 400 hits the newline, steps back to "1" and clamps to column
        /// 7, the line end. It overwrites POS1 and returns null if anything throws.
        /// </summary>
        Position_Def GetRealPos(int X, int Y, bool BezPoznamek)//Vrací pozici kurzoru vázanou na mys
        {
            try
            {
                POS1 = new Position_Def();
                if (Y < 0) Y = 0;
                if (X < Tab0) X = Tab0;
                int Line = Y / VyskaRadky;
                if (Line >= TXT.Count) Line = TXT.Count - 1;
                if (Line >= 0 && Line < TXT.Count)
                {
                    int Poznamka = TXT[Line].Text.Length;
                    // For hover help the comment part is cut off, so pointing at a comment finds
                    // no word there.
                    if (BezPoznamek)
                    {
                        int Poznamka2 = LnxCompiler.GetRealPoznamkaPos(TXT[Line].Text);
                        if (Poznamka2 >= 0) Poznamka = Poznamka2;
                    }
                    List<Slova_Def> Slova = DeToken(TXT[Line].Text.Substring(0, Poznamka));
                    if (Slova.Count() > 0)
                    {
                        int PosX = Slova[Slova.Count() - 1].PosPx + Slova[Slova.Count() - 1].WidthPx;
                        POS1.LineWidth = PosX;
                    }
                    int Slovo = Slova.Count - 1;
                    if (Slova.Count > 0)
                    {
                        // The first word always starts at the gutter edge and X was clamped to at
                        // least that edge, so the backward scan stops at index 0 at the latest.
                        while (true)
                        {
                            if (Slova[Slovo].PosPx <= X) break;
                            Slovo--;
                        }
                        switch (Slova[Slovo].Text)
                        {
                            case "\t":
                                int xpos = Slova[Slovo].Pos;
                                POS1.CursorXPositionInLine = xpos;
                                POS1.Word_Start = TXT[Line].FirstChar + xpos;
                                POS1.Word_End = POS1.Word_Start + 1;
                                POS1.Word_Len = 1;
                                break;
                            case "\n":
                                // A line holding only its newline maps to column 0.
                                if (Slova.Count == 1)
                                {
                                    POS1.CursorXPositionInLine = 0;
                                    POS1.Word_Start = TXT[Line].FirstChar;
                                    POS1.Word_End = POS1.Word_Start + 1;
                                    break;
                                }
                                Slovo--;
                                int xpos3 = (X - Slova[Slovo].PosPx) / CharWidthPx;
                                if (xpos3 > Slova[Slovo].Text.Length) xpos3 = Slova[Slovo].Text.Length;
                                POS1.CursorXPositionInLine = Slova[Slovo].Pos + xpos3;
                                POS1.Word_CursorPos = xpos3;
                                POS1.Word_Start = TXT[Line].FirstChar + Slova[Slovo].Pos;
                                POS1.Word_End = POS1.Word_Start + Slova[Slovo].Text.Length;
                                POS1.Word_Len = POS1.Word_End - POS1.Word_Start;
                                break;
                            default:
                                int xpos4 = (X - Slova[Slovo].PosPx) / CharWidthPx;
                                if (xpos4 > Slova[Slovo].Text.Length) xpos4 = Slova[Slovo].Text.Length;
                                POS1.CursorXPositionInLine = Slova[Slovo].Pos + xpos4;
                                POS1.Word_CursorPos = xpos4;
                                POS1.Word_Start = TXT[Line].FirstChar + Slova[Slovo].Pos;
                                POS1.Word_End = POS1.Word_Start + Slova[Slovo].Text.Length;
                                POS1.Word_Len = POS1.Word_End - POS1.Word_Start;
                                break;
                        }
                    }
                    else
                    {
                        POS1.CursorXPositionInLine = 0;
                    }
                    POS1.CursorLine = Line;
                    POS1.TextCursorPosition = TXT[Line].FirstChar + POS1.CursorXPositionInLine;
                }
            }
            catch
            {
                return null;
            }
            return POS1;
        }
        /// <summary>
        /// Splits a line into words and one-character separator words, dropping empty text between
        /// adjacent separators: "ld a,1" gives "ld", " ", "a", ",", "1". It then assigns pixel
        /// positions from the gutter edge, 8 pixels per character and tabs to the next stop, and
        /// flags every word from the start of a comment to the end of the line.
        /// </summary>
        List<Slova_Def> DeToken(string str)
        {
            List<Slova_Def> Slova = new List<Slova_Def>(0);
            int Startp = -1;
            int p = -1;
            if (str.Length > 0)
                do
                {
                    Startp = p + 1;
                    p = str.IndexOfAny(rozdel, Startp);
                    if (p == -1) p = str.Length;

                    Slova_Def SLOVA = new Slova_Def();
                    SLOVA.Text = str.Substring(Startp, p - Startp);
                    SLOVA.Pos = Startp;
                    if (SLOVA.Text != "") Slova.Add(SLOVA);

                    if (p < str.Length)
                    {
                        // The separators are distinct characters, so at most one of them matches
                        // at position p.
                        foreach (char Znak in rozdel)
                        {
                            if (str.Substring(p, 1) == Znak.ToString())
                            {
                                Slova_Def SLOVA2 = new Slova_Def();
                                SLOVA2.Text = Znak.ToString();
                                SLOVA2.Pos = p;
                                Slova.Add(SLOVA2);
                            }
                        }
                    }
                } while (p != str.Length);

            int SumaPxPosx = Tab0;
            bool InComment = false;   // true -komentář
            bool InString = false;
            for (int tc = 0; tc < Slova.Count; tc++)
            {
                // A double quote is itself a separator word, so each quote toggles string mode and
                // a ';' between quotes does not start a comment.
                if (Slova[tc].Text.Substring(0, 1) == "\"")
                {
                    InString = !InString;
                }
                if (!InString)
                {
                    if (Slova[tc].Text.Substring(0, 1) == ";")
                    {
                        // A ';' enclosed in single quotes is not a comment: in "cp ';'" the
                        // previous word is "'" and the next starts with "'". This exception needs
                        // at least two earlier words and one later word; otherwise the ';' starts
                        // a comment.
                        if (Slova.Count > tc + 1 && tc > 1)
                        {
                            if (Slova[tc - 1].Text != "'" || Slova[tc + 1].Text.Substring(0, 1) != "'")
                            {
                                InComment = true;
                            }
                        }
                        else
                        { InComment = true; }
                    }
                    else
                    if (Slova.Count > tc + 1 && Slova[tc].Text == "/" && Slova[tc + 1].Text == "/")
                    {
                        // "//" arrives as two separate "/" words because '/' is a separator.
                        InComment = true;
                    }
                }
                if (InComment) Slova[tc].Comment = true;
                switch (Slova[tc].Text)
                {
                    case ",":
                        int PLs = Slova[tc].Text.Length * CharWidthPx;
                        Slova[tc].PosPx = SumaPxPosx;
                        Slova[tc].WidthPx = PLs;
                        SumaPxPosx = SumaPxPosx + PLs;
                        break;
                    case "\t":
                        Slova[tc].PosPx = SumaPxPosx;
                        // A lone tab with no other words jumps straight to Tab3.
                        if (Slova.Count == 1)
                        {
                            SumaPxPosx = Tab3;
                            break;
                        }
                        // The tab advances to the next stop after the current position; beyond
                        // Tab4 it stays where it is with zero width.
                        int NewTPos = Tab0;
                        if (SumaPxPosx > 0 && SumaPxPosx < Tab1) NewTPos = Tab1;
                        if (SumaPxPosx >= Tab1 && SumaPxPosx < Tab2) NewTPos = Tab2;
                        if (SumaPxPosx >= Tab2 && SumaPxPosx < Tab3) NewTPos = Tab3;
                        if (SumaPxPosx >= Tab3 && SumaPxPosx < Tab4) NewTPos = Tab4;
                        if (SumaPxPosx < NewTPos) SumaPxPosx = NewTPos;
                        Slova[tc].WidthPx = SumaPxPosx - Slova[tc].PosPx;
                        break;
                    default:
                        Slova[tc].PosPx = SumaPxPosx;
                        int PL = Slova[tc].Text.Length * CharWidthPx;
                        Slova[tc].WidthPx = PL;
                        SumaPxPosx = SumaPxPosx + PL;
                        break;
                }
            }
            return Slova;
        }
        /// <summary>
        /// Draws one word a character at a time at 8-pixel steps, with Y in view pixels.
        /// SelectionPos is the text offset of the word's first character: cells inside the
        /// selection get the selection fill, a word equal to the search text gets a green tint, and
        /// the cell at the cursor offset gets the blinking bar and records the cursor's content
        /// position. A tab is drawn as one cell TabSize wide.
        /// </summary>
        void LnxDrawString(string Text, Font Font, int X, int Y, Color Barva, int SelectionPos, int TabSize, int Line)
        {
            if (Text == "\t")
            {
                if (SelectionPos >= SelectionStart && SelectionPos < (SelectionStart + SelectionLength))
                {
                    gr.FillRectangle(GetBrush(BarvaSelect), X + 2, Y, TabSize, VyskaRadky);
                }
                if (SelectionPos == CursorPosition)
                {
                    if (CursorTick)
                        gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);
                    CursorXTruePosition = X + 2 + PxPosX;
                    CursorYTruePosition = Y + (int)PxPosYtemp;
                }
            }
            else
            {
                for (int tb = 0; tb < Text.Length; tb++)
                {
                    if (SelectionPos >= SelectionStart && SelectionPos < (SelectionStart + SelectionLength))
                    {
                        gr.FillRectangle(GetBrush(BarvaSelect), X + 2, Y, CharWidthPx, VyskaRadky);
                    }
                    // Spaces are not drawn, although their selection fill and cursor bar still
                    // are.
                    if (Text.Substring(tb, 1) != " ")
                    {
                        if (Text.ToLower() == LnxCompiler.SearchText.ToLower())
                        {
                            gr.FillRectangle(GetBrush(Color.FromArgb(128, 0, 255, 0)), X + 2, Y, CharWidthPx, VyskaRadky);
                        }
                        gr.DrawString(Text.Substring(tb, 1), Font, GetBrush(Barva), X, Y);
                    }

                    if (SelectionPos == CursorPosition) //Cihla
                    {
                        if (CursorTick) gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);
                        CursorXTruePosition = X + 2 + PxPosX;
                        CursorYTruePosition = Y + (int)PxPosYtemp;
                    }
                    // A newline does not advance X, so a cursor on a line's newline appears right
                    // after the last visible character.
                    if (Text != "\n") X += CharWidthPx;
                    SelectionPos++;
                }
            }
            // Covers a cursor right after the word's last character, which happens at the end of
            // the text where no further character follows.
            if (SelectionPos == CursorPosition) //Cihla na konci
            {
                if (Text != "\n")
                {
                    if (CursorTick) gr.FillRectangle(GetBrush(Color.Black), X + 2, Y, 2, VyskaRadky);
                    CursorXTruePosition = X + 2 + PxPosX;
                    CursorYTruePosition = Y + (int)PxPosYtemp;
                }
            }
        }
        /// <summary>
        /// Binary search for the line containing the cursor, as in GetLineFromCharIndex. A negative
        /// cursor is moved to the start of the last line as a side effect, and with fewer than two
        /// lines the answer is TXT.Count - 1.
        /// </summary>
        int GetCursorLine()
        {
            if (CursorPosition < 0)
            {
                CursorPosition = TXT[TXT.Count - 1].FirstChar;
                return TXT.Count - 1;
            }
            if (TXT.Count < 2) return TXT.Count - 1;
            int Lo = 0, Hi = TXT.Count - 1, ret = 0;
            while (Lo <= Hi)
            {
                int Mid = Lo + (Hi - Lo) / 2;
                if (TXT[Mid].FirstChar <= CursorPosition) { ret = Mid; Lo = Mid + 1; }
                else Hi = Mid - 1;
            }
            return ret;
        }
        /// <summary>
        /// Records the line to paint in salmon and scrolls it into view; the repaint happens on the
        /// next Refresh.
        /// </summary>
        public void DebuggerPosition(int Line) { DebuggerPositionTmp = Line; LineFocus(Line); }
        /// <summary>
        /// Centers the cursor's line vertically instead of scrolling minimally.
        /// </summary>
        public void CursorMiddleFocus()
        {
            int CursorLine = GetLineFromCharIndex(CursorPosition);
            LineFocusMiddle(CursorLine);
            CursorHorizontalFocus();
        }
        public void CursorFocus()
        {
            int CursorLine = GetLineFromCharIndex(CursorPosition);
            LineFocus(CursorLine);
            CursorHorizontalFocus();
        }
        public void LineFocus(int Line)
        {
            int PxMinLine = PxPosY / VyskaRadky;
            if (PxMinLine > Line) { PxPosY = Line * VyskaRadky; if (PxPosY < 0) PxPosY = 0; return; }
            int PicHeight = PicBox.Height / VyskaRadky;
            if (PxMinLine + PicHeight < Line + 1) PxPosY = (Line - PicHeight + 1) * VyskaRadky;
            if (PxPosY < 0) PxPosY = 0;
        }
        public void LineFocusMiddle(int Line)
        {
            PxPosY = Line * VyskaRadky - PicBox.Height / 2;
            if (PxPosY < 0) PxPosY = 0;
        }
        /// <summary>
        /// Puts the line at the top of the view; Refresh later clamps positions past the last page.
        /// </summary>
        public void LineFocusTop(int Line)
        {
            PxPosY = Line * VyskaRadky;
            if (PxPosY < 0) PxPosY = 0;
        }
        /// <summary>
        /// Clamps the scroll so the last line is not scrolled above the bottom edge, updates both
        /// scrollbars, then repaints gutter, visible lines, hover help and the register panel into
        /// the back buffer. The back buffer is recreated only when the picture box size changes.
        /// Any exception abandons the paint.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (TXT == null) return;
                // With fewer lines than fit in the view PxMax is negative, so scrolling resets to
                // 0.
                int PxMax = (TXT.Count() * VyskaRadky) - PicBox.Height; //Poslední možné PxMin
                if (PxPosY > PxMax) PxPosY = PxMax;
                if (PxMax < 0) PxPosY = 0;
                if (!Animation) PxPosYtemp = PxPosY;
                if (PicBox.Width < 1 || PicBox.Height < 1) return;
                ScrollV_Refresh();
                ScrollH_Refresh(MaxLineWidthPx);

                if (bi == null || bi.Width != PicBox.Width || bi.Height != PicBox.Height)//Полное обновление
                {
                    if (bi != null) { PicBox.Image = null; gr.Dispose(); bi.Dispose(); }
                    bi = new Bitmap(PicBox.Width, PicBox.Height);
                    gr = Graphics.FromImage(bi);
                }

                gr.Clear(Color.White);

                //Основной цикл
                gr.FillRectangle(GetBrush(Color.LightGray),
    new Rectangle(0, 0, Tab0, bi.Height));

                //Vykreslení řádků
                for (int RPos = -VyskaRadky; RPos < bi.Height + VyskaRadky; RPos += VyskaRadky)
                {
                    int Line = (RPos / VyskaRadky) + ((int)PxPosYtemp / VyskaRadky);
                    RefreshLine(Line);
                }
                //Nápovědy
                if (AltKey && Info != "")
                {
                    // Shift and rotate mnemonics map to images from AssemblerEditor.Obrazky; any
                    // other Info is shown as white text on a dark box at least 80 pixels wide.
                    switch (Info)
                    {
                        case "sla":
                            gr.DrawImage(AssemblerEditor.Obrazky[7], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "sll":
                            gr.DrawImage(AssemblerEditor.Obrazky[0], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "sra":
                            gr.DrawImage(AssemblerEditor.Obrazky[6], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "srl":
                            gr.DrawImage(AssemblerEditor.Obrazky[5], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "rl":
                        case "rla":
                            gr.DrawImage(AssemblerEditor.Obrazky[4], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "rlc":
                        case "rlca":
                            gr.DrawImage(AssemblerEditor.Obrazky[3], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "rr":
                        case "rra":
                            gr.DrawImage(AssemblerEditor.Obrazky[2], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        case "rrc":
                        case "rrca":
                            gr.DrawImage(AssemblerEditor.Obrazky[1], MouseX + 48, MouseY - VyskaRadky);
                            break;
                        default:
                            SizeF MSize = gr.MeasureString(Info, Fnt9);
                            if (MSize.Width < 80) MSize.Width = 80;
                            gr.FillRectangle(GetBrush(Color.FromArgb(222, 32, 0, 0)), MouseX + 16, MouseY, MSize.Width + 8, MSize.Height + 8);
                            gr.DrawString(Info, Fnt9, GetBrush(Color.White), MouseX + 20, MouseY + 4);
                            break;
                    }
                    // Processes pending window messages before the paint continues.
                    Application.DoEvents();
                }
                //Registry
                if (AssemblerEditor.ShowRegisters)
                {
                    // Shows registers in a 200-pixel panel at the right edge. A is also shown in
                    // binary padded to 8 digits: A = 5 gives "101", which becomes "00000101". A is
                    // shown as a character only for values 33 to 127, and in IM 2 the word at I *
                    // 256 + 255 is added.
                    EmuLib.HEX = HEX;
                    int PanelX = PicBox.Width - 200;
                    string S = ("PC: " + EmuLib.HexNehex4(Z80.PC) + "\tSP: " + EmuLib.HexNehex4(Z80.SP & 0xFFFF) + "\n");//SP
                    if (Z80.IFF1_ei) S += "EI"; else S += "DI"; S = S + "  IM" + Z80.IM;
                    if (Z80.IM == 2) S = S + " (adr: " + EmuLib.HexNehex2(Z80.peekW_Fast((ushort)(Z80.I * 256 + 255))) + ")";
                    S = S + ("\n\nA: " + EmuLib.HexNehex2(Z80.A) + "  (bin): " + StringExtensions.Right("0000000" + Convert.ToString(Z80.A, 2), 8));
                    if (Z80.A > 32 && Z80.A < 128) S = S + " \"" + Convert.ToChar(Z80.A) + "\"";
                    S = S + "\n"; S = S + "A': " + Z80.A1 + "\n\n";
                    S = S + "H: "
                    + EmuLib.HexNehex2(Z80.H)
                    + "\tL: " + EmuLib.HexNehex2(Z80.L)
                    + "\nD: " + EmuLib.HexNehex2(Z80.D)
                    + "\tE: " + EmuLib.HexNehex2(Z80.E)
                    + "\nB: " + EmuLib.HexNehex2(Z80.B)
                    + "\tC: " + EmuLib.HexNehex2(Z80.C)
                    + "\nR: " + EmuLib.HexNehex2(Z80._R)
                    + "\tI: " + EmuLib.HexNehex2(Z80.I) + "\n\n";
                    S = S + "HL: " + EmuLib.HexNehex4(Z80.HL()) + "\tHL´: " + EmuLib.HexNehex4(Z80.H1 * 256 + Z80.L1) +
                    "\nDE: " + EmuLib.HexNehex4(Z80.DE()) + "\tDE´: " + EmuLib.HexNehex4(Z80.D1 * 256 + Z80.E1) +
                    "\nBC: " + EmuLib.HexNehex4(Z80.BC()) + "\tBC´: " + EmuLib.HexNehex4(Z80.B1 * 256 + Z80.C1) +
                    "\nAF: " + EmuLib.HexNehex4(Z80.AF()) + "\tAF´: " + EmuLib.HexNehex4(Z80.A1 * 256 + Z80.F1);
                    S = S + "\n\nIX: " + EmuLib.HexNehex4(Z80._IX) + "\tIY:  " + EmuLib.HexNehex4(Z80._IY);
                    S = S + "\n\n";

                    //Флаги
                    int F = Z80.ReadF();
                    // Each of the eight bits of F, from 0x80 down to 0x01, prints its letter when
                    // set and '-' when clear: F = 0x41 gives "- Z - - - - - C".
                    S = S + "F:  " + ((F & 0x80) != 0 ? "S " : "- ")
                    + ((F & 0x40) != 0 ? "Z " : "- ")
                    + ((F & 0x20) != 0 ? "Y " : "- ")
                    + ((F & 0x10) != 0 ? "H " : "- ")
                    + ((F & 0x08) != 0 ? "X " : "- ")
                    + ((F & 0x04) != 0 ? "P " : "- ")
                    + ((F & 0x02) != 0 ? "N " : "- ")
                    + ((F & 0x01) != 0 ? "C " : "- ");

                    //Časy
                    string TimeUnit = " s";
                    // Scales the time by 1000 up to three times until it is at least 1: 0.0025 s
                    // is shown as 2.5 ms.
                    double Time = Z80.TactRealTime;
                    if (Time < 1) { Time = Time * 1000; TimeUnit = " ms"; }
                    if (Time < 1) { Time = Time * 1000; TimeUnit = " us"; }
                    if (Time < 1) { Time = Time * 1000; TimeUnit = " ns"; }
                    S += "\n\nT-states: " + Z80.Tstates.ToString()
                    + "\nTime: " + Time.ToString() + TimeUnit;

                    gr.FillRectangle(GetBrush(Color.FromArgb(222, 32, 0, 0)), PanelX, VyskaRadky, 200, VyskaRadky * 20 + 10);
                    gr.DrawString(S, Fnt9, GetBrush(Color.White), PanelX + 8, 24, AlignLeft);

                }

                PicBox.Image = bi;
            }
            catch { }
        }
        /// <summary>
        /// Marks the line for a pink background and publishes Line - 1 to the compiler's preview.
        /// Error marks live in the line records, so the next Text assignment drops them as well as
        /// ClearErrors.
        /// </summary>
        public void SetErrorLine(int Line) //Zvýraznění řádku
        {
            if (Line >= 0 && Line < TXT.Count) TXT[Line].ErrorLine = true;
            LnxCompiler.Nahled_ErrorLine = Line - 1;
            LnxCompiler.SourceChecker_Refresh = true;
        }

        public void ClearErrors()
        {
            if (TXT == null) return;
            for (int t = 0; t < TXT.Count; t++) TXT[t].ErrorLine = false;
            LnxCompiler.Nahled_ErrorLine = -1;
            LnxCompiler.SourceChecker_Refresh = true;
        }
        /// <summary>
        /// Paints one line: the region color bar in the gutter, the background, then each word
        /// colored by the token table, green italic from a comment on, or red inside a block
        /// comment. Background priority is highlight over error over debugger line. An
        /// unconditional ret, jr or jp gets a gray rule under the line.
        /// </summary>
        void RefreshLine(int Line)
        {

            if (Line >= 0 && Line < TXT.Count)
            {
                int YPos = Line * VyskaRadky - (int)PxPosYtemp;

                Color BColor = Color.White;//Barva textu
                Color RegColor = TXT[Line].RegionColor;
                // The region bar is 8 pixels wide at x = 4, inside the 32-pixel gutter.
                gr.FillRectangle(GetBrush(RegColor), CharWidthPx /2, YPos+1, CharWidthPx, VyskaRadky);
                if (DebuggerPositionTmp == Line) BColor = Color.LightSalmon;
                if (TXT[Line].ErrorLine) BColor = Color.FromArgb(255, 192, 192);
                if (LineHighlight - 1 == Line) BColor = LineHighlightColor;
                gr.FillRectangle(
                    GetBrush(BColor),
                    Tab0, YPos + 1, bi.Width - Tab0, VyskaRadky);
                string ActText = TXT[Line].Text;
                if (Text.Length > 0 && ActText.Substring(0, 1) == "●")
                {
                    ActText = " " + ActText.Substring(1);
                    gr.FillRectangle(GetBrush(Color.DarkRed), 0, YPos + 4, CharWidthPx * 5 + 1, CharWidthPx);
                }
                List<Slova_Def> DELine = DeToken(ActText);
                Instr = -1;
                Flag = -1;

                if (DELine.Count > 0)
                {
                    int PosChar = TXT[Line].FirstChar;
                    Color LineColor;//Barva znaku
                    bool Komentar = false;
                    bool JPcode = false;
                    Font AktualniFont = Fnt10;

                    // Clipping keeps text scrolled left from painting over the gutter.
                    gr.SetClip(new Rectangle(Tab0, 0, Math.Max(0, bi.Width - Tab0), bi.Height));
                    bool InString = false;
                    for (int t = 0; t < DELine.Count; t++)
                    {
                        if (DELine[t].Text.Substring(0, 1) == "\"") InString = !InString;
                        LineColor = Color.Black;
                        if (DELine[t].Comment)
                        {
                            Komentar = true;
                            LineColor = Color.Green; AktualniFont = Fnt10i;
                        }
                        if (!Komentar)
                        {
                            if (DELine[t].Text != " ")
                            {
                                string TextMaly = DELine[t].Text.ToLower().Replace(")", "");
                                TextMaly = TextMaly.Replace("(", "");
                                // Parentheses are removed before lookup, so "(hl)" is colored like
                                // "hl"; a word not in the map gets tokenArray.Length as an
                                // out-of-range marker.
                                int TokenIndex = TokenIndexMap.TryGetValue(TextMaly, out int Found) ? Found : tokenArray.Length;

                                if (!InString && TokenIndex != tokenArray.Length)
                                {
                                    LineColor = tokenArray[TokenIndex].Color;
                                    if (tokenArray[TokenIndex].Type == 1)
                                    {
                                        Instr = t;
                                        if (tokenArray[TokenIndex].Text == "jr" ||
                                            tokenArray[TokenIndex].Text == "jp" ||
                                            tokenArray[TokenIndex].Text == "call" ||
                                            tokenArray[TokenIndex].Text == "ret")
                                        { JPcode = true; }
                                    }
                                    // Once jr, jp, call or ret has been seen on the line, a later
                                    // "c" is colored as a condition: "jp c,label" shows c in the
                                    // flag color.
                                    if (JPcode) {
                                        if (TokenIndex == tokenC_register) {
                                            TokenIndex = tokenC_flag;
                                            LineColor = tokenArray[TokenIndex].Color;
                                        }
                                    }
                                    // Recording a condition word suppresses the separator rule:
                                    // "ret nz" gets no rule while plain "ret" does.
                                    if (tokenArray[TokenIndex].Type == 4) Flag = t;
                                }
                            }
                        }
                        if (TXT[Line].IsPoznamka) LineColor = Color.Red;
                        this.LnxDrawString(DELine[t].Text, AktualniFont, DELine[t].PosPx - PxPosX, YPos, LineColor, PosChar, DELine[t].WidthPx, Line);
                        PosChar += DELine[t].Text.Length;
                    }
                    gr.ResetClip();
                }

                string InstrText = "";
                if (Instr != -1) InstrText = DELine[Instr].Text.ToLower();
                string FlagText = "";
                if (Flag != -1) FlagText = DELine[Flag].Text;
                // Only ret, jr and jp are checked here; call does not draw the rule.
                if (InstrText == "ret" || InstrText == "jr" || InstrText == "jp")
                    if (FlagText == "")
                        gr.DrawLine(PenDarkGray, Tab0, YPos + VyskaRadky - 1, bi.Width - Tab0, YPos + VyskaRadky - 1);
            }
        }
        /// <summary>
        /// Reads a region color from "#region name #RGB" or "#color ... #RGB", where each hex digit
        /// is multiplied by 16: "#region io #f80" gives R 240, G 128, B 0. The color '#' must
        /// follow a space or tab. The line's own color is taken after an opening and before a
        /// closing directive, so both the #region and #endregion lines get the region color; parse
        /// errors are swallowed.
        /// </summary>
        void GetRegionColor(string txt)
        {
            try
            {
                txt = txt.ToLower();
                int Start = txt.IndexOf("#region");
                if (Start == -1) Start = txt.IndexOf("#color");
                if (Start != -1)
                {
                    Start = txt.IndexOf('#', Start + 1);
                    // A #region or #color line without a second '#' resets the region color to
                    // white.
                    if (Start == -1) { regColorDef = Color.White; return; }
                    if (txt.Substring(Start - 1, 1) == " " || txt.Substring(Start - 1, 1) == "\t")
                    {
                        if (txt.Length > Start + 3)
                        {
                            int R = (int.Parse(txt.Substring(Start + 1, 1), System.Globalization.NumberStyles.HexNumber)) * 16;
                            int G = (int.Parse(txt.Substring(Start + 2, 1), System.Globalization.NumberStyles.HexNumber)) * 16;
                            int B = (int.Parse(txt.Substring(Start + 3, 1), System.Globalization.NumberStyles.HexNumber)) * 16;
                            regColorDef = Color.FromArgb(255, R, G, B);
                        }
                    }
                };
                // '{' or "#ifused" sets IfUsedColor and '}' or "#endif" clears it, tracked line by
                // line like the region color.
                Start = txt.IndexOf('{');
                if (Start == -1) Start = txt.ToLower().IndexOf("#ifused");
                if (Start != -1) { IfUsedColor = true; };
                regColorTemp = Color.FromArgb(regColorDef.R, regColorDef.G, regColorDef.B);
                Start = txt.IndexOf("#endregion");
                if (Start == -1) Start = txt.IndexOf("#endcolor");
                if (Start != -1) regColorDef = Color.White;
                Start = txt.IndexOf('}');
                if (Start == -1) Start = txt.ToLower().IndexOf("#endif");
                if (Start != -1) { IfUsedColor = false; };
            }
            catch { }
        }
        /// <summary>
        /// Allocates the 256 slots and stores the current text as the first snapshot. Until this
        /// runs, UndoData is null and StoreNewUndo, Undo and Redo do nothing.
        /// </summary>
        public void UndoReset()
        {
            UndoData = new Undo_def[256];
            UndoActualPos = 0; UndoLastHistory = 0; UndoMaxRedo = -1;
            StoreNewUndo();
        }
        /// <summary>
        /// Reading assumes the selection lies inside the text; assigning replaces the selection
        /// through Paste without storing an undo snapshot.
        /// </summary>
        public string SelectedText
        {
            get
            {
                return Text.Substring(SelectionStart, SelectionLength);
            }
            set
            {
                Paste(value);
            }
        }
        /// <summary>
        /// Stores the text, cursor, selection and scroll position at UndoActualPos and makes that
        /// slot the newest, which drops any redo steps after it. A text whose hash equals the last
        /// stored one is not stored again. When all 256 slots are in use, the oldest boundary moves
        /// forward and its slot is reused.
        /// </summary>
        public void StoreNewUndo()
        {
            CursorTick = true;
            if (UndoData == null) return;
            // Pokud se text nezměnil, není třeba vše znovu kopírovat do undo paměti
            int TxtHash = TextTemp.GetHashCode();
            // Also skipped when the hash matches, so repeated requests without edits cost only the
            // hash.
            if (TxtHash == LastTextHash) return;
            LastTextHash = TxtHash; LastCursorPos = CursorPosition;
            int Slot = UndoActualPos;
            // In C# "+" binds tighter than "&", so this reads (UndoMaxRedo + 1) & 255. AtHead is true
            // when writing right after the newest slot, which means nothing has been undone.
            bool NothingStored = UndoMaxRedo == -1; bool AtHead = Slot == (UndoMaxRedo + 1 & UndoSteps);
            if (AtHead && !NothingStored)
            {
                // Filled is the number of filled slots from oldest to newest. Example: with the oldest
                // at 0, the newest at 255 and writing at slot 0, Filled = 256, so the oldest moves to 1
                // and slot 0 is overwritten.
                int Filled = (UndoMaxRedo - UndoLastHistory & UndoSteps) + 1;
                // Advancing the oldest boundary keeps Undo from stepping into the slot about to be
                // overwritten.
                if (Filled >= UndoSteps + 1) { UndoLastHistory++; UndoLastHistory = UndoLastHistory & UndoSteps; }
            }
            UndoData[Slot] = new Undo_def(CursorPosition, Text, PxPosY, SelectionStart, SelectionLength);
            UndoMaxRedo = Slot;
            UndoActualPos = UndoActualPos + 1; UndoActualPos = UndoActualPos & UndoSteps;
        }
        /// <summary>
        /// Steps back one snapshot and restores it. When the position is at the write head, the
        /// current state is stored first, with the position put back so the step lands on the
        /// previous snapshot and Redo can return to the stored one. Example: snapshots in 0 and 1,
        /// head at 2: the current text goes to slot 2 and slot 1 is restored.
        /// </summary>
        public void Undo()
        {
            CursorTick = false;
            if (UndoData == null) return;
            if (UndoActualPos == (UndoMaxRedo + 1 & UndoSteps))
            {
                int SavedPos = UndoActualPos; StoreNewUndo(); UndoActualPos = SavedPos;
            }
            // Stops at the oldest kept snapshot.
            if (UndoActualPos == UndoLastHistory) return;

            UndoActualPos = UndoActualPos - 1; UndoActualPos = UndoActualPos & UndoSteps;
            // Restoring goes through the Text setter, which stores no snapshot, so undo does not
            // record itself.
            Text = UndoData[UndoActualPos].TXT;
            CursorPosition = UndoData[UndoActualPos].CursorPosition;
            SelectionStart = UndoData[UndoActualPos].SelectionStart;
            SelectionLength = UndoData[UndoActualPos].SelectionLength;
            PxPosY = UndoData[UndoActualPos].VisPosition;
        }
        public void Redo()
        {
            CursorTick = false;
            if (UndoData == null) return;
            // Previous is the slot before UndoActualPos. When Previous is the newest slot, UndoActualPos is the
            // write head and there is nothing to redo.
            int Previous = UndoActualPos - 1 & UndoSteps;
            // Continuing the Undo example: from position 1 with slot 2 the newest, Redo moves to
            // slot 2 and restores it; a further Redo stops because the position is now the newest
            // slot.
            if (Previous == UndoMaxRedo) return;
            if (UndoActualPos == UndoMaxRedo) return;
            UndoActualPos = UndoActualPos + 1; UndoActualPos = UndoActualPos & UndoSteps;
            Text = UndoData[UndoActualPos].TXT;
            CursorPosition = UndoData[UndoActualPos].CursorPosition;
            SelectionStart = UndoData[UndoActualPos].SelectionStart;
            SelectionLength = UndoData[UndoActualPos].SelectionLength;
            PxPosY = UndoData[UndoActualPos].VisPosition;
        }
        void AutoTab()
        {
            Tab1 = 12;
            Tab2 = 20;
            Tab3 = 30;
            Tab4 = 40;
            for (int t = 0; t < TXT.Count(); t++)
            {
                bool SKIP = false;
                if (TXT[t].Text.IndexOf('#') != -1) SKIP = true;
                if (TXT[t].Text.ToLower().IndexOf("def") != -1) SKIP = true;
                if (StringExtensions.Left(TXT[t].Text, 1) == ";") SKIP = true;//Poznámky // a ;

                if (SKIP == false)//Radky detekce
                {
                    int Pozice1 = TXT[t].Text.IndexOf('\t');
                    int MaxLen = Pozice1 + 2;
                    if (MaxLen > Tab1) { Tab1 = MaxLen; t = -1; continue; }
                    if (Pozice1 + 1 < TXT[t].Text.Length)
                    {
                        int Pozice2 = TXT[t].Text.IndexOf('\t', Pozice1 + 1);
                        if (Pozice2 > 0)
                        {
                            // Each later stop is the previous stop plus the distance between tabs
                            // plus one: for "\tld\ta,1" the second tab at 3 gives 3 - 0 + 1 + 12 =
                            // 16, within the default 20.
                            MaxLen = Pozice2 - Pozice1 + 1 + Tab1;
                            if (MaxLen > Tab2) { Tab2 = MaxLen; t = -1; continue; }
                            if (Pozice2 + 1 < TXT[t].Text.Length)
                            {
                                int Pozice3 = TXT[t].Text.IndexOf('\t', Pozice2 + 1);
                                if (Pozice3 > 0)
                                {
                                    MaxLen = Pozice3 - Pozice2 + 1 + Tab2;
                                    if (MaxLen > Tab3) { Tab3 = MaxLen; t = -1; continue; }
                                    if (Pozice2 + 1 < TXT[t].Text.Length)
                                    {
                                        int Pozice4 = -1;
                                        if (Pozice3 + 1 < TXT[t].Text.Length) Pozice4 = TXT[t].Text.IndexOf('\t', Pozice3 + 1);
                                        if (Pozice4 > 0)
                                        {
                                            MaxLen = Pozice4 - Pozice3 + 1 + Tab3;
                                            if (MaxLen > Tab4) { Tab4 = MaxLen; t = -1; continue; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // With the defaults this gives 128, 192, 272 and 352 pixels; the four public fields
            // hold pixels again from here on.
            Tab1 = Tab1 * CharWidthPx + Tab0; Tab2 = Tab2 * CharWidthPx + Tab0;
            Tab3 = Tab3 * CharWidthPx + Tab0; Tab4 = Tab4 * CharWidthPx + Tab0;
        }
    }
}
