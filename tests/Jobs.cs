using Xunit;
using static Tests.Worlds;

namespace Tests
{
    // Each job of the plug-in, run end to end in the example's world of a server and players' games.
    public sealed class Jobs
    {
        [Fact]
        public void EveryGameLoadsThePluginOnce()
        {
            var output = Run("server\njoin Ann 10 0 5\njoin Bo 14 0 5\nwait 1\nlogout Bo\nwait 1\njoin Bo\nwait 1\nshow Bo\n");
            foreach (var game in new[] { "server", "Ann", "Bo" })
                Assert.Single(output.Split('\n'), l => l.StartsWith(game + ": [Info   :Hel Resurrection] Hel Resurrection functional prototype loaded."));
            Assert.Contains("position (14.00, 0.00, 5.00)", Shown(output, "Bo"));
        }
    }
}
