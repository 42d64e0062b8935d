using System.Drawing;

namespace LordeNo
{
    /// <summary>One word of the editor's highlighting table: its text, colour, font and kind.</summary>
    public class Token
    {
        public string Text;
        public Color Color;
        public Font Font;
        public int Type;

        public Token(string Text, Color Color, Font Font, int Type)
        {
            this.Text = Text;
            this.Color = Color;
            this.Font = Font;
            this.Type = Type;
        }
    }

    /// <summary>One undo step: the whole text with cursor, scroll and selection.</summary>
    public class Undo_def
    {
        public int CursorPosition;
        public string TXT;
        public int VisPosition;
        public int SelectionStart;
        public int SelectionLength;

        public Undo_def(int CursorPosition, string TXT, int VisPosition, int SelectionStart, int SelectionLength)
        {
            this.CursorPosition = CursorPosition;
            this.TXT = TXT;
            this.VisPosition = VisPosition;
            this.SelectionStart = SelectionStart;
            this.SelectionLength = SelectionLength;
        }
    }

    /// <summary>Cursor position in the text, its line and column, and the word under it.</summary>
    public class Position_Def
    {
        public int TextCursorPosition;
        public int CursorLine;
        public int CursorXPositionInLine;
        public int Word_Start;
        public int Word_End;
        public int Word_Len = -1;
        public int Word_CursorPos;
        public int LineWidth;
    }

    /// <summary>One word of a drawn line with its place in characters and pixels.</summary>
    public class Slova_Def
    {
        public string Text;
        public int Pos;
        public int PosPx;
        public int WidthPx;
        public bool Comment;
    }

    /// <summary>One line of the edited text.</summary>
    public class TXT_line_Def
    {
        public string Text;
        public int FirstChar;
        public bool IsPoznamka;
        public Color RegionColor;
        public bool ErrorLine;
    }
}
