using System.IO;
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    /// <summary>
    /// The eLeMeNt ZX chosen as the Machine menu does, with a few bytes of the test's own Z80 code
    /// as its flash piece 0, in memory mode 1 (the zones follow their Ultimate registers). No CPU
    /// thread runs; the test reads and writes memory as the CPU does.
    /// </summary>
    public class ElementTests : System.IDisposable
    {
        static readonly string Rom = ZXspectrumForm.AppPath + "Content\\Roms\\Element\\a0.rom";
        static readonly byte[] Code = { 0xF3, 0xAF, 0x18, 0xFE };   // DI; XOR A; JR $
        // What the eLeMeNt's reset sets from its FRAM and the return to the 48K leaves as it is.
        readonly bool dma = DMA.DMA_enable, ulaPlus = ULA.UlaPlusPaletteEnable, ulaPlusVideo = ULA.ULAplusVideoReg, timex = ULA.TimexVideoEnable;
        readonly int gigaScreen = ULA.GigaScreen;

        public ElementTests()
        {
            Z80.CPU_is_paused = true;
            Directory.CreateDirectory(Path.GetDirectoryName(Rom));
            File.WriteAllBytes(Rom, Code);
            ULA.ChangeHW(ULA.ModelElement, false);
            Assert.Equal(ULA.ModelElement, ULA.SelectedModel);
            Register(0x7C, 0x10, 1);
        }

        public void Dispose()
        {
            ULA.gZXI_Ports[0x10] = 0;
            ULA.ChangeHW(ULA.ModelSpectrum48, false);
            Element.Memory_dispose();   // off the eLeMeNt, as ULA.Reset does
            DMA.DMA_enable = dma;
            ULA.UlaPlusPaletteEnable = ulaPlus;
            ULA.ULAplusVideoReg = ulaPlusVideo;
            ULA.TimexVideoEnable = timex;
            ULA.GigaScreen = gigaScreen;
            File.Delete(Rom);
            Z80.CPU_pause = Z80.CPU_is_paused = false;
        }

        /// <summary>Writes an eZXI (select 0x78) or gZXI (select 0x7C) register through port 0x3B.</summary>
        static void Register(int select, int register, int value)
        {
            ULA.WritePort(0x3B, (byte)register, select);
            ULA.WritePort(0x3B, (byte)value, select + 1);
        }

        /// <summary>Sets a zone's Ultimate registers: the Area0 and Area1 pages, then port 0x53.</summary>
        static void Zone(int zone, int area0, int area1, int h53)
        {
            int[] ports = { 0x73, zone, 0x07, area0 & 0xFF, 0x27, area0 >> 8, 0x47, area1 & 0xFF, 0x67, area1 >> 8, 0x53, h53 };
            for (int i = 0; i < ports.Length; i += 2) ULA.WritePort(ports[i], (byte)ports[i + 1], 0);
        }

        [Fact]
        public void FlashMappedInAnUpperZoneReadsItsPiece()
        {
            Zone(1, 0, 0, 0x60);
            Assert.Equal(Code.Select(b => (int)b), Enumerable.Range(0x4000, Code.Length).Select(Z80.peekb));
        }

        [Fact]
        public void EveryPageOfTheLargerMemoryIsItsOwnAndNotADivMmcBank()
        {
            Register(0x78, 0x01, 1);      // DivSD
            Register(0x78, 0x38, 1);      // 512 pages in memory mode 1
            ULA.WritePort(0xE3, 0x80, 0);  // DivMMC bank 0 at 0x2000
            Z80.pokeb(0x2000, 0x11);

            // Zone 1: Area0 the last page, Area1 page 384, both written.
            Zone(1, 511, 384, 0x23);
            Z80.pokeb(0x6000, 0x22);
            Z80.pokeb(0x4000, 0x33);
            Assert.Equal(new[] { 0x11, 0x22, 0x33 }, new[] { Z80.peekb(0x2000), Z80.peekb(0x6000), Z80.peekb(0x4000) });
        }

        [Fact]
        public void SdmaStereoVoiceAtTheLastByteOfSampleRamStops()
        {
            sDMA.Reset();   // as ULA.Reset does
            Z80.CPU_is_paused = false;   // sDMA stands still while the CPU is paused
            try
            {
                // gZXI 0x48: sDMA on; 0x49: its registers at 0xE000.
                Register(0x7C, 0x48, 1);
                Register(0x7C, 0x49, 0xE0);
                // Voice 0: 2 bytes from the last byte of sample RAM, frequency 0x2000, on, stereo.
                int last = Element.eSRAM.Length - 1;
                int[] registers = { 1, 255, 2, 255, 9, 2, 10, 0, 11, 0, 3, last & 0xFF, 4, last >> 8 & 0xFF, 5, last >> 16, 12, 0x00, 13, 0x20, 14, 0, 0, 0x83 };
                for (int i = 0; i < registers.Length; i += 2) Z80.pokeb(0xE000 + registers[i], registers[i + 1]);
                for (int i = 0; i < 100; i++) sDMA.Tact80();
                Assert.False(sDMA.ChanDMA[0].Enable);
            }
            finally
            {
                sDMA.Enable = false;
                Z80.CPU_is_paused = true;
            }
        }
    }
}
