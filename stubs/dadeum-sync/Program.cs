// Stand-in for the bundled dadeum-sync helper, which is not part of this project.
// It does the real exchange through a plain folder: F/<device>/words.txt and
// F/<device>/device.json, one subfolder per device. Only what SyncRunner calls is here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Dadeum.Sync
{
    internal static class Program
    {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string[] CloudFolders = { "OneDrive", "Dropbox", "Google Drive", "iCloudDrive", "Nextcloud" };
        static readonly string[] SyncOptions = { "--folder", "--words", "--device", "--label", "--platform", "--settings" };

        static int Main(string[] args)
        {
            Console.OutputEncoding = Utf8;
            var options = new Dictionary<string, string>();
            bool candidates = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--candidates")
                {
                    candidates = true;
                }
                else if ((args[i] == "--home" || SyncOptions.Contains(args[i])) && i + 1 < args.Length)
                {
                    options[args[i]] = args[++i];
                }
                else
                {
                    return Usage("unknown argument or missing value: " + args[i]);
                }
            }
            if (candidates)
            {
                if (options.Count != 1 || !options.ContainsKey("--home")) return Usage("--candidates needs --home only");
                Console.WriteLine(Json.Serialize(Candidates(options["--home"])));
                return 0;
            }
            foreach (var name in SyncOptions)
            {
                if (!options.ContainsKey(name)) return Usage("missing " + name);
            }
            if (options.ContainsKey("--home")) return Usage("--home is only for --candidates");
            var device = options["--device"];
            if (device.Length == 0 || device == "." || device == ".." || device.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return Usage("bad device id: " + device);
            try
            {
                Console.WriteLine(Json.Serialize(Exchange(options["--folder"], options["--words"], device,
                    options["--label"], options["--platform"], options["--settings"])));
                return 0;
            }
            catch (Exception error)
            {
                Console.WriteLine(Json.Serialize(Report(false, error.Message, false, 0, 0, 0, false,
                    new Dictionary<string, object>(), new List<object>())));
                return 1;
            }
        }

        static int Usage(string message)
        {
            Console.Error.WriteLine("dadeum-sync: " + message);
            Console.Error.WriteLine("usage: dadeum-sync --candidates --home H");
            Console.Error.WriteLine("       dadeum-sync --folder F --words W --device D --label L --platform P --settings S");
            return 2;
        }

        // Existing cloud folders directly under the home folder, including "OneDrive - Company".
        static List<Dictionary<string, string>> Candidates(string home)
        {
            var found = new List<Dictionary<string, string>>();
            if (!Directory.Exists(home)) return found;
            var paths = CloudFolders.Select(name => Path.Combine(home, name)).Where(Directory.Exists).ToList();
            try { paths.AddRange(Directory.GetDirectories(home, "OneDrive - *").OrderBy(p => p, StringComparer.Ordinal)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            foreach (var path in paths)
            {
                found.Add(new Dictionary<string, string> { { "label", Path.GetFileName(path) }, { "path", path } });
            }
            return found;
        }

        static Dictionary<string, object> Exchange(string folder, string wordsPath, string device,
            string label, string platform, string settingsPath)
        {
            var own = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath, Encoding.UTF8));
            if (own == null) throw new InvalidDataException("settings file is not a JSON object: " + settingsPath);
            var ownDir = Path.Combine(folder, device);
            Directory.CreateDirectory(ownDir);

            // Read the other devices' folders.
            int skipped = 0;
            var peerWords = new List<string>();
            var peers = new List<object>();
            Dictionary<string, object> newest = null;
            DateTime? newestTime = null;
            foreach (var dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                var id = Path.GetFileName(dir);
                if (id == device) continue;
                var wordsFile = Path.Combine(dir, "words.txt");
                if (File.Exists(wordsFile))
                {
                    try { peerWords.AddRange(ReadWords(wordsFile)); }
                    catch (Exception) { skipped++; }
                }
                var infoFile = Path.Combine(dir, "device.json");
                if (!File.Exists(infoFile)) continue;
                var info = TryReadObject(infoFile);
                if (info == null) { skipped++; continue; }
                peers.Add(new Dictionary<string, object> { { "device", id }, { "label", Get(info, "label") },
                    { "platform", Get(info, "platform") }, { "updated", Get(info, "updated") } });
                var time = ParseTime(Get(info, "updated") as string);
                var peerSettings = Get(info, "settings") as Dictionary<string, object>;
                if (time.HasValue && peerSettings != null && (!newestTime.HasValue || time > newestTime))
                {
                    newest = peerSettings;
                    newestTime = time;
                }
            }

            // Keep the previous time stamp unless the settings changed. A device's first export into
            // a folder that other devices use is the oldest, so it takes the others' settings.
            var previous = TryReadObject(Path.Combine(ownDir, "device.json"));
            var updated = (previous == null && newest != null ? DateTime.MinValue : DateTime.UtcNow).ToString("o", CultureInfo.InvariantCulture);
            if (previous != null && previous.ContainsKey("updated") && previous["updated"] is string
                && Sorted(previous.ContainsKey("settings") ? previous["settings"] as Dictionary<string, object> : null) == Sorted(own))
                updated = (string)previous["updated"];
            if (newest != null && !(newestTime > ParseTime(updated))) newest = null;

            // Append the words this device does not have yet.
            var words = File.Exists(wordsPath) ? ReadWords(wordsPath) : new List<string>();
            var known = new HashSet<string>(words, StringComparer.Ordinal);
            var added = peerWords.Where(known.Add).ToList();
            if (added.Count > 0)
            {
                var existing = File.Exists(wordsPath) ? File.ReadAllText(wordsPath, Encoding.UTF8) : "";
                var prefix = existing.Length > 0 && !existing.EndsWith("\n") ? "\n" : "";
                File.AppendAllText(wordsPath, prefix + string.Join("\n", added) + "\n", Utf8);
                words.AddRange(added);
            }

            // Export this device's words and description, only where they changed.
            var exported = WriteIfChanged(Path.Combine(ownDir, "words.txt"), string.Concat(words.Select(w => w + "\n")));
            var description = new Dictionary<string, object> { { "label", label }, { "platform", platform },
                { "updated", updated }, { "settings", own } };
            exported |= WriteIfChanged(Path.Combine(ownDir, "device.json"), Json.Serialize(description) + "\n");

            // Overlay the newest peer's settings when they are newer than this device's.
            var merged = new Dictionary<string, object>(own);
            int importedSettings = 0;
            if (newest != null)
            {
                foreach (var pair in newest)
                {
                    object mine;
                    if (!own.TryGetValue(pair.Key, out mine) || Json.Serialize(mine) != Json.Serialize(pair.Value)) importedSettings++;
                    merged[pair.Key] = pair.Value;
                }
            }
            return Report(true, null, exported, added.Count, importedSettings, skipped, added.Count > 0, merged, peers);
        }

        static Dictionary<string, object> Report(bool ok, string error, bool exported, int importedWords,
            int importedSettings, int skipped, bool wordsChanged, Dictionary<string, object> settings, List<object> peers)
        {
            return new Dictionary<string, object>
            {
                { "ok", ok }, { "error", error }, { "exported", exported }, { "imported_words", importedWords },
                { "removed_words", 0 }, { "imported_settings", importedSettings }, { "skipped_files", skipped },
                { "words_changed", wordsChanged }, { "settings", settings }, { "peers", peers },
            };
        }

        // One word per line; surrounding white space and blank lines are dropped, duplicates kept once.
        static List<string> ReadWords(string path)
        {
            return File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim()).Where(l => l.Length > 0)
                .Distinct(StringComparer.Ordinal).ToList();
        }

        // Null when the file is missing, unreadable or not a JSON object.
        static Dictionary<string, object> TryReadObject(string path)
        {
            try { return File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception) { return null; }
        }

        static object Get(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) ? value : null;
        }

        static DateTime? ParseTime(string text)
        {
            DateTime time;
            if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
                return time.ToUniversalTime();
            return null;
        }

        // Serialized with keys in ordinal order, so equal settings compare equal.
        static string Sorted(Dictionary<string, object> settings)
        {
            return settings == null ? null : Json.Serialize(new SortedDictionary<string, object>(settings, StringComparer.Ordinal));
        }

        static bool WriteIfChanged(string path, string content)
        {
            if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == content) return false;
            File.WriteAllText(path, content, Utf8);
            return true;
        }
    }
}
