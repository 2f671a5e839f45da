/*
 * Tests SyncRunner in three ways. Two devices share one sync folder and must exchange words and
 * changed settings. ApplyPortableSettings must count and apply only values that changed and have
 * the right type. A helper process that hangs or floods its error stream must not block the
 * caller. Sync starts a run and pumps the message loop until the completion callback hands back
 * its result line.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Dadeum.Tests
{
    public class SyncTests
    {
        static string Sync(SyncRunner runner)
        {
            string line = null;
            // RunAsync must report that it started; the callback sets line, and Pump gives up
            // after a minute.
            Assert.True(runner.RunAsync("지금 동기화", done => line = done));
            Assert.True(Support.Pump(() => line != null));
            return line;
        }

        [Fact]
        public void WordsAndChangedSettingsReachTheSecondDevice()
        {
            // folder is the shared sync folder; other holds the first device's word file.
            string folder = Support.TempFolder(), other = Support.TempFolder();
            var app = new TrayApplication(false);
            // The first device has its own settings and word file; the second is the tray's own.
            var settings = new Settings { SyncEnabled = true, SyncFolder = folder, SyncLabel = "노트북", Sensitivity = "balanced" };
            // The words are written as UTF-8 without a byte order mark.
            File.WriteAllLines(Path.Combine(other, "words.txt"), new[] { "다듬이", "한글날" }, new UTF8Encoding(false));
            var store = new PreferenceStore(Path.Combine(other, "words.txt"));
            // The first device runs the dadeum-sync.exe helper found next to the test assembly.
            var first = new SyncRunner(app, settings, store, store.Path, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dadeum-sync.exe"));
            Assert.Contains("내 변경 올림", Sync(first));
            // The sensitivity is changed after the first upload and synced again, so the shared
            // folder holds a changed value for the second device to take.
            settings.Sensitivity = "aggressive";
            Sync(first);

            app.Settings.SyncEnabled = true;
            app.Settings.SyncFolder = folder;
            // The tray's own runner syncs from the same folder and must receive both words and see
            // exactly one other device.
            string line = Sync(app.Sync);
            Assert.Contains("단어 2개 받음", line);
            Assert.Contains("다른 기기 1대", line);
            Assert.Contains("한글날", File.ReadAllLines(app.Words.Path));
            Assert.Contains("한글날", app.Words.Words);
            Assert.Equal("aggressive", app.Settings.Sensitivity);
            // The received setting must also be saved to the settings file at its default path,
            // not only held in memory.
            Assert.Equal("aggressive", ImeSettingsStore.Load(ImeSettingsStore.DefaultPath).Value.Sensitivity);
            app.Dashboard.Dispose();
        }

        [Fact]
        public void OnlyChangedValuesOfTheRightTypeAreApplied()
        {
            var settings = new Settings { Sensitivity = "balanced", SemicolonShortcut = true };
            var runner = new SyncRunner(null, settings, null, "words.txt", "none.exe");
            // Nothing is applied: sensitivity is not a string, semicolon already equals true, and
            // autoSpacing is not a bool.
            Assert.Equal(0, runner.ApplyPortableSettings(new Dictionary<string, object>
            { { "sensitivity", 1 }, { "semicolon", true }, { "autoSpacing", "yes" }, { "keepAwakeInterval", 60 } }));
            // The integer 60 for keepAwakeInterval also leaves KeepAwakeSeconds unset.
            Assert.Null(settings.KeepAwakeSeconds);
            // Sensitivity, semicolon and spaceUndo each change with the right type, giving 3; the
            // decimal 30.5 for keepAwakeInterval is not counted.
            Assert.Equal(3, runner.ApplyPortableSettings(new Dictionary<string, object>
            { { "sensitivity", "aggressive" }, { "semicolon", false }, { "spaceUndo", true }, { "keepAwakeInterval", 30.5m } }));
            Assert.Equal("aggressive", settings.Sensitivity);
            Assert.False(settings.SemicolonShortcut);
            Assert.True(settings.SpaceUndo);
            // A null dictionary applies nothing and returns 0.
            Assert.Equal(0, runner.ApplyPortableSettings(null));
        }

        [Fact]
        public void AStalledOrChattyHelperDoesNotHang()
        {
            // The fake helper is a shell script in a fresh temporary folder, and the runner is
            // pointed at it.
            string script = Path.Combine(Support.TempFolder(), "dadeum-sync");
            var runner = new SyncRunner(null, new Settings(), null, "words.txt", script);
            // A helper that never answers nor closes its output is given up after its 5 seconds.
            File.WriteAllText(script, "#!/bin/sh\nexec sleep 600\n");
            // The script has to be executable before the runner can start it.
            Process.Start("chmod", "+x " + script).WaitForExit();
            // Candidates runs on a worker task, so the test can bound its wait at 20 seconds; a
            // stalled helper must yield an empty result.
            var stalled = Task.Run(() => runner.Candidates());
            Assert.True(stalled.Wait(20000));
            Assert.Empty(stalled.Result);
            // Much text on the error stream before the answer doesn't block the helper.
            File.WriteAllText(script, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\necho '[{\"label\":\"공유\",\"path\":\"/srv/share\"}]'\n");
            // The script writes 200000 bytes to standard error before printing a one-entry JSON
            // array, and the single candidate's path must still be read.
            var chatty = Task.Run(() => runner.Candidates());
            Assert.True(chatty.Wait(20000));
            Assert.Equal("/srv/share", chatty.Result.Single().path);
        }
    }
}
