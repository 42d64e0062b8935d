/*
 * Records the last edited module, visible position, cursor and line; numbers default to -1.
 */
namespace LordeNo
{
  internal class LastEditedPos_def
  {
    public string LastEditedModule = "";
    public int LastVisiblePosition = -1;
    public int LastCursorPosition = -1;
    public int LastLine = -1;
  }
}
