using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void BootsAndAnswersLines()
        {
            var h = new TestHost();
            Assert.DoesNotContain("[Host Error]", h.All);
            Assert.Contains("Waited 1 s", h.Run("wait 1"));
            Assert.Contains("Unknown line", h.Run("frobnicate"));
        }
    }
}
