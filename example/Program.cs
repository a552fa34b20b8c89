using System;
using System.IO;

namespace HelExample
{
    // Runs a script (a file named on the command line, or standard input) in a world of games.
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var script = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
            using var world = new World(System.Console.Out);
            world.Run(script);
        }
    }
}
