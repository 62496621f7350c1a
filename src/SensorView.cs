/*
 * Shows live sensor readings in a scrolling canvas under a toolbar. Activate and Deactivate start
 * and stop the shared SensorHub, and each Updated event from the hub is marshalled to the UI
 * thread. There the latest snapshot is copied into the canvas and the canvas is resized. The speed
 * box writes the chosen interval to Settings, and ApplySettings mirrors the setting back into the
 * box. The loadingSpeed flag keeps that mirroring from writing the value straight back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVan {
    // The Sensors tab: a scrollable grid of sensor graphs plus a toolbar to freeze the
    // display, reset min/max and change the update speed.
    public class SensorView : UserControl {
        private readonly Panel scroller;
        private readonly SensorCanvas canvas;
        private readonly Label notes;
        private readonly Button reset, pause;
        private readonly ComboBox speed;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// paused drops incoming updates without stopping the hub; active keeps Start and Stop
        /// calls balanced; loadingSpeed marks index changes made by code.
        /// </summary>
        private bool paused, active, loadingSpeed;

        public SensorView() {
            var bar = new Panel { Dock = DockStyle.Top, Height = Dpi.S(40), Tag = "panel",
                Padding = new Padding(Dpi.S(8), Dpi.S(6), Dpi.S(8), Dpi.S(6)) };
            reset = new Button { Text = "Reset min / max", AutoSize = true, Dock = DockStyle.Left };
            pause = new Button { Text = "Pause", AutoSize = true, Dock = DockStyle.Left };
            var lab = new Label { Text = "  Update every:", AutoSize = true, Dock = DockStyle.Left,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(0, Dpi.S(6), 0, 0) };
            speed = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(110),
                Dock = DockStyle.Left };
            speed.Items.AddRange(new object[] { "0.25 second", "0.5 second", "1 second", "2 seconds",
                "5 seconds", "10 seconds" });
            notes = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Padding = new Padding(Dpi.S(10), 0, 0, 0) };
            // Docked controls are laid out from the last one added, so reset ends up leftmost,
            // then pause, the label and the speed box, with notes filling the rest.
            bar.Controls.Add(notes);
            bar.Controls.Add(speed);
            bar.Controls.Add(lab);
            bar.Controls.Add(pause);
            bar.Controls.Add(reset);

            tip.AutoPopDelay = 30000;
            tip.SetToolTip(reset, "Clear the lowest and highest values recorded so far and start tracking "
                + "again from now.\nUseful before running a stress test or a game so the Max column "
                + "shows only that session.");
            tip.SetToolTip(pause, "Freeze the display so you can read the numbers or take a screenshot. "
                + "Click again to resume live updates.");
            tip.SetToolTip(speed, "How often the sensors are read. Faster updates show quick spikes "
                + "but use slightly more CPU.\nThis is the same setting as in Settings and takes effect immediately.");
            reset.Click += (s, e) => SensorHub.Instance.ResetMinMax();
            pause.Click += (s, e) => {
                paused = !paused;
                pause.Text = paused ? "Resume" : "Pause";
            };
            speed.SelectedIndexChanged += (s, e) => {
                if (loadingSpeed) return;
                // This index-to-milliseconds table must stay in the same order as the items above
                // and the copy in ApplySettings; an index of -1 is clamped to 250 ms.
                int[] ms = { 250, 500, 1000, 2000, 5000, 10000 };
                Settings.Current.SensorIntervalMs = ms[Math.Max(0, speed.SelectedIndex)];
                Settings.Apply();
            };

            scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            canvas = new SensorCanvas { Location = new Point(0, 0) };
            scroller.Controls.Add(canvas);
            scroller.Resize += (s, e) => LayoutCanvas();

            // The bar is added last, so it is docked at the top first and the scroller fills the
            // remaining space.
            Controls.Add(scroller);
            Controls.Add(bar);

            // The hub instance outlives this control, so the handler is detached again in Dispose.
            SensorHub.Instance.Updated += OnUpdated;
            ApplySettings();
        }

        public void ApplySettings() {
            Theme.Apply(this);
            canvas.Invalidate();
            loadingSpeed = true;
            int[] ms = { 250, 500, 1000, 2000, 5000, 10000 };
            int ix = Array.IndexOf(ms, Settings.Current.SensorIntervalMs);
            // An interval that is not in the table shows "1 second" without changing the stored
            // setting, because loadingSpeed suppresses the change handler.
            speed.SelectedIndex = ix < 0 ? 2 : ix;
            loadingSpeed = false;
            tip.Active = Settings.Current.ShowTooltips;
            canvas.TipActive = Settings.Current.ShowTooltips;
        }

        // the sensor hub runs only while this tab is active
        public void Activate() {
            // The flag makes repeated calls harmless, so Start is not called twice without a Stop
            // in between.
            if (active) return;
            active = true;
            SensorHub.Instance.Start();
        }
        public void Deactivate() {
            if (!active) return;
            active = false;
            SensorHub.Instance.Stop();
        }

        private void OnUpdated(object sender, EventArgs e) {
            // BeginInvoke queues the refresh on the control's thread; the catch drops the call if
            // the handle goes away between the check and the call.
            if (!active || paused || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)RefreshSensors); } catch { }
        }

        private void RefreshSensors() {
            canvas.Items = SensorHub.Instance.Snapshot();
            notes.Text = SensorHub.Instance.Notes;
            tip.SetToolTip(notes, InfoView.Wrap(SensorHub.Instance.Notes, 90));
            LayoutCanvas();
            canvas.Invalidate();
        }

        /// <summary>
        /// The scroll bar width is subtracted only when the content is taller than the viewport.
        /// For example, with a width of 800, a height of 600, a need of 900 and a 17-pixel scroll
        /// bar, the canvas becomes 781 by 900. Below the scaled 500-pixel minimum width, the panel
        /// scrolls sideways.
        /// </summary>
        private void LayoutCanvas() {
            int need = canvas.RequiredHeight();
            int w = scroller.Width - (need > scroller.Height
                ? SystemInformation.VerticalScrollBarWidth : 0) - 2;
            canvas.Width = Math.Max(Dpi.S(500), w);
            canvas.Height = Math.Max(scroller.ClientSize.Height, need);
        }

        /// <summary>
        /// Returns the last snapshot given to the canvas, which stays frozen while paused.
        /// </summary>
        public List<Sensor> Current { get { return canvas.Items; } }

        protected override void Dispose(bool disposing) {
            SensorHub.Instance.Updated -= OnUpdated;
            base.Dispose(disposing);
        }
    }
}
