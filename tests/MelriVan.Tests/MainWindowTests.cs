using System.Linq;
using Xunit;

namespace MelriVan.Tests
{
    /// <summary>The window as Program.Main builds it: the start page, then a row page from the page list.</summary>
    public class MainWindowTests : TestEnv
    {
        [Fact]
        public void OpensTheStartPageAndARowPage()
        {
            Settings.Current.StartPage = "win11";
            OnSta(() =>
            {
                using (var main = new MainForm())
                {
                    PageDef shown = null;
                    main.PageShown += p => shown = p;
                    main.Show();
                    Assert.True(Pump(() => shown != null && shown.Key == "win11"));
                    Assert.Contains(main.Info.Rows, r => r.Name == "Windows 11 compatible");

                    main.Navigate("os", null);
                    Assert.True(Pump(() => shown.Key == "os"));
                    Assert.Same(Pages.Find("os"), main.CurrentPage);
                    Assert.NotEmpty(main.Info.Rows);
                    main.Close();
                }
            });
        }
    }
}
