using System;

namespace LordeNo
{
    /// <summary>
    /// SAA1099 on an 8 MHz clock. Registers: 0x00-0x05 amplitude (low nibble left, high right),
    /// 0x08-0x0D frequency, 0x10-0x12 octaves (two channels each, low nibble first), 0x14 tone and
    /// 0x15 noise enables, 0x16 noise clocks (channels 0-2 and 3-5), 0x18/0x19 envelopes of
    /// channels 2 and 5, 0x1C bit 0 sound on, bit 1 holds the generators reset.
    /// </summary>
    public class SAA1099
    {
        public int SelectedReg;
        public byte[] SAAregistry = new byte[32];
        double[] Phase = new double[6];
        bool[] Tone = new bool[6];
        double[] NoisePhase = new double[2];
        int[] Noise = { 1, 1 };
        int[] EnvPos = new int[2];

        public void WriteSelectRegister(int value)
        {
            SelectedReg = value & 0x1F;
            // An address write clocks the envelopes set to the external clock (bit 5).
            for (int e = 0; e < 2; e++)
            {
                if ((SAAregistry[0x18 + e] & 0x20) != 0) EnvClock(e);
            }
        }

        public void WriteRegister(int value)
        {
            WriteToRegister(SelectedReg, (byte)value);
        }

        public void WriteToRegister(int reg, byte value)
        {
            SAAregistry[reg & 0x1F] = value;
            if ((reg & 0x1E) == 0x18) EnvPos[reg & 1] = 0;
        }

        public void Clear()
        {
            Array.Clear(SAAregistry, 0, 32);
            SelectedReg = EnvPos[0] = EnvPos[1] = 0;
        }

        /// <summary>Envelope modes (bits 1-3): 0 off, 1 full, 2/3 decay, 4/5 triangle, 6/7 attack; odd ones repeat.</summary>
        void EnvClock(int e)
        {
            int mode = SAAregistry[0x18 + e] >> 1 & 7;
            int len = mode >> 1 == 2 ? 32 : 16;
            if (++EnvPos[e] >= len) EnvPos[e] = (mode & 1) != 0 ? 0 : len;
        }

        int EnvLevel(int e)
        {
            int mode = SAAregistry[0x18 + e] >> 1 & 7, p = EnvPos[e];
            int level = mode == 0 || p >= (mode >> 1 == 2 ? 32 : 16) ? 0 : mode == 1 ? 15 :
                mode < 4 ? 15 - p : mode < 6 ? (p < 16 ? p : 31 - p) : p;
            // Bit 4: 3-bit resolution.
            return (SAAregistry[0x18 + e] & 0x10) != 0 ? level & 0x0E : level;
        }

        /// <summary>Runs the chip for one output sample and adds its channels to left and right.</summary>
        public void Sample(ref int left, ref int right)
        {
            byte[] R = SAAregistry;
            // Noise clocks 0-2: 31250, 15625, 7812.5 Hz; 3 takes channel 0 (3) as its clock.
            for (int n = 0; n < 2; n++)
            {
                int src = R[0x16] >> (n * 4) & 3;
                if (src == 3) continue;
                for (NoisePhase[n] += (31250 >> src) / (double)Audio.SampleRate; NoisePhase[n] >= 1; NoisePhase[n]--)
                    Noise[n] = AY_Chip.Lfsr(Noise[n]);
            }
            for (int c = 0; c < 6; c++)
            {
                int g = c / 3;
                if ((R[0x1C] & 2) != 0)
                {
                    Phase[c] = 0;
                    Tone[c] = false;
                }
                else
                {
                    // The generator toggles every 511 - frequency counts of 31250 * 2^octave Hz,
                    // giving 15625 * 2^octave / (511 - frequency) Hz.
                    int period = 511 - R[8 + c];
                    Phase[c] += (31250 << (R[0x10 + c / 2] >> (c % 2 * 4) & 7)) / (double)Audio.SampleRate;
                    while (Phase[c] >= period)
                    {
                        Phase[c] -= period;
                        // Each full period (at the falling edge) clocks the noise or envelope fed from it.
                        if (Tone[c] = !Tone[c]) continue;
                        if (c % 3 == 0 && (R[0x16] >> (g * 4) & 3) == 3) Noise[g] = AY_Chip.Lfsr(Noise[g]);
                        if (c % 3 == 1 && (R[0x18 + g] & 0x20) == 0) EnvClock(g);
                    }
                }
                bool toneOn = (R[0x14] >> c & 1) != 0, noiseOn = (R[0x15] >> c & 1) != 0;
                if ((R[0x1C] & 1) == 0 || !(toneOn || noiseOn) || (toneOn && !Tone[c]) || (noiseOn && (Noise[g] & 1) == 0)) continue;
                int ampL = R[c] & 15, ampR = R[c] >> 4;
                if (c % 3 == 2 && (R[0x18 + g] & 0x80) != 0)
                {
                    // Bit 0 inverts the envelope on the right.
                    int env = EnvLevel(g);
                    ampL = ampL * env / 16;
                    ampR = ampR * ((R[0x18 + g] & 1) != 0 ? 15 - env : env) / 16;
                }
                left += ampL * 70;
                right += ampR * 70;
            }
        }
    }
}
