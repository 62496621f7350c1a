/*
 * Runs the main window: a ribbon of commands, a page tree built from Pages.All, a column of views,
 * and a status bar. Choosing a page goes through ShowPage. ShowPage hides the other views, creates
 * the page's view on first use, and either shows a page that has no Build at once or shows its
 * rows. Those rows come from the cache or from a background thread whose result is posted back
 * through UI. The cache, the current page and a build generation counter tie these steps together:
 * a late build is kept for later but cannot replace a newer page. Links in rows pass through
 * OpenLink, which runs actions, opens files and addresses, or moves to another page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>
    /// The main window: the ribbon on top, the page list (Pages.All by category) with the machine
    /// panel on the left, the core meter down the right edge, and the current page in between.
    /// Row pages are built off the UI thread under the loading overlay and kept until refreshed.
    /// </summary>
    public class MainForm : Form
    {
        readonly TreeView nav;
        readonly Panel content;
        readonly LoadingOverlay overlay;
        readonly InfoView info;
        readonly Ribbon ribbon;
        readonly TextBox findBox;
        readonly MachinePanel machine;
        readonly MeterPanel meter;
        readonly StatusStrip statusBar;
        readonly ToolStripStatusLabel statusText;
        readonly Panel updateBar;
        readonly Label updateText;
        UpdateInfo offered;
        /// <summary>
        /// Built rows by page key. Each entry lasts until Rebuild removes it or a settings change
        /// clears the cache. The lock is needed because CachedOrBuild reads the cache from the
        /// report's worker thread.
        /// </summary>
        readonly Dictionary<string, RowList> cache = new Dictionary<string, RowList>();
        /// <summary>
        /// Each of these views stays null until ViewFor first needs it, which is why every use of
        /// one checks for null.
        /// </summary>
        DashboardView dashboard;
        SensorView sensors;
        BenchView bench;
        SpeedTestView speedTest;
        MemTestView memTest;
        PageDef current;
        /// <summary>
        /// Goes up by one for each build that starts. A finished build only reaches the screen if
        /// the number it captured still matches. For example, build 3 starts and then F5 starts
        /// build 4. When build 3 finishes, its rows are cached, but 3 is not 4, so the screen waits
        /// for build 4.
        /// </summary>
        int buildGen;
        /// <summary>
        /// True while SelectNode changes the selection from code, so that AfterSelect does not call
        /// ShowPage a second time.
        /// </summary>
        bool navigating;

        public PageDef CurrentPage { get { return current; } }
        public InfoView Info { get { return info; } }
        /// <summary>Raised on the UI thread when a page has been shown (after a build, when it was built).</summary>
        public event Action<PageDef> PageShown;

        public MainForm()
        {
            Text = "MelriVan - System Information";
            Icon = Program.AppIcon;
            Font = new Font("Segoe UI", Settings.Current.FontSize);
            Size = new Size(Dpi.S(1280), Dpi.S(820));
            MinimumSize = new Size(Dpi.S(800), Dpi.S(500));
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            findBox = new TextBox { Width = Dpi.S(170) };
            // SuppressKeyPress stops Enter from reaching the text box itself, so pressing it only
            // runs the search.
            findBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindNext(); } };
            // The dashboard filters as the user types. Other pages search only on Enter or Find
            // next.
            findBox.TextChanged += delegate { if (dashboard != null && dashboard.Visible) dashboard.SetFilter(findBox.Text); };
            ribbon = new Ribbon(BuildTabs());

            nav = new TreeView { Dock = DockStyle.Fill, HideSelection = true, FullRowSelect = true, ShowLines = false, ItemHeight = Dpi.S(22), BorderStyle = BorderStyle.None, Font = Font };
            var tips = new ToolTip { AutoPopDelay = 30000 };
            // A new group starts whenever a page's category differs from the previous page's
            // category, so pages of one category must be next to each other in Pages.All.
            // Categories A, A, B, A give three groups: A, B, A. A page with no category goes at
            // the top level and leaves the current group open.
            TreeNode group = null;
            foreach (PageDef p in Pages.All)
            {
                var node = new TreeNode(p.Title) { Tag = p, ToolTipText = p.Tip };
                if (string.IsNullOrEmpty(p.Category)) { nav.Nodes.Add(node); continue; }
                if (group == null || group.Text != p.Category) { group = new TreeNode(p.Category); nav.Nodes.Add(group); }
                group.Nodes.Add(node);
            }
            nav.ShowNodeToolTips = true;
            nav.ExpandAll();
            // MarkSelected runs on every selection, including ones made from code. Group nodes
            // have no PageDef tag, so clicking one never opens a page.
            nav.AfterSelect += (s, e) => { MarkSelected(); var p = e.Node.Tag as PageDef; if (p != null && !navigating) ShowPage(p, null, false); };

            machine = new MachinePanel();
            machine.Copied += text => Say(text);
            var left = new Panel { Dock = DockStyle.Left, Width = Dpi.S(240) };
            left.Controls.Add(nav);
            left.Controls.Add(machine);
            var split = new Splitter { Dock = DockStyle.Left, Width = Dpi.S(3) };

            meter = new MeterPanel();
            content = new Panel { Dock = DockStyle.Fill };
            // One InfoView is shared by every page whose kind has no view of its own.
            info = new InfoView { Dock = DockStyle.Fill, Visible = false };
            info.RowOpened += OpenRow;
            overlay = new LoadingOverlay { Dock = DockStyle.Fill };
            // The overlay is added first. Add later raises it above each new view so that it
            // covers whichever view is loading.
            content.Controls.Add(overlay);
            content.Controls.Add(info);

            statusBar = new StatusStrip();
            statusText = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = Native.IsAdmin ? "Running as Administrator" : "Not running as Administrator - some details need it" };
            statusBar.Items.Add(statusText);

            // The start-up update check's bar, under the ribbon: nothing is downloaded until Update now.
            updateText = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false };
            var updateNow = new Button { Text = "Update now", AutoSize = true, Dock = DockStyle.Right };
            var updateClose = new Button { Text = "Close", AutoSize = true, Dock = DockStyle.Right };
            // offered is always set by OfferUpdate before this bar becomes visible.
            updateNow.Click += delegate { updateBar.Visible = false; UpdateCheck.Offer(this, offered); };
            updateClose.Click += delegate { updateBar.Visible = false; };
            updateBar = new Panel { Dock = DockStyle.Top, Height = Dpi.S(36), Tag = "panel", Visible = false, Padding = new Padding(Dpi.S(10), Dpi.S(4), Dpi.S(10), Dpi.S(4)) };
            updateBar.Controls.Add(updateText);
            updateBar.Controls.Add(updateNow);
            updateBar.Controls.Add(updateClose);

            // Docked controls added last take their edge first: the ribbon and status bar span the
            // whole width, then the left panel and the meter, and the page fills the rest.
            Controls.Add(content);
            Controls.Add(meter);
            Controls.Add(split);
            Controls.Add(left);
            Controls.Add(statusBar);
            Controls.Add(updateBar);
            Controls.Add(ribbon);

            // The handler is removed again in OnFormClosing so that settings changes stop reaching
            // a closing window.
            Settings.Changed += OnSettingsChanged;
            ApplySettings();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Program.CloseSplash();
            StartLog.Write("main window shown");
            Navigate(Settings.Current.StartPage, null);
            if (Settings.Current.ShowAlerts) Alerts.StartWatching();
            // One snapshot a run feeds the Changes page; it's saved once the window is up.
            if (Settings.Current.AutoSnapshot) new Thread(Snapshot.AutoSave) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "MelriVan snapshot" }.Start();
            // The callback may arrive on another thread. UI posts it to the window's thread, or
            // drops it if the window is already gone.
            Updater.AutoCheck(u => UI(() => OfferUpdate(u)));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops the live work of each view that was actually created. Views never opened are
            // still null and are skipped.
            base.OnFormClosing(e);
            Settings.Changed -= OnSettingsChanged;
            Alerts.StopWatching();
            if (sensors != null) sensors.Deactivate();
            if (dashboard != null) dashboard.Deactivate();
            if (bench != null) bench.Shutdown();
            if (speedTest != null) speedTest.Shutdown();
            if (memTest != null) memTest.Shutdown();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting Size in the constructor raises OnResize before meter is assigned, hence the
            // null check.
            if (meter != null) meter.UpdateRunning();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets these shortcuts work whichever control has the focus.
            if (e.KeyCode == Keys.F5) { RefreshPage(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.F) { findBox.Focus(); findBox.SelectAll(); e.Handled = true; }
        }

        List<RibbonTab> BuildTabs()
        {
            var home = new RibbonTab("Home");
            // These enable tests read current. ShowPage and OnPageShown call ribbon.RefreshState
            // after current changes so the tests are checked again.
            home.Group("Page")
                .Large("Refresh", "refresh", RefreshPage, "Collect this page again (F5).", () => current != null && current.Kind == PageKind.Info)
                .Small("Copy page", "copy", CopyPage, "Copy everything on this page as text, ready to paste into an email or ticket.", () => current != null && current.Kind == PageKind.Info)
                .Small("Find next", "find", FindNext, "Find the text typed beside this on the page (Enter or Ctrl+F).")
                .Host(findBox, 170);
            home.Group("Report")
                .Large("Save report", "report", ShowReport, "Save, print or copy a report of the pages you choose (.html or .txt).")
                .Large("Share", "share", () => { using (var f = new ShareForm()) f.ShowDialog(this); }, "Tell a colleague about MelriVan.");
            home.Group("Tools")
                .Large("Core meter", "cores", HwDraw.OpenMeter, "A small always-on-top window with the load of every processor core.")
                .Large("Settings", "settings", ShowSettings, "Theme, units, tooltips, start page, alerts, updates and more.");
            home.Group("MelriVan")
                .Small("Run as Administrator", "shield", RunAsAdmin, "Restart MelriVan with administrator rights: some details (TPM, BitLocker, print history, security logs) need them.", null, null, () => !Native.IsAdmin)
                .Small("Check for updates", "update", () => UpdateCheck.Run(this), "See whether a newer version of MelriVan is available, and install it.");
            var view = new RibbonTab("View");
            view.Group("Panels")
                .Large("Core meter", "cores", ToggleMeter, "Show or hide the core meter down the right edge of the window.", null, () => Settings.Current.ShowCoreMeter);
            return new List<RibbonTab> { home, view };
        }

        // ---------------------------------------------------------------- pages

        /// <summary>Opens the page with this key (Pages.Find falls back to the Summary), finding text there.</summary>
        public void Navigate(string key, string find)
        {
            ShowPage(Pages.Find(key), find, false);
        }

        /// <summary>
        /// Searches only two levels, top-level nodes and the pages inside groups, which matches how
        /// the constructor builds the tree. If the page is not in the tree, the selection stays as
        /// it was.
        /// </summary>
        void SelectNode(PageDef p)
        {
            navigating = true;
            try
            {
                foreach (TreeNode n in nav.Nodes)
                {
                    if (n.Tag == p) { nav.SelectedNode = n; return; }
                    foreach (TreeNode c in n.Nodes) if (c.Tag == p) { nav.SelectedNode = c; return; }
                }
            }
            finally { navigating = false; }
        }

        void ShowPage(PageDef p, string find, bool rebuild)
        {
            // Leaving for a different page stops live views and clears the find text. Opening the
            // same page again keeps both.
            if (current != null && current != p) { Leave(current); findBox.Text = string.Empty; }
            current = p;
            SelectNode(p);
            Text = "MelriVan - " + p.Title;
            Control view = ViewFor(p);
            // Hides every view except the overlay and the one being shown, which means only one
            // view can be visible at a time.
            foreach (Control c in content.Controls) if (c != overlay && c != view) c.Visible = false;
            view.Visible = true;
            if (p.Kind == PageKind.Sensors) sensors.Activate();
            ribbon.RefreshState();
            // Pages with no Build, such as the test and sensor views, manage their own content and
            // are shown at once.
            if (p.Build == null) { overlay.Visible = false; OnPageShown(p); return; }

            RowList rows;
            bool cached;
            lock (cache) cached = cache.TryGetValue(p.Key, out rows);
            // A cached page is shown again without collecting, unless rebuild was asked for, as F5
            // and Rebuild do.
            if (!rebuild && cached) { SetRows(p, rows, find); return; }
            int gen = ++buildGen;
            overlay.Begin(p.Title, "Collecting" + (p.Slow ? " - this page takes a few seconds" : "") + "...");
            var t = new Thread(() =>
            {
                RowList built;
                // If a build fails, it still yields a one-row page marked Bad. That page is cached
                // and shown like any other result.
                try { built = p.Build(); }
                catch (Exception ex)
                {
                    StartLog.Write("page '" + p.Key + "' failed: " + ex.Message);
                    built = new RowList();
                    built.G("Problem");
                    built.Add("This page couldn't be collected", ex.Message, Status.Bad);
                }
                UI(() =>
                {
                    // The rows are cached even when they arrive too late to be shown, so the next
                    // visit to the page opens it from the cache.
                    lock (cache) cache[p.Key] = built;
                    // The result is dropped if a newer build has started or the user has moved to
                    // another page.
                    if (gen != buildGen || current != p) return;
                    SetRows(p, built, find);
                    overlay.End(view);
                });
            }) { IsBackground = true, Name = "MelriVan page " + p.Key };
            // The worker runs in a single-threaded apartment, the same apartment model as the UI
            // thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        Control ViewFor(PageDef p)
        {
            // The summary page is matched by key before kind, so it always gets the dashboard
            // whatever its kind is.
            if (p.Key == "summary")
            {
                if (dashboard == null)
                {
                    dashboard = new DashboardView { Dock = DockStyle.Fill, Visible = false };
                    dashboard.LinkClicked += OpenRow;
                    dashboard.PageClicked += key => OpenLink(key, null);
                    Add(dashboard);
                }
                return dashboard;
            }
            switch (p.Kind)
            {
                case PageKind.Sensors:
                    if (sensors == null) { sensors = new SensorView { Dock = DockStyle.Fill, Visible = false }; Add(sensors); }
                    return sensors;
                case PageKind.Benchmark:
                    // The benchmark view loads its stored results once, when it is first created,
                    // and again on each RefreshPage.
                    if (bench == null) { bench = new BenchView { Dock = DockStyle.Fill, Visible = false }; Add(bench); bench.RefreshResults(); }
                    return bench;
                case PageKind.SpeedTest:
                    if (speedTest == null) { speedTest = new SpeedTestView { Dock = DockStyle.Fill, Visible = false }; speedTest.RowOpened += OpenRow; Add(speedTest); }
                    return speedTest;
                case PageKind.MemTest:
                    if (memTest == null) { memTest = new MemTestView { Dock = DockStyle.Fill, Visible = false }; Add(memTest); }
                    return memTest;
                default:
                    return info;
            }
        }

        void Add(Control view)
        {
            content.Controls.Add(view);
            // The new view goes to the front, then the overlay goes back above it, so loading
            // still covers every view.
            view.BringToFront();
            overlay.BringToFront();
        }

        void Leave(PageDef p)
        {
            if (p.Kind == PageKind.Sensors && sensors != null) sensors.Deactivate();
            if (p.Key == "summary" && dashboard != null) dashboard.Deactivate();
        }

        void SetRows(PageDef p, RowList rows, string find)
        {
            // The dashboard filters by whatever is in the find box. Other pages search once for
            // the requested find text and ignore the box.
            if (p.Key == "summary") { dashboard.SetRows(rows); dashboard.SetFilter(findBox.Text); }
            else
            {
                info.SetRows(rows);
                if (!string.IsNullOrEmpty(find)) info.Find(find);
            }
            OnPageShown(p);
        }

        void OnPageShown(PageDef p)
        {
            ribbon.RefreshState();
            // Copying the event to a local first means a handler removed between the test and the
            // call cannot cause a null call.
            var h = PageShown;
            if (h != null) h(p);
        }

        public void RefreshPage()
        {
            if (current == null) return;
            // The benchmark page has no Build; for it, refreshing means reloading its saved
            // results.
            if (current.Kind == PageKind.Benchmark && bench != null) { bench.RefreshResults(); return; }
            if (current.Build != null) ShowPage(current, null, true);
        }

        void Rebuild(string key)
        {
            // The entry is removed first, so that Navigate to a page that is not on screen must
            // collect it again. An unknown key falls back to the Summary through Pages.Find.
            lock (cache) cache.Remove(key);
            if (current != null && current.Key == key) ShowPage(current, null, true);
            else Navigate(key, null);
        }

        void CopyPage()
        {
            if (current == null || current.Kind != PageKind.Info) return;
            string text = current.Title + "\r\n" + info.CopyText(false);
            // Any error from the clipboard, for example while another program holds it, is ignored
            // and no status is shown.
            try { Clipboard.SetText(text); Say("Copied the " + current.Title + " page."); } catch { }
        }

        void FindNext()
        {
            string text = findBox.Text.Trim();
            if (text.Length == 0 || current == null) return;
            if (current.Key == "summary") { dashboard.SetFilter(text); return; }
            // Pages other than the summary and Info pages ignore Find.
            if (current.Kind == PageKind.Info && !info.Find(text)) Say("\"" + text + "\" isn't on this page.");
        }

        // ---------------------------------------------------------------- rows and links

        /// <summary>A row was opened: its finding, its list of details, or its link.</summary>
        public void OpenRow(InfoRow r)
        {
            if (r == null) return;
            // Checked in this order: an event finding opens its own dialog, other details open a
            // list, and only a row without details follows its link.
            var f = r.Details as EvFinding;
            if (f != null) { using (var d = new EventDetailsForm(f)) d.ShowDialog(this); return; }
            if (r.Details != null) { ShowDetails(r.Name, r.Details); return; }
            if (!string.IsNullOrEmpty(r.Link)) OpenLink(r.Link, r.LinkFind);
        }

        /// <summary>
        /// A link is an action (@...), a web address or file to open, or the key of another page.
        /// </summary>
        public void OpenLink(string link, string find)
        {
            if (string.IsNullOrEmpty(link)) return;
            string err = null;
            if (link == "@admin") RunAsAdmin();
            else if (link == "@settings") ShowSettings();
            else if (link == "@printlog")
            {
                err = PrintHistory.EnableLog();
                // After the log is enabled, the page on screen is collected again, or the printers
                // page when there is no current page.
                if (err == null) Rebuild(current != null ? current.Key : "printers");
            }
            else if (link.StartsWith("@run:")) Start(link.Substring(5));
            else if (link == "@sgreport")
            {
                try
                {
                    // The file is named after the machine and today's date in the temp folder, so
                    // a second report on the same day overwrites the first.
                    string file = Path.Combine(Path.GetTempPath(), "MelriVan Safeguards " + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd") + ".html");
                    File.WriteAllText(file, Safeguards.Html(Safeguards.Run()));
                    Say("Safeguards report saved: " + file);
                    Start(file);
                }
                catch (Exception ex) { err = "Couldn't create the Safeguards report: " + ex.Message; }
            }
            else if (link.StartsWith("@snap:"))
            {
                // "@snap:" on its own clears the comparison. "@snap:x" compares with x.
                Snapshot.CompareWith = link.Length > 6 ? link.Substring(6) : null;
                Rebuild("changes");
            }
            else if (link.StartsWith("@quic:"))
            {
                // Only the exact link "@quic:off" passes true. Any other "@quic:" suffix passes
                // false.
                err = QuicTest.SetPolicy(link == "@quic:off");
                // The speed-test page has no Build: its view shows its last result's rows again.
                if (err == null && current != null) { if (current.Kind == PageKind.SpeedTest) speedTest.ShowLast(); else Rebuild(current.Key); }
            }
            else if (link.Contains("://") || link.Contains(":\\")) Start(link);
            else Navigate(link, find);
            if (err != null) MessageBox.Show(this, err, "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void Start(string what)
        {
            // Shell execution opens addresses, documents and folders in their associated programs.
            // A failure is shown in a message and does not throw.
            try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Couldn't open " + what + ":\r\n" + ex.Message, "MelriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>A row's Details: a list of objects, one line each, with their public fields and properties as columns.</summary>
        void ShowDetails(string title, object details)
        {
            var items = details as IEnumerable;
            // A string is itself enumerable, so it is excluded here; otherwise "abc" would become
            // three rows, one for each character. Any other value that is not a list becomes a
            // list of one.
            var list = items == null || details is string ? new List<object> { details } : items.Cast<object>().ToList();
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            // The columns come from the first non-null item's public fields and properties.
            // Indexers are left out because reading them needs arguments.
            var first = list.FirstOrDefault(o => o != null);
            var members = first == null ? new List<MemberInfo>() : first.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m is FieldInfo || (m is PropertyInfo && ((PropertyInfo)m).GetIndexParameters().Length == 0)).ToList();
            // Strings and types with no readable members get a single column named after the
            // title.
            if (members.Count == 0 || first is string) lv.Columns.Add(title, Dpi.S(600));
            else foreach (var m in members) lv.Columns.Add(m.Name, Dpi.S(140));
            foreach (var o in list)
            {
                if (o == null) continue;
                if (members.Count == 0 || o is string) { lv.Items.Add(o.ToString()); continue; }
                // A value that cannot be read becomes an empty cell. This includes a later item
                // whose type does not have the first item's members.
                var vals = members.Select(m => { try { return Convert.ToString(m is FieldInfo ? ((FieldInfo)m).GetValue(o) : ((PropertyInfo)m).GetValue(o, null)); } catch { return ""; } }).ToArray();
                lv.Items.Add(new ListViewItem(vals));
            }
            using (var f = new Form { Text = title, Icon = Program.AppIcon, Size = new Size(Dpi.S(800), Dpi.S(450)), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, Font = Font })
            {
                f.Controls.Add(lv);
                Theme.Apply(f);
                f.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------- commands

        void ShowReport()
        {
            using (var f = new ReportForm(CachedOrBuild, () => sensors != null ? sensors.Current : null, () => bench != null ? bench.ThisRun : null))
                f.ShowDialog(this);
        }

        /// <summary>For the report: the rows already on screen, else built now (called off the UI thread).</summary>
        RowList CachedOrBuild(PageDef p)
        {
            RowList rows;
            // On a cache miss the page is built on the caller's thread and is not stored. Any
            // exception from Build reaches the caller.
            lock (cache) if (cache.TryGetValue(p.Key, out rows)) return rows;
            return p.Build();
        }

        void ShowSettings()
        {
            using (var f = new SettingsForm()) f.ShowDialog(this);
        }

        void RunAsAdmin()
        {
            try
            {
                // The elevated copy waits for this one to close (Updater.StartupHousekeeping), and so for its single-instance claim.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--wait-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = true, Verb = "runas" });
                // This window closes only after the elevated copy has been started.
                Close();
            }
            catch (Exception ex) { Say("Couldn't restart as Administrator: " + ex.Message); }
        }

        /// <summary>The right-edge core meter on or off, kept in the settings; applying them shows or hides it.</summary>
        void ToggleMeter()
        {
            Settings.Current.ShowCoreMeter = !Settings.Current.ShowCoreMeter;
            Settings.Apply();
        }

        /// <summary>The start-up check found a newer version: the bar under the ribbon names it.</summary>
        void OfferUpdate(UpdateInfo u)
        {
            offered = u;
            updateText.Text = "MelriVan " + u.VersionText + " is available - you have " + Program.Version + ". Nothing is downloaded until you click Update now.";
            updateBar.Visible = true;
        }

        /// <summary>Theme, font and tooltips for the window and every view it has made.</summary>
        void ApplySettings()
        {
            // A new Font object is created on every settings change so that a changed size takes
            // effect.
            Font = new Font("Segoe UI", Settings.Current.FontSize);
            Theme.Apply(this);
            MarkSelected();
            info.ApplySettings();
            ribbon.ApplySettings();
            machine.ApplySettings();
            meter.ApplySettings();
            if (dashboard != null) dashboard.ApplySettings();
            if (sensors != null) sensors.ApplySettings();
            if (bench != null) bench.ApplySettings();
            if (speedTest != null) speedTest.ApplySettings();
            if (memTest != null) memTest.ApplySettings();
        }

        /// <summary>The open page stays marked in the list, in the theme's accent, when the list hasn't the focus.</summary>
        void MarkSelected()
        {
            // Covers the same two tree levels as SelectNode. Color.Empty returns the other nodes
            // to the inherited colour.
            foreach (TreeNode n in nav.Nodes)
                foreach (TreeNode c in new[] { n }.Concat(n.Nodes.Cast<TreeNode>()))
                    c.ForeColor = c == nav.SelectedNode ? Theme.Current.Accent : Color.Empty;
        }

        void OnSettingsChanged(object sender, EventArgs e)
        {
            // The work is always posted to the window's thread, so it runs after the handler
            // returns even when it was raised on that thread.
            UI(() =>
            {
                ApplySettings();
                if (Settings.Current.ShowAlerts) Alerts.StartWatching(); else Alerts.StopWatching();
                // Serials and units are written into the rows, so other pages are collected again when next opened.
                lock (cache) { cache.Clear(); if (current != null && current.Build != null && info.Rows != null && ViewFor(current) == info) cache[current.Key] = info.Rows; }
            });
        }

        /// <summary>
        /// The message stays in the status bar until the next call replaces it.
        /// </summary>
        public void Say(string text) { statusText.Text = text; }

        /// <summary>
        /// BeginInvoke queues the action and returns at once. Nothing runs before the window's
        /// handle exists or after it is disposed. An exception from a handle that is lost between
        /// the check and the call is swallowed, and the action is silently lost.
        /// </summary>
        void UI(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }
    }
}
