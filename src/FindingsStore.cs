using System;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Management;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;

namespace MelriVan {
// Problems from Windows' own event log, turned into the same Status/Count/First/Last
// records as the diagnosis, so anything that already works with a finding works with
// a logged problem as well.
public static class Alerts {

    // The current heat reading, as an alert. Purely in memory and never written to disk.
    static volatile EvFinding liveHeat;
    static System.Threading.Timer debounce;

    public static event Action Changed;

    /// <summary>
    /// Identifies a finding across reads and dismissals: log, source and id of its first sample, or
    /// the rule title when it has no sample, plus the group key when there is one. For example
    /// "System|disk|7", or "Application|Application Error|1000|app.exe" when split by application.
    /// </summary>
    public static string KeyOf(EvFinding f)
    {
        var s = f.Samples.FirstOrDefault();
        return (s == null ? f.Rule.Title : s.Log + "|" + s.Source + "|" + s.Id)
               + (string.IsNullOrEmpty(f.Key) ? string.Empty : "|" + f.Key);
    }

    // Newest problem first, with the live heat alert on top.
    public static List<EvFinding> Recent(out string error, bool includeDismissed = false)
    {
        error = null;
        var list = new List<EvFinding>();
        // With MELRIVAN_FAKE_ALERTS set to "1" the event logs are never read and canned alerts stand
        // in, so the list can be shown on any machine.
        if (Environment.GetEnvironmentVariable("MELRIVAN_FAKE_ALERTS") == "1")
        {
            list.AddRange(Fake());
        }
        else
        {
            try
            {
                ReadImpl(list, Settings.Current.AlertDays, Settings.Current.AlertLevel);
            }
            catch (Exception ex)
            {
                // Kept in its own method so that a missing event-log API fails here.
                error = "The event logs could not be read: " + ex.Message;
            }
        }

        // Read once into a local, because the field is volatile and may be replaced by another
        // thread between the add and the ordering below.
        var heat = liveHeat;
        if (heat != null)
        {
            list.Add(heat);
        }

        if (!includeDismissed)
        {
            var dism = Dismissed();
            // A problem that happens again after being dismissed shows up again.
            list = list.Where(f =>
            {
                DateTime at;
                // The one-second slack absorbs the precision lost when a time goes into the
                // settings file, so an unchanged problem stays hidden.
                return !dism.TryGetValue(KeyOf(f), out at) || f.Last > at.AddSeconds(1);
            }).ToList();
        }

        // The heat alert is compared by reference, so it sorts first only when it is the same
        // object that was added above.
        return list.OrderByDescending(f => f == heat ? 1 : 0)
                   .ThenByDescending(f => f.Last).ToList();
    }

    // A new reading in the same state is only stored; a change of state fires Changed.
    static string liveHeatState = string.Empty;
    /// <summary>
    /// The reading is replaced every time, so the alert always shows the latest numbers even when
    /// listeners are not told.
    /// </summary>
    public static void SetLiveHeat(EvFinding f, string state)
    {
        state = state ?? string.Empty;
        liveHeat = f;
        if (state == liveHeatState)
        {
            return;
        }
        liveHeatState = state;
        Fire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ReadImpl(List<EvFinding> list, int days, int level)
    {
        // The look-back window in milliseconds for the XPath timediff, never less than one day.
        // For example 7 days gives 7 * 24 * 3600 * 1000 = 604800000.
        long ms = (long)(Math.Max(1, days)) * 24 * 3600 * 1000;
        var byKey = new Dictionary<string, EvFinding>();

        foreach (var log in new[] { "System", "Application" })
        {
            // Level 0 asks only for critical events; any other level also takes errors.
            string lvl = level == 0 ? "Level=1" : "(Level=1 or Level=2)";
            string xpath = "*[System[" + lvl + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]";
            // Newest first, so that the 5000-record cap drops the oldest events rather than the
            // newest.
            var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
            using (var r = new EventLogReader(q))
            {
                int seen = 0;
                for (EventRecord e = r.ReadEvent();
                     e != null; e = ++seen < 5000 ? r.ReadEvent() : null)
                {
                    using (e)
                    {
                        string src = e.ProviderName ?? "?";
                        // Reading Level can throw on some records; such a record counts as level
                        // 0, and so as not critical.
                        byte lvlNum = 0; try { lvlNum = e.Level ?? (byte)0; } catch { }

                        // Match first, filter second. Critical is always kept.
                        EvRule matched = EventScan.MatchRule(log, src, e.Id);
                        // At level 1, a non-critical event is kept only when a rule rates it at
                        // severity 3 or above, so plain errors with no rule are skipped.
                        if (level == 1 && lvlNum != 1)
                        {
                            if (matched == null || matched.Severity < Status.Bad) continue;
                        }

                        // Per-item rules split by one event-data value, so that different
                        // faulting applications are separate entries.
                        string key = null;
                        if (matched != null && matched.GroupBy != null)
                            try { key = matched.GroupBy(e); } catch { }

                        // Each problem type keeps at most 8 records, but counts them all.
                        string gk = log + "|" + src + "|" + e.Id + (key == null ? string.Empty : "|" + key);

                        EvFinding f;
                        if (!byKey.TryGetValue(gk, out f))
                        {
                            // Once 60 problem types exist, new types are dropped while existing
                            // ones keep counting.
                            if (byKey.Count >= 60) continue; // don't let a crash storm flood
                            f = new EvFinding
                            {
                                Key = key,
                                Rule = matched ?? new EvRule
                                {
                                    Synthetic = true,
                                    Log = log, Provider = src, Ids = new[] { e.Id },
                                    Category = "Other",
                                    Title = Short(src) + " event " + e.Id,
                                    Explain = "MelriVan doesn't have a plain-English explanation for this event. "
                                            + "Use 'Diagnose with AI' or 'Search the web' to find out what it means.",
                                    Advice = "Check whether it keeps happening, and whether it lines up with a problem the user noticed (a crash, freeze or restart)."
                                },
                                Status = lvlNum == 1 ? Status.Bad : (matched != null ? Math.Max(Status.Warn, matched.Severity) : Status.Warn)
                            };
                            byKey[gk] = f;

                            f.Samples.Add(EventScan.SampleOf(e, log));
                        }
                        else if (f.Samples.Count < 8) f.Samples.Add(EventScan.SampleOf(e, log));

                        f.Count++;
                        // A missing timestamp becomes MinValue, which can never raise Last.
                        DateTime t = e.TimeCreated ?? DateTime.MinValue;
                        if (t < f.First) f.First = t;
                        if (t > f.Last)  f.Last  = t;
                        // One critical record raises the whole group to status 3, whatever the
                        // records before it were.
                        if (lvlNum == 1) f.Status = Status.Bad;
                    }
                }
            }
        }

        list.AddRange(byKey.Values);
    }

    // Canned alerts for demonstrating the list without reading the event logs.
    static List<EvFinding> Fake()
    {
        // Builds one canned finding: First is set 30 hours before Last, and the group key is set
        // only for id 1000.
        Func<string, string, int, string, string, int, int, double, EvFinding> mk = (log, src, id, lvl, msg, count, status, hoursAgo) =>
        {
            var rule = EventScan.MatchRule(log, src, id) ?? new EvRule
            {
                Synthetic = true, Log = log, Provider = src, Ids = new[] { id },
                Title = Short(src) + " event " + id,
                Explain = "MelriVan doesn't have a plain-English explanation for this event.",
                Advice = "Check whether it keeps happening."
            };
            var f = new EvFinding { Rule = rule, Key = id == 1000 ? "CDKDrive.exe" : null, Count = count, Status = status,
                Last = DateTime.Now.AddHours(-hoursAgo), First = DateTime.Now.AddHours(-hoursAgo - 30) };
            f.Samples.Add(new EvSample { When = f.Last, Log = log, Source = src, Id = id, Level = lvl, Message = msg });
            return f;
        };

        return new List<EvFinding>
        {
            mk("System", "Microsoft-Windows-Kernel-Power", 41, "Critical",
               "The system has rebooted without cleanly shutting down first. This error could be caused if the system stopped responding, crashed, or lost power unexpectedly.", 3, Status.Bad, 2.2),
            mk("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, "Error",
               "The computer has rebooted from a bugcheck. The bugcheck was: 0x0000009f (0x0000000000000003, 0xffffc10d1e6b8060, 0xfffff8017a27f750, 0xffffc10d2a2d3010).", 1, Status.Bad, 2.3),
            mk("System", "disk", 7, "Error", "The device, \\Device\\Harddisk0\\DR0, has a bad block.", 14, Status.Bad, 20),
            mk("Application", "Application Error", 1000, "Error",
               "Faulting application name: CDKDrive.exe, version: 7.4.0.12, faulting module name: ntdll.dll", 6, Status.Warn, 30),
            mk("System", "Microsoft-Windows-WHEA-Logger", 18, "Error",
               "A fatal hardware error has occurred. Component: Processor Core. Error Source: Machine Check Exception.", 1, Status.Bad, 50),
        };
    }

    public static string Short(string provider)
    {
        // Null gives an empty string. For example "Microsoft-Windows-Kernel-Power" becomes
        // "Kernel-Power".
        return (provider ?? string.Empty).Replace("Microsoft-Windows-", string.Empty);
    }

    // ----------------------------------------------------------------- dismiss / remember
    //
    // Windows can't be told to stop complaining, so MelriVan remembers for itself: a problem
    // whose newest occurrence is no newer than when you dismissed it stays hidden, and comes
    // back the moment something new happens. Settings file, so it survives a restart.

    static Dictionary<string, DateTime> Dismissed()
    {
        // Keys compare without regard to case, so a key that differs only in case counts as the
        // same entry.
        var d = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var tok in (Settings.Current.DismissedAlerts ?? string.Empty)
                            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The last '@' separates the key from the ticks, so a key that holds '@' itself still
            // parses. A token with no key, or with ticks that fail to parse, is skipped.
            int at = tok.LastIndexOf('@');
            long ticks;
            if (at > 0 && long.TryParse(tok.Substring(at + 1),
                                        NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
                d[tok.Substring(0, at)] = new DateTime(ticks);
        }
        return d;
    }

    public static void Dismiss(IEnumerable<EvFinding> fs)
    {
        var d = Dismissed();
        // Stores the newest occurrence rather than the present time, so anything logged after that
        // brings the alert back.
        foreach (var f in fs) d[KeyOf(f)] = f.Last;
        // Keep the list from growing without bound on a long-lived install.
        Settings.Current.DismissedAlerts = string.Join(";",
            d.Where(x => x.Value > DateTime.Now.AddDays(-60))
             .Select(x => x.Key.Replace(";", ",") + "@" + x.Value.Ticks.ToString(CultureInfo.InvariantCulture))
             .ToArray());
        Settings.Current.Save();
        Fire();
    }

    public static void Undismiss()
    {
        Settings.Current.DismissedAlerts = string.Empty;
        Settings.Current.Save();
        Fire();
    }

    /// <summary>
    /// A listener that throws is swallowed, so a failing subscriber cannot break a dismiss or a
    /// timer callback.
    /// </summary>
    static void Fire() { var c = Changed; if (c != null) { try { c(); } catch { } } }

    // ---------------------------------------------------------------- watching

    public static void StartWatching()
    {
        lock (watchers)
        {
            // A second call while watchers exist does nothing. Note that a failed start leaves the
            // list empty, so a later call tries again.
            if (watchers.Count > 0) return;
            try { WatchImpl(); }
            catch (Exception ex)
            {
                // Without the event-log watcher there is no live watching - the
                // scanner still works - and that is all this costs.
                StartLog.Write("alert watcher not started: " + ex.Message);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WatchImpl()
    {
        // A burst (a reboot writes hundreds in a second) must go back to ONE read,
        // not one each.
        debounce = new System.Threading.Timer(_ => Fire(), null,
                                              System.Threading.Timeout.Infinite,
                                              System.Threading.Timeout.Infinite);
        var t = debounce;
        // Each event pushes the timer back to 3 seconds from now, so Changed fires once, 3 seconds
        // after the last event of a burst.
        AlertWatch.Start(watchers, () => { t.Change(3000, System.Threading.Timeout.Infinite); });
    }

    public static void StopWatching()
    {
        lock (watchers)
        {
            foreach (var w in watchers) { try { w.Dispose(); } catch { } }
            watchers.Clear();
            // Disposed after the watchers, so no watcher can still poke a disposed timer.
            if (debounce != null) { debounce.Dispose(); debounce = null; }
        }
    }

    // The rule behind the live overheating alert.
    public static readonly EvRule LiveHeatRule = new EvRule
    {
        Log = "Live", Provider = "MelriVan live sensors", Ids = new[] { 0 },
        Category = "Hardware errors", Severity = Status.Bad,
        Title = "Overheating right now",
        Explain = "MelriVan's live sensors show this PC is too hot at this moment, or the "
                + "processor is being slowed down to cool off (thermal throttling).",
        Advice = "Clean dust out of the fans, heatsink and vents; check every fan spins; "
                + "give laptops a hard, flat surface; close heavy programs to see if it "
                + "cools down. On PCs older than about 4 years, new thermal paste often fixes it."
    };

    static readonly List<IDisposable> watchers = new List<IDisposable>();
}

/// <summary>Starts one event-log watcher per log.</summary>
static class AlertWatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Start(List<IDisposable> watchers, Action poke)
    {
        foreach (var log in new[] { "System", "Application" })
        {
            var w = new EventLogWatcher(new EventLogQuery(log, PathType.LogName,
                "*[System[(Level=1 or Level=2)]]"));
            w.EventRecordWritten += (s, e) =>
            {
                // The record is not used, only its arrival, so it is disposed at once.
                try { if (e.EventRecord != null) e.EventRecord.Dispose(); } catch { }
                poke();
            };
            w.Enabled = true;
            watchers.Add(w);
        }
    }
}
}
