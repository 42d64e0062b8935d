/*
 * Assembles small projects written to temporary folders and checks the bytes placed in emulated
 * memory, the label table, reported errors with line and module, compiler breakpoints and output
 * files. Assemble resets the static emulator and compiler state, starts the compiler and polls
 * ErrorsListReady, so results are read from statics only after that flag is set. The 48K mapping
 * puts 32768 at offset 0 of page 2, hence Z80.RAM[i, 2].
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LordeNo.Tests
{
    public class AssemblerTests
    {
        /// <summary>Writes the project files (name, text, ...) into a new folder and assembles it as the editor does.</summary>
        static string Assemble(bool build, params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(dir);
            for (int i = 0; i < files.Length; i += 2)
                File.WriteAllText(dir + files[i], files[i + 1]);
            ULA.SelectedModel = ULA.ModelSpectrum48;
            ULA.RAMpagesTotal = 4;
            Z80.RAM = new byte[0x4000, 4];
            Z80.RamMap = new[] { 0, 1, 2, 3 };
            Z80.BreakPoints = new BreakPointDef[0];
            Z80.StartWithReset = true;
            LnxCompiler.ProjectPath = dir;
            LnxCompiler.RunInBasic = 0;
            LnxCompiler.Build = build;
            LnxCompiler.CompilerStart();
            // The compiler finishes asynchronously; this waits up to 200 × 50 ms, about ten
            // seconds.
            for (int t = 0; t < 200 && !LnxCompiler.ErrorsListReady; t++) Thread.Sleep(50);
            Assert.True(LnxCompiler.ErrorsListReady);
            return dir;
        }

        static int Label(string name) => LnxCompiler.NavestiHodnotuVvyhledat(name);

        [Fact]
        public void BuildAssemblesProjectIntoMemoryAndOutput()
        {
            string dir = Assemble(true,
                "main.asm",
                "#macro load reg, val\n\tld reg,val\n#endm\n" +
                "\torg 32768\n" +
                "start\tld a,value\t; comment\n" +
                "\tld (ix+5),a\n" +
                "\tld (ix),7\n" +
                "\tjr fwd\n" +
                "\tcall sub\n" +
                "\tload b,3\n" +
                "\tinclude \"second.asm\"\n" +
                "●fwd\tbit 7,(ix+1)\n" +
                ".loop\tdjnz .loop\n" +
                "\tret\n" +
                "value\tequ 40+2\n" +
                "data\tdefb 1,2,\"AB\"\n" +
                "\tdefw start\n" +
                "\tdefm \"Hi\"\n" +
                "\tdefs 2,255\n" +
                "\tent start\n",
                "second.asm", "sub\tld hl,data\n\tret\n");

            // jr fwd at 0x8009 encodes 0x8014 - (0x8009 + 2) = 9; the included sub follows load
            // b,3 at 0x8010; data follows the ret at 0x801A, so ld hl,data gives 1B 80; value,
            // defined later by equ, still yields 42.
            byte[] code =
            {
                0x3E, 42, 0xDD, 0x77, 5, 0xDD, 0x36, 0, 7, 0x18, 9, 0xCD, 0x10, 0x80, 0x06, 3,
                0x21, 0x1B, 0x80, 0xC9, 0xDD, 0xCB, 1, 0x7E, 0x10, 0xFE, 0xC9,
                1, 2, 0x41, 0x42, 0, 0x80, 0x48, 0x69, 0xFF, 0xFF
            };
            Assert.Equal(code, Enumerable.Range(0, code.Length).Select(i => Z80.RAM[i, 2]));
            Assert.True(LnxCompiler.ProgramCompiledOK);
            Assert.DoesNotContain(LnxCompiler.Chyby, e => e.Priority == 0);
            Assert.Equal(0x8000, LnxCompiler.ENT);
            Assert.Equal(0x8014, Label("fwd"));
            Assert.Equal(0x8018, Label("fwd.loop"));
            Assert.Equal(0x8010, Label("sub"));
            Assert.Equal(42, Label("value"));
            // Offset 0x10 of page 2 is 0x8010, the first byte of sub, so it is attributed to the
            // included file.
            Assert.Equal("second.asm", LnxCompiler.RAMinfo[0x10, 2].Module);
            Assert.Equal(0x8014, Z80.BreakPoints.Single(b => b.ByCompiler).ValueRangeFrom);
            Assert.Equal(code, File.ReadAllBytes(dir + "Output/ZX48 (32768, " + code.Length + ").bin"));
            Assert.Equal("32768", File.ReadAllText(dir + "Output/ENT.txt"));
        }

        [Theory]
        [InlineData("\torg 32768\n\tnop\n\txyz a\n", 3)]
        [InlineData("\torg 32768\n\tld hl,nowhere\n", 2)]
        [InlineData("\torg 32768\nx\tnop\nx\tnop\n", 3)]
        public void ErrorIsReportedOnItsLine(string source, int line)
        {
            Assemble(false, "main.asm", source);
            Assert.False(LnxCompiler.ProgramCompiledOK);
            Assert.Contains(LnxCompiler.Chyby, e => e.Priority == 0 && e.Line == line && e.Module == "main.asm");
        }

        [Fact]
        public void ConditionsBlocksAndFarJrAreResolved()
        {
            LnxCompiler.AutoJrJpReplace = true;
            Assemble(true, "main.asm",
                "\torg 32768\n" +
                "#if 1\n\tnop\n#else\n\thalt\n#endif\n" +
                "\tjr far\n" +
                "\tcall used\n" +
                "unused #ifused\n\tdefb 1\n#endif\n" +
                "{\nused\tret\n}\n" +
                "\tds 200\n" +
                "far\tnop\n");

            // The unused block adds nothing, used lands at 0x8007 and ds 200 ends at 0x80D0, where
            // far lies; a jr from 0x8001 would need 0x80D0 - 0x8003 = 205, beyond 127, so it
            // becomes jp C3 D0 80.
            Assert.Equal(new byte[] { 0, 0xC3, 0xD0, 0x80, 0xCD, 0x07, 0x80, 0xC9 }, Enumerable.Range(0, 8).Select(i => Z80.RAM[i, 2]));
            Assert.True(LnxCompiler.ProgramCompiledOK);
        }

        [Fact]
        public void IncludedBinaryOfAnyLengthGivesItsBytes()
        {
            // Characters 1 to 20 are below 0x80, so WriteAllText's UTF-8 output stores each as one
            // byte.
            string bytes = new string(Enumerable.Range(1, 20).Select(i => (char)i).ToArray());
            Assemble(true, "main.asm", "\torg 32768\n\tinclude \"data.bin\"\n\tret\n", "data.bin", bytes);

            Assert.Equal(Enumerable.Range(1, 20).Select(i => (byte)i).Concat(new byte[] { 0xC9 }), Enumerable.Range(0, 21).Select(i => Z80.RAM[i, 2]));
            Assert.True(LnxCompiler.ProgramCompiledOK);
        }

        [Fact]
        public void OverlapOnTheSameLineOfTwoModulesListsBothEnds()
        {
            Assemble(true, "main.asm", "\torg 32768\n\tinclude \"second.asm\"\n\tnop\n", "second.asm", "\tnop\n\tnop\n\tnop\n\torg 32770\n");

            Assert.False(LnxCompiler.ProgramCompiledOK);
            Assert.Contains(LnxCompiler.Chyby, e => e.Priority == 1 && e.Line == 3 && e.Module == "second.asm");
            Assert.Contains(LnxCompiler.Chyby, e => e.Priority == 0 && e.Line == 3 && e.Module == "main.asm");
        }
    }
}
