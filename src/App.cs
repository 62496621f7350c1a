using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MelriVan
{
    /// Shared support for asking an AI assistant about a Windows event log problem, used by every
    /// 'Diagnose with AI' control.
    public static class AiHelp
    {
        /// The one tooltip every 'Diagnose with AI' control uses, so the behaviour is explained the same way everywhere.
        public const string Tooltip =
            "Opens an AI assistant with a ready-made question about this problem: what it means, the likely causes, and step-by-step how to check and fix it.\n"
            + "The question includes the PC's model, Windows version, processor and memory, and the event's source, ID, dates and message text.\n"
            + "It does NOT include the computer name, user name or serial number - but the event message itself may mention names or folders.\n\n"
            + "Click = your preferred assistant (set in Settings). Click the arrow or right-click to pick another, or to just copy the question.\n"
            + "The full question is also copied to the clipboard - if the site opens empty, click in its box and press Ctrl+V.";

        private static string pcFacts;

        /// URLs past this are refused by Chrome with ERR_QUIC_PROTOCOL_ERROR, so it is checked before opening.
        private const int MaxUrl = 1000;

        /// Caption / model / Windows version to put in the question - there is usually nothing more useful than knowing
        /// which PC and Windows the advice is for. Cached because generating it queries WMI.
        public static string PcFacts()
        {
            // The first result is cached for the life of the process, including an empty string
            // when every query failed. A WMI failure is therefore never retried.
            if (pcFacts != null) return pcFacts;
            var parts = new System.Collections.Generic.List<string>();
            try
            {
                var sys = Wmi.First("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                if (sys != null) parts.Add((Wmi.S(sys, "Manufacturer") + " " + Wmi.S(sys, "Model")).Trim());
                var os = Wmi.First("SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem");
                if (os != null)
                {
                    var ver = Convert.ToString(Reg.Get(Microsoft.Win32.RegistryHive.LocalMachine,
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "");
                    // DisplayVersion is optional; when the registry has none, only the caption and
                    // build are shown.
                    parts.Add((Wmi.S(os, "Caption") ?? "").Replace("Microsoft ", "") +
                        (ver.Length > 0 ? " " + ver : "") + " (build " + Wmi.S(os, "BuildNumber") + ", " + Wmi.S(os, "OSArchitecture") + ")");
                }
                var cpu = Wmi.First("SELECT Name FROM Win32_Processor");
                if (cpu != null) parts.Add(Fmt.Clean(Wmi.S(cpu, "Name")));
                // Capacity is summed over all memory modules. Two 8 GB sticks give one figure of
                // 16 GB, not two entries.
                long ram = Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory").Sum(m => Wmi.L(m, "Capacity"));
                if (ram > 0) parts.Add(Fmt.Bytes(ram) + " RAM");
            }
            catch { }
            // Empty parts are dropped, so a missing manufacturer or CPU name leaves no stray ", ,
            // " in the joined text.
            return pcFacts = string.Join(", ", parts.Where(p => p.Length > 0).ToArray());
        }

        /// The question sent to the assistant: what to explain, about which PC and Windows, and the event itself.
        /// maxMessage caps the pasted message - a URL longer than a browser accepts is rejected outright.
        public static string Prompt(EvFinding f, int maxMessage = 1200)
        {
            var b = new StringBuilder();
            if (f.Rule != null && f.Rule.Log == "Live")
                b.Append("I'm troubleshooting a Windows PC that is overheating or slowing itself down to cool off right now. Please explain the most likely causes ")
                 .Append("and step-by-step how to diagnose and fix it (most likely and easiest checks first). Ask me for anything else you need.\n\n");
            else
                b.Append("I'm troubleshooting a Windows PC. Please explain what this Windows event means, the most likely causes, ")
                 .Append("and step-by-step how to diagnose and fix it (most likely and easiest checks first). Ask me for anything else you need.\n\n");
            var pc = PcFacts();
            if (pc.Length > 0) b.Append("Computer: ").Append(pc).Append("\n");
            // The newest sample describes the event. The samples are ordered here by When,
            // whatever order they arrive in.
            var latest = f.Samples.OrderByDescending(x => x.When).FirstOrDefault();
            // Id 0 marks a sample with no real event, such as live readings, so the Event line is
            // left out for it.
            if (latest != null && latest.Id > 0)
                b.Append("Event: ").Append(latest.Level ?? "Error").Append(", ").Append(latest.Log).Append(" log, source ")
                 .Append(latest.Source).Append(", Event ID ").Append(latest.Id).Append("\n");
            b.Append("Occurred: ").Append(f.Count == 1 ? "once" : f.Count + " times");
            // First equal to MaxValue means no start time was recorded, so a repeated finding
            // falls back to the single "at" form using Last.
            if (f.Count > 1 && f.First != DateTime.MaxValue)
                b.Append(" between ").Append(f.First.ToString("yyyy-MM-dd HH:mm")).Append(" and ").Append(f.Last.ToString("yyyy-MM-dd HH:mm"));
            else if (f.Last != DateTime.MinValue) b.Append(" at ").Append(f.Last.ToString("yyyy-MM-dd HH:mm"));
            b.Append("\n");
            // Synthetic rules are not real identifications, so no "identified it as" line is
            // written for them.
            if (f.Rule != null && !f.Rule.Synthetic)
                b.Append("MelriVan identified it as: ").Append(f.Rule.Title)
                 .Append(string.IsNullOrEmpty(f.Key) ? "" : " (" + f.Key + ")")
                 .Append(string.IsNullOrEmpty(f.Extra) ? "" : " - " + f.Extra).Append("\n");
            var msg = latest == null ? null : latest.Message;
            if (!string.IsNullOrWhiteSpace(msg))
            {
                msg = msg.Trim().Replace("\r\n", "\n");
                // The message is cut at maxMessage characters and "..." is appended, so the text
                // can run 3 characters past the cap.
                if (msg.Length > maxMessage) msg = msg.Substring(0, maxMessage) + "...";
                b.Append(f.Rule != null && f.Rule.Log == "Live" ? "Readings:\n" : "Event message:\n").Append(msg).Append("\n");
            }
            return b.ToString();
        }

        /// browser names an installed Windows browser (Chrome, Edge or Brave) to open the assistant in, which
        /// lets one avoid a browser that errors on the site in question. Unknown or missing falls back to the
        /// browser set in Settings.
        public static void Open(EvFinding f, string provider = null, string browser = null)
        {
            browser = browser ?? Settings.Current.AiBrowser;
            provider = provider ?? Settings.Current.AiProvider;
            // The clipboard always gets the full 1200-character version. Only the URL gets a
            // shortened copy.
            var prompt = Prompt(f, 1200);
            // Clipboard.SetText can throw when another process holds the clipboard. Opening the
            // site still goes ahead.
            try { Clipboard.SetText(prompt); }
            catch { }                                   // the site can also be opened by pasting
            if (provider == "Copy")
            {
                Notice("The question is on the clipboard - paste it into any AI assistant, a ticket or an email.");
                return;
            }
            // An unknown provider name falls back to the first entry in Providers rather than
            // failing.
            var p = Array.Find(Providers, x => x[0] == provider) ?? Providers[0];
            string url;
            // An empty second field marks an assistant with no query link. Its base page is opened
            // and the user pastes the question.
            if (p[1].Length == 0) url = p[2];           // no URL field to fill: open it and the paste is waiting
            else
            {
                // A URL that is too long to open is refused by Chrome, so the message is trimmed until the question
                // fits - the full text is on the clipboard either way.
                int cap = 400;
                url = p[1] + Encode(Prompt(f, cap));
                // Each retry drops 100 characters of the event message, so cap runs 400, 300, 200,
                // 100, 0. If even an empty message leaves the URL past MaxUrl, the loop still
                // stops at zero and opens the over-long URL as it is.
                while (url.Length > MaxUrl && cap > 0) { cap = Math.Max(0, cap - 100); url = p[1] + Encode(Prompt(f, cap)); }
            }
            try { Browsers.Open(url, browser); Notice((string.IsNullOrEmpty(browser) ? string.Empty : "[" + browser + "] ") + (p[1].Length == 0
                ? "Opened " + p[0] + " - click in its message box and press Ctrl+V to paste the question."
                : "Opened " + p[0] + " with the question filled in. The full question (with the complete event message) is also on the clipboard - if the page doesn't load, open " + p[2] + " and press Ctrl+V. Page error ERR_QUIC_PROTOCOL_ERROR? Use the arrow next to 'Diagnose with AI' to open it in another browser, or run the QUIC check (Tools > Speed Test).")); }
            catch (Exception ex) { Notice("Couldn't open the browser (" + ex.Message + "). The question is on the clipboard - paste it into any AI assistant."); }
        }

        /// Percent-encoding that emits '+' for spaces rather than %20, as a form-encoded query expects.
        private static string Encode(string s) { return Uri.EscapeDataString(s).Replace("%20", "+"); }

        /// Raised with a one-line note after 'Diagnose with AI' actions, so the caller can show what happened.
        public static event Action<string> Opened;

        private static void Notice(string text)
        {
            var h = Opened;
            // A failing handler is swallowed, so a status-display error never breaks the action
            // that was already done.
            if (h != null) { try { h(text); } catch { } }
        }

        /// <summary>The 'Diagnose with AI' menu: Ask &lt;preferred&gt; (click) / particular assistants / copy only.
        /// getFinding is called when an item is clicked, so one menu can serve rows or a page.</summary>
        public static ContextMenuStrip Menu(Func<EvFinding> getFinding)
        {
            var menu = new ContextMenuStrip();
            foreach (var p in Providers)
            {
                string name = p[0];
                var item = new ToolStripMenuItem("Ask " + name + (p[1].Length == 0 ? " (paste with Ctrl+V)" : ""), null,
                    delegate { EvFinding f = getFinding(); if (f != null) Open(f, name); });
                item.ToolTipText = p[1].Length == 0
                    ? name + " has no fill-in link: it opens, and the question is on the clipboard - click in the box and press Ctrl+V."
                    : "Opens " + name + " with the question filled in (also copied to the clipboard).";
                menu.Items.Add(item);
            }
            // Right-click > from another browser: the same assistant, opened in a different Windows browser -
            // exactly what one needs when one browser shows a site error (e.g. ERR_QUIC_PROTOCOL_ERROR) but another loads the site.
            var installed = Browsers.Installed();
            // The browser submenu appears only when there is more than one browser to choose
            // between.
            if (installed.Count > 1)
            {
                var more = new ToolStripMenuItem("Open in another browser")
                { ToolTipText = "Ask your preferred assistant, but open it in a different browser this time.\n"
                              + "Useful when one browser shows an error such as ERR_QUIC_PROTOCOL_ERROR. Your usual browser is set in Settings > Notifications and AI." };
                // bn is a per-iteration copy for the same reason: each browser item opens its own
                // browser.
                foreach (var b in installed) { string bn = b.Name; more.DropDownItems.Add(new ToolStripMenuItem(bn, null,
                    delegate { EvFinding f = getFinding(); if (f != null) Open(f, null, bn); })); }
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(more);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Copy the question only", null,
                delegate { EvFinding f = getFinding(); if (f != null) Open(f, "Copy"); })
            { ToolTipText = "Copies the question to the clipboard - paste it into any AI tool, a ticket or an email." });
            menu.Opening += delegate
            {
                // the preferred assistant's item is shown bold, since the plain click is what most people use
                foreach (ToolStripItem i in menu.Items)
                {
                    var mi = i as ToolStripMenuItem;
                    // The preferred assistant is matched by its "Ask " prefix when the menu opens,
                    // so a change in Settings is seen without rebuilding the menu.
                    if (mi != null) mi.Font = new System.Drawing.Font(menu.Font, mi.Text.StartsWith("Ask " + Settings.Current.AiProvider) ? System.Drawing.FontStyle.Bold : 0);
                }
            };
            return menu;
        }

        /// Assistants MelriVan knows how to open. The fill-in links may change. Gemini takes no q field, so the
        /// question is put on the clipboard and the page is opened - paste it there (Ctrl+V).
        public static readonly string[][] Providers =
        {
            new[] { "Claude",     "https://claude.ai/new?q=",                 "https://claude.ai/new" },
            new[] { "ChatGPT",    "https://chatgpt.com/?q=",                  "https://chatgpt.com/" },
            new[] { "Copilot",    "https://copilot.microsoft.com/?q=",        "https://copilot.microsoft.com/" },
            new[] { "Perplexity", "https://www.perplexity.ai/search?q=",      "https://www.perplexity.ai/" },
            new[] { "Gemini",     "",                                         "https://gemini.google.com/app" },
        };
    }

    /// <summary>A strip of recent event-log notifications in the main window, so problems are visible without
    /// opening Event Log Problems. New ones appear by themselves while the window is open.</summary>
    public class AlertStrip : Panel
    {
        private System.Collections.Generic.List<EvFinding> items = new System.Collections.Generic.List<EvFinding>();
        private string error;
        private bool loading = true;
        private bool expanded;
        private bool showDismissed;
        private int gen;
        private const int Shown = 4;
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400 };
        private string lastSettings;

        /// Called with "page" to move the main window to that page.
        public event Action<string> PageClicked;

        public AlertStrip()
        {
            DoubleBuffered = true;
            Padding = new Padding(Dpi.S(10), Dpi.S(6), Dpi.S(10), Dpi.S(4));
            Alerts.Changed += OnChanged;
            // The key is recorded before the first build, so ApplySettings rescans only when a
            // setting actually changes.
            lastSettings = SettingsKey();
            Visible = Settings.Current.ShowAlerts;
            Rebuild();
        }

        private static string SettingsKey()
        {
            var s = Settings.Current;
            // Only these three settings decide what the scan returns; any other change just needs
            // a rebuild.
            return s.ShowAlerts + "|" + s.AlertLevel + "|" + s.AlertDays;
        }

        private void OnChanged()
        {
            // Alerts.Changed may be raised off the UI thread, so the reload is marshalled through
            // BeginInvoke. Before a handle exists BeginInvoke would throw. In that case nothing is
            // lost, because OnHandleCreated reloads anyway.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Reload)); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Alerts.Changed -= OnChanged; tip.Dispose(); }
            base.Dispose(disposing);
        }

        public void Reload()
        {
            // When alerts are turned off, no scan is started at all.
            if (!Settings.Current.ShowAlerts) { Visible = false; return; }
            Visible = true;
            // The generation is taken on the UI thread before the worker starts. Each result is
            // then matched to the Reload that asked for it.
            int g = ++gen;
            // showDismissed is copied here, so a toggle made while the scan runs cannot change
            // what this thread asks for.
            bool all = showDismissed;
            var t = new System.Threading.Thread(delegate ()
            {
                string err;
                var found = Alerts.Recent(out err, all);
                try
                {
                    // The control can be closed while the scan runs. The check is still racy, so
                    // BeginInvoke on a handle that has just been destroyed is absorbed by the
                    // catch below.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(delegate
                    {
                        // A newer Reload has started since this scan began, so its result is
                        // stale. Dropping it stops an older, slower scan from overwriting a newer
                        // one (for example after toggling Show dismissed twice).
                        if (g != gen) return;
                        items = found;
                        error = err;
                        loading = false;
                        Rebuild();
                    }));
                }
                catch { }
            })
            { IsBackground = true, Name = "MelriVan alerts", Priority = System.Threading.ThreadPriority.BelowNormal };
            t.Start();
        }

        /// Called when settings change: rebuild, and re-scan too if the level or the look-back period changed.
        public void ApplySettings()
        {
            tip.Active = Settings.Current.ShowTooltips;
            var k = SettingsKey();
            // Settings such as theme or font only need a rebuild; a new level or day count needs a
            // fresh scan.
            if (k != lastSettings) { lastSettings = k; Reload(); } else Rebuild();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Reload(); }

        private void Rebuild()
        {
            var th = Theme.Current;
            SuspendLayout();
            // The list is copied before removal, because removing from Controls while iterating it
            // would skip items. Each old control is disposed so its handles are released.
            foreach (Control c in Controls.Cast<Control>().ToList()) { Controls.Remove(c); c.Dispose(); }
            tip.RemoveAll();
            BackColor = th.Back;
            int days = Settings.Current.AlertDays;
            string levels = Settings.Current.AlertLevel == 0 ? "critical events"
                : Settings.Current.AlertLevel == 1 ? "critical events and serious errors" : "critical events and errors";
            var rows = new System.Collections.Generic.List<Control>();

            // header line: count and links
            var head = new Panel { Height = Dpi.S(26), Dock = DockStyle.Top, BackColor = th.Back };
            string text = loading ? "Checking the event logs for recent " + levels + "..."
                : error != null ? error
                : items.Count == 0 ? "No " + levels + " in the last " + days + " day" + (days == 1 ? "" : "s") + (showDismissed ? "" : " (not counting dismissed ones)")
                : items.Count + " recent " + (items.Count == 1 ? "notification" : "notifications") + "  -  " + levels + " in the last " + days + " day" + (days == 1 ? "" : "s");
            // worst is 0 while loading, 2 on an error, and 1 when nothing was found; otherwise it
            // is the highest status among the items.
            int worst = loading ? Status.None : error != null ? Status.Warn : items.Count == 0 ? Status.Good : items.Max(f => f.Status);
            var lbl = new Label
            {
                Text = (worst == Status.Good ? "✔  " : worst >= Status.Warn ? "⚠  " : "") + text,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                UseMnemonic = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = worst == Status.None ? th.Muted : th.StatusColor(worst),
                Font = new System.Drawing.Font("Segoe UI Semibold", Settings.Current.FontSize + 0.5f),
            };
            tip.SetToolTip(lbl, "Notifications come from the Windows event logs (System and Application).\n"
                + "Which events count, and how many days back, is set in Settings > Notifications and AI - changes apply immediately.\n"
                + "New critical events appear here by themselves within a few seconds while MelriVan is open.");
            var links = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = th.Back, Padding = new Padding(0, Dpi.S(4), 0, 0) };
            // Dismiss all gets a copy of the list. Alerts.Changed can then rebuild items without
            // disturbing the list being dismissed.
            if (items.Count > 1) links.Controls.Add(Link("Dismiss all", delegate { Alerts.Dismiss(items.ToList()); }, "Hide all of these until they happen again."));
            links.Controls.Add(Link(showDismissed ? "Hide dismissed" : "Show dismissed", delegate { showDismissed = !showDismissed; Reload(); },
                showDismissed ? "Go back to showing only notifications you haven't dismissed." : "Also show notifications you dismissed earlier."));
            links.Controls.Add(Link("Event Log Problems", delegate { var h = PageClicked; if (h != null) h("events"); }, "Open the full event-log scan with plain-English explanations of everything found."));
            links.Controls.Add(Link("Settings", delegate { var h = PageClicked; if (h != null) h("@settings"); }, "Choose which events count as notifications, how many days back, and your preferred AI assistant."));
            head.Controls.Add(lbl);
            head.Controls.Add(links);
            rows.Add(head);

            // Collapsed, the strip shows at most Shown (4) cards. With 6 items the toggle reads
            // "Show 2 more".
            int show = expanded ? items.Count : System.Math.Min(Shown, items.Count);
            for (int i = 0; i < show; i++) rows.Add(Item(items[i]));

            // 'show ...' toggle at the bottom
            if (items.Count > Shown)
            {
                var t = new Panel { Height = Dpi.S(22), Dock = DockStyle.Top, BackColor = th.Back };
                var more = Link(expanded ? "Show fewer" : "Show " + (items.Count - Shown) + " more", delegate { expanded = !expanded; Rebuild(); }, null);
                more.Dock = DockStyle.Left;
                t.Controls.Add(more);
                rows.Add(t);
            }

            // Added in reverse: docking lays out the last-added control first, so the header ends up on top
            // and the items follow below it in order.
            for (int i = rows.Count - 1; i >= 0; i--) Controls.Add(rows[i]);
            // The height is set to fit all rows exactly. Each card host already includes its
            // 4-pixel gap.
            Height = rows.Sum(r => r.Height) + Padding.Vertical + Dpi.S(2);
            ResumeLayout(true);
        }

        private LinkLabel Link(string text, System.Action click, string tooltip)
        {
            var th = Theme.Current;
            var l = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                LinkColor = th.Accent,
                ActiveLinkColor = th.Accent,
                VisitedLinkColor = th.Accent,
                BackColor = System.Drawing.Color.Transparent,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(Dpi.S(10), 0, 0, 0),
                UseMnemonic = false,
            };
            l.LinkClicked += delegate { click(); };
            if (tooltip != null) tip.SetToolTip(l, tooltip);
            return l;
        }

        /// One notification card: severity colour bar, the event, when and where, and actions.
        private class AlertCard : Panel
        {
            public System.Drawing.Color Bar;
            public AlertCard() { DoubleBuffered = true; ResizeRedraw = true; }   // no flicker or torn paint as the window resizes
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using (var sb = new System.Drawing.SolidBrush(Bar)) e.Graphics.FillRectangle(sb, 0, 0, Dpi.S(5), Height);
            }
        }

        private Control Item(EvFinding f)
        {
            var th = Theme.Current;
            var sample = f.Samples.FirstOrDefault();
            // A status of 3 or more gets the bad colour; anything lower gets the warning colour.
            System.Drawing.Color bar = f.Status >= Status.Bad ? th.Bad : th.Warn;
            var item = new AlertCard { Height = Dpi.S(54), Dock = DockStyle.Top, BackColor = th.Panel, Bar = bar, Padding = new Padding(Dpi.S(14), Dpi.S(5), Dpi.S(8), Dpi.S(4)) };
            // a gap above each card, so the list reads as separate notifications rather than one block
            var cardHost = new Panel { Height = item.Height + Dpi.S(4), Dock = DockStyle.Top, BackColor = th.Back };
            cardHost.Controls.Add(item);
            var gap = new Panel { Height = Dpi.S(4), Dock = DockStyle.Top, BackColor = th.Back };
            cardHost.Controls.Add(gap);

            string level = sample != null && !string.IsNullOrEmpty(sample.Level) ? sample.Level.ToUpperInvariant()
                : f.Status >= Status.Bad ? "CRITICAL" : "ERROR";
            // Synthetic rules have no meaningful title of their own, so the first line of the
            // message is shown when there is one.
            string title = f.Rule.Synthetic
                ? (FirstLine(sample == null ? null : sample.Message) ?? f.Rule.Title)
                : f.Rule.Title + (string.IsNullOrEmpty(f.Key) ? "" : ": " + f.Key);
            string source = sample == null ? "" : Alerts.Short(sample.Source) + (sample.Id > 0 ? " " + sample.Id : "");

            // First line: severity . source :: problem   (the source is THIS event's own provider)
            string head = level + "  ·  " + source + "  ·  " + title;
            // Second line: when . how often
            string when = Accounts.Ago(f.Last) + " (" + f.Last.ToString("ddd MMM d, h:mm tt") + ")"
                          + (f.Count > 1 ? "  ·  " + f.Count + " times in " + Settings.Current.AlertDays + " day" + (Settings.Current.AlertDays == 1 ? "" : "s") : "");

            var line1 = new Label
            {
                Dock = DockStyle.Top,
                Height = Dpi.S(21),
                AutoEllipsis = true,
                UseMnemonic = false,
                BackColor = th.Panel,
                Text = head,
                ForeColor = th.Fore,
                Font = new System.Drawing.Font("Segoe UI Semibold", Settings.Current.FontSize),
            };
            var line2 = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                UseMnemonic = false,
                BackColor = th.Panel,
                ForeColor = th.Muted,
                Text = when + (f.Rule.Synthetic ? "" : "  ·  " + f.Rule.Explain),
            };

            // Actions, right-aligned vertically across both lines
            var links = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = th.Panel, Padding = new Padding(0, Dpi.S(14), 0, 0) };
            var ai = Link("Diagnose with AI", delegate { AiHelp.Open(f, null, null); }, AiHelp.Tooltip);
            ai.Font = new System.Drawing.Font("Segoe UI Semibold", Settings.Current.FontSize);
            // The menu is built once per card and returns this card's finding, so each card's menu
            // acts on its own event.
            var menu = AiHelp.Menu(delegate { return f; });
            // The menu and the card's two fonts go with the card when the strip is rebuilt.
            item.Disposed += delegate { menu.Dispose(); ai.Font.Dispose(); line1.Font.Dispose(); };
            var arrow = Link("▾", delegate { menu.Show(Cursor.Position); }, "Pick which AI assistant to ask, or just copy the question.");
            arrow.Margin = new Padding(Dpi.S(2), 0, 0, 0);
            ai.ContextMenuStrip = menu;
            links.Controls.Add(ai);
            links.Controls.Add(arrow);
            links.Controls.Add(Link("Details", delegate { using (var d = new EventDetailsForm(f)) d.ShowDialog(FindForm()); }, "See each occurrence with the full message Windows recorded, copy it into a ticket, search the web or open Event Viewer."));
            links.Controls.Add(Link("Dismiss", delegate { Alerts.Dismiss(new[] { f }); }, "Hide this notification until it happens again."));

            // The text area gets everything except the action links, so they are never clipped.
            var textArea = new Panel { Dock = DockStyle.Fill, BackColor = th.Panel };
            // line2 is added before line1, so the top-docked line1 is laid out first and line2
            // fills the space below it.
            textArea.Controls.Add(line2);
            textArea.Controls.Add(line1);
            // textArea fills and links docks right; links is added last, so it is laid out first
            // and keeps its full width.
            item.Controls.Add(textArea);
            item.Controls.Add(links);

            // Double-clicking either line opens the full event (all of its sightings); hovering shows the explanation.
            string tipText = (f.Rule.Synthetic ? "" : f.Rule.Title + "\n\n" + f.Rule.Explain + "\n\nWhat to do: " + f.Rule.Advice + "\n\n")
                + (sample == null ? "" : sample.Log + " log, source " + sample.Source + ", event ID " + sample.Id + "\n")
                + (sample == null || string.IsNullOrEmpty(sample.Message) ? "" : "\n" + InfoView.Wrap(Trim(sample.Message, 600), 100));
            tip.SetToolTip(line1, tipText);
            tip.SetToolTip(line2, tipText);
            line1.Cursor = line2.Cursor = Cursors.Hand;
            EventHandler details = delegate { using (var d = new EventDetailsForm(f)) d.ShowDialog(FindForm()); };
            line1.DoubleClick += details;
            line2.DoubleClick += details;
            return cardHost;
        }

        private static string FirstLine(string m)
        {
            if (string.IsNullOrWhiteSpace(m)) return null;
            string line = m.Trim().Split('\n')[0].Trim();
            // The first line is capped at 160 characters plus "...", so a long message does not
            // crowd the card title.
            return line.Length > 160 ? line.Substring(0, 160) + "..." : line;
        }

        private static string Trim(string s, int n) { s = s.Trim(); return s.Length > n ? s.Substring(0, n) + "..." : s; }
    }
}
