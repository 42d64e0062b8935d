/*
 * Drives the assembler editor window through its private fields and handlers by reflection,
 * checking project loading, building, error navigation, label lookup, colour regions, breakpoint
 * removal, key routing, renaming, the structure preview, the AsmE text control and tape encoding.
 * Each editor test first resets the shared static state of the emulator and compiler in Open, so
 * the tests rely on those statics rather than on fresh instances. Build results arrive
 * asynchronously, so Pump keeps the message loop turning until a flag or a list shows them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LordeNo.Tests
{
    public class AssemblerEditorTests
    {
        /// <summary>
        /// A wrong name makes GetField return null, so the call fails with a NullReferenceException
        /// rather than a clear message.
        /// </summary>
        static T Field<T>(AssemblerEditor ed, string name)
        {
            return (T)typeof(AssemblerEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ed);
        }

        /// <summary>
        /// Turns the message loop up to 300 times with 50 ms pauses, about 15 seconds, stops as
        /// soon as the condition holds, and fails the test if it still does not.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            for (int t = 0; t < 300 && !done(); t++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        /// <summary>Writes the project files (name, text, ...) into a new folder and shows the editor on it.</summary>
        static AssemblerEditor Open(params string[] files)
        {
            // The trailing slash matters because file names are joined to the folder by plain
            // concatenation.
            string dir = Path.Combine(Path.GetTempPath(), "lordeno_ed_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            // Arguments come as name, content pairs, so an odd count makes files[i + 1] throw.
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(dir + files[i], files[i + 1]);
            // A 48K model with four 16 KB pages mapped one to one, so address 32768 (0x8000) lands
            // at offset 0 of page 2, where the tests read assembled bytes.
            ULA.SelectedModel = ULA.ModelSpectrum48;
            ULA.RAMpagesTotal = 4;
            Z80.RAM = new byte[0x4000, 4];
            Z80.RamMap = new[] { 0, 1, 2, 3 };
            Z80.StartWithReset = true;
            LnxCompiler.ProjectPath = dir;
            LnxCompiler.EditedModule = "";
            ZXspectrumForm.KillAssemblerEditor = false;
            AssemblerEditor ed = new AssemblerEditor();
            ZXspectrumForm.AsmEditor_Window = ed;
            ed.Show();
            Application.DoEvents();
            return ed;
        }

        static void Close(AssemblerEditor ed)
        {
            ed.Close();
            ZXspectrumForm.AsmEditor_Window = null;
            LnxCompiler.Labels = new NavestiDef[0]; // the disassembler tests read addresses without names
        }

        /// <summary>
        /// Event handlers are passed a null sender and null event arguments through this.
        /// </summary>
        static object Call(AssemblerEditor ed, string method, params object[] args)
        {
            return typeof(AssemblerEditor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ed, args);
        }

        [Fact]
        public void EditorOpensProjectBuildsItListsErrorsAndClosing()
        {
            // tiles.bin holds eight zero characters; only the two .asm files are expected under
            // the first, ASM, node.
            AssemblerEditor ed = Open("main.asm", "\torg 32768\n\tld a,7\n\tld (22528),a\n\tret\n", "gfx.asm", "; gfx\n", "tiles.bin", new string('\0', 8));

            TreeView tree = Field<TreeView>(ed, "treeView1");
            Assert.Equal(new[] { "ASM", "Binary" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "main.asm", "gfx.asm" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.StartsWith("\torg 32768", ed.ERT.Text);

            ToolStripItem build = Field<ToolStripMenuItem>(ed, "Menu_Project").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Build");
            LnxCompiler.ProgramCompiledOK = false;
            build.PerformClick();
            Pump(() => LnxCompiler.ProgramCompiledOK);
            // ld a,7 gives 3E 07, ld (22528),a gives 32 00 58 since 22528 = 0x5800 is stored low
            // byte first, and ret gives C9.
            Assert.Equal(new byte[] { 0x3E, 7, 0x32, 0, 0x58, 0xC9 }, Enumerable.Range(0, 6).Select(i => Z80.RAM[i, 2]));

            ListView errors = Field<ListView>(ed, "Error_listView");
            ed.ERT.Text += "\tld a,(nowhere)\n";
            build.PerformClick();
            Pump(() => errors.Items.Cast<ListViewItem>().Any(i => i.BackColor == System.Drawing.Color.Orange));
            ListViewItem error = errors.Items.Cast<ListViewItem>().Single(i => i.BackColor == System.Drawing.Color.Orange);
            Assert.Equal("5", error.SubItems[1].Text);
            Assert.Equal("main.asm", error.SubItems[3].Text);
            error.Selected = true;
            typeof(AssemblerEditor).GetMethod("Error_listView_DoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ed, new object[] { null, null });
            // GetLineFromCharIndex counts from zero, so 4 means the caret jumped to the fifth
            // line, the one with the error.
            Assert.Equal(4, ed.ERT.GetLineFromCharIndex(ed.ERT.CursorPosition));

            // The thread is fetched before closing; closing must raise KillAssemblerEditor and let
            // that thread end within three seconds.
            Thread preview = Field<Thread>(ed, "SourcePrev");
            ed.Close();
            Assert.True(ZXspectrumForm.KillAssemblerEditor);
            ZXspectrumForm.AsmEditor_Window = null; // what the main window does on KillAssemblerEditor
            Assert.True(preview.Join(3000));
        }

        [Fact]
        public void GoToLabelFindsTheNameThatEndsAtTheCaret()
        {
            AssemblerEditor ed = Open("main.asm", "\torg 32768\nstart\tnop\n\tjp start\n\tjp start");
            LnxCompiler.ProgramCompiledOK = false;
            Field<ToolStripMenuItem>(ed, "Menu_Project").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Build").PerformClick();
            Pump(() => LnxCompiler.ProgramCompiledOK);

            // On the line break after the name, then at the end of the text.
            foreach (int caret in new[] { ed.ERT.Text.IndexOf("start\n\tjp") + 5, ed.ERT.Text.Length })
            {
                ed.ERT.CursorPosition = caret;
                Call(ed, "findLabelToolStripMenuItem_Click", null, null);
                // Both carets must jump to 11, where start is defined, because the first line, a
                // tab, org 32768 and a line break, is 11 characters long.
                Assert.Equal(11, ed.ERT.CursorPosition);
            }
            Close(ed);
        }

        [Theory]
        [InlineData("#region #F00\n\tnop\n#endregion\n")]
        [InlineData("#color #0F0\n\tnop\n#endcolor\n")]
        public void ColourMarkerOnTheFirstLineMakesARegion(string source)
        {
            AssemblerEditor ed = Open("main.asm", source);
            Call(ed, "Region_Refresh");
            // Only the count is checked, so the list is read through IList; a marker on the very
            // first line must still open a region.
            Assert.Single(Field<System.Collections.IList>(ed, "ColorRegions"));
            Close(ed);
        }

        [Fact]
        public void RemovingAllBreakpointsKeepsTheCaretOnItsCharacter()
        {
            AssemblerEditor ed = Open("main.asm", "\u25CF\tnop\n\u25CF\tret\n");
            // In marker, tab, nop, break, marker, index 6 is the second marker; removing the one
            // marker before it shifts the caret to 5, still in front of the second line's tab.
            ed.ERT.SelectionStart = ed.ERT.SelectionEnd = 6; // directly before the second marker
            Call(ed, "removeAllBreakpointsToolStripMenuItem_Click", null, null);
            Assert.Equal("\tnop\n\tret\n", ed.ERT.Text);
            Assert.Equal(5, ed.ERT.SelectionStart);
            Close(ed);
        }

        [Fact]
        public void DeleteReachesTheLabelFilter()
        {
            AssemblerEditor ed = Open("main.asm", "\tnop\n");
            // The filter box is on page 2 of the tab control; the test waits until it really has
            // focus before sending the key.
            Field<TabControl>(ed, "tabControl1").SelectedIndex = 2;
            TextBox filter = Field<TextBox>(ed, "textBox_filter");
            filter.Text = "xstart";
            ed.Activate();
            filter.Focus();
            Pump(() => filter.Focused);
            // With the caret at the start, Delete must remove the leading x and leave start.
            filter.Select(0, 0);
            // As the message loop does: the form's key handling first, then the box itself.
            Message key = Message.Create(filter.Handle, 0x100, (IntPtr)Keys.Delete, IntPtr.Zero); // WM_KEYDOWN
            // If PreProcessMessage returns true the form has consumed Delete, WndProc is skipped
            // and the text stays xstart, failing the test.
            if (!filter.PreProcessMessage(ref key))
                typeof(TextBox).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(filter, new object[] { key });
            Assert.Equal("start", filter.Text);
            Close(ed);
        }

        [Fact]
        public void RenameToAnotherProjectFileIsRefused()
        {
            AssemblerEditor ed = Open("main.asm", "\tnop\n", "a.asm", "; a\n", "b.asm", "; b\n");
            string dir = LnxCompiler.ProjectPath;
            TreeView tree = Field<TreeView>(ed, "treeView1");
            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "a.asm");
            // Types b.asm into the rename dialog and closes the message that follows.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
            // Runs on the UI thread every 100 ms while the rename dialog's modal loop is active,
            // until disposed: it fills the single text box in the dialog's first container and
            // accepts, and closes any other modal form, such as the message that follows.
            answer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    if (f is NewASMform)
                    {
                        f.Controls[0].Controls.OfType<TextBox>().Single().Text = "b.asm";
                        f.AcceptButton.PerformClick();
                    }
                    else f.Close();
                }
            };
            answer.Start();
            // Returns once the modal forms are gone; both files keeping their text shows that
            // renaming a.asm to b.asm was refused and nothing was overwritten.
            Call(ed, "renameFileToolStripMenuItem_Click", null, null);
            answer.Dispose();
            Assert.Equal("; a\n", File.ReadAllText(dir + "a.asm"));
            Assert.Equal("; b\n", File.ReadAllText(dir + "b.asm"));
            Close(ed);
        }

        [Fact]
        public void OverviewIsDrawnForSourceOfOneLine()
        {
            // Cleared first because it is static and an earlier test may have set it.
            LnxCompiler.SourceChecker_image = null;
            AssemblerEditor ed = Open("main.asm", "\tnop");
            Thread preview = Field<Thread>(ed, "SourcePrev");
            ToolStripMenuItem structure = Field<ToolStripMenuItem>(ed, "viewToolStripMenuItem_StructureHelper");
            // The item toggles the helper, so the finally clicks it again to switch it off even
            // when the image never appears.
            structure.PerformClick();
            try
            {
                Pump(() => LnxCompiler.SourceChecker_image != null);
            }
            finally
            {
                structure.PerformClick();
                Close(ed);
            }
            Assert.True(preview.Join(3000));
        }

        static void Mouse(PictureBox box, string name, int x, int y)
        {
            // Calls Control's protected mouse handler by name with a left-button event, as if the
            // box had received the mouse message.
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void DoubleClickOnTabOfSecondLineSelectsThatTab()
        {
            PictureBox box = new PictureBox { Width = 300, Height = 160 };
            AsmE asm = new AsmE(box, new VScrollBar(), new HScrollBar());
            asm.Text = "\tnop\n\tnop\n";
            // The point (40, 20) is on the second line's leading tab; two down and up pairs at the
            // same point make the double click.
            Mouse(box, "OnMouseMove", 40, 20);
            for (int click = 0; click < 2; click++)
            {
                Mouse(box, "OnMouseDown", 40, 20);
                Mouse(box, "OnMouseUp", 40, 20);
            }
            asm.Editor_Exit();

            // Offset 5 follows the first \tnop\n, so exactly the second line's tab, one character,
            // is selected.
            Assert.Equal(5, asm.SelectionStart);
            Assert.Equal(1, asm.SelectionLength);
        }

        [Fact]
        public void DownWhileTheViewEasesMovesOneLine()
        {
            PictureBox box = new PictureBox { Width = 300, Height = 160 };
            AsmE asm = new AsmE(box, new VScrollBar(), new HScrollBar());
            asm.Text = string.Concat(Enumerable.Repeat("\tnop\n", 40));
            asm.Animation = true;
            asm.CursorPosition = 25;
            asm.Refresh();
            // A wheel delta of -320 scrolls down and, with Animation on, the view is still easing
            // when Down arrives; the caret must still advance by exactly one line, to 6.
            asm.MouseWheel(null, new MouseEventArgs(MouseButtons.None, 0, 0, 0, -320));

            asm.PreviewKeyDown(new PreviewKeyDownEventArgs(Keys.Down));
            asm.Editor_Exit();

            Assert.Equal(6, asm.GetLineFromCharIndex(asm.CursorPosition));
        }

        [Theory]
        [InlineData("code.tap")]
        [InlineData("code.tzx")]
        public void SavedBinaryLoadsBackAsCodeBlock(string file)
        {
            byte[] saved = SaveBinForm.Encode("/tmp/" + file, 0x8000, new byte[] { 1, 2, 3 });

            TzxDef[] tape = SoftList.AnyTape2Tzx(new ProgramInfoDef { Extension = Path.GetExtension(file), Data = saved });

            // A ZX Spectrum header block starts with flag 0 and type 3 for code, then the name
            // from the file; the data block is flag 0xFF, the bytes and their XOR with the flag,
            // 0xFF^1^2^3 = 0xFF.
            Assert.Equal(2, tape.Length);
            Assert.Equal(new byte[] { 0, 3, (byte)'c', (byte)'o', (byte)'d', (byte)'e' }, tape[0].DataBlock.Take(6));
            Assert.Equal(new byte[] { 0xFF, 1, 2, 3, 0xFF ^ 1 ^ 2 ^ 3 }, tape[1].DataBlock);
        }
    }
}
