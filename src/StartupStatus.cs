/*
 * Holds the app's start-with-Windows state as plain settable properties with no logic of their
 * own; callers fill in and read each value, and nothing here checks or derives them.
 */
namespace Dadeum {
    internal sealed class StartupStatus {
        public bool Enabled { get; set; }
        public bool Registered { get; set; }
        public bool Healthy { get; set; }
        public bool LegacyEnabled { get; set; }
        public string TaskName { get; set; }
        public string Detail { get; set; }
        public string LastRun { get; set; }
        public int LastResult { get; set; }
        public string LogPath { get; set; }
    }
}
