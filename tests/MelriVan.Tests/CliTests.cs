/*
 * Drives the command-line jobs through Cli.Run with argument arrays and checks exit codes and the
 * files written at relative paths. The report format follows the file extension, and a missing
 * file name gives exit code 1. A snapshot can be followed by a changes report, and each fleet run
 * adds a CSV line. /help stops any job from running.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>The command-line jobs, run through Cli.Run as Program.Main hands them on.</summary>
    public class CliTests : TestEnv
    {
        [Fact]
        public void ReportWritesHtmlAndTextAndNeedsAFileName()
        {
            // Wanted tells whether these arguments call for a command-line job.
            Assert.True(Cli.Wanted(new[] { "/report", "out.html" }));
            Assert.Equal(0, Cli.Run(new[] { "/report", "out.html" }));
            string html = File.ReadAllText("out.html");
            Assert.Contains("<html", html);
            Assert.Contains("Operating System", html);
            // The .txt extension alone switches the report to plain text.
            Assert.Equal(0, Cli.Run(new[] { "/report", "out.txt" }));
            string text = File.ReadAllText("out.txt");
            Assert.DoesNotContain("<html", text);
            Assert.Contains("WINDOWS 11 READINESS", text);
            Assert.Equal(1, Cli.Run(new[] { "/report" }));
        }

        [Fact]
        public void SafeguardsWritesItsReport()
        {
            int exit = Cli.Run(new[] { "/safeguards", "sg.html" });
            // Either 0 or 2 passes, but the report file must be written in both cases.
            Assert.True(exit == 0 || exit == 2, "exit " + exit);
            Assert.Contains("Safeguards", File.ReadAllText("sg.html"));
        }

        [Fact]
        public void SnapshotThenChanges()
        {
            Assert.Equal(0, Cli.Run(new[] { "/snapshot", "snaps" }));
            Assert.Single(Directory.GetFiles("snaps", "*.wsnap"));
            // The first call only saves a .wsnap file into snaps. The second, with /changes as
            // well, also writes an HTML changes report.
            Assert.Equal(0, Cli.Run(new[] { "/snapshot", "snaps", "/changes", "ch.html" }));
            Assert.Contains("<html", File.ReadAllText("ch.html"));
        }

        [Fact]
        public void FleetAddsALinePerRun()
        {
            Cli.Run(new[] { "/fleet", "fleet.csv", "/site", "Main St" });
            Cli.Run(new[] { "/fleet", "fleet.csv", "/site", "Main St" });
            var lines = File.ReadAllLines("fleet.csv");
            // Two runs give three lines, so a second run appends instead of overwriting. The first
            // line is left out of the site check, and each later line holds the site between
            // commas.
            Assert.Equal(3, lines.Length);
            Assert.All(lines.Skip(1), l => Assert.Contains(",Main St,", l));
        }

        [Fact]
        public void HelpRunsNoJob()
        {
            // /help comes first here yet still overrides the later /report: the exit code is 0 and
            // no report file is written.
            Assert.Equal(0, Cli.Run(new[] { "/help", "/report", "out.html" }));
            Assert.False(File.Exists("out.html"));
        }
    }
}
