/*
 * Runs each job of the plug-in as a text script through Worlds.Run, where one example world hosts
 * the server and every player's game, and checks the log that comes back. Most scripts build on
 * AnnWaits, where Ann has died and waits in the chamber, or on BoEnters, where Bo has also prayed
 * his way in. Shown picks a player's last show block. Where an earlier block matters, the raw
 * output is split on "Bo: show" instead. Positions print with two decimals, so each expected point
 * has to match that text exactly.
 */
using System.Linq;
using HelResurrection;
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
            // Bo rejoins without a point after logging out, and his last show expects his first
            // join point (14, 0, 5), so the rejoin restores where he left.
            var output = Run("server\njoin Ann 10 0 5\njoin Bo 14 0 5\nwait 1\nlogout Bo\nwait 1\njoin Bo\nwait 1\nshow Bo\n");
            foreach (var game in new[] { "server", "Ann", "Bo" })
                Assert.Single(output.Split('\n'), l => l.StartsWith(game + ": [Info :Hel Resurrection] Hel Resurrection functional prototype loaded."));
            Assert.Contains("position (14.00, 0.00, 5.00)", Shown(output, "Bo"));
        }

        [Fact]
        public void ADeadPlayerWaitsAtTheGraveThenEntersTheChamberOnAltarZero()
        {
            // One second after the lethal hurt Ann still sees the opening text; after AnnWaits'
            // four seconds it has turned into the waiting text checked below.
            var early = Shown(Run("server\njoin Ann 10 0 5\nwait 1\nhurt Ann 1000\nwait 1\nshow Ann\n"), "Ann");
            Assert.Contains("text Your journey to Hel begins / Hold R to respawn at bed or spawn", early);
            var shown = Shown(Run(AnnWaits + "show Ann\n"), "Ann");
            Assert.Contains("dead", shown);
            // 4.80 and -6.00 are Ann's death point (10, _, 5) plus altar 0's offset (-5.2, _, -11)
            // from the Rules tests, in a room 500 m up.
            Assert.Contains("position (4.80, 502.00, -6.00)", shown);
            Assert.Contains("text Waiting for a friend to revive you / Hold R to respawn at bed or spawn", shown);
            Assert.Contains("audio The Threshold of Hel 1.00", shown);
            Assert.Contains("audio Music 1.00 muted", shown);
        }

        [Fact]
        public void HoldingRGivesUpAndRespawnsAtTheBed()
        {
            // R is held for 2.5 s, past the two-second fill that RespawnHold is tested for, so Ann
            // respawns at her join point with full health and her grave despawns.
            var output = Run(AnnWaits + "down Ann r\nwait 2.5\nup Ann r\nwait 1.5\nshow Ann\n");
            var shown = Shown(output, "Ann");
            Assert.Contains("position (10.00, 0.00, 5.00)", shown);
            Assert.Contains("health 100", shown);
            Assert.DoesNotContain(shown, l => l.StartsWith("text"));
            Assert.Contains("Ann: the grave of Ann despawned", output);
        }

        [Fact]
        public void ReleasingRBeforeTwoSecondsDiscardsTheProgress()
        {
            // The two 1.5 s holds add up to 3 s, but each release resets the fill, so neither
            // reaches two seconds and Ann stays dead.
            var output = Run(AnnWaits + "down Ann r\nwait 1.5\nup Ann r\nwait 0.1\ndown Ann r\nwait 1.5\nup Ann r\nwait 0.1\nshow Ann\n");
            Assert.Contains("text Waiting for a friend to revive you / Hold R to respawn at bed or spawn", Shown(output, "Ann"));
            Assert.Contains("dead", Shown(output, "Ann"));
        }

        [Fact]
        public void AFriendWhoPraysAtTheGraveIsLetIntoTheChamber()
        {
            // Bo holds use for 5 s in all; the first show, after 2 s, catches the prayer midway,
            // and the second comes after he is let in.
            var output = Run(AnnWaits + "look Bo grave Ann\ndown Bo use\nwait 2\nshow Bo\nwait 3\nup Bo use\nshow Bo\n");
            // Index 1 of the split is the text after the first "Bo: show", which is the mid-prayer
            // block.
            Assert.Contains("text Praying  ·  4", output.Split("Bo: show")[1]);
            Assert.Contains("emote despair", output.Split("Bo: show")[1]);
            var shown = Shown(output, "Bo");
            Assert.Contains("position (10.00, 502.00, -11.00)", shown);
            Assert.Contains("npc Hel: " + HelFigure.ArrivalText, shown);
            Assert.Contains("audio Hel: arrival 1.00", shown);
            Assert.Contains("text Hold E near your friend to revive / Walk into the entrance portal to return", shown);
        }

        [Fact]
        public void ATapOpensTheGraveAsTheGameDoesAndStartsNoPrayer()
        {
            // A 0.2 s press stays under the hold threshold that HoldGesture is tested for (a
            // release at 0.34 s is still a tap), so it only opens the grave.
            var output = Run(AnnWaits + "look Bo grave Ann\nshow Bo\ndown Bo use\nwait 0.2\nup Bo use\nwait 1\nshow Bo\n");
            Assert.Contains("hover Ann / [E] Open / [Hold E] Pray", Shown(output, "Bo"));
            Assert.Contains("Bo: Bo opened the grave of Ann (0 items)", output);
            Assert.DoesNotContain(Shown(output, "Bo"), l => l.StartsWith("emote") || l.StartsWith("audio Praying") || l.StartsWith("text"));
        }

        [Fact]
        public void TheFriendRevivesTheSoulOnItsAltar()
        {
            // After entering, Bo moves to Ann's altar and holds use for 5 s; 14 more seconds pass
            // before the shows, and Ann ends 0.2 m above her waiting point, alive with 100 health.
            var output = Run(BoEnters + "wait 1.5\nmove Bo -5.2 0 5\ndown Bo use\nwait 5\nup Bo use\nwait 14\nshow Ann\nshow Bo\n");
            var ann = Shown(output, "Ann");
            Assert.Contains("position (4.80, 502.20, -6.00)", ann);
            Assert.Contains("health 100", ann);
            Assert.Contains("text Walk into the entrance portal to return to the grave", ann);
            Assert.DoesNotContain(Shown(output, "Bo"), l => l.StartsWith("text Hold E near your friend"));
        }

        [Fact]
        public void WalkingIntoThePortalReturnsToTheGrave()
        {
            // Stepping into the portal returns Bo to Ann's grave point lifted 0.1 m, the same
            // point that is saved as the logout point in the next test.
            var shown = Shown(Run(BoEnters + "wait 1.5\nmove Bo 0 -1 -3.5\nwait 1\nshow Bo\n"), "Bo");
            Assert.Contains("position (10.00, 0.10, 5.00)", shown);
            Assert.DoesNotContain(shown, l => l.StartsWith("text"));
        }

        [Fact]
        public void LoggingOutInsideTheChamberAndJoiningAgainPutsThePlayerAtTheGrave()
        {
            // Logging out inside the chamber saves the grave-side point, not Bo's place in the
            // room.
            var output = Run(BoEnters + "logout Bo\nwait 1\njoin Bo\nwait 1\nshow Bo\n");
            Assert.Contains("Bo: saved Bo, logout point (10.00, 0.10, 5.00)", output);
            Assert.Contains("position (10.00, 0.10, 5.00)", Shown(output, "Bo"));
        }

        [Fact]
        public void AVisitorWhoTapsUseOnHelHearsOneOfHerLines()
        {
            // Bo walks to Hel and taps use; Single demands exactly one of her talk lines on
            // screen, and the clip name carries that line's index.
            var shown = Shown(Run(BoEnters + "wait 2.5\nmove Bo 0 0 30\nlook Bo hel\ndown Bo use\nwait 0.1\nup Bo use\nwait 0.1\nshow Bo\n"), "Bo");
            Assert.Contains("hover Hel / [<color=yellow>E</color>] Talk", shown);
            var line = HelFigure.TalkTexts.Single(t => shown.Contains("npc Hel: " + t));
            Assert.Contains($"audio Hel: talk-{System.Array.IndexOf(HelFigure.TalkTexts, line)} 1.00", shown);
        }

        [Fact]
        public void DamageInsideTheRoomDoesNothingWhileOutsideItKills()
        {
            // With two shows, [^2] is the text between them, which is the block shown while Bo was
            // still inside.
            var output = Run(BoEnters + "hurt Bo 1000\nhit Bo hel\nhit Bo hel\nshow Bo\nwait 1.5\nmove Bo 0 -1 -3.5\nwait 1\nhurt Bo 1000\nshow Bo\n");
            var inside = output.Split("Bo: show")[^2];
            // Health 98 after the 1000-point hurt shows that the hurt did not kill him inside the
            // room.
            Assert.Contains("health 98", inside);
            Assert.Contains("fog on RGBA(0.065, 0.012, 0.016, 1.000)", inside);
            Assert.Contains("dead", Shown(output, "Bo"));
        }

        [Fact]
        public void TwoSoulsShareOneRoomAndTheRescuerRevivesTheOneAtHisAltar()
        {
            // Ann and Cy both die, then Bo enters through Ann's grave and revives at the altar at
            // x 5.2. Cy ends at 15.20, -6.00, which is Ann's room at (10, _, 5) plus altar 1's
            // offset (5.2, _, -11), not a point at Cy's own grave. So both souls shared the room
            // opened at Ann's grave, and Ann, not revived, still waits at altar 0.
            var output = Run("server\njoin Ann 10 0 5\njoin Cy 15 0 5\njoin Bo 13 0 5\nwait 1\nhurt Ann 1000\nhurt Cy 1000\nwait 4\n"
                + "look Bo grave Ann\ndown Bo use\nwait 5\nup Bo use\nwait 1.5\nmove Bo 5.2 0 5\ndown Bo use\nwait 5\nup Bo use\nwait 0.5\nshow Ann\nshow Cy\n");
            Assert.Contains("position (15.20, 502.20, -6.00)", Shown(output, "Cy"));
            Assert.Contains("health 100", Shown(output, "Cy"));
            Assert.Contains("position (4.80, 502.00, -6.00)", Shown(output, "Ann"));
            Assert.Contains("text Waiting for a friend to revive you / Hold R to respawn at bed or spawn", Shown(output, "Ann"));
        }
    }
}
