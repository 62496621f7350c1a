/*
 * Builds a page of rows that reports pending Windows updates and out-of-date apps. Page starts two
 * background threads: one asks the Windows Update Agent through late-bound COM, and the other runs
 * winget upgrade. It waits on both against one shared 100-second deadline, and each thread writes
 * its own result and error variables, which Page reads only after the joins. WindowsUpdates turns
 * each pending update into a six-field string array, while Winget runs the process and hands its
 * text to ParseWinget, which slices rows by the header's column positions. A null list means the
 * check failed and an empty list means nothing is waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVan
{
    /// <summary>
    /// "Software updates" page: Windows updates that are waiting (Windows Update via its
    /// COM API - the same list the Settings page shows) and out-of-date programs / Store
    /// apps (winget, the Windows Package Manager - the same engine "winget upgrade" uses,
    /// so every update here is reachable with one command).
    /// </summary>
    public static class SoftwareUpdates
    {
        /// <summary>
        /// Collects both lists in parallel and lays them out as three groups: a summary with links,
        /// the pending Windows updates, then the app updates. Exceptions become error text, so
        /// neither check can stop the page from being built.
        /// </summary>
        public static RowList Page()
        {
            var rows = new RowList();

            // Assigned by the worker threads and read only after the joins below, so a check still
            // running at the deadline leaves its list null.
            List<string[]> wu = null; string wuErr = null;
            List<AppUpdate> apps = null; string wgErr = null;

            // Each thread catches its own exceptions so a failure becomes error text instead of
            // escaping the thread; IsBackground lets the process exit while a search is still
            // hung.
            var t1 = new Thread(() => { try { wu = WindowsUpdates(out wuErr); } catch (Exception ex) { wuErr = ex.Message; } })
                     { IsBackground = true };
            var t2 = new Thread(() => { try { apps = Winget(out wgErr); } catch (Exception ex) { wgErr = ex.Message; } })
                     { IsBackground = true };
            t1.Start(); t2.Start();

            // One deadline covers both joins, so the total wait stays near 100 seconds instead of
            // up to 200: if winget takes 70 s, the Windows Update join gets only the remaining 30
            // s. Math.Max stops the timeout from going negative once the deadline has passed.
            DateTime end = DateTime.UtcNow.AddSeconds(100);
            t2.Join(TimeSpan.FromMilliseconds(Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds)));
            t1.Join(TimeSpan.FromMilliseconds(Math.Max(0, (end - DateTime.UtcNow).TotalMilliseconds)));
            // An error the thread already set is kept; the timeout message is used only when there
            // is none.
            if (t1.IsAlive && wuErr == null) wuErr = "Windows Update took too long to answer";
            if (t2.IsAlive && wgErr == null) wgErr = "winget took too long to answer";

            rows.G("Summary");
            // -1 marks a failed check so the summary can tell "couldn't check" apart from zero
            // updates.
            int nWin = wu == null ? -1 : wu.Count;
            int nApp = apps == null ? -1 : apps.Count;
            int nStore = apps == null ? 0 : apps.Count(a => a.Source == "msstore");
            // The status rises to Bad only when at least one pending update has the security flag
            // (field 3 equal to "1"); any other non-empty list is a warning.
            rows.Add("Windows updates waiting",
                     nWin < 0 ? "couldn't check" : nWin == 0 ? "none - Windows is up to date" : nWin + " update" + (nWin == 1 ? "" : "s"),
                     nWin < 0 ? Status.Warn : nWin == 0 ? Status.Ok : wu.Any(x => x[3] == "1") ? Status.Bad : Status.Warn,
                     "Updates Windows Update has found but not installed yet. Security updates should be installed promptly.");
            rows.Add("App updates available",
                     nApp < 0 ? "couldn't check" : nApp == 0 ? "none - all apps winget knows about are current" : nApp + " app" + (nApp == 1 ? "" : "s") + (nStore > 0 ? " (" + nStore + " from the Microsoft Store)" : ""),
                     nApp < 0 ? Status.Warn : nApp == 0 ? Status.Ok : Status.Warn,
                     "Programs and Microsoft Store apps with a newer version available, found with winget (Windows Package Manager).\nOut-of-date browsers, PDF readers, Java, Zoom and the like are a common way in for attackers.");
            // The returned row is checked for null before a tooltip is set on it.
            var rStore = rows.AddLink("Microsoft Store", "Open Downloads & updates", Status.None, "@run:ms-windows-store://downloadsandupdates");
            if (rStore != null) rStore.Tip = "Opens the Microsoft Store's Downloads & updates page, where 'Get updates' installs every Store app update.";
            var rWU = rows.AddLink("Windows Update", "Open Windows Update settings", Status.None, "@run:ms-settings:windowsupdate");
            if (rWU != null) rWU.Tip = "Opens Settings > Windows Update to install the waiting updates.";
            rows.AddLink("Installed updates", "History of installed Windows updates", Status.None, "updates");

            rows.G("Windows Update - waiting to install");
            // The hint covers both ways to reach this row: the agent missing or failing, or the
            // deadline passing.
            if (wu == null) rows.Add("Status", "Couldn't ask Windows Update" + (wuErr != null ? ": " + wuErr : "."), Status.Warn, "The Windows Update service may be disabled, or the search took too long. Open Windows Update settings to check by hand.");
            else if (wu.Count == 0) rows.Add("Status", "No updates waiting", Status.Ok);
            else foreach (var x in wu.OrderByDescending(x => x[3]).ThenBy(x => x[0]))
                {
                    // Sorting field 3 descending puts security updates ("1") first, then titles
                    // alphabetically. For a security update rated Critical, the tooltip starts
                    // "Security update - rated Critical by Microsoft. Install soon." followed by
                    // the description wrapped at 90 columns.
                    bool sec = x[3] == "1";
                    // The row label is the category-derived type such as "Driver", and the value
                    // is the title with the KB id in parentheses when one was found.
                    rows.Add(x[1], x[0] + (x[2].Length > 0 ? "  (" + x[2] + ")" : ""), sec ? Status.Bad : Status.Warn,
                        (sec ? "Security update" + (x[4].Length > 0 ? " - rated " + x[4] + " by Microsoft" : "") + ". Install soon.\n" : "") +
                        (x[5].Length > 0 ? InfoView.Wrap(x[5], 90) : ""));
                }

            rows.G("Apps with updates (Microsoft Store and winget)");
            // The fallback text is used only when the list is null and no error was recorded.
            if (apps == null) rows.Add("Status", wgErr ?? "winget isn't available", Status.Warn,
                "winget comes with 'App Installer' from the Microsoft Store (built into Windows 10 1809+ and Windows 11).\nIf it's missing or out of date, update App Installer from the Store. On Windows Server or when MelriVan runs as another user, winget may not be available.");
            else if (apps.Count == 0) rows.Add("Status", "All apps are up to date", Status.Ok);
            else foreach (var a in apps.OrderBy(a => a.Source == "msstore" ? 0 : 1).ThenBy(a => a.Name))
                {
                    // Store apps sort first (key 0 for msstore), then by name; each tooltip gives
                    // the exact winget commands using the package Id.
                    rows.Add(a.Name, a.Version + "  ->  " + a.Available + "   [" + (a.Source == "msstore" ? "Microsoft Store" : a.Source) + "]",
                        Status.Warn,
                        "Installed version: " + a.Version + "\nNewest version: " + a.Available + "\nPackage ID: " + a.Id +
                        "\n\nTo update just this app from an administrator command prompt:\n  winget upgrade --id " + a.Id + "\nTo update every app at once:\n  winget upgrade --all");
                }
            return rows;
        }

        // ---------------- Windows Update: the same search the OS does, via its COM API ----------------

        /// <summary>Each update: title, "Security Update" / "Driver" / "Update", KB id, "1"/"0" security flag, MSRC severity, description.</summary>
        private static List<string[]> WindowsUpdates(out string err)
        {
            // Returns null with err set when the agent's ProgID isn't registered; a COM failure
            // during the search itself isn't caught here and reaches the catch in Page's thread.
            err = null;
            var list = new List<string[]>();
            // Everything is late-bound: the ProgID is resolved at run time and every property or
            // method is reached by name through Get, Set and Call, so no interop assembly is
            // referenced.
            Type sessionT = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionT == null) { err = "Windows Update Agent not found"; return null; }
            object session = Activator.CreateInstance(sessionT);
            // Setting the client id is optional, so any failure is ignored.
            try { Set(session, "ClientApplicationID", "MelriVan"); } catch { }
            object searcher = Call(session, "CreateUpdateSearcher");
            try { Set(searcher, "Online", true); } catch { }            // don't use a stale local copy
            // The criteria ask only for updates that are neither installed nor hidden; the call
            // blocks until the agent answers, which is why Page runs it on its own thread with a
            // deadline.
            object result = Call(searcher, "Search", "IsInstalled=0 and IsHidden=0");
            object updates = Get(result, "Updates");
            int n = Convert.ToInt32(Get(updates, "Count"));
            for (int i = 0; i < n; i++)
            {
                // The collection is indexed through its Item property, with the index passed as
                // the args array.
                object u = Get(updates, "Item", i);
                string title = Convert.ToString(Get(u, "Title"));
                string desc = Convert.ToString(Get(u, "Description") ?? "");
                string severity = Convert.ToString(Get(u, "MsrcSeverity") ?? "");
                string kb = "";
                // Only the first KB article id is used, prefixed with "KB"; an update with no ids,
                // or ids that can't be read, keeps an empty string.
                try { object k = Get(u, "KBArticleIDs"); if (Convert.ToInt32(Get(k, "Count")) > 0) kb = "KB" + Get(k, "Item", 0); } catch { }
                string type = "Update";
                // An update counts as security if it has any severity rating, or if any category
                // name contains "Security" in any case.
                bool security = severity.Length > 0;
                try
                {
                    object cats = Get(u, "Categories");
                    int nc = Convert.ToInt32(Get(cats, "Count"));
                    for (int c = 0; c < nc; c++)
                    {
                        string cn = Convert.ToString(Get(Get(cats, "Item", c), "Name"));
                        if (cn.IndexOf("Security", StringComparison.OrdinalIgnoreCase) >= 0) security = true;
                        // The last matching category wins. Every name ending in "Updates" already
                        // passes the EndsWith test, so among the explicit names only Drivers,
                        // Feature Packs and Upgrades add anything.
                        if (cn == "Drivers" || cn == "Definition Updates" || cn == "Security Updates" ||
                            cn == "Critical Updates" || cn == "Feature Packs" || cn == "Upgrades" || cn.EndsWith("Updates"))
                            type = cn;
                    }
                }
                catch { }
                // Plural category names become singular: "Drivers" gives "Driver" and "Security
                // Updates" gives "Security Update". The default "Update" has no trailing s and is
                // left alone.
                if (type.EndsWith("s")) type = type.Substring(0, type.Length - 1);
                list.Add(new[] { title, type, kb, security ? "1" : "0", severity, desc });
            }
            return list;
        }

        /// <summary>
        /// On a COM object InvokeMember dispatches by name at run time; args carries indexer
        /// arguments such as the position passed to Item.
        /// </summary>
        private static object Get(object o, string prop, params object[] args)
        {
            return o.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, o, args);
        }
        private static void Set(object o, string prop, object v)
        {
            o.GetType().InvokeMember(prop, BindingFlags.SetProperty, null, o, new [] { v });
        }
        private static object Call(object o, string m, params object[] args)
        {
            return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, args);
        }

        // ---------------- winget: "winget upgrade" parsed from its fixed-width table ----------------

        public class AppUpdate
        {
            /// <summary>
            /// Each value is the trimmed text of a table cell; Source is empty when the table has
            /// no Source column.
            /// </summary>
            public string Name, Id, Version, Available, Source;
        }

        private static List<AppUpdate> Winget(out string err)
        {
            // Returns the parsed list, or an empty list when winget says there is nothing to
            // upgrade. It returns null with err set when winget can't be started, times out, or
            // prints no readable table.
            err = null;
            string output;
            int code;
            try
            {
                // --include-unknown also lists packages whose installed version winget can't tell.
                // The other switches accept source agreements and turn off prompts, since nothing
                // can answer them here. Output is read as UTF-8 so non-ASCII names survive.
                var psi = new ProcessStartInfo("winget", "upgrade --include-unknown --accept-source-agreements --disable-interactivity")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process p = Process.Start(psi))
                {
                    Task<string> outT = p.StandardOutput.ReadToEndAsync();   // drained so a full buffer can't block the process
                    // Standard error is read and its text discarded, so that stream can't fill up
                    // and block the process either.
                    p.StandardError.ReadToEndAsync();
                    // This 90-second limit sits inside Page's 100-second deadline, so a hung
                    // winget is killed and reported here before Page stops waiting for the thread.
                    if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } err = "winget took too long to answer"; return null; }
                    // Result blocks until the output stream ends, so the full text is returned.
                    output = outT.Result;
                    code = p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Any failure to start or read the process is shown as winget being unavailable;
                // the exception message goes to StartLog.
                err = "winget isn't available on this PC";
                StartLog.Write("winget: " + ex.Message);
                return null;
            }
            bool headerFound;
            var list = ParseWinget(output, out headerFound);
            // A header means a table was printed, so its list, empty or not, is the answer.
            if (headerFound) return list;
            if (output.IndexOf("No installed package found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                output.IndexOf("No applicable upgrade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                output.IndexOf("No available upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                return list;                                      // genuinely empty result
            // With no table, the first line of real text becomes the error detail. Each line keeps
            // only the text after its last \r, which drops overwritten progress output, and lines
            // of 3 characters or fewer, or made only of spinner characters and spaces, are
            // skipped.
            string tl = output.Split('\n').Select(l => { int j = l.LastIndexOf('\r'); return (j >= 0 ? l.Substring(j + 1) : l).Trim(); })
                              .FirstOrDefault(l => l.Length > 3 && !l.All(ch => "-\\|/ ".IndexOf(ch) >= 0));
            // A non-zero exit code is shown as eight hex digits, e.g. -1 prints as 0xFFFFFFFF.
            err = "winget couldn't list updates" + (code != 0 ? " (code 0x" + code.ToString("X8") + ")" : "") + (tl != null ? ": " + tl : "");
            return null;
        }

        /// <summary>
        /// Parses "winget upgrade" output, which is drawn with \r progress characters and
        /// then redrawn as a fixed-width table:
        ///     Name                Id                  Version   Available Source
        ///     ------------------------------------------------------------------
        ///     7-Zip 18.05 (x64)   7zip.7zip           18.05     24.09     winget
        /// Column boundaries come from the header, so long names simply push the numbers along.
        /// </summary>
        public static List<AppUpdate> ParseWinget(string output)
        {
            // For callers that don't need to know whether a header was found.
            bool headerFound;
            return ParseWinget(output, out headerFound);
        }

        /// <summary>Like ParseWinget, but says whether the table header was there at all - an empty list can mean "nothing needs updating" or "output we couldn't read".</summary>
        public static List<AppUpdate> ParseWinget(string output, out bool headerFound)
        {
            // Keeps scanning after each table for another header-and-dashes pair, so every table
            // in the output is read; duplicate Ids across tables are dropped.
            headerFound = false;
            var list = new List<AppUpdate>();
            // Line ends are unified to \n, then each line keeps only the text after its last
            // remaining \r, which is what a console shows once the progress characters have been
            // overwritten.
            var lines = output.Replace("\r\n", "\n").Split('\n')
                              .Select(l => { int j = l.LastIndexOf('\r'); return j >= 0 ? l.Substring(j + 1) : l; }).ToList();
            int i = 0;
            while (i < lines.Count)
            {
                // find the header row followed by the dashed separator row
                int hdr = -1;
                for (; i < lines.Count; i++)
                {
                    string l = lines[i];
                    // A header must hold Id, Version and Available with the surrounding spaces of
                    // a table row, and the next line must start with dashes, so ordinary text
                    // containing these words doesn't qualify.
                    if (l.Contains(" Id ") && l.Contains(" Version ") && l.Contains(" Available") &&
                        i + 1 < lines.Count && lines[i + 1].Trim().StartsWith("---"))
                    { hdr = i; break; }
                }
                if (hdr < 0) break;
                headerFound = true;
                string h = lines[hdr];
                // Each column starts one past the space before its word, i.e. where the word
                // begins. In the example header, Id starts at 20, Version at 40 and Available at
                // 50.
                int cId = h.IndexOf(" Id ") + 1, cVer = h.IndexOf(" Version ") + 1, cAv = h.IndexOf(" Available") + 1;
                // Source is optional: -1 when absent, in which case Available runs to the end of
                // the line and Source stays empty.
                int cSrc = h.IndexOf(" Source"); cSrc = cSrc < 0 ? -1 : cSrc + 1;
                // Rows begin after the dashed separator.
                i = hdr + 2;
                for (; i < lines.Count; i++)
                {
                    string l = lines[i];
                    if (l.Trim().Length == 0 || l.Length < cAv) break;     // blank / "5 upgrades available" / no table in this line
                    // A count line such as "2 upgrades available." ends this table.
                    if (Regex.IsMatch(l.Trim(), @"^\d+ (upgrades?|package)")) break;
                    var a = new AppUpdate
                    {
                        Name = Cut(l, 0, cId), Id = Cut(l, cId, cVer), Version = Cut(l, cVer, cAv),
                        Available = cSrc > 0 ? Cut(l, cAv, cSrc) : Cut(l, cAv, l.Length),
                        Source = cSrc > 0 ? Cut(l, cSrc, l.Length) : ""
                    };
                    // A name that crosses its column edge (often cut with an ellipsis) pushes Id and
                    // Version along. The package Id has no spaces, so falling back to tokens recovers them.
                    string[] tok = l.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Slicing has failed when the Id has a space or is empty. With five or more
                    // tokens the row is read from the right: Source, Available, Version, Id, and
                    // the rest joined as the name. E.g. "7-Zip 18.05 (x64) 7zip.7zip 18.05 24.09
                    // winget" gives Id "7zip.7zip" and Name "7-Zip 18.05 (x64)". A row with fewer
                    // tokens keeps its sliced values.
                    if (a.Id.Contains(" ") || a.Id.Length == 0)
                        if (tok.Length >= 5)
                        {
                            a.Source = tok[tok.Length - 1]; a.Available = tok[tok.Length - 2]; a.Version = tok[tok.Length - 3];
                            a.Id = tok[tok.Length - 4]; a.Name = string.Join(" ", tok.Take(tok.Length - 4));
                        }
                    // Rows without a name or a newer version are skipped but don't end the table.
                    if (a.Name.Length == 0 || a.Available.Length == 0) continue;
                    a.Name = a.Name.TrimEnd('\u2026', '.').Trim();   // a trailing truncation mark would suggest we didn't see the whole name
                    // The first row seen for an Id wins, across all tables.
                    if (!list.Any(x => x.Id == a.Id)) list.Add(a);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the trimmed slice from index from up to index to, clipped to the string. A start
        /// past the end or an empty range gives "" rather than throwing, so short rows yield blank
        /// fields.
        /// </summary>
        private static string Cut(string s, int from, int to)
        {
            if (from >= s.Length) return "";
            to = Math.Min(to, s.Length);
            return to <= from ? "" : s.Substring(from, to - from).Trim();
        }
    }
}
