/*
 * Feeds fixed WMI and event-log JSON through HostData into the collectors and checks the rows they
 * build: processor details, one security row per product, a printer's IPv6 address and a grouped
 * blue-screen finding. Each test writes all its files first and only then calls the collector,
 * which reads whatever the data folder holds at that moment.
 */
using System.Linq;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>Pages computed from a PC's WMI and event-log data, as the Windows stand-in serves it here.</summary>
    public class HostDataPageTests : TestEnv
    {
        [Fact]
        public void ProcessorPageComputesFromWmi()
        {
            // Property names carry a type suffix such as :uint32. The Description string is where
            // the Family / Model / Stepping row comes from, which is why that row is expected to
            // contain 151.
            HostData(@"wmi/root_cimv2/Win32_Processor.json", @"[{ ""Name"": ""Intel(R) Core(TM) i5-12500"", ""Manufacturer"": ""GenuineIntel"",
                ""Description"": ""Intel64 Family 6 Model 151 Stepping 5"", ""NumberOfCores:uint32"": 6, ""NumberOfLogicalProcessors:uint32"": 12,
                ""MaxClockSpeed:uint32"": 3000, ""Architecture:uint16"": 9, ""Status"": ""OK"" }]");
            var rows = Collect.Cpu();
            Assert.Contains(rows, r => r.Name == "Name" && r.Value == "Intel(R) Core(TM) i5-12500");
            Assert.Contains(rows, r => r.Name == "Cores" && r.Value == "6");
            Assert.Contains(rows, r => r.Name == "Family / Model / Stepping" && r.Value.Contains("151"));
            // A WMI Status of "OK" is checked as Status.Good, not by its text.
            Assert.Contains(rows, r => r.Name == "Status" && r.Status == Status.Good);
        }

        [Fact]
        public void SecurityPageKeepsEachProductApart()
        {
            // Bitdefender holds the letters of "Defender", and Cisco's endpoint agent and DNS filter are two products.
            HostData(@"wmi/root_SecurityCenter2/AntiVirusProduct.json", @"[{ ""displayName"": ""Bitdefender Antivirus"", ""productState:uint32"": 266240 }]");
            // Defender reports itself in passive mode next to the third-party antivirus, so its
            // signature version must not end up in that product's tip.
            HostData(@"wmi/root_Microsoft_Windows_Defender/MSFT_MpComputerStatus.json", @"[{ ""AMRunningMode"": ""Passive Mode"",
                ""AMProductVersion"": ""4.18.24090.11"", ""AntivirusSignatureVersion"": ""1.421.1183.0"", ""RealTimeProtectionEnabled"": false }]");
            HostData(@"wmi/root_cimv2/Win32_Service.json", @"[
                { ""Name"": ""CiscoAMP"", ""DisplayName"": ""Cisco Secure Endpoint 8.2.1"", ""State"": ""Running"", ""StartMode"": ""Auto"" },
                { ""Name"": ""csc_umbrellaagent"", ""DisplayName"": ""Cisco Umbrella Roaming Client"", ""State"": ""Running"", ""StartMode"": ""Auto"" } ]");
            // Memo is cleared only once all three files are written, right before the page is
            // collected.
            Memo.Clear();
            var rows = Collect.Security();
            var bd = rows.Single(r => r.Name == "Bitdefender Antivirus");
            // The third-party product keeps a row of its own, whose value comes from its
            // security-center entry.
            Assert.Equal("Active, Antivirus", bd.Value);
            Assert.DoesNotContain("1.421.1183.0", bd.Tip);
            // Each of the two services gets its own row under a fixed product name, and its tip
            // names the service it was found from.
            Assert.Contains(rows, r => r.Name == "Cisco Secure Endpoint (AMP)" && r.Tip.Contains("CiscoAMP"));
            Assert.Contains(rows, r => r.Name == "Cisco Umbrella" && r.Tip.Contains("csc_umbrellaagent"));
        }

        [Fact]
        public void PrintersPageReadsABracketedIpv6Host()
        {
            // The port name is an IPP URL whose host is a bracketed IPv6 literal followed by a
            // port.
            HostData(@"wmi/root_cimv2/Win32_Printer.json", @"[{ ""Name"": ""Lab printer"", ""DriverName"": ""Microsoft IPP Class Driver"",
                ""PortName"": ""http://[fd00::25]:631/ipp/print"", ""PrinterStatus:uint16"": 3 }]");
            var rows = Collect.Printers();
            // The IP address row drops the brackets and the :631 port, leaving only fd00::25.
            Assert.Contains(rows, r => r.Name == "IP address" && r.Value == "fd00::25");
        }

        [Fact]
        public void EventPageListsABlueScreenWithItsOccurrences()
        {
            // A look-back the other tests don't use, so no earlier scan is reused.
            Settings.Current.EventDays = 11;
            // TimeCreated values are offsets back from now. One day and five hours back fall
            // inside the 11-day look-back; 40 days back does not, so only two events count.
            HostData(@"events/System.json", @"[
                { ""Id"": 1001, ""Provider"": ""Microsoft-Windows-WER-SystemErrorReporting"", ""Level"": 2, ""TimeCreated"": ""-P1D"",
                  ""Message"": ""The computer has rebooted from a bugcheck.  The bugcheck was: 0x0000009f (0x3, 0x1)."" },
                { ""Id"": 1001, ""Provider"": ""Microsoft-Windows-WER-SystemErrorReporting"", ""Level"": 2, ""TimeCreated"": ""-PT5H"",
                  ""Message"": ""The computer has rebooted from a bugcheck.  The bugcheck was: 0x0000009f (0x3, 0x2)."" },
                { ""Id"": 1001, ""Provider"": ""Microsoft-Windows-WER-SystemErrorReporting"", ""Level"": 2, ""TimeCreated"": ""-P40D"", ""Message"": ""too old"" } ]");
            // Single also proves that the two bugchecks are merged into one finding row rather
            // than listed once per event.
            var row = EventScan.Page().Single(r => r.Details is EvFinding);
            var f = (EvFinding)row.Details;
            Assert.Equal("Blue screens", row.Group);
            Assert.Equal(3, row.Status);
            Assert.Equal(2, f.Count);
            Assert.Equal(2, f.Samples.Count);
            // The messages carry 0x0000009f in lower case, and Extra is expected to hold it
            // upper-cased.
            Assert.Contains("0x0000009F", f.Extra);
        }
    }
}
