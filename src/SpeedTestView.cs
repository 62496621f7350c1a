/*
 * Builds the speed-test page: a top bar with Start and Cancel, a status strip with progress and
 * live Mbps, the results view filling the middle, and the history list at the bottom. Start calls
 * Run, which runs SpeedTest.Run on a background thread. Its progress callbacks and final result
 * are posted back to the UI thread through UI, and Done then shows the rows and reloads the
 * history. The running flag and cts are shared between the UI thread and the worker, and the
 * worker is stopped only through the token. The last finished result is kept so ShowLast can
 * rebuild its rows.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    // The Network Speed Test page: runs SpeedTest.Run on a worker thread with live progress, then
    // shows its rows (diagnosis, results, pings, connection) and the earlier tests on this PC.
    public class SpeedTestView : UserControl
    {
        Button start, cancel;
        ProgressBar progress;
        Label status, live;
        InfoView info;
        ListView history;
        ToolTip tip;
        CancellationTokenSource cts;
        SpeedResult last;
        /// <summary>
        /// Volatile because the worker clears it in its finally block while the UI thread reads it
        /// in Run and through Running.
        /// </summary>
        volatile bool running;

        /// <summary>A row of the results was opened (its Link: another page or an action such as @quic:off).</summary>
        public event Action<InfoRow> RowOpened;

        public bool Running { get { return running; } }

        public SpeedTestView()
        {
            tip = new ToolTip { AutoPopDelay = 30000 };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Tag = "panel",
                Padding = new Padding(Dpi.S(6)), WrapContents = true };
            start = Btn("Start");
            cancel = Btn("Cancel");
            cancel.Enabled = false;
            bar.Controls.AddRange(new Control[] { start, cancel });

            var statusBar = new Panel { Dock = DockStyle.Top, Height = Dpi.S(30), Tag = "panel",
                Padding = new Padding(Dpi.S(8), Dpi.S(4), Dpi.S(8), Dpi.S(4)) };
            // A maximum of 1000 gives steps of a tenth of a percent; the progress callback scales
            // fraction to it, so a fraction of 0.4275 becomes 427.
            progress = new ProgressBar { Dock = DockStyle.Right, Width = Dpi.S(260), Maximum = 1000 };
            live = new Label { Dock = DockStyle.Right, Width = Dpi.S(120), TextAlign = ContentAlignment.MiddleRight,
                Font = new Font(Font, FontStyle.Bold) };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                Text = "Ready. The test takes about half a minute; other downloads running at the same time lower the result." };
            statusBar.Controls.Add(status);
            statusBar.Controls.Add(live);
            statusBar.Controls.Add(progress);

            info = new InfoView { Dock = DockStyle.Fill };
            // Passes rows opened in the results view on to this control's subscribers; the handler
            // is copied to h first, so the null check and the call see the same delegate.
            info.RowOpened += r => { var h = RowOpened; if (h != null) h(r); };

            history = new ListView { Dock = DockStyle.Bottom, Height = Dpi.S(150), View = View.Details,
                FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            foreach (var c in new[] { "Date", "Connection", "Download Mbps", "Upload Mbps", "Internet ping ms", "Wi-Fi network" })
                history.Columns.Add(c, Dpi.S(c == "Date" ? 130 : 110));
            var historyTitle = new Label { Dock = DockStyle.Bottom, Height = Dpi.S(24), Tag = "panel",
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Dpi.S(8), 0, 0, 0),
                Text = "Earlier tests on this PC (newest first)" };

            // Docked controls are laid out from the last one added: the button bar goes at the top
            // with the status strip under it, and the history sits at the bottom with its title
            // above it. The results view fills what is left.
            Controls.Add(info);
            Controls.Add(historyTitle);
            Controls.Add(history);
            Controls.Add(statusBar);
            Controls.Add(bar);

            tip.SetToolTip(start, "Test ping to the router, DNS and internet servers, DNS speed, download and upload speed.\n"
                + "Takes about half a minute and moves a few hundred MB on a fast line. The result is added to the history below.");
            tip.SetToolTip(cancel, "Stop the test. A stopped test is not added to the history.");
            tip.SetToolTip(history, "Earlier results on this PC, so a slow day can be compared with normal. Saved in " + SpeedTest.HistoryFile);

            start.Click += (s, e) => Run();
            cancel.Click += (s, e) =>
            {
                // cts is null until the first run, so Cancel before any test only changes the
                // buttons and text.
                if (cts != null) cts.Cancel();
                cancel.Enabled = false;
                status.Text = "Cancelling - waiting for the current step to end...";
            };

            LoadHistory();
            ApplySettings();
        }

        Button Btn(string t) { return new Button { Text = t, AutoSize = true, Margin = new Padding(3, Dpi.S(3), 3, 3), Padding = new Padding(Dpi.S(6), 2, Dpi.S(6), 2) }; }

        public void ApplySettings()
        {
            Theme.Apply(this);
            info.ApplySettings();
            tip.Active = Settings.Current.ShowTooltips;
        }

        void LoadHistory()
        {
            history.BeginUpdate();
            history.Items.Clear();
            foreach (string[] h in SpeedTest.History(50)) history.Items.Add(new ListViewItem(h));
            history.EndUpdate();
        }

        void Run()
        {
            // Ignores a second Start while a test runs; Start is also disabled until Done
            // re-enables it.
            if (running) return;
            running = true;
            start.Enabled = false;
            cancel.Enabled = true;
            progress.Value = 0;
            live.Text = "";
            cts = new CancellationTokenSource();
            var ct = cts.Token;
            new Thread(() =>
            {
                SpeedResult r = null;
                try
                {
                    r = SpeedTest.Run((phase, fraction, mbps) => UI(() =>
                    {
                        // Drops progress posts that arrive after Cancel, so they don't overwrite
                        // the "Cancelling" status.
                        if (ct.IsCancellationRequested) return;
                        status.Text = phase + "...";
                        // Clamped because ProgressBar.Value rejects values outside 0..Maximum; a
                        // fraction of 1.02 gives 1020, which is stored as 1000.
                        progress.Value = Math.Max(0, Math.Min(1000, (int)(fraction * 1000)));
                        // A negative mbps clears the live reading instead of showing a number.
                        live.Text = mbps >= 0 ? mbps.ToString("0.0") + " Mbps" : "";
                    }), ct);
                }
                catch (Exception ex) { r = new SpeedResult { Error = ex.Message }; }
                finally
                {
                    // The finally block runs whether SpeedTest.Run returns or throws, so running
                    // always clears and Done is always posted; after an exception, r holds a
                    // result carrying only the error message.
                    running = false;
                    UI(() => Done(r));
                }
            }) { IsBackground = true, Name = "SpeedTest" }.Start();
        }

        void Done(SpeedResult r)
        {
            start.Enabled = true;
            cancel.Enabled = false;
            progress.Value = 0;
            live.Text = "";
            // A cancelled run keeps the rows of the last finished test on screen; SpeedTest saved
            // nothing for it.
            if (r == null || r.Cancelled) { status.Text = "Cancelled. Nothing was added to the history."; return; }
            // last is replaced only by a run that wasn't cancelled, which is the result ShowLast
            // redraws.
            info.SetRows(SpeedTest.Rows(last = r));
            // A speed below zero shows as "-"; for example, 93.456 shows as "93.5" and -1 shows as
            // "-".
            status.Text = r.Error != null ? "Finished with a problem: " + r.Error
                : "Done: " + (r.DownMbps < 0 ? "-" : r.DownMbps.ToString("0.0")) + " Mbps down, "
                  + (r.UpMbps < 0 ? "-" : r.UpMbps.ToString("0.0")) + " Mbps up.";
            // Reloaded after every run that isn't cancelled, so a new entry from the finished test
            // appears at the top of the list.
            LoadHistory();
        }

        /// <summary>The last test's rows again, read anew after a change they show (the browsers' QUIC policy).</summary>
        public void ShowLast()
        {
            // Does nothing until a test has finished; SpeedTest.Rows is called again rather than
            // reusing the old rows, so the rows are read afresh.
            if (last != null) info.SetRows(SpeedTest.Rows(last));
        }

        /// <summary>Posted to the UI thread; dropped once the control is gone.</summary>
        void UI(Action a) { try { if (IsDisposed || !IsHandleCreated) return; BeginInvoke(a); } catch { } }

        /// <summary>Cancels a running test (the worker is a background thread and ends with its current step).</summary>
        public void Shutdown()
        {
            if (cts != null) cts.Cancel();
        }
    }
}
