// STAND-IN FOR WINDOWS - compiled into MelriVan only when it is built off Windows (see MelriVan.csproj);
// on Windows the real System.Management is referenced instead.
// Under Mono, System.Management does nothing. This file is a small System.Management that answers
// WMI queries from the WMI instances in the host-data folder (MELRIVAN_HOST_DATA, layout in
// stubs/README.md): wmi/<namespace with \ as _>/<Class>.json holds an array of instances. It
// evaluates the WQL the program sends (SELECT props FROM class [WHERE ...], ASSOCIATORS OF,
// REFERENCES OF), follows association instances for GetRelated, and answers InvokeMethod from the
// "$methods" recorded with an instance. A namespace or class missing from the data throws a
// ManagementException ("Invalid namespace" / "Invalid class") as Windows does. Only the types and
// members the program uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelriVan.StandIn;

namespace System.Management
{
    /// <summary>
    /// Answers WMI calls by reading JSON instance files rather than asking a live WMI service. A
    /// searcher turns its scope into a folder through WmiRepo.NamespaceDir. WmiRepo.Run then parses
    /// the WQL with Wql.Parse. For SELECT it keeps each instance of the class that passes the WHERE
    /// condition tree; for ASSOCIATORS OF and REFERENCES OF it resolves the object path and scans
    /// instances whose values parse as object paths. Each result is a ManagementObject that keeps
    /// its source Instance and namespace, so GetRelated and InvokeMethod go back to the same data
    /// later. Every property value is copied out when the query runs.
    /// </summary>
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        AccessDenied = unchecked((int)0x80041003),
        InvalidParameter = unchecked((int)0x80041008),
        NotSupported = unchecked((int)0x8004100C),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
    }

    public class ManagementException : SystemException
    {
        public ManagementStatus ErrorCode { get; private set; }
        internal ManagementException(ManagementStatus code, string message) : base(message) { ErrorCode = code; HResult = (int)code; }

        internal static ManagementException Of(ManagementStatus code, string detail = null)
        {
            string text;
            switch (code)
            {
                case ManagementStatus.NotFound: text = "Not found "; break;
                case ManagementStatus.AccessDenied: text = "Access denied "; break;
                case ManagementStatus.InvalidParameter: text = "Invalid parameter "; break;
                case ManagementStatus.NotSupported: text = "Not supported "; break;
                case ManagementStatus.InvalidNamespace: text = "Invalid namespace "; break;
                case ManagementStatus.InvalidClass: text = "Invalid class "; break;
                case ManagementStatus.InvalidQuery: text = "Invalid query "; break;
                case ManagementStatus.InvalidMethod: text = "Invalid method "; break;
                default: text = "Generic failure "; break;
            }
            return new ManagementException(code, detail == null ? text : text + "(" + detail + ")");
        }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
        public bool ReturnImmediately { get; set; } = true;
        public bool Rewindable { get; set; } = true;
        public int BlockSize { get; set; } = 1;
        public bool DirectRead { get; set; }
        public bool EnsureLocatable { get; set; }
        public bool EnumerateDeep { get; set; }
        public bool PrototypeOnly { get; set; }
        public bool UseAmendedQualifiers { get; set; }
    }

    public class InvokeMethodOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class ObjectQuery
    {
        public ObjectQuery() { QueryLanguage = "WQL"; }
        public ObjectQuery(string query) : this() { QueryString = query; }
        public string QueryString { get; set; }
        public string QueryLanguage { get; set; }
        public override string ToString() { return QueryString; }
    }

    public class ManagementScope
    {
        public ManagementScope() : this(@"root\cimv2") { }
        public ManagementScope(string path) { PathText = string.IsNullOrEmpty(path) ? @"root\cimv2" : path; }
        internal string PathText { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>Throws "Invalid namespace" when the host data has no folder for it.</summary>
        public void Connect() { WmiRepo.NamespaceDir(PathText); IsConnected = true; }
        public override string ToString() { return PathText; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher() : this(new ManagementScope(), new ObjectQuery(), new EnumerationOptions()) { }
        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString), new EnumerationOptions()) { }
        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString), new EnumerationOptions()) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope, query, new EnumerationOptions()) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            Scope = scope ?? new ManagementScope(); Query = query ?? new ObjectQuery(); Options = options ?? new EnumerationOptions();
        }
        public ManagementScope Scope { get; set; }
        public ObjectQuery Query { get; set; }
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            string ns = WmiRepo.NamespaceDir(Scope.PathText);
            // The Options are never read: the whole result list is built at once from the data.
            // The real searcher uses Timeout, ReturnImmediately, Rewindable and BlockSize to shape
            // how results are fetched and enumerated.
            return new ManagementObjectCollection(WmiRepo.Run(ns, Scope.PathText, Query.QueryString));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public void CopyTo(ManagementBaseObject[] objectCollection, int index) { for (int i = 0; i < items.Count; i++) objectCollection[index + i] = items[i]; }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items; int pos = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[pos]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++pos < items.Count; }
            public void Reset() { pos = -1; }
            public void Dispose() { }
        }
    }

    public class PropertyData
    {
        readonly ManagementBaseObject owner;
        internal PropertyData(ManagementBaseObject owner, string name) { this.owner = owner; Name = name; }
        public string Name { get; private set; }
        public object Value { get { return owner[Name]; } set { owner[Name] = value; } }
        public bool IsArray { get { return Value is Array; } }
    }

    public class PropertyDataCollection : ICollection, IEnumerable
    {
        readonly ManagementBaseObject owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }
        public int Count { get { return owner.values.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public PropertyData this[string propertyName]
        {
            get
            {
                string key = owner.KeyOf(propertyName);
                if (key == null) throw ManagementException.Of(ManagementStatus.NotFound);
                return new PropertyData(owner, key);
            }
        }
        public void CopyTo(Array array, int index) { foreach (PropertyData p in this) array.SetValue(p, index++); }
        public IEnumerator GetEnumerator() { return owner.values.Keys.Select(k => new PropertyData(owner, k)).ToList().GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        // Property names compare without regard to case, as in WMI; the first spelling is kept.
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal string ClassName;
        /// <summary>Properties that exist but were not asked for (outside the SELECT list) throw "Not
        /// found" like any unknown property; properties of the class absent from the data read as
        /// null when the query selected them or used *.</summary>
        internal bool AllProperties;

        internal ManagementBaseObject() { }

        internal string KeyOf(string name) { return values.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)); }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName == null) throw new ArgumentNullException("propertyName");
            object v;
            if (values.TryGetValue(propertyName, out v)) return v;
            // __CLASS is the only WMI system property answered here. __PATH, __RELPATH,
            // __NAMESPACE and the other system properties are missing unless the data file holds
            // them, whereas objects from real WMI always carry them.
            if (string.Equals(propertyName, "__CLASS", StringComparison.OrdinalIgnoreCase)) return ClassName;
            if (AllProperties) return null;
            throw ManagementException.Of(ManagementStatus.NotFound);
        }

        /// <summary>
        /// Any name is accepted and simply added to the object. Unlike the real method, this one
        /// does not check that the class defines the property, so a misspelt name never raises "Not
        /// found" here.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue) { values[propertyName] = propertyValue; }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public void Dispose() { }
        public override string ToString() { return ClassName ?? base.ToString(); }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal WmiRepo.Instance Source;   // the whole instance from the data, whatever was selected
        internal string NsDir, NsPath;

        /// <summary>Re-reads nothing: the data was read when the query ran.</summary>
        public void Get() { }

        public ManagementObjectCollection GetRelated() { return GetRelated(null); }
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            if (Source == null) throw ManagementException.Of(ManagementStatus.NotFound);
            return new ManagementObjectCollection(WmiRepo.Associators(NsDir, NsPath, Source, null, relatedClass, null, null));
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (Source == null || WmiRepo.MethodResult(Source, methodName, null, true) == null) throw ManagementException.Of(ManagementStatus.InvalidMethod, methodName);
            // The object returned holds no defined in-parameters. AllProperties makes any name
            // read as null and any name settable, so a wrong parameter name goes unnoticed. The
            // real GetMethodParameters returns only the parameters declared by the method.
            return new ManagementBaseObject { ClassName = "__PARAMETERS", AllProperties = true };
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (Source == null) throw ManagementException.Of(ManagementStatus.NotFound);
            var result = WmiRepo.MethodResult(Source, methodName, inParameters, false);
            if (result == null) throw ManagementException.Of(ManagementStatus.InvalidMethod, methodName);
            return result;
        }

        /// <summary>Returns ReturnValue, as the real one does for this overload.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // The args array is ignored: no in-parameters reach the lookup in "$methods", and no
            // out-parameters are written back into the array. The real overload fills
            // in-parameters from args and copies out-parameters back into it.
            var r = InvokeMethod(methodName, (ManagementBaseObject)null, null);
            object rv; r.values.TryGetValue("ReturnValue", out rv);
            return rv;
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Reads a CIM DMTF time ("yyyyMMddHHmmss.ffffff+UUU", where UUU is the UTC offset in
        /// minutes; any field may be asterisks) and gives it in local time, as the real one does.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null) throw new ArgumentOutOfRangeException("dmtfDate");
            string s = dmtfDate.Trim();
            if (s.Length != 25 || s[14] != '.' || (s[21] != '+' && s[21] != '-')) throw new ArgumentOutOfRangeException("dmtfDate");
            try
            {
                Func<int, int, int, int> part = (start, len, dflt) => { string p = s.Substring(start, len); return p.Trim('*').Length == 0 ? dflt : int.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture); };
                int year = part(0, 4, DateTime.MinValue.Year), month = part(4, 2, 1), day = part(6, 2, 1);
                int hour = part(8, 2, 0), minute = part(10, 2, 0), second = part(12, 2, 0), micro = part(15, 6, 0);
                var t = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified).AddTicks(micro * 10L);
                string off = s.Substring(22, 3);
                if (off.Trim('*').Length == 0) return DateTime.SpecifyKind(t, DateTimeKind.Local);
                int minutes = int.Parse(off, NumberStyles.None, CultureInfo.InvariantCulture) * (s[21] == '-' ? -1 : 1);
                var utc = DateTime.SpecifyKind(t.AddMinutes(-minutes), DateTimeKind.Utc);
                return utc.ToLocalTime();
            }
            catch (Exception ex) when (!(ex is ArgumentOutOfRangeException))
            {
                throw new ArgumentOutOfRangeException("dmtfDate", ex.Message);
            }
        }

        public static string ToDmtfDateTime(DateTime date) { return HostData.Dmtf(date); }
    }
}

namespace MelriVan.StandIn
{
    using System.Management;

    /// <summary>The WMI repository of the host data: namespaces, classes, queries.</summary>
    internal static class WmiRepo
    {
        internal sealed class Instance
        {
            public string Class;
            public IDictionary<string, object> Raw;     // the JSON object, keys maybe with ":type"
            public object Get(string name, out bool found)
            {
                object v; string hint;
                found = HostData.TryGet(Raw, name, out v, out hint) && !name.StartsWith("$", StringComparison.Ordinal);
                return found ? HostData.Value(v, hint, Embed) : null;
            }
            public IEnumerable<KeyValuePair<string, object>> All()
            {
                foreach (var kv in Raw)
                {
                    if (kv.Key.StartsWith("$", StringComparison.Ordinal)) continue;
                    string n, h; HostData.SplitKey(kv.Key, out n, out h);
                    yield return new KeyValuePair<string, object>(n, HostData.Value(kv.Value, h, Embed));
                }
            }
        }

        static object Embed(IDictionary<string, object> d)
        {
            var o = new ManagementBaseObject { ClassName = Convert.ToString(HostData.Field(d, "__CLASS")), AllProperties = true };
            foreach (var kv in new Instance { Raw = d }.All()) o.values[kv.Key] = kv.Value;
            return o;
        }

        // -------------------------------------------------------------- namespaces and classes

        /// <summary>"root\cimv2", "\\.\root\CIMV2", "//./root/cimv2" all name the folder wmi/root_cimv2.</summary>
        public static string NamespaceDir(string scope)
        {
            string root = HostData.Root;
            if (root == null) throw ManagementException.Of(ManagementStatus.InvalidNamespace, HostData.Variable + " is not set");
            string p = (scope ?? string.Empty).Replace('/', '\\').Trim();
            if (p.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int cut = p.IndexOf('\\', 2);
                p = cut < 0 ? string.Empty : p.Substring(cut + 1);
            }
            p = p.Trim('\\');
            if (p.Length == 0) p = @"root\cimv2";
            string dir = HostData.Child(HostData.Child(root, "wmi", true), p.Replace('\\', '_'), true);
            if (dir == null) throw ManagementException.Of(ManagementStatus.InvalidNamespace);
            return dir;
        }

        public static List<Instance> Instances(string nsDir, string cls)
        {
            string file = cls == null ? null : HostData.Child(nsDir, cls + ".json", false);
            if (file == null) throw ManagementException.Of(ManagementStatus.InvalidClass);
            object json = HostData.Json(file);
            string err = HostData.ErrorMarker(json);
            if (err != null)
            {
                ManagementStatus st;
                if (!Enum.TryParse(err, true, out st)) st = ManagementStatus.Failed;
                throw ManagementException.Of(st);
            }
            var list = HostData.AsList(json);
            if (list == null && json is IDictionary<string, object>) list = new[] { json };
            if (list == null) throw new InvalidDataException(file + " should hold an array of instances.");
            string name = Path.GetFileNameWithoutExtension(file);
            return list.Cast<object>().Select(o => new Instance { Class = name, Raw = o as IDictionary<string, object> ?? new Dictionary<string, object>() }).ToList();
        }

        static IEnumerable<string> ClassNames(string nsDir)
        {
            return Directory.EnumerateFiles(nsDir, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        }

        static ManagementObject Wrap(Instance i, string nsDir, string nsPath, List<string> props)
        {
            var o = new ManagementObject { ClassName = i.Class, Source = i, NsDir = nsDir, NsPath = nsPath, AllProperties = props == null };
            if (props == null) foreach (var kv in i.All()) o.values[kv.Key] = kv.Value;
            else foreach (string p in props) { bool f; o.values[p] = i.Get(p, out f); }
            return o;
        }

        // -------------------------------------------------------------- queries

        public static List<ManagementObject> Run(string nsDir, string nsPath, string wql)
        {
            var q = Wql.Parse(wql);
            if (q.Kind == Wql.Kind.Select)
            {
                var result = new List<ManagementObject>();
                foreach (var i in Instances(nsDir, q.Class))
                    if (q.Where == null || q.Where.Test(i)) result.Add(Wrap(i, nsDir, nsPath, q.Props));
                return result;
            }
            var src = Resolve(nsDir, q.Path);
            if (src == null) throw ManagementException.Of(ManagementStatus.NotFound);
            if (q.Kind == Wql.Kind.Associators) return Associators(nsDir, nsPath, src, q.AssocClass, q.ResultClass, q.Role, q.ResultRole);
            return References(nsDir, nsPath, src, q.ResultClass, q.Role);
        }

        /// <summary>The instance an object path names, or null.</summary>
        static Instance Resolve(string nsDir, ObjPath p)
        {
            if (p == null) return null;
            List<Instance> list;
            try { list = Instances(nsDir, p.Class); } catch (ManagementException) { return null; }
            if (p.Singleton) return list.FirstOrDefault();
            return list.FirstOrDefault(i => p.Names(i));
        }

        /// <summary>Objects tied to <paramref name="src"/> by association instances (classes whose
        /// instances hold object paths in their properties) - in class assocClass when given, else
        /// in any class of the namespace.</summary>
        public static List<ManagementObject> Associators(string nsDir, string nsPath, Instance src, string assocClass, string resultClass, string role, string resultRole)
        {
            var result = new List<ManagementObject>();
            var seen = new HashSet<Instance>();
            IEnumerable<string> classes = assocClass != null ? new[] { assocClass } : ClassNames(nsDir);
            foreach (string ac in classes)
            {
                List<Instance> links;
                try { links = Instances(nsDir, ac); }
                catch (ManagementException) { if (assocClass != null) throw; continue; }
                foreach (var link in links)
                {
                    var refs = Refs(link);
                    // An instance counts as an association here when at least two of its
                    // properties hold text that parses as an object path. Real WMI goes by the
                    // class being declared an association, not by the shape of its values.
                    if (refs.Count < 2) continue;
                    if (!refs.Any(r => (role == null || r.Key.Equals(role, StringComparison.OrdinalIgnoreCase)) && r.Value.Class.Equals(src.Class, StringComparison.OrdinalIgnoreCase) && r.Value.Names(src))) continue;
                    foreach (var r in refs)
                    {
                        if (resultRole != null && !r.Key.Equals(resultRole, StringComparison.OrdinalIgnoreCase)) continue;
                        if (resultClass != null && !r.Value.Class.Equals(resultClass, StringComparison.OrdinalIgnoreCase)) continue;
                        if (r.Value.Class.Equals(src.Class, StringComparison.OrdinalIgnoreCase) && r.Value.Names(src)) continue;
                        var target = Resolve(nsDir, r.Value);
                        if (target != null && seen.Add(target)) result.Add(Wrap(target, nsDir, nsPath, null));
                    }
                }
            }
            return result;
        }

        static List<ManagementObject> References(string nsDir, string nsPath, Instance src, string resultClass, string role)
        {
            var result = new List<ManagementObject>();
            IEnumerable<string> classes = resultClass != null ? new[] { resultClass } : ClassNames(nsDir);
            foreach (string ac in classes)
            {
                List<Instance> links;
                try { links = Instances(nsDir, ac); } catch (ManagementException) { if (resultClass != null) throw; continue; }
                foreach (var link in links)
                    if (Refs(link).Any(r => (role == null || r.Key.Equals(role, StringComparison.OrdinalIgnoreCase)) && r.Value.Class.Equals(src.Class, StringComparison.OrdinalIgnoreCase) && r.Value.Names(src)))
                        result.Add(Wrap(link, nsDir, nsPath, null));
            }
            return result;
        }

        /// <summary>The properties of an instance whose values are object paths.</summary>
        static List<KeyValuePair<string, ObjPath>> Refs(Instance i)
        {
            var list = new List<KeyValuePair<string, ObjPath>>();
            foreach (var kv in i.All())
            {
                var s = kv.Value as string;
                ObjPath p = s == null ? null : ObjPath.TryParse(s);
                if (p != null) list.Add(new KeyValuePair<string, ObjPath>(kv.Key, p));
            }
            return list;
        }

        /// <summary>The out-parameters recorded for a method under "$methods": first the entry named
        /// with the in-parameters given ("GetKeyProtectors(KeyProtectorType=3)"), then the plain
        /// one ("GetKeyProtectors"). Null when the instance has no such method.</summary>
        public static ManagementBaseObject MethodResult(Instance i, string method, ManagementBaseObject inParams, bool onlyCheck)
        {
            var methods = HostData.Field(i.Raw, "$methods") as IDictionary<string, object>;
            if (methods == null) return null;
            object found = null;
            foreach (var kv in methods)
            {
                string k = kv.Key.Trim();
                int paren = k.IndexOf('(');
                string name = paren < 0 ? k : k.Substring(0, paren).Trim();
                if (!name.Equals(method, StringComparison.OrdinalIgnoreCase)) continue;
                if (paren < 0) { if (found == null) found = kv.Value; continue; }
                if (onlyCheck) { found = kv.Value; break; }
                // Every name=value in the parentheses must equal the in-parameter of that name.
                string args = k.Substring(paren + 1).TrimEnd(')');
                bool all = true;
                foreach (string pair in args.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    if (eq < 0) { all = false; break; }
                    object given = null;
                    try { given = inParams == null ? null : inParams[pair.Substring(0, eq).Trim()]; } catch (ManagementException) { }
                    if (!string.Equals(Convert.ToString(given, CultureInfo.InvariantCulture), pair.Substring(eq + 1).Trim().Trim('\'', '"'), StringComparison.OrdinalIgnoreCase)) { all = false; break; }
                }
                if (all) { found = kv.Value; break; }
            }
            if (found == null) return null;
            var o = new ManagementBaseObject { ClassName = "__PARAMETERS", AllProperties = true };
            var d = found as IDictionary<string, object>;
            if (d != null) foreach (var kv in new Instance { Raw = d }.All()) o.values[kv.Key] = kv.Value;
            return o;
        }

        // -------------------------------------------------------------- object paths

        /// <summary>An object path: [\\server\namespace:]Class.Key="value",Key2=3 or Class=@.</summary>
        internal sealed class ObjPath
        {
            public string Class;
            public bool Singleton;
            public readonly List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();

            static readonly Regex Shape = new Regex(@"^(\\\\[^\\]+\\[^:]+:|[A-Za-z][\w\\]*:)?[A-Za-z_]\w*(\.[A-Za-z_]\w*\s*=|=@$)", RegexOptions.CultureInvariant);

            public static ObjPath TryParse(string s)
            {
                if (s == null) return null;
                s = s.Trim();
                if (!Shape.IsMatch(s)) return null;
                try { return Parse(s); } catch (FormatException) { return null; }
            }

            public static ObjPath Parse(string s)
            {
                s = s.Trim();
                int start = 0;
                if (s.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    int c = s.IndexOf(':');
                    if (c < 0) throw new FormatException(s);
                    start = c + 1;
                }
                else
                {
                    int dot = s.IndexOfAny(new[] { '.', '=' });
                    int c = s.IndexOf(':');
                    if (c >= 0 && (dot < 0 || c < dot)) start = c + 1;
                }
                var p = new ObjPath();
                int i = start;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                p.Class = s.Substring(start, i - start);
                if (p.Class.Length == 0) throw new FormatException(s);
                if (i >= s.Length) return p;
                if (s.Substring(i) == "=@") { p.Singleton = true; return p; }
                if (s[i] == '=')
                {
                    // Class="value": a single unnamed key.
                    i++;
                    p.Keys.Add(new KeyValuePair<string, string>(null, ReadValue(s, ref i)));
                    return p;
                }
                if (s[i] != '.') throw new FormatException(s);
                i++;
                while (i < s.Length)
                {
                    int eq = s.IndexOf('=', i);
                    if (eq < 0) throw new FormatException(s);
                    string key = s.Substring(i, eq - i).Trim();
                    i = eq + 1;
                    while (i < s.Length && s[i] == ' ') i++;
                    p.Keys.Add(new KeyValuePair<string, string>(key, ReadValue(s, ref i)));
                    while (i < s.Length && s[i] == ' ') i++;
                    if (i < s.Length) { if (s[i] != ',') throw new FormatException(s); i++; }
                }
                return p;
            }

            static string ReadValue(string s, ref int i)
            {
                if (i < s.Length && (s[i] == '"' || s[i] == '\''))
                {
                    char q = s[i++];
                    var sb = new StringBuilder();
                    while (i < s.Length && s[i] != q)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        sb.Append(s[i++]);
                    }
                    if (i >= s.Length) throw new FormatException(s);
                    i++;
                    return sb.ToString();
                }
                int st = i;
                while (i < s.Length && s[i] != ',') i++;
                return s.Substring(st, i - st).Trim();
            }

            /// <summary>True when this path names the instance: every key value equals the instance's
            /// property of that name (text compared without regard to case).</summary>
            public bool Names(Instance i)
            {
                if (Singleton) return true;
                if (Keys.Count == 0) return false;
                foreach (var k in Keys)
                {
                    if (k.Key == null) return false;
                    bool f; object v = i.Get(k.Key, out f);
                    if (!f || v == null) return false;
                    string text = v is bool ? ((bool)v ? "TRUE" : "FALSE") : Convert.ToString(v, CultureInfo.InvariantCulture);
                    if (!string.Equals(text, k.Value, StringComparison.OrdinalIgnoreCase)) return false;
                }
                return true;
            }

            /// <summary>Same class and same keys, whichever quoting or server prefix was used.</summary>
            public bool SameAs(ObjPath o)
            {
                if (o == null || !Class.Equals(o.Class, StringComparison.OrdinalIgnoreCase) || Singleton != o.Singleton || Keys.Count != o.Keys.Count) return false;
                foreach (var k in Keys)
                    if (!o.Keys.Any(x => string.Equals(x.Key, k.Key, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Value, k.Value, StringComparison.OrdinalIgnoreCase))) return false;
                return true;
            }
        }

        // -------------------------------------------------------------- WQL

        internal static class Wql
        {
            public enum Kind { Select, Associators, References }

            public sealed class Query
            {
                public Kind Kind;
                public List<string> Props;      // null for *
                public string Class;
                public Cond Where;
                public ObjPath Path;
                public string AssocClass, ResultClass, Role, ResultRole;
            }

            public abstract class Cond { public abstract bool Test(Instance i); }

            sealed class Or : Cond { public Cond A, B; public override bool Test(Instance i) { return A.Test(i) || B.Test(i); } }
            sealed class And : Cond { public Cond A, B; public override bool Test(Instance i) { return A.Test(i) && B.Test(i); } }
            sealed class Not : Cond { public Cond A; public override bool Test(Instance i) { return !A.Test(i); } }

            sealed class IsNull : Cond
            {
                public string Prop; public bool Negate;
                public override bool Test(Instance i) { bool f; bool isNull = i.Get(Prop, out f) == null; return Negate ? !isNull : isNull; }
            }

            sealed class Like : Cond
            {
                public string Prop; public Regex Pattern; public bool Negate;
                public override bool Test(Instance i)
                {
                    bool f; object v = i.Get(Prop, out f);
                    if (v == null || v is Array) return false;
                    bool m = Pattern.IsMatch(Text(v));
                    return Negate ? !m : m;
                }
            }

            sealed class Compare : Cond
            {
                public string Prop; public string Op; public object Literal;   // Literal: string, decimal, bool or null
                public override bool Test(Instance i)
                {
                    bool f; object v = i.Get(Prop, out f);
                    if (Literal == null) return Op == "=" ? v == null : v != null;
                    if (v == null || v is Array) return false;
                    int? c = Cmp(v, Literal);
                    if (c == null) return Op == "<>" || Op == "!=";
                    switch (Op)
                    {
                        case "=": return c == 0;
                        case "<>": case "!=": return c != 0;
                        case "<": return c < 0;
                        case "<=": return c <= 0;
                        case ">": return c > 0;
                        case ">=": return c >= 0;
                    }
                    return false;
                }
            }

            static string Text(object v) { return v is bool ? ((bool)v ? "TRUE" : "FALSE") : Convert.ToString(v, CultureInfo.InvariantCulture); }

            static int? Cmp(object v, object lit)
            {
                if (lit is bool)
                {
                    bool b;
                    if (v is bool) b = (bool)v;
                    else if (v is string) { if (!bool.TryParse((string)v, out b)) return null; }
                    else { try { b = Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0; } catch { return null; } }
                    return b == (bool)lit ? 0 : 1;
                }
                if (lit is decimal)
                {
                    decimal d;
                    if (v is bool) d = (bool)v ? 1 : 0;
                    else if (v is string) { if (!decimal.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null; }
                    else { try { d = Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return null; } }
                    return d.CompareTo((decimal)lit);
                }
                string ls = (string)lit;
                if (!(v is string))
                {
                    decimal ld;
                    if (decimal.TryParse(ls, NumberStyles.Float, CultureInfo.InvariantCulture, out ld)) return Cmp(v, ld);
                    bool lb;
                    if (bool.TryParse(ls, out lb)) return Cmp(v, lb);
                }
                string vs = Text(v);
                int c = string.Compare(vs, ls, StringComparison.OrdinalIgnoreCase);
                if (c != 0)
                {
                    // References compare as object paths: quoting and the server prefix don't matter.
                    var a = ObjPath.TryParse(vs); var b = ObjPath.TryParse(ls);
                    if (a != null && b != null && a.SameAs(b)) return 0;
                }
                return c;
            }

            // ---- parsing

            sealed class Tok { public char Type; public string Text; public object Value; public int Pos; }   // Type: i ident, s string, n number, o operator, ( ) , * { (path text in Text)

            static List<Tok> Lex(string q)
            {
                var list = new List<Tok>();
                int i = 0;
                while (i < q.Length)
                {
                    char c = q[i];
                    if (char.IsWhiteSpace(c)) { i++; continue; }
                    int st = i;
                    if (char.IsLetter(c) || c == '_')
                    {
                        while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] == '_')) i++;
                        list.Add(new Tok { Type = 'i', Text = q.Substring(st, i - st), Pos = st });
                    }
                    else if (char.IsDigit(c) || ((c == '-' || c == '+') && i + 1 < q.Length && char.IsDigit(q[i + 1])))
                    {
                        i++;
                        if (c == '0' && i < q.Length && (q[i] == 'x' || q[i] == 'X'))
                        {
                            i++;
                            while (i < q.Length && Uri.IsHexDigit(q[i])) i++;
                            list.Add(new Tok { Type = 'n', Value = (decimal)ulong.Parse(q.Substring(st + 2, i - st - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture), Pos = st });
                        }
                        else
                        {
                            while (i < q.Length && (char.IsDigit(q[i]) || q[i] == '.' || q[i] == 'e' || q[i] == 'E')) i++;
                            list.Add(new Tok { Type = 'n', Value = decimal.Parse(q.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture), Pos = st });
                        }
                    }
                    else if (c == '\'' || c == '"')
                    {
                        i++;
                        var sb = new StringBuilder();
                        while (i < q.Length && q[i] != c)
                        {
                            // Backslash escapes the next character, as in WQL ('C:\\Windows').
                            if (q[i] == '\\' && i + 1 < q.Length) i++;
                            sb.Append(q[i++]);
                        }
                        if (i >= q.Length) throw Bad(q, "unterminated string");
                        i++;
                        list.Add(new Tok { Type = 's', Value = sb.ToString(), Pos = st });
                    }
                    else if (c == '{')
                    {
                        int end = q.IndexOf('}', i);
                        if (end < 0) throw Bad(q, "missing }");
                        list.Add(new Tok { Type = '{', Text = q.Substring(i + 1, end - i - 1), Pos = st });
                        i = end + 1;
                    }
                    else if (c == '<' || c == '>' || c == '!' || c == '=')
                    {
                        i++;
                        if (i < q.Length && (q[i] == '=' || (c == '<' && q[i] == '>'))) i++;
                        string op = q.Substring(st, i - st);
                        if (op == "!") throw Bad(q, "stray !");
                        list.Add(new Tok { Type = 'o', Text = op, Pos = st });
                    }
                    else if (c == '(' || c == ')' || c == ',' || c == '*') { i++; list.Add(new Tok { Type = c, Text = c.ToString(), Pos = st }); }
                    else throw Bad(q, "unexpected '" + c + "'");
                }
                return list;
            }

            static ManagementException Bad(string q, string why) { return ManagementException.Of(ManagementStatus.InvalidQuery, why + " in: " + q); }

            sealed class Parser
            {
                readonly List<Tok> t; readonly string q; int p;
                public Parser(string q) { this.q = q; t = Lex(q); }
                Tok Peek { get { return p < t.Count ? t[p] : null; } }
                bool IsWord(string w) { var k = Peek; return k != null && k.Type == 'i' && k.Text.Equals(w, StringComparison.OrdinalIgnoreCase); }
                void Word(string w) { if (!IsWord(w)) throw Bad(q, "expected " + w); p++; }
                string Ident() { var k = Peek; if (k == null || k.Type != 'i') throw Bad(q, "expected a name"); p++; return k.Text; }
                bool Is(char type) { var k = Peek; return k != null && k.Type == type; }

                public Query Parse()
                {
                    var r = new Query();
                    if (IsWord("SELECT"))
                    {
                        p++;
                        r.Kind = Kind.Select;
                        if (Is('*')) p++;
                        else
                        {
                            r.Props = new List<string> { Ident() };
                            while (Is(',')) { p++; r.Props.Add(Ident()); }
                        }
                        Word("FROM");
                        r.Class = Ident();
                        if (IsWord("WHERE")) { p++; r.Where = OrExpr(); }
                    }
                    else if (IsWord("ASSOCIATORS") || IsWord("REFERENCES"))
                    {
                        r.Kind = IsWord("ASSOCIATORS") ? Kind.Associators : Kind.References;
                        p++;
                        Word("OF");
                        if (!Is('{')) throw Bad(q, "expected {object path}");
                        try { r.Path = ObjPath.Parse(t[p++].Text); } catch (FormatException) { throw Bad(q, "bad object path"); }
                        if (IsWord("WHERE"))
                        {
                            p++;
                            while (Peek != null)
                            {
                                string k = Ident();
                                // These flags are consumed and otherwise ignored, so full
                                // instances are still returned. Real WMI answers KeysOnly with key
                                // properties only, and ClassDefsOnly with class definitions rather
                                // than instances.
                                if (k.Equals("ClassDefsOnly", StringComparison.OrdinalIgnoreCase) || k.Equals("KeysOnly", StringComparison.OrdinalIgnoreCase)) continue;
                                if (!Is('o') || Peek.Text != "=") throw Bad(q, "expected = after " + k);
                                p++;
                                string v = Is('s') ? (string)t[p++].Value : Ident();
                                switch (k.ToLowerInvariant())
                                {
                                    case "assocclass": r.AssocClass = v; break;
                                    case "resultclass": r.ResultClass = v; break;
                                    case "role": r.Role = v; break;
                                    case "resultrole": r.ResultRole = v; break;
                                    default: throw Bad(q, "unsupported " + k);
                                }
                            }
                        }
                    }
                    else throw Bad(q, "not a SELECT, ASSOCIATORS OF or REFERENCES OF query");
                    if (Peek != null) throw Bad(q, "unexpected '" + (Peek.Text ?? Convert.ToString(Peek.Value, CultureInfo.InvariantCulture)) + "'");
                    return r;
                }

                Cond OrExpr()
                {
                    Cond a = AndExpr();
                    while (IsWord("OR")) { p++; a = new Or { A = a, B = AndExpr() }; }
                    return a;
                }

                Cond AndExpr()
                {
                    Cond a = Unary();
                    while (IsWord("AND")) { p++; a = new And { A = a, B = Unary() }; }
                    return a;
                }

                Cond Unary()
                {
                    if (IsWord("NOT")) { p++; return new Not { A = Unary() }; }
                    if (Is('(')) { p++; Cond c = OrExpr(); if (!Is(')')) throw Bad(q, "missing )"); p++; return c; }
                    return Primary();
                }

                object Literal()
                {
                    var k = Peek;
                    if (k == null) throw Bad(q, "expected a value");
                    if (k.Type == 's' || k.Type == 'n') { p++; return k.Value; }
                    if (IsWord("TRUE")) { p++; return true; }
                    if (IsWord("FALSE")) { p++; return false; }
                    if (IsWord("NULL")) { p++; return null; }
                    throw Bad(q, "expected a value");
                }

                Cond Primary()
                {
                    // prop op literal, literal op prop, prop [NOT] LIKE 'x', prop IS [NOT] NULL
                    if (Peek != null && Peek.Type == 'i' && !IsWord("TRUE") && !IsWord("FALSE") && !IsWord("NULL"))
                    {
                        string prop = Ident();
                        if (IsWord("IS"))
                        {
                            p++;
                            bool neg = false;
                            if (IsWord("NOT")) { p++; neg = true; }
                            Word("NULL");
                            return new IsNull { Prop = prop, Negate = neg };
                        }
                        bool notLike = false;
                        if (IsWord("NOT")) { p++; notLike = true; if (!IsWord("LIKE")) throw Bad(q, "expected LIKE"); }
                        if (IsWord("LIKE"))
                        {
                            p++;
                            if (!Is('s')) throw Bad(q, "LIKE needs a quoted pattern");
                            return new Like { Prop = prop, Pattern = LikeRegex((string)t[p++].Value), Negate = notLike };
                        }
                        if (!Is('o')) throw Bad(q, "expected an operator after " + prop);
                        string op = t[p++].Text;
                        return new Compare { Prop = prop, Op = op, Literal = Literal() };
                    }
                    object lit = Literal();
                    if (!Is('o')) throw Bad(q, "expected an operator");
                    string op2 = Flip(t[p++].Text);
                    return new Compare { Prop = Ident(), Op = op2, Literal = lit };
                }

                static string Flip(string op)
                {
                    switch (op) { case "<": return ">"; case ">": return "<"; case "<=": return ">="; case ">=": return "<="; default: return op; }
                }
            }

            /// <summary>WQL LIKE: % any run, _ one character, [abc] / [a-z] / [^a] sets; no case.</summary>
            static Regex LikeRegex(string pattern)
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    if (c == '%') sb.Append(".*");
                    else if (c == '_') sb.Append('.');
                    else if (c == '[')
                    {
                        int end = pattern.IndexOf(']', i + 1);
                        if (end < 0) { sb.Append(@"\["); continue; }
                        string set = pattern.Substring(i + 1, end - i - 1);
                        bool neg = set.StartsWith("^", StringComparison.Ordinal);
                        if (neg) set = set.Substring(1);
                        sb.Append('[').Append(neg ? "^" : "").Append(set.Replace(@"\", @"\\").Replace("[", @"\[")).Append(']');
                        i = end;
                    }
                    else sb.Append(Regex.Escape(c.ToString()));
                }
                sb.Append('$');
                return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            }

            public static Query Parse(string wql)
            {
                if (string.IsNullOrWhiteSpace(wql)) throw Bad(wql ?? string.Empty, "empty query");
                return new Parser(wql).Parse();
            }
        }
    }
}
