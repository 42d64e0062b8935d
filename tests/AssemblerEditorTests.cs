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
        static T Field<T>(AssemblerEditor ed, string name)
        {
            return (T)typeof(AssemblerEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ed);
        }

        static void Pump(Func<bool> done)
        {
            for (int t = 0; t < 300 && !done(); t++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        [Fact]
        public void EditorOpensProjectBuildsItListsErrorsAndClosing()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lordeno_ed_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "main.asm", "\torg 32768\n\tld a,7\n\tld (22528),a\n\tret\n");
            File.WriteAllText(dir + "gfx.asm", "; gfx\n");
            File.WriteAllBytes(dir + "tiles.bin", new byte[8]);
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

            TreeView tree = Field<TreeView>(ed, "treeView1");
            Assert.Equal(new[] { "ASM", "Binary" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "main.asm", "gfx.asm" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.StartsWith("\torg 32768", ed.ERT.Text);

            ToolStripItem build = Field<ToolStripMenuItem>(ed, "Menu_Project").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Build");
            LnxCompiler.ProgramCompiledOK = false;
            build.PerformClick();
            Pump(() => LnxCompiler.ProgramCompiledOK);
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
            Assert.Equal(4, ed.ERT.GetLineFromCharIndex(ed.ERT.CursorPosition));

            Thread preview = Field<Thread>(ed, "SourcePrev");
            ed.Close();
            Assert.True(ZXspectrumForm.KillAssemblerEditor);
            ZXspectrumForm.AsmEditor_Window = null; // what the main window does on KillAssemblerEditor
            Assert.True(preview.Join(3000));
        }

        [Fact]
        public void OverviewIsDrawnForSourceOfOneLine()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lordeno_ed_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "main.asm", "\tnop");
            ULA.SelectedModel = ULA.ModelSpectrum48;
            ULA.RAMpagesTotal = 4;
            Z80.RAM = new byte[0x4000, 4];
            Z80.RamMap = new[] { 0, 1, 2, 3 };
            LnxCompiler.ProjectPath = dir;
            LnxCompiler.EditedModule = "";
            LnxCompiler.SourceChecker_image = null;
            ZXspectrumForm.KillAssemblerEditor = false;

            AssemblerEditor ed = new AssemblerEditor();
            ZXspectrumForm.AsmEditor_Window = ed;
            ed.Show();
            Thread preview = Field<Thread>(ed, "SourcePrev");
            ToolStripMenuItem structure = Field<ToolStripMenuItem>(ed, "viewToolStripMenuItem_StructureHelper");
            structure.PerformClick();
            try
            {
                Pump(() => LnxCompiler.SourceChecker_image != null);
            }
            finally
            {
                structure.PerformClick();
                ed.Close();
                ZXspectrumForm.AsmEditor_Window = null;
            }
            Assert.True(preview.Join(3000));
        }

        static void Mouse(PictureBox box, string name, int x, int y)
        {
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        [Fact]
        public void DoubleClickOnTabOfSecondLineSelectsThatTab()
        {
            PictureBox box = new PictureBox { Width = 300, Height = 160 };
            AsmE asm = new AsmE(box, new VScrollBar(), new HScrollBar());
            asm.Text = "\tnop\n\tnop\n";
            Mouse(box, "OnMouseMove", 40, 20);
            for (int click = 0; click < 2; click++)
            {
                Mouse(box, "OnMouseDown", 40, 20);
                Mouse(box, "OnMouseUp", 40, 20);
            }
            asm.Editor_Exit();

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

            Assert.Equal(2, tape.Length);
            Assert.Equal(new byte[] { 0, 3, (byte)'c', (byte)'o', (byte)'d', (byte)'e' }, tape[0].DataBlock.Take(6));
            Assert.Equal(new byte[] { 0xFF, 1, 2, 3, 0xFF ^ 1 ^ 2 ^ 3 }, tape[1].DataBlock);
        }
    }
}
