/*
 * Debugger helpers for the Z80 core: single step, step over, skipping an instruction, breakpoint
 * insertion, a call-stack ring and named watch lists. Each stepping routine resets breakpoint
 * state under BreakPointsLock, sets StepsToPause, TactPerSec and TactToPause, then clears
 * CPU_pause so the CPU resumes. Step over either pauses after one instruction or runs freely until
 * a one-shot breakpoint or a stack-pointer condition is met. The classes at the end are plain
 * records for breakpoints, watches and call-stack entries.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LordeNo
{
    public static partial class Z80
    {
        public delegate void CpuStoppedEvent();

        /// <summary>
        /// Register codes stored in BreakPointDef.RegisterId; Unknown follows the sixteen named
        /// registers.
        /// </summary>
        public enum RegisterType : byte
        {
            PC = 0,
            HL = 1,
            DE = 2,
            BC = 3,
            IX = 4,
            IY = 5,
            SP = 6,
            A = 7,
            B = 8,
            C = 9,
            D = 10,
            E = 11,
            H = 12,
            L = 13,
            I = 14,
            R = 15,
            Unknown = 16
        }



        public static void Debug_STEP_OVER()
        {
            if (ZXspectrumForm.Debug_Window !=  null)
            {
                ZXspectrumForm.Debug_Window.PushRegisters();
            }

            Z80.MegaTurbo = false;
            Z80.ClearAllBPbyFastStep();

            int i,opcode,edOpcode;
            lock (Z80.BreakPointsLock)
            {
                for (i = 0; i < BreakPoints.Length; i++)
                {
                    BreakPoints[i].Executed = false;
                }

                BreakByIRQ_Breakpoint = false;
            }

            // Reset on every step over; only the RST cases below set it again.
            Breakpoint_StepOutSP = -1;

            // The opcode at PC decides the strategy. Instructions that loop or call get a
            // breakpoint just past their full length (DJNZ 2 bytes, HALT 1, LDIR/LDDR 2, CALL 3),
            // and the CPU runs with StepsToPause 0, so the whole loop or subroutine finishes
            // before pausing.
            opcode = Z80.peekB_Fast(Z80.PC);
            switch (opcode)
            {
                case 0x10: // DJNZ
                    Z80.AddBreakpointFast(Z80.PC + 2, -1);
                    Z80.StepsToPause = 0;
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;

                case 0x76: // HALT
                    Z80.AddBreakpointFast(Z80.PC + 1, -1);
                    Z80.StepsToPause = 0;
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;

                case 0xED:  // Blokove PUSTKY
                    edOpcode = Z80.peekB_Fast(Z80.PC + 1);
                    switch (edOpcode)
                    {
                        // LDIR jumps into the LDDR case, since both are two-byte ED instructions.
                        case 0xb0: goto case 0xb8; // LDIR 
                        case 0xb8:// LDDR
                             
                            Z80.AddBreakpointFast(Z80.PC + 2, -1);

                            Z80.StepsToPause = 0;
                            Z80.TactPerSec = 0;
                            Z80.TactToPause = 0;
                            Z80.CPU_pause = false;
                            break;

                            default:
                            Z80.StepsToPause = 1; // V jinem  pripade Step 1 instrukce
                            Z80.TactPerSec = 0;
                            Z80.TactToPause = 0;
                            Z80.CPU_pause = false;
                            break;
                    }
                    break;


                // CALL Displacement 
                case 0xc4: // CALL NZ
                case 0xcc: // CALL Z
                case 0xcd: // CALL
                case 0xd4: // CALL NC
                case 0xdc: // CALL C
                case 0xe4: // CALL PO
                case 0xec: // CALL PE
                case 0xf4: // CALL P
                case 0xfc: // CALL M
                    // Conditional calls are handled like CALL; when the condition fails, the
                    // breakpoint is simply reached at once.
                    Z80.AddBreakpointFast(Z80.PC + 3, -1);
                    Z80.StepsToPause = 0;
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;

                case 0xc7: // RST 00H
                case 0xd7:
                case 0xdf:
                case 0xe7:
                case 0xef:
                case 0xf7:
                case 0xff:
                    Breakpoint_StepOutSP = Z80.SP; // pauses once the RST routine has returned and SP is back here
                    Z80.StepsToPause = 0;
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;

                case 0xcf: // RST 08H
                    // RST 08H is treated as two bytes long, so the pause lands one byte past the
                    // instruction, and the SP condition of the other restarts is not used.
                    Z80.AddBreakpointFast(Z80.PC + 2, -1);
                    Z80.StepsToPause = 0;
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;


                default:
                    Z80.StepsToPause = 1; // V jinem  pripade Step 1 instrukce
                    Z80.TactPerSec = 0;
                    Z80.TactToPause = 0;
                    Z80.CPU_pause = false;
                    break;
            }
        }

        /// <summary>
        /// Copy-on-write: a new array one element longer is filled and then swapped into
        /// BreakPoints, so code iterating the old array never sees a half-built one. The address
        /// wraps to 16 bits; a CALL at 0xFFFE gives 0x10001, which becomes 0x0001. RamPage records
        /// the page mapped in that address's 16 KB slot (address &gt;&gt; 14, 0 to 3).
        /// </summary>
        public static void AddBreakpointFast(int address, int Device)
        {
            BreakPointDef[] NewArray;
            lock (BreakPointsLock)
            {
                address &= 0xffff;
                NewArray = new BreakPointDef[BreakPoints.Length + 1];
                BreakPoints.CopyTo(NewArray, 0);
                NewArray[BreakPoints.Length] = new BreakPointDef();
                NewArray[BreakPoints.Length].BreakPointType = 0;
                NewArray[BreakPoints.Length].addressRangeFrom = address;
                NewArray[BreakPoints.Length].RamPage = Z80.RamMap[address >> 14];
                NewArray[BreakPoints.Length].Device = Device;
                Z80.BreakPoints = NewArray;
            }
        }

        /// <summary>
        /// Moves PC past the instruction without executing it, using the decoder's next-instruction
        /// address, and flags both views to follow the new PC.
        /// </summary>
        public static void SkipInstruction()
        {
            Disassembly dis = EmuLib.Decode(PC, false);

            PC = (ushort)dis.AdresaNasledujiciInstrukce;

            Z80.FollowPC_Change_ASME = true;
            Z80.FollowPC_Change_DBG = true;

            if (ZXspectrumForm.Debug_Window != null)
            {
                ZXspectrumForm.Debug_Window.RefreshSCR();
            }

        }



        /// <summary>
        /// Plain single step with StepsToPause 1, so calls and loops are entered rather than run
        /// through.
        /// </summary>
        public static void Debug_STEP()
        {
            if (ZXspectrumForm.Debug_Window != null)
            {
                ZXspectrumForm.Debug_Window.PushRegisters();
            }
            int i;

            lock (Z80.BreakPointsLock)
            {
                Z80.MegaTurbo = false;
                Z80.ClearAllBPbyFastStep();
                for (i = 0; i < BreakPoints.Length; i++)
                {
                    BreakPoints[i].Executed = false;
                }
            }

            Z80.BreakByIRQ_Breakpoint=false;

            Z80.StepsToPause = 1;
            Z80.TactPerSec = 0;
            Z80.TactToPause = 0;
            Z80.CPU_pause = false;
        }





        /// <summary>
        /// Records the current PC and its mapped page in a 64-entry ring. The &amp; 63 wrap
        /// overwrites the oldest entry once the ring is full, and each slot is allocated on first
        /// use and then reused.
        /// </summary>
        private static void CallStackAdd()
        {
            if (CallStack [ CallStack_FreePos ] == null)
            {
                CallStack[CallStack_FreePos] = new CallStackDef();
            }
            CallStack[CallStack_FreePos].Address = PC;
            CallStack[CallStack_FreePos++].RamPage = RamMap[PC >> 14];
            CallStack_FreePos &= 63;

      }


        /// <summary>
        /// Replaces both lists with new empty ones rather than clearing them in place.
        /// </summary>
        public static void WatchData_Clear()
        {
            WatchData = new List<WatchDef>(0);
            WatchDataV2 = new List<WatchDef>(0);
        }

        /// <summary>
        /// Names are unique: a repeated name returns its existing index, otherwise the watch is
        /// appended. For example, a new name added to a two-entry list returns 2.
        /// </summary>
        public static int  WatchData_Add(String Name)
        {
            int i;

            // Existuje jiz Tato Promena ??
            for (i = 0; i < WatchData.Count; i++)
            {
                if ( WatchData[i].Name == Name) return i;
            }

            WatchDef wd = new WatchDef();
            wd.Name = Name;
            WatchData.Add(wd);

            return WatchData.Count -1;
        }

        /// <summary>
        /// Same rules as WatchData_Add, but on the separate WatchDataV2 list, so one name can have
        /// different indexes in each.
        /// </summary>
        public static int WatchDataV2_Add(String Name)
        {
            int i;

            // Existuje jiz Tato Promena ??
            for (i = 0; i < WatchDataV2.Count; i++)
            {
                if (WatchDataV2[i].Name == Name) return i;
            }

            WatchDef wd = new WatchDef();
            wd.Name = Name;
            WatchDataV2.Add(wd);

            return WatchDataV2.Count - 1;
        }

    }


    /// <summary>
    /// Fields defaulting to -1 mark values that are not set, and Enabled starts true so a new
    /// breakpoint is active. AddBreakpointFast fills only type 0, the start address, the page and
    /// Device.
    /// </summary>
    public class BreakPointDef
    {
        public int BreakPointType;
        public int addressRangeFrom;
        public int addressRangeTo;
        public Z80.RegisterType RegisterId;
        public int ValueRangeFrom = -1;
        public int ValueRangeTo = -1;
        public bool Executed;
        public bool Enabled = true;
        public int WatchID = -1;
        public long WTmp2 = -1;
        public int RamPage = -1;
        public bool ByCompiler;
        public int Device;
        public string Name = "";
    }

    public class WatchDef
    {

        public long StartValue = 0L;
        public long Value = 0L;
        public long MaxValue = -1L;
        public long MinValue = -1L;
        public string Name = "";
    }


    public class CallStackDef
    {
        public int Address = -1;
        public int RamPage = -1;
    }

}
