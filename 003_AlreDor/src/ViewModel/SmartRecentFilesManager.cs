using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// The list of recently saved documents, newest first, kept in a text file in the program's
    /// data folder and shared by every window, the gallery and the library browser. Files that no
    /// longer exist are left out when the list is loaded.
    /// </summary>
    public class SmartRecentFilesManager
    {
        private const int MaxFiles = 10;

        /// <summary>
        /// Raised after a file is added, so that open views can reload the list.
        /// </summary>
        public static event EventHandler NewFileEvent;

        public List<string> Files { get; private set; } = new List<string>();

        private static string ListPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppData.CompanyName, AppData.ProductName, "RecentFiles.txt");

        public void Load()
        {
            Files = File.Exists(ListPath)
                ? File.ReadAllLines(ListPath).Where(f => f.Length > 0 && File.Exists(f)).Take(MaxFiles).ToList()
                : new List<string>();
        }

        public void AddEntry(string path)
        {
            Load();
            Files.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            Files.Insert(0, path);
            if (Files.Count > MaxFiles) Files.RemoveRange(MaxFiles, Files.Count - MaxFiles);

            Directory.CreateDirectory(Path.GetDirectoryName(ListPath));
            File.WriteAllLines(ListPath, Files);
            NewFileEvent?.Invoke(null, EventArgs.Empty);
        }

        public static void Clear()
        {
            if (File.Exists(ListPath)) File.Delete(ListPath);
        }
    }
}
