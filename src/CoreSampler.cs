/*
 * Samples per-core load and clock speed once a second and writes the results into the static
 * fields, then raises Updated. The readings come from the Processor Information performance
 * counters, or from a synthetic layout when MELRIVAN_FAKE_SENSORS is "1". Start and Stop are
 * reference counted: the first caller builds the core list and timer, and the last caller disposes
 * them. Cumulative counters become interval rates by keeping each counter's previous raw sample
 * per instance, so real readings begin on the second tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MelriVan
{
public static class CoreSampler
{
    public static List<CoreInfo> Cores = new List<CoreInfo>();
    // "Processor Performance" is reported relative to the base clock
    public static double BaseMhz;
    public static double TotalLoad = double.NaN;
    public static double AvgMhz = double.NaN;
    public static event Action Updated;

    private static readonly object gate = new object();
    private static int users;
    private static bool utilityWorks = true;
    private static Dictionary<string, Dictionary<string, CounterSample>> prev =
        new Dictionary<string, Dictionary<string, CounterSample>>();
    private static Timer timer;

    public static void Start()
    {
        lock (gate)
        {
            // Only the first caller starts the timer; later callers just raise the count that Stop
            // lowers.
            if (users++ > 0) return;
            if (Cores.Count == 0) Cores = Fake ? FakeLayout() : CoreLayout.Read();
            // A due time of 0 fires the first sample at once, then every 1000 ms on a thread-pool
            // thread.
            timer = new Timer(_ =>
            {
                Sample();
            }, null, 0, 1000);
        }
    }

    public static void Stop()
    {
        lock (gate)
        {
            // A Stop without a matching Start leaves the count at zero instead of taking it
            // negative.
            if (users == 0 || --users > 0) return;
            if (timer != null) { timer.Dispose(); timer = null; }
            // Old samples are dropped so the first rates after a restart are not computed across
            // the pause. A tick still running holds prev's lock, so the clear waits for it.
            lock (prev) prev.Clear();
        }
    }

    private static bool Fake
    {
        get { return Environment.GetEnvironmentVariable("MELRIVAN_FAKE_SENSORS") == "1"; }
    }

    // A hybrid layout: P-cores then E-cores
    private static List<CoreInfo> FakeLayout()
    {
        int pcores = 8, ecores = 16;
        string[] sizes = (Environment.GetEnvironmentVariable("MELRIVAN_FAKE_CORES") ?? "").Split(',');
        // Only a value with exactly two comma parts, such as "4,8", replaces the defaults; an
        // unparsable part becomes 0, so "4,x" gives four P-cores and no E-cores.
        if (sizes.Length == 2) { int.TryParse(sizes[0], out pcores); int.TryParse(sizes[1], out ecores); }
        var cores = new List<CoreInfo>();
        var flags = new List<int>();
        int n = 0;
        for (int i = 0; i < pcores + ecores; i++)
        {
            var c = new CoreInfo();
            c.Threads.Add("0," + (n++));
            // Thread names run on in group 0: with the defaults, P-cores get "0,0" to "0,15" in
            // pairs and E-cores get "0,16" to "0,31".
            if (i < pcores) c.Threads.Add("0," + (n++));   // SMT; E-cores have none
            cores.Add(c);
            flags.Add(i < pcores ? 1 : 0);
        }
        CoreLayout.Label(cores, flags);
        return cores;
    }

    private static void Sample()
    {
        // Guard against re-entrancy if the tick overruns the interval
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        try
        {
            if (Fake) SampleFake(); else lock (prev) SampleReal();
            // Copying the event first means a handler removed after the null check cannot leave a
            // null delegate to call.
            var u = Updated;
            if (u != null) u();
        }
        catch (Exception ex) { StartLog.Write("core sampler: " + ex.Message); }
        finally { busy = 0; }
    }

    private static int busy;
    private static long tick;

    private static void SampleFake()
    {
        tick++;
        BaseMhz = 2200;
        var r = new Random((int)tick);
        double load = 0, mhz = 0;
        for (int i = 0; i < Cores.Count; i++)
        {
            var c = Cores[i];
            double f = Math.Sin((tick + i * 3) / 4.0);
            // Load swings around 55 for P-cores or 30 otherwise, by up to 35 plus noise from -8 to
            // 7, and is clamped to 1..100.
            c.Load = Math.Max(1, Math.Min(100, (c.Performance ? 55 : 30) + 35 * f + r.Next(-8, 8)));
            c.Mhz = c.Performance ? 4489 - (f < -0.5 ? 1200 : 0) : (i % 7 == 3 ? 1097 : 3591);
            c.PeakMhz = Math.Max(c.PeakMhz, c.Mhz);
            load += c.Load; mhz += c.Mhz;
        }
        TotalLoad = load / Cores.Count;
        AvgMhz = mhz / Cores.Count;
    }

    private static void SampleReal()
    {
        string utilName = utilityWorks ? "% Processor Utility" : "% Processor Time";
        InstanceDataCollectionCollection all;
        try { all = new PerformanceCounterCategory("Processor Information").ReadCategory(); }
        catch { return; }

        var util = Rates(all, utilName);
        // When the utility counter is missing, this tick is dropped and later ticks read %
        // Processor Time instead.
        if (util == null && utilityWorks) { utilityWorks = false; return; }  // retry with basic counters
        var perf = Rates(all, "% Processor Performance");

        if (all.Contains("Processor Frequency"))
        {
            var fc = all["Processor Frequency"];
            if (fc.Contains("_Total")) BaseMhz = fc["_Total"].RawValue;
            else foreach (InstanceData d in fc.Values) { BaseMhz = d.RawValue; break; }
        }
        if (util == null) return;

        double tl = 0, ml = 0; int tn = 0, mn = 0;
        foreach (CoreInfo c in Cores)
        {
            double load = 0, mhz = 0; int n = 0;
            foreach (string name in c.Threads)
            {
                double u;
                // Each thread is capped at 100 before averaging, and threads without a rate, as on
                // the first tick, are left out of the average.
                if (util.TryGetValue(name, out u)) { load += Math.Min(100, u); n++; }
                double p;
                // Frequency isn't SMT-shared, so take the max of the threads
                if (perf != null && perf.TryGetValue(name, out p) && BaseMhz > 0) mhz = Math.Max(mhz, BaseMhz * p / 100);
            }
            // A core where none of the threads had a rate gets NaN rather than 0.
            c.Load = n > 0 ? load / n : double.NaN;
            c.Mhz = mhz > 0 ? mhz : double.NaN;
            if (mhz > c.PeakMhz) c.PeakMhz = mhz;
            if (n > 0) { tl += c.Load; tn++; }
            if (mhz > 0) { ml += mhz; mn++; }
        }
        // Overall load is Task Manager's _Total instance (never inflated)
        double t;
        // Rates drops the per-group ",_Total" instances but keeps "_Total"; when it is absent, the
        // mean of the core loads is used.
        TotalLoad = util.TryGetValue("_Total", out t) ? Math.Min(100, t) : (tn > 0 ? tl / tn : double.NaN);
        AvgMhz = mn > 0 ? ml / mn : double.NaN;
    }

    // Turns a cumulative rate counter into per-interval percentages per instance
    private static Dictionary<string, double> Rates(InstanceDataCollectionCollection all, string counter)
    {
        if (!all.Contains(counter)) return null;
        Dictionary<string, CounterSample> last;
        if (!prev.TryGetValue(counter, out last)) { last = new Dictionary<string, CounterSample>(); prev[counter] = last; }
        var rates = new Dictionary<string, double>();
        foreach (InstanceData d in all[counter].Values)
        {
            string name = d.InstanceName;
            if (name.EndsWith(",_Total")) continue;   // per-group totals
            CounterSample s = d.Sample;
            CounterSample p;
            // The first reading of an instance only stores its sample, so rates appear from the
            // second call on.
            if (last.TryGetValue(name, out p)) rates[name] = CounterSample.Calculate(p, s);
            last[name] = s;
        }
        return rates;
    }
}
}
