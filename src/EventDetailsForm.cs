/*
 * Builds a details window for one EvFinding and the plain-text forms of that finding. The
 * constructor creates every control from the finding: a header, an explanation box, a list of kept
 * samples above a message pane, and a bottom row of action buttons beside a status label. Picking
 * a list row calls ShowSelected, which reads the EvSample stored in the item's Tag. Every action
 * reports its outcome in the shared status label, and Btn turns any exception into status text.
 * The static text methods work from the finding alone; TicketText reuses TitleOf, Occurred, Where
 * and Ordered, so a ticket matches what the window shows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>
    /// The details of one event-log problem: every stored occurrence with its time, log, source, event ID, level and
    /// full message, with what it means, and buttons to diagnose it with AI, copy it for a ticket, search the web or
    /// open Event Viewer. Opened from the Event Log Problems page (double-click) and from the alert strip (Details).
    /// </summary>
    public class EventDetailsForm : Form
    {
        /// <summary>
        /// The action delegates read this field, not the constructor parameter.
        /// </summary>
        private readonly EvFinding finding;
        private readonly ListView list;
        private readonly TextBox message;
        private readonly Label status;
        private readonly ContextMenuStrip aiMenu;
        /// <summary>
        /// This component is not in the form's Controls collection, so Dispose releases it
        /// explicitly.
        /// </summary>
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };

        public EventDetailsForm(EvFinding f)
        {
            if (f == null) throw new ArgumentNullException("f");
            finding = f;
            Text = "MelriVan - " + TitleOf(f);
            Icon = Program.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", Settings.Current.FontSize);
            Size = new Size(Dpi.S(860), Dpi.S(620));
            MinimumSize = new Size(Dpi.S(560), Dpi.S(420));
            tip.Active = Settings.Current.ShowTooltips;

            var header = new Label
            {
                Dock = DockStyle.Top, Height = Dpi.S(58), AutoEllipsis = true, UseMnemonic = false,
                Padding = new Padding(Dpi.S(14), Dpi.S(8), Dpi.S(14), 0),
                Text = TitleOf(f) + "\r\n" + Occurred(f) + (Where(f) == null ? "" : "  -  " + Where(f)),
                Tag = "header",
                Font = new Font("Segoe UI Semibold", Settings.Current.FontSize + 1),
            };

            // What it means and what to do; the texts of a synthetic rule are generic, but still true.
            var explain = new TextBox
            {
                Dock = DockStyle.Top, Height = Dpi.S(86), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, TabStop = false,
                Text = (f.Rule.Explain ?? "") + (string.IsNullOrEmpty(f.Extra) ? "" : "\r\nDetail: " + f.Extra)
                     + "\r\n\r\nWhat to do: " + (f.Rule.Advice ?? ""),
            };
            // The host is taller than the box so the box keeps its full height inside the host's
            // top and bottom padding.
            var explainHost = new Panel { Dock = DockStyle.Top, Height = explain.Height + Dpi.S(12), Padding = new Padding(Dpi.S(14), Dpi.S(6), Dpi.S(14), Dpi.S(6)) };
            explainHost.Controls.Add(explain);

            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle,
            };
            // Column order must match the order of the subitem array built for each row below.
            list.Columns.Add("When", Dpi.S(150));
            list.Columns.Add("Level", Dpi.S(80));
            list.Columns.Add("Log", Dpi.S(120));
            list.Columns.Add("Source", Dpi.S(260));
            list.Columns.Add("Event ID", Dpi.S(70));
            // The samples are sorted newest first here, so the list does not depend on the order
            // in which Samples was stored.
            foreach (var s in Ordered(f))
            {
                // An Id of 0 or less means a sample that is not a real event, so the ID cell stays
                // blank. Null fields show as "". The Tag holds the sample for ShowSelected.
                var it = new ListViewItem(new[] { WhenText(s.When), s.Level ?? "", s.Log ?? "", s.Source ?? "", s.Id > 0 ? s.Id.ToString() : "" }) { Tag = s };
                list.Items.Add(it);
            }
            message = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true,
                Font = new Font("Segoe UI", Settings.Current.FontSize),
            };
            // Every selection change refills the message pane, including a change to no selection.
            list.SelectedIndexChanged += delegate { ShowSelected(); };
            tip.SetToolTip(list, "Each occurrence MelriVan kept, newest first. Select one to read the full message Windows recorded.");

            // Example: Count 40 with 25 samples gives "The newest 25 of 40 occurrences..."; Count
            // 3 with 3 samples gives "All 3 occurrences, newest first:"; one sample gives "The
            // occurrence:".
            var count = new Label
            {
                Dock = DockStyle.Top, Height = Dpi.S(24), UseMnemonic = false, AutoEllipsis = true,
                Text = f.Samples.Count == 0 ? "No occurrences were kept for this problem."
                     : f.Count > f.Samples.Count ? "The newest " + f.Samples.Count + " of " + f.Count + " occurrences (Event Viewer has them all):"
                     : f.Samples.Count == 1 ? "The occurrence:" : "All " + f.Samples.Count + " occurrences, newest first:",
            };
            // The horizontal orientation puts the list above the message pane.
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(list);
            // The count label is added after the filling list, so docking lays it out first and it
            // keeps its strip at the top.
            split.Panel1.Controls.Add(count);
            split.Panel2.Controls.Add(message);
            var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.S(14), 0, Dpi.S(14), Dpi.S(6)) };
            middle.Controls.Add(split);

            // --- actions
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Tag = "panel" };
            var ai = Btn(buttons, "Diagnose with AI", AiHelp.Tooltip, delegate { AiHelp.Open(finding); });
            ai.Font = new Font("Segoe UI Semibold", Settings.Current.FontSize);
            ai.Margin = new Padding(Dpi.S(3), Dpi.S(3), 0, Dpi.S(3));
            // The same menu is the AI button's right-click menu and is also dropped below the
            // arrow button.
            aiMenu = AiHelp.Menu(delegate { return finding; });
            Theme.ApplyMenu(aiMenu);
            ai.ContextMenuStrip = aiMenu;
            // The variable is declared before it is assigned so the click delegate can refer to
            // its own button; the delegate only runs after assignment.
            Button arrow = null;
            arrow = Btn(buttons, "▾", "Pick which AI assistant to ask, or just copy the question.", delegate { aiMenu.Show(arrow, 0, arrow.Height); });
            arrow.AutoSize = false;
            // The arrow button is fixed in width and matched to the AI button's height, so the two
            // line up as a pair.
            arrow.Size = new Size(Dpi.S(26), ai.PreferredSize.Height);
            arrow.Margin = new Padding(0, Dpi.S(3), Dpi.S(10), Dpi.S(3));
            Btn(buttons, "Copy for a ticket", "Copies the problem, what it means, what to do and every occurrence with its full message - ready to paste into a ticket or an email.",
                delegate
                {
                    // Clipboard and TicketText failures are caught here, so the status shows a
                    // clipboard-specific message instead of Btn's generic one.
                    try { Clipboard.SetText(TicketText(finding)); status.Text = "Copied - paste it into the ticket with Ctrl+V."; }
                    catch { status.Text = "Couldn't use the clipboard - try again."; }
                });
            Btn(buttons, "Search the web", "Searches the web for this event's source and ID" + (string.IsNullOrEmpty(f.Key) ? "" : " (and " + f.Key + ")") + " - other people's experience with the same problem.",
                delegate { Browsers.Open(SearchUrl(finding), Settings.Current.AiBrowser); status.Text = "Opened the search in your browser."; });
            // A live finding has no log to open, so its tooltip leaves out the log name.
            var viewer = Btn(buttons, "Open Event Viewer", "Opens Windows Event Viewer" + (IsLive(f) ? "." : " at the " + LogOf(f) + " log, where every occurrence can be read and filtered."), OpenViewer);
            // The live heat alert comes from MelriVan's own sensors, not from a log.
            viewer.Enabled = !IsLive(f);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(48), Padding = new Padding(Dpi.S(11), Dpi.S(7), Dpi.S(14), Dpi.S(7)), Tag = "panel" };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false, Padding = new Padding(Dpi.S(8), 0, 0, 0) };
            var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = Dpi.S(90), DialogResult = DialogResult.OK };
            // Fill first, so the docked buttons and Close keep their room.
            bottom.Controls.Add(status);
            bottom.Controls.Add(buttons);
            bottom.Controls.Add(close);
            // Esc triggers Close, which closes the window with DialogResult OK.
            CancelButton = close;

            // Docking lays out the last-added control first: bottom is placed first, then header,
            // then explainHost, and middle fills what is left.
            Controls.Add(middle);
            Controls.Add(explainHost);
            Controls.Add(header);
            Controls.Add(bottom);
            Theme.Apply(this);
            // Read-only boxes keep the theme's input colours rather than grey.
            explain.BackColor = Theme.Current.Back;

            // A static event keeps this form referenced until the handler is removed, which
            // Dispose does.
            AiHelp.Opened += OnAiNotice;
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            // This direct call fills or clears the message pane even when the list is empty.
            ShowSelected();
            // The splitter is set once the window is shown and the split has its real height: half
            // of it, but at least Dpi.S(80). SplitterDistance throws when the value is outside its
            // allowed range, hence the try.
            Shown += delegate { try { split.SplitterDistance = Math.Max(Dpi.S(80), split.Height / 2); } catch { } list.Focus(); };
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip and the AI menu are owned here rather than by Controls, so they are
            // released with the form.
            if (disposing) { AiHelp.Opened -= OnAiNotice; tip.Dispose(); if (aiMenu != null) aiMenu.Dispose(); }
            base.Dispose(disposing);
        }

        private void OnAiNotice(string text)
        {
            // Raised on the thread that clicked, which is this one; guarded all the same.
            try { if (!IsDisposed) status.Text = text; } catch { }
        }

        private void ShowSelected()
        {
            // With nothing selected, or a Tag that is not an EvSample, s is null and the pane is
            // cleared.
            var s = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as EvSample : null;
            message.Text = s == null ? "" : Normalise(s.Message);
        }

        private void OpenViewer()
        {
            try
            {
                // eventvwr /c: opens the named log.
                Process.Start(new ProcessStartInfo("eventvwr.msc", "/c:\"" + LogOf(finding) + "\"") { UseShellExecute = true });
                status.Text = "Event Viewer opened at the " + LogOf(finding) + " log.";
            }
            catch (Exception ex) { status.Text = "Couldn't open Event Viewer: " + ex.Message; }
        }

        /// <summary>
        /// Buttons appear left to right in the order Btn is called, because each one is appended to
        /// the flow panel.
        /// </summary>
        private Button Btn(FlowLayoutPanel p, string text, string tipText, Action click)
        {
            var b = new Button { Text = text, AutoSize = true, Margin = new Padding(Dpi.S(3)), Padding = new Padding(Dpi.S(4), 0, Dpi.S(4), 0) };
            // A failing action (no browser, busy clipboard) is reported in the status line, never thrown.
            b.Click += delegate
            {
                try { click(); }
                catch (Exception ex) { status.Text = "Couldn't do that: " + ex.Message; }
            };
            tip.SetToolTip(b, tipText);
            p.Controls.Add(b);
            return b;
        }

        // ------------------------------------------------------------------ texts (also used by tests)

        /// <summary>The title as the alert strip shows it: the rule's title and key, or for a synthetic rule the
        /// first line of the message.</summary>
        public static string TitleOf(EvFinding f)
        {
            // The scan keeps Samples newest first, so this is the newest occurrence.
            var s = f.Samples.FirstOrDefault();
            if (f.Rule.Synthetic && s != null && !string.IsNullOrWhiteSpace(s.Message))
            {
                // Example: "  Disk full\r\nmore" is trimmed and split on '\n' to "Disk full\r",
                // then trimmed to "Disk full". Lines longer than 120 characters are cut to 120
                // plus "...".
                string line = s.Message.Trim().Split('\n')[0].Trim();
                return line.Length > 120 ? line.Substring(0, 120) + "..." : line;
            }
            // Example: title "Program crashed" with key "app.exe" gives "Program crashed:
            // app.exe"; with no key, only the title.
            return f.Rule.Title + (string.IsNullOrEmpty(f.Key) ? "" : ": " + f.Key);
        }

        /// <summary>The samples newest first.</summary>
        public static EvSample[] Ordered(EvFinding f) { return f.Samples.OrderByDescending(s => s.When).ToArray(); }

        /// <summary>
        /// A rule log of "Live" marks the heat alert, which comes from sensors rather than from an
        /// event log.
        /// </summary>
        static bool IsLive(EvFinding f) { return f.Rule != null && f.Rule.Log == "Live"; }

        static string LogOf(EvFinding f)
        {
            var s = f.Samples.FirstOrDefault();
            // The log is taken from the first sample, then the rule's log, then "System" when both
            // are missing.
            return s != null && !string.IsNullOrEmpty(s.Log) ? s.Log : f.Rule.Log ?? "System";
        }

        /// <summary>
        /// DateTime.MinValue is what SampleOf stores when an event's time cannot be read.
        /// </summary>
        static string WhenText(DateTime t) { return t == DateTime.MinValue ? "(no time)" : t.ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>
        /// CRLF is first collapsed to "\n" so the second replace does not double it. Example:
        /// "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc". Null gives "".
        /// </summary>
        static string Normalise(string m) { return (m ?? "").Trim().Replace("\r\n", "\n").Replace("\n", "\r\n"); }

        /// <summary>"3 times between 2026-12-01 10:00 and 2026-12-14 09:12" / "once, on ...".</summary>
        public static string Occurred(EvFinding f)
        {
            // The range form needs more than one occurrence and both First and Last moved off
            // their MaxValue and MinValue starting values.
            if (f.Count > 1 && f.First != DateTime.MaxValue && f.Last != DateTime.MinValue)
                return f.Count + " times between " + f.First.ToString("yyyy-MM-dd HH:mm") + " and " + f.Last.ToString("yyyy-MM-dd HH:mm");
            // A count of 0 also reads "Once".
            string n = f.Count <= 1 ? "Once" : f.Count + " times";
            // When Last was never set, only the count is shown, with no time and no "ago" text.
            return f.Last == DateTime.MinValue ? n : n + (f.Count <= 1 ? ", on " : ", last ") + f.Last.ToString("yyyy-MM-dd HH:mm") + " (" + Accounts.Ago(f.Last) + ")";
        }

        /// <summary>"System log, source Microsoft-Windows-Kernel-Power, event ID 41", or null without a real event.</summary>
        static string Where(EvFinding f)
        {
            var s = f.Samples.FirstOrDefault();
            // Returns null when there is no sample or no real event ID, and the header and ticket
            // then leave the location out.
            if (s == null || s.Id <= 0) return null;
            return s.Log + " log, source " + s.Source + ", event ID " + s.Id;
        }

        /// <summary>A web search for the event's source and ID (plus the program or item it is about); for the live
        /// heat alert, for the problem itself.</summary>
        public static string SearchUrl(EvFinding f)
        {
            var s = f.Samples.FirstOrDefault();
            // With no real event, the search uses the rule title; otherwise it uses the short
            // source name, the event ID and the GroupBy key.
            string q = s == null || s.Id <= 0
                ? f.Rule.Title + " Windows PC"
                : Alerts.Short(s.Source) + " event ID " + s.Id + (string.IsNullOrEmpty(f.Key) ? "" : " " + f.Key);
            // EscapeDataString writes spaces as %20, and these become + in the query string, so
            // "event ID 7" becomes "event+ID+7".
            return "https://www.google.com/search?q=" + Uri.EscapeDataString(q).Replace("%20", "+");
        }

        /// <summary>The problem as plain text for a ticket or an email: what it is, on which PC, what it means and what
        /// to do, and every kept occurrence with its time, level, log, source, ID and full message.</summary>
        public static string TicketText(EvFinding f)
        {
            var b = new StringBuilder();
            b.Append("Problem: ").Append(TitleOf(f));
            if (!string.IsNullOrEmpty(f.Extra)) b.Append(" - ").Append(f.Extra);
            b.Append("\r\n");
            string pc = null;
            // If PcFacts fails, the computer line just has no parenthesis.
            try { pc = AiHelp.PcFacts(); } catch { }
            b.Append("Computer: ").Append(Environment.MachineName).Append(string.IsNullOrEmpty(pc) ? "" : " (" + pc + ")").Append("\r\n");
            b.Append("Occurred: ").Append(Occurred(f)).Append("\r\n");
            string where = Where(f);
            if (where != null) b.Append("Logged in: ").Append(where).Append("\r\n");
            // For synthetic rules the generic explanation and advice are left out of the ticket,
            // although the window still shows them.
            if (!f.Rule.Synthetic)
            {
                b.Append("\r\nWhat it means: ").Append(f.Rule.Explain).Append("\r\n");
                b.Append("What to do: ").Append(f.Rule.Advice).Append("\r\n");
            }
            // This note appears only when some occurrences were not kept and at least one was.
            if (f.Count > f.Samples.Count && f.Samples.Count > 0)
                b.Append("\r\nThe newest ").Append(f.Samples.Count).Append(" of ").Append(f.Count).Append(" occurrences:\r\n");
            foreach (var s in Ordered(f))
            {
                b.Append("\r\n--- ").Append(WhenText(s.When)).Append("  ").Append(s.Level ?? "").Append("  ").Append(s.Log).Append(" log")
                 .Append(", source ").Append(s.Source);
                // The ID is printed only for a real event, matching the blank ID cell in the list.
                if (s.Id > 0) b.Append(", event ID ").Append(s.Id);
                b.Append("\r\n").Append(Normalise(s.Message)).Append("\r\n");
            }
            return b.ToString();
        }
    }
}
