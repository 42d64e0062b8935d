using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Threading;

namespace LordeNo
{
    /// <summary>
    /// Every member shown is static and the instance constructor is empty, so the class serves as
    /// one global set of machine state and routines reached through ULA.Name.
    /// </summary>
    class ULA
    {
        #region ========== VARIABLES ==========

        /// <summary>
        /// Gates the sound chip. Reads of full port 0xFFFD or 0x00FF return Audio.AY_ReadPort, and
        /// writes to low port 0xFD go to Audio.AY_WritePort. Bit 6 of the high byte chooses between
        /// the register-select path and the data path.
        /// </summary>
        public static bool AYchip_Enable = true;

        /// <summary>
        /// When set, the three bytes of each palette entry written through the HGFX_IndexesAdr
        /// window are taken in reverse order. The first byte then lands in bits 0-7 instead of bits
        /// 16-23.
        /// </summary>
        public static bool HGFX_RGB_palette = false;

        /// <summary>
        /// Reset sets this whenever MB03 is enabled or the Element model is selected. It turns on
        /// clock access through port 3, line interrupts and one-shot frame interrupts in
        /// Ula_Beam_Sync, and the key layer in GetAttrColors. It also makes the renderer show the
        /// second VRAM page when port 0x7FFD bit 3 is set.
        /// </summary>
        public static bool LMN128 = false;

        public static int SIDSelectedPort = 0;
        public static byte[] SID_Port = new byte[29];

        /// <summary>
        /// Port shadow shared with other classes; HGFX_Reset clears entry 64 together with the rest
        /// of the graphics board state.
        /// </summary>
        public static byte[] gZXI_Ports = new byte[256];
        public static int gZxi0Device = 1;

        /// <summary>
        /// Register offsets from HGFX_RegAdr, used only when HGFX_enable_Version is 1;
        /// HGFX_WriteByte decodes them. The other version uses the plain offsets 0-23 in its own
        /// switch.
        /// </summary>
        const int HGFX_R_Mode = 0x00;
        const int HGFX_R_SelectIndexColor = 0x01;
        const int HGFX_R_Color = 0x02;
        const int HGFX_R_PlanarMask = 0x03;
        const int HGFX_R_OffsetXL = 0x04;
        const int HGFX_R_Advanced = 0x05;
        const int HGFX_R_OffsetY = 0x06;
        const int HGFX_R_CMODE = 0x07;

        /// <summary>
        /// Copy-engine registers. From, To and Len are 16-bit pairs with the low byte at the named
        /// offset and the high byte at the next one, which is why these constants step by two.
        /// </summary>
        const int HGFX_R_C_F = 0x08;
        const int HGFX_R_C_T = 0x0A;
        const int HGFX_R_C_Len = 0x0C;
        const int HGFX_R_C_ModF = 0x0E;
        const int HGFX_R_C_OffF = 0x0F;
        const int HGFX_R_C_ModT = 0x10;
        const int HGFX_R_C_OffT = 0x11;

        /// <summary>
        /// Turns on the two-layer display. A colour whose index equals KeyLayerIndex has its alpha
        /// byte cleared by the attribute helpers, and the renderer then takes the pixel from the
        /// other video page's colours.
        /// </summary>
        public static bool KeyLayerEnable = false;

        /// <summary>
        /// Offsets of the two registers whose bytes become bits 16-23 of the 24-bit copy source and
        /// destination stored in Z80.MB03_AbRAM_FromT and Z80.MB03_AbRAM_ToT.
        /// </summary>
        const int HGFX_R_MB03_MEM_From = 0x12;
        const int HGFX_R_MB03_MEM_To = 0x13;

        /// <summary>
        /// The colour index the key layer makes see-through. In the attribute modes a bright black
        /// (index 8) is compared as 0. In the HRTC branch, values 0x10 and above match the paper
        /// nibble by their low four bits, and lower values match the ink nibble.
        /// </summary>
        public static int KeyLayerIndex = 0;
        /// <summary>
        /// Page mixing in the renderer. Value 1 draws from the page XNA.Multicolor_pageB names.
        /// Value 3 picks that page only after VRAM_Change, and WritePort raises
        /// XNA.Multicolor_change when port 0x7FFD bit 3 changes.
        /// </summary>
        public static int GigaScreen = 0;

        /// <summary>
        /// FDMA_reg holds four register sets. FDMA_WriteByte decodes a 64-byte window of 32
        /// registers per set, so only sets 0 and 1 can be reached, and only sets below
        /// FDMA_ActiveChans accept writes.
        /// </summary>
        const int FDMA_Chans = 4;
        public const int FDMA_RegSets = 2;

        #endregion

        #region ========== CONSTANTS ==========

        /// <summary>
        /// HGFX_MT_PlanarSpeed is copied into HGFX_MT_byteWrite and HGFX_MT_byteRead on each
        /// pixel-window access by HGFX_WriteByte and HGFX_ReadByte.
        /// </summary>
        public const float HGFX_MT_Speed = 0.175f;
        public const float HGFX_MT_ChunkySpeed = 0.097f;
        public const float HGFX_MT_PlanarSpeed = 0.400f;

        /// <summary>
        /// Model IDs are distinct powers of two.
        /// </summary>
        public const int ModelSpectrum48 = 1;
        public const int ModelSpectrum128 = 2;
        public const int ModelDidaktikGama = 4;
        public const int ModelDidaktikGama192 = 8;
        public const int ModelSpectrumLamac528 = 16;
        public const int ModelSpectrumTroller80 = 32;
        public const int ModelSpectrumSparrow48 = 64;
        public const int ModelElement = 128;

        /// <summary>
        /// RAM array page numbers that hold the two 128K ROM images. ChangeHW loads the ROMs into
        /// these pages, so a 128 model allocates 10 pages: 0-7 of RAM plus these two.
        /// </summary>
        public const int ZX128ROMa = 8;
        public const int ZX128ROMb = 9;

        /// <summary>
        /// Values of TapeState; this class sets only TapeStop and TapePlay.
        /// </summary>
        public const int TapeStop = 0;
        public const int TapePlay = 1;
        public const int TapeRewindToStart = 2;

        public const int SelDevElement = 1;
        public const int SelDevMB03 = 0;

        public const int Joystick_Cursor = 0;
        public const int Joystick_Kempston = 1;
        public const int Joystick_Sinclair1 = 2;
        public const int Joystick_Sinclair2 = 3;
        public const int Joystick_Protek = 4;

        /// <summary>
        /// Base CPU clocks of the two timing families; Get_Hz multiplies them by
        /// Z80.Hz_multiplierX.
        /// </summary>
        public const int HZ_128 = 3546900;
        public const int HZ_48 = 3500000;

        public const int ColorModeOriginal = 0;
        public const int ColorModeTiny = 1;
        public const int ColorModeMonochrome = 2;

        /// <summary>
        /// 720 x 576, the size of HGFXVideoPAL and of the mode 7 frame.
        /// </summary>
        private const int PAL_TotalPixels = 414720;
        /// <summary>
        /// 312 lines of 224 T-states. The PAL-buffer modes scale BeamCounter by this to find how
        /// many of their pixels the beam has reached.
        /// </summary>
        private const int PAL_FrameTakts = 69888;

        /// <summary>
        /// Hardware IDs for HW_Enable. They start at 10001 so they never equal a model ID (at most
        /// 128), which lets one switch in HW_Enable accept both kinds.
        /// </summary>
        public const int HW_Divide = 10001;
        public const int HW_MB02 = 10002;
        public const int HW_MB03 = 10003;
        public const int HW_D80 = 10004;
        public const int HW_SAA = 10005;
        public const int HW_AY = 10006;
        public const int HW_BT100 = 10007;
        public const int HW_ExtSRAM = 10008;
        public const int HW_Element = 10009;

        #endregion

        #region ========== DEFAULT COLORS ==========

        /// <summary>
        /// Eight normal colours at level 182, then their bright forms at 255. The renderer's index
        /// is the 3-bit attribute colour plus 8 when the bright bit is set, so attribute 0x42
        /// (bright, ink 2) uses entry 10.
        /// </summary>
        public static Color[] ZXColors = new Color[]{
            Color.FromArgb(0, 0, 0), 
            Color.FromArgb(0, 0, 182), 
            Color.FromArgb(182, 0, 0), 
            Color.FromArgb(182, 0, 182), 
            Color.FromArgb(0, 182, 0), 
            Color.FromArgb(0, 182, 182), 
            Color.FromArgb(182, 182, 0), 
            Color.FromArgb(182, 182, 182), 

            Color.FromArgb(000, 000, 000), 
            Color.FromArgb(000, 000, 255), 
            Color.FromArgb(255, 000, 000), 
            Color.FromArgb(255, 000, 255), 
            Color.FromArgb(000, 255, 000), 
            Color.FromArgb(000, 255, 255), 
            Color.FromArgb(255, 255, 000), 
            Color.FromArgb(255, 255, 255), 
        };
        #endregion


        #region ========== KEYBOARD MATRIX ==========

        //ovládání klávesnice
        public static byte Keyb_FE = 255, Keyb_FD = 255, Keyb_FB = 255, Keyb_F7 = 255, Keyb_EF = 255, Keyb_DF = 255, Keyb_BF = 255, Keyb_7F = 255;
        #endregion

        #region ========= UNIVERSAL MEMORY VARS ===========

        //sdílená paměť - kvůli urychlení běhu emulátoru
        public static int Joystick = 0;

        /// <summary>
        /// The clock answers on low port RTC_PortL when the high nibble of the high byte equals
        /// RTC_PortH. The low nibble of the high byte is the register number, so full port 0xC5EF
        /// reads or writes register 5.
        /// </summary>
        public static bool RTC_enable = true;
        public static int RTC_PortL = 0xEF, RTC_PortH = 0xC0;
        /// <summary>
        /// While true, each level change of port 0xFE bit 3 and each silence longer than 2300
        /// T-states calls RecordWorker.
        /// </summary>
        public static bool AudioRecord = false;
        /// <summary>
        /// Last level of port 0xFE bit 3 seen while recording; WritePort compares each write with
        /// it to find edges.
        /// </summary>
        static bool Save_Hrana = false;
        
        /// <summary>
        /// Port that ReadPort answers with DMA.DMA_IN. WritePort sends DMA writes to port 11
        /// whatever this holds.
        /// </summary>
        public static int DMA_Port = 11;
        
        /// <summary>
        /// Last value stored from a port 0x7FFD write on any model. With LMN128 the renderer reads
        /// its bit 3 to pick the second video page.
        /// </summary>
        public static byte Port7FFD = 0;
        /// <summary>
        /// Set only through full port 0xEFF7 on the Element model when its port 0 is 7. Bit 2 stops
        /// the extra page bits of port 0x7FFD, and bit 1 allows the paging lock.
        /// </summary>
        public static byte PortEFF7 = 0;
        /// <summary>
        /// Last value that reached the 128K paging logic in WritePort.
        /// </summary>
        public static int Last7FFD = 0;
        /// <summary>
        /// Starts at 0xFF, which can never equal Value &amp; 8 (0 or 8). The first port 0x7FFD
        /// write under GigaScreen 3 therefore always flags a change.
        /// </summary>
        public static byte Previous7FFD = 0xFF;
        
        /// <summary>
        /// TimexVideoMode is the last port 0xFF value while TimexVideoEnable is on; its low three
        /// bits choose the screen layout in Ula_Beam_Sync. Bits 3-5 set TimexColInk, and
        /// TimexColPaper is its complement; both stay in the bright half of the colour table.
        /// </summary>
        public static bool TimexVideoEnable = false;
        public static int TimexVideoMode = 0x00;
        public static int TimexColPaper = 15;
        public static int TimexColInk = 0;

        public static bool MB03VideoSLAM = false;
        /// <summary>
        /// Raster line that raises an interrupt on LMN128 machines while nonzero. In mode 7 it is
        /// compared directly with the PAL line; in other modes it is halved first.
        /// </summary>
        public static int HGFX_LineInterrupt = 0;
        /// <summary>
        /// Bank number last chosen through port 0x7FFD or the Lamac register; Element modes can
        /// push it past 7.
        /// </summary>
        public static int RAMpage = 0;
        public static int LamacReg = 0;
        public static bool TrollerReg = false;

        /// <summary>
        /// Bit 0 of the last port 0xFF write on the Gama 192, which swaps the pages of banks 2 and
        /// 3. TrollerRamChange also reads it.
        /// </summary>
        public static byte Port255 = 0;
        /// <summary>
        /// RAM page the standard renderer paths and WriteToVideoram read from. Value 7 makes
        /// Ula_Beam_Sync draw from the second VRAM page.
        /// </summary>
        public static int VideoPage = 1;
        /// <summary>
        /// Set by a port 0x7FFD write with bit 5 set, under the Element modes' own rules. While
        /// set, further 0x7FFD writes change neither Port7FFD nor the paging, until Reset or
        /// ChangeHW clears it.
        /// </summary>
        public static bool RamPage128Blocked = false;
        
        /// <summary>
        /// Border colour 0-7, taken from the low three bits of each port 0xFE write.
        /// </summary>
        public static byte BorderColor = 0;
        /// <summary>
        /// Raised when the visible page changes through port 0x7FFD. The GigaScreen 3 path clears
        /// it when it takes up the new page.
        /// </summary>
        public static bool VRAM_Change = false;

        /// <summary>
        /// Counts of port 0xFE reads since UlaSync last sampled them. They start at 1 and are set
        /// back to 1 after each sample, so UlaSync's divisions never divide by zero.
        /// </summary>
        public static int portCheckA = 1;
        public static int portCheckB = 1;

        public static int NorvinoU_RAM0 = 0xFFD;
        public static int NorvinoU_RAM1 = 0x1FFD;
        public static int NorvinoU_RAM2 = 0x2FFD;
        public static int NorvinoU_RAM3 = 0x3FFD;
        public static int NorvinoU_Video = 0x4FFD;
        public static int NorvinoU_Reg = 0x5FFD;

        /// <summary>
        /// Mouse position in host units. ReadPort divides it by four and casts to a byte, so X 1030
        /// reads as 1 (257 wrapped to a byte).
        /// </summary>
        public static int KempstonMouseX = 0, KempstonMouseY = 0;
        /// <summary>
        /// Button byte returned unchanged at full port 0xFADF.
        /// </summary>
        public static byte KempstonMouseButtons = 0xFF;

        /// <summary>
        /// ColorModeMonochrome makes UlaPlusColorB2UINT return grey values.
        /// </summary>
        public static int SelectedColorMode = 0;

        /// <summary>
        /// UlaPlusPaletteEnable gates ports 0xBF3B and 0xFF3B. ULAplusVideoReg lets selects in
        /// group 0x40 set TimexVideoMode, and UlaPlus_Reg64 is the palette-on flag read back at
        /// register 64.
        /// </summary>
        public static bool UlaPlusPaletteEnable = false;
        public static bool ULAplusVideoReg = false;
        public static int UlaPlus_SelectedReg = 0;
        public static bool UlaPlus_Reg64 = false;

        /// <summary>
        /// Offset of the first bitmap byte of each of the 192 pixel rows; it is filled outside this
        /// class. The renderer adds the column byte pX &gt;&gt; 3 to it.
        /// </summary>
        public static int[] VideoAdressTable = new int[192];
        public static int BeamY = 0;
        public static int BeamX = 0 - 48;

        /// <summary>
        /// Two pages of 640 x 240 colour indices, laid out like XNA.colorData, so the renderer
        /// indexes the overlay and the frame with the same offset. In mode 5 the two pages hold the
        /// two halves of each double-height line.
        /// </summary>
        public static byte[,] HGFXVideo = new byte[2, 153600];
        /// <summary>
        /// One byte per pixel for modes 6-9: 720 x 546, 720 x 576, or, in mode 8, two 360 x 288
        /// pages one after another.
        /// </summary>
        public static byte[] HGFXVideoPAL = new byte[PAL_TotalPixels];
        /// <summary>
        /// 256 palette entries with the colour in the low 24 bits; the renderer ORs in the alpha
        /// byte when it uses them.
        /// </summary>
        public static uint[] HGFX_IndexColors = new uint[256];
        public static int HGFX_enable_Version = 0;//0=ne, 1=originální HGFX, 2=MB03 interní HGFX
        /// <summary>
        /// Full port, high byte included, that turns the version-1 board on and places its windows.
        /// </summary>
        public static int HGFX_ZXPort = 0xFFE3;
        /// <summary>
        /// Set by the first write to HGFX_ZXPort, and cleared by HGFX_Reset. While false,
        /// HGFX_WriteByte and HGFX_ReadByte do nothing and the renderer adds no overlay.
        /// </summary>
        public static bool HGFX_On = false;
        /// <summary>
        /// Start of the 6144-byte window whose CPU writes become pixels.
        /// </summary>
        public static int HGFX_VidAdr = 0;
        /// <summary>
        /// Start of the register window; writes to HGFX_ZXPort move it.
        /// </summary>
        public static int HGFX_RegAdr = 0;
        /// <summary>
        /// Start of the 768-byte palette window, three bytes per entry.
        /// </summary>
        public static int HGFX_IndexesAdr = 0;

        /// <summary>
        /// 16-bit offsets added to pixel positions on write. Values from 32768 up count as
        /// negative, so 0xFFF0 moves 16 pixels left or up. Version 1 adds them without that sign
        /// handling in the 640-wide modes.
        /// </summary>
        public static int HGFX_OffsetX = 0;
        public static int HGFX_OffsetY = 0;

        /// <summary>
        /// Linear addressing: each line is 32 bytes (64 in HiRes) in address order, instead of the
        /// interleaved standard screen order.
        /// </summary>
        public static bool HGFX_LineMode = false;
        /// <summary>
        /// Lets pixel writes reach the whole buffer instead of only the window.
        /// </summary>
        public static bool HGFX_BorderWrite = false;
        /// <summary>
        /// Page that writes go to; HGFX_VisibleVideoram is the page shown.
        /// HGFX_CopyUnselectedVideoram makes HGFX_ReadByte take pixels from the other page.
        /// </summary>
        public static int HGFX_WriteVideoram = 0;
        public static int HGFX_VisibleVideoram = 0;
        public static bool HGFX_CopyUnselectedVideoram = false;
        public static int HGFX_SourceVideoram = 0;
        public static bool HGFX_WindowsEnable = false;
        /// <summary>
        /// When true, positions are shifted by 64 and 24 (32 before doubling in low resolution), so
        /// pixel byte 0 lands at the top-left of the paper area.
        /// </summary>
        public static bool HGFX_AdvPos00 = true;
        public static bool HGFX_HiRes = true;
        /// <summary>
        /// Write mode. 0 clears, 1 and 2 paint set bits with HGFX_SelIndexColor, and 3 and 4 paint
        /// set bits ink and clear bits paper. Mode 3 also pastes what HGFX_ReadByte cached when the
        /// same byte is written back.
        /// </summary>
        public static int HGFX_Mode = 0;
        public static int HGFX_SelIndexColor = 0;
        public static int HGFX_SelPaperIndexColor = 0;
        /// <summary>
        /// Bits of a pixel that carry a fill index in HAM mode 1; the remaining bits carry a direct
        /// colour index.
        /// </summary>
        public static int HGFX_FillMask = 0xFF;
        /// <summary>
        /// Bits of each pixel a write may change: new = (old &amp; ~mask) | (colour &amp; mask).
        /// </summary>
        public static int HGFX_PlanarMask = 0xFF;
        /// <summary>
        /// When true, overlay index 0 lets the standard screen show through in HAM mode 0; when
        /// false, index 0 is drawn as palette entry 0.
        /// </summary>
        public static bool HGFX_ZX2Index0 = true;
        /// <summary>
        /// Checked first by HGFX_WriteByte; false drops every write to all three windows.
        /// </summary>
        public static bool HGFX_WriteToMemEnable = true;

        /// <summary>
        /// Signed 16-bit offsets for HGFX_ReadByte. Version 1 in the 640-wide modes uses only the
        /// low three bits of X, with bit 3 as the sign.
        /// </summary>
        public static int HGFX_ReadOffsetX = 0;
        public static int HGFX_ReadOffsetY = 0;
        /// <summary>
        /// 0 plain indices, 1 fill mode driven by HGFX_FillMask, 2 the six-bit colour-change mode
        /// of HGFX_HAM8_ColorFromByte.
        /// </summary>
        public static int HGFX_HAM = 0;
        /// <summary>
        /// Draws the border from the palette instead of the standard colours.
        /// </summary>
        public static bool HGFX_BorderInColorIndex0 = false;
        public static bool HGFX_ChunkyTransparency = false;

        /// <summary>
        /// While set, offset writes stop copying into HGFX_LockCopyPosX and HGFX_LockCopyPosY, so
        /// version-1 reads keep the earlier position.
        /// </summary>
        public static bool HGFX_LockCopyPos = false;
        public static int HGFX_LockCopyPosX = 0;
        public static int HGFX_LockCopyPosY = 0;

        /// <summary>
        /// Clipping window in buffer pixels that pixel writes respect unless HGFX_BorderWrite is
        /// set. WindowsRecalc derives it from the raw registers.
        /// </summary>
        public static int HGFX_WinX = 64;
        public static int HGFX_WinY = 24;
        public static int HGFX_WinW = 512;
        public static int HGFX_WinH = 192;

        /// <summary>
        /// Window registers as the program wrote them, before WindowsRecalc scales and shifts them.
        /// </summary>
        public static int HGFX_WinXraw = 64;
        public static int HGFX_WinYraw = 24;
        public static int HGFX_WinWraw = 512;
        public static int HGFX_WinHraw = 192;

        /// <summary>
        /// Base of the 64-byte fast-DMA register window. At 0x10000 no 16-bit address reaches it;
        /// FDMA_Transfer moves it there while it runs.
        /// </summary>
        public static int FastDMA_PortAdr = 0x10000;
        /// <summary>
        /// Bytes left to move for the transfer started through register 0; FDMA_Transfer clears it
        /// when done.
        /// </summary>
        public static int FLDIR_LengthT = 0;
        public static bool FDMA24_active = false;
        /// <summary>
        /// RAM page shown while port 0x7FFD bit 3 is clear; VideoRefresh copies this page into
        /// VRAM[0] on 128 models.
        /// </summary>
        public static int VR5 = 5;
        /// <summary>
        /// Copy of HGFX_PlanarMask taken when a buffer reset starts, so mask writes during the
        /// reset don't change which bits it clears.
        /// </summary>
        public static int HGFX_PlanarMaskTemp = 0xFF;
        public static FDMA_def[] FDMA_reg = new FDMA_def[FDMA_Chans];
        /// <summary>
        /// Register set hit by the last FDMA_WriteByte (window offset / 32). It is stored before
        /// the set is checked against FDMA_ActiveChans.
        /// </summary>
        public static int FDMA_Sada = 0;

        /// <summary>
        /// Number of register sets that accept writes; HGFX_Reset sets it back to 1.
        /// </summary>
        public static int FDMA_ActiveChans = 1;

        /// <summary>
        /// Control byte of the last start. Bits 0 and 1 keep the working source or destination
        /// where the last transfer left them, bits 3 and 4 set the float flags, and bit 5 selects
        /// fill mode.
        /// </summary>
        public static int FLDIR_Prefs = 0;
        public static int HGFX_CopyMode = 0;

        /// <summary>
        /// Copy registers as programmed. The working copies below are what HGFX_WriteByte hands on,
        /// and CMODE writes reload them from these.
        /// </summary>
        static int HGFX_CopyFrom = 0;
        static int HGFX_CopyTo = 0;
        static int HGFX_CopyLen = 0;
        
        public static int HGFX_CopyModF = 0, HGFX_CopyModT = 0;
        public static int HGFX_CopyOffF = 0, HGFX_CopyOffT = 0;


        /// <summary>
        /// Working copy registers. Writes to the address bytes update them at once, while a CMODE
        /// write reloads From and To only when its bits 6 and 5 are clear.
        /// </summary>
        public static ushort HGFX_CopyFromT = 0;
        public static ushort HGFX_CopyToT = 0;
        public static ushort HGFX_CopyLenT = 0;

        public static int HGFX_CopyModFT = 0;
        public static int HGFX_CopyModTT = 0;

        /// <summary>
        /// Third address bytes of the copy source and destination, shifted into bits 16-23.
        /// </summary>
        public static byte MB03_WideRAM_From = 0, MB03_WideRAM_To = 0;

        /// <summary>
        /// Next pixel of a running buffer reset. At or above HGFX_FastBufferBound nothing is
        /// running, and the status read returns 0.
        /// </summary>
        public static int HGFX_ResetBuffer_Pos=PAL_TotalPixels;

        public static float HGFX_MT_byteWrite = 0;
        public static float HGFX_MT_byteRead = 0;
       
        /// <summary>
        /// Standard colours as packed values, indexed like ZXColors; they are filled outside this
        /// class.
        /// </summary>
        public static uint[] ZXColorsUINT = new uint[16];

        /// <summary>
        /// Last bytes written to ports 0xFE and 0xFF.
        /// </summary>
        public static byte LastValPort254 = 0, LastValPort255 = 0;


        /// <summary>
        /// -1 until ChangeHW stores a model ID.
        /// </summary>
        public static int SelectedModel = -1;
        /// <summary>
        /// Number of 16 KB pages ChangeHW allocates in Z80.RAM, ROM pages included; RNDfill fills
        /// that many.
        /// </summary>
        public static int RAMpagesTotal = -1;

        /// <summary>
        /// Renderer choice in Ula_Beam_Sync: 1 and 2 high resolution, 5 chunky, 6-9 the per-pixel
        /// PAL buffer, and any other value the standard screen. Reset sets 0.
        /// </summary>
        public static int GraphicsMode = 0;

        /// <summary>
        /// Lets modes 6 and 7 use HAM, lets mode 8 keep full palette indices on write, and lets
        /// mode 8 use HAM 2.
        /// </summary>
        public static bool GraphicsModeEmul=false;

        /// <summary>
        /// The time counter is TimeCounterAcc plus the cycles since TimeCounterCycleMark times the
        /// current divider; ChangeHZ moves both on a speed change.
        /// </summary>
        public static long TimeCounterAcc = 0;
        public static long TimeCounterCycleMark = 0;
        public static long TimeCounterTcTemp = 0;
        public static long TimeCounterMsTemp = 0;
        /// <summary>
        /// Maps the row bits of a bitmap address (address &gt;&gt; 5) to the pixel line; Init fills
        /// it.
        /// </summary>
        private static byte[] LineTable = new byte[192];

        /// <summary>
        /// Lets UlaSync start and stop the tape from the rate of port 0xFE reads.
        /// </summary>
        public static bool AutoPlay = true;
        /// <summary>
        /// Countdowns of UlaSync's two sampling windows and the shared count of hits in a row.
        /// </summary>
        private static int SecTimA = 1, SecTimB = 1, SecTimC = 0;

        public static byte uKeyStat = 0;
        public static byte uScanCode = 0;

        public static bool FlashLoadSave = true;

        public static byte[] ROM_DivIDE;
        /// <summary>
        /// Sparrow ROM pages indexed [page, byte]; SparrowRomLoad creates it.
        /// </summary>
        public static byte[,] ROM_Sparrow;
        public static Bitmap PrinterPaper;

        /// <summary>
        /// Three 8-bit latches answering on ports 0x1F, 0x3F and 0x5F, and their control byte on
        /// 0x7F.
        /// </summary>
        public static byte MHB_A;
        public static byte MHB_B;
        public static byte MHB_C;
        public static byte MHB_CWR = 0;

        /// <summary>
        /// Clock control registers 13, 14 and 15.
        /// </summary>
        private static byte RTC_CD = 0;
        private static byte RTC_CE = 0;
        private static byte RTC_CF = 0;
        /// <summary>
        /// Time of the last timed register 13 read; RTC_Read measures periods from it.
        /// </summary>
        private static DateTime RTC_OldTime = DateTime.Now;

        /// <summary>
        /// Paper and ink nibbles of the last HRTC attribute read.
        /// </summary>
        public static int HRTCpaper = 0, HRTCink = 0;

        /// <summary>
        /// 12-hour value for each hour 0-23: 0 and 12 become 12, and 13 becomes 1.
        /// </summary>
        static int[] AmPm = new int[]{
            12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 
            12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11};


        #region >>>>>   TAPE CONTROL VARIABLES   <<<<<
        /// <summary>
        /// The tape's blocks; null while no tape is loaded.
        /// </summary>
        public static TzxDef[] TapeBlocks = null;
        public static TzxDef[] TapeClipboard = null;

        /// <summary>
        /// Index of the next byte of the current block to send.
        /// </summary>
        public static int TapeBlockPosition = 0;
        /// <summary>
        /// Byte being sent, shifted left after each bit.
        /// </summary>
        private static byte TapeSendByte = 0;
        /// <summary>
        /// Bits left plus one; state 6 decrements it before each bit.
        /// </summary>
        private static int TapeBits = 0;
        /// <summary>
        /// Pilot waves left in the current block.
        /// </summary>
        public static int TapeTimer;
        public static DateTime LoadTime;

        /// <summary>
        /// Input levels ReadPort ORs into port 0xFE. Tape playback sets Mic 0x40 and Ear 0x20, or
        /// both 0, while a port 0xFE write sets Ear to 0x40 or 0.
        /// </summary>
        public static int Mic = 0, Ear = 0;
        /// <summary>
        /// Speaker level from port 0xFE: 0x10 from bit 4, plus 0x08 from bit 3 while
        /// Audio.TapeSoundEnable.
        /// </summary>
        public static int OutputBeeperAudio = 0;

        /// <summary>
        /// When set, blocks run with Z80.MegaTurbo on.
        /// </summary>
        public static bool FastLoadingEnabled = false;
        public static int TapeState = 0;
        /// <summary>
        /// Progress through the current block in percent. Zero also tells UlaSync that no block is
        /// part sent.
        /// </summary>
        public static double TapeBlockProcent = 0;
        /// <summary>
        /// Index into TapeBlocks. Past the end the tape is finished, unless TapeAutoRewind sends it
        /// back to 0.
        /// </summary>
        public static int TapeBlockNo = 0;//cislo ukladaneho bloku, nebo kam se ma skocit
        /// <summary>
        /// State of LoadSaveTapeWave; 0 starts a block and TapeControl_Play sets it back there.
        /// </summary>
        public static int TapeWaveGen = 0;

        #endregion

        /// <summary>
        /// When set, running past the last block goes back to block 0.
        /// </summary>
        public static bool TapeAutoRewind = false;

        /// <summary>
        /// Paper and ink of the current cell: C1 for the main page, C2 for the key-layer page. The
        /// attribute helpers set them before each group of pixels.
        /// </summary>
        private static uint C1Paper = 0, C1Ink = 0;
        private static uint C2Paper = 0, C2Ink = 0;

        static Random RND = new Random();

        public static int SET4 = 0;

        /// <summary>
        /// BeamCounter value from which the frame interrupt is raised.
        /// </summary>
        public static int InterruptStart8 = 40;
        /// <summary>
        /// T-states since the frame began, advanced in steps of 4 by the renderer.
        /// </summary>
        private static int BeamCounter = 0;
        /// <summary>
        /// Byte an unclaimed port read returns: the renderer sets 0 while in paper and 255 in
        /// border.
        /// </summary>
        public static byte LastByteUlaReading = 0xFF;

        /// <summary>
        /// T-states counted since the last edge while recording.
        /// </summary>
        static int Save_DelkaHrany = 0;
    

        /// <summary>
        /// Blocks recorded so far; RecordWorker appends to it.
        /// </summary>
        public static TzxDef[] SaveRecord=null;
        /// <summary>
        /// Edge lengths in T-states of the block being recorded.
        /// </summary>
        public static List<int> RecordedData;

        /// <summary>
        /// 64 palette bytes for the UlaPlus palette; Reset creates them with the default table.
        /// </summary>
        public static byte[] UlaPlusColors;
        /// <summary>
        /// Frame counter for the flash phase.
        /// </summary>
        public static byte FlashTimer = 0;

        /// <summary>
        /// Beam line plus 9, wrapped at 313, compared with half of HGFX_LineInterrupt.
        /// </summary>
        public static int HGFX_BeamY = 0;

        /// <summary>
        /// Pixels of the PAL buffer converted so far this frame; VideoSyncReset sets it to 0.
        /// </summary>
        static int PAL_PixelsWritten = 0;
        public static int PAL_BeamX = 0;
        public static int PAL_BeamY = 0;

        /// <summary>
        /// Running colour of HAM mode 2, carried from pixel to pixel; the border steps set it to
        /// opaque black.
        /// </summary>
        static uint HAMclr = 0;
        /// <summary>
        /// Fill index of HAM mode 1, carried from pixel to pixel and across frames.
        /// </summary>
        static int FILLclr = 0x01;
        /// <summary>
        /// T-states received but not yet drawn; the remainder carries over between calls.
        /// </summary>
        static float TaktsToDraw = 0;

        /// <summary>
        /// 48 or 128 timing chosen by VideoSyncReset. 128 timing uses 228-T-state lines and its own
        /// paper window.
        /// </summary>
        public static int TimingMachine = 0;
        /// <summary>
        /// Timing models of other machines (Scorpion, 128K, +2A, +3) that Z80.WriteToVideoram names;
        /// no model here selects them, so every model here takes its default VRAM mirror.
        /// </summary>
        public const int MODEL_SCO = -1, MODEL_128 = -2, MODEL_PLU3 = -3, MODEL_PL3 = -4;

        /// <summary>
        /// Set once the one-shot interrupt has fired this frame; VideoSyncReset clears it.
        /// </summary>
        static bool InterruptProbehl = false;

        /// <summary>
        /// CPU thread, created and started by the first Reset.
        /// </summary>
        public static Thread CPUrun;

        #endregion

        /// <summary>
        /// Pixels a buffer reset must clear in the current mode: 720 x 546, 720 x 576, 360 x 288,
        /// or 640 x 240 for the paged buffer.
        /// </summary>
        public static int HGFX_FastBufferBound()
        {
            switch (GraphicsMode)
            {
                case 6: return 393120;
                case 7: return PAL_TotalPixels;
                case 8:
                case 9: return 103680;
                default: return 153600;
            }
        }

        /// <summary>
        /// Steps the buffer reset that a register 2 write starts: one pixel a T-state of the current
        /// mode's buffer, up to its bound, is cleared under the planar mask that the reset started
        /// with (both planes in mode 5, whose lines alternate between them).
        /// </summary>
        public static void HGFX_ResetBuffer_Step(int Tacts)
        {
            int bound = HGFX_FastBufferBound();
            // Bits outside the planar mask survive: with mask 0x0F a pixel 0x5A becomes 0x50.
            byte keep = (byte)(HGFX_PlanarMaskTemp ^ 0xFF);
            // Mode 8 keeps two 360 x 288 pages in one array, so the written page starts at 103680
            // times its number.
            int offset = GraphicsMode == 8 ? HGFX_WriteVideoram * 103680 : 0;
            // Clears one pixel per T-state until the T-states or the buffer run out. The position
            // is kept, so the next call goes on where this one stopped.
            for (; Tacts > 0 && HGFX_ResetBuffer_Pos < bound; Tacts--, HGFX_ResetBuffer_Pos++)
            {
                // Modes 6 and up use the byte-per-pixel PAL buffer; the others use the paged 640 x
                // 240 buffer.
                if (GraphicsMode >= 6)
                    HGFXVideoPAL[offset + HGFX_ResetBuffer_Pos] &= keep;
                else
                {
                    HGFXVideo[HGFX_WriteVideoram, HGFX_ResetBuffer_Pos] &= keep;
                    if (GraphicsMode == 5) HGFXVideo[HGFX_WriteVideoram ^ 1, HGFX_ResetBuffer_Pos] &= keep;
                }
            }
        }

        /// <summary>
        /// Scale from CPU cycles to counter units for a speed multiplier. Multiplier times divider
        /// is 32 for 1, 2, 4 and 8, and 30 for 6. Other values use 32 / multiplier rounded down: 3
        /// gives 10, and anything above 16 gives 1.
        /// </summary>
        public static int TimeCounterDivider(int Multiplier)
        {
            switch (Multiplier)
            {
                case 1: return 32;
                case 2: return 16;
                case 4: return 8;
                case 6: return 5;
                case 8: return 4;

                default:
                    return Math.Max(1, 32 / Multiplier);
            }
        }

        /// <summary>
        /// Counter value now: the value banked at the last speed change plus the cycles since then
        /// times the current divider.
        /// </summary>
        public static long GetTimeCounter()
        {
            return TimeCounterAcc + ((Z80.CycleAll - TimeCounterCycleMark) * TimeCounterDivider(Z80.Hz_multiplierX));
        }

        /// <summary>
        /// Banks the count at the old divider before switching, so the counter neither jumps nor
        /// runs back. Example: at multiplier 1 with 100 cycles since the mark, 3200 goes into the
        /// bank before multiplier 2 applies.
        /// </summary>
        public static void ChangeHZ(int Multiplier)
        {
            TimeCounterAcc = GetTimeCounter();
            TimeCounterCycleMark = Z80.CycleAll;
            
            Z80.Hz_multiplierX = Multiplier;
            // Ula_Beam_Sync multiplies its T-states by this, so the raster counts base-speed
            // T-states whatever the CPU multiplier.
            invHz = 1f / Z80.Hz_multiplierX;
            
        }

        /// <summary>
        /// Puts the graphics board, its copy registers and the fast-DMA sets back to their start
        /// state, and blanks both pixel buffers and the palette.
        /// </summary>
        public static void HGFX_Reset()
        {
            // Stops any fast mode the CPU side runs during a buffer reset.
            Z80.HGFX_FastMode = 0;
            FDMA_reg[0] = new FDMA_def();
            FDMA_reg[1] = new FDMA_def();
            FDMA_reg[2] = new FDMA_def();
            FDMA_reg[3] = new FDMA_def();
            FDMA_ActiveChans = 1;
            gZXI_Ports[64] = 0;

            HGFX_On = false;
            // Default windows: pixels from 0x4000, registers at 0x5B00 and palette at 0x5C00, the
            // same places a first port write of 0x40 would choose.
            HGFX_VidAdr = 0x4000;
            HGFX_RegAdr = 0x5B00;
            HGFX_IndexesAdr = 0x5C00;
            HGFX_OffsetX = 0;
            HGFX_OffsetY = 0;
            HGFX_LineMode = false;
            HGFX_BorderWrite = false;
            HGFX_WriteVideoram = 0;
            HGFX_VisibleVideoram = 0;
            HGFX_CopyUnselectedVideoram = false;
            HGFX_AdvPos00 = true;
            // Mode 1: set bits paint HGFX_SelIndexColor.
            HGFX_Mode = 1;
            HGFX_SelIndexColor = 0;
            HGFX_SelPaperIndexColor = 0;
            HGFX_FillMask = 0xFF;
            HGFX_PlanarMask = 0xFF;
            HGFX_BorderInColorIndex0 = false;
            HGFX_ZX2Index0 = true;
            HGFX_HAM = 0;
            HGFX_ReadOffsetX = 0;
            HGFX_ReadOffsetY = 0;
            HGFX_AdvPos00 = true;
            HGFX_HiRes = false;
            HGFX_LockCopyPos = false;
            HGFX_LockCopyPosX = HGFX_LockCopyPosY = 0;
            HGFX_CopyMode = 0;

            // Programmed and working copy registers are cleared together, so a later CMODE write
            // finds no stale values.
            HGFX_CopyFromT = (ushort)(HGFX_CopyFrom = 0);
            HGFX_CopyToT = (ushort)(HGFX_CopyTo = 0);
            HGFX_CopyLenT = (ushort)(HGFX_CopyLen = 0);
            HGFX_CopyModF = HGFX_CopyModFT = 0;
            HGFX_CopyModT = HGFX_CopyModTT = 0;
            HGFX_CopyOffF = HGFX_CopyOffT = 0;
            FLDIR_LengthT = 0;

            // Clears both 153600-byte pages of the two-dimensional array.
            for (int j = 0; j < HGFXVideo.Length / 2; j++)
            {
                HGFXVideo[0, j] = 0;
                HGFXVideo[1, j] = 0;
            }
            Array.Clear(HGFXVideoPAL, 0, HGFXVideoPAL.Length);
            for (int j = 0; j < HGFX_IndexColors.Length; j++) HGFX_IndexColors[j] = 0;

            // The largest bound of HGFX_FastBufferBound, so no reset reads as running in any mode.
            HGFX_ResetBuffer_Pos = PAL_TotalPixels;
            // 0 turns the line interrupt off.
            HGFX_LineInterrupt = 0;
            HGFX_ChunkyTransparency = false;
        }

        /// <summary>
        /// Answers an IN from low byte Port with high byte Mask. Checks run in a fixed order, and
        /// the first that claims the port returns, so an earlier device hides a later one on the
        /// same port. A port no check claims returns LastByteUlaReading.
        /// </summary>
        public static byte ReadPort(int Port, int Mask)
        {
            // Example: Mask 0xBF and Port 0xFD give 0xBFFD.
            int FullPort = (Mask << 8) + Port;

            // Checked before any model test, so port 0xE3 always reads the Element control
            // register.
            if (Port == 0xE3) return Element.Div_ControlRegister;

            // Mouse: high byte 0xFB gives X and 0xFF gives Y, both in quarter units with Y
            // inverted (Y 40 reads 245), and 0xFA gives the buttons. Other high bytes fall
            // through.
            if (Port == 0xDF)
            {
                switch (Mask)
                {
                    case 0xFB:
                        return (byte)(KempstonMouseX / 4);
                    case 0xFF:
                        return (byte)((byte)(KempstonMouseY / 4) ^ 0xFF);
                    case 0xFA:
                        return KempstonMouseButtons;
                }
            }

            if (Port == 0xFE)
            {
                // Counts keyboard reads for UlaSync's tape detection.
                portCheckA++;
                portCheckB++;
                // Starts with all five key bits up. Each zero bit in the high byte selects one
                // half-row, and its pressed keys (0 bits) clear bits. Mask 0xFE reads only
                // Keyb_FE; mask 0x00 merges all eight rows.
                byte keys = 0x1F;
                if ((Mask & 0x01) == 0) keys &= Keyb_FE;
                if ((Mask & 0x02) == 0) keys &= Keyb_FD;
                if ((Mask & 0x04) == 0) keys &= Keyb_FB;
                if ((Mask & 0x08) == 0) keys &= Keyb_F7;
                if ((Mask & 0x10) == 0) keys &= Keyb_EF;
                if ((Mask & 0x20) == 0) keys &= Keyb_DF;
                if ((Mask & 0x40) == 0) keys &= Keyb_BF;
                if ((Mask & 0x80) == 0) keys &= Keyb_7F;
                // Tape input: with Mic 0x40, Ear 0x20 and no key down, 0x1F | 0x60 = 0x7F, which
                // the XOR turns into 0xDF. With both at 0 the result is 0xBF.
                keys |= (byte)Mic;
                keys |= (byte)Ear;
                keys ^= 0xA0;
                return keys;
            }

            // UlaPlus data port: register 64 reads back the palette flag, and others read the
            // palette byte of the selected register & 0x3F.
            if (UlaPlusPaletteEnable && FullPort == 0xFF3B)
            {
                if (UlaPlus_SelectedReg == 64) return (byte)(UlaPlus_Reg64 ? 1 : 0);
                return UlaPlusColors[UlaPlus_SelectedReg & 0x3F];
            }

            // MB03 and Element return -1 for ports they don't handle, and the search then goes on.
            if (MB03.Enable)
            {
                int val = MB03.ReadPort(Mask, Port);
                if (val != -1) return (byte)val;
            }

            if (SelectedModel == ModelElement)
            {
                int val = Element.ReadPort(Mask, Port);
                if (val != -1) return (byte)val;
            }

            // When bits 7, 6, 5 and 2 of the control byte read 1, 0, 0, 0, the BT100 input is
            // latched before the reads below. Bit 1 makes port 0x3F an input, bit 0 the low nibble
            // of 0x5F, bit 3 its high nibble, and, for any other port, bit 4 the whole of MHB_A.
            if (BT100controler.Enabled && (MHB_CWR & 0xE4) == 0x80)
            {
                byte input = (byte)BT100controler.PortIn(Port);
                switch (Port)
                {
                    case 0x3F:
                        if ((MHB_CWR & 0x02) != 0) MHB_B = input;
                        break;
                    case 0x5F:
                        if ((MHB_CWR & 0x01) != 0)
                        {
                            MHB_C &= 0xF0;
                            MHB_C |= (byte)(input & 0x0F);
                        }
                        if ((MHB_CWR & 0x08) != 0)
                        {
                            MHB_C &= 0x0F;
                            MHB_C |= (byte)(input & 0xF0);
                        }
                        break;
                    default:
                        if ((MHB_CWR & 0x10) != 0) MHB_A = input;
                        break;
                }
            }

            // The latches answer on these four ports on every model whose earlier checks let the
            // read get this far.
            if (Port == 0x1F) return MHB_A;
            if (Port == 0x3F) return MHB_B;
            if (Port == 0x5F) return MHB_C;
            if (Port == 0x7F) return MHB_CWR;

            // Timex mode read-back; it comes before the sound chip on port 0xFF.
            if (TimexVideoEnable && Port == 0xFF) return (byte)TimexVideoMode;

            // Full port 0x00FF also reads the sound chip when the Timex read above hasn't taken
            // it.
            if (AYchip_Enable && (FullPort == 0xFFFD || FullPort == 0xFF))
                return (byte)Audio.AY_ReadPort();

            // Disk controller registers: (Port >> 1) & 3 maps 0x81, 0x83, 0x85 and 0x87 to 0, 1, 2
            // and 3.
            if (D80.Enable)
            {
                switch (Port)
                {
                    case 0x81:
                    case 0x83:
                    case 0x85:
                    case 0x87:
                        return WD2797.Read((Port >> 1) & 3);
                }
            }

            if (DMA.DMA_enable && Port == DMA_Port) return DMA.DMA_IN;

            // Example: port 0xEF with high byte 0xC5 reads register 5 while RTC_PortH is 0xC0.
            if ((RTC_enable || LMN128) && Port == RTC_PortL && RTC_PortH == (Mask & 0xF0))
                return RTC_Read(Mask & 0x0F);

            // LMN128 machines also reach the clock at port 3 with any high nibble.
            if (LMN128 && Port == 3) return RTC_Read(Mask & 0x0F);

            if (DivIDE.Enable)
            {
                if (Port == 0xA3) return DivIDE.RegR_163();
                if (Port == 0xA7) return DivIDE.RegR_167();
                if (Port == 0xAB) return DivIDE.RegR_171();
                if (Port == 0xAF) return DivIDE.RegR_175();
                if (Port == 0xB3) return DivIDE.RegR_179();
                if (Port == 0xB7) return DivIDE.RegR_183();
                if (Port == 0xBB) return DivIDE.RegR_187();
                if (Port == 0xBF) return DivIDE.RegR_191();
            }

            // Status of the version-1 board: 1 while a buffer reset is still clearing pixels, 0
            // once done.
            if (HGFX_enable_Version == 1 && FullPort == HGFX_ZXPort)
                return (byte)(HGFX_ResetBuffer_Pos < HGFX_FastBufferBound() ? 1 : 0);

            // Sound co-processor: 0xBB reads its status byte, and 0xB3 returns its output byte and
            // clears status bit 7, which a write to 0xB3 sets.
            if (GS_Z80.Enable)
            {
                if (Port == 0xBB) return GS_Z80.IOport[4];
                if (Port == 0xB3)
                {
                    byte data = GS_Z80.IOport[3];
                    GS_Z80.IOport[4] &= 0x7F;
                    return data;
                }
            }

            // Unclaimed port: the byte the raster last left, 0 in paper and 255 in border.
            return LastByteUlaReading;
        }

        /// <summary>
        /// Handles an OUT to low byte Port with high byte Mask. Unlike ReadPort, most handlers fall
        /// through, so one write can reach several devices. Port 0xFE, a TurboSound chip select,
        /// UlaPlus data, the version-1 graphics port and a co-processor command at 0xBB return
        /// early.
        /// </summary>
        public static void WritePort(int Port, byte Value, int Mask)
        {
            int FullPort = (Mask << 8) + Port;

            // Port 0xFF, any high byte; the selected model decides who owns it.
            if (Port == 0xFF)
            {
                LastValPort255 = Value;
                switch (SelectedModel)
                {
                    // Gama 192: bit 0 maps page 11 into bank 2 and, when the bank number is even,
                    // 10 + bank / 2 into bank 3 (bank 4 gives 12). Clearing it maps page 2 and
                    // page bank / 2.
                    case ModelDidaktikGama192:
                        Port255 = (byte)(Value & 1);
                        if ((Port255 & 1) == 1)
                        {
                            Z80.RamMap[2] = 11;
                            if ((RAMpage & 1) == 0) Z80.RamMap[3] = 10 + ((RAMpage & 7) >> 1);
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                            if ((RAMpage & 1) == 0) Z80.RamMap[3] = (RAMpage & 7) >> 1;
                        }
                        break;

                    case ModelSpectrumTroller80:
                        TrollerReg = true;
                        break;

                    default:
                        // SAA chip: high byte 1 selects a register and 0 writes it. With MB03 on,
                        // bit 2 of MB03.mZXI_Ports[1] must also be set.
                        if (Audio.SAA_Enable && (!MB03.Enable || (MB03.mZXI_Ports[1] & 4) == 4))
                        {
                            if (Mask == 1) Audio.SAA.WriteSelectRegister(Value);
                            else if (Mask == 0) Audio.SAA.WriteRegister(Value);
                        }
                        if (TimexVideoEnable)
                        {
                            TimexVideoMode = Value;
                            // Example: value 0x10 gives ink (0x10 >> 3) | 8 = 10 and paper (10 ^
                            // 7) | 8 = 13.
                            TimexColInk = ((Value & 0x38) >> 3) | 8;
                            TimexColPaper = (TimexColInk ^ 7) | 8;
                        }
                        break;
                }
            }

            if (Port == 0xFE)
            {
                LastValPort254 = Value;
                // Border in bits 0-2, speaker in bit 4, tape output in bit 3.
                BorderColor = (byte)(Value & 7);
                if ((Value & 0x10) == 0)
                {
                    Ear = 0;
                    OutputBeeperAudio = 0;
                }
                else
                {
                    Ear = 0x40;
                    OutputBeeperAudio = 0x10;
                }
                if (Audio.TapeSoundEnable && (Value & 0x08) != 0) OutputBeeperAudio |= 0x08;

                // Each level change of bit 3 ends an edge; RecordWorker stores its length or,
                // after a long gap, turns the stored edges into a block.
                if (AudioRecord)
                {
                    bool hrana = (Value & 0x08) != 0;
                    if (Save_Hrana != hrana)
                    {
                        Save_Hrana = hrana;
                        RecordWorker();
                    }
                }
                // Port 0xFE reaches nothing else.
                return;
            }

            // Control port. With bit 7 clear, bits 1-3 choose one bit of MHB_C and bit 0 sets or
            // clears it (0x05 sets bit 2). With bit 7 set, the value becomes the control byte and
            // goes to the BT100.
            if (Port == 0x7F)
            {
                if ((Value & 0x80) == 0)
                {
                    byte bit = (byte)(1 << ((Value >> 1) & 7));
                    MHB_C &= (byte)(bit ^ 0xFF);
                    if ((Value & 1) != 0) MHB_C |= bit;
                }
                else
                {
                    MHB_CWR = Value;
                    if (BT100controler.Enabled) BT100controler.PortOut(0x7F, Value);
                }
            }

            // With that control layout, writes load the latches whose direction bits are clear,
            // and the BT100 sees each of them.
            if ((MHB_CWR & 0xE4) == 0x80)
            {
                if (Port == 0x5F)
                {
                    if ((MHB_CWR & 0x01) == 0)
                    {
                        MHB_C &= 0xF0;
                        MHB_C |= (byte)(Value & 0x0F);
                    }
                    if ((MHB_CWR & 0x08) == 0)
                    {
                        MHB_C &= 0x0F;
                        MHB_C |= (byte)(Value & 0xF0);
                    }
                    if (BT100controler.Enabled) BT100controler.PortOut(Port, Value);
                }
                if (Port == 0x3F && (MHB_CWR & 0x02) == 0)
                {
                    MHB_B = Value;
                    if (BT100controler.Enabled) BT100controler.PortOut(Port, Value);
                }
                if (Port == 0x1F && (MHB_CWR & 0x10) == 0)
                {
                    MHB_A = Value;
                    if (BT100controler.Enabled) BT100controler.PortOut(Port, Value);
                }
            }

            // Values 0xFD-0xFF at full port 0xFFFD pick a TurboSound chip (0xFF gives 0, 0xFE 1,
            // 0xFD 2) and go no further.
            if (Audio.TurboSound_Enable && FullPort == 0xFFFD && Value >= 0xFD)
            {
                Audio.TurboSound_chip_sel = 3 - (Value & 3);
                return;
            }

            // Bit 6 of the high byte clear (0xBFFD) writes data, and set (0xFFFD) selects a
            // register.
            if (AYchip_Enable && Port == 0xFD)
            {
                if ((Mask & 0x40) == 0) Audio.AY_WritePort(0xBF, Value);
                if ((Mask & 0x40) == 0x40) Audio.AY_WritePort(0xFD, Value);
            }

            // Only the top two address bits decode 0x7FFD here, so high bytes 0x7F and 0x5F both
            // give 0x40.
            int MaskHi = Mask & 0xC0;

            if (Port == 0xF7 && Mask == 0xEF && SelectedModel == ModelElement && Element.eZXI_Ports[0] == 7)
                PortEFF7 = Value;

            // A value of 0x7F leaves Port7FFD unchanged. With GigaScreen 3 on MB03 or Element, a
            // change of bit 3 raises XNA.Multicolor_change.
            if (Port == 0xFD && MaskHi == 0x40 && Value != 0x7F && !RamPage128Blocked)
            {
                Port7FFD = Value;
                if ((MB03.Enable || SelectedModel == ModelElement) && GigaScreen == 3 && Previous7FFD != (Value & 8))
                {
                    XNA.Multicolor_change = true;
                    Previous7FFD = (byte)(Value & 8);
                }
            }

            // 128K paging for the 128, the Gama 192, and Element while its timing is not 48K.
            if (SelectedModel == ModelSpectrum128 || SelectedModel == ModelDidaktikGama192 || (SelectedModel == ModelElement && TimingMachine != ModelSpectrum48))
            {
                if (Port == 0xFD && MaskHi == 0x40 && !RamPage128Blocked)
                {
                    Last7FFD = Value;
                    // Bank in bits 0-2. Element mode 6 moves bits 6-7 to 3-4 (0x47 gives 15), and
                    // mode 7 moves bits 5-7 to 3-5 unless PortEFF7 bit 2 is set. Bit 5 locks
                    // paging, except that in mode 7 PortEFF7 bit 1 must also be set.
                    RAMpage = Value & 7;
                    if (SelectedModel == ModelElement && TimingMachine != ModelSpectrum48)
                    {
                        switch (Element.eZXI_Ports[0])
                        {
                            case 6:
                                RAMpage |= (Value & 0xC0) >> 3;
                                if ((Value & 0x20) != 0) RamPage128Blocked = true;
                                break;
                            case 7:
                                if ((PortEFF7 & 4) == 0) RAMpage |= (Value & 0xE0) >> 2;
                                if ((Value & 0x20) != 0 && (PortEFF7 & 2) == 2) RamPage128Blocked = true;
                                break;
                            default:
                                if ((Value & 0x20) != 0) RamPage128Blocked = true;
                                break;
                        }
                    }
                    else if ((Value & 0x20) != 0)
                    {
                        RamPage128Blocked = true;
                    }

                    // Bank 3 shows the selected page.
                    Z80.RamMap[3] = RAMpage;

                    if (SelectedModel == ModelDidaktikGama192)
                    {
                        if ((Port255 & 1) == 1)
                        {
                            Z80.RamMap[2] = 11;
                            if ((Value & 1) == 0) Z80.RamMap[3] = 10 + ((Value & 7) >> 1);
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                        }
                    }

                    // Bit 4 picks which ROM image sits in bank 0; Element also mirrors it in
                    // FlashArea while FlashArea is below 5.
                    if ((Value & 0x10) == 0)
                    {
                        Z80.RamMap[0] = ZX128ROMa;
                        if (Element.eZXI_Ports[0] != 0 && Element.FlashArea < 5) Element.FlashArea = 0;
                    }
                    else
                    {
                        Z80.RamMap[0] = ZX128ROMb;
                        if (Element.eZXI_Ports[0] != 0 && Element.FlashArea < 5) Element.FlashArea = 1;
                    }

                    // Bit 3 picks the screen page, VR5 or 7, raising VRAM_Change only when the
                    // page really changes.
                    if ((Value & 0x08) == 0)
                    {
                        if (VideoPage != VR5)
                        {
                            VideoPage = VR5;
                            VRAM_Change = true;
                        }
                    }
                    else if (VideoPage != 7)
                    {
                        VideoPage = 7;
                        VRAM_Change = true;
                    }
                }
            }

            if (SelectedModel == ModelSpectrumLamac528 && Port == 0xFD) MemoryExpansionLamac(Value);

            if (D80.Enable)
            {
                switch (Port)
                {
                    case 0x81:
                    case 0x83:
                    case 0x85:
                    case 0x87:
                        WD2797.Write((Port >> 1) & 3, Value);
                        break;
                    case 0x89:
                        D80.WritePort137(Value);
                        break;
                }
            }

            // Covox needs MB03 with port bit 3, or Element with port 2 bit 2. Ports 0x0F and 0x1F
            // drive left, 0x4F and 0x5F right, and 0x3F both, each value placed in the high byte
            // of a 16-bit sample (0x80 becomes 0x8000).
            if (Audio.Covox_Enable && ((MB03.Enable && (MB03.mZXI_Ports[1] & 8) != 0) || (SelectedModel == ModelElement && (Element.eZXI_Ports[2] & 4) != 0)))
            {
                switch (Port)
                {
                    case 0x0F:
                    case 0x1F:
                        Audio.CovoxL = Value << 8;
                        break;
                    case 0x3F:
                        Audio.CovoxL = Value << 8;
                        Audio.CovoxR = Value << 8;
                        break;
                    case 0x4F:
                    case 0x5F:
                        Audio.CovoxR = Value << 8;
                        break;
                }
            }

            // DMA writes always use port 11.
            if (DMA.DMA_enable && Port == 11) DMA.WritePort(Value);

            // UlaPlus: 0xBF3B selects a register. With ULAplusVideoReg, a select in group 0x40
            // (0x40-0x7F) also sets the Timex mode from bits 0-5.
            if (UlaPlusPaletteEnable)
            {
                switch (FullPort)
                {
                    case 0xBF3B:
                        UlaPlus_SelectedReg = Value;
                        if (ULAplusVideoReg && (Value & 0xC0) == 0x40) TimexVideoMode = Value & 0x3F;
                        break;
                    case 0x3B:
                    case 0xFF3B:
                        // Data for a group-0x40 register sets the palette flag from bit 0; for any
                        // other register it writes palette entry reg & 0x3F.
                        if ((UlaPlus_SelectedReg & 0xC0) == 0x40)
                        {
                            UlaPlus_Reg64 = (Value & 1) != 0;
                            return;
                        }
                        UlaPlusColors[UlaPlus_SelectedReg & 0x3F] = Value;
                        return;
                }
            }

            // Same clock decoding as ReadPort.
            if ((RTC_enable || LMN128) && Port == RTC_PortL && RTC_PortH == (Mask & 0xF0))
                RTC_Write(Mask & 0x0F, Value);

            if (LMN128 && Port == 3) RTC_Write(Mask & 0x0F, Value);

            if (DivIDE.Enable)
            {
                if (Port == 0xE3) DivIDE.Port_ConReg(Value);
                if (Port == 0xA3) DivIDE.RegW_163(Value);
                if (Port == 0xA7) DivIDE.RegW_167(Value);
                if (Port == 0xAB) DivIDE.RegW_171(Value);
                if (Port == 0xAF) DivIDE.RegW_175(Value);
                if (Port == 0xB3) DivIDE.RegW_179(Value);
                if (Port == 0xB7) DivIDE.RegW_183(Value);
                if (Port == 0xBB) DivIDE.RegW_187(Value);
                if (Port == 0xBF) DivIDE.RegW_191(Value);
            }

            // Model paging after the latch writes above: a write to 0x7F or 0x5F re-reads MHB_C
            // bit 0 to put pages 4-5 or 2-3 into banks 2-3.
            switch (SelectedModel)
            {
                case ModelDidaktikGama:
                    if (Port == 0x7F || Port == 0x5F)
                    {
                        if ((MHB_C & 1) == 1)
                        {
                            Z80.RamMap[2] = 4;
                            Z80.RamMap[3] = 5;
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                            Z80.RamMap[3] = 3;
                        }
                    }
                    break;
                case ModelElement:
                    if (Element.eZXI_Ports[0] == 9 && (Port == 0x7F || Port == 0x5F))
                    {
                        if ((MHB_C & 1) == 1)
                        {
                            Z80.RamMap[2] = 4;
                            Z80.RamMap[3] = 5;
                        }
                        else
                        {
                            Z80.RamMap[2] = 2;
                            Z80.RamMap[3] = 3;
                        }
                    }
                    break;
                // Sparrow: port 0xD5 picks ROM page 0-7 for bank 0.
                case ModelSpectrumSparrow48:
                    if (Port == 0xD5) Z80.RamMap[0] = Value & 7;
                    break;
            }

            // Version-1 graphics port. Value 0 resets the board first, which turns it off, so the
            // same write turns it on with pixels at 0. The first write sets pixels at value * 256
            // and registers 27 pages higher (0x40 gives 0x4000 and 0x5B00). Later writes move only
            // the registers.
            if (HGFX_enable_Version == 1 && FullPort == HGFX_ZXPort)
            {
                if (Value == 0) HGFX_Reset();
                if (!HGFX_On)
                {
                    HGFX_On = true;
                    HGFX_VidAdr = Value * 256;
                    HGFX_RegAdr = (Value + 27) * 256;
                    return;
                }
                HGFX_RegAdr = Value * 256;
                return;
            }

            // MB03 and Element see every write that got this far, including ones handled above.
            if (MB03.Enable) MB03.WritePort(Mask, Port, Value);

            if (SelectedModel == ModelElement) Element.WritePort(Mask, Port, Value);

            // Sound co-processor: a command at 0xBB is stored, wakes the processor unless it is
            // 0x32 or 0x36, and sets status bit 0. Data at 0xB3 is stored and sets status bit 7.
            if (GS_Z80.Enable)
            {
                if (Port == 0xBB)
                {
                    GS_Z80.IOport[1] = Value;
                    if (Value != 0x32 && Value != 0x36) GS_Z80.GS_Activate();
                    GS_Z80.IOport[4] |= 1;
                    return;
                }
                if (Port == 0xB3)
                {
                    GS_Z80.IOport[2] = Value;
                    GS_Z80.IOport[4] |= 0x80;
                }
            }
        }

        /// <summary>
        /// Lamac paging. With bit 7 clear, pages 33 and 32 fill banks 0 and 1. With it set, page p
        /// is bits 4-6 plus bit 3 taken as 8, and banks 0-1 get pages 2p and 2p+1. Example 0xA8:
        /// (0xA8 &gt;&gt; 4) &amp; 7 = 2, plus 8 gives 10, so pages 20 and 21.
        /// </summary>
        public static void MemoryExpansionLamac(int Port253value)
        {
            LamacReg = Port253value;
            if ((Port253value & 0x80) == 0)
            {
                Z80.RamMap[0] = 33;
                Z80.RamMap[1] = 32;
                return;
            }
            RAMpage = (Port253value >> 4) & 7;
            RAMpage |= Port253value & 8;
            Z80.RamMap[0] = RAMpage * 2;
            Z80.RamMap[1] = RAMpage * 2 + 1;
        }

        /// <summary>
        /// Start values of the control registers; CF bit 2 set means 24-hour readings.
        /// </summary>
        private static void RTC_Init()
        {
            RTC_CD = 2;
            RTC_CE = 0;
            RTC_CF = 4;
        }

        /// <summary>
        /// Only control registers take writes; time registers come from the host clock. Register
        /// 13: bit 2 clear clears CD bit 2, then bit 1 set clears CD bit 1 and bit 1 clear sets it.
        /// Registers 14 and 15 store the byte.
        /// </summary>
        private static void RTC_Write(int Register, int value)
        {
            if (Register == 13 && (value & 4) == 0) RTC_CD &= 11;
            if (Register == 13 && (value & 2) == 2)
            {
                RTC_CD &= 13;
                return;
            }
            if (Register == 13 && (value & 2) == 0)
            {
                RTC_CD |= 2;
                return;
            }
            if (Register == 14)
            {
                RTC_CE = (byte)value;
                return;
            }
            if (Register == 15) RTC_CF = (byte)value;
        }

        /// <summary>
        /// Registers 0-12 are single decimal digits of the host's local time, ones before tens, so
        /// 37 seconds reads 7 then 3. Register 13 reports the timed flag.
        /// </summary>
        private static byte RTC_Read(int Register)
        {
            DateTime now = DateTime.Now;
            int hour;
            switch (Register)
            {
                case 13:
                    // With CE bits 0-1 equal to 2, CD bit 2 is set when enough time passed since
                    // the previous such read; CE bits 2-3 choose 15 ms, a second, a minute or an
                    // hour. The mark moves on every read, so the flag rises only when two reads
                    // are at least that far apart.
                    if ((RTC_CE & 3) == 2)
                    {
                        TimeSpan elapsed = DateTime.Now - RTC_OldTime;
                        switch (RTC_CE & 12)
                        {
                            case 4:
                                if (elapsed.Seconds >= 1) RTC_CD |= 4;
                                break;
                            case 8:
                                if (elapsed.TotalMinutes >= 1) RTC_CD |= 4;
                                break;
                            case 12:
                                if (elapsed.TotalHours >= 1) RTC_CD |= 4;
                                break;
                            default:
                                if (elapsed.TotalMilliseconds >= 15) RTC_CD |= 4;
                                break;
                        }
                        RTC_OldTime = DateTime.Now;
                    }
                    return RTC_CD;
                case 14: return RTC_CE;
                case 15: return RTC_CF;
                case 0: return (byte)(now.Second % 10);
                case 1: return (byte)(now.Second / 10);
                case 2: return (byte)(now.Minute % 10);
                case 3: return (byte)(now.Minute / 10);
                // Hours ones digit. Without CF bit 2 the hour goes through AmPm, so 15 gives 3 and
                // 0 gives 12, whose ones digit is 2.
                case 4:
                    hour = now.Hour;
                    if ((RTC_CF & 4) == 0) hour = AmPm[hour];
                    return (byte)(hour % 10);
                // Hours tens digit. In 12-hour mode bit 3 marks the afternoon, so 15:00 reads 8
                // and 10:00 reads 1.
                case 5:
                    hour = now.Hour;
                    if ((RTC_CF & 4) == 4) return (byte)(hour / 10);
                    int tens = AmPm[hour] / 10;
                    if (hour >= 12) tens |= 8;
                    return (byte)tens;
                case 6: return (byte)(now.Day % 10);
                case 7: return (byte)(now.Day / 10);
                case 8: return (byte)(now.Month % 10);
                case 9: return (byte)(now.Month / 10);
                // Only the last two digits of the year.
                case 10: return (byte)(now.Year % 10);
                case 11: return (byte)((now.Year / 10) % 10);
                // DayOfWeek counts Sunday as 0.
                case 12: return (byte)now.DayOfWeek;
                default: return 0;
            }
        }

        /// <summary>
        /// Troller banks 0-1: pages 0-1 while Port255 is 0, pages 4-5 otherwise.
        /// </summary>
        public static void TrollerRamChange()
        {
            if (Port255 == 0)
            {
                Z80.RamMap[0] = 0;
                Z80.RamMap[1] = 1;
                return;
            }
            Z80.RamMap[0] = 4;
            Z80.RamMap[1] = 5;
        }

        /// <summary>
        /// Clears all 64 palette bytes and the enable flag; UlaPlusColors is created by Reset.
        /// </summary>
        public static void Ulaplus_Reset()
        {
            UlaPlus_Reg64 = false;
            for (int j = 0; j < 0x40; j++) UlaPlusColors[j] = 0;
        }

        /// <summary>
        /// Tape input high (Mic 0x40, Ear 0x20), with Ticks stored as the length of this level in
        /// Z80.TapeSimulatorTicksToCall.
        /// </summary>
        private static void MicChangeU(int Ticks)
        {
            Mic = 0x40;
            Ear = 0x20;
            Z80.TapeSimulatorTicksToCall = Ticks;
        }

        /// <summary>
        /// Tape input low for Ticks.
        /// </summary>
        private static void MicChangeD(int Ticks)
        {
            Mic = 0;
            Ear = 0;
            Z80.TapeSimulatorTicksToCall = Ticks;
        }

        /// <summary>
        /// Last line tested for a line interrupt, so each line is tested only once while the beam
        /// sits on it.
        /// </summary>
        private static int HGFX_LastInterruptLine = -1;

        public ULA()
        {
        }

        /// <summary>
        /// Didaktik Gama 192 and Sparrow have no name here and return "unknown".
        /// </summary>
        public static string ModelName(int Model)
        {
            switch (Model)
            {
                case ModelDidaktikGama: return "Didaktik Gama";
                case ModelSpectrum128: return "ZX Spectrum 128K";
                case ModelSpectrum48: return "ZX Spectrum 48K";
                case ModelSpectrumLamac528: return "ZX Spectrum Lamač 528";
                case ModelSpectrumTroller80: return "ZX Spectrum Troller 80K";
                case ModelElement: return "eLeMeNt ZX";
            }
            return "unknown";
        }

        /// <summary>
        /// CPU clock in Hz at the current multiplier. Element counts as 128 only when its port 0 is
        /// 1.
        /// </summary>
        public static int Get_Hz()
        {
            switch (SelectedModel)
            {
                case ULA.ModelSpectrum128:
                    return HZ_128 * Z80.Hz_multiplierX;
                case ULA.ModelElement:
                    if (Element.eZXI_Ports[0] == 1)
                        return HZ_128 * Z80.Hz_multiplierX;
                    else
                        return HZ_48 * Z80.Hz_multiplierX;
                default://48k
                    return HZ_48 * Z80.Hz_multiplierX;
            }
        }

        /// <summary>
        /// Starts and stops the tape from how often port 0xFE is read. Every 11th call it divides
        /// the clock by the reads since the last check, and a result of 251-301 counts as a hit
        /// (3500000 / 12500 = 280). Every 61st call the range is 44-49. Two hits in a row start
        /// play.
        /// </summary>
        public static void UlaSync()
        {
            if (AutoPlay)
            {
                SecTimA--;
                if (SecTimA < 0)
                {
                    SecTimA = 10;
                    int b = Get_Hz() / portCheckA;
                    bool inLoadingRange = false;
                    if (b > 250 && b < 302)
                    {
                        if (TapeState == TapeStop)
                        {                            
                            inLoadingRange = true;
                        }
                    }
                    // SecTimC is shared by both checks, so a miss in either one resets the run of
                    // hits.
                    if (inLoadingRange)
                    {
                        SecTimC++;
                        if (SecTimC > 1)
                        {
                            TapeControl_Play();
                        }
                    }
                    else
                    {
                        SecTimC = 0;
                    }
                    portCheckA = 1;
                }

                SecTimB--;
                if (SecTimB < 0)
                {
                    SecTimB = 60;
                    int b = Get_Hz() / portCheckB;
                    if (b > 43 && b < 50 && TapeState == TapeStop)
                    {
                        SecTimC++;
                        if (SecTimC > 1)
                        {
                            TapeControl_Play();
                        }
                    }
                    else
                    {
                        SecTimC = 0;
                    }
                    // Very few reads (under about 500 at 3500000 Hz) mean polling stopped. Turbo
                    // ends, and a part-sent block is skipped to the next; otherwise the tape
                    // stops.
                    if (b > 7000)
                    {
                        Z80.MegaTurbo = false;
                        if (AutoPlay)
                        {
                            if (TapeBlockProcent != 0d)
                                TapeControl_Forward();
                            else
                                TapeControl_Stop();
                        }
                    }
                    portCheckB = 1;
                }
            }
            // Runs on every call, whether auto-play is on or not.
            XNA.Remote();
        }

        public static void TapeControl_Stop()
        {
            // Clears turbo and progress; TapeBlockNo stays where it is.
            TapeState = TapeStop;
            TapeWaveGen = 0;
            Z80.MegaTurbo = false;
            TapeBlockProcent = 0;
        }

        public static void TapeControl_Play()
        {
            // Restarts the current block from its pilot.
            TapeState = TapePlay;
            TapeWaveGen = 0;
        }

        /// <summary>
        /// Produces the tape signal one half-wave per call: each state sets the input level and its
        /// length in T-states, then moves on. The order is pilot, two sync halves, eight bits per
        /// byte as two equal halves each, two trailing halves of 4336, then a 350000 T-state pause.
        /// After that the next block is selected and the tape stopped.
        /// </summary>
        public static void LoadSaveTapeWave()
        {
            // No tape: wait 1000000 T-states before asking again.
            if (TapeBlocks == null)
            {
                Z80.TapeSimulatorTicksToCall = 1000000;
                return;
            }
            // Past the last block: rewind when allowed, otherwise keep waiting.
            if (TapeBlockNo >= TapeBlocks.Length)
            {
                if (TapeAutoRewind) TapeBlockNo = 0;
                else
                {
                    Z80.TapeSimulatorTicksToCall = 1000000;
                    return;
                }
            }

            switch (TapeWaveGen)
            {
                case 0:
                    if (FastLoadingEnabled) Z80.MegaTurbo = true;
                    TapeBlockPosition = 0;
                    TapeBlockProcent=0;
                    LoadTime=DateTime.Now;
                   
                    // A first byte above 0x7F selects 1500 PilotPulse pairs instead of 4000,
                    // which is 3000 or 8000 edges. DataBlock must hold at least one byte.
                    if (TapeBlocks[TapeBlockNo].DataBlock[0] > 0x7F)
                        TapeTimer = 1500;
                    else
                        TapeTimer = 4000;
                    // State 1 is not used; the pilot starts at 2.
                    TapeWaveGen = 2;
                    break;
                case 2:
                    MicChangeU(TapeBlocks[TapeBlockNo].PilotPulse);
                    TapeWaveGen++;
                    break;
                case 3:
                    MicChangeD(TapeBlocks[TapeBlockNo].PilotPulse);
                    TapeTimer--;
                    // Each 2-3 pair is one full wave, and TapeTimer counts them down.
                    if (TapeTimer == 0)
                    {
                        TapeWaveGen = 4;
                    }
                    else
                    {
                        TapeWaveGen = 2; 
                    }
                    break;

                case 4:
                    MicChangeU(TapeBlocks[TapeBlockNo].SyncPulse1);
                    TapeWaveGen++;
                    break;

                case 5:
                    MicChangeD(TapeBlocks[TapeBlockNo].SyncPulse2);
                    TapeWaveGen++;
                    // The first data byte is taken here, so state 6 starts sending it right after
                    // the sync.
                    TapeSendByte = TapeBlocks[TapeBlockNo].DataBlock[TapeBlockPosition]; TapeBlockPosition++;
                    // TapeBits starts at 9 because state 6 decrements it before each bit. That
                    // gives 8 bits, then state 10.
                    TapeBits = 9;
                    break;


                case 6:
                    TapeBits--;
                    if (TapeBits == 0)
                    {
                        TapeWaveGen = 10;
                    }
                    else
                    {
                        // Each bit is two equal half-waves, most significant bit first: ZeroBitPulse
                        // for a 0 and OneBitPulse for a 1.
                        if ((TapeSendByte & 0x80) == 0)
                            MicChangeU(TapeBlocks[TapeBlockNo].ZeroBitPulse);
                        else
                            MicChangeU(TapeBlocks[TapeBlockNo].OneBitPulse);
                        TapeWaveGen = 7;
                    }
                    break;
                case 7:
                    if ((TapeSendByte & 0x80) == 0)
                        MicChangeD(TapeBlocks[TapeBlockNo].ZeroBitPulse);
                    else
                        MicChangeD(TapeBlocks[TapeBlockNo].OneBitPulse);
                    TapeSendByte <<= 1;
                    TapeWaveGen = 6;
                    break;

                case 10:
                    // Progress in percent: position 50 of 200 gives 25.
                    if (TapeBlockPosition < TapeBlocks[TapeBlockNo].DataBlock.Length)
                    {
                        double length = TapeBlocks[TapeBlockNo].DataBlock.Length;
                        TapeBlockProcent = TapeBlockPosition / (length / 100d);

                        TapeSendByte = TapeBlocks[TapeBlockNo].DataBlock[TapeBlockPosition]; TapeBlockPosition++;
                        TapeBits = 9;
                        TapeWaveGen = 6;
                        if (FastLoadingEnabled) Z80.MegaTurbo = true;
                    }
                    else
                    {
                        // End of data: two trailing halves follow.
                        TapeWaveGen = 11;
                        MicChangeU(4336);                            
                    }
                    break;
                case 11:
                    MicChangeD(4336);
                    TapeWaveGen = 12;
                    break;
                case 12:
                    // After the pause the next block is selected. Stopping means that block waits
                    // for play, from the user or from UlaSync.
                    MicChangeD(350000);
                    TapeBlockNo++;
                    TapeControl_Stop();
                    if (TapeBlockNo >= TapeBlocks.Length)
                    {
                        Z80.MegaTurbo = false;
                        if (TapeAutoRewind) TapeBlockNo = 0;
                        TapeBlockProcent = 0;
                    }                       
                    break;
            }
        }

        /// <summary>
        /// Stops the tape and moves to the next block, unless the current one is the last.
        /// </summary>
        public static void TapeControl_Forward()
        {
            
                TapeControl_Stop();
                if (TapeBlocks != null && TapeBlockNo < TapeBlocks.Length - 1)
                {
                    TapeBlockNo++;
                }            
        }


        /// <summary>
        /// Pixel indices HGFX_ReadByte took from the buffer; up to 16 are used.
        /// </summary>
        private static byte[] ColorCache = new byte[16];
        /// <summary>
        /// Byte value of that read. It is set to -1 after a paste, so the same value isn't pasted
        /// again.
        /// </summary>
        private static int ColorCacheB = -1;


        /// <summary>
        /// Starts a new frame. The raster counters go back to the top, the one-shot interrupt is
        /// re-armed, the frame goes to XNA.VideoSync, and the flash phase moves on. TimingMachine
        /// is chosen here, so a change of timing takes effect at the next frame.
        /// </summary>
        public static void VideoSyncReset()
        {
            BeamCounter = 0;
           
            InterruptProbehl = false;
            BeamX = 0;
            BeamY = 0;

            TaktsToDraw = 0;

            PAL_PixelsWritten = 0;
            PAL_BeamX = 0;
            PAL_BeamY = 0;

            Z80.VideoTacts = 0;

            if (MB03.Enable)
            {
                // The copper list starts again with each frame; LED matrix cells lit by an access fade.
                MB03.Copper_Reset();
                for (int i = 0; i < Z80.LED_Matrix_Map.Length; i++) Z80.LED_Matrix_Map[i] >>= 1;
            }

            XNA.VideoSync();

             // HAM mode 2 starts each frame from 0.
             HAMclr = 0;

             // Element port 0 equal to 0 gives 48 timing, and any other value gives 128 timing.
             if (SelectedModel == ModelElement)
             {
                 if (Element.eZXI_Ports[0] == 0)
                     TimingMachine = ModelSpectrum48;
                 else
                     TimingMachine = ModelSpectrum128;
             }
             else
                 TimingMachine = SelectedModel;
       
            // Flash is on from count 16 and off again past 31, so it changes every 16 frames.
            FlashTimer++;

            if (FlashTimer == 16)
            {
                XNA.Flash = true;
            }
            if (FlashTimer > 31)
            {
                XNA.Flash = false;
                FlashTimer = 0;
            }
        }

        /// <summary>
        /// Border colour for the current call, read once at its start.
        /// </summary>
        private static uint BorderCLR=0;

        
        public static void  Ula_Beam_Sync(float Takts)
        {
            // Scaled to base-speed T-states.
            Takts *= invHz;
            BorderCLR = GetBorderColor(BorderColor);

            #region ---------- TAPE RECORD ----------

            if (AudioRecord)
            {
                Save_DelkaHrany += (int)(Takts);
                // An edge longer than 2300 T-states means the signal stopped; RecordWorker then
                // tries to turn the edges into a block.
                if (Save_DelkaHrany > 2300)
                {
                    RecordWorker();
                }
            }
            #endregion

            #region ---------- VIDEO BEAM SYNC ----------

            if (BeamY > 312) VideoSyncReset();

            #endregion

            #region ---------- INTERRUPT ----------
            int Pos;
            if (Z80.IFF1_ei)
            {
                if (LMN128)
                {
                    // Line interrupt: tested once per line and fired at most once per frame.
                    if (HGFX_LineInterrupt > 0 && !InterruptProbehl)
                    {
                        if (GraphicsMode == 7)
                        {
                            Pos = PAL_BeamY - 18;
                            if (Pos < 0) Pos += 576;
                            if (HGFX_LastInterruptLine != Pos)
                            {
                                HGFX_LastInterruptLine = Pos;
                                if (HGFX_LineInterrupt == Pos)
                                {
                                    InterruptProbehl = true;
                                    Z80.Irq(255);
                                }
                            }
                        }
                        else
                        {
                            HGFX_BeamY = BeamY + 9;
                            if (HGFX_BeamY > 312) HGFX_BeamY -= 313;
                            if (HGFX_LastInterruptLine != HGFX_BeamY)
                            {
                                HGFX_LastInterruptLine = HGFX_BeamY;
                                if ((HGFX_LineInterrupt >> 1) == HGFX_BeamY)
                                {
                                    InterruptProbehl = true;
                                    Z80.Irq(255);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Frame interrupt, once per frame from InterruptStart8 on.
                        if (BeamCounter >= InterruptStart8 && !InterruptProbehl)
                        {
                            InterruptProbehl = true;
                            Z80.Irq(255);
                        }
                    }
                }
                else
                {
                    // Without LMN128, Z80.Irq is called on every call inside a 33-T-state window,
                    // unless DMA is busy.
                    if ((BeamCounter >= InterruptStart8) && (BeamCounter <= InterruptStart8 + 32) && !DMA.DMA_Busy)
                        Z80.Irq(255);
                }
            }
            #endregion

            // T-states are saved and drawn in steps of 4 below.
            TaktsToDraw += Takts;            
            Takts = 0;
            

            #region ---------- VIDEO ====ORIGINAL==== ----------
            int TimexOffset = 0;
            bool TimexAttr = false;

            // 0 or 1 selects Z80.VRAM[0] or Z80.VRAM[1].
            int VideoPageTmp = 0;
            if (LMN128 && (Port7FFD & 8) == 8)
                VideoPageTmp = 1;
            if (VideoPage == 7)//mb03
                VideoPageTmp = 1;

            // Only these models take the second page for the Timex layouts below.
            bool Page7Models = SelectedModel == ModelSpectrum128 || SelectedModel == ModelDidaktikGama192;

            if (TimexVideoEnable)
            {
                // Timex layouts: 1 uses the screen at +8192, 2 one attribute per pixel row from
                // +8192, and 3, 4, 5 and 7 also use page 1 on the page-7 models. Modes 6 and 7
                // take the high-resolution branch of the loop.
                switch (TimexVideoMode & 7)
                {
                    case 1:
                        TimexOffset = 8192;
                        break;

                    case 2:
                        TimexAttr = true;
                        break;

                    case 3:
                        if (Page7Models) VideoPageTmp = 1;
                        TimexAttr = true;
                        break;

                    case 4:
                        if (Page7Models) VideoPageTmp = 1;
                        break;

                    case 5:
                        if (Page7Models) VideoPageTmp = 1;
                        TimexOffset = 8192;
                        break;

                    case 7:
                        if (Page7Models) VideoPageTmp = 1;
                        break;
                }
            }

#endregion

            // Draws while more than 16 T-states wait. The remainder, above 12 and at most 16,
            // carries over to the next call.
            while (TaktsToDraw > 16)
            {
                // High resolution: 512 pixels per line from two banks 8192 bytes apart, one entry
                // per screen pixel.
                if (TimexVideoEnable && (TimexVideoMode & 6) == 6)
                {
                    #region ---------- TIMEX CHUNKY ----------

                    if (UlaPlusPaletteEnable && UlaPlus_Reg64)
                    {
                        C1Paper = UlaPlusColorB2UINT(UlaPlusColors[TimexColPaper]);
                        C1Ink = UlaPlusColorB2UINT(UlaPlusColors[TimexColInk]);
                    }
                    else
                    {
                        C1Paper = ZXColorsUINT[TimexColPaper];
                        C1Ink = ZXColorsUINT[TimexColInk];
                    }
                    // Paper window: from 14336 to just under 57344 is about 43008 T-states, 192
                    // lines of 224. BeamX 16-143 is 128 T-states, 256 pixels.
                    if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                    {
                        // Paper reads float as 0.
                        LastByteUlaReading = 0;
                        if (BeamX >= 0 && BeamY >= 64)
                        {
                            int pX = (BeamX - 16) << 1;
                            int pY = BeamY - 64;

                            // 15360 is 24 rows of 640, and with +64 the paper starts 24 rows down
                            // and 64 entries in.
                            int ScreenAdress = (pY * 640) + (pX << 1) + 15360 + 64;

                            if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length) && pY < 192)
                            {
                                byte Val = Z80.VRAM[VideoPageTmp][VideoAdressTable[pY] + (pX >> 3)];
                                for (int V = 0; V < 8; V++)
                                {
                                    XNA.colorData[ScreenAdress + V] = (Val & 128) == 128 ? C1Ink : C1Paper;
                                    Val <<= 1;
                                }
                                // The bank 8192 bytes on gives the next 8 pixels.
                                Val = Z80.VRAM[VideoPageTmp][8192 + VideoAdressTable[pY] + (pX >> 3)];
                                for (int V = 8; V < 16; V++)
                                {
                                    XNA.colorData[ScreenAdress + V] = (Val & 128) == 128 ? C1Ink : C1Paper;
                                    Val <<= 1;
                                }
                            }
                        }
                    }
                    else if (BeamX >= 0)
                    {
                        //16 T-stavů odpovídá 8x2px => 16 bytů
                        int pX = (BeamX << 1);
                        int pY = BeamY - 40;
                        int ScreenAdress = (pY * 640) + (pX << 1);
                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                        {
                            for (int V = 0; V < 16; V += 2)
                            {
                                XNA.colorData[ScreenAdress + V] = C1Paper;
                                XNA.colorData[ScreenAdress + V + 1] = C1Paper;
                            }
                        }
                    }
                    // 4 T-states a step. A line is 224 T-states, with BeamX wrapping from 176 to
                    // -48.
                    TaktsToDraw -= 4;
                    BeamX += 4;
                    BeamCounter += 4;
                  
                    if (BeamX >= 176)
                    {
                        BeamX -= 224;
                        BeamY++;
                    }
                    #endregion
                    continue;
                }

                switch (GraphicsMode)
                {
                    case 1:
                    case 2:
                        {
                            #region ---------- VIDEO HiRes ----------

                            // hp is the page the bitmap comes from; GigaScreen 1 overrides it.
                            int hp = VideoPageTmp;
                            if (GigaScreen == 1) hp = XNA.Multicolor_pageB ? 1 : 0;

                            if (TimingMachine != ModelSpectrum128)
                            {
                                if (BeamCounter > 14335 && BeamCounter < 57343 && BeamX >= 16 && BeamX < 144)
                                {
                                    LastByteUlaReading = 0;
                                    if (BeamX >= 0 && BeamY >= 64)
                                    {
                                        // Four pixels per T-state, so BeamX 16-143 covers 512.
                                        // Each line is 64 bytes, hence pY << 6.
                                        int pX = (BeamX - 16) << 2;
                                        int pY = BeamY - 64;
                                        GetAttrColorsHiRes(pX, pY, hp, VideoPageTmp);

                                        int ScreenAdress = (pY << 6) + (pX >> 3);
                                        byte c = Z80.VRAM[hp][ScreenAdress];
                                        byte k = Z80.VRAM[hp ^ 1][ScreenAdress++];
                                        int SA2 = ((BeamY - 40) * 640) + ((BeamX << 1) << 1);

                                        if (SA2 >= 0 && SA2 < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 8; V++)
                                            {
                                                // A colour whose alpha the key layer cleared falls
                                                // through to the other page's colour.
                                                uint E = (c & 128) == 128 ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                XNA.colorData[SA2++] = E;
                                                c <<= 1;
                                                k <<= 1;
                                            }
                                        }

                                        GetAttrColorsHiRes(pX + 8, pY, hp, VideoPageTmp);
                                        c = Z80.VRAM[hp][ScreenAdress];
                                        k = Z80.VRAM[hp ^ 1][ScreenAdress++];

                                        if (SA2 >= 0 && SA2 < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 8; V++)
                                            {
                                                uint E = (c & 128) == 128 ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                XNA.colorData[SA2++] = E;
                                                c <<= 1;
                                                k <<= 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 40;
                                        int ScreenAdress = (pY * 640) + (pX << 1);
                                        uint colr;
                                        if (GraphicsMode == 2)
                                        {
                                            // Mode 2 border: a 3-byte RGB entry of the paper table
                                            // at 15408, so bytes 0x10, 0x20, 0x30 give 0xFF102030.
                                            int pos = 15408 + (3 * BorderColor);
                                            colr = 0xFF00;
                                            colr |= Z80.VRAM[hp][pos++];
                                            colr <<= 8;
                                            colr |= Z80.VRAM[hp][pos++];
                                            colr <<= 8;
                                            colr |= Z80.VRAM[hp][pos++];
                                        }
                                        else
                                        {
                                            colr = ZXColorsUINT[BorderColor];
                                        }
                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 16; V++)
                                            {
                                                XNA.colorData[ScreenAdress + V] = colr;
                                            }
                                        }
                                    }
                                    // Border reads float as 255.
                                    LastByteUlaReading = 255;
                                }

                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX -= 224;
                                    BeamY++;
                                }
                            }
                            else
                            {
                                // 128 timing: paper from 14364 (63 lines of 228) for 43776
                                // T-states (192 x 228).
                                if (BeamCounter >= 14364 && BeamCounter < 58140 && BeamX >= 16 && BeamX < 144)
                                {
                                    LastByteUlaReading = 0;
                                    if (BeamX >= 0 && BeamY >= 63 && BeamY < (192 + 63))
                                    {
                                        int pX2 = (BeamX - 16) << 2;
                                        int pY2 = BeamY - 63;
                                        GetAttrColorsHiRes(pX2, pY2, hp, VideoPageTmp);

                                        int ScreenAdress = (pY2 << 6) + (pX2 >> 3);
                                        byte c = Z80.VRAM[hp][ScreenAdress];
                                        byte k = Z80.VRAM[hp ^ 1][ScreenAdress++];
                                        int SA2 = ((BeamY - 39) * 640) + ((BeamX << 1) << 1);

                                        if (SA2 >= 0 && SA2 < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 8; V++)
                                            {
                                                uint E = (c & 128) == 128 ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                XNA.colorData[SA2++] = E;
                                                c <<= 1;
                                                k <<= 1;
                                            }
                                        }

                                        GetAttrColorsHiRes(pX2 + 8, pY2, hp, VideoPageTmp);
                                        c = Z80.VRAM[hp][ScreenAdress];
                                        k = Z80.VRAM[hp ^ 1][ScreenAdress++];

                                        if (SA2 >= 0 && SA2 < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 8; V++)
                                            {
                                                uint E = (c & 128) == 128 ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                XNA.colorData[SA2++] = E;
                                                c <<= 1;
                                                k <<= 1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 39;
                                        int ScreenAdress = (pY * 640) + (pX << 1);
                                        uint colr;
                                        if (GraphicsMode == 2)
                                        {
                                            int pos = 15408 + (3 * BorderColor);
                                            colr = 0xFF00;
                                            colr |= Z80.VRAM[hp][pos++];
                                            colr <<= 8;
                                            colr |= Z80.VRAM[hp][pos++];
                                            colr <<= 8;
                                            colr |= Z80.VRAM[hp][pos++];
                                        }
                                        else
                                        {
                                            colr = ZXColorsUINT[BorderColor];
                                        }

                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 16; V++)
                                            {
                                                XNA.colorData[ScreenAdress + V] = colr;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 255;
                                }

                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;

                                // Lines are 228 T-states on 128 timing, wrapping from 180 to -48.
                                if (BeamX >= 180)
                                {
                                    BeamX -= 228;
                                    BeamY++;
                                }
                            }
                            #endregion
                        }
                        break;

                    // Chunky: two 640-entry rows per raster line in the double-height buffer,
                    // HGFXVideo page 0 on top and page 1 below, low four bits of each.
                    case 5:
                        {
                            #region ---------- VIDEO CHUNKY orig. ----------

                            if (TimingMachine != ModelSpectrum128)
                            {
                                if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if (BeamX >= 0 && BeamY >= 64)
                                    {
                                        int pX = BeamX << 1;
                                        int pY = BeamY - 40;
                                        int ScreenAdress = (pY * 640) + (pX << 1);
                                        int ScreenAdressHD = (pY * 1280) + (pX << 1);
                                        // Stops 640 short, so the second row still fits.
                                        int Scrsize = XNA.colorDataUHD.Length - 640;

                                        for (int V = 0; V < 16; V++)
                                        {
                                            if (ScreenAdressHD >= 0 && ScreenAdressHD < Scrsize)
                                            {
                                                XNA.colorDataUHDtemp[ScreenAdressHD + 640] = HGFX_IndexColors[HGFXVideo[1, ScreenAdress] & 0x0F] | 0xFF000000;
                                                XNA.colorDataUHDtemp[ScreenAdressHD] = HGFX_IndexColors[HGFXVideo[0, ScreenAdress] & 0x0F] | 0xFF000000;
                                                ScreenAdress++;
                                                ScreenAdressHD++;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 40;
                                        int ScreenAdressHD = (pY * 1280) + (pX << 1);
                                        int Scrsize = XNA.colorDataUHD.Length - 640;
                                        // Border from palette entry BorderColor when
                                        // HGFX_BorderInColorIndex0 is set, otherwise the standard
                                        // colour.
                                        uint colr = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[BorderColor] | 0xFF000000 : BorderCLR;
                                        for (int V = 0; V < 16; V++)
                                        {
                                            if (ScreenAdressHD >= 0 && ScreenAdressHD < Scrsize)
                                            {
                                                XNA.colorDataUHDtemp[ScreenAdressHD + 640] = colr;
                                                XNA.colorDataUHDtemp[ScreenAdressHD] = colr;
                                                ScreenAdressHD++;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 255;
                                }
                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX -= 224;
                                    BeamY++;
                                }
                            }
                            else
                            {
                                if (BeamCounter >= 14364 && BeamCounter < 58140 && BeamX >= 16 && BeamX < 144)
                                {
                                    int pX = BeamX << 1;
                                    int pY = BeamY - 39;
                                    int ScreenAdress = (pY * 640) + (pX << 1);
                                    int ScreenAdressHD = (pY * 1280) + (pX << 1);
                                    int Scrsize = XNA.colorDataUHD.Length - 640;

                                    for (int V = 0; V < 16; V++)
                                    {
                                        if (ScreenAdressHD >= 0 && ScreenAdressHD < Scrsize)
                                        {
                                            XNA.colorDataUHDtemp[ScreenAdressHD + 640] = HGFX_IndexColors[HGFXVideo[1, ScreenAdress] & 0x0F] | 0xFF000000;
                                            XNA.colorDataUHDtemp[ScreenAdressHD] = HGFX_IndexColors[HGFXVideo[0, ScreenAdress] & 0x0F] | 0xFF000000;
                                            ScreenAdress++;
                                            ScreenAdressHD++;
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 39;
                                        int ScreenAdressHD = (pY * 1280) + (pX << 1);
                                        int Scrsize = XNA.colorDataUHD.Length - 640;

                                        uint colr = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[BorderColor] | 0xFF000000 : BorderCLR;
                                        for (int V = 0; V < 16; V++)
                                        {
                                            if (ScreenAdressHD >= 0 && ScreenAdressHD < Scrsize)
                                            {
                                                XNA.colorDataUHDtemp[ScreenAdressHD + 640] = colr;
                                                XNA.colorDataUHDtemp[ScreenAdressHD] = colr;
                                                ScreenAdressHD++;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 255;
                                }

                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;
                                if (BeamX >= 176)
                                {
                                    BeamX -= 228;
                                    BeamY++;
                                }
                            }
                            #endregion
                        }
                        break;

                    case 6:
                        {
                            #region  ************** HGFX - original, partial half resolution - 720x480 version for NTSC TV **************

                            long PxCounter = (long)BeamCounter * 393120 / PAL_FrameTakts;
                            if (PxCounter > 393120) PxCounter = 393120;
                            // In modes 6 and 7, HAM applies only with GraphicsModeEmul.
                            bool ham = GraphicsModeEmul && HGFX_HAM != 0;
                            while (PAL_PixelsWritten < PxCounter)
                            {
                                byte pixel = HGFXVideoPAL[PAL_PixelsWritten];
                                uint E;
                                if (ham)
                                {
                                    // Fill mode example: mask 0xF0 and pixels 0x30, 0x05, 0x00
                                    // show entries 0x30, 5, then 0x30 again.
                                    if (HGFX_HAM == 1)
                                    {
                                        int FillPart = pixel & HGFX_FillMask;
                                        int ColorPart = pixel & (HGFX_FillMask ^ 0xFF);
                                        if (FillPart != 0)
                                            FILLclr = FillPart;
                                        E = ColorPart != 0 ? HGFX_IndexColors[ColorPart] : HGFX_IndexColors[FILLclr];
                                    }
                                    else
                                    {
                                        E = HGFX_HAM8_ColorFromByte(pixel);
                                    }
                                }
                                else
                                {
                                    E = HGFX_IndexColors[pixel];
                                }
                                E |= 0xFF000000;
                                XNA.colorDataPALtemp[PAL_PixelsWritten] = E;

                                PAL_PixelsWritten++;
                            }
                            // Beam position in PAL pixels; the mode 7 line interrupt reads
                            // PAL_BeamY.
                            PAL_BeamX = (int)(PxCounter % 720);
                            PAL_BeamY = (int)(PxCounter / 720);

                            TaktsToDraw -= 4;
                            BeamX += 4;
                            BeamCounter += 4;

                            if (BeamX >= 176)
                            {
                                BeamX -= 224;
                                BeamY++;
                            }
                            #endregion
                        }
                        break;

                    case 7:
                        {
                            #region  ************** HGFX - original, full 50Hz resolution - 720x576 ***************

                            long PxCounter = (long)BeamCounter * PAL_TotalPixels / PAL_FrameTakts;
                            if (PxCounter > PAL_TotalPixels) PxCounter = PAL_TotalPixels;
                            bool ham = GraphicsModeEmul && HGFX_HAM != 0;
                            while (PAL_PixelsWritten < PxCounter)
                            {
                                byte pixel = HGFXVideoPAL[PAL_PixelsWritten];
                                uint E;
                                if (ham)
                                {
                                    if (HGFX_HAM == 1)
                                    {
                                        int FillPart = pixel & HGFX_FillMask;
                                        int ColorPart = pixel & (HGFX_FillMask ^ 0xFF);
                                        if (FillPart != 0)
                                            FILLclr = FillPart;
                                        E = ColorPart != 0 ? HGFX_IndexColors[ColorPart] : HGFX_IndexColors[FILLclr];
                                    }
                                    else
                                    {
                                        E = HGFX_HAM8_ColorFromByte(pixel);
                                    }
                                }
                                else
                                {
                                    E = HGFX_IndexColors[pixel];
                                }
                                E |= 0xFF000000;
                                XNA.colorDataPALtemp[PAL_PixelsWritten] = E;

                                PAL_PixelsWritten++;
                            }
                            PAL_BeamX = (int)(PxCounter % 720);
                            PAL_BeamY = (int)(PxCounter / 720);

                            TaktsToDraw -= 4;
                            BeamX += 4;
                            BeamCounter += 4;

                            if (BeamX >= 176)
                            {
                                BeamX -= 224;
                                BeamY++;
                            }
                            #endregion
                        }
                        break;

                    case 8:
                    case 9:
                        {
                            #region  ************** HGFX - 8bit color version, half resolution - 360x288 ***************

                            // 360 x 288 pixels spread over the frame.
                            long PxCounter = (long)BeamCounter * 103680 / PAL_FrameTakts;
                            if (PxCounter > 103680) PxCounter = 103680;
                            // Mode 8 shows one of its two pages.
                            int BufOffset = (GraphicsMode == 8) ? HGFX_VisibleVideoram * 103680 : 0;
                            bool HAM1 = HGFX_HAM == 1;
                            // HAM 1 works in both modes; HAM 2 only in mode 9 or with emulation.
                            bool HAM2 = ((GraphicsMode == 9) || GraphicsModeEmul) && HGFX_HAM == 2;
                            while (PAL_PixelsWritten < PxCounter)
                            {
                                int PixelY = PAL_PixelsWritten / 360;
                                int PixelX = PAL_PixelsWritten % 360;
                                byte pixel = HGFXVideoPAL[BufOffset + PAL_PixelsWritten];
                                uint E;
                                if (HAM1)
                                {
                                    int FillPart = pixel & HGFX_FillMask;
                                    int ColorPart = pixel & (HGFX_FillMask ^ 0xFF);
                                    if (FillPart != 0)
                                        FILLclr = FillPart;
                                    E = ColorPart != 0 ? HGFX_IndexColors[ColorPart] : HGFX_IndexColors[FILLclr];
                                }
                                else if (HAM2)
                                {
                                    E = HGFX_HAM8_ColorFromByte(pixel);
                                }
                                else
                                {
                                    E = HGFX_IndexColors[pixel];
                                }
                                E |= 0xFF000000;
                                // Written at a 720 stride into the top-left quarter, so pixel 361
                                // goes to 721.
                                XNA.colorDataPALtemp[PixelY * 720 + PixelX] = E;
                                PAL_PixelsWritten++;
                            }
                            PAL_BeamX = (int)(PxCounter % 360);
                            PAL_BeamY = (int)(PxCounter / 360);

                            TaktsToDraw -= 4;
                            BeamX += 4;
                            BeamCounter += 4;

                            if (BeamX >= 176)
                            {
                                BeamX -= 224;
                                BeamY++;
                            }
                            #endregion
                        }
                        break;

                    default:
                        {
                            #region ---------- VIDEO ORIGINAL ----------

                            // Standard screen, with the graphics board's buffer laid over it while
                            // the board is on.
                            if (TimingMachine != ModelSpectrum128)
                            {
                                if ((BeamCounter > 14335) && (BeamCounter < 57343) && (BeamX >= 16) && (BeamX < 144))
                                {
                                    LastByteUlaReading = 0;
                                    if (BeamX >= 0 && BeamY >= 64)
                                    {
                                        int vp = VideoPageTmp;
                                        // GigaScreen 1 follows XNA.Multicolor_pageB and flags a
                                        // change on every step; 3 takes up the page only after a
                                        // VRAM_Change.
                                        if (GigaScreen == 1)
                                        {
                                            if (XNA.Multicolor_pageB) vp = 1;
                                            else vp = 0;
                                            XNA.Multicolor_change = true;
                                        }
                                        else if (GigaScreen == 3)
                                        {
                                            if (VRAM_Change)
                                            {
                                                if (XNA.Multicolor_pageB) vp = 1;
                                                else vp = 0;
                                                VRAM_Change = false;
                                            }
                                        }

                                        int pX = (BeamX - 16) << 1;
                                        int pY = BeamY - 64;

                                        // C1 and C2 colours for this cell; c and k are the bitmap
                                        // bytes of the two pages.
                                        GetAttrColors(pX, pY, TimexAttr, TimexOffset, vp);
                                        byte c = Z80.VRAM[vp][VideoAdressTable[pY] + (pX >> 3) + TimexOffset];
                                        byte k = Z80.VRAM[vp ^ 1][VideoAdressTable[pY] + (pX >> 3) + TimexOffset];

                                        // colorData position: BeamX 16 gives 64.
                                        pX = BeamX << 1;
                                        pY = BeamY - 40;
                                        int ScreenAdress = (pY * 640) + (pX << 1);
                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 16; V++)
                                            {
                                                int ScreenOffset = ScreenAdress + V;
                                               
                                                uint E = ((c & 128) == 128) ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                #region HGFX overlap

                                                // Overlay: the graphics buffer shares colorData's
                                                // layout, so ScreenOffset indexes both.
                                                if (HGFX_enable_Version != 0 && HGFX_On)
                                                {
                                                    switch (HGFX_HAM)
                                                    {
                                                        // HAM 0: a nonzero index replaces the colour, and
                                                        // index 0 does so only when HGFX_ZX2Index0 is off.
                                                        case 0:
                                                            if (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] != 0)
                                                                E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                            else
                                                            {
                                                                if (!HGFX_ZX2Index0)
                                                                   E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                            }
                                                            break;

                                                        case 1:
                                                            int ComplexVal = HGFXVideo[HGFX_VisibleVideoram, ScreenOffset];
                                                            int FillPart = ComplexVal & HGFX_FillMask;
                                                            int ColorPart = ComplexVal & (HGFX_FillMask ^ 0xFF);
                                                            if(FillPart!=0) 
                                                               FILLclr = FillPart;
                                                            if (ColorPart != 0)
                                                                E = HGFX_IndexColors[ColorPart];
                                                            else
                                                                E = HGFX_IndexColors[FILLclr];
                                                            break;

                                                        // HAM 2: top bits 00 load an entry, 10 replace bits
                                                        // 0-7 with the low six bits times 4, 11 replace bits
                                                        // 8-15, and 01 replace bits 16-23.
                                                        case 2:
                                                            switch (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 192)
                                                            {
                                                                case 0:
                                                                    HAMclr = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                                    break;
                                                                case 128:
                                                                    HAMclr &= 0xFFFF00;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 2;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                                case 192:
                                                                    HAMclr &= 0xFF00FF;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 10;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                                case 64:
                                                                    HAMclr &= 0x0000FFFF;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 18;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                            }
                                                            E=HAMclr;
                                                            break;
                                                    }
                                                }

                                                #endregion
                                                XNA.colorData[ScreenOffset] = E;

                                                // Each screen bit covers two entries.
                                                if ((V & 1) == 1)
                                                {
                                                    c <<= 1;
                                                    k <<= 1;
                                                }                                                                                                 
                                            } 
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        //16 T-stavů odpovídá 8x2px => 16 bytů
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 40;
                                        int ScreenAdress = (pY * 640) + (pX << 1);

                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 16; V++)
                                            {
                                                int ScreenOffset = ScreenAdress + V;
                                                uint E = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[0] : GetBorderColor(BorderColor);

                                                #region HGFX overlap
                                                if (HGFX_enable_Version != 0 && HGFX_On)
                                                {
                                                    // Border overlay: HAM 2 when HGFX_BorderWrite is
                                                    // set, otherwise any nonzero index, otherwise the
                                                    // border colour.
                                                    if (HGFX_HAM == 2 && HGFX_BorderWrite)
                                                    {
                                                        switch (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 192)
                                                        {
                                                            case 0:
                                                                HAMclr = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                                break;
                                                            case 128:
                                                                HAMclr &= 0xFFFF00;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 2;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                            case 192:
                                                                HAMclr &= 0xFF00FF;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 10;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                            case 64:
                                                                HAMclr &= 0x0000FFFF;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 18;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                        }
                                                        E = HAMclr;
                                                    }
                                                    else if (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] != 0)
                                                    {
                                                        E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                    }
                                                    else
                                                    {
                                                        E = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[BorderColor] : BorderCLR;
                                                    }
                                                }
                                                #endregion
                                                XNA.colorData[ScreenOffset] = E;
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 255;
                                    // Set on every border step, so HAM 2 starts from black at each
                                    // line's paper.
                                    HAMclr = 0xFF000000;
                                }
                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;

                                if (BeamX >= 176)
                                {
                                    BeamX -= 224;
                                    BeamY++;
                                }
                            }
                            else
                            {
                                // 128 timing: the same drawing with the 228-T-state line and its
                                // own window.
                                if (BeamCounter >= 14364 && BeamCounter < 58140 && BeamX >= 16 && BeamX < 144)
                                {
                                    LastByteUlaReading = 0;
                                    if (BeamX >= 0 && BeamY >= 63 && BeamY < (192 + 63))
                                    {
                                        int pX = (BeamX - 16) << 1;
                                        int pY = BeamY - 63;

                                        int vp = VideoPageTmp;
                                        if (GigaScreen == 1)
                                        {
                                            if (XNA.Multicolor_pageB) vp = 1;
                                            else vp = 0;
                                        }

                                        GetAttrColors(pX, pY, TimexAttr, TimexOffset, vp);

                                        byte c = Z80.VRAM[vp][VideoAdressTable[pY] + (pX >> 3) + TimexOffset];
                                        byte k = Z80.VRAM[vp ^ 1][VideoAdressTable[pY] + (pX >> 3) + TimexOffset];

                                        pX = BeamX << 1;
                                        pY = BeamY - 39;
                                        int ScreenAdress = (pY * 640) + (pX << 1);

                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            for (int V = 0; V < 16; V++)
                                            {
                                                int ScreenOffset = ScreenAdress + V;
                                               
                                                uint E = ((c & 128) == 128) ? C1Ink : C1Paper;
                                                if ((E & 0xFF000000) != 0xFF000000)
                                                {
                                                    E = ((k & 128) == 128) ? C2Ink : C2Paper;
                                                }
                                                #region HGFX overlap

                                                if (HGFX_enable_Version != 0 && HGFX_On)
                                                {
                                                    switch (HGFX_HAM)
                                                    {
                                                        case 0:
                                                            if (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] != 0)
                                                                E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                            else
                                                            {
                                                                if (!HGFX_ZX2Index0)
                                                                    E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                            }
                                                            break;

                                                        case 1:
                                                            int ComplexVal = HGFXVideo[HGFX_VisibleVideoram, ScreenOffset];
                                                            int FillPart = ComplexVal & HGFX_FillMask;
                                                            int ColorPart = ComplexVal & (HGFX_FillMask ^ 0xFF);
                                                            if(FillPart!=0) 
                                                                FILLclr = FillPart;
                                                            if (ColorPart != 0)
                                                                E = HGFX_IndexColors[ColorPart];
                                                            else
                                                                E = HGFX_IndexColors[FILLclr];
                                                            break;

                                                        case 2:
                                                            switch (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 192)
                                                            {
                                                                case 0:
                                                                    HAMclr = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                                    break;
                                                                case 128:
                                                                    HAMclr &= 0xFFFF00;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 2;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                                case 192:
                                                                    HAMclr &= 0xFF00FF;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 10;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                                case 64:
                                                                    HAMclr &= 0x0000FFFF;
                                                                    HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 18;
                                                                    HAMclr |= 0xFF000000;
                                                                    break;
                                                            }
                                                            E = HAMclr;
                                                            break;
                                                    }
                                                }
                                                #endregion
                                                XNA.colorData[ScreenOffset] = E;

                                                if ((V & 1) == 1)
                                                {
                                                    c <<= 1;
                                                    k <<= 1;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (BeamX >= 0)
                                    {
                                        //16 T-stavů odpovídá 8x2px => 16 bytů
                                        int pX = (BeamX << 1);
                                        int pY = BeamY - 39;
                                        int ScreenAdress = (pY * 640) + (pX << 1);

                                        if (ScreenAdress >= 0 && ScreenAdress < (XNA.colorData.Length))
                                        {
                                            // Without the overlay, one border colour fills all 16
                                            // entries.
                                            if (HGFX_enable_Version != 0 && HGFX_On)
                                            {
                                                for (int V = 0; V < 16; V++)
                                                {
                                                    int ScreenOffset = ScreenAdress + V;
                                                    uint E = GetBorderColor(BorderColor);
                                                    #region HGFX overlap

                                                    if (HGFX_HAM == 2 && HGFX_BorderWrite)
                                                    {
                                                        switch (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 192)
                                                        {
                                                            case 0:
                                                                HAMclr = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                                break;
                                                            case 128:
                                                                HAMclr &= 0xFFFF00;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 2;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                            case 192:
                                                                HAMclr &= 0xFF00FF;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 10;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                            case 64:
                                                                HAMclr &= 0x0000FFFF;
                                                                HAMclr += ((uint)HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] & 63) << 18;
                                                                HAMclr |= 0xFF000000;
                                                                break;
                                                        }
                                                        E = HAMclr;
                                                    }
                                                    else if (HGFXVideo[HGFX_VisibleVideoram, ScreenOffset] != 0)
                                                    {
                                                        E = HGFX_IndexColors[HGFXVideo[HGFX_VisibleVideoram, ScreenOffset]];
                                                    }
                                                    else
                                                    {
                                                        E = HGFX_BorderInColorIndex0 ? HGFX_IndexColors[BorderColor] : BorderCLR;
                                                    }
                                                    #endregion
                                                    XNA.colorData[ScreenOffset] = E;
                                                }
                                            }
                                            else
                                            {
                                                uint E = GetBorderColor(BorderColor);
                                                for (int V = 0; V < 16; V++)
                                                {
                                                    int ScreenOffset = ScreenAdress + V;
                                                  
                                                    XNA.colorData[ScreenOffset] = E;
                                                }
                                            }
                                        }
                                    }
                                    LastByteUlaReading = 255;
                                    HAMclr = 0xFF000000;
                                }

                                TaktsToDraw -= 4;
                                BeamX += 4;
                                BeamCounter += 4;

                                if (BeamX >= 180)
                                {
                                    BeamX -= 228;
                                    BeamY++;
                                }
                            }
                            #endregion
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// HAM 2 colour of visible-page pixel offset.
        /// </summary>
        private static uint HGFX_HAM8_Color(int offset)
        {
            return HGFX_HAM8_ColorFromByte(HGFXVideo[HGFX_VisibleVideoram, offset]);
        }

        /// <summary>
        /// Returns the next HAM 2 colour and updates HAMclr. Example: HAMclr 0xFF112233 and byte
        /// 0x85 (top bits 10, value 5) give 0xFF112214. Top bits 00 load entry Clr (0-63) whole.
        /// </summary>
        private static uint HGFX_HAM8_ColorFromByte(byte Clr)
        {
            switch (Clr & 192)
            {
                case 0:
                    HAMclr = HGFX_IndexColors[Clr];
                    break;
                case 128:
                    HAMclr &= 0xFFFF00;
                    HAMclr += ((uint)Clr & 63) << 2;
                    HAMclr |= 0xFF000000;
                    break;
                case 192:
                    HAMclr &= 0xFF00FF;
                    HAMclr += ((uint)Clr & 63) << 10;
                    HAMclr |= 0xFF000000;
                    break;
                case 64:
                    HAMclr &= 0x0000FFFF;
                    HAMclr += ((uint)Clr & 63) << 18;
                    HAMclr |= 0xFF000000;
                    break;
            }
            return HAMclr;
        }

        /// <summary>
        /// Border colour: with the UlaPlus palette on, entries 8-15.
        /// </summary>
        private static uint GetBorderColor(int index)
        {
            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
            {
                return UlaPlusColorB2UINT(UlaPlusColors[index + 8]);
            }
            return ZXColorsUINT[index];
        }

        /// <summary>
        /// Packs a palette byte. Bits 5-7 and 2-4 give two 3-bit fields in steps of 32, and bits
        /// 0-1 a third level of 0, 64, 160 or 224. Each is multiplied by 1.1383928, so 224 reaches
        /// close to 255.
        /// </summary>
        public static uint UlaPlusColorB2UINT(byte CLR)
        {
            float R = (CLR & 224);
            float G = ((CLR & 28) << 3);
            float B = ((CLR & 3) << 6);
            if ((CLR & 2) == 2) B += 32;
            R *= 1.1383928f;
            G *= 1.1383928f;
            B *= 1.1383928f;
            int rgb;

            if (SelectedColorMode == ColorModeMonochrome)
            {
                // Colour mode 2 puts one grey value into all three bytes, weighted as the
                // standard colours' grey: the top field is green, the middle one red.
                R *= 0.59f;
                G *= 0.30f;
                B *= 0.11f;
                R += (G+B);
                rgb = ((int)R << 16) | ((int)R << 8) | ((int)R);
            }
            else
            {
                // Variable B goes to bits 16-23, R to bits 8-15 and G to bits 0-7.
                rgb = ((int)B << 16) | ((int)R << 8) | ((int)G);

            }

            // Alpha byte forced on.
            return (uint)(rgb | 0xFF000000L);

        }

        /// <summary>
        /// 1 / Z80.Hz_multiplierX, set by ChangeHZ.
        /// </summary>
        public static float invHz = 1f;

        /// <summary>
        /// Colour of one screen pixel from RAM page VideoPage. Example pX 17, pY 10: attribute at
        /// 6144 + 32 + 2 = 6178, tested against bitmap bit 0x40.
        /// </summary>
        private static uint PixelColor(int pX, int pY)
        {
            int ScreenAdress = VideoAdressTable[pY] + (pX >> 3);
            int AttribAdress = 6144 + ((pY >> 3) * 32) + (pX >> 3);

            byte B = Z80.RAM[ScreenAdress, VideoPage];
            byte A = Z80.RAM[AttribAdress, VideoPage];

            pX &= 0x07;
            int V = 0x80 >> pX;
            int C;

            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
            {
                // UlaPlus index: attribute bits 6-7 pick one of four 16-entry groups, and paper
                // adds 8. Attribute 0xC7 gives ink 0x37 and paper 0x38.
                if ((V & B) == 0)
                    C = ((A & 0x38) >> 3) | ((A & 0xC0) >> 2) | 0x08;
                else
                    C = (A & 0x07) | ((A & 0xC0) >> 2);
                byte CLR = UlaPlusColors[C];
                return UlaPlusColorB2UINT(CLR);
            }

            int color=0,flashColor=0;

            if ((V & B) == 0)            
            {           
                color =(A & 0x38) >> 3;             
                flashColor=A & 0x07;
            }
            else
            {                
                color =A & 0x07;
                flashColor=(A & 0x38) >> 3;               
            }

            if((A & 0x40) == 0x40)//Bright flag
            {
                color+=8;
                flashColor+=8;
            }

            // Flash shows the other colour while XNA.Flash is on.
            if ((A & 0x80) == 0x80 && XNA.Flash)//Flash flag
            {
                return ZXColorsUINT[flashColor];
            }

            return ZXColorsUINT[color];
        }

        /// <summary>
        /// Bitmap byte of pixel (pX, pY).
        /// </summary>
        private static byte GetVideoByte(int pX, int pY)
        {
            int ScreenAdress = VideoAdressTable[pY] + (pX >> 3);
            return Z80.RAM[ScreenAdress, VideoPage];
        }

        /// <summary>
        /// Sets C1Paper and C1Ink for the cell at (pX, pY) from page VideoPageTmp, and with the key
        /// layer also C2 from the other page.
        /// </summary>
        private static void GetAttrColors(int pX, int pY, bool TimexAttr, int TimexOffset, int VideoPageTmp)
        {
            C1Paper = 0;
            C1Ink = 0;
            int AttribAdress;

            // Timex mode 2: one attribute per pixel row at the bitmap address + 8192. Otherwise
            // one per 8 x 8 cell, where (pY & 248) * 4 equals row / 8 * 32.
            if (TimexAttr)
            {
                AttribAdress = 8192 + VideoAdressTable[pY] + (pX >> 3);
            }
            else
                AttribAdress = TimexOffset + 6144 + ((pY & 248) * 4) + (pX >> 3);

            byte ZXattr = Z80.VRAM[VideoPageTmp][AttribAdress];
            if (UlaPlusPaletteEnable && UlaPlus_Reg64)
            {
                int pal = ((ZXattr & 0x38) >> 3) | ((ZXattr & 0xC0) >> 2) | 0x08;
                C1Paper = UlaPlusColorB2UINT(UlaPlusColors[pal]);
                pal = (ZXattr & 0x07) | ((ZXattr & 0xC0) >> 2);
                C1Ink = UlaPlusColorB2UINT(UlaPlusColors[pal]);
                return;
            }

            int paper;
            int ink;

            // Flash swaps ink and paper while XNA.Flash is on; bright adds 8.
            if ((ZXattr & 0x80) == 0x80 && XNA.Flash)//Flash flag
            {
                ink = (ZXattr & 0x38) >> 3;
                paper = ZXattr & 0x07;
            }
            else
            {
                paper = (ZXattr & 0x38) >> 3;
                ink = ZXattr & 0x07;
            }

            if ((ZXattr & 0x40) == 0x40)//Bright flag
            {
                ink |=0x08;
                paper |=0x08;
            }

            C1Paper = ZXColorsUINT[paper];
            C1Ink = ZXColorsUINT[ink];

            //------------------- KeyLayer Overkey -------------------
            if (LMN128 && KeyLayerEnable)
            {
                int ink2 = 0;
                int paper2 = 0;
                byte ZXattr_2 = Z80.VRAM[VideoPageTmp ^ 1][AttribAdress];

                if ((ZXattr_2 & 0x80) == 0x80 && XNA.Flash)//Flash flag
                {
                    ink2 = (ZXattr_2 & 0x38) >> 3;
                    paper2 = ZXattr_2 & 0x07;
                }
                else
                {
                    paper2 = (ZXattr_2 & 0x38) >> 3;
                    ink2 = ZXattr_2 & 0x07;
                }
                if ((ZXattr_2 & 0x40) == 0x40)//Bright flag
                {
                    ink2 |= 0x08;
                    paper2 |= 0x08;
                }

                C2Paper = ZXColorsUINT[paper2];
                C2Ink = ZXColorsUINT[ink2];

                // Bright black counts as black when compared with the key index.
                if (paper == 0x08) paper = 0x00;
                if (ink == 0x08) ink = 0x00;

                if (VideoPageTmp == 0)
                {
                    if (KeyLayerIndex == paper) C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == ink) C1Ink &= 0x00FFFFFF;
                }
                else
                {
                    if (KeyLayerIndex == paper) C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == ink) C1Ink &= 0x00FFFFFF;
                }
            }
        }

        /// <summary>
        /// Colours for an 8 x 4 cell of the 512-wide screen: attributes from 12288, 64 per row of
        /// four lines. pX 100, pY 9 gives 12288 + 128 + 12.
        /// </summary>
        private static void GetAttrColorsHiRes(int pX, int pY, int VideoPageTmp, int KeyLayer)
        {
            int AtAdress = 12288 + ((pY / 4) * 64) + (pX / 8);
            byte ZXattr = Z80.VRAM[VideoPageTmp][AtAdress];

            if (GraphicsMode == 1)
            {
                int paper;
                int ink;
                if ((ZXattr & 0x80) == 0x80 && XNA.Flash)//Flash flag
                {
                    ink = (ZXattr & 0x38) >> 3;
                    paper = ZXattr & 0x07;
                }
                else
                {
                    paper = (ZXattr & 0x38) >> 3;
                    ink = ZXattr & 0x07;
                }

                if ((ZXattr & 0x40) == 0x40)//Bright flag
                {
                    ink += 8;
                    paper += 8;
                }

                C1Paper = ZXColorsUINT[paper];
                C1Ink = ZXColorsUINT[ink];

                //------------------- KeyLayer Overkey -------------------
                if (KeyLayerEnable)
                {
                    int ink2;
                    int paper2;
                    byte ZXattr_2 = Z80.VRAM[VideoPageTmp ^ 1][AtAdress];

                    if ((ZXattr_2 & 0x80) == 0x80 && XNA.Flash)//Flash flag
                    {
                        ink2 = (ZXattr_2 & 0x38) >> 3;
                        paper2 = ZXattr_2 & 0x07;
                    }
                    else
                    {
                        paper2 = (ZXattr_2 & 0x38) >> 3;
                        ink2 = ZXattr_2 & 0x07;
                    }

                    if ((ZXattr_2 & 0x40) == 0x40)//Bright flag
                    {
                        ink2 += 8;
                        paper2 += 8;
                    }

                    C2Paper = ZXColorsUINT[paper2];
                    C2Ink = ZXColorsUINT[ink2];

                    int paperKey = paper;
                    if (paperKey == 0x08) paperKey = 0x00;
                    int inkKey = ink;
                    if (inkKey == 0x08) inkKey = 0x00;

                    if (KeyLayerIndex == paperKey) C1Paper &= 0x00FFFFFF;
                    if (KeyLayerIndex == inkKey) C1Ink &= 0x00FFFFFF;

                }
            }
            else //emulate HRTC for MB03 graphic modes
            {
                // HRTC branch: paper in the high nibble and ink in the low, each an index into a
                // 16-entry table of 3-byte RGB values. Ink starts at 15360 and paper 48 bytes on
                // at 15408.
                HRTCpaper = ZXattr >> 4;
                HRTCink = ZXattr & 0x0F;

                int pos = (15360 + (3 * HRTCink));//LD
                C1Ink = 0xFF00;
                C1Ink |= Z80.VRAM[VideoPageTmp][pos++];
                C1Ink <<= 8;
                C1Ink |= Z80.VRAM[VideoPageTmp][pos++];
                C1Ink <<= 8;
                C1Ink |= Z80.VRAM[VideoPageTmp][pos++];

                pos = (15408 + (3 * HRTCpaper));//HD
                C1Paper = 0xFF00;
                C1Paper |= Z80.VRAM[VideoPageTmp][pos++];
                C1Paper <<= 8;
                C1Paper |= Z80.VRAM[VideoPageTmp][pos++];
                C1Paper <<= 8;
                C1Paper |= Z80.VRAM[VideoPageTmp][pos++];
                //------------------- KeyLayer Overkey -------------------
                if (KeyLayerEnable)
                {
                    ZXattr = Z80.VRAM[VideoPageTmp ^ 1][AtAdress];

                    int HRTCpaper2 = ZXattr >> 4;
                    int HRTCink2 = ZXattr & 0x0F;

                    pos = (15360 + (3 * HRTCink2));//LD
                    C2Ink = 0xFF00;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][pos++];
                    C2Ink <<= 8;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][pos++];
                    C2Ink <<= 8;
                    C2Ink |= Z80.VRAM[VideoPageTmp ^ 1][pos++];

                    pos = (15408 + (3 * HRTCpaper2));//HD
                    C2Paper = 0xFF00;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][pos++];
                    C2Paper <<= 8;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][pos++];
                    C2Paper <<= 8;
                    C2Paper |= Z80.VRAM[VideoPageTmp ^ 1][pos++];

                    // A key index of 0x10 or more keys out paper; below that it keys out ink.
                    if ((KeyLayerIndex >= 0x10) && ((KeyLayerIndex & 0x0F) == HRTCpaper))
                        C1Paper &= 0x00FFFFFF;

                    if ((KeyLayerIndex < 0x10) && (KeyLayerIndex == HRTCink))
                        C1Ink &= 0x00FFFFFF;
                }
            }
        }

        /// <summary>
        /// In mode 3, a CPU read of the pixel window copies the pixel indices under that byte into
        /// ColorCache and keeps the byte in ColorCacheB. A mode-3 write of the same byte then
        /// pastes those pixels, so reading a byte and writing it elsewhere copies 8 pixels.
        /// </summary>
        public static void HGFX_ReadByte(int adr, int ReadedByte)
        {
            if (!HGFX_On || HGFX_Mode != 3) return;

            adr -= HGFX_VidAdr;
            if (adr < 0 || adr >= 6144) return;

            HGFX_MT_byteRead = HGFX_MT_PlanarSpeed;
            ColorCacheB = ReadedByte;

            if (GraphicsMode == 6 || GraphicsMode == 7)
            {
                // PAL modes: 90 bytes (720 / 8) per line.
                int Lines = GraphicsMode == 6 ? 546 : 576;
                int pY = adr / 90;
                int pX = (adr % 90) << 3;
                // Offsets at or above 32768 count as negative: 0xFFF0 moves 16 left.
                if (HGFX_ReadOffsetX < 32768) pX += HGFX_ReadOffsetX;
                else pX -= 65536 - HGFX_ReadOffsetX;
                if (HGFX_ReadOffsetY < 32768) pY += HGFX_ReadOffsetY;
                else pY -= 65536 - HGFX_ReadOffsetY;

                for (int i = 0; i < 8; i++)
                {
                    if (i + pX >= 0 && i + pX < 720 && pY < Lines && pY >= 0)
                        ColorCache[i] = HGFXVideoPAL[pX + i + pY * 720];
                    else
                        ColorCache[i] = 0;
                }
                return;
            }

            if (GraphicsMode == 8 || GraphicsMode == 9)
            {
                // Half-resolution modes: 45 bytes (360 / 8) per line.
                int pY = adr / 45;
                int pX = (adr % 45) << 3;
                if (HGFX_ReadOffsetX < 32768) pX += HGFX_ReadOffsetX;
                else pX -= 65536 - HGFX_ReadOffsetX;
                if (HGFX_ReadOffsetY < 32768) pY += HGFX_ReadOffsetY;
                else pY -= 65536 - HGFX_ReadOffsetY;

                int page = HGFX_WriteVideoram;
                if (HGFX_CopyUnselectedVideoram) page ^= 1;
                int BufOffset = GraphicsMode == 8 ? page * 103680 : 0;

                for (int i = 0; i < 8; i++)
                {
                    if (i + pX >= 0 && i + pX < 360 && pY < 288 && pY >= 0)
                        ColorCache[i] = HGFXVideoPAL[BufOffset + pX + i + pY * 360];
                    else
                        ColorCache[i] = 0;
                }
                return;
            }

            int Y;
            int X;
            if (!HGFX_LineMode)
            {
                Y = (adr & 6144) >> 5;
                Y += (adr & 224) >> 2;
                Y += (adr & 1792) >> 8;
            }
            else if (HGFX_HiRes)
                Y = adr >> 6;
            else
                Y = adr >> 5;

            if (HGFX_HiRes)
                X = (adr & 63) << 3;
            else
                X = (adr & 31) << 3;

            // Version 1 adds the locked copy position and the low three bits of HGFX_ReadOffsetX,
            // with bit 3 as the sign: 0x0B moves 3 left.
            if (HGFX_enable_Version == 1)
            {
                Y += HGFX_LockCopyPosY;
                X += HGFX_LockCopyPosX;
                if ((HGFX_ReadOffsetX & 8) == 0) X += HGFX_ReadOffsetX & 7;
                else X -= HGFX_ReadOffsetX & 7;
            }
            else
            {
                if (HGFX_ReadOffsetX < 32768) X += HGFX_ReadOffsetX;
                else X -= 65536 - HGFX_ReadOffsetX;
                if (HGFX_ReadOffsetY < 32768) Y += HGFX_ReadOffsetY;
                else Y -= 65536 - HGFX_ReadOffsetY;
            }

            int Count = 16;
            if (HGFX_HiRes)
            {
                if (HGFX_AdvPos00)
                {
                    X += 64;
                    Y += 24;
                }
                Count = 8;
            }
            else
            {
                if (HGFX_AdvPos00)
                {
                    X += 32;
                    Y += 24;
                }
                // Low resolution doubles X, so 16 entries hold 8 pixels.
                X <<= 1;
            }

            int VideoramIndex = HGFX_WriteVideoram;
            if (HGFX_CopyUnselectedVideoram) VideoramIndex ^= 1;
            // Mode 5: line parity picks the page, and lines are halved.
            if (GraphicsMode == 5)
            {
                VideoramIndex = Y & 1;
                Y >>= 1;
                Y += 12;
            }

            for (int i = 0; i < Count; i++)
            {
                if (i + X >= 0 && i + X < 640 && Y < 240 && Y >= 0)
                    ColorCache[i] = HGFXVideo[VideoramIndex, X + i + Y * 640];
                else
                    ColorCache[i] = 0;
            }
        }

        /// <summary>
        /// CPU write that may land in the pixel window, the palette window or the register window,
        /// checked in that order. Pixel writes turn the 8 bits into pixels at the mode's position,
        /// clipped to the buffer and, unless HGFX_BorderWrite is set, to the window.
        /// </summary>
        public static void HGFX_WriteByte(int adr, int Value)
        {
            if (!HGFX_On || !HGFX_WriteToMemEnable) return;

            Value &= 0xFF;
            uint ColorByte = (uint)Value;
            int Offset = adr - HGFX_VidAdr;

            if (Offset >= 0 && Offset < 6144)
            {
                HGFX_MT_byteWrite = HGFX_MT_PlanarSpeed;

                #region PAL / NTSC
                if (GraphicsMode == 6 || GraphicsMode == 7)
                {
                    int Lines = GraphicsMode == 6 ? 546 : 576;
                    if (!GraphicsModeEmul)
                    {
                        // Without emulation, the PAL modes keep only 2-bit colour indices.
                        HGFX_SelIndexColor &= 3;
                        HGFX_SelPaperIndexColor &= 3;
                    }
                    int pY = Offset / 90;
                    int pX = (Offset % 90) << 3;
                    if (HGFX_OffsetX < 32768) pX += HGFX_OffsetX;
                    else pX -= 65536 - HGFX_OffsetX;
                    if (HGFX_OffsetY < 32768) pY += HGFX_OffsetY;
                    else pY -= 65536 - HGFX_OffsetY;

                    if (pX < 720 && pY >= 0 && pY < Lines)
                    {
                        switch (HGFX_Mode)
                        {
                            // Mode 0: border writes clear the masked bits, and inside the window
                            // the pixel becomes the inverse of the mask.
                            case 0:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 720)
                                    {
                                        if (HGFX_BorderWrite)
                                            HGFXVideoPAL[x + 720 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                            HGFXVideoPAL[x + 720 * pY] = (byte)(HGFX_PlanarMask ^ 0xFF);
                                    }
                                }
                                return;

                            // Mode 1: set bits paint HGFX_SelIndexColor into the masked bits. With
                            // mask 0x0F, pixel 0x53 and colour 0x0A give 0x5A.
                            case 1:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 720 && (Value & 0x80) != 0)
                                    {
                                        if (HGFX_BorderWrite || (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH))
                                        {
                                            HGFXVideoPAL[x + 720 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[x + 720 * pY] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                        }
                                    }
                                    Value <<= 1;
                                }
                                return;

                            // Mode 2 writes every pixel and restores the old one under clear bits.
                            case 2:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 720)
                                    {
                                        byte px = HGFXVideoPAL[x + 720 * pY];
                                        px &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        px |= (byte)((Value & 0x80) != 0 ? HGFX_SelIndexColor & HGFX_PlanarMask : HGFXVideoPAL[x + 720 * pY]);
                                        if (HGFX_BorderWrite)
                                            HGFXVideoPAL[x + 720 * pY] = px;
                                        else if (x >= 0 && x < 720 && pY >= 0 && pY < Lines)
                                            HGFXVideoPAL[x + 720 * pY] = px;
                                    }
                                    Value <<= 1;
                                }
                                return;

                            case 3:
                            case 4:
                                // Same byte as the last read: paste the cached pixels, then forget
                                // the read.
                                if (Value == ColorCacheB && HGFX_Mode == 3)
                                {
                                    for (int i = 0; i < 8; i++)
                                    {
                                        int x = pX + i;
                                        if (x >= 0 && x < 720)
                                        {
                                            if (HGFX_BorderWrite)
                                            {
                                                int pos = x + 720 * pY;
                                                if (pos < HGFXVideoPAL.Length)
                                                {
                                                    HGFXVideoPAL[pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[pos] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                                }
                                            }
                                            else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                            {
                                                HGFXVideoPAL[x + 720 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[x + 720 * pY] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                            }
                                        }
                                    }
                                    ColorCacheB = -1;
                                    return;
                                }
                                // Otherwise set bits paint HGFX_SelIndexColor and clear bits
                                // HGFX_SelPaperIndexColor.
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 720)
                                    {
                                        int color = (Value & 0x80) != 0 ? HGFX_SelIndexColor : HGFX_SelPaperIndexColor;
                                        if (HGFX_BorderWrite)
                                        {
                                            int pos = x + 720 * pY;
                                            if (pos < HGFXVideoPAL.Length)
                                            {
                                                HGFXVideoPAL[pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[pos] |= (byte)(color & HGFX_PlanarMask);
                                            }
                                        }
                                        else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                        {
                                            HGFXVideoPAL[x + 720 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[x + 720 * pY] |= (byte)(color & HGFX_PlanarMask);
                                        }
                                    }
                                    Value <<= 1;
                                }
                                return;

                            default:
                                return;
                        }
                    }
                    return;
                }
                #endregion

                #region RGB half resolution
                if (GraphicsMode == 8 || GraphicsMode == 9)
                {
                    // Mode 8 without emulation keeps 4-bit indices.
                    if (GraphicsMode == 8 && !GraphicsModeEmul)
                    {
                        HGFX_SelIndexColor &= 0x0F;
                        HGFX_SelPaperIndexColor &= 0x0F;
                    }
                    // Writes go to the selected page.
                    int BufOffset = GraphicsMode == 8 ? HGFX_WriteVideoram * 103680 : 0;
                    int pY = Offset / 45;
                    int pX = (Offset % 45) << 3;
                    if (HGFX_OffsetX < 32768) pX += HGFX_OffsetX;
                    else pX -= 65536 - HGFX_OffsetX;
                    if (HGFX_OffsetY < 32768) pY += HGFX_OffsetY;
                    else pY -= 65536 - HGFX_OffsetY;

                    if (pX < 360 && pY >= 0 && pY < 288)
                    {
                        switch (HGFX_Mode)
                        {
                            case 0:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 360)
                                    {
                                        if (HGFX_BorderWrite)
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] = (byte)(HGFX_PlanarMask ^ 0xFF);
                                    }
                                }
                                return;

                            case 1:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 360 && (Value & 0x80) != 0)
                                    {
                                        if (HGFX_BorderWrite || (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH))
                                        {
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                        }
                                    }
                                    Value <<= 1;
                                }
                                return;

                            case 2:
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 360)
                                    {
                                        byte px = HGFXVideoPAL[BufOffset + x + 360 * pY];
                                        px &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        px |= (byte)((Value & 0x80) != 0 ? HGFX_SelIndexColor & HGFX_PlanarMask : HGFXVideoPAL[BufOffset + x + 360 * pY]);
                                        if (HGFX_BorderWrite)
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] = px;
                                        else if (x >= 0 && x < 360 && pY >= 0 && pY < 288)
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] = px;
                                    }
                                    Value <<= 1;
                                }
                                return;

                            case 3:
                            case 4:
                                if (Value == ColorCacheB && HGFX_Mode == 3)
                                {
                                    for (int i = 0; i < 8; i++)
                                    {
                                        int x = pX + i;
                                        if (x >= 0 && x < 360)
                                        {
                                            if (HGFX_BorderWrite)
                                            {
                                                int pos = BufOffset + x + 360 * pY;
                                                if (pos < HGFXVideoPAL.Length)
                                                {
                                                    HGFXVideoPAL[pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                    HGFXVideoPAL[pos] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                                }
                                            }
                                            else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                            {
                                                HGFXVideoPAL[BufOffset + x + 360 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[BufOffset + x + 360 * pY] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                            }
                                        }
                                    }
                                    ColorCacheB = -1;
                                    return;
                                }
                                for (int x = pX; x < pX + 8; x++)
                                {
                                    if (x >= 0 && x < 360)
                                    {
                                        int color = (Value & 0x80) != 0 ? HGFX_SelIndexColor : HGFX_SelPaperIndexColor;
                                        if (HGFX_BorderWrite)
                                        {
                                            int pos = BufOffset + x + 360 * pY;
                                            if (pos < HGFXVideoPAL.Length)
                                            {
                                                HGFXVideoPAL[pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideoPAL[pos] |= (byte)(color & HGFX_PlanarMask);
                                            }
                                        }
                                        else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && pY >= HGFX_WinY && pY < HGFX_WinY + HGFX_WinH)
                                        {
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideoPAL[BufOffset + x + 360 * pY] |= (byte)(color & HGFX_PlanarMask);
                                        }
                                    }
                                    Value <<= 1;
                                }
                                return;

                            default:
                                return;
                        }
                    }
                    return;
                }
                #endregion

                #region Normal resolution
                int Y = 0;
                int X = 0;
                int Count = 16;
                // Version 2 high resolution: 64 bytes per line, linear.
                if (HGFX_enable_Version == 2 && HGFX_HiRes)
                {
                    Y = Offset >> 6;
                    X = (Offset & 63) << 3;
                    if (HGFX_OffsetX < 32768) X += HGFX_OffsetX;
                    else X -= 65536 - HGFX_OffsetX;
                    if (HGFX_OffsetY < 32768) Y += HGFX_OffsetY;
                    else Y -= 65536 - HGFX_OffsetY;
                    if (HGFX_AdvPos00)
                    {
                        X += 64;
                        Y += 24;
                    }
                    Count = 8;
                }
                else
                {
                    if (!HGFX_LineMode)
                    {
                        Y = (Offset & 6144) >> 5;
                        Y += (Offset & 224) >> 2;
                        Y += (Offset & 1792) >> 8;
                    }
                    else
                    {
                        Y = Offset >> 5;
                    }
                    X = (Offset & 31) << 3;

                    // Version 1 adds the offsets without sign handling.
                    if (HGFX_enable_Version == 1)
                    {
                        X += HGFX_OffsetX;
                        Y += HGFX_OffsetY;
                    }
                    else
                    {
                        if (HGFX_OffsetX < 32768) X += HGFX_OffsetX;
                        else X -= 65536 - HGFX_OffsetX;
                        if (HGFX_OffsetY < 32768) Y += HGFX_OffsetY;
                        else Y -= 65536 - HGFX_OffsetY;
                    }

                    if (HGFX_HiRes)
                    {
                        if (HGFX_AdvPos00)
                        {
                            X += 64;
                            Y += 24;
                        }
                        Count = 8;
                    }
                    else
                    {
                        if (HGFX_AdvPos00)
                        {
                            X += 32;
                            Y += 24;
                        }
                        // Low resolution doubles X; below, the bit shifts every second entry.
                        X <<= 1;
                    }
                }

                int VideoramIndex = HGFX_WriteVideoram;
                if (GraphicsMode == 5)
                {
                    // Mode 5: Y 34 writes page 0 row 29, and Y 35 writes page 1 row 29.
                    VideoramIndex = Y & 1;
                    Y >>= 1;
                    Y += 12;
                }

                if (X < 640 && Y >= 0 && Y < 240)
                {
                    switch (HGFX_Mode)
                    {
                        case 0:
                            for (int x = X; x < X + Count; x++)
                            {
                                if (x >= 0 && x < 640)
                                {
                                    if (HGFX_BorderWrite)
                                        HGFXVideo[VideoramIndex, x + 640 * Y] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                    else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && Y >= HGFX_WinY && Y < HGFX_WinY + HGFX_WinH)
                                        HGFXVideo[VideoramIndex, x + 640 * Y] = (byte)(HGFX_PlanarMask ^ 0xFF);
                                }
                            }
                            return;

                        case 1:
                            for (int x = X; x < X + Count; x++)
                            {
                                if (x >= 0 && x < 640 && (Value & 0x80) != 0)
                                {
                                    if (HGFX_BorderWrite || (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && Y >= HGFX_WinY && Y < HGFX_WinY + HGFX_WinH))
                                    {
                                        HGFXVideo[VideoramIndex, x + 640 * Y] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        HGFXVideo[VideoramIndex, x + 640 * Y] |= (byte)(HGFX_SelIndexColor & HGFX_PlanarMask);
                                    }
                                }
                                // One bit per pixel in HiRes, one per pair of entries otherwise.
                                if (HGFX_HiRes || (x & 1) == 1) Value <<= 1;
                            }
                            return;

                        case 2:
                            for (int x = X; x < X + Count; x++)
                            {
                                if (x >= 0 && x < 640)
                                {
                                    byte px = HGFXVideo[VideoramIndex, x + 640 * Y];
                                    px &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                    px |= (byte)((Value & 0x80) != 0 ? HGFX_SelIndexColor & HGFX_PlanarMask : HGFXVideo[VideoramIndex, x + 640 * Y]);
                                    // Outside border writes, mode 2 reaches only the 512 x 192
                                    // area, x 64-575 and y 24-215.
                                    if (HGFX_BorderWrite)
                                        HGFXVideo[VideoramIndex, x + 640 * Y] = px;
                                    else if (x > 63 && x < 576 && Y > 23 && Y < 216)
                                        HGFXVideo[VideoramIndex, x + 640 * Y] = px;
                                }
                                if (HGFX_HiRes || (x & 1) == 1) Value <<= 1;
                            }
                            return;

                        case 3:
                        case 4:
                            if (Value == ColorCacheB && HGFX_Mode == 3)
                            {
                                for (int i = 0; i < Count; i++)
                                {
                                    int x = X + i;
                                    if (x >= 0 && x < 640)
                                    {
                                        if (HGFX_BorderWrite)
                                        {
                                            int pos = x + 640 * Y;
                                            // Keeps the write inside one 153600-byte page.
                                            if (pos < 153600)
                                            {
                                                HGFXVideo[VideoramIndex, pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                                HGFXVideo[VideoramIndex, pos] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                            }
                                        }
                                        else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && Y >= HGFX_WinY && Y < HGFX_WinY + HGFX_WinH)
                                        {
                                            HGFXVideo[VideoramIndex, x + 640 * Y] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideo[VideoramIndex, x + 640 * Y] |= (byte)(ColorCache[i] & HGFX_PlanarMask);
                                        }
                                    }
                                }
                                ColorCacheB = -1;
                                return;
                            }
                            for (int x = X; x < X + Count; x++)
                            {
                                if (x >= 0 && x < 640)
                                {
                                    int color = (Value & 0x80) != 0 ? HGFX_SelIndexColor : HGFX_SelPaperIndexColor;
                                    if (HGFX_BorderWrite)
                                    {
                                        int pos = x + 640 * Y;
                                        if (pos < 153600)
                                        {
                                            HGFXVideo[VideoramIndex, pos] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                            HGFXVideo[VideoramIndex, pos] |= (byte)(color & HGFX_PlanarMask);
                                        }
                                    }
                                    else if (x >= HGFX_WinX && x < HGFX_WinX + HGFX_WinW && Y >= HGFX_WinY && Y < HGFX_WinY + HGFX_WinH)
                                    {
                                        HGFXVideo[VideoramIndex, x + 640 * Y] &= (byte)(HGFX_PlanarMask ^ 0xFF);
                                        HGFXVideo[VideoramIndex, x + 640 * Y] |= (byte)(color & HGFX_PlanarMask);
                                    }
                                }
                                if (HGFX_HiRes || (x & 1) == 1) Value <<= 1;
                            }
                            return;

                        default:
                            return;
                    }
                }
                return;
                #endregion
            }

            #region Palette
            // Palette window: 768 bytes, entry = offset / 3, component = offset % 3. Offset 7 is
            // entry 2, bits 8-15.
            Offset = adr - HGFX_IndexesAdr;
            if (Offset >= 0 && Offset < 768)
            {
                int idx = Offset / 3;
                int component = Offset % 3;
                if (HGFX_RGB_palette) component = 2 - component;
                switch (component)
                {
                    case 2:
                        HGFX_IndexColors[idx] = (HGFX_IndexColors[idx] & 0xFFFF00) | ColorByte;
                        break;
                    case 1:
                        HGFX_IndexColors[idx] = (HGFX_IndexColors[idx] & 0xFF00FF) | (ColorByte << 8);
                        break;
                    case 0:
                        HGFX_IndexColors[idx] = (HGFX_IndexColors[idx] & 0x00FFFF) | (ColorByte << 16);
                        break;
                }
                return;
            }
            #endregion

            #region Registers
            // Register window; addresses below its start are ignored.
            Offset = adr - HGFX_RegAdr;
            if (Offset < 0) return;

            if (HGFX_enable_Version == 1)
            {
                switch (Offset)
                {
                    // Bits 0-1 mode, bit 2 clear keeps the paper-origin shift, bit 3 border
                    // writes, bit 4 line mode.
                    case HGFX_R_Mode:
                        HGFX_Mode = Value & 3;
                        HGFX_AdvPos00 = (Value & 4) == 0;
                        HGFX_BorderWrite = (Value & 8) != 0;
                        HGFX_LineMode = (Value & 16) != 0;
                        return;

                    case HGFX_R_SelectIndexColor:
                        HGFX_SelIndexColor = Value;
                        return;

                    // Bits 5-7 all zero start a buffer reset, with bits 0-1 as the fast mode.
                    // Otherwise bits 5-7 pick bytes 0, 1 and 2 of the selected entry and bits 0-3
                    // the level. Bit 4 set writes only the low nibble; clear fills both nibbles,
                    // so 0xE5 gives 0x555555.
                    case HGFX_R_Color:
                        if ((Value & 0xE0) == 0)
                        {
                            Z80.HGFX_FastMode = Value & 3;
                            HGFX_PlanarMaskTemp = HGFX_PlanarMask;
                            HGFX_ResetBuffer_Pos = 0;
                            return;
                        }
                        int Component = Value & 0x0F;
                        if ((Value & 0x10) != 0)
                        {
                            if ((Value & 0x20) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0xFFFFF0;
                                HGFX_IndexColors[HGFX_SelIndexColor] |= (byte)Component;
                            }
                            if ((Value & 0x40) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0xFFF0FF;
                                HGFX_IndexColors[HGFX_SelIndexColor] |= (uint)(Component << 8);
                            }
                            if ((Value & 0x80) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0xF0FFFF;
                                HGFX_IndexColors[HGFX_SelIndexColor] |= (uint)(Component << 16);
                            }
                        }
                        else
                        {
                            if ((Value & 0x20) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0xFFFF00;
                                HGFX_IndexColors[HGFX_SelIndexColor] += (uint)((Component << 4) | Component);
                            }
                            if ((Value & 0x40) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0xFF00FF;
                                HGFX_IndexColors[HGFX_SelIndexColor] += (uint)(((Component << 4) | Component) << 8);
                            }
                            if ((Value & 0x80) != 0)
                            {
                                HGFX_IndexColors[HGFX_SelIndexColor] &= 0x00FFFF;
                                HGFX_IndexColors[HGFX_SelIndexColor] += (uint)(((Component << 4) | Component) << 16);
                            }
                        }
                        return;

                    case HGFX_R_PlanarMask:
                        // Mode 5 keeps a 4-bit mask.
                        HGFX_PlanarMask = GraphicsMode == 5 ? Value & 0x0F : Value;
                        return;

                    // Low byte of OffsetX; it follows into LockCopyPosX unless the lock is on.
                    case HGFX_R_OffsetXL:
                        HGFX_OffsetX &= 0xFF00;
                        HGFX_OffsetX |= Value & 0xFF;
                        if (!HGFX_LockCopyPos) HGFX_LockCopyPosX = HGFX_OffsetX;
                        return;

                    // Multi-purpose register: 0-3 set the OffsetX high byte, 100xxxxx the read X
                    // offset and lock, 0100xxxx the pages, 1100xxxx resolution, HAM 2, border
                    // index and HGFX_ZX2Index0.
                    case HGFX_R_Advanced:
                        if ((Value & 0xFC) == 0)
                        {
                            HGFX_OffsetX &= 0xFF;
                            HGFX_OffsetX |= Value << 8;
                            if (!HGFX_LockCopyPos) HGFX_LockCopyPosX = HGFX_OffsetX;
                            return;
                        }
                        if ((Value & 0xE0) == 0x80)
                        {
                            HGFX_ReadOffsetX = Value & 0x0F;
                            HGFX_LockCopyPos = (Value & 0x10) != 0;
                            return;
                        }
                        if ((Value & 0xF0) == 0x40)
                        {
                            HGFX_WriteVideoram = (Value & 2) == 0 ? 0 : 1;
                            HGFX_VisibleVideoram = (Value & 1) == 0 ? 0 : 1;
                            HGFX_CopyUnselectedVideoram = (Value & 4) != 0;
                            return;
                        }
                        if ((Value & 0xF0) == 0xC0)
                        {
                            HGFX_HiRes = (Value & 1) != 0;
                            HGFX_HAM = (Value & 2) == 0 ? 0 : 2;
                            HGFX_BorderInColorIndex0 = (Value & 4) != 0;
                            HGFX_ZX2Index0 = (Value & 8) == 0;
                        }
                        return;

                    case HGFX_R_OffsetY:
                        HGFX_OffsetY &= 0xFF00;
                        HGFX_OffsetY |= Value & 0xFF;
                        if (!HGFX_LockCopyPos) HGFX_LockCopyPosY = HGFX_OffsetY;
                        return;

                    // A copy start reloads the working registers: From unless bit 6 is set, To
                    // unless bit 5 is set, and length and moduli always.
                    case HGFX_R_CMODE:
                        HGFX_CopyMode = Value;
                        if ((Value & 0x40) == 0)
                        {
                            HGFX_CopyFromT = (ushort)HGFX_CopyFrom;
                            Z80.MB03_AbRAM_FromT = (MB03_WideRAM_From << 16) | HGFX_CopyFrom;
                        }
                        if ((Value & 0x20) == 0)
                        {
                            HGFX_CopyToT = (ushort)HGFX_CopyTo;
                            Z80.MB03_AbRAM_ToT = (MB03_WideRAM_To << 16) | HGFX_CopyTo;
                        }
                        HGFX_CopyLenT = (ushort)HGFX_CopyLen;
                        HGFX_CopyModFT = HGFX_CopyModF;
                        HGFX_CopyModTT = HGFX_CopyModT;
                        return;

                    // Address bytes update the working copy at once, together with the third byte:
                    // From 0x1234 with third byte 0x05 gives 0x051234.
                    case HGFX_R_C_F:
                        HGFX_CopyFrom &= 0xFF00;
                        HGFX_CopyFrom |= Value;
                        HGFX_CopyFromT = (ushort)HGFX_CopyFrom;
                        Z80.MB03_AbRAM_FromT = (MB03_WideRAM_From << 16) | HGFX_CopyFrom;
                        return;

                    case HGFX_R_C_F + 1:
                        HGFX_CopyFrom &= 0xFF;
                        HGFX_CopyFrom |= Value << 8;
                        HGFX_CopyFromT = (ushort)HGFX_CopyFrom;
                        Z80.MB03_AbRAM_FromT = (MB03_WideRAM_From << 16) | HGFX_CopyFrom;
                        return;

                    case HGFX_R_C_T:
                        HGFX_CopyTo &= 0xFF00;
                        HGFX_CopyTo |= Value;
                        HGFX_CopyToT = (ushort)HGFX_CopyTo;
                        Z80.MB03_AbRAM_ToT = (MB03_WideRAM_To << 16) | HGFX_CopyTo;
                        return;

                    case HGFX_R_C_T + 1:
                        HGFX_CopyTo &= 0xFF;
                        HGFX_CopyTo |= Value << 8;
                        HGFX_CopyToT = (ushort)HGFX_CopyTo;
                        Z80.MB03_AbRAM_ToT = (MB03_WideRAM_To << 16) | HGFX_CopyTo;
                        return;

                    // The length takes effect at the next CMODE write.
                    case HGFX_R_C_Len:
                        HGFX_CopyLen &= 0xFF00;
                        HGFX_CopyLen |= Value;
                        return;

                    case HGFX_R_C_Len + 1:
                        HGFX_CopyLen &= 0xFF;
                        HGFX_CopyLen |= Value << 8;
                        return;

                    case HGFX_R_C_ModF:
                        HGFX_CopyModF = Value;
                        return;

                    case HGFX_R_C_OffF:
                        HGFX_CopyOffF = Value;
                        return;

                    case HGFX_R_C_ModT:
                        HGFX_CopyModT = Value;
                        return;

                    case HGFX_R_C_OffT:
                        HGFX_CopyOffT = Value;
                        return;

                    case HGFX_R_MB03_MEM_From:
                        MB03_WideRAM_From = (byte)Value;
                        Z80.MB03_AbRAM_FromT = (MB03_WideRAM_From << 16) | HGFX_CopyFrom;
                        return;

                    case HGFX_R_MB03_MEM_To:
                        MB03_WideRAM_To = (byte)Value;
                        Z80.MB03_AbRAM_ToT = (MB03_WideRAM_To << 16) | HGFX_CopyTo;
                        return;
                }
                return;
            }

            // Version 2 register map.
            switch (Offset)
            {
                // Pages (not in HiRes, where everything uses page 0), window enable and chunky
                // transparency. HGFX_CopyUnselectedVideoram is true exactly when bit 2's source
                // page differs from the write page.
                case 0:
                    if (HGFX_HiRes)
                    {
                        HGFX_VisibleVideoram = 0;
                        HGFX_WriteVideoram = 0;
                        HGFX_CopyUnselectedVideoram = false;
                        HGFX_SourceVideoram = 0;
                    }
                    else
                    {
                        HGFX_VisibleVideoram = (Value & 1) == 0 ? 0 : 1;
                        HGFX_WriteVideoram = (Value & 2) == 0 ? 0 : 1;
                        if ((Value & 4) != 0)
                            HGFX_CopyUnselectedVideoram = HGFX_WriteVideoram == 0;
                        else
                            HGFX_CopyUnselectedVideoram = HGFX_WriteVideoram != 0;
                        HGFX_SourceVideoram = (Value & 4) == 0 ? 0 : 1;
                    }
                    HGFX_WindowsEnable = (Value & 8) != 0;
                    HGFX_ChunkyTransparency = (Value & 16) != 0;
                    WindowsRecalc();
                    return;

                // 0 gives mode 1, 1 mode 3, 2 mode 4; 3 keeps the current mode.
                case 1:
                    switch (Value & 3)
                    {
                        case 0: HGFX_Mode = 1; break;
                        case 1: HGFX_Mode = 3; break;
                        case 2: HGFX_Mode = 4; break;
                    }
                    return;

                // 2 starts a reset with fast mode 0 and 1 with fast mode 3; other values do
                // nothing.
                case 2:
                    switch (Value)
                    {
                        case 2:
                            Z80.HGFX_FastMode = 0;
                            HGFX_PlanarMaskTemp = HGFX_PlanarMask;
                            HGFX_ResetBuffer_Pos = 0;
                            break;
                        case 1:
                            Z80.HGFX_FastMode = 3;
                            HGFX_PlanarMaskTemp = HGFX_PlanarMask;
                            HGFX_ResetBuffer_Pos = 0;
                            break;
                    }
                    return;

                case 3:
                    HGFX_SelIndexColor = Value;
                    return;

                case 4:
                    HGFX_PlanarMask = GraphicsMode == 5 ? Value & 0x0F : Value;
                    return;

                // 16-bit offsets written a byte at a time.
                case 5:
                    HGFX_OffsetX = (HGFX_OffsetX & 0xFF00) | (Value & 0xFF);
                    return;
                case 6:
                    HGFX_OffsetX = (HGFX_OffsetX & 0xFF) | ((Value & 0xFF) << 8);
                    return;
                case 7:
                    HGFX_OffsetY = (HGFX_OffsetY & 0xFF00) | (Value & 0xFF);
                    return;
                case 8:
                    HGFX_OffsetY = (HGFX_OffsetY & 0xFF) | ((Value & 0xFF) << 8);
                    return;
                case 9:
                    HGFX_ReadOffsetX = (HGFX_ReadOffsetX & 0xFF00) | (Value & 0xFF);
                    return;
                case 10:
                    HGFX_ReadOffsetX = (HGFX_ReadOffsetX & 0xFF) | ((Value & 0xFF) << 8);
                    return;
                case 11:
                    HGFX_ReadOffsetY = (HGFX_ReadOffsetY & 0xFF00) | (Value & 0xFF);
                    return;
                case 12:
                    HGFX_ReadOffsetY = (HGFX_ReadOffsetY & 0xFF) | ((Value & 0xFF) << 8);
                    return;

                case 13:
                    HGFX_HAM = Value & 3;
                    return;
                case 14:
                    HGFX_SelPaperIndexColor = Value;
                    return;
                case 15:
                    HGFX_FillMask = Value;
                    return;

                // Window registers; each write recomputes the window.
                case 16:
                    HGFX_WinXraw = (HGFX_WinXraw & 0xFF00) + Value;
                    WindowsRecalc();
                    return;
                case 17:
                    HGFX_WinXraw = (HGFX_WinXraw & 0xFF) + (Value << 8);
                    WindowsRecalc();
                    return;
                case 18:
                    HGFX_WinYraw = (HGFX_WinYraw & 0xFF00) + Value;
                    WindowsRecalc();
                    return;
                case 19:
                    HGFX_WinYraw = (HGFX_WinYraw & 0xFF) + (Value << 8);
                    WindowsRecalc();
                    return;
                case 20:
                    HGFX_WinWraw = (HGFX_WinWraw & 0xFF00) + Value;
                    WindowsRecalc();
                    return;
                case 21:
                    HGFX_WinWraw = (HGFX_WinWraw & 0xFF) + (Value << 8);
                    WindowsRecalc();
                    return;
                case 22:
                    HGFX_WinHraw = (HGFX_WinHraw & 0xFF00) + Value;
                    WindowsRecalc();
                    return;
                case 23:
                    HGFX_WinHraw = (HGFX_WinHraw & 0xFF) + (Value << 8);
                    WindowsRecalc();
                    return;
            }
            #endregion
        }

        /// <summary>
        /// Turns the raw window registers into buffer pixels. PAL modes use them as they are, or
        /// the whole frame. Other modes double X and width in low resolution, halve Y and height in
        /// mode 5, and shift by 64 and 24. Raw X 10 and width 100 in low resolution give X 84 and
        /// width 200.
        /// </summary>
        public static void WindowsRecalc()
        {
            if (GraphicsMode == 6 || GraphicsMode == 7 || GraphicsMode == 8 || GraphicsMode == 9)
            {
                if (HGFX_WindowsEnable)
                {
                    HGFX_WinX = HGFX_WinXraw;
                    HGFX_WinY = HGFX_WinYraw;
                    HGFX_WinW = HGFX_WinWraw;
                    HGFX_WinH = HGFX_WinHraw;
                    return;
                }
                HGFX_WinX = 0;
                HGFX_WinY = 0;
                HGFX_WinW = (GraphicsMode == 6 || GraphicsMode == 7) ? 720 : 360;
                HGFX_WinH = GraphicsMode == 6 ? 546 : (GraphicsMode == 7 ? 576 : 288);
                return;
            }

            if (HGFX_WindowsEnable)
            {
                HGFX_WinX = (HGFX_HiRes ? HGFX_WinXraw : HGFX_WinXraw * 2) + 64;
                HGFX_WinW = HGFX_HiRes ? HGFX_WinWraw : HGFX_WinWraw * 2;
                HGFX_WinY = (GraphicsMode == 5 ? HGFX_WinYraw / 2 : HGFX_WinYraw) + 24;
                HGFX_WinH = GraphicsMode == 5 ? HGFX_WinHraw / 2 : HGFX_WinHraw;
                return;
            }
            // No window: the 512 x 192 paper.
            HGFX_WinX = 64;
            HGFX_WinY = 24;
            HGFX_WinW = 512;
            HGFX_WinH = 192;
        }

        /// <summary>
        /// Register write in the fast-DMA window: set = offset / 32, register = offset % 32.
        /// Register 0 starts a transfer at once; the others store 16- or 24-bit values a byte at a
        /// time.
        /// </summary>
        public static void FDMA_WriteByte(int adr, int Value)
        {
            int reg = adr - FastDMA_PortAdr;
            if (reg < 0 || reg >= 64) return;

            FDMA_Sada = reg / 32;
            if (FDMA_Sada >= FDMA_ActiveChans) return;

            reg &= 31;
            FDMA_def dma = FDMA_reg[FDMA_Sada];
            switch (reg)
            {
                case 0:
                    FLDIR_Prefs = Value;
                    // 24-bit addressing comes from register 16 bit 0 of this set.
                    FDMA24_active = (dma.FLDIR_Prefs2 & 1) != 0;
                    dma.FLDIR_24b = FDMA24_active;
                    // Bit 0 clear restarts from the programmed source; set, the source goes on
                    // from where the last transfer left it.
                    if ((FLDIR_Prefs & 1) == 0)
                    {
                        if (dma.FLDIR_24b) dma.FLDIR_S_Adr24T = dma.FLDIR_S_Adr24;
                        else dma.FLDIR_S_Adr16T = dma.FLDIR_S_Adr16;
                        dma.FDMA_SfloatModeC = 0;
                    }
                    if ((FLDIR_Prefs & 2) == 0)
                    {
                        if (dma.FLDIR_24b) dma.FLDIR_D_Adr24T = dma.FLDIR_D_Adr24;
                        else dma.FLDIR_D_Adr16T = dma.FLDIR_D_Adr16;
                        dma.FDMA_DfloatModeC = 0;
                    }
                    dma.FillMode = (FLDIR_Prefs & 32) != 0;
                    dma.FLDIR_S_CopyT = dma.FLDIR_S_Copy;
                    dma.FLDIR_D_CopyT = dma.FLDIR_D_Copy;
                    // A 16-bit length of 0 means 65536.
                    if (FDMA24_active)
                        FLDIR_LengthT = dma.FLDIR_Length24;
                    else
                        FLDIR_LengthT = dma.FLDIR_Length16 == 0 ? 65536 : dma.FLDIR_Length16 & 0xFFFF;
                    dma.FDMA_SfloatMode = (FLDIR_Prefs & 8) != 0;
                    dma.FDMA_DfloatMode = (FLDIR_Prefs & 16) != 0;
                    XNA.FDMA_indicatorTimer = 2;
                    FDMA_Transfer(dma);
                    break;

                case 1: dma.FLDIR_Length16 = (dma.FLDIR_Length16 & 0xFF00) | (Value & 0xFF); break;
                case 2: dma.FLDIR_Length16 = (dma.FLDIR_Length16 & 0xFF) | ((Value & 0xFF) << 8); break;
                // Address and copy-count writes also reset the working copy.
                case 3: dma.FLDIR_S_Adr16 = dma.FLDIR_S_Adr16T = (dma.FLDIR_S_Adr16 & 0xFF00) | (Value & 0xFF); break;
                case 4: dma.FLDIR_S_Adr16 = dma.FLDIR_S_Adr16T = (dma.FLDIR_S_Adr16 & 0xFF) | ((Value & 0xFF) << 8); break;
                case 5: dma.FLDIR_S_Copy = dma.FLDIR_S_CopyT = (dma.FLDIR_S_CopyT & 0xFF00) | (Value & 0xFF); break;
                case 6: dma.FLDIR_S_Copy = dma.FLDIR_S_CopyT = (dma.FLDIR_S_CopyT & 0xFF) | ((Value & 0xFF) << 8); break;
                case 7: dma.FLDIR_S_Modulo = (dma.FLDIR_S_Modulo & 0xFF00) | (Value & 0xFF); break;
                case 8: dma.FLDIR_S_Modulo = (dma.FLDIR_S_Modulo & 0xFF) | ((Value & 0xFF) << 8); break;
                case 9: dma.FLDIR_D_Adr16 = dma.FLDIR_D_Adr16T = (dma.FLDIR_D_Adr16 & 0xFF00) | (Value & 0xFF); break;
                case 10: dma.FLDIR_D_Adr16 = dma.FLDIR_D_Adr16T = (dma.FLDIR_D_Adr16 & 0xFF) | ((Value & 0xFF) << 8); break;
                case 11: dma.FLDIR_D_Copy = dma.FLDIR_D_CopyT = (dma.FLDIR_D_CopyT & 0xFF00) | (Value & 0xFF); break;
                case 12: dma.FLDIR_D_Copy = dma.FLDIR_D_CopyT = (dma.FLDIR_D_CopyT & 0xFF) | ((Value & 0xFF) << 8); break;
                case 13: dma.FLDIR_D_Modulo = (dma.FLDIR_D_Modulo & 0xFF00) | (Value & 0xFF); break;
                case 14: dma.FLDIR_D_Modulo = (dma.FLDIR_D_Modulo & 0xFF) | ((Value & 0xFF) << 8); break;

                case 16:
                    // Bit 0 with bit 1 makes the source 24-bit, and bit 0 with bit 2 the
                    // destination: 0x07 both, 0x03 source only, 0x05 destination only.
                    dma.FDMA_S_24b = (Value & 3) == 3;
                    dma.FDMA_D_24b = (Value & 5) == 5;
                    dma.View24b = (Value & 1) != 0;
                    dma.FLDIR_Prefs2 = Value;
                    break;

                case 17: dma.FLDIR_S_Adr24 = dma.FLDIR_S_Adr24T = (dma.FLDIR_S_Adr24 & 0xFFFF00) | (Value & 0xFF); break;
                case 18: dma.FLDIR_S_Adr24 = dma.FLDIR_S_Adr24T = (dma.FLDIR_S_Adr24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                case 19: dma.FLDIR_S_Adr24 = dma.FLDIR_S_Adr24T = (dma.FLDIR_S_Adr24 & 0x00FFFF) | ((Value & 0xFF) << 16); break;
                case 20: dma.FLDIR_D_Adr24 = dma.FLDIR_D_Adr24T = (dma.FLDIR_D_Adr24 & 0xFFFF00) | (Value & 0xFF); break;
                case 21: dma.FLDIR_D_Adr24 = dma.FLDIR_D_Adr24T = (dma.FLDIR_D_Adr24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                case 22: dma.FLDIR_D_Adr24 = dma.FLDIR_D_Adr24T = (dma.FLDIR_D_Adr24 & 0x00FFFF) | ((Value & 0xFF) << 16); break;
                case 23: dma.FLDIR_Length24 = (dma.FLDIR_Length24 & 0xFFFF00) | (Value & 0xFF); break;
                case 24: dma.FLDIR_Length24 = (dma.FLDIR_Length24 & 0xFF00FF) | ((Value & 0xFF) << 8); break;
                case 25: dma.FLDIR_Length24 = (dma.FLDIR_Length24 & 0x00FFFF) | ((Value & 0xFF) << 16); break;
            }
        }

        /// <summary>
        /// The transfer that register 0 starts: FLDIR_LengthT bytes from the working source to the
        /// working destination, through the CPU's 64 KB view or, for a 24-bit side, the SRAM of the
        /// board that is on. After each Copy bytes (when Copy is set) a side's address moves on by its
        /// Modulo; fill mode writes the first source byte over and over. The working addresses stay
        /// where the transfer ended. The float modes are not run.
        /// </summary>
        static void FDMA_Transfer(FDMA_def dma)
        {
            // 24-bit sides use the SRAM of the active board, with the address wrapped by its
            // length.
            byte[] sram = MB03.Enable ? MB03.SRAM : Element.eSRAM;
            int source = dma.FLDIR_S_AdrT, destination = dma.FLDIR_D_AdrT;
            byte value = 0;
            // The CPU's memory accesses count contention against the beam; the transfer's do not.
            int videoTacts = Z80.VideoTacts, m1 = Z80.VideoTacts_M1, extra = Z80.VideoTacts_ExtraAdd, readBytes = Z80.VideoTacts_ReadBytesTacts;
            // The bytes written go to memory, not to the register window they may cross.
            int window = FastDMA_PortAdr;
            FastDMA_PortAdr = 0x10000;
            for (int n = 0; n < FLDIR_LengthT; n++)
            {
                // Fill mode reads once and leaves the source where it is.
                if (n == 0 || !dma.FillMode)
                    value = dma.FDMA_S_24b ? sram[source % sram.Length] : (byte)Z80.peekb(source);
                if (!dma.FillMode) source = FDMA_Step(source, ref dma.FLDIR_S_CopyT, dma.FLDIR_S_Copy, dma.FLDIR_S_Modulo);
                if (dma.FDMA_D_24b) sram[destination % sram.Length] = value;
                else Z80.pokeb(destination, value);
                destination = FDMA_Step(destination, ref dma.FLDIR_D_CopyT, dma.FLDIR_D_Copy, dma.FLDIR_D_Modulo);
            }
            FastDMA_PortAdr = window;
            Z80.VideoTacts = videoTacts;
            Z80.VideoTacts_M1 = m1;
            Z80.VideoTacts_ExtraAdd = extra;
            Z80.VideoTacts_ReadBytesTacts = readBytes;
            FLDIR_LengthT = 0;
            dma.FLDIR_S_AdrT = source;
            dma.FLDIR_D_AdrT = destination;
        }

        /// <summary>A side's next address: one on, and Modulo more after each Copy bytes when Copy is set.</summary>
        static int FDMA_Step(int adr, ref int copyLeft, int copy, int modulo)
        {
            adr++;
            // Copy 4 and Modulo 28 from 0 give bytes 0-3, then 32-35: a 4-byte column at a 32-byte
            // stride.
            if (copy != 0 && --copyLeft <= 0)
            {
                copyLeft = copy;
                adr += modulo;
            }
            return adr;
        }

        /// <summary>
        /// Starts recording with no edges and a low level.
        /// </summary>
        public static void RecordSave_Start()
        {
            RecordedData = new List<int>(0);
            Save_DelkaHrany = 0;
            Save_Hrana = false;
            AudioRecord = true;
        }

        /// <summary>
        /// Ends recording and drops edges not yet made into a block.
        /// </summary>
        public static void RecordSave_Stop()
        {
            RecordedData = new List<int>(0);
            Save_DelkaHrany =0;
            Save_Hrana = false;
            AudioRecord = false;
        }

        /// <summary>
        /// Called at each edge and on long silence. A length over 2300 T-states closes the
        /// recording: the edges are decoded into a block with ID 0x10 and appended to SaveRecord,
        /// or dropped if they don't decode. Shorter lengths are appended.
        /// </summary>
        private static  void RecordWorker()
        {
            if (Save_DelkaHrany > 2300)
            {
                TzxDef block = new TzxDef();
                block.DataBlock = Hrany2Data();
                if (block.DataBlock != null)
                {
                    block.TzxBlockID=0x10;
                    SaveRecord = SaveDialogs.SaveData.TzxAdd(SaveRecord, block);
                    Z80.RecordChanged = true;
                }
                else
                {
                    RecordedData = new List<int>(0);
                }
            }
            else
            {
               RecordedData.Add(Save_DelkaHrany);
            }
            Save_DelkaHrany = 0;
                                 
        }

        /// <summary>
        /// Decodes edge lengths into bytes or returns null. It skips long gaps, finds the first
        /// edge of 2136-2200, skips all of those, and checks two sync edges. It then reads pairs:
        /// both 1300-1900 give a 1 bit and both 700-1000 a 0, most significant bit first. Any other
        /// pair, or running off the list, gives null.
        /// </summary>
        private static byte[] Hrany2Data()
        {
            int pos = 0;
            if (RecordedData.Count == 0)
                return null;
            while (RecordedData[pos] >= 2300)
            {
                pos++;
                if (RecordedData.Count == pos) return null;
            }

            try
            {
                //najdi hranu s dobou 2168 us
                while ((RecordedData[pos] < 2136) || (RecordedData[pos] > 2200))
                {
                    pos++;
                    if (RecordedData.Count == pos) return null;
                }

                //preskakuj vsechny hrany s delkou od 2168 us
                while ((RecordedData[pos] >= 2136) && (RecordedData[pos] <= 2200))
                {
                    pos++;
                    if (RecordedData.Count == pos) return null;
                }

                //test prvni hrany '1'
                if ((RecordedData[pos] < 635) || (RecordedData[pos] > 767)) return null;
                pos++;

                if ((RecordedData[pos] < 703) || (RecordedData[pos] > 980)) return null;
                pos++;

                //test posledni hrany '1'
                if ((RecordedData[RecordedData.Count - 1 - pos] < 916) && (RecordedData[RecordedData.Count - 1 - pos] > 980)) return null;

                // Sixteen edges make a byte: 161 edges left give BufSize 160 and 10 bytes.
                int BufSize = (RecordedData.Count - pos) - 1;
                if ((BufSize & 1) == 1) BufSize++;//make even
                byte[] data = new byte[BufSize / 16];

                int lastpos = 0;
                byte onebit=0x80;

                bool IsOk = false;

                //vytvoreni dat tapu z hran
                while (lastpos < data.Length)
                {
                    IsOk = false;
                    if ((RecordedData[pos] >= 1300) && (RecordedData[pos] <= 1900) && (RecordedData[pos + 1] >= 1300) && (RecordedData[pos + 1] <= 1900))//1710
                    {
                        IsOk = true;
                        data[lastpos] |= onebit;
                        onebit>>=1;
                        if (onebit == 0)
                        {
                            onebit = 0x80;
                            lastpos++;
                        }
                    }

                    if ((RecordedData[pos] >= 700) && (RecordedData[pos] <= 1000) && (RecordedData[pos + 1] >= 700) && (RecordedData[pos + 1] <= 1000))//0
                    {
                        IsOk = true;                       
                        onebit>>=1;
                        if (onebit == 0)
                        {
                            onebit = 0x80;
                            lastpos++;
                        }
                    }

                    if (IsOk)
                        pos += 2;
                    else
                        return null;
                }
                // The edges are used up, and the list starts again.
                RecordedData = new List<int>(0);
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Page 1 maps pages 4 and 5 into banks 2 and 3, and any other value maps 2 and 3.
        /// </summary>
        public static void GamaRamPageChange(int page)
        {
            RAMpage = page;
            if (RAMpage == 0x01)
            {
                Z80.RamMap[2] = 4;
                Z80.RamMap[3] = 5;
            }
            else
            {
                Z80.RamMap[2] = 2;
                Z80.RamMap[3] = 3;
            }
        }

        /// <summary>
        /// Brings the selected model to its start state. It clears DMA, sound, graphics and
        /// disk-controller state, sets paging per model, and resets or frees each board. It then
        /// starts the CPU thread on the first call, or resets the CPU on later ones.
        /// </summary>
        public static void Reset()
        {
            // MB03 and Element machines share the LMN128 features.
            LMN128 = MB03.Enable || SelectedModel == ModelElement;

            FastDMA_PortAdr = 0x10000;
            FLDIR_LengthT = 0;

            FDMA_reg[0] = new FDMA_def();
            FDMA_reg[1] = new FDMA_def();
            FDMA_reg[2] = new FDMA_def();
            FDMA_reg[3] = new FDMA_def();

            DMA.DMA_Reset();

            Z80.CPU_pause = false;


            Audio.Reset();
            HGFX_Reset();
            WD2797.Reset();
            UlaPlus_Reg64 = false;

            // Default UlaPlus palette; UlaPlusColors is created here.
            UlaPlusColors = new byte[] { 
                0x00, 0x02, 0x14, 0x16, 0xA0, 0xA2, 0xB4, 0xB6, 0x00, 0x02, 0x14, 0x16, 0xA0, 0xA2, 0xB4, 0xB6, 
                0x00, 0x03, 0x1C, 0x1F, 0xE0, 0xE3, 0xFC, 0xFF, 0x00, 0x03, 0x1C, 0x1F, 0xE0, 0xE3, 0xFC, 0xFF, 
                0x00, 0x01, 0x0C, 0x0D, 0x60, 0x61, 0x6C, 0x6D, 0x00, 0x01, 0x0C, 0x0D, 0x60, 0x61, 0x6C, 0x6D, 
                0xFF, 0xFD, 0xEB, 0xE9, 0x5F, 0x5D, 0x4B, 0x49, 0xFF, 0xFD, 0xEB, 0xE9, 0x5F, 0x5D, 0x4B, 0x49,   };

            RAMpage = 0;

            MHB_CWR = 0;
            MHB_C = 0;
            MHB_B = 0;
            MHB_A = 0;

            switch (SelectedModel)
            {
                case ULA.ModelSpectrum128:
                case ULA.ModelElement:
                    Z80.RamMap[0] = ZX128ROMa;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    RamPage128Blocked = false;
                    // Runs the 0x7FFD paging with 0: ROM image a, bank page 0, screen VR5.
                    WritePort(0xFD, 0x00, 127);
                    break;


                case ULA.ModelSpectrum48:
                case ULA.ModelDidaktikGama:
                    Z80.RamMap[0] = 0;
                    break;

                case ULA.ModelDidaktikGama192:
                    Z80.RamMap[0] = ZX128ROMa;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;
                    VideoPage = 5;
                    RamPage128Blocked = false;
                    WritePort(0xFD, 0x00, 127);
                    Port255 = 0;
                    break;

                case ULA.ModelSpectrumLamac528:
                    Z80.RamMap[0] = 33;
                    Z80.RamMap[1] = 32;
                    Z80.RamMap[2] = 30;
                    Z80.RamMap[3] = 31;
                    LamacReg = 0;
                    HW_Enable(ULA.ModelSpectrumLamac528);
                    break;

                case ULA.ModelSpectrumTroller80:
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;
                    Port255 = 0;
                    HW_Enable(ULA.ModelSpectrumTroller80);
                    DivIDE.Enable = false;
                    break;
                case ULA.ModelSpectrumSparrow48:
                    Z80.RamMap[0] = 0;
                    BorderColor = 7;
                    break;
            }
            Audio.All_ShutUp();
            Audio.TurboSound_chip_sel = 0;

            RTC_Init();

            TimexVideoMode = 0;
            TimexVideoEnable = false;
            TimexColPaper = 15;
            TimexColInk = 0;


            // Pauses the CPU and removes all drives before the boards reset.
            Remove_All_SD_IDE();

            if (DivIDE.Enable)
            {
                DivIDE.Reset(false);
            }
            else DivIDE.Memory_dispose();


            if (MB03.Enable)
            {
                MB03.Reset(false);
            }
            else MB03.Memory_dispose();

            if (SelectedModel == ModelElement)
            {
                Element.Reset(false);
                Element.ResetCounterFram();
            }
            else Element.Memory_dispose();

            if (D80.Enable)
            {
                D80.Reset();
            }
            else D80.Memory_dispose();

            if (BT100controler.Enabled) BT100controler.PortReset();

            sDMA.Reset();

            HGFX_WindowsEnable = false;

            WindowsRecalc();

            esp8266.Reset();
            Z80.CPU_pause = false;

            GraphicsMode = 0;
            ZXspectrumForm.EmuDebugClear();
            Port7FFD = 0;
            PortEFF7 = 0;
            Last7FFD = 0;
            GS_Z80.Reset();

            // The first call starts the CPU thread at raised priority; later calls reset the CPU.
            if (CPUrun == null)
            {
                CPUrun = new Thread(Z80.CPU_Start);
                CPUrun.Priority = ThreadPriority.AboveNormal;
                CPUrun.Start();
            }
            else
                Z80.Reset();
        }

        /// <summary>
        /// Fills LineTable. Index third * 64 + line * 8 + row maps to third * 64 + row * 8 + line,
        /// swapping the two 3-bit fields, so address 0x0821 &gt;&gt; 5 = 65 maps to 72. Until Init
        /// runs every entry is 0.
        /// </summary>
        public static void Init()
        {
            int i = 0;
            for (int part = 0; part < 3; part++)
                for (int line = 0; line < 8; line++)
                    for (int column = 0; column < 8; column++)
                        LineTable[i++] = (byte)((part * 64) + line + (column * 8));
        }

        /// <summary>
        /// Asks the CPU to pause and waits 100 ms, without checking that it did.
        /// </summary>
        public static void PauseForDiskChange()
        {
            Z80.CPU_pause = true;
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Pauses the CPU, then ejects both drives of DivIDE and IDE, hard disks and SD cards.
        /// </summary>
        public static void Remove_All_SD_IDE()
        {
            Z80.CPU_pause = true;
            System.Threading.Thread.Sleep(100);
            DivIDE.Remove_HDD(true);
            DivIDE.Remove_HDD(false);
            IDE.Remove_HDD(true);
            IDE.Remove_HDD(false);
            IDE.Remove_SD(true);
            IDE.Remove_SD(false);
        }

        /// <summary>
        /// Rebuilds memory for a model. It pauses the CPU, waiting up to 20 x 100 ms for
        /// Z80.CPU_is_paused, drops the drives and resets the CPU. It then allocates 16 KB pages of
        /// random bytes, loads the ROMs, sets banks and screen page, and enables the model's
        /// hardware; SelectedModel is set only at the end.
        /// </summary>
        public static void ChangeHW(int Model, bool AfterReset)
        {
            Z80.CPU_pause = true;
            sDMA.ColdReset();
            int j;
            for (j = 0x14; (!Z80.CPU_is_paused && j > 0); j--)
            {
                System.Threading.Thread.Sleep(100);
            }
            
            Remove_All_SD_IDE();

            if (SelectedModel == ModelElement)
            {
                // Element takes DMA from bit 0 of its port 46; other models take it from the
                // settings.
                DMA.DMA_enable = (Element.eZXI_Ports[46] & 1) == 1;
            }
            else
            {
                DMA.DMA_enable = Properties.Settings.Default.DMA;
            }
            LnxCompiler.CompilerStop();
            Z80.Reset();
            Z80.ROM_Read_Only = true;
            System.Threading.Thread.Sleep(250);

            if (Model == ModelElement)
            {
                Element.Div_MAPRAM = false;
                // Element falls back to 48K if its reset fails.
                if (!Element.Reset(true))
                {
                    Model = ModelSpectrum48;
                }
            }

            switch (Model)
            {
                case ModelSpectrum48:

                    ChangeHZ(1);
                    // 48K: four pages, ROM in page 0 and RAM in pages 1-3.
                    RAMpagesTotal = 0x04;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("spectrum48.rom", 0, 0);
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 1;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 3;

                    VideoPage = 0x01;
                    break;

                case ModelSpectrum128:

                    ChangeHZ(1);
                    // 128K: pages 0-7 RAM, pages 8 and 9 the two ROMs.
                    RAMpagesTotal = 10;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("spectrum128a.rom", 0, ZX128ROMa);
                    RomLoad("spectrum128b.rom", 0, ZX128ROMb);
                    Z80.RamMap[0] = ZX128ROMa;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;

                    VideoPage = 0x05;
                    RamPage128Blocked = false;
                    break;

                case ModelDidaktikGama:

                    ChangeHZ(1);
                    RAMpagesTotal = 0x06;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("gama.rom", 0, 0);
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 0x01;
                    Z80.RamMap[2] = 0x02;
                    Z80.RamMap[3] = 0x03;

                    VideoPage = 0x01;
                    break;

                case ModelDidaktikGama192:

                    ChangeHZ(1);
                    // Gama 192: 14 pages; pages 10-13 are the banks port 0xFF switches in.
                    RAMpagesTotal = 14;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("spectrum128a.rom", 0, ZX128ROMa);
                    RomLoad("spectrum128b.rom", 0, ZX128ROMb);
                    Z80.RamMap[0] = ZX128ROMa;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;

                    VideoPage = 0x05;
                    RamPage128Blocked = false;
                    break;

                case ModelSpectrumLamac528:

                    ChangeHZ(1);
                    // Lamac: 34 pages with the ROM at 33.
                    RAMpagesTotal = 0x22;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("spectrum48.rom", 0, 33);
                    Z80.RamMap[0] = 33;
                    Z80.RamMap[1] = 32;
                    Z80.RamMap[2] = 30;
                    Z80.RamMap[3] = 31;

                    VideoPage = 32;
                    break;

                case ModelSpectrumTroller80:

                    ChangeHZ(1);
                    RAMpagesTotal = 0x06;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    RomLoad("spectrum48.rom", 0, 0);
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 0x01;
                    Z80.RamMap[2] = 0x02;
                    Z80.RamMap[3] = 0x03;

                    VideoPage = 1;
                    break;

                case ModelSpectrumSparrow48:

                    ChangeHZ(1);
                    // Sparrow: ROM pages 0-7 from ROM_Sparrow and RAM in pages 8-10.
                    RAMpagesTotal = 11;
                    Z80.RAM = new byte[16384, RAMpagesTotal];
                    RNDfill();

                    for (j = 0; j < 8; j++)
                        Z80.DirectRamWrite(ROM_Sparrow, j, j);
                    
                    Z80.RamMap[0] = 0;
                    Z80.RamMap[1] = 8;
                    Z80.RamMap[2] = 9;
                    Z80.RamMap[3] = 10;

                    VideoPage = 8;
                    break;

                case ModelElement:

                    // Element: 64 pages with ROMs from Element.LoadROMs; the clock multiplier is
                    // left as it was.
                    RAMpagesTotal = 64;
                    Z80.RAM = new byte[0x4000, RAMpagesTotal];
                    RNDfill();
                    Element.LoadROMs();
                    
                    Z80.RamMap[0] = ZX128ROMa;
                    Z80.RamMap[1] = 5;
                    Z80.RamMap[2] = 2;
                    Z80.RamMap[3] = 0;

                    VideoPage = 0x05;
                    RamPage128Blocked = false;
                    break;
            }
            HW_Enable(Model);

            SelectedModel = Model;
            LnxCompiler.RamInfo_Clear();
            ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;
        }

        /// <summary>
        /// Random fill of every page. Random.Next(255) returns 0-254, so no byte starts as 255.
        /// </summary>
        private static void RNDfill()
        {
            for (int j = 0; j < RAMpagesTotal; j++)
                for (int i = 0; i < 0x4000; i++) Z80.RAM[i, j] = (byte)RND.Next(255);
        }

        /// <summary>
        /// Redraws the paper from RAM: each attribute write redraws its 8 x 8 cell, so the 768
        /// attributes cover the screen. It then copies the screen pages into Z80.VRAM: VR5 and 7 on
        /// 128 models, VideoPage otherwise.
        /// </summary>
        public static void VideoRefresh()
        {
            for (int i = 6144; i < 6912; i++)
                WriteToVideoram(i, Z80.RAM[i, VideoPage]);

            if (SelectedModel == ModelSpectrum128 || SelectedModel == ModelDidaktikGama192 || SelectedModel == ModelElement)
            {
                for (int j = 0; j < 0x4000; j++)
                {
                    Z80.VRAM[0][j] = Z80.RAM[j, VR5];
                    Z80.VRAM[1][j] = Z80.RAM[j, 7];
                }
            }
            else
            {
                for (int j = 0; j < 0x4000; j++)
                {
                    Z80.VRAM[0][j] = Z80.RAM[j, VideoPage];
                }
            }
        }

        /// <summary>
        /// Draws one screen byte into XNA.colorData at once. A bitmap byte paints 8 pixels, each
        /// two entries wide, with its cell's attribute, and an attribute byte repaints its whole
        /// cell. Paper starts 24 rows down (15360 = 24 x 640) and 64 entries in.
        /// </summary>
        public static void WriteToVideoram(int adress, byte value)
        {
            if (adress < 6144)//Pixmaps
            {
                int pos = adress & 0x1F;
                int pixelX = pos << 3;

                // Screen line from the row bits of the address, through LineTable.
                int line = (LineTable[adress >> 5]);

                /* calculate the offset on the Video RAM */
                int Voffset = ((line & 248) << 2) + pos + 6144;
                // Attribute of this line's cell: (line & 248) << 2 equals line / 8 * 32.
                byte inkcolor = (byte)(Z80.RAM[Voffset, VideoPage] & 0x07);
                byte papcolor = (byte)((Z80.RAM[Voffset, VideoPage] & 0x38) >> 3);
                byte attrFlasch = (byte)(Z80.RAM[Voffset, VideoPage] & 0x80);
                if ((Z80.RAM[Voffset, VideoPage] & 0x40) == 0x40)
                {
                    papcolor += 8;
                    inkcolor += 8;
                }

                int sAdress;


                sAdress = (line * 640) + 15360 + 64 + (pixelX << 1);


                if (attrFlasch == 0x80)
                {

                    for (int i = 0; i < 16; i += 2)
                    {
                        if ((value & 0x80) == 0) //papir
                        {
                            XNA.colorData[sAdress + i] = ZXColorsUINT[papcolor];
                            XNA.colorData[sAdress + i + 1] = ZXColorsUINT[papcolor];
                        }
                        else //inkoust
                        {
                            XNA.colorData[sAdress + i] = ZXColorsUINT[inkcolor];
                            XNA.colorData[sAdress + i + 1] = ZXColorsUINT[inkcolor];
                        }

                        value <<= 1;
                    }


                }
                else
                {
                    for (int i = 0; i < 16; i += 2)
                    {
                        if ((value & 0x80) == 0) //papir
                        {
                            XNA.colorData[sAdress + i] = ZXColorsUINT[papcolor];
                            XNA.colorData[sAdress + i + 1] = ZXColorsUINT[papcolor];
                        }
                        else //inkoust
                        {
                            XNA.colorData[sAdress + i] = ZXColorsUINT[inkcolor];
                            XNA.colorData[sAdress + i + 1] = ZXColorsUINT[inkcolor];
                        }

                        value <<= 1;
                    }
                }
            }
            else//Attributes
            {
                // Attribute cell at row 9, column 3 has bitmap 2048 + 32 + 3 = 2083, and its 8
                // lines follow 256 bytes apart.
                adress -= 6144;


                int pos = adress & 0x1F;
                int pixelX = pos << 3;                
                int row = adress >> 5;
                int line = row << 3;
                int ScreenAdress = 0;
                while (row > 7) { row -= 8; ScreenAdress += 2048; }
                ScreenAdress += (row << 5) + pos;

                byte inkcolor = (byte)(value & 0x07);
                byte papcolor = (byte)((value & 0x38) >> 3);
                
                byte attrFlasch = (byte)(value & 0x80);
                if ((value & 0x40) == 0x40)
                {
                    papcolor += 8;
                    inkcolor += 8;
                }

                int sAdress;

                if (attrFlasch == 0x80)
                {

                    for (byte CharacterLine = 0; CharacterLine < 8; CharacterLine++)
                    {
                        byte bitmap = Z80.RAM[ScreenAdress + (CharacterLine << 8), VideoPage];

                        sAdress = (line * 640) + 15360 + 64 + (pixelX << 1) + (640 * CharacterLine);
                        for (int i = 0; i < 16; i += 2)
                        {
                            if ((bitmap & 0x80) == 0) //papir
                            {                                
                                XNA.colorData[sAdress + i] = ZXColorsUINT[papcolor];
                                XNA.colorData[sAdress + i + 1] = ZXColorsUINT[papcolor];
                            }
                            else //inkoust
                            {                                
                                XNA.colorData[sAdress + i] = ZXColorsUINT[inkcolor];
                                XNA.colorData[sAdress + i + 1] = ZXColorsUINT[inkcolor];
                            }

                            bitmap <<= 1;
                        }
                    }


                }
                else
                {
                    for (byte CharacterLine = 0; CharacterLine < 8; CharacterLine++)
                    {
                        byte bitmap = Z80.RAM[ScreenAdress + (CharacterLine << 8), VideoPage];                        
                        sAdress = (line * 640) + 15360 + 64 + (pixelX << 1) + (640 * CharacterLine);
                        for (int i = 0; i < 16; i += 2)
                        {
                            if ((bitmap & 0x80) == 0) //papir
                            {
                                XNA.colorData[sAdress + i] = ZXColorsUINT[papcolor];
                                XNA.colorData[sAdress + i + 1] = ZXColorsUINT[papcolor];
                            }
                            else //inkoust
                            {
                                XNA.colorData[sAdress + i] = ZXColorsUINT[inkcolor];
                                XNA.colorData[sAdress + i + 1] = ZXColorsUINT[inkcolor];
                            }

                            bitmap <<= 1;
                        }
                    }


                }

            }
        }

        /// <summary>
        /// Copies a ROM image into RAM page RamPage from Position. A file of that name under
        /// Content\Roms\Customs wins; if it is missing or can't be read, the image of that name in
        /// Content\instr.norvino is used.
        /// </summary>
        public static void RomLoad(string RomName, int Position, int RamPage)
        {
            byte[] RomData;
            try
            {
                string CustomPath = ZXspectrumForm.AppPath + "Content\\Roms\\Customs\\" + RomName;
                if (File.Exists(CustomPath))
                {
                    RomData = File.ReadAllBytes(CustomPath);
                    foreach (byte b in RomData)
                    {
                        Z80.RAM[Position++, RamPage] = b;
                    }
                    return;
                }
            }
            catch
            {
            }

            MeldaRex.NorvinoCompressor archive = new MeldaRex.NorvinoCompressor();
            archive.ArchiveData = File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\instr.norvino");
            RomData = archive.ExtractFile(RomName);
            archive = null;
            foreach (byte b in RomData)
            {
                Z80.RAM[Position++, RamPage] = b;
            }
        }

        /// <summary>
        /// The Sparrow's ROM images: Content\Roms\Customs\sparrow.rom holds up to eight 16 KB pages
        /// one after another, and pages it does not hold stay zero. Without the file ROM_Sparrow stays
        /// null.
        /// </summary>
        public static void SparrowRomLoad()
        {
            string path = ZXspectrumForm.AppPath + "Content\\Roms\\Customs\\sparrow.rom";
            if (!File.Exists(path)) return;
            byte[] data = File.ReadAllBytes(path);
            ROM_Sparrow = new byte[8, 16384];
            Buffer.BlockCopy(data, 0, ROM_Sparrow, 0, Math.Min(data.Length, ROM_Sparrow.Length));
        }

        /// <summary>
        /// Switches boards for an HW ID or a model ID. MB03, DivIDE and D80 exclude each other,
        /// ExtSRAM clears all three, and the Troller and Gama 192 turn SAA off. Other IDs change
        /// nothing but still set ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho.
        /// </summary>
        public static void HW_Enable(int HW_ID)
        {
            switch (HW_ID)
            {
                case HW_MB03:
                    MB03.Enable = true;
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    break;
                case HW_ExtSRAM:
                    MB03.Enable = false;
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    break;
                case HW_Divide:
                    DivIDE.Enable = true;
                    D80.Enable = false;
                    MB03.Enable = false;
                    break;
                case HW_D80:
                    D80.Enable = true;
                    DivIDE.Enable = false;
                    MB03.Enable = false;
                    break;
                case ModelSpectrumTroller80:
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    MB03.Enable = false;
                    Audio.SAA_Enable = false;
                    break;
                case ModelDidaktikGama192:
                    Audio.SAA_Enable = false;
                    break;
                case HW_SAA:
                    // On these models port 0xFF belongs to the model's own register in WritePort.
                    if (SelectedModel == ModelDidaktikGama192 || SelectedModel == ModelSpectrumTroller80)
                    {
                        XNA.Message = "SAA HW Ports collide";
                        Audio.SAA_Enable = false;
                    }
                    else
                    {
                        Audio.SAA_Enable = true;
                    }
                    break;
                case ModelElement:
                    MB03.Enable = false;
                    MB03.Memory_dispose();
                    DivIDE.Enable = false;
                    D80.Enable = false;
                    break;
                case ModelSpectrumLamac528:
                    break;
            }
            ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;
        }

    }

    /// <summary>The HW IDs of ULA as an enum, for HW_Enable((int)HW_Options.X).</summary>
    public enum HW_Options
    {
        MB03 = ULA.HW_MB03
    }
}
