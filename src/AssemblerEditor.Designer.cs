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
            sortByValueToolStripMenuItem, sortByValueToolStripMenuItem1, showCPUStatsToolStripMenuItem, showInHexToolStripMenuItem,
            visibleBeamPositionToolStripMenuItem, visibleAllVideoChangesToolStripMenuItem, viewToolStripMenuItem_StructureHelper,
            checkEsxDOSAPIToolStripMenuItem, startWithResetToolStripMenuItem;
        private System.Windows.Forms.Timer timer1;

        // The controls' layout and wiring: left to the assembler editor screen issue.
        private void InitializeComponent() { throw new System.NotImplementedException(); }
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
