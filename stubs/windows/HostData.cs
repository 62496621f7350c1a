// STAND-IN FOR WINDOWS - compiled into MelriVan only when it is built off Windows (see MelriVan.csproj).
// The shared part of the stand-ins in this folder: it finds the host-data folder named by the
// environment variable MELRIVAN_HOST_DATA, reads its JSON files (cached until a file changes) and
// turns JSON values into the .NET types Windows would hand back. stubs/README.md describes the
// folder's layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;

namespace MelriVan.StandIn
{
    internal static class HostData
    {
        public const string Variable = "MELRIVAN_HOST_DATA";

        /// <summary>The folder, or null when the variable is unset or empty. Read at every call, so a
        /// test may point it elsewhere while the process runs.</summary>
        public static string Root
        {
            get
            {
                string r = Environment.GetEnvironmentVariable(Variable);
                return string.IsNullOrWhiteSpace(r) ? null : r.Trim();
            }
        }

        /// <summary>An entry of a folder whose name matches without regard to case (the data may come
        /// from a case-insensitive Windows machine); null when there is none.</summary>
        public static string Child(string dir, string name, bool directory)
        {
            if (dir == null || name == null) return null;
            string exact = Path.Combine(dir, name);
            if (directory ? Directory.Exists(exact) : File.Exists(exact)) return exact;
            if (!Directory.Exists(dir)) return null;
            IEnumerable<string> all = directory ? Directory.EnumerateDirectories(dir) : Directory.EnumerateFiles(dir);
            foreach (string p in all)
                if (string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // ------------------------------------------------------------------ JSON files

        sealed class Cached { public DateTime Stamp; public long Length; public object Value; }
        static readonly Dictionary<string, Cached> cache = new Dictionary<string, Cached>(StringComparer.Ordinal);

        /// <summary>The file's (modified time, length), used to tell that it changed.</summary>
        public static string Stamp(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists ? fi.LastWriteTimeUtc.Ticks + "/" + fi.Length : "missing";
            }
            catch { return "missing"; }
        }

        /// <summary>The parsed JSON of a file (Dictionary&lt;string,object&gt;, object[], string, int,
        /// long, decimal, bool or null). A file that is being written may fail to parse; the read
        /// is retried a few times before the error is passed on.</summary>
        public static object Json(string path)
        {
            var fi = new FileInfo(path);
            lock (cache)
            {
                Cached c;
                if (cache.TryGetValue(path, out c) && c.Stamp == fi.LastWriteTimeUtc && c.Length == fi.Length) return c.Value;
            }
            Exception last = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    fi.Refresh();
                    DateTime stamp = fi.LastWriteTimeUtc; long len = fi.Length;
                    string text = File.ReadAllText(path);
                    var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
                    object v = string.IsNullOrWhiteSpace(text) ? null : ser.DeserializeObject(text);
                    lock (cache) cache[path] = new Cached { Stamp = stamp, Length = len, Value = v };
                    return v;
                }
                catch (IOException ex) { last = ex; }
                catch (ArgumentException ex) { last = ex; }      // JavaScriptSerializer's "invalid JSON"
                catch (InvalidOperationException ex) { last = ex; }
                System.Threading.Thread.Sleep(50);
            }
            throw new InvalidDataException("Host data file " + path + " could not be read: " + last.Message, last);
        }

        public static void WriteJson(string path, object value)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(path, ser.Serialize(value));
        }

        /// <summary>A top-level {"$error": "..."} in a data file: the thing it stands for can't be
        /// read (for example "AccessDenied"). Null when the file holds data.</summary>
        public static string ErrorMarker(object json)
        {
            var d = json as IDictionary<string, object>;
            if (d == null) return null;
            foreach (var kv in d)
                if (string.Equals(kv.Key, "$error", StringComparison.OrdinalIgnoreCase)) return Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            return null;
        }

        public static IList AsList(object json) { return json as IList; }

        /// <summary>Case-insensitive look-up in a JSON object, ignoring any ":type" suffix of the key.</summary>
        public static bool TryGet(IDictionary<string, object> d, string name, out object value, out string hint)
        {
            value = null; hint = null;
            if (d == null) return false;
            foreach (var kv in d)
            {
                string n, h; SplitKey(kv.Key, out n, out h);
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) { value = kv.Value; hint = h; return true; }
            }
            return false;
        }

        public static object Field(IDictionary<string, object> d, string name)
        {
            object v; string h;
            return TryGet(d, name, out v, out h) ? v : null;
        }

        /// <summary>"Capacity:uint64" gives the name Capacity and the type hint uint64; a key with no
        /// colon has no hint.</summary>
        public static void SplitKey(string key, out string name, out string hint)
        {
            int c = key.IndexOf(':');
            if (c < 0) { name = key; hint = null; return; }
            name = key.Substring(0, c).Trim();
            hint = key.Substring(c + 1).Trim().ToLowerInvariant();
        }

        // ------------------------------------------------------------------ values

        /// <summary>
        /// Turns a JSON value into what Windows would return. Without a hint: text stays a string,
        /// whole numbers become int (long when too big for int), other numbers double, true/false
        /// bool, a list of texts string[], a list of whole numbers int[], a JSON object an embedded
        /// object (made by <paramref name="embed"/>). With a CIM type hint (sint8 .. uint64, real32,
        /// real64, boolean, string, char16, datetime, optionally with []) the value gets that type:
        /// uint16[] for "ChassisTypes:uint16[]", and so on. A text given for a uint16[] (or uint8[])
        /// becomes its character codes, the way WmiMonitorID's names come back. "datetime" takes an
        /// ISO time or a negative ISO duration ("-P3DT4H" = that long before now) and gives the CIM
        /// DMTF text ("20241108000000.000000+000").
        /// </summary>
        public static object Value(object json, string hint, Func<IDictionary<string, object>, object> embed)
        {
            if (json == null) return null;
            if (!string.IsNullOrEmpty(hint))
            {
                if (hint.EndsWith("[]", StringComparison.Ordinal))
                {
                    string elem = hint.Substring(0, hint.Length - 2);
                    Type et = ClrType(elem);
                    var s = json as string;
                    if (s != null && (et == typeof(ushort) || et == typeof(byte) || et == typeof(char)))
                    {
                        Array codes = Array.CreateInstance(et, s.Length);
                        for (int i = 0; i < s.Length; i++) codes.SetValue(System.Convert.ChangeType((int)s[i], et, CultureInfo.InvariantCulture), i);
                        return codes;
                    }
                    IList src = json as IList ?? new[] { json };
                    Array a = Array.CreateInstance(et, src.Count);
                    for (int i = 0; i < src.Count; i++) a.SetValue(Scalar(src[i], elem, embed), i);
                    return a;
                }
                return Scalar(json, hint, embed);
            }
            if (json is IDictionary<string, object>) return embed == null ? json : embed((IDictionary<string, object>)json);
            var list = json as IList;
            if (list != null)
            {
                if (list.Count > 0 && list.Cast<object>().All(x => x is string)) return list.Cast<string>().ToArray();
                if (list.Count > 0 && list.Cast<object>().All(x => x is int)) return list.Cast<int>().ToArray();
                if (list.Count > 0 && list.Cast<object>().All(x => x is int || x is long)) return list.Cast<object>().Select(x => System.Convert.ToInt64(x)).ToArray();
                if (list.Count == 0) return new string[0];
                return list.Cast<object>().Select(x => Value(x, null, embed)).ToArray();
            }
            if (json is decimal) return (double)(decimal)json;
            return json;
        }

        static Type ClrType(string cim)
        {
            switch (cim)
            {
                case "sint8": return typeof(sbyte);
                case "uint8": case "byte": return typeof(byte);
                case "sint16": case "int16": return typeof(short);
                case "uint16": case "ushort": return typeof(ushort);
                case "sint32": case "int32": case "int": return typeof(int);
                case "uint32": case "uint": return typeof(uint);
                case "sint64": case "int64": case "long": return typeof(long);
                case "uint64": case "ulong": return typeof(ulong);
                case "real32": case "float": return typeof(float);
                case "real64": case "double": return typeof(double);
                case "boolean": case "bool": return typeof(bool);
                case "char16": case "char": return typeof(char);
                case "string": case "datetime": case "reference": return typeof(string);
                case "object": return typeof(object);
                default: throw new InvalidDataException("Unknown type hint '" + cim + "' in the host data.");
            }
        }

        static object Scalar(object json, string hint, Func<IDictionary<string, object>, object> embed)
        {
            if (json == null) return null;
            if (hint == "datetime")
            {
                string text = System.Convert.ToString(json, CultureInfo.InvariantCulture);
                // Already in DMTF form: kept as it is.
                if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^\d{14}\.\d{6}[+-]\d{3}$")) return text;
                return Dmtf(Time(text));
            }
            if (hint == "object") return json is IDictionary<string, object> && embed != null ? embed((IDictionary<string, object>)json) : Value(json, null, embed);
            Type t = ClrType(hint);
            if (t == typeof(string)) return System.Convert.ToString(json, CultureInfo.InvariantCulture);
            if (t == typeof(bool)) return json is string ? bool.Parse((string)json) : System.Convert.ToBoolean(json, CultureInfo.InvariantCulture);
            if (t == typeof(char)) { var s = json as string; return s != null && s.Length > 0 ? s[0] : (char)System.Convert.ToInt32(json, CultureInfo.InvariantCulture); }
            var str = json as string;
            if (str != null && str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                json = ulong.Parse(str.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // ulong hex values above long.MaxValue (event keywords) are kept as their bit pattern.
            if (json is ulong && (t == typeof(long))) return unchecked((long)(ulong)json);
            return System.Convert.ChangeType(json, t, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ times

        /// <summary>An ISO 8601 time ("2024-11-08T10:15:00Z", with an offset, or local when it has
        /// none), or a negative ISO 8601 duration ("-P2DT3H") meaning that long before today's local
        /// midnight, a point that stays put across restarts, so an event is the same event at every
        /// start. The result is local time, as Windows hands it to the program.</summary>
        public static DateTime Time(string s)
        {
            s = (s ?? string.Empty).Trim();
            if (s.StartsWith("-P", StringComparison.Ordinal) || s.StartsWith("P", StringComparison.Ordinal))
            {
                TimeSpan d = XmlConvert.ToTimeSpan(s);
                if (d > TimeSpan.Zero) d = d.Negate();
                return DateTime.Today + d;
            }
            DateTimeOffset dto;
            bool zoned = s.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(s, @"T.*[+-]\d\d:?\d\d$");
            if (zoned && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dto)) return dto.LocalDateTime;
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt)) return DateTime.SpecifyKind(dt, DateTimeKind.Local);
            throw new InvalidDataException("Host data time '" + s + "' is neither an ISO 8601 time nor a duration like -P2DT3H.");
        }

        /// <summary>The CIM DMTF form of a time, with this machine's UTC offset in minutes.</summary>
        public static string Dmtf(DateTime t)
        {
            if (t.Kind == DateTimeKind.Utc) t = t.ToLocalTime();
            double off = TimeZoneInfo.Local.GetUtcOffset(t).TotalMinutes;
            long frac = (t.Ticks % TimeSpan.TicksPerSecond) / 10;
            return t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "." + frac.ToString("D6", CultureInfo.InvariantCulture)
                + (off < 0 ? "-" : "+") + ((int)Math.Abs(off)).ToString("D3", CultureInfo.InvariantCulture);
        }
    }
}
