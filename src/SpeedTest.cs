/*
 * Measures an internet connection and turns the findings into report rows and a history file. Run
 * works in a fixed order: local adapter and gateway, pings, DNS timing, provider details and idle
 * latency, the optional QUIC check, then download and upload. Each step fills the same
 * SpeedResult, and most steps catch their own errors so a missing detail leaves its field unset
 * instead of ending the run. Connection hands the DNS server list to PingAll through a
 * thread-static field, so both must run on the thread that calls Run. Finished runs are appended
 * to a CSV that History reads back per computer, and Rows builds the labelled grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelriVan
{
    /// <summary>
    /// A speed and connection-quality test.
    ///
    /// It uses Cloudflare's public speed-test endpoints: a download and an upload over several
    /// parallel connections, ping while idle and under load, and jitter. An optional QUIC
    /// (HTTP/3) check is run as well.
    ///
    /// Connection details (adapter, link speed, IP addresses, gateway, DNS servers, Wi-Fi signal
    /// and rate, public IP, provider) come from the local machine and the test service.
    /// </summary>
    public static class SpeedTest
    {
        /// <summary>
        /// phase is the text shown to the user and fraction runs from 0 to 1 across the whole test;
        /// live is -1 outside the transfer phases and the current Mbps estimate during them.
        /// </summary>
        public delegate void Progress(string phase, double fraction, double live);

        // Several parallel streams, because a single stream rarely saturates a fast line.
        private const int DownStreams = 6, UpStreams = 4;
        /// <summary>
        /// Wall-clock length of each transfer phase in seconds; the download phase can end sooner
        /// when the byte cap is reached.
        /// </summary>
        private const double DownSeconds = 10, UpSeconds = 8;
        /// <summary>
        /// Seconds after the phase starts before bytes are counted toward the reported average.
        /// </summary>
        private const double WarmUp = 1.5;                    // ignore TCP slow start when computing the average
        private const long MaxDownloadBytes = 1500000000L;    // safety cap, 1.5 GB

        // DNS servers found for this connection are kept here for the ping test.
        [ThreadStatic] private static List<string> dnsServers;

        /// <summary>
        /// The test service root URL, read again on every use so the environment variable can
        /// redirect each request.
        /// </summary>
        public static string Base
        {
            get
            {
                // When set, this environment variable replaces the default service, for example a
                // local test server.
                string env = Environment.GetEnvironmentVariable("MELRIVAN_SPEEDTEST_BASE");
                return string.IsNullOrEmpty(env) ? "https://speed.cloudflare.com" : env.TrimEnd('/');
            }
        }

        // -----------------------------------------------------------------------------------
        // Running the test.
        // -----------------------------------------------------------------------------------

        public static SpeedResult Run(Progress progress, System.Threading.CancellationToken ct)
        {
            // The result object is returned in every case: complete, cancelled partway with
            // Cancelled set, or with Error holding the message of an exception that escaped a
            // step.
            SpeedResult r = new SpeedResult();
            try
            {
                // Make sure HTTPS works even on old .NET defaults.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The limit is raised to at least 32 so six download streams plus the latency
                // probe to the same host are not queued behind the framework's small per-host
                // connection limit.
                ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 32);
                // Turning off Expect: 100-continue makes upload requests send their body at once
                // instead of waiting for the server's interim reply first.
                ServicePointManager.Expect100Continue = false;
            }
            catch { }
            try
            {
                progress("Finding the network connection", 0.02, -1);
                // This must come before PingAll, which reads the gateway set here and the DNS
                // server list stored in the thread-static field.
                Connection(r);

                PingAll(r, progress, ct);
                // After a cancellation the partial result is returned without being saved, so only
                // complete runs reach the history file.
                if (ct.IsCancellationRequested) { r.Cancelled = true; return r; }

                progress("Timing DNS name lookups", 0.30, -1);
                r.DnsMs = DnsTime();

                progress("Finding your internet provider", 0.33, -1);
                Meta(r);
                // Five requests are sent; the first is dropped inside HttpLatency, so the median
                // comes from up to four samples.
                r.IdlePingMs = HttpLatency(5);

                progress("Checking QUIC (HTTP/3)", 0.35, -1);
                // Any exception from the QUIC check is swallowed and leaves Quic null, which Rows
                // uses to skip the QUIC section.
                try { r.Quic = QuicTest.Run(); } catch { /* optional check */ }
                if (ct.IsCancellationRequested) { r.Cancelled = true; return r; }

                // Download runs before upload, and the progress fractions inside Transfer assume
                // that order (0.36 to 0.68, then 0.68 to 0.98).
                r.DownMbps = Transfer(r, true, progress, ct);
                if (ct.IsCancellationRequested) { r.Cancelled = true; return r; }

                r.UpMbps = Transfer(r, false, progress, ct);
                if (ct.IsCancellationRequested) { r.Cancelled = true; return r; }

                progress("Done", 1.0, -1);
                // Saving happens only on this path, after both transfers have finished without
                // cancellation.
                Save(r);
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
            }
            return r;
        }

        // -----------------------------------------------------------------------------------
        // Local connection - the adapter being used, Wi-Fi details, the gateway, and the DNS
        // servers it uses.
        // -----------------------------------------------------------------------------------

        private static void Connection(SpeedResult r)
        {
            // Every detail here is optional; if no adapter qualifies, the result keeps its
            // adapter, IP and gateway fields unset, and PingAll then has no router target.
            try
            {
                // The adapter carrying the default route.
                var pick = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => new { n, p = n.GetIPProperties() })
                    .Where(x => x.p.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                                           && !g.Address.Equals(IPAddress.Any)))
                    .OrderByDescending(x => x.n.Speed)
                    .FirstOrDefault();

                if (pick == null) return;

                r.Adapter = pick.n.Description;
                r.AdapterType = pick.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wireless (Wi-Fi)"
                              : pick.n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Wired (Ethernet)"
                              : pick.n.NetworkInterfaceType.ToString();
                r.LinkBps = pick.n.Speed;

                var ip4 = pick.p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ip4 != null) r.LocalIp = ip4.Address.ToString();

                // First cannot throw here, because the chosen interface passed the same gateway
                // test in the query above.
                var gw = pick.p.GatewayAddresses.First(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                                       && !g.Address.Equals(IPAddress.Any));
                r.Gateway = gw.Address.ToString();

                // Wi-Fi specifics come from netsh. The .NET API does not expose band or receive rate.
                if (pick.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) Wifi(r);

                // DNS servers in use, for the ping test.
                dnsServers = pick.p.DnsAddresses.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                  .Select(a => a.ToString()).Distinct().Take(2).ToList();
            }
            catch { /* best effort - the internet test still works without this */ }
        }

        /// <summary>
        /// Reads the text output of "netsh wlan show interfaces"; on a machine without Wi-Fi, or if
        /// netsh fails, the catch leaves every Wi-Fi field null.
        /// </summary>
        private static void Wifi(SpeedResult r)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "wlan show interfaces") {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    // The output is read to the end before waiting, so the child process cannot
                    // block on a full output pipe while this thread waits for it to exit.
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    foreach (string raw in outp.Split('\n'))
                    {
                        // Only the first colon splits key from value, so values that contain
                        // colons themselves stay whole.
                        int c = raw.IndexOf(':');
                        if (c < 0) continue;
                        string key = raw.Substring(0, c).Trim();
                        string val = raw.Substring(c + 1).Trim();
                        // Keys are compared exactly, so a line whose key merely contains "SSID",
                        // such as "BSSID", does not overwrite the network name.
                        if (key == "SSID") r.WifiSsid = val;
                        else if (key == "Signal") r.WifiSignal = val;
                        else if (key == "Band") r.WifiBand = val;
                        else if (key == "Radio type") r.WifiRadio = val;
                        else if (key.StartsWith("Receive rate")) r.WifiRate = val + " Mbps";
                    }
                }
            }
            catch { /* no Wi-Fi */ }
        }

        // -----------------------------------------------------------------------------------
        // Ping: gateway, DNS servers and well-known internet hosts.
        // -----------------------------------------------------------------------------------

        private static void PingAll(SpeedResult r, Progress progress, System.Threading.CancellationToken ct)
        {
            // Targets are pinged in this order: router, local DNS servers, then the internet
            // hosts.
            var targets = new List<KeyValuePair<string, string>>();
            if (r.Gateway != null) targets.Add(new KeyValuePair<string, string>("Router (default gateway)", r.Gateway));
            // A DNS server is skipped when it equals the gateway or one of the three public hosts
            // added below, so no address is pinged twice. The suffix uses the server's position in
            // the original list, so if server 1 is skipped only "DNS server 2" appears.
            if (dnsServers != null)
                for (int i = 0; i < dnsServers.Count; i++)
                    if (dnsServers[i] != r.Gateway && dnsServers[i] != "1.1.1.1" && dnsServers[i] != "8.8.8.8" && dnsServers[i] != "9.9.9.9")
                        targets.Add(new KeyValuePair<string, string>("DNS server" + (dnsServers.Count > 1 ? " " + (i + 1) : ""), dnsServers[i]));

            // Well-known public servers on the internet, or the test server where
            // MELRIVAN_SPEEDTEST_BASE points the test elsewhere.
            if (Base != "https://speed.cloudflare.com") targets.Add(new KeyValuePair<string, string>("Internet - test server", new Uri(Base).Host));
            else
            {
            // With the default service, three public resolvers stand in for "the internet"; with a
            // custom base only that server's host is pinged.
            targets.Add(new KeyValuePair<string, string>("Internet - Cloudflare", "1.1.1.1"));
            targets.Add(new KeyValuePair<string, string>("Internet - Google", "8.8.8.8"));
            targets.Add(new KeyValuePair<string, string>("Internet - Quad9", "9.9.9.9"));
            }

            for (int i = 0; i < targets.Count; i++)
            {
                if (ct.IsCancellationRequested) return;
                // Progress moves from 0.04 toward 0.29 in equal steps; with five targets, the
                // third (i = 2) reports 0.04 + 0.25 × 2 / 5 = 0.14.
                progress("Pinging " + targets[i].Key + " (" + targets[i].Value + ")", 0.04 + 0.25 * i / targets.Count, -1);
                r.Pings.Add(PingOne(targets[i].Key, targets[i].Value, 10, ct));
            }
        }

        /// <summary>
        /// Sends up to n echo requests one after another, each with a one-second timeout and 200 ms
        /// apart, and reports count, loss and timing statistics for the replies.
        /// </summary>
        public static PingStat PingOne(string name, string addr, int n, System.Threading.CancellationToken ct)
        {
            var stat = new PingStat { Name = name, Address = addr };
            List<double> times = new List<double>();
            using (Ping p = new Ping())
            {
                for (int i = 0; i < n && !ct.IsCancellationRequested; i++)
                {
                    // Sent is counted before the attempt, so an exception thrown by Send still
                    // counts as a lost packet.
                    stat.Sent++;
                    try
                    {
                        PingReply rp = p.Send(addr, 1000);
                        // A reply reported as 0 ms is recorded as 0.5 ms, so a fast local hop
                        // still shows a nonzero time.
                        if (rp.Status == IPStatus.Success) { stat.Received++; times.Add(Math.Max(rp.RoundtripTime, 0.5)); }
                    }
                    catch { /* timeout */ }
                    // An unreachable host fails fast - stop early instead of waiting for ten timeouts.
                    if (stat.Sent == 3 && stat.Received == 0) break;
                    System.Threading.Thread.Sleep(200);
                }
            }
            // When no reply arrived, Avg, Min, Max and Jitter keep their defaults, and the Ok flag
            // on PingStat decides whether they are shown.
            if (times.Count > 0)
            {
                stat.Avg = times.Average();
                stat.Min = times.Min();
                stat.Max = times.Max();
                // Jitter: mean difference between consecutive round trips.
                stat.Jitter = times.Count > 1 ? Enumerable.Range(1, times.Count - 1).Average(i => Math.Abs(times[i] - times[i - 1])) : 0;
            }
            return stat;
        }

        /// <summary>
        /// Returns the mean time in milliseconds of the lookups that succeeded, or -1 when every
        /// lookup failed. Failed names add nothing to the average.
        /// </summary>
        private static double DnsTime()
        {
            string[] hosts = { "www.wikipedia.org", "www.bing.com", "www.amazon.com", "www.apple.com" };
            List<double> t = new List<double>();
            foreach (string h in hosts)
            {
                Stopwatch sw = Stopwatch.StartNew();
                try { Dns.GetHostAddresses(h); t.Add(sw.Elapsed.TotalMilliseconds); }
                catch { }
            }
            return t.Count == 0 ? -1 : t.Average();
        }

        // -----------------------------------------------------------------------------------
        // HTTP
        // -----------------------------------------------------------------------------------

        private static HttpWebRequest Req(string url, string method)
        {
            // Every request made to the test service goes through this helper, so its 15-second
            // limits apply to connecting, reading and writing alike.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = "MelriVan/1.9.7";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // Decompression stays off so the bytes counted during the transfer are the bytes that
            // crossed the network.
            req.AutomaticDecompression = DecompressionMethods.None;
            // Keep-alive lets the repeated latency probes and transfer requests reuse open
            // connections instead of opening a new one each time.
            req.KeepAlive = true;
            return req;
        }

        private static void Meta(SpeedResult r)
        {
            try
            {
                using (var resp = Req(Base + "/meta", "GET").GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    // The response is parsed as a loose dictionary; a missing or null key gives
                    // null through get below, and a network or parse failure leaves all these
                    // fields unset.
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    Func<string, string> get = k => d.TryGetValue(k, out var v) && v != null ? v.ToString() : null;

                    r.PublicIp = get("clientIp");
                    r.Isp = get("asOrganization");
                    // The AS number is added only when a provider name exists, so "Example Net"
                    // with asn 64500 becomes "Example Net (AS64500)".
                    if (get("asn") != null && r.Isp != null) r.Isp += " (AS" + get("asn") + ")";
                    // Empty parts are dropped before joining, so a reply with only a country gives
                    // just that country and no stray commas.
                    r.Location = string.Join(", ", new[] { get("city"), get("region"), get("country") }.Where(x => !string.IsNullOrEmpty(x)));

                    // colo may be an object with a city and an optional airport code, giving "City
                    // (ABC)", or a plain value, which is used as it is.
                    if (d.ContainsKey("colo") && d["colo"] is Dictionary<string, object> col && col.ContainsKey("city"))
                        r.ServerCity = col["city"] + (col.ContainsKey("iata") ? " (" + col["iata"] + ")" : "");
                    else r.ServerCity = get("colo");
                }
            }
            catch { }
        }

        private static double HttpLatency(int n)
        {
            // Application-level ping: a tiny request/response the way a browser sees it.
            List<double> t = new List<double>();
            // Each request asks for zero bytes, and only one byte is read, so the timing covers
            // one request and response with no payload.
            for (int i = 0; i < n; i++)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    using (var resp = Req(Base + "/__down?bytes=0", "GET").GetResponse())
                        resp.GetResponseStream().ReadByte();
                    if (i > 0) t.Add(sw.Elapsed.TotalMilliseconds);   // first includes connection setup
                }
                catch { }
            }
            if (t.Count == 0) return -1;
            t.Sort();
            // The median is used; with four sorted samples [20, 22, 25, 40] the index is 4 / 2 =
            // 2, giving 25 ms, so one slow outlier does not skew it.
            return t[t.Count / 2];
        }

        // -----------------------------------------------------------------------------------
        // The actual throughput test.
        // -----------------------------------------------------------------------------------

        private static double Transfer(SpeedResult r, bool down, Progress progress, System.Threading.CancellationToken ct)
        {
            // Starts several worker threads that transfer continuously plus a probe thread for
            // latency under load. This thread samples the shared byte counter every 250 ms for
            // live progress, then signals every thread to stop and computes the result. Returns
            // Mbps, or -1 when no byte moved.
            double seconds = down ? DownSeconds : UpSeconds;
            int streams = down ? DownStreams : UpStreams;
            string label = down ? "Download" : "Upload";

            // Updated by every worker through Interlocked and read the same way, because several
            // threads add to it at once.
            long total = 0;                      // payload bytes transferred, all streams
            var sw = Stopwatch.StartNew();
            // The manual-reset event is the single stop signal; once set it stays set, so every
            // worker, the probe and each inner loop see it on their next check.
            var stop = new ManualResetEvent(false);
            Exception lastErr = null;
            List<Thread> threads = new List<Thread>();
            for (int s = 0; s < streams; s++)
            {
                var t = new Thread(() =>
                {
                    // Download reads in 64 KiB chunks; upload sends one 1 MiB buffer of random
                    // bytes, which cannot be shrunk by compression along the way.
                    byte[] buf = new byte[down ? 65536 : 1048576];
                    if (!down) new Random().NextBytes(buf);
                    while (!stop.WaitOne(0))
                    {
                        try
                        {
                            if (down)
                            {
                                // Large request, read until stopped; a new request starts when it ends.
                                var req = Req(Base + "/__down?bytes=50000000", "GET");
                                using (var resp = req.GetResponse())
                                using (Stream st = resp.GetResponseStream())
                                {
                                    int n;
                                    while (!stop.WaitOne(0) && (n = st.Read(buf, 0, buf.Length)) > 0)
                                        Interlocked.Add(ref total, n);
                                    // When stopping midway, the request is aborted so disposing
                                    // the response does not try to read the rest of the 50 MB
                                    // body.
                                    if (stop.WaitOne(0)) try { req.Abort(); } catch { }
                                }
                            }
                            else
                            {
                                // Ten writes of the buffer per request.
                                var req = Req(Base + "/__up", "POST");
                                req.ContentType = "application/octet-stream";
                                // The declared length must match exactly ten full buffer writes
                                // (10 MiB), because buffering is off and the body streams straight
                                // to the connection.
                                req.ContentLength = buf.Length * 10L;
                                req.AllowWriteStreamBuffering = false;
                                using (Stream st = req.GetRequestStream())
                                {
                                    for (int i = 0; i < 10 && !stop.WaitOne(0); i++)
                                    {
                                        st.Write(buf, 0, buf.Length);
                                        Interlocked.Add(ref total, buf.Length);
                                    }
                                }
                                // A request cut short by the stop signal is aborted, since its
                                // body is incomplete, and the worker exits.
                                if (stop.WaitOne(0)) { req.Abort(); break; }
                                // Waiting for the response lets the server finish each upload
                                // before the next request starts on this worker.
                                using (req.GetResponse()) { }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors raised after the stop signal are expected from aborted
                            // requests and are ignored; earlier errors are kept for the message,
                            // and the pause keeps a failing worker from retrying in a tight loop.
                            if (!stop.WaitOne(0)) { lastErr = ex; Thread.Sleep(300); }
                        }
                    }
                }) { IsBackground = true };
                threads.Add(t);
                t.Start();
            }

            // Loaded latency: sample small requests while transferring.
            var loaded = new List<double>();
            var probe = new Thread(() =>
            {
                // The probe waits two seconds so its samples are taken while the transfer streams
                // are already busy.
                Thread.Sleep(2000);
                while (!stop.WaitOne(0))
                {
                    Stopwatch s = Stopwatch.StartNew();
                    // Only successful probes are recorded; the list is locked because this thread
                    // adds while the main thread later sorts and reads it.
                    try { using (Req(Base + "/__down?bytes=0", "GET").GetResponse()) { } lock (loaded) loaded.Add(s.Elapsed.TotalMilliseconds); }
                    catch { }
                    Thread.Sleep(700);
                }
            }) { IsBackground = true };
            probe.Start();

            // Live speed: the average since the warm-up once available, otherwise a smoothed
            // recent rate. The result is the average after the warm-up.
            long warmTotal = -1;
            double warmElapsed = 0;
            double result = -1;
            long lastBytes = 0;
            double lastElapsed = 0;
            double smoothed = 0;

            // The loop ends when the phase time runs out, when cancellation is requested, or, for
            // download, when the byte cap is passed.
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
            {
                Thread.Sleep(250);
                double e = sw.Elapsed.TotalSeconds;
                long bytesSoFar = Interlocked.Read(ref total);
                // The byte count at the first sample at or after the warm-up is taken as the
                // baseline, together with its time.
                if (warmTotal < 0 && e >= WarmUp) { warmTotal = bytesSoFar; warmElapsed = e; }

                // The gap between samples is floored at 0.05 s so a very short interval cannot
                // divide by nearly zero.
                double instant = (bytesSoFar - lastBytes) * 8.0 / 1e6 / Math.Max(0.05, e - lastElapsed);
                // Exponential smoothing; a previous 100 Mbps and a new 50 Mbps give 100 × 0.6 + 50
                // × 0.4 = 80 Mbps.
                smoothed = smoothed == 0 ? instant : smoothed * 0.6 + instant * 0.4;
                lastBytes = bytesSoFar;
                lastElapsed = e;
                // Once more than half a second has passed since the warm-up baseline, the live
                // figure becomes the same post-warm-up average that is finally reported.
                double live = warmTotal >= 0 && e - warmElapsed > 0.5
                    ? (bytesSoFar - warmTotal) * 8.0 / 1e6 / (e - warmElapsed)
                    : smoothed;
                progress(label + " test", (down ? 0.36 : 0.68) + (down ? 0.32 : 0.30) * Math.Min(1, e / seconds),
                         live);

                if (down && bytesSoFar > MaxDownloadBytes) break;
            }

            double secondsElapsed = sw.Elapsed.TotalSeconds;
            long bytes = Interlocked.Read(ref total);
            // Elapsed time and bytes are read before the stop signal so bytes that arrive during
            // shutdown do not count.
            stop.Set();
            // Each worker gets up to two seconds to end; workers and the probe are background
            // threads, so any still running do not keep the process alive.
            foreach (var t in threads) t.Join(2000);

            // With the baseline at 1.75 s and 20,000,000 bytes, and 145,000,000 bytes at 10.0 s,
            // the result is 125,000,000 × 8 / 1e6 / 8.25 ≈ 121.2 Mbps. A run too short for that,
            // such as one cancelled early, falls back to the average over its whole length.
            if (warmTotal >= 0 && secondsElapsed - warmElapsed > 0.5)
                result = (bytes - warmTotal) * 8.0 / 1e6 / (secondsElapsed - warmElapsed);
            else if (secondsElapsed > 0 && bytes > 0)
                result = bytes * 8.0 / 1e6 / secondsElapsed;

            if (down) r.BytesDown = bytes; else r.BytesUp = bytes;

            // Latency under load stays valid even if no payload byte was counted.
            lock (loaded) if (loaded.Count > 0) { loaded.Sort(); r.LoadedPingMs = Math.Max(r.LoadedPingMs, loaded[loaded.Count / 2]); }

            if (bytes == 0)
            {
                // An earlier error message is not replaced, so the first failure of the run is the
                // one reported.
                if (lastErr != null && r.Error == null) r.Error = label + " failed: " + lastErr.Message;
                return -1;
            }

            return result;
        }

        // -----------------------------------------------------------------------------------
        // History - so speed over time is comparable.
        // -----------------------------------------------------------------------------------

        public static string HistoryFile => Path.Combine(Path.GetDirectoryName(Bench.ResultsFile), "SpeedTests.csv");

        /// <summary>
        /// Quotes a field only when it contains a comma, quote or newline, doubling inner quotes;
        /// He said "hi" becomes "He said ""hi""". Null is written as an empty field.
        /// </summary>
        private static string Csv(string s) { s = s ?? ""; return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
        /// <summary>
        /// Negative values, used here to mean "not measured", become empty cells; others use
        /// invariant formatting with at most two decimals, so 123.456 gives "123.46".
        /// </summary>
        private static string N(double v) { return v < 0 ? "" : v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Appends one row per completed run; the header is written only when the file does not
        /// exist yet. Any file error is swallowed, so a failed save never affects the result shown.
        /// </summary>
        private static void Save(SpeedResult r)
        {
            try
            {
                bool first = !File.Exists(HistoryFile);
                PingStat gw = r.Ping("Router (default gateway)");
                // The internet columns summarise the reachable public hosts: the best average, the
                // mean jitter and the worst loss.
                List<PingStat> net = r.Pings.Where(p => p.Name.StartsWith("Internet") && p.Ok).ToList();

                StringBuilder sb = new StringBuilder();
                // The column order here must match the indexes History reads back, such as 10 for
                // download and 13 for internet ping.
                if (first) sb.AppendLine("Date,Computer,Connection,Adapter,Link Mbps,Wi-Fi network,Signal,Public IP,Provider,Server,Download Mbps,Upload Mbps,Router ping ms,Internet ping ms,Jitter ms,Loss %,Loaded ping ms,DNS ms");
                sb.AppendLine(string.Join(",", new string[] {
                    r.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Csv(Environment.MachineName), Csv(r.AdapterType), Csv(r.Adapter),
                    N(r.LinkBps / 1e6), Csv(r.WifiSsid), Csv(r.WifiSignal),
                    Csv(r.PublicIp), Csv(r.Isp), Csv(r.ServerCity),
                    N(r.DownMbps), N(r.UpMbps),
                    gw != null && gw.Ok ? N(gw.Avg) : "",
                    net.Count > 0 ? N(net.Min(p => p.Avg)) : "",
                    net.Count > 0 ? N(net.Average(p => p.Jitter)) : "",
                    net.Count > 0 ? N(net.Max(p => p.LossPct)) : "",
                    N(r.LoadedPingMs), N(r.DnsMs) }));

                Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile));
                File.AppendAllText(HistoryFile, sb.ToString());
            }
            catch { }
        }

        public static List<string[]> History(int max)
        {
            var rows = new List<string[]>();
            try
            {
                if (!File.Exists(HistoryFile)) return rows;
                // The header line is skipped, and the remaining rows are reversed so the newest
                // rows come first.
                foreach (string line in File.ReadAllLines(HistoryFile).Skip(1).Reverse())
                {
                    var f = SplitCsv(line);
                    // Rows with fewer than the 18 header columns are skipped, as are rows saved by
                    // other computers sharing the file.
                    if (f.Count < 18) continue;
                    if (!string.Equals(f[1], Environment.MachineName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Returns date, connection type, download, upload, internet ping and Wi-Fi
                    // network, in that order.
                    rows.Add(new[] { f[0], f[2], f[10], f[11], f[13], f[5] });
                    if (rows.Count >= max) break;
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Reverses Csv: inside quotes a doubled quote becomes one quote and commas are kept;
        /// outside quotes each comma ends a field.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted) { if (c == '"') { if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } else quoted = false; } else cur.Append(c); }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last field is added after the loop, so an empty line gives one empty field and
            // "a," gives two fields.
            fields.Add(cur.ToString());
            return fields;
        }

        // -----------------------------------------------------------------------------------
        // Rows for the report/grid.
        // -----------------------------------------------------------------------------------

        public static RowList Rows(SpeedResult r)
        {
            // A null result gives an empty list, so callers can render before any test has run.
            RowList l = new RowList();
            if (r == null) return l;

            l.G("Diagnosis");
            // Each diagnosis status is mapped to its label: Good to "OK", Warn to "Attention",
            // anything else to "Problem".
            foreach (var d in r.Diagnose()) l.Add(d.Item1 == Status.Good ? "OK" : d.Item1 == Status.Warn ? "Attention" : "Problem", d.Item2, d.Item1);
            if (r.Error != null) l.Add("Error", r.Error, Status.Bad);

            l.G("Results");
            l.Add("Download", r.DownMbps < 0 ? "-" : r.DownMbps.ToString("0.0") + " Mbps", Status.None,
                  "Average speed downloading from the nearest Cloudflare server over " + DownStreams + " connections at once, after a short warm-up. This is what your internet provider sells as the 'speed'.");
            l.Add("Upload", r.UpMbps < 0 ? "-" : r.UpMbps.ToString("0.0") + " Mbps", Status.None,
                  "Average speed sending data to the server over " + UpStreams + " connections. Matters for video calls, cloud backup and sending files. Most cable plans upload much slower than they download.");
            if (r.IdlePingMs > 0)
                l.Add("Latency (web, idle)", r.IdlePingMs.ToString("0") + " ms", Status.None,
                      "Time for a tiny web request to the test server and back when the line is quiet.");
            // Latency under load is marked for attention when it exceeds idle by more than 100 ms,
            // for example 20 ms idle and 150 ms busy.
            if (r.LoadedPingMs > 0)
                l.Add("Latency (while busy)", r.LoadedPingMs.ToString("0") + " ms",
                      r.IdlePingMs > 0 && r.LoadedPingMs - r.IdlePingMs > 100 ? Status.Warn : Status.None,
                      "Same measurement taken while the download/upload was running. If this is much higher than idle, the router lets downloads crowd out everything else ('bufferbloat') and calls lag whenever someone downloads.");
            if (r.DnsMs >= 0)
                l.Add("DNS lookup time", r.DnsMs.ToString("0") + " ms", r.DnsMs > 150 ? Status.Warn : Status.None,
                      "How long it takes to turn a web site name into an address. Every new site you open waits for this. Under 50 ms is good.");
            l.Add("Data used", Fmt.Bytes(r.BytesDown) + " down, " + Fmt.Bytes(r.BytesUp) + " up");

            l.G("Ping");
            foreach (PingStat p in r.Pings)
            {
                string val = !p.Ok ? "no reply"
                    : string.Format("{0:0.#} ms average  (best {1:0.#}, worst {2:0.#}, jitter {3:0.#})", p.Avg, p.Min, p.Max, p.Jitter) +
                      (p.LossPct > 0 ? string.Format(", {0:0}% lost", p.LossPct) : "");
                // No reply at all is marked Warn; a reachable host losing 2% or more of its pings
                // is marked Bad.
                int st = !p.Ok ? Status.Warn : p.LossPct >= 2 ? Status.Bad : Status.None;
                l.Add(p.Name + "  " + p.Address, val, st,
                      "Ping measures how long a tiny message takes to reach " + p.Address + " and come back.\nJitter is how much that time varies (bad for calls). Lost = messages that never came back.\n" +
                      (p.Name.StartsWith("Router") ? "The router is inside the building - problems here are local (cable, switch, Wi-Fi)."
                       : p.Name.StartsWith("DNS") ? "The server this PC uses to look up web site names."
                       : "A public server on the internet - problems here but not at the router point to the modem or internet provider."));
            }

            // The QUIC section is added only when the optional check produced a result.
            if (r.Quic != null) QuicTest.AddRows(l, r.Quic);

            l.G("Connection");
            l.Add("Connection type", r.AdapterType ?? "unknown");
            l.Add("Network adapter", r.Adapter);
            if (r.LinkBps > 0) l.Add("Link speed", Fmt.Bits(r.LinkBps), Status.None,
                  "The speed this PC is connected to the router/switch at. The internet can never be faster than this.");
            l.Add("Local IP address", r.LocalIp);
            l.Add("Router (gateway)", r.Gateway);
            // The Wi-Fi rows appear only when a network name was found, so wired connections skip
            // them.
            if (r.WifiSsid != null)
            {
                l.Add("Wi-Fi network", r.WifiSsid);
                l.Add("Wi-Fi signal", r.WifiSignal);
                l.Add("Wi-Fi band", r.WifiBand, Status.None, "2.4 GHz reaches further but is slower and more crowded; 5 GHz and 6 GHz are much faster at shorter range.");
                l.Add("Wi-Fi standard", r.WifiRadio, Status.None, "802.11ax = Wi-Fi 6, 802.11ac = Wi-Fi 5, 802.11n = Wi-Fi 4 (older and slower).");
                l.Add("Wi-Fi connection rate", r.WifiRate);
            }

            l.G("Internet provider");
            l.Add("Public IP address", r.PublicIp ?? "unknown", Status.None, "The address the rest of the internet sees for this location.");
            l.Add("Provider", r.Isp ?? "unknown");
            if (!string.IsNullOrEmpty(r.Location)) l.Add("Approximate location", r.Location, Status.None,
                  "Where the provider registers this IP address - often the provider's hub city rather than the exact building.");
            l.Add("Test server", (r.ServerCity ?? "unknown") + "  (Cloudflare)", Status.None,
                  "The Cloudflare data center the speed test used - normally the one nearest to you.");
            l.Add("Tested", Fmt.Date(r.When));
            return l;
        }
    }
}
