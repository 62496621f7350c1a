/*
 * Holds the results of a network speed test and turns them into plain-language findings. PingStat
 * keeps per-target ping counts and timings, from which loss and reachability are derived.
 * SpeedResult gathers adapter, Wi-Fi, server and measurement fields filled in elsewhere, with -1
 * meaning a figure wasn't measured. Diagnose compares those fields against fixed thresholds and
 * returns status/text pairs, finding the router and internet targets by the names their PingStat
 * entries carry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

namespace MelriVan
{
    /// <summary>Latency + throughput figures for the Speed test page.</summary>
    public class PingStat
    {
        public string Name, Address;
        public int Sent, Received;                 // replies received
        public double Avg, Min, Max, Jitter;       // ms
        /// <summary>
        /// Loss is the share of sent pings without a reply, e.g. 10 sent and 9 received gives 10%.
        /// Zero sent counts as 0%, so an untested target doesn't look lossy.
        /// </summary>
        public double LossPct { get { return Sent == 0 ? 0 : 100.0 * (Sent - Received) / Sent; } }
        /// <summary>
        /// A target counts as reachable if at least one reply came back, whatever the loss.
        /// </summary>
        public bool Ok { get { return Received > 0; } }
    }

    public class SpeedResult
    {
        // ---- what's being tested (filled in first, shown immediately) ------
        public string Adapter, AdapterType, LocalIp, Gateway;
        public long LinkBps;                       // negotiated speed of the active adapter
        public string WifiSsid, WifiSignal, WifiBand, WifiRadio, WifiRate;

        // ---- who you are / where the test ran (from the speedtest server) ---
        public string PublicIp, Isp, ServerCity, Location;

        // ---- results ---------------------------------------------------------
        public DateTime When = DateTime.Now;
        /// <summary>
        /// readonly fixes only the list reference; entries can still be added.
        /// </summary>
        public readonly List<PingStat> Pings = new List<PingStat>();
        public double DnsMs = -1;                  // average time to resolve a name
        /// <summary>
        /// -1 means not measured; Diagnose skips the download and upload checks while these stay
        /// negative.
        /// </summary>
        public double DownMbps = -1, UpMbps = -1;
        public double IdlePingMs = -1, LoadedPingMs = -1;   // latency with the line idle vs while busy ("bufferbloat")
        public long BytesDown, BytesUp;            // how much was actually moved (for data use)
        public string Error;
        public bool Cancelled;
        public List<QuicTest.Probe> Quic;          // HTTP/3-over-QUIC attempts, if run

        /// <summary>
        /// Matches the exact name and returns null when no entry has it.
        /// </summary>
        public PingStat Ping(string name)
        {
            return Pings.FirstOrDefault(p => p.Name == name);
        }

        public bool IsWifi
        {
            // Wi-Fi is detected from the adapter type text containing "Wireless" in any case; a
            // null type counts as wired.
            get { return AdapterType != null && AdapterType.IndexOf("Wireless", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>Plain-English conclusions with actionable next steps.</summary>
        public List<Tuple<int, string>> Diagnose()
        {
            // Each finding pairs a Status value, stored as int, with its message. Findings are
            // appended in a fixed order: internet reachability, router, internet latency, DNS,
            // download, upload, bufferbloat, then Wi-Fi signal.
            var findings = new List<Tuple<int, string>>();   // status, text
            PingStat gw = Ping("Router (default gateway)");
            // Internet targets are those whose name starts with "Internet"; only ones with at
            // least one reply feed the latency figures.
            var inet = Pings.Where(p => p.Name.StartsWith("Internet") && p.Ok).ToList();
            // The acceptable router round trip is looser on Wi-Fi: 15 ms instead of 5 ms.
            double goodOnPing = IsWifi ? 15 : 5;

            // Reported only when internet targets were pinged and none replied; a measured
            // download softens it to a warning, since ping may just be blocked.
            if (inet.Count == 0)
                if (Pings.Any(p => p.Name.StartsWith("Internet"))) findings.Add(Tuple.Create(DownMbps > 0 ? Status.Warn : Status.Bad,
                    "No public server answered pings. Either the internet is down, or a firewall blocks ping (then the speed test below still tells the real story)."));

            if (gw != null)
            {
                // The router checks are exclusive and tried in order: no reply, then 2% loss or
                // more, then a slow average, else healthy.
                if (!gw.Ok) findings.Add(Tuple.Create(Status.Warn, "The router didn't answer pings. Many business routers/firewalls ignore ping on purpose - only a concern if the internet tests also fail."));
                else if (gw.LossPct >= 2) findings.Add(Tuple.Create(Status.Bad, string.Format("{0:0}% of pings to the router were lost. That's a problem inside the building: check the network cable and switch port" + (IsWifi ? ", or move closer to the Wi-Fi access point." : "."), gw.LossPct)));
                else if (gw.Avg > goodOnPing) findings.Add(Tuple.Create(Status.Warn, string.Format("The router takes {0:0} ms to answer (should be under {1:0} ms). " + (IsWifi ? "Weak Wi-Fi signal or a busy channel is the usual cause." : "A busy or faulty switch, or a bad cable, is the usual cause."), gw.Avg, goodOnPing)));
                else findings.Add(Tuple.Create(Status.Good, string.Format("Connection to the router is healthy ({0:0.#} ms, no loss).", gw.Avg)));
            }

            if (inet.Count > 0)
            {
                // Latency is the lowest average among answering servers, loss is the worst single
                // server, and jitter is averaged across them.
                double best = inet.Min(p => p.Avg), worstLoss = inet.Max(p => p.LossPct), jitter = inet.Average(p => p.Jitter);
                // Only report loss that the router looked OK for: if the router was already the bottleneck, say that instead.
                if (worstLoss >= 2 && (gw == null || !gw.Ok || gw.LossPct < 1))
                    findings.Add(Tuple.Create(Status.Bad, string.Format("{0:0}% packet loss to the internet but not to the router: the problem is at the modem or internet provider. Power-cycle the modem; call the provider if it continues.", worstLoss)));
                // A good-latency finding needs both a best of 50 ms or less and worst loss under
                // 2%; between 50 and 100 ms nothing is said.
                if (best > 100) findings.Add(Tuple.Create(Status.Warn, string.Format("Internet ping is high ({0:0} ms). Normal for satellite or cellular; for cable/fiber/DSL ask the provider.", best)));
                else if (best <= 50 && worstLoss < 2) findings.Add(Tuple.Create(Status.Good, string.Format("Internet response time is good ({0:0} ms to the nearest server).", best)));
                if (jitter > 20) findings.Add(Tuple.Create(Status.Warn, string.Format("Jitter is {0:0} ms - phone and video calls may sound choppy. Usually caused by Wi-Fi, or the line being busy with other traffic.", jitter)));
            }

            // Flags an average lookup above 150 ms; the default of -1 never triggers it.
            if (DnsMs > 150) findings.Add(Tuple.Create(Status.Warn, string.Format("Name lookups (DNS) are slow ({0:0} ms) - web pages will feel sluggish to start. Consider using 1.1.1.1 or 8.8.8.8 as DNS servers.", DnsMs)));

            if (DownMbps >= 0)
            {
                // LinkBps is bits per second, so a 100 Mbps link gives 100 here.
                double linkMbps = LinkBps / 1e6;
                if (DownMbps < 5) findings.Add(Tuple.Create(Status.Bad, string.Format("Download is very slow ({0:0.#} Mbps). Video calls and cloud software will struggle.", DownMbps)));
                else if (DownMbps < 25) findings.Add(Tuple.Create(Status.Warn, string.Format("Download is slow ({0:0.#} Mbps) - fine for one or two people, but not a busy office.", DownMbps)));
                else findings.Add(Tuple.Create(Status.Good, string.Format("Download speed is {0:0} Mbps.", DownMbps)));
                // Blames the PC's own link when the download is 70–110% of a link between 10 and
                // 100 Mbps. E.g. a 100 Mbps link and 94 Mbps down: 70 < 94 < 110, so it fires; on
                // a 1000 Mbps link it never does.
                if (linkMbps >= 10 && DownMbps > linkMbps * 0.7 && DownMbps < linkMbps * 1.1 && linkMbps <= 100)
                    findings.Add(Tuple.Create(Status.Warn, string.Format("The speed is limited by this PC's {0} network link, not by the internet. " +
                        (IsWifi ? "A better Wi-Fi signal (or 5 GHz band) would help." : "A 100 Mbps link usually means a damaged cable, an old switch, or a cable with only 4 wires - gigabit needs all 8."), Fmt.Bits(LinkBps))));
            }
            // An unmeasured upload (-1) fails the first test, so only a real figure below 3 Mbps
            // is flagged.
            if (UpMbps >= 0 && UpMbps < 3)
                findings.Add(Tuple.Create(Status.Warn, string.Format("Upload is slow ({0:0.#} Mbps). Sending large files, cloud backup and your video in calls will suffer.", UpMbps)));

            // Fires when loaded latency exceeds idle by more than 100 ms, e.g. 20 ms idle and 150
            // ms loaded.
            if (IdlePingMs > 0 && LoadedPingMs > 0 && LoadedPingMs - IdlePingMs > 100)
                findings.Add(Tuple.Create(Status.Warn, string.Format("Ping jumps from {0:0} to {1:0} ms while the line is busy (\"bufferbloat\"). Calls and remote sessions will lag whenever someone downloads. A router with SQM / Smart Queue fixes this.", IdlePingMs, LoadedPingMs)));
            int sig;
            // The signal text is parsed after dropping a trailing percent sign and spaces, e.g.
            // "42%" gives 42; text that isn't a number adds no finding.
            if (IsWifi && WifiSignal != null && int.TryParse(WifiSignal.TrimEnd('%', ' '), out sig) && sig < 50)
                findings.Add(Tuple.Create(Status.Warn, "The Wi-Fi signal is weak (" + WifiSignal + "). Move closer to the access point or add one nearer this PC."));
            return findings;
        }
    }
}
