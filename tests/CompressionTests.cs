/*
 * Round-trips data through NorvinoCompressor in three ways. An archive holds one file stored with
 * each method and is read back by a second compressor given only ArchiveData. An RLE archive holds
 * a repeat farther apart than 16 bits can count. The static RLE forms round-trip, and the video
 * form's exact bytes are checked at its run limits.
 */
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
            // A run of 300 equal bytes, then 200 distinct ones, so both runs and literals occur.
            byte[] rle = Enumerable.Repeat((byte)7, 300).Concat(Enumerable.Range(0, 200).Select(i => (byte)i)).ToArray();
            byte[] lzma = Enumerable.Range(0, 5000).Select(i => (byte)(i * 31 >> 3)).ToArray();
            var archive = new NorvinoCompressor();
            archive.CreateNewArchive();
            archive.CompressMethod = CompressMethod.NorvinoRle;
            archive.AddFile("rle.bin", rle);
            // The method is switched between the two AddFile calls, so each file is stored with a
            // different one.
            archive.CompressMethod = CompressMethod.SevenZip;
            archive.AddFile("Lzma.Bin", lzma);

            var reader = new NorvinoCompressor { ArchiveData = archive.ArchiveData };
            // Names are asked for in a different letter case from the one they were added with.
            Assert.Equal(lzma, reader.ExtractFile("lzma.bin"));
            Assert.Equal(rle, reader.ExtractFile("RLE.BIN"));
            Assert.Null(reader.ExtractFile("missing.bin"));
        }

        [Fact]
        public void RleArchiveKeepsAFileOver64K()
        {
            // Bytes that hardly repeat, then their first eight again, 65600 bytes further on.
            byte[] big = new byte[65608];
            new System.Random(1).NextBytes(big);
            // The first eight bytes recur at offset 65600, more than 65535 bytes back.
            System.Array.Copy(big, 0, big, 65600, 8);
            var archive = new NorvinoCompressor();
            archive.CreateNewArchive();
            archive.CompressMethod = CompressMethod.NorvinoRle;
            archive.AddFile("big.bin", big);

            Assert.Equal(big, new NorvinoCompressor { ArchiveData = archive.ArchiveData }.ExtractFile("big.bin"));
        }

        [Fact]
        public void RleFormsKeepRunsAtTheirChunkLimitsAndMatchesFromTheirFirstByte()
        {
            byte[] run129 = Enumerable.Repeat((byte)5, 129).Concat(new byte[] { 1, 2 }).ToArray();
            Assert.Equal(run129, NorvinoCompressor.NorvinoZxDecompressOLD(NorvinoCompressor.NorvinoZxCompressOLD(run129)));
            // 65 changed bytes: a run of 64, then the last one as a literal.
            Assert.Equal(new byte[] { 0xBE, 5, 0x00, 5, 0xFF }, NorvinoCompressor.NorvinoZxCompressVideo(Enumerable.Repeat((byte)5, 65).ToArray(), new byte[65]));
            // 64 unchanged bytes: 63, then 1.
            Assert.Equal(new byte[] { 0xFE, 0xC0, 0xFF }, NorvinoCompressor.NorvinoZxCompressVideo(new byte[64], new byte[64]));
            // 2, 3, 4 follow 9 just as they followed 1, so a match taken one byte early would
            // decode wrong.
            byte[] lookalike = { 1, 2, 3, 4, 9, 2, 3, 4 };
            Assert.Equal(lookalike, NorvinoCompressor.NorvinoZxDecompressV2(NorvinoCompressor.NorvinoZxCompressV2(lookalike)));
        }
    }
}
