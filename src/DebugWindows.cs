using System;
using System.Windows.Forms;

namespace LordeNo
{
    // The debugger windows: left to the debugger windows issue; declared here for the callers.
    public class DebugWindow : Form
    {
        public bool AllRefresh, Breakpoint_refresh;
        public void PushRegisters() { throw new NotImplementedException(); }
        public void RefreshSCR() { throw new NotImplementedException(); }
    }

    public class DebugWatch : Form
    {
        public DebugWatch() { throw new NotImplementedException(); }
    }

    public class View_Memory : Form
    {
        public View_Memory() { throw new NotImplementedException(); }
    }

    public class HGFX_monitor : Form
    {
        public HGFX_monitor() { throw new NotImplementedException(); }
    }
}
