using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace MelriVan
{
    /// <summary>One occurrence of an event as MelriVan keeps it: when, which log and source, and the full message.</summary>
    public class EvSample
    {
        public DateTime When;
        public string Log, Source, Level, Message;
        /// <summary>The Windows event ID; 0 for a sample that is no real event (the live heat alert).</summary>
        public int Id;
    }

    /// <summary>A kind of problem MelriVan recognises in the event logs, with what it means and what to do.</summary>
    public class EvRule
    {
        /// <summary>Made up on the spot for an event no rule covers: the title and texts are generic.</summary>
        public bool Synthetic;
        /// <summary>The log (System, Application, Security, or a channel such as Defender's) and the event's provider.</summary>
        public string Log, Provider;
        /// <summary>The page group, one of EventScan.Categories ("Other" for synthetic rules).</summary>
        public string Category;
        /// <summary>Short plain-English name, what it means, and what to do about it.</summary>
        public string Title, Explain, Advice;
        public int[] Ids;
        /// <summary>InfoRow status of a finding: 2 worth a look, 3 serious.</summary>
        public int Severity;
        /// <summary>When set, findings of this rule are split by this value of the event (the faulting program, the drive...).</summary>
        public Func<EventRecord, string> GroupBy;
        /// <summary>When set, a short detail taken from the newest event's data and message (a stop code, an error code),
        /// which becomes EvFinding.Extra.</summary>
        public Func<IList<string>, string, string> Detail;
    }

    /// <summary>All occurrences of one rule (and one GroupBy key) in the period read.</summary>
    public class EvFinding
    {
        public EvRule Rule;
        /// <summary>The GroupBy value, or null. Extra: free text shown after the title (stop code, error code, where from).</summary>
        public string Key, Extra;
        /// <summary>Count is every occurrence seen; Status the InfoRow status (2 or 3).</summary>
        public int Count, Status;
        /// <summary>MaxValue / MinValue until an occurrence with a time is counted.</summary>
        public DateTime First = DateTime.MaxValue, Last = DateTime.MinValue;
        /// <summary>The newest occurrences, newest first (a few; Count has them all).</summary>
        public List<EvSample> Samples = new List<EvSample>();
    }

    /// <summary>
    /// The "Event Log Problems" page: reads the Windows event logs for the problems in EvRules, groups each kind
    /// into one EvFinding and lists them with plain-English explanations. A row's Details is its EvFinding.
    /// </summary>
    public static class EventScan
    {
        /// <summary>The page groups, in the order they are shown.</summary>
        public static readonly string[] Categories =
        {
            "Blue screens", "Sudden shutdowns", "Hardware errors", "Disk errors", "Driver crashes",
            "Failed updates", "Program crashes", "Malware detections", "Failed sign-ins"
        };

        /// <summary>Kept per finding, newest first; records read per query, newest first; findings at most.</summary>
        const int MaxSamples = 25, MaxPerQuery = 2000, MaxFindings = 200;

        /// <summary>The rule for an event, or null when MelriVan has none. The provider is compared without its
        /// "Microsoft-Windows-" prefix and without regard to case ("Ntfs" is "Microsoft-Windows-Ntfs"); a null log
        /// matches any log.</summary>
        public static EvRule MatchRule(string log, string provider, int id)
        {
            if (provider == null) return null;
            string p = Norm(provider);
            foreach (var r in EvRules.All)
            {
                if (log != null && !string.Equals(r.Log, log, StringComparison.OrdinalIgnoreCase)) continue;
                if (Norm(r.Provider) == p && Array.IndexOf(r.Ids, id) >= 0) return r;
            }
            return null;
        }

        static string Norm(string provider)
        {
            string p = (provider ?? string.Empty).Trim();
            if (p.StartsWith("Microsoft-Windows-", StringComparison.OrdinalIgnoreCase)) p = p.Substring(18);
            return p.ToLowerInvariant();
        }

        /// <summary>One occurrence as kept: time, log, source, ID, level name and the message Windows formats for it
        /// (or the event's data when Windows has no message for it).</summary>
        public static EvSample SampleOf(EventRecord e, string log)
        {
            var s = new EvSample { Log = log, Id = e.Id, Source = e.ProviderName ?? "?", When = DateTime.MinValue };
            try { s.When = e.TimeCreated ?? DateTime.MinValue; } catch { }
            byte? lvl = null;
            try { lvl = e.Level; } catch { }
            s.Level = LevelName(lvl, log);
            string msg = null;
            try { msg = e.FormatDescription(); } catch { }
            if (string.IsNullOrWhiteSpace(msg))
            {
                var p = Props(e).Where(x => x.Length > 0).ToList();
                msg = "(Windows has no description for this event" + (p.Count == 0 ? ".)" : ". Its data: " + string.Join(", ", p) + ")");
            }
            msg = msg.Trim();
            // Some events carry whole XML documents or dumps; the start is what matters.
            s.Message = msg.Length > 8000 ? msg.Substring(0, 8000) + "..." : msg;
            return s;
        }

        /// <summary>Event Viewer's names for the levels. Security audits are level 0.</summary>
        public static string LevelName(byte? level, string log)
        {
            switch (level ?? 0)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
                case 5: return "Verbose";
                case 0: return string.Equals(log, "Security", StringComparison.OrdinalIgnoreCase) ? "Audit" : "Information";
                default: return "Information";
            }
        }

        /// <summary>The event's data values as text ("" for a missing value); empty when they can't be read.</summary>
        public static List<string> Props(EventRecord e)
        {
            var list = new List<string>();
            try
            {
                foreach (var p in e.Properties)
                    list.Add((Convert.ToString(p == null ? null : p.Value, CultureInfo.InvariantCulture) ?? string.Empty).Trim());
            }
            catch { }
            return list;
        }

        // ------------------------------------------------------------------ scanning

        /// <summary>What one scan found, and what it could not read.</summary>
        class ScanResult
        {
            public DateTime At = DateTime.Now;
            public int Days, Read;
            public string Error;                                        // set when no log could be read at all
            public List<EvFinding> Found = new List<EvFinding>();
            public HashSet<EvFinding> Capped = new HashSet<EvFinding>();  // counts that are a lower bound
            public Dictionary<string, string> NotChecked = new Dictionary<string, string>();   // category -> why
            public List<string> Problems = new List<string>();          // logs that failed for another reason
        }

        static readonly object gate = new object();
        static ScanResult last;

        /// <summary>The last scan when it is younger than maxAge and covers the same days, else a new one.
        /// One scan at a time, so the Summary and the page share the work.</summary>
        static ScanResult Scan(TimeSpan maxAge)
        {
            int days = Math.Max(1, Settings.Current.EventDays);
            lock (gate)
            {
                var l = last;
                if (l != null && l.Days == days && DateTime.Now - l.At < maxAge) return l;
                var res = new ScanResult { Days = days };
                try { ScanImpl(res); }
                catch (Exception ex) { res.Error = Friendly(ex); res.Found.Clear(); }
                last = res;
                return res;
            }
        }

        /// <summary>One query per log and provider, with that provider's rule IDs.</summary>
        class Query { public string Log, Category, XPath; }

        /// <summary>The queries for all rules over the last days. A plain XPath query takes at most about 20
        /// expressions, so each provider gets its own, and long ID lists are split.</summary>
        static List<Query> Queries(int days)
        {
            long ms = (long)Math.Max(1, days) * 24 * 3600 * 1000;
            var list = new List<Query>();
            foreach (var g in EvRules.All.GroupBy(r => r.Log + "|" + Norm(r.Provider)))
            {
                var names = new List<string>();
                foreach (var r in g)
                {
                    if (!names.Contains(r.Provider)) names.Add(r.Provider);
                    // The short form too: older Windows logs some providers without the prefix ("Ntfs").
                    string shortName = Alerts.Short(r.Provider);
                    if (shortName != r.Provider && !names.Contains(shortName)) names.Add(shortName);
                }
                var ids = g.SelectMany(r => r.Ids).Distinct().OrderBy(i => i).ToList();
                for (int i = 0; i < ids.Count; i += 10)
                {
                    var chunk = ids.Skip(i).Take(10).ToList();
                    string xp = "*[System[(Provider[" + string.Join(" or ", names.Select(n => "@Name='" + n + "'").ToArray()) + "])"
                              + " and (" + string.Join(" or ", chunk.Select(n => "EventID=" + n).ToArray()) + ")"
                              + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]";
                    list.Add(new Query { Log = g.First().Log, Category = g.First().Category, XPath = xp });
                }
            }
            return list;
        }

        // Kept apart and never inlined, so that a missing event-log API fails inside the caller's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ScanImpl(ScanResult res)
        {
            var byKey = new Dictionary<string, EvFinding>(StringComparer.OrdinalIgnoreCase);
            Exception firstError = null;
            foreach (var q in Queries(res.Days))
            {
                try { Read(q, res, byKey); res.Read++; }
                catch (Exception ex)
                {
                    string type = ex.GetType().Name;
                    if (type == "EventLogNotFoundException")
                    {
                        // Not an error: this PC simply has no such log (Defender replaced by another antivirus).
                        res.NotChecked[q.Category] = q.Log == EvRules.Defender
                            ? "Microsoft Defender's log isn't on this PC - another antivirus is probably in charge; check its own history of detections."
                            : "The " + q.Log + " log isn't on this PC.";
                        res.Read++;
                        continue;
                    }
                    if (ex is UnauthorizedAccessException && q.Log == "Security")
                    {
                        res.NotChecked[q.Category] = "Reading the Security log needs Administrator - click to restart MelriVan as Administrator.";
                        continue;
                    }
                    if (firstError == null) firstError = ex;
                    string p = q.Log + ": " + Friendly(ex);
                    if (!res.Problems.Contains(p)) res.Problems.Add(p);
                }
            }
            // Nothing at all could be read: say so once, instead of a list of failures.
            if (res.Read == 0 && firstError != null) res.Error = Friendly(firstError);

            foreach (var f in byKey.Values)
            {
                f.Samples = f.Samples.OrderByDescending(s => s.When).ToList();
                // A few mistyped passwords are normal; dozens mean someone is guessing.
                if (f.Rule.Category == "Failed sign-ins" && f.Rule.Severity < Status.Bad && f.Count >= 20) f.Status = Status.Bad;
                res.Found.Add(f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Read(Query q, ScanResult res, Dictionary<string, EvFinding> byKey)
        {
            var query = new EventLogQuery(q.Log, PathType.LogName, q.XPath) { ReverseDirection = true };
            using (var r = new EventLogReader(query))
            {
                int seen = 0;
                var touched = new HashSet<EvFinding>();
                for (EventRecord e = r.ReadEvent(); e != null; e = r.ReadEvent())
                {
                    using (e)
                    {
                        // Newest first, so the cap drops the oldest; what was counted is then a lower bound.
                        if (++seen > MaxPerQuery) { foreach (var t in touched) res.Capped.Add(t); break; }
                        EvRule rule = MatchRule(q.Log, e.ProviderName, e.Id);
                        if (rule == null) continue;
                        string key = null;
                        if (rule.GroupBy != null) { try { key = rule.GroupBy(e); } catch { } }
                        if (string.IsNullOrWhiteSpace(key)) key = null;

                        // Aliases of one rule (BugCheck / WER-SystemErrorReporting) share a title, so they merge here.
                        string gk = rule.Category + "|" + rule.Title + "|" + (key ?? string.Empty);
                        EvFinding f;
                        if (!byKey.TryGetValue(gk, out f))
                        {
                            if (byKey.Count >= MaxFindings) continue;
                            f = new EvFinding { Rule = rule, Key = key, Status = rule.Severity };
                            byKey[gk] = f;
                        }
                        touched.Add(f);
                        f.Count++;
                        DateTime when = DateTime.MinValue;
                        try { when = e.TimeCreated ?? DateTime.MinValue; } catch { }
                        bool newest = f.Samples.Count == 0 || when > f.Last;
                        if (when != DateTime.MinValue && when < f.First) f.First = when;
                        if (when > f.Last) f.Last = when;
                        byte lvl = 0;
                        try { lvl = e.Level ?? (byte)0; } catch { }
                        if (lvl == 1) f.Status = Status.Bad;       // one critical record makes the whole finding serious

                        if (f.Samples.Count < MaxSamples || newest)
                        {
                            var s = SampleOf(e, q.Log);
                            if (f.Samples.Count >= MaxSamples) f.Samples.Remove(f.Samples.OrderBy(x => x.When).First());
                            f.Samples.Add(s);
                            if (newest && rule.Detail != null)
                            {
                                try { f.Extra = rule.Detail(Props(e), s.Message); } catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>An exception as one line for the page. A missing event-log API (Mono, or a trimmed-down
        /// Windows) gets a plain explanation instead of the loader's message.</summary>
        static string Friendly(Exception ex)
        {
            if (ex is TypeInitializationException && ex.InnerException != null) ex = ex.InnerException;
            if (ex is TypeLoadException || ex is MissingMemberException || ex is BadImageFormatException || ex is DllNotFoundException
                || ex is EntryPointNotFoundException || ex is PlatformNotSupportedException || ex is NotImplementedException
                || (ex.Message ?? "").Contains("Eventing.Reader"))
                return "this system has no Windows event log service that MelriVan can use (" + ex.GetType().Name + ")";
            if (ex is UnauthorizedAccessException) return "access denied - try running MelriVan as Administrator";
            string m = (ex.Message ?? ex.GetType().Name).Trim();
            return m.Length > 300 ? m.Substring(0, 300) + "..." : m;
        }

        // ------------------------------------------------------------------ the page

        /// <summary>
        /// The "events" page. Group "Event log scan" (period, totals, Event Viewer, logs that failed), then one
        /// group per category with a row per finding (Status 2/3, name = title + key, value = how often and when,
        /// tip = explanation and advice, Details = the EvFinding), then "Not checked" and "Checked - nothing found".
        /// When no log can be read the page is one row that says so.
        /// </summary>
        public static RowList Page()
        {
            try { return PageImpl(); }
            catch (Exception ex) { return Unreadable(Friendly(ex)); }
        }

        static RowList Unreadable(string why)
        {
            var r = new RowList();
            r.G("Event log scan");
            r.Add("Event logs", "Couldn't read the Windows event logs: " + why, Status.Warn,
                "MelriVan reads the System, Application, Security and Microsoft Defender logs to find blue screens, sudden shutdowns, "
                + "hardware, disk and driver errors, failed updates, program crashes, malware detections and failed sign-ins.\n"
                + "This time the logs could not be read, so none of these were checked. Event Viewer (eventvwr.msc) shows the logs directly.");
            var ev = r.AddLink("Event Viewer", "Open Event Viewer", Status.None, "@run:eventvwr.msc");
            if (ev != null) ev.Tip = "Opens Windows Event Viewer, where the logs can be read directly.";
            return r;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static RowList PageImpl()
        {
            var res = Scan(TimeSpan.FromSeconds(30));
            if (res.Error != null) return Unreadable(res.Error);
            string period = PeriodText(res.Days);
            var r = new RowList();

            r.G("Event log scan");
            var lb = r.AddLink("Looked back", res.Days + " day" + (res.Days == 1 ? "" : "s") + "  (since " + DateTime.Now.AddDays(-res.Days).ToString("yyyy-MM-dd") + ")", Status.None, "@settings");
            if (lb != null) lb.Tip = "How far back the logs are read. Change it in Settings (click here).";
            int bad = res.Found.Count(f => f.Status >= Status.Bad), warn = res.Found.Count(f => f.Status == Status.Warn);
            string found = res.Found.Count == 0 ? "None of the problems MelriVan looks for " + period
                : (bad > 0 ? bad + " serious" : "") + (bad > 0 && warn > 0 ? ", " : "") + (warn > 0 ? warn + " worth a look" : "")
                  + "  -  double-click one to see the events";
            r.Add("Problems found", found, bad > 0 ? Status.Bad : warn > 0 ? Status.Warn : Status.Good,
                "Each kind of problem is listed once, with how often it happened and when. Hover for what it means and what to do; "
                + "double-click to see each occurrence with the full message Windows recorded.");
            var viewer = r.AddLink("Event Viewer", "Open Event Viewer", Status.None, "@run:eventvwr.msc");
            if (viewer != null) viewer.Tip = "Opens Windows Event Viewer, where every event can be read directly.";
            if (res.Problems.Count > 0)
                r.Add("Not read", string.Join("; ", res.Problems.ToArray()), Status.Warn,
                    "These logs could not be read, so problems recorded there are missing from this page.");

            var order = new List<string>(Categories);
            foreach (string cat in res.Found.Select(f => f.Rule.Category).Distinct()
                                     .OrderBy(c => { int i = order.IndexOf(c); return i < 0 ? 99 : i; }))
            {
                r.G(cat);
                foreach (var f in res.Found.Where(x => x.Rule.Category == cat)
                                          .OrderByDescending(x => x.Status).ThenByDescending(x => x.Last))
                {
                    var row = r.Add(NameOf(f), ValueOf(f, res.Capped.Contains(f)), f.Status, TipOf(f));
                    if (row != null) row.Details = f;
                }
                string why;
                if (res.NotChecked.TryGetValue(cat, out why)) AddNotChecked(r, cat, why);
            }

            var notChecked = res.NotChecked.Where(x => !res.Found.Any(f => f.Rule.Category == x.Key)).ToList();
            if (notChecked.Count > 0)
            {
                r.G("Not checked");
                foreach (var x in notChecked) AddNotChecked(r, x.Key, x.Value);
            }

            var clean = Categories.Where(c => !res.Found.Any(f => f.Rule.Category == c) && !res.NotChecked.ContainsKey(c)).ToList();
            if (clean.Count > 0)
            {
                r.G("Checked - nothing found");
                foreach (string c in clean) r.Add(c, "None " + period, Status.Good, CategoryTip(c));
            }
            return r;
        }

        static void AddNotChecked(RowList r, string cat, string why)
        {
            // The Security log needs Administrator: the row offers the restart.
            r.AddLink(cat, why, Status.None, why.Contains("Administrator") ? "@admin" : null);
        }

        static string PeriodText(int days) { return "in the last " + days + " day" + (days == 1 ? "" : "s"); }

        /// <summary>The row name: the rule's title, and the GroupBy key after a colon ("Program crashed: app.exe").</summary>
        public static string NameOf(EvFinding f)
        {
            return f.Rule.Title + (string.IsNullOrEmpty(f.Key) ? "" : ": " + f.Key);
        }

        /// <summary>"3 times  -  last 2 hours ago (2026-12-14 10:02), first 2026-12-01  -  extra".</summary>
        public static string ValueOf(EvFinding f, bool capped)
        {
            string v = f.Count == 1 ? "Once" : f.Count + (capped ? " or more" : "") + " times";
            if (f.Last != DateTime.MinValue)
                v += "  -  " + (f.Count == 1 ? "" : "last ") + Accounts.Ago(f.Last) + " (" + f.Last.ToString("yyyy-MM-dd HH:mm") + ")";
            if (f.Count > 1 && f.First != DateTime.MaxValue && f.First.Date != f.Last.Date)
                v += ", first " + f.First.ToString("yyyy-MM-dd");
            if (!string.IsNullOrEmpty(f.Extra)) v += "  -  " + f.Extra;
            return v;
        }

        /// <summary>The row tooltip: what it means, what to do, where Windows logged it.</summary>
        public static string TipOf(EvFinding f)
        {
            var s = f.Samples.FirstOrDefault();
            return f.Rule.Title + "\n\n" + f.Rule.Explain + "\n\nWhat to do: " + f.Rule.Advice + "\n\n"
                 + (s == null ? "" : "Logged in: " + s.Log + " log, source " + s.Source + ", event ID " + s.Id + "\n")
                 + (string.IsNullOrEmpty(f.Extra) ? "" : "Detail: " + f.Extra + "\n")
                 + "Double-click to see each occurrence with the full message Windows recorded.";
        }

        static string CategoryTip(string cat)
        {
            var rules = EvRules.All.Where(x => x.Category == cat).ToList();
            return "Checked for: " + string.Join(", ", rules.Select(x => x.Title).Distinct().ToArray()) + ".\n"
                 + "Events: " + string.Join(", ", rules.Select(x => Alerts.Short(x.Provider) + " " + string.Join("/", x.Ids.Select(i => i.ToString()).ToArray())).Distinct().ToArray()) + ".";
        }

        // ------------------------------------------------------------------ the Summary row

        /// <summary>
        /// One row for the Summary, in the given group: "Event log problems" with how many serious / worth-a-look
        /// problems the scan found and their titles, linking to the "events" page. Never null.
        /// </summary>
        public static InfoRow SummaryRow(string group)
        {
            try { return SummaryImpl(group); }
            catch (Exception ex)
            {
                return new InfoRow(group, "Event log problems", "Couldn't read the event logs - click for details")
                    { Status = Status.None, Link = "events", Tip = Friendly(ex) };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static InfoRow SummaryImpl(string group)
        {
            // The Summary may be rebuilt often; the page rescans when it is opened anyway.
            var res = Scan(TimeSpan.FromMinutes(5));
            string period = PeriodText(res.Days);
            var row = new InfoRow(group, "Event log problems", null) { Link = "events" };
            if (res.Error != null)
            {
                row.Value = "Couldn't read the event logs - click for details";
                row.Tip = res.Error;
                return row;
            }
            var bad = res.Found.Where(f => f.Status >= Status.Bad).OrderByDescending(f => f.Last).ToList();
            var warn = res.Found.Where(f => f.Status == Status.Warn).OrderByDescending(f => f.Last).ToList();
            if (bad.Count + warn.Count == 0)
            {
                row.Value = "No blue screens, crashes, disk errors or other problems " + period;
                row.Status = Status.Good;
            }
            else
            {
                var top = bad.Concat(warn).Select(f => f.Rule.Title).Distinct().Take(3).ToList();
                row.Value = (bad.Count > 0 ? bad.Count + " serious" : "") + (bad.Count > 0 && warn.Count > 0 ? ", " : "")
                          + (warn.Count > 0 ? warn.Count + " worth a look" : "") + " " + period + ": "
                          + string.Join(", ", top.ToArray()) + (bad.Count + warn.Count > top.Count ? "..." : "") + " - click to see";
                row.Status = bad.Count > 0 ? Status.Bad : Status.Warn;
            }
            row.Tip = string.Join("\n", bad.Concat(warn).Take(12).Select(f => NameOf(f) + " - " + (f.Count == 1 ? "once" : f.Count + " times")).ToArray());
            if (row.Tip.Length == 0) row.Tip = "Blue screens, sudden shutdowns, hardware and disk errors, driver crashes, failed updates, program crashes, malware detections and failed sign-ins were checked.";
            return row;
        }
    }

    /// <summary>
    /// The problems MelriVan recognises, with the real Windows log, provider and event IDs of each, and the
    /// values that split or describe them. Kept apart from EventScan so that a page that can't reach the
    /// event-log API can still say so.
    /// </summary>
    public static class EvRules
    {
        public const string Defender = "Microsoft-Windows-Windows Defender/Operational";

        public static readonly EvRule[] All = Make();

        static EvRule R(string cat, string log, string provider, int[] ids, int sev, string title, string explain, string advice)
        {
            return new EvRule { Category = cat, Log = log, Provider = provider, Ids = ids, Severity = sev, Title = title, Explain = explain, Advice = advice };
        }

        /// <summary>The same rule under another provider name that Windows has used for the same event.</summary>
        static EvRule Alias(EvRule r, string provider)
        {
            return new EvRule { Category = r.Category, Log = r.Log, Provider = provider, Ids = r.Ids, Severity = r.Severity, Title = r.Title,
                                Explain = r.Explain, Advice = r.Advice, GroupBy = r.GroupBy, Detail = r.Detail };
        }

        static EvRule Split(EvRule r, Func<IList<string>, string> key) { r.GroupBy = e => key(EventScan.Props(e)); return r; }
        static EvRule Describe(EvRule r, Func<IList<string>, string, string> detail) { r.Detail = detail; return r; }

        static EvRule[] Make()
        {
            const string S = "System", A = "Application";
            var l = new List<EvRule>();

            // --- Blue screens
            var bsod = Describe(R("Blue screens", S, "Microsoft-Windows-WER-SystemErrorReporting", new[] { 1001 }, Status.Bad,
                "Blue screen (Windows crashed)",
                "Windows hit a problem it couldn't recover from, showed a blue (or black) error screen and restarted. "
                + "The stop code says roughly what went wrong; drivers, faulty memory, overheating and failing drives are the usual causes.",
                "Note the stop code and search it. Update Windows and the drivers (graphics, chipset, storage, network), undo anything installed just before "
                + "the first crash, run the Memory Test and check the drive's health. Crash dumps in C:\\Windows\\Minidump name the driver involved."),
                StopCodeDetail);
            l.Add(bsod);
            l.Add(Alias(bsod, "BugCheck"));
            l.Add(R("Blue screens", S, "volmgr", new[] { 46, 161 }, Status.Warn,
                "Crash dump couldn't be saved",
                "When Windows crashed it could not write the crash dump file, so there is no record of what caused the crash. "
                + "Usually the paging file is too small or turned off, or the drive is short of space.",
                "Let Windows manage the paging file size (System > Advanced system settings > Performance > Advanced) and free up space on drive C:."));

            // --- Sudden shutdowns
            l.Add(Describe(R("Sudden shutdowns", S, "Microsoft-Windows-Kernel-Power", new[] { 41 }, Status.Bad,
                "Restarted without shutting down properly",
                "The PC restarted or lost power without shutting down first: a crash, a freeze that needed the power button, a power cut, "
                + "an unplugged cable or an empty battery.",
                "If it wasn't a power cut or someone holding the power button: check for blue screens at the same time, overheating (clean the fans), "
                + "a loose power cable, and on desktops the power supply. Repeated freezes point to drivers, memory or the drive."),
                KernelPowerDetail));
            l.Add(R("Sudden shutdowns", S, "EventLog", new[] { 6008 }, Status.Warn,
                "Previous shutdown was unexpected",
                "Windows noticed at start-up that the last shutdown didn't happen normally - it was switched off, lost power, froze or crashed.",
                "Ask whether the PC was switched off at the wall or the power button held. If not, look for blue screens and overheating around the same time."));

            // --- Hardware errors
            l.Add(Describe(R("Hardware errors", S, "Microsoft-Windows-WHEA-Logger", new[] { 18, 20, 46 }, Status.Bad,
                "Serious hardware error",
                "The processor, memory or another part reported an error it couldn't correct, which normally crashes the PC (often blue screen WHEA_UNCORRECTABLE_ERROR).",
                "Undo any overclocking or XMP/EXPO memory profile, update the BIOS, check temperatures, run the Memory Test. If it keeps happening the reported part "
                + "(see the message) needs replacing."),
                WheaDetail));
            l.Add(Describe(R("Hardware errors", S, "Microsoft-Windows-WHEA-Logger", new[] { 17, 19, 47 }, Status.Warn,
                "Hardware error corrected automatically",
                "A part of the PC (processor, memory or a PCI Express device such as a graphics card or NVMe drive) reported an error that was corrected. "
                + "Nothing was lost, but frequent ones are an early warning.",
                "A few are harmless. Many: update the BIOS and chipset drivers, undo overclocking, reseat the reported card or drive, and check temperatures."),
                WheaDetail));
            l.Add(R("Hardware errors", S, "Microsoft-Windows-MemoryDiagnostics-Results", new[] { 1102 }, Status.Bad,
                "Memory test found faults",
                "Windows Memory Diagnostic tested the memory (RAM) at start-up and found errors. Faulty memory causes crashes, freezes and corrupted files.",
                "Test one memory stick at a time to find the bad one and replace it; also try reseating the sticks and turning off XMP/EXPO in the BIOS."));

            // --- Disk errors
            Func<IList<string>, string> disk = DiskOf;
            l.Add(Split(R("Disk errors", S, "disk", new[] { 7 }, Status.Bad,
                "Bad block on a drive",
                "Part of the drive could not be read. Data stored there may be damaged, and bad blocks often mean the drive is starting to fail.",
                "Back up now. Check the drive's health on the Storage page, then run chkdsk /r on it. Replace the drive if the count keeps growing."), disk));
            l.Add(Split(R("Disk errors", S, "disk", new[] { 11 }, Status.Bad,
                "Drive controller error",
                "Windows couldn't talk to a drive properly. Common with a failing drive, a loose or bad cable, or a flaky USB drive or card reader.",
                "Back up. Reseat or replace the drive's cable (or try another USB port), update the storage driver, and check the drive's health on the Storage page."), disk));
            l.Add(Split(R("Disk errors", S, "disk", new[] { 51 }, Status.Warn,
                "Error while paging to a drive",
                "An error happened while Windows swapped memory to or from a drive. It can freeze programs and is often an early sign of a failing drive or cable.",
                "Check the drive's health on the Storage page and its cable; back up if errors continue."), disk));
            l.Add(Split(R("Disk errors", S, "disk", new[] { 52 }, Status.Bad,
                "Drive predicts its own failure",
                "The drive's own health monitoring (SMART) says it is likely to fail soon.",
                "Back up everything now and replace the drive."), disk));
            l.Add(Split(R("Disk errors", S, "disk", new[] { 153, 154 }, Status.Warn,
                "Drive had to retry reading or writing",
                "Reads or writes to the drive had to be retried (153) or failed because of a hardware error (154). Occasional retries happen; many mean the drive, "
                + "its cable or its controller is struggling.",
                "Check the drive's health on the Storage page, update the storage/chipset driver and the drive's firmware, and check the cable."), disk));
            foreach (var ctl in new[] { "storahci", "stornvme" })
                l.Add(R("Disk errors", S, ctl, new[] { 129 }, Status.Warn,
                    "Drive stopped responding and was reset",
                    "A drive stopped answering and Windows had to reset it, which makes the PC hang for a while. Often power saving, old firmware or a failing drive.",
                    "Update the drive's firmware and the storage driver, check its health on the Storage page, and check the cable on desktops."));
            Func<IList<string>, string> volume = VolumeOf;
            l.Add(Split(R("Disk errors", S, "Microsoft-Windows-Ntfs", new[] { 55 }, Status.Bad,
                "File system damaged",
                "Windows found damage in the file system of a drive. Files or folders may be unreadable or lost.",
                "Back up, then run chkdsk /f on the drive (for C: it runs at the next restart). Check the drive's health; repeated damage means a failing drive or cable."), volume));
            l.Add(Split(R("Disk errors", S, "Microsoft-Windows-Ntfs", new[] { 50, 140 }, Status.Warn,
                "Data couldn't be written to a drive",
                "Windows couldn't finish writing data to a drive. Usually a USB drive removed without 'Eject', a drive that disconnected, or a failing drive.",
                "Always eject USB drives before unplugging. Check the drive's health and cable, and run chkdsk on it."), volume));

            // --- Driver crashes
            l.Add(Describe(R("Driver crashes", S, "Display", new[] { 4101 }, Status.Warn,
                "Graphics driver stopped responding",
                "The graphics driver stopped responding and Windows restarted it - the screen goes black or flickers for a moment.",
                "Update the graphics driver from NVIDIA, AMD or Intel (or the PC maker), check the graphics card isn't overheating, and undo any overclock."),
                (p, m) => p.Count > 0 && p[0].Length > 0 ? "driver " + p[0] + GpuMaker(p[0]) : null));
            l.Add(Describe(R("Driver crashes", S, "Service Control Manager", new[] { 7026 }, Status.Warn,
                "Driver failed to load at start-up",
                "One or more drivers that should start with Windows didn't load. Often left over from uninstalled software or old hardware, and then harmless.",
                "See which driver (the message names it). If it belongs to something you use, reinstall or update it; if it's from removed software, it can be ignored."),
                (p, m) => p.Count > 0 && p[0].Length > 0 ? "driver " + p[0] : null));
            l.Add(R("Driver crashes", S, "Microsoft-Windows-Kernel-PnP", new[] { 219 }, Status.Warn,
                "Driver failed to load for a device",
                "Windows couldn't load the driver for a device, so that device may not work. Often a plugged-in gadget or a leftover of old hardware.",
                "Look at the Device Problems page and update or reinstall the driver of the device named in the message."));
            l.Add(R("Driver crashes", S, "Microsoft-Windows-DriverFrameworks-UserMode", new[] { 10110, 10111 }, Status.Warn,
                "Device driver crashed",
                "A device driver (typically for a USB device, phone, printer or sensor) crashed and was stopped.",
                "Update the driver for the device named in the message, and try another USB port or cable."));

            // --- Failed updates
            l.Add(Describe(Split(R("Failed updates", S, "Microsoft-Windows-WindowsUpdateClient", new[] { 20 }, Status.Warn,
                "Windows update failed to install",
                "Windows Update tried to install an update and it failed. Windows usually tries again; an update that keeps failing leaves the PC unprotected.",
                "Restart and run Windows Update again. If it keeps failing: run the Windows Update troubleshooter, free up space on C:, and search the error code. "
                + "sfc /scannow and DISM /Online /Cleanup-Image /RestoreHealth repair the parts updates rely on."), UpdateOf),
                UpdateDetail));
            l.Add(Split(R("Failed updates", A, "MsiInstaller", new[] { 11708 }, Status.Warn,
                "Program install or update failed",
                "Installing, updating or repairing a program with Windows Installer failed.",
                "Run the installer again as Administrator, reboot first if an install was pending, and check the program's own support page for the error."),
                p => Match(p, @"Product:\s*(.+?)\s*--")));

            // --- Program crashes
            Func<IList<string>, string> app = AppOf;
            l.Add(Describe(Split(R("Program crashes", A, "Application Error", new[] { 1000 }, Status.Warn,
                "Program crashed",
                "A program stopped working and was closed by Windows.",
                "Update or reinstall the program. If it names a module such as a plug-in or a graphics DLL, update that. "
                + "Crashes in many programs at once point to memory, drivers or security software."), app),
                (p, m) => p.Count > 3 && p[3].Length > 0 ? "in " + p[3] + (p.Count > 4 && p[4].Length > 0 ? ", version " + p[4] : "") : null));
            l.Add(Describe(Split(R("Program crashes", A, "Application Hang", new[] { 1002 }, Status.Warn,
                "Program stopped responding",
                "A program froze ('Not responding') and was closed.",
                "Update the program. Freezes often come from a slow or failing drive, a network drive that isn't reachable, or add-ins; check the drive's health."), app),
                (p, m) => p.Count > 1 && p[1].Length > 0 ? "version " + p[1] : null));
            l.Add(Split(R("Program crashes", A, ".NET Runtime", new[] { 1026 }, Status.Warn,
                "Program crashed (.NET)",
                "A program written with Microsoft .NET crashed with an error it didn't handle.",
                "Update or reinstall the program; also install the latest .NET updates through Windows Update."), app));
            l.Add(Split(R("Program crashes", S, "Service Control Manager", new[] { 7031, 7034 }, Status.Warn,
                "Windows service crashed",
                "A background service stopped unexpectedly. Windows may have restarted it.",
                "If it keeps happening, update or reinstall the program the service belongs to (the Services page shows it)."),
                p => At(p, 0)));
            l.Add(R("Program crashes", S, "Microsoft-Windows-Resource-Exhaustion-Detector", new[] { 2004 }, Status.Warn,
                "Windows ran low on memory",
                "Memory ran so low that Windows warned about it and may have closed programs. The message names the programs using the most.",
                "Close what isn't needed, check the named program for a memory leak (update it), and consider more RAM if it happens in normal use."));

            // --- Malware detections (Microsoft Defender)
            Func<IList<string>, string> threat = p => At(p, 7);
            l.Add(Describe(Split(R("Malware detections", Defender, "Microsoft-Windows-Windows Defender", new[] { 1116 }, Status.Bad,
                "Malware found",
                "Microsoft Defender found malware or a potentially unwanted program on this PC.",
                "Open Windows Security > Virus & threat protection > Protection history to see what happened to it, then run a full scan. "
                + "Change passwords used on this PC if it was a password stealer or remote-access tool."), threat), ThreatDetail));
            l.Add(Describe(Split(R("Malware detections", Defender, "Microsoft-Windows-Windows Defender", new[] { 1117 }, Status.Warn,
                "Malware removed or quarantined",
                "Microsoft Defender dealt with a threat - it was removed, quarantined or blocked.",
                "Usually nothing more is needed. Run a full scan to be sure, and find out where it came from (a download, an email attachment, a USB stick)."), threat), ThreatDetail));
            l.Add(Describe(Split(R("Malware detections", Defender, "Microsoft-Windows-Windows Defender", new[] { 1118, 1119 }, Status.Bad,
                "Malware found but couldn't be removed",
                "Microsoft Defender tried to remove a threat and failed, so it may still be active.",
                "Run a Microsoft Defender Offline scan (Windows Security > Virus & threat protection > Scan options). If that fails too, get professional help."), threat), ThreatDetail));
            l.Add(R("Malware detections", Defender, "Microsoft-Windows-Windows Defender", new[] { 5001 }, Status.Warn,
                "Real-time protection was turned off",
                "Microsoft Defender's real-time protection was switched off, so new malware isn't stopped as it arrives. Normal when another antivirus takes over.",
                "If no other antivirus is installed, turn it back on in Windows Security and find out who or what turned it off."));

            // --- Failed sign-ins (Security log, needs Administrator)
            l.Add(Describe(Split(R("Failed sign-ins", "Security", "Microsoft-Windows-Security-Auditing", new[] { 4625 }, Status.Warn,
                "Failed sign-in",
                "Someone tried to sign in to this PC and failed - a mistyped password, an old saved password, or someone guessing.",
                "A few are normal. Many, at night or from other computers (network or Remote Desktop sign-ins) mean someone is trying passwords: "
                + "use strong passwords, turn off Remote Desktop if unused, and make sure the account locks out after failed attempts."), p => At(p, 5)),
                SignInDetail));
            l.Add(Split(R("Failed sign-ins", "Security", "Microsoft-Windows-Security-Auditing", new[] { 4740 }, Status.Bad,
                "Account locked out",
                "An account was locked because of too many wrong passwords.",
                "Check whether the user simply forgot the password or an old saved password (phone, mapped drive, service) keeps trying; otherwise someone is guessing."),
                p => At(p, 0)));
            return l.ToArray();
        }

        // ------------------------------------------------------------------ values from event data

        /// <summary>Value i trimmed, or null when missing, empty or "-".</summary>
        public static string At(IList<string> p, int i)
        {
            if (p == null || i >= p.Count || p[i] == null) return null;
            string s = p[i].Trim();
            return s.Length == 0 || s == "-" ? null : s;
        }

        /// <summary>The first capture of the pattern in any value, or null.</summary>
        static string Match(IList<string> p, string pattern)
        {
            foreach (var v in p ?? new string[0])
            {
                var m = Regex.Match(v ?? string.Empty, pattern, RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value.Trim();
            }
            return null;
        }

        /// <summary>The program of an Application Error / Hang (its first value, "app.exe"), or of a .NET Runtime
        /// crash (whose one value starts "Application: app.exe").</summary>
        public static string AppOf(IList<string> p)
        {
            string a = At(p, 0);
            if (a == null) return null;
            var m = Regex.Match(a, @"^Application:\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (m.Success) a = m.Groups[1].Value;
            return a.Length > 120 ? null : a;
        }

        /// <summary>The drive of a disk event, "disk 1", from a device name like \Device\Harddisk1\DR1 or "Disk 1".</summary>
        public static string DiskOf(IList<string> p)
        {
            string n = Match(p, @"Harddisk(\d+)") ?? Match(p, @"^Disk\s*(\d+)$") ?? Match(p, @"\bDisk (\d+)\b");
            return n == null ? null : "disk " + n;
        }

        /// <summary>The volume of a file-system event: a drive letter ("C:") when the data names one.</summary>
        public static string VolumeOf(IList<string> p) { return Match(p, @"^([A-Za-z]:)\\?$") ?? Match(p, @"\b([A-Za-z]:)\\?(?:\s|$)"); }

        /// <summary>A failed update by its KB number when its title has one, else by the title (WindowsUpdateClient 20
        /// data: error code, then the update's title).</summary>
        public static string UpdateOf(IList<string> p)
        {
            string title = At(p, 1) ?? At(p, 0);
            return Match(new[] { title ?? "" }, @"\b(KB\d{6,8})\b") ?? title;
        }

        static string UpdateDetail(IList<string> p, string m)
        {
            string code = At(p, 0);
            if (code == null || !code.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                code = Match(new[] { m ?? "" }, @"error (0x[0-9A-Fa-f]{8})");
            string title = At(p, 1);
            string d = (code == null ? "" : "error " + code) + (title != null && title != UpdateOf(p) ? (code == null ? "" : " - ") + title : "");
            return d.Length == 0 ? null : d;
        }

        static readonly Dictionary<long, string> StopCodes = new Dictionary<long, string>
        {
            { 0x0A, "IRQL_NOT_LESS_OR_EQUAL" }, { 0x1A, "MEMORY_MANAGEMENT" }, { 0x1E, "KMODE_EXCEPTION_NOT_HANDLED" },
            { 0x3B, "SYSTEM_SERVICE_EXCEPTION" }, { 0x50, "PAGE_FAULT_IN_NONPAGED_AREA" }, { 0x7A, "KERNEL_DATA_INPAGE_ERROR" },
            { 0x7E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED" }, { 0x7F, "UNEXPECTED_KERNEL_MODE_TRAP" }, { 0x9F, "DRIVER_POWER_STATE_FAILURE" },
            { 0xC2, "BAD_POOL_CALLER" }, { 0xD1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL" }, { 0xEF, "CRITICAL_PROCESS_DIED" },
            { 0xF4, "CRITICAL_OBJECT_TERMINATION" }, { 0x101, "CLOCK_WATCHDOG_TIMEOUT" }, { 0x116, "VIDEO_TDR_FAILURE" },
            { 0x124, "WHEA_UNCORRECTABLE_ERROR" }, { 0x133, "DPC_WATCHDOG_VIOLATION" }, { 0x139, "KERNEL_SECURITY_CHECK_FAILURE" },
            { 0x154, "UNEXPECTED_STORE_EXCEPTION" }, { 0x19, "BAD_POOL_HEADER" }, { 0x1000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M" },
            { 0x1000008E, "KERNEL_MODE_EXCEPTION_NOT_HANDLED_M" },
        };

        /// <summary>"stop code 0x0000009F (DRIVER_POWER_STATE_FAILURE)" from a BugCheck 1001's data or message
        /// ("The bugcheck was: 0x0000009f (...)").</summary>
        public static string StopCodeDetail(IList<string> p, string message)
        {
            var all = new List<string>(p ?? new string[0]) { message ?? "" };
            string hex = Match(all, @"bugcheck was:\s*(0x[0-9A-Fa-f]+)") ?? Match(all, @"^(0x[0-9A-Fa-f]+)\b");
            return hex == null ? null : StopCode(hex);
        }

        static string StopCode(string hex)
        {
            long v;
            if (!long.TryParse(hex.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) || v == 0) return null;
            string name;
            return "stop code 0x" + v.ToString("X8") + (StopCodes.TryGetValue(v, out name) ? " (" + name + ")" : "");
        }

        // Kernel-Power 41: its first value is the stop code when a crash caused the restart.
        static string KernelPowerDetail(IList<string> p, string m)
        {
            string c = At(p, 0);
            long v;
            if (c == null || !long.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v == 0) return null;
            return "after a crash, " + StopCode("0x" + v.ToString("X"));
        }

        static string WheaDetail(IList<string> p, string m)
        {
            var all = new[] { m ?? "" };
            string comp = Match(all, @"Component:\s*([^\r\n]+)"), src = Match(all, @"Error Source:\s*([^\r\n]+)");
            return comp == null ? null : comp + (src == null ? "" : " (" + src + ")");
        }

        static string ThreatDetail(IList<string> p, string m)
        {
            var all = new[] { m ?? "" };
            string sev = Match(all, @"Severity:\s*([^\r\n]+)"), path = Match(all, @"Path:\s*([^\r\n]+)");
            if (path != null && path.Length > 120) path = path.Substring(0, 120) + "...";
            string d = (sev == null ? "" : "severity " + sev) + (path == null ? "" : (sev == null ? "" : ", ") + path);
            return d.Length == 0 ? null : d;
        }

        static string GpuMaker(string driver)
        {
            string d = driver.ToLowerInvariant();
            if (d.StartsWith("nvlddmkm")) return " (NVIDIA)";
            if (d.StartsWith("amdkmdag") || d.StartsWith("atikmdag") || d.StartsWith("atikmpag")) return " (AMD)";
            if (d.StartsWith("igdkmd") || d.StartsWith("igfx")) return " (Intel)";
            return "";
        }

        /// <summary>Why a sign-in failed, from where and how (Security 4625 data: 5 account, 9 sub-status,
        /// 10 logon type, 13 workstation, 19 address).</summary>
        public static string SignInDetail(IList<string> p, string m)
        {
            var parts = new List<string>();
            string why = Reason(At(p, 9)) ?? Reason(At(p, 7));
            if (why != null) parts.Add(why);
            string from = At(p, 19) ?? At(p, 13);
            if (from != null && from != "127.0.0.1" && from != "::1") parts.Add("from " + from);
            string how = LogonType(At(p, 10));
            if (how != null) parts.Add(how);
            return parts.Count == 0 ? null : string.Join(", ", parts.ToArray());
        }

        static string Reason(string status)
        {
            switch ((status ?? "").ToUpperInvariant())
            {
                case "0XC000006A": return "wrong password";
                case "0XC0000064": return "no such user";
                case "0XC0000234": return "account locked out";
                case "0XC0000072": return "account disabled";
                case "0XC0000071": return "password expired";
                case "0XC0000193": return "account expired";
                case "0XC0000224": return "password must be changed";
                case "0XC000006F": return "outside allowed hours";
                case "0XC0000070": return "not allowed from this computer";
                case "0XC000015B": return "sign-in type not allowed";
                default: return null;
            }
        }

        static string LogonType(string t)
        {
            switch (t)
            {
                case "2": return "at the keyboard";
                case "3": return "over the network";
                case "4": return "by a scheduled task";
                case "5": return "by a service";
                case "7": return "unlocking the screen";
                case "8": return "network, plain-text password";
                case "10": return "by Remote Desktop";
                case "11": return "with a cached password";
                default: return null;
            }
        }
    }
}
