/*
 * Holds public settings for a source side and a destination side, with 16-bit and 24-bit versions
 * of the addresses and lengths stored side by side. The two address properties pick one version
 * based on FLDIR_24b, so set that flag before reading or writing through them.
 */
namespace LordeNo
{
    class FDMA_def
    {
        public bool FLDIR_24b;

        public int FLDIR_LengthT;
        public int FLDIR_S_Adr16T;
        public int FLDIR_S_Adr24T;        
        public int FLDIR_S_Copy;
        public int FLDIR_S_CopyT;
        public int FLDIR_S_Modulo;
        public int FLDIR_S_Adr16;
        public int FLDIR_S_Adr24;
        public int FLDIR_D_Adr16T;
        public int FLDIR_D_Adr24T;
        public int FLDIR_D_Copy;
        public int FLDIR_D_CopyT;
        public int FLDIR_D_Modulo;        
        public int FLDIR_D_Adr16;
        public int FLDIR_D_Adr24;

        public bool FillMode;
        public int FLDIR_Length16;
        public int FLDIR_Length24;

        public bool FDMA_SfloatMode;
        public bool FDMA_DfloatMode;
        public int FDMA_SfloatModeC;
        public int FDMA_DfloatModeC;
        public bool FDMA_S_24b;
        public bool FDMA_D_24b;
        public bool View24b;
        public int FLDIR_Prefs2;

        /// <summary>
        /// Reads and writes go to the 24-bit field when FLDIR_24b is set, otherwise to the
        /// 16-bit one, so flipping the flag switches fields and keeps both values.
        /// </summary>
        public int FLDIR_S_AdrT
        {
            get
            {
                if (!FLDIR_24b)
                    return FLDIR_S_Adr16T;
                return FLDIR_S_Adr24T;
            }
            set
            {
                if (FLDIR_24b)
                    FLDIR_S_Adr24T = value;
                else
                    FLDIR_S_Adr16T = value & 0xffff;
            }
        }

        /// <summary>
        /// Works like FLDIR_S_AdrT for the destination side, choosing FLDIR_D_Adr24T or
        /// FLDIR_D_Adr16T on the same flag.
        /// </summary>
        public int FLDIR_D_AdrT
        {
            get
            {
                if (!FLDIR_24b)
                    return FLDIR_D_Adr16T;
                return FLDIR_D_Adr24T;
            }
            set
            {
                if (FLDIR_24b)
                    FLDIR_D_Adr24T = value;
                else
                    FLDIR_D_Adr16T = value & 0xffff;
            }
        }


    }
}
