using System;
using System.Threading;

namespace LordeNo
{
    public partial class ZXspectrumForm
    {
        /// <summary>The tape or snapshot opened last (OpenFile), which "Add to library" stores.</summary>
        internal static ProgramInfoDef LastOpened;

        /// <summary>
        /// Adds the library's menu items, loads the local library and the download queue, and asks
        /// the library server in the background whether it is online and for the latest version.
        /// </summary>
        void LibraryStart()
        {
            ToolsMenu.DropDownItems.Add("Software &library (Esc)", null, (sender, e) => XNA.LibraryShow(!XNA.LibraryOpen));
            ToolsMenu.DropDownItems.Add("Add last &opened program to library", null, (sender, e) => AddToLibrary());
            SoftList.LocalDB_Load();
            SoftList.InitInternetLoader();
            Thread online = new Thread(() =>
            {
                SoftList.OnlineDBinit();
                Version latest;
                if (Version.TryParse(LatestVersion, out latest) && latest > new Version(XNA.VERZE))
                    XNA.Info("Version " + LatestVersion + " is out (this is " + XNA.VERZE + ")");
            });
            online.IsBackground = true;
            online.Start();
        }

        /// <summary>Stores the program opened last in the local library, a tape with the preview from its screen block.</summary>
        static void AddToLibrary()
        {
            ProgramInfoDef prog = LastOpened;
            if (prog == null)
            {
                XNA.Info("Open a tape or snapshot first");
                return;
            }
            if (SoftList.LocalDB_FileNameExist(prog.Name.ToLower()))
            {
                XNA.Info(prog.Name + " is in the library already");
                return;
            }
            prog.Filename = prog.Name;
            prog.AutoLoadModel = ULA.SelectedModel;
            prog.Size = SoftList.FormatedBytesText(prog.Data.Length);
            // SaveProgramToDB makes a preview from tape blocks only.
            bool ok = SoftList.SaveProgramToDB(prog, prog.Extension == ".tap" || prog.Extension == ".tzx");
            if (ok) SoftList.LocalDB_Save();
            XNA.Info((ok ? "Added to the library: " : "Cannot add to the library: ") + prog.Name);
        }
    }
}
