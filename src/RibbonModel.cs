/*
 * Describes a ribbon as data: tabs hold groups and groups hold items, leaving drawing to other
 * code. RibbonTab.Group and the RibbonGroup builder methods append and return a group, so calls
 * can be chained. Items keep their state as delegates that are evaluated on every property read.
 * The internal rectangles are left for layout code to fill in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MelriVan {
    public class RibbonItem {
        public string Text;
        public string Icon;
        public string Tooltip;
        public bool Large;
        public Action Click;
        /// <summary>
        /// Each one is called on every read of Enabled, Checked or Visible, so it should be cheap.
        /// </summary>
        public Func<bool> IsEnabled, IsChecked, IsVisible;
        public Action<ContextMenuStrip> DropDown; // items filled on demand
        /// <summary>
        /// A hosted item places an existing control in the ribbon at HostWidth, and Host gives it
        /// empty text.
        /// </summary>
        public Control Hosted; public int HostWidth;
        internal Rectangle Bounds;
        /// <summary>
        /// With no delegate, Enabled and Visible default to true while Checked defaults to false.
        /// </summary>
        public bool Enabled { get { return IsEnabled == null || IsEnabled(); } }
        public bool Checked { get { return IsChecked != null && IsChecked(); } }
        public bool Visible { get { return IsVisible == null || IsVisible(); } }
    }
    public class RibbonGroup {
        public string Text;
        public List<RibbonItem> Items = new List<RibbonItem>();
        internal Rectangle Bounds;
        public RibbonGroup(string text) { Text = text; }
        public RibbonGroup Large(string text, string icon, Action click, string tip = null, Func<bool> enabled = null, Func<bool> isChecked = null, Func<bool> visible = null) {
            Items.Add(new RibbonItem { Text = text, Icon = icon, Large = true, Click = click, Tooltip = tip, IsEnabled = enabled, IsChecked = isChecked, IsVisible = visible }); return this;
        }
        public RibbonGroup Small(string text, string icon, Action click, string tip = null, Func<bool> enabled = null, Func<bool> isChecked = null, Func<bool> visible = null) {
            Items.Add(new RibbonItem { Text = text, Icon = icon, Large = false, Click = click, Tooltip = tip, IsEnabled = enabled, IsChecked = isChecked, IsVisible = visible }); return this;
        }
        /// <summary>
        /// Menu items have no Click. Because checked and visible callbacks are never set, they are
        /// always unchecked and visible.
        /// </summary>
        public RibbonGroup LargeMenu(string text, string icon, Action<ContextMenuStrip> fill, string tip = null, Func<bool> enabled = null) {
            Items.Add(new RibbonItem { Text = text, Icon = icon, Large = true, DropDown = fill, Tooltip = tip, IsEnabled = enabled }); return this;
        }
        public RibbonGroup SmallMenu(string text, string icon, Action<ContextMenuStrip> fill, string tip = null, Func<bool> enabled = null) {
            Items.Add(new RibbonItem { Text = text, Icon = icon, Large = false, DropDown = fill, Tooltip = tip, IsEnabled = enabled }); return this;
        }
        public RibbonGroup Host(Control c, int width) { Items.Add(new RibbonItem { Hosted = c, HostWidth = width, Text = string.Empty }); return this; }
    }
    public class RibbonTab {
        public string Text;
        public List<RibbonGroup> Groups = new List<RibbonGroup>();
        internal Rectangle Header;
        public RibbonTab(string text) { Text = text; }
        /// <summary>
        /// Returns the new group so that Large, Small and the menu builders can be chained onto it.
        /// </summary>
        public RibbonGroup Group(string text) { RibbonGroup g = new RibbonGroup(text); Groups.Add(g); return g; }
    }
}
