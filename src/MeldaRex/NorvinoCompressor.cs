using System;
using System.Collections.Generic;
using System.Text;
using LordeNo;
using System.Windows.Forms;


namespace MeldaRex 
{
    class NorvinoCompressor
    {
        public const int Obvavia_Rle = 1;
        public const int Seven_Zip = 2;

        public string ErrorMessage = "";
        public byte[] ArchiveData = null; // Komprimované data
        public byte CompressMethod = Seven_Zip;
        public string EncryptKey = "YOUR_ENCRYPT_KEY";

        private int POS;
        private static byte[] dIN;
        
        
        ///<summary> Přidá soubor do archivu
        ///<para>Vrací kompresní poměr !!!! => KOMPRIMOVANÁ VELIKOST / ORIGINÁLNÍ VELIKOST !!!! </para>
        ///</summary>
        public int AddFile(string Name,byte[]Data)
        {
            // The name is stored XOR-scrambled with EncryptKey; the length written is the byte
            // count of the UTF-8 name, not its character count.
            byte[] byteName = Encoding.UTF8.GetBytes(Name);
            // The original length is kept before Data is replaced by its compressed form, because
            // the record header and the returned ratio both need it.
            int OrgLenght = Data.Length;
            // Komprimace
            if (CompressMethod==MeldaRex.CompressMethod.NorvinoRle)
            {
                Data = NorvinoZxCompressV3(Data);
            }
            else if (CompressMethod == MeldaRex.CompressMethod.SevenZip)
            {
                Data = SevenZip.Compression.LZMA.SevenZipHelper.Compress(Data);
            }
            // Doplnění  o file info
            ArchiveData = ByteAdd(ArchiveData, (ushort)byteName.Length);
            // NorvinoEncrypt XORs the array in place and returns that same array, so byteName
            // itself now holds the scrambled bytes.
            ArchiveData = ByteAdd(ArchiveData, NorvinoEncrypt(byteName, EncryptKey));
            ArchiveData = ByteAdd(ArchiveData,CompressMethod);
            ArchiveData = ByteAdd(ArchiveData,OrgLenght);
            ArchiveData = ByteAdd(ArchiveData,Data.Length);
            ArchiveData = ByteAdd(ArchiveData, Data);
            // Test 
            byteName = NorvinoEncrypt(byteName, EncryptKey);
            string info = System.Text.Encoding.UTF8.GetString(byteName);
            // Inputs under 100 bytes take this branch, which gives the same ratio. An empty file
            // reports a ratio of 0.
            if (OrgLenght < 100)
                return (OrgLenght == 0) ? 0 : (Data.Length * 100) / OrgLenght;
            // The ratio is a percentage of compressed size to original size. For example, 250
            // compressed bytes from 1000 original bytes gives 250 * 100 / 1000 = 25.
            return (Data.Length * 100) / OrgLenght;
        }

        /// <summary>
        /// Walks the records one by one and returns the decompressed data of the first name that
        /// matches, ignoring case. It returns null once the end of ArchiveData is reached without a
        /// match.
        /// </summary>
        public byte[] ExtractFile(string Name)
        {
            POS = 8; // past the "MeldaRex" header that CreateNewArchive writes
            while (true)
            {
                if (POS >= ArchiveData.Length)
                    return null;
                //Získání INFO
                string fileName = GetName();
                byte CompMethod = GetByte();
                // The stored original length is read only to move past it; decompression does not
                // need it.
                GetInt();
                int dataLenght = GetInt();
                // Zkoumání shody
                bool Match = false;
                if (fileName.ToLower() == Name.ToLower())
                    Match = true;
                // Extrakce / Posun v datech
                if (Match)
                {
                    byte[] Data = GetData(dataLenght);
                    if (CompMethod == MeldaRex.CompressMethod.NorvinoRle)
                    {
                        Data = NorvinoZxDecompressV3(Data);
                    }
                    else if (CompMethod == MeldaRex.CompressMethod.SevenZip)
                    {
                        Data = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(Data);
                    }
                    return Data;
                    
                }
                else
                    POS +=dataLenght;
            }
        }

        private byte[] GetData(int Lenght)
        {
            byte[] Data = new byte[Lenght];
            for (int cnt =0;cnt<Data.Length;cnt++)
            {
                Data[cnt] = ArchiveData[POS];
                POS++;
            }
            return Data;
        }

        private byte GetByte()
        {
            byte Data = ArchiveData[POS];
            POS++;
            return Data;
        }

        /// <summary>
        /// Reads a 4-byte int with BitConverter, which uses the platform byte order. This matches
        /// how ByteAdd wrote the value.
        /// </summary>
        private int GetInt()
        {
            POS+=4;
            int Data = BitConverter.ToInt32(ArchiveData,POS-4);
            return Data;
        }

        private string GetName()
        {
            // The 16-bit length is read low byte first, matching BitConverter.GetBytes(ushort) in
            // ByteAdd on a little-endian machine.
            int Lenght = (ArchiveData[POS]) + (ArchiveData[(POS) + 1] * 256);
            POS+=2;
            byte[] byteData = new byte[Lenght];
            for (int cnt = 0; cnt < byteData.Length; cnt++)
            {
                byteData[cnt] = ArchiveData[POS];
                POS++;
            }
            // XOR with the same key reverses the scrambling, so the encrypt routine also serves as
            // decrypt.
            byteData = NorvinoEncrypt(byteData, EncryptKey);
            return System.Text.Encoding.UTF8.GetString(byteData);
        }

        public void CreateNewArchive()
        {
            ArchiveData = ASCIIEncoding.UTF8.GetBytes("MeldaRex");
        }


        // Regions přidávání bytů do bytového pole
        //------------------------------------------
        #region REGION_BYTE_ADD

        public static byte[] ByteAdd(byte[] Data, byte[] AddData)
        {
            byte[] BytesOut = new byte[Data.Length + AddData.Length];
            Data.CopyTo(BytesOut, 0);
            AddData.CopyTo(BytesOut, Data.Length);
            return BytesOut;
        }

        public static byte[] ByteAdd(byte[] Data, byte ByteData)
        {
            byte[] AddData = new byte[1];
            AddData[0] = ByteData;
            return ByteAdd(Data, AddData);
        }
        public static byte[] ByteAdd(byte[] Data, ushort Value)
        {
            byte[] AddData = BitConverter.GetBytes(Value);
            return ByteAdd(Data, AddData);
        }
        public static byte[] ByteAdd(byte[] Data, int Value)
        {
            byte[] AddData = BitConverter.GetBytes(Value);
            return ByteAdd(Data, AddData);
        }
        #endregion

        // Funkce pro encryp
        //------------------
        public static byte[] NorvinoEncrypt(byte[] Data, string Key)
        {
            int Pos = 0; byte[] KeyByte;
            KeyByte = UTF8Encoding.UTF8.GetBytes(Key);
            for (int cnt = 0; cnt < Data.Length; cnt++)
            {
                Data[cnt] = (byte)(Data[cnt] ^ (KeyByte[Pos]));
                Pos++;
                if (Pos == KeyByte.Length)
                {
                    Pos = 0;
                }
            }
            return Data;
        }

        /// <summary>
        ///  Komprimace Data kompatibilní s NorvinoEngine, ZX Kompresí V1
        /// </summary>
        public static byte[] NorvinoZxCompressOLD(byte[] DataIn)
        {
            // Output is sized at four times the input to leave headroom for control bytes.
            byte[] DataOut = new byte[DataIn.Length * 4];
            int INCNT = 0; int OUTCNT = 0;
            while (INCNT < DataIn.Length)
            {
                // Zkoumání na stejné bloky
                int DataByte = DataIn[INCNT]; INCNT++;
                // A run is coded only when at least three equal bytes follow each other. Shorter
                // repeats go into a literal block.
                if ((INCNT < (DataIn.Length - 1)) && (DataByte == DataIn[INCNT]) && (DataByte == DataIn[INCNT + 1]))
                {
                    // Zjištení jak dlouhý je stejný blok
                    int Delka = -1;
                    // Delka starts at -1, so after this loop the run length is Delka + 2, the
                    // count that the decompressor rebuilds.
                    while ((INCNT < DataIn.Length) && (DataByte == DataIn[INCNT]))
                    {
                        INCNT++; Delka++;
                    }

                    // Zápis bloků
                    do
                    {
                        int DELKA = Delka;
                        // Run chunks are capped at 126 because 127 | 128 would produce 0xFF, the
                        // end marker. Each capped chunk covers 128 bytes, which is why 128 is
                        // subtracted. A single byte left over is too short for a run and is coded
                        // again from the input.
                        if (DELKA > 126)
                        {
                            DELKA = 126;
                            Delka -= 128;
                            if (Delka == -1) INCNT--;
                        }
                        else
                        {
                            Delka = -1;
                        }
                        DataOut[OUTCNT] = (byte)((DELKA) | 128); OUTCNT++;
                        DataOut[OUTCNT] = (byte)DataByte; OUTCNT++;
                    } while (Delka >= 0);
                }
                else
                {
                    int Delka = 0; int NextBlok = INCNT - 1;
                    // 256 can never equal a byte value, so the first input byte cannot count as
                    // the start of a run.
                    DataByte = 256; bool Pokracovat = true;
                    while ((INCNT < DataIn.Length) && (Pokracovat != false))
                    {
                        if (((INCNT + 1) < DataIn.Length) && (DataByte == DataIn[INCNT]) && (DataByte == DataIn[INCNT + 1]))
                        {
                            Pokracovat = false;
                        }
                        else
                        {
                            DataByte = DataIn[INCNT];
                            INCNT++;
                            Delka++;
                        }

                    }
                    // When the scan stopped at the start of a run rather than at the end of the
                    // input, the byte just counted belongs to that run, so it is taken off the
                    // literal length.
                    if (INCNT != DataIn.Length)
                    {
                        Delka--;
                    }
                    // The scan only measured the literal block; INCNT is rewound to the block
                    // start so the bytes can be copied out.
                    INCNT = NextBlok;
                    do
                    {
                        int DELKA = Delka;
                        // A literal control byte holds at most 127, meaning 128 bytes, so longer
                        // literal blocks are split into chunks of 128.
                        if (DELKA > 127)
                        {
                            DELKA = 127;
                            Delka -= 128;
                        }
                        else
                        {
                            Delka = -1;
                        }
                        DataOut[OUTCNT] = (byte)(DELKA); OUTCNT++;
                        for (int j = DELKA; j >= 0; j--)
                        {
                            DataOut[OUTCNT] = DataIn[INCNT]; OUTCNT++;
                            INCNT++;
                        }
                    } while (Delka >= 0);
                }
            }
            DataOut[OUTCNT] = 0xFF; OUTCNT++;
            byte[] DataOut2 = new byte[OUTCNT];
            for (int j = 0; j < OUTCNT; j++)
            {
                DataOut2[j] = DataOut[j];
            }
            return DataOut2;
        }


        /// <summary>
        ///  Komprimace Data tuned for NorvinoObrazovky ;o)
        /// </summary>
        /// <param name="DataIn"></param>
        /// <param name="OldData"></param>
        public static byte[] NorvinoZxCompressVideo(byte[] DataIn, byte[] OldData)
        {
            if (DataIn.Length != OldData.Length)
                return null;
            byte[] DataOut = new byte[DataIn.Length * 4];
            int INCNT = 0; int OUTCNT = 0;
            while (INCNT < DataIn.Length)
            {
                int cntOlddata = -1;
                // cntOlddata ends as the number of unchanged bytes minus one.
                while ((INCNT < DataIn.Length) && (OldData[INCNT] == DataIn[INCNT]))
                {
                    cntOlddata++;
                    INCNT++;
                }
                if (cntOlddata >= 0)
                {
                    do
                    {
                        int DELKA = cntOlddata;
                        // Counts are capped at 62 so that 0xC0 | n never reaches 0xFF, the end
                        // marker. Each capped chunk covers 63 bytes.
                        if (DELKA > 62)
                        {
                            DELKA = 62;
                            cntOlddata -= 63;
                        }
                        else
                        {
                            cntOlddata = -1;
                        }
                        DataOut[OUTCNT] = (byte)(DELKA | 128 | 64); OUTCNT++;
                    } while (cntOlddata >= 0);

                }
                // The input may end inside an unchanged stretch. In that case nothing is left to
                // code as a run or literal.
                if (INCNT >= DataIn.Length)
                    break;
                    
                // Zkoumání na stejné bloky
                int DataByte = DataIn[INCNT]; INCNT++;
                if ((INCNT < (DataIn.Length - 1)) && (DataByte == DataIn[INCNT]) && (DataByte == DataIn[INCNT + 1]))
                {
                    // Zjištení jak dlouhý je stejný blok
                    int Delka =-1;
                    while ((INCNT < DataIn.Length) && (DataByte == DataIn[INCNT])) 
                    {
                        INCNT++;Delka++;
                    } 
                    
                    // Zápis bloků
                    do
                    {
                        int DELKA = Delka;
                        // Runs here also stop at 62, so a run control byte keeps bit 6 clear and
                        // cannot be read as an unchanged-data marker. A single byte left over is
                        // coded again from the input.
                        if (DELKA > 62)
                        {
                            DELKA = 62;
                            Delka -= 64;
                            if (Delka == -1) INCNT--;
                        }
                        else
                        {
                            Delka = -1;
                        }
                        DataOut[OUTCNT] = (byte)((DELKA) | 128);OUTCNT++; 
                        DataOut[OUTCNT] = (byte)DataByte; OUTCNT++;
                    } while (Delka >=0);
                }
                else
                {
                    int Delka = 0; int NextBlok = INCNT -1; 
                    DataByte = 256;bool Pokracovat = true;
                    while ((INCNT < DataIn.Length) && (Pokracovat != false))
                    {
                        if (((INCNT+1) < DataIn.Length) && (DataByte == DataIn[INCNT]) && (DataByte == DataIn[INCNT + 1]))
                        {
                            Pokracovat = false;
                        }
                        else
                        {
                            DataByte = DataIn[INCNT];
                            INCNT++;
                            Delka++;
                        }
                        
                    }
                    if (INCNT != DataIn.Length)
                    {
                        Delka--;
                    }
                    INCNT = NextBlok;
                    do
                    {
                        int DELKA = Delka;
                        if (DELKA > 127)
                        {
                            DELKA = 127;
                            Delka -=128;
                        }
                        else
                        {
                            Delka = -1;
                        }
                        DataOut[OUTCNT] = (byte)(DELKA); OUTCNT++;
                        for (int j = DELKA; j >= 0; j--)
                        {
                            DataOut[OUTCNT] = DataIn[INCNT]; OUTCNT++;
                            INCNT++;
                        }
                    } while (Delka >= 0);
                }
            }
            DataOut[OUTCNT] = 0xFF; OUTCNT++;
            byte[] DataOut2 = new byte[OUTCNT];
            for (int j = 0; j < OUTCNT; j++)
            {
                DataOut2[j] = DataOut[j];
            }
            return DataOut2;
        }

        /// <summary>
        /// Dekomprimace byte[] , kompatibilní s NorvinoEngine, ZX Kompresí V2
        /// </summary>
        public static byte[] NorvinoZxDecompressV2(byte[] Data)
        {
            // Pro dekomprimaci bere rovnou ukazatele na Data; nedělá si kopii jako prasátko ;O)

            byte[] OUTData = new byte[65536];
            int INCNT = 0; int OUTCNT = 0;
            while (Data[INCNT] != 0xFF)
            {
                // Načtení čísla
                int cislo = Data[INCNT++];
                // komprimovan? znak
                if ((cislo & 128) == 128)
                {
                    cislo &= 127;
                    for (; cislo >= 0; cislo--)
                    {
                        OUTData[OUTCNT++] = Data[INCNT++];
                    }

                }
                // Byly zalozeny stejna data
                else
                {
                    int ADR = 0;
                    if ((cislo & 64) == 64)
                    {
                        ADR = Data[INCNT++] << 8;
                        ADR += Data[INCNT++];
                        ADR = OUTCNT - ADR; //toto je normalni
                        cislo &= 63;
                    }
                    else
                    {
                        ADR = Data[INCNT++] + 1;
                        ADR = OUTCNT - ADR; //toto je normalni
                    }
                    cislo *= 2; cislo += 4;// toto je normalni
                    for (; cislo > 0; cislo--)
                    {
                        // Copies one byte at a time, so a distance shorter than the length repeats
                        // the recent bytes. This is what lets a back-reference express a run.
                        OUTData[OUTCNT++] = OUTData[ADR++];
                    }
                }
            }
            byte[] DataOut2 = new byte[OUTCNT];
            for (int j = 0; j < OUTCNT; j++)
            {
                DataOut2[j] = OUTData[j];
            }
            return DataOut2;
        }

        /// <summary>
        /// Dekomprimace byte[] , ZX Kompresí V3 kompatibilní s NorvinoEngine
        /// </summary>
        public static byte[] NorvinoZxDecompressV3(byte[] Data)
        {
            // Pro dekomprimaci bere rovnou ukazatele na Data; nedělá si kopii jako prasátko ;O)

            byte[] OUTData = new byte[65536];
            int INCNT = 0; int OUTCNT = 0;
            while ( Data[INCNT] != 0xFF )
            {
                // One record writes at most 8191 bytes, so the buffer grows before it could overflow.
                if (OUTCNT + 8191 > OUTData.Length) Array.Resize(ref OUTData, OUTData.Length * 2);
                // Načtení čísla
                int cislo = Data[INCNT++];
                // komprimovan? znak
                if ((cislo & 128) == 128)
                {
                    cislo &= 127;
                    for (; cislo >= 0; cislo--)
                    {
                        OUTData[OUTCNT++] = Data[INCNT++];
                    }

                }
                // Byly zalozeny stejna data
                else
                {
                    int ADR = 0;
                    int Lenght = 0;
                    if ((cislo & 32) == 32)
                    {
                        // The long form stores the exact length with no offset, so the compressor
                        // writes SD itself rather than SD - 3.
                        Lenght = ((cislo & 31) << 8);
                        Lenght |= Data[INCNT++];
                    }
                    else
                    {
                        Lenght = (cislo & 31)+3 ;
                    }
                    if ((cislo & 64) == 64)
                    {
                        // The distance is read high byte first, the order in which the compressor
                        // writes it.
                        ADR = Data[INCNT++] << 8;
                        ADR += Data[INCNT++];
                        ADR = OUTCNT - ADR; //toto je normalni
                        cislo &= 63;
                    } 
                    else
                    {
                        ADR = Data[INCNT++] + 1;
                        ADR = OUTCNT - ADR; //toto je normalni
                    }
                    while (Lenght>0)
                    {
                        OUTData[OUTCNT++] = OUTData[ADR++];
                        Lenght--;
                    }
                }
            }
            byte[] DataOut2 = new byte[OUTCNT];
            for (int j = 0; j < OUTCNT; j++)
            {
                DataOut2[j] = OUTData[j];
            }
            return DataOut2;
        }

        /// <summary>
        /// Komprimace Data kompatibilní s NorvinoEngine, ZX Kompresí V2
        /// </summary>
        public static byte[] NorvinoZxCompressV2(byte[] Data)
        {
            dIN = Data;
            byte[] Term = new byte[65536];
            int OUTCNT = 0;
            int CNT = 0;
            int INBLOCK = 0;
            int INPOS = 1;
            int OUTBLOCK = 0;
            int OUTPOS = 1;
            int SD,PD;
            int SD3;
            int DD = 0;
            int LITERAL;
            int CP=0;
            while(CNT<dIN.Length)
            {
                CP++;
                // Keeps the Windows Forms message loop running during long compressions. Event
                // handlers can therefore run in the middle of this method.
                Application.DoEvents();
               // Zkoumání na opakovaní se v poli
              SD= VyhledatBlokV2(CNT, CNT - 1,out INBLOCK,out INPOS);
              OUTPOS = INPOS;
              OUTBLOCK = INBLOCK;
              if (SD == -1)
              {
                  // With no match, everything to the end of the input becomes literals.
                  INPOS = dIN.Length; INBLOCK = CNT;
              }
              // Keeps looking further back from the found match start for another match at the
              // same position, and keeps the longest one.
              while (true) // Hledání zdali v předchozí informaci nemám delší "stejný blok"
              {
                  SD3 = VyhledatBlokV2(OUTPOS, OUTBLOCK - 1, out OUTBLOCK, out OUTPOS);
                  if (OUTPOS == INPOS)
                  {
                      if (SD3 > SD)
                      {
                          INPOS = OUTPOS; INBLOCK = OUTBLOCK; SD = SD3;
                      }
                  }
                  else
                      break;
              }
                // Pokud nemám nic hledám další predchozi blok
              if (INPOS == -1)
              {
                  INPOS = dIN.Length; INBLOCK = CNT;
              }


                DD = INPOS - INBLOCK;
                // Nalezl jsem nějaký shodný blok
                if (INPOS != CNT)
                {

                    LITERAL = INPOS - CNT;
                    while (LITERAL >127)
                    {
                        // 254 is 128 + 126, a literal block of 127 bytes; the control byte never
                        // reaches 0xFF.
                        Term[OUTCNT++] = 254;
                        for (PD = 0; PD < 127; PD++)
                        {
                            
                            Term[OUTCNT++] = dIN[CNT++];
                            LITERAL--;
                        }
                        
                    }
                    if (LITERAL > 0)
                    {
                        Term[OUTCNT++] = (byte)((LITERAL - 1) + 128);
                        for (; LITERAL > 0; LITERAL--)
                        {
                            Term[OUTCNT++] = dIN[CNT++];
                            
                        }
                    }

                }

                if (SD != -1)
                {
                    // Moves past the matched bytes.
                    CNT = INPOS + SD;
                    if (SD > 0) // Zapíšu tedy i záznam o opakuji se datech
                    {
                        // Distances 1 to 256 fit the short form as DD - 1.
                        if (DD < 257)
                        {
                            // SD is even, between 4 and 130, so (SD - 4) / 2 fits in 0..63. For
                            // example, SD = 10 gives 3.
                            Term[OUTCNT++] = (byte)(((SD) - 4) / 2);
                            Term[OUTCNT++] = (byte)(DD - 1);
                        }
                        else
                        {
                            Term[OUTCNT++] = (byte)(0x40 + (((SD) - 4) / 2));
                            Term[OUTCNT++] = (byte)((DD >> 8) & 0xFF);
                            Term[OUTCNT++] = (byte)(DD & 0xFF);
                        }
                    }
                }
                
            }
            // 0xFF ends the stream. Literal control bytes stop at 0xFE and back-reference control
            // bytes stay below 0x80, so the end marker cannot appear as a control byte.
            Term[OUTCNT++] = 0xFF;
            byte[] Data2 = new byte[OUTCNT];
            for (int i = 0; i < Data2.Length; i++)
            {
                Data2[i] = Term[i];
            }
            dIN = null;
            Term = null;
            return Data2;
        }

        /// <summary>
        /// Prohledává pole data a hledá stejné opakování bytů v poli data
        /// </summary>
        /// <param name="POS">Pozice v data od které se hledá</param>
        /// <param name="Start">Pozice od které se mají začít hledat opakování</param>
        /// <param name="POSin">Pozice začátku shodného bloku v data</param>
        /// <param name="POSout">Pozice konce shodného bloku v data</param>
        /// <returns>Délku nalezené shody, pokud nenašel nic vrací -1</returns>
        private static int VyhledatBlokV2(int POS, int Start, out int POSin, out int POSout)
        {
            int END = -1; int Position = POS; int Seeking = Start;
            try
            {
                // dIN[Position] throws once Position passes the end of the input. The catch below
                // turns that into the -1 result.
                while ((Seeking >= 0) && (dIN[Position] != dIN[Seeking]))
                    Seeking--;
                while (true)
                {
                    //Zkotroluji zda jsem nenalezl pozici v ktere by se nemohlo pokračovat v průbehu shody
                    if (Seeking < 0) //Pokud ano (tato situace nastava pokud jsou na začátku data stejná)
                    {
                        Position = Position + 1; // Tak posunu pozici v data od níž se hledá shoda
                        Seeking = Position - 1; // a JSEM NA STARTU hledání opakování v data
                    }
                    else // Pokud jsem našel shodu? v data 
                    {
                        if (Seeking >= dIN.Length)
                        {
                            POSin = -1; POSout = -1; return -1;
                        }
                        // Counted from the first byte, which the decompressor copies too.
                        END = 0; //Délka nalezené shody
                        // Lengths are capped at 130, the largest even value that (SD - 4) / 2 can
                        // store in six bits.
                        while ((Position + (END)) < dIN.Length // Zkouším zda nemám stejnámí hodnoty v Data
                            && dIN[Position + END] == dIN[Seeking + END]
                            && END < 130)
                            END++;

                        // Zkoumám délku shody
                        if (END >= 4) //Opakuje se více než 4 bytů v poli? 
                        {
                            break; // TAK Můžu už konečně zpřetvárniit data :oD
                        }
                        Seeking = Seeking - 1; //pokud Ne dál :(              
                    }
                }
                POSin = Seeking; POSout = Position;
                // The V2 format only stores even lengths, so an odd match length is shortened by
                // one.
                if ((END & 1) == 1)
                    END -= 1;
                return END;
            }
            catch { }
            POSin = -1;
            POSout = -1;
            return -1;
        }

        /// <summary>
        /// Komprimace Data kompatibilní s NorvinoEngine, ZX Kompresí V3
        /// </summary>
        public static byte[] NorvinoZxCompressV3(byte[] Data)
        {
            dIN = Data;
            // Literals cost one control byte per 127 bytes and a back-reference is never longer
            // than the bytes it stands for, so twice the input plus the end marker always fits.
            byte[] Term = new byte[Data.Length * 2 + 1];
            int OUTCNT = 0;
            int CNT = 0;
            int INBLOCK = 0;
            int INPOS = 1;
            int OUTBLOCK = 0;
            int OUTPOS = 1;
            int SD, PD;
            int SD3;
            int DD = 0;
            int LITERAL;
            int CP = 0;
            while (CNT < dIN.Length)
            {
                CP++;
                Application.DoEvents();
                // Zkoumání na opakovaní se v poli
                SD = VyhledatBlokV3(CNT, CNT - 1, out INBLOCK, out INPOS);
                OUTPOS = INPOS;
                OUTBLOCK = INBLOCK;
                if (SD == -1)
                {
                    if (dIN == null)
                        return null;
                    INPOS = dIN.Length; INBLOCK = CNT;
                }
                while (true) // Hledání zdali v předchozí informaci nemám delší "stejný blok"
                {
                    SD3 = VyhledatBlokV3(OUTPOS, OUTBLOCK - 1, out OUTBLOCK, out OUTPOS);
                    if (OUTPOS == INPOS)
                    {
                        if (SD3 > SD)
                        {
                            INPOS = OUTPOS; INBLOCK = OUTBLOCK; SD = SD3;
                        }
                    }
                    else
                        break;
                }
                // Pokud nemám nic hledám další predchozi blok
                if (INPOS == -1)
                {
                    INPOS = dIN.Length; INBLOCK = CNT;
                }


                DD = INPOS - INBLOCK;
                // Nalezl jsem nějaký shodný blok
                if (INPOS != CNT)
                {

                    LITERAL = INPOS - CNT;
                    while (LITERAL > 127)
                    {
                        Term[OUTCNT++] = 254;
                        for (PD = 0; PD < 127; PD++)
                        {

                            Term[OUTCNT++] = dIN[CNT++];
                            LITERAL--;
                        }

                    }
                    if (LITERAL > 0)
                    {
                        Term[OUTCNT++] = (byte)((LITERAL - 1) + 128);
                        for (; LITERAL > 0; LITERAL--)
                        {
                            Term[OUTCNT++] = dIN[CNT++];

                        }
                    }

                }

                if (SD != -1)
                {
                    CNT = INPOS + SD;
                    if (SD > 0) // Zapíšu tedy i záznam o opakuji se datech
                    {
                        if (DD < 257)
                        {
                            // SD is at least 4, so SD - 3 falls in 1..31 and fits the five length
                            // bits with bit 5 clear.
                            if (SD < 35)
                            {
                                Term[OUTCNT++] = (byte)(SD - 3);
                                Term[OUTCNT++] = (byte)(DD - 1);
                            }
                            else
                            {
                                // The long form stores the 13-bit SD with bit 5 as the marker. For
                                // example, SD = 100 at distance 300 is written as 0x60 0x64 0x01
                                // 0x2C.
                                Term[OUTCNT++] = (byte)(0x20 | ((SD) >> 8));
                                Term[OUTCNT++] = (byte)(((SD)) & 0xFF);
                                Term[OUTCNT++] = (byte)(DD - 1);
                            }
                        }
                        else
                        {
                            if (SD < 35)
                            {
                                Term[OUTCNT++] = (byte)(0x40 + (SD - 3));
                                Term[OUTCNT++] = (byte)((DD >> 8) & 0xFF);
                                Term[OUTCNT++] = (byte)(DD & 0xFF);
                            }
                            else
                            {
                                Term[OUTCNT++] = (byte)(0x60 + ((SD) >> 8));
                                Term[OUTCNT++] = (byte)(((SD)) & 0xFF);
                                Term[OUTCNT++] = (byte)((DD >> 8) & 0xFF);
                                Term[OUTCNT++] = (byte)(DD & 0xFF);
                            }
                        }
                    }
                }

            }
            Term[OUTCNT++] = 0xFF;
            byte[] Data2 = new byte[OUTCNT];
            for (int i = 0; i < Data2.Length; i++)
            {
                Data2[i] = Term[i];
            }
            dIN = null;
            Term = null;
            return Data2;
        }

        /// <summary>
        /// Prohledává pole data a hledá stejné opakování bytů v poli data
        /// </summary>
        /// <param name="POS">Pozice v data od které se hledá</param>
        /// <param name="Start">Pozice od které se mají začít hledat opakování</param>
        /// <param name="POSin">Pozice začátku shodného bloku v data</param>
        /// <param name="POSout">Pozice konce shodného bloku v data</param>
        /// <returns>Délku nalezené shody, pokud nenašel nic vrací -1</returns>
        private static int VyhledatBlokV3(int POS, int Start, out int POSin, out int POSout)
        {
            int END = -1; int Position = POS; int Seeking = Start;
            try
            {
                while ((Seeking >= 0) && (dIN[Position] != dIN[Seeking]))
                    Seeking--;
                while (true)
                {
                    //Zkotroluji zda jsem nenalezl pozici v ktere by se nemohlo pokračovat v průbehu shody
                    // The distance is stored in 16 bits, so a match further back than 65535 is not taken.
                    if (Seeking < 0 || Position - Seeking > 65535) //Pokud ano (tato situace nastava pokud jsou na začátku data stejná)
                    {
                        Position = Position + 1; // Tak posunu pozici v data od níž se hledá shoda
                        Seeking = Position - 1; // a JSEM NA STARTU hledání opakování v data
                    }
                    else // Pokud jsem našel shodu? v data 
                    {
                        if (Seeking >= dIN.Length)
                        {
                            POSin = -1; POSout = -1; return -1;
                        }
                        // Counted from the first byte, which the decompressor copies too.
                        END = 0; //Délka nalezené shody
                        while ((Position + (END)) < dIN.Length // Zkouším zda nemám stejnámí hodnoty v Data
                            && dIN[Position + END] == dIN[Seeking + END]
                            && END < 8191)
                            END++;

                        // Zkoumám délku shody
                        if (END >= 4) //Opakuje se více než 4 bytů v poli? 
                        {
                            break; // TAK Můžu už konečně zpřetvárniit data :oD
                        }
                        Seeking = Seeking - 1; //pokud Ne dál :(              
                    }
                }
                POSin = Seeking; POSout = Position;
                return END;
            }
            catch { }
            POSin = -1;
            POSout = -1;
            return -1;
        }

        /// <summary>
        ///  Dekomprimace byte[] , kompatibilní s NorvinoEngine, ZX Kompresí V1
        /// </summary>
        public static byte[] NorvinoZxDecompressOLD(byte[] DataIn)
        {
            // Pro dekomprimaci bere rovnou ukazatele na Data; nedělá si kopii jako prasátko ;O)

            byte[] DataOut = new byte[65536];
            int INCNT = 0; int OUTCNT = 0;
            while (INCNT < DataIn.Length)
            {
                // Načtení čísla
                int cislo = DataIn[INCNT];
                if (cislo == 0xFF)
                    break;
                INCNT++;
                // komprimovan? znak
                if (cislo < 128)
                {
                    do
                    {
                        DataOut[OUTCNT] = DataIn[INCNT]; OUTCNT++;
                        INCNT++;
                        cislo--;
                    }
                    while (cislo >= 0);
                }
                // Byly zalozeny stejna data
                else
                {
                    cislo &= 127;
                    byte Data = DataIn[INCNT];
                    INCNT++;
                    // One copy is written here and cislo + 1 more in the loop below, giving
                    // (control & 127) + 2 bytes in total.
                    DataOut[OUTCNT] = Data; OUTCNT++;
                    for (; cislo >= 0; cislo--)
                    {
                        DataOut[OUTCNT] = Data; OUTCNT++;
                    }
                }
            }

            byte[] DataOut2 = new byte[OUTCNT];
            for (int j = 0; j < OUTCNT; j++)
            {
                DataOut2[j] = DataOut[j];
            }
            return DataOut2;
        }
    }

    class ErrorMessage
    {
        public static int OK = 0;
        public static int Error = 1;
    }

    /// <summary>
    /// The values stored in an archive record's method byte. They must stay stable for existing
    /// archives to extract.
    /// </summary>
    public class CompressMethod
    {
        public static byte None = 0;
        public static byte NorvinoRle = 1;
        public static byte SevenZip = 2;
    }
}
