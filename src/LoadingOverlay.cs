using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelriVan {

public static class Anim
{
    // The stop switch for every animation in the app, settable in Settings -> On.
    public static bool On { get { return Settings.Current.Animations; } }

    // A faint circle with an arc over it that fades from its tail to full at its
    // head. Phase is 0..1; the caller supplies it.
    public static void Spinner(Graphics g, RectangleF r, double phase, Color c, float thickness)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var track = new Pen(Color.FromArgb(40, c), thickness))
            g.DrawEllipse(track, r);

        const int steps = 14;
        // The -90 degrees puts phase 0 at the top of the circle. Each of the 14 segments is 18
        // degrees long and starts 20 degrees after the last, so the arc covers 278 degrees.
        float start = (float)(phase * 360 - 90);
        for (int i = 0; i < steps; i++)
        {
            // Alpha climbs from 255/14, about 18, at the tail to 255 at the head.
            int a = (int)(255 * (i + 1) / (double)steps);
            using (var p = new Pen(Color.FromArgb(a, c), thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(p, r, start + i * 20, 18);
        }
    }

    // Cubic ease-out over 'ms'. Used for the whole-form fade instead of a snap
    // between pages.
    public static void FadeIn(Form f, int ms)
    {
        if (!On) { f.Opacity = 1; return; }
        f.Opacity = 0;
        var start = DateTime.Now;
        var t = new Timer { Interval = 15 };
        t.Tick += (s, e) =>
        {
            double k = (DateTime.Now - start).TotalMilliseconds / ms;
            // The form ends fully opaque even if a tick is skipped near the end; a disposed form
            // stops the timer and is left alone.
            if (k >= 1 || f.IsDisposed) { t.Stop(); t.Dispose(); if (!f.IsDisposed) f.Opacity = 1; return; }
            f.Opacity = Ease(k);
        };
        t.Start();
    }

    // Fade out, then call 'done'.
    public static void FadeOut(Form f, int ms, Action done)
    {
        if (!On || f.IsDisposed) { done(); return; }
        var start = DateTime.Now;
        double from = f.Opacity;
        var t = new Timer { Interval = 15 };
        t.Tick += (s, e) =>
        {
            double k = (DateTime.Now - start).TotalMilliseconds / ms;
            // done is also called when the form is disposed mid-fade, so the caller always gets
            // its continuation.
            if (k >= 1 || f.IsDisposed) { t.Stop(); t.Dispose(); done(); return; }
            f.Opacity = from * (1 - Ease(k));
        };
        t.Start();
    }

    public static double Ease(double k)
    {
        // Clamped, so the result stays in 0..1. For example k=0.5 gives 1 - 0.125 = 0.875.
        k = Math.Max(0, Math.Min(1, k));
        return 1 - Math.Pow(1 - k, 3);
    }
}

// Drawn over a page while it is being built, so a slow page never reads as frozen.
public class LoadingOverlay : Control
{
    string title = string.Empty, detail = string.Empty;

    // Fade-out at the end of a build: a picture of the finished page dissolves in.
    Bitmap snapshot;
    DateTime fadeStart;
    bool fading;
    const int FadeMs = 260;

    readonly Timer timer = new Timer { Interval = 16 };
    readonly DateTime born = DateTime.Now;

    public LoadingOverlay()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Visible = false;
        timer.Tick += (s, e) => Tick();
    }

    public void Begin(string title, string detail)
    {
        this.title = title;
        this.detail = detail;
        fading = false;
        DisposeSnapshot();
        Visible = true;
        BringToFront();
        timer.Start();
        Invalidate();
    }

    // Takes a picture of the page and dissolves it in.
    public void End(Control page)
    {
        // An End with no Begin before it does nothing.
        if (!Visible) return;
        if (!Anim.On || page == null || page.Width <= 0 || page.Height <= 0)
            { HideNow(); return; }

        try
        {
            var bmp = new Bitmap(page.Width, page.Height);
            page.DrawToBitmap(bmp, new Rectangle(0, 0, page.Width, page.Height));
            snapshot = bmp;
        }
        catch { HideNow(); return; }

        fading = true;
        fadeStart = DateTime.Now;
        timer.Start();
        Invalidate();
    }

    void HideNow()
    {
        timer.Stop();
        fading = false;
        DisposeSnapshot();
        Visible = false;
    }

    void DisposeSnapshot() { if (snapshot != null) { snapshot.Dispose(); snapshot = null; } }

    void Tick()
    {
        // When the fade time is over, the overlay hides itself and frees the snapshot.
        if (fading && (DateTime.Now - fadeStart).TotalMilliseconds >= FadeMs)
            { HideNow(); return; }
        // Animations turned off: one static frame is painted and the timer stops,
        // so an overlay left on screen doesn't keep ticking to re-draw nothing.
        if (!fading && !Anim.On)
        {
            timer.Stop();
            Invalidate();
            return;
        }
        Invalidate();   // keeps the spinner and the dots moving
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var t = Theme.Current;
        var g = e.Graphics;
        g.Clear(t.Back);

        if (fading && snapshot != null)
        {
            double k = Anim.Ease((DateTime.Now - fadeStart).TotalMilliseconds / FadeMs);
            // Fades AND rises a few pixels as it goes, so the reveal has direction.
            var cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = (float)k };
            using (var ia = new System.Drawing.Imaging.ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                // The offset shrinks from 14 scaled pixels to 0 as the fade ends.
                int lift = (int)((1 - k) * Dpi.S(14));
                g.DrawImage(snapshot, new Rectangle(0, lift, snapshot.Width, snapshot.Height),
                    0, 0, snapshot.Width, snapshot.Height, GraphicsUnit.Pixel, ia);
            }
            return;
        }

        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(detail)) return;

        double now = (DateTime.Now - born).TotalSeconds;
        int size = Dpi.S(46);
        // Centred, but never lower than 170 scaled pixels from the top on a tall page.
        float cx = Width / 2f, cy = Math.Min(Height / 2f, Dpi.S(170));
        var spin = new RectangleF(cx - size / 2f, cy - size / 2f - Dpi.S(20), size, size);

        if (Anim.On)
        {
            // Keyed to wall-clock time so dropped ticks can't make it stall and jump.
            Anim.Spinner(g, spin, (now * 1.1) % 1.0, t.Accent, Dpi.S(4));
        }
        else
        {
            using (var track = new Pen(t.Accent, Dpi.S(4))) g.DrawEllipse(track, spin);
        }

        using (var big = new Font("Segoe UI Semibold", Settings.Current.FontSize + 3))
        using (var b = new SolidBrush(t.Fore))
        {
            // Dots as well as the spinner, so a long wait still shows motion.
            string dots = Anim.On ? new string('.', 1 + (int)(now * 3) % 3) : "...";
            using (var tf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(title + dots.PadRight(3), big, b,
                    new RectangleF(0, spin.Bottom + Dpi.S(16), Width, Dpi.S(30)), tf);
        }

        using (var small = new Font("Segoe UI", Settings.Current.FontSize))
        using (var b = new SolidBrush(t.Muted))
        {
            using (var tf = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(detail, small, b,
                    new RectangleF(Dpi.S(20), spin.Bottom + Dpi.S(48), Width - Dpi.S(40), Dpi.S(60)), tf);
        }

        // Indeterminate bar under the note: motion rather than an invented fraction.
        int barW = Math.Min(Dpi.S(260), Width - Dpi.S(40));
        int barH = Dpi.S(4);
        var bar = new Rectangle((int)(cx - barW / 2), (int)(spin.Bottom + Dpi.S(92)), barW, barH);
        using (var trk = new SolidBrush(Color.FromArgb(40, t.Accent))) g.FillRectangle(trk, bar);
        if (Anim.On)
        {
            double p = (now * 0.8) % 1.0;
            int seg = barW / 3;
            // The segment starts one segment-width left of the bar and leaves at the right. The
            // intersection clips it to the bar, so the edges show part of it.
            int x = bar.Left + (int)((barW + seg) * p) - seg;
            var clipped = Rectangle.Intersect(bar, new Rectangle(x, bar.Top, seg, barH));
            if (clipped.Width > 0)
                using (var b = new LinearGradientBrush(new Rectangle(x - 1, bar.Top, seg + 2, barH),
                            Color.FromArgb(0, t.Accent), t.Accent, 0f))
                {
                    b.SetBlendTriangularShape(0.5f);
                    g.FillRectangle(b, clipped);
                }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); DisposeSnapshot(); }
        base.Dispose(disposing);
    }
}

}
