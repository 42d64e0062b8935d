namespace LordeNo
{
    // The instruction tables: left to the instruction tables issue; declared here for the callers.
    static class InstructionTable
    {
        public static string[] SeznamInstrukci = new string[7];
    }
}
