/*
 * Plain data record of converted image bytes, mode, flags, file and date.
 */
using System;

namespace LordeNo
{
  internal class ImageConvertor_def
  {
    public byte[] Data;
    public int Mode;
    public bool DarkerFirst = true;
    public bool CompressData;
    public string File = "";
    public DateTime Date;
  }
}
