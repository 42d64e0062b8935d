/*
 * Runs the assembler editor window: it builds the editor surface and its helper panels, restores
 * the window placement, and routes keyboard, mouse and preview-strip events to the ERT text
 * engine. Project source files are opened, saved and closed through EditModule, SaveEditedModule
 * and CloseEditedModule, which keep LnxCompiler.EditedModule, LnxCompiler.EditedCode and the
 * editor text in step. A stored disk write time and a copy of the text as last synced with disk
 * let CheckExternalFileChange spot edits made by other programs before the module is saved over
 * them. Keystrokes reset a refresh countdown and set the compiler stop flag, and typing positions
 * go into a capped history list. Background colour ranges are collected from #region and #color
 * markers in the text.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;

namespace LordeNo
{                           
    public partial class AssemblerEditor : Form
    {        
        private System.Collections.Generic.List<CursorPositionArchive_def> CPA = new System.Collections.Generic.List<CursorPositionArchive_def>(0);
        /// <summary>
        /// Delimiter character set; the second set adds the four arithmetic operators and the third
        /// adds '.'.
        /// </summary>
        private char[] RozdelovaciZnaky = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}' };
        private char[] RozdelovaciZnaky2 = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '\'', ']', ')', '}', '+', '-', '*', '/' };
        private char[] RozdelovaciZnaky3 = new char[] { '(', '[', ' ', '\\', '\t', '\n', '{', '}', '(', ')', ':', ';', ',', '.', '\'', ']', ')', '}' };
        private string[] Moduly = new string[] { "decompress_v1.lib", "decompress_v2.lib", "decompress_v3.slb", "LnxTrackerEngine.slb" };
        /// <summary>
        /// History of typing positions, filled in AssemblerEditor_KeyPress with one entry per line
        /// and module edited in turn.
        /// </summary>
        private System.Collections.Generic.List<LastEditedPos_def> LastEditedPos = new System.Collections.Generic.List<LastEditedPos_def>();

        /// <summary>
        /// Icons for treeView1; the indices 0 to 5 are fixed by the order of the Add calls in
        /// LnxAssemblerEditor_Load.
        /// </summary>
        private ImageList IL = new ImageList();

        /// <summary>
        /// Last-write time of the open module's file as last seen or written here;
        /// DateTime.MinValue means no time is known, as after a new or closed module.
        /// </summary>
        private DateTime EditedModuleDiskTime = DateTime.MinValue;

        private System.Collections.Generic.List<RegionColor_def> ColorRegions = new System.Collections.Generic.List<RegionColor_def>(0);
        /// <summary>
        /// Keys are compared without regard to case, so "Main.asm" and "main.asm" are the same
        /// entry.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> LinkedFiles = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private bool ModuleListRefresho = true;
        private string LastFileToSearch = "";

        public AssemblerEditor()
        {                
            InitializeComponent();            
            // The editor surface is created in code rather than in the designer; Fill docking and
            // BringToFront make it cover the whole of Panel1.
            PicBox = new SelectablePictureBox();
            splitContainer1.Panel1.Controls.Add(PicBox);
            PicBox.Dock = DockStyle.Fill;            
            PicBox.MouseDown += PicBox_MouseDown;
            PicBox.Resize += PicBox_Resize;
            PicBox.BringToFront();
            // ERT draws into PicBox and drives both scroll bars, so it can only be built after
            // PicBox exists.
            ERT = new AsmE(PicBox, vScrollBar_text, hScrollBar_text);            
            // Raised after PicBox so the helper panel is drawn over the editor surface rather than
            // hidden under it.
            panel_AsmHelper.BringToFront();
            splitContainer1.BorderStyle = BorderStyle.Fixed3D;
            Obrazky = new Image[8];
            Obrazky[0] = Resource1.r01;
            Obrazky[1] = Resource1.r02;
            Obrazky[2] = Resource1.r03;
            Obrazky[3] = Resource1.r04;
            Obrazky[4] = Resource1.r05;
            Obrazky[5] = Resource1.r06;
            Obrazky[6] = Resource1.r07;
            Obrazky[7] = Resource1.r08;
            SetupSearchReplaceClipboardMenu();
        }

        // Custom right-click menu for the search and replace text boxes, so the user can
        // Cut / Copy / Paste / Select All without needing the keyboard shortcuts.
        private void SetupSearchReplaceClipboardMenu()
        {
            // A single menu serves all three text boxes; each handler asks SourceControl which box
            // opened it and does nothing if that is not a TextBox.
            ContextMenuStrip ClipboardMenu = new ContextMenuStrip();
            ToolStripMenuItem MI_Cut = new ToolStripMenuItem("Cut");
            ToolStripMenuItem MI_Copy = new ToolStripMenuItem("Copy");
            ToolStripMenuItem MI_Paste = new ToolStripMenuItem("Paste");
            ToolStripMenuItem MI_SelectAll = new ToolStripMenuItem("Select All");
            MI_Cut.Click += (s, e) => { TextBox tb = ClipboardMenu.SourceControl as TextBox; if (tb != null) tb.Cut(); };
            MI_Copy.Click += (s, e) => { TextBox tb = ClipboardMenu.SourceControl as TextBox; if (tb != null) tb.Copy(); };
            MI_Paste.Click += (s, e) => { TextBox tb = ClipboardMenu.SourceControl as TextBox; if (tb != null) tb.Paste(); };
            MI_SelectAll.Click += (s, e) => { TextBox tb = ClipboardMenu.SourceControl as TextBox; if (tb != null) tb.SelectAll(); };
            // Items are enabled per box when the menu opens: Cut and Copy need a selection, Paste
            // needs text on the clipboard, Select All needs a non-empty box.
            ClipboardMenu.Opening += (s, e) =>
            {
                TextBox tb = ClipboardMenu.SourceControl as TextBox;
                if (tb == null) return;
                MI_Cut.Enabled = tb.SelectionLength > 0;
                MI_Copy.Enabled = tb.SelectionLength > 0;
                MI_Paste.Enabled = Clipboard.ContainsText();
                MI_SelectAll.Enabled = tb.Text.Length > 0;
            };
            ClipboardMenu.Items.AddRange(new ToolStripItem[] { MI_Cut, MI_Copy, MI_Paste, MI_SelectAll });
            textBox_Search.ContextMenuStrip = ClipboardMenu;
            textBoxReplace.ContextMenuStrip = ClipboardMenu;
            textBox_filter.ContextMenuStrip = ClipboardMenu;
        }
        private void PicBox_Resize(object sender, EventArgs e)
        {
            // Keeps the helper panel pinned near the bottom-right corner, 180 pixels in from the
            // right edge and 226 up from the bottom.
            panel_AsmHelper.Left = PicBox.Width - 180;
            panel_AsmHelper.Top = PicBox.Height - 226;
        }
        private void EditDisable()
        {
            // Locks editing while no project is open; LnxAssemblerEditor_Load calls this first and
            // EditEnable only once a project path is set.
            Menu_Project.Enabled = false;
            tabControl1.Enabled = false;
            PicBox.Enabled = false;
            PicBox.Visible = false;
            Error_listView.Enabled = false;
            treeView1.Enabled = false;
            tabControl1.Enabled = false;
        }
        private void EditEnable()
        {
            Menu_Project.Enabled = true;
            tabControl1.Enabled = true;
            PicBox.Enabled = true;
            PicBox.Visible = true;
            Error_listView.Enabled = true;
            treeView1.Enabled = true;
            tabControl1.Enabled = true;
        }
        private void PicBox_MouseDown(object sender, MouseEventArgs e)
        {
            panel_AsmHelper.Visible = false;
        }

        private void ERT_MouseClick_event(object sender, EventArgs e)
        {
            // A mouse click in the editor starts a new undo step, so later typing is not merged
            // into the step before the click.
            ERT.StoreNewUndo();
            panel_AsmHelper.Visible = false;
        }
        private void SearchKeyPressEvent(object sender, KeyEventArgs e)
        {
            // Key value 13 is Enter; focus goes back to the search box so the user can press Enter
            // again for the next match.
            if (e.KeyValue == 13)
            {
                Search();
                textBox_Search.Focus();
            }
        }

        // Inserts a literal TAB into a TextBox at the caret position, replacing any
        // selected text. TextBox (unlike RichTextBox, which has AcceptsTab) cannot
        // accept a TAB by default, so we have to insert it ourselves.
        private void InsertTabChar(TextBox tb)
        {
            int start = tb.SelectionStart;
            int len = tb.SelectionLength;
            // Removing the selection before inserting means a selected range is replaced by the
            // tab; with nothing selected len is 0 and the tab is only inserted.
            tb.Text = tb.Text.Remove(start, len).Insert(start, "\t");
            // Assigning Text moves the caret, so it is set again to just after the inserted tab.
            tb.SelectionStart = start + 1;
            tb.SelectionLength = 0;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Every key resets the refresh countdown to 15 and stops any compile in progress, so
            // checking waits until typing pauses.
            RefreshTimeZa = 15;
            LnxCompiler.StopCompiler = true; // forced compiler stop                

            switch (keyData)
            {
                case Keys.Tab:
                    panel_AsmHelper.Visible = false;
                    // TextBox doesn't accept TAB by default, so handle it here. Returning
                    // true for every branch stops ProcessCmdKey() from moving focus to the
                    // next control.
                    if (textBox_Search.Focused) { InsertTabChar(textBox_Search); return true; }
                    if (textBoxReplace.Focused) { InsertTabChar(textBoxReplace); return true; }
                    // Tab is swallowed even when neither box has focus, so it never moves focus
                    // between controls.
                    return true;
                case Keys.Delete:
                    // guard: if the Search/Replace/filter box has focus, let it handle Delete
                    // itself instead of passing it to the editor.
                    if (textBox_Search.Focused || textBoxReplace.Focused || textBox_filter.Focused)
                    {
                        // False lets the default handling deliver Delete to the focused text box.
                        return false;
                    }
                    // Delete is passed to the editor here and true keeps it from being handled a
                    // second time.
                    ERT.KeyPress(keyData);
                    return true;
            }

            switch ((int)msg.WParam)
            {
                // WParam holds the virtual-key code here. The Alt state is latched for the editor
                // and cleared in AssemblerEditor_KeyUp.
                case 0x12: // ALT key                     
                    ERT.AltKey = true;
                    return true;
                case 0x11: // CTRL key to reset Search
                    LnxCompiler.SearchText = "";
                    LnxCompiler.SourceChecker_Refresh = true;
                    break;
            }
            // Ctrl falls through to here after clearing the search, so the key still gets the
            // default handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void AssemblerEditor_MouseWheel(object sender, MouseEventArgs e)
        {
            panel_AsmHelper.Visible = false;
            ERT.MouseWheel(this, e);
        }

        private void AssemblerEditor_KeyPress(object sender, KeyPressEventArgs e)
        {
            RefreshTimeZa = 15;
            LnxCompiler.StopCompiler = true; // forced compiler stop
            if (PicBox.Focused) { UpdateAsmHelper(e); }
            ERT.KeyPress(e);
            // Enter is left out so that a new line does not count as an edit position.
            if (e.KeyChar != '\r') // if enter pressed then position not be stored
            {
                int line = ERT.GetLineFromCharIndex(ERT.CursorPosition);
                int LastEditedPosCount = LastEditedPos.Count;
                // A new entry is made when the list is empty, the caret is on another line, or
                // another module is open; otherwise the last entry only gets the new caret
                // position.
                if (LastEditedPosCount == 0 ||   // nová pozice
                   LastEditedPos[LastEditedPosCount - 1].LastLine != line ||   // nebo jiný øádek,
                   LastEditedPos[LastEditedPosCount - 1].LastEditedModule != LnxCompiler.EditedModule) // nebo jiný soubor
                {
                    LastEditedPos_def pos = new LastEditedPos_def();
                    pos.LastCursorPosition = ERT.CursorPosition;
                    pos.LastVisiblePosition = vScrollBar_text.Value;
                    pos.LastLine = line;
                    pos.LastEditedModule = LnxCompiler.EditedModule;
                    LastEditedPos.Add(pos);
                }
                else  // jinak update LastCursorPosition na poslední které msí být
                {
                    LastEditedPos[LastEditedPosCount - 1].LastCursorPosition = ERT.CursorPosition;
                }
                // The count is read before the add, so with 51 entries a new position makes 52 and
                // the oldest is dropped, back to 51.
                if (LastEditedPosCount > 50)
                {
                    LastEditedPos.RemoveAt(0);
                }
                // Set from the count taken before any add or remove, not from the list's current
                // size.
                LastEditedPosIndex = LastEditedPosCount - 1;
            }
        }

        /// <summary>
        /// True when the token is exactly one of the entries 29 to 148 (120 entries) of the main
        /// editor's tokenArray, or is "{" or "}"; the comparison is case-sensitive.
        /// </summary>
        public bool TestToken(string token)
        {
            for (int i = 29; i < 149; i++) // testování tokenù
            {
                // Reads the token table through ZXspectrumForm.AsmEditor_Window, not through this
                // instance's ERT.
                if (ZXspectrumForm.AsmEditor_Window.ERT.tokenArray[i].Text == token)
                {
                    return true;
                }
            }
            if (token == "{" || token == "}") // test základních tokenù {}                        
            {
                return true;
            }
            return false;
        }

        private void AssemblerEditor_KeyUp(object sender, KeyEventArgs e)
        {
            // Shift and Alt states latched in the editor are released when the key comes up
            // without that modifier.
            if (e.Shift == false)
            {
                ERT.DeShift();
            }
            if (e.Alt == false)
            {
                ERT.AltKey = false;
            }
        }

        private void LnxAssemblerEditor_Load(object sender, EventArgs e)
        {
            uint LastPos = LordeNo.Properties.Settings.Default.WinAsmPos;
            System.Drawing.Point LastWinPosition = WindowPositionHelper.DecodePosition(LastPos);

            uint LastSize = LordeNo.Properties.Settings.Default.WinAsmSize;
            // The window keeps its designer size when no size was stored (a stored value of 0).
            System.Drawing.Size LastWinSize = Size;
            if (LastSize != 0)
                LastWinSize = WindowPositionHelper.DecodeSize(LastSize);

            // The location is corrected using the restored size, then the size is corrected for
            // that location, with 400x300 passed in as well.
            LastWinPosition = WindowPositionHelper.GetSafeLocation(LastWinPosition, LastWinSize);
            LastWinSize = WindowPositionHelper.GetSafeSize(LastWinPosition, LastWinSize, new System.Drawing.Size(400, 300));

            Location = LastWinPosition;

            Size = LastWinSize;

            splitContainer2.SplitterDistance = 215;
            // Set after Size so that Height is already the restored height; the lower pane gets
            // about 220 pixels.
            splitContainer1.SplitterDistance = this.Height - 220;
            // These handlers are attached only after Location and Size are restored, so restoring
            // does not write the settings back straight away.
            this.Resize += new System.EventHandler(SaveWindowSize);
            this.Move += new System.EventHandler(SaveWindowPosition);

            Z80.Z80debugEnable = true;
            EditDisable();
            // Lets the form's KeyPress and KeyUp handlers see keys before the focused control
            // does.
            KeyPreview = true;
            RegionlistBox.SelectedIndexChanged += new System.EventHandler(RegionlistBox_SelectedIndexChanged);
            treeView1.NodeMouseClick += treeView1_NodeMouseClick;
            treeView1.DoubleClick += treeView1_DoubleClick;
            treeView1.LostFocus += treeView1_LostFocus;
            IL.ColorDepth = ColorDepth.Depth24Bit;

            IL.Images.Add(Resource1.Ikona_nic_16);// 0
            IL.Images.Add(Resource1.Ikona_ASM_16);// 1
            IL.Images.Add(Resource1.Ikona_bin_16);// 2
            IL.Images.Add(Resource1.Ikona_oth_16);// 3
            IL.Images.Add(Resource1.Ikona_gfx_16);// 4
            IL.Images.Add(Resource1.play);// 5
            treeView1.ImageList = IL;
            this.Resize += new System.EventHandler(AssemblerEditor_Resize);
            this.MouseWheel += new MouseEventHandler(AssemblerEditor_MouseWheel);
            this.KeyUp += new KeyEventHandler(AssemblerEditor_KeyUp);
            this.KeyPress += new KeyPressEventHandler(AssemblerEditor_KeyPress);
            PicBox.PreviewKeyDown += new PreviewKeyDownEventHandler(PicBox_PreviewKeyDown);
            PicBox.ContextMenuStrip = Menu_RichTextBox;
            PicBox.Click += PicBox_Click;

            LabelListBox.DoubleClick += LabelListBox_DoubleClick;
            textBox_Search.KeyDown += this.SearchKeyPressEvent;
            toolStripTextBox_openedfile.BackColor = this.BackColor;

            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(AssemblerEditor_Closing);
            menu_AsmEditor.Click += menu_AsmEditor_Click;
            Error_listView.DoubleClick += Error_listView_DoubleClick;
            StatusLabel.Text = "";
            toolStripTextBox_openedfile.Text = "";
            Error_listView.Items.Clear();
            StatusLabel_Line.Text = "";
            StatusLabel_Line.Click += StatusLabel_Line_Click;
            autoBuildToolStripMenuItem.Checked = LordeNo.Properties.Settings.Default.AutoBuild;
            showCPUStatsToolStripMenuItem.Checked = LordeNo.Properties.Settings.Default.ShowCpuStats;
            ShowRegisters = LordeNo.Properties.Settings.Default.ShowCpuStats;
            autoCheckToolStripMenuItem.Checked = LordeNo.Properties.Settings.Default.AutoCheck;

            autoReplaceJRJPToolStripMenuItem.Checked = LordeNo.Properties.Settings.Default.AutoJrJp;
            LnxCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;

            // With a project path set, editing is unlocked, the project settings and file list are
            // loaded, and main.asm is opened with the caret centred.
            if (LnxCompiler.ProjectPath != "")
            {
                EditEnable();
                SettingsProject_Load();
                ProjectFilesRefresh();
                EditModule("main.asm");
                ERT.CursorMiddleFocus();
                ERT.Refresh();
            }
            RefreshCompiler = true;
            ResizeRecalc();
            // The strip height is published before the checker thread starts, since the
            // line-to-pixel scaling in the preview handlers divides by it.
            LnxCompiler.SourceChecker_image_Heigth = pictureBox_SourcePrev.Height;
            vScrollBar_text.Scroll += new ScrollEventHandler(VScrollBar_text_Scroll);

            pictureBox_SourcePrev.MouseMove += new MouseEventHandler(PictureBox_SourcePrev_MouseMove);
            pictureBox_SourcePrev.Click += new EventHandler(PictureBox_SourcePrev_Click);
            pictureBox_SourcePrev.MouseDown += new MouseEventHandler(PictureBox_SourcePrev_MouseDown);
            pictureBox_SourcePrev.MouseUp += new MouseEventHandler(PictureBox_SourcePrev_MouseUp);
            pictureBox_SourcePrev.MouseLeave += new EventHandler(PictureBox_SourcePrev_MouseLeave);
            LoadSettings();
            SourceChecker = new SourcePrev_def();
            // The source checker runs on its own thread; it is started last, after settings and
            // event handlers are in place.
            SourcePrev = new Thread(SourceChecker.SourceChecker);
            SourcePrev.Start();
            checkEsxDOSAPIToolStripMenuItem.Checked = Z80.EsxCheck;
        }

        private void SaveWindowSize(object sender, EventArgs e)
        {
            // Only the in-memory settings object is updated on each resize or move.
            LordeNo.Properties.Settings.Default.WinAsmSize = WindowPositionHelper.EncodeSize(this.Size);
        }
        private void SaveWindowPosition(object sender, EventArgs e)
        {
            LordeNo.Properties.Settings.Default.WinAsmPos = WindowPositionHelper.EncodePosition(this.Location);
        }

        private void PictureBox_SourcePrev_MouseLeave(object sender, EventArgs e)
        {
            // NahledMouseLMB is true only between mouse down and mouse up or leave; while it is
            // set, mouse moves over the strip drag the caret along.
            NahledMouseLMB = false;
        }

        private void PictureBox_SourcePrev_MouseUp(object sender, MouseEventArgs e)
        {
            NahledMouseLMB = false;
        }

        private void PictureBox_SourcePrev_MouseDown(object sender, MouseEventArgs e)
        {
            NahledMouseLMB = true;
        }

        private void PictureBox_SourcePrev_Click(object sender, EventArgs e)
        {
            float LinesCount = ERT.GetLinesCount();
            float PomerObrazu = LinesCount / LnxCompiler.SourceChecker_image_Heigth;
            ERT.CursorPosition = ERT.GetFirstCharIndexFromLine((int)(PomerObrazu * NahledMouseY));
            ERT.CursorMiddleFocus();
        }

        private void PictureBox_SourcePrev_MouseMove(object sender, MouseEventArgs e)
        {
            NahledMouseY = e.Y;
            // While dragging below the strip the row is held at the last pixel, so the jump goes
            // to the end of the text and no further.
            if (NahledMouseY >= pictureBox_SourcePrev.Height)
                NahledMouseY = pictureBox_SourcePrev.Height - 1;
            if (NahledMouseLMB)
            {
                float LinesCount = ERT.GetLinesCount();
                float PomerObrazu = LinesCount / LnxCompiler.SourceChecker_image_Heigth;
                ERT.CursorPosition = ERT.GetFirstCharIndexFromLine((int)(PomerObrazu * NahledMouseY));
                ERT.CursorMiddleFocus();
            }
        }

        private void VScrollBar_text_Scroll(object sender, ScrollEventArgs e)
        {
            // Scrolling only flags the preview for redraw; the checker thread does the work.
            LnxCompiler.SourceChecker_Refresh = true;
        }

        private void PicBox_Click(object sender, EventArgs e)
        {
            ERT.StoreNewUndo();
        }

        private void treeView1_LostFocus(object sender, EventArgs e)
        {
            pictureBox_ImgPreview.Visible = false;
        }

        private void treeView1_GotFocus(object sender, EventArgs e)
        {
            PicBox.Focus();
        }

        private void menu_AsmEditor_Click(object sender, EventArgs e)
        {
            MenuRefresh();
        }

        private void PicBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // The countdown is reset only while it is still running, unlike ProcessCmdKey, which
            // always resets it.
            if (RefreshTimeZa > 0)
            {
                RefreshTimeZa = 15;
                LnxCompiler.StopCompiler = true; // forced compiler stop
            }

            // When AsmHelperKeyDown handles the key, the editor does not see it. IsInputKey keeps
            // the key from being used for dialog navigation.
            if (!AsmHelperKeyDown(e.KeyCode))
            {
                ERT.PreviewKeyDown(e);
            }
            else
            {
                e.IsInputKey = true;
            }
            // Redraws after every key so that changes made by either the helper or the editor show
            // at once.
            PicBox.Refresh();
        }

        private void StatusLabel_Line_Click(object sender, EventArgs e)
        {
            ShowGoToLineDialog();
        }

        private void goToLineToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowGoToLineDialog();
        }

        private void ShowGoToLineDialog()
        {
            // Does nothing without an editor, an open project or any lines.
            if (ERT == null || LnxCompiler.ProjectPath == "")
                return;

            int LinesCount = ERT.GetLinesCount();
            if (LinesCount <= 0)
                return;

            // The dialog works in 1-based line numbers; the editor works in 0-based ones, hence +1
            // here and -1 below.
            int CurrentLine = ERT.GetLineFromCharIndex(ERT.CursorPosition) + 1;

            LordeNo.LnxDialogs.GoToLineForm dlg = new LordeNo.LnxDialogs.GoToLineForm(CurrentLine, LinesCount);
            dlg.ShowDialog(this);

            if (dlg.OK)
            {
                int CharIndex = ERT.GetFirstCharIndexFromLine(dlg.LineNumber - 1);
                // A negative index means the line was not found, and the caret stays where it was.
                if (CharIndex >= 0)
                {
                    ERT.CursorPosition = CharIndex;
                    ERT.ClearSelection();
                    ERT.CursorMiddleFocus();
                    ERT.Refresh();
                }
            }

            PicBox.Focus();
            PicBox.Refresh();
        }

        // Color Regions
        private void Region_Refresh()
        {
            // Rebuilt from scratch each call by scanning the whole text, so ranges always match
            // the current text.
            ColorRegions = new System.Collections.Generic.List<RegionColor_def>(0);
            if (ERT != null)
            {
                int RegionPosition;
                int StartIndex = 0;
                do // Barva pozadí regionu pole:  ;#region #BBB  ... ;#endregion
                {
                    RegionPosition = ERT.Text.IndexOf("#region", StartIndex);
                    if (RegionPosition != -1)
                    {
                        // The line starts after its '\n', or at 0 on the first line.
                        int RadekZacatek = ERT.Text.LastIndexOf("\n", RegionPosition) + 1;
                        // Looks for ';' between the start of the line and the tag; if one is
                        // found, this occurrence is skipped and the scan goes on one character
                        // later.
                        int IsComent = ERT.Text.IndexOf(";", RadekZacatek, RegionPosition - RadekZacatek);
                        if (IsComent != -1) // je tam comentář ;
                        {
                            StartIndex = RegionPosition + 1;
                            continue;
                        }
                        int RadekKonec = ERT.Text.IndexOf("\n", RegionPosition + 1);
                        // The text between the end of the 7-character "#region" tag and the line
                        // end; when no newline follows, the negative length becomes 0 and no
                        // colour is read.
                        int Delka = RadekKonec - RegionPosition - 7;
                        if (Delka < 0) Delka = 0;
                        string Radek = ERT.Text.Substring(RegionPosition + 7, Delka);
                        RadekKonec = Radek.IndexOf("#");
                        // The first "#endregion" after the start closes the range; without one the
                        // range runs to the end of the text.
                        int EndRegionPosition = ERT.Text.IndexOf("#endregion", RegionPosition);
                        if (EndRegionPosition == -1)
                        {
                            EndRegionPosition = ERT.Text.Length;
                        }
                        // Needs '#' followed by at least three characters; for "#region #F80" the
                        // colour text is "F80".
                        if (RadekKonec != -1 && Radek.Length > (RadekKonec + 3)) // je nalezena barva
                        {
                            bool OK;
                            Color color = Hex3toColor(Radek.Substring(RadekKonec + 1, 3), out OK);
                            if (OK)
                            {
                                // Region ranges are stored with kind 0 and #color ranges with kind
                                // 1.
                                ColorRegions.Add(new RegionColor_def(color, RegionPosition, EndRegionPosition, 0));
                            }
                        }
                        StartIndex = RegionPosition + 1;
                    }
                } while (RegionPosition != -1);

                StartIndex = 0;
                do // Barva pozadí regionu pole:  ;#color #BBB   ... ;#endcolor
                {
                    RegionPosition = ERT.Text.IndexOf("#color", StartIndex);
                    if (RegionPosition != -1)
                    {
                        int RadekZacatek = ERT.Text.LastIndexOf("\n", RegionPosition) + 1;
                        int IsComent = ERT.Text.IndexOf(";", RadekZacatek, RegionPosition - RadekZacatek);
                        if (IsComent != -1) // je tam comentář ;
                        {
                            StartIndex = RegionPosition + 1;
                            continue;
                        }
                        int RadekKonec = ERT.Text.IndexOf("\n", RegionPosition + 1);
                        int Delka = RadekKonec - RegionPosition - 7;
                        if (Delka < 0) Delka = 0;
                        // The same 7-character offset is used after the 6-character "#color" tag,
                        // so the character right after the tag is never read.
                        string Radek = ERT.Text.Substring(RegionPosition + 7, Delka);
                        RadekKonec = Radek.IndexOf("#");

                        Color color = Color.LightGreen;
                        bool OK = false;
                        if (RadekKonec != -1) // je nalezena barva
                        {
                            // The three characters after the '#' are the colour; a '\r' or text
                            // after them is left out.
                            color = Hex3toColor(Radek.Substring(RadekKonec + 1).Left(3), out OK);
                        }
                        int EndRegionPosition = ERT.Text.IndexOf("#endcolor", RegionPosition);
                        if (EndRegionPosition == -1)
                        {
                            EndRegionPosition = ERT.Text.Length;
                        }
                        // A range is added only when the colour parsed; a missing or bad colour
                        // adds nothing.
                        if (OK)
                        {
                            ColorRegions.Add(new RegionColor_def(color, RegionPosition, EndRegionPosition, 1));
                        }
                        StartIndex = RegionPosition + 1;
                    }
                } while (RegionPosition != -1);
            }
        }

        /// <summary>
        /// Edit Genericke asm a txt soubory
        /// </summary>
        private bool EditModule(string Name)
        {
            // The open module is closed (checked for outside changes and saved) before anything is
            // loaded; if that fails, the current module stays open and false is returned.
            if (LnxCompiler.EditedModule != "") // pokud není první spuštìní asembleru a 
                if (!CloseEditedModule()) // pokud je náhodou chyba 
                    return false;

            ERT.LineHighlight = -1;
            ERT.SelectionStart = 0;
            ERT.SelectionEnd = 0;
            ERT.CursorPosition = 0;

            string FilePath = ResolveFilePath(Name);
            // When the file is missing, the previous module has already been closed, so the editor
            // is left empty and EditedModule is "".
            if (!System.IO.File.Exists(FilePath))
            {
                return false;
            }
            string TypeCoded = Name.Substring(0, Name.Length - 4);
            System.IO.StreamReader SR = new System.IO.StreamReader(FilePath);
            ERT.Text = SR.ReadToEnd();
            SR.Close();

            // remember the file's last-write time so we can detect external edits while it's open
            try { EditedModuleDiskTime = System.IO.File.GetLastWriteTime(FilePath); } catch { EditedModuleDiskTime = DateTime.MinValue; }
            // The loaded text is the baseline for spotting unsaved edits in
            // CheckExternalFileChange.
            EditedModuleDiskTextAtSync = ERT.Text;

            // Stored in lower case, while the title box shows the name as passed in.
            LnxCompiler.EditedModule = Name.ToLower();
            toolStripTextBox_openedfile.Text = Name;

            RedZvyrazneniA = 255; // pokud naètení bez chyby tak vyvolat èervené podsvícení programu

            LnxCompiler.EditedCode = ERT.Text;
            ERT.SelectionStart = 0;
            ERT.SelectionLength = 0;
            LnxCompiler.ProgressBar = 0;

            ModuleSelectByName(Name);

            // The stored caret position is applied after the new text is loaded, and the undo
            // history is cleared last so the load itself cannot be undone.
            ERT.CursorPosition = GetCursorPositionInArchive(Name);
            ERT.ClearSelection();
            ERT.UndoReset();
            return true;
        }

        private bool CreateAndEditNewModule(string Name)
        {
            if (LnxCompiler.EditedModule != "") // pokud není first run editoru asembleru
                if (!CloseEditedModule()) // pokud se nepovede uzavøit souèasný soubor
                    return false;

            string Title = "; LordeNo ASM editor (www.asmeditor.example) " + System.DateTime.Now.ToShortDateString() + "\n";

            ERT.UndoReset(); // clear the undo/redo stacks — ERT.Text is about to be replaced
            ERT.Text = Title;
            ERT.Refresh();

            // The name is stored as given, not lowered as in EditModule; the new text is not
            // written to disk here.
            LnxCompiler.EditedModule = Name;
            EditedModuleDiskTime = DateTime.MinValue; // nothing on disk yet
            // With no disk baseline, any later comparison against a file on disk counts the editor
            // text as unsaved.
            EditedModuleDiskTextAtSync = null;
            return true;
        }

        private bool CloseEditedModule()
        {
            LnxCompiler.CompilerStop(); // pokud by byl zastaven a nespustil se

            if (LnxCompiler.EditedModule != "") //pokud se editoval genericky asm/bin/txt db
            {
                // if someone edited the file outside this editor while it was open here, notice it now
                // (and let the user choose which version to keep, if they also have unsaved edits of their own)
                CheckExternalFileChange();
                SaveCursorPositionInArchive(LnxCompiler.EditedModule, ERT.CursorPosition);
                // On a failed save the module stays open with its text, and the caller sees false.
                if (!SaveEditedModule())
                    return false;
            }
            toolStripTextBox_openedfile.Text = "";
            if (ERT != null)
            {
                ERT.Text = "";
            }

            // Clearing these marks that no module is open, which EditModule and
            // CreateAndEditNewModule check before closing again.
            LnxCompiler.EditedModule = "";
            LnxCompiler.EditedCode = "";
            EditedModuleDiskTime = DateTime.MinValue;
            EditedModuleDiskTextAtSync = null;

            return true;
        }

        // Writes the in-editor text to disk. Returns false
        // if the save I/O itself fails (file locked/read-only), so the caller can cancel.
        private bool SaveEditedModule()
        {
            // With no module open there is nothing to write, which counts as success.
            if (LnxCompiler.EditedModule == "") return true;
            try
            {
                string FilePath = ResolveFilePath(LnxCompiler.EditedModule);
                System.IO.File.WriteAllText(FilePath, ERT.Text);
                // The new write time is recorded so that this editor's own save is not later taken
                // for an outside change; if reading it fails, the old time stays.
                try { EditedModuleDiskTime = System.IO.File.GetLastWriteTime(FilePath); } catch { }
                EditedModuleDiskTextAtSync = ERT.Text;
                InfoStatus.Text = LnxCompiler.EditedModule + " saved";
                RedZvyrazneniB = 255; // red flash
                return true;
            }
            catch
            {
                // Any failure in resolving or writing the path returns false and leaves the status
                // text and baselines unchanged.
                return false;
            }
        }

        // has the file changed behind this editor's back (e.g. the user edited it
        // in another program and saved it)?
        private void CheckExternalFileChange()
        {
            // Guards against re-entry, since the message box below keeps handling window messages
            // while it waits; the finally block always clears the flag.
            if (IsChangedDuplicityDisable) return;
            IsChangedDuplicityDisable = true;
            try
            {
                if (LnxCompiler.EditedModule == null || LnxCompiler.EditedModule == "") return;

                string LowerName = LnxCompiler.EditedModule.ToLower();
                if (!LowerName.EndsWith(".asm")) return;  // only the asm source files are edited in-place like this

                string FilePath = ResolveFilePath(LnxCompiler.EditedModule);
                if (!System.IO.File.Exists(FilePath)) return;

                DateTime DiskWriteTime;
                try { DiskWriteTime = System.IO.File.GetLastWriteTime(FilePath); }
                catch { return; }

                // An unchanged write time means the file is not read at all.
                if (DiskWriteTime == EditedModuleDiskTime) return; // unchanged as far as we know

                string DiskText;
                try { DiskText = System.IO.File.ReadAllText(FilePath); }
                catch { return; }

                // The new time is stored before the user is asked, so the same outside change is
                // handled only once whatever the answer.
                EditedModuleDiskTime = DiskWriteTime;

                // Identical content needs no action beyond moving the baseline.
                if (DiskText == ERT.Text)  // disk content is identical to the editor content
                {
                    EditedModuleDiskTextAtSync = DiskText;
                    return;
                }

                // Unsaved edits means the editor text differs from the text last synced with disk;
                // a null baseline always counts as unsaved.
                bool HaveUnsavedEdits = (ERT.Text != EditedModuleDiskTextAtSync);

                if (HaveUnsavedEdits)
                {
                    DialogResult Answer = MessageBox.Show(
                      "File \"" + LnxCompiler.EditedModule + "\" has been changed outside this editor (by another program),\n" +
                      "but you also have unsaved changes of your own.\n\n" +
                      "Load the version from disk? (your unsaved changes will be lost)",
                        "File changed externally", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                    if (Answer != DialogResult.Yes)
                    {
                        // user keeps their own version -- just stop nagging about this particular external change
                        EditedModuleDiskTextAtSync = DiskText;
                        return;
                    }
                }

                // reload from disk (also reached when there are no unsaved edits: nothing to lose anyway)
                int SavedCursor = ERT.CursorPosition;
                ERT.Text = DiskText;
                ERT.UndoReset();
                if (SavedCursor > ERT.Text.Length) SavedCursor = ERT.Text.Length;
                ERT.CursorPosition = SavedCursor;
                ERT.ClearSelection();

                LnxCompiler.EditedCode = DiskText;
                EditedModuleDiskTextAtSync = DiskText;

                InfoStatus.Text = LnxCompiler.EditedModule + " - reloaded from disk (changed externally)";
                RedZvyrazneniB = 255;
            }
            finally
            {
                IsChangedDuplicityDisable = false;
            }
        }

        private void AssemblerEditor_Closing(Object sender, FormClosingEventArgs e)
        {
            LnxCompiler.StopCompiler = true; // forced compiler stop
            // If the close fails (for example, the save fails), the window stays open with its
            // breakpoints.
            if (this.CloseEditedModule() == false)
            {
                e.Cancel = true;
                return;
            }
            else
            {
                LnxCompiler.RamInfo_Disable();
                if (ERT != null)
                {
                    ERT.Editor_Exit();
                }
                Z80.CPU_pause = false;
                // ERT is set to null after Editor_Exit, and ZXspectrumForm is flagged to dispose
                // of this window.
                ERT = null;
                ZXspectrumForm.KillAssemblerEditor = true;
            }

            // Breakpoints are cleared only when no debug window is open; the lock keeps other
            // threads from reading a half-replaced array.
            if (ZXspectrumForm.Debug_Window == null)
            {
                lock (Z80.BreakPointsLock)
                {
                    Z80.BreakPoints = new BreakPointDef[0];
                }
            }
        }

        // Převod 3 hex znaků na barvu
        private Color Hex3toColor(string HexColor, out bool OK)
        {
            OK = false;
            try
            {
                // Anything but exactly three characters gives LightGray with OK false.
                if (HexColor.Length != 3) return Color.LightGray;
                // Each hex digit is scaled by 17 so that 0 to F spans 0 to 255: "F80" gives R=255,
                // G=136, B=0.
                int R = int.Parse(HexColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber) * 17;
                int G = int.Parse(HexColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber) * 17;
                int B = int.Parse(HexColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber) * 17;
                OK = true;
                return Color.FromArgb(255, R, G, B);
            }
            catch
            {
                // A character that is not a hex digit makes the parse throw, which gives LightGray
                // with OK still false.
                return Color.LightGray;
            }
        }

        public void AddError(string text, int Priority)
        {
            RamInfoDef Info;
            // The message is tied to the source line that produced the code at the current Z80 PC.
            Info = GetRamInfo(Z80.PC);
            if (Info.Module != "")
            {
                LnxCompiler.AddWarning(Info.LineInAsm, Info.Module, text, Priority);
            }
            else
            {
                // Line -1 and an empty module name are used when PC maps to no module.
                LnxCompiler.AddWarning(-1, "", text, Priority);
            }
            // Signals that the error list has new entries to show.
            LnxCompiler.ErrorsListReady = true;
        }

    }
}
