/*
 * Models one voice of a sound generator. Clock advances an envelope and a 24-bit phase accumulator
 * by a number of cycles, and GetOutput turns the accumulator, noise register and envelope level
 * into a float sample. Both read the waveform byte: its low bits start or release the envelope,
 * hold the accumulator at zero and choose exact stepping, and its high nibble picks the wave
 * shape. Clock reads syncTarget whenever it advances the accumulator, and Triangle reads
 * syncSource when waveform bit 2 is set.
 */
using System;

public class SIDChannel
{
    /// <summary>
    /// Clock steps cycle by cycle up to each rising edge of bit 23 when this voice's waveform has
    /// bit 1 set.
    /// </summary>
    public SIDChannel syncTarget;
    /// <summary>
    /// Triangle XORs this voice's accumulator into its own when its own waveform bit 2 is set.
    /// </summary>
    public SIDChannel syncSource;
    public enum ADSRState { Attack, Decay, Release };
    public ADSRState state = ADSRState.Release;
    public ushort frequency;
    public byte ad;
    public byte sr;
    public ushort pulse;
    public byte waveform;
    public bool doSync;
    /// <summary>
    /// Phase, masked to 24 bits after every addition.
    /// </summary>
    uint accumulator;
    /// <summary>
    /// 23-bit shift register, shifted in Clock each time accumulator bit 19 rises.
    /// </summary>
    uint noiseGenerator = 0x7FFFF8;
    /// <summary>
    /// Counts cycles toward the current rate, kept in 0..0x7FFF and reset to 0 at each envelope
    /// step.
    /// </summary>
    ushort adsrCounter;
    /// <summary>
    /// Counts rate periods in decay and release until the expTargetTable entry for the current
    /// level is reached; also reset on each attack step.
    /// </summary>
    byte adsrExpCounter;
    /// <summary>
    /// Envelope level 0..255; it scales GetOutput, and 0 makes it return 0.
    /// </summary>
    public byte volumeLevel;
    const float CombinedWaveAttenuation = 0.6f;
    private static float ClampF(float v, float min, float max) => v < min ? min : v > max ? max : v;

    /// <summary>
    /// Indexed by a nibble of ad or sr: the counter value that ends one rate period.
    /// </summary>
    static readonly ushort[] adsrRateTable = {
    9, 32, 63, 95, 149, 220, 267, 313, 392, 977, 1954, 3126, 3907, 11720, 19532, 31251 };
    /// <summary>
    /// Decay stops at the entry picked by the high nibble of sr.
    /// </summary>
    static readonly byte[] sustainLevels = {
    0, 17, 34, 51, 68, 85, 102, 119, 136, 153, 170, 187, 204, 221, 238, 255 };
    /// <summary>
    /// Rate periods per one-level step in decay and release, read only for levels below 93; higher
    /// levels step every period.
    /// </summary>
    static readonly byte[] expTargetTable = {
    1, 30, 30, 30, 30, 30, 16, 16, 16, 16, 16, 16, 16, 16, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 8, 4, 4,
    4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 4, 2, 2, 2, 2, 2, 2,
    2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 };


    public void Clock(int cycles)
    {
        // Setting bit 0 starts an attack only from release, so keeping it set during decay does
        // not restart the envelope; clearing it always moves to release.
        if ((waveform & 1) != 0)
        { if (state == ADSRState.Release) state = ADSRState.Attack; }
        else
            state = ADSRState.Release;

        // Envelope: attack by ad high nibble, decay by ad low nibble, release by sr low nibble.
        for (int cy = cycles; cy > 0;)
        {
            ushort aRate = state == ADSRState.Attack ? adsrRateTable[ad >> 4]
                        : state == ADSRState.Decay ? adsrRateTable[ad & 0xF]
                        : adsrRateTable[sr & 0xF];
            // Cycles until the counter lands on aRate, going through the wrap at 0x8000 if it is
            // already past it: counter 20 with rate 9 gives 32757, ending at 0x8009 & 0x7FFF = 9.
            // A counter already equal to aRate takes the full 0x8000, so delta is never zero and
            // the loop ends.
            int delta = Math.Min(cy, adsrCounter < aRate ? aRate - adsrCounter : (0x8000 + aRate) - adsrCounter);
            // Range 0x0000 - 0x7FFF
            adsrCounter += (ushort)delta;
            adsrCounter &= 0x7FFF;

            switch (state)
            {
                case ADSRState.Attack:
                    if (adsrCounter == aRate)
                    {
                        adsrCounter = 0;
                        adsrExpCounter = 0;
                        if (volumeLevel != 0xff)
                            volumeLevel++;
                        // Attack stops at 0xFF, also when it starts there, so the byte cannot wrap
                        // to zero; decay then begins.
                        if (volumeLevel == 0xff)
                            state = ADSRState.Decay;
                    }
                    break;
                case ADSRState.Decay:
                    if (adsrCounter == aRate)
                    {
                        adsrCounter = 0;
                        byte dRate = volumeLevel < 93 ? expTargetTable[volumeLevel] : (byte)1;
                        if (++adsrExpCounter >= dRate)
                        {
                            adsrExpCounter = 0;
                            // With sr high nibble 8, decay from 255 stops at 136.
                            if (volumeLevel > sustainLevels[sr >> 4]) volumeLevel--;
                        }
                    }
                    break;
                case ADSRState.Release:
                    if (adsrCounter == aRate)
                    {
                        adsrCounter = 0;
                        if (volumeLevel > 0)
                        {
                            // Release stops at 0, and the exp counter is left untouched while the
                            // level is 0.
                            byte rRate = volumeLevel < 93 ? expTargetTable[volumeLevel] : (byte)1;
                            if (++adsrExpCounter >= rRate)
                            {
                                adsrExpCounter = 0;
                                volumeLevel--;
                            }
                        }
                    }
                    break;
            }
            cy -= delta;
        }

        // Test bit hold
        if ((waveform & 8) != 0)
        { accumulator = 0; return; }
        // Leaving the accumulator still here also keeps the divisions by frequency below from
        // dividing by zero.
        if (frequency == 0) return;
        // If no sync source dependency and no noise, compute once for the whole block.
        if ((waveform & 0x80) == 0 && (syncTarget.waveform & 2) == 0)
        {
            // Example: frequency 0x1000 over 0x1000 cycles adds 0x1000000, so the mask leaves the
            // accumulator unchanged. doSync keeps its old value on this path.
            accumulator += (uint)(frequency * cycles);
            accumulator &= 0xFFFFFF;
            return;
        }
        // Noise or sync target -- cycle-by-cycle until event boundary
        for (int cy = cycles; cy > 0;)
        {
            // A step covers the rest of the block unless a watched edge comes first, so the checks
            // below see each rising edge.
            int step = cy;
            if ((waveform & 0x80) != 0)
            {
                // Distance in the low 20 bits to the next time bit 19 turns on, past the 20-bit
                // wrap if it is on now; dividing by frequency and adding 1 ends the step just past
                // the edge. Low bits 0x07FF00 at frequency 0x100 give 2 cycles, reaching 0x080100.
                if ((accumulator & 0x0FFFFF) < 0x080000)
                    step = Math.Min(step, (int)((0x080000 - (accumulator & 0x0FFFFF)) / frequency) + 1);
                else
                    step = Math.Min(step, (int)((0x180000 - (accumulator & 0x0FFFFF)) / frequency) + 1);
            }

            if ((syncTarget.waveform & 2) != 0)
            {
                // The same for bit 23 over all 24 bits.
                if (accumulator < 0x800000)
                    step = Math.Min(step, (int)((0x800000 - accumulator) / frequency) + 1);
                else
                    step = Math.Min(step, (int)((0x1800000 - accumulator) / frequency) + 1);
            }

            uint previousAccumulator = accumulator;
            accumulator += (uint)(frequency * step);
            accumulator &= 0xFFFFFF;
            if ((waveform & 0x80) != 0 && ((previousAccumulator & 0x080000) == 0) && ((accumulator & 0x080000) != 0))
            {
                uint ng = noiseGenerator;
                // Feedback is bit 22 XOR bit 17 moved up to bit 22; it becomes bit 0 after the
                // shift.
                uint bf = (ng & 0x400000) ^ ((ng & 0x20000) << 5);
                ng <<= 1;
                if (bf > 0) ng |= 0x01;
                noiseGenerator = ng & 0x7FFFFF;
            }

            // Overwritten each step, so after Clock it tells only whether bit 23 rose in the last
            // step.
            doSync = ((previousAccumulator & 0x800000) == 0) && ((accumulator & 0x800000) != 0);
            cy -= step;
        }
    }


    /// <summary>
    /// Changes only the phase; the envelope and noise register keep their state.
    /// </summary>
    public void ResetAccumulator()
    {
        accumulator = 0;
    }


    /// <summary>
    /// Gives roughly -0.5 to 0.5.
    /// </summary>
    public float GetOutput()
    {
        // Simplified waveform output model (16-bit).
        if (volumeLevel == 0) return 0f;

        // Any nibble not listed, including noise mixed with another wave, falls to raw 0, the
        // lowest sample rather than silence.
        int w = waveform & 0xF0;
        uint raw = 0;

        switch (w)
        {
            case 0x10:
                raw = Triangle();
                break;

            case 0x20:
                raw = Sawtooth();
                break;

            case 0x40:
                raw = Pulse();
                break;

            case 0x50:
                {
                    uint t = Triangle();
                    uint p = Pulse();
                    // Bits survive only where pulse is high and the wave bit and both neighbours
                    // are set; the left shift can reach bit 16, hence the clamp.
                    raw = (p & t & (t >> 1) & (t << 1)) << 1;
                    if (raw > 0xFFFF) raw = 0xFFFF;
                    // Pulls the value toward 32768 by 0.6; raw 0 becomes 32768 - 19660.8,
                    // truncated to 13107.
                    raw = (uint)ClampF(32768f + (int)(raw - 32768) * CombinedWaveAttenuation, 0f, 65535f);
                    break;
                }

            case 0x60:
                {
                    uint s = Sawtooth();
                    uint p = Pulse();
                    raw = (p & s & (s >> 1) & (s << 1)) << 1;
                    if (raw > 0xFFFF) raw = 0xFFFF;
                    raw = (uint)ClampF(32768f + (int)(raw - 32768) * CombinedWaveAttenuation, 0f, 65535f);
                    break;
                }

            case 0x70:
                {
                    uint tri = Triangle() & Sawtooth();
                    uint pul = Pulse();
                    raw = (pul & tri & (tri >> 1) & (tri << 1)) << 1;
                    if (raw > 0xFFFF) raw = 0xFFFF;
                    raw = (uint)ClampF(32768f + (int)(raw - 32768) * CombinedWaveAttenuation, 0f, 65535f);
                    break;
                }

            case 0x80:
                raw = Noise();
                break;

            default:
                raw = 0;
                break;
        }

        // Example: raw 0xFFFF at volume 255 gives 32767*255/16777216, about 0.498.
        return (int)(raw - 32768) * volumeLevel / (256f * 65536f);
    }


    uint Triangle()
    {
        var ramp = accumulator ^ ((waveform & 4) != 0 ? syncSource.accumulator : 0);
        // Bit 23 of ramp decides whether the accumulator is inverted, folding it into a rise and
        // fall. Without sync, 0x400000 gives 0x8000 and 0xC00000 gives 0x7FFF.
        return (ramp >= 0x800000 ? accumulator ^ 0xFFFFFF : accumulator) >> 7 & 0xffff;
    }


    uint Sawtooth()
    {
        // The top 16 of the 24 bits.
        return accumulator >> 8;
    }


    uint Pulse()
    {
        // Compares the top 12 bits with the low 12 of pulse: 0x800 is high for the upper half of
        // each cycle, 0 always high.
        return (accumulator >> 12) >= (pulse & 0xFFF) ? 0xffffu : 0u;
    }


    uint Noise()
    {
        // Gathers register bits 20, 18, 14, 11, 9, 5, 2 and 0 into bits 15 down to 8; the low byte
        // is always 0.
        return
          ((noiseGenerator & 0x100000) >> 5) + ((noiseGenerator & 0x040000) >> 4) +
          ((noiseGenerator & 0x004000) >> 1) + ((noiseGenerator & 0x000800) << 1) +
          ((noiseGenerator & 0x000200) << 2) + ((noiseGenerator & 0x000020) << 5) +
          ((noiseGenerator & 0x000004) << 7) + ((noiseGenerator & 0x000001) << 8);
    }
}
