using System;
using Microsoft.Xna.Framework.Audio;

namespace LordeNo
{
    /// <summary>
    /// Mixes beeper and tape output, the AY chips, SAA1099, Covox, sDMA and SID into one 16-bit
    /// stereo stream: one sample per 80 CPU tacts at the base clock (3.5 MHz / 80 = 43750 Hz),
    /// handed to the XNA sound output a buffer at a time.
    /// </summary>
    public static class Audio
    {
        public const int SampleRate = 43750;
        public static bool SAA_Enable, TurboSound_Enable, TapeSoundEnable, Covox_Enable;
        public static int TurboSound_chip_sel;
        // Covox and sDMA levels are unsigned 16-bit, 0x8000 is silence.
        public static int CovoxL = 0x8000, CovoxR = 0x8000, sDMA_L = 0x8000, sDMA_R = 0x8000;
        public static AY_Chip AY1 = new AY_Chip();
        public static AY_Chip AY2 = new AY_Chip();
        public static SAA1099 SAA = new SAA1099();
        static SID Sid = new SID(ULA.SID_Port);
        static int SidL, SidR, TactCount;
        static DynamicSoundEffectInstance Output;
        // Interleaved left/right samples of the buffer being filled (1750 samples, 40 ms).
        public static short[] Samples = new short[3500];
        public static int SamplePos;

        /// <summary>Sets up the sound output; ZXspectrumForm.SoundInitiated becomes true when it is ready.</summary>
        public static void Init()
        {
            Output = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Stereo);
            Output.Play();
            ZXspectrumForm.SoundInitiated = true;
        }

        /// <summary>
        /// Called by Z80.Exec every 80 tacts; takes a sample every Hz_multiplierX calls, so turbo
        /// keeps the pitch.
        /// </summary>
        public static void Tact80()
        {
            if (Z80.CPU_is_paused || ++TactCount < Z80.Hz_multiplierX) return;
            TactCount = 0;

            // 0x10 beeper, 0x08 tape (MIC) at half its level.
            int mono = ULA.OutputBeeperAudio * 400;
            if (ULA.AYchip_Enable) mono += AY1.Sample();
            if (TurboSound_Enable) mono += AY2.Sample();
            int left = mono, right = mono;
            if (SAA_Enable) SAA.Sample(ref left, ref right);
            if (Covox_Enable)
            {
                left += (CovoxL - 0x8000) >> 2;
                right += (CovoxR - 0x8000) >> 2;
            }
            if (sDMA.Enable)
            {
                left += (sDMA_L - 0x8000) >> 2;
                right += (sDMA_R - 0x8000) >> 2;
            }
            if (MB03.Enable || ULA.SelectedModel == ULA.ModelElement)
            {
                Sid.BufferSamples(80);
                // A call that reaches none of the SID's own sample points leaves zeros: the last
                // sample stays.
                if (Sid.RAWsampleL != 0 || Sid.RAWsampleR != 0)
                {
                    SidL = (int)(Sid.RAWsampleL * 8000);
                    SidR = (int)(Sid.RAWsampleR * 8000);
                }
                left += SidL;
                right += SidR;
            }
            Samples[SamplePos++] = (short)Math.Max(-32768, Math.Min(32767, left));
            Samples[SamplePos++] = (short)Math.Max(-32768, Math.Min(32767, right));
            if (SamplePos < Samples.Length) return;
            SamplePos = 0;
            // Past four pending buffers (160 ms) the output is behind: the buffer is dropped.
            if (Output != null && Output.PendingBufferCount < 4)
            {
                byte[] buffer = new byte[Samples.Length * 2];
                Buffer.BlockCopy(Samples, 0, buffer, 0, buffer.Length);
                Output.SubmitBuffer(buffer);
            }
        }

        static AY_Chip SelectedAY()
        {
            return TurboSound_Enable && TurboSound_chip_sel == 1 ? AY2 : AY1;
        }

        /// <summary>Port 0xFD selects a register (0xFFFD), 0xBF writes it (0xBFFD).</summary>
        public static void AY_WritePort(int port, byte value)
        {
            AY_Chip ay = SelectedAY();
            if (port == 0xFD) ay.AY_SelectedReg = value & 0x0F;
            else ay.AY_WriteToRegister(ay.AY_SelectedReg, value);
        }

        public static int AY_ReadPort()
        {
            AY_Chip ay = SelectedAY();
            return ay.ReadReg(ay.AY_SelectedReg);
        }

        public static void Reset()
        {
            All_ShutUp();
            TurboSound_chip_sel = 0;
        }

        public static void All_ShutUp()
        {
            AY1.Clear();
            AY2.Clear();
            SAA.Clear();
            Sid.ShutUp();
            ULA.OutputBeeperAudio = 0;
            CovoxL = CovoxR = sDMA_L = sDMA_R = 0x8000;
            SidL = SidR = 0;
        }
    }
}
