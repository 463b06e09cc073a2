/*
 * Tracks, for the current lobby, which players run the mod, buddy asks in both directions, and the
 * rides, follows and sits each player has announced, by swapping space-separated word messages
 * over a LobbyChannel. Incoming messages, departures and lobby changes arrive through the
 * channel's events, and Update polls the channel and expires unanswered asks. Each Send method
 * stores this player's own current announcement, so a newcomer's HELLO can be answered with HERE
 * plus those stored messages. Rides and follows link players into chains of leaders, and link
 * times decide which member of a looping chain should give way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace BuddyUp;

// Who has BuddyUp in this session, and who has agreed to be a buddy, along
// with the rides, follows and sits each player has announced in the lobby.
internal sealed class Buddies
{
    /// <summary>
    /// Asks and incoming requests older than this, measured in Time.unscaledTime, are dropped by
    /// Update.
    /// </summary>
    private const float RequestSeconds = 60f;
    // Links made this close together count as made at the same moment.
    private const float TieSeconds = 1f;

    private readonly LobbyChannel _lobby = new();
    /// <summary>
    /// Every player who sends any message lands here. They are removed only when they leave or the
    /// lobby changes. Others is this set minus buddies.
    /// </summary>
    private readonly HashSet<ulong> _modded = new();
    private readonly HashSet<ulong> _buddies = new();
    /// <summary>
    /// Players this player has asked, with the time of asking. _requests holds the reverse: players
    /// who asked this player and are still waiting for an answer.
    /// </summary>
    private readonly Dictionary<ulong, float> _asked = new();
    private readonly Dictionary<ulong, float> _requests = new();
    private readonly Dictionary<ulong, Ride> _rides = new();
    private readonly Dictionary<ulong, ulong> _follows = new();
    private readonly Dictionary<ulong, Sit> _sits = new();
    /// <summary>
    /// When each other player last switched to a new carrier or leader, as seen on arrival here.
    /// _myLinkAt is the same for this player. GiveWayTo reads both through LinkedAt.
    /// </summary>
    private readonly Dictionary<ulong, float> _linkedAt = new();
    /// <summary>
    /// Scratch list reused by GiveWayTo, cleared at the start of each call.
    /// </summary>
    private readonly List<ulong> _circle = new();
    private float _myLinkAt;
    /// <summary>
    /// The last RIDE, FOLLOW or SIT message sent, or null when there is nothing to announce. Each
    /// non-null one is replayed to every HELLO.
    /// </summary>
    private string? _myRide;
    private string? _myFollow;
    private string? _mySit;

    public Buddies()
    {
        _lobby.MessageReceived += OnMessage;
        _lobby.MemberLeft += OnMemberLeft;
        _lobby.LobbyChanged += OnLobbyChanged;
    }

    private static Settings S => Plugin.Settings;

    public event Action<string>? Notice;
    public event Action<ulong>? Asked;
    public event Action<ulong>? Ended;
    public event Action<ulong>? ShakenOff;

    public bool InLobby => _lobby.InLobby;
    public ulong Me => _lobby.Me.m_SteamID;
    public IReadOnlyCollection<ulong> List => _buddies;
    public IEnumerable<ulong> Others => _modded.Where(id => !_buddies.Contains(id));
    public IEnumerable<ulong> Requests => _requests.Keys;
    public IReadOnlyDictionary<ulong, Ride> Rides => _rides;
    public bool IsBuddy(ulong id) => _buddies.Contains(id);
    public bool HaveAsked(ulong id) => _asked.ContainsKey(id);
    public Sit? SitOf(ulong id) => _sits.TryGetValue(id, out var s) ? s : null;

    // Whose shoulders this player is standing on, if anyone's.
    public ulong Carrying(ulong rider) => _rides.TryGetValue(rider, out var r) ? r.Carrier : 0;

    // Who is standing on this player's shoulders.
    public IEnumerable<ulong> RidersOf(ulong carrier)
        => _rides.Where(r => r.Value.Carrier == carrier).Select(r => r.Key);

    // 0 when this player is on nobody's shoulders.
    public ulong MyCarrier { get; private set; }

    // 0 when this player isn't behind anybody.
    public ulong MyFollow { get; private set; }

    // Whoever carries this player, else whoever they follow. 0 when neither.
    public ulong DirectLeader(ulong id)
    {
        // Riding outranks following, so a player who both rides and follows reports the carrier.
        if (id == Me) return MyCarrier != 0 ? MyCarrier : MyFollow;
        if (_rides.TryGetValue(id, out var r)) return r.Carrier;
        return _follows.TryGetValue(id, out var f) ? f : 0;
    }

    // The one at the front of the chain this player is in.
    // Zero means the chain doesn't end: it loops back to this player, or runs
    // longer than 32 hops.
    public ulong GroupLeader(ulong id)
    {
        var at = id;
        // Example: A follows B, B rides C, and C has no leader, so A goes to B, then C, and C is
        // returned. A loop that doesn't pass back through id, such as A→B→C→B, never meets id, so
        // it runs all 32 hops and returns 0.
        for (var hops = 0; hops < 32; hops++)
        {
            var next = DirectLeader(at);
            if (next == 0) return at;
            if (next == id) return 0;
            at = next;
        }
        return 0;
    }

    // Everybody walking, not riding, in the chain that this leader heads.
    public IEnumerable<ulong> WalkersWith(ulong leader)
    {
        // Riders are skipped even when they also follow. This player is checked apart from the
        // others, from MyFollow and MyCarrier.
        foreach (var id in _follows.Keys)
            if (!_rides.ContainsKey(id) && GroupLeader(id) == leader) yield return id;
        if (MyFollow != 0 && MyCarrier == 0 && GroupLeader(Me) == leader) yield return Me;
    }

    // When this player's chain of leaders loops back to them, the member of the
    // loop that linked last (highest id among near ties) is returned if they
    // are directly behind this player; otherwise 0.
    public ulong GiveWayTo()
    {
        var me = Me;
        var up = DirectLeader(me);
        // Returns 0 when this player has no leader. The loop below also returns 0 if the chain
        // ends, grows past 32, or loops back to someone other than this player.
        if (up == 0) return 0;
        _circle.Clear();
        _circle.Add(me);
        while (up != me)
        {
            if (up == 0 || _circle.Count > 32 || _circle.Contains(up)) return 0;
            _circle.Add(up);
            up = DirectLeader(up);
        }
        // The latest link time in the loop. Members that linked within TieSeconds of it
        // tie, and the highest id among them wins: with links at 10.0, 10.5 and 5.0, the cut-off
        // is 9.5, so the two later ones tie.
        var latest = float.MinValue;
        foreach (var id in _circle) latest = Mathf.Max(latest, LinkedAt(id));
        var best = 0UL;
        foreach (var id in _circle)
            if (LinkedAt(id) >= latest - TieSeconds && id > best) best = id;
        // Only the winner directly behind this player counts. With me following A, A following B
        // and B following me, a win for B returns B, while a win for A returns 0.
        return DirectLeader(best) == me ? best : 0;
    }

    /// <summary>
    /// Players with no recorded link read as 0, so they count as having linked earliest.
    /// </summary>
    private float LinkedAt(ulong id) => id == Me ? _myLinkAt : _linkedAt.GetValueOrDefault(id);

    public void Update()
    {
        _lobby.Poll();
        var now = Time.unscaledTime;
        // ToList takes a copy of the expired keys before removing any, since removing from a
        // dictionary while enumerating it throws.
        foreach (var id in _asked.Where(a => now - a.Value > RequestSeconds).Select(a => a.Key).ToList())
        {
            _asked.Remove(id);
            Tell(Game.PlayerName(id) + " didn't answer");
        }
        // Incoming requests run out silently, unlike this player's own asks.
        foreach (var id in _requests.Where(r => now - r.Value > RequestSeconds).Select(r => r.Key).ToList())
            _requests.Remove(id);
    }

    public void Ask(ulong id)
    {
        if (!InLobby || id == Me || _buddies.Contains(id)) return;
        // If they have already asked this player, their request is accepted instead of sending a
        // second ASK.
        if (_requests.ContainsKey(id)) { Answer(id, true); return; }
        _asked[id] = Time.unscaledTime;
        _lobby.Send($"ASK {id}");
        Tell("Asked " + Game.PlayerName(id) + " to be your buddy");
    }

    public void Answer(ulong id, bool yes)
    {
        // Acts only on a pending request. Unknown or expired ids do nothing.
        if (!_requests.Remove(id)) return;
        if (yes) { AddBuddy(id); _lobby.Send($"YES {id}"); }
        else _lobby.Send($"NO {id}");
    }

    public void End(ulong id)
    {
        // BYE goes out only if they really were a buddy, so repeated calls send nothing.
        if (!_buddies.Remove(id)) return;
        _lobby.Send($"BYE {id}");
        Plugin.Log.LogInfo($"No longer buddies with {LobbyChannel.NameOf(new CSteamID(id))}.");
        Ended?.Invoke(id);
    }

    public void SendRide(ulong carrier, float height)
    {
        // The link time resets only on a switch to a different, non-zero carrier, so resending the
        // same ride keeps the earlier time. Height is sent as whole centimetres: 1.234 becomes
        // 123. "RIDE 0 0" announces getting down.
        if (carrier != 0 && carrier != MyCarrier) _myLinkAt = Time.unscaledTime;
        MyCarrier = carrier;
        _myRide = carrier != 0 ? $"RIDE {carrier} {Mathf.RoundToInt(height * 100).ToString(CultureInfo.InvariantCulture)}" : null;
        _lobby.Send(_myRide ?? "RIDE 0 0");
    }

    // Ask whoever is standing on this player's shoulders to come down.
    public void SendShake(ulong rider) => _lobby.Send($"SHAKE {rider}");

    public void SendFollow(ulong target)
    {
        // Same link-time rule as SendRide. "FOLLOW 0" clears the follow for everyone else.
        if (target != 0 && target != MyFollow) _myLinkAt = Time.unscaledTime;
        MyFollow = target;
        _myFollow = target != 0 ? $"FOLLOW {target}" : null;
        _lobby.Send(_myFollow ?? "FOLLOW 0");
    }

    public void SendSit(PlayerFocusController me)
    {
        // Focus type, animation and desk flag are sent only when Game.SitsFree(me) is true.
        // Otherwise the bare "SIT SEAT" is sent.
        _mySit = Game.SitsFree(me)
            ? $"SIT {(int)me.FocusType} {Game.MyAnim()} {(me.IsDesk ? 1 : 0)}"
            : "SIT SEAT";
        _lobby.Send(_mySit);
    }

    public void SendUp()
    {
        // UP is sent only after a SIT, so repeated calls send it once.
        if (_mySit == null) return;
        _mySit = null;
        _lobby.Send("UP");
    }

    private void AddBuddy(ulong id)
    {
        _asked.Remove(id);
        _requests.Remove(id);
        _modded.Add(id);
        // HashSet.Add is false for a player who is already a buddy, so the notice and log appear
        // only the first time.
        if (_buddies.Add(id))
        {
            Tell("You and " + Game.PlayerName(id) + " are buddies now!");
            Plugin.Log.LogInfo($"Buddies with {LobbyChannel.NameOf(new CSteamID(id))}.");
        }
    }

    private void Tell(string text) => Notice?.Invoke(text);

    /// <summary>
    /// Leaves _modded alone: OnMemberLeft removes the player itself, and a HELLO sender stays
    /// modded.
    /// </summary>
    private void Forget(ulong id)
    {
        _asked.Remove(id); _requests.Remove(id); _rides.Remove(id);
        _follows.Remove(id); _sits.Remove(id); _linkedAt.Remove(id);
        if (_buddies.Remove(id)) Ended?.Invoke(id);
    }

    private void OnLobbyChanged()
    {
        // Each buddy gets Ended before the rest of the state is wiped. The copy allows removal
        // during the loop.
        foreach (var id in _buddies.ToList()) { _buddies.Remove(id); Ended?.Invoke(id); }
        _modded.Clear();
        _asked.Clear();
        _requests.Clear();
        _rides.Clear();
        _follows.Clear();
        _sits.Clear();
        _linkedAt.Clear();
        _myRide = _myFollow = _mySit = null;
        MyFollow = MyCarrier = 0;
        // Announces this player to the new lobby. Other modded players reply with HERE and their
        // own state.
        if (InLobby) _lobby.Send("HELLO");
    }

    private void OnMemberLeft(CSteamID who)
    {
        var id = who.m_SteamID;
        var was = _buddies.Contains(id);
        _modded.Remove(id);
        Forget(id);
        if (was) Tell(Game.PlayerName(id) + " left the session");
    }

    private void OnMessage(CSteamID sender, string[] words)
    {
        var who = sender.m_SteamID;
        if (S.DebugLog.Value) Plugin.Log.LogInfo($"From {LobbyChannel.NameOf(sender)}: {string.Join(" ", words)}");
        // Any message marks the sender as modded, including HERE, which has no case of its own.
        _modded.Add(who);
        switch (words[0])
        {
            case "HELLO":
                if (_buddies.Contains(who))
                    Tell(Game.PlayerName(who) + " rejoined, so you're not buddies any more");
                // They have started over, so drop what we knew of them and
                // tell them where we stand.
                Forget(who);
                _lobby.Send("HERE");
                foreach (var m in new[] { _myRide, _myFollow, _mySit })
                    if (m != null) _lobby.Send(m);
                break;
            // Targeted messages addressed to someone else fall through the switch and are ignored.
            case "ASK" when ToMe(words):
                ReceiveAsk(who);
                break;
            case "YES" when ToMe(words):
                // A YES counts only if this player asked, or is already their buddy. Unsolicited
                // ones are dropped.
                if (_asked.ContainsKey(who) || _buddies.Contains(who)) AddBuddy(who);
                break;
            case "NO" when ToMe(words):
                if (_asked.Remove(who)) Tell(Game.PlayerName(who) + " said no thanks");
                break;
            case "BYE" when ToMe(words):
                if (_buddies.Remove(who))
                {
                    Tell(Game.PlayerName(who) + " isn't your buddy any more");
                    Ended?.Invoke(who);
                }
                break;
            case "RIDE":
                ReceiveRide(who, words);
                break;
            case "SHAKE" when ToMe(words):
                ShakenOff?.Invoke(who);
                break;
            case "FOLLOW":
                // A leader of 0, the sender's own id, or an unparsable value clears the sender's
                // follow.
                if (words.Length >= 2 && ulong.TryParse(words[1], out var leader) && leader != 0 && leader != who)
                {
                    if (!_follows.TryGetValue(who, out var was) || was != leader)
                        _linkedAt[who] = Time.unscaledTime;
                    _follows[who] = leader;
                }
                else _follows.Remove(who);
                break;
            case "SIT":
                ReceiveSit(who, words);
                break;
            case "UP":
                _sits.Remove(who);
                break;
        }
    }

    private bool ToMe(string[] words) => words.Length >= 2 && ulong.TryParse(words[1], out var to) && to == Me;

    // Asks from buddies and crossed asks are accepted at once; any other waits
    // for an answer.
    private void ReceiveAsk(ulong from)
    {
        // A crossed ask, where both players asked each other, or an ask from an existing buddy is
        // accepted on the spot.
        if (_buddies.Contains(from) || _asked.ContainsKey(from))
        {
            AddBuddy(from);
            _lobby.Send($"YES {from}");
            return;
        }
        // A repeated ASK refreshes the timestamp but raises Asked only for the first one.
        var fresh = !_requests.ContainsKey(from);
        _requests[from] = Time.unscaledTime;
        if (fresh) Asked?.Invoke(from);
    }

    private void ReceiveRide(ulong from, string[] words)
    {
        // Anything that fails these checks, "RIDE 0 0" included, counts as getting down.
        if (words.Length >= 3
            && ulong.TryParse(words[1], out var carrier) && carrier != 0 && carrier != from
            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var centimetres))
        {
            var wasRiding = _rides.TryGetValue(from, out var was);
            var linking = !wasRiding || was!.Carrier != carrier;
            // Height is clamped to 0–3 metres: 350 centimetres becomes 3.
            _rides[from] = new Ride { Carrier = carrier, Height = Mathf.Clamp(centimetres / 100f, 0f, 3f) };
            if (linking) _linkedAt[from] = Time.unscaledTime;
            if (linking && carrier == Me) Tell(Game.PlayerName(from) + " climbed onto your head!");
        }
        else if (_rides.TryGetValue(from, out var r))
        {
            _rides.Remove(from);
            if (r.Carrier == Me) Tell(Game.PlayerName(from) + " hopped off your head");
        }
    }

    private void ReceiveSit(ulong from, string[] words)
    {
        if (words.Length >= 2 && words[1] == "SEAT")
        { _sits[from] = new Sit { Seat = true, At = Time.unscaledTime }; return; }
        // Enum.IsDefined rejects unknown focus types. A malformed SIT leaves any earlier sit entry
        // in place.
        if (words.Length >= 4
            && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var type)
            && Enum.IsDefined(typeof(FocusType), type)
            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var anim))
            _sits[from] = new Sit { Type = (FocusType)type, Anim = anim, Desk = words[3] == "1", At = Time.unscaledTime };
    }
}
