using System;

namespace LordeNo
{
    // Instruction execution: left to the Z80 CPU core issue; declared here for the callers.
    public static partial class Z80
    {
        public static int[] SZP = new int[256];
        public static void Reset() { throw new NotImplementedException(); }
        public static void Exec(int tacts) { throw new NotImplementedException(); }
        public static void Irq(int vector) { throw new NotImplementedException(); }
        public static void Nmi() { throw new NotImplementedException(); }
        public static void RetN() { throw new NotImplementedException(); }
        public static void push(int value) { throw new NotImplementedException(); }
        public static int pop() { throw new NotImplementedException(); }
        public static int inc8(int value) { throw new NotImplementedException(); }
        public static int dec8(int value) { throw new NotImplementedException(); }
        public static bool BPcheck() { throw new NotImplementedException(); }
        public static void exx_NoCycle() { throw new NotImplementedException(); }
        public static void ex_AF_AF_NoCycle() { throw new NotImplementedException(); }
    }
}
