using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace AlreDor.Utils {
    /// <summary>
    /// The program's registry values: its own per-user key (Software\Company\Product), and the
    /// App Paths entries under which the programs it hands structures to register their
    /// executables.
    /// </summary>
    internal static class RegistryHelper {
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

        private static string ProgramKey {
            get {
                var info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                return Path.Combine("Software", info.CompanyName, info.ProductName);
            }
        }

        /// <summary>
        /// Null when the key or the value does not exist. A long comes back as a long, since
        /// SaveProgramKeyUser stores it as a QWORD.
        /// </summary>
        public static object ReadProgramKeyUser(string name) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProgramKey)) {
                return key?.GetValue(name);
            }
        }

        public static void SaveProgramKeyUser(string name, object value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProgramKey)) {
                key.SetValue(name, value, value is long ? RegistryValueKind.QWord : RegistryValueKind.Unknown);
            }
        }

        public static string GetCrystalDiffractPath() {
            return GetApplicationPath("WinCD.exe");
        }

        public static string GetSingleCrystalPath() {
            return GetApplicationPath("WinSC.exe");
        }

        public static string GetCrystalViewerPath() {
            return GetApplicationPath("WinCV.exe");
        }

        /// <summary>
        /// The full path that an installed program registered for its executable, or null.
        /// </summary>
        private static string GetApplicationPath(string exeName) {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                using (RegistryKey key = root.OpenSubKey(AppPathsKey + exeName)) {
                    if (key?.GetValue(null) is string path && path.Length > 0)
                        return path.Trim('"');
                }
            }
            return null;
        }
    }
}
