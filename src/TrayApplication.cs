/*
 * The tray program: prepares the IME settings file, runs the logon-task migration, fetches the
 * subscribed dictionary when due, and shows the tray icon whose menu runs the dictionary,
 * clipboard and proofreading jobs. Dashboard is the settings window; closing it only hides it.
 * ApplySettings pushes the tray's settings into the IME settings file and the input controller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Dadeum
{
    internal sealed class TrayApplication : ApplicationContext
    {
        internal readonly Settings Settings = Settings.Load();
        internal readonly PreferenceStore Words = new PreferenceStore(Path.Combine(Settings.DirectoryPath, "words.txt"));
        internal readonly InputController Input = new InputController();
        internal readonly FocusMonitor Focus = new FocusMonitor();
        internal readonly SyncRunner Sync;
        internal readonly DashboardForm Dashboard;
        readonly NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "다듬" };

        internal TrayApplication(bool showDashboard)
        {
            Sync = new SyncRunner(this, Settings, Words, Words.Path);
            string prepared = null;
            try { Adopt(ImeSettingsStore.PrepareUser(ImeSettingsStore.DefaultPath).Value); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException) { prepared = error.Message; }
            StartupRegistration.Command(Program.Executable, "migrate", Path.Combine(Settings.DirectoryPath, "startup-migrate.json"));
            Dashboard = new DashboardForm(this);
            // The handle lets SyncRunner and the fetch post to the UI thread while the window is hidden.
            IntPtr handle = Dashboard.Handle;
            // Ctrl+Alt+F7 (MOD_ALT | MOD_CONTROL) starts proofreading while the app with the selection is in front.
            try { Native.RegisterHotKey(handle, 1, 0x0003, (uint)Keys.F7); }
            catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException) { }
            if (prepared != null) Dashboard.Notice(prepared);

            var menu = new ContextMenuStrip();
            menu.Items.Add("설정 열기", null, delegate { Dashboard.Show(); Dashboard.Activate(); });
            menu.Items.Add("우리 사전 열기", null, delegate { Run(() => { UserDictionary.OpenLocal(); return null; }); });
            menu.Items.Add("구독 사전 받기", null, delegate { ThreadPool.QueueUserWorkItem(_ => Post(UserDictionary.Fetch())); });
            menu.Items.Add("교정해 복사", null, delegate { Run(() => OnClipboard(ClipboardTools.Fix, "교정한 글을 복사했습니다.")); });
            menu.Items.Add("조합 정리", null, delegate { Run(() => OnClipboard(ClipboardTools.Compose, "조합을 정리해 복사했습니다.")); });
            menu.Items.Add("선택 영역 맞춤법 검사 (Ctrl+Alt+F7)", null, delegate { Proofread(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("끝내기", null, delegate { icon.Visible = false; ExitThread(); });
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += delegate { Dashboard.Show(); Dashboard.Activate(); };
            icon.Visible = true;
            if (showDashboard) Dashboard.Show();
            UserDictionary.FetchIfDue(Post);
        }

        /// Shows a message from any thread, in a balloon and on the dashboard.
        internal void Post(string message)
        {
            Dashboard.BeginInvoke(new Action(() => Dashboard.Notice(message)));
        }

        internal void Notify(string message)
        {
            Dashboard.Notice(message);
            if (icon.Visible) icon.ShowBalloonTip(5000, "다듬", message, ToolTipIcon.Info);
        }

        void Run(Func<string> job)
        {
            try { string message = job(); if (message != null) Notify(message); }
            catch (Exception error) { Notify(error.Message); }
        }

        static string OnClipboard(Func<string, string> tool, string done)
        {
            if (!Clipboard.ContainsText()) return "클립보드에 글이 없습니다.";
            Clipboard.SetText(tool(Clipboard.GetText()));
            return done;
        }

        /// <summary>
        /// Where UI Automation or user32 is missing (Mono), Show cannot even be compiled; the tray
        /// keeps running and the failure is shown like the host's own LastError.
        /// </summary>
        internal void Proofread()
        {
            try { ProofreadingHost.Show(Input, Focus); }
            catch (Exception error) { Input.LastError = "맞춤법 검사: " + error.Message; }
            if (Input.LastError != null) { Notify(Input.LastError); Input.LastError = null; }
        }

        /// <summary>
        /// Copies the IME settings that sync carries into the tray's settings, and the excluded
        /// apps into the input controller.
        /// </summary>
        internal void Adopt(ImeSettings value)
        {
            if (value == null) return;
            lock (Input.Sync) Input.Excluded = new HashSet<string>(value.ExcludedApps, StringComparer.OrdinalIgnoreCase);
            if (Settings.Sensitivity == value.Sensitivity && Settings.SemicolonShortcut == value.SemicolonShortcut && Settings.AutoSpacing == value.AutoSpacing
                && Settings.AutoCorrect == value.Autocorrect && Settings.SpaceUndo == value.SpaceUndo && Settings.LearnChoices == value.LearnChoices) return;
            Settings.Sensitivity = value.Sensitivity; Settings.SemicolonShortcut = value.SemicolonShortcut; Settings.AutoSpacing = value.AutoSpacing;
            Settings.AutoCorrect = value.Autocorrect; Settings.SpaceUndo = value.SpaceUndo; Settings.LearnChoices = value.LearnChoices;
            Settings.Save();
        }

        /// <summary>
        /// Writes the tray's settings, for example ones sync imported, into tsf-settings.json and
        /// hands the saved excluded apps to the input controller.
        /// </summary>
        internal void ApplySettings()
        {
            ImeSettingsSnapshot loaded = ImeSettingsStore.Load(ImeSettingsStore.DefaultPath);
            try
            {
                ImeSettings value = loaded.Value;
                if (value != null && !(Settings.Sensitivity == null || Settings.Sensitivity == value.Sensitivity) | Differs(Settings.SemicolonShortcut, value.SemicolonShortcut)
                    | Differs(Settings.AutoSpacing, value.AutoSpacing) | Differs(Settings.AutoCorrect, value.Autocorrect)
                    | Differs(Settings.SpaceUndo, value.SpaceUndo) | Differs(Settings.LearnChoices, value.LearnChoices))
                {
                    value.Sensitivity = Settings.Sensitivity ?? value.Sensitivity; value.SemicolonShortcut = Settings.SemicolonShortcut ?? value.SemicolonShortcut;
                    value.AutoSpacing = Settings.AutoSpacing ?? value.AutoSpacing; value.Autocorrect = Settings.AutoCorrect ?? value.Autocorrect;
                    value.SpaceUndo = Settings.SpaceUndo ?? value.SpaceUndo; value.LearnChoices = Settings.LearnChoices ?? value.LearnChoices;
                    loaded = ImeSettingsStore.Save(ImeSettingsStore.DefaultPath, value, loaded.Fingerprint);
                }
                Adopt(loaded.Value);
                Dashboard.ShowSnapshot(loaded, null);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException)
            { Dashboard.Notice(error.Message); }
        }

        static bool Differs(bool? wanted, bool current) { return wanted.HasValue && wanted.Value != current; }
    }
}
