/*
 * Cards are drawn and dragged on the Summary page, all within this one control. The control keeps
 * one DashCard per DashCards.All entry; SetRows and SetLive fill their rows, and each call ends in
 * Relayout. Relayout filters the cards, measures their facts into the facts map and places them in
 * columns, setting each card's Target and Draw rectangles. A 15 ms timer runs Step, which moves
 * Draw toward Target, and OnPaint draws at Draw, so the cards slide. The mouse handlers share the
 * press and drag fields, and a release either saves a new order or raises LinkClicked or
 * PageClicked. HeightChanged lets the host resize to the laid-out height, and CardPicker edits the
 * hidden set through DashCards.Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MelriVan
{
    // The Summary page's cards, all drawn by this one control: one card per DashCards.All
    // entry that has something to show, in the user's order, laid in columns across the
    // width (each card goes to the shortest column). A card is dragged by its title;
    // the others slide out of the way and the new order is saved on release.
    public class DashCanvas : Control
    {
        /// <summary>
        /// Raised on release over the same fact that was pressed, and only when that fact's row has
        /// a Link.
        /// </summary>
        public event Action<InfoRow> LinkClicked;
        /// <summary>
        /// Carries a card's Page, either from a click elsewhere on the card or from the menu's Open
        /// item.
        /// </summary>
        public event Action<string> PageClicked;
        /// <summary>
        /// Raised by Relayout when the laid-out height differs from the last one, but not while its
        /// own handler is still running.
        /// </summary>
        public event EventHandler HeightChanged;

        // One fact as laid out inside its card, relative to the card's top-left corner.
        class Fact
        {
            public InfoRow Row;
            /// <summary>
            /// Hit area for FactAt and hover: the card's width minus Pad, with 2 scaled pixels
            /// above and below the row.
            /// </summary>
            public Rectangle Box;
            public RectangleF Name, Value;
            /// <summary>
            /// Stays empty unless the row has a Percent; DrawCard skips the bar when it is empty.
            /// </summary>
            public Rectangle Bar;
        }

        /// <summary>
        /// These two cards get their rows from SetLive, not SetRows. They start as placeholders, so
        /// they show "Reading sensors..." before the first reading arrives.
        /// </summary>
        const string LiveId = "Live usage", ThermalId = "Thermal";
        // How many temperatures and fans the Thermal card lists before it sums up the rest.
        const int MaxTemps = 6, MaxFans = 3;

        /// <summary>
        /// Keyed by id, and the same DashCard objects live as long as the control, so their Draw
        /// positions carry over from one layout to the next.
        /// </summary>
        readonly Dictionary<string, DashCard> cards = new Dictionary<string, DashCard>();
        /// <summary>
        /// Rebuilt on every Relayout for the shown cards only; DrawCard and FactAt do nothing for a
        /// card missing here.
        /// </summary>
        readonly Dictionary<DashCard, List<Fact>> facts = new Dictionary<DashCard, List<Fact>>();
        /// <summary>
        /// Replaced, never changed in place, by Relayout. Its order is the layout order that Drag
        /// and CardAt rely on.
        /// </summary>
        List<DashCard> shown = new List<DashCard>();
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400 };
        /// <summary>
        /// Each tick runs Step. Relayout with animate and Drag start it; Step stops it once nothing
        /// moves and no drag is on.
        /// </summary>
        readonly Timer anim = new Timer { Interval = 15 };
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// A 1x1 bitmap whose Graphics is used only to measure text outside of painting.
        /// </summary>
        Bitmap measureBmp;
        Graphics measure;
        Font fText, fBold, fTitle, fLetter;
        /// <summary>
        /// The Settings font size the fonts were made at; MakeFonts rebuilds them when the two
        /// differ.
        /// </summary>
        int fontSize;
        /// <summary>
        /// Starts at -1 so the first layout always counts as a change of height.
        /// </summary>
        int laidHeight = -1;
        bool raisingHeight;
        /// <summary>
        /// raisingAnimated passes the animate flag on to any relayout made inside the HeightChanged
        /// handler.
        /// </summary>
        bool tipActive = true, raisingAnimated;
        /// <summary>
        /// tipKey names what the tooltip shows, so moving within the same fact does not show the
        /// tooltip again.
        /// </summary>
        string filter = string.Empty, tipKey;

        // Mouse state: the card and fact pressed, where, and the drag once it has started.
        DashCard pressCard, dragCard, menuCard;
        InfoRow pressRow, hoverRow;
        /// <summary>
        /// Offset of the press inside the card, so the dragged card stays under the same point of
        /// the mouse.
        /// </summary>
        Point pressAt, grab;
        bool pressOnTitle;
        /// <summary>
        /// The order during a drag. Relayout uses it instead of the saved order until the mouse is
        /// released.
        /// </summary>
        List<string> dragIds;

        public DashCanvas()
        {
            // Double buffering, with all painting done in OnPaint, keeps the 15 ms animation
            // frames from flickering; ResizeRedraw repaints on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            foreach (var d in DashCards.All)
                cards[d.Id] = new DashCard { Id = d.Id, Title = d.Title, Page = d.Page, Letter = d.Letter, Color = d.Color,
                    Placeholder = d.Id == LiveId || d.Id == ThermalId };
            // anonymous delegates keep the handlers on the one shared menu; each reads menuCard,
            // set by the right-click that opened it.
            anim.Tick += delegate { Step(); };
            menu.Items.Add("Open", null, delegate { if (menuCard != null) RaisePage(menuCard.Page); });
            menu.Items.Add("Copy this card", null, delegate { if (menuCard != null) CopyCard(menuCard); });
            menu.Items.Add("Hide this card", null, delegate
            {
                if (menuCard == null) return;
                var hidden = DashCards.Hidden();
                hidden.Add(menuCard.Id);
                DashCards.Save(DashCards.Order(), hidden);
            });
            // Shown modal over the owning form and disposed once it closes.
            menu.Items.Add("Choose cards...", null, delegate { using (var f = new CardPicker()) f.ShowDialog(FindForm()); });
            // Choose cards, Reset layout and Hide save through DashCards.Save, whose Settings.Apply
            // raises Changed: DashboardView.ApplySettings lays the cards out again with Relayout(false),
            // so they jump to what was saved.
        }

        // Text to look for: a card whose title holds it keeps all its facts, any other keeps
        // the facts whose name or value hold it, and a card left with none is not shown.
        public string Filter
        {
            get { return filter; }
            // A null filter becomes empty, so Has and filter.Length never see null.
            set { filter = value ?? string.Empty; }
        }

        public bool TipActive
        {
            get { return tipActive; }
            // Turning tips off also hides any tooltip showing and clears tipKey.
            set { tipActive = value; tip.Active = value; if (!value) HideTip(); }
        }

        // The cards shown, in the order they are laid out.
        public IList<DashCard> Cards { get { return shown.AsReadOnly(); } }

        // The Summary rows: each card takes the rows of the group named by its id.
        public void SetRows(RowList rows)
        {
            // The two live cards are skipped here. A null list empties every other card, and a
            // card with no rows and no placeholder is then left out by Relayout.
            foreach (var c in cards.Values)
                if (c.Id != LiveId && c.Id != ThermalId)
                    c.Rows = rows == null ? new List<InfoRow>() : rows.Where(r => r != null && r.Group == c.Id).ToList();
            // false: the cards jump to their new places rather than slide.
            Relayout(false);
        }

        // The sensor readings for the Live usage and Thermal cards.
        public void SetLive(List<Sensor> s)
        {
            // A null list leaves the live cards as they were.
            if (s == null) return;
            SetCard(LiveId, LiveRows(s));
            SetCard(ThermalId, ThermalRows(s));
            Relayout(true);
        }

        void SetCard(string id, List<InfoRow> rows)
        {
            cards[id].Rows = rows;
            // Clearing Placeholder puts the card under the normal rule that a card with no rows is
            // hidden. LiveRows and ThermalRows always return at least one row.
            cards[id].Placeholder = false;
        }

        static List<InfoRow> LiveRows(List<Sensor> s)
        {
            var rows = new List<InfoRow>();
            // Looked up by exact group and name; a missing sensor just leaves its part out of the
            // row.
            var cpu = s.FirstOrDefault(x => x.Group == "Processor" && x.Name == "CPU usage (total)");
            var clock = s.FirstOrDefault(x => x.Group == "Processor" && x.Name == "Effective clock");
            if (cpu != null)
                rows.Add(LiveRow(LiveId, "Processor", cpu, cpu.Format(cpu.Value) + (clock != null ? "  at " + clock.Format(clock.Value) : string.Empty)));
            var mem = s.FirstOrDefault(x => x.Group == "Memory" && x.Name == "Memory used");
            var amount = s.FirstOrDefault(x => x.Group == "Memory" && x.Name == "Memory used (amount)");
            if (mem != null)
                rows.Add(LiveRow(LiveId, "Memory", mem, mem.Format(mem.Value)
                    + (amount != null && amount.GraphMax > 0 ? "  -  " + amount.Format(amount.Value) + " of " + Fmt.Bytes(amount.GraphMax) : string.Empty)));
            // One row for each Graphics group that has a GPU usage sensor, named after its group
            // so several GPUs stay apart.
            foreach (var g in s.Where(x => x.Group.StartsWith("Graphics") && x.Name == "GPU usage"))
                rows.Add(LiveRow(LiveId, g.Group, g, g.Format(g.Value)));
            // Without this row the card would have no rows at all.
            if (rows.Count == 0) rows.Add(new InfoRow(LiveId, "Usage", "No readings from this PC"));
            return rows;
        }

        static InfoRow LiveRow(string card, string name, Sensor s, string value)
        {
            // A NaN reading gives no Percent, so Measure reserves no bar for the row.
            return new InfoRow(card, name, value) { Status = s.Status, Percent = double.IsNaN(s.Value) ? (double?)null : s.Value, Tip = s.Tip };
        }

        static List<InfoRow> ThermalRows(List<Sensor> s)
        {
            var rows = new List<InfoRow>();
            var temps = s.Where(x => x.Group == "Temperatures").ToList();
            var fans = s.Where(x => x.Group == "Fans").ToList();
            foreach (var t in temps.Take(MaxTemps)) rows.Add(new InfoRow(ThermalId, t.Name, t.Format(t.Value)) { Status = t.Status, Tip = t.Tip });
            foreach (var f in fans.Take(MaxFans)) rows.Add(new InfoRow(ThermalId, f.Name, f.Format(f.Value)) { Tip = f.Tip });
            // With 9 temperatures and 4 fans, 6 and 3 rows are listed and more = 3 + 1 = 4, giving
            // "4 more on the Live Sensors page".
            int more = Math.Max(0, temps.Count - MaxTemps) + Math.Max(0, fans.Count - MaxFans);
            if (more > 0) rows.Add(new InfoRow(ThermalId, "More", more + " more on the Live Sensors page"));
            // Cooling limits below 100 % mean the firmware is holding the processor back to cool it.
            var limits = s.Where(x => x.Group == "Thermal" && x.Kind == SKind.Percent && !double.IsNaN(x.Value)).ToList();
            if (limits.Count > 0)
            {
                // The lowest limit decides. For limits 100 and 85, low is 85, which is below 100,
                // so the row reads "Yes - held to 85 % ..." with status Bad. The tip comes from
                // the first limit found.
                double low = limits.Min(x => x.Value);
                rows.Add(new InfoRow(ThermalId, "Thermal throttling", low < 100 ? "Yes - held to " + low.ToString("0") + " % of full speed to cool down" : "No")
                    { Status = low < 100 ? Status.Bad : Status.Good, Tip = limits[0].Tip });
            }
            if (temps.Count == 0)
                rows.Insert(0, new InfoRow(ThermalId, "Temperatures", Native.IsAdmin ? "None reported by this PC" : "None found - run MelriVan as Administrator to read more sensors"));
            // What the System log recorded over the last 30 days, read in the background at most every 10 minutes.
            ThermalHistory.Refresh();
            // A negative Shutdowns count leaves both history rows out.
            if (ThermalHistory.Shutdowns >= 0)
            {
                // Hibernations are added to the shutdown count.
                rows.Add(HistoryRow("Shutdowns to cool off", ThermalHistory.Shutdowns + ThermalHistory.Hibernates, ThermalHistory.LastShutdown,
                    "Times Windows shut down or hibernated because the PC was too hot (Kernel-Power events 86 and 88 in the System log)."));
                rows.Add(HistoryRow("Slowdowns to cool off", ThermalHistory.Slowdowns, ThermalHistory.LastSlowdown,
                    "Times the firmware slowed the processor down (Kernel-Processor-Power event 37 in the System log), often to keep it from overheating."));
            }
            return rows;
        }

        static InfoRow HistoryRow(string name, int count, DateTime last, string tip)
        {
            // A count of 0 gives "None in N days" with status Good; a count of 2 gives "2 in N
            // days, last <date>" with status Warn.
            return new InfoRow(ThermalId, name, count == 0 ? "None in " + ThermalHistory.Days + " days"
                : count + " in " + ThermalHistory.Days + " days, last " + Fmt.Date(last)) { Status = count > 0 ? Status.Warn : Status.Good, Tip = tip };
        }

        // Lays the cards out for the current width and returns the height they need. With
        // animate the cards slide to their new places; without it they jump there.
        public int Relayout(bool animate)
        {
            // A relayout inside the HeightChanged handler inherits the animate flag of the
            // relayout that raised the event.
            animate |= raisingAnimated;
            MakeFonts();
            var hidden = DashCards.Hidden();
            // During a drag, the dragged order takes the place of the saved one.
            IEnumerable<string> ids = dragIds ?? DashCards.Order();
            int cardW = CardWidth();
            facts.Clear();
            shown = new List<DashCard>();
            // Distinct drops repeated ids, so each card is laid out at most once.
            foreach (string id in ids.Distinct())
            {
                DashCard c;
                if (hidden.Contains(id) || !cards.TryGetValue(id, out c)) continue;
                // A placeholder card is shown even while it has no rows.
                if (c.Rows.Count == 0 && !c.Placeholder) continue;
                bool titleHit = filter.Length == 0 || Has(c.Title, filter);
                var rows = titleHit ? c.Rows : c.Rows.Where(r => Has(r.Name, filter) || Has(r.Value, filter)).ToList();
                if (!titleHit && rows.Count == 0) continue;
                // Measure also writes the card's Height, which Place then uses.
                facts[c] = Measure(rows, cardW, out c.Height);
                shown.Add(c);
            }
            int height;
            // targets[i] belongs to shown[i].
            var targets = Place(shown, cardW, out height);
            for (int i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                // A card new to the layout has an empty Draw and jumps to its place, as every card
                // does without animate. The dragged card keeps following the mouse and only takes
                // the new size.
                c.Target = targets[i];
                // Only the place slides; the size is always the new one.
                if (c == dragCard || (animate && !c.Draw.IsEmpty)) c.Draw.Size = c.Target.Size;
                else c.Draw = c.Target;
            }
            if (animate) anim.Start();
            Invalidate();
            // The view's handler sets the width and lays out again; a change of height inside it
            // is not raised again, or two widths could hand the layout back and forth for ever.
            if (height != laidHeight)
            {
                // Stored before the event is raised, so a nested relayout that reaches the same
                // height raises nothing.
                laidHeight = height;
                if (!raisingHeight)
                {
                    // Both flags are cleared in finally, even when the handler throws.
                    raisingAnimated = animate; raisingHeight = true;
                    try { if (HeightChanged != null) HeightChanged(this, EventArgs.Empty); }
                    finally { raisingAnimated = false; raisingHeight = false; }
                }
            }
            return height;
        }

        static bool Has(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        int Gap { get { return Dpi.S(12); } }
        int Pad { get { return Dpi.S(12); } }
        /// <summary>
        /// Scaled from the larger of 34 and four times the font size; font size 9 gives 36.
        /// </summary>
        int Block { get { return Dpi.S(Math.Max(34, Settings.Current.FontSize * 4)); } }
        /// <summary>
        /// The title band: the top padding, the letter block and 8 scaled pixels.
        /// </summary>
        int TitleH { get { return Pad + Block + Dpi.S(8); } }

        int CardWidth()
        {
            // At scale 1, font size 9 and a width of 1000, min is 300, so cols = (1000 - 12) / 312
            // = 3 and the card width is (1000 - 48) / 3 = 317.
            int min = Dpi.S(300 + (Settings.Current.FontSize - 9) * 24);
            int cols = Math.Max(1, (Width - Gap) / (min + Gap));
            return Math.Max(Dpi.S(200), (Width - Gap * (cols + 1)) / cols);
        }

        // Each card in order goes to the top of the shortest column (the leftmost on a tie).
        List<Rectangle> Place(List<DashCard> order, int cardW, out int height)
        {
            // The same sum on the card width gives the same count: (1000 - 12) / 329 = 3.
            int cols = Math.Max(1, (Width - Gap) / (cardW + Gap));
            // Every column starts one Gap below the top.
            var bottom = Enumerable.Repeat(Gap, cols).ToArray();
            var list = new List<Rectangle>();
            foreach (var c in order)
            {
                // IndexOf returns the first match, so the leftmost column wins a tie.
                int col = Array.IndexOf(bottom, bottom.Min());
                list.Add(new Rectangle(Gap + col * (cardW + Gap), bottom[col], cardW, c.Height));
                bottom[col] += c.Height + Gap;
            }
            // The height includes the Gap below the lowest card.
            height = bottom.Max();
            return list;
        }

        // Name on the left, value on the right, each wrapping; a bar under a value with a Percent.
        List<Fact> Measure(List<InfoRow> rows, int cardW, out int height)
        {
            var list = new List<Fact>();
            // The name column takes 38 % of the inner width, capped at 140 scaled pixels; for a
            // card of 317 and Pad 12 that is 293 * 38 / 100 = 111.
            int nameW = Math.Min(Dpi.S(140), (cardW - 2 * Pad) * 38 / 100);
            // With the numbers above, the value starts at 12 + 111 + 8 = 131 and is 317 - 12 - 131
            // = 174 wide, never less than 40.
            int valX = Pad + nameW + Dpi.S(8), valW = Math.Max(Dpi.S(40), cardW - Pad - valX);
            int y = TitleH, bar = Dpi.S(6);
            foreach (var r in rows)
            {
                // Measuring with a width wraps the text, so a long name or value yields a taller
                // row.
                var ns = measure.MeasureString(r.Name ?? string.Empty, fText, nameW);
                var vs = measure.MeasureString(r.Value ?? string.Empty, fBold, valW);
                // The row is as tall as the taller of its name and value.
                int h = (int)Math.Ceiling(Math.Max(ns.Height, vs.Height));
                var f = new Fact { Row = r, Name = new RectangleF(Pad, y, nameW, ns.Height), Value = new RectangleF(valX, y, valW, vs.Height) };
                if (r.Percent.HasValue)
                {
                    f.Bar = new Rectangle(valX, y + h + Dpi.S(2), valW, bar);
                    h += bar + Dpi.S(2);
                }
                // Spans the whole card inside half a Pad on each side, so the hover and click area
                // is wider than the text.
                f.Box = new Rectangle(Pad / 2, y - Dpi.S(2), cardW - Pad, h + Dpi.S(4));
                list.Add(f);
                y += h + Dpi.S(6);
            }
            // An empty list keeps one line of room for "Reading sensors..." or "Nothing to show".
            if (rows.Count == 0) y += fText.Height + Dpi.S(6);
            // The last row's 6-pixel spacing is replaced by the bottom Pad.
            height = y + Pad - Dpi.S(6);
            return list;
        }

        void MakeFonts()
        {
            // Fonts are rebuilt only when the font size setting has changed.
            if (fText != null && fontSize == Settings.Current.FontSize) return;
            foreach (var f in new[] { fText, fBold, fTitle, fLetter }) if (f != null) f.Dispose();
            fontSize = Settings.Current.FontSize;
            if (measure == null)
            {
                // Text is measured at the screen's resolution, as it is drawn.
                measureBmp = new Bitmap(1, 1);
                measureBmp.SetResolution(96 * Dpi.Scale, 96 * Dpi.Scale);
                measure = Graphics.FromImage(measureBmp);
            }
            fText = new Font("Segoe UI", fontSize);
            fBold = new Font("Segoe UI", fontSize, FontStyle.Bold);
            // The title is drawn 3 points larger than the body text, and the letter 4.
            fTitle = new Font("Segoe UI", fontSize + 3, FontStyle.Bold);
            fLetter = new Font("Segoe UI", fontSize + 4, FontStyle.Bold);
        }

        void Step()
        {
            bool moving = false;
            foreach (var c in shown)
            {
                if (c == dragCard) continue;
                float dx = c.Target.X - c.Draw.X, dy = c.Target.Y - c.Draw.Y;
                if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1) { c.Draw = c.Target; continue; }
                // Each tick moves a card 30 % of the way that is left: from 100 pixels away it
                // goes to 70, then 49, and so on, until it is under a pixel away and snaps into
                // place.
                c.Draw = new RectangleF(c.Draw.X + dx * 0.3f, c.Draw.Y + dy * 0.3f, c.Target.Width, c.Target.Height);
                moving = true;
            }
            // The timer keeps running during a drag, so the repaints follow the mouse.
            if (!moving && dragCard == null) anim.Stop();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var t = Theme.Current;
            var g = e.Graphics;
            g.Clear(t.Back);
            MakeFonts();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Cards outside the clip region are skipped. The dragged card is drawn last, so it
            // lies on top.
            foreach (var c in shown) if (c != dragCard && c.Draw.IntersectsWith(e.ClipRectangle)) DrawCard(g, c, t);
            // The dragged card may have dropped out of shown after a refresh, and then it is not
            // drawn.
            if (dragCard != null && shown.Contains(dragCard))
            {
                using (var shadow = HwDraw.Round(new RectangleF(dragCard.Draw.X + Dpi.S(4), dragCard.Draw.Y + Dpi.S(5), dragCard.Draw.Width, dragCard.Draw.Height), Dpi.S(8)))
                using (var sb = new SolidBrush(Color.FromArgb(60, Color.Black)))
                    g.FillPath(sb, shadow);
                DrawCard(g, dragCard, t);
            }
        }

        void DrawCard(Graphics g, DashCard c, Theme t)
        {
            var r = c.Draw;
            // At Warn or worse the card gets a thicker edge in the status colour and a dot at the
            // end of the title.
            int status = c.Status;
            using (var path = HwDraw.Round(r, Dpi.S(8)))
            using (var back = new SolidBrush(t.Panel))
            using (var edge = new Pen(status >= Status.Warn ? t.StatusColor(status) : t.Grid, status >= Status.Warn ? Dpi.S(2) : 1))
            {
                g.FillPath(back, path);
                g.DrawPath(edge, path);
            }
            var block = new RectangleF(r.X + Pad, r.Y + Pad, Block, Block);
            using (var path = HwDraw.Round(block, Dpi.S(6)))
            using (var bb = new SolidBrush(c.Color))
                g.FillPath(bb, path);
            var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
            var left = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // A letter of more than one character is drawn at 75 % size; the using block disposes
            // that font again.
            using (var lf = c.Letter.Length > 1 ? new Font(fLetter.FontFamily, fLetter.Size * 0.75f, FontStyle.Bold) : null)
                g.DrawString(c.Letter, lf ?? fLetter, Brushes.White, block, mid);
            float tx = block.Right + Dpi.S(10), dot = Dpi.S(10);
            using (var fore = new SolidBrush(t.Fore))
                g.DrawString(c.Title, fTitle, fore, new RectangleF(tx, block.Y, r.Right - tx - Pad - dot - Dpi.S(6), Block), left);
            if (status >= Status.Warn)
                using (var sb = new SolidBrush(t.StatusColor(status)))
                    g.FillEllipse(sb, r.Right - Pad - dot, block.Y + (Block - dot) / 2, dot, dot);

            using (var muted = new SolidBrush(t.Muted))
            {
                List<Fact> list;
                // A card with no measured facts gets only its frame and title.
                if (!facts.TryGetValue(c, out list)) return;
                if (list.Count == 0)
                    g.DrawString(c.Placeholder ? "Reading sensors..." : "Nothing to show", fText, muted, r.X + Pad, r.Y + TitleH);
                foreach (var f in list)
                {
                    var row = f.Row;
                    g.DrawString(row.Name, fText, muted, Off(f.Name, r));
                    // The value is underlined only while hovered and only when its row has a Link,
                    // showing it is clickable.
                    using (var vf = new Font(fBold, row == hoverRow && row.Link != null ? FontStyle.Bold | FontStyle.Underline : FontStyle.Bold))
                    using (var vb = new SolidBrush(t.StatusColor(row.Status)))
                        g.DrawString(row.Value, vf, vb, Off(f.Value, r));
                    if (!f.Bar.IsEmpty)
                    {
                        var bar = Off(f.Bar, r);
                        using (var track = new SolidBrush(t.Grid)) g.FillRectangle(track, bar);
                        // Clamped, so 130 draws a full bar and -5 an empty one.
                        float pct = (float)Math.Max(0, Math.Min(100, row.Percent.Value));
                        // Rows at Warn or worse fill in their status colour; other rows use the
                        // card's colour.
                        using (var fill = new SolidBrush(row.Status >= Status.Warn ? t.StatusColor(row.Status) : c.Color))
                            g.FillRectangle(fill, bar.X, bar.Y, bar.Width * pct / 100f, bar.Height);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a card-relative rectangle into control coordinates.
        /// </summary>
        static RectangleF Off(RectangleF f, RectangleF card) { return new RectangleF(f.X + card.X, f.Y + card.Y, f.Width, f.Height); }

        DashCard CardAt(Point p)
        {
            // Searched from the end of shown, so where cards overlap while sliding the later one
            // wins.
            for (int i = shown.Count - 1; i >= 0; i--) if (shown[i].Draw.Contains(p)) return shown[i];
            return null;
        }

        Fact FactAt(DashCard c, Point p)
        {
            List<Fact> list;
            if (c == null || !facts.TryGetValue(c, out list)) return null;
            // Turns the point into card-relative coordinates, as Fact.Box is stored.
            var rel = new Point(p.X - (int)c.Draw.X, p.Y - (int)c.Draw.Y);
            return list.FirstOrDefault(f => f.Box.Contains(rel));
        }

        bool OnTitle(DashCard c, Point p) { return c != null && p.Y < c.Draw.Y + TitleH; }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var c = CardAt(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                if (c == null) return;
                menuCard = c;
                // The & is doubled so the menu shows it instead of taking it as a mnemonic.
                menu.Items[0].Text = "Open " + c.Title.Replace("&", "&&");
                Theme.ApplyMenu(menu);
                menu.Show(this, e.Location);
                return;
            }
            // Only the left button presses or drags; other buttons end here.
            if (e.Button != MouseButtons.Left) return;
            pressCard = c;
            var f = FactAt(c, e.Location);
            pressRow = f == null ? null : f.Row;
            pressAt = e.Location;
            pressOnTitle = OnTitle(c, e.Location);
            // grab is set only when a card was hit; without a pressed card no drag can start.
            if (c != null) grab = new Point(e.X - (int)c.Draw.X, e.Y - (int)c.Draw.Y);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A drag starts only from a card's title, with the left button held, after the mouse
            // moves beyond the system drag size on either axis.
            if (pressCard != null && pressOnTitle && dragCard == null && (e.Button & MouseButtons.Left) != 0
                && (Math.Abs(e.X - pressAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - pressAt.Y) > SystemInformation.DragSize.Height))
            {
                dragCard = pressCard;
                // A snapshot of the current order, which Drag then rearranges.
                dragIds = shown.Select(x => x.Id).ToList();
                HideTip();
            }
            // While dragging, hover, cursor and tooltip updates are skipped.
            if (dragCard != null) { Drag(e.Location); return; }

            var c = CardAt(e.Location);
            var f = FactAt(c, e.Location);
            var row = f == null ? null : f.Row;
            if (row != hoverRow) { hoverRow = row; Invalidate(); }
            Cursor = OnTitle(c, e.Location) ? Cursors.SizeAll : c != null ? Cursors.Hand : Cursors.Default;
            if (!tipActive) return;
            // The key holds the row's value, so the tooltip is shown again when a live value
            // changes under the mouse.
            string key = c == null ? null : c.Id + "|" + (row == null ? "title" : row.Name + "|" + row.Value);
            if (key == tipKey) return;
            tipKey = key;
            if (c == null) { tip.Hide(this); return; }
            string text;
            if (row != null)
                text = row.Name + ": " + row.Value + (string.IsNullOrEmpty(row.Tip) ? string.Empty : "\n\n" + InfoView.Wrap(Fmt.Units(row.Tip), 90));
            else
            {
                var d = DashCards.Find(c.Id);
                text = c.Title + (d == null ? string.Empty : "\n" + InfoView.Wrap(Fmt.Units(d.Tip), 90))
                    + "\n\nClick to open the details. Drag the title to move the card; right-click for more.";
            }
            // Shown below and to the right of the pointer, for 30 seconds.
            tip.Show(text, this, e.X + Dpi.S(16), e.Y + Dpi.S(18), 30000);
        }

        // The dragged card follows the mouse, and goes to the place in the order whose layout
        // puts it nearest to where it is held.
        void Drag(Point p)
        {
            // A dragged card that is no longer shown ends the drag.
            if (!shown.Contains(dragCard)) { dragCard = null; dragIds = null; return; }
            dragCard.Draw = new RectangleF(p.X - grab.X, p.Y - grab.Y, dragCard.Draw.Width, dragCard.Draw.Height);
            var rest = shown.Where(x => x != dragCard).ToList();
            int best = shown.IndexOf(dragCard), h;
            double bestD = double.MaxValue;
            // Tries the dragged card in each slot among the others; with 5 other cards, that is 6
            // trial layouts.
            for (int i = 0; i <= rest.Count; i++)
            {
                var order = new List<DashCard>(rest);
                order.Insert(i, dragCard);
                // A trial layout only: Place changes no card, and h is not used.
                var at = Place(order, dragCard.Target.Width, out h)[i];
                // The squared distance is enough to compare, so no square root is taken.
                double d = Math.Pow(at.X - dragCard.Draw.X, 2) + Math.Pow(at.Y - dragCard.Draw.Y, 2);
                if (d < bestD) { bestD = d; best = i; }
            }
            // A relayout happens only when the best slot changes, so the other cards move only
            // then.
            if (best != shown.IndexOf(dragCard))
            {
                rest.Insert(best, dragCard);
                dragIds = rest.Select(x => x.Id).ToList();
                Relayout(true);
            }
            anim.Start();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The press is copied and cleared first, so every path below starts the next press
            // afresh.
            var pressed = pressCard;
            var row = pressRow;
            pressCard = null; pressRow = null;
            if (dragCard != null)
            {
                // The shown cards take, in their new order, the places the shown cards had in the
                // saved order, so hidden and filtered-out cards keep theirs.
                var saved = DashCards.Order();
                var moved = dragIds.Where(saved.Contains).ToList();
                var slots = Enumerable.Range(0, saved.Count).Where(i => moved.Contains(saved[i])).ToList();
                // With a saved order [A,B,C,D,E], C hidden and dragIds [D,A,B,E], the slots are
                // 0,1,3,4 and the saved order becomes [D,A,C,B,E].
                for (int i = 0; i < slots.Count; i++) saved[slots[i]] = moved[i];
                dragCard = null;
                dragIds = null;
                DashCards.Save(saved, DashCards.Hidden());
                // dragCard is already cleared, so the dropped card slides from where it was let go
                // into its slot.
                Relayout(true);
                return;
            }
            // Releasing off the pressed card cancels the click.
            if (pressed == null || CardAt(e.Location) != pressed) return;
            var f = FactAt(pressed, e.Location);
            // The link opens only when the press and release fall on the same fact; otherwise the
            // card's page opens.
            if (row != null && f != null && f.Row == row && row.Link != null)
            {
                if (LinkClicked != null) LinkClicked(row);
            }
            else RaisePage(pressed.Page);
        }

        void RaisePage(string page) { if (PageClicked != null) PageClicked(page); }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            HideTip();
            // Clears the hover underline once the mouse leaves the control.
            if (hoverRow != null) { hoverRow = null; Invalidate(); }
        }

        void HideTip()
        {
            tipKey = null;
            tip.Hide(this);
        }

        void CopyCard(DashCard c)
        {
            // Copies every row of the card, not just those left by the filter.
            var text = c.Title + Environment.NewLine + string.Join(Environment.NewLine, c.Rows.Select(r => r.Name + ": " + r.Value).ToArray());
            // Any exception from the clipboard is swallowed, and nothing is copied then.
            try { Clipboard.SetText(text); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                anim.Dispose();
                tip.Dispose();
                menu.Dispose();
                foreach (var f in new[] { fText, fBold, fTitle, fLetter }) if (f != null) f.Dispose();
                if (measure != null) { measure.Dispose(); measureBmp.Dispose(); }
            }
            base.Dispose(disposing);
        }
    }

    // "Choose cards...": one check box per card; each change is saved at once, and the
    // dashboard follows through Settings.Changed.
    public class CardPicker : Form
    {
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000 };

        public CardPicker()
        {
            Text = "Choose cards";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Icon = Program.AppIcon;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(Dpi.S(12));
            Font = new Font("Segoe UI", Settings.Current.FontSize);
            tip.Active = Settings.Current.ShowTooltips;

            var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            list.Controls.Add(new Label { Text = "Tick the cards to show on the Summary dashboard:", AutoSize = true, Margin = new Padding(0, 0, 0, Dpi.S(8)) });
            var hidden = DashCards.Hidden();
            var boxes = new List<CheckBox>();
            foreach (var d in DashCards.All)
            {
                var id = d.Id;
                // Checked is set before the handler is attached, so building the dialog saves
                // nothing; UseMnemonic off shows a title's & as it is.
                var box = new CheckBox { Text = d.Title, AutoSize = true, UseMnemonic = false, Checked = !hidden.Contains(id) };
                tip.SetToolTip(box, InfoView.Wrap(Fmt.Units(d.Tip), 90));
                box.CheckedChanged += delegate
                {
                    // The hidden set is read again on each change, so changes made by the other
                    // boxes are kept.
                    var h = DashCards.Hidden();
                    if (box.Checked) h.Remove(id); else h.Add(id);
                    DashCards.Save(DashCards.Order(), h);
                };
                boxes.Add(box);
                list.Controls.Add(box);
            }

            // Right-to-left flow puts Close, which is added first, at the far right.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(0, Dpi.S(8), 0, 0) };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
            var all = new Button { Text = "Show all", AutoSize = true };
            // Each box that changes fires its own handler, so Show all saves once per box it
            // ticks.
            all.Click += delegate { foreach (var b in boxes) b.Checked = true; };
            buttons.Controls.Add(close);
            buttons.Controls.Add(all);
            // Both Enter and Esc close the dialog.
            AcceptButton = CancelButton = close;
            Controls.Add(list);
            Controls.Add(buttons);
            Theme.Apply(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
