using Xunit;
namespace ZalleTor.Tests.AppBase
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.True(true); }
    }
}
