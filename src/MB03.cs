/*
 * Emulates an expansion board for a Z80 machine: its memory paging, port registers and attached
 * devices. Reset allocates a 16 MiB SRAM, an 8 KiB FRAM and a ROM image built from files. It also
 * restores FRAM, SRAM and RTC SRAM from a dump file that Memory_dispose writes back on shutdown.
 * ReadMemory, ReadMemoryNoTrap and WriteMem handle only addresses below 0x4000; they choose a
 * mapping from Machine, the ULA memory-mode port and the upper nibble of port 83, and return false
 * to leave the access to the caller. WritePort and ReadPort change the shared static state behind
 * that mapping (Area0/Area1 pages, the Div_ control register, Trapped, Crom) and forward to IDE,
 * UART, sound, RTC and HGFX video state. An LCU byte area serves as a multiply/divide unit and as
 * program memory for the copper that Copper_tacts steps against the beam position.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;

namespace LordeNo
{
    /// <summary>
    /// Every field and all methods but NMIcounter are static, so there is one board state per
    /// process, shared by the memory handlers, the port handlers and the copper.
    /// </summary>
    public class MB03
    {
        /// <summary>
        /// Cleared when Reset fails and by Memory_dispose, and set from Reset's result in
        /// LoadSettings. ButtonExtra does nothing while it is false, and NMI combines it with
        /// Machine 255 to refuse an NMI.
        /// </summary>
        public static bool Enable = false;
        /// <summary>
        /// Counted in 8 KiB pages: 0x800 × 0x2000 bytes = 16 MiB of SRAM. Reset copies it into
        /// MemoryTotalPages, the bound each Area-based page lookup checks.
        /// </summary>
        private static int MemorySize = 0x800;
        /// <summary>
        /// Also in 8 KiB pages, so eSRAM_mask becomes 0x180 × 0x2000 - 1 = 3145727. ReadPort
        /// reports it through gPorts 17 and 18 in memory mode 2 (low byte 0x80, high byte 1).
        /// </summary>
        public static int ElementMemSize=0x180;// 3MB = 0x180;
        private enum Device { MB03, Element };
        /// <summary>
        /// ReadPort returns these bytes in reverse order when mPort 255 is read with masks 113 to
        /// 118, so mask 118 yields CoreTxt[0].
        /// </summary>
        private static byte[] CoreTxt = { 25, 6, 11, 0, 0, 0 };
        /// <summary>
        /// A 256-byte stack: port 43 pushes on write and pops on read while mPort 8 bit 0 is set.
        /// LIFO_SP is a byte, so it wraps from 255 to 0 on push and from 0 to 255 on pop, and every
        /// index stays inside the array.
        /// </summary>
        private static byte[] LIFO = new byte[256];
        private static byte LIFO_SP = 0;
        /// <summary>
        /// RTC scratch memory. mPort select 20 sets DS3234_Adr, a write with select 21 stores a
        /// byte there, and a read with select 0x15 returns it. It is saved as the last 256 bytes of
        /// the dump file.
        /// </summary>
        private static byte[] DS3234SRAM = new byte[0x100];
        private static int DS3234_Adr = 0;

        /// <summary>
        /// Flash mode (h53 memory 6) accepts Area pages below 72. 72 × 8 KiB = 589824 = 0x90000,
        /// the ROM array size, so every accepted page lies inside ROM.
        /// </summary>
        private static int MaxRom = 0x48;                                       //72 ROMS

        /// <summary>
        /// Set by PC_Trap and PC_Trap_M1, cleared by Reset and by fetches from 8184 to 8191. While
        /// set, machines 2 and 3 map their Div_ memory into 0x0000-0x3FFF even with bit 7 of
        /// Div_ControlRegister clear, and NMI refuses for them.
        /// </summary>
        public static bool Trapped = false;

        /// <summary>
        /// Set at the end of a successful Reset, cleared on Reset failure and at the start of
        /// Memory_dispose.
        /// </summary>
        public static bool MemoryReady = false;
        public static bool FastRead = false;

        /// <summary>
        /// Copied from MemorySize by Reset. ReadMem, WriteMem and GetAbsAdr treat Area pages at or
        /// above it as unmapped.
        /// </summary>
        public static int MemoryTotalPages;
        public static byte[] SRAM;
        public static int eSRAM_mask;
        /// <summary>
        /// 8 KiB persistent store. On every Reset its bytes 1 to 63 seed mZXI_Ports 1 to 63. Its
        /// last 20 bytes hold five little-endian 32-bit counters at 8172, 8176 (0x1FF0), 8180, 8184
        /// and 8188.
        /// </summary>
        public static byte[] FRAM;
        /// <summary>
        /// Rebuilt on each Reset as 16 KiB slots numbered by the first two characters of each file
        /// name. Crom reads start at slot 16 (262144 = 16 × 16384) or slot 20 (327680 = 20 ×
        /// 16384).
        /// </summary>
        private static byte[] ROM;
        /// <summary>
        /// Write-enable bits of h53_register: bit 0 covers the Area0 window 0x0000-0x1FFF and bit 1
        /// covers the Area1 window 0x2000-0x3FFF. WriteMem returns true without storing when the
        /// bit for the target window is clear.
        /// </summary>
        private const byte h53_EnableWriteArea0 = 1;
        private const byte h53_EnableWriteArea1 = 2;

        /// <summary>
        /// Page counts in 8 KiB pages (128 × 8 KiB = 1 MiB). RAMe_1MB is the offset added to both
        /// Area pages in memory mode 2, so Area0 = 0 then reaches page 128, byte 0x100000.
        /// </summary>
        public const int RAMe_1MB = 128;
        public const int RAMe_3MB = 384;
        public const int RAM_2MB = 256;
        public const int RAM_8MB = 1024;
        public const int RAM_16MB = 2048;

        /// <summary>
        /// Mirrors mPort 0: Reset stores 255 there and WritePort updates Machine whenever selector
        /// 0 is written. Values 1, 2 and 3 pick the port-23 mapping and the two Div_ mappings, and
        /// 255 the h53 mapping. ReadMem and WriteMem also switch to the h53 mapping whenever memory
        /// mode and h53_Memory are both nonzero.
        /// </summary>
        public static int Machine = 255;



        /// <summary>
        /// Set by mPort 16 to (Value &amp; 15) - 1, so it ranges from -1 to 14, and -1 leaves Crom
        /// unmapped. ReadMem consults it only after the machine-specific mapping breaks out of its
        /// switch without answering.
        /// </summary>
        public static int Crom = -1;
        private static int CromPage = 0;                                        //0 a 3

        /// <summary>
        /// Changed only by writes to port 0xE3 with bit 6 set (bit 7 clear makes it true). A cold
        /// Reset clears it and a warm Reset keeps it.
        /// </summary>
        public static bool Div_MAPRAM = false;
        /// <summary>
        /// Bit 7 maps Div_ memory into the low 16 KiB. Bits 0 to 5 select the 8 KiB bank shown at
        /// 0x2000-0x3FFF, counted from SRAM byte 64 × 8192.
        /// </summary>
        public static byte Div_ControlRegister = 0;
        /// <summary>
        /// Written through port 0x17 when Machine is 1. Bits 0-4 select a 16 KiB SRAM page, bit 5
        /// enables writes, bit 6 maps SRAM and bit 7 maps ROM slot 1 when bit 6 is clear.
        /// </summary>
        private static int MB02_23_Port = 0;
        /// <summary>
        /// Value 1 routes port 0x3B masks 0x13/0x14 to SerialCom. Value 2 routes them to esp8266
        /// when it is enabled. Any other value ignores writes and makes reads return -1.
        /// </summary>
        public static int UART_mode = 1;

        /// <summary>
        /// 16-bit page numbers: Area0 is built from port 7 (low byte) and port 39 (high byte),
        /// Area1 from ports 71 and 103. Writing 0x12 to port 7 and 0x01 to port 39 gives Area0 =
        /// 0x0112 = 274.
        /// </summary>
        public static int Area0 = 0;
        public static int Area1 = 0;

        /// <summary>
        /// Port 83. Bits 0 and 1 are the write-enable flags, and the upper nibble is the memory
        /// layout read through h53_Memory.
        /// </summary>
        public static byte h53_register = 0;
        /// <summary>
        /// The setter clears the upper nibble and adds value &lt;&lt; 4 truncated to a byte, so the
        /// low write-enable bits survive. Setting 2 on register 0x63 gives 0x23, and the getter
        /// then returns 2.
        /// </summary>
        private static int h53_Memory
        {
            get
            { return (h53_register & 0xf0) >> 4; }
            set
            { h53_register &= 0x0f; h53_register += (byte)(value << 4); }
        }

        /// <summary>
        /// Writes the board defaults into a few FRAM bytes; any byte it does not set keeps its
        /// current contents. Reset copies bytes 1 to 63 into mZXI_Ports afterwards, so these values
        /// become the initial mPort settings.
        /// </summary>
        public static void FRAM_Default()
        {
            FRAM[0x001] = 0xFF;         //Write Area 0 protection
            FRAM[0x002] = 0x03;         //Write Area 1 protection
            FRAM[0x003] = 0x01;         //Write Area 0 page number
            FRAM[0x004] = 0x03;         //Write Area 1 page number
            FRAM[0x006] = 0x01;         //Free Boot Select Port (0xFD) - Boot A;
            FRAM[0x007] = 0x01;         //Boot Select - Boot A;
            FRAM[0x008] = 0x01;         //UART mode - USB;
            FRAM[0x009] = 0x01;         //UART baudrate;
            FRAM[0x00B] = 0x03;         //GigaScreen - 3 (MB03) Grescale grana fina, 2 MB03 Grescale Scanlines, 1 Element Enhanced attribute, 0 Standard Attribute
        }


        /// <summary>
        /// Brings the board to power-on state and returns true, or false after any exception, in
        /// which case the catch block disables the board. Cold only decides whether Div_MAPRAM is
        /// cleared. SRAM and FRAM are allocated only when null, so their contents survive later
        /// resets until Memory_dispose nulls them.
        /// </summary>
        public static bool Reset(bool Cold)
        {
            try
            {
                if (SRAM == null)
                {
                    SRAM = new byte[MemorySize * 0x2000];
                    // 0x180 × 0x2000 - 1 = 3145727, a mask over the first 3 MiB of SRAM.
                    eSRAM_mask = ElementMemSize * 0x2000 - 1;
                }

                // FRAM is null on the first Reset and after Memory_dispose. Only then is the dump
                // reloaded and the on-time stopwatch restarted.
                if (FRAM == null)
                {


                    OnTime = new Stopwatch();
                    OnTime.Restart();

                    FRAM = new byte[0x2000];

                    try
                    {
                        if (File.Exists(ZXspectrumForm.AppDataPath + "MB03\\mem.dump"))
                        {
                            byte[] DataEEprom = File.ReadAllBytes(ZXspectrumForm.AppDataPath + "MB03\\mem.dump");

                            // 8397056 = 8192 FRAM bytes + 8192 × 1024 SRAM bytes + 256 RTC bytes,
                            // exactly the buffer Memory_dispose writes. A dump of any other length
                            // is deleted.
                            if (DataEEprom.Length == (8397056))
                            {
                                if (DataEEprom.Length == (MemorySize / 2 + 1) * 8192)
                                {
                                    for (int i = 0; i < 8192; i++)
                                        FRAM[i] = DataEEprom[i];

                                    for (int i = 8192; i < DataEEprom.Length; i++)
                                        SRAM[i - 8192] = DataEEprom[i];
                                }
                                else if (DataEEprom.Length == ((MemorySize / 2 + 1) * 8192) + DS3234SRAM.Length)
                                {
                                    // Layout: FRAM first, then the first 8 MiB of SRAM (pages 0 to
                                    // 1023), then the RTC SRAM. The upper 8 MiB of the 16 MiB SRAM
                                    // is never persisted and starts zeroed.
                                    int adr = 0;
                                    for (int i = 0; i < 8192; i++)
                                        FRAM[i] = DataEEprom[adr++];

                                    for (int i = 0; i < 8192 * 1024; i++)
                                        SRAM[i] = DataEEprom[adr++];

                                    for (int i = 0; i < DS3234SRAM.Length; i++)
                                        DS3234SRAM[i] = DataEEprom[adr++];
                                }
                            }
                            else
                            {
                                // Deleting the mismatched dump and loading defaults means the next
                                // Memory_dispose writes a dump of the expected size.
                                System.IO.File.Delete(ZXspectrumForm.AppDataPath + "MB03\\mem.dump");
                                FRAM_Default();
                            }

                            // This counter at 8172 grows once per Reset that found a dump file,
                            // whether the file was loaded or deleted. NMIcounter increments the
                            // same counter.
                            uint nmipress = ReadFRAM_int(8172);
                            nmipress++;
                            WriteFRAM_int(8172, nmipress);

                            DataEEprom = null;
                        }
                        else
                            FRAM_Default();
                    }
                    catch
                    { FRAM_Default(); }
                }

                // GigaScreen mode comes from persisted FRAM byte 0x0B. The copy loop below writes
                // the same byte into mPort 11 again.
                mZXI_Ports[11] = FRAM[0x00B];
                ULA.GigaScreen = mZXI_Ports[11];

                MemoryTotalPages = MemorySize;



                // Each Reset rebuilds the ROM image from the files in this folder, discarding any
                // earlier writes into ROM (such as the port-23 ROM writes in WriteMem).
                DirectoryInfo Dir = new DirectoryInfo(ZXspectrumForm.AppPath + "Content\\Roms\\MB03\\");
                FileInfo[] F = Dir.GetFiles();


                ROM = new byte[0x090000];
                ROM_name = new string[72];

                foreach (FileInfo Fr in F)
                {
                    if (Fr.Name.Length >= 3)
                    {

                        // Only names whose Right(3) part, lower-cased, is rom or bin are loaded.
                        // The first two characters give the slot number; if they don't parse,
                        // TryParse leaves NumRom at 0, which is slot 0.
                        if (Fr.Name.Right(3).ToLower() == "rom" || Fr.Name.Right(3).ToLower() == "bin")
                        {
                            String Bank = Fr.Name.Substring(2, 1);
                            int NumRom;
                            int.TryParse(Fr.Name.Left(2), out NumRom);
                            byte[] ActiveRom = new byte[Fr.Length];
                            ActiveRom = File.ReadAllBytes(Fr.FullName);
                            // Each slot is 16 KiB, and a third character of b or B starts the data
                            // 8192 bytes into the slot. For example, 05b.rom lands at 5 × 16384 +
                            // 8192 = 90112. Slots 36 and above fail the bounds check because ROM
                            // holds 36 × 16384 bytes.
                            int destAdr = NumRom * 16384;
                            if (destAdr < ROM.Length)
                            {
                                ROM_name[NumRom] = Fr.Name;
                                if (Bank.ToLower() == "b")
                                    destAdr += 8192;

                                for (int i = 0; i < ActiveRom.Length; i++)
                                    ROM[destAdr + i] = ActiveRom[i];
                            }
                        }
                    }
                }
                
                // mPort 0 is reset to 255 and becomes Machine. The FRAM copy loop starts at index
                // 1, so persisted data never overrides the machine selection.
                mZXI_Ports[0] = 255;                                                                //default MB03

                Machine = mZXI_Ports[0];
                mZXI_Ports[0xC8] = 0x00;
                ULA.gZXI_Ports[1] = 0;
                ULA.gZXI_Ports[2] = 0x00;
                ULA.HGFX_RGB_palette = false;      // 1 hgfx - 0 layer2 //0x02
                ULA.gZXI_Ports[3] = 0x00;


                ULA.gZXI_Ports[0x10] = 0;                                                       //mPort16

                ULA.gZXI_Ports[0x48] = 0;                                                       //72 , DMA enable
                ULA.gZXI_Ports[0x49] = 0;

                // Restores mPorts 1 to 63 from FRAM, including mPort 2 (IDE port window), 4 (LED
                // matrix mode), 6 (MMC enable) and 8 (LIFO enable). FRAM therefore acts as the
                // persistent default for these settings.
                for (int i = 1; i < 64; i++)
                    mZXI_Ports[i] = FRAM[i];   

                // The video flags are rebuilt from the persisted mPort 12 and 13 bits, the same
                // bits WritePort decodes for those selectors.
                ULA.TimexVideoEnable = (mZXI_Ports[0x0C] & 1) == 1;                             //mPort12 
                ULA.UlaPlusPaletteEnable = (mZXI_Ports[0x0D] & 1) == 1;                         //Ports to Spectrum
                ULA.ULAplusVideoReg = (mZXI_Ports[0x0D] & 2) == 2;
                ULA.MB03VideoSLAM = (mZXI_Ports[0x0D] & 4) == 4;


                // Area0 = 0, Area1 = 1 and h53_register = 0x60 give h53_Memory 6 (Flash) with both
                // write-enable bits clear. When the h53 mapping is active, 0x0000-0x1FFF then
                // reads ROM page 0 and 0x2000-0x3FFF reads ROM page 1 (Adr + 1 × 0x2000 - 0x2000).
                Area0 = 0x00;
                Area1 = 0x01;
                h53_register =  0x60;
                // The setter writes nibble 6 back into the same register, so h53_register stays
                // 0x60.
                h53_Memory = h53_register >> 4;

                Div_ControlRegister = 0x00;
                if (Cold)
                    Div_MAPRAM = false;
                 Trapped = false;

                // Power-on counter at FRAM 8180; it grows on every successful pass through Reset,
                // warm or cold.
                uint powerons = ReadFRAM_int(8180);
                powerons++;
                WriteFRAM_int(8180, powerons);

                
                if(ULA.SelectedModel != ULA.ModelElement)
                {
                    //Inser Default Disks
                    InsertDefaultDisks();
                }
                MemoryReady = true;

                // CromPage returns to 0 but Crom keeps its value, so a selected Crom bank starts
                // from its first 16 KiB page after a reset.
                CromPage = 0;
                LIFO_SP = 0;
                IDE.Reset();

                // Loads a fixed eight-row pattern into the LED matrix buffer. LCU_XNA_Read returns
                // it in mode 3, and LCU writes to bytes 8176 to 8183 overwrite it.
                LED_matrixSRAM[0] = 0x00;
                LED_matrixSRAM[1] = 0x92;
                LED_matrixSRAM[2] = 0x90;
                LED_matrixSRAM[3] = 0xF6;
                LED_matrixSRAM[4] = 0x92;
                LED_matrixSRAM[5] = 0x92;
                LED_matrixSRAM[6] = 0x97;
                LED_matrixSRAM[7] = 0x00;

                ULA.KeyLayerEnable = false;                                     //mPort2(2)

                // Device 1, the internal Element device, only for the Element model; every other
                // model uses the external board.
                ULA.gZxi0Device = ULA.SelectedModel == ULA.ModelElement ? ULA.SelDevElement : ULA.SelDevMB03;

                // Clearing gPort 2 bit 0 matches the VR5 default of 5 set below; WritePort maps
                // that bit to VR5 6 or 5.
                ULA.gZXI_Ports[0x02] &= 0xFE;                                   //mPort2

                ULA.VR5 = 5;                                                    //Default 5, 6 si 198.
                ULA.gZXI_Ports[0x80] = 0;
                ULA.uKeyStat = 0;
                ULA.uScanCode = 0;

                // Bit 16 set means fast DMA is off: ReadPort gPort 64 reports 1 only while
                // FastDMA_PortAdr is 0xFFFF or less.
                ULA.FastDMA_PortAdr = 0x10000;

                ZXspectrumForm.ExtKeyUsed = false;

                ULA.HGFX_Reset();

                return true;
            }
            catch
            {
                // Every exception in Reset, ROM loading included, ends here with the same message.
                // ROM becomes null, so ReadMem returns false for every address until a later Reset
                // succeeds.
                XNA.Info("Out of Memory. MB03 disabled.");
                SRAM = null;
                FRAM = null;
                Enable = false;
                ROM = null;
                MemoryReady = false;
                return false;
            }
        }


        /// <summary>
        /// The one instance method; it bumps the 32-bit counter at FRAM 8172, the same one Reset
        /// increments when a dump file is found.
        /// </summary>
        public void NMIcounter()
        {
            uint cont = ReadFRAM_int(8172);
            cont++;
            WriteFRAM_int(8172, cont);
        }

        #region Misc


        /// <summary>
        /// Assembles a little-endian 32-bit value from four FRAM bytes. Bytes 0x34, 0x12, 0x00,
        /// 0x00 at Adr give 0x1234. Adr + 3 must stay below 8192.
        /// </summary>
        private static uint ReadFRAM_int(int Adr)
        {
            uint value = FRAM[Adr++];
            value += ((uint)FRAM[Adr++] << 8);
            value += ((uint)FRAM[Adr++] << 16);
            value += ((uint)FRAM[Adr++] << 24);
            return value;
        }

        /// <summary>
        /// Inverse of ReadFRAM_int: stores the low byte first and shifts right by 8 between stores,
        /// so a value written here reads back unchanged.
        /// </summary>
        private static void WriteFRAM_int(int Adr, uint value)
        {
            FRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            FRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            FRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            FRAM[Adr] = (byte)(value & 0xff);
        }

        #endregion

        /// <summary>
        /// Builds a status text for the current mapping, or an empty string when Machine is 0 or
        /// negative and the h53 override does not apply. Unlike ReadMem, the override here does not
        /// check which device is selected.
        /// </summary>
        public static string DebugMessage
        {
            get
            {
                int Machinealtera = Machine;

                // Same override as in ReadMem: nonzero memory mode plus a nonzero h53 nibble means
                // the h53 layout is in effect, whatever Machine says.
                if (ULA.gZXI_Ports[0x10] != 0 && h53_Memory != 0 )
                    Machinealtera = 255;

                if (Machinealtera > 0)
                {
                    string txt = "\nMB03 Machine " + Machine.ToString();
                    switch (Machine)
                    {
                        case  1:
                            txt += " (BSDos)";
                            break;
                        case 2:
                            txt += " (EsxDos MMC)";
                            break;
                        case 3:
                            txt += " (EsxDos IDE)";
                            break;
                    }
                    txt += "\nMemMode: " + ULA.gZXI_Ports[0x10] + ", Device: ";
                    if (ULA.gZxi0Device == ULA.SelDevMB03)
                        txt += "0 External (MB03)";
                    else
                        txt += "1 Internal (Element)";
                   
                    // Details follow the effective mapping, so a board with Machine 2 but an
                    // active h53 layout shows Area information rather than Div_ state.
                    switch (Machinealtera)
                    {
                        case  2:
                        case 3:
                            txt += "\n";

                            if (Div_MAPRAM)
                            {
                                txt += "(MAPRAM)";

                                if ((Div_ControlRegister & 0x80) != 0 || Trapped)
                                    txt += ", DivRAM Page: " + (Div_ControlRegister & 0x3F).ToString();
                            }
                            else
                            if ((Div_ControlRegister & 0x80) != 0 || Trapped)
                                txt += "DivRAM Page: " + (Div_ControlRegister & 0x3F).ToString();

                            if ((Div_ControlRegister & 0x80) != 0)
                                txt += ", Conmem";

                            if (Trapped)
                                txt += ", Trapped";
                            break;
                        case 1:
                            // Port 23 bits 0-4 are the 16 KiB SRAM page that ReadMem and WriteMem
                            // use when bit 6 is set.
                            txt += "\nPage: " + (MB02_23_Port & 0x1f).ToString();
                            txt += "\n";
                            
                            if ((MB02_23_Port & 0x80) != 0)
                                txt += "Eprom (Not Implemented) ";
                            
                            if ((MB02_23_Port & 0x40) != 0)
                                txt += "SRAM ";

                            if ((MB02_23_Port & 0x20) != 0)
                                txt += "write enable ";

                            break;
                        default:
                            if (Machinealtera != 255)
                                break;
                            // Values without a case here (for example 1, 3 or 5) add no line;
                            // these are also the values ReadMem answers with false.
                            switch (h53_Memory)
                            {
                                case 0:
                                    txt += "\nZX ROM";
                                    break;
                                case 2:
                                    // Shows each Area register in full and then its low byte, the
                                    // part GetAbsRamPage and GetAbsAdr use.
                                    txt += "\nArea0: " + Area0 + " (" + (Area0 & 0xFF) + "), Area1: " + Area1 + " (" + (Area1 & 0xFF) + ")";
                                    break;
                                case 6:
                                    txt += "\nFlash, Area0: " + Area0.ToString() + ", Area1: " + Area1.ToString();
                                    break;
                                case 4:
                                    txt += "\nNot implemented";
                                    break;
                                case 8:
                                    txt += "\nHGFX Chunky 0-16383";
                                    break;
                                case 9:
                                    txt += "\nArea0: " + Area0 + " (" + (Area0 & 0xFF) + "), Area1: HGFX";
                                    break;
                                case 10:
                                    txt += "\nArea0: LCU, Area1: " + Area1 + " (" + (Area1 & 0xFF) + ")";
                                    break;
                                case 12:
                                    txt += "\nArea0: " + Area0 + " (" + (Area0 & 0xFF) + "), Area1: LCU";
                                    break;
                                case 14:
                                    txt += "\nA0: " + Area0.ToString() + ", FRAM";
                                    break;
                            }
                            break;
                    }
                    return txt;
                }
                return "";
            }
        }

        ////////////////////////////////////////
        //                                    //
        //       Memory and HW Control        //
        //                                    //
        ////////////////////////////////////////

        #region Memory and HW Control

        public static void Memory_dispose()
        {
            // Marks memory as not ready before saving and releasing the buffers.
            MemoryReady = false;
            OnTime.Stop();

            uint onsave;
            if (FRAM != null)
            {
                // Adds whole minutes of on-time to the counter at 8188. 150000 ms adds 2 and the
                // extra 30 s is dropped. ReadPort's mPort 255 mask 118 also adds minutes and
                // restarts OnTime, so minutes already counted there are not added again.
                onsave = ReadFRAM_int(8188);
                onsave += (uint)(OnTime.ElapsedMilliseconds / 60000);
                WriteFRAM_int(8188, onsave);

                // Same 8397056-byte layout Reset accepts: FRAM, first 8 MiB of SRAM, RTC SRAM.
                // SRAM must still be allocated whenever FRAM is.
                byte[] DataEEprom = new byte[8397056];

                int adr = 0;
                for (int i = 0; i < 8192; i++)
                    DataEEprom[adr++] = FRAM[i];

                for (int i = 0; i < 8192 * 1024; i++)
                    DataEEprom[adr++] = SRAM[i];

                for (int i = 0; i < DS3234SRAM.Length; i++)
                    DataEEprom[adr++] = DS3234SRAM[i];

                if (!Directory.Exists(ZXspectrumForm.AppDataPath + "MB03"))
                    Directory.CreateDirectory(ZXspectrumForm.AppDataPath + "MB03");

                // After writing the dump, the buffers are nulled and Enable cleared, so the next
                // Reset reallocates everything and reloads this file.
                File.WriteAllBytes(ZXspectrumForm.AppDataPath + "MB03\\mem.dump", DataEEprom);
            }

            Enable = false;
            SRAM = null;
            FRAM = null;
            ROM = null;
        }
        
        /// <summary>
        /// Returns whether the board accepts an NMI. On acceptance it may remap memory, and it
        /// counts the NMI in FRAM.
        /// </summary>
        public static bool NMI()
        {
            // With the board enabled and Machine 255 (the h53 mapping), the NMI is refused and
            // nothing changes.
            if (Enable && Machine == 255)
                return false;

            switch (Machine)
            {
                case 1:
                    // 0x40 sets bit 6 with page bits and write-enable clear, so SRAM page 0
                    // becomes visible at 0x0000-0x3FFF and read-only.
                    MB02_23_Port = 0x40;
                    break;

                case 2:
                case 3:
                    // For machines 2 and 3 an NMI is refused while Trapped is already set, so it
                    // is counted only once per trap.
                    if (Trapped)
                        return false;
                    break;
            }
            // Counter of accepted NMIs at FRAM 8184. FRAM must be allocated here.
            uint nmipress = ReadFRAM_int(8184);
            nmipress++;
            WriteFRAM_int(8184, nmipress);

            return true;
        }


        /// <summary>
        /// Enables the board from the saved settings and runs a cold Reset. A failed Reset leaves
        /// Enable false.
        /// </summary>
        public static void LoadSettings()
        {
            if (LordeNo.Properties.Settings.Default.MB03)
            {
                ULA.HW_Enable((int)HW_Options.MB03);
                if (Enable)
                {
                    Enable = Reset(true);


                    // Reset already inserts the disks unless the model is Element, so for other
                    // models they are inserted twice here.
                    InsertDefaultDisks();
                }

            }
            else
                Enable = false;
                
        }

        private static string[] ROM_name;
        /// <summary>
        /// Mounts the media paths from settings, skipping empty ones. The CF card goes in as a hard
        /// disk, and the SD master and slave differ only in the boolean passed to IDE.InsertSD.
        /// </summary>
        private static void InsertDefaultDisks()
        {
            if (LordeNo.Properties.Settings.Default.MB03_CF != "")
                IDE.InsertHDD(LordeNo.Properties.Settings.Default.MB03_CF, true);

            if (LordeNo.Properties.Settings.Default.MB03_SD_Master != "")
                IDE.InsertSD(LordeNo.Properties.Settings.Default.MB03_SD_Master, true);

            if (LordeNo.Properties.Settings.Default.MB03_SD_Slave != "")
                IDE.InsertSD(LordeNo.Properties.Settings.Default.MB03_SD_Slave, false);
        }



        /// <summary>
        /// Resolves a CPU read below 0x4000. True means Value is the board's answer, and false
        /// leaves the read to the caller. Value starts as 0xFF, so a mapped window pointing at a
        /// page past the end returns 0xFF with true, hiding the memory underneath. The h53_M
        /// argument is not read; the static h53_Memory is used.
        /// </summary>
        private static bool ReadMem(int h53_M, int Adr, out byte Value)
        {
            Value = 0xFF;

            // ROM is null before the first Reset and after a failed Reset or Memory_dispose, so
            // every read falls through.
            if (ROM == null)
                return false;
            
            int Machinealtera = Machine;

            // The h53 layout takes over only for the external device with memory mode and the h53
            // nibble both nonzero. Otherwise Machine alone picks the mapping.
            if ((ULA.gZxi0Device == ULA.SelDevMB03 ) &&
                (ULA.gZXI_Ports[0x10] != 0 && h53_Memory != 0 ))                               //h53
                    Machinealtera = 255;

            int tmpAdr, tmp;

            switch (Machinealtera)
            {
                // Machines 4 and 5 have no read mapping here, so their reads continue to the Crom
                // check.
                case 4:     //Sharlie MIDI
                    break;
                case 5:     //Sharlie
                    break;
                case 1:     //BSDos
                    if ((MB02_23_Port & 0x40) != 0)
                    {
                        // Port value 0x43 selects page 3: tmpAdr = 3 × 0x4000 = 0xC000, so Adr
                        // 0x0100 reads SRAM[0xC100].
                        tmpAdr = (MB02_23_Port & 0x1F) * 0x4000;                   //ramPage &31 * 16K
                        Value = SRAM[tmpAdr + Adr];

                        if (Z80.MemMonitor == 2)
                            MemMonitorRead(tmpAdr + Adr, Value);

                        return true;
                    }
                    else if ((MB02_23_Port & 0x80) != 0)
                    {
                        // ROM slot 1 covers ROM bytes 0x4000-0x7FFF, so the whole 16 KiB window is
                        // served from it.
                        Value = ROM[0x4000 + Adr];               //Eprom ROM1
                        return true;
                    }
                    break;

                case 2:     //MB03 MMC
                case 3:     //MB03 IDE
                    // Div_ memory appears when bit 7 of the control register is set or a trap is
                    // active; otherwise the read falls through to Crom.
                    if ((Div_ControlRegister & 0x80) == 0x80 || Trapped)
                    {
                        if (Adr < 0x2000)
                        {
                            if (Div_MAPRAM) //cold start = false
                            {
                                // The Div_ banks start at SRAM byte 64 × 8192 = 524288. Adding
                                // 0x6000 selects bank 3, so with MAPRAM Adr 0x0010 reads
                                // SRAM[524288 + 0x6010].
                                Adr += 0x6000;                              //última página de 16k almacenada en SRAM
                                Value = SRAM[Adr + (64 * 8192)];            //SRAM page 64

                                if (Z80.MemMonitor == 2)
                                    MemMonitorRead(Adr + (64 * 8192), Value);

                                return true;
                            }
                            else
                            {
                                // Without MAPRAM the low 8 KiB comes from ROM slot 2: its first
                                // half (0x8000) for machine 2 and its second half (0xA000) for
                                // machine 3.
                                tmp = 0x8000;
                                if (Machine == 3)
                                    tmp += 0x2000;

                                Value = ROM[tmp + Adr];               //Default +2a/+3e  IDE, +2 IDE
                                return true;
                            }
                        }
                        else
                        {
                            // Bank from bits 0-5: control 0x85 and Adr 0x2100 give 0x100 + 5 ×
                            // 0x2000 = 0xA100, read at SRAM[0xA100 + 524288].
                            Adr -= 0x2000;
                            Adr += (Div_ControlRegister & 0x3F) * 0x2000;
                            Value = SRAM[Adr + (64 * 8192)];                                        //SRAM page 64

                            if (Z80.MemMonitor == 2)
                                MemMonitorRead(Adr + (64 * 8192), Value);

                            return true;
                        }
                    }
                    break;

                default:
                    if (Machinealtera != 255)
                        break;
                    #region default
                    int memArea0 = Area0 ;
                    int memArea1 = Area1 ;

                    // In memory mode 2 both windows shift up by 128 pages (1 MiB), so Area0 = 0
                    // reads SRAM from byte 0x100000.
                    if (ULA.gZXI_Ports[0x10] == 2)  //2 SRAM, 12 ESPRAM
                    {
                            memArea0 += RAMe_1MB;
                            memArea1 += RAMe_1MB;
                    }

                    switch (h53_Memory)
                    {
                        // The low window maps page memArea0 directly. The high window subtracts
                        // 0x2000 first, so Area1 = 3 and Adr 0x2010 read SRAM[3 × 0x2000 + 0x10] =
                        // SRAM[0x6010].
                        case 2:     //SRAM, EEPROM Default
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages) return true;
                                Adr += memArea0 * 0x2000;
                            }
                            else
                            {
                                if (memArea1 >= MemoryTotalPages) return true;
                                Adr += memArea1 * 0x2000 - 0x2000;
                            }
                            Value = SRAM[Adr];

                            if (Z80.MemMonitor == 2)
                                MemMonitorRead(Adr, Value);

                            return true;

                        // Flash pages use the raw Area values without the memory-mode-2 offset,
                        // and are bounded by MaxRom rather than MemoryTotalPages.
                        case 6:     //Flash, EEPROM Default
                            if (Adr < 0x2000)
                            {
                                if (Area0 >= MaxRom) return true; //72
                                Adr += Area0 * 0x2000;
                            }
                            else
                            {
                                if (Area1 >= MaxRom) return true; //72
                                Adr += Area1 * 0x2000 - 0x2000;
                            }
                            Value = ROM[Adr];
                            return true;

                        // Maps the whole 16 KiB onto the HGFXVideo plane with rows 640 cells
                        // apart. In the default layout Adr >> 8 is the row and (Adr & 0xff) × 2
                        // the cell: Adr 0x0105 with no offsets gives 1 × 640 + 10 = 650.
                        // HGFX_AdvPos00 adds 24 rows and 64 cells.
                        case 8:     //HGFX Chunky 0-15, Sinclair 16
                            int OffAdr = Adr;

                            ULA.HGFX_MT_byteRead = ULA.HGFX_MT_ChunkySpeed;

                            // In mode 5 the row parity picks one of two planes and each byte packs
                            // two cells as nibbles. Adr 0x0302 with no offsets gives row 3, plane
                            // 1, row 3 >> 1 = 1 plus 12 = 13, and cell 13 × 640 + 4 = 8324.
                            if (ULA.GraphicsMode == 5)
                            {
                                //Nibble mode col/2
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                int selVid = OffAdr & 1;
                                OffAdr >>= 1;

                                OffAdr += 12;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += (Adr & 0xff) << 1;

                                // With HGFX_BorderWrite off, cells from 138240 (216 rows × 640)
                                // onward are unreachable and read as 0xFF.
                                if (!ULA.HGFX_BorderWrite && OffAdr >= 138240)
                                    return true;
                                // The bound 153599 keeps OffAdr + 1 below 153600 (240 rows × 640),
                                // since two cells are combined. The first cell's low nibble
                                // becomes the high nibble of the result.
                                if (OffAdr < 153599)
                                    Value = (byte)(((ULA.HGFXVideo[selVid, OffAdr] & 0x0f) << 4) | (ULA.HGFXVideo[selVid, OffAdr + 1] & 0x0f));
                                return true;
                            }
                            
                            // In hi-res the window holds 32 rows of 512 bytes: Adr >> 9 is the row
                            // and Adr & 511 the cell, one byte per cell.
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;
                                
                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                
                                OffAdr += Adr & 511;
                            }
                            else
                            {
                                // The default layout reads only the even cell of each pair, from
                                // the plane chosen by HGFX_SourceVideoram; WriteMem fills both
                                // cells of the pair.
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;
                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += (Adr & 0xff) << 1;
                            }


                            if (OffAdr < 153600)
                                Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, OffAdr];

                            return true;

                        // The low 8 KiB is SRAM page memArea0, as in layout 2, and the high 8 KiB
                        // is the HGFX window computed from Adr - 8192.
                        case 9:     //HGFX overlayer screen
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages) return true;
                                Adr += memArea0 * 0x2000;
                                
                                Value = SRAM[Adr];


                                if (Z80.MemMonitor == 2)
                                    MemMonitorRead(Adr, Value);

                                return true;
                            }

                            // Because 8192 is a multiple of 512, the later Adr & 0xff and Adr &
                            // 511 give the same column as if they used OffAdr.
                            OffAdr = Adr - 8192;

                            ULA.HGFX_MT_byteRead = ULA.HGFX_MT_ChunkySpeed;

                            if (ULA.GraphicsMode == 5)
                            {
                                
                                //Nibble mode col/2
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                int selVid = OffAdr & 1;
                                OffAdr >>= 1;

                                OffAdr += 12;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += (Adr & 0xff) << 1;

                                if (!ULA.HGFX_BorderWrite && OffAdr >= 138240)
                                    return true;
                                if (OffAdr < 153599)
                                    Value = (byte)(((ULA.HGFXVideo[selVid, OffAdr] & 0x0f) << 4) | (ULA.HGFXVideo[selVid, OffAdr + 1] & 0x0f));
                                return true;
                            }
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;
                                OffAdr *= 640;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                OffAdr += Adr & 511;
                            }
                            else
                            {
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;
                                OffAdr *= 640;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;
                            }


                            if (OffAdr < 153600)
                                Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, OffAdr];

                            return true;

                        // The low 8 KiB reads LCU registers, and each read can first run the
                        // pending multiply or divide. The high 8 KiB is SRAM page memArea1.
                        case 10:    //LCU, SRAM Default
                            if (Adr < 0x2000)
                                Value = LCU_read(Adr);
                            else
                            {
                                if (memArea1 >= MemoryTotalPages) return true;
                                Adr += memArea1 * 0x2000 - 0x2000;
                                Value = SRAM[Adr];

                                if (Z80.MemMonitor == 2)
                                    MemMonitorRead(Adr, Value);
                            }
                            return true;

                        // The mirror of layout 10: SRAM page in the low 8 KiB and LCU in the high
                        // 8 KiB, with Adr & 0x1FFF giving LCU offsets 0 to 0x1FFF.
                        case 12:    //SRAM Page, LCU
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages) return true;
                                Adr += memArea0 * 0x2000;

                                Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2)
                                    MemMonitorRead(Adr, Value);
                            }
                            else
                                Value = LCU_read(Adr & 0x1FFF); //Solo lee registros de 16k, lo mas parecido a HGFX sin causar conflictos.
                            return true;

                        // SRAM page in the low 8 KiB and the 8 KiB FRAM in the high window. Adr
                        // 0x2000 reads FRAM[0], so the persistent bytes and counters are visible
                        // to the CPU.
                        case 14:
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages) return true;
                                Adr += memArea0 * 0x2000;
                                Value = SRAM[Adr];
                                if (Z80.MemMonitor == 2)
                                    MemMonitorRead(Adr, Value);
                                return true;
                            }
                            else
                                Value = FRAM[Adr - 0x2000];
                            return true;
                    }
                    // h53 layouts without a case return false, and the Crom check below is not
                    // reached for the h53 mapping.
                    return false;
                    #endregion
            }

            // Reached only when the machine-specific mapping broke out without answering. A Crom
            // of 0 or more then serves the whole 16 KiB from ROM.
            if (Crom >=0)
            {
                #region Crom

                    // Crom 0-7 selects slot 16 + Crom + CromPage; Crom 2 with CromPage 1 reads
                    // from 262144 + 3 × 16384 = 311296. Crom 8 starts at slot 16 and Crom 9 to 14
                    // at slot 20, each offset by CromPage.
                    if (Crom < 8)
                        Value = ROM[Adr + 262144 + (Crom + CromPage) * 16384];                                  //262.144 ( MB03 BootROM )
                    else if (Crom == 8)
                        Value = ROM[Adr + 262144 + (CromPage) * 16384];
                    else
                        Value = ROM[Adr + 327680 + (CromPage) * 16384];

                    return true;
                #endregion
            }

            return false;
        }

        /// <summary>
        /// Counts on-time between saves. Memory_dispose and ReadPort's mPort 255 mask 118 fold its
        /// whole minutes into FRAM 8188.
        /// </summary>
        private static System.Diagnostics.Stopwatch OnTime = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Records a read in the Z80.RamCheck monitor. Each block of 2^MemoryMonitorDivider bytes
        /// has a 3-byte record: data, read mark, and a mark for M1 reads.
        /// </summary>
        private static void MemMonitorRead(int Adr, byte Value)
        {
            if (Z80.MemMonitor == 2)
            {
                int ramCadr = (Adr >> MB03.MemoryMonitorDivider) * 3;

                // With the default divider 8, the 16 MiB SRAM gives 65536 blocks × 3 = 196608
                // bytes, the bound checked here. Addresses beyond it are not recorded.
                if (ramCadr >= 196608)
                    return;

                if (Z80.MemMonitorShowData)
                {
                    Z80.RamCheck[ramCadr + 1] = (byte)PortColors.Read;

                    if (Z80.M1)
                        Z80.RamCheck[ramCadr + 2] = (byte)PortColors.Read;
                }

                if (Z80.RamCheckDT)
                    Z80.RamCheck[ramCadr] = Value;

                Z80.BandWidthRamRT++;
            }
        }

        /// <summary>
        /// Block size of the memory monitor as a shift: 8 means 256-byte blocks. A smaller value
        /// maps high SRAM addresses past the 196608-byte limit, and those are skipped.
        /// </summary>
        public static int MemoryMonitorDivider = 8;

        /// <summary>
        /// Write counterpart of MemMonitorRead. It marks the third byte of the record, the same
        /// byte MemMonitorRead uses for M1 reads.
        /// </summary>
        private static void MemMonitorWrite(int Adr, byte Value)
        {
            if (Z80.MemMonitor == 2)
            {
                int ramCadr = (Adr >> MemoryMonitorDivider) * 3;

                if (ramCadr >= 196608)
                    return;

                if (Z80.MemMonitorShowData)
                    Z80.RamCheck[ramCadr + 2] = (byte)PortColors.Write;

                if (Z80.RamCheckDT)
                    Z80.RamCheck[ramCadr] = Value;

                Z80.BandWidthRamWT++;
            }
        }

        /// <summary>
        /// Register selectors written through port 0x3B: masks 0x70 (mPort), 0x7C (gPort) and 0xFC
        /// (uPort). ZXI_ePortSelect has no use in this file.
        /// </summary>
        public static int ZXI_mPortSelect=0;
        public static int ZXI_ePortSelect = 0;
        public static int ZXI_gPortSelect = 0;
        public static int ZXI_uPortSelect = 0;

        /// <summary>
        /// The mPort register file. Indexes 1-63 are seeded from FRAM on Reset, index 0 mirrors
        /// Machine, and most port handlers test single bits of it (mPort 2, 4, 6, 8, 0xC8).
        /// </summary>
        public static byte[] mZXI_Ports = new byte[256];
        public static byte[] LED_matrixSRAM = new byte[8];

        #region LCU
        //LCU
        private static byte[] LCU = new byte[8192];

        /// <summary>
        /// Dirty flags: writes to LCU bytes 0-11 set LCU_uM, and writes to bytes 12-23 set LCU_uQ.
        /// LCU_read clears each flag as it recomputes, so results update only on the first read
        /// after a write.
        /// </summary>
        private static Boolean LCU_uM = true;
        private static Boolean LCU_uQ = true;
        private static Boolean LCU_sM = true;
        private static Boolean LCU_sQ = true;

        /// <summary>
        /// Working values of the multiply (LCU_val_M) and of the divide quotient and remainder.
        /// </summary>
        private static ulong LCU_val_M = 0;
        private static ulong LCU_val_Q = 0;
        private static ulong LCU_val_R = 0;

        private static ulong LCU_Sval_M = 0;
        private static ulong LCU_Sval_Q = 0;
        private static ulong LCU_Sval_R = 0;

        /// <summary>
        /// Copper program counter, an LCU offset that starts at 0x0800 after Copper_Reset and is
        /// masked to 0x1FFF.
        /// </summary>
        private static int Copper_Pos = 0x0800;
        /// <summary>
        /// Index into ULA.HGFX_IndexColors that the copper's color instructions write, set by
        /// copper opcode 0x1000.
        /// </summary>
        public static int ColorIndexHGFX = 0;

        /// <summary>
        /// Returns one LCU byte after running any pending arithmetic. The multiply computes bytes
        /// 0-3 × bytes 4-7 + bytes 8-11 as little-endian 32-bit values into the 64-bit result at
        /// 16-23; the divide then splits that by bytes 12-15. Any exception in the math is
        /// swallowed and the stored byte is still returned.
        /// </summary>
        private static byte LCU_read(int ADR)
        {
            try
            {
                #region LCU Math Operations

                if (LCU_uM)
                {
                    LCU_uM = false;

                    // Operand A from LCU bytes 0-3, most significant byte first in the shifts, so
                    // byte 0 is the least significant.
                    LCU_val_M = LCU[3];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[2];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[1];
                    LCU_val_M <<= 8;
                    LCU_val_M |= LCU[0];

                    ulong val_2 = LCU[7];
                    val_2 <<= 8;
                    val_2 |= LCU[6];
                    val_2 <<= 8;
                    val_2 |= LCU[5];
                    val_2 <<= 8;
                    val_2 |= LCU[4];

                    LCU_val_M *= val_2;

                    val_2 = LCU[11];
                    val_2 <<= 8;
                    val_2 |= LCU[10];
                    val_2 <<= 8;
                    val_2 |= LCU[9];
                    val_2 <<= 8;
                    val_2 |= LCU[8];

                    LCU_val_M += val_2;

                    // The largest result, (2^32 - 1)² + 2^32 - 1 = 2^64 - 2^32, fits in 64 bits,
                    // so the eight bytes hold the exact value. Shifting out all eight bytes leaves
                    // LCU_val_M at 0.
                    for (int i = 16; i < 24; i++)
                    {
                        LCU[i] = (byte)(LCU_val_M & 0xff);
                        LCU_val_M >>= 8;
                    }
                }
                if (LCU_uQ)
                {
                    LCU_uQ = false;

                    // Reloads the 64-bit dividend from bytes 16-23. Eight shifts of 8 bits replace
                    // whatever LCU_val_M held, so the CPU can also write a dividend directly into
                    // those bytes.
                    for (int i = 23; i >= 16; i--)
                    {
                        LCU_val_M <<= 8;
                        LCU_val_M |= LCU[i];
                    }

                    ulong val_2 = LCU[15];
                    val_2 <<= 8;
                    val_2 |= LCU[14];
                    val_2 <<= 8;
                    val_2 |= LCU[13];
                    val_2 <<= 8;
                    val_2 |= LCU[12];

                    // A zero divisor leaves bytes 24-31 unchanged and clears the flag, so the old
                    // quotient and remainder stay visible.
                    if (val_2 != 0)
                    {
                        LCU_val_Q = LCU_val_M / val_2;
                        LCU_val_R = LCU_val_M % val_2;

                        // Only the low 32 bits of the quotient are stored. With A = 3, B = 5, C =
                        // 2 and divisor 4, bytes 16-23 hold 17, the quotient 4 and the remainder
                        // 1.
                        for (int i = 24; i < 28; i++)
                        {
                            LCU[i] = (byte)(LCU_val_Q & 0xff);
                            LCU_val_Q >>= 8;
                        }
                        for (int i = 28; i < 32; i++)
                        {
                            LCU[i] = (byte)(LCU_val_R & 0xff);
                            LCU_val_R >>= 8;
                        }
                    }
                }
                #endregion
            }
            catch { }
            return LCU[ADR];
        }

        /// <summary>
        /// Supplies one row byte of the LED matrix for the display, chosen by mPort 4. Modes
        /// without a case here return 0.
        /// </summary>
        public static byte LCU_XNA_Read(int Line)
        {
            //mPort 4 = LCU DEVICE
            switch (mZXI_Ports[4])
            {
                default:
                    return 0;

                case 3:     //LED Matrix
                    return LED_matrixSRAM[Line];

                #region LCU preloaded Reading
                case 4:
                    switch (Line)
                    {
                        case 0:
                            if (ULA.SelectedModel == ULA.ModelSpectrum128)
                                return (byte)ULA.Last7FFD;
                            return 0;
                        case 2:                                 //DivMMC control register
                            return Div_ControlRegister;
                        case 3:
                            return (byte)MB02_23_Port;
                        case 7:                                 //RAM Pages (Mask)
                            if (ULA.SelectedModel == ULA.ModelSpectrum128)
                                return (byte)(0x80 >> (ULA.RAMpage & 7));   
                            return 0;
                        default:
                            return 0;
                    }
                #endregion

                #region LCU mapped Memory to array of bytes
                case 5:
                case 6:                                         //Col 1 row 0 Col 8 Row 7
                    // Row Line shows entries (7 - Line) × 8 to +7 of Z80.LED_Matrix_Map, the first
                    // in bit 7. Row 7 therefore shows entries 0 to 7, and any entry above 0 lights
                    // its bit. Modes 5 and 6 are handled the same way here.
                    int col = (7 - Line) * 8;
                    byte mask = 0x80;
                    byte tmp = 0;
                    for (int i = 0; i < 8; i++ )
                    {
                        if (Z80.LED_Matrix_Map[col + i] > 0)
                            tmp |= mask;
                        mask >>= 1;
                    }
                    return tmp;
                #endregion
            }
        }

        /// <summary>
        /// Cycles the LED matrix mode in mPort 4 through 0 to 6 and back to 0, shows the new mode's
        /// name, and counts the press in FRAM 0x1FF0.
        /// </summary>
        public static void ButtonExtra()
        {
            if (!Enable)
                return;

            mZXI_Ports[4]++;                                                        //mPort 4 = LCU DEVICE
            if (mZXI_Ports[4] > 6)
                mZXI_Ports[4] = 0;

            string txt = "LED Matrix: ";

            switch (mZXI_Ports[4])
            {
                case 0:
                    txt += "None";
                    break;

                case 1:
                    txt += "Left/Right global (not implemented)";
                    break;

                case 2:
                    txt += "GeneralSound (Not implemented)";
                    break;

                case 3:
                    txt += "Char Mode";
                    break;

                case 4:
                    txt += "Memory ports";
                    break;

                case 5:
                    txt += "Memory CPU map";
                    break;

                case 6:
                    txt += "Memory CPU /M1 only map";
                    break;
            }

            XNA.Info(txt);

            uint ledpress = ReadFRAM_int(0x1FF0);
            ledpress++;
            WriteFRAM_int(0x1FF0, ledpress);
        }

        /// <summary>
        /// Stores a CPU write into the LCU. Offsets 8176-8183 go to the LED matrix rows instead and
        /// never reach the LCU array. Writes to offsets 0-23 also mark the arithmetic dirty.
        /// </summary>
        private static void LCU_Write(int ADR, byte Value)
        {
            if (ADR >= 8176 && ADR < 8184)
            {                                                                       //0x1FF0, 0x1FF7
                LED_matrixSRAM[ADR & 7] = Value;
                return;
            }

            LCU[ADR] = Value;
            if (ADR < 0x21)         //33
            {
                // Writing 0x20 clears all three multiply operands and the divisor and marks both
                // results dirty, so the next read yields 0 in bytes 16-23 and skips the divide
                // because the divisor is 0.
                if (ADR == 0x20)
                {
                    LCU_uM = LCU_uQ = true;

                    for (int i = 0; i < 16; i++)
                        LCU[i] = 0;
                }
                else if (ADR >= 0x0000 && ADR < 0x000c)
                    LCU_uM = true;
                else if (ADR >= 0x000c && ADR < 0x0018)
                    LCU_uQ = true;
            }

        }
        #endregion

        /// <summary>
        /// Resolves a CPU write below 0x4000. True means the board consumed it, possibly by
        /// discarding it when a window is protected or unmapped. False leaves the write to the
        /// caller. Addresses at or above 0x4000 always return false.
        /// </summary>
        public static  bool WriteMem(int Adr, byte Value)
        {
            int Machinealtera = Machine;

            if ((ULA.gZxi0Device == ULA.SelDevMB03) &&
              (ULA.gZXI_Ports[0x10] != 0 && h53_Memory != 0))                               //h53
                Machinealtera = 255;

            if (Adr >= 0x4000)
                return false;

            int tmpAdr;

            switch (Machinealtera)
            {
                // Machine 0 has no board mapping, so its writes are left to the caller.
                case 0:
                    return false;

                // Machines 4 and 5 share the h53 write path with 255, although ReadMem has no
                // mapping for them.
                case 255:
                case 4:     //Sharlie MIDI
                case 5:     //Sharlie
                    #region 254/255
                    int memArea0 = Area0;
                    int memArea1 = Area1;

                    if (ULA.gZXI_Ports[0x10] == 2)   //2 SRAM, 12 ESPRAM
                    {
                        memArea0 += RAMe_1MB;
                        memArea1 += RAMe_1MB;
                    }

                    switch (h53_Memory)
                    {

                        // Same page arithmetic as the matching ReadMem case. h53_register 0x21
                        // selects layout 2 with only the low window writable, so writes at
                        // 0x2000-0x3FFF return true and are dropped.
                        case 2:     //SRAM Default
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea0) == 0)
                                    return true;
                                Adr += memArea0 * 0x2000;
                            }
                            else
                            {
                                if (memArea1 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea1) == 0)
                                    return true;
                                Adr += memArea1 * 0x2000 - 0x2000;
                            }
                            SRAM[Adr] = Value;

                            if (Z80.MemMonitor == 2)
                                MemMonitorWrite(Adr, Value);

                            return true;

                        // Writes the HGFX window with the same address arithmetic as the read
                        // side, but uses HGFX_OffsetY and HGFX_WriteVideoram rather than the read
                        // offset and source plane.
                        case 8: //HGFX Chunky 0-15, Sinclair 16

                            int OffAdr = Adr;

                            ULA.HGFX_MT_byteWrite = ULA.HGFX_MT_ChunkySpeed;

                            if (ULA.GraphicsMode == 5)
                            {
                                //Nibble mode col/2
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                int selVid = OffAdr & 1;
                                OffAdr >>= 1;

                                OffAdr += 12;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += (Adr & 0xff) << 1;

                                if (!ULA.HGFX_BorderWrite && OffAdr >= 138240)
                                    return true;

                                if (OffAdr < 153599)
                                {
                                    // Only bits inside HGFX_PlanarMask change: each cell keeps its
                                    // bits outside the mask and takes the masked bits of the
                                    // value. In mode 5 the value's high nibble goes to the first
                                    // cell and its low nibble to the second.
                                    ULA.HGFXVideo[selVid, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[selVid, OffAdr] |= (byte)((Value >> 4) & ULA.HGFX_PlanarMask);
                                    ULA.HGFXVideo[selVid, OffAdr + 1] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[selVid, OffAdr + 1] |= (byte)(Value & 0x0f & ULA.HGFX_PlanarMask);
                                }
                                return true;
                            }

                            // In hi-res one byte fills one cell, with rows 512 bytes apart in the
                            // CPU window and 640 cells apart in the plane.
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                
                                OffAdr += Adr & 511;

                                if (OffAdr < 153600)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {

                                // The default layout writes the same masked byte into both cells
                                // of the pair, producing double-width pixels.
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;

                                if (!ULA.HGFX_BorderWrite && OffAdr >= 138240)
                                    return true;
                                else
                                if (OffAdr < 153599)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            return true;

                        // The low 8 KiB behaves as in layout 2 and honours the Area0 write-enable
                        // bit. The HGFX half ignores both write-enable bits.
                        case 9:     //HGFX overlayer screen
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea0) == 0)
                                    return true;
                                Adr += memArea0 * 0x2000;
                                SRAM[Adr] = Value;
                                
                                if (Z80.MemMonitor == 2)
                                    MemMonitorWrite(Adr, Value);

                                return true;
                            }

                            ULA.HGFX_MT_byteWrite = ULA.HGFX_MT_ChunkySpeed;

                            OffAdr = Adr - 8192;
                            if (ULA.GraphicsMode == 5)
                            {
                                //Nibble mode col/2
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                int selVid = OffAdr & 1;
                                OffAdr >>= 1;

                                OffAdr += 12;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += (Adr & 0xff) << 1;

                                if (!ULA.HGFX_BorderWrite && OffAdr >= 138240)
                                    return true;
                                if (OffAdr < 153599)
                                {
                                    ULA.HGFXVideo[selVid, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[selVid, OffAdr] |= (byte)((Value >> 4) & ULA.HGFX_PlanarMask);
                                    ULA.HGFXVideo[selVid, OffAdr + 1] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[selVid, OffAdr + 1] |= (byte)(Value & 0x0f & ULA.HGFX_PlanarMask);
                                }
                                return true;
                            }

                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;

                                OffAdr += Adr & 511;

                                if (OffAdr < 153600)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                OffAdr >>= 8;
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 24;

                                OffAdr *= 640;

                                if (ULA.HGFX_AdvPos00)
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;

                                if (OffAdr < 153599)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] &= (byte)~ULA.HGFX_PlanarMask;
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }

                            }

                            return true;

                        // LCU writes land only when write-enable bit 0 is set. The comparison with
                        // 1 works because h53_EnableWriteArea0 is bit 0.
                        case 10:    //LCU, SRAM Default
                            if (Adr < 0x2000)
                            {
                                if ((h53_register & h53_EnableWriteArea0) == 1)       //If WriteEnable area 0 = true
                                    LCU_Write(Adr, Value);
                            }
                            else
                            {
                                if (memArea1 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea1) == 0)
                                    return true;
                                Adr += memArea1 * 0x2000 - 0x2000;
                                SRAM[Adr] = Value;

                                if (Z80.MemMonitor == 2)
                                    MemMonitorWrite(Adr, Value);
                            }
                            return true;

                        // The high-window LCU writes use Adr & 0x1FFF, so 0x3FF0 reaches LED row
                        // offset 8176.
                        case 12:    //SRAM page, LCU
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea0) == 0)
                                    return true;
                                Adr += memArea0 * 0x2000;
                                SRAM[Adr] = Value;

                                if (Z80.MemMonitor == 2)
                                    MemMonitorWrite(Adr, Value);
                            }
                            else if ((h53_register & h53_EnableWriteArea1) == h53_EnableWriteArea1)
                                LCU_Write(Adr & 0x1fff, Value);
                            return true;

                        // The FRAM in the high window is writable when bit 1 is clear, because
                        // this branch tests no write-enable bit. Writes here change the persistent
                        // bytes Memory_dispose saves.
                        case 14:    //SRAM page, FRAM
                            if (Adr < 0x2000)
                            {
                                if (memArea0 >= MemoryTotalPages || (h53_register & h53_EnableWriteArea0) == 0)
                                    return true;
                                Adr += memArea0 * 0x2000;
                                SRAM[Adr] = Value;

                                if (Z80.MemMonitor == 2)
                                    MemMonitorWrite(Adr, Value);
                            }
                            else
                            {
                                if (Adr - 0x2000 >= 0x2000)
                                return false;
                                FRAM[Adr - 0x2000] = Value;
                            }
                            return true;
                    }
                    #endregion
                    // h53 layouts without a write case, including 0 and 6 (Flash), are left to the
                    // caller.
                    return false;

                // SRAM writes need bits 6 and 5 together. With bit 6 alone the write is consumed
                // and discarded, as on the read-only page NMI maps.
                case 1:     //BSDos
                    #region
                    if ((MB02_23_Port & 0x40) != 0)
                            {
                                tmpAdr = (MB02_23_Port & 0x1F) * 0x4000;                   //ramPage &31 * 16K
                                if ((MB02_23_Port & 0x20) != 0)                            //write enable
                                {
                                    SRAM[tmpAdr + Adr] = Value;

                                    if (Z80.MemMonitor == 2)
                                        MemMonitorWrite(tmpAdr + Adr, Value);
                                }
                                return true;
                            }
                            else if ((MB02_23_Port & 0x80) != 0)
                            {                                       //Eprom ROM1
                                // With bit 7 and no bit 6 the write modifies ROM slot 1 in the
                                // image, and the ROM reads of the same bits return it. Reset
                                // reloads ROM from files, which undoes it.
                                ROM[0x4000 + Adr] = Value;
                                return true;
                            }
                            break;
                    #endregion

                case 2:     //MB03 MMC
                case 3:     //MB03 IDE
                    #region
                    if ((Div_ControlRegister & 0x80) == 0x80 || Trapped)
                            {
                                if (Adr < 0x2000)
                                {
                                    // The low 8 KiB is read-only in this state (ROM, or bank 3
                                    // under MAPRAM), so the write is consumed without effect.
                                    return true;                                                            //Default ROM
                                }
                                else
                                {
                                    // Bank arithmetic matches ReadMem: control 0x83 and Adr 0x2000
                                    // write SRAM[3 × 0x2000 + 524288].
                                    Adr -= 0x2000;                                  //Default Page in SRAM 64, DivRAM
                                    Adr += (Div_ControlRegister & 0x3F) * 0x2000;
                                    SRAM[Adr + (64 * 8192)] = Value;                                        //SRAM page 64

                                    if (Z80.MemMonitor == 2)
                                        MemMonitorWrite(Adr + (64 * 8192), Value);
                                }
                                return true;
                            }
                            else
                                if (Div_MAPRAM && Trapped)                                           //If MAP RAM and Page a 0000-1fff (NMI)
                                {
                                    if (Adr < 0x2000)
                                        return true;
                                    else
                                    {
                                        Adr -= 0x2000;                                  //Default Page in SRAM 64, DivRAM
                                        Adr += (Div_ControlRegister & 0x3F) * 0x2000;
                                        if (Div_ControlRegister != 3)
                                        {
                                            SRAM[Adr + (64 * 8192)] = Value;                                //SRAM page 64.

                                            if (Z80.MemMonitor == 2)
                                                MemMonitorWrite(Adr + (64 * 8192), Value);
                                        }
                                        return true;
                                    }
                                }
                            // Without conmem or a trap the Div_ machines leave writes to the
                            // caller.
                            return false;
                    #endregion
            }

            return false;
        }

        /// <summary>
        /// Marks a trap whenever memory mode is 0, or when the h53 nibble is 0 on machine 2 or 3.
        /// It ignores PC.
        /// </summary>
        public static void PC_Trap(int PC)
        {
            if (ULA.gZXI_Ports[0x10] == 0 || (ULA.gZXI_Ports[0x10] != 0 && h53_Memory == 0 && Machine >= 2 && Machine <= 3))
                Trapped = true;
        }

        /// <summary>
        /// Same mode test as PC_Trap, but only specific fetch addresses set the trap. Fetches from
        /// 8184 to 8191 clear it, and any other address leaves it unchanged.
        /// </summary>
        public static void PC_Trap_M1(int PC)                             //After NMIs executed (before rx INT)
        {
            if (ULA.gZXI_Ports[0x10] == 0 || (ULA.gZXI_Ports[0x10] != 0 && h53_Memory == 0 && Machine >= 2 && Machine <= 3)) //mPort16 = 0
                switch (PC)
                {
                    case 0:
                    case 8:
                    case 0x38:      //56
                    case 0x66:      //102
                    case 1222:
                    case 1378:      //0x562
                        Trapped = true;
                        break;

                    default:
                        if (PC >= 8184 && PC < 8192)
                            Trapped = false;
                        break;
                }
        }

        /// <summary>
        /// Answers reads only for the external device and addresses below 0x4000, delegating to
        /// ReadMem. When it returns false, Value may hold the 0 set here or the 0xFF ReadMem
        /// preset, and should be ignored. M1 is not consulted.
        /// </summary>
        public static bool ReadMemory(int Adr, bool M1, out byte Value) {
            Value = 0;
            if (ULA.gZxi0Device == ULA.SelDevMB03   //OK
                && Adr < 0x4000 &&
                ReadMem(h53_Memory, Adr, out Value))
                return true;
            return false;
        }

        /// <summary>
        /// Unlike ReadMemory, this path also answers for the other device whenever conmem bit 7 or
        /// a trap is active, but still only below 0x4000.
        /// </summary>
        public static bool ReadMemoryNoTrap(int Adr, out byte Value)
        {
            Value = 0;
            if ( (ULA.gZxi0Device == ULA.SelDevMB03 && ULA.gZXI_Ports[0x10] != 0) ||   //OK
                 ((Div_ControlRegister & 0x80) != 0 || Trapped)
              )
                {
                    if (Adr >= 0x4000)
                        return false;

                    return ReadMem(h53_Memory, Adr, out Value);
                }

            return false;
        }






        /// <summary>
        /// Port writes are handled in two groups. Port 0x3B dispatches on Mask to the selector/data
        /// register pairs and to devices. Any other Port goes to the page registers and then to
        /// machine-specific, IDE and Crom handling.
        /// </summary>
        public static void WritePort(int Mask, int Port, int Value)
        {
                if (Port == 0x3B) 
                    switch (Mask)
                    {
                        #region mPort......
                            
                        #region UART

                        // UART data goes to SerialCom in mode 1 or to the esp8266 in mode 2 when
                        // enabled. In any other mode it is dropped.
                        case 0x13:  //19
                            if(UART_mode == 1)
                                SerialCom.TX_write((byte)Value);
                            else if (UART_mode == 2 && esp8266.Enable )
                                esp8266.Write_TX(Value);
                            break;
                        case 0x14:  //20
                            if(UART_mode == 1)
                                SerialCom.RX_write(Value);
                            else if (UART_mode == 2 && esp8266.Enable)
                                esp8266.Write_RX(Value);
                            break;                        
                        #endregion

                        #region SID
                        case 0x6C:  //108
                            ULA.SIDSelectedPort = Value;
                            break;

                        case 0x6D:  //109
                            // The SID register index is checked against 29 registers, so
                            // out-of-range selections are ignored.
                            if (ULA.SIDSelectedPort < 29)
                                ULA.SID_Port[ULA.SIDSelectedPort] = (byte)Value;
                            break;
                        #endregion

                        #region RTC DS3234
                        // Writes here use the mPort selector: select 20 sets the RTC SRAM address
                        // and select 21 stores a byte at it. Other selections ignore the write.
                        case 0x77:  //119
                            switch (ZXI_mPortSelect)
                            {
                                case 20:
                                    DS3234_Adr = Value;
                                    break;
                                case 21:
                                    DS3234SRAM[DS3234_Adr] = (byte)Value;
                                    break;
                            }
                            break;
                        #endregion

                        // SAA writes reach the chip only when it is enabled and mPort 1 bit 2 is
                        // set.
                        case 0x6F:  //111
                            if (Audio.SAA_Enable && (mZXI_Ports[1] & 0x04) == 0x04)
                                Audio.SAA.WriteSelectRegister(Value);
                            break;
                        case 0x6E:  //110
                            if (Audio.SAA_Enable && (mZXI_Ports[1] & 0x04) == 0x04)
                                Audio.SAA.WriteRegister(Value);
                            break;

                        case 0x70:  //112
                            ZXI_mPortSelect = Value;
                            break;

                        case 0x71:  //113
                            #region mPort write
                            switch (ZXI_mPortSelect)
                            {
                                // Bit 0 turns the esp8266 on or off, and turning it on also resets
                                // it.
                                case 5:     //ESP8266
                                    esp8266.Enable = (Value & 1) != 0;
                                    if (esp8266.Enable)
                                        esp8266.Reset();
                                    break;

                                case 11:    //GigaScreen
                                    mZXI_Ports[ZXI_mPortSelect] = (byte)Value;
                                    ULA.GigaScreen = Value & 3;
                                    break;

                                case 12:
                                    ULA.TimexVideoEnable = (Value & 1) == 1;
                                    break;

                                case 13:
                                    ULA.UlaPlusPaletteEnable = (Value & 1) == 1;
                                    ULA.ULAplusVideoReg = (Value & 2) == 2;
                                    ULA.MB03VideoSLAM = (Value & 4) == 4;
                                    break;

                                // (Value & 15) - 1: Value 3 gives Crom 2, so ReadMem serves slot
                                // 18 and the message names ROM_name[18]. Crom 8 names slot 16 and
                                // Crom 9 slot 20, matching ReadMem's bases. The message is shown
                                // only after 10 s of RealTimeTimer and not for Crom -1.
                                case 16:    //Crom
                                    Crom = (Value & 15) - 1;
                                    if (ZXspectrumForm.RealTimeTimer.ElapsedMilliseconds > 10000 && Crom != -1)
                                    {
                                        switch (Crom)
                                        {
                                            case 8:
                                                XNA.Info("Selected ROM: " + ROM_name[16]);
                                                break;
                                            case 9:
                                                XNA.Info("Selected ROM: " + ROM_name[20]);
                                                break;
                                            default:
                                                XNA.Info("Selected ROM: " + ROM_name[16 + Crom]);
                                                break;
                                        }
                                    }
                                    break;
                            }

                            // Every mPort write, even one handled above, ends by storing the byte
                            // in mZXI_Ports. Selector 0 also becomes Machine, so writing mPort 0
                            // switches the memory mapping at once.
                            mZXI_Ports[ZXI_mPortSelect] = (byte)Value;
                            if (ZXI_mPortSelect == 0)
                                Machine = Value;
                            break;
                            #endregion

                        case 0xFC:  //252
                            ZXI_uPortSelect = Value;
                            break;
                        #endregion

                        #region HGFX extended (Only for MB-03 Enable = true)

                        // Only values whose top two bits are 10 change GraphicsMode, to the low
                        // two bits; 0x82 selects mode 2.
                        case 191:     //BFh
                            if ((Value & 0xc0) == 0x80)
                            {
                                ULA.GraphicsMode = Value & 3;
                            }
                            break;

                        #endregion
                            
                        case 0x7c:  //124
                            ZXI_gPortSelect = Value;
                            break;

                        case 0x7D:  //125
                            #region GPort
                            // When ULA.SelectedModel equals ULA.gZxi0Device, only gPort 0 accepts
                            // writes. Other selectors are dropped before reaching gZXI_Ports.
                            if ((ULA.SelectedModel == ULA.gZxi0Device) && ZXI_gPortSelect != 0)        //ZX-Port 7D allow write to all
                                break;

                            ULA.gZXI_Ports[ZXI_gPortSelect] = (byte)Value;

                            switch (ZXI_gPortSelect)
                            {
                                // Only on the Element model does the value become gZxi0Device.
                                // ReadMem, WriteMem and ReadMemory compare it with SelDevMB03, so
                                // this moves the memory mapping between devices.
                                case 0:     //Modo Ampliado GigaScreen, behaviors >= 2 not in memory
                                    if (ULA.SelectedModel == ULA.ModelElement)      //Only for MB03
                                        ULA.gZxi0Device = (byte)Value;
                                    break;

                                case 1:     //gPort 1 (HGFX)
                                    // Values 3, 4 and 5 turn HGFX on after HGFX_Reset: 3 in the
                                    // default layout, 4 in hi-res on plane 0, and 5 in hi-res with
                                    // GraphicsMode 5, the nibble layout. Any other value sets
                                    // GraphicsMode directly and turns HGFX off.
                                    switch (Value)
                                    {
                                        default:
                                            ULA.GraphicsMode = Value;
                                            ULA.HGFX_On = false;
                                            break;
                                        case 3:
                                            ULA.GraphicsMode = 0;
                                            ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = false;
                                            ULA.HGFX_On = true;
                                            break;
                                        case 4:
                                            ULA.GraphicsMode = 0;
                                            ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = true;
                                            ULA.HGFX_VisibleVideoram = 0;
                                            ULA.HGFX_WriteVideoram = 0;
                                            ULA.HGFX_CopyUnselectedVideoram = false;
                                            ULA.HGFX_On = true;
                                            break;
                                        case 5:
                                            ULA.GraphicsMode = 5;
                                            ULA.HGFX_On = true;
                                            ULA.HGFX_enable_Version = 2;
                                            ULA.HGFX_Reset();
                                            ULA.HGFX_HiRes = true;
                                            ULA.HGFX_VisibleVideoram = 0;
                                            ULA.HGFX_WriteVideoram = 0;
                                            ULA.HGFX_CopyUnselectedVideoram = false;
                                            ULA.HGFX_On = true;
                                            break;
                                    }
                                    
                                    break;

                                case 2:     //gPort 2 (Modes)
                                    // Bit 0 selects VR5 6 or 5, and bit 2 enables the RGB palette.
                                    ULA.VR5 = ((ULA.gZXI_Ports[2] & 1) == 1) ? 6 : 5;

                                    ULA.HGFX_RGB_palette = !((ULA.gZXI_Ports[2] & 4) == 0);
                                    break;

                                case 3:     //gPort 3 (Key layer enable)
                                    ULA.KeyLayerEnable = (Value & 1) == 1;
                                    break;

                                case 4:     //gPort 4 (Key layer index)
                                    ULA.KeyLayerIndex = Value;
                                    break;

                                case 8:     //gPort 8
                                    ULA.GigaScreen = (byte)Value;
                                    break;
                                // gPorts 28 and 29 are the low and high bytes of the
                                // line-interrupt value: 0x34 then 0x01 give 0x0134. Each write
                                // keeps the other byte.
                                case 28:     //gPort 28
                                    ULA.HGFX_LineInterrupt &= 0xff00;
                                    ULA.HGFX_LineInterrupt |= Value;
                                    break;
                                case 29:     //gPort 29
                                    ULA.HGFX_LineInterrupt &= 0x00ff;
                                    ULA.HGFX_LineInterrupt |= (Value << 8);
                                    break;
                                // Flag bits: 0 line mode, 1 border in color index 0. Bit 2 clear
                                // sets HGFX_ZX2Index0, and bit 7 clear enables writes to memory.
                                // ReadPort returns bits 0-2 but not bit 7.
                                case 32:
                                    ULA.HGFX_LineMode = (Value & 1) == 0 ? false : true;
                                    ULA.HGFX_BorderInColorIndex0 = (Value & 2) == 0 ? false : true;
                                    ULA.HGFX_ZX2Index0 = (Value & 4) == 0 ? true : false;
                                    ULA.HGFX_WriteToMemEnable = (Value & 128) == 0 ? true : false;

                                    break;
                                case 33:
                                    // These HGFX base addresses are stored as page numbers × 256,
                                    // so value 0x12 gives 0x1200. ReadPort returns the value
                                    // shifted back.
                                    ULA.HGFX_VidAdr = Value << 8;                                 // ADDR = dato * 256
                                    break;
                                case 34:
                                    ULA.HGFX_RegAdr = Value << 8;                                 // ADDR = dato * 256
                                    break;
                                case 35:
                                    ULA.HGFX_IndexesAdr = Value << 8;                                 // ADDR = dato * 256
                                    break;

                                // Bit 0 set clears bit 16 of FastDMA_PortAdr (fast DMA on, as
                                // ReadPort gPort 64 reports). Bit 0 clear sets bit 16 again while
                                // the low 16 bits stay.
                                case 64:     //gPort 64 (Enable Fast DMA)
                                    if ((Value & 1) == 1)
                                        ULA.FastDMA_PortAdr &= 0xffff;
                                    else
                                        ULA.FastDMA_PortAdr |= 0x10000;
                                    break;
                                // Replaces the whole address with Value × 256, which also clears
                                // bit 16 and so turns fast DMA on.
                                case 65:
                                    ULA.FastDMA_PortAdr = Value << 8;
                                    break;

                                case 72:
                                    sDMA.Enable = (Value & 1) == 1;
                                    break;

                                case 73:
                                    sDMA.REG_Adr = Value << 8;                                 // ADDR = dato * 256
                                    break;
                            }
                            break;
                            #endregion
                    }
                else
                {
                    switch (Port)
                    {
                        // Byte halves of the page registers: ports 7 and 71 set the low bytes of
                        // Area0 and Area1, ports 39 and 103 the high bytes. ReadPort returns the
                        // same halves.
                        case 7:
                            Area0 &= 0xff00;
                            Area0 |= Value;
                            break;

                        case 39:
                            Area0 &= 0x00ff;
                            Area0 |= Value << 8;
                            break;

                        case 71:
                            Area1 &= 0xff00;
                            Area1 |= Value;
                            break;

                        case 103:
                            Area1 &= 0x00ff;
                            Area1 |= Value << 8;
                            break;

                        case 83:
                            // Stores the whole register, then writes the upper nibble back through
                            // the setter, which leaves the register unchanged.
                            h53_register = (byte)Value;
                            h53_Memory = (Value & 0xF0) >> 4;
                            break;


                        default:
                            switch (Machine)
                            {
                                case 1:     //BSDos
                                    if (Port == 0x17)     // 23
                                    {
                                        MB02_23_Port = Value;
                                    }
                                    break;

                                case 2:     //MB03 MMC
                                case 3:     //MB03 IDE
                                    // Bit 6 makes bit 7 decide MAPRAM: 0x40 sets it and 0xC0
                                    // clears it. The whole byte becomes the control register, so
                                    // bit 7 (conmem) and bits 0-5 (bank) take effect together.
                                    if (Port == 0xE3)   // 227
                                    {
                                        if ((Value & 0x40) != 0)
                                        {
                                            if ((Value & 0x80) != 0)
                                                Div_MAPRAM = false;
                                            else
                                                Div_MAPRAM = true;
                                        }

                                        Div_ControlRegister = (byte)Value;
                                    }
                                    break;
                            }


                            // Reached for every other port regardless of Machine. MMC registers
                            // need mPort 6 bit 0, and the LIFO push needs mPort 8 bit 0.
                            switch (Port)
                            {
                                case 231: //0xE7     //MMC
                                    if ((mZXI_Ports[6] & 1) == 1)
                                            IDE.RegW_231_MMC((byte)Value);
                                    break;
                                case 235: //0xEB     //MMC xD1-0
                                    if ((mZXI_Ports[6] & 1) == 1)
                                            IDE.RegW_235_MMC((byte)Value);
                                    break;

                                case 43:     //SAAM NLN
                                    if ((mZXI_Ports[8] & 1) == 1)
                                        LIFO[LIFO_SP++] = (byte)Value;
                                    break;
                            }

                            #region vPort 2,4,8,C (MB03 IDE Selections)
                            // mPort 2 selects which port window reaches the eight IDE registers,
                            // spaced 4 apart: 1 uses 0xC3-0xDF, 2 uses 0xA3-0xBF and 3 uses both.
                            // For example, 0xCB and 0xAB both reach RegW_171.
                            switch (mZXI_Ports[2])
                            {
                                case 1:     //mPort2 = 1
                                    switch (Port)
                                    {
                                        case 195: //C3     //1100-0011     
                                            IDE.RegW_163((byte)Value);
                                            break;

                                        case 199: //C7     //1100-0111    
                                            IDE.RegW_167((byte)Value);
                                            break;

                                        case 203: //CB     //1100-1011    
                                            IDE.RegW_171((byte)Value);
                                            break;

                                        case 207: //CF     //1100-1111    
                                            IDE.RegW_175((byte)Value);
                                            break;

                                        case 211: //D3     //1101-0011    
                                            IDE.RegW_179((byte)Value);
                                            break;

                                        case 215: //D7     //1101-0111    
                                            IDE.RegW_183((byte)Value);
                                            break;

                                        case 219: //DB     //1101-1011    
                                            IDE.RegW_187((byte)Value);
                                            break;

                                        case 223: //DF     //1101-1111    
                                            IDE.RegW_191((byte)Value);
                                            break;
                                    }
                                    break;

                                case 2:     //mPort2 = 2
                                    switch (Port)
                                    {
                                        case 163: //A3     //1010-0011     
                                            IDE.RegW_163((byte)Value);
                                            break;

                                        case 167: //A7     //1010-0111    
                                            IDE.RegW_167((byte)Value);
                                            break;

                                        case 171: //AB     //1010-1011    
                                            IDE.RegW_171((byte)Value);
                                            break;

                                        case 175: //AF     //1010-1111    
                                            IDE.RegW_175((byte)Value);
                                            break;

                                        case 179: //B3     //1011-0011    
                                            IDE.RegW_179((byte)Value);
                                            break;

                                        case 183: //B7     //1011-0111    
                                            IDE.RegW_183((byte)Value);
                                            break;

                                        case 187: //BB     //1011-1011    
                                            IDE.RegW_187((byte)Value);
                                            break;

                                        case 191: //BF     //1011-1111    
                                            IDE.RegW_191((byte)Value);
                                            break;
                                    }
                                    break;
                                    
                                  case 3:   //mPort2 = 3
                                      switch (Port)
                                      {                                           
                                          case 163: //A3     //1010-0011     
                                              IDE.RegW_163((byte)Value);
                                              break;

                                          case 167: //A7     //1010-0111    
                                              IDE.RegW_167((byte)Value);
                                              break;

                                          case 171: //AB     //1010-1011    
                                              IDE.RegW_171((byte)Value);
                                              break;

                                          case 175: //AF     //1010-1111    
                                              IDE.RegW_175((byte)Value);
                                              break;

                                          case 179: //B3     //1011-0011    
                                              IDE.RegW_179((byte)Value);
                                              break;

                                          case 183: //B7     //1011-0111    
                                              IDE.RegW_183((byte)Value);
                                              break;

                                          case 187: //BB     //1011-1011    
                                              IDE.RegW_187((byte)Value);
                                              break;

                                          case 191: //BF     //1011-1111    
                                              IDE.RegW_191((byte)Value);
                                              break;
                                          case 195: //C3     //1100-0011     
                                              IDE.RegW_163((byte)Value);
                                              break;

                                          case 199: //C7     //1100-0111    
                                              IDE.RegW_167((byte)Value);
                                              break;

                                          case 203: //CB     //1100-1011    
                                              IDE.RegW_171((byte)Value);
                                              break;

                                          case 207: //CF     //1100-1111    
                                              IDE.RegW_175((byte)Value);
                                              break;

                                          case 211: //D3     //1101-0011    
                                              IDE.RegW_179((byte)Value);
                                              break;

                                          case 215: //D7     //1101-0111    
                                              IDE.RegW_183((byte)Value);
                                              break;

                                          case 219: //DB     //1101-1011    
                                              IDE.RegW_187((byte)Value);
                                              break;

                                          case 223: //DF     //1101-1111    
                                              IDE.RegW_191((byte)Value);
                                              break;
                                      }
                                      break;
                            }
                            #endregion

                            #region Crom
                            // CromPage changes only while Crom is 8 or more. ReadMem's Crom 0-7
                            // addressing still adds the current CromPage.
                            if (Crom >= 8)
                            {
                                if (Port == 0xFD)     //253
                                {
                                    switch (Mask)
                                    {
                                        case 0x1F:
                                            // Mask 0x1F with value bit 0 clear copies value bit 2
                                            // into CromPage bit 1. Mask 0x7F copies value bit 4
                                            // into bit 0. Writing 0x04 then 0x10 gives page 3, so
                                            // Crom 9 reads from 327680 + 3 × 16384.
                                            if ((Value & 1) == 0)
                                            {
                                                CromPage &= 1;
                                                CromPage |= (Value & 4) >> 1;
                                            }
                                            break;
                                        case 0x7F:
                                            CromPage &= 2;
                                            CromPage |= (Value & 16) >> 4;
                                            break;
                                    }
                                }
                            }
                            #endregion
                            break;
                    }
                }
            }

        /// <summary>
        /// Returns the byte for a port read, or -1 when the board does not answer. Page registers
        /// and port 83 answer for any Mask. Port 0x3B always answers from the selected register,
        /// except selector 255 with masks other than 113-119, which falls through to -1.
        /// </summary>
        public static int ReadPort(int Mask, int Port)
        {

            #region Fixed Ports Values
            switch (Port)
            {
                case 7:
                    return (Area0 & 0xff);

                case 39:
                    return ((Area0 >> 8) & 0xff);

                case 71:
                    return (Area1 & 0xff);

                case 103:
                    return ((Area1 >> 8) & 0xff);



                #region H53 & ZX2 Port

                case 83:    //---- H53 NMOS
                    return h53_register;

                #endregion

                default:
                    break;
            }
            #endregion

            #region mPort4 FF = MB03
            // Masks without a case here, or cases that break, continue to the mPort selector
            // switch below. For example, mask 0x71 returns mZXI_Ports at the current selector.
            if (Port == 0x3B)
            {
                switch (Mask)
                {
                    #region UART
                    case 0x14:  //20
                        switch(UART_mode)
                        {
                            case 1:
                                return SerialCom.RX_read();
                            case 2:
                                if (esp8266.Enable)
                                    return esp8266.Read_RX();
                                break;
                        }
                        return -1;

                    case 0x13:  //19
                        switch (UART_mode)
                        {
                            case 1:
                                return SerialCom.TX_read();
                            case 2:
                                if (esp8266.Enable)
                                    return esp8266.Read_TX();
                                break;
                        }
                        return -1;
                    #endregion

                    case 0x70:  //112
                        return ZXI_mPortSelect;

                    #region gPort
                    // gPort reads mostly return live ULA state rather than the gZXI_Ports copy.
                    // Selectors without a case fall through to the mPort value switch.
                    case 0x7D:  //125
                        switch (ZXI_gPortSelect)
                        {
                            case 0:
                                return ULA.gZxi0Device;
                            case 1:
                                return ULA.gZXI_Ports[ZXI_gPortSelect];
                            case 8:
                                return ULA.GigaScreen;
                            case 16:
                                return ULA.gZXI_Ports[0x10];
                            // Memory-size report through gPorts 17 and 18: mode 1 gives 0 and 8
                            // for the external device or 1 for the other. Mode 2 gives 0x80 and 7,
                            // or 0x80 and 1 from ElementMemSize for the other device. Other modes
                            // give 0.
                            case 17:
                                switch (ULA.gZXI_Ports[0x10])
                                {
                                    case 1:
                                        return 0;
                                    case 2:
                                        return ElementMemSize & 0xff;
                                    default:
                                        return 0;
                                }
                            case 18:
                                switch (ULA.gZXI_Ports[0x10])
                                {
                                    case 1:
                                        return ULA.gZxi0Device == ULA.SelDevMB03 ? 8 : 1;
                                    case 2:
                                        return ULA.gZxi0Device == ULA.SelDevMB03 ? 7 : ElementMemSize >> 8;
                                    default:
                                        return 0;
                                }
                            case 28:
                                return ULA.HGFX_LineInterrupt & 0xff;
                            case 29:
                                return (ULA.HGFX_LineInterrupt >> 8) & 0xff;
                            case 32:
                                // Rebuilds bits 0 to 2 from the flags in the same encoding gPort
                                // 32 writes accept.
                                int hgfxFlags = ULA.HGFX_LineMode ? 1 : 0;
                                hgfxFlags |= ULA.HGFX_BorderInColorIndex0 ? 2 : 0;
                                hgfxFlags |= ULA.HGFX_ZX2Index0 ? 0 : 4;
                                return hgfxFlags;
                            case 33:
                                return ULA.HGFX_VidAdr >> 8;
                            case 34:
                                return ULA.HGFX_RegAdr >> 8;
                            case 35:
                                return ULA.HGFX_IndexesAdr >> 8;
                            case 47:
                                // Returns 1 while HGFX_ResetBuffer_Pos is below 153600, the bound
                                // used for HGFXVideo offsets, and 0 once it has reached it.
                                return ULA.HGFX_ResetBuffer_Pos >= 153600 ? 0 : 1;
                            case 64:
                                return ULA.FastDMA_PortAdr <= 0xffff ? 1 : 0;
                            case 65:
                                return ULA.FastDMA_PortAdr >> 8;
                        }
                        break;
                    #endregion

                    #region PS/2 Keyboard
                    // With the PS/2 keyboard disabled, both uPort registers read 0xFF.
                    case 0xFC:  //252
                        if (!ZXspectrumForm.PS2_Keyboard_Enable)
                            return 0xff;
                        return ZXI_uPortSelect;

                    case 0xFD:  //253
                        if (ZXspectrumForm.PS2_Keyboard_Enable)
                        {
                            switch (ZXI_uPortSelect)
                            {
                                // Selector 5 returns the key status. Selector 4 returns the scan
                                // code and clears the status, so each code is reported once. Both
                                // mark the extended keyboard as used.
                                case 5:
                                    ZXspectrumForm.ExtKeyUsed = true;
                                    return ULA.uKeyStat;
                                case 4:
                                    ZXspectrumForm.ExtKeyUsed = true;
                                    ULA.uKeyStat = 0;
                                    return ULA.uScanCode;
                            }
                        }
                        return 0xff;
                    #endregion

                    #region DS3234
                    case 0x27:  //39
                    case 0x77:  //119
                        switch (ZXI_mPortSelect)
                        {
                            // RTC values are packed BCD of the host clock: 47 seconds gives tens 4
                            // and units 7, so 4 × 16 + 7 = 0x47 = 71. Each field is read from
                            // DateTime.Now separately, so fields read at different moments can
                            // straddle a rollover.
                            case 0:     //Seg
                                System.DateTime seg = System.DateTime.Now;
                                int int_aux = seg.Second;
                                int dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 1:		//Min
                                System.DateTime min = System.DateTime.Now;
                                int_aux = min.Minute;
                                dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 2:		//Hor
                                System.DateTime hor = System.DateTime.Now;
                                int_aux = hor.Hour;
                                dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 3:		//DiaSemana
                                System.DateTime diaS = System.DateTime.Now;

                                int_aux = Convert.ToInt16(diaS.DayOfWeek);

                                // DayOfWeek runs from Sunday 0 to Saturday 6, so this yields 1 to
                                // 7; the & 7 leaves those values unchanged.
                                int_aux++;
                                int_aux &= 7;
                                return int_aux;
                            case 4:		//Dia
                                System.DateTime dia = System.DateTime.Now;
                                int_aux = dia.Day;
                                dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 5:		//Mes
                                System.DateTime mes = System.DateTime.Now;
                                int_aux = mes.Month;
                                dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 6:		//A
                                System.DateTime year = System.DateTime.Now;
                                // The year is reported as two BCD digits of the years since 2000.
                                int_aux = year.Year - 2000;
                                dec_aux = int_aux / 10;
                                int_aux = int_aux - (dec_aux * 10);
                                dec_aux *= 16;
                                return (dec_aux + int_aux);
                            case 0x15:     //0x15 RTC SRAM
                                return DS3234SRAM[DS3234_Adr];
                        }
                        break;
                    #endregion
                }

                #region ZXI mPort Values
                // Selector reads on port 0x3B. Selectors 253, 254 and 255 are counters or core
                // bytes read byte by byte through Mask, and any other selector returns the stored
                // mPort byte.
                switch (ZXI_mPortSelect)
                {
                    #region 255 ZXI Port Core
                    case 255:
                        switch (Mask)
                        {
                            case 113:
                                return CoreTxt[5];
                            case 114:
                                return CoreTxt[4];
                            case 115:
                                return CoreTxt[3];
                            case 116:
                                return CoreTxt[2];
                            case 117:
                                return CoreTxt[1];
                            case 118:
                                // Reading this byte also folds the whole minutes of OnTime into
                                // FRAM 8188 and restarts it, like a partial Memory_dispose.
                                uint offtime = ReadFRAM_int(8188);
                                offtime += (uint)(OnTime.ElapsedMilliseconds / 60000);
                                OnTime.Restart();
                                WriteFRAM_int(8188, offtime);
                                return CoreTxt[0];
                            case 119:
                                return 0x33;
                        }
                        break;
                    #endregion

                    #region FEh Port 63487
                    case 254:
                        switch (Mask)
                        {
                            case 113:
                                // Mask 113 latches the elapsed milliseconds × 1000 and returns
                                // byte 0. Masks 114 to 118 return bytes 1 to 5 of that latch, so
                                // 113 must be read first to get a consistent value.
                                ULA.TimeCounterMsTemp = ZXspectrumForm.RealTimeTimer.ElapsedMilliseconds * 1000;
                                return (int)(ULA.TimeCounterMsTemp & 0xff);
                            case 114:
                                return (int)((ULA.TimeCounterMsTemp >> 8) & 0xff);
                            case 115:
                                return (int)((ULA.TimeCounterMsTemp >> 16) & 0xff);
                            case 116:
                                return (int)((ULA.TimeCounterMsTemp >> 24) & 0xff);
                            case 117:
                                return (int)((ULA.TimeCounterMsTemp >> 32) & 0xff);
                            case 118:
                                return (int)((ULA.TimeCounterMsTemp >> 40) & 0xff);
                            default:
                                return 0;
                        }
                    #endregion

                    #region FDh Port 64767
                    case 253:
                        switch (Mask)
                        {
                            case 113:
                                // Same latch scheme for the CPU cycle counter: mask 113 captures
                                // Z80.CycleAll, and later masks read its higher bytes.
                                ULA.TimeCounterTcTemp = Z80.CycleAll;
                                return ((int)(ULA.TimeCounterTcTemp & 0xff));
                            case 114:
                                return ((int)(ULA.TimeCounterTcTemp >> 8) & 0xff);
                            case 115:
                                return ((int)(ULA.TimeCounterTcTemp >> 16) & 0xff);
                            case 116:
                                return ((int)(ULA.TimeCounterTcTemp >> 24) & 0xff);
                            case 117:
                                return ((int)(ULA.TimeCounterTcTemp >> 32) & 0xff);
                            case 118:
                                return ((int)(ULA.TimeCounterTcTemp >> 40) & 0xff);
                            default:
                                return 0;
                        }
                    #endregion

                    case 5:
                        return mZXI_Ports[5];

                    default:
                        return mZXI_Ports[ZXI_mPortSelect];
                }
                #endregion
            }
            #endregion

                #region m & e
            // Reached for ports other than 0x3B and the fixed registers. MMC registers read 0xFF
            // unless mPort 6 bit 0 is set.
            switch (Port)
            {
                    case 0xE7: //231     //IDE/SD read
                        if ((mZXI_Ports[6] & 1) == 0)
                            return 0xff;
                        return IDE.RegR_231();

                    case 0xEB: //235
                        if ((mZXI_Ports[6] & 1) == 0)
                            return 0xff;
                        return IDE.RegR_235_MMC();

                    case 0x2B:  //43
                        if ((mZXI_Ports[8] & 1) == 0)
                            return 0xff;
                        // Pops the LIFO with a pre-decrement, so after pushes 0x11 then 0x22 the
                        // reads return 0x22 then 0x11. Popping an empty stack wraps LIFO_SP to
                        // 255.
                        return LIFO[--LIFO_SP];

                    case 0xFD:  //253
                        // On port 0xFD, masks 158 and 159 return the last values written to ports
                        // 254 and 255. Other masks fall through to the IDE windows.
                        switch (Mask)
                        {
                            case 158:   // 0x9E      //Last 254
                                return ULA.LastValPort254;                              
                            case 159:   // 0x9F
                                return ULA.LastValPort255;
                        }
                    break;
            }
                #endregion

                    #region MB-03
            // Same IDE port windows as in WritePort, chosen by mPort 2. Ports outside the active
            // window return -1.
            switch (mZXI_Ports[2])
            {
                                case 3:
                                    switch (Port)
                                    {
                                        case 0xA3:  //163
                                            return IDE.RegR_163();

                                        case 0xA7: //167
                                            return IDE.RegR_167();

                                        case 0xAB: //171
                                            return IDE.RegR_171();

                                        case 0xAF: //175
                                            return IDE.RegR_175();

                                        case 0xB3: //179
                                            return IDE.RegR_179();

                                        case 0xB7: //183
                                            return IDE.RegR_183();

                                        case 0xBB: //187
                                            return IDE.RegR_187();

                                        case 0xBF: //191
                                            return IDE.RegR_191();
                                        case 0xc3:  //195
                                            return IDE.RegR_163();

                                        case 0xc7: //199
                                            return IDE.RegR_167();

                                        case 0xcb: //203
                                            return IDE.RegR_171();

                                        case 0xcf: //207
                                            return IDE.RegR_175();

                                        case 0xd3: //211
                                            return IDE.RegR_179();

                                        case 0xd7: //215
                                            return IDE.RegR_183();

                                        case 0xdb: //219
                                            return IDE.RegR_187();

                                        case 0xdf: //223
                                            return IDE.RegR_191();

                                    }
                                    break;

                                case 1:
                                    switch (Port)
                                    {
                                        case 0xc3:  //195
                                            return IDE.RegR_163();

                                        case 0xc7: //199
                                            return IDE.RegR_167();

                                        case 0xcb: //203
                                            return IDE.RegR_171();

                                        case 0xcf: //207
                                            return IDE.RegR_175();

                                        case 0xd3: //211
                                            return IDE.RegR_179();

                                        case 0xd7: //215
                                            return IDE.RegR_183();

                                        case 0xdb: //219
                                            return IDE.RegR_187();

                                        case 0xdf: //223
                                            return IDE.RegR_191();
                                    }
                                    break;

                                case 2:
                                    switch (Port)
                                    {
                                        case 0xA3: //163
                                            return IDE.RegR_163();

                                        case 0xA7: //167
                                            return IDE.RegR_167();

                                        case 0xAB: //171
                                            return IDE.RegR_171();

                                        case 0xAF: //175
                                            return IDE.RegR_175();

                                        case 0xB3: //179
                                            return IDE.RegR_179();

                                        case 0xB7: //183
                                            return IDE.RegR_183();

                                        case 0xBB: //187
                                            return IDE.RegR_187();

                                        case 0xBF: //191
                                            return IDE.RegR_191();
                                    }
                                    break;
            }
                    #endregion

            return -1;
        }
#region Copper
        /// <summary>
        /// Restarts the copper program at LCU offset 0x0800.
        /// </summary>
        public static void Copper_Reset()
        {
            Copper_Pos = 0x0800;
        }

        /// <summary>
        /// Runs up to Tacts copper instructions while mPort 0xC8 bit 0 is set, one tact per
        /// instruction. Instructions are big-endian 16-bit words in the LCU, and the top nibble is
        /// the opcode. A WAIT that is not yet satisfied, or an unknown opcode, ends the call
        /// without advancing, so the same word is decoded again next time.
        /// </summary>
        public static void Copper_tacts(int Tacts)
        {
            if ((mZXI_Ports[0xc8] & 1) == 0)                              //C8 - Copper enable
                return;
            
            while (Tacts > 0)
            {
                // Masks the position to the 8 KiB LCU, and the second byte also wraps, so a
                // program can run past 0x1FFF back to 0.
                Copper_Pos &= 0x1fff;

                int Instruccion = (LCU[Copper_Pos] << 8 | LCU[(Copper_Pos + 1) & 0x1fff]);

                if (Instruccion == 0)                                   //NOP
                {
                    Copper_Pos += 2;
                    Tacts--;
                    continue;
                }

                switch (Instruccion & 0xf000)
                {
                    case 0x0000:                                        //WAIT Y,X - 0x0000
                        // Bits 0-8 give the target line. While the beam is above it, the copper
                        // stops for this call and re-checks later.
                        if (ULA.BeamY < (Instruccion & 0x1ff))          //Y Position matches?
                        {
                            Tacts = 0;
                            continue;
                        }
                        if ((Instruccion & 0x200) == 0)                 //If Wait X bit zero, go next instruccion
                        {
                            Copper_Pos += 2;
                        }
                        else
                        {
                            // With bit 9 set the copper stays on this WAIT, spending one tact per
                            // pass, until BeamX reaches 56.
                            if (ULA.BeamX >= 56)                       //Not used, wait Y to next line.
                                Copper_Pos += 2;
                        }
                        Tacts--;
                        continue;

                    case 0x1000:                                        //SET INDEX FOR COLORI HGFX, (FAST MOVE)
                        ColorIndexHGFX = (Instruccion & 0xff);
                        Copper_Pos += 2;
                        Tacts--;
                        continue;

                    // Each 4-bit channel is doubled into a byte: 0x2F80 gives R 0xFF, G 0x88, B
                    // 0x00, stored as 0x000088FF with red in the low byte. The first assignment
                    // also clears the top byte.
                    case 0x2000:                                        //SET COLORI 4 bit 
                        uint argb_col = (uint)(Instruccion & 0xf00) >> 8;     //R
                        ULA.HGFX_IndexColors[ColorIndexHGFX] = ((argb_col << 4) | (argb_col));

                        argb_col = (uint)(Instruccion & 0xf0) >> 4;           //G 
                        ULA.HGFX_IndexColors[ColorIndexHGFX] += (((argb_col << 4) | (argb_col)) << 8);

                        argb_col = (uint)(Instruccion & 0xf);            //B
                        ULA.HGFX_IndexColors[ColorIndexHGFX] += (((argb_col << 4) | (argb_col)) << 16);

                        Copper_Pos += 2;
                        Tacts--;
                        continue;

                    // Keeps the high nibble of each channel and replaces the low nibbles. After
                    // 0x2F80, the word 0x3123 turns 0x000088FF into 0x000382F1, giving full 8-bit
                    // channels from a 0x2000 and 0x3000 pair.
                    case 0x3000:                                        //SET COLORI 8 bit 
                        ULA.HGFX_IndexColors[ColorIndexHGFX] &= 0x00f0f0f0;
                        argb_col = (uint)(Instruccion & 0xf00);           //R
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= (argb_col >> 8);

                        argb_col = (uint)(Instruccion & 0xf0);            //G 
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= (argb_col << 4);

                        argb_col = (uint)(Instruccion & 0xf);            //B
                        ULA.HGFX_IndexColors[ColorIndexHGFX] |= (argb_col << 16);

                        Copper_Pos += 2;
                        Tacts--;
                        continue;
                        
                    // The border takes the low three bits of the word.
                    case 0x4000:                                        //SET BORDER
                        ULA.BorderColor = (byte)(Instruccion & 7);
                        Copper_Pos += 2;
                        Tacts--;
                        continue;

                    case 0x8000:                                        //INT
                        // Raises an interrupt with the low byte of the word and bit 0 forced on.
                        Z80.Irq((Instruccion & 255) | 1);
                        Copper_Pos += 2;
                        Tacts--;
                        continue;

                }
                // Any other opcode stops this call without advancing, so the copper stays stuck on
                // that word until the LCU is rewritten or Copper_Reset is called.
                Tacts = 0;
            }
        }
#endregion
#region Addr
        /// <summary>
        /// Returns the SRAM page behind a CPU address below 0x4000, or -1 when memory mode is 0 or
        /// the address is higher. There is no bound check against MemoryTotalPages.
        /// </summary>
        public static int GetAbsRamPage(int Adr)
        {
            if (ULA.gZXI_Ports[0x10] == 0)
                return -1;

            //Only 0-16383
            if (Adr >= 0x4000)
                return -1;

            // Only the low byte of each Area register is used here, while ReadMem and WriteMem use
            // the full 16-bit value, so pages above 255 report differently.
            int memArea0 = Area0 & 255;
            int memArea1 = Area1 & 255;

            if (ULA.gZXI_Ports[0x10] == 2) //2 SRAM
            {
                memArea0 += RAMe_1MB;
                memArea1 += RAMe_1MB;
            }

            if (Adr < 0x2000)
                    return memArea0;

            return memArea1;
        }

        /// <summary>
        /// Converts a CPU address below 0x4000 into an SRAM byte offset with the same arithmetic as
        /// layout 2 of ReadMem, but using the low byte of each Area register.
        /// </summary>
        public static int GetAbsAdr(int Adr)
        {
            if (ULA.gZXI_Ports[0x10] == 0)
                return -1;

            //Only 0-16383
            if (Adr >= 0x4000)
                return -1;

            int memArea0 = Area0 & 255;
            int memArea1 = Area1 & 255;

            if (ULA.gZXI_Ports[0x10] == 2) //2 SRAM
            {
                    memArea0 += RAMe_1MB;
                    memArea1 += RAMe_1MB;
            }

            if (Adr < 0x2000)
            {
                if (memArea0 >= MemoryTotalPages) return -1;
                Adr += memArea0 * 0x2000;
            }
            else
            {
                if (memArea1 >= MemoryTotalPages) return -1;
                Adr += memArea1 * 0x2000 - 0x2000;
            }
            // Example: memory mode 2, Area1 = 5 and Adr 0x2004 give page 133, so the result is 133
            // × 8192 + 4 = 1089540. A page beyond MemoryTotalPages gives -1.
            return Adr;
        }

        #endregion

        #endregion

    }
}
