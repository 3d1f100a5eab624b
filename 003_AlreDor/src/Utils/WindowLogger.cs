using log4net;

namespace AlreDor.Utils {
    /// <summary>
    /// Backend logger used to log to text box logger
    /// </summary>
    internal static class WindowLogger {
        private static ILog _Log = null;
        public static ILog Instance {
            get {
                // Created lazily; a race may create it twice, but log4net returns the same named
                // logger.
                if (_Log == null) {
                    _Log = LogManager.GetLogger("WindowLogger");
                }

                return _Log;
            }
        }
    }
}
