/*
 * Checks ImeSettingsStore's load and save cycle on a JSON file: values survive a reload, a Save
 * that is refused or whose fingerprint no longer matches the file leaves the file as it was, and
 * backups are made for ordinary saves, restores and repairs. Each Save is passed the fingerprint
 * of the snapshot it started from and returns a new snapshot whose Fingerprint and BackupPath the
 * next step uses.
 */
using System.IO;
using Xunit;

namespace Dadeum.Tests
{
    public class ImeSettingsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its path from its own
        /// Support.TempFolder call.
        /// </summary>
        readonly string path = Path.Combine(Support.TempFolder(), "tsf-settings.json");

        [Fact]
        public void SavedValuesReloadAndRefusedValuesWriteNothing()
        {
            // The test expects Load to give an editable Value even before any file exists at the
            // path.
            ImeSettingsSnapshot shown = ImeSettingsStore.Load(path);
            shown.Value.Sensitivity = "aggressive";
            shown.Value.ExcludedApps = new[] { "code.exe" };
            ImeSettingsSnapshot saved = ImeSettingsStore.Save(path, shown.Value, shown.Fingerprint);
            ImeSettingsSnapshot reloaded = ImeSettingsStore.Load(path);
            Assert.Equal(saved.Fingerprint, reloaded.Fingerprint);
            Assert.Equal("aggressive", reloaded.Value.Sensitivity);
            Assert.Equal(new[] { "code.exe" }, reloaded.Value.ExcludedApps);

            byte[] before = File.ReadAllBytes(path);
            // An entry without .exe is expected to be refused with a message that mentions
            // code.exe, and the byte comparison shows nothing was written.
            reloaded.Value.ExcludedApps = new[] { "code" };
            var refused = Assert.Throws<System.FormatException>(() => ImeSettingsStore.Save(path, reloaded.Value, reloaded.Fingerprint));
            Assert.Contains("code.exe", refused.Message);
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void FileChangedElsewhereIsNotOverwritten()
        {
            ImeSettingsSnapshot shown = ImeSettingsStore.Load(path);
            // Changes the file behind the loaded snapshot, so the snapshot's fingerprint no longer
            // matches.
            File.WriteAllText(path, "{\"Sensitivity\":\"conservative\"}");
            // Save must throw the conflict exception instead of writing over the other writer's
            // content, as the next assertion checks.
            Assert.Throws<ImeSettingsConflictException>(() => ImeSettingsStore.Save(path, shown.Value, shown.Fingerprint));
            Assert.Equal("{\"Sensitivity\":\"conservative\"}", File.ReadAllText(path));
        }

        [Fact]
        public void RestoreFromPreviousBringsOldValuesBack()
        {
            // The test passes "missing" as the expected fingerprint for a path with no file yet.
            ImeSettingsSnapshot first = ImeSettingsStore.Save(path, new ImeSettings(), "missing");
            first.Value.Keyboard = "Sebeolsik390";
            ImeSettingsSnapshot second = ImeSettingsStore.Save(path, first.Value, first.Fingerprint);
            // Saving over an existing file is expected to keep the earlier contents at
            // path.previous.
            Assert.Equal(path + ".previous", second.BackupPath);

            // Restores from that backup with the restore flag set; the test expects Dubeolsik, the
            // Keyboard value of the first save made from a new ImeSettings, and a .before-restore.
            // backup of the file being replaced.
            ImeSettingsSnapshot restored = ImeSettingsStore.Save(path, ImeSettingsStore.ReadRecovery(second.BackupPath), second.Fingerprint, true);
            Assert.Equal("Dubeolsik", ImeSettingsStore.Load(path).Value.Keyboard);
            Assert.Contains(".before-restore.", restored.BackupPath);
        }

        [Fact]
        public void BrokenOrMissingFileShowsErrorAndDefaultsRepairIt()
        {
            // A .previous file with no main file is expected to be reported as a file that has
            // disappeared (사라졌습니다).
            File.WriteAllText(path + ".previous", "{}");
            ImeSettingsSnapshot gone = ImeSettingsStore.Load(path);
            Assert.Contains("사라졌습니다", gone.Error);
            // Truncated JSON gives an error and no Value, but its Fingerprint still lets defaults
            // be saved over it, with a .before-repair. backup path.
            File.WriteAllText(path, "{");
            ImeSettingsSnapshot broken = ImeSettingsStore.Load(path);
            Assert.NotNull(broken.Error);
            Assert.Null(broken.Value);
            ImeSettingsSnapshot repaired = ImeSettingsStore.Save(path, new ImeSettings(), broken.Fingerprint);
            Assert.Contains(".before-repair.", repaired.BackupPath);
            Assert.Null(ImeSettingsStore.Load(path).Error);
        }
    }
}
