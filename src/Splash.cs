/*
 * A borderless, topmost, screen-centered window shows the logo, version and a one-line status
 * while start-up runs; start-up code updates the line through Status, which does nothing once the
 * window is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVan
{
    /// <summary>The small window shown while the main window is being built.</summary>
    public class Splash : Form
    {
        /// <summary>
        /// The only control changed after construction; Status writes into it.
        /// </summary>
        readonly Label status;

        public Splash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            // Sizes and positions here all pass through Dpi.S; the splash is 380 by 150 before
            // that.
            Size = new Size(Dpi.S(380), Dpi.S(150));
            BackColor = Theme.Current.Header;
            ForeColor = Theme.Current.HeaderFore;
            Icon = Program.AppIcon;
            Text = "MelriVan";
            var logo = new PictureBox { Image = Program.Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(Dpi.S(20), Dpi.S(28), Dpi.S(56), Dpi.S(56)) };
            var title = new Label { Text = "MelriVan " + Program.Version, Font = new Font("Segoe UI Semibold", 16f), AutoSize = true, Location = new Point(Dpi.S(90), Dpi.S(30)) };
            var sub = new Label { Text = "System information for Windows - Belvelor LLC", AutoSize = true, Location = new Point(Dpi.S(92), Dpi.S(66)) };
            // AutoEllipsis shortens a status too long for the 340-wide label and ends it with an
            // ellipsis.
            status = new Label { Text = "Starting...", AutoEllipsis = true, Bounds = new Rectangle(Dpi.S(20), Dpi.S(112), Dpi.S(340), Dpi.S(22)) };
            Controls.AddRange(new Control[] { logo, title, sub, status });
        }

        /// <summary>Shows what the start is doing now; the splash is repainted at once, as no message loop runs yet.</summary>
        public void Status(string text)
        {
            // Calls that come after the splash has been closed and disposed are ignored.
            if (IsDisposed) return;
            status.Text = text;
            Refresh();
        }
    }
}
