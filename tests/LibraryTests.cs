/*
 * Exercises the program library in SoftList, both local and online. The local tests point
 * ZXspectrumForm.AppDataPath at a new temp folder, build tapes with SaveData.ZxSaveCode, and save,
 * reload, filter, load and delete them while the SaveDB_Thread runs. One test writes a large
 * LocalDB.norvino by hand to drive the cleanup of the first listing, and another makes every save
 * fail. The online tests start a LibraryServer.Server on a free loopback port over a folder of
 * tapes and description files, then point the LibraryServer setting at it. All of this state is
 * static, so each test sets what it reads and turns switches back off afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LordeNo.SaveDialogs;
using Xunit;

namespace LordeNo.Tests
{
    public class LibraryTests
    {
        /// <summary>A fresh data folder with the library's subfolders.</summary>
        static void NewAppData()
        {
            // The Guid keeps runs apart; the trailing backslash is needed because folder names are
            // appended to the path without a separator.
            ZXspectrumForm.AppDataPath = Path.Combine(Path.GetTempPath(), "lordeno-lib-" + Guid.NewGuid().ToString("N")) + "\\";
            foreach (string folder in new[] { "DBdata", "DBpreview", "ONcache", "ONpreview" })
                Directory.CreateDirectory(ZXspectrumForm.AppDataPath + folder);
        }

        static ProgramInfoDef Tape(string name, string category, byte[] code)
        {
            ProgramInfoDef prog = new ProgramInfoDef { Name = name, Filename = name, Category = category, Extension = ".tap" };
            prog.Data = SaveData.ZxSaveCode(name + ".tap", 16384, code);
            return prog;
        }

        [Fact]
        public void LocalLibraryKeepsProgramsOverARestartAndFiltersByCategoryAndName()
        {
            NewAppData();
            // An empty library, as LocalDB_Load leaves it in an empty data folder.
            SoftList.LocalDB = new System.Collections.Generic.List<ProgramInfoDef>();
            SoftList.SaveDB_THR = new SaveDB_Thread();
            SoftList.SaveDB_THR.Start();
            ProgramInfoDef bars = Tape("Bars", "Demo", new byte[6912]);
            Assert.True(SoftList.SaveProgramToDB(bars, true));
            Assert.True(SoftList.SaveProgramToDB(Tape("Hello", "Game", new byte[] { 1, 2, 3 }), true));
            Assert.True(SoftList.SaveProgramToDB(Tape("Bar Two", "Game", new byte[] { 4 }), true));
            SoftList.LocalDB_Save();
            SoftList.SaveDB_THR.Exit();
            // The 6912-byte block is the preview.
            Assert.True(File.Exists(ZXspectrumForm.AppDataPath + "DBpreview\\bars.png"));

            // Clearing LocalDB and loading again reads the library back from disk, as after a
            // restart.
            SoftList.LocalDB = null;
            SoftList.LocalDB_Load();
            SoftList.FilterName = "bar";
            // The filter matches regardless of case and the category leaves out Bars; file names
            // come back in lower case.
            SoftList.GetGameList("", "Game", "");
            Assert.Equal(new[] { "bar two" }, XNA.GameListFilenameName);
            SoftList.GetGameList("", "Demo", "");
            Assert.Equal(new[] { "Bars" }, XNA.GameListName);
            SoftList.FilterName = "";
            SoftList.GetGameList("", "", "");
            // Sorted by name, Bar Two comes before Bars because a space sorts before s.
            Assert.Equal(new[] { "Bar Two", "Bars", "Hello" }, XNA.GameListName);
            Assert.Equal(bars.Data, SoftList.LoadProgramFromDB("bars", true).Data);

            SoftList.DeleteProgram("bars");
            Assert.False(File.Exists(ZXspectrumForm.AppDataPath + "DBpreview\\bars.png"));
            SoftList.SaveDB_THR.Exit();
        }

        [Fact]
        public void FirstListingKeepsTheFilesOfEveryProgram()
        {
            NewAppData();
            // Stored in reverse name order with mixed rates, so that every sort moves the entries;
            // the long file names make the cleanup's look-ups slow. Every third has its data file.
            StringBuilder db = new StringBuilder();
            // 3000 entries run from p2999 down to p0000 with rate i % 7; i % 3 == 0 holds for 1000
            // of them, and those are the data files expected to remain.
            for (int i = 2999; i >= 0; i--)
            {
                string file = new string('x', 240) + i.ToString("D4");
                db.Append("name=p" + i.ToString("D4") + "\nrate=" + (i % 7) + "\nfilename=" + file + "\next=.tap\n");
                if (i % 3 == 0) File.WriteAllBytes(ZXspectrumForm.AppDataPath + "DBdata\\" + file + ".dtx", new byte[0]);
            }
            // The library file is the entries as UTF-8 lines, compressed with LZMA.
            File.WriteAllBytes(ZXspectrumForm.AppDataPath + "LocalDB.norvino", SevenZip.Compression.LZMA.SevenZipHelper.Compress(Encoding.UTF8.GetBytes(db.ToString())));
            // A preview of no program, which the cleanup deletes last.
            string orphan = ZXspectrumForm.AppDataPath + "DBpreview\\gone.png";
            File.WriteAllBytes(orphan, new byte[0]);
            SoftList.LocalDB = null;
            // The list sorted again and again, as the browser does, until the cleanup is done.
            for (int i = 0; i < 1000 && File.Exists(orphan); i++) SoftList.GetGameList("rate", "", "");
            SoftList.SaveDB_THR.Exit();
            Assert.False(File.Exists(orphan));
            Assert.Equal(1000, Directory.GetFiles(ZXspectrumForm.AppDataPath + "DBdata").Length);
        }

        [Fact]
        public void ClosingEndsWhileTheLibraryCannotBeSaved()
        {
            NewAppData();
            // A folder in the place of the library file makes every save fail.
            Directory.CreateDirectory(ZXspectrumForm.AppDataPath + "LocalDB.norvino");
            SoftList.LocalDB = new System.Collections.Generic.List<ProgramInfoDef> { Tape("Hello", "Game", new byte[] { 1 }) };
            SoftList.SaveDB_THR = new SaveDB_Thread();
            SoftList.SaveDB_THR.Start();
            SoftList.LocalDB_Save();
            // Exit runs on a background thread so that, should it not return, the test can still
            // finish after Join's 5000 ms.
            Thread exit = new Thread(SoftList.SaveDB_THR.Exit) { IsBackground = true };
            exit.Start();
            bool ended = exit.Join(5000);
            // Set before the assert, so it happens whether or not Exit ended.
            SoftList.SaveDB_THR.Close = true;
            Assert.True(ended);
        }

        /// <summary>Starts the stand-in server on a free port over a folder holding Bars.tap (and its description) and Hello.tap.</summary>
        static LibraryServer.Server StartServer(out byte[] bars)
        {
            string folder = Path.Combine(Path.GetTempPath(), "lordeno-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            bars = SaveData.ZxSaveCode("bars.tap", 16384, new byte[6912]);
            File.WriteAllBytes(Path.Combine(folder, "Bars.tap"), bars);
            // The description's name, cat, loadm and info lines come back as Name, Category,
            // AutoLoadModel and Info in the online test.
            File.WriteAllText(Path.Combine(folder, "Bars.txt"), "name=Colour Bars\ncat=Demo\nloadm=2\ninfo=Eight colours\n");
            File.WriteAllBytes(Path.Combine(folder, "Hello.tap"), SaveData.ZxSaveCode("hello.tap", 32768, new byte[] { 1 }));
            // OnlineDBinit puts this file's text in ZXspectrumForm.LatestVersion.
            File.WriteAllText(Path.Combine(folder, "version.txt"), "1.1");
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            LibraryServer.Server server = new LibraryServer.Server(folder, port);
            server.Start();
            Properties.Settings.Default.LibraryServer = "http://127.0.0.1:" + port + "/";
            return server;
        }

        [Fact]
        public void OnlineListComesFromTheServerByCategory()
        {
            byte[] bars;
            LibraryServer.Server server = StartServer(out bars);
            try
            {
                SoftList.OnlineDBinit();
                Assert.True(SoftList.ServerIsOnline);
                Assert.Equal("1.1", ZXspectrumForm.LatestVersion);
                SoftList.OnlineLibrary = true;
                SoftList.GetGameList("", "", "");
                // Programs are listed by file name without extension; only Bars has a description,
                // so only it falls in Demo, under its described name.
                Assert.Equal(new[] { "Bars", "Hello" }, XNA.GameListFilenameName);
                SoftList.GetGameList("", "Demo", "");
                Assert.Equal(new[] { "Colour Bars" }, XNA.GameListName);
                ProgramInfoDef details = SoftList.LoadProgramFromDB("Bars", false);
                Assert.Equal(new object[] { "Demo", ".tap", 2, "Eight colours" }, new object[] { details.Category, details.Extension, details.AutoLoadModel, details.Info });
            }
            finally
            {
                // Turned off again so that later tests list the local library.
                SoftList.OnlineLibrary = false;
                server.Stop();
            }
        }

        [Fact]
        public void DownloadedProgramIsUnpackedIntoExecuteProgram()
        {
            byte[] bars;
            LibraryServer.Server server = StartServer(out bars);
            try
            {
                NewAppData();
                SoftList.InitInternetLoader();
                XNA.ExecuteProgram = new ExecuteProgramDef();
                XNA.ExecuteProgram.Details.Filename = "Bars";
                // The download finishes on another thread, so the test polls up to 100 times at
                // 100 ms for Data.
                SoftList.LoadFromInternet("Bars.dtx", false);
                for (int i = 0; i < 100 && XNA.ExecuteProgram.Details.Data == null; i++) Thread.Sleep(100);
                Assert.Equal(bars, XNA.ExecuteProgram.Details.Data);
            }
            finally
            {
                XNA.ExecuteProgram = null;
                server.Stop();
            }
        }
    }
}
