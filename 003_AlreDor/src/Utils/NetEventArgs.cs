using System;

namespace AlreDor.Utils {
    /// <summary>
    /// What a network check reports to VMMainWindow.NetCheck_NetEvent: a title and its details.
    /// </summary>
    public class NetEventArgs : EventArgs {
        public string Message { get; set; }
        public string Details { get; set; }
    }
}
