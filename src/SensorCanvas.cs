/*
 * Draws a table of sensor readings with Current, Min and Max columns and a small history graph per
 * row, and shows a tooltip for the row under the mouse. OnPaint walks Items in order, drawing a
 * group header whenever Group differs from the previous item, and rebuilds the hit list of row
 * rectangles on each paint. OnMouseMove searches that list, so tooltips follow the layout of the
 * last paint. RequiredHeight uses the same row height so a host can size the control. Sensor holds
 * one reading, its history, and formatting and status rules chosen by Kind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelriVan
{
    internal class SensorCanvas : Control
    {
        /// <summary>
        /// Order matters: a new header row is drawn each time Group changes from one item to the
        /// next.
        /// </summary>
        public List<Sensor> Items = new List<Sensor>();
        public bool TipActive = true;
        private readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400 };
        /// <summary>
        /// Rows outside the clip rectangle are still added, so hit-testing covers every row even
        /// after a partial repaint.
        /// </summary>
        private readonly List<KeyValuePair<Rectangle, Sensor>> hit = new List<KeyValuePair<Rectangle, Sensor>>();
        /// <summary>
        /// Key of the sensor whose tooltip is showing, so moving within the same row does not show
        /// it again.
        /// </summary>
        private string tipKey;

        public SensorCanvas()
        {
            // Resizing repaints the whole control, because every column position is derived from
            // Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// The height is three times the font size, but at least 24, before DPI scaling; FontSize 9
        /// gives 27.
        /// </summary>
        private int RowH { get { return Dpi.S(Math.Max(24, Settings.Current.FontSize * 3)); } }

        public int RequiredHeight()
        {
            int groups = Items.Select(i => i.Group).Distinct().Count();
            // This counts one row per sensor, one per distinct group and two extra, plus padding;
            // 5 sensors in 2 groups need 9 rows.
            return (Items.Count + groups + 2) * RowH + Dpi.S(20);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var t = Theme.Current;
            var g = e.Graphics;
            g.Clear(t.Back);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            hit.Clear();
            int rowH = RowH, W = Width, pad = Dpi.S(12);
            // With W=1000 at scale 1, the columns start at 12, 340, 450 and 545, and the graph
            // starts at 645 with width 341. The graph width is never below 80.
            int nameX = pad, valX = (int)(W * 0.34), minX = valX + Dpi.S(110);
            int maxX = minX + Dpi.S(95), graphX = maxX + Dpi.S(100);
            int graphW = Math.Max(Dpi.S(80), W - graphX - Dpi.S(14));

            using (var fontText = new Font("Segoe UI", Settings.Current.FontSize))
            using (var fontBold = new Font("Segoe UI", Settings.Current.FontSize, FontStyle.Bold))
            using (var fgBrush = new SolidBrush(t.Fore))
            using (var mutedBrush = new SolidBrush(t.Muted))
            using (var accBrush = new SolidBrush(t.Accent))
            using (var gridPen = new Pen(t.Grid))
            using (var sfLeft = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                int y = Dpi.S(6);
                g.DrawString("Sensor", fontBold, mutedBrush, new Rectangle(nameX, y, valX - nameX, rowH), sfLeft);
                g.DrawString("Current", fontBold, mutedBrush, new Rectangle(valX, y, minX - valX, rowH), sfLeft);
                g.DrawString("Min", fontBold, mutedBrush, new Rectangle(minX, y, maxX - minX, rowH), sfLeft);
                g.DrawString("Max", fontBold, mutedBrush, new Rectangle(maxX, y, graphX - maxX, rowH), sfLeft);
                g.DrawString("History (last " + Settings.Current.SensorHistorySeconds + " s)", fontBold, mutedBrush, new Rectangle(graphX, y, graphW, rowH), sfLeft);
                y += rowH;
                // With no items the hit list stays empty, so no tooltip can show.
                if (Items.Count == 0)
                {
                    g.DrawString("Reading sensors...", fontText, mutedBrush, new Rectangle(nameX, y, W, rowH), sfLeft);
                    return;
                }
                string curGroup = null;
                foreach (var s in Items)
                {
                    if (s.Group != curGroup)
                    {
                        curGroup = s.Group;
                        using (var bg = new SolidBrush(t.GroupBack))
                            g.FillRectangle(bg, 0, y + 2, W, rowH - 2);
                        g.DrawString(curGroup, fontBold, accBrush, new Rectangle(nameX, y, W - nameX, rowH), sfLeft);
                        y += rowH;
                    }
                    var rowRect = new Rectangle(0, y, W, rowH);
                    hit.Add(new KeyValuePair<Rectangle, Sensor>(rowRect, s));
                    // Rows wholly above or below the clip are skipped but still advance y, keeping
                    // later rows in place.
                    if (y + rowH < e.ClipRectangle.Top) { y += rowH; continue; }
                    if (y > e.ClipRectangle.Bottom) { y += rowH; continue; }
                    g.DrawLine(gridPen, nameX, y + rowH - 1, W - nameX, y + rowH - 1);
                    g.DrawString("   " + s.Name, fontText, fgBrush, new Rectangle(nameX, y, valX - nameX, rowH), sfLeft);
                    int st = s.Status;
                    // A value with no status is drawn in the normal text colour.
                    using (var vb = new SolidBrush(st == Status.None ? t.Fore : t.StatusColor(st)))
                        g.DrawString(s.Format(s.Value), fontBold, vb, new Rectangle(valX, y, minX - valX, rowH), sfLeft);
                    g.DrawString(s.Format(s.Min), fontText, mutedBrush, new Rectangle(minX, y, maxX - minX, rowH), sfLeft);
                    g.DrawString(s.Format(s.Max), fontText, mutedBrush, new Rectangle(maxX, y, graphX - maxX, rowH), sfLeft);
                    DrawSpark(g, s, new Rectangle(graphX, y + Dpi.S(3), graphW, rowH - Dpi.S(7)), t);
                    y += rowH;
                }
            }
        }

        private void DrawSpark(Graphics g, Sensor s, Rectangle r, Theme t)
        {
            using (var pb = new SolidBrush(t.Panel))
                g.FillRectangle(pb, r);
            if (s.History.Count < 2) return;
            // By default the scale runs from 0 to GraphMax, or to the largest history value when
            // GraphMax is not positive.
            double max = s.GraphMax > 0 ? s.GraphMax : s.History.Max(), min = 0;
            // These kinds fit the scale to the history range, padded by 20% and by at least 1 on
            // each side; temperatures 40..50 give 38..52. Temperature floors at zero.
            if (s.Kind == SKind.Temp || s.Kind == SKind.Volt || s.Kind == SKind.MHz)
            {
                min = s.History.Min(); max = s.History.Max();
                double pad = Math.Max(1, (max - min) * 0.2);
                min -= pad; max += pad;
                if (s.Kind == SKind.Temp) min = Math.Max(0, min);
            }
            // A flat history would give a zero range and a division by zero below.
            if (max - min <= 0) max = min + 1;
            // Capacity is the expected number of samples in the window, with the interval at least
            // 250 ms; 60 s at 1000 ms gives 60, so step is width/59.
            int capacity = Math.Max(10, (Settings.Current.SensorHistorySeconds * 1000) / Math.Max(250, Settings.Current.SensorIntervalMs));
            float step = (float)r.Width / (float)Math.Max(1, capacity - 1);
            int count = s.History.Count;
            var pts = new List<PointF>();
            // downsample so the line scales to wide/HiDPI canvases
            int stride = Math.Max(1, (int)Math.Ceiling(1.0 / Math.Max(0.0001, step)));
            // When step is under one pixel, stride samples merge into one point that keeps their
            // maximum; a step of 0.25 gives stride 4.
            for (int i = 0; i < count; i += stride)
            {
                double v = s.History[i];
                for (int j = i + 1; j < i + stride && j < count; j++)
                    v = Math.Max(v, s.History[j]);
                int ri = Math.Min(count - 1, i + stride - 1);
                // The newest sample sits at the right edge and older ones step left, so a short
                // history starts partway across.
                float x = r.Right - (count - 1 - ri) * step;
                float y = (float)(r.Bottom - ((v - min) / (max - min)) * r.Height);
                // The point is clamped so it stays inside the graph box.
                y = Math.Max(r.Top, Math.Min(r.Bottom, y));
                pts.Add(new PointF(x, y));
            }
            if (pts.Count < 2) return;
            Color c = s.Status == Status.None ? t.Graph1 : t.StatusColor(s.Status);
            // The area polygon closes the line down to the bottom edge and fills it with a
            // translucent copy of the line colour.
            var area = new List<PointF>(pts);
            area.Add(new PointF(pts[pts.Count - 1].X, r.Bottom));
            area.Add(new PointF(pts[0].X, r.Bottom));
            using (var fill = new SolidBrush(Color.FromArgb(60, c)))
                g.FillPolygon(fill, area.ToArray());
            using (var pen = new Pen(c, Dpi.Scale * 1.4f))
                g.DrawLines(pen, pts.ToArray());
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Turning TipActive off stops new tooltips but does not hide one that is already open.
            if (!TipActive) return;
            foreach (var kv in hit)
            {
                if (!kv.Key.Contains(e.Location)) continue;
                // Staying on the same row returns early, so the text is not refreshed until the
                // mouse leaves that row.
                if (tipKey == kv.Value.Key) return;
                tipKey = kv.Value.Key;
                var s = kv.Value;
                // The optional Tip text gets unit formatting and wrapping at 90 before it is
                // appended.
                string text = s.Group + " - " + s.Name + "\nNow: " + s.Format(s.Value) + "    Min: " + s.Format(s.Min) + "    Max: " + s.Format(s.Max) +
                              (string.IsNullOrEmpty(s.Tip) ? string.Empty : "\n\n" + InfoView.Wrap(Fmt.Units(s.Tip), 90));
                tip.Show(text, this, e.X + Dpi.S(16), e.Y + Dpi.S(18), 30000);
                return;
            }
            // The pointer is over no row, for example a header or empty space.
            tipKey = null;
            tip.Hide(this);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            tipKey = null;
            tip.Hide(this);
        }
    }

    public class Sensor
    {
        public string Key;
        public string Group;
        public string Name;
        public string Tip;
        public SKind Kind;
        /// <summary>
        /// NaN means there is no reading yet: Format shows "-" and Status returns None.
        /// </summary>
        public double Value = double.NaN;
        public double Min = double.NaN;
        public double Max = double.NaN;
        public readonly List<double> History = new List<double>();
        /// <summary>
        /// When positive, this is the fixed top of the graph for kinds that do not fit the scale to
        /// their history.
        /// </summary>
        public double GraphMax;
        public DateTime LastSeen;
        public int Order;

        /// <summary>
        /// The number format and unit suffix depend on Kind; kinds not listed show up to two
        /// decimals with no unit.
        /// </summary>
        public string Format(double v)
        {
            if (double.IsNaN(v)) return "-";
            switch (Kind)
            {
                case SKind.Percent: return v.ToString("0") + " %";
                case SKind.Temp: return Fmt.Temp(v);
                case SKind.Rate: return Fmt.Rate(v);
                case SKind.MHz: return v.ToString("0") + " MHz";
                case SKind.Rpm: return v.ToString("0") + " RPM";
                case SKind.Volt: return v.ToString("0.000") + " V";
                case SKind.Watt: return v.ToString("0.0") + " W";
                case SKind.Bytes: return Fmt.Bytes(v);
                default: return v.ToString("0.##");
            }
        }

        /// <summary>
        /// Temperature thresholds come from Settings. Only the Memory group's "Memory used"
        /// percentage has fixed limits: 90 gives Warn and 95 gives Bad. Any other sensor returns
        /// None.
        /// </summary>
        public int Status
        {
            get
            {
                if (double.IsNaN(Value)) return MelriVan.Status.None;
                if (Kind == SKind.Temp)
                {
                    // The Bad check comes first, so a value above both limits reports Bad.
                    if (Value >= Settings.Current.TempBadC) return MelriVan.Status.Bad;
                    if (Value >= Settings.Current.TempWarnC) return MelriVan.Status.Warn;
                }
                if (Kind == SKind.Percent && Group == "Memory" && Name.StartsWith("Memory used"))
                {
                    if (Value >= 95) return MelriVan.Status.Bad;
                    if (Value >= 85) return MelriVan.Status.Warn;
                }
                return MelriVan.Status.None;
            }
        }
    }
}
