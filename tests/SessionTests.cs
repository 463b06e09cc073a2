/*
 * Drives two or more players' copies through a shared session by typing commands with Do and
 * reading back text from the buddy command or a screen dump. Each test advances time with Wait so
 * one copy's message can reach the others before the next check. Together the tests cover finding
 * other players, asking, answering yes or no, crossed asks, saying bye, asks that run out, and
 * forgetting a player who rejoins or leaves.
 */
using System.IO;
using Xunit;

namespace BuddyUp.Tests
{
    public class SessionTests
    {
        [Fact]
        public void PlayersWithThePluginFindEachOtherAndOneAsksTheOtherSaysYes()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            // A second passes first so each copy has heard the other before "buddy" is expected to
            // list them.
            session.Wait(1);
            Assert.Contains("Also have Buddy Up: Bob", ann.Do("buddy"));
            Assert.Contains("Also have Buddy Up: Ann", bob.Do("buddy"));

            ann.Do("click icon");
            Assert.Contains("Clicked Button \"Buddy up\"", ann.Do("click Buddy up"));
            // The button turns into a disabled "Asked..." at once on Ann's side, before Bob has
            // heard anything.
            Assert.Contains("\"Asked...\" button disabled", ann.Do("screen"));
            session.Wait(1);
            var screen = bob.Do("screen");
            Assert.Contains("\"Ann wants to be your buddy\" notice", screen);
            // The name stays in the default colour and the rest sits inside a Unity rich-text
            // colour tag.
            Assert.Contains("\"Ann <color=#FFFFFFA6>wants to be your buddy</color>\" label", screen);
            Assert.Contains("\"Yes\" button", screen);

            // Bob's yes takes effect on his side straight away, but Ann only learns of it after
            // the wait below.
            Assert.Contains("You and Ann are buddies now!", bob.Do("buddy yes Ann"));
            session.Wait(0.5f);
            // Equal rather than Contains: nothing else, such as a pending ask or a list of other
            // players, may remain in Bob's output.
            Assert.Equal("Buddies: Ann\n", bob.Do("buddy"));
            Assert.Contains("Buddies: Bob\n", ann.Do("buddy"));
            Assert.Contains("\"You and Bob are buddies now!\" notice", ann.Do("screen"));
        }

        [Fact]
        public void NoSaysNoThanksCrossedAsksMakeBuddiesAtOnceAndByeEndsItOnBothSides()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            session.Wait(1);

            ann.Do("buddy Bob");
            session.Wait(0.5f);
            Assert.Contains("Said no to Ann.", bob.Do("buddy no Ann"));
            session.Wait(0.5f);
            Assert.Contains("\"Bob said no thanks\" notice", ann.Do("screen"));
            ann.Do("click icon");
            // After a refusal the button reads "Buddy up" again, so Ann can ask once more.
            Assert.Contains("\"Buddy up\" button\n", ann.Do("screen"));
            Assert.Equal("No buddies yet.\nAlso have Buddy Up: Bob  (buddy <name> asks them)\n", ann.Do("buddy"));
            Assert.Equal("No buddies yet.\nAlso have Buddy Up: Ann  (buddy <name> asks them)\n", bob.Do("buddy"));

            // Both ask before either has heard the other: each ask answers the other.
            Assert.Contains("Asked Bob to be your buddy.", ann.Do("buddy Bob"));
            // No Wait between the two asks, so neither copy has heard the other's ask yet; each is
            // expected to count as a yes without anyone answering.
            Assert.Contains("Asked Ann to be your buddy.", bob.Do("buddy Ann"));
            session.Wait(0.5f);
            Assert.Contains("Buddies: Bob\n", ann.Do("buddy"));
            Assert.Contains("Buddies: Ann\n", bob.Do("buddy"));

            // Bye ends it on Ann's side at once; Bob only shows his notice after the wait.
            Assert.Contains("You and Bob aren't buddies any more.", ann.Do("buddy bye Bob"));
            session.Wait(0.5f);
            Assert.Contains("\"Ann isn't your buddy any more\" notice", bob.Do("screen"));
            Assert.StartsWith("No buddies yet.", ann.Do("buddy"));
            Assert.StartsWith("No buddies yet.", bob.Do("buddy"));
        }

        [Fact]
        public void AnAskNobodyAnswersRunsOutAfterAMinuteOnBothSides()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            session.Wait(1);

            ann.Do("buddy Bob");
            // The 59-second and 61-second checks bracket the one-minute limit, so both copies must
            // drop the ask between them.
            session.Wait(59);
            Assert.Contains("Asking to be your buddy: Ann", bob.Do("buddy"));
            Assert.DoesNotContain("didn't answer", ann.Do("screen"));
            session.Wait(2);
            Assert.Contains("\"Bob didn't answer\" notice", ann.Do("screen"));
            Assert.DoesNotContain("Asking", bob.Do("buddy"));
            // A yes after the ask has run out fails with a message that begins with "!".
            Assert.Contains("! Nobody is asking to be your buddy.", bob.Do("buddy yes Ann"));
        }

        [Fact]
        public void AMemberWithoutThePluginIsNotListedAndOneWhoRejoinsOrLeavesIsForgotten()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            // Cy is in the lobby but never says anything, as a player without the plugin.
            File.WriteAllText(Path.Combine(session.Lobby, "members", "3"), "Cy");
            ann.Do("click icon");
            session.Wait(1);
            Assert.Equal("Buddies: Bob\n", ann.Do("buddy"));
            Assert.DoesNotContain("Cy", ann.Do("screen"));

            // Bob's copy starts over without having left (the old one stops): its HELLO is news to Ann.
            var again = session.Join("Bob", 2);
            // Only ann and again are passed, so the first Bob copy is left out of the wait.
            session.Wait(1, ann, again);
            Assert.Contains("\"Bob rejoined, so you're not buddies any more\" notice", ann.Do("screen"));
            Assert.Equal("No buddies yet.\nAlso have Buddy Up: Bob  (buddy <name> asks them)\n", ann.Do("buddy"));
            Assert.Contains("Also have Buddy Up: Ann", again.Do("buddy"));

            again.Do("buddy Ann");
            session.Wait(0.5f, ann, again);
            ann.Do("buddy yes Bob");
            session.Wait(0.5f, ann, again);
            Assert.Contains("Left the session.", again.Do("leave"));
            session.Wait(1.5f, ann, again);
            Assert.Contains("\"Bob left the session\" notice", ann.Do("screen"));
            // Cy's member file is still there, yet Ann's list still says nobody else has Buddy Up.
            Assert.Equal("No buddies yet.\n~ Nobody else here has Buddy Up yet.\n", ann.Do("buddy"));
            // Once Bob has left, his own copy refuses commands that need a session.
            Assert.EndsWith("! You're not in a session.\n", again.Do("buddy"));
        }
    }
}
