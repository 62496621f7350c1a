using System;
using System.IO;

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
        // A lock on a file in the data folder, held for the life of the process: unlike a named
        // mutex under Mono, other processes see it, on Windows and elsewhere alike.
        static FileStream held;

        public static bool Claim()
        {
            try { held = new FileStream(Path.Combine(Settings.DataFolder, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite); }
            // Where the lock file can't be made, the window opens rather than never.
            catch { return true; }
            try { held.Lock(0, 1); return true; }
            catch (IOException)
            {
                held.Dispose();
                StartLog.Write("another copy is already running - quitting");
                return false;
            }
        }
    }
}
