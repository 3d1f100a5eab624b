/*
 * Lazily creates one log4net logger named after the executing assembly on first access and returns
 * that same logger afterwards.
 */
using log4net;
using System.Reflection;

namespace AlreDor.Utils {
    internal static class Logger {
        private static ILog _Log = null;
        public static ILog Instance {
            get {
                if (_Log == null) {
                    _Log = LogManager.GetLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
                }

                return _Log;
            }
        }
    }
}
