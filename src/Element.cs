using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace LordeNo
{
    /// <summary>
    /// All state is static and shared by every method, so the class acts as a single board
    /// instance; the arrays stay null until Reset allocates them and after Memory_dispose or a
    /// failed Reset.
    /// </summary>
    class Element
    {
        /// <summary>
        /// Layout is DivMMC_ram pages of 8192 bytes addressed by the Ultimate registers, then 64
        /// DivMMC banks of 8192 bytes. With 512 Ultimate pages the buffer is (64 + 512) * 8192 =
        /// 4,718,592 bytes and the DivMMC banks start at byte 4,194,304.
        /// </summary>
        public static byte[] eSRAM;
        /// <summary>
        /// 0x2000 bytes. Bytes 0x00 to 0xFF are the register image that Reset copies into
        /// eZXI_Ports; the last 20 bytes hold the four-byte counters at the FRAM_* offsets. The CPU
        /// can also read and write this array directly through zone mode 0x0E.
        /// </summary>
        public static byte[] eFRAM;
        /// <summary>
        /// Indexed [ROM set 0..3, piece 0..7, byte 0..0x3FFF]. The set comes from ROM_Sada (or is
        /// fixed at 2 in storage mode 0xFF); the piece comes from FlashArea, from Port7FFD bit 4,
        /// or is fixed at 4 for the DivMMC ROM and at 7 for the setup flash.
        /// </summary>
        public static byte[,,] eROM;
        /// <summary>
        /// Set from bits 0 and 1 of eZXI register 0x0F in Write_eZXI, so it always lies in 0..3 and
        /// can index the first eROM dimension directly.
        /// </summary>
        public static int ROM_Sada;

        /// <summary>
        /// Page counts reported with 16 MB memory. Reset uses the unprotected count to size eSRAM,
        /// so every page either mode reports is allocated.
        /// </summary>
        public const int ElementMaxPagesProtected = 2368;
        public const int ElementMaxPagesUnProtected = 2560;

        /// <summary>
        /// Derived from gZXI register 0x10, which Read_gZxi(16) returns unchanged. Mode 1 reports
        /// the read/write counts and mode 2 the protected counts. Any other mode, including 0 after
        /// Reset, reports 0 pages, so each paged eSRAM access in ReadMem and WriteMem falls outside
        /// the range and reads 0xFF or is dropped.
        /// </summary>
        public static int ElementMaxPages
        {
            get
            {
                switch (Read_gZxi(16))
                {
                    // Vypnutý 512kB
                    default: return 0;

                    // Zapnutý RAM 512kB, R/W , BusEnable 0
                    case 1:
                        if (Mem16MB) return ElementMaxPagesUnProtected;
                        else
                        {
                            // Bit 0 of eZXI register 56 (0x38) raises the count without 16 MB
                            // memory. For example, mode 1 with that bit set reports 512 pages,
                            // which is 4 MB and fits the 0x200 pages that Reset allocates; with
                            // the bit clear it reports 256 pages.
                            if ((eZXI_Ports[56] & 1) != 0) return 512;
                            else return 256;
                        }

                    // Protected RAM 512kB, R only , BusEnable 0
                    case 2:
                        if (Mem16MB) return ElementMaxPagesProtected;
                        else
                        {
                            if ((eZXI_Ports[56] & 1) != 0) return 384;
                            else return 128;
                        }
                }
            }
        }

        /// <summary>
        /// Gives the same numbers as mode 2 of ElementMaxPages but does not look at gZXI register
        /// 0x10, so it still answers while the memory mode is off.
        /// </summary>
        public static int ElementMaxPages_protected
        {
            get
            {
                if (Mem16MB) return ElementMaxPagesProtected;
                else
                {
                    if ((eZXI_Ports[56] & 1) != 0) return 384;
                    else return 128;
                }
            }
        }

        /// <summary>
        /// Read_eZxi reports this fixed value as its clock registers 0xF9 to 0xFE. It is built from
        /// a date alone, so hour, minute and second always read 0.
        /// </summary>
        private static DateTime buildDateTime = new DateTime(2026, 8, 25);

        /// <summary>
        /// One-shot flag. EnterSetup sets it before a cold Reset, and Reset consumes it by setting
        /// FlashArea to 7 and clearing it, so only the next reset boots from flash piece 7.
        /// </summary>
        public static bool BootSetup = false;
        /// <summary>
        /// Ensures the power-up counter in FRAM is bumped by the first Reset of the process only,
        /// not by later warm or cold resets.
        /// </summary>
        private static bool PrvniStart = true;
        /// <summary>
        /// Mirrors bit 7 of eZXI register 0x2D. When set, PC_Trap and PC_Trap_M1 act whatever the
        /// storage mode, and a trapped zone 0 in mode 2 leaves the Ultimate mapping and falls
        /// through to the DivMMC overlay in ReadMem and WriteMem.
        /// </summary>
        private static bool DivSD_ALLRAM = false;

        /// <summary>
        /// Read once from the saved settings when the type is initialised. Reset compares the page
        /// count derived from it with DivMMC_ram to decide whether eSRAM must be reallocated.
        /// </summary>
        public static bool Mem16MB = LordeNo.Properties.Settings.Default.Mem16MB;


        /// <summary>
        /// Offsets into eFRAM of four-byte little-endian counters, four bytes apart and ending at
        /// 0x2000: powered-on minutes, accepted NMIs, resets, and process starts. ReadEFRAM_int and
        /// WriteEFRAM_int access them.
        /// </summary>
        const int FRAM_OnTime   = 0x1FFC;
        const int FRAM_NMI      = 0x1FF8;
        const int FRAM_Reset    = 0x1FF4;
        const int FRAM_Extra    = 0x1ff0;
        const int FRAM_PowerUp  = 0x1fec;

        /// <summary>
        /// The 256 eZXI registers. Register 0x00 is the machine type and 0x01 the storage mode, as
        /// DebugMessage labels them. Write_eZXI stores every value here before its side effects
        /// run; Read_eZxi overrides some indexes with computed values.
        /// </summary>
        public static byte[] eZXI_Ports = new byte[256];
        /// <summary>
        /// Second eROM index used by the fixed flash mode (h53 mode 6) and by GetAbsAdr. Reset
        /// leaves it at 0, or at 7 after a setup request. Any write to eZXI register 0x01 returns
        /// it to 0. PC_Trap_M1 only traps while it is below 2.
        /// </summary>
        public static int FlashArea = 0;
        static readonly int[] FlashAreaByMachine = new int[]
            {2,0,2,1,2,2,2,2,2};

        /// <summary>
        /// The folder that LoadROMs scans. Reset creates it when it is missing, because
        /// DirectoryInfo.GetFiles throws on a folder that does not exist.
        /// </summary>
        static readonly string ElementRomsPath = ZXspectrumForm.AppPath + "Content\\Roms\\Element\\";
        /// <summary>
        /// A 256-byte stack behind port 0x2B. Writes push at LIFO_SP and post-increment it; reads
        /// pre-decrement it and pop, so the last byte written is the first read back. Being a byte,
        /// LIFO_SP wraps from 255 to 0 and from 0 to 255. Reset sets it to 0.
        /// </summary>
        private static byte[] LIFO = new byte[256];
        private static byte LIFO_SP = 0;
        
        /// <summary>
        /// Selects which UltiRegs entry ports 0x07, 0x27, 0x47, 0x67 and 0x53 address. WritePort
        /// keeps only its low two bits, so it always indexes the four-entry array.
        /// </summary>
        public static byte UltiReg73 = 0;
        /// <summary>
        /// One descriptor per 16 KB CPU zone (address &gt;&gt; 14). ReadMem, WriteMem,
        /// GetAbsRamPage and GetAbsAdr read each entry's h53_Memory mode, its Area0_RP and Area1_RP
        /// page numbers for the lower and upper 8 KB, and its Area0_WRE and Area1_WRE write
        /// enables. Reset replaces all four with fresh instances.
        /// </summary>
        public static UltiMem_def[] UltiRegs = new UltiMem_def[]
        {
            new UltiMem_def(),
            new UltiMem_def(),
            new UltiMem_def(),
            new UltiMem_def()
        };

        /// <summary>
        /// Number of Ultimate pages in front of the DivMMC banks: 0x200 without 16 MB memory and
        /// 2560 with it. It is also the base page that DivMMC bank numbers are added to.
        /// </summary>
        public static int DivMMC_ram = 0;
        /// <summary>
        /// Byte size of the Ultimate page area only (DivMMC_ram * 8192). ReadESRAM, WriteESRAM and
        /// the memory monitor treat anything at or above it as out of range, so the DivMMC banks
        /// are not reachable through them.
        /// </summary>
        public static int Max_eSram = 0;

        /// <summary>
        /// Set by an 0xE3 write with bit 6 set and bit 7 clear, and cleared by one with bits 6 and
        /// 7 both set. When set, area 0 of the DivMMC overlay reads the fixed bank DivMMC_ram + 3
        /// instead of ROM piece 4. Only a cold Reset clears it.
        /// </summary>
        public static bool Div_MAPRAM = false;
        /// <summary>
        /// Last byte written to port 0xE3. Bit 7 forces the DivMMC overlay into zone 0 even when
        /// not trapped; bits 0 to 5 pick one of 64 banks for area 1 of the overlay. Every Reset
        /// clears it.
        /// </summary>
        public static byte Div_ControlRegister = 0;

        /// <summary>
        /// Runs from the moment eFRAM is loaded. SaveRunTime2FRAM converts its elapsed time into
        /// whole minutes for the on-time counter, and Memory_dispose stops it.
        /// </summary>
        private static Stopwatch OnTime = new Stopwatch();

        /// <summary>
        /// Returns true on success. Any exception reports a fixed message, sets eSRAM, eFRAM and
        /// eROM to null and returns false, so no memory method can run on partly built state.
        /// </summary>
        public static bool Reset(bool Cold)
        {
            try
            {
                // Without 16 MB memory 0x200 pages are allocated, which is 512 * 8 KB = 4 MB. That
                // matches the largest count ElementMaxPages can report without 16 MB memory.
                int loc_DivMMC_ram = Mem16MB ? ElementMaxPagesUnProtected : 0x200;

                // A change of Mem16MB between resets changes the page count, so the old buffer is
                // dropped and a new zeroed one is built. With an unchanged count, the Ultimate
                // pages keep their contents across both warm and cold resets.
                if(loc_DivMMC_ram != DivMMC_ram)
                    eSRAM = null;
                
                DivMMC_ram = loc_DivMMC_ram;
                Max_eSram = DivMMC_ram * 8192;
                
                // With 16 MB memory this allocates (64 + 2560) * 8192 = 21,495,808 bytes. An
                // existing buffer is kept; a cold reset only zeroes its first four DivMMC banks
                // through Clear_DivMMC_ram.
                if (eSRAM == null)
                    eSRAM = new byte[ (64 + DivMMC_ram) * 8192 ];
                else if(Cold)
                    Clear_DivMMC_ram();

                // FRAM is loaded once per process, or again after Memory_dispose has set it to
                // null. The on-time stopwatch restarts here so that minutes are counted from the
                // load.
                if (eFRAM == null || eFRAM.Length < 0x2000)
                {
                    OnTime = new Stopwatch();
                    OnTime.Restart();

                    eFRAM = new byte[0x2000];

                    try
                    {
                        // The dump is LZMA-compressed. After decompression it must be exactly
                        // 0x2000 bytes; any other size deletes the file and falls back to
                        // defaults.
                        if (File.Exists(ZXspectrumForm.AppDataPath + "Element\\fram.dump"))
                        {
                            byte[] dump = File.ReadAllBytes(ZXspectrumForm.AppDataPath + "Element\\fram.dump");
                            dump = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(dump);

                            if (dump.Length == 0x2000)
                                dump.CopyTo(eFRAM, 0);
                            else
                            {
                                File.Delete(ZXspectrumForm.AppDataPath + "Element\\fram.dump");
                                eFRAM_Default();
                            }

                            // This runs on the file-found path even after a size mismatch. In that
                            // case the counters above 0x100 are still zero in the new array, so
                            // the reset counter becomes 1.
                            uint value = ReadEFRAM_int(FRAM_Reset);
                            value++;
                            WriteEFRAM_int(FRAM_Reset, value);

                            dump = null;
                        }
                        else
                            eFRAM_Default();
                    }
                    catch
                    {
                        // Any failure while reading or decompressing the dump leaves defaults in
                        // the register image. The rest of the new array stays zero.
                        eFRAM_Default();
                    }
                }
                
                // The whole register file is filled before any side effect runs, because some
                // Write_eZXI handlers read other registers. For example, register 0x30 checks
                // register 0x31, which the second loop would otherwise reach only afterwards.
                for (int n = 0; n < 0x100; n++)
                    eZXI_Ports[n] = eFRAM[n];
                // Replays every stored byte through Write_eZXI so ROM_Sada, the ULA video flags,
                // DMA, DivSD_ALLRAM and the CPU speed follow the restored values. Writing register
                // 0x01 here also zeroes FlashArea, which the BootSetup step below sets again.
                for (int n = 0; n < 0x100; n++)
                    Write_eZXI(n, eFRAM[n]);

                // nové 40.5
                if (!Directory.Exists(ElementRomsPath))
                    Directory.CreateDirectory(ElementRomsPath);

                // ROMs are re-read from disk on every reset, so files changed in the folder take
                // effect at the next reset.
                LoadROMs();
                
                ULA.TimexVideoEnable = (eZXI_Ports[0x10] & 1) == 1;
                ULA.UlaPlusPaletteEnable = (eZXI_Ports[0x11] & 1) != 0;
                ULA.ULAplusVideoReg = (eZXI_Ports[0x11] & 2) != 0;
                // These two ULA flags are not part of the register image and are always turned off
                // at reset.
                ULA.MB03VideoSLAM = false;
                ULA.UlaPlus_Reg64 = false;
                ULA.GigaScreen = eZXI_Ports[0x1D];
                
                // The Ultimate mapping returns to fresh descriptors and register index 0, the
                // DivMMC control byte is cleared on every reset, and MAPRAM only on a cold one.
                UltiReg73 = 0;
                UltiRegs[0] = new UltiMem_def();
                UltiRegs[1] = new UltiMem_def();
                UltiRegs[2] = new UltiMem_def();
                UltiRegs[3] = new UltiMem_def();
                Div_ControlRegister = 0;
                if (Cold)
                    Div_MAPRAM = false;
                // Clearing Trapped means zone 0 starts outside the DivMMC overlay unless bit 7 of
                // the control register is set again.
                Trapped = false;

                // SD images named in the settings are inserted before IDE.Reset runs.
                InsertDefaultDisks();
                LIFO_SP = 0;
                IDE.Reset();
                
                // Key
                ULA.KeyLayerEnable = false;

                // gZXI
                eZXI_Ports[0xff] = 0xe1;
                // Registers 0xFF and 0x04 are stored directly, so no Write_eZXI handler runs for
                // them. Read_eZxi answers index 0xFF with a constant either way.
                eZXI_Ports[0x04] = 0x04;
                // The gZXI values are written straight into the array without going through
                // WritePort, so the ULA fields their handlers would set (such as HGFX_RGB_palette)
                // are reset by hand here. Register 0x10 at 0 turns the Ultimate memory mode off,
                // which makes ElementMaxPages report 0.
                ULA.gZxi0Device = ULA.SelDevElement;
                ULA.gZXI_Ports[0x01] = 0;
                ULA.gZXI_Ports[0x02] = 0;
                ULA.HGFX_RGB_palette = false;
                ULA.gZXI_Ports[0x03] = 0;
                ULA.gZXI_Ports[0x10] = 0;
                ULA.gZXI_Ports[0x48] = 0;
                ULA.gZXI_Ports[0x49] = 0;
                ULA.gZXI_Ports[0x80] = 0;
                ULA.uKeyStat = 0;
                ULA.uScanCode = 0;
                ZXspectrumForm.ExtKeyUsed = false;

                // A pending setup request makes zone 0 fall through to the flash-erase branch of
                // ReadMem, which reads ROM piece 7. Otherwise FlashArea starts at 0.
                if (Element.BootSetup)
                {
                    Element.FlashArea = 0x7;
                    Element.BootSetup = false;
                }
                else
                    Element.FlashArea = 0;

                if (PrvniStart)
                {
                    PrvniStart = false;
                    uint value = ReadEFRAM_int(FRAM_PowerUp);
                    value++;
                    WriteEFRAM_int(FRAM_PowerUp, value);
                }
                
                // With Port7FFD at 0, the zone 0 ROM fallback in ReadMem picks piece 0 on every
                // machine type except 0, which always reads piece 1.
                ULA.Port7FFD = 0;

                ULA.TimexVideoMode = 0;
                ULA.TimexColPaper = 0x0f;
                ULA.TimexColInk = 0x00;

                ULA.HGFX_Reset();

                return true;
            }
#pragma warning disable 0168
            catch (Exception ex)
            {
                // The same message is shown whatever the exception was. Callers see false and null
                // arrays.
                XNA.Info("Out of Memory. Element disabled.");
                eSRAM = null;
                eFRAM = null;
                eROM = null;

                return false;
            }
#pragma warning restore 0168
        }

        /// <summary>
        /// Clears the first four DivMMC banks. These include page DivMMC_ram + 3, which MAPRAM maps
        /// at area 0. With 512 pages it clears bytes 4,194,304 to 4,227,071.
        /// </summary>
        public static void Clear_DivMMC_ram()
        {
            if (eSRAM == null)
                return;

            // The loop also stops at eSRAM.Length, so a buffer shorter than DivMMC_ram + 4 pages
            // is only cleared up to its end.
            for (int n = DivMMC_ram * 8192; n < (DivMMC_ram + 4) * 8192 && n < eSRAM.Length; n++)
                eSRAM[n] = 0;
        }

        /// <summary>
        /// Performs the same increment Reset applies when it loads a dump. It needs eFRAM to be
        /// allocated.
        /// </summary>
        public static void ResetCounterFram()
        {
            uint value = ReadEFRAM_int(FRAM_Reset);
            value++;
            WriteEFRAM_int(FRAM_Reset, value);
        }

        /// <summary>
        /// Returns whether the NMI is accepted. Bit 7 of gZXI register 0x80 blocks it. In storage
        /// modes 1 and 2 it is also refused while Trapped, so an NMI cannot re-enter the overlay.
        /// Only accepted NMIs bump the FRAM counter.
        /// </summary>
        public static bool NMI()
        {
            if ((ULA.gZXI_Ports[0x80] & 0x80) != 0)
                return false;

            switch (eZXI_Ports[1])
            {
            case 1:
            case 2:
                if(Trapped) return false;
                break;
            }

            uint value = ReadEFRAM_int(FRAM_NMI);
            value++;
            WriteEFRAM_int(FRAM_NMI, value);

            return true;
        }

        /// <summary>
        /// Resets only the 256-byte register image; the counters at the top of eFRAM are left as
        /// they are. The values feed Reset's replay: machine type 1, storage mode 1, ROM set 0,
        /// register 0x11 set to 1 (ULAplus palette on), GigaScreen 3, speed value 0 and register
        /// 0x39 at 1, which enables the serial masks 0x13 and 0x14.
        /// </summary>
        public static void eFRAM_Default()
        {
            for (int n = 0; n < 0x100; n++)
                eFRAM[n] = 0;
            
            eFRAM[0x00] = 0x01;
            eFRAM[0x01] = 0x01;
            eFRAM[0x02] = 0x1f;
            eFRAM[0x03] = 0x01;
            eFRAM[0x04] = 0x04;
            eFRAM[0x0f] = 0x00;
            eFRAM[0x10] = 0x00;
            eFRAM[0x11] = 0x01;
            eFRAM[0x18] = 0x00;
            eFRAM[0x19] = 0x00;
            eFRAM[0x1a] = 0x00;
            eFRAM[0x1d] = 0x03;
            eFRAM[0x1e] = 0x00;
            eFRAM[0x1f] = 0x01;
            eFRAM[0x20] = 0x00;
            eFRAM[0x21] = 0x01;
            eFRAM[0x2b] = 0x01;
            eFRAM[0x2c] = 0x00;
            eFRAM[0x2d] = 0x00;
            eFRAM[0x2e] = 0x01;

            // The DMA flag is set at once to match bit 0 of register 0x2E, so it already holds
            // before Reset replays the registers.
            DMA.DMA_enable = true;

            eFRAM[0x2f] = 0x01;
            eFRAM[0x30] = 0x00;
            eFRAM[0x31] = 0x00;
            eFRAM[0x32] = 0x03;
            eFRAM[0x38] = 0x00;
            eFRAM[0x39] = 0x01;
            eFRAM[0x3e] = 0x01;
        }

        /// <summary>
        /// Little-endian, with the lowest address holding the least significant byte. For example,
        /// the bytes 0x05, 0x01, 0x00, 0x00 read as 261. Adr + 3 must lie inside eFRAM.
        /// </summary>
        private static uint ReadEFRAM_int(int Adr)
        {
            uint value = eFRAM[Adr++];
            value += (uint)eFRAM[Adr++] << 8;
            value += (uint)eFRAM[Adr++] << 16;
            value += (uint)eFRAM[Adr++] << 24;
            return value;
        }

        /// <summary>
        /// The inverse of ReadEFRAM_int. Since the callers add to a uint, a counter at 0xFFFFFFFF
        /// wraps to 0 and is stored as four zero bytes.
        /// </summary>
        private static void WriteEFRAM_int(int Adr, uint value)
        {
            eFRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            eFRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            eFRAM[Adr++] = (byte)(value & 0xff);
            value >>= 8;
            eFRAM[Adr] = (byte)(value & 0xff);
        }


        /// <summary>
        /// File names select where a file is loaded. The first character is a digit giving the ROM
        /// set, or 'a' for all four sets. The second is the piece digit 0 to 7. A third character
        /// 'b' puts an 8192-byte file into the upper half of the piece. Only names whose Right(3),
        /// lower-cased, is rom or bin are used. For example, a4b.rom of 8192 bytes fills bytes
        /// 0x2000 to 0x3FFF of piece 4 in every set.
        /// </summary>
        public static void LoadROMs()
        {
            DirectoryInfo DirInfo = new DirectoryInfo(ElementRomsPath);
            FileInfo[] Files = DirInfo.GetFiles();

            // A new array each time, so pieces with no matching file read as zero rather than
            // keeping an earlier load.
            eROM = new byte[4, 8, 0x4000];

            foreach (FileInfo fileInfo in Files)
            {
                if (fileInfo.Name.Length >= 3)
                    if (fileInfo.Name.Right(3).ToLower() == "rom" || fileInfo.Name.Right(3).ToLower() == "bin")
                    {
                        string PlocheCast = fileInfo.Name.Substring(2, 1);
                        int piece;
                        // The first TryParse only tests the set character. Its result in piece is
                        // overwritten by the second TryParse, so only the second character decides
                        // the piece.
                        if (int.TryParse(fileInfo.Name.Left(1), out piece) || fileInfo.Name.Left(1).ToLower() == "a")
                            if (int.TryParse(fileInfo.Name.Substring(1, 1), out piece) && piece < 8)
                            {
                                byte[] fput = new byte[fileInfo.Length];
                                fput = File.ReadAllBytes(fileInfo.FullName);

                                int o = 0;
                                // Files of any other size start at offset 0, so a 16 KB file fills
                                // a whole piece whatever its third character.
                                if (PlocheCast.ToLower() == "b" && fput.Length == 8192)
                                    o += 8192;

                                if (fileInfo.Name.Left(1).ToLower() == "a")
                                {
                                    for (int n = 0; n < fput.Length; n++)
                                        eROM[0, piece, o + n] = fput[n];

                                    for (int n = 0; n < fput.Length; n++)
                                        eROM[1, piece, o + n] = fput[n];

                                    for (int n = 0; n < fput.Length; n++)
                                        eROM[2, piece, o + n] = fput[n];

                                    for (int n = 0; n < fput.Length; n++)
                                        eROM[3, piece, o + n] = fput[n];
                                }
                                else
                                    for (int n = 0; n < fput.Length; n++)
                                        eROM[int.Parse(fileInfo.Name.Left(1)), piece, o + n] = fput[n];
                            }
                    }
            }
        }
        
        /// <summary>
        /// An empty setting skips that slot. The boolean passed to IDE.InsertSD is true for the
        /// master image and false for the slave.
        /// </summary>
        private static void InsertDefaultDisks()
        {
            if (LordeNo.Properties.Settings.Default.Element_SD_Master != "")
                IDE.InsertSD(LordeNo.Properties.Settings.Default.Element_SD_Master, true);
            
            if (LordeNo.Properties.Settings.Default.Element_SD_Slave != "")
                IDE.InsertSD(LordeNo.Properties.Settings.Default.Element_SD_Slave, false);
        }

        /// <summary>
        /// Only ever sets Trapped. The condition groups as (storage mode 1 and (Ultimate mode off
        /// or zone 0 in mode 0)) or DivSD_ALLRAM, so DivSD_ALLRAM traps in any storage mode.
        /// </summary>
        public static void PC_Trap(int PC)
        {
            if (eZXI_Ports[1] == 1 && (ULA.gZXI_Ports[0x10] == 0 || UltiRegs[0].h53_Memory == 0) || DivSD_ALLRAM)
            {
                Trapped = true;
            }
        }

        /// <summary>
        /// Called with the fetch address. Under the same condition as PC_Trap, a fetch from one of
        /// the listed entry addresses arms the overlay, and any fetch in 0x1FF8 to 0x1FFF releases
        /// it. Fetches elsewhere leave Trapped unchanged.
        /// </summary>
        public static void PC_Trap_M1(int PC)
        {
            if (eZXI_Ports[1] == 1 && (ULA.gZXI_Ports[0x10] == 0 || UltiRegs[0].h53_Memory == 0) || DivSD_ALLRAM)
            {
                if (PC == 0 || PC == 8 || PC == 0x38 || PC == 0x66 || PC == 0x04c6 || PC == 0x0562)
                {
                    // No trap while FlashArea is 2 or more, so a flash piece chosen that high
                    // keeps zone 0 out of the overlay at these addresses.
                    if (Element.FlashArea < 2)
                    {
                        bool pause = Trapped;

                        // If EsxAPI.RST8 reports that it handled the call, Trapped is put back to
                        // its value before the call and the fetched opcode becomes 0xC9, the Z80
                        // RET, so the restart returns at once. If it did not, the call traps as
                        // usual.
                        if (PC == 0x08 && EsxAPI.RST8())
                        {
                            Trapped = pause;
                            Z80.instruction = 0xc9;
                        }
                        else
                            Trapped = true;
                    }
                }
                else if (PC >= 0x1FF8 && PC < 0x2000)
                    Trapped = false;
            }
        }

        /// <summary>
        /// Each monitor cell takes three bytes of Z80.RamCheck: the data, a read or DMA colour, and
        /// a write, M1 or DMA marker. For example, Adr 0x12345 with the divider at 64 gives cell
        /// 1165, that is byte offset 3495.
        /// </summary>
        public static void MemMonitorRead(int Adr, byte Value, bool sDMA)
        {
            if (Adr >= Max_eSram)
                return;

            int ramCadr = (Adr / MemoryMonitorDivider) * 3;

            // 196,608 bytes are 65,536 cells; with 64 bytes per cell that covers the first 4 MB of
            // eSRAM. Higher addresses are not tracked.
            if (ramCadr >= 196608)
                return;

            if (sDMA)
            {
                // DMA reads mark both colour bytes; the value 128 in the last byte is the one the
                // existing comment calls W.
                Z80.RamCheck[ramCadr + 1] = (byte)PortColors.DMA;
                Z80.RamCheck[ramCadr + 2] = 128;       // W
            }
            else if (Z80.MemMonitorShowData)
            {
                Z80.RamCheck[ramCadr + 1] = (byte)PortColors.Read;

                if (Z80.M1)
                    Z80.RamCheck[ramCadr + 2] = (byte)PortColors.Read;
            }

            // The bandwidth counter below counts every in-range call, whether or not data or
            // colours are recorded.
            if (Z80.RamCheckDT)
                Z80.RamCheck[ramCadr] = Value;

            Z80.BandWidthRamRT++;
        }

        /// <summary>
        /// Returns -1 when the board does not answer, which keeps "no answer" apart from a real
        /// 0xFF byte. The Ultimate registers match on Port alone whatever Mask is; the remaining
        /// ports are tried in the order written, and port 0x3B is further split by Mask.
        /// </summary>
        public static int ReadPort(int Mask, int Port)
        {
            // highest mask priority
            switch (Port)
            {
                //Ultimate registers
                case 0x07: return UltiRegs[UltiReg73].reg_07h;
                case 0x27: return UltiRegs[UltiReg73].reg_27h;
                case 0x47: return UltiRegs[UltiReg73].reg_47h;
                case 0x67: return UltiRegs[UltiReg73].reg_67h;
                case 0x53: return UltiRegs[UltiReg73].reg_53h;
                // Reading 0x73 gives back the zone index (0 to 3), not a register of a descriptor.
                case 0x73: return UltiReg73;
            }

            switch (Port)
            {
                //IDE
                case 0xE7:
                    {
                        if (MB03.Enable) return -1;
                        // In storage mode 0, and in 0xFF or any value above 3, the IDE ports read
                        // 0xFF instead of reaching the IDE controller. An enabled MB03 takes these
                        // ports over by returning -1.
                        if (eZXI_Ports[0x01] == 0 || eZXI_Ports[0x01] > 3) return 0xFF;
                        return IDE.RegR_231();
                    }
                case 0xEB:
                    {
                        if (MB03.Enable) return -1;
                        if (eZXI_Ports[0x01] == 0 || eZXI_Ports[0x01] > 3) return 0xFF;
                        return IDE.RegR_235_MMC();
                    }

                //HDMA read
                case 0x2B:
                    {
                        if (MB03.Enable) return -1;
                        // With bit 0 of eZXI register 0x2F clear the stack is not popped and
                        // LIFO_SP is left unchanged.
                        if ((eZXI_Ports[0x2F] & 1) == 0) return 0xff;

                        // Pre-decrement pop. A read straight after writing 0x12 returns 0x12; a
                        // read with LIFO_SP at 0 returns LIFO[255].
                        return LIFO[--LIFO_SP];
                    }

                //8 bit mask priority
                case 0xFD:
                    switch (Mask)
                    {
                        // On port 0xFD, masks 0x9E and 0x9F read back the last values the ULA saw
                        // on ports 254 and 255; other masks fall through and may reach the 0x3B
                        // block below.
                        case 0x9E: return ULA.LastValPort254;
                        case 0x9F: return ULA.LastValPort255;
                    }
                    break;
            }

            //4 DEC mask priority
            if (Port == 0x3b)
                switch (Mask)
                {
                    // The serial masks answer only while eZXI register 0x39 is 1. Otherwise break
                    // leaves the switch and the method returns -1.
                    case 0x13:
                        if (eZXI_Ports[0x39] != 1) break;
                        return esp8266.Read_TX();
                    case 0x14:
                        if (eZXI_Ports[0x39] != 1) break;
                        return esp8266.Read_RX();
                    case 0x79:
                        // Indirect data ports: 0x79 reads the eZXI register chosen by the last
                        // 0x78 write, and 0x7D reads the gZXI register chosen by the last 0x7C
                        // write.
                        return Read_eZxi(eZXI_PortSelect);
                    case 0x7d: return Read_gZxi(gZXI_PortSelect);

                    case 0xFC:
                        // With the PS/2 keyboard off both keyboard masks read 0xFF; otherwise mask
                        // 0xFC reads back the keyboard index register.
                        if (!ZXspectrumForm.PS2_Keyboard_Enable) return 0xff;
                        return uZXI_PortSelect;

                    case 0xFD:
                        if (ZXspectrumForm.PS2_Keyboard_Enable)
                            switch (uZXI_PortSelect)
                            {
                                // Index 5 returns the key status without clearing it. Index 4
                                // returns the scan code and zeroes the status, so reading the code
                                // acknowledges the key. Both mark the extended keyboard as used.
                                case 5:
                                    ZXspectrumForm.ExtKeyUsed = true;
                                    return ULA.uKeyStat;
                                case 4:
                                    ZXspectrumForm.ExtKeyUsed = true;
                                    ULA.uKeyStat = 0;
                                    return ULA.uScanCode;
                            }
                        return 0xff;
                }

            return -1;
        }

        /// <summary>
        /// Returns the computed value where one exists, else the stored byte.
        /// </summary>
        public static int Read_eZxi(int Port)
        {
            switch (Port)
            {
                // Reading 0xF3 latches the whole counter and returns its lowest byte; 0xF4 to 0xF8
                // return higher bytes of that latched copy. Read 0xF3 first for a consistent
                // 48-bit value: a counter of 0x0102030405 reads 0x05, 0x04, 0x03, 0x02, 0x01 from
                // 0xF3 to 0xF7.
                case 0xF3:
                    ULA.TimeCounterTcTemp = ULA.GetTimeCounter();
                    return (int)(ULA.TimeCounterTcTemp) & 0xff;
                case 0xF4: return (int)(ULA.TimeCounterTcTemp >> 8) & 0xff;
                case 0xF5: return (int)(ULA.TimeCounterTcTemp >> 16) & 0xff;
                case 0xF6: return (int)(ULA.TimeCounterTcTemp >> 24) & 0xff;
                case 0xF7: return (int)(ULA.TimeCounterTcTemp >> 32) & 0xff;
                case 0xF8: return (int)(ULA.TimeCounterTcTemp >> 40) & 0xff;
                
                //Firmware version
                case 0xff: return 0xe1;
                
                //RTC
                case 0xfe: return buildDateTime.Year - 2000;
                case 0xfd: return buildDateTime.Month;
                case 0xfc: return buildDateTime.Day;
                case 0xfb: return buildDateTime.Hour;
                case 0xfa: return buildDateTime.Minute;
                case 0xf9: return buildDateTime.Second;

                //eFRAM Integrity
                case 0xef: return 0x01;
                
                default: return eZXI_Ports[Port];
            }
        }

        /// <summary>
        /// Computed indexes override the stored array, so a value written to one of them through
        /// port 0x7D may not be what reads back.
        /// </summary>
        public static int Read_gZxi(int Port)
        {
            int hgfxFlags;
            switch (Port)
            {
                case 0x00: return ULA.gZxi0Device;
                case 0x08: return ULA.GigaScreen;

                case 0x10: return ULA.gZXI_Ports[0x10];
                // The page count is split over two registers: 2560 (0x0A00) reads 0x00 at 0x11 and
                // 0x0A at 0x12.
                case 0x11: return ElementMaxPages & 0xff;
                case 0x12: return ElementMaxPages >> 8;

                case 0x1c: return ULA.HGFX_LineInterrupt & 0xff;
                case 0x1d: return (ULA.HGFX_LineInterrupt >> 8) & 0xff;
                case 0x1e: return (ULA.BeamY & 0xff);
                case 0x1f: return (ULA.BeamY >> 8) & 0xff;

                // Rebuilds register 0x20 from the flags its write set: bit 0 line mode, bit 1
                // border in colour index 0, bit 2 set when HGFX_ZX2Index0 is false, the inverse
                // sense used on write. Bit 7 of the written value does not read back.
                case 0x20:
                    hgfxFlags = ULA.HGFX_LineMode ? 1 : 0;
                    hgfxFlags |= ULA.HGFX_BorderInColorIndex0 ? 2 : 0;
                    hgfxFlags |= ULA.HGFX_ZX2Index0 ? 0 : 4;
                    return hgfxFlags;
                case 0x21: return (ULA.HGFX_VidAdr >> 8);
                case 0x22: return (ULA.HGFX_RegAdr >> 8);
                case 0x23: return (ULA.HGFX_IndexesAdr >> 8);

                // Reads 1 while the buffer reset position is still below the bound from
                // HGFX_FastBufferBound, and 0 once it has reached it.
                case 0x2F: return ULA.HGFX_ResetBuffer_Pos < ULA.HGFX_FastBufferBound() ? 1 : 0;

                case 0x41: return ULA.FastDMA_PortAdr >> 8;
                case 0x4A: return (sDMA.ChanDMA[0].SampleActualAdr >> 8) & 0xff;
                default: return ULA.gZXI_Ports[Port];
            }
        }

        /// <summary>
        /// The Ultimate registers are handled first whatever Mask is. Ports 0xE3, 0xE7, 0xEB and
        /// 0x2B follow only while storage bits 0 to 1 are nonzero, which includes mode 0xFF. The
        /// masked port 0x3B block and the LCU reset check come last.
        /// </summary>
        public static void WritePort(int Mask, int Port, int Value)
        {
            // highest mask priority
            switch (Port)
            {
                //Ultimate registers
                case 0x07: UltiRegs[UltiReg73].reg_07h = (byte)Value; return;
                case 0x27: UltiRegs[UltiReg73].reg_27h = (byte)Value; return;
                case 0x47: UltiRegs[UltiReg73].reg_47h = (byte)Value; return;
                case 0x67: UltiRegs[UltiReg73].reg_67h = (byte)Value; return;
                case 0x53: UltiRegs[UltiReg73].reg_53h = (byte)Value; return;
                // Only the low two bits are kept, so writing 5 selects zone 1.
                case 0x73: UltiReg73 = (byte)(Value & 0x03); return;
            }


            if ((eZXI_Ports[0x01] & 3) != 0)
                switch (Port)
                {
                        //ZX-MAPRAM
                    case 0xe3:
                        // In storage mode 3, and in 0xFF whose low bits are also 3, writes to 0xE3
                        // change neither MAPRAM nor the control byte.
                        if ((eZXI_Ports[0x01] & 3) == 3) break;
                        // Bit 6 gates the MAPRAM change: 0x40 turns it on and 0xC0 turns it off,
                        // while a value without bit 6 leaves it alone. The full byte is then
                        // stored, so a write of 0x83 leaves MAPRAM unchanged, turns the overlay on
                        // and selects bank 3.
                        if ((Value & 0x40) != 0)
                        {
                            if ((Value & 0x80) != 0)
                                Div_MAPRAM = false;
                            else
                                Div_MAPRAM = true;
                        }

                        Div_ControlRegister = (byte)Value;
                        return;

                        //HDD Register
                    case 0xE7:
                        {
                            if (MB03.Enable) return;
                            // Unlike 0xE3, these ports also require the storage mode to lie in 1
                            // to 3, so mode 0xFF writes reach neither IDE register.
                            if (eZXI_Ports[0x01] > 0 && eZXI_Ports[0x01] <= 3)
                                IDE.RegW_231_MMC((byte)Value);
                        }
                        return;

                    case 0xEB:
                        {
                            if (MB03.Enable) return;
                            if (eZXI_Ports[0x01] > 0 && eZXI_Ports[0x01] <= 3)
                                IDE.RegW_235_MMC((byte)Value);
                        }
                        return;

                        //HDMA WRITE
                    case 0x2B:
                        {
                            if (MB03.Enable) return;
                            if ((eZXI_Ports[0x2F] & 1) == 1)
                                LIFO[LIFO_SP++] = (byte)Value;
                        }
                        return;
                }
            
            if (Port == 0x3b)
                switch (Mask)
                {
                    case 0x13:
                        if (eZXI_Ports[0x39] != 1) break;
                        esp8266.Write_TX(Value);
                        break;
                    case 0x14:
                        if (eZXI_Ports[0x39] != 1) break;
                        esp8266.Write_RX(Value);
                        break;

                    //SID
                    case 0x6C:
                        ULA.SIDSelectedPort = Value;
                        break;
                    case 0x6D:
                        // Only indexes 0 to 28 are accepted; a data write with a larger selected
                        // index is dropped.
                        if (ULA.SIDSelectedPort < 29)
                            ULA.SID_Port[ULA.SIDSelectedPort] = (byte)Value;
                        break;
                    
                    //Audio
                    case 0x6F:
                        // Both sound ports need the SAA chip enabled and bit 4 of eZXI register
                        // 0x02 set; they return in any case.
                        if (Audio.SAA_Enable && (eZXI_Ports[0x02] & 0x10) != 0)
                            Audio.SAA.WriteSelectRegister(Value);
                        return;
                    case 0x6E:
                        if (Audio.SAA_Enable && (eZXI_Ports[0x02] & 0x10) != 0)
                            Audio.SAA.WriteRegister(Value);
                        return;
                    
                    //ZXI
                    case 0x78:
                        eZXI_PortSelect = Value;
                        return;
                    case 0x79:
                        // The data goes through Write_eZXI so that register side effects run,
                        // unlike the direct array writes in Reset.
                        Write_eZXI(eZXI_PortSelect, Value);
                        break;
                    
                    //GZXI
                    case 0x7c: gZXI_PortSelect = Value;
                        return;
                    case 0x7d:
                        // The raw value is stored before the side effects below, so Read_gZxi
                        // returns it for every index it does not compute.
                        ULA.gZXI_Ports[gZXI_PortSelect] = (byte)Value;
                        switch (gZXI_PortSelect)
                        {
                            // Without an enabled MB03 the device register is always reset to the
                            // internal device, although the array keeps the written value.
                            case 0x00:
                                if (MB03.Enable)
                                    ULA.gZxi0Device = (byte)Value;
                                else
                                    ULA.gZxi0Device = ULA.SelDevElement;
                                break;

                            // Bit 7 selects emulated indexing and bits 0 to 6 the mode. Modes 3
                            // and 4 turn HGFX on in low or high resolution with GraphicsMode 0.
                            // Modes 5 to 9 keep their own number. Every other value sets
                            // GraphicsMode and turns HGFX off. For example, 0x86 gives mode 6 with
                            // emulation on.
                            case 0x01:
                                ULA.GraphicsModeEmul = (Value & 128) == 128;
                                switch (Value & 127)
                                {
                                    default:
                                        ULA.GraphicsMode = Value & 127;
                                        ULA.HGFX_On = false;
                                        break;

                                    case 3:
                                        ULA.GraphicsMode = 0;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 4:
                                        ULA.GraphicsMode = 0;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 5:
                                        ULA.GraphicsMode = 5;
                                        // Planar mode keeps only the low four mask bits, since
                                        // each pixel in mode 5 holds a nibble.
                                        ULA.HGFX_PlanarMask &= 15;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 6:
                                        ULA.GraphicsMode = 6;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 7:
                                        ULA.GraphicsMode = 7;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 8:
                                        ULA.GraphicsMode = 8;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;

                                    case 9:
                                        ULA.GraphicsMode = 9;
                                        ULA.HGFX_enable_Version = 2;
                                        ULA.HGFX_HiRes = true;
                                        ULA.HGFX_VisibleVideoram = 0;
                                        ULA.HGFX_WriteVideoram = 0;
                                        ULA.HGFX_CopyUnselectedVideoram = false;
                                        ULA.HGFX_On = true;
                                        ULA.WindowsRecalc();
                                        break;
                                }
                                break;

                            case 0x02:
                                // Bit 0 picks video page 6 instead of 5, the value DebugMessage
                                // shows as Video page; bit 2 switches the RGB palette.
                                ULA.VR5 = (ULA.gZXI_Ports[0x02] & 1) == 1 ? 0x6 : 0x5;
                                ULA.HGFX_RGB_palette = (ULA.gZXI_Ports[0x02] & 0x4) != 0;
                                break;

                                // Key
                            case 0x03:
                                ULA.KeyLayerEnable = (Value & 1) == 1 ? true : false;
                                break;
                            case 0x04:
                                ULA.KeyLayerIndex = Value;
                                break;

                            case 0x08: ULA.GigaScreen = (byte)Value; break;

                            // The two halves are written separately, each write keeping the other
                            // byte: 0x34 to 0x1C and then 0x12 to 0x1D give 0x1234.
                            case 0x1c: ULA.HGFX_LineInterrupt = (ULA.HGFX_LineInterrupt & 0xff00) | Value; break;
                            case 0x1d: ULA.HGFX_LineInterrupt = (ULA.HGFX_LineInterrupt & 0x00ff) | (Value << 8); break;

                            // Bits 2 and 7 work in inverted sense: a clear bit 2 sets
                            // HGFX_ZX2Index0, and a clear bit 7 enables writes to memory.
                            case 0x20:
                                ULA.HGFX_LineMode = (Value & 1) == 1 ? true : false;
                                ULA.HGFX_BorderInColorIndex0 = (Value & 2) != 0;
                                ULA.HGFX_ZX2Index0 = (Value & 4) == 0 ? true : false;
                                ULA.HGFX_WriteToMemEnable = (Value & 128) == 0 ? true : false;
                                break;
                            // Each of these registers sets the high byte of a 16-bit address with
                            // the low byte zero; 0x40 gives 0x4000.
                            case 0x21: ULA.HGFX_VidAdr = Value << 8; break;
                            case 0x22: ULA.HGFX_RegAdr = Value << 8; break;
                            case 0x23: ULA.HGFX_IndexesAdr = Value << 8; break;

                            // Any value written here clears the buffer of the device behind the
                            // serial masks 0x13 and 0x14.
                            case 0x30: esp8266.BufferErase();
                                break;

                            // Bit 0 works inverted on bit 16 of the fast DMA address: clear sets
                            // it, set clears it. Because 0x41 replaces the whole address, 0x41
                            // must be written before 0x40. For example, 0x80 to 0x41 and then 0 to
                            // 0x40 gives 0x18000. Bit 1 picks four active channels instead of one.
                            case 0x40:
                                if ((Value & 1) == 1)
                                    ULA.FastDMA_PortAdr &= 0xffff;
                                else
                                    ULA.FastDMA_PortAdr |= 0x010000;
                                ULA.FDMA_ActiveChans = (Value & 2) == 0 ? 1 : 4;
                                break;
                            case 0x41: ULA.FastDMA_PortAdr = Value << 8; break;

                            case 0x48: sDMA.Enable = (Value & 1) == 1 ? true : false; break;
                            case 0x49: sDMA.REG_Adr = Value << 8; break;
                        }
                        break;

                    case 0xBF:
                        // Only values whose top two bits are 10 change the mode, taking the low
                        // two bits: 0x82 selects mode 2, and 0xC2 is ignored.
                        if ((Value & 0xC0) == 0x80)
                            ULA.GraphicsMode = Value & 3;
                        break;

                    case 0xFC:
                        uZXI_PortSelect = Value;
                        return;
                }

            //LCU Reset
            if (eZXI_Ports[0x00] >= 5 && eZXI_Ports[0x00] <= 8 && Mask == 0xef && Port == 0xf7)
            {
                if ((Value & 2) == 2)
                {
                    ULA.TimexVideoMode = 6;
                    ULA.TimexColPaper = 0x0f;
                    ULA.TimexColInk = 0x00;
                }
                else
                    ULA.TimexVideoMode = 0;
            }
        }

        /// <summary>
        /// Index registers for the indirect ports: 0x78 and 0x79 for eZXI, 0x7C and 0x7D for gZXI,
        /// and 0xFC and 0xFD for the keyboard.
        /// </summary>
        public static int gZXI_PortSelect = 0, eZXI_PortSelect = 0, uZXI_PortSelect = 0;

        /// <summary>
        /// Set when eZXI register 0x30 applies a speed; this class never clears it.
        /// </summary>
        public static bool SpeedSetByElement = false;

        /// <summary>
        /// The value is always stored first, so a speed value that is refused, or a value over 7,
        /// still reads back from the register.
        /// </summary>
        private static void Write_eZXI(int Port, int Value)
        {
            eZXI_Ports[Port] = (byte)Value;

            int cycleLocal;

            switch (Port)
            {
                case 0x1:
                    // Any write to the storage register, even with the same value, moves flash
                    // reads back to piece 0 and so leaves a setup boot.
                    FlashArea = 0;
                    break;

                case 0x0f:
                    ROM_Sada = (Value & 0x03);
                    break;

                    //Timex VideoReg
                case 0x10:
                    ULA.TimexVideoEnable = (Value & 1) == 1;
                    break;

                    //UlaPlus
                case 0x11:
                    ULA.UlaPlusPaletteEnable = (Value & 1) == 0 ? false : true;
                    ULA.ULAplusVideoReg = (Value & 2) == 0 ? false : true;
                    break;

                    //GigaScreen
                case 0x1D: ULA.GigaScreen = (byte)Value; break;

                    //DMA
                case 0x2e: DMA.DMA_enable = (Value & 1) == 1; break;

                    //DIVMMC
                case 0x2d: DivSD_ALLRAM = (Value & 0x80) == 0x80; break;

                case 0x30: //CPUSpeedHz

                    // Z80.cycle is divided by the multiplier read before ChangeHZ and multiplied
                    // by the one read after it. With cycle 7000 and a multiplier of 2, cycleLocal
                    // is 3500; if the multiplier becomes 4, cycle is set to 14000.
                    cycleLocal = Z80.cycle / Z80.Hz_multiplierX;

                    // Speed values 4 and up need bit 0 of eZXI register 0x31. Without it break
                    // leaves the case, so speed, flag and cycle stay unchanged.
                    if ((eZXI_Ports[0x31] & 1) == 0 && Value >= 4) break; //disable over 14MHz

                    switch (Value)
                    {
                        // Values 0 to 7 map to multipliers 1, 2, 4, 6, 6, 8, 8 and 8; any other
                        // value returns before the flag and cycle updates below.
                        default: return;

                        case 0:
                            ULA.ChangeHZ(1);
                            break;

                        case 1:
                            ULA.ChangeHZ(2);
                            break;

                        case 2:
                            ULA.ChangeHZ(4);
                            break;

                        case 3:
                            ULA.ChangeHZ(6);
                            break;

                        case 4:
                            ULA.ChangeHZ(6);
                            break;

                        case 5:
                            ULA.ChangeHZ(8);
                            break;

                        case 6:
                            ULA.ChangeHZ(8);
                            break;

                        case 7:
                            ULA.ChangeHZ(8);
                            break;
                    }

                    Element.SpeedSetByElement = true;
                    Z80.cycle = cycleLocal * Z80.Hz_multiplierX;
                    ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;
                    break;
            }
        }

        public static void SaveRunTime2FRAM()
        {
            // Only whole minutes are added, and the stopwatch restarts from zero: 150,000 ms adds
            // 2 to the counter. Below 60,000 ms nothing changes.
            if (OnTime.ElapsedMilliseconds >= 60000)
            {
                uint value = ReadEFRAM_int(FRAM_OnTime);
                value += (uint)(OnTime.ElapsedMilliseconds / 60000);
                OnTime.Restart();
                WriteEFRAM_int(FRAM_OnTime, value);
            }
        }

        public static void EnterSetup()
        {
            // Ignored in storage mode 0xFF. Otherwise BootSetup makes the cold Reset select flash
            // piece 7, and the CPU is reset afterwards.
            if (eZXI_Ports[1] == 0xff) return;

            Element.BootSetup = true;
            Element.Reset(true);
            Z80.Reset();
        }

        /// <summary>
        /// The stopwatch stops before the minutes are folded in, so the saved value includes the
        /// time up to this call. eFRAM is replaced by its compressed bytes for the write and then
        /// set to null, so the next Reset reloads the dump.
        /// </summary>
        public static void Memory_dispose()
        {
            OnTime.Stop();

            if (eFRAM != null)
            {
                SaveRunTime2FRAM();
                eFRAM = SevenZip.Compression.LZMA.SevenZipHelper.Compress(eFRAM);

                if (!Directory.Exists(ZXspectrumForm.AppDataPath + "Element"))
                    Directory.CreateDirectory(ZXspectrumForm.AppDataPath + "Element");

                File.WriteAllBytes(ZXspectrumForm.AppDataPath + "Element\\fram.dump", eFRAM);
            }

            eSRAM = null;
            eROM = null;
            eFRAM = null;
        }

        public static byte ReadESRAM(int adr)
        {
            // Addresses outside the Ultimate page area read 0xFF, and the DivMMC banks above
            // Max_eSram cannot be reached this way.
            if (adr < 0 || adr >= Max_eSram) return 0xff;

            if (Z80.MemMonitor == 1)
            {
                byte value = eSRAM[adr];
                MemMonitorRead(adr, value, false);
                return value;
            }
            return eSRAM[adr];
        }

        public static void WriteESRAM(int adr, byte Value)
        {
            // Out-of-range writes are dropped without any effect.
            if(adr < 0 || adr >= Max_eSram) return;

            eSRAM[adr] = Value;
            
            if (Z80.MemMonitor == 1) MemMonitorWrite(adr, Value);
        }

        /// <summary>
        /// True while the DivMMC overlay is armed by a trap. PC_Trap and PC_Trap_M1 set it, a fetch
        /// in 0x1FF8 to 0x1FFF or a Reset clears it, and an accepted RST 8 call restores it to its
        /// earlier value.
        /// </summary>
        public static bool Trapped = false;
        /// <summary>
        /// Returns true when this board supplied Value, which may still be the default 0xFF. It
        /// returns false only for zones 1 to 3 that no Ultimate mode handles, leaving the address
        /// to the rest of the machine.
        /// </summary>
        public static bool ReadMem(int Adr, out byte Value)
        {
            Value = 0xff;
            Adr &= 0xffff;

            int Zone = Adr >> 14;

            // The Ultimate modes apply when gZXI register 0x10 is nonzero or the storage mode is
            // 0xFF. Otherwise h53 is 0, no case matches, and zone 0 goes straight to the overlay
            // or ROM.
            int h53 = ULA.gZXI_Ports[0x10] != 0 || eZXI_Ports[0x01] == 0xff ? UltiRegs[Zone].h53_Memory : 0;

            switch (h53)
            {
                case 2:         // ZX Memory
                    {
                        // break leaves the switch, so a trapped zone 0 under DivSD_ALLRAM is
                        // served by the DivMMC overlay below instead of the Ultimate pages.
                        if (DivSD_ALLRAM && Trapped && Zone == 0) break;
                        int Area0_RP = UltiRegs[Zone].Area0_RP;
                        int Area1_RP = UltiRegs[Zone].Area1_RP;
                        Adr &= 0x3fff;

                        //Area 0
                        if (Adr < 0x2000)
                        {
                            // Zone 1 with Area0_RP 5 reading 0x4010 masks to 0x0010 and reads
                            // eSRAM[0xA010]. A page at or above ElementMaxPages leaves the default
                            // 0xFF.
                            if (Area0_RP < ElementMaxPages)
                            {
                                Adr += Area0_RP * 0x2000;
                                Value = eSRAM[Adr];
                                if (Z80.MemMonitor == 1)
                                    MemMonitorRead(Adr, Value, false);
                            }
                        }
                        //Area 1
                        else
                        {
                            if (Area1_RP < ElementMaxPages)
                            {
                                // The offset is already 0x2000 to 0x3FFF here, so one page is
                                // subtracted: Area1_RP 5 reading 0x7000 gives 0x3000 + 0xA000 -
                                // 0x2000 = 0xB000.
                                Adr += Area1_RP * 0x2000 - 0x2000;
                                Value = eSRAM[Adr];
                                if (Z80.MemMonitor == 1)
                                    MemMonitorRead(Adr, Value, false);
                            }
                        }

                        return true;
                    }

                case 6:     //Fixed FLASH ROM/RAM
                    Adr &= 0x3fff;
                    // Storage mode 0xFF always reads ROM set 2; otherwise the set from eZXI
                    // register 0x0F is used.
                    if (eZXI_Ports[0x01] == 0xff)
                        Value = eROM[2, FlashArea, Adr];
                    else
                        Value = eROM[ROM_Sada, FlashArea, Adr];

                    return true;

                    //HGFX buffer 16KB
                case 8:
                    {
                        // The 16 KB window shows the HGFX frame in a layout that depends on
                        // GraphicsMode and the resolution. The reads use HGFX_ReadOffsetY, while
                        // writes use HGFX_OffsetY.
                        Adr &= 0x3fff;
                        int OffAdr = Adr;
                        ULA.HGFX_MT_byteRead = ULA.HGFX_MT_ChunkySpeed;    // 16 bit, 4.7W

                        // Planar mode packs two 4-bit pixels per byte, and the lowest bit of the
                        // row picks the plane. Adr 0x0305 with no offsets gives row 3, plane 1,
                        // line (1 + 12) * 640 = 8320, column 10, so bytes 8330 and 8331, high
                        // nibble first.
                        if (ULA.GraphicsMode == 5)
                        {
                            OffAdr >>= 8;          // radek
                            OffAdr += ULA.HGFX_ReadOffsetY;
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 24;
                            int PlaneAdr = OffAdr & 0x01;
                            OffAdr >>= 1;
                            OffAdr += 12;
                            OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 64;
                            OffAdr += (Adr & 0xff) << 1;     // sloupec

                            // Rows at and past 216 * 640 read only when border writing is on;
                            // otherwise Value stays 0xFF.
                            if (!ULA.HGFX_BorderWrite && OffAdr >= 216 * 640)
                                return true;

                            // The last valid index is one below the frame end because OffAdr + 1 is
                            // also read.
                            if (OffAdr < 240 * 640 - 1)
                                Value = (byte)(((ULA.HGFXVideo[PlaneAdr, OffAdr] & 0xf) << 4) | (ULA.HGFXVideo[PlaneAdr, OffAdr+1] & 0xf));
                        }
                        else if (ULA.GraphicsMode == 6 || ULA.GraphicsMode == 7)
                        {
                            // Emulated indexing gives one byte per pixel on 720-byte rows; the
                            // other path packs four 2-bit pixels per byte.
                            if (ULA.GraphicsModeEmul)
                            {
                                OffAdr += ULA.HGFX_ReadOffsetY * 720;

                                if (OffAdr >= 0 && OffAdr < ULA.HGFXVideoPAL.Length)
                                    Value = ULA.HGFXVideoPAL[OffAdr];
                            }
                            else
                            {
                                // The first pixel ends up in the top bits: pixel bytes 1, 2, 3, 0
                                // read as binary 01 10 11 00, which is 0x6C. Pixels outside the
                                // buffer count as 0.
                                OffAdr = OffAdr << 2;
                                OffAdr += ULA.HGFX_ReadOffsetY * 720;

                                Value = 0;

                                for (int k = 0; k < 4; k++)
                                {
                                    Value <<= 2;
                                    if (OffAdr + k >= 0 && OffAdr + k < ULA.HGFXVideoPAL.Length)
                                        Value |= (byte)(ULA.HGFXVideoPAL[OffAdr + k] & 3);
                                }
                            }
                        }
                        else if (ULA.GraphicsMode == 8 || ULA.GraphicsMode == 9)
                        {
                            // A plane holds 360 * 288 = 103,680 bytes. Mode 8 picks the plane from
                            // HGFX_SourceVideoram, and mode 9 always uses plane 0. Reads are
                            // clipped to that one plane.
                            bool png_indexing = ULA.GraphicsMode == 9 || ULA.GraphicsModeEmul;
                            int plnadr = ULA.GraphicsMode == 8 ? ULA.HGFX_SourceVideoram * 360 * 288 : 0;
                            int plnfar = plnadr + 360 * 288;

                            if (png_indexing)
                            {
                                OffAdr += plnadr + ULA.HGFX_ReadOffsetY * 360;
                                if(OffAdr >= plnadr && OffAdr < plnfar)
                                    Value = ULA.HGFXVideoPAL[OffAdr];
                            }
                            else
                            {
                                // Two 4-bit pixels per byte with the first pixel in the high
                                // nibble: 0x3 and 0xA read as 0x3A.
                                OffAdr = OffAdr << 1;
                                OffAdr += plnadr + ULA.HGFX_ReadOffsetY * 360;

                                Value = 0;

                                for (int k = 0; k < 2; k++)
                                {
                                    Value <<= 4;
                                    if (OffAdr + k >= plnadr && OffAdr + k < plnfar)
                                        Value |= (byte)(ULA.HGFXVideoPAL[OffAdr + k] & 15);
                                }
                            }
                        }
                        else
                        {
                            // High resolution has 512 bytes per row, one per pixel. Low resolution
                            // has 256 bytes per row, each standing for two pixels, so the doubled
                            // column reads the left pixel of the pair.
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;          // radek
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += Adr & 511;      // sloupec         
                            }
                            else
                            {
                                OffAdr >>= 8;          // radek
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;     // sloupec
                            }

                            if (OffAdr < 240 * 640 )
                                Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, OffAdr];
                        }

                        return true;
                    }

                    //HGFX
                case 9:
                    {
                        // In this mode the lower 8 KB is an eSRAM page only while memory mode 2 is
                        // set; in other modes it reads 0xFF.
                        if ((Adr & 0x3fff) < 0x2000)
                        {
                            int A0 = UltiRegs[Zone].Area0_RP;
                            if (ULA.gZXI_Ports[0x10] != 2) return true;
                            
                            Adr &= 0x1fff;
                            Adr += A0 * 0x2000;
                            if (A0 < ElementMaxPages)
                            {
                                Value = eSRAM[Adr];
                                if (Z80.MemMonitor == 1)
                                    MemMonitorRead(Adr, Value, false);
                            }
                            return true;
                        }


                        ULA.HGFX_MT_byteRead = ULA.HGFX_MT_ChunkySpeed;    // 16 bit, 4.7W   
                        Adr &= 0x3fff;
                        // The upper 8 KB is a window on the start of the HGFX frame: OffAdr runs 0
                        // to 0x1FFF with the same layout as the 16 KB buffer mode, while the
                        // column still comes from the low bits of Adr.
                        int OffAdr = Adr - 8192;

                        if (ULA.GraphicsMode == 5)
                        {
                            OffAdr >>= 8;          // radek
                            OffAdr += ULA.HGFX_ReadOffsetY;
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 24;
                            int PlaneAdr = OffAdr & 0x01;
                            OffAdr >>= 1;
                            OffAdr += 12;
                            OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 64;
                            OffAdr += (Adr & 0xff) << 1;     // sloupec

                            if (!ULA.HGFX_BorderWrite && OffAdr >= 216 * 640)
                                return true;

                            if (OffAdr < 240 * 640 - 1)
                                Value = (byte)(((ULA.HGFXVideo[PlaneAdr, OffAdr] & 0xf) << 4) | (ULA.HGFXVideo[PlaneAdr, OffAdr+1] & 0xf));
                        }
                        else if (ULA.GraphicsMode == 6 || ULA.GraphicsMode == 7)
                        {
                            if (ULA.GraphicsModeEmul)
                            {
                                OffAdr += ULA.HGFX_ReadOffsetY * 720;

                                if (OffAdr >= 0 && OffAdr < ULA.HGFXVideoPAL.Length)
                                    Value = ULA.HGFXVideoPAL[OffAdr];
                            }
                            else
                            {
                                OffAdr = OffAdr << 2;
                                OffAdr += ULA.HGFX_ReadOffsetY * 720;

                                Value = 0;

                                for (int k = 0; k < 4; k++)
                                {
                                    Value <<= 2;
                                    if (OffAdr + k >= 0 && OffAdr + k < ULA.HGFXVideoPAL.Length)
                                        Value |= (byte)(ULA.HGFXVideoPAL[OffAdr + k] & 3);
                                }
                            }
                        }
                        else if (ULA.GraphicsMode == 8 || ULA.GraphicsMode == 9)
                        {
                            bool png_indexing = ULA.GraphicsMode == 9 || ULA.GraphicsModeEmul;
                            int plnadr = ULA.GraphicsMode == 8 ? ULA.HGFX_SourceVideoram * 360 * 288 : 0;
                            int plnfar = plnadr + 360 * 288;

                            if (png_indexing)
                            {
                                OffAdr += plnadr + ULA.HGFX_ReadOffsetY * 360;
                                if(OffAdr >= plnadr && OffAdr < plnfar)
                                    Value = ULA.HGFXVideoPAL[OffAdr];
                            }
                            else
                            {
                                OffAdr = OffAdr << 1;
                                OffAdr += plnadr + ULA.HGFX_ReadOffsetY * 360;

                                Value = 0;

                                for (int k = 0; k < 2; k++)
                                {
                                    Value <<= 4;
                                    if (OffAdr + k >= plnadr && OffAdr + k < plnfar)
                                        Value |= (byte)(ULA.HGFXVideoPAL[OffAdr + k] & 15);
                                }
                            }
                        }
                        else
                        {
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;          // radek
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += Adr & 511;      // sloupec         
                            }
                            else
                            {
                                OffAdr >>= 8;          // radek
                                OffAdr += ULA.HGFX_ReadOffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;     // sloupec
                            }
                            if (OffAdr < 240 * 640)
                                Value = ULA.HGFXVideo[ULA.HGFX_SourceVideoram, OffAdr];
                        }
                        return true;
                    }

                case 10:     //RAM / LCU
                    {
                        // RAM
                        if (Zone != 0) return true;

                        if (Adr < 0x2000)
                            Value = LCU_read(Adr);
                        else
                        {
                            int Area1_RP = UltiRegs[Zone].Area1_RP;
                            Adr &= 0x3fff;
                            Adr += Area1_RP * 0x2000 - 0x2000;
                            if (Area1_RP < ElementMaxPages)
                            {
                                Value = eSRAM[Adr];
                                if (Z80.MemMonitor == 1)
                                    MemMonitorRead(Adr, Value, false);
                            }
                        }
                        return true;
                    }
                    // LCU / RAM
                case 12:
                    {
                        //RAM
                        if (Zone != 0) return true;

                        if (Adr < 0x2000)
                        {
                            int Area0_RP = UltiRegs[Zone].Area0_RP;
                            if (Area0_RP >= ElementMaxPages) return true;
                            Adr += Area0_RP * 0x2000;
                            Value = eSRAM[Adr];
                            if (Z80.MemMonitor == 1)
                                MemMonitorRead(Adr, Value, false);
                        }
                        else
                            Value = LCU_read(Adr & 0x1fff);
                    }
                    return true;

                    //FRAMs
                case 14:
                    {
                        int Area0_RP = UltiRegs[Zone].Area0_RP;
                        Adr &= 0x3fff;
                        if (Adr < 0x2000)
                        {
                            if (Area0_RP < ElementMaxPages)
                            {
                                Adr += Area0_RP * 0x2000;
                                Value = eSRAM[Adr];
                                if (Z80.MemMonitor == 1)
                                    MemMonitorRead(Adr, Value, false);
                            }
                            return true;
                        }

                        // A read of the on-time counter first folds in the elapsed minutes, so it
                        // is current: CPU offset 0x3FFC reads eFRAM[0x1FFC] after the update.
                        if (Adr - 0x2000 >= FRAM_OnTime) SaveRunTime2FRAM();
                        Value = eFRAM[Adr - 0x2000];
                    }
                    return true;
            }




            
            // Past the Ultimate modes only zone 0 is served, by the overlay or by ROM.
            if (Zone != 0) return false;
            



            // The overlay is active while storage bits 0 to 1 are nonzero and either the control
            // byte's bit 7 is set or a trap is armed.
            if ((eZXI_Ports[0x01] & 3) != 0  //DivSD
            && ((Div_ControlRegister & 0x80) != 0 || Trapped))
            {
                if (Adr < 0x2000)   //Area 0
                {
                    if (Div_MAPRAM)
                    {
                        if (Adr < 0x2000)   //Area 0
                        {
                            Adr += (DivMMC_ram + 3) * 0x2000; //0x2000 * 0x0e
                            Value = eSRAM[Adr];
                        }
                    }
                    else
                    {
                        // Without MAPRAM the lower 8 KB shows ROM piece 4 of the current set;
                        // LoadROMs fills it from files whose second character is 4.
                        Value = eROM[ROM_Sada, 4, Adr];
                    }
                }
                else
                {
                    Adr -= 0x2000;
                    // Bank bits 0..5 of 0xE3 pick one of 64 DivMMC pages above the Ultimate pages.
                    // Bank 2 with 512 Ultimate pages starts at byte 0x404000.
                    Adr += ((Div_ControlRegister & 0x3f) + DivMMC_ram) * 0x2000;
                    Value = eSRAM[Adr];
                }
            }
            else if (FlashArea == 0x7)      //Flash Erase
            {
                Value = eROM[ROM_Sada, 7, Adr];
            }
            else if (eZXI_Ports[0x00] == 0)
            {
                // Machine type 0 always reads piece 1. Other types choose piece 0 or 1 by bit 4 of
                // Port7FFD.
                Value = eROM[ROM_Sada, 1, Adr];
            }
            else
            {
                Value = eROM[ROM_Sada, (ULA.Port7FFD & 0x10) == 0 ? 0 : 1, Adr];
            }

            return true;
        }

        /// <summary>
        /// The number of eSRAM bytes summarised by each monitor cell; raising it lets the fixed
        /// cell array cover more memory.
        /// </summary>
        public static int MemoryMonitorDivider = 64;
        /// <summary>
        /// Unlike reads, writes only set the marker byte and never the read colour; MemMonitor is
        /// checked again here, as callers may not test it.
        /// </summary>
        public static void MemMonitorWrite(int Adr, byte Value)
        {
            if (Adr >= Max_eSram) return;

            if (Z80.MemMonitor == 1)
            {
                int ramCadr = (Adr / MemoryMonitorDivider) * 3;
                if (ramCadr >= 196608) return;

                if (Z80.MemMonitorShowData)
                    Z80.RamCheck[ramCadr + 2] = (byte)PortColors.Write;

                if (Z80.RamCheckDT)
                    Z80.RamCheck[ramCadr] = Value;

                Z80.BandWidthRamWT++;
            }
        }

        /// <summary>
        /// Returns true when the write was consumed, including writes silently dropped by
        /// protection. It returns false for unmapped zones 1 to 3, for zone 0 outside the overlay,
        /// and for the lower area of mode 9 outside memory mode 2. Mode 0x0E in zone 0 is handled
        /// even with register 0x10 at 0, and storage mode 0xFF is not consulted here, unlike
        /// ReadMem.
        /// </summary>
        public static bool WriteMem(int Adr, byte Value)
        {
            int Zone = Adr >> 14;

            if (ULA.gZXI_Ports[0x10] != 0 || Zone == 0 && UltiRegs[Zone].h53_Memory == 0x0e)
                switch (UltiRegs[Zone].h53_Memory)
                {
                    case 2:     //ZX Memory
                        {
                            if (DivSD_ALLRAM && Trapped && Zone == 0) break;
                            int Area0_RP = UltiRegs[Zone].Area0_RP;
                            int Area1_RP = UltiRegs[Zone].Area1_RP;
                            Adr &= 0x3fff;

                            if (Adr < 0x2000)   //Area 0
                            {
                                // A cleared write enable, or a page beyond the current count,
                                // drops the byte but still reports it handled, so no other memory
                                // takes it.
                                if (!UltiRegs[Zone].Area0_WRE || Area0_RP >= ElementMaxPages) return true;
                                Adr += Area0_RP * 0x2000;
                                eSRAM[Adr] = Value;
                                if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                            }
                            else   //Area 1
                            {
                                if (!UltiRegs[Zone].Area1_WRE || Area1_RP >= ElementMaxPages) return true;
                                Adr += Area1_RP * 0x2000 - 0x2000;
                                eSRAM[Adr] = Value;
                                if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                            }


                            return true;
                        }

                    case 8:     //HGFX buffer 16KB
                        Adr &= 0x3fff;
                        int OffAdr = Adr;
                        ULA.HGFX_MT_byteWrite = ULA.HGFX_MT_ChunkySpeed;    // 16 bit, 4.7W

                        // With chunky transparency on, a zero byte is skipped, so zero acts as a
                        // transparent colour and the pixel keeps its old value.
                        if (ULA.HGFX_ChunkyTransparency &&Value==0) return true;
                        
                        if (ULA.GraphicsMode == 5)
                        {
                            OffAdr >>= 8;          // radek
                            OffAdr += ULA.HGFX_OffsetY;
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 24;
                            int Plane = OffAdr & 0x01;
                            OffAdr >>= 1;
                            OffAdr += 12;
                            OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 64;
                            OffAdr += (Adr & 0xff) << 1;     // sloupec

                            if (!ULA.HGFX_BorderWrite && OffAdr >= 216 * 640)
                                return true;

                            if (OffAdr < 240 * 640 - 1)
                            {
                                // Only the bits in HGFX_PlanarMask change: new = (old & ~mask) |
                                // (value & mask). With mask 0x0F, old 0x35 and value 0x0A, the
                                // result is 0x3A. The high nibble goes to the first pixel and the
                                // low nibble to the second.
                                ULA.HGFXVideo[Plane, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                ULA.HGFXVideo[Plane, OffAdr] |= (byte)((Value >> 4) & ULA.HGFX_PlanarMask);
                                ULA.HGFXVideo[Plane, OffAdr+1] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                ULA.HGFXVideo[Plane, OffAdr+1] |= (byte)((Value & 0xf) & ULA.HGFX_PlanarMask);
                            }
                        }
                        else if (ULA.GraphicsMode == 6 || ULA.GraphicsMode == 7)
                        {
                            if (ULA.GraphicsModeEmul)
                            {
                                OffAdr += ULA.HGFX_OffsetY * 720;
                                if (OffAdr >= 0 && OffAdr < ULA.HGFXVideoPAL.Length)
                                {
                                    ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideoPAL[OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                // The write starts at the fourth pixel (+3) and walks back two
                                // bits at a time, so value 0x6C stores pixels 1, 2, 3, 0, the
                                // inverse of the read.
                                OffAdr = OffAdr << 2;
                                OffAdr += ULA.HGFX_OffsetY * 720 + 3;
                                if (OffAdr >= 0)
                                    for (int k = 3; k >= 0; k--)
                                    {
                                        if (OffAdr < ULA.HGFXVideoPAL.Length)
                                        {
                                            ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                            ULA.HGFXVideoPAL[OffAdr] |= (byte)((Value & 3) & ULA.HGFX_PlanarMask);
                                            Value >>= 2;
                                            OffAdr--;
                                        }
                                    }
                            }
                        }
                        else if (ULA.GraphicsMode == 8 || ULA.GraphicsMode == 9)
                        {
                            bool png_indexing = ULA.GraphicsMode == 9 || ULA.GraphicsModeEmul;
                            int plnadr = ULA.GraphicsMode == 8 ? ULA.HGFX_WriteVideoram * 360 * 288 : 0;
                            int plnfar = plnadr + 360 * 288;

                            if (png_indexing)
                            {
                                OffAdr += plnadr + ULA.HGFX_OffsetY * 360;
                                if (OffAdr >= plnadr && OffAdr < plnfar)
                                {
                                    ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideoPAL[OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                // The write starts at the second pixel: the low nibble goes there
                                // and the high nibble to the first, matching the two-nibble read.
                                OffAdr = OffAdr << 1;
                                OffAdr += plnadr + ULA.HGFX_OffsetY * 360 + 1;
                                for (int k = 1; k >= 0; k--)
                                {
                                    if (OffAdr >= plnadr && OffAdr < plnfar)
                                    {
                                        ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                        ULA.HGFXVideoPAL[OffAdr] |= (byte)((Value&15) & ULA.HGFX_PlanarMask);
                                        Value >>= 4;
                                        OffAdr--;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;          // radek
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += Adr & 511;      // sloupec     
    
                                if (OffAdr < 240 * 640)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                OffAdr >>= 8;          // radek
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;     // sloupec

                                // In low resolution the same byte goes to both pixels of the
                                // doubled column.
                                if (!ULA.HGFX_BorderWrite && OffAdr >= 216 * 640)
                                    return true;

                                if (OffAdr < 240 * 640 - 1)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);

                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }

                            return true;
                        }
                        
                        return true;

                    case 9: //HGFX
                        Adr &= 0x3fff;
                        if (Adr < 0x2000)
                        {
                            int A0 = UltiRegs[Zone].Area0_RP;
                            // Outside memory mode 2 the lower 8 KB is not taken, so false hands
                            // the write on.
                            if (ULA.gZXI_Ports[0x10] != 2) return false;
                            Adr &= 0x1fff;
                            if (A0 >= ElementMaxPages || !UltiRegs[Zone].Area0_WRE)
                                return true;
                            Adr += A0 * 0x2000;
                            eSRAM[Adr] = Value;
                            if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                            return true;
                        }

                        ULA.HGFX_MT_byteWrite = ULA.HGFX_MT_ChunkySpeed;    // 16 bit, 4.7W  

                        if (ULA.HGFX_ChunkyTransparency &&Value==0) return true;

                        // The window offset mirrors the read path: the upper 8 KB maps to the
                        // first 0x2000 positions of the frame layout.
                        OffAdr = Adr - 8192;

                        if (ULA.GraphicsMode == 5)
                        {
                            OffAdr >>= 8;          // radek
                            OffAdr += ULA.HGFX_OffsetY;
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 24;
                            int Plane = OffAdr & 0x01;
                            OffAdr >>= 1;
                            OffAdr += 12;
                            OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                            if (ULA.HGFX_AdvPos00)  //advanced offset
                                OffAdr += 64;
                            OffAdr += (Adr & 0xff) << 1;     // sloupec

                            if (!ULA.HGFX_BorderWrite && OffAdr >= 216 * 640)
                                return true;

                            if (OffAdr < 240 * 640 - 1)
                            {
                                ULA.HGFXVideo[Plane, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                ULA.HGFXVideo[Plane, OffAdr] |= (byte)((Value >> 4) & ULA.HGFX_PlanarMask);
                                ULA.HGFXVideo[Plane, OffAdr+1] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                ULA.HGFXVideo[Plane, OffAdr+1] |= (byte)((Value & 0xf) & ULA.HGFX_PlanarMask);
                            }
                        }
                        else if (ULA.GraphicsMode == 6 || ULA.GraphicsMode == 7)
                        {
                            if (ULA.GraphicsModeEmul)
                            {
                                OffAdr += ULA.HGFX_OffsetY * 720;
                                if (OffAdr >= 0 && OffAdr < ULA.HGFXVideoPAL.Length)
                                {
                                    ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideoPAL[OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                OffAdr = OffAdr << 2;
                                OffAdr += ULA.HGFX_OffsetY * 720 + 3;
                                if (OffAdr >= 0)
                                    for (int k = 3; k >= 0; k--)
                                    {
                                        if (OffAdr < ULA.HGFXVideoPAL.Length)
                                        {
                                            ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                            ULA.HGFXVideoPAL[OffAdr] |= (byte)((Value & 3) & ULA.HGFX_PlanarMask);
                                            Value >>= 2;
                                            OffAdr--;
                                        }
                                    }
                            }
                        }
                        else if (ULA.GraphicsMode == 8 || ULA.GraphicsMode == 9)
                        {
                            bool png_indexing = ULA.GraphicsMode == 9 || ULA.GraphicsModeEmul;
                            int plnadr = ULA.GraphicsMode == 8 ? ULA.HGFX_WriteVideoram * 360 * 288 : 0;
                            int plnfar = plnadr + 360 * 288;

                            if (png_indexing)
                            {
                                OffAdr += plnadr + ULA.HGFX_OffsetY * 360;
                                if (OffAdr >= plnadr && OffAdr < plnfar)
                                {
                                    ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideoPAL[OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                OffAdr = OffAdr << 1;
                                OffAdr += plnadr + ULA.HGFX_OffsetY * 360 + 1;
                                for (int k = 1; k >= 0; k--)
                                {
                                    if (OffAdr >= plnadr && OffAdr < plnfar)
                                    {
                                        ULA.HGFXVideoPAL[OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                        ULA.HGFXVideoPAL[OffAdr] |= (byte)((Value&15) & ULA.HGFX_PlanarMask);
                                        Value >>= 4;
                                        OffAdr--;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (ULA.HGFX_HiRes)
                            {
                                OffAdr >>= 9;          // radek
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += Adr & 511;      // sloupec     
    
                                if (OffAdr < 240 * 640)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                            else
                            {
                                OffAdr >>= 8;          // radek
                                OffAdr += ULA.HGFX_OffsetY;
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 24;
                                OffAdr *= 640;               // (128 + 32) * 2 + 384 neviditelnych nahoře
                                if (ULA.HGFX_AdvPos00)  //advanced offset
                                    OffAdr += 64;
                                OffAdr += (Adr & 0xff) << 1;     // sloupec    

                                if (OffAdr < 240 * 640 - 1)
                                {
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr] |= (byte)(Value & ULA.HGFX_PlanarMask);

                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] &= (byte)(ULA.HGFX_PlanarMask ^ 255);
                                    ULA.HGFXVideo[ULA.HGFX_WriteVideoram, OffAdr + 1] |= (byte)(Value & ULA.HGFX_PlanarMask);
                                }
                            }
                        }

                        return true;

                    case 10:     //RAM / LCU
                    {
                        // RAM
                        if (Zone != 0) return true;

                        if (Adr < 0x2000)
                        {
                            // The LCU takes writes only while the write enable for its area is
                            // set; the same rule holds in mode 12.
                            if (UltiRegs[Zone].Area0_WRE)
                                LCU_Write(Adr, Value);
                        }
                        else
                        {
                            int Area1_RP = UltiRegs[Zone].Area1_RP;
                            if (Area1_RP >= ElementMaxPages || !UltiRegs[Zone].Area1_WRE) return true;
                            Adr += Area1_RP * 0x2000 - 0x2000;
                            eSRAM[Adr] = Value;
                            if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                        }

                        return true;
                    }

                    // LCU / RAM
                    case 12:
                    {
                        //RAM
                        if (Zone != 0) return true;

                        if (Adr < 0x2000)
                        {
                            int Area0_RP = UltiRegs[Zone].Area0_RP;
                            if (Area0_RP >= ElementMaxPages || !UltiRegs[Zone].Area0_WRE) return true;
                            Adr += Area0_RP * 0x2000;
                            eSRAM[Adr] = Value;
                            if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                        }
                        else if (UltiRegs[Zone].Area1_WRE)
                            LCU_Write(Adr & 0x1fff, Value);

                        return true;
                    }

                    //FRAMs
                    case 14:
                    {
                        int Area0_RP = UltiRegs[Zone].Area0_RP;
                        Adr &= 0x3fff;
                        if (Adr < 0x2000)
                        {
                            if (Area0_RP >= ElementMaxPages || !UltiRegs[Zone].Area0_WRE) return true;
                            Adr += Area0_RP * 0x2000;
                            eSRAM[Adr] = Value;
                            if (Z80.MemMonitor == 1) MemMonitorWrite(Adr, Value);
                            return true;
                        }
                        else
                            if(UltiRegs[Zone].Area1_WRE)
                                eFRAM[Adr - 0x2000] = Value;

                        return true;
                    }
                }

            // platné Read only
            if (Zone != 0) return false;

            // Overlay writes never reach area 0, whether it shows ROM or the MAPRAM bank. Area 1
            // writes go to the selected bank without any write-protect test: control 0x85 with 512
            // Ultimate pages writes CPU 0x2100 to byte 0x40A100.
            if ((eZXI_Ports[0x01] & 3) != 0  //DivSD
                    && ((Div_ControlRegister & 0x80) != 0 || Trapped))
            {
                //Area 0
                if (Adr < 0x2000)
                    return true;

                Adr -= 0x2000;
                Adr += ((Div_ControlRegister & 0x3f) + DivMMC_ram) * 0x2000;         //0x2000 * 0x0e

                eSRAM[Adr] = Value;
                return true;
            }
            
            // Zone 0 outside the overlay is left to the rest of the machine.
            return false;
        }

        /// <summary>
        /// LCU register window, little-endian: A at bytes 0 to 3, B at 4 to 7, C at 8 to 11, D at
        /// 12 to 15, the product or dividend E at 16 to 23, the quotient at 24 to 27, the remainder
        /// at 28 to 31, and a clear command at 32.
        /// </summary>
        private static byte[] LCU = new byte[0x2000];
        /// <summary>
        /// Stale flags: operand writes set them, and the next LCU read of any byte recomputes. A
        /// multiply also forces the divide, because E changes.
        /// </summary>
        private static bool LCU_sM = false;
        private static bool LCU_sQ = false;

        private static int LCU_A = 0;
        private static int LCU_B = 0;
        private static int LCU_C = 0;
        private static long LCU_E = 0;
        private static int LCU_val_Q = 0;
        private static uint LCU_val_R = 0;

        private static int LCU_Sval_M = 0;
        private static int LCU_Sval_Q = 0;
        private static int LCU_Sval_R = 0;

        /// <summary>
        /// The multiply runs first and then the divide, so a write to A, B or C yields Q and R of
        /// the new A * B + C divided by D in a single read.
        /// </summary>
        private static byte LCU_read(int ADR)
        {
            try
            {
                if (LCU_sM)
                {
                    XNA.LCU_indicatorTimer = 2;

                    LCU_sM = false;
                    // A, B and C are built as signed ints, so bytes FF FF FF FF mean -1. The
                    // product is taken as a long, so it cannot overflow 64 bits.
                    LCU_A = LCU[3];
                    LCU_A <<= 8;
                    LCU_A |= LCU[2];
                    LCU_A <<= 8;
                    LCU_A |= LCU[1];
                    LCU_A <<= 8;
                    LCU_A |= LCU[0];
                    LCU_B = LCU[7];
                    LCU_B <<= 8;
                    LCU_B |= LCU[6];
                    LCU_B <<= 8;
                    LCU_B |= LCU[5];
                    LCU_B <<= 8;
                    LCU_B |= LCU[4];

                    LCU_E = (long)LCU_A * (long)LCU_B;

                    LCU_C = LCU[11];
                    LCU_C <<= 8;
                    LCU_C |= LCU[10];
                    LCU_C <<= 8;
                    LCU_C |= LCU[9];
                    LCU_C <<= 8;
                    LCU_C |= LCU[8];

                    LCU_E += LCU_C;

                    for (int n = 16; n < 24; n++)
                    {
                        LCU[n] = (byte)(LCU_E & 0xff);
                        LCU_E >>= 8;
                    }
                }

                if (LCU_sQ)
                {
                    XNA.LCU_indicatorTimer = 2;

                    LCU_sQ = false;
                    // Eight shifts of 8 bits push out every earlier bit, so E comes only from
                    // bytes 16 to 23, either just computed or written there by the CPU.
                    for (int n = 23; n >= 16; n--)
                    {
                        LCU_E <<= 8;
                        LCU_E |= LCU[n];
                    }
                    int LCU_D = LCU[15];
                    LCU_D <<= 8;
                    LCU_D |= LCU[14];
                    LCU_D <<= 8;
                    LCU_D |= LCU[13];
                    LCU_D <<= 8;
                    LCU_D |= LCU[12];

                    // The quotient truncates toward zero, and the remainder takes the sign of E
                    // before the uint cast. Example: A = 7, B = 6, C = 5 gives E = 47; with D =
                    // 10, the quotient is 4 and the remainder 7. A zero D gives quotient -1 for a
                    // negative E, otherwise 0, and remainder 0.
                    if (LCU_D != 0)
                    {
                        LCU_val_Q = (int)(LCU_E / LCU_D);
                        LCU_val_R = (uint)(LCU_E % LCU_D);
                    }
                    else
                    {
                        LCU_val_Q = LCU_E < 0 ? -1 : 0;
                        LCU_val_R = 0;
                    }

                    for (int n = 24; n < 28; n++)
                    {
                        LCU[n] = (byte)(LCU_val_Q & 0xff);
                        LCU_val_Q >>= 8;
                    }
                    for (int n = 28; n < 32; n++)
                    {
                        LCU[n] = (byte)(LCU_val_R & 0xff);
                        LCU_val_R >>= 8;
                    }
                }
            }
#pragma warning disable 0168
            catch (Exception ex) { }
#pragma warning restore 0168

            // Any exception in the computation is swallowed, leaving the bytes written so far. The
            // requested byte is always returned.
            return LCU[ADR];
        }

        /// <summary>
        /// The byte is always stored. Writes to offsets 24 to 31 and to offsets 33 and up only
        /// store it.
        /// </summary>
        private static void LCU_Write(int ADR, byte Value)
        {
            LCU[ADR] = Value;

            if (ADR >= 33)
                return;

            if (ADR >= 0 && ADR < 12)
            {
                LCU_sM = LCU_sQ = true;
                return;
            }

            // Writing E directly marks only the divide, so the written dividend is divided without
            // being replaced by A * B + C.
            if (ADR >= 12 && ADR < 24)
            {
                LCU_sQ = true;
                return;
            }

            // A write to offset 32 zeroes A to E but marks neither computation, so the earlier
            // quotient and remainder stay readable.
            if (ADR == 32)
            {
                for (int n = 0; n < 24; n++)
                    LCU[n] = 0;
            }
        }

        /// <summary>
        /// Returns the Ultimate page behind an address, or -1 when memory mode 0x10 is 0 or the
        /// area is not an eSRAM page in that zone's mode.
        /// </summary>
        public static int GetAbsRamPage(int Adr)
        {
            if (ULA.gZXI_Ports[0x10] == 0) return -1;
            int Zone = Adr >> 14;
            Adr &= 0x3fff;
            switch (UltiRegs[Zone].h53_Memory)
            {
                case 0x02: //ZX Memory
                    if (Adr < 0x2000)   //Area 0
                        return UltiRegs[Zone].Area0_RP;
                    else   //Area 1
                        return UltiRegs[Zone].Area1_RP;

                case 0x09:       // HGFX
                case 0x0C:       // LCU
                case 0x0e:       // FRAM
                    if (Adr < 0x2000)   //Area 0
                        return UltiRegs[Zone].Area0_RP;
                    return -1;

                case 0x0a:       // RAM
                    if (Adr < 0x2000)
                        return -1;
                    return UltiRegs[Zone].Area1_RP;

                default:
                case 0x00: //ZX Memory
                case 0x03: //Allocate allowed
                case 0x04: //Allocate denied
                case 0x05: //Read only
                case 0x06: //Fixed ROM/RAM
                case 0x08: //HGFX buffer 16KB
                case 0x0b: //Watch/VectorLCU
                case 0x0d: //RTC
                    return -1;
            }
        }

        /// <summary>
        /// Returns a flat address for an address in the ROM or overlay, or in a paged area, with -1
        /// when none applies. ROMuse tells whether the result is a ROM-side address.
        /// </summary>
        public static int GetAbsAdr(int Adr, out bool ROMuse)
        {
            if (Adr < 0x4000)
            {
                if (ULA.gZXI_Ports[0x10] == 0 || UltiRegs[0].h53_Memory == 0)     //ROM / DivMMC
                {
                    ROMuse = true;
                    // This test differs from ReadMem's: a trap counts only for the lower 8 KB. The
                    // overlay is always reported at 0x10000 + Adr, the slot of piece 4.
                    if ((Element.eZXI_Ports[0x01] & 3) != 0  //DivSD
                    && ((Element.Div_ControlRegister & 0x80) != 0 || Element.Trapped && Adr < 0x2000))
                    {
                        // The DivMMC memory is reported at 0x10000, the slot of piece 4.
                        return 0x10000 + Adr;
                    }
                    // Flash pieces are laid out 16 KB apart: FlashArea 7 and Adr 0x0100 give
                    // 0x1C100.
                    return 0x4000 * Element.FlashArea + Adr;
                }
            }

            ROMuse = false;

            int Zone = Adr >> 14;
            Adr &= 0x3fff;
            // For zones 1 to 3 the descriptor is used whatever register 0x10 holds; mode 0 there,
            // or in zone 0 with the mode on, gives -1.
            if (UltiRegs[Zone].h53_Memory == 0) return -1;

            switch (UltiRegs[Zone].h53_Memory)
            {
                case 0x02: //ZX Memory
                    if (Adr < 0x2000)   //Area 0
                    {
                        if (Element.UltiRegs[Zone].Area0_RP >= Element.ElementMaxPages) return -1;
                        return Adr + Element.UltiRegs[Zone].Area0_RP * 0x2000;
                    }
                    else   //Area 1
                    {
                        if (Element.UltiRegs[Zone].Area1_RP >= Element.ElementMaxPages) return -1;
                        // The same arithmetic as ReadMem's Area 1: Area1_RP 5 and offset 0x3000
                        // give 0x3000 + 4 * 0x2000 = 0xB000.
                        return Adr + (Element.UltiRegs[Zone].Area1_RP - 1) * 0x2000;
                    }

                case 0x0a:       // RAM
                    if (Adr < 0x2000) return -1;
                    if (Element.UltiRegs[Zone].Area1_RP >= Element.ElementMaxPages) return -1;
                    return Adr + (Element.UltiRegs[Zone].Area1_RP - 1) * 0x2000;

                case 0x09:       // HGFX
                case 0x0C:       // LCU
                case 0x0e:       // FRAM
                    if (Adr < 0x2000)   //Area 0
                    {
                        if (Element.UltiRegs[Zone].Area0_RP >= Element.ElementMaxPages) return -1;
                        return Adr + Element.UltiRegs[Zone].Area0_RP * 0x2000;
                    }
                    return -1;
            }
            return -1;
        }

        /// <summary>
        /// Builds the multi-line status text: the machine type label and its banking state, the
        /// memory mode and device, the storage mode with the DivMMC state, and, while memory mode
        /// 0x10 is nonzero, one line per zone.
        /// </summary>
        public static string DebugMessage
        {
            get
            {
                string text = "Element Machine " + eZXI_Ports[0x00];

                switch (eZXI_Ports[0x00])
                {
                    case 0:
                        text += " (ZX 48)";
                        break;

                    case 1:
                        text += " (ZX 128)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        // Bit 4 of Port7FFD selects the ROM line and bit 3 the video page line;
                        // with bit 3 set, page 7 is shown instead of VR5.
                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += ", ROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";

                        break;

                    case 2:
                    case 4:
                        text += " (Reserved)";
                        break;
                    case 3:
                        text += " (ZX 128+2A)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += "\nROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";

                        break;
                    case 5:
                        text += " (Pentagon 128)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += "\nROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";
                        break;

                    case 6:
                        text += " (Pentagon 512)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += "\nROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";

                        break;

                    case 7:
                        text += " (Pentagon 1024)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += "\nROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";

                        break;

                    case 8:
                        text += " (P4096 Not supported)";

                        text += "\nRAM page: " + ULA.RAMpage;
                        if (ULA.RamPage128Blocked) text += " (blocked)";

                        if ((ULA.Port7FFD & 0x10) == 0)
                            text += "\nROM page: 0 (128k)";
                        else
                            text += "\nROM page: 1 (48k)";

                        if ((ULA.Port7FFD & 0x08) == 0)
                            text += "\nVideo page: " + ULA.VR5;
                        else
                            text += "\nVideo page: 7";
                        break;

                    case 9:
                        text += " (Didaktik Gama 80)";
                        // For machine type 9 the page shown depends only on whether RAM map slot 2
                        // holds 4.
                        if (Z80.RamMap[2] == 4)
                            text += "\nRAM page: 1";
                        else
                            text += "\nRAM page: 0";

                        break;
                }

                text += "\nMemMode: " + ULA.gZXI_Ports[0x10] + ", Device: ";
                // Every device value other than SelDevMB03 is reported as the internal device.
                if (ULA.gZxi0Device == ULA.SelDevMB03)
                    text += "0 External (MB03)";
                else
                    text += "1 Internal (Element)";

                text += "\nStorage: " + eZXI_Ports[0x01];
                switch (eZXI_Ports[0x01])
                {
                    case 0: text += " None"; break;
                    case 1: text += " DivSD"; break;
                    case 2: text += " DivSD & MB02+"; break;
                    case 3: text += " SD"; break;
                    case 0xff: text += " UMode"; break;
                }

                switch (eZXI_Ports[0x01])
                {
                    case 1:
                    case 2:
                        text += "\n";
                        if (Div_MAPRAM)
                        {
                            text += "(MAPRAM)";
                            // The DivRAM bank number appears only while the overlay is active,
                            // through bit 7 or a trap.
                            if ((Div_ControlRegister & 0x80) != 0 || Trapped)
                                text += ", DivRAM Page: " + (Div_ControlRegister & 0x3f);
                        }
                        else if ((Div_ControlRegister & 0x80) != 0 || Trapped)
                            text += "DivRAM Page: " + (Div_ControlRegister & 0x3f);

                        if ((Div_ControlRegister & 0x80) != 0)
                            text += ", Conmem";

                        if (Trapped)
                            text += ", Trapped";
                        break;
                }

                if (ULA.gZXI_Ports[0x10] != 0)
                {
                    text += "\n";

                    text += "Zone: " + UltiReg73;
                    for (int n = 0; n < 4; n++)
                    {
                        // Modes 0x06, 0x0A, 0x0C and 0x0E are labelled as valid only in zone 0; in
                        // other zones, and for any mode without a case, the line is flagged as a
                        // bad value.
                        switch (UltiRegs[n].h53_Memory)
                        {
                            case 0x00:
                                text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory";
                                break;

                            case 0x02:
                                text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: " + UltiRegs[n].Area0_RP + ", A1: " + UltiRegs[n].Area1_RP;
                                break;

                            case 0x06:
                                if (n == 0)
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: Flash, A1: Flash";
                                else
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory (! bad value !)";
                                break;

                            case 0x08:
                                text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " HGFX Chunky 16KB";
                                break;

                            case 0x09:
                                text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: " + UltiRegs[n].Area0_RP + ", A1: Chunky 8KB";
                                break;

                            case 0x0a:
                                if (n == 0)
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: LCU, A1: " + UltiRegs[n].Area1_RP;
                                else
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory (! bad value !)";
                                break;

                            case 0x0c:
                                if (n == 0)
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: " + UltiRegs[n].Area0_RP + ", A1: LCU";
                                else
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory (! bad value !)";
                                break;

                            case 0x0e:
                                if (n == 0)
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " A0: " + UltiRegs[n].Area0_RP + ", A1: FRAM";
                                else
                                    text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory (! bad value !)";
                                break;

                            default:
                                text += "\nZ" + n + " " + UltiRegs[n].h53_Memory.ToString("00") + " ZX Memory (! bad value !)";
                                break;
                        }
                    }
                }

                // The text always ends with a newline followed by a space.
                text += "\n ";
                return text;
            }
        }
    }
}
