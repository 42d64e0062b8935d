/*
 * Runs Z80.Exec on a second thread under a live DebugWindow. The constructor loads a loop, pauses
 * the CPU and waits until the window shows registers. Each test presses buttons found by control
 * name and polls with Pump. Dispose stops the thread and resets the static Z80 state, which every
 * test shares.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
    public class DebuggerTests : IDisposable
    {
        DebugWindow W;
        ListView Regs;
        Thread Cpu;

        // LD A,5; LD HL,1234h; NOP; NOP; JR 8002h at 8000h, the CPU paused before it on its own
        // thread and the debug window open.
        public DebuggerTests()
        {
            Z80.Reset();
            // JR's offset 0xF9 is -7 from 8009h, the address after it, which gives 8002h.
            byte[] Prog = { 0x3e, 5, 0x21, 0x34, 0x12, 0, 0, 0x18, 0xf9 };
            for (int i = 0; i < Prog.Length; i++) Z80.WriteToMemory_Fast(0x8000 + i, Prog[i]);
            Z80.PC = 0x8000;
            Z80.BreakPoints = new BreakPointDef[0];
            Z80.CPU_pause = true;
            W = ZXspectrumForm.Debug_Window = new DebugWindow();
            W.Show();
            Regs = (ListView)W.Controls.Find("Registers", true)[0];
            Cpu = new Thread(() => Z80.Exec(int.MaxValue));
            Cpu.Start();
            Pump(() => Z80.CPU_is_paused && Regs.Items.Count > 0);
        }

        public void Dispose()
        {
            Z80.CPU_pause = Z80.Quit = true;
            Cpu.Join();
            W.Close();
            Z80.CPU_pause = Z80.Quit = Z80.Z80debugEnable = false;
            Z80.BreakPoints = new BreakPointDef[0];
        }

        static void Pump(Func<bool> Done)
        {
            Stopwatch Sw = Stopwatch.StartNew();
            // Stops once Done holds or after 5000 ms; a timeout is not an error here, and the
            // asserts that follow report it.
            while (!Done() && Sw.ElapsedMilliseconds < 5000)
            {
                // Handles pending window messages, so the window can redraw while this thread
                // waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        void Click(string Name)
        {
            ((Button)W.Controls.Find(Name, true)[0]).PerformClick();
        }

        [Fact]
        public void StepUpdatesRegisterView()
        {
            Click("Step");
            // LD A,5 is two bytes, so one step leaves PC at 8002.
            Pump(() => Regs.Items[0].SubItems[1].Text == "8002");

            Assert.Equal("8002", Regs.Items[0].SubItems[1].Text);
            Assert.StartsWith("05", Regs.Items[2].SubItems[1].Text);
            Assert.Equal(System.Drawing.Color.Red, Regs.Items[2].ForeColor);
        }

        [Fact]
        public void BreakpointAddedInWindowPausesExec()
        {
            // 8005h is the first NOP, inside the loop from 8002h, so Run reaches it on the first
            // pass.
            W.Controls.Find("BPadr", true)[0].Text = "8005";
            Click("Add BP");
            Click("Run");
            Pump(() => Z80.CPU_is_paused && Z80.PC == 0x8005);

            Assert.Equal(0x8005, Z80.PC);
            Assert.True(Z80.CPU_is_paused);
            Assert.True(Z80.BreakPoints[0].Executed);
        }
    }
}
