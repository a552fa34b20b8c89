using System.IO;
using System.Linq;
using HelExample;

namespace Tests
{
    // Runs scripts in the example's world and reads back what it printed.
    public static class Worlds
    {
        // Ann dies with nothing on her and waits in the chamber; Bo stands 3 m from her grave.
        public const string AnnWaits = "server\njoin Ann 10 0 5\njoin Bo 13 0 5\nwait 1\nhurt Ann 1000\nwait 4\n";

        // ... and Bo prays at her grave until he is let in.
        public const string BoEnters = AnnWaits + "look Bo grave Ann\ndown Bo use\nwait 5\nup Bo use\n";

        public static string Run(string script)
        {
            var output = new StringWriter();
            using (var world = new World(output)) world.Run(new StringReader(script + "quit\n"));
            return output.ToString();
        }

        // The lines of NAME's last show.
        public static string[] Shown(string output, string name)
        {
            var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var start = System.Array.LastIndexOf(lines, name + ": show");
            return lines.Skip(start + 1).TakeWhile(l => l.StartsWith(name + ":   ")).Select(l => l.Substring(name.Length + 4)).ToArray();
        }
    }
}
