/*
 * Tests the updater against a local HTTP server that serves feed files and a copy of this build.
 * The Feeds fixture is made once for the class: it picks a free port, copies the built assembly,
 * writes two feeds for the copy and starts the server. One feed carries the copy's real SHA-256
 * and the other a different value. Check points Settings.Current.UpdateUrl at a feed and calls
 * Updater.Check. The tests then cover parsing, Install's download and checks, and the start-up bar
 * that offers the update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelriVan.Tests
{
    // Updater against the stand-in update server (stubs/servers/UpdateServer.cs), serving a latest.json and a copy
    // of this build's MelriVan.exe from a temp folder.
    public class UpdateTests : TestEnv, IClassFixture<UpdateTests.Feeds>
    {
        public sealed class Feeds : IDisposable
        {
            /// <summary>
            /// Base is filled in by the constructor and must be set before Write runs, because
            /// Write puts it into each feed's url.
            /// </summary>
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "melrivan-update-" + Guid.NewGuid().ToString("N")), Base;

            public Feeds()
            {
                // Binding to port 0 lets the system pick a free port, which is read and then
                // released for the server to take.
                var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
                Base = "http://127.0.0.1:" + port + "/";
                Directory.CreateDirectory(Folder);
                string exe = Path.Combine(Folder, "MelriVan.exe");
                File.Copy(typeof(Updater).Assembly.Location, exe);
                // The checksum is written as lowercase hex, two digits for each byte of the copied
                // file's hash.
                using (var sha = SHA256.Create()) Write("latest.json", string.Concat(sha.ComputeHash(File.ReadAllBytes(exe)).Select(b => b.ToString("x2"))));
                // Same file and size, but a sha256 value other than the file's, so only the
                // checksum check can fail.
                Write("tampered.json", new string('0', 64));
                StandIns.UpdateServer.Start(port, Folder);
            }

            void Write(string name, string sha)
            {
                // The size is read from the copied file, so the copy must exist before any feed is
                // written.
                File.WriteAllText(Path.Combine(Folder, name), "{ \"version\": \"v99.1\", \"url\": \"" + Base + "MelriVan.exe\", \"sha256\": \"" + sha +
                    "\", \"size\": " + new FileInfo(Path.Combine(Folder, "MelriVan.exe")).Length + ", \"notes\": \"Faster scans.\", \"released\": \"2026-12-01\" }");
            }

            public void Dispose() { try { Directory.Delete(Folder, true); } catch { } }
        }

        readonly string Base;
        public UpdateTests(Feeds feeds) { Base = feeds.Base; }

        /// <summary>
        /// Updater.Check reads the feed address from Settings.Current, so the address is set first.
        /// </summary>
        UpdateInfo Check(string feed) { Settings.Current.UpdateUrl = Base + feed; return Updater.Check(); }

        [Fact]
        public void CheckFindsTheNewerVersion()
        {
            UpdateInfo u = Check("latest.json");
            Assert.Equal(new Version(99, 1, 0, 0), u.Version);
            Assert.True(Updater.IsNewer(u));
            Assert.Equal(Base + "MelriVan.exe", u.DownloadUrl);
            Assert.Equal("Faster scans.", u.Notes);
            Assert.Equal(new DateTime(2026, 12, 1), u.Published);
            // A feed the server doesn't have makes Check throw, with "No published version" in its
            // message.
            Assert.Contains("No published version", Assert.ThrowsAny<Exception>(() => Check("missing.json")).Message);
        }

        [Fact]
        public void InstallDownloadsAndChecksTheFileBeforeTouchingAnything()
        {
            string self = Application.ExecutablePath;
            int last = -1;
            // WebClient reports progress on pool threads, in no set order: the highest report is the one that counts.
            string bad = Updater.Install(Check("tampered.json"), p => last = Math.Max(last, p), CancellationToken.None);
            Assert.Contains("checksum mismatch", bad);
            // A highest report of 100 shows the download finished before the checksum was
            // compared.
            Assert.Equal(100, last);

            // The right file passes the size and checksum checks. Being this very build, it is then refused at the
            // last check before the swap: it isn't newer.
            string same = Updater.Install(Check("latest.json"), null, CancellationToken.None);
            Assert.Contains("isn't newer", same);
            // The executable is still in place and no .old file was left behind, so nothing was
            // swapped.
            Assert.True(File.Exists(self) && !File.Exists(self + ".old"));
        }

        [Fact]
        public void StartUpCheckShowsABarWhoseUpdateNowOpensTheOffer()
        {
            Settings.Current.AutoUpdate = true;
            Settings.Current.UpdateUrl = Base + "latest.json";
            Settings.Current.ShowCoreMeter = false;
            Func<Control, IEnumerable<Control>> all = null;
            // all is declared first and assigned afterwards so that the lambda can call itself. It
            // lists every descendant control, each one before its own children.
            all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
            OnSta(() =>
            {
                using (var main = new MainForm())
                {
                    main.Show();
                    Func<Button> now = () => all(main).OfType<Button>().FirstOrDefault(b => b.Text == "Update now" && b.Visible);
                    string offered = null;
                    var t = new System.Windows.Forms.Timer { Interval = 100 };
                    // While PerformClick blocks in the offer's modal loop, this tick collects the
                    // text of the offer's controls and closes it.
                    t.Tick += delegate
                    {
                        var offer = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != main && f.Modal);
                        if (offer == null) return;
                        t.Stop();
                        offered = string.Join("\n", all(offer).Select(c => c.Text));
                        offer.Close();
                    };
                    try
                    {
                        // The start-up check runs in the background, so the wait allows 30 seconds
                        // for the bar's Update now button to appear.
                        Assert.True(Pump(() => now() != null, 30));
                        Assert.Contains(all(now().Parent), c => c.Text.StartsWith("MelriVan 99.1 is available"));
                        t.Start();
                        now().PerformClick();
                        Assert.Contains("MelriVan 99.1 is available", offered);
                        // Once the offer is closed the bar is gone too, so no visible Update now
                        // button is left.
                        Assert.Null(now());
                    }
                    finally { main.Close(); }
                }
            });
        }
    }
}
