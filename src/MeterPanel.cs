/*
 * Draws processor load, average clock and per-core rows whenever `CoreSampler` reports a new
 * sample, and keeps the sampler running only while the panel can be seen. Each paint rebuilds a
 * list of hit rectangles with tooltip text, in scrolled content coordinates. Mouse moves search
 * that list to choose the tooltip. A click on the "Pop out" label opens a separate meter.
 * `ApplySettings` recreates fonts and colours and re-evaluates sampling. `Dispose` unsubscribes
 * from the sampler and stops it if this panel started it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelriVan {
    // A narrow panel down the right edge of the window showing the processor's load, its average
    // clock, and one row per core with a bar that moves with how busy the core is.
    public class MeterPanel : Panel {
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400, ReshowDelay = 100 };
        /// <summary>
        /// Hit areas from the last paint; the search in `OnMouseMove` lets the most recently added
        /// area win.
        /// </summary>
        private readonly List<KeyValuePair<Rectangle, string>> tips = new List<KeyValuePair<Rectangle, string>>();
        private Rectangle popRect;
        /// <summary>
        /// Last text given to the tooltip, so unchanged text is not set again on every move.
        /// </summary>
        private string tipShown;
        private string cpuName;
        private Font fRow, fBold, fHead;
        /// <summary>
        /// True while this panel holds a `Start` without a matching `Stop`, keeping the two calls
        /// paired.
        /// </summary>
        private bool running;

        public MeterPanel() {
            Dock = DockStyle.Right;
            Width = Dpi.S(250);
            DoubleBuffered = true;
            ResizeRedraw = true;
            AutoScroll = true;
            cpuName = CoreMeterForm.CpuShortName();
            // A static event keeps a reference to this panel until `Dispose` removes the handler.
            CoreSampler.Updated += OnSample;
            ApplySettings();
        }

        public void ApplySettings() {
            // All three fonts are created together, so checking `fRow` covers them. It is null
            // only on the first call, from the constructor.
            if (fRow != null) { fRow.Dispose(); fBold.Dispose(); fHead.Dispose(); }
            float sz = Settings.Current.FontSize;
            fRow = new Font("Segoe UI", sz - 0.5f);
            fBold = new Font("Segoe UI Semibold", sz - 0.5f);
            fHead = new Font("Segoe UI", sz - 1f, FontStyle.Bold);
            BackColor = Settings.Current.DarkTheme ? Theme.Current.Panel : Color.FromArgb(243, 246, 250);
            tip.Active = Settings.Current.ShowTooltips;
            // Changing `Visible` raises `OnVisibleChanged` and so `UpdateRunning`. The explicit
            // call below still handles the case where visibility did not change.
            Visible = Settings.Current.ShowCoreMeter;
            UpdateRunning();
            Invalidate();
        }

        // Sample only while the panel and its window can actually be seen.
        public void UpdateRunning() {
            Form f = FindForm();
            // A panel not yet placed on a form counts as visible here.
            bool want = Visible && (f == null || f.WindowState != FormWindowState.Minimized);
            // Only a real change reaches `Start` or `Stop`, so repeated calls cannot start the
            // sampler twice.
            if (want == running) return;
            running = want;
            if (want) CoreSampler.Start(); else CoreSampler.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateRunning(); }

        private void OnSample() {
            // `BeginInvoke` queues the repaint on the control's thread without waiting. An
            // exception, such as the handle going away between the check and the call, is
            // swallowed.
            try { if (IsHandleCreated && Visible) BeginInvoke((Action)Invalidate); } catch { }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme th = Theme.Current;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Drawing uses content coordinates from here on; the scroll offset is negative, so
            // scrolling moves the content up. TextRenderer keeps this offset only with
            // PreserveGraphicsTranslateTransform, which every text drawn here passes.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            // Cleared every paint, so the hit areas always match what was just drawn.
            tips.Clear();
            using (Pen gridPen = new Pen(th.Grid))
                g.DrawLine(gridPen, 0, -AutoScrollPosition.Y, 0, Height - AutoScrollPosition.Y);

            // `x` is a 12 px left margin and `w` leaves a 10 px right margin, both DPI-scaled.
            int x = Dpi.S(12), w = ClientSize.Width - Dpi.S(22), y = Dpi.S(10);
            TextRenderer.DrawText(g, "CORE METER", fHead, new Point(x, y), th.Accent, TextFormatFlags.PreserveGraphicsTranslateTransform);

            string pop = "Pop out";
            Size ps = TextRenderer.MeasureText(pop, fHead);
            // Right-aligned so the label ends at the same edge as the values below it.
            popRect = new Rectangle(x + w - ps.Width, y, ps.Width, ps.Height);
            TextRenderer.DrawText(g, pop, fHead, popRect.Location, th.Accent, TextFormatFlags.PreserveGraphicsTranslateTransform);
            tips.Add(new KeyValuePair<Rectangle, string>(popRect, "Open the core meter in its own small window that can stay on top of other programs."));
            y += Dpi.S(20);

            TextRenderer.DrawText(g, cpuName, fRow, new Rectangle(x, y, w, Dpi.S(18)), th.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsTranslateTransform);
            // The name may be cut off with an ellipsis, so the tooltip carries the full text.
            tips.Add(new KeyValuePair<Rectangle, string>(new Rectangle(x, y, w, Dpi.S(18)), cpuName));
            y += Dpi.S(22);

            double load = CoreSampler.TotalLoad, avg = CoreSampler.AvgMhz;
            Line(g, x, y, w, "Load", double.IsNaN(load) ? "-" : load.ToString("0") + " %", load,
                "How busy the whole processor is right now - the same number Task Manager shows.");
            y += Dpi.S(20);
            TextRenderer.DrawText(g, "Average clock", fRow, new Point(x, y), th.Muted, TextFormatFlags.PreserveGraphicsTranslateTransform);
            TextRenderer.DrawText(g, double.IsNaN(avg) ? "-" : avg.ToString("0") + " MHz", fBold,
                new Rectangle(x, y, w, Dpi.S(18)), th.Fore, TextFormatFlags.Right | TextFormatFlags.PreserveGraphicsTranslateTransform);
            tips.Add(new KeyValuePair<Rectangle, string>(new Rectangle(x, y, w, Dpi.S(18)),
                "Average speed of all cores right now. Above the processor's base clock means turbo boost is working; far below while the PC is busy suggests it is slowing down for heat or power (see the Thermal card)."));
            y += Dpi.S(26);

            // One more row than the number of cores, and at least two rows even when no cores are
            // reported.
            int rows = Math.Max(1, CoreSampler.Cores.Count) + 1;
            // The delegate lets `HwDraw` register its own hit areas in this same list.
            HwDraw.DrawCoreRows(g, new Rectangle(x, y, w, rows * Dpi.S(20)), fRow, fBold, th, delegate(Rectangle r, string s) { tips.Add(new KeyValuePair<Rectangle, string>(r, s)); });
            y += rows * Dpi.S(20) + Dpi.S(10);

            // The final y becomes the scrollable height, assigned only when it differs from the
            // current value.
            Size need = new Size(0, y);
            if (AutoScrollMinSize != need) AutoScrollMinSize = need;
        }

        private void Line(Graphics g, int x, int y, int w, string label, string value, double pct, string tipText) {
            Theme th = Theme.Current;
            TextRenderer.DrawText(g, label, fRow, new Point(x, y), th.Muted, TextFormatFlags.PreserveGraphicsTranslateTransform);
            // The label takes the first 44 px, the value the last 52 px, and the bar fills the
            // rest. At 100% scaling, `w` is 228, so the bar is 228-44-52 = 132 px wide.
            int vw = Dpi.S(52), bx = x + Dpi.S(44), bw = w - Dpi.S(44) - vw;
            Rectangle track = new Rectangle(bx, y + Dpi.S(5), bw, Dpi.S(9));
            using (GraphicsPath p = HwDraw.Round(track, Dpi.S(3)))
            using (SolidBrush tb = new SolidBrush(Settings.Current.DarkTheme ? th.Input : Color.FromArgb(226, 231, 237)))
                g.FillPath(tb, p);
            // No fill at NaN or at 1% and below. Above that, the fill is clamped at 100%: 50% of a
            // 132 px track gives 66 px, and 130% gives the full 132 px.
            if (!double.IsNaN(pct) && pct > 1) {
                Rectangle fillr = new Rectangle(track.X, track.Y, (int)(track.Width * Math.Min(100, pct) / 100.0), track.Height);
                using (GraphicsPath p = HwDraw.Round(fillr, Dpi.S(3)))
                using (SolidBrush fb = new SolidBrush(HwDraw.LoadColor(pct)))
                    g.FillPath(fb, p);
            }
            TextRenderer.DrawText(g, value, fBold, new Rectangle(x + w - vw, y, vw, Dpi.S(18)), th.Fore, TextFormatFlags.Right | TextFormatFlags.PreserveGraphicsTranslateTransform);
            tips.Add(new KeyValuePair<Rectangle, string>(new Rectangle(x, y, w, Dpi.S(18)), tipText));
        }

        /// <summary>
        /// Converts client coordinates to content coordinates. Scrolled 40 px,
        /// `AutoScrollPosition.Y` is -40, so client y 10 becomes content y 50.
        /// </summary>
        private Point Content(Point p) { return new Point(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y); }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            Point cp = Content(e.Location);
            string text = null;
            for (int i = tips.Count - 1; i >= 0; i--)
                if (tips[i].Key.Contains(cp)) { text = tips[i].Value; break; }
            Cursor = popRect.Contains(cp) ? Cursors.Hand : Cursors.Default;
            // Fallback text for anywhere outside the registered hit areas.
            if (text == null) text = "The core meter: one bar per processor core that moves with how busy it is, and its speed in MHz. Double-click for a separate window. View > Core meter hides it.";
            if (text == tipShown) return;
            tipShown = text;
            // With tooltips turned off the text is cleared, but `tipShown` still records it.
            tip.SetToolTip(this, Settings.Current.ShowTooltips ? InfoView.Wrap(text, 80) : null);
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (popRect.Contains(Content(e.Location))) HwDraw.OpenMeter();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); HwDraw.OpenMeter(); }
        /// <summary>
        /// Scrolling changes the translation used in `OnPaint`, so the content must be redrawn.
        /// </summary>
        protected override void OnScroll(System.Windows.Forms.ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                CoreSampler.Updated -= OnSample;
                // Stops the sampler only if this panel had started it, keeping `Start` and `Stop`
                // balanced.
                if (running) { running = false; CoreSampler.Stop(); }
                tip.Dispose();
                if (fRow != null) { fRow.Dispose(); fBold.Dispose(); fHead.Dispose(); }
            }
            base.Dispose(disposing);
        }
    }
}
