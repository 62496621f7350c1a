/*
 * Checks how EventScan.MatchRule maps a log name, provider and event ID to a rule. A rule matches
 * only when all three fit, though old and new names of one provider give the same rule object. It
 * also checks the EvRules helpers that pull a grouping key or detail out of event text. Last, it
 * checks the ticket text and search link that EventDetailsForm builds for a finding. That finding
 * is built by hand with two samples, so no event log is read.
 */
using System;
using Xunit;

namespace MelriVan.Tests
{
    public class EventScanTests
    {
        /// <summary>
        /// A log name, passed as MatchRule's log argument, while the provider is passed separately.
        /// </summary>
        const string Defender = "Microsoft-Windows-Windows Defender/Operational";

        [Fact]
        public void MatchRuleKnowsTheRealEvents()
        {
            Assert.Equal("Sudden shutdowns", EventScan.MatchRule("System", "Microsoft-Windows-Kernel-Power", 41).Category);
            // Two different events, from two providers with two IDs, fall under the same category.
            Assert.Equal("Sudden shutdowns", EventScan.MatchRule("System", "EventLog", 6008).Category);
            Assert.Equal("Blue screens", EventScan.MatchRule("System", "BugCheck", 1001).Category);
            Assert.Equal(3, EventScan.MatchRule("System", "disk", 7).Severity);
            // Old and new provider names of one event find the same rule.
            Assert.Same(EventScan.MatchRule("System", "Ntfs", 55), EventScan.MatchRule("System", "Microsoft-Windows-Ntfs", 55));
            Assert.Equal("Malware detections", EventScan.MatchRule(Defender, "Microsoft-Windows-Windows Defender", 1116).Category);
            Assert.Equal("Failed sign-ins", EventScan.MatchRule("Security", "Microsoft-Windows-Security-Auditing", 4625).Category);

            // Each null case differs from a known rule in one part only: the ID, the log, or the
            // provider.
            Assert.Null(EventScan.MatchRule("System", "Microsoft-Windows-Kernel-Power", 42));
            Assert.Null(EventScan.MatchRule("Application", "Microsoft-Windows-Kernel-Power", 41));
            Assert.Null(EventScan.MatchRule("System", "Some-Unknown-Source", 7));

            // Program crashes are split by program, drive errors by drive; a sudden shutdown is one problem.
            Assert.NotNull(EventScan.MatchRule("Application", "Application Error", 1000).GroupBy);
            Assert.NotNull(EventScan.MatchRule("System", "disk", 7).GroupBy);
            Assert.Null(EventScan.MatchRule("System", "Microsoft-Windows-Kernel-Power", 41).GroupBy);
            // The program name is taken from the first insertion string.
            Assert.Equal("CDKDrive.exe", EvRules.AppOf(new[] { "CDKDrive.exe", "7.4.0.12", "5f3a", "ntdll.dll" }));
            // With a single message string, the name after "Application: " is read, stopping at
            // the line break.
            Assert.Equal("app.exe", EvRules.AppOf(new[] { "Application: app.exe\nFramework Version: v4.0.30319" }));
            // \Device\Harddisk1\DR1 is reduced to its disk number, "disk 1".
            Assert.Equal("disk 1", EvRules.DiskOf(new[] { @"\Device\Harddisk1\DR1" }));
            // With no insertion strings, the code is read from the message, printed in upper case
            // and followed by its name in brackets.
            Assert.Equal("stop code 0x0000009F (DRIVER_POWER_STATE_FAILURE)",
                EvRules.StopCodeDetail(new string[0], "The computer has rebooted from a bugcheck.  The bugcheck was: 0x0000009f (0x3, 0x1)."));
        }

        [Fact]
        public void TicketTextHoldsEveryOccurrence()
        {
            var older = new EvSample { When = new DateTime(2026, 3, 1, 8, 15, 30), Log = "System", Source = "disk", Id = 7, Level = "Error",
                                       Message = @"The device, \Device\Harddisk0\DR0, has a bad block." };
            var newer = new EvSample { When = new DateTime(2026, 3, 4, 17, 2, 9), Log = "System", Source = "disk", Id = 7, Level = "Error",
                                       Message = "Second bad block, further along the drive." };
            // Count matches the two samples, and First and Last span their times. Key "disk 0"
            // ends the problem title and the search query.
            var f = new EvFinding { Rule = EventScan.MatchRule("System", "disk", 7), Key = "disk 0", Count = 2, Status = 3,
                                    First = older.When, Last = newer.When };
            f.Samples.Add(older);
            f.Samples.Add(newer);

            string t = EventDetailsForm.TicketText(f);
            // The title is "Problem: ", then the rule's name, a colon and the key.
            Assert.StartsWith("Problem: Bad block on a drive: disk 0", t);
            Assert.Contains(f.Rule.Advice, t);
            foreach (var s in f.Samples)
            {
                // Each occurrence line holds the time to the second, the level, the log, the
                // source and the event ID.
                Assert.Contains(s.When.ToString("yyyy-MM-dd HH:mm:ss") + "  Error  System log, source disk, event ID 7", t);
                Assert.Contains(s.Message, t);
            }
            // Newest first, as in the dialog's list.
            Assert.True(t.IndexOf(newer.Message, StringComparison.Ordinal) < t.IndexOf(older.Message, StringComparison.Ordinal));
            // The query joins source, event ID and key with plus signs in place of spaces.
            Assert.EndsWith("?q=disk+event+ID+7+disk+0", EventDetailsForm.SearchUrl(f));
        }
    }
}
