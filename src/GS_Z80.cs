using System;

namespace LordeNo
{
    /// <summary>
    /// General Sound as the Spectrum sees it: IOport[1] command (write 0xBB), [2] data from the
    /// Spectrum (write 0xB3), [3] data to the Spectrum (read 0xB3), [4] status (read 0xBB: bit 7
    /// data, bit 0 command). Its own CPU is not run: memory stays empty, a command stays pending
    /// and nothing plays.
    /// </summary>
    public static class GS_Z80
    {
        public static bool Enable;
        public static byte[] IOport = new byte[8];
        static byte[] Memory = new byte[0x10000];

        public static void Reset()
        {
            Array.Clear(IOport, 0, IOport.Length);
        }

        /// <summary>Wakes the GS CPU for a new command; as that CPU is not run, it does nothing.</summary>
        public static void GS_Activate()
        {
        }

        public static byte peekb_debug(int address)
        {
            return Memory[address & 0xFFFF];
        }
    }
}
