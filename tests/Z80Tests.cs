using System.Linq;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    /// <summary>Programs at 0x8000 of a 48K memory map, run through Z80.Exec one instruction at a time.</summary>
    public class Z80Tests : System.IDisposable
    {
        static readonly int UlaInterruptStart = ULA.InterruptStart8;

        public Z80Tests()
        {
            // The frame interrupt of the ULA stays out of the way; the tests raise their own.
            ULA.InterruptStart8 = 1 << 30;
            ULA.SelectedModel = ULA.ModelSpectrum48;
            ULA.TimingMachine = ULA.ModelSpectrum48;
            Z80.VideoTacts = 0;       // top border: no contention unless a test asks for it
            Z80.RAM = new byte[0x4000, 4];
            Z80.RamMap = new[] { 0, 1, 2, 3 };
            Z80.Reset();
            Z80.MegaTurbo = true;
            Z80.SP = 0xff00;
            Z80.BreakPoints = new BreakPointDef[0];
            Z80.Z80debugEnable = Z80.CPU_pause = false;
        }

        public void Dispose()
        {
            ULA.InterruptStart8 = UlaInterruptStart;
        }

        static void Load(string code, int address = 0x8000)
        {
            byte[] bytes = code.Split(' ').Select(b => System.Convert.ToByte(b, 16)).ToArray();
            for (int i = 0; i < bytes.Length; i++) Z80.pokeb(address + i, bytes[i]);
            Z80.PC = (ushort)address;
        }

        /// <summary>Runs instructions (with the interrupts they let in); returns the T-states spent.</summary>
        static long Run(int instructions)
        {
            long t = Z80.Tstates;
            for (int i = 0; i < instructions; i++)
            {
                Z80.cycle = 0;
                Z80.Exec(1);
            }
            return Z80.Tstates - t;
        }

        [Theory]
        [InlineData("C6 01", 0x7f, 0x00, 0x80, 0x94)]     // ADD A,1: overflow, half carry
        [InlineData("CE 00", 0xff, 0x01, 0x00, 0x51)]     // ADC A,0 with carry: zero, half carry, carry
        [InlineData("D6 01", 0x80, 0x00, 0x7f, 0x3e)]     // SUB 1: overflow, bits 5 and 3 of the result
        [InlineData("DE 00", 0x00, 0x01, 0xff, 0xbb)]     // SBC A,0 with carry: borrow
        [InlineData("FE 01", 0x30, 0x00, 0x30, 0x12)]     // CP 1: A kept, bits 5 and 3 of the operand
        [InlineData("E6 0F", 0xf0, 0x00, 0x00, 0x54)]     // AND: half carry, parity
        [InlineData("F6 02", 0x01, 0x00, 0x03, 0x04)]     // OR
        [InlineData("EE 7F", 0xff, 0x00, 0x80, 0x80)]     // XOR
        [InlineData("3C", 0x7f, 0x01, 0x80, 0x95)]        // INC A keeps carry
        [InlineData("3D", 0x80, 0x00, 0x7f, 0x3e)]        // DEC A
        [InlineData("C6 27 27", 0x15, 0x00, 0x42, 0x14)]  // ADD then DAA: 15 + 27 = 42
        [InlineData("D6 15 27", 0x42, 0x00, 0x27, 0x26)]  // SUB then DAA: 42 - 15 = 27
        [InlineData("07", 0x81, 0x00, 0x03, 0x01)]        // RLCA
        [InlineData("1F", 0x01, 0x01, 0x80, 0x01)]        // RRA through carry
        [InlineData("CB 37", 0x80, 0x00, 0x01, 0x01)]     // SLL A
        [InlineData("CB 2F", 0x81, 0x00, 0xc0, 0x85)]     // SRA A
        [InlineData("CB 7F", 0x80, 0x00, 0x80, 0x90)]     // BIT 7,A: sign
        [InlineData("CB 47", 0x28, 0x00, 0x28, 0x7c)]     // BIT 0,A: zero, bits 5 and 3 of A
        public void AluRotateAndBitSetResultAndFlags(string code, int a, int f, int resultA, int resultF)
        {
            Load(code);
            Z80.A = a;
            Z80.F = f;
            while (Z80.PC < 0x8000 + (code.Length + 1) / 3) Run(1);
            Assert.Equal(resultA, Z80.A);
            Assert.Equal(resultF, Z80.F);
        }

        [Fact]
        public void LdirCopiesAndCpirStopsAtTheMatch()
        {
            Load("ED B0 ED B1");
            Z80.pokeb(0x9000, 0x11);
            Z80.pokeb(0x9001, 0x22);
            Z80.HL(0x9000);
            Z80.DE(0xa000);
            Z80.BC(2);
            Assert.Equal(21 + 16, Run(2));
            Assert.Equal(0x22, Z80.peekb(0xa001));
            Assert.Equal(0, Z80.BC());

            Z80.HL(0x9000);
            Z80.BC(5);
            Z80.A = 0x22;
            Assert.Equal(21 + 16, Run(2));
            Assert.Equal(0x8004, Z80.PC);
            Assert.Equal(0x9002, Z80.HL());
            Assert.Equal(3, Z80.BC());
            Assert.Equal(0x44, Z80.F & 0x44);   // Z: found, P/V: BC not 0
        }

        [Fact]
        public void IndexedInstructionsUseTheDisplacement()
        {
            Load("DD 7E FE FD 36 05 AA DD CB 03 CE");   // LD A,(IX-2); LD (IY+5),AAh; SET 1,(IX+3)
            Z80._IX = 0x9002;
            Z80._IY = 0x9100;
            Z80.pokeb(0x9000, 0x5a);
            Assert.Equal(19 + 19 + 23, Run(3));
            Assert.Equal(0x5a, Z80.A);
            Assert.Equal(0xaa, Z80.peekb(0x9105));
            Assert.Equal(0x02, Z80.peekb(0x9005));
        }

        [Fact]
        public void CallPushPopAndRet()
        {
            Load("C5 D1 C9", 0x8100);           // PUSH BC; POP DE; RET
            Load("CD 00 81");                   // CALL 8100h
            Z80.BC(0x1234);
            Assert.Equal(17 + 11 + 10 + 10, Run(4));
            Assert.Equal(0x8003, Z80.PC);
            Assert.Equal(0xff00, Z80.SP);
            Assert.Equal(0x1234, Z80.DE());
            Assert.Equal(0x8003, Z80.peekw(0xfefe));
            Assert.Equal(0x8100, Z80.CallStack[(Z80.CallStack_FreePos - 1) & 63].Address);
        }

        [Theory]
        [InlineData(1, 0x0038, 4 + 13)]
        [InlineData(2, 0x1234, 4 + 19)]
        public void InterruptIsTakenInModes1And2(int mode, int target, int tstates)
        {
            Load("00");
            Z80.IM = mode;
            Z80.I = 0x90;
            Z80.pokew(0x90ff, 0x1234);
            Z80.IFF1_ei = Z80.IFF2 = true;
            Z80.Irq(0xff);
            Assert.Equal(tstates, Run(1));
            Assert.Equal(target, Z80.PC);
            Assert.Equal(0x8001, Z80.peekw(Z80.SP));
            Assert.False(Z80.IFF1_ei);
        }

        [Fact]
        public void InterruptWaitsOneInstructionAfterEi()
        {
            Load("FB 00 00");
            Z80.IM = 1;
            Z80.Irq(0xff);
            Run(1);
            Assert.Equal(0x8001, Z80.PC);
            Run(1);
            Assert.Equal(0x0038, Z80.PC);
            Assert.Equal(0x8002, Z80.peekw(Z80.SP));
        }

        [Fact]
        public void HaltIdlesUntilAnInterrupt()
        {
            Load("FB 76");
            Z80.IM = 1;
            Assert.Equal(4 + 4 + 3 * 4, Run(5));
            Assert.Equal(0x8002, Z80.PC);
            Z80.Irq(0xff);
            Run(1);
            Assert.Equal(0x0038, Z80.PC);
            Assert.Equal(0x8002, Z80.peekw(Z80.SP));
        }

        [Theory]
        [InlineData("3A 00 90", 13)]    // LD A,(nn)
        [InlineData("20 05", 7)]        // JR NZ, not taken
        [InlineData("10 FE", 13)]       // DJNZ, taken
        [InlineData("C8", 11)]          // RET Z, taken
        [InlineData("C4 00 00", 10)]    // CALL NZ, not taken
        [InlineData("DD E3", 23)]       // EX (SP),IX
        [InlineData("CB 46", 12)]       // BIT 0,(HL)
        public void InstructionTakesItsTStates(string code, int tstates)
        {
            Load(code);
            Z80.F = 0x40;
            Z80.B = 2;
            Assert.Equal(tstates, Run(1));
        }

        [Fact]
        public void FetchFromContendedMemoryIsDelayed()
        {
            Load("00", 0x4000);
            Z80.VideoTacts = 14335;   // first tact of the paper area
            Assert.Equal(4 + 5, Run(1));
        }

        [Fact]
        public void DmaTakesItsCommandsAfterAReadMaskAndAnInterruptControlByte()
        {
            bool enable = DMA.DMA_enable;
            DMA.DMA_enable = true;
            DMA.DMA_Reset();
            Load("11 22 33", 0x9000);
            // Each byte goes to port 0Bh with LD A,n; OUT (0Bh),A: read mask follows (BB) and the
            // mask; WR4 with an interrupt control byte that announces nothing more; WR0 A to B, port A
            // 9000h, length 2; WR1 and WR2 memory, incrementing; WR4 continuous, port B A000h; load; enable.
            int[] bytes = { 0xBB, 0xFF, 0xB1, 0x00, 0x7D, 0x00, 0x90, 0x02, 0x00, 0x14, 0x10, 0xAD, 0x00, 0xA0, 0xCF, 0x87 };
            Load(string.Join(" ", bytes.Select(b => "3E " + b.ToString("X2") + " D3 0B")) + " 00 00 00 00");
            Run(2 * bytes.Length + 4);
            DMA.DMA_enable = enable;
            Assert.Equal(new[] { 0x11, 0x22, 0x33 }, Enumerable.Range(0xA000, 3).Select(Z80.peekb).ToArray());
        }

        [Fact]
        public void BreakpointPausesBeforeItsInstructionUntilRun()
        {
            Load("00 00 00 00");
            Z80.AddBreakpoint(new BreakPointDef { BreakPointType = 1, RegisterId = Z80.RegisterType.PC, ValueRangeFrom = 0x8002, ValueRangeTo = 0x8002, RamPage = 2 });
            Z80.Z80debugEnable = true;
            Thread cpu = new Thread(() => Run(4)) { IsBackground = true };
            cpu.Start();
            for (int i = 0; i < 200 && !Z80.CPU_is_paused; i++) Thread.Sleep(10);
            Assert.True(Z80.CPU_is_paused);
            Assert.Equal(0x8002, Z80.PC);
            Assert.True(Z80.BreakPoints[0].Executed);

            Z80.Debug_RUN();
            Assert.True(cpu.Join(2000));
            Assert.Equal(0x8004, Z80.PC);
        }

        [Fact]
        public void StepOutPausesAfterTheReturn()
        {
            Load("00 C9", 0x8100);              // NOP; RET
            Z80.push(0x8003);
            Z80.Debug_STEP_OUT();
            Run(1);
            Assert.False(Z80.CPU_pause);
            Run(1);
            Assert.True(Z80.CPU_pause);
            Assert.Equal(0x8003, Z80.PC);
        }

        [Fact]
        public void WatchesTakeTheTimeOfASectionAndARegister()
        {
            Load("00 3C 00");                   // NOP; INC A; NOP
            Z80.WatchData_Clear();
            Z80.AddBreakpoint(new BreakPointDef { BreakPointType = 7, RegisterId = Z80.RegisterType.PC, addressRangeFrom = 0x8000, addressRangeTo = 0x8002, WatchID = Z80.WatchData_Add("t") });
            Z80.AddBreakpoint(new BreakPointDef { BreakPointType = 7, RegisterId = Z80.RegisterType.A, addressRangeFrom = 0x8002, addressRangeTo = -1, WatchID = Z80.WatchDataV2_Add("a") });
            Z80.A = 4;
            Z80.Z80debugEnable = true;
            Run(3);
            Assert.Equal(8, Z80.WatchData[0].Value);
            Assert.Equal(5, Z80.WatchDataV2[0].Value);
        }
    }
}
