/*
 * Checks EmuLib.Decode on one instruction of each opcode table, on a relative jump's target and on
 * Z80.SkipInstruction, all with bytes placed at 8000h.
 */
using Xunit;

namespace LordeNo.Tests
{
    public class DisassemblerTests
    {
        static void Poke(params byte[] bytes)
        {
            // Decoding at 8000h reads the third 16K slot; the identity RamMap sends it to bank 2,
            // where the bytes are written from offset 0.
            Z80.RAM = new byte[0x4000, 4];
            Z80.RamMap = new int[] { 0, 1, 2, 3 };
            for (int i = 0; i < bytes.Length; i++)
                Z80.RAM[i, 2] = bytes[i];
        }

        // One instruction of each table; CB ED and a DDCB displacement of CB are prefix bytes
        // only in the first position.
        [Theory]
        [InlineData(new byte[] { 0x01, 0x34, 0x12 }, "LD BC,1234")]
        [InlineData(new byte[] { 0xCB, 0x7E }, "BIT 7,(HL)")]
        [InlineData(new byte[] { 0xCB, 0xED }, "SET 5,L")]
        [InlineData(new byte[] { 0xDD, 0x77, 0x05 }, "LD (IX+05),A")]
        [InlineData(new byte[] { 0xDD, 0xCB, 0xCB, 0x7E }, "BIT 7,(IX-35)")]
        [InlineData(new byte[] { 0xED, 0xB0 }, "LDIR")]
        [InlineData(new byte[] { 0xFD, 0x36, 0xFE, 0x07 }, "LD (IY-02),07")]
        [InlineData(new byte[] { 0xFD, 0xCB, 0xFE, 0x06 }, "RLC (IY-02)")]
        public void DecodeGivesTextAndNextAddress(byte[] bytes, string text)
        {
            // A displacement byte is signed: CB is -35h and FE is -02, as the expected texts show.
            Poke(bytes);
            Disassembly d = EmuLib.Decode(0x8000, false, true);
            Assert.Equal(text, d.Instrukce);
            Assert.Equal(0x8000 + bytes.Length, d.AdresaNasledujiciInstrukce);
        }

        [Fact]
        public void RelativeJumpShowsItsTarget()
        {
            // FE is -2 from 8002h, the address after the jump, which gives 8000h.
            Poke(0x18, 0xFE);
            Disassembly d = EmuLib.Decode(0x8000, false, true);
            Assert.Equal("JR 8000", d.Instrukce);
            Assert.Equal(0x8000, d.JumpToAddress);
            Assert.Equal(0x8002, d.AdresaNasledujiciInstrukce);
        }

        [Fact]
        public void SkipInstructionMovesPcPastIt()
        {
            // LD (IX+05),07 takes four bytes, so PC goes from 8000h to 8004h.
            Poke(0xDD, 0x36, 0x05, 0x07);
            Z80.PC = 0x8000;
            Z80.SkipInstruction();
            Assert.Equal(0x8004, Z80.PC);
        }
    }
}
