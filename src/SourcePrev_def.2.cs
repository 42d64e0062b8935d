using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Threading;

namespace LordeNo
{
    /// <summary>
    /// Builds the 64-pixel-wide overview bitmap of the assembler source on a background thread and
    /// publishes it through NorvinoCompiler.SourceChecker_image.
    /// </summary>
    public class SourcePrev_def
    {
        // Barvy pro syntax highlighting
        private Color PoznamkyCLR = Color.FromArgb(64, Color.AliceBlue);
        private Color SearchCLR = Color.Orange;
        private Color RegionCLR = Color.LightGray;
        private Boolean RegionCLRShow;
        private Bitmap Nahled;
        private String CHText;
        private int ShowLine;
        
        // Cache pro pera a stetce - zabranuje opakovanemu vytvareni GDI+ objektu
        private Dictionary<int, Pen> PenCache = new Dictionary<int, Pen>();
        private Dictionary<int, SolidBrush> BrushCache = new Dictionary<int, SolidBrush>();
        
        // Metoda pro ziskani cachovaneho peru
        private Pen GetPen(Color c)
        {
            int key = c.ToArgb();
            Pen pen;
            if (!PenCache.TryGetValue(key, out pen))
            {
                pen = new Pen(c);
                PenCache[key] = pen;
            }
            return pen;
        }
        
        // Metoda pro ziskani cachoveho stetec
        private SolidBrush GetBrush(Color c)
        {
            int key = c.ToArgb();
            SolidBrush brush;
            if (!BrushCache.TryGetValue(key, out brush))
            {
                brush = new SolidBrush(c);
                BrushCache[key] = brush;
            }
            return brush;
        }

        /// <summary>
        /// Loop that redraws at most once per second, and only when a refresh was requested, the
        /// explorer is enabled and text is present; it ends when the emulator quits or the editor
        /// window goes away.
        /// </summary>
        public void SourceChecker()
        {
            int radkov;
            Graphics g;
            int i;
            float Ratio;
            float y2;
            bool j;
            int Pos;
            Color Check;
            String OneLine;

            while (!Z80.Quit && ZXspectrumForm.AsmEditor_Window != null)
            {
                Thread.Sleep(1000);
                // 0x1000 is out of range for any row drawn here, so no row is treated as already
                // marked until column 43 is reached on it.
                ShowLine = 0x1000;
                CHText = NorvinoCompiler.SourceChecker_TXT;
                if (CHText != null && NorvinoCompiler.SourceChecker_Refresh && NorvinoCompiler.Pruzkumnik_Enable)
                {
                    // The flag is cleared before drawing, so a request made while this pass runs
                    // triggers another pass one second later.
                    NorvinoCompiler.SourceChecker_Refresh = false;
                    try
                    {
                        // The bitmap is recreated only when the requested height changes; width is
                        // always 64.
                        if ((Nahled == null) || Nahled.Height != NorvinoCompiler.SourceChecker_image_Heigth)
                        {
                            Nahled = new Bitmap(64, NorvinoCompiler.SourceChecker_image_Heigth);
                        }
                        // The lock is on the bitmap instance that is published below, so readers
                        // that lock the same instance never see it half drawn.
                        lock (Nahled) // Chráníme Nahled
                        {
                            radkov = 0;
                            NorvinoCompiler.SearchText = NorvinoCompiler.SearchText.ToLower();
                            using (g = Graphics.FromImage(Nahled))
                            {
                                g.Clear(Color.LightGray);
                                for (i = 0; i < CHText.Length; i++)
                                {
                                    if (CHText[i] == '\n') radkov++;
                                }
                                // Source lines per pixel row, for example 800 lines on a 400 pixel
                                // picture gives 2.0.
                                Ratio = (float)radkov / (float)NorvinoCompiler.SourceChecker_image_Heigth;
                                // Each line is drawn this many rows tall; with 100 lines on 400
                                // rows that is 4, and with more lines than rows it is 1. An empty
                                // text gives radkov 0, and the division throws into the catch
                                // below.
                                int zmen1 = (Ratio > 1) ? 1 : NorvinoCompiler.SourceChecker_image_Heigth / radkov;
                                // Light blue band marks the editor's visible window, scaled by the
                                // same ratio as the lines.
                                y2 = NorvinoCompiler.CursorPosX / Ratio;
                                g.FillRectangle(GetBrush(Color.LightSkyBlue), 0, y2, 47, NorvinoCompiler.RadkuVokne / Ratio);
                                if (NorvinoCompiler.Nahled_ErrorLine != -1)
                                {
                                    y2 = NorvinoCompiler.Nahled_ErrorLine / Ratio;
                                    g.FillRectangle(GetBrush(Color.Red), 0, y2 - 1, 47, 3);
                                }

                                j = false;
                                radkov = 0;
                                Pos = 0;
                                Check = Color.Gray;
                                // Line 0 has no preceding newline, so its comment-block and search
                                // checks run here before the loop.
                                OneLine = GetOneLine(0);
                                if (OneLine.IndexOf("/*") != -1) j = true;
                                if (NorvinoCompiler.SearchText != "" && OneLine.IndexOf(NorvinoCompiler.SearchText) != -1)
                                {
                                    Check = SearchCLR;
                                    // Modrá Cara zhora pro radek obsahujici hledany text
                                    g.FillRectangle(GetBrush(Color.BlueViolet), 0, 0, 47, 1);
                                    g.FillRectangle(GetBrush(Color.DarkOrange), 44, 0, 47, 3);
                                }

                                RegionCLRShow = false;
                                for (int j2 = 0; j2 < CHText.Length; j2++)
                                {
                                    // Pixel row of the current line; every character of a line
                                    // maps to the same row.
                                    int sy = (int)(radkov / Ratio);
                                    switch (CHText[j2])
                                    {
                                        case '\n':
                                            radkov++;
                                            Pos = 0;
                                            OneLine = GetOneLine(j2 + 1);
                                            // Both markers on one line end with j false, so a
                                            // one-line block comment does not colour the following
                                            // lines.
                                            if (OneLine.IndexOf("/*") != -1) j = true;
                                            if (OneLine.IndexOf("*/") != -1) j = false;
                                            int RAdr = OneLine.IndexOf("#region"); // Color Regions in Radek nahledu
                                            if (RAdr == -1) RAdr = OneLine.IndexOf("#color");
                                            if (RAdr != -1)
                                            {
                                                RegionCLRShow = false;
                                                // The colour is the next '#' after the directive,
                                                // e.g. "#region x #8c4" gives 0x8C4, which expands
                                                // to RGB 128, 192, 64 by taking each hex digit as
                                                // the high nibble.
                                                RAdr = OneLine.IndexOf("#", RAdr + 7);
                                                if (RAdr != -1 && OneLine.Length >= (RAdr + 4))
                                                {
                                                    int HexVal;
                                                    bool OK = Int32.TryParse(OneLine.Substring(RAdr + 1, 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out HexVal);
                                                    if (OK)
                                                    {
                                                        int R = (HexVal >> 4) & 0xf0;
                                                        int G = HexVal & 0xf0;
                                                        int B = (HexVal << 4) & 0xf0;
                                                        RegionCLR = Color.FromArgb(R, G, B);
                                                        RegionCLRShow = true;
                                                    }
                                                }
                                            }
                                            else if (OneLine.IndexOf("#endcolor") != -1 || OneLine.IndexOf("#endregion") != -1)
                                            {
                                                RegionCLRShow = false;
                                            }
                                            // Region colour is a 4 pixel stripe at the left edge
                                            // for every line between the directive and #endcolor
                                            // or #endregion.
                                            if (RegionCLRShow) g.FillRectangle(GetBrush(RegionCLR), 0, sy, 4, 1 + zmen1);
                                            if (j)
                                            {
                                                Check = PoznamkyCLR;
                                                // continue skips the drawing at the bottom of the
                                                // loop, so a newline itself never produces a dot.
                                                continue;
                                            }
                                            if (NorvinoCompiler.SearchText != "" && NorvinoCompiler.SearchText.Length > 0 && OneLine.IndexOf(NorvinoCompiler.SearchText) != -1)
                                            {
                                                Check = SearchCLR;
                                                // Modrá Cara dole pro radek obsahujici hledany text
                                                g.FillRectangle(GetBrush(Color.BlueViolet), 0, sy + zmen1, 47, 1);
                                                g.FillRectangle(GetBrush(Color.DarkOrange), 44, sy - 2 + zmen1 / 2, 3, 5 + zmen1);
                                                continue;
                                            }
                                            Check = Color.Gray;
                                            continue;

                                        case '\t':
                                            // Tab stops every 8 columns: column 3 becomes 8,
                                            // column 8 becomes 16. The 0xf8 mask also wraps
                                            // positions past 255.
                                            Pos += 8;
                                            Pos &= 0xf8;
                                            break;

                                        case ';':
                                            // From a ';' to the end of the line everything uses
                                            // the comment colour; the colour is reset at the next
                                            // newline.
                                            Check = PoznamkyCLR;
                                            if (Pos < 43)
                                            {
                                                g.DrawLine(GetPen(Check), Pos, sy, Pos, sy + zmen1);
                                            }
                                            break;

                                        default:
                                            // Column 43 is the right limit of the drawn text;
                                            // later characters on the row are dropped, and the row
                                            // is remembered so its first 43 dots are not redrawn.
                                            if (Pos == 43)
                                            {
                                                Pos++;
                                                ShowLine = sy; // Sem vzadu vykreslujeme cervenou carku pri "redraw" editoru
                                            }
                                            else if (Pos < 43)
                                            {
                                                if (ShowLine != sy) g.DrawLine(GetPen(Check), Pos, sy, Pos, sy + zmen1);
                                                Pos++;
                                            }
                                            break;
                                    }
                                }
                                g.DrawLine(GetPen(Color.Black), 0, 0, 0, Nahled.Height);
                            }
                            NorvinoCompiler.SourceChecker_image = Nahled;
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns the lower-cased text from Pos up to the first newline or ';', so search hits and
        /// directives are found only outside line comments. A Pos at or past the end gives an empty
        /// string.
        /// </summary>
        String GetOneLine(int Pos)
        {
            String Back = "";
            if (Pos >= CHText.Length) return Back;
            for (int j = Pos; j <= CHText.Length; j++)
            {
                if (j == CHText.Length || CHText[j] == '\n' || CHText[j] == ';')
                {
                    Back = CHText.Substring(Pos, j - Pos);
                    break;
                }
            }
            return Back.ToLower();
        }
    }
}
