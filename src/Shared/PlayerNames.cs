using System.Text.RegularExpressions;

namespace OnTogetherMods.Shared
{
    // Players' names as the game shows them, which may carry rich-text tags.
    public static class PlayerNames
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public static string WithoutTags(string name) => name == null ? "" : Tags.Replace(name, "");

        // The name the game gives the player's avatar, or null.
        public static string Of(PlayerController player) =>
            player != null && !string.IsNullOrWhiteSpace(player.PlayerName) ? player.PlayerName : null;

        // A Steam persona name, its angle brackets made look-alikes so they can't be read as tags.
        public static string Plain(string persona) => persona?.Replace('<', '\u2039').Replace('>', '\u203A');
    }
}
