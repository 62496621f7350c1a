/*
 * Each public method paints one part into the caller's Graphics and derives every position and
 * size from the given rectangle's width and height, so the same drawing scales to any box. Rounded
 * shapes come from HwDraw.Round, and colours come from the shared palette or literal values.
 * Theme.Current is read only where a shape must match the surface behind it: the empty memory slot
 * and the drive notch. Every brush, pen, font and path is created and disposed inside a using
 * block, so nothing is cached between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelriVan
{
    // Hand-drawn hardware artwork built from plain GDI+ geometry (rounded bodies, gradients, small
    // rectangles and ellipses) so each part looks like what it is: a processor package on a board,
    // a memory module with chips and contact fingers, a graphics card with two fans, a motherboard
    // and the different kinds of drive. All static so any control can reuse the drawing code.
    public static class Pictures
    {
        // shared palette: gold contacts, green circuit board and dark memory chips.
        static readonly Color Gold = Color.FromArgb(214, 170, 60);
        /// <summary>
        /// Board green, used as the lower gradient colour of a fitted memory module and as the fill
        /// of the graphics card's edge-connector strip.
        /// </summary>
        static readonly Color Pcb = Color.FromArgb(22, 112, 68);
        /// <summary>
        /// Dark fill for the memory chips on a module.
        /// </summary>
        static readonly Color Chips = Color.FromArgb(30, 32, 36);

        // A processor as its package sitting on a green board with gold contacts along the edges;
        // brand, series and model are printed on the package, the brand in the accent colour.
        public static void Chip(Graphics g, Rectangle r, Color accent, string brand, string series, string model)
        {
            // Board margin of one fourteenth of the width. The package is inset by twice this on
            // every side, so a 140x140 rectangle gives bw 10 and a 100x100 package.
            int bw = r.Width / 14;
            // Corner radius scales with width: one twelfth, for example 10 px for a 120 px board.
            using (GraphicsPath shp = HwDraw.Round(r, r.Width / 12))
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(30, 120, 76), Color.FromArgb(14, 78, 50), LinearGradientMode.ForwardDiagonal))
                g.FillPath(b, shp);

            // contacts along the board edges
            using (SolidBrush gold = new SolidBrush(Gold))
            {
                // Nine equal divisions per edge, and the loop runs i from 1 to 8, so each of the
                // four edges gets eight contacts with none in the corners. Contacts are square, tr
                // pixels across and never under 2; a 120 px board gives tr 3.
                int tab = 9, tr = Math.Max(2, r.Width / 40);
                for (int i = 1; i < tab; i++)
                {
                    // Multiplying before dividing keeps the integer spacing even. With a width of
                    // 90, contacts sit at x + 10, 20, … 80.
                    int x = r.X + i * r.Width / tab, y = r.Y + i * r.Height / tab;
                    // Top, bottom, left and right rows in turn. Each contact is centred on its
                    // division point and set in by tr from the board edge.
                    g.FillRectangle(gold, x - tr / 2, r.Y + tr, tr, tr);
                    g.FillRectangle(gold, x - tr / 2, r.Bottom - 2 * tr, tr, tr);
                    g.FillRectangle(gold, r.X + tr, y - tr / 2, tr, tr);
                    g.FillRectangle(gold, r.Right - 2 * tr, y - tr / 2, tr, tr);
                }
            }

            // package with an outline
            Rectangle pkg = Rectangle.Inflate(r, -bw * 2, -bw * 2);
            // The package gets its own smaller radius, one fourteenth of its width, so its corners
            // stay tighter than the board's.
            using (GraphicsPath path = HwDraw.Round(pkg, pkg.Width / 14))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(pkg, Color.FromArgb(236, 238, 241), Color.FromArgb(178, 184, 192), LinearGradientMode.ForwardDiagonal))
                    g.FillPath(b, path);
                using (Pen p = new Pen(Color.FromArgb(150, 156, 165)))
                    g.DrawPath(p, path);
            }

            // brand / series / model text on the package
            float lh = pkg.Height;
            // Font sizes follow the package height and never fall below 6 px. The series font
            // drops from 0.15 to 0.12 of the height when the series is longer than 8 characters.
            // For a 100 px package that gives brand 17 px, series 15 or 12 px, and model 11 px.
            using (Font fb = new Font("Segoe UI", Math.Max(6f, lh * 0.17f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font fs = new Font("Segoe UI", Math.Max(6f, lh * (series != null && series.Length > 8 ? 0.12f : 0.15f)), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font fm = new Font("Segoe UI", Math.Max(6f, lh * 0.11f), FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush ab = new SolidBrush(accent))
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(40, 44, 52)))
            using (SolidBrush gray = new SolidBrush(Color.FromArgb(90, 96, 106)))
            {
                // Three stacked bands, as fractions of package height: brand 0.10 to 0.38, series
                // 0.40 to 0.64, model 0.66 to 0.86. A null brand or series draws nothing, and a
                // null or empty model skips the last band.
                g.DrawString(brand ?? string.Empty, fb, ab, new RectangleF(pkg.X, pkg.Y + lh * 0.10f, pkg.Width, lh * 0.28f), sf);
                g.DrawString(series ?? string.Empty, fs, dark, new RectangleF(pkg.X, pkg.Y + lh * 0.40f, pkg.Width, lh * 0.24f), sf);
                if (!string.IsNullOrEmpty(model))
                    g.DrawString(model, fm, gray, new RectangleF(pkg.X, pkg.Y + lh * 0.66f, pkg.Width, lh * 0.20f), sf);
            }
        }

        // A memory module lying across; DIMM has eight chips, SO-DIMM four. When no module is
        // fitted the slot shows as an empty, dashed outline instead.
        public static void Dimm(Graphics g, Rectangle r, bool present, string big, string small, bool soDimm)
        {
            // The theme is used only for the muted colour of an empty slot.
            Theme t = Theme.Current;
            // height of the gold contact-fingers strip below the body
            int fingers = Math.Max(4, r.Height / 7);
            // The finger strip is cut from the body only when a module is fitted; an empty slot
            // outlines the whole rectangle.
            Rectangle body = present ? new Rectangle(r.X, r.Y, r.Width, r.Height - fingers) : r;
            if (!present)
            {
                // Empty slot: a dashed rounded outline with the big text centred in the muted
                // colour. The small text is ignored, and the method returns before any module
                // drawing.
                using (GraphicsPath path = HwDraw.Round(r, 4))
                using (Pen p = new Pen(t.Muted) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawPath(p, path);
                TextRenderer.DrawText(g, big, SystemFonts.DefaultFont, r, t.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // PCB
            using (GraphicsPath path = HwDraw.Round(body, 3))
            using (LinearGradientBrush b = new LinearGradientBrush(body, Color.FromArgb(32, 132, 82), Pcb, LinearGradientMode.Vertical))
                g.FillPath(b, path);
            // memory chips spread across the body
            int nchips = soDimm ? 4 : 8;
            // Chip layout: nchips + 1 gaps, one before each chip and one after the last. For a 240
            // px DIMM, gap is 4 and cw is (240 − 36) / 8 = 25, which leaves a little spare at the
            // right.
            int gap = Math.Max(2, r.Width / 60);
            int cw = (r.Width - gap * (nchips + 1)) / nchips;
            // Chips are 55% of the body height, starting 15% down, so they stay clear of the
            // fingers below.
            int ch = body.Height * 55 / 100;
            using (SolidBrush chip = new SolidBrush(Chips))
                for (int i = 0; i < nchips; i++)
                    g.FillRectangle(chip, r.X + gap + i * (cw + gap), body.Y + body.Height * 15 / 100, cw, ch);
            // the contact fingers, broken by the key notch
            int cen = r.Bottom - fingers;
            // Key notch position: 46% across for a DIMM, 40% for a SO-DIMM. The fingers are 2 px
            // wide every 4 px, and any finger within 4 px of this point is skipped, leaving a
            // visible gap.
            int mid = r.X + r.Width * (soDimm ? 40 : 46) / 100;
            using (SolidBrush gold = new SolidBrush(Gold))
                for (int x = r.X + 3; x < r.Right - 4; x += 4)
                    if (Math.Abs(x - mid) > 4) g.FillRectangle(gold, x, cen, 2, fingers - 1);
            // The white label covers the middle three fifths of the width and 22% to 66% of the
            // body height, drawn over the chips.
            Rectangle lbl = new Rectangle(r.X + r.Width / 5, body.Y + body.Height * 22 / 100, r.Width * 3 / 5, body.Height * 44 / 100);
            using (GraphicsPath lp = HwDraw.Round(lbl, 3))
            using (SolidBrush w = new SolidBrush(Color.FromArgb(245, 246, 248)))
                g.FillPath(w, lp);
            // Label fonts follow the label height: bold at 48% (at least 7 px) and regular at 34%
            // (at least 6 px).
            using (Font bigFont = new Font("Segoe UI", Math.Max(7f, lbl.Height * 0.48f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font smallFont = new Font("Segoe UI", Math.Max(6f, lbl.Height * 0.34f), FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // With no secondary text, the main text takes the whole label, centred.
                if (string.IsNullOrEmpty(small))
                {
                    g.DrawString(big, bigFont, Brushes.Black, lbl, sf);
                }
                else
                {
                    // main text over the secondary line, split into the label's halves
                    g.DrawString(big, bigFont, Brushes.Black, new RectangleF(lbl.X, lbl.Y, lbl.Width, lbl.Height * 0.58f), sf);
                    // The two bands overlap slightly: the main text fills 0 to 58% of the label
                    // and the small text 52 to 98%.
                    using (SolidBrush d = new SolidBrush(Color.FromArgb(70, 76, 86)))
                        g.DrawString(small, smallFont, d, new RectangleF(lbl.X, lbl.Y + lbl.Height * 0.52f, lbl.Width, lbl.Height * 0.46f), sf);
                }
            }
        }

        // A graphics card: a slotted metal bracket, a board strip with gold edge-connector fingers,
        // a dark fan shroud with an accent-coloured trim along its bottom, two fans with curved
        // blades and a hub, and the brand printed at the top of the shroud.
        public static void GraphicsCard(Graphics g, Rectangle r, Color accent, string brand)
        {
            // Bracket width is one fourteenth of the card width and at least 6 px. The board strip
            // and the shroud both start after it.
            int bw = Math.Max(6, r.Width / 14);
            // bracket with its vent slots
            Rectangle brac = new Rectangle(r.X, r.Y, bw, r.Height - r.Height / 8);
            // The bracket runs from the top down to seven eighths of the height.
            using (LinearGradientBrush b = new LinearGradientBrush(brac, Color.FromArgb(200, 204, 210), Color.FromArgb(140, 146, 154), LinearGradientMode.Horizontal))
                g.FillRectangle(b, brac);
            // Vent slots fill the middle two thirds of the bracket height, stepping at least 4 px,
            // each at least 2 px tall and half the bracket wide.
            using (SolidBrush tab = new SolidBrush(Color.FromArgb(90, 95, 104)))
                for (int y = brac.Y + brac.Height / 6; y < brac.Bottom - brac.Height / 6; y += Math.Max(4, brac.Height / 9))
                    g.FillRectangle(tab, brac.X + bw / 4, y, bw / 2, Math.Max(2, brac.Height / 18));
            // The board strip sits in the bottom sixth of the card and is one tenth as tall. Gold
            // fingers hang below its bottom edge from one eighth to three quarters of its width,
            // every 4 px.
            Rectangle edge = new Rectangle(r.X + bw, r.Bottom - r.Height / 6, r.Width - bw - r.Width / 20, r.Height / 10);
            using (SolidBrush pcb = new SolidBrush(Pcb)) g.FillRectangle(pcb, edge);
            using (SolidBrush gold = new SolidBrush(Gold))
                for (int x = edge.X + edge.Width / 8; x < edge.X + edge.Width * 3 / 4; x += 4)
                    g.FillRectangle(gold, x, edge.Bottom, 2, Math.Max(3, r.Height / 14));
            // fan shroud with the accent trim clipped to its shape
            Rectangle shroud = new Rectangle(r.X + bw + 2, r.Y + r.Height / 20, r.Width - bw - 4, r.Height * 7 / 10);
            // Shroud corner radius is one sixth of its height.
            using (GraphicsPath sp = HwDraw.Round(shroud, shroud.Height / 6))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(shroud, Color.FromArgb(70, 74, 82), Color.FromArgb(34, 36, 42), LinearGradientMode.Vertical))
                    g.FillPath(b, sp);
                using (SolidBrush trim = new SolidBrush(accent))
                {
                    // The clip is saved, set to the rounded shroud so the trim's corners follow
                    // the rounding, and then restored so later drawing is not clipped. The saved
                    // region is disposed once it has been put back.
                    Region save = g.Clip;
                    g.SetClip(sp);
                    // The trim is the bottom ninth of the shroud.
                    g.FillRectangle(trim, shroud.X, shroud.Bottom - shroud.Height / 9, shroud.Width, shroud.Height / 9);
                    g.Clip = save;
                    save.Dispose();
                }
            }
            // two fans: a dark opening, seven blades (an arc and a spoke each) and a hub
            int pin = Math.Min(shroud.Height * 80 / 100, shroud.Width * 40 / 100);
            for (int side = 0; side < 2; side++)
            {
                // Fan centres sit at 27% and 73% across the shroud. The vertical centre is that of
                // the shroud above the trim band.
                int cxw = shroud.X + shroud.Width * (side == 0 ? 27 : 73) / 100;
                int cyw = shroud.Y + (shroud.Height - shroud.Height / 9) / 2;
                // Fan diameter is the smaller of 80% of shroud height and 40% of its width, so the
                // fans fit either a tall or a wide shroud without touching.
                Rectangle ring = new Rectangle(cxw - pin / 2, cyw - pin / 2, pin, pin);
                using (SolidBrush mask = new SolidBrush(Color.FromArgb(22, 23, 27))) g.FillEllipse(mask, ring);
                using (Pen edgeP = new Pen(Color.FromArgb(95, 100, 110), Math.Max(1.5f, pin / 22f)))
                {
                    // Seven blades, spaced 2π/7 apart. Each blade has a 40-degree arc on a circle
                    // two thirds of the fan diameter, starting at the blade's angle.
                    for (int i = 0; i < 7; i++)
                    {
                        double a = i * Math.PI * 2.0 / 7.0;
                        g.DrawArc(edgeP, cxw - pin / 3, cyw - pin / 3, pin * 2 / 3, pin * 2 / 3, (float)(a * 180 / Math.PI), 40);
                        // The spoke runs from 0.14 to 0.44 of the diameter out and its outer end
                        // is turned 0.5 rad further, which makes it lean. With pin 70 it goes from
                        // about 10 px to about 31 px from the centre.
                        g.DrawLine(edgeP,
                            cxw + (int)(Math.Cos(a) * pin * 0.14), cyw + (int)(Math.Sin(a) * pin * 0.14),
                            cxw + (int)(Math.Cos(a + 0.5) * pin * 0.44), cyw + (int)(Math.Sin(a + 0.5) * pin * 0.44));
                    }
                }
                // The hub is centred, with a diameter two sevenths of the fan.
                using (SolidBrush axle = new SolidBrush(Color.FromArgb(60, 64, 72))) g.FillEllipse(axle, cxw - pin / 7, cyw - pin / 7, pin * 2 / 7, pin * 2 / 7);
            }
            // The brand is centred in the middle 24% of the shroud width, between the fans, in the
            // top fifth of its height.
            using (Font f = new Font("Segoe UI", Math.Max(6f, shroud.Height * 0.12f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush w = new SolidBrush(Color.FromArgb(225, 228, 232)))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(brand ?? string.Empty, f, w, new RectangleF(shroud.X + shroud.Width * 0.38f, shroud.Y + 1, shroud.Width * 0.24f, shroud.Height * 0.20f), sf);
        }

        /// <summary>
        /// A board seen from above: a green rounded base, a light square with an inset outline near
        /// the top left, four dark bars and a dark strip and square, and six gold dots along the
        /// bottom.
        /// </summary>
        public static void Board(Graphics g, Rectangle r)
        {
            using (GraphicsPath shp = HwDraw.Round(r, 4))
            using (LinearGradientBrush b = new LinearGradientBrush(r, Color.FromArgb(30, 124, 80), Color.FromArgb(14, 82, 52), LinearGradientMode.ForwardDiagonal))
                g.FillPath(b, shp);
            // Both sides of the square use 34% of the width, so it stays square whatever the board
            // height.
            Rectangle chip = new Rectangle(r.X + r.Width * 14 / 100, r.Y + r.Height * 12 / 100, r.Width * 34 / 100, r.Width * 34 / 100);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(205, 208, 214))) g.FillRectangle(b, chip);
            using (Pen p = new Pen(Color.FromArgb(120, 126, 134)))
                g.DrawRectangle(p, Rectangle.Inflate(chip, -chip.Width / 6, -chip.Height / 6));
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(30, 32, 38)))
            {
                // Four bars start 60% across, spaced 8% of the width apart, each 4% wide (at least
                // 2 px) and 46% of the height tall.
                for (int i = 0; i < 4; i++)
                    g.FillRectangle(dim, r.X + r.Width * 60 / 100 + i * r.Width * 8 / 100, r.Y + r.Height * 8 / 100, Math.Max(2, r.Width * 4 / 100), r.Height * 46 / 100);
                g.FillRectangle(dim, r.X + r.Width * 10 / 100, r.Y + r.Height * 68 / 100, r.Width * 60 / 100, Math.Max(3, r.Height * 7 / 100));
                g.FillRectangle(dim, r.X + r.Width * 72 / 100, r.Y + r.Height * 64 / 100, r.Width * 18 / 100, r.Width * 18 / 100);
            }
            // Six gold dots, 11% of the width apart starting at 8%, each width/22 across and at
            // least 3 px.
            using (SolidBrush gold = new SolidBrush(Gold))
                for (int i = 0; i < 6; i++)
                    g.FillEllipse(gold, r.X + r.Width * 8 / 100 + i * r.Width * 11 / 100, r.Bottom - r.Height * 14 / 100, Math.Max(3, r.Width / 22), Math.Max(3, r.Width / 22));
        }

        /// <summary>
        /// Chooses by exact, case-sensitive comparison: "nvme", then "usb", then "hdd". Any other
        /// value, null included, falls through to the SSD drawing.
        /// </summary>
        public static void Drive(Graphics g, Rectangle r, string kind)
        {
            if (kind == "nvme")
            {
                // The NVMe stick takes the middle half of the height and the full width.
                Rectangle body = new Rectangle(r.X, r.Y + r.Height / 4, r.Width, r.Height / 2);
                using (GraphicsPath shp = HwDraw.Round(body, 3))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(28, 30, 34))) g.FillPath(b, shp);
                // Gold contacts run along the left edge every 3 px. Rows within 2 px of 30% down
                // the body are skipped to form the key gap.
                using (SolidBrush gold = new SolidBrush(Gold))
                    for (int y = body.Y + 2; y < body.Bottom - 2; y += 3)
                        if (Math.Abs(y - (body.Y + body.Height * 3 / 10)) > 2) g.FillRectangle(gold, body.X, y, Math.Max(3, body.Width / 16), 2);
                using (SolidBrush ch = new SolidBrush(Color.FromArgb(70, 74, 82)))
                {
                    // Three controller and memory packages at 14%, 36% and 62% across, each three
                    // fifths of the body height.
                    g.FillRectangle(ch, body.X + body.Width * 14 / 100, body.Y + body.Height / 5, body.Width * 16 / 100, body.Height * 3 / 5);
                    g.FillRectangle(ch, body.X + body.Width * 36 / 100, body.Y + body.Height / 5, body.Width * 22 / 100, body.Height * 3 / 5);
                    g.FillRectangle(ch, body.X + body.Width * 62 / 100, body.Y + body.Height / 5, body.Width * 22 / 100, body.Height * 3 / 5);
                }
                // The notch circle is filled with the theme background, so it reads as a cut-out
                // only where the surface behind matches that colour.
                using (SolidBrush notch = new SolidBrush(Theme.Current.Back))
                    g.FillEllipse(notch, body.Right - body.Height / 3, body.Y + body.Height / 2 - body.Height / 6, body.Height / 3, body.Height / 3);
                using (SolidBrush w = new SolidBrush(Color.FromArgb(225, 228, 232)))
                using (Font f = new Font("Segoe UI", Math.Max(6f, body.Height * 0.32f), FontStyle.Bold, GraphicsUnit.Pixel))
                    g.DrawString("NVMe", f, w, body.X + body.Width * 38 / 100, body.Y + body.Height * 0.22f);
            }
            else if (kind == "usb")
            {
                // The USB body takes the right three quarters. The metal plug is one sixth of the
                // width, starts at one twelfth, and is three fifths of the body height.
                Rectangle body = new Rectangle(r.X + r.Width / 4, r.Y + r.Height / 4, r.Width * 3 / 4, r.Height / 2);
                Rectangle plug = new Rectangle(r.X + r.Width / 12, body.Y + body.Height / 5, r.Width / 6, body.Height * 3 / 5);
                using (LinearGradientBrush b = new LinearGradientBrush(plug, Color.FromArgb(220, 222, 226), Color.FromArgb(150, 154, 160), LinearGradientMode.Vertical))
                    g.FillRectangle(b, plug);
                using (GraphicsPath shp = HwDraw.Round(body, body.Height / 3))
                using (SolidBrush bd = new SolidBrush(Color.FromArgb(40, 90, 170))) g.FillPath(bd, shp);
            }
            else
            {
                // HDD and SSD share a grey case three quarters of the width, centred, at full
                // height.
                Rectangle body = new Rectangle(r.X + r.Width / 8, r.Y, r.Width * 3 / 4, r.Height);
                using (GraphicsPath shp = HwDraw.Round(body, 4))
                using (LinearGradientBrush b = new LinearGradientBrush(body, Color.FromArgb(120, 126, 134), Color.FromArgb(70, 74, 82), LinearGradientMode.ForwardDiagonal))
                    g.FillPath(b, shp);
                if (kind == "hdd")
                {
                    // The platter diameter is 80% of the case's smaller side, centred in the case.
                    // The hub is the middle fifth of the platter.
                    int pw = Math.Min(body.Width, body.Height) * 80 / 100;
                    Rectangle platter = new Rectangle(body.X + body.Width / 2 - pw / 2, body.Y + body.Height / 2 - pw / 2, pw, pw);
                    using (LinearGradientBrush b = new LinearGradientBrush(platter, Color.FromArgb(230, 232, 236), Color.FromArgb(160, 164, 170), LinearGradientMode.ForwardDiagonal))
                        g.FillEllipse(b, platter);
                    using (SolidBrush hub = new SolidBrush(Color.FromArgb(90, 94, 100))) g.FillEllipse(hub, platter.X + pw * 2 / 5, platter.Y + pw * 2 / 5, pw / 5, pw / 5);
                    // The arm is at least 2 px thick and runs from the case's lower right to a
                    // point above and right of the platter centre.
                    using (Pen arm = new Pen(Color.FromArgb(50, 52, 58), Math.Max(2, pw / 14)))
                        g.DrawLine(arm, body.Right - body.Width / 8, body.Bottom - body.Height / 6, platter.X + pw / 2 + pw / 6, platter.Y + pw / 4);
                }
                else
                {
                    // SSD - a flat case with a light label across it, no moving parts
                    Rectangle label = new Rectangle(body.X + body.Width / 8, body.Y + body.Height / 5, body.Width * 3 / 4, body.Height * 3 / 5);
                    // The label is inset one eighth each side horizontally and covers the middle
                    // three fifths of the case height.
                    using (SolidBrush w = new SolidBrush(Color.FromArgb(240, 242, 245)))
                        g.FillRectangle(w, label);
                    // The "SSD" text is 42% of the label height, at least 6 px, centred on the
                    // label.
                    using (Font f = new Font("Segoe UI", Math.Max(6f, label.Height * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("SSD", f, Brushes.Black, label, sf);
                }
            }
        }
    }
}
