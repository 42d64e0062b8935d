using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    public class BootTests
    {
        static int Peek(int address) { return Z80.RAM[address & 0x3fff, Z80.RamMap[address >> 14]]; }

        [Theory]
        [InlineData(ULA.ModelSpectrum48)]
        [InlineData(ULA.ModelSpectrumSparrow48)]
        public void TheChosenModelBootsToItsStartScreen(int model)
        {
            Z80.CPU_is_paused = true;   // no CPU thread yet: ChangeHW need not wait for it to pause
            ULA.SparrowRomLoad();       // as the program's start does
            ZXspectrumForm.SelectModel(model);   // as the Machine menu does; its reset starts the CPU thread
            AssertStartScreen();
        }

        [Fact]
        public void MB03BootsFromItsFlashWhenTheMenuSwitchesItOn()
        {
            Z80.CPU_is_paused = true;
            ULA.ChangeHW(ULA.ModelSpectrum48, false);
            for (int i = 0; i < 0x4000; i++) Z80.RAM[i, 0] = 0;   // no 48K ROM: only the board's flash can boot it
            Z80.CPU_pause = false;   // the menu is used on a running machine; WhilePaused puts this back
            try
            {
                ZXspectrumForm.SetDiskInterface(ULA.HW_MB03, true);   // its reset starts the CPU thread
                Assert.True(MB03.Enable);
                AssertStartScreen();
            }
            finally
            {
                MB03.Enable = Properties.Settings.Default.MB03 = false;
            }
        }

        /// <summary>Waits for the ROM's start screen, then stops the CPU thread.</summary>
        static void AssertStartScreen()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                int frames = -1;
                while (sw.ElapsedMilliseconds < 15000)
                {
                    Thread.Sleep(200);
                    // The start screen: white paper everywhere, the message on the last text line,
                    // and FRAMES (23672) counting.
                    bool white = Enumerable.Range(0x5800, 768).All(a => Peek(a) == 0x38);
                    bool message = Enumerable.Range(0, 256).Any(i => Peek(0x50e0 + (i >> 5 << 8) + (i & 31)) != 0);
                    int now = Peek(23672);
                    if (white && message && frames != -1 && now != frames) return;
                    frames = now;
                }
                Assert.True(false, "the ROM did not reach its start screen");
            }
            finally
            {
                Z80.Quit = true;
                ULA.CPUrun.Join();
                Z80.Quit = false;
                ULA.CPUrun = null;
            }
        }
    }
}
