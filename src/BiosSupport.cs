using System;
using System.Collections.Generic;
using System.Management;

namespace MelriVan {
    // Works out the PC manufacturer's support page from the Win32_BIOS /
    // Win32_ComputerSystem / Win32_BaseBoard values WMI reports, so the user
    // can find a newer BIOS for an old machine.
    public static class BiosSupport {
        public const int OldAfterDays = 182;    // ~6 months before it counts as "old"

        // true when the maker / model strings name a virtual machine
        public static bool IsVirtual(string maker, string model) {
            string s = ((maker ?? "") + " " + (model ?? "")).ToLowerInvariant();
            return s.Contains("vmware") || s.Contains("virtualbox") || s.Contains("virtual machine") ||
                   s.Contains("qemu") || s.Contains("kvm") || s.Contains("xen") || s.Contains("parallels") ||
                   s.Contains("innotek") || s.Contains("bochs");
        }

        // first match wins
        static readonly string[][] Makers = new[] {
            new[] { "Dell",        "Dell",                        "https://www.dell.com/support/home/en-us?app=drivers" },
            new[] { "Alienware",   "Dell (Alienware)",            "https://www.dell.com/support/home/en-us?app=drivers" },
            new[] { "Hewlett",     "HP",                          "https://support.hp.com/us-en/drivers" },
            new[] { "HP",          "HP",                          "https://support.hp.com/us-en/drivers" },
            new[] { "Lenovo",      "Lenovo",                      "https://pcsupport.lenovo.com/us/en/" },
            new[] { "ASUS",        "ASUS",                        "https://www.asus.com/support/download-center/" },
            new[] { "Micro-Star",  "MSI",                         "https://www.msi.com/support/download" },
            new[] { "MSI",         "MSI",                         "https://www.msi.com/support/download" },
            new[] { "Gigabyte",    "Gigabyte",                    "https://www.gigabyte.com/Support" },
            new[] { "ASRock",      "ASRock",                      "https://www.asrock.com/support/index.asp" },
            new[] { "Acer",        "Acer",                        "https://www.acer.com/us-en/support/drivers-and-manuals" },
            new[] { "Microsoft",   "Microsoft Surface",           "https://support.microsoft.com/surface" },
            new[] { "Intel",       "Intel / ASUS NUC",            "https://www.asus.com/support/download-center/" },
            new[] { "Samsung",     "Samsung",                     "https://www.samsung.com/us/support/" },
            new[] { "Toshiba",     "Dynabook (Toshiba)",          "https://support.dynabook.com/" },
            new[] { "Dynabook",    "Dynabook",                    "https://support.dynabook.com/" },
            new[] { "Fujitsu",     "Fujitsu",                     "https://support.ts.fujitsu.com/" },
            new[] { "Supermicro",  "Supermicro",                  "https://www.supermicro.com/en/support/resources/downloadcenter" },
            new[] { "Framework",   "Framework",                   "https://knowledgebase.frame.work/" },
            new[] { "Razer",       "Razer",                       "https://mysupport.razer.com/" },
            new[] { "Panasonic",   "Panasonic",                   "https://na.panasonic.com/us/support" },
            new[] { "Getac",       "Getac",                       "https://www.getac.com/us/support/" },
            new[] { "Biostar",     "Biostar",                     "https://www.biostar.com.tw/app/en/support/" },
            new[] { "EVGA",        "EVGA",                        "https://www.evga.com/support/download/" }
        };

        public class Site {
            public string Maker;
            public string Url;
            public bool Exact;      // true when the URL is specific to this machine (Dell Service Tag)
        }

        // short names (3 letters or fewer, e.g. "HP", "MSI") must stand alone
        // as a word; longer names may match anywhere
        static bool ContainsWord(string text, string word) {
            int i = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            // Names of 3 letters or fewer need a non-letter (or the string edge) on both sides,
            // e.g. "HP Inc." matches "HP" but "CHPX" does not. Only the first occurrence is
            // tested.
            if (word.Length > 3) return true;
            bool left  = i == 0 || !char.IsLetter(text[i - 1]);
            bool right = i + word.Length >= text.Length || !char.IsLetter(text[i + word.Length]);
            return left && right;
        }

        public static Site Find(string systemMaker, string systemModel, string boardMaker, string boardModel, string serial) {
            // pair each manufacturer with the model that belongs to it, so a
            // board made by someone else (e.g. a Dell system built on an EVGA
            // board) still lands on the real system maker's site
            string[][] pairs = { new[] { systemMaker, systemModel }, new[] { boardMaker, boardModel } };
            foreach (var pair in pairs) {
                // An empty maker is skipped, so the board pair is tried next.
                if (string.IsNullOrEmpty(pair[0])) continue;
                // Makers are tried in table order, so the first name found wins. The system pair
                // is always tried before the board pair.
                foreach (var m in Makers) {
                    if (!ContainsWord(pair[0], m[0])) continue;
                    var site = new Site { Maker = m[1], Url = m[2] };
                    // Dell: a valid Service Tag opens this exact machine's
                    // driver list; anything malformed falls back to the table
                    if (m[1].StartsWith("Dell") && !string.IsNullOrEmpty(serial) && serial.Length >= 5 &&
                        serial.Length <= 10 && IsAlnum(serial)) {
                        site.Url = "https://www.dell.com/support/home/en-us/product-support/servicetag/" + serial + "/drivers";
                        site.Exact = true;
                    }
                    return site;
                }
            }
            // unknown maker - send them to a search for it
            string maker = !string.IsNullOrEmpty(boardMaker) && !string.IsNullOrEmpty(boardModel) ? boardMaker : systemMaker;
            string model = !string.IsNullOrEmpty(boardMaker) && !string.IsNullOrEmpty(boardModel) ? boardModel : systemModel;
            // Trim drops the stray leading space when maker or model is empty. The query is
            // escaped before it goes into the URL.
            string q = ((maker ?? "") + " " + (model ?? "") + " BIOS update download").Trim();
            return new Site { Maker = string.IsNullOrEmpty(maker) ? "the manufacturer" : maker,
                              Url = "https://www.google.com/search?q=" + Uri.EscapeDataString(q) };
        }

        static bool IsAlnum(string s) { foreach (char c in s) if (!char.IsLetterOrDigit(c)) return false; return true; }

        // "3 years, 2 months"
        public static string Age(DateTime released) {
            // Whole months elapsed, e.g. released March 20, 2021 and today May 10, 2024: 3*12+2 =
            // 38, minus 1 because 10 < 20, gives 37, which reads "3 years, 1 month".
            int months = (DateTime.Now.Year - released.Year) * 12 + (DateTime.Now.Month - released.Month);
            if (DateTime.Now.Day < released.Day) months--;
            // This also covers release dates in the future, where months is negative.
            if (months < 1) return "less than a month";
            int y = months / 12, m = months % 12;
            var parts = new List<string>();
            if (y > 0) parts.Add(y + (y == 1 ? " year" : " years"));
            if (m > 0) parts.Add(m + (m == 1 ? " month" : " months"));
            // When one part is zero it is omitted, e.g. 24 months gives "2 years".
            return string.Join(", ", parts.ToArray());
        }

        // a row you can click to open the maker's BIOS download page.
        // onlyIfOld: show nothing while the BIOS is recent (the "check online"
        // tab hides these; the single BIOS page shows an informational row with
        // the fact that the BIOS is recent).
        public static InfoRow AgeRow(string group, ManagementBaseObject bios, ManagementBaseObject cs,
                                     ManagementBaseObject bb, bool onlyIfOld) {
            DateTime? released = Wmi.Date(bios, "ReleaseDate");
            // No row at all when the date is missing or before 1990.
            if (released == null || released.Value.Year < 1990) return null;

            string sysMaker = Fmt.Clean(Wmi.S(cs, "Manufacturer"));
            string sysModel = Fmt.Clean(Wmi.S(cs, "Model"));
            string brdMaker = Fmt.Clean(Wmi.S(bb, "Manufacturer"));
            string brdModel = Fmt.Clean(Wmi.S(bb, "Product"));

            // a VM's "BIOS" date is just the age of the VM software - irrelevant
            // for an update check, so only a plain informational row
            if (IsVirtual(sysMaker, sysModel)) {
                return onlyIfOld ? null :
                    new InfoRow(group, "BIOS age", "Virtual machine - the BIOS comes from the virtualization software, not a manufacturer") { Status = Status.None };
            }

            string serial = Fmt.Clean(Wmi.S(bios, "SerialNumber"));
            Site site = Find(sysMaker, sysModel, brdMaker, brdModel, serial);
            // Old means more than 182 days including fractions, so 182.5 days already counts.
            bool old = (DateTime.Now - released.Value).TotalDays > OldAfterDays;
            if (onlyIfOld && !old) return null;   // recent BIOS: nothing worth flagging on the online tab

            string model = !string.IsNullOrEmpty(sysModel) ? sysModel : brdModel;
            string msg = old
                ? Age(released.Value) + " old - may be outdated. Check " + site.Maker + "'s site for a newer BIOS"
                : Age(released.Value) + " old - recent. Click to check " + site.Maker + "'s site anyway";
            // Status 2 marks an old BIOS, 1 a recent one, and the virtual machine row uses 0.
            // "BIOS update check" is the label only for old rows on the online tab.
            var row = new InfoRow(group, old && onlyIfOld ? "BIOS update check" : "BIOS age", msg) {
                Status = old ? Status.Warn : Status.Good, Link = site.Url,
                Tip = Explain(site, model, Settings.Serial(serial), released.Value)
            };
            return row;
        }

        /// <summary>
        /// For an exact Service Tag page, the instructions to look up the model and serial are left
        /// out.
        /// </summary>
        public static string Explain(Site s, string model, string serial, DateTime released) {
            return "This BIOS was released " + released.ToString("MMMM d, yyyy") + " (" + Age(released) + " ago). " +
                   "Manufacturers regularly publish BIOS updates that fix security holes, stability problems and " +
                   "compatibility issues, so a BIOS more than about 6 months old may be outdated.\n\n" +
                   "Click to open " + s.Maker + "'s " + (s.Exact ? "download page for this exact PC" : "support and download site") + "." +
                   (s.Exact ? "" : " Look up the model" + (string.IsNullOrEmpty(model) ? "" : " (" + model + ")") +
                   (string.IsNullOrEmpty(serial) ? "" : " or serial number / service tag (" + serial + ")") +
                   " and compare the newest BIOS version with the one installed.") +
                   "\n\nNot every old BIOS needs updating - the manufacturer may simply not have released a newer one. " +
                   "Before updating: plug laptops into power, close other programs, and never turn the PC off during a BIOS update.";
        }
    }
}
