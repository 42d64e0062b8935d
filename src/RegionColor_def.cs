/*
 * Plain data record of a colour, Barva, for a character range from FirstChar to LastChar, tagged
 * with a Typ code; the constructor only copies its four arguments.
 */
using System.Drawing;

namespace LordeNo
{
  internal class RegionColor_def
  {
    public Color Barva;
    public int FirstChar;
    public int LastChar;
    public int Typ;

    public RegionColor_def(Color Barva, int FirstChar, int LastChar, int Typ)
    {
      this.Barva = Barva;
      this.FirstChar = FirstChar;
      this.LastChar = LastChar;
      this.Typ = Typ;
    }
  }
}
