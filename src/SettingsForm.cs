/*
 * Builds a fixed-size settings dialog whose controls write straight into Settings.Current and save
 * through Settings.Apply the moment they change, so nothing waits for the Close button. The
 * constructor lays out a two-column TableLayoutPanel through Header, Check and Row, wires each
 * control's change event to Change, and then fills the controls from the settings with LoadValues.
 * One loading flag links the two directions: LoadValues sets it while copying settings into
 * controls so their change events save nothing, and Change sets it while writing so the refresh
 * that follows does not reload the boxes mid-edit. The form also listens to Settings.Changed to
 * reapply font, theme and tooltip state and to reload the controls, and it unhooks that listener
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>Appearance, units, data-handling and update settings, each item applying immediately.</summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Shared by every row, check box and button; the 30-second AutoPopDelay leaves time to
        /// read the long multi-line tips, and ApplyLook switches the whole tooltip on or off.
        /// </summary>
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };
        /// <summary>
        /// True while LoadValues copies settings into controls or Change writes one back; change
        /// handlers and OnSettingsChanged check it to avoid saving or reloading in a loop.
        /// </summary>
        private bool loading;
        /// <summary>
        /// The font this form created and owns, kept so ApplyLook can tell when FontSize changed
        /// and dispose the old one.
        /// </summary>
        private Font lookFont;
        private CheckBox dark, tips, serials, anim;
        private RadioButton standard, metric;
        private Label warnLbl, badLbl;
        private NumericUpDown font, warn, bad;
        private ComboBox interval, history, start, evdays;
        private TableLayoutPanel grid;
        /// <summary>
        /// LoadValues reads these by position (company, prepared by, snapshot check box), so the
        /// order set in the constructor must not change.
        /// </summary>
        private Control[] reportBoxes;
        /// <summary>
        /// Read by position in LoadValues as show-alerts check box, level, days, AI provider and
        /// browser; the casts there depend on this order.
        /// </summary>
        private Control[] notifBoxes;

        public SettingsForm()
        {
            Text = "MelriVan - Settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Icon = Program.AppIcon;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(Dpi.S(12));

            // Row adds a label in the first column and its control in the second, while Header and
            // Check span both columns, so cells fill left to right in pairs.
            grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            Header("Appearance");
            dark = Check("Dark theme", "Switch between a light and a dark color scheme. Takes effect instantly in every MelriVan window.");
            font = new NumericUpDown { Minimum = 8, Maximum = 16, Width = Dpi.S(60) };
            Row("Text size", font, "Size of the text in MelriVan's lists and graphs (in points). 9 is the Windows default; raise it for high-resolution screens or easier reading. Applies instantly.");
            anim = Check("Animations and transitions",
                "Show the loading spinner while pages collect information, fade pages in when switching,\n" +
                "and animate the startup screen. Turn off on slow PCs or remote sessions (ScreenConnect, RDP)\n" +
                "where animation looks choppy. Applies instantly.");
            tips = Check("Show explanation tooltips", "Show detailed plain-English explanations when you hover over items, buttons and sensors (like this one).\nTurn off once you know your way around.");
            serials = Check("Show serial numbers and product keys",
                "When off, serial numbers, service tags, UUIDs and product keys are replaced with '(hidden)' everywhere in MelriVan -\n" +
                "handy before taking screenshots or sharing your screen. Applies instantly.");
            // The combo's item positions match this list, which the SelectedIndexChanged handler
            // indexes; LoadValues rebuilds the same filter so its positions line up too.
            List<PageDef> pages = Pages.All.Where(p => p.Kind == PageKind.Normal || p.Kind == PageKind.Sensors).ToList();
            start = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(200) };
            foreach (var p in pages) start.Items.Add(p.Title);
            Row("Open on page", start, "Which page MelriVan shows when it starts. Summary is the quickest overview; Live Sensors is handy for monitoring temperatures.");

            Header("Units");
            // The two radio buttons sit in their own panel so they form one group: choosing
            // Standard unchecks Metric and raises its CheckedChanged, which is why only Metric has
            // a handler.
            var uRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            standard = new RadioButton { Text = "Standard (°F, inches)", AutoSize = true };
            metric = new RadioButton { Text = "Metric (°C, cm)", AutoSize = true };
            uRow.Controls.Add(standard);
            uRow.Controls.Add(metric);
            Row("Measurement units",
                uRow,
                "Choose how MelriVan shows anything that differs between US standard and metric measurement:\n" +
                "  - Temperatures: CPU, graphics, drives, ACPI thermal zones and the warning levels below (°F or °C)\n" +
                "  - Monitor screen sizes: diagonal and width x height (inches or centimeters)\n" +
                "  - Temperatures mentioned in the explanation tooltips\n" +
                "Changes every page, the live graphs, saved reports and this window immediately.\n\n" +
                "Not affected: data sizes (GB/TB), speeds (MB/s, Mbps) and clock rates (MHz) - those are the same everywhere.");
            tip.SetToolTip(standard, "US standard: temperatures in degrees Fahrenheit (°F), screen sizes in inches.");
            tip.SetToolTip(metric, "Metric: temperatures in degrees Celsius (°C), screen sizes in centimeters.");

            Header("Diagnostics");
            evdays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(140) };
            evdays.Items.AddRange(new object[] { "Last 7 days", "Last 30 days", "Last 90 days", "Last 6 months", "Last year" });
            Row("Event log scan period", evdays,
                "How far back the Event Log Problems page (and the Event log line on the Summary) looks for problems.\n" +
                "30 days is a good default. Use 7 days to see only recent trouble, or a longer period to spot problems that come and go.\n" +
                "Longer periods take a little longer to scan. Applies immediately - the pages re-scan on their own.");
            Header("Notifications and AI");
            var showAl = Check("Show event-log notifications on the Summary dashboard",
                "A strip at the top of the Summary lists recent critical events from the Windows event logs, newest first,\n" +
                "with links to diagnose each one with AI, see the details, or dismiss it. New ones appear by themselves while MelriVan is open.\n" +
                "Applies immediately.");
            // These handlers are attached before the constructor's LoadValues call, but loading is
            // true then, so Change returns and nothing is saved while the boxes are first filled.
            showAl.CheckedChanged += (s, e) => Change(() => Settings.Current.ShowAlerts = showAl.Checked);
            var alLevel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(280) };
            alLevel.Items.AddRange(new object[] { "Critical events only", "Critical + serious errors (recommended)", "Every critical event and error" });
            Row("Notify about", alLevel,
                "Which events become notifications:\n" +
                "- Critical events only: Windows' 'Critical' level - mostly sudden power loss / hard resets.\n" +
                "- Critical + serious errors: also blue screens, disk and file-system errors, hardware (WHEA) errors, malware and other problems MelriVan knows are serious.\n" +
                "- Every critical event and error: everything at Error level in the System and Application logs - thorough but noisy.\n" +
                "Applies immediately.");
            // Math.Max turns a SelectedIndex of -1 (no selection) into 0; LoadValues clamps the
            // stored level back into 0–2.
            alLevel.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.AlertLevel = Math.Max(0, alLevel.SelectedIndex));
            var alDays = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(140) };
            alDays.Items.AddRange(new object[] { "Last 24 hours", "Last 3 days", "Last 7 days", "Last 14 days", "Last 30 days" });
            Row("Notifications cover", alDays,
                "How far back the dashboard notifications look. Short periods keep the list to what's happening now;\n" +
                "the Event Log Problems page still covers the longer scan period set above. Applies immediately.");
            // Maps the item position to days, e.g. "Last 7 days" at index 2 stores 7; this array
            // must stay parallel to the items and to the one in LoadValues.
            alDays.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.AlertDays = new[] { 1, 3, 7, 14, 30 }[Math.Max(0, alDays.SelectedIndex)]);
            var aiProv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(200) };
            // Each provider row's first entry is its display name, which is also what gets stored
            // as AiProvider.
            foreach (var row in AiHelp.Providers) aiProv.Items.Add(row[0]);
            aiProv.Items.Add("Copy the question only");
            Row("'Diagnose with AI' uses", aiProv,
                "Which AI assistant opens when you click 'Diagnose with AI' (on notifications, Event Log Problems and event details).\n" +
                "Claude, ChatGPT, Copilot and Perplexity open with the question already filled in. Gemini opens empty - press Ctrl+V to paste the question.\n" +
                "Whatever you pick, the full question is also copied to the clipboard. You can always pick another assistant from the little arrow.\n" +
                "Applies immediately.");
            // The extra last item sits at index Providers.Length, so picking it stores "Copy"; any
            // other index stores that provider's name.
            aiProv.SelectedIndexChanged += (s, e) => Change(() =>
                Settings.Current.AiProvider = aiProv.SelectedIndex >= AiHelp.Providers.Length ? "Copy" : AiHelp.Providers[Math.Max(0, aiProv.SelectedIndex)][0]);
            var aiBrowser = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(240) };
            aiBrowser.Items.Add("Windows default browser");
            foreach (var b in Browsers.Installed()) aiBrowser.Items.Add(b.Name);
            Row("Open AI in", aiBrowser,
                "Which web browser 'Diagnose with AI' opens. Pick another browser if your usual one has trouble with the AI site\n" +
                "(for example Edge showing ERR_QUIC_PROTOCOL_ERROR while Firefox works). The list shows the browsers installed on this PC.\n" +
                "Applies immediately.");
            // Index 0 is the default-browser entry and stores an empty string; other picks store
            // the browser name exactly as listed, which LoadValues searches for later.
            aiBrowser.SelectedIndexChanged += (s, e) => Change(() =>
                Settings.Current.AiBrowser = aiBrowser.SelectedIndex <= 0 ? string.Empty : aiBrowser.SelectedItem.ToString());
            notifBoxes = new Control[] { showAl, alLevel, alDays, aiProv, aiBrowser };

            Header("Reports and snapshots");
            // Both text boxes start from the stored values; Change stores the trimmed text on
            // every keystroke.
            var company = new TextBox { Width = Dpi.S(320), Text = Settings.Current.ReportCompany };
            Row("Company name on reports", company, "Shown at the top right of the printable FTC Safeguards report, e.g. 'repairdesk.example' or the dealership's name.\nSaved as you type - the next report you save uses it.");
            company.TextChanged += (s, e) => Change(() => Settings.Current.ReportCompany = company.Text.Trim());
            var prepared = new TextBox { Width = Dpi.S(320), Text = Settings.Current.ReportPreparedBy };
            Row("Prepared by", prepared, "Your name (and phone or email if you like), shown under the company name on the Safeguards report.\nSaved as you type.");
            prepared.TextChanged += (s, e) => Change(() => Settings.Current.ReportPreparedBy = prepared.Text.Trim());
            var snap = Check("Save a snapshot of the PC every time MelriVan runs",
                "Records programs, users, administrators, startup items, services, drivers, hardware and security settings\n" +
                "each time MelriVan starts, so the 'Changes Since Last Visit' page can show what changed between visits.\n" +
                "Snapshots are small text files kept next to MelriVan.exe (in 'MelriVan Snapshots' - ideal on a USB stick) or in the settings folder.\n" +
                "Applies immediately.");
            // Set before the handler is attached, so this first assignment does not save anything.
            snap.Checked = Settings.Current.AutoSnapshot;
            snap.CheckedChanged += (s, e) => Change(() => Settings.Current.AutoSnapshot = snap.Checked);
            reportBoxes = new Control[] { company, prepared, snap };

            Header("Updates");
            var autoUpd = Check("Check for updates automatically",
                "Once a day, when MelriVan starts, ask the update server whether a newer version has been published.\n" +
                "If there is one, a bar appears at the top of the window - nothing is downloaded or installed until you click 'Update now'.\n" +
                "Applies immediately.");
            autoUpd.Checked = Settings.Current.AutoUpdate;
            autoUpd.CheckedChanged += (s, e) => Change(() => Settings.Current.AutoUpdate = autoUpd.Checked);
            var updRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            var checkNow = new Button { Text = "Check now", AutoSize = true };
            // A LastUpdateCheck still at DateTime.MinValue means no check has been recorded, so
            // the "last checked" part is left off.
            var updInfo = new Label { AutoSize = true, Padding = new Padding(Dpi.S(6), Dpi.S(7), 0, 0),
                Text = "You have version " + Program.Version +
                       (Settings.Current.LastUpdateCheck > DateTime.MinValue ? ", last checked " + Accounts.Ago(Settings.Current.LastUpdateCheck) : "") };
            updRow.Controls.Add(checkNow);
            updRow.Controls.Add(updInfo);
            Row("Updates", updRow, "Check right now whether a newer MelriVan has been published.");
            checkNow.Click += (s, e) => UpdateCheck.Run(this);
            var url = new TextBox { Width = Dpi.S(320), Text = Settings.Current.UpdateUrl };
            // An empty stored address means the default is in use, so the box shows
            // Updater.DefaultUrl instead of staying blank.
            if (url.Text.Length == 0) url.Text = Updater.DefaultUrl;
            Row("Update address", url,
                "Where MelriVan looks for new versions. Normally leave this alone.\n\n" +
                "Normally the latest.json file in the public Belvelor/melrivan GitHub repository. It can also be a GitHub repository's latest release\n" +
                "(https://api.github.com/repos/OWNER/REPO/releases/latest) or any web address returning a small JSON file: " +
                "{ \"version\": \"1.2.0\", \"url\": \"https://.../MelriVan.exe\", \"sha256\": \"...\", \"notes\": \"...\" }.\n" +
                "Clear the box to go back to the default. Saved as you type.");
            // Text equal to the default, like an empty box, is stored as an empty string, so the
            // saved setting keeps following Updater.DefaultUrl rather than pinning today's
            // address.
            url.TextChanged += (s, e) => Change(() =>
                Settings.Current.UpdateUrl = url.Text.Trim() == Updater.DefaultUrl ? string.Empty : url.Text.Trim());

            Header("Sensors");
            interval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(140) };
            interval.Items.AddRange(new object[] { "0.25 second", "0.5 second", "1 second", "2 seconds", "5 seconds", "10 seconds" });
            Row("Update every", interval, "How often live sensors are read. Faster catches short spikes; slower uses less CPU. Takes effect on the next reading.");
            history = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(140) };
            history.Items.AddRange(new object[] { "30 seconds", "1 minute", "2 minutes", "5 minutes", "10 minutes", "30 minutes", "1 hour" });
            Row("Graph history", history, "How much time the small history graphs on the Live Sensors page cover. Longer history shows trends, such as temperature creeping up during a long job.");
            warn = new NumericUpDown { Width = Dpi.S(70) };
            // Row returns the label so SetTempBox can later rewrite its unit and tooltip; the
            // empty tip here is replaced when LoadValues runs.
            warnLbl = Row("Temperature warning at", warn, "");
            bad = new NumericUpDown { Width = Dpi.S(70) };
            badLbl = Row("Temperature critical at", bad, "");

            var bottom = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, Dpi.S(10), 0, 0) };
            var reset = new Button { Text = "Reset to defaults", AutoSize = true };
            var data = new Button { Text = "Open settings folder", AutoSize = true };
            var ok = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            bottom.Controls.AddRange(new Control[] { reset, data, ok });
            tip.SetToolTip(reset, "Put every setting back to how MelriVan shipped. Applies immediately.");
            tip.SetToolTip(data, "Open the folder where MelriVan keeps its settings file.\nTip: put an empty file named MelriVan.ini next to MelriVan.exe to keep settings with the program (great on a USB stick).");
            tip.SetToolTip(ok, "Close this window. Your changes are already saved and in effect.");
            // Replaces the whole settings object with defaults, saves and broadcasts them, then
            // copies them back into the controls.
            reset.Click += (s, e) => { Settings.Current = new Settings(); Settings.Apply(); LoadValues(); };
            // Any failure to start Explorer is swallowed, so the button simply does nothing.
            data.Click += (s, e) => { try { Process.Start("explorer.exe", Settings.DataFolder); } catch { } };
            // Enter and Esc both close through the same button; there is nothing to discard
            // because every change was already saved.
            AcceptButton = ok; CancelButton = ok;
            var hint = new Label { Text = "Changes take effect immediately.", AutoSize = true, ForeColor = Color.Gray,
                Padding = new Padding(0, Dpi.S(6), 0, 0) };
            // The hint is added after every row, so it lands as the last full-width cell of the
            // grid.
            grid.Controls.Add(hint);
            grid.SetColumnSpan(hint, 2);
            Controls.Add(grid);
            Controls.Add(bottom);

            // Fills the controls before the remaining handlers are attached, so the initial values
            // do not trigger saves.
            LoadValues();
            dark.CheckedChanged += (s, e) => Change(() => Settings.Current.DarkTheme = dark.Checked);
            tips.CheckedChanged += (s, e) => Change(() => Settings.Current.ShowTooltips = tips.Checked);
            anim.CheckedChanged += (s, e) => Change(() => Settings.Current.Animations = anim.Checked);
            serials.CheckedChanged += (s, e) => Change(() => Settings.Current.ShowSerials = serials.Checked);
            // Needs its own loading check because the LoadValues call here must not run during a
            // load; reloading redraws the temperature boxes in the new unit, e.g. a warning of 80
            // °C shown as 80 becomes 176 after switching to Standard.
            metric.CheckedChanged += (s, e) => { if (!loading) { Change(() => Settings.Current.Metric = metric.Checked); LoadValues(); } };
            font.ValueChanged += (s, e) => Change(() => Settings.Current.FontSize = (int)font.Value);
            // The temperature boxes are in °F or °C per the Metric setting; values are always stored as Celsius
            warn.ValueChanged += (s, e) => Change(() => Settings.Current.TempWarnC = (int)Math.Round(Fmt.CelsiusFrom((double)warn.Value)));
            bad.ValueChanged += (s, e) => Change(() => Settings.Current.TempBadC = (int)Math.Round(Fmt.CelsiusFrom((double)bad.Value)));
            // Index to milliseconds, e.g. "2 seconds" at index 3 stores 2000; the same array in
            // LoadValues maps it back.
            interval.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.SensorIntervalMs = new[] { 250, 500, 1000, 2000, 5000, 10000 }[interval.SelectedIndex]);
            history.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.SensorHistorySeconds = new[] { 30, 60, 120, 300, 600, 1800, 3600 }[history.SelectedIndex]);
            // 182 days stands for "Last 6 months"; the list must match the item order above.
            evdays.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.EventDays = new[] { 7, 30, 90, 182, 365 }[evdays.SelectedIndex]);
            // Uses the pages list captured from the constructor, whose order matches the combo's
            // items.
            start.SelectedIndexChanged += (s, e) => Change(() => Settings.Current.StartPage = pages[start.SelectedIndex].Key);
            // Subscribed only once the controls exist, since the handler touches them;
            // OnFormClosed removes it.
            Settings.Changed += OnSettingsChanged;
            ApplyLook();
        }

        private void OnSettingsChanged(object s, EventArgs e)
        {
            // Settings can change after this form is disposed, so the handler must not touch its
            // controls then.
            if (IsDisposed) return;
            ApplyLook();
            // Skipped while loading so a change made from this form does not rewrite the box being
            // edited.
            if (!loading) LoadValues();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Settings.Changed is an event on the Settings type, so without unhooking it would
            // keep calling into and holding on to the closed form.
            Settings.Changed -= OnSettingsChanged;
            base.OnFormClosed(e);
        }

        private void ApplyLook()
        {
            // A new Font is created when FontSize changes, so text size follows it instantly;
            // the one made before is released once the form has the new one.
            if (lookFont == null || lookFont.Size != Settings.Current.FontSize)
            {
                Font old = lookFont;
                Font = lookFont = new Font("Segoe UI", Settings.Current.FontSize);
                if (old != null) old.Dispose();
            }
            // Theme is reapplied on every settings change, so a dark-theme toggle recolors this
            // window at once.
            Theme.Apply(this);
            // Turning the ToolTip inactive hides every tip on this form in one step.
            tip.Active = Settings.Current.ShowTooltips;
        }

        /// <summary>Apply a setting then save it; updates that would re-fire these boxes are ignored while loading.</summary>
        private void Change(Action a)
        {
            // Also stops nested changes: a control updated inside the action, or any handler fired
            // during LoadValues, returns here without saving.
            if (loading) return;
            loading = true;
            // The finally clears the flag even if the action or Settings.Apply throws, so the form
            // never stays stuck ignoring input.
            try { a(); Settings.Apply(); } finally { loading = false; }
        }

        private void LoadValues()
        {
            // Held for the whole method so every assignment below, including coerced temperature
            // values, is ignored by the change handlers.
            loading = true;
            var c = Settings.Current;
            if (reportBoxes != null)
            {
                // Assigning only when the text differs avoids raising TextChanged and resetting
                // the caret when the value already matches.
                if (reportBoxes[0].Text != c.ReportCompany) reportBoxes[0].Text = c.ReportCompany;
                if (reportBoxes[1].Text != c.ReportPreparedBy) reportBoxes[1].Text = c.ReportPreparedBy;
                ((CheckBox)reportBoxes[2]).Checked = c.AutoSnapshot;
            }
            if (notifBoxes != null)
            {
                ((CheckBox)notifBoxes[0]).Checked = c.ShowAlerts;
                ((ComboBox)notifBoxes[1]).SelectedIndex = Math.Max(0, Math.Min(2, c.AlertLevel));
                int di = Array.IndexOf(new[] { 1, 3, 7, 14, 30 }, c.AlertDays);
                ((ComboBox)notifBoxes[2]).SelectedIndex = di < 0 ? 1 : di;
                int pi = Array.FindIndex(AiHelp.Providers, p => p[0] == c.AiProvider);
                ((ComboBox)notifBoxes[3]).SelectedIndex = c.AiProvider == "Copy" ? AiHelp.Providers.Length : (pi < 0 ? 0 : pi);
                var bb = (ComboBox)notifBoxes[4];
                int bi = bb.Items.IndexOf(c.AiBrowser);
                // An empty setting, or a browser name no longer in the installed list, falls back
                // to the default-browser entry.
                bb.SelectedIndex = string.IsNullOrEmpty(c.AiBrowser) || bi < 0 ? 0 : bi;
            }
            dark.Checked = c.DarkTheme;
            tips.Checked = c.ShowTooltips;
            anim.Checked = c.Animations;
            serials.Checked = c.ShowSerials;
            // Both radio buttons are set explicitly so the group shows the stored unit even though
            // only Metric carries a handler.
            standard.Checked = !c.Metric;
            metric.Checked = c.Metric;
            font.Value = c.FontSize;
            // Valid ranges are given in Celsius, 40–110 for warning and 40–120 for critical;
            // SetTempBox converts them to the current display unit.
            SetTempBox(warn, warnLbl, "Temperature warning at", c.TempWarnC, 40, 110, "Temperatures at or above this value are shown in yellow on the Live Sensors page and in reports. {T:80} is a sensible warning point for most CPUs and GPUs.");
            SetTempBox(bad, badLbl, "Temperature critical at", c.TempBadC, 40, 120, "Temperatures at or above this value are shown in red. Most CPUs start throttling around {T:95-100}.");
            // Values not in a list fall back to a middle entry: "1 second" for the interval, "2
            // minutes" for history and "Last 30 days" for the event scan.
            int i = Array.IndexOf(new[] { 250, 500, 1000, 2000, 5000, 10000 }, c.SensorIntervalMs); interval.SelectedIndex = i < 0 ? 2 : i;
            i = Array.IndexOf(new[] { 30, 60, 120, 300, 600, 1800, 3600 }, c.SensorHistorySeconds); history.SelectedIndex = i < 0 ? 2 : i;
            i = Array.IndexOf(new[] { 7, 30, 90, 182, 365 }, c.EventDays); evdays.SelectedIndex = i < 0 ? 1 : i;
            var pages = Pages.All.Where(p => p.Kind == PageKind.Normal || p.Kind == PageKind.Sensors).ToList();
            // An unknown StartPage key selects the first listed page.
            i = pages.FindIndex(x => x.Key == c.StartPage); start.SelectedIndex = i < 0 ? 0 : i;
            loading = false;
        }

        private void SetTempBox(NumericUpDown box, Label lbl, string label, int celsius, int minC, int maxC, string tipText)
        {
            // Limits are converted and set before Value, since the allowed range itself changes
            // when the unit changes.
            box.Minimum = (decimal)Math.Round(Fmt.TempValue(minC));
            box.Maximum = (decimal)Math.Round(Fmt.TempValue(maxC));
            // Clamping keeps Value inside Minimum–Maximum, because NumericUpDown throws
            // ArgumentOutOfRangeException for a value outside its range.
            box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, (decimal)Math.Round(Fmt.TempValue(celsius))));
            // The label carries the unit, e.g. "Temperature warning at (°F)", so the number in the
            // box is never ambiguous.
            lbl.Text = label + " (" + Fmt.TempUnit + ")";
            // Label and box share one tip that ends by naming the unit being entered, which flips
            // with the Metric setting on each reload.
            string full = Fmt.Units(tipText) + "\nEntered in " + (Settings.Current.Metric ? "Celsius" : "Fahrenheit") + " - follows the Measurement units setting.";
            tip.SetToolTip(lbl, full);
            tip.SetToolTip(box, full);
        }

        private void Header(string text)
        {
            // A bold 10-point title spanning both columns, with extra space above to separate
            // groups.
            var l = new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Padding = new Padding(0, Dpi.S(10), 0, Dpi.S(4)) };
            grid.Controls.Add(l);
            grid.SetColumnSpan(l, 2);
        }

        private CheckBox Check(string text, string tipText)
        {
            // Spans both columns and is indented to line up with the row labels.
            var cb = new CheckBox { Text = text, AutoSize = true, Margin = new Padding(Dpi.S(6), 3, 3, 3) };
            grid.Controls.Add(cb);
            grid.SetColumnSpan(cb, 2);
            tip.SetToolTip(cb, tipText);
            return cb;
        }

        private Label Row(string label, Control c, string tipText)
        {
            // Returns the label so callers that must relabel a row later, like the temperature
            // rows, can keep it.
            var l = new Label { Text = label, AutoSize = true, Margin = new Padding(Dpi.S(6), Dpi.S(7), Dpi.S(12), 3) };
            grid.Controls.Add(l);
            grid.Controls.Add(c);
            tip.SetToolTip(l, tipText);
            tip.SetToolTip(c, tipText);
            return l;
        }
    }
}
