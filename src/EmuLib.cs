/*
 * Disassembles Z80 machine code from emulated memory into text for a debugger, and turns BASIC
 * text into token bytes. Decode reads bytes through Z80.peekB_Fast; if LnxCompiler RAM info marks
 * an address as data, it can emit a DEFB or DEFW directive. Otherwise it folds the DD, FD, CB and
 * ED prefixes into a table index, finds a mnemonic template in InstructionTable.SeznamInstrukci by
 * opcode, and fills the d, nn, n and PC+e placeholders from the bytes that follow. GS_Decode runs
 * the same steps but reads through GS_Z80.peekb_debug. The static fields are shared: HEX picks the
 * number base for every HexNehex formatter, AllInstr and GS_AllInstr keep the hex bytes of the
 * last decoded instruction, and InstructionStarts records where instructions begin.
 */
namespace LordeNo
{
    /// <summary>
    /// Every member is static, so all callers share one HEX mode, one byte text buffer per decoder
    /// and one InstructionStarts map; decoding from two places at once mixes their results.
    /// </summary>
    internal class EmuLib
    {

        /// <summary>
        /// Decode checks this before looking up a label for the instruction's own address and
        /// before naming an nn operand; the single-byte n operand lookup ignores it.
        /// </summary>
        public static bool showUsedLabels = true;
        /// <summary>
        /// This is global and stays set: the three-argument Decode and GS_Decode overwrite it,
        /// while the two-argument Decode and all the HexNehex formatters only read it.
        /// </summary>
        public static bool HEX = false;

        
        /// <summary>
        /// Returns exactly Len bytes whatever the text length. Each BASIC keyword in
        /// ZXspectrumForm.Basic48Code165 becomes one token byte (its index plus 165), other
        /// characters are copied as bytes, and positions past the end of the text are padded with
        /// spaces.
        /// </summary>
        public static byte[] ChangeTokens(string Txt, int Len)
        {
            int a = 0; // Index in text
            int i = 0; // Index in chars
            byte[] data;

            // The loop runs on the output index i, so text that does not fit in Len bytes is
            // silently dropped; a token uses one output byte however long its keyword is.
            data = new byte[Len];
            while(i < Len)
            {
                byte x = 0;
                if (a < Txt.Length)
                {
                    // Keywords are tried in table order and the first match wins, so a keyword
                    // that is a prefix of a later one takes precedence over it.
                    for (int t = 0; t < ZXspectrumForm.Basic48Code165.Length; t++)
                    {
                        string tkn = ZXspectrumForm.Basic48Code165[t];
                        // Except when a is at Len-1 or beyond, a keyword only matches if a space
                        // follows it, and that space is consumed with the keyword instead of being
                        // written out.
                        if (a < Len - 1) tkn += " ";
                        int Idx = Txt.IndexOf(tkn, a);
                        // IndexOf searches the rest of the text, so comparing the found position
                        // with a is what limits the match to the current position.
                        if (Idx == a)
                        {
                            x = (byte)(t + 165);
                            a += tkn.Length;
                            break;
                        }
                    }
                }
                else
                {
                    // Padding once the text is used up: with Len 5 and text "AB" the result is
                    // 'A', 'B', 32, 32, 32.
                    x = 32;
                }
                // x stays 0 when no keyword matched, and then the raw character is copied; a
                // character that is itself code 0 gives the same byte either way.
                if (x == 0)
                {
                    // The cast keeps only the low 8 bits of the character.
                    x = (byte)Txt[a];
                    a++;
                }
                data[i++] = x;
            }
            return data;
        }

        /// <summary>
        /// One entry per 64K address: a decode sets its first byte to 0 and each further byte it
        /// counts to 255. Data directives and the early "nop" returns leave the map untouched.
        /// </summary>
        public static int[] InstructionStarts = new int[0x10000];
        /// <summary>
        /// Holds space-separated hex (or decimal, per HEX) bytes of the most recent Decode call;
        /// each call starts it afresh, so read it before decoding again.
        /// </summary>
        public static string AllInstr = "";

        /// <summary>
        /// Sets the global HEX mode first, so the mode persists for later two-argument Decode calls
        /// and for the formatters.
        /// </summary>
        public static Disassembly Decode(int Address, bool ShowDEFB, bool AsHEX)
        {
            HEX = AsHEX;
            return Decode(Address, ShowDEFB);
        }



        /// <summary>
        /// Returns a Disassembly for the instruction at Address. AdresaNasledujiciInstrukce is the
        /// wrapped address after it, so callers can list memory by feeding that value back in.
        /// </summary>
        public static Disassembly Decode ( int Address, bool ShowDEFB )
        {
          
            int RR = 0; // 0-normal,
            // 1-cb
            // 2-dd
            // 3-ddcb
            // 4-ED
            // 5-FD
            // 6-FDCB
            int i = Address;
            // Counts the instruction bytes to be marked in InstructionStarts; every step that
            // consumes a byte increments it.
            int BytesCount = 1;
            // Address is not masked here; i is masked to 16 bits only after each increment, so the
            // caller must pass 0..65535.
            int ifbyte = Z80.peekB_Fast(i);
            Disassembly disas = new Disassembly();

            disas.AdresaInstrukce = Address;
            // With label display off, Navesti is left as the Disassembly default.
            if (showUsedLabels)
            {
                int ramPage = -1;
                // Only the eLeMeNt passes a RAM page, with device 2, to the label lookup. Otherwise the
                // page is -1 and the lookup asks for device 0.
                if (ULA.SelectedModel == ULA.ModelElement)
                {
                    ramPage = Element.GetAbsRamPage(Address);
                }
                disas.Navesti = LnxCompiler.NavestiVvyhledatJmeno(Address, false, true, ramPage==-1?0:2, ramPage);
            }

            // Read even when ShowDEFB is false, although it is used only in the data branch below.
            int RamInfoType = LnxCompiler.TypePeekRamInfo(i);

            // The data paths return early, so they set neither JumpToAddress nor
            // InstructionStarts; they also reset AllInstr for their own bytes.
            if (ShowDEFB)
            {
                switch (RamInfoType)
                {
                    // Both kinds are shown as a single DEFB byte, so a word marked with isDEFWb is
                    // listed one byte per line.
                    case LnxCompiler.isDEFB:
                    case LnxCompiler.isDEFWb:
                        string label = LnxCompiler.LabelUsedIn(i);

                        // DEFB  IFBYTE

                        i++;
                        // Wrapping keeps the next address inside 64K: a DEFB at 65535 yields 0 as
                        // the next address.
                        i &= 65535;
                        AllInstr = HexNehex2(ifbyte);
                        disas.Instrukce = "DEFB " + HexNehex2(ifbyte);
                        disas.AdresaNasledujiciInstrukce = i;
                        disas.InstrukceDisassebled = disas.Instrukce;
                        return disas;

                    // A text byte is shown as a quoted character with DEFB, one byte per line.
                    case LnxCompiler.isText:
                        i++;
                        i &= 65535;
                        AllInstr = HexNehex2(ifbyte);
                        char chartt;
                        // Byte 127 is displayed as character 169 instead of its own code; all
                        // other bytes go straight through Convert.ToChar.
                        if (ifbyte == 127)
                        {
                            chartt = (char)169;
                        }
                        else
                        {
                            chartt = System.Convert.ToChar(ifbyte);
                        }
                        disas.Instrukce = "DEFB \""+ chartt + "\"";
                        disas.AdresaNasledujiciInstrukce = i;
                        disas.InstrukceDisassebled = disas.Instrukce;
                        return disas;

                    // Reads a little-endian word: bytes 34h then 12h give 34h + 256*12h = 1234h
                    // (4660). A label recorded for this address replaces the number.
                    case LnxCompiler.isDEFWa:
                        string label1 = LnxCompiler.LabelUsedIn(i);

                        // DEFW IFBYTE + (ifbyte2d*256)
                        i++;
                        i &= 65535;
                        // The second byte is read at the wrapped address, so a word at 65535 takes
                        // its high byte from address 0.
                        int ifbyte2 = Z80.peekB_Fast(i);
                        i++;
                        i &= 65535;
                        AllInstr = HexNehex2(ifbyte) + " " + HexNehex2(ifbyte2);
                        // HexNehex2 on a 16-bit value uses "X2", which pads only to two digits, so
                        // 1234h still prints in full as "1234".
                        if (label1 == "")
                        {
                            disas.Instrukce = "DEFW " + HexNehex2(ifbyte + 256 * ifbyte2);
                        }
                        else
                        {
                            disas.Instrukce = "DEFW " + label1;
                        }

                        disas.AdresaNasledujiciInstrukce = i;
                        disas.InstrukceDisassebled = disas.Instrukce;
                        return disas;
                }
            }
         
            // AllInstr is reset here to hold this instruction's hex bytes, as the data paths above
            // do for theirs.
            AllInstr = HexNehex2(ifbyte) + " ";

            // Prefixes are folded into RR in a fixed order: FD (then FD CB), DD (then DD CB), a
            // plain CB, and finally ED. After a CB prefix, ifbyte is the displacement byte, not
            // the opcode.
            if (ifbyte == 0xFD)
            {
                RR = 5;
                i++;
                i &= 65535;
                ifbyte = Z80.peekB_Fast(i);
                // A second DD or FD right after the prefix makes the first prefix a lone "nop".
                // The next address points at that second prefix so it is decoded on its own, and
                // AllInstr keeps only the first byte.
                if (ifbyte == 0xDD || ifbyte == 0xFD)
                {
                    disas.Instrukce = "nop";
                    disas.AdresaNasledujiciInstrukce = i;
                    disas.InstrukceDisassebled = disas.Instrukce;
                    return disas;
                }
                AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
                // For FD CB the byte read next is the displacement d; the real opcode comes after
                // it and is read further down.
                if (ifbyte == 0xCB)
                {
                    RR = 6;
                    i++;
                    i &= 65535;
                    ifbyte = Z80.peekB_Fast(i);
                    AllInstr += HexNehex2(ifbyte) + " ";
                    BytesCount++;
                }
            }
            // The RR == 0 test stops a byte that followed FD from being treated as another prefix
            // here.
            if (RR == 0 && ifbyte == 0xDD)
            {
                RR = 2;
                i++;
                i &= 65535;
                ifbyte = Z80.peekB_Fast(i);
                if (ifbyte == 0xDD || ifbyte == 0xFD)
                {
                    disas.Instrukce = "nop";
                    disas.AdresaNasledujiciInstrukce = i;
                    disas.InstrukceDisassebled = disas.Instrukce;
                    return disas;
                }
                AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
                if (ifbyte == 0xCB)
                {
                    RR = 3;
                    i++;
                    i &= 65535;
                    ifbyte = Z80.peekB_Fast(i);
                    AllInstr += (HexNehex2(ifbyte)) + " ";
                    BytesCount++;
                }
            }
            // Only an unprefixed CB selects table 1; CB after DD or FD was already handled as RR 3
            // or 6.
            if (RR == 0 && ifbyte == 0xCB)
            {
                RR = 1;
                i++;
                i &= 65535;
                ifbyte = Z80.peekB_Fast(i);
                AllInstr += (HexNehex2(ifbyte)) + " ";
                BytesCount++;
            }
            // ED is accepted after DD or FD and then replaces them: DD ED 44 decodes from the ED
            // table as a three-byte instruction whose count includes the DD.
            if ((RR == 0 || RR == 2 || RR == 5) && ifbyte == 0xED)
            {
                RR = 4;
                i++;
                i &= 65535;
                ifbyte = Z80.peekB_Fast(i);
                AllInstr += (HexNehex2(ifbyte)) + " ";
                BytesCount++;
            }

            // Uppercase hex without padding, so opcode 0Ah is looked up as "A" followed by a tab.
            string iff = ifbyte.ToString("X");

            int d = -1;
            // In DD CB and FD CB forms the displacement comes before the opcode, so ifbyte is
            // saved in d and the following byte is read as the opcode.
            if (RR == 3 || RR == 6)
            {
                d = ifbyte;
                i++;
                i &= 65535;
                ifbyte = Z80.peekB_Fast(i);
                iff = ifbyte.ToString("X");
            }
            // The table is searched as one string: the opcode text followed by a tab marks the
            // entry, and the template runs to the next carriage return.
            int m = InstructionTable.SeznamInstrukci[RR].IndexOf(iff + "\t");
            int m2;
            if (m >= 0)
            {
                // The template starts two characters after the match; any tab left at its front is
                // removed at the end of the method, which is why the RST test below expects "RST"
                // at index 1.
                m = m + 2;
                m2 = InstructionTable.SeznamInstrukci[RR].IndexOf("\r", m);
                disas.Instrukce = InstructionTable.SeznamInstrukci[RR].Substring(m, m2 - m);
                disas.InstrukceDisassebled = disas.Instrukce;
                // In hex mode RST shows its target from opcode bits 3..5: FFh & 38h = 38h gives
                // "RST 38", and the plain text form gets an "h" suffix.
                if (HEX && disas.Instrukce.IndexOf("RST") == 1)
                {
                    disas.Instrukce = "\tRST " + (ifbyte & 0x38).ToString("X2");
                    disas.InstrukceDisassebled = disas.Instrukce + "h";
                }
            }
            // Moves past the opcode byte; every operand read below starts from here.
            i++;
            i &= 65535;

            // A lowercase d in the template marks a signed displacement; it is filled before n so
            // that DD 36 d n reads its bytes in memory order.
            m = disas.Instrukce.IndexOf("d");
            if (m != -1)
            {
                switch (RR) {
                    case 3:
                    case 6 :
                        AllInstr += (HexNehex2(ifbyte)) + " ";
                        // Negative displacements are shown by magnitude with the sign flipped: d =
                        // FEh (254) becomes 2, turning "(IX+d)" into "(IX-02)" in hex mode or
                        // "(IX-2)" in decimal.
                        if (d > 127)
                        {
                            d = 256 - d;
                            disas.Instrukce = disas.Instrukce.Replace("+", "-");
                        }
                        disas.Instrukce = disas.Instrukce.Replace("d", HexNehex2(d));
                        disas.InstrukceDisassebled = disas.Instrukce;
                        BytesCount++;
                        break;
                    default:
                        // For plain DD/FD forms the displacement is the byte right after the
                        // opcode, so it is read here and i moves past it.
                        int ifbyte2d = Z80.peekB_Fast(i);
                        AllInstr += (HexNehex2(ifbyte2d)) + " ";
                        i++;
                        i &= 65535;
                      
                        // Same sign rule as above: a byte over 127 stands for a negative value of
                        // 256 minus the byte.
                        if (ifbyte2d > 127)
                        {
                            ifbyte2d = 256 - ifbyte2d;
                            disas.Instrukce = disas.Instrukce.Replace("+", "-");
                        }
                        disas.Instrukce = disas.Instrukce.Replace("d", HexNehex2(ifbyte2d));
                        disas.InstrukceDisassebled = disas.Instrukce;
                        BytesCount++;
                        break;
                }
             
            }
         
            // Records that a 16-bit operand was filled, so the single-byte n step below does not
            // treat letters inside an inserted label name as another placeholder.
            bool waschanged = false;
            // "nn" must be checked before "n", because the shorter pattern would also match inside
            // it.
            m = disas.Instrukce.IndexOf("nn");
            if (m != -1)
            {
                string usmsg = "";
                int intpeek = Z80.peekB_Fast(i);
                AllInstr += (HexNehex2(intpeek)) + " ";
                i++;
                i &= 0xFFFF;
                int intpeek2 = Z80.peekB_Fast(i);
                // Little-endian: bytes 00h then 40h give 4000h (16384).
                intpeek = intpeek + (intpeek2 << 8);
                AllInstr += (HexNehex2(intpeek2)) + " ";
                i++;
                i &= 0xFFFF;

                // Prefers a label recorded for the instruction's own address; when that label has
                // no value, the operand value itself is looked up as a label name.
                if (showUsedLabels && LnxCompiler.RAMinfo != null)
                {
                    usmsg = LnxCompiler.LabelUsedIn(Address);
                    if (usmsg == null) usmsg = "";
                    // A result of ERR_BezHodnoty from NavestiHodnotuVvyhledat makes the code fall back
                    // to looking up a label name for the operand value itself.
                    if (LnxCompiler.NavestiHodnotuVvyhledat(usmsg) == LnxCompiler.ERR_BezHodnoty)
                    {
                        usmsg = LnxCompiler.NavestiVvyhledatJmeno(intpeek, false, false, -1, -1);
                    }
                }

                // No label found, so the number is printed in the current HEX mode through
                // HexNehex4.
                if (usmsg == "") usmsg = HexNehex4(intpeek);


                disas.Instrukce = disas.Instrukce.Replace("nn", usmsg);
                // The plain-text form always gets the decimal value, whatever the HEX setting.
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("nn", intpeek.ToString()); 
                // Set for every nn operand, not only for jumps and calls, so a load like LD HL,nn
                // also reports a target.
                disas.JumpToAddress = intpeek;
                waschanged = true;
                BytesCount += 2;
            }
          
            // Any remaining lowercase n in the template is a one-byte immediate.
            m = disas.Instrukce.IndexOf("n");
            if (m != -1 && !waschanged)
            {
                int ifbyte2n = Z80.peekB_Fast(i);
                AllInstr += (HexNehex2(ifbyte2n)) + " ";
                i++;
                i &= 0xFFFF;
               
                string lbl1 = "";
                // This lookup is not gated by showUsedLabels; a label whose value lookup gives
                // ERR_BezHodnoty falls back to the byte's number.
                if (LnxCompiler.RAMinfo != null)
                {
                    lbl1 = LnxCompiler.LabelUsedIn(Address);
                    if (lbl1 == null) lbl1 = "";
                    if (LnxCompiler.NavestiHodnotuVvyhledat(lbl1) == LnxCompiler.ERR_BezHodnoty)
                        lbl1 = HexNehex2(ifbyte2n);

                }
                if (lbl1 == "") lbl1 = HexNehex2(ifbyte2n);
                disas.Instrukce = disas.Instrukce.Replace("n", lbl1);
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("n", ifbyte2n.ToString()); 
                waschanged = true;
                BytesCount++;
            }

            // Relative jumps: the offset byte is read and i moves past it, so the target is
            // relative to the address after the instruction.
            m = disas.Instrukce.IndexOf("PC+e");
            if (m != -1)
            {
                int ifbyte2n = Z80.peekB_Fast(i);
                AllInstr += (HexNehex2(ifbyte2n)) + " ";
                i++;
                i &= 0xFFFF;
                // Subtracting (e & 128) << 1 sign-extends the byte: JR at 8000h with offset FEh
                // gives i = 8002h, then 8002h + 254 - 256 = 8000h, a jump to itself.
                int reladdr = i + ifbyte2n - ((ifbyte2n & 128)<<1);
                // A backward jump near address 0 goes negative; adding 10000h and masking wraps it
                // to the top of memory.
                if (reladdr < 0)
                {
                    reladdr = reladdr + 0x10000;
                }
                reladdr &= 0xFFFF;
                string lbl = LnxCompiler.NavestiVvyhledatJmeno(reladdr, false, false, -1, -1);
                    if (lbl == "") lbl = HexNehex4(reladdr);
                disas.Instrukce = disas.Instrukce.Replace("PC+e", lbl);
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("PC+e", reladdr.ToString()); ;                                                                                           
                disas.JumpToAddress = reladdr;                                                                                          
                BytesCount++;
            }


            // The first byte gets 0 and each of the BytesCount-1 bytes after it gets 255, wrapping
            // past 65535 to 0.
            int ccount = BytesCount-1;
            // Marks set by earlier decodes are never cleared, so bytes that used to be inside an
            // instruction keep 255 unless they are later decoded as a start.
            InstructionStarts[Address] = 0;
            for (; ccount > 0; ccount--)
            {
                Address++;
                Address &= 0xFFFF;
                InstructionStarts[Address] = 255;
            }
            // The pattern is a literal tab character; stripping it removes the layout tabs that
            // came from the table and from the RST rewrite.
            disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("	", "");
            disas.Instrukce = disas.Instrukce.Replace("	", "");

            // i has passed every byte read for this instruction, so this is the start of the next
            // one, already wrapped to 16 bits.
            disas.AdresaNasledujiciInstrukce = i;
            return disas;
        }



        //
        // GAME SNAP DECODE STRUCT
        //





        public static string GS_AllInstr = "";


        /// <summary>
        /// Same decoding as Decode, except for these differences: bytes are read through
        /// GS_Z80.peekb_debug, hex bytes go to GS_AllInstr, there are no data directives, and no
        /// RAM page is used for labels. It always sets HEX and writes to the same InstructionStarts.
        /// </summary>
        public static Disassembly GS_Decode(int Address, bool AsHEX)
        {

            // Like the three-argument Decode, this changes the global HEX mode that all later
            // formatting uses.
            HEX = AsHEX;

            int RR = 0; // 0-normal,
            // 1-cb
            // 2-dd
            // 3-ddcb
            // 4-ED
            // 5-FD
            // 6-FDCB
            int i = Address;
            int BytesCount = 1;
            // As in Decode, the caller must pass an address in 0..65535, because Address itself is
            // never masked.
            int ifbyte = GS_Z80.peekb_debug(i);
            Disassembly disas = new Disassembly();

            disas.AdresaInstrukce = Address;
            // The label for the instruction's own address is always looked up here; showUsedLabels
            // is not checked anywhere in this method.
            disas.Navesti = LnxCompiler.NavestiVvyhledatJmeno(Address, false, true, -1, -1);
            GS_AllInstr = HexNehex2(ifbyte) + " ";
            if (ifbyte == 0xFD)
            {
                RR = 5;
                i++;
                i &= 0xFFFF;
                ifbyte = GS_Z80.peekb_debug(i);
                // Doubled prefixes return a lone "nop" here as well, leaving InstructionStarts
                // untouched for this address.
                if (ifbyte == 0xDD || ifbyte == 0xFD)
                {
                    disas.Instrukce = "nop";
                    disas.AdresaNasledujiciInstrukce = i;
                    disas.InstrukceDisassebled = disas.Instrukce;
                    return disas;
                }
                GS_AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
                if (ifbyte == 0xCB)
                {
                    RR = 6;
                    i++;
                    i &= 0xFFFF;
                    ifbyte = GS_Z80.peekb_debug(i);
                    GS_AllInstr += HexNehex2(ifbyte) + " ";
                    BytesCount++;
                }
            }
            if (RR == 0 && ifbyte == 0xDD)
            {
                RR = 2;
                i++;
                i &= 0xFFFF;
                ifbyte = GS_Z80.peekb_debug(i);
                if (ifbyte == 0xDD || ifbyte == 0xFD)
                {
                    disas.Instrukce = "nop";
                    disas.AdresaNasledujiciInstrukce = i;
                    disas.InstrukceDisassebled = disas.Instrukce;
                    return disas;
                }
                GS_AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
                if (ifbyte == 0xCB)
                {
                    RR = 3;
                    i++;
                    i &= 0xFFFF;
                    ifbyte = GS_Z80.peekb_debug(i);
                    GS_AllInstr += HexNehex2(ifbyte) + " ";
                    BytesCount++;
                }
            }
            if (RR == 0 && ifbyte == 0xCB)
            {
                RR = 1;
                i++;
                i &= 0xFFFF;
                ifbyte = GS_Z80.peekb_debug(i);
                GS_AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
            }
            // Same folding as Decode: ED after DD or FD switches to the ED table and keeps the
            // prefix in the byte count.
            if ((RR == 0 || RR == 2 || RR == 5) && ifbyte == 0xED)
            {
                RR = 4;
                i++;
                i &= 0xFFFF;
                ifbyte = GS_Z80.peekb_debug(i);
                GS_AllInstr += HexNehex2(ifbyte) + " ";
                BytesCount++;
            }

            string iff = ifbyte.ToString("X");

            int d = -1;
            if (RR == 3 || RR == 6)
            {
                d = ifbyte;
                i++;
                i &= 0xFFFF;
                ifbyte = GS_Z80.peekb_debug(i);
                iff = ifbyte.ToString("X");
            }



            // The lookup reads the same shared tables as Decode, so the template format rules
            // described there apply here too.
            int m = InstructionTable.SeznamInstrukci[RR].IndexOf(iff + "\t");
            int m2;
            if (m >= 0)
            {
                m = m + 2;
                m2 = InstructionTable.SeznamInstrukci[RR].IndexOf("\r", m);
                disas.Instrukce = InstructionTable.SeznamInstrukci[RR].Substring(m, m2 - m);
                disas.InstrukceDisassebled = disas.Instrukce;
                if (HEX && disas.Instrukce.IndexOf("RST") == 1)
                {
                    disas.Instrukce = "\tRST " + (ifbyte & 0x38).ToString("X2");
                    disas.InstrukceDisassebled = disas.Instrukce + "h";
                }
            }

            i++;
            i &= 0xFFFF;

            m = disas.Instrukce.IndexOf("d");
            if (m != -1)
            {
                switch (RR)
                {
                    case 3:
                    case 6:
                        GS_AllInstr += (HexNehex2(ifbyte)) + " ";
                        if (d > 127)
                        {
                            d = 256 - d;
                            disas.Instrukce = disas.Instrukce.Replace("+", "-");
                        }
                        disas.Instrukce = disas.Instrukce.Replace("d", HexNehex2(d));
                        disas.InstrukceDisassebled = disas.Instrukce;
                        BytesCount++;
                        break;
                    default:
                        int ifbyte2d = GS_Z80.peekb_debug(i);
                        GS_AllInstr += (HexNehex2(ifbyte2d)) + " ";
                        i++;
                        i &= 0xFFFF;

                        if (ifbyte2d > 127)
                        {
                            ifbyte2d = 256 - ifbyte2d;
                            disas.Instrukce = disas.Instrukce.Replace("+", "-");
                        }
                        disas.Instrukce = disas.Instrukce.Replace("d", HexNehex2(ifbyte2d));
                        disas.InstrukceDisassebled = disas.Instrukce;
                        BytesCount++;
                        break;
                }

            }

            bool waschanged = false;
            m = disas.Instrukce.IndexOf("nn");
            if (m != -1)
            {
                string usmsg = "";
                int intpeek = GS_Z80.peekb_debug(i);
                GS_AllInstr += (HexNehex2(intpeek)) + " ";
                i++;
                i &= 0xFFFF;
                int intpeek2 = GS_Z80.peekb_debug(i);
                intpeek = intpeek + (intpeek2 << 8);
                GS_AllInstr += (HexNehex2(intpeek2)) + " ";
                i++;
                i &= 0xFFFF;

                // Unlike Decode, the nn label lookup depends only on RAMinfo being present.
                if (LnxCompiler.RAMinfo != null)
                {
                    usmsg = LnxCompiler.LabelUsedIn(Address);
                    if (usmsg == null) usmsg = "";
                    if (LnxCompiler.NavestiHodnotuVvyhledat(usmsg) == LnxCompiler.ERR_BezHodnoty)
                    {
                        usmsg = LnxCompiler.NavestiVvyhledatJmeno(intpeek, false, false, -1, -1);
                    }
                }
                if (usmsg == "") usmsg = HexNehex4(intpeek);
                disas.Instrukce = disas.Instrukce.Replace("nn", usmsg);
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("nn", intpeek.ToString()); ;
                disas.JumpToAddress = intpeek;
                waschanged = true;
                BytesCount += 2;
            }

            m = disas.Instrukce.IndexOf("n");
            if (m != -1 && !waschanged)
            {
                int ifbyte2n = GS_Z80.peekb_debug(i);
                GS_AllInstr += (HexNehex2(ifbyte2n)) + " ";
                i++;
                i &= 0xFFFF;
                string lbl1 = "";
                if (LnxCompiler.RAMinfo != null)
                {
                    lbl1 = LnxCompiler.LabelUsedIn(Address);
                    if (lbl1 == null) lbl1 = "";
                    if (LnxCompiler.NavestiHodnotuVvyhledat(lbl1) == LnxCompiler.ERR_BezHodnoty)
                        lbl1 = HexNehex2(ifbyte2n);

                }
                if (lbl1 == "") lbl1 = HexNehex2(ifbyte2n);
                disas.Instrukce = disas.Instrukce.Replace("n", lbl1);
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("n", ifbyte2n.ToString());
                waschanged = true;
                BytesCount++;
            }

            m = disas.Instrukce.IndexOf("PC+e");
            if (m != -1)
            {
                int ifbyte2n = GS_Z80.peekb_debug(i);
                GS_AllInstr += (HexNehex2(ifbyte2n)) + " ";
                i++;
                i &= 0xFFFF;
                // Same sign extension as in Decode: offset 80h gives i - 128, offset 7Fh gives i +
                // 127.
                int reladdr = i + ifbyte2n - ((ifbyte2n & 128) << 1);
                if (reladdr < 0)
                {
                    reladdr = reladdr + 0x10000;
                }
                reladdr &= 0xFFFF;
                string lbl = LnxCompiler.NavestiVvyhledatJmeno(reladdr, false, false, -1, -1);
                if (lbl == "") lbl = HexNehex4(reladdr);
                disas.Instrukce = disas.Instrukce.Replace("PC+e", lbl);
                disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("PC+e", reladdr.ToString()); ;
                disas.JumpToAddress = reladdr;
                BytesCount++;
            }
            int ccount = BytesCount - 1;
            // Writes to the same InstructionStarts map as Decode, so the two decoders overwrite
            // each other's marks.
            InstructionStarts[Address] = 0;
            for (; ccount > 0; ccount--)
            {
                Address++;
                Address &= 0xFFFF;
                InstructionStarts[Address] = 255;
            }

            disas.InstrukceDisassebled = disas.InstrukceDisassebled.Replace("	", "");
            disas.Instrukce = disas.Instrukce.Replace("	", "");

            disas.AdresaNasledujiciInstrukce = i;
            return disas;
        }


        //
        // CONVERTORS
        //

        public static string HexNehex(int Numero)
        {


            // No padding in either mode: 10 gives "A" in hex mode and "10" otherwise.
            if (HEX)
            {
                return Numero.ToString("X");

            }
            else { return Numero.ToString(); }
        }
        /// <summary>
        /// Only the hex form carries a suffix: 255 gives "FFh", while decimal gives "255" with
        /// none.
        /// </summary>
        public static string HexNehexH(int Numero)
        {


            if (HEX)
            {
                return Numero.ToString("X") + "h";

            }
            else { return Numero.ToString(); }
        }

        /// <summary>
        /// Hex mode gives a space plus four digits, such as " 00FF", five characters in all.
        /// </summary>
        public static string HexNehexSpc(int Numero)
        {


            if (HEX)
            {
                return " " + Numero.ToString("X4");

            }
            else
            {
                // Decimal mode puts four spaces in front of the number before passing it to
                // Right(5).
                return ("    " + Numero.ToString()).Right(5);
            }
        }

        /// <summary>
        /// Hex pads to four digits (10 gives "000A"), while decimal is not padded.
        /// </summary>
        public static string HexNehex4(int Numero)
        {

            if (HEX)
            {
                return Numero.ToString("X4");

            }
            else return Numero.ToString();
        }
        /// <summary>
        /// "X2" pads to at least two digits, and larger values print all of their digits, so this
        /// also serves for 16-bit words.
        /// </summary>
        public static string HexNehex2(int Numero)
        {
            if (HEX)
            {
                return Numero.ToString("X2");

            }
            else return Numero.ToString();
        }

    }
}
