/*
 * What the proofreading host checks before it reads a selection: the input controller's state
 * (guarded by Sync), the focused window as FocusMonitor sees it, and the user32 calls under both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Dadeum
{
    internal sealed class InputController
    {
        internal readonly object Sync = new object();
        internal bool Enabled = true;
        internal readonly Composition Composition = new Composition();
        /// <summary>
        /// Executable names such as "code.exe", from ImeSettings.ExcludedApps; ApplySettings
        /// replaces it.
        /// </summary>
        internal HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal string LastError;
    }

    /// The syllables being composed; the tray composes none of its own.
    internal sealed class Composition
    {
        internal readonly StringBuilder Text = new StringBuilder();
        internal bool IsEmpty { get { return Text.Length == 0; } }
    }

    internal sealed class FocusSnapshot
    {
        internal string ProcessName;
        internal IntPtr Window;
        internal IntPtr NativeFocus;
    }

    internal sealed class FocusMonitor
    {
        /// <summary>
        /// The foreground window now, its process as an executable name and its focused control.
        /// </summary>
        internal FocusSnapshot Snapshot
        {
            get
            {
                IntPtr window = Native.GetForegroundWindow();
                uint process;
                Native.GetWindowThreadProcessId(window, out process);
                using (var owner = Process.GetProcessById((int)process))
                    return new FocusSnapshot { Window = window, ProcessName = owner.ProcessName + ".exe", NativeFocus = Native.GetFocus(window).Focus };
            }
        }

        /// <summary>
        /// Safe while the same window is still in front and belongs to another program, so the
        /// tray never proofreads its own windows.
        /// </summary>
        internal bool IsSafe(FocusSnapshot focus)
        {
            uint process;
            Native.GetWindowThreadProcessId(focus.Window, out process);
            return focus.Window != IntPtr.Zero && Native.GetForegroundWindow() == focus.Window && process != (uint)Process.GetCurrentProcess().Id;
        }
    }

    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct GuiThreadInfo
        {
            public int Size, Flags;
            public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret;
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", SetLastError = true)] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

        /// The focus of the thread that owns the window; a failed call is an exception.
        internal static GuiThreadInfo GetFocus(IntPtr window)
        {
            var info = new GuiThreadInfo { Size = Marshal.SizeOf(typeof(GuiThreadInfo)) };
            if (!GetGUIThreadInfo(GetWindowThreadProcessId(window, out _), ref info)) throw new System.ComponentModel.Win32Exception();
            return info;
        }
    }
}
