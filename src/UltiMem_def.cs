namespace LordeNo
{
    /// <summary>
    /// One register set of the Ultimate memory mapping (ports 0x07, 0x27, 0x47, 0x67, 0x53), with
    /// the same rules as MB03's WritePort: 0x07/0x27 are the low and high bytes of the Area0 page,
    /// 0x47/0x67 those of Area1, the high nibble of 0x53 the memory mode and its bits 0 and 1 the
    /// write enables of Area0 and Area1.
    /// </summary>
    public class UltiMem_def
    {
        public byte reg_07h;
        public byte reg_27h;
        public byte reg_47h;
        public byte reg_67h;
        public byte reg_53h;

        public int Area0_RP { get { return reg_07h | reg_27h << 8; } }
        public int Area1_RP { get { return reg_47h | reg_67h << 8; } }
        public int h53_Memory { get { return (reg_53h & 0xf0) >> 4; } }
        public bool Area0_WRE { get { return (reg_53h & 1) != 0; } }
        public bool Area1_WRE { get { return (reg_53h & 2) != 0; } }
        /// <summary>The zone is mapped by these registers instead of the plain ZX pages.</summary>
        public bool Active { get { return h53_Memory != 0; } }
    }
}
