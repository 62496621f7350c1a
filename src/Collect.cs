/*
 * Gathers hardware, Windows, licensing, security and software details from WMI, the registry,
 * netsh and the process list, and turns them into RowList sections for display. Each public
 * section method builds and returns its own RowList, and the small static helpers turn numeric
 * codes from WMI or the registry into readable text. Summary starts one background thread per
 * SummaryParts entry, waits for each, and joins the results in declaration order rather than
 * finishing order. The BitLocker, Administrators-group and installed-program lists go through
 * Memo.Get, so several pages can ask for them without each call repeating the WMI or registry scan
 * inside the delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Threading;

namespace MelriVan
{
    /// <summary>
    /// Every member is static and the class keeps no fields that change after start-up, so any
    /// section method can be called on its own and from any thread; Summary relies on this by
    /// building its parts in parallel.
    /// </summary>
    public static class Collect
    {
        /// <summary>Microsoft's licensing products - Office ids are the same on every Microsoft 365 and Office 2013-2024 build.</summary>
        const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";
        const string OfficeAppId  = "0ff1ce15-a989-479d-af46-f275c6370663";
        /// <summary>
        /// Registry path under HKLM shared by the OS page, the Summary and InstalledKey for
        /// DisplayVersion, CurrentBuild, UBR, EditionID and DigitalProductId.
        /// </summary>
        const string CurVer = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Builds the WQL by joining appId into the WHERE clause; the only callers pass the two
        /// constants above. PartialProductKey IS NOT NULL keeps just the products that have a key
        /// installed and drops the many keyless entries the class lists. Callers read Count on the
        /// result straight away and treat an empty list as "status unreadable" or "no keyed
        /// Office".
        /// </summary>
        static List<ManagementBaseObject> LicensedProducts(string appId)
        {
            return Wmi.Query("SELECT Name, Description, LicenseStatus, LicenseStatusReason, GracePeriodRemaining,"
                + " PartialProductKey, ProductKeyChannel, KeyManagementServiceMachine,"
                + " DiscoveredKeyManagementServiceMachineName, EvaluationEndDate, ID"
                + " FROM SoftwareLicensingProduct WHERE ApplicationID='" + appId + "' AND PartialProductKey IS NOT NULL");
        }

        /// <summary>
        /// Maps the LicenseStatus value 0 to 6 to text; any other value gives "Unknown". Callers
        /// treat only 1 as activated, so every grace or notification state is shown as a problem.
        /// </summary>
        static string LicenseStatusText(long s)
        {
            switch (s)
            {
                case 0: return "NOT ACTIVATED (unlicensed)";
                case 1: return "Activated";
                case 2: return "Not activated yet (initial grace period)";
                case 3: return "Not activated - grace period after a hardware change";
                case 4: return "NOT GENUINE - grace period";
                case 5: return "NOT ACTIVATED (notification mode - Windows shows 'Activate Windows')";
                case 6: return "Not activated (extended grace period)";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Joins Description and ProductKeyChannel, upper-cases them and tests substrings in a
        /// fixed order, so the order of the checks decides the result: KMS is tested before MAK,
        /// and "OEM_DM" before plain "OEM". For example a channel of "Retail" with no matching
        /// description becomes "RETAIL" and returns the retail text. When nothing matches, the raw
        /// channel is returned, or null when the channel is empty. ActivationSummary splits the
        /// result at its first '-', so the text before the dash is what the Summary shows.
        /// </summary>
        static string ChannelText(string desc, string channel)
        {
            string d = ((desc ?? string.Empty) + " " + (channel ?? string.Empty)).ToUpperInvariant();
            if (d.Contains("KMSCLIENT") || d.Contains("VOLUME_KMS")) return "Volume license - KMS (renews automatically from the company's activation server)";
            if (d.Contains("VOLUME_MAK") || d.Contains("MAK"))       return "Volume license - MAK (Multiple Activation Key)";
            if (d.Contains("OEM_DM"))                                return "OEM - license built into this PC's firmware (came with the PC)";
            if (d.Contains("OEM"))                                   return "OEM - came with the PC (can't be moved to another PC)";
            if (d.Contains("RETAIL"))                                return "Retail - bought separately (can be moved to another PC)";
            if (d.Contains("TIMEBASED") || d.Contains("EVAL"))       return "Evaluation / trial (expires)";
            return string.IsNullOrEmpty(channel) ? null : channel;
        }

        /// <summary>Readable text for the HRESULT Windows reports in LicenseStatusReason.</summary>
        static string ReasonText(long hr)
        {
            // Casting to uint makes a signed and an unsigned reading of the same HRESULT land on
            // the same case: a LicenseStatusReason of -1073417100 has the low 32 bits 0xC004F074
            // and picks the KMS-unreachable text.
            switch ((uint)hr)
            {
                case 0xC004C003u: return "0xC004C003 - the product key is blocked or invalid";
                case 0xC004F050u: return "0xC004F050 - the product key is invalid";
                case 0xC004F074u: return "0xC004F074 - the KMS activation server couldn't be reached (check VPN / network to the company server)";
                case 0xC004F034u: return "0xC004F034 - the license couldn't be found or is invalid";
                case 0x803F7001u: return "0x803F7001 - no valid digital license or product key found for this PC";
                case 0xC004F00Fu: return "0xC004F00F - the KMS server's license or time is wrong";
                case 0xC004E003u: return "0xC004E003 - license validation failed (often after changing the system date or a major hardware change)";
                case 0xC004C008u: return "0xC004C008 - the key has been used on too many PCs";
                case 0xC004F069u: return "0xC004F069 - the key doesn't match this edition of Windows";
                case 0x8007232Bu: return "0x8007232B - no KMS activation server found in DNS (use a MAK or retail key, or check DNS)";
                // Zero and the code on the next line return null, and both callers add a "Reason"
                // row only when the text is not null, so these reasons never produce a row.
                case 0u: return null;
                case 0x4004F040u: return null;
                // Any other code is shown as eight upper-case hex digits, so unknown reasons still
                // appear in a form that can be looked up.
                default: return "error 0x" + ((uint)hr).ToString("X8");
            }
        }

        /// <summary>Subscription versions ARE Click-to-Run - the real version lives here.</summary>
        static Dictionary<string, string> ClickToRun()
        {
            try
            {
                // Opens the 64-bit registry view on a 64-bit OS explicitly, so a 32-bit build of
                // the program is not redirected away from the key where Click-to-Run keeps its
                // configuration.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                {
                    // A missing Configuration key is how "no Click-to-Run Office" is detected;
                    // null tells both callers to skip the suite, version and channel rows.
                    if (k == null) return null;
                    // Case-insensitive so lookups such as "ProductReleaseIds" match whatever
                    // casing is used to read them.
                    var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Every one of the six names is stored even when the value is missing, because
                    // Convert.ToString(null) gives an empty string; this lets callers index the
                    // dictionary with these names without a KeyNotFoundException.
                    foreach (string name in new[] { "ProductReleaseIds", "VersionToReport", "Platform", "UpdateChannel", "CDNBaseUrl", "AudienceData" })
                        d[name] = Convert.ToString(k.GetValue(name));
                    return d;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// One plain-language line of the Summary's Activation group; Status holds one of the
        /// Status constants and Tip is left null except for the Office subscription case.
        /// </summary>
        public class LicenseLine
        {
            public string Product, Text, Tip;
            public int Status;
        }

        /// <summary>
        /// Turns the comma-separated ProductReleaseIds into readable product names. Tests run in
        /// order, so specific prefixes such as "o365business" come before the catch-all "o365", and
        /// "homebusiness2024" before plain "homebusiness". For example
        /// "O365ProPlusRetail,VisioProRetail" gives "Microsoft 365 Apps for enterprise, Visio
        /// (VisioProRetail)" with subscription set to true. Language packs are skipped, and null is
        /// returned when nothing is left.
        /// </summary>
        static string C2RProducts(string ids, out bool subscription)
        {
            // Reset first so the out value is defined on every return, including the early null
            // return for an empty id list.
            subscription = false;
            if (string.IsNullOrEmpty(ids)) return null;
            var list = new List<string>();
            foreach (string raw in ids.Split(','))
            {
                string id = raw.Trim();
                // Skips the empty items that a trailing or doubled comma leaves after Split.
                if (id.Length == 0) continue;
                string l = id.ToLowerInvariant(), name;
                if      (l.StartsWith("o365business"))  { name = "Microsoft 365 Apps for business";        subscription = true; }
                else if (l.StartsWith("o365proplus"))   { name = "Microsoft 365 Apps for enterprise";      subscription = true; }
                else if (l.StartsWith("o365homeprem"))  { name = "Microsoft 365 Family / Personal";        subscription = true; }
                else if (l.StartsWith("o365smallbus"))  { name = "Microsoft 365 Business (small business)"; subscription = true; }
                else if (l.StartsWith("o365"))          { name = "Microsoft 365 (" + id + ")";              subscription = true; }
                else if (l.Contains("proplus2024"))     name = "Office LTSC Professional Plus 2024";
                else if (l.Contains("proplus2021"))     name = "Office Professional Plus 2021";
                else if (l.Contains("proplus2019"))     name = "Office Professional Plus 2019";
                else if (l.Contains("homebusiness2024"))name = "Office Home & Business 2024";
                else if (l.Contains("homebusiness2021"))name = "Office Home & Business 2021";
                else if (l.Contains("homebusiness2019"))name = "Office Home & Business 2019";
                else if (l.Contains("homebusiness"))    name = "Office Home & Business 2016";
                else if (l.Contains("homestudent"))     name = "Office Home & Student";
                else if (l.StartsWith("visio"))         name = "Visio (" + id + ")";
                else if (l.StartsWith("project"))       name = "Project (" + id + ")";
                else if (l.StartsWith("proplus"))       name = "Office Professional Plus (" + id + ")";
                else if (l.StartsWith("professional"))  name = "Office Professional (" + id + ")";
                else if (l.Contains("languagepack"))    continue;
                else                                    name = id;
                // Two ids that map to the same readable name, such as two editions caught by the
                // same "proplus2021" test, are listed only once.
                if (!list.Contains(name)) list.Add(name);
            }
            // Null rather than an empty string tells the callers that no recognisable product is
            // installed.
            return list.Count == 0 ? null : string.Join(", ", list.ToArray());
        }

        /// <summary>
        /// Recognises the update channel by the channel GUID that appears inside the CDN URL; the
        /// GUIDs are written in lower case, which is why the URL is lower-cased first. Returns null
        /// when no known GUID is present, so the caller can try its second source.
        /// </summary>
        static string C2RChannel(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            string u = url.ToLowerInvariant();
            if (u.Contains("492350f6-3a01-4f97-b9c0-c7c6ddf67d60")) return "Current Channel";
            if (u.Contains("55336b82-a18d-4dd6-b5f6-9e5095c314a6")) return "Monthly Enterprise Channel";
            if (u.Contains("7ffbc6bf-bc32-4f92-8982-f9dd17fd3114")) return "Semi-Annual Enterprise Channel";
            if (u.Contains("b8f9b850-328d-4355-9145-c59439a0c4cf")) return "Semi-Annual Enterprise Channel (Preview)";
            if (u.Contains("64256afe-f5d9-4f86-8936-8840a6a4f5be")) return "Current Channel (Preview)";
            if (u.Contains("5440fd1f-7ecb-4221-8110-145efaa6372f")) return "Beta Channel";
            return null;
        }

        /// <summary>
        /// Builds the activation page: one block of rows per keyed Windows license, then the
        /// firmware and registry keys, then Office from both the Click-to-Run configuration and any
        /// keyed Office products.
        /// </summary>
        public static RowList Activation()
        {
            var r = new RowList();
            r.G("Windows activation");
            var wl = LicensedProducts(WindowsAppId);
            var os = Wmi.First("SELECT Caption FROM Win32_OperatingSystem");
            r.Add("Windows edition", Wmi.S(os, "Caption"));
            // With no keyed Windows license found, this warning row stands in for the whole
            // per-license block, since the loop below has nothing to iterate.
            if (wl.Count == 0) r.Add("Activation", "Couldn't read the activation status (Software Protection service not available)", Status.Warn);
            foreach (var p in wl)
            {
                long status = Wmi.L(p, "LicenseStatus");
                // Only LicenseStatus 1 is Good; grace periods and notification mode are all shown
                // as Bad.
                r.Add("Activation", LicenseStatusText(status), status == 1 ? Status.Good : Status.Bad,
                    "Whether this copy of Windows is activated (genuinely licensed). Unactivated Windows shows an 'Activate Windows' watermark, blocks personalization settings and nags the user.");
                r.Add("License type", ChannelText(Wmi.S(p, "Description"), Wmi.S(p, "ProductKeyChannel")), tip:
                    "How this PC is licensed. OEM licenses belong to the PC they came with; retail licenses can be moved; volume (KMS/MAK) licenses are company licenses.");
                r.Add("License name", Wmi.S(p, "Name"));
                r.Add("Product key ends in", Settings.Serial(Wmi.S(p, "PartialProductKey")), tip:
                    "The last 5 characters of the installed product key. Match it against your license records.");
                // The reason is looked up for every license but shown only when the license is not
                // activated and the code has a readable text.
                string reason = ReasonText(Wmi.L(p, "LicenseStatusReason"));
                if (status != 1 && reason != null) r.Add("Reason", reason, Status.Bad, "The error Windows reports for its activation problem.");
                // GracePeriodRemaining is in minutes; an activated KMS client also reports one,
                // which is why the label below depends on the channel as well as the status.
                long grace = Wmi.L(p, "GracePeriodRemaining");
                string desc = (Wmi.S(p, "Description") ?? string.Empty).ToUpperInvariant();
                if (grace > 0)
                {
                    // The end date is counted from now, so it shifts each time the page is
                    // rebuilt. Example: 43200 minutes gives 43200 / 1440 = 30 days from today.
                    var expiry = DateTime.Now.AddMinutes(grace);
                    bool kms = desc.Contains("KMS");
                    // Three labels for the same figure: KMS clients show when activation runs out,
                    // other activated licenses show a validity date, and unactivated ones show the
                    // end of their grace period.
                    r.Add(kms ? "KMS activation valid until" : (status == 1 ? "License valid until" : "Grace period ends"),
                        expiry.ToString("yyyy-MM-dd") + "  (" + (grace / 1440) + " days)" + (kms ? " - renews automatically when the PC can reach the KMS server" : string.Empty),
                        status != 1 || (kms && grace < 30L * 1440L) ? Status.Warn : Status.None,
                        kms ? "KMS-activated PCs must contact the company's activation server at least every 180 days. Laptops that stay off the company network or VPN too long will become unactivated." : "Days left before Windows needs to be activated.");
                }
                // The configured KMS host wins over the discovered one; the fallback happens only
                // when the configured value is null, so an empty configured value stops it and the
                // check below then hides the row.
                string kmsSrv = Wmi.S(p, "KeyManagementServiceMachine") ?? Wmi.S(p, "DiscoveredKeyManagementServiceMachineName");
                if (!string.IsNullOrEmpty(kmsSrv)) r.Add("KMS activation server", kmsSrv);
            }
            // OA3xOriginalProductKey is the key stored in firmware; an empty value is shown as
            // "None".
            var svc = Wmi.First("SELECT OA3xOriginalProductKey, OA3xOriginalProductKeyDescription FROM SoftwareLicensingService");
            string oem = Wmi.S(svc, "OA3xOriginalProductKey");
            r.Add("Key built into the firmware", string.IsNullOrEmpty(oem) ? "None" : Settings.Serial(oem) + "  (" + Wmi.S(svc, "OA3xOriginalProductKeyDescription") + ")",
                tip: "Product key the PC maker stored in the firmware (BIOS/UEFI). Windows uses it automatically when reinstalled on this PC.");
            r.Add("Installed product key", Settings.Serial(InstalledKey()),
                tip: "The product key decoded from the registry. PCs activated with a digital license show a generic key or none.");

            r.G("Microsoft Office");
            // Gives the dictionary of Click-to-Run values, or null when Office was not installed
            // that way.
            var c2r = ClickToRun();                     // modern installs (Microsoft 365, Office 2016-2024)
            bool isSub = false;
            // isSub stays false when c2r is null, because C2RProducts is then never called.
            string suite = c2r == null ? null : C2RProducts(c2r["ProductReleaseIds"], out isSub);
            var office = LicensedProducts(OfficeAppId); // installs activated with a product key
            // Neither source found any Office, so the page ends with a single "Not installed" row.
            if (suite == null && office.Count == 0)
            {
                r.Add("Office", "Not installed (no Microsoft Office 2013 or later found)");
                return r;
            }
            if (suite != null)
            {
                r.Add("Installed", suite, tip:
                    "Office products installed with Click-to-Run (the modern installer used by Microsoft 365 and Office 2016 and later).");
                // Missing values come back from ClickToRun as empty strings, so the Platform
                // suffix is left off when it is empty rather than showing empty brackets.
                r.Add("Version", c2r["VersionToReport"] + (string.IsNullOrEmpty(c2r["Platform"]) ? string.Empty : "  (" + c2r["Platform"] + ")"));
                // The CDN URL is tried first and the UpdateChannel value only when the URL has no
                // known channel GUID.
                string ch = C2RChannel(c2r["CDNBaseUrl"]) ?? C2RChannel(c2r["UpdateChannel"]);
                if (ch != null) r.Add("Update channel", ch, tip:
                    "How often Office gets new features. Current Channel = monthly; Semi-Annual Enterprise = twice a year.");
                if (isSub) r.Add("Subscription license", "Microsoft 365 subscription - activated by the signed-in Microsoft 365 account",
                    tip: "Microsoft 365 apps aren't activated with a product key: they stay licensed as long as the signed-in user has a Microsoft 365 license and Office can check in online at least every 30 days.\n\nTo see the live status, open Word or Excel > File > Account. 'Product Activated' and the subscription name means it's fine; 'Unlicensed Product' or a red bar means the user's license is missing, expired, or they're signed in with the wrong account.");
            }
            // Keyed Office products can appear next to a Click-to-Run suite, so both blocks may be
            // shown for the same PC.
            foreach (var p in office)
            {
                long status = Wmi.L(p, "LicenseStatus");
                // Strips the "Office 16, " or "Office 15, " prefix and turns underscores into
                // spaces, so a name such as "Office 16, Office16ProPlusVL_KMS_Client edition"
                // becomes "Office16ProPlusVL KMS Client edition".
                string what = (Wmi.S(p, "Name") ?? "Office").Replace("Office 16, ", string.Empty).Replace("Office 15, ", string.Empty).Replace("_", " ");
                r.Add("Activation: " + what, LicenseStatusText(status), status == 1 ? Status.Good : Status.Bad, "Activation status of this Office product key.");
                r.Add("License type", ChannelText(Wmi.S(p, "Description"), Wmi.S(p, "ProductKeyChannel")));
                r.Add("Product key ends in", Settings.Serial(Wmi.S(p, "PartialProductKey")));
                string reason = ReasonText(Wmi.L(p, "LicenseStatusReason"));
                if (status != 1 && reason != null) r.Add("Reason", reason, Status.Bad);
                long grace = Wmi.L(p, "GracePeriodRemaining");
                // Unlike the Windows block, an Office grace period is shown only for a product
                // that is not activated.
                if (grace > 0 && status != 1) r.Add("Grace period ends", DateTime.Now.AddMinutes(grace).ToString("yyyy-MM-dd") + "  (" + (grace / 1440) + " days)", Status.Warn);
            }
            return r;
        }

        /// <summary>Plain-English activation + license lines for the Summary.</summary>
        public static List<LicenseLine> ActivationSummary()
        {
            // Condenses activation to one Windows line and one Office line for the Summary's
            // Activation group.
            var lines = new List<LicenseLine>();

            // Only the first keyed Windows license is summarised, even when more than one is
            // returned.
            var w = (LicensedProducts(WindowsAppId)).FirstOrDefault();
            if (w != null)
            {
                long s = Wmi.L(w, "LicenseStatus");
                string lic = ChannelText(Wmi.S(w, "Description"), Wmi.S(w, "ProductKeyChannel"));
                // Keeps the text before the first dash, so "Retail - bought separately (...)"
                // becomes "(Retail)" and the KMS text becomes "(Volume license)"; a raw channel
                // with no dash is kept whole.
                string shortLic = lic == null ? string.Empty : "  (" + lic.Split('-')[0].Trim() + ")";
                lines.Add(new LicenseLine { Product = "Windows", Text = (s == 1 ? "Activated" : LicenseStatusText(s)) + shortLic, Status = s == 1 ? Status.Good : Status.Bad });
            }
            else lines.Add(new LicenseLine { Product = "Windows", Text = "Couldn't read activation status", Status = Status.Warn });

            var c2r = ClickToRun();
            bool isSub = false;
            string suite = c2r == null ? null : C2RProducts(c2r["ProductReleaseIds"], out isSub);
            var off = LicensedProducts(OfficeAppId);
            if (off.Count > 0)
            {
                // Office counts as activated only when every keyed Office product has
                // LicenseStatus 1; this branch runs only when there is at least one.
                bool on = off.All(o => Wmi.L(o, "LicenseStatus") == 1);
                // With keyed products but no Click-to-Run suite, the plain word "Office" names the
                // product.
                lines.Add(new LicenseLine { Product = "Office", Text = (suite ?? "Office") + "  -  " + (on ? "Activated" : "NOT ACTIVATED"), Status = on ? Status.Good : Status.Bad });
            }
            else if (suite != null)
                lines.Add(new LicenseLine { Product = "Office", Text = suite + (isSub ? "  -  subscription (check File > Account)" : string.Empty),
                    Tip = "Microsoft 365 is licensed by the signed-in account, not a product key. Open Word or Excel > File > Account to see whether it says 'Product Activated'." });
            else lines.Add(new LicenseLine { Product = "Office", Text = "Not installed" });

            return lines;
        }

        /// <summary>
        /// Builds the identity page from four WMI classes read once at the top and shared by the
        /// rows below.
        /// </summary>
        public static RowList Computer()
        {
            var r = new RowList();
            var cs = Wmi.First("SELECT * FROM Win32_ComputerSystem");
            var prod = Wmi.First("SELECT * FROM Win32_ComputerSystemProduct");
            var bios = Wmi.First("SELECT * FROM Win32_BIOS");
            var enc = Wmi.First("SELECT * FROM Win32_SystemEnclosure");

            r.G("Computer");
            r.Add("Computer name", Environment.MachineName);
            r.Add("Manufacturer", Fmt.Clean(Wmi.S(cs, "Manufacturer")));
            r.Add("Model", Fmt.Clean(Wmi.S(cs, "Model")));
            r.Add("Product version", Fmt.Clean(Wmi.S(prod, "Version")));
            r.Add("System family", Fmt.Clean(Wmi.S(cs, "SystemFamily")));
            r.Add("SKU", Fmt.Clean(Wmi.S(cs, "SystemSKUNumber")));
            // The BIOS serial is preferred; the product IdentifyingNumber is used when the cleaned
            // BIOS value is null.
            r.Add("Serial number / Service tag", Settings.Serial(Fmt.Clean(Wmi.S(bios, "SerialNumber")) ?? Fmt.Clean(Wmi.S(prod, "IdentifyingNumber"))));
            r.Add("System UUID", Settings.Serial(Fmt.Clean(Wmi.S(prod, "UUID"))));
            r.Add("Asset tag", Fmt.Clean(Wmi.S(enc, "SMBIOSAssetTag")));
            r.Add("Chassis type", ChassisType(enc));
            r.Add("PC type", PcSystemType(Wmi.L(cs, "PCSystemType")));
            r.Add("System type", Wmi.S(cs, "SystemType"));

            r.G("Network identity");
            // PartOfDomain is kept nullable: only true shows the Domain row; false or unknown
            // shows the workgroup, with Domain as its fallback.
            bool? onDomain = Wmi.B(cs, "PartOfDomain");
            if (onDomain == true) r.Add("Domain", Wmi.S(cs, "Domain"));
            else r.Add("Workgroup", Wmi.S(cs, "Workgroup") ?? Wmi.S(cs, "Domain"));
            r.Add("Joined to a domain", Fmt.YesNo(onDomain));
            r.Add("Azure AD / Entra joined", AzureJoined());
            // When the UserName value is null, the process's own domain and user name are used.
            r.Add("Signed-in user", Wmi.S(cs, "UserName") ?? Environment.UserDomainName + @"\" + Environment.UserName);

            r.G("BIOS / Firmware");
            r.Add("BIOS vendor", Wmi.S(bios, "Manufacturer"));
            r.Add("BIOS version", Wmi.S(bios, "SMBIOSBIOSVersion"));
            r.Add("BIOS date", Fmt.DateOnly(Wmi.Date(bios, "ReleaseDate")));
            // AgeRow is handed the group currently being filled plus the BIOS, computer-system and
            // base-board objects; a null result adds no row.
            var age = BiosSupport.AgeRow(r.CurrentGroup, bios, cs, Wmi.First("SELECT Manufacturer, Product FROM Win32_BaseBoard"), false);
            if (age != null) r.Add(age);
            long major = Wmi.L(bios, "SystemBiosMajorVersion");
            // The BIOS release is shown only for a major version from 1 to 254; 0 and 255 produce
            // no row.
            if (major > 0 && major < 255) r.Add("BIOS release", major + "." + Wmi.L(bios, "SystemBiosMinorVersion"));
            r.Add("SMBIOS version", Wmi.L(bios, "SMBIOSMajorVersion") > 0 ? Wmi.L(bios, "SMBIOSMajorVersion") + "." + Wmi.L(bios, "SMBIOSMinorVersion") : null);
            r.Add("Firmware mode", Native.FirmwareType());
            r.Add("Secure Boot", SecureBoot());
            // Same 1-to-254 range as the BIOS release, applied to the embedded controller's major
            // version.
            r.Add("Embedded controller version", Wmi.L(bios, "EmbeddedControllerMajorVersion") > 0 && Wmi.L(bios, "EmbeddedControllerMajorVersion") < 255
                ? Wmi.L(bios, "EmbeddedControllerMajorVersion") + "." + Wmi.L(bios, "EmbeddedControllerMinorVersion") : null);
            return r;
        }

        /// <summary>
        /// Reports "Yes" when the CloudDomainJoin JoinInfo key has at least one subkey; a missing
        /// key or any registry error gives "No".
        /// </summary>
        static string AzureJoined()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo"))
                    if (k != null && k.GetSubKeyNames().Length > 0) return "Yes";
            }
            catch { }
            return "No";
        }

        /// <summary>
        /// Returns exactly "On", "Off", "Unknown" or the legacy-BIOS text; Win11, Security and the
        /// Summary compare against these strings, so changing the wording changes their verdicts.
        /// </summary>
        public static string SecureBoot()
        {
            object v = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
            // With no UEFISecureBootEnabled value the answer depends on the firmware type: UEFI
            // gives "Unknown", and anything else, including a null type, is reported as legacy
            // BIOS.
            if (v == null) return Native.FirmwareType() == "UEFI" ? "Unknown" : "Not supported (Legacy BIOS)";
            // Only a value of 1 means On; every other number is Off.
            return Convert.ToInt32(v) == 1 ? "On" : "Off";
        }

        /// <summary>
        /// Only the first entry of ChassisTypes is used. The array is indexed by the chassis code,
        /// with entry 0 empty so 0 is never shown as a name: a code of 10 gives "Notebook", while 0
        /// or a code past the end gives "Type 0" or "Type 40". A property that is not a ushort
        /// array also gives null.
        /// </summary>
        static string ChassisType(ManagementBaseObject enc)
        {
            var arr = Wmi.Get(enc, "ChassisTypes") as ushort[];
            if (arr == null || arr.Length == 0) return null;
            string[] t = {
                "", "Other", "Unknown", "Desktop", "Low-profile desktop", "Pizza box", "Mini tower", "Tower",
                "Portable", "Laptop", "Notebook", "Handheld", "Docking station", "All-in-one", "Sub-notebook",
                "Space-saving", "Lunch box", "Main system chassis", "Expansion chassis", "Sub-chassis",
                "Bus expansion chassis", "Peripheral chassis", "Storage chassis", "Rack-mount chassis", "Sealed-case PC",
                "Multi-system chassis", "Compact PCI", "Advanced TCA", "Blade", "Blade enclosure", "Tablet",
                "Convertible", "Detachable", "IoT gateway", "Embedded PC", "Mini PC", "Stick PC" };
            int c = arr[0];
            return c > 0 && c < t.Length ? t[c] : "Type " + c;
        }

        /// <summary>
        /// Maps PCSystemType codes 1 to 7; any other code, including 0, gives null.
        /// </summary>
        static string PcSystemType(long t)
        {
            switch (t)
            {
                case 1: return "Desktop"; case 2: return "Mobile (laptop / tablet)"; case 3: return "Workstation";
                case 4: return "Enterprise server"; case 5: return "Small office server"; case 6: return "Appliance PC";
                case 7: return "Performance server"; default: return null;
            }
        }

        /// <summary>
        /// Builds the motherboard page: board identity, memory limits, chipset devices, expansion
        /// slots and port connectors.
        /// </summary>
        public static RowList Motherboard()
        {
            var r = new RowList();
            var bb = Wmi.First("SELECT * FROM Win32_BaseBoard");
            r.G("Motherboard");
            r.Add("Manufacturer", Fmt.Clean(Wmi.S(bb, "Manufacturer")));
            r.Add("Model", Fmt.Clean(Wmi.S(bb, "Product")));
            r.Add("Version", Fmt.Clean(Wmi.S(bb, "Version")));
            r.Add("Serial number", Settings.Serial(Fmt.Clean(Wmi.S(bb, "SerialNumber"))));
            var cpu = Wmi.First("SELECT SocketDesignation FROM Win32_Processor");
            r.Add("CPU socket", Fmt.Clean(Wmi.S(cpu, "SocketDesignation")));

            // The array whose Use is 3 is preferred; when none matches, the first array of any use
            // is taken instead.
            var arr = Wmi.First("SELECT * FROM Win32_PhysicalMemoryArray WHERE Use=3");
            if (arr == null) arr = Wmi.First("SELECT * FROM Win32_PhysicalMemoryArray");
            // MaxCapacityEx is preferred and MaxCapacity used only when it reads 0; both are in
            // kilobytes, so 33554432 KB times 1024 gives 32 GB.
            long maxKb = Wmi.L(arr, "MaxCapacityEx");
            if (maxKb == 0) maxKb = Wmi.L(arr, "MaxCapacity");
            r.Add("Memory slots", Wmi.L(arr, "MemoryDevices") > 0 ? Wmi.L(arr, "MemoryDevices").ToString() : null);
            r.Add("Maximum memory supported", maxKb > 0 ? Fmt.Bytes(maxKb * 1024d) + "  (as reported by the board firmware)" : null);

            // Chipset: the easiest place to see what chipset a PC has.
            var seen = new List<string>();
            // Matches PnP device names containing typical chipset words; the list order is the WMI
            // order, and duplicate names are dropped.
            foreach (var d in Wmi.Query("SELECT Name FROM Win32_PnPEntity WHERE "
                + "Name LIKE '%LPC%' OR Name LIKE '%SMBus%' OR Name LIKE '%eSPI%' OR Name LIKE '%Chipset%' "
                + "OR Name LIKE '%Host Bridge%' OR Name LIKE '%PCI standard host CPU bridge%'"))
            {
                string n = Wmi.S(d, "Name");
                if (!string.IsNullOrEmpty(n) && !seen.Contains(n)) seen.Add(n);
            }
            r.G("Chipset devices");
            int i = 1;
            // At most eight chipset devices are listed, numbered from 1.
            foreach (string n in seen.Take(8))
                r.Add("Device " + i++, n, tip: "A device that belongs to the motherboard chipset. Its name usually reveals the chipset family (for example 'Intel B660 LPC/eSPI Controller' means a B660 chipset).");
            // The fallback text appears only when no device name matched any of the patterns.
            if (seen.Count == 0) r.Add("Chipset", "Not identified (no chipset devices with a recognizable name)");

            var slots = Wmi.Query("SELECT * FROM Win32_SystemSlot");
            if (slots.Count > 0)
            {
                r.G("Expansion slots");
                foreach (var s in slots)
                {
                    // CurrentUsage 3 is shown as Empty and 4 as In use; every other value is
                    // Unknown, and only In use is marked Good.
                    long u = Wmi.L(s, "CurrentUsage");
                    string used = u == 3 ? "Empty" : u == 4 ? "In use" : "Unknown";
                    r.Add(Wmi.S(s, "SlotDesignation") ?? "Slot", used, u == 4 ? Status.Good : Status.None,
                        "Expansion slot listed by the motherboard firmware. 'In use' means a card is installed. Some boards don't report this accurately.");
                }
            }
            var ports = Wmi.Query("SELECT * FROM Win32_PortConnector");
            if (ports.Count > 0)
            {
                r.G("Port connectors");
                // Counts connectors per reference designator, the external one first, then the
                // internal one, then the word "Port", so identical designators collapse into one
                // row with a count.
                var byRef = new Dictionary<string, int>();
                foreach (var p in ports)
                {
                    string refDes = Fmt.Clean(Wmi.S(p, "ExternalReferenceDesignator")) ?? Fmt.Clean(Wmi.S(p, "InternalReferenceDesignator")) ?? "Port";
                    // TryGetValue leaves c at 0 for a new designator, so the first sighting stores
                    // 1.
                    int c; byRef.TryGetValue(refDes, out c); byRef[refDes] = c + 1;
                }
                // At most 40 designator rows are added.
                foreach (var kv in byRef.Take(40))
                    r.Add(kv.Key, kv.Value > 1 ? kv.Value + " connectors" : "1 connector", tip:
                        "Connector listed in the motherboard's SMBIOS table. This list comes from the manufacturer and can be incomplete.");
            }
            return r;
        }

        /// <summary>
        /// Builds one block per processor, then cache and instruction-set blocks from the native
        /// topology and feature lists.
        /// </summary>
        public static RowList Cpu()
        {
            var r = new RowList();
            var procs = Wmi.Query("SELECT * FROM Win32_Processor");
            var topo = Native.Topology();
            int n = 0;
            foreach (var p in procs)
            {
                n++;
                // Processor groups are numbered only when WMI reports more than one processor.
                r.G(procs.Count > 1 ? "Processor #" + n : "Processor");
                string cpuName = Fmt.Clean(Wmi.S(p, "Name"));
                var nameRow = r.Add("Name", cpuName);
                // The PassMark link and the extra CPU Mark row are added only when the name row
                // was created and the cleaned name is not null.
                if (nameRow != null && cpuName != null)
                {
                    nameRow.Link = CpuBenchmarkUrl(cpuName);
                    nameRow.Tip = "The processor model as reported by Windows.\n\nClick to look it up on cpubenchmark.net (PassMark), which shows its CPU Mark speed score, single-thread rating, ranking against other processors, typical power use and release date.\n\nPassMark name: " + PassMarkName(cpuName);
                    var bench = r.AddLink("CPU Mark (PassMark)", "View this processor's score and ranking on cpubenchmark.net", Status.None, CpuBenchmarkUrl(cpuName));
                    if (bench != null) bench.Tip = "Opens cpubenchmark.net in your browser for " + PassMarkName(cpuName)
                        + ".\n\nPassMark's CPU Mark is a widely used score built from thousands of user benchmark results - a quick way to see how fast this processor is compared with others, and whether an upgrade would be worth it.\nMelriVan's own Benchmarks page measures this exact PC; PassMark shows the typical result for the model.";
                }
                r.Add("Manufacturer", Wmi.S(p, "Manufacturer"));
                r.Add("Family / Model / Stepping", FamilyModel(Wmi.S(p, "Description")));
                r.Add("Socket", Fmt.Clean(Wmi.S(p, "SocketDesignation")));
                r.Add("Cores", Wmi.L(p, "NumberOfCores"));
                r.Add("Threads (logical processors)", Wmi.L(p, "NumberOfLogicalProcessors"));
                // The hybrid line is added once, for the first processor, and only when more than
                // one efficiency class exists. The highest class is counted as performance cores
                // and all other cores as efficient: with 14 cores and 6 in the top class it reads
                // "6 Performance-cores + 8 Efficient-cores".
                if (n == 1 && topo.CoresByEfficiencyClass.Count > 1)
                {
                    int hi = topo.CoresByEfficiencyClass.Keys.Max();
                    int big = topo.CoresByEfficiencyClass[hi];
                    int small = topo.Cores - big;
                    r.Add("Hybrid design", big + " Performance-cores + " + small + " Efficient-cores");
                }
                r.Add("Base clock", Fmt.Mhz(Wmi.L(p, "MaxClockSpeed")));
                r.Add("Current clock", Fmt.Mhz(Wmi.L(p, "CurrentClockSpeed")));
                r.Add("Bus (reference) clock", Wmi.L(p, "ExtClock") > 0 ? Wmi.L(p, "ExtClock") + " MHz" : null);
                r.Add("Architecture", Arch(Wmi.L(p, "Architecture")) + (Wmi.L(p, "AddressWidth") > 0 ? " (" + Wmi.L(p, "AddressWidth") + "-bit OS)" : string.Empty));
                // LoadPercentage can be absent, so the row is left empty rather than showing "0 %"
                // when there is no value.
                r.Add("Current load", Wmi.Get(p, "LoadPercentage") != null ? Wmi.L(p, "LoadPercentage") + " %" : null);
                r.Add("Processor ID", Wmi.S(p, "ProcessorId"));
                // Any Status other than exactly "OK" is a warning.
                r.Add("Status", Wmi.S(p, "Status"), Wmi.S(p, "Status") == "OK" ? Status.Good : Status.Warn);
                r.Add("Microcode revision", Microcode());

                r.G("Virtualization");
                // HypervisorPresent is queried again for each processor, inside the loop.
                var cs = Wmi.First("SELECT HypervisorPresent FROM Win32_ComputerSystem");
                bool hv = Wmi.B(cs, "HypervisorPresent") == true;
                // With a hypervisor running, fixed "Yes" texts replace the processor's own
                // virtualization flags.
                if (hv)
                {
                    // The firmware flags read false because the hypervisor owns the hardware - not a real problem.
                    r.Add("Virtualization enabled in BIOS", "Yes (in use by the Windows hypervisor)", Status.Good);
                    r.Add("VM monitor extensions (VT-x / AMD-V)", "Yes (in use by the Windows hypervisor)");
                    r.Add("Second level address translation", "Yes (in use by the Windows hypervisor)");
                }
                else
                {
                    bool? fwv = Wmi.B(p, "VirtualizationFirmwareEnabled");
                    // The firmware flag is three-valued: true is Good, false is a warning, and
                    // unknown is neutral.
                    r.Add("Virtualization enabled in BIOS", Fmt.YesNo(fwv), fwv == true ? Status.Good : fwv == false ? Status.Warn : Status.None);
                    r.Add("VM monitor extensions (VT-x / AMD-V)", Fmt.YesNo(Wmi.B(p, "VMMonitorModeExtensions")));
                    r.Add("Second level address translation", Fmt.YesNo(Wmi.B(p, "SecondLevelAddressTranslationExtensions")));
                }
                r.Add("Hypervisor running (Hyper-V / VBS / WSL2)", hv ? "Yes" : "No");
            }
            if (topo.Caches.Count > 0)
            {
                r.G("Cache");
                foreach (var c in topo.Caches) { var parts = c.Split('|'); r.Add(parts[0], parts[1]); }
            }
            var feats = Native.CpuFeatures();
            if (feats.Count > 0)
            {
                r.G("Instruction sets / features");
                r.Add("Supported", string.Join(", ", feats.ToArray()));
                // 64-bit Windows 11 requires SSE4.2 + POPCNT on an x64 CPU.
                bool x64 = Environment.Is64BitOperatingSystem ? Wmi.L(procs.Count > 0 ? procs[0] : null, "Architecture") == 9
                                                              : Wmi.L(procs.Count > 0 ? procs[0] : null, "Architecture") == 0;
                // True when any of these five feature names appears in the list; the Windows 11
                // row says "Unknown" when none does, and otherwise its result rests on the SSE4.2
                // name alone.
                bool win11Instr = feats.Contains("SSSE3") || feats.Contains("SSE4.1") || feats.Contains("SSE4.2") || feats.Contains("AVX") || feats.Contains("AVX2");
                if (x64)
                {
                    if (!win11Instr)
                        r.Add("Windows 11 CPU instructions (SSE4.2 + POPCNT)", "Unknown (this Windows version doesn't report it)");
                    else
                        r.Add("Windows 11 CPU instructions (SSE4.2 + POPCNT)", feats.Contains("SSE4.2") ? "Present" : "Missing", feats.Contains("SSE4.2") ? Status.Good : Status.Bad);
                }
            }
            return r;
        }

        /// <summary>The name as PassMark files it - without the (R) / (TM) trademark marks
        /// and (with its quirks) the stepping and core-count suffixes.</summary>
        public static string PassMarkName(string raw)
        {
            // Null becomes an empty string, so the method always returns a string.
            string n = raw ?? string.Empty;
            // Removes trademark marks, so "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" becomes "Intel
            // Core i7-8700 CPU @ 3.20GHz".
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\((R|TM|tm|r)\)", string.Empty);
            // Drops a leading generation prefix such as "12th Gen " in any case.
            n = System.Text.RegularExpressions.Regex.Replace(n, @"^\d+(st|nd|rd|th) Gen ", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Removes " CPU" as a whole word, turning the example above into "Intel Core i7-8700 @
            // 3.20GHz"; the clock suffix is kept.
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\s+CPU\b", string.Empty);
            // Cuts a core-count suffix and everything after it, so "AMD Ryzen 7 5800X 8-Core
            // Processor" becomes "AMD Ryzen 7 5800X".
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\s+\d+-Core Processor\b.*$", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Removes a trailing "with Radeon ..." graphics suffix or a bare trailing "Processor".
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\s+(with Radeon.*|Processor)$", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Collapses the gaps the removals leave behind into single spaces and trims the ends.
            n = System.Text.RegularExpressions.Regex.Replace(n, @"\s+", " ").Trim();
            return n;
        }

        public static string CpuBenchmarkUrl(string raw)
        {
            // EscapeDataString turns spaces into %20, which are then replaced with '+', so "AMD
            // Ryzen 7 5800X" ends the URL as "AMD+Ryzen+7+5800X".
            return "https://www.cpubenchmark.net/cpu.php?cpu=" + Uri.EscapeDataString(PassMarkName(raw)).Replace("%20", "+");
        }

        static string Microcode()
        {
            // Reads the Update Revision bytes for processor 0 only; fewer than eight bytes gives
            // null.
            var v = Reg.Get(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision") as byte[];
            if (v == null || v.Length < 8) return null;
            // Bytes 4 to 7 are read first and bytes 0 to 3 only when those are zero; for example
            // bytes 00 00 00 00 F4 00 00 00 give "0xF4" on a little-endian machine.
            uint rev = BitConverter.ToUInt32(v, 4);
            if (rev == 0) rev = BitConverter.ToUInt32(v, 0);
            return rev == 0 ? null : "0x" + rev.ToString("X");
        }

        /// <summary>
        /// Reads the numbers after the "Family", "Model" and "Stepping" words. The example above
        /// the code becomes "Family 6 (0x6), Model 106 (0x6A), Stepping 4". Without a Family word,
        /// or when a number fails to parse, the description is returned unchanged; a missing Model
        /// or Stepping stays -1.
        /// </summary>
        static string FamilyModel(string desc)
        {
            if (string.IsNullOrEmpty(desc)) return null;
            // "Intel64 Family 6 Model 106 Stepping 4"
            try
            {
                string[] t = desc.Split(' ');
                int fam = -1, mod = -1, step = -1;
                // The loop stops one token early, since each test reads the token after the
                // keyword.
                for (int i = 0; i < t.Length - 1; i++)
                {
                    if (t[i] == "Family") fam = int.Parse(t[i + 1]);
                    if (t[i] == "Model") mod = int.Parse(t[i + 1]);
                    if (t[i] == "Stepping") step = int.Parse(t[i + 1]);
                }
                if (fam >= 0) return string.Format("Family {0} (0x{0:X}), Model {1} (0x{1:X}), Stepping {2}", fam, mod, step);
            }
            catch { }
            return desc;
        }

        /// <summary>
        /// Maps the Win32_Processor Architecture codes this file uses; any other code is "Unknown".
        /// </summary>
        static string Arch(long a)
        {
            switch (a)
            {
                case 0: return "x86";
                case 5: return "ARM"; case 6: return "Itanium"; case 9: return "x64"; case 12: return "ARM64"; default: return "Unknown";
            }
        }

        /// <summary>
        /// Builds the memory page from GlobalMemoryStatusEx-style figures, page files, the memory
        /// array and each module.
        /// </summary>
        public static RowList Memory()
        {
            var r = new RowList();
            var ms = Native.Memory();
            ulong installedKb = Native.InstalledMemoryKb();

            r.G("Memory usage");
            // Installed memory is shown only when the native call reports it; the usable figure on
            // the next row is always shown.
            if (installedKb > 0) r.Add("Installed", Fmt.Bytes(installedKb * 1024d));
            r.Add("Usable by Windows", Fmt.Bytes(ms.ullTotalPhys), tip: "Slightly less than installed because some memory is reserved for hardware (built-in graphics, firmware).");
            // Memory load of 90 % or more is Bad and 80 % or more a warning.
            r.Add("In use", Fmt.Bytes(ms.ullTotalPhys - ms.ullAvailPhys) + "  (" + ms.dwMemoryLoad + " %)", ms.dwMemoryLoad >= 90 ? Status.Bad : ms.dwMemoryLoad >= 80 ? Status.Warn : Status.None);
            r.Add("Available", Fmt.Bytes(ms.ullAvailPhys));
            // The page-file fields of the status structure hold the commit limit and the free
            // commit, so the next row subtracts one from the other.
            r.Add("Commit (RAM + page file) limit", Fmt.Bytes(ms.ullTotalPageFile));
            r.Add("Commit in use", Fmt.Bytes(ms.ullTotalPageFile - ms.ullAvailPageFile));
            var pfs = Wmi.Query("SELECT * FROM Win32_PageFileUsage");
            foreach (var pf in pfs)
                r.Add("Page file " + Wmi.S(pf, "Name"), Wmi.L(pf, "AllocatedBaseSize") + " MB allocated, " + Wmi.L(pf, "CurrentUsage") + " MB used (peak " + Wmi.L(pf, "PeakUsage") + " MB)");

            // Unlike Motherboard, this has no fallback when no array has Use 3, so the slot and
            // maximum rows are left out when it matches nothing.
            var arr = Wmi.First("SELECT * FROM Win32_PhysicalMemoryArray WHERE Use=3");
            var sticks = Wmi.Query("SELECT * FROM Win32_PhysicalMemory");
            r.G("Configuration");
            long slots = Wmi.L(arr, "MemoryDevices");
            // "Slots used" compares the number of modules WMI lists with the MemoryDevices count
            // of the array.
            if (slots > 0) r.Add("Slots used", sticks.Count + " of " + slots);
            long maxKb = Wmi.L(arr, "MaxCapacityEx");
            if (maxKb == 0) maxKb = Wmi.L(arr, "MaxCapacity");
            if (maxKb > 0) r.Add("Maximum supported", Fmt.Bytes(maxKb * 1024d));
            if (sticks.Count > 0)
            {
                // Type, speed, channel guess and ECC all come from the first module only.
                var st = sticks[0];
                r.Add("Type", MemType(Wmi.L(st, "SMBIOSMemoryType"), Wmi.L(st, "MemoryType")));
                // The configured speed wins; the rated Speed is used only when the configured
                // value is 0.
                long speed = Wmi.L(st, "ConfiguredClockSpeed");
                if (speed == 0) speed = Wmi.L(st, "Speed");
                long rated = Wmi.L(st, "Speed");
                // A warning is raised when the rated speed is higher than the running one: modules
                // rated 3200 MT/s running at 2133 MT/s show the XMP/EXPO hint.
                if (speed > 0) r.Add("Running speed", speed + " MT/s" + (rated > speed ? "  (modules rated for " + rated + " MT/s - check XMP/EXPO in BIOS)" : string.Empty), rated > speed ? Status.Warn : Status.None);
                r.Add("Channel layout (estimate)", ChannelGuess(sticks));
                // ECC unbuffered vs non-ECC: datawidth < totalwidth means ECC
                bool ecc = Wmi.L(st, "TotalWidth") > Wmi.L(st, "DataWidth") && Wmi.L(st, "DataWidth") > 0;
                r.Add("ECC (error correcting)", ecc ? "Yes" : "No");
            }
            int m = 0;
            foreach (var st in sticks)
            {
                m++;
                // Without a DeviceLocator the module is named by its position, "Module 1", "Module
                // 2" and so on.
                string loc = Fmt.Clean(Wmi.S(st, "DeviceLocator")) ?? "Module " + m;
                string bank = Fmt.Clean(Wmi.S(st, "BankLabel"));
                // The bank label is appended only when it exists and differs from the locator.
                r.G("Module: " + loc + (bank != null && bank != loc ? " / " + bank : string.Empty));
                r.Add("Size", Fmt.Bytes(Wmi.L(st, "Capacity")));
                r.Add("Type", MemType(Wmi.L(st, "SMBIOSMemoryType"), Wmi.L(st, "MemoryType")) + " " + FormFactor(Wmi.L(st, "FormFactor")));
                r.Add("Manufacturer", MemMaker(Wmi.S(st, "Manufacturer")));
                r.Add("Part number", Fmt.Clean(Wmi.S(st, "PartNumber")));
                r.Add("Serial number", Settings.Serial(Fmt.Clean(Wmi.S(st, "SerialNumber"))));
                r.Add("Rated speed", Wmi.L(st, "Speed") > 0 ? Wmi.L(st, "Speed") + " MT/s" : null);
                r.Add("Configured speed", Wmi.L(st, "ConfiguredClockSpeed") > 0 ? Wmi.L(st, "ConfiguredClockSpeed") + " MT/s" : null);
                long volts = Wmi.L(st, "ConfiguredVoltage");
                // ConfiguredVoltage is in millivolts, so 1200 is shown as "1.20 V".
                r.Add("Voltage", volts > 0 ? (volts / 1000.0).ToString("0.00") + " V" : null);
                r.Add("Data width", Wmi.L(st, "DataWidth") > 0 ? Wmi.L(st, "DataWidth") + " bits" : null);
            }
            if (sticks.Count == 0)
            {
                r.G("Modules");
                r.Add("Modules", "The firmware did not report individual memory modules (common on virtual machines).");
            }
            return r;
        }

        // Exposed to the rest of the program.
        internal static string MemTypeName(long smbios, long legacy) { return MemType(smbios, legacy); }
        /// <summary>
        /// These wrappers expose private helpers to the rest of the program under separate names.
        /// </summary>
        internal static string FormFactorName(long f) { return FormFactor(f); }
        internal static string MemMakerName(string m) { return MemMaker(m); }
        internal static string ChannelGuessText(List<ManagementBaseObject> sticks) { return ChannelGuess(sticks); }
        internal static Dictionary<string, long> VramByName() { return VramFromRegistry(); }

        /// <summary>
        /// Guesses the channel layout from module count and sizes only. One module gives single
        /// channel; an even count of equal sizes gives "dual channel likely"; any mix of sizes
        /// gives the Flex text; three equal modules give "3 modules". An empty list would give "0
        /// modules", but the callers here only pass at least one module.
        /// </summary>
        static string ChannelGuess(List<ManagementBaseObject> sticks)
        {
            if (sticks.Count == 1) return "Single channel (one module) - adding a matching second module usually doubles memory bandwidth";
            var sizes = sticks.Select(s => Wmi.L(s, "Capacity")).Distinct().Count();
            if (sticks.Count % 2 == 0 && sizes == 1) return "Dual channel likely (" + sticks.Count + " matching modules)";
            if (sizes > 1) return "Mixed module sizes - may run in Flex/partial dual channel";
            return sticks.Count + " modules";
        }

        /// <summary>
        /// The SMBIOS memory type is tried first; 0 or an unlisted code falls through to the legacy
        /// MemoryType, so SMBIOS 0 with legacy 24 still gives "DDR3".
        /// </summary>
        static string MemType(long smbios, long legacy)
        {
            switch (smbios)
            {
                case 18: return "DDR"; case 19: return "DDR2"; case 20: return "DDR2 FB-DIMM"; case 24: return "DDR3";
                case 26: return "DDR4"; case 27: return "LPDDR"; case 28: return "LPDDR2"; case 29: return "LPDDR3";
                case 30: return "LPDDR4"; case 34: return "DDR5"; case 35: return "LPDDR5"; default: break;
            }
            switch (legacy)
            {
                case 20: return "DDR"; case 21: return "DDR2"; case 24: return "DDR3"; case 26: return "DDR4"; case 34: return "DDR5";
                default: return "Unknown type";
            }
        }

        /// <summary>
        /// Only the four listed form factors get a name; every other code, including 0 and 2, gives
        /// an empty string, which leaves a trailing space after the type in the module rows.
        /// </summary>
        static string FormFactor(long f)
        {
            switch (f)
            {
                case 0: case 2: return string.Empty; case 8: return "DIMM"; case 12: return "SO-DIMM"; case 13: return "SRIMM"; case 11: return "RIMM";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Removes every "0x" and looks up the first four characters, so "80CE000080CE" gives
        /// "Samsung  (code 80CE000080CE)". A plain name such as "Kingston" has the four letters
        /// "King", which are not a key, so the cleaned text comes back unchanged.
        /// </summary>
        static string MemMaker(string m)
        {
            m = Fmt.Clean(m);
            if (m == null) return null;
            string code = m.Replace("0x", string.Empty);
            if (code.Length >= 4)
            {
                string id = code.Substring(0, 4);
                string vendor;
                if (JedecMakers.TryGetValue(id, out vendor)) return vendor + "  (code " + m + ")";
            }
            return m;
        }

        /// <summary>
        /// Keys are four-character codes compared case-insensitively; several makers appear under
        /// more than one form, such as "00CE", "80CE" and "CE00" for Samsung, so differently
        /// written firmware codes still match.
        /// </summary>
        static readonly Dictionary<string, string> JedecMakers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"00CE","Samsung"},{"80CE","Samsung"},{"CE00","Samsung"},{"002C","Micron"},{"802C","Micron"},{"2C00","Micron"},
            {"00AD","SK hynix"},{"80AD","SK hynix"},{"AD00","SK hynix"},{"0198","Kingston"},{"9801","Kingston"},
            {"859B","Crucial"},{"9B85","Crucial"},{"04CD","G.Skill"},{"CD04","G.Skill"},{"029E","Corsair"},{"9E02","Corsair"},
            {"04CB","ADATA"},{"CB04","ADATA"},{"0443","Ramaxel"},{"4304","Ramaxel"},{"0215","Hewlett-Packard"},
            {"8551","Qimonda"},{"80B3","Elpida"},{"02FE","Elpida"},{"0B03","Nanya"},{"830B","Nanya"},{"0A9B","Patriot"},
            {"8A76","Lexar"},{"0897","Team Group"},{"04EF","Team Group"},{"8F14","Transcend"},{"014F","Transcend"},
            {"051A","CXMT"},{"8A45","Smart Modular"},{"0194","Smart Modular"}
        };

        /// <summary>
        /// Builds one block per video controller, one per monitor reported by root\wmi, then the
        /// desktop screen layout from Windows Forms.
        /// </summary>
        public static RowList Graphics()
        {
            var r = new RowList();
            // Win32_VideoController.AdapterRAM is a 32-bit field (max 4 GB). Real value is in the registry.
            var reg = VramFromRegistry();
            int g = 0;
            foreach (var v in Wmi.Query("SELECT * FROM Win32_VideoController"))
            {
                g++;
                string name = Wmi.S(v, "Name");
                r.G("Graphics adapter" + (g > 1 ? " #" + g : string.Empty) + ": " + name);
                r.Add("Name", name);
                r.Add("Vendor", Wmi.S(v, "AdapterCompatibility"));
                r.Add("Chip", Wmi.S(v, "VideoProcessor"));
                long vram;
                // The registry size is matched by adapter name against DriverDesc, ignoring case;
                // the 32-bit AdapterRAM is used only when no registry size above zero was found.
                if (name != null && reg.TryGetValue(name, out vram) && vram > 0)
                    r.Add("Dedicated video memory", Fmt.Bytes(vram));
                else if (Wmi.L(v, "AdapterRAM") > 0)
                    r.Add("Video memory (reported, max 4 GB)", Fmt.Bytes(Wmi.L(v, "AdapterRAM")));
                long cw = Wmi.L(v, "CurrentHorizontalResolution");
                // The mode row needs a horizontal resolution above zero, so adapters without an
                // active mode skip it.
                if (cw > 0)
                    r.Add("Current mode", cw + " x " + Wmi.L(v, "CurrentVerticalResolution") + " @ " + Wmi.L(v, "CurrentRefreshRate") + " Hz, " + Wmi.L(v, "CurrentBitsPerPixel") + "-bit color");
                r.Add("Driver version", Wmi.S(v, "DriverVersion"));
                r.Add("Driver date", Fmt.DateOnly(Wmi.Date(v, "DriverDate")));
                DateTime? dd = Wmi.Date(v, "DriverDate");
                // Drivers older than 730 days get an age row in whole years: 1000 days gives "2
                // years old".
                if (dd.HasValue && (DateTime.Now - dd.Value).TotalDays > 730)
                    r.Add("Driver age", (int)((DateTime.Now - dd.Value).TotalDays / 365) + " years old - consider updating", Status.Warn);
                r.Add("Device ID", Wmi.S(v, "PNPDeviceID"));
                string st = Wmi.S(v, "Status");
                r.Add("Status", st, st == "OK" ? Status.Good : Status.Warn);
            }

            // Monitors
            var monitors = Wmi.Query("root\\wmi", "SELECT * FROM WmiMonitorID");
            var basic = Wmi.Query("root\\wmi", "SELECT * FROM WmiMonitorBasicDisplayParams");
            var conn = Wmi.Query("root\\wmi", "SELECT * FROM WmiMonitorConnectionParams");
            int mi = 0;
            foreach (var m in monitors)
            {
                mi++;
                string inst = Wmi.S(m, "InstanceName");
                string maker = Wmi.U16Str(m, "ManufacturerName");
                string model = Wmi.U16Str(m, "UserFriendlyName");
                r.G("Monitor " + mi + ": " + (model ?? "Display"));
                r.Add("Manufacturer", PnpVendor(maker));
                r.Add("Model", model);
                r.Add("Product code", Wmi.U16Str(m, "ProductCodeID"));
                r.Add("Serial number", Settings.Serial(Fmt.Clean(Wmi.U16Str(m, "SerialNumberID"))));
                long yr = Wmi.L(m, "YearOfManufacture"), wk = Wmi.L(m, "WeekOfManufacture");
                // The year must be after 1990, and the week is included only when it is between 1
                // and 53.
                if (yr > 1990) r.Add("Manufactured", (wk > 0 && wk <= 53 ? "Week " + wk + ", " : string.Empty) + yr);

                var bp = basic.FirstOrDefault(x => Wmi.S(x, "InstanceName") == inst);
                if (bp != null)
                {
                    double hcm = Wmi.L(bp, "MaxHorizontalImageSize"), vcm = Wmi.L(bp, "MaxVerticalImageSize");
                    if (hcm > 0 && vcm > 0)
                    {
                        // The diagonal is worked out from the width and height in centimetres: 53
                        // by 30 cm gives the square root of 3709, about 60.9, shown as "61 cm" or,
                        // divided by 2.54, as "24.0\"".
                        double diag = Math.Sqrt(hcm * hcm + vcm * vcm);
                        r.Add("Screen size", (Settings.Current.Metric ? diag.ToString("0") + " cm" : (diag / 2.54).ToString("0.0") + "\"") + " diagonal  (" + (Settings.Current.Metric ? hcm + " x " + Fmt.Length(vcm, "0") : (hcm / 2.54).ToString("0.0") + " x " + Fmt.Length(vcm, "0.0")) + ")");
                    }
                }
                var cp = conn.FirstOrDefault(x => Wmi.S(x, "InstanceName") == inst);
                // The connection row appears only when a connection-parameters instance has the
                // same InstanceName.
                if (cp != null) r.Add("Connection", VideoOutput(Wmi.L(cp, "VideoOutputTechnology")));
                r.Add("Instance", inst);
            }
            // Screen enumeration uses Windows Forms; any failure just leaves this group without
            // rows.
            try
            {
                r.G("Desktop screens");
                int si = 0;
                foreach (var s in System.Windows.Forms.Screen.AllScreens)
                {
                    si++;
                    r.Add("Screen " + si + (s.Primary ? " (primary)" : string.Empty), s.Bounds.Width + " x " + s.Bounds.Height + " at position " + s.Bounds.X + "," + s.Bounds.Y);
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Walks the display-adapter device class key and records each adapter's memory size under
        /// its DriverDesc name, ignoring case.
        /// </summary>
        static Dictionary<string, long> VramFromRegistry()
        {
            var d = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string baseKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
                using (var cls = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    // A missing class key gives an empty dictionary, so the lookup in Graphics
                    // simply finds nothing.
                    if (cls == null) return d;
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        try
                        {
                            using (var k = cls.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = k.GetValue("DriverDesc") as string;
                                object qw = k.GetValue("HardwareInformation.qwMemorySize");
                                object dw = k.GetValue("HardwareInformation.MemorySize");
                                long bytes = 0;
                                // The 64-bit qwMemorySize is preferred, read either as a QWORD or
                                // from at least eight raw bytes.
                                if (qw is long) bytes = (long)qw;
                                else if (qw is byte[] && ((byte[])qw).Length >= 8) bytes = BitConverter.ToInt64((byte[])qw, 0);
                                else if (dw is int) bytes = (uint)(int)dw;
                                else if (dw is byte[] && ((byte[])dw).Length >= 4) bytes = BitConverter.ToUInt32((byte[])dw, 0);
                                // The first subkey that reports a size for a given description
                                // wins; later adapters with the same name are ignored.
                                if (desc != null && bytes > 0 && !d.ContainsKey(desc)) d[desc] = bytes;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Maps the VideoOutputTechnology value to a connector name; the internal-panel value is
        /// listed both as 2147483648 and as -2147483648, so it matches however the number arrives,
        /// and 4294967295 is reported as "Other".
        /// </summary>
        static string VideoOutput(long t)
        {
            switch (t)
            {
                case 0: return "VGA (analog)"; case 1: return "S-Video"; case 2: return "Composite"; case 3: return "Component";
                case 4: return "DVI"; case 5: return "HDMI"; case 6: return "LVDS (built-in)"; case 8: return "D-Jpn";
                case 9: return "SDI"; case 10: return "DisplayPort"; case 11: return "Embedded DisplayPort (built-in)";
                case 12: return "UDI"; case 13: return "Embedded UDI"; case 14: return "SDTV dongle"; case 15: return "Miracast (wireless)";
                case 16: return "Indirect wired (USB / dock)"; case 17: return "Indirect virtual"; case 18: return "DisplayPort over USB-C";
                case unchecked((long)0x80000000): return "Internal (built-in panel)"; case -2147483648: return "Internal (built-in panel)";
                case unchecked((long)0xFFFFFFFF): return "Other"; default: return "Other (" + t + ")";
            }
        }

        // Three-letter PNP vendor codes, so monitor codes show readable names.
        static readonly Dictionary<string, string> PnpVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"DEL","Dell"},{"DELL","Dell"},{"SAM","Samsung"},{"SEC","Samsung"},{"LEN","Lenovo"},
            {"HWP","HP"},{"HPN","HP"},{"ACR","Acer"},{"AUS","ASUS"},{"GSM","LG"},{"LGD","LG Display"},
            {"BNQ","BenQ"},{"VSC","ViewSonic"},{"AOC","AOC"},{"PHL","Philips"},{"SNY","Sony"},{"APP","Apple"},
            {"MSI","MSI"},{"BOE","BOE"},{"AUO","AU Optronics"},{"CMN","Chimei Innolux"},{"SHP","Sharp"},
            {"IVM","Iiyama"},{"NEC","NEC"},{"HKC","HKC"},{"GBT","Gigabyte"},{"VIZ","Vizio"},{"TCL","TCL"},
            {"HSD","HannStar"},{"MEI","Panasonic"},{"FUS","Fujitsu"},{"EIZ","EIZO"},{"ENC","EIZO"},
            {"SPT","Sceptre"},{"WAC","Wacom"},{"MS_","Microsoft"},{"MSF","Microsoft"},{"INL","Innolux"},
            {"SDC","Samsung Display"},{"CSO","CSOT"}
        };

        /// <summary>
        /// Known codes come back as "Name (code)", unknown codes as the bare code, and an empty
        /// code as null.
        /// </summary>
        static string PnpVendor(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string v; return PnpVendors.TryGetValue(code, out v) ? v + " (" + code + ")" : code;
        }

        /// <summary>
        /// Builds one block per physical disk, joining Win32_DiskDrive with MSFT_PhysicalDisk for
        /// type, bus, health and reliability counters, then the logical volumes with their
        /// BitLocker state and the optical drives.
        /// </summary>
        public static RowList Storage()
        {
            var r = new RowList();
            var pd = Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk");
            var disks = Wmi.Query("SELECT * FROM Win32_DiskDrive");
            foreach (var d in disks)
            {
                long index = Wmi.L(d, "Index");
                string model = Fmt.Clean(Wmi.S(d, "Model")) ?? "Disk";
                r.G("Disk " + index + ": " + model);
                r.Add("Model", model);
                // The two classes are joined by comparing the storage class's DeviceId string with
                // the disk Index written as text.
                var m = pd.FirstOrDefault(x => Wmi.S(x, "DeviceId") == index.ToString());
                // When no MSFT_PhysicalDisk matches, the type and bus fall back to the plain
                // Win32_DiskDrive fields.
                r.Add("Type", m != null ? MediaType(Wmi.L(m, "MediaType"), Wmi.L(m, "SpindleSpeed")) : Wmi.S(d, "MediaType"));
                r.Add("Bus / interface", m != null ? BusType(Wmi.L(m, "BusType")) : Wmi.S(d, "InterfaceType"));
                r.Add("Capacity", Fmt.DiskSize(Wmi.L(d, "Size")));
                r.Add("Serial number", Settings.Serial(Fmt.Clean(Wmi.S(d, "SerialNumber"))));
                r.Add("Firmware", Fmt.Clean(Wmi.S(d, "FirmwareRevision")));
                r.Add("Partitions", Wmi.L(d, "Partitions"));
                if (m != null)
                {
                    long h = Wmi.L(m, "HealthStatus");
                    // HealthStatus 0, 1 and 2 map to Healthy, Warning and Unhealthy; any other
                    // value is Unknown and neutral.
                    r.Add("Health (Windows)", h == 0 ? "Healthy" : h == 1 ? "Warning" : h == 2 ? "Unhealthy" : "Unknown",
                        h == 0 ? Status.Good : h == 1 ? Status.Warn : h == 2 ? Status.Bad : Status.None);
                    var mo = m as ManagementObject;
                    if (mo != null)
                    {
                        try
                        {
                            // Only the first related reliability counter is read; the break at the
                            // end of the loop body stops after it.
                            foreach (ManagementObject rc in mo.GetRelated("MSFT_StorageReliabilityCounter"))
                            {
                                long t = Wmi.L(rc, "Temperature");
                                // Temperatures from 1 to 149 are accepted; 60 or more is Bad and
                                // 50 or more a warning.
                                if (t > 0 && t < 150) r.Add("Temperature", Fmt.Temp(t), t >= 60 ? Status.Bad : t >= 50 ? Status.Warn : Status.Good);
                                long tMax = Wmi.L(rc, "TemperatureMax");
                                if (tMax > 0 && tMax < 150) r.Add("Temperature limit", Fmt.Temp(tMax));
                                if (Wmi.Get(rc, "Wear") != null)
                                {
                                    long wear = Wmi.L(rc, "Wear");
                                    // Wear is the share of life used: 75 gives "25 % life
                                    // remaining" and a warning, 90 or more is Bad.
                                    r.Add("Wear (life used)", wear + " %  (" + (100 - wear) + " % life remaining)", wear >= 90 ? Status.Bad : wear >= 70 ? Status.Warn : Status.Good);
                                }
                                long hrs = Wmi.L(rc, "PowerOnHours");
                                // Hours are also shown in years using 365-day years: 8760 hours
                                // reads "(1.0 years)".
                                if (hrs > 0) r.Add("Power-on hours", hrs.ToString("N0") + " hours  (" + (hrs / 24.0 / 365.0).ToString("0.0") + " years)");
                                long cyc = Wmi.L(rc, "StartStopCycleCount");
                                if (cyc > 0) r.Add("Power cycles", cyc.ToString("N0"));
                                long readErr = Wmi.L(rc, "ReadErrorsUncorrected"), writeErr = Wmi.L(rc, "WriteErrorsUncorrected");
                                // The error rows appear only when the property exists, so a count
                                // of zero is shown as Good and a missing counter shows nothing.
                                if (Wmi.Get(rc, "ReadErrorsUncorrected") != null) r.Add("Uncorrected read errors", readErr.ToString("N0"), readErr > 0 ? Status.Bad : Status.Good);
                                if (Wmi.Get(rc, "WriteErrorsUncorrected") != null) r.Add("Uncorrected write errors", writeErr.ToString("N0"), writeErr > 0 ? Status.Bad : Status.Good);
                                break;
                            }
                        }
                        catch { }
                    }
                }
                string stat = Wmi.S(d, "Status");
                r.Add("Status", stat, stat == "OK" ? Status.Good : Status.Bad);
                r.Add("Device ID", Wmi.S(d, "PNPDeviceID"));
            }
            // The admin note is added whenever the process is not elevated, whether or not any
            // counters were read.
            if (!Native.IsAdmin)
            {
                r.G("Note");
                r.Add("Drive temperature / wear", "Run MelriVan as Administrator to read drive temperature, wear and power-on hours.", Status.Warn);
            }
            // Fetched once before the volume loop; the keys are drive letters such as "C:", which
            // match the DeviceID of Win32_LogicalDisk.
            var bl = BitLockerStates();
            r.G("Volumes");
            foreach (var v in Wmi.Query("SELECT * FROM Win32_LogicalDisk"))
            {
                string letter = Wmi.S(v, "DeviceID");
                long size = Wmi.L(v, "Size"), free = Wmi.L(v, "FreeSpace");
                long dt = Wmi.L(v, "DriveType");
                // Maps DriveType 2 to 6; the network type also shows the provider path.
                string typ = dt == 2 ? "Removable" : dt == 3 ? "Local disk" : dt == 4 ? "Network (" + Wmi.S(v, "ProviderName") + ")" : dt == 5 ? "CD/DVD" : dt == 6 ? "RAM disk" : "Other";
                string label = Wmi.S(v, "VolumeName");
                string line = typ + ", " + (Wmi.S(v, "FileSystem") ?? "") + " - " + Fmt.Bytes(free) + " free of " + Fmt.Bytes(size);
                int st = Status.None;
                // Free space under 5 % is Bad and under 15 % a warning: 20 GB free of 500 GB is 4
                // % and Bad. A size of 0 is treated as an empty drive and replaces the whole line
                // with "no media".
                if (size > 0) { double pct = 100.0 * free / size; line += " (" + pct.ToString("0") + " % free)"; st = pct < 5 ? Status.Bad : pct < 15 ? Status.Warn : Status.None; }
                else line = typ + " - no media";
                string b;
                if (bl.TryGetValue(letter, out b)) line += ", BitLocker: " + b;
                r.Add(letter + (string.IsNullOrEmpty(label) ? string.Empty : " " + label), line, st, "Drive letter, type, file system and free space. Windows slows down and updates can fail when the system drive drops below about 10-15 % free.");
            }
            var cd = Wmi.Query("SELECT * FROM Win32_CDROMDrive");
            if (cd.Count > 0)
            {
                r.G("Optical drives");
                foreach (var o in cd) r.Add(Wmi.S(o, "Drive") ?? "Drive", Wmi.S(o, "Name"));
            }
            return r;
        }

        /// <summary>
        /// Holds one volume's BitLocker state; -1 in a number field means the value was not read,
        /// and HasRecoveryPassword stays null when the protector check did not complete.
        /// </summary>
        public class BitLockerVolume
        {
            public string Letter;
            public long Protection = -1, Conversion = -1, Percent = -1;
            public bool? HasRecoveryPassword;
            public bool Locked;

            /// <summary>
            /// States are tested in priority order: locked, then any conversion in progress or
            /// paused, then protection on, then the suspended case where a fully encrypted volume
            /// has protection off. Conversion 1 with Protection 0 reads as SUSPENDED; Protection 1
            /// reads as On before the suspended test is reached.
            /// </summary>
            public string Text
            {
                get
                {
                    if (Locked) return "Locked (drive is encrypted and not unlocked)";
                    // Math.Max keeps a percentage that was never read (-1) from printing as a
                    // negative number.
                    if (Conversion == 2) return "Encrypting - " + Math.Max(0, Percent) + " % done";
                    if (Conversion == 3) return "Decrypting (turning off) - " + Math.Max(0, Percent) + " % still encrypted";
                    if (Conversion == 4) return "Encryption paused at " + Math.Max(0, Percent) + " %";
                    if (Conversion == 5) return "Decryption paused";
                    if (Protection == 1) return "On (encrypted and protected)";
                    if (Conversion == 1 && Protection == 0) return "SUSPENDED - encrypted, but protection is turned off";
                    if (Protection == 0 || Conversion == 0) return "Off (not encrypted)";
                    return "Unknown";
                }
            }

            /// <summary>
            /// Inside this class the bare name Status means this property, which is why the
            /// constants are written as MelriVan.Status.
            /// </summary>
            public int Status
            {
                get
                {
                    // Good only for a protected volume that is fully encrypted or whose conversion
                    // state was not read; encrypting is neutral and every other state, including
                    // Off, is a warning.
                    if (Protection == 1 && (Conversion == 1 || Conversion == -1)) return MelriVan.Status.Good;
                    if (Conversion == 2) return MelriVan.Status.None;
                    return MelriVan.Status.Warn;
                }
            }
        }

        /// <summary>Per-volume BitLocker state ("manage-bde -status" via WMI).</summary>
        public static List<BitLockerVolume> BitLockerVolumes()
        {
            // Goes through Memo.Get under the key "bitlocker"; all the WMI work happens inside the
            // delegate.
            return Memo.Get("bitlocker", 30, delegate
            {
                var vols = new List<BitLockerVolume>();
                foreach (var v in Wmi.Query(@"root\cimv2\Security\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume"))
                {
                    string letter = Wmi.S(v, "DriveLetter");
                    // Volumes without a drive letter are skipped, so every entry can be keyed by
                    // letter.
                    if (string.IsNullOrEmpty(letter)) continue;
                    var bv = new BitLockerVolume { Letter = letter, Protection = Wmi.L(v, "ProtectionStatus") };
                    var mo = v as ManagementObject;
                    if (mo != null)
                    {
                        try
                        {
                            // Each WMI method call has its own try, so a failing conversion, lock
                            // or protector query leaves the other fields filled.
                            var o = mo.InvokeMethod("GetConversionStatus", null, null);
                            if (o != null) { bv.Conversion = Convert.ToInt64(o["ConversionStatus"]); bv.Percent = Convert.ToInt64(o["EncryptionPercentage"]); }
                        }
                        catch { }
                        try
                        {
                            var o = mo.InvokeMethod("GetLockStatus", null, null);
                            if (o != null) bv.Locked = Convert.ToInt64(o["LockStatus"]) == 1;
                        }
                        catch { }
                        try
                        {
                            var p = mo.GetMethodParameters("GetKeyProtectors");
                            // Asks only for recovery-password protectors; any returned protector
                            // id means one exists.
                            p["KeyProtectorType"] = 3u; // RecoveryPassword
                            var o = mo.InvokeMethod("GetKeyProtectors", p, null);
                            var ids = o == null ? null : o["VolumeKeyProtectorID"] as string[];
                            // Set only when the call returned an object; otherwise the field stays
                            // null, meaning unknown.
                            if (o != null) bv.HasRecoveryPassword = ids != null && ids.Length > 0;
                        }
                        catch { }
                    }
                    vols.Add(bv);
                }
                // Sorted by letter so every page that shows this list sees the volumes in the same
                // order.
                return vols.OrderBy(v => v.Letter).ToList();
            });
        }

        /// <summary>
        /// Turns the volume list into letter-to-text lookups for the Volumes group; the comparer
        /// ignores case, so "c:" finds "C:".
        /// </summary>
        public static Dictionary<string, string> BitLockerStates()
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in BitLockerVolumes()) dict[v.Letter] = v.Text;
            return dict;
        }

        /// <summary>
        /// Maps MSFT_PhysicalDisk MediaType 3 to 5; the spindle speed is added to HDDs only when it
        /// is between 1 and 99999 RPM.
        /// </summary>
        public static string MediaType(long m, long spindle)
        {
            switch (m)
            {
                case 3: return "Hard disk (HDD)" + (spindle > 0 && spindle < 100000 ? ", " + spindle + " RPM" : string.Empty);
                case 4: return "Solid state (SSD)";
                case 5: return "Storage class memory";
                default: return "Unspecified";
            }
        }

        /// <summary>
        /// Maps the MSFT_PhysicalDisk BusType codes 1 to 19; anything else, including 0, is
        /// "Unknown".
        /// </summary>
        public static string BusType(long b)
        {
            switch (b)
            {
                case 1: return "SCSI"; case 2: return "ATAPI"; case 3: return "ATA"; case 4: return "FireWire"; case 5: return "SSA"; case 6: return "Fibre Channel";
                case 7: return "USB"; case 8: return "RAID"; case 9: return "iSCSI"; case 10: return "SAS"; case 11: return "SATA"; case 12: return "SD card";
                case 13: return "MMC"; case 14: return "Virtual"; case 15: return "File-backed virtual"; case 16: return "Storage Spaces"; case 17: return "NVMe"; case 18: return "SCM"; case 19: return "UFS";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Builds one block per physical network adapter, pairing it with its IP configuration by
        /// Index and with netsh Wi-Fi details by name, then a host block.
        /// </summary>
        public static RowList Network()
        {
            var r = new RowList();
            var cfgs = Wmi.Query("SELECT * FROM Win32_NetworkAdapterConfiguration");
            // netsh is run once here, before the loop, and its parsed list is reused for every
            // adapter.
            var wifi = WifiInfo();
            foreach (var a in Wmi.Query("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True"))
            {
                string name = Wmi.S(a, "Name");
                string conn = Wmi.S(a, "NetConnectionID");
                long status = Wmi.L(a, "NetConnectionStatus");
                r.G((conn ?? "Adapter") + ": " + name);
                r.Add("Adapter", name);
                r.Add("Manufacturer", Wmi.S(a, "Manufacturer"));
                // Connected (2) is Good, cable unplugged (7) neutral, and every other state a
                // warning.
                r.Add("Connection status", NetStatus(status), status == 2 ? Status.Good : status == 7 ? Status.None : Status.Warn);
                r.Add("MAC address", Wmi.S(a, "MACAddress"));
                long speed = Wmi.L(a, "Speed");
                // Link speed is shown only for a connected adapter with a speed above 0 and below
                // 4611686018427387903.
                if (status == 2 && speed > 0 && speed < 4611686018427387903L) r.Add("Link speed", Fmt.Bits(speed));
                long idx = Wmi.L(a, "Index");
                // Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration share the Index
                // value, which is how an adapter finds its configuration.
                var c = cfgs.FirstOrDefault(x => Wmi.L(x, "Index") == idx);
                if (c != null && Wmi.B(c, "IPEnabled") == true)
                {
                    var ips = Wmi.Get(c, "IPAddress") as string[];
                    var subs = Wmi.Get(c, "IPSubnet") as string[];
                    // IPAddress and IPSubnet are parallel arrays, so subnet i belongs to address
                    // i; IPv6 addresses, recognised by a colon, are shown without it.
                    if (ips != null) for (int i = 0; i < ips.Length; i++)
                        r.Add(ips[i].Contains(":") ? "IPv6 address" : "IPv4 address", ips[i] + (subs != null && i < subs.Length && !ips[i].Contains(":") ? "  /  " + subs[i] : string.Empty));
                    r.Add("Default gateway", Wmi.S(c, "DefaultIPGateway"));
                    r.Add("DNS servers", Wmi.S(c, "DNSServerSearchOrder"));
                    r.Add("DNS suffix", Wmi.S(c, "DNSDomain"));
                    bool? dhcp = Wmi.B(c, "DHCPEnabled");
                    // A DHCPEnabled value that is not true, including unknown, is shown as a
                    // static address.
                    r.Add("DHCP", dhcp == true ? "Yes (address assigned automatically)" : "No (static address)");
                    if (dhcp == true)
                    {
                        r.Add("DHCP server", Wmi.S(c, "DHCPServer"));
                        r.Add("Lease obtained", Fmt.Date(Wmi.Date(c, "DHCPLeaseObtained")));
                        r.Add("Lease expires", Fmt.Date(Wmi.Date(c, "DHCPLeaseExpires")));
                    }
                }
                if (wifi.Count > 0)
                {
                    // match by interface name or description
                    if ((name ?? string.Empty).Length > 0)
                    {
                        Dictionary<string, string> w = null;
                        foreach (var x in wifi)
                        {
                            string desc, ifname; x.TryGetValue("Description", out desc); x.TryGetValue("Name", out ifname);
                            // A netsh entry belongs to this adapter when its Description equals
                            // the adapter Name or its Name equals the connection name; the first
                            // match wins.
                            if (desc == name || ifname == conn) { w = x; break; }
                        }
                        if (w != null)
                        {
                            string val;
                            if (w.TryGetValue("SSID", out val)) r.Add("Wi-Fi network (SSID)", val);
                            // The access-point address is read from "AP BSSID" first and from
                            // "BSSID" otherwise.
                            if (w.TryGetValue("AP BSSID", out val) || w.TryGetValue("BSSID", out val)) r.Add("Access point MAC (BSSID)", val);
                            // "87%" parses to 87 and is Good; 40 to 69 is a warning; text that
                            // fails to parse leaves 0 and shows as Bad.
                            if (w.TryGetValue("Signal", out val)) { int pct; int.TryParse(val.Replace("%", string.Empty).Trim(), out pct); r.Add("Signal", val, pct >= 70 ? Status.Good : pct >= 40 ? Status.Warn : Status.Bad); }
                            if (w.TryGetValue("Radio type", out val)) r.Add("Wi-Fi standard", val);
                            if (w.TryGetValue("Band", out val)) r.Add("Band", val);
                            if (w.TryGetValue("Channel", out val)) r.Add("Channel", val);
                            if (w.TryGetValue("Receive rate (Mbps)", out val)) r.Add("Receive rate", val + " Mbps");
                            if (w.TryGetValue("Transmit rate (Mbps)", out val)) r.Add("Transmit rate", val + " Mbps");
                            if (w.TryGetValue("Authentication", out val)) r.Add("Security", val);
                        }
                    }
                }
                r.Add("Device ID", Wmi.S(a, "PNPDeviceID"));
            }
            r.G("Host");
            r.Add("Host name", Environment.MachineName);
            // GetHostEntry with an empty name resolves the local host; a failed lookup just omits
            // the row.
            try { r.Add("Full DNS name", Dns.GetHostEntry(string.Empty).HostName); } catch { }
            return r;
        }

        static string NetStatus(long s)
        {
            switch (s)
            {
                case 0: return "Disconnected"; case 1: return "Connecting"; case 2: return "Connected"; case 3: return "Disconnecting";
                case 4: return "Hardware not present"; case 5: return "Hardware disabled"; case 6: return "Hardware malfunction";
                case 7: return "Cable unplugged / not connected"; case 8: return "Authenticating"; case 9: return "Authentication succeeded";
                case 10: return "Authentication failed"; case 11: return "Invalid address"; case 12: return "Credentials required";
                default: return "Unknown";
            }
        }

        /// <summary>Wi-Fi details via netsh - Windows doesn't expose these through WMI.</summary>
        public static List<Dictionary<string, string>> WifiInfo()
        {
            // Parses "key : value" lines from netsh; each "Name" line starts a new dictionary for
            // the next interface, so lines before the first Name are dropped.
            var list = new List<Dictionary<string, string>>();
            // Gives netsh six seconds; a timeout or failure returns null, which here yields an
            // empty list.
            string output = RunHidden("netsh", "wlan show interfaces", 6000);
            if (string.IsNullOrEmpty(output)) return list;
            Dictionary<string, string> cur = null;
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Splitting on " : " with spaces keeps the colons inside values such as MAC
                // addresses or times from being taken as the separator.
                int sep = line.IndexOf(" : ");
                if (sep < 0) continue;
                string key = line.Substring(0, sep).Trim(), val = line.Substring(sep + 3).Trim();
                if (key == "Name") { cur = new Dictionary<string, string>(); list.Add(cur); }
                // Within one interface the first value seen for a key is kept and later repeats
                // are ignored.
                if (cur != null && !cur.ContainsKey(key)) cur[key] = val;
            }
            return list;
        }

        /// <summary>Run a console program silently and return its output, or null if it runs past the timeout.</summary>
        public static string RunHidden(string exe, string args, int timeoutMs)
        {
            try
            {
                // Standard output is redirected so it can be read; standard error is not.
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = false };
                using (Process p = Process.Start(psi))
                {
                    // Reading starts before waiting, so a child that fills the output pipe can't
                    // block while this method waits for it to exit.
                    var task = p.StandardOutput.ReadToEndAsync();
                    // On timeout the child is killed and null returned; a failed kill is ignored.
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
                    return task.Result;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Lists sound devices, keyboards and pointing devices; a sound device whose Status is not
        /// "OK" is flagged.
        /// </summary>
        public static RowList Audio()
        {
            var r = new RowList();
            r.G("Sound devices");
            foreach (var s in Wmi.Query("SELECT * FROM Win32_SoundDevice"))
                r.Add(Wmi.S(s, "Name") ?? "Device", (Wmi.S(s, "Manufacturer") ?? string.Empty) + "  -  " + Wmi.S(s, "Status"), Wmi.S(s, "Status") == "OK" ? Status.None : Status.Warn);
            r.G("Keyboards");
            foreach (var k in Wmi.Query("SELECT * FROM Win32_Keyboard"))
                r.Add(Wmi.S(k, "Description") ?? "Keyboard", Wmi.S(k, "Name") + (Wmi.S(k, "Layout") != null ? "  (layout " + Wmi.S(k, "Layout") + ")" : string.Empty));
            r.G("Pointing devices");
            foreach (var k in Wmi.Query("SELECT * FROM Win32_PointingDevice"))
                r.Add(Wmi.S(k, "Name") ?? "Mouse", (Wmi.S(k, "Manufacturer") ?? string.Empty) + (Wmi.L(k, "NumberOfButtons") > 0 ? ", " + Wmi.L(k, "NumberOfButtons") + " buttons" : string.Empty));
            return r;
        }

        /// <summary>
        /// Lists the USB controllers, then the PnP devices whose id starts with "USB", leaving out
        /// hubs and composite parents.
        /// </summary>
        public static RowList Usb()
        {
            var r = new RowList();
            r.G("USB controllers");
            foreach (var c in Wmi.Query("SELECT * FROM Win32_USBController"))
                r.Add(Wmi.S(c, "Name") ?? "Controller", Wmi.S(c, "Manufacturer"));
            r.G("Connected USB devices");
            var seen = new HashSet<string>();
            foreach (var d in Wmi.Query("SELECT Name, Manufacturer, PNPDeviceID, Status, PNPClass FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%' OR PNPDeviceID LIKE 'USBSTOR%'"))
            {
                string name = Wmi.S(d, "Name");
                if (string.IsNullOrEmpty(name)) continue;
                string id = Wmi.S(d, "PNPDeviceID") ?? string.Empty;
                if (name.Contains("Root Hub") || name == "USB Composite Device" || name.StartsWith("Generic USB Hub") || name.StartsWith("USB Root")) continue;
                // Duplicates are detected on name plus device id, so two identical devices with
                // different ids are both listed.
                if (!seen.Add(name + "|" + id)) continue;
                string vidpid = string.Empty;
                int vi = id.IndexOf("VID_"), pi = id.IndexOf("PID_");
                // Takes four characters after each marker: "USB\VID_046D&PID_C52B\..." gives "VID
                // 046D / PID C52B"; the length test keeps Substring inside the id.
                if (vi >= 0 && pi >= 0 && id.Length >= pi + 8) vidpid = "VID " + id.Substring(vi + 4, 4) + " / PID " + id.Substring(pi + 4, 4);
                string cls = Wmi.S(d, "PNPClass");
                r.Add(name, ((cls ?? string.Empty) + "  " + vidpid + "  " + (Wmi.S(d, "Manufacturer") ?? string.Empty)).Trim(), Wmi.S(d, "Status") == "OK" ? Status.None : Status.Warn,
                    "USB device. VID (vendor ID) and PID (product ID) identify the exact maker and product - search them online to identify unknown devices.");
            }
            return r;
        }

        /// <summary>
        /// Builds the printers page: print history from the event log, the waiting queue, one block
        /// per installed printer with model and network details, then the recent jobs.
        /// </summary>
        public static RowList Printers()
        {
            var r = new RowList();

            // Print history - is the log on, what was printed last, who did it
            bool? logOn = PrintHistory.IsLogEnabled();
            // History is read only when logging is known to be on; otherwise an empty list keeps
            // the lookups below working.
            var lastJobs = logOn == true ? PrintHistory.Recent(25) : new List<PrintHistory.Job>();
            r.G("Recent printing");
            // The log state has three values: off offers a link to turn it on, unknown asks for
            // elevation when not elevated, and on shows the history.
            if (logOn == false)
            {
                r.AddLink("Print history", "Off - Windows isn't recording what gets printed. Click here to turn it on", Status.Warn, "@printlog")
                    .Tip = "Windows can keep a history of every document printed - document name, printer, who printed it, when, and how many pages - but this is turned off by default.\n\nClick to turn it on (needs Administrator). MelriVan can then show the last thing printed and recent print jobs. Only jobs printed AFTER it's turned on are recorded; nothing earlier can be recovered.\n\nIt's stored in the Windows event log 'Microsoft-Windows-PrintService/Operational' (about 4 MB, thousands of jobs; the oldest are removed automatically).";
            }
            else if (logOn == null) r.Add("Print history", "Couldn't read the print history log" + (Native.IsAdmin ? string.Empty : " - run as Administrator"));
            else if (lastJobs.Count == 0)
                r.Add("Print history", "Recording is on - nothing has been printed since it was turned on", tip: "Windows is recording print history. Print something and click Refresh to see it here.");
            else
            {
                var last = lastJobs[0];
                r.Add("Last document printed", PrintHistory.Describe(last, true), tip:
                    "The most recent print job Windows recorded.\n\nDocument: " + last.Document + "\nPrinter: " + last.Printer + "\nPort: " + last.Port + "\nPrinted by: " + last.User + (string.IsNullOrEmpty(last.Computer) ? string.Empty : " on " + last.Computer) + "\nPages: " + last.Pages + "\nSize: " + Fmt.Bytes(last.Bytes) + "\nWhen: " + last.When.ToString("dddd, MMMM d, yyyy h:mm:ss tt"));
                r.Add("Last printer used", last.Printer + "  (" + Accounts.Ago(last.When) + ")");
                // Jobs come newest first, so the last entry is the oldest and gives the "since"
                // date; 25 or more shows a "+" because only 25 were requested.
                r.Add("Jobs recorded", lastJobs.Count + (lastJobs.Count >= 25 ? "+ (newest 25 shown below)" : string.Empty)
                    + "  -  since " + lastJobs[lastJobs.Count - 1].When.ToString("yyyy-MM-dd"));
            }

            // Jobs still waiting right now
            var queue = Wmi.Query("SELECT Name, Document, Owner, JobStatus, Status, TotalPages, TimeSubmitted FROM Win32_PrintJob");
            if (queue.Count > 0)
            {
                r.G("Waiting in the print queue (" + queue.Count + ")");
                foreach (var j in queue)
                {
                    // The job's Name carries the printer name before a comma, so only the text
                    // before the first comma is kept.
                    string printer = (Wmi.S(j, "Name") ?? string.Empty).Split(',')[0];
                    string state = Wmi.S(j, "JobStatus") ?? Wmi.S(j, "Status");
                    // States mentioning error, offline, paper or blocked are Bad; any other
                    // waiting job is a warning.
                    bool bad = (state ?? string.Empty).IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                            || (state ?? string.Empty).IndexOf("offline", StringComparison.OrdinalIgnoreCase) >= 0
                            || (state ?? string.Empty).IndexOf("paper", StringComparison.OrdinalIgnoreCase) >= 0
                            || (state ?? string.Empty).IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0;
                    r.Add("\"" + (Wmi.S(j, "Document") ?? "(no name)") + "\"",
                        printer + "  -  " + (string.IsNullOrEmpty(state) ? "waiting" : state)
                        + (Wmi.L(j, "TotalPages") > 0 ? "  -  " + Wmi.L(j, "TotalPages") + " pages" : string.Empty)
                        + "  -  by " + Wmi.S(j, "Owner") + (Wmi.Date(j, "TimeSubmitted").HasValue ? ", sent " + Accounts.Ago(Wmi.Date(j, "TimeSubmitted").Value) : string.Empty),
                        bad ? Status.Bad : Status.Warn,
                        "A document that hasn't finished printing yet. Jobs stuck in the queue for a long time usually mean the printer is offline, out of paper, jammed, or the print spooler needs restarting (Services > Print Spooler > Restart).");
                }
            }

            // Printers - manufacturer/model under each one (from the driver, or a PnP device on network printers),
            // its network address when it has one, and when it was last printed to
            var drivers = PrinterModel.DriverMakers();
            var pnp = PrinterModel.PnpPrinters();
            var printersList = Wmi.Query("SELECT * FROM Win32_Printer");
            // Network addresses are resolved for every printer in one call and looked up by
            // printer name below.
            var netAddr = PrinterNetwork.All(printersList);
            foreach (var p in Wmi.Query("SELECT * FROM Win32_Printer"))
            {
                string pname = Wmi.S(p, "Name");
                r.G(pname + (Wmi.B(p, "Default") == true ? "  (default)" : string.Empty));
                // The newest recorded job on this printer, matched by name ignoring case; jobs are
                // newest first, so Find returns the latest.
                var lastUse = lastJobs.Find(j => string.Equals(j.Printer, pname, StringComparison.OrdinalIgnoreCase));
                if (lastUse != null)
                    r.Add("Last used", PrintHistory.Describe(lastUse, false), tip: "The most recent document Windows recorded being printed on this printer.");
                else if (logOn == true && lastJobs.Count > 0)
                    r.Add("Last used", "Not in the recorded history (since " + lastJobs[lastJobs.Count - 1].When.ToString("yyyy-MM-dd") + ")");
                var mdl = PrinterModel.For(p, drivers, pnp);
                // Virtual printers get a single Type row instead of brand and model.
                if (mdl.Virtual) r.Add("Type", mdl.Model);
                else
                {
                    r.Add("Brand", mdl.Brand, tip: "The printer's manufacturer, worked out from " + (mdl.Source ?? "the driver") + ".");
                    r.Add("Model", string.IsNullOrEmpty(mdl.Model) ? "Unknown - this printer uses a generic Windows driver that doesn't say the model" : mdl.Model,
                        tip: "The printer model, worked out from " + (mdl.Source ?? "the driver") + ". The printer's Windows name (" + pname + ") is just a label and can be anything.");
                }
                PrinterNetwork.Address a;
                // A printer without an address entry skips the connection rows entirely.
                if (pname != null && netAddr.TryGetValue(pname, out a))
                {
                    r.Add("Connection", a.Kind, tip: "How this printer is connected to the PC.");
                    if (a.Network)
                    {
                        if (!string.IsNullOrEmpty(a.Ip))
                        {
                            // The IP row is a link to the printer's own web page over plain http.
                            var ipRow = r.AddLink("IP address", a.Ip, Status.None, "http://" + a.Ip);
                            if (ipRow != null) ipRow.Tip = "The printer's network address. Click to open the printer's built-in web page in your browser - most printers show toner/ink levels, error logs and settings there.";
                        }
                        r.Add("Host name", string.IsNullOrEmpty(a.Host) ? "Not registered in DNS" : a.Host,
                            tip: "The printer's name on the network, found with a DNS lookup. 'Not registered' is common for printers with a fixed IP address and doesn't stop printing.");
                        if (a.Port > 0) r.Add("Printer port number", a.Port.ToString(),
                            tip: "The network port print jobs are sent to: 9100 = raw/JetDirect (most common), 515 = LPR, 631 = IPP.");
                    }
                }
                r.Add("Driver", Wmi.S(p, "DriverName"));
                r.Add("Port", Wmi.S(p, "PortName"));
                r.Add("Network printer", Fmt.YesNo(Wmi.B(p, "Network")));
                r.Add("Shared", Wmi.B(p, "Shared") == true ? "Yes, as " + Wmi.S(p, "ShareName") : "No");
                r.Add("Offline", Fmt.YesNo(Wmi.B(p, "WorkOffline")), Wmi.B(p, "WorkOffline") == true ? Status.Warn : Status.None);
                r.Add("Location", Wmi.S(p, "Location"));
                r.Add("Status", PrinterStatus(Wmi.L(p, "PrinterStatus")));
            }
            // The job list appears only with two or more jobs, since a single job is already shown
            // as the last document printed.
            if (lastJobs.Count > 1)
            {
                r.G("Recent print jobs (newest first)");
                foreach (var j in lastJobs)
                    r.Add("\"" + (string.IsNullOrEmpty(j.Document) ? "(no name)" : j.Document) + "\"",
                        j.Printer + (j.Pages > 0 ? "  -  " + j.Pages + (j.Pages == 1 ? " page" : " pages") : string.Empty)
                        + "  -  " + j.User + "  -  " + j.When.ToString("yyyy-MM-dd h:mm tt") + " (" + Accounts.Ago(j.When) + ")",
                        tip: "Document: " + j.Document + "\nPrinter: " + j.Printer + "\nPrinted by: " + j.User + "\nPages: " + j.Pages + "\nSize: " + Fmt.Bytes(j.Bytes) + "\nWhen: " + j.When.ToString("dddd, MMMM d, yyyy h:mm:ss tt"));
            }
            return r;
        }

        /// <summary>
        /// Maps PrinterStatus 1 and 3 to 7; any other value gives null.
        /// </summary>
        static string PrinterStatus(long s)
        {
            switch (s)
            {
                case 1: return "Other"; case 3: return "Idle"; case 4: return "Printing"; case 5: return "Warming up"; case 6: return "Stopped printing"; case 7: return "Offline";
                default: return null;
            }
        }

        /// <summary>
        /// Builds one block per battery; the root\wmi static data, full-charge capacity and cycle
        /// counts are paired with Win32_Battery by position in their lists.
        /// </summary>
        public static RowList Battery()
        {
            var r = new RowList();
            var batts = Wmi.Query("SELECT * FROM Win32_Battery");
            // With no battery, a single explanatory row is added and the loop below does nothing.
            if (batts.Count == 0) { r.G("Battery"); r.Add("Battery", "No battery found (desktop PC or not reported)"); }
            var extra = Wmi.Query("root\\wmi", "SELECT * FROM BatteryStaticData");
            var full = Wmi.Query("root\\wmi", "SELECT * FROM BatteryFullChargedCapacity");
            var cycles = Wmi.Query("root\\wmi", "SELECT * FROM BatteryCycleCount");
            int i = 0;
            foreach (var b in batts)
            {
                r.G("Battery" + (batts.Count > 1 ? " #" + (i + 1) : string.Empty));
                r.Add("Name", Wmi.S(b, "Name"));
                r.Add("Charge", Wmi.L(b, "EstimatedChargeRemaining") + " %");
                long bs = Wmi.L(b, "BatteryStatus");
                // BatteryStatus 1 to 3 are named, 6 to 9 all read as Charging, and other values
                // are shown as "Status n".
                r.Add("Status", bs == 1 ? "Discharging (on battery)" : bs == 2 ? "Plugged in" : bs == 3 ? "Fully charged" : bs == 6 || bs == 7 || bs == 8 || bs == 9 ? "Charging" : "Status " + bs);
                long est = Wmi.L(b, "EstimatedRunTime");
                // Minutes are split into hours and minutes, so 135 gives "2 h 15 min"; 0 and
                // values of 71582788 or more are not shown.
                if (est > 0 && est < 71582788) r.Add("Estimated run time", (est / 60) + " h " + (est % 60) + " min");
                r.Add("Chemistry", Chemistry(Wmi.L(b, "Chemistry")));
                // The index checks keep a shorter WMI list from throwing when fewer detail objects
                // than batteries are returned.
                if (i < extra.Count)
                {
                    var e = extra[i];
                    r.Add("Manufacturer", Wmi.S(e, "ManufactureName"));
                    r.Add("Serial number", Settings.Serial(Wmi.S(e, "SerialNumber")));
                    long designed = Wmi.L(e, "DesignedCapacity");
                    r.Add("Design capacity", designed > 0 ? designed.ToString("N0") + " mWh" : null);
                    if (i < full.Count)
                    {
                        long fc = Wmi.L(full[i], "FullChargedCapacity");
                        r.Add("Full charge capacity", fc > 0 ? fc.ToString("N0") + " mWh" : null);
                        if (designed > 0 && fc > 0)
                        {
                            // Health is full-charge capacity over design capacity, capped at 100:
                            // 41000 of 50000 mWh gives 82 % and Good; below 75 % is a warning and
                            // below 50 % Bad.
                            double health = 100.0 * fc / designed; if (health > 100) health = 100;
                            r.Add("Battery health", health.ToString("0") + " %  (wear " + (100 - health).ToString("0") + " %)", health < 50 ? Status.Bad : health < 75 ? Status.Warn : Status.Good);
                        }
                    }
                    if (i < cycles.Count && Wmi.L(cycles[i], "CycleCount") > 0) r.Add("Charge cycles", Wmi.L(cycles[i], "CycleCount"));
                }
                i++;
            }
            // The admin note appears only when a battery exists, no static data came back, and the
            // process is not elevated.
            if (batts.Count > 0 && extra.Count == 0 && !Native.IsAdmin) { r.G("Note"); r.Add("Battery health", "Run MelriVan as Administrator to read battery health and capacity.", Status.Warn); }
            return r;
        }

        static string Chemistry(long c)
        {
            switch (c)
            {
                case 3: return "Lead acid"; case 4: return "Nickel cadmium"; case 5: return "Nickel metal hydride"; case 6: return "Lithium-ion"; case 7: return "Zinc air"; case 8: return "Lithium polymer";
                default: return null;
            }
        }

        /// <summary>
        /// Lists every PnP device with a non-zero ConfigManagerErrorCode, with a link to Device
        /// Manager at the top.
        /// </summary>
        public static RowList DeviceProblems()
        {
            var r = new RowList();
            r.G("Devices with problems");
            var opener = r.AddLink("Device Manager", "Open Device Manager", Status.None, "@run:devmgmt.msc");
            if (opener != null) opener.Tip = "Opens Windows Device Manager, where you can update, roll back, disable or reinstall drivers for the devices listed here.";
            int count = 0;
            foreach (var d in Wmi.Query("SELECT Name, ConfigManagerErrorCode, PNPDeviceID, PNPClass FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
            {
                long code = Wmi.L(d, "ConfigManagerErrorCode");
                // Because 45 is skipped, the count here matches the Summary's health query, which
                // excludes the same code.
                if (code == 45) continue; // device isn't currently connected - not a problem
                count++;
                string name = Wmi.S(d, "Name") ?? Wmi.S(d, "PNPDeviceID") ?? "Unknown device";
                // Code 22 is only a warning; every other listed code is Bad.
                r.Add(name, "Code " + code + ": " + CmError(code), code == 22 ? Status.Warn : Status.Bad,
                    "Device Manager error code " + code + ". Device ID: " + Wmi.S(d, "PNPDeviceID") + ". Open Device Manager (devmgmt.msc) to fix it - usually by installing or updating the driver.");
            }
            if (count == 0) r.Add("Result", "No problem devices found - everything in Device Manager is working.", Status.Good);
            return r;
        }

        /// <summary>
        /// Maps the Device Manager codes this file names; any other code is shown as "Problem".
        /// </summary>
        static string CmError(long c)
        {
            switch (c)
            {
                case 1: return "Not configured correctly";
                case 3: return "Driver may be corrupted or low on memory";
                case 10: return "Device cannot start";
                case 12: return "Not enough free resources";
                case 14: return "Restart needed";
                case 18: return "Reinstall the drivers";
                case 19: return "Registry configuration damaged";
                case 21: return "Windows is removing this device";
                case 22: return "Device is disabled";
                case 24: return "Not present / not working / drivers missing";
                case 28: return "Drivers are not installed";
                case 29: return "Disabled by firmware";
                case 31: return "Not working properly (driver failed to load)";
                case 32: return "Driver service disabled";
                case 37: return "Driver failed to initialize";
                case 38: return "Previous driver instance still in memory";
                case 39: return "Driver corrupted or missing";
                case 40: return "Registry service key invalid";
                case 41: return "Driver loaded but hardware not found";
                case 43: return "Windows stopped this device because it reported problems";
                case 47: return "Prepared for safe removal";
                case 48: return "Driver blocked (known incompatible)";
                case 49: return "Registry too large";
                case 52: return "Driver signature can't be verified";
                default: return "Problem";
            }
        }

        /// <summary>
        /// Lists signed-driver entries grouped by device class and sorted by class, then device
        /// name; entries without a device name are skipped.
        /// </summary>
        public static RowList Drivers()
        {
            var r = new RowList();
            var drv = Wmi.Query("SELECT DeviceName, DriverVersion, DriverDate, DriverProviderName, DeviceClass, IsSigned FROM Win32_PnPSignedDriver");
            // A missing class sorts under "ZZZ" so those entries come after the named classes,
            // while the group label below reads "OTHER".
            var sorted = drv.Where(d => !string.IsNullOrEmpty(Wmi.S(d, "DeviceName")))
                            .OrderBy(d => Wmi.S(d, "DeviceClass") ?? "ZZZ")
                            .ThenBy(d => Wmi.S(d, "DeviceName"));
            foreach (var d in sorted)
            {
                string cls = Wmi.S(d, "DeviceClass") ?? "OTHER";
                r.G(cls);
                DateTime? dt = Wmi.Date(d, "DriverDate");
                bool? signed = Wmi.B(d, "IsSigned");
                // Only IsSigned false adds "UNSIGNED" and a warning; an unknown value is treated
                // as signed.
                r.Add(Wmi.S(d, "DeviceName"), (Wmi.S(d, "DriverVersion") ?? "?") + "   " + (Fmt.DateOnly(dt) ?? string.Empty) + "   " + (Wmi.S(d, "DriverProviderName") ?? string.Empty) + (signed == false ? "   UNSIGNED" : string.Empty),
                    signed == false ? Status.Warn : Status.None, "Driver version, date and publisher for this device. Unsigned drivers are not verified by Microsoft.");
            }
            return r;
        }

        /// <summary>
        /// Builds the Windows page: version from the registry with WMI fallbacks, uptime, locale,
        /// .NET and restart state, then license keys and the Windows 11 verdict.
        /// </summary>
        public static RowList OperatingSystem()
        {
            var r = new RowList();
            var os = Wmi.First("SELECT * FROM Win32_OperatingSystem");

            r.G("Windows");
            r.Add("Edition", Wmi.S(os, "Caption"));
            r.Add("Version", Reg.LM(CurVer, "DisplayVersion") ?? Reg.LM(CurVer, "ReleaseId"));
            // CurrentBuild plus UBR forms the full build, such as "22631" and "3880" giving
            // "22631.3880"; without UBR only the build is shown.
            string build = Reg.LM(CurVer, "CurrentBuild") ?? Wmi.S(os, "BuildNumber");
            object ubr = Reg.Get(RegistryHive.LocalMachine, CurVer, "UBR");
            r.Add("Build", build + (ubr != null ? "." + ubr : string.Empty));
            r.Add("Architecture", Wmi.S(os, "OSArchitecture"));
            r.Add("Edition ID", Reg.LM(CurVer, "EditionID"));
            r.Add("Install type", Reg.LM(CurVer, "InstallationType"));
            r.Add("Installed on", Dated(Wmi.Date(os, "InstallDate")));
            r.Add("Last boot", Dated(Wmi.Date(os, "LastBootUpTime")));
            var up = Native.Uptime();
            // Uptime longer than 30 days is flagged.
            r.Add("Uptime", Fmt.Span(up), up.TotalDays > 30 ? Status.Warn : Status.None);
            r.Add("Registered owner", Wmi.S(os, "RegisteredUser"));
            r.Add("Registered organization", Wmi.S(os, "Organization"));
            r.Add("Windows folder", Wmi.S(os, "WindowsDirectory"));
            r.Add("System drive", Wmi.S(os, "SystemDrive"));
            r.Add("Language", System.Globalization.CultureInfo.InstalledUICulture.DisplayName);
            r.Add("Locale / region", System.Globalization.CultureInfo.CurrentCulture.DisplayName);
            r.Add("Time zone", TimeZoneInfo.Local.DisplayName);
            r.Add(".NET Framework", DotNetVersion());
            // Any "Yes" answer from PendingReboot is a warning; "No" is Good.
            r.Add("Pending restart", PendingReboot(), PendingReboot().StartsWith("Yes") ? Status.Warn : Status.Good);

            r.G("License / activation");
            r.Add("Product ID", Settings.Serial(Wmi.S(os, "SerialNumber")));
            // Uses the same Windows application id as WindowsAppId, written out inline.
            var lic = Wmi.First("SELECT Name, Description, LicenseStatus, PartialProductKey, ProductKeyChannel FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'");
            if (lic != null)
            {
                long s = Wmi.L(lic, "LicenseStatus");
                r.Add("Activation", LicenseStatus(s), s == 1 ? Status.Good : Status.Bad);
                r.Add("License channel", Wmi.S(lic, "ProductKeyChannel") ?? Wmi.S(lic, "Description"));
                // Pads the last five characters with four masked groups so the key keeps the usual
                // five-group form.
                r.Add("Partial product key", Settings.Serial("XXXXX-XXXXX-XXXXX-XXXXX-" + Wmi.S(lic, "PartialProductKey")));
            }
            r.Add("Installed product key", Settings.Serial(InstalledKey()), Status.None);
            // OA3x original product key is embedded in firmware by OEMs
            var svc = Wmi.First("SELECT OA3xOriginalProductKey, OA3xOriginalProductKeyDescription FROM SoftwareLicensingService");
            string oem = Wmi.S(svc, "OA3xOriginalProductKey");
            r.Add("OEM key in BIOS", string.IsNullOrEmpty(oem) ? "None (no key embedded in firmware)" : Settings.Serial(oem));
            r.Add("OEM key edition", Wmi.S(svc, "OA3xOriginalProductKeyDescription"));

            r.G("Windows 11 readiness");
            // Written as MelriVan.Win11 because, inside this class, the bare name Win11 refers to
            // the static method below.
            var w11 = MelriVan.Win11.Run();
            r.AddLink("Windows 11 compatible", w11.Verdict, w11.VerdictStatus, "win11").Tip = "Click to open the Windows 11 Readiness page with every requirement checked one by one (processor, TPM 2.0, Secure Boot, UEFI, memory, storage, graphics, display).";
            return r;
        }

        /// <summary>
        /// Adds one pass or fail row per Windows 11 requirement, counting failures and checks that
        /// could not be made, and ends with an Overall row based on those two counts.
        /// </summary>
        static void Win11(RowList r)
        {
            int failed = 0, unknown = 0;
            ulong mem = Native.InstalledMemoryKb();
            // Falls back to the usable physical memory, converted from bytes to kilobytes, when
            // the installed figure is 0.
            if (mem == 0) mem = Native.Memory().ullTotalPhys / 1024;
            // The threshold is 4 194 304 KB less 300 000, that is 3 894 304 KB, so a 4 GB machine
            // that reports slightly less usable memory still passes.
            bool memOk = mem >= 4UL * 1024 * 1024 - 300000; // 4 GB, allowing some reserved for hardware
            r.Add("4 GB+ memory", memOk ? "Pass" : "Fail", memOk ? Status.Good : Status.Bad);
            if (!memOk) failed++;

            string fw = Native.FirmwareType();
            bool uefi = fw == "UEFI";
            r.Add("UEFI firmware", uefi ? "Pass" : (fw == null ? "Unknown" : "Fail - " + fw), uefi ? Status.Good : fw == null ? Status.Warn : Status.Bad);
            // A null firmware type counts as unknown; any type other than UEFI is a failure.
            if (fw == null) unknown++; else if (!uefi) failed++;

            string sb = SecureBoot();
            r.Add("Secure Boot capable", sb == "On" ? "Pass (on)" : sb == "Off" ? "Pass (capable but off - turn on in BIOS)" : sb,
                sb == "On" ? Status.Good : sb == "Off" ? Status.Warn : sb == "Unknown" ? Status.Warn : Status.Bad);
            // "On" and "Off" both pass, "Unknown" counts as unknown, and the legacy-BIOS text
            // counts as a failure.
            if (sb == "Unknown") unknown++; else if (sb != "On" && sb != "Off") failed++;

            string tpm = Tpm();
            // Only a version string starting with "2.0" passes.
            bool tpmOk = tpm != null && tpm.StartsWith("2.0");
            if (tpm == null)
            {
                // A missing TPM is a failure only when elevated; otherwise it is counted as
                // unknown.
                if (Native.IsAdmin) { r.Add("TPM 2.0", "Not found (check BIOS: Intel PTT / AMD fTPM)", Status.Bad); failed++; }
                else { r.Add("TPM 2.0", "Not checked - run as Administrator", Status.Warn); unknown++; }
            }
            else { r.Add("TPM 2.0", tpmOk ? "Pass (" + tpm + ")" : "Fail (" + tpm + ")", tpmOk ? Status.Good : Status.Bad); if (!tpmOk) failed++; }

            long disk = SystemDiskSize();
            if (disk <= 0) { r.Add("64 GB+ system disk", "Unknown", Status.Warn); unknown++; }
            else { bool diskOk = disk >= 62000000000L; r.Add("64 GB+ system disk", (diskOk ? "Pass" : "Fail") + " (" + (disk / 1e9).ToString("0") + " GB)", diskOk ? Status.Good : Status.Bad); if (!diskOk) failed++; }

            r.Add("CPU on Microsoft's supported list", "Not checked - Intel 8th gen / AMD Ryzen 2000 or newer are generally supported", Status.None,
                "Microsoft keeps a list of supported processors. As a rule of thumb Intel Core 8th generation or newer and AMD Ryzen 2000 series or newer qualify.");

            // Failures take priority: any failure makes Overall Bad, and the unknown count is only
            // appended to the message.
            if (failed > 0) r.Add("Overall", failed + " requirement(s) not met" + (unknown > 0 ? ", " + unknown + " could not be checked" : string.Empty), Status.Bad);
            else if (unknown > 0) r.Add("Overall", "Could not check " + unknown + " item(s) - the rest pass", Status.Warn);
            else r.Add("Overall", "Meets the checked requirements", Status.Good);
        }

        /// <summary>
        /// Follows the system drive letter to its partition and then to the physical disk through
        /// two ASSOCIATORS queries, returning the first disk's size in bytes; 0 means it could not
        /// be found.
        /// </summary>
        public static long SystemDiskSize()
        {
            try
            {
                // A trailing backslash is removed because the DeviceID key takes the form "C:".
                string sys = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
                foreach (var part in Wmi.Query("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + sys + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                    foreach (var drive in Wmi.Query("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + Wmi.S(part, "DeviceID") + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                        return Wmi.L(drive, "Size");
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns the first comma-separated part of SpecVersion with the maker and a disabled flag
        /// appended, for example "2.0, 0, 1.59" becomes "2.0" followed by the maker; "present" when
        /// SpecVersion is empty, null when no Win32_Tpm instance is returned.
        /// </summary>
        public static string Tpm()
        {
            var t = Wmi.First(@"root\cimv2\Security\MicrosoftTpm", "SELECT * FROM Win32_Tpm");
            if (t == null) return null;
            string spec = Wmi.S(t, "SpecVersion");
            if (string.IsNullOrEmpty(spec)) return "present";
            string ver = spec.Split(',')[0].Trim();
            string mfg = Wmi.S(t, "ManufacturerIdTxt");
            bool? enabled = Wmi.B(t, "IsEnabled_InitialValue");
            return ver + (mfg != null ? ", " + mfg : string.Empty) + (enabled == false ? ", disabled" : string.Empty);
        }

        /// <summary>
        /// Same LicenseStatus codes as LicenseStatusText, in shorter wording for the Windows page.
        /// </summary>
        static string LicenseStatus(long s)
        {
            switch (s)
            {
                case 0: return "Unlicensed"; case 1: return "Activated"; case 2: return "Grace period (out-of-box)";
                case 3: return "Grace period (out-of-tolerance)"; case 4: return "Grace period (non-genuine)";
                case 5: return "Notification mode (not activated)"; case 6: return "Extended grace period";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Maps the .NET Framework 4.x Release number to a version by minimum value, checked from
        /// the highest down: 528372 is at least 528040, so it reads "4.8".
        /// </summary>
        static string DotNetVersion()
        {
            object v = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
            if (v == null) return null;
            int rel = Convert.ToInt32(v);
            if (rel >= 533320) return "4.8.1"; if (rel >= 528040) return "4.8"; if (rel >= 461808) return "4.7.2";
            if (rel >= 461308) return "4.7.1"; if (rel >= 460798) return "4.7"; if (rel >= 394802) return "4.6.2";
            // Releases below 394802 are shown as "4.x" with the raw number.
            return "4.x (" + rel + ")";
        }

        /// <summary>
        /// Looks for three restart markers: the servicing RebootPending key, the Windows Update
        /// RebootRequired key, and a PendingFileRenameOperations value.
        /// </summary>
        public static string PendingReboot()
        {
            var reasons = new List<string>();
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")) if (k != null) reasons.Add("component servicing");
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) if (k != null) reasons.Add("Windows Update");
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager")) { if (k != null && k.GetValue("PendingFileRenameOperations") != null) reasons.Add("file rename operations"); }
            }
            catch { }
            // The exact "No" is compared by the Summary, and the "Yes" prefix by the OS page, so
            // both forms must stay as written.
            return reasons.Count == 0 ? "No" : "Yes (" + string.Join(", ", reasons.ToArray()) + ")";
        }

        public static string InstalledKey()
        {
            // Decodes the Windows 10/11 DigitalProductId into the 25-character product key layout (XXXXX-...).
            try
            {
                // The 64-bit view is tried first, then the default view, so a 32-bit process can
                // still find the value.
                byte[] raw = Reg.Get(RegistryHive.LocalMachine, CurVer, "DigitalProductId", RegistryView.Registry64) as byte[];
                if (raw == null) raw = Reg.Get(RegistryHive.LocalMachine, CurVer, "DigitalProductId") as byte[];
                // The decoding reads bytes 52 to 66, so shorter data gives null.
                if (raw == null || raw.Length < 67) return null;
                // Works on a copy, because the division loop below overwrites the bytes it reads.
                raw = (byte[])raw.Clone();
                int containsN = (raw[66] / 6) & 1;
                raw[66] = (byte)((raw[66] & 0xF7) | ((containsN & 2) * 4));
                const string chars = "BCDFGHJKMPQRTVWXY2346789";
                var sb = new System.Text.StringBuilder();
                int last = 0;
                for (int i = 24; i >= 0; i--)
                {
                    int cur = 0;
                    // Treats the 15 bytes from offset 52 as one large number and divides it by 24,
                    // from the highest byte down, writing each quotient back; the remainder left
                    // at the end is the next digit.
                    for (int j = 14; j >= 0; j--) { cur = (cur * 256) + raw[j + 52]; raw[j + 52] = (byte)(cur / 24); cur = cur % 24; }
                    // Each remainder picks a character from the 24-character alphabet and is
                    // inserted at the front, so the 25 digits come out left to right.
                    sb.Insert(0, chars[cur]);
                    last = cur;
                }
                string key = sb.ToString();
                // When the flag taken from byte 66 is set, an "N" is inserted at the position
                // given by the last remainder.
                if (containsN == 1)
                {
                    string part1 = key.Substring(1, last), part2 = key.Substring(last + 1);
                    key = part1 + "N" + part2;
                }
                var final = new System.Text.StringBuilder();
                // Puts a dash before every fifth character, giving five groups of five.
                for (int i = 0; i < 25 && i < key.Length; i++)
                {
                    if (i > 0 && i % 5 == 0) final.Append('-');
                    final.Append(key[i]);
                }
                string result = final.ToString();
                // A decoded key starting with "BBBBB" is reported as a digital license rather than
                // shown as a key.
                if (result.StartsWith("BBBBB")) return "Digital license (no stored key)";
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the security page: detected security products, Defender status, firewall
        /// profiles, hardening settings, BitLocker, virtualization-based security, remote access,
        /// accounts and Administrators group members.
        /// </summary>
        public static RowList Security()
        {
            var r = new RowList();
            var products = SecuritySoftware.Detect();
            SecuritySoftware.AddRows(r, products);

            // The Security Center product list is read once and used only to tell whether another
            // antivirus is active.
            var av = Wmi.Query(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct");

            var mp = Wmi.First(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            if (mp != null)
            {
                r.G("Microsoft Defender");
                bool? rt = Wmi.B(mp, "RealTimeProtectionEnabled");
                // A product counts as another active antivirus when bit 0x1000 of its productState
                // is set and its name does not contain "Defender".
                bool otherAv = av.Any(a => (Wmi.L(a, "productState") & 0x1000) != 0 && (Wmi.S(a, "displayName") ?? string.Empty).IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0);
                // With real-time protection off, another active antivirus makes the row neutral;
                // otherwise it is a warning.
                r.Add("Real-time protection", rt == true ? "On" : otherAv ? "Off (another antivirus is active)" : "Off", rt == true ? Status.Good : otherAv ? Status.None : Status.Warn);
                r.Add("Antivirus engine running", Fmt.YesNo(Wmi.B(mp, "AntivirusEnabled")));
                r.Add("Tamper protection", Fmt.YesNo(Wmi.B(mp, "IsTamperProtected")));
                DateTime? sig = Wmi.Date(mp, "AntivirusSignatureLastUpdated");
                if (sig.HasValue)
                {
                    // Dates from 1990 or earlier produce no row; definitions older than 7 days are
                    // a warning.
                    if (sig.Value.Year > 1990)
                        r.Add("Definitions updated", Fmt.Date(sig) + "  (" + Accounts.Ago(sig.Value) + ")", (DateTime.Now - sig.Value).TotalDays > 7 ? Status.Warn : Status.Good);
                }
                r.Add("Definitions version", Wmi.S(mp, "AntivirusSignatureVersion"));
                r.Add("Last quick scan", Dated(Wmi.Date(mp, "QuickScanEndTime")) ?? "Never");
                r.Add("Last full scan", Dated(Wmi.Date(mp, "FullScanEndTime")) ?? "Never");
            }

            r.G("Windows Firewall");
            string fwBase = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
            // Each pair is the registry profile key and its display name; a profile without an
            // EnableFirewall value gets no row.
            foreach (string[] p in new[] { new[] { "DomainProfile", "Domain network" }, new[] { "StandardProfile", "Private network" }, new[] { "PublicProfile", "Public network" } })
            {
                object on = Reg.Get(RegistryHive.LocalMachine, fwBase + p[0], "EnableFirewall");
                if (on != null) r.Add(p[1], Convert.ToInt32(on) == 1 ? "On" : "Off", Convert.ToInt32(on) == 1 ? Status.Good : Status.Bad);
            }

            r.G("System hardening");
            object lua = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
            // A missing EnableLUA value is taken as On.
            r.Add("User Account Control (UAC)", lua == null || Convert.ToInt32(lua) == 1 ? "On" : "Off", lua == null || Convert.ToInt32(lua) == 1 ? Status.Good : Status.Bad);
            r.Add("Secure Boot", SecureBoot(), SecureBoot() == "On" ? Status.Good : Status.Warn);
            string tpm = Tpm();
            r.Add("TPM", tpm ?? (Native.IsAdmin ? "Not found" : "Run as Administrator to check"), tpm != null ? Status.Good : Status.Warn);

            var vols = BitLockerVolumes();
            string sysDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            // With no BitLocker volumes, one row for the system drive says either that BitLocker
            // is unavailable or that elevation is needed.
            if (vols.Count == 0) r.Add("BitLocker on " + sysDrive, Native.IsAdmin ? "Not available on this PC" : "Run as Administrator to check", Status.Warn);
            foreach (var v in vols)
                r.Add("BitLocker on " + v.Letter, v.Text + (v.HasRecoveryPassword == true ? "  ·  recovery password exists" : v.HasRecoveryPassword == false && v.Protection == 1 ? "  ·  NO recovery password" : string.Empty), v.HasRecoveryPassword == false && v.Protection == 1 ? Status.Warn : v.Status);

            // Memory integrity, Credential Guard
            var dg = Wmi.First(@"root\Microsoft\Windows\DeviceGuard", "SELECT * FROM Win32_DeviceGuard");
            if (dg != null)
            {
                long vbs = Wmi.L(dg, "VirtualizationBasedSecurityStatus");
                // VirtualizationBasedSecurityStatus 2 reads Running and 1 Enabled; any other value
                // is Off.
                r.Add("Virtualization-based security", vbs == 2 ? "Running" : vbs == 1 ? "Enabled, not running" : "Off");
                var svcs = Wmi.Get(dg, "SecurityServicesRunning") as uint[];
                // In SecurityServicesRunning, 1 is read as Credential Guard and 2 as memory
                // integrity.
                if (svcs != null) r.Add("Credential Guard", svcs.Contains(1u) ? "Running" : "Off");
                if (svcs != null) r.Add("Memory integrity (HVCI)", svcs.Contains(2u) ? "Running" : "Off");
            }

            object rdp = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
            // fDenyTSConnections 0 means connections are allowed; a missing value adds no row.
            if (rdp != null) r.Add("Remote Desktop", Convert.ToInt32(rdp) == 0 ? "Allowed" : "Not allowed");
            object smb1 = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start");
            // Start 4, or no service key at all, counts as disabled.
            r.Add("SMBv1 client (old, insecure)", smb1 == null || Convert.ToInt32(smb1) == 4 ? "Disabled" : "Enabled", smb1 == null || Convert.ToInt32(smb1) == 4 ? Status.Good : Status.Warn);
            r.Add("Pending restart", PendingReboot());

            var users = Accounts.Overview();
            r.AddLink("User accounts", users.Item1, users.Item2, "users").Tip = "Every account on this PC - local, domain and Microsoft 365 / Entra ID - with whether it's an administrator and when it last signed in. Click to open the Users & Sign-ins page.";

            r.G("Administrators group");
            foreach (var m in AdminMembers()) r.Add("Member", m);
            return r;
        }

        /// <summary>
        /// Goes through Memo.Get under the key "admins"; members are returned as "domain\name"
        /// strings.
        /// </summary>
        public static List<string> AdminMembers()
        {
            return Memo.Get("admins", 30, delegate
            {
                var names = new List<string>();
                try
                {
                    // The built-in Administrators group, found by its well-known SID (its name is localized).
                    var group = Wmi.First("SELECT Name, Domain FROM Win32_Group WHERE SID='S-1-5-32-544'");
                    if (group == null) return names;
                    // Selects the group's members through Win32_GroupUser, naming the group by the
                    // domain and name found above.
                    string q = "SELECT * FROM Win32_GroupUser WHERE GroupComponent=\"Win32_Group.Domain='" + Wmi.S(group, "Domain") + "',Name='" + Wmi.S(group, "Name") + "'\"";
                    foreach (var m in Wmi.Query(q))
                    {
                        string part = Wmi.S(m, "PartComponent") ?? string.Empty;
                        // Each member comes back as an object path such as
                        // Win32_UserAccount.Domain="PC1",Name="Administrator"; the text between
                        // the quotes after Domain= and Name= is cut out, with 8 and 6 being the
                        // lengths of those two prefixes, giving "PC1\Administrator".
                        int d = part.IndexOf("Domain=\""), n = part.IndexOf("Name=\"");
                        if (d >= 0 && n >= 0)
                        {
                            string dom = part.Substring(d + 8, part.IndexOf('"', d + 8) - d - 8);
                            string name = part.Substring(n + 6, part.IndexOf('"', n + 6) - n - 6);
                            names.Add(dom + "\\" + name);
                        }
                    }
                }
                catch { }
                return names;
            });
        }

        /// <summary>
        /// One installed program as read from an Uninstall registry entry; Scope records which hive
        /// and view it came from, and SizeKb comes from EstimatedSize.
        /// </summary>
        public class App
        {
            public string Name, Version, Publisher, Date, Location, Scope;
            public long SizeKb;
        }

        /// <summary>
        /// Goes through Memo.Get under the key "apps", so the Software page and any other caller
        /// use the same helper.
        /// </summary>
        public static List<App> InstalledApps()
        {
            return Memo.Get("apps", 30, InstalledAppsImpl);
        }

        static List<App> InstalledAppsImpl()
        {
            var apps = new Dictionary<string, App>(StringComparer.OrdinalIgnoreCase);
            // Reads one Uninstall key in a given hive and view and adds each program to the shared
            // dictionary; every failure is swallowed, so an unreadable key or entry is simply
            // skipped.
            Action<RegistryHive, RegistryView, string, string> scan = delegate(RegistryHive hive, RegistryView view, string path, string scope)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = baseKey.OpenSubKey(path))
                    {
                        if (key == null) return;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var k = key.OpenSubKey(sub))
                                {
                                    if (k == null) continue;
                                    string name = k.GetValue("DisplayName") as string;
                                    if (string.IsNullOrWhiteSpace(name)) continue;
                                    // Entries marked SystemComponent = 1 and entries with a
                                    // ParentKeyName, which name a parent program, are left out.
                                    if (k.GetValue("SystemComponent") is int && (int)k.GetValue("SystemComponent") == 1) continue;
                                    if (k.GetValue("ParentKeyName") != null) continue;
                                    var a = new App
                                    {
                                        Name = name.Trim(),
                                        Version = k.GetValue("DisplayVersion") as string,
                                        Publisher = k.GetValue("Publisher") as string,
                                        Location = k.GetValue("InstallLocation") as string,
                                        Date = k.GetValue("InstallDate") as string,
                                        Scope = scope
                                    };
                                    string d = a.Date;
                                    // An eight-character InstallDate in year, month, day order
                                    // gets dashes inserted; any other form is kept as read.
                                    if (d != null && d.Length == 8) d = d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2);
                                    a.Date = d;
                                    object sz = k.GetValue("EstimatedSize");
                                    if (sz is int) a.SizeKb = (int)sz;
                                    // Programs are keyed by name and version ignoring case, and
                                    // the first scan to see one keeps it, so the order of the scan
                                    // calls below decides which Scope is shown.
                                    string nameVersion = a.Name + "|" + a.Version;
                                    if (!apps.ContainsKey(nameVersion)) apps[nameVersion] = a;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            };
            // A 64-bit process reads Software\WOW6432Node for 32-bit programs, and plain Software for 64-bit ones.
            // A 32-bit process redirects the other way - reading 64-bit software under Software would find nothing -
            // so ask for each view explicitly rather than trusting the default.
            const string un = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            scan(RegistryHive.LocalMachine, RegistryView.Registry64, un, "All users");
            // On a 64-bit OS this and the next call read the same 32-bit key, and the
            // name-and-version key makes the duplicates collapse into one entry.
            scan(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "All users (32-bit)");
            scan(RegistryHive.LocalMachine, RegistryView.Registry32, un, "All users (32-bit)");
            // The current user's own installs are read last, so a per-user copy with the same name
            // and version as a machine-wide one is not added again.
            scan(RegistryHive.CurrentUser, RegistryView.Default, un, "Current user");

            // Sorted by name ignoring case for display.
            return apps.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Lists every installed program with version, publisher, install date and size joined by "
        /// | ", and the full details in a tip.
        /// </summary>
        public static RowList Software()
        {
            var r = new RowList();
            var apps = InstalledApps();
            r.G("Installed programs (" + apps.Count + ")");
            foreach (var a in apps)
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(a.Version)) parts.Add("v" + a.Version.Trim());
                if (!string.IsNullOrEmpty(a.Publisher)) parts.Add(a.Publisher.Trim());
                if (!string.IsNullOrEmpty(a.Date)) parts.Add("installed " + a.Date);
                // EstimatedSize is in kilobytes, so it is multiplied by 1024 before formatting.
                if (a.SizeKb > 0) parts.Add(Fmt.Bytes(a.SizeKb * 1024d));
                var row = r.Add(a.Name, string.Join("  |  ", parts.ToArray()));
                if (row != null) row.Tip = a.Name + "\nVersion: " + a.Version + "\nPublisher: " + a.Publisher + "\nInstalled: " + a.Date + "\nFor: " + a.Scope + (string.IsNullOrEmpty(a.Location) ? string.Empty : "\nFolder: " + a.Location);
                else r.AddAlways(a.Name, string.Empty);
            }
            return r;
        }

        /// <summary>
        /// Lists installed hotfixes newest first, with a summary of how long ago the latest was
        /// installed.
        /// </summary>
        public static RowList Updates()
        {
            var r = new RowList();
            var qfe = Wmi.Query("SELECT HotFixID, Description, InstalledOn, InstalledBy FROM Win32_QuickFixEngineering");
            var arr = qfe.Select(h => {
                DateTime d = DateTime.MinValue;
                string s = Wmi.S(h, "InstalledOn");
                // InstalledOn is parsed as an invariant-culture date first; text that fails is
                // tried as a hexadecimal FILETIME, and anything else leaves DateTime.MinValue.
                if (!string.IsNullOrEmpty(s) && !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                {
                    long f;
                    if (long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out f)) { try { d = DateTime.FromFileTime(f); } catch { } }
                }
                return new { Id = Wmi.S(h, "HotFixID"), Desc = Wmi.S(h, "Description"), Date = d, By = Wmi.S(h, "InstalledBy") };
            }).OrderByDescending(x => x.Date).ToList();

            r.G("Summary");
            r.Add("Updates listed", arr.Count);
            // The age row needs at least one update with a real date; older than 60 days is Bad
            // and older than 35 days a warning.
            if (arr.Count > 0 && arr[0].Date > DateTime.MinValue)
            {
                double age = (DateTime.Now - arr[0].Date).TotalDays;
                r.Add("Most recent update", arr[0].Date.ToString("yyyy-MM-dd") + "  (" + (int)age + " days ago)", age > 60 ? Status.Bad : age > 35 ? Status.Warn : Status.Good);
            }
            r.Add("Pending restart", PendingReboot());
            r.AddLink("Updates waiting", "See which Windows, Store and app updates are available", Status.None, "swupdates");
            r.G("Installed updates (newest first)");
            foreach (var x in arr)
                r.Add(x.Id ?? "Update", (x.Desc ?? string.Empty) + (x.Date > DateTime.MinValue ? "   " + x.Date.ToString("yyyy-MM-dd") : string.Empty) + (string.IsNullOrEmpty(x.By) ? string.Empty : "   by " + x.By));
            return r;
        }

        /// <summary>
        /// Lists startup commands grouped by where they are registered, marking those turned off in
        /// Task Manager.
        /// </summary>
        public static RowList Startup()
        {
            var r = new RowList();
            var items = Wmi.Query("SELECT Name, Command, Location, User FROM Win32_StartupCommand");
            foreach (var grp in items.GroupBy(i => Wmi.S(i, "Location") ?? "Other"))
            {
                r.G(StartupLoc(grp.Key));
                foreach (var it in grp)
                {
                    string nm = Wmi.S(it, "Name") ?? "(no name)";
                    // Win32_StartupCommand doesn't say whether an item is disabled;
                    // Windows keeps that flag in the StartupApproved registry key. 1st byte: odd = disabled.
                    bool dis = StartupDisabled(grp.Key, nm);
                    r.Add(nm, (dis ? "[Disabled in Task Manager]  " : string.Empty) + Wmi.S(it, "Command"), Status.None,
                        (dis ? "This item is registered but turned OFF in Task Manager > Startup, so it does not actually start." + "\n" : "Starts automatically when " + (Wmi.S(it, "User") ?? "a user") + " signs in.\n")
                        + "Command: " + Wmi.S(it, "Command") + "\nRegistered in: " + grp.Key);
                }
            }
            // With no startup commands at all, one group and row explain that nothing was found.
            if (items.Count == 0) { r.G("Startup programs"); r.Add("Result", "No startup programs found."); }
            return r;
        }

        /// <summary>
        /// Finds the StartupApproved entry that matches a startup item. The folder is StartupFolder
        /// for a location mentioning "Startup" without a backslash, Run32 for Wow6432Node paths and
        /// Run otherwise. The hive is local machine for HKLM or "Common" locations and the current
        /// user otherwise. The name is tried as is and then with ".lnk", and no entry, or any
        /// error, counts as enabled.
        /// </summary>
        static bool StartupDisabled(string location, string name)
        {
            try
            {
                string folder;
                if (location.IndexOf("Startup", StringComparison.OrdinalIgnoreCase) >= 0 && !location.Contains("\\")) folder = "StartupFolder";
                else folder = location.IndexOf("Wow6432Node", StringComparison.OrdinalIgnoreCase) >= 0 ? "Run32" : "Run";
                RegistryHive hive = location.StartsWith("HKLM") || location.StartsWith("Common") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                foreach (string n in new[] { name, name + ".lnk" })
                {
                    var v = Reg.Get(hive, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + folder, n) as byte[];
                    if (v != null && v.Length > 0) return (v[0] & 1) == 1;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns Win32_StartupCommand locations into friendly group names; any other location is
        /// returned unchanged.
        /// </summary>
        static string StartupLoc(string l)
        {
            if (l.StartsWith("HKU\\") || l.StartsWith("HKCU")) return "Current user (registry Run key)";
            if (l.StartsWith("HKLM")) return "All users (registry Run key)" + (l.Contains("Wow6432Node") ? " - 32-bit" : string.Empty);
            if (l.Equals("Startup", StringComparison.OrdinalIgnoreCase)) return "Current user Startup folder";
            if (l.Equals("Common Startup", StringComparison.OrdinalIgnoreCase)) return "All users Startup folder";
            return l;
        }

        /// <summary>
        /// Builds the services page: automatic services that are stopped come first, then all
        /// services grouped as Running, Stopped and Other.
        /// </summary>
        public static RowList Services()
        {
            var r = new RowList();
            var svcs = Wmi.Query("SELECT Name, DisplayName, State, StartMode, PathName, StartName, DelayedAutoStart FROM Win32_Service");
            // Automatic services that are not running - often a sign of trouble
            var stopped = svcs.Where(s => Wmi.S(s, "StartMode") == "Auto" && Wmi.S(s, "State") != "Running"
                && Wmi.B(s, "DelayedAutoStart") != true && !TriggerStart(Wmi.S(s, "Name"))).ToList();
            if (stopped.Count > 0)
            {
                r.G("Automatic services that are not running (" + stopped.Count + ")");
                foreach (var s in stopped.OrderBy(s => Wmi.S(s, "DisplayName")))
                    r.Add(Wmi.S(s, "DisplayName"), Wmi.S(s, "State") + "  |  " + Wmi.S(s, "Name"), Status.Warn,
                        "This service is set to start automatically but is not running. Some services stop on purpose when idle, but this is worth checking if something isn't working.\nPath: " + Wmi.S(s, "PathName"));
            }
            foreach (string state in new[] { "Running", "Stopped", "Other" })
            {
                // "Other" collects every state that is neither Running nor Stopped, such as
                // pending states.
                var grp = svcs.Where(s => state == "Other" ? (Wmi.S(s, "State") != "Running" && Wmi.S(s, "State") != "Stopped") : Wmi.S(s, "State") == state)
                    .OrderBy(s => Wmi.S(s, "DisplayName")).ToList();
                if (grp.Count == 0) continue;
                r.G(state + " services (" + grp.Count + ")");
                foreach (var s in grp)
                    r.Add(Wmi.S(s, "DisplayName") ?? Wmi.S(s, "Name"), Wmi.S(s, "StartMode") + "  |  " + Wmi.S(s, "Name") + "  |  " + Wmi.S(s, "StartName"), Status.None,
                        "Service name: " + Wmi.S(s, "Name") + "\nStartup: " + Wmi.S(s, "StartMode") + "\nRuns as: " + Wmi.S(s, "StartName") + "\nProgram: " + Wmi.S(s, "PathName"));
            }
            return r;
        }

        /// <summary>
        /// Returns null when the date can't be formatted; otherwise adds a "time ago" part, reading
        /// d.Value only after a non-null formatted result.
        /// </summary>
        static string Dated(DateTime? d)
        {
            string s = Fmt.Date(d);
            return s == null ? null : s + "  (" + Accounts.Ago(d.Value) + ")";
        }

        /// <summary>Services triggered to start on demand (not a problem flag).</summary>
        static bool TriggerStart(string svc)
        {
            try
            {
                // The presence of a TriggerInfo subkey under the service's key is taken as trigger
                // start; any registry error gives false.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svc + @"\TriggerInfo"))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Lists running processes sorted by working set, largest first, with PID, thread count and
        /// start time.
        /// </summary>
        public static RowList Processes()
        {
            var r = new RowList();
            var procs = new List<Process>();
            try { procs.AddRange(Process.GetProcesses()); } catch { }
            r.G("Running processes (" + procs.Count + ") - sorted by memory use");
            // A process whose working set can't be read sorts as 0 instead of breaking the sort.
            foreach (var p in procs.OrderByDescending(p => { try { return p.WorkingSet64; } catch { return 0L; } }))
            {
                try
                {
                    string exe = null;
                    // MainModule, the thread list and StartTime each have their own try, since
                    // they can fail for protected or exited processes while the other fields still
                    // work.
                    try { exe = p.MainModule.FileName; } catch { }
                    int threads = 0; try { threads = p.Threads.Count; } catch { }
                    DateTime? started = null; try { started = p.StartTime; } catch { }
                    r.Add(p.ProcessName + ".exe",
                        Fmt.Bytes(p.WorkingSet64) + "  |  PID " + p.Id + "  |  " + threads + " threads" + (started.HasValue ? "  |  started " + Accounts.Ago(started.Value) : string.Empty), Status.None,
                        "Process ID " + p.Id + "\nMemory (working set): " + Fmt.Bytes(p.WorkingSet64)
                        + (started.HasValue ? "\nStarted: " + started.Value.ToString("yyyy-MM-dd h:mm:ss tt") : string.Empty)
                        + (exe != null ? "\nFile: " + exe : "\n(Run as Administrator to see the file path of system processes)"));
                }
                catch { }
            }
            // Every Process object from GetProcesses is disposed once the rows are built.
            foreach (var p in procs) p.Dispose();
            return r;
        }

        /// <summary>
        /// Lists machine-level, then user-level environment variables, each sorted by name; a
        /// target that can't be read leaves its group empty.
        /// </summary>
        public static RowList EnvironmentVars()
        {
            var r = new RowList();
            foreach (var target in new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
            {
                r.G(target == EnvironmentVariableTarget.Machine ? "System variables" : "User variables");
                try
                {
                    System.Collections.IDictionary d = Environment.GetEnvironmentVariables(target);
                    var keys = d.Keys.Cast<object>().Select(k => k.ToString()).OrderBy(k => k).ToList();
                    foreach (string k in keys) r.Add(k, Convert.ToString(d[k]));
                }
                catch { }
            }
            return r;
        }

        /// <summary>
        /// Lists shared folders and mapped network drives.
        /// </summary>
        public static RowList Shares()
        {
            var r = new RowList();
            r.G("Shared folders on this PC");
            foreach (var s in Wmi.Query("SELECT Name, Path, Description, Type FROM Win32_Share"))
            {
                long t = Wmi.L(s, "Type");
                // Bit 0x80000000 of the share Type marks the special administrative shares, so a
                // Type of 2147483648 is labelled as a built-in admin share.
                bool hidden = (t & 0x80000000L) != 0;
                r.Add(Wmi.S(s, "Name"), (Wmi.S(s, "Path") ?? string.Empty) + (hidden ? "   (built-in admin share)" : string.Empty) + (string.IsNullOrEmpty(Wmi.S(s, "Description")) ? string.Empty : "   " + Wmi.S(s, "Description")));
            }
            r.G("Mapped network drives");
            foreach (var d in Wmi.Query("SELECT Name, ProviderName FROM Win32_MappedLogicalDisk"))
                r.Add(Wmi.S(d, "Name"), Wmi.S(d, "ProviderName"));
            return r;
        }

        /// <summary>
        /// Shortens a security product category for the Summary: known prefixes get fixed short
        /// names, and any other category keeps its text before the first '/' in lower case, so
        /// "Firewall / network" would become "firewall".
        /// </summary>
        static string ShortCat(string c)
        {
            if (c.StartsWith("EDR")) return "EDR";
            if (c.StartsWith("Managed detection")) return "MDR";
            if (c.StartsWith("DNS")) return "DNS filter";
            if (c.StartsWith("Application")) return "app control";
            if (c.StartsWith("Antivirus / EDR")) return "antivirus/EDR";
            return c.Split('/')[0].Trim().ToLowerInvariant();
        }


        /// <summary>
        /// Adds the Summary's one-line BitLocker status. Without elevation it offers a restart as
        /// administrator; otherwise it lists the fixed drives, system drive first, and takes the
        /// status from the system drive.
        /// </summary>
        static void BitLockerSummary(RowList r)
        {
            if (!Native.IsAdmin) { r.AddLink("BitLocker", "Unknown - click to restart MelriVan as Administrator to check", Status.None, "@admin"); return; }

            var all = BitLockerVolumes();
            string sys = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            // Letters of fixed local disks only; when this query returns none, the filter below
            // keeps all BitLocker volumes.
            var fixedLetters = new HashSet<string>(Wmi.Query("SELECT DeviceID FROM Win32_LogicalDisk WHERE DriveType=3").Select(x => Wmi.S(x, "DeviceID")), StringComparer.OrdinalIgnoreCase);
            // Only fixed local drives, the system drive first.
            var vols = all.Where(v => fixedLetters.Count == 0 || fixedLetters.Contains(v.Letter)).OrderBy(v => v.Letter.Equals(sys, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(v => v.Letter).ToList();
            // No BitLocker volumes at all is shown as not supported on this PC, as a warning.
            if (vols.Count == 0) { r.AddLink("BitLocker", "Not available on this PC (this Windows edition or hardware doesn't support drive encryption)", Status.Warn, "security", "BitLocker"); return; }
            var c = vols.FirstOrDefault(v => v.Letter.Equals(sys, StringComparison.OrdinalIgnoreCase));
            // With no volume for the system drive the status is neutral.
            int status = c == null ? Status.None : c.Status;
            var parts = vols.Select(v => v.Letter + " " + v.Text).ToList();
            // A protected system drive known to lack a recovery password adds a note and lowers
            // the status to a warning.
            if (c != null && c.Protection == 1 && c.HasRecoveryPassword == false) { parts.Add("no recovery key on " + sys); status = Status.Warn; }
            var row = r.AddLink("BitLocker", string.Join("  ·  ", parts.ToArray()), status, "security", "BitLocker");
            if (row != null) row.Tip = "BitLocker encrypts the drive so nobody can read the data if the PC or drive is stolen.\n\n"
                + string.Join("\n", vols.Select(v => v.Letter + "  " + v.Text + (v.HasRecoveryPassword == true ? "  (recovery password exists)" : v.HasRecoveryPassword == false && v.Protection == 1 ? "  (NO recovery password protector)" : string.Empty)).ToArray())
                + "\n\nOn = encrypted and locked to this PC's TPM chip.\nSuspended = the drive is encrypted but the key is temporarily stored unprotected - Windows does this for BIOS and some Windows updates and normally turns it back on after the next restart. If it stays suspended, run 'manage-bde -protectors -enable " + sys + "' as administrator.\nOff = not encrypted: anyone who takes the drive can read it.\n\nMake sure the 48-digit recovery key is saved somewhere safe (Microsoft account, Entra ID / Active Directory, or printed). Without it, a BIOS reset, TPM change or motherboard replacement can lock you out of the data for good.\n\nClick to open the Security page.";
        }

        /// <summary>Build one section of a grouped summary: its rows, in the right order within itself.</summary>
        public static RowList RunPart(SummaryPart part)
        {
            // Builds one part and returns its rows even when the part throws: the exception is
            // logged and whatever rows were added before it are kept.
            var r = new RowList();
            var sw = Stopwatch.StartNew();
            // Test switch: delay each part by a different amount to imitate slow sections.
            if (Environment.GetEnvironmentVariable("MELRIVAN_SLOW_SUMMARY") == "1") Thread.Sleep(500 + Array.IndexOf(SummaryParts, part) * 700);
            try { part.Build(r); }
            catch (Exception ex) { StartLog.Write("summary part '" + part.Name + "' failed: " + ex.Message); }
            // The elapsed time is logged for each part, including parts that failed.
            StartLog.Write("summary part '" + part.Name + "' " + sw.ElapsedMilliseconds + " ms");
            return r;
        }

        /// <summary>
        /// A part still running when its wait ends is left out, since its slot in results is still
        /// null when the rows are joined.
        /// </summary>
        public static RowList Summary()
        {
            // Build each part on its own background thread so the slow ones (the printer driver enumeration,
            // the security scan) don't hold up the rest. WMI and the registry only.
            var results = new RowList[SummaryParts.Length];
            var threads = new List<Thread>();
            for (int i = 0; i < SummaryParts.Length; i++)
            {
                int n = i;
                // n is copied inside the loop so each thread keeps its own index instead of the
                // loop variable's later value; background threads don't keep the process alive on
                // exit.
                var t = new Thread(() => { results[n] = RunPart(SummaryParts[n]); }) { IsBackground = true };
                threads.Add(t);
                t.Start();
            }
            // Each thread gets up to three minutes, one after another, so the total wait can be
            // longer when several parts are slow.
            foreach (var t in threads) t.Join(TimeSpan.FromMinutes(3));

            // Join in declaration order so the summary reads the same way it always has - not in the order
            // the parts happened to finish.
            var rows = new RowList();
            foreach (var part in results) if (part != null) rows.AddRange(part);
            return rows;
        }

        /// <summary>
        /// One independently built Summary section; Build fills the given RowList. Groups lists the
        /// group names the part is meant to fill, and the "file sharing" and "battery" parts have
        /// empty arrays even though they add rows.
        /// </summary>
        public class SummaryPart
        {
            public string Name;
            public string[] Groups;
            public Action<RowList> Build;
        }

        /// <summary>The parts the Summary is built from. Built in parallel, joined in this order.</summary>
        public static readonly SummaryPart[] SummaryParts = {
            new SummaryPart { Name = "computer", Groups = new[] { "This computer", "Processor", "Memory", "Motherboard", "Graphics" },
                Build = delegate(RowList rows) {
                // This part reads its own narrow WMI selections instead of calling the full
                // section methods, so only the fields it shows are queried.
                var os = Wmi.First("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem");
                var cs = Wmi.First("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                var bios = Wmi.First("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
                var bb = Wmi.First("SELECT Manufacturer, Product FROM Win32_BaseBoard");
                rows.G("This computer");
                rows.Add("Computer name", Environment.MachineName);
                string mfg = Fmt.Clean(Wmi.S(cs, "Manufacturer")), mdl = Fmt.Clean(Wmi.S(cs, "Model"));
                rows.Add("Make / model", ((mfg ?? string.Empty) + " " + (mdl ?? string.Empty)).Trim());
                rows.Add("Serial number / Service tag", Settings.Serial(Fmt.Clean(Wmi.S(bios, "SerialNumber"))));
                string ver = Reg.LM(CurVer, "DisplayVersion"), build = Reg.LM(CurVer, "CurrentBuild");
                object ubr = Reg.Get(RegistryHive.LocalMachine, CurVer, "UBR");
                // The Windows row shows caption, display version and build with UBR, and links to
                // the OS page's Edition row.
                rows.AddLink("Windows", (Wmi.S(os, "Caption") ?? "Windows") + " " + (ver ?? string.Empty) + "  (build " + build + (ubr != null ? "." + ubr : string.Empty) + ", " + Wmi.S(os, "OSArchitecture") + ")", Status.None, "os", "Edition");
                var up = Native.Uptime();
                rows.AddLink("Uptime", Fmt.Span(up), up.TotalDays > 30 ? Status.Warn : Status.None, "os", "Uptime");
                string pr = PendingReboot();
                // The restart row appears only when PendingReboot returns something other than
                // exactly "No".
                if (pr != "No") rows.AddLink("Pending restart", pr, Status.Warn, "os", "Pending restart");
                rows.LinkGroup("This computer", "computer");

                rows.G("Processor");
                foreach (var p in Wmi.Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                {
                    var row = rows.Add("CPU", Fmt.Clean(Wmi.S(p, "Name")) + "  -  " + Wmi.L(p, "NumberOfCores") + " cores / " + Wmi.L(p, "NumberOfLogicalProcessors") + " threads");
                    if (row != null)
                    {
                        row.Link = CpuBenchmarkUrl(Wmi.S(p, "Name"));
                        row.Tip = "Processor model with its number of cores and threads.\n\nClick to see its speed score and ranking on cpubenchmark.net (PassMark).";
                    }
                }
                rows.LinkGroup("Processor", "cpu");

                rows.G("Memory");
                Native.MEMORYSTATUSEX ms = Native.Memory();
                ulong installedKb = Native.InstalledMemoryKb();
                var sticks = Wmi.Query("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory");
                string type = sticks.Count > 0 ? MemType(Wmi.L(sticks[0], "SMBIOSMemoryType"), Wmi.L(sticks[0], "MemoryType")) : string.Empty;
                // Speed comes from the first module: configured speed, or rated speed when the
                // configured value is 0.
                long speed = sticks.Count > 0 ? (Wmi.L(sticks[0], "ConfiguredClockSpeed") > 0 ? Wmi.L(sticks[0], "ConfiguredClockSpeed") : Wmi.L(sticks[0], "Speed")) : 0;
                // Uses installed memory when the native call reports it, else the usable figure,
                // then adds type, speed and module count.
                rows.Add("RAM", Fmt.Bytes(installedKb > 0 ? installedKb * 1024d : ms.ullTotalPhys) + " " + type + (speed > 0 ? " @ " + speed + " MT/s" : string.Empty) + (sticks.Count > 0 ? "  (" + sticks.Count + " module" + (sticks.Count > 1 ? "s" : string.Empty) + ")" : string.Empty));
                var memRow = rows.AddLink("In use", ms.dwMemoryLoad + " %", ms.dwMemoryLoad >= 90 ? Status.Bad : ms.dwMemoryLoad >= 80 ? Status.Warn : Status.None, "memory", "In use");
                // Percent is set to the same memory load the row shows.
                if (memRow != null) memRow.Percent = ms.dwMemoryLoad;
                rows.LinkGroup("Memory", "memory");

                rows.G("Motherboard");
                rows.Add("Board", ((Fmt.Clean(Wmi.S(bb, "Manufacturer")) ?? string.Empty) + " " + (Fmt.Clean(Wmi.S(bb, "Product")) ?? string.Empty)).Trim());
                rows.Add("BIOS", Wmi.S(bios, "SMBIOSBIOSVersion") + (Wmi.Date(bios, "ReleaseDate").HasValue ? "  (" + Fmt.DateOnly(Wmi.Date(bios, "ReleaseDate")) + ")" : string.Empty) + "  -  " + (Native.FirmwareType() ?? string.Empty) + ", Secure Boot " + SecureBoot());
                var ageR = BiosSupport.AgeRow("Motherboard", bios, cs, bb, true);
                if (ageR != null) rows.Add(ageR);
                rows.LinkGroup("Motherboard", "motherboard");
                // Runs after LinkGroup, so whatever LinkGroup assigns, the Motherboard BIOS row
                // ends up pointing at the "BIOS version" row of the computer page.
                foreach (var rr in rows) if (rr.Group == "Motherboard" && rr.Name == "BIOS") { rr.Link = "computer"; rr.LinkFind = "BIOS version"; }

                rows.G("Graphics");
                foreach (var v in Wmi.Query("SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
                {
                    long cw = Wmi.L(v, "CurrentHorizontalResolution");
                    var gr = rows.Add("GPU", Wmi.S(v, "Name") + (cw > 0 ? "  -  " + cw + " x " + Wmi.L(v, "CurrentVerticalResolution") + " @ " + Wmi.L(v, "CurrentRefreshRate") + " Hz" : string.Empty));
                    if (gr != null) gr.LinkFind = Wmi.S(v, "Name");
                }
                foreach (var m in Wmi.Query("root\\wmi", "SELECT UserFriendlyName, ManufacturerName FROM WmiMonitorID"))
                    rows.Add("Monitor", (PnpVendor(Wmi.U16Str(m, "ManufacturerName")) ?? string.Empty) + "  " + (Wmi.U16Str(m, "UserFriendlyName") ?? string.Empty));
                rows.LinkGroup("Graphics", "graphics");
            } },

            new SummaryPart { Name = "storage", Groups = new[] { "Storage" }, Build = delegate(RowList rows) {
                rows.G("Storage");
                var pd = Wmi.Query(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType, BusType, HealthStatus, SpindleSpeed FROM MSFT_PhysicalDisk");
                foreach (var d in Wmi.Query("SELECT Index, Model, Size FROM Win32_DiskDrive"))
                {
                    var idx = Wmi.L(d, "Index").ToString();
                    var m = pd.FirstOrDefault(x => Wmi.S(x, "DeviceId") == idx);
                    // Spindle speed 0 keeps the RPM out; "Unspecified" is removed, so an SSD on
                    // NVMe reads "Solid state (SSD) NVMe".
                    string t = m != null ? MediaType(Wmi.L(m, "MediaType"), 0).Replace("Unspecified", string.Empty) + " " + BusType(Wmi.L(m, "BusType")) : string.Empty;
                    long h = m != null ? Wmi.L(m, "HealthStatus") : 0;
                    long sz = Wmi.L(d, "Size");
                    // Decimal units: 512110190592 bytes gives "512 GB", and 1920000000000 bytes
                    // reaches 1000 GB and gives "1.92 TB".
                    string size = sz > 0 ? sz / 1e9 >= 1000 ? (sz / 1e12).ToString("0.##") + " TB" : (sz / 1e9).ToString("0") + " GB" : string.Empty;
                    rows.AddLink("Disk " + idx, Fmt.Clean(Wmi.S(d, "Model")) + "  -  " + size + "  " + t.Trim() + (m != null ? "  -  " + (h == 0 ? "Healthy" : h == 1 ? "Warning" : h == 2 ? "UNHEALTHY" : "Health unknown") : string.Empty), h == 0 ? Status.None : h == 1 ? Status.Warn : h == 2 ? Status.Bad : Status.None, "storage", "Disk " + idx + ":");
                }
                foreach (var v in Wmi.Query("SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType=3"))
                {
                    long size = Wmi.L(v, "Size"), free = Wmi.L(v, "FreeSpace");
                    // Drives with no size are skipped rather than shown as empty.
                    if (size <= 0) continue;
                    double pct = 100.0 * free / size;
                    var row = rows.AddLink("Drive " + Wmi.S(v, "DeviceID"), Fmt.Bytes(free) + " free of " + Fmt.Bytes(size) + "  (" + pct.ToString("0") + " % free)", pct < 5 ? Status.Bad : pct < 15 ? Status.Warn : Status.None, "storage", Wmi.S(v, "DeviceID"));
                    if (row != null)
                    {
                        // The bar shows how full the drive is, so it takes the used share: 20 %
                        // free gives 80.
                        row.Percent = 100 - pct;
                        row.Tip = "Drive " + Wmi.S(v, "DeviceID") + ": " + Fmt.Bytes(size - free) + " used, " + Fmt.Bytes(free) + " free of " + Fmt.Bytes(size) + ". The bar shows how full the drive is. Windows slows down and updates can fail when the system drive is nearly full - keep at least 10-15 % free.";
                    }
                }
            } },

            new SummaryPart { Name = "network", Groups = new[] { "Network" }, Build = delegate(RowList rows) {
                rows.G("Network");
                foreach (var a in Wmi.Query("SELECT Description, IPAddress, DefaultIPGateway, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True"))
                {
                    var ips = Wmi.Get(a, "IPAddress") as string[];
                    // Only the first IPv4 address is shown; adapters with no IPv4 address are
                    // skipped.
                    string ip = ips == null ? null : ips.FirstOrDefault(i => !i.Contains(":"));
                    if (ip == null) continue;
                    string gw = Wmi.S(a, "DefaultIPGateway");
                    var nr = rows.Add(Wmi.S(a, "Description"), ip + (string.IsNullOrEmpty(gw) ? string.Empty : "  via " + gw) + "  -  MAC " + Wmi.S(a, "MACAddress"));
                    if (nr != null) { nr.Link = "network"; nr.LinkFind = Wmi.S(a, "Description"); }
                }
                rows.LinkGroup("Network", "network");
            } },

            // Security - name the security software (and flag a missing/lapsed antivirus).
            new SummaryPart { Name = "security", Groups = new[] { "Security" }, Build = delegate(RowList rows) {
                rows.G("Security");
                var secP = SecuritySoftware.Detect();
                // Active products other than firewalls are named with their short category.
                var shown = secP.Where(x => x.Active && x.Category != "Firewall").Select(x => x.Name + " (" + ShortCat(x.Category) + ")").ToList();
                // Good only when an active product's category contains "Antivirus" or starts with
                // "EDR".
                bool hasAv = secP.Any(x => x.Active && (x.Category.Contains("Antivirus") || x.Category.StartsWith("EDR")));
                rows.AddLink("Security software", shown.Count > 0 ? string.Join(", ", shown.ToArray()) : "No active antivirus found", hasAv ? Status.Good : Status.Bad, "security", "Security software in use");
                var outdated = secP.FirstOrDefault(x => x.Active && x.UpToDate == false);
                if (outdated != null) rows.AddLink("Antivirus definitions", outdated.Name + " - OUT OF DATE", Status.Bad, "security", outdated.Name);
                BitLockerSummary(rows);
                rows.LinkGroup("Security", "security");
            } },

            // User accounts - the overview and the most recent sign-ins.
            new SummaryPart { Name = "users", Groups = new[] { "Users" }, Build = delegate(RowList rows) {
                rows.G("Users");
                try
                {
                    var users = Accounts.AllUsers();
                    var ov = Accounts.Overview();
                    rows.AddLink("Accounts", ov.Item1, ov.Item2, "users");

                    // The four most recent sign-ins among enabled accounts; a last sign-in more
                    // than 90 days ago is a warning.
                    var recent = users.Where(x => !x.Disabled && x.LastSignIn.HasValue).OrderByDescending(x => x.LastSignIn).Take(4);
                    foreach (var u in recent)
                        rows.AddLink(u.Name, (u.IsAdmin ? "Admin" : "Standard") + "  -  last sign-in " + Accounts.Ago(u.LastSignIn.Value) + (u.SignedInNow ? " (signed in now)" : string.Empty), (DateTime.Now - u.LastSignIn.Value).TotalDays > 90 ? Status.Warn : Status.None, "users", u.Name);
                }
                catch { }
                rows.LinkGroup("Users", "users");
            } },

            // File sharing - unauthenticated access, weak settings, own shares & firewall.
            new SummaryPart { Name = "file sharing", Groups = new string[0], Build = delegate(RowList rows) {
                try
                {
                    var f = ShareSecurity.FindingsOnly();
                    // Counts findings by severity; "No problems found" needs both counts at zero.
                    int bad = f.Count(x => x.Severity == Status.Bad), warn = f.Count(x => x.Severity == Status.Warn);
                    rows.G("Security");
                    rows.AddLink("File sharing", bad + warn == 0 ? "No problems found" : (bad > 0 ? bad + " serious" : string.Empty) + (bad > 0 && warn > 0 ? ", " : string.Empty) + (warn > 0 ? warn + " to review" : string.Empty),
                        bad > 0 ? Status.Bad : warn > 0 ? Status.Warn : Status.Good, "shares", "Security check").Tip =
                        "Security check of this PC's shared folders, file-sharing settings (SMB version, signing, anonymous access), firewall and mapped drives. Click for the findings and how to fix them.";
                }
                catch { }
            } },

            new SummaryPart { Name = "activation", Groups = new[] { "Activation" }, Build = delegate(RowList rows) {
                rows.G("Activation");
                foreach (var line in ActivationSummary())
                {
                    // Office rows link to the activation page's "Microsoft Office" group and
                    // Windows rows to its "Activation" row.
                    var ar = rows.AddLink(line.Product, line.Text, line.Status, "activation", line.Product == "Office" ? "Microsoft Office" : "Activation");
                    if (ar != null && line.Tip != null) ar.Tip = line.Tip;
                }
                rows.LinkGroup("Activation", "activation");
            } },

            new SummaryPart { Name = "windows 11", Groups = new[] { "Windows 11" }, Build = delegate(RowList rows) {
                rows.G("Windows 11");
                var w = MelriVan.Win11.Run();
                rows.AddLink(w.AlreadyWin11 ? "Running Windows 11" : "Windows 11 ready", w.Verdict, w.VerdictStatus, "win11").Tip = "Checked against every Microsoft Windows 11 requirement. Click to see each one (processor, TPM 2.0, Secure Boot, UEFI, memory, storage, graphics, display).";
                // Show the checks that need attention, then the processor when it passes.
                foreach (var c in w.Checks.Where(c => c.Status >= Status.Warn))
                    rows.AddLink(c.Name, c.Result, c.Status, "win11", c.Name).Tip = c.Tip;
                var cpu = w.Checks.FirstOrDefault(c => c.Name == "Processor");
                // The processor is added separately only when it passes, since a failing processor
                // is already listed by the loop above.
                if (cpu != null && cpu.Status == Status.Good) rows.AddLink("Processor", cpu.Result, Status.Good, "win11", "Processor");
                rows.LinkGroup("Windows 11", "win11");
            } },

            new SummaryPart { Name = "safeguards", Groups = new[] { "Safeguards" }, Build = delegate(RowList rows) {
                rows.G("Safeguards");
                try
                {
                    var sg = MelriVan.Safeguards.Run();
                    rows.AddLink("Score", sg.Score + "%  (grade " + sg.Grade + ")  -  " + sg.Verdict, sg.VerdictStatus, "safeguards").Tip = "Technical checks from the FTC Safeguards Rule (which applies to car dealers and other businesses that arrange financing): encryption, access controls, patching, antivirus, logging. Click for every check and how to fix it.";
                    // At most five failed checks are listed.
                    foreach (var c in sg.Checks.Where(c => c.Status == Status.Bad).Take(5))
                        rows.AddLink(c.Name, c.Result, Status.Bad, "safeguards", c.Name).Tip = c.Why;
                }
                catch { }
                rows.LinkGroup("Safeguards", "safeguards");
            } },

            new SummaryPart { Name = "changes", Groups = new[] { "Changes" }, Build = delegate(RowList rows) {
                rows.G("Changes");
                try
                {
                    var snaps = Snapshot.ListFor(Environment.MachineName, Wmi.S(Wmi.First("SELECT SerialNumber FROM Win32_BIOS"), "SerialNumber"), null);
                    // Skips snapshots taken within the five seconds before this session started,
                    // so the current run's own snapshot is not picked as the previous visit.
                    var prev = snaps.FirstOrDefault(s => s.Taken < Snapshot.SessionStart.AddSeconds(-5));
                    rows.AddLink("Last visit", prev == null ? "First visit - nothing to compare yet" : prev.Taken.ToString("yyyy-MM-dd HH:mm") + "  (" + Accounts.Ago(prev.Taken) + ")  -  click to see what changed",
                        Status.None, "changes").Tip = "MelriVan saves a snapshot of this PC every time it runs. The Changes Since Last Visit page shows new programs, administrators, startup items, services, drivers, hardware and security settings since then.";
                    rows.Add("Snapshots saved", snaps.Count.ToString());
                }
                catch { }
                rows.LinkGroup("Changes", "changes");
            } },

            // Printers - default printer and any print jobs waiting in the queue.
            new SummaryPart { Name = "printers", Groups = new[] { "Printers" }, Build = delegate(RowList rows) {
                rows.G("Printers");
                var prts = Wmi.Query("SELECT Name, Default, WorkOffline, PrinterStatus, Network, DriverName, PortName, PNPDeviceID, ServerName FROM Win32_Printer");
                var sumAddr = PrinterNetwork.All(prts);
                var def = prts.FirstOrDefault(x => Wmi.B(x, "Default") == true);
                if (def != null)
                {
                    // Offline when the printer is set to work offline or its PrinterStatus is 7.
                    bool offline = Wmi.B(def, "WorkOffline") == true || Wmi.L(def, "PrinterStatus") == 7;
                    var sm = PrinterModel.For(def, PrinterModel.DriverMakers(), PrinterModel.PnpPrinters());
                    string sModel = sm.Text, sName = Wmi.S(def, "Name");
                    // The model is added to the name only when it is known and not already part of
                    // the printer's name.
                    string sNote = string.IsNullOrEmpty(sModel) || sName.IndexOf(sModel, StringComparison.OrdinalIgnoreCase) >= 0 ? sName : sName + "  -  " + sModel;
                    rows.AddLink("Default printer", sNote + (offline ? "  -  OFFLINE" : string.Empty), offline ? Status.Warn : Status.None, "printers", Wmi.S(def, "Name")).Tip =
                        (string.IsNullOrEmpty(sModel) ? string.Empty : "Printer name: " + sName + "\n" + (sm.Virtual ? "Type: " : "Brand / model: ") + sModel + "\n\n")
                        + "The printer documents go to unless you pick another one. Windows 10/11 may switch this automatically to the last printer used (Settings > Bluetooth & devices > Printers & scanners > 'Let Windows manage my default printer')."
                        + (offline ? "\n\nThis printer is marked offline - check that it's turned on and connected." : string.Empty);
                }
                else rows.AddLink("Default printer", prts.Count == 0 ? "No printers installed" : "None set", prts.Count == 0 ? Status.None : Status.Warn, "printers");
                int shown = 0;
                foreach (var p in prts.OrderBy(x => Wmi.B(x, "Default") == true ? 0 : 1))
                {
                    string pn = Wmi.S(p, "Name");
                    PrinterNetwork.Address a;
                    // Printers without an address entry, or whose address kind starts with "No
                    // network address", are left out.
                    if (pn == null || !sumAddr.TryGetValue(pn, out a) || a.Kind.StartsWith("No network address")) continue;
                    // Counting continues past eight so the total is known, but only the first
                    // eight are added: 11 such printers give 8 rows and "3 more".
                    if (++shown > 8) continue;
                    var ap = rows.AddLink(pn, a.Text, Status.None, "printers", pn);
                    if (ap != null) ap.Tip = pn + "\nConnection: " + a.Kind + (a.Network ? "\nIP address: " + (a.Ip ?? "unknown") + "\nHost name: " + (a.Host ?? "not registered in DNS") + (a.Port > 0 ? "\nPrinter port: " + a.Port : string.Empty) + "\n\nType the IP address into a web browser to open most printers' built-in web page (toner, settings, error log)." : string.Empty);
                }
                if (shown > 8) rows.AddLink("More printers", (shown - 8) + " more - see the Printers page", Status.None, "printers");
                // The printer count row appears only when more than one printer is installed.
                if (prts.Count > 1) rows.AddLink("Printers installed", prts.Count.ToString(), Status.None, "printers");

                bool? logOn = PrintHistory.IsLogEnabled();
                if (logOn == true)
                {
                    // Only the newest job is fetched, and only when the log is known to be on.
                    var recent = PrintHistory.Recent(1);
                    if (recent.Count > 0) rows.AddLink("Last printed", PrintHistory.Describe(recent[0], true), Status.None, "printers", "Last document printed");
                }

                int queued = Wmi.Query("SELECT Name FROM Win32_PrintJob").Count;
                if (queued > 0) rows.AddLink("Print queue", queued + (queued == 1 ? " document waiting" : " documents waiting") + " to print", Status.Warn, "printers", "Waiting in the print queue");
                rows.LinkGroup("Printers", "printers");
            } },

            new SummaryPart { Name = "battery", Groups = new string[0], Build = delegate(RowList rows) {
                var bat = Wmi.First("SELECT EstimatedChargeRemaining FROM Win32_Battery");
                // Machines without a battery get no Battery group at all.
                if (bat != null)
                {
                    rows.G("Battery");
                    var br = rows.AddLink("Charge", Wmi.L(bat, "EstimatedChargeRemaining") + " %", Status.None, "battery", "Battery health");
                    if (br != null) br.Percent = Wmi.L(bat, "EstimatedChargeRemaining");
                }
            } },

            new SummaryPart { Name = "health", Groups = new[] { "Health checks" }, Build = delegate(RowList rows) {
                // Code 45 is excluded in the query, so the count matches the device list on the
                // problems page.
                int probs = Wmi.Query("SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0 AND ConfigManagerErrorCode <> 45").Count;
                rows.G("Health checks");
                rows.AddLink("Device problems", probs == 0 ? "None" : (probs == 1 ? "1 device with a problem" : probs + " devices with problems") + " - click to see which", probs == 0 ? Status.Good : Status.Bad, "problems");
                // The event scan row is optional; any failure just leaves it out.
                try { rows.Add(EventScan.SummaryRow("Health checks")); } catch { }
                // When not elevated, a closing row offers to restart the program as administrator.
                if (!Native.IsAdmin) rows.AddLink("Administrator", "Not running as Administrator - some details (temperatures, TPM, BitLocker, drive wear) are hidden. Click here to restart MelriVan as Administrator.", Status.Warn, "@admin");
            } }
        };
    }
}
