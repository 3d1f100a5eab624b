using System;

namespace AlreDor.Utils {
    /// <summary>
    /// A structure sent by WM_COPYDATA, binary-serialised: its title and its CMTX text, and
    /// whether it replaces the receiver's current one.
    /// </summary>
    [Serializable]
    public struct CrystalDiffractSyncRec {
        public int version;
        public bool replace;
        public string title;
        public string data;
    }
}
