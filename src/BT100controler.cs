/*
 * Emulates a dot-printing device that draws onto the bitmap held in ULA.PrinterPaper and is driven
 * through I/O ports. PortOut latches four active-low motion and head flags from output port bits.
 * PortIn returns a ULA.MHB_* value with its top four bits replaced by position-derived sync
 * signals. Both first call Aktualizace, which advances the positions by the Z80.CycleAll cycles
 * elapsed since the last call, plants one dot each time the head flag drops, and recomputes the
 * sync flags. Positions are counted in cycles and divided by TactPerPixH/V to get pixels.
 */
using System;

using System.Linq;
using System.Drawing;

namespace LordeNo
{
    class BT100controler
    {
        private const int bit0 = 0x01;
        private const int bit1 = 0x02;
        private const int bit2 = 0x04;
        private const int bit3 = 0x08;
        private const int bit4 = 0x10;
        private const int bit5 = 0x20;
        private const int bit6 = 0x40;
        private const int bit7 = 0x80;
        //bit0 01H .1
        //bit1 02H .2
        //bit2 04H .4
        //bit3 08H .8
        //bit4 10H .16
        //bit5 20H .32
        //bit6 40H .64
        //bit7 80H .128


        public static bool Enabled = true;
        /// <summary>
        /// When true, each dot is combined with the existing pixel through CMYK_Multiply instead of
        /// overwriting it.
        /// </summary>
        public static bool CmykMultiple_enable = false;

        /// <summary>
        /// Selects the bitmap size in NewPaper; 1 to 4 pick successively larger sizes and any other
        /// value gives 509 x 720.
        /// </summary>
        public static int FormatPapiru = 0;

        private static int VozXt = 0;
        /// <summary>
        /// Horizontal position in cycles; the setter clamps negatives to 0, so leftward motion
        /// stops at the margin.
        /// </summary>
        public static int VozX 
        { get { return VozXt; }
          set { VozXt=value; if (VozXt<0) VozXt=0; }
        }
        public static Color Color_Paper = Color.White;
        public static Color Color_Ink = Color.Black;

        public static int VozY = 0;

        private static long Tact=0;
        private static long AktualTact = 0;

        private static int OvlReg = 0;
        private static int OvlNow = 0;

        /// <summary>
        /// Each output flag comes from one bit (bits 0 to 3) of its port; all four default to port
        /// 0x3F, so one write there updates them together.
        /// </summary>
        public static int Out_Papir = 0x3F;
        public static int Out_Papir_Mask = bit0;
        public static int Out_Hlava = 0x3F;
        public static int Out_Hlava_Mask = bit1;
        public static int Out_VozikRight = 0x3F;
        public static int Out_VozikRight_Mask = bit2;
        public static int Out_VozikLeft = 0x3F;
        public static int Out_VozikLeft_Mask = bit3;

        /// <summary>
        /// Each sync signal is reported in one bit (bits 4 to 7) of its input port; all four
        /// default to port 0x1F.
        /// </summary>
        public static int In_Sn_PosuvPapiru = 0x1F;
        public static int In_Sn_PosuvPapiru_Mask = bit4;
        public static int In_Sn_DorazVoziku = 0x1F;
        public static int In_Sn_DorazVoziku_Mask = bit7;
        public static int In_Sn_SyncTisku = 0x1F;
        public static int In_Sn_SyncTisku_Mask = bit6;
        public static int In_Sn_Souradnice = 0x1F;
        public static int In_Sn_Souradnice_Mask = bit5;

        /// <summary>
        /// Cycles per pixel: 6000 cycles of motion move the dot one pixel horizontally or
        /// vertically.
        /// </summary>
        public static int TactPerPixH = 6000;
        public static int TactPerPixV=6000;

        /// <summary>
        /// Pixel margins added to every dot; ZpetnyTiskOffset shifts dots 21 pixels left when
        /// VozikRight is false.
        /// </summary>
        private static int PaperOffsetX = 10;
        private static int PaperOffsetY = 10;
        private static int ZpetnyTiskOffset = -21;

        /// <summary>
        /// Motion and drawing happen while a flag is false; VozikRight and VozikLeft move the
        /// position only when they differ.
        /// </summary>
        private static bool VozikRight   = false;
        private static bool VozikLeft    = false;
        private static bool VozikPapir   = false;
        private static bool VozikHead    = false;

        private static bool SyncPapir    = false;
        private static bool SyncTisk80       = false;
        private static bool SyncTisk4 = false;
        private static bool SyncDoraz   = false;

        /// <summary>
        /// Latch set once a dot is drawn, so a head held down draws one dot until VozikHead goes
        /// true again.
        /// </summary>
        private static bool Tukanec = false;


        private static Graphics gr;

        public static void PortOut(int Port, int Value)
        {
            if (ULA.PrinterPaper == null) NewPaper();

	        // Runs before the flags change, so motion since the last port access is applied with
	        // the old flags.
	        Aktualizace();
	        // A set bit makes the flag true, which stops that motion or drawing.
	        if (Port == Out_Hlava)        VozikHead  = (((Value & Out_Hlava_Mask)==0)?false:true);
	        if (Port == Out_Papir)        VozikPapir = (((Value & Out_Papir_Mask)==0)?false:true);	
            if (Port == Out_VozikLeft)    VozikLeft  = (((Value & Out_VozikLeft_Mask)==0)?false:true);
            if (Port == Out_VozikRight)   VozikRight = (((Value & Out_VozikRight_Mask)==0)?false:true);

        }

        /// <summary>
        /// With default ports, reading 0x1F masks MHB_A with 0x0F (0xFF minus the four mask bits)
        /// and fills bits 4 to 7 from the sync flags.
        /// </summary>
        public static int PortIn(int Port)
        {
            Aktualizace();
            int value;
            switch (Port)
            {
                case 0x3F: value=ULA.MHB_B; break;
                case 0x5F: value=ULA.MHB_C; break;
                default:   value=ULA.MHB_A; break;
            }
            int MaskIn=0xFF;
	        if (Port == In_Sn_DorazVoziku)  MaskIn ^= In_Sn_DorazVoziku_Mask;
	        if (Port == In_Sn_PosuvPapiru)  MaskIn ^= In_Sn_PosuvPapiru_Mask;
            if (Port == In_Sn_Souradnice)   MaskIn ^= In_Sn_Souradnice_Mask;
            if (Port == In_Sn_SyncTisku)    MaskIn ^= In_Sn_SyncTisku_Mask;
            value = value & MaskIn;
            // SyncDoraz and SyncPapir read as set bits, while the two SyncTisk flags are inverted:
            // their bit is 1 when the flag is false.
            if (Port == In_Sn_DorazVoziku)  value = value | (SyncDoraz ?    In_Sn_DorazVoziku_Mask  :0);
            if (Port == In_Sn_PosuvPapiru)  value = value | (SyncPapir ?    In_Sn_PosuvPapiru_Mask  :0);
            if (Port == In_Sn_Souradnice)   value = value | (!SyncTisk80  ?   In_Sn_Souradnice_Mask  :0);
            if (Port == In_Sn_SyncTisku)    value = value | (!SyncTisk4  ?   In_Sn_SyncTisku_Mask  :0);

	        return value;
        }

        public static void NewPaper()
        {
	        // Does nothing while Busy; otherwise the old surface and bitmap are disposed before
	        // new ones are made.
	        if (Busy()) return;
            if (gr != null) gr.Dispose();
            if (ULA.PrinterPaper != null) ULA.PrinterPaper.Dispose();
            ULA.PrinterPaper = null;
	        switch (FormatPapiru)
            {
                // Each larger format's width equals the previous one's height.
                default: ULA.PrinterPaper = new Bitmap(509, 720); break;
                case 1: ULA.PrinterPaper = new Bitmap(720, 1018); break;
                case 2: ULA.PrinterPaper = new Bitmap(1018, 1440); break;
                case 3: ULA.PrinterPaper = new Bitmap(1440, 2036); break;
                case 4: ULA.PrinterPaper = new Bitmap(2036, 2880); break;
            }
	
            gr = Graphics.FromImage(ULA.PrinterPaper);

            gr.Clear(Color_Paper);

	        // Starts at the left edge with VozY at half a pixel, head raised, and Tact at the
	        // current count so no earlier time is applied.
	        VozX=0;
	        VozY=TactPerPixV/2;
	        VozikHead = true;
	        Tact = Z80.CycleAll;
        }

        public static void ResetPosition()
        {
            VozX = 0;
            VozY = TactPerPixV / 2;
            VozikHead = true;
            Tact = Z80.CycleAll;
        }
        public static void PortReset()
        {
            // Stops all motion and makes Busy false; the head flag is left as it is.
            VozikPapir = VozikLeft = VozikRight = true;
        }

        public static bool Busy()
        {
	        // True while horizontal motion is active (exactly one of VozikRight and VozikLeft
	        // false) or VozikPapir is false.
	        if ((VozikRight!=VozikLeft)||(VozikPapir==false)) return true; else return false;
        }

        /// <summary>
        /// Converts paper and ink to CMYK, keeps the larger value per channel and converts back.
        /// Example: red ink (255,0,0) gives C0 M1 Y1, a blue pixel (0,0,255) gives C1 M1 Y0, and
        /// the maxima C1 M1 Y1 K0 give (0,0,0).
        /// </summary>
        private static Color CMYK_Multiply(Color Paper,System.Drawing.Color Ink)
        {
     
            float rK = Paper.R / 255f;
            float gK = Paper.G / 255f;
            float bK = Paper.B / 255f;

            float tmp_Ink_red = (Ink.R / 255f);
            float tmp_Ink_green = (Ink.G / 255f);
            float tmp_Ink_blue = (Ink.B / 255f);
            float black = Math.Min(1f - tmp_Ink_red, 1f - tmp_Ink_green);
          
            black = Math.Min(black, 1f - tmp_Ink_blue);
            // A pure black colour returns Black at once, which also avoids dividing by 1 - black =
            // 0.
            if (black == 1)
                return Color.Black;

            float cInk = (1f - tmp_Ink_red - black) / (1f - black);
            float mInk = (1f - tmp_Ink_green - black) / (1f - black);
            float yInk = (1f - tmp_Ink_blue - black) / (1f - black);

            float black1 = Math.Min(1f - rK, 1f - gK);
            black1 = Math.Min(black1, 1f - bK);

            if (black1 == 1)
                return Color.Black;

            float cInk1 = (1f - rK - black1) / (1f - black1);
            float mInk1 = (1f - gK - black1) / (1f - black1);
            float yInk1 = (1f - bK - black1) / (1f - black1);

            cInk = Math.Max(cInk, cInk1);
            mInk = Math.Max(mInk, mInk1);
            yInk = Math.Max(yInk, yInk1);
            black = Math.Max(black, black1);

            int RedValue =
                Convert.ToInt32(255 * (1 - cInk) * (1 - black));
            int GreenValue =
                Convert.ToInt32(255 * (1 - mInk) * (1 - black));
            int BlueValue =
                Convert.ToInt32(255 * (1 - yInk) * (1 - black));

            return Color.FromArgb(RedValue, GreenValue, BlueValue);
        }

        public static void Aktualizace()
        {
	        int dotX, dotY, retry;
            AktualTact = Z80.CycleAll - Tact;
            Tact = Z80.CycleAll;


            // Past 1,000,000 cycles nothing moves or draws; Tact is already updated, so that gap
            // is dropped.
            if (AktualTact > 1000000) return; // při startu crurent == 0

	        if (VozikRight!=VozikLeft)
            {
                // VozikLeft false with VozikRight true lowers the position by the elapsed cycles
                // (clamped at 0); the reverse raises it.
                if (!VozikLeft)
                {
                    int zmena = (int)(AktualTact); ;
                    VozX -= zmena;
                }
                if ((!VozikRight))
                { 
                    int zmena = (int)(AktualTact); ;
                    VozX += zmena;
                }
	        }
	        if (VozikPapir==false)
            {
                int zmena = (int)(AktualTact);
                VozY += zmena;
            }

	        // A dot is planted only on the first update that sees the head flag false.
	        if (VozikHead==false)
            {
                if (Tukanec == false)
                {
                    Tukanec = true;
                    retry = 1;
			        do {
                        // With defaults, VozX 60000 and VozY 3000 give dotX 10 + 10 = 20 (or -1
                        // when VozikRight is false) and dotY 10 + 0 = 10.
                        if (VozikRight) dotX = PaperOffsetX + (VozXt / TactPerPixH);
                            else dotX = PaperOffsetX + (VozXt / TactPerPixH) + ZpetnyTiskOffset;
                        dotY = PaperOffsetY + (VozY / TactPerPixV);

                        try
                        {
                            if (ULA.PrinterPaper != null)
                            {
                                if (CmykMultiple_enable)
                                {
                                    Color pix = ULA.PrinterPaper.GetPixel(dotX, dotY);
                                    pix = CMYK_Multiply(pix, Color_Ink);
                                    ULA.PrinterPaper.SetPixel(dotX, dotY, pix);
                                }
                                else ULA.PrinterPaper.SetPixel(dotX, dotY, Color_Ink);

                                retry = 0;
                            } 
                            else 
                                retry = 0;
                        }
                        catch (ArgumentException)
                        {
                            // Coordinates outside the bitmap, such as -1 above, raise an
                            // ArgumentException and the dot is skipped; any other exception leaves
                            // retry at 1 and the loop tries again.
                            retry = 0;
                        }
                        catch
                        {
                        }
			        } while (retry==1);
                }
	        } else Tukanec=false;

	        // True within the first two pixels, VozX below 12000 cycles by default.
	        SyncDoraz  = ((VozX  < (TactPerPixH*2))?true:false);
            // kh becomes the fractional part of VozX / TactPerPixH because the subtracted term
            // uses integer division; VozX 7000 gives 1.167 - 1 = 0.167, so SyncTisk80 is true.
            Single kh = VozX;

            kh /= TactPerPixH;
            kh -= VozX / TactPerPixH;
            SyncTisk80 = ((kh < 0.2) ? true : false);

            // Same test over 20-pixel spans with a 1% window: true only in the first 1200 of every
            // 120000 cycles by default.
            kh = VozX;
            kh /= (TactPerPixH*20);
            kh -= VozX / (TactPerPixH * 20);
            SyncTisk4 = ((kh < 0.01) ? true : false);

            // True in the first fifth of each vertical pixel; after NewPaper VozY sits at half a
            // pixel, so it starts false.
            kh = VozY;
            kh /= TactPerPixV;
            kh -= VozY / TactPerPixV;
            SyncPapir  = ((kh < 0.2) ? true : false);
        }
    }
}
