// Stand-in for the 7-Zip LZMA SDK classes that the emulator calls (namespaces SevenZip and
// SevenZip.Compression.LZMA). Only the called members exist; the LZMA work itself is done by the
// NuGet package SharpCompress. Data is kept in the LZMA-alone layout: 5 property bytes, the
// unpacked length as 8 little-endian bytes, then the compressed stream.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
    public enum CoderPropID
    {
        DictionarySize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        Algorithm,
        NumFastBytes,
        MatchFinder,
        EndMarker
    }

    /// <summary>Only ever passed as null: Code reports no progress.</summary>
    public interface ICodeProgress
    {
    }
}

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        private LzmaEncoderProperties Props = new LzmaEncoderProperties(false);
        private byte[] Header;

        /// <summary>Only the dictionary size is taken; SharpCompress uses lc=3, lp=0, pb=2.</summary>
        public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
        {
            for (int i = 0; i < propIDs.Length; i++)
                if (propIDs[i] == CoderPropID.DictionarySize)
                    Props = new LzmaEncoderProperties(false, (int)properties[i]);
        }

        public void WriteCoderProperties(Stream outStream)
        {
            using (var probe = new LzmaStream(Props, false, new MemoryStream()))
                Header = probe.Properties;
            outStream.Write(Header, 0, Header.Length);
        }

        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var packed = new MemoryStream();
            using (var lzma = new LzmaStream(Props, false, packed))
                inStream.CopyTo(lzma);
            byte[] data = packed.ToArray();
            outStream.Write(data, 0, data.Length);
        }
    }

    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] inputBytes)
        {
            var output = new MemoryStream();
            var encoder = new Encoder();
            encoder.WriteCoderProperties(output);
            output.Write(BitConverter.GetBytes((long)inputBytes.Length), 0, 8);
            encoder.Code(new MemoryStream(inputBytes), output, inputBytes.Length, -1, null);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] inputBytes)
        {
            byte[] props = new byte[5];
            Array.Copy(inputBytes, props, 5);
            long length = BitConverter.ToInt64(inputBytes, 5);
            var input = new MemoryStream(inputBytes, 13, inputBytes.Length - 13);
            byte[] result = new byte[length];
            using (var lzma = new LzmaStream(props, input, inputBytes.Length - 13, length))
            {
                int done = 0, n;
                while (done < length && (n = lzma.Read(result, done, (int)(length - done))) > 0) done += n;
            }
            return result;
        }
    }
}
