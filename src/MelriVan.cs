/*
 * Checks this PC against the Windows 11 hardware requirements and turns the outcome into a page of
 * labelled rows. Run queries WMI and native helpers once per requirement, and rates each one
 * through CpuSupported or WddmVersion where the answer needs interpreting. Each requirement
 * becomes a Check with a result, a status and a tip. Report derives an overall verdict from those
 * statuses. Page calls Run, then lays the verdict, the individual checks and fixed notes out in a
 * RowList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace MelriVan
{
    internal static class BuildInfo
    {
        public const string Version = "1.9.7";
    }

    /// <summary>
    /// Rows and Normal are declared as aliases, so both hold the same value as Info and compare
    /// equal to it.
    /// </summary>
    public enum PageKind { Info, Sensors, Benchmark, SpeedTest, MemTest, Rows = Info, Normal = Info }

    public enum SKind { Percent, Temp, Rate, MHz, Rpm, Volt, Watt, Bytes, Plain }

    // What MelriVan can work out about a PC for the Win11 compatibility tab.
    // Written from Microsoft's published Windows 11 requirements; anything it
    // can't be sure about comes back as "unknown" instead of a guess.
    public static class Win11
    {
        /// <summary>
        /// Status holds one of the Status constants (Good, Warn, Bad or None), and Report counts
        /// checks by comparing against them.
        /// </summary>
        public class Check { public string Name, Result, Tip; public int Status; }

        public class Report
        {
            public List<Check> Checks = new List<Check>();
            public bool AlreadyWin11;
            /// <summary>
            /// Fails and Unknown are recounted from Checks on every access, so checks added after a
            /// read are still reflected.
            /// </summary>
            public int Fails { get { return Checks.Count(c => c.Status == Status.Bad); } }
            public int Unknown { get { return Checks.Count(c => c.Status == Status.Warn); } }
            public string Verdict
            {
                get
                {
                    // Failures take precedence over unconfirmed items. For example, one Bad check
                    // named Processor gives "Does NOT meet Windows 11 requirements (1 problem:
                    // Processor)", whatever the Warn count is.
                    if (Fails > 0) return "Does NOT meet Windows 11 requirements (" + Fails + " problem" + (Fails == 1 ? "" : "s") + ": " + string.Join(", ", Checks.Where(c => c.Status == Status.Bad).Select(c => c.Name).ToArray()) + ")";
                    if (Unknown > 0) return "Probably compatible - " + Unknown + " item" + (Unknown == 1 ? "" : "s") + " couldn't be confirmed (" + string.Join(", ", Checks.Where(c => c.Status == Status.Warn).Select(c => c.Name).ToArray()) + ")";
                    return "Meets all Windows 11 requirements";
                }
            }
            /// <summary>
            /// Mirrors the precedence in Verdict so the colour of the verdict row matches its
            /// wording.
            /// </summary>
            public int VerdictStatus { get { return Fails > 0 ? Status.Bad : (Unknown > 0 ? Status.Warn : Status.Good); } }
        }

        /// <summary>
        /// Adds checks in a fixed order, and Page displays them in that same order. Both TPM
        /// branches add a TPM 2.0 row. The SSE row is added only for the architecture codes 9 and
        /// 0.
        /// </summary>
        public static Report Run()
        {
            var r = new Report();
            var os = Wmi.First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
            // If BuildNumber is missing or not numeric, TryParse leaves build at 0, so
            // AlreadyWin11 ends up false.
            int build; int.TryParse(Wmi.S(os, "BuildNumber"), out build);
            r.AlreadyWin11 = build >= 22000;

            var cpu = Wmi.First("SELECT Name, Description, Manufacturer, NumberOfCores, MaxClockSpeed, Architecture, AddressWidth FROM Win32_Processor");
            string why;
            int cpuStatus = CpuSupported(cpu, out why);
            r.Checks.Add(new Check { Name = "Processor", Status = cpuStatus, Result = why, Tip = "Windows 11 only supports newer processors: Intel Core 8th generation or newer (and Core Ultra), AMD Ryzen 2000 series (Zen+) or newer, and recent Qualcomm Snapdragon chips. This is the requirement older PCs most often fail - and it can't be fixed with a setting.\n\nProcessor: " + Fmt.Clean(Wmi.S(cpu, "Name")) + "\n" + Wmi.S(cpu, "Description") });

            // MaxClockSpeed is compared in MHz and displayed in GHz, so 2400 shows as "2.4 GHz".
            // The "0.0#" format keeps one to two decimals.
            long cores = Wmi.L(cpu, "NumberOfCores"), mhz = Wmi.L(cpu, "MaxClockSpeed");
            // The 64-bit test passes if either the processor reports a 64-bit address width or the
            // running OS is 64-bit.
            bool probablyX64 = (Wmi.L(cpu, "AddressWidth") == 64 || Environment.Is64BitOperatingSystem);
            r.Checks.Add(new Check { Name = "Cores, speed and 64-bit", Status = cores >= 2 && mhz >= 1000 && probablyX64 ? Status.Good : Status.Bad, Result = cores + " cores, " + (mhz / 1000.0).ToString("0.0#") + " GHz, " + (probablyX64 ? "64-bit" : "32-bit only"), Tip = "Windows 11 needs a 64-bit processor with at least 2 cores at 1 GHz or faster." });

            var feat = Native.CpuFeatures();
            // If none of SSSE3, SSE4.1, SSE4.2 or AVX is in the reported feature set, the row
            // becomes Warn rather than Bad. Otherwise SSE4.2 alone decides between Good and Bad.
            bool hasSse = feat.Contains("SSSE3") || feat.Contains("SSE4.1") || feat.Contains("SSE4.2") || feat.Contains("AVX");
            if (Wmi.L(cpu, "Architecture") == 9L || Wmi.L(cpu, "Architecture") == 0L)
                r.Checks.Add(new Check { Name = "SSE4.2 / POPCNT instructions", Status = !hasSse ? Status.Warn : (feat.Contains("SSE4.2") ? Status.Good : Status.Bad), Result = !hasSse ? "Can't check on this Windows version" : (feat.Contains("SSE4.2") ? "Present" : "Missing"), Tip = "Windows 11 version 24H2 and later won't even start on processors without these instructions (roughly anything from before 2009)." });

            ulong memKb = Native.InstalledMemoryKb();
            // When the installed-memory call returns 0, total physical memory in bytes is divided
            // by 1024 so both sources are in KB. Then 8388608 KB divided by 1024 twice gives 8.0
            // GB.
            if (memKb == 0) memKb = Native.Memory().ullTotalPhys / 1024;
            double memGb = memKb / 1024.0 / 1024.0;
            r.Checks.Add(new Check { Name = "Memory (RAM)", Status = memGb >= 3.7 ? Status.Good : Status.Bad, Result = memGb.ToString("0.#") + " GB" + (memGb >= 3.7 ? "" : " - needs 4 GB"), Tip = "Windows 11 needs at least 4 GB of memory. 8 GB or more is recommended for business use." });

            long sysDisk = Collect.SystemDiskSize();
            // A size of zero or less means the Windows drive couldn't be measured and yields Warn.
            // Otherwise bytes are shown in decimal gigabytes, so 500107862016 displays as "500
            // GB".
            r.Checks.Add(new Check { Name = "Storage", Status = sysDisk <= 0 ? Status.Warn : (sysDisk >= 62000000000L ? Status.Good : Status.Bad), Result = sysDisk <= 0 ? "Couldn't measure the Windows drive" : ((sysDisk / 1e9).ToString("0") + " GB" + (sysDisk >= 62000000000L ? "" : " - needs 64 GB")), Tip = "Windows 11 needs a drive of at least 64 GB. Upgrading also needs roughly 20-30 GB of free space." });

            string firmware = Native.FirmwareType();
            // A null firmware type is treated as unknown (Warn). Any non-null value other than
            // "UEFI" counts as Bad and is shown as it stands.
            r.Checks.Add(new Check { Name = "UEFI firmware", Status = firmware == "UEFI" ? Status.Good : (firmware == null ? Status.Warn : Status.Bad), Result = firmware ?? "Unknown", Tip = "Windows 11 needs UEFI firmware. A PC running in Legacy BIOS (CSM) mode can usually be switched: convert the disk with 'mbr2gpt /convert /allowFullOS', then set the BIOS to UEFI mode." });

            string sb = Collect.SecureBoot();
            // Both "On" and "Off" pass, because the requirement is Secure Boot capability.
            // "Unknown" gives Warn, and any other string fails and is shown verbatim as the
            // result.
            r.Checks.Add(new Check { Name = "Secure Boot", Status = sb == "On" || sb == "Off" ? Status.Good : (sb == "Unknown" ? Status.Warn : Status.Bad), Result = sb == "On" ? "Capable and on" : (sb == "Off" ? "Capable (currently off - turn it on in the BIOS)" : sb), Tip = "Windows 11 needs a PC that supports Secure Boot. It doesn't strictly have to be turned on, but it should be." });

            string tpm = Collect.Tpm();
            // A null TPM result counts as Bad only when running as administrator. Otherwise the
            // missing answer is treated as possibly a permissions issue and reported as Warn.
            if (tpm == null)
                r.Checks.Add(new Check { Name = "TPM 2.0", Status = Native.IsAdmin ? Status.Bad : Status.Warn, Result = Native.IsAdmin ? "Not found - check the BIOS for Intel PTT / AMD fTPM and turn it on" : "Run MelriVan as Administrator to check", Tip = "Windows 11 needs a TPM 2.0 security chip. Most PCs from 2016 on have one built into the processor (Intel PTT or AMD fTPM) that's just switched off in the BIOS." });
            else
                r.Checks.Add(new Check { Name = "TPM 2.0", Status = tpm.StartsWith("2.0") && !tpm.Contains("disabled") ? Status.Good : Status.Bad, Result = "Version " + tpm, Tip = "Windows 11 needs TPM version 2.0. A 1.2 TPM isn't enough; some PCs can be switched from 1.2 to 2.0 with a firmware update from the maker." });

            var video = Wmi.Query("SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, DriverVersion FROM Win32_VideoController");
            int wddm = WddmVersion();
            // WddmVersion returns the version times ten, so 31 is shown as "WDDM 3.1" through the
            // divide and remainder. Zero means no adapter could be rated and gives Warn.
            r.Checks.Add(new Check { Name = "Graphics (DirectX 12 / WDDM 2)", Status = wddm >= 20 ? Status.Good : (wddm == 0 ? Status.Warn : Status.Bad), Result = wddm == 0 ? "Couldn't determine the driver model" : ("WDDM " + (wddm / 10) + "." + (wddm % 10) + (wddm >= 20 ? "" : " - needs WDDM 2.0")), Tip = "Windows 11 needs graphics that support DirectX 12 with a WDDM 2.0 driver. Practically every graphics chip from 2015 on qualifies; very old ones may need a driver update or don't qualify." });
            // Uses the tallest current vertical resolution across all video controllers.
            // DefaultIfEmpty makes the result 0 when there are none, which maps to Warn instead of
            // throwing on Max.
            long vres = video.Select(v => Wmi.L(v, "CurrentVerticalResolution")).DefaultIfEmpty(0).Max();
            r.Checks.Add(new Check { Name = "Display", Status = vres >= 720 ? Status.Good : (vres == 0 ? Status.Warn : Status.Bad), Result = vres == 0 ? "Unknown" : (vres + " pixels high" + (vres >= 720 ? "" : " - needs 720p")), Tip = "Windows 11 needs an HD (720p) display larger than 9 inches." });

            return r;
        }

        /// <summary>
        /// Returns the highest WDDM level found across adapters, encoded as major times ten, or 0
        /// if none could be rated. Adapters whose names contain "Basic" or "Remote" are skipped, so
        /// they can't raise the result.
        /// </summary>
        static int WddmVersion()
        {
            int best = 0;
            foreach (var v in Wmi.Query("SELECT DriverVersion, Name FROM Win32_VideoController"))
            {
                string name = Wmi.S(v, "Name") ?? "";
                if (name.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Remote", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var match = Regex.Match(Wmi.S(v, "DriverVersion") ?? "", @"^(\d+)\.");
                int major; if (!match.Success || !int.TryParse(match.Groups[1].Value, out major)) continue;
                // The leading part of the driver version is mapped to a level. 20 to 40 is taken
                // as the level itself, so 31 means 3.1. Majors 7 to 19 become 13, which is below
                // the 20 threshold in Run and so fails. Anything else becomes 0 and is ignored by
                // the max.
                int wddm = major >= 20 && major <= 40 ? major : (major >= 7 && major < 20 ? 13 : 0);
                if (wddm > best) best = wddm;
            }
            return best;
        }

        /// <summary>
        /// Pulls the cleaned name, description, maker and architecture from the WMI object and
        /// delegates to the string overload, which can be called without WMI.
        /// </summary>
        public static int CpuSupported(ManagementBaseObject cpu, out string why)
        {
            return CpuSupported(Fmt.Clean(Wmi.S(cpu, "Name")), Wmi.S(cpu, "Description"), Wmi.S(cpu, "Manufacturer"), Wmi.L(cpu, "Architecture"), out why);
        }

        /// <summary>
        /// Returns a Status value and sets why to the sentence shown as the result. The Description
        /// text supplies family, model and stepping in decimal when present; otherwise they stay -1
        /// and the brand-string fallbacks decide. The ARM check comes first so those chips never
        /// reach the x86 vendor branches.
        /// </summary>
        public static int CpuSupported(string cpuName, string cpuDesc, string cpuMaker, long arch, out string why)
        {
            // The maker is joined with the name so a vendor match succeeds if the vendor appears
            // in either field.
            string name = cpuName ?? "", desc = cpuDesc ?? "", maker = (cpuMaker ?? "") + " " + name;
            int family = -1, model = -1, stepping = -1;
            var m = Regex.Match(desc, @"Family (\d+) Model (\d+) Stepping (\d+)");
            if (m.Success) { family = int.Parse(m.Groups[1].Value); model = int.Parse(m.Groups[2].Value); stepping = int.Parse(m.Groups[3].Value); }
            string low = name.ToLowerInvariant();

            if (arch == 12 || low.Contains("snapdragon") || low.Contains("qualcomm"))
            {
                bool old = low.Contains("835") || low.Contains("845");
                why = old ? "Qualcomm Snapdragon 835/845 - not supported" : "Qualcomm Snapdragon (ARM) - supported generation";
                return old ? Status.Bad : Status.Good;
            }
            if (maker.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 || desc.StartsWith("Intel"))
            {
                if (low.Contains("core(tm) ultra") || low.Contains("core ultra")) { why = "Intel Core Ultra - supported"; return Status.Good; }
                // The model parsed in decimal is compared against hex constants. For example,
                // "Family 6 Model 158 Stepping 10" gives model 158, which equals 0x9E. Stepping 10
                // then passes the Coffee Lake test below.
                if (family == 6 && model >= 0)
                {
                    int[] gen8 = { 0x66, 0x7D, 0x7E, 0x6A, 0x6C, 0xA5, 0xA6, 0x8C, 0x8D, 0xA7, 0x97, 0x9A, 0xB7, 0xBA, 0xBF, 0xAA, 0xAC, 0xC5, 0xC6, 0xBD, 0x7A, 0x96, 0x9C, 0x8A, 0x8F, 0xCF, 0xAD, 0xAE, 0xB5, 0xBE, 0xCC };
                    if (gen8.Contains(model)) { why = "Intel, 8th generation or newer - on the supported list"; return Status.Good; }
                    if (model == 0x9E)
                    {
                        if (stepping >= 10) { why = "Intel 8th/9th generation (Coffee Lake) - supported"; return Status.Good; }
                        why = "Intel 7th generation (Kaby Lake) - NOT on Microsoft's list"; return Status.Bad;
                    }
                    if (model == 0x8E)
                    {
                        if (stepping >= 10) { why = "Intel 8th generation or newer (mobile) - supported"; return Status.Good; }
                        // At a lower stepping, a brand number in the 8000 range (such as
                        // "i5-8200y") still passes. Other names fall through to the 7th-generation
                        // result.
                        if (Regex.IsMatch(low, @"i[357]-8\d{3}|m3-8|8\d{3}y")) { why = "Intel 8th generation (Amber Lake) - supported"; return Status.Good; }
                        why = "Intel 7th generation (Kaby Lake) - NOT on Microsoft's list"; return Status.Bad;
                    }
                    if (model == 0x55)
                    {
                        if (stepping >= 5) { why = "Intel Xeon Cascade Lake or newer - supported"; return Status.Good; }
                        why = "Intel Xeon Skylake-SP - NOT on Microsoft's list"; return Status.Bad;
                    }
                    int[] oldGen = { 0x4E, 0x5E, 0x55, 0x5C, 0x5F, 0x4C, 0x5A, 0x57, 0x85, 0x3C, 0x3F, 0x45, 0x46, 0x3D, 0x47, 0x4F, 0x56, 0x3A, 0x3E, 0x2A, 0x2D, 0x25, 0x2C, 0x1E, 0x1A, 0x2E, 0x2F, 0x17, 0x1D, 0x0F, 0x37, 0x4D, 0x35, 0x36, 0x1C, 0x26, 0x27 };
                    if (oldGen.Contains(model)) { why = "Intel, older than 8th generation - NOT on Microsoft's list"; return Status.Bad; }
                }
                // Modern brand strings: e.g. i7-1355U / i5-12400 / Core 7 150U
                var gm = Regex.Match(low, @"i[3579]-(\d{4,5})");
                if (gm.Success)
                {
                    string num = gm.Groups[1].Value;
                    // Five-digit numbers and four-digit ones starting with 1 (10th generation and
                    // later mobile parts) carry a two-digit generation, other four-digit ones a
                    // single digit: "1355" gives 13, "12400" gives 12, "8250" gives 8.
                    int gen = num.Length == 5 || num[0] == '1' ? int.Parse(num.Substring(0, 2)) : int.Parse(num.Substring(0, 1));
                    why = "Intel Core " + gen + "th generation - " + (gen >= 8 ? "supported" : "NOT on Microsoft's list");
                    return gen >= 8 ? Status.Good : Status.Bad;
                }
                // These patterns catch the newer names that have no "i" prefix. The space or
                // digits after the number keep them from matching "core(tm)2".
                if (Regex.IsMatch(low, @"core\(tm\) [3579] |core [3579] \d{3}")) { why = "Intel Core 3/5/7 (2023 and later) - supported"; return Status.Good; }
                if (low.Contains("core(tm)2") || low.Contains("pentium(r) d") || low.Contains("atom")) { why = "Older Intel processor - NOT on Microsoft's list"; return Status.Bad; }
                // The raw Description is included so the unconfirmed row shows the identifiers
                // that couldn't be classified.
                why = "Intel processor - couldn't confirm the generation (" + desc + ")";
                return Status.Warn;
            }
            if (maker.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || desc.StartsWith("AMD"))
            {
                if (family >= 25) { why = "AMD Zen 3 or newer (Ryzen 5000 and later) - supported"; return Status.Good; }
                if (family == 23) // Zen (family 17h)
                {
                    if (model == 0x01 || model == 0x11) { why = "AMD Zen 1 (Ryzen 1000 or Ryzen 2000 G/U APU) - NOT on Microsoft's list"; return Status.Bad; }
                    why = "AMD Zen+ / Zen 2 (Ryzen 2000-4000) - supported"; return Status.Good;
                }
                // Family -1 (no Description match) skips all three family tests. So does family
                // 24. Only those cases fall through to the brand-string match.
                if (family >= 0 && family < 23) { why = "AMD processor older than Ryzen (e.g. FX, A-series) - NOT on Microsoft's list"; return Status.Bad; }
                // The first two digits of the model number are captured. For "ryzen 5 3600", gen
                // is 3, giving "AMD Ryzen 3000 series - supported"; a leading 1 would fail.
                var r = Regex.Match(low, @"ryzen\s+\d\s+(?:pro\s+)?(\d)(\d)\d\d");
                if (r.Success) { int gen = int.Parse(r.Groups[1].Value); why = "AMD Ryzen " + gen + "000 series - " + (gen >= 2 ? "supported" : "NOT on Microsoft's list"); return gen >= 2 ? Status.Good : Status.Bad; }
                why = "AMD processor - couldn't confirm the generation (" + desc + ")";
                return Status.Warn;
            }
            why = "Unrecognized processor (" + name + ")";
            return Status.Warn;
        }

        /// <summary>
        /// Run is called once, so every row reflects a single snapshot of the checks. The OS
        /// caption is queried separately for the first row. The Windows 10 note is Warn only when
        /// the build is below Windows 11.
        /// </summary>
        public static RowList Page()
        {
            var r = Run();
            var l = new RowList();
            l.G("Result");
            var os = Wmi.First("SELECT Caption FROM Win32_OperatingSystem");
            l.Add("Currently running", Wmi.S(os, "Caption"));
            l.Add("Windows 11 compatible", r.Verdict, r.VerdictStatus, (r.AlreadyWin11 ? "This PC already runs Windows 11. " : "") + "Checked against Microsoft's published Windows 11 requirements. Red items block the upgrade (or, on Windows 11 already, mean the PC is running on unsupported hardware and may not receive future updates). Yellow items couldn't be confirmed automatically.");
            l.G("Requirements");
            foreach (var c in r.Checks) l.Add(c.Name, c.Result, c.Status, c.Tip);
            l.G("Notes");
            l.Add("Windows 10 support", "Ended October 14, 2025 - Windows 10 PCs no longer get security updates unless enrolled in Extended Security Updates (ESU)", r.AlreadyWin11 ? Status.None : Status.Warn, "Microsoft stopped free security updates for Windows 10 on October 14, 2025. Businesses can buy Extended Security Updates for up to 3 more years; otherwise these PCs should be upgraded or replaced.");
            l.Add("Microsoft's own checker", "PC Health Check app (search 'PC Health Check' on microsoft.com)", Status.None, "Microsoft's free PC Health Check app gives the official answer, including the exact processor list. MelriVan checks the processor by generation, which matches Microsoft's list for almost all models.");
            return l;
        }
    }
}
