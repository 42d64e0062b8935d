namespace LordeNo
{
    /// <summary>
    /// What the assembler put at one memory byte: the kind of byte, the module and line it came
    /// from, its page and address, the label its instruction uses and whether it is protected.
    /// </summary>
    public struct RamInfoDef
    {
        public byte type;
        public string Module;
        public int LineInAsm;
        public int RamPage;
        public int RealAdress;
        public string InstrUseLabel;
        public bool Protected;
    }
}
