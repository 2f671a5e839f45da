/*
 * Checks that launching the program a second time under mono exits with code 0 while a first
 * instance keeps running. The first instance counts as started once the startup-migrate.json
 * marker appears in the data folder and the settings file exists at its default path.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dadeum.Tests
{
    public class StartTests
    {
        [Fact]
        public void SecondStartEndsWhileTheTrayRuns()
        {
            string marker = Path.Combine(DataFolder.Location, "startup-migrate.json");
            // The marker is removed first, so a file left by an earlier run cannot make the wait
            // below succeed before this instance writes it.
            File.Delete(marker);
            using (var first = Mono(""))
            {
                try
                {
                    Assert.True(Support.Pump(() => File.Exists(marker)), "the tray did not start");
                    Assert.True(File.Exists(ImeSettingsStore.DefaultPath));
                    using (var second = Mono(""))
                    {
                        Assert.True(second.WaitForExit(30000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    // The first instance must still be alive after the second has exited; the
                    // finally block kills it so that no instance outlives the test.
                    Assert.False(first.HasExited);
                }
                finally { first.Kill(); }
            }
        }

        internal static Process Mono(string arguments)
        {
            // The executable path is quoted so that spaces in it survive, and any arguments follow
            // after one space.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Program.Executable + "\" " + arguments)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }
    }
}
