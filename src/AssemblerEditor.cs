/*
 * Drives the assembler editor window: a timer polls state shared through static LnxCompiler fields
 * (progress, info texts, errors, regions, labels, a preview image) and copies it into the
 * controls. It also feeds the edited text back to the compiler and restarts it after a short quiet
 * period. Project commands create or open a project folder, build the file tree (resolving .lnk
 * shortcuts into a case-insensitive LinkedFiles map), and keep image-conversion settings in
 * settings.cfg. Error-list navigation, focus-routed clipboard commands and search/replace with
 * wrap-around act on the editor through ERT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Periodic UI refresh. The whole body sits in a try with an empty catch, so an exception
        /// at any step silently drops the remaining updates for that tick only. The button and fade
        /// colours are updated even with no project open; everything after the Menu_Project check
        /// needs an open project. Edits are debounced: a detected change sets RefreshTimeZa to 15
        /// and the same tick lowers it to 14, so the compile starts 13 ticks later unless another
        /// edit resets the countdown.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // Highlights whichever of Run/Stop matches the current paused state of the CPU.
                if (Z80.CPU_is_paused)
                {
                    buttonRun.BackColor = DefaultBackColor;
                    buttonStop.BackColor = Color.LightGreen;
                }
                else
                {
                    buttonRun.BackColor = Color.LightGreen;
                    buttonStop.BackColor = DefaultBackColor;
                }

                // Fades the file name from red to black by 16 per tick; a start of 255 gives 255,
                // 239 … 15 and then -1, which ends the fade. A start above 255 makes
                // Color.FromArgb throw, and the outer catch ends the tick.
                if (RedZvyrazneniA >= 0)
                {
                    toolStripTextBox_openedfile.ForeColor = Color.FromArgb(RedZvyrazneniA, 0, 0);
                    RedZvyrazneniA -= 16;
                }

                if (RedZvyrazneniB >= 0)
                {
                    // On the last fade step (value below 16) the status message is cleared, so it
                    // disappears as the fade ends.
                    if (RedZvyrazneniB < 16) {  InfoStatus.Text = ""; }
                    InfoStatus.ForeColor = Color.FromArgb(RedZvyrazneniB, 0, 0);
                    RedZvyrazneniB -= 16;
                }

                // A disabled project menu means no project is open; the title and status are reset
                // and the rest of the tick is skipped.
                if (Menu_Project.Enabled == false)
                {
                    StatusLabel.Text = "";
                    Text = "Assembler editor";
                    return;
                }

                // Project settings
                Text = "Assembler editor Project: " + ProjectName;

                // Runs once per tick while a project is open.
                CheckExternalFileChange();

                // Set progress bar
                if ((LnxCompiler.ProgressBar >= 0) && (LnxCompiler.ProgressBar <= 100) && (ProgressBar.Maximum >= LnxCompiler.ProgressBar))
                {
                    // Copied only when the value lies in 0..100 and not above the bar's Maximum,
                    // because ProgressBar.Value throws on an out-of-range value.
                    ProgressBar.Value = LnxCompiler.ProgressBar;
                }

                // Set messages
                StatusLabel.Text = LnxCompiler.InfoText_1;

                // A non-empty second compiler text takes the place of the line display; otherwise
                // the line is shown 1-based, so a cursor on the first line gives "Line: 1".
                if (LnxCompiler.InfoText_2 != "")
                {
                    StatusLabel_Line.Text = LnxCompiler.InfoText_2;
                }
                else
                {
                    StatusLabel_Line.Text = "Line: " + (ERT.GetLineFromCharIndex(ERT.CursorPosition) + 1);
                }

                // Show errors
                if (LnxCompiler.ErrorsListReady == true)
                {
                    // Clearing the flag first makes the list rebuild once per compiler result.
                    // Items are added from the last index to the first, and each item's text is
                    // its index in Chyby, which Error_listView_DoubleClick converts back to look
                    // the entry up.
                    LnxCompiler.ErrorsListReady = false;
                    Error_listView.Items.Clear();
                    ERT.ClearErrors();


                    for (int cc = LnxCompiler.Chyby.Length - 1; cc >= 0; cc--)
                    {
                        // Entries with an empty Description are skipped. Priority 0 is orange, 2
                        // light yellow, 3 red with white text; any other priority keeps the
                        // default background with black text.
                        if (LnxCompiler.Chyby[cc].Description != "")
                        {
                            ErrorDef ch = LnxCompiler.Chyby[cc];
                            ListViewItem item;
                            item = new ListViewItem();
                            item.ForeColor = Color.Black;
                            if (ch.Priority == 0) item.BackColor = Color.Orange;
                            if (ch.Priority == 2) item.BackColor = Color.LightYellow;
                            if (ch.Priority == 3)
                            {
                                item.BackColor = Color.Red;
                                item.ForeColor = Color.White;
                            }
                            item.Text = cc.ToString();
                            // A Line of -1 marks an error without a source line and shows an empty
                            // line column.
                            if (ch.Line == -1)
                            {
                                item.SubItems.Add("");
                            }
                            else
                            {
                                item.SubItems.Add(ch.Line.ToString());
                            }
                            item.SubItems.Add(ch.Description);
                            item.SubItems.Add(ch.Module);
                            Error_listView.Items.Add(item);
                        }
                    }
                    // Labels and the editor views are redrawn together with the new list so error
                    // markers match it.
                    ShowLabels();
                    ERT.Refresh();
                    PicBox.Refresh();
                }

                // Set list of Region
                if (RegionRefresh == true && LnxCompiler.Progress == false)
                {
                    // Rebuilt only on request and only while the compiler is idle. The sort
                    // reorders LnxCompiler.RegionAsm itself by Description, so every other reader
                    // of that array sees the sorted order.
                    RegionlistBox.Items.Clear();
                    Array.Sort(LnxCompiler.RegionAsm, delegate (ErrorDef S1, ErrorDef S2) { return S1.Description.CompareTo(S2.Description); });
                    foreach (ErrorDef u in LnxCompiler.RegionAsm)
                    {
                        RegionlistBox.Items.Add(u.Description);
                    }
                    RegionRefresh = false;
                }

                // Auto check assembler
                if (autoCheckToolStripMenuItem.Checked == true && LnxCompiler.EditedCode != ERT.Text)
                {
                    // Runs when auto-check is on and the text differs from the copy last handed to
                    // the compiler: it stores the new text, requests a recompile, signals the
                    // running compile to stop, and restarts the countdown.
                    RefreshTimeZa = 15;
                    LnxCompiler.EditedCode = ERT.Text;
                    RefreshCompiler = true;
                    LnxCompiler.StopCompiler = true;
                }

                // Refresh opened module
                if (RefreshTimeZa > 0) RefreshTimeZa--;
                // Fires once when the countdown reaches 1 and the compiler is enabled. Any running
                // compile is stopped first, Build is requested only with auto-build checked, and
                // empty code is never compiled.
                if (RefreshTimeZa == 1 && RefreshCompiler == true && LnxCompiler.CompilerEnable == true)
                {
                    LnxCompiler.CompilerStop();
                    RefreshCompiler = false;
                    if (autoBuildToolStripMenuItem.Checked) LnxCompiler.Build = true;
                    if (LnxCompiler.EditedCode != "")
                        LnxCompiler.CompilerStart();
                }

                // Source-view thumbnail
                if (LnxCompiler.SourceChecker_image != null &&
                    System.Threading.Monitor.TryEnter(LnxCompiler.SourceChecker_image))
                {
                    // TryEnter keeps the UI thread from blocking while another holder has the
                    // image locked. When the box height differs from the stored height, only the
                    // height is stored and the copy is skipped for this tick.
                    if (pictureBox_SourcePrev.Height != LnxCompiler.SourceChecker_image_Heigth)
                    {
                        // pretodze vyska obrazku, nema smyst resampling
                        LnxCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;
                    }
                    else
                    {
                        try
                        {
                            if (LnxCompiler.SourceChecker_image != null)
                            {
                                // The box gets its own clone, and the old image is disposed only
                                // after the new one is assigned, so the box never holds a disposed
                                // image.
                                Image cloned = (Image)LnxCompiler.SourceChecker_image.Clone();
                                Image toDispose = pictureBox_SourcePrev.Image;
                                pictureBox_SourcePrev.Image = cloned;
                                if (toDispose != null) toDispose.Dispose();
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                    // Releases the lock taken by TryEnter on both branches above.
                    System.Threading.Monitor.Exit(LnxCompiler.SourceChecker_image);
                }

                // Scrollbar value
                LnxCompiler.CursorPosX = vScrollBar_text.Value / 16;
                // CursorPosX is the scrollbar value divided by 16 (a value of 320 gives 20); a
                // change asks for the preview to be re-rendered.
                if (LastCursorPosX != LnxCompiler.CursorPosX)
                {
                    LastCursorPosX = LnxCompiler.CursorPosX;
                    LnxCompiler.SourceChecker_Refresh = true;
                }

                // Nahled velikost
                if (LastNahledH != PicBox.Height) // preje zda se zmenila velikost okna
                {
                    LastNahledH = PicBox.Height; // podivat se zda se zmenila velikost okna, pokud se zmenila prekreslit
                    // Lines that fit in the editor box, at 16 pixels each: a 480-pixel box gives
                    // 30.
                    LnxCompiler.RadkuVokne = PicBox.Height / 16;
                    LnxCompiler.SourceChecker_Refresh = true;
                }
                // Any text change also asks for a re-render and stores the text so the same text
                // is not re-sent next tick.
                if (LnxCompiler.SourceChecker_TXT != ERT.Text)
                {
                    LnxCompiler.RadkuVokne = PicBox.Height / 16;
                    LnxCompiler.SourceChecker_TXT = ERT.Text;
                    LnxCompiler.SourceChecker_Refresh = true;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fills the label list from LnxCompiler.Labels according to the sort order, filters and
        /// number format chosen in the UI, and shows how many labels passed the filters.
        /// </summary>
        private void ShowLabels()
        {
            int shown = 0;
            LabelListBox.Items.Clear();
            if (LnxCompiler.Labels.Length < 0) return;

            // Sorting a clone leaves the compiler's own Labels array in its original order.
            // Sorting is by Name or by Value.
            NavestiDef[] sorted = (NavestiDef[])LnxCompiler.Labels.Clone();
            if (sortByNameToolStripMenuItem.Checked)
            {
                Array.Sort(sorted, delegate (NavestiDef S1, NavestiDef S2) { return S1.Name.CompareTo(S2.Name); });
            }
                else
            {
                Array.Sort(sorted, delegate (NavestiDef S1, NavestiDef S2) { return S1.Value.CompareTo(S2.Value); });
            }

            foreach (NavestiDef n in sorted)
            {
                bool show = true;
                // With "local only" unchecked, labels without PriorityH are hidden.
                if (checkBox_LocalOnly.Checked == false && n.PriorityH == false) show = false;

                // A filter of "*" shows only labels with UsedCounter 0 and ignores the module and
                // name filters.
                if (textBox_filter.Text == "*")
                {
                    if (n.UsedCounter > 0) show = false; // not used labels
                }
                    else
                {
                    // The module filter is lowercased before the compare, so it matches only when
                    // DefinedInModule is stored in lower case; the name filter is a
                    // case-insensitive substring test.
                    if (comboBox_Module_filter.Text != "All" && n.DefinedInModule != comboBox_Module_filter.Text.ToLower()) show = false;
                    if (textBox_filter.Text != "" && n.Name.ToLower().IndexOf(textBox_filter.Text.ToLower()) == -1) show = false;
                }
                // Macro names appear only under the "Macro" filter, and .slb library labels only
                // when PriorityH is set; these two rules apply even with the "*" filter.
                if (n.DefinedInModule == "Macro" && comboBox_Module_filter.Text != "Macro") show = false; // don't show Macro name
                if (n.DefinedInModule.Right(4) == ".slb" && n.PriorityH == false) show = false; // don't show library labels
                if (show == true)
                {
                    // Values are shown as four hex digits or five zero-padded decimals: 4660 gives
                    // "1234" or "04660". Values outside 0..65535 show blank, and a star after the
                    // value marks UsedCounter 0.
                    string val = checkBox_sHex.Checked ? n.Value.ToString("X4") : n.Value.ToString("00000");
                    if (n.Value < 0 || n.Value > 65535) val = "";
                    shown++;
                    if (n.UsedCounter > 0)
                    {
                        LabelListBox.Items.Add(val + "\t" + n.Name);
                    }
                        else
                    {
                        LabelListBox.Items.Add(val + "*\t" + n.Name); // Used *
                    }
                }
            }
            // The count covers only the labels that passed the filters.
            label_LabelsCount.Text = "Labels: " + shown.ToString();
        }

        private void undoToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            ERT.Undo();
        }

        private void redoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.Redo();
        }

        /// <summary>
        /// The command goes to whichever control has focus; PicBox focus stands for the code
        /// editor.
        /// </summary>
        private void copyToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            if (PicBox.Focused == true) ERT.Copy();
            if (textBox_Search.Focused == true) textBox_Search.Copy();
            if (textBoxReplace.Focused == true) textBoxReplace.Copy();
            if (textBox_filter.Focused == true) textBox_filter.Copy();
        }

        private void pasteToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // An undo point is stored before the paste, and TextChangeCallEnable is held false
            // during the paste and restored afterwards.
            if (PicBox.Focused == true)
            {
                ERT.StoreNewUndo();
                TextChangeCallEnable = false;
                ERT.PasteFromClipboard();
                ERT.CursorFocus();
                TextChangeCallEnable = true;
            }
            if (textBox_Search.Focused == true) textBox_Search.Paste();
            if (textBoxReplace.Focused == true) textBoxReplace.Paste();
            if (textBox_filter.Focused == true) textBox_filter.Paste();
        }

        private void cutToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // An undo point is stored first so the cut can be undone.
            if (PicBox.Focused == true)
            {
                ERT.StoreNewUndo();
                ERT.Cut();
            }
            if (textBox_Search.Focused == true) textBox_Search.Cut();
            if (textBoxReplace.Focused == true) textBoxReplace.Cut();
            if (textBox_filter.Focused == true) textBox_filter.Cut();
        }

        /// <summary>
        /// The item text holds the index into Chyby set by the timer. A different module is opened
        /// first, and the jump is abandoned if that fails. With no selection, SelectedItems[0]
        /// throws and the empty catch ends the handler.
        /// </summary>
        private void Error_listView_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (LnxCompiler.Chyby.Length == 0) return;
                ListViewItem item = Error_listView.SelectedItems[0];
                string moduleName = LnxCompiler.Chyby[Convert.ToInt32(item.Text)].Module;
                if (moduleName == "") { return; }
                if (moduleName != LnxCompiler.EditedModule)
                {
                    if (!EditModule(moduleName))
                    {
                        return;
                    }
                }
                // Stored lines are 1-based; a Line of 0 or -1 becomes negative and the jump is
                // skipped.
                int cislo_radku = LnxCompiler.Chyby[Convert.ToInt32(item.Text)].Line - 1;

                if (cislo_radku < 0) return;
                ERT.LineFocusMiddle(cislo_radku);

                ERT.SelectionStart = ERT.GetFirstCharIndexFromLine(cislo_radku);
                ERT.SelectionLength = 0;
                ERT.CursorPosition = ERT.SelectionStart;
                ERT.SetErrorLine(cislo_radku);

                PicBox.Focus();
            }
            catch {}
        }

        /// <summary>
        /// The compiler is stopped and disabled while the project is replaced, and re-enabled at
        /// the end whether or not the dialog was accepted. The save dialog only supplies a name,
        /// which becomes the new project directory containing a fresh main.asm.
        /// </summary>
        private void newProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.InfoText_1 = "";
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            ProjectName = "";
            CloseEditedModule();
            EditDisable();
            ClearWindows();
            // Falls back to the user's Personal folder when the stored project path no longer
            // exists.
            if (Directory.Exists(LnxCompiler.ProjectPath) == false) LnxCompiler.ProjectPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\";
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialDirectory = LnxCompiler.ProjectPath;
            dlg.Title = "Create Project";
            dlg.FileName = "";
            dlg.Filter = "LordeNo assembler Project|";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // The trailing separator is needed because project files are addressed as
                // ProjectPath + name.
                LnxCompiler.ProjectPath = dlg.FileName + @"\";
                Directory.CreateDirectory(dlg.FileName);
                Properties.Settings.Default.AsmProjectPath = dlg.FileName + @"\";
                CreateAndEditNewModule("main.asm");
                SaveEditedModule();
                ProjectFilesRefresh();
                ERT.CursorPosition = 0;
                ERT.ClearSelection();
                ERT.LineFocus(0);
                EditEnable();
                // The cursor position archive starts empty, and image settings and undo history
                // are reset for the new project.
                CPA = new List<CursorPositionArchive_def>(0);
                SettingsProject_New();
                ERT.UndoReset();
            }
            LnxCompiler.CompilerEnable = true;
        }

        /// <summary>
        /// The dialog accepts only main.asm, and its folder becomes the project. The compiler stays
        /// disabled while windows and modules are reloaded, and is re-enabled at the end even on
        /// cancel.
        /// </summary>
        private void openProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.InfoText_1 = "";
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            CloseEditedModule();
            ClearWindows();
            ProjectName = "";
            if (Directory.Exists(LnxCompiler.ProjectPath) == false) LnxCompiler.ProjectPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\";
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = LnxCompiler.ProjectPath;
            dlg.Title = "Open Project";
            dlg.FileName = "";
            dlg.Filter = "LordeNo assembler Project|main.asm";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Removes the 8 characters of "main.asm", keeping the folder with its trailing
                // separator.
                LnxCompiler.ProjectPath = dlg.FileName.Substring(0, dlg.FileName.Length - 8); // cut main.asm
                Properties.Settings.Default.AsmProjectPath = LnxCompiler.ProjectPath;
                DirectoryInfo SScurrentDir = new DirectoryInfo(LnxCompiler.ProjectPath);
                FileInfo[] SSbFiles = SScurrentDir.GetFiles();
                ProjectFilesRefresh();
                EditModule("main.asm");
                EditEnable();
                ERT.CursorPosition = 0;
                ERT.ClearSelection();
                ERT.LineFocus(0);
                CPA = new List<CursorPositionArchive_def>(0);
                SettingsProject_Load();
                ERT.UndoReset();
                ERT.Refresh();
            }
            LnxCompiler.CompilerEnable = true;
        }

        // Project settings
        public static void SettingsProject_New()
        {
            // Starts a project with no image conversion settings.
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);
        }
        /// <summary>
        /// Linear, case-sensitive search of the image settings by File; returns the first matching
        /// index or -1.
        /// </summary>
        public static int SettingsProject_SearchByName(string Name)
        {
            for (int c = 0; c < LnxCompiler.ImagesBINdata.Count; c++)
            {
                if (LnxCompiler.ImagesBINdata[c].File == Name)
                {
                    return c;
                }
            }
            return -1;
        }
        /// <summary>
        /// Same search over HGFXBPLdata, first creating an empty list if none exists, so it never
        /// reads a null list.
        /// </summary>
        public static int HGFXBPL_SearchByName(string Name)
        {
            if (LnxCompiler.HGFXBPLdata == null) LnxCompiler.HGFXBPLdata = new List<HGFXBPLconvertor_def>(0);
            for (int c = 0; c < LnxCompiler.HGFXBPLdata.Count; c++)
            {
                if (LnxCompiler.HGFXBPLdata[c].File == Name)
                {
                    return c;
                }
            }
            return -1;
        }
        /// <summary>
        /// ImgIndex must be a valid index into ImagesBINdata, as returned by
        /// SettingsProject_SearchByName when not -1.
        /// </summary>
        public static void SettingsProject_WriteData(int ImgIndex, byte[] dt)
        {
            LnxCompiler.ImagesBINdata[ImgIndex].Data = dt;
        }
        /// <summary>
        /// Rewrites settings.cfg from ImagesBINdata, four lines per image in a fixed order;
        /// SettingsProject_Load relies on this order. Bools are written as "True"/"False", which
        /// Load compares in lower case.
        /// </summary>
        public static void SettingsProject_Save()
        {
            ///Bezpecnost - kdyz se to picne alespon se to nezapise
            if (System.IO.File.Exists(LnxCompiler.ProjectPath + "settings.cfg") == true)
                System.IO.File.Delete(LnxCompiler.ProjectPath + "settings.cfg");
            StreamWriter zap = new StreamWriter(LnxCompiler.ProjectPath + "settings.cfg");
            // The header has no "=", so the loader skips it.
            zap.WriteLine("; Settings file for Assembler Project (LordeNo)\n");
            foreach (ImageConvertor_def d in LnxCompiler.ImagesBINdata)
            {
                zap.WriteLine("ImageName=" + d.File);
                zap.WriteLine("DarkerFirst=" + d.DarkerFirst);
                zap.WriteLine("CompressData=" + d.CompressData);
                zap.WriteLine("ImageConvertMode=" + d.Mode);

            }
            zap.Close();
        }
        /// <summary>
        /// Rebuilds ImagesBINdata from settings.cfg; a missing file leaves the list empty.
        /// ImageName starts a new entry and ImageConvertMode completes it and adds it, so an entry
        /// without a mode line is dropped.
        /// </summary>
        public static void SettingsProject_Load()
        {
            LnxCompiler.ImagesBINdata = new List<ImageConvertor_def>(0);
            if (System.IO.File.Exists(LnxCompiler.ProjectPath + "settings.cfg") == true)
            {
                ImageConvertor_def d = new ImageConvertor_def();
                foreach (string s in File.ReadLines(LnxCompiler.ProjectPath + "settings.cfg"))
                {
                    // Only the first "=" splits a line, so values may contain "="; keys match
                    // without regard to case.
                    int k = s.IndexOf("=");
                    if (k != -1)
                    {
                        string par = s.Left(k);
                        string dat = s.Substring(k + 1);
                        switch (par.ToLower())
                        {
                            case "imagename":
                                d = new ImageConvertor_def();
                                d.File = dat;
                                break;
                            case "darkerfirst":
                                d.DarkerFirst = dat.ToLower() == "true";
                                break;
                            case "compressdata":
                                d.CompressData = dat.ToLower() == "true";
                                break;
                            case "imageconvertmode":
                                // A non-numeric mode makes Convert.ToInt16 throw, and the
                                // exception leaves this method for the caller.
                                d.Mode = Convert.ToInt16(dat);
                                LnxCompiler.ImagesBINdata.Add(d);    // last param written
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Linked names map to their target's full path through LinkedFiles (case-insensitive); any
        /// other name is taken from the project folder.
        /// </summary>
        private string ResolveFilePath(string Name)
        {
            string target;
            if (LinkedFiles.TryGetValue(Name, out target)) return target;
            return LnxCompiler.ProjectPath + Name;
        }
        /// <summary>
        /// Returns the shortcut's target only when it is non-empty and the file exists; a read
        /// failure also gives null.
        /// </summary>
        private string ResolveShortcut(string LnkFullPath)
        {
            try
            {
                string target = LnxCompiler.ReadShortcutTargetPath(LnkFullPath);
                if (string.IsNullOrEmpty(target) || !File.Exists(target))
                    return null;
                return target;
            }
            catch
            {
                return null;
            }
        }

        // Linked files are shown in the tree in italics, with the link target in the ToolTip.
        private TreeNode PF_MakeNode(string DisplayName, string LinkTargetFullPath)
        {
            // For a link the node is also registered in LinkedFiles under its displayed name, so
            // two links whose targets share a file name end up resolving to the last one
            // registered.
            bool isLink = LinkTargetFullPath != null;
            TreeNode n = new TreeNode(DisplayName);
            if (isLink)
            {
                n.ForeColor = Color.SteelBlue;
                n.NodeFont = new Font(treeView1.Font, FontStyle.Italic);
                n.ToolTipText = "Link to: " + LinkTargetFullPath;
                LinkedFiles[DisplayName] = LinkTargetFullPath;
            }
            return n;
        }
        // Routes one project file to ASM/Binary/Pictures/Other, whether it is a
        // real file or a .lnk (DisplayName is the bare name, LinkTargetFullPath
        // non-null marks a link).
        private void PF_AddFileNode(string DisplayName, string Extension, string LinkTargetFullPath, TreeNode NodeASM, ref TreeNode NodeBIN, ref TreeNode NodeGfx, ref TreeNode NodeOther)
        {
            // ".cfg" files land in no category, and a plain main.asm is skipped because
            // ProjectFilesRefresh adds it first; a link that shows as main.asm is still added.
            // Every other .asm name is also added once to the module filter and ASMfiles. The
            // Binary, Pictures and Other nodes are created on first use through ref, so the caller
            // adds only those that exist.
            bool isLink = LinkTargetFullPath != null;
            switch (Extension.ToLower())
            {
                case ".asm":
                    if (DisplayName == "main.asm" && !isLink) break;
                    NodeASM.Nodes.Add(PF_MakeNode(DisplayName, LinkTargetFullPath));
                    if (!comboBox_Module_filter.Items.Contains(DisplayName))
                        comboBox_Module_filter.Items.Add(DisplayName);
                    if (!ASMfiles.Contains(DisplayName))
                        ASMfiles.Add(DisplayName);
                    break;
                case ".scr": case ".scrc": case ".binc": case ".bin": case ".raw": case ".ram":
                    if (NodeBIN == null)
                    {
                        NodeBIN = new TreeNode("Binary"); NodeBIN.Name = "Binary";
                        NodeBIN.ImageIndex = 2; NodeBIN.SelectedImageIndex = 2;
                    }
                    NodeBIN.Nodes.Add(PF_MakeNode(DisplayName, LinkTargetFullPath));
                    break;
                case ".jpg": case ".png": case ".gif":
                    if (NodeGfx == null)
                    {
                        NodeGfx = new TreeNode("Pictures"); NodeGfx.Name = "Pictures";
                        NodeGfx.ImageIndex = 4; NodeGfx.SelectedImageIndex = 4;
                    }
                    NodeGfx.Nodes.Add(PF_MakeNode(DisplayName, LinkTargetFullPath));
                    break;
                case ".cfg":
                    break; // plain settings file - shown in no category
                default:
                    if (NodeOther == null)
                    {
                        NodeOther = new TreeNode("Other"); NodeOther.Name = "Other";
                        NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                    }
                    NodeOther.Nodes.Add(PF_MakeNode(DisplayName, LinkTargetFullPath));
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the project tree, ASMfiles, LinkedFiles and the module filter from the project
        /// folder. If the folder is missing it returns before the tree is cleared, leaving the old
        /// tree. Any exception is swallowed, which can leave a partly built tree.
        /// </summary>
        public void ProjectFilesRefresh()
        {

            try
            {
                ASMfiles = new List<string>(0);
                LinkedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                LnxCompiler.ResetLinkCache();
                DirectoryInfo SScurrentDir = new DirectoryInfo(LnxCompiler.ProjectPath);
                if (SScurrentDir.Exists == false) {  return; }
                SScurrentDir.Refresh();
                FileInfo[] SSbFiles = SScurrentDir.GetFiles();
                // Files are listed in name order by String.Compare; main.asm is always added first
                // under ASM, whether or not the file exists.
                Array.Sort(SSbFiles, delegate (FileInfo x, FileInfo y) { return String.Compare(x.Name, y.Name); }); //Name compare
                treeView1.Nodes.Clear();
                treeView1.ShowNodeToolTips = true;

                TreeNode NodeASM = new TreeNode("ASM");
                NodeASM.Name = "ASM";
                NodeASM.Expand();
                TreeNode NodeBIN = null;
                TreeNode NodeGfx = null;
                TreeNode NodeOther = null;

                NodeASM.ImageIndex = 1;
                NodeASM.SelectedImageIndex = 1;

                ProjectName = SScurrentDir.Name;

                comboBox_Module_filter.Items.Clear();
                comboBox_Module_filter.Items.Add("All");
                comboBox_Module_filter.Text = "All";
                NodeASM.Nodes.Add("main.asm");
                ASMfiles.Add("main.asm");

                foreach (FileInfo FI in SSbFiles)   // +show other files, create nodes
                {
                    int index = FI.Name.LastIndexOf(".");
                    if (index != -1)
                    {
                        // The extension runs from the last dot: "a.b.asm" gives ".asm".
                        string Extension = FI.Name.Substring(FI.Name.LastIndexOf("."));
                        if (Extension.ToLower() == ".lnk")
                        {
                            // Shortcut: resolve its target and list it under the
                            // target's category, keeping the link name. Broken
                            // links are shown separately.
                            string target = ResolveShortcut(FI.FullName);
                            // A broken link stays under Other with its .lnk name in red and is not
                            // put in LinkedFiles.
                            if (target == null)
                            {
                                if (NodeOther == null)
                                {
                                    NodeOther = new TreeNode("Other"); NodeOther.Name = "Other";
                                    NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                                }
                                TreeNode nb = new TreeNode(FI.Name);
                                nb.ForeColor = Color.Firebrick;
                                nb.ToolTipText = "Broken link";
                                NodeOther.Nodes.Add(nb);
                            }
                            else
                            {
                                // A valid link is shown by its target's file name and filed by the
                                // target's extension, so a link to data.bin appears as data.bin
                                // under Binary.
                                string display = Path.GetFileName(target);
                                string targetExt = Path.GetExtension(display);
                                PF_AddFileNode(display, targetExt, target, NodeASM, ref NodeBIN, ref NodeGfx, ref NodeOther);
                            }
                        }
                        else if (Extension.ToLower() != ".cfg")
                        {
                            PF_AddFileNode(FI.Name, Extension, null, NodeASM, ref NodeBIN, ref NodeGfx, ref NodeOther);
                        }
                    }
                        else
                    {
                        // Files without any dot always go under Other.
                        if (NodeOther == null)
                        {
                            NodeOther = new TreeNode("Other"); NodeOther.Name = "Other";
                            NodeOther.ImageIndex = 3; NodeOther.SelectedImageIndex = 3;
                        }
                        NodeOther.Nodes.Add(FI.Name);
                    }

                }
                // ASM is always added; the other categories only when they got files, in the order
                // Binary, Pictures, Other. "Macro" is added after the module names.
                treeView1.Nodes.Add(NodeASM);
                if (NodeBIN != null) treeView1.Nodes.Add(NodeBIN);
                if (NodeGfx != null) treeView1.Nodes.Add(NodeGfx);
                if (NodeOther != null) treeView1.Nodes.Add(NodeOther);
                EditEnable();
                comboBox_Module_filter.Items.Add("Macro");
            }
            catch
            {

            }
            
        }

        /// <summary>
        /// Saves only the module open in the editor.
        /// </summary>
        private void saveProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveEditedModule();
        }

        /// <summary>
        /// Unlike new and open, closing leaves the compiler disabled.
        /// </summary>
        private void closeProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LnxCompiler.CompilerStop();
            LnxCompiler.CompilerEnable = false;
            CloseEditedModule();
            LnxCompiler.EditedCode = "";
            Error_listView.Items.Clear();
            LabelListBox.Items.Clear();
            ProgressBar.Value = 0;
            ClearWindows();
            EditDisable();
            LastEditedPos = new List<LastEditedPos_def>();
            ASMfiles = new List<string>(0);
            ERT.Text = "";
        }
        /// <summary>
        /// Resetting Labels, Chyby and ErrorsListReady on the compiler side keeps the next timer
        /// tick from refilling the lists with stale data.
        /// </summary>
        private void ClearWindows()
        {
            LnxCompiler.Labels = new NavestiDef[0];
            LnxCompiler.Chyby = new ErrorDef[0];
            LnxCompiler.ErrorsListReady = false;
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            LabelListBox.Items.Clear();
            treeView1.Nodes.Clear();
            RegionlistBox.Items.Clear();
            LabelListBox.Refresh();
        }

        /// <summary>
        /// Ignored while ModuleSelectByName is changing the selection. The test against
        /// EditedModule uses the lowercased node text, and the extension switch is case-sensitive,
        /// so ".ASM" or ".PNG" nodes do nothing. Any exception here, such as no selected node, is
        /// swallowed.
        /// </summary>
        private void treeView1_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                if (ModuleListRefresho == false) return;
                TreeNode tn = treeView1.SelectedNode;
                int dot1 = tn.Text.LastIndexOf(".");
                if (dot1 == -1 || tn.Text.ToLower() == LnxCompiler.EditedModule) return;
                string Extension = tn.Text.Substring(dot1);
                switch (Extension)
                {
                    case ".asm":
                    case ".txt":
                        EditModule(tn.Text);
                        ERT.CursorMiddleFocus();
                        break;
                    // Every cached converted image is dropped before the dialog, so image data is
                    // produced again after any settings change.
                    case ".png":case ".jpg":
                        // reset image data
                        for (int i = 0; i < LnxCompiler.ImagesBINdata.Count; i++)
                        {
                            LnxCompiler.ImagesBINdata[i].Data = null;
                        }
                        LordeNo.NorvinoDialogs.GfxConvertType dialog = new NorvinoDialogs.GfxConvertType();
                        if (File.Exists(ResolveFilePath(tn.Text)) == true)
                        {
                            try
                            {
                                // Loading from the file's bytes through a MemoryStream keeps the
                                // image file itself from staying open.
                                dialog.OBR = Image.FromStream(new MemoryStream(File.ReadAllBytes(ResolveFilePath(tn.Text))));
                                // Masking with 0b111 tests divisibility by 8: a width of 100 gives
                                // 4 and is rejected, while 96 gives 0 and is accepted.
                                if ((dialog.OBR.Width & 0b111) != 0)
                                {
                                    MessageBox.Show("Width of picture must be divisible by 8", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    return;
                                }
                                // Saved settings for this file, if any, prefill the dialog; on OK
                                // they are updated or a new entry is added, and settings.cfg is
                                // rewritten.
                                int index = SettingsProject_SearchByName(tn.Text);
                                if (index != -1)
                                {
                                    dialog.Mode = LnxCompiler.ImagesBINdata[index].Mode;
                                    dialog.DarkerFirst = LnxCompiler.ImagesBINdata[index].DarkerFirst;
                                    dialog.CompressData = LnxCompiler.ImagesBINdata[index].CompressData;
                                }
                                dialog.ShowDialog();
                                if (dialog.OK == true)
                                {
                                    if (index != -1)
                                    {
                                        LnxCompiler.ImagesBINdata[index].Mode = dialog.Mode;
                                        LnxCompiler.ImagesBINdata[index].DarkerFirst = dialog.DarkerFirst;
                                        LnxCompiler.ImagesBINdata[index].CompressData = dialog.CompressData;
                                    }
                                    else
                                    {
                                        ImageConvertor_def settings = new ImageConvertor_def();
                                        settings.File = tn.Text;
                                        settings.Mode = dialog.Mode;
                                        settings.DarkerFirst = dialog.DarkerFirst;
                                        settings.CompressData = dialog.CompressData;
                                        LnxCompiler.ImagesBINdata.Add(settings);
                                    }
                                    SettingsProject_Save();
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                        }
                        break;
                }
                PicBox.Focus();
            }
            catch
            {

            }

        }
        /// <summary>
        /// Highlights and selects the child node whose text matches Name in any case; only
        /// second-level nodes are checked. ModuleListRefresho is held false meanwhile so the tree's
        /// double-click handler stays inactive.
        /// </summary>
        private void ModuleSelectByName(string Name)
        {
            Name = Name.ToLower();
            ModuleListRefresho = false;
            foreach (TreeNode page in treeView1.Nodes)
            {
                foreach (TreeNode wid in page.Nodes)
                {
                    if (wid.Text.ToLower() == Name)
                    {
                        wid.BackColor = Color.LightBlue;
                        treeView1.SelectedNode = wid;
                    }
                    else
                    {
                        wid.BackColor = Color.Transparent;
                    }
                }
            }
            ModuleListRefresho = true;
        }
        /// <summary>
        /// Searches from the current position; if nothing is found it retries from the start, and
        /// if that also fails it restores the old caret with no selection.
        /// </summary>
        private void SearchButton_Click(object sender, EventArgs e)
        {
            bool s = Search();
            if (s == false)
            {
                int sii = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                s = Search();
                if (s == false)
                {
                    ERT.SelectionStart = sii;
                    ERT.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }

        /// <summary>
        /// Without a selection there is nothing to replace, so both replace buttons are disabled
        /// until enabled again.
        /// </summary>
        private void Replacebutton1_Click(object sender, EventArgs e)
        {
            if (ERT.SelectionLength > 0)
            {
                ERT.StoreNewUndo();
                ReplaceText();
            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                PicBox.Focus();
                return;
            }
            ERT.ClearSelection();
        }
        /// <summary>
        /// A typed "\t" in the replacement becomes a real tab, so "ld\ta" inserts ld, a tab and a;
        /// the inserted text is then selected starting at SearchIndex. Always returns true.
        /// </summary>
        private bool ReplaceText()
        {
            string r = textBoxReplace.Text;
            r = r.Replace("\\t", "\t");
            ERT.Paste(r);
            ERT.SelectionStart = SearchIndex;
            ERT.SelectionLength = r.Length;
            PicBox.Focus();
            return true;
        }
        private void Replacebutton2_Click(object sender, EventArgs e)
        {
            // The next search starts behind the replacement text, which ReplaceText selects.
            if (ERT.SelectionLength > 0)
            {
                ERT.StoreNewUndo();
                ReplaceText();
                ERT.SelectionStart = ERT.SelectionEnd;
            }

            // Same wrap-around search as SearchButton_Click.
            bool s = Search();
            if (s == false)
            {
                int sii = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                s = Search();
                if (s == false)
                {
                    ERT.SelectionStart = sii;
                    ERT.SelectionLength = 0;
                    PicBox.Focus();
                }
            }
        }
    }
}
