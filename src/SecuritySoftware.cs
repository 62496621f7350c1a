/*
 * Builds a list of security products on this PC in three passes, then turns that list into display
 * rows. DetectImpl first adds every antivirus and firewall that Windows Security Center reports.
 * It then matches installed Windows services against the Known token table, either enriching an
 * entry already in the list or adding a new one. Last, it reads Defender's own WMI provider to
 * fill in or add the Defender entry. Later passes find earlier entries by name or by the
 * IsDefender flag, so the passes must run in this order. AddRows only reads the finished list and
 * grades each entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace MelriVan {
    /// <summary>
    /// One detected product; each pass fills only the fields its source provides, and UpToDate
    /// stays null unless Security Center reported signature state.
    /// </summary>
    public class SecProduct {
        public string Name, Category, Version, Publisher, Source, Service, ServiceState, Definitions;
        public bool Active;
        public bool? UpToDate;
        public bool FromCenter;     // registered with Windows Security Center
        public bool IsDefender;     // the built-in Microsoft Defender Antivirus
    }

    // Detects third-party security software from several sources, making it visible on
    // machines that use an MSP's security stack, e.g. CrowdStrike, SentinelOne, Huntress,
    // Blackpoint, Arctic Wolf, Todyl, Cybereason, Carbon Black, Cortex XDR.
    public static class SecuritySoftware {
        // Well-known security agents and the services they run as. Matching is on the Windows
        // service name or display name.
        private static readonly string[][] Known = {
            new [] {"CrowdStrike", "CrowdStrike Falcon", "EDR (endpoint detection & response)"},
            new [] {"CSFalcon", "CrowdStrike Falcon", "EDR (endpoint detection & response)"},
            new [] {"SentinelOne", "SentinelOne", "EDR (endpoint detection & response)"},
            new [] {"SentinelAgent", "SentinelOne", "EDR (endpoint detection & response)"},
            new [] {"Huntress", "Huntress", "Managed detection & response (MDR)"},
            new [] {"Blackpoint", "Blackpoint SNAP-Defense", "Managed detection & response (MDR)"},
            new [] {"SnapAgent", "Blackpoint SNAP-Defense", "Managed detection & response (MDR)"},
            new [] {"Arctic Wolf", "Arctic Wolf Agent", "Managed detection & response (MDR)"},
            new [] {"Todyl", "Todyl SASE", "Managed security / SASE"},
            new [] {"Cybereason", "Cybereason", "EDR (endpoint detection & response)"},
            new [] {"Carbon Black", "VMware Carbon Black", "EDR (endpoint detection & response)"},
            new [] {"CbDefense", "VMware Carbon Black", "EDR (endpoint detection & response)"},
            new [] {"Cortex XDR", "Palo Alto Cortex XDR", "EDR (endpoint detection & response)"},
            new [] {"cyserver", "Palo Alto Cortex XDR", "EDR (endpoint detection & response)"},
            new [] {"Cylance", "Cylance (BlackBerry)", "Antivirus / EDR"},
            new [] {"Cisco Secure Endpoint", "Cisco Secure Endpoint (AMP)", "EDR (endpoint detection & response)"},
            new [] {"CiscoAMP", "Cisco Secure Endpoint (AMP)", "EDR (endpoint detection & response)"},
            new [] {"Elastic Endpoint", "Elastic Defend", "EDR (endpoint detection & response)"},
            new [] {"Rapid7", "Rapid7 Insight Agent", "Vulnerability / detection agent"},
            new [] {"ir_agent", "Rapid7 Insight Agent", "Vulnerability / detection agent"},
            new [] {"Qualys", "Qualys Cloud Agent", "Vulnerability scanning agent"},
            new [] {"Tanium", "Tanium Client", "Endpoint management / security"},
            new [] {"Windows Defender Advanced Threat Protection", "Microsoft Defender for Endpoint", "EDR (endpoint detection & response)"},
            new [] {"Sense", "Microsoft Defender for Endpoint", "EDR (endpoint detection & response)"},
            // classic / antivirus
            new [] {"Sophos", "Sophos", "Antivirus / EDR"},
            new [] {"Bitdefender", "Bitdefender", "Antivirus / EDR"},
            new [] {"EPSecurityService", "Bitdefender GravityZone", "Antivirus / EDR"},
            new [] {"Malwarebytes", "Malwarebytes", "Antivirus / anti-malware"},
            new [] {"MBAMService", "Malwarebytes", "Antivirus / anti-malware"},
            new [] {"Webroot", "Webroot SecureAnywhere", "Antivirus"},
            new [] {"WRSVC", "Webroot SecureAnywhere", "Antivirus"},
            new [] {"ESET", "ESET", "Antivirus / EDR"},
            new [] {"ekrn", "ESET", "Antivirus / EDR"},
            new [] {"Kaspersky", "Kaspersky", "Antivirus / EDR"},
            new [] {"Trend Micro", "Trend Micro", "Antivirus / EDR"},
            new [] {"McAfee", "McAfee", "Antivirus"},
            new [] {"Trellix", "Trellix", "Antivirus / EDR"},
            new [] {"Symantec", "Symantec / Broadcom Endpoint Protection", "Antivirus / EDR"},
            new [] {"SepMasterService", "Symantec / Broadcom Endpoint Protection", "Antivirus / EDR"},
            new [] {"Norton", "Norton", "Antivirus"},
            new [] {"Avast", "Avast", "Antivirus"},
            new [] {"AVG", "AVG", "Antivirus"},
            new [] {"Avira", "Avira", "Antivirus"},
            new [] {"F-Secure", "F-Secure", "Antivirus"},
            new [] {"WithSecure", "WithSecure", "Antivirus / EDR"},
            new [] {"Panda", "Panda / WatchGuard Endpoint Security", "Antivirus / EDR"},
            new [] {"WatchGuard", "WatchGuard Endpoint Security", "Antivirus / EDR"},
            new [] {"VIPRE", "VIPRE", "Antivirus"},
            new [] {"Emsisoft", "Emsisoft", "Antivirus"},
            new [] {"Comodo", "Comodo / Xcitium", "Antivirus"},
            new [] {"Xcitium", "Xcitium", "Antivirus / EDR"},
            new [] {"Heimdal", "Heimdal Security", "Antivirus / DNS filtering"},
            new [] {"FortiClient", "Fortinet FortiClient", "Antivirus / VPN"},
            new [] {"FortiEDR", "Fortinet FortiEDR", "EDR (endpoint detection & response)"},
            new [] {"Capture Client", "SonicWall Capture Client", "Antivirus / EDR"},
            // RMM / security suites
            new [] {"Datto EDR", "Datto EDR", "EDR (endpoint detection & response)"},
            new [] {"Datto AV", "Datto AV", "Antivirus"},
            new [] {"ThreatLocker", "ThreatLocker", "Application allowlisting / control"},
            new [] {"Airlock", "Airlock Digital", "Application allowlisting / control"},
            new [] {"AutoElevate", "AutoElevate", "Admin rights management"},
            new [] {"CyberArk", "CyberArk Endpoint Privilege Manager", "Admin rights management"},
            // DNS / web protection / other
            new [] {"Umbrella", "Cisco Umbrella", "DNS / web filtering"},
            new [] {"DNSFilter", "DNSFilter", "DNS / web filtering"},
            new [] {"DNS Agent", "DNSFilter", "DNS / web filtering"},
            new [] {"Zscaler", "Zscaler", "Web security / SASE"},
            new [] {"Netskope", "Netskope", "Web security / SASE"},
            new [] {"Webroot DNS", "Webroot DNS Protection", "DNS / web filtering"},
            new [] {"Cloudflare WARP", "Cloudflare WARP / Zero Trust", "Web security / SASE"},
            new [] {"Duo", "Cisco Duo", "Multi-factor sign-in"}
        };

        // Short names that should only match an exact service name, never a fuzzy substring hit.
        private static readonly HashSet<string> MicrosoftOnly = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase) { "Sense", "WinDefend" };

        /// <summary>
        /// Hands DetectImpl to Memo.Get under the key "security" instead of calling it directly.
        /// </summary>
        public static List<SecProduct> Detect() { return Memo.Get("security", 30, DetectImpl); }
        private static List<SecProduct> DetectImpl() {
            var list = new List<SecProduct>();  // the display order is the order things are added here

            // 1) What Windows Security Center knows about: registered antivirus / firewall products.
            foreach (var p in Wmi.Query(
                @"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
            {
                // The two tested bits give the flags; for example a state of 4096 gives Active
                // true and UpToDate true, while 4112 (4096 + 16) gives Active true and UpToDate
                // false.
                long state = Wmi.L(p, "productState");
                var item = new SecProduct {
                    Name = Wmi.S(p, "displayName"),
                    Category = "Antivirus",
                    Active = (state & 4096L) != 0,        // on
                    UpToDate = (state & 16L) == 0,        // signatures up to date
                    FromCenter = true,
                    Source = "Registered with Windows Security Center"
                };
                // IsDefender is found by name here because step 3 looks this entry up by that flag
                // instead of adding a second Defender row. "Defender" must be a whole word, so
                // "Bitdefender" is not taken for it.
                item.IsDefender = WholeWord(item.Name ?? string.Empty, "Defender");
                // Fills Version and Publisher from the registered executable when that file
                // exists; otherwise they stay null, so step 2 may fill them from a service
                // executable.
                FileDetails(Wmi.S(p, "pathToSignedProductExe"), item);
                list.Add(item);
            }
            // Firewall entries never set UpToDate, so it stays null and AddRows never marks them
            // as out of date.
            foreach (var p in Wmi.Query(
                @"root\SecurityCenter2", "SELECT * FROM FirewallProduct"))
            {
                var item = new SecProduct {
                    Name = Wmi.S(p, "displayName"),
                    Category = "Firewall",
                    Active = (Wmi.L(p, "productState") & 4096L) != 0,
                    FromCenter = true,
                    Source = "Registered with Windows Security Center"
                };
                FileDetails(Wmi.S(p, "pathToSignedProductExe"), item);
                list.Add(item);
            }

            // 2) Known vendor services installed on this PC.
            foreach (var svc in Wmi.Query(
                "SELECT Name, DisplayName, State, StartMode, PathName FROM Win32_Service"))
            {
                // Null names become empty strings so the IndexOf and Equals calls below cannot
                // throw.
                string sname = Wmi.S(svc, "Name") ?? "";
                string display = Wmi.S(svc, "DisplayName") ?? "";
                string[] hit = null;
                // The first matching row in table order wins, so an earlier, shorter token takes a
                // service before any later, longer token containing it is tried.
                foreach (var k in Known) {
                    // Exact tokens are compared only with the service name; the display name is
                    // ignored for them.
                    bool exact = MicrosoftOnly.Contains(k[0]);
                    bool match = exact ? sname.Equals(k[0], StringComparison.OrdinalIgnoreCase)
                        : sname.IndexOf(k[0], StringComparison.OrdinalIgnoreCase) >= 0
                          || display.IndexOf(k[0], StringComparison.OrdinalIgnoreCase) >= 0;
                    if (match) { hit = k; break; }
                }
                // Services that match no token are skipped. For a token of six characters or
                // fewer, the check that follows keeps the hit only if the token is a whole word of
                // the display name, or if the service name equals it or starts with it. A token of
                // seven or more characters is kept wherever it was found.
                if (hit == null) continue;
                // short tokens (e.g. "sense" hides inside "presence") must match a whole word,
                // the service name, or the product name - never a buried substring
                if (hit[0].Length <= 6 && !WholeWord(display, hit[0])
                    && !sname.Equals(hit[0], StringComparison.OrdinalIgnoreCase)
                    && !sname.StartsWith(hit[0], StringComparison.OrdinalIgnoreCase)) continue;
                // Only the exact state string "Running" counts as running; "Stopped", an empty
                // state or any other value leaves running false.
                string state = Wmi.S(svc, "State") ?? "";
                bool running = state == "Running";

                // if Security Center already listed this product, enrich that entry instead of duplicating;
                // a Center entry named for another known product of the vendor, or a service-detected
                // entry of another product, is not this product
                var existing = list.FirstOrDefault(p => p.FromCenter
                    ? SameVendor(p.Name, hit[1]) && !Known.Any(k => k[1] != hit[1] && SameVendor(k[1], hit[1]) && p.Name.IndexOf(k[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    : p.Name == hit[1]);
                // For Security Center entries, the vendor word must match, and the entry must not
                // contain the token of another Known product by the same vendor. Rows that share
                // this product's name are excluded from that test, so its alternate tokens do not
                // block the match. For example, with hits "Foo EDR" and a Center entry named "Foo
                // AV Suite", the entry is skipped when another row maps token "Foo AV" to "Foo
                // AV". Service-only entries match only by an identical product name.
                if (existing != null) {
                    // Service details are set the first time, and replaced later only by a running
                    // service when the stored one was not running; so a running service wins
                    // regardless of the order services are listed in.
                    if (existing.Service == null || (running && existing.ServiceState != "Running")) {
                        existing.Service = sname + " (" + display + ")";
                        existing.ServiceState = state;
                        // A version already read from the Security Center executable is kept; the
                        // service executable is read only when no version was found.
                        if (existing.Version == null)
                            FileDetails(ExePath(Wmi.S(svc, "PathName")), existing);
                    }
                    // A Security Center entry keeps the Active value from its productState; only
                    // service-detected entries become active because one of their services runs.
                    if (!existing.FromCenter) existing.Active |= running;
                    continue;
                }
                // Several services of one product collapse into this entry, since later hits find
                // it by its name above.
                var extra = new SecProduct {
                    Name = hit[1],
                    Category = hit[2],
                    Active = running,
                    Service = sname + " (" + display + ")",
                    ServiceState = state,
                    Source = "Detected from its installed Windows service"
                };
                // A new entry takes its version and publisher from the service's executable, when
                // the PathName can be resolved to an existing file.
                FileDetails(ExePath(Wmi.S(svc, "PathName")), extra);
                list.Add(extra);
            }

            // 3) Microsoft Defender Antivirus itself: the Defender WMI provider is the
            //    direct source for the mode, definitions and version.
            var d = Wmi.First(@"root\Microsoft\Windows\Defender",
                "SELECT AMRunningMode, AMProductVersion, AntivirusSignatureVersion, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus");
            // Without any Defender status result from the provider, step 3 is skipped entirely and
            // the list is returned as it stands.
            if (d != null) {
                // IsDefender is set only in step 1 or just below, so this finds the Security
                // Center entry whose name contains "Defender" as a whole word.
                var def = list.FirstOrDefault(p => p.IsDefender);
                if (def == null) {
                    // it wasn't registered by Security Center, so add it ourselves - unless
                    // Security Center already lists a real third-party antivirus (Defender is
                    // just standing by in that case)
                    if (!list.Any(p => p.Category == "Antivirus" && p.FromCenter)) {
                        // Inserted at index 0 so this entry is shown first; unlike the Center
                        // entries, its Active comes from the real-time protection flag, and a
                        // missing value counts as off.
                        def = new SecProduct { Name = "Microsoft Defender Antivirus",
                            Category = "Antivirus", IsDefender = true,
                            Source = "Read from Microsoft Defender directly" };
                        def.Active = Wmi.B(d, "RealTimeProtectionEnabled") == true;
                        list.Insert(0, def);
                    }
                }
                // def is still null here when another Security Center antivirus exists and
                // Defender was not registered; in that case nothing is recorded for Defender.
                if (def != null) {
                    // The executable's version from step 1 is preferred; the WMI product version
                    // is only a fallback.
                    if (def.Version == null) def.Version = Wmi.S(d, "AMProductVersion");
                    def.Publisher = def.Publisher ?? "Microsoft Corporation";
                    // Definitions are always taken from the provider, since no earlier pass sets
                    // them.
                    def.Definitions = Wmi.S(d, "AntivirusSignatureVersion");
                    string mode = Wmi.S(d, "AMRunningMode");
                    // This overwrites any service state that step 2 stored for the entry, and
                    // AddRows then shows the mode text after the service name.
                    if (!string.IsNullOrEmpty(mode)) def.ServiceState = "Mode: " + mode;
                }
            }
            return list;
        }

        /// <summary>
        /// Checks each occurrence in turn, resuming one character past the last. For example,
        /// "Bitdefender" with "Defender" finds the word at index 3, but the preceding 't' is a
        /// letter, so the result is false; "Windows Defender" finds it at index 8, with a space
        /// before it and the end of the text after it, so the result is true.
        /// </summary>
        private static bool WholeWord(string text, string word) {
            for (int i = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = text.IndexOf(word, i + 1, StringComparison.OrdinalIgnoreCase)) {
                bool before = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                bool after = i + word.Length >= text.Length || !char.IsLetterOrDigit(text[i + word.Length]);
                if (before && after) return true;
            }
            return false;
        }

        // The first word of each name is the vendor.
        private static bool SameVendor(string a, string b) {
            // A null or empty name on either side never matches, so a nameless Center entry is
            // never enriched.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Only the text before the first space or slash is compared; for example "Foo/Bar
            // Suite" and "foo shield" both yield a vendor of "Foo", compared ignoring case.
            string x = a.Split(' ', '/')[0], y = b.Split(' ', '/')[0];
            return x.Equals(y, StringComparison.OrdinalIgnoreCase);
        }

        // The image path is often quoted and often followed by arguments. Extract and expand the real file path.
        private static string ExePath(string cmd) {
            // Environment variables are expanded before quotes are checked. For example,
            // "\"C:\\App\\svc.exe\" -k x" yields C:\App\svc.exe, and an unquoted "C:\App\svc.exe
            // -run" is cut just after ".exe". A string without ".exe" is returned whole. An
            // unclosed opening quote, or an empty quoted path, yields null.
            if (string.IsNullOrEmpty(cmd)) return null;
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.StartsWith("\"")) {
                int q = cmd.IndexOf('"', 1);
                return q > 1 ? cmd.Substring(1, q - 1) : null;
            }
            int e = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return e > 0 ? cmd.Substring(0, e + 4) : cmd;
        }

        /// <summary>
        /// ProductVersion is preferred over FileVersion, and CompanyName becomes the publisher.
        /// This overwrites any Version already set, so callers guard with a null check where that
        /// matters. Any exception from reading the file is swallowed, which leaves the product's
        /// fields unchanged.
        /// </summary>
        private static void FileDetails(string path, SecProduct p) {
            try {
                if (string.IsNullOrEmpty(path)) return;
                path = Environment.ExpandEnvironmentVariables(path.Trim('"'));
                if (!File.Exists(path)) return;
                FileVersionInfo f = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(f.ProductVersion)) p.Version = f.ProductVersion.Trim();
                else if (!string.IsNullOrWhiteSpace(f.FileVersion)) p.Version = f.FileVersion.Trim();
                if (!string.IsNullOrWhiteSpace(f.CompanyName)) p.Publisher = f.CompanyName.Trim();
            } catch { }
        }

        public static void AddRows(RowList r, List<SecProduct> list) {
            r.G("Security software in use");
            // otherAV is true when some non-Defender antivirus or EDR is active, or when Defender
            // itself is active. It is only read for inactive Defender rows, where it reflects the
            // first case.
            bool otherAV = list.Any(p => (p.Category.StartsWith("Antivirus") || p.Category.StartsWith("EDR"))
                                         && p.Active && !p.IsDefender)
                        || list.Any(p => p.IsDefender && p.Active);

            // Only active antivirus products registered with Security Center count as the main
            // antivirus; service-detected agents never appear here.
            var mainAv = list.Where(p => p.Category == "Antivirus" && p.FromCenter && p.Active)
                            .Select(p => p.Name).ToList();
            if (mainAv.Count > 0) {
                r.Add("Main antivirus", string.Join(", ", mainAv.ToArray()), Status.Good,
                    "The antivirus Windows Security Center says is actively protecting this PC. When a 3rd-party antivirus is installed, Microsoft Defender steps aside automatically.");
            } else if (!list.Any(p => p.Active && (p.Category.Contains("Antivirus") || p.Category.StartsWith("EDR")))) {
                r.Add("Main antivirus", "No active antivirus found", Status.Bad,
                    "MelriVan couldn't find any antivirus or EDR that is turned on. This PC may be unprotected.");
            }

            foreach (var p in list) {
                // Security Center entries with no display name are skipped.
                if (string.IsNullOrEmpty(p.Name)) continue;
                var parts = new List<string>();
                // An inactive Defender row is described as normal whenever another product is
                // protecting the PC; other inactive entries read "OFF" if Security Center listed
                // them, and otherwise say their service is not running.
                if (p.IsDefender && !p.Active && otherAV) parts.Add("Off (normal - another antivirus is active)");
                else parts.Add(p.Active ? (p.Category == "Firewall" ? "On" : "Active")
                                        : (p.FromCenter ? "OFF" : "Installed, service not running"));
                parts.Add(p.Category);
                if (p.UpToDate == false && p.Active) parts.Add("definitions OUT OF DATE");
                if (!string.IsNullOrEmpty(p.Version)) parts.Add("version " + p.Version);

                int sev;
                // Severity, for example: active with out-of-date definitions gives Bad; inactive
                // Defender while otherAV is true gives None; an inactive Security Center entry
                // gives Bad; an inactive service-only entry gives Warn.
                if (p.Active) sev = (p.UpToDate == false) ? Status.Bad : Status.Good;
                else sev = (p.IsDefender && otherAV) ? Status.None : (p.FromCenter ? Status.Bad : Status.Warn);

                var tip = new List<string>();
                tip.Add(p.Name + " - " + p.Category);
                tip.Add(CategoryHelp(p.Category));
                if (!string.IsNullOrEmpty(p.Publisher)) tip.Add("Publisher: " + p.Publisher);
                if (!string.IsNullOrEmpty(p.Version)) tip.Add("Version: " + p.Version);
                if (!string.IsNullOrEmpty(p.Definitions)) tip.Add("Definitions: " + p.Definitions);
                if (!string.IsNullOrEmpty(p.Service))
                    tip.Add("Windows service: " + p.Service + (string.IsNullOrEmpty(p.ServiceState) ? "" : " - " + p.ServiceState));
                else if (!string.IsNullOrEmpty(p.ServiceState)) tip.Add(p.ServiceState);
                tip.Add("How MelriVan found it: " + p.Source + ".");

                // Tooltip lines are joined with newlines, while the status parts are joined with
                // commas.
                r.Add(p.Name, string.Join(", ", parts.ToArray()), sev, string.Join("\n", tip.ToArray()));
            }
        }

        /// <summary>
        /// Prefixes are tried in this order. Any category that matches none of them, including
        /// every category starting with "Antivirus", falls through to the malware-scanning text.
        /// </summary>
        private static string CategoryHelp(string c) {
            if (c.StartsWith("EDR")) return "EDR watches everything programs do and can stop and roll back attacks such as ransomware. It's usually managed by an IT provider from a central console.";
            if (c.StartsWith("Managed detection")) return "A managed detection & response agent: a security team watches alerts from this PC around the clock and responds to threats.";
            if (c.StartsWith("DNS")) return "Blocks dangerous and unwanted websites by filtering web addresses before the PC connects to them.";
            if (c.StartsWith("Application")) return "Only allows approved programs to run, so unknown software (including most malware) is blocked by default.";
            if (c.StartsWith("Admin rights")) return "Controls when users can get administrator rights, so they don't have to be full admins all the time.";
            if (c.StartsWith("Firewall")) return "Controls which network connections are allowed in and out of this PC.";
            if (c.StartsWith("Web security")) return "Routes or inspects internet traffic through a cloud security service.";
            if (c.StartsWith("Vulnerability")) return "Scans the PC for missing patches and known security weaknesses.";
            if (c.StartsWith("Multi-factor")) return "Adds a second sign-in step (phone approval or code) when signing in.";
            return "Scans files and programs for viruses and other malware.";
        }
    }
}
