using Xunit;

namespace Tests
{
    public class Part003Tests
    {
        static TestHost Bench(out string packed)
        {
            var h = new TestHost("003");
            packed = h.Run("tp 1.5 1 2.5", "place canningbench-north 1 0 1", "look 1 0 1", "use", "wait 0.1",
                "hold can-empty 1", "gui put 0", "hold redmeat-raw 4", "gui put 1", "wait 0.2", "gui", "use 2.5", "gui take 5", "inv");
            return h;
        }

        [Fact]
        public void CanningBenchOpensGuiAndPacksACan()
        {
            var h = Bench(out var o);
            Assert.DoesNotContain("[Host Error]", h.All);
            Assert.Contains("Dialog GuiDialogCanningBench", o);
            Assert.Contains("Will make 4 servings of meaty stew", o);
            Assert.Contains("hotbar 0*: 1x gardario:can-filled-redmeat", o);
        }
    }
}
