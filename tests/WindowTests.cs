/*
 * Checks the plugin's on-screen side: the icon and its right-click actions, the window and its
 * key, notices and how long they last, keeping clicks over the window from the game, and reading
 * and saving the config. Most tests drive a copy with Do and match its text screen dump.
 * GameGetsClickAt instead reaches into the copy through reflection to move and click the mouse and
 * ask the game's input manager whether it saw the button press.
 */
using System;
using System.IO;
using Xunit;

namespace BuddyUp.Tests
{
    public class WindowTests
    {
        // Moves the mouse to a screen point, clicks there, and says whether the game got the click.
        static bool GameGetsClickAt(Copy copy, float x, float y)
        {
            // The types are looked up in the copy, so the fake input and the input manager are the
            // ones that copy is running.
            var input = copy.Type("UnityEngine.Input");
            input.GetMethod("MoveMouse").Invoke(null, new[] { Activator.CreateInstance(copy.Type("UnityEngine.Vector2"), x, y) });
            // A frame runs between moving and clicking so that the position is in place before the
            // press is handled, and another runs after it so the game can read the press.
            copy.Frame();
            input.GetMethod("Click").Invoke(null, new object[] { 0 });
            copy.Frame();
            var manager = copy.Type("InputManager");
            return (bool)manager.GetProperty("IsMouseButton0Down").GetValue(manager.BaseType.GetProperty("I").GetValue(null));
        }

        [Fact]
        public void TheIconOpensTheWindowWhoseAskButtonReachesTheOtherPlayer()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            session.Wait(1);
            Assert.DoesNotContain("BUDDY UP", ann.Do("screen"));

            ann.Do("click icon");
            var window = ann.Do("screen");
            Assert.Contains("BUDDY UP", window);
            Assert.Contains("\"Bob\" label", window);
            // The window took the click, so the game didn't see it as well.
            Assert.Contains("the game didn't get the click", ann.Do("click Buddy up"));
            session.Wait(1);
            Assert.Contains("\"Asked...\" button disabled", ann.Do("screen"));
            var heard = bob.Do("screen");
            Assert.Contains("\"Ann wants to be your buddy\" notice", heard);
            Assert.Contains("\"Yes\" button", heard);

            ann.Do("click icon");
            Assert.DoesNotContain("BUDDY UP", ann.Do("screen"));
        }

        [Fact]
        public void RightClickGetsOffElseStopsWalkingElseOpensTheWindow()
        {
            using var session = new Session();
            var (ann, bob) = session.Buddies("Ann", "Bob");
            // With Ann neither riding nor walking, a right-click opens the window; the left click
            // below closes it again before the next steps.
            ann.Do("rclick icon");
            Assert.Contains("BUDDY UP", ann.Do("screen"));
            ann.Do("click icon");

            ann.Do("ride Bob");
            session.Wait(1);
            var riding = ann.Do("screen");
            Assert.Contains("icon busy", riding);
            Assert.Contains("Right-click: get off", riding);
            ann.Do("rclick icon");
            var off = ann.Do("screen");
            Assert.Contains("\"Got off Bob's head\" notice", off);
            Assert.DoesNotContain("BUDDY UP", off);
            session.Wait(0.5f);
            // After half a second Bob's copy no longer sees Ann as seated.
            Assert.False(bob.Where("Ann").Seated);

            ann.Do("walk Bob");
            session.Wait(1);
            Assert.Contains("Right-click: stop walking together", ann.Do("screen"));
            ann.Do("rclick icon");
            var stopped = ann.Do("screen");
            Assert.Contains("\"Stopped walking with Bob\" notice", stopped);
            Assert.DoesNotContain("BUDDY UP", stopped);
            Assert.DoesNotContain("walking with", ann.Do("buddy"));
        }

        [Fact]
        public void TheWindowKeyFromTheConfigOpensAndClosesTheWindow()
        {
            using var session = new Session();
            // The config is written before Join so that Ann's copy already has it when she starts.
            session.Config("Ann", "[Keys]\nWindowKey = F7\n");
            var ann = session.Join("Ann", 1);
            ann.Do("key F7");
            var open = ann.Do("screen");
            Assert.Contains("BUDDY UP", open);
            Assert.Contains("\"F7 to close\"", open);
            ann.Do("key F7");
            Assert.DoesNotContain("BUDDY UP", ann.Do("screen"));
            ann.Do("click icon");
            // Hovering the icon shows a box that names the configured key.
            Assert.Contains("\"Buddy Up (F7)\" box", ann.Do("screen"));
        }

        [Fact]
        public void ClicksOverTheShownWindowAreKeptFromTheGameAndHidingHidesAllButTheIcon()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            session.Wait(1);
            bob.Do("buddy Ann");
            session.Wait(1);
            var shown = ann.Do("screen");
            Assert.Contains("\"Bob wants to be your buddy\" notice", shown);
            Assert.Contains("\"No\" button", shown);
            // The point 1680, 100 lies over the notice and buttons, so while they are shown the
            // press must not reach the game.
            Assert.False(GameGetsClickAt(ann, 1680f, 100f));

            ann.Do("key F1");
            var hidden = ann.Do("screen");
            Assert.Contains("[icon]", hidden);
            Assert.DoesNotContain("notice", hidden);
            Assert.DoesNotContain("BUDDY UP", hidden);
            // A tenth of a second passes before the click is expected to reach the game again.
            session.Wait(0.1f, ann);
            Assert.True(GameGetsClickAt(ann, 1680f, 100f));

            ann.Do("key F1");
            Assert.False(GameGetsClickAt(ann, 1680f, 100f));
            ann.Do("click icon");
            session.Wait(0.1f, ann);
            Assert.True(GameGetsClickAt(ann, 1680f, 100f));
        }

        [Fact]
        public void NoticesLastFourSecondsUnlessSwitchedOff()
        {
            using var session = new Session();
            // Only Ann turns notices off; Bob keeps the default.
            session.Config("Ann", "[Display]\nShowNotices = false\n");
            var ann = session.Join("Ann", 1);
            var bob = session.Join("Bob", 2);
            session.Wait(1);
            bob.Do("buddy Ann");
            // The ask went out about one second in; at 3.8 seconds later Bob's notice is still up,
            // and 4.1 seconds later it has gone, which brackets four seconds.
            session.Wait(3.8f);
            Assert.Contains("\"Asked Ann to be your buddy\" notice", bob.Do("screen"));
            var asked = ann.Do("screen");
            Assert.Contains("wants to be your buddy", asked);
            // Ann still sees the ask as a label; only the notice is missing.
            Assert.DoesNotContain("notice", asked);
            session.Wait(0.3f);
            Assert.DoesNotContain("notice", bob.Do("screen"));
        }

        [Fact]
        public void AnEditedConfigIsReadClampedAndWindowChangesAreSaved()
        {
            using var session = new Session();
            var path = session.Config("Ann", "[Keys]\nWindowKey = F7\n[Display]\nShowIcon = false\n" +
                "[Riding]\nRideHeight = 9\nRideChoice = -3\n[Following]\nWalkGap = 0.1\nCatchUpDistance = 500\n");
            var (ann, _) = session.Buddies("Ann", "Bob");
            var config = File.ReadAllText(path);
            // The test expects out-of-range values to be pulled back and written to the file (9
            // becomes 1.5, -3 becomes 0, 0.1 becomes 0.6, 500 becomes 100), and missing keys to be
            // added with Walk = Beside and SitTogether = true.
            foreach (var line in new[] { "RideHeight = 1.5", "RideChoice = 0", "WalkGap = 0.6", "CatchUpDistance = 100", "Walk = Beside", "SitTogether = true" })
                Assert.Contains(line, config);
            Assert.DoesNotContain("[icon]", ann.Do("screen"));
            // With ShowIcon = false nothing is drawn, so clicking where the icon would be hits
            // nothing.
            Assert.Contains("Nothing drawn", ann.Do("click icon"));

            // With no icon to click, the configured key is the only way to open the window.
            ann.Do("key F7");
            ann.Do("click Behind");
            ann.Do("click Sit down together");
            var options = ann.Do("screen");
            Assert.Contains("\"Behind\" button (on)", options);
            Assert.Contains("\"[ ] Sit down together\"", options);
            config = File.ReadAllText(path);
            // Both option changes made in the window are expected in the file straight away.
            Assert.Contains("Walk = Behind", config);
            Assert.Contains("SitTogether = false", config);
        }
    }
}
