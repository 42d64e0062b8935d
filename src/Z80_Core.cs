using System.Collections.Generic;
using System.Diagnostics;

namespace LordeNo
{
    /// <summary>
    /// Register and state part of the CPU: registers, interrupt state, memory map, run control and
    /// debugger state that the other parts of Z80 and the devices share.
    /// </summary>
    public static partial class Z80
    {
        #region Registers
        public static ushort PC, SP;
        public static int A, F, B, C, D, E, H, L, I, _R, _IX, _IY, IM;
        public static int A1, F1, B1, C1, D1, E1, H1, L1;

        public static int AF() { return A << 8 | F; }
        public static void AF(int value) { A = value >> 8 & 0xff; F = value & 0xff; }
        public static int BC() { return B << 8 | C; }
        public static void BC(int value) { B = value >> 8 & 0xff; C = value & 0xff; }
        public static int DE() { return D << 8 | E; }
        public static void DE(int value) { D = value >> 8 & 0xff; E = value & 0xff; }
        public static int HL() { return H << 8 | L; }
        public static void HL(int value) { H = value >> 8 & 0xff; L = value & 0xff; }
        public static void IX(int value) { _IX = value & 0xffff; }
        public static void IY(int value) { _IY = value & 0xffff; }
        public static int ReadF() { return F; }
        #endregion

        #region Interrupts and execution state
        public static bool IFF1_ei, IFF2, NMI, IRQ, IRQ_Breakpoint, BreakByIRQ_Breakpoint, M1;
        /// <summary>Byte on the data bus when an interrupt is acknowledged.</summary>
        public static int I_Vector = 0xff;
        /// <summary>1 while HALT waits, 2 once an interrupt has come.</summary>
        public static int HaltWait;
        /// <summary>1 right after EI, while interrupts wait one instruction.</summary>
        public static int WaitToEI;
        public static int instruction;
        public static int cycle;
        public static long CycleAll;
        public static long Tstates;
        /// <summary>Emulated time in seconds, for the editor's CPU statistics.</summary>
        public static double TactRealTime;
        #endregion

        #region Memory
        /// <summary>RAM[address in page, page]; pages are 16 KB.</summary>
        public static byte[,] RAM = new byte[0x4000, 4];
        /// <summary>Physical page in each of the four 16 KB slots.</summary>
        public static int[] RamMap = new int[4];
        /// <summary>Copies of the screen pages that the beam reads: [0] page 5 (48K page 1), [1] page 7.</summary>
        public static byte[][] VRAM = { new byte[0x4000], new byte[0x4000] };
        public static bool ROM_Read_Only = true;
        public static bool SlowRamPageSimulation = true;
        /// <summary>Contention delay by beam position within the 8-tact fetch pattern.</summary>
        public static int[] Contende = { 6, 5, 4, 3, 2, 1, 0, 0 };
        public static int HW_Memory_access;
        public static int VideoTacts, VideoTacts_M1, VideoTacts_ExtraAdd, VideoTacts_ReadBytesTacts;
        public static int Hz_multiplierX = 1;
        #endregion

        #region Run control
        public static bool CPU_pause, CPU_is_paused, Quit, Stop, MegaTurbo, PauseByBreakpoint, Beam;
        public static int StepsToPause;
        public static long TactToPause, TactPerSec;
        public static int TapeSimulatorTicksToCall = 1000000;
        public static Stopwatch TStopky = new Stopwatch();
        public static long CPU_Idle_States, CPU_Idle_StatesT;
        #endregion

        #region Debugger
        public static BreakPointDef[] BreakPoints = new BreakPointDef[0];
        /// <summary>Held by every reader and writer of BreakPoints, whose array each change replaces.</summary>
        public static readonly object BreakPointsLock = new object();
        public static bool Z80debugEnable;
        /// <summary>Bit flags of BreakPointType, above the plain types 0, 1, 3, 4 and 7.</summary>
        public const int BreakByReadFromMemory = 8;
        public const int BreakByWriteToMemory = 16;
        public static int Breakpoint_StepOutSP = -1;
        public static CallStackDef[] CallStack = new CallStackDef[64];
        public static int CallStack_FreePos;
        public static List<WatchDef> WatchData = new List<WatchDef>(0);
        public static List<WatchDef> WatchDataV2 = new List<WatchDef>(0);
        public static bool FollowPC_Change_ASME, FollowPC_Change_DBG;
        public static bool StartWithReset, EsxCheck, AllVideoChangesVisible, BeamPositionVisible, RecordChanged;
        /// <summary>-1 off, 0 the 64K view, 1 Element SRAM.</summary>
        public static int MemMonitor = -1;
        public static bool MemMonitorShowData, RamCheckDT;
        /// <summary>Three bytes a cell: data, read colour, write or fetch colour.</summary>
        public static byte[] RamCheck = new byte[196608];
        public static int BandWidthRamR, BandWidthRamRT, BandWidthRamW, BandWidthRamWT;
        public static byte[] LED_Matrix_Map = new byte[64];
        public static int HGFX_FastMode;
        public static int MB03_AbRAM_FromT, MB03_AbRAM_ToT;
        #endregion
    }

    /// <summary>Register that a breakpoint compares; REG_NONE marks a plain address breakpoint.</summary>
    public static class BreakPointRegisterTypes
    {
        public const Z80.RegisterType REG_NONE = Z80.RegisterType.PC;
    }
}

namespace LordeNo
{
    /// <summary>Colour values that the memory monitor's RamCheck cells take for each kind of access.</summary>
    public enum PortColors : byte
    {
        DMA = 0x80,
        Read = 0xfe,
        Write = 0xfe
    }
}
