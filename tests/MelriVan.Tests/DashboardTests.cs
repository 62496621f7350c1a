/*
 * Builds a dashboard canvas from a small RowList grouped into cards. It checks how the saved order
 * and hidden list shape the card list, how a filter narrows it, and whether a click on a card
 * raises PageClicked or LinkClicked. It also checks that Memo turns a null result into an empty
 * one. Make writes both settings into Settings.Current before creating the canvas, and the cards
 * read afterwards reflect them.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelriVan.Tests
{
    public class DashboardTests : TestEnv
    {
        /// <summary>
        /// Exposes a click by sending one left-button down and up at the same point through the
        /// protected mouse handlers.
        /// </summary>
        class Canvas : DashCanvas
        {
            public void Click(Point p)
            {
                var e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
                OnMouseDown(e);
                OnMouseUp(e);
            }
        }

        /// <summary>
        /// order and hidden are pipe-separated card ids. The "No such card" group matches no card,
        /// so it must not appear.
        /// </summary>
        static Canvas Make(string order, string hidden)
        {
            Settings.Current.DashboardOrder = order;
            Settings.Current.DashboardHidden = hidden;
            var r = new RowList();
            r.G("This computer"); r.Add("Computer name", "PC-1");
            r.G("Processor"); r.Add("CPU", "Test CPU");
            r.G("Memory"); r.Add("RAM", "16 GB");
            // A link row whose LinkFind, "Disk 0:", is what the click test expects back from
            // LinkClicked.
            r.G("Storage"); r.AddLink("Disk 0", "Test SSD", Status.None, "storage", "Disk 0:");
            r.G("No such card"); r.Add("Stray", "row");
            var c = new Canvas { Width = 1000 };
            c.SetRows(r);
            return c;
        }

        [Fact]
        public void SavedOrderAndHiddenCards()
        {
            // Storage is missing from the saved order, so it goes after Memory, as in DashCards.All.
            using (var c = Make("Memory|Processor|This computer", "Live usage|Thermal|Processor"))
            {
                // Processor is in the saved order but also hidden, so it is dropped, and the stray
                // group forms no card.
                Assert.Equal(new[] { "Memory", "Storage", "This computer" }, c.Cards.Select(x => x.Id));
                c.Filter = "ssd";
                c.Relayout(false);
                // "ssd" matches only the "Test SSD" value, so matching ignores case.
                Assert.Equal(new[] { "Storage" }, c.Cards.Select(x => x.Id));
            }
        }

        [Fact]
        public void MemoCountsANullResultAsEmpty()
        {
            // Clears the cache so nothing stored under this key by an earlier test can be
            // returned.
            Memo.Clear();
            Assert.Empty(Memo.Get<string>("null list", 30, () => null));
        }

        [Fact]
        public void ClickOpensThePageOrTheFactsLink()
        {
            using (var c = Make("", "Live usage|Thermal"))
            {
                string page = null;
                InfoRow link = null;
                c.PageClicked += p => page = p;
                c.LinkClicked += r => link = r;
                // A point just inside the top-left of Processor's Target raises PageClicked with
                // "cpu" and no link.
                var cpu = c.Cards.First(x => x.Id == "Processor").Target;
                c.Click(new Point(cpu.X + 5, cpu.Y + 5));
                Assert.Equal("cpu", page);
                Assert.Null(link);

                var disk = c.Cards.First(x => x.Id == "Storage").Target;
                // The horizontal middle, Dpi.S(12) above the card's bottom, is where the test
                // expects the Disk 0 link row to be hit.
                c.Click(new Point(disk.X + disk.Width / 2, disk.Bottom - Dpi.S(12)));
                Assert.Equal("Disk 0:", link.LinkFind);
            }
        }
    }
}
