using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Dadeum.Tests
{
    static class Support
    {
        internal static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "dadeum-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// Runs the window message loop until the condition holds, for at most a minute.
        internal static bool Pump(Func<bool> until)
        {
            var clock = Stopwatch.StartNew();
            while (!until() && clock.Elapsed < TimeSpan.FromMinutes(1)) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
    }
}
