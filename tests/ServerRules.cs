/*
 * Tests the server's checks on client messages, plus two client-side checks, without running any
 * player. The constructor clears the wire, starts a server session and writes Ann's dead character
 * and her grave straight into Wire.Net.Records, each pointing at the other. Send advances the
 * shared clock and feeds a packed action to Network.Receive as if it came from a peer, and Replies
 * reads back and clears what the server queued for that peer. Revive runs a full prayer and
 * revival so that the wake-notice tests can start after it. Client.Souls and the chamber are
 * static, so the tests that use them clear them when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelResurrection;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The server's checks on what clients send, the client's check on the soul list and its bodies on the altars, run on a server session of
    // the game stand-in with the characters and graves written straight onto the wire.
    public sealed class ServerRules : IDisposable
    {
        /// <summary>
        /// Peer ids on the wire; each one is also the UserID of the records that peer owns.
        /// </summary>
        private const long Ann = 5001, Bo = 5002, Cy = 5003;
        private const string Reply = "selbedor.helresurrection.reply";
        private readonly GameHost host = new GameHost();
        private readonly ZDOID dead = new ZDOID(Ann, 1), grave = new ZDOID(Ann, 2);
        /// <summary>
        /// Character's ids start at 11, clear of dead (1), grave (2) and the extra grave (3) made
        /// in one test.
        /// </summary>
        private uint next = 10;

        public ServerRules()
        {
            Wire.Net.Reset();
            host.Serve();
            Network.Reset();
            Wire.Net.Peers.AddRange(new[] { Ann, Bo, Cy });
            // The dead character names its grave, and the grave names it back under WaitingKey;
            // the heartbeat test shows that a session needs both links. playerID 77 is the id the
            // revived character must carry.
            Put(dead, Vector3.zero, ("dead", true), (Plugin.WaitingKey, true), (Plugin.GraveKey, grave), ("playerID", 77L));
            Put(grave, Vector3.zero, (Plugin.WaitingKey, dead));
        }

        public void Dispose() => host.Close();

        private static void Put(ZDOID id, Vector3 position, params (string key, object value)[] values)
        {
            // The owner is the id's user, so the peer in the id owns the record.
            var record = new Wire.Record { Owner = id.UserID, Prefab = "Player", Position = new System.Numerics.Vector3(position.x, position.y, position.z) };
            // A ZDOID value is stored as a (UserID, ID) tuple and the position as a
            // System.Numerics vector, because the wire holds only .NET types.
            foreach (var (key, value) in values) record.Values[key] = value is ZDOID z ? (z.UserID, z.ID) : value;
            // Writing to an existing key replaces the record; Revive and the progress test move a
            // character this way.
            Wire.Net.Records[(id.UserID, id.ID)] = record;
        }

        private ZDOID Character(long peer, Vector3 position, params (string key, object value)[] values)
        {
            var id = new ZDOID(peer, ++next);
            Put(id, position, values);
            return id;
        }

        private static void Send(long sender, int action, ZDOID character, ZDOID target, float seconds = 0.2f)
        {
            // Each message first advances the shared clock, by 0.2 s unless told otherwise, so 21
            // prayers span 4.2 s.
            Wire.Clock.Now += seconds;
            var package = new ZPackage();
            package.Write(action);
            package.Write(character);
            package.Write(target);
            // The server reads from a new package built over the written bytes, as it would from a
            // received message.
            Network.Receive(sender, new ZPackage(package.GetArray()));
        }

        // The kinds, and for progress replies the fraction, of the replies sent to a peer since they were last read.
        private static List<(int kind, float progress)> Replies(long peer)
        {
            var replies = Wire.Net.Queue.Where(r => r.To == peer && r.Method == Reply).Select(r =>
            {
                var package = new ZPackage(r.Data);
                var kind = package.ReadInt();
                // Only kind 7 carries a fraction; every other kind reports 0.
                if (kind != 7) return (kind, 0f);
                package.ReadZDOID();
                package.ReadZDOID();
                package.ReadVector3();
                package.ReadVector3();
                package.ReadInt();
                // The fraction comes after two ids, two vectors and an int.
                return (kind, package.ReadSingle());
            }).ToList();
            // Every queued RPC to the peer is dropped, replies or not, so the next call sees only
            // newer traffic.
            Wire.Net.Queue.RemoveAll(r => r.To == peer);
            return replies;
        }

        [Fact]
        public void AHeartbeatOpensASessionOnlyFromTheCharactersOwnerAndForAGraveLinkedBothWays()
        {
            // Bo does not own Ann's character, so his heartbeat opens nothing.
            Send(Bo, 0, dead, grave);
            Assert.Empty(Network.Sessions);
            var other = new ZDOID(Ann, 3);
            // This second grave points to the dead character, but the character points only to the
            // first grave, so this one is refused too.
            Put(other, Vector3.zero, (Plugin.WaitingKey, dead));
            Send(Ann, 0, dead, other);
            Assert.Empty(Network.Sessions);
            Send(Ann, 0, dead, grave);
            Assert.Equal(0, Network.Sessions[grave].Slot);
            // The first soul takes slot 0, and its room is 500 m straight above the grave at the
            // origin.
            Assert.Equal(new Vector3(0, 500, 0), Network.Sessions[grave].Room);
        }

        [Fact]
        public void APrayerCountsOnlyWithinFourMetresAndFromTheGravesOneHelper()
        {
            Send(Ann, 0, dead, grave);
            var far = Character(Bo, new Vector3(4.5f, 0, 0));
            // 4.5 m from the grave is beyond the 4 m reach.
            Send(Bo, 1, far, grave);
            Assert.Equal(ZDOID.None, Network.Sessions[grave].Helper);
            var bo = Character(Bo, new Vector3(3, 0, 0));
            Send(Bo, 1, bo, grave);
            var cy = Character(Cy, new Vector3(0, 0, 2));
            Send(Cy, 1, cy, grave);
            // Cy at 2 m is closer, but Bo already helps, so the helper stays Bo.
            Assert.Equal(bo, Network.Sessions[grave].Helper);
            // Clears Cy's earlier replies before the 20 further prayers.
            Replies(Cy);
            for (var i = 0; i < 20; i++) Send(Cy, 1, cy, grave);
            // Twenty more prayers, 4 s of clock, still get Cy no kind-1 reply.
            Assert.DoesNotContain(Replies(Cy), r => r.kind == 1);
        }

        // Bo prays Ann's soul's way in and revives it; Ann respawns as a new character with her player id.
        private void Revive()
        {
            Send(Ann, 0, dead, grave);
            var bo = Character(Bo, new Vector3(3, 0, 0));
            for (var i = 0; i < 21; i++) Send(Bo, 1, bo, grave);
            // After 21 prayers of 0.2 s from 3 m, Bo is placed at altar 0 of the room above the
            // origin, (-5.2, 501, -11).
            Put(bo, new Vector3(-5.2f, 501, -11));
            for (var i = 0; i < 21; i++)
            {
                Send(Bo, 2, bo, grave);
                // A heartbeat from Ann's soul follows each revive step at the same clock time;
                // after 21 rounds the session is gone.
                Send(Ann, 0, dead, grave, 0);
            }
            Assert.Empty(Network.Sessions);
            // Removing the dead character leaves Ann to reappear as new characters carrying
            // playerID 77.
            Wire.Net.Records.Remove((dead.UserID, dead.ID));
        }

        [Fact]
        public void AWakeNoticeCountsOnlyFromTheSoulsPeerInsideTheRoomWithinAMinute()
        {
            Revive();
            var outside = Character(Ann, new Vector3(0, 0, 0), ("playerID", 77L));
            // Three notices that must not count: one from outside the room, one from Bo's peer
            // even though it is inside and has Ann's player id, and one from Ann inside but 61 s
            // late.
            Send(Ann, 6, outside, grave);
            var impostor = Character(Bo, new Vector3(-5.2f, 501.2f, -11), ("playerID", 77L));
            Send(Bo, 6, impostor, grave);
            var ann = Character(Ann, new Vector3(-5.2f, 501.2f, -11), ("playerID", 77L));
            Send(Ann, 6, ann, grave, 61);
            Replies(Ann);
            Replies(Bo);
            // Action 10 then gets Ann no reply at all and Bo no kind-11 reply.
            Send(Ann, 10, outside, grave);
            Send(Ann, 10, ann, grave);
            Send(Bo, 10, impostor, grave);
            Assert.Empty(Replies(Ann));
            Assert.DoesNotContain(Replies(Bo), r => r.kind == 11);
        }

        [Fact]
        public void AWakeNoticeInTimeMakesTheRevivedSoulAMemberUntilItLeaves()
        {
            Revive();
            var ann = Character(Ann, new Vector3(-5.2f, 501.2f, -11), ("playerID", 77L));
            // This notice comes 0.2 s after the revival, from inside the room and from Ann's own
            // peer, so it counts and action 10 is answered with kind 11.
            Send(Ann, 6, ann, grave);
            Replies(Ann);
            Send(Ann, 10, ann, grave);
            Assert.Contains(Replies(Ann), r => r.kind == 11);
            // After action 5 the membership ends, and action 10 goes unanswered.
            Send(Ann, 5, ann, grave);
            Replies(Ann);
            Send(Ann, 10, ann, grave);
            Assert.Empty(Replies(Ann));
        }

        [Fact]
        public void ProgressRepliesStopWhenTheHelperStepsMoreThanThreeMetresFromTheAltar()
        {
            Send(Ann, 0, dead, grave);
            var bo = Character(Bo, new Vector3(3, 0, 0));
            for (var i = 0; i < 21; i++) Send(Bo, 1, bo, grave);
            Put(bo, new Vector3(-5.2f, 501, -11));
            Replies(Bo);
            Send(Bo, 2, bo, grave);
            Send(Bo, 2, bo, grave);
            Assert.Contains(Replies(Bo), r => r.kind == 7 && r.progress > 0);
            // z -7.9 is 3.1 m from the altar's -11, just over the three-metre limit; replies with
            // negative progress may still come.
            Put(bo, new Vector3(-5.2f, 501, -7.9f));
            for (var i = 0; i < 5; i++) Send(Bo, 2, bo, grave);
            Assert.DoesNotContain(Replies(Bo), r => r.kind == 7 && r.progress >= 0);
        }

        [Fact]
        public void AWaitingSoulLiesOnItsAltarWithItsHeadTowardTheHeadstone()
        {
            // A soul in slot 0 is listed for the client before the chamber is built at the
            // origin's room; then one frame runs and the bodies are posed.
            Client.Souls[grave] = new Client.Soul { Grave = grave, Dead = dead, Slot = 0 };
            Chamber.Create(new Vector3(0, 500, 0), dead);
            host.Frame();
            Chamber.Pose();
            var body = Chamber.Root.GetComponentsInChildren<MeshFilter>().Single(f => f.name == "SoulMesh");
            // The stand-in's body mesh holds four corners a bone, hips first and the head third; the headstone is at +z.
            var vertices = body.sharedMesh.vertices.Select(v => body.transform.TransformPoint(v)).ToArray();
            // Vertex 8 starts the head bone and vertex 0 the hips, so the head must be more than
            // 0.5 m nearer the headstone.
            Assert.True(vertices[8].z > vertices[0].z + 0.5f);
            Client.Souls.Clear();
            Chamber.Destroy();
        }

        [Fact]
        public void ASoulListOfMoreThanTenOrWithASlotOutsideZeroToNineLeavesTheListAsItWas()
        {
            // Builds a kind-8 soul list in which each entry is a grave id, a dead id, a slot and a
            // name; the first entry takes the given slot and the others take i % 10.
            ZPackage List(int count, int slot)
            {
                var package = new ZPackage();
                package.Write(8);
                package.Write(count);
                for (var i = 0; i < count; i++)
                {
                    package.Write(new ZDOID(Ann, (uint)(100 + i)));
                    package.Write(new ZDOID(Ann, (uint)(200 + i)));
                    package.Write(i == 0 ? slot : i % 10);
                    package.Write("Soul");
                }
                return new ZPackage(package.GetArray());
            }
            // A valid list of two souls fills slots 0 and 1.
            Client.Receive(Network.ServerId, List(2, 0));
            Assert.Equal(2, Client.Souls.Count);
            // Eleven entries, slot 10 and slot -1 are each refused as a whole list, so slots 0 and
            // 1 remain.
            Client.Receive(Network.ServerId, List(11, 0));
            Client.Receive(Network.ServerId, List(3, 10));
            Client.Receive(Network.ServerId, List(3, -1));
            Assert.Equal(new[] { 0, 1 }, Client.Souls.Values.Select(s => s.Slot).OrderBy(s => s));
            Client.Souls.Clear();
        }
    }
}
