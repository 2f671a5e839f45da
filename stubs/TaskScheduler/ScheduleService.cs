/*
 * Stand-in for the Windows Task Scheduler COM service "Schedule.Service", which does not exist
 * where COM activation is not supported (Mono). It has only the late-bound members
 * WindowsStartupTasks calls, and keeps each registered task's XML as a file in the
 * TaskScheduler folder under the user's local application data. A task that was never run reports
 * the scheduler's "has not run" result.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Dadeum
{
    public sealed class ScheduleService
    {
        public void Connect() { }

        public TaskFolder GetFolder(string path)
        {
            return new TaskFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler"));
        }

        public sealed class TaskFolder
        {
            private readonly string directory;

            internal TaskFolder(string directory) { this.directory = directory; }

            private string FileOf(string name) { return Path.Combine(directory, name + ".xml"); }

            public RegisteredTask GetTask(string name)
            {
                if (!File.Exists(FileOf(name))) throw new FileNotFoundException("작업이 없습니다.", name);
                return new RegisteredTask { Xml = File.ReadAllText(FileOf(name)) };
            }

            public RegisteredTask RegisterTask(string name, string xml, int flags, object user, object password, int logonType, object sddl)
            {
                // Malformed XML is refused as the service refuses it.
                XDocument.Parse(xml);
                Directory.CreateDirectory(directory);
                File.WriteAllText(FileOf(name), xml);
                return GetTask(name);
            }

            public void DeleteTask(string name, int flags)
            {
                if (!File.Exists(FileOf(name))) throw new FileNotFoundException("작업이 없습니다.", name);
                File.Delete(FileOf(name));
            }
        }

        public sealed class RegisteredTask
        {
            public string Xml { get; set; }
            public DateTime LastRunTime { get; set; } = new DateTime(1899, 12, 30);
            public int LastTaskResult { get; set; } = 0x41303;
        }
    }
}
