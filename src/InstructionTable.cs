using System;
using System.Text;

namespace LordeNo
{
    /// <summary>
    /// The Z80 instruction tables read by the disassembler (EmuLib.Decode) and the assembler
    /// (LnxCompiler.VyhledejStrojovyKod): 0 plain, 1 CB, 2 DD, 3 DDCB, 4 ED, 5 FD, 6 FDCB.
    /// Each line is the opcode in hex without a leading zero, a tab, the instruction (upper case,
    /// one space after the mnemonic) and "\r\n". Lines go in opcode order, so a one-digit key
    /// such as "A\t" comes before "1A\t". The plain, DD and FD tables have no line for the
    /// prefixes CB, DD, ED, FD. Placeholders (lower case): n byte, nn word, d index displacement,
    /// PC+e relative jump target; bit, IM and RST (decimal) numbers are written out. A trailing
    /// "*" marks an opcode that repeats another one (or whose prefix does nothing): the assembler
    /// takes the line without "*" first.
    /// </summary>
    static class InstructionTable
    {
        static readonly string[] R = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
        static readonly string[] CC = { "NZ", "Z", "NC", "C", "PO", "PE", "P", "M" };
        static readonly string[] Alu = { "ADD A,", "ADC A,", "SUB ", "SBC A,", "AND ", "XOR ", "OR ", "CP " };
        static readonly string[] Rot = { "RLC ", "RRC ", "RL ", "RR ", "SLA ", "SRA ", "SLL ", "SRL " };

        public static string[] SeznamInstrukci = new string[]
        {
            Table(op => Plain(op, "HL")),
            Table(op => Cb(op, "(HL)")),
            Table(op => Index(op, "IX")),
            Table(op => Cb(op, "(IX+d)")),
            Table(Ed),
            Table(op => Index(op, "IY")),
            Table(op => Cb(op, "(IY+d)")),
        };

        static string Table(Func<int, string> Instr)
        {
            StringBuilder sb = new StringBuilder();
            for (int op = 0; op < 256; op++)
            {
                string s = Instr(op);
                if (s != null)
                    sb.Append(op.ToString("X") + "\t" + s + "\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unprefixed opcode with HL as given: "HL", or "IX"/"IY" for the DD/FD forms, where H and
        /// L become IXH and IXL and (HL) becomes (IX+d). Null for a prefix byte.
        /// </summary>
        static string Plain(int op, string hl)
        {
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1;
            bool q = (y & 1) == 1;
            string[] r = (string[])R.Clone();
            string[] rp = { "BC", "DE", hl, "SP" };
            if (hl != "HL")
            {
                r[6] = "(" + hl + "+d)";
                // LD H,(IX+d) and LD (IX+d),L keep plain H and L.
                if (x != 1 || (y != 6 && z != 6))
                {
                    r[4] = hl + "H";
                    r[5] = hl + "L";
                }
            }
            switch (x)
            {
                case 0:
                    switch (z)
                    {
                        case 0:
                            return y < 4 ? new[] { "NOP", "EX AF,AF´", "DJNZ PC+e", "JR PC+e" }[y] : "JR " + CC[y - 4] + ",PC+e";
                        case 1:
                            return q ? "ADD " + hl + "," + rp[p] : "LD " + rp[p] + ",nn";
                        case 2:
                            string mem = new[] { "(BC)", "(DE)", "(nn)", "(nn)" }[p];
                            string reg = p == 2 ? hl : "A";
                            return q ? "LD " + reg + "," + mem : "LD " + mem + "," + reg;
                        case 3:
                            return (q ? "DEC " : "INC ") + rp[p];
                        case 4:
                            return "INC " + r[y];
                        case 5:
                            return "DEC " + r[y];
                        case 6:
                            return "LD " + r[y] + ",n";
                        default:
                            return new[] { "RLCA", "RRCA", "RLA", "RRA", "DAA", "CPL", "SCF", "CCF" }[y];
                    }
                case 1:
                    return y == 6 && z == 6 ? "HALT" : "LD " + r[y] + "," + r[z];
                case 2:
                    return Alu[y] + r[z];
            }
            switch (z)
            {
                case 0:
                    return "RET " + CC[y];
                case 1:
                    return q ? new[] { "RET", "EXX", "JP (" + hl + ")", "LD SP," + hl }[p] : "POP " + (p == 3 ? "AF" : rp[p]);
                case 2:
                    return "JP " + CC[y] + ",nn";
                case 3:
                    return new[] { "JP nn", null, "OUT (n),A", "IN A,(n)", "EX (SP)," + hl, "EX DE,HL", "DI", "EI" }[y];
                case 4:
                    return "CALL " + CC[y] + ",nn";
                case 5:
                    return q ? (p == 0 ? "CALL nn" : null) : "PUSH " + (p == 3 ? "AF" : rp[p]);
                case 6:
                    return Alu[y] + "n";
                default:
                    return "RST " + y * 8;
            }
        }

        /// <summary>
        /// DD/FD opcode: the IX/IY form, or the plain instruction marked "*" when the prefix
        /// changes nothing.
        /// </summary>
        static string Index(int op, string ix)
        {
            string s = Plain(op, ix);
            return s == null || s != Plain(op, "HL") ? s : s + "*";
        }

        /// <summary>
        /// CB opcode on m = "(HL)", or DDCB/FDCB opcode on m = "(IX+d)"/"(IY+d)", where a register
        /// in the low bits gets a copy of the result (BIT only repeats the (IX+d) form).
        /// </summary>
        static string Cb(int op, string m)
        {
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7;
            string s = (x == 0 ? Rot[y] : new[] { "", "BIT ", "RES ", "SET " }[x] + y + ",") + (m == "(HL)" ? R[z] : m);
            if (z == 6 || m == "(HL)")
                return s;
            return x == 1 ? s + "*" : "LD " + R[z] + "," + s;
        }

        /// <summary>ED opcode; the ones the CPU runs as a two-byte NOP read "NOP*".</summary>
        static string Ed(int op)
        {
            int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1;
            bool q = (y & 1) == 1;
            string[] rp = { "BC", "DE", "HL", "SP" };
            if (x == 2 && z < 4 && y > 3)
                return new[] { "LDI", "CPI", "INI", "OUTI", "LDD", "CPD", "IND", "OUTD", "LDIR", "CPIR", "INIR", "OTIR", "LDDR", "CPDR", "INDR", "OTDR" }[(y - 4) * 4 + z];
            if (x != 1)
                return "NOP*";
            switch (z)
            {
                case 0:
                    return "IN " + (y == 6 ? "F" : R[y]) + ",(C)";
                case 1:
                    return "OUT (C)," + (y == 6 ? "0" : R[y]);
                case 2:
                    return (q ? "ADC HL," : "SBC HL,") + rp[p];
                case 3:
                    return (q ? "LD " + rp[p] + ",(nn)" : "LD (nn)," + rp[p]) + (p == 2 ? "*" : "");
                case 4:
                    return y == 0 ? "NEG" : "NEG*";
                case 5:
                    return y == 1 ? "RETI" : y == 0 ? "RETN" : "RETN*";
                case 6:
                    return "IM " + new[] { "0", "0*", "1", "2", "0*", "0*", "1*", "2*" }[y];
                default:
                    return new[] { "LD I,A", "LD R,A", "LD A,I", "LD A,R", "RRD", "RLD", "NOP*", "NOP*" }[y];
            }
        }
    }
}
