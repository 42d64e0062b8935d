/*
 * Drives the sound chips through the same ULA ports the emulated CPU uses, generates output with
 * Audio.Tact80 and measures the left channel. The tests cover AY tone and envelope, the SAA tone,
 * the beeper and tape bits of port FE, AY read-back on the TurboSound's second chip, and a SID
 * envelope on its own register array. Audio state is static, so each test calls Audio.Reset and
 * turns its options back off.
 */
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    public class SoundTests
    {
        /// <summary>Runs n output samples (80 tacts each at 43750 Hz) and returns their left channel.</summary>
        static int[] Run(int n)
        {
            // Samples holds left and right interleaved, so index i * 2 is the left half of sample
            // i.
            Audio.SamplePos = 0;
            for (int i = 0; i < n; i++) Audio.Tact80();
            return Enumerable.Range(0, n).Select(i => (int)Audio.Samples[i * 2]).ToArray();
        }

        static void AY(int reg, int value)
        {
            // On port FD, high byte FF selects an AY register and high byte BF writes it; these
            // are the FFFD and BFFD ports.
            ULA.WritePort(0xFD, (byte)reg, 0xFF);
            ULA.WritePort(0xFD, (byte)value, 0xBF);
        }

        /// <summary>Counts the samples where the wave rises through half its peak.</summary>
        static int RisingEdges(int[] s)
        {
            int half = s.Max() / 2;
            return Enumerable.Range(1, s.Length - 1).Count(i => s[i - 1] < half && s[i] >= half);
        }

        [Fact]
        public void AyToneThroughPortsIsASquareWaveOfItsPeriodAndVolume()
        {
            Audio.Reset();
            AY(0, 125);
            AY(1, 0);
            // Mixer bits are cleared to enable a source: 0x3E turns on tone A only and leaves all
            // noise off.
            AY(7, 0x3E);
            AY(8, 15);
            // 1.75 MHz / (16 * 125) = 875 Hz: 20 periods in 1000 samples.
            int[] s = Run(1000);
            Assert.Equal(20, RisingEdges(s));
            Assert.Equal(2600, s.Max());
            Assert.Equal(0, s.Min());
            // Two volume steps down is half the amplitude.
            AY(8, 13);
            Assert.Equal(1300, Run(100).Max());
        }

        [Theory]
        [InlineData(8, 160)]
        [InlineData(14, 320)]
        public void EnvelopeShapesRepeat(int shape, int period)
        {
            Audio.Reset();
            AY(7, 0x3F);
            AY(8, 0x10);
            AY(11, 25);
            AY(13, shape);
            // A ramp of 16 steps takes 256 * 25 clocks = 160 samples; shape 14 goes up and down.
            int[] s = Run(3 * period);
            // The first period is skipped so that only the repeating part is compared: the second
            // period must equal the third.
            Assert.Equal(s.Skip(period).Take(period), s.Skip(2 * period));
            Assert.Equal(2600, s.Skip(2 * period).Max());
            Assert.Equal(0, s.Skip(2 * period).Min());
        }

        [Fact]
        public void SaaToneFrequencyComesFromOctaveAndFrequency()
        {
            Audio.Reset();
            Audio.SAA_Enable = true;
            byte[][] writes = { new byte[] { 0x00, 0x0F }, new byte[] { 0x08, 11 }, new byte[] { 0x10, 4 }, new byte[] { 0x14, 1 }, new byte[] { 0x1C, 1 } };
            foreach (byte[] w in writes)
            {
                // On port FF, high byte 1 selects an SAA register and high byte 0 writes it.
                ULA.WritePort(0xFF, w[0], 1);
                ULA.WritePort(0xFF, w[1], 0);
            }
            // 15625 * 2^4 / (511 - 11) = 500 Hz: 20 periods in 1750 samples, left channel only.
            int[] s = Run(1750);
            Audio.SAA_Enable = false;
            Assert.Equal(20, RisingEdges(s));
            Assert.Equal(15 * 70, s.Max());
            Assert.Equal(0, Enumerable.Range(0, 1750).Max(i => Audio.Samples[i * 2 + 1]));
        }

        [Theory]
        [InlineData(0x10, false, 6400)]
        [InlineData(0x08, true, 3200)]
        [InlineData(0x08, false, 0)]
        public void BeeperAndTapeBitsOfPortFEReachTheOutput(int bits, bool tapeSound, int level)
        {
            Audio.Reset();
            Audio.TapeSoundEnable = tapeSound;
            ULA.WritePort(0xFE, (byte)bits, 0xFF);
            // Each Run(1) starts again at SamplePos 0, so the level is read with the bit set and
            // then cleared; the difference is 6400 for bit 4, and 3200 for bit 3 only when tape
            // sound is on.
            int high = Run(1)[0];
            ULA.WritePort(0xFE, 0, 0xFF);
            Audio.TapeSoundEnable = false;
            Assert.Equal(level, high - Run(1)[0]);
        }

        [Fact]
        public void AyRegistersReadBackMaskedOnTheSelectedTurboSoundChip()
        {
            Audio.Reset();
            Audio.TurboSound_Enable = true;
            // Read-back keeps only the bits each register has: 4 for coarse tone and envelope
            // shape, and 5 for noise and the volumes.
            byte[] masks = { 0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0xFF, 0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F, 0xFF, 0xFF };
            // Writing FE to the select port picks the second chip, so all later writes land there
            // and AY1 still reads 0.
            ULA.WritePort(0xFD, 0xFE, 0xFF);
            for (int r = 0; r < 16; r++) AY(r, 0xFF);
            for (int r = 0; r < 16; r++)
            {
                ULA.WritePort(0xFD, (byte)r, 0xFF);
                Assert.Equal(masks[r], ULA.ReadPort(0xFD, 0xFF));
                Assert.Equal(0, Audio.AY1.ReadReg(r));
            }
            Audio.TurboSound_Enable = false;
        }

        [Fact]
        public void SidGateSetAgainAtFullVolumeKeepsTheLevel()
        {
            // Voice 0: gate on, fastest attack and decay, sustain 15, slowest release.
            byte[] registers = new byte[29];
            SID sid = new SID(registers);
            registers[4] = 0x01;
            registers[6] = 0xFF;
            registers[24] = 15;
            for (int i = 0; i < 200; i++) sid.BufferSamples(80);
            Assert.Equal(255, sid.Channels[0].volumeLevel);
            registers[4] = 0x00;   // released, and set again before the first release step
            sid.BufferSamples(80);
            registers[4] = 0x01;
            int lowest = 255;
            for (int i = 0; i < 2000; i++)
            {
                sid.BufferSamples(80);
                lowest = System.Math.Min(lowest, sid.Channels[0].volumeLevel);
            }
            Assert.Equal(255, lowest);
        }
    }
}
