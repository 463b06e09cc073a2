/*
 * Registers three console commands that do by text what the window's buttons do. Each handler
 * fetches BuddyController.Instance and refuses when there's no world or session. It then turns the
 * typed words into a player id with Find and calls a Command method on the controller or a request
 * method on the Buddies list. The handler's return string is the reply: a leading ! marks a
 * refusal and a leading ~ marks nothing to do. The completers offer the same tag-free names that
 * Find matches against, or null when they have nothing to offer.
 */
namespace BuddyUp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using OnTogetherMods.Shared;
    using UnityEngine;

    // The `buddy`, `ride` and `walk` console commands: what the window's
    // buttons do, in text. Tab completion offers the matching names.
    internal static class ShellCommands
    {
        /// <summary>
        /// Each call passes the command word, a group label, a usage line, help text, the handler
        /// and the completer. ride and walk share Together and CompleteBuddies and differ only by
        /// the ride flag.
        /// </summary>
        public static void Register()
        {
            ShellLink.Add("buddy", "Buddy Up", "buddy [name | yes <name> | no <name> | bye <name> | stop | shake]",
                "buddy shows your buddies and who else has Buddy Up. buddy <name> asks them to be your buddy (or says yes, if they asked you); buddy no <name> says no; buddy bye <name> ends it. buddy stop gets you off a head or stops walking; buddy shake shakes everyone off your head.",
                Buddy, CompleteBuddy);
            ShellLink.Add("ride", "Buddy Up", "ride <buddy>",
                "Climbs onto a buddy's head. buddy stop (or the stand-up key) hops you off.",
                args => Together(args, ride: true), (args, index) => CompleteBuddies(args, index, ride: true));
            ShellLink.Add("walk", "Buddy Up", "walk <buddy> | walk stop",
                "Walks with a buddy, by itself. walk stop stops.",
                args => Together(args, ride: false), (args, index) => CompleteBuddies(args, index, ride: false));
        }

        static string Buddy(string[] args)
        {
            var controller = BuddyController.Instance;
            if (controller == null || !Game.InWorld) return "! Join a world first.";

            var buddies = controller.BuddyList;
            if (!buddies.InLobby) return "! You're not in a session.";
            if (args.Length == 0) return Status(controller, buddies);

            // The verb is lowercased so any casing matches. The name after it is the remaining
            // words joined by single spaces, so names containing spaces can be typed.
            var verb = args[0].ToLowerInvariant();
            string typed = string.Join(" ", args.Skip(1));

            // Each recognised verb returns from inside the switch; any other first word falls
            // through, and the whole argument list is taken as a name.
            switch (verb)
            {
                case "stop":
                    // Riding is checked first, so when both riding and walking are set, one stop
                    // only gets off the head.
                    if (controller.RidingOn != 0) { controller.CommandGetOff(); return "Hopped off."; }
                    if (controller.WalkingWith != 0) { controller.CommandStopWalking(); return "Stopped walking."; }
                    return "~ You're not riding or walking with anyone.";

                case "shake":
                    if (!buddies.RidersOf(buddies.Me).Any()) return "~ Nobody's on your head.";
                    controller.CommandShakeOff();
                    return "Shook them off!";

                case "yes":
                case "no":
                {
                    // Only players in Requests can be answered.
                    ulong id = Find(buddies.Requests, typed, "asking to be your buddy", out string why);
                    if (id == 0) return "! " + why;
                    buddies.Answer(id, yes: verb == "yes");
                    return verb == "yes"
                        ? "You and " + Name(id) + " are buddies now!"
                        : "Said no to " + Name(id) + ".";
                }

                case "bye":
                {
                    ulong id = Find(buddies.List, typed, "your buddy", out string why);
                    if (id == 0) return "! " + why;
                    buddies.End(id);
                    return "You and " + Name(id) + " aren't buddies any more.";
                }
            }

            // Someone who is already a buddy is reported rather than asked again. who is null
            // here, so Find's reason is discarded.
            ulong picked = Find(buddies.List, string.Join(" ", args), null, out _);
            if (picked != 0) return "~ " + Name(picked) + " is already your buddy. ride or walk with them.";

            // A player in both Requests and Others is matched once, since Find drops duplicate
            // ids.
            ulong asked = Find(buddies.Requests.Concat(buddies.Others), string.Join(" ", args),
                "in this session with Buddy Up", out string answer);
            if (asked == 0) return "! " + answer;

            // This is read before Ask, so the reply tells whether the player had already asked us
            // and asking back made us buddies.
            bool complete = buddies.Requests.Contains(asked);
            buddies.Ask(asked);
            return complete ? "You and " + Name(asked) + " are buddies now!" : "Asked " + Name(asked) + " to be your buddy.";
        }

        static string Status(BuddyController controller, Buddies buddies)
        {
            var text = new StringBuilder();
            text.Append(buddies.List.Count > 0 ? "Buddies: " + Names(buddies.List) : "No buddies yet.");

            var asking = buddies.Requests.ToList();
            if (asking.Count > 0) text.Append("\nAsking to be your buddy: ").Append(Names(asking)).Append("  (buddy yes <name>)");
            // Players already listed as asking are left out of this line.
            var others = buddies.Others.Where(id => !asking.Contains(id)).ToList();
            if (others.Count > 0) text.Append("\nAlso have Buddy Up: ").Append(Names(others)).Append("  (buddy <name> asks them)");

            if (controller.RidingOn != 0) text.Append("\nYou're on " + Name(controller.RidingOn) + "'s head.");
            if (controller.WalkingWith != 0) text.Append("\nYou're walking with " + Name(controller.WalkingWith) + ".");
            var riders = buddies.RidersOf(buddies.Me).ToList();
            if (riders.Count > 0) text.Append("\nOn your head: ").Append(Names(riders));

            // The hint appears only when all three lists are empty.
            if (buddies.List.Count == 0 && others.Count == 0 && asking.Count == 0)
                text.Append("\n~ Nobody else here has Buddy Up yet.");
            return text.ToString();
        }

        static string Together(string[] args, bool ride)
        {
            var controller = BuddyController.Instance;
            if (controller == null || !Game.InWorld) return "! Join a world first.";

            var buddies = controller.BuddyList;

            if (args.Length == 0)
                return ride ? "! Whose head? Usage: ride <buddy>" : "! Who with? Usage: walk <buddy>, or walk stop";

            // `walk stop` stops walking, even if a buddy has that name.
            if (!ride && string.Equals(args[0], "stop", StringComparison.OrdinalIgnoreCase))
            {
                if (controller.WalkingWith == 0) return "~ You're not walking with anyone.";
                controller.CommandStopWalking();
                return "Stopped walking.";
            }

            string typed = string.Join(" ", args);
            ulong id = Find(buddies.List, typed, "your buddy", out string why);
            // The suggestion to ask someone is added only when there are no buddies at all.
            if (id == 0) return "! " + why + (buddies.List.Count == 0 ? " buddy <name> asks someone first." : "");

            if (ride)
            {
                // Only the same carrier is refused; naming another buddy while riding calls
                // CommandRide with the new id.
                if (controller.RidingOn == id) return "~ You're already on " + Name(id) + "'s head. buddy stop hops off.";
                controller.CommandRide(id);
                return "Climbing onto " + Name(id) + "'s head...";
            }

            if (controller.WalkingWith == id) return "~ You're already walking with " + Name(id) + ". walk stop stops.";
            controller.CommandWalk(id);
            return "Walking with " + Name(id) + ".";
        }

        // Matches the typed name against the players' names without tags: the
        // whole name, then the start, then anywhere in it. More than one match
        // picks nobody and says so.
        static ulong Find(IEnumerable<ulong> ids, string typed, string who, out string why)
        {
            // Blank input is checked before an empty list, so it always gets Which player?. The
            // rules run in order, all case-insensitive, and the first rule with any hit decides.
            // With names Ann, Anna and Joanne, typing ann matches Ann exactly. Typing an matches
            // no whole name but starts both Ann and Anna, so it stops with 2 players match. Typing
            // oan falls to the last rule and finds Joanne.
            why = null;
            var ours = ids.Distinct().ToList();
            if (string.IsNullOrWhiteSpace(typed)) { why = "Which player?"; return 0; }
            if (ours.Count == 0) { why = who != null ? "Nobody is " + who + "." : "Nobody matches."; return 0; }

            Func<string, bool>[] rules =
            {
                n => string.Equals(n, typed, StringComparison.OrdinalIgnoreCase),
                n => n.StartsWith(typed, StringComparison.OrdinalIgnoreCase),
                n => n.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0,
            };
            foreach (var rule in rules)
            {
                var hits = ours.Where(id => rule(Name(id))).ToList();
                if (hits.Count == 1) return hits[0];
                if (hits.Count > 1) { why = hits.Count + " players match " + typed + ". Type more of the name."; return 0; }
            }
            why = who != null ? "Nobody called " + typed + " is " + who + "." : "Nobody called " + typed + ".";
            return 0;
        }

        /// <summary>
        /// Tags are stripped before trimming, so the names shown in replies and completions are the
        /// ones Find compares against.
        /// </summary>
        static string Name(ulong id) => PlayerNames.WithoutTags(Game.PlayerName(id)).Trim();

        static string Names(IEnumerable<ulong> ids) => string.Join(", ", ids.Select(Name));

        static string[] CompleteBuddy(string[] args, int index)
        {
            var buddies = BuddyController.Instance?.BuddyList;
            if (buddies == null) return null;

            // The first word offers the verbs plus players who could be asked or answered.
            // Existing buddies aren't offered, because naming one only reports that they're
            // already a buddy.
            if (index == 0) return new[] { "yes", "no", "bye", "stop", "shake" }
                .Concat(buddies.Others.Concat(buddies.Requests).Select(Name)).ToArray();
            // The second word is completed only after yes, no or bye; other verbs get null.
            if (index == 1 && args.Length > 0)
                switch (args[0].ToLowerInvariant())
                {
                    case "yes": case "no": return buddies.Requests.Select(Name).ToArray();
                    case "bye": return buddies.List.Select(Name).ToArray();
                }
            return null;
        }

        // Only walk takes the stop word; ride is got off with buddy stop.
        static string[] CompleteBuddies(string[] args, int index, bool ride)
        {
            var buddies = BuddyController.Instance?.BuddyList;
            // Later arguments and a missing controller both give null.
            if (index != 0 || buddies == null) return null;
            return buddies.List.Select(Name).Concat(ride ? Array.Empty<string>() : new[] { "stop" }).ToArray();
        }
    }
}
