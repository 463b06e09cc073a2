/*
 * Puts Ann on her buddy Bob's head and checks, in both players' copies, where each avatar is and
 * what each sees. The tests cover staying on a moving head, each way of getting off (stop, shake,
 * sitting, losing sight, being climbed onto), refusals shown as notices, and the height setting.
 * Positions come from each copy's Where, so a test can tell whether the copies agree.
 */
using System.IO;
using Xunit;

namespace BuddyUp.Tests
{
    public class RidingTests
    {
        static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.02f, expected + 0.02f);

        /// <summary>
        /// The rider must share the carrier's X and Z and be 1.6 m plus the riding height above the
        /// carrier. With the default 0.35 and Bob on the floor at Y 0, Ann is at 1.95. The copy
        /// passed in is the one whose view is checked.
        /// </summary>
        static void OnHead(Copy copy, string rider, string carrier, float height)
        {
            var (top, under) = (copy.Where(rider), copy.Where(carrier));
            Near(under.X, top.X);
            Near(under.Y + 1.6f + height, top.Y);
            Near(under.Z, top.Z);
            Assert.True(top.Seated);
        }

        /// <summary>
        /// Host's screen prints a label's quoted text followed by its style, so this matches a
        /// drawn notice with that text.
        /// </summary>
        static string Notice(string t) => $"\"{t}\" notice";

        // Ann on her buddy Bob's head, with a config file for one of them.
        static (Copy, Copy) AnnOnBob(Session session, string name = null, string config = null)
        {
            // The config is written before the players join, so it is read when that copy's plugin
            // loads. When the config is Bob's, Ann doesn't ride, which leaves Bob free to try his
            // own ride first.
            if (name != null) session.Config(name, config);
            var (ann, bob) = session.Buddies("Ann", "Bob");
            if (name != "Bob") { ann.Do("ride Bob"); session.Wait(1); }
            return (ann, bob);
        }

        [Fact]
        public void RidingKeepsYouOnTheMovingHeadAndBuddyStopStandsYouBeside()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");

            Assert.Contains("Climbing onto Bob's head...", ann.Do("ride Bob"));
            session.Wait(1);
            Assert.Contains(Notice("On Bob's head! Space hops off."), ann.Do("screen"));
            Assert.Contains(Notice("Ann climbed onto your head!"), bob.Do("screen"));

            // Bob starts at X 3 (id 2 times 1.5 in the host), so passing 6 means he moved over 3 m
            // along +X, the way Ann is then facing.
            bob.Do("move 1 0 1.5");
            session.Wait(2);
            Assert.True(bob.Where("Bob").X > 6f);
            OnHead(ann, "Ann", "Bob", 0.35f);
            OnHead(bob, "Ann", "Bob", 0.35f);
            Assert.Contains("facing 90, seated: Sway", ann.Do("where"));

            Assert.Contains("Hopped off.", ann.Do("buddy stop"));
            session.Wait(1);
            foreach (var copy in new[] { ann, bob })
            {
                // After hopping off, Ann stands 0.7 m behind Bob along Z, the same in both copies.
                var (rider, carrier) = (copy.Where("Ann"), copy.Where("Bob"));
                Assert.False(rider.Seated);
                Near(carrier.X, rider.X);
                Near(carrier.Z - 0.7f, rider.Z);
            }
        }

        [Fact]
        public void ARideWaitsThreeSecondsForASpotAndARefusalIsShown()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session, "Bob", "[Riding]\nRideChoice = 9\n");
            // Bob's config asks for StableDance number 9, which the menu lacks, so his ride is
            // refused within 0.1 s.
            bob.Do("ride Ann");
            session.Wait(0.1f);
            Assert.Contains(Notice("Can't climb on: there's no StableDance number 9"), bob.Do("screen"));

            // Writing in the chat keeps the keys busy longer than a ride waits.
            var tasks = ann.Type("TaskManager");
            var manager = tasks.BaseType.GetProperty("I").GetValue(null);
            tasks.GetField("IsWriting").SetValue(manager, true);
            ann.Do("ride Bob");
            // There is no refusal at 2.9 s, but there is one at 3.1 s.
            session.Wait(2.9f);
            Assert.DoesNotContain("Can't climb on", ann.Do("screen"));
            session.Wait(0.2f);
            Assert.Contains(Notice("Can't climb on: your keys are busy"), ann.Do("screen"));
            tasks.GetField("IsWriting").SetValue(manager, false);
            session.Wait(1);
            // The ride was given up, so clearing the busy keys doesn't bring it back.
            Assert.DoesNotContain("You're on Bob's head.", ann.Do("buddy"));

            // Just after standing up the game isn't ready for 0.5 s.
            ann.Do("sit Music 2");
            session.Wait(1);
            ann.Do("key Space");
            // Space stands Ann up, and a ride typed at that moment hasn't taken hold yet. A second
            // later it has, so the ride waited out the 0.5 s instead of failing.
            ann.Do("ride Bob");
            Assert.DoesNotContain("You're on Bob's head.", ann.Do("buddy"));
            session.Wait(1);
            Assert.Contains("You're on Bob's head.", ann.Do("buddy"));
        }

        [Fact]
        public void LosingSightOfTheCarrierForThreeSecondsGetsYouOff()
        {
            using var session = new Session();
            var (ann, _) = AnnOnBob(session);
            var carrier = ann.Where("Bob");

            // Bob's copy stalls: his avatar goes after a second, and comes back in time.
            session.Wait(3.5f, ann);
            session.Wait(0.5f);
            session.Wait(3.5f, ann);
            Assert.Contains("You're on Bob's head.", ann.Do("buddy"));

            session.Wait(1, ann);
            Assert.Contains(Notice("Lost sight of Bob, so you got off"), ann.Do("screen"));
            var rider = ann.Where("Ann");
            Assert.False(rider.Seated);
            // The carrier position was read before the stall and Bob never moved, so Ann stands
            // 0.7 m to his +X side.
            Near(carrier.X + 0.7f, rider.X);
        }

        [Fact]
        public void SittingElsewhereEndsTheRideWhereYouSit()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session);
            // Picking a menu activity while riding keeps Ann on the head; only the seat, tried
            // next, ends the ride.
            ann.Do("sit Music 2");
            session.Wait(0.5f);
            OnHead(ann, "Ann", "Bob", 0.35f);

            ann.Do("sit seat");
            session.Wait(0.5f);
            // The seat is the host's bench at (-4, 0.45, 3), and Bob's copy shows Ann there too.
            Assert.Contains("Ann (you) at (-4.00, 0.45, 3.00) facing 0, seated: Bench on the seat", ann.Do("where"));
            Assert.Contains("Ann at (-4.00, 0.45, 3.00)", bob.Do("where"));
            Assert.Contains(Notice("Ann hopped off your head"), bob.Do("screen"));

            ann.Do("ride Bob");
            session.Wait(0.1f);
            Assert.Contains(Notice("Get up from the seat first"), ann.Do("screen"));
        }

        [Fact]
        public void TheRidingHeightButtonsStepClampSaveAndResend()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session, "Ann", "[Riding]\nRideHeight = 1.4\n");
            var config = ann.ConfigFile;
            OnHead(bob, "Ann", "Bob", 1.4f);

            ann.Do("click icon");
            // Each + adds 0.05 m, so 1.4 becomes 1.45, and two more presses stop at 1.50.
            ann.Do("click +");
            Assert.Contains("\"1.45 m\"", ann.Do("screen"));
            ann.Do("click +");
            ann.Do("click +");
            session.Wait(0.5f);
            Assert.Contains("\"1.50 m\"", ann.Do("screen"));
            // The new height is saved to Ann's config file and, after the wait, shows in Bob's
            // copy.
            Assert.Contains("RideHeight = 1.5", File.ReadAllText(config));
            OnHead(ann, "Ann", "Bob", 1.5f);
            OnHead(bob, "Ann", "Bob", 1.5f);

            ann.Do("click -");
            session.Wait(0.5f);
            Assert.Contains("RideHeight = 1.45", File.ReadAllText(config));
            OnHead(bob, "Ann", "Bob", 1.45f);
        }

        [Fact]
        public void OtherRidersAreKeptWithinReachAndLeftAloneInALoop()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session);

            // Ann's copy stalls; Bob's keeps her on his head within 3 m.
            bob.Do("move 1 0 1");
            session.Wait(0.5f, bob);
            OnHead(bob, "Ann", "Bob", 0.35f);
            // By 0.95 s Bob is more than 3 m ahead, so his copy leaves Ann where her stalled copy
            // last put her. Once both copies run again, she is back on his head.
            session.Wait(0.45f, bob);
            var (rider, carrier) = (bob.Where("Ann"), bob.Where("Bob"));
            Near(ann.Where("Ann").X, rider.X);
            Assert.True(carrier.X - rider.X > 3f);
            session.Wait(1);
            OnHead(bob, "Ann", "Bob", 0.35f);

            // Bob climbs onto the stalled Ann: in the loop both stay put.
            bob.Do("move 1 0 0.3");
            session.Wait(0.3f, bob);
            bob.Do("ride Ann");
            // Ann rides Bob and Bob now rides Ann, so neither is moved onto the other: Bob stays
            // at Y 0 and the gap from his walk remains.
            session.Wait(0.3f, bob);
            (rider, carrier) = (bob.Where("Ann"), bob.Where("Bob"));
            Near(ann.Where("Ann").X, rider.X);
            Assert.True(carrier.X - rider.X > 0.5f);
            Near(0, carrier.Y);
        }

        [Fact]
        public void TheCarrierShakesTheRiderOff()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session);
            // The carrier can end the ride: Ann gets a notice and is left standing.
            Assert.Contains("Shook them off!", bob.Do("buddy shake"));
            session.Wait(1);
            Assert.Contains(Notice("Bob shook you off!"), ann.Do("screen"));
            Assert.False(ann.Where("Ann").Seated);
        }

        [Fact]
        public void ARiderGivesWayWhenTheirCarrierClimbsOntoThem()
        {
            using var session = new Session();
            var (ann, bob) = AnnOnBob(session);
            // Climbing onto your own rider makes her get off, and then the ride runs the other
            // way, alike in both copies.
            bob.Do("ride Ann");
            session.Wait(1.5f);
            Assert.Contains(Notice("Bob climbed onto your head, so you got off"), ann.Do("screen"));
            Assert.False(ann.Where("Ann").Seated);
            OnHead(ann, "Bob", "Ann", 0.35f);
            OnHead(bob, "Bob", "Ann", 0.35f);
        }
    }
}
