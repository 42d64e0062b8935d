/*
 * Runs background work for the emulator's software list and turns emulator memory into ZX Spectrum
 * tape and screen files. DownloaderThread fetches one entry of SoftList.Fronta on its own thread.
 * When the download matches the pending program's .dtx file, it decompresses it straight into
 * XNA.ExecuteProgram. SaveDB_Thread ticks once a second and, when its countdown reaches zero,
 * writes SoftList.LocalDB to disk as LZMA-packed text. SaveData captures the visible screen,
 * writes it as .scr, .scrc, .tap or an image, and wraps bytes into flagged, checksummed tape
 * blocks that can be joined into a TAP file.
 */
using System;
using System.Collections.Generic;


using System.Text;
using System.Windows.Forms;

namespace LordeNo
{
    /// <summary>
    /// Downloads one queue entry, chosen by Index into SoftList.Fronta, on a new thread and reports
    /// progress only through that entry's State field. Each access re-indexes the list instead of
    /// keeping a reference to the entry.
    /// </summary>
    class DownloaderThread
    {
        public int Index;
        public void Start()
        {
            System.Threading.Thread thread = new System.Threading.Thread(this.Run);
            thread.Start();
        }
        private void Run()
        {
            System.Threading.Thread.Sleep(100);
            SoftList.Fronta[Index].State = SoftList.StateDownloading;
            string Fil = SoftList.Fronta[Index].Filename;
            // Path and URL are both prefixes with the same Filename appended to each, so Path
            // needs its trailing separator for the file to land inside that folder.
            string path = SoftList.Fronta[Index].Path + Fil;
            System.Net.WebClient client = new System.Net.WebClient();
            try 
            {

                SoftList.Fronta[Index].State = SoftList.StateDownloading;
                if (System.IO.File.Exists(path)) { System.IO.File.Delete(path); }
                client.DownloadFile(SoftList.Fronta[Index].URL + Fil, path);
                client.Dispose();
                SoftList.Fronta[Index].State = SoftList.StateDownloaded;
                // Only the download named after the pending program's filename plus ".dtx" is
                // consumed here. Its bytes are LZMA-decompressed into ExecuteProgram.Details.Data
                // and the downloaded file is deleted; any other file stays where it was saved.
                if (SoftList.Fronta[Index].WriteDataForExecute && XNA.ExecuteProgram != null)
                {
                    if (XNA.ExecuteProgram.Details.Filename + ".dtx" == SoftList.Fronta[Index].Filename)
                    {
                        System.IO.FileStream FS = System.IO.File.OpenRead(path);
                        byte[] file = new byte[FS.Length];
                        FS.Position = 0;
                        FS.Read(file, 0, (int)(FS.Length));
                        FS.Close();
                        XNA.ExecuteProgram.Details.Data = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(file);
                        FS.Close();
                        System.IO.File.Delete(path);
                    }

                }
            }

            catch { SoftList.Fronta[Index].State = SoftList.StateError; client.Dispose(); }
        }

    }
    /// <summary>
    /// Debounces saves of the local program database: a countdown in seconds is lowered by a
    /// background loop and the database is written when it reaches zero.
    /// </summary>
    class SaveDB_Thread
    {
        /// <summary>
        /// Setting Close ends Run's loop after its current one-second sleep.
        /// </summary>
        public bool Close = false;
        /// <summary>
        /// -1 means no save is pending; a positive value is the number of one-second ticks left
        /// before the save.
        /// </summary>
        public int SaveDB_timer = -1;
        public void Start()
        {
            System.Threading.Thread thread = new System.Threading.Thread(this.Run);
            thread.Start();
        }
        /// <summary>
        /// Forces any pending save to run within about a second, then waits until the countdown is
        /// back at -1, or the save failed and was put off again, before stopping the loop. If
        /// nothing is pending it stops at once.
        /// </summary>
        public void Exit()
        {
            if (SaveDB_timer != -1)
            {
                SaveDB_timer = 1;
                System.Threading.Thread.Sleep(1500);
                while (SaveDB_timer == 0 || SaveDB_timer == 1)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            Close = true;
        }
        private void Run()
        {
            while (!Close)
            {
                System.Threading.Thread.Sleep(1000);
                // Each tick lowers a non-negative countdown by one, so after a save at 0 the next
                // tick returns it to -1. For example, a value of 3 saves on the third tick and is
                // idle again on the fourth.
                if (SaveDB_timer >=0) { SaveDB_timer--; }
                if (SaveDB_timer == 0)
                {
                    try
                    {
                        String txt = "";
                        string Lin;
                        // The loop works on an array copy of LocalDB rather than enumerating the
                        // live collection while the text is built.
                        ProgramInfoDef[] programs = new ProgramInfoDef[SoftList.LocalDB.Count];
                        SoftList.LocalDB.CopyTo(programs);
                        // An empty database removes the saved file instead of writing an empty
                        // one.
                        if (programs.Length == 0)
                        {
                            if (System.IO.File.Exists(ZXspectrumForm.AppDataPath + "LocalDB.norvino"))
                            {
                                System.IO.File.Delete(ZXspectrumForm.AppDataPath + "LocalDB.norvino");
                            }
                        }
                        else
                        {
                            // Each entry becomes twelve key=value lines ending in \n, starting
                            // with its Name= line; entries follow each other with no separator.
                            foreach (var S in programs)
                            {
                                Lin = "Name=" + S.Name + "\n";
                                Lin += "rate=" + S.Rate.ToString() + "\n";
                                Lin += "prate=" + S.RatePublic.ToString() + "\n";
                                Lin += "filename=" + S.Filename + "\n";
                                Lin += "model=" + S.Model.ToString() + "\n";
                                Lin += "info=" + S.Info + "\n";
                                Lin += "category=" + S.Category + "\n";
                                Lin += "size=" + S.Size + "\n";
                                Lin += "year=" + S.Year + "\n";
                                Lin += "automodel=" + S.AutoLoadModel.ToString() + "\n";
                                // The three sound-chip flags pack into one bit field (AY=1, SAA=2,
                                // TurboSound=4), so AY together with TurboSound is written as
                                // sound=5.
                                int sound = (S.AY ? 1 : 0) + (S.SAA ? 2 : 0) + (S.TurboSound ? 4 : 0);
                                Lin += "sound=" + sound.ToString() + "\n";
                                Lin += "ext=" + S.Extension.ToString() + "\n";
                                txt += Lin;
                                // If the countdown is re-armed while the text is being built, the
                                // loop stops and nothing is written; the new countdown leads to a
                                // fresh save when it next reaches zero.
                                if (SaveDB_timer != 0) { break; }
                            }   //for
                            if (SaveDB_timer == 0)
                            {
                                // Debug mode 2 also writes an uncompressed copy, LocalDB.txt.
                                if (ZXspectrumForm.DebugMode == 2)
                                {
                                    if (System.IO.File.Exists(ZXspectrumForm.AppDataPath + "LocalDB.txt"))
                                    { System.IO.File.Delete(ZXspectrumForm.AppDataPath + "LocalDB.txt"); }
                                    System.IO.File.WriteAllText(ZXspectrumForm.AppDataPath + "LocalDB.txt", txt);
                                }
                                // The text is UTF-8 encoded and LZMA-compressed through
                                // SevenZipHelper before it replaces LocalDB.norvino.
                                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                                byte[] packed = SevenZip.Compression.LZMA.SevenZipHelper.Compress(encoding.GetBytes(txt));
                                if (System.IO.File.Exists(ZXspectrumForm.AppDataPath + "LocalDB.norvino"))
                                {
                                    System.IO.File.Delete(ZXspectrumForm.AppDataPath + "LocalDB.norvino");
                                }
                                System.IO.File.WriteAllBytes(ZXspectrumForm.AppDataPath + "LocalDB.norvino", packed);

                            }
                        }//else
                    }//try
                    catch { SaveDB_timer = 10; }
                }//if SaveDB_timer
            }//while
        }//Run


    }

    /// <summary>
    /// One queued download: DownloaderThread appends Filename to URL for the source and to Path for
    /// the target, and updates State as it goes.
    /// </summary>
    class LoadingDef
    {
        public string Filename;
        public int State;
        public string URL;
        public string RunString = "";
        public string Path;
        /// <summary>
        /// When true and Filename equals the pending program's filename plus ".dtx", the downloaded
        /// file is decompressed into that program and not kept on disk.
        /// </summary>
        public bool WriteDataForExecute;
    }
    /// <summary>
    /// One program in the local database. SaveDB_Thread writes every field except Data and Error,
    /// with AY, SAA and TurboSound merged into one sound value.
    /// </summary>
    public class ProgramInfoDef
    {
        public string Name = "";
        public string Info = "";
        public int Model = 15;
        public string Category = "Game";

        public string Year = "";
        public string Size = "";
        public string Filename = "";
        public int Rate = 0;
        public int RatePublic = 0;
        public int AutoLoadModel = ULA.ModelSpectrum48;
        /// <summary>
        /// Set by DownloaderThread on the pending program to the decompressed contents of its .dtx
        /// download.
        /// </summary>
        public byte[] Data;
        public bool AY;
        public bool SAA;
        public bool TurboSound;
        public string Extension = "";
        public string Error = "";


    }
    /// <summary>
    /// The program waiting to run; DownloaderThread compares Details.Filename with finished
    /// downloads and fills Details.Data.
    /// </summary>
    public class ExecuteProgramDef
    {
        public bool IsOnlineDB;
        public bool IsGiven;
        public bool IsInsert;
        public ProgramInfoDef Details = new ProgramInfoDef();
    }



}

namespace LordeNo.SaveDialogs
{
    class SaveData
    {
        /// <summary>
        /// Captures the shown screen as raw bytes. With MB03 enabled and a non-zero size from the
        /// graphics mode or key layer, it reads N bytes from one of two VRAM buffers. Otherwise it
        /// returns the 6912-byte standard screen from the visible RAM page, plus 64 ULAplus palette
        /// bytes when that palette is on.
        /// </summary>
        public static byte[] GetScr()
        {
            int N = 0;
            if (MB03.Enable)
            {
                switch (ULA.GraphicsMode)
                {
                    // Mode 0 alone gives N = 0, as does any mode value not listed. Unless the key
                    // layer raises N to 6912, MB03 then falls through to the standard screen
                    // below.
                    case 0: N = 0; break;
                    case 1: N = 60 * 256; break;
                    case 2: N = 15456; break;
                }
                if (N == 0 && ULA.KeyLayerEnable) { N = 6912; }
                if (N > 0)
                {
                    byte[] scr;
                    int I = ULA.Port7FFD;
                    // Bit 3 (value 8) of ULA.Port7FFD selects VRAM buffer 0 or 1.
                    if ((I & 8) == 0) { I = 0; } else { I = 1; }
                    // With the key layer on, the buffer not selected by bit 3 is written first and
                    // the selected one second. A final byte holds KeyLayerIndex, so N = 6912 gives
                    // 13825 bytes.
                    if (ULA.KeyLayerEnable)
                    {
                        scr = new byte[N * 2 + 1];
                        I = I ^ 1;
                    }
                    else
                    {
                        scr = new byte[N];
                    }


                    for (int i = 0; i < N; i++) { scr[i] = Z80.VRAM[I][i]; }
                    if (ULA.KeyLayerEnable)
                    {
                        for (int i = 0; i < N; i++) { scr[N + i] = Z80.VRAM[I ^ 1][i]; }
                        scr[scr.Length - 1] = (byte)ULA.KeyLayerIndex;
                    }
                    return scr;
                }
            }//MB03.Enable

            N = 6912;
            // The palette is appended only when both UlaPlus_Reg64 and UlaPlusPaletteEnable are
            // set, giving 6976 bytes.
            if (ULA.UlaPlus_Reg64) { if (ULA.UlaPlusPaletteEnable) { N = 6912 + 64; } }
            byte[] Data = new byte[N];

            for (int i = 0; i < 6912; i++) { Data[i] = Z80.RAM[i, ULA.VideoPage]; }
            if (N > 6912)
            {
                for (int i = 0; i < 64; i++)
                {
                    Data[6912 + i] = ULA.UlaPlusColors[i];
                }
            }

            return Data;
        }

        /// <summary>
        /// Pauses the emulated CPU while the save dialog is open and writes the screen in the
        /// format given by the chosen file's extension, then resumes the CPU. XNA.ScreenshotPlease
        /// is raised 100 ms before the pause.
        /// </summary>
        public static void SaveScreenshot()
        {
            XNA.ScreenshotPlease = true;
            System.Threading.Thread.Sleep(100);
            Z80.CPU_pause = true;
            SaveFileDialog WP = new SaveFileDialog();
            WP.Filter = "ZX Spectrum Standard Screen (*.scr)|*.scr"
                + "|ZX Spectrum Standard Screen (*.tap)|*.tap"
                + "|JPEG (*.jpg)|*.jpg"
                + "|PNG (*.png)|*.png"
                + "|Compressed ZX Spectrum Standard Screen Image  (*.scrc)|*.scrc";
            // FilterIndex is 1-based, so 4 preselects PNG in the full list.
            WP.FilterIndex = 4;
            if (ULA.GraphicsMode != 0) { WP.Filter = "JPEG (*.jpg)|*.jpg" + "|PNG (*.png)|*.png"; }
            WP.Title = "Export to";
            WP.ShowDialog();
            // The match uses the last four characters in lower case, so ".scrc" matches as "scrc"
            // while the other formats match with their dot.
            switch (StringExtensions.Right(WP.FileName, 4).ToLower())
            {
                case ".jpg":
                    Program.game.ZXScreenshotJpg(WP.FileName);
                    break;
                case ".png":
                    Program.game.ZXScreenshotPng(WP.FileName);
                    break;
                case ".scr":
                    {
                        byte[] ss = GetScr();
                        System.IO.File.WriteAllBytes(WP.FileName, ss);
                    }
                    break;
                case "scrc":
                    {
                        byte[] ss = GetScr();
                        ss = MeldaRex.NorvinoCompressor.NorvinoZxCompressV3(ss);
                        System.IO.File.WriteAllBytes(WP.FileName, ss);
                    }
                    break;
                case ".tap":
                    {
                        // The raw screen is stored as a CODE file loading at 16384, where the
                        // Spectrum screen starts, and named after the chosen file.
                        byte[] ss = GetScr();
                        System.IO.FileInfo fi = new System.IO.FileInfo(WP.FileName);
                        byte[] nahr = ZxSaveCode(fi.Name, 16384, ss);
                        System.IO.File.WriteAllBytes(WP.FileName, nahr);
                    }
                    break;
            }
            Z80.CPU_pause = false;
        }

        public static void SaveBinary()
        {
            SaveBinForm Svb = new SaveBinForm();
            Svb.Show();
        }
        /// <summary>
        /// Builds a two-block TAP image for a CODE file. A 17-byte header (type 3, ten-character
        /// name, data length and load address little-endian, second parameter 32768) goes under
        /// flag 0, then the data under flag 255, each wrapped by SoftList.BytesToTapBlock. For
        /// example, 6912 bytes at 16384 put 0,27 in bytes 11-12 and 0,64 in bytes 13-14.
        /// </summary>
        public static byte[] ZxSaveCode(string Name, int DataAddress, byte[] Data)
        {
            int L = Data.Length;
            byte[] FlHead = new byte[17];
            // The last four characters, the extension such as ".tap", are left off before padding
            // with spaces and cutting to ten, so "pic.tap" becomes "pic" followed by seven spaces.
            Name = (StringExtensions.Left(Name, Name.Length - 4) + "         ").Substring(0, 10);
            FlHead[0] = 3;
            int Ctr = 1;
            foreach (var B in Name)
            {
                // Each char is cast straight to a byte, which keeps only its low eight bits.
                FlHead[Ctr] = (byte)B;
                Ctr++;
            }
            FlHead[11] = (byte)(L & 0xFF);
            FlHead[12] = (byte)(L >> 8);
            FlHead[13] = (byte)(DataAddress & 0xFF);
            FlHead[14] = (byte)(DataAddress >> 8);
            // 0 in byte 15 and 128 in byte 16 form the little-endian value 32768.
            FlHead[15] = 0; FlHead[16] = 128;

            FlHead = SoftList.BytesToTapBlock(FlHead, 0);
            Data = SoftList.BytesToTapBlock(Data, 255);

            byte[] TOTAL = new byte[FlHead.Length + Data.Length];
            FlHead.CopyTo(TOTAL, 0);
            Data.CopyTo(TOTAL, 21);
            return TOTAL;
        }
        /// <summary>
        /// Builds the same header and data pair as ZxSaveCode, wrapped with SoftList.BytesToBlock
        /// and returned as two TzxDef entries instead of one byte array. The name keeps its first
        /// ten characters as given, extension included.
        /// </summary>
        public static TzxDef[] ZxSaveCodeTZX(string Name, int DataAddress, byte[] Data)
        {
            int L = Data.Length;
            byte[] FlHead = new byte[17];
            Name = StringExtensions.Left(Name + "          ", 10);
            FlHead[0] = 3;
            int Ctr = 1;
            foreach (var B in Name)
            {
                FlHead[Ctr] = (byte)B;
                Ctr++;
            }
            FlHead[11] = (byte)(L & 0xFF);
            FlHead[12] = (byte)(L >> 8);
            FlHead[13] = (byte)(DataAddress & 0xFF);
            FlHead[14] = (byte)(DataAddress >> 8);
            FlHead[15] = 0; FlHead[16] = 128;

            FlHead = SoftList.BytesToBlock(FlHead, 0);
            Data = SoftList.BytesToBlock(Data, 255);

            TzxDef[] TOTAL = new TzxDef[2];
            TOTAL[0] = new TzxDef();
            TOTAL[0].DataBlock = FlHead;
            TOTAL[1] = new TzxDef();
            TOTAL[1].DataBlock = Data;

            return TOTAL;
        }
        /// <summary>
        /// Returns a new array one element longer with Pridavany at the end; the array passed in is
        /// unchanged, so callers must use the result.
        /// </summary>
        public static TzxDef[] TzxAdd(TzxDef[] TZ, TzxDef Pridavany)
        {
            TzxDef[] NewTZ = new TzxDef[TZ.Length + 1];
            TZ.CopyTo(NewTZ, 0);
            NewTZ[TZ.Length] = Pridavany;

            return NewTZ;

        }


        /// <summary>
        /// Strips the leading flag byte, returned in Flag, and the final checksum byte, which is
        /// not verified. For example, {255, 10, 20, 30} gives {10, 20} and Flag 255. Input shorter
        /// than two bytes makes the array size negative, and the allocation throws.
        /// </summary>
        public static byte[] TapToBytes(byte[] TAP, out byte Flag)
        {
            byte[] COR = new byte[TAP.Length - 2];
            Flag = TAP[0];
            for (int i = 1; i < TAP.Length - 1; i++) { COR[i - 1] = TAP[i]; }
            return COR;
        }

        /// <summary>
        /// Wraps data as flag, data, checksum, where the checksum is the XOR of the flag and every
        /// data byte. For example, flag 0 and data {3, 1} give {0, 3, 1, 2}, since 0^3^1 = 2.
        /// </summary>
        public static byte[] BytesToIntTZXBlock(byte[] DataIn, byte Flag)
        {
            byte[] DataOut = new byte[DataIn.Length + 2];
            DataOut[0] = Flag;
            int checksum = Flag;
            int Ctr = 1;
            for (int i = 0; i < DataIn.Length; i++)
            {
                DataOut[Ctr] = DataIn[i];
                checksum ^= DataIn[i];
                Ctr++;
            }
            DataOut[Ctr] = (byte)(checksum);
            return DataOut;
        }

        /// <summary>
        /// Prefixes a block with its length as two little-endian bytes, the TAP framing, so a
        /// 300-byte block starts 44, 1.
        /// </summary>
        public static byte[] TzxBlockToTapBlock(byte[] DataIn)
        {
            byte[] DataOut = new byte[DataIn.Length + 2];
            int L = DataIn.Length;
            DataIn.CopyTo(DataOut, 2);
            DataOut[0] = (byte)(L & 0xFF);
            DataOut[1] = (byte)(L >> 8);
            return DataOut;
        }

        /// <summary>
        /// Concatenates every block in order, each framed by TzxBlockToTapBlock, reallocating the
        /// buffer per block; an empty array yields an empty result.
        /// </summary>
        public static byte[] InterniTZX2TapFile(TzxDef[] IN)
        {
            byte[] COR = new byte[0];
            foreach (var B in IN)
            {
                byte[] CED = TzxBlockToTapBlock(B.DataBlock);
                byte[] CEDPLUS = new byte[COR.Length + CED.Length];
                COR.CopyTo(CEDPLUS, 0); CED.CopyTo(CEDPLUS, COR.Length);
                COR = CEDPLUS;
            }

            return COR;
        }


    }
}
