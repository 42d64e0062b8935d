/*
 * Emulates an IDE controller with master and slave drives backed by image files, plus a two-slot
 * SD card driven byte by byte through ports 231 and 235. InsertHDD and InsertSD attach an image,
 * check its header and record where sector data starts. The RegW_ and RegR_ methods then act on
 * whichever slot the device/head register or port 231 has selected. A command write prepares a
 * buffer in that slot's record, and data-port reads or writes walk that buffer, moving to the next
 * sector until the count runs out. For the master disk, InsertHDD also searches the partition data
 * for an MBD entry, so whole MBD images can be copied into and out of the file.
 */
using System;
using System.IO;
using System.Text;

namespace LordeNo {
  /// <summary>
  /// All state is static, so there is one controller per process, with two IDE slots and two SD
  /// slots shared by every caller.
  /// </summary>
  class IDE {
    // base ports = 163
    // [163] IDE DATA (R/W)
    //   [167] IDE Features (W) / IDE Error register (R)
    //   [171] IDE Sector count (R/W)
    //   [175] IDE Sector number / LBA bits 0 - 7 (R/W)
    //   [179] IDE Cylinder Low  / LBA bits 8 - 15 (R/W)
    //   [183] IDE Cylinder High / LBA bits 16 - 23 (R/W)
    //   [187] IDE Device/Head (R/W)
    //   [191] IDE Command (W) / IDE Status (R)

    private const int DEV = 16;

    // Disk[0] is Master
    // Disk[1] is Slave
    static HDD_def[] Disk = new HDD_def[2];
    /// <summary>
    /// Index into Disk chosen by bit 4 of the device/head register; the other IDE register methods
    /// work on this slot and return early when it is empty.
    /// </summary>
    static int DeviceSelect = 0;

    /// <summary>
    /// SD card slots, selected through port 231 rather than through DeviceSelect.
    /// </summary>
    static SD_def[] SD = new SD_def[2];
    static int SD_DeviceSelect = 0;

    /// <summary>
    /// Payload sent in reply to CMD 9, after the 0x00 and 0xfe prefix bytes; it is returned exactly
    /// as stored.
    /// </summary>
    static byte[] CSD = new byte[] {
      0x40, 0x0e, 0x00, 0x32, 0x5b, 0x59, 0x00, 0x00,
      0x76, 0xb2, 0x7f, 0x80, 0x0a, 0x40, 0x40, 0x13,
      0x09, 0x93
    };

    /// <summary>
    /// Payload sent in reply to CMD 10, after the same two prefix bytes as CSD.
    /// </summary>
    static byte[] CID = new byte[] {
      0x03, 0x53, 0x44, 0x53, 0x43, 0x31, 0x36, 0x47,
      0x80, 0x89, 0x37, 0x0D, 0xBD, 0x01, 0x33, 0x7D,
      0x4E, 0x2F
    };

    /// <summary>
    /// Set to 0x01 by a Write Data command so that RegW_163 accepts data bytes; cleared when the
    /// last sector of that write is stored.
    /// </summary>
    static int Funkce = 0;
    static bool lichyPristup = true;
    /// <summary>
    /// Index of the next command byte to collect from port 235, from 0 to 5; at 5 the command is
    /// decoded and the index returns to 0.
    /// </summary>
    static int MMC_Pos = 0;
    /// <summary>
    /// Last value written to port 231; its low two bits select the SD slot, and the values 0 and 3
    /// make port 235 ignore writes and read 0xff.
    /// </summary>
    static byte MMC_Port_231 = 0;
    /// <summary>
    /// Command byte followed by the four argument bytes, collected by RegW_235_MMC.
    /// </summary>
    static byte[] SD_Command = new byte[5];




    /// <summary>
    /// Drops any half-received SD command and ends any SD transfer in progress; IDE drive state is
    /// left as it is.
    /// </summary>
    public static void Reset() {
      MMC_Pos = 0;
      if (SD[0] != null)
        SD[0].Command = SD[0].DRQ_pos = -1;
      if (SD[1] != null)
        SD[1].Command = SD[1].DRQ_pos = -1;
    }




    /// <summary>
    /// Cleared at the start of InsertSD and InsertHDD and set when they cannot open or recognise a
    /// file.
    /// </summary>
    public static string ErrorMessage = "";

    /// <summary>
    /// An .hdf file must carry the RS-IDE header, while .raw and .img files are used from offset 0;
    /// any other name removes the slot again and returns false. A slot that is already filled keeps
    /// its open stream, and only that stream's header is checked.
    /// </summary>
    public static bool InsertSD(string Path, bool Master) {
      ErrorMessage = "";
      if (!File.Exists(Path)) {
        ErrorMessage = "File not exists";
        return false;
      }

      try {
        if (SD[Master ? 0 : 1] == null) {
          SD[Master ? 0 : 1] = new SD_def();
          SD[Master ? 0 : 1].HDF = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite);
        }
      }
      catch {
        SD[Master ? 0 : 1] = null;
        ErrorMessage = "File is Locked";
        return false;
      }
      string Ext = "";
      // Names of four characters or fewer leave Ext empty, which falls through to removal.
      if (SD[Master ? 0 : 1].HDF.Name.Length > 4) Ext = SD[Master ? 0 : 1].HDF.Name.Right(4).ToLower();
      switch (Ext) {
        // Cisty HDF soubor
        case ".hdf":
          SD[Master ? 0 : 1].HDF.Position = 0;
          byte[] RS = new byte[6];
          SD[Master ? 0 : 1].HDF.Read(RS, 0, 6);
          if (Encoding.ASCII.GetString(RS) != "RS-IDE") {
            ErrorMessage = "Not HDF file";
            Remove_SD(Master);
            return false;
          }

          byte[] v3 = new byte[2];
          SD[Master ? 0 : 1].HDF.Read(v3, 0, 2);
          // The byte after the signature must be 0x1a; on a mismatch the slot is removed and
          // ErrorMessage stays empty.
          if (v3[0] != 0x1a) { Remove_SD(Master); return false; }

          long dataStart = -1;
          byte[] tmp = new byte[3];
          SD[Master ? 0 : 1].HDF.Read(tmp, 0, 3);
          // Header bytes 9 and 10 hold the data start, low byte first: 0x16 and 0x02 give 0x0216 =
          // 534. Byte 8 is read but not kept for SD.
          dataStart = (tmp[2] << 8) | (tmp[1]);
          SD[Master ? 0 : 1].StartData = dataStart;

          return true;
        // RAW IMG soubory
        case ".raw":
        case ".img":
          SD[Master ? 0 : 1].HDF.Position = 0;
          SD[Master ? 0 : 1].StartData = 0;


          return true;
      }

      Remove_SD(Master);
      return false;
    }




    /// <summary>
    /// Accepts only HDF images. After the header it reads the geometry from the identify block, and
    /// for the master it also looks for the first MBD location, setting firstMBD or leaving it at
    /// -1.
    /// </summary>
    public static bool InsertHDD(string Path, bool Master) {
      ErrorMessage = "";
      if (!File.Exists(Path)) {
        ErrorMessage = "File not exists";
        return false;
      }

      try {
        if (Disk[Master ? 0 : 1] == null) {
          Disk[Master ? 0 : 1] = new HDD_def();
          Disk[Master ? 0 : 1].HDF = new FileStream(Path, FileMode.Open, FileAccess.ReadWrite);
        }
      }
      catch {
        Disk[Master ? 0 : 1] = null;
        ErrorMessage = "File is Locked";
        return false;
      }


      byte flags = 0;
      long dataStart = -1;
      int identOffset = -1;

      // Header layout: signature at bytes 0 to 5, a version byte at 6 that must be 0x1a, flags at
      // 8 and the data start at 9 and 10.
      Disk[Master ? 0 : 1].HDF.Position = 0;
      byte[] RS = new byte[6];
      Disk[Master ? 0 : 1].HDF.Read(RS, 0, 6);
      if (Encoding.ASCII.GetString(RS) != "RS-IDE") {
        ErrorMessage = "Not HDF file";
        Remove_HDD(Master);
        return false;
      }

      byte[] v3 = new byte[2];
      Disk[Master ? 0 : 1].HDF.Read(v3, 0, 2);
      if (v3[0] != 0x1a) { Remove_HDD(Master); return false; }

      byte[] tmp = new byte[3];
      Disk[Master ? 0 : 1].HDF.Read(tmp, 0, 3);
      flags = tmp[0];
      dataStart = (tmp[2] << 8) | (tmp[1]);
      // The header read so far ends at offset 11, so the identify block is taken to start at
      // offset 22.
      identOffset = (int)Disk[Master ? 0 : 1].HDF.Position + 11;

      Disk[Master ? 0 : 1].Flags = flags;
      Disk[Master ? 0 : 1].DeviceIdent = identOffset;
      Disk[Master ? 0 : 1].StartData = dataStart;


      byte[] VH3 = new byte[2];
      // Offsets 2, 6 and 12 are words 1, 3 and 6 of the ATA identify block, each read low byte
      // first.
      Disk[Master ? 0 : 1].HDF.Position = (Disk[Master ? 0 : 1].DeviceIdent + 2);
      Disk[Master ? 0 : 1].HDF.Read(VH3, 0, 2);
      Disk[Master ? 0 : 1].SpC_TotalCylinders = (VH3[1] * 256 + VH3[0]);

      Disk[Master ? 0 : 1].HDF.Position = (Disk[Master ? 0 : 1].DeviceIdent + 6);
      Disk[Master ? 0 : 1].HDF.Read(VH3, 0, 2);
      Disk[Master ? 0 : 1].SpT_Heads = (VH3[1] * 256 + VH3[0]);

      Disk[Master ? 0 : 1].HDF.Position = (Disk[Master ? 0 : 1].DeviceIdent + 12);
      Disk[Master ? 0 : 1].HDF.Read(VH3, 0, 2);
      Disk[Master ? 0 : 1].MaxSectors = (VH3[1] * 256 + VH3[0]);



      // The MBD lookup runs only for the master, because ReadDiskSector and the MBD copy methods
      // always use Disk[0].
      if (!Master) return true;

      // Reset first, so a search that stops early leaves no value from an earlier image.
      firstMBD = -1;

      byte[] Sektor = ReadDiskSector(0);
      byte MBR_PartirionFirstHead = Sektor[446];
      // The byte at 446 may only be 0x00 or 0x80; anything else ends the search with the disk
      // still attached.
      if ((MBR_PartirionFirstHead & ~0x80) != 0) return true;

      MBR_PartirionFirstHead = Sektor[0x1BE + 2];
      if (MBR_PartirionFirstHead == 0) return true;

      // StartVBR - LBA of beginning of partition
      int StartVBR = (Sektor[0x1BE + 6] | (Sektor[0x1BE + 7] << 8));
      // Words from this sector, read low byte first, move StartVBR on to the sector holding the
      // partition list: with offset word 2, byte 0x10 of 1 and word 0x16 of 16, a StartVBR of 100
      // becomes 100 + 2 + 16 = 118.
      Sektor = ReadDiskSector(StartVBR);
      // StartRDB = StartVBR + RDBBlocksLo + 256 * RDBBlocksHi
      StartVBR += (Sektor[0x0E] | (Sektor[0x0F] << 8));
      // PartCyl
      int PCYL = Sektor[0x10];
      // HeadsPerCylinder
      int CPHEAD = (Sektor[0x16] | (Sektor[0x17] << 8));
      // LBA of beginning of parition containing RDB
      StartVBR += PCYL * CPHEAD;
      // Kept for the MBD arithmetic below: the word at 0x11 is divided by 16, and the byte at 0x0D
      // is used as a sector multiplier.
      int PartitionBlockList = (Sektor[0x11] | (Sektor[0x12] << 8));
      int NumberOfSectors = Sektor[0x0D];

      Sektor = ReadDiskSector(StartVBR);

      // Read the 8 partition blocks for the MBD tag
      int tempoffset = 0;
      // Scans eight 32-byte entries for the tag MBD at offset 8 of each; if none matches, the loop
      // leaves tempoffset at 8 * 32 = 0x100.
      for (int i = 0; i < 8; ++i) {
        if (Sektor[tempoffset + 8 + 0] == 'M' && Sektor[tempoffset + 8 + 1] == 'B' && Sektor[tempoffset + 8 + 2] == 'D') break;
        tempoffset += 32;
      }
      if (tempoffset == 0x100) return true;     // not found

      // Entry byte 26 minus 2, times NumberOfSectors, plus StartVBR and PartitionBlockList / 16,
      // gives the first MBD sector: byte 5, 4 sectors, StartVBR 118 and list word 32 give 3 * 4 +
      // 118 + 2 = 132.
      firstMBD = Sektor[tempoffset + 26] - 2;
      firstMBD *= NumberOfSectors;
      firstMBD += StartVBR;
      firstMBD += (PartitionBlockList / 16);

      // Raised only when an MBD location was found.
      ZXspectrumForm.Refreshni_ZaskrtnutiVsehoMoznyho = true;

      return true;
    }

    /// <summary>
    /// Writes a whole file into the master image as MBD number MBD, which must be 3 to 255 and
    /// needs firstMBD from InsertHDD. Each number after 3 lies 4096 sectors further on: with
    /// firstMBD 132, MBD 4 starts at sector 4228, byte StartData + 2164736.
    /// </summary>
    public static void WriteMBD2HDF(string Path, int MBD) {
      if (MBD < 3 || MBD > 255) return;
      if (firstMBD == -1) return;

      byte[] B = File.ReadAllBytes(Path);
      long MBD_pos = firstMBD + (MBD - 3) * 4096;
      Disk[0].HDF.Position = Disk[0].StartData + MBD_pos * 0x200;
      Disk[0].HDF.Write(B, 0, B.Length);
    }
    /// <summary>
    /// Copies one MBD out of the master image to a file, using the same sector arithmetic as
    /// WriteMBD2HDF. The length comes from the six bytes at offset 4 of that MBD: bytes 0, 2 and 4
    /// of them are multiplied together with 1024, so 10, 2 and 4 give 81920 bytes.
    /// </summary>
    public static void ReadMBD4HDF(string Path, int MBD) {
      if (MBD < 3 || MBD > 255) return;
      if (firstMBD == -1) return;

      long MBD_pos = firstMBD + (MBD - 3) * 4096;
      MBD_pos *= 0x200;
      Disk[0].HDF.Position = Disk[0].StartData + MBD_pos + 4;
      byte[] size = new byte[6];
      Disk[0].HDF.Read(size, 0, 6);
      int MBD_len = size[0] * size[2] * size[4] * 1024;
      byte[] B = new byte[MBD_len];
      Disk[0].HDF.Position = Disk[0].StartData + MBD_pos;
      Disk[0].HDF.Read(B, 0, B.Length);
      File.WriteAllBytes(Path, B);
    }

    /// <summary>
    /// Reads one 512-byte sector from the master image, relative to StartData; a short read at the
    /// end of the file leaves the rest of the returned array zero.
    /// </summary>
    static byte[] ReadDiskSector(long LBA) {
      Disk[0].HDF.Position = Disk[0].StartData + LBA * 0x200;
      byte[] Sector = new byte[0x200];
      Disk[0].HDF.Read(Sector, 0, 0x200);
      return Sector;
    }
    public static long firstMBD = -1;

    /// <summary>
    /// Returns the bytes of a fixed file under ZXspectrumForm.AppPath, reading it again on each
    /// call.
    /// </summary>
    public static byte[] CreateDiskIdentity() {
      return File.ReadAllBytes(ZXspectrumForm.AppPath + "Content\\hd.norvino");
    }

    /// <summary>
    /// Closes and empties a slot. Removing the master also clears firstMBD, since MBD offsets refer
    /// only to the master image.
    /// </summary>
    public static void Remove_HDD(bool Master) {
      if (Disk[Master ? 0 : 1] != null)
        Disk[Master ? 0 : 1].HDF.Close();

      Disk[Master ? 0 : 1] = null;
      if (Master) firstMBD = -1;
    }
    public static void Remove_SD(bool Master) {
      if (SD[Master ? 0 : 1] != null)
        SD[Master ? 0 : 1].HDF.Close();

      SD[Master ? 0 : 1] = null;
    }

    /// <summary>
    /// Data port write. It takes bytes only during a Write Data command. Every 512 bytes a sector
    /// is written at the current address, and the address advances until Count reaches zero.
    /// </summary>
    public static void RegW_163(byte value) {
      if (Disk[DeviceSelect] == null) return;
      XNA.indicatorTimer_IDEr = 2;

      // Bytes are taken only while Funkce is 0x01 and the buffer has room; a DRQ_pos of -1 means
      // no write is waiting.
      if ((Funkce == 0x01) && (Disk[DeviceSelect].DRQ_pos >= 0) && (Disk[DeviceSelect].DRQ_pos < 512)) {
        Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++] = value;

        if (Disk[DeviceSelect].DRQ_pos == 512) {
          // The sector address comes from the registers as they stand now, so the advance below
          // decides where the next 512 bytes go.
          long offset = getLBA();
          ZXspectrumForm.EmuDebugWriteLn((offset / 512).ToString(), 5);
          Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + offset;
          // With WriteProtected set, the data is dropped, but Count and the address still advance
          // as if it had been written.
          if (!Disk[DeviceSelect].WriteProtected) {
            Disk[DeviceSelect].HDF.Write(Disk[DeviceSelect].DRQbuff, 0, 512);
            XNA.indicatorTimer_IDEw = 2;
          }

          Disk[DeviceSelect].Count--;
          // Count starts at 1 to 256 from RegW_171, so a count of 3 takes three 512-byte rounds
          // before the command ends and the status returns to 0x48.
          if (Disk[DeviceSelect].Count <= 0) {
            Disk[DeviceSelect].DRQ_pos = -1;
            Funkce = 0;
            Disk[DeviceSelect].Status = 0x48;
            Disk[DeviceSelect].DRQbuff = new byte[] { };
          }
          else {
            Disk[DeviceSelect].DRQ_pos = 0;
            // Sector is a byte, so 255 + 1 wraps to 0 and carries into Cylinder; Cylinder passing
            // 0xFFFF carries into Head.
            Disk[DeviceSelect].Sector++;

            if (Disk[DeviceSelect].Sector == 0) {
              Disk[DeviceSelect].Cylinder++;
              if (Disk[DeviceSelect].Cylinder == 0x00010000) {
                Disk[DeviceSelect].Cylinder = 0;
                Disk[DeviceSelect].Head++;
              }
            }
          }
        }
      }
    }

    //  IDE Features (W)
    public static void RegW_167(byte value) {
      if (Disk[DeviceSelect] == null) return;
      lichyPristup = true;
    }

    //  IDE Sector count (R/W)
    public static void RegW_171(byte value) {
      if (Disk[DeviceSelect] == null) return;
      lichyPristup = true;
      // As in ATA, a count of 0 means 256 sectors, so Count always holds 1 to 256.
      if (value == 0x00)
        Disk[DeviceSelect].Count = 256;
      else
        Disk[DeviceSelect].Count = value;
    }

    //  IDE Sector number / LBA bits 0 - 7 (R/W)
    public static void RegW_175(byte value) {
      if (Disk[DeviceSelect] == null) return;
      lichyPristup = true;
      Disk[DeviceSelect].Sector = value;
    }

    //  IDE Cylinder Low  / LBA bits 8 - 15 (R/W)
    public static void RegW_179(byte value) {
      if (Disk[DeviceSelect] == null) return;
      lichyPristup = true;
      // Only the low byte is replaced, so the two cylinder registers can be written in either
      // order.
      Disk[DeviceSelect].Cylinder = value | ((Disk[DeviceSelect].Cylinder) & 0xff00);
    }

    //  IDE Cylinder High / LBA bits 16 - 23 (R/W)
    public static void RegW_183(byte value) {
      if (Disk[DeviceSelect] == null) return;
      lichyPristup = true;
      Disk[DeviceSelect].Cylinder = value << 8 | ((Disk[DeviceSelect].Cylinder) & 0x00ff);
    }

    //  IDE Device/Head (R/W)
    public static void RegW_187(byte value) {
      // Bit 4 (DEV) picks master or slave before the empty check, so selecting an empty slot makes
      // later register accesses return early until a filled slot is chosen again.
      if ((value & DEV) == 0x00)
        DeviceSelect = 0;
      else
        DeviceSelect = 1;
      if (Disk[DeviceSelect] == null) return;

      // Bit 6 chooses LBA addressing in getLBA; the low four bits become Head, which is LBA bits
      // 24 to 27 or the CHS head.
      Disk[DeviceSelect].LBA_enable = !((value & 0x40) == 0x00);
      Disk[DeviceSelect].Head = value & 0x0f;
      // The raw byte is kept so that RegR_187 returns exactly what was written.
      Disk[DeviceSelect].PortDriveHeads = value;
      lichyPristup = true;
    }

    //  IDE Command (W)
    public static void RegW_191(byte value) {
      if (Disk[DeviceSelect] == null) return;
      // Status is cleared first, so a command not handled below leaves it at 0.
      Disk[DeviceSelect].Status = 0x00;
      lichyPristup = true;
      // Worked out before the switch from the current registers; Identify does not use it.
      long offset = getLBA();

      switch (value) {
        // Identify Drive
        case 0xec:

          // Identify reads 512 bytes from the DeviceIdent offset, which is a raw file position not
          // added to StartData.
          Disk[DeviceSelect].DRQ_pos = 0;
          Disk[DeviceSelect].DRQbuff = new byte[] { };
          if (Disk[DeviceSelect] != null) {
            Disk[DeviceSelect].DRQbuff = new byte[512];
            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].DeviceIdent;
            Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
          }

          Disk[DeviceSelect].Status = 0x48;

          break;

        // Read Data
        case 0x20:
        case 0x21:
          // The first sector is loaded now; RegR_163 reads the following ones as it runs off the
          // end of the buffer.
          Disk[DeviceSelect].DRQ_pos = 0;
          Disk[DeviceSelect].DRQbuff = new byte[] { };
          if (Disk[DeviceSelect] != null) {
            Disk[DeviceSelect].DRQbuff = new byte[512];
            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + offset;
            Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
          }

          Disk[DeviceSelect].Status = 0x48;

          break;

        // Write data
        case 0x30:
        case 0x31:
          // From here RegW_163 collects bytes into the new 512-byte buffer and sets the file
          // position itself for each sector.
          Funkce = 0x01;

          Disk[DeviceSelect].DRQ_pos = 0;
          Disk[DeviceSelect].DRQbuff = new byte[] { };
          if (Disk[DeviceSelect] != null) {
            Disk[DeviceSelect].DRQ_pos = 0;
            Disk[DeviceSelect].DRQbuff = new byte[512];
            Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + offset;
          }

          Disk[DeviceSelect].Status = 0x48;

          break;
      }
    }

    //  IDE DATA (R/W)
    public static byte RegR_163() {
      if (Disk[DeviceSelect] == null) return 0x00;

      XNA.indicatorTimer_IDEr = 2;

      // An emptied buffer, as a finished write leaves it, also counts as no transfer.
      if (Disk[DeviceSelect].DRQbuff.Length == 0) Disk[DeviceSelect].DRQ_pos = -1;
      // With no transfer pending, the read returns 0 and Status becomes 0x01.
      if (Disk[DeviceSelect].DRQ_pos == -1) {
        Disk[DeviceSelect].Status = 0x01;
        return 0x00;
      }

      byte value = Disk[DeviceSelect].DRQbuff[Disk[DeviceSelect].DRQ_pos++];

      // At the end of each sector the next one is loaded into the same buffer, until Count reaches
      // zero. Identify also goes this way.
      if (Disk[DeviceSelect].DRQ_pos == Disk[DeviceSelect].DRQbuff.Length) {

        Disk[DeviceSelect].Count--;
        if (Disk[DeviceSelect].Count <= 0) {
          Disk[DeviceSelect].DRQ_pos = -1;
          Disk[DeviceSelect].Status = 0x48;
        }
        else {
          Disk[DeviceSelect].DRQ_pos = 0;
          Disk[DeviceSelect].Sector++;

          if (Disk[DeviceSelect].Sector == 0) {
            Disk[DeviceSelect].Cylinder++;
            if (Disk[DeviceSelect].Cylinder == 0x00010000) {
              Disk[DeviceSelect].Cylinder = 0;
              Disk[DeviceSelect].Head++;
            }
          }


          // The next sector overwrites the buffer in place, so DRQbuff keeps its 512-byte length.
          long offset = getLBA();
          Disk[DeviceSelect].HDF.Position = Disk[DeviceSelect].StartData + offset;
          Disk[DeviceSelect].HDF.Read(Disk[DeviceSelect].DRQbuff, 0, 512);
        }
      }

      return value;
    }

    //  IDE Features (W) / IDE Error register (R)
    public static byte RegR_167() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      return 0x00;
    }

    //  IDE Sector count (R/W)
    public static byte RegR_171() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      // Returns the low byte of MaxSectors; Count cannot be read back through this port.
      return (byte) Disk[DeviceSelect].MaxSectors;
    }

    //  IDE Sector number (R/W)
    public static byte RegR_175() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;      
      return Disk[DeviceSelect].Sector;
    }

    //  IDE Cylinder Low (R/W)
    public static byte RegR_179() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      return (byte)(Disk[DeviceSelect].Cylinder & 0xff);
    }

    //  IDE Cylinder High (R/W)
    public static byte RegR_183() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      return (byte)((Disk[DeviceSelect].Cylinder >> 8) & 0xff);
    }

    //  IDE Device/Head (R/W)
    public static byte RegR_187() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      return Disk[DeviceSelect].PortDriveHeads;
    }

    //  IDE Status (R)
    public static byte RegR_191() {
      if (Disk[DeviceSelect] == null) return 0x00;
      lichyPristup = true;
      // Status is rebuilt on every read: 0x50, plus 0x08 (DRQ in ATA) while a buffer is being
      // transferred, giving 0x58.
      Disk[DeviceSelect].Status = 0x50;
      if (Disk[DeviceSelect].DRQ_pos != -1) Disk[DeviceSelect].Status |= 0x08;
      return Disk[DeviceSelect].Status;
    }
    // -----------------------------------------------------------------
    // MMC
    // -----------------------------------------------------------------

    //  [231] Reset card & set memory banks (W)
    //  [231] Card ready status (R)
    public static byte RegR_231() {
      return MMC_Port_231;
    }
    /// <summary>
    /// Low bits 01 select SD[1] and 10 select SD[0], and both restart command collection. With 00
    /// and 11 the current slot is kept, but port 235 ignores the bus.
    /// </summary>
    public static void RegW_231_MMC(byte Value) {
      MMC_Port_231 = Value;
      switch (Value & 3) {
        default:
          break;

        case 1:
          MMC_Pos = 0;
          SD_DeviceSelect = 1;
          break;

        case 2:
          MMC_Pos = 0;
          SD_DeviceSelect = 0;
          break;
      }
    }

    //  [235] Send & receive bytes (W)
    //  [235] Receive bytes (R)
    public static void RegW_235_MMC(byte Value) {
      // Port 235 is live only with a card in the selected slot and the low bits of port 231 at 1
      // or 2.
      if (SD[SD_DeviceSelect] == null) return;
      if ((MMC_Port_231 & 3) == 0x03) return;
      if ((MMC_Port_231 & 3) == 0x00) return;
      XNA.indicatorTimer_SDr = 2;

      int cmd, pos;
      long block;

      // During CMD 24 each byte feeds the write instead of the command collector: the first byte
      // is dropped, the next 512 fill DRQbuff[0..511], one more is dropped, and the byte after
      // that writes the block at the position CMD 24 set.
      if (SD[SD_DeviceSelect].Command == 0x18) {
        if (SD[SD_DeviceSelect].DRQ_pos < 513) {
          if (SD[SD_DeviceSelect].DRQ_pos >= 1) SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos - 1] = Value;
          SD[SD_DeviceSelect].DRQ_pos++;
        }
        else if (SD[SD_DeviceSelect].DRQ_pos == 513) {
          SD[SD_DeviceSelect].DRQ_pos++;
        }
        else {
          SD[SD_DeviceSelect].DRQ_pos = -1;
          SD[SD_DeviceSelect].Command = -1;
          // A write-protected card drops the data and leaves DRQ_pos at -1, so no reply bytes
          // follow; otherwise 0x05 and 0xfe are queued for RegR_235_MMC.
          if (!SD[SD_DeviceSelect].WriteProtected) {
            SD[SD_DeviceSelect].HDF.Write(SD[SD_DeviceSelect].DRQbuff, 0, 512);
            XNA.indicatorTimer_SDw = 2;
            SD[SD_DeviceSelect].DRQ_pos = 0;
            SD[SD_DeviceSelect].DRQbuff = new byte[2];
            SD[SD_DeviceSelect].DRQbuff[0] = 0x05;
            SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
          }
        }
      } else
      switch (MMC_Pos) {
        case 0x00:
          // While idle, 0xff filler bytes are skipped so they do not start a command.
          if (Value == 0xff) break;
          SD_Command[MMC_Pos] = Value;
          MMC_Pos++;
          break;

        case 0x01:
        case 0x02:
        case 0x03:
        case 0x04:
          SD_Command[MMC_Pos] = Value;
          MMC_Pos++;
          break;

        // The sixth byte is consumed but not stored.
        case 0x05:
          MMC_Pos = 0;
          // The command index is the low six bits of the first byte, so 0x51 becomes 0x11, CMD 17.
          // Each handled command leaves its reply in DRQbuff with DRQ_pos at 0 for RegR_235_MMC to
          // stream out.
          switch (cmd = SD_Command[0] & 0x3f) {

            // CMD 0
            case 0x00:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[1];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x01;
              SD[SD_DeviceSelect].Command = 0x00;
              break;

            // CMD 8
            case 0x08:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[5];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x01;
              SD[SD_DeviceSelect].DRQbuff[1] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[2] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[3] = 0x01;
              SD[SD_DeviceSelect].DRQbuff[4] = 0xaa;
              SD[SD_DeviceSelect].Command = 0x00;
              break;

            // CMD 9
            case 0x09:
              // The reply is 20 bytes: 0x00, the 0xfe token, then the 18 CSD bytes.
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[20];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
              pos = 2;
              foreach (byte csdByte in CSD)
                SD[SD_DeviceSelect].DRQbuff[pos++] = csdByte;
              SD[SD_DeviceSelect].Command = 0x09;
              break;

            // CMD 12
            case 0x0c:
              // Clearing Command stops the CMD 18 reload in RegR_235_MMC; if that reload has run,
              // the file seeks back to the start of the block it last loaded.
              SD[SD_DeviceSelect].Command = -1;
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[1];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x01;
              if (SD[SD_DeviceSelect].LastReadedBlockAdress >= 0)
                SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].LastReadedBlockAdress;
              break;

            // CMD 10
            case 0x0a:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[20];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
              pos = 2;
              foreach (byte cidByte in CID)
                SD[SD_DeviceSelect].DRQbuff[pos++] = cidByte;
              SD[SD_DeviceSelect].Command = 0x0a;
              break;

            // CMD 58
            case 0x3a:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[6];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
              SD[SD_DeviceSelect].DRQbuff[2] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[3] = 0x80;
              SD[SD_DeviceSelect].DRQbuff[4] = 0xff;
              SD[SD_DeviceSelect].DRQbuff[5] = 0x00;
              SD[SD_DeviceSelect].Command = 0x3a;
              break;

            // CMD 17
            case 0x11:
              // The card address is a block number, so the file offset is StartData + block * 512.
              if (SD[SD_DeviceSelect].StartData < 0) break;
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[0x202];
              // Argument bytes 00 00 01 02 give block 258, read at StartData + 258 * 512 =
              // StartData + 132096; the reply is 0x00, 0xfe and then the 512 data bytes.
              block = SD_Command[1];
              block <<= 8; block |= SD_Command[2];
              block <<= 8; block |= SD_Command[3];
              block <<= 8; block |= SD_Command[4];
              ZXspectrumForm.EmuDebugWriteLn(Z80.PC + " MMC" + (SD_DeviceSelect) + " " + ((MMC_Port_231 & 1) == 0x00?0:1) + " Command 17 Read Single Block " + block, 0);
              SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (block * 0x200);
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
              SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
              SD[SD_DeviceSelect].Command = 0x11;
              break;

            // CMD 18
            case 0x12:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              // The two extra bytes at the end stay zero and are sent after the data; once all 516
              // have been read, RegR_235_MMC loads the next block itself.
              SD[SD_DeviceSelect].DRQbuff = new byte[0x204];
              block = SD_Command[1];
              block <<= 8; block |= SD_Command[2];
              block <<= 8; block |= SD_Command[3];
              block <<= 8; block |= SD_Command[4];
              ZXspectrumForm.EmuDebugWriteLn(Z80.PC + " MMC " + ((MMC_Port_231&1)==0x00?0:1) + " Command 18 Read Multiple Block " + block, 0);
              SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (block * 0x200);
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              SD[SD_DeviceSelect].DRQbuff[1] = 0xfe;
              SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 2, 512);
              SD[SD_DeviceSelect].Command = 0x12;
              break;

            // CMD 24
            case 0x18:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              // Only the position is set here; the data bytes arrive through the Command 0x18
              // branch at the top of this method.
              SD[SD_DeviceSelect].DRQbuff = new byte[0x200];
              block = SD_Command[1];
              block <<= 8; block |= SD_Command[2];
              block <<= 8; block |= SD_Command[3];
              block <<= 8; block |= SD_Command[4];
              ZXspectrumForm.EmuDebugWriteLn(Z80.PC + " MMC " + ((MMC_Port_231 & 1) == 0x00?0:1) + " Command 24 Write Single Block " + block, 0);
              SD[SD_DeviceSelect].HDF.Position = SD[SD_DeviceSelect].StartData + (block * 0x200);
              SD[SD_DeviceSelect].Command = 0x18;
              break;

            // CMD 41
            case 0x29:
              // CMD 41 answers 0x00 and CMD 55 answers 0x01; neither changes Command.
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[1];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x00;
              break;

            // CMD 55
            case 0x37:
              SD[SD_DeviceSelect].DRQ_pos = 0;
              SD[SD_DeviceSelect].DRQbuff = new byte[1];
              SD[SD_DeviceSelect].DRQbuff[0] = 0x01;
              break;

            default:
              // Unknown commands are only logged; the previous reply buffer and DRQ_pos stay as
              // they were.
              ZXspectrumForm.EmuDebugWriteLn(Z80.PC + " MMC unknown Command " + cmd, 0);
              break;
          }
          break;
      }
    }
    public static byte RegR_235_MMC() {
      if (SD[SD_DeviceSelect] == null) return 0xff;
      if ((MMC_Port_231 & 3) == 0x03) return 0xff;
      if ((MMC_Port_231 & 3) == 0x00) return 0xff;
      XNA.indicatorTimer_SDr = 2;

      // While a CMD 24 block is being received, every read returns 0x00.
      if (SD[SD_DeviceSelect].Command == 0x18) return 0x00;

      if (SD[SD_DeviceSelect].DRQ_pos != -1) {
        // Past the end of the reply, CMD 18 loads the next 512 bytes and returns the 0xfe token at
        // once; the new buffer then streams those bytes and two zero bytes. Every other command
        // ends here.
        if (SD[SD_DeviceSelect].DRQ_pos >= SD[SD_DeviceSelect].DRQbuff.Length) {
          if (SD[SD_DeviceSelect].Command == 0x12) {
            SD[SD_DeviceSelect].DRQbuff = new byte[514];
            SD[SD_DeviceSelect].DRQ_pos = 0;
            // Recorded before the read, so CMD 12 can seek back to the start of this block.
            SD[SD_DeviceSelect].LastReadedBlockAdress = SD[SD_DeviceSelect].HDF.Position;
            SD[SD_DeviceSelect].HDF.Read(SD[SD_DeviceSelect].DRQbuff, 0, 512);
            return 0xfe;
          }
          else {
            SD[SD_DeviceSelect].DRQ_pos = -1;
            SD[SD_DeviceSelect].Command = -1;
            return 0xff;
          }
        }
        else {
          byte v = SD[SD_DeviceSelect].DRQbuff[SD[SD_DeviceSelect].DRQ_pos++];
          return v;
        }
      }
      else {
        // Reading with nothing pending also clears Command.
        SD[SD_DeviceSelect].Command = -1;
        return 0xff;
      }
    }

    // -----------------------------------------------------------------
    // Odteď samá pomocná funkce
    // -----------------------------------------------------------------
    private static long getLBA() {
      long LBA;
      // LBA mode builds Head, Cylinder and Sector into one number: Head 0, Cylinder 1 and Sector 5
      // give 1 * 256 + 5 = 261, byte offset 133632. Both modes return a byte offset, not a sector
      // number.
      if (Disk[DeviceSelect].LBA_enable) {
        LBA = Disk[DeviceSelect].Head << 16;
        LBA |= (uint)Disk[DeviceSelect].Cylinder;
        LBA *= 256;
        LBA += Disk[DeviceSelect].Sector;
        return LBA * 512;
      }

      // CHS mode uses SpT_Heads as the head count and MaxSectors as sectors per track, with
      // sectors counted from 1: C 0, H 1, S 1 with 63 sectors gives 63 * 512 = 32256.
      LBA = ((Disk[DeviceSelect].Cylinder * Disk[DeviceSelect].SpT_Heads) + Disk[DeviceSelect].Head)
        * Disk[DeviceSelect].MaxSectors
        + Disk[DeviceSelect].Sector
        - 1;
      // Sector 0 would give -1, which is clamped to the first sector.
      if (LBA < 0) LBA = 0;
      return LBA * 512;
    }
  }

  /// <summary>
  /// Register and transfer state for one IDE slot.
  /// </summary>
  class HDD_def {
    public FileStream HDF;
    public byte Flags;
    /// <summary>
    /// Sixteen bits built from the two cylinder registers; with LBA_enable set it carries LBA bits
    /// 8 to 23.
    /// </summary>
    public int Cylinder;
    public int Head;
    /// <summary>
    /// A byte, so advancing past 255 wraps to 0 and carries into Cylinder.
    /// </summary>
    public byte Sector;
    public byte Status;
    public int SpC_TotalCylinders;
    public int SpT_Heads;
    public int MaxSectors;
    public byte PortDriveHeads;
    /// <summary>
    /// Sectors still to transfer, from 1 to 256 as set by RegW_171.
    /// </summary>
    public int Count;
    public bool WriteProtected;

    /// <summary>
    /// File offset of the 512-byte identify block, 22 for images loaded by InsertHDD.
    /// </summary>
    public int DeviceIdent = -1;
    /// <summary>
    /// File offset of sector 0; every data access adds the computed byte offset to it.
    /// </summary>
    public long StartData = -1;
    public byte[] DRQbuff = new byte[] { };
    /// <summary>
    /// Next index in DRQbuff, or -1 when no transfer is pending.
    /// </summary>
    public int DRQ_pos = -1;
    public bool LBA_enable = true;
  }
  /// <summary>
  /// State of one SD slot; the MMC methods change it after InsertSD has filled it.
  /// </summary>
  class SD_def {
    public FileStream HDF;
    public byte Status;
    public int Count;
    public bool WriteProtected;

    public byte[] DRQbuff = new byte[] { };
    public int DRQ_pos = -1;

    /// <summary>
    /// Command in progress: 0x18 while a write block is being received, 0x12 while blocks stream,
    /// and -1 when idle.
    /// </summary>
    public int Command = -1;
    public long StartData = -1;
    /// <summary>
    /// Start of the block last loaded by the CMD 18 reload, which CMD 12 seeks back to.
    /// </summary>
    public long LastReadedBlockAdress = -1;
  }
}
