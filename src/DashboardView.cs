using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MelriVan
{
    // The dashboard: cards laid out across the window, each a coloured block with a
    // letter, a title and a set of facts. Cards can be dragged to a new position
    // and chosen or put back, and what is shown and in what order are kept as the
    // user's preference.
    public class DashboardView : UserControl
    {
        readonly Panel scroller;
        readonly DashCanvas canvas;
        readonly Label hint;
        readonly Button customize;
        readonly Button reset;
        readonly ToolTip tip = new ToolTip { AutoPopDelay = 30000 };

        public event Action<InfoRow> LinkClicked;
        public event Action<string> PageClicked;

        public DashboardView()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = Dpi.S(40),
                Tag = "panel",
                Padding = new Padding(Dpi.S(10), Dpi.S(6), Dpi.S(10), Dpi.S(6))
            };
            customize = new Button
            {
                Text = "Choose cards...",
                AutoSize = true,
                Dock = DockStyle.Right
            };
            reset = new Button
            {
                Text = "Reset layout",
                AutoSize = true,
                Dock = DockStyle.Right
            };
            hint = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Text = "Drag a card by its title to move it  ·  click a card to open its details  ·  right-click for more"
            };
            // Docked controls added later take their edge first, so customize sits at the far
            // right, reset to its left, and the hint fills the rest.
            bar.Controls.Add(hint);
            bar.Controls.Add(reset);
            bar.Controls.Add(customize);

            tip.SetToolTip(customize,
                "Pick which cards appear on the Summary dashboard. Hidden cards can be brought back here at any time.\nChanges apply instantly and are remembered.");
            tip.SetToolTip(reset,
                "Put every card back in its original position and show all hidden cards.");
            tip.SetToolTip(hint,
                "Arrange the dashboard any way you like: press on a card's title bar and drag it to a new spot.\nThe other cards slide out of the way. Your layout is saved automatically.");

            customize.Click += delegate
            {
                using (var f = new CardPicker()) f.ShowDialog(this);
            };
            reset.Click += delegate
            {
                // Reset saves All's order with nothing hidden. It does not clear the saved
                // setting, so cards added later are placed by Order's rule.
                DashCards.Save(DashCards.All.Select(d => d.Id).ToList(), new HashSet<string>());
            };

            scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            canvas = new DashCanvas();
            canvas.LinkClicked += delegate (InfoRow r) { if (LinkClicked != null) LinkClicked(r); };
            canvas.PageClicked += delegate (string p) { if (PageClicked != null) PageClicked(p); };
            canvas.HeightChanged += delegate { LayoutCanvas(); };
            scroller.Controls.Add(canvas);
            scroller.Resize += delegate { LayoutCanvas(); };

            // The alert strip is created after bar, but alerts may still be null when
            // ApplySettings runs from elsewhere, which is why the null checks exist.
            alerts = new AlertStrip { Dock = DockStyle.Top };
            alerts.PageClicked += delegate (string p) { if (PageClicked != null) PageClicked(p); };
            // The same rule applies here: bar is added last, so it docks at the very top, with the
            // alert strip below it and the scroller filling the remaining space.
            Controls.Add(scroller);
            Controls.Add(alerts);
            Controls.Add(bar);

            SensorHub.Instance.Updated += OnSensors;
            ApplySettings();
        }

        AlertStrip alerts;

        public void SetRows(RowList rows)
        {
            canvas.SetRows(rows);
            LayoutCanvas();
        }

        public void SetFilter(string f)
        {
            canvas.Filter = (f ?? string.Empty).Trim();
            canvas.Relayout(false);
            LayoutCanvas();
        }

        public void ReloadAlerts()
        {
            if (alerts != null) alerts.Reload();
        }

        public void ApplySettings()
        {
            Theme.Apply(this);
            if (alerts != null) alerts.ApplySettings();
            tip.Active = Settings.Current.ShowTooltips;
            canvas.TipActive = Settings.Current.ShowTooltips;
            canvas.Relayout(false);
            LayoutCanvas();
            UpdateLive();
        }

        void LayoutCanvas()
        {
            // Cards are first sized for the full width of the scroller.
            int fit = scroller.ClientSize.Width;
            canvas.Width = Math.Max(Dpi.S(360), fit);
            int need = canvas.Relayout(false);
            // A second pass is done only when the cards overflow and the canvas would run under
            // the vertical scrollbar. This is done to avoid a horizontal scrollbar too.
            if (need > scroller.ClientSize.Height && canvas.Width > scroller.ClientSize.Width - SystemInformation.VerticalScrollBarWidth)
            {
                // When the cards need a scrollbar they line up again to the width that is left.
                canvas.Width = Math.Max(Dpi.S(360), scroller.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                need = canvas.Relayout(false);
            }
            // The canvas is at least as tall as the view, so clicks below the last card still
            // reach it.
            canvas.Height = Math.Max(scroller.ClientSize.Height, need);
        }

        // Whether this page listens to the sensors. It does so only while it is
        // visible and at least one of the Live usage and Thermal cards is shown.
        bool live;

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateLive();
        }

        void UpdateLive()
        {
            var hidden = DashCards.Hidden();
            // Sensors stop only when both live cards are hidden; showing either one keeps them
            // running.
            bool want = Visible && !(hidden.Contains("Live usage") && hidden.Contains("Thermal"));
            // The live flag pairs each Start with exactly one Stop, so SensorHub is never stopped
            // more times than it was started.
            if (want && !live) { live = true; SensorHub.Instance.Start(); }
            else if (!want && live) { live = false; SensorHub.Instance.Stop(); }
        }

        // Leaving the page for another one.
        public void Deactivate()
        {
            if (live) { live = false; SensorHub.Instance.Stop(); }
        }

        void OnSensors(object sender, EventArgs e)
        {
            // Sensor events can arrive on another thread; BeginInvoke moves the update to the UI
            // thread. The checks skip updates once the page is off or the control is gone.
            if (!live || IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(delegate { canvas.SetLive(SensorHub.Instance.Snapshot()); }));
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // SensorHub.Instance is long-lived, so this handler has to be removed or the hub keeps
            // a reference to the disposed view, and a Start of this view's is paired with its Stop.
            SensorHub.Instance.Updated -= OnSensors;
            Deactivate();
            base.Dispose(disposing);
        }
    }
}
