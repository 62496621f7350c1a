/*
 * Shows a docked panel of eight label rows describing this computer: its name, domain or
 * workgroup, signed-in account, main network connection, local IPv4 address, DNS servers, MAC
 * address and public IP. Local details are gathered on a background thread from WMI, the registry
 * and the .NET network interface list; the public address is fetched over HTTPS on a second
 * thread. Each thread carries a generation number, marshals its results back with BeginInvoke, and
 * drops them if a newer refresh has started since. Refreshes run when the handle is created, every
 * ten minutes for the public IP, and two seconds after the last network change event. Clicking a
 * row copies its value, and the context menu copies every row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace MelriVan
{
    // Identity and reachability panel: which computer is this, which account,
    // where is it on the network, and what address the rest of the internet sees.
    public class MachinePanel : Panel
    {
        /// <summary>
        /// Every row's value label shares one ToolTip; Set rewrites a tooltip whenever it changes a
        /// value, and ApplySettings toggles Active from the tooltip setting.
        /// </summary>
        readonly Label title;   // labels updated async; right-click copy reads .Text at click time
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };
        /// <summary>
        /// Each entry is a pair in Names order: index 0 is the name label and index 1 the value
        /// label, so lines[i] and Names[i] always describe the same row.
        /// </summary>
        readonly List<Label[]> lines = new List<Label[]>();   // value label per row (Name is lines[i][0])
        /// <summary>
        /// A 600000 ms interval re-checks the public address every ten minutes, on the UI thread.
        /// </summary>
        readonly System.Windows.Forms.Timer publicTimer = new System.Windows.Forms.Timer { Interval = 600000 };
        /// <summary>
        /// These hold the last public result outside the labels so a local refresh can redraw row 7
        /// without waiting for a new check; "checking..." shows until the first answer arrives.
        /// </summary>
        string publicIp = "checking...", publicNote = string.Empty;
        int publicRun;   // the newest public check; only its answer is shown
        /// <summary>
        /// The order fixes the row indexes Set uses: 0 to 6 are filled by RefreshLocal and 7 by
        /// ShowPublic.
        /// </summary>
        static readonly string[] Names = new[] { "Computer", "Domain", "User", "Connection", "Local IP", "DNS", "MAC", "Public IP" };

        public MachinePanel()
        {
            Dock = DockStyle.Bottom;
            Padding = new Padding(Dpi.S(10), Dpi.S(8), Dpi.S(8), Dpi.S(8));
            title = new Label { Text = "THIS PC", Dock = DockStyle.Top, Height = Dpi.S(18), Font = new Font("Segoe UI Semibold", 8F), UseMnemonic = false };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Copy all", null, delegate { CopyText(AllText(), "This PC details"); });
            ContextMenuStrip = menu;
            var rows = new List<Control>();
            foreach (var name in Names)
            {
                var row = new Panel { Dock = DockStyle.Top, Height = Dpi.S(18) };
                var n = new Label { Text = name, Dock = DockStyle.Left, Width = Dpi.S(70), UseMnemonic = false, Font = new Font("Segoe UI", 8.5F) };
                var v = new Label { Text = string.Empty, Dock = DockStyle.Fill, AutoEllipsis = true, UseMnemonic = false, Font = new Font("Segoe UI Semibold", 8.5F), Cursor = Cursors.Hand };
                // Both handlers read v.Text at click time, so they copy whatever the background
                // refresh wrote last.
                v.Click += delegate { CopyText(v.Text, name); };
                n.Click += delegate { CopyText(v.Text, name); };
                // The name label, value label and panel all share the one menu so right-click
                // works anywhere.
                v.ContextMenuStrip = n.ContextMenuStrip = menu;
                // The Fill label is added first so it is laid out last and takes only the width
                // the left-docked name label leaves.
                row.Controls.Add(v); row.Controls.Add(n);
                rows.Add(row);
                lines.Add(new[] { n, v });
            }
            // Top-docked controls are laid out from the end of the collection, so adding rows in
            // reverse and the title last puts the title on top and the rows below it in Names
            // order.
            for (int i = rows.Count - 1; i >= 0; i--) Controls.Add(rows[i]);
            Controls.Add(title);
            // The height fits exactly the title and eight rows; with unscaled sizes it is 16 + 18
            // + 8 × 18 + 2 = 180 pixels.
            Height = Padding.Vertical + title.Height + rows.Count * Dpi.S(18) + Dpi.S(2);
            // These are static events, so they hold a reference to this panel until Dispose
            // removes the handlers.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetAvailabilityChanged;
            publicTimer.Tick += delegate { RefreshPublic(); };
            publicTimer.Start();
            ApplySettings();
        }

        void OnNetChanged(object s, EventArgs e) { Later(); }
        void OnNetAvailabilityChanged(object s, NetworkAvailabilityEventArgs e) { Later(); }
        /// <summary>
        /// Debounces bursts of network events: each event pushes the one-shot timer back to two
        /// seconds, so a flurry of adapter changes leads to one refresh two seconds after the last
        /// event.
        /// </summary>
        void Later()
        {
            // The timer callback runs on a thread pool thread, so it must go through BeginInvoke;
            // the catch absorbs the panel being disposed between the check and the call.
            if (later == null)
                later = new System.Threading.Timer(delegate { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { RefreshLocal(); RefreshPublic(); })); } catch { } }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            later.Change(2000, System.Threading.Timeout.Infinite);
        }
        System.Threading.Timer later;

        /// <summary>
        /// The first refresh waits for the handle because both refresh threads deliver results with
        /// BeginInvoke, which needs one.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RefreshLocal(); RefreshPublic(); }
        protected override void Dispose(bool disposing)
        {
            // Removing the static handlers stops the network events from calling into a disposed
            // control; the timers are disposed so no further tick or callback starts a refresh.
            if (disposing) { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetChanged; System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetAvailabilityChanged; publicTimer.Dispose(); tip.Dispose(); if (later != null) later.Dispose(); }
            base.Dispose(disposing);
        }

        public void ApplySettings()
        {
            var p = Theme.Current;
            // The background is the theme's panel colour nudged toward the accent, slightly more
            // in dark mode.
            BackColor = Mix(p.Panel, p.Accent, Settings.Current.DarkTheme ? 0.10 : 0.06);
            title.ForeColor = p.Accent; title.BackColor = BackColor;
            // The row panel, reached through Parent, is tinted as well so no stripe of a different
            // colour shows between the labels.
            foreach (var l in lines) { l[0].ForeColor = p.Muted; l[1].ForeColor = p.Fore; l[0].BackColor = l[0].Parent.BackColor = l[1].BackColor = BackColor; }
            tip.Active = Settings.Current.ShowTooltips;
            Invalidate();
        }
        /// <summary>
        /// Linear blend per channel with full alpha; for example a red channel of 40 blended toward
        /// 0 at f = 0.10 gives 40 + (0 − 40) × 0.1 = 36.
        /// </summary>
        static Color Mix(Color a, Color b, double f) { return Color.FromArgb((int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f)); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel grid-coloured line along the top edge to separate the panel from
            // what is above it.
            using (var pen = new Pen(Theme.Current.Grid)) e.Graphics.DrawLine(pen, 0, 0, Width, 0);
        }

        /// <summary>
        /// Must run on the UI thread; it sets the value text and gives both labels of row i the
        /// same tooltip.
        /// </summary>
        void Set(int i, string value, string tooltip)
        {
            lines[i][1].Text = value ?? string.Empty;
            string full = Names[i] + ": " + (value ?? string.Empty) + (string.IsNullOrEmpty(tooltip) ? string.Empty : "\n\n" + tooltip) + "\n\nClick to copy. Right-click for 'Copy all'.";
            tip.SetToolTip(lines[i][1], full); tip.SetToolTip(lines[i][0], full);
        }

        int gen;
        void RefreshLocal()
        {
            // gen is only changed and compared on the UI thread, so a slower older thread that
            // finishes after a newer one is discarded at the check inside BeginInvoke.
            int my = ++gen;
            new Thread(delegate()
            {
                // Starts as the account this process runs under; the WMI console user may replace
                // it below.
                string user = Environment.UserDomainName + "\\" + Environment.UserName;
                // These placeholders are what the rows show when WMI or the adapter lookup fails,
                // since both blocks swallow their exceptions.
                string conn = "Not connected", connTip = string.Empty, ip = "-", ipTip = string.Empty, mac = "-", macTip = string.Empty, dns = "-", dnsTip = string.Empty, signedOn = null;
                string domain = "-", domainTip = string.Empty, userTip;
                try
                {
                    var cs = Wmi.First("SELECT UserName, PartOfDomain, Domain, Workgroup FROM Win32_ComputerSystem");
                    signedOn = cs == null ? null : Wmi.S(cs, "UserName");
                    // Also detect Entra ID join (works whether or not it's ALSO a classic AD domain = "hybrid join").
                    bool entraJoined = false;
                    // Any subkey under JoinInfo counts as an Entra ID join; a missing key or a
                    // registry error leaves it false.
                    try { using (var ji = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\CloudDomainJoin\\JoinInfo")) entraJoined = ji != null && ji.SubKeyCount > 0; }
                    catch { }
                    // The checks run in order: an Active Directory member (possibly also
                    // Entra-joined), then Entra-only, then a workgroup; if WMI returned nothing
                    // and there is no Entra join the row stays "-".
                    if (cs != null && Wmi.B(cs, "PartOfDomain") == true) { domain = Wmi.S(cs, "Domain") + (entraJoined ? "  (+ Entra ID)" : string.Empty); domainTip = "This PC is joined to the Active Directory domain " + Wmi.S(cs, "Domain") + ": sign-ins, Group Policy and file-share permissions come from the domain controllers." + (entraJoined ? "\nIt is also joined to Microsoft Entra ID (Azure AD) - a 'hybrid join'." : string.Empty); }
                    else if (entraJoined) { domain = "Entra ID (Azure AD)"; domainTip = "Not in an Active Directory domain, but joined to Microsoft Entra ID (Azure AD) - sign-ins use Microsoft 365 work accounts and settings come from Intune."; }
                    else if (cs != null) { domain = "Workgroup: " + Wmi.S(cs, "Workgroup"); domainTip = "Not joined to an Active Directory domain - this PC is in a workgroup, so its accounts are local to this PC (or Microsoft accounts)."; }
                }
                catch { }
                // WMI reports the console user. When MelriVan runs under a different account, for
                // example elevated with other credentials, the console user is shown and the
                // process account moves into the tooltip.
                if (!string.IsNullOrEmpty(signedOn) && !signedOn.Equals(user, StringComparison.OrdinalIgnoreCase))
                {
                    userTip = "The person signed in at this PC. MelriVan itself is running as " + user + ".";
                    user = signedOn;
                }
                else userTip = "The Windows account signed in" + (Native.IsAdmin ? " (MelriVan is running as Administrator)." : ".");
                try
                {
                    // Only interfaces that are up and are neither loopback nor tunnel are
                    // candidates, each paired with its IP properties so they are read once.
                    var nets = NetworkInterface.GetAllNetworkInterfaces().Where(delegate(NetworkInterface n) { return n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel; })
                                  .Select(delegate(NetworkInterface n) { return new { n, p = n.GetIPProperties() }; }).ToList();
                    // An interface counts as routed only if it has an IPv4 gateway other than
                    // 0.0.0.0.
                    Func<IPInterfaceProperties, bool> hasGw = delegate(IPInterfaceProperties p) { return p.GatewayAddresses.Any(delegate(GatewayIPAddressInformation g) { return g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any); }); };
                    // Among routed interfaces, non-wireless ones sort before Wi-Fi and then the
                    // fastest link wins; an Ethernet adapter at 1 Gbps and Wi-Fi at 866 Mbps both
                    // with gateways gives Ethernet, and even a 100 Mbps Ethernet would still win.
                    var main = nets.Where(x => hasGw(x.p))
                                   .OrderBy(x => x.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
                                   .ThenByDescending(x => x.n.Speed)
                                   .FirstOrDefault();
                    if (main == null) main = nets.FirstOrDefault(x => x.p.UnicastAddresses.Any(delegate(UnicastIPAddressInformation a) { return a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }));  // a LAN with no internet route (e.g. phone tethering)
                    if (main != null)
                    {
                        bool wifi = main.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                        string ssid = wifi ? MachinePanel.Ssid() : null;
                        string speed = main.n.Speed > 0 ? Fmt.Bits(main.n.Speed) : null;
                        string desc = main.n.Description ?? string.Empty;
                        // The Virtual/VPN test only changes the label for Ethernet-type adapters;
                        // other types fall through to the enum name.
                        bool virtualNic = desc.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || desc.IndexOf("VPN", StringComparison.OrdinalIgnoreCase) >= 0;
                        conn = wifi ? "Wi-Fi" + (ssid != null ? " (" + ssid + ")" : string.Empty)
                            : (main.n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || main.n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet) ? (virtualNic ? "Virtual / VPN adapter" : "Wired (Ethernet)")
                            : main.n.NetworkInterfaceType.ToString();
                        if (speed != null) conn += ", " + speed;
                        connTip = "Adapter: " + main.n.Description + (speed != null ? "\nLink speed: " + speed : string.Empty) + (wifi ? "\nWireless - speed and reliability depend on the signal. See the Network page for signal strength." : "\nWired connection straight to a switch or router.");
                        var ips = main.p.UnicastAddresses.Where(delegate(UnicastIPAddressInformation a) { return a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }).Select(delegate(UnicastIPAddressInformation a) { return a.Address.ToString(); }).ToList();
                        // Several IPv4 addresses on the main adapter are shown comma-separated;
                        // DHCP or static is appended only when there is at least one.
                        ip = ips.Count == 0 ? "-" : string.Join(", ", ips.ToArray());
                        var gw = main.p.GatewayAddresses.FirstOrDefault(delegate(GatewayIPAddressInformation g) { return g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; });
                        bool dhcp = false; try { dhcp = main.p.GetIPv4Properties().IsDhcpEnabled; } catch { }
                        if (ips.Count > 0) ip += dhcp ? "  (DHCP)" : "  (static)";
                        // IPv4 servers are sorted ahead of IPv6 and duplicates removed, so
                        // dnsAll[0] is an IPv4 server whenever one exists.
                        var dnsAll = main.p.DnsAddresses.OrderBy(delegate(IPAddress a) { return a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1; }).Select(delegate(IPAddress a) { return a.ToString(); }).Distinct().ToList();
                        dns = dnsAll.Count == 0 ? "none" : string.Join(", ", dnsAll.Where(delegate(string a) { return !a.Contains(":"); }).DefaultIfEmpty(dnsAll[0]).ToArray());
                        bool dnsFromDhcp = false;
                        // An empty NameServer value on a DHCP adapter is read as DNS supplied by
                        // DHCP; a value there means servers were entered by hand.
                        try { var ns = Reg.Get(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + main.n.Id, "NameServer"); dnsFromDhcp = dhcp && string.IsNullOrEmpty(Convert.ToString(ns)); } catch { }
                        dnsTip = "The DNS servers this PC asks to turn web site and computer names into addresses" + (dhcp ? (dnsFromDhcp ? " (handed out automatically by DHCP)." : " (set by hand on this adapter).") : ".") +
                                 "\nAll DNS servers on this adapter: " + string.Join(", ", dnsAll.ToArray()) +
                                 "\n\nOn a company domain these should normally be the domain controllers - public servers like 8.8.8.8 here can break domain sign-in and Group Policy." +
                                 "\nUnexpected DNS servers can also be a sign of malware redirecting web traffic.";
                        ipTip = "The address of this PC on the local network - " + (dhcp ? "DHCP: handed out automatically by the router or DHCP server, so it can change (a DHCP reservation keeps it fixed)." : "static: typed in by hand on this PC, so it never changes - make sure it's outside the router's DHCP range to avoid IP conflicts.") +
                                (gw != null ? "\nRouter (gateway): " + gw.Address : string.Empty) + "\nDNS servers: " + string.Join(", ", main.p.DnsAddresses.Where(delegate(IPAddress a) { return a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }).Select(delegate(IPAddress a) { return a.ToString(); }).ToArray());
                        // Other up adapters with IPv4 addresses are listed in the tooltip by name,
                        // so a second NIC or a VPN stays visible even though only the main one
                        // fills the rows.
                        var others = nets.Where(x => x != main && x.p.UnicastAddresses.Any(delegate(UnicastIPAddressInformation a) { return a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }))
                                         .Select(x => x.n.Name + ": " + string.Join(", ", x.p.UnicastAddresses.Where(delegate(UnicastIPAddressInformation a) { return a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }).Select(delegate(UnicastIPAddressInformation a) { return a.Address.ToString(); }).ToArray()) + (x.n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? " (Wi-Fi)" : string.Empty))
                                         .ToList();
                        if (others.Count > 0) ipTip += "\n\nOther connected adapters:\n" + string.Join("\n", others.ToArray());
                        // An adapter with no physical address shows "-", which CopyText refuses to
                        // copy.
                        mac = FormatMac(main.n.GetPhysicalAddress());
                        macTip = "Hardware address of the " + (wifi ? "Wi-Fi" : "network") + " adapter carrying the internet connection (" + main.n.Description + ").\nUse it to find this PC in the router's or switch's client list, or for a DHCP reservation." + (wifi ? "\nNote: Windows can use a random ('private') Wi-Fi address per network - if so, this is the address that network sees." : string.Empty);
                    }
                }
                catch { }
                try
                {
                    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate
                    {
                        // A newer RefreshLocal has started since this thread began, so its results
                        // win and these are dropped.
                        if (my != gen) return;
                        Set(0, Environment.MachineName, "The name of this computer on the network (as shown in File Explorer > Network, and in your RMM).");
                        Set(1, domain, domainTip);
                        Set(2, user, userTip);
                        Set(3, conn, connTip);
                        Set(4, ip, ipTip);
                        Set(5, dns, dnsTip);
                        Set(6, mac, macTip);
                        // Row 7 is redrawn from the stored public fields so a local refresh never
                        // blanks the last known public address.
                        ShowPublic();   // keep the last known public IP until the next check completes
                    }));
                }
                catch { }
            }) { IsBackground = true, Name = "MelriVan this-PC" }.Start();
        }

        static string FormatMac(PhysicalAddress a)
        {
            byte[] b = a == null ? null : a.GetAddressBytes();
            // Each byte becomes two uppercase hex digits joined by dashes, so bytes 0x0A, 0x1B,
            // 0x2C, 0x3D, 0x4E, 0x5F give "0A-1B-2C-3D-4E-5F".
            return b == null || b.Length == 0 ? "-" : string.Join("-", b.Select(delegate(byte x) { return x.ToString("X2"); }).ToArray());
        }

        static string Ssid()
        {
            // The output is read to the end before the bounded wait, so the read itself is what
            // blocks until the command finishes.
            try { using (var p = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(3000);
                // Lines are split at the first colon and the trimmed key must equal "SSID"
                // exactly, so the "BSSID" line does not match; with no match or any error the
                // result is null and the row shows just "Wi-Fi".
                foreach (string line in o.Split('\n')) { int c = line.IndexOf(':'); if (c < 0) continue; if (line.Substring(0, c).Trim() == "SSID") return line.Substring(c + 1).Trim(); }
            } } catch { }
            return null;
        }

        // Public IP - fetched in the background.
        void RefreshPublic()
        {
            // Same generation scheme as gen: publicRun changes and is compared only on the UI
            // thread, where the result is applied.
            int run = ++publicRun;
            new Thread(delegate()
            {
                string ip = null, err = null;
                try
                {
                    // The OR adds TLS 1.2 to the process-wide protocol flags without removing any
                    // already enabled, so the HTTPS requests can negotiate it.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    ip = Fetch("https://api.ipify.org");
                    // The fallback body is key=value lines, and the value after the "ip=" line is
                    // taken as the address.
                    if (ip == null) { string trace = Fetch("https://www.cloudflare.com/cdn-cgi/trace"); if (trace != null) ip = trace.Split('\n').Where(delegate(string l) { return l.StartsWith("ip="); }).Select(delegate(string l) { return l.Substring(3).Trim(); }).FirstOrDefault(); }
                }
                catch (Exception ex) { err = ex.Message; }
                // Whatever text came back must parse as an IP address, otherwise it is treated as
                // no answer.
                IPAddress ok; if (ip != null && !IPAddress.TryParse(ip.Trim(), out ok)) ip = null;   // reject "<html>" or similar responses
                // The fields are written together on the UI thread after BeginInvoke, and only by
                // the newest check, so an older check that ends later leaves them alone.
                string addr = ip != null ? ip.Trim() : "unavailable";
                string note = ip != null ? "Checked " + DateTime.Now.ToString("h:mm tt") + " (from api.ipify.org)." : "Couldn't reach the internet to check" + (err != null ? " (" + err + ")" : string.Empty) + ". Offline, or a firewall/proxy blocks it.";
                // Only the newest check writes publicIp and publicNote, and it writes both
                // together before redrawing row 7.
                try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (run != publicRun) return; publicIp = addr; publicNote = note; ShowPublic(); })); } catch { }
            }) { IsBackground = true, Name = "MelriVan public IP" }.Start();
        }

        static string Fetch(string url)
        {
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // Connecting and reading each time out after eight seconds, so a hung request ends
                // the background thread instead of leaving it running.
                req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = "MelriVan/" + Program.Version;
                using (var resp = req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream()))
                {
                    string s = sr.ReadToEnd();
                    // A bare address is short, so a body over 200 characters is rejected as some
                    // other page; the trace URL is exempt because its body holds several lines of
                    // fields.
                    return s.Length > 200 && !url.Contains("trace") ? null : s;   // ignore unexpected HTML/captive-portal pages
                }
            }
            catch { return null; }
        }

        void ShowPublic()
        {
            // Called both after a public check and after each local refresh, and always from the
            // UI thread.
            Set(7, publicIp, "The address the rest of the internet sees for this location - the same thing ipchicken.com or whatismyip shows.\nEvery PC behind the same router shares it. Useful for firewall rules, VPN/remote-access allow-lists and calling the internet provider.\n" + publicNote + "\nRe-checked every 10 minutes and whenever the network changes.");
        }

        public event Action<string> Copied;
        void CopyText(string text, string what)
        {
            // Empty values and the "-" placeholder are never copied.
            if (string.IsNullOrEmpty(text) || text == "-") return;
            // Listeners get a confirmation with the copied text cut to 80 characters plus "...";
            // clipboard errors are swallowed, and then no Copied message is raised.
            try { Clipboard.SetText(text); var h = Copied; if (h != null) h("Copied " + what + ": " + (text.Length > 80 ? text.Substring(0, 80) + "..." : text)); } catch { }
        }
        string AllText()
        {
            // Uses the indexed Select so each value label is paired with its name from Names, one
            // "Name: value" line per row joined with CRLF.
            return string.Join("\r\n", lines.Select(delegate(Label[] l, int i) { return Names[i] + ": " + l[1].Text; }).ToArray());
        }
    }
}
