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
            // Needs no window: the control's Find selects the row this rule picks.
            Assert.Equal(0, InfoView.FindNext(rows, "INTEL", -1));
            Assert.Equal(2, InfoView.FindNext(rows, "intel", 0));
            Assert.Equal(0, InfoView.FindNext(rows, "Intel", 2));     // wraps round to the first row
            Assert.Equal(1, InfoView.FindNext(rows, "gb", 1));        // the selected row itself, last
            Assert.Equal(-1, InfoView.FindNext(rows, "AMD", 0));
        }
    }
}
