/*
 * Clicks and double-clicks a ribbon through its own mouse handlers. The tests check that disabled
 * items don't run, and that collapsing is saved in Settings and picked up by a new ribbon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MelriVan.Tests
{
    public class RibbonTests : TestEnv
    {
        // Drives the ribbon through its own mouse handlers, as a real click would.
        class TestRibbon : Ribbon
        {
            public TestRibbon(List<RibbonTab> tabs) : base(tabs) { }
            public void Press(Rectangle r, int clicks = 1)
            {
                // The press lands at the centre of the given rectangle. clicks sets the click
                // count, so 2 acts as a double-click.
                var e = new MouseEventArgs(MouseButtons.Left, clicks, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
                OnMouseDown(e); OnMouseUp(e);
            }
        }

        /// <summary>
        /// Item and tab bounds are private fields, read by reflection once the ribbon has laid them
        /// out.
        /// </summary>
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
            var tab = new RibbonTab("Home");
            tab.Group("G").Large("A", "x", () => { });
            var r = new TestRibbon(new List<RibbonTab> { tab });
            int expanded = r.Height;
            // A double-click on the header collapses the ribbon, makes it shorter and saves the
            // choice.
            r.Press(BoundsOf(tab, "Header"), 2);   // double-click the tab header
            Assert.True(r.Collapsed);
            Assert.True(r.Height < expanded);
            Settings.Load();
            Assert.True(Settings.Current.RibbonCollapsed);
            // A new ribbon starts collapsed because it reads the saved setting.
            Assert.True(new Ribbon(new List<RibbonTab> { tab }).Collapsed);
            r.Press(BoundsOf(tab, "Header"));      // clicking a tab shows the ribbon again
            Assert.False(r.Collapsed);
        }
    }
}
