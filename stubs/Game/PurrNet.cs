// Stand-in for the game's network (PurrNet): NetworkIdentity, and a NetworkManager that shares avatars
// through the Steam stand-in's lobby folder. Once a frame each copy writes its own avatar into
// players/<id> (where it stands, or, while seated, the spot last shared by PlayerFocusController) and
// places the other members' avatars from theirs, listing everyone in PlayerPanelController. An avatar
// whose file stops changing for a second is taken away, as when its player drops out.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace PurrNet
{
    public class NetworkIdentity : MonoBehaviour
    {
        public bool isOwner { get; internal set; }
    }

    [DefaultExecutionOrder(-2000)]
    public sealed class NetworkManager : MonoBehaviour
    {
        const float Timeout = 1f;

        public PlayerController Local;
        readonly Dictionary<ulong, PlayerController> _remote = new();
        readonly Dictionary<ulong, (string Text, float At)> _seen = new();
        int _sent;

        static string FileOf(ulong id) => Path.Combine(Lobby.Folder, "players", id.ToString());

        void Update()
        {
            var live = new HashSet<ulong>();
            if (Lobby.Joined)
            {
                var members = Lobby.MemberIds();
                foreach (var file in Directory.Exists(Path.Combine(Lobby.Folder, "players")) ? Directory.GetFiles(Path.Combine(Lobby.Folder, "players")) : new string[0])
                {
                    if (!ulong.TryParse(Path.GetFileName(file), out var id) || id == Lobby.Me || !members.Contains(id)) continue;
                    string text;
                    try { text = File.ReadAllText(file); } catch (IOException) { continue; }
                    // A file seen for the first time counts only once it changes.
                    if (!_seen.TryGetValue(id, out var seen)) { _seen[id] = (text, -Timeout); continue; }
                    if (seen.Text != text) _seen[id] = seen = (text, Time.unscaledTime);
                    if (Time.unscaledTime - seen.At <= Timeout && Place(id, text)) live.Add(id);
                }
            }
            foreach (var id in _remote.Keys.Where(id => !live.Contains(id)).ToList())
            {
                Destroy(_remote[id].gameObject);
                _remote.Remove(id);
            }
            var panel = NetworkSingleton<PlayerPanelController>.I;
            panel.PlayerSteamIDs.Clear();
            panel.PlayerControllers.Clear();
            foreach (var player in new[] { Local }.Concat(_remote.OrderBy(p => p.Key).Select(p => p.Value)))
            {
                panel.PlayerSteamIDs.Add(player.SteamId.ToString());
                panel.PlayerControllers.Add(player);
            }
        }

        // "<count> <x> <y> <z> <yaw> <anim> <activity>"; anim 0 is standing.
        bool Place(ulong id, string text)
        {
            var parts = text.Split(' ', 7);
            if (parts.Length < 7) return false;
            var f = parts.Skip(1).Take(4).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var at = new Vector3(f[0], f[1], f[2]);
            if (!_remote.TryGetValue(id, out var player)) _remote[id] = player = Avatars.Spawn(id, Lobby.NameOf(id), false, at);
            player.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, f[3], 0f));
            var focus = player.GetComponent<PlayerFocusController>();
            player.GetComponent<PlayerAnimationController>().State = int.Parse(parts[5]);
            focus.IsFocus = parts[5] != "0";
            focus.Activity = focus.IsFocus ? new FocusActivity { Name = parts[6], Anim = int.Parse(parts[5]) } : null;
            return true;
        }

        void LateUpdate()
        {
            if (!Lobby.Joined || Local == null) return;
            var focus = Local.GetComponent<PlayerFocusController>();
            var at = focus.IsFocus ? focus.SeatPosition : Local.transform.position;
            var yaw = focus.IsFocus ? focus.SeatYaw : Local.transform.eulerAngles.y;
            var text = string.Join(" ", new[] { ++_sent, at.x, at.y, at.z, yaw }.Select(v => v.ToString(CultureInfo.InvariantCulture)))
                + $" {Local.GetComponent<PlayerAnimationController>().State} {focus.Activity?.Name ?? "-"}";
            var file = FileOf(Lobby.Me);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".tmp", text);
            File.Move(file + ".tmp", file, true);
        }

        // Leaving the session takes this player's avatar out of it.
        public void Leave()
        {
            if (Lobby.Folder != null) File.Delete(FileOf(Lobby.Me));
        }
    }
}
