// Stand-in for the game's player side (global namespace, as in the game): input, the avatar and its
// controllers (walking, jumping, sitting down in an activity and standing up), the focus menu, a seat,
// and the factory that builds an avatar with its head bone and tail.
using System.Collections.Generic;
using System.Linq;
using PurrNet;
using UnityEngine;

// Reads the player's keys and stick once a frame, before everything that acts on them.
[DefaultExecutionOrder(-1000)]
public sealed class InputManager : MonoSingleton<InputManager>
{
    public bool IsMouseButton0Down { get; private set; }
    public float Horizontal { get; private set; }
    public float Vertical { get; private set; }
    public bool IsSpaceKeyDown;

    void Update()
    {
        Horizontal = Input.GetAxisRaw("Horizontal");
        Vertical = Input.GetAxisRaw("Vertical");
        IsSpaceKeyDown = Input.GetKeyDown(MonoSingleton<DataManager>.I.SettingsData.Keys[KeyType.InteractionKey].Item1);
        IsMouseButton0Down = Input.GetMouseButtonDown(0);
    }
}

public sealed class PlayerController : MonoBehaviour
{
    public ulong SteamId;
    public string PlayerName;
}

public sealed class PetController : MonoBehaviour { }

public sealed class PlayerAnimationController : MonoBehaviour
{
    // 0 standing, else the sitting animation of the activity.
    public int State;
    public int GetState() => State;
}

public sealed class PlayerFXController : MonoBehaviour
{
    public bool IsPopsicleDouble;
}

public sealed class PlayerCustomizationController : MonoBehaviour
{
    public readonly Dictionary<OutfitType, Renderer> OutfitMeshRenderers = new();
}

// One entry of the focus menu.
public sealed class FocusActivity
{
    public string Name;
    public FocusType Type;
    public int Anim;
    public bool IsDesk;
    public bool IsHandItem;
}

// The focus menu: per kind, its activities in the order the menu shows them.
public sealed class FocusSelector : MonoSingleton<FocusSelector>
{
    public readonly List<FocusActivity> Activities = new()
    {
        new() { Name = "Laptop", Type = FocusType.Work, Anim = 10, IsDesk = true },
        new() { Name = "Notebook", Type = FocusType.Work, Anim = 11, IsHandItem = true },
        new() { Name = "Book", Type = FocusType.Read, Anim = 20, IsHandItem = true },
        new() { Name = "Magazine", Type = FocusType.Read, Anim = 21, IsHandItem = true },
        new() { Name = "Guitar", Type = FocusType.Music, Anim = 30, IsHandItem = true },
        new() { Name = "Listen", Type = FocusType.Music, Anim = 31 },
        new() { Name = "Maracas", Type = FocusType.StableDance, Anim = 40, IsHandItem = true },
        new() { Name = "Sway", Type = FocusType.StableDance, Anim = 41 },
        new() { Name = "Clap", Type = FocusType.StableDance, Anim = 42 },
    };

    public IEnumerable<FocusActivity> Of(FocusType type) => Activities.Where(a => a.Type == type);

    // Sits the local player down where they stand.
    public void Select(FocusActivity activity) =>
        NetworkSingleton<TextChannelManager>.I.MainFocusController.SetFocus(activity, null);
}

// A seat in the world: sitting here moves you onto it.
public sealed class FocusAreaController : MonoBehaviour
{
    public FocusActivity Activity;

    public void SitDown(PlayerFocusController player) => player.SetFocus(Activity, this);
}

[DefaultExecutionOrder(-10)]
public sealed class PlayerFocusController : NetworkIdentity
{
    Vector3 _preFocusPosition;
    Quaternion _preFocusRotation;
    FocusAreaController _activeFocusAreaController;

    public bool IsFocus { get; internal set; }
    public FocusType FocusType { get; internal set; }
    public bool IsDesk { get; internal set; }
    public FocusAreaController CurrentFocusAreaController { get; private set; }
    public bool IsSelectorOpened;
    public FocusActivity Activity { get; internal set; }
    public float ChangedAt { get; private set; } = -100f;

    // Where the other players see this player while seated: taken when they sit down and when
    // ShareSeat is called, and sent by the network with the rest of the avatar.
    public Vector3 SeatPosition { get; private set; }
    public float SeatYaw { get; private set; }

    public void SetFocus(FocusActivity activity, FocusAreaController area)
    {
        // Switching activities keeps the spot you stood on before sitting down.
        if (!IsFocus) { _preFocusPosition = transform.position; _preFocusRotation = transform.rotation; }
        IsFocus = true;
        Activity = activity;
        FocusType = activity.Type;
        IsDesk = activity.IsDesk;
        CurrentFocusAreaController = _activeFocusAreaController = area;
        if (area != null) transform.SetPositionAndRotation(area.transform.position, area.transform.rotation);
        GetComponent<PlayerAnimationController>().State = activity.Anim;
        ChangedAt = Time.unscaledTime;
        ShareSeat();
    }

    public void ShareSeat()
    {
        SeatPosition = transform.position;
        SeatYaw = transform.eulerAngles.y;
    }

    void Update()
    {
        if (!isOwner || !IsFocus || !MonoSingleton<InputManager>.I.IsSpaceKeyDown || !MonoSingleton<TaskManager>.I.IsReadyForFocusQuit()) return;
        IsFocus = false;
        Activity = null;
        CurrentFocusAreaController = _activeFocusAreaController = null;
        transform.SetPositionAndRotation(_preFocusPosition, _preFocusRotation);
        GetComponent<PlayerAnimationController>().State = 0;
        ChangedAt = Time.unscaledTime;
    }
}

// Walks the local player by the stick, relative to the camera's yaw, and jumps; walls stop them.
[DefaultExecutionOrder(-20)]
public sealed class PlayerMovementController : MonoBehaviour
{
    const float Gravity = 20f, JumpSpeed = 5f, Radius = 0.3f;

    public MovementState MovementState = MovementState.Normal;
    public bool IsSwim, IsTurbo, IsInWater, IsAnimation, IsStair;
    float _rise;

    static int Solid => ~LayerMask.GetMask("Ignore Raycast", "Player", "Area", "AreaTrigger");

    void Update()
    {
        var focus = GetComponent<PlayerFocusController>();
        if (focus == null || !focus.isOwner || focus.IsFocus) { _rise = 0f; return; }
        var input = MonoSingleton<InputManager>.I;
        var at = transform.position;
        var stick = new Vector3(input.Horizontal, 0f, input.Vertical);
        if (stick.magnitude > 1.41f) stick = stick.normalized * 1.41f;
        var settings = ScriptableSingleton<GameSettings>.I;
        var yaw = MonoSingleton<MainSceneManager>.I.PlayerFollower.eulerAngles.y;
        var step = Quaternion.Euler(0f, yaw, 0f) * stick * ((IsTurbo ? settings.TurboMovement : settings.WalkSpeed) * Time.deltaTime);
        if (step.magnitude > 1e-4f)
        {
            var to = at + step;
            var reach = step.normalized * Radius;
            if (!Hits(at + Vector3.up * 0.3f, to + reach + Vector3.up * 0.3f) && !Hits(at + Vector3.up * 1.2f, to + reach + Vector3.up * 1.2f)) at = to;
            transform.rotation = Quaternion.LookRotation(step);
        }
        var ground = Ground(at);
        var grounded = at.y <= ground + 0.01f;
        if (grounded && input.IsSpaceKeyDown) _rise = JumpSpeed;
        else if (grounded) _rise = 0f;
        else _rise -= Gravity * Time.deltaTime;
        at.y = Mathf.Max(at.y + _rise * Time.deltaTime, ground);
        transform.position = at;
    }

    static bool Hits(Vector3 from, Vector3 to)
    {
        var step = to - from;
        return Physics.RaycastAll(from, step, step.magnitude, Solid, QueryTriggerInteraction.Ignore).Length > 0;
    }

    static float Ground(Vector3 at)
    {
        var top = -50f;
        foreach (var hit in Physics.RaycastAll(at + Vector3.up * 0.5f, Vector3.down, 60f, Solid, QueryTriggerInteraction.Ignore))
            top = Mathf.Max(top, hit.point.y);
        return top;
    }
}

// Builds avatars: a body on the Player layer, the head bone about 1.6 m up, and a tail on a soft bone.
public static class Avatars
{
    public static PlayerController Spawn(ulong steamId, string name, bool owner, Vector3 at)
    {
        var body = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
        body.transform.position = at;
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.5f, 1.8f, 0.5f);
        var hips = Child(body.transform, "mixamorig:Hips", 1f);
        Child(hips, "mixamorig:Head", 0.6f);
        var tailRoot = Child(body.transform, "TailRoot", 0.9f);
        var tail = Child(tailRoot, "Tail", -0.1f).gameObject.AddComponent<Renderer>();
        tailRoot.gameObject.AddComponent<EZhex1991.EZSoftBone.EZSoftBone>();

        var player = body.AddComponent<PlayerController>();
        player.SteamId = steamId;
        player.PlayerName = name;
        body.AddComponent<PlayerMovementController>();
        body.AddComponent<PlayerFocusController>().isOwner = owner;
        body.AddComponent<PlayerAnimationController>();
        body.AddComponent<PlayerFXController>();
        body.AddComponent<PlayerCustomizationController>().OutfitMeshRenderers[OutfitType.Tail] = tail;
        return player;
    }

    static Transform Child(Transform parent, string name, float up)
    {
        var child = new GameObject(name).transform;
        child.parent = parent;
        child.localPosition = new Vector3(0f, up, 0f);
        return child;
    }
}
