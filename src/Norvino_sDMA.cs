using System;
using System.Linq;

namespace LordeNo
{
    /// <summary>
    /// Eight-channel sample player reading from Element.eSRAM; each channel has a 16-byte register
    /// window addressed by WriteMem.
    /// </summary>
    public class sDMA
    {
        private const int ProtectedRamOffset = 0;

        public static void Reset()
        {
            Enable = false;
            for (int i = 0; i < 8; i++)
            {
                ChanDMA[i] = new ChanData_def();
            }
        }

        public static ChanData_def[] ChanDMA = new ChanData_def[8];
        public static bool Enable = false;
        public static bool Quit = false;
        public static int REG_Adr = 0;

        private static int RealPos = 0;
        private static int Pos = 0;
        private static int TactsNavic = 0;

        private static Boolean SRefresh = false;

        private static float smpL;
        private static float smpR;

        public static float VolumeCalibration = 0.01f;

        private static int Cycles = 0;

        /// <summary>
        /// Advances every channel by one step of 80 tacts, mixes them, and returns the extra tacts
        /// spent on sample reads, 4 per channel that fetched.
        /// </summary>
        public static int Tact80()
        {
            if (!Enable || Z80.CPU_is_paused) return 0;

            TactsNavic = 0;
            SRefresh = false;
            smpL = 0;
            smpR = 0;
            
            int i;
            for (i = 0; i < ChanDMA.Length; i++)
            {
                CalcChan(i);
                smpL += (Int32)ChanDMA[i].SampleLastValL;
                smpR += (Int32)ChanDMA[i].SampleLastValR;
            }

            float fsmpL = smpL * VolumeCalibration;
            float fsmpR = smpR * VolumeCalibration;

            bool Changed = false;

            // Automatic gain: when the mix would leave about ±126, the calibration shrinks so the
            // peak lands exactly at the limit. It never grows back, so one loud peak keeps all
            // later output quieter.
            if (fsmpL > 126f)
            {
                VolumeCalibration = 126f / smpL;
                Changed = true;
            }
            if (fsmpL < -126f)
            {
                VolumeCalibration = -126f / smpL;
                Changed = true;
            }
            if (fsmpR >= 126f)
            {
                VolumeCalibration = 126f / smpR;
                Changed = true;
            }
            if (fsmpR < -126f)
            {
                VolumeCalibration = -126f / smpR;
                Changed = true;
            }

            if (Changed) // Volume calibration 
            {
                fsmpL = smpL * VolumeCalibration;
                fsmpR = smpR * VolumeCalibration;
            }

            // The result is shifted to an unsigned centre of 128 and scaled to 16 bits, e.g. 0
            // becomes 0x8000.
            Audio.sDMA_L = (Int32)(fsmpL + 128) << 8;
            Audio.sDMA_R = (Int32)(fsmpR + 128) << 8;
            // Port 0x4a shows bits 8-15 of channel 0's play address.
            ULA.gZXI_Ports[0x4a] = (byte)((ChanDMA[0].SampleActualAdr >> 8) & 0xff);
            return TactsNavic;
        }

        private static void CalcChan(int chan)
        {
            if (!ChanDMA[chan].Enable)
            {
                ChanDMA[chan].SampleLastValL = 0;
                ChanDMA[chan].SampleLastValR = 0;
                return;
            }

            // Frequencies below 128 keep the channel silent but still hold its last output value.
            if (ChanDMA[chan].SampleFreq < 128) return;
            Cycles += 80;
            float VolumeL = ChanDMA[chan].VolumeL;
            float VolumeR = ChanDMA[chan].VolumeR;

            // The phase counter loses 161 per call, or 2562 in extended mode; a sample is fetched
            // each time it drops below zero and is refilled by SampleFreq, so a larger SampleFreq
            // plays slower.
            int Step = ChanDMA[chan].Extended24b ? 2562 : 161;
            ChanDMA[chan].SampleFreqTmp -= Step;

            if (ChanDMA[chan].SampleFreqTmp < 0 && ChanDMA[chan].SampleLen > 0)
            {
                ChanDMA[chan].SampleFreqTmp += ChanDMA[chan].SampleFreq;
                // When one refill is not enough, the whole periods missed are skipped; the count
                // is kept below SampleLen.
                int skip = -ChanDMA[chan].SampleFreqTmp / ChanDMA[chan].SampleFreq;
                skip %= ChanDMA[chan].SampleLen;
                if (skip > 0)
                {
                    ChanDMA[chan].SampleFreqTmp += ChanDMA[chan].SampleFreq * skip;
                    // Skips count frames, which are two bytes in stereo and 16-bit mode.
                    if (ChanDMA[chan].SampleStereo || ChanDMA[chan].s16bit) skip <<= 1;
                    ChanDMA[chan].SampleActualAdr += skip;
                }
                if (ChanDMA[chan].SampleActualAdr >= ChanDMA[chan].SampleEndAdr)
                {
                    if (ChanDMA[chan].LoopEnable)
                    {
                        // On loop the end address is rebuilt from start plus length, and playback
                        // resumes at the loop address, not the start.
                        ChanDMA[chan].SampleEndAdr = ChanDMA[chan].SampleStartAdr + ChanDMA[chan].SampleLen;
                        ChanDMA[chan].SampleActualAdr = ChanDMA[chan].SampleLoopAdr;
                    }
                    else
                    {
                        ChanDMA[chan].Enable = false;
                        ChanDMA[chan].SampleLastValL = 0;
                        ChanDMA[chan].SampleLastValR = 0;
                        return;
                    }
                }

                int adr = ChanDMA[chan].SampleActualAdr;
                // Addresses past the end of sample RAM stop the channel instead of throwing.
                if (adr >= Element.eSRAM.Length)    // Port: Stop bad sound modules
                {
                    ChanDMA[chan].Enable = false;
                    ChanDMA[chan].SampleLastValL = 0;
                    ChanDMA[chan].SampleLastValR = 0;
                    return;
                }
                int Sample;
                if (ChanDMA[chan].SampleStereo)
                {
                    Sample = Element.eSRAM[adr++];
                    TactsNavic += 4;
                    if (Z80.MemMonitor == 1) Element.MemMonitorRead(adr, (Byte)Sample, true);
                    if (ChanDMA[chan].SignedData)
                    {
                        // Signed data is reinterpreted as two's complement, then shifted by 128 so
                        // both formats share the unsigned path below; for example 0xFF becomes -1
                        // and then 127.
                        if (Sample > 127) Sample = -(256 - Sample);
                        Sample += 128;
                    }
                    ChanDMA[chan].SampleLastValL = (Sample - 128) * VolumeL;

                    Sample = Element.eSRAM[adr];
                    if (ChanDMA[chan].SignedData)
                    {
                        if (Sample > 127) Sample = -(256 - Sample);
                        Sample += 128;
                    }
                    ChanDMA[chan].SampleLastValR = (Sample - 128) * VolumeR;
                    ChanDMA[chan].SampleActualAdr += 2;
                }
                else
                {
                    if (ChanDMA[chan].s16bit)
                    {
                        // Only the high byte of a little-endian 16-bit sample is played.
                        adr++;  // skip LO byte
                        Sample = Element.eSRAM[adr++];   // Only HI Byte from 16bit sample
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1) Element.MemMonitorRead(adr, (Byte)Sample, true);
                        if (ChanDMA[chan].SignedData)
                        {
                            if (Sample > 127) Sample = -(256 - Sample);
                            Sample += 128;
                        }
                        ChanDMA[chan].SampleLastValL = (Sample - 128) * VolumeL;
                        ChanDMA[chan].SampleLastValR = (Sample - 128) * VolumeR;
                        ChanDMA[chan].SampleActualAdr += 2;
                    }
                    else
                    {
                        Sample = Element.eSRAM[adr];
                        TactsNavic += 4;
                        if (Z80.MemMonitor == 1) Element.MemMonitorRead(adr, (Byte)Sample, true);
                        if (ChanDMA[chan].SignedData)
                        {
                            if (Sample > 127) Sample = -(256 - Sample);
                            Sample += 128;
                        }
                        ChanDMA[chan].SampleLastValL = (Sample - 128) * VolumeL;
                        ChanDMA[chan].SampleLastValR = (Sample - 128) * VolumeR;
                        ChanDMA[chan].SampleActualAdr += 1;
                    }
                }
            }
        }

        /// <summary>
        /// Registers are at ADR bits 4-6 for the channel and bits 0-3 for the register; for example
        /// 0x25 is channel 2, register 5, the top byte of the start address.
        /// </summary>
        public static void WriteMem(int ADR, int Value)
        {
            int cadr = (ADR >> 4) & 7;
            switch (ADR & 0xf)
            {
                case 0x00:
                    ChanDMA[cadr].Enable = (Value & 1) == 1;
                    // With bit 1 clear the play pointer restarts at the start address; with it set
                    // playback continues from where it was.
                    if ((Value & 2) == 0) // Restart - set pointer to Base value
                    {
                        ChanDMA[cadr].SampleActualAdr = ChanDMA[cadr].SampleStartAdr;
                    }
                    // The end address is latched from start and length only on this control write,
                    // so start and length must be set first.
                    ChanDMA[cadr].SampleEndAdr = ChanDMA[cadr].SampleStartAdr + ChanDMA[cadr].SampleLen;
                    ChanDMA[cadr].LoopEnable = (Value & 4) != 0;
                    ChanDMA[cadr].SignedData = (Value & 8) != 0;
                    ChanDMA[cadr].Extended24b = (Value & 0x10) != 0;
                    // 16-bit mode can be selected only on channel 0; other channels keep their
                    // previous flag.
                    if (cadr == 0) ChanDMA[cadr].s16bit = (Value & 0x40) != 0;
                    ChanDMA[cadr].SampleStereo = (Value & 0x80) != 0;
                    break;

                case 0x01:
                    ChanDMA[cadr].VolumeL = Value;
                    break;

                case 0x02:
                    ChanDMA[cadr].VolumeR = Value;
                    break;

                case 0x03:
                    // Each 24-bit address is written one byte per register, low byte first by
                    // register number, and only that byte is replaced.
                    ChanDMA[cadr].SampleStartAdr = (ChanDMA[cadr].SampleStartAdr & 0xffff00) | Value;
                    break;

                case 0x04:
                    ChanDMA[cadr].SampleStartAdr = (ChanDMA[cadr].SampleStartAdr & 0xff00ff) | (Value << 8);
                    break;

                case 0x05:
                    ChanDMA[cadr].SampleStartAdr = (ChanDMA[cadr].SampleStartAdr & 0x00ffff) | (Value << 16);
                    break;

                case 0x06:
                    ChanDMA[cadr].SampleLoopAdr = (ChanDMA[cadr].SampleLoopAdr & 0xffff00) | Value;
                    break;

                case 0x07:
                    ChanDMA[cadr].SampleLoopAdr = (ChanDMA[cadr].SampleLoopAdr & 0xff00ff) | (Value << 8);
                    break;

                case 0x08:
                    ChanDMA[cadr].SampleLoopAdr = (ChanDMA[cadr].SampleLoopAdr & 0x00ffff) | (Value << 16);
                    break;

                case 0x09:
                    ChanDMA[cadr].SampleLen = (ChanDMA[cadr].SampleLen & 0xffff00) | Value;
                    break;

                case 0x0a:
                    ChanDMA[cadr].SampleLen = (ChanDMA[cadr].SampleLen & 0xff00ff) | (Value << 8);
                    break;

                case 0x0b:
                    ChanDMA[cadr].SampleLen = (ChanDMA[cadr].SampleLen & 0x00ffff) | (Value << 16);
                    break;

                case 0x0c:
                    ChanDMA[cadr].SampleFreq = (ChanDMA[cadr].SampleFreq & 0xffff00) | Value;
                    break;

                case 0x0d:
                    ChanDMA[cadr].SampleFreq = (ChanDMA[cadr].SampleFreq & 0xff00ff) | (Value << 8);
                    break;

                case 0x0e:
                    ChanDMA[cadr].SampleFreq = (ChanDMA[cadr].SampleFreq & 0x00ffff) | (Value << 16);
                    break;
            }
        }
    }
    public class ChanData_def
    {
        public byte SampleDMA;
        public int VolumeL;
        public int VolumeR;
        public Boolean Enable;
        public Boolean LoopEnable;
        public Boolean SampleStereo;
        public Boolean SignedData;
        public Boolean Extended24b;
        public Boolean s16bit;
        public int SampleStartAdr;      // Absolute address in Sample-Ram
        public int SampleLoopAdr;       // Absolute address in Sample-Ram
        public int SampleActualAdr;     // Absolute address in Sample-Ram
        /// <summary>
        /// Kept signed because it is used in modulo and addition together with signed addresses.
        /// </summary>
        public int SampleLen;           // do not allow unsigned type!!!!
        public int SampleEndAdr;        // Absolute address SE in Sample-Ram
        public int SampleFreq;
        public int SampleFreqTmp;
        public float SampleLastValL;
        public float SampleLastValR;
    }

}
