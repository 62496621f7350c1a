/*
 * Draws a per-test leaderboard of benchmark results, with one bar row per machine. TestOrder picks
 * the tests that have data, in Bench.Tests order. Ranked keeps each machine's best value per test,
 * merges in this session's result and caps the list. OnPaint draws a header and rows for each test
 * and rebuilds the hit rectangles that OnMouseMove reads for tooltips, so tooltips only reflect
 * the last paint. RequiredHeight uses the same rows so a host can size the control after filling
 * Results and ThisRun.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MelriVan {
    // draws the leaderboard: for each test, the best machines ranked fastest first,
    // highlighted groups, value + unit, this PC marked by its name
    class BenchCanvas : Control {
        /// <summary>
        /// Saved results from every machine; Ranked reduces them to one best entry per machine and
        /// Extra value.
        /// </summary>
        public List<BenchResult> Results = new List<BenchResult>();
        /// <summary>
        /// This session's results, which replace the matching saved entry in the ranking even when
        /// slower.
        /// </summary>
        public List<BenchResult> ThisRun = new List<BenchResult>();
        const int MaxPerTest = 8;
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000 };
        /// <summary>
        /// Rebuilt on every paint; OnMouseMove uses the first rectangle containing the cursor.
        /// </summary>
        readonly List<KeyValuePair<Rectangle, string>> hits = new List<KeyValuePair<Rectangle, string>>();
        /// <summary>
        /// Text of the tooltip currently shown, so moving within the same row does not re-show it.
        /// </summary>
        string tipKey;
        /// <summary>
        /// Keyed as "Group: Name", the same form as BenchResult.Test and the header hit text.
        /// </summary>
        public Dictionary<string, string> Tips = new Dictionary<string, string>();
        public bool TipActive = true;

        public BenchCanvas() {
            // Bar widths depend on Width, so ResizeRedraw repaints on resize, and double buffering
            // avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // explanations for every test (descriptions), shown on hover
            Tips = Bench.Tests(() => "C:\\").ToDictionary(x => x.Group + ": " + x.Name, x => x.Tip);
        }

        /// <summary>
        /// Grows with font size, at least 22 before DPI scaling; font size 9 gives 9*3-2 = 25.
        /// </summary>
        int RowH { get { return Dpi.S(Math.Max(22, Settings.Current.FontSize * 3 - 2)); } }

        List<string> TestOrder() {
            var all = Bench.Tests(() => "C:\\").Select(t => t.Group + ": " + t.Name).ToList();
            return all.Where(t => Results.Any(r => r.Test == t) || ThisRun.Any(r => r.Test == t)).ToList();
        }

        /// <summary>
        /// The ranking direction comes from the first saved result; with none, higher is assumed
        /// better.
        /// </summary>
        List<BenchResult> Ranked(string test) {
            var rs = Results.Where(r => r.Test == test).ToList();
            bool higher = rs.Count == 0 || rs[0].HigherIsBetter;   // this run may be the only data
            // Key is machine plus Extra, so one PC tested on two drives yields two rows.
            var best = rs.GroupBy(r => r.Machine + "|" + r.Extra)
                         .Select(g => higher ? g.OrderByDescending(x => x.Value).First()
                                             : g.OrderBy(x => x.Value).First()).ToList();
            var mine = ThisRun.FirstOrDefault(r => r.Test == test);
            if (mine != null) {
                // Drops the saved entry for this machine and Extra so the current run stands in
                // its place.
                best.RemoveAll(r => r.Machine == mine.Machine && r.Extra == mine.Extra);
                best.Add(mine);
            }
            best = higher ? best.OrderByDescending(r => r.Value).ToList()
                          : best.OrderBy(r => r.Value).ToList();
            if (best.Count > MaxPerTest) {
                var keep = best.Take(MaxPerTest).ToList();
                // When this run falls outside the top MaxPerTest, it overwrites the last kept row,
                // so it is still shown, as the last row.
                if (mine != null && !keep.Contains(mine)) keep[keep.Count - 1] = mine;
                best = keep;
            }
            return best;
        }

        public int RequiredHeight() {
            // Mirrors OnPaint: per test one header row, one row per entry, plus an 8 px gap.
            int h = RowH * 3;
            foreach (var test in TestOrder())
                h += RowH * (Ranked(test).Count + 1) + Dpi.S(8);
            return h;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var th = Theme.Current;
            var g = e.Graphics;
            g.Clear(th.Back);
            hits.Clear();
            int rh = RowH, W = Width, pad = Dpi.S(14), scoreX = pad + Dpi.S(14);
            // Names take the left 42%, and bars start there; at W=1000 bars start at 420 and barW
            // = 1000-420-200 = 380 before scaling.
            int barArea = (int)(W * 0.42);
            int barW = Math.Max(Dpi.S(80), W - barArea - Dpi.S(200));
            using (var f = new Font("Segoe UI", Settings.Current.FontSize))
            using (var fb = new Font("Segoe UI", Settings.Current.FontSize, FontStyle.Bold))
            using (var fore = new SolidBrush(th.Fore))
            using (var muted = new SolidBrush(th.Muted))
            using (var acc = new SolidBrush(th.Accent))
            using (var ell = new StringFormat { LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                int y = Dpi.S(8);
                var order = TestOrder();
                // Leaves hits empty, so no tooltips appear on the placeholder text.
                if (order.Count == 0) {
                    g.DrawString("No results yet. Click 'Run all tests' (about 1-2 minutes) or pick a single group.\n\n" +
                        "Results are saved, and every PC you test with this copy of MelriVan is ranked here so you can compare machines.\n" +
                        "This PC's results are highlighted. Hover over a test name for an explanation of what it measures.",
                        f, muted, new RectangleF(pad, y, W - 2 * pad, rh * 6));
                    return;
                }
                foreach (var test in order) {
                    var rows = Ranked(test);
                    using (var gb = new SolidBrush(th.GroupBack)) g.FillRectangle(gb, 0, y, W, rh);
                    var hdrR = new Rectangle(pad, y, W - 2 * pad, rh);
                    bool lower = rows.Count > 0 && !rows[0].HigherIsBetter;
                    g.DrawString(test + (lower ? "   (lower is better)" : ""), fb, acc, hdrR, ell);
                    // Header hits hold only the test name with no newline; OnMouseMove tells them
                    // apart that way.
                    hits.Add(new KeyValuePair<Rectangle, string>(new Rectangle(0, y, W, rh), test));
                    y += rh;
                    // Reference value for bar lengths; 1 when there are no rows.
                    double best = rows.Count == 0 ? 1 : (lower ? rows.Min(r => r.Value) : rows.Max(r => r.Value));
                    foreach (var r in rows) {
                        // A saved row from this PC is highlighted as well as the current run.
                        bool mine = r.ThisRun || r.Machine == Environment.MachineName;
                        string who = r.Machine + (string.IsNullOrEmpty(r.Extra) ? "" : " - " + r.Extra) + "   (" + r.Cpu + ")";
                        g.DrawString(who, mine ? fb : f, mine ? fore : muted, new Rectangle(scoreX, y, barArea - scoreX - Dpi.S(8), rh), ell);
                        // relative bar
                        double rel = best <= 0 ? 0 : (lower ? best / Math.Max(1e-9, r.Value) : r.Value / best);
                        // Clamped to 1%..100% so even the worst row shows a sliver of bar.
                        int bw = (int)(barW * Math.Max(0.01, Math.Min(1, rel)));
                        Color c1 = mine ? th.Graph2 : th.Graph1;
                        using (var bb = new SolidBrush(mine ? c1 : Color.FromArgb(150, c1)))
                            g.FillRectangle(bb, barArea, y + Dpi.S(4), bw, rh - Dpi.S(8));
                        string vs = Number(r.Value) + " " + r.Unit;
                        g.DrawString(vs, mine ? fb : f, fore, new Rectangle(barArea + bw + Dpi.S(6), y, Dpi.S(190), rh), ell);
                        // The first line is the test name, which OnMouseMove uses to look up the
                        // description.
                        hits.Add(new KeyValuePair<Rectangle, string>(new Rectangle(0, y, W, rh),
                            test + "\n\n" + r.Machine + " - " + r.Cpu + (string.IsNullOrEmpty(r.Extra) ? "" : "\nDrive: " + r.Extra) +
                            "\nResult: " + vs + "\nTested: " + r.When.ToString("yyyy-MM-dd HH:mm") + (mine ? "\n(this PC, this session)" : "")));
                        y += rh;
                    }
                    y += Dpi.S(8);
                }
            }
        }

        /// <summary>
        /// At least 100 gives no decimals with group separators, 10 to 100 gives one and below 10
        /// gives two: 12.34 becomes "12.3" and 1.234 becomes "1.23".
        /// </summary>
        static string Number(double v) { return v >= 100 ? v.ToString("N0") : v >= 10 ? v.ToString("0.0") : v.ToString("0.00"); }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!TipActive) return;
            foreach (var h in hits) {
                if (h.Key.Contains(e.Location)) {
                    // Same hit as before: returning avoids re-showing the tooltip on every pixel
                    // of movement.
                    if (tipKey == h.Value) return;
                    tipKey = h.Value;
                    string test = h.Value.Split('\n')[0];
                    string desc;
                    Tips.TryGetValue(test, out desc);
                    // Row hits show their full detail text, and header hits show just the name.
                    string text = h.Value.Contains("\n") ? h.Value : test;
                    if (!string.IsNullOrEmpty(desc)) text += "\n\n" + InfoView.Wrap(desc, 90);
                    tip.Show(text, this, e.X + Dpi.S(16), e.Y + Dpi.S(18), 30000);
                    return;
                }
            }
            // The cursor is over no row, so clear the key and hide the tooltip.
            tipKey = null; tip.Hide(this);
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); tipKey = null; tip.Hide(this); }
    }
}
