/*
 * Compresses a byte buffer with LZMA into a file in an MB03 folder under the application data
 * path. The constructor creates the folder if needed and stores the buffer and name. Start then
 * writes the coder properties, the uncompressed length and the compressed data, in that order.
 */
using System;
using System.Text;

using System.IO;

using SevenZip;
using SevenZip.Compression.LZMA;

using System.Windows.Forms;

namespace LordeNo
{
    public class BackgroundMemDumpSave
    {
        public byte[] Data = new byte[0];
        public string Filename = "";

        public BackgroundMemDumpSave(byte[] Data, string Filename)
        {
            if (!Directory.Exists(ZXspectrumForm.AppDataPath + "MB03"))
            {
                Directory.CreateDirectory(ZXspectrumForm.AppDataPath + "MB03");
            }

            this.Data = Data;
            this.Filename = Filename;
        }

        public void Start()
        {

            CoderPropID[] propIDs = 
			{
				CoderPropID.DictionarySize,
				CoderPropID.PosStateBits,
				CoderPropID.LitContextBits,
				CoderPropID.LitPosBits,
                CoderPropID.Algorithm
			};

            // These values pair by position with propIDs: dictionary size 1 << 16 = 65536 bytes,
            // then 2, 3, 0 and 0.
            object[] properties = 
			{
				1 << 16,
				2,
				3,
				0,
                0
			};

            SevenZip.Compression.LZMA.Encoder encoder = new SevenZip.Compression.LZMA.Encoder();

            MemoryStream inStream = new MemoryStream(this.Data);
            FileStream outStream = new FileStream(ZXspectrumForm.AppDataPath + "MB03\\" + this.Filename, FileMode.Create);

            encoder.SetCoderProperties(propIDs, properties);
            encoder.WriteCoderProperties(outStream);
            // The length is written as the 8 bytes of a long, between the properties and the data,
            // so a reader knows how many bytes to decode.
            outStream.Write(System.BitConverter.GetBytes(inStream.Length), 0, 8);
            encoder.Code(inStream, outStream, inStream.Length, -1, null);

            outStream.Flush();
            outStream.Close();
        }

    }
}
