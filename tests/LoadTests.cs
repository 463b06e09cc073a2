/*
 * Loads the plugin into one player's copy and checks what loading leaves behind: the loaded line
 * on the console and in the BepInEx log file, every setting written with its default value,
 * Harmony postfixes on two game methods owned by the plugin's id, and its commands in help.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BuddyUp.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsAppliesThePatchesAndRegistersTheCommands()
        {
            using var session = new Session();
            var ann = session.Join("Ann", 1);
            var printed = ann.Take();

            Assert.Contains("[Info : Buddy Up] Buddy Up 0.2.1 loaded. Click its icon to open its window.", printed);
            Assert.Contains("Buddy Up 0.2.1 loaded.", File.ReadAllText(Path.Combine(ann.Folder, "BepInEx", "LogOutput.log")));

            var config = File.ReadAllText(ann.ConfigFile);
            foreach (var line in new[] { "WindowKey = None", "RideHeight = 0.35", "RideActivity = StableDance", "RideChoice = 0", "Walk = Beside",
                "WalkGap = 1", "SitTogether = true", "CatchUp = true", "CatchUpDistance = 25", "ShowNotices = true", "ShowIcon = true", "DebugLog = false" })
                Assert.Contains(line, config);

            var harmony = ann.Type("HarmonyLib.Harmony");
            var getPatchInfo = harmony.GetMethod("GetPatchInfo");
            foreach (var (type, method) in new[] { ("InputManager", "Update"), ("PlayerFocusController", "SetFocus") })
            {
                // Instance, Public and NonPublic are all asked for, since a patched method may be
                // private.
                var target = ann.Type(type).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var info = getPatchInfo.Invoke(null, new object[] { target });
                var postfixes = (System.Collections.IEnumerable)info.GetType().GetField("Postfixes").GetValue(info);
                // Other postfixes may sit on the same method, so one whose owner is the plugin's
                // Harmony id is enough.
                Assert.Contains(postfixes.Cast<object>(), p => (string)p.GetType().GetField("owner").GetValue(p) == "cylatec.ontogether.buddyup");
            }

            Assert.Contains("Buddy Up: buddy, ride, walk", ann.Do("help"));
        }
    }
}
