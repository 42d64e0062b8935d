using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace LordeNo
{
    public class SourcePrev_def
    {
        // Common code function ------------------------------------------
        //---------------------------------------------------------------
        private Color PoznamkyCLR = Color.FromArgb(64, 240, 248, 255);
        private Color SearchCLR = Color.Orange;
        private Color RegionCLR = Color.LightGray;
        /// <summary>
        /// Whether the current line lies in a #region/#color block whose colour parsed; reset at
        /// the start of every rebuild and cleared by #endregion/#endcolor or by a marker without
        /// valid hex.
        /// </summary>
        private bool RegionCLRShow = false;

        // Caches keyed by ARGB so we don't allocate Pen/SolidBrush per cell.
        private Dictionary<int, Pen>         PenCache        = new Dictionary<int, Pen>();
        /// <summary>
        /// Each distinct ARGB value gets one Pen and one SolidBrush that live as long as this
        /// object, so a rebuild allocates nothing for colours it has already used.
        /// </summary>
        private Dictionary<int, SolidBrush>  BrushCache      = new Dictionary<int, SolidBrush>();

        private Pen GetPen(Color c)
        {
            Pen p;
            int key = c.ToArgb();
            if (!PenCache.TryGetValue(key, out p)) { p = new Pen(c); PenCache[key] = p; }
            return p;
        }
        private SolidBrush GetBrush(Color c)
        {
            SolidBrush b;
            int key = c.ToArgb();
            if (!BrushCache.TryGetValue(key, out b)) { b = new SolidBrush(c); BrushCache[key] = b; }
            return b;
        }

        /// <summary>
        /// The minimap bitmap; reused between rebuilds, recreated only when the requested height
        /// changes, and handed out as LnxCompiler.SourceChecker_image.
        /// </summary>
        private Bitmap Nahled;
        /// <summary>
        /// Snapshot of the source text for the current rebuild; GetOneLine reads from it.
        /// </summary>
        private string CHText;
        /// <summary>
        /// Pixel row of the latest line that ran past column 43; strokes on that row are suppressed
        /// in the default case. Reset to 4096 on every poll.
        /// </summary>
        private int ShowLine;

        public void SourceChecker()
        {
            // Blocks its thread with Sleep, checking at most once a second; exits when the
            // emulator quits or the editor window reference becomes null.
            while (!Z80.Quit && ZXspectrumForm.AsmEditor_Window != null)
            {
                Thread.Sleep(1000);

                //--------------------------------
                //--------------------------------
                // ZOBRAZ - SOUBOR
                //--------------------------------
                //--------------------------------
                ShowLine = 4096;
                CHText = LnxCompiler.SourceChecker_TXT; // Získej Source
                if (CHText != null)
                {
                    // Obrázek ještě nebyl vygenerován, nebo text se změnil
                    bool Rebuild = LnxCompiler.SourceChecker_Refresh;
                    // Redraws only when a refresh was requested and LnxCompiler.Pruzkumnik_Enable
                    // is set. The flag is cleared before drawing, so a rebuild that throws is not
                    // retried until the flag is set again.
                    if (Rebuild && LnxCompiler.Pruzkumnik_Enable)
                    {
                        LnxCompiler.SourceChecker_Refresh = false;
                        // Any exception while drawing is swallowed by the empty catch below, and
                        // the loop continues with the next poll.
                        try
                        {
                            // Zjisti počet pou byte ů na obrázek
                            if (Nahled == null || Nahled.Height != LnxCompiler.SourceChecker_image_Heigth)
                            {
                                Nahled = new Bitmap(64, LnxCompiler.SourceChecker_image_Heigth);
                            }

                            lock (Nahled)
                            {
                                // The text has one line more than it has newlines.
                                int i = 1;
                                // Lowercased in place because GetOneLine lowercases every line,
                                // which makes search hits case-insensitive.
                                LnxCompiler.SearchText = LnxCompiler.SearchText.ToLower();

                                using (Graphics g = Graphics.FromImage(Nahled))         // Vytvoř Graphics
                                {
                                    g.Clear(Color.LightGray);
                                    // Nemam předpočítaný počet ř ek.. Spočítej je jednoduchým foreachem
                                    for (int Pos = 0; Pos < CHText.Length; Pos++)
                                    {
                                        if (CHText[Pos] == '\n') // Ok nalezen konec ř ádku
                                        {
                                            i++;                    // Celkový počet ř ádků
                                        }
                                    }

                                    // Mě ř ítko
                                    float Mer;
                                    // Mer is source lines per pixel row. Example: 100 lines in a
                                    // 400-pixel image give Mer 0.25 and PixelsPerLine 4 (integer
                                    // 400/100). 1000 lines give Mer 2.5 and PixelsPerLine 1, so
                                    // about 2.5 lines share each row.
                                    Mer = (float)i / LnxCompiler.SourceChecker_image_Heigth;      // Počet byte ů na jednoho
                                    int PixelsPerLine;              // Rozmě r jednoho byte

                                    PixelsPerLine = (Mer > 1 ? 1 : LnxCompiler.SourceChecker_image_Heigth / i);     // Alespo ň jeden pixel ukaž !!

                                    // Posun na offset ř ádku
                                    float BandY;
                                    // The light-blue band starts LnxCompiler.CursorPosX lines down
                                    // and is LnxCompiler.RadkuVokne lines tall, both divided by
                                    // Mer to get pixels.
                                    BandY = (LnxCompiler.CursorPosX / Mer);
                                    g.FillRectangle(GetBrush(Color.LightSkyBlue), 0, BandY, 47, LnxCompiler.RadkuVokne / Mer);
                                    // Pokud se jedná se error hl ídá ř ádku, fupni ho jako ервené tlumo!
                                    if (LnxCompiler.Nahled_ErrorLine != -1)
                                    {
                                        // A 3-pixel red bar centred on the error line's row; -1
                                        // means there is no error line.
                                        BandY = LnxCompiler.Nahled_ErrorLine / Mer;
                                        g.FillRectangle(GetBrush(Color.Red), 0, BandY - 1, 47, 3);
                                    }

                                    i = 0;
                                    bool PoznamkaStart = false;
                                    int BarCount = 0;
                                    Color Barva = Color.Gray;

                                    // The character loop fetches a line only after each '\n', so
                                    // the first line's comment state and search hit are evaluated
                                    // here, with its search marker drawn at row 0.
                                    string Text = GetOneLine(0);
                                    if (Text.IndexOf("/*") != -1) PoznamkaStart = true;
                                    if (Text.IndexOf("*/") != -1) PoznamkaStart = false;

                                    if ((LnxCompiler.SearchText != "") && (Text.IndexOf(LnxCompiler.SearchText) != -1))
                                    {
                                        Barva = SearchCLR;
                                        g.FillRectangle(GetBrush(Color.BlueViolet), 0, 0, 47, 1);
                                        g.FillRectangle(GetBrush(Color.DarkOrange), 44, 0, 3, 3);
                                    }
                                    RegionCLRShow = false;
                                    for (int j = 0; j < CHText.Length; j++)
                                    {
                                        // Row for the current character, recomputed from the line
                                        // index i; when Mer > 1 several source lines share one
                                        // row.
                                        int PosY = (int)(i / Mer);
                                        switch (CHText[j])
                                        {
                                            // A newline starts the next line: the column returns
                                            // to 0, and that line's text decides the region stripe
                                            // and the colour its characters are drawn in.
                                            case '\n':
                                                {
                                                    i++;
                                                    BarCount = 0;
                                                    Text = GetOneLine(j + 1);
                                                    // Komentá ř
                                                    if (Text.IndexOf("/*") != -1) PoznamkaStart = true;
                                                    if (Text.IndexOf("*/") != -1) PoznamkaStart = false;

                                                    // Barevný region
                                                    int Pos = Text.IndexOf("#region");
                                                    if (Pos == -1) Pos = Text.IndexOf("#color");
                                                    if (Pos != -1)
                                                    {
                                                        RegionCLRShow = false;
                                                        // Looks for the colour's '#' from six characters
                                                        // past the marker, which skips the marker's own '#';
                                                        // e.g. "#color #F80" finds the second '#'.
                                                        Pos = Text.IndexOf("#", Pos + 6);
                                                        if (Pos != -1 && (Text.Length >= Pos + 4))
                                                        {
                                                            int Val;
                                                            // The three hex digits form a 12-bit colour, each
                                                            // nibble becoming the high nibble of one channel:
                                                            // #F80 gives Val 0xF80, so R = 0xF0, G = 0x80, B =
                                                            // 0x00. Fewer than three characters after '#' or
                                                            // non-hex digits leave the stripe off.
                                                            bool ResultOK = int.TryParse(Text.Substring(Pos + 1, 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Val);
                                                            if (ResultOK)
                                                            {
                                                                int R = (Val >> 4) & 0xF0;
                                                                int G = Val & 0xF0;
                                                                int B = (Val << 4) & 0xF0;
                                                                RegionCLR = Color.FromArgb(R, G, B);
                                                                RegionCLRShow = true;
                                                            }
                                                        }
                                                    }
                                                    else if (Text.IndexOf("#endcolor") != -1 || Text.IndexOf("#endregion") != -1)
                                                    {
                                                        RegionCLRShow = false;
                                                    }
                                                    if (RegionCLRShow)
                                                    {
                                                        // The region stripe fills the four leftmost pixels
                                                        // and is 1 + PixelsPerLine rows tall.
                                                        g.FillRectangle(GetBrush(RegionCLR), 0, PosY, 4, 1 + PixelsPerLine);
                                                    }

                                                    // Pokud text obsahuje ob ř ádek koment áře
                                                    if (PoznamkaStart)
                                                    {
                                                        Barva = PoznamkyCLR;
                                                        break;
                                                    }

                                                    // Hledej text
                                                    if ((LnxCompiler.SearchText != "") && (LnxCompiler.SearchText.Length > 0) && (Text.IndexOf(LnxCompiler.SearchText) != -1))
                                                    {
                                                        Barva = SearchCLR;
                                                        // Search hit: a violet line under the row and an
                                                        // orange marker at x 44 to 46, right of the 43 text
                                                        // columns, so the marker is not covered by character
                                                        // strokes.
                                                        g.FillRectangle(GetBrush(Color.BlueViolet), 0, PosY + PixelsPerLine, 47, 1);
                                                        g.FillRectangle(GetBrush(Color.DarkOrange), 44, PosY - 2 + PixelsPerLine / 2, 3, 5 + PixelsPerLine);

                                                    }
                                                    else
                                                    {
                                                        Barva = Color.Gray;     // Defaultní barva pou ř ádku
                                                    }
                                                    break;
                                                }
                                            case '\t':
                                                {
                                                    // TAB zarovnej na nejbližší mřiž ku 8ti
                                                    BarCount += 8;
                                                    // Moves to the next multiple of 8: column 3 becomes
                                                    // 8, and column 8 becomes 16.
                                                    BarCount = BarCount & 0xF8;
                                                    break;
                                                }
                                            // From ';' to the end of the line every character is
                                            // drawn in the comment colour, because Barva is only
                                            // reset at the next newline.
                                            case ';':
                                                {
                                                    Barva = PoznamkyCLR;
                                                    if (BarCount >= 43) break;         // Je ř ádek mimo rozsah mřížky ?
                                                    g.DrawLine(GetPen(Barva), BarCount, PosY, BarCount, PosY + PixelsPerLine);
                                                    break;
                                                }
                                            default:
                                                {
                                                    // Columns 0 to 42 each get a one-pixel stroke. The
                                                    // character that reaches column 43 draws nothing. It
                                                    // pushes the column past the limit, so the rest of
                                                    // the line is ignored, and records its row in
                                                    // ShowLine. Strokes for later characters on that
                                                    // same row are then skipped, which matters when Mer
                                                    // > 1 packs several lines into one row.
                                                    if (BarCount == 43)
                                                    {
                                                        BarCount++;
                                                        ShowLine = PosY;
                                                    }
                                                    else
                                                    {
                                                        if (BarCount < 43)
                                                        {
                                                            if (ShowLine != PosY)
                                                            {
                                                                g.DrawLine(GetPen(Barva), BarCount, PosY, BarCount, PosY + PixelsPerLine);
                                                            }
                                                            BarCount++;
                                                        }
                                                    }
                                                    break;
                                                }
                                        }
                                    }
                                    // Black border down the left edge, drawn last so it sits over
                                    // the region stripes.
                                    g.DrawLine(GetPen(Color.Black), 0, 0, 0, Nahled.Height);
                                }
                            // Published inside the lock; the same Bitmap instance is published
                            // again on each rebuild unless the height changed.
                            LnxCompiler.SourceChecker_image = Nahled;
                            }   // lock(Nahled)
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Vrati konkrétní ř ádek od daného offsetu vč . odstranění mezer a dalších nepotřebných znaků
        /// Vrati prázdný řetězec , pokud je text mimo rozsah
        /// </summary>
        private string GetOneLine(int Pos)
        {
            string Retezec = "";
            // Pos equals the text length for the line after a trailing newline, which then yields
            // an empty line.
            if (Pos >= CHText.Length) return Retezec;      // Jsem mimo ! Není co spočítat

            // Najdi konec ř ádku
            for (int i = Pos; i <= CHText.Length; i++)
            {
                // Scans to the first '\n', ';' or end of text. The bound includes CHText.Length,
                // so a final line without a newline is still returned. E.g. "ld a,1 ; x" at Pos 0
                // returns "ld a,1 " with the trailing space kept.
                if ((i == CHText.Length) || (CHText[i] == '\n') || (CHText[i] == ';'))
                {
                    Retezec = CHText.Substring(Pos, i - Pos);
                    break;
                }
            }
            return Retezec.ToLower();       // Vrat namátek a ud ěl z né lojer
        }



    }
}
