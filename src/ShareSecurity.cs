/*
 * Audits Windows file sharing on the local PC: shared folders with their share and NTFS
 * permissions, SMB protocol and signing settings, anonymous-access registry values, file and
 * printer sharing firewall rules, mapped drives and saved credential targets. Build does all the
 * querying in one pass through WMI, the registry and cmdkey, filling a RowList of detail rows and
 * a List of Finding objects. Page returns the rows, and FindingsOnly returns the findings cached
 * through Memo. For each share, ParseSddl, RightsLevel and IsBroad rate the share permissions,
 * NtfsBroadWrite rates the folder's own ACL, and the two levels together decide the finding. The
 * rendered list holds a summary row, then the findings sorted by severity, then the detail rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace MelriVan {
    // Shared folders and who else is touching them. Two findings are the big ones:
    //   - A share that gives Everyone (or similar broad groups) write or full control.
    //   - SMBv1 enabled: the protocol behind WannaCry and NotPetya.
    public static class ShareSecurity {
        /// <summary>
        /// One reported problem. Build sets Title, Detail, Fix and a Severity taken from the Status
        /// values, and the page joins Detail and Fix into a "What's wrong / How to fix" text.
        /// </summary>
        public class Finding { public string Title, Detail, Fix, Link; public int Severity; }

        // Does this principal name mean "everybody including strangers"?
        public static bool IsBroad(string who) {
            // Null or empty names count as not broad. The name is lowered first, so the test
            // ignores case, and it matches both bare and qualified group names. "BUILTIN\Users"
            // and "Users" both return true, while "Administrators" or "SYSTEM" return false.
            if (string.IsNullOrEmpty(who)) return false;
            string w = who.ToLowerInvariant();
            return w == "everyone" || w == "anonymous" || w == "guests" ||
                   w == "authenticated users" || w == "users" || w == "domain users" ||
                   w == "network users" || w == "domain guests" ||
                   w.EndsWith("\\everyone") || w.EndsWith("\\users") || w.EndsWith("\\domain users") ||
                   w.EndsWith("\\authenticated users") || w.EndsWith("\\guests") || w.EndsWith("\\anonymous logon");
        }

        // SMB security descriptors are SDDL: "D:(A;;FA;;;WD)" = Allow, Full, Everyone.
        // Only the DACL is parsed - the SACL (auditing) isn't something anyone needs shown here.
        public class Ace { public string Who; public bool Allow; public int Level; }

        /// <summary>
        /// Maps the SDDL SID aliases to display names, and ParseSddl tries this table first. The
        /// Everyone, Anonymous and Guests names produced here are the exact strings Build compares
        /// against for its read-only warning.
        /// </summary>
        private static readonly Dictionary<string, string> SidAbbrev = new Dictionary<string, string> {
            {"WD","Everyone"}, {"AN","Anonymous"}, {"BG","Guests"}, {"AU","Authenticated Users"},
            {"BU","Users"}, {"DU","Domain Users"}, {"BA","Administrators"}, {"SY","SYSTEM"},
            {"CO","Creator Owner"}, {"IU","Interactive users"}, {"NU","Network users"},
            {"DG","Domain Guests"}, {"DA","Domain Admins"}, {"PU","Power Users"}
        };
        /// <summary>
        /// Used for ACEs written with a full SID string instead of an alias. A SID missing from
        /// both tables goes on to account lookup in ParseSddl.
        /// </summary>
        private static readonly Dictionary<string, string> WellKnownSids = new Dictionary<string, string> {
            {"S-1-1-0","Everyone"}, {"S-1-5-7","Anonymous"}, {"S-1-5-32-546","Guests"},
            {"S-1-5-11","Authenticated Users"}, {"S-1-5-32-545","Users"},
            {"S-1-5-32-544","Administrators"}, {"S-1-5-18","SYSTEM"}, {"S-1-5-2","Network users"},
            {"S-1-5-4","Interactive users"}
        };

        public static List<Ace> ParseSddl(string sddl) {
            var list = new List<Ace>();
            // A null or empty descriptor gives an empty list, and Build then shows no
            // share-permissions row for that share.
            if (string.IsNullOrEmpty(sddl)) return list;
            // The DACL starts at "D:". When there is none, the whole string is scanned, so a bare
            // list of ACEs still parses.
            int d = sddl.IndexOf("D:", StringComparison.Ordinal);
            string dacl = d >= 0 ? sddl.Substring(d) : sddl;
            // Everything from a following SACL ("S:") on is cut off, so audit entries are never
            // read as permissions. Example: "D:(A;;FA;;;WD)S:(AU;...)" keeps only
            // "D:(A;;FA;;;WD)".
            int s = dacl.IndexOf("S:", StringComparison.Ordinal);
            if (s > 0) dacl = dacl.Substring(0, s);
            // Each ACE is six semicolon-separated fields in parentheses, and groups 1, 3 and 6 are
            // the type, rights and SID. An entry with another field count doesn't match and is
            // skipped. Example: "(A;;FA;;;WD)" gives type "A", rights "FA" and SID "WD".
            foreach (Match m in Regex.Matches(dacl, @"\(([^;)]*);([^;)]*);([^;)]*);([^;)]*);([^;)]*);([^;)]*)\)")) {
                string type = m.Groups[1].Value, rights = m.Groups[3].Value, sid = m.Groups[6].Value;
                if (type != "A" && type != "D") continue;      // skip audit / unknown entries
                string who;
                // The SID is looked up as an alias first, then in the full-SID table. Only when
                // both miss is it translated to an account name.
                if (!SidAbbrev.TryGetValue(sid, out who) && !WellKnownSids.TryGetValue(sid, out who)) {
                    who = sid;
                    // If translation throws, the empty catch leaves the raw SID string as the
                    // name. IsBroad never matches such a string, so that entry can't count as
                    // broad.
                    try { who = new System.Security.Principal.SecurityIdentifier(sid).Translate(typeof(System.Security.Principal.NTAccount)).Value; }
                    catch { }
                }
                // Continuing the example, "(A;;FA;;;WD)" becomes Who "Everyone", Allow true and
                // Level 3. Deny ACEs are kept with Allow false, but every check in Build filters
                // on Allow, so they never lower a level.
                list.Add(new Ace { Who = who, Allow = (type == "A"), Level = RightsLevel(rights) });
            }
            return list;
        }

        // 0 none, 1 read/browse, 2 write, 3 full.
        public static int RightsLevel(string r) {
            // Empty rights give level 0. Two encodings arrive here: a hex access mask prefixed
            // "0x", and SDDL rights letters. Both end on the same 0-3 scale.
            if (string.IsNullOrEmpty(r)) return 0;
            if (r.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                // An unparseable hex mask also gives 0 instead of throwing.
                long f; if (!long.TryParse(r.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out f)) return 0;
                const long GA = 0x10000000, FA = 0x001F01FCL;     // GENERIC_ALL / SMB FILE_ALL_ACCESS
                // Level 3 needs either the GA bit alone or every bit of FA. Example: 0x1F01FF
                // contains all of 0x1F01FC, so it returns 3.
                if ((f & GA) != 0 || (f & FA) == FA) return 3;
                // Any one of these four bits makes a mask write level. Every other mask counts as
                // read, even one without read bits. Example: 0x120089 has none of the four bits
                // and isn't a superset of FA, so it returns 1.
                if ((f & 0x40000000) != 0 || (f & 0x2) != 0 || (f & 0x4) != 0 || (f & 0x10000) != 0) return 2;
                return 1;
            }
            // Letter rights are tested as substrings, tier by tier, so the highest matching tier
            // wins. "FA" gives 3 even when write letters are also present.
            if (r.Contains("FA") || r.Contains("GA")) return 3;
            // Any string containing one of these codes, such as "WD" or "SD", returns 2. A string
            // with none of them, such as "FR", returns 1.
            if (r.Contains("FW") || r.Contains("GW") || r.Contains("WD") || r.Contains("DC") || r.Contains("SD")) return 2;
            return 1;
        }
        /// <summary>
        /// Values of 3 or more read as full control. Every value below 2, including 0, reads as
        /// Read.
        /// </summary>
        private static string LevelText(int l) { return l >= 3 ? "Full control" : (l == 2 ? "Change (read and write)" : "Read"); }

        // The NTFS side of the same share. Network users get the MORE RESTRICTIVE of the
        // share permissions and the file permissions, so a share granting Everyone rights
        // still isn't the whole story - this is.
        private static int NtfsBroadWrite(string path, out string who) {
            // Returns -1 when the path is empty, the folder is missing or reading its ACL throws.
            // Otherwise it returns the highest level any broad principal is allowed, with who
            // naming that principal. Build treats -1 as "couldn't check", which is different from
            // 0.
            who = null;
            try {
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return -1;
                // Only the access section is requested, since only allow rules are read below.
                DirectorySecurity ds = Directory.GetAccessControl(path, AccessControlSections.Access);
                int worst = 0;
                // Both explicit and inherited rules are included, because inherited grants apply
                // to network users just like explicit ones. Identities come back as account names,
                // so IsBroad can match them.
                foreach (FileSystemAccessRule ar in ds.GetAccessRules(true, true, typeof(NTAccount))) {
                    // Deny rules are skipped, so a deny entry for Everyone does not lower the
                    // result.
                    if (ar.AccessControlType != AccessControlType.Allow) continue;
                    string rid = ar.IdentityReference.Value;
                    if (!IsBroad(rid)) continue;
                    FileSystemRights rt = ar.FileSystemRights;
                    // Only Allow rules for broad principals count. Full control gives 3, any
                    // write or delete bit of Modify gives 2, and read-only (Read & Execute, whose
                    // bits Modify also holds) gives 0, because this measures write exposure only.
                    int lvl = (rt & FileSystemRights.FullControl) == FileSystemRights.FullControl ? 3
                            : (rt & (FileSystemRights.Modify & ~FileSystemRights.ReadAndExecute)) != 0 ? 2 : 0;
                    // The comparison is strictly greater, so on a tie the first principal seen
                    // keeps the name. This method never produces level 1, and with no broad write
                    // rule it returns 0 with who left null.
                    if (lvl > worst) { worst = lvl; who = rid; }
                }
                return worst;
            } catch { return -1; }
        }

        // Paths that expose far too much when shared as a whole.
        private static bool SensitivePath(string path, out string why) {
            // why is set only when the method returns true, and Build places it in the finding
            // title.
            why = null;
            if (string.IsNullOrEmpty(path)) return false;
            // Trailing backslashes are removed first, so "D:\" and "D:" compare the same.
            string p = path.TrimEnd('\\');
            // Example: "D:\" becomes "D:", matches the drive-letter pattern, and gives "an entire
            // drive (D:\)".
            if (Regex.IsMatch(p, @"^[A-Za-z]:$")) { why = "an entire drive (" + p + "\\)"; return true; }
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            // The Users folder is taken as the parent of the current profile, so C:\Users\name
            // gives C:\Users. The literal C:\Users is used only when that parent comes back null.
            string users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users";
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\');
            if (p.Equals(win, StringComparison.OrdinalIgnoreCase)) { why = "the Windows folder"; return true; }
            if (p.Equals(users.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { why = "the Users folder (everyone's documents, desktop and browser data)"; return true; }
            // A direct child of the Users folder counts as a whole profile. With C:\Users,
            // "C:\Users\name" splits into three parts and matches, while "C:\Users\name\Documents"
            // splits into four and does not.
            if (p.StartsWith(users.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) && p.Split('\\').Length <= 3) { why = "a user's entire profile folder"; return true; }
            if (p.Equals(pf, StringComparison.OrdinalIgnoreCase)) { why = "the Program Files folder"; return true; }
            // Folders below Windows or Program Files are not flagged, since those two tests use
            // exact equality.
            return false;
        }

        /// <summary>
        /// Lists each matching ACE as "name: level text", separated by commas, and returns an empty
        /// string when none match. Example: Everyone at level 1 and Administrators at level 3 give
        /// "Everyone: Read, Administrators: Full control".
        /// </summary>
        private static string Who(List<Ace> aces, Func<Ace, bool> pred) {
            var names = aces.Where(pred).Select(a => a.Who + ": " + LevelText(a.Level)).ToArray();
            return string.Join(", ", names);
        }

        /// <summary>
        /// Runs the full scan on every call and throws the findings away.
        /// </summary>
        public static RowList Page() { List<Finding> f; return Build(out f); }
        public static List<Finding> FindingsOnly() {
            // Findings are cached through Memo under the "shares" key, so repeated callers can
            // reuse one scan instead of rerunning every query. The page rows from that scan are
            // discarded.
            return Memo.Get("shares", 30, delegate { List<Finding> f; Build(out f); return f; });
        }

        // One enumeration, two consumers - the page and the findings list read the
        // same data. The findings come back through `findings`.
        private static RowList Build(out List<Finding> findings) {
            // shareRows collects the detail rows for shares, sessions, settings and drives, while
            // findings gathers the problems. list receives only the summary and the sorted
            // findings, and the detail rows are appended after them at the end.
            findings = new List<Finding>();
            RowList list = new RowList();
            string ns = @"root\Microsoft\Windows\SMB";

            // The SMB namespace class supplies the security descriptor, connection count and
            // encryption flag for each share.
            var shares = Wmi.Query(ns, "SELECT Name, Path, Description, EncryptData, FolderEnumerationMode, CurrentUsers, SecurityDescriptor, Special, ShareType FROM MSFT_SmbShare");
            bool hasSmb = shares.Count > 0;
            // When that query returns nothing, Win32_Share is used instead. It has no security
            // descriptor, so every later share-permission check sees an empty ACE list. hasSmb
            // also decides which type and flag properties are read below.
            var rawShares = hasSmb ? shares : Wmi.Query("SELECT Name, Path, Description, Type FROM Win32_Share");

            int userShares = 0;
            var shareRows = new RowList();
            shareRows.G("Shared folders on this PC");
            foreach (var sh in rawShares) {
                string name = Wmi.S(sh, "Name") ?? string.Empty;
                string path = Wmi.S(sh, "Path");
                // With the fallback class, the built-in flag comes from the high bit of Type.
                bool special = hasSmb ? (Wmi.B(sh, "Special") == true) : ((Wmi.L(sh, "Type") & 0x80000000L) != 0);
                // A share counts as built-in when it is flagged special, or when it is named IPC$,
                // ADMIN$, print$ or a single drive letter plus $. Other hidden names, such as
                // "Data$", are still checked like any user share.
                if (special || (name.EndsWith("$") && (name == "IPC$" || name == "ADMIN$" || name == "print$" || Regex.IsMatch(name, @"^[A-Z]\$$")))) {
                    shareRows.Add(name, (path ?? string.Empty) + "   (built-in administrative share - only administrators can use it)", Status.None,
                        "Windows creates C$, ADMIN$ and IPC$ automatically so administrators and management tools (RMM, backup, deployment) can reach the PC. They require administrator credentials and are normal.");
                    // Built-in shares are listed, but they produce no findings and don't count
                    // toward userShares.
                    continue;
                }
                // A printer share has ShareType 1 on MSFT_SmbShare and Type 1 on Win32_Share.
                // print$ is named here too because it may not carry ShareType 1. The special-share
                // test above skips it before this point only when its flag is set.
                if (Wmi.L(sh, hasSmb ? "ShareType" : "Type") == 1 || name.Equals("print$", StringComparison.OrdinalIgnoreCase)) {
                    // Printer shares likewise skip the permission checks and aren't counted.
                    shareRows.Add(name, "Printer share", Status.None); continue;
                }
                // userShares later decides whether the no-shares row appears and whether
                // unrequired signing is a warning.
                userShares++;
                shareRows.G(@"Share: \\" + Environment.MachineName + @"\" + name);
                shareRows.Add("Folder", path);
                if (!string.IsNullOrEmpty(Wmi.S(sh, "Description"))) shareRows.Add("Description", Wmi.S(sh, "Description"));
                long shareConns = Wmi.L(sh, "CurrentUsers");
                // The live connection count is shown only with SMB data, because the fallback
                // query doesn't fetch CurrentUsers.
                if (hasSmb) shareRows.Add("Connected right now", shareConns == 0 ? "Nobody" : (shareConns + (shareConns == 1 ? " connection" : " connections")), Status.None);

                // Without SMB data the ACE list is empty, so no share-permissions row is added.
                var aces = hasSmb ? ParseSddl(Wmi.S(sh, "SecurityDescriptor")) : new List<Ace>();
                if (aces.Count > 0) shareRows.Add("Share permissions", Who(aces, a => a.Allow),
                    Status.None, "Who can reach this folder over the network, and how much they can do. The folder's own file permissions can restrict this further.");

                // broad is the highest Allow level held by any broad principal. Example: Everyone
                // at Read plus Administrators at Full gives 1, because Administrators isn't broad.
                // With no broad Allow ACE, broad is 0 with SMB data and -1 without, so the
                // fallback path never raises share-permission findings.
                int broad = aces.Where(a => a.Allow && IsBroad(a.Who)).Select(a => (int?)a.Level).DefaultIfEmpty(hasSmb ? 0 : -1).Max() ?? (hasSmb ? 0 : -1);
                // fileLevel is -1 when the folder couldn't be checked, 0 when no broad principal
                // can write, and 2 or 3 otherwise. The folder-permissions row appears only when
                // the check ran.
                string whoWide; int fileLevel = NtfsBroadWrite(path, out whoWide);
                if (fileLevel >= 0)
                    shareRows.Add("Folder permissions", fileLevel == 0 ? "Only specific users/groups can change files" : (whoWide + " can " + (fileLevel >= 3 ? "fully control" : "change") + " files"),
                        fileLevel > 0 ? Status.Warn : Status.Good, "The folder's NTFS file permissions. Network users get whichever is MORE restrictive: these or the share permissions.");

                string unc = @"\\" + Environment.MachineName + @"\" + name;
                // The serious finding needs broad write on both sides, since network users get the
                // more restrictive of the share and folder permissions.
                if (broad >= 2 && fileLevel >= 2) {
                    findings.Add(new Finding { Severity = Status.Bad,
                        Title = unc + " - anyone on the network can change or delete files",
                        Detail = "Both the share permissions (" + Who(aces, a => a.Allow && IsBroad(a.Who)) + ") and the folder permissions (" + whoWide + ") allow broad write access. Any infected PC on the network - ransomware in particular - can encrypt or delete everything in " + path + ".",
                        Fix = "Remove Everyone/Users from the share's 'Change' and 'Full Control' permissions (right-click the folder > Properties > Sharing > Advanced Sharing > Permissions) and grant write access only to the people or group who need it." });
                } else if (broad >= 2 && fileLevel < 0) {
                    // The share grants broad write but the folder couldn't be checked, so this is
                    // only a warning. When the program isn't elevated, the fix adds a hint to run
                    // as administrator.
                    findings.Add(new Finding { Severity = Status.Warn, Title = unc + " - share allows broad write access",
                        Detail = "The share permissions give " + Who(aces, a => a.Allow && IsBroad(a.Who)) + ". MelriVan couldn't read the folder's own permissions to see whether they block it.",
                        Fix = "Grant write access only to the specific people or group who need it." + (Native.IsAdmin ? string.Empty : " Run MelriVan as Administrator to check the folder permissions too.") });
                } else if (broad >= 1) {
                    // Reached when broad is at least 1 and neither branch above fired. That
                    // includes a share granting Everyone Change while the folder blocks broad
                    // writes (broad 2, fileLevel 0). Only the exact names Everyone, Anonymous and
                    // Guests raise this warning; Users or Authenticated Users at read level raise
                    // none.
                    if (aces.Any(a => a.Allow && (a.Who == "Everyone" || a.Who == "Anonymous" || a.Who == "Guests")))
                        findings.Add(new Finding { Severity = Status.Warn, Title = unc + " - readable by Everyone",
                            Detail = "Anyone who can reach this PC on the network can read the files in " + path + ".",
                            Fix = "If the files aren't meant for everyone, replace Everyone with the specific users or group in the share permissions." });
                }

                string why;
                // The sensitive-folder check runs for every user share, whatever its permissions.
                if (SensitivePath(path, out why))
                    findings.Add(new Finding { Severity = Status.Bad, Title = unc + " shares " + why,
                        Detail = "Sharing " + why + " exposes far more than intended - system files, other users' documents, saved browser data.",
                        Fix = "Stop sharing it and share only the specific folder that's needed." });

                if (hasSmb) {
                    // Only an encryption flag that is explicitly on adds a row; off or unknown
                    // shows nothing.
                    var encrypt = Wmi.B(sh, "EncryptData"); if (encrypt == true) shareRows.Add("Encryption", "On (SMB 3 encryption required)", Status.Good);
                }
            }
            // The heading is added again so that the no-shares row sits under its own heading
            // after any built-in or printer rows.
            if (userShares == 0) { shareRows.G("Shared folders on this PC"); shareRows.Add("Your shares", "This PC isn't sharing any folders (apart from the built-in admin shares)", Status.Good); }

            // Connections and sessions right now
            var sessions = Wmi.Query(ns, "SELECT ClientComputerName, ClientUserName, NumOpens, Dialect, SecondsExists FROM MSFT_SmbSession");
            // The sessions are also passed to AddSmbVersions to report the dialects in use, so the
            // query runs even when no session rows are shown.
            if (sessions.Count > 0) {
                shareRows.G("Connected to this PC right now (" + sessions.Count + ")");
                // Connection age is rebuilt as a time SecondsExists seconds before now and passed
                // to Accounts.Ago, with its " ago" suffix removed.
                foreach (var ss in sessions)
                    shareRows.Add(Wmi.S(ss, "ClientUserName") ?? "?", "from " + Wmi.S(ss, "ClientComputerName") + "  -  SMB " + Wmi.S(ss, "Dialect") + "  -  " + Wmi.L(ss, "NumOpens") + " open files  -  connected " + Accounts.Ago(DateTime.Now.AddSeconds(-Wmi.L(ss, "SecondsExists"))).Replace(" ago", string.Empty), Status.None,
                        "A user or computer currently connected to this PC's shares. Unknown users or computers here are worth investigating.");
            }

            // SMB server configuration
            var srv = Wmi.First(ns, "SELECT EnableSMB1Protocol, EnableSMB2Protocol, RequireSecuritySignature, EnableSecuritySignature, EncryptData, RejectUnencryptedAccess FROM MSFT_SmbServerConfiguration");
            // Either configuration object may be null, and the matching block below is then
            // skipped.
            var cli = Wmi.First(ns, "SELECT RequireSecuritySignature, EnableInsecureGuestLogons, EnableSecuritySignature FROM MSFT_SmbClientConfiguration");
            // extra is the same RowList object as shareRows, so the settings rows follow the share
            // and session rows.
            var extra = shareRows;
            extra.G("SMB version (file sharing protocol)");
            // The version rows go in ahead of the settings rows.
            AddSmbVersions(extra, srv, sessions);
            extra.G("File sharing settings");
            if (srv != null) {
                bool smb1 = Wmi.B(srv, "EnableSMB1Protocol") == true;
                extra.Add("SMBv1 server (old protocol)", smb1 ? "ENABLED" : "Disabled", smb1 ? Status.Bad : Status.Good, "SMB version 1 is the 1980s-era file sharing protocol that the WannaCry and NotPetya worms spread through.");
                // SMBv1 being on gives both a red settings row and a serious finding.
                if (smb1) findings.Add(new Finding { Severity = Status.Bad, Title = "SMBv1 is enabled",
                    Detail = "This PC accepts connections using SMB version 1 - the insecure protocol used by the WannaCry and NotPetya ransomware worms.",
                    Fix = "Turn it off: Control Panel > Programs > Turn Windows features on or off > untick 'SMB 1.0/CIFS File Sharing Support', or run 'Set-SmbServerConfiguration -EnableSMB1Protocol $false' in an admin PowerShell. Only old copiers/NAS devices need it - replace or update those." });

                bool sigReq = Wmi.B(srv, "RequireSecuritySignature") == true;
                // Unrequired signing is a warning and a finding only when this PC has user shares;
                // otherwise the row stays neutral.
                extra.Add("Signing required (incoming)", sigReq ? "Yes" : "No", sigReq ? Status.Good : (userShares > 0 ? Status.Warn : Status.None), "SMB signing stops attackers on the network from tampering with or relaying file-sharing connections. Windows 11 24H2 requires it by default.");
                if (!sigReq && userShares > 0) findings.Add(new Finding { Severity = Status.Warn, Title = "SMB signing isn't required for this PC's shares",
                    Detail = "Connections to this PC's shared folders can be intercepted and relayed by an attacker on the same network (an 'NTLM relay' attack).",
                    Fix = "Require signing: run 'Set-SmbServerConfiguration -RequireSecuritySignature $true' in an admin PowerShell (or set it by Group Policy). Very old devices that connect to this PC may stop working." });

                // This row is informational only; the per-share encryption flag was already shown
                // with each share.
                extra.Add("Encryption required", Wmi.B(srv, "EncryptData") == true ? "Yes (all shares)" : "No (per share)", Status.None, "Whether all file sharing to this PC is encrypted with SMB 3.");
            }
            if (cli != null) {
                // This is a client-side setting: it covers guest logons when this PC connects out
                // to other machines.
                bool insecure = Wmi.B(cli, "EnableInsecureGuestLogons") == true;
                extra.Add("Insecure guest logons (outgoing)", insecure ? "ALLOWED" : "Blocked", insecure ? Status.Warn : Status.Good, "Whether this PC will connect to NAS boxes and shares that allow guest access without a password. Blocked is safer - such connections can be spoofed.");
                if (insecure) findings.Add(new Finding { Severity = Status.Warn, Title = "Insecure guest logons are allowed",
                    Detail = "This PC will connect to shares that don't ask for a password. An attacker can pretend to be such a share and serve malicious files.",
                    Fix = "Give the NAS or server a proper user account and password, then block guest logons: 'Set-SmbClientConfiguration -EnableInsecureGuestLogons $false'." });
            }

            // Null session / anonymous access
            object nullShares = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "NullSessionShares");
            object restrict = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "RestrictNullSessAccess");
            object everyoneAnon = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa", "everyoneincludesanonymous");
            // Any value that isn't a string array, including a missing one, becomes an empty list.
            // Blank entries are removed next, so an empty multi-string value doesn't count as
            // open.
            string[] nullList = nullShares as string[] ?? new string[0];
            nullList = nullList.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            // Any one of three conditions opens anonymous access: a non-blank NullSessionShares
            // entry, RestrictNullSessAccess set to 0, or everyoneincludesanonymous set to 1.
            // Missing values count as closed.
            bool nullOpen = (nullList.Length > 0) || (restrict != null && Convert.ToInt32(restrict) == 0) || (everyoneAnon != null && Convert.ToInt32(everyoneAnon) == 1);
            extra.Add("Anonymous access", nullOpen ? "ALLOWED" + (nullList.Length > 0 ? " (shares: " + string.Join(", ", nullList) + ")" : string.Empty) : "Blocked", nullOpen ? Status.Bad : Status.Good, "Whether people can reach shares without any username or password at all.");
            if (nullOpen) findings.Add(new Finding { Severity = Status.Bad, Title = "Anonymous (no password) access is allowed",
                Detail = "Registry settings let people reach this PC's shares without signing in" + (nullList.Length > 0 ? " (NullSessionShares: " + string.Join(", ", nullList) + ")" : string.Empty) + ".",
                Fix = "Set RestrictNullSessAccess = 1 and clear NullSessionShares under HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters, and set everyoneincludesanonymous = 0 under ...\\Control\\Lsa (or use the matching Group Policy security options)." });

            // File and printer sharing firewall rules
            var fw = Wmi.Query(@"root\StandardCimv2", "SELECT DisplayName, Enabled, Profile, Direction FROM MSFT_NetFirewallRule WHERE Group='@FirewallAPI.dll,-28502'");
            // Only enabled inbound rules count, matched by Enabled and Direction equal to 1. A
            // rule is treated as covering public networks when its Profile is 0 or has bit 4 set.
            bool openPublic = fw.Any(x => Wmi.L(x, "Enabled") == 1 && Wmi.L(x, "Direction") == 1 && (Wmi.L(x, "Profile") == 0 || (Wmi.L(x, "Profile") & 4) != 0));
            bool openAny = fw.Any(x => Wmi.L(x, "Enabled") == 1 && Wmi.L(x, "Direction") == 1);
            // When the group returns no rules, no firewall row is shown at all.
            if (fw.Count > 0) {
                extra.Add("Firewall: File and Printer Sharing", openPublic ? "OPEN on public networks" : (openAny ? "Open on private/domain networks only" : "Closed"), openPublic ? Status.Bad : Status.None, "Whether Windows Firewall lets other computers reach this PC's shares. Open on public networks (hotel, coffee-shop Wi-Fi) means strangers on that Wi-Fi can try to connect.");
                if (openPublic) findings.Add(new Finding { Severity = Status.Bad, Title = "File sharing is open to public networks",
                    Detail = "The Windows Firewall allows File and Printer Sharing on the Public profile - on hotel or coffee-shop Wi-Fi, anyone nearby can try to reach this PC's shares.",
                    Fix = "Windows Security > Firewall & network protection > Allow an app through firewall > untick 'File and Printer Sharing' under Public." });
            }

            // Mapped drives
            var conns = Wmi.Query(ns, "SELECT ServerName, ShareName, Dialect, Signed, Encrypted, UserName, NumOpens FROM MSFT_SmbConnection");
            // Credential targets are read once and matched against the server of every mapped
            // drive.
            var credTargets = SavedCredentialTargets();
            var mapped = Wmi.Query("SELECT Name, ProviderName FROM Win32_MappedLogicalDisk");
            // The heading shows the count only when there are mapped drives.
            extra.G("Mapped network drives" + (mapped.Count > 0 ? " (" + mapped.Count + ")" : string.Empty));
            if (mapped.Count == 0) extra.Add("Mapped drives", "None", Status.None);
            foreach (var m in mapped) {
                string letter = Wmi.S(m, "Name");
                string unc = Wmi.S(m, "ProviderName") ?? string.Empty;
                // Server and share are the first two UNC components. Example: "\\nas\docs\sub"
                // gives server "nas" and share "docs"; a path that doesn't start with \\ leaves
                // both empty.
                var uncMatch = Regex.Match(unc, @"^\\\\([^\\]+)\\([^\\]+)");
                string server = uncMatch.Success ? uncMatch.Groups[1].Value : string.Empty;
                string shareName = uncMatch.Success ? uncMatch.Groups[2].Value : string.Empty;
                // The live connection for the same server and share is preferred. Failing that,
                // any connection to the same server is used, and its dialect and flags are then
                // reported for this drive.
                var conn = conns.FirstOrDefault(x => string.Equals(Wmi.S(x, "ServerName"), server, StringComparison.OrdinalIgnoreCase) && string.Equals(Wmi.S(x, "ShareName"), shareName, StringComparison.OrdinalIgnoreCase)) ?? conns.FirstOrDefault(x => string.Equals(Wmi.S(x, "ServerName"), server, StringComparison.OrdinalIgnoreCase));
                var detail = new List<string> { unc };
                int sev = Status.None;
                if (conn != null) {
                    string dialect = Wmi.S(conn, "Dialect") ?? string.Empty;
                    detail.Add("SMB " + dialect);
                    bool enc = Wmi.B(conn, "Encrypted") == true; bool sign = Wmi.B(conn, "Signed") == true;
                    // Encrypted outranks signed, and only the strongest protection present is
                    // listed.
                    if (enc) detail.Add("encrypted"); else if (sign) detail.Add("signed"); else detail.Add("not signed or encrypted");
                    // A dialect beginning with "1" marks both this drive's row and a serious
                    // finding.
                    if (dialect.StartsWith("1")) { sev = Status.Bad; findings.Add(new Finding { Severity = Status.Bad, Title = letter + " uses SMBv1 to reach " + server,
                        Detail = "The mapped drive " + letter + " (" + unc + ") is connected with the obsolete, insecure SMB version 1 protocol.",
                        Fix = "Update or replace the device at " + server + " (often an old NAS or copier) so it supports SMB 2 or 3, then turn SMBv1 off." }); }
                } else detail.Add("not connected right now");
                // A saved credential matches when its target text contains the server name
                // anywhere, ignoring case.
                bool hasCred = credTargets.Any(t => t.IndexOf(server, StringComparison.OrdinalIgnoreCase) >= 0);
                if (hasCred) detail.Add("password saved in Credential Manager");
                extra.Add(letter, string.Join("  -  ", detail.ToArray()), sev, "Mapped drive " + letter + " points to " + unc + "." + (hasCred ? "\n\nA username and password for " + server + " is saved in Windows Credential Manager. " +
                    "Anyone using this Windows account - or malware running as it - can use it. Make sure it's an account with only the access it needs." : string.Empty) + "\n\nRansomware encrypts every mapped drive it can write to, so map only what's needed and keep backups of the server.");
            }
            // This note has Severity None, so it appears among the findings but is never counted
            // in the Result line.
            if (mapped.Count > 0) findings.Add(new Finding { Severity = Status.None, Title = mapped.Count + " mapped drive" + (mapped.Count == 1 ? string.Empty : "s") + " - reachable by ransomware",
                Detail = "Anything this user can change on a mapped drive, ransomware running as this user can encrypt too.",
                Fix = "Map only the drives each person needs, give read-only access where possible, and make sure the server has offline/versioned backups." });

            list.G("Security check");
            // Only Bad and Warn findings are counted for the summary.
            int serious = findings.Count(x => x.Severity == Status.Bad), caution = findings.Count(x => x.Severity == Status.Warn);
            // Example: two serious findings and one caution give "2 serious, 1 to review" with a
            // Bad status. A single caution alone gives "1 to review" with Warn.
            list.Add("Result", serious + caution == 0 ? "No file-sharing security problems found" : ((serious > 0 ? serious + " serious" : string.Empty) + ((serious > 0 && caution > 0) ? ", " : string.Empty) + (caution > 0 ? caution + " to review" : string.Empty)),
                serious > 0 ? Status.Bad : (caution > 0 ? Status.Warn : Status.Good), "Checks this PC's shared folders, file-sharing settings, firewall and mapped drives for common security problems." + (Native.IsAdmin ? string.Empty : "\n\nRun MelriVan as Administrator for a complete check (folder permissions and some settings need it)."));
            // OrderByDescending is stable, so findings with equal severity keep the order in which
            // they were added.
            foreach (var f in findings.OrderByDescending(x => x.Severity))
                list.Add(f.Title, f.Severity == Status.None ? "Note" : (f.Severity == Status.Bad ? "Serious" : "Review"), f.Severity,
                    "What's wrong: " + f.Detail + "\n\nHow to fix: " + f.Fix);
            // The detail rows come last, after the summary and the findings.
            list.AddRange(extra);
            return list;
        }

        // Plain-language description of an SMB dialect.
        public static string SmbVersionText(string dialect) {
            // Null becomes empty and whitespace is trimmed. An empty or unrecognised dialect falls
            // through to "SMB " followed by the text.
            string d = (dialect ?? string.Empty).Trim();
            if (d.StartsWith("1")) return "SMB 1.0 - obsolete and insecure (WannaCry). Should never be used.";
            // The tests run in order, so "2.0" must be checked before the broader "2." prefix
            // below.
            if (d.StartsWith("2.0")) return "SMB 2.0 (Windows Vista era) - no encryption, weak protection against tampering.";
            // Any other 2.x value, such as "2.02", gets the 2.1 text.
            if (d.StartsWith("2.1") || d.StartsWith("2.")) return "SMB 2.1 (Windows 7 era) - no encryption.";
            // 3.0 needs an exact match, so "3.02" and "3.1.1" fall through to their own checks.
            if (d == "3.0" || d == "3.00") return "SMB 3.0 (Windows 8 / Server 2012) - supports encryption (AES-CCM).";
            if (d.StartsWith("3.02")) return "SMB 3.02 (Windows 8.1 / Server 2012 R2) - supports encryption.";
            if (d.StartsWith("3.1")) return "SMB 3.1.1 (Windows 10/11, Server 2016+) - the current, most secure version: tamper-proof connection setup and strong AES-GCM encryption.";
            return "SMB " + d;
        }

        /// <summary>
        /// Adds the protocol-version rows: the highest version the OS build supports, the versions
        /// the server side accepts, whether the SMB 1 client driver is present, and the dialects in
        /// use both ways. It runs its own connection query instead of reusing the one in Build.
        /// </summary>
        private static void AddSmbVersions(RowList r, ManagementBaseObject srv, List<ManagementBaseObject> sessions) {
            // The best this Windows version can do at all - derived from the build number.
            int build;
            // If the build number can't be read or parsed, build stays 0 and the lowest tier, 2.1,
            // is reported.
            int.TryParse(Wmi.S(Wmi.First("SELECT BuildNumber FROM Win32_OperatingSystem"), "BuildNumber"), out build);
            // Example: build 19045 is at least 10240 and gives "3.1.1"; build 9600 gives "3.02".
            string maxVersion = build >= 10240 ? "3.1.1" : (build >= 9600 ? "3.02" : (build >= 9200 ? "3.0" : "2.1"));
            // This takes the text after the first " - " of the description, so hyphens inside it
            // ("tamper-proof") stay. Example: "3.02" gives "supports encryption." Every text
            // SmbVersionText returns for the four values above must contain " - ".
            r.Add("Highest version this Windows supports", "SMB " + maxVersion + "  -  " + SmbVersionText(maxVersion).Split(new[] { " - " }, 2, StringSplitOptions.None)[1].Trim(),
                Status.None, "SMB (Server Message Block) is the protocol Windows uses for shared folders, mapped drives and network printers. Newer versions are faster and much more secure:\n  - SMB 1.0: obsolete, insecure - spread the WannaCry and NotPetya worms\n  - SMB 2.0 / 2.1: Windows Vista / 7 era, no encryption\n  - SMB 3.0 / 3.02: Windows 8 / 8.1, adds encryption\n  - SMB 3.1.1: Windows 10 / 11 - current and most secure\nTwo computers always use the highest version they BOTH support.");

            // Which versions this PC lets other computers connect with.
            if (srv != null) {
                // Only an explicit true counts as SMB 1 being enabled.
                bool v1 = Wmi.B(srv, "EnableSMB1Protocol") == true;
                var v2 = Wmi.B(srv, "EnableSMB2Protocol");
                var serverVersions = new List<string>();
                if (v1) serverVersions.Add("SMB 1.0"); 
                // An unknown SMB 2 flag (null) is treated as on; only an explicit false leaves it
                // out.
                if (v2 == true || v2 == null) serverVersions.Add("SMB 2.x and 3.x");
                // SMB 1 on gives Bad, SMB 2/3 off gives Warn, and anything else gives Good. With
                // both off, the row says file sharing to this PC is off.
                r.Add("Versions turned on (this PC's shares)", serverVersions.Count == 0 ? "None - file sharing to this PC is off" : string.Join(" + ", serverVersions.ToArray()),
                    v1 ? Status.Bad : (v2 == false && v2 != null ? Status.Warn : Status.Good),
                    "SMB (Server Message Block) is the protocol Windows uses for shared folders, mapped drives and network printers. Newer versions are faster and much more secure:\n  - SMB 1.0: obsolete, insecure - spread the WannaCry and NotPetya worms\n  - SMB 2.0 / 2.1: Windows Vista / 7 era, no encryption\n  - SMB 3.0 / 3.02: Windows 8 / 8.1, adds encryption\n  - SMB 3.1.1: Windows 10 / 11 - current and most secure\nTwo computers always use the highest version they BOTH support.\n\nThis line shows which versions OTHER computers may use to connect to this PC. SMB 2 and 3 are one switch in Windows; SMB 1 is a separate, optional feature that should be off." + ((v2 == false && v2 != null) ? "\n\nSMB 2/3 is turned OFF - this PC can't share files with modern computers. That is unusual and usually a mistake." : string.Empty));
            }

            // The SMB 1 client driver - separate from the server, and often the thing
            // that's left on after SMB 1 "is" disabled so old devices can still connect.
            object mrx = Reg.Get(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start");
            // A missing key or value leaves mrx null, which is reported as removed.
            bool clientSmb1 = mrx != null && Convert.ToInt32(mrx) != 4;   // 4 = disabled
            r.Add("SMB 1.0 for connecting out", clientSmb1 ? "Installed - this PC can still connect to old SMB 1 devices" : "Removed",
                clientSmb1 ? Status.Warn : Status.Good, "Whether this PC can connect to old devices (NAS boxes, copiers, Windows XP) that only speak SMB 1. If something still needs it, plan to update or replace that device.");

            // What's actually being used right now.
            var serverDialects = sessions.Select(x => Wmi.S(x, "Dialect")).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            // Incoming dialects come from the sessions Build already queried, with duplicates
            // removed. No row appears when there are none.
            if (serverDialects.Count > 0)
                r.Add("In use by incoming connections", string.Join(", ", serverDialects.Select(x => "SMB " + x).ToArray()),
                    serverDialects.Any(x => x.StartsWith("1")) ? Status.Bad : Status.None,
                    "The versions actually being used right now by computers connected to this PC.\n\n" + string.Join("\n", serverDialects.Select(SmbVersionText).ToArray()));

            var conns = Wmi.Query(@"root\Microsoft\Windows\SMB", "SELECT ServerName, Dialect FROM MSFT_SmbConnection");
            var clientDialects = conns.Select(x => Wmi.S(x, "Dialect")).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            // For outgoing connections, any 1.x dialect gives Bad, any 2.x gives Warn, and
            // anything else stays neutral. Each server is listed with its own dialect.
            if (clientDialects.Count > 0)
                r.Add("In use by this PC's connections", string.Join(", ", conns.Select(x => Wmi.S(x, "ServerName") + ": SMB " + Wmi.S(x, "Dialect")).Distinct().ToArray()),
                    clientDialects.Any(x => x.StartsWith("1")) ? Status.Bad : (clientDialects.Any(x => x.StartsWith("2")) ? Status.Warn : Status.None),
                    "The version used for each server or NAS this PC is connected to right now (mapped drives, shared folders, printers).\n\n" + string.Join("\n", clientDialects.Select(SmbVersionText).ToArray()) +
                    (clientDialects.Any(x => x.StartsWith("2")) ? "\n\nAn SMB 2.x connection means that server or NAS is old or misconfigured - its traffic can't be encrypted." : string.Empty));
        }

        // cmdkey /list shows the target names of every saved credential - it does not
        // reveal the passwords themselves.
        private static List<string> SavedCredentialTargets() {
            // Returns the targets from cmdkey's listing, and an empty or null output gives an
            // empty list. Each "Target:" line adds its text to the end of that line, trimmed.
            var t = new List<string>();
            string outp = Collect.RunHidden("cmdkey", "/list", 5000);
            if (string.IsNullOrEmpty(outp)) return t;
            foreach (Match m in Regex.Matches(outp, @"Target:\s*(.+)")) t.Add(m.Groups[1].Value.Trim());
            return t;
        }
    }
}
