/*
 * Turns a TAP image of a header and a data block into TZX standard-speed blocks with ID 0x10. It
 * then turns a TZX file with an extra text block back into the same TAP bytes.
 */
using System.Linq;
using Xunit;

namespace LordeNo.Tests
{
    public class TapeFormatTests
    {
        [Fact]
        public void TapBlocksBecomeTzxBlocksAndBack()
        {
            byte[] header = { 0, 3, 65, 66, 67, 32, 32, 32, 32, 32, 32, 32, 2, 0, 0, 128, 0, 0, 0 };
            // The last byte is the XOR of flag and data: 255 ^ 1 ^ 2 = 252.
            byte[] data = { 255, 1, 2, 255 ^ 1 ^ 2 };
            // Each TAP block is preceded by its length, low byte first: 19 for the header, then 4
            // for the data.
            byte[] tap = new byte[] { 19, 0 }.Concat(header).Concat(new byte[] { 4, 0 }).Concat(data).ToArray();

            TzxDef[] blocks = SoftList.TAP2TZX(tap);
            Assert.Equal(2, blocks.Length);
            Assert.Equal(0x10, blocks[0].TzxBlockID);
            Assert.Equal(data, blocks[1].DataBlock);

            // A TZX file: signature, version, a text block, then both blocks as standard-speed data.
            byte[] tzx = "ZXTape!".Select(c => (byte)c).Concat(new byte[] { 0x1a, 1, 20, 0x30, 2, 65, 66 })
                .Concat(new byte[] { 0x10, 0xe8, 0x03, 19, 0 }).Concat(header)
                .Concat(new byte[] { 0x10, 0xe8, 0x03, 4, 0 }).Concat(data).ToArray();
            Assert.Equal(tap, SoftList.TZX2TAP(tzx));
        }
    }
}
