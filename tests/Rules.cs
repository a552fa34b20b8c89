/*
 * Exercises the plug-in's standalone pieces directly: the respawn hold, the smoothing of revival
 * progress, the tap-or-hold gesture, the chamber's geometry, the theme's loading and the choice of
 * Hel's talk lines. Tests run one at a time across the whole assembly, because the test classes
 * share static state such as Wire.Net and Client.Souls.
 */
using System.Linq;
using HelResurrection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The rules the jobs rest on that need no game running.
    public sealed class Rules
    {
        [Fact]
        public void RespawnHoldFillsInTwoSecondsAndReleaseOrLostPermissionDiscardsIt()
        {
            var hold = new RespawnHold();
            Assert.False(hold.Step(true, true, 10));
            Assert.False(hold.Step(true, true, 11.5f));
            // From 10 to 11.5 is 1.5 s of the 2 s fill, giving 0.75.
            Assert.Equal(0.75f, hold.Progress, 3);
            Assert.True(hold.Step(true, true, 12));
            Assert.False(hold.Step(false, true, 12.1f));
            Assert.Equal(0, hold.Progress);
            hold.Step(true, true, 13);
            // With permission lost at 14.5 the hold empties, and the next step at 15.5 starts over
            // from zero even though 2.5 s have passed since 13.
            Assert.False(hold.Step(true, false, 14.5f));
            Assert.Equal(0, hold.Progress);
            Assert.False(hold.Step(true, true, 15.5f));
            Assert.Equal(0, hold.Progress);
        }

        [Fact]
        public void RevivalProgressGoesStaleSnapsOnDropsClearsOnNegativeAndNeverPredictsTheEnd()
        {
            var progress = new RevivalProgress();
            progress.Receive(0.5f, 100, 10);
            // Progress counts as active for about 0.7 s after a report: 0.6 s later it still is,
            // 0.71 s later it is not.
            Assert.True(progress.Active(10.6f));
            Assert.False(progress.Active(10.71f));
            progress.Receive(0.8f, 100, 20);
            Assert.Equal(0.8f, progress.Evaluate(20, 100), 3);
            // A lower report snaps the value down at once instead of easing toward it.
            progress.Receive(0.7f, 100, 20.1f);
            Assert.Equal(0.7f, progress.Evaluate(20.1f, 100), 3);
            progress.Receive(0.98f, 100, 20.2f);
            // After a 0.98 report the evaluated value stays between 0 and 0.99, so the end is
            // never shown before it is reported.
            for (var t = 20.3f; t < 20.9f; t += 0.1f) Assert.InRange(progress.Evaluate(t, 101), 0, 0.99f);
            progress.Receive(-1, 101, 20.9f);
            Assert.False(progress.Active(20.9f));
            Assert.Equal(0, progress.Evaluate(20.9f, 101));
        }

        [Fact]
        public void HoldGestureTellsATapFromAHoldAndCancelsWhenInvalid()
        {
            var gesture = new HoldGesture();
            Assert.Equal(HoldGesture.Result.None, gesture.Step(false, true, 0));
            gesture.Begin(0);
            // Still held at 0.3 s is not yet a hold, and a release at 0.34 s is a tap; held to
            // 1.35 s after Begin(1), it becomes a hold.
            Assert.Equal(HoldGesture.Result.None, gesture.Step(true, true, 0.3f));
            Assert.Equal(HoldGesture.Result.Tap, gesture.Step(false, true, 0.34f));
            gesture.Begin(1);
            Assert.Equal(HoldGesture.Result.Hold, gesture.Step(true, true, 1.35f));
            // A release after the hold has already fired reports nothing more.
            Assert.Equal(HoldGesture.Result.None, gesture.Step(false, true, 1.5f));
            gesture.Begin(2);
            // Passing false as Step's second argument ends a held gesture as Cancelled.
            Assert.Equal(HoldGesture.Result.Cancelled, gesture.Step(true, false, 2.1f));
            Assert.Equal(HoldGesture.Result.None, gesture.Step(false, true, 2.2f));
        }

        [Fact]
        public void AltarsPairAcrossTheHallAndTheRoomIsItsOuterWalls()
        {
            // Even slots sit at x -5.2 and odd slots at +5.2, with each pair 5 m further along z
            // starting from -11: slot 3 is pair 1 at -6, and slot 9 is pair 4 at -11 + 20 = 9.
            Assert.Equal(new Vector3(-5.2f, 1, -11), Chamber.AltarPosition(0));
            Assert.Equal(new Vector3(5.2f, 1, -11), Chamber.AltarPosition(1));
            Assert.Equal(new Vector3(5.2f, 1, -6), Chamber.AltarPosition(3));
            Assert.Equal(new Vector3(5.2f, 1, 9), Chamber.AltarPosition(9));
            var room = new Vector3(10, 500, 5);
            // 13.9 m out in x and y and 21.9 m in z is still inside; 14 in x or y, 22 in z, or 0.5
            // below the floor is outside.
            Assert.True(Chamber.Contains(room + new Vector3(13.9f, 13.9f, -21.9f), room));
            Assert.False(Chamber.Contains(room + new Vector3(14, 1, 0), room));
            Assert.False(Chamber.Contains(room + new Vector3(0, 1, 22), room));
            Assert.False(Chamber.Contains(room + new Vector3(0, -0.5f, 0), room));
            Assert.False(Chamber.Contains(room + new Vector3(0, 14, 0), room));
        }

        [Fact]
        public void TheThemeLoadsFromItsWav()
        {
            // Reads the embedded resource as a clip 3 s long with one channel, named after the
            // second argument.
            var theme = ChamberMusic.LoadWav("HelResurrection.Theme.wav", "The Threshold of Hel");
            Assert.Equal(3f, theme.length, 3);
            Assert.Equal(1, theme.channels);
            Assert.Equal("The Threshold of Hel", theme.name);
        }

        [Fact]
        public void NoTalkLineRepeatsWithinFour()
        {
            var lines = Enumerable.Range(0, 40).Select(_ => HelFigure.ChooseTalk()).ToArray();
            for (var i = 1; i < lines.Length; i++) Assert.DoesNotContain(lines[i], lines.Skip(System.Math.Max(0, i - 4)).Take(System.Math.Min(i, 4)));
        }
    }
}
