/*
 * Collects an inventory of the local computer as category, item and value entries, writes it as a
 * UTF-8 text file with '#key=value' header lines followed by tab-separated data lines, reads such
 * files back, and compares two of them to build a page of changes. Take runs one guarded Step per
 * category, and only the categories whose step finished go into Ok. Diff compares only categories
 * present in both snapshots' Ok sets, so a failed query does not show up as everything removed.
 * Save prunes old files through ListFor, which matches files to this computer by serial or by
 * machine name. Page takes a fresh snapshot, picks an earlier one, diffs them, ranks the changes
 * with Severity and renders them as rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelriVan
{
    /// <summary>
    /// A saved inventory of this computer, so the next visit can say what changed.
    /// One timestamped file per run is kept (older ones are cleaned up), so going back through
    /// history means opening an older file. The file is plain text: one fact per line.
    /// </summary>
    public class Snapshot
    {
        /// <summary>The snapshot chosen from the History list (null = compare with the last visit).</summary>
        public static string CompareWith;

        /// <summary>Where snapshots go. Empty = next to the results file.</summary>
        public static string FolderOverride;

        /// <summary>
        /// Categories whose collection step finished without throwing, or that were named on a
        /// file's Ok= header line. Diff compares only categories found here in both snapshots.
        /// </summary>
        public readonly HashSet<string> Ok = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays true until Load meets an Ok= header. If it is still true after reading, every
        /// category found in the data is treated as tracked.
        /// </summary>
        private bool legacy = true; // old files had no Ok= line
        /// <summary>
        /// Category to item to value. Both levels are sorted case-insensitively, so Save writes
        /// lines in a stable order and Diff looks up keys regardless of case.
        /// </summary>
        public readonly SortedDictionary<string, SortedDictionary<string, string>> Data =
            new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public string Machine;
        public string Serial;
        public string Version;
        public string File;
        public string User;
        public bool Admin;
        /// <summary>
        /// Local time of collection. Load leaves it at DateTime.MinValue when the header is missing
        /// or unparsable, and in that case Load returns null.
        /// </summary>
        public DateTime Taken;

        public Snapshot() { }

        /// <summary>
        /// Adds one item and skips blank item names. Tabs and line breaks become spaces because the
        /// file uses tabs as field separators and one line per fact. A repeated item name gets a
        /// numbered suffix instead of overwriting the first: three processors named 'X' become 'X',
        /// 'X #2' and 'X #3'.
        /// </summary>
        private void Put(string cat, string item, string value)
        {
            if (string.IsNullOrWhiteSpace(item)) return;
            SortedDictionary<string, string> d;
            // A category dictionary is created on first use, so a category that received no items
            // only exists if Step adds it.
            if (!Data.TryGetValue(cat, out d)) Data[cat] = d = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            item = Clean(item); value = Clean(value ?? "");
            string key = item; int n = 2;
            while (d.ContainsKey(key)) key = item + " #" + n++;
            d[key] = value;
        }
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim(); }

        /// <summary>
        /// Builds a snapshot of the running machine without saving it. Each category runs inside
        /// Step, so one failing query leaves only that category out of Ok instead of aborting the
        /// whole snapshot.
        /// </summary>
        public static Snapshot Take()
        {
            var s = new Snapshot { Machine = Environment.MachineName, Taken = DateTime.Now, Version = Program.Version,
                Admin = Native.IsAdmin, User = Environment.UserDomainName + "\\" + Environment.UserName };
            // The previous SerialOverride value is restored in the finally block, so the setting
            // returns to what it was even if collection throws.
            bool? oldOverride = Settings.SerialOverride;
            Settings.SerialOverride = true; // the saved record needs the real internal numbers
            try
            {
                Step(s, new[] { "Computer" }, () =>
                {
                    var cs = Wmi.First("SELECT Manufacturer, Model, TotalPhysicalMemory, Domain FROM Win32_ComputerSystem");
                    var bios = Wmi.First("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
                    var os = Wmi.First("SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem");
                    if (cs != null) { s.Put("Computer", "Model", Wmi.S(cs, "Manufacturer") + " " + Wmi.S(cs, "Model")); s.Put("Computer", "Domain / workgroup", Wmi.S(cs, "Domain")); }
                    // Capacity is summed over the installed memory modules. For example, two 8 GiB
                    // modules give one 16 GiB entry. With no modules the sum is 0 and the item is
                    // left out.
                    long mem = Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory").Sum(m => Wmi.L(m, "Capacity"));
                    if (mem > 0) s.Put("Computer", "Memory installed", Fmt.Bytes(mem));
                    // The serial is stored in two places. The header field lets ListFor match
                    // files to this computer, and the data item lets a changed serial show up in
                    // the diff.
                    if (bios != null) { s.Serial = Wmi.S(bios, "SerialNumber"); s.Put("Computer", "Serial number", s.Serial); s.Put("Computer", "BIOS version", Wmi.S(bios, "SMBIOSBIOSVersion") + " (" + Fmt.DateOnly(Wmi.Date(bios, "ReleaseDate")) + ")"); }
                    if (os != null) s.Put("Computer", "Windows", Wmi.S(os, "Caption") + " " + Wmi.S(os, "OSArchitecture") + " build " + Wmi.S(os, "BuildNumber"));
                    foreach (var p in Wmi.Query("SELECT Name FROM Win32_Processor")) s.Put("Computer", "Processor", Fmt.Clean(Wmi.S(p, "Name")));
                });
                Step(s, new[] { "Drives" }, () =>
                {
                    // The Storage namespace is tried first. If it returns no disks,
                    // Win32_DiskDrive is used instead, and that source gives a status string
                    // rather than a health code.
                    var phys = Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, SerialNumber, Size, HealthStatus FROM MSFT_PhysicalDisk");
                    if (phys.Count > 0)
                        foreach (var p in phys)
                        {
                            // HealthStatus 0, 1 and 2 map to Healthy, Warning and Unhealthy, and
                            // any other value to Unknown. Severity treats a Changed drive whose
                            // new value contains 'health Healthy' as routine.
                            long h = Wmi.L(p, "HealthStatus");
                            // The serial is part of the item name, so two drives of the same model
                            // stay separate entries. A null serial shows as '?'.
                            s.Put("Drives", Wmi.S(p, "FriendlyName") + " (serial " + (Wmi.S(p, "SerialNumber") ?? "?").Trim() + ")",
                                Fmt.DiskSize(Wmi.L(p, "Size")) + ", health " + (h == 0 ? "Healthy" : h == 1 ? "Warning" : h == 2 ? "Unhealthy" : "Unknown"));
                        }
                    else
                        foreach (var d in Wmi.Query("SELECT Model, SerialNumber, Size, Status FROM Win32_DiskDrive"))
                            s.Put("Drives", Wmi.S(d, "Model") + " (serial " + (Wmi.S(d, "SerialNumber") ?? "?").Trim() + ")", Fmt.DiskSize(Wmi.L(d, "Size")) + ", status " + Wmi.S(d, "Status"));
                });
                Step(s, new[] { "Programs" }, () =>
                {
                    // Apps whose Scope is 'Current user' are left out, so the result does not
                    // depend on which account runs the snapshot.
                    foreach (var a in Collect.InstalledApps().Where(a => a.Scope != "Current user"))
                        s.Put("Programs", a.Name, a.Version ?? "");
                });
                Step(s, new[] { "Startup" }, () =>
                {
                    foreach (var o in Wmi.Query("SELECT Name, Command, Location FROM Win32_StartupCommand"))
                        s.Put("Startup", Wmi.S(o, "Name"), Wmi.S(o, "Command"));
                });
                // When the account is not an administrator, the category never enters Ok, so Diff
                // skips it rather than reporting every task as removed.
                if (s.Admin) Step(s, new[] { "Scheduled tasks" }, () => // a standard account gets partial task lists
                {
                    foreach (var task in ScheduledTasks()) s.Put("Scheduled tasks", task, "present");
                });
                Step(s, new[] { "Services" }, () =>
                {
                    foreach (var o in Wmi.Query("SELECT Name, DisplayName, StartMode, StartName FROM Win32_Service"))
                    {
                        string name = Wmi.S(o, "Name") ?? "";
                        // Services whose name ends in an underscore followed by four or more hex
                        // digits, such as 'Name_1a2b3', are skipped.
                        if (Regex.IsMatch(name, "_[0-9a-fA-F]{4,}$")) continue;
                        // The item joins the display name and the short name, and falls back to
                        // the short name when DisplayName is null.
                        s.Put("Services", (Wmi.S(o, "DisplayName") ?? name) + " (" + name + ")", Wmi.S(o, "StartMode") + ", runs as " + Wmi.S(o, "StartName"));
                    }
                });
                Step(s, new[] { "Drivers" }, () =>
                {
                    // Sorting by DeviceID before Put makes devices that share a name get their
                    // '#2' and '#3' suffixes in the same order on every run, so the suffixes do
                    // not shift between snapshots.
                    foreach (var d in Wmi.Query("SELECT DeviceName, DriverVersion, DeviceID FROM Win32_PnPSignedDriver").OrderBy(x => Wmi.S(x, "DeviceID")))
                        if (!string.IsNullOrEmpty(Wmi.S(d, "DeviceName")) && !string.IsNullOrEmpty(Wmi.S(d, "DriverVersion")))
                            s.Put("Drivers", Wmi.S(d, "DeviceName"), Wmi.S(d, "DriverVersion"));
                });
                // One step fills two categories. If AdminMembers throws, neither category is
                // marked Ok, even though Users may already hold entries.
                Step(s, new[] { "Users", "Administrators" }, () =>
                {
                    foreach (var u in Accounts.AllUsers())
                        s.Put("Users", u.Name, (u.IsAdmin ? "administrator" : "standard user") + (u.Disabled ? ", disabled" : ", enabled"));
                    foreach (var m in Collect.AdminMembers()) s.Put("Administrators", m, "member");
                });
                Step(s, new[] { "Shares" }, () =>
                {
                    foreach (var sh in Wmi.Query("SELECT Name, Path FROM Win32_Share")) s.Put("Shares", Wmi.S(sh, "Name"), Wmi.S(sh, "Path"));
                });
                Step(s, new[] { "Printers" }, () =>
                {
                    foreach (var p in Wmi.Query("SELECT Name, DriverName, PortName, Default FROM Win32_Printer"))
                        s.Put("Printers", Wmi.S(p, "Name"), Wmi.S(p, "DriverName") + " on " + Wmi.S(p, "PortName") + (Wmi.B(p, "Default") == true ? " (default)" : ""));
                });
                Step(s, new[] { "Network" }, () =>
                {
                    var dns = new List<string>();
                    foreach (var c in Wmi.Query("SELECT DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True"))
                    {
                        // DNSServerSearchOrder is a string array, or null for adapters without
                        // servers. Servers are de-duplicated across adapters and then sorted
                        // ordinally, so a change in adapter order alone is not reported as a
                        // change.
                        var serv = Wmi.Get(c, "DNSServerSearchOrder") as string[];
                        if (serv != null) foreach (var d in serv) if (!dns.Contains(d)) dns.Add(d);
                    }
                    dns.Sort(StringComparer.Ordinal);
                    s.Put("Network", "DNS servers", dns.Count == 0 ? "none" : string.Join(", ", dns.ToArray()));
                    string hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                    // Counts non-blank lines that do not start with '#'. A failed read leaves the
                    // hosts item out without failing the Network step.
                    try { int hostsN = System.IO.File.ReadAllLines(hosts).Count(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")); s.Put("Network", "Hosts file entries", hostsN.ToString()); } catch { }
                });
                Step(s, new[] { "Security" }, () =>
                {
                    // Products in the Firewall category are skipped here because firewall state is
                    // recorded per profile on the next line.
                    foreach (var p in SecuritySoftware.Detect().Where(x => x.Category != "Firewall"))
                        s.Put("Security", "Security software: " + p.Name, p.Active ? "active" : "installed, not running");
                    foreach (var fw in Safeguards.FirewallProfiles()) s.Put("Security", "Firewall (" + fw.Key + " networks)", fw.Value ? "on" : "off");
                    s.Put("Security", "Remote Desktop", Safeguards.RdpAllowed() ? "allowed" : "not allowed");
                    // A missing Start value, or a value of 4, is recorded as disabled. Any other
                    // value is recorded as enabled.
                    object smb10 = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start");
                    s.Put("Security", "SMB1 client", smb10 == null || Convert.ToInt32(smb10) == 4 ? "disabled" : "enabled");
                    // A missing EnableLUA value, or a value of 1, is recorded as on. Anything else
                    // is recorded as off.
                    object lua = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
                    s.Put("Security", "User Account Control", lua == null || Convert.ToInt32(lua) == 1 ? "on" : "off");
                });
                // Like scheduled tasks, this category is only collected for an administrator and
                // otherwise stays out of Ok.
                if (s.Admin) Step(s, new[] { "Encryption" }, () =>
                {
                    foreach (var b in Collect.BitLockerVolumes()) s.Put("Encryption", "BitLocker " + b.Letter, b.Text);
                });
                Step(s, new[] { "Updates" }, () =>
                {
                    foreach (var h in Wmi.Query("SELECT HotFixID, Description FROM Win32_QuickFixEngineering")) s.Put("Updates", Wmi.S(h, "HotFixID"), Wmi.S(h, "Description"));
                });
            }
            finally { Settings.SerialOverride = oldOverride; }
            return s;
        }

        /// <summary>
        /// Runs one collection action. Only when the action returns normally are its categories
        /// added to Ok, each given an empty dictionary if nothing was put, so 'collected, found
        /// nothing' stays distinct from 'not collected'. An exception is logged and its categories
        /// stay out of Ok.
        /// </summary>
        private static void Step(Snapshot s, string[] cats, Action a)
        {
            try
            {
                a();
                foreach (var c in cats) { s.Ok.Add(c); if (!s.Data.ContainsKey(c)) s.Data[c] = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
            }
            catch (Exception ex) { StartLog.Write("snapshot step failed (" + string.Join(", ", cats) + "): " + ex.Message); }
        }

        /// <summary>Non-Microsoft scheduled tasks.</summary>
        private static List<string> ScheduledTasks()
        {
            var list = new List<string>();
            // Asks for CSV output without a header line and gives the command 30 seconds. Null
            // output is treated as empty.
            string csv = Collect.RunHidden("schtasks.exe", "/query /fo csv /nh", 30000) ?? "";
            foreach (string raw in csv.Split('\n'))
            {
                string line = raw.Trim();
                // Only lines whose first field starts with a quoted backslash path count, and the
                // name runs up to the next quote: '"\Vendor\Updater","..."' gives
                // '\Vendor\Updater'.
                if (!line.StartsWith("\"\\")) continue;
                int end = line.IndexOf('"', 1);
                if (end < 0) continue;
                string name = line.Substring(1, end - 1);
                // Tasks under \Microsoft\ are skipped, and a name listed more than once is kept
                // only once.
                if (name.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                if (!list.Contains(name)) list.Add(name);
            }
            return list;
        }

        /// <summary>
        /// A fixed subfolder of the all-users application data folder. ListFor searches it as well
        /// as Folder when no folder is given.
        /// </summary>
        public static string CommonFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belvelor", "MelriVan", "Snapshots"); }
        }
        public static string Folder
        {
            get
            {
                // An override folder is created if possible and returned even when creation fails.
                if (!string.IsNullOrEmpty(FolderOverride)) { try { Directory.CreateDirectory(FolderOverride); } catch { } return FolderOverride; }
                string baseDir = Path.GetDirectoryName(Bench.ResultsFile);
                // In the app's own data folder the subfolder is "Snapshots". Next to a results
                // file anywhere else it is "MelriVan Snapshots", so the purpose is clear on a shared
                // drive or stick.
                string local = Path.Combine(baseDir, baseDir == Settings.DataFolder ? "Snapshots" : "MelriVan Snapshots");
                // The path is returned whether or not creation worked. Save calls CreateDirectory
                // again and throws there if the folder still cannot be made.
                try { Directory.CreateDirectory(local); return local; } catch { return local; }
            }
        }

        /// <summary>
        /// Replaces every character that is not allowed in file names with '_', so any machine name
        /// yields a usable file name.
        /// </summary>
        private static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }

        /// <summary>
        /// Writes the header lines first and the data lines after them, which is what lets Load
        /// with headerOnly stop at the first data line. Returns the full path and also stores it in
        /// File.
        /// </summary>
        public string Save(string folder = null)
        {
            folder = folder ?? Folder;
            Directory.CreateDirectory(folder);
            var sb = new StringBuilder();
            sb.AppendLine("#MelriVan snapshot");
            sb.AppendLine("#Machine=" + Machine);
            sb.AppendLine("#Serial=" + Serial);
            // A fixed pattern with the invariant culture lets Load's TryParseExact read the value
            // back on any locale. Only whole seconds are kept.
            sb.AppendLine("#Taken=" + Taken.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("#Version=" + Version);
            // bool.ToString writes 'True' or 'False', and Load treats exactly 'True' as an
            // administrator.
            sb.AppendLine("#Admin=" + Admin);
            sb.AppendLine("#User=" + User);
            // Category names are sorted and joined with '|'. An empty Ok set writes an empty
            // value, and because the line is still present, Load treats the file as non-legacy.
            sb.AppendLine("#Ok=" + string.Join("|", Ok.OrderBy(c => c).ToArray()));
            foreach (var cat in Data)
                foreach (var kv in cat.Value)
                    sb.Append(cat.Key).Append('\t').Append(kv.Key).Append('\t').AppendLine(kv.Value);
            // The name is the machine name plus the timestamp to the second, so two saves of the
            // same machine within one second share a name, and the later one overwrites the
            // earlier.
            File = Path.Combine(folder, Safe(Machine) + "_" + Taken.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".wsnap");
            System.IO.File.WriteAllText(File, sb.ToString(), new UTF8Encoding(false));
            // Cleanup: keep the 60 newest
            try { foreach (var snap in ListFor(Machine, Serial, folder).Skip(60)) System.IO.File.Delete(snap.File); } catch { }
            return File;
        }

        /// <summary>Reads a snapshot file. headerOnly skips the data (for listing history).</summary>
        public static Snapshot Load(string file, bool headerOnly = false)
        {
            try
            {
                var s = new Snapshot { File = file };
                // Lines are read lazily, so with headerOnly the file is only read up to the first
                // data line.
                foreach (string raw in System.IO.File.ReadLines(file, Encoding.UTF8))
                {
                    // A byte order mark on the first line is removed so that "#MelriVan snapshot" and
                    // the header keys still match. Files are written without a BOM, so this only
                    // covers files written by other tools.
                    string line = raw.TrimStart('\uFEFF');
                    if (line.StartsWith("#"))
                    {
                        // Header lines without '=', such as the title line, are skipped, and
                        // unknown keys are ignored.
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(1, eq - 1), val = line.Substring(eq + 1);
                        if (key == "Machine") s.Machine = val;
                        else if (key == "Serial") s.Serial = val;
                        else if (key == "Version") s.Version = val;
                        else if (key == "Admin") s.Admin = val == "True";
                        else if (key == "User") s.User = val;
                        else if (key == "Taken") { DateTime t; DateTime.TryParseExact(val, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t); s.Taken = t; }
                        else if (key == "Ok") { s.legacy = false; foreach (var c in val.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)) s.Ok.Add(c); }
                        continue;
                    }
                    // Headers come before data in saved files, so breaking here reads only the
                    // header block.
                    if (headerOnly) break;
                    var p = line.Split('\t');
                    // Lines with fewer than three tab-separated fields are ignored, and any fields
                    // beyond the third are dropped.
                    if (p.Length >= 3) s.Put(p[0], p[1], p[2]);
                }
                if (s.legacy) foreach (var c in s.Data.Keys) s.Ok.Add(c); // an old file tracked every category it has
                // Returns null for a file without a readable Taken value. Any read error also
                // returns null, so callers simply skip that file.
                return s.Taken == DateTime.MinValue ? null : s;
            }
            catch { return null; }
        }

        /// <summary>Snapshots of this computer, newest-first. Looks in the snapshot folder and in the shared all-users folder.</summary>
        public static List<Snapshot> ListFor(string machine, string serial, string folder = null)
        {
            // With a folder given (as in Save's cleanup), only that folder is searched. Otherwise
            // the snapshot folder and the common folder are both searched, and Distinct stops the
            // same path from being scanned twice.
            var folders = folder != null ? new List<string> { folder } : new List<string> { Folder, CommonFolder };
            var all = new List<Snapshot>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in folders.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir, "*.wsnap"))
                    {
                        // duplicates: same computer stored under both folders
                        if (!seen.Add(Path.GetFileName(f))) continue;
                        Snapshot s = Load(f, true);
                        if (s == null) continue;
                        // Serial matching is used only when both serials are present and BadSerial
                        // accepts the given one. Otherwise the machine name decides. For example,
                        // 'To be filled by O.E.M.' contains 'o.e.m', so matching falls back to the
                        // name.
                        bool serialMatch = !string.IsNullOrWhiteSpace(serial) && !string.IsNullOrWhiteSpace(s.Serial) && !BadSerial(serial);
                        bool same = serialMatch ? string.Equals(s.Serial.Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase)
                                                : string.Equals(s.Machine, machine, StringComparison.OrdinalIgnoreCase);
                        if (same) all.Add(s);
                    }
                }
                catch { }
            }
            // Sorted newest first. Callers rely on this order for the ten-minute check, for the
            // default comparison and for cleanup.
            return all.OrderByDescending(s => s.Taken).ToList();
        }

        /// <summary>
        /// Treats a serial as unusable when it is shorter than 4 characters after trimming,
        /// contains a common placeholder phrase, or is made only of zeros. For example, '0000000'
        /// and 'Default string' are both rejected.
        /// </summary>
        private static bool BadSerial(string s)
        {
            s = s.Trim().ToLowerInvariant();
            return s.Length < 4 || s.Contains("o.e.m") || s.Contains("default") || s.Contains("system serial") || s.All(c => c == '0');
        }

        /// <summary>Saves a fresh snapshot when Windows starts (unless one was taken in the last 10 minutes).</summary>
        public static void AutoSave()
        {
            try
            {
                string serial = null;
                // Only the BIOS serial is read here, which is enough for ListFor to find this
                // computer's files without taking a full snapshot first.
                var bios = Wmi.First("SELECT SerialNumber FROM Win32_BIOS");
                if (bios != null) serial = Wmi.S(bios, "SerialNumber");
                var recent = ListFor(Environment.MachineName, serial).FirstOrDefault();
                // A snapshot from the last ten minutes means nothing new is saved.
                if (recent != null && (DateTime.Now - recent.Taken).TotalMinutes < 10) return;
                Take().Save();
                StartLog.Write("snapshot saved");
            }
            catch (Exception ex) { StartLog.Write("snapshot failed: " + ex.Message); }
        }

        /// <summary>
        /// Kind is 'Added', 'Removed' or 'Changed'. Old is null for Added and New is null for
        /// Removed.
        /// </summary>
        public class Change { public string Category, Item, Kind, Old, New; }

        public static List<Change> Diff(Snapshot older, Snapshot newer)
        {
            var changes = new List<Change>();
            var none = new SortedDictionary<string, string>();
            // Only categories tracked in both snapshots are compared, in alphabetical order.
            foreach (var cat in older.Ok.Where(newer.Ok.Contains).OrderBy(c => c))
            {
                SortedDictionary<string, string> a, b;
                // A category in Ok but missing from Data compares as empty.
                if (!older.Data.TryGetValue(cat, out a)) a = none;
                if (!newer.Data.TryGetValue(cat, out b)) b = none;
                foreach (var k in b.Keys.Where(k => !a.ContainsKey(k))) changes.Add(new Change { Category = cat, Item = k, Kind = "Added", New = b[k] });
                foreach (var k in a.Keys.Where(k => !b.ContainsKey(k))) changes.Add(new Change { Category = cat, Item = k, Kind = "Removed", Old = a[k] });
                // Keys match case-insensitively, but values are compared with ordinal string
                // inequality, so a change that only affects case counts as Changed.
                foreach (var k in a.Keys.Where(k => b.ContainsKey(k) && a[k] != b[k])) changes.Add(new Change { Category = cat, Item = k, Kind = "Changed", Old = a[k], New = b[k] });
            }
            // Programs: roll an update (same program, different version) into one line
            foreach (string cat in new[] { "Programs" })
            {
                // A removed program whose name, with version numbers and architecture tags
                // stripped, matches an added program becomes a single Changed entry. Each Added
                // entry is consumed by at most one removal.
                var removed = changes.Where(c => c.Category == cat && c.Kind == "Removed").ToList();
                foreach (var r in removed)
                {
                    string stem = Stem(r.Item);
                    var add = changes.FirstOrDefault(c => c.Category == cat && c.Kind == "Added" && Stem(c.Item) == stem && stem.Length >= 3);
                    if (add == null) continue;
                    changes.Remove(add); changes.Remove(r);
                    // For example, removed 'Tool 7.2 (x64)' and added 'Tool 7.3 (x64)' both stem
                    // to 'tool', giving one Changed entry whose Old and New hold each full name
                    // followed by its version.
                    changes.Add(new Change { Category = cat, Item = add.Item, Kind = "Changed", Old = r.Item + " " + r.Old, New = add.Item + " " + add.New });
                }
            }
            return changes;
        }
        /// <summary>
        /// Lowercases the name, removes runs of digits, dots, hyphens and underscores along with
        /// the listed bitness tags, and trims. The result must be at least 3 characters for a match
        /// to count.
        /// </summary>
        private static string Stem(string s) { return Regex.Replace(s.ToLowerInvariant(), @"[\d\.\-_]+|\(x64\)|\(x86\)|\(64-bit\)|\(32-bit\)", "").Trim(); }

        /// <summary>
        /// In these categories a newly added item is rated worth a look.
        /// </summary>
        private static readonly HashSet<string> Sensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Administrators", "Startup", "Scheduled tasks", "Services", "Users", "Shares", "Network", "Security" };

        /// <summary>
        /// Turns a change kind into the wording shown for that category. For Scheduled tasks and
        /// Updates, only Added gets the first wording and any other kind gets the second.
        /// Categories not listed fall back to the raw kind.
        /// </summary>
        private static string Plain(string cat, string kind)
        {
            switch (cat)
            {
                case "Programs": return kind == "Added" ? "Installed" : kind == "Removed" ? "Uninstalled" : "Updated";
                case "Administrators": return kind == "Added" ? "NEW administrator" : kind == "Removed" ? "No longer administrator" : "Changed";
                case "Users": return kind == "Added" ? "New account" : kind == "Removed" ? "Account removed" : "Account changed";
                case "Startup": return kind == "Added" ? "Now starts at sign-in" : kind == "Removed" ? "No longer starts" : "Command changed";
                case "Scheduled tasks": return kind == "Added" ? "New task" : "Task removed";
                case "Drivers": return kind == "Changed" ? "Driver updated" : kind == "Added" ? "New device" : "Device removed";
                case "Updates": return kind == "Added" ? "Update installed" : "Update removed";
                default: return kind;
            }
        }

        /// <summary>3 = worth attention (likely a problem to investigate), 2 = worth a look, 0 = routine.</summary>
        private static int Severity(Change c)
        {
            if (c.Category == "Administrators" && c.Kind == "Added") return Status.Bad;
            // A security product that has been switched off (or a firewall profile turned off) is attention.
            if ((c.Category == "Security" || c.Category == "Encryption") && c.New != null && c.Kind != "Removed")
            {
                string v = c.New.Trim().ToLowerInvariant();
                if (v == "off" || v == "allowed" || v == "enabled" || v == "installed, not running" || v.StartsWith("off") || v.StartsWith("suspended")) return Status.Bad;
            }
            if ((c.Category == "Security" || c.Category == "Encryption") && c.Kind == "Removed") return Status.Bad;
            // Only the serial, memory and processor items rate Warn. Other Computer items, such as
            // the BIOS or Windows version, fall through to routine.
            if (c.Category == "Computer" && (c.Item == "Serial number" || c.Item.StartsWith("Memory") || c.Item == "Processor")) return Status.Warn;
            if (c.Category == "Drives") return c.New != null && c.New.Contains("health Healthy") && c.Kind == "Changed" ? Status.None : Status.Warn;
            if (c.Category == "Network") return Status.Warn;
            if (Sensitive.Contains(c.Category) && c.Kind == "Added") return Status.Warn;
            return Status.None;
        }

        /// <summary>When this session started; snapshots saved since then are not offered for comparison.</summary>
        public static readonly DateTime SessionStart = DateTime.Now;

        /// <summary>
        /// Takes a fresh snapshot every time the page is built, without saving it, and compares the
        /// fresh snapshot with a saved one.
        /// </summary>
        public static RowList Page()
        {
            var list = new RowList();
            Snapshot now = Snapshot.Take();
            var all = ListFor(now.Machine, now.Serial);
            Snapshot earlier = null;
            // If the chosen file cannot be loaded, earlier stays null and the default choice below
            // is used instead.
            if (CompareWith != null) earlier = Load(CompareWith);
            // Default: the most recent saved snapshot of this computer that does not belong to THIS
            // visit (saved at start-up or when the History page was opened first).
            if (earlier == null)
            {
                // The five-second margin also excludes snapshots saved just around session start.
                // Preferring one with the same Admin flag keeps the admin-only categories in both
                // Ok sets, so they get compared.
                var candidates = all.Where(s => s.Taken < SessionStart.AddSeconds(-5)).ToList();
                var pick = candidates.FirstOrDefault(s => s.Admin == now.Admin) ?? candidates.FirstOrDefault();
                // ListFor loaded headers only, so the chosen file is read again in full.
                if (pick != null) earlier = Load(pick.File);
            }
            list.G("Comparison");
            if (earlier == null)
            {
                list.Add("Status", "No earlier snapshot of this PC yet", Status.None,
                    "MelriVan saves a snapshot of this PC each time it starts. Next time you run MelriVan here, this page lists everything that changed in between.\n" +
                    "Snapshots are saved in: " + Snapshot.Folder + "\n" +
                    "Run MelriVan from a USB stick and the stick remembers every PC it visits.");
                list.Add("Snapshots folder", Snapshot.Folder);
                return list;
            }
            var changes = Diff(earlier, now);
            // The counts drive the summary row: any Bad change makes it Bad, otherwise any Warn
            // change makes it Warn, otherwise it is Good.
            int bad = changes.Count(c => Severity(c) == Status.Bad), warn = changes.Count(c => Severity(c) == Status.Warn);
            list.Add("Compared with", earlier.Taken.ToString("dddd, MMMM d, yyyy h:mm tt") + "  (" + Accounts.Ago(earlier.Taken) + ")" + (CompareWith != null ? "  - chosen snapshot" : "  - last visit"), Status.None,
                "The PC as it is right now is compared with the snapshot saved on this date. Pick another date from 'Earlier snapshots' at the bottom of the page.");
            list.Add("Changes found", changes.Count == 0 ? "Nothing has changed" : changes.Count + " change" + (changes.Count == 1 ? "" : "s") + (bad > 0 ? ", " + bad + " serious" : "") + (warn > 0 ? ", " + warn + " worth a look" : ""), bad > 0 ? Status.Bad : warn > 0 ? Status.Warn : Status.Good);
            if (CompareWith != null) list.AddLink("Go back", "Compare with the last visit instead", Status.None, "@snap:");
            string[] order = { "Security", "Encryption", "Administrators", "Users", "Startup", "Scheduled tasks", "Services", "Network", "Shares", "Computer", "Drives", "Programs", "Printers", "Drivers", "Updates" };
            // Categories follow the fixed order. Unknown ones get index 99 and sort last, keeping
            // their first-seen order because OrderBy is stable.
            foreach (string cat in changes.Select(c => c.Category).Distinct().OrderBy(c => { int i = Array.IndexOf(order, c); return i < 0 ? 99 : i; }))
            {
                // Within a category the most severe rows come first, then rows are sorted
                // alphabetically by kind (Added, Changed, Removed) and then by item.
                var rows = changes.Where(c => c.Category == cat).OrderByDescending(Severity).ThenBy(c => c.Kind).ThenBy(c => c.Item).ToList();
                list.G(cat + " (" + rows.Count + ")");
                foreach (Change c in rows)
                {
                    // 'present' and 'member' are the placeholder values Take writes for tasks and
                    // administrator members, so they are not shown after the wording.
                    string v = c.Kind == "Changed" ? Plain(cat, c.Kind) + ":  " + c.Old + "   ->   " + c.New
                        : c.Kind == "Added" ? Plain(cat, c.Kind) + (string.IsNullOrEmpty(c.New) || c.New == "present" || c.New == "member" ? "" : ":  " + c.New)
                        : Plain(cat, c.Kind) + (string.IsNullOrEmpty(c.Old) || c.Old == "present" || c.Old == "member" ? "" : "  (was " + c.Old + ")");
                    if (cat == "Computer" && c.Item == "Serial number") v = Settings.Serial(v); // hide the serial number itself
                    // If Settings.Serial returns the drive name unchanged, the name is shown as
                    // is. Otherwise the trailing '(serial ...)' part is replaced with '(serial
                    // hidden)'.
                    list.Add(cat == "Drives" ? (Settings.Serial(c.Item) == c.Item ? c.Item : Regex.Replace(c.Item, @"\(serial .*\)$", "(serial hidden)")) : c.Item, v, Severity(c), Why(c));
                }
            }
            list.G("Earlier snapshots of this PC");
            // Lists up to 25 earlier snapshots, newest first, using the same five-second cut as
            // the default choice.
            foreach (Snapshot s in all.Where(s => s.Taken < SessionStart.AddSeconds(-5)).Take(25))
                list.AddLink(s.Taken.ToString("yyyy-MM-dd HH:mm"), "Compare with this one  (" + Accounts.Ago(s.Taken) + ", MelriVan " + s.Version + ")", Status.None, "@snap:" + s.File);
            list.Add("Snapshots folder", Snapshot.Folder);
            return list;
        }

        /// <summary>
        /// Gives the explanation text for a row. Categories not listed, and Administrators changes
        /// other than Added, return null.
        /// </summary>
        private static string Why(Change c)
        {
            switch (c.Category)
            {
                case "Administrators": return c.Kind == "Added" ? "Someone was given full control of this PC since the last visit. Make sure this was approved - attackers add themselves as administrators." : null;
                case "Startup": return "Programs that start at sign-in. A new, unknown entry here is a common sign of adware or malware.";
                case "Scheduled tasks": return "Tasks that run on a schedule. Malware and unwanted remote tools often hide here. Check new tasks you don't recognize in Task Scheduler (taskschd.msc).";
                case "Services": return "A new service runs in the background with high privileges - check that you recognize it.";
                case "Network": return "Changed DNS servers, a new proxy or new hosts-file entries can silently send web traffic somewhere else - a classic malware trick. Make sure the change was intended.";
                case "Encryption": return "BitLocker drive encryption changed. Customer information on this PC must stay encrypted (FTC Safeguards Rule).";
                case "Security": return "A change to this PC's protection. Make sure antivirus, BitLocker and the firewall are still on.";
                case "Drives": return "A drive was swapped, added or removed, or its health changed. Check the Storage page.";
                case "Computer": return "A hardware or Windows change: memory, processor, BIOS update, Windows feature update or a different serial number (motherboard replaced?).";
            }
            return null;
        }
    }
}
