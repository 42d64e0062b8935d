/*
 * Emulates three SID-style voices and a filter, turning register bytes into one averaged stereo
 * sample per call. The constructor keeps the caller's register array and links the voices in a
 * sync ring. BufferSamples scales CPU cycles to voice cycles, reads the registers, clocks the
 * voices in steps ending on sample boundaries, and mixes, filters and averages each sample. Filter
 * state and the cycle remainder persist between calls.
 */
using System;
using System.Collections.Generic;

public class SID
{
  private const float Hz_PAL = 985248f;
  private const float Hz_NTSC = 1022730f;
  public float RAWsampleL;
  public float RAWsampleR;
  public List<float> samples = new List<float>();
  public List<float> newSamples = new List<float>();
  public object samplesLock = new object();
  public List<SIDChannel> Channels = new List<SIDChannel>();
  /// <summary>
  /// Holds the caller's array itself, not a copy, so writes made elsewhere are read on the next
  /// call; at least 25 bytes are needed, because index 24 is read.
  /// </summary>
  private byte[] _SID_Port;
  private float _cyclesPerSample;
  private float _cycleAccumulator;
  private float _prevBandPass;
  private float _prevLowPass;
  private readonly float _extLowpassAlpha;
  private readonly float _extHighpassAlpha;
  private float _extLowpassL;
  private float _extLowpassR;
  private float _extDcL;
  private float _extDcR;
  public float multiplier = 0.2752439f;

  public SID(byte[] SID_ports)
  {
    this._SID_Port = SID_ports;
    this._extLowpassAlpha = 0.6939625f;
    this._extHighpassAlpha = 0.00041211623f;
    for (int index = 0; index < 3; ++index)
      this.Channels.Add(new SIDChannel());
    // Sync ring: each voice targets the next one (0 to 1, 1 to 2, 2 to 0) and names the previous
    // one as its source.
    this.Channels[0].syncTarget = this.Channels[1];
    this.Channels[1].syncTarget = this.Channels[2];
    this.Channels[2].syncTarget = this.Channels[0];
    this.Channels[0].syncSource = this.Channels[2];
    this.Channels[1].syncSource = this.Channels[0];
    this.Channels[2].syncSource = this.Channels[1];
    this._cyclesPerSample = 22.285715f;
  }

  public void BufferSamples(int cpuCycles)
  {
    // Returns before RAWsampleL and RAWsampleR are reset, so the previous sample stays.
    if (cpuCycles == 0)
      return;
    int sampleCount = 0;
    this.RAWsampleL = 0.0f;
    this.RAWsampleR = 0.0f;
    // Truncated, e.g. 100 CPU cycles times 0.2752439 gives 27 voice cycles.
    int cyclesLeft = (int) ((double) this.multiplier * (double) cpuCycles);
    for (int index = 0; index < 3; ++index)
    {
      // Each voice has seven registers, starting at 0, 7 and 14: frequency and pulse as low/high
      // byte pairs, then waveform, ad and sr.
      int baseReg = index * 7;
      this.Channels[index].frequency = (ushort) (this._SID_Port[baseReg] | this._SID_Port[baseReg + 1] << 8);
      this.Channels[index].pulse = (ushort) (this._SID_Port[baseReg + 2] | this._SID_Port[baseReg + 3] << 8);
      this.Channels[index].waveform = this._SID_Port[baseReg + 4];
      this.Channels[index].ad = this._SID_Port[baseReg + 5];
      this.Channels[index].sr = this._SID_Port[baseReg + 6];
    }
    // Register 24: the low nibble is volume (15 gives about 0.67), bits 4 to 6 select filter
    // modes, and bit 7 mutes voice 3 only when it is not filtered.
    float volume = (float) (this._SID_Port[24] & 15) / 22.5f;
    byte filterMode = (byte) (this._SID_Port[24] & 112);
    bool voice3Off = (this._SID_Port[24] & 128) != 0;
    byte filterRouting = this._SID_Port[23];
    // The sine curve maps register 22 from 0.05 at 0 to 0.9 at 255; the power of 1.3 then gives
    // about 0.02 to 0.87.
    float cutoffBase = 0.05f + 0.85f * ((float) Math.Sin((this._SID_Port[22] / 255f - 0.5f) * Math.PI) * 0.5f + 0.5f);
    float cutoff = (float) Math.Pow(cutoffBase, 1.29999995231628);
    // Uses the high nibble of register 23: above 63 gives 7 over 4 to 15, e.g. 0xF0 gives about
    // 0.47; otherwise 1.75.
    float resonance = this._SID_Port[23] > 63 ? 7f / (this._SID_Port[23] >> 4) : 7f / 4f;
    while (cyclesLeft > 0)
    {
      // Rounding up ends each step at or just past the next sample boundary, so each pass yields
      // at most one sample.
      int step = Math.Min(cyclesLeft, (int) Math.Ceiling(this._cyclesPerSample - this._cycleAccumulator));
      for (int index = 0; index < 3; ++index)
        this.Channels[index].Clock(step);
      for (int index = 0; index < 3; ++index)
      {
        if (this.Channels[index].doSync && (this.Channels[index].syncTarget.waveform & 2) != 0)
          this.Channels[index].syncTarget.ResetAccumulator();
      }
      this._cycleAccumulator += step;
      if (this._cycleAccumulator >= this._cyclesPerSample)
      {
        this._cycleAccumulator -= this._cyclesPerSample;
        float left = 0.0f;
        float right = 0.0f;
        float filterInput = 0.0f;
        // Bits 0 to 2 of register 23 route voices into the filter; unrouted voice 0 leans left,
        // voice 1 sits centre, voice 2 leans right, with 0.45 on the far side.
        if ((filterRouting & 1) == 0)
        {
          left += this.Channels[0].GetOutput();
          right += this.Channels[0].GetOutput() * 0.45f;
        }
        else
          filterInput += this.Channels[0].GetOutput();
        if ((filterRouting & 2) == 0)
        {
          left += this.Channels[1].GetOutput();
          right += this.Channels[1].GetOutput();
        }
        else
          filterInput += this.Channels[1].GetOutput();
        if ((filterRouting & 4) == 0)
        {
          if (!voice3Off)
          {
            right += this.Channels[2].GetOutput();
            left += this.Channels[2].GetOutput() * 0.45f;
          }
        }
        else
          filterInput += this.Channels[2].GetOutput();
        // Two-integrator filter step driven by the previous sample's state; tanh keeps each
        // integrator bounded.
        float highPass = filterInput + this._prevBandPass * resonance + this._prevLowPass;
        if ((filterMode & 64) != 0)
        {
          left -= highPass;
          right -= highPass * 0.45f;
        }
        float bandPass = (float) Math.Tanh(this._prevBandPass - highPass * cutoff);
        this._prevBandPass = bandPass;
        if ((filterMode & 32) != 0)
        {
          left -= bandPass;
          right -= bandPass;
        }
        float lowPass = (float) Math.Tanh(this._prevLowPass + bandPass * cutoff);
        this._prevLowPass = lowPass;
        if ((filterMode & 16) != 0)
        {
          right += lowPass;
          left += lowPass * 0.45f;
        }
        // Volume, tanh soft clipping, a one-pole low-pass, then subtracting a slowly tracking
        // average to remove DC offset.
        float scaledLeft = left * volume;
        float scaledRight = right * volume;
        float shapedLeft = (float) Math.Tanh(scaledLeft);
        float shapedRight = (float) Math.Tanh(scaledRight);
        this._extLowpassL += this._extLowpassAlpha * (shapedLeft - this._extLowpassL);
        this._extLowpassR += this._extLowpassAlpha * (shapedRight - this._extLowpassR);
        this._extDcL += this._extHighpassAlpha * (this._extLowpassL - this._extDcL);
        this._extDcR += this._extHighpassAlpha * (this._extLowpassR - this._extDcR);
        float outLeft = this._extLowpassL - this._extDcL;
        float outRight = this._extLowpassR - this._extDcR;
        this.RAWsampleL += outLeft;
        this.RAWsampleR += outRight;
        ++sampleCount;
      }
      cyclesLeft -= step;
    }
    // Mean of the samples made in this call; with none, both stay zero.
    if (sampleCount > 0)
    {
      this.RAWsampleL /= sampleCount;
      this.RAWsampleR /= sampleCount;
    }
  }

  /// <summary>
  /// Clearing register 24 zeroes the volume and filter modes read by the next BufferSamples call.
  /// </summary>
  public void ShutUp()
  {
    this._SID_Port[24] = 0;
    this.Channels[0].volumeLevel = 0;
    this.Channels[1].volumeLevel = 0;
    this.Channels[2].volumeLevel = 0;
  }
}
