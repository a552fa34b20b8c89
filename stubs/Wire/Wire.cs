// The wire between the games of one process: the shared clock, the log, the routed RPCs in flight and the ZDO
// records that every game's ZDOMan reads and writes. Only .NET types, loaded once and shared by every game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace Wire
{
    public static class Clock
    {
        public static double Now;
        public static float Delta;
    }

    public static class Log
    {
        public static string Game = "";
        public static TextWriter Output = Console.Out;

        public static void Write(string line)
        {
            lock (Output) Output.WriteLine($"{Game}: {line}");
        }
    }

    public sealed record Rpc(long From, long To, string Method, byte[] Data);

    public sealed class Record
    {
        public long Owner;
        public string Prefab = "";
        public Vector3 Position;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public static class Net
    {
        public static readonly List<Rpc> Queue = new List<Rpc>();
        public static readonly Dictionary<(long user, uint id), Record> Records = new Dictionary<(long, uint), Record>();
        public static readonly List<long> Peers = new List<long>();
        public static long Server;
        private static long next;

        public static long NewId() => ++next + 1000;

        public static void Reset()
        {
            Queue.Clear();
            Records.Clear();
            Peers.Clear();
            Server = 0;
            Clock.Now = 0;
        }
    }
}

namespace Wire
{
    // What the host does to one game: sessions, the engine frame, the player's hands, and what the screen shows.
    public interface IGameHost
    {
        bool InSession { get; }
        void Serve();
        void Join(string name, float[] point);
        void Logout();
        void Shutdown();
        void Close();
        void Frame();
        string Act(string verb, string[] args);
        string[] Show();
    }
}
