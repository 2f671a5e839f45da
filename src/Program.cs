/*
 * The one entry point of Dadeum.exe. With no argument it opens the tray icon and the dashboard;
 * "--background --autostart", which the logon task passes, opens the tray icon only.
 * "--startup <operation> <report.json>" runs StartupRegistration.Command, and "--proofread" hosts
 * the standalone proofreading window. A second tray start ends at once.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Dadeum
{
    internal static class Program
    {
        internal static string Executable { get { return typeof(Program).Assembly.Location; } }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--proofread") return ProofreadingProgram.Main();
            if (args.Length == 3 && args[0] == "--startup") return StartupRegistration.Command(Executable, args[1], args[2]);
            DataFolder.Migrate();
            bool created;
            using (var mutex = ImeSharedAccess.CreateTrayMutex("Local\\Dadeum.Tray." + Environment.UserName, out created))
            {
                if (!created) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApplication(!args.Contains("--background")));
                return 0;
            }
        }
    }
}
