/*
 * Assembles Z80 source for the emulator, places the resulting bytes in emulated memory, and also
 * converts images, loads modules and writes output files. CompilerThr runs on its own thread and
 * drives the passes: AutoPass1.Pass1, then PassN repeated for dependencies, for jump-range fixes
 * and for an optional write pass, with each PassN run starting from cleared RAM info.
 * identifikace_vyrazu and IdentOne turn the tokens of a line into a pattern such as "LD A,nn".
 * CoToJeZac and DecodeNN leave operand values in static fields, and VyhledejStrojovyKod reads them
 * after matching the pattern through iFind to fill Strojak. AsmWriteByte routes each byte by the
 * paging settings held in other statics, and the label table's add, reset and lookup methods share
 * LabelsLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Xna.Framework.Graphics;
using MeldaRex;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
namespace LordeNo
{
    static partial class LnxCompiler
    {

        #region ASM to HEX Convert enums

        /// <summary>
        /// Operand classes that CoToJeZac returns and IdentOne passes on through CoTo. Each is a
        /// separate bit, but callers compare them with == rather than testing bits. IdentOne also
        /// returns 0 for a missing operand and -1 for an unresolved one.
        /// </summary>
        private const int IsRegister8                   = 0x0001;
        private const int IsRegister16                  = 0x0002;
        private const int IsNumber                      = 0x0004;
        private const int IsPodminka                    = 0x0008;
        private const int IsIx                          = 0x0010;
        private const int IsIy                          = 0x0020;
        private const int IsInstruction                 = 0x0040;
        #endregion

        /// <summary>
        /// Pattern built by identifikace_vyrazu for iFind to look up in the instruction tables:
        /// upper-case mnemonic and registers, with values replaced by nn, (nn), (IX+d) or (IY+d).
        /// For "ld a,5" it becomes "LD A,nn".
        /// </summary>
        static string IsInstr = "";
        /// <summary>
        /// The same line with the real operand text kept, e.g. "LD A,5" for the example above. The
        /// unknown-prefix error message uses it.
        /// </summary>
        static string IsTrueInstr = "";
        /// <summary>
        /// Up to five output byte values filled by VyhledejStrojovyKod. Each slot starts as
        /// ERR_Ignoruj, which marks it as not part of the instruction.
        /// </summary>
        static int[] Strojak = new int[5];
        /// <summary>
        /// When true, AsmWriteByte routes Element model bytes through AsmElemRampageArea and skips
        /// the MB03 path. CompilerThr clears it at the start of each compile.
        /// </summary>
        static bool ElementaRampage = false;
        /// <summary>
        /// IdentOne output for the last operand. ANS1 holds its pattern form (register name, nn,
        /// IX+d, with parentheses if bracketed) and ANS2 the source text, e.g. "(nn)" and
        /// "(label)".
        /// </summary>
        static string ANS1 = "";
        static string ANS2 = "";
        /// <summary>
        /// Number of tokens the last operand occupied: IdentOne sets 1, or 3 for "( x )".
        /// identifikace_vyrazu adds to it while stepping over commas and compound forms.
        /// </summary>
        static int LEN = 0;
        /// <summary>
        /// Index operand state from CoToJeZac. IXIYminus records an ix-/iy- form and IXIYnumber the
        /// decoded displacement; -1 means the line has no indexed operand.
        /// </summary>
        static bool IXIYminus = false;
        static int IXIYnumber = -1;
        /// <summary>
        /// Operand text with parentheses removed. AsmWriteByte stores it in
        /// RamInfoDef.InstrUseLabel for every byte of the instruction, and undefined-label and
        /// bad-value errors name it.
        /// </summary>
        static string LabelByUsed = "";
        /// <summary>
        /// Decoded numeric operand, or one of the ERR_* sentinels, left by CoToJeZac and
        /// identifikace_vyrazu for VyhledejStrojovyKod.
        /// </summary>
        private static int NN;
        /// <summary>
        /// Class of the last operand seen by IdentOne. VyhledejStrojovyKod checks it for IsNumber
        /// when it substitutes ORG for a missing value.
        /// </summary>
        private static int CoTo;
        /// <summary>
        /// RAM page that AsmWriteByte uses for the top 16K segment, and ROM choice for the bottom
        /// segment, on 128K-style models.
        /// </summary>
        static int AsmRamPage = 0;
        static int AsmRomPage = 0;
        /// <summary>
        /// Paging targets for AsmWriteByte; -1 in any of them means that area is not redirected.
        /// MB03 area 0 covers 0x0000-0x1FFF and area 1 covers 0x2000-0x3FFF.
        /// </summary>
        static int AsmDivideRamPage = -1;
        static int AsmMB03RamPageArea0 = -1;
        static int AsmMB03RamPageArea1 = -1;
        /// <summary>
        /// One entry per 8K area of the 64K address space (index = address / 0x2000), giving the
        /// Element RAM page to write into, or -1 for none.
        /// </summary>
        static int[] AsmElemRampageArea = new int[] { -1, -1, -1, -1, -1, -1, -1, -1 };
        #region Image converz tool promenne

        public static System.Drawing.Image SourceChecker_image;
        public static int SourceChecker_image_Heigth;
        public static bool SourceChecker_Refresh = false;
        public static string SourceChecker_TXT;
        public static int Nahled_ErrorLine = -1;
        public static int RadkuVokne;
        public static int CursorPosX;
        public static string SearchText = "";
        public static bool Pruzkumnik_Enable = true;

        #endregion
        /// <summary>
        /// CompilerThr resets debugerPOS to 0 before pass 2 and before pass 3. debugerRead is false
        /// during the dependency passes and true from pass 3 on.
        /// </summary>
        public static int[] debuger = new int[65535];
        public static int debugerPOS = 0;
        public static bool debugerRead = false;
        public static List<ImageConvertor_def> ImagesBINdata;
        /// <summary>
        /// Run mode after a successful compile. 1 feeds key sequences to the emulated keyboard
        /// before and after assembling, ending with ENT. 2 sets PC to ENT directly. CompilerThr
        /// resets it to 0 after use.
        /// </summary>
        public static int RunInBasic = 0;
        public static List<HGFXBPLconvertor_def> HGFXBPLdata;
        /// <summary>
        /// Relative jumps found out of range in the current pass. Each ErrorDef carries the module
        /// and line for messages and, in Priority, the AsmCode index to patch.
        /// </summary>
        public static List<ErrorDef> JrJp_lines;
        /// <summary>
        /// AsmWriteByte adds this to every address before wrapping it to 16 bits. Every later pass
        /// starts it at 0.
        /// </summary>
        private static int PUT_offset = 0;
        /// <summary>
        /// Entry address of the program. Each later pass resets it to -1; the run modes and the
        /// ENT.txt output use it.
        /// </summary>
        public static int ENT = 0;
        /// <summary>
        /// Current assembly address; -1 means none yet, which AsmWriteByte rejects. "$" evaluates
        /// to it, and relative jump offsets are measured from it.
        /// </summary>
        private static int ORG = -1;
        /// <summary>
        /// Model the source is assembled for. It starts as ULA.SelectedModel and selects the paging
        /// rules in AsmWriteByte. It must equal the selected model before bytes are written to main
        /// RAM.
        /// </summary>
        private static int AsmForModel = 0;
        private const int IsWarning = 0x0001;
        private const int IsError = 0x0000;
        /// <summary>
        /// Counts bytes accepted by AsmWriteByte, also in passes that do not write. The success
        /// message reports it after a build.
        /// </summary>
        public static int AssembledBytes = 0;
        public static string ProjectPath = "";
        public static bool ConvertBinToAsm = false;
        /// <summary>
        /// Message list shown to the user. AddWarning appends to it and does nothing while it is
        /// null.
        /// </summary>
        public static ErrorDef[] Chyby;
        public static ErrorDef[] RegionAsm;
        public static CodeLineDef[] AsmCode;
        /// <summary>
        /// Lowest and highest main-RAM addresses written in the write pass; -1 until the first
        /// write. The 48K export dumps this range.
        /// </summary>
        public static int MinAdrWrite = -1;
        public static int MaxAdrWrite = -1;
        public static bool UseRamPage = false;
        /// <summary>
        /// Copied into RamInfoDef.Protected for each byte. An overlap is reported only when the
        /// earlier byte in that cell was protected.
        /// </summary>
        public static bool ProtectOverlaps = true;
        /// <summary>
        /// True while CompilerThr runs. CompilerStop polls it, and CompilerThr returns at once if
        /// it is already set.
        /// </summary>
        public static bool Progress = false;
        /// <summary>
        /// Cooperative cancel flag. Errors and CompilerStop set it, and CompilerThr and Bin2Text
        /// check it to stop early.
        /// </summary>
        public static bool StopCompiler = false;
        public static bool ErrorsListReady = false;
        /// <summary>
        /// Bit flags (Pass_E_*) gathered during a pass. AddError sets Pass_E_SomeErrors,
        /// DecodeNN_temp sets the label and repeat flags, and VyhledejStrojovyKod sets the
        /// jump-range flag.
        /// </summary>
        public static int Pass_error = 0;
        public const int Pass_E_Stop = 0x00000001;
        public const int Pass_E_JRJP_OutOfRange = 0x00000002;
        public const int Pass_E_IfUsed_changed = 0x00000004;
        public const int Pass_E_RepeatNeed = 0x00000008;
        public const int Pass_E_SomeErrors = 0x00000040;
        public const int Pass_E_NoCompiled = 0x00000080;
        public const int Pass_E_LabelNotDefined = 0x00000100;
        public static int Pass_errorRollBack = 0;
        /// <summary>
        /// Sentinel results far above any 16-bit value. DecodeNN returns any sub-result at or above
        /// ERR_BezHodnoty unchanged, and DecodeNN_single passes values above 0xFFFF through, so a
        /// marker survives both [H]/[L] selection and expression evaluation.
        /// </summary>
        public const int ERR_NedefinovanyLabel = 9000001;
        public const int ERR_BezHodnoty = 9000000;
        public const int ERR_BadValue = 9000002;
        public const int ERR_Ignoruj = 9000003;
        public static string InfoText_1 = "";
        public static string InfoText_2 = "";
        public static List<MakroDef> Makra;
        public static int MakroLabel;
        public static int CelkemLines = 0;
        public static int debug_step = 0;
        /// <summary>
        /// NavestiAdd replaces Labels with a copy one element longer. LabelsIndex maps a lower-case
        /// name to its array index; lookups check it against NameLow before use and fall back to a
        /// linear scan. The add, reset and lookup methods touch both under LabelsLock.
        /// </summary>
        public static NavestiDef[] Labels = new NavestiDef[0];
        private static Dictionary<string, int> LabelsIndex = new Dictionary<string, int>();
        private static readonly object LabelsLock = new object();
        /// <summary>
        /// Names offered to the editor, rebuilt from Labels at the end of CompilerThr.
        /// </summary>
        public static string[] AutoLabels = new string[0];
        /// <summary>
        /// When LoadModule is asked for a module whose lower-case name equals EditedModule, it
        /// returns EditedCode instead of reading the file.
        /// </summary>
        public static string EditedCode = "";
        public static string EditedModule = "";
        /// <summary>
        /// When true, pass 3 rewrites out-of-range jr lines to jp and reassembles. When false, the
        /// first such jump cancels the compile.
        /// </summary>
        public static bool AutoJrJpReplace = true;        
        public static int ProgressBar = 0;
        public static bool CompilerEnable = true;
        /// <summary>
        /// Set true at compile start and cleared by AddWarning whenever a message is stored.
        /// </summary>
        private static bool BezWarningu;
        public static int MakroEditovany = -1;
        /// <summary>
        /// Ten export slots, all set to empty strings at the start of CompilerThr.
        /// </summary>
        static string[] ExportASM_path = new string[10];
        static string[] ExportASM_text = new string[10];
        /// <summary>
        /// When true, DecodeNN_temp marks the lines around a referenced label as used and requests
        /// another dependency pass.
        /// </summary>
        static bool LineIfUsed = false;
        /// <summary>
        /// DecodeNN_temp puts this prefix in front of any name starting with '.', so a local name
        /// resolves under the current master label.
        /// </summary>
        public static string MasterLabel = "";
        public static string MasterLabelFromMacro = "";
        public static bool Write_to_LnxBlitter_RAM = false;
        public static bool IsRem = false;
        /// <summary>
        /// Byte tags of the kind stored in RamInfoDef.type. TypePeekRamInfo returns the stored tag
        /// for an address.
        /// </summary>
        public const  byte isInstr = 1;
        public const  byte isDEFB = 128;
        public const  byte isDEFWa = 129;
        public const  byte isDEFWb = 130;
        public const  byte isText = 131;
        /// <summary>
        /// RAMinfo is indexed [offset within 16K, RAM page] and Divide_RAMinfo [DivIDE page, offset
        /// within 8K]. MB03_RAMinfo and ELEM_RAMinfo are flat arrays of 8K pages (page * 0x2000 +
        /// offset), which AsmWriteByte reallocates when the matching TopMemUse value changes.
        /// </summary>
        public static RamInfoDef[,] RAMinfo;
        public static RamInfoDef[,] Divide_RAMinfo;
        public static RamInfoDef[] MB03_RAMinfo;
        public static int MB03_TopMemUse=0;
        static int MB03_TopMemUse_OldVal;
        public static RamInfoDef[] ELEM_RAMinfo;
        public static int ELEM_TopMemUse = 0;
        static int ELEM_TopMemUse_OldVal;
        /// <summary>
        /// Indexed AsmWriteEROM * 0x4000 + address. AsmWriteEROM -1 means bytes below 0x4000 are
        /// not written to Element ROM.
        /// </summary>
        public static RamInfoDef[] ELEM_ROMinfo;
        public static bool ELEM_EROMuse = false;
        public static int AsmWriteEROM = -1;
        static Stopwatch CompileTime;
        static float TotalCompileTime = 0;
        public static ExtMem_def ExtMemRun;
        /// <summary>
        /// NavestiAdd copies this into each new label's IfUsed flag.
        /// </summary>
        public static bool IfUsedSet = true;
        static bool BigIncbin = false;
        /// <summary>
        /// Maps a target file name to the full target path, for shortcuts in the folder named by
        /// LinkTargetCacheProjectPath. ResolveModulePath rebuilds it when the project folder
        /// changes, and ResetLinkCache forces a rebuild.
        /// </summary>
        static Dictionary<string, string> LinkTargetCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string LinkTargetCacheProjectPath = null;
        public static bool ProgramCompiledOK = false;
        /// <summary>
        /// False in the sizing passes, where AsmWriteByte only records and counts. True in the
        /// build pass, where bytes go into emulated memory and the write-only errors are raised.
        /// </summary>
        static bool WriteCode = false;
        public static int PassNo = 0;
        /// <summary>
        /// DecodeNN_temp sets IfUsedChange when a label becomes used, which makes CompilerThr
        /// repeat the dependency pass.
        /// </summary>
        public static bool IfUsedChange = false;
        public static bool IfUsedIgnore = false;
        /// <summary>
        /// Tokens of the line being assembled, as split by Tokenize. identifikace_vyrazu, IdentOne
        /// and VyhledejStrojovyKod index into it.
        /// </summary>
        static string[] tokens;
        static char[] charSeparators = new char[] { ' ', '\t' };
        public static bool AutoOutput2file = true;        
        /// <summary>
        /// Results of iFind. PrefiX is the matched table index (by VyhledejStrojovyKod: 0 plain, 1
        /// CB, 2 DD, 3 DD CB, 4 ED, 5 FD, 6 FD CB). Ppos is the match position in that table,
        /// IsWord marks a 16-bit operand and IsRelative a PC+e match.
        /// </summary>
        static int PrefiX;
        static int Ppos;
        static bool IsWord;
        static bool IsRelative;
        /// <summary>
        /// Index of the last label found by DecodeNN_temp; -1 until one is found.
        /// </summary>
        public static int LabelNo = -1;
        /// <summary>
        /// Requests the write pass. CompilerThr runs it only when set, and clears it afterwards or
        /// on cancel.
        /// </summary>
        public static bool Build = false;

        #region Asm to Hex Convert Procedures

        /// <summary>
        /// Zjistí co je ve Value za parametr a vrací takzvané IsLibovolné, co je nám už známé a je konstantní, tedy v případě že se již dovoláme ke 
        /// znamým hodnotám kód., zjistí se, zdaloli ve Valýe je registr, hodnota, podmínka atd...
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Instrukce"></param>
        private static int CoToJeZac(string Value,string Instrukce, int ErrorLine, string ErrorModule)  
        {
            // Matches the operand case-insensitively against register, condition and rotate/bit
            // mnemonic names; "c" counts as a condition only for ret, jr, jp and call. An operand
            // starting ix+, iy+, ix- or iy- with at least one character after the sign puts its
            // decoded displacement into IXIYnumber. Anything else is decoded by DecodeNN into NN
            // and classed as a number. Example: "iy-3" sets IXIYnumber 3 and IXIYminus true, and
            // returns IsIy.
            switch (Value.ToLower())
            {
                #region Konstanty

                // These mnemonics appear as the second operand in compound lines such as "LD B,RLC
                // (IX+5)", which identifikace_vyrazu handles.
                case "rlc":
                case "rrc":
                case "rl":
                case "rr":
                case "sla":
                case "sra":
                case "sll":
                case "srl":
                case "res":
                case "set":
                    return IsInstruction;
                case "a":
                case "b":
                case "d":
                case "e":
                case "f":
                case "h":
                case "l":
                case "i":
                case "r":
                case "ixl":
                case "ixh":
                case "iyl":
                case "iyh":
                    return IsRegister8;
                case "c":
                    switch (Instrukce)
                    {
                        case "ret":
                        case "jr":
                        case "jp":
                        case "call":
                            return IsPodminka;
                    }
                    return IsRegister8;
                case "af":
                case "af´":
                case "pc":
                case "hl":
                case "de":
                case "bc":
                case "ix":
                case "iy":
                case "sp":
                    return IsRegister16;
                case "z":
                case "nz":
                case "nc":
                case "p":
                case "m":
                case "po":
                case "pe":
                    return IsPodminka;
                default:
                    // The length must exceed 3, so a bare "ix+" is not taken as an index form and
                    // goes on to DecodeNN instead.
                    if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "ix+")
                    {
                        IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                        return IsIx;
                    }
                    else
                    {
                        if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "iy+")
                        {
                            IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                            return IsIy;
                        }
                        else
                        {
                            if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "ix-")
                            {
                                IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                                IXIYminus = true;
                                return IsIx;
                            }
                            else if (Value.Length > 3 && Value.Substring(0, 3).ToLower() == "iy-")
                            {
                                IXIYnumber = DecodeNN(Value.Substring(3), ErrorLine, ErrorModule);
                                IXIYminus = true;
                                return IsIy;
                            }
                            else
                            {
                                NN = DecodeNN(Value,ErrorLine,ErrorModule);        //13-2-2012: Už to nemusí být s [],  stačí písmo. ENTer nebude brát label, ale iba [ENT]
                                return IsNumber;
                            }
                        }
                    }
                    #endregion
            }
        }
        /// <summary>
        /// Turns tokens into the pattern IsInstr (and IsTrueInstr) for up to two operands,
        /// resetting the operand state first. Trace for "LD A,5": the tokens are LD A , 5. The
        /// first IdentOne gives A and the comma is found at tokens[2]. The second IdentOne gives nn
        /// with NN 5, so IsInstr is "LD A,nn" and LabelByUsed "5". Returns false on leftover
        /// tokens, a missing comma or an undefined second operand.
        /// </summary>
        static bool identifikace_vyrazu(int ErrorLine, string ErrorModule)
        {          
            // Starting at ERR_Ignoruj means an operand-free instruction such as NOP leaves no data
            // bytes for VyhledejStrojovyKod to emit.
            NN = ERR_Ignoruj;
            IXIYminus = false;
            IsInstr = tokens[0].ToUpper();
            IsTrueInstr = IsInstr;
            IXIYminus = false;
            IXIYnumber = -1;
            IsRelative = false;
            LabelByUsed = "";
            int ypKonstanty2 = -1;

            int ypKonstanty = IdentOne(1,ErrorLine,ErrorModule);
            // An unresolved first operand becomes nn with the ERR_BezHodnoty marker. The line
            // still matches a pattern, and VyhledejStrojovyKod can use ORG as a placeholder until
            // the label is known.
            if (ypKonstanty == -1)
            {
                AddWarning(ErrorLine, ErrorModule, "label not defined: " + ANS2, 1);
                ANS1 = "nn";
                NN = ERR_BezHodnoty;
            }
            // For jr and djnz a non-condition operand is always written as nn, and iFind then
            // falls back to the PC+e table form and marks the jump relative. "JR NZ,loop" gives
            // "JR NZ" here, with ",nn" added after the comma.
            if (tokens[0].ToUpper() == "JR" || tokens[0].ToUpper() == "DJNZ")
            {
                if (ypKonstanty == IsPodminka)
                {
                    IsInstr += " " + ANS2.ToUpper();
                    IsTrueInstr += " " + ANS2;
                }
                else
                {
                    // ANS2 is empty when IdentOne found no operand token, so a bare jr or djnz
                    // stops the compile.
                    if (ANS2 == "")
                    {
                        AddWarning(ErrorLine, ErrorModule, "label not defined (x1)", 1);
                        StopCompiler = true;
                        return false;
                    }
                    IsInstr += " nn";
                    IsTrueInstr += " " + ANS2;
                    LabelByUsed = ANS2;
                }
            }
            else
            {
                if (ANS1 != "")
                {
                    // Only value-bearing patterns record the source text in LabelByUsed; register
                    // operands leave it empty.
                    if (ANS1 == "nn" || ANS1 == "(nn)" || ANS1 == "(IY+d)" || ANS1 == "(IX+d)")
                    {
                        IsInstr += " " + ANS1;
                        LabelByUsed = ANS2;
                        LabelByUsed = LabelByUsed.Replace("(", "");
                        LabelByUsed = LabelByUsed.Replace(")", "");
                    }
                    else
                    {
                        IsInstr += " " + ANS1.ToUpper();
                    }
                    IsTrueInstr += " " + ANS2;
                }

            }
            // LEN is the first operand's token count, so tokens[LEN + 1] is the token just after
            // it. For "LD (HL),A" the first operand takes three tokens and the comma sits at
            // tokens[4].
            if (tokens.Length > LEN + 2)
            {
                if (tokens[LEN + 1] == ",")
                {
                    LEN ++;     //obraz: {0} ADD {1} A {2} , {3} 6 {4}
                    IsInstr += ",";
                    IsTrueInstr += ",";
                    int pp = 1 + LEN;
            
                    // IdentOne resets LEN to the second operand's length, and the checks below
                    // rely on that.
                    ypKonstanty2 = IdentOne(pp,ErrorLine, ErrorModule);
                    // Seven or nine tokens with a rotate/shift or res/set word after the comma
                    // mark a compound line. "LD B,RLC (IX+5)" gives "LD B,RLC (IX+d)". "LD B,RES
                    // 3,(IX+5)" also takes the bit number and comma and gives "LD B,RES 3,(IX+d)".
                    // NN is reset so no immediate byte is emitted; the displacement travels in
                    // IXIYnumber.
                    if (ypKonstanty2 == IsNumber || ypKonstanty2== IsInstruction)
                    {
                        if (tokens.Length == 7 || tokens.Length == 9)
                        {
                            switch (tokens[2 + LEN].ToLower())
                            {
                                case "rlc":
                                case "rrc":
                                case "rl":
                                case "rr":
                                case "sla":
                                case "sra":
                                case "sll":
                                case "srl":
                                    LEN ++;
                                    IsInstr += tokens[1 + LEN].ToUpper() + " ";
                                    IsTrueInstr += tokens[1 + LEN].ToUpper() + " ";
                                    ypKonstanty2 = IdentOne(2 + LEN, ErrorLine, ErrorModule);
                                    pp++;
                                    NN = ERR_Ignoruj;
                                    break;
                                case "res":
                                case "set":
                                    LEN ++;
                                    IsInstr += tokens[1 + LEN].ToUpper() + " " + tokens[2 + LEN] + ",";
                                    IsTrueInstr += tokens[1 + LEN].ToUpper() + " " + tokens[2 + LEN] + ",";
                                    LEN += 2;
                                    ypKonstanty2 = IdentOne(2 + LEN, ErrorLine, ErrorModule);
                                    NN = ERR_Ignoruj;
                                    pp += LEN;
                                    break;
                            }
                        }
                    }
                    // Any token past the second operand is a syntax error. For "LD A,5 6", pp is 3
                    // and LEN is 1, and five tokens reach 3 + 1 + 1.
                    if (tokens.Length >= pp + LEN + 1)
                    {
                        AddError(ErrorLine, ErrorModule, "Error: Bad syntax");
                        return false;
                    }
                    if (ypKonstanty2 == -1)
                    {
                        AddWarning(ErrorLine, ErrorModule, "Warning: label not defined", 2);
                        return false;
                    }
                    if (tokens[0] == "JR")
                    {
                        IsInstr += "nn";
                        IsTrueInstr += ANS2;
                        LabelByUsed = ANS2;
                    }
                    else
                    {
                        IsInstr += ANS1;
                        IsTrueInstr += ANS2;
                        // Only a numeric second operand sets LabelByUsed, replacing any value from
                        // the first operand.
                        if (ypKonstanty2 == IsNumber)
                        {
                            LabelByUsed = ANS2;
                            LabelByUsed = LabelByUsed.Replace("(", "");
                            LabelByUsed = LabelByUsed.Replace(")", "");
                        }
                    }
                }
                else return false;

            }
            return true;
        }

        /// <summary>
        /// Co to je? Název proměnné, pro Enter 0x57FF, nebo jen dekoduj? ANS1 je hodnota, co tam přišla, ale nedokázala se ji přetypovat, v případě závislostí, 
        /// jako posledním průchodu se změní na nn a konstanty se dopočítají. Pokud je v ANS2 otazník, tak už si to s tím neporadil...
        /// </summary>
        /// <param name="PoziceVTokenu"></param>

        private static int IdentOne(int PoziceVTokenu, int ErrorLine, string ErrorModule)
        {
            // Classifies the operand starting at PoziceVTokenu and fills ANS1, ANS2 and LEN.
            // Because Tokenize splits on spaces, a bracketed operand is recognised only as exactly
            // three tokens "(", value, ")". In that case both strings get parentheses and LEN
            // becomes 3. For "( label )" the result is ANS1 "(nn)" and ANS2 "(label)", and NN
            // holds the decoded value.
            bool zavorky = false;
            ANS1 = ""; ANS2 = "";
            LEN = 1;
            if (tokens.Length > PoziceVTokenu+2 && tokens[PoziceVTokenu] == "(" && tokens[PoziceVTokenu+2] == ")")
            {
                zavorky = true;
                PoziceVTokenu++;
            }
            // A missing operand returns 0 with ANS1 and ANS2 empty, which identifikace_vyrazu
            // treats as no operand.
            if (tokens.Length <= PoziceVTokenu ) return 0;                
            CoTo = CoToJeZac(tokens[PoziceVTokenu],tokens[0].ToLower(),ErrorLine, ErrorModule);
            if (CoTo == -1)
            {
                if (NavestiVvyhledatIndexBezOhleduNaVykricnik(tokens[1]) == -1)
                {
                    ANS2 = tokens[PoziceVTokenu].ToUpper();
                    return -1;
                }
                
                return 0;
                
            }

                if (CoTo == IsRegister8)
                {
                    ANS1 = tokens[PoziceVTokenu].ToUpper();
                    ANS2 = ANS1;
                }
                if (CoTo == IsRegister16)
                {
                    ANS1 = tokens[PoziceVTokenu].ToUpper();
                    ANS2 = ANS1;
                }
                if (CoTo == IsNumber)
                {
                    ANS1 = "nn";
                    ANS2 = tokens[PoziceVTokenu];
                }
                if (CoTo == IsPodminka)
                {
                    ANS1 = tokens[PoziceVTokenu];
                    ANS2 = ANS1;
                }
                if (CoTo == IsIx)
                {
                    ANS1 = "IX+d";
                    ANS2 = tokens[PoziceVTokenu];
                }
                if (CoTo == IsIy)
                {
                    ANS1 = "IY+d";
                    ANS2 = tokens[PoziceVTokenu];
                }
                if (zavorky)
                {
                    ANS1 = "(" + ANS1 + ")";
                    ANS2 = "(" + ANS2 + ")";
                    LEN=3;
                }
                
                return CoTo;
            
        }
        #endregion

        /// <summary>
        /// Encodes the text with Windows code page 1250, one byte per character, so byte positions
        /// match string positions. Each © is then replaced by 127: "©A" gives 127 followed by 65.
        /// DecodeNN uses this for one-character literals.
        /// </summary>
        public static byte[] GetZXAscii(string Text)
        {
            Encoding cp = Encoding.GetEncoding(1250);
            byte[] data = cp.GetBytes(Text);
            int x = 0;
            do
            {
                x = Text.IndexOf("©", x);
                if (x != -1)
                {
                    data[x] = 127;
                    x++;
                }
            }
            while (x != -1);
            return data;
        }

        /// <summary>
        /// Places one assembled byte according to the active paging and records which line wrote
        /// it. Checks run in this order: missing address, MB03, Element, DivIDE, read-only ROM,
        /// then the model's main RAM pages. A special path returns once it has taken the byte; an
        /// unmapped area falls through to the next check. AssembledBytes grows for bytes placed by
        /// the paged-RAM, ROM and main-RAM paths, also when WriteCode is false.
        /// </summary>
        private static void AsmWriteByte(int Address, byte Bajt, int ErrorLine, string ErrorModule, byte Type)
        {
            if (Address < 0)
            {
                AddError(ErrorLine, ErrorModule, "No address specified (ORG missing?)");
                StopCompiler = true;
                return;
            }
            // The offset is applied first and the sum wrapped, so address 0xFFFF with PUT_offset 2
            // lands at 0x0001.
            Address = (Address + PUT_offset) & 65535;

            #region MB03

            // MB03 handles only the lowest 16K and is skipped while Element page routing is on.
            if (MB03.Enable && ElementaRampage == false && Address<16384) /*a je aktivní a nepište přes ROM-Elementa*/
            {
                // The info array is sized for pages 0..MB03_TopMemUse. It is rebuilt, losing
                // earlier records, whenever that top value changes.
                if (MB03_TopMemUse != MB03_TopMemUse_OldVal)
                {
                    MB03_TopMemUse_OldVal = MB03_TopMemUse;
                    MB03_RAMinfo = new RamInfoDef[(MB03_TopMemUse + 1) * 0x2000];
                }
                int ADDR;
                if (AsmMB03RamPageArea0 != -1 && Address >= 0x0000 && Address < 0x2000)
                {
                    // Example: page 5 in area 0 with address 0x0123 gives index 5 * 0x2000 + 0x123
                    // = 0xA123.
                    ADDR = AsmMB03RamPageArea0 * 0x2000 + Address;
                    // An overlap is an error only if the cell already holds a typed byte written
                    // while ProtectOverlaps was set.
                    if (MB03_RAMinfo[ADDR].type != 255 && MB03_RAMinfo[ADDR].Protected)
                    {
                        AddError(ErrorLine, ErrorModule, "MB03 Memory address overlap (A0)");
                        StopCompiler = true;
                        return;
                    }
                    if (WriteCode)
                    {
                        MB03.SRAM[ADDR] = Bajt;
                        MB03_RAMinfo[ADDR] = new RamInfoDef();
                        MB03_RAMinfo[ADDR].type = Type;
                        MB03_RAMinfo[ADDR].Module = ErrorModule;
                        MB03_RAMinfo[ADDR].LineInAsm = ErrorLine;
                        MB03_RAMinfo[ADDR].RamPage = AsmMB03RamPageArea0;
                        MB03_RAMinfo[ADDR].RealAdress = Address;
                        MB03_RAMinfo[ADDR].InstrUseLabel = LabelByUsed;
                        MB03_RAMinfo[ADDR].Protected = ProtectOverlaps;
                    }
                    AssembledBytes++;
                    return;
                }
                else if (AsmMB03RamPageArea1 != -1 && Address >= 0x2000 && Address < 0x4000)
                {
                    // Area 1 starts at 0x2000, so that base is removed before the page is added:
                    // address 0x2010 in page 2 gives 0x4010.
                    ADDR = AsmMB03RamPageArea1 * 0x2000 + (Address-0x2000);
                    if (MB03_RAMinfo[ADDR].type != 255 && MB03_RAMinfo[ADDR].Protected)
                    {
                        AddError(ErrorLine, ErrorModule, "MB03 Memory address overlap (A1)");
                        StopCompiler = true;
                        return;
                    }
                    if (WriteCode)
                    {
                        MB03.SRAM[ADDR] = Bajt;
                        MB03_RAMinfo[ADDR] = new RamInfoDef();
                        MB03_RAMinfo[ADDR].type = Type;
                        MB03_RAMinfo[ADDR].Module = ErrorModule;
                        MB03_RAMinfo[ADDR].LineInAsm = ErrorLine;
                        MB03_RAMinfo[ADDR].RamPage = AsmMB03RamPageArea1;
                        MB03_RAMinfo[ADDR].RealAdress = Address;
                        MB03_RAMinfo[ADDR].InstrUseLabel = LabelByUsed;
                        MB03_RAMinfo[ADDR].Protected = ProtectOverlaps;
                    }
                    AssembledBytes++;
                    return;
                }
                else 
                {
                    // With bit 7 of Div_ControlRegister set, or MB03 trapped, 0x2000-0x3FFF maps
                    // to SRAM from 0x80000, with the bank taken from the low six bits; bytes below
                    // 0x2000 are dropped. Control value 0x83 with address 0x2100 gives 0x80000 + 3
                    // * 0x2000 + 0x100 = 0x86100.
                    if ((MB03.Div_ControlRegister & 128) == 128 || MB03.Trapped)
                    {
                        if (Address < 0x2000) return;
                        Address -= 0x2000;
                        Address += (MB03.Div_ControlRegister & 63) * 0x2000;
                        MB03.SRAM[Address + 0x80000] = Bajt;
                        return;
                    }
                    else if (MB03.Div_MAPRAM)
                    {
                        if (Address < 0x2000) return;
                        Address -= 0x2000;
                        Address += (MB03.Div_ControlRegister & 63) * 0x2000;
                        if ((MB03.Div_ControlRegister & 63) != 3)
                            MB03.SRAM[Address + 0x80000] = Bajt; //nepřepisuj ROM
                        return;
                    }
                }
            }

            #endregion

            #region EleMEM ROM/RAM

            if (ULA.SelectedModel == ULA.ModelElement)
            {
                // ElementaRampage and an Element ROM target exclude each other; with both set the
                // compile stops.
                if (ElementaRampage)
                {
                    if (AsmWriteEROM != -1)
                    {
                        AddError(ErrorLine, ErrorModule, "Element RAM / ROM conflict.");
                        StopCompiler = true;
                        return;
                    }
                    if (ELEM_TopMemUse != ELEM_TopMemUse_OldVal)
                    {
                        ELEM_TopMemUse_OldVal = ELEM_TopMemUse;
                        ELEM_RAMinfo = new RamInfoDef[(ELEM_TopMemUse + 1) * 0x2000];
                    }
                    // Address 0xC005 falls in area 6. If that area maps to page 12, the index is
                    // 12 * 0x2000 + 5 = 0x18005. An area set to -1 lets the byte continue to the
                    // later paths.
                    int rampage = Address / 0x2000;
                    if (AsmElemRampageArea[rampage] != -1)
                    {
                        int ADDR = AsmElemRampageArea[rampage] * 0x2000 + (Address & 0x1FFF);
                        if (ELEM_RAMinfo[ADDR].type != 255 && ELEM_RAMinfo[ADDR].Protected)
                        {
                            AddError(ErrorLine, ErrorModule, "Element Memory address overlap (" + rampage + ")");
                            StopCompiler = true;
                            return;
                        }
                        if (WriteCode)
                        {
                            Element.eSRAM[ADDR] = Bajt;
                            ELEM_RAMinfo[ADDR] = new RamInfoDef();
                            ELEM_RAMinfo[ADDR].type = Type;
                            ELEM_RAMinfo[ADDR].Module = ErrorModule;
                            ELEM_RAMinfo[ADDR].LineInAsm = ErrorLine;
                            ELEM_RAMinfo[ADDR].RamPage = AsmElemRampageArea[rampage];
                            ELEM_RAMinfo[ADDR].RealAdress = Address;
                            ELEM_RAMinfo[ADDR].InstrUseLabel = LabelByUsed;
                            ELEM_RAMinfo[ADDR].Protected = ProtectOverlaps;
                        }
                        AssembledBytes++;
                        return;
                    }
                }
                else if (Address < 0x4000)
                {
                    // Without page routing, bytes below 0x4000 go to Element ROM bank AsmWriteEROM
                    // of the current ROM set. The read-only check, the overlap check and the write
                    // happen only in the write pass, but the byte is counted either way.
                    if (AsmWriteEROM != -1)
                    {
                        if (WriteCode)
                        {
                            int ADDR = AsmWriteEROM * 0x4000 + Address;
                            if (Z80.ROM_Read_Only)
                            {
                                AddError(ErrorLine, ErrorModule, "Write to Read Only Memory (" + Address + ")");
                                StopCompiler = true;
                                return;
                            }
                            if (ELEM_ROMinfo[ADDR].type != 255 && ELEM_ROMinfo[ADDR].Protected)
                            {
                                AddError(ErrorLine, ErrorModule, "Element ROM Memory address overlap (" + Address + ")");
                                StopCompiler = true;
                                return;
                            }
                            Element.eROM[Element.ROM_Sada, AsmWriteEROM, Address] = Bajt;
                            ELEM_ROMinfo[ADDR] = new RamInfoDef();
                            ELEM_ROMinfo[ADDR].type = Type;
                            ELEM_ROMinfo[ADDR].Module = ErrorModule;
                            ELEM_ROMinfo[ADDR].LineInAsm = ErrorLine;
                            ELEM_ROMinfo[ADDR].RamPage = AsmWriteEROM;
                            ELEM_ROMinfo[ADDR].RealAdress = Address;
                            ELEM_ROMinfo[ADDR].InstrUseLabel = LabelByUsed;
                            ELEM_ROMinfo[ADDR].Protected = ProtectOverlaps;
                        }
                        AssembledBytes++;
                        return;
                    }
                }
            }
            #endregion

            #region DivIDE RAM

            // The allowed page depends on the mapping size and matches the tables RamInfo_Clear
            // allocates: up to 15 for KB128, 63 for KB512 and 3 otherwise.
            if (DivIDE.Enable && AsmDivideRamPage!=-1 && Address >= 0x2000 && Address < 0x4000)  /*a je aktivní a ešče je tato adresa v RAM, nejenom pokus o zápis
                    u níž se může zapisovat do RAM.*/
            {
                Address -= 0x2000;
                bool ok=true;
                switch (DivIDE.MemoryMapping)
                {
                    default:
                        if (AsmDivideRamPage > 3) ok = false;
                        break;
                    case DivIDE.KB128:
                        if (AsmDivideRamPage > 0xF) ok = false;
                        break;
                    case DivIDE.KB512:
                        if (AsmDivideRamPage > 0x3F) ok = false;
                        break;
                }
                if (!ok)
                {
                    AddError(ErrorLine, ErrorModule, "DivIDE RAM Page not exist.");
                    StopCompiler = true;
                    return;
                }
                if (Divide_RAMinfo[AsmDivideRamPage, Address].type != 255 && Divide_RAMinfo[AsmDivideRamPage, Address].Protected)
                {
                    AddError(ErrorLine, ErrorModule, "DivIDE Memory address overlap");
                    StopCompiler = true;
                    return;
                }
                Divide_RAMinfo[AsmDivideRamPage, Address].type = Type;
                if (WriteCode)
                {
                    DivIDE.RAM[AsmDivideRamPage, Address] = Bajt;
                    Divide_RAMinfo[AsmDivideRamPage, Address] = new RamInfoDef();
                    Divide_RAMinfo[AsmDivideRamPage, Address].type = Type;
                    Divide_RAMinfo[AsmDivideRamPage, Address].Module = ErrorModule;
                    Divide_RAMinfo[AsmDivideRamPage, Address].LineInAsm = ErrorLine;
                    Divide_RAMinfo[AsmDivideRamPage, Address].RamPage = AsmDivideRamPage;
                    Divide_RAMinfo[AsmDivideRamPage, Address].RealAdress = Address;
                    Divide_RAMinfo[AsmDivideRamPage, Address].InstrUseLabel = LabelByUsed;
                    Divide_RAMinfo[AsmDivideRamPage, Address].Protected = ProtectOverlaps;
                }
                AssembledBytes++;
                return;
            }
            #endregion

            // With ROM read-only, a write below 0x4000 that reaches this point stops the compile
            // during the write pass.
            if (Address < 0x4000 && Z80.ROM_Read_Only && WriteCode)                  //tiskneme program do ROM
            {      
                AddError(ErrorLine, ErrorModule, "Write to Read Only Memory");
                StopCompiler = true;
                return;
            }

            // Splits the address into an offset and a 16K segment: 0x8123 gives offset 0x0123 in
            // segment 2.
            int vzdalenostOdLinky0 = Address & 16383;
            int RamSeg = Address >> 14;

            // Converts the segment into the page column of RAMinfo and Z80.RAM. On the 128K-style
            // models, segment 0 becomes page 8 or 9 by AsmRomPage, segment 1 page 5, segment 2
            // stays 2, and segment 3 takes AsmRamPage, so 0xC000 with AsmRamPage 7 lands in page
            // 7. The 48K, Lamač and Troller models reject any AsmRamPage above 0, and the Gama any
            // above 1.
            switch (AsmForModel)
            {
                case ULA.ModelSpectrum48:
                    if (AsmRamPage > 0) { AddError(ErrorLine, ErrorModule,"RAM page"+AsmRamPage+" don't exist"); StopCompiler = true;  return; }
                    break;
                case ULA.ModelSpectrum128:
                case ULA.ModelDidaktikGama192:
                case ULA.ModelElement:
                    if (AsmRamPage > 7) { AddError(ErrorLine, ErrorModule, "RAM page" + AsmRamPage + " don't exist"); StopCompiler = true; return; }
                    switch (RamSeg)
                    {
                        case 0: if (AsmRomPage == 0) RamSeg=8; else RamSeg=9; break;
                        case 1: RamSeg=5; break;
                        case 3: RamSeg=AsmRamPage; break;
                    }
                    break;
                case ULA.ModelDidaktikGama:
                    if (AsmRamPage > 1) { AddError(ErrorLine, ErrorModule, "RAM page" + AsmRamPage + " don't exist"); StopCompiler = true; return; }
                    switch (RamSeg)
                    {
                        case 0: RamSeg= 0; break;
                        case 1: RamSeg= 1; break;
                        // The Didaktik Gama puts the upper 32K on pages 2-3 or 4-5 by RAM page.
                        case 2: RamSeg= 2 + AsmRamPage*2; break;
                        case 3: RamSeg= 3 + AsmRamPage*2; break;
                    }
                    break;
                case ULA.ModelSpectrumLamac528:
                    if (AsmRamPage > 0) { AddError(ErrorLine, ErrorModule, "Lamač RAM not supported"); StopCompiler = true; return; }
                    switch (RamSeg)
                    {
                        // The Lamač 528 uses a fixed page order for its four segments.
                        case 0: RamSeg=33; break;
                        case 1: RamSeg=32; break;
                        case 2: RamSeg=30; break;
                        case 3: RamSeg=31; break;
                    }
                    break;
                case ULA.ModelSpectrumTroller80:
                    if (AsmRamPage > 0) { AddError(ErrorLine, ErrorModule, "Troller RAM not supported"); StopCompiler = true; return; }
                    break;
            }
            #region RAM Check

            // Any exception here, such as a page column beyond RAMinfo's size, is ignored. The
            // byte is then still counted but has no recorded type.
            try
            {
                RAMinfo[vzdalenostOdLinky0, RamSeg].type = Type;
            }
            catch
            {
            }
            #endregion

            if (WriteCode)
            {
                // Checked only when writing, so the sizing passes still run when a different model
                // is selected.
                if (AsmForModel != ULA.SelectedModel)
                {
                    AddError(ErrorLine, ErrorModule, "This code is optimized for " + ULA.ModelName(AsmForModel) + " model");
                    AddError(ErrorLine, ErrorModule, "Please switch to " + ULA.ModelName(AsmForModel));
                    StopCompiler = true;
                    return;
                }
                if (Address < MinAdrWrite || MinAdrWrite == -1)
                    MinAdrWrite = Address;
                if (Address > MaxAdrWrite)
                    MaxAdrWrite = Address;
                // The type was stored just above, so for a nonzero Type this test turns on
                // Protected. Only an earlier write in this pass, made while ProtectOverlaps was
                // set, leaves Protected true.
                if (RAMinfo[vzdalenostOdLinky0, RamSeg].type != 0 && RAMinfo[vzdalenostOdLinky0, RamSeg].Protected)
                {
                    // The warning goes to the line that first wrote the cell and the error to the
                    // current line.
                    AddWarning(RAMinfo[vzdalenostOdLinky0, RamSeg].LineInAsm, RAMinfo[vzdalenostOdLinky0, RamSeg].Module, "(collision with original code in " + RAMinfo[vzdalenostOdLinky0, RamSeg].Module + ")", 1);
                    AddError(ErrorLine, ErrorModule, "Memory address overlap at " + Address.ToString()+" ("+Address.ToString("X4")+"h)");
                    StopCompiler = true;
                    return;
                }
                Z80.RAM[vzdalenostOdLinky0, RamSeg] = Bajt;
                Z80.WriteToVideoram(Bajt, RamSeg, vzdalenostOdLinky0);
                RAMinfo[vzdalenostOdLinky0, RamSeg].Module = ErrorModule;
                RAMinfo[vzdalenostOdLinky0, RamSeg].LineInAsm = ErrorLine;
                RAMinfo[vzdalenostOdLinky0, RamSeg].RamPage = RamSeg;
                RAMinfo[vzdalenostOdLinky0, RamSeg].RealAdress = Address;
                RAMinfo[vzdalenostOdLinky0, RamSeg].InstrUseLabel = LabelByUsed;
                RAMinfo[vzdalenostOdLinky0, RamSeg].Protected = ProtectOverlaps;
            }
            AssembledBytes++;
        }

        /// <summary>
        /// Rebuilds an 8-bit indexed copy of argbBmp that keeps the palette order of the PNG file
        /// on disk. It reads the file's IHDR, PLTE and tRNS chunks and maps each ARGB pixel back to
        /// its palette index. Returns null when this is not possible: unreadable file, not a PNG,
        /// not palette type, a pixel colour missing from the palette, or a bitmap that cannot be
        /// created. The caller can then use another conversion.
        /// </summary>
        public static Bitmap TryRebuildIndexedPng(string filePath, Bitmap argbBmp)
        {
            byte[] raw;
            try { raw = File.ReadAllBytes(filePath); }
            catch { return null; }                                     // soubor nebyl nalezen

            // The first eight bytes must equal the PNG signature; a shorter or different header is
            // not treated as PNG.
            if (raw.Length < 8 ||
                raw[0] != 0x89 || raw[1] != 0x50 || raw[2] != 0x4E || raw[3] != 0x47 ||
                raw[4] != 0x0D || raw[5] != 0x0A || raw[6] != 0x1A || raw[7] != 0x0A)
                return null;                                           // není to PNG

            // --- 1) chunky ---------------------------------------------------
            int colorType = -1;
            Color[] plte = null;
            byte[] trns = null;

            int p = 8;
            while (p + 8 <= raw.Length)
            {
                // PNG chunk layout is a big-endian 4-byte length, a 4-byte type, the data and a
                // 4-byte CRC. A negative length, or a chunk that runs past the end of the file,
                // ends the scan.
                int len = (raw[p] << 24) | (raw[p + 1] << 16) | (raw[p + 2] << 8) | raw[p + 3];
                string type = Encoding.ASCII.GetString(raw, p + 4, 4);
                int data = p + 8;
                if (len < 0 || data + len + 4 > raw.Length) break;

                if (type == "IHDR" && len >= 13)
                {
                    // Colour type 3 means palette-indexed; it is the only type accepted below.
                    colorType = raw[data + 9];                         // color type
                }
                else if (type == "PLTE")
                {
                    // Three bytes per entry; a trailing partial entry is ignored, so length 10
                    // gives 3 entries.
                    int n = len / 3;
                    plte = new Color[n];
                    for (int i = 0; i < n; i++)
                        plte[i] = Color.FromArgb(255, raw[data + i * 3], raw[data + i * 3 + 1], raw[data + i * 3 + 2]);
                }
                else if (type == "tRNS")
                {
                    // tRNS holds one alpha value per palette entry. Entries past its end stay
                    // opaque (255) when the palette is built.
                    trns = new byte[len];
                    Array.Copy(raw, data, trns, 0, len);
                }
                else if (type == "IEND") break;

                p = data + len + 4;                                    // přeskoč (data + crc)
            }

            if (colorType != 3 || plte == null || plte.Length == 0 || plte.Length > 256)
                return null;                                           // není indexed

            // --- 2) přesná paleta (barva + alfa) zpět z originálu ------------
            Color[] pal = new Color[plte.Length];
            for (int i = 0; i < plte.Length; i++)
            {
                byte a = (trns != null && i < trns.Length) ? trns[i] : (byte)255;
                pal[i] = Color.FromArgb(a, plte[i].R, plte[i].G, plte[i].B);
            }

            // --- 3) mapa barva -> index  (první výskyt; u stejné barvy ber nejnižší index)
            var map = new Dictionary<int, byte>();
            // Duplicate colours map to the lowest index: if entries 2 and 7 are equal, pixels of
            // that colour get index 2.
            for (int i = 0; i < pal.Length; i++)
            {
                int key = pal[i].ToArgb();
                if (!map.ContainsKey(key)) map[key] = (byte)i;
            }

            // index „čisté průhledné"
            int alphaIdx = -1;
            int alphaCnt = 0;
            // A pixel with alpha 0 maps straight to the transparent entry, whatever its RGB, but
            // only when exactly one entry is fully transparent. With none or several, such pixels
            // must match by their full ARGB value.
            for (int i = 0; i < pal.Length; i++)
                if (pal[i].A == 0) { alphaIdx = i; alphaCnt++; }
            if (alphaCnt != 1) alphaIdx = -1;

            // --- 4) cílový Indexed bitmap -----------------------------------
            Bitmap dst;
            try { dst = new Bitmap(argbBmp.Width, argbBmp.Height, PixelFormat.Format8bppIndexed); }
            catch { return null; }

            ColorPalette dp = dst.Palette;
            for (int i = 0; i < pal.Length; i++) dp.Entries[i] = pal[i];
            // Palette slots beyond the file's entries are filled with opaque black.
            for (int i = pal.Length; i < dp.Entries.Length; i++) dp.Entries[i] = Color.FromArgb(255, 0, 0, 0);
            dst.Palette = dp;

            // --- 5) přemapování pixelů bez dekódování barvy -----------------
            BitmapData ls = argbBmp.LockBits(new Rectangle(0, 0, argbBmp.Width, argbBmp.Height),
                                      ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // Both bitmaps stay locked for the whole copy and are unlocked in the finally block,
            // even when a pixel fails.
            BitmapData ld = dst.LockBits(new Rectangle(0, 0, dst.Width, dst.Height),
                                      ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

            bool ok = true;
            try
            {
                int sStride = ls.Stride, dStride = ld.Stride;
                // Buffers are sized by the absolute stride, and each row is addressed as Scan0 + y
                // * stride, which also holds when the stride is negative.
                byte[] sRow = new byte[Math.Abs(sStride)];
                byte[] dRow = new byte[Math.Abs(dStride)];

                for (int y = 0; y < argbBmp.Height && ok; y++)
                {
                    Marshal.Copy(ls.Scan0 + y * sStride, sRow, 0, sRow.Length);
                    for (int x = 0; x < argbBmp.Width; x++)
                    {
                        // 32bpp ARGB rows store each pixel as B, G, R, A bytes.
                        int b0 = sRow[x * 4], g0 = sRow[x * 4 + 1], r0 = sRow[x * 4 + 2], a0 = sRow[x * 4 + 3];
                        byte idx;
                        if (a0 == 0 && alphaIdx != -1) { idx = (byte)alphaIdx; }   // průhledný pixel
                        else
                        {
                            int key = Color.FromArgb(a0, r0, g0, b0).ToArgb();
                            // A colour not in the palette aborts the conversion: the outer loop
                            // stops on ok, and the bitmap is disposed below.
                            if (!map.TryGetValue(key, out idx)) { ok = false; break; }
                        }
                        dRow[x] = idx;
                    }
                    Marshal.Copy(dRow, 0, ld.Scan0 + y * dStride, dRow.Length);
                }
            }
            finally { dst.UnlockBits(ld); argbBmp.UnlockBits(ls); }

            if (!ok) { dst.Dispose(); return null; }                   // cokoli nesedí -> fallback

            return dst;
        }

        /// <summary>
        /// Converts an 8-bit indexed bitmap into sprite data. With BPL 0 the output is the raw
        /// indices. Otherwise, for each SpriteW x SpriteH cell, it writes an optional mask plane
        /// and then BPL bitplanes, 8 pixels per byte, taking cells left to right, then top to
        /// bottom. With CompressBpl each plane of each sprite is compressed on its own and the
        /// result is trimmed to the bytes produced. With hFill256 each sprite is padded to a
        /// 256-byte boundary.
        /// </summary>
        public static byte[] HGFX_BMP_Convert(HGFXBPLconvertor_def INP, System.Drawing.Bitmap bmp)
        {
            // Width * Height bytes are copied straight from Scan0, treating the locked data as
            // rows of Width bytes.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            byte[] Data = new byte[bmp.Width * bmp.Height];
            Marshal.Copy(data.Scan0, Data, 0, bmp.Width * bmp.Height);
            bmp.UnlockBits(data);
            // With Transparency set, that index and index 0 swap places so the transparent colour
            // becomes 0. With Transparency 5, pixel 5 becomes 0 and pixel 0 becomes 5.
            if (INP.BPL == 0)
            {
                if (INP.Transparency > 0)
                    for (int ii = 0; ii < Data.Length; ii++)
                    {
                        if (Data[ii] == INP.Transparency) Data[ii] = 0;
                        else if (Data[ii] == 0) Data[ii] = (byte)INP.Transparency;
                    }
                return Data;
            }
            // One byte per 8 pixels per plane, with the mask counted as an extra plane. A 32x16
            // image with BPL 2 and Mask gives 512 / 8 * 3 = 192 bytes.
            int lenOut = (Data.Length / 8) * (INP.Mask ? INP.BPL + 1 : INP.BPL);
            if (INP.hFill256)
            {
                // The per-sprite length is rounded up to a multiple of 256. A 16x16 sprite with
                // BPL 2 and Mask needs 2 * 16 * 3 = 96 bytes, which becomes 256, so the output
                // holds 256 bytes per sprite.
                int oneSpriteL = (INP.SpriteW / 8) * (INP.SpriteH) * (INP.Mask ? INP.BPL + 1 : INP.BPL);
                int sprNo = lenOut / oneSpriteL;
                if ((oneSpriteL & 0xFF) != 0)
                    oneSpriteL = (oneSpriteL & 0xFF00) + 256;
                lenOut = oneSpriteL * sprNo;
            }
            byte[] output = new byte[lenOut];
            // Holds one plane of one sprite before compression; it has zero length when
            // compression is off.
            byte[] buf = new byte[INP.CompressBpl ? (INP.SpriteW / 8) * INP.SpriteH : 0];
            int no_buf = 0;
            int no_output = 0;
            for (int row8 = 0; row8 < bmp.Height; row8 += INP.SpriteH)
            {
                for (int column = 0; column < bmp.Width; column += INP.SpriteW)
                {
                    if (INP.Mask)
                    {
                        for (int row = 0; row < INP.SpriteH; row++)
                        {
                            for (int col = 0; col < INP.SpriteW; col += 8)
                            {
                                // Pixels are packed most significant bit first: pixels
                                // 1,0,0,0,0,0,0,1 give 0x81. In the mask plane, any nonzero index
                                // after the transparency swap sets its bit.
                                byte b = 0; byte d = 128;
                                for (int i = 0; i < 8; i++)
                                {
                                    int p = Data[(row8 + row) * bmp.Width + col + i + column];
                                    if (INP.Transparency > 0)
                                    {
                                        if (p == INP.Transparency) p = 0;
                                        else if (p == 0) p = INP.Transparency;
                                    }
                                    if (p != 0) b |= d;
                                    d = (byte)(d >> 1);
                                }
                                if (INP.CompressBpl)
                                    buf[no_buf++] = b;
                                else
                                    output[no_output++] = b;
                            }
                        }
                        if (INP.CompressBpl)
                        {
                            int istL = buf.Length;
                            // Each plane is compressed separately and appended, and the buffer is
                            // then recreated at full size for the next plane.
                            buf = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(buf);
                            for (int i = 0; i < buf.Length; i++)
                                output[no_output++] = buf[i];
                            buf = new byte[istL];
                            no_buf = 0;
                        }
                    }
                    #region BPL

                    // ReverseBPL emits the highest bitplane first: with BPL 3 the bit masks are 4,
                    // 2, 1, while the normal order below is 1, 2, 4.
                    if (INP.ReverseBPL)
                    {
                        for (byte p = (byte)(1 << (INP.BPL - 1)); p != 0; p >>= 1)
                        {
                            for (int row = 0; row < INP.SpriteH; row++)
                            {
                                for (int col = 0; col < INP.SpriteW; col += 8)
                                {
                                    byte b = 0; byte d = 128;
                                    for (int i = 0; i < 8; i++)
                                    {
                                        int p2 = Data[(row8 + row) * bmp.Width + col + i + column];
                                        if (INP.Transparency > 0)
                                        {
                                            if (INP.Transparency == p2) p2 = 0;
                                            else if (p2 == 0) p2 = INP.Transparency;
                                        }
                                        if ((p2 & p) != 0) b |= d;
                                        d = (byte)(d >> 1);
                                    }
                                    if (INP.CompressBpl)
                                        buf[no_buf++] = b;
                                    else
                                        output[no_output++] = b;
                                }
                            }
                            if (INP.CompressBpl)
                            {
                                int istL = buf.Length;
                                buf = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(buf);
                                for (int i = 0; i < buf.Length; i++)
                                    output[no_output++] = buf[i];
                                buf = new byte[istL];
                                no_buf = 0;
                            }
                        }
                    }
                    else
                    {
                        for (int p = 1; p < (1 << INP.BPL); p <<= 1)
                        {
                            for (int row = 0; row < INP.SpriteH; row++)
                            {
                                for (int col = 0; col < INP.SpriteW; col += 8)
                                {
                                    byte b = 0; byte d = 128;
                                    for (int i = 0; i < 8; i++)
                                    {
                                        int p2 = Data[(row8 + row) * bmp.Width + col + i + column];
                                        if (INP.Transparency > 0)
                                        {
                                            if (INP.Transparency == p2) p2 = 0;
                                            else if (p2 == 0) p2 = INP.Transparency;
                                        }
                                        if ((p2 & p) != 0) b |= d;
                                        d = (byte)(d >> 1);
                                    }
                                    if (INP.CompressBpl)
                                        buf[no_buf++] = b;
                                    else
                                        output[no_output++] = b;
                                }
                            }
                            if (INP.CompressBpl)
                            {
                                int istL = buf.Length;
                                buf = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(buf);
                                for (int i = 0; i < buf.Length; i++)
                                    output[no_output++] = buf[i];
                                buf = new byte[istL];
                                no_buf = 0;
                            }
                        }
                    }
                    // Zero bytes pad the output up to the next multiple of 256 after each sprite.
                    if (INP.hFill256)
                        while ((no_output & 0xFF) != 0)
                            output[no_output++] = 0;

                    #endregion
                }
            }
            // Compressed output is usually shorter than the allocated size, so only the bytes
            // produced are returned.
            if (INP.CompressBpl)
            {
                buf = new byte[no_output];
                for (int i = 0; i < buf.Length; i++)
                    buf[i] = output[i];
                return buf;
            }
            return output;
        }
        /// <summary>
        /// Empties the label array and its name index together under LabelsLock, so locked lookups
        /// see both cleared at once.
        /// </summary>
        private static void ResetLabelsIndex()
        {
            lock (LabelsLock)
            {
                Labels = new NavestiDef[0];
                LabelsIndex.Clear();
            }
        }
        /// <summary>
        /// Builds a full path only for module names containing a backslash. Other names return "",
        /// which LoadModule takes as a request to use ResolveModulePath. A drive letter at position
        /// 1 makes the name absolute; otherwise each leading "..\" removes one folder from
        /// ProjectPath. Example: ProjectPath "C:\proj\src\" with "..\lib\a.asm" gives
        /// "C:\proj\lib\a.asm". Climbing past the drive root returns "".
        /// </summary>
        private static string ParsePath(string Module)
        {
            if (Module.IndexOf('\\') != -1 || Module.IndexOf(@"..\") != -1)
            {
                if (Module.IndexOf(':') == 1) return Module; //je to absolutni cesta
                //Precti cestu
                string path = ProjectPath;              //zde se tahá cesta inlude souboru v Asm (.\, ..\)

                if (path.Length > 1 && path.Right(1) == @"\")
                    path = path.Left(path.Length - 1);

                while (Module.Left(3) == @"..\")
                {
                    Module = Module.Substring(3);        //uřízeme ..\

                    int ip = path.LastIndexOf('\\');
                    if (ip == -1) return ""; else path = path.Left(ip);

                }
                return path + @"\" + Module;
            }
            return "";
        }

        /// <summary>
        /// Resolves the target path of a Windows .lnk shortcut. Returns the path only
        /// if it points to an existing file; otherwise returns null. Never throws.
        /// </summary>
        private static string ResolveShortcutTarget(string LnkFullPath)
        {
            try
            {
                string target = ReadShortcutTargetPath(LnkFullPath);
                if (string.IsNullOrEmpty(target)) return null;
                return File.Exists(target) ? target : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the shortcut's TargetPath, which may be empty; any failure gives null.
        /// ResolveShortcutTarget then checks that the file exists.
        /// </summary>
        public static string ReadShortcutTargetPath(string LnkFullPath)
        {
            object shell = null;
            object link = null;
            try
            {
                // Late-bound WScript.Shell: no assembly reference needed.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;

                shell = Activator.CreateInstance(shellType);
                link = shellType.InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell,
                    new object[] { LnkFullPath });

                return (string)link.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, link, null);
            }
            catch
            {
                // No WScript.Shell on this machine.
                return null;
            }
            finally
            {
                // Deterministic COM release - no leaked COM reference.
                if (link != null && Marshal.IsComObject(link)) Marshal.ReleaseComObject(link);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Call when opening a different project folder (new shortcuts appear).
        /// </summary>
        public static void ResetLinkCache()
        {
            LinkTargetCacheProjectPath = null;
        }

        /// <summary>
        /// ProjectDir is joined by plain concatenation, so it must end with a separator. When two
        /// shortcuts point to files of the same name, the one listed later in the folder wins. Any
        /// failure falls back to the direct path, even if that file does not exist.
        /// </summary>
        public static string ResolveModulePath(string ProjectDir, string FileName)
        {
            // The exact filename takes priority.
            string direct = ProjectDir + FileName;
            if (File.Exists(direct)) return direct;
            try
            {
                // Scan the project folder once per project for shortcuts
                // (case-insensitive map of <target file name> -> full target path)
                // and use the shortcut whose target has the requested file name.
                if (!Directory.Exists(ProjectDir)) return direct;
                if (LinkTargetCacheProjectPath != ProjectDir)
                {
                    LinkTargetCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    LinkTargetCacheProjectPath = ProjectDir;
                    foreach (string lnkPath in Directory.GetFiles(ProjectDir, "*.lnk"))
                    {
                        string target = ResolveShortcutTarget(lnkPath);
                        if (target != null)
                            LinkTargetCache[Path.GetFileName(target)] = target;
                    }
                }
                string resolved;
                if (LinkTargetCache.TryGetValue(FileName, out resolved))
                    return resolved;
            }
            catch { }
            return direct;
        }

        /// <summary>
        /// Loads an included module as assembler text, chosen by extension. .txt, .bin, .raw, .scr,
        /// .binc and .scrc are read as bytes and turned into defb lines, .asm is read as text, and
        /// .slb is extracted from the library archive. Extensions are compared case-sensitively, so
        /// ".ASM" counts as unknown. Returns null on failure. The binary and unknown-type cases
        /// also add an error and stop the compiler; a missing .asm or .slb returns null without a
        /// message.
        /// </summary>
        public static string LoadModule(string Module, int ZJakeRadkyVolano, string ZJakehoModuluVolano)
        {
            string path = ParsePath(Module);
            if (Module.Length < 4)
            {
                AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Filename error 0x068");
                StopCompiler = true;
                return null;
            }
            // EditedModule is compared with the lower-cased name, so it must be stored in lower
            // case.
            if (EditedModule == Module.ToLower())
            {
                return EditedCode;
            }

            if (Module.Right(4) == ".txt" || Module.Right(4) == ".bin" || Module.Right(4) == ".raw" || Module.Right(4) == ".scr"
                || Module.Right(5) == ".binc" || Module.Right(5) == ".scrc")    //načti jako binární data
            {
                byte[] bd;
                try
                {
                    if (path == "")
                        bd = File.ReadAllBytes(ResolveModulePath(ProjectPath, Module)); //oveř relativní cestu
                    else
                        bd = File.ReadAllBytes(path); //načti načti pln'ou cestu do adresáře projektu
                }
                catch (Exception e)
                {
                    AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Import file error (" + e.Message + ")");
                    StopCompiler = true;
                    return null;
                }
                return Bin2Text(bd);
            }

            if (Module.Substring(Module.Length - 4) == ".asm")      //načti jako text (. je první znak)
            {
                try
                {
                    string ss;
                    if (path == "")
                        ss = ResolveModulePath(ProjectPath, Module);
                    else
                        ss = path;
                    if (File.Exists(ss))
                        ss = File.ReadAllText(ss);
                    else return null;
                    // Repeats until no pair is left, collapsing any run of tabs to one: five tabs
                    // become three, then two, then one.
                    do
                    {
                        ss = ss.Replace("\t\t", "\t");
                    } while (ss.IndexOf("\t\t") >= 0);
                    ss = ss.Replace("\t ", "\t");
                    ss = ss.Replace("\r", "");
                    return ss;
                }
                catch
                {
                    return null;
                }
            }
            if (Module.Substring(Module.Length - 4) == ".slb")      //načti jako text (. je první znak)
            {
                try
                {
                    MeldaRex.NorvinoCompressor lzc = new MeldaRex.NorvinoCompressor();
                    // The archive is read from the application folder on every call, and the
                    // module is extracted by its name.
                    lzc.ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\zxlib\data.lnx");
                    byte[] F = lzc.ExtractFile(Module);
                    string ss = System.Text.Encoding.Default.GetString(F);
                    // Double spaces become tabs before the tab runs are collapsed, so library text
                    // indented with spaces tokenises like tabbed source.
                    ss = ss.Replace("  ", "\t");
                   do
                    {
                        ss = ss.Replace("\t\t", "\t");
                    } while (ss.IndexOf("\t\t") >= 0);
                   ss = ss.Replace("\t ", "\t");
                    ss = ss.Replace("\r", "");
                    return ss;
                }
                catch
                {
                    return null;
                }
            }
            AddError(ZJakeRadkyVolano, ZJakehoModuluVolano, "Import error (unknown module type)");
            StopCompiler = true;
            return null;
        }

        /// <summary>
        /// Produces defb lines of 16 decimal values each, every line starting with a tab, defb and
        /// a tab. Bytes 1, 2, 3 give "\tdefb\t1, 2, 3\n". An empty array gives "", and a pending
        /// StopCompiler returns null.
        /// </summary>
        public static string Bin2Text(byte[] Data)
        {
            string ret = "";
            for (int i = 0; i < Data.Length; i++)
            {
                if ((i & 15) == 0)
                {
                    ret += "\tdefb\t";
                }
                ret += Data[i].ToString();
                if (i == Data.Length - 1)
                    return ret + "\n";
                if ((i & 15) == 15)
                {
                    ret += "\n";
                }
                else
                {
                    ret += ", ";
                }
                if (LnxCompiler.StopCompiler)
                    return null;
            }
            return ret;
        }

        public static void AddWarning(int Line, string Module, string Description, int Priority)
        {
            // Messages are dropped when no list exists. Only the first message for each line of a
            // module is kept, so a later error on a line that already has a warning is not shown.
            if (Chyby == null) return;
            for (int i = 0; i < Chyby.Length; i++)
            {
                if (Chyby[i].Line == Line && Chyby[i].Module == Module)
                    return;
            }
            //Trošku manuální práce s poli
            ErrorDef[] errors = new ErrorDef[Chyby.Length + 1];
            Chyby.CopyTo(errors, 0);
            errors[Chyby.Length] = new ErrorDef();
            errors[Chyby.Length].Line = Line;
            errors[Chyby.Length].Module = Module;
            errors[Chyby.Length].Description = Description;
            errors[Chyby.Length].Priority = Priority;
            Chyby = errors;
            BezWarningu = false;
        }

        /// <summary>
        /// An error is a message of priority 0. Pass_E_SomeErrors is set even when AddWarning drops
        /// the text because the line already has a message.
        /// </summary>
        public static void AddError(int Line, string Module, string Description)
        {
            AddWarning(Line, Module, Description, 0);
            Pass_error |= Pass_E_SomeErrors;
        }

        /// <summary>
        /// Stops a compile that is still running. Then, unless the emulator starts with a reset, it
        /// asks the CPU to pause and waits up to eight 250 ms polls (2 s); if the CPU has not
        /// paused by then, the request is withdrawn and compiling starts anyway. The passes run in
        /// CompilerThr on a new thread.
        /// </summary>
        public static void CompilerStart()
        {
            AssemblerEditor.RefreshTimeZa = 0; //spustime prekladani hned bez čekánu
            if (Progress)			//pokud není ještě dokončen předešlý překlad, zkus jej ukončit...
                CompilerStop();

            ErrorsListReady = false;

            if (!Z80.StartWithReset)
            {
                //pozastav CPU
                Z80.CPU_pause = true;
                int x = 8;
                while (!Z80.CPU_is_paused && x > 0)
                {
                    Thread.Sleep(250);
                    x--;
                }
                if (x == 0)
                    Z80.CPU_pause = false;

            }

            Thread thr = new Thread(CompilerThr);
            thr.Start();
        }


        /// <summary>
        /// Sets StopCompiler and polls Progress every 250 ms. x runs from 20 down to -1, so the
        /// wait lasts at most 21 polls (about 5.25 s). Returns true when no compile is running
        /// afterwards, false when one is still busy.
        /// </summary>
        public static bool CompilerStop()
        {
			int x;
			if (Progress) //Pokud není ještě dokončen předešlý překlad, zkus jej ukončit...
			{
				StopCompiler = true;
				x = 20;
                while (Progress) 
                {
                    Thread.Sleep(250); x--; if (x < 0)break;
                }
			}
			
			if (Progress) //nepodařilo se překlad zastavit, takže žádám o restart programu
				return false;
			else 
                return true;
        }

        /// <summary>
        /// Returns the operand text recorded for the byte at a CPU address under the current
        /// paging, or "" when none is recorded. DivIDE RAM is used for 0x2000-0x3FFF when bit 7 of
        /// its control register is set, with the bank masked by the mapping size. Element memory
        /// goes through Element.GetAbsAdr. Otherwise the 16K segment is mapped through Z80.RamMap
        /// into RAMinfo.
        /// </summary>
        public static string LabelUsedIn(int adr)
        {
            if (DivIDE.Enable && adr >= 0x2000 && adr < 0x4000 && (DivIDE.ControlRegister & 128) == 128)
            {
                int Bank;
                switch (DivIDE.MemoryMapping)
                {
                    default: //plné Mapovani
                        Bank = DivIDE.ControlRegister & 63;
                        break;
                    case DivIDE.KB128: //Ninja Mapovani
                        Bank = DivIDE.ControlRegister & 15;
                        break;
                    case DivIDE.KB32: //Jednoducha Romka
                        Bank = DivIDE.ControlRegister & 3;
                        break;
                }
                if (Divide_RAMinfo == null || Divide_RAMinfo[Bank, adr - 0x2000].type == 255)
                    return "";
                return Divide_RAMinfo[Bank, adr - 0x2000].InstrUseLabel;
            }
            if (ULA.SelectedModel == ULA.ModelElement)
            {
                bool isErom;
                // If GetAbsAdr gives no address or the matching table is missing, the lookup
                // continues with main RAM below.
                int AbsAdr = Element.GetAbsAdr(adr, out isErom);
                if (AbsAdr >= 0)
                {
                    if (isErom)
                    {
                        if (ELEM_ROMinfo != null && AbsAdr < ELEM_ROMinfo.Count())
                            return ELEM_ROMinfo[AbsAdr].InstrUseLabel;
                    }
                    else
                    {
                        if (ELEM_RAMinfo != null && AbsAdr < ELEM_RAMinfo.Count())
                            return ELEM_RAMinfo[AbsAdr].InstrUseLabel;
                    }
                }
            }
            // Example: 0xC123 gives offset 0x0123 in segment 3, whose page comes from
            // Z80.RamMap[3].
            int RAMadr = adr & 16383;
            int RamSegment = adr >> 14;
            switch (RamSegment)
            {
				case 0:
					RamSegment = Z80.RamMap[0];
					break;
				case 1:
					RamSegment = Z80.RamMap[1];
					break;
				case 2:
					RamSegment = Z80.RamMap[2];
					break;
				case 3:
					RamSegment = Z80.RamMap[3];
					break;
			}
            
			// Type 0 marks an unwritten cell in RAMinfo, and pages at or beyond ULA.RAMpagesTotal
			// are out of range.
			if (RAMinfo != null && ULA.RAMpagesTotal > RamSegment &&  RAMinfo[RAMadr, RamSegment].type != 0)
                return RAMinfo[RAMadr, RamSegment].InstrUseLabel;
			return "";

        }

        /// <summary>
        /// Appends a named region marker by copying the array one element longer, and tells the
        /// editor to refresh its region list.
        /// </summary>
        public static void AddRegion(string Module, int Line, string Name)
        {
            ErrorDef[] regions = new ErrorDef[RegionAsm.Length + 1];
            RegionAsm.CopyTo(regions, 0);
            regions[RegionAsm.Length] = new ErrorDef();
            regions[RegionAsm.Length].Module = Module;
            regions[RegionAsm.Length].Description = Name;
            regions[RegionAsm.Length].Line = Line;
            RegionAsm = regions;
            AssemblerEditor.RegionRefresh = true;
        }

        /// <summary>
        /// Allocates fresh byte-info tables before a pass. The DivIDE table size follows the
        /// mapping: 4, 16 or 64 pages of 8K. MB03 and Element tables are only dropped and their
        /// old-size markers set to -1, so AsmWriteByte reallocates them once the TopMemUse value
        /// differs from -1.
        /// </summary>
        public static void RamInfo_Clear()
        {
            RAMinfo = new RamInfoDef[0x4000, ULA.RAMpagesTotal];
            if (DivIDE.Enable)
            {
                switch (DivIDE.MemoryMapping)
                {
                    case DivIDE.KB32:
                        Divide_RAMinfo = new RamInfoDef[0x4, 0x2000];
                        break;
                    case DivIDE.KB128:
                        Divide_RAMinfo = new RamInfoDef[0x10, 0x2000];
                        break;
                    case DivIDE.KB512:
                        Divide_RAMinfo = new RamInfoDef[0x40, 0x2000];
                        break;
                }
            }
            if (MB03.Enable)
            {
                MB03_RAMinfo = null;
                MB03_TopMemUse_OldVal = -1;
            }
            if (ULA.SelectedModel == ULA.ModelElement)
            {
                ELEM_RAMinfo = null;
                ELEM_ROMinfo = null;
                ELEM_TopMemUse_OldVal = -1;
            }
        }


        /// <summary>
        /// Drops all byte-info tables; LabelUsedIn and TypePeekRamInfo then find nothing recorded.
        /// </summary>
        public static void RamInfo_Disable()
        {
            RAMinfo = null;
            if (DivIDE.Enable)
                Divide_RAMinfo = null;
            if (MB03.Enable)
                MB03_RAMinfo = null;
            if (ULA.SelectedModel == ULA.ModelElement)
            {
                ELEM_RAMinfo = null;
                ELEM_ROMinfo = null;
            }
        }
        /// <summary>
        /// Runs a whole compile on its own thread. After resetting state it runs pass 1 from
        /// main.asm, then repeats PassN while labels keep becoming used. If a relative jump was out
        /// of range, it repeats PassN, rewriting jr to jp when allowed, until no repeat is needed.
        /// With Build it then runs a pass that writes the bytes. A stop or fatal result goes
        /// through Compiler_Cancel. On success it reports timing and may start the program, and at
        /// the end it rebuilds AutoLabels.
        /// </summary>
        static void CompilerThr()
        {
            if (Progress) return;

            StopCompiler = false;
            ExtMemRun = null;
            for (int i = 0; i < 10; i++)
            {
                ExportASM_path[i] = "";
                ExportASM_text[i] = "";
            }
            ULA.HGFX_Reset();

            ResetLabelsIndex();

            CompileTime = new Stopwatch();
            CompileTime.Start();
            debug_step = 0;
            Z80.WatchData_Clear();
            ProtectOverlaps = true;
            BigIncbin = false;
            ELEM_EROMuse = false;
            ElementaRampage = false;
            AsmWriteEROM = -1;
            ProgramCompiledOK = false;
            Z80.ROM_Read_Only = true;
            BezWarningu = true;
            AsmRamPage = 0; AsmRomPage = 0;
            AsmForModel = ULA.SelectedModel;
            WriteCode = false;
            Progress = true;
            InfoText_1 = "Pass 1 (Preparing)";
            CelkemLines = 0;
            AssembledBytes = 0;
            ORG = -1;
            MinAdrWrite = -1; MaxAdrWrite = -1;
            UseRamPage = false;
            MB03_TopMemUse = MB03_TopMemUse_OldVal = -1;
            ResetLabelsIndex();
            Makra = new List<MakroDef>();
            MakroEditovany = -1;
            MakroLabel = 1;
            RegionAsm = new ErrorDef[0];
            AssemblerEditor.RegionRefresh = true;
            Z80.DeleteCompilersBreakpoint();
            AsmCode = new CodeLineDef[0];
            // RunInBasic 1 sends a key sequence to the emulated keyboard and lets the CPU run
            // until the sequence is consumed or the CPU pauses, before assembling starts.
            if (RunInBasic == 1)
            {
                XNA.RemoteKeyboard = "TqxL";//[ENTER]LOAD" ""[ENTER]";
                Z80.CPU_pause = false;
                Thread.Sleep(250);
                while (XNA.RemoteKeyboard != "" && !Z80.CPU_is_paused) Thread.Sleep(250);
            }
            Chyby = new ErrorDef[0];
            IfUsedSet = true;
            AutoPass1 P1 = new AutoPass1();
            Pass_error = 0;
            // Pass 1 starts from the module main.asm; a false result cancels the compile.
            MasterLabel = "";
            //Pass 1
            if (P1.Pass1("main.asm", "", -1) == false)	//první průchod nás mínus jednou..
            {
                Compiler_Cancel();
                return;
            }
            // A stop request raised during pass 1 also cancels, even when Pass1 returned true.
            if (StopCompiler)
            {
                Compiler_Cancel();
                return;
            }

            debugerRead = false;
            debugerPOS = 0;
            InfoText_1 = "Pass 2 (Dependencies)";
            PassNo = 2;
            AssembledBytes = 0;
            IfUsedIgnore = true;

            JrJp_lines = new List<ErrorDef>();
            int result;
            // Dependency passes. Every iteration starts with zero offset, no entry address,
            // cleared RAM info, no compiler breakpoints and WriteCode off. A pass that marks new
            // lines as used sets IfUsedChange, and the loop runs again until no more lines are
            // marked.
            do
            {
                PUT_offset = 0;
                BigIncbin = false;
                ENT = -1;
                RamInfo_Clear();

                WriteCode = false;
                Z80.DeleteCompilersBreakpoint();

                IfUsedChange = false;

                result = PassN();
                InfoText_2 = "";

                // A stop request or an undefined label ends the compile after any dependency pass.
                if ((result & (Pass_E_Stop | Pass_E_LabelNotDefined)) != 0)
                {
                    Compiler_Cancel();
                    return;
                }
            } while (IfUsedChange);

            if (StopCompiler)
            {
                Compiler_Cancel();
                Progress = false;
                return;
            }


            IfUsedIgnore = true;
            debugerRead = true;
            debugerPOS = 0;
            PassNo = 3;
            InfoText_1 = "Pass 3";

            // Messages from the dependency passes are discarded; only what the later passes report
            // is shown.
            Chyby = new ErrorDef[0];

            WriteCode = false;

            bool IsFinalPass = false;
            // Runs only when the last dependency pass found an out-of-range relative jump;
            // otherwise the dependency result carries on.
            if ((result & Pass_E_JRJP_OutOfRange) == Pass_E_JRJP_OutOfRange)
            {
                do
                {
                    JrJp_lines = new List<ErrorDef>();
                    AssembledBytes = 0;
                    BigIncbin = false;
                    PUT_offset = 0;
                    ENT = -1;
                    RamInfo_Clear();
                    Z80.DeleteCompilersBreakpoint();

                    result = PassN();
                    InfoText_2 = "";

                    if (StopCompiler)
                    {
                        Compiler_Cancel();
                        Progress = false;
                        return;
                    }
                    // Pass_E_RepeatNeed in the result, which DecodeNN_temp raises for a label
                    // still without a value, forces another iteration.
                    IsFinalPass = (result & Pass_E_RepeatNeed) == Pass_E_RepeatNeed ? false : true;
                    if ((result & Pass_E_JRJP_OutOfRange) == Pass_E_JRJP_OutOfRange)
                    {
                        foreach (ErrorDef item in LnxCompiler.JrJp_lines)
                        {
                            if (LnxCompiler.AutoJrJpReplace)
                            {
                                // item.Priority holds the source line index, not a priority. The
                                // first "jr", in any case, in that line's text is replaced by "jp".
                                int idx = LnxCompiler.AsmCode[item.Priority].Text.IndexOf("jr", StringComparison.OrdinalIgnoreCase);
                                // Example: "  jr nz,loop" has "jr" at index 2 and becomes "  jp
                                // nz,loop"; the next pass assembles it as an absolute jump.
                                string tmp = LnxCompiler.AsmCode[item.Priority].Text.Left(idx) + "jp";
                                LnxCompiler.AsmCode[item.Priority].Text = tmp + LnxCompiler.AsmCode[item.Priority].Text.Substring(idx + 2);
                                LnxCompiler.AddWarning(item.Line, item.Module, "relative jump - out of range. Used JP.", 2);
                            }
                            else
                            {
                                // Without automatic replacement, the first out-of-range jump is
                                // reported as an error and the compile ends.
                                LnxCompiler.AddWarning(item.Line, item.Module, "relative jump - out of range.", 0);
                                Compiler_Cancel();
                                Progress = false;
                                return;
                            }
                        }
                        IsFinalPass = false;
                    }
                }
                while (!IsFinalPass);
            }
            // The write pass runs with WriteCode on and fresh RAM info in each iteration. Jumps
            // were already fixed in pass 3, so an out-of-range jump here cancels the compile;
            // without one, the loop ends after a single pass.
            if (Build)
            {
                RamInfo_Disable();
                //Pass Write code to intermediate buffer
                WriteCode = true;
                InfoText_1 = "Write code";
                do
                {
                        JrJp_lines = new List<ErrorDef>();
                        AssembledBytes = 0;
                        PUT_offset = 0;
                        BigIncbin = false;
                        ENT = -1;
                        RamInfo_Clear();
                        Z80.DeleteCompilersBreakpoint();

                        result = PassN();
                        InfoText_2 = "";
                        if (StopCompiler)
                        {
                            Compiler_Cancel();
                            Progress = false;
                            return;
                        }
                        if ((result & Pass_E_JRJP_OutOfRange) == Pass_E_JRJP_OutOfRange)
                        {
                            foreach (ErrorDef item in LnxCompiler.JrJp_lines)
                            {
                                LnxCompiler.AddWarning(item.Line, item.Module, "relative jump - out of range.", 0);
                                Compiler_Cancel();
                                Progress = false;
                                return;
                            }
                            IsFinalPass = false;
                        }
               }
               while (JrJp_lines.Count > 0);
               Build = false;
            }
            // Only a zero result from the last PassN counts as success.
            if (result == 0)
            {
                #region Return start
                CompileTime.Stop();
                AddWarning(-1, "", "No errors", 1);

                if (ZXspectrumForm.Debug_Window != null)
                    ZXspectrumForm.Debug_Window.RefreshSCR();


                ProgramCompiledOK = true;

                float RealTime = CompileTime.ElapsedMilliseconds;
                RealTime = RealTime / 1000;
                // WriteCode is still true only after a write pass, so the byte count appears only
                // for builds.
                if (WriteCode)
                {
                    InfoText_1 = "OK.     Code length: " + AssembledBytes.ToString() + " Bytes      " + CelkemLines.ToString() + " Lines      " + RealTime.ToString() + " sec.";
                    TotalCompileTime = RealTime;
                }
                else
                    InfoText_1 = CelkemLines.ToString() + " Lines, " + RealTime.ToString() + " sec.";

                if (RunInBasic == 1)
                {
                    RunInBasic = 0;
                    // ENT is masked to 16 bits and typed as a decimal number followed by one more
                    // key character.
                    int addr = ENT; addr &= 65535;
                    XNA.RemoteKeyboard = addr.ToString() + "e";
                    Z80.FollowPC_Change_ASME = true;
                    Z80.CPU_pause = false;
                }

                // RunInBasic 2 starts the code directly: PC is set to ENT. On the Element model
                // with an ExtMemRun description, its pages are first mapped through Element ports,
                // and HL then receives ExtMemRun.GID.
                if (RunInBasic == 2)
                {
                    #region Run Mem
                    int id = ENT;
                    id &= 0xFFFF;
                    Z80.PC = (ushort)id;
                    Z80.FollowPC_Change_ASME = true;
                    Z80.FollowPC_Change_DBG = true;
                    if (ULA.SelectedModel == ULA.ModelElement && ExtMemRun != null && ExtMemRun.Zone != -1)
                    {
                        // Works on a clone, so the stored ExtMemRun keeps its start values for the
                        // HL load below.
                        ExtMem_def EXT = ExtMemRun.Clone();
                        Element.WritePort(124, 59, 16);
                        Element.WritePort(125, 59, 2);
                        // Each step maps page RPG into the current zone and area, then moves to
                        // the next page and alternates areas 0 and 1, advancing the zone after
                        // area 1. It stops when Len runs out or zone 4 is reached. Zone 2, area 1,
                        // Len 3, RPG 10 maps (2,1,10), (3,0,11), (3,1,12).
                        while (EXT.Len > 0 && EXT.Zone < 4)
                        {
                            Element.WritePort(0, 115, EXT.Zone);
                            Element.WritePort(0, 83, 0x23);
                            if ((EXT.Area & 1) == 0)
                            {
                                Element.WritePort(0, 7, EXT.RPG & 0xFF); //2
                                Element.WritePort(0, 39, (EXT.RPG >> 8) & 0xFF); //2
                            }
                            else
                            {
                                Element.WritePort(0, 71, EXT.RPG & 0xFF); //2
                                Element.WritePort(0, 103, (EXT.RPG >> 8) & 0xFF); //2
                            }
                            EXT.Len--; EXT.RPG++; EXT.Area++;
                            if (EXT.Area > 1)
                            {
                                EXT.Area = 0;
                                EXT.Zone++;
                            }
                        }
                        Z80.HL(ExtMemRun.GID);
                    }
                    if (!Z80.BPcheck())
                        Z80.CPU_pause = false;
                    Z80.Tstates = 0;
                    RunInBasic = 0;
                    #endregion
                }
            }
            else
            {
                InfoText_1 = "Error: 0x7622";
                ProgramCompiledOK = false;
                Z80.DeleteCompilersBreakpoint();
            }
            #endregion
            ProgressBar = 0;
            Progress = false;
            ErrorsListReady = true;
            // Counts the names for AutoLabels: every label except non-priority labels from .slb
            // modules. Three labels, one of them non-priority from lib.slb, give two entries; the
            // second loop fills them in the same order.
            int PocetLabelsProSeznam = 0;
            for (int i = 0; i < Labels.Length; i++)
            {
                PocetLabelsProSeznam++;
                if (!Labels[i].PriorityH && Labels[i].DefinedInModule.Right(4).ToLower() == ".slb")
                    PocetLabelsProSeznam--;
            }
            int PocetLabelsProSeznam2 = 0;
            AutoLabels = new string[PocetLabelsProSeznam];
            for (int i = 0; i < Labels.Length; i++)
            {
                if (Labels[i].DefinedInModule.Right(4).ToLower() == ".slb")
                {
                    if (Labels[i].PriorityH)
                    {
                        AutoLabels[PocetLabelsProSeznam2] = Labels[i].Name;
                        PocetLabelsProSeznam2++;
                    }
                }
                else
                {
                    AutoLabels[PocetLabelsProSeznam2] = Labels[i].Name;
                    PocetLabelsProSeznam2++;
                }
            }
        }
        /// <summary>
        /// Surrounds commas, equals signs and parentheses with spaces, then splits on spaces and
        /// tabs, dropping empty entries. "ld a,(ix+5)" gives ld, a, ",", "(", "ix+5", ")". Spaces
        /// inside an expression also split it, so "ix + 5" becomes three tokens.
        /// </summary>
        public static string[] Tokenize(string Line)
        {
            Line = Line.Replace(",", " , ");
            Line = Line.Replace("=", " = ");
            Line = Line.Replace("(", " ( ");
            Line = Line.Replace(")", " ) ");
            return Line.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Ends a compile without a result. It clears watch data and status, drops ENT and the
        /// build request, and marks the message list ready while keeping its messages.
        /// </summary>
        static void Compiler_Cancel()
        {
            Z80.WatchData_Clear();
            Progress = false;
            ErrorsListReady = true;
            ProgressBar = 0;
            InfoText_1 = "";
            ENT = -1;
            Build = false;
        }
        /// <summary>
        /// Does the same as Compiler_Cancel and also empties the message list.
        /// </summary>
        public static void ClearCompilerInfo()
        {
            Chyby = new ErrorDef[0];
            Z80.WatchData_Clear();
            Progress = false;
            ErrorsListReady = true;
            ProgressBar = 0;
            InfoText_1 = "";
            ENT = -1;
            Build = false;
        }
        /// <summary>
        /// Skips empty lines. Otherwise it appends by copying the whole array one element longer,
        /// so each call costs time in proportion to the lines already held.
        /// </summary>
        public static void AddAsmLine(CodeLineDef AsmLine)
        {
            if (AsmLine.Text == "")
                return;
            //Trošku manuální práce s polích
            CodeLineDef[] code = new CodeLineDef[AsmCode.Length + 1];
            AsmCode.CopyTo(code, 0);
            code[AsmCode.Length] = AsmLine;
            AsmCode = code;
        }
        /// <summary>
        /// Writes the assembled memory into the project's Output folder. Existing .bin files and
        /// ENT.txt are deleted first. Then it writes one file per used RAM page (128K and Element
        /// timing) or one 48K range, plus MB03 and Element pages when present, and finally ENT.txt.
        /// File names carry the start offset and length, e.g. "ZX128 PG0 (256, 1024).bin". Any
        /// exception is swallowed, keeping whatever was written up to that point.
        /// </summary>
        public static void AutoExport2Bin()
        {
            try
            {
                if (Directory.Exists(LnxCompiler.ProjectPath + @"Output"))
                {
                    DirectoryInfo di = new DirectoryInfo(LnxCompiler.ProjectPath + @"Output");
                    FileInfo[] rgFiles = di.GetFiles();
                    foreach (FileInfo fi in rgFiles)
                    {
                        if (fi.Name.Length > 3 && fi.Name.Right(4).ToLower() == ".bin")
                            File.Delete(fi.FullName);
                    }
                    if (File.Exists(LnxCompiler.ProjectPath + @"Output\ENT.txt"))
                        File.Delete(LnxCompiler.ProjectPath + @"Output\ENT.txt");
                }
                else
                {
                    Directory.CreateDirectory(LnxCompiler.ProjectPath + @"Output");
                }

                switch (ULA.TimingMachine)
                {
                    case ULA.ModelSpectrum128:
                    case ULA.ModelElement:
                        for (int i = 0; i < 8; i++)
                        {
                            byte[] bd = OutputRamPage(i, out int first);

                            if (bd != null)
                            {
                                File.WriteAllBytes(LnxCompiler.ProjectPath + @"Output\ZX128 PG" + i.ToString() + " (" + first + ", " + bd.Length + ")" + ".bin", bd);
                            }
                        }
                        break;

                    default:
                        {
                            // The 48K dump reads current memory through Z80.peekB_Fast from
                            // MinAdrWrite to MaxAdrWrite inclusive, so writes at 0x8000 and 0x80FF
                            // give a 256-byte file.
                            byte[] bd96 = new byte[(MaxAdrWrite - MinAdrWrite) + 1];
                            int AdrFrom = MinAdrWrite;
                            int i = 0;
                            while (AdrFrom <= MaxAdrWrite)
                            {
                                bd96[i++] = Z80.peekB_Fast(AdrFrom++);
                            }
                            File.WriteAllBytes(LnxCompiler.ProjectPath + @"Output\ZX48" + " (" + MinAdrWrite + ", " + bd96.Length + ")" + ".bin", bd96);
                            break;
                        }
                }
                if (MB03.Enable)
                {
                    for (int mb03pg = 0; mb03pg < MB03.SRAM.Length / 0x2000; mb03pg++)
                    {
                        byte[] bd = OutputRamPageMB03(mb03pg, out int mb03first);

                        if (bd != null)
                        {
                            File.WriteAllBytes(LnxCompiler.ProjectPath + @"Output\MB03 PG" + mb03pg.ToString("0000") + " (" + mb03first + ", " + bd.Length + ")" + ".bin", bd);
                        }
                    }
                }
                if (ULA.SelectedModel == ULA.ModelElement)
                {
                    for (int eRampg = 0; eRampg < Element.eSRAM.Length / 0x2000; eRampg++)
                    {
                        byte[] bd = OutputRamPageELEM(eRampg, out int Eepromfirst);

                        if (bd != null)
							File.WriteAllBytes(LnxCompiler.ProjectPath + @"Output\ELEM PG" + eRampg.ToString("000") + " (" + Eepromfirst + ", " + bd.Length + ")" + ".bin", bd);
                    }
                }
                //Na konec přidáme ENT code aby bylo možno aplikaci spustit. Soubor ENT.txt obsahuje čistý _text_ s číslem ENT
                string ENTtext = ((ushort)(ENT)).ToString();
                // ENT is written as an unsigned 16-bit value, so -1 appears as 65535.
                File.WriteAllText(LnxCompiler.ProjectPath + @"Output\ENT.txt", ENTtext);
            }
            catch { }
        }
        /// <summary>
        /// Returns the bytes of one 16K page from the first to the last cell with a recorded
        /// module, which only the write pass sets; First receives the start offset. Cells in
        /// between are copied even if unwritten. Writes at 0x100 and 0x1FF give First 0x100 and 256
        /// bytes. Returns null when RAMinfo is null or the page has nothing recorded.
        /// </summary>
        static byte[] OutputRamPage(int RamP, out int First)
        {
            First = 0;
            if (RAMinfo == null) return null;
            while (First < 0x4000 && RAMinfo[First, RamP].Module == null)
                First++;
            if (First >= 0x4000)
                return null;
            int Last = 0x3FFF;
            while (RAMinfo[Last, RamP].Module == null)
                Last--;
            Last = (Last - First) + 1;
            byte[] bd = new byte[Last];
            for (int i = 0; i < Last; i++)
            {
                bd[i] = Z80.RAM[i + First, RamP];
            }
            return bd;
        }
        /// <summary>
        /// Same span extraction for one 8K MB03 page at page * 0x2000 in SRAM. First stays -1, and
        /// null is returned, when there is no info table at all.
        /// </summary>
        static byte[] OutputRamPageMB03(int RamP, out int First)
        {
            First = -1;
            if (MB03_RAMinfo == null) return null;

            int Last;
            int ADR = RamP * 0x2000;
            First = 0;
            while (First < 0x2000)
            {
                if (First + ADR < MB03_RAMinfo.Length && MB03_RAMinfo[First + ADR].Module != null)
                    break;
                First++;
            }
            if (First == 0x2000) return null;
            Last = 0x1FFF;
            while (Last >= 0)
            {
                if (MB03_RAMinfo[Last + ADR].Module != null)
                    break;
                Last--;
            }
            Last = (Last - First) + 1;
            byte[] bd = new byte[Last];
            for (int i = 0; i < Last; i++)
            {
                bd[i] = MB03.SRAM[i + ADR + First];
            }
            return bd;
        }
        /// <summary>
        /// Same as the MB03 version, for one 8K Element RAM page in Element.eSRAM.
        /// </summary>
        static byte[] OutputRamPageELEM(int RamP, out int First)
        {
            First = -1;
            if (ELEM_RAMinfo == null) return null;

            int Last;
            int ADR = RamP * 0x2000;
            First = 0;
            while (First < 0x2000)
            {
                if (First + ADR < ELEM_RAMinfo.Length && ELEM_RAMinfo[First + ADR].Module != null)
                    break;
                First++;
            }
            if (First == 0x2000) return null;
            Last = 0x1FFF;
            while (Last >= 0)
            {
                if (ELEM_RAMinfo[Last + ADR].Module != null)
                    break;
                Last--;
            }
            Last = (Last - First) + 1;
            byte[] bd = new byte[Last];
            for (int i = 0; i < Last; i++)
            {
                bd[i] = Element.eSRAM[i + ADR + First];
            }
            return bd;
        }

        /// <summary>
        /// Cuts the line at the first ';' outside double quotes, then trims trailing spaces and
        /// tabs: ld a,";" ; x gives ld a,";". Unlike GetRealPoznamkaPos, it does not treat // as a
        /// comment.
        /// </summary>
        private static string LineDecoment(string Text)
        {
            bool instr = false;
            for (int i = 0; i < Text.Length; i++)
            {
                if (Text.Substring(i, 1) == "\"")
                    instr = !instr;
                if (!instr && Text.Substring(i, 1) == ";")
                {
                    Text = Text.Substring(0, i);
                    break;
                }
            }
            while (Text.Right(1) == " " || Text.Right(1) == "\t")
                Text = Text.Substring(0, Text.Length - 1);
            return Text;
        }
        #region ASM to HEX
        /// <summary>
        /// Finds the machine code for the pattern Vyraz and fills Strojak from the operand state
        /// left by identifikace_vyrazu: NN, IXIYnumber, IXIYminus and CoTo. The pattern is tried as
        /// given, then with "*" appended, then with (IX)/(IY) rewritten to (IX+d)/(IY+d) and a zero
        /// displacement. The opcode is the two hex digits at the start of the matched table line,
        /// and PrefiX from iFind selects the prefix bytes. Returns false when no pattern matches or
        /// a value is out of range; no bytes are written here.
        /// </summary>
        private static bool VyhledejStrojovyKod(string Vyraz, int ErrorLine,string ErrorModule, int LineInZdroj)
        {
            Strojak[0] = Strojak[1] = Strojak[2] = Strojak[3] = Strojak[4] = ERR_Ignoruj;
            if (!iFind(Vyraz) && !iFind(Vyraz + "*"))
            {
                Vyraz = Vyraz.Replace("(IX)", "(IX+d)");
                Vyraz = Vyraz.Replace("(IY)", "(IY+d)");
                if (!iFind(Vyraz))
                    return false;

                IXIYnumber = 0;

            }
            #region Instr
            // The table line starts after the last newline before the match, or at position 0 for
            // the first line. Its first two characters are the opcode in hex.
            int XP = InstructionTable.SeznamInstrukci[PrefiX].LastIndexOf("\n", Ppos);
            if (XP == -1)
                XP = 0;
            else XP++;
            string OpcodeHex = (InstructionTable.SeznamInstrukci[PrefiX].Substring(XP, 2));
            int Opcode = int.Parse(OpcodeHex, System.Globalization.NumberStyles.HexNumber);	//převede text z HEXA ascii na možná-kladné číslo
            // An undefined-label marker always stops the compile. ERR_BezHodnoty stops it only in
            // the write pass; in sizing passes it is replaced below by ORG.
            if (NN == ERR_NedefinovanyLabel)
            {
                AddError(ErrorLine, ErrorModule, "label \"" + LabelByUsed + "\" not defined");  //nedefinovný label
                StopCompiler = true;
            }
            if (NN == ERR_BezHodnoty && WriteCode)
            {
                AddError(ErrorLine, ErrorModule, "Error: Bad value (" + LabelByUsed + ")");
                StopCompiler = true;
            }
            if (NN != ERR_Ignoruj)
            {
                if (NN != ERR_BezHodnoty)
                {
                    // 16-bit values wrap negatives into 0..0xFFFF (-1 becomes 0xFFFF). 8-bit
                    // values accept -256..255 and wrap the same way (-1 becomes 0xFF).
                    if (IsWord)
                    {
                        if (NN > 0xFFFF) { AddError(ErrorLine, ErrorModule, "number out of range"); return false; } //neplatný rozsah
                        if (NN < -0x10000 && NN > -1000000) { AddError(ErrorLine, ErrorModule, "number out of range"); return false; } //neplatný rozsah
                        if (NN < 0) NN += 0x10000;
                    }
                    else
                    {
                        if (NN > 0xFF) { AddError(ErrorLine, ErrorModule, "number out of range"); return false; } //neplatný rozsah
                        if (NN < -0x100) { AddError(ErrorLine, ErrorModule, "number out of range"); return false; } //neplatný rozsah
                        if (NN < 0) NN += 0x100;

                    }
                }
                else
                {
                    // A missing value becomes ORG, so sizing passes still produce an instruction
                    // of the right length. For a relative jump this gives an offset of -2, which
                    // is in range.
                    if (IsRelative)
                    {
                        NN = ORG;
                    }
                    else
                    {
                        if (CoTo == IsNumber)
                            NN = ORG;
                    }
                }
            }
            #region Tabulka
            int JumpTarget;
            ErrorDef prejumpovani;
            int i;
            switch (PrefiX)
            {
                // Unprefixed form: the opcode, then the value low byte first. NN 0x1234 with
                // IsWord gives 0x34, 0x12.
                case 0:
                    Strojak[0] = Opcode;
                    if (IsRelative)         //relativní skok jR - znaménkový...
                    {

                        JumpTarget = NN;
                        // The offset is measured from the address after the two-byte jump. Target
                        // 0x8010 at ORG 0x8000 gives 14; target 0x7FF0 gives -18, stored as 256 -
                        // 18 = 238.
                        NN = NN - ORG - 2;
                        if ((NN > 127 || NN < -128))    //relativní skok jR - znaménkový...
                        {
                            // An out-of-range jr is recorded for pass 3 and laid out three bytes
                            // long, with the absolute target in the next two slots. Addresses then
                            // already match the jp that will replace it, and labels above ORG on
                            // the same RAM page shift by one. An out-of-range djnz is an error.
                            if (tokens[0].ToLower() == "jr")
                            {
                                prejumpovani = new ErrorDef();
                                prejumpovani.Priority = LineInZdroj - 1;
                                prejumpovani.Module = ErrorModule;
                                prejumpovani.Line = ErrorLine;
                                JrJp_lines.Add(prejumpovani);
                                Pass_error |= Pass_E_JRJP_OutOfRange;

                                IsWord = true;
                                for (i = 0; i < Labels.Count(); i++)
                                {
                                    if (Labels[i].Value > ORG && Labels[i].Value < 65535 && Labels[i].RamPage == AsmRamPage)
                                        Labels[i].Value++;
                                }
                            }
                            else
                            {
                                AddError(ErrorLine, ErrorModule, "Error: Relative jump out of range");  
                                StopCompiler = true;
                                return false;
                            }
                            Strojak[1] = JumpTarget & 255;
                            if (IsWord)
                                Strojak[2] = JumpTarget >> 8;
                            break;
                        }
                        else
                        {
                            if (NN < 0) NN = 256 - (-NN);
                            IsWord = false;
                        }
                    }
                    if (NN != ERR_Ignoruj)
                    {
                        Strojak[1] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                        if (IsWord)
                            Strojak[2] = NN >> 8;
                    }
                    break;
                // CB forms carry no operand: NN is set to ERR_BezHodnoty, and the instruction is
                // just CB and the opcode.
                case 1:
                    NN = ERR_BezHodnoty;
                    Strojak[0] = 0xCB;
                    Strojak[1] = Opcode;
                    break;
                case 2:
                    // With an index displacement the operand is one byte. A negative form accepts
                    // 1..128 and stores 256 - n, so ix-3 gives 253; a positive form accepts
                    // 0..127. Out-of-range values are errors only in the write pass. Strojak[3]
                    // then takes NN as the immediate value; when NN is ERR_Ignoruj, the slot keeps
                    // its unused marker.
                    if (IXIYnumber != -1) IsWord = false;
                    Strojak[0] = 0xDD;
                    Strojak[1] = Opcode;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 128 || IXIYnumber < 0)
                            {
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                            IXIYnumber = 256 - IXIYnumber;
                        }
                        else
                        {
                            if (!IsWord && IXIYnumber > 127 || IXIYnumber < 0)
                            {	//jedná se o toho 16 bitu (IY+d), nebo v EQU kde je auto načítání16bitu, přesto tato podmínka neni a proto nenačte ENTer 2456:
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty)
                            Strojak[3] = NN;
                    }
                    else
                    {
                        // Without a displacement, DD behaves like the plain case: the value's low
                        // byte, then its high byte when IsWord.
                        if (NN != ERR_Ignoruj)
                        {
                            Strojak[2] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                            if (IsWord)
                                Strojak[3] = NN >> 8;
                        }
                    }
                    break;

                // DD CB order puts the displacement before the opcode: DD, CB, d, opcode. NN is
                // cleared because these forms take no immediate.
                case 3:
                    if (IXIYnumber != -1) IsWord = false;
                    Strojak[0] = 0xDD;
                    Strojak[1] = 0xCB;
                    Strojak[3] = Opcode;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 128 || IXIYnumber < 0)
                            {
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                            IXIYnumber = 256 - IXIYnumber;
                        }
                        else
                        {
                            if (!IsWord && IXIYnumber > 127 || IXIYnumber < 0)
                            {	//jedná se o toho 16 bitu (IY+d), nebo v EQU kde je auto načítání16bitu, přesto tato podmínka neni a proto nenačte ENTer 2456:
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        NN = ERR_Ignoruj;
                    }
                    else
                    {
                        Strojak[2] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                // ED forms: the prefix, the opcode, then an optional value, low byte first.
                case 4:
                    Strojak[0] = 0xED;
                    Strojak[1] = Opcode;
                    if (NN != ERR_Ignoruj)
                    {
                        Strojak[2] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;

                // FD forms mirror the DD case for IY.
                case 5:
                    if (IXIYnumber != -1) IsWord = false;
                    Strojak[0] = 0xFD;
                    Strojak[1] = Opcode;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 128 || IXIYnumber < 0)
                            {
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                            IXIYnumber = 256 - IXIYnumber;
                        }
                        else
                        {
                            if (!IsWord && IXIYnumber > 127 || IXIYnumber < 0)
                            {	//jedná se o toho 16 bitu (IY+d), nebo v EQU kde je auto načítání16bitu, přesto tato podmínka neni a proto nenačte ENTer 2456:
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty)
                            Strojak[3] = NN;
                    }
                    else
                    {
                        if (NN != ERR_Ignoruj)
                        {
                            Strojak[2] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                            if (IsWord)
                                Strojak[3] = NN >> 8;
                        }
                    }
                    break;
                // FD CB forms mirror DD CB: FD, CB, d, opcode.
                case 6:
                    if (IXIYnumber != -1) IsWord = false;
                    Strojak[0] = 0xFD;
                    Strojak[1] = 0xCB;
                    Strojak[3] = Opcode;
                    if (IXIYnumber != -1)
                    {
                        if (IXIYminus && IXIYnumber != 0)
                        {
                            if (IXIYnumber > 128 || IXIYnumber < 0)
                            {
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                            IXIYnumber = 256 - IXIYnumber;
                        }
                        else
                        {
                            if (!IsWord && IXIYnumber > 127 || IXIYnumber < 0)
                            {	//jedná se o toho 16 bitu (IY+d), nebo v EQU kde je auto načítání16bitu, přesto tato podmínka neni a proto nenačte ENTer 2456:
                                if (WriteCode)
                                {
                                    AddError(ErrorLine, ErrorModule, "offset - out of range");
                                    return false;
                                }
                            }
                        }
                        Strojak[2] = IXIYnumber;
                        if (NN != ERR_BezHodnoty && IsWord) Strojak[3] = NN;
                    }
                    else
                    {
                        Strojak[2] = NN & 255;          //15-2-2016 musí být automaticky. 16 bitů na 8bitové instrukci
                        if (IsWord)
                            Strojak[3] = NN >> 8;
                    }
                    break;
                default:
                    AddError(ErrorLine, ErrorModule, "compiler nezná " + IsTrueInstr + ", prefix " + PrefiX.ToString());
                    break;
            }
            #endregion
            #endregion
            return true;
        }
        /// <summary>
        /// Searches the seven instruction tables (index = PrefiX) for a line whose text after a tab
        /// equals Vyraz exactly, up to "\r". The first stage tries the pattern as given, with
        /// IsWord true, resuming after each partial match so a longer entry sharing the same start
        /// is skipped. The second stage swaps nn for n (8-bit, IsWord false), and the third swaps
        /// it for PC+e (relative, IsRelative true); these two check only the first occurrence in
        /// each table. On success, PrefiX and Ppos identify the match.
        /// </summary>
        private static bool iFind(string Vyraz)
        {
            Ppos = -1;
            IsWord = true;
            IsRelative = false;
            PrefiX = 0;
            int Tabpos = 0, q;
            string Zkouska;
            while (PrefiX < 7)
            {
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + Vyraz, Tabpos);
                if (Ppos != -1)
                {
                    Ppos++;
                    Tabpos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    if (Tabpos == -1)
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Tabpos - Ppos);
                    if (Zkouska == Vyraz)
                        return true;
                }
                if ((Ppos == -1) || Tabpos >= InstructionTable.SeznamInstrukci[PrefiX].Length) { PrefiX++; Tabpos = 0; } //Pokud nejsou data ve specifické tabulce, přejdi do jiné
            }
            IsWord = false;
            string RelVyraz = Vyraz.Replace("nn", "PC+e");
            Vyraz = Vyraz.Replace("nn", "n");

            PrefiX = 0;
            while (PrefiX < 7)
            {
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + Vyraz);
                if (Ppos != -1)
                {
                    Ppos++;
                    Tabpos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    if (Tabpos == -1)
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Tabpos - Ppos);
                    if (Zkouska == Vyraz)
                        return true;
                }
                PrefiX++;
            }
            PrefiX = 0;

            while (PrefiX < 7)
            {
                Ppos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\t" + RelVyraz);
                if (Ppos != -1)
                {
                    Ppos++;
                    Tabpos = InstructionTable.SeznamInstrukci[PrefiX].IndexOf("\r", Ppos);
                    if (Tabpos == -1)
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos);
                    else
                        Zkouska = InstructionTable.SeznamInstrukci[PrefiX].Substring(Ppos, Tabpos - Ppos);
                    if (Zkouska == RelVyraz)
                    {
                        IsWord = true;
                        IsRelative = true;
                        return true;
                    }
                }
                PrefiX++;
            }
            return false;
        }
        #endregion


        /// <summary>
        /// Vrací pozici komentáře až se zohledněním tzn pokud je v poznámce definován
        /// například string, tak se tento string nebere v úvahu jako začátek komentáře...
        /// </summary>
        /// <param name="TXT">řádek k testování</param>
        /// <returns>vrací index komentáře, pokud ho nenalezne, vrací -1</returns>
        public static int GetRealPoznamkaPos(string TXT)
        {
            // Besides ';', a '//' outside quotes also starts a comment. For ld a,"//" // x, the
            // position of the second pair is returned.
            bool bIgnorString = false;
            int length = TXT.Length;
            for (int i = 0; i < length; i++)
            {
                char c = TXT[i];

                if (c == '"')
                {
                    bIgnorString = !bIgnorString;
                }

                if (!bIgnorString)
                {
                    if (c == ';')
                    {
                        return i;
                    }
                    if (c == '/')
                    {
                        if (i + 1 < length && TXT[i + 1] == '/')
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }
        #region hledej labely
        /// <summary>
        /// Updates an existing label's value, line, page and device. Returns false, changing
        /// nothing, when no label of that name exists; '!' in the name is ignored.
        /// </summary>
        public static bool NavestiDefineValue(string Navesti, int Value, int Device, int RamPage, int Line, string Module)
        {
            int index = NavestiVvyhledatIndexBezOhleduNaVykricnik(Navesti.Replace("!", "").ToLower());

            if (index == -1)
                return false;
            Labels[index].Value = Value;
            Labels[index].Line = Line;
            Labels[index].RamPage = RamPage;
            Labels[index].Device = Device;
            return true;
        }

        /// <summary>
        /// Reverse lookup: returns the first label in definition order with this value, on the
        /// given device or on any device when Device is -1, skipping EQU labels if asked. With no
        /// match it returns the number as text or "", depending on VratitHodnotuKdyzNeniJmeno.
        /// </summary>
        public static string NavestiVvyhledatJmeno(int Hodnota, bool VratitHodnotuKdyzNeniJmeno, bool Nevracet_EQU, int Device, int Rampage)
        {
            for (int i = 0; i < Labels.Length; i++)
            {
                if (Hodnota == Labels[i].Value)
                {
                    if (Device == -1 || Device == Labels[i].Device)
                    {
                        if (Nevracet_EQU && Labels[i].IsEQU)
                            continue;
                        else
                            return Labels[i].Name.Replace("!", "");
                    }
                }
            }
            if (VratitHodnotuKdyzNeniJmeno) return Hodnota.ToString();
            return "";
        }

        //Zobrazime chybu a zastavime compiler
        static void LabelNotDefined(int Line, string Module, string Label)
        {
            // Reports only in the write pass, as a priority 0 message, and stops the compile;
            // earlier passes ignore the missing label.
            if (WriteCode)
            {
                AddWarning(Line, Module, "Error: Bad value (" + Label + ")", 0);
                StopCompiler = true;
            }
        }

        /// <summary>
        /// Linear search by lower-case name; the first of several equal names wins.
        /// </summary>
        static int FindLabelIndexLinear(string NavestiLow)
        {
            for (int cntMax = 0; cntMax < Labels.Length; cntMax++)
            {
                if (Labels[cntMax].NameLow == NavestiLow)
                    return cntMax;
            }
            return -1;
        }

        /// <summary>
        /// Looks up a label's value case-insensitively, with '!' removed. A cached index is trusted
        /// only if it is in range and its NameLow still matches; otherwise the array is scanned and
        /// the found index cached. Unknown names give ERR_BezHodnoty.
        /// </summary>
        public static int NavestiHodnotuVvyhledat(string Navesti)
        {
            Navesti = Navesti.Replace("!", "");
            Navesti = Navesti.ToLower();
            while (true)
            {
                int index;
                lock (LabelsLock)
                {
                    if (LabelsIndex.TryGetValue(Navesti, out index)
                        && index >= 0 && index < Labels.Length
                        && Labels[index].NameLow == Navesti)
                    {
                        return Labels[index].Value;
                    }
                    index = FindLabelIndexLinear(Navesti);
                    if (index != -1)
                    {
                        LabelsIndex[Navesti] = index;
                        return Labels[index].Value;
                    }
                }
                return ERR_BezHodnoty;
            }
        }


        /// <summary>
        /// The same lookup as NavestiHodnotuVvyhledat, but it returns the index (-1 when unknown)
        /// and also strips '●'.
        /// </summary>
        public static int NavestiVvyhledatIndexBezOhleduNaVykricnik(string Navesti)
        {
            Navesti = Navesti.Replace("●", "");
            Navesti = Navesti.Replace("!", "");
            Navesti = Navesti.ToLower();
            while (true)
            {
                int index;
                lock (LabelsLock)
                {
                    if (LabelsIndex.TryGetValue(Navesti, out index)
                        && index >= 0 && index < Labels.Length
                        && Labels[index].NameLow == Navesti)
                        return index;
                    index = FindLabelIndexLinear(Navesti);
                    if (index != -1)
                    {
                        LabelsIndex[Navesti] = index;
                        return index;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Finds the first label defined at the given module and line. NavestiAdd stores module
        /// names in lower case, so Module must be passed in lower case to match.
        /// </summary>
        public static int NavestiVvyhledatPodleRadkyAsm(string Module, int Line)
        {
            for (int cntMax = 0; cntMax < Labels.Length; cntMax++)
            {
                if (Labels[cntMax].DefinedInModule == Module && Labels[cntMax].Line == Line)
                    return cntMax;
            }
            return -1;
        }

        /// <summary>
        /// Appends a label and returns 0, or returns an error code without adding it. 1 means a
        /// register or mnemonic name, 2 a name not starting with a letter A-Z, and 3 a name that
        /// reads as a short hex number with an H suffix. A leading '!' marks the label as priority
        /// and is removed before the checks, so "!LD" is rejected too. Example: "FFH" returns 3,
        /// while "loop" is added.
        /// </summary>
        public static int NavestiAdd(string Navesti, bool IsEQU, int Address, int RamPage, int Line, string Module, int value, int LinePass1, string ParentLabel)
        {
            Navesti = Navesti.Replace("●", "");
            bool priority = false;
            if (Navesti.IndexOf("!") == 0)
            {
                priority = true;
                Navesti = Navesti.Substring(1);
            }
            string NameUp = Navesti.ToUpper();
			switch (NameUp)
			{
				case "HL":
				case "DE":
				case "BC":
				case "SP":
				case "IX":
				case "IY":
				case "PC":
				case "AF":
				case "LD":
				case "HALT":
				case "DI":
				case "EI":
				case "JR":
				case "JP":
				case "CALL":
				case "NOP":
				case "SRL":
				case "SRR":
				case "RRCA":
				case "RLCA":
				case "RR":
				case "RL":
				case "LDIR":
				case "LDI":
				case "LDD":
				case "LDDR":
				case "IN":
				case "OUT":
				case "RET":
				case "DJNZ":
					return 1;	//chyba, nastazeno je asi klicove slovo
			}

            // Only A-Z pass after upper-casing, so '_' and non-ASCII letters fail this test.
            char FirstChar = NameUp[0];
            if (FirstChar < 'A' || FirstChar > 'Z')	//první znak je nečíslo 0..9
                return 2;	//chyba
            int nepouzit;
            // Names under six characters that end in H and whose rest parses as hex would be read
            // as numbers by DecodeNN_temp, which tries the H suffix before labels.
            if (NameUp.Length < 6 && NameUp.Right(1) == "H" && int.TryParse(NameUp.Left(NameUp.Length - 1), System.Globalization.NumberStyles.HexNumber, null, out nepouzit))
                return 3;	//chyba
            NavestiDef N = new NavestiDef
            {
                Name = Navesti,
                NameLow = Navesti.Replace("!", "").ToLower(),
                Value = value,
                IsEQU = IsEQU,
                DefinedInModule = Module.ToLower(),
                Line = Line,
                RamPage = RamPage,
                PriorityH = priority,
                LinePass1 = LinePass1,
                IfUsed = IfUsedSet,
                ParentLabel = ParentLabel
            };
            lock (LabelsLock)
            {
                NavestiDef[] Novy = new NavestiDef[Labels.Length + 1];
                Labels.CopyTo(Novy, 0);
                Novy[Labels.Length] = N;
                // The index keeps the first label of a name. A later duplicate is appended, but
                // lookups still return the earlier one.
                if (!LabelsIndex.ContainsKey(N.NameLow))
                {
                    LabelsIndex[N.NameLow] = Labels.Length;
                }
                Labels = Novy;
            }

            return 0;
        }
        #endregion

        #region Zjisti jake cislo se nachazi v Text (label nahradi, jinak vypocte)

        /// <summary>
        /// Evaluates an operand expression to an int or an ERR_* sentinel. Short pure decimals of
        /// up to five digits return at once. Each one-character literal in quotes is replaced by
        /// its code; a quoted text of any other length, or an unmatched quote, gives
        /// ERR_BezHodnoty. The rest is split into numbers and operators, and each number is decoded
        /// by DecodeNN_single.
        /// </summary>
        public static int DecodeNN(string Text, int ErrorLine, string ErrorModule)
        {
            int r = Text.IndexOf("\"");

            if (Text.Length <= 5 && Text.Length > 0)
            {
                bool cifry = true;
                for (int j = 0; j < Text.Length; j++)
                {
                    char s = Text[j];
                    if (s < '0' || s > '9')
                    {
                        cifry = false;
                        break;
                    }
                }
                if (cifry)
                    return Convert.ToInt32(Text);
            }

            // Example: "A"+1 becomes 65+1 before splitting.
            while (r != -1)
            {
                int r2 = Text.IndexOf("\"", r + 1);
                if ((r2 - r) != 2)
                {
                    return ERR_BezHodnoty;
                }
                string Text2 = Text.Substring(0, r);
                byte[] zxdata = LnxCompiler.GetZXAscii(Text.Substring(r + 1, 1));
                Text2 += zxdata[0].ToString();
                Text2 += Text.Substring(r2 + 1);
                Text = Text2;
                r = Text.IndexOf("\"");
            }


            Text = Text.Replace("+", " + ");
            Text = Text.Replace("-", " - ");
            Text = Text.Replace("*", " * ");
            Text = Text.Replace("/", " / ");
            Text = Text.Replace("|", " | ");
            Text = Text.Replace("&", " & ");
            Text = Text.Replace("^", " ^ ");
            Text = Text.Replace(">>", " >> ");
            Text = Text.Replace("<<", " << ");
            // A single token goes straight to DecodeNN_single, and a "- x" pair is negated unless
            // the result is a sentinel.
            string[] pole = Text.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (pole.Length == 1)
                return LnxCompiler.DecodeNN_single(Text, ErrorLine, ErrorModule);

            //Parse negative value                   ALIGN_VALUE  EQU  -128
            if (pole.Length == 2 && pole[0] == "-")
            {
                int ret = LnxCompiler.DecodeNN_single(pole[1], ErrorLine, ErrorModule);
                if (ret >= ERR_BezHodnoty) return ret; else return -ret;
            }

            int[] cisla = new int[pole.Length];
            bool iscislo = false;

            int i;
            bool spravne;
            // Tokens must alternate number, operator, number: the first must be a number, and two
            // operators in a row fail, so "5*-2" is rejected with ERR_BadValue. Errors are
            // reported only when ErrorLine is not -1.
            for (i = 0; i < pole.Length; i++)
            {
                spravne = true;
                if (pole[i] == "/" || pole[i] == "*" || pole[i] == "-" || pole[i] == "+" || pole[i] == "|" || pole[i] == "&" || pole[i] == "^" || pole[i] == "<<" || pole[i] == ">>")
                    spravne = false;
                if (spravne == iscislo)
                {
                    if (ErrorLine != -1)
                    {
                        AddError(ErrorLine, ErrorModule, "Error: Bad value (" + Text + ")");
                        StopCompiler = true;
                    }
                    return ERR_BadValue;
                }

                iscislo = spravne;
                if (spravne)
                {
                    cisla[i] = LnxCompiler.DecodeNN_single(pole[i], ErrorLine, ErrorModule);
                    if (cisla[i] >= ERR_BezHodnoty)
                        return cisla[i];
                }
            }
            int cykla;
            int cykl3;
            // Operators are applied one kind at a time, in the order * / - + | & ^ >> <<, each
            // pass left to right. A result goes into the nearest surviving number on the left,
            // found by stepping back over blanked pairs. For "2+3*4", the * pass gives 12 and the
            // + pass 2 + 12 = 14. "10-2+3" gives 8, then 11, and "1+2<<3" gives (1+2)<<3 = 24.
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "*")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;			//Any two number "number * number = return one value"
                    cisla[cykl3] = cisla[cykl3] * cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "/")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    // Division by zero reports an error and returns ERR_BezHodnoty. Division
                    // truncates toward zero, as C# int division does.
                    if (cisla[cykla + 1] == 0)
                    {
                        Pass_error |= Pass_E_SomeErrors;
                        AddError(ErrorLine, ErrorModule, "Error: division by zero"); return ERR_BezHodnoty;
                    }
                    cisla[cykl3] = cisla[cykl3] / cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "-")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;	
                    cisla[cykl3] = cisla[cykl3] - cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "+")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;	
                    cisla[cykl3] = cisla[cykl3] + cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "|")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    cisla[cykl3] = cisla[cykl3] | cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "&")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    cisla[cykl3] = cisla[cykl3] & cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "^")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    cisla[cykl3] = cisla[cykl3] ^ cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == ">>")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    cisla[cykl3] = cisla[cykl3] >> cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            for (cykla = 1; cykla < pole.Length - 1; cykla++)
            {
                if (pole[cykla] == "<<")
                {
                    cykl3 = cykla - 1;
                    while (pole[cykl3] == "")
                        cykl3 -= 2;
                    cisla[cykl3] = cisla[cykl3] << cisla[cykla + 1];
                    pole[cykla] = pole[cykla + 1] = "";
                }
            }
            if (cisla.Length == 0)
                return ERR_BezHodnoty;
            return cisla[0];
        }

        /// <summary>
        /// Decodes one operand. "[H]" or "[L]" before the value selects its high or low byte, so
        /// "[H]1234H" gives 0x12 and "[L]1234H" gives 0x34. Results above 0xFFFF are sentinels and
        /// pass through unchanged. The text is upper-cased before decoding.
        /// </summary>
        public static int DecodeNN_single(string Text, int ErrorLine, string ErrorModule)
        {
            bool cifry = false;
            if (Text.Length <= 5 && Text.Length > 0)
            {
                cifry = true;
                for (int i = 0; i < Text.Length; i++)
                {
                    char s = Text[i];
                    if (s < '0' || s > '9')
                    {
                        cifry = false;
                        break;
                    }
                }
                if (cifry)
                    return Convert.ToInt32(Text);
            }
            Text = Text.ToUpper();
            bool high = false;
            bool low = false;
            if (Text.Length > 3 && Text.Left(1) == "[")
            {
                if (Text.Substring(1, 2) == "H]")
                {
                    high = true;
                }
                else if (Text.Substring(1, 2) == "L]")
                {
                    low = true;
                }
                Text = Text.Substring(3);
            }
            int ret = DecodeNN_temp(Text, ErrorLine, ErrorModule);
            if (ret > 0xFFFF)
                return ret;
            if (!high && !low)
                return ret;
            if (high)
                return ret >> 8;
            return ret & 0xFF;
        }

        /// <summary>
        /// Decodes one upper-case term. It tries $ for ORG, hex as #FF, $FF, 0XFF or FFH, and
        /// binary as 101B, 0B101 or %101, then a label, then a plain decimal. Label lookups also
        /// drive the used-line tracking and the usage counters. An unknown term sets
        /// Pass_E_LabelNotDefined and reports an error (only when ErrorLine is not -1), and returns
        /// ERR_BadValue.
        /// </summary>
        private static int DecodeNN_temp(string Text, int ErrorLine, string ErrorModule)
        {
            if (Text == "")
                return ERR_BadValue;

            // Local names starting with '.' get MasterLabel in front: with MasterLabel "MAIN",
            // ".LOOP" looks up "MAIN.LOOP".
            if (Text[0] == '.')
                Text = LnxCompiler.MasterLabel + Text;
            if (Text == "$")           //samoadresa
            {
                return ORG;   //použáno aktuální PC
            }
            string first = "";
            string last = "";
            if (Text.Length > 1)
            {
                first = Text.Left(1);
                last = Text.Right(1);
            }
            if ((first == "#" || first == "$") && int.TryParse(Text.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out int nadecimal))
            {
                return nadecimal;
            }
            else if (Text.Length > 2 && Text.Left(2) == "0X" && int.TryParse(Text.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out int nhex))
            {
                return nhex;
            }
            else if (last == "H" && int.TryParse(Text.Substring(0, Text.Length - 1), System.Globalization.NumberStyles.HexNumber, null, out nhex))
            {
                return nhex;
            }
            else if (last == "B")
            {
                // The B suffix is tried only when the text starts with 0 or 1; a failed conversion
                // falls through to the later checks.
                char s = Text[0];
                if (s >= '0' && s <= '1')
                    try
                    {
                        return Convert.ToInt32(Text.Left(Text.Length - 1), 2);
                    }
                    catch
                    { }
            }

            if (Text.Length > 2 && Text.Left(2) == "0B")
            {
                return Convert.ToInt32(Text.Substring(2), 2);
            }
            else if (first == "%")
            {
                return Convert.ToInt32(Text.Substring(1), 2);
            }
            LabelNo = NavestiVvyhledatIndexBezOhleduNaVykricnik(Text);
            if (LabelNo >= 0)
            {
                // When the label is first referenced under LineIfUsed, the AsmCode lines from its
                // pass-1 line back to the nearest "{" and forward to the nearest "}" are marked
                // used. IfUsedChange then asks CompilerThr for another dependency pass.
                if (AsmCode != null && LineIfUsed && !Labels[LabelNo].IfUsed)
                {
                    int conLine = Labels[LabelNo].LinePass1;
                    for (int cycls = conLine; cycls >= 0; cycls--)
                    {
                        if (AsmCode[cycls].Text == "{")
                            break;
                        else
                            AsmCode[cycls].IfUsed = true;
                    }
                    for (int cycls = conLine + 1; cycls < AsmCode.Length; cycls++)
                    {
                        if (AsmCode[cycls].Text == "}")
                            break;
                        else
                            AsmCode[cycls].IfUsed = true;
                    }
                    IfUsedChange = true;
                    Labels[LabelNo].IfUsed = true;
                }
                // A label still without a value flags Pass_E_RepeatNeed, so pass 3 runs again.
                // Otherwise the label and each parent along its ParentLabel chain get their usage
                // counters raised.
                if (Labels[LabelNo].Value == ERR_BezHodnoty)
                    Pass_error |= Pass_E_RepeatNeed;
                else
                {
                    Labels[LabelNo].UsedCounter++;
                    int UpRef = LabelNo;
                    try
                    {
                        while (Labels[UpRef].ParentLabel != "")
                        {
                            UpRef = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(Labels[UpRef].ParentLabel);
                            if (UpRef >= 0)
                                Labels[UpRef].UsedCounter++;
                        }
                    }
                    catch { }
                }
                return Labels[LabelNo].Value;
            }
            // Decimals longer than five digits, which skip the fast path, are parsed here after
            // the label lookup.
            if (int.TryParse(Text, out int ss))
                return ss;

            if (ErrorLine != -1)
            {
                Pass_error |= Pass_E_LabelNotDefined;
                char firstchar = Text.ToLower()[0];
                if ((firstchar >= 'a' && firstchar <= 'z'))
                    AddError(ErrorLine, ErrorModule, "Error: Label \"" + Text + "\" not defined");
                else if (firstchar == '.')
                    AddError(ErrorLine, ErrorModule, "Error: Label \"" + Text + "\" not defined");
                else
                    AddError(ErrorLine, ErrorModule, "Error: Unknown syntax");
                StopCompiler = true;
            }
            return ERR_BadValue;
        }
        #endregion

        /// <summary>
        /// Returns the type tag recorded for the byte at a CPU address under the current paging, or
        /// -1 when none is recorded. Bank and page are chosen as in LabelUsedIn.
        /// </summary>
        public static int TypePeekRamInfo(int adr)
        {
            int Bank;
            bool DivCond = DivIDE.Enable && adr >= 0x2000 && adr < 0x4000 && (DivIDE.ControlRegister & 128) == 128;
            if (DivCond)
            {
                switch (DivIDE.MemoryMapping)
                {
                    default:
                        Bank = DivIDE.ControlRegister & 63;
                        break;
                    case DivIDE.KB128:
                        Bank = DivIDE.ControlRegister & 15;
                        break;
                    case DivIDE.KB32:
                        Bank = DivIDE.ControlRegister & 3;
                        break;
                }
                // In the DivIDE table 255 marks an empty cell, while RAMinfo uses 0.
                if (Divide_RAMinfo == null || Divide_RAMinfo[Bank, adr - 0x2000].type == 255)
                    return -1;
                return Divide_RAMinfo[Bank, adr - 0x2000].type;
            }
            else if (ULA.SelectedModel == ULA.ModelElement)
            {
                bool isErom;
                // If GetAbsAdr gives no address or the matching table is missing, the lookup
                // continues with main RAM below.
                int AbsAdr = Element.GetAbsAdr(adr, out isErom);
                if (AbsAdr >= 0)
                {
                    if (isErom)
                    {
                        if (ELEM_ROMinfo != null && AbsAdr < ELEM_ROMinfo.Count())
                            return ELEM_ROMinfo[AbsAdr].type;
                    }
                    else
                    {
                        if (ELEM_RAMinfo != null && AbsAdr < ELEM_RAMinfo.Count())
                            return ELEM_RAMinfo[AbsAdr].type;
                    }
                }
            }
            int RAMadr = adr & 16383;
            // Here the segment is kept as the masked address: 0xC123 gives 49152, which selects
            // Z80.RamMap[3].
            int RamSegment = adr & 49152;
            switch (RamSegment)
            {
				case 0:
					RamSegment = Z80.RamMap[0];
					break;
				case 16384:
					RamSegment = Z80.RamMap[1];
					break;
				case 32768:
					RamSegment = Z80.RamMap[2];
					break;
				case 49152:
					RamSegment = Z80.RamMap[3];
					break;
			}
			if (RAMinfo == null || ULA.RAMpagesTotal <= RamSegment || RAMinfo[RAMadr, RamSegment].type == 0)
                return -1;
			return RAMinfo[RAMadr, RamSegment].type;

        }
    }
}
