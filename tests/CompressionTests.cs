using System.Linq;
using MeldaRex;
using Xunit;

namespace LordeNo.Tests
{
    public class CompressionTests
    {
        [Fact]
        public void ArchiveKeepsFilesOfBothMethods()
        {
            byte[] rle = Enumerable.Repeat((byte)7, 300).Concat(Enumerable.Range(0, 200).Select(i => (byte)i)).ToArray();
            byte[] lzma = Enumerable.Range(0, 5000).Select(i => (byte)(i * 31 >> 3)).ToArray();
            var archive = new NorvinoCompressor();
            archive.CreateNewArchive();
            archive.CompressMethod = CompressMethod.NorvinoRle;
            archive.AddFile("rle.bin", rle);
            archive.CompressMethod = CompressMethod.SevenZip;
            archive.AddFile("Lzma.Bin", lzma);

            var reader = new NorvinoCompressor { ArchiveData = archive.ArchiveData };
            Assert.Equal(lzma, reader.ExtractFile("lzma.bin"));
            Assert.Equal(rle, reader.ExtractFile("RLE.BIN"));
            Assert.Null(reader.ExtractFile("missing.bin"));
        }
    }
}
