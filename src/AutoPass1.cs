/*
 * Runs the assembler's first pass over a module or a macro expansion, one line at a time. Each
 * line goes through Radek, which records macro bodies, tracks open #if and #ifused blocks in
 * Bloky, registers labels through Navesti, and appends code lines to LnxCompiler.AsmCode through
 * Pridej. An include or a macro call makes Pass1 call itself, and Hloubka limits how deep that can
 * go. Every error goes through Chyba, which also sets LnxCompiler.StopCompiler, so the line loop
 * and any outer Pass1 calls stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LordeNo
{
    /// <summary>
    /// The assembler's first pass: reads the modules (include), expands the macros, adds every
    /// label (still without value) and every code line to LnxCompiler.AsmCode, turns #ifused
    /// blocks into { } lines and lists the regions.
    /// </summary>
    class AutoPass1
    {
        /// <summary>
        /// Module whose lines are being read now; every line added and every error reported is
        /// tagged with it.
        /// </summary>
        string Modul = "";
        /// <summary>
        /// Current depth of include and macro nesting; the checks for unclosed blocks run only when
        /// it falls back to 0.
        /// </summary>
        int Hloubka = 0;
        /// <summary>Open blocks: true = #ifused or {, false = #if.</summary>
        List<bool> Bloky = new List<bool>();

        /// <summary>
        /// With text "" reads the module (line = line of the include, -1 for main.asm); otherwise
        /// text is a macro expansion whose lines all belong to that line of the module.
        /// </summary>
        public bool Pass1(string module, string text, int line)
        {
            // The caller's module is kept so that errors about this call name the caller, and
            // Modul can be restored at the end.
            string Volajici = Modul;
            bool Makro = text != "";
            if (!Makro)
            {
                text = LnxCompiler.LoadModule(module, line, Volajici);
                if (text == null)
                {
                    Chyba(line, Volajici, "Error: module \"" + module + "\" not found");
                    return false;
                }
            }
            if (++Hloubka > 32)
            {
                Chyba(line, Volajici, "Error: include or macro nested too deep");
                return false;
            }
            Modul = module;
            string[] Radky = text.Split('\n');
            for (int i = 0; i < Radky.Length && !LnxCompiler.StopCompiler; i++)
            {
                try
                {
                    // Inside a macro every expanded line reports the line of the macro call; a
                    // module reports its own lines counted from 1.
                    Radek(Radky[i], Makro ? line : i + 1);
                }
                catch (Exception e)
                {
                    Chyba(Makro ? line : i + 1, module, "Error: " + e.Message);
                }
            }
            // Unclosed blocks or an open #macro are reported only when the outermost call
            // finishes, so a block may open in one module and close in another.
            if (--Hloubka == 0)
            {
                if (Bloky.Count > 0) Chyba(Radky.Length, Modul, "Error: } or #endif missing");
                if (LnxCompiler.MakroEditovany != -1) Chyba(Radky.Length, Modul, "Error: #endm missing");
            }
            Modul = Volajici;
            return !LnxCompiler.StopCompiler;
        }

        void Radek(string Puvodni, int Line)
        {
            LnxCompiler.CelkemLines++;
            int p = LnxCompiler.GetRealPoznamkaPos(Puvodni);
            string s = (p == -1 ? Puvodni : Puvodni.Substring(0, p)).TrimEnd(' ', '\t', '\r');
            string c = s.StartsWith("●") ? s.Substring(1) : s;
            string[] t = LnxCompiler.Tokenize(c);
            // While a #macro body is being recorded, each line up to #endm is stored as it is,
            // without its comment, and nothing is assembled.
            if (LnxCompiler.MakroEditovany != -1)
            {
                if (t.Length > 0 && t[0].ToLower() == "#endm")
                    LnxCompiler.MakroEditovany = -1;
                else
                    LnxCompiler.Makra[LnxCompiler.MakroEditovany].Lines.Add(new CodeLineDef { Module = Modul, Line = Line, Text = s });
                return;
            }
            if (t.Length == 0) return;
            // A line has a label only when it starts in the first column and its first token is
            // not a directive or a brace. For example, "loop ld a,1" gives Label "loop" and Prikaz
            // "ld", while "  ld a,1" gives no label and Prikaz "ld".
            int k = c[0] != ' ' && c[0] != '\t' && t[0][0] != '#' && t[0] != "{" && t[0] != "}" ? 1 : 0;
            string Label = k == 1 ? t[0] : "";
            string Prikaz = t.Length > k ? t[k].ToLower() : "";
            string Op = LnxCompiler.Zbytek(c, t, k);
            switch (Prikaz)
            {
                case "{":
                case "#ifused":
                    // Lines of the block are left out until PassN finds one of its labels used.
                    Bloky.Add(true);
                    Pridej("{", Line);
                    LnxCompiler.IfUsedSet = false;
                    // The line is replaced by just its label, so after the "{" line the label is
                    // registered and added as a line of its own.
                    s = Label;
                    break;
                case "}":
                    // A "}" may close only a { or #ifused block; if the innermost open block is an
                    // #if, that is an error.
                    if (Bloky.Count == 0 || !Bloky.Last())
                        Chyba(Line, Modul, "Error: } without {");
                    else
                        Konec(Line);
                    return;
                case "#if":
                    Bloky.Add(false);
                    break;
                case "#endif":
                    if (Bloky.Count == 0)
                    {
                        Chyba(Line, Modul, "Error: #endif without #if");
                        return;
                    }
                    // #endif also closes an #ifused block and emits "}". For a plain #if it pops
                    // the block and falls through, so the #if and #endif lines themselves reach
                    // AsmCode.
                    if (Bloky.Last())
                    {
                        Konec(Line);
                        return;
                    }
                    Bloky.RemoveAt(Bloky.Count - 1);
                    break;
                case "#macro":
                    LnxCompiler.Makra.Add(new MakroDef { name = t[k + 1], SourceModule = Modul, SourceLine = Line, Parametry = t.Skip(k + 2).Where(x => x != ",").ToList() });
                    LnxCompiler.MakroEditovany = LnxCompiler.Makra.Count - 1;
                    return;
                case "#endm":
                    Chyba(Line, Modul, "Error: #endm without #macro");
                    return;
                case "#region":
                    LnxCompiler.AddRegion(Modul, Line, Op);
                    return;
                case "#endregion":
                case "#color":
                case "#endcolor":
                    return;
            }
            if (Label != "")
            {
                // A label starting with "." is stored under the current LnxCompiler.MasterLabel as
                // its parent.
                string Parent = Label.StartsWith(".") ? LnxCompiler.MasterLabel : "";
                Navesti(LnxCompiler.PlneJmeno(Label), Prikaz == "equ" || Prikaz == "=", Line, Parent);
            }
            // "#extmem allocate name" registers name as an equ-like label.
            if (Prikaz == "#extmem" && t.Length > k + 2 && t[k + 1].ToLower() == "allocate")
                Navesti(t[k + 2], true, Line, "");
            int m = LnxCompiler.Makra.FindIndex(x => x.name.ToLower() == Prikaz);
            if (Prikaz == "include" || m != -1)
            {
                // Only the label of an include or macro call line is kept; the included or
                // expanded lines follow it in AsmCode.
                Pridej(Label, Line);
                if (m == -1)
                    Pass1(Op.Trim('"'), "", Line);
                else
                {
                    string X = Rozvin(LnxCompiler.Makra[m], Op);
                    // The expansion is read as part of the current module. A leading ● on the
                    // calling line is put only in front of the first expanded line.
                    if (X != "") Pass1(Modul, (s[0] == '●' ? "●" : "") + X, Line);
                }
                return;
            }
            Pridej(s, Line);
        }

        void Konec(int Line)
        {
            Bloky.RemoveAt(Bloky.Count - 1);
            // IfUsedSet stays false while any #ifused or { block is still open, even if this one
            // is nested.
            LnxCompiler.IfUsedSet = !Bloky.Contains(true);
            Pridej("}", Line);
        }

        void Pridej(string Text, int Line)
        {
            LnxCompiler.AddAsmLine(new CodeLineDef { Module = Modul, Line = Line, Text = Text });
        }

        void Navesti(string Jmeno, bool Equ, int Line, string Parent)
        {
            // A name met again (both branches of an #if) keeps its first entry; PassN reports real doubles.
            if (Jmeno != "" && LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(Jmeno) != -1) return;
            // The new label gets value 0 and is marked as ERR_BezHodnoty, with its position at the
            // current end of AsmCode.
            if (Jmeno == "" || LnxCompiler.NavestiAdd(Jmeno, Equ, 0, 0, Line, Modul, LnxCompiler.ERR_BezHodnoty, LnxCompiler.AsmCode.Length, Parent) != 0)
                Chyba(Line, Modul, "Error: bad label name (" + Jmeno + ")");
        }

        /// <summary>The macro's lines with the arguments in place of the parameters; its local
        /// .labels get the number of this expansion, so every expansion has its own.</summary>
        string Rozvin(MakroDef M, string Op)
        {
            List<string> Arg = LnxCompiler.Operandy(Op);
            LnxCompiler.MakroLabel++;
            string X = "";
            foreach (CodeLineDef L in M.Lines)
            {
                string r = L.Text;
                for (int i = 0; i < M.Parametry.Count; i++)
                    r = Regex.Replace(r, @"(?<![\w.])" + Regex.Escape(M.Parametry[i]) + @"(?!\w)", i < Arg.Count ? Arg[i].Replace("$", "$$") : "", RegexOptions.IgnoreCase);
                // Each expansion increments MakroLabel and appends it to every .label. For
                // example, .loop in the third expansion becomes .loop_3.
                X += Regex.Replace(r, @"(?<!\w)(\.\w+)", "${1}_" + LnxCompiler.MakroLabel) + "\n";
            }
            return X;
        }

        void Chyba(int Line, string Module, string Text)
        {
            LnxCompiler.AddError(Line, Module, Text);
            LnxCompiler.StopCompiler = true;
        }
    }
}
