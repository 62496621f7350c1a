/*
 * Keeps a table of live hardware readings keyed "group|name" and refreshes it on one background
 * sampler thread from performance counters, native memory status, WMI queries and an external GPU
 * command-line tool. Each pass runs every provider in turn. Each provider reports through Set,
 * which creates an entry the first time it is seen, appends to its history and tracks min and max
 * under the sync lock. Slow or rarely changing providers are throttled by timestamps or by the
 * pass counter, and drive temperatures run on a separate short-lived thread. Consumers bracket
 * their use with Start and Stop, listen to Updated and read copies through Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace MelriVan
{
    // Central live-sensor service. SensorHub.Instance.Start()/Stop() are
    // reference counted; one shared background thread samples every provider
    // below at the chosen interval while anyone is using it. Snapshots are
    // copies taken under lock - the UI thread formats them and never reads
    // live counters.
    public class SensorHub
    {
        public static readonly SensorHub Instance = new SensorHub();

        /// <summary>
        /// Live sensors keyed "group|name". The sampler, the drive-temperature thread and UI
        /// callers all use this table, so every access takes the sync lock.
        /// </summary>
        readonly Dictionary<string, Sensor> sensors = new Dictionary<string, Sensor>();
        readonly object sync = new object();
        /// <summary>
        /// Serializes whole sampling passes. A thread from an older generation that is still inside
        /// a pass makes a newly started thread wait, so two passes never run at once.
        /// </summary>
        readonly object sampleLock = new object();
        /// <summary>
        /// Keys of temperature sensors that come from drive SMART data, so callers can tell them
        /// apart through IsDriveTemp.
        /// </summary>
        readonly HashSet<string> driveTempKeys = new HashSet<string>();
        readonly Dictionary<string, int> gpuNumbers = new Dictionary<string, int>();   // adapter luid -> its "Graphics n"
        /// <summary>
        /// Last raw sample per category, counter and instance. Rate counters can only produce a
        /// value from two samples. Only ReadCat uses this, from the sampler thread.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, Dictionary<string, CounterSample>>> prev =
            new Dictionary<string, Dictionary<string, Dictionary<string, CounterSample>>>();

        Thread thread;
        /// <summary>
        /// Volatile so the sampler thread sees Stop clear it without taking the lock.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Number of Start calls not yet matched by Stop. Guarded by sync.
        /// </summary>
        int users;
        /// <summary>
        /// Generation of the current sampler thread. A thread started for an older generation exits
        /// once it sees a newer number. This covers Stop followed by Start before the old loop has
        /// finished.
        /// </summary>
        int gen;
        /// <summary>
        /// Grows with each new sensor, so sensors inside one group keep the order in which they
        /// were first seen.
        /// </summary>
        int orderSeq;
        /// <summary>
        /// Completed passes. Drives the fake waveform and the retry throttle in SampleLhm.
        /// </summary>
        long tick;
        double baseMhz;
        List<string> nvidiaSmi;
        bool nvidiaChecked;
        DateTime lastNvidia = DateTime.MinValue;
        DateTime lastBattery = DateTime.MinValue;
        DateTime lastDriveTemp = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, switched with Interlocked, so at most one drive-temperature thread runs at a
        /// time.
        /// </summary>
        int driveTempBusy;
        /// <summary>
        /// Once cleared it stays cleared, and every later pass reads "% Processor Time" instead.
        /// </summary>
        bool cpuUtilityWorks = true;
        public bool LhmFound;
        /// <summary>
        /// Count of passes in which no hardware-monitor namespace gave any sensor. Once it is above
        /// zero, SampleLhm retries less often.
        /// </summary>
        int lhmMiss;
        public string Notes = string.Empty;

        /// <summary>
        /// Raised on the sampler thread after each pass, outside both locks. Exceptions from
        /// handlers are swallowed, so handlers that touch UI must marshal to the UI thread
        /// themselves.
        /// </summary>
        public event EventHandler Updated;

        public bool IsDriveTemp(string key)
        {
            lock (sync) return driveTempKeys.Contains(key);
        }

        /// <summary>
        /// Each call adds a user even when the thread is already running. Only the call that finds
        /// running false starts a thread, and it gives that thread a fresh generation so any thread
        /// still winding down exits instead of sampling alongside it.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                users++;
                if (running) return;
                running = true;
                int myGen = ++gen;
                thread = new Thread(delegate () { Loop(myGen); })
                    { IsBackground = true, Name = "MelriVan sensors", Priority = ThreadPriority.BelowNormal };
                thread.Start();
            }
        }

        /// <summary>
        /// Removes one user, never going below zero, and the last user clears running. The loop
        /// notices within one 25 ms sleep step. The thread is not joined.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                users = Math.Max(0, users - 1);
                if (users == 0) running = false;
            }
        }

        /// <summary>
        /// Restarts each sensor's range from its current value, so the next readings widen it
        /// again.
        /// </summary>
        public void ResetMinMax()
        {
            lock (sync)
                foreach (Sensor s in sensors.Values)
                { s.Min = s.Value; s.Max = s.Value; }
        }

        // Deep copy so the UI can format and draw without locks.
        public List<Sensor> Snapshot()
        {
            lock (sync)
            {
                // Sensors not updated within this window are left out. At a 1000 ms interval the
                // window is max(45, 40) = 45 s; at 2000 ms it is 80 s. Devices that stop reporting
                // drop out of view without being removed.
                double stale = Math.Max(45, 40.0 * Settings.Current.SensorIntervalMs / 1000.0);
                return sensors.Values
                    .Where(s => (DateTime.Now - s.LastSeen).TotalSeconds < stale)
                    .OrderBy(s => s.Order)
                    .Select(s =>
                    {
                        // A new Sensor plus a copied History list, so the caller never holds a
                        // list the sampler is still appending to.
                        Sensor c = new Sensor { Key = s.Key, Group = s.Group, Name = s.Name, Tip = s.Tip,
                            Kind = s.Kind, Value = s.Value, Min = s.Min, Max = s.Max, GraphMax = s.GraphMax, Order = s.Order };
                        c.History.AddRange(s.History);
                        return c;
                    }).ToList();
            }
        }

        /// <summary>
        /// graphMax 0 means no fixed scale is given for the graph.
        /// </summary>
        void Set(string group, string name, SKind kind, double v, string tip)
        { Set(group, name, kind, v, tip, 0); }

        /// <summary>
        /// Records one reading. The entry is created on first use, and value, timestamp, range and
        /// history are updated under sync.
        /// </summary>
        void Set(string group, string name, SKind kind, double v, string tip, double graphMax)
        {
            // NaN or infinite readings are dropped before the entry is touched, so history, min
            // and max never contain them.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            string key = group + "|" + name;
            lock (sync)
            {
                Sensor s;
                // Only the first sighting sets kind, tip and order. If the first "Drives - Disk 0"
                // sensor arrives when orderSeq is 37, its order is 9 * 10000 + 37 = 90037.
                if (!sensors.TryGetValue(key, out s))
                {
                    s = new Sensor { Key = key, Group = group, Name = name, Kind = kind, Tip = tip,
                        Order = GroupOrder(group) * 10000 + orderSeq++ };
                    sensors[key] = s;
                }
                s.Value = v;
                s.LastSeen = DateTime.Now;
                // Overwritten on every call, so the scale from the latest caller wins.
                s.GraphMax = graphMax;
                // A NaN min or max counts as unset, so the first reading fills it.
                if (double.IsNaN(s.Min) || v < s.Min) s.Min = v;
                if (double.IsNaN(s.Max) || v > s.Max) s.Max = v;
                s.History.Add(v);
                // History length in samples: 60 s of history at a 1000 ms interval gives 60, and
                // 10 s at 250 ms gives 40. Intervals below 250 ms count as 250, and the length is
                // never below 10. The oldest samples are removed first.
                int max = Math.Max(10, Settings.Current.SensorHistorySeconds * 1000 / Math.Max(250, Settings.Current.SensorIntervalMs));
                while (s.History.Count > max) s.History.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns the index of the first listed name that the group starts with, so "Graphics 2"
        /// gives 2 and "Network - Wi-Fi" gives 10. Any other group gets 50 and sorts after all
        /// listed groups.
        /// </summary>
        static int GroupOrder(string g)
        {
            string[] order = { "Processor", "Memory", "Graphics", "Temperatures", "Thermal", "Fans", "Voltages", "Power", "Clocks", "Drives", "Network", "Battery" };
            for (int i = 0; i < order.Length; i++) if (g.StartsWith(order[i])) return i;
            return 50;
        }

        bool Alive(int myGen) { return running && myGen == gen; }

        // One shared sampler; every consumer reads SensorHub.Snapshot().
        void Loop(int myGen)
        {
            // Read once per hub and kept across restarts. If it stays 0, the effective-clock
            // reading is never produced.
            if (baseMhz <= 0)
            {
                ManagementBaseObject cpu = Wmi.First("SELECT MaxClockSpeed FROM Win32_Processor");
                baseMhz = Wmi.L(cpu, "MaxClockSpeed");
            }
            while (Alive(myGen))
            {
                Stopwatch sw = Stopwatch.StartNew();
                lock (sampleLock)
                {
                    // Checked again inside the lock, because waiting for sampleLock may have
                    // lasted past a Stop or a restart.
                    if (!Alive(myGen)) break;
                    // A failing pass is swallowed, so the loop keeps running. The tick count and
                    // the Updated event still advance.
                    try { SampleAll(); } catch { }
                }
                tick++;
                // The handler is copied to a local first, so an unsubscribe between the null check
                // and the call cannot cause a null call.
                EventHandler h = Updated;
                if (h != null) { try { h(this, EventArgs.Empty); } catch { } }
                // The wait is measured from the start of the pass, so a pass repeats every
                // max(interval, 100 ms) or after the pass itself, whichever is longer. With 1000
                // ms and a 300 ms pass, it sleeps about 700 ms in 25 ms steps, so Stop takes
                // effect quickly.
                while (Alive(myGen) && sw.ElapsedMilliseconds < Math.Max(100, Settings.Current.SensorIntervalMs))
                    Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Providers run in a fixed order, and that order sets the first-seen order inside shared
        /// groups. Thermal zones, for example, create their Temperatures entries before the GPU
        /// tool and the hardware monitor do. Each provider is wrapped, so one failure does not skip
        /// the rest.
        /// </summary>
        void SampleAll()
        {
            Try(SampleCpu);
            Try(SampleMemory);
            Try(SampleGpu);
            Try(SampleDisks);
            Try(SampleNetwork);
            Try(SampleThermalZones);
            if (Environment.GetEnvironmentVariable("MELRIVAN_FAKE_SENSORS") == "1") Try(SampleFake);
            // Due restamps its timestamp whenever it fires, even if the provider then fails, so a
            // failing provider is retried at the same rate.
            if (Due(ref lastNvidia, 5)) Try(SampleNvidia);
            Try(SampleLhm);
            if (Due(ref lastBattery, 5)) Try(SampleBattery);
            // Only launches the worker thread and returns at once. Its readings appear in a later
            // pass.
            if (Due(ref lastDriveTemp, 30)) StartDriveTemps();

            var notes = new System.Collections.Generic.List<string>();
            if (!Native.IsAdmin) notes.Add("Not running as Administrator: drive temperatures and some readings are unavailable.");
            if (!LhmFound) notes.Add("CPU core temperatures, fans and voltages need a hardware driver. Run LibreHardwareMonitor (free) alongside MelriVan and its readings appear here automatically.");
            // Rebuilt on every pass, so a note disappears as soon as its condition no longer
            // holds.
            Notes = string.Join("  ", notes.ToArray());
        }

        static void Try(Action a) { try { a(); } catch { } }

        /// <summary>
        /// The first call is always due, because the timestamps start at DateTime.MinValue.
        /// </summary>
        static bool Due(ref DateTime last, double seconds)
        {
            if ((DateTime.Now - last).TotalSeconds < seconds) return false;
            last = DateTime.Now;
            return true;
        }

        void StartDriveTemps()
        {
            // SMART queries can take seconds on a dying drive - never on the sampling thread
            if (Interlocked.CompareExchange(ref driveTempBusy, 1, 0) != 0) return;
            Thread t = new Thread(delegate ()
            {
                // The finally block clears the flag even after a failure, so a later pass can
                // start a new thread.
                try { SampleDriveTemps(); }
                catch { }
                finally { driveTempBusy = 0; }
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            t.Start();
        }

        // instance -> counter -> value for one counter category
        Dictionary<string, Dictionary<string, double>> ReadCat(string category, params string[] counters)
        {
            var result = new Dictionary<string, Dictionary<string, double>>();
            PerformanceCounterCategory cat = new PerformanceCounterCategory(category);
            // A single read returns every counter and instance in the category. Counters missing
            // from it are skipped.
            InstanceDataCollectionCollection all = cat.ReadCategory();
            Dictionary<string, Dictionary<string, CounterSample>> cachedInst;
            if (!prev.TryGetValue(category, out cachedInst)) { cachedInst = new Dictionary<string, Dictionary<string, CounterSample>>(); prev[category] = cachedInst; }
            foreach (string c in counters)
            {
                InstanceDataCollection data = all[c];
                if (data == null) continue;
                Dictionary<string, CounterSample> cached;
                if (!cachedInst.TryGetValue(c, out cached)) { cached = new Dictionary<string, CounterSample>(); cachedInst[c] = cached; }
                HashSet<string> seen = new HashSet<string>();
                foreach (InstanceData d in data.Values)
                {
                    string inst = d.InstanceName;
                    seen.Add(inst);
                    CounterSample s = d.Sample;
                    double value;
                    // Gauge counters are used raw. Every other type goes through Calculate with
                    // the previous sample.
                    if (IsInstant(s.CounterType)) value = s.RawValue;
                    else
                    {
                        CounterSample o;
                        // The first time an instance is seen, only its sample is cached and no
                        // value is produced, so new instances appear from the following pass.
                        if (!cached.TryGetValue(inst, out o)) { cached[inst] = s; continue; }
                        value = CounterSample.Calculate(o, s);
                    }
                    cached[inst] = s;
                    Dictionary<string, double> row;
                    // A row is made only when a value exists, so an instance can lack some of the
                    // requested counters.
                    if (!result.TryGetValue(inst, out row)) { row = new Dictionary<string, double>(); result[inst] = row; }
                    row[c] = value;
                }
                // Instances absent from this read are dropped from the cache, so a name that comes
                // back later starts fresh instead of being compared with an old sample.
                foreach (string k in cached.Keys.Where(k => !seen.Contains(k)).ToList()) cached.Remove(k);
            }
            return result;
        }

        static bool IsInstant(PerformanceCounterType t)
        {
            return t == PerformanceCounterType.NumberOfItems32 || t == PerformanceCounterType.NumberOfItems64
                || t == PerformanceCounterType.NumberOfItemsHEX32 || t == PerformanceCounterType.NumberOfItemsHEX64;
        }

        void SampleCpu()
        {
            Dictionary<string, Dictionary<string, double>> data = null;
            string counter = "% Processor Utility";
            if (cpuUtilityWorks)
            {
                try { data = ReadCat("Processor Information", "% Processor Utility", "% Processor Performance"); }
                catch { cpuUtilityWorks = false; }
                // The Count > 0 guard matters on the first pass. There, rate counters have no
                // earlier sample and give no rows, and empty data must not be taken as a missing
                // counter.
                if (data != null && data.Count > 0 && !data.Values.Any(x => x.ContainsKey(counter)))
                    cpuUtilityWorks = false;
            }
            if (!cpuUtilityWorks)
            {
                counter = "% Processor Time";
                // The first read after switching also gives no rate rows, so usage is missing for
                // one pass.
                data = ReadCat("Processor Information", "% Processor Time", "% Processor Performance");
            }
            if (data == null) return;
            Dictionary<string, double> total;
            if (data.TryGetValue("_Total", out total))
            {
                double u;
                if (total.TryGetValue(counter, out u))
                    Set("Processor", "CPU usage (total)", SKind.Percent, Math.Min(100, u),
                        "How busy the processor is overall - the same number Task Manager shows. Sustained 100 % means the CPU is the bottleneck.", 100);
                double perf;
                if (total.TryGetValue("% Processor Performance", out perf) && baseMhz > 0)
                    Set("Processor", "Effective clock", SKind.MHz, baseMhz * perf / 100.0,
                        "Average speed the cores are running at right now (base clock x current performance %). Above the base clock means turbo boost is working; well below while busy suggests thermal or power throttling.");
            }
            // Instances are named "group,index". Totals such as "0,_Total" are excluded, and the
            // rest are ordered by SortCore.
            var cores = data.Keys.Where(k => !k.Contains("_Total") && k.Contains(",")).OrderBy(SortCore).ToList();
            foreach (string core in cores)
            {
                double u;
                if (!data[core].TryGetValue(counter, out u)) continue;
                // "0,12" becomes "Thread 12", and "1,5" becomes "Thread  5 (CPU 1)"; the index is
                // padded to two characters.
                Set("Processor", "Thread " + core.Split(',')[1].PadLeft(2, ' ') + (core.StartsWith("0,") ? string.Empty : " (CPU " + core.Split(',')[0] + ")"),
                    SKind.Percent, Math.Min(100, u),
                    "Usage of one logical processor (thread). Uneven usage with one thread at 100 % means a program can only use one core.", 100);
            }
        }

        /// <summary>
        /// "1,5" maps to 1005. A part that does not parse counts as 0. Callers only pass keys that
        /// contain a comma, so p[1] exists.
        /// </summary>
        static int SortCore(string k)
        {
            string[] p = k.Split(',');
            int a, b;
            int.TryParse(p[0], out a); int.TryParse(p[1], out b);
            return a * 1000 + b;
        }

        void SampleMemory()
        {
            Native.MEMORYSTATUSEX m = Native.Memory();
            // A zero total means the query gave nothing. Returning here also avoids dividing by
            // zero.
            if (m.ullTotalPhys == 0) return;
            // Example: 16 GiB total and 4 GiB available gives 12 GiB used, which is 75 %.
            ulong used = m.ullTotalPhys - m.ullAvailPhys;
            Set("Memory", "Memory used", SKind.Percent, 100.0 * used / m.ullTotalPhys,
                "Percent of physical RAM in use. Constantly above 85-90 % means Windows is swapping to disk and the PC would benefit from more memory.", 100);
            Set("Memory", "Memory used (amount)", SKind.Bytes, used,
                "Amount of physical RAM in use right now.", m.ullTotalPhys);
            Set("Memory", "Memory available", SKind.Bytes, m.ullAvailPhys,
                "Memory free for new programs right now.", m.ullTotalPhys);
            // In this structure the total page-file field is the commit limit, so committed is the
            // limit minus what is still available, and the limit is the graph scale.
            ulong committed = m.ullTotalPageFile - m.ullAvailPageFile;
            Set("Memory", "Committed", SKind.Bytes, committed,
                "Memory promised to programs (RAM + page file). If this approaches the commit limit, programs start failing with 'out of memory'.", m.ullTotalPageFile);
        }

        void SampleGpu()
        {
            Dictionary<string, Dictionary<string, double>> raw;
            // Without this category, no Graphics sensors are produced.
            try { raw = ReadCat("GPU Engine", "Utilization Percentage"); }
            catch { return; }
            // instance name: pid_<n>_luid_0x..._0x..._phys_0_eng_<n>_engtype_<Type>
            // sum each engine across processes, then take the busiest engine of each type
            var byLuid = new Dictionary<string, Dictionary<string, double>>();
            var typeOfEngine = new Dictionary<string, string>();
            foreach (var e in raw)
            {
                double v;
                if (!e.Value.TryGetValue("Utilization Percentage", out v)) continue;
                string inst = e.Key;
                int li = inst.IndexOf("luid_"), pi = inst.IndexOf("_phys_"), gi = inst.IndexOf("_eng_"), ti = inst.IndexOf("_engtype_");
                if (li < 0 || pi < 0 || gi < 0 || ti < 0 || ti < gi) continue;
                // The luid part is "luid_0x..._0x...". The phys part runs from "_phys_" to
                // "_engtype_" and includes "_eng_<n>", so each engine of an adapter gets its own
                // key. Skipping the 9 characters of "_engtype_" leaves the type name.
                string luid = inst.Substring(li, pi - li);
                string phys = inst.Substring(pi, ti - pi);
                string engType = inst.Substring(ti + 9);
                Dictionary<string, double> d;
                if (!byLuid.TryGetValue(luid, out d)) { d = new Dictionary<string, double>(); byLuid[luid] = d; }
                double cur; d.TryGetValue(phys, out cur);
                // Adds up per-process rows: two processes at 20 % and 15 % on the same engine give
                // 35 %.
                d[phys] = cur + v;
                typeOfEngine[luid + "|" + phys] = engType;
            }
            var typesByLuid = new Dictionary<string, Dictionary<string, double>>();
            foreach (var kv in byLuid)
            {
                var t = new Dictionary<string, double>();
                foreach (var p in kv.Value)
                {
                    string et = typeOfEngine[kv.Key + "|" + p.Key];
                    // Keeps the busiest engine of each type: two 3D engines at 35 % and 10 % give
                    // 3D = 35 %.
                    double cur; t.TryGetValue(et, out cur); t[et] = Math.Max(cur, p.Value);
                }
                typesByLuid[kv.Key] = t;
            }
            // memory
            var mem = new Dictionary<string, Dictionary<string, double>>();
            // If memory counters fail, the map stays empty and engine usage is still reported.
            try { mem = ReadCat("GPU Adapter Memory", "Dedicated Usage", "Shared Usage"); } catch { }
            int n = 0;
            // Ordered by luid text, so adapters first seen in the same pass are numbered in a
            // stable order.
            foreach (var kv in typesByLuid.OrderBy(x => x.Key))
            {
                // Adapters with no busy engine and no dedicated memory in use, such as idle
                // virtual or render-only adapters, are skipped. Numbering counts only the adapters
                // that are shown, and an adapter keeps its number once given, so one skipped in a
                // later pass doesn't hand its number to the next.
                if (kv.Value.Count == 0 || (kv.Value.Values.All(x => x <= 0) && !mem.Keys.Any(k => k.Contains(kv.Key) && mem[k].ContainsKey("Dedicated Usage") && mem[k]["Dedicated Usage"] > 0))) continue;
                if (!gpuNumbers.TryGetValue(kv.Key, out n)) gpuNumbers[kv.Key] = n = gpuNumbers.Count + 1;
                // The plain "Graphics" name is used only when this pass saw a single adapter. The
                // count includes adapters skipped just above.
                string grp = typesByLuid.Count > 1 ? "Graphics " + n : "Graphics";
                // Overall usage is the busiest engine type, capped at 100.
                double overall = Math.Min(100, kv.Value.Values.Max());
                Set(grp, "GPU usage", SKind.Percent, overall,
                    "Graphics processor usage (busiest engine), matching Task Manager's GPU graph.", 100);
                double v;
                if (kv.Value.TryGetValue("3D", out v)) Set(grp, "3D engine", SKind.Percent, Math.Min(100, v),
                    "Usage of the 3D engine: games, desktop effects and many apps.", 100);
                if (kv.Value.TryGetValue("VideoDecode", out v)) Set(grp, "Video decode", SKind.Percent, Math.Min(100, v),
                    "Hardware video playback decoding (YouTube, Netflix, camera streams).", 100);
                if (kv.Value.TryGetValue("VideoEncode", out v)) Set(grp, "Video encode", SKind.Percent, Math.Min(100, v),
                    "Hardware video encoding (screen recording, video calls, streaming).", 100);
                if (kv.Value.TryGetValue("Copy", out v)) Set(grp, "Copy engine", SKind.Percent, Math.Min(100, v),
                    "Data transfers between system memory and the graphics card.", 100);
                foreach (var mk in mem)
                {
                    // A memory instance belongs to this adapter when its name contains the
                    // adapter's luid text.
                    if (!mk.Key.Contains(kv.Key)) continue;
                    double dm;
                    if (mk.Value.TryGetValue("Dedicated Usage", out dm) && dm > 0)
                        Set(grp, "Dedicated memory used", SKind.Bytes, dm,
                            "Graphics card memory (VRAM) in use. Running out causes stutter in games and 3D apps.");
                    double shm;
                    if (mk.Value.TryGetValue("Shared Usage", out shm) && shm > 0)
                        Set(grp, "Shared memory used", SKind.Bytes, shm,
                            "System RAM borrowed by the graphics processor. Integrated graphics use this instead of dedicated memory.");
                }
            }
        }

        void SampleDisks()
        {
            var data = ReadCat("PhysicalDisk", "% Idle Time", "Disk Read Bytes/sec", "Disk Write Bytes/sec");
            foreach (var kv in data.OrderBy(x => x.Key))
            {
                // The _Total instance is skipped, so only individual disks are shown.
                if (kv.Key == "_Total") continue;
                string grp = "Drives - Disk " + kv.Key;
                double v;
                if (kv.Value.TryGetValue("% Idle Time", out v))
                    Set(grp, "Active time", SKind.Percent, Math.Max(0, Math.Min(100, 100 - v)),
                        "Percent of time the drive is busy. Near 100 % with little data moving often means a slow or failing hard drive.", 100);
                double r, w;
                if (kv.Value.TryGetValue("Disk Read Bytes/sec", out r))
                    Set(grp, "Read speed", SKind.Rate, r, "Data being read from this drive right now.");
                if (kv.Value.TryGetValue("Disk Write Bytes/sec", out w))
                    Set(grp, "Write speed", SKind.Rate, w, "Data being written to this drive right now.");
            }
        }

        void SampleNetwork()
        {
            var data = ReadCat("Network Interface", "Bytes Received/sec", "Bytes Sent/sec", "Current Bandwidth");
            foreach (var kv in data.OrderBy(x => x.Key))
            {
                string inst = kv.Key;
                // Tunnel and loopback pseudo-adapters are skipped by name.
                if (inst.IndexOf("isatap", StringComparison.OrdinalIgnoreCase) >= 0
                    || inst.IndexOf("Teredo", StringComparison.OrdinalIgnoreCase) >= 0
                    || inst.IndexOf("Loopback", StringComparison.OrdinalIgnoreCase) >= 0
                    || inst.IndexOf("6to4", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                double bw, d, u;
                // Counters missing for an instance leave the value at 0.
                kv.Value.TryGetValue("Current Bandwidth", out bw);
                kv.Value.TryGetValue("Bytes Received/sec", out d);
                kv.Value.TryGetValue("Bytes Sent/sec", out u);
                Sensor existing; bool hasExisting;
                lock (sync) hasExisting = sensors.TryGetValue("Network - " + inst + "|Download", out existing);
                // An adapter appears only after it first moves data. Once its Download sensor
                // exists, it keeps updating even at zero traffic.
                if (!hasExisting && d == 0 && u == 0) continue;
                string grp = "Network - " + inst;
                Set(grp, "Download", SKind.Rate, d,
                    "Data coming in on this adapter right now." + (bw > 0 ? " Link speed: " + Fmt.Bits(bw) + "." : string.Empty));
                Set(grp, "Upload", SKind.Rate, u, "Data going out on this adapter right now.");
                if (bw > 0)
                    Set(grp, "Utilization", SKind.Percent, Math.Min(100, Math.Max(d, u) * 8 * 100 / bw),
                        "How much of the link speed is being used in the busier direction (download or upload). Near 100 % means the connection is saturated.", 100);
            }
        }

        // Deterministic data for documentation screenshots only
        // (MELRIVAN_FAKE_SENSORS=1).
        void SampleFake()
        {
            // Depends only on tick, so the same pass always gives the same values. The wave
            // repeats about every 38 passes.
            double wave = Math.Sin(tick / 6.0);
            bool hot = Environment.GetEnvironmentVariable("MELRIVAN_FAKE_HOT") == "1";
            Set("Temperatures", "Intel Core i5-13500 - CPU Package", SKind.Temp, (hot ? 97 : 71) + 4 * wave, "Reading from LibreHardwareMonitor (Temperature).");
            Set("Temperatures", "NVIDIA GeForce RTX 3050 (GPU)", SKind.Temp, 58 + 2 * wave, "NVIDIA graphics processor temperature (from the NVIDIA driver).");
            Set("Temperatures", "Samsung SSD 980 PRO 1TB (Disk 0)", SKind.Temp, 47, "Drive temperature from its SMART data.");
            Set("Temperatures", "WDC WD20EZBX-00AYRA0 (Disk 1)", SKind.Temp, 39, "Drive temperature from its SMART data.");
            // Registers the fake drive readings the same way SampleDriveTemps does, so IsDriveTemp
            // treats them alike.
            lock (sync) { driveTempKeys.Add("Temperatures|Samsung SSD 980 PRO 1TB (Disk 0)"); driveTempKeys.Add("Temperatures|WDC WD20EZBX-00AYRA0 (Disk 1)"); }
            Set("Fans", "Nuvoton NCT6798D - CPU Fan", SKind.Rpm, 1240 + 60 * wave, "Reading from LibreHardwareMonitor (Fan).");
            Set("Fans", "Nuvoton NCT6798D - System Fan #1", SKind.Rpm, 860, "Reading from LibreHardwareMonitor (Fan).");
            Set("Thermal", "Cooling limit TZ00", SKind.Percent, hot ? 62 : 100, "Cooling limit.", 100);
        }

        void SampleThermalZones()
        {
            Dictionary<string, Dictionary<string, double>> tz;
            try { tz = ReadCat("Thermal Zone Information", "Temperature", "High Precision Temperature", "% Passive Limit"); }
            catch { return; }
            foreach (var kv in tz.OrderBy(x => x.Key))
            {
                double v;
                // The ACPI prefix is removed, so "\_TZ.TZ00" becomes "TZ00".
                string name = kv.Key.Replace("\\_TZ.", string.Empty).Replace("_TZ.", string.Empty);
                // passive limit: 100 % = no throttling, lower = the firmware is
                // clamping performance to cool the zone down (thermal trip point)
                double pct;
                // Readings outside 0 to 100 are ignored.
                if (kv.Value.TryGetValue("% Passive Limit", out pct) && pct >= 0 && pct <= 100)
                    Set("Thermal", "Cooling limit " + name, SKind.Percent, pct,
                        "How fast the firmware lets the processor run to keep this area cool (ACPI passive cooling). 100 % means no limit. Below 100 % the PC is slowing itself down because it is too hot (thermal throttling) - usually dust in the fans or heatsink, a blocked vent, a failed fan or dried-out thermal paste.", 100);

                double c = double.NaN;
                // High precision is in tenths of a kelvin: 3232 gives 50.05 °C. Plain Temperature
                // is in kelvin: 318 gives 44.85 °C. Each is trusted only above its threshold.
                if (kv.Value.TryGetValue("High Precision Temperature", out v) && v > 2000) c = v / 10.0 - 273.15;
                else if (kv.Value.TryGetValue("Temperature", out v) && v > 200) c = v - 273.15;
                // Zones with no usable reading, or a result outside 1 to 150 °C, produce no
                // sensor.
                if (double.IsNaN(c) || c < 1 || c > 150) continue;
                Set("Temperatures", "ACPI thermal zone " + name, SKind.Temp, c,
                    "A temperature reported by the motherboard firmware (ACPI). Location varies by PC - often near the CPU or chipset. Some boards report a fixed placeholder value.");
            }
        }

        void SampleDriveTemps()
        {
            // Without administrator rights no query is made, and no drive temperatures appear.
            if (!Native.IsAdmin) return;
            List<ManagementBaseObject> drives = Wmi.Query("SELECT Index, Model FROM Win32_DiskDrive");
            foreach (ManagementBaseObject pd in Wmi.Query("root\\Microsoft\\Windows\\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
            {
                ManagementObject disk = pd as ManagementObject;
                if (disk == null) continue;
                string id = Wmi.S(pd, "DeviceId");
                // A storage disk is matched to a drive by comparing its DeviceId with the drive's
                // Index as text.
                ManagementBaseObject drive = drives.FirstOrDefault(x => Wmi.L(x, "Index").ToString() == id);
                // The name falls back from the cleaned model to the friendly name, then to "Disk",
                // and always ends with the disk number.
                string name = (Fmt.Clean(Wmi.S(drive, "Model")) ?? Wmi.S(pd, "FriendlyName") ?? "Disk") + " (Disk " + id + ")";
                try
                {
                    // Only the first related reliability counter is read. The loop breaks after it
                    // whether or not its temperature was usable.
                    foreach (ManagementObject rc in disk.GetRelated("MSFT_StorageReliabilityCounter"))
                    {
                        long tmp = Wmi.L(rc, "Temperature");
                        // Only readings from 1 to 149 are kept.
                        if (tmp > 0 && tmp < 150)
                        {
                            Set("Temperatures", name, SKind.Temp, tmp,
                                "Drive temperature from its SMART data (updated every 30 seconds). SSDs throttle around {T:70}; hard drives prefer under {T:45}.");
                            // Registered after Set, so IsDriveTemp can briefly return false for a
                            // sensor that already shows.
                            lock (sync) driveTempKeys.Add("Temperatures|" + name);
                        }
                        break;
                    }
                }
                catch { }
            }
        }

        void SampleNvidia()
        {
            // The tool is looked for once per hub. A tool installed later is not found until the
            // process restarts.
            if (!nvidiaChecked)
            {
                nvidiaChecked = true;
                nvidiaSmi = new List<string>();
                // use full paths only - the plain name resolves via PATH and
                // could be hijacked by a fake executable placed on the PATH
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string exe = System.IO.Path.Combine(sys, "nvidia-smi.exe");
                string fallback = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation\\NVSMI\\nvidia-smi.exe");
                if (File.Exists(exe)) nvidiaSmi.Add(exe);
                else if (File.Exists(fallback)) nvidiaSmi.Add(fallback);
            }
            if (nvidiaSmi == null || nvidiaSmi.Count == 0) return;
            // The six requested fields arrive in this order as c[0] to c[5]: name, temperature,
            // fan, power, core clock, memory clock. 4000 is passed as the run limit.
            string txt = Collect.RunHidden(nvidiaSmi[0], "--query-gpu=name,temperature.gpu,fan.speed,power.draw,clocks.gr,clocks.mem --format=csv,noheader,nounits", 4000);
            if (string.IsNullOrEmpty(txt)) return;
            // One line per GPU. Lines with fewer than six fields, such as a trailing empty line,
            // are skipped.
            foreach (string line in txt.Split('\n'))
            {
                string[] c = line.Split(',').Select(x => x.Trim()).ToArray();
                if (c.Length < 6) continue;
                double v;
                // Each field is parsed on its own, so a field that is not a number drops only that
                // sensor.
                if (Num(c[1], out v)) Set("Temperatures", c[0] + " (GPU)", SKind.Temp, v, "NVIDIA graphics processor temperature (from the NVIDIA driver). Most NVIDIA cards are fine up to about {T:83} under load.");
                if (Num(c[2], out v)) Set("Fans", c[0] + " fan", SKind.Percent, v, "NVIDIA graphics card fan speed as a percent of maximum.", 100);
                if (Num(c[3], out v)) Set("Power", c[0] + " power draw", SKind.Watt, v, "Power the NVIDIA graphics card is drawing right now.");
                if (Num(c[4], out v)) Set("Clocks", c[0] + " core clock", SKind.MHz, v, "NVIDIA graphics core clock right now.");
                if (Num(c[5], out v)) Set("Clocks", c[0] + " memory clock", SKind.MHz, v, "NVIDIA graphics memory clock right now.");
            }
        }

        /// <summary>
        /// Invariant culture, so "45.3" parses even where the local decimal separator is a comma.
        /// </summary>
        static bool Num(string s, out double v) { return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v); }

        void SampleLhm()
        {
            // After a miss, a pass looks again only when tick is a multiple of 15. At a 1000 ms
            // interval, that is about every 15 s.
            if (!LhmFound && lhmMiss > 0 && tick % 15 != 0) return;
            bool found = false;
            // The namespaces are tried in this order. The first one that gives any sensor ends the
            // search.
            foreach (string ns in new[] { "root\\LibreHardwareMonitor", "root\\OpenHardwareMonitor" })
            {
                List<ManagementBaseObject> hardware = Wmi.Query(ns, "SELECT Identifier, Name FROM Hardware");
                if (hardware.Count == 0) continue;
                var hwNames = new Dictionary<string, string>();
                foreach (ManagementBaseObject hw in hardware)
                    hwNames[Wmi.S(hw, "Identifier") ?? string.Empty] = Wmi.S(hw, "Name");
                foreach (ManagementBaseObject s in Wmi.Query(ns, "SELECT Name, SensorType, Value, Parent FROM Sensor"))
                {
                    string type = Wmi.S(s, "SensorType");
                    double v;
                    // Sensors whose Value does not convert to a number are skipped.
                    try { v = Convert.ToDouble(Wmi.Get(s, "Value")); }
                    catch { continue; }
                    string parent;
                    hwNames.TryGetValue(Wmi.S(s, "Parent") ?? string.Empty, out parent);
                    // With a known parent the name is "parent - sensor", which keeps sensors of
                    // the same name on different hardware apart.
                    string name = (parent != null ? parent + " - " : string.Empty) + Wmi.S(s, "Name");
                    string tip = "Reading from " + (ns.Contains("Libre") ? "LibreHardwareMonitor" : "OpenHardwareMonitor") + " (" + type + ").";
                    switch (type)
                    {
                        case "Temperature":
                            Set("Temperatures", name, SKind.Temp, v, tip + " Most CPUs are fine up to about {T:85-90} under full load; sustained {T:95}+ means cleaning, new thermal paste or better cooling.");
                            break;
                        case "Fan":
                            Set("Fans", name, SKind.Rpm, v, tip + " A fan showing 0 RPM under load may have failed (some fans stop on purpose when cool).");
                            break;
                        case "Voltage":
                            Set("Voltages", name, SKind.Volt, v, tip);
                            break;
                        case "Power":
                            Set("Power", name, SKind.Watt, v, tip);
                            break;
                        case "Clock":
                            Set("Clocks", name, SKind.MHz, v, tip);
                            break;
                    }
                    // Set for every sensor with a numeric value, including types not shown here,
                    // so such a namespace still counts as found.
                    found = true;
                }
                if (found) break;
            }
            // Also controls the hardware-driver note built at the end of SampleAll.
            LhmFound = found;
            if (!found) lhmMiss++;
        }

        void SampleBattery()
        {
            ManagementBaseObject bat = Wmi.First("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery");
            // A machine without a battery produces no Battery group.
            if (bat == null) return;
            // The charge sensor uses a fixed 0 to 100 graph scale.
            double pct = Wmi.L(bat, "EstimatedChargeRemaining");
            Set("Battery", "Charge", SKind.Percent, pct, "Current battery charge level.", 100);
            ManagementBaseObject bs = Wmi.First("root\\wmi", "SELECT * FROM BatteryStatus");
            if (bs != null)
            {
                double drain = Wmi.L(bs, "DischargeRate");
                double charge = Wmi.L(bs, "ChargeRate");
                // The rates are reported in milliwatts: 12500 becomes 12.5 W. A zero rate means
                // that direction is inactive and is not shown.
                if (drain > 0) Set("Battery", "Discharge rate", SKind.Watt, drain / 1000.0, "Power being drawn from the battery right now. Lower means longer battery life.");
                if (charge > 0) Set("Battery", "Charge rate", SKind.Watt, charge / 1000.0, "Power going into the battery right now.");
                double mv = Wmi.L(bs, "Voltage");
                // Millivolts to volts: 12600 becomes 12.6 V.
                if (mv > 0) Set("Battery", "Voltage", SKind.Volt, mv / 1000.0, "Battery voltage.");
            }
        }
    }
}
