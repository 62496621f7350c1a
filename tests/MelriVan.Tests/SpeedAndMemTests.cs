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
    /// SpeedTest.Run also pings the machine's gateway and DNS servers and looks up public names;
    /// so it runs only where the network holds nothing but loopback (.ci/run uses `unshare -n`),
    /// and is skipped elsewhere.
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

    public class SpeedAndMemTests : TestEnv
    {
        internal static string StartServer()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            StandIns.SpeedServer.Start(port);
            return "http://127.0.0.1:" + port;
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
            Assert.Equal(0, p.Bytes);   // stopped while the first pattern was written: nothing read back yet
        }
    }
}
