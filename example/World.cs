/*
 * Parses a script one line at a time and runs it against a set of games that share one process.
 * Each game is booted in its own load context: the game host is created first, then every plug-in
 * type is attached once its hard dependencies are loaded. After that the game is started as the
 * server or as a joining player. Each command for a player passes through the shapes table and
 * then into that game's host. Every call into a game goes through On, which first sets
 * Wire.Log.Game so that the game's log lines carry its name. Wait advances the shared Wire.Clock
 * in fixed frames and steps each game per frame; once Quit has run, every later command is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace HelExample
{
    // The host's part: a dedicated server and players' games in one process, each in its own load context with its
    // own copies of the game, its engine and the plug-ins, stepped in lockstep on one clock, fed from a script.
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Wait rounds seconds to whole frames: "wait 1" gives Math.Round(50) = 50 frames, and
        /// "wait 0.01" gives Math.Round(0.5) = 0 frames, since rounding goes to even.
        /// </summary>
        public const float FrameSeconds = 0.02f;
        /// <summary>
        /// The server is inserted at index 0, so it is always stepped, shut down and closed before
        /// the players.
        /// </summary>
        private readonly List<Game> games = new List<Game>();
        private bool ended;

        private sealed class Game
        {
            public string Name;
            public Wire.IGameHost Host;
        }

        // Each game loads its own copies of these; Harmony, the image decoder and the wire stay shared.
        private sealed class GameContext : AssemblyLoadContext
        {
            private static readonly string[] own = { "UnityEngine", "UnityEngine.ImageConversionModule", "assembly_valheim", "BepInEx", "Jotunn", "HelResurrection" };

            public GameContext(string name) : base(name)
            {
            }

            /// <summary>
            /// Returning null hands every other assembly (Wire, Harmony and the rest) to the
            /// default context, so those types are the same in all games; that shared identity is
            /// what lets Boot cast the host to Wire.IGameHost.
            /// </summary>
            protected override Assembly Load(AssemblyName name) =>
                own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        public World(TextWriter output)
        {
            Wire.Net.Reset();
            Wire.Log.Output = output;
        }

        public void Run(TextReader script)
        {
            for (var line = script.ReadLine(); line != null; line = script.ReadLine()) Execute(line);
        }

        private static void Report(string text)
        {
            Wire.Log.Game = "script";
            Wire.Log.Write(text);
        }

        public void Execute(string line)
        {
            // Anything after '#' is dropped, and a null separator splits on any whitespace, so
            // "wait 1  # one second" gives ["wait", "1"].
            var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // Blank and comment-only lines return before this check, so they stay silent even
            // after quit.
            if (ended)
            {
                Report($"the world has ended: {line.Trim()}");
                return;
            }
            var verb = words[0];
            var args = words.Skip(1).ToArray();
            // The first argument is tried as a game name for every verb; for "wait" it simply
            // finds nothing.
            var game = args.Length > 0 ? games.FirstOrDefault(g => g.Name == args[0]) : null;
            switch (verb)
            {
                // A verb whose guard fails drops out of the switch, and since shapes has no such
                // key it is reported as an unknown command.
                case "server" when args.Length == 0:
                    if (games.Any(g => g.Name == "server")) Report("there is a server already");
                    else games.Insert(0, Boot("server", host => host.Serve()));
                    return;
                // The name alone or the name with three numbers is accepted, as in "join alice 1 2
                // 3"; a player named "server" is refused.
                case "join" when (args.Length == 1 || args.Length == 4 && args.Skip(1).All(IsNumber)) && args[0] != "server":
                    // A player who has left but still has a context joins again in that same
                    // context rather than booting a new one.
                    if (!games.Any(g => g.Name == "server" && g.Host.InSession)) Report($"no server for {args[0]} to join");
                    else if (game != null && game.Host.InSession) Report($"{args[0]} is in the world already");
                    else
                    {
                        var point = args.Length == 4 ? args.Skip(1).Select(Number).ToArray() : null;
                        if (game == null) games.Add(Boot(args[0], host => host.Join(args[0], point)));
                        else On(game, () => game.Host.Join(args[0], point));
                    }
                    return;
                case "wait" when args.Length == 1 && IsNumber(args[0]):
                    Wait(Number(args[0]));
                    return;
                case "quit" when args.Length == 0:
                    Quit();
                    return;
            }
            // Each checker sees the arguments with the player name at a[0]; for "give",
            // NumberStyles.None accepts digits only, so "give alice -1" or "give alice 1.5" is
            // unknown.
            var shapes = new Dictionary<string, Func<string[], bool>>
            {
                ["down"] = a => a.Length == 2,
                ["up"] = a => a.Length == 2,
                ["look"] = a => a.Length == 3 && a[1] == "grave" || a.Length == 2 && a[1] is "hel" or "none",
                ["move"] = a => a.Length == 4 && a.Skip(1).All(IsNumber),
                ["hurt"] = a => a.Length == 2 && IsNumber(a[1]),
                ["hit"] = a => a.Length == 2,
                ["give"] = a => a.Length == 2 && int.TryParse(a[1], NumberStyles.None, CultureInfo.InvariantCulture, out _),
                ["logout"] = a => a.Length == 1,
                ["show"] = a => a.Length == 1
            };
            // The shape is checked before the name, and the server can never be the target of
            // these verbs.
            if (!shapes.TryGetValue(verb, out var shape) || !shape(args)) Report($"unknown command: {line.Trim()}");
            else if (game == null || game.Name == "server") Report($"no player named {args[0]}: {line.Trim()}");
            else if (verb == "logout") On(game, () => game.Host.Logout());
            else if (verb == "show") On(game, () =>
            {
                Wire.Log.Write("show");
                foreach (var shown in game.Host.Show()) Wire.Log.Write("  " + shown);
            });
            else On(game, () =>
            {
                // A null from Act means the action was taken; any other text is reported against
                // the script line.
                var complaint = game.Host.Act(verb, args.Skip(1).ToArray());
                if (complaint != null) Report($"{complaint}: {line.Trim()}");
            });
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on every machine; exponents such as
        /// "1e2" are accepted too.
        /// </summary>
        private static bool IsNumber(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static void On(Game game, Action action)
        {
            Wire.Log.Game = game.Name;
            action();
        }

        // Starts a game in its own context, then does BepInEx's part: loads the plug-ins whose hard dependencies are there.
        private static Game Boot(string name, Action<Wire.IGameHost> start)
        {
            Wire.Log.Game = name;
            var context = new GameContext(name);
            // The type is looked up in this context's copy of the game assembly, so each game gets
            // separate static state.
            var host = (Wire.IGameHost)Activator.CreateInstance(context.LoadFromAssemblyName(new AssemblyName("assembly_valheim")).GetType("GameHost"));
            var gameObject = context.LoadFromAssemblyName(new AssemblyName("UnityEngine")).GetType("UnityEngine.GameObject");
            // Attributes are matched by their full type name through CustomAttributeData, so the
            // host needs no BepInEx type and creates no plug-in while sorting them.
            var plugins = new[] { "Jotunn", "HelResurrection" }
                .SelectMany(assembly => context.LoadFromAssemblyName(new AssemblyName(assembly)).GetTypes())
                .Where(t => Attributes(t, "BepInEx.BepInPlugin").Any()).ToList();
            var loaded = new HashSet<string>();
            // Passes repeat until one makes no progress: if A hard-depends on B and A is listed
            // first, pass one attaches B, pass two attaches A and pass three stops.
            for (var progress = true; progress;)
            {
                progress = false;
                foreach (var plugin in plugins.ToArray())
                {
                    // a[1] is the boxed flags value; only 1 (hard) counts, and soft dependencies
                    // do not affect order.
                    var needs = Attributes(plugin, "BepInEx.BepInDependency").Where(a => (int)a[1] == 1).Select(a => (string)a[0]);
                    // A plug-in whose hard dependency is never loaded, or whose dependencies form
                    // a cycle, never passes this check and is left in plugins.
                    if (!needs.All(loaded.Contains)) continue;
                    // An incompatible plug-in is removed as well, so it is neither retried nor
                    // reported as missing a dependency.
                    plugins.Remove(plugin);
                    progress = true;
                    var guid = (string)Attributes(plugin, "BepInEx.BepInPlugin").First()[0];
                    // Only GUIDs that are already loaded count, so loading order decides which of
                    // two clashing plug-ins is kept.
                    var clash = Attributes(plugin, "BepInEx.BepInIncompatibility").Select(a => (string)a[0]).FirstOrDefault(loaded.Contains);
                    if (clash != null)
                    {
                        Wire.Log.Write($"[Warning:BepInEx] {guid} is incompatible with {clash} and was not loaded");
                        continue;
                    }
                    // The holder GameObject is named after the GUID and starts with no components;
                    // reflection is used because GameObject is this context's copy.
                    var holder = Activator.CreateInstance(gameObject, guid, Type.EmptyTypes);
                    gameObject.GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(holder, new object[] { plugin });
                    loaded.Add(guid);
                }
            }
            foreach (var plugin in plugins) Wire.Log.Write($"[Warning:BepInEx] {plugin.FullName} is missing a hard dependency and was not loaded");
            // The game is started only after every plug-in is attached.
            start(host);
            return new Game { Name = name, Host = host };
        }

        /// <summary>
        /// Yields each matching attribute's constructor arguments in order; for BepInPlugin that is
        /// [guid, name, version], hence [0] for the GUID.
        /// </summary>
        private static IEnumerable<object[]> Attributes(Type type, string name) =>
            type.GetCustomAttributesData().Where(a => a.AttributeType.FullName == name).Select(a => a.ConstructorArguments.Select(c => c.Value).ToArray());

        // Time passes only here: each frame every game takes its routed calls, then runs its engine frame.
        private void Wait(float seconds)
        {
            for (var frame = 0; frame < Math.Round(seconds / FrameSeconds); frame++)
            {
                Wire.Clock.Delta = FrameSeconds;
                Wire.Clock.Now += FrameSeconds;
                foreach (var game in games) On(game, game.Host.Frame);
            }
        }

        // Every game saves before any is torn down: the first plug-in to go unpatches them all.
        private void Quit()
        {
            foreach (var game in games) On(game, game.Host.Shutdown);
            foreach (var game in games) On(game, game.Host.Close);
            ended = true;
        }

        public void Dispose()
        {
            // With Program's using, a script that never says quit still shuts each game down and
            // closes it.
            if (!ended) Quit();
        }
    }
}
