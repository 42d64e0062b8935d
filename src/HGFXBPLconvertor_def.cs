/*
 * Plain data record of converter settings and output: data bytes, date, bitplane count (default
 * 8), mask and compression flags, sprite size and palette.
 */
using System;
using System.Drawing;

namespace LordeNo
{
  internal class HGFXBPLconvertor_def
  {
    public byte[] Data;
    public DateTime Date;
    public int BPL = 8;
    public bool Mask;
    public bool ReverseBPL;
    public bool hFill256;
    public string File = "";
    public int SpriteW = -1;
    public int SpriteH = -1;
    public int Transparency = -1;
    public Color[] Palette;
    public bool CompressAll;
    public bool CompressBpl;
  }
}
