/*
 * Runs the emulated Z80. Exec drives a slice of instructions, Step fetches each opcode and
 * dispatches through ExecMain to ExecED and ExecIndex, and Tick charges the T-states each handler
 * returns to the video, tape, disk, copper, DMA and audio devices. Every opcode handler works on
 * the shared register fields and returns its T-state count rather than adding it itself, so time
 * advances in one place. Between instructions Exec checks breakpoints and watches when debugging
 * is on, honours pause requests from other threads, and takes NMI or IRQ once EI's one-instruction
 * delay has run out.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LordeNo
{
    /// <summary>
    /// Instruction execution: reset, the run loop with its per-instruction hooks, interrupts and the
    /// main, CB, ED, DD/FD and DDCB/FDCB opcode tables.
    /// </summary>
    public static partial class Z80
    {
        /// <summary>
        /// Bit masks of F in the Z80 layout: carry bit 0, subtract bit 1, parity/overflow bit 2,
        /// the copied bits 3 and 5, half carry bit 4, zero bit 6 and sign bit 7.
        /// </summary>
        const int FC = 1, FN = 2, FP = 4, F3 = 8, FH = 16, F5 = 32, FZ = 64, FS = 128;
        /// <summary>Flag tested by the conditions NZ/Z, NC/C, PO/PE, P/M.</summary>
        static readonly int[] CondFlag = { FZ, FC, FP, FS };

        /// <summary>Sign, zero, bits 5 and 3 and parity of each byte value.</summary>
        public static int[] SZP = MakeSZP();

        /// <summary>The CPU's internal address latch (MEMPTR); BIT n,(HL) shows its bits 11 and 13.</summary>
        static int WZ;
        /// <summary>
        /// T-states gathered towards the next 80-tact step of sDMA and Audio; Tick keeps it below
        /// 80 between calls.
        /// </summary>
        static int Tact80Tacts;
        /// <summary>
        /// Stopwatch time, in milliseconds, at which the current slice is due to end; Exec adds 20
        /// per slice and Paused resets it.
        /// </summary>
        static long PaceMs;
        /// <summary>
        /// SecPerTact is taken from ULA.Get_Hz at the start of each slice. SlowMs carries the part
        /// of a millisecond not yet slept in slow mode.
        /// </summary>
        static double SecPerTact, SlowMs;
        /// <summary>
        /// Set by Paused and cleared after the next Step, so BPcheck is skipped for exactly one
        /// instruction.
        /// </summary>
        static bool SkipBreakpointOnce;

        static int[] MakeSZP()
        {
            int[] t = new int[256];
            for (int i = 0; i < 256; i++)
            {
                // Folds the byte onto itself so that bit 0 ends as the XOR of all eight bits. For
                // 0x03, p goes 0x03, 0x03, 0x02, so bit 0 is 0, the parity is even and FP is set.
                int p = i ^ i >> 4;
                p ^= p >> 2;
                p ^= p >> 1;
                // Bits 7, 5 and 3 come straight from the value; 0 gets FZ and, having even parity,
                // FP as well.
                t[i] = i & (FS | F5 | F3) | (i == 0 ? FZ : 0) | ((p & 1) == 0 ? FP : 0);
            }
            return t;
        }

        public static void Reset()
        {
            // Only PC, SP, AF, I, R, IM, the interrupt state and the counters are set; BC, DE, HL,
            // the index registers and the shadow set keep their values.
            PC = 0;
            SP = 0xffff;
            A = F = 0xff;
            I = _R = IM = 0;
            IFF1_ei = IFF2 = NMI = IRQ = false;
            HaltWait = WaitToEI = cycle = WZ = Tact80Tacts = 0;
        }

        /// <summary>
        /// Runs one slice: instructions until cycle reaches tacts (the excess stays for the next
        /// slice), then waits so that slices go 50 a second unless MegaTurbo.
        /// </summary>
        public static void Exec(int tacts)
        {
            // Read once per slice, so a change of clock takes effect from the next slice.
            SecPerTact = 1.0 / ULA.Get_Hz();
            while (cycle < tacts)
            {
                if (CPU_pause)
                {
                    // Paused blocks until the pause ends. The continue then goes round the loop
                    // again, which also catches a new pause request before any instruction runs.
                    if (Paused()) return;
                    continue;
                }
                // A busy DMA holds the bus; one that does not move (disabled) lets the CPU run.
                int t = DMA.DMA_Busy ? DMA.DMA_tact() : 0;
                if (t == 0)
                {
                    // A halted CPU still spends 4 T-states per round and increments R, and the
                    // time counts as idle.
                    if (HaltWait == 1)
                    {
                        IncR();
                        t = 4;
                        CPU_Idle_StatesT += 4;
                    }
                    else
                    {
                        // Any HaltWait value other than 1 is cleared here before the instruction
                        // runs.
                        HaltWait = 0;
                        if (Z80debugEnable)
                        {
                            // The check comes before the fetch, so the CPU stops with PC on the
                            // breakpoint and the instruction not yet run.
                            if (!SkipBreakpointOnce && BPcheck())
                            {
                                PauseByBreakpoint = CPU_pause = true;
                                // CPU_pause is now set, so the next round of the loop goes
                                // straight to Paused.
                                continue;
                            }
                            Watches();
                        }
                        SkipBreakpointOnce = false;
                        t = Step();
                        // StepsToPause counts instructions down; when it is set to 1, the CPU
                        // pauses right after this instruction.
                        if (StepsToPause > 0 && --StepsToPause == 0) DebugPause();
                        // Step out: the pause comes once SP has risen to the recorded value or
                        // above, that is, after the return that pops past it.
                        if (Breakpoint_StepOutSP != -1 && SP >= Breakpoint_StepOutSP)
                        {
                            Breakpoint_StepOutSP = -1;
                            DebugPause();
                        }
                    }
                }
                Tick(t);
                // Slow mode adds the instruction's emulated time in milliseconds and sleeps whole
                // milliseconds. At TactPerSec 1000, a 4 T-state instruction adds 4 and sleeps 4
                // ms. At 100000 it adds 0.04, and the sleep waits until about 25 such instructions
                // add up.
                if (TactPerSec > 0 && (SlowMs += t * 1000.0 / TactPerSec) >= 1)
                {
                    Thread.Sleep((int)SlowMs);
                    SlowMs -= (int)SlowMs;
                }
                // Right after EI the interrupt waits one more instruction.
                if (WaitToEI != 0) WaitToEI--;
                else if (NMI || IRQ && IFF1_ei)
                {
                    // Reached when NMI is set, or IRQ with IFF1_ei, since && binds tighter than
                    // ||. checkInterrupt gives the T-states of an accepted interrupt and 0 when
                    // none is taken; only for a positive count are R stepped, WZ set and the time
                    // charged.
                    t = checkInterrupt();
                    if (t > 0)
                    {
                        IncR();
                        WZ = PC;
                        Tick(t);
                    }
                }
            }
            // Keeps the overshoot: a slice of 1000 that ended at 1007 leaves cycle at 7 for the
            // next slice.
            cycle -= tacts;

            long now = TStopky.ElapsedMilliseconds;
            // Sleeps only for the time still left before the slice is due; an early slice waits,
            // and a late one lets the next start at once.
            PaceMs += 20;
            // More than 100 ms off (a slow host, or the stopwatch restarted) starts the count again.
            if (MegaTurbo || TactPerSec > 0 || Math.Abs(now - PaceMs) > 100) PaceMs = now;
            else if (PaceMs > now) Thread.Sleep((int)(PaceMs - now));
        }

        /// <summary>Pause handshake; returns true when the program quits meanwhile.</summary>
        static bool Paused()
        {
            // A breakpoint pause asks both the assembler editor and the debugger to follow PC.
            if (PauseByBreakpoint) FollowPC_Change_ASME = FollowPC_Change_DBG = true;
            // CPU_is_paused tells other threads the CPU has actually stopped; CPU_pause is only
            // the request.
            CPU_is_paused = true;
            DebugWindow w = ZXspectrumForm.Debug_Window;
            if (w != null) w.RefreshSCR();
            while (CPU_pause && !Quit) Thread.Sleep(10);
            // Reached once CPU_pause is cleared or Quit is set; the loop before it polls every 10
            // ms.
            CPU_is_paused = PauseByBreakpoint = false;
            // The instruction at a breakpoint that paused the CPU runs when it goes on.
            SkipBreakpointOnce = true;
            // Restarting the pace from now keeps the paused time out of the next slice's timing.
            PaceMs = TStopky.ElapsedMilliseconds;
            return Quit;
        }

        /// <summary>
        /// Only requests the pause; Exec stops at the top of its next round, after Tick has charged
        /// the current instruction.
        /// </summary>
        static void DebugPause()
        {
            CPU_pause = true;
            FollowPC_Change_ASME = FollowPC_Change_DBG = true;
        }

        /// <summary>Time passing: contention, counters and every device that runs on CPU tacts.</summary>
        static void Tick(int t)
        {
            // ContendedV3 has already moved VideoTacts over the contended accesses (base tacts plus
            // delay); the rest of the instruction and the delays are added here.
            VideoTacts += t - VideoTacts_ReadBytesTacts;
            // The M1 contention delay is added to the time charged everywhere below. Both
            // carry-overs are cleared so the next instruction starts from zero.
            t += VideoTacts_M1;
            VideoTacts_M1 = VideoTacts_ReadBytesTacts = 0;
            cycle += t;
            Tstates += t;
            CycleAll += t;
            // TactRealTime accumulates seconds of emulated time, using the clock read at the start
            // of the slice.
            TactRealTime += t * SecPerTact;
            // TactToPause counts T-states down and pauses when it reaches or passes zero. It is
            // then left at 0 so it does not fire again.
            if (TactToPause > 0 && (TactToPause -= t) <= 0)
            {
                TactToPause = 0;
                DebugPause();
            }

            ULA.Ula_Beam_Sync(t);
            if (ULA.TapeState == ULA.TapePlay && (TapeSimulatorTicksToCall -= t) <= 0)
            {
                // LoadSaveTapeWave sets the length of the next edge in 3.5 MHz tacts; states that
                // set none run on at once. The overshoot is carried over.
                int rest = TapeSimulatorTicksToCall;
                // The loop also ends when the tape leaves the play state, so it stops even when no
                // length was set.
                do
                {
                    TapeSimulatorTicksToCall = 0;
                    ULA.LoadSaveTapeWave();
                }
                while (TapeSimulatorTicksToCall == 0 && ULA.TapeState == ULA.TapePlay);
                // With Hz_multiplierX at 1, a next edge of 1000 and an overshoot of -3 gives 997
                // tacts to wait.
                TapeSimulatorTicksToCall = TapeSimulatorTicksToCall * Hz_multiplierX + rest;
            }
            if (D80.Enable) WD2797.Sync(t);
            if (MB03.Enable) MB03.Copper_tacts(t);
            ULA.HGFX_ResetBuffer_Step(t);
            // Each full 80 T-states steps sDMA and Audio once: with 70 carried and t of 23, the
            // sum of 93 gives one step and leaves 13.
            for (Tact80Tacts += t; Tact80Tacts >= 80; Tact80Tacts -= 80)
            {
                // The T-states sDMA.Tact80 returns go into cycle only, not into Tstates or
                // CycleAll, and so shorten the rest of the slice.
                cycle += sDMA.Tact80();
                Audio.Tact80();
            }
        }

        public static void Irq(int vector)
        {
            // The vector is stored before IRQ is raised; Exec takes the request only with IFF1_ei
            // set and no EI delay pending.
            I_Vector = vector;
            IRQ = true;
        }

        public static void Nmi()
        {
            // Exec takes an NMI at the next instruction boundary with no EI delay pending,
            // whatever IFF1_ei says.
            NMI = true;
        }

        /// <summary>RETN and RETI: return, and IFF1 takes IFF2 back.</summary>
        public static void RetN()
        {
            PC = (ushort)pop();
            WZ = PC;
            IFF1_ei = IFF2;
        }

        public static void push(int value)
        {
            // The high byte goes to SP-1 and the low byte to SP-2, so pop's peekw at SP reads the
            // value back in little-endian order.
            SP--;
            pokeb(SP, value >> 8);
            SP--;
            pokeb(SP, value);
        }

        public static int pop()
        {
            int value = peekw(SP);
            SP += 2;
            return value;
        }

        public static int inc8(int value)
        {
            int r = value + 1 & 0xff;
            // C is kept and N cleared. P/V marks signed overflow, which for +1 happens only from
            // 0x7F to 0x80, and H marks a carry out of bit 3, as from 0x0F to 0x10.
            F = F & FC | SZP[r] & ~FP | (r == 0x80 ? FP : 0) | ((r & 0x0f) == 0 ? FH : 0);
            return r;
        }

        public static int dec8(int value)
        {
            int r = value - 1 & 0xff;
            // N is set. P/V marks the step from 0x80 to 0x7F, and H marks a borrow into bit 3, as
            // from 0x10 to 0x0F.
            F = F & FC | FN | SZP[r] & ~FP | (r == 0x7f ? FP : 0) | ((r & 0x0f) == 0x0f ? FH : 0);
            return r;
        }

        public static void exx_NoCycle()
        {
            // Swaps BC, DE and HL with the shadow set and charges no T-states; the opcode handler
            // returns those.
            int t;
            t = B; B = B1; B1 = t;
            t = C; C = C1; C1 = t;
            t = D; D = D1; D1 = t;
            t = E; E = E1; E1 = t;
            t = H; H = H1; H1 = t;
            t = L; L = L1; L1 = t;
        }

        public static void ex_AF_AF_NoCycle()
        {
            int t;
            t = A; A = A1; A1 = t;
            t = F; F = F1; F1 = t;
        }

        /// <summary>
        /// Whether a breakpoint halts at the current PC (fast-step type 0 on the address, type 1 on PC
        /// or a register within the value range); marks the ones that match as Executed.
        /// </summary>
        public static bool BPcheck()
        {
            // All enabled breakpoints are tested, not just up to the first hit, so every matching
            // one is marked Executed.
            bool hit = false;
            lock (BreakPointsLock)
                foreach (BreakPointDef bp in BreakPoints)
                {
                    if (!bp.Enabled) continue;
                    switch (bp.BreakPointType)
                    {
                        case 0:
                            if (bp.addressRangeFrom != PC || !OnPage(bp)) continue;
                            break;
                        case 1:
                            int v = RegValue(bp.RegisterId);
                            // The upper bound is the larger of From and To, so a To below From
                            // matches From alone: From 0x8000 with To 0 hits only at 0x8000.
                            if (v < bp.ValueRangeFrom || v > Math.Max(bp.ValueRangeFrom, bp.ValueRangeTo)) continue;
                            // A PC range must also fall on the breakpoint's page; ranges on other
                            // registers ignore pages.
                            if (bp.RegisterId == RegisterType.PC && !OnPage(bp)) continue;
                            break;
                        default:
                            // Other types, watches included, never pause here.
                            continue;
                    }
                    bp.Executed = hit = true;
                }
            return hit;
        }

        /// <summary>
        /// Fills the watches (type 7, from #watch and #watchreg): #watchreg takes its register at its
        /// address; #watch takes the T-states from its address to its #watchres address, or between
        /// two passes through its address when it has no end.
        /// </summary>
        static void Watches()
        {
            lock (BreakPointsLock)
                foreach (BreakPointDef bp in BreakPoints)
                {
                    // A watch takes part when PC equals its start or its end address and PC lies
                    // on its page.
                    if (bp.BreakPointType != 7 || !bp.Enabled || bp.addressRangeFrom != PC && bp.addressRangeTo != PC || !OnPage(bp)) continue;
                    // #watch entries, on PC, index WatchData; #watchreg entries index WatchDataV2.
                    List<WatchDef> list = bp.RegisterId == RegisterType.PC ? WatchData : WatchDataV2;
                    // An index outside the list skips the entry rather than throwing.
                    if (bp.WatchID < 0 || bp.WatchID >= list.Count) continue;
                    if (bp.RegisterId != RegisterType.PC)
                    {
                        if (bp.addressRangeFrom == PC) WatchValue(list[bp.WatchID], RegValue(bp.RegisterId));
                        continue;
                    }
                    // With start 0x8000 and end 0x8010, passing 0x8000 stores Tstates in WTmp2.
                    // Passing 0x8010 records the difference and then sets WTmp2 to -1 until the
                    // start comes round again.
                    if (bp.WTmp2 != -1 && (bp.addressRangeTo == PC || bp.addressRangeTo == -1)) WatchValue(list[bp.WatchID], Tstates - bp.WTmp2);
                    // With no end (-1), each pass through the start both records the time since
                    // the previous pass and restarts the count from now.
                    bp.WTmp2 = bp.addressRangeFrom == PC ? Tstates : -1;
                }
        }

        static void WatchValue(WatchDef w, long v)
        {
            // MinValue and MaxValue stay -1 until the first value, which is also the StartValue.
            if (w.MinValue == -1 && w.MaxValue == -1) w.StartValue = w.MinValue = w.MaxValue = v;
            w.Value = v;
            w.MinValue = Math.Min(w.MinValue, v);
            w.MaxValue = Math.Max(w.MaxValue, v);
        }

        /// <summary>Whether PC lies in the breakpoint's page: a RamMap page, or an MB03 (Device 1) or eLeMeNt (Device 2) page.</summary>
        static bool OnPage(BreakPointDef bp)
        {
            // RamPage -1 matches any page.
            if (bp.RamPage == -1) return true;
            int a;
            bool rom;
            switch (bp.Device)
            {
                case 1:
                    a = MB03.GetAbsAdr(PC);
                    // MB03 pages are 8K, so an absolute address of 0x6000 is page 3; a negative
                    // address never matches.
                    return a >= 0 && a >> 13 == bp.RamPage;
                case 2:
                    a = Element.GetAbsAdr(PC, out rom);
                    // eLeMeNt ROM is counted in 16K pages and its RAM in 8K pages.
                    return a >= 0 && (rom ? a >> 14 : a >> 13) == bp.RamPage;
                default:
                    // Otherwise RamMap gives the page in each 16K quarter: PC 0xC123 looks at
                    // RamMap[3].
                    return RamMap[PC >> 14] == bp.RamPage;
            }
        }

        static int RegValue(RegisterType r)
        {
            switch (r)
            {
                case RegisterType.PC: return PC;
                case RegisterType.HL: return HL();
                case RegisterType.DE: return DE();
                case RegisterType.BC: return BC();
                case RegisterType.IX: return _IX;
                case RegisterType.IY: return _IY;
                case RegisterType.SP: return SP;
                case RegisterType.A: return A;
                case RegisterType.B: return B;
                case RegisterType.C: return C;
                case RegisterType.D: return D;
                case RegisterType.E: return E;
                case RegisterType.H: return H;
                case RegisterType.L: return L;
                case RegisterType.I: return I;
                case RegisterType.R: return _R;
                // Registers not listed give -1.
                default: return -1;
            }
        }

        #region Fetch and operand helpers

        static void IncR()
        {
            // Only the low seven bits count and bit 7 stays as set: 0x7F becomes 0x00 and 0xFF
            // becomes 0x80.
            _R = _R & 0x80 | _R + 1 & 0x7f;
        }

        /// <summary>Opcode fetch (M1 cycle) at PC.</summary>
        static int FetchOp()
        {
            // M1 is raised only during the read, so memory hooks can tell an opcode fetch from
            // data. Each prefix byte fetched this way also steps R.
            M1 = true;
            int op = peekb(PC);
            M1 = false;
            PC++;
            IncR();
            return op;
        }

        static int Imm8()
        {
            return peekb(PC++);
        }

        static int Imm16()
        {
            int lo = peekb(PC++);
            // Low byte first: the bytes 0x34 and 0x12 give 0x1234.
            return lo | peekb(PC++) << 8;
        }

        /// <summary>Reads the displacement and gives IX+d or IY+d.</summary>
        static int IdxAddr(int xy)
        {
            // The displacement is sign extended and the sum kept to 16 bits. IX 0x8000 with d 0xFE
            // gives 0x7FFE, and IX 0x0001 with d 0xFE gives 0xFFFF. WZ takes the effective
            // address.
            WZ = xy + (sbyte)peekb(PC++) & 0xffff;
            return WZ;
        }

        /// <summary>Register by its opcode field: 0 B, 1 C, 2 D, 3 E, 4 H, 5 L, 6 (HL), 7 A.</summary>
        static int GetR(int i)
        {
            switch (i)
            {
                case 0: return B;
                case 1: return C;
                case 2: return D;
                case 3: return E;
                case 4: return H;
                case 5: return L;
                // Field 6 reads memory at HL, so an (HL) operand costs a memory access through
                // peekb.
                case 6: return peekb(HL());
                default: return A;
            }
        }

        static void SetR(int i, int v)
        {
            switch (i)
            {
                case 0: B = v; break;
                case 1: C = v; break;
                case 2: D = v; break;
                case 3: E = v; break;
                case 4: H = v; break;
                case 5: L = v; break;
                case 6: pokeb(HL(), v); break;
                default: A = v; break;
            }
        }

        /// <summary>Register pair by its opcode field: 0 BC, 1 DE, 2 HL, 3 SP.</summary>
        static int GetRP(int i)
        {
            // Only the low two bits count, so callers can pass op >> 4 directly: PUSH HL, 0xE5,
            // gives 0xE, and 0xE & 3 is 2, which is HL.
            switch (i & 3)
            {
                case 0: return BC();
                case 1: return DE();
                case 2: return HL();
                default: return SP;
            }
        }

        static void SetRP(int i, int v)
        {
            switch (i & 3)
            {
                case 0: BC(v); break;
                case 1: DE(v); break;
                case 2: HL(v); break;
                default: SP = (ushort)v; break;
            }
        }

        static bool Cond(int cc)
        {
            // cc >> 1 picks the flag, and bit 0 says whether it must be set: NZ 0, Z 1, NC 2, C 3,
            // PO 4, PE 5, P 6, M 7. For PE, cc 5, FP must be set.
            return ((F & CondFlag[cc >> 1]) != 0) == ((cc & 1) != 0);
        }

        #endregion

        #region ALU

        /// <summary>ADD, ADC, SUB, SBC, AND, XOR, OR, CP (op 0-7) of A with v.</summary>
        static void Alu(int op, int v)
        {
            // Carry is taken in only by ADC and SBC: op & 5 equals 1 just for op 1 and op 3.
            int c = (op & 5) == 1 ? F & FC : 0, r;
            switch (op)
            {
                case 0:
                case 1:
                    r = A + v + c;
                    // Signed overflow, when both inputs share a sign that r does not, is shifted
                    // from bit 7 to FP at bit 2. r >> 8 is the carry, 0 or 1, since r is at most
                    // 0x1FF.
                    F = SZP[r & 0xff] & ~FP | (A ^ v ^ r) & FH | ((A ^ ~v) & (A ^ r) & 0x80) >> 5 | r >> 8;
                    A = r & 0xff;
                    break;
                case 4:
                    A &= v;
                    F = SZP[A] | FH;
                    break;
                case 5:
                    A ^= v;
                    F = SZP[A];
                    break;
                case 6:
                    A |= v;
                    F = SZP[A];
                    break;
                default:
                    r = A - v - c;
                    // A negative r has every bit above 7 set after the arithmetic shift, so r >> 8
                    // & FC is the borrow: A 0x10 minus 0x20 gives -0x10 and sets C.
                    c = SZP[r & 0xff] & ~FP | (A ^ v ^ r) & FH | ((A ^ v) & (A ^ r) & 0x80) >> 5 | r >> 8 & FC | FN;
                    // CP takes bits 5 and 3 from the operand and keeps A.
                    if (op == 7) F = c & ~(F5 | F3) | v & (F5 | F3);
                    else
                    {
                        F = c;
                        A = r & 0xff;
                    }
                    break;
            }
        }

        static int Add16(int a, int b)
        {
            int r = a + b;
            // S, Z and P/V are kept. H is the carry out of bit 11, found at bit 12 of a ^ b ^ r
            // and shifted to bit 4. C is bit 16, and bits 5 and 3 come from the result's high
            // byte.
            F = F & (FS | FZ | FP) | (a ^ b ^ r) >> 8 & FH | r >> 16 | r >> 8 & (F5 | F3);
            WZ = a + 1;
            return r & 0xffff;
        }

        /// <summary>ADC HL,v or SBC HL,v.</summary>
        static void Adc16(int v, bool sub)
        {
            int hl = HL(), r = sub ? hl - v - (F & FC) : hl + v + (F & FC);
            int ov = sub ? (hl ^ v) & (hl ^ r) : (hl ^ ~v) & (hl ^ r);
            // Unlike Add16, every flag is set here, with Z from all 16 bits; overflow comes from
            // bit 15 of ov, shifted down to FP.
            F = r >> 8 & (FS | F5 | F3) | ((r & 0xffff) == 0 ? FZ : 0) | (hl ^ v ^ r) >> 8 & FH | ov >> 13 & FP | r >> 16 & FC | (sub ? FN : 0);
            WZ = hl + 1;
            HL(r);
        }

        /// <summary>
        /// CB table operation on v: rotates and shifts (with flags), BIT (flags only, bits 5 and 3
        /// from x), RES, SET; returns the new value.
        /// </summary>
        static int CbOp(int op, int v, int x)
        {
            // b is bits 3 to 5: the shift kind in group 0, or the bit number in BIT, RES and SET.
            // op >> 6 picks the group.
            int b = op >> 3 & 7, r, c;
            switch (op >> 6)
            {
                case 0:
                    switch (b)
                    {
                        // Kinds 0 to 7 are RLC, RRC, RL, RR, SLA, SRA, a left shift that sets bit
                        // 0, and SRL; c is the bit shifted out.
                        case 0: c = v >> 7; r = v << 1 | c; break;
                        case 1: c = v & 1; r = v >> 1 | c << 7; break;
                        case 2: c = v >> 7; r = v << 1 | F & FC; break;
                        case 3: c = v & 1; r = v >> 1 | (F & FC) << 7; break;
                        case 4: c = v >> 7; r = v << 1; break;
                        case 5: c = v & 1; r = v >> 1 | v & 0x80; break;
                        case 6: c = v >> 7; r = v << 1 | 1; break;
                        default: c = v & 1; r = v >> 1; break;
                    }
                    r &= 0xff;
                    F = SZP[r] | c;
                    return r;
                case 1:
                    // SZP of the masked value sets Z and P/V when the bit is clear, and S only
                    // when bit 7 is set. x supplies bits 5 and 3: v for a register, WZ's high byte
                    // for (HL), and the address's high byte for IX+d.
                    F = F & FC | FH | SZP[v & 1 << b] & ~(F5 | F3) | x & (F5 | F3);
                    return v;
                case 2:
                    return v & ~(1 << b);
                default:
                    return v | 1 << b;
            }
        }

        #endregion

        #region Opcode tables

        /// <summary>Fetches and runs one instruction; returns its T-states.</summary>
        static int Step()
        {
            // 3D00-3FFF pages the disk interfaces in before the fetch, the entry points after it.
            if (PC >= 0x3d00 && PC < 0x4000)
            {
                // DivIDE's trap runs whenever PC is in the range; the MB03 and Element traps run
                // only when MB03 is enabled or the Element model is selected.
                DivIDE.PC_Trap(PC);
                if (MB03.Enable) MB03.PC_Trap(PC);
                if (ULA.SelectedModel == ULA.ModelElement) Element.PC_Trap(PC);
            }
            // The opcode is read with M1 raised, and the M1 traps then see the same PC before it
            // is advanced.
            M1 = true;
            instruction = peekb(PC);
            M1 = false;
            DivIDE.PC_Trap_M1(PC);
            if (MB03.Enable) MB03.PC_Trap_M1(PC);
            if (ULA.SelectedModel == ULA.ModelElement) Element.PC_Trap_M1(PC);
            PC++;
            IncR();
            return ExecMain(instruction);
        }

        static int ExecMain(int op)
        {
            int a, v;
            switch (op)
            {
                case 0x00: return 4;
                case 0x01: case 0x11: case 0x21: case 0x31:
                    SetRP(op >> 4, Imm16());
                    return 10;
                case 0x02: case 0x12:
                    // LD (BC),A and LD (DE),A leave WZ with A in the high byte and the low byte of
                    // the address plus 1.
                    a = op == 0x02 ? BC() : DE();
                    pokeb(a, A);
                    WZ = a + 1 & 0xff | A << 8;
                    return 7;
                case 0x0A: case 0x1A:
                    a = op == 0x0A ? BC() : DE();
                    A = peekb(a);
                    WZ = a + 1;
                    return 7;
                case 0x03: case 0x13: case 0x23: case 0x33:
                    SetRP(op >> 4, GetRP(op >> 4) + 1);
                    return 6;
                case 0x0B: case 0x1B: case 0x2B: case 0x3B:
                    SetRP(op >> 4, GetRP(op >> 4) - 1);
                    return 6;
                case 0x04: case 0x0C: case 0x14: case 0x1C: case 0x24: case 0x2C: case 0x34: case 0x3C:
                    SetR(op >> 3, inc8(GetR(op >> 3)));
                    // The (HL) forms read and write memory and cost 11 T-states; register forms
                    // cost 4.
                    return op == 0x34 ? 11 : 4;
                case 0x05: case 0x0D: case 0x15: case 0x1D: case 0x25: case 0x2D: case 0x35: case 0x3D:
                    SetR(op >> 3 & 7, dec8(GetR(op >> 3 & 7)));
                    return op == 0x35 ? 11 : 4;
                case 0x06: case 0x0E: case 0x16: case 0x1E: case 0x26: case 0x2E: case 0x36: case 0x3E:
                    SetR(op >> 3, Imm8());
                    return op == 0x36 ? 10 : 7;
                case 0x07: case 0x0F: case 0x17: case 0x1F:
                    a = F;
                    // op & 0x18 turns 07, 0F, 17 and 1F into CbOp kinds 0 to 3: RLCA, RRCA, RLA
                    // and RRA. S, Z and P/V come back from the saved F, bits 5 and 3 come from A,
                    // and H and N are cleared.
                    A = CbOp(op & 0x18, A, 0);
                    F = a & (FS | FZ | FP) | A & (F5 | F3) | F & FC;
                    return 4;
                case 0x08:
                    ex_AF_AF_NoCycle();
                    return 4;
                case 0x09: case 0x19: case 0x29: case 0x39:
                    HL(Add16(HL(), GetRP(op >> 4)));
                    return 11;
                case 0x10:
                    // The displacement is read before the test, so PC is past it either way. The
                    // jump costs 13 T-states when taken and 8 when B reaches 0.
                    v = (sbyte)Imm8();
                    B = B - 1 & 0xff;
                    if (B == 0) return 8;
                    PC = (ushort)(PC + v);
                    WZ = PC;
                    return 13;
                case 0x18:
                    v = (sbyte)Imm8();
                    PC = (ushort)(PC + v);
                    WZ = PC;
                    return 12;
                case 0x20: case 0x28: case 0x30: case 0x38:
                    v = (sbyte)Imm8();
                    // JR has only NZ, Z, NC and C: op >> 3 & 3 maps 0x20, 0x28, 0x30 and 0x38 to
                    // 0, 1, 2 and 3.
                    if (!Cond(op >> 3 & 3)) return 7;
                    PC = (ushort)(PC + v);
                    WZ = PC;
                    return 12;
                case 0x22:
                    a = Imm16();
                    pokew(a, HL());
                    WZ = a + 1;
                    return 16;
                case 0x2A:
                    a = Imm16();
                    HL(peekw(a));
                    WZ = a + 1;
                    return 16;
                case 0x32:
                    a = Imm16();
                    pokeb(a, A);
                    WZ = a + 1 & 0xff | A << 8;
                    return 13;
                case 0x3A:
                    a = Imm16();
                    A = peekb(a);
                    WZ = a + 1;
                    return 13;
                case 0x27:
                    a = 0;
                    v = F & FC;
                    // DAA example: after 0x15 + 0x27, A is 0x3C with N and H clear. The low nibble
                    // C is over 9, so 6 is added, giving 0x42; H is set and C stays clear.
                    if ((F & FH) != 0 || (A & 0x0f) > 9) a = 6;
                    if (v != 0 || A > 0x99)
                    {
                        a |= 0x60;
                        v = FC;
                    }
                    // After a subtraction, with N set, the correction is subtracted, and H is set
                    // only if H was set and the low nibble is below 6.
                    if ((F & FN) != 0)
                    {
                        v |= (F & FH) != 0 && (A & 0x0f) < 6 ? FH : 0;
                        A = A - a & 0xff;
                    }
                    else
                    {
                        v |= (A & 0x0f) > 9 ? FH : 0;
                        A = A + a & 0xff;
                    }
                    F = SZP[A] | v | F & FN;
                    return 4;
                case 0x2F:
                    A ^= 0xff;
                    F = F & (FS | FZ | FP | FC) | FH | FN | A & (F5 | F3);
                    return 4;
                case 0x37:
                    F = F & (FS | FZ | FP) | FC | A & (F5 | F3);
                    return 4;
                case 0x3F:
                    // CCF moves the old carry into H and inverts C.
                    F = F & (FS | FZ | FP) | ((F & FC) != 0 ? FH : FC) | A & (F5 | F3);
                    return 4;
                case 0x76:
                    // PC stays after HALT; the CPU idles until an interrupt pushes it.
                    HaltWait = 1;
                    return 4;
                case 0xC0: case 0xC8: case 0xD0: case 0xD8: case 0xE0: case 0xE8: case 0xF0: case 0xF8:
                    // RET cc costs 5 T-states when not taken and 11 when it returns.
                    if (!Cond(op >> 3 & 7)) return 5;
                    PC = (ushort)pop();
                    WZ = PC;
                    return 11;
                case 0xC9:
                    PC = (ushort)pop();
                    WZ = PC;
                    return 10;
                case 0xC1: case 0xD1: case 0xE1:
                    SetRP(op >> 4, pop());
                    return 10;
                case 0xF1:
                    AF(pop());
                    return 10;
                case 0xC5: case 0xD5: case 0xE5:
                    push(GetRP(op >> 4));
                    return 11;
                case 0xF5:
                    push(AF());
                    return 11;
                case 0xC2: case 0xCA: case 0xD2: case 0xDA: case 0xE2: case 0xEA: case 0xF2: case 0xFA:
                    // WZ takes the target whether or not the jump is taken.
                    WZ = Imm16();
                    if (Cond(op >> 3 & 7)) PC = (ushort)WZ;
                    return 10;
                case 0xC3:
                    WZ = PC = (ushort)Imm16();
                    return 10;
                case 0xC4: case 0xCC: case 0xD4: case 0xDC: case 0xE4: case 0xEC: case 0xF4: case 0xFC:
                    WZ = Imm16();
                    if (!Cond(op >> 3 & 7)) return 10;
                    push(PC);
                    PC = (ushort)WZ;
                    // CallStackAdd runs after PC holds the target, and only on a taken call.
                    CallStackAdd();
                    return 17;
                case 0xCD:
                    WZ = Imm16();
                    push(PC);
                    PC = (ushort)WZ;
                    CallStackAdd();
                    return 17;
                case 0xC7: case 0xCF: case 0xD7: case 0xDF: case 0xE7: case 0xEF: case 0xF7: case 0xFF:
                    push(PC);
                    // The restart address is the opcode's bits 3 to 5 times 8: 0xC7 gives 0 and
                    // 0xFF gives 0x38.
                    WZ = PC = (ushort)(op & 0x38);
                    CallStackAdd();
                    return 11;
                case 0xC6: case 0xCE: case 0xD6: case 0xDE: case 0xE6: case 0xEE: case 0xF6: case 0xFE:
                    Alu(op >> 3 & 7, Imm8());
                    return 7;
                case 0xCB:
                    op = FetchOp();
                    // Register operands take 8 T-states. On (HL), BIT only reads, in 12, and the
                    // others write back, in 15.
                    if ((op & 7) != 6)
                    {
                        v = GetR(op & 7);
                        SetR(op & 7, CbOp(op, v, v));
                        return 8;
                    }
                    a = HL();
                    v = CbOp(op, peekb(a), WZ >> 8);
                    if ((op & 0xC0) == 0x40) return 12;
                    pokeb(a, v);
                    return 15;
                case 0xD3:
                    a = Imm8();
                    // A is also given as the high byte of the port address.
                    portOut(a, A, A);
                    WZ = a + 1 & 0xff | A << 8;
                    return 11;
                case 0xDB:
                    a = Imm8();
                    // WZ is computed from A before IN overwrites it.
                    WZ = (A << 8 | a) + 1;
                    A = portInN(a, A);
                    return 11;
                case 0xD9:
                    exx_NoCycle();
                    return 4;
                case 0xDD:
                    return ExecIndex(ref _IX);
                case 0xFD:
                    return ExecIndex(ref _IY);
                case 0xED:
                    return ExecED();
                case 0xE3:
                    v = peekw(SP);
                    pokew(SP, HL());
                    HL(v);
                    WZ = v;
                    return 19;
                case 0xE9:
                    PC = (ushort)HL();
                    // JP (HL) leaves WZ unchanged.
                    return 4;
                case 0xEB:
                    a = D; D = H; H = a;
                    a = E; E = L; L = a;
                    return 4;
                case 0xF3:
                    IFF1_ei = IFF2 = false;
                    return 4;
                case 0xFB:
                    IFF1_ei = IFF2 = true;
                    // The delay counter is set on every EI, so a run of EIs keeps pushing the
                    // interrupt back until one more instruction follows the last.
                    WaitToEI = 1;
                    return 4;
                case 0xF9:
                    SP = (ushort)HL();
                    return 6;
            }
            // Every opcode below 0x40 and from 0xC0 up is handled above, so only 0x40 to 0xBF
            // arrive here, 0x76 excepted.
            if (op < 0x80)
            {
                // LD r,r'
                SetR(op >> 3 & 7, GetR(op & 7));
                // 7 T-states when the source is (HL), or when the destination is (HL), which is
                // field 6 in bits 3 to 5.
                return (op & 7) == 6 || (op & 0x38) == 0x30 ? 7 : 4;
            }
            Alu(op >> 3 & 7, GetR(op & 7));
            return (op & 7) == 6 ? 7 : 4;
        }

        static int ExecED()
        {
            int op = FetchOp(), a, v, n;
            // In 0x40 to 0x7F the low three bits choose the operation, and r, bits 3 to 5, chooses
            // the register or pair.
            if (op >= 0x40 && op < 0x80)
            {
                int r = op >> 3 & 7;
                switch (op & 7)
                {
                    case 0:
                        // IN r,(C); ED 70 only sets the flags.
                        v = portIn(C, B);
                        if (r != 6) SetR(r, v);
                        WZ = BC() + 1;
                        return 12;
                    case 1:
                        // ED 71 outputs 0.
                        portOut(C, r == 6 ? 0 : GetR(r), B);
                        WZ = BC() + 1;
                        return 12;
                    case 2:
                        // Even r gives SBC HL,rp and odd r gives ADC HL,rp, with the pair from r
                        // >> 1: ED 42 is SBC HL,BC and ED 4A is ADC HL,BC.
                        Adc16(GetRP(r >> 1), (r & 1) == 0);
                        return 15;
                    case 3:
                        a = Imm16();
                        // Even r stores the pair at nn; odd r loads it.
                        if ((r & 1) == 0) pokew(a, GetRP(r >> 1));
                        else SetRP(r >> 1, peekw(a));
                        WZ = a + 1;
                        return 20;
                    case 4:
                        v = A;
                        A = 0;
                        // NEG is 0 minus the old A through the SUB path, for every ED opcode with
                        // low bits 4.
                        Alu(2, v);
                        return 8;
                    case 5:
                        RetN();
                        return 14;
                    case 6:
                        // r & 3 of 0 or 1 gives mode 0, 2 gives mode 1 and 3 gives mode 2: ED 46
                        // is IM 0, ED 56 IM 1 and ED 5E IM 2.
                        IM = (r & 3) < 2 ? 0 : (r & 3) - 1;
                        return 8;
                }
                switch (op)
                {
                    case 0x47:
                        I = A;
                        return 9;
                    case 0x4F:
                        _R = A;
                        return 9;
                    case 0x57:
                    case 0x5F:
                        A = op == 0x57 ? I : _R;
                        F = F & FC | SZP[A] & ~FP | (IFF2 ? FP : 0);
                        return 9;
                    case 0x67:
                    case 0x6F:
                        a = HL();
                        v = peekb(a);
                        // ED 67 turns the nibbles right: the byte's low nibble goes to A, A's low
                        // nibble to the byte's top, and the byte's top to its bottom. ED 6F turns
                        // them the other way. A's high nibble is kept in both.
                        if (op == 0x67)
                        {
                            pokeb(a, (A << 4 | v >> 4) & 0xff);
                            A = A & 0xf0 | v & 0x0f;
                        }
                        else
                        {
                            pokeb(a, (v << 4 | A & 0x0f) & 0xff);
                            A = A & 0xf0 | v >> 4;
                        }
                        F = F & FC | SZP[A];
                        WZ = a + 1;
                        return 18;
                }
                // ED 77 and ED 7F, the only ones left in this range, cost 8 T-states and change
                // nothing.
                return 8;
            }
            // Only A0 to A3, A8 to AB, B0 to B3 and B8 to BB pass this mask; every other ED opcode
            // costs 8 T-states and does nothing.
            if ((op & 0xE4) != 0xA0) return 8;

            // Block instructions: bit 3 decrements, bit 4 repeats (PC back by 2, 21 T-states).
            int dir = (op & 8) == 0 ? 1 : -1;
            bool again;
            switch (op & 3)
            {
                case 0:
                    v = peekb(HL());
                    pokeb(DE(), v);
                    HL(HL() + dir);
                    DE(DE() + dir);
                    BC(BC() - 1);
                    n = v + A;
                    // Bit 3 of A plus the copied byte goes to F3 and its bit 1 to F5; P/V is set
                    // while BC is not zero.
                    F = F & (FS | FZ | FC) | (BC() != 0 ? FP : 0) | n & F3 | (n & 2) << 4;
                    again = BC() != 0;
                    break;
                case 1:
                    v = peekb(HL());
                    a = A - v;
                    HL(HL() + dir);
                    BC(BC() - 1);
                    WZ += dir;
                    n = (A ^ v ^ a) & FH;
                    F = F & FC | FN | n | SZP[a & 0xff] & (FS | FZ) | (BC() != 0 ? FP : 0);
                    // Bits 5 and 3 come from A minus the byte minus H: A 0x10 and byte 0x01 give
                    // 0x0F with H set, so n is 0x0E.
                    n = a - (n >> 4);
                    F |= n & F3 | (n & 2) << 4;
                    // CPIR and CPDR stop on a match as well as when BC runs out.
                    again = BC() != 0 && (a & 0xff) != 0;
                    break;
                case 2:
                    v = portInN(C, B);
                    pokeb(HL(), v);
                    // WZ takes BC plus or minus 1 before B is decremented.
                    WZ = BC() + dir;
                    B = B - 1 & 0xff;
                    HL(HL() + dir);
                    n = v + (C + dir & 0xff);
                    // N copies bit 7 of the byte. H and C are set when the byte plus C±1 exceeds
                    // 0xFF, and P/V is the parity of (sum & 7) XOR B.
                    F = SZP[B] & ~FP | (v & 0x80) >> 6 | (n > 0xff ? FH | FC : 0) | SZP[n & 7 ^ B] & FP;
                    again = B != 0;
                    break;
                default:
                    // B is decremented before the output, so the port sees the new B as its high
                    // byte; the flags use L after HL has moved.
                    B = B - 1 & 0xff;
                    v = peekb(HL());
                    portOut(C, v, B);
                    HL(HL() + dir);
                    WZ = BC() + dir;
                    n = v + L;
                    F = SZP[B] & ~FP | (v & 0x80) >> 6 | (n > 0xff ? FH | FC : 0) | SZP[n & 7 ^ B] & FP;
                    again = B != 0;
                    break;
            }
            if (!again || (op & 0x10) == 0) return 16;
            // Moving PC back to the ED byte makes the same instruction run again as a new Step, so
            // interrupts and breakpoints can come between repeats.
            PC -= 2;
            // Only LDIR/LDDR and CPIR/CPDR, with op & 2 clear, set WZ to PC + 1 on a repeat.
            if ((op & 2) == 0) WZ = PC + 1;
            return 21;
        }

        /// <summary>DD and FD tables on IX or IY, DDCB and FDCB included.</summary>
        static int ExecIndex(ref int xy)
        {
            int op = FetchOp(), a, v;
            switch (op)
            {
                case 0x09: case 0x19: case 0x29: case 0x39:
                    // ADD IX,IX adds the index register to itself; 09, 19 and 39 take BC, DE and
                    // SP.
                    xy = Add16(xy, op == 0x29 ? xy : GetRP(op >> 4));
                    return 15;
                case 0x21:
                    xy = Imm16();
                    return 14;
                case 0x22:
                    a = Imm16();
                    pokew(a, xy);
                    WZ = a + 1;
                    return 20;
                case 0x2A:
                    a = Imm16();
                    xy = peekw(a);
                    WZ = a + 1;
                    return 20;
                case 0x23:
                    xy = xy + 1 & 0xffff;
                    return 10;
                case 0x2B:
                    xy = xy - 1 & 0xffff;
                    return 10;
                case 0x24:
                    // ldXYH_8's result replaces the whole index register, as does ldXYL_8's below.
                    xy = ldXYH_8(xy, inc8(xy >> 8));
                    return 8;
                case 0x25:
                    xy = ldXYH_8(xy, dec8(xy >> 8));
                    return 8;
                case 0x26:
                    xy = ldXYH_8(xy, Imm8());
                    return 11;
                case 0x2C:
                    xy = incL16(xy);
                    return 8;
                case 0x2D:
                    xy = decL16(xy);
                    return 8;
                case 0x2E:
                    xy = ldXYL_8(xy, Imm8());
                    return 11;
                case 0x34:
                case 0x35:
                    a = IdxAddr(xy);
                    v = peekb(a);
                    pokeb(a, op == 0x34 ? inc8(v) : dec8(v));
                    return 23;
                case 0x36:
                    a = IdxAddr(xy);
                    pokeb(a, Imm8());
                    return 19;
                case 0xCB:
                    // DD CB d op: the result also goes to the register of op's low bits (not for BIT).
                    a = IdxAddr(xy);
                    // In DD CB the displacement comes before the final opcode. That opcode is read
                    // by Imm8, so it does not step R.
                    op = Imm8();
                    v = CbOp(op, peekb(a), a >> 8);
                    // BIT only reads, in 20 T-states; the rest write memory, in 23.
                    if ((op & 0xC0) == 0x40) return 20;
                    pokeb(a, v);
                    if ((op & 7) != 6) SetR(op & 7, v);
                    return 23;
                case 0xE1:
                    xy = pop();
                    return 14;
                case 0xE3:
                    v = peekw(SP);
                    pokew(SP, xy);
                    xy = v;
                    WZ = v;
                    return 23;
                case 0xE5:
                    push(xy);
                    return 15;
                case 0xE9:
                    PC = (ushort)xy;
                    return 8;
                case 0xF9:
                    SP = (ushort)xy;
                    return 10;
            }
            // DD 76 is left out, so it takes the path at the end.
            if (op >= 0x40 && op < 0xC0 && op != 0x76)
            {
                int src = op & 7, dst = op >> 3 & 7;
                // With (IX+d) as operand, H and L stay the real H and L: DD 66 d loads H, not the
                // index register's high byte.
                if (src == 6)
                {
                    v = peekb(IdxAddr(xy));
                    if (op < 0x80) SetR(dst, v);
                    else Alu(dst, v);
                    return 19;
                }
                if (dst == 6 && op < 0x80)
                {
                    pokeb(IdxAddr(xy), GetR(src));
                    return 19;
                }
                // Otherwise H and L mean the index register's high and low byte: DD 7C loads A
                // from the high byte, and DD 84 adds it to A.
                if (src == 4 || src == 5 || op < 0x80 && (dst == 4 || dst == 5))
                {
                    v = src == 4 ? xy >> 8 : src == 5 ? xy & 0xff : GetR(src);
                    if (op >= 0x80) Alu(dst, v);
                    else if (dst == 4) xy = ldXYH_8(xy, v);
                    else if (dst == 5) xy = ldXYL_8(xy, v);
                    else SetR(dst, v);
                    return 8;
                }
            }
            // The prefix acts on nothing here: it costs 4 T-states and the opcode runs on its own.
            error(op, PC);
            // R is stepped back for op, so of the two fetches only the prefix counts.
            _R = _R & 0x80 | _R - 1 & 0x7f;
            return 4;
        }

        #endregion
    }
}
