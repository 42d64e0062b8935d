using System;
using System.Windows.Forms;
using System.Reflection;
using System.Security.Cryptography;

namespace LordeNo
{
    /// <summary>
    /// Symbol table entry; NameLow holds the lower-cased name for case-insensitive lookups.
    /// </summary>
    internal class NavestiDef
    {
        public String Name;
        public String NameLow;
        public Int32 Value;
        public Boolean IsEQU;
        public Boolean PriorityH;
        public Int32 RamPage;
        public Int32 Device;
        public Int32 Line;
        public Int32 LinePass1;
        public String DefinedInModule = "";
        public String ParentLabel = "";
        public Boolean IfUsed;
        public Int32 UsedCounter;
    }

    /// <summary>
    /// Range of source lines of an IfUsed block; Parent points to the enclosing block.
    /// </summary>
    internal class IfUsedBlockDef
    {
        public Int32 FirstLine;
        public Int32 LastLine = -1;       // -1 = forward defined
        public Boolean Used;
        public Int32 Parent;    // if = -1 then no parent for block
    }

    internal class CodeLineDef
    {
        public String Module;
        public Int32 Line;
        public String Text;
        /// <summary>
        /// Each line takes the IfUsed state that is current when it is created.
        /// </summary>
        public Boolean IfUsed = NorvinoCompiler.IfUsedSet;
    }

    internal class IfUsedTab
    {
        public Boolean Used;
        public String Name = "";
    }

    internal class ErrorDef
    {
        public Int32 Line;
        public String Module;
        public String Description;
        public Int32 Priority;
    }
}
