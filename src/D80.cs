/*
 * Emulates a 16 KB memory overlay below 0x4000 and a drive-control port: reads at address 0 or 8
 * switch the overlay in, a read at 0x1700 switches it out, and the shared Trapped flag decides
 * whether any access is answered here.
 */
using System;
using System.Collections.Generic;

namespace LordeNo
{
    public class D80
    {
        public static bool Enable = false;
        public static byte[] MEM;

        public static void Reset()
        {
            Trapped = false;
            MEM = new byte[0x4000];
            ULA.ROM_DivIDE.CopyTo(MEM, 0);
            byte[] rom = System.IO.File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\Roms\\d80.rom");
            // Overwrites the start of the DivIDE image, so any bytes past the file's length keep
            // DivIDE contents.
            rom.CopyTo(MEM, 0);
        }

        public static void Memory_dispose()
        {
            MEM = null;
        }

        public static bool WriteMemory(int adr, int Value)
        {
            if (adr >= 0x4000) return false;
            // Only the top 2 KB, 0x3800 to 0x3FFF, can be written.
            if (Trapped && adr >= 14336)
            {
                MEM[adr] = (byte)Value;
                return true;
            }
            else return false;
        }

        public static bool ReadMemory(int Adr, out byte value)
        {
            value = 0;
            if (Adr >= 0x4000) return false;
            if (Adr == 0) Trapped = true;
            if (Adr == 8) Trapped = true;

            if (Adr == 0x66) { value = 0xC7; return true; }
            // Cleared before the check below, so this read itself falls through.
            if (Adr == 0x1700) Trapped = false;

            if (Trapped) { value = MEM[Adr]; return true; }
            return false;
        }

        public static bool Trapped = false;

        public static void WritePort137(int value)
        {
            WD2797.DriveSelect = (value & 3);
            // Example: 0x4D gives drive 1, motor 3 and NMI enabled.
            WD2797.MotorRunning = ((value & 12) / 4);
            WD2797.NMI_enable = ((value & 64) == 0 ? false : true);
        }
    }
}
