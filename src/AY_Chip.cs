using System;

namespace LordeNo
{
    /// <summary>
    /// AY-3-8912 clocked at half the CPU clock (1.75 MHz on 48K, 1.7734 MHz on 128K machines):
    /// three tone channels, noise, envelope and mixer (register 7, bit set = off).
    /// </summary>
    public class AY_Chip
    {
        public int AY_SelectedReg;
        byte[] R = new byte[16];
        // Bits a register keeps; unused ones read back as 0.
        static readonly byte[] Mask = { 0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0xFF, 0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF };
        // Output of a channel at volume 0-15: 3 dB a step, 2600 at 15.
        public static readonly int[] Volume = new int[16];
        int[] ToneCount = new int[3];
        int ToneOut, NoiseCount, Noise = 1, EnvCount, EnvStep, EnvInvert;
        bool EnvHold, HalfClock;

        static AY_Chip()
        {
            for (int i = 1; i < 16; i++) Volume[i] = (int)(2600 * Math.Pow(2, (i - 15) / 2.0));
        }

        public int ReadReg(int reg)
        {
            return R[reg & 15];
        }

        public void AY_WriteToRegister(int reg, byte value)
        {
            reg &= 15;
            R[reg] = (byte)(value & Mask[reg]);
            if (reg == 13)
            {
                // A shape write restarts the envelope: attack (bit 2) counts up, else down.
                EnvCount = EnvStep = 0;
                EnvHold = false;
                EnvInvert = (value & 4) != 0 ? 0 : 15;
            }
        }

        public void Clear()
        {
            for (int i = 0; i < 16; i++) AY_WriteToRegister(i, 0);
            AY_SelectedReg = 0;
            // The generators start again from the same state.
            ToneCount = new int[3];
            ToneOut = NoiseCount = 0;
            Noise = 1;
            HalfClock = false;
        }

        /// <summary>17-bit noise shift register, also used by the SAA1099.</summary>
        public static int Lfsr(int n)
        {
            return (n >> 1) | (((n ^ (n >> 3)) & 1) << 16);
        }

        /// <summary>Runs 40 chip clocks (80 CPU tacts) and returns the mean output of the three channels.</summary>
        public int Sample()
        {
            int sum = 0;
            for (int step = 0; step < 5; step++)
            {
                // Tone counters run at clock / 8, so a tone's frequency is clock / (16 * period).
                for (int c = 0; c < 3; c++)
                {
                    if (++ToneCount[c] >= Math.Max(1, R[c * 2] | R[c * 2 + 1] << 8))
                    {
                        ToneCount[c] = 0;
                        ToneOut ^= 1 << c;
                    }
                }
                // Noise and envelope run at clock / 16; an envelope ramp takes 16 steps.
                if (HalfClock = !HalfClock)
                {
                    if (++NoiseCount >= Math.Max(1, (int)R[6]))
                    {
                        NoiseCount = 0;
                        Noise = Lfsr(Noise);
                    }
                    if (++EnvCount >= Math.Max(1, R[11] | R[12] << 8))
                    {
                        EnvCount = 0;
                        EnvTick();
                    }
                }
                int on = (ToneOut | R[7]) & ((Noise & 1) * 7 | R[7] >> 3);
                for (int c = 0; c < 3; c++)
                {
                    if ((on >> c & 1) != 0) sum += Volume[(R[8 + c] & 0x10) != 0 ? EnvStep ^ EnvInvert : R[8 + c]];
                }
            }
            return sum / 5;
        }

        /// <summary>Shape bits: 3 continue, 2 attack, 1 alternate, 0 hold.</summary>
        void EnvTick()
        {
            if (EnvHold || ++EnvStep < 16) return;
            int shape = R[13];
            if ((shape & 8) == 0)
            {
                // Shapes 0-7 end at 0.
                EnvHold = true;
                EnvStep = EnvInvert = 15;
            }
            else if ((shape & 1) != 0)
            {
                EnvHold = true;
                EnvStep = 15;
                if ((shape & 2) != 0) EnvInvert ^= 15;
            }
            else
            {
                EnvStep = 0;
                if ((shape & 2) != 0) EnvInvert ^= 15;
            }
        }
    }
}
