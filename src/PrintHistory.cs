using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace MelriVan
{
// What the PC has printed, from Windows' own print log. The log is off by
// default (the same switch the Event Viewer calls "Enable Logging"); while off
// there is nothing to read.
public static class PrintHistory
{
    // Windows may refuse (Access is denied) to even ask whether this log is on
    // under the normal account, so that check is fenced off in its own method.
    public const string LogName = "Microsoft-Windows-PrintService/Operational";

    // True/False when it can be said; null when this account isn't allowed to ask
    public static bool? IsLogEnabled()
    {
        // Any failure, including access denied, is reported as "unknown" rather than thrown.
        try { return LogEnabledImpl(); }
        catch { return null; }
    }

    /// <summary>
    /// Keeps the EventLogConfiguration use in a separate method, so an exception tied to that type
    /// is raised inside the try of the caller and caught there.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool LogEnabledImpl()
    {
        using (var cfg = new EventLogConfiguration(LogName)) return cfg.IsEnabled;
    }

    // Returns null on success, otherwise a message saying why it failed.
    public static string EnableLog()
    {
        // Changing the log configuration requires elevation, so the attempt is not even made
        // without it.
        if (!Native.IsAdmin)
            return "Turning on print history needs administrator rights. Restart MelriVan as "
                + "Administrator and try again.";
        try { EnableImpl(); return null; }
        catch (Exception ex) { return "Couldn't turn on print history: " + ex.Message; }
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void EnableImpl()
    {
        using (var cfg = new EventLogConfiguration(LogName))
        {
            cfg.IsEnabled = true;
            // Keep at least 4 MB so the history holds a useful number of jobs.
            if (cfg.MaximumSizeInBytes < 4 * 1024 * 1024) cfg.MaximumSizeInBytes = 4 * 1024 * 1024;
            // Nothing takes effect until SaveChanges; setting the properties alone changes only
            // this object.
            cfg.SaveChanges();
        }
    }

    // Newest first, at most 'max' jobs.
    public static List<Job> Recent(int max)
    {
        var jobs = new List<Job>();
        try { RecentImpl(jobs, max); }
        catch { /* log missing or locked - no history, which is a normal answer */ }
        return jobs;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RecentImpl(List<Job> list, int max)
    {
        // Event 307 is logged once per printed document; ReverseDirection reads newest first so
        // stopping at max keeps the latest jobs.
        var q = new EventLogQuery(LogName, PathType.LogName, "*[System[(EventID=307)]]")
            { ReverseDirection = true };
        using (var r = new EventLogReader(q))
        {
            // No record is read past max, so none is left undisposed.
            EventRecord ev = list.Count < max ? r.ReadEvent() : null;
            while (ev != null && list.Count < max)
            {
                using (ev)
                {
                    var job = new Job {
                        When     = ev.TimeCreated ?? DateTime.MinValue,
                        Document = P(ev, 1), User    = P(ev, 2), Computer = P(ev, 3),
                        Printer  = P(ev, 4), Port    = P(ev, 5) };
                    long n;
                    // Bytes and Pages stay 0 when the field is missing or not a number.
                    if (long.TryParse(P(ev, 6), out n)) job.Bytes = n;
                    if (long.TryParse(P(ev, 7), out n)) job.Pages = n;
                    list.Add(job);
                }
                ev = list.Count < max ? r.ReadEvent() : null;
            }
        }
    }

    // Event 307 fields, position by position: 0 JobId, 1 document name,
    // 2 user, 3 client computer, 4 printer, 5 port, 6 bytes, 7 pages printed.
    private static string P(EventRecord e, int i)
    {
        // A missing or unreadable property gives null instead of stopping the whole read.
        try { return e.Properties.Count > i ? Convert.ToString(e.Properties[i].Value) : null; }
        catch { return null; }
    }

    // "Invoice.pdf" on LaserPrinter  -  3 pages, by OFFICE\jdoe,  2024-05-04 9:41 AM (3 min ago)
    public static string Describe(Job j, bool withPrinter)
    {
        return "\"" + (string.IsNullOrEmpty(j.Document) ? "(no name)" : j.Document) + "\""
             + (withPrinter && !string.IsNullOrEmpty(j.Printer) ? " on " + j.Printer : "")
             + (j.Pages > 0 ? "  -  " + j.Pages + (j.Pages == 1 ? " page" : " pages") : "")
             + (string.IsNullOrEmpty(j.User) ? "" : ", by " + j.User)
             + ",  " + j.When.ToString("yyyy-MM-dd h:mm tt") + " (" + Accounts.Ago(j.When) + ")";
    }

    public class Job
    {
        public DateTime When;
        public string Document, User, Computer, Printer, Port;
        public long Bytes, Pages;
    }
}
}
