/*
 * Registers this program to start at the user's logon through a Windows scheduled task, checks how
 * that task is set up, and runs a sync helper process that exchanges the word file and portable
 * settings through a shared folder. StartupRegistration.Current takes a single operation, reads
 * the task through an IStartupTasks, then registers or deletes it and clears the older Run values
 * and tasks. It returns a StartupStatus, which Command writes as JSON to a report file. StartupLog
 * keeps a small rotating text log of failed registrations. SyncRunner runs the helper on a pool
 * thread and moves the result back to the dashboard's UI thread, where the new words and settings
 * are applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace Dadeum
{
    internal sealed class StartupRegistration
    {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER, read and cleaned for the older value names in
        /// LegacyRunNames.
        /// </summary>
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Older scheduled tasks are named with this prefix and the user's SID, for example the
        /// prefix followed by "S-1-5-21-…".
        /// </summary>
        internal const string LegacyTaskPrefix = "Hanautomata-";
        /// <summary>
        /// The Task Scheduler XML namespace; Namespaces binds it to the "t" prefix that every XPath
        /// in Value and Read relies on.
        /// </summary>
        private const string Namespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        private readonly IStartupTasks tasks;
        private readonly string executable;
        private readonly string sid;
        internal string TaskName { get; private set; }

        internal StartupRegistration(IStartupTasks tasks, string executable, string sid, string taskName = null)
        {
            this.tasks = tasks;
            // The full path is stored because Read compares it, ignoring case, against the Command
            // and WorkingDirectory in the task XML; a relative path would never match.
            this.executable = Path.GetFullPath(executable);
            this.sid = sid;
            // With no name given, the task name carries the SID, so each Windows user gets a
            // separate task.
            TaskName = taskName ?? ("Dadeum-" + sid);
        }

        static readonly string[] LegacyRunNames = { "Hanautomata", "HanFlow" };

        internal static bool LegacyEnabled(string name)
        {
            // A Run value counts as present only if it is a non-blank string; a missing key or
            // value means off.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                if (run == null || string.IsNullOrWhiteSpace(run.GetValue(name) as string)) return false;

            // Both the 64-bit and 32-bit StartupApproved lists are checked, and if either one
            // marks the name as off, the entry counts as disabled.
            foreach (var approved in new[] { "Run", "Run32" })
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + approved))
            {
                var state = key == null ? null : key.GetValue(name) as byte[];
                // A set low bit in the first byte counts as switched off; an empty or missing byte
                // array leaves the Run value in force.
                if (state != null && state.Length > 0 && (state[0] & 1) != 0) return false;
            }
            return true;
        }

        internal static bool LegacyRunEnabled()
        {
            // True if any one of the older Run names is still active.
            return LegacyRunNames.Any(LegacyEnabled);
        }

        internal static void RemoveLegacy()
        {
            // The key is opened writable; passing false to DeleteValue makes a missing name a
            // no-op rather than an exception.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null)
                    foreach (var name in LegacyRunNames) run.DeleteValue(name, false);
        }

        internal bool LegacyTaskOn()
        {
            // The run time and result are read only to satisfy the interface; a null XML means
            // there is no older task for this SID.
            var xml = tasks.Read(LegacyTaskPrefix + sid, out _, out _);
            if (xml == null) return false;
            var doc = Parse(xml);
            // Only the literal text "false" turns the task off, so a missing Enabled element
            // counts as on, both for the task and for its logon trigger.
            return Value(doc, "t:Settings/t:Enabled", "") != "false"
                && Value(doc, "t:Triggers/t:LogonTrigger/t:Enabled", "") != "false";
        }

        internal void RemoveLegacyTask()
        {
            tasks.Delete(LegacyTaskPrefix + sid);
        }

        static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            // Task XML uses a default namespace, so an unprefixed XPath would match nothing; the
            // "t" prefix maps onto it.
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("t", Namespace);
            return ns;
        }

        static XmlDocument Parse(string xml)
        {
            // The parser rejects any document that carries a DTD and resolves no external
            // references, so task XML is loaded only as plain markup.
            var doc = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc.Load(reader);
            return doc;
        }

        static string Value(XmlDocument doc, string path, string defaultValue = "")
        {
            // Paths are given relative to the Task root, for example "t:Settings/t:Enabled"; a
            // missing node returns defaultValue, which lets Read decide how an absent element
            // counts.
            var node = doc.SelectSingleNode("/t:Task/" + path, Namespaces(doc));
            return node == null ? defaultValue : node.InnerText;
        }

        bool SameUser(string value)
        {
            // Accepts the raw SID, or an account name that Windows can translate to that SID;
            // names that can't be mapped, and names the caller may not look up, count as a
            // different user.
            if (value == sid) return true;
            if (string.IsNullOrEmpty(value)) return false;
            try { return new NTAccount(value).Translate(typeof(SecurityIdentifier)).Value == sid; }
            catch (IdentityNotMappedException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Every value written here is checked again by Read's canonical test, so a change to one
        /// must be made in the other as well, or Enable will register a task and then throw because
        /// Read finds it unhealthy.
        /// </summary>
        internal string BuildXml()
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("Task", Namespace);
                writer.WriteAttributeString("version", "1.2");
                writer.WriteStartElement("RegistrationInfo");
                writer.WriteElementString("Description", "Dadeum: start 15 seconds after this user signs in.");
                writer.WriteEndElement();
                writer.WriteStartElement("Triggers");
                writer.WriteStartElement("LogonTrigger");
                writer.WriteElementString("Enabled", "true");
                writer.WriteElementString("UserId", sid);
                // An ISO 8601 duration that delays the start by 15 seconds after logon, matching
                // the description above.
                writer.WriteElementString("Delay", "PT15S");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Principals");
                writer.WriteStartElement("Principal");
                writer.WriteAttributeString("id", "CurrentUser");
                // The principal uses the same SID as the trigger and runs with the interactive
                // token at least privilege, so the program starts in the user's own session
                // without elevation.
                writer.WriteElementString("UserId", sid);
                writer.WriteElementString("LogonType", "InteractiveToken");
                writer.WriteElementString("RunLevel", "LeastPrivilege");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Settings");
                // IgnoreNew leaves a running instance alone when the trigger fires again.
                writer.WriteElementString("MultipleInstancesPolicy", "IgnoreNew");
                writer.WriteElementString("DisallowStartIfOnBatteries", "false");
                writer.WriteElementString("StopIfGoingOnBatteries", "false");
                writer.WriteElementString("AllowHardTerminate", "false");
                writer.WriteElementString("StartWhenAvailable", "true");
                writer.WriteElementString("RunOnlyIfNetworkAvailable", "false");
                writer.WriteStartElement("IdleSettings");
                writer.WriteElementString("StopOnIdleEnd", "false");
                writer.WriteElementString("RestartOnIdle", "false");
                writer.WriteEndElement();
                writer.WriteElementString("AllowStartOnDemand", "true");
                writer.WriteElementString("Enabled", "true");
                writer.WriteElementString("Hidden", "false");
                writer.WriteElementString("RunOnlyIfIdle", "false");
                writer.WriteElementString("WakeToRun", "false");
                // PT0S sets no execution time limit, so Task Scheduler won't stop the long-running
                // tray process.
                writer.WriteElementString("ExecutionTimeLimit", "PT0S");
                writer.WriteStartElement("RestartOnFailure");
                // Retry the startup action up to three times, a minute apart.
                writer.WriteElementString("Interval", "PT1M");
                writer.WriteElementString("Count", "3");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("Actions");
                writer.WriteAttributeString("Context", "CurrentUser");
                writer.WriteStartElement("Exec");
                writer.WriteElementString("Command", executable);
                // These exact arguments are what Read requires for the task to count as canonical.
                writer.WriteElementString("Arguments", "--background --autostart");
                writer.WriteElementString("WorkingDirectory", Path.GetDirectoryName(executable));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            return builder.ToString();
        }

        internal StartupStatus Read()
        {
            DateTime lastRun;
            int result;
            // lastRun and result come from the scheduler whether or not the task exists.
            var xml = tasks.Read(TaskName, out lastRun, out result);
            var status = new StartupStatus
            {
                TaskName = TaskName,
                Registered = xml != null,
                Healthy = true,
                LastRun = lastRun.Year > 2000 ? lastRun.ToString("o") : null,
                LastResult = result,
                LogPath = StartupLog.FilePath
            };
            // With no task, the status says not registered, counts as healthy and has a short
            // "off" detail.
            if (xml == null)
            {
                status.Detail = "꺼짐";
                return status;
            }
            var doc = Parse(xml);
            // settingsOn is the user-level switch: the task or its trigger turned off in Task
            // Scheduler, with no other change.
            var settingsOn = Value(doc, "t:Settings/t:Enabled", "") != "false"
                && Value(doc, "t:Triggers/t:LogonTrigger/t:Enabled", "") != "false";
            var actions = doc.SelectNodes("/t:Task/t:Actions/*", Namespaces(doc)).Count;
            var triggers = doc.SelectNodes("/t:Task/t:Triggers/*", Namespaces(doc)).Count;
            // The task is canonical only with exactly one action and one trigger and every field
            // below matching BuildXml. Where the default is the expected value, such as RunLevel,
            // RunOnlyIfNetworkAvailable, RunOnlyIfIdle and AllowStartOnDemand, a missing element
            // passes; where the default is "", a missing element fails.
            var canonical = actions == 1
                && triggers == 1
                && string.Equals(Value(doc, "t:Actions/t:Exec/t:Command", ""), executable, StringComparison.OrdinalIgnoreCase)
                && Value(doc, "t:Actions/t:Exec/t:Arguments", "") == "--background --autostart"
                && string.Equals(Value(doc, "t:Actions/t:Exec/t:WorkingDirectory", ""), Path.GetDirectoryName(executable), StringComparison.OrdinalIgnoreCase)
                && SameUser(Value(doc, "t:Principals/t:Principal/t:UserId", ""))
                && Value(doc, "t:Principals/t:Principal/t:LogonType", "") == "InteractiveToken"
                && Value(doc, "t:Principals/t:Principal/t:RunLevel", "LeastPrivilege") == "LeastPrivilege"
                && SameUser(Value(doc, "t:Triggers/t:LogonTrigger/t:UserId", ""))
                && Value(doc, "t:Triggers/t:LogonTrigger/t:Delay", "") == "PT15S"
                && Value(doc, "t:Settings/t:DisallowStartIfOnBatteries", "") == "false"
                && Value(doc, "t:Settings/t:StopIfGoingOnBatteries", "") == "false"
                && Value(doc, "t:Settings/t:ExecutionTimeLimit", "") == "PT0S"
                && Value(doc, "t:Settings/t:MultipleInstancesPolicy", "") == "IgnoreNew"
                && Value(doc, "t:Settings/t:RunOnlyIfNetworkAvailable", "false") == "false"
                && Value(doc, "t:Settings/t:RunOnlyIfIdle", "false") == "false"
                && Value(doc, "t:Settings/t:StartWhenAvailable", "") == "true"
                && Value(doc, "t:Settings/t:AllowStartOnDemand", "true") == "true"
                && Value(doc, "t:Settings/t:RestartOnFailure/t:Count", "") == "3"
                && Value(doc, "t:Settings/t:RestartOnFailure/t:Interval", "") == "PT1M";
            status.Healthy = canonical;
            // A task switched off by the user is still healthy but not enabled; a task that isn't
            // canonical is neither, whatever its Enabled flags say.
            status.Enabled = settingsOn && canonical;
            // The healthy and enabled text repeats the schedule from BuildXml: run 15 seconds
            // after login, with up to 3 retries one minute apart.
            status.Detail = !canonical ? "등록 복구 필요"
                : settingsOn ? "로그인 15초 뒤 실행 · 실패 시 1분 간격으로 최대 3회 재시도"
                : "Windows 작업 스케줄러에서 꺼짐";
            return status;
        }

        internal StartupStatus Enable()
        {
            // The task would point at this path, so a missing file stops things before anything is
            // registered.
            if (!File.Exists(executable))
                throw new FileNotFoundException("자동 시작 실행 파일을 찾을 수 없습니다.", executable);
            tasks.Register(TaskName, BuildXml(), sid);
            // Registration is checked by reading the task back; if Read finds it not canonical or
            // not enabled, the IOException is raised after the task has been written.
            var status = Read();
            if (!status.Enabled) throw new IOException("자동 시작 등록을 확인하지 못했습니다.");
            return status;
        }

        internal StartupStatus Disable()
        {
            // Delete is called whether or not the task exists; the returned status then shows it
            // as unregistered.
            tasks.Delete(TaskName);
            return Read();
        }

        internal static StartupStatus Current(string executable, string operation)
        {
            // The SID of the process's own Windows identity picks both the task name and the older
            // task name.
            string sid;
            // Mono has no Windows SID; the Unix user id stands in, as S-1-22-1-<uid>.
            try { sid = WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { sid = "S-1-22-1-" + WindowsIdentity.GetCurrent().Token; }
            using (var live = new WindowsStartupTasks())
            {
                var registration = new StartupRegistration(live, executable, sid);
                var status = registration.Read();
                var legacy = LegacyRunEnabled() || registration.LegacyTaskOn();
                // "enable" always rewrites the task. "migrate" registers it only when there is no
                // task yet and an older entry is active; for example, an enabled HanFlow Run value
                // with no Dadeum task leads to Enable followed by removal of both older forms.
                if (operation == "enable" || (operation == "migrate" && !status.Registered && legacy))
                {
                    // Older entries are removed only after Enable returns, so a failed
                    // registration leaves the old startup path in place.
                    status = registration.Enable();
                    RemoveLegacy();
                    registration.RemoveLegacyTask();
                }
                else if (operation == "disable") { status = registration.Disable(); RemoveLegacy(); registration.RemoveLegacyTask(); }
                else if (operation != "status" && operation != "migrate")
                    throw new ArgumentException("startup operation must be enable, disable, status or migrate");
                // A migrate that finds an existing healthy task still clears the older entries, so
                // running migrate again finishes an earlier partial cleanup.
                if (operation == "migrate" && status.Registered && status.Healthy)
                { RemoveLegacy(); registration.RemoveLegacyTask(); }
                // Checked again after any changes, so the detail notes older entries that survive,
                // for example from a migrate whose existing task is unhealthy.
                status.LegacyEnabled = LegacyRunEnabled() || registration.LegacyTaskOn();
                if (status.LegacyEnabled) status.Detail += " · 이전 Run 등록 남음";
                return status;
            }
        }

        /// <summary>
        /// Returns 0 with the serialized StartupStatus in reportPath, or 1 with a JSON object
        /// holding only the error message.
        /// </summary>
        internal static int Command(string executable, string operation, string reportPath)
        {
            try
            {
                var status = Current(executable, operation);
                File.WriteAllText(reportPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status));
                return 0;
            }
            catch (Exception error)
            {
                // Failures of a plain status query aren't logged; only changing operations write
                // to startup.log.
                if (operation != "status") StartupLog.Write("registration-failed", operation, error);
                try { File.WriteAllText(reportPath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { Error = error.Message })); }
                catch { }
                return 1;
            }
        }
    }
    internal static class StartupLog
    {
        /// <summary>
        /// The path is built on every access, under the user's local application data folder.
        /// </summary>
        internal static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dadeum", "startup.log"); } }

        internal static void Write(string state, string mode, Exception error)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var file = new FileInfo(FilePath);
                // At 65536 bytes or more, the log is copied over any earlier ".previous" file and
                // then emptied, so at most two files of about that size are kept.
                if (file.Exists && file.Length >= 65536)
                {
                    File.Copy(FilePath, FilePath + ".previous", true);
                    File.WriteAllText(FilePath, "");
                }
                // A line looks like "<ISO time> pid=1234 registration-failed mode=enable
                // error=IOException hresult=80070005", where the HResult is 8 uppercase hex
                // digits.
                var line = DateTimeOffset.Now.ToString("o") + " pid=" + Process.GetCurrentProcess().Id + " " + state + " mode=" + mode
                    + (error == null ? "" : " error=" + error.GetType().Name + " hresult=" + error.HResult.ToString("X8"))
                    + Environment.NewLine;
                File.AppendAllText(FilePath, line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
    }

    /// Runs the bundled dadeum-sync helper on a worker thread.
    internal sealed class SyncRunner
    {
        readonly string helper;
        readonly string wordsPath;
        readonly Settings settings;
        readonly PreferenceStore store;
        readonly TrayApplication app;
        /// <summary>
        /// gate guards running, so that only one helper run is in flight at a time.
        /// </summary>
        readonly object gate = new object();
        bool running;

        /// <summary>
        /// Status and LastRun are set only in the callback that RunAsync marshals onto the
        /// dashboard's thread.
        /// </summary>
        internal string Status = "";
        internal DateTime? LastRun;

        internal SyncRunner(TrayApplication app, Settings settings, PreferenceStore store, string wordsPath)
            : this(app, settings, store, wordsPath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dadeum-sync.exe"))
        { }

        internal SyncRunner(TrayApplication app, Settings settings, PreferenceStore store,
            string wordsPath, string helper)
        {
            this.app = app;
            this.settings = settings;
            this.store = store;
            this.wordsPath = wordsPath;
            this.helper = helper;
        }

        internal bool Available { get { return File.Exists(helper); } }

        /// <summary>
        /// SyncEnabled is compared with true, so an unset value counts as off, as does an empty
        /// folder.
        /// </summary>
        internal bool Enabled { get { return settings.SyncEnabled == true && !string.IsNullOrEmpty(settings.SyncFolder); } }

        /// Random once and then kept in the settings.
        internal string DeviceId
        {
            get
            {
                if (string.IsNullOrEmpty(settings.SyncDeviceId))
                {
                    // 8 random bytes become 16 lowercase hex characters, for example a byte 0x0a
                    // becomes "0a", and the result is saved so the ID stays the same across runs.
                    var bytes = new byte[8];
                    using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                    var sb = new StringBuilder();
                    foreach (var b in bytes) sb.Append(b.ToString("x2"));
                    settings.SyncDeviceId = sb.ToString();
                    settings.Save();
                }
                return settings.SyncDeviceId;
            }
        }

        /// <summary>
        /// Falls back to the machine name when no label is set.
        /// </summary>
        internal string Label { get { return string.IsNullOrEmpty(settings.SyncLabel) ? Environment.MachineName : settings.SyncLabel; } }

        internal List<Candidate> Candidates()
        {
            try
            {
                // Asks the helper for suggested folders under the user profile, with 5 seconds
                // allowed; any failure, including bad JSON or a missing helper, yields an empty
                // list.
                var json = Run(new[] { "--candidates", "--home", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }, 5000);
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                return serializer.Deserialize<List<Candidate>>(json) ?? new List<Candidate>();
            }
            catch { return new List<Candidate>(); }
        }

        internal string PortableSettingsJson()
        {
            // Only settings that have been set explicitly are written, so unset values stay out of
            // the payload rather than going out as nulls or defaults.
            var payload = new Dictionary<string, object>();
            if (settings.Sensitivity != null) payload["sensitivity"] = settings.Sensitivity;
            if (settings.SemicolonShortcut.HasValue) payload["semicolon"] = settings.SemicolonShortcut.Value;
            if (settings.AutoSpacing.HasValue) payload["autoSpacing"] = settings.AutoSpacing.Value;
            if (settings.AutoCorrect.HasValue) payload["autocorrect"] = settings.AutoCorrect.Value;
            if (settings.SpaceUndo.HasValue) payload["spaceUndo"] = settings.SpaceUndo.Value;
            if (settings.LearnChoices.HasValue) payload["learning"] = settings.LearnChoices.Value;
            if (settings.KeepAwakeSeconds.HasValue) payload["keepAwakeInterval"] = settings.KeepAwakeSeconds.Value;
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload);
        }

        /// <summary>
        /// The lowercase property names match the helper's JSON fields, because
        /// JavaScriptSerializer maps them by name.
        /// </summary>
        public sealed class Report
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public bool exported { get; set; }
            public int imported_words { get; set; }
            public int removed_words { get; set; }
            public int imported_settings { get; set; }
            public int skipped_files { get; set; }
            public bool words_changed { get; set; }
            public Dictionary<string, object> settings { get; set; }
            public List<Dictionary<string, object>> peers { get; set; }
        }

        internal int ApplyPortableSettings(Dictionary<string, object> merged)
        {
            // Returns how many settings actually changed; settings are saved only when that count
            // is above zero.
            if (merged == null) return 0;
            int applied = 0;
            object value;
            // Sensitivity counts only when it is a string that differs from the current value.
            if (merged.TryGetValue("sensitivity", out value) && value is string && (string)value != settings.Sensitivity)
            { settings.Sensitivity = (string)value; applied++; }
            applied += Take(merged, "semicolon", v => settings.SemicolonShortcut = v, settings.SemicolonShortcut);
            applied += Take(merged, "autoSpacing", v => settings.AutoSpacing = v, settings.AutoSpacing);
            applied += Take(merged, "autocorrect", v => settings.AutoCorrect = v, settings.AutoCorrect);
            applied += Take(merged, "spaceUndo", v => settings.SpaceUndo = v, settings.SpaceUndo);
            applied += Take(merged, "learning", v => settings.LearnChoices = v, settings.LearnChoices);
            // An unset interval is compared as 60, so a merged value of 60 leaves it unset and
            // isn't counted; only a value that deserialized as an int is taken.
            if (merged.TryGetValue("keepAwakeInterval", out value) && value is int && (int)value != (settings.KeepAwakeSeconds ?? 60))
            { settings.KeepAwakeSeconds = (int)value; applied++; }
            if (applied > 0) settings.Save();
            return applied;
        }

        /// <summary>
        /// Applies a boolean from the merged map only when it is a real bool that differs from the
        /// current value; an unset current value accepts any bool.
        /// </summary>
        static int Take(Dictionary<string, object> merged, string key, Action<bool> set, bool? current)
        {
            object value;
            if (!merged.TryGetValue(key, out value) || !(value is bool)) return 0;
            if (current.HasValue && current.Value == (bool)value) return 0;
            set((bool)value);
            return 1;
        }

        /// Describes the outcome in plain Korean.
        static string Describe(Report report, string reason)
        {
            var parts = new List<string>();
            // For example, 3 words received, my changes uploaded and 2 peers gives the time, the
            // reason, "단어 3개 받음 · 내 변경 올림" and "다른 기기 2대", joined with " · ".
            if (report.imported_words > 0) parts.Add("단어 " + report.imported_words + "개 받음");
            if (report.removed_words > 0) parts.Add("단어 " + report.removed_words + "개 지움");
            if (report.imported_settings > 0) parts.Add("설정 " + report.imported_settings + "개");
            if (report.exported) parts.Add("내 변경 올림");
            if (parts.Count == 0) parts.Add("바뀐 것 없음");
            var peers = report.peers == null ? 0 : report.peers.Count;
            var line = DateTime.Now.ToString("M/d HH:mm") + " " + reason + " · "
                + string.Join(" · ", parts)
                + " · " + (peers == 0 ? "다른 기기 없음" : "다른 기기 " + peers + "대");
            if (report.skipped_files > 0) line += " · 읽지 못한 파일 " + report.skipped_files;
            return line;
        }

        internal bool RunAsync(string reason, Action<string> done)
        {
            // Returns false with a message when sync is off or the helper is missing, and calls
            // done at once on the caller's thread.
            if (!Enabled || !Available)
            {
                if (done != null) done(Available ? "동기화가 꺼져 있거나 폴더가 없습니다." : "dadeum-sync.exe가 없습니다.");
                return false;
            }
            lock (gate)
            {
                // A second call while a run is in flight returns false and never calls done.
                if (running) return false;
                running = true;
            }
            // Folder, device ID, label and settings JSON are captured on the caller's thread;
            // DeviceId may create and save an ID here, before the worker starts.
            var folder = settings.SyncFolder;
            var device = DeviceId;
            var label = Label;
            var portable = PortableSettingsJson();
            ThreadPool.QueueUserWorkItem(delegate
            {
                string line;
                Report report = null;
                try
                {
                    // Pending changes are flushed first so the export is current.
                    store.FlushNow();
                    var settingsFile = Path.Combine(Settings.DirectoryPath, "sync-settings.tmp.json");
                    // The settings are passed through a file, written as UTF-8 without a BOM,
                    // rather than on the command line.
                    File.WriteAllText(settingsFile, portable, new UTF8Encoding(false));
                    // The helper gets 30 seconds to respond; its stdout has to be a Report in
                    // JSON.
                    var json = Run(new[] { "--folder", folder, "--words", wordsPath,
                        "--device", device, "--label", label, "--platform", "windows",
                        "--settings", settingsFile }, 30000);
                    report = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Report>(json);
                    if (report == null) throw new InvalidDataException("empty report");
                    line = report.ok ? Describe(report, reason)
                        : DateTime.Now.ToString("M/d HH:mm") + " 실패: " + report.error;
                }
                catch (Exception error)
                {
                    line = DateTime.Now.ToString("M/d HH:mm") + " 실패: " + error.Message;
                }
                // running is cleared before the UI callback is queued, so a new run may begin
                // while this result is still being applied.
                lock (gate) running = false;
                // Results are applied on the dashboard's thread, because reloading words and
                // applying settings touch state the UI uses.
                app.Dashboard.BeginInvoke(new Action(delegate
                {
                    if (report != null && report.ok)
                    {
                        // The word store is reloaded only when the helper says the word file
                        // changed; the application is refreshed only if applying the settings
                        // changed at least one.
                        if (report.words_changed) store.ReloadFromDisk();
                        if (report.imported_settings > 0 && ApplyPortableSettings(report.settings) > 0)
                            app.ApplySettings();
                        LastRun = DateTime.Now;
                    }
                    Status = line;
                    // The status line is saved to settings on every run, so failures are recorded
                    // too.
                    settings.SyncStatus = line;
                    settings.Save();
                    if (done != null) done(line);
                }));
            });
            return true;
        }

        string Run(string[] arguments, int timeoutMilliseconds)
        {
            var startInfo = new ProcessStartInfo(helper);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
            var builder = new StringBuilder();
            foreach (var argument in arguments)
            {
                // Each argument is quoted. Backslashes before a quote are doubled and the quote
                // escaped, and trailing backslashes are doubled so they don't escape the closing
                // quote; for example C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
                if (builder.Length > 0) builder.Append(' ');
                builder.Append('"').Append(System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1")).Append('"');
            }
            startInfo.Arguments = builder.ToString();
            using (var process = Process.Start(startInfo))
            {
                // Both streams are read in the background, so the timeout counts from the start
                // and a helper writing much to stderr doesn't block on a full pipe.
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardError.BaseStream.CopyToAsync(Stream.Null);
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    try { process.Kill(); } catch { }
                    throw new TimeoutException("dadeum-sync 응답 없음");
                }
                // Exit code 2 is an argument error; other non-zero codes still return the output
                // for the Report's ok and error fields to explain.
                if (process.ExitCode == 2) throw new InvalidOperationException("dadeum-sync 인자 오류");
                return output.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// One suggested sync folder, with a display label and a path, as returned by the helper's
        /// candidates mode.
        /// </summary>
        public sealed class Candidate
        {
            public string label { get; set; }
            public string path { get; set; }
        }
    }
}
