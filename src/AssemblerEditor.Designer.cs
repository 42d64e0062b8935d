using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class AssemblerEditor
    {
        internal AsmE ERT;
        private SelectablePictureBox PicBox;
        public static Image[] Obrazky;
        private List<string> ASMfiles = new List<string>();
        private int FileIndexSearch, SearchIndex, LastEditedPosIndex, NahledMouseY, LastNahledH, LastCursorPosX;
        /// <summary>Text of the edited module as it was last read from or written to disk.</summary>
        private string EditedModuleDiskTextAtSync;
        private bool IsChangedDuplicityDisable, NahledMouseLMB;
        private SourcePrev_def SourceChecker;
        private Thread SourcePrev;

        private System.ComponentModel.IContainer components = null;

        private SplitContainer splitContainer1, splitContainer2;
        private VScrollBar vScrollBar_text;
        private HScrollBar hScrollBar_text;
        private Panel panel_AsmHelper;
        private Label label_autoLabel, label_LabelsCount;
        private ListBox listBox_navesti2, LabelListBox, RegionlistBox;
        private TabControl tabControl1;
        private TextBox textBox_Search, textBoxReplace, textBox_filter;
        private ListView Error_listView;
        private TreeView treeView1;
        private ComboBox comboBox_Module_filter;
        private CheckBox checkBox_LocalOnly, checkBox_sHex, checkBox_AllASM, checkBox_MatchCase, checkBox_InclComments;
        private Button Replacebutton1, Replacebutton2, buttonRun, buttonStop;
        private PictureBox pictureBox_SourcePrev, pictureBox_ImgPreview;
        private MenuStrip menu_AsmEditor;
        private ToolStripMenuItem Menu_Project;
        private ContextMenuStrip Menu_RichTextBox;
        private ToolStripTextBox toolStripTextBox_openedfile;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel StatusLabel, StatusLabel_Line, InfoStatus;
        private ToolStripProgressBar ProgressBar;
        private ToolStripMenuItem autoBuildToolStripMenuItem, autoCheckToolStripMenuItem, autoReplaceJRJPToolStripMenuItem,
            sortByNameToolStripMenuItem, sortByValueToolStripMenuItem, showCPUStatsToolStripMenuItem, showInHexToolStripMenuItem,
            visibleBeamPositionToolStripMenuItem, visibleAllVideoChangesToolStripMenuItem, viewToolStripMenuItem_StructureHelper,
            checkEsxDOSAPIToolStripMenuItem, startWithResetToolStripMenuItem;
        private System.Windows.Forms.Timer timer1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private static ToolStripMenuItem Item(string text, System.EventHandler click, Keys keys = Keys.None)
        {
            ToolStripMenuItem i = new ToolStripMenuItem(text, null, click);
            i.ShortcutKeys = keys;
            return i;
        }

        private static Button Btn(Control parent, string text, System.EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        private static CheckBox Check(Control parent, string text, System.EventHandler changed)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.AutoSize = true;
            if (changed != null) c.CheckedChanged += changed;
            parent.Controls.Add(c);
            return c;
        }

        private static Label Caption(Control parent, string text)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = true;
            parent.Controls.Add(l);
            return l;
        }

        private static TextBox Edit(Control parent, System.EventHandler changed)
        {
            TextBox t = new TextBox();
            t.Width = 190;
            if (changed != null) t.TextChanged += changed;
            parent.Controls.Add(t);
            return t;
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();

            // Menu bar
            menu_AsmEditor = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.AddRange(new ToolStripItem[] {
                Item("New project...", newProjectToolStripMenuItem_Click),
                Item("Open project...", openProjectToolStripMenuItem_Click, Keys.Control | Keys.O),
                Item("Save", saveProjectToolStripMenuItem_Click, Keys.Control | Keys.S),
                Item("Close project", closeProjectToolStripMenuItem_Click),
                new ToolStripSeparator(),
                Item("Save binary...", saveBinaryToolStripMenuItem_Click) });

            autoBuildToolStripMenuItem = Item("Auto build", autoBuildToolStripMenuItem_Click);
            autoCheckToolStripMenuItem = Item("Auto check", autoCheckToolStripMenuItem_Click);
            autoReplaceJRJPToolStripMenuItem = Item("Auto replace JR/JP", autoReplaceJRJPToolStripMenuItem_Click);
            startWithResetToolStripMenuItem = Item("Start with reset", startWithResetToolStripMenuItem_Click);
            checkEsxDOSAPIToolStripMenuItem = Item("Check esxDOS API", checkEsxDOSAPIToolStripMenuItem_Click);
            Menu_Project = new ToolStripMenuItem("Project");
            Menu_Project.DropDownItems.AddRange(new ToolStripItem[] {
                Item("New ASM file...", aSMFileToolStripMenuItem_Click, Keys.Control | Keys.N),
                Item("Import files...", importModulebinScrToolStripMenuItem_Click),
                Item("Rename file...", renameFileToolStripMenuItem_Click),
                Item("Delete file", deleteFileToolStripMenuItem_Click),
                Item("Refresh files", refreshFilesToolStripMenuItem_Click),
                Item("Open output folder", openOutputFolderToolStripMenuItem_Click),
                new ToolStripSeparator(),
                Item("Build", buildToolStripMenuItem_Click, Keys.F7),
                Item("Build and start", buildAndStartToolStripMenuItem_Click, Keys.F5),
                Item("Build and start from BASIC", buildAndStartFromBasicToolStripMenuItem_Click, Keys.Control | Keys.F5),
                new ToolStripSeparator(),
                autoBuildToolStripMenuItem, autoCheckToolStripMenuItem, autoReplaceJRJPToolStripMenuItem,
                startWithResetToolStripMenuItem, checkEsxDOSAPIToolStripMenuItem });

            // Ctrl+Y is left to the editor itself (AsmE.KeyPress: undo, with Shift redo).
            ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.AddRange(new ToolStripItem[] {
                Item("Undo", undoToolStripMenuItem1_Click, Keys.Control | Keys.Z),
                Item("Redo", redoToolStripMenuItem_Click, Keys.Control | Keys.Shift | Keys.Z),
                new ToolStripSeparator(),
                Item("Cut", cutToolStripMenuItem1_Click, Keys.Control | Keys.X),
                Item("Copy", copyToolStripMenuItem1_Click, Keys.Control | Keys.C),
                Item("Paste", pasteToolStripMenuItem1_Click, Keys.Control | Keys.V),
                Item("Select all", selectAllToolStripMenuItem_Click, Keys.Control | Keys.A),
                new ToolStripSeparator(),
                Item("Find / Replace", findReplaceToolStripMenuItem_Click, Keys.Control | Keys.F),
                Item("Find next", findNextToolStripMenuItem_Click, Keys.F3),
                Item("Go to line...", goToLineToolStripMenuItem_Click, Keys.Control | Keys.G),
                Item("Go to label definition", findLabelToolStripMenuItem_Click, Keys.F12),
                Item("Highlight selected text", highlightLinksToolStripMenuItem_Click, Keys.Control | Keys.H),
                Item("Last edited line", lastEditedLineToolStripMenuItem_Click, Keys.Control | Keys.E),
                Item("Previous edited line", previousEditedLinesToolStripMenuItem_Click, Keys.Control | Keys.Shift | Keys.E),
                new ToolStripSeparator(),
                Item("Comment / uncomment line", commentLineToolStripMenuItem_Click, Keys.Control | Keys.K),
                Item("Format text", textFormatToolStripMenuItem_Click) });

            showCPUStatsToolStripMenuItem = Item("Show CPU stats", showCPUStatsToolStripMenuItem_Click);
            showInHexToolStripMenuItem = Item("Show in hex", showInHexToolStripMenuItem_Click);
            visibleBeamPositionToolStripMenuItem = Item("Visible beam position", visibleBeamPositionToolStripMenuItem_Click);
            visibleAllVideoChangesToolStripMenuItem = Item("Visible all video changes", visibleAllVideoChangesToolStripMenuItem_Click);
            ToolStripMenuItem debug = new ToolStripMenuItem("Debug");
            debug.DropDownItems.AddRange(new ToolStripItem[] {
                Item("Run", runToolStripMenuItem_Click, Keys.F8),
                Item("Stop", stopToolStripMenuItem_Click, Keys.Shift | Keys.F8),
                Item("Step", stepToolStripMenuItem_Click, Keys.F11),
                Item("Step over", stepOverToolStripMenuItem_Click, Keys.F10),
                Item("Step out", stepOutToolStripMenuItem_Click, Keys.Shift | Keys.F11),
                Item("Skip instruction", skipInstructionToolStripMenuItem_Click),
                new ToolStripSeparator(),
                Item("Add / remove breakpoint", addRemoveBreakpointToolStripMenuItem_Click, Keys.F9),
                Item("Remove all breakpoints", removeAllBreakpointsToolStripMenuItem_Click),
                new ToolStripSeparator(),
                Item("Go to PC", goToPCToolStripMenuItem_Click),
                Item("Reset T-states", resetTstatsToolStripMenuItem_Click),
                showCPUStatsToolStripMenuItem, showInHexToolStripMenuItem,
                visibleBeamPositionToolStripMenuItem, visibleAllVideoChangesToolStripMenuItem,
                new ToolStripSeparator(),
                Item("Watch", watchToolStripMenuItem_Click),
                Item("Memory", memoryToolStripMenuItem_Click),
                Item("HGFX monitor", hGFXMonitorToolStripMenuItem_Click) });

            viewToolStripMenuItem_StructureHelper = Item("Structure helper", viewToolStripMenuItem_StructureHelper_Click);
            sortByNameToolStripMenuItem = Item("Sort labels by name", sortByNameToolStripMenuItem_Click);
            sortByValueToolStripMenuItem = Item("Sort labels by value", sortByValueToolStripMenuItem_Click);
            sortByValueToolStripMenuItem.Checked = true;
            ToolStripMenuItem view = new ToolStripMenuItem("View");
            view.DropDownItems.AddRange(new ToolStripItem[] {
                viewToolStripMenuItem_StructureHelper, new ToolStripSeparator(),
                sortByNameToolStripMenuItem, sortByValueToolStripMenuItem,
                Item("Clear all labels", clearAllLabelsToolStripMenuItem_Click) });

            toolStripTextBox_openedfile = new ToolStripTextBox();
            toolStripTextBox_openedfile.ReadOnly = true;
            toolStripTextBox_openedfile.BorderStyle = BorderStyle.None;
            toolStripTextBox_openedfile.Size = new Size(250, 20);
            menu_AsmEditor.Items.AddRange(new ToolStripItem[] { file, Menu_Project, edit, debug, view, toolStripTextBox_openedfile });

            Menu_RichTextBox = new ContextMenuStrip(components);
            Menu_RichTextBox.Items.AddRange(new ToolStripItem[] {
                Item("Cut", cutToolStripMenuItem_Click),
                Item("Copy", copyToolStripMenuItem_Click),
                Item("Paste", pasteToolStripMenuItem_Click) });

            // Tool bar
            FlowLayoutPanel tools = new FlowLayoutPanel();
            tools.Dock = DockStyle.Top;
            tools.Height = 31;
            Btn(tools, "Build", button_ReCompile_Click);
            Btn(tools, "Build && start", button_Run_Click);
            buttonRun = Btn(tools, "Run", buttonRun_Click);
            buttonStop = Btn(tools, "Stop", buttonStop_Click);
            Btn(tools, "Step", button_step_Click);
            Btn(tools, "Step over", button_StepOver_Click);
            Btn(tools, "Step out", button_StepOut_Click);
            Btn(tools, "Skip", button_Skip_Click);
            Btn(tools, "Show PC", button_ShowPC_Click);

            // Status bar
            statusStrip1 = new StatusStrip();
            StatusLabel_Line = new ToolStripStatusLabel();
            ProgressBar = new ToolStripProgressBar();
            StatusLabel = new ToolStripStatusLabel();
            InfoStatus = new ToolStripStatusLabel();
            InfoStatus.Spring = true;
            InfoStatus.TextAlign = ContentAlignment.MiddleLeft;
            statusStrip1.Items.AddRange(new ToolStripItem[] { StatusLabel_Line, ProgressBar, StatusLabel, InfoStatus });

            // Editor surface: the constructor adds PicBox to splitContainer1.Panel1.
            splitContainer1 = new SplitContainer();
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.Orientation = Orientation.Horizontal;
            splitContainer1.FixedPanel = FixedPanel.Panel2;
            hScrollBar_text = new HScrollBar();
            hScrollBar_text.Dock = DockStyle.Bottom;
            vScrollBar_text = new VScrollBar();
            vScrollBar_text.Dock = DockStyle.Right;
            pictureBox_SourcePrev = new PictureBox();
            pictureBox_SourcePrev.Dock = DockStyle.Right;
            pictureBox_SourcePrev.Width = 64;
            pictureBox_ImgPreview = new PictureBox();
            pictureBox_ImgPreview.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox_ImgPreview.Visible = false;
            panel_AsmHelper = new Panel();
            panel_AsmHelper.Size = new Size(170, 220);
            panel_AsmHelper.BorderStyle = BorderStyle.FixedSingle;
            panel_AsmHelper.Visible = false;
            listBox_navesti2 = new ListBox();
            listBox_navesti2.Dock = DockStyle.Fill;
            listBox_navesti2.TabStop = false;
            panel_AsmHelper.Controls.Add(listBox_navesti2);
            label_autoLabel = Caption(panel_AsmHelper, "Labels:");
            label_autoLabel.Dock = DockStyle.Top;
            splitContainer1.Panel1.Controls.AddRange(new Control[] { panel_AsmHelper, pictureBox_ImgPreview, hScrollBar_text, vScrollBar_text, pictureBox_SourcePrev });

            Error_listView = new ListView();
            Error_listView.Dock = DockStyle.Fill;
            Error_listView.View = View.Details;
            Error_listView.FullRowSelect = true;
            Error_listView.MultiSelect = false;
            Error_listView.Columns.Add("#", 40);
            Error_listView.Columns.Add("Line", 50);
            Error_listView.Columns.Add("Description", 500);
            Error_listView.Columns.Add("Module", 150);
            splitContainer1.Panel2.Controls.Add(Error_listView);

            // Side tabs: Files, Search (page 1), Labels, Regions
            tabControl1 = new TabControl();
            tabControl1.Dock = DockStyle.Fill;
            TabPage files = new TabPage("Files");
            TabPage search = new TabPage("Search");
            TabPage labels = new TabPage("Labels");
            TabPage regions = new TabPage("Regions");
            tabControl1.TabPages.AddRange(new TabPage[] { files, search, labels, regions });

            treeView1 = new TreeView();
            treeView1.Dock = DockStyle.Fill;
            treeView1.HideSelection = false;
            treeView1.AfterSelect += treeView1_AfterSelect;
            files.Controls.Add(treeView1);

            FlowLayoutPanel sp = new FlowLayoutPanel();
            sp.Dock = DockStyle.Fill;
            sp.FlowDirection = FlowDirection.TopDown;
            sp.WrapContents = false;
            Caption(sp, "Find:");
            textBox_Search = Edit(sp, textBox_Search_TextChanged);
            Btn(sp, "Find next", SearchButton_Click);
            Caption(sp, "Replace with (\\t = tab):");
            textBoxReplace = Edit(sp, null);
            Replacebutton1 = Btn(sp, "Replace", Replacebutton1_Click);
            Replacebutton2 = Btn(sp, "Replace and find next", Replacebutton2_Click);
            Replacebutton1.Enabled = Replacebutton2.Enabled = false;
            Btn(sp, "Replace all", button_ReplaceAll_Click);
            checkBox_MatchCase = Check(sp, "Match case", null);
            checkBox_InclComments = Check(sp, "Include comments", null);
            checkBox_AllASM = Check(sp, "All ASM files", null);
            search.Controls.Add(sp);

            LabelListBox = new ListBox();
            LabelListBox.Dock = DockStyle.Fill;
            LabelListBox.Font = new Font("Consolas", 9);
            labels.Controls.Add(LabelListBox);
            FlowLayoutPanel lp = new FlowLayoutPanel();
            lp.Dock = DockStyle.Top;
            lp.Height = 106;
            Caption(lp, "Filter (* = unused labels):");
            textBox_filter = Edit(lp, textBox_filter_TextChanged);
            comboBox_Module_filter = new ComboBox();
            comboBox_Module_filter.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox_Module_filter.Width = 190;
            comboBox_Module_filter.SelectedIndexChanged += comboBox_Module_filter_SelectedIndexChanged;
            lp.Controls.Add(comboBox_Module_filter);
            checkBox_LocalOnly = Check(lp, "Local", checkBox_LocalOnly_CheckedChanged);
            checkBox_sHex = Check(lp, "Hex", checkBox_sHex_CheckedChanged);
            label_LabelsCount = Caption(lp, "Labels: 0");
            labels.Controls.Add(lp);

            RegionlistBox = new ListBox();
            RegionlistBox.Dock = DockStyle.Fill;
            regions.Controls.Add(RegionlistBox);

            splitContainer2 = new SplitContainer();
            splitContainer2.Dock = DockStyle.Fill;
            splitContainer2.FixedPanel = FixedPanel.Panel1;
            splitContainer2.Panel1.Controls.Add(tabControl1);
            splitContainer2.Panel2.Controls.Add(splitContainer1);

            timer1 = new System.Windows.Forms.Timer(components);
            timer1.Interval = 100;
            timer1.Tick += timer1_Tick;
            timer1.Enabled = true;

            ClientSize = new Size(1000, 700);
            Controls.AddRange(new Control[] { splitContainer2, tools, statusStrip1, menu_AsmEditor });
            MainMenuStrip = menu_AsmEditor;
            Text = "Assembler editor";
            Load += LnxAssemblerEditor_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>A PictureBox that takes the keyboard focus, so the editor surface can be typed into.</summary>
    public class SelectablePictureBox : PictureBox
    {
        public SelectablePictureBox()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }
    }
}
