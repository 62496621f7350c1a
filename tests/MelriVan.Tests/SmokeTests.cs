using Xunit;
namespace MelriVan.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void StatusCodes() { Assert.Equal(3, Status.Bad); }
    }
}
