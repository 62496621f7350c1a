/*
 * Runs a set of Windows configuration checks on the local PC, grades them and presents them in two
 * ways. Run calls each topic section through Try, and each section appends Check objects to one
 * shared Result; Run then adds two fixed checklist rows. Result works out its counts, score, grade
 * and verdict from that list each time they are read. Page builds on-screen rows from a fresh Run,
 * and Html renders a given Result as one standalone printable page; both end with the Manual
 * paperwork list. Small probe helpers read the registry, WMI or Win32 APIs and return plain values
 * that the sections turn into statuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MelriVan {

/// <summary>
/// Technical checks for part of the FTC Safeguards Rule (16 CFR Part 314): the parts of the
/// Rule that describe PC/server configuration. This is a READABLE audit on this one PC, not a
/// full compliance program (that's policies, training, a Qualified Individual, a written risk
/// assessment and 24/7 paperwork). Read-only - nothing on the PC is changed. Needs administrator
/// rights for BitLocker and the audit policy.
/// </summary>
public static class Safeguards {
    /// <summary>
    /// One finding row. Status drives the counts, the score and the colour. Link, when it is set,
    /// makes the on-screen row clickable, and Why and Fix become its tooltip and the report's fix
    /// line.
    /// </summary>
    public class Check {
        public string Area;       // the Safeguards topic
        public string Name;
        /// <summary>
        /// Short outcome text shown after the PASS/ATTENTION/FAIL mark on screen and in the
        /// report's third column.
        /// </summary>
        public string Result;
        public string Why;        // plain-English reason
        public string Fix;        // how to fix it (shown in the printed report and tooltips)
        public int Status;        // 0 manual/unknown, 1 pass, 2 warn, 3 fail
        public string Link;       // optional page to open from the screen
    }
    /// <summary>
    /// Nothing here is cached. Pass, Warn, Fail, Score, Grade and Verdict are all recounted from
    /// Checks on each read, so rows added after construction are included.
    /// </summary>
    public class Result {
        public readonly List<Check> Checks = new List<Check>();
        /// <summary>
        /// Stamped when the Result is constructed, which is at the start of Run, and printed in the
        /// report's "Checked" line.
        /// </summary>
        public DateTime When = DateTime.Now;
        /// <summary>
        /// Rows with status 0 (manual) fall into none of the three counts, so they affect neither
        /// Score nor Verdict.
        /// </summary>
        public int Pass { get { return Checks.Count(c => c.Status == Status.Good); } }
        public int Warn { get { return Checks.Count(c => c.Status == Status.Warn); } }
        public int Fail { get { return Checks.Count(c => c.Status == Status.Bad); } }
        /// <summary>
        /// A warning earns half credit and manual rows are left out of the denominator. Example: 6
        /// pass, 2 warn, 2 fail gives d = 10 and 100 × (6 + 1) / 10 = 70. With no graded rows it
        /// returns 0 instead of dividing by zero.
        /// </summary>
        public int Score {
            get {
                int d = Pass + Warn + Fail;
                return d == 0 ? 0 : (int)Math.Round(100.0 * (Pass + Warn * 0.5) / d);
            }
        }
        /// <summary>
        /// An A needs both no failures and a score of at least 90. One failure caps the grade at B
        /// even at a high score: 19 pass and 1 fail scores 95 but grades B. Below that the bands
        /// drop in steps of ten.
        /// </summary>
        public string Grade {
            get { int s = Score; return Fail == 0 && s >= 90 ? "A" : s >= 80 ? "B" : s >= 70 ? "C" : s >= 60 ? "D" : "F"; }
        }
        /// <summary>
        /// Failures decide the wording first, then warnings. Only the warnings-only sentence
        /// adjusts "item"/"items" for the count.
        /// </summary>
        public string Verdict {
            get {
                if (Fail > 0) return Fail + " failed, " + Warn + " need attention, " + Pass + " passed";
                if (Warn > 0) return "No failures - " + Warn + " item" + (Warn == 1 ? "" : "s") + " need attention, " + Pass + " passed";
                return "All " + Pass + " technical checks passed";
            }
        }
        /// <summary>
        /// The worst status present wins: any failure gives Bad, otherwise any warning gives Warn,
        /// otherwise Good.
        /// </summary>
        public int VerdictStatus { get { return Fail > 0 ? Status.Bad : Warn > 0 ? Status.Warn : Status.Good; } }
    }

    /// <summary>
    /// Each area string is both the heading text and the grouping key. Page and Html group by exact
    /// string, so checks share a section only when they use the same constant.
    /// </summary>
    public const string AreaEncrypt = "Encryption of customer information - 314.4(c)(3)";
    public const string AreaAccess = "Access controls - 314.4(c)(1)";
    public const string AreaVuln = "Patching, protection and change management - 314.4(c)(7), (d)(2)";
    public const string AreaLog = "Monitoring and logging of user activity - 314.4(c)(8)";
    public const string AreaMfa = "Multi-factor authentication - 314.4(c)(5)";
    public const string AreaInv = "System inventory - 314.4(c)(2)";

    /// <summary>
    /// Returns the new Check so that callers can set Link in the same expression. Within an area,
    /// the order of Add calls is the order rows appear on screen and in the report.
    /// </summary>
    static Check Add(Result r, string area, string name, int status, string result, string why, string fix) {
        var c = new Check { Area = area, Name = name, Status = status, Result = result, Why = why, Fix = fix };
        r.Checks.Add(c);
        return c;
    }

    /// <summary>
    /// Admin status is read once and handed to the sections that need it. The domain flag only
    /// changes the wording of the password-policy rows. Each section runs inside Try, so an
    /// exception drops only that section's remaining checks; rows it added before throwing stay in
    /// the result.
    /// </summary>
    public static Result Run() {
        var r = new Result();
        bool admin = Native.IsAdmin;

        // cs is null when the query returns no object, and domain is then false.
        var cs = Wmi.First("SELECT PartOfDomain, Domain FROM Win32_ComputerSystem");
        // Wmi.B is compared with true, so a missing or null PartOfDomain counts as not joined.
        bool domain = cs != null && Wmi.B(cs, "PartOfDomain") == true;

        Try(() => Encryption(r, admin));
        Try(() => AccessControls(r, admin, domain));
        Try(() => Vulnerability(r));
        Try(() => Logging(r, admin));

        // Things a PC cannot tell you - shown as checklist items so nothing is forgotten.
        Add(r, AreaMfa, "Multi-factor authentication", Status.None, "Check by hand",
            "The rule requires MFA for anyone accessing customer information - email, the DMS, CRM, credit and lender portals, and remote access (VPN, RDP, remote-support tools). These sign-ins happen in online services, so a PC scan can't confirm MFA is turned on.",
            "Confirm MFA is enforced in Microsoft 365 / Google Workspace, the DMS and CRM, credit bureau and lender portals, and every remote-access tool.");
        // This row is added as a pass in every run, so the inventory item contributes one passing
        // check to every score.
        Add(r, AreaInv, "System inventory", Status.Good, "Recorded by this MelriVan report (" + Environment.MachineName + ")",
            "The rule requires knowing what systems and devices hold customer information. This report records this PC's hardware, software, users and security settings.",
            "Keep a MelriVan report for every PC (the /report and /fleet command-line options do this automatically).");
        return r;
    }

    /// <summary>
    /// The exception is swallowed after logging only its message, so a broken section leaves no row
    /// and no error on the screen.
    /// </summary>
    static void Try(Action a) { try { a(); } catch (Exception ex) { StartLog.Write("Safeguards check error: " + ex.Message); } }

    // ---------------- 314.4(c)(3): encryption of customer information ----------------

    static void Encryption(Result r, bool admin) {
        const string ar = AreaEncrypt;
        // The SystemDrive value (for example "C:") is trimmed of any trailing backslash so that it
        // compares equal to volume letters written either as "C:" or "C:\".
        string sysd = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        // Without admin rights the volume query is not attempted. The early return also skips the
        // other-drives check, leaving one manual row for the whole area.
        if (!admin) {
            Add(r, ar, "BitLocker on " + sysd, Status.None, "Run MelriVan as Administrator to check",
                "Credit applications, driver's licenses and deal jackets are stored or cached on dealership PCs. If a PC or its drive is lost, stolen or recycled, encryption keeps that customer information unreadable. The rule requires encryption of customer information at rest.",
                "Right-click MelriVan.exe and choose 'Run as administrator'.");
            return;
        }
        var vols = Collect.BitLockerVolumes();
        // Matches the system volume by drive letter, ignoring case and a trailing backslash on
        // either side.
        var sys = vols.FirstOrDefault(v => string.Equals(v.Letter.TrimEnd('\\'), sysd, StringComparison.OrdinalIgnoreCase));
        // A system drive missing from the BitLocker volume list is reported as BitLocker not being
        // available and counts as a failure.
        if (sys == null)
            Add(r, ar, "BitLocker on " + sysd, Status.Bad, "Not available on this PC",
                "Credit applications, driver's licenses and deal jackets are stored or cached on dealership PCs. If a PC or its drive is lost, stolen or recycled, encryption keeps that customer information unreadable. The rule requires encryption of customer information at rest.\n\nBitLocker needs Windows Pro, Enterprise or Education (Windows Home only has 'Device encryption' on some PCs).",
                "Upgrade to Windows Pro, then turn on BitLocker (Control Panel > BitLocker Drive Encryption) and save the recovery key.");
        else {
            // Good only when Protection and Conversion both equal 1. Conversion equal to 2 alone
            // gives Warn, and every other combination fails. The result text is the volume's own
            // Text.
            var c = Add(r, ar, "BitLocker on " + sysd,
            sys.Protection == 1 && sys.Conversion == 1 ? Status.Good : sys.Conversion == 2 ? Status.Warn : Status.Bad,
            sys.Text,
            "Credit applications, driver's licenses and deal jackets are stored or cached on dealership PCs. If a PC or its drive is lost, stolen or recycled, encryption keeps that customer information unreadable. The rule requires encryption of customer information at rest.",
            "Control Panel > BitLocker Drive Encryption > Turn on BitLocker. Save the recovery key somewhere safe (Microsoft 365 / Active Directory / your RMM), not on the PC itself.");
            // Set after the fact because Add's Check is kept in c, which is also needed for the
            // status logic below.
            c.Link = "storage";
            // The recovery-key row exists only when protection equals 1. HasRecoveryPassword is
            // tested against true, so an unknown (null) value is shown as missing and warns.
            if (sys.Protection == 1) Add(r, ar, "BitLocker recovery key",
                sys.HasRecoveryPassword == true ? Status.Good : Status.Warn,
                sys.HasRecoveryPassword == true ? "Recovery password exists" : "No recovery password found",
                "If the motherboard or TPM fails, a BitLocker drive can only be unlocked with its 48-digit recovery password. Without one, the data is gone for good.",
                "Run 'manage-bde -protectors -add " + sysd + " -RecoveryPassword' as administrator and store the key in your documentation or RMM.");
        }

        // Fixed-drive names are trimmed and compared case-insensitively, so "D:\" from DriveInfo
        // matches a volume letter "d:".
        var fixedDrives = new HashSet<string>(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.Name.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // When no system volume was matched, sys is null and every listed volume ends up in
        // others.
        var others = vols.Where(v => v != sys).ToList();
        // Only non-system volumes that are fixed drives and whose Protection is not 1 are listed.
        // Removable and network volumes are not judged.
        var bad = others.Where(v => fixedDrives.Contains(v.Letter.TrimEnd('\\')) && v.Protection != 1).Select(v => v.Letter).ToList();
        // The row appears only if at least one non-system volume is a fixed drive. A PC with only
        // its system drive gets no "Other internal drives" row.
        if (others.Any(v => fixedDrives.Contains(v.Letter.TrimEnd('\\'))))
            Add(r, ar, "Other internal drives", bad.Count == 0 ? Status.Good : Status.Bad, bad.Count == 0 ? "All encrypted" : "Not encrypted: " + string.Join(", ", bad.ToArray()),
                "Second hard drives often hold scans and exported reports. They need encryption too.",
                "Turn on BitLocker for each drive listed, with 'auto-unlock' so users don't notice.");
    }

    // ---------------- 314.4(c)(1): access controls ----------------

    static void AccessControls(Result r, bool admin, bool domain) {
        const string ar = AreaAccess;

        // People and who controls their access.
        var users = Accounts.AllUsers();
        // The account signed in at the console is preferred. Failing that, the account running
        // MelriVan is matched either as DOMAIN\name or as a bare name.
        var mine = users.FirstOrDefault(u => u.SignedInNow) ?? users.FirstOrDefault(u => u.Name.EndsWith("\\" + Environment.UserName, StringComparison.OrdinalIgnoreCase) || u.Name.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase));
        // If neither the console session nor the running account can be matched, no row is added,
        // rather than guessing which account is used daily.
        if (mine != null)
            Add(r, ar, "Daily account has admin rights", mine.IsAdmin ? Status.Warn : Status.Good,
                mine.IsAdmin ? mine.Name + " is an administrator" : mine.Name + " is a standard user",
                "Least privilege: people should only have the access their job needs. Malware that runs as an administrator can disable antivirus, install itself everywhere and reach every file.",
                "Make the everyday account a standard user, and use a separate admin account (or your RMM) for installs.").Link = "users";

        // Disabled administrator accounts are not counted, since they cannot sign in.
        var admins = users.Where(u => u.IsAdmin && !u.Disabled).ToList();
        // Up to two enabled admins pass and three or more warn. The count is complete but at most
        // 8 names are listed: 10 admins shows "10 enabled:" followed by 8 names.
        Add(r, ar, "Administrator accounts", admins.Count <= 2 ? Status.Good : Status.Warn,
            admins.Count == 0 ? "None found" : admins.Count + " enabled: " + string.Join(", ", admins.Select(u => u.Name).Take(8).ToArray()),
            "Every administrator account is a key to the whole PC. Fewer admins = less risk; each one should belong to a known, current person or your IT company.",
            "Remove admin rights from anyone who doesn't need them (Users & Sign-ins page shows who has them).").Link = "users";

        // Accounts with no recorded sign-in are left out, as are disabled ones. The limit is
        // strictly more than 90 days, so an account last used exactly 90 days ago is not stale.
        var stale = users.Where(u => !u.Disabled && u.LastSignIn.HasValue && (DateTime.Now - u.LastSignIn.Value).TotalDays > 90).ToList();
        // At most 6 stale accounts are named, each with a relative age from Accounts.Ago, while
        // the count shows the full number.
        Add(r, ar, "Unused accounts (90+ days)", stale.Count == 0 ? Status.Good : Status.Warn,
            stale.Count == 0 ? "None" : stale.Count + ": " + string.Join(", ", stale.Select(u => u.Name + " (" + Accounts.Ago(u.LastSignIn.Value) + ")").Take(6).ToArray()),
            "Accounts of former employees and old vendors are a classic way in. The rule requires limiting access to authorized users only.",
            "Disable or delete accounts that are no longer needed.").Link = "users";

        // Built-in accounts.
        var local = Wmi.Query("SELECT Name, SID, Disabled, PasswordRequired, PasswordExpires, LocalAccount FROM Win32_UserAccount WHERE LocalAccount=True");
        // The account is found by the well-known relative ID 500 at the end of its SID, so it is
        // found even if renamed. The name is read separately for display, and "?? """ keeps a
        // missing SID from throwing.
        var builtin = local.FirstOrDefault(u => (Wmi.S(u, "SID") ?? "").EndsWith("-500"));
        // Disabled is compared with true, so an unknown value is treated as enabled and warns.
        if (builtin != null) Add(r, ar, "Built-in Administrator account", Wmi.B(builtin, "Disabled") == true ? Status.Good : Status.Warn,
            Wmi.B(builtin, "Disabled") == true ? "Disabled" : "Enabled (" + Wmi.S(builtin, "Name") + ")",
            "The built-in Administrator account is the first one attackers try - its name is predictable and it is never locked out.",
            "Disable it (lusrmgr.msc) and use named admin accounts, or manage it with Windows LAPS.");
        // Relative ID 501 is the built-in Guest account. Unlike the built-in Administrator, an
        // enabled Guest is a failure, not a warning.
        var guest = local.FirstOrDefault(u => (Wmi.S(u, "SID") ?? "").EndsWith("-501"));
        if (guest != null) Add(r, ar, "Guest account", Wmi.B(guest, "Disabled") == true ? Status.Good : Status.Bad,
            Wmi.B(guest, "Disabled") == true ? "Disabled" : "ENABLED",
            "The Guest account lets anyone use the PC (and sometimes its shared folders) without a password.",
            "Disable it: net user guest /active:no");
        // PasswordRequired must be exactly false to flag an account, so a missing value does not
        // flag it. An unknown Disabled value is treated as enabled.
        var nopw = local.Where(u => Wmi.B(u, "Disabled") != true && Wmi.B(u, "PasswordRequired") == false).Select(u => Wmi.S(u, "Name")).ToList();
        Add(r, ar, "Accounts allowed to have no password", nopw.Count == 0 ? Status.Good : Status.Bad,
            nopw.Count == 0 ? "None" : string.Join(", ", nopw.ToArray()),
            "These enabled accounts are flagged 'password not required', so they may have a blank password.",
            "Give each one a strong password and clear the flag: net user NAME /passwordreq:yes");

        // Local password policy (a domain policy overrides it for domain accounts).
        int minLen, lockout;
        // Both policy rows are skipped when either value could not be read, because PasswordPolicy
        // returns false unless both are known.
        if (PasswordPolicy(out minLen, out lockout)) {
            // This text is appended to both rows' Why only on domain-joined PCs, where the local
            // values do not govern domain sign-ins.
            string scope = domain ? "\n\nThis PC is on a domain: this is the policy for LOCAL accounts. Domain accounts follow the domain's policy (set on the domain controller)." : "";
            // 12 or more passes, 8–11 warns and anything shorter fails. A length of 0 is worded as
            // blank passwords being allowed.
            Add(r, ar, "Minimum password length", minLen >= 12 ? Status.Good : minLen >= 8 ? Status.Warn : Status.Bad,
                minLen == 0 ? "None - blank passwords allowed" : minLen + " characters",
                "Short passwords are guessed or cracked quickly. Current guidance (NIST, cyber-insurance questionnaires) is 12+ characters." + scope,
                "Set it in Local Security Policy (secpol.msc) > Account Policies > Password Policy, or by Group Policy / Intune. Example: net accounts /minpwlen:12");
            // A threshold of 1–10 passes. Both 0 (no lockout) and anything above 10 fail, so a
            // threshold of 15 scores the same as none.
            Add(r, ar, "Account lockout after failed passwords", lockout > 0 && lockout <= 10 ? Status.Good : Status.Bad,
                lockout == 0 ? "Never locks out" : "After " + lockout + " wrong passwords",
                "Without a lockout, someone can try passwords forever until one works." + scope,
                "secpol.msc > Account Policies > Account Lockout Policy, threshold 5-10. Example: net accounts /lockoutthreshold:10");
        }

        // Screen lock.
        int lockSecs;
        string lockHow, lockUser;
        // lockChecked is false only when no signed-in person could be identified. True with
        // lockSecs 0 means a user was checked and no lock was found.
        bool lockChecked = ScreenLock(out lockSecs, out lockHow, out lockUser);
        // Example: 600 s passes as "After 10 minutes" and 1200 s warns as "After 20 minutes". No
        // lock for a known user fails, and an unknown user gives a manual row. Minutes are seconds
        // divided by 60 and rounded down.
        Add(r, ar, "Screen locks when unattended", lockSecs > 0 && lockSecs <= 900 ? Status.Good : lockSecs > 0 ? Status.Warn : (lockChecked ? Status.Bad : Status.None),
            lockSecs > 0 ? "After " + (lockSecs / 60) + " minute" + ((lockSecs / 60) == 1 ? "" : "s") + " (" + lockHow + ")"
            : (lockChecked ? "No automatic lock found" + (lockUser != null ? " for " + lockUser : "") : "Nobody signed in - can't check the user's screen saver"),
            "Sales desks and F&I offices are left unattended all day. An unlocked PC gives anyone walking by access to the DMS and customer files.\n\nChecked: the machine-wide inactivity limit, then the screen saver of the person signed in at the PC" + (lockUser != null ? " (" + lockUser + ")." : "."),
            "Set 'Interactive logon: Machine inactivity limit' to 900 seconds or less (secpol.msc > Local Policies > Security Options), or a password-protected screen saver of 15 minutes or less.");

        // UAC.
        var uac = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
        // A missing EnableLUA value counts as UAC on. Only a value present and not equal to 1
        // fails.
        bool uacOn = uac == null || Convert.ToInt32(uac) == 1;
        Add(r, ar, "User Account Control (UAC)", uacOn ? Status.Good : Status.Bad, uacOn ? "On" : "OFF",
            "UAC makes programs ask before using administrator rights. With it off, every program - including malware - runs with full control.",
            "Turn it back on: Control Panel > User Accounts > Change User Account Control settings (restart needed).");

        // Remote Desktop.
        bool rdp = RdpAllowed();
        // An allowed Remote Desktop is at best a warning; only "not allowed" passes.
        if (rdp) {
            // The policy location is read first and the listener's own setting is used only when
            // no policy value exists.
            object rdpnla = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "UserAuthentication") ??
                            Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
            // NLA counts as required only for an explicit 1. A missing value is treated as not
            // required and fails.
            bool nla = rdpnla != null && Convert.ToInt32(rdpnla) == 1;
            Add(r, ar, "Remote Desktop", nla ? Status.Warn : Status.Bad, nla ? "Allowed (with Network Level Authentication)" : "Allowed WITHOUT Network Level Authentication",
                "Remote Desktop is the #1 way ransomware gangs get into small businesses. It must never be reachable from the internet, and should require NLA and MFA.",
                "Turn it off if not needed (Settings > System > Remote Desktop). Otherwise require NLA, allow it only through a VPN or RD Gateway with MFA, and limit who may use it.");
        } else Add(r, ar, "Remote Desktop", Status.Good, "Not allowed", "Remote Desktop is a common way in for ransomware; it's off on this PC.", "");

        // Remote-access software installed (TeamViewer, AnyDesk, etc.).
        var tools = RemoteTools();
        // One remote tool is tolerated; two or more distinct tools warn.
        Add(r, ar, "Remote-access software installed", tools.Count <= 1 ? Status.Good : Status.Warn, tools.Count == 0 ? "None found" : string.Join(", ", tools.ToArray()),
            "Every remote-control tool is a door into the PC. Attackers love leftover TeamViewer/AnyDesk installs and fake 'support' sessions. The rule requires knowing and controlling who can access systems - each tool should be approved, protected by MFA, and in use.",
            "Uninstall any remote tool your IT company doesn't use and manage.");

        // File sharing (straight from the share findings).
        try {
            // This block has its own try with an empty catch, so a failure inside the share scan
            // loses only this row and never reaches Try.
            var fs = ShareSecurity.FindingsOnly();
            int hi = fs.Count(x => x.Severity == Status.Bad), med = fs.Count(x => x.Severity == Status.Warn);
            // At most three finding titles are shown, most severe first, with the rest counted.
            // For example, 5 findings show three titles followed by "(+2 more)".
            Add(r, ar, "File sharing permissions", hi > 0 ? Status.Bad : med > 0 ? Status.Warn : Status.Good,
                hi + med == 0 ? "No problems found" : string.Join("; ", fs.OrderByDescending(x => x.Severity).Select(x => x.Title).Take(3).ToArray()) + (hi + med > 3 ? " (+" + (hi + med - 3) + " more)" : ""),
                "Shared folders open to 'Everyone', guest access and anonymous access let anyone on the network - including the guest Wi-Fi or an infected PC - read customer files.",
                "See the Shares & Mapped Drives page for each problem and its fix.");
            // Add's return value is not kept here, so the link is set on the last row. This relies
            // on Add appending at the end of Checks.
            r.Checks[r.Checks.Count - 1].Link = "shares";
        } catch { }
    }

    /// <summary>
    /// Fragments are matched as case-insensitive substrings of installed program names. The break
    /// stops after the first fragment that matches each program, and found.Contains keeps a
    /// fragment from being listed twice when several programs match it. The output order follows
    /// the installed-programs list.
    /// </summary>
    static List<string> RemoteTools() {
        var known = new[] { "TeamViewer", "AnyDesk", "ScreenConnect", "ConnectWise Control", "Splashtop", "LogMeIn", "GoTo Resolve",
            "RemotePC", "Chrome Remote Desktop", "VNC", "RustDesk", "Zoho Assist", "Take Control", "N-able Take Control",
            "BeyondTrust", "Bomgar", "Dameware", "Supremo", "Ammyy", "Radmin", "NinjaOne Remote", "Atera" };
        var found = new List<string>();
        foreach (var a in Collect.InstalledApps())
            foreach (var k in known)
                if (a.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0 && !found.Contains(k)) { found.Add(k); break; }
        return found;
    }

    // ---------------- 314.4(c)(7) / 314.4(d): patching, malware protection, change mgmt ----------------

    struct USER_MODALS_INFO_0 {
        public uint min_passwd_len;
        public uint max_passwd_age;
        public uint min_passwd_age;
        public uint force_logoff;
        public uint password_hist_len;
    }
    /// <summary>
    /// Level-3 buffer: lockout duration, observation window and threshold, in native order.
    /// </summary>
    struct USER_MODALS_INFO_3 {
        public uint lockout_duration;
        public uint lockout_observation_window;
        public uint lockout_threshold;
    }
    /// <summary>
    /// A null server name asks about the local computer. A return of 0 means success and an
    /// allocated buffer in buf.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetUserModalsGet(string server, int level, out IntPtr buf);
    /// <summary>
    /// Each buffer from a successful NetUserModalsGet is handed back to this function once its
    /// value has been copied out.
    /// </summary>
    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(IntPtr buf);

    /// <summary>Local password policy: minimum length and lockout threshold (-1 = couldn't read).</summary>
    public static bool PasswordPolicy(out int minLen, out int lockout) {
        // -1 is the "not read" marker that callers and the return test rely on.
        minLen = lockout = -1;
        try {
            IntPtr b;
            // Level 0 supplies the minimum length. A non-zero return leaves minLen at -1, and no
            // buffer is freed.
            if (NetUserModalsGet(null, 0, out b) == 0) {
                minLen = (int)((USER_MODALS_INFO_0)Marshal.PtrToStructure(b, typeof(USER_MODALS_INFO_0))).min_passwd_len;
                NetApiBufferFree(b);
            }
            // Level 3 supplies the lockout threshold, where 0 means accounts never lock.
            if (NetUserModalsGet(null, 3, out b) == 0) {
                lockout = (int)((USER_MODALS_INFO_3)Marshal.PtrToStructure(b, typeof(USER_MODALS_INFO_3))).lockout_threshold;
                NetApiBufferFree(b);
            }
        } catch { }
        // True only when both values were read. A partial read returns false even though one out
        // value is set.
        return minLen >= 0 && lockout >= 0;
    }

    /// <summary>
    /// Is there an automatic screen lock for the person on the keyboard? Checks the machine-wide
    /// inactivity limit first (policy), then that user's HKCU screen saver. Works whether or not
    /// MelriVan was started by that user - reads the console user's SID through their own copy of
    /// their hive (HKEY_USERS\&lt;SID>), because HKEY_CURRENT_USER belongs to the account running MelriVan.
    /// </summary>
    static bool ScreenLock(out int secs, out string how, out string user) {
        // secs = 0 is how the caller tells "no automatic lock". user stays null unless the console
        // lookup runs.
        secs = 0; how = ""; user = null;
        // The machine-wide limit is checked first and takes priority. When it is set, no user is
        // looked up and user stays null.
        var inactivity = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "InactivityTimeoutSecs");
        if (inactivity != null && Convert.ToInt32(inactivity) > 0) { secs = Convert.ToInt32(inactivity); how = "machine inactivity limit"; return true; }

        // Three-way result: null means the signed-in user can't be found, "" means read MelriVan's
        // own HKCU, and "SID\" means read HKEY_USERS under that prefix. The prefix is glued
        // straight onto each path below, so the trailing backslash must stay.
        string sid = ConsoleUserHive(out user);            // null = couldn't tell; "" = MelriVan user's own hive
        // Returning false here makes the caller show a manual row instead of a failure.
        if (sid == null) return false;
        // An empty prefix means the running account is the console user, so its own HKCU is read.
        // Otherwise the SID prefix is read under HKEY_USERS.
        var hive = sid.Length == 0 ? RegistryHive.CurrentUser : RegistryHive.Users;
        // The policy path is tried before the user's own Control Panel setting, so a policy-set
        // screen saver is the one reported.
        foreach (var path in new[] { @"Software\Policies\Microsoft\Windows\Control Panel\Desktop", @"Control Panel\Desktop" }) {
            // Convert.ToString turns a missing value into an empty string, which fails the "1"
            // tests below instead of throwing.
            string active = Convert.ToString(Reg.Get(hive, sid + path, "ScreenSaveActive"));
            string secure = Convert.ToString(Reg.Get(hive, sid + path, "ScreenSaverIsSecure"));
            string timeout = Convert.ToString(Reg.Get(hive, sid + path, "ScreenSaveTimeOut"));
            int s;
            // All three conditions must hold. Example: active "1", secure "0", timeout "600" is
            // not counted, because a screen saver without a password does not lock.
            if (active == "1" && secure == "1" && int.TryParse(timeout, out s) && s > 0) {
                secs = s; how = path.StartsWith(@"Software\Policies") ? "screen saver set by policy" : "password-protected screen saver"; return true;
            }
        }
        // True with secs still 0 tells the caller a user was checked and found without a lock,
        // which fails.
        return true;  // found the user, but no automatic lock
    }

    // ---- operating system support date (Microsoft's published lifecycle) ----

    /// <summary>
    /// When does Microsoft stop supporting this Windows version/edition? From Microsoft's
    /// published lifecycle (Home/Pro schedules and Enterprise/Education schedules - they differ).
    /// Returns null when the build isn't in the list; `note` carries any extra explanation to
    /// show (e.g. the Windows 10 ESU option).
    /// </summary>
    public static DateTime? WindowsEndOfSupport(string caption, int build, out string note) {
        // note starts empty so callers can test its Length. Only the Windows 10 and older-client
        // branches set it.
        note = "";
        bool server = caption.IndexOf("Server", StringComparison.OrdinalIgnoreCase) >= 0;
        bool ltsc = caption.IndexOf("LTSC", StringComparison.OrdinalIgnoreCase) >= 0 || caption.IndexOf("LTSB", StringComparison.OrdinalIgnoreCase) >= 0; // LTSB = 2016-era name
        bool enterprise = caption.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 || caption.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0;
        // The lambda returns DateTime? so that every return, including those inside ternaries, has
        // the nullable type the method declares.
        Func<int, int, int, DateTime?> d = (y, m, day) => new DateTime(y, m, day);

        // Server is tested before LTSC and edition. Thresholds are checked from newest down, so
        // the first one at or below the build wins: server build 20348 lands on the 2022 entry,
        // and anything below 14393 gets the oldest date.
        if (server) {
            if (build >= 26100) return d(2034, 10, 10);   // Server 2025
            if (build >= 20348) return d(2031, 10, 14);   // Server 2022
            if (build >= 17763) return d(2029, 1, 9);     // Server 2019
            if (build >= 14393) return d(2027, 1, 12);    // Server 2016
            return d(2023, 10, 10);                       // 2012 R2 and older: long past support
        }
        // The same descending pattern is used for long-term-servicing captions. Edition plays no
        // part here, so an Enterprise LTSC caption takes these dates.
        if (ltsc) {
            if (build >= 26100) return d(2029, 10, 9);    // Windows 11 LTSC 2024
            if (build >= 19044) return d(2027, 1, 12);    // Windows 10 LTSC 2021
            if (build >= 17763) return d(2029, 1, 9);     // LTSC 2019
            if (build >= 14393) return d(2026, 10, 13);   // LTSC 2016
            return d(2025, 10, 14);                       // LTSB 2015
        }
        // Only the Windows 11 branch tells editions apart. Enterprise or Education in the caption
        // selects the first date of each pair, and every other edition takes the second.
        if (build >= 22000) {                             // Windows 11
            if (build > 26200) return null;               // newer than this list - don't guess
            if (build >= 26200) return enterprise ? d(2028, 10, 10) : d(2027, 10, 12);      // 25H2
            if (build >= 26100) return enterprise ? d(2027, 10, 12) : d(2026, 10, 13);      // 24H2
            if (build >= 22631) return enterprise ? d(2026, 11, 10) : d(2025, 11, 11);      // 23H2
            if (build >= 22621) return enterprise ? d(2025, 10, 14) : d(2024, 10, 8);       // 22H2
            return enterprise ? d(2024, 10, 8) : d(2023, 10, 10);                           // 21H2
        }
        // Every Windows 10 build that is neither server nor LTSC gets the same date and ESU note,
        // whatever its edition or feature version.
        if (build >= 10240) {                             // Windows 10 (all versions/editions)
            note = "Windows 10 support ended October 14, 2025. Microsoft still sells Extended Security Updates (ESU) for Windows 10 22H2 - if this PC is enrolled in ESU it keeps getting security fixes.";
            return d(2025, 10, 14);
        }
        // Builds from 1 to 10239 are treated as pre-Windows 10. A build of 0, which is what a
        // failed parse leaves, returns null and is reported as unknown.
        if (build > 0) { note = "Windows 8.1 and older are long past end of support."; return d(2023, 1, 10); }
        return null;
    }

    // ---- unsupported software ----

    /// <summary>
    /// Installed software that sits on end-of-life product lines and gets no more security
    /// updates: old Office versions, Flash, Silverlight, old Java/Reader, Windows Live, Internet
    /// Explorer. Matched by product name against the installed-programs list.
    /// </summary>
    public static List<string> EndOfLifeSoftware() {
        // {name fragment, friendly answer}. Fragments are specific enough to dodge false hits
        // (no bare "Adobe," or "Java").
        var bad = new[] {
            new[] { "Microsoft Office Professional Plus 2010", "Office 2010" },
            new[] { "Microsoft Office Standard 2010", "Office 2010" },
            new[] { "Microsoft Office Home and Business 2010", "Office 2010" },
            new[] { "Microsoft Office 2010", "Office 2010" },
            new[] { "Microsoft Office 2013", "Office 2013" },
            new[] { "Microsoft Office Professional Plus 2013", "Office 2013" },
            new[] { "Microsoft Office Standard 2013", "Office 2013" },
            new[] { "Microsoft Office Home and Business 2013", "Office 2013" },
            new[] { "Microsoft Office Professional Plus 2016", "Office 2016" },
            new[] { "Microsoft Office Standard 2016", "Office 2016" },
            new[] { "Microsoft Office Home and Business 2016", "Office 2016" },
            new[] { "Microsoft Office Professional Plus 2019", "Office 2019" },
            new[] { "Microsoft Office Standard 2019", "Office 2019" },
            new[] { "Microsoft Office Home and Business 2019", "Office 2019" },
            new[] { "Adobe Flash Player", "Adobe Flash Player" },
            new[] { "Microsoft Silverlight", "Silverlight" },
            new[] { "QuickTime", "Apple QuickTime" },
            new[] { "Java 6 Update", "Java 6" },
            new[] { "Java(TM) 6", "Java 6" },
            new[] { "Java 7 Update", "Java 7" },
            new[] { "Java(TM) 7", "Java 7" },
            new[] { "Adobe Reader XI", "Adobe Reader XI" },
            new[] { "Adobe Reader X ", "Adobe Reader X" },
            new[] { "Adobe Acrobat XI", "Acrobat XI" },
            new[] { "Adobe Acrobat 2017", "Acrobat 2017" },
            new[] { "Adobe Acrobat 2020", "Acrobat 2020" },
            new[] { "Internet Explorer", "Internet Explorer" },
            new[] { "Windows Live Essentials", "Windows Live Essentials" },
        };
        // As in RemoteTools, each program stops at its first matching fragment and a friendly name
        // is listed once however many programs map to it. One fragment ends with a space so that
        // it does not also match names that continue with further letters.
        var found = new List<string>();
        foreach (var a in Collect.InstalledApps())
            foreach (var b in bad)
                if (a.Name.IndexOf(b[0], StringComparison.OrdinalIgnoreCase) >= 0 && !found.Contains(b[1])) { found.Add(b[1]); break; }
        return found;
    }

    /// <summary>Date of the newest installed Windows update, read from the installed hotfix
    /// list. Unparseable dates are skipped: one bad field shouldn't blank the lot.</summary>
    public static DateTime LastUpdate() {
        // DateTime.MinValue stands for "no usable date found"; Vulnerability skips the update row
        // in that case.
        var newest = DateTime.MinValue;
        foreach (var q in Wmi.Query("SELECT InstalledOn FROM Win32_QuickFixEngineering")) {
            string s = Wmi.S(q, "InstalledOn"); if (string.IsNullOrEmpty(s)) continue;
            DateTime d;
            // The invariant culture is tried first. If that fails, the text is read as a
            // hexadecimal FILETIME, and a string that is neither is skipped.
            if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) {
                long ft; if (!long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out ft)) continue;
                try { d = DateTime.FromFileTime(ft); } catch { continue; }
            }
            // Dates more than two days ahead of now are ignored, so a wrong future stamp cannot
            // make the PC look freshly patched.
            if (d > newest && d <= DateTime.Now.AddDays(2)) newest = d;
        }
        return newest;
    }

    static void Vulnerability(Result r) {
        const string ar = AreaVuln;
        // A missing OS object leaves caption empty and build 0, which leads to an "unknown"
        // support date.
        var os = Wmi.First("SELECT Caption, BuildNumber, Version FROM Win32_OperatingSystem");
        string caption = os == null ? "" : (Wmi.S(os, "Caption") ?? "");
        // TryParse sets build to 0 when the text is missing or not a number.
        int build; int.TryParse(os == null ? "" : Wmi.S(os, "BuildNumber"), out build);
        string osNote; var eol = WindowsEndOfSupport(caption, build, out osNote);
        // An unknown end date warns, a past date fails, and under 120 days left warns. Example:
        // 100 days to go gives Warn with "supported until …".
        int osStatus = eol == null ? Status.Warn : eol.Value < DateTime.Today ? Status.Bad : (eol.Value - DateTime.Today).TotalDays < 120 ? Status.Warn : Status.Good;
        // "Microsoft " is stripped from the caption to shorten the result text. The date is
        // formatted with the current culture.
        Add(r, ar, "Windows version supported", osStatus,
            caption.Replace("Microsoft ", "") + " (build " + build + ")" + (eol == null ? " - support end date unknown" : eol.Value < DateTime.Today ? " - support ENDED " + eol.Value.ToString("MMM d, yyyy") : " - supported until " + eol.Value.ToString("MMM d, yyyy")),
            "Once Microsoft stops supporting a Windows version, newly found security holes are never fixed. Running unsupported systems is hard to defend in a Safeguards audit or a cyber-insurance claim." + (osNote.Length > 0 ? "\n\n" + osNote : "") + "\n\nDates from Microsoft's published lifecycle (Home/Pro vs Enterprise/Education schedules).",
            "Install the latest Windows feature update (Settings > Windows Update), or replace/upgrade the PC. Windows 10 PCs can buy Extended Security Updates (ESU) as a stopgap.").Link = "os";

        var upd = LastUpdate();
        // The update row is added only when at least one hotfix carried a usable date.
        if (upd > DateTime.MinValue) {
            double days = (DateTime.Now - upd).TotalDays;
            // Up to 35 days passes, 36–60 warns and older fails. Example: an update 40 days ago
            // gives ATTENTION and "(40 days ago)". The day count is truncated for display only.
            Add(r, ar, "Windows updates installed recently", days <= 35 ? Status.Good : days <= 60 ? Status.Warn : Status.Bad,
                "Last update " + upd.ToString("yyyy-MM-dd") + " (" + (int)days + " days ago)",
                "Microsoft releases security fixes every month (Patch Tuesday). A PC that hasn't installed one in over a month is missing known fixes.",
                "Run Windows Update, or check your RMM patch policy for this PC. The Updates Available page shows what's waiting.").Link = "swupdates";
        }

        var sec = SecuritySoftware.Detect();
        // A product counts as protection when it is active and its category contains "Antivirus"
        // or starts with "EDR".
        var av = sec.Where(x => x.Active && (x.Category.Contains("Antivirus") || x.Category.StartsWith("EDR"))).ToList();
        // Stale definitions are looked for across every active product, not just the av list.
        // UpToDate must be exactly false, so unknown freshness does not warn.
        var stale = sec.FirstOrDefault(x => x.Active && x.UpToDate == false);
        // No active protection fails. Protection present with a stale product warns. Names are
        // de-duplicated before joining.
        Add(r, ar, "Antivirus / EDR running", av.Count == 0 ? Status.Bad : stale != null ? Status.Warn : Status.Good,
            av.Count == 0 ? "No active antivirus found" : string.Join(", ", av.Select(x => x.Name).Distinct().ToArray()) + (stale != null ? " - " + stale.Name + " definitions OUT OF DATE" : ""),
            "Malware protection is a baseline expectation of the rule and of every cyber-insurance policy. EDR (SentinelOne, Huntress, CrowdStrike, Defender for Business...) also provides the monitoring the rule asks for.",
            "Install or re-enable your antivirus/EDR and make sure it updates.").Link = "security";

        // Firewall: any profile off, or another firewall active.
        var fw = FirewallProfiles();
        // Profiles with no value in either registry location are absent from fw, so they never
        // show as off.
        var offProfiles = fw.Where(x => !x.Value).Select(x => x.Key).ToList();
        // A third-party active firewall product softens "profile off" from a failure to a warning.
        bool otherFw = sec.Any(x => x.Active && x.Category == "Firewall" && !x.IsDefender);
        // Every listed profile on passes; an off profile warns if another firewall is active and
        // fails otherwise.
        Add(r, ar, "Firewall on", offProfiles.Count == 0 ? Status.Good : otherFw ? Status.Warn : Status.Bad,
            offProfiles.Count == 0 ? "On for all network types" : "Windows Firewall OFF for: " + string.Join(", ", offProfiles.ToArray()) + (otherFw ? " (another firewall is active)" : ""),
            "The firewall blocks other devices on the network from reaching services on this PC - it's what stops an infected PC from spreading to this one.",
            "Turn Windows Firewall back on (wf.msc or Windows Security > Firewall) for every network type.").Link = "security";

        // SMB v1 (old protocol used by WannaCry/NotPetya).
        object smb1srv = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1");
        // The SMB1 client driver's service Start value of 4 means disabled. A missing value counts
        // as the client being off.
        object smb1cli = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start");
        bool cliOn = smb1cli != null && Convert.ToInt32(smb1cli) != 4;
        bool serverInstalled = SmbServerV1Installed();
        // The server side counts as on only when its driver is installed and the SMB1 value is
        // either missing or non-zero. With no driver, the value is ignored.
        bool srvOn = serverInstalled && (smb1srv == null || Convert.ToInt32(smb1srv) != 0);
        // Either side being on fails. The result names which side or sides are enabled.
        Add(r, ar, "SMB1 (old file sharing) disabled", (cliOn || srvOn) ? Status.Bad : Status.Good,
            (cliOn || srvOn) ? "SMB1 is ENABLED" + (srvOn ? " (server)" : "") + (cliOn ? " (client)" : "") : "Disabled",
            "SMB1 is the 30-year-old file-sharing protocol used by the WannaCry and NotPetya ransomware worms. Microsoft removed it from new Windows installs.",
            "Turn off 'SMB 1.0/CIFS File Sharing Support' in Windows Features. If an old copier/scanner needs it, update its firmware or switch it to scan-to-email.").Link = "shares";

        // Unsupported software still installed.
        var eolApps = EndOfLifeSoftware();
        // Any end-of-life match fails. At most 6 names are shown, with the rest counted, for
        // example 8 found shows six and "(+2 more)".
        Add(r, ar, "Unsupported software", eolApps.Count == 0 ? Status.Good : Status.Bad,
            eolApps.Count == 0 ? "None found" : string.Join(", ", eolApps.Take(6).ToArray()) + (eolApps.Count > 6 ? " (+" + (eolApps.Count - 6) + " more)" : ""),
            "Programs that no longer get security fixes (old Office versions, Flash, Silverlight, old Java...) are easy targets - especially Office, which opens email attachments.",
            "Uninstall them or upgrade to a supported version (e.g. Microsoft 365 Apps).").Link = "software";

        var sb = Collect.SecureBoot();
        var tpm = Collect.Tpm();
        // Passes only when SecureBoot reports exactly "On" and a TPM description was returned.
        // Anything else, including unknown, warns.
        Add(r, ar, "Secure Boot and TPM", sb == "On" && tpm != null ? Status.Good : Status.Warn, "Secure Boot " + (sb ?? "unknown") + ", TPM " + (tpm ?? "not found"),
            "Secure Boot stops malware loading before Windows starts; the TPM protects BitLocker keys and Windows Hello sign-ins.",
            "Turn on Secure Boot and the TPM (fTPM / PTT) in the BIOS/UEFI setup.").Link = "win11";
    }

    /// <summary>
    /// The policy value, when present, overrides the system value. A value of 0 for "deny
    /// connections" means allowed, and a missing value in both places counts as not allowed.
    /// </summary>
    public static bool RdpAllowed() {
        object v = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services", "fDenyTSConnections")
                ?? Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        return v != null && Convert.ToInt32(v) == 0;
    }

    /// <summary>Windows Firewall profile states (name, enabled).</summary>
    public static List<KeyValuePair<string, bool>> FirewallProfiles() {
        // Each pair maps a registry key name to its display name; StandardProfile is what the
        // screen calls "Private".
        var r = new List<KeyValuePair<string, bool>>();
        var names = new[] { new[] { "DomainProfile", "Domain" }, new[] { "StandardProfile", "Private" }, new[] { "PublicProfile", "Public" } };
        foreach (var n in names) {
            // The policy location is read first, then the locally configured value.
            object v = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + n[0], "EnableFirewall")
                    ?? Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + n[0], "EnableFirewall");
            // Only profiles with a value found are added. Exactly 1 means enabled, and any other
            // number counts as off.
            if (v != null) r.Add(new KeyValuePair<string, bool>(n[1], Convert.ToInt32(v) == 1));
        }
        return r;
    }

    /// <summary>
    /// Which account is signed in at the PC: "" means it's the account running MelriVan (read its
    /// own HKCU), a user's SID plus "\" for anyone else (read through HKEY_USERS\&lt;SID>),
    /// null if it can't be worked out.
    /// </summary>
    static string ConsoleUserHive(out string user) {
        user = null;
        try {
            // The console user comes back from WMI as DOMAIN\name. An empty or null value means no
            // console user could be found, and null is returned.
            var cs = Wmi.First("SELECT UserName FROM Win32_ComputerSystem");
            user = cs == null ? null : Wmi.S(cs, "UserName");
            if (string.IsNullOrEmpty(user)) return null;
            // Built in the same DOMAIN\name form so that a case-insensitive match identifies the
            // running account.
            string me = Environment.UserDomainName + "\\" + Environment.UserName;
            // When the console user is the account running MelriVan, its HKCU is already the right
            // hive, so no SID lookup is needed.
            if (user.Equals(me, StringComparison.OrdinalIgnoreCase)) return "";
            // Translate throws for names that cannot be resolved, and the catch below turns that
            // into null, just as when no user is found.
            string sid = new System.Security.Principal.NTAccount(user).Translate(typeof(System.Security.Principal.SecurityIdentifier)).Value;
            // The trailing backslash lets ScreenLock paste this prefix straight in front of each
            // relative key path.
            return sid + "\\";
        } catch { return null; }
    }

    /// <summary>
    /// A Start value of 4 means the service is disabled, so the driver counts as installed only
    /// when the value exists and is not 4.
    /// </summary>
    static bool SmbServerV1Installed() {
        // SMB1 server driver exists only when the optional feature is installed.
        return Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\srv", "Start") != null
               && Convert.ToInt32(Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\srv", "Start")) != 4;
    }

    // ---------------- 314.4(c)(8): monitoring and logging ----------------

    struct AUDIT_POLICY_INFORMATION {
        /// <summary>
        /// Read back from the native array by position, so field order and types must match the
        /// native record.
        /// </summary>
        public Guid AuditSubCategoryGuid;
        public uint AuditingInformation;   // 0=none, 1=success, 2=failure, 3=both
        public Guid AuditCategoryGuid;
    }
    /// <summary>
    /// The native call fills one record per requested subcategory, in the same order as the GUIDs
    /// passed in, and the buffer must be released with AuditFree.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    static extern bool AuditQuerySystemPolicy([In] Guid[] pSubCategoryGuids, uint dwPolicyCount, out IntPtr ppAuditPolicy);
    [DllImport("advapi32.dll")]
    static extern void AuditFree(IntPtr buffer);
    /// <summary>
    /// Returns one value per GUID in the same order, each 0–3, or null on any failure. Logging
    /// depends on that order to pair results with its names.
    /// </summary>
    static uint[] AuditSettings(Guid[] subs) {
        try {
            // Reading the system audit policy needs this privilege enabled on the process token
            // before the query.
            Native.EnablePrivilege("SeSecurityPrivilege");
            IntPtr p;
            // A failed call or an empty pointer returns null, which Logging shows as a manual row.
            if (!AuditQuerySystemPolicy(subs, (uint)subs.Length, out p) || p == IntPtr.Zero) return null;
            var res = new uint[subs.Length];
            // The records sit back to back, so record i starts i × size bytes after p.
            int sz = Marshal.SizeOf(typeof(AUDIT_POLICY_INFORMATION));
            for (int i = 0; i < subs.Length; i++)
                res[i] = ((AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(new IntPtr(p.ToInt64() + i * sz), typeof(AUDIT_POLICY_INFORMATION))).AuditingInformation & 3;
            AuditFree(p);
            return res;
        } catch { return null; }
    }

    static void Logging(Result r, bool admin) {
        const string ar = AreaLog;
        var subs = new[] {
            new Guid("0CCE9215-69AE-11D9-BED3-505054503030"), // Logon
            new Guid("0CCE923F-69AE-11D9-BED3-505054503030"), // Credential Validation
            new Guid("0CCE9235-69AE-11D9-BED3-505054503030")  // User Account Management
        };
        // Indexes line up with subs and with the results of AuditSettings.
        var subNames = new[] { "Sign-ins (Logon)", "Password checks (Credential Validation)", "Account changes (User Account Management)" };
        // Without admin rights the policy is not queried at all and a manual row follows.
        var s = admin ? AuditSettings(subs) : null;
        if (s == null) {
            Add(r, ar, "Sign-in and account auditing", Status.None, admin ? "Couldn't read the audit policy" : "Run MelriVan as Administrator to check",
                "The rule requires monitoring and logging who accesses customer information, and detecting unauthorized access. Windows only records failed and successful sign-ins and account changes if auditing is turned on - without it there's no trail after an incident.",
                "Turn on Success and Failure auditing for Logon, Credential Validation and User Account Management (secpol.msc > Advanced Audit Policy Configuration, or Group Policy). Example: auditpol /set /subcategory:\"Logon\" /success:enable /failure:enable");
        } else {
            var bad = new List<string>();
            // Any subcategory below 3 is listed with its state. Example: [3, 1, 0] lists two
            // items, and because not all are 0 the row warns; only all-off fails.
            for (int i = 0; i < s.Length; i++)
                if (s[i] != 3) bad.Add(subNames[i] + ": " + (s[i] == 0 ? "off" : s[i] == 1 ? "success only" : "failure only"));
            Add(r, ar, "Sign-in and account auditing", bad.Count == 0 ? Status.Good : (s.All(x => x == 0) ? Status.Bad : Status.Warn),
                bad.Count == 0 ? "Success and failure audited" : string.Join("; ", bad.ToArray()),
                "The rule requires monitoring and logging who accesses customer information, and detecting unauthorized access. Windows only records failed and successful sign-ins and account changes if auditing is turned on - without it there's no trail after an incident.",
                "Turn on Success and Failure auditing for Logon, Credential Validation and User Account Management (secpol.msc > Advanced Audit Policy Configuration, or Group Policy). Example: auditpol /set /subcategory:\"Logon\" /success:enable /failure:enable");
        }

        // The policy value is kept in kilobytes and the service value in bytes, which is why the
        // two are divided differently below.
        object sz = Reg.Get(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\EventLog\Security", "MaxSize");
        object szSvc = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\EventLog\Security", "MaxSize");
        // The policy value wins. Example: a policy of 196608 KB gives 192 MB and passes. Without a
        // policy, a service value of 20971520 bytes gives 20 MB and warns, and with neither value
        // the size is assumed to be 20 MB.
        long mb = sz != null ? Convert.ToInt64(sz) / 1024 : szSvc == null ? 20 : Convert.ToInt64(szSvc) / 1048576;
        // 128 MB or more passes; anything smaller only warns, never fails.
        Add(r, ar, "Security log size", mb >= 128 ? Status.Good : Status.Warn, mb + " MB",
            "The Security event log keeps the sign-in trail. The Windows default (20 MB) often holds only a few days on a busy PC, so evidence is overwritten before anyone looks.",
            "Raise it to 196 MB or more: wevtutil sl Security /ms:209715200 (or by Group Policy). Better still, forward logs to your EDR/SIEM.").Link = "events";
    }

    // ---------------- 314.4(d)(2) / 314.4(h): items that need a person ----------------

    static readonly string[][] Manual = new[] {
        new[] { "Written information security program", "A written plan describing how the dealership protects customer information - 314.4." },
        new[] { "Qualified Individual", "One named person responsible for the program (an employee or your IT provider) - 314.4(a)." },
        new[] { "Written risk assessment", "Identifies risks to customer information and how each is handled - 314.4(b)." },
        new[] { "Security awareness training", "Regular training for all staff (phishing, passwords, handling deal jackets) - 314.4(e)." },
        new[] { "Service provider oversight", "Contracts and periodic checks of vendors with access to customer data (DMS, CRM, IT company) - 314.4(f)." },
        new[] { "Penetration test and vulnerability scans", "Annual penetration test and vulnerability scans every six months, unless systems are continuously monitored - 314.4(d)(2)." },
        new[] { "Incident response plan", "A written plan for what to do after a security event - 314.4(h)." },
        new[] { "Annual report to the board / owner", "The Qualified Individual reports in writing at least once a year - 314.4(i)." },
        new[] { "FTC breach notification", "Notify the FTC within 30 days of discovering a breach affecting 500 or more consumers - 314.4(j)." },
        new[] { "Secure disposal", "Customer information is disposed of within two years of last use unless needed; old drives are wiped or shredded - 314.4(c)(6)." },
    };

    // ---------------- screen ----------------

    public static RowList Page() {
        // Each call runs every check again, so the screen shows the state at the moment it was
        // built.
        var res = Run();
        var rows = new RowList();
        rows.G("Result");
        // The score row is coloured by the overall verdict status, not by the score or grade.
        rows.Add("Score", res.Score + "%  (grade " + res.Grade + ")", res.VerdictStatus, "Share of this PC's technical checks that pass (an 'attention' item counts as half). Manual items are not counted.");
        rows.Add("Checks", res.Verdict, res.VerdictStatus);
        // This link restarts MelriVan elevated. Its note is shown on the screen only, while the
        // report carries its own equivalent line.
        if (!Native.IsAdmin) rows.AddLink("Note", "Not running as Administrator - some checks can't be done. Click to restart as Administrator.", Status.Warn, "@admin", null);
        // AddLink returns the row, so its tooltip can be set in the same statement.
        rows.AddLink("Printable report", "Save a client-ready Safeguards report for this PC...", Status.None, "@sgreport", null).Tip = "Saves a one-page HTML report (opens in the browser; print or 'Save as PDF') with every check, the result and how to fix it, headed with the company name set in Settings > Reports. Keep it as evidence for the dealership's Safeguards file.";

        // GroupBy keeps groups in the order of each area's first row, so sections follow the order
        // in which Run calls the sections.
        foreach (var grp in res.Checks.GroupBy(c => c.Area)) {
            rows.G(grp.Key);
            foreach (var c in grp) {
                // Rows with a Link are added as links so that clicking them can open the related
                // page.
                InfoRow ir = c.Link != null
                    ? rows.AddLink(c.Name, Mark(c.Status) + c.Result, c.Status, c.Link, null)
                    : rows.Add(c.Name, Mark(c.Status) + c.Result, c.Status);
                // The tooltip is the reason, followed by the fix when one exists. ir is checked
                // because the row helpers may return null.
                if (ir != null) ir.Tip = c.Why + (string.IsNullOrEmpty(c.Fix) ? "" : "\n\nHow to fix: " + c.Fix);
            }
        }
        rows.G("Not checkable from a PC - the dealership's paperwork");
        // Manual items get status None, so they are never counted in the score.
        foreach (var m in Manual) rows.Add(m[0], "Check by hand", Status.None, m[1]);
        rows.G("About this check");
        rows.Add("What this is", "A technical checklist of the Safeguards Rule items that can be seen on this PC. It is not legal advice or a full compliance assessment.");
        return rows;
    }

    /// <summary>
    /// Status 0 and any unknown value get no prefix, so manual rows show only their result text.
    /// </summary>
    static string Mark(int s) { return s == Status.Good ? "PASS  -  " : s == Status.Warn ? "ATTENTION  -  " : s == Status.Bad ? "FAIL  -  " : ""; }

    // ---------------- printable report ----------------

    static string E(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }

    /// <summary>
    /// The whole check as one self-contained, print-friendly HTML page: company header, machine,
    /// score, each check with its result and how to fix it, and a signature block. Keep a copy in
    /// the dealership's Safeguards file as evidence.
    /// </summary>
    public static string Html(Result res) {
        // The .s0–.s3 classes line up with the Status numbers, because rows and the score tile
        // build their class name as "s" plus the status.
        const string css = "body{font-family:'Segoe UI',Arial,sans-serif;font-size:12.5px;color:#1c1c1e;margin:28px;max-width:1000px}"
          + ".top{display:flex;justify-content:space-between;align-items:flex-end;border-bottom:3px solid #18345c;padding-bottom:10px}"
          + "h1{font-size:22px;margin:0;color:#18345c}.co{font-size:15px;font-weight:600;text-align:right}.mut{color:#69707a}"
          + ".box{display:flex;gap:14px;margin:16px 0}.tile{flex:1;border:1px solid #d5dae2;border-radius:6px;padding:10px 12px}.tile b{font-size:26px;display:block}"
          + "table{border-collapse:collapse;width:100%;margin:6px 0 4px}td,th{padding:5px 8px;border-bottom:1px solid #e2e5ea;vertical-align:top;text-align:left}"
          + "th{background:#eaeff6;color:#18345c;font-size:13px}td.st{width:84px;font-weight:700}td.n{width:24%}.fix{color:#555;font-size:11.5px;margin-top:2px}"
          + ".s1{color:#16803c}.s2{color:#b06e00}.s3{color:#c81e1e}.s0{color:#69707a}.info td{font-size:12px}"
          + ".sig{margin-top:28px;display:flex;gap:40px}.sig div{flex:1;border-top:1px solid #444;padding-top:4px;color:#555}"
          + ".foot{margin-top:24px;color:#888;font-size:10.5px}@media print{body{margin:10mm}th{background:#eee}}";
        var sb = new System.Text.StringBuilder();
        // Either setting may be empty or null. E turns null into an empty string, and the
        // "Prepared by" line is left out when prep is empty.
        string co = Settings.Current.ReportCompany, prep = Settings.Current.ReportPreparedBy;
        // Machine details are queried again here rather than taken from the Result, so they
        // reflect the time the HTML is built.
        var os = Wmi.First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
        var cs = Wmi.First("SELECT Manufacturer, Model, Domain, PartOfDomain FROM Win32_ComputerSystem");
        var bios = Wmi.First("SELECT SerialNumber FROM Win32_BIOS");
        // Every value that comes from the machine or from settings goes through E, so a name
        // containing "<" or "&" cannot break the markup.
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>FTC Safeguards check - ").Append(E(Environment.MachineName)).Append("</title><style>").Append(css).Append("</style></head><body>");
        sb.Append("<div class=\"top\"><div><h1>FTC Safeguards Rule - PC Security Check</h1><div class=\"mut\">16 CFR Part 314 technical safeguards, checked on one computer</div></div>");
        sb.Append("<div class=\"co\">").Append(E(co)).Append(string.IsNullOrEmpty(prep) ? "" : "<div class=\"mut\" style=\"font-weight:400\">Prepared by " + E(prep) + "</div>").Append("</div></div>");
        sb.Append("<table class=\"info\"><tr><td class=\"n\">Computer</td><td>").Append(E(Environment.MachineName)).Append(" &middot; ").Append(E(cs == null ? "" : Wmi.S(cs, "Manufacturer") + " " + Wmi.S(cs, "Model"))).Append(" &middot; serial ").Append(E(bios == null ? "" : Wmi.S(bios, "SerialNumber"))).Append("</td></tr>");
        sb.Append("<tr><td class=\"n\">Windows</td><td>").Append(E(os == null ? "" : Wmi.S(os, "Caption") + " (build " + Wmi.S(os, "BuildNumber") + ")")).Append("</td></tr>");
        sb.Append("<tr><td class=\"n\">").Append(cs != null && Wmi.B(cs, "PartOfDomain") == true ? "Domain" : "Workgroup").Append("</td><td>").Append(E(cs == null ? "" : Wmi.S(cs, "Domain"))).Append("</td></tr>");
        // When is the time the Result was created, formatted with the current culture. The admin
        // note reflects the process at render time, not at check time.
        sb.Append("<tr><td class=\"n\">Checked</td><td>").Append(res.When.ToString("dddd, MMMM d, yyyy h:mm tt")).Append(" by ").Append(E(Environment.UserDomainName + "\\" + Environment.UserName)).Append(Native.IsAdmin ? "" : " <span class=\"s2\">(not as Administrator - some checks incomplete)</span>").Append("</td></tr></table>");
        // The score tile is coloured by the verdict status through the same "s" plus number class.
        sb.Append("<div class=\"box\"><div class=\"tile\"><span class=\"mut\">Score</span><b class=\"s").Append(res.VerdictStatus).Append("\">").Append(res.Score).Append("% &nbsp;").Append(res.Grade).Append("</b></div>");
        sb.Append("<div class=\"tile\"><span class=\"mut\">Passed</span><b class=\"s1\">").Append(res.Pass).Append("</b></div>");
        sb.Append("<div class=\"tile\"><span class=\"mut\">Need attention</span><b class=\"s2\">").Append(res.Warn).Append("</b></div>");
        sb.Append("<div class=\"tile\"><span class=\"mut\">Failed</span><b class=\"s3\">").Append(res.Fail).Append("</b></div></div>");
        foreach (var grp in res.Checks.GroupBy(c => c.Area)) {
            sb.Append("<table><tr><th colspan=\"3\">").Append(E(grp.Key)).Append("</th></tr>");
            foreach (var c in grp) {
                // Status 0 is labelled MANUAL here, where the on-screen Mark shows no label.
                string lab = c.Status == Status.Good ? "PASS" : c.Status == Status.Warn ? "ATTENTION" : c.Status == Status.Bad ? "FAIL" : "MANUAL";
                sb.Append("<tr><td class=\"st s").Append(c.Status).Append("\">").Append(lab).Append("</td><td class=\"n\">").Append(E(c.Name)).Append("</td><td>").Append(E(c.Result));
                // The fix line is printed only for rows that did not pass and have fix text, so
                // passing rows stay one line.
                if (c.Status != Status.Good && !string.IsNullOrEmpty(c.Fix)) sb.Append("<div class=\"fix\"><b>Fix:</b> ").Append(E(c.Fix)).Append("</div>");
                sb.Append("</td></tr>");
            }
            sb.Append("</table>");
        }
        sb.Append("<table><tr><th colspan=\"2\">Not checkable from a PC - confirm in the dealership's Safeguards file</th></tr>");
        // Each paperwork item gets an empty checkbox character for ticking off on paper.
        foreach (var m in Manual) sb.Append("<tr><td class=\"n\">&#9744; ").Append(E(m[0])).Append("</td><td>").Append(E(m[1])).Append("</td></tr>");
        sb.Append("</table>");
        sb.Append("<div class=\"sig\"><div>Reviewed by (Qualified Individual)</div><div>Date</div></div>");
        // The footer carries the program version read from Program.Version.
        sb.Append("<div class=\"foot\">This report covers technical settings visible on this computer only. It is not legal advice and not a complete Safeguards Rule assessment. ")
          .Append("Generated by MelriVan ").Append(Program.Version).Append(" &middot; Belvelor LLC.</div></body></html>");
        return sb.ToString();
    }
}
}
