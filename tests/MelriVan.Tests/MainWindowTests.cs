/*
 * Drives the real MainForm on an STA thread and checks what each action shows, saves or writes:
 * opening pages, ribbon commands, row links starting with @, and rows that carry details. WithMain
 * builds the window, shows it at a chosen start page and waits for its PageShown event. Dialog
 * catches and closes the modal window an action opens, so the test can go on. Command and View
 * find ribbon items and child controls. Settings are set before the window is made, and Pump keeps
 * the message loop turning while tests wait for background work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>The window as Program.Main builds it: its pages, its ribbon commands and the actions of row links.</summary>
    public class MainWindowTests : TestEnv
    {
        /// <summary>Opens the main window at the start page, runs the test on the UI thread, closes it.</summary>
        void WithMain(string startPage, Action<MainForm, Func<PageDef>> test)
        {
            // Both settings are read when the window is built, so they go in first; the core meter
            // stays hidden unless a test turns it on.
            Settings.Current.StartPage = startPage;
            Settings.Current.ShowCoreMeter = false;
            OnSta(() =>
            {
                using (var main = new MainForm())
                {
                    PageDef shown = null;
                    // The handler goes in before Show so the start page's own PageShown isn't
                    // missed. Tests read the latest page through the function passed to them,
                    // since it changes as they navigate.
                    main.PageShown += p => shown = p;
                    main.Show();
                    Assert.True(Pump(() => shown != null && shown.Key == startPage));
                    try { test(main, () => shown); }
                    finally { main.Close(); }
                }
            });
        }

        /// <summary>Runs an action that opens a modal dialog, closes the dialog, and says which it was.</summary>
        static Form Dialog(MainForm main, Action act, Action<Form> look = null)
        {
            Form seen = null;
            var t = new Timer { Interval = 100 };
            // act() doesn't return while a modal dialog is open, so the timer ticks inside the
            // dialog's own message loop. It spots the visible modal form other than the main
            // window, lets look read it and closes it, and act() then returns. If no dialog opens,
            // seen stays null.
            t.Tick += delegate
            {
                seen = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != main && f.Visible && f.Modal);
                // The timer is stopped before look and Close run, so no later tick handles the
                // same dialog again.
                if (seen != null) { t.Stop(); if (look != null) look(seen); seen.Close(); }
            };
            t.Start();
            act();
            t.Stop();
            return seen;
        }

        static RibbonItem Command(MainForm main, string text, string tab = "Home")
        {
            var ribbon = main.Controls.OfType<Ribbon>().Single();
            // Single throws when the tab or item text matches nothing or matches more than once,
            // so a renamed command fails the test at once.
            return ribbon.Tabs.Single(t => t.Text == tab).Groups.SelectMany(g => g.Items).Single(i => i.Text == text);
        }

        static T View<T>(Control c) where T : Control
        {
            // Searches depth-first in child order: a control is checked before its own children,
            // and the first match anywhere wins. Null means there is no control of that type.
            foreach (Control x in c.Controls) { if (x is T) return (T)x; var found = View<T>(x); if (found != null) return found; }
            return null;
        }

        [Fact]
        public void OpensTheStartPageAndARowPage()
        {
            WithMain("win11", (main, shown) =>
            {
                Assert.Contains(main.Info.Rows, r => r.Name == "Windows 11 compatible");
                main.Navigate("os", null);
                Assert.True(Pump(() => shown().Key == "os"));
                // The page shown is the very object Pages.Find returns.
                Assert.Same(Pages.Find("os"), main.CurrentPage);
                Assert.NotEmpty(main.Info.Rows);
            });
        }

        [Fact]
        public void ASecondCopyQuitsWhileTheFirstIsOpen()
        {
            // This process takes the single-instance claim first, so the copy started next finds
            // it already held.
            Assert.True(SingleInstance.Claim());
            string exe = typeof(MainForm).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the assembly is run through the mono command with its path quoted;
            // elsewhere the exe is started directly.
            using (var second = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "") { UseShellExecute = false }))
            {
                bool quit = second.WaitForExit(30000);
                // A copy still running after 30 seconds is killed so it isn't left behind, and the
                // test then fails.
                if (!quit) second.Kill();
                Assert.True(quit);
            }
            // The second copy writes why it quit to start.log in the data folder.
            Assert.Contains("another copy is already running", File.ReadAllText(Path.Combine(Settings.DataFolder, "start.log")));
        }

        [Fact]
        public void SummaryKeepsItsCardsAfterALayoutChange()
        {
            WithMain("os", (main, shown) =>
            {
                main.Navigate("summary", null);
                Assert.True(Pump(() => shown().Key == "summary"));
                // The canvas is fetched once and checked again after leaving and coming back, so
                // the summary must reuse that same canvas when it rebuilds its cards.
                var canvas = View<DashCanvas>(main);
                Assert.Contains(canvas.Cards, c => c.Id == "This computer");
                // Saves the current card order, with Security as the only card in the set passed
                // alongside it; the later checks expect that card gone and the others kept.
                DashCards.Save(DashCards.Order(), new HashSet<string> { "Security" });
                Application.DoEvents();   // the window applies the saved layout
                main.Navigate("cpu", null);
                Assert.True(Pump(() => shown().Key == "cpu"));
                main.Navigate("summary", null);
                Assert.True(Pump(() => shown().Key == "summary"));
                Assert.Contains(canvas.Cards, c => c.Id == "This computer");
                Assert.DoesNotContain(canvas.Cards, c => c.Id == "Security");
            });
        }

        [Fact]
        public void ViewTabShowsAndHidesTheCoreMeterAndKeepsTheChoice()
        {
            WithMain("win11", (main, shown) =>
            {
                var meter = View<MeterPanel>(main);
                var item = Command(main, "Core meter", "View");
                // Both start off because WithMain turned ShowCoreMeter off.
                Assert.False(meter.Visible || item.Checked);
                item.Click();
                Assert.True(Pump(() => meter.Visible) && item.Checked);
                Settings.Load();   // as at the next start
                // Reloading from disk proves the click saved the choice, not just changed it in
                // memory.
                Assert.True(Settings.Current.ShowCoreMeter);
                item.Click();
                Assert.True(Pump(() => !meter.Visible));
            });
        }

        [LoopbackOnlyFact]
        public void QuicActionShowsTheSpeedTestRowsAgain()
        {
            // The speed test reads its server address from this variable; here it is a local
            // server on a free port.
            Environment.SetEnvironmentVariable("MELRIVAN_SPEEDTEST_BASE", SpeedAndMemTests.StartServer());
            WithMain("speedtest", (main, shown) =>
            {
                var view = View<SpeedTestView>(main);
                var rows = View<InfoView>(view);
                View<Button>(view).PerformClick();   // Start
                // A full run takes time, so the wait allows up to 120 seconds for the result rows.
                Assert.True(Pump(() => rows.Rows != null && rows.Rows.Any(r => r.Name == "Turn QUIC off"), 120));
                Assert.DoesNotContain(rows.Rows, r => r.Name == "Undo");
                // The action rebuilds the rows before OpenLink returns, so the checks that follow
                // need no Pump.
                main.OpenLink("@quic:off", null);
                Assert.Contains(rows.Rows, r => r.Name == "Undo");
                Assert.Contains("QUIC turned off by policy", rows.Rows.Single(r => r.Name == "Browser setting").Value);
                main.OpenLink("@quic:on", null);
                Assert.DoesNotContain(rows.Rows, r => r.Name == "Undo");
            });
        }

        [Fact]
        public void RowLinksOpenTheirPageOrRunTheirAction()
        {
            WithMain("win11", (main, shown) =>
            {
                // A link to a page finds its text there.
                main.OpenRow(new InfoRow("g", "Uptime", "x") { Link = "os", LinkFind = "Uptime" });
                Assert.True(Pump(() => shown().Key == "os"));
                Assert.Equal("Uptime", main.Info.Selected.Name);

                Assert.IsType<SettingsForm>(Dialog(main, () => main.OpenLink("@settings", null)));

                string script = Path.Combine(Dir, "run.sh");
                File.WriteAllText(script, "#!/bin/sh\ntouch \"" + Path.Combine(Dir, "ran") + "\"\n");
                // The script is a shell script made executable with chmod, so this step needs a
                // Unix-like system; the file it touches shows that it ran.
                System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
                main.OpenLink("@run:" + script, null);
                Assert.True(Pump(() => File.Exists(Path.Combine(Dir, "ran")), 10));

                // The Safeguards report is saved (opening it fails here, and says so in a dialog).
                string sg = Path.Combine(Path.GetTempPath(), "MelriVan Safeguards " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".html");
                File.Delete(sg);
                Dialog(main, () => main.OpenLink("@sgreport", null));
                Assert.Contains("Safeguards", File.ReadAllText(sg));

                // A path after @snap: sets the snapshot to compare with and opens the changes
                // page; an empty one clears it.
                main.OpenLink("@snap:" + Path.Combine(Dir, "old.wsnap"), null);
                Assert.True(Pump(() => shown().Key == "changes"));
                Assert.Equal(Path.Combine(Dir, "old.wsnap"), Snapshot.CompareWith);
                main.OpenLink("@snap:", null);
                Assert.Null(Snapshot.CompareWith);
            });
        }

        [Fact]
        public void QuicAndPrintLogActionsChangeTheSettingAndRebuildThePage()
        {
            // The print-service log starts out disabled in the host data, so @printlog has
            // something to switch on.
            HostData("events/_logs.json", @"{ ""Microsoft-Windows-PrintService/Operational"": { ""IsEnabled"": false } }");
            WithMain("printers", (main, shown) =>
            {
                int built = 0;
                // Counts only the pages shown from here on, so each action that rebuilds the page
                // adds one.
                main.PageShown += p => built++;
                main.OpenLink("@printlog", null);
                Assert.True(Pump(() => built == 1));
                // The action writes IsEnabled back into the same host-data file. Spaces are
                // stripped so the JSON layout doesn't matter.
                Assert.Contains("\"IsEnabled\":true", File.ReadAllText(Path.Combine(Dir, "host", "events", "_logs.json")).Replace(" ", ""));

                main.OpenLink("@quic:off", null);
                Assert.True(Pump(() => built == 2));
                // Turning QUIC off writes QuicAllowed = 0 under the browser policy key in HKLM.
                // Turning it on removes the value, so GetValue then gives null.
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Edge").GetValue("QuicAllowed"));
                main.OpenLink("@quic:on", null);
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Edge").GetValue("QuicAllowed"));
            });
        }

        [Fact]
        public void RowDetailsOpenAList()
        {
            WithMain("win11", (main, shown) =>
            {
                var finding = new EvFinding { Rule = EventScan.MatchRule("System", "disk", 7), Count = 1, Status = 3 };
                // An EvFinding as Details opens EventDetailsForm; MatchRule supplies the rule the
                // finding is tied to.
                Assert.IsType<EventDetailsForm>(Dialog(main, () => main.OpenRow(new InfoRow("g", "n", "v") { Details = finding })));
                int items = -1;
                // A list of strings opens a dialog with a ListView, and look counts its items
                // before the dialog is closed.
                Dialog(main, () => main.OpenRow(new InfoRow("g", "Jobs", "v") { Details = new List<string> { "one", "two" } }), f => items = View<ListView>(f).Items.Count);
                Assert.Equal(2, items);
            });
        }

        [Fact]
        public void PageCommandsRefreshCopyAndFind()
        {
            WithMain("os", (main, shown) =>
            {
                var first = main.Info.Rows;
                Command(main, "Refresh").Click();
                // Refresh builds a new row list, so comparing references with the first list shows
                // that it happened.
                Assert.True(Pump(() => main.Info.Rows != first));

                Command(main, "Copy page").Click();
                Assert.StartsWith("Operating System", Clipboard.GetText());
                Assert.Contains("Uptime", Clipboard.GetText());

                // The search box is the only hosted control in the first group of the first tab.
                // Find next looks for its text, and a lower-case search still finds Uptime.
                main.Controls.OfType<Ribbon>().Single().Tabs[0].Groups[0].Items.Single(i => i.Hosted != null).Hosted.Text = "uptime";
                Command(main, "Find next").Click();
                Assert.Equal("Uptime", main.Info.Selected.Name);
            });
        }

        [Fact]
        public void DialogCommandsOpenTheirWindows()
        {
            WithMain("win11", (main, shown) =>
            {
                Assert.IsType<ReportForm>(Dialog(main, Command(main, "Save report").Click));
                Assert.IsType<SettingsForm>(Dialog(main, Command(main, "Settings").Click));
                Assert.IsType<ShareForm>(Dialog(main, Command(main, "Share").Click));
                // Only that a modal window opened is checked here, not which type it is.
                Assert.NotNull(Dialog(main, Command(main, "Check for updates").Click));
                // The core meter opens as an ordinary window, not a modal one, so it is looked up
                // among the open forms and closed by hand.
                Command(main, "Core meter").Click();
                var meter = Application.OpenForms.OfType<CoreMeterForm>().Single();
                meter.Close();
            });
        }

        [Fact]
        public void LiveSensorsSampleWhileTheirPageIsOpen()
        {
            WithMain("win11", (main, shown) =>
            {
                int updates = 0;
                EventHandler count = (s, e) => updates++;
                // SensorHub.Instance is shared, so the handler is removed in finally to keep it
                // from counting in later tests.
                SensorHub.Instance.Updated += count;
                try
                {
                    main.Navigate("sensors", null);
                    Assert.True(View<SensorView>(main).Visible);
                    Assert.True(Pump(() => updates >= 2, 20));
                    main.Navigate("win11", null);
                    // After leaving the page, the first three seconds let any pending sample land;
                    // the count must then stay the same over the next three.
                    Pump(() => false, 3);
                    int after = updates;
                    Pump(() => false, 3);
                    Assert.Equal(after, updates);
                }
                finally { SensorHub.Instance.Updated -= count; }
            });
        }

        [Fact]
        public void BenchmarksShowTheSavedResults()
        {
            // The result is saved before the window opens, so the benchmark page has it on first
            // load.
            Bench.Save(new BenchResult { Test = "CPU single-core", Value = 1234, Unit = "points", Machine = "Earlier PC", Cpu = "Old CPU", When = DateTime.Now.AddDays(-1) });
            WithMain("bench", (main, shown) =>
            {
                var view = View<BenchView>(main);
                Assert.True(view.Visible);
                // The result list isn't public on BenchView, so reflection reads its private
                // canvas field and then that object's Results field.
                object canvas = typeof(BenchView).GetField("canvas", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
                var results = (List<BenchResult>)canvas.GetType().GetField("Results").GetValue(canvas);
                Assert.Contains(results, r => r.Machine == "Earlier PC" && r.Value == 1234);
            });
        }
    }
}
