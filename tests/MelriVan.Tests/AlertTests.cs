/*
 * Checks the alert pipeline against host event data set through HostData. A watcher started with
 * StartWatching raises Changed once a log gains a matching event, and Recent then reports it.
 * Dismissed alerts stay hidden across a settings reload until a newer occurrence of the same event
 * shows up. Dispose stops the watcher before the base cleanup.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>The background alert watcher and the dismissal of an alert.</summary>
    public class AlertTests : TestEnv
    {
        /// <summary>
        /// One Kernel-Power event 41 at level 1, with TimeCreated given as a negative ISO 8601
        /// duration. The second test swaps -PT1H for -PT1M to get a later occurrence of the same
        /// event.
        /// </summary>
        const string Shutdown = @"{ ""Id"": 41, ""Provider"": ""Microsoft-Windows-Kernel-Power"", ""Level"": 1, ""TimeCreated"": ""-PT1H"", ""Message"": ""The system has rebooted without cleanly shutting down first."" }";

        public override void Dispose() { Alerts.StopWatching(); base.Dispose(); }

        [Fact]
        public void WatcherTurnsANewEventIntoAnAlert()
        {
            HostData("events/System.json", "[]");
            HostData("events/Application.json", "[]");
            string err;
            // Both logs start empty, so there are no alerts before watching begins.
            Assert.Empty(Alerts.Recent(out err));
            bool changed = false;
            Alerts.Changed += () => changed = true;
            Alerts.StartWatching();
            HostData("events/System.json", "[" + Shutdown + "]");
            // Pump returns true once the Changed handler has set the flag. A false result means
            // the watcher never noticed the rewritten System log.
            Assert.True(Pump(() => changed, 20));
            var a = Alerts.Recent(out err).Single();
            Assert.Null(err);
            Assert.Equal("Sudden shutdowns", a.Rule.Category);
            Assert.Equal(3, a.Status);
        }

        [Fact]
        public void DismissedAlertStaysAwayAfterARestartUntilItHappensAgain()
        {
            HostData("events/Application.json", "[]");
            HostData("events/System.json", "[" + Shutdown + "]");
            string err;
            // Dismisses everything Recent reports, which here is the one shutdown.
            Alerts.Dismiss(Alerts.Recent(out err));
            // As at the next start, a little later: the log is read anew and the event is still the one dismissed.
            Settings.Load();
            System.Threading.Thread.Sleep(1500);
            HostData("events/System.json", "[" + Shutdown + "]");
            Assert.Empty(Alerts.Recent(out err));
            // Passing true also returns dismissed alerts, so the event is still found, only
            // hidden.
            Assert.Single(Alerts.Recent(out err, true));
            // The one-minute-old copy counts as a new occurrence after the dismissal, so the alert
            // is back. Single shows the two copies fold into one alert.
            HostData("events/System.json", "[" + Shutdown + "," + Shutdown.Replace("-PT1H", "-PT1M") + "]");
            Assert.Single(Alerts.Recent(out err));
        }
    }
}
