using System;
using System.Runtime.InteropServices;

namespace AlreDor.Utils {
    /// <summary>
    /// Windows' COPYDATASTRUCT: the block that a WM_COPYDATA message points at, through which the
    /// program exchanges records with the programs it works with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CopyDataStruct {
        public const int WM_COPYDATA = 0x004A;

        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }
}
