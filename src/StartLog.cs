using System;
using System.IO;
using System.Threading;

namespace MelriVan
{
    /// <summary>
    /// A line per step of the start and of slow work, with the time, in start.log in the data
    /// folder; what it holds is what to look at when a PC is slow to open MelriVan.
    /// </summary>
    public static class StartLog
    {
        static readonly object gate = new object();
        static readonly DateTime started = DateTime.Now;

        public static void Write(string text)
        {
            try
            {
                lock (gate)
                    File.AppendAllText(Path.Combine(Settings.DataFolder, "start.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  +" + (long)(DateTime.Now - started).TotalMilliseconds + " ms  " + text + "\r\n");
            }
            catch { }
        }
    }

    /// <summary>One window per user session: a second copy quits before showing anything.</summary>
    public static class SingleInstance
    {
        static Mutex mutex;

        public static bool Claim()
        {
            try
            {
                bool created;
                mutex = new Mutex(true, @"Local\MelriVan-" + Environment.UserName, out created);
                if (!created) StartLog.Write("another copy is already running - quitting");
                return created;
            }
            // Where the mutex can't be made, the window opens rather than never.
            catch { return true; }
        }
    }
}
