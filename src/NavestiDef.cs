using System;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;                      // Nezbytné pro regx

namespace LordeNo
{
    class NavestiDef
    {
        #region Common visor information      // 14 bytes, It is copy from LNX
        public string       Name;                                           // Text
        /// <summary>
        /// Lowercase copy of Name, kept so that lookups need no lowering on every search.
        /// </summary>
        public string       NameLow;                                        // Text used for fast search
        public int          Value;                                          // Byte
        public bool         IsEQU;                                          // Bool
        public bool         PriorityH;
        public int          RamPage;
        public int          Device;
        #endregion

        public string DefinedInModule = "";

        public int Line;
        public int LinePass1;
        public string ParentLabel = "";

        public bool IfUsed;
        public int UsedCounter = 0;
    }

    class IfUsedBlockDef
    {
        /// <summary>Global line index where the #ifused block's body begins (line after the #ifused marker).</summary>
        public int FirstLine;
        /// <summary>Global line index of the block's last body line; -1 until known.</summary>
        public int LastLine = -1;
        public bool Used;
        public int Parent;
    }

    class CodeLineDef
    {
        public string Module;
        public int Line;
        public string Text;
        /// <summary>
        /// The initialiser runs per instance, so each line takes the value IfUsedSet has at the
        /// moment the line is created.
        /// </summary>
        public bool IfUsed = LnxCompiler.IfUsedSet; // So that I can disable the code to initially. Otherwise, after restarting the compiler, all variables would remain in memory.
    }

    class IfUsedTab
    {
        public bool Used;
        public string Name = "";
    }
}
