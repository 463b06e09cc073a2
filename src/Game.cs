using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Cinemachine;
using HarmonyLib;
using OnTogetherMods.Shared;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BuddyUp
{
    // How the game already moves people, found in the decompile of OnTogether.
    internal static class Game
    {
        /// <summary>
        /// Build index that InWorld checks against. Outside this scene every player lookup below
        /// returns nothing.
        /// </summary>
        private const int WorldScene = 2;
        /// <summary>
        /// Find searches the whole rig for this name. When it isn't there, Head falls back to the
        /// player's root.
        /// </summary>
        private const string HeadBone = "mixamorig:Head";
        private const string DeskSnapGuid = "cylatec.ontogether.desksnap";

        /// <summary>
        /// These read and write the game's private fields by name, so they break if those names
        /// change.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerFocusController, Vector3> PreFocusPosition =
            AccessTools.FieldRefAccess<PlayerFocusController, Vector3>("_preFocusPosition");
        private static readonly AccessTools.FieldRef<PlayerFocusController, Quaternion> PreFocusRotation =
            AccessTools.FieldRefAccess<PlayerFocusController, Quaternion>("_preFocusRotation");
        public static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
            AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");

        /// <summary>
        /// Mask of every layer except the listed ones, built on first use. 0 means it hasn't been
        /// built yet.
        /// </summary>
        private static int _solid;

        public static bool InWorld => SceneManager.GetActiveScene().buildIndex == WorldScene;

        /// <summary>
        /// Null outside the world scene or before the channel manager exists, so callers must
        /// check.
        /// </summary>
        public static PlayerFocusController Me =>
            InWorld && NetworkSingleton<TextChannelManager>.I is var m && m != null ? m.MainFocusController : null;

        public static PlayerMovementController MyMovement =>
            InWorld && NetworkSingleton<TextChannelManager>.I is var m && m != null ? m.MainMovementController : null;

        /// <summary>
        /// -1 when there is no manager or animation controller.
        /// </summary>
        public static int MyAnim()
        {
            var m = NetworkSingleton<TextChannelManager>.I;
            return m != null && m.MainAnimationController != null ? m.MainAnimationController.GetState() : -1;
        }

        /// <summary>
        /// Focused, but with neither the public nor the private focus area set.
        /// </summary>
        public static bool SitsFree(PlayerFocusController me) =>
            me != null && me.IsFocus && me.CurrentFocusAreaController == null && ActiveFocusArea(me) == null;

        // Moves a seated player. The tail is a bone chain that trails behind
        // when a body jumps far, so a long move puts it back at rest.
        public static void PlaceSeated(PlayerFocusController me, Vector3 position, float yaw,
            bool moveCamera = true)
        {
            var tr = me.transform;
            // Measured before the move, since afterwards the distance is zero. Squared lengths are
            // compared, so a 3 unit move (9 > 4) resets the tail and a 1.5 unit move (2.25)
            // doesn't.
            var jump = (tr.position - position).sqrMagnitude > 2F * 2F;
            tr.SetPositionAndRotation(position, Quaternion.Euler(0F, yaw, 0F));
            if (jump) ResetTail(me);
            // In case the follow boom was already past the new spot this frame
            if (moveCamera && MonoSingleton<FollowScript>.I is var follow && follow != null && follow.FollowTarget == tr)
                follow.Update();
        }

        // The spot the stock stand key goes back to, set wherever riders stand now
        public static void SetStandSpot(PlayerFocusController me, Vector3 position, float yaw)
        {
            // This overwrites what the game stored when the player sat down.
            PreFocusPosition(me) = position;
            PreFocusRotation(me) = Quaternion.Euler(0F, yaw, 0F);
        }

        public static void Hop(PlayerMovementController move, Vector3 position, float yaw)
        {
            var tr = move.transform;
            tr.SetPositionAndRotation(position, Quaternion.Euler(0F, yaw, 0F));
            // Makes physics queries later this frame see the new position rather than the old one.
            Physics.SyncTransforms();
            ResetTail(move);
            // A teleport with the rider as the follow target makes the boom swing
            // after the jump, so cut to the new view instead.
            var manager = MonoSingleton<MainSceneManager>.I;
            if (MonoSingleton<FollowScript>.I is var follow && follow != null && follow.FollowTarget == tr) follow.Update();
            if (manager != null && manager.PlayerVCamera != null)
                manager.PlayerVCamera.PreviousStateIsValid = false;
        }

        // The game's per-player walk speed (PlayerMovementController.Update)
        public static float WalkSpeed(PlayerMovementController move)
        {
            var settings = ScriptableSingleton<GameSettings>.I;
            // Swimming or any other movement state keeps the plain walk speed. Otherwise the court
            // beats popsicle, which beats turbo.
            var speed = settings.WalkSpeed;
            if ((move.MovementState == MovementState.Normal || move.MovementState == MovementState.IsTurning) && !move.IsSwim)
            {
                var channel = NetworkSingleton<TextChannelManager>.I;
                var basket = NetworkSingleton<BasketBallManager>.I;
                if (basket != null && basket.IsInBasketBallCourt) speed = settings.BasketWalkSpeed;
                else if (channel != null && channel.MainFXController != null && channel.MainFXController.IsPopsicleDouble)
                    speed = settings.PopsicleSpeed;
                else if (move.IsTurbo) speed = settings.TurboMovement;
            }
            // Anything at or below 0.1 becomes 1, so a zero or tiny setting never gives a
            // near-zero speed. For example, 0.05 gives 1.
            return speed > 0.1F ? speed : 1F;
        }

        // Presses the stand key for the local player within the next second
        public static void StandUp() => _standUpUntil = Time.unscaledTime + 1F;

        // Until when a queued stand-up press may still land, -1 when none is queued
        private static float _standUpUntil = -1F;

        public static bool TakeStandUp()
        {
            // A queued press is used at most once, and then cleared.
            if (_standUpUntil < 0F) return false;
            var me = Me;
            // Anything lasting ends it, it has to be the next press landing in a
            // quiet moment, not one queued long enough to interrupt somebody typing.
            // Desk Swarm flies the bird off the same key, so leave it to that.
            if (Time.unscaledTime > _standUpUntil || me == null || !me.IsFocus || DeskSwarmPiloting())
            {
                _standUpUntil = -1F;
                return false;
            }
            var tasks = MonoSingleton<TaskManager>.I;
            // Not ready yet. The press stays queued and is tried again next call until the
            // one-second deadline.
            if (tasks == null || !tasks.IsReadyForFocusQuit() || me.IsSelectorOpened) return false;
            _standUpUntil = -1F;
            return true;
        }

        // Which way the camera is looking, 0 when there isn't one yet
        public static float CameraYaw()
        {
            var manager = MonoSingleton<MainSceneManager>.I;
            var follower = manager != null ? manager.PlayerFollower : null;
            // The player follower is preferred, then the main camera.
            if (follower != null) return follower.eulerAngles.y;
            var main = Camera.main;
            return main != null ? main.transform.eulerAngles.y : 0F;
        }

        public static bool KeysBusy()
        {
            var tasks = MonoSingleton<TaskManager>.I;
            // A missing TaskManager counts as busy here, while IsTyping counts it as not typing.
            return tasks == null || tasks.IsCancelInputs() || tasks.IsWriting || tasks.LockState != LockState.None;
        }

        public static bool IsTyping()
        {
            var tasks = MonoSingleton<TaskManager>.I;
            return tasks != null && tasks.IsWriting;
        }

        // The stand-up key's current binding, which the player may have changed
        public static KeyCode StandUpKey()
        {
            // Any failure along the way, from manager to binding, gives Space.
            try { return MonoSingleton<DataManager>.I.SettingsData.Keys[KeyType.InteractionKey].Item1; }
            catch (Exception) { return KeyCode.Space; }
        }

        public static PlayerController PlayerOf(ulong steamId)
        {
            // Id 0 is never looked up.
            if (steamId == 0UL || !InWorld) return null;
            try
            {
                var players = NetworkSingleton<PlayerPanelController>.I;
                if (players == null || players.PlayerSteamIDs == null || players.PlayerControllers == null) return null;
                // Only a change of id formats a new string.
                if (steamId != _lastId) { _lastId = steamId; _lastIdText = steamId.ToString(); }
                // Ids and controllers are parallel lists, so an index from one picks the entry in
                // the other. An index past the controller list gives null.
                var index = players.PlayerSteamIDs.IndexOf(_lastIdText);
                var player = index >= 0 && index < players.PlayerControllers.Count ? players.PlayerControllers[index] : null;
                // Unity's == makes a destroyed controller equal null. This returns a real null, so
                // callers using ?. or ?? see it as missing.
                return player != null ? player : null;
            }
            catch (Exception) { return null; }
        }

        // Remembered, so a player who has gone still has their name
        public static string PlayerName(ulong steamId)
        {
            // A found name is stored. Otherwise the stored one is used, then the Steam persona
            // name.
            var named = PlayerNames.Of(PlayerOf(steamId));
            if (named != null) { NameTags[steamId] = named; return named; }
            return NameTags.TryGetValue(steamId, out var tag) ? tag : PlayerNames.Plain(LobbyChannel.NameOf(new CSteamID(steamId)));
        }

        private static readonly Dictionary<ulong, string> NameTags = new Dictionary<ulong, string>();

        // The player list keys on Steam ids as text, so the last one looked up
        // is kept rather than formatted again every time
        private static ulong _lastId;
        private static string _lastIdText;
        private static readonly Dictionary<PlayerController, Transform> Heads =
            new Dictionary<PlayerController, Transform>();

        // Per player rather than one bone cached for everybody: a hit on the cache
        // returns null when the name just isn't there, and what's cached once
        // stays that way for good
        public static Transform Head(PlayerController player)
        {
            // A destroyed head compares equal to null, so it is searched for again.
            if (Heads.TryGetValue(player, out var head) && head != null) return head;
            // Past 64 entries everything is dropped, and each player's head is found again on the
            // next call.
            if (Heads.Count > 64) Heads.Clear();   // players come and go
            head = Find(player.transform, HeadBone);
            if (head == null)
            {
                Plugin.Log.LogWarning($"Couldn't find {HeadBone} on {player.name}, so riders sit on top of their feet.");
                // Cached as well, so the warning appears once per player until the cache is
                // cleared.
                head = player.transform;
            }
            Heads[player] = head;
            return head;
        }

        // Nearest solid surface below, ignoring players and pets.
        // Done locally on every machine, since physics isn't shared.
        public static bool Ground(Vector3 from, float depth, out float y)
        {
            if (_solid == 0)
                _solid = ~LayerMask.GetMask("Ignore Raycast", "Player", "Area", "AreaTrigger", "Customization",
                    "IsGroundedChecker", "DeskRender");
            y = 0F;
            var nearest = float.MaxValue;
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, depth, _solid, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll gives hits in no set order, so the nearest is picked by distance.
                if (hit.distance < nearest && !IsPlayerOrPet(hit.collider)) { nearest = hit.distance; y = hit.point.y; }
            }
            // False when nothing solid lies within depth, and y is then 0.
            return nearest < float.MaxValue;
        }

        // Is anything solid in the world, other than players and pets, on the
        // straight line from `from` to `to`?
        public static bool Blocked(Vector3 from, Vector3 to)
        {
            // A zero-depth cast, made only to build the mask.
            if (_solid == 0) { Ground(from, 0F, out _); }
            var step = to - from;
            var distance = step.magnitude;
            // Under 1 cm counts as clear, which also avoids dividing by a near-zero length.
            if (distance < 0.01F) return false;
            foreach (var hit in Physics.RaycastAll(from, step / distance, distance, _solid, QueryTriggerInteraction.Ignore))
                if (!IsPlayerOrPet(hit.collider)) return true;
            return false;
        }

        // DeskSnap's switch, read off the other mod as it goes
        private static ConfigEntry<bool> _deskSnapOn;
        private static bool _lookedForDeskSnap;

        public static bool DeskSnapOn()
        {
            // Looked up once only. If DeskSnap isn't loaded by then or has no such entry, this
            // stays false.
            if (!_lookedForDeskSnap)
            {
                _lookedForDeskSnap = true;
                if (Chainloader.PluginInfos.TryGetValue(DeskSnapGuid, out var info) && info.Instance != null)
                    info.Instance.Config.TryGetEntry("Snap", "Enabled", out _deskSnapOn);
            }
            return _deskSnapOn != null && _deskSnapOn.Value;
        }

        // Desk Swarm's bird is a player you fly instead of walk, and the stand
        // key is its key for turning back into somebody. Read it off the mod,
        // since there is no other way at it.
        private static Func<bool> _deskSwarmPiloting;
        private static bool _lookedForDeskSwarm;

        public static bool DeskSwarmPiloting()
        {
            if (!_lookedForDeskSwarm)
            {
                // Set before trying, so a failure is logged once and not on every call.
                _lookedForDeskSwarm = true;
                try
                {
                    var flight = AccessTools.TypeByName("DeskSwarm.Flight");
                    var getter = flight != null ? AccessTools.PropertyGetter(flight, "IsPiloting") : null;
                    if (getter != null) _deskSwarmPiloting = AccessTools.MethodDelegate<Func<bool>>(getter);
                }
                catch (Exception exception) { Plugin.Log.LogWarning($"Couldn't check Desk Swarm: {exception.Message}"); }
            }
            // An exception from the other mod reads as not piloting.
            try { return _deskSwarmPiloting != null && _deskSwarmPiloting(); }
            catch (Exception) { return false; }
        }

        // Players and pets sit at `from` already, which the ground cast would
        // otherwise land on like any other floor
        private static bool IsPlayerOrPet(Collider collider) =>
            collider.GetComponentInParent<PlayerController>() != null
            || collider.GetComponentInParent<PetController>() != null;

        private static Transform Find(Transform parent, string name)
        {
            // Depth first, and the first match wins.
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                var found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        // The outfit tail is a SoftBone chain, which doesn't follow its parent
        // through a teleport
        private static void ResetTail(Component player)
        {
            var customization = player.GetComponent<PlayerCustomizationController>();
            if (customization == null || !customization.OutfitMeshRenderers.TryGetValue(OutfitType.Tail, out var tail)
                || tail == null || tail.transform.parent == null) return;
            var bone = tail.transform.parent.GetComponent<EZhex1991.EZSoftBone.EZSoftBone>();
            if (bone != null) bone.SetRestState();
        }
    }
}
