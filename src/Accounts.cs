/*
 * Gathers user accounts from three Windows sources and turns them into report rows. The sources
 * are NetUserEnum for local accounts, the registry ProfileList plus WMI for user profiles, and the
 * Security event log for account-creation times. AllUsers joins a local account to its profile by
 * matching "MACHINE\name". It takes the later of the two sign-in times, and it adds a row for each
 * profile that is not local. Overview and Page summarise those merged rows. AddRows reads the
 * sources again and writes a detail block per local account, then one row per non-local profile.
 * Every source read swallows its own exceptions, so a failed source gives an empty list or empty
 * dictionary instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Security.Principal;

namespace MelriVan
{
    // User accounts on this PC: local accounts, administrator group members,
    // Microsoft / Microsoft 365 / Entra ID accounts that have an account on
    // this machine (from their user profiles), and recent sign-ins.
    public static class Accounts
    {
        /// <summary>
        /// Bits tested against USER_INFO_2.flags to find disabled, locked-out, no-password-required
        /// and never-expiring-password accounts.
        /// </summary>
        const uint UF_ACCOUNTDISABLE = 0x0002;
        const uint UF_LOCKOUT = 0x0010;
        const uint UF_PASSWD_NOTREQD = 0x0020;
        const uint UF_DONT_EXPIRE_PASSWD = 0x10000;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetUserEnum(string server, int level, int filter, out IntPtr buf, int prefMax,
                                      out int read, out int total, ref int resume);

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr buf);

        /// <summary>
        /// Field order and types must match the native level-2 record exactly. Marshal.SizeOf of
        /// this struct is the stride used to step through the returned buffer, so any added,
        /// removed or reordered field misreads every entry after the first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct USER_INFO_2
        {
            public string name;
            public string password;
            public uint password_age;
            public uint priv;
            public string home_dir;
            public string comment;
            public uint flags;
            public string script_path;
            public uint auth_flags;
            public string full_name;
            public string usr_comment;
            public string parms;
            public string workstations;
            public uint last_logon;
            public uint last_logoff;
            public uint acct_expires;
            public uint max_storage;
            public uint units_per_week;
            public IntPtr logon_hours;
            public uint bad_pw_count;
            public uint num_logons;
            public string logon_server;
            public uint country_code;
            public uint code_page;
        }

        /// <summary>
        /// One decoded NetUserEnum entry, with the raw Unix-second fields already converted to
        /// local DateTime values.
        /// </summary>
        class Local
        {
            public string Name, FullName, Comment;
            public uint Flags, Priv, BadPw, Logons;
            public DateTime? LastLogon, PwChanged, Expires;
        }

        // Local accounts via NetUserEnum level 2 (also gets the last-logon time and password age).
        static List<Local> LocalUsers()
        {
            var list = new List<Local>();
            try
            {
                IntPtr buf; int read, total; int resume = 0;
                const int FILTER_NORMAL = 2;
                int st = NetUserEnum(null, 2, FILTER_NORMAL, out buf, -1, out read, out total, ref resume);
                if (st != 0 && st != 234) return list; // 234 = ERROR_MORE_DATA (still fine, we only want the first page)
                try
                {
                    // Entries sit back to back in one native buffer, so entry i starts at buf + i
                    // * sz.
                    int sz = Marshal.SizeOf(typeof(USER_INFO_2));
                    for (int i = 0; i < read; i++)
                    {
                        var u = (USER_INFO_2)Marshal.PtrToStructure(IntPtr.Add(buf, i * sz), typeof(USER_INFO_2));
                        var l = new Local
                        {
                            Name = u.name, FullName = u.full_name, Comment = u.comment, Flags = u.flags,
                            Priv = u.priv, BadPw = u.bad_pw_count, Logons = u.num_logons
                        };
                        // A last_logon of 0 leaves LastLogon null, which later prints as "Never".
                        if (u.last_logon > 0) l.LastLogon = Unix(u.last_logon);
                        // password_age is a count of seconds since the password was set, so
                        // subtracting it from now gives the change time. For example, an age of
                        // 86400 gives exactly one day ago.
                        l.PwChanged = DateTime.Now.AddSeconds(-u.password_age);
                        // Both uint.MaxValue and 0 are treated as "no expiry date", so Expires
                        // stays null and AddRows shows no expiry row.
                        if (u.acct_expires != uint.MaxValue && u.acct_expires > 0) l.Expires = Unix(u.acct_expires);
                        list.Add(l);
                    }
                }
                finally { NetApiBufferFree(buf); }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Converts Unix seconds to local time. For example, 86400 becomes 1970-01-02 00:00 UTC and
        /// is then shifted to the local zone.
        /// </summary>
        static DateTime Unix(uint secs)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs).ToLocalTime();
        }

        // Creation dates from the Security log (event 4720 = user account created).
        // Best effort - Windows does not keep a creation date for local accounts, and the
        // Security log only goes back as far as it has not been overwritten.
        static Dictionary<string, DateTime> CreatedEvents()
        {
            var created = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Returns an empty dictionary unless Native.IsAdmin is true, because reading the
            // Security log needs elevated rights. Callers then fall back to profile-folder dates.
            if (!Native.IsAdmin) return created;
            try { ReadCreatedEvents(created); } catch { }
            return created;
        }

        /// <summary>
        /// Kept out of line so that any failure to load the event-log types surfaces when this
        /// method is compiled at its call. That call sits inside the try in CreatedEvents.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ReadCreatedEvents(Dictionary<string, DateTime> d)
        {
            try
            {
                var q = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4720)]]");
                // Reads newest first. Together with the !ContainsKey check below, this keeps the
                // most recent creation time for a name that was created more than once, and the n
                // counter stops after 500 events.
                q.ReverseDirection = true;
                using (var rd = new EventLogReader(q))
                {
                    int n = 0;
                    for (var ev = rd.ReadEvent(); ev != null && n++ < 500; ev = rd.ReadEvent())
                    using (ev)
                    {
                        try
                        {
                            // Takes the first event property as the account name. Events with no
                            // properties or an empty name are skipped.
                            string name = ev.Properties.Count > 0 ? Convert.ToString(ev.Properties[0].Value) : null;
                            if (!string.IsNullOrEmpty(name))
                            { if (ev.TimeCreated.HasValue && !d.ContainsKey(name)) d[name] = ev.TimeCreated.Value; }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// One profile from the registry ProfileList. Account is always filled in Profiles, either
        /// with the translated name or with a fallback text.
        /// </summary>
        class Profile
        {
            public string Sid, Path;
            public string Account;                // DOMAIN\user or user, if it can be looked up
            public DateTime? FirstSignIn, LastSignIn, LastSignOut;
            public bool Loaded;
        }

        // From the user profiles on this PC - this is where 365 / Entra ID accounts show up.
        static List<Profile> Profiles()
        {
            // Builds the set of SIDs whose WMI Win32_UserProfile Loaded value is true. Each
            // profile's Loaded flag below is set by lookup in this set.
            const bool Loaded = true;
            var list = new List<Profile>();
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Wmi.Query("SELECT SID, Loaded FROM Win32_UserProfile"))
                if (Wmi.B(r, "Loaded") == Loaded) loaded.Add(Wmi.S(r, "SID"));

            try
            {
                // Opening the 64-bit view on a 64-bit OS makes a 32-bit process read the real
                // ProfileList instead of the redirected WOW64 view.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                   Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var pl = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (pl == null) return list;
                    foreach (string sid in pl.GetSubKeyNames())
                    {
                        // Real local and domain accounts (S-1-5-21-...) plus Microsoft accounts on this PC.
                        if (!(sid.StartsWith("S-1-5-21-") || sid.StartsWith("S-1-12-1-"))) continue;
                        using (var k = pl.OpenSubKey(sid))
                        {
                            if (k == null) continue;
                            var p = new Profile
                            {
                                Sid = sid,
                                Path = Environment.ExpandEnvironmentVariables(Convert.ToString(k.GetValue("ProfileImagePath") ?? "")),
                            };
                            // Load and unload times are each stored as two DWORD halves of a
                            // FILETIME. FileTime joins them.
                            p.LastSignIn  = FileTime(k, "LocalProfileLoadTimeHigh",   "LocalProfileLoadTimeLow");
                            p.LastSignOut = FileTime(k, "LocalProfileUnloadTimeHigh", "LocalProfileUnloadTimeLow");
                            // The profile folder's creation time is taken as the first sign-in on
                            // this PC.
                            try { if (Directory.Exists(p.Path)) p.FirstSignIn = Directory.GetCreationTime(p.Path); } catch { }
                            try { p.Account = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
                            catch { p.Account = Path.GetFileName(p.Path) + "  (account no longer exists or can't be looked up)"; }
                            p.Loaded = loaded.Contains(sid);
                            list.Add(p);
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        static DateTime? FileTime(RegistryKey k, string hi, string lo)
        {
            try
            {
                object a = k.GetValue(hi), b = k.GetValue(lo);
                if (a == null || b == null) return null;
                // Registry DWORDs come back as int, so each half is cast through uint to drop the
                // sign before joining. For example, a low half read as -2147483648 becomes
                // 0x80000000, not a negative value that would overwrite the high bits.
                long ticks = ((long)(uint)(int)a << 32) | (uint)(int)b;
                if (ticks <= 0) return null;
                return DateTime.FromFileTime(ticks);
            }
            catch { return null; }
        }

        static string When(DateTime? d)
        {
            // A missing date, or one before 1990, yields null instead of text. This covers
            // placeholder or zero timestamps.
            if (!d.HasValue || d.Value.Year < 1990) return null;
            return d.Value.ToString("yyyy-MM-dd h:mm tt") + "  (" + Ago(d.Value) + ")";
        }


        // A human-readable age like "3 days ago", or "in ..." for a time in the future.
        public static string Ago(DateTime d)
        {
            var t = DateTime.Now - d;
            // A future time is mirrored into the past and the " ago" suffix is stripped. For
            // example, a time 3 days ahead gives Now - 3 days, which is "3 days ago" and becomes
            // "in 3 days".
            if (t.TotalSeconds < 0) return "in " + Ago(DateTime.Now + (DateTime.Now - d)).Replace(" ago", "");
            if (t.TotalMinutes < 2) return "just now";
            if (t.TotalHours < 1)   return (int)t.TotalMinutes + " minutes ago";
            if (t.TotalDays < 1)    return (int)t.TotalHours + (t.TotalHours < 2 ? " hour ago" : " hours ago");
            if (t.TotalDays < 2)    return "yesterday";
            if (t.TotalDays < 60)   return (int)t.TotalDays + " days ago";
            // Months use 30.4-day months, so 100 days gives (int)3.29 = "3 months ago". From 730
            // days on, the value is years with one decimal, so 800 days gives "2.2 years ago".
            if (t.TotalDays < 730)  return (int)(t.TotalDays / 30.4) + " months ago";
            return (t.TotalDays / 365.25).ToString("0.#") + " years ago";
        }

        /// <summary>
        /// One merged account row. IsAdmin is the confirmed test used for counts. Admin is display
        /// text that can also read "Possibly - via ..." for domain accounts.
        /// </summary>
        public class UserLine
        {
            public string Name, Kind, Admin;
            public bool IsAdmin, Disabled, SignedInNow;
            public DateTime? LastSignIn, Created;
        }

        // One merged, sortable summary of every account this PC knows about - local accounts plus
        // anyone with a profile here - each with its last sign-in so the newest rises to the top.
        public static List<UserLine> AllUsers()
        {
            // The merge runs inside the delegate passed to Memo.Get under the key "users" with 30.
            // Overview and Page both reach the rows through this same call.
            return Memo.Get("users", 30, delegate()
            {
                var rows = new List<UserLine>();
                var admins = Collect.AdminMembers();
                var adminSet = new HashSet<string>(admins, StringComparer.OrdinalIgnoreCase);
                // Picks Administrators-group members whose name contains "admin" and that are not
                // local to this machine. For example, "CORP\IT Admins" is kept, but
                // "PC1\Administrator" on machine PC1 is not.
                var maybeDomain = admins.Where(delegate(string m) {
                    return m.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0
                        && !m.StartsWith(Environment.MachineName + "\\", StringComparison.OrdinalIgnoreCase);
                }).ToList();   // e.g. a directly-added 'Domain Admins' group - whether the user is in it can only be checked on the domain
                var profiles = Profiles();
                string machine = Environment.MachineName;
                Dictionary<string, DateTime> created;
                // A failure reading creation events leaves an empty dictionary. Created then falls
                // back to the profile's first sign-in.
                try { created = CreatedEvents(); }
                catch { created = new Dictionary<string, DateTime>(); }
                foreach (var u in LocalUsers())
                {
                    var p = profiles.FirstOrDefault(delegate(Profile x) {
                        return x.Account != null && x.Account.Equals(machine + "\\" + u.Name, StringComparison.OrdinalIgnoreCase);
                    });
                    DateTime? last = u.LastLogon;
                    // Uses whichever is later, the NetUserEnum last logon or the profile load
                    // time. Either one may be missing.
                    if (p != null && p.LastSignIn.HasValue && (!last.HasValue || p.LastSignIn > last)) last = p.LastSignIn;
                    bool isAdmin = u.Priv == 2 || adminSet.Contains(machine + "\\" + u.Name);
                    DateTime cs;
                    rows.Add(new UserLine { Name = u.Name, Kind = "Local account", IsAdmin = isAdmin, Admin = isAdmin ? "Yes" : "No",
                        Disabled = (u.Flags & UF_ACCOUNTDISABLE) != 0, LastSignIn = last, SignedInNow = p != null && p.Loaded,
                        Created = created.TryGetValue(u.Name, out cs) ? (DateTime?)cs : (p != null ? p.FirstSignIn : null) });
                }
                // Every profile whose account is not "MACHINE\...", which includes profiles whose
                // SID could not be translated.
                foreach (var p in profiles.Where(delegate(Profile x) { return x.Account == null || !x.Account.StartsWith(machine + "\\", StringComparison.OrdinalIgnoreCase); }))
                {
                    string acc = p.Account ?? p.Sid;
                    // An S-1-12-1- SID is classed as Entra ID first. A "MicrosoftAccount\" name
                    // comes next, and anything else is called a domain account.
                    string kind = p.Sid.StartsWith("S-1-12-1-") ? "Microsoft 365 / Entra ID account"
                                : acc.StartsWith("MicrosoftAccount\\", StringComparison.OrdinalIgnoreCase) ? "Microsoft account" : "Domain account";
                    bool isAdmin = adminSet.Contains(acc);
                    // A non-Microsoft account not directly in the group is marked "Possibly"
                    // whenever a domain admin-like group is a member. Such an account still counts
                    // as IsAdmin = false.
                    string adm = isAdmin ? "Yes" : (maybeDomain.Count > 0 && kind != "Microsoft account" ? "Possibly - via " + string.Join(", ", maybeDomain.ToArray()) : "No");
                    rows.Add(new UserLine { Name = acc, Kind = kind, IsAdmin = isAdmin, Admin = adm,
                        LastSignIn = p.LastSignIn ?? p.FirstSignIn, SignedInNow = p.Loaded, Created = p.FirstSignIn });
                }
                return rows;
            });
        }

        // Short summary for the Accounts category row.
        public static Tuple<string, int> Overview()
        {
            var rows = AllUsers();
            int admins = rows.Count(delegate(UserLine u) { return u.IsAdmin && !u.Disabled; });
            // Stale means enabled, with a known last sign-in more than 90 days ago. Accounts that
            // never signed in are not counted.
            int stale = rows.Count(delegate(UserLine u) { return !u.Disabled && u.LastSignIn.HasValue && (DateTime.Now - u.LastSignIn.Value).TotalDays > 90; });
            string text = rows.Count(delegate(UserLine u) { return !u.Disabled; }) + " active accounts, " + admins + " administrator" + (admins == 1 ? "" : "s") +
                          (stale > 0 ? ", " + stale + " not used in 90+ days" : "");
            // The row warns when there are more than two enabled administrators or any stale
            // account.
            return Tuple.Create(text, (admins > 2 || stale > 0) ? Status.Warn : Status.None);
        }

        public static RowList Page()
        {
            var r = new RowList();
            // One combined, sortable view of everyone on this PC - local accounts and
            // anyone who has signed in here - with who they are, admin access, last sign-in and when they were created.
            var all = AllUsers();
            r.G("At a glance");
            int admins = all.Count(delegate(UserLine u) { return u.IsAdmin && !u.Disabled; });
            r.Add("Accounts", (all.Count(delegate(UserLine u) { return !u.Disabled; })) + " active" +
                (all.Any(delegate(UserLine u) { return u.Disabled; }) ? ", " + all.Count(delegate(UserLine u) { return u.Disabled; }) + " disabled" : ""), Status.None);
            r.Add("Administrators", admins + (admins == 1 ? " account" : " accounts") +
                (admins > 0 ? ": " + string.Join(", ", all.Where(delegate(UserLine u) { return u.IsAdmin && !u.Disabled; }).Select(delegate(UserLine u) { return u.Name; }).ToArray()) : ""), admins > 2 ? Status.Warn : Status.None,
                "Accounts with full control of this PC. Day-to-day work should be done with a standard account; fewer administrators means less damage if one account is compromised.");
            // The newest known sign-in across all rows. Rows with no date are excluded, so there
            // is no line when nobody has one.
            var latest = all.Where(delegate(UserLine u) { return u.LastSignIn.HasValue; }).OrderByDescending(delegate(UserLine u) { return u.LastSignIn; }).FirstOrDefault();
            if (latest != null) r.Add("Most recent sign-in", latest.Name + "  -  " + When(latest.LastSignIn), Status.None);
            var now = all.Where(delegate(UserLine u) { return u.SignedInNow; }).Select(delegate(UserLine u) { return u.Name; }).ToList();
            if (now.Count > 0) r.Add("Signed in right now", string.Join(", ", now.ToArray()), Status.Good);
            r.G("All users (most recent sign-in first)");
            // Enabled accounts come first because false sorts before true, then newest sign-in
            // first. Rows with no sign-in sort last through DateTime.MinValue.
            foreach (var u in all.OrderBy(delegate(UserLine x) { return x.Disabled; })
                                 .ThenByDescending(delegate(UserLine x) { return x.LastSignIn.HasValue ? x.LastSignIn.Value : DateTime.MinValue; }))
            {
                var parts = new List<string>();
                // The label comes from IsAdmin first. Only non-admins can show the "Possibly"
                // domain-group hint.
                parts.Add(u.IsAdmin ? "ADMINISTRATOR" : (u.Admin.StartsWith("Possibly") ? "admin via domain group?" : "standard user"));
                parts.Add(u.LastSignIn.HasValue ? "last signed in " + u.LastSignIn.Value.ToString("yyyy-MM-dd h:mm tt") + " (" + Ago(u.LastSignIn.Value) + ")" : "never signed in");
                if (u.SignedInNow) parts.Add("signed in now");
                if (u.Disabled) parts.Add("disabled");
                // Yellow only for enabled accounts whose last sign-in is over 90 days old. This is
                // the same rule as the stale count in Overview.
                int sev = u.Disabled ? Status.None : (u.LastSignIn.HasValue && (DateTime.Now - u.LastSignIn.Value).TotalDays > 90 ? Status.Warn : Status.None);
                r.Add(u.Name, string.Join("  -  ", parts.ToArray()), sev,
                    u.Name + "\nType: " + u.Kind + "\nAdministrator: " + u.Admin +
                    "\nLast signed in: " + (u.LastSignIn.HasValue ? When(u.LastSignIn) : "never") +
                    (u.Created.HasValue ? "\nCreated / first used: " + When(u.Created) : "") +
                    (u.Disabled ? "\nThis account is disabled and can't sign in." : "") +
                    "\n\nYellow = an enabled account nobody has used in over 90 days. Unused accounts are a common way in for attackers - disable or remove them." +
                    (u.Admin.StartsWith("Possibly") ? "\n\nThis domain account isn't directly in the Administrators group, but a domain group is. Whether this person is a member of that group can only be checked on the domain controller." : ""));
            }

            r.G("Administrators group members");
            foreach (string m in Collect.AdminMembers())
                r.Add("Member", m, Status.None, "An account or group listed in this PC's local Administrators group - everyone in it has full control of the PC.");

            // The per-account detail sections are appended after the summary groups.
            AddRows(r);
            return r;
        }

        // Appends local accounts, administrator group, and domain / 365 profiles to a page.
        public static void AddRows(RowList r)
        {
            // Starts empty so a failure still leaves a usable dictionary, and every account then
            // reports "Not recorded".
            var created = new Dictionary<string, DateTime>();

            try { created = CreatedEvents(); }
            catch { }

            var profiles = Profiles();
            string machine = Environment.MachineName;

            // Enabled accounts first, then alphabetical by name within each group.
            foreach (var u in LocalUsers().OrderBy(delegate(Local x) { return (x.Flags & UF_ACCOUNTDISABLE) != 0; })
                                        .ThenBy(delegate(Local x) { return x.Name; }))
            {
                bool disabled = (u.Flags & UF_ACCOUNTDISABLE) != 0;
                r.G("Local account: " + u.Name + (disabled ? "  (disabled)" : ""));
                r.Add("Full name", u.FullName);
                r.Add("Account type", u.Priv == 2 ? "Administrator" : (u.Priv == 1 ? "Standard user" : "Guest"), Status.None,
                    "Administrator accounts can install software and change any setting. Day-to-day use of a standard account is safer.");
                // Disabled takes precedence over locked out. A locked-out enabled account is Bad,
                // and an enabled unlocked account is Good.
                r.Add("Status", disabled ? "Disabled" : ((u.Flags & UF_LOCKOUT) != 0 ? "LOCKED OUT (too many wrong passwords)" : "Enabled"),
                    disabled ? Status.None : ((u.Flags & UF_LOCKOUT) != 0 ? Status.Bad : Status.Good));

                var p = profiles.FirstOrDefault(delegate(Profile x) {
                    return x.Account != null && x.Account.Equals(machine + "\\" + u.Name, StringComparison.OrdinalIgnoreCase);
                });
                DateTime cd;
                // The creation date comes only from the Security log here. The profile-folder date
                // is shown separately as "First signed in".
                if (created.TryGetValue(u.Name, out cd))
                    r.Add("Created", When(cd), Status.None, "When this account was created, from the 'user account created' entry (event 4720) in the Windows Security log.");
                else
                    r.Add("Created", "Not recorded" + (Native.IsAdmin ? " (the Security log no longer has the creation event)" : " - run as Administrator to check the Security log"), Status.None,
                        "Windows doesn't keep a creation date for local accounts. MelriVan looks for the 'user account created' event (4720) in the Security log, but older events get overwritten as the log fills up. See 'First signed in' for when the account was first used.");
                if (p != null)
                    r.Add("First signed in", When(p.FirstSignIn), Status.None, "When this account's profile folder (" + p.Path + ") was created - the first time someone signed in with it on this PC.");

                var last = u.LastLogon;
                // Same later-of-two rule as in AllUsers, so both views agree on the last sign-in.
                if (p != null && p.LastSignIn.HasValue && (!last.HasValue || p.LastSignIn > last)) last = p.LastSignIn;
                int sev = Status.None; if (!disabled && last.HasValue && (DateTime.Now - last.Value).TotalDays > 90) sev = Status.Warn;
                // A disabled account or one with a date uses sev. An enabled account that never
                // signed in stays neutral, since sev is only raised when a date exists.
                r.Add("Last signed in", last.HasValue ? When(last) : "Never", disabled || last.HasValue ? sev : Status.None,
                    "The last time this account signed in on this PC. Enabled accounts nobody has used in 90+ days are worth reviewing - unused accounts are a common way in for attackers.");
                if (p != null && p.LastSignOut.HasValue) r.Add("Last signed out", When(p.LastSignOut));
                if (p != null && p.Loaded) r.Add("Signed in right now", "Yes", Status.Good);
                if (u.Logons > 0) r.Add("Number of sign-ins", u.Logons.ToString("N0"));

                bool noExpire = (u.Flags & UF_DONT_EXPIRE_PASSWD) != 0;
                // Warns when an enabled account's password is over 365 days old, with the age
                // computed from password_age in LocalUsers.
                int pwSev = Status.None; if (!disabled && u.PwChanged.HasValue && (DateTime.Now - u.PwChanged.Value).TotalDays > 365) pwSev = Status.Warn;
                r.Add("Password last changed", When(u.PwChanged), pwSev, "When this account's password was last set or changed. Over a year old on an active account is worth changing.");
                r.Add("Password expires", noExpire ? "Never" : "Follows the PC's password policy");
                // Flagged only for enabled accounts, because a disabled account can't sign in
                // anyway.
                if ((u.Flags & UF_PASSWD_NOTREQD) != 0 && !disabled)
                    r.Add("Password required", "No - this account may have a blank password", Status.Bad);
                if (u.Expires.HasValue)
                    r.Add("Account expires", When(u.Expires), u.Expires < DateTime.Now ? Status.Bad : Status.None);
                // Five or more failed attempts since the last successful sign-in turn the row
                // yellow. Fewer are shown neutral.
                if (u.BadPw > 0) r.Add("Wrong password attempts", u.BadPw.ToString(), u.BadPw >= 5 ? Status.Warn : Status.None,
                    "Failed sign-in attempts since the last successful sign-in. A high number can mean someone is guessing the password.");
                r.Add("Description", u.Comment);
            }

            // Domain / Microsoft 365 (Entra ID) accounts that have ever signed in here.
            var others = profiles.Where(delegate(Profile p) { return p.Account == null || !p.Account.StartsWith(machine + "\\", StringComparison.OrdinalIgnoreCase); })
                                 .OrderByDescending(delegate(Profile p) { return p.LastSignIn ?? p.FirstSignIn ?? DateTime.MinValue; }).ToList();
            if (others.Count > 0)
            {
                r.G("Domain / Entra ID accounts that have signed in to this PC");
                foreach (var p in others)
                {
                    var parts = new List<string>();
                    if (p.Loaded) parts.Add("signed in now");
                    if (p.LastSignIn.HasValue) parts.Add("last signed in " + p.LastSignIn.Value.ToString("yyyy-MM-dd") + " (" + Ago(p.LastSignIn.Value) + ")");
                    if (p.FirstSignIn.HasValue) parts.Add("first signed in " + p.FirstSignIn.Value.ToString("yyyy-MM-dd"));
                    // A profile with no dates at all is still listed as "profile present". Loaded
                    // profiles are marked Good.
                    r.Add(p.Account, parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "profile present", p.Loaded ? Status.Good : Status.None,
                        p.Account + "\nProfile folder: " + p.Path + "\nSID: " + p.Sid +
                        (p.FirstSignIn.HasValue ? "\nFirst signed in: " + When(p.FirstSignIn) : "") +
                        (p.LastSignIn.HasValue ? "\nLast signed in: " + When(p.LastSignIn) : "") +
                        (p.LastSignOut.HasValue ? "\nLast signed out: " + When(p.LastSignOut) : "") +
                        "\n\nThese are network (domain), Microsoft Entra ID / Microsoft 365 or Microsoft accounts that have a profile on this PC. Dates come from the profile folder and Windows' profile list.");
                }
            }
        }
    }
}
