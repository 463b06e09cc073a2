// The start: does the host's part and no more. It makes the world, loads the plugin DLL as the mod
// loader does, joins the lobby folder and runs the game's frames; each input line is the player's hands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Cinemachine;
using PurrNet;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stubs
{
    public sealed class Host
    {
        public const float FrameSeconds = 1f / 30f;
        const string Inputs =
            "buddy | ride | walk ...   the plugin's console commands (help <command>, tab <line>)\n" +
            "key <KeyCode>             press a key for one frame\n" +
            "click <text> | rclick <text>   click what is drawn with that text (icon: the plugin's icon)\n" +
            "screen                    what the plugin drew last frame\n" +
            "move <x> <z> <seconds>    hold the stick\n" +
            "sit <FocusType> <choice> | sit seat   sit down from the focus menu, or on the seat\n" +
            "wait <seconds> | where | leave";

        readonly TextWriter _out;
        readonly string _name, _lobbyFolder, _folder, _plugin;
        readonly ulong _id;
        PlayerController _me;
        FocusAreaController _seat;
        NetworkManager _network;
        CSteamID _lobby;
        float _holdUntil;
        long _nextTick;

        // When true, each frame waits for its turn, about 30 a second; else frames run back to back.
        public bool RealTime { get; set; }

        public Host(string[] args, TextWriter output)
        {
            _out = output;
            string Option(string name, string fallback)
            {
                var at = Array.IndexOf(args, "--" + name);
                return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
            }
            _name = Option("name", "Player");
            _id = ulong.Parse(Option("id", "1"));
            _lobbyFolder = Option("lobby", Path.Combine("run", "lobby"));
            _folder = Option("folder", Path.Combine("run", _name));
            // Beside this program's build: ../../../../src/bin/<configuration>/<framework>/BuddyUp.dll
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            _plugin = Option("plugin", Path.Combine(here.Parent.Parent.Parent.Parent.FullName, "src", "bin", here.Parent.Name, here.Name, "BuddyUp.dll"));
        }

        public void Start()
        {
            BepInEx.Logging.Logger.Console = _out;
            Paths.SetGameRoot(_folder);
            MakeWorld();
            Chainloader.Load(_plugin);
            // There is no SteamMatchmaking.CreateLobby here: the lobby is the shared folder, and
            // every copy given the same folder gets the same id, the one the first copy to create
            // the folder's id file wrote there.
            _lobby = new CSteamID(Lobby.Open(_lobbyFolder, _id, _name));
            // Unlike Steamworks, where JoinLobby is asynchronous and success arrives later through
            // a LobbyEnter_t callback, this stub joins at once when the id matches the folder's
            // lobby. It writes this member's file and skips chat already in the folder, and a
            // different id is ignored with no callback at all.
            SteamMatchmaking.JoinLobby(_lobby);
            MonoSingleton<MultiplayerManager>.I.LobbyCode = _lobby.ToString();
            _out.WriteLine($"{_name} ({_id}) joined the session in {_lobbyFolder}. Type help for the inputs.");
            Frame();
        }

        void MakeWorld()
        {
            SceneManager.LoadScene(2);
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Box("Wall", new Vector3(0f, 1.5f, 10f), new Vector3(20f, 3f, 0.5f));
            var seat = new GameObject("Seat");
            seat.transform.position = new Vector3(-4f, 0.45f, 3f);
            _seat = seat.AddComponent<FocusAreaController>();
            _seat.Activity = new FocusActivity { Name = "Bench", Type = FocusType.Read, Anim = 25 };

            var game = new GameObject("Game");
            foreach (var type in new[]
            {
                typeof(SteamManager), typeof(InputManager), typeof(TaskManager), typeof(MultiplayerManager), typeof(DataManager),
                typeof(FishingManager), typeof(FocusSelector), typeof(UIManager), typeof(TextChannelManager),
                typeof(BasketBallManager), typeof(PlayerPanelController), typeof(NetworkManager), typeof(MainSceneManager),
            }) game.AddComponent(type);
            _network = game.GetComponent<NetworkManager>();

            var follower = new GameObject("PlayerFollower");
            var follow = follower.AddComponent<FollowScript>();
            var camera = new GameObject("Main Camera");
            camera.transform.parent = follower.transform;
            camera.transform.localPosition = new Vector3(0f, 2.5f, -5f);
            camera.AddComponent<Camera>();
            var scene = game.GetComponent<MainSceneManager>();
            scene.PlayerFollower = follower.transform;
            scene.PlayerVCamera = camera.AddComponent<CinemachineVirtualCamera>();

            _me = Avatars.Spawn(_id, _name, true, new Vector3(_id % 8 * 1.5f, 0f, 0f));
            _network.Local = _me;
            follow.FollowTarget = _me.transform;
            var channel = game.GetComponent<TextChannelManager>();
            channel.MainFocusController = _me.GetComponent<PlayerFocusController>();
            channel.MainMovementController = _me.GetComponent<PlayerMovementController>();
            channel.MainAnimationController = _me.GetComponent<PlayerAnimationController>();
            channel.MainFXController = _me.GetComponent<PlayerFXController>();
        }

        static void Box(string name, Vector3 at, Vector3 size)
        {
            var box = new GameObject(name);
            box.transform.position = at;
            box.AddComponent<BoxCollider>().size = size;
        }

        public void Frame()
        {
            if (RealTime)
            {
                var now = Environment.TickCount64;
                if (_nextTick > now) Thread.Sleep((int)(_nextTick - now));
                _nextTick = Math.Max(now, _nextTick) + (long)(FrameSeconds * 1000f);
            }
            if (_holdUntil > 0f && Time.unscaledTime >= _holdUntil)
            {
                _holdUntil = 0f;
                Input.SetAxis("Horizontal", 0f);
                Input.SetAxis("Vertical", 0f);
            }
            Loop.Frame(FrameSeconds);
        }

        public void Frames(float seconds)
        {
            for (var i = 0; i < Mathf.RoundToInt(seconds / FrameSeconds); i++) Frame();
        }

        public void Line(string line)
        {
            line = line.TrimStart();
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var rest = line[words[0].Length..].Trim();
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case var command when DevConsole.Has(command): _out.WriteLine(DevConsole.Run(line)); break;
                    case "help": _out.WriteLine(rest.Length == 0 ? Inputs + "\n" + DevConsole.Help("") : DevConsole.Help(rest)); break;
                    case "tab": foreach (var c in DevConsole.Complete(line[words[0].Length..].TrimStart())) _out.WriteLine(c); break;
                    case "key": Input.PressKey(Enum.Parse<KeyCode>(rest, true)); Frame(); break;
                    case "click": Click(rest, 0); break;
                    case "rclick": Click(rest, 1); break;
                    case "screen": Screen(); break;
                    case "move": Hold(Number(1), Number(2), Number(3)); break;
                    case "sit": Sit(words.Skip(1).ToArray()); break;
                    case "wait": Frames(Number(1)); break;
                    case "where": Where(); break;
                    case "leave": Leave(); break;
                    default: _out.WriteLine($"Unknown input {words[0]}. Type help for the inputs."); break;
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                _out.WriteLine($"Can't read \"{line}\": {e.Message} Type help for the inputs.");
            }
        }

        static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "").Trim();

        void Click(string text, int button)
        {
            // A control drawn with just that text, then one whose text holds it.
            var controls = GUI.Drawn.Where(d => d.Kind is "Button" or "Toggle").ToList();
            var drawn = controls.FirstOrDefault(d => text == "icon" ? d.Image : Plain(d.Text).Equals(text, StringComparison.OrdinalIgnoreCase))
                ?? controls.FirstOrDefault(d => Plain(d.Text).Contains(text, StringComparison.OrdinalIgnoreCase));
            if (drawn == null) { _out.WriteLine($"Nothing drawn with \"{text}\" to click. Try screen."); return; }
            // The mouse gets there first, and clicks the frame after.
            Input.MoveMouse(new Vector2(drawn.Rect.x + drawn.Rect.width / 2f, drawn.Rect.y + drawn.Rect.height / 2f));
            Frame();
            Input.Click(button);
            Frame();
            var world = MonoSingleton<InputManager>.I.IsMouseButton0Down;
            // The plugin acts on a click in the frame after it was drawn.
            Frame();
            _out.WriteLine($"{(button == 0 ? "Clicked" : "Right-clicked")} {drawn.Kind} \"{Plain(drawn.Text)}\"" +
                (button == 0 ? world ? "; the game got the click too." : "; the game didn't get the click." : "."));
        }

        void Screen()
        {
            foreach (var d in GUI.Drawn)
                _out.WriteLine($"{d.Kind,-7}{d.Rect,-22}{(d.Image ? "[icon] " : "")}\"{d.Text}\"{(d.Tooltip != null ? $" ({d.Tooltip})" : "")}" +
                    (d.Style is "" or null ? "" : $" {d.Style}") + (d.Look is "" or null ? "" : $" ({d.Look})") + (d.Enabled ? "" : " disabled"));
        }

        void Hold(float x, float z, float seconds)
        {
            Input.SetAxis("Horizontal", x);
            Input.SetAxis("Vertical", z);
            _holdUntil = Time.unscaledTime + seconds;
        }

        void Sit(string[] args)
        {
            var focus = _me.GetComponent<PlayerFocusController>();
            if (args.Length == 1 && args[0] == "seat") _seat.SitDown(focus);
            else
            {
                var type = Enum.Parse<FocusType>(args[0], true);
                var choice = int.Parse(args[1]);
                var activity = MonoSingleton<FocusSelector>.I.Of(type).Skip(choice - 1).FirstOrDefault();
                if (activity == null || choice < 1) { _out.WriteLine($"The focus menu has no {type} number {choice}."); return; }
                MonoSingleton<FocusSelector>.I.Select(activity);
            }
            _out.WriteLine($"Sat down: {focus.FocusType} {focus.Activity.Name}.");
            Frame();
        }

        void Where()
        {
            foreach (var player in NetworkSingleton<PlayerPanelController>.I.PlayerControllers)
            {
                var focus = player.GetComponent<PlayerFocusController>();
                var p = player.transform.position;
                _out.WriteLine(FormattableString.Invariant(
                    $"{player.PlayerName}{(player == _me ? " (you)" : "")} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) facing {player.transform.eulerAngles.y:0}, ") +
                    (focus.IsFocus ? $"seated: {focus.Activity.Name}{(focus.CurrentFocusAreaController != null ? " on the seat" : "")}" : "standing"));
            }
        }

        public void Leave()
        {
            if (MonoSingleton<MultiplayerManager>.I.LobbyCode == "") return;
            MonoSingleton<MultiplayerManager>.I.LobbyCode = "";
            SteamMatchmaking.LeaveLobby(_lobby);
            _network.Leave();
            _out.WriteLine("Left the session.");
        }
    }
}
