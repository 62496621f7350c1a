using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelriVan
{
    // A small floating window of per-core load meters, placed near the top-right corner, with an
    // always-on-top toggle so it can stay visible over other programs. The core rows are drawn by
    // HwDraw; this form only owns the window chrome.
    public class CoreMeterForm : Form
    {
        readonly Panel canvas;
        readonly CheckBox onTop;
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400 };
        readonly List<KeyValuePair<Rectangle, string>> tips = new List<KeyValuePair<Rectangle, string>>();
        string tipShown;
        Font fRow, fRowBold;

        public CoreMeterForm()
        {
            // The title uses the short processor name, or the machine name when the registry has
            // none.
            Text = "Core Meter - " + CpuShortName();
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // manual placement - the location is computed below from the working area.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;
            Icon = Program.AppIcon;

            onTop = new CheckBox { Text = "Always on top", Dock = DockStyle.Bottom, Height = Dpi.S(26), Padding = new Padding(Dpi.S(8), 0, 0, 0), Checked = true };
            // TopMost follows the checkbox. Both start out true, so the window opens in front of
            // other programs.
            onTop.CheckedChanged += (s, e) => { TopMost = onTop.Checked; };
            tip.SetToolTip(onTop, "Keep this window in front of other programs, so you can watch the cores while you run something else.");
            TopMost = true;

            canvas = new DoubleBufferedPanel { Dock = DockStyle.Fill };
            canvas.Paint += PaintRows;
            // per-core tooltips: the text of whichever row region the mouse is over.
            canvas.MouseMove += (s, e) => {
                string t = null;
                foreach (var hit in tips) if (hit.Key.Contains(e.Location)) { t = hit.Value; break; }
                // The tooltip is only reset when the hovered row changes, so the popup does not
                // restart on every mouse move.
                if (t == tipShown) return;
                tipShown = t;
                // When tooltips are turned off in settings, or the pointer is over no row, the
                // tooltip is cleared.
                tip.SetToolTip(canvas, Settings.Current.ShowTooltips && t != null ? InfoView.Wrap(t, 80) : null);
            };
            // The fill panel is added before the bottom-docked checkbox. Windows Forms docks the
            // last-added control first, so the checkbox takes the bottom strip and the canvas
            // fills the rest.
            Controls.Add(canvas);
            Controls.Add(onTop);
            ApplySettings();

            CoreSampler.Start();
            CoreSampler.Updated += OnSample;

            // Room for every core plus one extra row, and never fewer than 4 rows. The height is
            // capped at 85% of the working area.
            int n = Math.Max(4, CoreSampler.Cores.Count + 1);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Dpi.S(330), Math.Min(wa.Height * 85 / 100, n * Dpi.S(20) + Dpi.S(20) + onTop.Height));
            // near the top-right corner of the primary screen.
            Location = new Point(wa.Right - Width - Dpi.S(20), wa.Top + Dpi.S(80));
        }

        // The processor name from the registry with "(R)"/"(TM)" removed and spaces collapsed;
        // MachineName is the fallback if the registry string isn't there.
        internal static string CpuShortName()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    string brand = k == null ? null : k.GetValue("ProcessorNameString") as string;
                    if (!string.IsNullOrEmpty(brand))
                        return Regex.Replace(brand.Replace("(R)", string.Empty).Replace("(TM)", string.Empty), @"\s+", " ").Trim();
                }
            }
            catch { /* registry not readable - fall through to the machine name */ }
            return Environment.MachineName;
        }

        void OnSample()
        {
            // Sampler updates can come from another thread, so the repaint is marshalled to the UI
            // thread. An exception while the handle is being torn down is ignored.
            try { if (IsHandleCreated) BeginInvoke(new Action(canvas.Invalidate)); } catch { }
        }

        public void ApplySettings()
        {
            // apply the theme and the global font size.
            if (fRow != null) { fRow.Dispose(); fRowBold.Dispose(); }
            // The old fonts are disposed before they are replaced, so applying settings again does
            // not leak GDI handles.
            fRow = new Font("Segoe UI", Settings.Current.FontSize);
            fRowBold = new Font("Segoe UI Semibold", Settings.Current.FontSize);
            Theme t = Theme.Current;
            BackColor = t.Back;
            canvas.BackColor = t.Back;
            onTop.BackColor = t.Panel;
            onTop.ForeColor = t.Fore;
            tip.Active = Settings.Current.ShowTooltips;
            canvas.Invalidate();
        }

        void PaintRows(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Theme.Current.Back);
            // The hit regions are rebuilt on every paint, so they always match the current layout
            // and size.
            tips.Clear();
            HwDraw.DrawCoreRows(g, new Rectangle(Dpi.S(10), Dpi.S(6), canvas.ClientSize.Width - Dpi.S(20), canvas.ClientSize.Height), fRow, fRowBold, Theme.Current,
                (r, s) => tips.Add(new KeyValuePair<Rectangle, string>(r, s)));
        }

        // closing the window must hand the sampler back, or it keeps running in the background,
        // and release its fonts.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing before Stop means no late sample calls BeginInvoke on a closed form.
            CoreSampler.Updated -= OnSample;
            CoreSampler.Stop();
            base.OnFormClosed(e);
            fRow.Dispose(); fRowBold.Dispose();
        }

        // panel with double buffering and redraw on resize (both are protected on Panel)
        class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }
    }
}
