using System;

namespace LordeNo
{
    /// <summary>
    /// Eight-voice sample player. WriteMem sets the channel registers, and each Tact80 call mixes
    /// all voices into one stereo output sample.
    /// </summary>
    public class sDMA
    {
        /// <summary>
        /// The entries are null until Reset fills them, so Reset must run before Tact80 or
        /// WriteMem.
        /// </summary>
        static public ChanData_def[] ChanDMA = new ChanData_def[8];        // Mě ní se 60x za sekundu
        static public bool[] ChanMute = new bool[8]; // initialised false at startup
        static public float[] ChanPeakL = new float[8]; // peak sample per voice, LEFT channel (for GUI meter)
        static public float[] ChanPeakR = new float[8]; // peak sample per voice, RIGHT channel (for GUI meter)
        static public bool Enable = false;
        const int ProtectedRamOffset = 0;

        static public bool Quit = false;
        public const long XTAL_Hz = 114687500;
        const long TickRate = 44100;   // Hz

        static public int REG_Adr = 0;
        private static int RealPos = 0;
        private static int Pos = 0;
        private static int TactsNavic = 0;

        /// <summary>
        /// Restores only the AGC-off gain, which Tact80 can only lower; VolumeCalibration is
        /// restored by Reset.
        /// </summary>
        public static void ColdReset()
        {
            AGC_OffGainCur = 0.0019301470588235295;
        }

        private static float smpL, smpR;
        private static bool SRefresh = false;

        // Automatic gain control. When enabled, the DAC scale settles at the
        // level that keeps the sound peak just under the value that clips,
        // so quieter sound gets proportionally more precision while loud
        // sound stays just under.

        public static bool AGC_Enable = true;             // set true to use the AGC Sample Control scaling
        private static double AGC_OffGainCur = 0.0019301470588235295;    // static gain level when AGC disabled (adaptive, falls back to AGC_OffGain)

        public static double VolumeCalibration = 0.061764705882352944;        // current DAC scale; ramps up to the target the AGC peak allows, lets loud stuff fall back

        // AGC threshold.
        const float AGC_TargetPeak = 126f;

        const float AGC_MaxGain = 0.0038602941f;

        // Old fixed DAC scale, kept as the AGC-disabled fallback.
        const float AGC_OffGain = 0.0019301471f;

        const float AGC_PeakMaxGain = 0.061764706f;

        /// <summary>
        /// Release factor applied once per tick. Recovering from half scale back to full takes
        /// about 437,500 calls.
        /// </summary>
        const double AGC_PeakRelease = 1.0000015843;

        /// <summary>
        /// Returns the extra tacts spent on sample reads in this call, 4 per read, or 0 while
        /// disabled or while the CPU is paused.
        /// </summary>
        public static int Tact80()
        {
            if (!Enable || Z80.CPU_is_paused) return 0;

            TactsNavic = 0;
            SRefresh = false;
            smpL = 0;
            smpR = 0;
            for (int i = 0; i < ChanDMA.Length; i++)
            {
                // Chan Data Calc
                CalcChan(i);

                // Per-voice peak sample (independent of channel mute)
                float absL = Math.Abs(ChanDMA[i].SampleLastValL);
                float absR = Math.Abs(ChanDMA[i].SampleLastValR);
                // This method only raises the peak values and never lowers them.
                if (absL > ChanPeakL[i]) ChanPeakL[i] = absL;
                if (absR > ChanPeakR[i]) ChanPeakR[i] = absR;

                // Skip muted voices.
                if (ChanMute[i]) continue;

                // Each voice value is truncated toward zero before mixing. Mute drops a voice from
                // the mix but not from the peak meters.
                smpL += (int)ChanDMA[i].SampleLastValL;
                smpR += (int)ChanDMA[i].SampleLastValR;
            }

            // Ramp the DAC scale down to the target peak level at once when the
            // mix would otherwise clip, and back up towards the full scale a
            // little per tact while things stay quiet. How the scale settles then
            // depends on AGC_Enable. Taking the larger of the two
            // channel peaks keeps the gain low enough for the loudest channel.
            double effVol;
            // Example: a peak of 4000 at scale 0.0618 gives about 247, which is over 126, so the
            // scale drops to 126/4000 = 0.0315.
            float peakVol = Math.Max(Math.Abs(smpL), Math.Abs(smpR));
            if (AGC_Enable)
            {
                if (peakVol * VolumeCalibration > AGC_TargetPeak)
                    VolumeCalibration = AGC_TargetPeak / peakVol;     // drop to the level that keeps the peak just under the clip value

                else if (VolumeCalibration < 0.061764705882352944)
                {
                    VolumeCalibration *= AGC_PeakRelease;
                    if (VolumeCalibration > 0.061764705882352944)
                        VolumeCalibration = 0.061764705882352944;              // back up to the full-out level while quiet
                }

                effVol = VolumeCalibration;
            }
            else
            {
                // With AGC off the gain can only fall; ColdReset brings it back.
                if (peakVol * AGC_OffGainCur > AGC_TargetPeak)
                    AGC_OffGainCur = AGC_TargetPeak / peakVol;
                effVol = AGC_OffGainCur;
            }

            float outL = (float)(smpL * effVol);
            float outR = (float)(smpR * effVol);
            // Clamped to the signed 8-bit range so the conversion below stays in range.
            if (outL > 127) outL = 127; else if (outL < -128) outL = -128;
            if (outR > 127) outR = 127; else if (outR < -128) outR = -128;

            // Shifts the value to unsigned and into the high byte: -128 gives 0, 0 gives 32768 and
            // 127 gives 65280.
            Audio.sDMA_L = ((int)(outL + 128) << 8);
            Audio.sDMA_R = ((int)(outR + 128) << 8);

            // Port 0x4a mirrors bits 8 to 15 of voice 0's current address.
            ULA.gZXI_Ports[0x4a] = (byte)((ChanDMA[0].SampleActualAdr >> 8) & 255);
            return TactsNavic;
        }

        private static int Cycles = 0;

        public static void Reset()
        {
             Enable = false;
            for (int i = 0; i < 8; i++) ChanDMA[i] = new ChanData_def();        // Reset channels
            VolumeCalibration = 0.061764705882352944;      // Default scale
        }

        // ==================================================================
        // Compute one voice's contribution (L/R) for this tick.
        // ==================================================================
        static private void CalcChan(int chan)
        {

            // A disabled voice contributes silence.
            if (!ChanDMA[chan].Enable)
            {     // Pokud je kanál vypnut vra ť 0
                ChanDMA[chan].SampleLastValL = 0;
                ChanDMA[chan].SampleLastValR = 0;
                return;
            }

            // Below 128 the voice holds its last value and its address does not advance.
            if (ChanDMA[chan].SampleFreq >= 128)    // Jeste hraaj, pokud není freq 0
            {
                Cycles += 20 * 4;

                // Načti volume
                float VChanL = ChanDMA[chan].VolumeL;
                float VChanR = ChanDMA[chan].VolumeR;

                // 705600 is 16 times TickRate, so the step without the extended flag is 16 times
                // larger. Example: SampleFreq 128 without the flag gives 90,316,800.
                long SampleAddStep = ChanDMA[chan].SampleFreq * (ChanDMA[chan].Extended24b ? TickRate : 705600);

                // Over the samplefreq
                ChanDMA[chan].SampleFreqTmp -= XTAL_Hz;

                // Drain pending restart at frame boundary
                if (ChanDMA[chan].SampleFreqTmp < 0 && ChanDMA[chan].RestartPending)
                {
                    ChanDMA[chan].RestartPending = false;
                    LatchLoopLen(ChanDMA[chan]);
                    ChanDMA[chan].SampleActualAdr = ChanDMA[chan].SampleStartAdr;
                }
                if (ChanDMA[chan].SampleFreqTmp < 0 && ChanDMA[chan].ActLen > 0)
                {
                    // Ceiling division: n is the fewest steps that bring the accumulator back to
                    // zero or above. Example: -114,687,500 with a step of 90,316,800 gives n=2,
                    // leaving 65,946,100.
                    long n = (-ChanDMA[chan].SampleFreqTmp + SampleAddStep - 1) / SampleAddStep;
                    ChanDMA[chan].SampleFreqTmp += n * SampleAddStep;
                    // When n samples fall due in one tick, the first n-1 are skipped. The skip
                    // wraps by the latched length and is doubled to bytes for two-byte frames.
                    int togo = (int)((n - 1) % ChanDMA[chan].ActLen);
                    if (togo > 0)
                    {
                        if (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit)
                            togo <<= 1;
                        ChanDMA[chan].SampleActualAdr += togo;
                    }
                    int adrStep = (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit) ? 2 : 1;
                    // The next frame would run past the end, so the voice either wraps into the
                    // loop or stops.
                    if (ChanDMA[chan].SampleActualAdr + adrStep > ChanDMA[chan].SampleEndAdr)
                    {
                        if (ChanDMA[chan].LoopEnable)
                        {
                            // The overshoot past the end is carried into the loop so the step
                            // pattern keeps its phase.
                            int extra = ChanDMA[chan].SampleActualAdr - ChanDMA[chan].SampleEndAdr;
                            if (extra < 0) extra = 0;
                            LatchLoopLen(ChanDMA[chan]);
                            // With late update on, the loop end counts from the loop address
                            // rather than from the start address.
                            if (ChanDMA[chan].LateUpdate)
                                ChanDMA[chan].SampleEndAdr = ChanDMA[chan].ActLoopAdr + ChanDMA[chan].ActLen;
                            int loopSize = ChanDMA[chan].SampleEndAdr - ChanDMA[chan].ActLoopAdr;
                            // A loop shorter than one frame restarts exactly at the loop address.
                            if (loopSize >= adrStep) extra %= loopSize; else extra = 0;
                            ChanDMA[chan].SampleActualAdr = ChanDMA[chan].ActLoopAdr + extra;
                        }
                        else
                        {
                            ChanDMA[chan].Enable = false;
                            ChanDMA[chan].SampleLastValL = 0;
                            ChanDMA[chan].SampleLastValR = 0;
                            return;
                        }
                    }
                    int ActAdr = ChanDMA[chan].SampleActualAdr;
                    // Samples come from the memory of the board that is on: MB03's SRAM (masked)
                    // or eLeMeNt's.
                    byte[] SampleRam = Element.eSRAM;
                    if (MB03.Enable)
                    {
                        SampleRam = MB03.SRAM;
                        ActAdr &= MB03.eSRAM_mask;
                    }
                    // An address whose bytes (two for stereo and 16-bit voices) are not all in
                    // sample RAM stops the voice instead of reading past the array.
                    if (ActAdr >= SampleRam.Length - (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit ? 1 : 0))
                    {
                        ChanDMA[chan].Enable = false;  // disable channel to prevent flood of reads over remaining ticks
                        ChanDMA[chan].SampleLastValL = 0;
                        ChanDMA[chan].SampleLastValR = 0;
                        return;
                    }
                    if (ChanDMA[chan].SampleStereo)
                    {
                        int Sample = SampleRam[ActAdr++];
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1)
                            Element.MemMonitorRead(ActAdr - 1, (byte)Sample, true);

                        // Flipping the top bit turns signed bytes into offset form, so subtracting
                        // 128 centres both formats on zero.
                        if (ChanDMA[chan].SignedData) Sample ^= 0x80;
                        ChanDMA[chan].SampleLastValL = (Sample - 128) * VChanL;
                        Sample = SampleRam[ActAdr];

                        if (ChanDMA[chan].SignedData) Sample ^= 0x80;
                        ChanDMA[chan].SampleLastValR = (Sample - 128) * VChanR;
                        ChanDMA[chan].SampleActualAdr += 2;
                    }
                    else if (ChanDMA[chan].s16bit)
                    {
                        // Only the second byte of each pair is played; the first is skipped.
                        ActAdr++;
                        int l16 = SampleRam[ActAdr++];
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1)
                            Element.MemMonitorRead(ActAdr - 1, (byte)l16, true);
                        if (ChanDMA[chan].SignedData) l16 ^= 0x80;
                        ChanDMA[chan].SampleLastValL = (l16 - 128) * VChanL;
                        ChanDMA[chan].SampleLastValR = (l16 - 128) * VChanR;
                        ChanDMA[chan].SampleActualAdr += 2;
                    }
                    else //Mono
                    {
                        int Sample = SampleRam[ActAdr];
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1)
                            Element.MemMonitorRead(ActAdr, (byte)Sample, true);

                        if (ChanDMA[chan].SignedData) Sample ^= 0x80;
                        ChanDMA[chan].SampleLastValL = (Sample - 128) * VChanL;
                        ChanDMA[chan].SampleLastValR = (Sample - 128) * VChanR;
                        ChanDMA[chan].SampleActualAdr++;
                    }
                } //---
            } //---
        }

        // ==================================================================
        // Latch SampleLoopAdr/Len into the "act" registers and recompute
        // SampleEndAdr from the start address and the latched length.
        // ==================================================================
        static private void LatchLoopLen(ChanData_def c)
        {
            // Loop address and length take effect only through this copy, and the end here always
            // counts from the start address.
            c.ActLoopAdr = c.SampleLoopAdr;
            c.ActLen = c.SampleLen;
            c.SampleEndAdr = c.SampleStartAdr + c.ActLen;
        }

        static private void LiveLatch(int chan)
        {
            // With late update on, loop and length writes wait until the next restart or loop
            // wrap.
            if (!ChanDMA[chan].LateUpdate) LatchLoopLen(ChanDMA[chan]);
        }

        public static void WriteMem(int ADR, int Value)
        {
            // Bits 0 to 3 pick the register and bits 4 to 6 the voice. Example: 0x25 is register 5
            // of voice 2.
            int v = (ADR >> 4) & 7;    // channel (bits 4-6)
            switch (ADR & 15)
            {
                case 0:     // CTRL_T
                    {
                        bool wasEnabled = ChanDMA[v].Enable;
                        ChanDMA[v].LastCtrl = Value;
                        ChanDMA[v].Enable = (((Value & 0x01) == 0x01) ? true : false);
                        ChanDMA[v].LateUpdate = ((Value & 0x20) == 0x00) ? false : true;
                        // With bit 1 clear, the restart waits for the next due sample. With it
                        // set, loop and length latch at once, unless late update is on for a voice
                        // that was already enabled.
                        if ((Value & 0x02) == 0)
                        {
                            ChanDMA[v].RestartPending = true;
                        }
                        else if (!ChanDMA[v].LateUpdate || !wasEnabled)
                        {
                            LatchLoopLen(ChanDMA[v]);
                        }
                        ChanDMA[v].LoopEnable = (((Value & 0x04) == 0) ? false : true);
                        ChanDMA[v].SignedData = (((Value & 0x08) == 0) ? false : true);
                        ChanDMA[v].Extended24b = (((Value & 0x10) == 0) ? false : true);
                        ChanDMA[v].SampleStereo = (((Value & 0x80) == 0) ? false : true);
                        // 16-bit mode is decoded only for voice 0; other voices keep the flag as
                        // it was.
                        if (v == 0) ChanDMA[v].s16bit = (((Value & 0x40) == 0) ? false : true);
                        break;
                    }
                case 1:     // Volume L
                    {
                        ChanDMA[v].VolumeL = Value;
                        break;
                    }
                case 2:     // Volume R
                    {
                        ChanDMA[v].VolumeR = Value;
                        break;
                    }
                case 3:     // ADR0
                    {
                        // The start address is built from three byte writes. Only the top-byte
                        // write (register 5) applies it and moves the voice there.
                        ChanDMA[v].StartPend = (ChanDMA[v].StartPend & 0xffff00) | (Value << 0);
                        break;
                    }
                case 4:     // Adr 1
                    {
                        ChanDMA[v].StartPend = (ChanDMA[v].StartPend & 0xff00ff) | (Value << 8);
                        break;
                    }
                case 5:     // Adr 2
                    {
                        ChanDMA[v].StartPend = (ChanDMA[v].StartPend & 0x00ffff) | (Value << 16);
                        ChanDMA[v].SampleStartAdr = ChanDMA[v].StartPend;
                        if (!ChanDMA[v].LateUpdate)
                            LatchLoopLen(ChanDMA[v]);
                        ChanDMA[v].SampleActualAdr = ChanDMA[v].SampleStartAdr;
                        // Recomputed even when the latch above is skipped, so the end follows the
                        // new start with the length last latched.
                        ChanDMA[v].SampleEndAdr = ChanDMA[v].SampleStartAdr + ChanDMA[v].ActLen;
                        break;
                    }
                case 6:     // Adr loop 0
                    {
                        ChanDMA[v].SampleLoopAdr = (ChanDMA[v].SampleLoopAdr & 0xffff00) | (Value << 0);
                        LiveLatch(v);
                        break;
                    }
                case 7:     // Adr loop 1
                    {
                        ChanDMA[v].SampleLoopAdr = (ChanDMA[v].SampleLoopAdr & 0xff00ff) | (Value << 8);
                        LiveLatch(v);
                        break;
                    }
                case 8:     // Adr loop 2
                    {
                        ChanDMA[v].SampleLoopAdr = (ChanDMA[v].SampleLoopAdr & 0x00ffff) | (Value << 16);
                        LiveLatch(v);
                        break;
                    }
                case 9:     // Adr Size 0
                    {
                        ChanDMA[v].SampleLen = (ChanDMA[v].SampleLen & 0xffff00) | (Value << 0);
                        LiveLatch(v);
                        break;
                    }
                case 10:     // Adr Size 1
                    {
                        ChanDMA[v].SampleLen = (ChanDMA[v].SampleLen & 0xff00ff) | (Value << 8);
                        LiveLatch(v);
                        break;
                    }
                case 11:     // Adr Size 2
                    {
                        ChanDMA[v].SampleLen = (ChanDMA[v].SampleLen & 0x00ffff) | (Value << 16);
                        LiveLatch(v);
                        break;
                    }
                case 12:     // Sample freq 0
                    {
                        // A frequency change takes effect on the next tick, with no latch.
                        ChanDMA[v].SampleFreq = (ChanDMA[v].SampleFreq & 0xffff00) | (Value << 0);
                        break;
                    }
                case 13:     // Sample freq 1
                    {
                        ChanDMA[v].SampleFreq = (ChanDMA[v].SampleFreq & 0xff00ff) | (Value << 8);
                        break;
                    }
                case 14:     // Sample freq 2
                    {
                        ChanDMA[v].SampleFreq = (ChanDMA[v].SampleFreq & 0x00ffff) | (Value << 16);
                        break;
                    }
            }
        }
    }

    //===================================================================
    // Additional Channel informations
    //===================================================================
    public class ChanData_def
    {
        public byte SampleDMA;                      // Data na aktualní pozici
        public int VolumeL;                         // Nastavení hlasitosti levého kanálu
        public int VolumeR;                         // Nastavení hlasitosti pravého kanálu
        public bool Enable;                         // Chanel zapnut
        public bool LoopEnable;                     // Zapni Loop -> Přehrávej dokola
        public bool SampleStereo;                   // Povolit režim stereo
        public bool SignedData;                     // Data jsou signed
        public bool Extended24b;
        public bool s16bit;                         // Povolit režim 16bit

        public int SampleStartAdr;                  // Výchozí adresa
        public int SampleLoopAdr;                   // Adresa smyčky
        public int SampleActualAdr;                 // Aktuální adresa přehrávače
        public int SampleLen;                       // délka
        public int SampleEndAdr;                    // Konec registru = StartAdr+Len
        public int StartPend;                       // Pending Start ADR

        public int LastCtrl;
        public bool RestartPending;
        public bool LateUpdate;
        public int ActLoopAdr;
        public int ActLen;

        public int SampleFreq;                      // Frekvence
        public long SampleFreqTmp;                  // Pomocná proměnná Ticku / hodinových taktů
        public float SampleLastValL = 0;            // Poslední hodnota pro levý kanál
        public float SampleLastValR = 0;            // Poslední hodnota pro pravý kanál
    }
}
