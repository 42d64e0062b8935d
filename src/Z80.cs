/*
 * Emulates the CPU's port and memory access paths, the breakpoint list and the frame-driven run
 * loop. Reads go through peekb and writes through WriteToMemory, which pokeb and pokew wrap. Each
 * access first lets an enabled add-on device claim it through its return value and out byte, and
 * otherwise falls back to the RAM array indexed by the physical page taken from RamMap. Writes are
 * also mirrored into VRAM. Both paths then scan BreakPoints under BreakPointsLock, setting
 * CPU_pause and PauseByBreakpoint, and add contention delay through ContendedV3, which advances
 * VideoTacts. The add and delete methods replace BreakPoints as a whole array under the same lock,
 * and CPU_Start drives Exec in batches of 50 frames until Quit or Stop is set.
 */
using System;

namespace LordeNo
{
    public static partial class Z80
    {

#region PORT_METHODS

        /// <summary>
        /// Sends a byte to an I/O port through ULA, then checks type-4 breakpoints.
        /// addressRangeFrom must equal the port exactly, and addressRangeTo is either -1, meaning
        /// any mask, or must equal mask. A ValueRangeFrom of -1 matches any value; otherwise value
        /// must lie in the inclusive range ValueRangeFrom..ValueRangeTo.
        /// </summary>
        private static void portOut(int port, int value, int mask)
        {
            // Only even ports are delayed, and only when the slow-shared-memory simulation is on.
            // Both branches call the same delay; on Element it is skipped once Element.eZXI_Ports[0]
            // reaches 5 or more.
            if (SlowRamPageSimulation && (port & 0x01) == 0)
            {
                if (ULA.SelectedModel != ULA.ModelElement) //72 000 Hz pokud jsem v tomto rezimu
                    ContendedV3();
                else
                {
                    if (Element.eZXI_Ports[0] < 5) //72 000 Hz pokud neni +3 emulace
                        ContendedV3();
                }
            }
            // The port is written before the breakpoint scan, so a hit pauses with the write
            // already done; the cast drops any bits above the low byte of value.
            ULA.WritePort(port, (byte)value, mask);

            int i;
            if (Z80debugEnable)
            {
                lock (BreakPointsLock)
                {
                    // The loop does not stop at the first hit: every matching entry gets Executed
                    // set, so several breakpoints can report the same access.
                    for (i = 0; i < BreakPoints.Length; i++)
                    {
                        if (BreakPoints[i].Enabled && BreakPoints[i].BreakPointType == 4)
                        {
                            if (BreakPoints[i].addressRangeFrom == port)
                            {
                                if (BreakPoints[i].addressRangeTo == -1 || BreakPoints[i].addressRangeTo == mask)
                                {
                                    if (BreakPoints[i].ValueRangeFrom == -1)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                    else if (BreakPoints[i].ValueRangeFrom <= value && BreakPoints[i].ValueRangeTo >= value)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a port through ULA, checks type-3 breakpoints, applies the even-port delay and
        /// sets the flags. The breakpoint rules match portOut, with hi compared against
        /// addressRangeTo instead of mask. The value tested against ValueRangeFrom..ValueRangeTo is
        /// the full int returned by ReadPort, before any masking.
        /// </summary>
        private static int portIn(int port, int hi)
        {
            int value = ULA.ReadPort(port, hi);
            int i;

            if (Z80debugEnable)
            {
                lock (BreakPointsLock)
                {
                    for (i = 0; i < BreakPoints.Length; i++)
                    {
                        if (BreakPoints[i].Enabled && BreakPoints[i].BreakPointType == 3)
                        {
                            if (BreakPoints[i].addressRangeFrom == port)
                            {
                                if (BreakPoints[i].addressRangeTo == -1 || BreakPoints[i].addressRangeTo == hi)
                                {
                                    if (BreakPoints[i].ValueRangeFrom == -1)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                    else if (BreakPoints[i].ValueRangeFrom <= value && BreakPoints[i].ValueRangeTo >= value)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Here the delay comes after the read and the breakpoint scan, the reverse of portOut,
            // which delays before writing.
            if (SlowRamPageSimulation && (port & 0x01) == 0)
            {
                if (ULA.SelectedModel != ULA.ModelElement)
                    ContendedV3();
                else
                {
                    if (Element.eZXI_Ports[0] < 5)
                        ContendedV3();
                }
            }
            // '&' binds tighter than '|', so only bit 0 of the old F is kept and every other flag
            // bit comes from the SZP entry for the low byte of the value; a read of 0x1FF
            // therefore uses entry 0xFF, while the unmasked value is still returned.
            F = F & 1 | SZP[value & 255];
            return value;
        }

        /// <summary>
        /// Performs the same read, breakpoint scan and delay as portIn but leaves F untouched, for
        /// callers that must not change the flags.
        /// </summary>
        private static int portInN(int port, int hi)
        {
            int value = ULA.ReadPort(port, hi);
            int i;
            if (Z80debugEnable)
            {
                lock (BreakPointsLock)
                {
                    for (i = 0; i < BreakPoints.Length; i++)
                    {
                        if (BreakPoints[i].Enabled && BreakPoints[i].BreakPointType == 3)
                        {
                            if (BreakPoints[i].addressRangeFrom == port)
                            {
                                if (BreakPoints[i].addressRangeTo == -1 || BreakPoints[i].addressRangeTo == hi)
                                {
                                    if (BreakPoints[i].ValueRangeFrom == -1)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                    else if (BreakPoints[i].ValueRangeFrom <= value && BreakPoints[i].ValueRangeTo >= value)
                                    {
                                        BreakPoints[i].Executed = true;
                                        CPU_pause = true;
                                        PauseByBreakpoint = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (SlowRamPageSimulation && (port & 0x01) == 0)
            {
                if (ULA.SelectedModel != ULA.ModelElement)
                    ContendedV3();
                else
                {
                    if (Element.eZXI_Ports[0] < 5)
                        ContendedV3();
                }
            }
            return value;
        }

#endregion PORT_METHODS

#region CPU_METHODS

        /// <summary>
        /// Masks before writing, so pokeb(0x10005, 0x1AB) stores 0xAB at address 0x0005; all
        /// device, protection, breakpoint and contention handling happens in WriteToMemory.
        /// </summary>
        public static void pokeb(int add, int value)
        {
            add &= 65535;
            value &= 255;

            WriteToMemory(add, (byte)value);
        }

        /// <summary>
        /// Reads a little-endian word through two full peekb calls, so each byte can hit a
        /// breakpoint or add contention. peekb masks its address, so peekw(0xFFFF) takes its high
        /// byte from 0x0000.
        /// </summary>
        public static ushort peekw(int add)
        {
            return (ushort)(peekb(add) | peekb(add + 1) << 8);
        }

        /// <summary>
        /// Builds a little-endian word from two peekB_Fast reads, so no breakpoints, contention or
        /// memory monitor updates happen.
        /// </summary>
        public static int peekW_Fast(int add)
        {
            return peekB_Fast(add) | peekB_Fast(add + 1) << 8;
        }

        /// <summary>
        /// Stores low byte first: pokew(0x8000, 0x1234) writes 0x34 to 0x8000 and 0x12 to 0x8001,
        /// each as a separate WriteToMemory with its own checks.
        /// </summary>
        public static void pokew(int add, int value)
        {
            pokeb(add, value); //value is masked LSB first, so high bits are cut off
            pokeb(add + 1, value >> 8);
        }

        /// <summary>
        /// Applies inc8 to bits 0-7 only and ORs the result back under the untouched high byte,
        /// e.g. 0x12FF keeps 0x12 in the high byte whatever inc8 returns for 0xFF.
        /// </summary>
        private static int incL16(int value)
        {
            return (value & 0xff00) | inc8(value & 0xff);
        }

        /// <summary>
        /// Mirror of incL16 using dec8: only the low byte of value is passed on, the high byte is
        /// kept as is.
        /// </summary>
        private static int decL16(int value)
        {
            return (value & 0xff00) | dec8(value & 0xff);
        }

        /// <summary>
        /// Replaces the high byte of a 16-bit value: (0x1234, 0x56) gives 0x5634; val8 is not
        /// masked, so the caller must pass 0-255.
        /// </summary>
        private static int ldXYH_8(int val16, int val8)
        {
            return (val16 & 0xff) | (val8 << 8);
        }

        /// <summary>
        /// Replaces the low byte: (0x1234, 0x56) gives 0x1256; an unmasked val8 above 0xFF would
        /// also change the high byte.
        /// </summary>
        private static int ldXYL_8(int val16, int val8)
        {
            return (val16 & 0xff00) | val8;
        }
        /// <summary>
        /// Returns only the low 8 bits of _R, which can hold more.
        /// </summary>
        private static int R()
        {
            return _R & 0xff;
        }

        /// <summary>
        /// Accepts a pending interrupt and returns the T-states it cost, 0 if none was taken. An
        /// NMI is handled first. Because that branch clears IFF1_ei, a maskable IRQ can't also be
        /// taken in the same call, so it stays pending in IRQ for a later call.
        /// </summary>
        private static int checkInterrupt()
        {
            int tstates = 0;

            if (NMI || (IFF1_ei && IRQ))
            { // respond to interrupts
                if (NMI)
                { // process non-maskable interrupt
                    // On acceptance a HaltWait of 1 is moved to 2; any other value is left
                    // unchanged.
                    if (HaltWait == 1)
                        HaltWait++;
                    // IFF2 receives the interrupt-enable state from just before the NMI, and then
                    // both NMI and IFF1_ei are cleared.
                    IFF2 = IFF1_ei; // copy interrupt state
                    NMI = IFF1_ei = false; // disable interrupts

                    // On LMN128, bit 6 of gZXI_Ports[128] is always set. When bit 7 is set,
                    // neither inner branch runs, so PC and SP stay as they were and 0 is returned,
                    // although NMI and IFF1_ei have already been cleared.
                    if (ULA.LMN128)
                    {
                        ULA.gZXI_Ports[128] |= 64; //bit 6 of port 0x00FD is set to 1 when Magic button has been pressed

                        if ((ULA.gZXI_Ports[128] & 128) == 0) //bit 7 of port 0x00FD
                        {
                            if ((ULA.gZXI_Ports[128] & 1) == 0) //bit 0 of port 0x00FD
                            { //7ffd we will prepare for NMI Service Routine - standard push 16 bits PC value
                                push(PC);
                                PC = 0x0066; // start Non-Maskable Interrupt Service Routine
                                tstates += 13;
                            }
                            else
                            {//7ffd we will prepare for NMI Service Routine - FPGAConf push 16 bits PC value
                                // SP drops by 2 as for a push, but PC goes to gZXI_Ports instead
                                // of memory: PC 0x8123 stores 0x23 at index 0x81 and 0x81 at index
                                // 0x82.
                                SP -= 2;
                                ULA.gZXI_Ports[0x0081] = (byte)(PC & 0xff);
                                ULA.gZXI_Ports[0x0082] = (byte)((PC >> 8) & 0xff);
                                PC = 0x0066; // start Non-Maskable Interrupt Service Routine
                                tstates += 13;
                            }
                        }
                    }
                    else
                    {
                        push(PC);
                        PC = 0x0066; // start Non-Maskable Interrupt Service Routine
                        tstates += 13;
                    }
                }

                if (IFF1_ei && IRQ)
                { // process maskable interrupt
                    // Unlike the NMI path, accepting a maskable interrupt clears IFF2 outright.
                    IFF2 = false;

                    if (HaltWait == 1)
                        HaltWait++;

                        // The IRQ breakpoint only requests a pause; the interrupt is still
                        // accepted and dispatched below.
                        if (IRQ_Breakpoint == true)
                        {
                            BreakByIRQ_Breakpoint = true;
                            CPU_pause = true;
                            PauseByBreakpoint = true;
                        }

                    IRQ = IFF1_ei = false; // disable interrupts

                    switch (IM)
                    {
                        // In mode 0 an I_Vector of 0x00 or 0xFF goes to 0x0038, and any other
                        // value is used directly as the new PC, e.g. 0x20 jumps to 0x0020.
                        case 0:
                            push(PC);
                            if (I_Vector == 0x00 || I_Vector == 0xff)
                            {
                                PC = 0x0038; // start Maskable Interrupt Service Routine RST Vector (38)
                            }
                            else
                            {
                                PC = (ushort)I_Vector; // start Maskable Interrupt Service Routine defined by I_Vector
                            }
                            tstates += 13;
                            break;

                        case 1:
                            push(PC);
                            PC = 0x0038; // start Maskable Interrupt Service Routine
                            tstates += 13;
                            break;

                        case 2:
                            push(PC);
                            PC = peekw((I << 8) | (I_Vector | 0x01));
                            tstates += 19; //17-19
                            break;

                        // For any other IM value IRQ and IFF1_ei are already cleared, but PC is
                        // unchanged and no T-states are added.
                        default: break;
                    }
                }
            }

            return tstates;
        }

        /// <summary>
        /// Ignores both arguments and only steps PC back one byte, so the same location is fetched
        /// again.
        /// </summary>
        private static void error(int instruction, int address)
        {
            PC--;
        }

        /// <summary>
        /// Copies Data into one physical RAM page starting at Position, one byte per step. It
        /// bypasses devices, VRAM mirroring, breakpoints, contention and the memory monitor.
        /// </summary>
        public static void DirectRamWrite(byte[] Data, int Position, int RamPage)
        {
            foreach (byte b in Data)
            {
                RAM[Position, RamPage] = b;
                Position++;
            }
        }
        /// <summary>
        /// Loads a full 16384-byte page from row RomIndex of Data into RamPage; a null Data leaves
        /// the page unchanged.
        /// </summary>
        public static void DirectRamWrite(byte[,] Data, int RamPage, int RomIndex)
        {
            if (Data == null) return;
            for (int i = 0; i < 16384; i++)
            {
                RAM[i, RamPage] = Data[RomIndex, i];
            }
        }

        /// <summary>
        /// Clears the pause flags, restarts TStopky and calls Reset, then runs frames until Quit or
        /// Stop. Each outer pass runs 50 Exec batches and then, when MemMonitor is not -1,
        /// publishes the read and write byte counts divided by 10.
        /// </summary>
        public static void CPU_Start()// implementation of Execute NonThreaded method
        {
            Stop = false;
            CPU_pause = false;
            CPU_is_paused = false;
            TStopky.Restart();
            Reset();
            while (Quit == false && Stop == false)
            {
                // Debugging is switched off once both the debug and editor windows are gone;
                // nothing here switches it back on.
                if (ZXspectrumForm.Debug_Window == null && ZXspectrumForm.AsmEditor_Window == null) Z80.Z80debugEnable = false;

                for (int i = 0; i < 50; i++)
                {
                    // Quit returns at once from inside the batch loop, skipping the bandwidth
                    // update and the reset of Stop at the end.
                    if (Quit == true) { return; }
                    Beam = true;
                    CPU_Idle_States = CPU_Idle_StatesT;
                    CPU_Idle_StatesT = 0;

                    ULA.UlaSync();
                    // Integer division sizes the batch: a Get_Hz of 3,500,000 gives 3,500,100 / 50
                    // = 70002 tacts.
                    int tacts = (ULA.Get_Hz() + 100) / 50; //je to aby se vzdy znulovala prebytecna granularita CPU, ktera zustava z nulove granularity

                    Exec(tacts);
                }
                if (MemMonitor != -1)
                {
                    BandWidthRamR = BandWidthRamRT / 10;
                    BandWidthRamRT = 0;
                    BandWidthRamW = BandWidthRamWT / 10;
                    BandWidthRamWT = 0;
                }
            }
            Stop = false; //for state when loaded new machine with emulation already running  - new run is blocked in zxspectrum form
        }

        /// <summary>
        /// Reads a byte with no breakpoints, contention, LED marks or memory-monitor updates. The
        /// 16 KB slot of add is mapped through RamMap to a physical page. Element, or else the
        /// enabled add-on device, gets the first chance to supply the byte.
        /// </summary>
        public static byte peekB_Fast(int add)
        {
            int Addr = add & 0x3fff;
            int Strana = (add & 0xC000);
            byte x;
            switch (Strana)
            {
                case 0x0000:
                    Strana = RamMap[0];
                    break;
                case 0x4000:
                    Strana = RamMap[1];
                    break;
                case 0x8000:
                    Strana = RamMap[2];
                    break;
                case 0xC000:
                    Strana = RamMap[3];
                    break;
            }

            x = 0;
            bool IsHW = false;
            if (ULA.SelectedModel == ULA.ModelElement)
                IsHW = Element.ReadMem(add, out x);
            else
            {
                // Below 0x4000 the devices are tried in order MB03, DivIDE, D80, and only the
                // first enabled one is asked; above it only MB03 is consulted.
                if (add < 0x4000)
                {
                    if (MB03.Enable)
                    {
                        // FastRead is raised only for the duration of the non-trapping read and is
                        // lowered again immediately after.
                        MB03.FastRead = true;
                        IsHW = MB03.ReadMemoryNoTrap(add, out x);
                        MB03.FastRead = false;
                    }
                    else if (DivIDE.Enable)
                        IsHW = DivIDE.ReadMemory(add, out x);
                    else if (D80.Enable)
                        IsHW = D80.ReadMemory(add, out x);
                }
                else
                {
                    if (MB03.Enable)
                    {
                        MB03.FastRead = true;
                        IsHW = MB03.ReadMemoryNoTrap(add, out x);
                        MB03.FastRead = false;
                    }
                }
            }

            // The RAM array is used only when no device claimed the address, so a device-supplied
            // byte hides the RAM contents.
            if (IsHW == false)
                x = RAM[Addr, Strana];

            return x;
        }

        /// <summary>Read memory to CPU : memory Contended, DivIDE ROM change, memory timing, memory MAP breakpoint, set Instruction Address</summary>
        /// <param name="adresa"></param>
        /// <returns></returns>
        public static int peekb(int adresa)
        {
            // Masking keeps every index below within range: adresa >> 14 is then 0-3 and adresa >>
            // 10 is 0-63.
            adresa &= 0xffff;

            byte x = 0;
            bool IsHW = false;
            if (MB03.Enable)
            {
                if (MB03.mZXI_Ports[0x04] == 6)
                {
                    // LED_Matrix_Map has one entry per 1 KB block, e.g. 0x8123 >> 10 = 32. When
                    // mZXI_Ports[0x04] is 6, only accesses with M1 set mark it.
                    if (M1) LED_Matrix_Map[adresa >> 10] = 255;
                }
                else
                    LED_Matrix_Map[adresa >> 10] = 255;
                IsHW = MB03.ReadMemory(adresa, M1, out x);
            }
            else if (DivIDE.Enable)
                IsHW = DivIDE.ReadMemory(adresa, out x);
            else if (D80.Enable)
                IsHW = D80.ReadMemory(adresa, out x);

            // Strana is the physical page, worked out even when a device supplies the byte,
            // because the contention step below depends on it.
            int Strana = RamMap[adresa >> 14];

            // Without a device claim, Element models try Element.ReadMem before the RAM array;
            // other models read RAM directly.
            if (IsHW == false)
            {
                if (ULA.SelectedModel == ULA.ModelElement)
                {
                    if (Element.ReadMem(adresa, out x) == false)
                    {
                        int Addr = adresa & 0x3fff;
                        x = RAM[Addr, Strana];
                    }
                }
                else
                {
                    int Addr = adresa & 0x3fff;
                    x = RAM[Addr, Strana];
                }

            }

            // HGFX is given every read byte, including bytes that came from a device instead of
            // RAM.
            if (ULA.LMN128)
                if (ULA.HGFX_enable_Version != 0)
                    ULA.HGFX_ReadByte(adresa, x);

            if (Z80debugEnable)
            {
                lock (BreakPointsLock)
                {
                    for (int i = 0; i < BreakPoints.Length; i++)
                    {
                        // Memory breakpoints test a bit of BreakPointType, so one entry can watch
                        // both reads and writes. They match an inclusive address range, unlike
                        // port breakpoints, which need an exact port.
                        if (BreakPoints[i].Enabled && (BreakPoints[i].BreakPointType & BreakByReadFromMemory) != 0)
                        {
                            if (BreakPoints[i].addressRangeFrom <= adresa && BreakPoints[i].addressRangeTo >= adresa)
                            {
                                if (BreakPoints[i].ValueRangeFrom == -1)
                                {
                                    BreakPoints[i].Executed = true;
                                    CPU_pause = true;
                                    PauseByBreakpoint = true;
                                }
                                else if (BreakPoints[i].ValueRangeFrom <= x && BreakPoints[i].ValueRangeTo >= x)
                                {
                                    BreakPoints[i].Executed = true;
                                    CPU_pause = true;
                                    PauseByBreakpoint = true;
                                }
                            }
                        }
                    }
                }
            }

            // Contention is only simulated when the clock multiplier is below 3. Which physical
            // pages contend depends on the model: odd pages on the 128K-paged models, and only page 1 by
            // default.
            if (SlowRamPageSimulation && Hz_multiplierX < 3) //72 000 Hz a v jeho nasobcich
                switch (ULA.SelectedModel)
                {
                    // Here contention depends on the physical page, not the CPU address, so any
                    // odd page is slowed in whichever slot it is mapped.
                    case ULA.ModelSpectrum128:
                    case ULA.ModelDidaktikGama192:
                        switch (Strana)
                        {
                            case 1:
                            case 3:
                            case 5:
                            case 7:
                                ContendedV3();//contended memory into address space from 0x4000 to 0x7fff
                                break;
                        }
                        break;
                    case ULA.ModelElement:
                        // On Element, eZXI_Ports[0] decides which pages contend: 0 only page 5; 1
                        // or 3 the odd pages; any other value none.
                        switch (Element.eZXI_Ports[0])
                        {
                            case 0:
                                switch (Strana)
                                {
                                    case 5:
                                        ContendedV3();//contended memory into address space from 0x4000 to 0x7fff
                                        break;
                                }
                                break;
                            case 1:
                            case 3:
                                switch (Strana)
                                {
                                    case 1:
                                    case 3:
                                    case 5:
                                    case 7:
                                        ContendedV3();//contended memory into address space from 0x4000 to 0x7fff
                                        break;
                                }
                                break;
                        }
                        break;
                    default:
                        switch (Strana)
                        {
                            case 1:
                                ContendedV3();//contended memory from 0x4000 to 0x7fff
                                break;
                        }
                        break;
                }

            // The monitor keeps three RamCheck bytes per address; the multiplication changes only
            // the local copy of adresa, not the returned byte.
            switch (MemMonitor)
            {
                case 0: //only clean memory update requests
                    adresa *= 3; //3 positions for each address: for address where there was activity - R,G,B; and 2 for prevoius memory : G, R
                    // An access with M1 set marks all three slots and counts towards read
                    // bandwidth. Other reads are marked and counted only when MemMonitorShowData
                    // is on.
                    if (M1)
                    {
                        RamCheck[adresa] = 0xfe;//yellow * * *
                        RamCheck[adresa + 1] = 0xfe; //red        G * *
                        RamCheck[adresa + 2] = 0xfe; //green... = B * *
                        BandWidthRamRT++;
                    }
                    else if (MemMonitorShowData) //data reading
                    {
                        if (MemMonitorShowData) RamCheck[adresa + 1] = 0xfe; //red G * *
                        if (RamCheckDT) RamCheck[adresa] = x;           // * R *
                        BandWidthRamRT++;
                    }
                    break;
            }

            return x;
        }

        /// <summary>
        /// Adds the delay of one contended access to VideoTacts. Any pending VideoTacts_ExtraAdd is
        /// folded in first. VideoTacts_M1 collects only the Contende part, and
        /// VideoTacts_ReadBytesTacts only the base cost.
        /// </summary>
        private static void ContendedV3()
        {
            VideoTacts += VideoTacts_ExtraAdd;
            VideoTacts_ExtraAdd = 0;

            if (ULA.TimingMachine != ULA.ModelSpectrum128)
            {
                if (VideoTacts >= 14335) //take INT
                {
                    VideoTacts += 1;
                    int VT = VideoTacts - 14335;
                    int RasterLine = VT / 224;
                    if ((RasterLine < 192))
                    {
                        int HPos = VT - (RasterLine * 224);
                        if (HPos < 128)
                        {
                            VideoTacts_M1 += Contende[VT & 7];
                            if (M1)
                            {
                                VideoTacts += 4 + Contende[VT & 7];
                                VideoTacts_ReadBytesTacts += 4;
                            }
                            else
                            {
                                VideoTacts += 3 + Contende[VT & 7];
                                VideoTacts_ReadBytesTacts += 3;
                            }
                        }
                    }
                }
                // This early return keeps the machines without 128K timing from also falling into
                // the HW_Memory_access timings below.
                return;
            }

            // 128K timing uses 229-tact lines instead of 224; HW_Memory_access 1 selects the
            // 128K variant, anything else the 48K one.
            switch (HW_Memory_access)
            {
                case 1: //128K
                    if (VideoTacts >= 14364 + 128)
                    {
                        // The base subtracts an extra 128 on top of 14364, as the entry test
                        // does, so the first contended slot lands where VT reaches zero; both
                        // constants must move together.
                        int VT = VideoTacts - 14364 - 128; //128k
                        int RasterLine128k = VT / 229;
                        if (RasterLine128k < 192)
                        {
                            int HPos128k = VT - (RasterLine128k * 229);
                            if (HPos128k < 139)
                            {
                                VideoTacts_M1 += Contende[VT & 7];
                                VideoTacts += 2 + Contende[VT & 7];
                                VideoTacts_ReadBytesTacts += 2;
                            }

                        }

                    }
                    break;
                default:
                    // VT is measured from 14344 while the test starts at 14364, so the first
                    // delayed access has VT 20 and uses Contende[4]; lines are 229 tacts, with 140
                    // contended tacts each.
                    if (VideoTacts >= 14364) //face INT
                    {
                        int VT = VideoTacts - 14344; //48k
                        int RasterLine48k = VT / 229;
                        if (RasterLine48k < 192)
                        {
                            int HPos48k = VT - (RasterLine48k * 229);
                            if (HPos48k < 140)
                            {
                                VideoTacts_M1 += Contende[VT & 7];
                                if (M1)
                                {
                                    VideoTacts += (4) + Contende[VT & 7];
                                    VideoTacts_ReadBytesTacts += 4;
                                }
                                else
                                {
                                    VideoTacts += (4) + Contende[VT & 7];
                                    VideoTacts_ReadBytesTacts += 3;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes straight to the mapped page with no device, protection, breakpoint or contention
        /// handling. It even writes slot 0 on models whose WriteToMemory would drop the write, and
        /// it still updates VRAM.
        /// </summary>
        public static void WriteToMemory_Fast(int address, byte Value)
        {
            int Addr = address & 0x3fff;
            int Strana = (address & 0xC000) >> 14;
            RAM[Addr, RamMap[Strana]] = Value;
            WriteToVideoram(Value, Strana, Addr);
        }
        /// <summary>
        /// Copies a written byte into the VRAM buffers. Strana is the CPU slot 0-3, not the
        /// physical page. The mapping depends on the timing model and on whether LMN128 is on with
        /// bit 0 of gZXI_Ports[0x02] set. Active UltiRegs entries stop the copy in the slots they
        /// cover, except in the 128-family case of the second mode.
        /// </summary>
        public static void WriteToVideoram(byte Value, int Strana, int Addr)
        {
            int StranaTrue;
            if (ULA.LMN128 == false || (ULA.LMN128 && (ULA.gZXI_Ports[0x02] & 0x01) == 0))
            {
                switch (ULA.TimingMachine)
                {
                    case ULA.MODEL_SCO: //600576KHz
                    case ULA.MODEL_128: //128K
                    case ULA.MODEL_PLU3: //+2A
                    case ULA.MODEL_PL3: //+3
                        // For the 128-family timings only slot 1 is copied, and only while it
                        // holds ULA.VideoPage.
                        if (Strana == 1 && RamMap[1] == ULA.VideoPage && !Element.UltiRegs[1].Active) VRAM[0][Addr] = Value;
                        break;
                    default: //48k
                        switch (Strana)
                        {
                            case 1:
                                if (!Element.UltiRegs[1].Active) VRAM[0][Addr] = Value;
                                break;
                            case 3:
                                // On LMN128 the page seen in slot 3 comes from the low three bits
                                // of Port7FFD instead of RamMap, e.g. 0x17 gives 7 and writes
                                // VRAM[1].
                                StranaTrue = RamMap[3];
                                if (ULA.LMN128) StranaTrue = ULA.Port7FFD & 0x07;
                                if (!Element.UltiRegs[3].Active)
                                {
                                    if (StranaTrue == 5) VRAM[0][Addr] = Value;
                                    if (StranaTrue == 7) VRAM[1][Addr] = Value;
                                }
                                break;
                        }
                        break;
                }
            }
            else
            {
                switch (ULA.TimingMachine)
                {
                    case ULA.MODEL_SCO: //600576KHz
                    case ULA.MODEL_128: //128K
                    case ULA.MODEL_PLU3: //+2A
                    case ULA.MODEL_PL3: //+3
                        if (Strana == 1 && RamMap[1] == ULA.VideoPage) VRAM[0][Addr] = Value;
                        break;
                    default: //48k
                        // In this mode slot 1 is not copied at all, and slot 3 uses pages 6 and 7
                        // instead of 5 and 7.
                        if (Strana == 3)
                        {
                            StranaTrue = RamMap[3];
                            if (ULA.LMN128) StranaTrue = ULA.Port7FFD & 0x07;
                            if (!Element.UltiRegs[3].Active)
                            {
                                if (StranaTrue == 6) VRAM[0][Addr] = Value;
                                if (StranaTrue == 7) VRAM[1][Addr] = Value;
                            }
                        }
                        break;
                }
            }

        }

        /// <summary> Write CPU Data to Memory : memory Contended, memory protection, memory timing, memory MAP breakpoint, Clear Instruction Address</summary>
        /// <param name="address"></param>
        /// <param name="Value"></param>
        public static void WriteToMemory(int address, byte Value)
        {
            // Strana is the CPU slot and StranaTrue the physical page; address must already be
            // 16-bit, as pokeb ensures, or both shifts would index past RamMap.
            int Addr = address & 0x3fff;
            int Strana = address >> 14;
            int StranaTrue = RamMap[address >> 14];

            //VRAM write
            WriteToVideoram(Value, Strana, Addr);

            bool IsHW = false;
            if (MB03.Enable)
            {
                IsHW = MB03.WriteMem(address, Value);
                if (MB03.mZXI_Ports[0x04] == 6)
                {
                    if (M1) LED_Matrix_Map[address >> 10] = 255;
                }
                else
                    LED_Matrix_Map[address >> 10] = 255;
            }
            else if (DivIDE.Enable)
                IsHW = DivIDE.WriteMemory(address, Value);
            else if (D80.Enable)
                IsHW = D80.WriteMemory(address, Value);

            // Only unclaimed writes reach RAM. On the default models anything below 0x4000 is
            // dropped, so pokeb(0x0100, x) leaves RAM unchanged.
            if (IsHW == false)
            {
                switch (ULA.SelectedModel)
                {
                    case ULA.ModelSpectrumLamac528:
                        if (address < 16384)
                        {
                            // On Lamač the ROM slot is writable only when page 0x21 is mapped
                            // there and ROM_Read_Only is off; any other page in slot 0 is always
                            // written.
                            if (RamMap[0] == 0x21)//ROM for writing - mapped to RAM page 33
                            {
                                if (ROM_Read_Only == false)
                                    RAM[Addr, StranaTrue] = Value;
                            }
                            else
                                RAM[Addr, StranaTrue] = Value;
                        }
                        else
                            RAM[Addr, StranaTrue] = Value;
                        break;
                    case ULA.ModelSpectrumTroller80:
                        if (address < 16384)
                        {
                            // Troller80 guards slot 0 only while page 0 is mapped there; any other
                            // page in slot 0 is always written.
                            if (RamMap[0] == 0x00)//ROM for writing - mapped to RAM page 0
                            {
                                if (ROM_Read_Only == false)
                                    RAM[Addr, StranaTrue] = Value;
                            }
                            else
                                RAM[Addr, StranaTrue] = Value;
                        }
                        else
                            RAM[Addr, StranaTrue] = Value;
                        break;
                    case ULA.ModelElement:
                        if (Element.WriteMem(address, Value) == false)
                            RAM[Addr, StranaTrue] = Value;
                        break;
                    default:
                        if (address >= 0x4000) RAM[Addr, StranaTrue] = Value;
                        break;
                }
            }

            // HGFX, fast DMA and sDMA see every write, including device-claimed or dropped ones. A
            // FastDMA_PortAdr of 0x10000 or more keeps fast DMA out, and sDMA covers only the 0x80
            // bytes starting at REG_Adr.
            if (ULA.HGFX_enable_Version != 0)
                ULA.HGFX_WriteByte(address, Value);
            if (ULA.FastDMA_PortAdr < 0x10000)
                ULA.FDMA_WriteByte(address, Value);
            if (sDMA.Enable && address >= sDMA.REG_Adr && address < sDMA.REG_Adr + 0x80)
                sDMA.WriteMem(address, Value);

            // Writes mark the third RamCheck byte of the address, store the value in the first
            // when RamCheckDT is on, and are always counted.
            if (MemMonitor == 0)
            {
                if (MemMonitorShowData)
                    RamCheck[address * 3 + 2] = 0xfe;
                if (RamCheckDT)
                    RamCheck[address * 3] = Value;
                BandWidthRamWT++;
            }

            if (Z80debugEnable)
            {
                if (AllVideoChangesVisible)
                {
                    // The ULA copy is updated only for offsets below 6912 within the page
                    // currently shown as VideoPage.
                    if (StranaTrue == ULA.VideoPage && Addr < 6912) ULA.WriteToVideoram(Addr, Value);
                }

                lock (BreakPointsLock)
                {
                    for (int i = 0; i < BreakPoints.Length; i++)
                    {
                        if (BreakPoints[i].Enabled && (BreakPoints[i].BreakPointType & BreakByWriteToMemory) != 0)
                        {
                            if (BreakPoints[i].addressRangeFrom <= address && BreakPoints[i].addressRangeTo >= address)
                            {
                                if (BreakPoints[i].ValueRangeFrom == -1)
                                {
                                    BreakPoints[i].Executed = true;
                                    CPU_pause = true;
                                    PauseByBreakpoint = true;
                                }
                                else if (BreakPoints[i].ValueRangeFrom <= Value && BreakPoints[i].ValueRangeTo >= Value)
                                {
                                    BreakPoints[i].Executed = true;
                                    CPU_pause = true;
                                    PauseByBreakpoint = true;
                                }
                            }
                        }
                    }
                }
            }

            // Write contention uses the physical page as reads do. One difference: Lamac528
            // contends only page 32, and on Element mode 2 explicitly adds nothing.
            if (SlowRamPageSimulation && Hz_multiplierX < 3)
                switch (ULA.SelectedModel)
                {
                    case ULA.ModelElement:
                        switch (Element.eZXI_Ports[0])
                        {
                            case 0:
                                if (StranaTrue == 5) ContendedV3();//72 000 Hz contended memory into address space from 0x4000 to 0x7fff
                                break;
                            case 1:
                            case 3:
                                switch (StranaTrue)
                                {
                                    case 1:
                                    case 3:
                                    case 5:
                                    case 7:
                                        ContendedV3();//72 000 Hz contended memory into address space from 0x4000 to 0x7fff
                                        break;
                                }
                                break;
                            case 2: break;
                        }
                        break;
                    case ULA.ModelSpectrum128:
                    case ULA.ModelDidaktikGama192:
                        switch (StranaTrue)
                        {
                            case 1://141 188 Hz contended memory into address space from 0x4000 to 0x7fff
                            case 3:
                            case 5:
                            case 7:
                                ContendedV3();
                                break;
                        }
                        break;
                    case ULA.ModelSpectrumLamac528: //noncontended memory into address space from 0x4000 to 0x7fff
                        switch (StranaTrue)
                        {
                            case 32: //contended memory into 1act address space from 0x8000 to 0xbfff
                                ContendedV3();//72 000 Hz
                                break;
                        }
                        break;
                    default:
                        switch (StranaTrue)
                        {
                            case 1://contended memory into address space from 0x4000 to 0x7fff
                                ContendedV3();//72 000 Hz
                                break;
                        }
                        break;
                }
        }

        /// <summary>
        /// Builds a one-longer copy and swaps it in, so a scan holding the lock always sees a
        /// complete array. The debug window is then flagged to redraw its list.
        /// </summary>
        public static void AddBreakpoint(BreakPointDef BP)
        {
            BreakPointDef[] NewArray;
            lock (BreakPointsLock)
            {
                // The array is replaced by a new one rather than grown in place, under the lock
                // that every scan holds.
                NewArray = new BreakPointDef[BreakPoints.Length + 1];
                BreakPoints.CopyTo(NewArray, 0);
                NewArray[BreakPoints.Length] = BP;
                BreakPoints = NewArray;
            }
            if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.Breakpoint_refresh = true;
        }

        /// <summary>
        /// Only type-7 entries are searched by name; the index of the first match is returned, or
        /// -1.
        /// </summary>
        public static int BreakpointExistByName(string Name)
        {
            lock (BreakPointsLock)
                for (int i = 0; i < BreakPoints.Length; i++)
                {
                    if (BreakPoints[i].BreakPointType == 7 && BreakPoints[i].Name == Name)
                        return i;
                }
            return -1;
        }

        /// <summary>
        /// ID must be a valid index. Any other ID makes the copy loop try to place every entry into
        /// the one-shorter array, which throws.
        /// </summary>
        public static void DeleteBreakpoint(int ID)
        {
            BreakPointDef[] NewArray;
            int j;
            lock (BreakPointsLock)
            {
                NewArray = new BreakPointDef[BreakPoints.Length - 1];
                j = 0;
                for (int i = 0; i < BreakPoints.Length; i++)
                {
                    if (i != ID)
                    {
                        NewArray[j] = BreakPoints[i];
                        j++;
                    }
                }
                BreakPoints = NewArray;
            }
            if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.Breakpoint_refresh = true;
        }

        /// <summary>
        /// Deletes every type-1 entry with REG_NONE whose ValueRangeFrom equals Adress and reports
        /// whether any were removed. DeleteBreakpoint takes the same lock again, which C# allows on
        /// the same thread.
        /// </summary>
        public static bool DeleteBreakpointByAdress(int Adress, int Device)
        {
            lock (BreakPointsLock)
            {
                bool Vysledek = false;
                for (int i = 0; i < BreakPoints.Length; i++)
                {
                    if (BreakPoints[i].RegisterId == BreakPointRegisterTypes.REG_NONE && BreakPoints[i].ValueRangeFrom == Adress && BreakPoints[i].BreakPointType == 1)
                    {
                        if (Device != -1)
                            if (BreakPoints[i].Device != Device)
                                return false; //pokud neco je z dane adresy Breakpointu, tak se z metody nemuze vratit nic jineho nez false
                        DeleteBreakpoint(i);
                        Vysledek = true;
                        // The array has just shrunk by one, so stepping i back makes the next pass
                        // look at the entry that moved into this slot.
                        i--;
                    }
                }
                return Vysledek;

            }
        }
        /// <summary>
        /// Counts the entries not created by the compiler, then copies only those, in two passes;
        /// if all were compiler-made the result is an empty array.
        /// </summary>
        public static void DeleteCompilersBreakpoint()
        {
            int j;
            lock (BreakPointsLock)
            {
                int Pocet = 0;
                for (int i = 0; i < BreakPoints.Length; i++)
                {
                    if (BreakPoints[i].ByCompiler == false)
                        Pocet++;
                }

                BreakPointDef[] NewArray = new BreakPointDef[Pocet];
                j = 0;
                for (int i = 0; i < BreakPoints.Length; i++)
                {
                    if (BreakPoints[i].ByCompiler == false)
                    {
                        NewArray[j] = BreakPoints[i];
                        j++;
                    }
                }
                BreakPoints = NewArray;

            }
            if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.Breakpoint_refresh = true;
        }

        /// <summary>
        /// Returns the first entry of the given type with REG_NONE whose ValueRangeFrom and
        /// ValueRangeTo both equal address, or -1 when none does.
        /// </summary>
        public static int CheckBreakpoint(int address, int BreakType)
        {
            lock (BreakPointsLock)
                for (int i = 0; BreakPoints.Length > i; i++)
                {
                    if (BreakPoints[i].BreakPointType == BreakType && BreakPoints[i].RegisterId == BreakPointRegisterTypes.REG_NONE && BreakPoints[i].ValueRangeFrom == address && BreakPoints[i].ValueRangeTo == address)
                        return i;
                }

            return -1;
        }

        /// <summary>
        /// Prepares a free run: saves registers to the debug window, removes type-0 entries, clears
        /// every Executed flag and the IRQ break. It also zeroes the step and tact limits, resets
        /// Breakpoint_StepOutSP to -1 and unpauses, all under one lock.
        /// </summary>
        public static void Debug_RUN()
        {
            lock (BreakPointsLock)
            {
                if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.PushRegisters();
                ClearAllBPbyFastStep(); //If you want stop code in repetitive instruction such LDIR, OTDR then Stop command before run code is required. 

                for (int i = 0; BreakPoints.Length > i; i++) BreakPoints[i].Executed = false;
                BreakByIRQ_Breakpoint = false;
                StepsToPause = 0;
                TactPerSec = 0;
                TactToPause = 0;
                CPU_pause = false;
                Breakpoint_StepOutSP = -1;
            }
        }

        /// <summary>
        /// Pauses at once and asks the compiler to stop. It also clears the same limits and type-0
        /// entries as Debug_RUN and sets FollowPC_Change_ASME.
        /// </summary>
        public static void Debug_STOP()
        {
            LnxCompiler.StopCompiler = true;
            ClearAllBPbyFastStep();
            StepsToPause = 0;
            TactPerSec = 0;
            TactToPause = 0;
            CPU_pause = true;
            FollowPC_Change_ASME = true;
            Breakpoint_StepOutSP = -1;
        }


        private static void ClearAllBPbyFastStep()
        {
            lock (BreakPointsLock)
            {
                // Walking backwards means each deletion shifts only entries already visited, so no
                // type-0 entry is skipped.
                for (int i = BreakPoints.Length - 1; i >= 0; i--)//Mazu od konce, coz zajisti spravny exekuci FastTrace v ext. BreakPointDialog tool (ketry je v poradi za FastStep
                {
                    if (BreakPoints[i].BreakPointType == 0)
                        DeleteBreakpoint(i);
                }
            }
        }

        /// <summary>
        /// Removes type-0 entries, stores SP + 2 in Breakpoint_StepOutSP (SP 0xFF40 gives 0xFF42)
        /// and unpauses; Debug_RUN and Debug_STOP set it back to -1.
        /// </summary>
        public static void Debug_STEP_OUT()
        {
            if (ZXspectrumForm.Debug_Window != null) ZXspectrumForm.Debug_Window.PushRegisters();
            ClearAllBPbyFastStep();

            Breakpoint_StepOutSP = SP + 2;
            CPU_pause = false;
        }
#endregion CPU_METHODS
    }

}
