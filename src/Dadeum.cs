/*
 * Loads, checks and saves the input method's settings JSON. A lock file and a SHA-256 fingerprint
 * of the bytes last read guard each write. Callers get a snapshot from Load or PrepareUser and
 * pass its fingerprint back to Save, which refuses to write when the file has changed since. Save
 * writes a flushed temporary file, then moves or replaces it over the target, keeps the old
 * content as a backup and grants app packages read access. DataFolder copies one older data folder
 * into the current one, only while no current folder exists.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Dadeum {
/// <summary>
/// Any field absent from the file keeps the constructor default, so a partial JSON object loads
/// with the rest filled in.
/// </summary>
internal sealed class ImeSettings {
    internal const int MaxBytes = 65536;
    /// <summary>
    /// The UTF-8 encoding writes no byte-order mark. Its true flag makes it throw ArgumentException
    /// subclasses on invalid bytes or lone surrogates instead of substituting characters.
    /// </summary>
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public int Format { get; set; }
    public string InputMode { get; set; }
    public string Keyboard { get; set; }
    public string SwitchKind { get; set; }
    public string Sensitivity { get; set; }
    public bool SemicolonShortcut { get; set; }
    public bool LearnChoices { get; set; }
    public bool LearningPaused { get; set; }
    public bool DeleteSyllable { get; set; }
    public bool MsClusters { get; set; }
    public bool Strict { get; set; }
    /// <summary>
    /// JavaScriptSerializer leaves out the ScriptIgnore flags, and Serialize appends them only when
    /// false. Parse still accepts them because it looks properties up by reflection.
    /// </summary>
    [ScriptIgnore] public bool AutoLock { get; set; }
    [ScriptIgnore] public bool Autocorrect { get; set; }
    [ScriptIgnore] public bool AutoSpacing { get; set; }
    [ScriptIgnore] public bool SpaceUndo { get; set; }
    [ScriptIgnore] public bool Lookback { get; set; }
    public bool ShiftSpace { get; set; }
    public bool CapsLock { get; set; }
    public bool HangulKey { get; set; }
    public bool RightAlt { get; set; }
    public bool PauseKey { get; set; }
    public bool CorrectionKeys { get; set; }
    public string[] ExcludedApps { get; set; }

    internal ImeSettings() {
        Format = 1; InputMode = "Auto"; Keyboard = "Dubeolsik"; SwitchKind = "SingleShot";
        Sensitivity = "balanced"; SemicolonShortcut = LearnChoices = ShiftSpace = CapsLock =
            HangulKey = RightAlt = PauseKey = CorrectionKeys = AutoLock = true;
        Autocorrect = AutoSpacing = SpaceUndo = Lookback = true;
        ExcludedApps = new string[0];
    }

    /// <summary>
    /// The JSON is checked twice. JavaScriptSerializer rejects bad syntax and nesting deeper than
    /// 8. The DataContract JSON reader then maps it to XML elements, whose type attributes drive
    /// the field-by-field checks.
    /// </summary>
    internal static ImeSettings Parse(byte[] bytes) {
        if (bytes == null || bytes.Length > MaxBytes)
            throw new FormatException("설정 파일은 64 KiB 이하여야 합니다.");
        string text = Utf8.GetString(bytes);
        // A leading BOM is dropped, and canonical is re-encoded without it, so the XML reader sees
        // the same text that passed the first check.
        if (text.StartsWith("\uFEFF", StringComparison.Ordinal)) text = text.Substring(1);
        // The parsed object is discarded; only the exception thrown on invalid JSON matters.
        new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 8 }.DeserializeObject(text);
        byte[] canonical = Utf8.GetBytes(text);
        var quotas = new XmlDictionaryReaderQuotas { MaxDepth = 8, MaxStringContentLength = MaxBytes, MaxArrayLength = MaxBytes,
            MaxBytesPerRead = MaxBytes, MaxNameTableCharCount = MaxBytes };
        XElement root; using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(canonical, quotas))
            root = XElement.Load(reader);
        if ((string)root.Attribute("type") != "object" || root.Attributes().Any(a => a.Name != "type"))
            throw new FormatException("설정은 JSON 객체여야 합니다.");
        var result = new ImeSettings();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (XElement field in root.Elements()) {
            // GetProperty matches names case-sensitively, so "inputMode" is unknown. The HashSet
            // catches a second "Keyboard" field.
            string name = field.Name.LocalName; PropertyInfo property = typeof(ImeSettings).GetProperty(name);
            if (field.Name.NamespaceName != "" || property == null || !names.Add(name) || field.Attributes().Any(a => a.Name != "type"))
                throw new FormatException("알 수 없거나 중복된 설정 항목입니다.");
            string type = (string)field.Attribute("type"); object value;
            // Only ExcludedApps is string[]. Its items must be at most 128 flat strings, and
            // nested arrays or objects fail on HasElements.
            if (property.PropertyType == typeof(string[]) && type == "array") {
                if (field.Elements().Count() > 128 || field.Elements().Any(e =>
                    e.Name != "item" || (string)e.Attribute("type") != "string" || e.HasElements ||
                    e.Attributes().Any(a => a.Name != "type")))
                    throw new FormatException("앱 제외 목록이 올바르지 않습니다.");
                value = field.Elements().Select(e => e.Value).ToArray();
            } else {
                // A JSON null, or a type mismatch such as "Strict": 1, matches no branch and
                // reaches the final throw.
                if (field.HasElements) throw new FormatException("설정 항목의 자료형이 올바르지 않습니다.");
                if (property.PropertyType == typeof(string) && type == "string") value = field.Value;
                else if (property.PropertyType == typeof(bool) && type == "boolean" &&
                         (field.Value == "true" || field.Value == "false")) value = field.Value == "true";
                else if (property.PropertyType == typeof(int) && type == "number") {
                    // NumberStyles.None allows digits only, so "1" parses while "-1", "1.0" and
                    // exponents fail, as do values beyond int range.
                    int number; if (!int.TryParse(field.Value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        throw new FormatException("설정 버전은 정수여야 합니다."); value = number;
                } else throw new FormatException("설정 항목의 자료형이 올바르지 않습니다.");
            }
            property.SetValue(result, value, null);
        }
        // Ranges are checked after all fields are set, so a file without Format passes with the
        // default 1.
        result.Validate();
        return result;
    }

    /// <summary>
    /// Parse and Serialize both call Validate, so a loaded file and a value about to be written
    /// meet the same rules, and every failure is a FormatException.
    /// </summary>
    internal void Validate() {
        if (Format != 1) throw new FormatException("지원하지 않는 설정 버전입니다.");
        if (!new[] { "Auto", "Korean", "English" }.Contains(InputMode)) throw new FormatException("입력 모드를 확인해 주세요.");
        if (!new[] { "Dubeolsik", "Sebeolsik390", "SebeolsikFinal" }.Contains(Keyboard)) throw new FormatException("자판을 확인해 주세요.");
        if (!new[] { "SingleShot", "Cycle", "Toggle", "Hybrid" }.Contains(SwitchKind)) throw new FormatException("전환 방식을 확인해 주세요.");
        if (!new[] { "conservative", "balanced", "aggressive" }.Contains(Sensitivity)) throw new FormatException("감도를 확인해 주세요.");
        if (ExcludedApps == null || ExcludedApps.Length > 128) throw new FormatException("제외 앱은 128개까지 지정할 수 있습니다.");
        foreach (string app in ExcludedApps) {
            try {
                // Length above 4 rejects a bare ".exe", while "a.exe" (length 5) passes. The 255
                // limit skips low surrogates, so each surrogate pair counts once, and 1020 bounds
                // the UTF-8 size.
                if (app == null || app.Length <= 4 || Utf8.GetByteCount(app) > 1020 ||
                    app.Count(c => !char.IsLowSurrogate(c)) > 255 || app.Trim() != app ||
                    !app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    app.Any(c => char.IsControl(c) || @"\/:*?""<>|".IndexOf(c) >= 0))
                    throw new FormatException("제외 앱에는 경로 없이 실행 파일 이름만 적어 주세요. 예: code.exe");
                // The normalized string is unused; the call only throws on invalid code points.
                // That ArgumentException, like an encoding error from GetByteCount, becomes a
                // FormatException.
                app.Normalize(NormalizationForm.FormC);
            } catch (ArgumentException) { throw new FormatException("제외 앱 이름의 유니코드 표기를 확인해 주세요."); }
        }
    }

    internal byte[] Serialize() {
        Validate();
        string json = new JavaScriptSerializer().Serialize(this);
        // Each false flag is added by cutting the closing brace and re-adding it. With Lookback
        // false, for example, the text ends ...,"Lookback":false}. True flags are omitted and come
        // back true from the defaults.
        foreach (var field in new[] { new KeyValuePair<string,bool>("AutoLock", AutoLock),
                new KeyValuePair<string,bool>("Autocorrect", Autocorrect), new KeyValuePair<string,bool>("AutoSpacing", AutoSpacing),
                new KeyValuePair<string,bool>("SpaceUndo", SpaceUndo), new KeyValuePair<string,bool>("Lookback", Lookback) })
            if (!field.Value) json = json.Substring(0, json.Length - 1) + ",\"" + field.Key + "\":false}";
        byte[] bytes = Utf8.GetBytes(json);
        // The size is checked after encoding because multi-byte characters make the byte count
        // larger than the character count.
        if (bytes.Length > MaxBytes) throw new FormatException("설정 파일은 64 KiB 이하여야 합니다.");
        return bytes;
    }
}

/// <summary>
/// Value is null whenever Error is set. A null Fingerprint means the file could not be read, which
/// makes Save refuse; "missing" means there was no file.
/// </summary>
internal sealed class ImeSettingsSnapshot {
    internal ImeSettings Value; internal string Fingerprint; internal string Error; internal string BackupPath;
    internal string Warning;
}
/// <summary>
/// Deriving from IOException lets file-error handlers catch a conflict too. Save's own handler
/// rethrows it, since no backup has been chosen when it is thrown.
/// </summary>
internal sealed class ImeSettingsConflictException : IOException {
    internal ImeSettingsConflictException()
        : base("다른 창에서 설정을 변경했습니다. 다시 읽기 후 변경해 주세요.") { }
}
internal static class ImeSettingsStore {
    internal static string DefaultPath {
        get { return Path.Combine(DataFolder.Location, "tsf-settings.json"); }
    }
    /// <summary>
    /// The file is opened with read, write and delete sharing so another process can replace it
    /// during the read. Returns null when the file or its folder is absent.
    /// </summary>
    private static byte[] Read(string path) {
        try {
            using (FileStream source = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // The length is checked before reading and again while copying, because the file
                // can grow in between.
                if (source.Length > ImeSettings.MaxBytes)
                    throw new FormatException("설정 파일이 64 KiB를 초과합니다.");
                using (MemoryStream target = new MemoryStream()) {
                    var block = new byte[4096]; int read;
                    while ((read = source.Read(block, 0, block.Length)) != 0) {
                        if (target.Length + read > ImeSettings.MaxBytes)
                            throw new FormatException("설정 파일이 64 KiB를 초과합니다.");
                        target.Write(block, 0, read);
                    }
                    return target.ToArray();
                }
            }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Returns the SHA-256 of the exact bytes as 64 uppercase hex digits. "missing" stands for no
    /// file, so creating the file also counts as a change.
    /// </summary>
    private static string Fingerprint(byte[] bytes) {
        if (bytes == null) return "missing";
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    /// <summary>
    /// Read, parse and access failures are returned in Error instead of thrown; any other exception
    /// propagates.
    /// </summary>
    internal static ImeSettingsSnapshot Load(string path) {
        var result = new ImeSettingsSnapshot();
        try {
            byte[] bytes = Read(path); result.Fingerprint = Fingerprint(bytes);
            // A lock or .previous file left by an earlier save shows the settings file once
            // existed. Its absence is therefore reported rather than silently replaced by
            // defaults. Fingerprint stays "missing", so Save can still write.
            if (bytes == null && (MarkerExists(path + ".lock") || MarkerExists(path + ".previous")))
                throw new FormatException("설정 파일이 사라졌습니다. 보관 파일을 선택해 복원하거나 기본값을 저장해 주세요. 복구 전에는 입력기가 키를 통과시킵니다.");
            result.Value = bytes == null ? new ImeSettings() : ImeSettings.Parse(bytes);
        } catch (Exception error) {
            if (!(error is IOException || error is UnauthorizedAccessException || error is FormatException ||
                error is XmlException || error is ArgumentException || error is InvalidOperationException ||
                error is System.Runtime.Serialization.SerializationException)) throw;
            // Read failures clear Fingerprint so Save refuses. A parse failure keeps it, so a
            // malformed file can be overwritten.
            if (error is IOException || error is UnauthorizedAccessException) result.Fingerprint = null;
            result.Error = "설정 파일을 읽지 못했습니다. 파일은 변경하지 않았습니다. " + error.Message;
        }
        return result;
    }
    private static bool MarkerExists(string path) {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// When the file is absent, it is created with defaults. Otherwise, under the lock, confirms
    /// the file still matches what Load saw and still parses, then reapplies the read grant. The
    /// lock file is not deleted afterwards.
    /// </summary>
    internal static ImeSettingsSnapshot PrepareUser(string path) {
        path = Path.GetFullPath(path);
        ImeSettingsSnapshot loaded = Load(path);
        if (loaded.Error != null || loaded.Value == null) throw new IOException(loaded.Error ?? "설정을 확인할 수 없습니다.");
        if (loaded.Fingerprint == "missing") return Save(path, loaded.Value, loaded.Fingerprint, false);
        bool created; using (var ignored = Lock(path + ".lock", out created)) {
            byte[] bytes = Read(path); if (Fingerprint(bytes) != loaded.Fingerprint) throw new ImeSettingsConflictException();
            ImeSettings.Parse(bytes); return Published(path, bytes, null, ImeSharedAccess.GrantSettingsRead);
        }
    }
    /// <summary>
    /// Unlike Load, a missing or malformed file throws instead of yielding defaults.
    /// </summary>
    internal static ImeSettings ReadRecovery(string path) {
        byte[] bytes = Read(path);
        if (bytes == null) throw new FileNotFoundException("복원할 설정 파일을 찾지 못했습니다.", path);
        return ImeSettings.Parse(bytes);
    }
    /// <summary>
    /// Only parse-type exceptions count as malformed; I/O and other errors propagate.
    /// </summary>
    private static bool IsMalformed(byte[] bytes) {
        try { ImeSettings.Parse(bytes); return false; }
        catch (Exception error) {
            if (!(error is FormatException || error is XmlException || error is ArgumentException ||
                error is InvalidOperationException || error is System.Runtime.Serialization.SerializationException)) throw;
            return true;
        }
    }
    /// <summary>
    /// The lock file is opened with delete sharing only. While one holder keeps it open, any other
    /// open fails with a sharing error and is retried: 11 attempts with 25 ms pauses, about 250 ms,
    /// before the IOException escapes. created is true only when this call made the file.
    /// </summary>
    private static FileStream Lock(string path, out bool created) {
        created = false;
        for (int attempt = 0; ; attempt++)
            try {
                try {
                    var result = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete);
                    created = true; return result;
                }
                catch (IOException error) {
                    // The low 16 bits hold the Win32 error; 80 and 183 are the file-exists codes,
                    // so an existing lock file is opened instead.
                    int hr = error.HResult & 0xffff;
                    if (hr != 80 && hr != 183) throw;
                    return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
                }
            } catch (IOException) { if (attempt >= 10) throw; Thread.Sleep(25); }
    }
    /// <summary>
    /// The value is reparsed from the exact bytes on disk, so the value and fingerprint agree. A
    /// failed grant only sets Warning, because the file is already saved.
    /// </summary>
    private static ImeSettingsSnapshot Published(string path, byte[] bytes, string backup, Action<string> grantRead) {
        var result = new ImeSettingsSnapshot {
            Value = ImeSettings.Parse(bytes), Fingerprint = Fingerprint(bytes), BackupPath = backup
        };
        try { grantRead(path); } catch (Exception error) {
            if (!(error is IOException || error is UnauthorizedAccessException || error is System.Security.SecurityException)) throw;
            result.Warning = "설정 파일은 저장했지만 일부 Windows 앱의 읽기 권한 설정을 완료하지 못했습니다. 다시 저장해 주세요. "
                + error.Message;
        }
        return result;
    }
    /// <summary>
    /// expected is the fingerprint from the caller's snapshot, and the write goes ahead only if the
    /// file on disk still hashes to it while the lock is held.
    /// </summary>
    internal static ImeSettingsSnapshot Save(string path, ImeSettings value, string expected, bool restoring = false, Action<string> grantRead = null) {
        if (expected == null) throw new IOException("현재 파일을 확인할 수 없어 저장하지 않았습니다.");
        if (grantRead == null) grantRead = ImeSharedAccess.GrantSettingsRead;
        // Serializing before the lock means invalid settings fail without touching any file.
        byte[] bytes = value.Serialize(); path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        bool created;
        using (var ignored = Lock(path + ".lock", out created)) {
            byte[] previous = Read(path); string temp = null; bool published = false; string backup = null;
            try {
                if (Fingerprint(previous) != expected) throw new ImeSettingsConflictException();
                // Identical bytes skip the write but still reapply the read grant.
                if (previous != null && previous.SequenceEqual(bytes)) return Published(path, bytes, null, grantRead);
                if (previous != null) {
                    // A malformed current file next to an existing .previous goes to a unique
                    // before-repair name, so .previous is not overwritten with it. A restore
                    // likewise keeps a unique before-restore copy.
                    bool corrupt = !restoring && MarkerExists(path + ".previous") && IsMalformed(previous);
                    backup = restoring || corrupt ? path + (restoring ? ".before-restore." : ".before-repair.")
                        + Guid.NewGuid().ToString("N") + ".json" : path + ".previous";
                }
                // The temp file sits beside the target, so Move and Replace stay within one
                // folder. Flush(true) pushes it to disk before it is published.
                temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                }
                grantRead(temp);
                // Move is used when there is no earlier file, since Replace needs an existing
                // destination. Replace keeps the old content under backup.
                if (previous == null) File.Move(temp, path); else File.Replace(temp, path, backup);
                published = true;
                return Published(path, bytes, backup, grantRead);
            } catch (IOException error) {
                // If the old file reached backup but the new one was not published, the message
                // names the backup so it can be restored.
                if (backup != null && !File.Exists(path) && File.Exists(backup))
                    throw new IOException("현재 설정 파일을 확인할 수 없습니다. 보관된 원본: " + backup + "\n파일에서 복원으로 선택해 주세요.", error);
                throw;
            } finally {
                // A temp file is kept when an earlier file existed but the target is now missing,
                // so the new content stays on disk.
                try { if (temp != null && (previous == null || File.Exists(path)) && File.Exists(temp)) File.Delete(temp); }
                finally { if (created && previous == null && !published && !MarkerExists(path) && !MarkerExists(path + ".previous")) File.Delete(path + ".lock"); }
            }
        }
    }
}

internal static class ImeSharedAccess {
    /// <summary>
    /// Adds an allow rule with read-only rights for S-1-15-2-1, the well-known
    /// all-application-packages SID. Directories and reparse points are refused before the ACL is
    /// touched.
    /// </summary>
    internal static void GrantSettingsRead(string path) {
        if (Type.GetType("Mono.Runtime") != null) return;   // Mono: no file ACLs, nothing to grant
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("설정 읽기 권한은 일반 파일에만 부여할 수 있습니다.");
        FileSecurity security = File.GetAccessControl(path, AccessControlSections.Access);
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-15-2-1"),
            FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes |
            FileSystemRights.ReadPermissions | FileSystemRights.Synchronize, AccessControlType.Allow));
        File.SetAccessControl(path, security);
    }
    /// <summary>
    /// Creates the named mutex already owned by the caller, and created reports whether it is new.
    /// The current user, SYSTEM and Administrators get full control, while app packages get only
    /// Synchronize, which lets them wait on it but not modify it.
    /// </summary>
    internal static Mutex CreateTrayMutex(string name, out bool created) {
        if (Type.GetType("Mono.Runtime") != null) return MonoTrayMutex(name, out created);
        var security = new MutexSecurity();
        using (var user = WindowsIdentity.GetCurrent())
            security.AddAccessRule(new MutexAccessRule(user.User, MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            MutexRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier("S-1-15-2-1"),
            MutexRights.Synchronize, AccessControlType.Allow));
        return new Mutex(true, name, out created, security);
    }
    /// <summary>
    /// Mono's named mutexes are seen by one process only, so an exclusive flock on a file named
    /// after the mutex tells whether another tray runs. The lock lives as long as the process.
    /// </summary>
    private static Mutex MonoTrayMutex(string name, out bool created) {
        trayLock = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        created = flock((int)trayLock.SafeFileHandle.DangerousGetHandle(), 6) == 0;   // LOCK_EX | LOCK_NB
        return new Mutex(true, name);
    }
    private static FileStream trayLock;
    [System.Runtime.InteropServices.DllImport("libc")] private static extern int flock(int descriptor, int operation);
}

internal static class DataFolder {
    private static readonly string Root =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    internal static readonly string Location = Path.Combine(Root, "Dadeum");
    /// <summary>
    /// The folders are checked in this order, and only the first existing one is migrated.
    /// </summary>
    private static readonly string[] Legacy = { "Hanautomata", "HanFlow" };

    internal static string Migrate() { return Migrate(Root); }
    /// <summary>
    /// Returns the migrated folder's name, or null when nothing was copied or an I/O, access or
    /// invalid-operation error occurred. Copying into a uniquely named sibling and then moving it
    /// means the target folder appears only once the copy is complete.
    /// </summary>
    internal static string Migrate(string root) {
        string target = Path.Combine(root, "Dadeum");
        try {
            if (Directory.Exists(target)) return null;   // 이미 새 버전이 한 번 실행됨
            foreach (string old in Legacy) {
                string source = Path.Combine(root, old);
                // Reparse-point folders are skipped, so a linked folder is never followed.
                if (Directory.Exists(source) && (File.GetAttributes(source) & FileAttributes.ReparsePoint) == 0) {
                    string temp = Path.Combine(root, "Dadeum.migrating-" + Guid.NewGuid().ToString("N"));
                    try {
                        var skipped = new List<string>();
                        // The first pass stops at any error. On IOException the partial copy is
                        // deleted and a second pass skips files that fail, listing their paths. An
                        // access error in the first pass reaches the outer handler and ends with
                        // null.
                        try { Copy(source, temp, 0, null); }
                        catch (IOException) {   // 파일 읽기 권한 등 부분 오류는 건너뜀
                            Directory.Delete(temp, true);
                            Copy(source, temp, 0, skipped);
                        }
                        if (skipped.Count > 0)
                            File.WriteAllLines(Path.Combine(temp, "migration-skipped.txt"), skipped.ToArray());
                        // If the target appeared in the meantime, Move throws and the outer
                        // handler returns null, while the finally block removes the leftover temp
                        // folder.
                        Directory.Move(temp, target);
                    } finally {
                        try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    string settings = Path.Combine(target, "tsf-settings.json");
                    // The copied settings file gets the same read grant that Save applies.
                    if (File.Exists(settings)) ImeSharedAccess.GrantSettingsRead(settings);
                    return old;   // 기존 폴더는 보존합니다
                }
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (InvalidOperationException) { }
        return null;
    }
    /// <summary>
    /// Copies without overwriting and skips reparse-point files and folders. Depth starts at 0, so
    /// files up to four folder levels below the source are copied and deeper folders are dropped.
    /// With skipped null, any copy error propagates.
    /// </summary>
    private static void Copy(string source, string target, int depth, List<string> skipped) {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source)) {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) {
                try { File.Copy(file, Path.Combine(target, Path.GetFileName(file)), false); }
                catch (IOException) { if (skipped == null) throw; skipped.Add(file); }
                catch (UnauthorizedAccessException) { if (skipped == null) throw; skipped.Add(file); }
            }
        }
        if (depth >= 4) return;
        foreach (string dir in Directory.GetDirectories(source))
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0)
                Copy(dir, Path.Combine(target, Path.GetFileName(dir)), depth + 1, skipped);
    }
}
}
