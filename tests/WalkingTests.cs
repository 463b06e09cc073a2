using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BuddyUp.Tests
{
    public class WalkingTests
    {
        [Fact]
        public void TheStickWalksAnnToHerPlaceBesideBobAsHeWalks()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            Assert.Contains("Walking with Bob.", ann.Do("walk Bob"));
            session.Wait(1);
            bob.Do("move 0 1 2");
            session.Wait(1);
            // Walking along with him, a gap to his right (slot 0), level with him.
            var (a, b) = (ann.Where("Ann"), ann.Where("Bob"));
            Assert.InRange(a.X - b.X, 0.7f, 1.3f);
            Assert.InRange(a.Z - b.Z, -0.5f, 1f);
            session.Wait(3);
            (a, b) = (ann.Where("Ann"), ann.Where("Bob"));
            Assert.True(b.Z > 6.5f);
            Assert.InRange(a.X - b.X, 0.7f, 1.3f);
            Assert.InRange(a.Z - b.Z, -0.5f, 0.5f);
            // By the stick and the game's own walking, never a hop.
            Assert.DoesNotContain("Hopped", ann.Take());
            Assert.Contains("You're walking with Bob.", ann.Do("buddy"));

            Assert.Contains("Stopped walking.", ann.Do("walk stop"));
            bob.Do("move 0 -1 1");
            session.Wait(2);
            Assert.Equal(a.Z, ann.Where("Ann").Z);
        }

        [Fact]
        public void BobsSitSeatsAnnBesideHimInHisActivityAndHisStandingUpStandsHerUp()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            ann.Do("walk Bob");
            ann.Do("click icon");
            session.Wait(2);
            // Twice, the second time from another spot: what SitTracker shares is where each sit ends up.
            for (int round = 0; round < 2; round++)
            {
                Assert.Contains("Sat down: Read Book.", bob.Do("sit Read 1"));
                session.Wait(2);
                // Bob sits at (3, 0, 0) facing 0: Ann sits 0.85 m to his right, in his activity.
                Assert.Contains("Ann (you) at (3.85, 0.00, 0.00) facing 0, seated: Book", ann.Do("where"));
                Assert.Contains("\"Sitting with Bob\"", ann.Do("screen"));
                // SitTracker shared the seat she was moved onto, so Bob's copy sees her there.
                Assert.Contains("Ann at (3.85, 0.00, 0.00) facing 0, seated: Book", bob.Do("where"));

                bob.Do("key Space");
                session.Wait(1);
                Assert.Contains("Ann (you) at (3.85, 0.00, 0.00) facing 0, standing", ann.Do("where"));
                var screen = ann.Do("screen");
                Assert.Contains("\"Bob stood up, so you did too\" notice", screen);
                Assert.Contains("\"Walking beside Bob\"", screen);
                ann.Do("move 0 1 0.2");
                session.Wait(2);
            }
        }

        [Fact]
        public void OwnKeysWinOverTheStickWhileHeld()
        {
            using var session = new Session();
            var (ann, _) = session.Buddies("Ann", "Bob");
            ann.Do("walk Bob");
            session.Wait(2);
            ann.Do("move -1 0 1");
            session.Wait(1);
            // Her own stick took her 3.5 m left, away from her place at x 4.
            Assert.True(ann.Where("Ann").X < 1f);
            session.Wait(2);
            Assert.InRange(ann.Where("Ann").X, 3.3f, 4.3f);
        }

        [Fact]
        public void StuckBehindTheWallJumpsTwiceThenHopsAndFarBehindHopsAtOnce()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            // Bob walks round the end of the wall (z 9.75 to 10.25, x -10 to 10) to its far side,
            // 14 m from Ann: near enough to walk, but the wall is in her way.
            bob.Do("move 1 0 3");
            session.Wait(3);
            bob.Do("move 0 1 4");
            session.Wait(4);
            bob.Do("move -1 0 3");
            session.Wait(3.5f);
            ann.Do("walk Bob");
            int jumps = 0;
            bool up = false;
            string said = "";
            for (int i = 0; i < 300 && !said.Contains("Hopped over"); i++)
            {
                session.Wait(1 / 30f);
                said += ann.Take();
                var a = ann.Where("Ann");
                if (a.Y > 0.1f && !up) jumps++;
                up = a.Y > 0.1f;
                Assert.True(a.Z < 9.75f || said.Contains("Hopped over"));
            }
            Assert.Equal(2, jumps);
            Assert.True(ann.Where("Ann").Z > 10.25f);

            // Bob walks 31 m off before Ann walks with him again: past CatchUpDistance (25 m).
            ann.Do("walk stop");
            bob.Do("move -1 0 9");
            session.Wait(9.5f);
            ann.Do("walk Bob");
            session.Wait(0.5f);
            Assert.Contains("\"Hopped over to Bob\" notice", ann.Do("screen"));
            var (near, him) = (ann.Where("Ann"), ann.Where("Bob"));
            Assert.True(him.X < -25f);
            Assert.InRange(near.Z - him.Z, 0.9f, 1.1f);    // a gap to his right, as he faces -x
            Assert.InRange(near.X - him.X, -0.1f, 0.1f);
        }

        [Fact]
        public void BehindFollowsBobsPathRoundTheWall()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            ann.Do("click icon");
            ann.Do("click Behind");
            ann.Do("walk Bob");
            session.Wait(1);
            var trail = new List<(float X, float Z)>();
            foreach (var (leg, seconds) in new[] { ("move 1 0 3", 3f), ("move 0 1 4", 4f), ("move -1 0 3", 4f) })
            {
                bob.Do(leg);
                for (int i = 0; i < seconds * 30; i++)
                {
                    session.Wait(1 / 30f);
                    var (a, b) = (ann.Where("Ann"), ann.Where("Bob"));
                    trail.Add((b.X, b.Z));
                    // Once he is well under way, she is always on his trail, never beside it.
                    if (trail.Count > 45) Assert.True(trail.Min(t => Math.Abs(t.X - a.X) + Math.Abs(t.Z - a.Z)) < 0.5f, $"Ann at {a} is off Bob's trail");
                }
            }
            var (end, last) = (ann.Where("Ann"), ann.Where("Bob"));
            Assert.InRange(end.X - last.X, 0.3f, 1.3f);   // behind him as he faces -x, past the wall
            Assert.InRange(end.Z, 13.7f, 14.3f);
            Assert.Contains("\"Walking behind Bob\"", ann.Do("screen"));
            Assert.DoesNotContain("Hopped", ann.Take());
        }

        [Fact]
        public void TheSeatAndSitTogetherOffAreNotJoined()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            ann.Do("walk Bob");
            session.Wait(2);
            // SIT SEAT: she walks over beside him and stays standing.
            Assert.Contains("Sat down: Read Bench.", bob.Do("sit seat"));
            for (int i = 0; i < 8; i++)
            {
                session.Wait(0.5f);
                Assert.DoesNotContain("Couldn't sit", ann.Do("screen"));
            }
            var a = ann.Where("Ann");
            Assert.False(a.Seated);
            Assert.InRange(a.X, -3.5f, -2.5f);

            bob.Do("key Space");
            session.Wait(3);
            ann.Do("click icon");
            Assert.Contains("Clicked Toggle \"[x] Sit down together\"", ann.Do("click Sit down together"));
            bob.Do("sit Read 1");
            session.Wait(4);
            a = ann.Where("Ann");
            Assert.False(a.Seated);
            Assert.InRange(a.X, 3.3f, 4.3f);
        }

        [Fact]
        public void TheWalkingLoopGivesWay()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            ann.Do("walk Bob");
            session.Wait(1);
            bob.Do("walk Ann");
            session.Wait(1);
            // Bob linked last, so his link stays and Ann, behind him in the loop, stops.
            Assert.Contains("\"Bob is walking with you, so you stopped following\" notice", ann.Do("screen"));
            Assert.DoesNotContain("walking with", ann.Do("buddy"));
            Assert.Contains("You're walking with Ann.", bob.Do("buddy"));
        }
    }
}
