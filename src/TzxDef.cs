using System;

namespace LordeNo {

    /// <summary>
    /// Clone is a shallow MemberwiseClone, so the copy shares the same DataBlock array with the
    /// original.
    /// </summary>
    class TzxDef {
        public byte[] DataBlock;
        public Object Clone() { return this.MemberwiseClone(); }

        public int Speed2168 = 2168;
        public int Speed667 = 667;
        public int Speed735 = 735;
        public int Speed855 = 855;
        public int Speed1710 = 1710;

        /// <summary>
        /// Defaults to -1 until a block ID is assigned.
        /// </summary>
        public int TzxBlockID = -1;
    }
}
