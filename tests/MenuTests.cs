/*
 * Tests the emulator's file, tape, paging and disk operations against static machine state shared
 * by Z80, ULA, DivIDE, IDE and the form. The constructor and Dispose set and then restore that
 * state around each test, and they share a temporary directory that Dispose deletes. Each test
 * chooses a model through Boot, writes code or data straight into memory, and steps the CPU
 * itself, either in frame-sized slices through Call or one Exec(1) at a time. Because every field
 * touched is static, anything a test changes must be undone in its finally block or in Dispose.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    /// <summary>
    /// The main window's menu paths on a machine stepped by the test itself: no CPU thread runs, so
    /// the pauses need not wait for it, and the frame interrupt stays out of the way.
    /// </summary>
    public class MenuTests : System.IDisposable
    {
        /// <summary>
        /// Static, so it is captured when the class is first used, before any constructor has
        /// overwritten InterruptStart8; Dispose puts this value back.
        /// </summary>
        static readonly int UlaInterruptStart = ULA.InterruptStart8;
        /// <summary>
        /// Captured per instance before Boot's model change, so Dispose can restore the timing the
        /// test started with.
        /// </summary>
        readonly int timing = ULA.TimingMachine;
        /// <summary>
        /// Every test writes its images and snapshots here; Dispose removes the directory with
        /// everything in it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "LordeNoMenuTests");

        public MenuTests()
        {
            Directory.CreateDirectory(dir);
            Z80.CPU_is_paused = Z80.MegaTurbo = true;
            Z80.Z80debugEnable = false;
            Z80.BreakPoints = new BreakPointDef[0];
            // This field is static and outlives the test, so Dispose resets it from
            // UlaInterruptStart.
            ULA.InterruptStart8 = 1 << 30;
        }

        public void Dispose()
        {
            ULA.InterruptStart8 = UlaInterruptStart;
            ULA.TimingMachine = timing;
            Z80.VideoTacts = 0;   // the beam back at the frame's start, out of the contended paper area
            Z80.CPU_pause = Z80.CPU_is_paused = Z80.MegaTurbo = false;
            // The recursive delete also removes disk images the tests inserted, so RemoveDisk must
            // have run by now.
            Directory.Delete(dir, true);
        }

        static void Boot(int model)
        {
            // Switches the hardware model; the pause flag is cleared afterwards so Exec can run.
            ULA.ChangeHW(model, false);
            Z80.CPU_pause = false;
        }

        /// <summary>Calls the routine with a return to DI; JR $ at 0x9000 and runs until it is there.</summary>
        static void Call(int address, int a, int f, int ix, int de)
        {
            // DI at 0x9000, then JR with offset 0xFE (-2): the jump ends at 0x9003 - 2 = 0x9001,
            // so the CPU loops on itself there.
            Z80.pokeb(0x9000, 0xF3);
            Z80.pokeb(0x9001, 0x18);
            Z80.pokeb(0x9002, 0xFE);
            // The pushed 0x9000 is the routine's return address, so its final RET lands on the DI
            // and then on the JR loop.
            Z80.SP = 0xF000;
            Z80.push(0x9000);
            Z80.PC = (ushort)address;
            Z80.A = a;
            Z80.F = f;
            Z80._IX = ix;
            Z80.DE(de);
            // At most 2000 slices of 69888 T-states (one 48K frame), 139,776,000 in all; the loop
            // ends as soon as PC reaches the loop at 0x9001.
            for (int frame = 0; frame < 2000 && Z80.PC != 0x9001; frame++)
            {
                Z80.cycle = 0;
                Z80.Exec(69888);
            }
            // Fails if the routine did not return within the 2000 slices.
            Assert.Equal(0x9001, Z80.PC);
        }

        [Theory]
        [InlineData(".lsn", ULA.ModelSpectrum48)]
        [InlineData(".lsn", ULA.ModelSpectrum128)]
        [InlineData(".sna", ULA.ModelSpectrum48)]
        [InlineData(".sna", ULA.ModelSpectrum128)]
        public void SnapshotSavedThenLoadedRestoresMemoryAndRegisters(string extension, int model)
        {
            Boot(model);
            if (model == ULA.ModelSpectrum128)
            {
                // Value 3 on port 0x7FFD selects RAM page 3 at 0xC000, which the assert on
                // RamMap[3] checks after loading.
                ULA.WritePort(0xFD, 3, 0x7F);
                // Page 6 is not mapped, so this byte can only come back if the snapshot saves
                // unmapped pages.
                Z80.RAM[100, 6] = 0x66;
            }
            Z80.pokeb(0x8000, 0x11);
            Z80.pokeb(0xC000, 0x33);
            Z80.PC = 0x8123;
            Z80.SP = 0x9000;
            Z80.AF(0x1234);
            Z80.HL(0x9678);
            Z80._IX = 0x9ABC;
            Z80._IY = 0x5C3A;
            Z80.I = 0x3F;
            Z80.IM = 1;
            Z80.IFF1_ei = Z80.IFF2 = true;
            string path = Path.Combine(dir, "snapshot" + extension);
            ZXspectrumForm.SaveSnapshot(path);

            // Rebooting and resetting clears the registers, so the values checked below can only
            // come from the file.
            Boot(model);
            Z80.Reset();
            ZXspectrumForm.OpenFile(path);

            Assert.Equal(new[] { 0x8123, 0x9000, 0x1234, 0x9678, 0x9ABC, 0x5C3A, 0x3F, 1 },
                new[] { Z80.PC, Z80.SP, Z80.AF(), Z80.HL(), Z80._IX, Z80._IY, Z80.I, Z80.IM });
            Assert.True(Z80.IFF1_ei && Z80.IFF2);
            Assert.Equal(new[] { 0x11, 0x33 }, new[] { Z80.peekb(0x8000), Z80.peekb(0xC000) });
            if (model == ULA.ModelSpectrum128) Assert.Equal(new[] { 3, 0x66 }, new int[] { Z80.RamMap[3], Z80.RAM[100, 6] });
        }

        [Fact]
        public void RecordedRomSaveBecomesATapThatLoadsBack()
        {
            Boot(ULA.ModelSpectrum48);
            // Byte i is i*7 truncated, e.g. i = 40 gives 280 & 0xFF = 24.
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();
            for (int i = 0; i < data.Length; i++) Z80.pokeb(0x8000 + i, data[i]);
            // Record toggles recording: this call starts it and the one after the save stops it.
            ZXspectrumForm.Record();
            // A = 0xFF is the block flag, IX the start address and DE the length.
            Call(0x04C2, 0xFF, 0, 0x8000, data.Length);   // SA-BYTES
            Z80.cycle = 0;
            Z80.Exec(69888);                              // the silence after it closes the block
            ZXspectrumForm.Record();
            string path = Path.Combine(dir, "recorded.tap");
            ZXspectrumForm.SaveRecording(path);
            // The file must hold exactly one TAP block: the 100 bytes with flag 0xFF.
            Assert.Equal(SoftList.BytesToTapBlock(data, 0xFF), File.ReadAllBytes(path));

            ZXspectrumForm.OpenFile(path);
            ULA.TapeControl_Play();
            Call(0x0556, 0xFF, 1, 0xA000, data.Length);   // LD-BYTES, carry set: load
            Assert.Equal(data, Enumerable.Range(0xA000, data.Length).Select(a => (byte)Z80.peekb(a)).ToArray());
        }

        [Fact]
        public void RecordedEdgesWithAPairThatIsNoBitGiveNoBlock()
        {
            Boot(ULA.ModelSpectrum48);
            ZXspectrumForm.Record();
            // Pilot, sync, a 1 bit, a pair of a 1 and a 0 edge, six 0 bits and a 1 bit, each edge
            // a level change of port 0xFE bit 3 after its length in T-states; then silence.
            int[] edges = Enumerable.Repeat(2168, 20).Concat(new[] { 667, 735, 1710, 1710, 1710, 855 })
                .Concat(Enumerable.Repeat(855, 12)).Concat(new[] { 1710, 1710 }).ToArray();
            // Even entries raise bit 3 (value 8) and odd entries lower it, so each entry is one
            // half-wave of 20 + 6 + 12 + 2 = 40 edges. The 1710/855 pair fits neither bit length,
            // so decoding stops there.
            for (int i = 0; i < edges.Length; i++)
            {
                ULA.Ula_Beam_Sync(edges[i]);
                ULA.WritePort(0xFE, (byte)(i % 2 == 0 ? 8 : 0), 0);
            }
            // 3000 T-states with no edge, longer than any pulse above, close the recording.
            ULA.Ula_Beam_Sync(3000);
            ZXspectrumForm.Record();
            Assert.Empty(ULA.SaveRecord);
        }

        [Theory]
        [InlineData(ULA.ModelSpectrum128, 4)]
        [InlineData(ULA.ModelSpectrum48, 3)]
        public void OutTo7FFDPagesTheTopOnlyOn128K(int model, int page)
        {
            Boot(model);
            // Byte 0 of every page is cleared first, so the one page holding 0x55 afterwards shows
            // which page was mapped at 0xC000.
            for (int p = 0; p < ULA.RAMpagesTotal; p++) Z80.RAM[0, p] = 0;
            // LD BC,7FFD; LD A,4; OUT (C),A; LD A,55; LD (C000),A; DI; JR $
            byte[] code = { 0x01, 0xFD, 0x7F, 0x3E, 0x04, 0xED, 0x79, 0x3E, 0x55, 0x32, 0x00, 0xC0, 0xF3, 0x18, 0xFE };
            for (int i = 0; i < code.Length; i++) Z80.pokeb(0x8000 + i, code[i]);
            Z80.PC = 0x8000;
            // Six single steps cover LD BC, LD A, OUT, LD A, LD (nn),A and DI, so the store has
            // happened by the end.
            for (int i = 0; i < 6; i++)
            {
                Z80.cycle = 0;
                Z80.Exec(1);
            }
            // On the 128K model OUT 4 maps page 4; on 48K the port has no effect and 0xC000 stays
            // on page 3.
            Assert.Equal(0x55, Z80.RAM[0, page]);
            // Exactly one page may hold the byte.
            Assert.Equal(1, Enumerable.Range(0, ULA.RAMpagesTotal).Count(p => Z80.RAM[0, p] == 0x55));
        }

        [Fact]
        public void D80DriveSelectPortWakesTheDiskController()
        {
            Boot(ULA.ModelSpectrum48);
            ULA.HW_Enable(ULA.HW_D80);
            WD2797.Reset();
            try
            {
                // Writing 1 to 0x89 selects a drive; status port 0x81 then shows bit 2.
                ULA.WritePort(0x89, 1, 0);
                Assert.Equal(0x04, ULA.ReadPort(0x81, 0) & 0x04);   // track 0
                ULA.WritePort(0x89, 0, 0);
                // With no drive selected, the whole status reads 0.
                Assert.Equal(0, ULA.ReadPort(0x81, 0));
            }
            finally
            {
                // Turned off even when an assert fails, so later tests do not see the controller.
                D80.Enable = false;
            }
        }

        /// <summary>HDF 1.1: 22 header bytes, 512 identity bytes (1 cylinder, 1 head, 2 sectors), the sectors.</summary>
        static byte[] Hdf(int sectors)
        {
            // 22 + 512 + 512 per sector; Hdf(2) is 1558 bytes.
            byte[] hdf = new byte[22 + 512 + 512 * sectors];
            System.Text.Encoding.ASCII.GetBytes("RS-IDE\x1a\x11").CopyTo(hdf, 0);
            // Little-endian 0x0216 = 534 = 22 + 512: the offset where the sectors begin.
            hdf[9] = 0x16;
            hdf[10] = 0x02;
            hdf[22 + 2] = hdf[22 + 6] = 1;
            hdf[22 + 12] = 2;
            return hdf;
        }

        /// <summary>Sets the IDE task registers for an LBA transfer of count sectors, then gives the command.</summary>
        static void IdeCommand(int command, int lba, int count)
        {
            // 0xE0 sets LBA mode, and bits 24-27 of the address go in the low nibble, e.g. 1 << 24
            // gives 0xE1.
            IDE.RegW_187((byte)(0xE0 | lba >> 24));
            IDE.RegW_171((byte)count);
            IDE.RegW_175((byte)lba);
            IDE.RegW_179((byte)(lba >> 8));
            IDE.RegW_183((byte)(lba >> 16));
            // The command goes last because writing it starts the transfer with the registers
            // already set.
            IDE.RegW_191((byte)command);
        }

        [Theory]
        [InlineData(0)]   // DivIDE master, through the ULA's ports
        [InlineData(2)]   // MB03 CF card on the IDE interface
        public void InsertedHdfReadsBackThroughTheDiskPorts(int slot)
        {
            byte[] hdf = Hdf(2);
            byte[] text = System.Text.Encoding.ASCII.GetBytes("SECTOR 1");
            // Placed at offset 22 + 512 + 512 = 1046, the start of sector 1.
            text.CopyTo(hdf, 22 + 512 + 512);
            string path = Path.Combine(dir, "disk.hdf");
            File.WriteAllBytes(path, hdf);

            Boot(ULA.ModelSpectrum48);
            // Slot 0 needs DivIDE; slot 2 needs it off, so the IDE interface answers.
            DivIDE.Enable = slot < 2;
            ZXspectrumForm.InsertDisk(slot, path);
            try
            {
                byte[] read = new byte[text.Length];
                if (DivIDE.Enable)
                {
                    // LBA sector 1: device/head, count, LBA 0-23, then READ SECTOR; data from 0xA3.
                    foreach (int[] r in new[] { new[] { 0xBB, 0xE0 }, new[] { 0xAB, 0 }, new[] { 0xAF, 1 }, new[] { 0xB3, 0 }, new[] { 0xB7, 0 }, new[] { 0xBF, 0x20 } })
                        ULA.WritePort(r[0], (byte)r[1], 0);
                    for (int i = 0; i < read.Length; i++) read[i] = ULA.ReadPort(0xA3, 0);
                }
                else
                {
                    // 0x20 is READ SECTOR, at LBA 1.
                    IdeCommand(0x20, 1, 0);
                    for (int i = 0; i < read.Length; i++) read[i] = IDE.RegR_163();
                }
                Assert.Equal(text, read);
            }
            finally
            {
                ZXspectrumForm.RemoveDisk(slot);
                DivIDE.Enable = false;
            }
        }

        [Fact]
        public void IdeTransfersEndAfterTheirSectorCountAtAnLbaPast16M()
        {
            // LBA 0x1000000 needs the head bits; the image is sparse up to it.
            string path = Path.Combine(dir, "big.hdf");
            // Only the 534 header and identity bytes, with no sectors.
            File.WriteAllBytes(path, Hdf(0));
            // 534 + 16,777,216 * 512 = 8,589,935,126, the byte where LBA 0x1000000 begins.
            long offset = 22 + 512 + (1L << 24) * 512;
            // Two sectors of room past that offset.
            using (FileStream f = File.OpenWrite(path)) f.SetLength(offset + 1024);
            byte[] data = Enumerable.Range(0, 512).Select(i => (byte)(i * 7)).ToArray();
            Boot(ULA.ModelSpectrum48);
            ZXspectrumForm.InsertDisk(2, path);
            try
            {
                // 0x30 is WRITE SECTOR; the 512 bytes then go through the data register.
                IdeCommand(0x30, 1 << 24, 1);
                foreach (byte b in data) IDE.RegW_163(b);
                Assert.Equal(0, IDE.RegR_191() & 0x08);   // one sector asked for, one sent: DRQ off
                IdeCommand(0x20, 1 << 24, 1);
                Assert.Equal(data, data.Select(b => IDE.RegR_163()).ToArray());
                Assert.Equal(0, IDE.RegR_191() & 0x08);
            }
            finally
            {
                ZXspectrumForm.RemoveDisk(2);
            }
            // Reading the file directly shows the sector sits at its full 25-bit position; with 24
            // bits it would have gone to sector 0.
            byte[] written = new byte[512];
            using (FileStream f = File.OpenRead(path))
            {
                f.Position = offset;
                f.Read(written, 0, 512);
            }
            Assert.Equal(data, written);
        }

        [Theory]
        [InlineData(0, "bad.hdf")]    // DivIDE master, as its reset puts the configured image in
        [InlineData(2, "bad.hdf")]    // MB03 CF card
        [InlineData(3, "card.txt")]   // MB03 SD card, an extension it does not take
        public void ImageRefusedAtResetLeavesTheSlotToTheNextOne(int slot, string name)
        {
            string bad = Path.Combine(dir, name), good = Path.Combine(dir, "disk.hdf");
            // 1024 zero bytes have no signature, so the insert must refuse them.
            File.WriteAllBytes(bad, new byte[1024]);
            File.WriteAllBytes(good, Hdf(2));
            // Slot 0 goes to DivIDE, slot 2 to the CF card and any other slot to the SD card, all
            // with the same bad-then-good order.
            System.Func<string, bool> insert = slot == 0 ? (System.Func<string, bool>)(p => DivIDE.InsertHDD(p, true, false))
                : slot == 2 ? (p => IDE.InsertHDD(p, true)) : (System.Func<string, bool>)(p => IDE.InsertSD(p, true));
            try
            {
                Assert.False(insert(bad));
                Assert.True(insert(good));
            }
            finally
            {
                ZXspectrumForm.RemoveDisk(slot);
            }
        }

        [Fact]
        public void RemovedCfCardTakesItsMbdPartitionAlong()
        {
            // Sector 0: a partition entry starting at sector 1; sector 1: no offsets, the MBD tag in its first entry.
            byte[] hdf = Hdf(2);
            hdf[22 + 512 + 0x1BE + 2] = 1;
            hdf[22 + 512 + 0x1BE + 6] = 1;
            System.Text.Encoding.ASCII.GetBytes("MBD").CopyTo(hdf, 22 + 512 + 512 + 8);
            string path = Path.Combine(dir, "mbd.hdf"), mbd = Path.Combine(dir, "disk.mbd");
            File.WriteAllBytes(path, hdf);
            File.WriteAllBytes(mbd, new byte[512]);
            Boot(ULA.ModelSpectrum48);
            ZXspectrumForm.InsertDisk(2, path);
            // -1 means no MBD partition was found, so a value other than -1 shows one was
            // detected.
            Assert.NotEqual(-1, IDE.firstMBD);
            ZXspectrumForm.RemoveDisk(2);
            // After removal, writing to partition 3 must not throw.
            Assert.Null(Record.Exception(() => IDE.WriteMBD2HDF(mbd, 3)));
        }

        [Fact]
        public void MapramPage3StaysReadOnlyWhileTrappedWithBit6Set()
        {
            byte[] rom = ULA.ROM_DivIDE;
            Boot(ULA.ModelSpectrum48);
            // A blank 8K ROM, so no DivIDE code runs; the real ROM is restored in finally.
            ULA.ROM_DivIDE = new byte[8192];
            DivIDE.Enable = true;
            DivIDE.Reset(true);
            try
            {
                DivIDE.RAM[3, 0] = 0x11;
                ULA.WritePort(0xE3, 0x43, 0);   // MAPRAM on, bank 3 at 0x2000
                DivIDE.PC_Trap(0x3D00);         // as a fetch from 0x3D00 does
                // This write targets bank 3, which MAPRAM has put at 0x2000.
                Z80.pokeb(0x2000, 0x55);
                Assert.Equal(0x11, DivIDE.RAM[3, 0]);
            }
            finally
            {
                // The reset, disable, memory release and ROM restore leave DivIDE as the other
                // tests expect.
                DivIDE.Reset(true);
                DivIDE.Enable = false;
                DivIDE.Memory_dispose();
                ULA.ROM_DivIDE = rom;
            }
        }
    }
}
