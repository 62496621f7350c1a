/*
 * Probes a fixed list of hosts for QUIC reachability on UDP 443, turns the results into a verdict,
 * reads and writes the machine-wide browser policy that disables QUIC, and fills a row list with
 * results and explanations. Run starts one background thread per host. Each thread calls Test,
 * which resolves an IPv4 address, times a TCP 443 connect, then calls Udp twice, with a 1,200-byte
 * and a 1,350-byte probe. AddRows passes the finished probes to Verdict, reads PolicyState and
 * appends the on/off links and AboutRows. SetPolicy writes the same registry values that
 * PolicyState reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace MelriVan {

    // QUIC (HTTP/3) test: connect to sites that are known to use QUIC and see whether the network
    // passes UDP 443. Many networks (IoT gear, restrictive firewalls, some VPNs and security
    // products) drop QUIC, and browsers then fail with ERR_QUIC_PROTOCOL_ERROR / stalled pages.
    //
    // Every public site answers a QUIC initial packet with "Version Negotiation" as the standard
    // requires, so a reply proves the path one way; a normal HTTPS connection is tried first as
    // the baseline, and a small-packet-only result flags the classic "large packets dropped"
    // problem (VPNs, tunnels and strict firewalls).
    public static class QuicTest {
        /// <summary>
        /// Run creates one Probe and one thread per entry, in this order, so the result list
        /// follows this order too.
        /// </summary>
        public static readonly string[] Hosts = new string[] {
            "claude.ai", "chatgpt.com", "www.google.com", "www.cloudflare.com", "copilot.microsoft.com"
        };

        /// <summary>
        /// Holds the result for one host. Its worker thread fills it in and callers read it after
        /// Run returns; a timing of -1 means it was never measured.
        /// </summary>
        public class Probe {
            public string Host;
            public string Address;
            public bool Tcp, SmallUdp, LargeUdp;
            public double TcpMs = -1, UdpMs = -1;
            public string Versions, Error;
            /// <summary>
            /// True if either probe size got a Version Negotiation reply. Verdict uses its negation
            /// to name the hosts that gave no UDP answer at all.
            /// </summary>
            public bool Quic { get { return SmallUdp || LargeUdp; } }
        }

        public static List<Probe> Run() {
            var results = new List<Probe>();
            // ToList runs the Select at once, so every Probe is added and every thread started
            // before the first Join. Results keep Hosts order whichever thread finishes first.
            var threads = Hosts.Select(h => {
                var p = new Probe { Host = h };
                results.Add(p);
                // Any exception escaping Test is stored in Error rather than surfacing as an
                // unhandled exception on a worker thread.
                var t = new Thread(() => { try { Test(p); } catch (Exception e) { p.Error = e.Message; } });
                // A background thread that is still stuck on a socket does not keep the process
                // alive at exit.
                t.IsBackground = true;
                t.Start();
                return t;
            }).ToList();
            // The Joins run one after another with 15 s each, so every host that never finishes
            // adds up to 15 s to Run.
            foreach (var t in threads) t.Join(15000);
            return results;
        }

        // Send a QUIC Initial with a made-up version: RFC 9000 says a server that doesn't know the
        // version answers with a Version Negotiation packet (a valid QUIC packet listing the
        // versions it supports) - that round trip is what proves UDP 443 works both ways.
        private static void Test(Probe p) {
            IPAddress ip;
            try {
                // Only an IPv4 address is used because both probes are built for InterNetwork.
                // First throws when the host has no IPv4 address, and the catch reports that the
                // same way as a DNS error.
                ip = Dns.GetHostAddresses(p.Host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            } catch { p.Error = "name lookup failed"; return; }
            p.Address = ip.ToString();

            try {   // normal HTTPS connection time, for comparison
                var sw = Stopwatch.StartNew();
                using (var c = new TcpClient()) {
                    // Waiting 3 s on the async handle bounds the connect. On timeout the using
                    // disposes the client and Tcp stays false, TcpMs -1; any socket error does the
                    // same through the empty catch.
                    var ar = c.BeginConnect(ip, 443, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(3000) && c.Connected) { p.Tcp = true; p.TcpMs = sw.Elapsed.TotalMilliseconds; }
                }
            } catch { }

            string versions; double ms;
            p.SmallUdp = Udp(ip, 1200, out versions, out ms);      // proves small UDP 443 packets flow
            // The timing and version list come from the small probe when it answered.
            if (p.SmallUdp) { p.Versions = versions; p.UdpMs = ms; }
            p.LargeUdp = Udp(ip, 1350, out versions, out ms);      // many VPNs/tunnels drop full-size packets
            // The large probe's values are used only when the small one failed: small fails, large
            // answers in 40 ms, so UdpMs = 40.
            if (p.LargeUdp && p.Versions == null) { p.Versions = versions; p.UdpMs = ms; }
        }

        /// <summary>
        /// Returns true as soon as a reply parses as Version Negotiation. It makes two attempts,
        /// each with a fresh socket and connection ID. A lost datagram or receive timeout throws,
        /// the catch swallows it and the loop retries, so a silent host costs about 3 s per size.
        /// </summary>
        private static bool Udp(IPAddress ip, int size, out string versions, out double ms) {
            versions = null; ms = -1;
            // Supplies the random destination connection ID for each attempt.
            var rnd = new Random();
            for (int attempt = 0; attempt < 2; attempt++) {
                try {
                    using (var u = new UdpClient(AddressFamily.InterNetwork)) {
                        // Makes Receive throw after 1.5 s instead of blocking forever, which is
                        // what ends a failed attempt.
                        u.Client.ReceiveTimeout = 1500;
                        // Connecting the UDP socket fixes the peer, so Send needs no endpoint and
                        // Receive only sees datagrams from that address.
                        u.Connect(ip, 443);
                        var p = new byte[size];
                        // 0xC0 sets the long-header and fixed bits with packet type Initial, and
                        // p[5] is the destination CID length. All bytes after the header stay zero
                        // as padding, so the datagram is exactly size bytes. Servers drop Initial
                        // datagrams under 1,200 bytes, which is why the small probe uses that
                        // size.
                        p[0] = 0xC0; p[1] = 0x1A; p[2] = 0x2A; p[3] = 0x3A; p[4] = 0x4A; p[5] = 8;  // Initial, version 0x1a2a3a4a
                        // The random 8-byte destination CID fills bytes 6 to 13, right after its
                        // length byte.
                        var cid = new byte[8]; rnd.NextBytes(cid); Buffer.BlockCopy(cid, 0, p, 6, 8);
                        p[14] = 0;                                                  // empty source CID
                        var sw = Stopwatch.StartNew();
                        u.Send(p, p.Length);
                        IPEndPoint ep = null;
                        // Blocks until a datagram arrives or the timeout throws.
                        var r = u.Receive(ref ep);
                        // Version Negotiation: bit 7 set, version field zero, followed by CIDs and the supported-version list
                        if (r.Length >= 7 && (r[0] & 0x80) != 0 && r[1] == 0 && r[2] == 0 && r[3] == 0 && r[4] == 0) {
                            // The time is taken only for a reply that passed the Version
                            // Negotiation check, so a malformed answer never sets ms.
                            ms = sw.Elapsed.TotalMilliseconds;
                            // Skips the destination CID echoed back by the server, using r[5] as
                            // its length. For example, with 8 the position moves from 6 to 14,
                            // where the source CID length byte sits.
                            int pos = 5; int dl = r[pos++]; pos += dl;
                            // If the reply ends right after the destination CID, the method still
                            // returns true with versions left null.
                            if (pos < r.Length) {
                                int sl = r[pos++]; pos += sl;
                                var vs = new List<string>();
                                // Reads big-endian 4-byte versions until fewer than 4 bytes
                                // remain. A CID length that points past the end leaves pos beyond
                                // the packet, and the loop simply doesn't run.
                                for (; pos + 4 <= r.Length; pos += 4) {
                                    uint v = ((uint)r[pos] << 24) | ((uint)r[pos + 1] << 16) | ((uint)r[pos + 2] << 8) | r[pos + 3];
                                    // Versions 1 and 0x6b3343cf get names, and any other version
                                    // prints as 8 hex digits. Versions whose four bytes all have
                                    // low nibble 0xa are reserved test values, like the probe's
                                    // own 0x1a2a3a4a, and become null so they are dropped.
                                    vs.Add(v == 1 ? "QUIC v1" : v == 0x6b3343cf ? "QUIC v2" : ((v & 0x0f0f0f0f) == 0x0a0a0a0a ? null : "0x" + v.ToString("x8")));
                                }
                                // Drops nulls and duplicates and keeps first-seen order: 1,
                                // 0x6b3343cf, 1 gives "QUIC v1, QUIC v2".
                                versions = string.Join(", ", vs.Where(x => x != null).Distinct().ToArray());
                            }
                            // A valid reply ends the method at once, so the second attempt only
                            // happens after a failure.
                            return true;
                        }
                    }
                } catch { }
            }
            return false;
        }

        /// <summary>
        /// Judges only hosts whose TCP connect worked, so a site that can't be reached at all
        /// doesn't count against QUIC. The checks run in order: no reachable host, then all passed
        /// the large probe, then fewer large than small successes, then no small success, else a
        /// mixed result. With 5 reachable hosts, small 5 and large 2 gives Bad; small 3 and large 3
        /// gives the mixed Warn, which names the hosts that answered neither probe.
        /// </summary>
        public static Tuple<int, string> Verdict(List<Probe> ps) {
            var reach = ps.Where(p => p.Tcp).ToList();
            if (reach.Count == 0)
                return Tuple.Create(Status.Bad, "None of the test sites could be reached at all - this PC has no working internet connection (or everything is blocked by a proxy).");
            int small = reach.Count(p => p.SmallUdp), large = reach.Count(p => p.LargeUdp);
            if (large == reach.Count)
                return Tuple.Create(Status.Good, "QUIC (HTTP/3) works on this network. If a page still shows ERR_QUIC_PROTOCOL_ERROR it's probably security software inspecting web traffic on this PC, or a one-off - turning QUIC off in the browser will cure it either way.");
            if (small > 0 && large < small)
                return Tuple.Create(Status.Bad, "Small QUIC packets get through but full-size ones are dropped. That's the classic cause of ERR_QUIC_PROTOCOL_ERROR (usually a VPN, tunnel or firewall that can't pass large UDP packets). Turn QUIC off in Edge and Chrome - they'll use normal HTTPS instead.");
            if (small == 0)
                return Tuple.Create(Status.Warn, "QUIC is blocked on this network (UDP port 443 doesn't get through). Browsers normally notice and quietly use normal HTTPS - but if pages fail with ERR_QUIC_PROTOCOL_ERROR, turn QUIC off in Edge and Chrome.");
            return Tuple.Create(Status.Warn, "QUIC works with some sites but not others (" +
                string.Join(", ", reach.Where(p => !p.Quic).Select(p => p.Host).ToArray()) + "). A firewall may be filtering UDP 443 for some addresses. If pages fail with ERR_QUIC_PROTOCOL_ERROR, turn QUIC off in Edge and Chrome.");
        }

        // ---------------- "Turn QUIC off" (browser policy, per-machine) ----------------

        private static readonly string[][] Policies = new string[][] {
            new string[] { @"SOFTWARE\Policies\Microsoft\Edge", "Microsoft Edge" },
            new string[] { @"SOFTWARE\Policies\Google\Chrome", "Google Chrome" }
        };

        /// <summary>
        /// Reads QuicAllowed under HKLM for each browser. Only a value that is present and equal to
        /// 0 counts as off; a missing value or any other number reads as allowed. anyOff is true
        /// when at least one browser is off, and AddRows uses it to decide whether to offer the
        /// undo link.
        /// </summary>
        public static string PolicyState(out bool anyOff) {
            anyOff = false;
            var parts = new List<string>();
            foreach (var p in Policies) {
                var v = Reg.Get(RegistryHive.LocalMachine, p[0], "QuicAllowed");
                bool off = v != null && Convert.ToInt32(v) == 0;
                anyOff = anyOff || off;
                // The label drops the vendor word, so "Microsoft Edge" with no value becomes
                // "Edge: QUIC allowed".
                parts.Add(p[1].Replace("Microsoft ", "").Replace("Google ", "") + ": " + (off ? "QUIC turned off by policy" : "QUIC allowed"));
            }
            return string.Join(",  ", parts.ToArray());
        }

        // returns null on success, else an error message
        public static string SetPolicy(bool off) {
            // Turning QUIC off writes QuicAllowed = 0 as a DWORD; turning it on deletes that
            // value. CreateSubKey opens the key or creates it, so in both directions the key
            // exists afterwards. The first failure stops the loop, and a caller without admin
            // rights is refused on HKLM, which gets its own message.
            try {
                foreach (var p in Policies) {
                    using (var k = Registry.LocalMachine.CreateSubKey(p[0])) {
                        if (off) k.SetValue("QuicAllowed", 0, RegistryValueKind.DWord);
                        else if (k.GetValue("QuicAllowed") != null) k.DeleteValue("QuicAllowed", false);
                    }
                }
                return null;
            } catch (UnauthorizedAccessException) { return "MelriVan needs to run as Administrator to change browser policies."; }
              catch (Exception e) { return e.Message; }
        }

        // ---------------------------------------------------------------- page

        private static void Explain(RowList rows, string name, string text, string more) {
            // The tooltip is the row text wrapped at 110 columns, then a blank line, then the
            // longer note. The null check covers the case where Add hands back no row.
            var r = rows.Add(name, text, Status.None);
            if (r != null) r.Tip = InfoView.Wrap(text, 110) + "\n\n" + more;
        }

        /// <summary>
        /// Fixed explanatory rows in two groups; it takes no probe data and works the same whatever
        /// the test found.
        /// </summary>
        public static void AboutRows(RowList rows) {
            rows.G("What is QUIC?");
            Explain(rows, "In short", "QUIC (also called HTTP/3) is a newer, faster way for browsers to connect to web sites. Instead of the usual TCP connection it runs over UDP port 443.",
                "Google created QUIC; it became an internet standard in 2021 (RFC 9000) and is the basis of HTTP/3.\nIt connects faster (fewer round trips), copes better with Wi-Fi and mobile signal drops, and keeps one slow download from holding up the rest of a page.");
            Explain(rows, "Who uses it", "Chrome and Edge use it automatically for Google, YouTube, Microsoft 365, Cloudflare-hosted sites, claude.ai, ChatGPT and many others. Firefox and Safari also support it.",
                "A browser first connects the normal way, learns the site supports QUIC, and switches to QUIC for later connections. If QUIC fails cleanly it is supposed to fall back to normal HTTPS on its own.");
            Explain(rows, "When it goes wrong", "If something on the network half-blocks QUIC - lets some packets through but not others, or tampers with them - the browser can't fall back properly and shows ERR_QUIC_PROTOCOL_ERROR, or a page that never loads, while other sites and other browsers work fine.",
                "A clean block (everything on UDP 443 dropped) is usually harmless: the browser notices and uses normal HTTPS. The trouble comes from partial blocking.");
            Explain(rows, "How MelriVan tests it", "Sends each test site one small (1,200-byte) and one full-size (1,350-byte) QUIC packet with a test version number. The QUIC standard requires the server to answer it, so an answer proves the path works both ways; a normal HTTPS connection is checked too, for comparison.",
                "The test packets carry no data and start no real connection - about 3 KB in total.");

            rows.G("Common causes of QUIC problems");
            Explain(rows, "Firewalls / UTMs", "Firewalls that inspect or filter web traffic (SonicWall, Fortinet FortiGate, Sophos, WatchGuard, Meraki content filtering, Palo Alto) often can't inspect QUIC and block or mangle it - sometimes only on some rules or some sites.",
                "Fix on the firewall: either allow UDP 443 outbound cleanly, or block it completely (many vendors recommend blocking QUIC so web filtering keeps working) - both are fine; half-blocking is not.");
            Explain(rows, "VPNs and tunnels", "VPN clients and tunnels (GlobalProtect, Cisco AnyConnect / Secure Client, FortiClient, Zscaler, WireGuard, site-to-site VPNs) shrink the largest packet that fits. Full-size QUIC packets then get dropped while small ones pass - MelriVan's 'large packets dropped' result.",
                "QUIC never splits a packet, so if the path can't carry ~1,350 bytes the connection fails. Fix: lower the MTU/MSS on the VPN, or turn QUIC off in the browser.");
            Explain(rows, "Security software on the PC", "Antivirus and web-protection programs that inspect HTTPS traffic on the PC (web shields, parental controls, some EDR agents) can interfere with QUIC the same way.",
                "If the network test passes but one PC still gets ERR_QUIC_PROTOCOL_ERROR, look at its security software's web protection, or turn QUIC off in the browser on that PC.");
            Explain(rows, "Internet provider / routers", "Some ISP equipment, carrier-grade NAT (common on cellular and fixed-wireless internet), PPPoE DSL connections and older routers time out or limit UDP traffic.",
                "These show up as intermittent failures. Check with a speed test from another location, or call the provider.");
            Explain(rows, "The fix that always works", "Turn QUIC off in the browser. Edge and Chrome then always use normal HTTPS: a fraction of a second slower to start a connection, but it works everywhere. MelriVan can do this for Edge and Chrome with one click (needs Administrator), and undo it later.",
                "MelriVan sets the documented 'QuicAllowed = 0' policy (HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge and \\Google\\Chrome). Firefox: about:config > network.http.http3.enable = false.\nAcross many PCs, the same policy can be pushed with Group Policy, Intune or your RMM.");
        }

        public static void AddRows(RowList rows, List<Probe> ps) {
            rows.G("QUIC / HTTP/3 check");
            // Item1 is the status shown on the row and Item2 the message; the message is also
            // wrapped into the tooltip ahead of the general explanation.
            var v = Verdict(ps);
            rows.Add("Result", v.Item2, v.Item1, InfoView.Wrap(v.Item2, 110) + "\n\n" +
                "QUIC (HTTP/3) is the fast connection type Chrome and Edge use for many big sites, running over UDP port 443 instead of the usual TCP.\n" +
                "Some firewalls, VPNs and security products break it, which shows up as 'ERR_QUIC_PROTOCOL_ERROR' or pages that won't load in Edge/Chrome while other browsers work.");
            foreach (var p in ps) {
                // An error replaces the whole line. Otherwise a host with TCP in 23.4 ms, both
                // probes answered in 30.2 ms and versions "QUIC v1" reads "HTTPS ok (23 ms)  ·
                // QUIC: works (30 ms), QUIC v1".
                string info = p.Error != null ? p.Error :
                    ((p.Tcp ? "HTTPS ok" + (p.TcpMs >= 0 ? " (" + p.TcpMs.ToString("0") + " ms)" : "") : "HTTPS FAILED") + "  ·  QUIC: " +
                    (p.SmallUdp && p.LargeUdp ? "works" + (p.UdpMs >= 0 ? " (" + p.UdpMs.ToString("0") + " ms)" : "") + (string.IsNullOrEmpty(p.Versions) ? "" : ", " + p.Versions)
                     : p.SmallUdp ? "small packets only - large ones DROPPED" : p.LargeUdp ? "large packets only (small lost?)" : "no answer (blocked)"));
                // Only the small-only case is Bad, matching Verdict's large-packets-dropped
                // result. Errors, a failed TCP connect, large-only and no answer are Warn; both
                // probes answering is Good.
                int st = p.Error != null || !p.Tcp ? Status.Warn : (p.SmallUdp && p.LargeUdp ? Status.Good : (p.SmallUdp ? Status.Bad : Status.Warn));
                rows.Add(p.Host, info, st, "Address " + p.Address + ".  HTTPS = the normal connection (TCP 443).  QUIC = UDP 443, tested with a 1,200-byte and a 1,350-byte packet.");
            }

            bool anyOff;
            // Reading the policy here means the rows reflect the registry at the moment they are
            // built, including any change SetPolicy made since.
            string state = PolicyState(out anyOff);
            rows.Add("Browser setting", state, Status.None, "The 'QuicAllowed' Windows policy for Edge and Chrome (HKLM\\SOFTWARE\\Policies). Open edge://policy or chrome://policy to see it in the browser.");
            var off = rows.AddLink("Turn QUIC off", "Turn QUIC off in Edge and Chrome (fixes ERR_QUIC_PROTOCOL_ERROR)", Status.None, "@quic:off");
            if (off != null) off.Tip = "Sets the 'QuicAllowed = 0' policy for Microsoft Edge and Google Chrome for everyone on this PC. They then always use normal HTTPS,\nwhich is a tiny bit slower to start a connection but works everywhere. Needs Administrator. Close and reopen the browser afterwards.\n(Firefox has its own setting: about:config > network.http.http3.enable = false.)";
            // The undo link appears only when at least one browser currently has QuicAllowed = 0.
            if (anyOff) {
                var on = rows.AddLink("Undo", "Allow QUIC again in Edge and Chrome (remove the policy)", Status.None, "@quic:on");
                if (on != null) on.Tip = "Removes the QuicAllowed policy MelriVan (or someone) set, so the browsers go back to using QUIC where it works.";
            }

            // The explanation groups always come after the results, so they stay at the end of the
            // page.
            AboutRows(rows);
        }
    }
}
