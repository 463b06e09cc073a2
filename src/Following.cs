using UnityEngine;

namespace BuddyUp
{
    // Walks the local character along with a buddy's group leader by taking over the movement
    // stick, and sits down beside them when they sit.
    internal sealed class Following
    {
        private const float ArriveDistance = 0.3f;      // close enough; stop and turn to face
        private const float SetOffDistance = 0.7f;       // far enough to set off, so there's no start/stop
        private const float SlowDistance = 1.5f;         // ease off from here, so we don't overshoot
        private const float MinInput = 0.45f;            // the least the stick can go and still move (walking)
        private const float CatchUpRate = 3f;            // how hard we close the gap while they're moving
        private const float LeadSeconds = 0.1f;          // head for where they'll be a moment from now
        private const float MovingSpeed = 0.3f;          // absolute speed below which they count as standing still (m/s)
        private const float SpeedSmoothing = 0.1f;       // seconds over which their measured speed settles
        private const float Hopped = 3f;                 // a jump further than this in one frame doesn't count toward their speed (metres)
        private const float MaxPush = 1.41f;             // the longest the stick can be
        private const float SteerEase = 15f;             // how smoothly the stick turns (larger = snappier)
        private const float StuckSeconds = 0.8f;         // how often we check whether we're stuck (seconds)
        private const float StuckMoved = 0.15f;          // less than this a window counts as not moving (metres)
        private const float StuckFar = 1f;               // and we're still further than this from our place (metres)
        private const int JumpsBeforeHop = 2;            // jumps to try before stepping over
        private const float HopEvery = 2f;               // at most one hop this often (seconds)
        private const float SitReach = 0.4f;             // this close to our place when sitting with them
        private const float SitWalkSeconds = 5f;         // after walking this long, being near them is enough to sit (seconds)
        private const float SitNear = 3f;                // close enough to them to sit ("nearby", in m)
        private const float SitPatience = 30f;           // the longest to try sitting with one sit (seconds)
        private const float SitRetry = 0.5f;             // wait this long before asking again when the game says not yet
        private const float JoinedBefore = 5f;           // we must have sat down no earlier than this before their sit (seconds)
        private const float SeatMoved = 2.5f;            // a sit this far from where we saw it started is moving along with them
        private const float DeskSpacing = 1.25f;         // apart at a desk
        private const float PlainSpacing = 0.85f;        // apart at a plain seat or a bed
        private const float PathStep = 0.25f;            // two places in their path closer together than this are the same place (metres)
        private const float Teleported = 10f;            // a jump further than this in one frame is them being moved, not walking (metres)
        private static bool _jump;
        /// <summary>
        /// Reading the jump request clears it, so each request gives at most one jump however often
        /// it is read.
        /// </summary>
        public static bool TakeJump() { var jump = _jump; _jump = false; return jump; }
        private readonly SitTracker _tracker;
        private bool _moving;
        private bool _leaderWasMoving;
        private float _h, _v;
        private Vector3 _checkFrom;
        private float _checkAt;
        private int _jumps;
        private float _hoppedAt = -100f;
        private Vector3 _leaderAt;
        private bool _haveLeaderAt;
        private Vector3 _leaderVelocity;
        private Sit _sitDone;             // the sit we've sat down with or given up on
        private Sit _sitWalking;          // a sit being walked to, and since when
        private float _sitWalkSince;
        private float _nextSitTry;
        private ulong _satWith;           // the leader we sat down with
        private int _satAnim;             // the sitting animation we sat down with
        private Sit _sitSeen;             // which sit we've last watched, and where it began
        private Vector3 _seatAt;          // where they were while standing still
        private bool _seatMoving;
        private float _sitFrom;
        private float _mySatAt = -100f;   // when we last sat down (unscaledTime)
        public void NoteSatDown() { _mySatAt = Time.unscaledTime; }
        public Following(SitTracker tracker) { _tracker = tracker; }
        private static Settings S { get { return Plugin.Settings; } }
        public ulong Target { get; private set; }
        public ulong Leader { get; private set; }
        public string Status { get; private set; }
        public static bool Steering { get; private set; }
        public static float Horizontal { get; private set; }
        public static float Vertical { get; private set; }
        public event System.Action<string> Notice;

        public void Start(ulong target, Buddies buddies)
        {
            if (Target == target) return;
            Target = target;
            Leader = 0;
            _moving = true;
            _jumps = 0;
            _checkAt = Time.unscaledTime;
            buddies.SendFollow(target);
            Plugin.Log.LogInfo("Walking with " + LobbyChannel.NameOf(new Steamworks.CSteamID(target)) + ".");
        }

        public void Stop(Buddies buddies)
        {
            if (Target == 0) return;
            Target = 0;
            Leader = 0;
            Steering = false;
            _jump = false;
            _satWith = 0;
            buddies.SendFollow(0);
            Plugin.Log.LogInfo("Stopped walking with your buddy.");
        }

        // Marks a key press of the player's own, so standing still then isn't taken for being stuck.
        public static void OwnKeys() { _ownKeysAt = Time.unscaledTime; }
        private static float _ownKeysAt = -100f;

        public void Update(PlayerFocusController me, PlayerMovementController move, Buddies buddies, Riding riding)
        {
            // Cleared every frame, so any early return below leaves the stick released and no
            // stale status shown.
            Steering = false;
            Status = null;
            if (Target == 0) { _jump = false; return; }

            ulong leader = buddies.GroupLeader(Target);
            if (leader == 0 || leader == buddies.Me) { Status = "Sorting out who leads..."; return; }

            // A new leader: forget their old path, speed and sits.
            if (leader != Leader)
            {
                Leader = leader;
                _path.Clear();
                _haveLeaderAt = false;
                _leaderVelocity = Vector3.zero;
                _leaderWasMoving = false;
                _sitDone = null;
                _sitWalking = null;
                _sitSeen = null;
                _satWith = 0;
            }

            string name = Game.PlayerName(leader);
            var them = Game.PlayerOf(leader);
            if (them == null || me == null || move == null) { Status = "Looking for " + name + "..."; return; }

            var theirs = them.transform;
            RecordPath(theirs.position);
            TrackSpeed(theirs.position);

            // Carried: don't touch the stick; they're the one walking.
            if (riding.Carrier != 0) return;

            // Their sit, unless it's on a seat or they're carrying someone.
            Sit theirSit = buddies.SitOf(leader);
            Sit heard = theirSit;      // their sit as heard, kept for standing up along
            if (heard != null && (heard.Seat || buddies.Carrying(leader) != 0)) heard = null;

            // A sit that moves along with them isn't one to join.
            bool movingSit = heard != null && SeatMoving(heard, theirs);
            if (movingSit) heard = null;

            // Seated: follow their sitting and standing, but don't steer.
            if (me.IsFocus)
            {
                _moving = false;
                _sitWalking = null;
                // The same place as when walking, so a sit found afterwards puts us on our own
                // side of them.
                int standingSlot = Slot(buddies);
                SatWithAnyway(me, theirs, heard, standingSlot);
                SwitchAlong(me, heard);
                StandAlong(me, theirSit, name);
                Status = _satWith == Leader ? "Sitting with " + name : "Stand up to walk with " + name;
                return;
            }
            // Standing: we no longer sit with them, so a later stand-up of theirs makes us do
            // nothing.
            _satWith = 0;

            var mine = move.transform;
            Vector3 at = mine.position;
            // Our place among everyone walking with this leader
            int slot = Slot(buddies);
            // A sit we haven't joined or given up on yet is one to go and join
            bool sitting = heard != null && heard != _sitDone && S.SitTogether.Value;
            Vector3 ahead = Vector3.zero;
            // For a sit, ahead stays zero. Steer then neither leads nor rushes: it walks to the
            // seat and stops there.
            Vector3 spot = sitting ? SitSpot(theirs, heard.Desk, slot) : WalkPlace(theirs, slot, at, out ahead);

            // Too far behind: hop over to them.
            if (S.CatchUp.Value && Flat(theirs.position - at).magnitude > S.CatchUpDistance.Value && CanMove(move, me) && !Game.KeysBusy())
            {
                HopTo(move, theirs, spot, name);
                return;
            }

            if (sitting)
            {
                Status = "Going to sit with " + name;
                if (SitBeside(me, move, theirs, heard, spot, at, name)) return;
            }
            else if (movingSit)
            {
                Status = "Walking along under " + name;
            }
            else
            {
                Status = S.Walk.Value == WalkSpot.Behind ? "Walking behind " + name : "Walking beside " + name;
            }

            if (!CanMove(move, me) || Game.KeysBusy()) { _jump = false; return; }
            Steer(move, theirs, spot, ahead, at, name, sitting);
        }

        private void Steer(PlayerMovementController move, Transform them, Vector3 spot, Vector3 ahead, Vector3 at, string name, bool toSit)
        {
            // ahead is how they move at our place: aim where they'll be rather than where they are
            float t = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            float walk = Game.WalkSpeed(move);
            bool rush = ahead.magnitude > MovingSpeed;
            Vector3 offset = Flat(spot + ahead * LeadSeconds - at);
            float toHere = offset.magnitude;

            // While they move, we move. Otherwise keep going until we arrive, and set off
            // again only once we're clearly behind: no starting and stopping while just short.
            if (rush)
            {
                _moving = true;
            }
            else if (_leaderWasMoving)
            {
                // On the first frame after they stop, keep walking only if more than
                // SetOffDistance short. Stopping 0.5 m short is accepted rather than creeping the
                // last bit.
                _moving = toHere > SetOffDistance;
            }
            else
            {
                // Hysteresis: once walking, go on until within 0.3 m. Once stopped, set off only
                // beyond 0.7 m. Between the two the state holds.
                _moving = _moving ? toHere > ArriveDistance : toHere > SetOffDistance;
            }
            _leaderWasMoving = rush;

            if (!_moving)
            {
                _h = 0f; _v = 0f;
                _jumps = 0;
                _checkFrom = at;
                _checkAt = t;
                FaceAlong(move, them, toSit, dt);
                return;
            }

            // Moving with them: their pace plus a pull toward our place. Otherwise walk there,
            // easing off as we get close.
            Vector3 want = rush
                ? ahead + offset * CatchUpRate
                : offset / toHere * walk * Mathf.Clamp(toHere / SlowDistance, MinInput, 1f);
            float max = walk * MaxPush;
            // With walk 4 m/s the cap is 5.64 m/s, which is a stick length of 1.41 after dividing
            // by walk below.
            if (want.sqrMagnitude > max * max) want = want.normalized * max;

            // Rotated by the negative camera yaw, since the stick works relative to the camera.
            // Dividing by walk makes walking speed a stick length of 1.
            Vector3 world = Quaternion.Euler(0f, -Game.CameraYaw(), 0f) * (want / walk);
            // Frame-rate independent easing. At 60 fps, dt of 0.0167 gives a weight of about 0.22
            // per frame.
            float lerp = 1f - Mathf.Exp(-SteerEase * dt);
            _h = Mathf.Lerp(_h, world.x, lerp);
            _v = Mathf.Lerp(_v, world.z, lerp);
            Horizontal = _h;
            Vertical = _v;
            Steering = true;

            // Stuck: wanting to go but not moving. Jump a couple of times, then hop over.
            if (t - _checkAt < StuckSeconds) return;
            // Stuck means three things over the last 0.8 s window: moved under 0.15 m, still over
            // 1 m from our place, and no key of the player's own pressed.
            bool stuck = Flat(at - _checkFrom).magnitude < StuckMoved && toHere > StuckFar && t - _ownKeysAt > StuckSeconds;
            // The window restarts whether stuck or not, so each check covers only the last
            // StuckSeconds.
            _checkFrom = at;
            _checkAt = t;
            if (!stuck) { _jumps = 0; return; }
            if (_jumps < JumpsBeforeHop)
            {
                _jumps++;
                // No jump in water, but the try still counts, so the hop still comes after two
                // stuck windows.
                _jump = !move.IsInWater;
                if (S.DebugLog.Value) Plugin.Log.LogInfo("Stuck, so jumping.");
            }
            else if (S.CatchUp.Value)
            {
                // HopTo puts _jumps back to 0, so after a hop the jumps are tried again first.
                // With CatchUp off, _jumps stays at 2 and nothing more happens.
                HopTo(move, them, spot, name);
            }
        }

        private void TrackSpeed(Vector3 position)
        {
            float dt = Time.deltaTime;
            var flat = Flat(position);
            // A jump in one frame is them being moved rather than walking, so it doesn't
            // count toward their speed
            if (_haveLeaderAt && dt > 0f && (flat - _leaderAt).sqrMagnitude <= Hopped * Hopped)
            {
                var velocity = (flat - _leaderAt) / dt;
                // Exponential smoothing over 0.1 s. At 60 fps each frame moves about 15% toward
                // the new speed.
                _leaderVelocity = Vector3.Lerp(_leaderVelocity, velocity, 1f - Mathf.Exp(-dt / SpeedSmoothing));
            }
            else
            {
                // After a move, or with no earlier position, their speed starts again from zero
                // rather than from the jump.
                _leaderVelocity = Vector3.zero;
            }
            _leaderAt = flat;
            _haveLeaderAt = true;
        }

        // Sitting or walking beside: face their way; otherwise face them.
        private static void FaceAlong(PlayerMovementController move, Transform them, bool toSit, float dt)
        {
            if (move.IsAnimation) return;
            Quaternion turn;
            if (toSit || S.Walk.Value == WalkSpot.Beside)
            {
                turn = Quaternion.Euler(0f, them.eulerAngles.y, 0f);
            }
            else
            {
                Vector3 toward = Flat(them.position - move.transform.position);
                // Within 0.1 m there is no usable direction for LookRotation, so keep the current
                // facing.
                if (toward.sqrMagnitude < 0.01f) return;
                turn = Quaternion.LookRotation(toward);
            }

            var mine = move.transform;
            // A 2-degree dead band stops small jitter. The turn then eases at a rate of 4 per
            // second.
            if (Quaternion.Angle(mine.rotation, turn) > 2f)
                mine.rotation = Quaternion.Slerp(mine.rotation, turn, 1f - Mathf.Exp(-4f * dt));
        }

        // Moves us straight to our place (or onto them when something is in between), on the
        // ground there and facing their way.
        private void HopTo(PlayerMovementController move, Transform them, Vector3 spot, string name)
        {
            float t = Time.unscaledTime;
            if (t - _hoppedAt < HopEvery) return;   // give a hop time to reach them before correcting again
            _hoppedAt = t;
            _jumps = 0;
            _jump = false;

            if (Game.Blocked(them.position + Vector3.up * 0.8f, spot + Vector3.up * 0.8f))
            {
                spot = them.position;
            }
            else if (Game.Ground(new Vector3(spot.x, them.position.y + 1.5f, spot.z), 4f, out float ground))
            {
                spot.y = ground;
            }
            else
            {
                spot.y = them.position.y;
            }
            Game.Hop(move, spot, them.eulerAngles.y);
            // The stuck window restarts from the landing point, so the hop itself isn't measured
            // as movement.
            _checkFrom = spot;
            _checkAt = t;
            Notice?.Invoke("Hopped over to " + name);
            Plugin.Log.LogInfo("Hopped over to your buddy.");
        }

        // Beside them when the setting asks for it and nothing is in between, otherwise a place
        // back along their path. ahead is how they're moving at that place.
        private Vector3 WalkPlace(Transform them, int slot, Vector3 at, out Vector3 ahead)
        {
            float gap = S.WalkGap.Value;
            if (S.Walk.Value == WalkSpot.Beside)
            {
                int side = slot % 2 == 0 ? 1 : -1;
                // Slot 0 goes one gap to their right, slot 1 one gap left, slot 2 two gaps right,
                // slot 3 two gaps left.
                var alongside = them.position + them.right * (side * gap * (slot / 2 + 1));
                if (!Game.Blocked(them.position + Vector3.up * 0.8f, alongside + Vector3.up * 0.8f))
                {
                    ahead = _leaderVelocity;
                    return alongside;
                }
            }
            // Slot 0 is one gap back along the path, slot n is n+1 gaps back.
            var behind = PathPoint(them.position, gap * (slot + 1), at, out Vector3 along);
            // Behind them, their speed is applied along the way the path ran at that place, not
            // their current heading.
            ahead = along * _leaderVelocity.magnitude;
            return behind;
        }

        // Sitting with them: to one side of them, further apart at a desk. Ground a little above
        // the spot is a chair or a bed, so we sit on it rather than on the floor.
        private static Vector3 SitSpot(Transform them, bool desk, int slot)
        {
            int side = slot % 2 == 0 ? 1 : -1;
            float space = desk ? DeskSpacing : PlainSpacing;
            var spot = them.position + them.right * (side * space * (slot / 2 + 1));
            // Probes 0.6 m down from 0.6 m above. Ground more than 0.15 m above the spot is taken
            // as the seat; lower counts as floor and is left alone.
            if (Game.Ground(spot + Vector3.up * 0.6f, 0.6f, out float floor) && floor > spot.y + 0.15f)
                spot.y = floor;
            return spot;
        }

        // Our place in the line: how many walking with the same leader have a lower id.
        private int Slot(Buddies buddies)
        {
            ulong me = buddies.Me;
            int before = 0;
            foreach (ulong id in buddies.WalkersWith(Leader))
            {
                // Ids are compared, so the lowest id takes slot 0. Our own id, if listed, is never
                // counted.
                if (id < me) before++;
            }
            return before;
        }

        // The place the given distance back along their path. Past the end of the kept path,
        // it's toward us from the oldest point. along is the way they went there.
        private Vector3 PathPoint(Vector3 from, float distance, Vector3 at, out Vector3 along)
        {
            float left = distance;
            Vector3 position = from;
            foreach (var stop in _path)
            {
                var step = Flat(stop - position);
                float length = step.magnitude;
                // Whole segments shorter than what is left are used up. Near-zero ones are skipped
                // so along never divides by zero.
                if (length < left || length <= 0.0001f)
                {
                    left -= length;
                    position = stop;
                    continue;
                }
                // The path is newest first, so older stop to newer position is the way they
                // walked.
                along = Flat(position - stop) / length;  // pointing the way they went
                // For example, 0.5 m left on a 2 m segment lands a quarter of the way along it.
                return Vector3.Lerp(position, stop, left / length);
            }

            along = _leaderVelocity.sqrMagnitude > 0.0001f ? _leaderVelocity.normalized : Vector3.zero;
            var delta = Flat(at - position);
            float near = delta.magnitude;
            // Past the kept path, step from its oldest point toward us by at most what is left. If
            // we are already there, stay put.
            return near < 0.01f ? at : position + delta / near * Mathf.Min(left, near);
        }

        // Whether their sit is moving along with them: it is once they've gone far enough from
        // where they last stood still, and stops being so when they stand still again.
        private bool SeatMoving(Sit sit, Transform them)
        {
            float t = Time.unscaledTime;
            if (sit != _sitSeen)
            {
                // A new sit is a new moment to decide from
                _sitSeen = sit;
                _seatAt = them.position;
                _seatMoving = false;
                _sitFrom = t;
            }

            // While they stand still the anchor follows them, so only distance walked since they
            // last stood still counts.
            if (_leaderVelocity.magnitude <= MovingSpeed)
            {
                if (_seatMoving)
                {
                    _seatMoving = false;
                    // Standing still again restarts the patience timer used by SitBeside.
                    _sitFrom = t;
                }
                _seatAt = them.position;
            }
            else if ((them.position - _seatAt).sqrMagnitude > SeatMoved * SeatMoved)
            {
                _seatMoving = true;
            }
            return _seatMoving;
        }

        // Walks to a place beside them and asks the game to sit us down there. Gives up on this
        // sit when it takes too long or the game refuses it.
        private bool SitBeside(PlayerFocusController me, PlayerMovementController move, Transform them, Sit sit,
            Vector3 spot, Vector3 at, string name)
        {
            float t = Time.unscaledTime;

            // A different sit to walk to starts its own walking time and retries
            if (sit != _sitWalking)
            {
                _sitWalking = sit;
                _sitWalkSince = t;
                _nextSitTry = 0f;
            }

            // Patience runs from _sitFrom, when the sit was first seen or they last stopped, not
            // from when we set off.
            if (t - _sitFrom > SitPatience)
            {
                _sitDone = sit;
                Notice?.Invoke("Couldn't sit down with " + name + " in time");
                return false;
            }
            bool among = Flat(spot - at).magnitude < SitReach
                || t - _sitWalkSince > SitWalkSeconds && Flat(them.position - at).magnitude < SitNear;
            // A new sit has _nextSitTry at 0, so it is tried at once.
            if (!among || t < _nextSitTry) return false;

            var result = Sitting.Sit(sit.Type, sit.Anim, out string why);
            if (result == SitResult.Sat)
            {
                _sitDone = sit;
                _satWith = Leader;
                _satAnim = sit.Anim;
                PlaceBeside(me, them, sit, spot);
                Plugin.Log.LogInfo("Sat down with your buddy.");
                return true;
            }
            if (result == SitResult.Wait)
            {
                _nextSitTry = t + SitRetry;
                if (S.DebugLog.Value) Plugin.Log.LogInfo("Waiting to sit down: " + why + ".");
                return false;
            }

            // Any other answer gives up on this sit, so it isn't asked for again.
            _sitDone = sit;
            Notice?.Invoke("Couldn't sit down with " + name + ": " + why);
            return false;
        }

        // Puts us, seated, on our place beside them, facing their way, and makes us stand up there.
        private void PlaceBeside(PlayerFocusController me, Transform them, Sit sit, Vector3 spot)
        {
            if (sit.Desk && Game.DeskSnapOn()) return;     // the game places us at the desk itself
            if (!Game.SitsFree(me)) return;
            float facing = them.eulerAngles.y;
            _tracker.BeforeMove(me);
            Game.PlaceSeated(me, spot, facing, true);      // on the seat and facing its way
            Game.SetStandSpot(me, spot, facing);           // stand up there, not back under us
        }

        // We sat down ourselves, the same way as them and around the time they did: count it as
        // sitting with them and move us beside them.
        private void SatWithAnyway(PlayerFocusController me, Transform them, Sit sit, int slot)
        {
            if (sit == null || sit == _sitDone || _satWith == Leader || !S.SitTogether.Value
                || _mySatAt < sit.At - JoinedBefore || !Game.SitsFree(me)
                || Game.MyAnim() != sit.Anim) return;
            _sitDone = sit;
            _satWith = Leader;
            _satAnim = sit.Anim;
            PlaceBeside(me, them, sit, SitSpot(them, sit.Desk, slot));
            Plugin.Log.LogInfo("Sat down with your buddy (another mod sat you down).");
        }

        // While sitting with them, they change to another sit: take it on if we already sit that
        // way, otherwise ask the game to switch us over.
        private void SwitchAlong(PlayerFocusController me, Sit sit)
        {
            if (_satWith != Leader) return;
            int anim = Game.MyAnim();
            // Already sitting their new way: take the sit on without asking the game.
            if (sit != null && sit != _sitDone && anim == sit.Anim) { _sitDone = sit; _satAnim = anim; return; }
            if (anim != _satAnim) { _satWith = 0; return; }   // we sit some other way now: no longer with them
            if (sit == null || sit == _sitDone || !S.SitTogether.Value || !Game.SitsFree(me) || Time.unscaledTime < _nextSitTry) return;
            var result = Sitting.Sit(sit.Type, sit.Anim, out string why);
            if (result == SitResult.Wait) { _nextSitTry = Time.unscaledTime + SitRetry; return; }
            _sitDone = sit;
            // Refused: mark the sit done so it isn't retried, and stop counting as sitting with
            // them.
            if (result == SitResult.Sat) _satAnim = sit.Anim; else _satWith = 0;
        }

        // They got up while we sat with them: stand up too, if we're still sitting the same way.
        private void StandAlong(PlayerFocusController me, Sit heard, string name)
        {
            if (_satWith != Leader || heard != null) return;
            // Cleared before the checks, so standing up is tried at most once per shared sit.
            _satWith = 0;
            if (!S.SitTogether.Value || Game.MyAnim() != _satAnim || !Game.SitsFree(me)
                || Game.DeskSwarmPiloting()) return;

            Game.StandUp();
            Notice?.Invoke(name + " stood up, so you did too");
            Plugin.Log.LogInfo("Your buddy stood up, so you did too.");
        }

        // Only steer when nothing else has the character: sitting, animations, stairs, parrying or fishing.
        private static bool CanMove(PlayerMovementController move, PlayerFocusController me)
        {
            if (me.IsFocus || move.IsAnimation || move.IsStair || move.MovementState == MovementState.Parry) return false;
            var fishing = MonoSingleton<FishingManager>.I;
            return fishing == null || fishing.FishingState == FishingState.None;
        }

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        // Their recent positions, newest first
        private readonly System.Collections.Generic.List<Vector3> _path = new System.Collections.Generic.List<Vector3>();

        private void RecordPath(Vector3 at)
        {
            // A jump over 10 m means they were moved. The old path would lead through places they
            // never walked.
            if (_path.Count > 0 && (at - _path[0]).sqrMagnitude > Teleported * Teleported) _path.Clear();   // moved rather than walking
            // Only once they've gone far enough from the last recorded point
            if (_path.Count == 0 || (at - _path[0]).sqrMagnitude >= PathStep * PathStep) _path.Insert(0, at);

            // Keep only as much path as the furthest walking place can need
            float memory = S.WalkGap.Value * 12f + 5f;
            float seen = 0f;
            for (int i = 1; i < _path.Count; i++)
            {
                seen += Vector3.Distance(_path[i - 1], _path[i]);
                if (seen > memory) { _path.RemoveRange(i + 1, _path.Count - i - 1); break; }
            }
        }
    }
}
