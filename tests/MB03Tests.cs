using System.IO;
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    /// <summary>
    /// The MB03 board switched on as Hardware > MB03 does it, on a machine stepped by the test
    /// itself (no CPU thread runs, and the frame interrupt stays out of the way).
    /// </summary>
    public class MB03Tests : System.IDisposable
    {
        static readonly int UlaInterruptStart = ULA.InterruptStart8;
        readonly int timing = ULA.TimingMachine;

        public MB03Tests()
        {
            Z80.CPU_is_paused = Z80.MegaTurbo = true;
            Z80.Z80debugEnable = false;
            Z80.BreakPoints = new BreakPointDef[0];
            ULA.InterruptStart8 = 1 << 30;
            ULA.ChangeHW(ULA.ModelSpectrum48, false);
            Z80.CPU_pause = false;
            Properties.Settings.Default.MB03 = true;
            MB03.LoadSettings();
            Assert.True(MB03.Enable);
        }

        public void Dispose()
        {
            MB03.Enable = Properties.Settings.Default.MB03 = sDMA.Enable = ULA.HGFX_On = false;
            ULA.FastDMA_PortAdr = 0x10000;
            ULA.GraphicsMode = ULA.HGFX_enable_Version = 0;
            ULA.InterruptStart8 = UlaInterruptStart;
            ULA.TimingMachine = timing;
            Z80.VideoTacts = 0;
            Z80.CPU_pause = Z80.CPU_is_paused = Z80.MegaTurbo = false;
        }

        [Fact]
        public void MemoryDumpIsSavedUnderItsName()
        {
            ZXspectrumForm.AppDataPath = Path.Combine(Path.GetTempPath(), "lordeno-dump-" + System.Guid.NewGuid().ToString("N")) + "\\";
            byte[] memory = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            new BackgroundMemDumpSave(memory, "before.dump").Start();
            Assert.Equal(memory, SevenZip.Compression.LZMA.SevenZipHelper.Decompress(File.ReadAllBytes(ZXspectrumForm.AppDataPath + "MB03\\before.dump")));
        }

        /// <summary>Z80 code that writes a gPort through ports 0x7C3B (select) and 0x7D3B (value).</summary>
        static byte[] GPort(int port, int value)
        {
            return new byte[] { 0x01, 0x3B, 0x7C, 0x3E, (byte)port, 0xED, 0x79, 0x06, 0x7D, 0x3E, (byte)value, 0xED, 0x79 };
        }

        /// <summary>Runs the code at 0x8000 after a DI, up to the JR $ put after it.</summary>
        static void Run(params byte[][] parts)
        {
            byte[] code = new byte[] { 0xF3 }.Concat(parts.SelectMany(p => p)).Concat(new byte[] { 0x18, 0xFE }).ToArray();
            for (int i = 0; i < code.Length; i++) Z80.pokeb(0x8000 + i, code[i]);
            Z80.PC = 0x8000;
            int end = 0x8000 + code.Length - 2;
            for (int frame = 0; frame < 50 && Z80.PC != end; frame++)
            {
                Z80.cycle = 0;
                Z80.Exec(69888);
            }
            Assert.Equal(end, Z80.PC);
        }

        /// <summary>Writes fast DMA registers (register, value pairs) at the window 0xC000, as the CPU does.</summary>
        static void Fdma(params int[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2) Z80.pokeb(0xC000 + pairs[i], pairs[i + 1]);
        }

        static byte[] Memory(int address, int length)
        {
            return Enumerable.Range(address, length).Select(a => (byte)Z80.peekb(a)).ToArray();
        }

        [Fact]
        public void FastDmaCopiesRowsFillsAndReachesTheBoardSram()
        {
            byte[] source = Enumerable.Range(0, 256).Select(i => (byte)(i * 3 + 1)).ToArray();
            for (int i = 0; i < 256; i++) Z80.pokeb(0x8400 + i, source[i]);
            for (int i = 0; i < 0x400; i++) Z80.pokeb(0x9000 + i, 0);

            // gPort 65 puts the registers at 0xC000; source 0x8400, destination 0x9000, 256 bytes, go.
            Run(GPort(65, 0xC0),
                new byte[] { 0x21, 0x00, 0x84, 0x22, 0x03, 0xC0, 0x21, 0x00, 0x90, 0x22, 0x09, 0xC0 },
                new byte[] { 0x21, 0x00, 0x01, 0x22, 0x01, 0xC0, 0xAF, 0x32, 0x00, 0xC0 });
            Assert.Equal(source, Memory(0x9000, 256));
            Assert.Equal(0, Z80.peekb(0x9100));

            // Rows of 4 source bytes 16 apart; the second go (bits 0 and 1 set) goes on from where the first stopped.
            Fdma(5, 4, 6, 0, 7, 12, 8, 0, 9, 0x00, 10, 0x92, 1, 8, 2, 0, 0, 0);
            Fdma(0, 3);
            Assert.Equal(new[] { 0, 16, 32, 48 }.SelectMany(r => source.Skip(r).Take(4)).ToArray(), Memory(0x9200, 16));

            // Fill: the first source byte over 5 bytes.
            Fdma(3, 0x05, 4, 0x84, 9, 0x00, 10, 0x93, 1, 5, 0, 0x20);
            Assert.Equal(new byte[] { source[5], source[5], source[5], source[5], source[5], 0 }, Memory(0x9300, 6));

            // A 24-bit destination is the board's SRAM; the 16-bit source goes through the 64 KB view.
            Fdma(16, 5, 17, 0x00, 18, 0x84, 19, 0, 20, 0x45, 21, 0x23, 22, 0x01, 23, 3, 24, 0, 25, 0, 0, 0, 16, 0);
            Assert.Equal(source.Take(3).ToArray(), MB03.SRAM.Skip(0x12345).Take(3).ToArray());

            // A fill over its own register window writes through to memory and returns.
            Fdma(3, 0x05, 4, 0x84, 9, 0x00, 10, 0xBF, 1, 0, 2, 2, 0, 0x20);
            Assert.Equal(Enumerable.Repeat(source[5], 0x200).ToArray(), Memory(0xBF00, 0x200));
        }

        [Fact]
        public void HgfxBufferResetClearsUnderThePlanarMaskThenReadsIdle()
        {
            // HGFX on (gPort 1 = 3), its registers at 0xD000 (gPort 34), planar mask 0x0F (register 4).
            Run(GPort(1, 3), GPort(34, 0xD0), new byte[] { 0x3E, 0x0F, 0x32, 0x04, 0xD0 });
            for (int i = 0; i < 153600; i++) ULA.HGFXVideo[0, i] = ULA.HGFXVideo[1, i] = 0xFF;

            // Register 2 = 2 starts the reset; then count reads of gPort 47 until it reads idle.
            Run(new byte[] { 0x3E, 0x02, 0x32, 0x02, 0xD0, 0x06, 0x7C, 0x3E, 47, 0xED, 0x79, 0x06, 0x7D, 0x21, 0, 0 },
                new byte[] { 0x23, 0xED, 0x78, 0xE6, 0x01, 0x20, 0xF9 });
            Assert.True(Z80.HL() > 1);
            Assert.Equal(new byte[] { 0xF0, 0xF0, 0xFF }, new[] { ULA.HGFXVideo[0, 0], ULA.HGFXVideo[0, 153599], ULA.HGFXVideo[1, 0] });

            // After a reset of the HGFX no buffer reset runs, in the largest mode as well.
            ULA.HGFX_Reset();
            ULA.GraphicsMode = 7;
            Assert.True(ULA.HGFX_ResetBuffer_Pos >= ULA.HGFX_FastBufferBound());
        }

        [Fact]
        public void SdmaVoicePlaysFromTheBoardSram()
        {
            Element.Memory_dispose();   // off the eLeMeNt, as ULA.Reset does
            sDMA.Reset();
            for (int i = 0; i < 4; i++) MB03.SRAM[0x100 + i] = 0xC0;
            Run(GPort(72, 1), GPort(73, 0xE0));
            // Voice 0: volume 255 both sides, 4 bytes from 0x000100, frequency 0x2000, on with loop.
            int[] registers = { 1, 255, 2, 255, 9, 4, 10, 0, 11, 0, 3, 0x00, 4, 0x01, 5, 0, 12, 0x00, 13, 0x20, 14, 0, 0, 0x07 };
            for (int i = 0; i < registers.Length; i += 2) Z80.pokeb(0xE000 + registers[i], registers[i + 1]);
            Z80.CPU_is_paused = false;   // sDMA stands still while the CPU is paused
            Z80.cycle = 0;
            Z80.Exec(8000);
            Assert.Equal((0xC0 - 128) * 255, sDMA.ChanDMA[0].SampleLastValL);
        }

        [Fact]
        public void CopperListStartsAgainEachFrame()
        {
            // The list at LCU 0x0800 (h53 mode 10 maps the LCU at 0x0000): border 2, then an end code.
            ULA.WritePort(83, 0xA1, 0);
            foreach (int[] b in new[] { new[] { 0x800, 0x40 }, new[] { 0x801, 0x02 }, new[] { 0x802, 0xF0 }, new[] { 0x803, 0x00 } })
                Z80.pokeb(b[0], b[1]);
            ULA.WritePort(83, 0x60, 0);
            ULA.WritePort(0x3B, 0xC8, 0x70);   // mPort 0xC8 bit 0: copper on
            ULA.WritePort(0x3B, 1, 0x71);
            Run();
            Assert.Equal(2, ULA.BorderColor);
            ULA.BorderColor = 5;
            Z80.cycle = 0;
            Z80.Exec(69888 * 2);
            Assert.Equal(2, ULA.BorderColor);
        }

        /// <summary>Reads the UART (mask 0x14) while its status (mask 0x13) reports a byte waiting.</summary>
        static string UartRead()
        {
            string text = "";
            while ((ULA.ReadPort(0x3B, 0x13) & 1) != 0) text += (char)ULA.ReadPort(0x3B, 0x14);
            return text;
        }

        /// <summary>Sends a change-folder packet to the serial server and returns the reply's instruction byte.</summary>
        static int ChangeServerFolder(string folder)
        {
            UartRead();
            byte[] data = new byte[] { 0xAC }.Concat(System.Text.Encoding.ASCII.GetBytes(folder + "\0")).ToArray();
            byte chk = 0, chk2 = 0;
            foreach (byte b in data) chk2 += chk ^= b;
            byte[] packet = System.Text.Encoding.ASCII.GetBytes("LNXC0M").Concat(new byte[] { (byte)data.Length, 0, chk, chk2, 0x7A }).Concat(data).ToArray();
            foreach (byte b in packet) ULA.WritePort(0x3B, b, 0x13);
            string reply = UartRead();
            Assert.Equal("LNXC0M", reply.Substring(0, 6));
            return reply[10];
        }

        [Fact]
        public void SerialServerChangesOnlyToAFolderThatExists()
        {
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LordeNoSerial");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "games"));
            string server = SerialCom.ServerPath;
            SerialCom.ServerPath = root;
            try
            {
                Assert.Equal(0x79, ChangeServerFolder("/games/"));
                Assert.Equal(0x77, ChangeServerFolder("/missing/"));
            }
            finally
            {
                SerialCom.ServerPath = server;
                System.IO.Directory.Delete(root, true);
            }
        }

        [Fact]
        public void WifiModuleAnswersTheMultiplexQueryWithTheValueOnItsOwnLine()
        {
            MB03.UART_mode = 2;
            try
            {
                ULA.WritePort(0x3B, 5, 0x70);   // mPort 5 bit 0: the ESP8266 on, reset
                ULA.WritePort(0x3B, 1, 0x71);
                UartRead();
                foreach (char c in "AT+CIPMUX?\r\n") ULA.WritePort(0x3B, (byte)c, 0x13);
                Assert.Equal(new[] { "+CIPMUX:0", "OK" }, UartRead().Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                MB03.UART_mode = 1;
                esp8266.Enable = false;
            }
        }

        [Fact]
        public void CopperSetsHgfxColoursFromFourAndEightBitChannels()
        {
            // Index 5 = 4-bit 0xABC; index 6 = the same, then the low nibbles 0x123; then an end code.
            int[] list = { 0x10, 0x05, 0x2A, 0xBC, 0x10, 0x06, 0x2A, 0xBC, 0x31, 0x23, 0xF0, 0x00 };
            ULA.WritePort(83, 0xA1, 0);
            for (int i = 0; i < list.Length; i++) Z80.pokeb(0x800 + i, list[i]);
            ULA.WritePort(83, 0x60, 0);
            ULA.WritePort(0x3B, 0xC8, 0x70);
            ULA.WritePort(0x3B, 1, 0x71);
            Run();
            Assert.Equal(new uint[] { 0xCCBBAA, 0xC3B2A1 }, new[] { ULA.HGFX_IndexColors[5], ULA.HGFX_IndexColors[6] });
        }

        [Fact]
        public void H53Mode10WritesTheUpperWindowToSramAndDropsLowerWritesWithoutWriteEnable()
        {
            // LCU in the lower window, SRAM page Area1 (1) in the upper one, both write-enabled.
            ULA.WritePort(83, 0xA3, 0);
            Z80.pokeb(0x2010, 0x5A);
            Assert.Equal(0x5A, MB03.SRAM[0x2010]);
            Assert.Equal(0x5A, Z80.peekb(0x2010));

            // With Area1 = 0 and the lower window's write enable clear, a lower write is dropped.
            ULA.WritePort(71, 0, 0);
            ULA.WritePort(83, 0xA2, 0);
            int lcu = Z80.peekb(0x0900);
            Z80.pokeb(0x0900, lcu ^ 0xFF);
            Assert.Equal(lcu, Z80.peekb(0x0900));
        }

        [Fact]
        public void HgfxWindowReadsBackThePixelsWrittenInMode5()
        {
            Run(GPort(1, 5));
            // h53 mode 8: the HGFX window over 0x0000-0x3FFF.
            ULA.WritePort(83, 0x80, 0);
            Z80.pokeb(0x0105, 0x5A);
            Assert.Equal(0x5A, Z80.peekb(0x0105));
            // h53 mode 9: the HGFX window over 0x2000-0x3FFF.
            ULA.WritePort(83, 0x90, 0);
            Z80.pokeb(0x2207, 0xA5);
            Assert.Equal(0xA5, Z80.peekb(0x2207));
        }
    }
}
