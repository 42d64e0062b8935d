using System;

namespace LordeNo
{
    // The assembler's first pass: left to the assembler passes issue; declared here for the callers.
    class AutoPass1
    {
        public bool Pass1(string module, string text, int line) { throw new NotImplementedException(); }
    }

    static partial class LnxCompiler
    {
        private static int PassN() { throw new NotImplementedException(); }
    }
}
