using System;

namespace LordeNo
{
    // Sound output: left to the sound issue; declared here for the callers.
    public static class Audio
    {
        public static bool SAA_Enable, TurboSound_Enable, TapeSoundEnable, Covox_Enable;
        public static int TurboSound_chip_sel;
        public static int CovoxL, CovoxR, sDMA_L, sDMA_R;
        public static AY_Chip AY1 = new AY_Chip();
        public static AY_Chip AY2 = new AY_Chip();
        public static SAA1099 SAA = new SAA1099();

        /// <summary>Sets up the sound output; ZXspectrumForm.SoundInitiated becomes true when it is ready.</summary>
        public static void Init() { throw new NotImplementedException(); }
        /// <summary>Called by Z80.Exec every 80 tacts.</summary>
        public static void Tact80() { throw new NotImplementedException(); }
        public static void AY_WritePort(int port, byte value) { throw new NotImplementedException(); }
        public static int AY_ReadPort() { throw new NotImplementedException(); }
        public static void Reset() { throw new NotImplementedException(); }
        public static void All_ShutUp() { throw new NotImplementedException(); }
    }

    public class AY_Chip
    {
        public int AY_SelectedReg;
        public int ReadReg(int reg) { throw new NotImplementedException(); }
        public void AY_WriteToRegister(int reg, byte value) { throw new NotImplementedException(); }
    }

    public class SAA1099
    {
        public int SelectedReg;
        public byte[] SAAregistry = new byte[32];
        public void WriteSelectRegister(int value) { throw new NotImplementedException(); }
        public void WriteRegister(int value) { throw new NotImplementedException(); }
        public void WriteToRegister(int reg, byte value) { throw new NotImplementedException(); }
    }

    public static class GS_Z80
    {
        public static bool Enable;
        public static byte[] IOport = new byte[8];
        public static void Reset() { throw new NotImplementedException(); }
        public static void GS_Activate() { throw new NotImplementedException(); }
        public static byte peekb_debug(int address) { throw new NotImplementedException(); }
    }
}
