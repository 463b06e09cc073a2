// Stand-in for the game's singletons and managers (global namespace, as in the game): the singleton
// bases, settings, tasks, lobby code, camera follow, key bindings, the player panel, the switch that
// hides the interface, the developer console, and the Steam callback pump.
using System;
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using PurrNet;
using Steamworks;
using UnityEngine;

public enum FocusType { None, Work, Read, Music, StableDance, Sleep }
public enum LockState { None, Menu }
public enum MovementState { Normal, IsTurning, Parry }
public enum FishingState { None, Fishing }
public enum KeyType { InteractionKey }
public enum OutfitType { Hat, Tail }

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T I { get; private set; }
    protected virtual void Awake() => I = (T)this;
}

public abstract class NetworkSingleton<T> : NetworkIdentity where T : NetworkSingleton<T>
{
    public static T I { get; private set; }
    protected virtual void Awake() => I = (T)this;
}

public abstract class ScriptableSingleton<T> : ScriptableObject where T : ScriptableSingleton<T>
{
    static T _instance;
    public static T I => _instance ??= CreateInstance<T>();
}

public sealed class GameSettings : ScriptableSingleton<GameSettings>
{
    public float WalkSpeed = 3.5f;
    public float BasketWalkSpeed = 4.5f;
    public float PopsicleSpeed = 7f;
    public float TurboMovement = 6f;
}

public sealed class TaskManager : MonoSingleton<TaskManager>
{
    public bool IsWriting;
    public LockState LockState = LockState.None;
    public bool CancelInputs;

    public bool IsCancelInputs() => CancelInputs;

    // Sitting down and standing up take half a second, and the focus can't change again before then.
    public bool IsReadyForFocusQuit()
    {
        var me = NetworkSingleton<TextChannelManager>.I?.MainFocusController;
        return me == null || Time.unscaledTime - me.ChangedAt >= 0.5f;
    }
}

public sealed class MultiplayerManager : MonoSingleton<MultiplayerManager>
{
    public string LobbyCode = "";
}

// Keeps the camera rig on its target; the rig's own yaw stays as it is, so the stick's directions do too.
public sealed class FollowScript : MonoSingleton<FollowScript>
{
    public Transform FollowTarget;

    public void Update()
    {
        if (FollowTarget != null) transform.position = FollowTarget.position;
    }
}

public sealed class MainSceneManager : MonoSingleton<MainSceneManager>
{
    public CinemachineVirtualCamera PlayerVCamera;
    public Transform PlayerFollower;
}

public sealed class SettingsData
{
    public readonly Dictionary<KeyType, (KeyCode, KeyCode)> Keys = new() { [KeyType.InteractionKey] = (KeyCode.Space, KeyCode.None) };
}

public sealed class DataManager : MonoSingleton<DataManager>
{
    public readonly SettingsData SettingsData = new();
}

public sealed class BasketBallManager : NetworkSingleton<BasketBallManager>
{
    public bool IsInBasketBallCourt;
}

public sealed class FishingManager : MonoSingleton<FishingManager>
{
    public FishingState FishingState = FishingState.None;
}

// Everyone in the session, the local player first: Steam ids as text, and their avatars in the same order.
public sealed class PlayerPanelController : NetworkSingleton<PlayerPanelController>
{
    public readonly List<string> PlayerSteamIDs = new();
    public readonly List<PlayerController> PlayerControllers = new();
}

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public PlayerFocusController MainFocusController;
    public PlayerMovementController MainMovementController;
    public PlayerAnimationController MainAnimationController;
    public PlayerFXController MainFXController;
}

// The game's switch that hides its whole interface.
public sealed class UIManager : MonoSingleton<UIManager>
{
    public const KeyCode HideKey = KeyCode.F1;
    public bool IsHidden;

    void Update()
    {
        if (Input.GetKeyDown(HideKey)) IsHidden = !IsHidden;
    }
}

// Pumps Steam's callbacks once a frame, ahead of everything else.
[DefaultExecutionOrder(-3000)]
public sealed class SteamManager : MonoBehaviour
{
    void Update() => SteamAPI.RunCallbacks();
}

// The game's developer console: commands by name, each run on the rest of the typed line and
// completing a typed line into whole lines.
public static class DevConsole
{
    sealed record Command(string Name, string Group, string Description, Func<string, string> Run, Func<string, string[]> Complete);

    static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    public static void AddCommand(string name, string group, string description, Func<string, string> run, Func<string, string[]> complete) =>
        Commands[name] = new Command(name, group, description, run, complete);

    public static bool Has(string name) => Commands.ContainsKey(name);

    public static string Run(string line)
    {
        var (name, rest) = Split(line);
        return Commands.TryGetValue(name, out var command) ? command.Run(rest) : $"Unknown command {name}.";
    }

    public static string Help(string name)
    {
        if (string.IsNullOrEmpty(name))
            return string.Join("\n", Commands.Values.GroupBy(c => c.Group).Select(g => g.Key + ": " + string.Join(", ", g.Select(c => c.Name))));
        return Commands.TryGetValue(name, out var command) ? command.Description : $"Unknown command {name}.";
    }

    public static string[] Complete(string line)
    {
        var (name, rest) = Split(line);
        if (!line.Contains(' '))
            return Commands.Keys.Where(k => k.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Select(k => k + " ").ToArray();
        return Commands.TryGetValue(name, out var command) ? command.Complete(rest).Select(c => command.Name + " " + c).ToArray() : Array.Empty<string>();
    }

    static (string, string) Split(string line)
    {
        var space = line.IndexOf(' ');
        return space < 0 ? (line, "") : (line[..space], line[(space + 1)..]);
    }
}
