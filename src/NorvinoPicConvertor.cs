/*
 * Converts a picture into ZX Spectrum bitmap and attribute bytes. Image2ZX first reduces every
 * pixel to three levels per channel in a private copy. For the attribute modes, GetAttrColors then
 * picks paper, ink and bright for each 8x8 cell through the shared Paper, Ink and Bright fields.
 * Each pixel row is packed eight pixels to a byte, and the bytes are laid out in the order chosen
 * by Mode, optionally compressed at the end. Set image, Mode, CompressData and DarkerFirst before
 * calling Image2ZX; results land in ZXdata and the size fields.
 */
namespace LordeNo
{
    class NorvinoPicConvertor
    {
        /// <summary>
        /// Width and Height are in pixels; WidthAT and HeightAT count 8-pixel cells, rounded down.
        /// </summary>
        public int Width = 0, Height = 0, WidthAT = 0, HeightAT = 0;
        public System.Drawing.Image image;
        /// <summary>
        /// Quantized copy of image, made by Image2ZX and read by GetAttrColors.
        /// </summary>
        private System.Drawing.Bitmap BMPs;
        public byte[] ZXdata;
        public int Mode; //0=ScrOnly 1=AA 2=Atr+Scr2Aa 3=AtrScr 4=ScrAtr 5=pic
        public bool CompressData;
        /// <summary>
        /// Decides whether paper or ink is the darker colour, and in modes 0 and 1 whether light or
        /// dark pixels become set bits.
        /// </summary>
        public bool DarkerFirst = true;//Stin

        /// <summary>
        /// Returns 0 on success, 1 if the width isn't a multiple of 8, 2 if the height isn't
        /// (checked for every mode but 0), and 3 if mode 5 gets anything but 256x192. ZXdata is
        /// cleared first, so it stays null after any error.
        /// </summary>
        public int Image2ZX()
        {
            Width = image.Width; Height = image.Height;
            WidthAT = Width / 8; HeightAT = Height / 8;
            ZXdata = null;
            if ((Width & 7) != 0) { return 1; }
            if (Mode != 0) { if ((Height & 7) != 0) { return 2; } }

            BMPs = new System.Drawing.Bitmap(image);
            //PreQ
            for (int Y = 0; Y < BMPs.Height; Y++)
            {
                for (int X = 0; X < BMPs.Width; X++)
                {
                    System.Drawing.Color PIXEL = BMPs.GetPixel(X, Y);
                    int CR = 0, CG = 0, CB = 0;
                    // Each channel snaps to 0, 170 or 255: up to 85 gives 0, 86 to 212 gives 170,
                    // and above 212 gives 255. For example, R 100 becomes 170 and R 220 becomes
                    // 255.
                    if (PIXEL.R > 85) { CR = 170; }
                    if (PIXEL.R > 212) { CR = 255; }

                    if (PIXEL.G > 85) { CG = 170; }
                    if (PIXEL.G > 212) { CG = 255; }

                    if (PIXEL.B > 85) { CB = 170; }
                    if (PIXEL.B > 212) { CB = 255; }

                    PIXEL = System.Drawing.Color.FromArgb(CR, CG, CB);
                    BMPs.SetPixel(X, Y, PIXEL);



                }
            }



            // LR holds one byte per 8-pixel column and pixel row; LA holds one attribute per cell
            // and stays empty below mode 2.
            byte[,] LR = new byte[WidthAT, Height];
            byte[,] LA = new byte[0, 0];
            if (Mode >= 2)
            {
                LA = new byte[WidthAT, HeightAT];

                for (int Y = 0; Y < HeightAT; Y++)
                {
                    for (int X = 0; X < WidthAT; X++)
                    {
                        GetAttrColors(X, Y);
                        // The swap changes only which colour is called paper; the cell still pairs
                        // the same two colours.
                        if (DarkerFirst)
                        {
                            if (Paper > Ink)//stin
                            {
                                int S = Paper; Paper = Ink; Ink = S;
                            }
                        }
                        else
                        {
                            if (Paper < Ink)
                            {
                                int S = Paper; Paper = Ink; Ink = S;
                            }
                        }
                        // Paper fills bits 3-5, ink bits 0-2, and bright sets bit 6, so paper 1
                        // and ink 6 with bright give 8 + 6 + 64 = 78.
                        LA[X, Y] = (byte)((Paper << 3) | Ink);
                        if (Bright) { LA[X, Y] |= 64; }
                    }
                }
            }


            for (int Y = 0; Y < Height; Y++)
            {
                for (int X = 0; X < WidthAT; X++)
                {
                    if (Mode >= 2)
                    {
                        Paper = (LA[X, Y / 8] >> 3) & 7;
                        Ink = (LA[X, Y / 8]) & 7;
                    }
                    byte ZXbyte = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        // Shifting before each OR puts the leftmost of the eight pixels in bit 7.
                        ZXbyte <<= 1;
                        System.Drawing.Color PIXEL = BMPs.GetPixel(X * 8 + i, Y);
                        if (Mode >= 2)
                        {
                            // A pixel becomes an ink bit only when it is strictly nearer the ink
                            // colour than the paper colour; ties go to paper.
                            if (ColorRozdil(PIXEL, Ink) < ColorRozdil(PIXEL, Paper))
                            { ZXbyte |= 1; }
                        }
                        else
                        {

                            // Without attributes the bit comes from the mean of the quantized
                            // channels, split at 85: with DarkerFirst light pixels are set,
                            // otherwise dark ones.
                            int Br = PIXEL.R + PIXEL.G + PIXEL.B; Br /= 3;
                            if (DarkerFirst)
                            {
                                if (Br > 85) { ZXbyte |= 1; }
                            }
                            else
                            {
                                if (Br < 86) { ZXbyte |= 1; }
                            }
                        }
                    }
                    LR[X, Y] = ZXbyte;
                }
            }
            int D;
            switch (Mode)
            {
                // Mode 0: pixel rows top to bottom, each WidthAT bytes.
                case 0:
                    D = 0;
                    ZXdata = new byte[WidthAT * Height];
                    for (int Y = 0; Y < Height; Y++)
                    {
                        for (int X = 0; X < WidthAT; X++)
                        {
                            ZXdata[D++] = LR[X, Y];
                        }
                    }
                    break;

                // Mode 1: for each 8-row band, each column's eight bytes top to bottom, so
                // character cells follow one another.
                case 1:
                    if ((Height & 7) != 0) { return 2; }
                    D = 0;
                    ZXdata = new byte[WidthAT * Height];
                    for (int Y = 0; Y < Height; Y += 8)
                    {
                        for (int X = 0; X < WidthAT; X++)
                        {
                            for (int y = 0; y < 8; y++)
                            {
                                ZXdata[D++] = LR[X, Y + y];
                            }
                        }
                    }
                    break;



                // Mode 2: every pixel row, with the band's attribute row inserted after each
                // eighth row.
                case 2:
                    if ((Height & 7) != 0) { return 2; }
                    D = 0;
                    ZXdata = new byte[WidthAT * Height + WidthAT * HeightAT];

                    for (int Y = 0; Y < Height; Y++)
                    {

                        for (int X = 0; X < WidthAT; X++)
                        {
                            ZXdata[D++] = LR[X, Y];
                        }
                        if ((Y & 7) == 7)
                        {
                            for (int X = 0; X < WidthAT; X++)
                            {
                                ZXdata[D++] = LA[X, Y / 8];
                            }
                        }

                    }
                    break;


                // Mode 3: each cell's eight bitmap bytes followed at once by its attribute, 9
                // bytes per cell.
                case 3:
                    if ((Height & 7) != 0) { return 2; }
                    D = 0;
                    ZXdata = new byte[WidthAT * Height + WidthAT * HeightAT];

                    for (int Y = 0; Y < Height; Y += 8)
                    {
                        for (int X = 0; X < WidthAT; X++)
                        {
                            for (int y = 0; y < 8; y++)
                            {
                                ZXdata[D++] = LR[X, Y + y];
                            }
                            ZXdata[D++] = LA[X, Y / 8];
                        }

                    }
                    break;

                // Mode 4: the whole bitmap in plain row order, then all attributes row by row.
                case 4:
                    if ((Height & 7) != 0) { return 2; }
                    D = 0;
                    ZXdata = new byte[WidthAT * Height + WidthAT * HeightAT];

                    for (int Y = 0; Y < Height; Y++)
                    {

                        for (int X = 0; X < WidthAT; X++)
                        {
                            ZXdata[D++] = LR[X, Y];
                        }
                    }
                    for (int Y = 0; Y < HeightAT; Y++)
                    {
                        for (int X = 0; X < WidthAT; X++)
                        {
                            ZXdata[D++] = LA[X, Y];
                        }

                    }
                    break;

                // Mode 5: Spectrum screen order in three 64-line thirds; within a third, pixel
                // line y of every character row comes before line y+1. The offset is third*2048 +
                // y*256 + row*32 + X, so image row 9 goes to offset 288. The 768 attributes
                // follow, giving 6912 bytes.
                case 5:
                    if (Width != 256 || Height != 192) { return 3; }
                    D = 0;
                    ZXdata = new byte[WidthAT * Height + WidthAT * HeightAT];

                    for (int Y = 0; Y < 192; Y += 64)
                    {
                        for (int y = 0; y < 8; y++)
                        {
                            for (int y2 = 0; y2 < 64; y2 += 8)
                            {
                                for (int X = 0; X < 32; X++)
                                {
                                    ZXdata[D++] = LR[X, Y + y + y2];
                                }

                            }
                        }
                    }

                    for (int Y = 0; Y < HeightAT; Y++)
                    {
                        for (int X = 0; X < WidthAT; X++)
                        {
                            ZXdata[D++] = LA[X, Y];
                        }

                    }
                    break;
            }

            // Compression runs on the finished layout, so ZXdata's length then no longer follows
            // the sizes above.
            if (CompressData) { ZXdata = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(ZXdata); }
            return 0;
        }

        /// <summary>
        /// Sum of the absolute R, G and B differences between a pixel and ULA.ZXColors[ZXclr]; a
        /// smaller sum is closer. For example, (170,0,0) against (200,0,0) gives 30.
        /// </summary>
        int ColorRozdil(System.Drawing.Color Clr, int ZXclr)
        {
            System.Drawing.Color ZXCLR = ULA.ZXColors[ZXclr];
            int Diff = Clr.R - ZXCLR.R;
            if (Diff < 0) { Diff = -Diff; }
            int D2 = Clr.G - ZXCLR.G;
            if (D2 < 0) { D2 = -D2; }
            Diff += D2;
            D2 = Clr.B - ZXCLR.B;
            if (D2 < 0) { D2 = -D2; }
            Diff += D2;
            return Diff;
        }

        /// <summary>
        /// Counts the 64 pixels of cell (X, Y) into 16 classes: blue adds 1, red 2 and green 4 for
        /// channels above 85, and 8 is added when any channel exceeds 212. The most frequent class
        /// becomes paper and the next most frequent becomes ink, with ties going to the lower class
        /// number.
        /// </summary>
        private void GetAttrColors(int X, int Y)
        {
            int[] C = new int[16];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    System.Drawing.Color ZXC = BMPs.GetPixel(X * 8 + x, Y * 8 + y);
                    byte BC = 0;
                    if (ZXC.B > 85) { BC = 1; }
                    if (ZXC.R > 85) { BC |= 2; }
                    if (ZXC.G > 85) { BC |= 4; }
                    if (ZXC.R > 212 || ZXC.G > 212 || ZXC.B > 212) { BC |= 8; }
                    C[BC]++;
                }
            }

            Paper = 0;
            int Max = -1;
            for (int i = 0; i < 16; i++)
            {
                if (C[i] > Max) { Max = C[i]; Paper = i; }
            }

            Ink = 15;
            Max = -1;
            for (int i = 0; i < 16; i++)
            {
                if (i != Paper)
                {
                    if (C[i] > Max) { Max = C[i]; Ink = i; }
                }
            }
            // Paper already has the largest count, so this picks Paper. Black (class 0) can never
            // carry the 8 bit, so it defers to the other colour, and bright follows the cell's
            // non-black colour.
            Max = C[Paper];
            if (Max < C[Ink]) { Max = Ink; } else { Max = Paper; }
            if (Paper == 0) { Max = Ink; }
            if (Ink == 0) { Max = Paper; }
            Bright = Max >= 8;
            // Masking drops the bright bit so Paper and Ink become colour numbers 0-7.
            Paper &= 7;
            Ink &= 7;

        }
        /// <summary>
        /// Results of GetAttrColors, read by Image2ZX right after each call.
        /// </summary>
        int Paper = -1, Ink = -1;
        bool Bright;
    }
}
