/*
 * Builds rows of labelled values grouped under headings, plus small wrappers that read WMI and
 * registry values without throwing. A collector sets the current group with G, then calls Add for
 * each value. Add turns the value into trimmed text in the current culture and drops it when
 * nothing is left, so unavailable data simply produces no row. Wmi and Reg catch their exceptions
 * and hand back null, 0 or an empty list, so callers can chain lookups and pass the results
 * straight to Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace MelriVan
{
    /// <summary>One row of a page.</summary>
    public class InfoRow
    {
        /// <summary>
        /// Heading the row sits under; rows made by RowList copy it from CurrentGroup.
        /// </summary>
        public string Group;
        public string Name;
        public string Value;
        /// <summary>
        /// Extra text for the row; Add stores whatever tip it is given, which may be null.
        /// </summary>
        public string Tip;
        /// <summary>0 none, 1 ok, 2 warning, 3 problem.</summary>
        public int Status;
        /// <summary>Optional: another page of MelriVan to jump to when the row is opened.</summary>
        public string Link;
        /// <summary>Text to search for on that page after jumping (e.g. the device name).</summary>
        public string LinkFind;
        /// <summary>0..100 where a bar should be drawn, else null.</summary>
        public double? Percent;
        /// <summary>If not null, opening the row shows a list of these objects and nothing else.</summary>
        public object Details;

        /// <summary>
        /// Leaves Status at 0 and Link, LinkFind, Percent and Details at null; callers set those
        /// afterwards.
        /// </summary>
        public InfoRow(string g, string n, string v) { Group = g; Name = n; Value = v; }
    }

    /// <summary>A table of rows; the fluent Add methods are what the collectors are built from.</summary>
    public class RowList : List<InfoRow>
    {
        /// <summary>
        /// Stamped on every row added after it is set, and kept until G is called again, so a
        /// collector calls G before each block of Add calls.
        /// </summary>
        public string CurrentGroup = "";

        public void G(string group) { CurrentGroup = group; }

        /// <summary>
        /// Both shorter overloads forward to the four-parameter Add with Status.None and no tip.
        /// </summary>
        public InfoRow Add(string name, object value) { return Add(name, value, Status.None, null); }
        public InfoRow Add(string name, object value, int status) { return Add(name, value, status, null); }
        /// <summary>
        /// Add("Memory", 16) stores "16"; Add("Serial", "  ") trims to "" and returns null without
        /// adding a row, as does a null value. Callers must check for null before setting fields on
        /// the result. Formatting follows the current culture, so 1.5 can come out as "1,5".
        /// </summary>
        public InfoRow Add(string name, object value, int status = Status.None, string tip = null)
        {
            string v = value == null ? null : Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);
            if (v != null) v = v.Trim();
            if (string.IsNullOrEmpty(v)) return null;
            var r = new InfoRow(CurrentGroup, name, v) { Status = status, Tip = tip };
            // This is the base List.Add, because an InfoRow is not a string and matches none of
            // the overloads above.
            Add(r);
            return r;
        }
        /// <summary>
        /// The link is set only when a row was created; an empty value yields null and no link.
        /// </summary>
        public InfoRow AddLink(string name, object value, int status, string page, string find = null)
        {
            InfoRow r = Add(name, value, status, null);
            if (r != null) { r.Link = page; r.LinkFind = find; }
            return r;
        }
        /// <summary>Every row in a group opens another page (bitlocker -> drives).</summary>
        public void LinkGroup(string group, string page)
        {
            // Only rows with no Link yet are changed, so targets set by AddLink stay. Rows added
            // to the group after this call are not affected.
            foreach (InfoRow r in this) if (r.Group == group && r.Link == null) r.Link = page;
        }
        /// <summary>Like Add, but keeps even an empty value (a missing device must show everywhere).</summary>
        public void AddAlways(string name, string value)
        {
            // The value is stored untrimmed, with null turned into "" and status left at 0.
            Add(new InfoRow(CurrentGroup, name, value ?? ""));
        }
    }

    public static class Wmi
    {
        /// <summary>
        /// Uses the root\cimv2 namespace.
        /// </summary>
        public static List<ManagementBaseObject> Query(string wql) { return Query("root\\cimv2", wql); }
        public static List<ManagementBaseObject> Query(string scope, string wql)
        {
            var list = new List<ManagementBaseObject>();
            try
            {
                // Each query gets a 20-second timeout. A forward-only result can be walked just
                // once, so the objects are copied into a list. A failure part way through returns
                // whatever was read before it, and an early failure returns an empty list.
                var opt = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(20), ReturnImmediately = true, Rewindable = false };
                using (var s = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), opt))
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementBaseObject o in col) list.Add(o);
            }
            catch { }
            return list;
        }
        public static ManagementBaseObject First(string wql)
        {
            List<ManagementBaseObject> l = Query(wql);
            // Null when nothing matched or the query failed.
            return l.Count > 0 ? l[0] : null;
        }
        public static ManagementBaseObject First(string scope, string wql)
        {
            List<ManagementBaseObject> l = Query(scope, wql);
            return l.Count > 0 ? l[0] : null;
        }

        public static object Get(ManagementBaseObject o, string prop)
        {
            if (o == null) return null;
            // Reading a property the object does not have throws; that becomes null here.
            try { return o[prop]; } catch { return null; }
        }
        public static string S(ManagementBaseObject o, string prop)
        {
            object v = Get(o, prop);
            if (v == null) return null;
            // A string array becomes "a, b".
            if (v is string[]) return string.Join(", ", (string[])v);
            // Numbers joined by spaces, e.g. {1, 2, 3} gives "1 2 3"; U16Str is the reader that
            // turns such arrays into text.
            if (v is ushort[]) { ushort[] a = (ushort[])v; var sb = new System.Text.StringBuilder(); foreach (ushort c in a) sb.Append(c).Append(' '); return sb.ToString().Trim(); }
            string s = Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture);
            return s == null ? null : s.Trim();
        }
        public static long L(ManagementBaseObject o, string prop)
        {
            object v = Get(o, prop);
            if (v == null) return 0;
            // A missing or unconvertible value gives 0, so callers cannot tell it from a real 0.
            try { return Convert.ToInt64(v); } catch { return 0; }
        }
        public static bool? B(ManagementBaseObject o, string prop)
        {
            object v = Get(o, prop);
            if (v == null) return null;
            try { return Convert.ToBoolean(v); } catch { return null; }
        }
        public static DateTime? Date(ManagementBaseObject o, string prop)
        {
            string s = S(o, prop);
            if (string.IsNullOrEmpty(s)) return null;
            // Parses the CIM datetime text form; a malformed value gives null.
            try { return ManagementDateTimeConverter.ToDateTime(s); } catch { return null; }
        }
        /// <summary>CIM char16 arrays come back as ushort[] and are often not null-terminated.</summary>
        public static string U16Str(ManagementBaseObject o, string prop)
        {
            object v = Get(o, prop);
            ushort[] a = v as ushort[];
            if (a == null) return null;
            var sb = new System.Text.StringBuilder();
            // Stops at the first 0: {72, 105, 0, 88} gives "Hi".
            foreach (ushort c in a) { if (c == 0) break; sb.Append((char)c); }
            return sb.ToString().Trim();
        }
    }

    public static class Reg
    {
        public static object Get(RegistryHive hive, string path, string name, RegistryView view)
        {
            try
            {
                // Null when the key is missing, the value name is missing, or opening fails.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey k = hk.OpenSubKey(path))
                    return k == null ? null : k.GetValue(name);
            }
            catch { return null; }
        }
        public static object Get(RegistryHive hive, string path, string name)
        {
            // On a 64-bit OS the 64-bit view is read even from a 32-bit process.
            return Get(hive, path, name, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }
        /// <summary>
        /// Any value type is converted to text and trimmed, e.g. a DWORD of 1 gives "1"; missing
        /// gives null.
        /// </summary>
        public static string S(RegistryHive hive, string path, string name) { object v = Get(hive, path, name); return v == null ? null : Convert.ToString(v).Trim(); }
        /// <summary>
        /// Shortcut for HKEY_LOCAL_MACHINE.
        /// </summary>
        public static string LM(string path, string name) { return S(RegistryHive.LocalMachine, path, name); }
    }
}
