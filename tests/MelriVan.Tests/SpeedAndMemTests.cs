using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>
    /// SpeedTest.Run also pings 1.1.1.1, 8.8.8.8, 9.9.9.9 and the machine's gateway and DNS
    /// servers, and nothing points those at this machine; so it runs only where the network holds
    /// nothing but loopback (e.g. under `unshare -n`), and is skipped elsewhere.
    /// </summary>
    public sealed class LoopbackOnlyFactAttribute : FactAttribute
    {
        public LoopbackOnlyFactAttribute()
        {
            bool outside;
            try { outside = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback); }
            catch { outside = true; }
            if (outside) Skip = "SpeedTest.Run pings fixed outside addresses; run the tests where only loopback exists (unshare -n)";
        }
    }

    public class SpeedAndMemTests
    {
        static string StartServer()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            StandIns.SpeedServer.Start(port);
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public void StandInMovesRealBytes()
        {
            string b = StartServer();
            using (var wc = new WebClient())
            {
                Assert.Equal(3000000, wc.DownloadData(b + "/__down?bytes=3000000").Length);
                Assert.Empty(wc.DownloadData(b + "/__down?bytes=0"));
                long before = Interlocked.Read(ref StandIns.SpeedServer.BytesReceived);
                Assert.Contains("\"received\":2000000", wc.Encoding.GetString(wc.UploadData(b + "/__up", new byte[2000000])));
                Assert.True(Interlocked.Read(ref StandIns.SpeedServer.BytesReceived) - before >= 2000000);
                Assert.Contains("\"asOrganization\"", wc.DownloadString(b + "/meta"));
            }
        }

        [LoopbackOnlyFact]
        public void SpeedTestRunsAgainstStandIn()
        {
            Environment.SetEnvironmentVariable("MELRIVAN_SPEEDTEST_BASE", StartServer());
            int saved = SpeedTest.History(1000).Count;
            double live = -1;
            var r = SpeedTest.Run((phase, f, mbps) => { if (mbps > live) live = mbps; }, CancellationToken.None);
            Assert.Null(r.Error);
            Assert.True(r.DownMbps > 0 && r.UpMbps > 0, r.DownMbps + " / " + r.UpMbps);
            Assert.True(live > 0);
            Assert.Equal("Stand-in speed server (AS64512)", r.Isp);
            Assert.Contains(SpeedTest.Rows(r), x => x.Name == "Download" && x.Value.EndsWith(" Mbps"));
            Assert.Equal(saved + 1, SpeedTest.History(1000).Count);

            // Cancelled during the download: it stops there and adds no history line.
            var cts = new CancellationTokenSource();
            r = SpeedTest.Run((phase, f, mbps) => { if (phase.StartsWith("Download")) cts.Cancel(); }, cts.Token);
            Assert.True(r.Cancelled);
            Assert.True(r.UpMbps < 0);
            Assert.Equal(saved + 1, SpeedTest.History(1000).Count);
        }

        [Fact]
        public void MemoryPassFindsNoErrorsAndCancelStopsIt()
        {
            double last = 0;
            var p = MemTest.RunPass(24L << 20, f => last = f, () => false);
            Assert.Equal(24L << 20, p.Bytes);
            Assert.Equal(0, p.Errors);
            Assert.False(p.Cancelled);
            Assert.Equal(1.0, last, 6);

            int calls = 0;
            p = MemTest.RunPass(256L << 20, f => calls++, () => calls >= 2);
            Assert.True(p.Cancelled);
            Assert.Equal(2, calls);
        }
    }
}
