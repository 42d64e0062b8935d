/*
 * Holds one disassembled instruction as public fields, three int addresses and three strings, with
 * no behaviour of its own.
 */
namespace LordeNo
{
    /// <summary>One disassembled instruction.</summary>
    public class Disassembly
    {
        public int AdresaInstrukce;
        public int AdresaNasledujiciInstrukce;
        public int JumpToAddress;
        public string Instrukce;
        public string InstrukceDisassebled;
        public string Navesti;
    }
}
