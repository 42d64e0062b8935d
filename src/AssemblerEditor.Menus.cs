/*
 * Holds the editor form's menu, button and list handlers, most of which hand off to the Z80
 * debugger, the static LnxCompiler state or the ERT editor control. The autocomplete panel
 * (panel_AsmHelper with listBox_navesti2) is driven by AsmHelperKeyDown, which moves the list
 * selection or calls ReplaceFastWord to paste the chosen item over the word at the caret. Each
 * module's caret and undo state is stored in CPA by SaveCursorPositionInArchive and read back by
 * GetCursorPositionInArchive, keyed by the lower-cased module name. The LastEditedPos list, with
 * LastEditedPosIndex as a moving cursor into it, lets the user walk back through earlier edit
 * positions across modules.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Static, so every editor instance shares it; the CPU stats menu item flips it and also
        /// writes it to the ShowCpuStats setting.
        /// </summary>
        public static bool ShowRegisters = true;

        #region Shared state

        private static bool ChangeLine = false;
        private static string ProjectName = "";
        public static int RefreshTimeZa = 10;
        public static bool RefreshCompiler = false;
        public static bool RegionRefresh = false;
        public static int RedZvyrazneniA = 0;
        public static int RedZvyrazneniB = 0;
        public static bool TextChangeCallEnable = true;

        #endregion

        /// <summary>
        /// Replaces the word being typed with the selected list item: the word runs from just after
        /// the last separator in RozdelovaciZnaky3 before the caret up to the caret.
        /// </summary>
        private void ReplaceFastWord()
        {
            panel_AsmHelper.Visible = false;
            string s = listBox_navesti2.SelectedItem.ToString();
            int c = ERT.SelectionStart;
            // The search starts one character before the caret; when no separator is found, c is
            // -1 and the word runs from the start of the text.
            c = ERT.Text.LastIndexOfAny(RozdelovaciZnaky3, c-1);
            int pozice = ERT.SelectionStart - c;
            if (ERT.Text.Length > c)
            {

                // Example: with text "ld a,lab" and the caret at 8, the comma gives c = 4 and
                // pozice = 4, so characters 5 to 7 ("lab") are selected and replaced.
                ERT.SelectionStart = c + 1;
                ERT.SelectionLength = pozice - 1;

                // When label_autoLabel starts with M, the item is pasted inside double quotes.
                if (label_autoLabel.Text.Left(1) == "M")
                {
                    s = "\"" + s + "\"";
                }

                if (ERT.Text.Length > c)
                {
                    // c >= 0 covers the no-separator case; when the separator is itself a dot and
                    // the item also starts with one, the item's dot is dropped, so ".loop" typed
                    // after "." becomes "loop" and no double dot appears.
                    if (c >= 0 && ERT.Text.Substring(c, 1) == "." && s.Left(1) == ".")
                    {
                        s = s.Substring(1);
                    }
                }
                
                ERT.Paste(s);
            }
        }

        /// <summary>
        /// Returns true only when Up or Down is handled by the list; every other key, and any key
        /// while the panel is hidden, returns false.
        /// </summary>
        private bool AsmHelperKeyDown(Keys e)
        {
            if (panel_AsmHelper.Visible == true)
            {
                // Escape also empties the list, while the other closing paths below hide the panel
                // but keep its items.
                if (e == Keys.Escape)
                {
                    panel_AsmHelper.Visible = false;
                    listBox_navesti2.Items.Clear();
                    return false;
                }

                // Enter, comma, Tab and Space commit the item only when one is selected; with no
                // selection they fall through to the checks below.
                if (listBox_navesti2.SelectedIndex != -1)
                {
                    if (e == Keys.Enter)
                    {
                        ReplaceFastWord();
                        return false;
                    }

                    if (e == Keys.Oemcomma)
                    {
                        ReplaceFastWord();
                        return false;
                    }

                    if (e == Keys.Tab)
                    {
                        ReplaceFastWord();
                        return false;
                    }

                    if (e == Keys.Space)
                    {
                        ReplaceFastWord();
                        return false;
                    }
                }

                // Moving the caret sideways closes the panel, because the word under it changes.
                if (e == Keys.Left || e == Keys.Right)
                {
                    panel_AsmHelper.Visible = false;
                    return false;
                }

                // With an empty list, any key that reaches this point hides the panel.
                int maximalna = listBox_navesti2.Items.Count - 1;
                if (maximalna < 0)
                {
                    panel_AsmHelper.Visible = false;
                    return false;
                }

                // Down with no selection selects the first item; at the last item the selection
                // stays where it is.
                if (e == Keys.Down)
                {
                    //move DOWN
                    int hodnota = listBox_navesti2.SelectedIndex;
                    if (hodnota == -1) { listBox_navesti2.SelectedIndex = 0; }
                    else
                    {
                        if (maximalna > listBox_navesti2.SelectedIndex)
                        {
                            listBox_navesti2.SelectedIndex += 1;
                        }
                    }
                    return true;
                }

                // Up stops at index 0; with no selection (-1), Up changes nothing but still
                // reports the key as handled.
                if (e == Keys.Up)
                {
                    //move UP
                    if (listBox_navesti2.SelectedIndex > 0)
                    {
                        listBox_navesti2.SelectedIndex -= 1;
                    }
                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Each filter change rebuilds the label list through ShowLabels, which reads the current
        /// filter controls.
        /// </summary>
        private void textBox_filter_TextChanged(object sender, EventArgs e)
        {
            ShowLabels();
        }

        private void checkBox_LocalOnly_CheckedChanged(object sender, EventArgs e)
        {
            ShowLabels();
        }

        private void comboBox_Module_filter_SelectedIndexChanged(object sender, EventArgs e)
        {
            ShowLabels();
        }

        /// <summary>
        /// The two sort items are kept mutually exclusive before ShowLabels reads which one is
        /// checked.
        /// </summary>
        private void sortByNameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sortByNameToolStripMenuItem.Checked = true;
            sortByValueToolStripMenuItem.Checked = false;
            ShowLabels();
        }

        private void sortByValueToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sortByValueToolStripMenuItem.Checked = true;
            sortByNameToolStripMenuItem.Checked = false;
            ShowLabels();
        }

        /// <summary>
        /// Select All acts on whichever control has focus; focus on PicBox stands for the ERT
        /// editor text.
        /// </summary>
        private void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (PicBox.Focused == true) { ERT.SelectAll(); }
            if (textBox_Search.Focused == true) { textBox_Search.SelectAll(); }
            if (textBoxReplace.Focused == true) { textBoxReplace.SelectAll(); }
            if (textBox_filter.Focused == true) { textBox_filter.SelectAll(); }
        }

        private void removeAllBreakpointsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The undo point is stored before any marker is removed.
            ERT.StoreNewUndo();
            int pozice = ERT.SelectionStart;
            int delka = ERT.SelectionLength;
            int a = ERT.Text.IndexOf("●");
            // Each removal shifts later text left by one, so the next marker is searched again
            // from the start, and the saved caret moves back one for every marker before it.
            while (a != -1)
            {
                // A marker at the caret lies after it, so its removal leaves the caret in place.
                if (a < pozice) { pozice--; }
                ERT.SelectionStart = a;
                ERT.SelectionLength = 1;
                ERT.SelectedText = "";
                a = ERT.Text.IndexOf("●");
            }
            // The selection length is restored as it was, without reducing it for markers removed
            // inside the selection.
            ERT.SelectionStart = pozice;
            ERT.SelectionLength = delka;
        }

        /// <summary>
        /// The toolbar step buttons hide the autocomplete panel before stepping, while the matching
        /// menu items call the debugger directly.
        /// </summary>
        private void button_StepOut_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP_OUT();
        }

        private void button_step_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP();
        }

        private void button_StepOver_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STEP_OVER();
        }

        /// <summary>
        /// Build, build-and-start and start-from-BASIC forward to the matching SW_ methods.
        /// </summary>
        private void buildToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SW_Build();
        }

        private void buildAndStartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SW_Start();
        }

        private void buildAndStartFromBasicToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SW_StartBas();
        }

        private void runToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_RUN();
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_STOP();
        }

        private void stepToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_STEP();
        }

        private void stepOverToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_STEP_OVER();
        }

        /// <summary>
        /// Looks up the module by lower-cased name; on a match it restores the editor's undo
        /// buffer, position, history and redo limit before returning the saved caret, so calling it
        /// also switches the undo state.
        /// </summary>
        int GetCursorPositionInArchive(string Module)
        {
            Module = Module.ToLower();
            foreach (CursorPositionArchive_def i in CPA)
            {
                if (i.ASM_filename == Module)
                {
                    ERT.UndoData = i.UndoMem;
                    ERT.UndoActualPos = i.UndoActualPos;
                    ERT.UndoLastHistory = i.UndoLastHistory;
                    ERT.UndoMaxRedo = i.UndoRedo;
                    return i.CursorPosition;
                }
            }

            // With no matching entry it returns 0 and leaves the editor's undo fields untouched.
            return 0;
        }

        /// <summary>
        /// Updates the matching entry in place, or appends a new one, so this method adds at most
        /// one entry per lower-cased module name.
        /// </summary>
        void SaveCursorPositionInArchive(string Module, int CursorPosition)
        {
            Module = Module.ToLower();
            for (int i=0;i< CPA.Count(); i++)
            {
                if (CPA[i].ASM_filename == Module)
                {
                    CPA[i].UndoMem = ERT.UndoData;
                    CPA[i].UndoActualPos = ERT.UndoActualPos;
                    CPA[i].UndoLastHistory = ERT.UndoLastHistory;
                    CPA[i].UndoRedo = ERT.UndoMaxRedo;
                    CPA[i].CursorPosition = CursorPosition;
                    return;
                }
            }
            // No entry was found, so the current caret and undo fields are stored under a new one.
            CursorPositionArchive_def N = new CursorPositionArchive_def();
            N.ASM_filename = Module;
            N.UndoMem = ERT.UndoData;
            N.UndoActualPos = ERT.UndoActualPos;
            N.UndoLastHistory = ERT.UndoLastHistory;
            N.UndoRedo = ERT.UndoMaxRedo;
            N.CursorPosition = CursorPosition;
            CPA.Add(N);
        }

        private void showCPUStatsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowRegisters = !ShowRegisters;
            showCPUStatsToolStripMenuItem.Checked = ShowRegisters;
            LordeNo.Properties.Settings.Default.ShowCpuStats = showCPUStatsToolStripMenuItem.Checked;
            // The editor is repainted at once, so the register display follows the new flag.
            ERT.Refresh();
        }

        private void resetTstatsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Zeroes both cycle counters together, so the T-state count and real-time tact count
            // restart from the same point.
            Z80.Tstates = 0;
            Z80.TactRealTime = 0;
        }

        private void visibleAllVideoChangesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.AllVideoChangesVisible = !Z80.AllVideoChangesVisible;
            MenuRefresh();
        }

        /// <summary>
        /// Re-reads both Z80 flags, so the check marks show the emulator state after any toggle.
        /// </summary>
        void MenuRefresh()
        {
            visibleBeamPositionToolStripMenuItem.Checked = Z80.BeamPositionVisible;
            visibleAllVideoChangesToolStripMenuItem.Checked = Z80.AllVideoChangesVisible;
        }

        private void visibleBeamPositionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.BeamPositionVisible = !Z80.BeamPositionVisible;
            MenuRefresh();
        }

        private void showInHexToolStripMenuItem_Click(object sender, EventArgs e)
        {
            showInHexToolStripMenuItem.Checked = !showInHexToolStripMenuItem.Checked;
            // The menu check mark is the source of truth, and the editor's HEX flag is copied from
            // it.
            ERT.HEX = showInHexToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Only one watch window is kept in the static Debug_Watch field; later clicks focus it
        /// instead of opening another.
        /// </summary>
        private void watchToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (ZXspectrumForm.Debug_Watch == null)
            {
                ZXspectrumForm.Debug_Watch = new DebugWatch();
                ZXspectrumForm.Debug_Watch.Show();
            }
            else
            {
                ZXspectrumForm.Debug_Watch.Focus();
            }
        }

        private void buttonRun_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_RUN();
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            Z80.Debug_STOP();
        }

        private void memoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A new memory view opens on every click, so several can be open at once.
            View_Memory NovaPamet = new View_Memory();
            NovaPamet.Show();
        }

        private void goToPCToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Goes through the static AsmEditor_Window instance to move the caret to the address
            // in the program counter.
            ZXspectrumForm.AsmEditor_Window.CursorNaAdresu(Z80.PC);
        }

        private void button_ReplaceAll_Click(object sender, EventArgs e)
        {
            // The undo point is stored before the check for an edited module, so it is stored even
            // when nothing is replaced.
            ERT.StoreNewUndo();
            if (LnxCompiler.EditedModule == "") { return; }
            LastFileToSearch = LnxCompiler.EditedModule;
            LnxCompiler.InfoText_1 = "";
            int p = 0;
            bool working = true;
            ProgressBar.Value = 0;
            ProgressBar.Maximum = 100;

            int replaced = 0;

            // The caret's line number is saved, not its character offset, because replacements
            // change the text length before the view returns.
            int NaKterymAutoScrollovat = ERT.GetLineFromCharIndex(ERT.SelectionStart);

            // Replacing starts from the top of the text.
            ERT.SelectionStart = 0;
            ERT.SelectionLength = 0;

            // Integer division runs before the float conversion, so texts under 100 characters
            // give charsPerPercent = 0 and the progress ratio below is no longer finite.
            float charsPerPercent = ERT.Text.Length / 100;  //zjisteni kolikaty znak znamena 1%

            while (working == true)
            {
                // The check keeps the bar at or below its maximum of 100; for a 5000-character
                // text charsPerPercent is 50, so a caret at 2500 shows 50.
                if ((ERT.SelectionStart / charsPerPercent) < ProgressBar.Maximum)
                {
                    ProgressBar.Value = (int)(ERT.SelectionStart / charsPerPercent);
                    LnxCompiler.ProgressBar = ProgressBar.Value;
                }


                // Search runs only when nothing is selected; since the selection is cleared at the
                // end of every pass, each pass searches again, and the loop ends when Search
                // returns false.
                if (ERT.SelectionLength == 0) working = Search();
                if (working == true)
                {
                    string replacement = textBoxReplace.Text;
                    // The two-character sequence backslash-t typed in the replace box becomes a
                    // real tab character.
                    replacement = replacement.Replace(@"\t", "	");  //replace \t litarely on TAB sign
                    replaced++;
                    ERT.Paste(replacement);
                    LnxCompiler.InfoText_1 = replaced.ToString() + "x replaced";
                    StatusLabel.Text = LnxCompiler.InfoText_1;
                }

                ERT.SelectionLength = 0;

                // p is compared before it is incremented, so the status strip is repainted on
                // every seventh pass: passes with p at 0 to 5 skip, and p at 6 repaints and resets
                // it.
                if (p++ > 5)
                {
                    this.statusStrip1.Refresh();
                    p = 0;
                }

            }

            // Returns the caret to the start of the line it was on before replacing began.
            ERT.SelectionStart = ERT.GetFirstCharIndexFromLine(NaKterymAutoScrollovat);
            ERT.SelectionLength = 0;
            LnxCompiler.ProgressBar = 0;
            ProgressBar.Value = 0;

            LnxCompiler.InfoText_1 = "OK. " + LnxCompiler.InfoText_1;

            // Assigning the text to itself runs the editor's Text setter once more after all the
            // pastes.
            ERT.Text = ERT.Text;
        }

        private void textFormatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The undo point is stored before reformatting, so the reformat can be undone.
            ERT.StoreNewUndo();
            ERT.Reformat();
        }

        private void refreshFilesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ProjectFilesRefresh();
            // After the file list is refreshed, cached image data and the HGFX BPL data are set to
            // null, so none of the earlier contents stay in these fields.
            for (int i=0;i< LnxCompiler.ImagesBINdata.Count; i++)
            {
                LnxCompiler.ImagesBINdata[i].Data = null;
            }
            LnxCompiler.HGFXBPLdata = null;
        }

        /// <summary>
        /// Previews .png, .gif and .jpg nodes, checked case-sensitively on the last four
        /// characters; names of three characters or fewer, and other extensions, hide the preview.
        /// </summary>
        private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            TreeNode x = treeView1.SelectedNode;
            if (x == null) { return; }
            if (x.Text.Length > 3)
            {
                if (x.Text.Right(4) == ".png" || x.Text.Right(4) == ".gif" || x.Text.Right(4) == ".jpg")
                {
                    string NewFile = ResolveFilePath(x.Text);
                    if (File.Exists(NewFile) == true)
                    {
                        // The file is read whole first, so its handle is released at once and the
                        // image keeps the memory stream it is drawn from.
                        Image newImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(NewFile)));
                        // Only images up to 512 by 384 are shown, drawn at four times their size,
                        // so 256 by 192 becomes 1024 by 768; larger images leave the preview as it
                        // was.
                        if (newImage.Width < 513 && newImage.Height < 385)
                        {
                            pictureBox_ImgPreview.Image = newImage;
                            pictureBox_ImgPreview.Visible = true;
                            pictureBox_ImgPreview.BringToFront();
                            pictureBox_ImgPreview.Width = newImage.Width * 4;
                            pictureBox_ImgPreview.Height = newImage.Height * 4;
                        }
                    }
                }
                else
                {
                    pictureBox_ImgPreview.Visible = false;
                }
            }
            else
            {
                pictureBox_ImgPreview.Visible = false;
            }
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A null event argument is passed because the click handler reads only the tree's
            // selected node.
            treeView1_NodeMouseClick(sender, null);
        }

        /// <summary>
        /// Jumps to the newest saved edit position, opening its module first if another module is
        /// being edited.
        /// </summary>
        private void lastEditedLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LastEditedPos.Count() == 0) { return; }
            int PosledniIndex = LastEditedPos.Count() - 1;
            if (LastEditedPos[PosledniIndex].LastEditedModule != LnxCompiler.EditedModule)
            {
                EditModule(LastEditedPos[PosledniIndex].LastEditedModule);
                ERT.CursorMiddleFocus();
            }
            // The scroll value is set only when it lies within the scroll bar's range; setting it
            // outside the range would throw.
            if (vScrollBar_text.Minimum <= LastEditedPos[PosledniIndex].LastVisiblePosition && vScrollBar_text.Maximum >= LastEditedPos[PosledniIndex].LastVisiblePosition)
            {
                vScrollBar_text.Value = LastEditedPos[PosledniIndex].LastVisiblePosition;
            }
            ERT.CursorPosition = LastEditedPos[PosledniIndex].LastCursorPosition;
            ERT.SelectionStart = LastEditedPos[PosledniIndex].LastCursorPosition;
            ERT.SelectionLength = 0;
            PicBox.Focus();
            // The index is set to the entry before the newest, so Previous continues backwards;
            // with 3 entries it jumps to index 2 and leaves the index at 1, and with a single
            // entry it is clamped to 0.
            LastEditedPosIndex = PosledniIndex - 1;
            if (LastEditedPosIndex < 0) LastEditedPosIndex = 0;
        }

        private void hGFXMonitorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The monitor is created only while HGFXMon is null; once it exists, this click does
            // nothing.
            if (ZXspectrumForm.HGFXMon == null)
            {
                HGFX_monitor Monitor = new HGFX_monitor();
                Monitor.Show();
                ZXspectrumForm.HGFXMon = Monitor;
            }
        }

        private void openOutputFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The Output folder under the project path is created if it is missing, so Explorer
            // always opens an existing folder.
            string OutFolder = Path.Combine(LnxCompiler.ProjectPath, "Output");
            if (Directory.Exists(OutFolder) == false)
            {
                Directory.CreateDirectory(OutFolder);
            }
            // Double quotes are stripped from the path before it is wrapped in quotes, so a path
            // with spaces reaches Explorer as one argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + OutFolder.Replace("\"", "") + "\"");
        }

        private void checkBox_sHex_CheckedChanged(object sender, EventArgs e)
        {
            ShowLabels();
        }

        private void button_Skip_Click(object sender, EventArgs e)
        {
            Z80.SkipInstruction();
        }

        private void skipInstructionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.SkipInstruction();
        }

        private void stepOutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.Debug_STEP_OUT();
        }

        private void textBox_Search_TextChanged(object sender, EventArgs e)
        {
            // Besides copying the search text, the handler sets the SourceChecker_Refresh flag.
            LnxCompiler.SearchText = textBox_Search.Text;
            LnxCompiler.SourceChecker_Refresh = true;
        }

        private void highlightLinksToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The selected editor text becomes the search text, and the refresh flag is set the
            // same way as for the search box.
            LnxCompiler.SearchText = ERT.SelectedText;
            LnxCompiler.SourceChecker_Refresh = true;
        }

        private void viewToolStripMenuItem_StructureHelper_Click(object sender, EventArgs e)
        {
            // The setting is flipped first and then applied through LoadSettings, which keeps the
            // menu check, the compiler flag and the preview picture in step.
            LordeNo.Properties.Settings.Default.StructHelper = !LordeNo.Properties.Settings.Default.StructHelper;
            LoadSettings();
        }

        void LoadSettings()
        {
            bool Val = LordeNo.Properties.Settings.Default.StructHelper;
            viewToolStripMenuItem_StructureHelper.Checked = Val;
            LnxCompiler.Pruzkumnik_Enable = Val;
            pictureBox_SourcePrev.Visible = Val;
        }

        /// <summary>
        /// Visits the entry at LastEditedPosIndex and then steps the index back, wrapping from 0 to
        /// the last entry; with 3 entries, repeated use visits 2, 1, 0, 2 and so on after a jump to
        /// the newest.
        /// </summary>
        private void previousEditedLinesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (LastEditedPos.Count() == 0) { return; }
            // LastEditedPosIndex has to lie within LastEditedPos here, since it is used as an
            // index without a range check.
            if (LastEditedPos[LastEditedPosIndex].LastEditedModule != LnxCompiler.EditedModule)
            {
                EditModule(LastEditedPos[LastEditedPosIndex].LastEditedModule);
                ERT.CursorMiddleFocus();
            }
            if (vScrollBar_text.Minimum <= LastEditedPos[LastEditedPosIndex].LastVisiblePosition && vScrollBar_text.Maximum >= LastEditedPos[LastEditedPosIndex].LastVisiblePosition)
            {
                vScrollBar_text.Value = LastEditedPos[LastEditedPosIndex].LastVisiblePosition;
            }
            ERT.CursorPosition = LastEditedPos[LastEditedPosIndex].LastCursorPosition;
            ERT.SelectionStart = LastEditedPos[LastEditedPosIndex].LastCursorPosition;
            ERT.SelectionLength = 0;
            PicBox.Focus();
            LastEditedPosIndex--;
            if (LastEditedPosIndex < 0) LastEditedPosIndex = LastEditedPos.Count() - 1;
        }

        /// <summary>
        /// Toggles a leading semicolon on the caret's line, looking only at the line's first
        /// character.
        /// </summary>
        private void commentLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                int LineStart = ERT.GetFirstCharIndexFromLine(ERT.GetLineFromCharIndex(ERT.CursorPosition));
                // An exception, such as the Substring call on an empty last line where LineStart
                // equals the text length, is caught below, and the text stays unchanged.
                if (ERT.Text.Substring(LineStart, 1) == ";")
                {
                    ERT.Text = ERT.Text.Remove(LineStart, 1);
                    // The caret moves only when it lies after the line start, so a caret at the
                    // line start stays where it is.
                    if (ERT.CursorPosition > LineStart) ERT.CursorPosition--;
                }
                else
                {
                    ERT.Text = ERT.Text.Insert(LineStart, ";");
                    if (ERT.CursorPosition > LineStart) ERT.CursorPosition++;
                }
                ERT.ClearSelection();
            }
            catch
            {

            }

        }

        private void checkEsxDOSAPIToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each toggle keeps its menu check mark equal to the emulator flag it flips.
            Z80.EsxCheck = !Z80.EsxCheck;
            checkEsxDOSAPIToolStripMenuItem.Checked = Z80.EsxCheck;
        }

        private void startWithResetToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Z80.StartWithReset = !Z80.StartWithReset;
            startWithResetToolStripMenuItem.Checked = Z80.StartWithReset;
        }

        private void clearAllLabelsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Both the compiled label array and the list box are emptied, so the label list shows
            // nothing until labels are produced again.
            LnxCompiler.Labels = new NavestiDef[] { };
            LabelListBox.Items.Clear();
        }
    }
}
