/*
 * The dashboard: every IME setting from tsf-settings.json with 저장, 다시 읽기 and 파일에서 복원,
 * the start-at-logon checkbox with its status, and sync through a shared folder. Save passes the
 * fingerprint of the snapshot on screen, so a file changed elsewhere since is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Dadeum
{
    /// <summary>
    /// The settings window. A user close hides it instead of closing it. Its window handle also
    /// receives the tray's hotkey message.
    /// </summary>
    internal sealed class DashboardForm : Form
    {
        /// <summary>
        /// Every public ImeSettings property is looked up here by name while the form is built. A
        /// property with no entry throws KeyNotFoundException in the constructor.
        /// </summary>
        static readonly Dictionary<string, string> Captions = new Dictionary<string, string>
        {
            { "Format", "설정 버전" }, { "InputMode", "입력 모드" }, { "Keyboard", "자판" }, { "SwitchKind", "전환 방식" },
            { "Sensitivity", "감도" }, { "SemicolonShortcut", "세미콜론 단축키" }, { "LearnChoices", "선택 학습" },
            { "LearningPaused", "학습 잠시 멈춤" }, { "DeleteSyllable", "음절 단위로 지우기" }, { "MsClusters", "MS 방식 겹자모" },
            { "Strict", "엄격한 조합" }, { "AutoLock", "자동 잠금" }, { "Autocorrect", "자동 교정" }, { "AutoSpacing", "자동 띄어쓰기" },
            { "SpaceUndo", "스페이스로 되돌리기" }, { "Lookback", "앞 글자 다시 보기" }, { "ShiftSpace", "Shift+Space 전환" },
            { "CapsLock", "Caps Lock 전환" }, { "HangulKey", "한/영 키 전환" }, { "RightAlt", "오른쪽 Alt 전환" },
            { "PauseKey", "Pause 키 전환" }, { "CorrectionKeys", "교정 키" }, { "ExcludedApps", "제외 앱 (쉼표로 구분)" }
        };
        /// <summary>
        /// Allowed values for the properties edited with a drop-down list. Any other non-bool,
        /// non-int property gets a free text box.
        /// </summary>
        static readonly Dictionary<string, string[]> Choices = new Dictionary<string, string[]>
        {
            { "InputMode", new[] { "Auto", "Korean", "English" } }, { "Keyboard", new[] { "Dubeolsik", "Sebeolsik390", "SebeolsikFinal" } },
            { "SwitchKind", new[] { "SingleShot", "Cycle", "Toggle", "Hybrid" } }, { "Sensitivity", new[] { "conservative", "balanced", "aggressive" } }
        };

        readonly TrayApplication app;
        /// <summary>
        /// Maps each ImeSettings property to its control. ShowSnapshot and Gather both walk this
        /// map, and the control's type decides how each value is read and written.
        /// </summary>
        readonly Dictionary<PropertyInfo, Control> fields = new Dictionary<PropertyInfo, Control>();
        readonly Label message = new Label { AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = Color.DarkRed };
        readonly CheckBox startup = new CheckBox { Text = "로그인할 때 시작", AutoSize = true };
        readonly Label startupDetail = new Label { AutoSize = true, MaximumSize = new Size(460, 0) };
        readonly CheckBox syncEnabled = new CheckBox { Text = "동기화 사용", AutoSize = true };
        readonly ComboBox syncFolder = new ComboBox { Width = 220 };
        readonly TextBox syncLabel = new TextBox { Width = 200 };
        readonly Label syncStatus = new Label { AutoSize = true, MaximumSize = new Size(460, 0) };
        /// <summary>
        /// Set only by ShowSnapshot. Save and Restore read its Fingerprint, so a snapshot must have
        /// been shown, by the Load event or by ApplySettings, before those buttons work.
        /// </summary>
        ImeSettingsSnapshot snapshot;

        internal DashboardForm(TrayApplication app)
        {
            this.app = app;
            Text = "다듬 설정"; ClientSize = new Size(980, 700); StartPosition = FormStartPosition.CenterScreen;
            // IME settings on the left; start and sync on the right.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 490, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
            var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
            // The fill panel is added before the left-docked one. Docking lays out later-added
            // controls first, so the left panel takes its 490 pixels and this one gets the rest.
            Controls.Add(side);
            Controls.Add(panel);
            panel.Controls.Add(new Label { Text = "입력기 설정", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            foreach (PropertyInfo property in typeof(ImeSettings).GetProperties())
            {
                // bool gets a checkbox, int a NumericUpDown, a name in Choices a fixed drop-down,
                // and everything else a text box. This covers strings and string arrays.
                Control field = property.PropertyType == typeof(bool) ? new CheckBox { Text = Captions[property.Name], AutoSize = true }
                    : property.PropertyType == typeof(int) ? new NumericUpDown { Maximum = int.MaxValue, Width = 80 }
                    : Choices.ContainsKey(property.Name) ? new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DataSource = Choices[property.Name], Width = 160 }
                    : new TextBox { Width = 300 };
                fields[property] = field;
                // A checkbox carries its caption as its own text; other controls get a captioned
                // row.
                panel.Controls.Add(field is CheckBox ? field : Row(Captions[property.Name], field));
            }
            panel.Controls.Add(Row(null, Button("저장", Save), Button("다시 읽기", Reload), Button("파일에서 복원", Restore)));
            panel.Controls.Add(message);

            side.Controls.Add(new Label { Text = "시작", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            side.Controls.Add(startup);
            side.Controls.Add(startupDetail);
            // The handler is on Click, not CheckedChanged, so Startup setting Checked from code
            // does not run it again. By the time Click fires, Checked already holds the new state.
            startup.Click += delegate { Startup(startup.Checked ? "enable" : "disable"); };

            side.Controls.Add(new Label { Text = "동기화", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 16, 0, 0) });
            side.Controls.Add(syncEnabled);
            side.Controls.Add(Row("폴더", syncFolder, Button("찾아보기…", Browse)));
            side.Controls.Add(Row("이 기기 이름", syncLabel));
            side.Controls.Add(Button("지금 동기화", SyncNow));
            side.Controls.Add(syncStatus);
            // SyncEnabled is nullable, and unset counts as off.
            syncEnabled.Checked = app.Settings.SyncEnabled == true;
            // Candidate folders fill the list, but the combo box stays editable, so any path can
            // be typed.
            syncFolder.Items.AddRange(app.Sync.Candidates().Select(c => (object)c.path).ToArray());
            syncFolder.Text = app.Settings.SyncFolder ?? "";
            syncLabel.Text = app.Sync.Label;
            syncStatus.Text = app.Settings.SyncStatus ?? "";

            // Only a user close becomes a hide; other close reasons let the form close.
            FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Load fires on the first Show. A dashboard that stays hidden has no snapshot until
            // ShowSnapshot is called.
            Load += delegate { Reload(); Startup("status"); };
        }

        /// <summary>
        /// Puts an optional 150-pixel caption and the controls on one line. A null caption gives
        /// only the controls, as in the button row.
        /// </summary>
        static Control Row(string caption, params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            if (caption != null) row.Controls.Add(new Label { Text = caption, Width = 150, Margin = new Padding(0, 6, 6, 0) });
            row.Controls.AddRange(controls);
            return row;
        }

        static Button Button(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += delegate { click(); };
            return button;
        }

        /// <summary>
        /// Null clears the message.
        /// </summary>
        internal void Notice(string text) { message.Text = text ?? ""; }

        /// WM_HOTKEY: the tray's Ctrl+Alt+F7, registered on this window's handle.
        protected override void WndProc(ref Message m)
        {
            // Any hotkey on this window starts proofreading. The id is not checked.
            if (m.Msg == 0x0312) app.Proofread();
            base.WndProc(ref m);
        }

        /// <summary>
        /// Puts a snapshot on screen: its value, or the defaults when Load failed, which saving
        /// then writes over the broken file.
        /// </summary>
        internal void ShowSnapshot(ImeSettingsSnapshot loaded, string done)
        {
            // The failed snapshot is kept even when defaults fill the fields. Its fingerprint
            // therefore still goes with the next save.
            snapshot = loaded;
            ImeSettings value = loaded.Value ?? new ImeSettings();
            foreach (var field in fields)
            {
                object current = field.Key.GetValue(value, null);
                // Each cast follows the control type chosen in the constructor for that property
                // type, so the two must stay in step.
                if (field.Value is CheckBox) ((CheckBox)field.Value).Checked = (bool)current;
                else if (field.Value is NumericUpDown) ((NumericUpDown)field.Value).Value = (int)current;
                else if (field.Value is ComboBox) ((ComboBox)field.Value).SelectedItem = current;
                else field.Value.Text = current is string[] ? string.Join(", ", (string[])current) : (string)current;
            }
            // Error, warning, backup path and done text go in that order, one per line, with nulls
            // skipped. A clean save shows only "저장했습니다.", and an all-null set clears the message.
            Notice(string.Join("\n", new[] { loaded.Error, loaded.Warning, loaded.BackupPath == null ? null : "보관 파일: " + loaded.BackupPath, done }.Where(s => s != null)));
        }

        ImeSettings Gather()
        {
            var value = new ImeSettings();
            foreach (var field in fields)
            {
                // This is the reverse of ShowSnapshot. A drop-down with nothing selected gives
                // null. A string-array field is split on commas with blanks dropped, so "code.exe,
                // , notepad.exe" becomes two names.
                object current = field.Value is CheckBox ? ((CheckBox)field.Value).Checked
                    : field.Value is NumericUpDown ? (int)((NumericUpDown)field.Value).Value
                    : field.Value is ComboBox ? ((ComboBox)field.Value).SelectedItem
                    : field.Key.PropertyType == typeof(string[]) ? field.Value.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray()
                    : field.Value.Text;
                field.Key.SetValue(value, current, null);
            }
            return value;
        }

        /// <summary>
        /// A null done text leaves only the load's own messages.
        /// </summary>
        void Reload() { ShowSnapshot(ImeSettingsStore.Load(ImeSettingsStore.DefaultPath), null); }

        /// <summary>
        /// Gather and the save run inside Write, so their listed exceptions become the message. The
        /// fingerprint is that of the snapshot on screen, not of the file as it is now.
        /// </summary>
        void Save() { Write(() => ImeSettingsStore.Save(ImeSettingsStore.DefaultPath, Gather(), snapshot.Fingerprint), "저장했습니다."); }

        void Restore()
        {
            // ReadRecovery reads the chosen file. The result is then saved over tsf-settings.json
            // against the on-screen fingerprint, as Save does.
            using (var dialog = new OpenFileDialog { Title = "복원할 설정 파일", InitialDirectory = DataFolder.Location,
                Filter = "보관 파일|tsf-settings.json.previous;tsf-settings.json.before-restore.*;tsf-settings.json.before-repair.*|모든 파일|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Write(() => ImeSettingsStore.Save(ImeSettingsStore.DefaultPath, ImeSettingsStore.ReadRecovery(dialog.FileName), snapshot.Fingerprint, true), "복원했습니다.");
        }

        /// A refused value or a conflict shows its message and leaves the snapshot on screen.
        void Write(Func<ImeSettingsSnapshot> save, string done)
        {
            // Exception types outside the filter below are not caught here.
            try
            {
                ShowSnapshot(save(), done);
                // The value is adopted only after the saved snapshot is on screen, so the tray's
                // copies follow what was actually written.
                app.Adopt(snapshot.Value);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is FormatException || error is System.Xml.XmlException || error is ArgumentException)
            { Notice(error.Message); }
        }

        void Startup(string operation)
        {
            try
            {
                // The checkbox and detail then show what Current reports, not what was clicked.
                StartupStatus status = StartupRegistration.Current(Program.Executable, operation);
                startup.Checked = status.Enabled;
                startupDetail.Text = status.Detail;
            }
            catch (Exception error)
            {
                // When a change fails, the click's toggle is undone so the box shows the earlier
                // state. A failed status read leaves the box as it was.
                if (operation != "status") startup.Checked = !startup.Checked;
                startupDetail.Text = "자동 시작을 바꾸지 못했습니다: " + error.Message;
            }
        }

        void Browse()
        {
            // The folder browser opens at the typed path.
            using (var dialog = new FolderBrowserDialog { SelectedPath = syncFolder.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) syncFolder.Text = dialog.SelectedPath;
        }

        void SyncNow()
        {
            // The sync choices are stored only here, when 지금 동기화 is pressed. Editing the fields
            // alone saves nothing.
            app.Settings.SyncEnabled = syncEnabled.Checked;
            app.Settings.SyncFolder = syncFolder.Text.Trim();
            app.Settings.SyncLabel = syncLabel.Text.Trim();
            app.Settings.Save();
            // Each progress line from the run replaces the status label's text. The callback sets
            // the control directly.
            app.Sync.RunAsync("지금 동기화", line => syncStatus.Text = line);
        }
    }
}
