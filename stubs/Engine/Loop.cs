// Stand-in for the Unity engine's player loop, clock, input, screen and camera. Loop.Frame is what the
// start calls once a frame: input for the frame, then Update, LateUpdate, onBeforeRender and one OnGUI
// pass, each sent to every live MonoBehaviour in [DefaultExecutionOrder] order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        static readonly List<MonoBehaviour> Behaviours = new();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        static int _created;
        static readonly Dictionary<MonoBehaviour, int> Created = new();

        internal static void Added(MonoBehaviour behaviour)
        {
            Created[behaviour] = _created++;
            Behaviours.Add(behaviour);
            Send(behaviour, "Awake");
        }

        internal static void Removed(MonoBehaviour behaviour)
        {
            Send(behaviour, "OnDestroy");
            Behaviours.Remove(behaviour);
            Created.Remove(behaviour);
        }

        // One frame of dt seconds. The keys, clicks and mouse moves queued on Input since the last
        // frame count as this frame's.
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            Physics.SyncTransforms();
            Each("Update");
            Each("LateUpdate");
            Application.BeforeRender();
            GUI.BeginPass(Input.TakeClick());
            try { Each("OnGUI"); }
            finally { GUI.EndPass(); }
        }

        static void Each(string message)
        {
            var ordered = Behaviours
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
                .ThenBy(b => Created[b]).ToList();
            foreach (var behaviour in ordered)
                if (!behaviour.Destroyed) Send(behaviour, message);
        }

        // Like the engine, a message's exception is logged and the frame goes on.
        static void Send(MonoBehaviour behaviour, string message)
        {
            var method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) when (e.InnerException is not ExitGUIException)
            {
                Console.Error.WriteLine($"{behaviour.GetType().Name}.{message}: {e.InnerException}");
            }
            catch (TargetInvocationException) { }
        }

        static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = deltaTime = dt;
            unscaledTime += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    // What the player's hands do. The start queues key presses, mouse moves, clicks and stick
    // positions; each press lasts one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> Queued = new(), Down = new();
        static readonly Dictionary<string, float> Axes = new();
        static int _queuedButton = -1, _button = -1;

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => _button == button;
        public static float GetAxisRaw(string axis) => Axes.TryGetValue(axis, out var v) ? v : 0f;

        public static void PressKey(KeyCode key) => Queued.Add(key);
        public static void SetAxis(string axis, float value) => Axes[axis] = value;

        // Screen pixels from the top left, as the GUI counts them; mousePosition counts from the
        // bottom left, as the engine does.
        public static void MoveMouse(Vector2 point) => mousePosition = new Vector3(point.x, Screen.height - point.y, 0f);

        public static void Click(int button) => _queuedButton = button;

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Queued);
            Queued.Clear();
            _button = _queuedButton;
            _queuedButton = -1;
        }

        internal static int TakeClick() => _button;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => GameObject.All.Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }
}
