// Stands in for v2rayN's Job and Utils (outside code that can't be had): v2rayN's Job puts child
// processes into a Windows job object that ends them when it is closed, and Utils.Log is its
// logging hook. This replacement keeps the processes itself and ends them when disposed.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace v2rayN
{
    public sealed class Job : IDisposable
    {
        // A process is remembered by pid and start time, so a later process that reuses the pid
        // is never ended, and the caller may dispose its Process object first.
        readonly List<KeyValuePair<int, DateTime>> processes = new List<KeyValuePair<int, DateTime>>();

        public bool AddProcess(Process process)
        {
            try
            {
                lock (processes) processes.Add(new KeyValuePair<int, DateTime>(process.Id, process.StartTime));
                return true;
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                Utils.Log?.Invoke("job-add-failed " + e.GetType().Name);
                return false;
            }
        }

        public void Dispose()
        {
            KeyValuePair<int, DateTime>[] members;
            lock (processes) { members = processes.ToArray(); processes.Clear(); }
            foreach (var member in members)
            {
                try
                {
                    using (var process = Process.GetProcessById(member.Key))
                        if (process.StartTime == member.Value && !process.HasExited) { process.Kill(); process.WaitForExit(3000); }
                }
                catch (ArgumentException) { }
                catch (Exception e) { Utils.Log?.Invoke("job-end-failed pid=" + member.Key + " " + e.GetType().Name); }
            }
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Where Job reports its failures; unset means they are dropped.
        /// </summary>
        public static Action<string> Log;
    }
}
