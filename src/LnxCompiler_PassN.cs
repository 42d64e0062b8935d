/*
 * Runs the assembler's later passes over AsmCode and writes the bytes. PassN calls Pruchod
 * repeatedly; each run resets the shared static assembly state, then feeds every line to Radek.
 * Radek resolves the line's label, keeps #if nesting, handles directives and hands everything else
 * to Instrukce. All bytes go through Zapis at ORG, which advances ORG. Definuj records labels and
 * sets ZmenaHodnoty when a value differs from the one stored earlier; outside the writing pass
 * that makes PassN run again, up to ten times. Any error goes through Chyba, which sets
 * StopCompiler and ends the current run at the next line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace LordeNo
{
    static partial class LnxCompiler
    {
        /// <summary>
        /// The line being processed; Chyba, Hodnota, Definuj and the directive helpers take its
        /// Line and Module for messages and label records.
        /// </summary>
        static CodeLineDef AktRadek;
        /// <summary>
        /// Set by Definuj when a label gets a value different from the one stored, and cleared at
        /// the start of every run; PassN repeats while it is set.
        /// </summary>
        static bool ZmenaHodnoty;
        /// <summary>
        /// Lowercase names defined in the current run; it is cleared per run, so only a second
        /// definition within one run is an error.
        /// </summary>
        static HashSet<string> DefinovaneLabely = new HashSet<string>();
        /// <summary>
        /// #ExtMem Allocate blocks keyed by lowercase label, for #ExtMem Start to look up; cleared
        /// each run.
        /// </summary>
        static Dictionary<string, ExtMem_def> ExtMemBloky = new Dictionary<string, ExtMem_def>();

        /// <summary>
        /// Assembles AsmCode once. Outside the writing pass it runs again while a label got a new
        /// value (it may have been used before), so the code sees the final addresses.
        /// Returns the Pass_E_* flags, 0 = OK.
        /// </summary>
        private static int PassN()
        {
            // The loop is capped at ten runs. Example: a forward jump label reads as 0 in run 1
            // (Hodnota's rule), is then defined with its real address, which sets ZmenaHodnoty, so
            // run 2 assembles with the real value.
            for (int beh = 1; ; beh++)
            {
                Pruchod();
                // After an error, the result always carries Pass_E_Stop, even if Chyba did not set
                // a Pass_E_SomeErrors bit.
                if (StopCompiler || (Pass_error & Pass_E_SomeErrors) != 0)
                {
                    // Stopping keeps this pass's messages, which the driver clears after pass 2.
                    StopCompiler = true;
                    return Pass_error | Pass_E_Stop;
                }
                // With no label changed, another run would give the same result.
                if (WriteCode || IfUsedChange || !ZmenaHodnoty || beh == 10)
                    break;
                // Before running again, this clears RamInfo and the breakpoints the compiler
                // created, because the next run will create them again from the ● lines and #watch
                // directives.
                RamInfo_Clear();
                Z80.DeleteCompilersBreakpoint();
            }
            // Export files and auto output happen only once, in a writing pass that finished with
            // no error flags.
            if (WriteCode && Pass_error == 0)
            {
                try
                {
                    // Slots 0 to 9 are filled by #open and #write; a slot whose path is still
                    // empty was never opened and is skipped.
                    for (int k = 0; k < 10; k++)
                        if (ExportASM_path[k] != "")
                            File.WriteAllText(Cesta(ExportASM_path[k]), ExportASM_text[k]);
                }
                catch (Exception e)
                {
                    // A write failure has no source line, so it is reported with line -1 and an
                    // empty module.
                    AddError(-1, "", "#open: " + e.Message);
                    StopCompiler = true;
                    return Pass_error | Pass_E_Stop;
                }
                if (Build && AutoOutput2file)
                    AutoExport2Bin();
            }
            return Pass_error;
        }

        static void Pruchod()
        {
            // Every run starts from the same state, so its results depend only on the label values
            // left by the run before.
            Pass_error = 0;
            ZmenaHodnoty = false;
            JrJp_lines = new List<ErrorDef>();
            // ORG and ENT start at -1 as "not set": the first org also becomes the entry point
            // unless an ent came earlier.
            ORG = -1; PUT_offset = 0; ENT = -1; AssembledBytes = 0;
            AsmRamPage = AsmRomPage = 0;
            // For the MB03 and eLeMeNt page settings, -1 means no paging; AsmStranka then falls
            // through to the model's own layout.
            AsmDivideRamPage = AsmMB03RamPageArea0 = AsmMB03RamPageArea1 = -1;
            for (int i = 0; i < 8; i++) AsmElemRampageArea[i] = -1;
            ElementaRampage = false;
            // The target model starts as the machine selected in the emulator; #model may change
            // it for the rest of the run.
            AsmForModel = ULA.SelectedModel;
            ProtectOverlaps = true;
            MasterLabel = "";
            ExtMemRun = null;
            ExtMemBloky.Clear();
            for (int i = 0; i < 10; i++) ExportASM_path[i] = ExportASM_text[i] = "";
            DefinovaneLabely.Clear();
            // #if nesting: true while the innermost branch is assembled.
            List<bool> Podminky = new List<bool>();
            // StopCompiler ends the loop, so after the first error the remaining lines are not
            // assembled in this run.
            for (int i = 0; i < AsmCode.Length && !StopCompiler; i++)
            {
                ProgressBar = i * 100 / AsmCode.Length;
                AktRadek = AsmCode[i];
                LineIfUsed = AktRadek.IfUsed;
                try
                {
                    Radek(i, Podminky);
                }
                catch (Exception e)
                {
                    // An exception from a line is reported against that line, and Chyba then stops
                    // the run.
                    Chyba("Error: " + e.Message);
                }
            }
            // LineIfUsed is cleared after the last line, so code running after the pass does not
            // see the last line's flag.
            LineIfUsed = false;
            if (Podminky.Count > 0 && !StopCompiler)
                Chyba("Error: #endif missing");
        }

        static void Radek(int Index, List<bool> Podminky)
        {
            // The apostrophe of af' is rewritten as ´, in both letter cases, before Tokenize, so
            // later steps see only that spelling.
            string Text = AktRadek.Text.Replace("af'", "af´").Replace("AF'", "AF´");
            // A line starting with the breakpoint dot gets a compiler breakpoint at its code.
            bool Stop = Text[0] == '●';
            if (Stop) Text = Text.Substring(1);
            string[] t = Tokenize(Text);
            // Empty lines and lines made only of a brace produce nothing.
            if (t.Length == 0 || t[0] == "{" || t[0] == "}") return;
            // A word in column 0 is a label. Skipped lines still move MasterLabel as in pass 1.
            int k = Text[0] != ' ' && Text[0] != '\t' && t[0][0] != '#' ? 1 : 0;
            string Jmeno = k == 1 ? PlneJmeno(t[0]) : "";
            // PlneJmeno above runs even for unused lines, so MasterLabel, and with it the names of
            // later local labels, stays the same as in pass 1.
            if (!AktRadek.IfUsed) return;
            string Prikaz = t.Length > k ? t[k].ToLower() : "";
            string Op = Zbytek(Text, t, k);
            int n = Podminky.Count;
            switch (Prikaz)
            {
                case "#if":
                    // Inside a false branch, a nested #if also pushes false, whatever its value,
                    // so its #else and #endif still pair correctly.
                    Podminky.Add((n == 0 || Podminky[n - 1]) && Hodnota(Op) != 0);
                    return;
                case "#else":
                case "#endif":
                    // #else inverts the innermost level only when the level above is true: [true,
                    // false] becomes [true, true], while [false, false] stays [false, false].
                    if (n == 0)
                        Chyba("Error: " + Prikaz + " without #if");
                    else if (Prikaz == "#endif")
                        Podminky.RemoveAt(n - 1);
                    else
                        Podminky[n - 1] = (n == 1 || Podminky[n - 2]) && !Podminky[n - 1];
                    return;
            }
            // In a false branch, everything else on the line is skipped, including its label.
            if (n > 0 && !Podminky[n - 1]) return;
            if (Jmeno != "")
            {
                if (Prikaz == "equ" || Prikaz == "=")
                {
                    int v = DecodeNN(Op, AktRadek.Line, AktRadek.Module);
                    // A value that cannot be computed yet is stored as ERR_BezHodnoty, so a later
                    // run can replace it and set ZmenaHodnoty.
                    if (v >= ERR_BezHodnoty)
                    {
                        LabelNotDefined(AktRadek.Line, AktRadek.Module, Op);
                        v = ERR_BezHodnoty;
                    }
                    Definuj(Jmeno, v, true);
                    return;
                }
                // Any other label takes the address of this line; a label before the first org
                // gets -1.
                Definuj(Jmeno, ORG, false);
            }
            // The start address and byte count are kept so the ● breakpoint below is placed only
            // on a line that emitted bytes, at its first byte.
            int Zac = ORG, Bajtu = AssembledBytes;
            // Only defw sets LabelByUsed, to each operand's text just before its word is written.
            LabelByUsed = "";
            List<string> O = Operandy(Op);
            switch (Prikaz)
            {
                case "":
                    break;
                case "org":
                    ORG = Hodnota(Op);
                    // ENT is -1 until an ent or the first org sets it.
                    if (ENT == -1) ENT = ORG;
                    break;
                // orgt assembles for another address while the bytes go on where they were; orgb
                // returns to that place; put sends the bytes elsewhere.
                case "orgt":
                    // Example: at ORG 8000h with no offset, orgt C000h leaves PUT_offset at
                    // -4000h; after 10h bytes, orgb sets ORG to C010h - 4000h = 8010h.
                    PUT_offset += ORG;
                    ORG = Hodnota(Op);
                    PUT_offset -= ORG;
                    break;
                case "orgb":
                    ORG += PUT_offset;
                    PUT_offset = 0;
                    break;
                case "put":
                    // The offset is relative to the current ORG: at 8000h, put 6000h gives -2000h.
                    PUT_offset = Hodnota(Op) - ORG;
                    break;
                case "ent":
                    // ent without an operand takes the current address.
                    ENT = Op == "" ? ORG : Hodnota(Op);
                    break;
                case "equ":
                case "=":
                    Chyba("Error: equ without label");
                    break;
                case "defb":
                case "db":
                case "defm":
                case "dm":
                    foreach (string o in O)
                    {
                        // Only a quoted operand with no inner quote and not exactly one character
                        // is written as text; "A" goes to Bajt as a value instead, and "HI" writes
                        // two ZX ASCII bytes.
                        if (o.Length > 1 && o[0] == '"' && o.IndexOf('"', 1) == o.Length - 1 && o.Length != 3)
                            foreach (byte b in GetZXAscii(o.Substring(1, o.Length - 2)))
                                Zapis(b, isText);
                        else
                            Zapis(Bajt(o), isDEFB);
                    }
                    break;
                case "defw":
                case "dw":
                    foreach (string o in O)
                    {
                        // Words are written low byte first: 1234h gives 34h, then 12h.
                        int w = Hodnota(o);
                        LabelByUsed = o;
                        Zapis(w, isDEFWa);
                        Zapis(w >> 8, isDEFWb);
                    }
                    break;
                case "defs":
                case "ds":
                    // defs count[,byte] writes count copies of the byte, or of 0 if no byte is
                    // given; a count of 0 or less writes nothing.
                    for (int i = Hodnota(O[0]), b = O.Count > 1 ? Bajt(O[1]) : 0; i > 0 && !StopCompiler; i--)
                        Zapis(b, isDEFB);
                    break;
                case "fill":
                    // fill writes until ORG reaches the given address: at 8005h, fill 8008h writes
                    // three bytes, and nothing is written if ORG is already there or past it.
                    for (int i = Hodnota(O[0]), b = O.Count > 1 ? Bajt(O[1]) : 0; ORG < i && !StopCompiler; )
                        Zapis(b, isDEFB);
                    break;
                case "hfill":
                    // Pads to the next 256-byte boundary: at 80F0h it writes 16 bytes, and at
                    // 8100h none.
                    for (int b = Op != "" ? Bajt(O[0]) : 0; (ORG & 0xFF) != 0 && !StopCompiler; )
                        Zapis(b, isDEFB);
                    break;
                case "align":
                    // Pads with zeros to a multiple of i: at 8003h, align 4 writes one byte; an
                    // alignment of 0 or less writes nothing.
                    for (int i = Hodnota(O[0]); i > 0 && ORG % i != 0 && !StopCompiler; )
                        Zapis(0, isDEFB);
                    break;
                case "defg":
                case "dg":
                    // Pixels, eight to a byte: '0', '.', '-', '_' and space are clear, the rest set.
                    foreach (string o in O)
                    {
                        string g = o.Trim('"');
                        for (int i = 0; i < g.Length; i += 8)
                        {
                            int b = 0;
                            // Bits fill from the left and a short last group is padded with clear
                            // bits: "11..1111" gives CFh and "1" gives 80h.
                            for (int j = i; j < i + 8; j++)
                                b = b << 1 | (j < g.Length && "0.-_ ".IndexOf(g[j]) == -1 ? 1 : 0);
                            Zapis(b, isDEFB);
                        }
                    }
                    break;
                case "incbin":
                    {
                        string f = O[0].Trim('"');
                        string x = Path.GetExtension(f).ToLower();
                        // .png and .jpg files are converted to screen data by Obrazek; any other
                        // file is included byte for byte.
                        foreach (byte b in x == ".png" || x == ".jpg" ? Obrazek(f) : File.ReadAllBytes(Cesta(f)))
                            Zapis(b, isDEFB);
                    }
                    break;
                case "#model":
                    AsmForModel = Hodnota(Op);
                    break;
                case "#rampage":
                    AsmRamPage = Hodnota(Op);
                    UseRamPage = true;
                    break;
                case "#rompage":
                    AsmRomPage = Hodnota(Op);
                    break;
                case "#divide_rampage":
                    AsmDivideRamPage = Hodnota(Op);
                    break;
                case "#mb03_rampage":
                    {
                        // #mb03_rampage area, page (area 0 = 0000h-1FFFh, 1 = 2000h-3FFFh; page -1 = off)
                        int p = Hodnota(O[1]);
                        if (Hodnota(O[0]) == 0) AsmMB03RamPageArea0 = p; else AsmMB03RamPageArea1 = p;
                        // MB03_TopMemUse keeps the highest page any run has selected.
                        MB03_TopMemUse = Math.Max(MB03_TopMemUse, p);
                    }
                    break;
                case "#element_rampage":
                    {
                        // #element_rampage area, page (eight 8K areas; page -1 = off)
                        int p = Hodnota(O[1]);
                        AsmElemRampageArea[Hodnota(O[0]) & 7] = p;
                        // eLeMeNt paging stays on while at least one of the eight areas has a
                        // page.
                        ElementaRampage = AsmElemRampageArea.Any(a => a != -1);
                        ELEM_TopMemUse = Math.Max(ELEM_TopMemUse, p);
                    }
                    break;
                case "#rom_write_enable":
                    Z80.ROM_Read_Only = false;
                    break;
                case "#overlap_protect_on":
                    ProtectOverlaps = true;
                    break;
                case "#overlap_protect_off":
                    ProtectOverlaps = false;
                    break;
                case "#watch":
                case "#watchreg":
                case "#watchres":
                    Watch(Prikaz, Op);
                    break;
                case "#open":
                case "#write":
                    {
                        // #open #K, path and #write #K, label: label values exported as equ lines
                        int K = Hodnota(O[0]);
                        string s = O[1].Trim('"');
                        // A #write line is the label, tabs and the value in decimal, such as
                        // "Start\tequ\t32768"; only text written during the final run reaches the
                        // file, because each run clears it.
                        if (K < 0 || K > 9)
                            Chyba("Error: #K must be #0..#9");
                        else if (Prikaz == "#open")
                            ExportASM_path[K] = s;
                        else if (ExportASM_path[K] == "")
                            Chyba("Error: #open #" + K + " missing");
                        else
                            ExportASM_text[K] += s + "\tequ\t" + Hodnota(s) + "\n";
                    }
                    break;
                case "#bpl":
                    Bpl(Op);
                    break;
                case "#extmem":
                    ExtMemPrikaz(Op);
                    break;
                default:
                    // Anything that is not a directive is treated as an instruction, with the
                    // label token dropped.
                    Instrukce(t.Skip(k).ToArray(), Index);
                    break;
            }
            // The breakpoint uses the line's start address, page and device, so it stops the CPU
            // when PC reaches that first byte.
            if (Stop && AssembledBytes != Bajtu)
            {
                int Dev, Pg = AsmStranka(Zac, out Dev);
                Z80.AddBreakpoint(new BreakPointDef { ByCompiler = true, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = Zac, ValueRangeTo = Zac, BreakPointType = 1, RamPage = Pg, Device = Dev });
            }
        }

        static void Instrukce(string[] t, int Index)
        {
            tokens = t;
            // identifikace_vyrazu reads tokens and sets IsInstr, the instruction pattern, and NN,
            // its operand value.
            if (!identifikace_vyrazu(AktRadek.Line, AktRadek.Module) || StopCompiler)
            {
                Chyba("Error: Bad syntax");
                return;
            }
            // The tables spell out bit numbers, IM modes and RST addresses: BIT 7,(HL), IM 1, RST 56.
            string m = IsInstr.Split(' ')[0];
            // For these instructions the number is part of the opcode, so it is written into the
            // pattern: "BIT nn,(HL)" with NN 7 becomes "BIT 7,(HL)", and NN becomes ERR_Ignoruj so
            // no operand byte is added.
            if ((m == "BIT" || m == "RES" || m == "SET" || m == "IM" || m == "RST" || IsInstr.StartsWith("OUT (C),")) && IsInstr.Contains("nn") && NN < ERR_BezHodnoty)
            {
                int p = IsInstr.IndexOf("nn");
                IsInstr = IsInstr.Substring(0, p) + NN + IsInstr.Substring(p + 2);
                NN = ERR_Ignoruj;
            }
            if (!VyhledejStrojovyKod(IsInstr, AktRadek.Line, AktRadek.Module, Index + 1))
            {
                Chyba("Error: Unknown instruction (" + IsTrueInstr + ")");
                return;
            }
            // Strojak holds up to five code bytes, and the first ERR_Ignoruj ends them.
            for (int i = 0; i < 5 && Strojak[i] != ERR_Ignoruj && !StopCompiler; i++)
                Zapis(Strojak[i], isInstr);
        }

        static void Definuj(string Jmeno, int Value, bool Equ)
        {
            int i = NavestiVvyhledatIndexBezOhleduNaVykricnik(Jmeno);
            // A name missing from the label table is silently not defined.
            if (i < 0) return;
            if (!DefinovaneLabely.Add(Labels[i].NameLow))
            {
                Chyba("Error: Label \"" + Jmeno + "\" already defined");
                return;
            }
            // A changed value is only flagged here; PassN decides whether to run again.
            if (Labels[i].Value != Value) ZmenaHodnoty = true;
            int Dev = 0;
            // Only address labels get a device from AsmStranka; equ values and #ExtMem labels keep
            // device 0.
            if (!Equ) AsmStranka(Value, out Dev);
            NavestiDefineValue(Jmeno, Value, Dev, AsmRamPage, AktRadek.Line, AktRadek.Module);
        }

        /// <summary>
        /// The name a label gets: a local ".name" is put after MasterLabel, any other label becomes
        /// the MasterLabel (cut at its first dot). Used alike by pass 1 and PassN.
        /// </summary>
        internal static string PlneJmeno(string Label)
        {
            // The breakpoint dot and a trailing colon are stripped first, so "main:" and "main"
            // name the same label.
            Label = Label.Replace("●", "").TrimEnd(':');
            // Example: after "main", the local ".loop" becomes "main.loop".
            if (Label.StartsWith(".")) return MasterLabel + Label;
            // The master part is cut at the first dot without any "!", so "!draw.x" returns
            // unchanged but sets MasterLabel to "draw".
            MasterLabel = Label.Replace("!", "").Split('.')[0];
            return Label;
        }

        /// <summary>The text after token k of the line (the operands as written).</summary>
        internal static string Zbytek(string Text, string[] t, int k)
        {
            if (t.Length <= k) return "";
            // For k above 0 the search starts after the label, so operands that repeat the command
            // text are not matched inside the label.
            int p = Text.IndexOf(t[k], k == 0 ? 0 : t[0].Length);
            return Text.Substring(p + t[k].Length).Trim();
        }

        /// <summary>Operands split at commas outside quotes.</summary>
        internal static List<string> Operandy(string s)
        {
            List<string> L = new List<string>();
            bool Uvozovky = false;
            // The loop runs one step past the end to close the last operand; an empty string gives
            // one empty item, so O[0] always exists.
            for (int i = 0, Zac = 0; i <= s.Length; i++)
            {
                // Commas inside quotes do not split: "\"a,b\",1" gives "\"a,b\"" and "1".
                if (i == s.Length || (s[i] == ',' && !Uvozovky))
                {
                    L.Add(s.Substring(Zac, i - Zac).Trim());
                    Zac = i + 1;
                }
                else if (s[i] == '"')
                    Uvozovky = !Uvozovky;
            }
            return L;
        }

        static void Chyba(string Text)
        {
            AddError(AktRadek.Line, AktRadek.Module, Text);
            // Every error, even a single bad operand, stops the compiler; the pass loops check
            // StopCompiler and end.
            StopCompiler = true;
        }

        /// <summary>A value for a directive; one not known yet counts as 0 until the writing pass.</summary>
        static int Hodnota(string s)
        {
            if (s == "")
            {
                Chyba("Error: value missing");
                return 0;
            }
            // DecodeNN results of ERR_BezHodnoty or more mean no value; the name is reported
            // through LabelNotDefined and 0 is used.
            int v = DecodeNN(s, AktRadek.Line, AktRadek.Module);
            if (v < ERR_BezHodnoty) return v;
            LabelNotDefined(AktRadek.Line, AktRadek.Module, s);
            return 0;
        }

        static int Bajt(string s)
        {
            int v = Hodnota(s);
            // Signed and unsigned bytes are accepted; Zapis keeps the low 8 bits, so -1 writes
            // FFh.
            if (v > 255 || v < -256) Chyba("Error: number out of range");
            return v;
        }

        static void Zapis(int Hodnota, byte Typ)
        {
            // Writes at the current ORG, then advances it, so consecutive calls give consecutive
            // addresses.
            AsmWriteByte(ORG++, (byte)Hodnota, AktRadek.Line, AktRadek.Module, Typ);
        }

        static string Cesta(string Soubor)
        {
            // ParsePath is tried first; an empty result means the name is resolved against
            // ProjectPath.
            string p = ParsePath(Soubor);
            return p == "" ? ResolveModulePath(ProjectPath, Soubor) : p;
        }

        /// <summary>The page (and device: 0 memory, 1 MB03, 2 eLeMeNt) the assembler writes Adr to, as AsmWriteByte maps it.</summary>
        static int AsmStranka(int Adr, out int Device)
        {
            Device = 0;
            int seg = (Adr >> 14) & 3;
            // MB03 paging wins only below 4000h, with MB03 enabled, no eLeMeNt paging and a page
            // set for the 8K area.
            int mb = Adr < 0x2000 ? AsmMB03RamPageArea0 : AsmMB03RamPageArea1;
            if (MB03.Enable && !ElementaRampage && Adr < 0x4000 && mb != -1)
            {
                Device = 1;
                return mb;
            }
            // eLeMeNt areas are 8K each, so address A000h uses area 5.
            if (ElementaRampage && AsmElemRampageArea[(Adr >> 13) & 7] != -1)
            {
                Device = 2;
                return AsmElemRampageArea[(Adr >> 13) & 7];
            }
            switch (AsmForModel)
            {
                case ULA.ModelSpectrum128:
                case ULA.ModelDidaktikGama192:
                case ULA.ModelElement:
                    // For 128K-style models: 0000h uses ROM page 8 or 9, 4000h page 5, 8000h page
                    // 2, and C000h the #rampage page.
                    return seg == 0 ? (AsmRomPage == 0 ? 8 : 9) : seg == 1 ? 5 : seg == 3 ? AsmRamPage : 2;
                case ULA.ModelDidaktikGama:
                    // With AsmRamPage 1, segment 2 maps to page 4 and segment 3 to page 5; the
                    // first two segments keep pages 0 and 1.
                    return seg < 2 ? seg : seg + AsmRamPage * 2;
                case ULA.ModelSpectrumLamac528:
                    // Each 16K segment maps to a fixed page from this table.
                    return new[] { 33, 32, 30, 31 }[seg];
            }
            // Every other model maps the segment number straight to the page.
            return seg;
        }

        /// <summary>
        /// #watch Name / #watchreg Register Name: a watch entry and a named compiler breakpoint (type 7)
        /// at this address for the CPU to fill it; #watchres Name marks the end address of #watch Name.
        /// </summary>
        static void Watch(string Prikaz, string Op)
        {
            string[] w = Op.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            // The name is the last word, so #watchreg A Name and #watch Name both take Name.
            string Jmeno = w[w.Length - 1];
            if (Prikaz == "#watchres")
            {
                // #watchres looks up the breakpoint by name and sets its end to the current ORG,
                // so it must follow its #watch.
                int b = Z80.BreakpointExistByName(Jmeno);
                if (b == -1)
                    Chyba("Error: #watch " + Jmeno + " missing");
                else
                    Z80.BreakPoints[b].addressRangeTo = ORG;
                return;
            }
            Z80.RegisterType r = Z80.RegisterType.PC;
            // The register name is matched case-insensitively against Z80.RegisterType; plain
            // #watch keeps PC.
            if (Prikaz == "#watchreg" && !Enum.TryParse(w[0], true, out r))
            {
                Chyba("Error: unknown register " + w[0]);
                return;
            }
            int Dev, Pg = AsmStranka(ORG, out Dev);
            // The end address stays -1 until a #watchres gives it; #watchreg entries go to the
            // second watch list.
            Z80.AddBreakpoint(new BreakPointDef
            {
                ByCompiler = true, BreakPointType = 7, Name = Jmeno, RegisterId = r, addressRangeFrom = ORG, addressRangeTo = -1, RamPage = Pg, Device = Dev,
                WatchID = Prikaz == "#watch" ? Z80.WatchData_Add(Jmeno) : Z80.WatchDataV2_Add(Jmeno)
            });
        }

        /// <summary>A picture converted with the project's settings for it (settings.cfg), kept until the file changes.</summary>
        static byte[] Obrazek(string Soubor)
        {
            string p = Cesta(Soubor);
            // The settings are looked up by the file name as written; with no ImagesBINdata,
            // defaults are used.
            int c = ImagesBINdata == null ? -1 : AssemblerEditor.SettingsProject_SearchByName(Soubor);
            // A default entry is not stored anywhere, so such a picture is converted again on
            // every call.
            ImageConvertor_def s = c == -1 ? new ImageConvertor_def() : ImagesBINdata[c];
            DateTime d = File.GetLastWriteTime(p);
            // The cached data is reused while the file's write time matches the time stored with
            // it.
            if (s.Data == null || s.Date != d)
            {
                NorvinoPicConvertor k = new NorvinoPicConvertor { Mode = s.Mode, CompressData = s.CompressData, DarkerFirst = s.DarkerFirst };
                k.image = Image.FromFile(p);
                int r = k.Image2ZX();
                k.image.Dispose();
                // A nonzero result from Image2ZX is reported as a size error, and the directive
                // writes no bytes.
                if (r != 0)
                {
                    Chyba("Error: picture size (" + Soubor + ")");
                    return new byte[0];
                }
                s.Data = k.ZXdata;
                s.Date = d;
            }
            return s.Data;
        }

        /// <summary>#bpl file parameters (see the editor's help): HGFX bitplanes of an indexed picture.</summary>
        static void Bpl(string Op)
        {
            // The first word is the file; each further word is one parameter.
            string[] w = Op.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            string p = Cesta(w[0].Trim('"'));
            // The whole parameter text is the cache key, so each variant is converted once.
            int c = AssemblerEditor.HGFXBPL_SearchByName(Op);
            // A new entry is created with the parameter text as its name and is added to
            // HGFXBPLdata only after a successful conversion.
            HGFXBPLconvertor_def INP = c == -1 ? new HGFXBPLconvertor_def { File = Op } : HGFXBPLdata[c];
            DateTime d = File.GetLastWriteTime(p);
            if (INP.Data == null || INP.Date != d)
            {
                int Pal = 0, Od = 0, Do = -1;
                foreach (string s in w.Skip(1))
                {
                    string x = s.ToLower();
                    // n is the number after the first letter, so "p4" gives 4 and "w16" gives 16;
                    // if the rest is not a number, n is 0.
                    int.TryParse(x.Substring(1), out int n);
                    // Exact words are tested before first-letter rules, so "pal" and "palbgr" are
                    // not read as "p" with n 0.
                    if (x == "mask") INP.Mask = true;
                    else if (x == "fl") INP.hFill256 = true;
                    else if (x == "pal") Pal = 1;
                    else if (x == "palbgr") Pal = 2;
                    else if (x == "ch") INP.BPL = 0;
                    else if (x == "rev") INP.ReverseBPL = true;
                    else if (x == "c") INP.CompressAll = true;
                    else if (x == "cb") INP.CompressBpl = true;
                    else if (x[0] == 'p') INP.BPL = n;
                    else if (x[0] == 'w') INP.SpriteW = n;
                    else if (x[0] == 'h') INP.SpriteH = n;
                    else if (x[0] == 't') INP.Transparency = n;
                    else if (x[0] == 'a')
                    {
                        // "a10-20" keeps bytes 10 to 20 of the converted data; without it, all
                        // bytes are kept.
                        string[] a = x.Substring(1).Split('-');
                        Od = int.Parse(a[0]);
                        Do = int.Parse(a[1]);
                    }
                    else
                    {
                        Chyba("Error: #bpl parameter " + s);
                        return;
                    }
                }
                Bitmap bmp = new Bitmap(p);
                // A picture that is not 8-bit indexed goes to TryRebuildIndexedPng; a null result
                // means no indexed form was found.
                if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
                {
                    Bitmap idx = TryRebuildIndexedPng(p, bmp);
                    bmp.Dispose();
                    bmp = idx;
                }
                if (bmp == null)
                {
                    Chyba("Error: #bpl needs an indexed picture");
                    return;
                }
                // Without w or h, one sprite covers the whole picture.
                if (INP.SpriteW == -1) INP.SpriteW = bmp.Width;
                if (INP.SpriteH == -1) INP.SpriteH = bmp.Height;
                INP.Palette = bmp.Palette.Entries;
                byte[] Data = HGFX_BMP_Convert(INP, bmp);
                bmp.Dispose();
                // Whole-data compression happens before the a range is applied, so the range
                // selects compressed bytes.
                if (INP.CompressAll) Data = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(Data);
                if (Do == -1) Do = Data.Length - 1;
                List<byte> Out = new List<byte>();
                // The palette prefix has at most 2^BPL entries, or 256 when BPL is 0: with p4, 16
                // entries give 48 bytes, as RGB for pal or BGR for palbgr.
                for (int i = 0; Pal != 0 && i < Math.Min(INP.Palette.Length, INP.BPL == 0 ? 256 : 1 << INP.BPL); i++)
                {
                    Color b = INP.Palette[i];
                    Out.AddRange(Pal == 1 ? new[] { b.R, b.G, b.B } : new[] { b.B, b.G, b.R });
                }
                Out.AddRange(Data.Skip(Od).Take(Do - Od + 1));
                INP.Data = Out.ToArray();
                INP.Date = d;
                // An existing entry was updated in place, so only a new one needs to be added.
                if (c == -1) HGFXBPLdata.Add(INP);
            }
            // Cached or fresh, the stored bytes are written at ORG.
            foreach (byte b in INP.Data)
                Zapis(b, isDEFB);
        }

        /// <summary>
        /// #ExtMem Reset / Allocate label size ["sign"] / Start ZnAn len label (eLeMeNt extended
        /// memory). The memory is touched only in the writing pass; before it the label is 0.
        /// </summary>
        static void ExtMemPrikaz(string Op)
        {
            string[] w = Op.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            // This checks the emulator's selected model, not the #model target.
            if (ULA.SelectedModel != ULA.ModelElement)
            {
                Chyba("Error: #ExtMem needs " + ULA.ModelName(ULA.ModelElement));
                return;
            }
            switch (w[0].ToLower())
            {
                case "reset":
                    // Reset, and the real allocation below, happen only in the writing pass, so
                    // earlier runs do not allocate memory.
                    if (WriteCode) ExtMem.Reset();
                    break;
                case "allocate":
                    ExtMem_def B = new ExtMem_def { Len = Hodnota(w[2]), RPG = 0 };
                    if (WriteCode)
                    {
                        // All words after the size form the signature, joined by spaces with outer
                        // quotes trimmed; a GID of -1 is a failed allocation.
                        B.GID = ExtMem.Allocate(B.Len, string.Join(" ", w.Skip(3)).Trim('"'), out B.RPG);
                        if (B.GID == -1)
                        {
                            Chyba(ExtMem.Error_text);
                            return;
                        }
                    }
                    ExtMemBloky[w[1].ToLower()] = B;
                    // The label gets the block's RPG as an equ value: 0 before the writing pass,
                    // then the allocated value, which sets ZmenaHodnoty.
                    Definuj(w[1], B.RPG, true);
                    break;
                case "start":
                    // The block is cloned, so Start changes only the running copy; a label never
                    // allocated in this run is not in the dictionary.
                    ExtMemRun = ExtMemBloky[w[3].ToLower()].Clone();
                    // Zone and area are the digits at positions 1 and 3 of the first word, so
                    // "Z2A5" gives zone 2 and area 5.
                    ExtMemRun.Zone = w[1][1] - '0';
                    ExtMemRun.Area = w[1][3] - '0';
                    ExtMemRun.Len = Hodnota(w[2]);
                    break;
                default:
                    Chyba("Error: #ExtMem " + w[0]);
                    break;
            }
        }
    }
}
