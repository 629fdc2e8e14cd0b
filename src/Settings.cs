using System;
using System.IO;
using System.Runtime.Serialization;

namespace Atlas
{
    /// <summary>
    /// Preferences kept in settings.json under LocalAppData/TorriVioStudio/Atlas. Passwords and
    /// source lists are never stored here.
    /// </summary>
    [DataContract]
    public class Settings
    {
        [DataMember]
        public string Theme = "dark";
        [DataMember]
        public bool Notify = true;
        [DataMember]
        public string LastBackupFolder;

        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVioStudio", "Atlas"); } }
        static string SettingsFile { get { return Path.Combine(Folder, "settings.json"); } }

        /// <summary>
        /// A missing or damaged file gives the defaults.
        /// </summary>
        public static Settings Load()
        {
            try { return File.Exists(SettingsFile) ? Data.Decode<Settings>(File.ReadAllBytes(SettingsFile)) : new Settings(); }
            catch (Exception) { return new Settings(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(SettingsFile, Data.Encode(this));
        }
    }
}
