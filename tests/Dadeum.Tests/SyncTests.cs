using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Dadeum.Tests
{
    public class SyncTests
    {
        static string Sync(SyncRunner runner)
        {
            string line = null;
            Assert.True(runner.RunAsync("지금 동기화", done => line = done));
            Assert.True(Support.Pump(() => line != null));
            return line;
        }

        [Fact]
        public void WordsAndChangedSettingsReachTheSecondDevice()
        {
            string folder = Support.TempFolder(), other = Support.TempFolder();
            var app = new TrayApplication(false);
            // The first device has its own settings and word file; the second is the tray's own.
            var settings = new Settings { SyncEnabled = true, SyncFolder = folder, SyncLabel = "노트북", Sensitivity = "balanced" };
            File.WriteAllLines(Path.Combine(other, "words.txt"), new[] { "다듬이", "한글날" }, new UTF8Encoding(false));
            var store = new PreferenceStore(Path.Combine(other, "words.txt"));
            var first = new SyncRunner(app, settings, store, store.Path, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "dadeum-sync.exe"));
            Assert.Contains("내 변경 올림", Sync(first));
            settings.Sensitivity = "aggressive";
            Sync(first);

            app.Settings.SyncEnabled = true;
            app.Settings.SyncFolder = folder;
            string line = Sync(app.Sync);
            Assert.Contains("단어 2개 받음", line);
            Assert.Contains("다른 기기 1대", line);
            Assert.Contains("한글날", File.ReadAllLines(app.Words.Path));
            Assert.Contains("한글날", app.Words.Words);
            Assert.Equal("aggressive", app.Settings.Sensitivity);
            Assert.Equal("aggressive", ImeSettingsStore.Load(ImeSettingsStore.DefaultPath).Value.Sensitivity);
            app.Dashboard.Dispose();
        }

        [Fact]
        public void OnlyChangedValuesOfTheRightTypeAreApplied()
        {
            var settings = new Settings { Sensitivity = "balanced", SemicolonShortcut = true };
            var runner = new SyncRunner(null, settings, null, "words.txt", "none.exe");
            Assert.Equal(0, runner.ApplyPortableSettings(new Dictionary<string, object>
            { { "sensitivity", 1 }, { "semicolon", true }, { "autoSpacing", "yes" }, { "keepAwakeInterval", 60 } }));
            Assert.Null(settings.KeepAwakeSeconds);
            Assert.Equal(3, runner.ApplyPortableSettings(new Dictionary<string, object>
            { { "sensitivity", "aggressive" }, { "semicolon", false }, { "spaceUndo", true }, { "keepAwakeInterval", 30.5m } }));
            Assert.Equal("aggressive", settings.Sensitivity);
            Assert.False(settings.SemicolonShortcut);
            Assert.True(settings.SpaceUndo);
            Assert.Equal(0, runner.ApplyPortableSettings(null));
        }
    }
}
