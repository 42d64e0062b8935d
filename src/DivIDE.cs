/*
 * Emulates a DivIDE-style interface. It has an 8 KB ROM and banked 8 KB RAM pages overlaid on
 * 0x0000–0x3FFF, a control-register port, program-counter traps that switch the overlay in and
 * out, and an IDE register set backed by HDF image files in a master and a slave slot.
 * LoadSettings loads the ROM image into ULA.ROM_DivIDE and picks the RAM size, then calls Reset,
 * which copies that image and allocates the pages, so Reset needs a ROM image to exist first.
 * ReadMemory and WriteMemory return false for addresses the overlay does not claim; their choice
 * of bank depends on ControlRegister, ControlRegister2, AllRam, MAPRAM and Trapped, which
 * Port_ConReg and the PC trap methods set. The IDE methods share DeviceSelect and the selected
 * HDD_def: register writes fill sector, cylinder, head and count, a command write loads the first
 * sector into DRQbuff, and data-port reads or writes stream it byte by byte, moving to the next
 * sector every 512 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LordeNo
{
    /// <summary>
    /// All state is static, so the whole program shares one emulated interface and its two drive
    /// slots.
    /// </summary>
    public class DivIDE
    {
        /// <summary>
        /// DEV is the drive-select bit in RegW_187.
        /// </summary>
        private const int DEV = 0x10;

        /// <summary>
        /// Values for MemoryMapping; Reset allocates 4, 16 or 64 RAM pages of 8 KB for them, and
        /// the normal-mode memory paths mask the page number with 0x03, 0x0F or 0x3F to match.
        /// </summary>
        public const int KB32 = 0;
        public const int KB128 = 1;
        public const int KB512 = 2;

        /// <summary>
        /// Filled by Reset from ULA.ROM_DivIDE and read for 0x0000–0x1FFF while the overlay is
        /// mapped; ReadMemory claims no address while it is null, as after Memory_dispose.
        /// </summary>
        public static byte[] ROM; //8kB

        /// <summary>
        /// In normal mode bit 7 maps the overlay in, and the low bits, masked per MemoryMapping,
        /// pick the RAM page shown at 0x2000–0x3FFF. Example: 0x85 with KB512 maps page 5.
        /// </summary>
        public static byte ControlRegister = 0x00;
        /// <summary>
        /// Used only in AllRam mode: its low bits, masked per MemoryMapping and shifted left once,
        /// choose the pair of RAM pages that fill 0x0000–0x3FFF.
        /// </summary>
        public static byte ControlRegister2 = 0x00;
        /// <summary>
        /// While true both 8 KB halves of the overlay come from RAM and the PC trap methods no
        /// longer set Trapped, though PC_Trap_M1 can still clear it. Entered only through
        /// Port_ConReg when R_GAL2 is set.
        /// </summary>
        public static bool AllRam = false; /* Allram */
        public static bool AllRam_WrEnable = false;/* Allram */
        /// <summary>
        /// Must be true for Port_ConReg to enter AllRam mode.
        /// </summary>
        public static bool R_GAL2 = false;    /* Allram */

        // 0-32kB, 1-128kB, 2-512kB
        public static int MemoryMapping =  KB512;

        // 512kB (64 * 8k), 128kB (16 * 8k), 32kB (4 * 8k)
        public static byte[,] RAM; //8kB

        /// <summary>
        /// Becomes 1 on a sector-write command; data-port writes are stored only while it is 1, and
        /// it returns to 0 when the sector count runs out.
        /// </summary>
        private static int Funkce = 0;

        public static bool Enable = false;

        /// <summary>
        /// Maps the overlay in even with ControlRegister bit 7 clear. Set by the PC trap methods,
        /// cleared by PC_Trap_M1 for fetches at 0x1FF8–0x1FFF and by Reset.
        /// </summary>
        public static bool Trapped = false;

        /// <summary>
        /// When set during a trap, RAM page 3 replaces the ROM at 0x0000–0x1FFF and becomes
        /// read-only. It survives a warm Reset and is cleared by a cold Reset and by Port_ConReg.
        /// </summary>
        public static bool MAPRAM = false;
        private static bool lichyPristup = true;

        // sledování zpráv
        public static string DebugMessage
        {
            get
            {
                int pg = ControlRegister;
                string lab = (MAPRAM ? "\n(MAPRAM) " : "\n");

                // Reports only while the overlay is mapped, otherwise the text is empty. Example:
                // ControlRegister 0x85 with KB32 gives page 0x05 & 0x03 = 1 and the text "DivRAM
                // Page: 1, Conmem" after a newline.
                if ((ControlRegister & 0x80) == 0x80 || Trapped)
                {
                    pg &= 0x3f; //0011 1111
                    if (MemoryMapping == KB32)
                        pg &= 0x03;

                    if (MemoryMapping == KB128)
                        pg &= 0x0f; //mask lowest 4 bits

                    lab += "DivRAM Page: " + pg.ToString();

                    if ((ControlRegister & 0x80) != 0)
                        lab += ", Conmem";

                    if (Trapped)
                        lab += ", Trapped";

                    return lab;
                }

                return "";
            }
        }

        /// <summary>
        /// Uvolneni pameti, ktere vyuziva !!!! MEMORY.CS !!!! 
        /// </summary>
        public static void Memory_dispose()
        {
            // With ROM null, ReadMemory claims no address until Reset allocates both arrays again.
            ROM = null;
            RAM = null;
        }

        public static string ErrorMessage = "";

        public static void Reset(bool Cold)
        {
            // Stored disks are reattached only while Enable is true. InsertHDD is told not to save
            // prefs, so the stored paths stay as they are, and a slot that is already open keeps
            // its stream.
            if (Enable)
            {
                if (Properties.Settings.Default.DivIDE_Master != "")
                    InsertHDD(Properties.Settings.Default.DivIDE_Master, true, false);

                if (Properties.Settings.Default.DivIDE_Slave != "")
                    InsertHDD(Properties.Settings.Default.DivIDE_Slave, false, false);
            }

            ControlRegister = 0;
            ControlRegister2 = 0;
            AllRam = false;
            // A warm reset keeps MAPRAM, so the write-protected page 3 stays in effect; only a
            // cold reset clears it.
            if (Cold)
                MAPRAM = false;
            Trapped = false;

            // The source image must be at most 8192 bytes or CopyTo throws; LoadSettings enforces
            // this for a custom ROM.
            ROM = new byte[8192];
            ULA.ROM_DivIDE.CopyTo(ROM, 0);

            // New arrays are allocated on every reset, warm or cold, so RAM contents are zeroed
            // each time and the page count follows the current MemoryMapping.
            switch (MemoryMapping)
            {
                case KB32:
                    RAM = new byte[4, 8192];
                    break;
                case KB128:
                    RAM = new byte[16, 8192];
                    break;
                case KB512:
                    RAM = new byte[64, 8192];
                    break;
            }
        }

        public static void Port_ConReg(byte value)
        {
            // In AllRam mode a value with bit 7 set leaves that mode, becomes ControlRegister and
            // clears MAPRAM; any other value only updates ControlRegister2 and takes the
            // write-enable flag from bit 6.
            if (AllRam)
            {
                if ((value & 0x80) == 0x80)
                {
                    AllRam = false;
                    ControlRegister = value;
                    MAPRAM = false;
                    return;
                }

                AllRam_WrEnable = ((value & 0x40) == 0x40);
                ControlRegister2 = value;
            }
            else
            {
                // Bit 6 updates MAPRAM: with bit 7 clear it sets it, with bit 7 set it clears it.
                // Example: 0x40 sets MAPRAM, 0xC0 clears it, 0x80 leaves it alone.
                if ((value & 0x40) > 0)
                {
                    if ((value & 0x80) > 0)
                        MAPRAM = false;
                    else
                        MAPRAM = true;
                }

                // Values whose bits 7, 6 and 1 read 0, 1, 1 (0x42, 0x43, 0x46 and so on) enter
                // AllRam when R_GAL2 is set. ControlRegister keeps its old value, although MAPRAM
                // has already been set above.
                if (R_GAL2 && ((value & 0xC2) == 0x42))
                {
                    AllRam = true;
                    //move to allram mode
                    return;
                }

                ControlRegister = value;
            }

            lichyPristup = true;
        }

        public static bool NMI_Enabled { get { return !Trapped; } }

        /// <summary>
        /// Zapise do pameti pokud muze
        /// </summary>
        /// <param name="Adr"></param>
        /// <param name="value"></param>
        public static bool WriteMemory(int Adr, byte value)
        {
            // Only 0x0000–0x3FFF belongs to the overlay; false leaves the write unclaimed.
            if (Adr >= 0x4000)
                return false;

            if (AllRam)
            {
                // Page is 0 or 1 for the lower or upper 8 KB, then offset by twice the masked
                // ControlRegister2. Example with KB512, ControlRegister2 0x05, Adr 0x2100: 1 + (5
                // << 1) = page 11, offset 0x100. The masks keep the page in range: 0x1F gives at
                // most 63, 0x07 gives 15, 0x01 gives 3.
                int page = Adr / 8192;
                int dr = ControlRegister2;
                //high bits of RAM page
                switch (MemoryMapping)
                {
                    default:
                        dr &= 0x1F; // 0001 1111
                        break;
                    case KB128:
                        dr &= 0x07; // 0000 0111
                        break;
                    case KB32:
                        dr &= 0x01; // 0000 0001
                        break;
                }

                page += dr << 1;
                RAM[page, Adr & 8191] = value;
                return true;
            }
            else // normalni rezim
            {
                // With MAPRAM and a trap, writes to 0x0000–0x1FFF and upper-bank writes while page
                // 3 is selected return true without storing, which keeps page 3 unchanged.
                // Example: KB512 with ControlRegister 0x83 selects page 3.
                if (MAPRAM && Trapped)
                {
                    if (Adr < 8192)
                        return true;

                    if ((ControlRegister & (MemoryMapping == KB512 ? 0x3f : MemoryMapping == KB128 ? 0x0f : 0x03)) == 3)
                        return true;
                }

                // While mapped, the lower 8 KB is ROM, so its writes are accepted and dropped;
                // upper-bank writes go to the selected page at offset Adr - 8192.
                if ((ControlRegister & 0x80) == 0x80 || Trapped)
                {
                    if (Adr < 8192)
                        return true;

                    switch (MemoryMapping)
                    {
                        case KB512:
                            RAM[ControlRegister & 0x3f, Adr - 8192] = value;
                            break;
                        case KB128:
                            RAM[ControlRegister & 0x0f, Adr - 8192] = value;
                            break;
                        default:
                            RAM[ControlRegister & 0x03, Adr - 8192] = value;
                            break;
                    }
                    return true;
                }
            }

            // Overlay not mapped, so the write is not claimed.
            return false;
        }

        /// <summary>
        /// Precte z pameti pokud muze
        /// </summary>
        /// <param name="Adr"></param>
        public static bool ReadMemory(int Adr, out byte value)
        {
            // value is 0 whenever false is returned.
            value = 0;

            if (ROM == null || Adr >= 0x4000)
                return false;

            if (AllRam)
            {
                int page = Adr / 8192;
                int dr = ControlRegister2;

                //high bits of RAM page
                switch (MemoryMapping)
                {
                    default:
                        dr &= 0x1F; // 0001 1111
                        break;
                    case KB128:
                        dr &= 0x07; // 0000 0111
                        break;
                    case KB32:
                        dr &= 0x01; // 0000 0001
                        break;
                }

                page += dr << 1;
                value = RAM[page, Adr & 8191];
                return true;
            }
            else
            {
                // Page 3 replaces the ROM only during a trap. With just ControlRegister bit 7 set,
                // the lower bank still reads ROM even when MAPRAM is on.
                if (MAPRAM && Adr < 8192 && Trapped)
                {
                    value = RAM[3, Adr];
                    return true;
                }

                if ((ControlRegister & 0x80) != 0 || Trapped)
                {
                    if (Adr < 8192)
                    {
                        value = ROM[Adr];
                        return true;
                    }

                    // Same page masks as WriteMemory, so a byte written to a page reads back from
                    // that page.
                    switch (MemoryMapping)
                    {
                        case KB512:
                            value = RAM[ControlRegister & 0x3f, Adr - 8192];
                            break;
                        case KB128:
                            value = RAM[ControlRegister & 0x0f, Adr - 8192];
                            break;
                        default:
                            value = RAM[ControlRegister & 0x03, Adr - 8192];
                            break;
                    }
                    return true;
                }
            }

            return false;
        }

        public static void RegW_163(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            // Bytes are stored only during a sector-write command and while DRQ_pos is inside the
            // buffer. getLBA is taken from the registers before the sector advances, so the flush
            // goes to the sector the command selected, or the one reached by the advance below.
            if (Funkce == 1 && Disk[DeviceSelect].DRQ_pos >= 0 && Disk[DeviceSelect].DRQ_pos < 512)
            {
                Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++] = value;
                long fdpos = getLBA();
                if (Disk[DeviceSelect].DRQ_pos == Disk[DeviceSelect].DRQbuff.Length)
                {
                    // On the 512th byte the buffer is written at StartData plus the byte offset. A
                    // write-protected disk still consumes the data and the count, but the image is
                    // left unchanged.
                    Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + fdpos;
                    if (!Disk[DeviceSelect].WriteProtected)
                        Disk[DeviceSelect].HDF.Write(Disk[DeviceSelect].DRQbuff, 0, 512);
                    // Count holds the sectors remaining, so a count of 0 or 1 ends after this
                    // sector. Example: Count 2 writes two sectors, the second at Sector + 1.
                    Disk[DeviceSelect].Count--;
                    // When Count reaches zero the transfer ends: the DRQ position is cleared,
                    // Funkce is reset and an empty buffer is left. Later data-port reads then
                    // report status 1.
                    if (Disk[DeviceSelect].Count <= 0)
                    {
                        Disk[DeviceSelect].DRQ_pos = -1;
                        Funkce = 0;
                        Disk[DeviceSelect].Status = 0x48;
                        Disk[DeviceSelect].DRQbuff = new byte[0];
                        return;
                    }

                    Disk[DeviceSelect].DRQ_pos = 0;
                    // Sector is a byte, so 255 wraps to 0 and carries into Cylinder; a cylinder
                    // carry past 0xFFFF wraps to 0 and bumps Head, matching the LBA bit layout in
                    // getLBA.
                    Disk[DeviceSelect].Sector++;
                    if (Disk[DeviceSelect].Sector == 0) //8bit add
                    {
                        Disk[DeviceSelect].Cylinder++;
                        if (Disk[DeviceSelect].Cylinder == 0x10000)
                        {
                            Disk[DeviceSelect].Cylinder = 0;
                            Disk[DeviceSelect].Head++;
                        }
                    }
                }
            }
        }

        public static void RegW_167(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            lichyPristup = true;
        }

        public static void RegW_171(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            lichyPristup = true;
            // Sets the sectors remaining for the next transfer; the data-port methods decrement it
            // once per 512 bytes.
            Disk[DeviceSelect].Count = value;
        }

        public static void RegW_175(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            lichyPristup = true;
            Disk[DeviceSelect].Sector = value;
        }

        public static void RegW_179(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            lichyPristup = true;
            // Replaces only the low byte. Example: cylinder 0x1234 and value 0x56 give 0x1256.
            Disk[DeviceSelect].Cylinder = value | (Disk[DeviceSelect].Cylinder & 0xff00);
        }

        public static void RegW_183(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            lichyPristup = true;
            // Replaces the high byte and keeps the low one; in LBA mode the two cylinder bytes
            // hold address bits 8–23.
            Disk[DeviceSelect].Cylinder = (value << 8) | (Disk[DeviceSelect].Cylinder & 0x00ff);
        }

        public static void RegW_187(byte value)
        {
            // Bit 4 picks slot 0 or 1 even when that slot is empty; later register accesses then
            // return early and reads give 0.
            if ((value & DEV) == 0)
                DeviceSelect = 0;
            else
                DeviceSelect = 1;

            if (Disk[DeviceSelect] == null)
                return;

            // Bit 6 selects LBA addressing in getLBA. The low four bits become Head, which forms
            // LBA bits 24–27 in that mode, and the full byte is kept for RegR_187.
            Disk[DeviceSelect].LBA_enable = !((value & 0x40) == 0);
            Disk[DeviceSelect].Head = value & 0x0f;
            Disk[DeviceSelect].PortDriveHeads = value;
            lichyPristup = true;
        }

        public static void RegW_191(byte value)
        {
            if (Disk[DeviceSelect] == null)
                return;

            // Status is cleared first, so an unknown command leaves it 0 with buffer and position
            // untouched. The byte offset is taken from the registers as they stand now.
            Disk[DeviceSelect].Status = 0;
            lichyPristup = true;
            long fdpos = getLBA();

            switch (value)
            {
                // The 512-byte identity block at DeviceIdent, located by InsertHDD, is queued for
                // reading through the data port.
                case 0xEC:/* 236 IDENTIFY DEVICE */
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[0];
                    //is reads READ_INFO
                    if (Disk[DeviceSelect] != null)
                    {
                        Disk[DeviceSelect].DRQbuff = new byte[512];
                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].DeviceIdent;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }

                    Disk[DeviceSelect].Status = 0x48;
                    break;

                // Loads the first addressed sector; RegR_163 loads each following one after every
                // 512 bytes.
                case 0x20: //32 SECTOR READ
                case 0x21:
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[0];
                    //is reads READ_INFO
                    if (Disk[DeviceSelect] != null)
                    {
                        Disk[DeviceSelect].DRQbuff = new byte[512];

                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + fdpos;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }

                    Disk[DeviceSelect].Status = 0x48;
                    break;

                case 0x30: //48 SECTOR WRITE
                case 0x31:
                    // Sets Funkce so RegW_163 accepts bytes. The sector is read in first, and each
                    // byte written replaces one in the buffer before the flush.
                    Funkce = 1;
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].DRQbuff = new byte[512];
                    //is reads READ_INFO
                    if (Disk[DeviceSelect] != null)
                    {
                        Disk[DeviceSelect].DRQbuff = new byte[512];

                        Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + fdpos;
                        Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                    }

                    Disk[DeviceSelect].Status = 0x48;
                    break;
            }
        }

        public static byte RegR_163()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            if (Disk[DeviceSelect].DRQbuff.Length == 0) //if is not allocated DRQbuff, makes error
                Disk[DeviceSelect].DRQ_pos = -1;

            // With no transfer in progress the read returns 0 and sets Status to 1. This happens
            // after any completed transfer, since the write path empties the buffer and the read
            // path sets DRQ_pos to -1.
            if (Disk[DeviceSelect].DRQ_pos == -1)
            {
                Disk[DeviceSelect].Status = 1;
                return 0;
            }

            UInt32 data = Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++];
            // After the last byte of a sector Count drops. If sectors remain, the address advances
            // as in RegW_163 and the next sector is read in; otherwise the transfer ends with
            // DRQ_pos -1.
            if (Disk[DeviceSelect].DRQ_pos == Disk[DeviceSelect].DRQbuff.Length)
            {
                Disk[DeviceSelect].Count--;
                if (Disk[DeviceSelect].Count <= 0)
                {
                    Disk[DeviceSelect].DRQ_pos = -1;
                    Disk[DeviceSelect].Status = 0x48;
                }
                else
                {
                    Disk[DeviceSelect].DRQ_pos = 0;
                    Disk[DeviceSelect].Sector++;
                    if (Disk[DeviceSelect].Sector == 0) //8bit add
                    {
                        Disk[DeviceSelect].Cylinder++;
                        if (Disk[DeviceSelect].Cylinder == 0x10000)
                        {
                            Disk[DeviceSelect].Cylinder = 0;
                            Disk[DeviceSelect].Head++;
                        }
                    }

                    long fdpos = getLBA();

                    Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + fdpos;
                    Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
                }
            }

            return (byte)(data & 0xff);
        }

        private static long getLBA()
        {
            // Returns a byte offset from StartData. LBA mode builds the sector number from Head in
            // bits 24–27, Cylinder in bits 8–23 and Sector in bits 0–7. Example: Head 0, Cylinder
            // 1, Sector 2 give 258 sectors, offset 132096.
            if (Disk[DeviceSelect].LBA_enable) //Use LBA mode.
            {
                long LBA_sectors = Disk[DeviceSelect].Head << 16;
                LBA_sectors += (UInt32)Disk[DeviceSelect].Cylinder;
                LBA_sectors *= 256;
                LBA_sectors += Disk[DeviceSelect].Sector;

                return LBA_sectors * 512;
            }

            // CHS mode counts sectors from 1 using the geometry read by InsertHDD. Example:
            // SpT_Heads 16, MaxSectors 32, Cylinder 2, Head 3, Sector 5 give (2*16+3)*32+5-1 =
            // 1124 sectors, offset 575488. Sector 0 at cylinder 0, head 0 would give -1 and is
            // clamped to 0.
            long fdpos = (Disk[DeviceSelect].Cylinder * Disk[DeviceSelect].SpT_Heads + Disk[DeviceSelect].Head) * Disk[DeviceSelect].MaxSectors + Disk[DeviceSelect].Sector - 1;
            if (fdpos < 0)
                fdpos = 0;

            return fdpos * 512;
        }

        public static byte RegR_167()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            // This register always reads 0.
            lichyPristup = true;
            return 0;
        }

        public static byte RegR_171()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            // Returns MaxSectors cut to a byte, not the count written through RegW_171.
            return (byte)Disk[DeviceSelect].MaxSectors;
        }

        public static byte RegR_175()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            return Disk[DeviceSelect].Sector;
        }

        public static byte RegR_179()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            return (byte)(Disk[DeviceSelect].Cylinder & 0xff);
        }

        public static byte RegR_183()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            return (byte)((Disk[DeviceSelect].Cylinder >> 8) & 0xff);
        }

        public static byte RegR_187()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            // Returns the last byte written through RegW_187 unchanged.
            return Disk[DeviceSelect].PortDriveHeads;
        }

        public static byte RegR_191()
        {
            if (Disk[DeviceSelect] == null)
                return 0;

            lichyPristup = true;
            // The status is rebuilt on every read as 0x50, plus 8 while DRQ_pos is not -1. Values
            // stored by commands or by RegR_163, such as 1, are replaced here.
            Disk[DeviceSelect].Status = 0x50;
            if (Disk[DeviceSelect].DRQ_pos != -1)
                Disk[DeviceSelect].Status |= 8;//request sector not ready for reading

            return Disk[DeviceSelect].Status;
        }

        public static void LoadSettings()
        {
            // The bundled ROM is used unless a custom one is set, exists and passes the size
            // check. File.ReadAllBytes throws if the chosen file cannot be read.
            string path = ZXspectrumForm.AppPath + @"Content\Roms\esxide089.rom";
            if (Properties.Settings.Default.DivIDE)
            {
                ULA.HW_Enable(ULA.HW_Divide);
            }
            else
            {
                // Enable is cleared only in this branch; this method never sets it.
                Enable = false;
            }

            if (Properties.Settings.Default.DivIDE_ROM != "" && System.IO.File.Exists(Properties.Settings.Default.DivIDE_ROM))
            {
                // zkontroluju, zda je soubor spravne velikosti
                System.IO.FileInfo FI = new System.IO.FileInfo(Properties.Settings.Default.DivIDE_ROM);
                // A smaller file is accepted, and Reset copies it to the start of the 8 KB array
                // with the rest left zero. A larger one falls back to the bundled ROM, since
                // Reset's CopyTo could not fit it.
                if (FI.Length <= 8192)
                    path = Properties.Settings.Default.DivIDE_ROM;
            }

            // a ted se pokusim soubor nacist
            ULA.ROM_DivIDE = System.IO.File.ReadAllBytes(path);

            // vedle kontroluj pametove moduly
            MemoryMapping = Properties.Settings.Default.DivIDE_Memory;
            // a na zaver uvolni pamet a zavola reset
            
            Reset(true);
        }

        /// <summary>
        /// Index 0 is the master slot and 1 the slave, and null means empty. Every IDE register
        /// method acts on Disk[DeviceSelect].
        /// </summary>
        private static HDD_def[] Disk = new HDD_def[2];
        /// <summary>
        /// Either 0 or 1, set only by RegW_187.
        /// </summary>
        private static int DeviceSelect = 0;

        public static bool InsertHDD(string Path, bool Master, bool SavePrefs)
        {
            // Returns false with ErrorMessage set when the file is missing or cannot be opened for
            // reading and writing.
            ErrorMessage = "";
            if (!System.IO.File.Exists(Path))
            {
                ErrorMessage = "File not exists";
                return false;
            }

            // pokud je uz neco vlozeno, otestuji nove
            try
            {
                // A slot that is already filled keeps its open stream. Path is then only checked
                // for existence, and the header below is read from the existing file.
                if (Disk[Master ? 0 : 1] == null)
                {
                    Disk[Master ? 0 : 1] = new HDD_def();
                    Disk[Master ? 0 : 1].HDF = new System.IO.FileStream(Path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
                }
            }
            catch
            {
                Disk[Master ? 0 : 1] = null;
                ErrorMessage = "File is Locked";
                return false;
            }

            byte flags = 0;
            int dataStart = -1;
            int IdeInfo = -1;

            Disk[Master ? 0 : 1].HDF.Position = 0;
            byte[] Buf = new byte[6];

            // Header layout: bytes 0–5 hold the signature, byte 6 is checked below, byte 8 holds
            // the flags, bytes 9–10 hold the little-endian data start, and the identity block
            // begins 22 bytes in.
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 6);

            #region file header
            // predatime si 6 prvnich bytu

            if (System.Text.Encoding.ASCII.GetString(Buf) != "RS-IDE") // pokud se nejedna o HDF soubor, koncime
            {
                ErrorMessage = "Not HDF file";
                Remove_HDD(Master);
                return false;
            }

            Buf = new byte[2];
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 2);

            // Byte 7 of the header must be 0x1A. Failing this closes the stream and empties the
            // slot, with ErrorMessage empty.
            if (Buf[0] != 0x1a) // pokud se nejedna o HDF soubor, koncime
            {
                Remove_HDD(Master);
                return false;
            }

            Buf = new byte[3];
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 3);

            flags = Buf[0];
            // Little-endian, so bytes 0x16 and 0x02 give 0x0216.
            dataStart = Buf[2] << 8 | Buf[1];

            // Position is 11 after the three reads, so the identity block starts at offset 22.
            IdeInfo = (int)Disk[Master ? 0 : 1].HDF.Position + 11;
            #endregion

            Disk[Master ? 0 : 1].Flags = flags;
            Disk[Master ? 0 : 1].DeviceIdent = IdeInfo;
            Disk[Master ? 0 : 1].StartData = dataStart;

            // Reset passes false, so reattaching a stored disk does not rewrite the settings.
            if (SavePrefs)
            {
                // ulozim cestu do preferenci
                if (Master)
                    Properties.Settings.Default.DivIDE_Master = Path;
                else
                    Properties.Settings.Default.DivIDE_Slave = Path;
            }

            Buf = new byte[2];

            // Geometry comes from 16-bit little-endian words at byte offsets 2, 6 and 12 of the
            // identity block; getLBA uses SpT_Heads and MaxSectors for CHS addressing.
            Disk[Master ? 0 : 1].HDF.Position = Disk[Master ? 0 : 1].DeviceIdent + 2;
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 2);

            Disk[Master ? 0 : 1].SpC_TotalCylinders = (Buf[1] << 8) + Buf[0];

            Disk[Master ? 0 : 1].HDF.Position = Disk[Master ? 0 : 1].DeviceIdent + 6;
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 2);

            Disk[Master ? 0 : 1].SpT_Heads = (Buf[1] << 8) + Buf[0];

            Disk[Master ? 0 : 1].HDF.Position = Disk[Master ? 0 : 1].DeviceIdent + 12;
            Disk[Master ? 0 : 1].HDF.Read(Buf, 0, 2);

            Disk[Master ? 0 : 1].MaxSectors = (Buf[1] << 8) + Buf[0];

            return true;
        }

        /// <summary>
        /// metoda vytvori novy disk. information
        /// </summary>
        /// <returns></returns>
        public static byte[] CreateDiskIdentity()
        {
            // Returns the file's bytes as they are, with no size or format check; ReadAllBytes
            // throws if the file is missing.
            return System.IO.File.ReadAllBytes(ZXspectrumForm.AppPath + @"Content\hd.lnx");
        }

        /// <summary>
        /// Zakona 3D00-3FFF do ROM-ky a nastavi Trapped na TRUE
        /// PC = Program Counter
        /// </summary>
        /// <param name="PC"></param>
        public static void PC_Trap(int PC)
        {
            // pokud se PC nachazi v oblasti 3D00 (15,616) - 4000 (16,384)
            if (Enable && AllRam == false && PC >= 15616 && PC < 16384)
            {
                // Only sets the flag; PC_Trap_M1 or Reset clears it.
                Trapped = true;
            }
        }

        public static void PC_Trap_M1(int PC)
        {
            if (!Enable) return;

            // cile vetveni programu
            if (!AllRam)
            {
                // Fetches at these fixed addresses set Trapped unless AllRam is on, and return
                // before the release check below.
                if (PC == 0x00 || PC == 0x08 || PC == 0x38 || PC == 0x66 ||
                    PC == 0x4c6 || PC == 0x0562)
                {
                    Trapped = true;
                    return;
                }
            }

            // navraty z podprogramu
            if (PC >= 8184 && PC <= 8191)
            {
                // Fetching from 0x1FF8–0x1FFF releases the trap, in AllRam mode too.
                Trapped = false;
            }
        }

        /// <summary>
        /// Odpojeni vlozeneho disku
        /// </summary>
        /// <param name="Master"></param>
        public static void Remove_HDD(bool Master)
        {
            // Closes the image stream if one is present; on an empty slot it only stores null.
            // DeviceSelect is not changed, so a selected empty slot makes the register methods
            // return early.
            if (Disk[Master ? 0 : 1] != null)
            {
                Disk[Master ? 0 : 1].HDF.Close();
            }
            Disk[Master ? 0 : 1] = null;
        }

        public static void Remove_HDD_from_settings(bool Master)
        {
            // Only clears the stored path, so later Resets skip this slot; an attached disk stays
            // open until Remove_HDD.
            if (Master)
                Properties.Settings.Default.DivIDE_Master = "";
            else
                Properties.Settings.Default.DivIDE_Slave = "";
        }
    }
}
