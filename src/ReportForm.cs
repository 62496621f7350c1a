/*
 * Shows a dialog where the user ticks information pages and optional extras, then builds a report
 * as both HTML and plain text and saves, prints or copies it. The constructor receives three
 * callbacks: one returns a cached row list for a page, and the other two supply sensor readings
 * and benchmark results. Save, print and copy each go through Build. Build reads the selections on
 * the form thread, collects the sections on a background thread, and posts the finished strings
 * back through UI to a callback specific to each action. Settings.SerialOverride is set for the
 * whole worker run and reset to null in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan {
    public class ReportForm : Form {
        /// <summary>
        /// Holds Item wrappers, so each checked entry leads back to its PageDef.
        /// </summary>
        readonly CheckedListBox list;
        readonly CheckBox incSensors, incBench, incSerials;
        readonly Button save, print, copy, close, all, none;
        readonly Label status;
        readonly ProgressBar bar;
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000 };
        /// <summary>
        /// A null result from this callback makes Build construct the page itself.
        /// </summary>
        readonly Func<PageDef, RowList> getCached;
        readonly Func<List<Sensor>> getSensors;
        readonly Func<List<BenchResult>> getBench;

        /// <summary>
        /// ToString supplies the list text, and pages flagged Slow get a "(slow)" suffix.
        /// </summary>
        class Item { public PageDef Page; public Item(PageDef p) { Page = p; } public override string ToString() { return Page.Title + (Page.Slow ? "  (slow)" : string.Empty); } }

        public ReportForm(Func<PageDef, RowList> cached, Func<List<Sensor>> sensors, Func<List<BenchResult>> bench) {
            getCached = cached; getSensors = sensors; getBench = bench;
            Text = "MelriVan - Create report"; StartPosition = FormStartPosition.CenterParent; Size = new Size(Dpi.S(520), Dpi.S(600));
            MinimumSize = new Size(Dpi.S(420), Dpi.S(450)); Font = new Font("Segoe UI", Settings.Current.FontSize); ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false; Icon = Program.AppIcon;

            Label heading = new Label { Text = "Sections to include:", Dock = DockStyle.Top, Height = Dpi.S(26), Padding = new Padding(Dpi.S(8), Dpi.S(6), 0, 0) };
            list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
            // Only Info-kind pages are offered, and each starts ticked except those keyed drivers,
            // processes, env and services.
            foreach (PageDef p in Pages.All.Where(x => x.Kind == PageKind.Info))
                list.Items.Add(new Item(p), p.Key != "drivers" && p.Key != "processes" && p.Key != "env" && p.Key != "services");

            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(Dpi.S(6)), Tag = "panel" };
            FlowLayoutPanel selrow = new FlowLayoutPanel { AutoSize = true };
            all = new Button { Text = "Select all", AutoSize = true }; none = new Button { Text = "Select none", AutoSize = true };
            selrow.Controls.Add(all); selrow.Controls.Add(none);
            incSensors = new CheckBox { Text = "Include current sensor readings", AutoSize = true, Checked = true };
            incBench = new CheckBox { Text = "Include benchmark results from this session", AutoSize = true, Checked = true };
            incSerials = new CheckBox { Text = "Include serial numbers and product keys", AutoSize = true, Checked = Settings.Current.ShowSerials };
            status = new Label { AutoSize = true, Text = string.Empty };
            bar = new ProgressBar { Width = Dpi.S(460), Height = Dpi.S(14), Visible = false };
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
            save = new Button { Text = "Save...", AutoSize = true }; print = new Button { Text = "Print...", AutoSize = true };
            // Close carries DialogResult Cancel and is also the form's CancelButton, so Esc
            // dismisses the dialog the same way.
            copy = new Button { Text = "Copy as text", AutoSize = true }; close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.AddRange(new Control[] { save, print, copy, close });
            actions.Controls.AddRange(new Control[] { selrow, incSensors, incBench, incSerials, bar, status, buttons });

            // The Fill-docked list is added first, so WinForms docks heading and actions before it
            // and the list takes the remaining space.
            Controls.Add(list); Controls.Add(heading); Controls.Add(actions); CancelButton = close;
            tip.SetToolTip(list, "Tick the sections you want in the report. Long lists (drivers, services, processes, environment) are off by default to keep the report short.");
            tip.SetToolTip(incSensors, "Adds a snapshot of the live sensor readings (current, minimum and maximum) if the Live Sensors page has been opened.");
            tip.SetToolTip(incBench, "Adds the benchmark results you ran on this PC during this session.");
            tip.SetToolTip(incSerials, "Untick to replace serial numbers, service tags and product keys with '(hidden)' - useful when sending the report to someone outside your company.\nThis only affects this report; your main setting is unchanged.");
            tip.SetToolTip(save, "Save the report as a web page (.html - opens in any browser, looks best and keeps colors) or as plain text (.txt - good for pasting into tickets and emails).");
            tip.SetToolTip(print, "Print the report or save it as a PDF (pick 'Microsoft Print to PDF' as the printer).");
            tip.SetToolTip(copy, "Copy the report as plain text to the clipboard, ready to paste into an email, chat or ticket.");

            all.Click += delegate { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true); };
            none.Click += delegate { for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false); };
            save.Click += delegate { DoSave(); };
            // Printing always requests HTML because PrintHtml renders the HTML string.
            print.Click += delegate { Build(true, delegate(string html, string text) { PrintHtml(html); }); };
            // Copy skips HTML generation, and a clipboard failure is swallowed, which leaves the
            // status text unchanged.
            copy.Click += delegate { Build(false, delegate(string html, string text) { try { Clipboard.SetText(text); status.Text = "Copied to the clipboard."; } catch { } }); };
            Theme.Apply(this);
        }

        void DoSave() {
            using (SaveFileDialog d = new SaveFileDialog()) {
                d.Filter = "Web page report (*.html)|*.html|Plain text report (*.txt)|*.txt";
                // Default name combines machine and date, e.g. "MelriVan - PC01 - 2024-05-01"; the
                // chosen filter adds the extension.
                d.FileName = "MelriVan - " + Environment.MachineName + " - " + DateTime.Now.ToString("yyyy-MM-dd");
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // FilterIndex is 1-based, so 1 is the .html entry and any other choice writes
                // plain text.
                string path = d.FileName; bool html = d.FilterIndex == 1;
                // HTML is generated only when it will be written, while the text form is always
                // produced.
                Build(html, delegate(string h, string t) {
                    try {
                        File.WriteAllText(path, html ? h : t, System.Text.Encoding.UTF8);
                        status.Text = "Saved: " + path;
                        if (MessageBox.Show(this, "Report saved. Open it now?", "MelriVan", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            System.Diagnostics.Process.Start(path);
                    } catch (Exception ex) { MessageBox.Show(this, "Could not save the report: " + ex.Message, "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                });
            }
        }

        // Collects the data off-thread and hands the result back on the form thread.
        // Cached sections are reused only when the serial-number choice matches the app setting; otherwise the
        // section is rebuilt with Settings.SerialOverride set for the duration of the build.
        void Build(bool wantHtml, Action<string, string> done) {
            // All control state is read here on the form thread, because the worker thread below
            // must not touch controls.
            List<PageDef> pages = list.CheckedItems.Cast<Item>().Select(i => i.Page).ToList();
            bool serials = incSerials.Checked;
            List<Sensor> sensors = null;
            List<BenchResult> bench = null;
            // ToList gives the worker its own list instead of the one returned by the callback.
            if (incSensors.Checked) { List<Sensor> s = getSensors(); if (s != null) sensors = s.ToList(); }
            if (incBench.Checked) { List<BenchResult> b = getBench(); if (b != null) bench = b.ToList(); }
            // The action buttons stay disabled until the worker posts success or failure, so a
            // second build cannot start over a running one.
            save.Enabled = copy.Enabled = print.Enabled = false; bar.Visible = true; bar.Maximum = Math.Max(1, pages.Count); bar.Value = 0;
            Thread t = new Thread(delegate() {
                try {
                    Settings.SerialOverride = serials;
                    List<KeyValuePair<PageDef, RowList>> sections = new List<KeyValuePair<PageDef, RowList>>();
                    int idx = 0;
                    foreach (PageDef p in pages) {
                        idx++;
                        // n captures this iteration's value, because the BeginInvoke delegate runs
                        // later, when idx may already have advanced.
                        int n = idx;
                        UI(delegate { status.Text = "Collecting " + p.Title + "..."; bar.Value = Math.Min(bar.Maximum, n); });
                        RowList rows = serials == Settings.Current.ShowSerials ? getCached(p) : null;
                        // When a page's Build throws, it contributes an empty section instead of
                        // aborting the whole report.
                        if (rows == null) { try { rows = p.Build(); } catch { rows = new RowList(); } }
                        sections.Add(new KeyValuePair<PageDef, RowList>(p, rows));
                    }
                    // Report.Text runs unconditionally because copy and text saves need it, and
                    // html stays null when not requested.
                    string html = wantHtml ? Report.Html(sections, sensors, bench) : null;
                    string text = Report.Text(sections, sensors, bench);
                    UI(delegate {
                        bar.Visible = false; status.Text = string.Empty; save.Enabled = copy.Enabled = print.Enabled = true;
                        done(html, text);
                    });
                } catch (Exception ex) { string msg = ex.Message; UI(delegate { bar.Visible = false; status.Text = "Could not create the report: " + msg; save.Enabled = copy.Enabled = print.Enabled = true; }); }
                finally { Settings.SerialOverride = null; }
            });
            // As a background thread it will not keep the process alive, and the STA apartment
            // must be set before Start.
            t.IsBackground = true; t.SetApartmentState(ApartmentState.STA); t.Start();
        }

        /// <summary>
        /// Posts asynchronously to the form thread. Calls after disposal are skipped, and invoke
        /// errors are ignored, so late updates from the worker are simply dropped.
        /// </summary>
        void UI(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch { } }

        void PrintHtml(string html) {
            // The hidden browser is parented to the form so it stays alive until loading finishes,
            // and each print adds another one.
            WebBrowser wb = new WebBrowser { ScriptErrorsSuppressed = true, Visible = false };
            Controls.Add(wb);
            wb.DocumentCompleted += delegate { try { wb.ShowPrintDialog(); } catch { } };
            // The handler is attached before DocumentText is assigned, so the print dialog opens
            // once the HTML has loaded.
            wb.DocumentText = html;
        }
    }
}
