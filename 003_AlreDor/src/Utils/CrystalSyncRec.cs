using System.Runtime.InteropServices;

namespace AlreDor.Utils {
    /// <summary>
    /// The record that opens a live-rotation session with another program by WM_COPYDATA,
    /// marshalled as it stands: the protocol version and the session's 16-byte GUID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CrystalSyncRec {
        public int version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] session;
    }
}
