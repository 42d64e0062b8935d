/*
 * Keeps two drive definitions and a table of 32 open-file slots, plus helpers that move data
 * between this code and emulated memory through the shared HL pointer. Reset must run first,
 * because it fills both tables and SearchFreeID reads each slot's Mode without a null check.
 * GetTextHL and WriteDateHL each advance HL as they go, so consecutive calls continue where the
 * previous one stopped.
 */
using System;
using System.IO;

namespace LordeNo
{
    public class Drive_def
    {
        public bool Enable = false;
        public string PathDrive1 = @"n:\MB03\Virtual_SD1\";
        public string EsxPath = "/";
        public string Name = "LordeNo";
    }

    /// <summary>
    /// A Mode of 0 marks the slot as free for SearchFreeID; Reset puts every slot back in that
    /// state.
    /// </summary>
    public class FileOpen_def
    {
        public int Drive = -1;
        public int Mode = 0;
        public string EsxPath = "";
        public byte FO_flags = 0;
        public FileStream FS = null;
        public int DIRpos = 0;
        public DirectoryInfo[] DIRs = null;
        public int FILEpos = 0;
        public FileInfo[] FILEs = null;
    }

    class EsxAPI
    {
        private const int HOOK_BASE = 128;
        private const int MISC_BASE = 136;
        private const int FSYS_BASE = 152;

        // Drives definition
        private const int IDsMax = 32;
        private static FileOpen_def[] FileOpen = new FileOpen_def[IDsMax];
        public static Drive_def[] Drives = new Drive_def[2];

        public static int EsxSelSD = 0;

        private static ushort Adress = 0;
        private static ushort HL = 0;

        public static void Reset()
        {
            Drives[0] = new Drive_def();
            Drives[1] = new Drive_def();
            // Any stream still held by a slot is closed before the slots are replaced by fresh
            // objects.
            for (int cnt = 0; cnt < IDsMax; cnt++)
            {
                if ((FileOpen[cnt] != null) && (FileOpen[cnt].FS != null))
                    FileOpen[cnt].FS.Close();
            }
            for (int cnt = 0; cnt < IDsMax; cnt++)
            {
                FileOpen[cnt] = new FileOpen_def();
            }
        }

        public static bool RST8()
        {
            return false;
        }

        private static void WriteDateHL(DateTime dt)
        {
            // FAT dates count years from 1980, so an earlier timestamp is moved to the first day
            // of 1980 with its time of day kept.
            if (dt.Year < 1980)
                dt = new DateTime(1980, 1, 1, dt.Hour, dt.Minute, dt.Second);
            int Year = dt.Year - 1980;
            int Month = dt.Month;
            int Day = dt.Day;
            ushort FATDat = (ushort)((Year << 9) | (Month << 5) | Day);
            int Hour = dt.Hour;
            int Minute = dt.Minute;
            // FAT time keeps seconds halved. For example, 10:20:31 gives 10<<11 | 20<<5 | 15 =
            // 0x528F, which is written as 0x8F then 0x52.
            int Second = dt.Second / 2;
            ushort FATTim = (ushort)((Hour << 11) | (Minute << 5) | Second);
            byte[] Data = new byte[4];
            Data[0] = (byte)(FATTim & 0xFF);
            Data[1] = (byte)(FATTim >> 8);
            Data[2] = (byte)(FATDat & 0xFF);
            Data[3] = (byte)(FATDat >> 8);
            // The four bytes go out low byte first, time before date, and HL ends four bytes past
            // where it started.
            Z80.WriteToMemory(HL++, Data[0]);
            Z80.WriteToMemory(HL++, Data[1]);
            Z80.WriteToMemory(HL++, Data[2]);
            Z80.WriteToMemory(HL++, Data[3]);
        }


        /// <summary>
        /// Returns the lowest index whose Mode is 0, or -1 when all 32 slots are taken.
        /// </summary>
        private static int SearchFreeID()
        {
            for (int cnt = 0; cnt < IDsMax; cnt++)
            {
                if (FileOpen[cnt].Mode == 0)
                {
                    return cnt;
                }
            }
            return -1;
        }

        private static string PathValid(string Path)
        {
            Path = Path.Replace("/", "\\");
            // A single Replace pass turns three backslashes into two, so it repeats until no
            // doubled ones remain; "//a///b" becomes "\a\b".
            while (Path.IndexOf(@"\\") != -1)
            {
                Path = Path.Replace(@"\\", @"\");
            }
            return Path;
        }

        #region API funkce k získání textu a úprava Z80 registrů pro správnou práci ESX-API - get text & setup Z80 registers
        // Funkce pro načtení textu na který ukazuje HL
        private static string GetTextHL()
        {
            string Parameter = "";
            while (true)
            {
                // Each byte up to the zero terminator becomes one char. HL ends one past the
                // terminator, and a zero first byte gives an empty string.
                int INBYTE = Z80.peekb(HL++);
                if (INBYTE == 0)
                    break;
                Parameter += (char)INBYTE;
            }
            return Parameter;

        }

        private static int GetSD(int A)
        {
            // '$' or '@' selects drive 0 and 'A' selects drive 1; any other value keeps the
            // current selection in EsxSelSD.
            switch (Z80.A)
            {
                case 0x24: /* $ */
                case (0x40): /* @ */ return 0;
                case (0x41): /* A */ return 1;
                default:
                    return EsxSelSD;
            }
        }

        

        private static void ChangeRET()
        {
            // Adress is incremented first, so the word stored at Z80.SP is one past its old value
            // and the field keeps the new value.
            Z80.pokew(Z80.SP, ++Adress); // Navrácen? na ukazatel na navázajicí hook  ae.rstrouter
        }
        #endregion
    }
}
