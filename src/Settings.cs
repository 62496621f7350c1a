/*
 * Holds the program's user settings as public fields with defaults, and reads and writes them as a
 * key=value text file. Load parses the file into a new instance and replaces Current with it.
 * Apply saves Current and then raises Changed so listeners can react. The file used is an ini file
 * beside the program when one exists, otherwise settings.ini in a per-user application-data
 * folder. Read and write errors are swallowed, so a missing or unwritable file leaves the defaults
 * or the previous file in place without any error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelriVan
{
    /// <summary>Persistent, user-level settings (per-user, no admin needed).</summary>
    public class Settings
    {
        public bool DarkTheme = false;
        public bool Metric = false;     // false = Fahrenheit, true = Celsius
        public bool Fahrenheit { get { return !Metric; } }
        /// <summary>
        /// Load clamps this to 250–10000, so a stored 50 comes back as 250.
        /// </summary>
        public int SensorIntervalMs = 1000;
        public int SensorHistorySeconds = 120;
        public bool ShowSerials = true;
        public bool ShowTooltips = true;
        public bool Animations = true;
        public int EventDays = 30;

        // Updates
        public bool AutoUpdate = true;
        public string UpdateUrl = "";
        public string SkippedVersion = "";
        public DateTime LastUpdateCheck = DateTime.MinValue;

        // Dashboard layout (card order + hidden) and font size
        public string DashboardOrder = "";
        public string DashboardHidden = "";
        public int FontSize = 9;  // base font in points
        public string StartPage = "summary";   // page shown at launch
        public string ReportCompany = "";
        public string ReportPreparedBy = "";
        public bool AutoSnapshot = true;
        public bool RibbonCollapsed = false;   // ribbon state, persisted
        public bool ShowAlerts = true;
        public bool ShowCoreMeter = true;
        /// <summary>
        /// Load keeps the default 1 for any stored value outside 0–2 rather than clamping it.
        /// </summary>
        public int AlertLevel = 1;             // 0 = critical only, 1 = critical + serious errors, 2 = every critical event and error
        public int AlertDays = 3;              // "recently failed" window
        public string DismissedAlerts = "";    // rule keys the user has closed
        public string AiProvider = "Claude";   // default assistant when Diagnose opens
        public string AiBrowser = "";
        public int TempWarnC = 80;             // amber above this
        public int TempBadC = 90;              // red above this
        public int BenchDiskMB = 1024;         // disk-benchmark test-file size
        public string BenchDiskDrive = "";     // drive to benchmark ("" = the system drive)

        /// <summary>
        /// Raised only by Apply, always with a null sender.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Load replaces this with a new instance rather than updating it, so code that holds the
        /// old reference keeps seeing the old values.
        /// </summary>
        public static Settings Current = new Settings();

        private static string PortablePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelriVan.ini"); }
        }
        public static string DataFolder
        {
            get
            {
                // The directory is created on every access; if that fails the path is still
                // returned, and a later Save into it fails silently.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belvelor", "MelriVan");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        private static string FilePath
        {
            // A MelriVan.ini beside the program wins over the profile copy, and both Load and Save
            // follow it, so dropping that file in makes the install portable.
            get { return File.Exists(PortablePath) ? PortablePath : Path.Combine(DataFolder, "settings.ini"); }
        }

        public static void Load()
        {
            // Starting from a fresh instance means any key that is missing or fails to parse keeps
            // its field default.
            Settings s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                {
                    // Keys match case-insensitively, and a repeated key keeps its last value.
                    Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        // Lines without '=' or starting with it, such as the ';' header written by
                        // Save, are skipped. A value keeps everything after the first '=',
                        // trimmed.
                        if (eq <= 0) continue;
                        d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                    s.DarkTheme = GetB(d, "DarkTheme", s.DarkTheme);
                    // Older versions saved a Fahrenheit flag; convert it so the user's choice survives the new Celsius option.
                    s.Metric = d.ContainsKey("Metric") ? GetB(d, "Metric", false) : !GetB(d, "Fahrenheit", true);
                    // Values outside the range are clamped rather than rejected. A non-numeric
                    // value falls back to the default before clamping.
                    s.SensorIntervalMs = Clamp(GetI(d, "SensorIntervalMs", s.SensorIntervalMs), 250, 10000);
                    s.SensorHistorySeconds = Clamp(GetI(d, "SensorHistorySeconds", s.SensorHistorySeconds), 30, 3600);
                    s.ShowSerials = GetB(d, "ShowSerials", s.ShowSerials);
                    s.ShowTooltips = GetB(d, "ShowTooltips", s.ShowTooltips);
                    s.Animations = GetB(d, "Animations", s.Animations);
                    s.EventDays = Clamp(GetI(d, "EventDays", s.EventDays), 1, 3650);
                    s.AutoUpdate = GetB(d, "AutoUpdate", s.AutoUpdate);
                    string raw;
                    if (d.TryGetValue("UpdateUrl", out raw)) s.UpdateUrl = raw;
                    if (d.TryGetValue("SkippedVersion", out raw)) s.SkippedVersion = raw;
                    DateTime lu;
                    // Parsed with the invariant culture, which matches the fixed format Save
                    // writes, so the round trip does not depend on the user's locale.
                    if (d.TryGetValue("LastUpdateCheck", out raw) && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out lu)) s.LastUpdateCheck = lu;

                    if (d.TryGetValue("DashboardOrder", out raw)) s.DashboardOrder = raw;
                    if (d.TryGetValue("DashboardHidden", out raw)) s.DashboardHidden = raw;
                    s.FontSize = Clamp(GetI(d, "FontSize", s.FontSize), 8, 16);
                    // The warning and bad thresholds are clamped separately.
                    s.TempWarnC = Clamp(GetI(d, "TempWarnC", s.TempWarnC), 40, 110);
                    s.TempBadC = Clamp(GetI(d, "TempBadC", s.TempBadC), 40, 120);
                    s.BenchDiskMB = Clamp(GetI(d, "BenchDiskMB", s.BenchDiskMB), 64, 16384);
                    if (d.TryGetValue("StartPage", out raw)) s.StartPage = raw;
                    if (d.TryGetValue("BenchDiskDrive", out raw)) s.BenchDiskDrive = raw;
                    if (d.TryGetValue("ReportCompany", out raw)) s.ReportCompany = raw;
                    if (d.TryGetValue("ReportPreparedBy", out raw)) s.ReportPreparedBy = raw;
                    s.AutoSnapshot = GetB(d, "AutoSnapshot", s.AutoSnapshot);
                    s.RibbonCollapsed = GetB(d, "RibbonCollapsed", s.RibbonCollapsed);
                    s.ShowAlerts = GetB(d, "ShowAlerts", s.ShowAlerts);
                    s.ShowCoreMeter = GetB(d, "ShowCoreMeter", s.ShowCoreMeter);
                    int lvl;
                    if (d.TryGetValue("AlertLevel", out raw) && int.TryParse(raw, out lvl) && lvl >= 0 && lvl <= 2) s.AlertLevel = lvl;
                    int ad;
                    if (d.TryGetValue("AlertDays", out raw) && int.TryParse(raw, out ad) && ad >= 1 && ad <= 60) s.AlertDays = ad;
                    if (d.TryGetValue("DismissedAlerts", out raw)) s.DismissedAlerts = raw;
                    // An empty stored value keeps the built-in default instead of clearing it.
                    if (d.TryGetValue("AiProvider", out raw) && raw.Length > 0) s.AiProvider = raw;
                    if (d.TryGetValue("AiBrowser", out raw)) s.AiBrowser = raw;
                }
            }
            catch { }
            // If an exception stops parsing part way, the fields read so far are kept and the rest
            // stay at their defaults.
            Current = s;
        }

        /// <summary>
        /// Writes every field, so unknown keys in an existing file are dropped.
        /// </summary>
        public void Save()
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("; MelriVan settings - Belvelor LLC");
                // bool concatenates as "True"/"False", which bool.TryParse in Load reads back.
                lines.Add("DarkTheme=" + DarkTheme);
                lines.Add("Metric=" + Metric);
                lines.Add("SensorIntervalMs=" + SensorIntervalMs);
                lines.Add("SensorHistorySeconds=" + SensorHistorySeconds);
                lines.Add("ShowSerials=" + ShowSerials);
                lines.Add("ShowTooltips=" + ShowTooltips);
                lines.Add("Animations=" + Animations);
                lines.Add("EventDays=" + EventDays);
                lines.Add("AutoUpdate=" + AutoUpdate);
                lines.Add("UpdateUrl=" + UpdateUrl);
                lines.Add("SkippedVersion=" + SkippedVersion);
                lines.Add("LastUpdateCheck=" + LastUpdateCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                lines.Add("DashboardOrder=" + DashboardOrder);
                lines.Add("DashboardHidden=" + DashboardHidden);
                lines.Add("FontSize=" + FontSize);
                lines.Add("StartPage=" + StartPage);
                lines.Add("TempWarnC=" + TempWarnC);
                lines.Add("TempBadC=" + TempBadC);
                lines.Add("BenchDiskMB=" + BenchDiskMB);
                lines.Add("BenchDiskDrive=" + BenchDiskDrive);
                // Line breaks become spaces because a newline would split the value, and Load
                // would read the remainder as a separate line. The null check is needed because
                // Replace is called on the value.
                lines.Add("ReportCompany=" + (ReportCompany ?? "").Replace("\r", " ").Replace("\n", " "));
                lines.Add("ReportPreparedBy=" + (ReportPreparedBy ?? "").Replace("\r", " ").Replace("\n", " "));
                lines.Add("AutoSnapshot=" + AutoSnapshot);
                lines.Add("RibbonCollapsed=" + RibbonCollapsed);
                lines.Add("ShowAlerts=" + ShowAlerts);
                lines.Add("ShowCoreMeter=" + ShowCoreMeter);
                lines.Add("AlertLevel=" + AlertLevel);
                lines.Add("AlertDays=" + AlertDays);
                lines.Add("DismissedAlerts=" + DismissedAlerts);
                lines.Add("AiProvider=" + AiProvider);
                lines.Add("AiBrowser=" + AiBrowser);
                // FilePath is re-evaluated here, so saving writes to the portable file whenever it
                // exists.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        public static void Apply()
        {
            // The save happens before listeners run, so a handler that reloads sees the new values
            // on disk.
            Current.Save();
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invocation.
            var h = Changed;
            if (h != null) h(null, EventArgs.Empty);
        }

        /// <summary>
        /// A shallow copy is independent here because every field is a value type or an immutable
        /// string.
        /// </summary>
        public Settings Clone() { return (Settings)this.MemberwiseClone(); }

        private static bool GetB(Dictionary<string, string> d, string k, bool def)
        {
            // Returns def when the key is absent or the text is not "true"/"false" in any letter
            // case.
            string v; bool r; return d.TryGetValue(k, out v) && bool.TryParse(v, out r) ? r : def;
        }
        private static int GetI(Dictionary<string, string> d, string k, int def)
        {
            string v; int r; return d.TryGetValue(k, out v) && int.TryParse(v, out r) ? r : def;
        }
        /// <summary>
        /// Example: Clamp(20, 8, 16) gives 16, and Clamp(5, 8, 16) gives 8.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>Mask a serial number when the user has chosen to hide serials.</summary>
        public static string Serial(string s)
        {
            // Null or empty input is returned unchanged, so callers never get the placeholder for
            // a missing serial.
            if (string.IsNullOrEmpty(s)) return s;
            // A per-thread override set to true or false takes precedence over the user setting.
            // When it is null, Current.ShowSerials decides.
            bool show = SerialOverride.HasValue ? SerialOverride.Value : Current.ShowSerials;
            return show ? s : "(hidden - turn on 'Show serial numbers' in Settings)";
        }
        /// <summary>
        /// Being thread-static, each thread starts with null, so setting it on one thread does not
        /// change masking elsewhere.
        /// </summary>
        [ThreadStatic] public static bool? SerialOverride;   // per-thread override of ShowSerials
    }
}
