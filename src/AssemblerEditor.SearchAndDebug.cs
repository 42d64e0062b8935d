/*
 * Finds text in assembler modules, manages project files from the File menu, starts builds and
 * runs of the emulated machine, and links source lines to emulated memory for the debugger.
 * Searching goes through Search, which may walk every project ASM file, and SearchT, which matches
 * inside one text and skips hits that follow a ';' on the same line. Build, Run and BASIC run do
 * not compile here: they copy the editor text into LnxCompiler.EditedCode and set
 * LnxCompiler.Build together with RefreshCompiler and RefreshTimeZa. The compiler's address tables
 * (RAMinfo, MB03_RAMinfo, ELEM_RAMinfo, ELEM_ROMinfo) are read in both directions: CursorNaAdresu
 * and GetRamInfo go from an address to a module line, and AdresaCursoru goes from a module line to
 * an address for breakpoints. UpdateAsmHelper fills the autocomplete panel from the line being
 * typed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Microsoft.Win32;
using LordeNo.LnxDialogs;
using LordeNo.SaveDialogs;

namespace LordeNo
{
    public partial class AssemblerEditor : Form
    {
        /// <summary>
        /// Finds the next hit of textBox_Search.Text and returns true when one was selected in the
        /// editor. With the all-ASM box unchecked, only the open text is searched from the caret.
        /// Otherwise the open module is searched first. Then each other entry of ASMfiles is read
        /// from disk in order, wrapping to index 0, without opening it. Only a file that contains
        /// the text is opened with EditModule and searched again with ShowIt set, so the hit gets
        /// selected. The loop ends after the starting file has been read again from disk, which
        /// also reaches hits before the caret in it.
        /// </summary>
        private bool Search() 
        {
            int a = 0;
            if (checkBox_AllASM.Checked)
            {
                // Locates the open module in ASMfiles so the walk starts after it; if it is not
                // listed, FileIndexSearch keeps whatever value it already had.
                for (a = 0; a < ASMfiles.Count(); a++)
                {
                    if(ASMfiles[a] == LnxCompiler.EditedModule ) 
                    {
                        FileIndexSearch = a;
                        break;
                    }
                }
                bool Hotovo2 = SearchT(ERT.Text, textBox_Search.Text, ERT.SelectionStart, true);
                if (Hotovo2) { return true; }
                int FileIndexSearch2 = FileIndexSearch;
                // projito vsechny soubory
                do
                {
                    FileIndexSearch++;
                    if (FileIndexSearch >= ASMfiles.Count()) { FileIndexSearch = 0; }
                    // A missing file ends the whole search with false instead of being skipped.
                    if (!File.Exists(ResolveFilePath(ASMfiles[FileIndexSearch]))) { return false; }
                    StreamReader reader = new StreamReader(ResolveFilePath(ASMfiles[FileIndexSearch]));
                    string Hledany3 = reader.ReadToEnd();
                    reader.Close();
                    Hotovo2 = SearchT(Hledany3, textBox_Search.Text, 0, false);
                    if (Hotovo2)
                    {
                        // A hit in LastFileToSearch is not opened; the search stops and reports
                        // not found.
                        if (LastFileToSearch == ASMfiles[FileIndexSearch]) 
                        {
                           return false;
                        }
                        EditModule(ASMfiles[FileIndexSearch]);
                        ERT.StoreNewUndo();
                        Hotovo2 = SearchT(ERT.Text, textBox_Search.Text, 0, true);
                        if (Hotovo2) { return true; }
                    }
                } while (FileIndexSearch2 != FileIndexSearch);
                return false;
            }
            else
            {
                return SearchT(ERT.Text, textBox_Search.Text, ERT.SelectionStart, true);
            }
        }

        // vyhleda text v metode Search. pokud najede na komentar hleda dal
        // SearchIn - hledany text
        // SearchThis - co chceme
        // StarPos - odkial sa ma hladat (pridany SelectionStart je pozicia kurzora)
        // ShowIt - style
        private bool SearchT(string SearchIn, string SearchThis, int StartPos, bool ShowIt)
        {
            // hladat prve v casti za kurzorom (nebo pokud nenajde tak od zacatku)
            int PP = 0;

            // A start of 0 also moves the editor caret to 0, because the first search position
            // below is taken from ERT.SelectionStart, not from StartPos.
            if (StartPos == 0) { ERT.SelectionStart = 0; }
            // The search box is tested here, not SearchThis; an empty box disables both replace
            // buttons and clears SelectionFirst to -1.
            if (textBox_Search.Text == "") 
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
                ERT.SelectionFirst = -1;
                return false; 
            }
            // Without Match case, both strings are lowered before matching, and the index found is
            // later used on the unlowered editor text.
            if (!checkBox_MatchCase.Checked) { SearchThis = SearchThis.ToLower(); SearchIn = SearchIn.ToLower(); }
            // hledej controls the loop below: with comments included it starts false, so the first
            // hit is accepted even if it lies after a ';'.
            bool hledej = !checkBox_InclComments.Checked;
            
            int zacatek = ERT.SelectionStart;
            // A caret position past the end of this text restarts the search at 0; this can happen
            // when SearchIn is another file read from disk.
            if (zacatek >= SearchIn.Length) { zacatek = 0; }
            do
            {
                if (ERT.SelectionStart >= SearchIn.Length) { ERT.SelectionStart = 0; }
                // IndexOf starts one character after zacatek, so the hit already selected at
                // zacatek is not found again and each pass moves forward. A text of one character
                // or less gives no hit.
                if (SearchIn.Length > 1) { SearchIndex = SearchIn.IndexOf(SearchThis, zacatek + 1); } else { SearchIndex = -1; }
                // PP records whether the first hit lay before StartPos. Once that has happened, a
                // later hit past StartPos counts as having gone round past the start, and the
                // search ends as not found.
                if (PP == 1 && SearchIndex > StartPos)
                {
                    Replacebutton2.Enabled = false;
                    Replacebutton1.Enabled = false;
                    ERT.SelectionFirst = -1;
                    return false;
                }
                if (PP == 0)
                {
                    if (SearchIndex < StartPos)
                    {
                        PP = 1;
                    }
                }
                // No further hit means not found: SelectionFirst is cleared and false is returned.
                if (SearchIndex == -1)
                {
                    hledej = false;
                    ERT.SelectionFirst = -1;
                    return false;
                }
                // Comment test: the last ';' at or before the hit must not come after the last
                // newline before it. For "ld a,1 ;loop" searching "loop", the ';' sits after the
                // line's newline, so this hit is skipped and the search continues from it.
                int indexOfradku = SearchIn.LastIndexOf("\n", SearchIndex);
                int indexOfComment = SearchIn.LastIndexOf(";", SearchIndex);
                // jediny pripad kdy se naslo spravne navesti
                zacatek = SearchIndex;
                // With no ';' anywhere before the hit, the hit cannot be inside a comment, so the
                // loop ends.
                if (indexOfComment == -1)
                {
                    hledej = false;
                }
                else
                {
                    if (indexOfradku > indexOfComment)
                    {
                        hledej = false;
                    }
                }
            } while (hledej);
            // ShowIt selects the hit, centres its line, moves focus to PicBox and enables the
            // replace buttons. A search of a disk text only reports whether it matches and leaves
            // the buttons disabled.
            if (ShowIt)
            {
                ERT.SelectionStart = SearchIndex;
                ERT.SelectionLength = SearchThis.Length;
                ERT.CursorPosition = SearchIndex;
                ERT.LineFocusMiddle(ERT.GetLineFromCharIndex(ERT.CursorPosition));
                PicBox.Focus();
                Replacebutton2.Enabled = true;
                Replacebutton1.Enabled = true;
            }
            else
            {
                Replacebutton2.Enabled = false;
                Replacebutton1.Enabled = false;
            }
            // SelectionFirst takes the selection start; after a ShowIt search this is the hit,
            // otherwise it is wherever the caret already was.
            ERT.SelectionFirst = ERT.SelectionStart;
            return true;
        }
        
        #region FILE menu
        private void saveBinaryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveData.SaveBinary();
        }

        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.Copy();
        }

        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // An undo snapshot is taken before pasting, and TextChangeCallEnable is off only for
            // the duration of the paste.
            ERT.StoreNewUndo();
            TextChangeCallEnable = false;
            ERT.PasteFromClipboard();
            TextChangeCallEnable = true;
        }

        private void cutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.Cut();
        }

        private void aSMFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The dialog's Name is read before OK is checked, and nothing is created on cancel. A
            // new file always gets the .asm extension and a first comment line with the current
            // short date. It is then opened, the project tree is rebuilt and its node is selected.
            NewASMform f = new NewASMform("Create new ASM file", "");
            f.ShowDialog();
            string NewName = f.Name;
            if (!f.OK) { return; }

            // The duplicate check uses the project path plus the name plus ".asm", so the same
            // name with another extension does not clash.
            if (File.Exists(LnxCompiler.ProjectPath + NewName + ".asm"))
            {
                MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            File.WriteAllText(LnxCompiler.ProjectPath + NewName + ".asm", "; LordeNo ASM editor (www.zxasm.example) " + DateTime.Now.ToShortDateString() + "\n");
            EditModule(NewName + ".asm");
            ProjectFilesRefresh();
            ModuleSelectByName(NewName + ".asm");
        }

        /// <summary>
        /// Copies the chosen files byte for byte into the project folder; several files can be
        /// picked at once.
        /// </summary>
        private void importModulebinScrToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            OpenFileDialog f = new OpenFileDialog();
            f.InitialDirectory = LnxCompiler.ProjectPath;
            f.Title = "Import";
            f.FileName = "";
            f.Multiselect = true;
            f.Filter = "All files|*.*|Assembler file|*.asm|Binary file|*.bin;*.binc;*.raw|Picture file|*.scr;*.scrc;*.jpg;*.png;*.gif";

            if (f.ShowDialog() == DialogResult.OK)
            {
                FileInfo fl;
                DialogResult Answer;
                foreach (string fname in f.FileNames)
                {
                    fl = new FileInfo(fname);
                    // Files already in the project folder are left alone.
                    if (LnxCompiler.ProjectPath + fl.Name != fname)
                    {
                        if (File.Exists(LnxCompiler.ProjectPath + fl.Name))
                        {
                            // Cancel stops at this file but still refreshes the tree so that files
                            // copied earlier appear. No skips only this file. Yes deletes the
                            // existing file before the copy.
                            Answer = MessageBox.Show("File \"" + fl.Name + "\" exists. Replace?", "File exists", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                            if (Answer == DialogResult.Cancel) { ProjectFilesRefresh(); return; }
                            else if (Answer == DialogResult.No) { continue; }// chceme pokracovat
                            else if (Answer == DialogResult.Yes) { File.Delete(LnxCompiler.ProjectPath + fl.Name); }  // soucasny soubor vymaze
                        }
                        File.WriteAllBytes(LnxCompiler.ProjectPath + fl.Name, File.ReadAllBytes(fl.FullName));
                    }
                }
                ProjectFilesRefresh();
            }
        }
        
        /// <summary>
        /// Deletes the selected project file after confirmation. Nodes with a non-empty Name are
        /// ignored, and main.asm and linked files are refused.
        /// </summary>
        private void deleteFileToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            if (treeView1.SelectedNode == null) { return; }
            if (treeView1.SelectedNode.Name != "") { return; }
                string fname = treeView1.SelectedNode.Text;
                // This main.asm test is case-sensitive, unlike the lowercased test in rename.
                if (fname == "main.asm") { MessageBox.Show("File \"main.asm\" can not be removed", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                if (LinkedFiles.ContainsKey(fname)) { MessageBox.Show("\"" + fname + "\" is a link to a file in another project.\nOnly the .lnk file itself can be deleted, in File Explorer.", "", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (MessageBox.Show("Delete " + fname + " file?", "Confirm delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // When the file is the open module, it is closed before File.Delete runs.
                    if (fname == LnxCompiler.EditedModule) { CloseEditedModule(); }
                    if (File.Exists(LnxCompiler.ProjectPath + fname))
                    {
                    File.Delete(LnxCompiler.ProjectPath + fname);
                    }
                    ProjectFilesRefresh();
                }
        }

        /// <summary>
        /// Renames a project file with File.Move, after the same node and link checks as delete.
        /// main.asm is excluded here without any message.
        /// </summary>
        private void renameFileToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            if (treeView1.SelectedNode == null) { return; }
            if (treeView1.SelectedNode.Name != "") { return; }
            string fname = treeView1.SelectedNode.Text; if (fname.ToLower() == "main.asm") { return; }
                
            if (LinkedFiles.ContainsKey(fname)){ MessageBox.Show("\"" + fname + "\" is a link to a file in another project.\nOnly the .lnk file itself can be renamed, in File Explorer.", "", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            NewASMform f = new NewASMform("Rename file", fname);
            f.ShowDialog();
            string NewName = f.Name;
            if (!f.OK) { return; }
            // Choosing the same name does nothing.
            if (fname == NewName) { return; }

            // main.asm may be neither the old nor the new name, compared ignoring case.
            if (fname.ToLower() == "main.asm" || NewName.ToLower() == "main.asm")
            {
                MessageBox.Show("File \"main.asm\" can not be renamed", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
            // An existing target name aborts. The new name is used exactly as typed, with no
            // extension added.
            if (File.Exists(LnxCompiler.ProjectPath + NewName))
            {
                MessageBox.Show("Duplicate name", "", MessageBoxButtons.OK, MessageBoxIcon.Error); return;
            }
                
            // An open module is closed before it is moved.
            if (fname == LnxCompiler.EditedModule) { CloseEditedModule(); }
                if (File.Exists(LnxCompiler.ProjectPath + fname))
                {
                    File.Move(LnxCompiler.ProjectPath + fname, LnxCompiler.ProjectPath + NewName);
                }
                ProjectFilesRefresh();
        }
        #endregion

        #region RUN & COMPILE
        /// <summary>
        /// Button RUN
        /// </summary>
        private void button_Run_Click(object sender, EventArgs e)
        {
            // Clears the error list and hides the helper panel before starting.
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            panel_AsmHelper.Visible = false;
            SW_Start();
        }

        /// <summary>
        /// Requests a build followed by a normal run (RunInBasic 2). With Z80.StartWithReset, the
        /// edited module is saved and the machine is reset; otherwise the CPU is paused. The flags
        /// set at the end only request the build; no compiling happens in this method.
        /// </summary>
        private void SW_Start()
        {
            LnxCompiler.StopCompiler = true;
            ULA.HGFX_Reset();
            ERT.HighLight_reset();
            ERT.Refresh();
            LnxCompiler.ProgramCompiledOK = false;
            LnxCompiler.RunInBasic = 2; // normal
            if (Z80.StartWithReset)
            {
                SaveEditedModule();
                ULA.Reset();
            }
            else
            {
                Z80.CPU_pause = true;
            }
            // The compiler works on EditedCode, so EditedCode is refreshed from the editor before
            // Build is raised.
            LnxCompiler.EditedCode = ERT.Text;
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }
        
        /// <summary>
        /// Button BUILD
        /// </summary>
        private void button_ReCompile_Click(object sender, EventArgs e)
        {
            Error_listView.Items.Clear();
            Error_listView.Refresh();
            panel_AsmHelper.Visible = false;
            SW_Build();
        }

        /// <summary>
        /// Metoda pro pouziti v RefreshTimeZa = 2;
        /// </summary>
        public void ERT_Refresh()
        {
            ERT.Refresh();
        }

        /// <summary>
        /// kompiluje
        /// </summary>
        private void SW_Build()
        {
            // Same request as SW_Start but with RunInBasic 0: there is no graphics reset, no
            // machine reset, no save and no pause, so only the build is requested.
            LnxCompiler.StopCompiler = true;
            ERT.HighLight_reset();
            ERT.Refresh();
            LnxCompiler.RunInBasic = 0; // nikdo nespoustel
            LnxCompiler.EditedCode = ERT.Text;
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }

        /// <summary>
        /// Requests a run in BASIC mode (RunInBasic 1). The CPU is unpaused, the compiler is
        /// stopped with CompilerStop rather than the StopCompiler flag, and the machine is reset
        /// before Build is raised.
        /// </summary>
        private void SW_StartBas()
        {
            ERT.HighLight_reset();
            ERT.Refresh();
            Z80.CPU_pause = false;
            LnxCompiler.CompilerStop();
            LnxCompiler.EditedCode = ERT.Text;
            ULA.Reset();
            LnxCompiler.RunInBasic = 1;
            RefreshCompiler = true;
            RefreshTimeZa = 2;
            LnxCompiler.Build = true;
        }
        #endregion

        #region labels
        /// <summary>
        /// The label name is the item text after its first tab. A label from another module opens
        /// that module first, and nothing happens if it cannot be opened. The definition line is
        /// highlighted light blue.
        /// </summary>
        private void LabelListBox_DoubleClick(object sender, EventArgs e)
        {
            if (LabelListBox.SelectedItem == null) { return; }
            string N = LabelListBox.SelectedItem.ToString();
            N = N.Substring(N.IndexOf("\t") + 1);
            int P = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(N);
            if (P == -1) { return; }
            if (LnxCompiler.Labels[P].DefinedInModule != LnxCompiler.EditedModule)
            {
                if (!EditModule(LnxCompiler.Labels[P].DefinedInModule)) { return; }
            }
            SelectLine(LnxCompiler.Labels[P].Line, LnxCompiler.Labels[P].DefinedInModule, System.Drawing.Color.LightSkyBlue);
        }
        #endregion

        /// <summary>
        /// Moves the editor to the source line of the current program counter.
        /// </summary>
        private void button_ShowPC_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            CursorNaAdresu(Z80.PC);
        }

        /// <summary>
        /// Returns the first address whose compiled byte came from line Line of Module, and sets
        /// Device to 0 for RAMinfo, 1 for MB03_RAMinfo or 2 for the Element tables, plus Ram_Page.
        /// The tables are tried in that fixed order and the first match wins. All three values are
        /// -1 when nothing matches.
        /// </summary>
        private int AdresaCursoru(out int Ram_Page, out int Device, string Module, int Line)
        {
            Device = -1;
            Ram_Page = -1;
            if (LnxCompiler.RAMinfo == null) { return -1; }
            Module = Module.ToLower();
            Line = Line + 1;
            // RAMinfo is indexed [offset, page] with 16384 offsets per page. An exception on a
            // single entry is swallowed and the scan goes on.
            for (int P = 0; P < LnxCompiler.RAMinfo.GetLength(1); P++)
            {
                for (int B = 0; B < 16384; B++)
                {
                    try
                    {
                        // Only entries with a non-zero type and a module name are compared, and
                        // the module name is compared ignoring case.
                        if (LnxCompiler.RAMinfo[B, P].type != 0 && LnxCompiler.RAMinfo[B, P].Module != null && LnxCompiler.RAMinfo[B, P].Module.ToLower() == Module && LnxCompiler.RAMinfo[B, P].LineInAsm == Line)
                        {
                            Device = 0; Ram_Page = P;
                            return LnxCompiler.RAMinfo[B, P].RealAdress;
                        }
                    }
                    catch { }
                }
            }
            if (LnxCompiler.MB03_RAMinfo != null)
            {
                for (int B = 0; B < LnxCompiler.MB03_RAMinfo.Length; B++)
                {
                    if (LnxCompiler.MB03_RAMinfo[B].type != 0 && LnxCompiler.MB03_RAMinfo[B].Module != null && LnxCompiler.MB03_RAMinfo[B].Module.ToLower() == Module && LnxCompiler.MB03_RAMinfo[B].LineInAsm == Line)
                    {
                        // The MB03 table is flat, so the page is the byte index divided by 8192:
                        // index 20000 gives page 2.
                        Device = 1; Ram_Page = B / 8192;
                        return LnxCompiler.MB03_RAMinfo[B].RealAdress;
                    }
                }
            }
            if (LnxCompiler.ELEM_RAMinfo != null)
            {
                for (int B = 0; B < LnxCompiler.ELEM_RAMinfo.Length; B++)
                {
                    if (LnxCompiler.ELEM_RAMinfo[B].type != 0 && LnxCompiler.ELEM_RAMinfo[B].Module != null && LnxCompiler.ELEM_RAMinfo[B].Module.ToLower() == Module && LnxCompiler.ELEM_RAMinfo[B].LineInAsm == Line)
                    {
                        Device = 2; Ram_Page = B / 8192;
                        return LnxCompiler.ELEM_RAMinfo[B].RealAdress;
                    }
                }
            }
            if (LnxCompiler.ELEM_ROMinfo != null)
            {
                for (int B = 0; B < LnxCompiler.ELEM_ROMinfo.Length; B++)
                {
                    if (LnxCompiler.ELEM_ROMinfo[B].type != 0  && LnxCompiler.ELEM_ROMinfo[B].Module != null && LnxCompiler.ELEM_ROMinfo[B].Module.ToLower() == Module && LnxCompiler.ELEM_ROMinfo[B].LineInAsm == Line)
                    {
                        // ROM pages are 16384 bytes, so ROM index 20000 gives page 1, whereas the
                        // Element RAM table above divides by 8192.
                        Device = 2; Ram_Page = B / 16384;
                        return LnxCompiler.ELEM_ROMinfo[B].RealAdress;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Highlights a line in the given module, opening the module if needed. A null module, or
        /// one ending in .slb, shows nothing.
        /// </summary>
        private void SelectLine(int SelLine, string Module, System.Drawing.Color Barva)
        {
            if (Module == null || Module.Right(4) == ".slb") { return; }
            // The module name is lowercased before comparing with EditedModule, so a case
            // difference alone does not reopen the module.
            if (Module.ToLower() != LnxCompiler.EditedModule)
            {
                EditModule(Module);
            }
            ERT.LineHighlight = SelLine;
            ERT.LineFocusMiddle(ERT.LineHighlight);
            ERT.LineHighlightColor = Barva;
            // Focus moves to PicBox only when this form itself has focus, unlike the overload
            // below, which always focuses PicBox.
            if (this.Focused)
            {
                PicBox.Focus();
            }
        }
        /// <summary>
        /// Overload for a line of the module already open.
        /// </summary>
        private void SelectLine(int SelLine, Color Barva)
        {
            ERT.LineHighlight = SelLine;
            ERT.LineHighlightColor = Barva;
            ERT.LineFocusMiddle(ERT.LineHighlight);
            PicBox.Focus();
        }
        #region Search
        /// <summary>
        /// A selection of 1 to 49 characters fills the search box. Otherwise the word at the cursor
        /// is used, with one leading '(' and one trailing ')' removed, so "(table)" becomes
        /// "table". The search tab is then shown with its text selected.
        /// </summary>
        private void findReplaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // v pripade ze je tam neco vybranyho
            // tak to vyplni do Find
            if (ERT.SelectionStart >= 0 && ERT.SelectionLength > 0 && ERT.SelectionLength < 50)
            {
                textBox_Search.Text = ERT.Text.Substring(ERT.SelectionStart, ERT.SelectionLength);
            }
            else if (ERT.CursorPosition >= 0)
            {
                textBox_Search.Text = ERT.GetWordOnCursor();
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Left(1) == "(") { textBox_Search.Text = textBox_Search.Text.Substring(1); }
                if (textBox_Search.Text.Length > 0 && textBox_Search.Text.Right(1) == ")") { textBox_Search.Text = textBox_Search.Text.Substring(0, textBox_Search.Text.Length - 1); }
            }
            tabControl1.SelectedIndex = 1;
            textBox_Search.Focus();
            textBox_Search.SelectAll();
            panel_AsmHelper.Visible = false;
        }

        /// <summary>
        /// A failed search is retried once from position 0. If that fails too, the caret goes back
        /// to where it was, with no selection.
        /// </summary>
        private void findNextToolStripMenuItem_Click(object sender, EventArgs e)
        {
            panel_AsmHelper.Visible = false;
            bool N = Search();
            if (!N)
            {
                int SS = ERT.SelectionStart;
                ERT.SelectionStart = 0;
                N = Search();
                if (!N) { ERT.SelectionStart = SS; ERT.SelectionLength = 0; PicBox.Focus(); }
            }
        }
        #endregion

        // nastavi kurzor v editoru na adresu aktualni instrukce Z80
        // funkce je volana i na tlacitko z debug okna a po runu objektu
        public void CursorNaAdresu(int adr)
        {
            // Nothing is shown before a first build has filled RAMinfo.
            if (LnxCompiler.RAMinfo == null) { return; }
            // Splits the 16-bit address into an offset within its 16K slot and the slot itself,
            // then maps the slot to a RAM page through Z80.RamMap: 0x8123 gives offset 0x0123 and
            // page RamMap[2].
            int adrese = adr & 16383;
            int hornislot = adr & 0xc000;
            switch (hornislot)
            {
                case 0: hornislot = Z80.RamMap[0]; break;
                case 0x4000: hornislot = Z80.RamMap[1]; break;
                case 0x8000: hornislot = Z80.RamMap[2]; break;
                case 0xc000: hornislot = Z80.RamMap[3]; break;
            }
            // RAMinfo supplies the default module and line. The model-128 and MB03 branches below
            // replace them from their own tables when the absolute address is in range.
            string module = LnxCompiler.RAMinfo[adrese, hornislot].Module;
            int asmline = LnxCompiler.RAMinfo[adrese, hornislot].LineInAsm;
            bool element = false;
            // Element.GetAbsAdr converts the address and reports whether it lies in ROM, which
            // chooses between ELEM_ROMinfo and ELEM_RAMinfo.
            if (ULA.SelectedModel == 128)
            {
                element = false;
                adr = Element.GetAbsAdr(adr, out element);
                if (element)
                {
                    if (adr >= 0 && LnxCompiler.ELEM_ROMinfo != null && adr < LnxCompiler.ELEM_ROMinfo.Length)
                    {
                        module = LnxCompiler.ELEM_ROMinfo[adr].Module;
                        asmline = LnxCompiler.ELEM_ROMinfo[adr].LineInAsm;
                    }
                }
                else
                {
                    if (adr >= 0 && LnxCompiler.ELEM_RAMinfo != null && adr < LnxCompiler.ELEM_RAMinfo.Length)
                    {
                        module = LnxCompiler.ELEM_RAMinfo[adr].Module;
                        asmline = LnxCompiler.ELEM_RAMinfo[adr].LineInAsm;
                    }
                }
            }
            else if (MB03.Enable)
            {
                int mb03adr = MB03.GetAbsAdr(adr);
                if (mb03adr >= 0 && LnxCompiler.MB03_RAMinfo != null && mb03adr < LnxCompiler.MB03_RAMinfo.Length)
                {
                    module = LnxCompiler.MB03_RAMinfo[mb03adr].Module;
                    asmline = LnxCompiler.MB03_RAMinfo[mb03adr].LineInAsm;
                }
            }
            else if (ULA.RAMpagesTotal <= hornislot || LnxCompiler.RAMinfo[adrese, hornislot].type == 0)
            {
                // Without Element or MB03, a page beyond ULA.RAMpagesTotal or an entry of type 0
                // turns the highlight gray, and the editor is not moved.
                ERT.LineHighlightColor = System.Drawing.Color.LightGray;
                return;
            }
            // The line is shown green and the caret is put at its start; asmline - 1 turns
            // LineInAsm back into an editor line.
            SelectLine(asmline, module, System.Drawing.Color.LightGreen);
            ERT.CursorPosition = ERT.GetFirstCharIndexFromLine(asmline - 1);
            ERT.ClearSelection();
        }

        // pro jine okno. vraci data ruznych adresi ve virtual ram prostoru z poslednich preklad. zavisla na aktualmnim setu (model, interface 1, Beta 128)
        public RamInfoDef GetRamInfo(int adr)
        {
            // Uses the same address split as CursorNaAdresu. When MB03 is on and the address is in
            // range, the MB03 entry is returned; otherwise the RAMinfo entry is returned. An empty
            // RamInfoDef is returned before a first build.
            if (LnxCompiler.RAMinfo == null) { return new RamInfoDef(); }

            int adrese = adr & 16383;
            int hornislot = adr & 0xc000;
            switch (hornislot)
            {
                case 0: hornislot = Z80.RamMap[0]; break;
                case 0x4000: hornislot = Z80.RamMap[1]; break;
                case 0x8000: hornislot = Z80.RamMap[2]; break;
                case 0xc000: hornislot = Z80.RamMap[3]; break;
            }
            int mb03adr;
            if (MB03.Enable)
            {
                mb03adr = MB03.GetAbsAdr(adr);
                if (mb03adr >= 0 && LnxCompiler.MB03_RAMinfo != null && mb03adr < LnxCompiler.MB03_RAMinfo.Length)
                {
                    return LnxCompiler.MB03_RAMinfo[mb03adr];
                }
            }
            
            return LnxCompiler.RAMinfo[adrese, hornislot];
        }

        /// <summary>
        /// Toggles a breakpoint on the caret line by changing two things together: the "●" marker
        /// as the line's first character in the text, and a PC breakpoint in Z80. Any exception is
        /// swallowed.
        /// </summary>
        private void addRemoveBreakpointToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ERT.StoreNewUndo();
            try
            {
                int line = ERT.GetLineFromCharIndex(ERT.CursorPosition);
                if (line == -1) { return; }
                int page = -1; int device = 0;
                // The address is looked up with the line number before line is reused as the
                // character index of the line start.
                int preklad = AdresaCursoru(out page, out device, LnxCompiler.EditedModule, line);
                line = ERT.GetFirstCharIndexFromLine(line);
                // A leading marker means a breakpoint is set. The marker is removed, EditedCode is
                // updated, and every breakpoint at that address for that device is removed by
                // calling DeleteBreakpointByAdress until it returns false.
                if (ERT.Text.Substring(line, 1) == "●")
                {
                    ERT.Text = ERT.Text.Remove(line, 1);
                    LnxCompiler.EditedCode = ERT.Text;
                    if (ERT.CursorPosition >= line)
                    {
                        ERT.ClearSelection();
                        if (preklad != -1)
                        {
                            bool A = true;
                            while (A) { A = Z80.DeleteBreakpointByAdress(preklad, device); }
                        }
                    }
                }
                else
                {
                    // Otherwise, a breakpoint for PC equal to the compiled address is added when
                    // the line produced code. The marker is inserted either way, and the caret
                    // moves one to the right so it stays on the same character.
                    if (preklad != -1)
                    {
                        BreakPointDef P = new BreakPointDef();
                        P.ByCompiler = true;
                        P.RegisterId = Z80.RegisterType.PC;
                        P.ValueRangeFrom = preklad;
                        P.ValueRangeTo = preklad;
                        P.BreakPointType = 1; // Equals
                        P.RamPage = page;
                        P.Device = device;
                        Z80.AddBreakpoint(P);
                    }
                    ERT.Text = ERT.Text.Insert(line, "●");
                    LnxCompiler.EditedCode = ERT.Text;
                    ERT.CursorPosition++;
                    ERT.ClearSelection();
                }
                // Tells an open debug window to redraw everything.
                if (ZXspectrumForm.Debug_Window != null) { ZXspectrumForm.Debug_Window.AllRefresh = true; }
            }
            catch { }
        }

        /// <summary>
        /// Jumps to the selected region. The list index matches RegionAsm order, and an entry with
        /// an empty module is ignored. Switching to another module stops the compiler before
        /// opening that module.
        /// </summary>
        private void RegionlistBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (LnxCompiler.RegionAsm.Length == 0) { return; }
                if (RegionlistBox.SelectedIndex == -1) { return; }
                string M = LnxCompiler.RegionAsm[RegionlistBox.SelectedIndex].Module;
                if (M == "") { return; }
                if (M != LnxCompiler.EditedModule)
                {
                    LnxCompiler.CompilerStop();
                    if (!EditModule(M)) { return; }
                }
                // Region lines become editor lines by subtracting one, and a result below 0 is
                // ignored. The line is scrolled to the top rather than centred.
                int L = LnxCompiler.RegionAsm[RegionlistBox.SelectedIndex].Line - 1;
                if (L < 0) { return; }
                ERT.SelectionStart = ERT.GetFirstCharIndexFromLine(L);
                ERT.SelectionLength = 0;
                ERT.CursorPosition = ERT.SelectionStart;
                ERT.LineFocusTop(L);
                PicBox.Focus();
            }catch{}
        }

        /// <summary>
        /// Toggles auto build in the settings and builds at once when it is switched on.
        /// </summary>
        private void autoBuildToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoBuildToolStripMenuItem.Checked = !autoBuildToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoBuild = autoBuildToolStripMenuItem.Checked;
            if (LordeNo.Properties.Settings.Default.AutoBuild)
            {
                SW_Build();
            }
        }

        /// <summary>
        /// Only the setting is stored; nothing runs now.
        /// </summary>
        private void autoCheckToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoCheckToolStripMenuItem.Checked = !autoCheckToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoCheck = autoCheckToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Besides the setting, the value is passed to LnxCompiler, and RefreshTimeZa is set to 2.
        /// </summary>
        private void autoReplaceJRJPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            autoReplaceJRJPToolStripMenuItem.Checked = !autoReplaceJRJPToolStripMenuItem.Checked;
            LordeNo.Properties.Settings.Default.AutoJrJp = autoReplaceJRJPToolStripMenuItem.Checked;
            LnxCompiler.AutoJrJpReplace = autoReplaceJRJPToolStripMenuItem.Checked;
            RefreshTimeZa = 2;
        }

        /// <summary>
        /// Nastavi pozici na definici navesti/label
        /// </summary>
        private void findLabelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Takes the word around the caret, bounded by RozdelovaciZnaky2, removes tabs,
            // resolves local labels, and jumps to the label's definition. Any exception is
            // swallowed.
            try
            {
                int index = ERT.CursorPosition;
                if (ERT.Text.Length < index) { return; }
                int m3 = ERT.Text.LastIndexOfAny(RozdelovaciZnaky2, index - 1);
                // A word with no separator before it is not looked up.
                if (m3 == -1) { return; }
                // A space is appended so that a word at the very end of the text still has an end
                // position.
                int m2 = (ERT.Text + " ").IndexOfAny(RozdelovaciZnaky2, index);
                string N = ERT.Text.Substring(m3 + 1, m2 - m3 - 1);
                N = N.Replace("\t", "");
                // A name starting with '.' is local. Its owner is the non-local label of the open
                // module with the highest line not after the caret line (+1 to match label lines),
                // with a later entry winning a tie. The owner's name up to its first dot is put in
                // front: after "Main" or "Main.sub", ".loop" becomes "Main.loop".
                if (N.Left(1) == ".")
                {
                    // zjistit z ktereho navesti lokalni label pochazi
                    int zajmavej_radek = ERT.GetLineFromCharIndex(index) + 1;
                    int jmeno = -1;
                    for (int t = 0; t < LnxCompiler.Labels.Length; t++)
                    {
                        if (LnxCompiler.Labels[t].DefinedInModule == LnxCompiler.EditedModule && LnxCompiler.Labels[t].Line <= zajmavej_radek && LnxCompiler.Labels[t].Name.Left(1) != ".")
                        {
                            if (jmeno == -1)
                            {
                                jmeno = t;
                            }
                            else
                            {
                                if (LnxCompiler.Labels[t].Line >= LnxCompiler.Labels[jmeno].Line)
                                {
                                    jmeno = t;
                                }
                            }
                        }
                    }
                    if (jmeno != -1)
                    {
                        int poZnaku = LnxCompiler.Labels[jmeno].Name.IndexOf(".");
                        if (poZnaku == -1)
                        {
                            N = LnxCompiler.Labels[jmeno].Name + N;
                        }
                        else
                        {
                            N = LnxCompiler.Labels[jmeno].Name.Left(poZnaku) + N;
                        }
                    }
                }

                int I = LnxCompiler.NavestiVvyhledatIndexBezOhleduNaVykricnik(N);
                if (I == -1) { return; }
                // Labels defined in .slb modules are not opened. Otherwise the definition is
                // highlighted gray and the caret is put at its line start.
                if (LnxCompiler.Labels[I].DefinedInModule.Right(4) == ".slb") { return; }
                SelectLine(LnxCompiler.Labels[I].Line, LnxCompiler.Labels[I].DefinedInModule, System.Drawing.Color.LightGray);
                ERT.CursorPosition = ERT.GetFirstCharIndexFromLine(LnxCompiler.Labels[I].Line - 1);
                ERT.ClearSelection();
            }
            catch { }
        }

        // prvni cast pro Autocheck 
        private void UpdateAsmHelper(KeyPressEventArgs e)
        {
            // Fills the autocomplete panel from the key press passed in and the current line; any
            // exception is swallowed.
            try
            {
                // Esc (27) hides the panel.
                if (e.KeyChar == 27) { panel_AsmHelper.Visible = false; return; }
                // While the panel is visible with an entry chosen, typing ) * + - . or / accepts
                // that entry through ReplaceFastWord instead of filtering further.
                if (panel_AsmHelper.Visible && listBox_navesti2.SelectedIndex != -1)
                {
                    switch (e.KeyChar)
                    {
                        case ')':
                        case '*':
                        case '+':
                        case '-':
                        case '.':
                        case '/':
                            ReplaceFastWord();
                            return;
                    }
                }

                // Builds the text from the start of the caret line to the caret, plus the typed
                // key; for backspace (8) the key is not appended.
                int a = ERT.SelectionStart;
                a = ERT.GetLineFromCharIndex(a);
                a = ERT.GetFirstCharIndexFromLine(a);
                if (a < 0) { return; }
                string m1;
                if (e.KeyChar != 8)
                {
                    m1 = ERT.Text.Substring(a, ERT.SelectionStart - a) + e.KeyChar;
                }
                else
                {
                    m1 = ERT.Text.Substring(a, ERT.SelectionStart - a);
                }
                // A ';' before the caret means comment text, so no help is offered.
                if (m1.LastIndexOf(";") != -1) { return; }
                // The field after the first tab, up to the next tab, is the mnemonic, lowercased:
                // "\tld\ta,1" gives "ld". A line without a tab gets no help.
                int m2 = m1.IndexOf("\t");
                if (m2 == -1) { return; }
                m1 = m1.Substring(m2 + 1);
                m2 = m1.IndexOf("\t");
                if (m2 == -1) { m2 = m1.Length; }
                string instruction = m1.Substring(0, m2).ToLower();

                // The part after the last RozdelovaciZnaky separator is the typed fragment used as
                // the filter; with no separator, no help is offered.
                m2 = m1.LastIndexOfAny(RozdelovaciZnaky);
                if (m2 == -1) { return; }
                m1 = m1.Substring(m2 + 1).ToLower();

                // These mnemonics take label operands, so the panel lists AutoLabels entries that
                // contain the fragment, compared lowercased.
                if (instruction == "jr" || instruction == "jp" || instruction == "call" || instruction == "ld" || instruction == "defb" || instruction == "defw" || instruction == "defs" || instruction == "defm" || instruction == "cp" || instruction == "equ" || instruction == "ent" || instruction == "defg")
                {
                    label_autoLabel.Text = "Labels:";
                    listBox_navesti2.Items.Clear();
                    bool pokracuj;
                    // Entries starting with '!' are listed first, without the '!'. The second pass
                    // then adds the other matching entries. Labels need at least two typed characters.
                    // Dotted names are shown from their last dot on, each only once.
                    foreach (string radek in LnxCompiler.AutoLabels)
                    {
                        pokracuj = true;
                        if (radek.Left(1) != "!") { pokracuj = false; }
                        if (pokracuj && m1.Length > 1 && radek.ToLower().IndexOf(m1) != -1)
                        {
                            // A dotted name is listed from its last dot on, so "Main.loop" appears
                            // as ".loop", and it is added only if not already listed.
                            int TV = radek.LastIndexOf(".");
                            if (TV == -1)
                            {
                                listBox_navesti2.Items.Add(radek.Replace("!", ""));
                            }
                            else
                            {
                                string seznam = radek.Substring(TV).Replace("!", "");
                                bool naslo = false;
                                foreach (string re in listBox_navesti2.Items)
                                {
                                    if (re == seznam) { naslo = true; }
                                }
                                if (!naslo) { listBox_navesti2.Items.Add(seznam); }
                            }
                            panel_AsmHelper.Visible = true;
                        }
                    }

                    foreach (string radek in LnxCompiler.AutoLabels)
                    {
                        if (radek.Left(1) != "!" && m1.Length > 1 && radek.ToLower().IndexOf(m1) != -1)
                        {
                            int TV = radek.LastIndexOf(".");
                            if (TV == -1)
                            {
                                listBox_navesti2.Items.Add(radek);
                            }
                            else
                            {
                                string seznam = radek.Substring(TV);
                                bool naslo = false;
                                foreach (string re in listBox_navesti2.Items)
                                {
                                    if (re == seznam) { naslo = true; }
                                }
                                if (!naslo) { listBox_navesti2.Items.Add(seznam); }
                            }
                            panel_AsmHelper.Visible = true;
                        }
                    }
                }
                else if (instruction == "include" || instruction =="incbin")
                {
                    // include and incbin offer project file names from the child nodes of the
                    // tree, except " " and main.asm; an empty fragment lists them all. The panel
                    // is hidden first and shown again only when something is added.
                    label_autoLabel.Text = "Modules:";
                    listBox_navesti2.Items.Clear();
                    panel_AsmHelper.Visible = false;
                    foreach (TreeNode N in treeView1.Nodes)
                    {
                        foreach (TreeNode t in N.Nodes)
                        {
                            if (t.Text != " " && t.Text != "main.asm")
                            {
                                string zz = t.Text.ToLower();
                                if (zz.IndexOf(m1) != -1 || m1.Length == 0)
                                {
                                    listBox_navesti2.Items.Add(t.Text);
                                    panel_AsmHelper.Visible = true;
                                }
                            }
                        }
                    }
                    // include also offers the entries of Moduly, filtered the same way.
                    if (instruction == "include")
                    {
                        foreach (string t in Moduly)
                        {
                            {
                                string zz = t.ToLower();
                                if (zz.IndexOf(m1) != -1 || m1.Length == 0)
                                {
                                    listBox_navesti2.Items.Add(t);
                                    panel_AsmHelper.Visible = true;
                                }
                            }
                        }

                    }
                }
            }
            catch
            {
            }
        }

        // aby se vzdycky dopocitala pozice panelu AsmHelper
        private void AssemblerEditor_Resize(object sender, EventArgs e)
        {
            ResizeRecalc();
        }

        /// <summary>
        /// Keeps the helper panel's left edge 220 pixels from PicBox's right edge and its top 226
        /// pixels above PicBox's bottom edge.
        /// </summary>
        private void ResizeRecalc()
        {
            panel_AsmHelper.Left = PicBox.Width - 220;
            panel_AsmHelper.Top = PicBox.Height - 226;
        }
    }
}
