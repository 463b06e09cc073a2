using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace BuddyUp
{
    // Messages to the others in the game's Steam lobby (MultiplayerManager.LobbyCode),
    // tagged so that everything else said there is passed over.
    internal sealed class LobbyChannel
    {
        /// <summary>
        /// Every message starts with this and a space. Peers using another tag are ignored.
        /// </summary>
        private const string Tag = "OTBU1";

        // CSteamId is 0 when there is no lobby
        public CSteamID Lobby { get; private set; } = CSteamID.Nil;
        public CSteamID Me { get; private set; } = CSteamID.Nil;
        public bool InLobby => Lobby != CSteamID.Nil;

        public event Action<CSteamID, string[]> MessageReceived;
        public event Action<CSteamID> MemberLeft;
        public event Action LobbyChanged;

        /// <summary>
        /// Reused for every received message, so its contents are only valid inside OnChatMsg.
        /// </summary>
        private readonly byte[] _buffer = new byte[4096];
        private Callback<LobbyChatMsg_t> _chatMsg;
        private Callback<LobbyChatUpdate_t> _chatUpdate;
        private float _nextPoll;

        public void Poll()
        {
            // Checks at most once a second.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1F;
            var lobby = ReadLobby();
            if (lobby == Lobby) return;
            Lobby = lobby;
            if (InLobby)
            {
                Me = SteamUser.GetSteamID();
                // Callbacks are created once, on the first lobby, and kept. The handlers filter on
                // the current Lobby.
                if (_chatMsg == null)
                {
                    // Steam says directly when somebody leaves, so listen for
                    // that rather than waiting on the game to notice.
                    _chatMsg = Callback<LobbyChatMsg_t>.Create(OnChatMsg);
                    _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
                }
            }
            Plugin.Log.LogInfo(InLobby ? $"In lobby {Lobby}." : "Left the lobby.");
            LobbyChanged?.Invoke();
        }

        // A lobby message is capped at 4KB
        public bool Send(string message)
        {
            if (!InLobby) return false;
            // ASCII turns any non-ASCII character into '?'.
            var bytes = Encoding.ASCII.GetBytes($"{Tag} {message}");
            var sent = SteamMatchmaking.SendLobbyChatMsg(Lobby, bytes, bytes.Length);
            if (!sent) Plugin.Log.LogWarning($"Steam didn't send \"{message}\".");
            else if (Plugin.Settings.DebugLog.Value) Plugin.Log.LogInfo($"Sent: {message}");
            return sent;
        }

        public static string NameOf(CSteamID id)
        {
            try { return SteamFriends.GetFriendPersonaName(id); }
            catch (Exception) { return id.ToString(); }
        }

        private static CSteamID ReadLobby()
        {
            try
            {
                var manager = MonoSingleton<MultiplayerManager>.I;
                // Lingering over the menu is what keeps a finished lobby in memory
                if (manager == null || !ulong.TryParse(manager.LobbyCode, out var id) || id == 0UL) return CSteamID.Nil;
                var lobby = new CSteamID(id);
                // A code whose lobby has no members left counts as no lobby.
                return SteamMatchmaking.GetNumLobbyMembers(lobby) > 0 ? lobby : CSteamID.Nil;
            }
            catch (Exception) { return CSteamID.Nil; }
        }

        private void OnChatMsg(LobbyChatMsg_t msg)
        {
            if (msg.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            var length = SteamMatchmaking.GetLobbyChatEntry(Lobby, (int)msg.m_iChatID,
                out var sender, _buffer, _buffer.Length, out _);
            // Our own messages also arrive here and are skipped.
            if (length <= 0 || sender == Me) return;
            var text = Encoding.ASCII.GetString(_buffer, 0, length).TrimEnd('\0');
            // Split on single spaces, so no part can contain a space. Doubled spaces give empty
            // parts.
            var parts = text.Split(' ');
            if (parts.Length < 2 || parts[0] != Tag) return;
            // A handler's exception is logged here rather than thrown into Steam's callback.
            try { MessageReceived?.Invoke(sender, parts.AsSpan(1).ToArray()); }
            catch (Exception exception) { Plugin.Log.LogError($"Failed to handle \"{text}\" from {NameOf(sender)}: {exception}"); }
        }

        // Left, disconnected, was kicked or banned: there's no one to sit for
        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            if ((update.m_rgfChatMemberStateChange & 0x1EU) != 0)
                MemberLeft?.Invoke(new CSteamID(update.m_ulSteamIDUserChanged));
        }
    }
}
