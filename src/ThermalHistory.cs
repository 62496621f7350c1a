/*
 * Counts thermal shutdowns, hibernations and processor slowdowns logged in the System event log
 * over the last 30 days, and keeps the counts and newest times in static fields. Refresh starts
 * the read on a background thread, at most once per ten minutes and never two at a time. Read
 * tallies everything locally and publishes it only at the end.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MelriVan {
// Kernel-Power 86/88 and Kernel-Processor-Power 37, over the last 30 days.
public static class ThermalHistory
{
    public const int Days = 30;
    public static int Hibernates; // Kernel-Power 88
    public static int Slowdowns; // Kernel-Processor-Power 37

    /// <summary>
    /// Stays -1 until a read or the MELRIVAN_FAKE_HOT path sets it.
    /// </summary>
    public static int Shutdowns = -1; // -1 = not read yet
    public static DateTime LastShutdown = DateTime.MinValue;
    public static DateTime LastSlowdown = DateTime.MinValue;
    static int busy;
    static DateTime lastRead = DateTime.MinValue;

    // At most every 10 minutes, not per repaint.
    public static void Refresh()
    {
        if ((DateTime.Now - lastRead).TotalMinutes < 10) return;
        // A nonzero previous value means a read is still running; the finally block resets busy to
        // 0.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        // Stamped before the thread runs, so a failed read also waits ten minutes before it is
        // tried again.
        lastRead = DateTime.Now;
        new Thread(() =>
        {
            try
            {
                // Canned counts for demonstrating the cards. No event read.
                if (Environment.GetEnvironmentVariable("MELRIVAN_FAKE_HOT") == "1")
                {
                    Shutdowns = 1; Hibernates = 0; Slowdowns = 14;
                    LastShutdown = DateTime.Now.AddDays(-2);
                    LastSlowdown = DateTime.Now.AddHours(-3);
                    return;
                }
                Read();
            }
            catch (Exception ex) { StartLog.Write("thermal history not read: " + ex.Message); }
            finally { busy = 0; }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Read()
    {
        // timediff at 30 days, same shape as Alerts.ReadImpl's own xpath.
        long ms = Days * 24L * 3600 * 1000;
        string xpath = "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power']"
                     + " and (EventID=86 or EventID=88))"
                     + " or (Provider[@Name='Microsoft-Windows-Kernel-Processor-Power'] and EventID=37))"
                     + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]";

        int off = 0, hib = 0, slow = 0;
        DateTime lastOff = DateTime.MinValue, lastSlow = DateTime.MinValue;
        using (var r = new EventLogReader(new EventLogQuery("System", PathType.LogName, xpath)))
        {
            int seen = 0;
            for (EventRecord e = r.ReadEvent(); e != null && seen < 20000; seen++, e = r.ReadEvent())
            {
                using (e)
                {
                    DateTime t = e.TimeCreated ?? DateTime.MinValue;
                    // Event 88 counts as a hibernate and 86 as a shutdown, but LastShutdown takes
                    // the newest of both. For example, one 86 and two 88 give Shutdowns 1 and
                    // Hibernates 2.
                    if (e.Id == 37) { slow++; if (t > lastSlow) lastSlow = t; continue; }
                    if (e.Id == 88) hib++; else off++;
                    if (t > lastOff) lastOff = t;
                }
            }
        }
        // Assigned only after the loop, so an exception while reading leaves the previous values
        // in place.
        Hibernates = hib;
        Slowdowns = slow;
        LastShutdown = lastOff;
        LastSlowdown = lastSlow;
        Shutdowns = off;
    }
}

}
