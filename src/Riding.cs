namespace BuddyUp
{
    using System;
    using System.Collections.Generic;
    using Steamworks;
    using UnityEngine;

    // Riding on a buddy's head.
    //
    // Two jobs, one for our own rider and one for other people's.
    //
    // Our own ride keeps us seated above the carrier's head every frame and
    // remembers a spot beside him to step off to. If we sit down somewhere else
    // we are off; if the carrier is out of sight for a few seconds we get off.
    //
    // Someone else's rider is placed on their carrier's head on our client, as
    // long as they stay close to it. Riders whose chain of carriers comes back
    // to themselves are left alone. A column of several is handled lowest first.
    internal sealed class Riding
    {
        /// <summary>
        /// How long, in seconds of unscaled time, the carrier may stay out of sight before we get
        /// off. Only late passes count towards it.
        /// </summary>
        const float MissingSeconds = 3f;
        /// <summary>
        /// How far we step off to his right, his left or behind him, in metres.
        /// </summary>
        const float HopOffStep = 0.7f;
        /// <summary>
        /// The furthest another rider may be from their carrier's head and still be placed on it,
        /// in metres. It is compared squared, so 3 m becomes 9.
        /// </summary>
        const float GlueReach = 3f;

        readonly SitTracker _tracker;
        readonly List<ulong> _order = new List<ulong>();

        // Where we step off to: beside the carrier, remembered every frame we
        // ride.
        Vector3 _standSpot;
        float _standYaw;
        bool _haveStandSpot;

        // Whether climbing on sat us down, and in which animation, so getting
        // off can stand us up again.
        bool _satToRide;
        int _rideAnim;

        // Whether each other rider was close enough to their carrier's head on
        // the last late pass to keep placing them there.
        readonly Dictionary<ulong, bool> _glued = new Dictionary<ulong, bool>();

        // Our own avatar, cached for when Game.PlayerOf doesn't find it.
        PlayerController _mePlayer;

        static Settings S => Plugin.Settings;

        public ulong Carrier { get; private set; }

        /// <summary>
        /// True only while we ride and at least one late pass has failed to find the carrier.
        /// </summary>
        public bool CarrierMissing => Carrier != 0 && _missingSince >= 0;

        /// <summary>
        /// -1 while the carrier is in sight. Otherwise it holds the Time.unscaledTime at which he
        /// was first missed.
        /// </summary>
        float _missingSince = -1;

        // Raised when we get off because the carrier went out of sight.
        public event Action<string> Notice;

        public Riding(SitTracker tracker) => _tracker = tracker;

        // Gets us onto a carrier's head. Standing, we sit down first
        // (Sitting.SitToRide) and remember the animation so Stop can stand us
        // up again. `wait` means the sit isn't done yet. Returns why it
        // failed, or null.
        public string Start(PlayerFocusController me, ulong carrier, Buddies buddies, out bool wait)
        {
            wait = false;
            if (me == null || !buddies.InLobby) return "Join a session first";

            string who = Game.PlayerName(carrier);
            if (!buddies.IsBuddy(carrier)) return who + " isn't your buddy";
            if (Game.PlayerOf(carrier) == null) return "Can't see " + who + " here";
            if (Game.DeskSwarmPiloting()) return "Stop flying your desk first";

            // Sitting, we may only climb on if Game.SitsFree allows it. Standing, we go through
            // Sitting.SitToRide instead.
            if (me.IsFocus && !Game.SitsFree(me)) return "Get up from the seat first";
            if (!me.IsFocus)
            {
                var action = Sitting.SitToRide(out var reason, out int anim);
                if (action != SitResult.Sat)
                {
                    wait = action == SitResult.Wait;
                    return "Can't climb on: " + reason;
                }
                _satToRide = true;
                _rideAnim = anim;
            }
            // Already sitting on a fresh ride: there's no sit of ours to undo.
            else if (Carrier == 0) _satToRide = false;
            // Switching carriers while riding keeps _satToRide and _rideAnim from the first climb,
            // so Stop still stands us up.
            Carrier = carrier;
            _missingSince = -1;
            // Cleared so that getting off before the next late pass doesn't step us off beside the
            // old carrier.
            _haveStandSpot = false;
            buddies.SendRide(carrier, S.RideHeight.Value);

            Plugin.Log.LogInfo("Riding on " + LobbyChannel.NameOf(new CSteamID(carrier)) + "'s head.");
            return null;
        }

        public void Stop(PlayerFocusController me, Buddies buddies, Dismount how)
        {
            if (Carrier == 0) return;
            Carrier = 0;
            _missingSince = -1;
            buddies.SendRide(0, 0);
            // Dismount.None only ends the ride: we are neither moved nor stood up.
            if (how != Dismount.None && Game.SitsFree(me))
            {
                // Move to the spot beside the carrier first and make it where
                // standing up puts us.
                if (_haveStandSpot)
                {
                    Game.PlaceSeated(me, _standSpot, _standYaw, moveCamera: true);
                    Game.SetStandSpot(me, _standSpot, _standYaw);
                }
                // With Dismount.Beside we only stand if we are still in the animation we sat in to
                // ride. If the player has picked another activity since, they stay in it.
                bool sat = _satToRide && Game.MyAnim() == _rideAnim;
                if (how == Dismount.Stand || sat) Game.StandUp();
            }
            Plugin.Log.LogInfo("Got off.");
        }

        // The height changed while riding: give everyone else the new one.
        public void HeightChanged(Buddies buddies)
        {
            if (Carrier != 0) buddies.SendRide(Carrier, S.RideHeight.Value);
        }

        // Keeps us on our carrier's head, and everyone else's riders on theirs.
        // `late` is the pass after movement.
        public void Glue(PlayerFocusController me, Buddies buddies, bool late)
        {
            _order.Clear();
            foreach (var pair in buddies.Rides) _order.Add(pair.Key);
            if (Carrier != 0) _order.Add(buddies.Me);
            if (_order.Count == 0) return;

            // A lower rider before the riders above it, so each is placed on
            // where the one under them already is (16 is how long a chain we'll
            // count).
            if (_order.Count > 1) _order.Sort((a, b) => Depth(a, buddies).CompareTo(Depth(b, buddies)));

            foreach (ulong rider in _order)
            {
                if (rider == buddies.Me) GlueMe(me, buddies, late);
                else if (buddies.Rides.TryGetValue(rider, out var ride))
                {
                    // Dropping the entry keeps a rider in a circle from being placed on the next
                    // pass before movement.
                    if (InCircle(rider, buddies)) _glued.Remove(rider);
                    else GlueOther(me, rider, ride, buddies, late);
                }
            }
        }

        // Whether following the carriers from this rider leads back to them.
        // Such riders aren't placed on anyone's head.
        bool InCircle(ulong rider, Buddies buddies)
        {
            ulong carrier = CarrierOf(rider, buddies);
            // The 32-step cap ends the walk when the chain loops without passing this rider, as in
            // A → B → C → B.
            for (int step = 0; carrier != 0 && step < 32; step++, carrier = CarrierOf(carrier, buddies))
                if (carrier == rider) return true;
            return false;
        }

        /// <summary>
        /// Our own carrier comes from this class. Everyone else's comes from Buddies.
        /// </summary>
        ulong CarrierOf(ulong rider, Buddies buddies) => rider == buddies.Me ? Carrier : buddies.Carrying(rider);

        // Our own ride, on our client.
        void GlueMe(PlayerFocusController me, Buddies buddies, bool late)
        {
            // While we ride, a seat that isn't free means we have sat down somewhere else.
            if (!Game.SitsFree(me))
            {
                // Sitting somewhere else puts us off on the late pass.
                if (late)
                {
                    // Unlike Stop, this neither moves us nor stands us up, because we are already
                    // seated elsewhere.
                    Carrier = 0;
                    buddies.SendRide(0, 0);
                    Plugin.Log.LogInfo("Hopped off.");
                }
                return;
            }

            var carrier = PlayerAt(Carrier, me, buddies);
            if (carrier == null)
            {
                // The carrier may be gone for a moment: only get off once he's
                // been out of sight for a few seconds.
                if (late)
                {
                    // The first late pass without him starts the clock, and later ones compare
                    // against it.
                    if (_missingSince < 0) _missingSince = Time.unscaledTime;
                    else if (Time.unscaledTime - _missingSince > MissingSeconds)
                    {
                        Notice?.Invoke("Lost sight of " + Game.PlayerName(Carrier) + ", so you got off");
                        // Dismount.Beside steps us to the last spot remembered on a late pass, if
                        // there is one.
                        Stop(me, buddies, Dismount.Beside);
                    }
                }
                return;
            }
            _missingSince = -1;

            // In a circle of riders we stay where we are.
            if (InCircle(buddies.Me, buddies)) return;

            float yaw = carrier.transform.eulerAngles.y;
            var head = Game.Head(carrier).position + Vector3.up * S.RideHeight.Value;

            if (late) _tracker.BeforeMove(me);
            Game.PlaceSeated(me, head, yaw, late);
            if (late)
            {
                // Where standing up puts us if we get off now: a free spot
                // beside or behind him (HopOffSpot).
                _standSpot = HopOffSpot(carrier.transform);
                _standYaw = yaw;
                _haveStandSpot = true;
                Game.SetStandSpot(me, _standSpot, _standYaw);
            }
        }

        // Someone else's rider, our copy: placed on their carrier's head while
        // they stay close to it.
        void GlueOther(PlayerFocusController me, ulong rider, Ride ride, Buddies buddies, bool late)
        {
            var mine = Game.PlayerOf(rider);
            var under = PlayerAt(ride.Carrier, me, buddies);
            // The rider and the carrier resolving to the same avatar would put that avatar on its
            // own head.
            if (mine == null || under == null || mine == under)
            {
                _glued.Remove(rider);
                return;
            }

            var head = Game.Head(under).position + Vector3.up * ride.Height;
            var tr = mine.transform;

            if (late)
            {
                // Only place them while they're roughly where they belong;
                // further away we leave them where they are.
                bool settled = (tr.position - head).sqrMagnitude <= GlueReach * GlueReach;
                _glued[rider] = settled;
                if (!settled) return;
            }
            // Before movement: only those the last late pass found settled.
            else if (!_glued.TryGetValue(rider, out bool was) || !was) return;

            // Only the carrier's yaw is taken. Pitch and roll are always zero.
            tr.SetPositionAndRotation(head, Quaternion.Euler(0, under.transform.eulerAngles.y, 0));
        }

        // Where to step off to: a short step to his right, his left or behind
        // him, whichever is clear from chest height first, else where he is.
        static Vector3 HopOffSpot(Transform carrier)
        {
            var at = carrier.position;
            // Both ends of the check sit 0.8 m up, so it is a level line at chest height from him
            // to the spot.
            var chest = at + Vector3.up * 0.8f;
            Vector3 right = carrier.right, back = -carrier.forward;
            if (Free(chest, at + right * HopOffStep)) return at + right * HopOffStep;
            if (Free(chest, at - right * HopOffStep)) return at - right * HopOffStep;
            if (Free(chest, at + back * HopOffStep)) return at + back * HopOffStep;
            // With all three directions blocked, we step off where he stands.
            return at;
        }

        static bool Free(Vector3 chest, Vector3 spot) => !Game.Blocked(chest, spot + Vector3.up * 0.8f);

        int Depth(ulong rider, Buddies buddies)
        {
            int depth = 0;
            // The count stops at 16, so a rider in a circle gets depth 16.
            for (ulong r = CarrierOf(rider, buddies); r != 0 && depth < 16; depth++, r = CarrierOf(r, buddies)) { }
            return depth;
        }

        // Where a player is, ours included: if Game.PlayerOf doesn't find our
        // own avatar, it's looked up from our focus controller.
        PlayerController PlayerAt(ulong id, PlayerFocusController me, Buddies buddies)
        {
            var player = Game.PlayerOf(id);
            // The fallback is only for our own id, when PlayerOf missed it and we have a focus
            // controller.
            if (player != null || id != buddies.Me || me == null) return player;
            // The cached avatar is looked up again when it is gone or no longer on our focus
            // controller's transform.
            if (_mePlayer == null || _mePlayer.transform != me.transform)
            {
                _mePlayer = me.GetComponent<PlayerController>();
                if (_mePlayer == null) _mePlayer = me.GetComponentInParent<PlayerController>();
            }
            return _mePlayer;
        }
    }
}
