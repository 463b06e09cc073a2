/*
 * Runs players in a shared Session and checks the plugin's console replies word for word: asking
 * and accepting a buddy, how a typed name is matched, the reply to each wrong command, and tab
 * completion. Each test joins its players, waits, types lines into one copy's Do and compares what
 * that copy printed.
 */
using System;
using Xunit;

namespace BuddyUp.Tests
{
    public class CommandTests
    {
        // The last line a typed input printed: the command's reply.
        static string Say(Copy copy, string line) => copy.Do(line).TrimEnd().Split('\n')[^1];

        /// <summary>
        /// Blank lines are dropped, so a completion with nothing to offer gives an empty array
        /// rather than one empty string, which the Assert.Empty check relies on.
        /// </summary>
        static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        [Fact]
        public void BuddyAndANameAsksThemAndTheirYesShowsInBuddy()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            // A full second passes before anyone types, since the lobby is only looked at once a
            // second; a shorter wait could leave Bob unlisted in Ann's copy.
            session.Wait(1);

            Assert.Contains("Also have Buddy Up: Bob  (buddy <name> asks them)", ann.Do("buddy"));
            Assert.Equal("Asked Bob to be your buddy.", Say(ann, "buddy bob"));
            session.Wait(0.5f);
            Assert.Contains("Asking to be your buddy: Ann  (buddy yes <name>)", bob.Do("buddy"));
            Assert.Equal("You and Ann are buddies now!", Say(bob, "buddy yes ann"));
            session.Wait(0.5f);

            Assert.Contains("Buddies: Bob", ann.Do("buddy"));
            Assert.Contains("Buddies: Ann", bob.Do("buddy"));
        }

        [Fact]
        public void NamesMatchWholeThenStartThenAnywhereWithoutTagsAndAClashPicksNobody()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            session.Join("<b>Annie</b>", 2);
            var joanna = session.Join("Joanna", 3);
            session.Wait(1);

            // Ann and Annie (its tags stripped) both start with "an"; Joanna's "an" inside is not looked at.
            Assert.Equal("! 2 players match an. Type more of the name.", Say(joanna, "buddy an"));
            // Whole names are tried before starts: ANN matches Ann exactly, case ignored, so Annie
            // no longer clashes. NIE starts no name but lies inside Annie, so the anywhere pass
            // finds just her.
            Assert.Equal("Asked Ann to be your buddy.", Say(joanna, "buddy ANN"));
            Assert.Equal("Asked Annie to be your buddy.", Say(joanna, "buddy NIE"));
            // For Ann, an starts only Annie, so the ask goes through instead of clashing.
            Assert.Equal("Asked Annie to be your buddy.", Say(ann, "buddy an"));
            Assert.Equal("! Nobody called zed is in this session with Buddy Up.", Say(ann, "buddy zed"));

            // Someone who asked first is matched among those asking, and asking back says yes.
            session.Wait(0.5f);
            // Joanna asked Ann above, so JOANNA is found among those asking and counts as a yes
            // rather than a second ask.
            Assert.Equal("You and Joanna are buddies now!", Say(ann, "buddy JOANNA"));
        }

        [Fact]
        public void EachWrongCommandGetsItsOwnReply()
        {
            using var session = new Session();
            var (ann, _) = session.Buddies("Ann", "Bob");

            // A buddy verb with no name asks which player; yes to Bob finds no ask, since he is a
            // buddy already; and b starts Bob, so that reply points to ride or walk.
            Assert.Equal("! Which player?", Say(ann, "buddy bye"));
            Assert.Equal("! Nobody is asking to be your buddy.", Say(ann, "buddy yes bob"));
            Assert.Equal("~ Bob is already your buddy. ride or walk with them.", Say(ann, "buddy b"));
            Assert.Equal("! Nobody called zed is your buddy.", Say(ann, "ride zed"));
            Assert.Equal("! Whose head? Usage: ride <buddy>", Say(ann, "ride"));
            Assert.Equal("~ You're not walking with anyone.", Say(ann, "walk stop"));
            Assert.Equal("~ You're not riding or walking with anyone.", Say(ann, "buddy stop"));
            Assert.Equal("~ Nobody's on your head.", Say(ann, "buddy shake"));

            // The lobby is looked at once a second.
            ann.Do("leave");
            session.Wait(1.1f, ann);
            Assert.Equal("! You're not in a session.", Say(ann, "buddy"));
            Assert.Equal("! Nobody is your buddy. buddy <name> asks someone first.", Say(ann, "walk bob"));

            // Loading scene 1 leaves the world, which the host builds in scene 2. Ann is out of
            // the session too, yet both replies name the world, so that check comes first.
            ann.Type("UnityEngine.SceneManagement.SceneManager").GetMethod("LoadScene").Invoke(null, new object[] { 1 });
            Assert.Equal("! Join a world first.", Say(ann, "buddy"));
            Assert.Equal("! Join a world first.", Say(ann, "ride bob"));
        }

        [Fact]
        public void CompletionOffersTheVerbsAndTheNamesEachWordTakes()
        {
            using var session = new Session();
            var (ann, _) = session.Buddies("Ann", "Bob");
            var cy = session.Join("Cy", 3);
            session.Wait(1);
            // Take collects what was printed so far, so the next Do gives only the completion
            // lines.
            ann.Take();

            // Bob is a buddy already, so only Cy can be asked.
            Assert.Equal(new[] { "buddy yes", "buddy no", "buddy bye", "buddy stop", "buddy shake", "buddy Cy" }, Lines(ann.Do("tab buddy ")));
            Assert.Empty(Lines(ann.Do("tab buddy yes ")));

            cy.Do("buddy ann");
            session.Wait(0.5f);
            ann.Take();
            // Once Cy has asked, yes and no offer Cy; a partial name such as c narrows by its
            // start, and bye offers only buddies.
            Assert.Equal(new[] { "buddy yes Cy" }, Lines(ann.Do("tab buddy yes ")));
            Assert.Equal(new[] { "buddy no Cy" }, Lines(ann.Do("tab buddy no c")));
            Assert.Equal(new[] { "buddy bye Bob" }, Lines(ann.Do("tab buddy bye ")));
            // s is matched against the verb words, so only stop and shake remain; walk lists its
            // buddies before its stop word.
            Assert.Equal(new[] { "buddy stop", "buddy shake" }, Lines(ann.Do("tab buddy s")));
            Assert.Equal(new[] { "ride Bob" }, Lines(ann.Do("tab ride ")));
            Assert.Equal(new[] { "walk Bob", "walk stop" }, Lines(ann.Do("tab walk ")));
        }
    }
}
