/*
 * The tray's own settings, kept as settings.json in the data folder: the sync choices and the
 * portable copies of the IME settings that sync exchanges. An unset value stays null, so
 * PortableSettingsJson leaves it out. PreferenceStore is the learned-word file that sync exchanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Dadeum
{
    internal sealed class Settings
    {
        internal static string DirectoryPath { get { return DataFolder.Location; } }
        static string FilePath { get { return Path.Combine(DirectoryPath, "settings.json"); } }

        public bool? SyncEnabled { get; set; }
        public string SyncFolder { get; set; }
        public string SyncDeviceId { get; set; }
        public string SyncLabel { get; set; }
        public string SyncStatus { get; set; }
        public string Sensitivity { get; set; }
        public bool? SemicolonShortcut { get; set; }
        public bool? AutoSpacing { get; set; }
        public bool? AutoCorrect { get; set; }
        public bool? SpaceUndo { get; set; }
        public bool? LearnChoices { get; set; }
        public int? KeepAwakeSeconds { get; set; }

        /// <summary>
        /// A missing or unreadable file gives empty settings, so the tray still starts.
        /// </summary>
        internal static Settings Load()
        {
            try { return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Settings(); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException)
            { return new Settings(); }
        }

        /// Written to a temporary file first, then moved over the old one.
        internal void Save()
        {
            Directory.CreateDirectory(DirectoryPath);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(temp, FilePath);
        }
    }

    /// <summary>
    /// The learned words, one per line in UTF-8. The input method adds to the file; the tray
    /// keeps the words it last read, writes them back only when they differ from what it read,
    /// and rereads the file after sync changed it.
    /// </summary>
    internal sealed class PreferenceStore
    {
        internal readonly string Path;
        readonly object gate = new object();
        List<string> read = new List<string>();
        internal List<string> Words = new List<string>();

        internal PreferenceStore(string path)
        {
            Path = path;
            ReloadFromDisk();
        }

        internal void FlushNow()
        {
            lock (gate)
            {
                if (Words.SequenceEqual(read)) return;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.WriteAllLines(Path, Words, new UTF8Encoding(false));
                read = Words.ToList();
            }
        }

        internal void ReloadFromDisk()
        {
            lock (gate)
            {
                read = File.Exists(Path) ? File.ReadAllLines(Path, Encoding.UTF8).Where(w => w.Trim().Length > 0).ToList() : new List<string>();
                Words = read.ToList();
            }
        }
    }
}
