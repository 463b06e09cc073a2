/*
 * Starts the mod when BepInEx loads it: Awake fills the shared log and settings, applies the
 * Harmony patches, then puts the controller on a hidden object that survives scene loads;
 * OnDestroy removes that object.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace BuddyUp
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.buddyup";
        public const string PluginName = "Buddy Up";
        public const string PluginVersion = "0.2.1";

        internal static ManualLogSource Log;
        internal static Settings Settings;

        private GameObject _host;

        private void Awake()
        {
            // These two are set first, since the patched input and focus hooks log through Log and
            // read Settings once they run.
            Log = Logger;
            Settings = new Settings(Config);
            new Harmony(PluginGuid).PatchAll();
            IconBar.Patch();

            _host = new GameObject("BuddyUp") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(_host);
            _host.AddComponent<BuddyController>();
            ShellCommands.Register();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Click its icon to open its window.");
        }

        private void OnDestroy()
        {
            if (_host != null) Destroy(_host);
        }
    }
}
