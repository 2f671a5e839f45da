/*
 * Talks to the Windows Task Scheduler through late-bound COM calls. The constructor connects once
 * and keeps the service and its root folder, and every task operation runs on that folder until
 * Dispose releases both. Read returns a task's XML with its last run time and result. Register
 * creates or updates a task from XML, and Delete removes one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Dadeum
{
    internal sealed class WindowsStartupTasks : IStartupTasks, IDisposable
    {
        private dynamic service;
        private dynamic folder;

        internal WindowsStartupTasks()
        {
            try
            {
                Type type;
                try { type = Type.GetTypeFromProgID("Schedule.Service", true); }
                // Mono has no COM activation: the stand-in from stubs/ takes the service's place.
                catch (NotImplementedException) { type = typeof(ScheduleService); }
                service = Activator.CreateInstance(type);
                service.Connect();
                folder = service.GetFolder("\\");
            }
            catch
            {
                // A failed constructor leaves callers no object to dispose, so whichever COM
                // object was already created is released here.
                Dispose();
                throw;
            }
        }

        /// <summary>True when the task scheduler reports that the task does not exist.</summary>
        private static bool Missing(COMException ex)
        {
            return ex.ErrorCode == unchecked((int)0x80070002);
        }

        private static void Release(object value)
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds, so the value
            // must not be used afterwards; null and non-COM values are skipped.
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }

        public string Read(string name, out DateTime lastRun, out int lastResult)
        {
            dynamic task = null;
            // When the task is missing, the method returns null and callers get these defaults.
            lastRun = DateTime.MinValue;
            lastResult = 0;

            try
            {
                task = folder.GetTask(name);
                lastRun = task.LastRunTime;
                lastResult = task.LastTaskResult;
                return task.Xml;
            }
            catch (COMException ex)
            {
                if (Missing(ex)) return null;
                throw;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            finally
            {
                // Xml is read before this runs, so releasing the task here does not affect the
                // returned string.
                Release(task);
            }
        }

        public void Register(string name, string xml, string sid)
        {
            object task = folder.RegisterTask(name, xml, 6, sid, null, 3, null);
            // Only the registration is needed, so the returned task object is released at once.
            Release(task);
        }

        public void Delete(string name)
        {
            try
            {
                folder.DeleteTask(name, 0);
            }
            catch (COMException ex)
            {
                // Any error other than not-found propagates, so deleting an absent task does
                // nothing.
                if (!Missing(ex)) throw;
            }
            catch (FileNotFoundException)
            {
            }
        }

        public void Dispose()
        {
            Release(folder);
            Release(service);
            // Nulling the fields makes a repeated Dispose harmless, because Release skips null.
            folder = null;
            service = null;
        }
    }
}
