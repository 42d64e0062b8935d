using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNo
{
    // The editor's dialogs: left to the assembler editor screen issue; declared here for the callers.
    public class NewASMform : Form
    {
        public bool OK;
        public new string Name;
        public NewASMform(string title, string name) { throw new NotImplementedException(); }
    }

    public class SaveBinForm : Form
    {
        public SaveBinForm() { throw new NotImplementedException(); }
    }
}

namespace LordeNo.LnxDialogs
{
    public class GoToLineForm : Form
    {
        public bool OK;
        public int LineNumber;
        public GoToLineForm(int current, int count) { throw new NotImplementedException(); }
    }
}

namespace LordeNo.NorvinoDialogs
{
    public class GfxConvertType : Form
    {
        public Image OBR;
        public int Mode;
        public bool DarkerFirst, CompressData, OK;
        public GfxConvertType() { throw new NotImplementedException(); }
    }
}
