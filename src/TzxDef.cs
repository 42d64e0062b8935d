/*
 * Holds one block's data bytes, pulse timing defaults and block ID, copied through Clone.
 */
using System;

namespace LordeNo {

    class TzxDef {
        public byte[] DataBlock;
        /// <summary>
        /// The copy is shallow, so clones share one DataBlock array.
        /// </summary>
        public Object Clone() { return this.MemberwiseClone(); }

        public int PilotPulse = 2168;
        public int SyncPulse1 = 667;
        public int SyncPulse2 = 735;
        public int ZeroBitPulse = 855;
        public int OneBitPulse = 1710;

        public int TzxBlockID = -1;
    }
}
