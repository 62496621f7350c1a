using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MelriVan
{
    public static class Fmt
    {
        public static string Bytes(double b)
        {
            // Zero, negative and NaN-free non-positive input all show as "0 B" rather than a
            // negative size.
            if (b <= 0) return "0 B";
            var u = new[] { "B", "KB", "MB", "GB", "TB", "PB" };
            int i = 0;
            // Dividing stops at PB, so even bigger values stay in PB and show as more than 1024 of
            // them.
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            // Whole bytes get no decimals; larger units keep about three significant digits, so
            // 1536 gives "1.50 KB", 15360 gives "15.0 KB" and 153600 gives "150 KB".
            return b.ToString(i == 0 ? "0" : b < 10 ? "0.00" : b < 100 ? "0.0" : "0") + " " + u[i];
        }

        public static string Bytes(long b) { return Bytes((double)b); }

        // Drive sizes round to whole gigabytes ("250 GB"), not binary gibibytes.
        public static string DiskSize(long b)
        {
            // Null, not "0", so callers can leave the fact out when the size is unknown.
            if (b <= 0) return null;
            // Decimal gigabytes: 250,059,350,016 bytes gives "250.1 GB", while Bytes on the same
            // value gives "233 GB".
            double gb = b / 1e9;
            string pretty = gb >= 1000 ? (gb / 1000).ToString("0.##") + " TB" : gb.ToString("0.#") + " GB";
            return pretty + "  (" + Bytes(b) + " as Windows shows it)";
        }

        public static string Rate(double bytesPerSec) { return Bytes(bytesPerSec) + "/s"; }

        // Network speed in the decimal units ISPs use (a "1 Gbps" link).
        public static string Bits(double bitsPerSec)
        {
            // Unknown or zero speed gives null, and the fact can then be skipped.
            if (bitsPerSec <= 0) return null;
            var u = new[] { "bps", "Kbps", "Mbps", "Gbps", "Tbps" };
            int i = 0;
            // Steps of 1000, not 1024: 1,000,000,000 gives "1 Gbps".
            while (bitsPerSec >= 1000 && i < u.Length - 1) { bitsPerSec /= 1000; i++; }
            return bitsPerSec.ToString("0.#") + " " + u[i];
        }

        public static string Span(TimeSpan t)
        {
            var sb = new System.Text.StringBuilder();
            // Days only appear when there is at least one; hours and minutes are always written,
            // so 59 seconds shows as "0 hours, 0 minutes".
            if (t.Days > 0) sb.Append(t.Days).Append(t.Days == 1 ? " day, " : " days, ");
            sb.Append(t.Hours).Append(t.Hours == 1 ? " hour, " : " hours, ");
            sb.Append(t.Minutes).Append(t.Minutes == 1 ? " minute" : " minutes");
            return sb.ToString();
        }

        public static string Date(DateTime? d)
        {
            if (d == null) return null;
            // Years before 1980 count as unset values and give null.
            if (d.Value.Year < 1980) return null;
            return d.Value.ToString("yyyy-MM-dd HH:mm");
        }

        public static string DateOnly(DateTime? d)
        {
            if (d == null || d.Value.Year < 1980) return null;
            return d.Value.ToString("yyyy-MM-dd");
        }

        public static string YesNo(bool? b)
        {
            if (b == null) return null;
            return b.Value ? "Yes" : "No";
        }

        public static string Temp(double celsius)
        {
            // This reads the Fahrenheit setting, while TempValue, TempUnit and CelsiusFrom read
            // Metric.
            if (Settings.Current.Fahrenheit)
                return ((celsius * 9 / 5) + 32).ToString("0") + " °F";
            return celsius.ToString("0") + " °C";
        }

        // Convert a Celsius reading into the current display units (Celsius or Fahrenheit).
        public static double TempValue(double celsius)
        {
            return Settings.Current.Metric ? celsius : (celsius * 9.0 / 5.0 + 32.0);
        }

        // The display unit by itself ("°C" or "°F"), for axis labels.
        public static string TempUnit { get { return Settings.Current.Metric ? "°C" : "°F"; } }

        public static double CelsiusFrom(double shown)
        {
            // Inverse of TempValue: with Metric off, 122 gives back 50.
            return Settings.Current.Metric ? shown : (shown - 32.0) * 5.0 / 9.0;
        }

        // Lengths are given in centimetres and shown in centimetres or inches
        // depending on the setting.
        public static string Length(double cm, string fmt)
        {
            return Settings.Current.Metric ? cm.ToString(fmt) + " cm" : (cm / 2.54).ToString(fmt) + " in";
        }

        // Data that is naturally Celsius ("far under 50°C") can be written in markers that
        // formatting then converts: {T:50} -> "122 °F".
        public static string Units(string text)
        {
            // Text with no marker is returned as it is, without running the regular expression.
            if (string.IsNullOrEmpty(text) || text.IndexOf("{T:", StringComparison.Ordinal) < 0)
                return text;
            // Matches {T:50} and ranges such as {T:40-60}; with Metric off {T:40-60} becomes
            // "104-140 °F". Only whole non-negative numbers match.
            return System.Text.RegularExpressions.Regex.Replace(text, @"\{T:(\d+)(?:-(\d+))?\}",
                m =>
                {
                    string a = TempValue(double.Parse(m.Groups[1].Value)).ToString("0");
                    if (m.Groups[2].Success)
                        return a + "-" + TempValue(double.Parse(m.Groups[2].Value)).ToString("0") + " " + TempUnit;
                    return a + " " + TempUnit;
                });
        }

        public static string Mhz(long mhz)
        {
            if (mhz <= 0) return null;
            // 2400 gives "2.40 GHz (2400 MHz)".
            if (mhz >= 1000) return (mhz / 1000.0).ToString("0.00") + " GHz (" + mhz + " MHz)";
            return mhz + " MHz";
        }

        // Manufacturers often store placeholder strings in these fields.
        public static string Clean(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            var low = s.ToLowerInvariant();
            // Compared in lower case, so any capitalisation of these values gives null.
            if (low == "to be filled by o.e.m." || low == "default string" || low == "system serial number" ||
                low == "not applicable" || low == "none" || low == "0" || low == "system product name" ||
                low == "system manufacturer" || low == "not specified" || low == "o.e.m." ||
                low == "unknown" || low == "base board serial number" || low == "chassis serial number" ||
                low == "123456789" || low == "default" || low == "filled by o.e.m." ||
                low == "to be filled by o.e.m")
                return null;
            return s;
        }
    }

    // A cache for the things that are expensive to find out, so that several
    // callers asking for the same data within a short time share one answer.
    public static class Memo
    {
        static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        class Slot
        {
            public object Value;
            public DateTime At;
            public readonly object Gate = new object();
        }

        // Returns a copy of the cached list, so a caller that changes the list it
        // gets back does not change the cache.
        public static List<T> Get<T>(string key, int seconds, Func<List<T>> make)
        {
            Slot s;
            lock (slots)
            {
                // The dictionary lock is held only to find or add the slot, so a slow make() for
                // one key never blocks other keys.
                if (!slots.TryGetValue(key, out s)) slots[key] = s = new Slot();
            }
            lock (s.Gate)
            {
                // Concurrent callers for the same key wait on the slot's lock, and only the first
                // runs make(). A null result is stored but counts as empty, so make() runs again
                // next time.
                if (s.Value == null || (DateTime.UtcNow - s.At).TotalSeconds > seconds)
                {
                    // If make() throws, the old value and time stay as they were and the exception
                    // reaches the caller.
                    s.Value = make();
                    s.At = DateTime.UtcNow;
                }
                // Throws if the same key was first filled with a list of another element type.
                return s.Value == null ? new List<T>() : new List<T>((List<T>)s.Value);
            }
        }

        public static void Clear()
        {
            // Slots taken just before Clear can still be filled, but a later Get makes a fresh
            // slot.
            lock (slots) slots.Clear();
        }
    }

    // One card on the dashboard: a coloured block with a letter, a title and a
    // set of facts.
    public class DashCard
    {
        public string Id;
        public string Title;
        public string Page;
        public string Letter;
        public Color Color;
        public List<InfoRow> Rows = new List<InfoRow>();

        // Where the card is drawn on screen.
        public RectangleF Draw;
        public Rectangle Target;
        public int Height;
        public bool Placeholder;

        public int Status
        {
            // Highest row status, with 1 counted as 0, so rows of status 1 never raise the card's
            // status. A card with no rows is 0.
            get { return Rows.Count == 0 ? MelriVan.Status.None : Rows.Max(r => r.Status == MelriVan.Status.Good ? MelriVan.Status.None : r.Status); }
        }
    }

    // The dashboard cards themselves: which ones exist, what each one is called and
    // how it is coloured. This is also where the user's choice of which cards to
    // show, and in what order, is read back from.
    public static class DashCards
    {
        public class Def
        {
            public string Id;
            public string Title;
            public string Page;
            public string Letter;
            public Color Color;
            public string Tip;
        }

        static Def D(string id, string title, string page, string letter, Color c, string tip)
        {
            return new Def { Id = id, Title = title, Page = page, Letter = letter, Color = c, Tip = tip };
        }

        // Order here is the default order, and for cards added after an upgrade the
        // position they take when the user's saved order predates them.
        public static readonly List<Def> All = new List<Def>
        {
            D("This computer", "This PC", "computer", "PC", Color.FromArgb(0x00, 0x78, 0xD7),
                "Computer name, make and model, serial number / service tag, Windows version and uptime."),
            D("Live usage", "Live usage", "sensors", "~", Color.FromArgb(0xCA, 0x50, 0x10),
                "Processor, memory and graphics usage updating every second while the Summary page is open."),
            D("Thermal", "Thermal", "sensors", "T", Color.FromArgb(0xD1, 0x34, 0x38),
                "Temperatures right now - processor, graphics and each drive - plus fan speed and whether the PC is slowing itself down because it is too hot (thermal throttling). Updates every second while the Summary page is open."),
            D("Processor", "Processor", "cpu", "C", Color.FromArgb(0x10, 0x89, 0x3E),
                "Processor model, cores and threads."),
            D("Memory", "Memory", "memory", "M", Color.FromArgb(0x00, 0x99, 0xBC),
                "Installed memory, type and speed, and how much is in use."),
            D("Storage", "Storage", "storage", "S", Color.FromArgb(0x87, 0x64, 0xB8),
                "Every drive with its health, and free space on each drive letter."),
            D("Graphics", "Graphics & displays", "graphics", "G", Color.FromArgb(0xE8, 0x11, 0x23),
                "Graphics adapters with current resolution, and connected monitors."),
            D("Network", "Network", "network", "N", Color.FromArgb(0x00, 0x63, 0xB1),
                "Connected network adapters with IP address, gateway and MAC address."),
            D("Security", "Security", "security", "!", Color.FromArgb(0xC4, 0x34, 0x78),
                "The security software protecting this PC (antivirus, EDR, filtering) and whether its drives are encrypted with BitLocker."),
            D("Motherboard", "Motherboard & BIOS", "motherboard", "B", Color.FromArgb(0x69, 0x79, 0x7E),
                "Motherboard maker and model, BIOS version and date, firmware mode and Secure Boot."),
            D("Users", "Users", "users", "U", Color.FromArgb(0x5B, 0x5F, 0xC7),
                "Accounts on this PC, how many are administrators, and who signed in most recently."),
            D("Activation", "Activation", "activation", "A", Color.FromArgb(0x00, 0x78, 0x6E),
                "Whether Windows and Microsoft Office are activated and how they're licensed."),
            D("Windows 11", "Windows 11", "win11", "11", Color.FromArgb(0x00, 0x5F, 0xB8),
                "Whether this PC meets Microsoft's Windows 11 requirements, and which ones fail."),
            D("Safeguards", "FTC Safeguards", "safeguards", "§", Color.FromArgb(0xA0, 0x3C, 0x28),
                "Score for the FTC Safeguards Rule technical checks (encryption, access controls, patching, antivirus, logging) and any that fail."),
            D("Changes", "Changes since last visit", "changes", "Δ", Color.FromArgb(0x3C, 0x78, 0xA0),
                "When MelriVan last looked at this PC, so you can see what changed since then."),
            D("Printers", "Printers", "printers", "P", Color.FromArgb(0x46, 0x5A, 0x6E),
                "The default printer, the last document printed (when Windows print history is on) and anything stuck in the print queue."),
            D("Battery", "Battery", "battery", "+", Color.FromArgb(0x49, 0x82, 0x05),
                "Battery charge level."),
            D("Health checks", "Health checks", "problems", "✓", Color.FromArgb(0xCA, 0x8C, 0x00),
                "Device Manager problems and other things that need attention.")
        };

        public static Def Find(string id)
        {
            return All.FirstOrDefault(d => d.Id == id);
        }

        // The cards in the user's order. A card missing from the saved order (one
        // added after an upgrade) is put in the position it occupies in All, right
        // after the card that precedes it there.
        public static List<string> Order()
        {
            var order = (Settings.Current.DashboardOrder ?? string.Empty)
                .Split(new[] { '|' })
                .Where(s => s.Length > 0 && Find(s) != null)
                .ToList();
            for (int i = 0; i < All.Count; i++)
            {
                // Duplicate saved ids are kept as they are; only missing ones are added.
                if (order.Contains(All[i].Id)) continue;
                // If the preceding card is also missing, IndexOf gives -1 and the card goes to the
                // front. This cannot happen for i > 0, because All[i-1] was inserted in the
                // previous pass.
                int at = (i == 0) ? 0 : order.IndexOf(All[i - 1].Id) + 1;
                order.Insert(at, All[i].Id);
            }
            return order;
        }

        public static HashSet<string> Hidden()
        {
            // Ids are kept even if no card has them; that has no effect because only known ids are
            // looked up.
            return new HashSet<string>((Settings.Current.DashboardHidden ?? string.Empty)
                .Split(new[] { '|' }).Where(s => s.Length > 0));
        }

        public static void Save(List<string> order, HashSet<string> hidden)
        {
            Settings.Current.DashboardOrder = string.Join("|", order.ToArray());
            Settings.Current.DashboardHidden = string.Join("|", hidden.ToArray());
            // Settings.Apply is what lets the views pick up the new order and hidden set.
            Settings.Apply();
        }
    }
}
