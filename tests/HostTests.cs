/*
 * Checks the host end to end: a fresh TestHost boots with no "[Host Error]" output and answers
 * both a known and an unknown line, and what one host saves is found again by a second host
 * started on its data folder.
 */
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

        [Fact]
        public void SaveDataComesBackAtTheNextStartOnTheSameFolder()
        {
            var h = new TestHost("006");
            h.Run("place seamarks:beacon-oillamp-unlit 0 111 3", "look 0 111 3", "hold game:bucket-lampoil", "use", "hold game:torch-basic-lit-up", "use", "save");
            Assert.Contains("registryBeacons=1", new TestHost(new[] { "006" }, h.DataPath).Run(".seamarksbeam"));
        }
    }
}
