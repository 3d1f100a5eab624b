using System.IO;
using System.Linq;

namespace AlreDor.Utils {
    /// <summary>
    /// File names made from structure names, which may hold characters a file name cannot.
    /// </summary>
    internal static class PathUtilities {
        /// <summary>
        /// The name with each character that a file name cannot hold replaced by '_'.
        /// </summary>
        public static string CleanPath(string fileName) {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
