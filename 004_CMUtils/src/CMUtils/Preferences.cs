using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace CMUtils
{
    /// <summary>
    /// The program's preferences: the user preferences T, and the settings that go with the
    /// program rather than the user's choices (licence data, update checks). Load returns the one
    /// shared instance, read from the program's folder under the user's application data. Each
    /// part has its own file there, so Save writes either or both. T must be [Serializable]; it is
    /// written with the DataContractSerializer, which, like binary serialization, runs no
    /// constructor when reading.
    /// </summary>
    public class Preferences<T> : IDisposable where T : class
    {
        /// <summary>
        /// What is kept besides the user preferences.
        /// </summary>
        [Serializable]
        private class Settings
        {
            public bool CheckForUpdates = true;
            public string LicenceName;
            public string LicenceAddress;
            public string LicenceEncrypted;
            public bool? LicenceBundle;
            public string LastProgramVersion;
            public List<int> BlackList = new List<int>();
        }

        private const string kUserPreferencesFile = "Preferences.xml";
        private const string kSettingsFile = "Settings.xml";

        private static readonly object LoadLock = new object();
        private static Preferences<T> Shared;

        private Settings settings = new Settings();

        /// <summary>
        /// The user's preferences.
        /// </summary>
        public T UserPreferences { get; private set; }

        public bool CheckForUpdates { get => settings.CheckForUpdates; set => settings.CheckForUpdates = value; }
        public string LicenceName => settings.LicenceName;
        public string LicenceAddress => settings.LicenceAddress;
        public string LicenceEncrypted => settings.LicenceEncrypted;
        /// <summary>
        /// The program version whose licence agreement the user accepted.
        /// </summary>
        public string LastProgramVersion { get => settings.LastProgramVersion; set => settings.LastProgramVersion = value; }
        /// <summary>
        /// Serial numbers of licences that are no longer valid.
        /// </summary>
        public List<int> BlackList { get => settings.BlackList; set => settings.BlackList = value; }

        /// <summary>
        /// Creates preferences with factory user preferences and empty settings, tied to no file
        /// until saved through Load's instance.
        /// </summary>
        public Preferences()
        {
            UserPreferences = Factory();
        }

        /// <summary>
        /// The folder of the preferences files: the user's application data, then the company and
        /// the product with its major version, as the program's log uses.
        /// </summary>
        private static string Folder
        {
            get
            {
                Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(Preferences<T>).Assembly;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    info.CompanyName ?? string.Empty, (info.ProductName ?? assembly.GetName().Name) + info.ProductMajorPart);
            }
        }

        /// <summary>
        /// Returns the shared preferences, reading them from their files the first time. When a
        /// file is missing or unreadable its part starts from the factory values, and with save
        /// set those are written at once.
        /// </summary>
        /// <param name="save"></param>
        /// <returns></returns>
        public static Preferences<T> Load(bool save = true)
        {
            lock (LoadLock)
            {
                if (Shared == null)
                {
                    Preferences<T> prefs = new Preferences<T>();
                    T user = Read<T>(Path.Combine(Folder, kUserPreferencesFile));
                    Settings stored = Read<Settings>(Path.Combine(Folder, kSettingsFile));
                    if (user != null)
                        prefs.UserPreferences = user;
                    if (stored != null)
                        prefs.settings = stored;
                    if (save && (user == null || stored == null))
                        prefs.Save(user == null, stored == null);
                    Shared = prefs;
                }
                return Shared;
            }
        }

        /// <summary>
        /// Writes the user preferences, the settings, or both to their files.
        /// </summary>
        /// <param name="userPreferences"></param>
        /// <param name="settings"></param>
        public void Save(bool userPreferences = true, bool settings = true)
        {
            if (userPreferences)
                Write(Path.Combine(Folder, kUserPreferencesFile), UserPreferences);
            if (settings)
                Write(Path.Combine(Folder, kSettingsFile), this.settings);
        }

        /// <summary>
        /// Puts the factory user preferences back, writing them when save is set.
        /// </summary>
        /// <param name="save"></param>
        public void Reset(bool save)
        {
            UserPreferences = Factory();
            if (save)
                Save(true, false);
        }

        /// <summary>
        /// Reads the user preferences again from their file into a new object, dropping the
        /// changes not saved.
        /// </summary>
        public void ReloadUserPreferences()
        {
            UserPreferences = Read<T>(Path.Combine(Folder, kUserPreferencesFile)) ?? Factory();
        }

        /// <summary>
        /// Sets one user preference and saves just that one: the stored file gets the new value,
        /// and other changes not yet saved stay unsaved.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void UpdateUserPreference(string name, object value)
        {
            UpdateUserPreference(new[] { name }, new[] { value });
        }

        /// <summary>
        /// Sets several user preferences, names and values paired by index, and saves just those.
        /// </summary>
        /// <param name="names"></param>
        /// <param name="values"></param>
        public void UpdateUserPreference(string[] names, object[] values)
        {
            string path = Path.Combine(Folder, kUserPreferencesFile);
            T stored = Read<T>(path) ?? Factory();
            for (int i = 0; i < names.Length; i++)
            {
                StaticReflection.SetValue(UserPreferences, names[i], values[i]);
                StaticReflection.SetValue(stored, names[i], values[i]);
            }
            Write(path, stored);
        }

        /// <summary>
        /// Keeps the licence the user entered with their name and address and the program version,
        /// and saves the settings; nulls clear them.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="address"></param>
        /// <param name="licence"></param>
        /// <param name="version"></param>
        /// <param name="isBundle"></param>
        public void SaveLicenceData(string name, string address, CMILicense licence, string version, bool? isBundle = null)
        {
            settings.LicenceName = name;
            settings.LicenceAddress = address;
            settings.LicenceEncrypted = licence?.EncryptLicence;
            settings.LicenceBundle = isBundle;
            settings.LastProgramVersion = version;
            Save(false, true);
        }

        /// <summary>
        /// Writes the user preferences to a file the user chose.
        /// </summary>
        /// <param name="path"></param>
        public void Export(string path)
        {
            Write(path, UserPreferences);
        }

        /// <summary>
        /// Reads the user preferences from a file written by Export. An unreadable file throws and
        /// leaves the preferences as they were.
        /// </summary>
        /// <param name="path"></param>
        public void Import(string path)
        {
            UserPreferences = Read<T>(path) ?? throw new InvalidDataException("Not a preferences file: " + path);
        }

        /// <summary>
        /// Saves everything and lets the next Load read the files again.
        /// </summary>
        public void Dispose()
        {
            Save(true, true);
            lock (LoadLock)
            {
                if (Shared == this)
                    Shared = null;
            }
        }

        /// <summary>
        /// Returns new user preferences with the factory values. T's constructor may be
        /// protected, so that nothing but the preferences creates one.
        /// </summary>
        private static T Factory()
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        private static TData Read<TData>(string path) where TData : class
        {
            if (!File.Exists(path))
                return null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return new DataContractSerializer(typeof(TData)).ReadObject(stream) as TData;
                }
            }
            catch (Exception e) when (e is SerializationException || e is XmlException || e is IOException)
            {
                return null;
            }
        }

        private static void Write<TData>(string path, TData data)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings() { Indent = true }))
            {
                new DataContractSerializer(typeof(TData)).WriteObject(writer, data);
            }
        }
    }
}
