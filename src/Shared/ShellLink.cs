using System;
using System.Linq;

namespace OnTogetherMods.Shared
{
    // Puts a mod's commands into the game's console: splits the typed line into words, turns a
    // command's exception into an error reply ("! "), and completes the word being typed.
    public static class ShellLink
    {
        public static void Add(string name, string group, string usage, string help, Func<string[], string> run,
            Func<string[], int, string[]> complete) =>
            DevConsole.AddCommand(name, group, "Usage: " + usage + "\n" + help, rest => Run(run, rest), rest => Complete(complete, rest));

        private static string Run(Func<string[], string> run, string rest)
        {
            try { return run(Words(rest)) ?? ""; }
            catch (Exception exception) { return "! " + exception.Message; }
        }

        // The completer's offers that start with what is typed of the word, each as the whole rest of the line.
        private static string[] Complete(Func<string[], int, string[]> complete, string rest)
        {
            var words = Words(rest);
            var typing = rest.Length == 0 || rest.EndsWith(" ") ? "" : words[words.Length - 1];
            var index = typing.Length == 0 ? words.Length : words.Length - 1;
            var before = string.Join(" ", words.Take(index));
            return (complete?.Invoke(words, index) ?? Array.Empty<string>())
                .Where(offer => offer.StartsWith(typing, StringComparison.OrdinalIgnoreCase)).Distinct()
                .Select(offer => before.Length > 0 ? before + " " + offer : offer).ToArray();
        }

        private static string[] Words(string rest) => rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
