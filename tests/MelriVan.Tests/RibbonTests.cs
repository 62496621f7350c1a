using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MelriVan.Tests
{
    public class RibbonTests
    {
        // Drives the ribbon through its own mouse handlers, as a real click would.
        class TestRibbon : Ribbon
        {
            public TestRibbon(List<RibbonTab> tabs) : base(tabs) { }
            public void Press(Rectangle r, int clicks = 1)
            {
                var e = new MouseEventArgs(MouseButtons.Left, clicks, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
                OnMouseDown(e); OnMouseUp(e);
            }
        }

        static Rectangle BoundsOf(object o, string field) { return (Rectangle)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        [Fact]
        public void ClickRunsEnabledItemsOnly()
        {
            int on = 0, off = 0;
            var tab = new RibbonTab("Home");
            tab.Group("G").Large("On", "x", () => on++).Small("Off", "x", () => off++, enabled: () => false);
            var r = new TestRibbon(new List<RibbonTab> { tab }) { Collapsed = false };
            r.Press(BoundsOf(tab.Groups[0].Items[0], "Bounds"));
            r.Press(BoundsOf(tab.Groups[0].Items[1], "Bounds"));
            Assert.Equal(1, on);
            Assert.Equal(0, off);
        }

        [Fact]
        public void CollapseIsKeptInSettings()
        {
            // A portable MelriVan.ini next to the binaries takes the save instead of the user's settings file.
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelriVan.ini");
            Settings old = Settings.Current;
            try
            {
                File.WriteAllText(ini, string.Empty);
                Settings.Current = new Settings { RibbonCollapsed = false };
                var tab = new RibbonTab("Home");
                tab.Group("G").Large("A", "x", () => { });
                var r = new TestRibbon(new List<RibbonTab> { tab });
                int expanded = r.Height, changed = 0;
                r.CollapsedChanged += delegate { changed++; };
                r.Press(BoundsOf(tab, "Header"));
                r.Press(BoundsOf(tab, "Header"), 2);   // double-click the tab header
                Assert.True(r.Collapsed);
                Assert.True(Settings.Current.RibbonCollapsed);
                Assert.Contains("RibbonCollapsed=True", File.ReadAllText(ini));
                Assert.True(r.Height < expanded);
                Assert.Equal(1, changed);
                Assert.True(new Ribbon(new List<RibbonTab> { tab }).Collapsed);
                r.Press(BoundsOf(tab, "Header"));      // clicking a tab shows the ribbon again
                Assert.False(r.Collapsed);
                Assert.False(Settings.Current.RibbonCollapsed);
            }
            finally { Settings.Current = old; File.Delete(ini); }
        }
    }
}
