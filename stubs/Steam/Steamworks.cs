// Stand-in for Steam (Steamworks.NET's shapes): one lobby kept in a folder, so that copies of the start
// that are given the same folder share a session. The folder holds the lobby's id, one file per member
// (its persona name), the persona names of everyone who has been there, and an append-only chat of
// "<sender> <base64 bytes>" lines. SteamAPI.RunCallbacks reads what is new since the last call and
// raises LobbyChatMsg_t for each message and LobbyChatUpdate_t for each member who came or went.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public static readonly CSteamID Nil = new(0UL);
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public bool Equals(CSteamID other) => this == other;
        public override bool Equals(object obj) => obj is CSteamID other && this == other;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EChatEntryType { Invalid = 0, ChatMsg = 1 }

    [Flags]
    public enum EChatMemberStateChange : uint { Entered = 0x1, Left = 0x2 }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public uint m_rgfChatMemberStateChange;
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<DispatchDelegate> Handlers = new();

        public static Callback<T> Create(DispatchDelegate func)
        {
            Handlers.Add(func);
            return new Callback<T>();
        }

        internal static void Raise(T param)
        {
            foreach (var handler in Handlers.ToList()) handler(param);
        }
    }

    public static class SteamAPI
    {
        public static void RunCallbacks() => Lobby.Poll();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new(Lobby.Me);
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID id) => Lobby.NameOf(id.m_SteamID);
    }

    public static class SteamMatchmaking
    {
        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int length) =>
            Lobby.Joined && lobby.m_SteamID == Lobby.Id && Lobby.Append(body, length);

        public static int GetNumLobbyMembers(CSteamID lobby) =>
            lobby.m_SteamID == Lobby.Id && Lobby.Folder != null ? Lobby.MemberIds().Count : 0;

        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, byte[] data, int length, out EChatEntryType type)
        {
            user = CSteamID.Nil;
            type = EChatEntryType.Invalid;
            if (lobby.m_SteamID != Lobby.Id || !Lobby.Chat.TryGetValue(chatId, out var entry)) return 0;
            user = new CSteamID(entry.Sender);
            type = EChatEntryType.ChatMsg;
            var n = Math.Min(length, entry.Body.Length);
            Array.Copy(entry.Body, data, n);
            return n;
        }

        public static void JoinLobby(CSteamID lobby)
        {
            if (lobby.m_SteamID == Lobby.Id) Lobby.Join();
        }

        public static void LeaveLobby(CSteamID lobby)
        {
            if (lobby.m_SteamID == Lobby.Id) Lobby.Leave();
        }
    }

    // The lobby folder and this copy's place in it. Open is the start's: which folder, and who this is.
    public static class Lobby
    {
        internal static string Folder;
        internal static ulong Me, Id;
        internal static bool Joined;
        internal static readonly Dictionary<int, (ulong Sender, byte[] Body)> Chat = new();
        static readonly Dictionary<ulong, string> Names = new();
        static HashSet<ulong> _members = new();
        static long _read;
        static int _next;

        // Makes the lobby (its id) the first time the folder is used, and gives its id.
        public static ulong Open(string folder, ulong me, string name)
        {
            Folder = folder;
            Me = me;
            Directory.CreateDirectory(Path.Combine(folder, "members"));
            Directory.CreateDirectory(Path.Combine(folder, "names"));
            var idFile = Path.Combine(folder, "id");
            // Two copies started together both try; the first to make the file wins.
            try { using var id = new StreamWriter(new FileStream(idFile, FileMode.CreateNew)); id.Write(109775240000000000UL + (ulong)Random.Shared.Next(1, 1_000_000)); }
            catch (IOException) { }
            Id = ulong.Parse(File.ReadAllText(idFile).Trim());
            File.WriteAllText(Path.Combine(folder, "names", me.ToString()), name);
            return Id;
        }

        internal static void Join()
        {
            File.WriteAllText(Path.Combine(Folder, "members", Me.ToString()), NameOf(Me));
            // Only what is said from now on reaches a new member.
            var chat = Path.Combine(Folder, "chat");
            _read = File.Exists(chat) ? new FileInfo(chat).Length : 0;
            _members = MemberIds();
            Joined = true;
        }

        internal static void Leave()
        {
            Joined = false;
            File.Delete(Path.Combine(Folder, "members", Me.ToString()));
        }

        internal static HashSet<ulong> MemberIds() =>
            Directory.GetFiles(Path.Combine(Folder, "members")).Select(f => ulong.TryParse(Path.GetFileName(f), out var id) ? id : 0UL)
                .Where(id => id != 0).ToHashSet();

        internal static string NameOf(ulong id)
        {
            if (Names.TryGetValue(id, out var name)) return name;
            var file = Folder == null ? null : Path.Combine(Folder, "names", id.ToString());
            return file != null && File.Exists(file) ? Names[id] = File.ReadAllText(file).Trim() : "[unknown]";
        }

        internal static bool Append(byte[] body, int length)
        {
            var line = Encoding.ASCII.GetBytes($"{Me} {Convert.ToBase64String(body, 0, length)}\n");
            using var file = new FileStream(Path.Combine(Folder, "chat"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            file.Write(line, 0, line.Length);
            return true;
        }

        internal static void Poll()
        {
            if (!Joined) return;
            var now = MemberIds();
            foreach (var id in now.Except(_members)) Changed(id, EChatMemberStateChange.Entered);
            var gone = _members.Except(now).ToList();
            _members = now;
            foreach (var (sender, body) in ReadNew())
            {
                var chatId = _next++;
                Chat[chatId] = (sender, body);
                Chat.Remove(chatId - 1000);
                Callback<LobbyChatMsg_t>.Raise(new LobbyChatMsg_t
                {
                    m_ulSteamIDLobby = Id, m_ulSteamIDUser = sender, m_eChatEntryType = (byte)EChatEntryType.ChatMsg, m_iChatID = (uint)chatId,
                });
            }
            // What a member said before leaving comes before their leaving, as on Steam.
            foreach (var id in gone) Changed(id, EChatMemberStateChange.Left);
        }

        static void Changed(ulong id, EChatMemberStateChange change) =>
            Callback<LobbyChatUpdate_t>.Raise(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = Id, m_ulSteamIDUserChanged = id, m_rgfChatMemberStateChange = (uint)change,
            });

        // Whole lines written since the last read; a line still being written waits for the next.
        static List<(ulong, byte[])> ReadNew()
        {
            var found = new List<(ulong, byte[])>();
            var path = Path.Combine(Folder, "chat");
            if (!File.Exists(path)) return found;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (file.Length <= _read) return found;
            file.Seek(_read, SeekOrigin.Begin);
            var bytes = new byte[file.Length - _read];
            var n = file.Read(bytes, 0, bytes.Length);
            var end = Array.LastIndexOf(bytes, (byte)'\n', n - 1);
            if (end < 0) return found;
            _read += end + 1;
            foreach (var line in Encoding.ASCII.GetString(bytes, 0, end).Split('\n'))
            {
                var parts = line.Split(' ');
                if (parts.Length == 2 && ulong.TryParse(parts[0], out var sender))
                    found.Add((sender, Convert.FromBase64String(parts[1])));
            }
            return found;
        }
    }
}
