using System;
using HarmonyLib;
using PurrNet;
using UnityEngine;

namespace BuddyUp
{
    // Feeds the game's input: keeps clicks on our window from reaching the
    // world, presses the stand key when asked, and steers while following.
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// Built once, so each frame's write is a plain delegate call.
        /// </summary>
        private static readonly Action<InputManager, bool> SetMouse0Down = Setter<bool>(nameof(InputManager.IsMouseButton0Down));
        private static readonly Action<InputManager, float> SetHorizontal = Setter<float>(nameof(InputManager.Horizontal));
        private static readonly Action<InputManager, float> SetVertical = Setter<float>(nameof(InputManager.Vertical));

        private static Action<InputManager, T> Setter<T>(string property) =>
            (Action<InputManager, T>)Delegate.CreateDelegate(typeof(Action<InputManager, T>),
                AccessTools.PropertySetter(typeof(InputManager), property));

        private static void Postfix(InputManager __instance)
        {
            // This runs after the game's Update has read input, so it overrides this frame's
            // values.
            if (BuddyController.IsMouseOverWindow) SetMouse0Down(__instance, false);
            if (Game.TakeStandUp())
            {
                __instance.IsSpaceKeyDown = true;
                // A stand-up press takes the whole frame, and steering resumes next frame.
                return;
            }
            if (!Following.Steering) return;
            // Pressed wins: the left stick on a real controller (the game reads
            // Horizontal/Vertical and IsSpaceKeyDown straight off the same
            // GetKey calls), cursor keys too. Left alone while one is down.
            if (Mathf.Abs(__instance.Horizontal) > 0.001F || Mathf.Abs(__instance.Vertical) > 0.001F)
            {
                Following.OwnKeys();
                return;
            }
            var tasks = MonoSingleton<TaskManager>.I;
            // The same checks as Game.KeysBusy.
            if (tasks == null || tasks.IsCancelInputs() || tasks.IsWriting || tasks.LockState != LockState.None) return;
            SetHorizontal(__instance, Following.Horizontal);
            SetVertical(__instance, Following.Vertical);
            // A jump while following is the game's own jump key
            if (Following.TakeJump()) __instance.IsSpaceKeyDown = true;
        }
    }

    // When the local player sits down on their own, not for a ride, tell the controller.
    [HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
    internal static class SetFocusPatch
    {
        private static void Postfix(PlayerFocusController __instance)
        {
            try
            {
                // isOwner limits this to the local player, and ForRide skips seats taken for a
                // ride.
                if (((NetworkIdentity)__instance).isOwner && __instance.IsFocus && !Sitting.ForRide)
                    BuddyController.Instance?.OnSatDown(__instance);
            }
            catch (Exception exception) { Plugin.Log.LogError(exception); }
        }
    }
}
