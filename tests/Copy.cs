using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;

namespace BuddyUp.Tests
{
    // One copy of the start, as one player runs it, in a load context of its own: its own engine,
    // game, Steam, mod loader and plugin, so that two copies can share a session in one test.
    // Frames run back to back on a clock of 1/30 s a frame.
    public sealed class Copy
    {
        static readonly string Build = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        static readonly string Root = Path.GetFullPath(Path.Combine(Build, "..", "..", "..", ".."));
        static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Build));
        public static readonly string Plugin = Path.Combine(Root, "src", "bin", Config, "net10.0", "BuddyUp.dll");

        static readonly object Loading = new();
        readonly Context _context = new(Path.Combine(Root, "stubs", "bin", Config, "net10.0"));
        readonly StringWriter _out = new();
        readonly object _host;

        public Copy(string name, ulong id, string lobby)
        {
            Folder = Path.Combine(lobby, "..", name);
            var host = _context.Stubs.GetType("Stubs.Host");
            _host = Activator.CreateInstance(host, new object[] { new[] { "--name", name, "--id", id.ToString(), "--lobby", lobby, "--folder", Folder, "--plugin", OwnPlugin() }, _out });
            Id = id;
            // Loading patches the game through Harmony, whose state is shared by the whole process:
            // one copy at a time, also across tests running in parallel.
            lock (Loading) Call("Start");
        }

        // Harmony finds a patch's method again by its module's MVID among all the process's assemblies, so
        // each copy loads the plugin from a folder of its own with an MVID of its own, or its patches may
        // call another copy's plugin.
        string OwnPlugin()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins", Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Path.Combine(Path.GetDirectoryName(Plugin), "0Harmony.dll"), Path.Combine(folder, "0Harmony.dll"));
            var bytes = File.ReadAllBytes(Plugin);
            using (var pe = new PEReader(new MemoryStream(bytes)))
            {
                var metadata = pe.GetMetadataReader();
                var mvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
                var start = pe.PEHeaders.MetadataStartOffset;
                Guid.NewGuid().ToByteArray().CopyTo(bytes, start + bytes.AsSpan(start).IndexOf(mvid));
            }
            File.WriteAllBytes(Path.Combine(folder, "BuddyUp.dll"), bytes);
            return Path.Combine(folder, "BuddyUp.dll");
        }

        public ulong Id { get; }
        public string Folder { get; }
        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "cylatec.ontogether.buddyup.cfg");

        // A type of this copy's engine, game or plugin.
        public Type Type(string name) => _context.Assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

        object Call(string method, params object[] args) => _host.GetType().GetMethod(method).Invoke(_host, args);

        // Runs an input line and gives what it printed, with anything printed since the last call.
        public string Do(string line)
        {
            Call("Line", line);
            return Take();
        }

        public string Take()
        {
            var text = _out.ToString();
            _out.GetStringBuilder().Clear();
            return text;
        }

        public void Frame() => Call("Frame");

        // Where `where` puts a player on this copy, and whether they are seated.
        public (float X, float Y, float Z, bool Seated) Where(string name)
        {
            var line = Do("where").Split('\n').First(l => l.StartsWith(name + " "));
            var at = line.IndexOf(" at (") + 5;
            var numbers = line[at..line.IndexOf(')', at)].Split(", ").Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            return (numbers[0], numbers[1], numbers[2], line.Contains("seated"));
        }

        sealed class Context : AssemblyLoadContext
        {
            public Context(string stubs) : base(isCollectible: false)
            {
                Stubs = LoadFromAssemblyPath(Path.Combine(stubs, "Stubs.dll"));
            }

            public Assembly Stubs { get; }

            protected override Assembly Load(AssemblyName name) =>
                name.Name == "Stubs" ? Stubs : null;
        }
    }
}

namespace BuddyUp.Tests
{
    // A lobby folder of its own, and the copies that joined it.
    public sealed class Session : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddyup-" + Guid.NewGuid().ToString("N"));
        readonly List<Copy> _copies = new();

        public string Lobby => Path.Combine(_dir, "lobby");

        public Copy Join(string name, ulong id)
        {
            var copy = new Copy(name, id, Lobby);
            _copies.Add(copy);
            return copy;
        }

        // Writes a player's config file before they join, as a player edits it; gives its path.
        public string Config(string name, string text)
        {
            var path = Path.Combine(Lobby, "..", name, "BepInEx", "config", "cylatec.ontogether.buddyup.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // The copies (all of them when none is named) run their frames for that long, a frame each in turn.
        public void Wait(float seconds, params Copy[] only)
        {
            for (var i = 0; i < (int)Math.Round(seconds * 30f); i++)
                foreach (var copy in only.Length > 0 ? only : _copies.ToArray()) copy.Frame();
        }

        // Two players who found each other and became buddies.
        public (Copy, Copy) Buddies(string first, string second)
        {
            var a = Join(first, 1);
            var b = Join(second, 2);
            Wait(1);
            a.Do("buddy " + second);
            Wait(0.5f);
            b.Do("buddy yes " + first);
            Wait(0.5f);
            a.Take();
            b.Take();
            return (a, b);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
