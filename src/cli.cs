/*
 * Runs the program without a window to write reports, take a snapshot, compare against the last
 * snapshot and append an inventory line to a shared CSV. Run handles the switches in a fixed order
 * (report, safeguards, changes, snapshot, fleet) and logs each step to the console and a log file.
 * Slow work goes through Limited, so a hung query ends as a skipped step instead of a stuck
 * process. The Safeguards result is computed at most once and shared by the Safeguards report, the
 * fleet line and the final exit code. Fleet.Append gathers its values under a time limit, then
 * retries an exclusive open of the CSV and parks the line in a side folder if the file stays
 * locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace MelriVan
{
    public static class Cli
    {
        // --------------------------------------------------------------- detection
        public static bool Wanted(string[] args)
        {
            // Only an argument equal to one of Switches counts; the comparison is lowercased.
            return args.Any(a => Switches.Contains(a.ToLowerInvariant()));
        }

        // ------------------------------------------------------------------ log / IO
        private static string logFile;

        /// <summary>
        /// Both writes swallow their failures, so logging can never stop a job. Each log line is
        /// prefixed with a timestamp.
        /// </summary>
        private static void Say(string s)
        {
            try { Console.WriteLine(s); } catch { }
            try { File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n"); } catch { }
        }

        /// <summary>Value of /x or -x; "" if the switch has no value, null if it is not there.</summary>
        private static string Arg(string[] args, string name, bool optionalValue = false)
        {
            // ["/report", "C:\r.html"] gives "C:\r.html". ["/report", "/fleet", "x"] gives null,
            // or "" when optionalValue is set. ["-report:x.txt"] gives "x.txt".
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals("/" + name, StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("-" + name, StringComparison.OrdinalIgnoreCase))
                {
                    // A following argument that starts with "/", or with "-" plus a letter, is
                    // treated as another switch and not as the value; "-5" still counts as a
                    // value.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("/") &&
                        !(args[i + 1].StartsWith("-") && args[i + 1].Length > 1 && char.IsLetter(args[i + 1][1])))
                        return args[i + 1];
                    return optionalValue ? "" : null;
                }
                // Substring skips the slash or dash, the name and the colon.
                if (a.StartsWith("/" + name + ":", StringComparison.OrdinalIgnoreCase) ||
                    a.StartsWith("-" + name + ":", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(name.Length + 2);
            }
            return null;
        }

        private static bool Has(string[] args, string name)
        {
            // Matches /name, -name and /name:value.
            return args.Any(a => a.Equals("/" + name, StringComparison.OrdinalIgnoreCase) ||
                                 a.Equals("-" + name, StringComparison.OrdinalIgnoreCase) ||
                                 a.StartsWith("/" + name + ":", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>{computer} and {date} come out as this machine's name and today's date.</summary>
        private static string Expand(string path)
        {
            // The placeholders are replaced before %VAR% environment variables are expanded:
            // "{computer}.html" on a PC named PC1 gives "PC1.html".
            return Environment.ExpandEnvironmentVariables(
                path.Replace("{computer}", Environment.MachineName)
                    .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd")));
        }

        private static void Write(string file, string text)
        {
            // GetFullPath resolves a relative name against the current directory, and the folder
            // is created before the write.
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllText(file, text, Encoding.UTF8);
        }

        // --------------------------------------------------------------- the jobs
        private static readonly string[] Switches =
        {
            "/report", "/safeguards", "/snapshot", "/changes", "/fleet", "/help", "/?",
            "-report", "-safeguards", "-snapshot", "-changes", "-fleet", "-help"
        };

        /// <summary>
        /// Returns 0 when every requested job succeeded, 1 when any failed, and 2 when all
        /// succeeded but a Safeguards check failed.
        /// </summary>
        public static int Run(string[] args)
        {
            // The EXE is built as a WINDOWS program (so no black console flashes when the
            // script runs it). A windows program gets no console, so get it back when run
            // from one.
            try { AttachConsole(-1); } catch { }
            // The log lives in the data folder, so every run appends to the same file.
            logFile = Path.Combine(Settings.DataFolder, "cli.log");
            Say("MelriVan " + Program.Version + " command line: " + string.Join(" ", args));

            // Help ends the run, even if other switches are given.
            if (Has(args, "help") || Has(args, "?"))
            {
                Help();
                return 0;
            }

            // Once set to 1 this stays 1; later jobs still run after a failure.
            int exit = 0;

            // check up front for the arguments that need a file name after them
            foreach (string x in new[] { "report", "safeguards", "fleet" })
                if (Has(args, x) && string.IsNullOrEmpty(Arg(args, x)))
                {
                    // Only logged here. With no value, Arg returns null, so that job's block below
                    // is skipped.
                    Say("/" + x + " needs a file name after it, e.g. /" + x + (x == "fleet" ? " \"\\\\server\\it\\fleet.csv\"" : " \"C:\\Reports\\{computer}.html\""));
                    exit = 1;
                }

            string snapArg = Arg(args, "snapshot", true);
            // Set even without /snapshot, so /changes reads from the same folder a snapshot would
            // be saved to.
            Snapshot.FolderOverride = string.IsNullOrEmpty(snapArg) ? Snapshot.CommonFolder : Expand(snapArg);

            // Safeguards can be slow on some machines; run at most once and never let a
            // stuck check keep the process alive (a scheduled task would never finish).
            Safeguards.Result sg = null;
            // The first call runs the checks with a 5-minute limit and caches the result. A null
            // result throws, which the calling job's catch turns into exit code 1.
            Func<Safeguards.Result> useSg = () =>
            {
                if (sg == null)
                {
                    Say("Running FTC Safeguards checks...");
                    sg = Limited("Safeguards checks", Safeguards.Run, 5);
                }
                if (sg == null) throw new TimeoutException("the Safeguards checks didn't finish in time");
                return sg;
            };

            string target;

            // Collects every row page that has a builder except processes. A page that times out
            // or throws is left out instead of failing the report. A .txt name gives plain text;
            // anything else gives HTML.
            if ((target = Arg(args, "report")) != null)
            {
                try
                {
                    target = Expand(target);
                    var pages = new List<KeyValuePair<PageDef, RowList>>();
                    foreach (PageDef p in Pages.All.Where(p => p.Kind == PageKind.Rows && p.Build != null && p.Key != "processes"))
                    {
                        Say("Collecting " + p.Title + "...");
                        RowList rows = Collect(p);
                        if (rows != null) pages.Add(new KeyValuePair<PageDef, RowList>(p, rows));
                    }
                    Write(target, target.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                        ? Report.Text(pages, null, null) : Report.Html(pages, null, null));
                    Say("Report saved: " + target);
                }
                catch (Exception ex) { Say("Report FAILED: " + ex.Message); exit = 1; }
            }

            if ((target = Arg(args, "safeguards")) != null)
            {
                try
                {
                    target = Expand(target);
                    Write(target, Safeguards.Html(useSg()));
                    // The three useSg calls reuse the cached result.
                    Say("Safeguards report saved: " + target + "  (" + useSg().Score + "%, " + useSg().Verdict + ")");
                }
                catch (Exception ex) { Say("Safeguards report FAILED: " + ex.Message); exit = 1; }
            }

            // /changes is not in the up-front check, so a missing file name raises the
            // ArgumentException below and exit code 1.
            if (Has(args, "changes"))
            {
                try
                {
                    target = Arg(args, "changes");
                    if (string.IsNullOrEmpty(target)) throw new ArgumentException("/changes needs a file name");
                    target = Expand(target);
                    Say("Comparing with the last snapshot...");
                    // Runs before the snapshot block, so a run with both /changes and /snapshot
                    // compares against the previous snapshot before saving a new one.
                    RowList rows = Limited("Changes", Snapshot.Page, 5);
                    if (rows == null) throw new TimeoutException("didn't finish in time");
                    var pages = new List<KeyValuePair<PageDef, RowList>>();
                    PageDef p = Pages.Find("changes");
                    pages.Add(new KeyValuePair<PageDef, RowList>(p, rows));
                    Write(target, target.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                        ? Report.Text(pages, null, null) : Report.Html(pages, null, null));
                    Say("Changes report saved: " + target);
                }
                catch (Exception ex) { Say("Changes report FAILED: " + ex.Message); exit = 1; }
            }

            if (Has(args, "snapshot"))
            {
                try
                {
                    Say("Taking a snapshot...");
                    Snapshot s = Limited("Snapshot", Snapshot.Take, 5);
                    if (s == null) throw new TimeoutException("didn't finish in time");
                    string saved = s.Save(null);
                    Say("Snapshot saved: " + saved);
                }
                catch (Exception ex) { Say("Snapshot FAILED: " + ex.Message); exit = 1; }
            }

            if ((target = Arg(args, "fleet")) != null)
            {
                try
                {
                    target = Expand(target);
                    // With no /site the site column is empty.
                    Fleet.Append(target, Arg(args, "site") ?? "", useSg(), Say);
                    Say("Fleet line added to " + target);
                }
                catch (Exception ex) { Say("Fleet FAILED: " + ex.Message); exit = 1; }
            }

            // Exit code 1 takes precedence. Code 2 is set only when Safeguards actually ran in
            // this run and reported at least one failure.
            if (exit == 0 && sg != null && sg.Fail > 0) exit = 2;
            Say("Finished, exit code " + exit);
            return exit;
        }

        /// <summary>Runs a page's builder with a time limit, so one slow check can't stop the report.</summary>
        private static RowList Collect(PageDef p)
        {
            // Each page gets 4 minutes.
            return Limited(p.Title, p.Build, 4);
        }

        /// <summary>
        /// Runs a piece of work on its own thread and gives up waiting after `minutes`,
        /// so one hung WMI query can't stop a scheduled task from finishing.
        /// </summary>
        public static T Limited<T>(string what, Func<T> work, int minutes) where T : class
        {
            // Null is returned both for a timeout and for an exception, which is why T must be a
            // reference type.
            T result = null;
            Exception err = null;
            var th = new Thread(() => { try { result = work(); } catch (Exception ex) { err = ex; } });
            // A background thread does not keep the process alive, so a hung job that is abandoned
            // after the timeout still lets the program exit.
            th.IsBackground = true;
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
            // On timeout the thread keeps running, but its result is never read.
            if (!th.Join(TimeSpan.FromMinutes(minutes)))
            {
                Say("  " + what + " took too long - skipped");
                return null;
            }
            if (err != null)
            {
                Say("  " + what + " failed: " + err.Message);
                return null;
            }
            return result;
        }

        private static void Help()
        {
            Say(@"
MelriVan command-line options (no window is shown):
  /report <file>       full report of every page (.html or .txt)
  /safeguards <file>   printable FTC Safeguards report (.html)
  /snapshot [folder]   save a snapshot for 'Changes Since Last Visit'
  /changes <file>      what changed since the last snapshot (.html or .txt)
  /fleet <file.csv>    add one line about this PC to a shared spreadsheet
  /site ""<name>""       store / location name for the fleet line
In file names, {computer} and {date} are replaced. Example:
  MelriVan.exe /report ""\\server\it\{computer} {date}.html"" /fleet ""\\server\it\fleet.csv"" /site ""Main St""
Exit codes: 0 done, 1 something failed, 2 Safeguards checks failed.
");
        }

        /// <summary>
        /// Run passes -1, meaning the parent process's console; the call returns false when there
        /// is none, and Run ignores that.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int pid);
    }

    /// <summary>
    /// A shared spreadsheet with one line per PC: the practice's inventory. Useful for
    /// "which machines are on Windows 10?" before an end-of-support date, or for spotting
    /// antivirus that is not running.
    /// Several PCs running the scheduled task at once cannot both write the one file, so a
    /// PC that finds the file busy saves its line beside it and the next PC to run adds it.
    /// </summary>
    public static class Fleet
    {
        /// <summary>
        /// This order sets both the header and the cell order. Keys built by Values must match
        /// these names exactly, or the cell stays empty.
        /// </summary>
        public static readonly string[] Columns =
        {
            "Date", "Site", "Computer", "Domain", "Signed-in user", "Manufacturer", "Model",
            "Serial", "Age (years, from BIOS)", "Processor", "Memory GB", "Windows", "Build",
            "Windows supported until", "Windows 11 ready", "Activated", "System drive",
            "Drive health", "Free space on C:", "BitLocker C:", "Antivirus / EDR",
            "Last Windows update", "Days since update", "Local admins", "Safeguards score",
            "Safeguards failed", "Safeguards failures", "IP address", "MAC address",
            "MelriVan version"
        };

        /// <summary>
        /// "Main St, Suite 2" becomes "\"Main St, Suite 2\""; a"b becomes "\"a\"\"b\"". Line breaks
        /// become spaces only inside values that get quoted. Null becomes an empty cell.
        /// </summary>
        private static string Csv(string s)
        {
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + s.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\""
                : s;
        }

        public static void Append(string file, string site, Safeguards.Result sg, Action<string> say)
        {
            say("Collecting fleet information...");
            // If collecting the values times out or fails, the line still records the date (in
            // current-culture digits), the computer and the site.
            var values = Cli.Limited("Fleet information", () => Values(site, sg), 5)
                         ?? new Dictionary<string, string> { { "Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, { "Computer", Environment.MachineName }, { "Site", site } };

            // Columns with no value produce empty cells, so every line has the same number of
            // fields.
            string line = string.Join(",", Columns.Select(c => Csv(values.ContainsKey(c) ? values[c] : ""))) + "\r\n";

            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // For fleet.csv the side folder is "fleet pending", next to the file.
            string pending = Path.Combine(dir ?? "", Path.GetFileNameWithoutExtension(file) + " pending");
            var rnd = new Random();

            // Up to 60 tries, each followed by a random 0.5 to 1.5 second wait, or roughly 30 to
            // 90 seconds in all. The random wait keeps PCs that collide from retrying in step.
            for (int tries = 0; tries < 60; tries++)
            {
                try
                {
                    // FileShare.None gives an exclusive lock, so another PC writing at the same
                    // moment gets an IOException and waits.
                    using (var fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        // An empty file gets the byte-order mark and the header before any lines.
                        bool fresh = fs.Length == 0;
                        fs.Seek(0, SeekOrigin.End);

                        var sb = new StringBuilder();
                        if (fresh) sb.Append(string.Join(",", Columns)).Append("\r\n");

                        // lines other PCs saved while the file was busy
                        string[] stale = Directory.Exists(pending) ? Directory.GetFiles(pending, "*.csvline") : new string[0];
                        // Parked lines go in before this PC's own line. A parked file that cannot
                        // be read is skipped and left in place.
                        foreach (string s in stale)
                        {
                            try { sb.Append(File.ReadAllText(s, Encoding.UTF8)); } catch { }
                        }
                        sb.Append(line);

                        if (fresh)
                        {
                            // The byte-order mark is written only into an empty file, never in the
                            // middle of an existing one.
                            byte[] bom = Encoding.UTF8.GetPreamble();
                            fs.Write(bom, 0, bom.Length);
                        }
                        byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                        fs.Write(data, 0, data.Length);
                        fs.Flush();

                        // Parked files are deleted only after the write and flush succeed, so a
                        // failed write keeps them for a later run.
                        foreach (string s in stale) { try { File.Delete(s); } catch { } }
                    }
                    return;
                }
                catch (IOException)
                {
                    // somebody has it open (probably Excel) - wait a random moment and retry
                    Thread.Sleep(500 + rnd.Next(1000));
                }
            }

            // still locked: park the line beside the file for the next PC to run
            Directory.CreateDirectory(pending);
            // The machine name plus a timestamp keeps lines from different PCs, and from repeated
            // runs, in separate files.
            File.WriteAllText(Path.Combine(pending, Environment.MachineName + " " +
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csvline"), line, Encoding.UTF8);
            say("The fleet file is in use (open in Excel?) - this PC's line was saved in '" + pending + "' and will be added on the next run.");
        }

        /// <summary>
        /// Each source is read in its own Try, so a failing query leaves only its own columns
        /// empty.
        /// </summary>
        private static Dictionary<string, string> Values(string site, Safeguards.Result sg)
        {
            var v = new Dictionary<string, string>();
            var oldSerial = Settings.SerialOverride;
            // Forced on for the whole collection; the finally block puts back the old value even
            // if something throws.
            Settings.SerialOverride = true;
            try
            {
                v["Date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                v["Site"] = site;
                v["Computer"] = Environment.MachineName;
                v["MelriVan version"] = Program.Version;

                Try(() =>
                {
                    var cs = Wmi.First("SELECT Manufacturer, Model, Domain, UserName FROM Win32_ComputerSystem");
                    v["Manufacturer"] = Wmi.S(cs, "Manufacturer");
                    v["Model"] = Wmi.S(cs, "Model");
                    v["Domain"] = Wmi.S(cs, "Domain");
                    v["Signed-in user"] = Wmi.S(cs, "UserName");
                });
                Try(() =>
                {
                    var bios = Wmi.First("SELECT SerialNumber, ReleaseDate FROM Win32_BIOS");
                    v["Serial"] = Wmi.S(bios, "SerialNumber");
                    DateTime? rel = Wmi.Date(bios, "ReleaseDate");
                    // Release dates in or before 2000 are ignored. 1461 days since release gives
                    // 1461 / 365.25 = "4.0".
                    if (rel != null && rel.Value.Year > 2000)
                        v["Age (years, from BIOS)"] = ((DateTime.Now - rel.Value).TotalDays / 365.25).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                });
                Try(() =>
                {
                    var p = Wmi.First("SELECT Name FROM Win32_Processor");
                    v["Processor"] = Fmt.Clean(Wmi.S(p, "Name"));
                });
                Try(() =>
                {
                    long mem = Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory").Sum(m => Wmi.L(m, "Capacity"));
                    // Capacities of all modules are summed: 17179869184 bytes / 1073741824 gives
                    // "16".
                    v["Memory GB"] = (mem / 1073741824.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                });
                Try(() =>
                {
                    var os = Wmi.First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
                    string caption = Wmi.S(os, "Caption") ?? "";
                    // A build number that cannot be parsed is left as 0.
                    int build; int.TryParse(Wmi.S(os, "BuildNumber"), out build);
                    v["Windows"] = caption.Replace("Microsoft ", "");
                    v["Build"] = build.ToString();
                    string note;
                    DateTime? ended = Safeguards.WindowsEndOfSupport(caption, build, out note);
                    // " (ENDED)" is added when the date is before today.
                    v["Windows supported until"] = ended == null ? "unknown" : ended.Value.ToString("yyyy-MM-dd") + (ended.Value < DateTime.Today ? " (ENDED)" : "");
                });
                Try(() =>
                {
                    Win11.Report w = Win11.Run();
                    // When checks fail, the column lists the names of the failed checks. Unknown
                    // results with no failures give "Probably".
                    v["Windows 11 ready"] = w.AlreadyWin11 ? "Already Windows 11"
                        : (w.Fails > 0 ? "No - " + string.Join("; ", w.Checks.Where(c => c.Status == Status.Bad).Select(c => c.Name))
                        : (w.Unknown > 0 ? "Probably" : "Yes"));
                });
                Try(() =>
                {
                    var lic = Wmi.First("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND Name LIKE 'Windows%'");
                    // LicenseStatus 1 means "Yes"; any other value means "No"; no matching product
                    // means "unknown".
                    v["Activated"] = lic == null ? "unknown" : (Wmi.L(lic, "LicenseStatus") == 1 ? "Yes" : "No");
                });
                Try(() =>
                {
                    var disks = Wmi.Query(@"root\Microsoft\Windows\Storage",
                        "SELECT FriendlyName, MediaType, HealthStatus FROM MSFT_PhysicalDisk");
                    // Every physical disk is listed, joined by " + ". MediaType 4 is tagged SSD
                    // and 3 HDD.
                    v["System drive"] = string.Join(" + ", disks.Select(d =>
                        Wmi.S(d, "FriendlyName") + (Wmi.L(d, "MediaType") == 4 ? " (SSD)" : (Wmi.L(d, "MediaType") == 3 ? " (HDD)" : ""))));
                    // Health 2 on any disk gives UNHEALTHY, which outranks Warning for 1. With no
                    // disks the cell stays empty.
                    v["Drive health"] = disks.Count == 0 ? "" : (disks.Any(d => Wmi.L(d, "HealthStatus") == 2) ? "UNHEALTHY"
                        : disks.Any(d => Wmi.L(d, "HealthStatus") == 1) ? "Warning" : "Healthy");
                    var drv = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:");
                    // 50 GB free of 200 GB gives "(25%)". Math.Max avoids dividing by zero.
                    v["Free space on C:"] = Fmt.Bytes(drv.AvailableFreeSpace) + " (" +
                        (100.0 * drv.AvailableFreeSpace / Math.Max(1, drv.TotalSize)).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%)";
                });
                Try(() =>
                {
                    // Without admin rights the column says so instead of trying the query.
                    if (!Native.IsAdmin) { v["BitLocker C:"] = "needs admin"; return; }
                    string sysd = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
                    // The volume letter loses its trailing backslash, so "C:\" matches "C:".
                    var vol = Collect.BitLockerVolumes().FirstOrDefault(x => x.Letter.TrimEnd('\\').Equals(sysd, StringComparison.OrdinalIgnoreCase));
                    v["BitLocker C:"] = vol == null ? "Not available" : vol.Text;
                });
                Try(() =>
                {
                    v["Antivirus / EDR"] = string.Join("; ", SecuritySoftware.Detect()
                        .Where(x => x.Active && (x.Category.Contains("Antivirus") || x.Category.StartsWith("EDR")))
                        .Select(x => x.Name).Distinct().ToArray());
                });
                Try(() =>
                {
                    DateTime up = Safeguards.LastUpdate();
                    // DateTime.MinValue means no update date was found, and both update columns
                    // are left empty.
                    if (up > DateTime.MinValue)
                    {
                        v["Last Windows update"] = up.ToString("yyyy-MM-dd");
                        v["Days since update"] = ((int)(DateTime.Now - up).TotalDays).ToString();
                    }
                });
                Try(() =>
                {
                    v["Local admins"] = string.Join("; ", Collect.AdminMembers().ToArray());
                });
                // Without a Safeguards result the three Safeguards columns stay empty.
                if (sg != null)
                {
                    v["Safeguards score"] = sg.Score + "% (" + sg.Grade + ")";
                    v["Safeguards failed"] = sg.Fail.ToString();
                    v["Safeguards failures"] = string.Join("; ", sg.Checks.Where(c => c.Status == Status.Bad).Select(c => c.Name));
                }
                Try(() =>
                {
                    // Takes the first IP-enabled adapter that has a default gateway, then its
                    // first address containing a dot, i.e. the IPv4 address.
                    var nic = Wmi.Query("SELECT IPAddress, MACAddress, DefaultIPGateway FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True")
                              .FirstOrDefault(x => Wmi.Get(x, "DefaultIPGateway") is string[]);
                    var ips = nic == null ? null : Wmi.Get(nic, "IPAddress") as string[];
                    if (ips != null) v["IP address"] = ips.FirstOrDefault(i => i.Contains("."));
                    if (nic != null) v["MAC address"] = Wmi.S(nic, "MACAddress");
                });
            }
            finally { Settings.SerialOverride = oldSerial; }
            return v;
        }

        /// <summary>
        /// Swallows any exception, so the remaining columns are still collected.
        /// </summary>
        private static void Try(Action a)
        {
            try { a(); } catch { }
        }
    }
}
