/*
 * Holds a named definition with its source module and line, plus CodeLineDef lines and string
 * parameters, both lists starting empty.
 */
using System.Collections.Generic;

namespace LordeNo
{
    internal class MakroDef
    {
        public string name;
        public string SourceModule;
        public int SourceLine;
        public List<CodeLineDef> Lines = new List<CodeLineDef>();
        public List<string> Parametry = new List<string>();
    }
}
