/*
 * Manages a software library for a ZX Spectrum–style emulator and moves programs between storage
 * formats and the running machine. The library is either a local list loaded from a compressed
 * key=value file, with per-program compressed data and PNG previews in side folders, or a remote
 * list fetched as semicolon-separated text from the configured server. GetGameList fills the
 * parallel name and filename arrays on XNA from whichever source is selected, and
 * LoadProgramFromDB returns one entry with optional decompressed data. The snapshot code writes
 * and reads emulator state directly through the Z80, ULA and Audio statics, in a tagged LZMA block
 * format (LSN) and in the fixed SNA layout. Tape helpers turn TAP and TZX images into block
 * arrays, build checksummed tape blocks and render screen dumps to bitmaps; shared statics such as
 * MEM, LSNdata and the filter fields mean those calls must not overlap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using SevenZip.Compression.LZMA;

namespace LordeNo
{
	/// <summary>
	/// Only static members are used, so the class works as a module: the library list, the snapshot
	/// buffers and the download queue are each a single, process-wide instance.
	/// </summary>
	internal class SoftList
	{
		#region Internet loader
		// LoadingDef.State values
		public const int StateWaitingToLoad = 5;
		public const int StateDownloading = 1;
		public const int StateDownloaded = 2;
		public const int StateError = 3; // Download aborted or server not accesible
		public const int StateIdle = 4;
		public const int StateNone = 0;

		/// <summary>
		/// Bounds every loop over Fronta, which is created with four slots, so the array size and
		/// this constant have to change together.
		/// </summary>
		public const int MaxDownloadedFiles = 4;
		#endregion

		/// <summary>
		/// Stays null until LocalDB_Load runs; most methods below test it for null to decide
		/// whether the list has to be loaded first.
		/// </summary>
		public static List<ProgramInfoDef> LocalDB;
		/// <summary>
		/// Created and started by LocalDB_Load. LocalDB_Save only sets its SaveDB_timer, so the
		/// actual write to disk happens on that thread.
		/// </summary>
		public static SaveDB_Thread SaveDB_THR;

        public SoftList()
        {
        }

        // Local DB Game list
        public static bool OnlineLibrary = false; // False = local, true = on internet
        /// <summary>
        /// Read from the application settings on every access. Each URL below appends a script name
        /// directly, so the setting must end with a path separator.
        /// </summary>
        static string Server { get { return Properties.Settings.Default.LibraryServer; } }
		public static bool ServerIsOnline = false;
		/// <summary>
		/// Holds the text of the last remote list. LoadProgramFromDB searches it, so an online
		/// entry can only be found after GetGameList has run in online mode.
		/// </summary>
		static string DBonline = "";
        /// <summary>
        /// These three keep the arguments of the last GetGameList call so that GetGameList()
        /// without arguments can rebuild the list with the same filter, category and order.
        /// </summary>
        static string SqlFilter_tmp;
        static string Category_tmp;
        static string OrderBy_tmp;

        /// <summary>
        /// Substring that local names must contain, compared against each name lowercased; an empty
        /// string turns the name filter off.
        /// </summary>
        public static string FilterName = "";
		/// <summary>
		/// Set by SaveProgramToDB: true only when it wrote a new preview image during that call.
		/// </summary>
		public static bool PreviewSaved = false;

		#region XNA graphic functions
		/// <summary>
		/// Used only by Scr2Image to clear a bordered bitmap to black.
		/// </summary>
		static Graphics cls;
		#endregion
		#region SNP format
		/// <summary>
		/// Output stream of the SnpW_ helpers. LSN_SnapshotSave and SNP_SnapshotSave each replace
		/// it at their start, so two snapshot saves must not run at once.
		/// </summary>
		static MemoryStream MEM;
        // LSN
        private static byte[] LSNdata;
        static int LSNpos = 0;
        #endregion

        /// <summary>
        /// Grows by one string per AddErrorToErrorLog call; it is never shortened in this class.
        /// </summary>
        public static string[] Errors = new string[0];

        // Internet loader
        public static LoadingDef[] Fronta = new LoadingDef[4];
        public static bool Quit = false;

		static System.Net.Security.RemoteCertificateValidationCallback ae;
        /// <summary>
        /// Probes the server and fetches the newest program version. LatestVersion starts at the
        /// running version; the first request goes to the test script when DebugMode is 2 and
        /// otherwise passes the version as a query value. If that yields no bytes (an exception or
        /// an empty reply), the request is repeated once after forcing TLS 1.2. ServerIsOnline
        /// becomes true only when the reply is exactly "ok", and only then is version.php read;
        /// every exception is swallowed.
        /// </summary>
        public static void OnlineDBinit()
        {
			ZXspectrumForm.LatestVersion = XNA.VERZE;

			ServerIsOnline = false;
			string Addr = Server;
            if (ZXspectrumForm.DebugMode == 2)
                Addr += "isonlinen.php"; // Test mode
            else
                Addr += "isonline.php?ver=" + XNA.VERZE;

			WebClient web = null;
			Uri url;
			// Starts empty so that a failed first download leaves Length at 0, which is what
			// triggers the retry.
			byte[] D = new byte[0];
			try
			{
				web = new WebClient();
				url = new Uri(Addr);
				D = web.DownloadData(url);
			}
			catch
			{ }
			if (D.Length == 0)
			{
				try
				{
					web = null;
					// ServicePointManager.SecurityProtocol is process-wide, so this also changes
					// the protocol used by every later WebClient request in the program.
					System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
					web = new WebClient();
					url = new Uri(Addr);
					D = web.DownloadData(url);
				}
				catch
				{ }
			}

			// Exact comparison of the whole reply: any extra character, such as a trailing
			// newline, leaves ServerIsOnline false.
			if (Encoding.ASCII.GetString(D) == "ok")
            {
				// Take latest version
				ServerIsOnline = true;
				try
                {
					url = new Uri(Server + "version.php");
					// Reuses the WebClient from whichever attempt succeeded; web is non-null here
					// because a reply of "ok" needs a successful download.
					D = web.DownloadData(url);
					ZXspectrumForm.LatestVersion = Encoding.ASCII.GetString(D);
                    // An empty reply keeps the running version, so LatestVersion is never left
                    // empty by this method.
                    if(ZXspectrumForm.LatestVersion=="") {
                        ZXspectrumForm.LatestVersion = XNA.VERZE;
                    }
                }
				catch
                {
                }
            }
        }


        /// <summary>
        /// Returns a new array one element longer with Added at the end; Old is not changed.
        /// Building a list of n names this way copies about n²/2 elements, e.g. 4 names cost
        /// 0+1+2+3 = 6 copies.
        /// </summary>
        static string[] AddString(string Added, string[] Old)
        {
            var NewS = new string[Old.Length + 1];
            Old.CopyTo(NewS, 0);
            NewS[Old.Length] = Added;
            return NewS;
        }

        /// <summary>
        /// Does not write anything itself: it sets the save thread's countdown to 10. SaveDB_THR is
        /// created in LocalDB_Load, so this needs the list to have been loaded first.
        /// </summary>
        public static void LocalDB_Save()
        {
			SaveDB_THR.SaveDB_timer = 10;
        }


		/// <summary>
		/// Loads the list once per process. The file is LZMA data holding UTF-8 lines of key=value.
		/// A "name" line starts a new entry, keys after it fill that entry, and an "ext" line
		/// appends it to LocalDB, so "ext" has to be the last key of each entry; an entry without
		/// "ext" is never added. Keys are matched without regard to case, values are kept as
		/// written, unknown keys are ignored.
		/// </summary>
		public static void LocalDB_Load()
        {
			// A second call returns here, so the save thread is started only once.
			if (LocalDB != null) return;

			SaveDB_THR = new SaveDB_Thread();
			SaveDB_THR.Start();

			LocalDB = new List<ProgramInfoDef>(0);
            ProgramInfoDef tmp = new ProgramInfoDef();
            // With no file the list stays empty, and the folder cleanup below then removes every
            // stored data and preview file.
            if (File.Exists(ZXspectrumForm.AppDataPath + "LocalDB.norvino"))
            {
				string FileData = Encoding.UTF8.GetString(SevenZipHelper.Decompress(File.ReadAllBytes(ZXspectrumForm.AppDataPath + "LocalDB.norvino")));
                // Strips every DEL character from the text before it is split into lines.
                FileData = FileData.Replace("\x7F", "");
                StringReader objReader = new StringReader(FileData);
                string sLine;
                while (true)
                {
                    sLine = objReader.ReadLine();
                    if (sLine == null) break;
                    // Splits at the first '=', so a value may itself contain '='; lines without
                    // '=' are skipped.
                    int Pos = sLine.IndexOf("=");
                    if (Pos != -1)
                    {
                        string a = sLine.Left(Pos);
                        string b = sLine.Substring(Pos + 1);
                        switch (a.ToLower())
                        {
                            case "name":
                                tmp = new ProgramInfoDef();
                                tmp.Name = b;
                                break;
                            case "rate":
                                // A value that is not a valid 16-bit number makes Convert.ToInt16
                                // throw, and the exception leaves this method; GetGameList catches
                                // it.
                                tmp.Rate = Convert.ToInt16(b);
                                break;
                            case "prate":
                                tmp.RatePublic = Convert.ToInt16(b);
                                break;
                            case "filename":
                                tmp.Filename = b;
                                break;
                            case "model":
                                tmp.Model = Convert.ToInt16(b);
                                break;
                            case "info":
                                tmp.Info = b;
                                break;
                            case "category":
                                tmp.Category = b;
                                break;
                            case "size":
                                tmp.Size = b;
                                break;
                            case "year":
                                tmp.Year = b;
                                break;
                            case "ts":
                                tmp.TurboSound = b.ToLower() == "yes";
                                break;
                            case "saa":
                                tmp.SAA = b.ToLower() == "yes";
                                break;
                            case "automodel":
                                tmp.AutoLoadModel = Convert.ToInt16(b);
                                break;
                            case "sound":
                                // Bit mask of sound chips: 1 is AY, 2 is SAA, 4 is TurboSound. For
                                // example 5 gives AY and TurboSound without SAA. It overrides any
                                // earlier "ts" or "saa" line of the same entry.
                                int S = Convert.ToInt16(b);
                                tmp.AY = (S & 1) == 1;
                                tmp.SAA = (S & 2) == 2;
                                tmp.TurboSound = (S & 4) == 4;
                                break;
                            case "ext":
                                tmp.Extension = b;
                                // The same object is added that the previous keys filled, so all
                                // fields must appear before "ext".
                                LocalDB.Add(tmp);
                                break;
                        }
                    }
                }
            }

            // Cleanup deletes data and preview files with no matching DB entry. It runs after the
            // list is filled, because an empty list would remove every file, and is waited for,
            // because a sort or a save of the list meanwhile would make it miss entries.
            var tid = new Thread(CleanUpFolder);
            tid.Start();
            tid.Join();
        }

		/// <summary>
		/// string.CompareTo compares by the current culture, which is why GetGameList switches the
		/// thread culture to en-US around the name sort.
		/// </summary>
		static int CompareSortName(ProgramInfoDef s1, ProgramInfoDef s2)
		{
			return s1.Name.CompareTo(s2.Name);
		}
		/// <summary>
		/// The arguments are swapped to sort by descending rate: an entry rated 5 comes before one
		/// rated 2.
		/// </summary>
		static int CompareSortRate(ProgramInfoDef s1, ProgramInfoDef s2)
		{
			return s2.Rate.CompareTo(s1.Rate);
		}

        /// <summary>
        /// Stores the arguments in the _tmp fields, then rebuilds the lists with them.
        /// </summary>
        public static void GetGameList(string SqlFilter, string Category, string OrderBy)
        {
            SqlFilter_tmp = SqlFilter;
            Category_tmp = Category;
            OrderBy_tmp = OrderBy;
            GetGameList();
        }


        /// <summary>
        /// Fills XNA.GameListFilenameName and XNA.GameListName as parallel arrays, index i
        /// describing one program in both. A null GameListFilenameName is the failure signal: set
        /// on a malformed remote list and on any exception. Online mode downloads and parses the
        /// server list; local mode loads LocalDB, sorts it and applies the category, rating and
        /// name filters.
        /// </summary>
        public static void GetGameList()
        {
            try
            {
                if (OnlineLibrary)
                {
                    // Internet Database

                    WebClient web = new WebClient();
                    // An empty category is sent as "all"; this also stores "all" in Category_tmp
                    // for later calls.
                    if (Category_tmp == "")
                        Category_tmp = "all";
                    string Addr = Server + "list.php?cat=" + Category_tmp;
                    // Any non-zero DebugMode adds one more query parameter to the list request.
                    if (ZXspectrumForm.DebugMode != 0)
                        Addr += "&info=terramex";
                    Uri url = new Uri(Addr);
                    byte[] D = web.DownloadData(url);
                    // The reply is decoded as ISO-8859-2 and kept whole in DBonline for
                    // LoadProgramFromDB.
                    DBonline = Encoding.GetEncoding("iso-8859-2").GetString(D);

                    XNA.GameListFilenameName = new string[0];
                    XNA.GameListName = new string[0];
                    // Each record is "fname=FILE;" followed later by "name=TITLE;". For
                    // "fname=a.tap;name=Ant;year=1984;fname=b.tap;name=Bee;" the loop yields
                    // filenames {a.tap, b.tap} and names {Ant, Bee}; the next "fname=" search
                    // starts at the current title.
                    int Pos = DBonline.IndexOf("fname=");

                    while (Pos != -1)
                    {
                        Pos += 6;
                        int PosEnd = DBonline.IndexOf(";", Pos);
                        // A field with no closing ';' ends parsing with the null failure signal;
                        // GameListName may already hold some names.
                        if (PosEnd == -1)
                        {
                            XNA.GameListFilenameName = null;
                            return;
                        }
                        string tmp = DBonline.Substring(Pos, PosEnd - Pos);
                        XNA.GameListFilenameName = AddString(tmp, XNA.GameListFilenameName);

                        // The search starts after the filename's ';'. Because "fname=" also
                        // contains "name=", a record without its own name field takes the value of
                        // the next record's fname.
                        Pos = DBonline.IndexOf("name=", PosEnd);
                        if (Pos == -1)
                        {
                            XNA.GameListFilenameName = null;
                            return;
                        }
                        Pos += 5;
                        PosEnd = DBonline.IndexOf(";", Pos);
                        if (PosEnd == -1)
                        {
                            XNA.GameListFilenameName = null;
                            return;
                        }
                        tmp = DBonline.Substring(Pos, PosEnd - Pos);
                        XNA.GameListName = AddString(tmp, XNA.GameListName);
                        Pos = DBonline.IndexOf("fname=", Pos);
                    }
                }
                else
                {
                    LocalDB_Load();
					// The en-US culture is set only for the name sort and the user's culture is
					// put back right after, so the order does not depend on the user's locale.
					System.Globalization.CultureInfo userCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
					System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
					LocalDB.Sort(CompareSortName);
					System.Threading.Thread.CurrentThread.CurrentCulture = userCulture;

					// SqlFilter_tmp is only checked for the text "rate". In that mode the list is
					// ordered by descending rating and keeps only entries rated above 3.
					bool SortByRate = SqlFilter_tmp.IndexOf("rate") != -1;
					// The single rule for whether an entry belongs in the list: matching category
					// (or no category set) and, in rate mode, a rating above 3.
					bool Listed(ProgramInfoDef Soft)
					{
						return (Soft.Category == Category_tmp || Category_tmp == "") && (!SortByRate || Soft.Rate > 3);
					}

					if (SortByRate)
						LocalDB.Sort(CompareSortRate);

					// Num becomes the number of entries passing the category and rating tests.
					// Example: 10 entries, 4 in the chosen category, 3 of those rated above 3,
					// rate mode: Num is 3.
					int Num = LocalDB.Count;
					// Filter by category
					if (Category_tmp != "" || SortByRate)
                    {
                        Num = 0;
                        for (int i = 0; i < LocalDB.Count; i++)
                        {
                            if (LocalDB[i].Category == Category_tmp || Category_tmp == "")
                            {
								if (!SortByRate)
									Num += 1;
								else if (LocalDB[i].Rate > 3)
									Num += 1;
                            }
                        }
                    }
                    // Filter by name
                    if (FilterName != "")
                    {
                        // Listed entries whose lowercase name lacks FilterName are taken off
                        // the count. FilterName itself is not lowercased, so it has to be
                        // lowercase already.
                        for (int draw = 0; draw < LocalDB.Count; draw++)
                        {
                            string Name = LocalDB[draw].Name.ToLower();
                            if (Name.IndexOf(FilterName) == -1 && Listed(LocalDB[draw]))
                            {
                                Num -= 1;
                            }
                        }
                    }

					// The arrays are sized from the counts above and filled with the same filters.
					XNA.GameListFilenameName = new string[Num];
                    XNA.GameListName = new string[Num];
                    // Num is reused here as the write index into the two new arrays.
                    Num = 0;
                    foreach (ProgramInfoDef Soft in LocalDB)
                    {
                        if (!Listed(Soft))
                            continue;
                        if (FilterName != "")
                        {
                            string Name = Soft.Name.ToLower();
                            if (Name.IndexOf(FilterName) != -1)
                            {
                                XNA.GameListFilenameName[Num] = Soft.Filename;
                                XNA.GameListName[Num] = Soft.Name;
                                Num += 1;
                            }
                        }
                        else
                        {
                            XNA.GameListFilenameName[Num] = Soft.Filename;
                            XNA.GameListName[Num] = Soft.Name;
                            Num += 1;
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including from LocalDB_Load or the download, ends with the null
                // failure signal.
                XNA.GameListFilenameName = null;
                return;
            }
        }

        /// <summary>
        /// Removes the first entry whose filename matches exactly, then deletes its .dtx data and
        /// .png preview if present and schedules a save. An unknown filename changes nothing and
        /// schedules no save. LocalDB has to be loaded before this is called.
        /// </summary>
        public static void DeleteProgram(string Filename)
        {
            int i = 0;
            for (; i < LocalDB.Count; i++)
            {
                if (LocalDB[i].Filename == Filename)
                    break;
            }
            if (i >= LocalDB.Count)
            {
                return;
            }
            LocalDB.RemoveAt(i);
			if (File.Exists(ZXspectrumForm.AppDataPath + "DBdata\\" + Filename + ".dtx"))
				File.Delete(ZXspectrumForm.AppDataPath + "DBdata\\" + Filename + ".dtx");
			if (File.Exists(ZXspectrumForm.AppDataPath + "DBpreview\\" + Filename + ".png"))
				File.Delete(ZXspectrumForm.AppDataPath + "DBpreview\\" + Filename + ".png");
			LocalDB_Save();
        }


        /// <summary>
        /// Linear, case-sensitive search for an exact name; loads the list first when needed.
        /// </summary>
        public static bool LocalDB_NameExist(string Name)
        {
            if (LocalDB == null) LocalDB_Load();
            for (int i = 0; i < LocalDB.Count; i++)
            {
                if (LocalDB[i].Name == Name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Linear, case-sensitive search for an exact filename. CleanUpFolder calls it while
        /// LocalDB_Load is running; LocalDB is already non-null then, so the load is not entered
        /// again.
        /// </summary>
        public static bool LocalDB_FileNameExist(string FileName)
        {
            if (LocalDB == null) LocalDB_Load();
            for (int i = 0; i < LocalDB.Count; i++)
            {
                if (LocalDB[i].Filename == FileName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the entry for Filename, with Data decompressed when LoadData is true, or null
        /// when it is not found or anything throws. Online mode reads the fields from DBonline, so
        /// GetGameList must have run first; local mode searches LocalDB.
        /// </summary>
        public static ProgramInfoDef LoadProgramFromDB(string Filename, bool LoadData)
        {
            try
            {
                if (OnlineLibrary) //----------Internet Database ------------
                {
                    ProgramInfoDef data = new ProgramInfoDef();
                    data.Filename = Filename;
                    // The trailing ';' is part of the search, so "fname=a.tap" does not match a
                    // record for "a.tap2".
                    int Pos = DBonline.IndexOf("fname=" + Filename + ";");
                    if (Pos == -1)
                    {
                        return null;
                    }
                    // Skips the 6 characters of "fname=", the filename and its ';'. For "a.tap"
                    // that is 7 + 5 = 12 characters, leaving Pos on the first field after it.
                    Pos += 7 + Filename.Length; // fname= ;
                    string Prvek;
                    bool Konec = false;
                    // Reads "key=value;" fields until the next record's fname field or the end of
                    // the text; a field with no ';' after it is the last one in DBonline.
                    do
                    {
                        int PosEnd = DBonline.IndexOf(";", Pos);
                        if (PosEnd == -1)
                        {
                            Prvek = DBonline.Substring(Pos);
                            Konec = true;
                        }
                        else
                        {
                            Prvek = DBonline.Substring(Pos, PosEnd - Pos);
                        }
                        Pos = PosEnd + 1;
                        // A field without '=' makes Poz -1, and Substring(0, -1) then throws, so
                        // the whole call returns null.
                        int Poz = Prvek.IndexOf("=");
                        string obsah = Prvek.Substring(Poz + 1);
                        Prvek = Prvek.Substring(0, Poz);
                        switch (Prvek)
                        {
                            case "fname":
                                Konec = true;
                                break;
                            case "name":
                                data.Name = obsah;
                                break;
                            case "year":
                                data.Year = obsah;
                                break;
                            case "fe":
                                data.Extension = obsah;
                                break;
                            case "rate":
                                data.Rate = Convert.ToInt32(obsah);
                                break;
                            case "prate":
                                data.RatePublic = Convert.ToInt32(obsah);
                                break;
                            case "hw":
                                data.Model = Convert.ToInt32(obsah);
                                break;
                            case "cat":
                                data.Category = obsah;
                                break;
                            case "size":
                                data.Size = obsah;
                                break;
                            case "ts":
                                // Any value except the exact text "false" turns TurboSound on.
                                if (obsah == "false") data.TurboSound = false; else data.TurboSound = true;
                                break;
                            case "loadm":
                                data.AutoLoadModel = Convert.ToInt32(obsah);
                                break;
                            case "info":
                                data.Info = obsah;
                                break;
                        }
                    } while (!Konec);
                    if (data.Name.Length > 0)
                    {
                        if (LoadData == true)
                        {
                            // Every online load reuses the single file named "temp" in the app
                            // data folder, deleting it first.
                            string TempPath = ZXspectrumForm.AppDataPath + "temp";
                            if (File.Exists(TempPath))
                                File.Delete(TempPath);

                            WebClient WEB = new WebClient();
                            // The server name is the filename minus its last 4 characters,
                            // lowercased, plus ".dtx": "Game.TAP" becomes "dtx/game.dtx".
                            WEB.DownloadFile(Server + "dtx/" + data.Filename.Substring(0, data.Filename.Length - 4).ToLower() + ".dtx", TempPath); // filename bez sufixu
                            FileStream tmp = File.OpenRead(TempPath);
                            data.Data = new byte[tmp.Length];
                            tmp.Position = 0;
                            tmp.Read(data.Data, 0, (int)tmp.Length);
                            tmp.Close();
                            // The downloaded file is LZMA-compressed, like the local .dtx files.
                            data.Data = SevenZipHelper.Decompress(data.Data);
                            return data;
                        }
                        else
                            return data;
                    }
                    else
                        return null;
                }
                else //-------------Local Database ----------------
                {
                    if (LocalDB == null)
                        LocalDB_Load();
                    int i = 0;
                    for (; i < LocalDB.Count; i++)
                    {
                        // Only the stored filename is lowercased, so Filename has to be passed in
                        // lowercase to match; SaveProgramToDB stores filenames lowercased.
                        if (Filename == LocalDB[i].Filename.ToLower())
                            break;
                    }
                    if (i >= LocalDB.Count)
                    {
                        return null;
                    }
                    else
                    {
                        // ProgramInfoDef is a reference type (null is returned for it), so this is
                        // the list entry itself and loading Data attaches the decompressed bytes
                        // to that entry.
                        ProgramInfoDef data = LocalDB[i];
                        if (data.Filename.Length > 0)
                        {
                            if (LoadData)
                            {
                                // A missing data file removes the entry from the in-memory list
                                // only; no save is scheduled here.
                                if (!File.Exists(ZXspectrumForm.AppDataPath + "DBdata\\" + data.Filename + ".dtx")) {
                                    // Corrupted local database, file not exist
                                    LocalDB.RemoveAt(i);
                                    return null;
                                }
                                FileStream tmp = File.OpenRead(ZXspectrumForm.AppDataPath + "DBdata\\" + data.Filename + ".dtx");
                                data.Data = new byte[tmp.Length];
                                tmp.Position = 0;
                                tmp.Read(data.Data, 0, (int)tmp.Length);
                                tmp.Close();
                                data.Data = SevenZipHelper.Decompress(data.Data);
                                return data;
                            }
                            else
                                return data;

                        }
                        else
                            return null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one request to stat.php with the given name; the reply is read and discarded and
        /// every error is ignored. Nothing is sent when DebugMode is 2.
        /// </summary>
        public static void DownloadCounter(string Filename)
        {
            if (ZXspectrumForm.DebugMode != 2) // Not for TEST loading
            {
                try
                {
                    WebClient web = new WebClient();
                    string Addr = Server + "stat.php?nm=" + Filename;
                    // Send stats
                    Uri url = new Uri(Addr);
                    byte[] D = web.DownloadData(url);
                    Encoding win1252 = Encoding.Default;
                    string Message = win1252.GetString(D);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lowercases the filename, writes the LZMA-compressed data to DBdata, optionally renders a
        /// preview, and then adds Soft to LocalDB. Returns false if anything throws; the entry is
        /// then not added, although the data file may already be written. Existing entries with the
        /// same filename are not checked, and no save is scheduled here.
        /// </summary>
        public static bool SaveProgramToDB(ProgramInfoDef Soft, bool AutoPreview)
        {
            if (LocalDB == null)
                LocalDB_Load();
            try
            {
                Soft.Filename = Soft.Filename.ToLower();
                PreviewSaved = false;
                // Save DTX LZMA File
                byte[] tmp = SevenZipHelper.Compress(Soft.Data);
                File.WriteAllBytes(ZXspectrumForm.AppDataPath + "DBdata\\" + Soft.Filename + ".dtx", tmp);
                tmp = null;
                // An existing preview file is kept and not overwritten.
                if (AutoPreview && !File.Exists(ZXspectrumForm.AppDataPath + "DBpreview\\" + Soft.Filename + ".png"))
                {
                    // Generate preview
                    TzxDef[] TapeBlocks = AnyTape2Tzx(Soft);
					for (int i = 0; i < TapeBlocks.Length; i++)
                    {
                        // 6914 bytes is a flag byte, a 6912-byte screen and a checksum byte: a
                        // screen dump saved as one tape data block. The first such block is used
                        // and the loop stops after it.
                        if (TapeBlocks[i].DataBlock.Length == 6914)
                        {
                            bool FlashLoad = false;
                            // Offsets 6145 to 6912 are the 768 attribute bytes shifted by the flag
                            // byte; bit 7 is FLASH. One flashing cell is enough to choose the
                            // double-frame preview.
                            for(int i2=6145; i2 < 6913; i2++)
                            {
                                if((TapeBlocks[i].DataBlock[i2] & 128) == 128)
                                {
                                    FlashLoad = true;
                                    break;
                                }
                            }
                            Bitmap PreviewImg;
                            if (FlashLoad)
                                PreviewImg = Scr2FlashImage(TapeBlocks[i].DataBlock);
                            else
                                PreviewImg = Scr2Image(TapeBlocks[i].DataBlock, false);
                            // Through a stream: GDI+ would take the backslash path literally under Mono.
                            using (FileStream Png = File.Create(ZXspectrumForm.AppDataPath + "DBpreview\\" + Soft.Filename + ".png"))
                                PreviewImg.Save(Png, System.Drawing.Imaging.ImageFormat.Png);
                            PreviewSaved = true;
                            break;
                        }
                    }
                }

                LocalDB.Add(Soft);
                return true;
            }
            catch
            { }
            return false;
        }

        /// <summary>
        /// Copies a screen dump into emulated memory from address 16384. Returns 0 for a 6912-byte
        /// dump and 1 for 6976 bytes, whose last 64 bytes become the ULAplus palette; null or any
        /// other length returns -1 without writing anything.
        /// </summary>
        public static int InsertSCR(byte[] SCR)
        {
            if (SCR == null)
                return -1;
            if (SCR.Length == 6912 || SCR.Length == 6976)
            { // SCR
                for (int i = 0; i < 6912; i++)
                {
                    Z80.WriteToMemory_Fast(16384 + i, SCR[i]);
                }
                if (SCR.Length == 6912)
                {
                    ULA.UlaPlus_Reg64 = false;
                    return 0;
                }
                else
                {
                    ULA.UlaPlus_Reg64 = true;
                    for (int i = 0; i < 64; i++)
                    {
                        ULA.UlaPlusColors[i] = SCR[i + 6912] ;
                    }
                    return 1;
                }
            }
            return -1;
        }


        /// <summary>
        /// Renders a 6912-byte screen, or a 6914-byte tape block whose flag byte shifts all offsets
        /// by one, to a 256×192 bitmap, or 320×240 with a black border of 32 pixels left and right
        /// and 24 top and bottom. Pixel bytes lie in three 2048-byte thirds; within a third the
        /// byte for pixel row i of cell BlockPos is at third*2048 + i*256 + BlockPos. Example:
        /// third 1, BlockPos 33 is column 1, character row 1, giving XPos 8 and YPos 72.
        /// </summary>
        public static Bitmap Scr2Image(byte[] Data, bool Border)
        {
            Bitmap ImageData = new Bitmap(Border ? 320 : 256, Border ? 240 : 192);
            if (Border)
            {
                cls = Graphics.FromImage(ImageData);
                cls.Clear(System.Drawing.Color.Black);
            }
			int AttrIndex = 6144; // 4 higher address, 8 is offset in 2048 block 
			if (Data.Length == 6914)
            {
				// 2 bytes header
				AttrIndex++;
            }
            for (int ThirdScr = 0; ThirdScr < 3; ThirdScr++)
            {    // 3x6144
                for (int BlockPos = 0; BlockPos < 256; BlockPos++)
                {
                    int BlockAdr = ThirdScr * 2048 + BlockPos;
                    Color PaperColour = new Color();
                    Color InkColour = new Color();
                    // Paper takes attribute bits 3–5 plus BRIGHT (bit 6) as bit 3, ink takes bits
                    // 0–2 plus 8 when BRIGHT is set. Attribute 0x47 gives paper 8 and ink 15. The
                    // FLASH bit is ignored here.
                    PaperColour = ULA.ZXColors[Data[AttrIndex] >> 3 & 15]; // Paper
                    // The post-increment moves AttrIndex on once per cell; attributes are stored
                    // in the same order as BlockPos walks the cells.
                    InkColour = ULA.ZXColors[(Data[AttrIndex] & 7) | (((Data[AttrIndex++] & 64) == 64) ? 8 : 0)]; // Ink

                    for (int i = 0; i < 8; i++)
                    {
                        int ByteAdr = BlockAdr + (i << 8);
                        if (Data.Length == 6914)
                        {
							// 2 bytes header
							ByteAdr++;
                        }
                        byte ByteSCR = Data[ByteAdr];
                        int XPos = (BlockPos & 31) * 8;
                        int YPos = ThirdScr * 64 + BlockPos / 32 * 8;
                        for (int bitloop = 0; bitloop < 8; bitloop++)
                        {
                            // Bit 7 is the leftmost pixel; the byte is shifted left to bring each
                            // next pixel into bit 7.
                            if ((ByteSCR & 128) == 128)
                                ImageData.SetPixel((Border ? 32 : 0) + XPos + bitloop, (Border ? 24 : 0) + YPos + i, InkColour);
                            else
                                ImageData.SetPixel((Border ? 32 : 0) + XPos + bitloop, (Border ? 24 : 0) + YPos + i, PaperColour);
                            ByteSCR = (byte)(ByteSCR << 1);
                        }
                    }
                }
            }
            return ImageData;
        }
        /// <summary>
        /// Same decoding as Scr2Image without a border, drawn into a 512×192 bitmap holding two
        /// frames side by side: the left half is the normal image, the right half swaps ink and
        /// paper in every cell whose FLASH bit is set.
        /// </summary>
        public static Bitmap Scr2FlashImage(byte[] Data)
        {
            Bitmap ImageData = new Bitmap(512, 192);
            int AttrIndex = 6144; // 4 higher address, 8 is offset in 2048 block 
			if (Data.Length == 6914)
            {
				// 2 bytes header
				AttrIndex++;
            }
            for (int ThirdScr = 0; ThirdScr < 3; ThirdScr++)
            {    // 3x6144
                for (int BlockPos = 0; BlockPos < 256; BlockPos++)
                {
                    int BlockAdr = ThirdScr * 2048 + BlockPos;
                    var c_Flash = ((Data[AttrIndex] & 128) == 128);
                    Color PaperColour = ULA.ZXColors[Data[AttrIndex] >> 3 & 15]; // Paper
                    Color InkColour = ULA.ZXColors[(Data[AttrIndex] & 7) | (((Data[AttrIndex++] & 64) == 64) ? 8 : 0)]; // Ink

                    for (int i = 0; i < 8; i++)
                    {
                        int ByteAdr = BlockAdr + (i << 8);
                        if (Data.Length == 6914)
                        {
							// 2 bytes header
							ByteAdr++;
                        }
                        byte ByteSCR = Data[ByteAdr];
                        int XPos = (BlockPos & 31) * 8;
                        int YPos = ThirdScr * 64 + BlockPos / 32 * 8;
                        for (int bitloop = 0; bitloop < 8; bitloop++)
                        {
                            if ((ByteSCR & 128) == 128)
                            {
                                ImageData.SetPixel(XPos + bitloop, YPos + i, InkColour);
                                if(c_Flash)
                                    ImageData.SetPixel(256 + XPos + bitloop, YPos + i, PaperColour);
                                else
                                    ImageData.SetPixel(256 + XPos + bitloop, YPos + i, InkColour);
                            }
                            else
                            {
                                ImageData.SetPixel(XPos + bitloop, YPos + i, PaperColour);
                                if(c_Flash)
                                    ImageData.SetPixel(256 + XPos + bitloop, YPos + i, InkColour);
                                else
                                    ImageData.SetPixel(256 + XPos + bitloop, YPos + i, PaperColour);
                            }

                            ByteSCR = (byte)(ByteSCR << 1);
                        }
                    }
                }
            }
            return ImageData;
        }

        #region LSN functions
        /// <summary>
        /// Serialises the machine into LSN: a list of blocks, each a NUL-terminated name, a 3-byte
        /// little-endian length and the payload, written to MEM and then LZMA-compressed behind a
        /// 7-byte prefix. Blocks come in the order Info, Model, Date, CPU, Joystick, AY, optional
        /// TurboSound, SAA and ULAplus, MHB8255, RAM. A model not listed gets no Info or Model
        /// block and an empty RAM block.
        /// </summary>
        public static byte[] LSN_SnapshotSave()
		{
			MEM = new MemoryStream(0);
			switch (ULA.SelectedModel)
			{
				case ULA.ModelSpectrum48:
					SnpW_Block("Info", "ZX Spectrum 48");
					SnpW_Block("Model", "ZX48");
					break;
				case ULA.ModelSpectrum128:
					SnpW_Block("Info", "ZX Spectrum 128");
					SnpW_Block("Model", "ZX128");
					break;
				case ULA.ModelDidaktikGama:
					SnpW_Block("Info", "Didaktik Gama 80");
					SnpW_Block("Model", "DG80");
					break;
				case ULA.ModelDidaktikGama192:
					SnpW_Block("Info", "Didaktik Gama 192");
					SnpW_Block("Model", "DG192");
					break;
				case ULA.ModelSpectrumLamac528:
					SnpW_Block("Info", "ZX Spectrum 48 + Lamac 528");
					SnpW_Block("Model", "ZXLM528");
					break;
				case ULA.ModelSpectrumTroller80:
					SnpW_Block("Info", "ZX Spectrum 48 + Troller 80");
					SnpW_Block("Model", "ZXTRO80");
					break;
				case ULA.ModelSpectrumSparrow48:
					SnpW_Block("Info", "ZX Sparrow 48");
					SnpW_Block("Model", "ZXSPARROW");
					break;
			}
			// Current local time as day.month.year hours:minutes; InsertSnapshot does not read
			// this block.
			SnpW_Block("Date", DateTime.Now.ToString("dd.MM.yyyy HH:mm"));

			MemoryStream MD = new MemoryStream(0);
			// Swapping to the alternate set, writing it, and swapping back leaves the CPU as it
			// was. The CPU block is 29 bytes: alternate L H E D C B F A, main L H E D C B F A, I,
			// R, IY, IX, PC, SP (low byte first), IM, flags, border.
			Z80.ex_AF_AF_NoCycle();
			Z80.exx_NoCycle();
			MD.WriteByte((byte)Z80.L);
			MD.WriteByte((byte)Z80.H);
			MD.WriteByte((byte)Z80.E);
			MD.WriteByte((byte)Z80.D);
			MD.WriteByte((byte)Z80.C);
			MD.WriteByte((byte)Z80.B);
			MD.WriteByte((byte)Z80.F);
			MD.WriteByte((byte)Z80.A);
			Z80.exx_NoCycle();
			Z80.ex_AF_AF_NoCycle();
			MD.WriteByte((byte)Z80.L);
			MD.WriteByte((byte)Z80.H);
			MD.WriteByte((byte)Z80.E);
			MD.WriteByte((byte)Z80.D);
			MD.WriteByte((byte)Z80.C);
			MD.WriteByte((byte)Z80.B);
			MD.WriteByte((byte)Z80.F);
			MD.WriteByte((byte)Z80.A);
			MD.WriteByte((byte)Z80.I);
			MD.WriteByte((byte)Z80._R);
			MD.WriteByte((byte)(Z80._IY & 0xFF));
			MD.WriteByte((byte)(Z80._IY >> 8));
			MD.WriteByte((byte)(Z80._IX & 0xFF));
			MD.WriteByte((byte)(Z80._IX >> 8));
			MD.WriteByte((byte)(Z80.PC & 0xFF));
			MD.WriteByte((byte)(Z80.PC >> 8));
			MD.WriteByte((byte)(Z80.SP & 0xFF));
			MD.WriteByte((byte)(Z80.SP >> 8));
			MD.WriteByte((byte)Z80.IM);

			// Bit 0 is IFF1, bit 1 IFF2, bit 2 a pending EI. With both flip-flops set and no
			// pending EI the byte is 3; the "cpu" case of InsertSnapshot decodes the same bits.
			byte DataFlag = 0;
			if (Z80.IFF2)
				DataFlag = 2;
			if (Z80.IFF1_ei)
				DataFlag += 1;
			if (Z80.WaitToEI == 1)
				DataFlag += 4;
			MD.WriteByte(DataFlag);
			MD.WriteByte(ULA.BorderColor);
            SnpW_Block("CPU", MD.ToArray());
			MD.Dispose();

			// Any joystick not matched below is stored as "Cursor keys", which InsertSnapshot does
			// not recognise, so loading leaves the current joystick setting.
			string Joy = "Cursor keys";
			switch (ULA.Joystick)
			{
				case ULA.Joystick_Kempston: Joy = "Kempston"; break;
				case ULA.Joystick_Sinclair1: Joy = "Sinclair1"; break;
				case ULA.Joystick_Sinclair2: Joy = "Sinclair2"; break;
				case ULA.Joystick_Protek: Joy = "Protek"; break;
			}
			SnpW_Block("Joystick", Joy);

			// 16 AY registers followed by the selected register index: 17 bytes.
			byte[] data = new byte[17];
			for (int i = 0; i < 16; i++)
			{
				data[i] = (byte)Audio.AY1.ReadReg(i);
			}
			data[16] = (byte)Audio.AY1.AY_SelectedReg;
			SnpW_Block("AY", data);

			if (Audio.TurboSound_Enable)
            {
                // Second AY chip: 16 registers, its selected register, then the active-chip
                // selection: 18 bytes.
                data = new byte[18];
                for (int i=0; i<16; i++)
                {
					data[i] = (byte)Audio.AY2.ReadReg(i);
                }
                data[16] = (byte)Audio.AY2.AY_SelectedReg;
                data[17] = (byte)Audio.TurboSound_chip_sel;
                SnpW_Block("TurboSound", data);
            }

            if (Audio.SAA_Enable)
            {
                // 32 SAA registers plus the selected register: 33 bytes.
                data = new byte[33];
                for (int i=0; i<32; i++)
                {
					data[i] = Audio.SAA.SAAregistry[i];
                }
                data[32] = (byte)Audio.SAA.SelectedReg;
                SnpW_Block("SAA", data);

            }
			if (ULA.UlaPlusPaletteEnable)
			{
				// 64 palette entries, the palette-enable flag and the selected register: 66 bytes.
				data = new byte[66];
				for (int i = 0; i < 64; i++)
				{
					data[i] = ULA.UlaPlusColors[i];
				}
				data[64] = (byte)(ULA.UlaPlus_Reg64 ? 1 : 0);
				data[65] = (byte)ULA.UlaPlus_SelectedReg;
				SnpW_Block("ULAplus", data);
			}
			data = new byte[4];
			data[0] = ULA.MHB_CWR;
			data[1] = ULA.MHB_A;
			data[2] = ULA.MHB_B;
			data[3] = ULA.MHB_C;
			SnpW_Block("MHB8255", data);

			// The RAM payload layout depends on the model and must match the "ram" case of
			// InsertSnapshot. 48K: the 48 KB from address 16384 as currently mapped. 128: banks
			// 0–7 then the last 0x7FFD value, 131073 bytes. Didaktik Gama and Troller: banks 1–5
			// plus paging bytes. Lamac: 33 banks plus its register. Sparrow: 11 banks plus
			// RamMap[0].
			byte[] FullRam = new byte[0];
			switch (ULA.SelectedModel)
			{
				case ULA.ModelSpectrum48:
					FullRam = new byte[3 * 16384];
					for (int i = 0; i < 3 * 16384; i++)
					{
						FullRam[i] = Z80.peekB_Fast(16384 + i);
					}
					break;
				case ULA.ModelSpectrum128:
					FullRam = new byte[8 * 16384 + 1];
					int OutRamPos = 0;
					for (int block = 0; block < 8; block++)
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
					}
					FullRam[OutRamPos] = (byte)ULA.Last7FFD;
					break;
				case ULA.ModelDidaktikGama: // dg80
					FullRam = new byte[5 * 16384 + 1];
					OutRamPos = 0;
					for (int block = 1; block < 6; block++)
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
					}
					FullRam[OutRamPos] = (byte)ULA.RAMpage;
					break;
				case ULA.ModelDidaktikGama192:
					FullRam = new byte[12 * 16384 + 2];
					OutRamPos = 0;
					// The loop takes banks 0–7, jumps from 8 to 11 and stops after 14: 12 banks,
					// matching the 12*16384 + 2 size.
					for (int block = 0; block < 15; )
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
						block++;
						if (block == 8)
							block = 11;
					}
					FullRam[OutRamPos++] = ULA.Port255;
					FullRam[OutRamPos] = (byte)ULA.Last7FFD;
					break;
				case ULA.ModelSpectrumLamac528:
					FullRam = new byte[33 * 16384 + 1];
					OutRamPos = 0;
					for (int block = 0; block < 33; block++)
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
					}
					FullRam[OutRamPos] = (byte)ULA.LamacReg;
					break;
				case ULA.ModelSpectrumTroller80:
					FullRam = new byte[5 * 16384 + 2];
					OutRamPos = 0;
					for (int block = 1; block < 6; block++)
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
					}
					FullRam[OutRamPos++] = ULA.Port255;
					FullRam[OutRamPos] = (byte)(ULA.TrollerReg ? 1 : 0);
					break;
				case ULA.ModelSpectrumSparrow48:
					FullRam = new byte[11 * 16384 + 1];
					OutRamPos = 0;
					for (int block = 0; block < 11; block++)
					{
						for (int i = 0; i < 16384; i++)
						{
							FullRam[OutRamPos++] = Z80.RAM[i, block];
						}
					}
					FullRam[OutRamPos] = (byte)Z80.RamMap[0];
					break;
			}

			SnpW_Block("RAM", FullRam);

			// The whole block list is LZMA-compressed; the prefix written below is not compressed.
			byte[] SNP_file = SevenZipHelper.Compress(MEM.ToArray());
			MEM.Dispose();
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			// The 6-byte tag that InsertSnapshot checks before decompressing.
			byte[] L1 = encoding.GetBytes("LnxSnp");
			// Length is the 6-byte tag, one version byte and the compressed size.
			byte[] FileChars = new byte[SNP_file.Length + 1 + L1.Length];
			// Copying the payload before the tag is harmless because the two ranges do not
			// overlap.
			SNP_file.CopyTo(FileChars, 7);
			// The file is the 6-byte ASCII tag at offset 0 (its bytes sum to 611, which
			// InsertSnapshot checks), the version byte at offset 6 and the LZMA block list from
			// offset 7.
			L1.CopyTo(FileChars, 0);
			FileChars[6] = 10; //statesnp.version. file version.
			return FileChars;
		}
		#endregion

		#region SNP snapshot format
		/// <summary>
		/// Writes the SNA layout: a 27-byte header (I, alternate HL DE BC AF, HL DE BC, IY, IX,
		/// interrupt flags, R, AF, SP, IM, border) and the 48 KB from address 16384. The 48K
		/// variant has no PC field, so PC is pushed onto the emulated stack before the dump and
		/// popped afterwards. The 128 variant appends PC, the last 0x7FFD value, a zero byte and
		/// the banks not already in the 48 KB image.
		/// </summary>
		public static byte[] SNP_SnapshotSave(bool SNP128)
		{
			MEM = new MemoryStream(0);
			// REG block
			if (!SNP128)
                Z80.push(Z80.PC);
			MEM.WriteByte((byte)Z80.I);
			Z80.ex_AF_AF_NoCycle();
			Z80.exx_NoCycle();
			MEM.WriteByte((byte)Z80.L);
			MEM.WriteByte((byte)Z80.H);
			MEM.WriteByte((byte)Z80.E);
			MEM.WriteByte((byte)Z80.D);
			MEM.WriteByte((byte)Z80.C);
			MEM.WriteByte((byte)Z80.B);
			MEM.WriteByte((byte)Z80.F);
			MEM.WriteByte((byte)Z80.A);
			Z80.exx_NoCycle();
			Z80.ex_AF_AF_NoCycle();
			MEM.WriteByte((byte)Z80.L);
			MEM.WriteByte((byte)Z80.H);
			MEM.WriteByte((byte)Z80.E);
			MEM.WriteByte((byte)Z80.D);
			MEM.WriteByte((byte)Z80.C);
			MEM.WriteByte((byte)Z80.B);
			MEM.WriteByte((byte)(Z80._IY & 0xFF));
			MEM.WriteByte((byte)(Z80._IY >> 8));
			MEM.WriteByte((byte)(Z80._IX & 0xFF));
			MEM.WriteByte((byte)(Z80._IX >> 8));
			byte DataFlag = 0;
			// SNA flags: bit 2 is IFF2 and bit 1 IFF1, so both set gives 6; the ".sna" case of
			// InsertSnapshot tests the same bits.
			if (Z80.IFF2)
				DataFlag = 4;
			if (Z80.IFF1_ei)
				DataFlag += 2;
			MEM.WriteByte(DataFlag);
			MEM.WriteByte((byte)Z80._R);
			MEM.WriteByte((byte)Z80.F);
			MEM.WriteByte((byte)Z80.A);
			MEM.WriteByte((byte)(Z80.SP & 0xFF));
			MEM.WriteByte((byte)(Z80.SP >> 8));
			MEM.WriteByte((byte)Z80.IM);
			MEM.WriteByte(ULA.BorderColor);

			// Read through the current memory map, so the 48 KB part holds banks 5 and 2 and
			// whichever bank is paged at 0xC000.
			for (int i = 16384; i < 65536; i++)
			{
				MEM.WriteByte(Z80.peekB_Fast(i));
			}
			// For 48K the stream is returned without being disposed.
			if (!SNP128)
			{
                Z80.pop();
                return MEM.ToArray();
			}
			MEM.WriteByte((byte)(Z80.PC & 0xFF));
			MEM.WriteByte((byte)(Z80.PC >> 8));
			MEM.WriteByte((byte)ULA.Last7FFD);
			MEM.WriteByte(0x00);

			// Banks 2 and 5 and the bank paged at 0xC000 are already in the 48 KB part, so only
			// the others follow, in ascending order; InsertSnapshot reads them back in the same
			// order.
			for (int block = 0; block < 8; block++)
			{
				switch (block)
				{
					case 2:
						continue;
					case 5:
						continue;
				}
				if (block != (ULA.RAMpage & 7))
				{
					for (int i = 0; i < 16384; i++)
					{
						MEM.WriteByte(Z80.RAM[i, block]);
					}
				}
			}
			byte[] tmp1 = MEM.ToArray();
			MEM.Dispose();
			return tmp1;
		}

		/// <summary>
		/// Writes one tagged block: the name, a 3-byte placeholder, the text, then seeks back to
		/// fill in the payload length and returns to the end. Example: ("Model", "ZX48") writes
		/// "Model\0", length 5 (four letters and the NUL), "ZX48\0": 14 bytes.
		/// </summary>
		static void SnpW_Block(string Typ, string Text)
		{
			SnpW_TXT(Typ);
			int FilePos1 = (int)MEM.Position;
			MEM.Position += 3;
			int Start1 = (int)MEM.Position;
			SnpW_TXT(Text);
			int FilePos2 = (int)MEM.Position;
			Start1 = (int)MEM.Position - Start1;
			MEM.Position = FilePos1;
			Snp_3byte(Start1);
			MEM.Position = FilePos2;
		}
		/// <summary>
		/// Same as the text overload, but the payload is the raw bytes, so the length equals
		/// Data.Length.
		/// </summary>
		static void SnpW_Block(string Typ, byte[] Data)
		{
			SnpW_TXT(Typ);
			int FilePos1 = (int)MEM.Position;
			MEM.Position += 3;
			int Start1 = (int)MEM.Position;
			SnpW_Data(Data);
			int FilePos2 = (int)MEM.Position;
			Start1 = (int)MEM.Position - Start1;
			MEM.Position = FilePos1;
			Snp_3byte(Start1);
			MEM.Position = FilePos2;
		}

		/// <summary>
		/// Encodes as UTF-8 followed by a NUL. LSN_GetText turns each byte into one character, so
		/// only ASCII text reads back unchanged.
		/// </summary>
		static void SnpW_TXT(string text)
		{
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			byte[] data = encoding.GetBytes(text);
			MEM.Write(data, 0, data.Length);
			MEM.WriteByte(0x00);
		}

		static void SnpW_Data(byte[] data)
		{
			MEM.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Writes the low 16 bits of value, low byte first.
		/// </summary>
		static void Snp_Word(int value)
		{
			MEM.WriteByte((byte)(value & 0xFF));
			MEM.WriteByte((byte)((value >> 8) & 0xFF));
		}

		/// <summary>
		/// Writes the low 24 bits, low byte first, so lengths up to 16777215 fit; the largest RAM
		/// block, Lamac's 33*16384 + 1 = 540673 bytes, needs all three.
		/// </summary>
		static void Snp_3byte(int value)
		{
			MEM.WriteByte((byte)(value & 0xFF));
			MEM.WriteByte((byte)((value >> 8) & 0xFF));
			MEM.WriteByte((byte)((value >> 16) & 0xFF));
		}
		#endregion

		/// <summary>
		/// Loads a program's snapshot data into the emulator according to its extension and returns
		/// whether it succeeded. Before touching state it sets CPU_pause and waits up to ten 100 ms
		/// steps for CPU_is_paused, giving up with false otherwise. The CPU is resumed only when no
		/// debug window is open. ".z80" and unknown extensions return false.
		/// </summary>
		public static bool InsertSnapshot(ProgramInfoDef Prog)
        {
            Z80.MegaTurbo = false;
            if (Prog == null)
            {
                XNA.Message = "Error: datafile corrupt";
                return false;
            }
            string Snp = Prog.Extension.ToLower();
            switch (Snp)
            {
				case ".sna":
                    // More than 65535 bytes means a 128K SNA: the Element model only sets its
                    // first port to 1, other models switch to Spectrum 128 unless already
                    // selected. A 48K SNA is 27 + 49152 = 49179 bytes.
                    if (ULA.SelectedModel == ULA.ModelElement)
                    {
                        if (Prog.Data.Length > 65535)
                            Element.eZXI_Ports[0] = 1;
                    }
                    else if (Prog.Data.Length > 65535 && ULA.SelectedModel != ULA.ModelSpectrum128)
                    {
						ULA.ChangeHW(ULA.ModelSpectrum128, true);
					}
					System.Threading.Thread.Sleep(100);
					Z80.CPU_pause = true;
					int Timeout = 10;
					while(!Z80.CPU_is_paused && Timeout > 0)
					{
						Z80.CPU_pause = true;
						System.Threading.Thread.Sleep(100);
						Timeout--;
					}
					if(Timeout == 0)
					{
						return false;
					}
					Z80.IFF1_ei = false;
					Z80.IFF2 = false;
					// load snap
					Z80.I = Prog.Data[0];
					// The exchanges select the alternate set for the next four loads and the
					// second pair restores the main set; the two exchanges commute, so their order
					// is unimportant.
					Z80.exx_NoCycle();
					Z80.ex_AF_AF_NoCycle();
					Z80.HL(Prog.Data[1] + (Prog.Data[2] << 8));
					Z80.DE(Prog.Data[3] + (Prog.Data[4] << 8));
					Z80.BC(Prog.Data[5] + (Prog.Data[6] << 8));
					Z80.AF(Prog.Data[7] + (Prog.Data[8] << 8));
					Z80.exx_NoCycle();
					Z80.ex_AF_AF_NoCycle();
					Z80.HL(Prog.Data[9] + (Prog.Data[10] << 8));
					Z80.DE(Prog.Data[11] + (Prog.Data[12] << 8));
					Z80.BC(Prog.Data[13] + (Prog.Data[14] << 8));
					Z80.IY(Prog.Data[15] + (Prog.Data[16] << 8));
					Z80.IX(Prog.Data[17] + (Prog.Data[18] << 8));
					if ((Prog.Data[19] & 4) == 0)
						Z80.IFF2 = false;
					else
						Z80.IFF2 = true;
					if ((Prog.Data[19] & 2) == 0)
						Z80.IFF1_ei = false;
					else
						Z80.IFF1_ei = true;
					Z80._R = Prog.Data[20];
					Z80.AF(Prog.Data[21] + (Prog.Data[22] << 8));
					Z80.SP = (ushort)(Prog.Data[23] + (Prog.Data[24] << 8));
					Z80.IM = Prog.Data[25];
					ULA.BorderColor = (byte)(Prog.Data[26] & 7);
					// The port is written before the 48 KB copy so that the bank named at offset
					// 49181 (27 + 49152 for the 48 KB, plus 2 for PC) is paged at 0xC000 and
					// receives the last 16 KB.
					if (Prog.Data.Length > 65535)
					{
						// 128k
						ULA.WritePort(0xFD, Prog.Data[49181], 0x7F);
					}
					// 48k block
					int Pos = 27;
					int a = 16384;
					while (a < 65536)
					{
						Z80.WriteToMemory_Fast(a, Prog.Data[Pos]);
						a++;
						Pos++;
					}
					// A 48K snapshot has PC on its stack; RetN pops it into PC, undoing the push
					// done when saving.
					if (Prog.Data.Length < 65535)
					{
						// 48k SNAPSHOT
						Z80.RetN();
						ULA.VideoRefresh();
                        if (ZXspectrumForm.Debug_Window == null)
                        {
                            Z80.CPU_pause = false;
                        }
						return true;
					}
					// 128k
					Z80.PC = (ushort)(Prog.Data[49179] + (Prog.Data[49180] << 8));
					// 128k RAM blocky
					ULA.WritePort(0xFD, Prog.Data[49181], 0x7F);
					// cteni ram
					Pos = 49183;
					// The bank now at 0xC000 was filled by the 48 KB copy, as were banks 5 and 2,
					// so those three are skipped and the rest are read in ascending order from
					// offset 49183.
					int RamPage = Z80.RamMap[3];
					for (int block = 0; block < 8; block++)
					{
						switch (block)
						{
							case 2:
								continue;
							case 5:
								continue;
						}
						if (block != RamPage)
						{
							a = 0;
							while (a < 16384)
							{
								Z80.RAM[a, block] = Prog.Data[Pos];
								a++;
								Pos++;
							}
						}
					}
					ULA.VideoRefresh();
                    if (ZXspectrumForm.Debug_Window == null)
                    {
                        Z80.CPU_pause = false;
                    }
                    return true;

				case ".z80":
					return false;

				// The first six bytes must sum to 611 and start with 0x4C, as written by
				// LSN_SnapshotSave; otherwise nothing is loaded.
				case ".lsn":
					int Header = 0;
					for (int i = 0; i < 6; i++)
						Header += Prog.Data[i];
					if (Header != 611 || Prog.Data[0] != 0x4C)
						return false;
					MB03.WritePort(0x70, 0x3B, 0);
					MB03.WritePort(0x71, 0x3B, 0); // port.1=0:disable_rom_shadow
					try
					{
						// Drops the 6-byte tag and the version byte; the version is not checked.
						LSNdata = new byte[Prog.Data.Length - 7];
						for (int i = 0; i < LSNdata.Length; i++)
						{
							LSNdata[i] = Prog.Data[i + 7];
						}
						LSNdata = SevenZipHelper.Decompress(LSNdata);
						LSNpos = 0;
						// Blocks are handled in file order, so the "model" block has to come
						// before "ram", whose layout depends on the model selected then;
						// LSN_SnapshotSave writes it second. Unknown block names are skipped
						// through blockEnd.
						while (LSNpos < LSNdata.Length)
						{
							string blockName = LSN_GetText().ToLower();
							// blockEnd is the absolute end of the current block: the position
							// after the name, plus the 3-byte length, plus 3 for the length field
							// itself. The value is computed before LSN_Get3W advances LSNpos, so
							// later reads inside the case do not affect where the next block
							// starts.
							int blockEnd = LSNpos + LSN_Get3W() + 3;
							switch (blockName)
							{
								case "model":
									// The model value is compared case-sensitively, unlike the
									// block name. An unknown model returns false before the CPU is
									// paused.
									switch (LSN_GetText())
									{
										case "ZX48":
											ULA.ChangeHW(ULA.ModelSpectrum48, true);
											break;
										case "ZX128":
											ULA.ChangeHW(ULA.ModelSpectrum128, true);
											break;
										case "DG80":
											ULA.ChangeHW(ULA.ModelDidaktikGama, true);
											break;
										case "DG192":
											ULA.ChangeHW(ULA.ModelDidaktikGama192, true);
											break;
										case "ZXLM528":
											ULA.ChangeHW(ULA.ModelSpectrumLamac528, true);
											break;
										case "ZXTRO80":
											ULA.ChangeHW(ULA.ModelSpectrumTroller80, true);
											break;
										case "ZXSPARROW":
											ULA.ChangeHW(ULA.ModelSpectrumSparrow48, true);
											break;
										default: return false;
									}
									Z80.CPU_pause = true;
									Timeout = 10;
									while (!Z80.CPU_is_paused && Timeout > 0)
									{
										Z80.CPU_pause = true;
										System.Threading.Thread.Sleep(100);
										Timeout--;
									}
									if (Timeout == 0)
									{
										return false;
									}
									break;
								case "joystick":
									switch (LSN_GetText().ToLower())
									{
										case "kempston": ULA.Joystick = ULA.Joystick_Kempston; break;
										case "sinclair1": ULA.Joystick = ULA.Joystick_Sinclair1; break;
										case "sinclair2": ULA.Joystick = ULA.Joystick_Sinclair2; break;
										case "protek": ULA.Joystick = ULA.Joystick_Protek; break;
									}
									break;
								case "ay":
									for (int i = 0; i < 16; i++)
									{
										Audio.AY1.AY_WriteToRegister(i, LSNdata[LSNpos++]);
									}
									Audio.AY1.AY_SelectedReg = LSNdata[LSNpos++];
									break;
								case "turbosound":
									// A "turbosound" block turns TurboSound on; its absence does
									// not turn it off.
									Audio.TurboSound_Enable = true;
									for (int i = 0; i < 16; i++)
									{
										Audio.AY2.AY_WriteToRegister(i, LSNdata[LSNpos++]);
									}
									Audio.AY2.AY_SelectedReg = LSNdata[LSNpos++];
									Audio.TurboSound_chip_sel = LSNdata[LSNpos++] == 1 ? 1 : 0;
									break;
								case "saa":
									// Enables the SAA hardware before its registers are written.
									ULA.HW_Enable(ULA.HW_SAA);
									for (int i = 0; i < 32; i++)
									{
										Audio.SAA.WriteToRegister(i, LSNdata[LSNpos++]);
									}
									Audio.SAA.SelectedReg = LSNdata[LSNpos++];
									break;
								case "ulaplus":
									for (int i = 0; i < 64; i++)
									{
										ULA.UlaPlusColors[i] = LSNdata[LSNpos++];
									}
									ULA.UlaPlus_Reg64 = LSNdata[LSNpos++] == 1;
									ULA.UlaPlus_SelectedReg = LSNdata[LSNpos++];
									break;
								case "mhb8255":
									ULA.MHB_CWR = LSNdata[LSNpos++];
									ULA.MHB_A = LSNdata[LSNpos++];
									ULA.MHB_B = LSNdata[LSNpos++];
									ULA.MHB_C = LSNdata[LSNpos++];
									break;

								case "cpu":
									// Mirrors the CPU block of LSN_SnapshotSave: first the
									// alternate set through the two exchanges, then the main set.
									Z80.ex_AF_AF_NoCycle();
									Z80.exx_NoCycle();

									Z80.L = LSNdata[LSNpos++];
									Z80.H = LSNdata[LSNpos++];
									Z80.E = LSNdata[LSNpos++];
									Z80.D = LSNdata[LSNpos++];
									Z80.C = LSNdata[LSNpos++];
									Z80.B = LSNdata[LSNpos++];
									Z80.F = LSNdata[LSNpos++];
									Z80.A = LSNdata[LSNpos++];
									
									Z80.exx_NoCycle();
									
									Z80.ex_AF_AF_NoCycle();
									
									Z80.L = LSNdata[LSNpos++];
									Z80.H = LSNdata[LSNpos++];
									Z80.E = LSNdata[LSNpos++];
									Z80.D = LSNdata[LSNpos++];
									Z80.C = LSNdata[LSNpos++];
									Z80.B = LSNdata[LSNpos++];
									Z80.F = LSNdata[LSNpos++];
									Z80.A = LSNdata[LSNpos++];
									Z80.I = LSNdata[LSNpos++];
									Z80._R = LSNdata[LSNpos++];
									Z80._IY = LSNdata[LSNpos++];
									Z80._IY += LSNdata[LSNpos++] << 8;
									Z80._IX = LSNdata[LSNpos++];
									Z80._IX += LSNdata[LSNpos++] << 8;
									// C# evaluates operands left to right, so the first increment
									// reads the low byte and the second the high byte.
									Z80.PC = (ushort)(LSNdata[LSNpos++] + 256 * LSNdata[LSNpos++]);
									Z80.SP = LSNdata[LSNpos++];
									Z80.SP |= (ushort)(LSNdata[LSNpos++] << 8);
									Z80.IM = LSNdata[LSNpos++];
									byte DataFlag = LSNdata[LSNpos++];
									if ((DataFlag & 1) == 1)
										Z80.IFF1_ei = true;
									else
										Z80.IFF1_ei = false;
									Z80.IFF2 = ((DataFlag & 2) == 2);
									Z80.WaitToEI = (DataFlag & 4) == 4 ? 1 : 0;
									ULA.BorderColor = LSNdata[LSNpos++];
									break;
								// Decoded for the model currently selected, which the "model"
								// block has just set.
								case "ram":
									switch (ULA.SelectedModel)
									{
										case ULA.ModelSpectrum48:
											for (int Adr = 16384; Adr < 65536; Adr++)
											{
												Z80.pokeb(Adr, LSNdata[LSNpos++]);
											}
											break;
										case ULA.ModelSpectrum128:
											//RAM
											for (int block = 0; block < 8; block++)
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
											}
											// RamPage128Blocked is cleared before the saved 0x7FFD
											// value is replayed through the port write.
											ULA.RamPage128Blocked = false;
											ULA.WritePort(0xFD, LSNdata[LSNpos++], 0x7F);
											break;
										case ULA.ModelDidaktikGama:
											for (int block = 1; block < 6; block++)
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
											}
											ULA.RAMpage = LSNdata[LSNpos++];
											break;
										case ULA.ModelDidaktikGama192:
											for (int block = 0; block < 15; )
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
												block++;
												if (block == 8)
													block = 11;
											}
											ULA.Port255 = LSNdata[LSNpos++];
											ULA.Last7FFD = LSNdata[LSNpos++];
											// The low three bits of the saved 0x7FFD value are the
											// RAM page.
											ULA.RAMpage = ULA.Last7FFD & 7;
											break;
										case ULA.ModelSpectrumLamac528:		// LAMAC 32+1 ram
											for (int block = 0; block < 33; block++)
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
											}
											ULA.MemoryExpansionLamac(LSNdata[LSNpos++]);
											break;
										case ULA.ModelSpectrumTroller80:	// TROLLER 
											for (int block = 1; block < 6; block++)
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
											}
											ULA.Port255 = LSNdata[LSNpos++];
											ULA.TrollerReg = LSNdata[LSNpos++] == 1;
											ULA.TrollerRamChange();
											break;
										case ULA.ModelSpectrumSparrow48: // 11RAMs
											for (int block = 0; block < 11; block++)
											{
												for (int i = 0; i < 16384; i++)
												{
													Z80.RAM[i, block] = LSNdata[LSNpos++];
												}
											}
											Z80.RamMap[0] = LSNdata[LSNpos++];
											break;
									}
									break;
							}
							// Jumps to the end of the block whatever the case consumed, so a block
							// with extra or unread bytes does not shift the next one.
							LSNpos = blockEnd;
						}
                        if (ZXspectrumForm.Debug_Window == null)
                        {
                            Z80.CPU_pause = false;
                        }
                        ULA.VideoRefresh();
						return true;
					}
					catch
					{
						// A truncated or corrupt payload ends up here, for example through an
						// index past the end of LSNdata.
						return false;
					}
				default:
					return false;
			}
		}

		/// <summary>
		/// Reads bytes up to a NUL, turning each byte into one character, and moves past the NUL. A
		/// missing terminator runs past the end of LSNdata and throws.
		/// </summary>
		static string LSN_GetText()
		{
			string text = "";
			while (LSNdata[LSNpos] != 0)
			{
				text += (char)LSNdata[LSNpos++];
			}
			LSNpos++;
			return text;
		}
		/// <summary>
		/// Little-endian 16-bit read: bytes 0x34 0x12 give 0x1234.
		/// </summary>
		static int LSN_GetWord()
		{
			int value;
			value = LSNdata[LSNpos++];
			value += LSNdata[LSNpos++] << 8;
			return value;
		}
		/// <summary>
		/// Little-endian 24-bit read: bytes 05 00 00 give 5, bytes 00 00 01 give 65536.
		/// </summary>
		static int LSN_Get3W()
		{
			int value;
			value = LSNdata[LSNpos++];
			value += LSNdata[LSNpos++] << 8;
			value += LSNdata[LSNpos++] << 16;
			return value;
		}
		/// <summary>
		/// Returns a new array one longer with Block at the end; Tape itself is not changed.
		/// </summary>
		public static TzxDef[] TapeBlock_Add(TzxDef[] Tape, TzxDef Block)
        {
            TzxDef[] NewT = new TzxDef[Tape.Length + 1];
            Tape.CopyTo(NewT, 0);
            NewT[Tape.Length] = Block;
            return NewT;
        }

        /// <summary>
        /// Replaces the loaded tape; false when AnyTape2Tzx returns null for an unsupported or
        /// malformed image.
        /// </summary>
        public static bool InsertTape(ProgramInfoDef Prog)
        {
           ULA.TapeBlocks = AnyTape2Tzx(Prog);
            if (ULA.TapeBlocks == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Divides by 1024 at most twice with integer division, so values are truncated: 500 gives
        /// "500 B", 1536 gives "1KB", 3145728 gives "3MB". The space in " B" gives every unit two
        /// characters.
        /// </summary>
        public static string FormatedBytesText(int Bytes)
        {
            string Format = " B";
            if (Bytes >= 1024)
            {
                Format = "KB";
                Bytes = Bytes / 1024;
            }
            if (Bytes >= 1024)
            {
                Format = "MB";
                Bytes = Bytes / 1024;
            }
            return Bytes + Format;
        }

        /// <summary>
        /// Stops the tape and converts the program data to tape blocks by extension. TAP data is a
        /// list of 2-byte little-endian lengths, each followed by that many bytes. TZX data must
        /// start with "ZXTape!", and only blocks 0x10 and 0x11 are kept while 0x21, 0x30 and 0x32
        /// are skipped. Any other block ID, any other extension, or an exception from truncated
        /// data gives null.
        /// </summary>
        public static TzxDef[] AnyTape2Tzx(ProgramInfoDef Prog)
        {
            ULA.TapeControl_Stop();
            TzxDef[] Tape = new TzxDef[0];
            try
            {
                switch (Prog.Extension.ToLower())
                {
                    case ".tap":
                        ULA.TapeBlockNo = 0;
                        for (int i = 0; i < Prog.Data.Length;)
                        {
                            TzxDef TapeData = new TzxDef();
                            // Example: bytes 13 00 give a 19-byte block, the usual size of a
                            // header block with flag and checksum.
                            TapeData.DataBlock = new byte[Prog.Data[i] + (Prog.Data[i + 1] << 8)];
                            i += 2;
                            TapeData.TzxBlockID = 0x10;
                            for (int i2 = 0; i2 < TapeData.DataBlock.Length; i2++)
                            {
                                TapeData.DataBlock[i2] = Prog.Data[i++];
                            }
                            Tape = TapeBlock_Add(Tape, TapeData);
                        }
                        return Tape;
                    case ".tzx":
                        int ID;
                        ULA.TapeBlockNo = 0;
                        // Check 'ZXTape!' Header
                        string ZXTape = "";
                        for (int i = 0; i < 7; i++)
                        {
                            ZXTape += (char)Prog.Data[i];
                        }
                        if (ZXTape != "ZXTape!")
                        {
                            return null;
                        }
                        // Skips the 10-byte TZX header: the 7-character signature, an end-of-text
                        // byte and two version bytes.
                        int pos = 10;
                        while (pos < Prog.Data.Length)
                        {
                            TzxDef TapeData;
                            int length;
                            ID = Prog.Data[pos++];
                            switch (ID)
                            {
                                case 0x32: // INFO
                                    // Archive info: a 2-byte length plus those 2 bytes is skipped.
                                    length = Prog.Data[pos] + (Prog.Data[pos + 1] << 8) + 2;
                                    pos += length;
                                    break;
                                case 0x30: // TEXT
                                    // A one-byte length plus that byte is skipped.
                                    length = Prog.Data[pos] + 1;
                                    pos += length;
                                    break;
                                case 0x10: // NORMAL BLOCK
                                    // Standard-speed block: a 2-byte pause, a 2-byte length, then
                                    // the data including flag and checksum; the pause is not kept.
                                    pos += 2; // TapeSpeed
                                    // Operands run left to right, so the first pos++ reads the low
                                    // byte.
                                    length = Prog.Data[pos++] + (Prog.Data[pos++] << 8);

                                    TapeData = new TzxDef();
                                    TapeData.DataBlock = new byte[length];
                                    TapeData.TzxBlockID = 0x10;
                                    for (int i2 = 0; i2 < length; i2++)
                                    {
                                        TapeData.DataBlock[i2] = Prog.Data[pos++];
                                    }
                                    Tape = TapeBlock_Add(Tape, TapeData);
                                    break;
                                // Turbo block: five 2-byte pulse lengths are kept, then the pilot
                                // tone length (2), used bits in the last byte (1) and pause (2)
                                // are skipped. The data length is read from the low two of its
                                // three bytes and pos moves past all three: 18 header bytes in
                                // all.
                                case 0x11: // CUSTOM
                                    TapeData = new TzxDef();
                                    TapeData.PilotPulse = Prog.Data[pos++] + (Prog.Data[pos++] << 8);
                                    TapeData.SyncPulse1 = Prog.Data[pos++] + (Prog.Data[pos++] << 8);
                                    TapeData.SyncPulse2 = Prog.Data[pos++] + (Prog.Data[pos++] << 8);
                                    TapeData.ZeroBitPulse = Prog.Data[pos++] + (Prog.Data[pos++] << 8);
                                    TapeData.OneBitPulse = Prog.Data[pos++] + (Prog.Data[pos++] << 8);
                                    pos += 2;
                                    // end of marker
                                    pos++;
                                    pos += 2; // TapeSpeed
                                    length = Prog.Data[pos] + (Prog.Data[pos + 1] << 8);
                                    pos += 3;

                                    TapeData.DataBlock = new byte[length];
                                    TapeData.TzxBlockID = 0x11;
                                    for (int i2 = 0; i2 < length; i2++)
                                    {
                                        TapeData.DataBlock[i2] = Prog.Data[pos++];
                                    }
                                    Tape = TapeBlock_Add(Tape, TapeData);
                                    break;
                                case 0x21: // TEXT
                                    length = Prog.Data[pos] + 1;
                                    pos += length;
                                    break;
                                default: return null; // not supported ID of block in TZX format
                            }
                        }
                        return Tape;
                    default:
                        break;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Same TAP parsing as AnyTape2Tzx but without stopping the tape or a catch, so truncated
        /// input throws instead of returning null.
        /// </summary>
        public static TzxDef[] TAP2TZX(byte[] LoadData)
        {
            int Pos = 0;
            TzxDef[] Tape = new TzxDef[0];

            while (Pos < LoadData.Length)
            {
                TzxDef TapeData = new TzxDef();
                TapeData.DataBlock = new byte[LoadData[Pos] + (LoadData[Pos + 1] << 8)];
                Pos += 2;
                TapeData.TzxBlockID = 0x10;
                for (int i = 0; i < TapeData.DataBlock.Length; i++)
                {
                    TapeData.DataBlock[i] = LoadData[Pos];
                    Pos++;
                }
                Tape = TapeBlock_Add(Tape, TapeData);
            }
            return Tape;
        }

        /// <summary>
        /// Converts TZX to TAP bytes. Only block 0x10 produces output and 0x30 and 0x32 are
        /// skipped; any other ID, including turbo blocks, returns null. A missing signature returns
        /// null too.
        /// </summary>
        public static byte[] TZX2TAP(byte[] LoadData)
        {
            string ZXTape = "";
            for (int i = 0; i < 7; i++)
            {
                ZXTape += (char)LoadData[i];
            }
            if (ZXTape != "ZXTape!")
            {
                return null;
            }
            int pos = 10;
            byte[] Tape = new byte[0];

            while (pos < LoadData.Length)
            {
                byte ID;
                int length;
                ID = LoadData[pos++];
                switch (ID)
                {
                    case 0x32: // INFO
                        length = LoadData[pos] + (LoadData[pos + 1] << 8) + 2;
                        pos += length;
                        break;
                    case 0x30: // TEXT
                        length = LoadData[pos] + 1;
                        pos += length;
                        break;
                    case 0x10: // NORMAL BLOCK
                        pos += 2; // TapeSpeed
                        // The copy starts at the 2-byte length, and length includes those 2 bytes,
                        // so the TAP length prefix is copied with the data: a 19-byte block copies
                        // 21 bytes.
                        length = LoadData[pos] + (LoadData[pos + 1] << 8) + 2;
                        Tape = Add(Tape, LoadData, pos, length);
                        pos += length;
                        break;
                    default: return null; // not supported ID of block in TZX format
                }
            }
            return Tape;
        }

        /// <summary>
        /// Returns OUT followed by delka bytes of IN starting at INpozice.
        /// </summary>
        static byte[] Add(byte[] OUT, byte[] IN, int INpozice, int delka)
        {
            int Pos = 0;
            byte[] PLUS = new byte[OUT.Length + delka];
            foreach (byte bajt in OUT)
            {
                PLUS[Pos] = bajt;
                Pos++;
            }
            for (int i = INpozice; i < INpozice + delka; i++)
            {
                PLUS[Pos] = IN[i];
                Pos++;
            }
            return PLUS;
        }

        /// <summary>
        /// Appends one message by copying into a new array one element longer.
        /// </summary>
        public static void AddErrorToErrorLog(string chyba)
        {
            string[] Old3 = new string[Errors.Length + 1];
            Errors.CopyTo(Old3, 0);
            Old3[Errors.Length] = chyba;
            Errors = Old3;
        }
        /* ---------FILE ------------------*/

        public static void CleanUpFolder()
        {
            // Deletes every file in DBdata and DBpreview whose name without its last four
            // characters is not a LocalDB filename, so stored files are expected to end in a
            // four-character extension such as ".dtx" or ".png". The first exception, such as a
            // missing folder, ends the cleanup silently.
            try
            {
                DirectoryInfo unusedFiles = new DirectoryInfo(ZXspectrumForm.AppDataPath + "DBdata\\");
                FileInfo[] DBdtx = unusedFiles.GetFiles("*.*");
                unusedFiles = new DirectoryInfo(ZXspectrumForm.AppDataPath + "DBpreview\\");
                FileInfo[] DBprev = unusedFiles.GetFiles("*.*");
                FileInfo[] AllFiles = new FileInfo[DBdtx.Length + DBprev.Length];
                DBdtx.CopyTo(AllFiles, 0);
                DBprev.CopyTo(AllFiles, DBdtx.Length);
                for (int i = 0; i < AllFiles.Length; i++)
                {
                    if (LocalDB_FileNameExist(AllFiles[i].Name.Left(AllFiles[i].Name.Length - 4)))
                    {
                        AllFiles[i] = null;
                    }
                }
                foreach (FileInfo file in AllFiles)
                {
                    if (file != null)
                    {
                        File.Delete(file.FullName);
                    }
                }
            }
            catch
            { }
        }
        #region Internet loader
        /// <summary>
        /// Fronta starts with null slots, so this must run before LoadFromInternet.
        /// </summary>
        public static void InitInternetLoader()
        {
            for (int i = 0; i < MaxDownloadedFiles; i++)
            {
                Fronta[i] = new LoadingDef();
            }
        }

        /// <summary>
        /// Queues a download in a free Fronta slot and starts a DownloaderThread on it. Finished
        /// and failed slots are freed first; a request whose filename is already queued returns at
        /// once. When several slots are free the last one found (the highest index) is used, and
        /// with none free the request is dropped. Only data downloads, not previews, call
        /// DownloadCounter.
        /// </summary>
        public static void LoadFromInternet(string Filename, bool DownloadPreview)
        {
            int FreePos = -1;
            for (int i = 0; i < MaxDownloadedFiles; i++)
            {
                // Slot is shared for preview downloading
                if (Fronta[i].State == StateError || Fronta[i].State == StateDownloaded)
                {
                    Fronta[i].State = StateNone;
                    Fronta[i].Filename = "";
                }
                if (Fronta[i].Filename == Filename)
                    return;
                if (Fronta[i].State == StateNone)
                    FreePos = i;
            }
            if (FreePos >= 0)
            {
                if (DownloadPreview)
                {
                    // Replaces the last four characters of Filename, so Filename needs a
                    // four-character extension such as ".tap".
                    Fronta[FreePos].Filename = Filename.Substring(0, Filename.Length - 4) + ".jpg";
                    Fronta[FreePos].URL = Server + "prev/";
                    Fronta[FreePos].Path = ZXspectrumForm.AppDataPath + "ONpreview\\";
                }
                else
                {
                    Fronta[FreePos].Filename = Filename.Substring(0, Filename.Length - 4) + ".dtx";
                    Fronta[FreePos].URL = Server + "dtx/";
                    Fronta[FreePos].Path = ZXspectrumForm.AppDataPath + "ONcache\\";
                    Fronta[FreePos].WriteDataForExecute = true;
                    DownloadCounter(Filename.Substring(0, Filename.Length - 4));
                }
                Fronta[FreePos].Filename = Filename;
                Fronta[FreePos].State = StateWaitingToLoad;
                var Down = new DownloaderThread();
                Down.Index = FreePos;
                Down.Start();
            }
        }
        #endregion
        /// <summary>
        /// Builds a 17-byte tape header: type byte, 10-character name, then length, Param1 and
        /// Param2 as little-endian 16-bit values, wrapped by BytesToBlock with flag 0 into 19
        /// bytes. Only the low 16 bits of each number are kept.
        /// </summary>
        public static byte[] ZX_Header(string Name, int Type, int Lenght, int Param1, int Param2)
        {
            byte[] TmpTape = new byte[17];

            if (Name.Length > 10) Name = Name.Left(10);
            // Pads the name with spaces to exactly 10 characters: "GAME" becomes "GAME" followed
            // by six spaces.
            Name = (Name + "          ").Substring(0, 10);

            TmpTape[0] = (byte)Type; // Code

            int Pos = 1;
            foreach (char chr in Name)
            {
                // Each character is cast to one byte, so characters above 255 keep only their low
                // 8 bits.
                TmpTape[Pos] = (byte)chr;
                Pos++;
            }

            TmpTape[11] = (byte)(Lenght & 255);
            TmpTape[12] = (byte)(Lenght >> 8);
            TmpTape[13] = (byte)(Param1 & 255);
            TmpTape[14] = (byte)(Param1 >> 8);
            TmpTape[15] = (byte)(Param2 & 255);
            TmpTape[16] = (byte)(Param2 >> 8);

            TmpTape = BytesToBlock(TmpTape, 0);
            return TmpTape;
        }

        /// <summary>
        /// Returns the flag, the data and an XOR checksum of flag and data. Example: flag 0xFF with
        /// data 01 02 gives FF 01 02 FC, since FF^01 = FE and FE^02 = FC.
        /// </summary>
        public static byte[] BytesToBlock(byte[] DataIn, byte Flag)
        {
            byte[] Data = new byte[DataIn.Length + 2];
            Data[0] = Flag;
            byte CS = Flag;
            int Pos = 1;
            for (int i = 0; i < DataIn.Length; i++)
            {
                Data[Pos] = DataIn[i];
                CS = (byte)(CS ^ DataIn[i]);
                Pos++;
            }
            Data[Pos] = CS;
            return Data;
        }

        /// <summary>
        /// Like BytesToBlock with a 2-byte little-endian length in front that counts the flag and
        /// checksum: data 01 02 with flag 0xFF gives 04 00 FF 01 02 FC, which is one TAP file
        /// entry.
        /// </summary>
        public static byte[] BytesToTapBlock(byte[] DataIn, byte Flag)
        {
            byte[] Data = new byte[DataIn.Length + 4];

            int BlockLen = DataIn.Length + 2;
            Data[0] = (byte)(BlockLen & 255);
            Data[1] = (byte)(BlockLen >> 8);
            Data[2] = Flag;
            byte CS = Flag;
            int Pos = 3;
            for (int i = 0; i < DataIn.Length; i++)
            {
                Data[Pos] = DataIn[i];
                CS = (byte)(CS ^ DataIn[i]);
                Pos++;
            }
            Data[Pos] = CS;
            return Data;
        }
    }
}
