/*
 * Checks InfoView.Wrap's line breaking at a fixed width, and InfoView.Find's case-insensitive
 * search, which moves on from the selected row and wraps back to the top.
 */
using Xunit;
namespace MelriVan.Tests
{
    public class InfoViewTests : TestEnv
    {
        [Fact]
        public void WrapKeepsBreaksFitsWidthAndKeepsLongWordsWhole()
        {
            Assert.Null(InfoView.Wrap(null, 10));
            Assert.Equal("", InfoView.Wrap("", 10));
            string text = "one two three four five six\nshort\r\nsupercalifragilistic word";
            // Wrap keeps a "\r\n" it was given, so the lines are normalised to "\n" before
            // splitting. At width 10, "one two" (7) plus " three" would make 13, so the line
            // breaks there; "three four" is exactly 10 and stays together.
            string[] lines = InfoView.Wrap(text, 10).Replace("\r\n", "\n").Split('\n');
            Assert.Equal(new[] { "one two", "three four", "five six", "short", "supercalifragilistic", "word" }, lines);
            Assert.Contains("short\r\nsuper", InfoView.Wrap(text, 10));
        }

        [Fact]
        public void FindWrapsAroundIgnoresCaseAndFailsWhenAbsent()
        {
            var rows = new RowList();
            rows.Add("Processor", "Intel Core i7");
            rows.Add("Memory", "16 GB");
            rows.Add("Graphics", "Intel UHD 770");
            OnSta(() =>
            {
                using (var view = new InfoView())
                {
                    view.SetRows(rows);
                    // With nothing selected yet the search starts at the first row, and each later
                    // call starts after the selected one.
                    Assert.True(view.Find("INTEL"));
                    Assert.Equal("Processor", view.Selected.Name);
                    Assert.True(view.Find("intel"));
                    Assert.Equal("Graphics", view.Selected.Name);
                    Assert.True(view.Find("Intel"));     // wraps round to the first row
                    Assert.Equal("Processor", view.Selected.Name);
                    Assert.False(view.Find("AMD"));
                }
            });
        }
    }
}
