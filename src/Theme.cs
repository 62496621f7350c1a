/*
 * Holds two fixed color palettes and pushes the active one onto a WinForms control tree. Current
 * picks Light or Dark from Settings.Current.DarkTheme on every read, so calling Apply again after
 * that setting changes recolors everything. Apply walks the tree depth-first, and ApplyOne picks
 * colors first by control kind, then by Tag. Tool strips and menus get a renderer built on the
 * nested color table, while scrollbars and the title bar are themed through native calls that wait
 * for the window handle. Dpi separately keeps one screen-wide scale factor for 96-DPI layouts.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelriVan {
    /// <summary>
    /// Light and dark color schemes for the whole app. Grid and tree scrollbars are themed by Windows itself
    /// (the DarkMode_Explorer visual style on the Dark theme, Explorer on the Light theme).
    /// </summary>
    public class Theme {
        /// <summary>
        /// Light and Dark are shared static instances with mutable fields, so writing a field
        /// changes it for every later Apply and for every renderer already built from that
        /// instance.
        /// </summary>
        public Color Back, Fore, Panel, Header, HeaderFore, Grid, Accent, Muted, Good, Warn, Bad, Select, SelectFore,
                     GroupBack, Graph1, Graph2, Input;

        public static readonly Theme Light = new Theme {
            Back        = Color.White,
            Fore        = Color.FromArgb(28, 28, 30),
            Panel       = Color.FromArgb(245, 246, 248),
            Header      = Color.FromArgb(24, 52, 92),
            HeaderFore  = Color.White,
            Grid        = Color.FromArgb(226, 229, 234),
            Accent      = Color.FromArgb(0, 102, 204),
            Muted       = Color.FromArgb(105, 112, 122),
            Good        = Color.FromArgb(22, 128, 60),
            Warn        = Color.FromArgb(176, 110, 0),
            Bad         = Color.FromArgb(200, 30, 30),
            Select      = Color.FromArgb(204, 228, 255),
            SelectFore  = Color.Black,
            GroupBack   = Color.FromArgb(234, 239, 246),
            Graph1      = Color.FromArgb(0, 120, 215),
            Graph2      = Color.FromArgb(230, 120, 20),
            Input       = Color.White
        };

        public static readonly Theme Dark = new Theme {
            Back        = Color.FromArgb(30, 31, 34),
            Fore        = Color.FromArgb(225, 227, 230),
            Panel       = Color.FromArgb(40, 42, 46),
            Header      = Color.FromArgb(18, 22, 30),
            HeaderFore  = Color.FromArgb(230, 236, 245),
            Grid        = Color.FromArgb(55, 58, 64),
            Accent      = Color.FromArgb(90, 170, 255),
            Muted       = Color.FromArgb(150, 156, 165),
            Good        = Color.FromArgb(80, 200, 120),
            Warn        = Color.FromArgb(240, 180, 60),
            Bad         = Color.FromArgb(255, 95, 95),
            Select      = Color.FromArgb(38, 79, 120),
            SelectFore  = Color.White,
            GroupBack   = Color.FromArgb(46, 50, 58),
            Graph1      = Color.FromArgb(80, 170, 255),
            Graph2      = Color.FromArgb(255, 160, 70),
            Input       = Color.FromArgb(50, 52, 57)
        };

        public static Theme Current { get { return Settings.Current.DarkTheme ? Dark : Light; } }

        public Color StatusColor(int status) {
            // Unknown status codes fall back to Fore, so they draw as ordinary text instead of
            // failing.
            switch (status) { case Status.Good: return Good; case Status.Warn: return Warn; case Status.Bad: return Bad; default: return Fore; }
        }

        // ---- Theming plumbing: native scrollbars, title bar, ToolStrips/menus. ----

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        extern static int SetWindowTheme(IntPtr hwnd, string app, string idList);
        [DllImport("dwmapi.dll")]
        extern static int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

        public static void Apply(Control root) {
            Theme t = Current;
            ApplyOne(root, t);
            // Recursion lives here rather than in ApplyOne, so children of a control that ApplyOne
            // skips or leaves early are still themed. That includes children of keep-tagged
            // controls.
            foreach (Control c in root.Controls) Apply(c);
        }

        static void ApplyOne(Control c, Theme t) {
            if ((c.Tag as string) == "keep") return;                 // controls tagged "keep" retain their own colors
            // Each branch below returns early, so these control kinds never get the Tag-based
            // header or panel colors or the title-bar call at the end.
            if (c is ToolStrip) {
                ToolStrip ts = (ToolStrip)c;
                ts.Renderer = new ToolStripProfessionalRenderer(new Colors(t));
                ts.BackColor = t.Panel; ts.ForeColor = t.Fore;
                foreach (ToolStripItem i in ts.Items) ApplyItem(i, t);
                return;
            } else if (c is TextBox || c is ComboBox || c is NumericUpDown || c is ListBox) {
                c.BackColor = t.Input; c.ForeColor = t.Fore;
                return;
            } else if (c is Button) {
                Button b = (Button)c;
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = t.Grid;
                b.BackColor = t.Panel; b.ForeColor = t.Fore;
                return;
            } else if (c is TreeView || c is ListView) {
                c.BackColor = t.Back; c.ForeColor = t.Fore;
                DarkScrollbars(c);
                return;
            } else if (c is ScrollableControl && ((ScrollableControl)c).AutoScroll) {
                // No return here: auto-scrolling containers fall through, so they still get
                // Tag-based colors and, for a Form, the title bar.
                DarkScrollbars(c);
            }
            if (c is Form) DarkTitleBar((Form)c);
            // Tag "header" is checked before "panel". Any other tag, or none, gets the plain Back
            // color.
            if ((c.Tag as string) == "header") { c.BackColor = t.Header; c.ForeColor = t.HeaderFore; }
            else if ((c.Tag as string) == "panel") { c.BackColor = t.Panel; c.ForeColor = t.Fore; }
            else { c.BackColor = t.Back; c.ForeColor = t.Fore; }
        }

        public static void ApplyMenu(ToolStripDropDown m) {        // context menus are separate windows
            Theme t = Current;
            // The caller must run this on each menu, and again after a theme switch, because Apply
            // never reaches menus.
            m.Renderer = new ToolStripProfessionalRenderer(new Colors(t));
            m.BackColor = t.Panel; m.ForeColor = t.Fore;
            foreach (ToolStripItem i in m.Items) ApplyItem(i, t);
        }

        /// <summary>
        /// Walks submenus to any depth. Only text boxes get the Input background; other items keep
        /// their back color and rely on the renderer.
        /// </summary>
        static void ApplyItem(ToolStripItem i, Theme t) {
            i.ForeColor = t.Fore;
            if (i is ToolStripTextBox) i.BackColor = t.Input;
            ToolStripDropDownItem dd = i as ToolStripDropDownItem;
            if (dd != null) {
                dd.DropDown.BackColor = t.Panel; dd.DropDown.ForeColor = t.Fore;
                foreach (ToolStripItem sub in dd.DropDownItems) ApplyItem(sub, t);
            }
        }

        static void DarkScrollbars(Control c) {
            try {
                if (!c.IsHandleCreated) {
                    // The handler is removed before it is added, so repeated Apply calls made
                    // before the handle exists attach it only once. It stays attached afterwards,
                    // so a recreated handle is themed again with whatever theme is current at that
                    // moment.
                    c.HandleCreated -= OnHandleForScroll; c.HandleCreated += OnHandleForScroll;
                    return;                                          // retried once the native handle exists
                }
                // On Light, the Explorer style is passed explicitly, so switching back from Dark
                // resets the scrollbars. A failing native call is swallowed and leaves the default
                // look.
                SetWindowTheme(c.Handle, Settings.Current.DarkTheme ? "DarkMode_Explorer" : "Explorer", null);
            } catch { }
        }
        static void OnHandleForScroll(object sender, EventArgs e) { DarkScrollbars((Control)sender); }

        public static void DarkTitleBar(Form f) {
            try {
                if (!f.IsHandleCreated) {
                    f.HandleCreated -= OnHandleForTitle; f.HandleCreated += OnHandleForTitle;
                    return;
                }
                int v = Settings.Current.DarkTheme ? 1 : 0;
                // Attribute 20 is tried first, and 19 is tried with the same value only when that
                // call returns nonzero. Passing 0 on Light clears a dark title bar set earlier.
                if (DwmSetWindowAttribute(f.Handle, 20, ref v, 4) != 0) DwmSetWindowAttribute(f.Handle, 19, ref v, 4);
            } catch { }
        }
        static void OnHandleForTitle(object sender, EventArgs e) { DarkTitleBar((Form)sender); }

        class Colors : ProfessionalColorTable {
            readonly Theme t;
            /// <summary>
            /// The getters read the captured Theme at paint time. UseSystemColors = false makes the
            /// professional renderer use these overrides instead of system colors. Gradients
            /// collapse to flat Panel, and hover, press and check states all share Select, with
            /// Accent borders.
            /// </summary>
            public Colors(Theme th) { t = th; UseSystemColors = false; }
            public override Color ToolStripGradientBegin { get { return t.Panel; } }
            public override Color ToolStripGradientMiddle { get { return t.Panel; } }
            public override Color ToolStripGradientEnd { get { return t.Panel; } }
            public override Color ToolStripBorder { get { return t.Grid; } }
            public override Color MenuBorder { get { return t.Grid; } }
            public override Color ToolStripDropDownBackground { get { return t.Panel; } }
            public override Color ImageMarginGradientBegin { get { return t.Panel; } }
            public override Color ImageMarginGradientMiddle { get { return t.Panel; } }
            public override Color ImageMarginGradientEnd { get { return t.Panel; } }
            public override Color MenuItemSelected { get { return t.Select; } }
            public override Color MenuItemBorder { get { return t.Accent; } }
            public override Color MenuItemSelectedGradientBegin { get { return t.Select; } }
            public override Color MenuItemSelectedGradientEnd { get { return t.Select; } }
            public override Color MenuItemPressedGradientBegin { get { return t.Select; } }
            public override Color MenuItemPressedGradientEnd { get { return t.Select; } }
            public override Color ButtonSelectedHighlight { get { return t.Select; } }
            public override Color ButtonSelectedGradientBegin { get { return t.Select; } }
            public override Color ButtonSelectedGradientMiddle { get { return t.Select; } }
            public override Color ButtonSelectedGradientEnd { get { return t.Select; } }
            public override Color ButtonSelectedBorder { get { return t.Accent; } }
            public override Color ButtonPressedGradientBegin { get { return t.Select; } }
            public override Color ButtonPressedGradientMiddle { get { return t.Select; } }
            public override Color ButtonPressedGradientEnd { get { return t.Select; } }
            public override Color ButtonCheckedGradientBegin { get { return t.Select; } }
            public override Color ButtonCheckedGradientEnd { get { return t.Select; } }
            public override Color SeparatorDark { get { return t.Grid; } }
            public override Color SeparatorLight { get { return t.Panel; } }
            public override Color StatusStripGradientBegin { get { return t.Panel; } }
            public override Color StatusStripGradientEnd { get { return t.Panel; } }
            public override Color GripDark { get { return t.Grid; } }
            public override Color GripLight { get { return t.Panel; } }
        }
    }

    /// <summary>Scaling for 96-DPI designs on high-DPI monitors.</summary>
    public static class Dpi {
        /// <summary>
        /// Init is expected to set this before S is used; until then S returns its input unchanged.
        /// </summary>
        public static float Scale = 1f;
        /// <summary>
        /// A Graphics made from a null window handle measures the whole screen. Only horizontal DPI
        /// is read. If this throws, Scale stays 1 and layouts stay at design size.
        /// </summary>
        public static void Init() { try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Scale = g.DpiX / 96f; } catch { } }
        /// <summary>
        /// Example: at 144 DPI Scale is 1.5, so S(10) returns 15. At 120 DPI Scale is 1.25, and
        /// S(2) gives 2.5, which Math.Round rounds to the even value 2.
        /// </summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }
    }
}
