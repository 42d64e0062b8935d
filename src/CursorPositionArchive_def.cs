/*
 * Plain data record pairing a file name with its cursor position and undo state.
 */
namespace LordeNo
{
  internal class CursorPositionArchive_def
  {
    public string ASM_filename = "";
    public int CursorPosition = -1;
    public Undo_def[] UndoMem;
    public int UndoActualPos;
    public int UndoRedo;
    public int UndoLastHistory;
  }
}
