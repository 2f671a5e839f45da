/*
 * Exercises StartupRegistration.Command through the enable, status, disable and migrate
 * operations, plus an unknown one. Each call writes a JSON report that Run reads back into a
 * dictionary. The tests check both the scheduled-task XML files under local application data and
 * the legacy Run registry value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace Dadeum.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// The report sits in a fresh temporary folder, so one test's report is never read as
        /// another's.
        /// </summary>
        readonly string report = Path.Combine(Support.TempFolder(), "report.json");
        static readonly string Tasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");

        /// <summary>
        /// Asserts the command's exit code first (0 unless given), then parses the report the
        /// command wrote; the flags come back as bool and the texts as string.
        /// </summary>
        Dictionary<string, object> Run(string operation, int code = 0)
        {
            Assert.Equal(code, StartupRegistration.Command(Program.Executable, operation, report));
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        }

        [Fact]
        public void EnableStatusEditedTaskAndDisable()
        {
            var enabled = Run("enable");
            Assert.True((bool)enabled["Enabled"] && (bool)enabled["Healthy"]);
            Assert.Equal("로그인 15초 뒤 실행 · 실패 시 1분 간격으로 최대 3회 재시도", enabled["Detail"]);

            // Single fails unless exactly one Dadeum-*.xml task file exists, so a leftover task
            // from another run breaks the test.
            string task = Directory.GetFiles(Tasks, "Dadeum-*.xml").Single();
            // Changing the 15-second delay from PT15S to PT30S makes the task differ from what
            // enable wrote, and status must then report it as not healthy.
            File.WriteAllText(task, File.ReadAllText(task).Replace("PT15S", "PT30S"));
            var edited = Run("status");
            Assert.False((bool)edited["Healthy"]);
            Assert.Equal("등록 복구 필요", edited["Detail"]);

            var disabled = Run("disable");
            Assert.False((bool)disabled["Registered"]);
            Assert.Equal("꺼짐", disabled["Detail"]);
            Assert.False(File.Exists(task));
            // An unknown operation such as "later" must exit with code 1 and put an Error entry in
            // the report.
            Assert.True(Run("later", 1).ContainsKey("Error"));
        }

        [Fact]
        public void MigrateReplacesLegacyRunValue()
        {
            // Plants a legacy Run value so that migrate must both register the task and remove
            // that value.
            using (var run = Registry.CurrentUser.CreateSubKey(StartupRegistration.RunKey)) run.SetValue("HanFlow", "HanFlow.exe");
            var migrated = Run("migrate");
            Assert.True((bool)migrated["Registered"] && (bool)migrated["Healthy"]);
            Assert.False(StartupRegistration.LegacyRunEnabled());
            // Disabling afterwards removes the task again, so the Single lookup in the other test
            // is not disturbed.
            Run("disable");
        }
    }
}
