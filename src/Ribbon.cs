/*
 * Paints a ribbon as one owner-drawn control: a strip of tab headers with a collapse chevron at
 * the right end, and under it the groups of the selected tab. Relayout computes every header,
 * group and item rectangle, and the control's Height, from the current fonts and item visibility.
 * OnPaint and the mouse handlers only read those rectangles, so a change to fonts, tabs, collapsed
 * state or visibility has to go through Relayout first. Small and hosted items stack three to a
 * column while large items take a column of their own, and hosted controls are real child controls
 * placed over their slots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MelriVan {
    /// <summary>
    /// Owner-drawn ribbon for the RibbonTab/RibbonGroup/RibbonItem model: a row of tab headers, then
    /// the selected tab's groups side by side. Item state (Enabled, Checked, Visible) is read from
    /// the model's delegates at every layout and paint, so RefreshState() is all a caller needs.
    /// </summary>
    public class Ribbon : Control {
        public readonly List<RibbonTab> Tabs;
        /// <summary>Raised after Collapsed changes; the new Height is already set.</summary>
        public event EventHandler CollapsedChanged;

        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 400, ReshowDelay = 100 };
        readonly Timer tipTimer = new Timer { Interval = 450 };
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// down is the item the left button went down on, and open is the item whose drop-down menu
        /// is showing; the hover fields hold whatever is under the mouse.
        /// </summary>
        RibbonTab selected, hoverTab;
        RibbonItem hover, down, open;
        /// <summary>
        /// Set when a single click on a tab expanded a collapsed ribbon, so the second click of the
        /// same double-click doesn't collapse it again.
        /// </summary>
        bool collapsed, hoverCollapse, justExpanded;
        Font ownFont, capFont;
        int tabH, rowH, capH;

        public Ribbon(List<RibbonTab> tabs) {
            Tabs = tabs ?? new List<RibbonTab>();
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            selected = Tabs.Count > 0 ? Tabs[0] : null;
            // The field is set directly, so the saved state comes back without raising
            // CollapsedChanged or saving again.
            collapsed = Settings.Current.RibbonCollapsed;
            menu.Closed += delegate { open = null; Invalidate(); };
            tipTimer.Tick += delegate { tipTimer.Stop(); ShowTip(); };
            ApplySettings();
        }

        public bool Collapsed {
            get { return collapsed; }
            set {
                if (collapsed == value) return;
                collapsed = value;
                // The setting is only stored here; UserCollapse is what calls
                // Settings.Current.Save.
                Settings.Current.RibbonCollapsed = value;
                Relayout();
                Invalidate();
                if (CollapsedChanged != null) CollapsedChanged(this, EventArgs.Empty);
            }
        }

        RibbonTab SelectedTab {
            get { return selected; }
            // A tab that isn't in Tabs, null included, is ignored.
            set { if (value == selected || !Tabs.Contains(value)) return; selected = value; Relayout(); Invalidate(); }
        }

        /// <summary>Theme, font size or tooltip setting changed.</summary>
        public void ApplySettings() {
            Font old = ownFont;
            Font = ownFont = new Font("Segoe UI", Settings.Current.FontSize);
            // The previous font is disposed only after Font points at the new one, so the control
            // never holds a disposed font.
            if (old != null) old.Dispose();
            if (capFont != null) capFont.Dispose();
            capFont = new Font("Segoe UI", Math.Max(7f, Settings.Current.FontSize - 1f));
            BackColor = Theme.Current.Panel; ForeColor = Theme.Current.Fore;
            tip.Active = Settings.Current.ShowTooltips;
            foreach (RibbonItem i in AllItems()) if (i.Hosted != null) Theme.Apply(i.Hosted);
            Relayout();
            Invalidate();
        }

        /// <summary>Re-reads every item's Enabled/Checked/Visible: visibility can change the layout.</summary>
        public void RefreshState() { Relayout(); Invalidate(); }

        IEnumerable<RibbonItem> AllItems() {
            foreach (RibbonTab t in Tabs) foreach (RibbonGroup g in t.Groups) foreach (RibbonItem i in g.Items) yield return i;
        }

        // ---- Layout ----

        int Pad { get { return Dpi.S(4); } }
        int LargeIcon { get { return Dpi.S(32); } }
        int SmallIcon { get { return Dpi.S(16); } }
        int Arrow { get { return Dpi.S(10); } }
        /// <summary>
        /// A square as tall as the tab strip, set in from the right edge of the control.
        /// </summary>
        Rectangle CollapseButton { get { return new Rectangle(Width - tabH - Dpi.S(2), 0, tabH, tabH); } }

        static int TextW(string s, Font f) { return string.IsNullOrEmpty(s) ? 0 : TextRenderer.MeasureText(s, f, Size.Empty, TextFormatFlags.NoPrefix).Width; }

        /// <summary>A large item's caption, on two lines when it is wide and two lines fit under the icon.</summary>
        string[] LargeLines(string text) {
            text = text ?? string.Empty;
            // One line is kept when the caption has no space, is at most 64 scaled pixels wide, or
            // when the icon, a gap and two text lines wouldn't fit in the three rows a large item
            // spans.
            if (text.IndexOf(' ') < 0 || TextW(text, Font) <= Dpi.S(64) || LargeIcon + Dpi.S(6) + 2 * Font.Height > 3 * rowH) return new[] { text };
            string[] best = null; int bestW = int.MaxValue;
            // Tries a split at every space and keeps the one whose wider half is narrowest; for
            // "Open log file" it compares "Open"/"log file" with "Open log"/"file". On a tie the
            // earlier split wins.
            for (int i = text.IndexOf(' '); i >= 0; i = text.IndexOf(' ', i + 1)) {
                string[] two = { text.Substring(0, i), text.Substring(i + 1) };
                int w = Math.Max(TextW(two[0], Font), TextW(two[1], Font));
                if (w < bestW) { bestW = w; best = two; }
            }
            return best;
        }

        int ItemWidth(RibbonItem i) {
            if (i.Hosted != null) return Dpi.S(i.HostWidth);
            int arrow = i.DropDown != null ? Arrow : 0;
            if (i.Large) {
                int w = 0;
                foreach (string l in LargeLines(i.Text)) w = Math.Max(w, TextW(l, Font));
                // A large item is at least its icon plus 8 scaled pixels on each side, or its
                // widest caption line plus the arrow and 6 pixels on each side.
                return Math.Max(LargeIcon + 2 * Dpi.S(8), w + arrow + 2 * Dpi.S(6));
            }
            return Pad + (i.Icon != null ? SmallIcon + Pad : 0) + TextW(i.Text, Font) + arrow + Dpi.S(6);
        }

        /// <summary>Places tab headers, groups and the visible items of the selected tab, sets Height.</summary>
        void Relayout() {
            rowH = Math.Max(Dpi.S(24), Font.Height + Dpi.S(8));
            tabH = Font.Height + Dpi.S(10);
            capH = capFont.Height + Dpi.S(4);
            // Falls back to the first tab when the selected one was removed or none was set.
            if (selected == null || !Tabs.Contains(selected)) selected = Tabs.Count > 0 ? Tabs[0] : null;   // tabs may be added later
            int x = Dpi.S(6);
            foreach (RibbonTab t in Tabs) {
                int w = TextW(t.Text, Font) + Dpi.S(20);
                t.Header = new Rectangle(x, 0, w, tabH);
                x += w;
            }
            int top = tabH + 1 + Pad, gx = Dpi.S(4);
            // Every tab's bounds are cleared first, so items of unselected tabs stay empty;
            // painting and hit testing skip them, and the placement below hides their hosted
            // controls.
            foreach (RibbonTab t in Tabs) foreach (RibbonGroup g in t.Groups) {
                g.Bounds = Rectangle.Empty;
                foreach (RibbonItem i in g.Items) i.Bounds = Rectangle.Empty;
            }
            if (!collapsed && selected != null) {
                foreach (RibbonGroup g in selected.Groups) {
                    int ix = gx + Pad;
                    List<RibbonItem> col = new List<RibbonItem>();
                    // Lays out the pending column: each item in it gets the width of the widest,
                    // one row apiece, and x moves on only if the column had items.
                    Action flush = delegate {
                        int cw = 0;
                        foreach (RibbonItem i in col) cw = Math.Max(cw, ItemWidth(i));
                        for (int k = 0; k < col.Count; k++) col[k].Bounds = new Rectangle(ix, top + k * rowH, cw, rowH);
                        if (col.Count > 0) ix += cw + Dpi.S(2);
                        col.Clear();
                    };
                    // Small items A and B, then large L, then small C, for example, give a column
                    // holding A and B, then L at full height, then a column holding C.
                    foreach (RibbonItem i in g.Items) {
                        if (!i.Visible) continue;
                        // Hosted controls always go into columns, even when marked Large.
                        if (i.Large && i.Hosted == null) {
                            flush();
                            i.Bounds = new Rectangle(ix, top, ItemWidth(i), 3 * rowH);
                            ix += i.Bounds.Width + Dpi.S(2);
                        } else {
                            col.Add(i);
                            if (col.Count == 3) flush();
                        }
                    }
                    flush();
                    if (ix == gx + Pad) continue;   // nothing visible: the group is left out
                    // A group is at least as wide as its caption plus 8 scaled pixels on each
                    // side.
                    int gw = Math.Max(ix - gx + Pad, TextW(g.Text, capFont) + 2 * Dpi.S(8));
                    g.Bounds = new Rectangle(gx, tabH + 1, gw, Pad + 3 * rowH + capH);
                    gx += gw + 1;
                }
            }
            // Hosted controls are children of the ribbon, shown only where their item is laid out.
            foreach (RibbonItem i in AllItems()) {
                if (i.Hosted == null) continue;
                // Each hosted control is added to Controls once, on the first layout that sees it.
                if (i.Hosted.Parent != this) Controls.Add(i.Hosted);
                bool show = !i.Bounds.IsEmpty;
                if (show) {
                    i.Hosted.Width = i.Bounds.Width;
                    i.Hosted.Location = new Point(i.Bounds.X, i.Bounds.Y + Math.Max(0, (rowH - i.Hosted.Height) / 2));
                }
                i.Hosted.Visible = show;
            }
            // When collapsed, the ribbon is just the tab strip and its separator line.
            int h = tabH + 1 + (collapsed ? 0 : Pad + 3 * rowH + capH + Dpi.S(2));
            if (Height != h) Height = h;
        }

        // ---- Painting ----

        protected override void OnPaint(PaintEventArgs e) {
            Theme t = Theme.Current;
            Graphics g = e.Graphics;
            g.Clear(t.Panel);
            using (Pen grid = new Pen(t.Grid))
            using (SolidBrush accent = new SolidBrush(t.Accent))
            using (SolidBrush hot = new SolidBrush(Mix(t.Panel, t.Select, 0.6))) {
                foreach (RibbonTab tab in Tabs) {
                    bool sel = tab == selected;
                    // Only unselected tabs get the hover fill; the selected tab is shown by accent
                    // text and an underline.
                    if (tab == hoverTab && !sel) g.FillRectangle(hot, tab.Header);
                    TextRenderer.DrawText(g, tab.Text, Font, tab.Header, sel ? t.Accent : t.Fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    if (sel) g.FillRectangle(accent, tab.Header.X + Dpi.S(6), tabH - Dpi.S(3), tab.Header.Width - Dpi.S(12), Dpi.S(3));
                }
                Rectangle cb = CollapseButton;
                if (hoverCollapse) g.FillRectangle(hot, cb);
                int cx = cb.X + cb.Width / 2, cy = cb.Y + cb.Height / 2, d = Dpi.S(4);
                using (Pen p = new Pen(t.Muted, Math.Max(1f, Dpi.Scale * 1.5f))) {
                    int s = collapsed ? 1 : -1;     // ^ collapses, v pins the ribbon open again
                    g.DrawLines(p, new[] { new Point(cx - d, cy - s * d / 2), new Point(cx, cy + s * d / 2), new Point(cx + d, cy - s * d / 2) });
                }
                g.DrawLine(grid, 0, tabH, Width, tabH);
                if (collapsed || selected == null) return;
                foreach (RibbonGroup grp in selected.Groups) {
                    if (grp.Bounds.IsEmpty) continue;
                    Rectangle gb = grp.Bounds;
                    // Hosted items are skipped because their child controls paint themselves.
                    foreach (RibbonItem i in grp.Items) if (!i.Bounds.IsEmpty && i.Hosted == null) DrawItem(g, i, t);
                    Rectangle cap = new Rectangle(gb.X, gb.Bottom - capH, gb.Width, capH);
                    TextRenderer.DrawText(g, grp.Text, capFont, cap, t.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                    g.DrawLine(grid, gb.Right, gb.Top + Pad, gb.Right, gb.Bottom - Pad);
                }
                g.DrawLine(grid, 0, Height - 1, Width, Height - 1);
            }
        }

        void DrawItem(Graphics g, RibbonItem i, Theme t) {
            Rectangle b = i.Bounds;
            bool en = i.Enabled, chk = i.Checked;
            // An item looks pressed while its menu is open, or while the button that went down on
            // it is still over it; disabled items never look pressed.
            bool pressed = en && (open == i || (down == i && hover == i));
            // Checked items get their fill even when disabled, so the checked state stays visible.
            if (pressed || chk || (en && hover == i)) {
                using (SolidBrush f = new SolidBrush(pressed ? t.Select : chk ? Mix(t.Panel, t.Select, 0.85) : Mix(t.Panel, t.Select, 0.6)))
                    g.FillRectangle(f, b);
                using (Pen p = new Pen(chk || pressed ? t.Accent : t.Grid)) g.DrawRectangle(p, b.X, b.Y, b.Width - 1, b.Height - 1);
            }
            Color fore = !en ? t.Muted : (pressed || chk) ? t.SelectFore : t.Fore;
            TextFormatFlags tf = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            if (i.Large) {
                int s = LargeIcon;
                DrawIcon(g, i.Icon, new Rectangle(b.X + (b.Width - s) / 2, b.Y + Dpi.S(3), s, s), en);
                string[] lines = LargeLines(i.Text);
                int y = b.Y + Dpi.S(5) + s, lh = Font.Height;
                for (int k = 0; k < lines.Length; k++) {
                    bool last = k == lines.Length - 1;
                    // The drop-down arrow trails the last caption line, so that line is centred
                    // together with the arrow.
                    int w = TextW(lines[k], Font) + (last && i.DropDown != null ? Arrow : 0);
                    int lx = b.X + (b.Width - w) / 2;
                    TextRenderer.DrawText(g, lines[k], Font, new Rectangle(lx, y, w + Dpi.S(2), lh), fore, tf);
                    if (last && i.DropDown != null) DrawArrow(g, lx + w - Arrow / 2, y + lh / 2, fore);
                    y += lh;
                }
            } else {
                int x = b.X + Pad;
                if (i.Icon != null) { DrawIcon(g, i.Icon, new Rectangle(x, b.Y + (b.Height - SmallIcon) / 2, SmallIcon, SmallIcon), en); x += SmallIcon + Pad; }
                // Small items clip their text before the arrow and end it with an ellipsis when it
                // doesn't fit.
                int right = b.Right - (i.DropDown != null ? Arrow : 0);
                TextRenderer.DrawText(g, i.Text, Font, new Rectangle(x, b.Y, right - x, b.Height), fore, tf | TextFormatFlags.EndEllipsis);
                if (i.DropDown != null) DrawArrow(g, b.Right - Arrow / 2 - Dpi.S(2), b.Y + b.Height / 2, fore);
            }
        }

        static void DrawIcon(Graphics g, string name, Rectangle r, bool enabled) {
            Image img = Icons.Get(name, r.Width);
            if (enabled) { g.DrawImage(img, r); return; }
            using (ImageAttributes ia = new ImageAttributes()) {
                // Matrix33 scales alpha, so a disabled icon is drawn at 35% opacity.
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.35f });     // faded for disabled items
                g.DrawImage(img, r, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
            }
        }

        static void DrawArrow(Graphics g, int cx, int cy, Color c) {
            int d = Dpi.S(3);
            using (SolidBrush b = new SolidBrush(c))
                g.FillPolygon(b, new[] { new Point(cx - d, cy - d / 2), new Point(cx + d + 1, cy - d / 2), new Point(cx, cy + d / 2 + 1) });
        }

        /// <summary>
        /// Blends each channel linearly and drops alpha: red 200 mixed toward 0 with f = 0.6, for
        /// example, gives 200 - 120 = 80.
        /// </summary>
        static Color Mix(Color a, Color b, double f) { return Color.FromArgb((int)(a.R + (b.R - a.R) * f), (int)(a.G + (b.G - a.G) * f), (int)(a.B + (b.B - a.B) * f)); }

        // ---- Mouse ----

        RibbonItem ItemAt(Point p) {
            // Hosted items are not matched here, since their own child controls take the mouse.
            if (collapsed || selected == null) return null;
            foreach (RibbonGroup g in selected.Groups)
                foreach (RibbonItem i in g.Items)
                    if (i.Hosted == null && !i.Bounds.IsEmpty && i.Bounds.Contains(p)) return i;
            return null;
        }

        RibbonTab TabAt(Point p) {
            foreach (RibbonTab t in Tabs) if (t.Header.Contains(p)) return t;
            return null;
        }

        /// <summary>A collapse or expand the user asked for is saved at once.</summary>
        void UserCollapse(bool value) {
            if (value == collapsed) return;
            Collapsed = value;
            Settings.Current.Save();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            HideTip();
            // The collapse button is tested before the tabs because it sits in the tab strip row.
            if (CollapseButton.Contains(e.Location)) { UserCollapse(!collapsed); return; }
            RibbonTab tab = TabAt(e.Location);
            if (tab != null) {
                // Trace: on a collapsed ribbon, the first click (Clicks 1) sets justExpanded and
                // expands, and the second (Clicks 2) sees the flag and leaves the ribbon open. On
                // an open ribbon, the second click collapses it.
                SelectedTab = tab;
                // A double-click collapses; the double-click that began by expanding a collapsed
                // ribbon leaves it open, as the first click already did what the user wanted.
                if (e.Clicks >= 2) { if (!justExpanded) UserCollapse(!collapsed); justExpanded = false; }
                else { justExpanded = collapsed; UserCollapse(false); }
                return;
            }
            RibbonItem i = ItemAt(e.Location);
            if (i == null || !i.Enabled) return;
            // Drop-down items act on mouse down and never enter the down state.
            if (i.DropDown != null) { OpenMenu(i); return; }
            down = i;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // down is cleared first, so no release, inside or outside the item, leaves it looking
            // pressed.
            RibbonItem d = down;
            down = null;
            if (d == null) return;
            Invalidate();
            // The click fires only when the button is released inside the item and the item is
            // still enabled.
            if (d.Bounds.Contains(e.Location) && d.Enabled && d.Click != null) d.Click();
        }

        void OpenMenu(RibbonItem i) {
            menu.Items.Clear();
            // The item's delegate rebuilds the menu on every open; if it adds nothing, no menu
            // shows and the item doesn't look pressed.
            i.DropDown(menu);
            Theme.ApplyMenu(menu);
            if (menu.Items.Count == 0) return;
            open = i;
            Invalidate();
            menu.Show(this, new Point(i.Bounds.Left, i.Bounds.Bottom));
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            RibbonItem i = ItemAt(e.Location);
            // Items take priority over tabs, and tabs over the collapse button, so at most one
            // hover target is set.
            RibbonTab t = i == null ? TabAt(e.Location) : null;
            bool c = i == null && t == null && CollapseButton.Contains(e.Location);
            // When nothing changed, there is no repaint and a pending tooltip timer keeps running.
            if (i == hover && t == hoverTab && c == hoverCollapse) return;
            hover = i; hoverTab = t; hoverCollapse = c;
            Invalidate();
            HideTip();
            // Tab headers never get a tooltip; only items with tooltip text and the collapse
            // button start the delay.
            if ((i != null && !string.IsNullOrEmpty(i.Tooltip)) || c) tipTimer.Start();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            hover = null; hoverTab = null; hoverCollapse = false;
            HideTip();
            Invalidate();
        }

        void HideTip() { tipTimer.Stop(); tip.Hide(this); }

        void ShowTip() {
            if (!Settings.Current.ShowTooltips || !IsHandleCreated) return;
            string text = hoverCollapse ? (collapsed ? "Show the ribbon again" : "Collapse the ribbon to its tab names (or double-click a tab)")
                        : hover != null ? hover.Tooltip : null;
            if (string.IsNullOrEmpty(text)) return;
            Rectangle r = hoverCollapse ? CollapseButton : hover.Bounds;
            // The tip is wrapped at 70 characters, shown just under its target, and pulled left so
            // a 300-pixel tip stays inside the control.
            tip.Show(InfoView.Wrap(text, 70), this, Math.Max(0, Math.Min(r.X, Width - Dpi.S(300))), r.Bottom + Dpi.S(2), 30000);
        }

        protected override void Dispose(bool disposing) {
            // Disposes the timer, tooltip, menu and caption font.
            if (disposing) { tipTimer.Dispose(); tip.Dispose(); menu.Dispose(); if (capFont != null) capFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
