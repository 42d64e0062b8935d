using System.Drawing;
using System.Windows.Forms;

namespace LordeNo
{
    public partial class ZXspectrumForm
    {
        /// <summary>The menu bar; the File and Tools menus take further items.</summary>
        private MenuStrip MenuBar;
        private ToolStripMenuItem FileMenu, ToolsMenu;
        /// <summary>The emulated screen is drawn onto this panel.</summary>
        private Panel Surface;
        /// <summary>Acts on the flags other threads set (menu check marks, a closed editor, a file to open).</summary>
        private Timer RefreshTimer;

        private void InitializeComponent()
        {
            MenuBar = new MenuStrip();
            FileMenu = new ToolStripMenuItem("&File");
            ToolsMenu = new ToolStripMenuItem("&Tools");
            Surface = new Panel();
            RefreshTimer = new Timer();

            FileMenu.DropDownItems.Add("E&xit", null, (sender, e) => Close());
            ToolsMenu.DropDownItems.Add("&Assembler editor", null, AssemblerEditor_Click);
            ToolsMenu.DropDownItems.Add("&Debugger", null, Debugger_Click);
            MenuBar.Items.AddRange(new ToolStripItem[] { FileMenu, ToolsMenu });

            Surface.Dock = DockStyle.Fill;
            Surface.BackColor = Color.Black;
            Surface.MouseMove += Surface_MouseMove;
            Surface.MouseDown += Surface_MouseDown;
            Surface.MouseUp += Surface_MouseUp;

            RefreshTimer.Interval = 100;
            RefreshTimer.Tick += RefreshTimer_Tick;
            RefreshTimer.Start();

            Controls.Add(Surface);
            Controls.Add(MenuBar);
            MainMenuStrip = MenuBar;
            ClientSize = new Size(640, 480 + MenuBar.Height);
            KeyPreview = true;
            Text = "LordeNo";
        }
    }
}
