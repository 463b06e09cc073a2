/*
 * Runs the Buddy Up panel and drives riding and walking with buddies from one MonoBehaviour. Each
 * Update reads the icon and key, runs the clicks that OnGUI queued on the previous pass, advances
 * Buddies, retries a waiting ride, spots standing up, then updates the tracker and Following.
 * Riding is glued to the carrier twice a frame, in LateUpdate and just before rendering. OnGUI
 * never changes state directly: it builds the window from lists of row closures over name caches
 * that RefreshNames rebuilds twice a second, and each button only adds an action to _clicks for
 * the next Update to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OnTogetherMods.Shared;
using UnityEngine;

namespace BuddyUp;

/// <summary>
/// Unity runs this component's Update before scripts with the default order of zero.
/// </summary>
[DefaultExecutionOrder(-500)]
internal sealed class BuddyController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    public static BuddyController Instance { get; private set; }

    /// <summary>
    /// True only while the window has been drawn within the last two frames and the mouse is inside
    /// _screenRect.
    /// </summary>
    public static bool IsMouseOverWindow { get; private set; }

    private const string PanelId = "BuddyUp";
    private const float Width = 420f;
    private const float Pad = 10f;
    private const float HeaderHeight = 24f;
    private const float RowHeight = 28f;
    private const float Gap = 4f;
    private const float SectionGap = 8f;
    /// <summary>
    /// Each of the three name lists is cut to this many entries after sorting, so names later in
    /// the alphabet drop off.
    /// </summary>
    private const int MaxListed = 8;
    /// <summary>
    /// Vertical position of the notice, in the same layout units as the width that PanelStack.Begin
    /// returns.
    /// </summary>
    private const float NoticeY = 240f;
    /// <summary>
    /// How long a ride that Riding reports as not ready yet keeps being retried.
    /// </summary>
    private const float RideWaitSeconds = 3f;
    private static readonly Color White = Color.white;
    private static readonly Color Dim = new(1f, 1f, 1f, 0.65f);

    private readonly Buddies _buddies = new();
    private readonly SitTracker _tracker = new();
    private Riding _riding;
    private Following _following;

    private PlayerFocusController _me;
    private PlayerMovementController _move;
    private bool _wasSitting;
    private bool _gluePaused; // Riding broke; no more gluing until the next ride
    private ulong _pendingRide; // Asked for a spot that wasn't there yet; grab it when it is
    /// <summary>
    /// Deadline in unscaledTime; TryPendingRide gives up once it has passed.
    /// </summary>
    private float _pendingRideUntil;

    private bool _open;
    /// <summary>
    /// Written by OnGUI and read and reset to None by the next Update.
    /// </summary>
    private IconBar.Click _iconClick;

    /// <summary>
    /// Built by RefreshNames; null hides the matching row.
    /// </summary>
    private string _onMyHead, _withMe, _ridingName;

    private static Settings S => Plugin.Settings;
    private ClickBlocker _blocker;
    private Rect _screenRect;
    /// <summary>
    /// Button actions queued by OnGUI and run in Update, so state only changes in one place.
    /// </summary>
    private readonly List<Action> _clicks = new();
    private string _notice;
    private float _noticeUntil;

    /// <summary>
    /// Starts well in the past so the first RefreshNames fills the lists at once.
    /// </summary>
    private float _namesAt = -100f; // unscaledTime
    /// <summary>
    /// Cached, sorted and trimmed rows, so OnGUI does not look names up on every draw.
    /// </summary>
    private readonly List<KeyValuePair<ulong, string>> _requestRows = new();
    private readonly List<KeyValuePair<ulong, string>> _buddyRows = new();
    private readonly List<KeyValuePair<ulong, string>> _otherRows = new();

    private GUIStyle _titleStyle;
    private GUIStyle _keyStyle;
    private GUIStyle _labelStyle;
    private GUIStyle _dimStyle;
    private GUIStyle _centredStyle;
    private GUIStyle _buttonStyle;
    private GUIStyle _pickedStyle;
    private GUIStyle _toggleStyle;

    /// <summary>
    /// Hooks up every event before any Update runs; the onBeforeRender handler is removed again in
    /// OnDestroy.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _riding = new Riding(_tracker);
        _following = new Following(_tracker);
        _blocker = new ClickBlocker("OnTogetherMods BuddyUp ClickBlocker");
        _buddies.Notice += Notice;
        _buddies.Asked += OnAsked;
        _buddies.Ended += OnEnded;
        _buddies.ShakenOff += OnShakenOff;
        _riding.Notice += Notice;
        _following.Notice += Notice;
        Application.onBeforeRender += OnBeforeRender;
    }

    private void OnDestroy()
    {
        Application.onBeforeRender -= OnBeforeRender;
        // Only cleared if no other instance has taken over since.
        if (ReferenceEquals(Instance, this)) { Instance = null; IsMouseOverWindow = false; }
        _blocker?.Destroy();
        _canvas.Destroy();
        _noticeBox.Destroy();
    }

    private readonly WindowCanvas _canvas = new("BuddyUp Window");
    private readonly TextBox _noticeBox = new("BuddyUp Notice", TMPro.TextAlignmentOptions.Center);
    private int _drawnFrame = -100; // Last frame the window was drawn; a gap means the window has closed

    private void Update()
    {
        try
        {
            _me = Game.Me;
            _move = Game.MyMovement;
            var click = _iconClick;
            _iconClick = IconBar.Click.None;
            // Copied and cleared before running, so anything queued while these actions run waits
            // for the next frame.
            var clicks = _clicks.ToList();
            _clicks.Clear();
            // Left-click the icon as well as the key.
            if (click == IconBar.Click.Left
                || (S.WindowKey.Value != KeyCode.None && Input.GetKeyDown(S.WindowKey.Value) && !Game.IsTyping()))
            { _open = !_open; }
            // Right-click acts at once: get off, stop walking, or open the panel.
            if (click == IconBar.Click.Right) { QuickAction(); }
            foreach (var run in clicks) { run(); }
            _buddies.Update();
            // A nonzero id means someone has just climbed onto me or started walking with me, so
            // my own ride or walk has to stop.
            var giveWayTo = _buddies.GiveWayTo();
            if (giveWayTo != 0) { GiveWay(giveWayTo); }
            TryPendingRide();
            // Sitting is read from IsFocus; SendUp goes out only on the frame it turns from true
            // to false.
            var sitting = _me != null && _me.IsFocus;
            if (_wasSitting && !sitting) { _buddies.SendUp(); }
            _wasSitting = sitting;
            _tracker.Update(_me);
            // A swarm flight hands pilotage to the ship and breaks being carried inside one, so
            // the two modes never go ahead together: lifting off gets the rider down.
            if (_riding.Carrier != 0 && Game.DeskSwarmPiloting())
            {
                // Dismount.None leaves the rider where they are, inside the ship, instead of
                // placing them beside or standing.
                _riding.Stop(_me, _buddies, Dismount.None);
                Notice("Desk Swarm took off, so you got off");
            }
            _following.Update(_me, _move, _buddies, _riding);
            RefreshNames();
        }
        catch (Exception e) { Plugin.Log.LogError(e); }
        // Worked out outside the try so the click blocker is still updated if anything above
        // throws. The window only counts as open if it was drawn recently: at frame 500 a draw at
        // 498 counts and one at 497 does not, so the blocker lets go soon after OnGUI stops
        // drawing.
        var open = _open && Time.frameCount - _drawnFrame <= 2;
        IsMouseOverWindow = open && ClickBlocker.MouseIn(_screenRect);
        _blocker?.Update(open, _screenRect);
    }

    private void LateUpdate()
    {
        // After the game has read where the camera is, so riding can answer back with where it wants it.
        Glue(late: true);
        // When the title canvas has drawn, so the scale this frame reads is the one to put it in.
        _canvas.LateUpdate();
        _noticeBox.LateUpdate();
    }

    private void OnBeforeRender() => Glue(late: false);

    // Called from both ends of the frame so the hands and the camera follow the rider within the same frame.
    private void Glue(bool late)
    {
        // Nothing to glue to outside the world; once paused, only Ride turns gluing back on.
        if (_gluePaused || !Game.InWorld) { return; }
        try { _riding.Glue(_me, _buddies, late); }
        catch (Exception e)
        {
            _gluePaused = true; // Game keeps working if something changes; retrying every frame could not fix it
            Plugin.Log.LogError($"Riding stopped working: {e}");
        }
    }

    // Called when you sit down, so buddies can sit down together.
    public void OnSatDown(PlayerFocusController me)
    {
        _following.NoteSatDown();
        if (_buddies.List.Count > 0 && _riding.Carrier == 0) { _buddies.SendSit(me); }
    }

    // So the avatar menu can act on whoever it's faced at, without its own read of the roster.
    internal Buddies BuddyList => _buddies;
    internal ulong RidingOn => _riding.Carrier;
    internal ulong WalkingWith => _following.Target;

    /// <summary>
    /// These run at once from the avatar menu rather than through the _clicks queue.
    /// </summary>
    internal void CommandRide(ulong id) => Ride(id);

    internal void CommandWalk(ulong id) => Walk(id);

    internal void CommandGetOff() => GetOff();

    internal void CommandStopWalking() => StopWalking();

    internal void CommandShakeOff() => ShakeOff();

    private void QuickAction()
    {
        // Riding is checked before walking.
        if (_riding.Carrier != 0) { GetOff(); }
        else if (_following.Target != 0) { StopWalking(); }
        else { _open = true; } // Acting on someone needs the panel open onto them
    }

    private void Ride(ulong id)
    {
        // Any new ride request replaces a waiting one. Asking again for the current carrier gets
        // off instead.
        _pendingRide = 0;
        if (_riding.Carrier == id) { GetOff(); return; }
        _gluePaused = false; // Ride is the player's way back after Riding has broken
        // Start returns null on success, or a reason; wait is true when the reason may clear if
        // tried again.
        var problem = _riding.Start(_me, id, _buddies, out var wait);
        if (problem == null) { OnRiding(id); }
        else if (wait)
        {
            // Not ready yet: keep trying for a short while before giving up.
            _pendingRide = id;
            // For example, a request at unscaledTime 10 keeps retrying until 13.
            _pendingRideUntil = Time.unscaledTime + RideWaitSeconds;
        }
        else { Notice(problem); }
    }

    /// <summary>
    /// Called every Update; it drops the wait and shows the last reason once Start stops asking to
    /// wait or the deadline has passed.
    /// </summary>
    private void TryPendingRide()
    {
        var id = _pendingRide;
        if (id == 0) { return; }
        var problem = _riding.Start(_me, id, _buddies, out var wait);
        if (problem == null) { _pendingRide = 0; OnRiding(id); }
        else if (!wait || Time.unscaledTime > _pendingRideUntil) { _pendingRide = 0; Notice(problem); }
    }

    private void OnRiding(ulong id)
    {
        _following.Stop(_buddies); // Riding and walking together are one thing at a time
        Notice($"On {Game.PlayerName(id)}'s head! {Game.StandUpKey()} hops off.");
    }

    private void GetOff()
    {
        var carrier = _riding.Carrier;
        // Stop is called even when not riding; the notice appears only if there was a carrier.
        _riding.Stop(_me, _buddies, Dismount.Beside);
        if (carrier != 0) { Notice("Got off " + Game.PlayerName(carrier) + "'s head"); }
    }

    private void Walk(ulong id)
    {
        _pendingRide = 0;
        if (_following.Target == id) { StopWalking(); return; }
        var name = Game.PlayerName(id);
        var wasRiding = _riding.Carrier != 0;
        // Switching from riding to walking uses Dismount.Stand rather than Beside.
        if (wasRiding) { _riding.Stop(_me, _buddies, Dismount.Stand); }
        _following.Start(id, _buddies);
        Notice(wasRiding
            ? $"Hopped off to walk with {name}"
            : _me != null && _me.IsFocus ? $"Walking with {name} once you stand up" : $"Walking with {name}");
    }

    private void GiveWay(ulong to)
    {
        var name = Game.PlayerName(to);
        // Carrying(to) equal to my id means they climbed onto me; anything else is read as walking
        // with me.
        var them = _buddies.Carrying(to) == _buddies.Me ? $"{name} climbed onto your head" : $"{name} is walking with you";
        if (_riding.Carrier != 0) { _riding.Stop(_me, _buddies, Dismount.Beside); Notice($"{them}, so you got off"); }
        else if (_following.Target != 0) { _following.Stop(_buddies); Notice($"{them}, so you stopped following"); }
    }

    private void StopWalking()
    {
        var id = _following.Target;
        _following.Stop(_buddies);
        if (id != 0) { Notice($"Stopped walking with {Game.PlayerName(id)}"); }
    }

    private void ShakeOff()
    {
        // Taken as a list first so the count for the notice and the sends use the same riders.
        var riders = _buddies.RidersOf(_buddies.Me).ToList();
        foreach (var rider in riders) { _buddies.SendShake(rider); }
        if (riders.Count > 0) { Notice("Shook them off"); }
    }

    private void ChangeHeight(float by)
    {
        // Keeps the height on 0.05 m steps from 0 to 1.5. For example, 0.73 plus 0.05 is 0.78,
        // times 20 is 15.6, which rounds to 16, giving 0.80.
        S.RideHeight.Value = Mathf.Clamp(Mathf.Round((S.RideHeight.Value + by) * 20f) / 20f, 0f, 1.5f);
        // Riding is told after the setting is saved, so it reads the new value.
        _riding.HeightChanged(_buddies);
    }

    private void OnAsked(ulong id)
    {
        Notice($"{Game.PlayerName(id)} wants to be your buddy");
        // A request opens the panel so the Yes and No buttons can be seen.
        _open = true;
    }

    /// <summary>
    /// Clears a waiting ride, a ride and a walk tied to the ended buddy, each checked on its own.
    /// </summary>
    private void OnEnded(ulong id)
    {
        if (_pendingRide == id) { _pendingRide = 0; }
        if (_riding.Carrier == id) { _riding.Stop(_me, _buddies, Dismount.Beside); }
        if (_following.Target == id) { _following.Stop(_buddies); }
    }

    // Their shake is the signal, not the removal, so riding has to be undone from here.
    private void OnShakenOff(ulong from)
    {
        if (_riding.Carrier != from) { return; }
        _riding.Stop(_me, _buddies, Dismount.Beside);
        Notice(Game.PlayerName(from) + " shook you off!");
    }

    private void Notice(string text)
    {
        // With notices off, new text is dropped and any notice already showing stays until it
        // expires.
        if (!S.ShowNotices.Value) { return; }
        _notice = text;
        // Each notice shows for four seconds from the last call.
        _noticeUntil = Time.unscaledTime + 4f;
    }

    private void RefreshNames()
    {
        // Refreshes at most every half second of unscaled time.
        if (Time.unscaledTime - _namesAt < 0.5f) { return; }
        _namesAt = Time.unscaledTime;
        Fill(_requestRows, _buddies.Requests);
        Fill(_buddyRows, _buddies.List);
        // People who have sent a request are left out here so they appear only in the request
        // section.
        Fill(_otherRows, _buddies.Others.Where(id => !_buddies.Requests.Contains(id)));
        var riders = _buddies.RidersOf(_buddies.Me).Select(Game.PlayerName).ToList();
        _onMyHead = riders.Count > 0 ? "On your head: " + string.Join(", ", riders) : null;
        var walkers = _buddies.WalkersWith(_buddies.Me).Select(Game.PlayerName).ToList();
        _withMe = walkers.Count > 0 ? "Walking with you: " + string.Join(", ", walkers) : null;
        _ridingName = _riding.Carrier != 0 ? Game.PlayerName(_riding.Carrier) : null;
    }

    private static void Fill(List<KeyValuePair<ulong, string>> rows, IEnumerable<ulong> ids)
    {
        rows.Clear();
        foreach (var id in ids) { rows.Add(new KeyValuePair<ulong, string>(id, Game.PlayerName(id))); }
        // Sorted case-insensitively on names with tags stripped, then trimmed, so the first eight
        // in order are kept.
        rows.Sort((a, b) => string.Compare(PlayerNames.WithoutTags(a.Value), PlayerNames.WithoutTags(b.Value), StringComparison.OrdinalIgnoreCase));
        if (rows.Count > MaxListed) { rows.RemoveRange(MaxListed, rows.Count - MaxListed); }
    }

    private void OnGUI()
    {
        if (S.ShowIcon.Value)
        {
            var occupied = _riding.Carrier != 0 || _following.Target != 0;
            var state = _open ? IconBar.State.On : occupied ? IconBar.State.Occupied : IconBar.State.Normal;
            var secondary = _riding.Carrier != 0 ? "Right-click: get off" : _following.Target != 0 ? "Right-click: stop walking together" : null;
            // The click is stored rather than acted on, and Update picks it up.
            var hit = IconBar.Draw(PanelId, 47, Icon.Pixels, state, "Buddy Up", S.WindowKey.Value, secondary);
            if (hit != IconBar.Click.None) { _iconClick = hit; }
        }
        // When hidden, nothing below is drawn, _drawnFrame stops moving and Update treats the
        // window as closed.
        if (PanelStack.Hidden) { return; }
        // Built on first use inside OnGUI, since GUI.skin can only be read there.
        if (_titleStyle == null) { MakeStyles(); }
        // Begin is paired with End in the finally so the GUI state is restored even after an
        // error.
        var guiOld = PanelStack.Begin(out var layoutWidth);
        try
        {
        if (_open && Game.InWorld) { DrawWindow(); }
        if (_notice != null && Time.unscaledTime < _noticeUntil)
        {
            var size = _noticeBox.Measure(_notice);
            // Centred across the layout width at a fixed height.
            _noticeBox.Draw(new Rect((layoutWidth - size.x) / 2f, NoticeY, size.x, size.y), _notice);
        }
        }
        catch (Exception e) when (e is not ExitGUIException) { Plugin.Log.LogError(e); }
        finally { PanelStack.End(guiOld); }
    }

    private void DrawWindow()
    {
        // Rows are collected as closures first so the window height is known before it is placed.
        var sections = new List<List<Action<Rect>>>();
        if (!_buddies.InLobby)
        {
            sections.Add(new List<Action<Rect>> { r =>
            {
                GUI.Label(r, "Buddies show up once you're in a session", _dimStyle);
            } });
        }
        else
        {
            AddSection(sections, RequestRows());
            AddSection(sections, BuddyRows());
            AddSection(sections, AboutMeRows());
            AddSection(sections, OtherRows());
            AddSection(sections, OptionRows());
        }

        var rowCount = sections.Sum(s => s.Count);
        // Two pads, one header row, each row plus a gap, minus the last gap, plus a gap between
        // sections. For example, four rows in two sections give 10 + 28 + 128 - 4 + 8 + 10 = 180.
        var height = Pad + RowHeight + rowCount * (RowHeight + Gap) - Gap + (sections.Count - 1) * SectionGap + Pad;
        var window = PanelStack.Place(PanelId, 75, new Vector2(Width, height));
        // Layout units assume a 1080-pixel-tall screen. At 1440 pixels tall the factor is about
        // 1.33, which turns the window into screen pixels for the blocker.
        var toScreen = Screen.height / 1080f;
        _screenRect = new Rect(window.x * toScreen, window.y * toScreen, window.width * toScreen, window.height * toScreen);
        // Update compares this frame number to decide whether the window is still open.
        _drawnFrame = Time.frameCount;
        _canvas.Back(window);

        var x = window.x + Pad;
        var width = window.width - 2f * Pad;
        var y = window.y + Pad;
        GUI.Label(new Rect(x, y, width, HeaderHeight), "<b>BUDDY UP</b>", _titleStyle);
        if (S.WindowKey.Value != KeyCode.None)
        { GUI.Label(new Rect(x, y, width, HeaderHeight), $"{S.WindowKey.Value} to close", _keyStyle); }
        // The header takes a full row height, not HeaderHeight, which matches the height sum
        // above.
        y += RowHeight;
        for (var i = 0; i < sections.Count; i++)
        {
            if (i > 0) { y += SectionGap; }
            foreach (var row in sections[i])
            {
                row(new Rect(x, y, width, RowHeight));
                y += RowHeight + Gap;
            }
        }
    }

    private static void AddSection(List<List<Action<Rect>>> sections, List<Action<Rect>> rows)
    {
        // Empty sections are left out so they add no section gap.
        if (rows.Count > 0) { sections.Add(rows); }
    }

    private List<Action<Rect>> RequestRows()
    {
        var rows = new List<Action<Rect>>();
        foreach (var request in _requestRows)
        {
            rows.Add(r =>
            {
                // The name leaves room for two 52-wide buttons, 104 in all, plus spacing.
                _canvas.Name(new Rect(r.x, r.y, r.width - 104f - 8f - 4f, r.height),
                    request.Value + " <alpha=#A6>wants to be your buddy", White);
                if (GUI.Button(new Rect(r.xMax - 104f - 4f, r.y, 52f, r.height), "Yes", _buttonStyle))
                { _clicks.Add(() => _buddies.Answer(request.Key, true)); }
                if (GUI.Button(new Rect(r.xMax - 52f, r.y, 52f, r.height), "No", _buttonStyle))
                { _clicks.Add(() => _buddies.Answer(request.Key, false)); }
            });
        }
        return rows;
    }

    private List<Action<Rect>> BuddyRows()
    {
        var rows = new List<Action<Rect>>();
        foreach (var buddy in _buddyRows)
        {
            // These states are captured when the rows are built in this OnGUI pass, so the labels
            // match them.
            var id = buddy.Key;
            var riding = _riding.Carrier == id;
            var climbing = _pendingRide == id;
            var walking = _following.Target == id;
            rows.Add(r =>
            {
                // Two 72-wide buttons, one 28-wide button and two 4-wide gaps come to 180.
                const float right = 72f + 72f + 28f + 2 * 4f;
                _canvas.Name(new Rect(r.x, r.y, r.width - right - 6f, r.height), buddy.Value, White);
                var x = r.xMax - right;
                // "Ride..." shows while a ride is being retried.
                var ride = riding ? "Get off" : climbing ? "Ride..." : "Ride";
                if (GUI.Button(new Rect(x, r.y, 72f, r.height), ride, riding ? _pickedStyle : _buttonStyle))
                { _clicks.Add(() => Ride(id)); }
                x += 72f + 4f;
                if (GUI.Button(new Rect(x, r.y, 72f, r.height), walking ? "Stop" : "Walk", walking ? _pickedStyle : _buttonStyle))
                { _clicks.Add(() => Walk(id)); }
                x += 72f + 4f;
                if (GUI.Button(new Rect(x, r.y, 28f, r.height), new GUIContent("x", "Stop being buddies"), _buttonStyle))
                { _clicks.Add(() => _buddies.End(id)); }
            });
        }

        // Below the buddies, a status row: while riding, the carrier text and the height controls;
        // otherwise the walking status, if there is one.
        if (_riding.Carrier != 0)
        {
            var name = _ridingName ?? "your buddy";
            // CarrierMissing switches the text to "Looking for".
            var text = _riding.CarrierMissing ? $"Looking for {name}..." : $"On {name}'s head. {Game.StandUpKey()} hops off.";
            rows.Add(r => _canvas.Name(r, text, Dim));
            rows.Add(HeightRow);
        }
        else if (_following.Status != null)
        {
            var status = _following.Status;
            rows.Add(r => _canvas.Name(r, status, Dim));
        }

        return rows;
    }

    private void HeightRow(Rect r)
    {
        GUI.Label(new Rect(r.x, r.y, 120f, r.height), "Riding height", _labelStyle);
        if (GUI.Button(new Rect(r.x + 120f, r.y, 32f, r.height), "-", _buttonStyle))
        { _clicks.Add(() => ChangeHeight(-0.05f)); }
        // The current height, shown to two decimal places.
        GUI.Label(new Rect(r.x + 120f + 32f, r.y, 64f, r.height), $"{S.RideHeight.Value:0.00} m", _centredStyle);
        if (GUI.Button(new Rect(r.x + 120f + 32f + 64f, r.y, 32f, r.height), "+", _buttonStyle))
        { _clicks.Add(() => ChangeHeight(0.05f)); }
    }

    private List<Action<Rect>> AboutMeRows()
    {
        var rows = new List<Action<Rect>>();
        var riders = _onMyHead;
        if (riders != null)
        {
            rows.Add(r =>
            {
                _canvas.Name(new Rect(r.x, r.y, r.width - 96f - 8f, r.height), riders, White);
                if (GUI.Button(new Rect(r.xMax - 96f, r.y, 96f, r.height), "Shake off", _buttonStyle))
                { _clicks.Add(ShakeOff); }
            });
        }
        var walking = _withMe;
        if (walking != null) { rows.Add(r => _canvas.Name(r, walking, White)); }
        return rows;
    }

    private List<Action<Rect>> OtherRows()
    {
        var rows = new List<Action<Rect>>();
        // The empty message appears only when there are no others, no buddies and no requests.
        if (_otherRows.Count == 0)
        {
            if (_buddyRows.Count == 0 && _requestRows.Count == 0)
            { rows.Add(r => GUI.Label(r, "No one else here has Buddy Up yet", _dimStyle)); }
            return rows;
        }
        foreach (var other in _otherRows)
        {
            var id = other.Key;
            rows.Add(r =>
            {
                _canvas.Name(new Rect(r.x, r.y, r.width - 96f - 8f, r.height), other.Value, Dim);
                // Read on every draw rather than cached; the button stays disabled while a request
                // is outstanding, and GUI.enabled is put back afterwards.
                var asked = _buddies.HaveAsked(id);
                var was = GUI.enabled;
                GUI.enabled = !asked;
                if (GUI.Button(new Rect(r.xMax - 96f, r.y, 96f, r.height), asked ? "Asked..." : "Buddy up", _buttonStyle))
                { _clicks.Add(() => _buddies.Ask(id)); }
                GUI.enabled = was;
            });
        }
        return rows;
    }

    private List<Action<Rect>> OptionRows()
    {
        var rows = new List<Action<Rect>>();
        // Options are shown only when there is at least one buddy.
        if (_buddyRows.Count == 0) { return rows; }
        rows.Add(r =>
        {
            GUI.Label(new Rect(r.x, r.y, 50f, r.height), "Walk", _labelStyle);
            var walk = S.Walk.Value;
            if (GUI.Button(new Rect(r.x + 50f, r.y, 80f, r.height), "Beside", walk == WalkSpot.Beside ? _pickedStyle : _buttonStyle))
            { _clicks.Add(() => S.Walk.Value = WalkSpot.Beside); }
            if (GUI.Button(new Rect(r.x + 50f + 80f + 4f, r.y, 80f, r.height), "Behind", walk == WalkSpot.Behind ? _pickedStyle : _buttonStyle))
            { _clicks.Add(() => S.Walk.Value = WalkSpot.Behind); }
            // Measured so the toggle sits flush against the right edge.
            var width = _toggleStyle.CalcSize(new GUIContent(" Sit down together")).x;
            var before = S.SitTogether.Value;
            var now = GUI.Toggle(new Rect(r.xMax - width, r.y + (r.height - 18f) / 2f, width, 18f), before, " Sit down together", _toggleStyle);
            // A change is queued only when the toggle actually flipped.
            if (now != before) { _clicks.Add(() => S.SitTogether.Value = now); }
        });
        return rows;
    }

    private void MakeStyles()
    {
        _titleStyle = Label(15, White, TextAnchor.MiddleLeft);
        _titleStyle.richText = true;
        _keyStyle = Label(13, Dim, TextAnchor.MiddleRight);
        _labelStyle = Label(15, White, TextAnchor.MiddleLeft);
        _dimStyle = Label(14, Dim, TextAnchor.MiddleLeft);
        _centredStyle = Label(15, White, TextAnchor.MiddleCenter);
        _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 14 };
        // GUI.skin.button's "on" backgrounds are highlighted, which is what marks the choice that is taken
        _pickedStyle = new GUIStyle(_buttonStyle);
        _pickedStyle.normal = GUI.skin.button.onNormal;
        _pickedStyle.hover = GUI.skin.button.onHover;
        _pickedStyle.active = GUI.skin.button.onActive;
        _toggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, wordWrap = false };
    }

    /// <summary>
    /// Plain labels with rich text off and no padding or margin; the title turns rich text back on
    /// so its bold tags render.
    /// </summary>
    private static GUIStyle Label(int size, Color color, TextAnchor alignment)
        => new(GUI.skin.label)
        {
            fontSize = size,
            alignment = alignment,
            richText = false,
            wordWrap = false,
            clipping = TextClipping.Clip,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            normal = { textColor = color },
        };
}
