using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace MelriVan
{
    // "Check now" in Settings: asks the update server for the newest version and says so when this copy is
    // current or the check failed; otherwise shows the new version with its notes and offers Install, Skip
    // this version, or Later. Install downloads, checks and swaps in the new exe (Updater.Install) behind a
    // progress window with Cancel, then MelriVan closes so the new version can start.
    public static class UpdateCheck
    {
        const string Title = "MelriVan - Updates";

        public static void Run(IWin32Window owner)
        {
            UpdateInfo u;
            try { u = (UpdateInfo)Working.Run(owner, "Asking the update server for the newest version...", null, (p, ct) => Updater.Check()); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "The update check didn't work.\r\n\r\n" + ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Settings.Current.LastUpdateCheck = DateTime.Now;
            Settings.Current.Save();
            if (!Updater.IsNewer(u))
            {
                MessageBox.Show(owner, "You have the newest version of MelriVan (" + Program.Version + ").", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Offer(owner, u);
        }

        /// <summary>The offer of a newer version found by a check (here, or the start-up check's bar), and its install.</summary>
        public static void Offer(IWin32Window owner, UpdateInfo u)
        {
            DialogResult choice;
            using (var offer = new OfferForm(u)) choice = offer.ShowDialog(owner);
            if (choice == DialogResult.Ignore) { Settings.Current.SkippedVersion = u.VersionText; Settings.Current.Save(); }
            if (choice != DialogResult.OK) return;

            var cancel = new CancellationTokenSource();
            string err;
            try { err = (string)Working.Run(owner, "Downloading MelriVan " + u.VersionText + "...", cancel, (p, ct) => Updater.Install(u, p, ct)); }
            catch (Exception ex) { err = ex.Message; }
            if (err == null)
            {
                // Installed: the new copy has been started and waits for this process to end. Every window is
                // closed first (so each saves what it keeps); then the process ends even when called from inside
                // a dialog's loop, which Mono's Application.Exit alone leaves running.
                var closing = new System.ComponentModel.CancelEventArgs();
                Application.Exit(closing);
                if (!closing.Cancel) Environment.Exit(0);
                return;
            }
            if (!cancel.IsCancellationRequested)
                MessageBox.Show(owner, "MelriVan wasn't updated.\r\n\r\n" + err, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // The new version, when it was published and its notes, with the three choices.
        sealed class OfferForm : Form
        {
            public OfferForm(UpdateInfo u)
            {
                Text = Title;
                Icon = Program.AppIcon;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = MaximizeBox = false;
                ShowInTaskbar = false;
                Font = new Font("Segoe UI", Settings.Current.FontSize);
                ClientSize = new Size(Dpi.S(520), Dpi.S(340));
                var tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300, Active = Settings.Current.ShowTooltips };

                var header = new Label
                {
                    Dock = DockStyle.Top, Tag = "header",
                    Padding = new Padding(Dpi.S(16), Dpi.S(12), Dpi.S(16), 0),
                    Font = new Font("Segoe UI", Settings.Current.FontSize + 1),
                    Text = "MelriVan " + u.VersionText + " is available\r\nYou have version " + Program.Version +
                           (u.Published > DateTime.MinValue ? "; the new one was published " + u.Published.ToString("d MMMM yyyy") : "") + "."
                };
                // As tall as its text, which wraps onto a third line with a larger font or a long month.
                header.Height = header.Padding.Vertical + Dpi.S(10) + TextRenderer.MeasureText(header.Text, header.Font,
                    new Size(ClientSize.Width - header.Padding.Horizontal, 0), TextFormatFlags.WordBreak).Height;
                var notes = new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Text = string.IsNullOrWhiteSpace(u.Notes) ? "No notes were published with this version."
                                                              : u.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n")
                };
                var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.S(14), Dpi.S(10), Dpi.S(14), Dpi.S(6)) };
                middle.Controls.Add(notes);

                var bottom = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Tag = "panel",
                    Padding = new Padding(Dpi.S(10), Dpi.S(6), Dpi.S(10), Dpi.S(6))
                };
                var later = Btn(bottom, tip, "Later", DialogResult.Cancel, "Do nothing now. MelriVan offers this version again at its next check.");
                Btn(bottom, tip, "Skip this version", DialogResult.Ignore, "Don't offer " + u.VersionText + " again when MelriVan checks on its own. 'Check now' still shows it.");
                var install = Btn(bottom, tip, "Install", DialogResult.OK,
                    "Download the new version, check it hasn't been damaged or tampered with, and put it in place of this copy.\nMelriVan then closes and starts again as the new version.");
                if (!string.IsNullOrEmpty(u.PageUrl))
                {
                    var more = new LinkLabel { Text = "More about this release", AutoSize = true, Tag = "panel", LinkColor = Theme.Current.Accent, Margin = new Padding(Dpi.S(3), Dpi.S(9), Dpi.S(12), 0) };
                    more.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(u.PageUrl); } catch { } };
                    tip.SetToolTip(more, u.PageUrl);
                    bottom.Controls.Add(more);
                }
                AcceptButton = install;
                CancelButton = later;
                Shown += (s, e) => install.Focus();     // not the notes box, which would select all its text

                // Docking runs from the last-added control: bottom strip, header, then the notes fill the rest.
                Controls.Add(middle);
                Controls.Add(header);
                Controls.Add(bottom);
                Theme.Apply(this);
            }

            static Button Btn(Control parent, ToolTip tip, string text, DialogResult result, string tipText)
            {
                var b = new Button { Text = text, AutoSize = true, DialogResult = result, Margin = new Padding(Dpi.S(3)), Padding = new Padding(Dpi.S(6), Dpi.S(2), Dpi.S(6), Dpi.S(2)) };
                tip.SetToolTip(b, tipText);
                parent.Controls.Add(b);
                return b;
            }
        }

        // A small modal window with a progress bar and Cancel while job runs on a worker thread. Without a
        // CancellationTokenSource, Cancel just stops waiting (the job's result is dropped); with one, Cancel
        // asks the job to stop and the window stays until it has.
        sealed class Working : Form
        {
            readonly Label what;
            readonly ProgressBar bar;
            readonly Button cancel;
            readonly CancellationTokenSource cts;
            readonly Func<Action<int>, CancellationToken, object> job;
            object result;
            Exception error;
            bool done;
            int shown = -1;

            public static object Run(IWin32Window owner, string text, CancellationTokenSource cts, Func<Action<int>, CancellationToken, object> job)
            {
                using (var w = new Working(text, cts, job))
                {
                    w.ShowDialog(owner);
                    if (!w.done) throw new OperationCanceledException();
                    if (w.error != null) ExceptionDispatchInfo.Capture(w.error).Throw();
                    return w.result;
                }
            }

            Working(string text, CancellationTokenSource cts, Func<Action<int>, CancellationToken, object> job)
            {
                this.cts = cts;
                this.job = job;
                Text = Title;
                Icon = Program.AppIcon;
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = MaximizeBox = false;
                ShowInTaskbar = false;
                Font = new Font("Segoe UI", Settings.Current.FontSize);
                ClientSize = new Size(Dpi.S(400), Dpi.S(112));
                Padding = new Padding(Dpi.S(14), Dpi.S(12), Dpi.S(14), Dpi.S(10));

                what = new Label { Dock = DockStyle.Top, Height = Dpi.S(28), Text = text, AutoEllipsis = true };
                bar = new ProgressBar { Dock = DockStyle.Top, Tag = "keep", Height = Dpi.S(18), Style = ProgressBarStyle.Marquee };
                cancel = new Button { Text = "Cancel", Dock = DockStyle.Right, AutoSize = true };
                var row = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(30) };
                cancel.Click += (s, e) => Close();
                row.Controls.Add(cancel);
                CancelButton = cancel;
                Controls.Add(row);
                Controls.Add(bar);
                Controls.Add(what);
                Theme.Apply(this);
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                CancellationToken ct = cts == null ? CancellationToken.None : cts.Token;
                Action<int> progress = p =>
                {
                    // WebClient reports every few kilobytes; only whole-percent changes go to the window.
                    if (p == shown) return;
                    shown = p;
                    Post(() => { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, p)); });
                };
                new Thread(() =>
                {
                    object r = null; Exception x = null;
                    try { r = job(progress, ct); } catch (Exception ex) { x = ex; }
                    Post(() => { result = r; error = x; done = true; Close(); });
                }) { IsBackground = true, Name = "MelriVan update" }.Start();
            }

            // The window may already be gone (an abandoned check), so a late post is dropped.
            void Post(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { } }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                if (!done && cts != null)
                {
                    e.Cancel = true;
                    cts.Cancel();
                    cancel.Enabled = false;
                    what.Text = "Canceling...";
                }
                base.OnFormClosing(e);
            }
        }
    }
}
