// STAND-IN FOR WINDOWS - compiled into MelriVan only when it is built off Windows (see MelriVan.csproj);
// on Windows these types come from System.Core.
// Under Mono, System.Diagnostics.Eventing.Reader does not exist. This file is a small one that reads
// event records from the host-data folder (MELRIVAN_HOST_DATA, layout in stubs/README.md):
// events/<LogName with / as _>.json holds a log's records. Queries are the XPath filters Windows
// takes ("*", "*[System[(EventID=41) and Provider[@Name='x'] and TimeCreated[timediff(@SystemTime)
// <= 86400000]]]", EventData[Data[@Name='x']='y'], QueryList XML), evaluated against each record's
// event XML. EventLogWatcher polls the log's file and raises EventRecordWritten for records added
// after it was enabled. Only the types and members the program uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using MelriVan.StandIn;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// Gives Mono builds the event-log reading types, with records taken from the host-data
    /// folder's events JSON files instead of from Windows. EventLogReader and EventLogWatcher both
    /// hand their query to EventStore.Select, which loads each log named by the path or by the
    /// QueryList XML. Each log's file is parsed into EventData records, and each record gets an
    /// XNode event-XML tree. The query is parsed with the small XPath evaluator and run against
    /// every record's tree. Parsed logs are cached per file until HostData.Stamp shows the file
    /// changed, and EventLogConfiguration keeps its settings in events/_logs.json.
    /// </summary>
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogException : Exception
    {
        public EventLogException() { }
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException() : base("The specified channel could not be found.") { }
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogInvalidDataException : EventLogException
    {
        public EventLogInvalidDataException() : base("The specified query is invalid.") { }
        public EventLogInvalidDataException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType) : this(path, pathType, null) { }
        public EventLogQuery(string path, PathType pathType, string query)
        {
            if (path == null && (query == null || !query.TrimStart().StartsWith("<", StringComparison.Ordinal))) throw new ArgumentNullException("path");
            Path = path; PathType = pathType; Query = query;
        }
        internal string Path { get; private set; }
        internal PathType PathType { get; private set; }
        internal string Query { get; private set; }
        public bool ReverseDirection { get; set; }
        /// <summary>
        /// Only stored: nothing in this stub reads it, so a partly invalid query still throws.
        /// Windows, by contrast, uses this flag to return events for the valid parts of the query.
        /// </summary>
        public bool TolerateQueryErrors { get; set; }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; private set; }
    }

    public abstract class EventRecord : IDisposable
    {
        protected EventRecord() { }
        public abstract int Id { get; }
        public abstract byte? Version { get; }
        public abstract int? Qualifiers { get; }
        public abstract byte? Level { get; }
        public abstract int? Task { get; }
        public abstract short? Opcode { get; }
        public abstract long? Keywords { get; }
        public abstract long? RecordId { get; }
        public abstract string ProviderName { get; }
        public abstract Guid? ProviderId { get; }
        public abstract string LogName { get; }
        public abstract int? ProcessId { get; }
        public abstract int? ThreadId { get; }
        public abstract string MachineName { get; }
        public abstract SecurityIdentifier UserId { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract Guid? ActivityId { get; }
        public abstract Guid? RelatedActivityId { get; }
        public abstract string LevelDisplayName { get; }
        public abstract string OpcodeDisplayName { get; }
        public abstract string TaskDisplayName { get; }
        public abstract IEnumerable<string> KeywordsDisplayNames { get; }
        public abstract IList<EventProperty> Properties { get; }
        public abstract string FormatDescription();
        public abstract string FormatDescription(IEnumerable<object> values);
        public abstract string ToXml();
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>A record of the host data.</summary>
    public class EventLogRecord : EventRecord
    {
        readonly EventData d;
        internal EventLogRecord(EventData d) { this.d = d; }
        internal EventData Data { get { return d; } }

        public override int Id { get { return d.Id; } }
        public override byte? Version { get { return d.Version; } }
        public override int? Qualifiers { get { return d.Qualifiers; } }
        public override byte? Level { get { return d.Level; } }
        public override int? Task { get { return d.Task; } }
        public override short? Opcode { get { return d.Opcode; } }
        public override long? Keywords { get { return d.Keywords; } }
        public override long? RecordId { get { return d.RecordId; } }
        public override string ProviderName { get { return d.Provider; } }
        public override Guid? ProviderId { get { return d.ProviderGuid; } }
        public override string LogName { get { return d.Log; } }
        public string ContainerLog { get { return d.Log; } }
        public override int? ProcessId { get { return d.ProcessId; } }
        public override int? ThreadId { get { return d.ThreadId; } }
        public override string MachineName { get { return d.Computer; } }
        public override SecurityIdentifier UserId
        {
            get { try { return d.UserId == null ? null : new SecurityIdentifier(d.UserId); } catch (ArgumentException) { return null; } }
        }
        public override DateTime? TimeCreated { get { return d.Time; } }
        public override Guid? ActivityId { get { return d.ActivityId; } }
        /// <summary>
        /// Always null in this stub, because the host data has no field for it. Windows gives the
        /// record's related activity ID whenever the event carries one.
        /// </summary>
        public override Guid? RelatedActivityId { get { return null; } }
        public override string LevelDisplayName { get { return d.LevelDisplayName; } }
        public override string OpcodeDisplayName { get { return d.OpcodeDisplayName; } }
        public override string TaskDisplayName { get { return d.TaskDisplayName; } }
        public override IEnumerable<string> KeywordsDisplayNames { get { return d.KeywordsDisplayNames; } }
        public override IList<EventProperty> Properties { get { return d.Values.Select(v => new EventProperty(v)).ToList().AsReadOnly(); } }

        /// <summary>The record's Message, with %1, %2 ... filled from its properties; null when the
        /// data has no message (Windows gives null when it can't find the provider's texts).</summary>
        public override string FormatDescription() { return FormatDescription(d.Values); }
        /// <summary>
        /// Here the text comes from the record's own Message field rather than from the provider's
        /// message resources, as Windows does. Each %n is replaced by the n-th value, formatted in
        /// the current culture, and a number outside 1..Count is left as written. For example,
        /// "Drive %1 failed after %2 tries" with values ["C:", 3] gives "Drive C: failed after 3
        /// tries", and "%5" would stay "%5".
        /// </summary>
        public override string FormatDescription(IEnumerable<object> values)
        {
            if (d.Message == null) return null;
            var v = values == null ? new List<object>() : values.ToList();
            return System.Text.RegularExpressions.Regex.Replace(d.Message, @"%(\d+)", m =>
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                return n >= 1 && n <= v.Count ? Convert.ToString(v[n - 1], CultureInfo.CurrentCulture) : m.Value;
            });
        }

        public override string ToXml() { return d.Node.ToXml(); }
    }

    public class EventLogReader : IDisposable
    {
        readonly List<EventData> records;
        int next;

        public EventLogReader(string path) : this(new EventLogQuery(path, PathType.LogName)) { }
        public EventLogReader(string path, PathType pathType) : this(new EventLogQuery(path, pathType)) { }
        public EventLogReader(EventLogQuery eventQuery)
        {
            if (eventQuery == null) throw new ArgumentNullException("eventQuery");
            records = EventStore.Select(eventQuery);
        }

        /// <summary>
        /// Only stored: the constructor has already loaded every matching record into memory, so
        /// this value changes nothing. Windows reads records from the log in batches of this size.
        /// </summary>
        public int BatchSize { get; set; } = 64;

        public EventRecord ReadEvent() { return ReadEvent(TimeSpan.MaxValue); }
        /// <summary>
        /// The timeout is ignored, because all records are already in memory. The call returns the
        /// next record at once, or null once the list is used up.
        /// </summary>
        public EventRecord ReadEvent(TimeSpan timeout)
        {
            if (records == null || next >= records.Count) return null;
            return new EventLogRecord(records[next++]);
        }

        /// <summary>
        /// Nothing to release, because the records are a plain in-memory list. Windows closes its
        /// query handle here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record, Exception error) { EventRecord = record; EventException = error; }
        public EventRecord EventRecord { get; private set; }
        public Exception EventException { get; private set; }
    }

    /// <summary>Polls the log's data file twice a second while enabled.</summary>
    public class EventLogWatcher : IDisposable
    {
        readonly EventLogQuery query;
        readonly object gate = new object();
        HashSet<long> seen;
        string stamp;
        Timer timer;
        bool enabled, busy;

        public EventLogWatcher(string path) : this(new EventLogQuery(path, PathType.LogName)) { }
        public EventLogWatcher(EventLogQuery eventQuery)
        {
            if (eventQuery == null) throw new ArgumentNullException("eventQuery");
            query = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                lock (gate)
                {
                    if (value == enabled) return;
                    if (value)
                    {
                        // Throws EventLogNotFoundException for a log the data lacks, as Windows does.
                        stamp = EventStore.Stamp(query);
                        seen = new HashSet<long>(EventStore.AllIds(query));
                        // Windows pushes new events through a subscription; this stub instead
                        // checks the log file's stamp every 500 ms. Only records whose RecordId
                        // was not among those present when the watcher was enabled are raised. A
                        // file that is rewritten with the same ids therefore raises nothing.
                        timer = new Timer(_ => Poll(), null, 500, 500);
                    }
                    else if (timer != null) { timer.Dispose(); timer = null; }
                    enabled = value;
                }
            }
        }

        void Poll()
        {
            List<EventData> fresh;
            lock (gate)
            {
                if (!enabled || busy) return;
                string now = EventStore.Stamp(query);
                if (now == stamp) return;
                busy = true;
                fresh = new List<EventData>();
                try
                {
                    var all = EventStore.Select(new EventLogQuery(query.Path, query.PathType, query.Query));
                    foreach (var r in all) if (seen.Add(r.RecordId)) fresh.Add(r);
                    foreach (long id in EventStore.AllIds(query)) seen.Add(id);
                    stamp = now;
                }
                catch (Exception ex)
                {
                    busy = false;
                    stamp = now;
                    Raise(null, ex);
                    return;
                }
            }
            try { foreach (var r in fresh.OrderBy(r => r.RecordId)) Raise(new EventLogRecord(r), null); }
            finally { lock (gate) busy = false; }
        }

        void Raise(EventRecord r, Exception ex)
        {
            var h = EventRecordWritten;
            if (h != null) h(this, new EventRecordWrittenEventArgs(r, ex));
        }

        /// <summary>
        /// This only stops the poll timer. Records already captured for the current poll may still
        /// be raised.
        /// </summary>
        public void Dispose() { Enabled = false; }
    }

    /// <summary>A log's settings, kept in events/_logs.json of the host data.</summary>
    public class EventLogConfiguration : IDisposable
    {
        public EventLogConfiguration(string logName)
        {
            if (logName == null) throw new ArgumentNullException("logName");
            LogName = logName;
            var s = EventStore.Settings(logName);   // throws EventLogNotFoundException
            IsEnabled = s.Item1;
            // A log with no entry in _logs.json, but with an events file, reads as enabled with a
            // maximum of 1052672 bytes. A log with neither throws EventLogNotFoundException.
            MaximumSizeInBytes = s.Item2;
        }
        public string LogName { get; private set; }
        public bool IsEnabled { get; set; }
        public long MaximumSizeInBytes { get; set; }
        /// <summary>
        /// Writes only these two values into events/_logs.json, creating the file when it does not
        /// exist, and keeps any other logs' entries. Unlike Windows, which needs administrator
        /// rights and changes the real log configuration, no rights are checked here.
        /// </summary>
        public void SaveChanges() { EventStore.SaveSettings(LogName, IsEnabled, MaximumSizeInBytes); }
        /// <summary>
        /// Nothing to release; the settings live only in the JSON file.
        /// </summary>
        public void Dispose() { }
    }
}

namespace MelriVan.StandIn
{
    using System.Diagnostics.Eventing.Reader;

    /// <summary>One record of the host data, with its event XML.</summary>
    internal sealed class EventData
    {
        public string Log, Provider, Message, Computer, UserId;
        public string LevelDisplayName, TaskDisplayName, OpcodeDisplayName;
        public List<string> KeywordsDisplayNames;
        public int Id;
        public int? Qualifiers, Task, ProcessId, ThreadId;
        public byte? Level, Version;
        public short? Opcode;
        public long? Keywords;
        public long RecordId;
        public Guid? ProviderGuid, ActivityId;
        public DateTime? Time;
        public List<string> Names = new List<string>();
        public List<object> Values = new List<object>();
        public XNode Node;
    }

    internal static class EventStore
    {
        // -------------------------------------------------------------- files

        static string EventsDir()
        {
            string root = HostData.Root;
            return root == null ? null : HostData.Child(root, "events", true);
        }

        /// <summary>events/System.json for "System", events/Microsoft-Windows-PrintService_Operational.json
        /// for "Microsoft-Windows-PrintService/Operational".</summary>
        static string LogFile(string log, PathType type)
        {
            if (type == PathType.FilePath) return File.Exists(log) ? log : null;
            return HostData.Child(EventsDir(), log.Replace('/', '_').Replace('\\', '_') + ".json", false);
        }

        static List<string> Logs(EventLogQuery q)
        {
            if (q.Query != null && q.Query.TrimStart().StartsWith("<", StringComparison.Ordinal))
                return QueryList(q).Select(x => x.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new List<string> { q.Path };
        }

        public static string Stamp(EventLogQuery q)
        {
            return string.Join("|", Logs(q).Select(l => { string f = LogFile(l, q.PathType); if (f == null) throw new EventLogNotFoundException(); return HostData.Stamp(f); }));
        }

        public static IEnumerable<long> AllIds(EventLogQuery q)
        {
            return Logs(q).SelectMany(l => Load(l, q.PathType)).Select(r => r.RecordId).ToList();
        }

        static readonly Dictionary<string, Tuple<string, string, List<EventData>>> loaded = new Dictionary<string, Tuple<string, string, List<EventData>>>();

        /// <summary>A log's records, oldest first; parsed again only when its file changes.</summary>
        static List<EventData> Load(string log, PathType type)
        {
            string file = LogFile(log, type);
            if (file == null) throw new EventLogNotFoundException();
            string stamp = HostData.Stamp(file);
            lock (loaded)
            {
                Tuple<string, string, List<EventData>> c;
                if (loaded.TryGetValue(file, out c) && c.Item1 == stamp && c.Item2 == log) return c.Item3;
            }
            var records = Parse(file, log, type);
            lock (loaded) loaded[file] = Tuple.Create(stamp, log, records);
            return records;
        }

        static List<EventData> Parse(string file, string log, PathType type)
        {
            object json = HostData.Json(file);
            string err = HostData.ErrorMarker(json);
            if (err != null)
            {
                if (err.Equals("AccessDenied", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Attempted to perform an unauthorized operation.");
                throw new EventLogException(err);
            }
            var list = HostData.AsList(json);
            if (list == null) throw new EventLogException(file + " should hold an array of event records.");
            string logName = type == PathType.FilePath ? Path.GetFileNameWithoutExtension(file) : log;
            var result = new List<EventData>();
            int pos = 0;
            long lastId = 0;
            string computer = null;
            foreach (object o in list)
            {
                pos++;
                var d = o as IDictionary<string, object>;
                if (d == null) throw new EventLogException(file + ": record " + pos + " is not an object.");
                if (computer == null) computer = DefaultComputer();
                var rec = Record(d, logName, lastId + 1, computer);
                lastId = rec.RecordId;
                result.Add(rec);
            }
            // The log's own order: oldest first; records with the same time keep the file's order.
            return result.Select((r, i) => new { r, i }).OrderBy(x => x.r.Time ?? DateTime.MinValue).ThenBy(x => x.i).Select(x => x.r).ToList();
        }

        static object F(IDictionary<string, object> d, string name) { return HostData.Field(d, name); }
        static string S(IDictionary<string, object> d, string name) { var v = F(d, name); return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture); }
        static long? N(IDictionary<string, object> d, string name)
        {
            var v = F(d, name);
            if (v == null) return null;
            var s = v as string;
            if (s != null && s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return unchecked((long)ulong.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        static Guid? G(IDictionary<string, object> d, string name) { var s = S(d, name); return s == null ? (Guid?)null : new Guid(s); }

        static EventData Record(IDictionary<string, object> d, string log, long nextId, string computer)
        {
            var r = new EventData
            {
                Log = log,
                Id = (int)(N(d, "Id") ?? N(d, "EventID") ?? 0),
                Provider = S(d, "Provider") ?? S(d, "ProviderName"),
                Message = S(d, "Message"),
                Level = (byte)(N(d, "Level") ?? 4),
                RecordId = N(d, "RecordId") ?? nextId,
                Qualifiers = (int?)N(d, "Qualifiers"),
                Task = (int?)(N(d, "Task") ?? 0),
                Opcode = (short?)(N(d, "Opcode") ?? 0),
                Version = (byte?)(N(d, "Version") ?? 0),
                Keywords = N(d, "Keywords") ?? unchecked((long)0x8000000000000000UL),
                ProcessId = (int?)N(d, "ProcessId"),
                ThreadId = (int?)N(d, "ThreadId"),
                UserId = S(d, "UserId"),
                ProviderGuid = G(d, "ProviderGuid"),
                ActivityId = G(d, "ActivityId"),
                TaskDisplayName = S(d, "TaskDisplayName"),
                OpcodeDisplayName = S(d, "OpcodeDisplayName"),
                Computer = S(d, "Computer") ?? S(d, "MachineName") ?? computer,
            };
            string t = S(d, "TimeCreated");
            if (t != null) r.Time = HostData.Time(t);
            r.LevelDisplayName = S(d, "LevelDisplayName") ?? LevelName(r.Level ?? 0);
            var kw = F(d, "KeywordsDisplayNames") as IList;
            r.KeywordsDisplayNames = kw != null ? kw.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList() : KeywordNames(r.Keywords ?? 0);

            // Properties: a list of values, or an object of name: value (a name may carry a type
            // hint, "BugcheckCode:uint32").
            object props = F(d, "Properties");
            var pd = props as IDictionary<string, object>;
            if (pd != null)
                foreach (var kv in pd)
                {
                    string n, h; HostData.SplitKey(kv.Key, out n, out h);
                    r.Names.Add(n); r.Values.Add(HostData.Value(kv.Value, h, null));
                }
            else if (props is IList)
                foreach (object v in (IList)props) { r.Names.Add(null); r.Values.Add(HostData.Value(v, null, null)); }
            r.Node = Xml(r);
            return r;
        }

        static string DefaultComputer()
        {
            // The PC's name from its WMI data, else this machine's.
            try
            {
                foreach (System.Management.ManagementBaseObject o in new System.Management.ManagementObjectSearcher("SELECT DNSHostName, Name FROM Win32_ComputerSystem").Get())
                {
                    string n = Convert.ToString(o["DNSHostName"] ?? o["Name"]);
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch { }
            return Environment.MachineName;
        }

        static string LevelName(byte level)
        {
            switch (level)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
                case 5: return "Verbose";
                default: return "Information";
            }
        }

        static List<string> KeywordNames(long kw)
        {
            var l = new List<string>();
            if ((kw & 0x10000000000000L) != 0) l.Add("Audit Failure");
            if ((kw & 0x20000000000000L) != 0) l.Add("Audit Success");
            if ((kw & 0x80000000000000L) != 0) l.Add("Classic");
            return l;
        }

        static XNode Xml(EventData r)
        {
            var ev = new XNode("Event");
            var sys = ev.Add(new XNode("System"));
            var prov = sys.Add(new XNode("Provider"));
            prov.Attr("Name", r.Provider ?? string.Empty);
            if (r.ProviderGuid.HasValue) prov.Attr("Guid", r.ProviderGuid.Value.ToString("B"));
            var id = sys.Add(new XNode("EventID", r.Id.ToString(CultureInfo.InvariantCulture)));
            if (r.Qualifiers.HasValue) id.Attr("Qualifiers", r.Qualifiers.Value.ToString(CultureInfo.InvariantCulture));
            sys.Add(new XNode("Version", (r.Version ?? 0).ToString(CultureInfo.InvariantCulture)));
            sys.Add(new XNode("Level", (r.Level ?? 0).ToString(CultureInfo.InvariantCulture)));
            sys.Add(new XNode("Task", (r.Task ?? 0).ToString(CultureInfo.InvariantCulture)));
            sys.Add(new XNode("Opcode", (r.Opcode ?? 0).ToString(CultureInfo.InvariantCulture)));
            sys.Add(new XNode("Keywords", "0x" + (r.Keywords ?? 0).ToString("x", CultureInfo.InvariantCulture)));
            var tc = sys.Add(new XNode("TimeCreated"));
            if (r.Time.HasValue) tc.Attr("SystemTime", r.Time.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
            sys.Add(new XNode("EventRecordID", r.RecordId.ToString(CultureInfo.InvariantCulture)));
            var corr = sys.Add(new XNode("Correlation"));
            if (r.ActivityId.HasValue) corr.Attr("ActivityID", r.ActivityId.Value.ToString("B"));
            var exe = sys.Add(new XNode("Execution"));
            exe.Attr("ProcessID", (r.ProcessId ?? 0).ToString(CultureInfo.InvariantCulture));
            exe.Attr("ThreadID", (r.ThreadId ?? 0).ToString(CultureInfo.InvariantCulture));
            sys.Add(new XNode("Channel", r.Log));
            sys.Add(new XNode("Computer", r.Computer ?? string.Empty));
            var sec = sys.Add(new XNode("Security"));
            if (r.UserId != null) sec.Attr("UserID", r.UserId);
            var data = ev.Add(new XNode("EventData"));
            for (int i = 0; i < r.Values.Count; i++)
            {
                var dn = data.Add(new XNode("Data", Text(r.Values[i])));
                if (r.Names[i] != null) dn.Attr("Name", r.Names[i]);
            }
            var doc = new XNode(null);
            doc.Add(ev);
            return doc;
        }

        static string Text(object v)
        {
            if (v == null) return string.Empty;
            if (v is bool) return (bool)v ? "true" : "false";
            var a = v as Array;
            if (a != null) return string.Concat(a.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // -------------------------------------------------------------- settings

        const long DefaultMax = 1052672;   // 1 MB + 4 KB, Windows' default for most logs

        static string SettingsFile() { var d = EventsDir(); return d == null ? null : HostData.Child(d, "_logs.json", false); }

        public static Tuple<bool, long> Settings(string log)
        {
            IDictionary<string, object> entry = null;
            string sf = SettingsFile();
            if (sf != null)
            {
                var all = HostData.Json(sf) as IDictionary<string, object>;
                if (all != null) entry = all.Where(kv => kv.Key.Equals(log, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value as IDictionary<string, object>).FirstOrDefault();
            }
            if (entry == null && LogFile(log, PathType.LogName) == null) throw new EventLogNotFoundException();
            object en = entry == null ? null : F(entry, "IsEnabled");
            object mx = entry == null ? null : F(entry, "MaximumSizeInBytes");
            return Tuple.Create(en == null || Convert.ToBoolean(en, CultureInfo.InvariantCulture), mx == null ? DefaultMax : Convert.ToInt64(mx, CultureInfo.InvariantCulture));
        }

        public static void SaveSettings(string log, bool enabled, long max)
        {
            string dir = EventsDir();
            if (dir == null) throw new EventLogNotFoundException();
            string sf = SettingsFile() ?? Path.Combine(dir, "_logs.json");
            var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(sf))
            {
                var old = HostData.Json(sf) as IDictionary<string, object>;
                if (old != null) foreach (var kv in old) all[kv.Key] = kv.Value;
            }
            string key = all.Keys.FirstOrDefault(k => k.Equals(log, StringComparison.OrdinalIgnoreCase)) ?? log;
            all[key] = new Dictionary<string, object> { { "IsEnabled", enabled }, { "MaximumSizeInBytes", max } };
            HostData.WriteJson(sf, all);
        }

        // -------------------------------------------------------------- queries

        /// <summary>(log, select xpath, suppress xpaths) for each Select of a QueryList.</summary>
        static List<Tuple<string, string, List<string>>> QueryList(EventLogQuery q)
        {
            var doc = new XmlDocument();
            try { doc.LoadXml(q.Query); } catch (XmlException) { throw new EventLogInvalidDataException(); }
            var list = new List<Tuple<string, string, List<string>>>();
            foreach (XmlElement query in doc.GetElementsByTagName("Query"))
            {
                string qpath = query.GetAttribute("Path");
                foreach (XmlElement sel in query.GetElementsByTagName("Select"))
                {
                    string p = sel.GetAttribute("Path");
                    if (string.IsNullOrEmpty(p)) p = string.IsNullOrEmpty(qpath) ? q.Path : qpath;
                    // A Suppress applies to the log its Path names, or to every log of the query.
                    var suppress = query.GetElementsByTagName("Suppress").Cast<XmlElement>()
                        .Where(e => string.IsNullOrEmpty(e.GetAttribute("Path")) || string.Equals(e.GetAttribute("Path"), p, StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.InnerText).ToList();
                    list.Add(Tuple.Create(p, sel.InnerText, suppress));
                }
            }
            if (list.Count == 0) throw new EventLogInvalidDataException();
            return list;
        }

        public static List<EventData> Select(EventLogQuery q)
        {
            var parts = new List<Tuple<string, XPath.Expr, List<XPath.Expr>>>();
            try
            {
                if (q.Query != null && q.Query.TrimStart().StartsWith("<", StringComparison.Ordinal))
                    foreach (var t in QueryList(q)) parts.Add(Tuple.Create(t.Item1, XPath.Parse(t.Item2), t.Item3.Select(XPath.Parse).ToList()));
                else
                    parts.Add(Tuple.Create(q.Path, XPath.Parse(string.IsNullOrWhiteSpace(q.Query) ? "*" : q.Query), new List<XPath.Expr>()));
            }
            catch (FormatException ex) { throw new EventLogException("The specified query is invalid. (" + ex.Message + ")", ex); }

            var result = new List<EventData>();
            var seen = new HashSet<EventData>();
            foreach (var part in parts)
                foreach (var r in Load(part.Item1, q.PathType))
                    if (XPath.Matches(part.Item2, r.Node) && !part.Item3.Any(s => XPath.Matches(s, r.Node)) && seen.Add(r)) result.Add(r);
            // Several logs: by time; one log: its own order.
            if (parts.Select(p => p.Item1).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                result = result.OrderBy(r => r.Time ?? DateTime.MinValue).ToList();
            if (q.ReverseDirection) result.Reverse();
            return result;
        }
    }

    // ------------------------------------------------------------------ a little XML tree

    internal sealed class XNode
    {
        public readonly string Name;        // null for the document
        public string Text;
        public XNode Parent;
        public bool IsAttribute;
        public readonly List<XNode> Kids = new List<XNode>();
        public readonly List<XNode> Attrs = new List<XNode>();

        public XNode(string name, string text = null) { Name = name; Text = text; }
        public XNode Add(XNode k) { k.Parent = this; Kids.Add(k); return k; }
        public void Attr(string name, string value) { Attrs.Add(new XNode(name, value) { Parent = this, IsAttribute = true }); }

        public string StringValue
        {
            get
            {
                if (IsAttribute || Kids.Count == 0) return Text ?? string.Empty;
                return (Text ?? string.Empty) + string.Concat(Kids.Select(k => k.StringValue));
            }
        }

        public string ToXml()
        {
            var sb = new StringBuilder();
            foreach (var k in Kids) k.Write(sb, true);
            return sb.ToString();
        }

        void Write(StringBuilder sb, bool top)
        {
            sb.Append('<').Append(Name);
            if (top) sb.Append(" xmlns='http://schemas.microsoft.com/win/2004/08/events/event'");
            foreach (var a in Attrs) sb.Append(' ').Append(a.Name).Append("='").Append(Esc(a.Text)).Append('\'');
            if (Kids.Count == 0 && string.IsNullOrEmpty(Text)) { sb.Append("/>"); return; }
            sb.Append('>').Append(Esc(Text ?? string.Empty));
            foreach (var k in Kids) k.Write(sb, false);
            sb.Append("</").Append(Name).Append('>');
        }

        static string Esc(string s) { return System.Security.SecurityElement.Escape(s ?? string.Empty); }
    }

    // ------------------------------------------------------------------ the XPath subset

    /// <summary>
    /// The part of XPath 1.0 that event-log queries use: location paths (/, //, *, @attr, ., ..)
    /// with predicates, = != &lt; &lt;= &gt; &gt;=, and, or, parentheses, numbers, strings, and the
    /// functions timediff(), band(), not(), true(), false(), count(), contains(), starts-with(),
    /// string(), number(), position(), last(). Names compare with case, as in Windows.
    /// </summary>
    internal static class XPath
    {
        public abstract class Expr { public abstract object Eval(Ctx c); }

        public sealed class Ctx { public XNode Node; public int Pos = 1, Size = 1; }

        public static bool Matches(Expr e, XNode doc) { return Bool(e.Eval(new Ctx { Node = doc })); }

        // ---- values: List<XNode>, string, double, bool

        static bool Bool(object v)
        {
            if (v is bool) return (bool)v;
            if (v is double) { double d = (double)v; return d != 0 && !double.IsNaN(d); }
            if (v is string) return ((string)v).Length > 0;
            return ((List<XNode>)v).Count > 0;
        }

        static string Str(object v)
        {
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            var l = (List<XNode>)v;
            return l.Count == 0 ? string.Empty : l[0].StringValue;
        }

        static double Num(object v)
        {
            if (v is double) return (double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            return Num(Str(v));
        }

        static double Num(string s)
        {
            s = s.Trim();
            double d;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                ulong u;
                return ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u) ? (double)u : double.NaN;
            }
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        static bool IsHex(object v) { var s = v as string; return s != null && s.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase); }

        static IEnumerable<object> Atoms(object v)
        {
            var l = v as List<XNode>;
            if (l == null) { yield return v; yield break; }
            foreach (var n in l) yield return n.StringValue;
        }

        static bool Compare(object a, object b, string op)
        {
            if (op == "=" || op == "!=")
            {
                // A node-set against a boolean compares its boolean value.
                if (a is bool || b is bool) { bool x = Bool(a), y = Bool(b); return op == "=" ? x == y : x != y; }
                foreach (var x in Atoms(a))
                    foreach (var y in Atoms(b))
                    {
                        bool eq;
                        if (x is double || y is double) eq = Num(x) == Num(y);
                        else eq = Str(x) == Str(y) || ((IsHex(x) || IsHex(y)) && !double.IsNaN(Num(x)) && Num(x) == Num(y));
                        if (op == "=" ? eq : !eq) return true;
                    }
                return false;
            }
            foreach (var x in Atoms(a))
                foreach (var y in Atoms(b))
                {
                    int c;
                    double nx = Num(x), ny = Num(y);
                    if (!double.IsNaN(nx) && !double.IsNaN(ny)) c = nx.CompareTo(ny);
                    else
                    {
                        // Windows also compares times: TimeCreated[@SystemTime >= '2024-05-01T00:00:00Z'].
                        DateTime dx, dy;
                        if (DateTime.TryParse(Str(x), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dx)
                            && DateTime.TryParse(Str(y), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dy)) c = dx.CompareTo(dy);
                        else continue;
                    }
                    if ((op == "<" && c < 0) || (op == "<=" && c <= 0) || (op == ">" && c > 0) || (op == ">=" && c >= 0)) return true;
                }
            return false;
        }

        // ---- tree

        sealed class Const : Expr { public object V; public override object Eval(Ctx c) { return V; } }
        sealed class Bin : Expr
        {
            public string Op; public Expr A, B;
            public override object Eval(Ctx c)
            {
                if (Op == "or") return Bool(A.Eval(c)) || Bool(B.Eval(c));
                if (Op == "and") return Bool(A.Eval(c)) && Bool(B.Eval(c));
                if (Op == "|") { var l = new List<XNode>((List<XNode>)A.Eval(c)); foreach (var n in (List<XNode>)B.Eval(c)) if (!l.Contains(n)) l.Add(n); return l; }
                if (Op == "neg") return -Num(A.Eval(c));
                return Compare(A.Eval(c), B.Eval(c), Op);
            }
        }

        sealed class Step
        {
            public string Axis;     // child, attribute, self, parent, descendant-or-self
            public string Name;     // null for *
            public List<Expr> Preds = new List<Expr>();
        }

        sealed class PathExpr : Expr
        {
            public bool Absolute;
            public List<Step> Steps = new List<Step>();
            public override object Eval(Ctx c)
            {
                var set = new List<XNode>();
                XNode start = c.Node;
                if (Absolute) while (start.Parent != null) start = start.Parent;
                set.Add(start);
                foreach (var st in Steps)
                {
                    var next = new List<XNode>();
                    foreach (var n in set)
                    {
                        var cand = new List<XNode>();
                        switch (st.Axis)
                        {
                            case "self": cand.Add(n); break;
                            case "parent": if (n.Parent != null) cand.Add(n.Parent); break;
                            case "attribute": cand.AddRange(n.Attrs.Where(a => st.Name == null || a.Name == st.Name)); break;
                            case "descendant-or-self": Desc(n, cand); break;
                            default: cand.AddRange(n.Kids.Where(k => st.Name == null || k.Name == st.Name)); break;
                        }
                        foreach (var p in st.Preds)
                        {
                            var kept = new List<XNode>();
                            for (int i = 0; i < cand.Count; i++)
                            {
                                // A plain number is a position ([1]); any other number counts as
                                // true when not zero, as Windows reads *[System[band(Keywords,N)]].
                                object v = p.Eval(new Ctx { Node = cand[i], Pos = i + 1, Size = cand.Count });
                                if (p is Const && v is double ? Num(v) == i + 1 : Bool(v)) kept.Add(cand[i]);
                            }
                            cand = kept;
                        }
                        foreach (var k in cand) if (!next.Contains(k)) next.Add(k);
                    }
                    set = next;
                }
                return set;
            }
            static void Desc(XNode n, List<XNode> into) { into.Add(n); foreach (var k in n.Kids) Desc(k, into); }
        }

        sealed class Call : Expr
        {
            public string Name; public List<Expr> Args = new List<Expr>();
            public override object Eval(Ctx c)
            {
                var a = Args.Select(x => x.Eval(c)).ToList();
                switch (Name)
                {
                    case "timediff":
                        {
                            // timediff(t) is now - t in milliseconds; timediff(t1, t2) is t2 - t1.
                            DateTime t1, t2 = DateTime.UtcNow;
                            if (!TryTime(Str(a[0]), out t1)) return double.NaN;
                            if (a.Count > 1 && !TryTime(Str(a[1]), out t2)) return double.NaN;
                            return (t2 - t1).TotalMilliseconds;
                        }
                    case "band": return (double)(unchecked((long)(ulong)Big(a[0]) & (long)(ulong)Big(a[1])));
                    case "not": return !Bool(a[0]);
                    case "true": return true;
                    case "false": return false;
                    case "count": return (double)((List<XNode>)a[0]).Count;
                    case "contains": return Str(a[0]).Contains(Str(a[1]));
                    case "starts-with": return Str(a[0]).StartsWith(Str(a[1]), StringComparison.Ordinal);
                    case "string": return a.Count == 0 ? c.Node.StringValue : Str(a[0]);
                    case "number": return a.Count == 0 ? Num(c.Node.StringValue) : Num(a[0]);
                    case "boolean": return Bool(a[0]);
                    case "text": return c.Node.Text ?? string.Empty;
                    case "position": return (double)c.Pos;
                    case "last": return (double)c.Size;
                }
                throw new FormatException("unknown function " + Name + "()");
            }

            static decimal Big(object v)
            {
                string s = Str(v).Trim();
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return ulong.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                decimal d;
                if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return 0;
                return d < 0 ? (decimal)unchecked((ulong)(long)d) : d;
            }

            static bool TryTime(string s, out DateTime t)
            {
                return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t);
            }
        }

        // ---- parsing

        sealed class Tok { public char T; public string S; }   // T: n name, s string, d number, o operator/punct

        static List<Tok> Lex(string q)
        {
            // Queries copied out of QueryList XML may still hold entities.
            q = q.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
            var l = new List<Tok>();
            int i = 0;
            while (i < q.Length)
            {
                char c = q[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                int st = i;
                if (char.IsLetter(c) || c == '_')
                {
                    while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] == '_' || q[i] == '-' || q[i] == '.' || (q[i] == ':' && i + 1 < q.Length && q[i + 1] != ':'))) i++;
                    l.Add(new Tok { T = 'n', S = q.Substring(st, i - st) });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < q.Length && char.IsDigit(q[i + 1])))
                {
                    if (c == '0' && i + 1 < q.Length && (q[i + 1] == 'x' || q[i + 1] == 'X'))
                    {
                        i += 2;
                        while (i < q.Length && Uri.IsHexDigit(q[i])) i++;
                        l.Add(new Tok { T = 's', S = q.Substring(st, i - st) });   // kept as text; band() and comparisons read hex
                        continue;
                    }
                    while (i < q.Length && (char.IsDigit(q[i]) || q[i] == '.')) i++;
                    l.Add(new Tok { T = 'd', S = q.Substring(st, i - st) });
                }
                else if (c == '\'' || c == '"')
                {
                    int end = q.IndexOf(c, i + 1);
                    if (end < 0) throw new FormatException("unterminated string");
                    l.Add(new Tok { T = 's', S = q.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                }
                else
                {
                    string two = i + 1 < q.Length ? q.Substring(i, 2) : null;
                    if (two == "//" || two == "!=" || two == "<=" || two == ">=" || two == "..") { l.Add(new Tok { T = 'o', S = two }); i += 2; }
                    else if ("/[]()@*=<>,|.-".IndexOf(c) >= 0) { l.Add(new Tok { T = 'o', S = c.ToString() }); i++; }
                    else throw new FormatException("unexpected '" + c + "'");
                }
            }
            return l;
        }

        public static Expr Parse(string q) { return new P(Lex(q ?? "*")).Top(); }

        sealed class P
        {
            readonly List<Tok> t; int p;
            public P(List<Tok> t) { this.t = t; }
            Tok Peek { get { return p < t.Count ? t[p] : null; } }
            bool Op(string s) { var k = Peek; return k != null && k.T == 'o' && k.S == s; }
            bool Word(string s) { var k = Peek; return k != null && k.T == 'n' && k.S == s; }
            void Need(string s) { if (!Op(s)) throw new FormatException("expected '" + s + "'"); p++; }

            public Expr Top()
            {
                if (t.Count == 0) throw new FormatException("empty query");
                var e = Or();
                if (Peek != null) throw new FormatException("unexpected '" + Peek.S + "'");
                return e;
            }

            Expr Or() { var a = And(); while (Word("or")) { p++; a = new Bin { Op = "or", A = a, B = And() }; } return a; }
            Expr And() { var a = Eq(); while (Word("and")) { p++; a = new Bin { Op = "and", A = a, B = Eq() }; } return a; }
            Expr Eq() { var a = Rel(); while (Op("=") || Op("!=")) { string o = t[p++].S; a = new Bin { Op = o, A = a, B = Rel() }; } return a; }
            Expr Rel() { var a = Union(); while (Op("<") || Op("<=") || Op(">") || Op(">=")) { string o = t[p++].S; a = new Bin { Op = o, A = a, B = Union() }; } return a; }
            Expr Union() { var a = Unary(); while (Op("|")) { p++; a = new Bin { Op = "|", A = a, B = Unary() }; } return a; }
            Expr Unary() { if (Op("-")) { p++; return new Bin { Op = "neg", A = Unary() }; } return Primary(); }

            Expr Primary()
            {
                var k = Peek;
                if (k == null) throw new FormatException("unexpected end");
                if (k.T == 's') { p++; return new Const { V = k.S }; }
                if (k.T == 'd') { p++; return new Const { V = double.Parse(k.S, CultureInfo.InvariantCulture) }; }
                if (Op("(")) { p++; var e = Or(); Need(")"); return e; }
                if (k.T == 'n' && p + 1 < t.Count && t[p + 1].T == 'o' && t[p + 1].S == "(")
                {
                    var call = new Call { Name = k.S };
                    p += 2;
                    if (!Op(")"))
                    {
                        call.Args.Add(Or());
                        while (Op(",")) { p++; call.Args.Add(Or()); }
                    }
                    Need(")");
                    return call;
                }
                return Path();
            }

            Expr Path()
            {
                var pe = new PathExpr();
                if (Op("/") || Op("//"))
                {
                    pe.Absolute = true;
                    bool deep = t[p++].S == "//";
                    if (deep) pe.Steps.Add(new Step { Axis = "descendant-or-self" });
                    else if (!StartsStep()) return pe;    // "/" alone: the document
                }
                pe.Steps.Add(ReadStep());
                while (Op("/") || Op("//"))
                {
                    if (t[p++].S == "//") pe.Steps.Add(new Step { Axis = "descendant-or-self" });
                    pe.Steps.Add(ReadStep());
                }
                return pe;
            }

            bool StartsStep() { var k = Peek; return k != null && (k.T == 'n' || Op("*") || Op("@") || Op(".") || Op("..")); }

            Step ReadStep()
            {
                if (Op(".")) { p++; return new Step { Axis = "self" }; }
                if (Op("..")) { p++; return new Step { Axis = "parent" }; }
                var st = new Step { Axis = "child" };
                if (Op("@")) { p++; st.Axis = "attribute"; }
                if (Op("*")) p++;
                else if (Peek != null && Peek.T == 'n') st.Name = t[p++].S;
                else throw new FormatException("expected a name");
                while (Op("["))
                {
                    p++;
                    st.Preds.Add(Or());
                    Need("]");
                }
                return st;
            }
        }
    }
}
