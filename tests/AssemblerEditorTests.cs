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

        [Fact]
        public void OpenedProjectListsItsFilesLoadsMainAsmAndClosingEndsThePreview()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lordeno_ed_" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "main.asm", "\tld\thl,22528\n");
            File.WriteAllText(dir + "gfx.asm", "; gfx\n");
            File.WriteAllBytes(dir + "tiles.bin", new byte[8]);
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
            Assert.Equal("\tld\thl,22528\n", ed.ERT.Text);

            Thread preview = Field<Thread>(ed, "SourcePrev");
            ed.Close();
            Assert.True(ZXspectrumForm.KillAssemblerEditor);
            ZXspectrumForm.AsmEditor_Window = null; // what the main window does on KillAssemblerEditor
            Assert.True(preview.Join(3000));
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
