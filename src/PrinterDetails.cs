/*
 * Works out a readable make and model and a connection description for each installed printer.
 * PrinterModel.For judges one printer record by its name, driver and port, the PnPData registry
 * key Windows keeps under the printer's name, the matching printer device, and a driver-to-maker
 * map; it returns a brand, a model and the source the model came from. DriverMakers and
 * PnpPrinters build the lookup data that For takes as arguments, so both can be read once and
 * reused for every printer. PrinterNetwork.All sorts each printer by how it is reached, then fills
 * in missing IP addresses or host names through DNS on worker tasks before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MelriVan
{
    /// <summary>Works out the printer's make and model from what Windows records about it,
    /// its device, its driver and its name.</summary>
    public static class PrinterModel
    {
        /// <summary>
        /// Result of For. Virtual marks printers with no physical device; for those, Model holds a
        /// description instead of a model and Brand stays null. Source names where the model came
        /// from.
        /// </summary>
        public class Info { public string Brand, Model, Source; public bool Virtual;
            /// <summary>
            /// Example: Brand "HP" with Model "HP LaserJet" gives "HP LaserJet", because the model
            /// already starts with the brand. Brand "Epson" with Model "ET-2850" gives "Epson
            /// ET-2850". With no Model, the brand alone is shown, or "" if that is missing too.
            /// </summary>
            public string Text => string.IsNullOrEmpty(Model) ? (Brand ?? "") :
                (string.IsNullOrEmpty(Brand) || Model.StartsWith(Brand, StringComparison.OrdinalIgnoreCase) ? Model : Brand + " " + Model);
        }

        /// <summary>
        /// Pairs of search text and the brand to show. FindBrand walks them in order and returns
        /// the first hit, so order decides between entries that could both match. Several spellings
        /// map to one brand, e.g. ZDesigner and Zebra both give Zebra.
        /// </summary>
        static readonly string[][] Brands = new[] {
            new[]{"Hewlett-Packard","HP"}, new[]{"HP","HP"}, new[]{"Brother","Brother"}, new[]{"Canon","Canon"},
            new[]{"EPSON","Epson"}, new[]{"Xerox","Xerox"}, new[]{"FUJI XEROX","Fuji Xerox"}, new[]{"FUJIFILM","Fujifilm"},
            new[]{"Lexmark","Lexmark"}, new[]{"Kyocera","Kyocera"}, new[]{"KONICA MINOLTA","Konica Minolta"}, new[]{"Ricoh","Ricoh"},
            new[]{"SHARP","Sharp"}, new[]{"TOSHIBA","Toshiba"}, new[]{"Samsung","Samsung"}, new[]{"OKI","OKI"},
            new[]{"Dell","Dell"}, new[]{"Zebra","Zebra"}, new[]{"ZDesigner","Zebra"}, new[]{"DYMO","DYMO"},
            new[]{"Pantum","Pantum"}, new[]{"Panasonic","Panasonic"}, new[]{"Savin","Savin"}, new[]{"Lanier","Lanier"},
            new[]{"Muratec","Muratec"}, new[]{"Star","Star Micronics"}, new[]{"Bixolon","Bixolon"}, new[]{"Datamax","Datamax-O'Neil"},
            new[]{"Honeywell","Honeywell"}, new[]{"TSC","TSC"}, new[]{"Okidata","OKI"}, new[]{"Sindoh","Sindoh"},
            new[]{"Utax","UTAX"}, new[]{"Triumph-Adler","Triumph-Adler"},
        };

        /// <summary>
        /// A missing driver name counts as generic. So do Microsoft, class, universal, Remote
        /// Desktop, send-to and IPP drivers, whose names say nothing about the hardware. For then
        /// does not use the driver name as a model.
        /// </summary>
        static bool IsGenericDriver(string d)
        {
            if (string.IsNullOrEmpty(d)) return true;
            string s = d.ToLowerInvariant();
            // "ipp " with a trailing space catches IPP followed by more words, and the equality
            // test catches a driver named just IPP.
            return s.Contains("class driver") || s.StartsWith("microsoft") || s.Contains("generic")
                || s.Contains("universal print") || s.Contains("remote desktop easy print") || s.Contains("send to")
                || s.Contains("ipp ") || s == "ipp";
        }

        /// <summary>
        /// Joins name, driver and port into one lower-case string. Returns a description for the
        /// first virtual or pass-through kind found, or null for anything that looks like a real
        /// printer. The checks run in order, so a name with both "pdf" and "fax" is reported as a
        /// PDF printer.
        /// </summary>
        static string VirtualKind(string name, string driver, string port)
        {
            string s = ((name ?? "") + " " + (driver ?? "") + " " + (port ?? "")).ToLowerInvariant();
            if (s.Contains("print to pdf") || s.Contains("pdf"))    return "Virtual printer - saves to a PDF file";
            if (s.Contains("xps"))                                   return "Virtual printer - saves to an XPS file";
            if (s.Contains("onenote"))                               return "Virtual printer - sends to OneNote";
            if (s.Contains("fax"))                                   return "Fax (sends through a fax modem or service)";
            if (s.Contains("easy print") || s.Contains("redirected")) return "Printer redirected from a Remote Desktop session";
            if (s.Contains("snagit") || s.Contains("send to"))        return "Virtual printer";
            return null;
        }

        /// <summary>
        /// Returns the display brand of the first Brands entry whose search text occurs in the
        /// text, ignoring case. Returns null for null or empty text, or when nothing matches.
        /// </summary>
        static string FindBrand(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (string[] b in Brands)
            {
                int i = text.IndexOf(b[0], StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                if (b[0].Length <= 4)
                {   // short words ("HP", "OKI", "TSC") must be standalone, not inside another word
                    // Example: in "HP LaserJet", HP sits at the start with a space after it, so it
                    // counts. In "PHP", the match at index 1 has a letter before it and is
                    // skipped.
                    bool before = i == 0 || !char.IsLetter(text[i - 1]);
                    bool after = i + b[0].Length >= text.Length || !char.IsLetter(text[i + b[0].Length]);
                    if (!before || !after) continue;
                }
                return b[1];
            }
            return null;
        }

        static string CleanDriverName(string d)
        {
            // Example: "Brother HL-L2350DW series (PCL)" loses " (PCL)" here, because only a token
            // at the very end is removed, leaving "Brother HL-L2350DW series".
            if (string.IsNullOrEmpty(d)) return d;
            // drop the language/personality suffixes vendors append - "PCL6", "PS3", "v4", "Class Driver"
            string s = Regex.Replace(d, @"\s+(PCL\s*-?\s*\d*[a-z]*|PCL6|PCL5e?|PS3?|PostScript|KX|XL|UFR\s*II.*|UFRII.*|ZPL|EPL|CPCL|V4|v3|Class Driver|Printer Driver|Driver|Series|\(.*?\))$", "", RegexOptions.IgnoreCase);
            // The second pass strips one more trailing token. The example above loses " series"
            // and becomes "Brother HL-L2350DW".
            s = Regex.Replace(s, @"\s+(PCL\s*-?\s*\d*[a-z]*|PS|Series)$", "", RegexOptions.IgnoreCase);
            return s.Trim();
        }

        /// <summary>Driver-name-to-maker map from the StandardCimv2 provider.</summary>
        public static Dictionary<string, string> DriverMakers()
        {
            // Keys ignore case and the first maker seen for a driver name is kept. Drivers without
            // a name are skipped, but a null maker can still be stored.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementBaseObject d in Wmi.Query(@"root\StandardCimv2", "SELECT Name, Manufacturer FROM MSFT_PrinterDriver"))
            {
                string n = Wmi.S(d, "Name");
                if (!string.IsNullOrEmpty(n) && !map.ContainsKey(n)) map[n] = Wmi.S(d, "Manufacturer");
            }
            return map;
        }

        public static List<ManagementBaseObject> PnpPrinters()
        {
            // Device entries in the Printer and PrintQueue PnP classes. For matches them to a
            // printer by PNPDeviceID.
            return Wmi.Query("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass='Printer' OR PNPClass='PrintQueue'");
        }

        /// <param name="pnpPrinters">Printer devices with their names and PnP device IDs, as returned by PnpPrinters.</param>
        public static Info For(ManagementBaseObject printer, Dictionary<string, string> driverMakers, List<ManagementBaseObject> pnpPrinters)
        {
            // Sources are tried from most to least specific. Later steps only fill Brand or Model
            // while still null, so an earlier answer is never overwritten.
            string name = Wmi.S(printer, "Name"), driver = Wmi.S(printer, "DriverName"), port = Wmi.S(printer, "PortName");
            var info = new Info();

            string kind = VirtualKind(name, driver, port);
            // Virtual printers return at once with their description as Model, so no brand is
            // looked up for them.
            if (kind != null) { info.Virtual = true; info.Model = kind; info.Source = "printer type"; return info; }

            // what Windows itself records about this printer's maker and hardware ID
            try
            {
                // A missing PnPData key leaves both values unread. Any registry error is swallowed
                // so the later sources still run.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name + @"\PnPData"))
                    if (k != null)
                    {
                        string manufacturer = Convert.ToString(k.GetValue("Manufacturer"));
                        string hardwareId = Convert.ToString(k.GetValue("HardwareID"));
                        // A Manufacturer matching no known brand is kept as written, trimmed. The
                        // HardwareID is searched only when no brand came from Manufacturer.
                        if (!string.IsNullOrEmpty(manufacturer)) info.Brand = FindBrand(manufacturer) ?? manufacturer.Trim();
                        if (!string.IsNullOrEmpty(hardwareId) && info.Brand == null) info.Brand = FindBrand(hardwareId);
                    }
            }
            catch { }

            // The device is found by comparing PNPDeviceID without regard to case against the list
            // passed in; the first match is used.
            string pnpId = Wmi.S(printer, "PNPDeviceID");
            ManagementBaseObject dev = null;
            if (!string.IsNullOrEmpty(pnpId))
                dev = pnpPrinters.FirstOrDefault(x =>
                    string.Equals(Wmi.S(x, "PNPDeviceID"), pnpId, StringComparison.OrdinalIgnoreCase));
            if (dev != null)
            {
                string devName = Wmi.S(dev, "Name");
                // A device name equal to the printer name is left for the name check further down.
                // A device name with no known brand is ignored.
                if (!string.IsNullOrEmpty(devName) && !devName.Equals(name, StringComparison.OrdinalIgnoreCase) && FindBrand(devName) != null)
                {
                    info.Model = devName; info.Brand = info.Brand ?? FindBrand(devName); info.Source = "the printer device";
                }
            }

            // a driver name from a real vendor is nearly always the model
            if (info.Model == null && !IsGenericDriver(driver)) { info.Model = CleanDriverName(driver); info.Source = "the printer driver"; }

            // otherwise at least work out the maker and say the model is unknown
            string maker;
            // Only runs while the brand is still unknown. Empty makers and those starting with
            // Microsoft are skipped; a maker matching no known brand is kept as written.
            if (info.Brand == null && driver != null && driverMakers.TryGetValue(driver, out maker)
                && !string.IsNullOrEmpty(maker) && !maker.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                info.Brand = FindBrand(maker) ?? maker;

            // Last brand attempt: search the model found so far, then the raw driver name. Either
            // may be null, which FindBrand answers with null.
            if (info.Brand == null) info.Brand = FindBrand(info.Model) ?? FindBrand(driver);

            // plenty of users name the printer after its model, e.g. "Kyocera 3011i (Copy 1)"
            if (info.Model == null && FindBrand(name) != null)
            {
                // Example: "Kyocera 3011i (Copy 1)" loses its trailing bracket and becomes the
                // model "Kyocera 3011i", with brand Kyocera. Only a bracketed part at the end is
                // removed.
                info.Model = Regex.Replace(name, @"\s*\(.*?\)\s*$", "").Trim();
                info.Brand = info.Brand ?? FindBrand(name);
                info.Source = "the printer name";
            }
            // When no step produced a model, Source still records the generic driver's name while
            // Model stays null.
            if (info.Model == null && IsGenericDriver(driver) && !string.IsNullOrEmpty(driver))
                info.Source = "generic driver (" + driver + ")";
            return info;
        }
    }

    /// <summary>Connection kind, IP address and host name for each printer.</summary>
    public static class PrinterNetwork
    {
        /// <summary>
        /// Network is set for every kind reached over a network. For the others only Kind is filled
        /// and Text shows it alone.
        /// </summary>
        public class Address
        {
            public string Ip, Host, Kind;
            public int Port;
            public bool Network;
            public string Text
            {
                get
                {
                    if (!Network) return Kind;
                    var bits = new List<string>();
                    if (!string.IsNullOrEmpty(Ip)) bits.Add(Ip);
                    if (!string.IsNullOrEmpty(Host) && Host != Ip) bits.Add(Host);
                    // An IP and a different host name are both shown, joined by a dot. A host
                    // equal to the IP is shown once. A network printer with neither shows "address
                    // unknown".
                    string addr = bits.Count == 0 ? "address unknown" : string.Join("  ·  ", bits.ToArray());
                    // Only shared printers keep their Kind in front, followed by the address in
                    // brackets.
                    return Kind != null && Kind.StartsWith("Shared") ? Kind + "  (" + addr + ")" : addr;
                }
            }
        }

        /// <summary>
        /// Returns one Address per printer, keyed by printer name without regard to case. Names
        /// differing only in case overwrite each other, and the last one wins.
        /// </summary>
        public static Dictionary<string, Address> All(List<ManagementBaseObject> printers)
        {
            var result = new Dictionary<string, Address>(StringComparer.OrdinalIgnoreCase);
            var tcp = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
            // TCP/IP ports are keyed by port name, first one kept, so a printer's PortName can be
            // looked up below.
            foreach (ManagementBaseObject p in Wmi.Query("SELECT Name, HostAddress, PortNumber, Protocol FROM Win32_TCPIPPrinterPort"))
            {
                string n = Wmi.S(p, "Name");
                if (!string.IsNullOrEmpty(n) && !tcp.ContainsKey(n)) tcp[n] = p;
            }
            // WSD ports carry no address in their name; the found devices and their
            // network locations are read from the registry instead
            Dictionary<string, string> wsd = WsdDevices();

            foreach (ManagementBaseObject pr in printers)
            {
                // Missing name and port become empty strings, so the prefix checks below never see
                // null.
                string name = Wmi.S(pr, "Name") ?? "";
                string port = Wmi.S(pr, "PortName") ?? "";
                // Leading backslashes are stripped, so Host holds the bare server name and Kind
                // puts two backslashes back in front.
                string server = (Wmi.S(pr, "ServerName") ?? "").TrimStart('\\');
                var a = new Address();

                // The branches run in order and the first match sets the kind. A print server wins
                // over any port, and a TCP/IP port listed by WMI wins over guessing from the
                // port's name.
                if (!string.IsNullOrEmpty(server))
                {
                    a.Network = true;
                    a.Kind = "Shared from print server \\\\" + server;
                    a.Host = server;
                }
                else if (tcp.TryGetValue(port, out ManagementBaseObject tp))
                {
                    a.Network = true;
                    a.Kind = "Network (TCP/IP port)";
                    string h = Wmi.S(tp, "HostAddress");
                    if (IsIp(h)) a.Ip = h; else a.Host = h;
                    a.Port = (int)Wmi.L(tp, "PortNumber");
                }
                else if (port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase))
                {
                    a.Network = true;
                    a.Kind = "Network (WSD - found automatically)";
                    // A WSD device matches when its friendly name is contained in the printer
                    // name, or the other way round. With no match the default pair has a null
                    // Value, and the address stays empty.
                    var hit = wsd.FirstOrDefault(w => name.IndexOf(w.Key, StringComparison.OrdinalIgnoreCase) >= 0
                                                   || w.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (hit.Value != null)
                    {
                        string host = UrlHost(hit.Value);
                        if (IsIp(host)) a.Ip = host; else a.Host = host;
                    }
                }
                else if (port.IndexOf("://", StringComparison.Ordinal) > 0 || port.StartsWith("IPP", StringComparison.OrdinalIgnoreCase))
                {
                    a.Network = true;
                    a.Kind = "Network (IPP / web)";
                    // Ports containing :// after their first character, or starting with IPP, are
                    // read as URLs. An IPP port without :// yields no host and leaves the address
                    // empty.
                    string host = UrlHost(port);
                    if (IsIp(host)) a.Ip = host; else if (!string.IsNullOrEmpty(host)) a.Host = host;
                }
                else if (Regex.IsMatch(port, @"^\d{1,3}(\.\d{1,3}){3}(_\d+)?$"))
                {
                    // older ports named just by the IP address, e.g. "203.0.113.50_1"
                    a.Network = true;
                    a.Kind = "Network (TCP/IP port)";
                    // Splitting on the underscore drops the numeric suffix, keeping only the
                    // address part.
                    a.Ip = port.Split('_')[0];
                }
                else if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase))
                    a.Kind = "USB (directly connected)";
                else if (port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) a.Kind = "Parallel port (" + port.TrimEnd(':') + ")";
                else if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) a.Kind = "Serial port (" + port.TrimEnd(':') + ")";
                else if (port.StartsWith("TS", StringComparison.OrdinalIgnoreCase)) a.Kind = "Redirected through Remote Desktop";
                else if (port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase) || port.Equals("FILE:", StringComparison.OrdinalIgnoreCase)
                      || port.StartsWith("nul", StringComparison.OrdinalIgnoreCase)
                      || port.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0 || port.IndexOf("OneNote", StringComparison.OrdinalIgnoreCase) >= 0
                      || port.IndexOf("SHRFAX", StringComparison.OrdinalIgnoreCase) >= 0)
                    a.Kind = "No network address (virtual printer)";
                else a.Kind = "Local port " + port;

                // Kinds from USB down to the local-port fallback leave Network false and get no
                // address.
                result[name] = a;
            }

            // fill in a missing IP address or host name through DNS, waiting at most three seconds
            var slow = result.Values.Where(x => x.Network && (string.IsNullOrEmpty(x.Ip) || string.IsNullOrEmpty(x.Host))).ToList();
            // Only network addresses missing the IP or the host are looked up. Each gets its own
            // task running Complete, which writes straight into the Address object already held in
            // result.
            System.Threading.Tasks.Task[] tasks = slow.Select(x => System.Threading.Tasks.Task.Factory.StartNew(() => Complete(x))).ToArray();
            // WaitAll with a 3000 ms limit returns after at most three seconds, whether or not
            // every lookup has finished. Exceptions from the wait are discarded.
            try { System.Threading.Tasks.Task.WaitAll(tasks, 3000); } catch { }

            return result;
        }

        /// <summary>
        /// Fills whichever of IP or host is missing: a reverse lookup for a known IP, or a forward
        /// lookup for a known host. With both or neither set nothing changes, and lookup failures
        /// are ignored.
        /// </summary>
        static void Complete(Address a)
        {
            try
            {
                if (!string.IsNullOrEmpty(a.Ip) && string.IsNullOrEmpty(a.Host))
                {
                    IPHostEntry e = Dns.GetHostEntry(a.Ip);
                    // A reverse result equal to the IP itself is not stored as a host name.
                    if (e != null && !string.IsNullOrEmpty(e.HostName) && e.HostName != a.Ip) a.Host = e.HostName;
                }
                else if (!string.IsNullOrEmpty(a.Host) && string.IsNullOrEmpty(a.Ip))
                {
                    IPAddress[] all = Dns.GetHostAddresses(a.Host);
                    // Prefers an IPv4 address and otherwise takes the first address of any family.
                    // An empty result leaves Ip unset.
                    IPAddress pick = all.FirstOrDefault(i => i.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? all.FirstOrDefault();
                    if (pick != null) a.Ip = pick.ToString();
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps each WSD device's FriendlyName to its LocationInformation, keeping the first entry
        /// per name without regard to case. Devices lacking either value are skipped. A missing key
        /// gives an empty map, and a read error returns whatever was gathered so far.
        /// </summary>
        static Dictionary<string, string> WsdDevices()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider"))
                {
                    if (k == null) return map;
                    foreach (string id in k.GetSubKeyNames())
                    {
                        using (RegistryKey d = k.OpenSubKey(id))
                        {
                            if (d == null) continue;
                            string friendly = Convert.ToString(d.GetValue("FriendlyName"));
                            string loc = Convert.ToString(d.GetValue("LocationInformation"));
                            if (!string.IsNullOrEmpty(friendly) && !string.IsNullOrEmpty(loc) && !map.ContainsKey(friendly)) map[friendly] = loc;
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Null or empty text is never an IP. Otherwise IPAddress.TryParse decides, so both IPv4
        /// and IPv6 text count.
        /// </summary>
        static bool IsIp(string s) { IPAddress a; return !string.IsNullOrEmpty(s) && IPAddress.TryParse(s, out a); }

        static string UrlHost(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // A bracketed IPv6 address is taken whole from between its brackets.
            Match m = Regex.Match(s, @"://(?:\[([^\]\s]+)\]|([^/:\]\s]+))");
            // Only one of the two groups takes part in a match and the other's Value is empty, so
            // joining them yields whichever was captured.
            return m.Success ? m.Groups[1].Value + m.Groups[2].Value : null;
        }
    }
}
