/*
 * Shows the Z80 state in a debugger window: registers, a 24-instruction disassembly around PC, the
 * breakpoint list and the call stack, plus run and step buttons. A 100 ms timer calls RefreshSCR
 * when a refresh flag is set, when PC following is requested, or when the paused CPU's registers
 * differ from those last drawn. RefreshSCR called from another thread only sets AllRefresh and
 * leaves the drawing to the timer. The registers saved by PushRegisters are compared with the
 * current ones to colour changed values red.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// The debug window: registers, disassembly from PC, breakpoints, call stack and the run
    /// buttons. Its timer follows the CPU while it is paused.
    /// </summary>
    public class DebugWindow : Form
    {
        /// <summary>
        /// Set by other code, or by RefreshSCR when it is called off the UI thread, to force a
        /// redraw on the next tick.
        /// </summary>
        public bool AllRefresh, Breakpoint_refresh;

        /// <summary>
        /// The order must match the array returned by Registers, because index i of both is drawn
        /// as one row.
        /// </summary>
        static readonly string[] RegNames = { "PC", "SP", "AF", "BC", "DE", "HL", "IX", "IY", "AF'", "BC'", "DE'", "HL'", "I", "R", "IM", "IFF1", "IFF2" };
        // Registers at the last PushRegisters (values that differ from them are shown red) and the
        // registers now shown.
        int[] Pushed = Registers(), Shown;
        /// <summary>
        /// Address of the first disassembled line, kept between redraws so the listing does not
        /// scroll on every step.
        /// </summary>
        int ListStart;
        ListView RegView = new ListView();
        ListBox Disasm = new ListBox(), BPlist = new ListBox(), Stack = new ListBox();
        TextBox BPadr = new TextBox();
        Timer Tim = new Timer();

        public DebugWindow()
        {
            Text = "Debugger";
            ClientSize = new Size(720, 480);
            Font = new Font(FontFamily.GenericMonospace, 9);
            RegView.View = View.Details;
            RegView.Columns.Add("Reg", 50);
            RegView.Columns.Add("Value", 70);
            RegView.Dock = DockStyle.Left;
            RegView.Width = 130;
            RegView.Name = "Registers";
            Disasm.Dock = DockStyle.Fill;
            Panel Side = new Panel();
            Side.Dock = DockStyle.Right;
            Side.Width = 240;
            BPlist.Dock = DockStyle.Top;
            BPlist.Height = 200;
            Stack.Dock = DockStyle.Fill;
            Side.Controls.Add(Stack);
            Side.Controls.Add(BPlist);
            FlowLayoutPanel Buttons = new FlowLayoutPanel();
            Buttons.Dock = DockStyle.Top;
            Buttons.AutoSize = true;
            AddButton(Buttons, "Run", delegate { Z80.Debug_RUN(); });
            AddButton(Buttons, "Stop", delegate { Z80.Debug_STOP(); });
            AddButton(Buttons, "Step", delegate { Z80.Debug_STEP(); });
            AddButton(Buttons, "Step over", delegate { Z80.Debug_STEP_OVER(); });
            AddButton(Buttons, "Step out", delegate { Z80.Debug_STEP_OUT(); });
            BPadr.Name = "BPadr";
            Buttons.Controls.Add(BPadr);
            AddButton(Buttons, "Add BP", AddBP_Click);
            // BPlist is filled in the same order as Z80.BreakPoints, so the selected row index is
            // also the breakpoint index.
            AddButton(Buttons, "Delete BP", delegate { if (BPlist.SelectedIndex >= 0 && BPlist.SelectedIndex < Z80.BreakPoints.Length) Z80.DeleteBreakpoint(BPlist.SelectedIndex); });
            Controls.AddRange(new Control[] { Disasm, RegView, Side, Buttons });

            Z80.Z80debugEnable = true;
            AllRefresh = true;
            Tim.Interval = 100;
            Tim.Tick += Tim_Tick;
            Tim.Start();
        }

        static void AddButton(Control Parent, string Caption, EventHandler Click)
        {
            Button B = new Button();
            B.Text = B.Name = Caption;
            B.AutoSize = true;
            B.Click += Click;
            Parent.Controls.Add(B);
        }

        /// <summary>
        /// The alternate pairs are built from their bytes, so A1 = 0x12 and F1 = 0x34 give 0x1234.
        /// R is cut to 8 bits, and the interrupt flags become 0 or 1.
        /// </summary>
        static int[] Registers()
        {
            return new int[] { Z80.PC, Z80.SP, Z80.AF(), Z80.BC(), Z80.DE(), Z80.HL(), Z80._IX, Z80._IY,
                Z80.A1 << 8 | Z80.F1, Z80.B1 << 8 | Z80.C1, Z80.D1 << 8 | Z80.E1, Z80.H1 << 8 | Z80.L1,
                Z80.I, Z80._R & 0xff, Z80.IM, Z80.IFF1_ei ? 1 : 0, Z80.IFF2 ? 1 : 0 };
        }

        /// <summary>Keeps the registers before a run or step, so the changed ones can be marked.</summary>
        public void PushRegisters()
        {
            Pushed = Registers();
        }

        void AddBP_Click(object sender, EventArgs e)
        {
            int Adr;
            // The address is read as hex with any leading # removed, so "#8000" gives 0x8000. Text
            // that does not parse is ignored without a message.
            if (int.TryParse(BPadr.Text.Trim().TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out Adr))
            {
                BreakPointDef P = new BreakPointDef();
                P.BreakPointType = 1; // PC equals
                P.RegisterId = Z80.RegisterType.PC;
                P.ValueRangeFrom = P.ValueRangeTo = Adr & 0xffff;
                Z80.AddBreakpoint(P);
            }
        }

        void Tim_Tick(object sender, EventArgs e)
        {
            // CPU_Start clears it whenever it finds no debugger window, also before the opener
            // has set Debug_Window.
            Z80.Z80debugEnable = true;
            Text = Z80.CPU_is_paused ? "Debugger - paused" : "Debugger - running";
            // The constructor sets AllRefresh, so the first tick always runs RefreshSCR and sets
            // Shown before SequenceEqual ever reads it.
            if (AllRefresh || Breakpoint_refresh || Z80.FollowPC_Change_DBG || (Z80.CPU_is_paused && !Registers().SequenceEqual(Shown)))
                RefreshSCR();
        }

        /// <summary>
        /// Types 0, 1, 3, 4 and 7 have their own formats; any other type is shown as R and/or W
        /// flags with an address range. For example, a PC range 8000 to 8010 reads "PC =
        /// 8000-8010", and "&gt; " marks a breakpoint that has executed.
        /// </summary>
        static string BreakpointText(BreakPointDef B)
        {
            string S;
            switch (B.BreakPointType)
            {
                case 0: S = "step to " + B.addressRangeFrom.ToString("X4"); break;
                case 1: S = B.RegisterId + " = " + B.ValueRangeFrom.ToString("X4") + (B.ValueRangeTo != B.ValueRangeFrom ? "-" + B.ValueRangeTo.ToString("X4") : ""); break;
                case 3: S = "IN (" + B.addressRangeFrom.ToString("X4") + ")"; break;
                case 4: S = "OUT (" + B.addressRangeFrom.ToString("X4") + ")"; break;
                case 7: S = B.Name; break;
                default:
                    S = ((B.BreakPointType & Z80.BreakByReadFromMemory) != 0 ? "R" : "") + ((B.BreakPointType & Z80.BreakByWriteToMemory) != 0 ? "W" : "")
                        + " " + B.addressRangeFrom.ToString("X4") + "-" + B.addressRangeTo.ToString("X4"); break;
            }
            return (B.Executed ? "> " : "  ") + S + (B.Enabled ? "" : " (off)");
        }

        /// <summary>Redraws breakpoints, registers, disassembly and call stack; from another thread it leaves that to the timer.</summary>
        public void RefreshSCR()
        {
            // Controls may be touched only on the UI thread, so a call from elsewhere just sets
            // the flag that the next tick acts on.
            if (InvokeRequired)
            {
                AllRefresh = true;
                return;
            }
            AllRefresh = Breakpoint_refresh = Z80.FollowPC_Change_DBG = false;
            BPlist.BeginUpdate();
            BPlist.Items.Clear();
            lock (Z80.BreakPointsLock)
                foreach (BreakPointDef B in Z80.BreakPoints)
                    BPlist.Items.Add(BreakpointText(B));
            BPlist.EndUpdate();

            Shown = Registers();
            RegView.BeginUpdate();
            RegView.Items.Clear();
            for (int i = 0; i < Shown.Length; i++)
            {
                ListViewItem It = RegView.Items.Add(RegNames[i]);
                // The first 12 values (PC through HL') are 16-bit and shown with 4 hex digits; the
                // rest are 8-bit values.
                It.SubItems.Add(Shown[i].ToString(i < 12 ? "X4" : "X2"));
                if (Shown[i] != Pushed[i]) It.ForeColor = Color.Red;
            }
            string Flags = "";
            // The low byte of AF is spelled out from bit 7 to bit 0. For example, F = 0x41 gives
            // "-Z-----C".
            for (int b = 7; b >= 0; b--) Flags += (Shown[2] >> b & 1) != 0 ? "SZ5H3PNC"[7 - b] : '-';
            RegView.Items.Add("F").SubItems.Add(Flags);
            RegView.EndUpdate();

            // The listing keeps its start while PC stays in its upper part, so a step moves the
            // marker rather than the text.
            int Adr = ListStart;
            // PC must lie within the first 16 instructions from ListStart, otherwise the listing
            // restarts at PC.
            for (int n = 0; n < 16 && Adr != Shown[0]; n++) Adr = EmuLib.Decode(Adr, false).AdresaNasledujiciInstrukce;
            if (Adr != Shown[0]) ListStart = Shown[0];
            Adr = ListStart;
            Disasm.BeginUpdate();
            Disasm.Items.Clear();
            for (int n = 0; n < 24; n++)
            {
                Disassembly D = EmuLib.Decode(Adr, false);
                // Label rows are extra items, so the box can hold more than 24 rows.
                if (!string.IsNullOrEmpty(D.Navesti)) Disasm.Items.Add("      " + D.Navesti + ":");
                Disasm.Items.Add((Adr == Shown[0] ? ">" : " ") + (Z80.CheckBreakpoint(Adr, 1) >= 0 ? "*" : " ") + Adr.ToString("X4") + "  " + D.Instrukce.Replace('\t', ' '));
                Adr = D.AdresaNasledujiciInstrukce;
            }
            Disasm.EndUpdate();

            // Newest call first; CallStack is a ring of 64 with CallStack_FreePos the next free slot.
            Stack.BeginUpdate();
            Stack.Items.Clear();
            for (int n = 1; n <= 64; n++)
            {
                // n = 1 is the slot just before CallStack_FreePos, and the mask wraps it, so
                // FreePos 0 gives slot 63. Empty slots are skipped.
                CallStackDef C = Z80.CallStack[(Z80.CallStack_FreePos - n) & 63];
                if (C != null) Stack.Items.Add(C.Address.ToString("X4") + "  page " + C.RamPage);
            }
            Stack.EndUpdate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Tim.Dispose();
            ZXspectrumForm.Debug_Window = null;
            base.OnFormClosed(e);
        }
    }
}
