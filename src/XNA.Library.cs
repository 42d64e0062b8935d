using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace LordeNo
{
    /// <summary>
    /// The software-library browser, drawn over the emulated screen: the local or online list from
    /// SoftList.GetGameList, filtered by category and name, with the selected program's preview
    /// and details. Enter runs the selected program through ExecuteProgram.
    /// </summary>
    public partial class XNA
    {
        internal static bool LibraryOpen;
        static List<MenuProgramDef> Programs = new List<MenuProgramDef>();
        /// <summary>Categories to choose from: Text is shown, Info is what GetGameList filters by ("" all).</summary>
        static List<MenuItemDef> Categories;
        static int Selected, CategoryIndex;
        /// <summary>The frame (Frames) at which LOAD "" is typed after a tape went in, 0 none.</summary>
        static long LoadAtFrame;
        Texture2D Shade;

        /// <summary>Opens or closes the browser; opening shows the whole local or online list.</summary>
        internal static void LibraryShow(bool open)
        {
            LibraryOpen = open;
            if (!open) return;
            Categories = new List<MenuItemDef> { new MenuItemDef { Text = "All" } };
            CategoryIndex = 0;
            SoftList.FilterName = "";
            LibraryList(false);
        }

        /// <summary>
        /// Fills the list through GetGameList with the chosen category (again: with the filters of
        /// the last call); categories seen in it join the choice.
        /// </summary>
        static void LibraryList(bool again)
        {
            if (again) SoftList.GetGameList();
            else SoftList.GetGameList("", Categories[CategoryIndex].Info, "");
            Programs = new List<MenuProgramDef>();
            Selected = 0;
            if (GameListFilenameName == null)
            {
                Info("The library list cannot be read");
                return;
            }
            foreach (string file in GameListFilenameName)
            {
                ProgramInfoDef details = SoftList.LoadProgramFromDB(file, false);
                // The online list comes unfiltered by name.
                if (details == null || details.Name.ToLower().IndexOf(SoftList.FilterName) == -1) continue;
                Programs.Add(new MenuProgramDef { Details = details });
                if (!Categories.Exists(c => c.Info == details.Category))
                    Categories.Add(new MenuItemDef { Text = details.Category, Info = details.Category });
            }
        }

        /// <summary>
        /// A key pressed in the main window: Esc opens and closes the browser, which while open takes
        /// every key. Returns true when the key was taken.
        /// </summary>
        internal static bool LibraryKey(Keys key)
        {
            if (key == Keys.Escape) LibraryShow(!LibraryOpen);
            else if (!LibraryOpen) return false;
            else if (key == Keys.Up && Selected > 0) Selected--;
            else if (key == Keys.Down && Selected < Programs.Count - 1) Selected++;
            else if (key == Keys.Enter) LibraryRun();
            else if (key == Keys.Left || key == Keys.Right)
            {
                CategoryIndex = (CategoryIndex + (key == Keys.Left ? Categories.Count - 1 : 1)) % Categories.Count;
                LibraryList(false);
            }
            else if (key == Keys.Tab)
            {
                if (SoftList.ServerIsOnline || SoftList.OnlineLibrary)
                {
                    SoftList.OnlineLibrary = !SoftList.OnlineLibrary;
                    LibraryShow(true);
                }
                else Info("The library server is offline");
            }
            else if (key == Keys.Delete && !SoftList.OnlineLibrary && Selected < Programs.Count)
            {
                SoftList.DeleteProgram(Programs[Selected].Details.Filename);
                LibraryList(true);
            }
            else if (key == Keys.Back && SoftList.FilterName != "")
            {
                SoftList.FilterName = SoftList.FilterName.Substring(0, SoftList.FilterName.Length - 1);
                LibraryList(false);
            }
            else if (key >= Keys.A && key <= Keys.Z || key >= Keys.D0 && key <= Keys.D9 || key == Keys.Space)
            {
                SoftList.FilterName += char.ToLower((char)key);
                LibraryList(false);
            }
            return true;
        }

        /// <summary>
        /// Enter: the selected program becomes ExecuteProgram, its data read from the local library
        /// at once, or left to the downloader for the online one.
        /// </summary>
        static void LibraryRun()
        {
            if (Selected >= Programs.Count) return;
            ExecuteProgramDef run = new ExecuteProgramDef();
            run.IsOnlineDB = SoftList.OnlineLibrary;
            run.Details = run.IsOnlineDB ? Programs[Selected].Details : SoftList.LoadProgramFromDB(Programs[Selected].Details.Filename, true);
            if (run.Details == null)
            {
                Info("The program cannot be read");
                return;
            }
            ExecuteProgram = run;
            if (run.IsOnlineDB)
            {
                SoftList.LoadFromInternet(run.Details.Filename + ".dtx", false);
                Info("Downloading " + run.Details.Name);
            }
            LibraryOpen = false;
        }

        /// <summary>
        /// Once a frame: runs ExecuteProgram when its data is there, on its auto-load model: a
        /// snapshot goes in, a tape goes in and LOAD "" is typed once the model has started.
        /// </summary>
        static void LibraryUpdate()
        {
            ExecuteProgramDef run = ExecuteProgram;
            if (run != null && run.Details.Data != null)
            {
                ExecuteProgram = null;
                ProgramInfoDef prog = run.Details;
                ZXspectrumForm.ChangeModel(prog.AutoLoadModel);
                bool tape = prog.Extension == ".tap" || prog.Extension == ".tzx";
                bool ok = tape ? SoftList.InsertTape(prog) : SoftList.InsertSnapshot(prog);
                if (ok && tape) LoadAtFrame = Frames + 100;
                Info((ok ? "Running " : "Cannot run ") + prog.Name);
            }
            else if (run != null && Array.Exists(SoftList.Fronta, f => f.Filename == run.Details.Filename + ".dtx" && f.State == SoftList.StateError))
            {
                ExecuteProgram = null;
                Info("Cannot download " + run.Details.Name);
            }
            if (LoadAtFrame > 0 && Frames >= LoadAtFrame)
            {
                LoadAtFrame = 0;
                // LOAD "" typed in full: the ROM stand-in (OpenSE BASIC) and 128 BASIC take keywords
                // spelt out, where the 48K ROM would take J.
                RemoteKeyboard = "LOADxPxPe";
            }
        }

        /// <summary>Draws the list on the left and the selected program's preview and details on the right.</summary>
        void DrawLibrary()
        {
            if (Shade == null)
            {
                Shade = new Texture2D(GraphicsDevice, 1, 1);
                Shade.SetData(new uint[] { 0xE0301000 });
            }
            Rectangle view = GraphicsDevice.Viewport;
            Color white = new Color(255, 255, 255);
            Batch.Draw(Shade, view);
            Batch.DrawString(Font, (SoftList.OnlineLibrary ? "Online" : "Local") + " library    < " + Categories[CategoryIndex].Text
                + " >    Find: " + SoftList.FilterName + "_", new Vector2(8, 6), Color.Yellow);
            int rows = (view.Height - 80) / 16;
            int first = Math.Max(0, Math.Min(Selected - rows / 2, Programs.Count - rows));
            for (int i = first; i < Programs.Count && i < first + rows; i++)
                Batch.DrawString(Font, (i == Selected ? "> " : "   ") + Programs[i].Details.Name, new Vector2(8, 30 + (i - first) * 16), i == Selected ? Color.Yellow : white);
            if (Selected < Programs.Count)
            {
                MenuProgramDef prog = Programs[Selected];
                if (prog.Preview == null) prog.Preview = LoadPreview(prog.Details.Filename);
                if (prog.Preview != null) Batch.Draw(prog.Preview, new Rectangle(view.Width - 264, 30, 256, 192));
                ProgramInfoDef d = prog.Details;
                Batch.DrawString(Font, d.Name + "\n" + d.Category + "  " + d.Year + "\n" + ULA.ModelName(d.AutoLoadModel) + "  " + d.Size
                    + "\n" + d.Info, new Vector2(view.Width - 264, 230), white);
            }
            Batch.DrawString(Font, "Up/Down choose, Enter run, Left/Right category, letters find, Tab local/online, Delete remove, Esc close",
                new Vector2(8, view.Height - 44), new Color(160, 160, 160));
        }

        /// <summary>
        /// The preview of a program: DBpreview\name.png in the local library; ONpreview\name.jpg in
        /// the online one, which the downloader is asked for when it is not there.
        /// </summary>
        Texture2D LoadPreview(string file)
        {
            string path = ZXspectrumForm.AppDataPath + (SoftList.OnlineLibrary ? "ONpreview\\" + file + ".jpg" : "DBpreview\\" + file + ".png");
            if (SoftList.OnlineLibrary)
            {
                LoadingDef slot = Array.Find(SoftList.Fronta, f => f.Filename == file + ".jpg");
                if (slot == null && !File.Exists(path)) SoftList.LoadFromInternet(file + ".jpg", true);
                if (slot != null && slot.State != SoftList.StateDownloaded) return null;
            }
            if (!File.Exists(path)) return null;
            try
            {
                using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(new MemoryStream(File.ReadAllBytes(path))))
                {
                    // A flashing screen is saved with both of its phases side by side: the first is shown.
                    int width = image.Width == 512 ? 256 : image.Width;
                    uint[] pixels = new uint[width * image.Height];
                    for (int y = 0; y < image.Height; y++)
                        for (int x = 0; x < width; x++)
                        {
                            System.Drawing.Color c = image.GetPixel(x, y);
                            pixels[y * width + x] = 0xFF000000 | (uint)(c.B << 16 | c.G << 8 | c.R);
                        }
                    Texture2D texture = new Texture2D(GraphicsDevice, width, image.Height);
                    texture.SetData(pixels);
                    return texture;
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
