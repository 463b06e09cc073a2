using System.Linq;

namespace BuddyUp
{
    // What the game made of a sit the mod asked for. Anything but Sat and Wait is a refusal.
    internal enum SitResult { Sat, Wait, Refused }

    // Sits the local player down through the game's focus menu, as picking an activity there does.
    internal static class Sitting
    {
        /// <summary>
        /// True only while the mod sits the player down for a ride, so SetFocusPatch doesn't send it
        /// to the buddies as a sit of the player's own.
        /// </summary>
        public static bool ForRide { get; private set; }

        private static Settings S => Plugin.Settings;

        // Sits down where the player is, or switches a seated player over, in the activity of that
        // kind that sits in that animation.
        public static SitResult Sit(FocusType type, int anim, out string why)
        {
            var result = Ready(out why);
            if (result != SitResult.Sat) return result;
            var activity = MonoSingleton<FocusSelector>.I.Of(type).FirstOrDefault(a => a.Anim == anim);
            if (activity == null) { why = $"you have no {type} activity that sits that way"; return SitResult.Refused; }
            MonoSingleton<FocusSelector>.I.Select(activity);
            return SitResult.Sat;
        }

        // Sits a standing player down in RideActivity. Choice n is the nth of that kind in the focus
        // menu; 0 is the first with no desk and nothing in the hands. anim is what they sit in.
        public static SitResult SitToRide(out string reason, out int anim)
        {
            anim = -1;
            var result = Ready(out reason);
            if (result != SitResult.Sat) return result;
            var type = S.RideActivity.Value;
            var choice = S.RideChoice.Value;
            var kind = MonoSingleton<FocusSelector>.I.Of(type).ToList();
            var activity = choice == 0 ? kind.FirstOrDefault(a => !a.IsDesk && !a.IsHandItem) : kind.ElementAtOrDefault(choice - 1);
            if (activity == null)
            {
                reason = choice == 0 ? $"no {type} activity leaves your hands free" : $"there's no {type} number {choice}";
                return SitResult.Refused;
            }
            ForRide = true;
            try { MonoSingleton<FocusSelector>.I.Select(activity); }
            finally { ForRide = false; }
            anim = Game.MyAnim();
            return SitResult.Sat;
        }

        // Sat when the game can take a sit now, Wait while it can't yet, a refusal out of the world.
        private static SitResult Ready(out string why)
        {
            why = null;
            var me = Game.Me;
            var move = Game.MyMovement;
            if (me == null || move == null || MonoSingleton<FocusSelector>.I == null) { why = "you're not in the world"; return SitResult.Refused; }
            if (Game.KeysBusy()) { why = "your keys are busy"; return SitResult.Wait; }
            if (!MonoSingleton<TaskManager>.I.IsReadyForFocusQuit()) { why = "the game isn't ready to change what you do"; return SitResult.Wait; }
            if (move.IsAnimation || me.IsSelectorOpened) { why = "an animation or the focus menu is in the way"; return SitResult.Wait; }
            return SitResult.Sat;
        }
    }
}
