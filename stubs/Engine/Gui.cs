// Stand-in for the Unity engine's immediate-mode GUI. Nothing is rendered: each OnGUI pass records what
// is drawn (kind, rect in screen pixels after GUI.matrix, text, style), which the start prints with
// `screen`. A click queued on Input is delivered to the next pass, where the enabled Button or Toggle
// under it returns true and uses the event up.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip }

    public enum EventType { MouseDown, Repaint, Used }

    public sealed class ExitGUIException : Exception { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing in this stub, whereas Unity's Apply uploads the pixels set so far to the
        /// graphics card.
        /// </summary>
        public void Apply() { }
    }

    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new() { textColor = textColor, background = background };
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) => this.text = text;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public string text { get; set; } = "";
        public string tooltip { get; set; }
        public Texture image { get; set; }
    }

    public sealed class GUIStyle
    {
        static readonly Regex Tags = new("<[^>]*>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; alignment = other.alignment; richText = other.richText;
            wordWrap = other.wordWrap; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
        }

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();

        // Each character is about half the font size wide, and a line 1.3 times its height.
        public Vector2 CalcSize(GUIContent content)
        {
            var text = richText ? Tags.Replace(content.text ?? "", "") : content.text ?? "";
            var size = fontSize > 0 ? fontSize : 13;
            var lines = text.Split('\n');
            var longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            var image = content.image != null ? content.image.width : 0;
            return new Vector2(longest * size * 0.55f + image + padding.horizontal, lines.Length * size * 1.3f + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new() { name = "label", padding = new RectOffset(2, 2, 2, 2) };
        public GUIStyle button { get; } = new()
        {
            name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3),
            hover = { background = new Texture2D(1, 1) { name = "hover" } },
            onNormal = { background = new Texture2D(1, 1) { name = "on" } },
            onHover = { background = new Texture2D(1, 1) { name = "on hover" } },
        };
        public GUIStyle toggle { get; } = new() { name = "toggle", padding = new RectOffset(16, 0, 2, 2) };
        public GUIStyle box { get; } = new() { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class Event
    {
        internal Vector2 Screen;

        public static Event current { get; private set; }
        public EventType type { get; private set; }
        public int button { get; private set; }

        // In the GUI's own space, so it compares with the rects of the current GUI.matrix.
        public Vector2 mousePosition
        {
            get
            {
                var p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(Screen.x, Screen.y, 0f));
                return new Vector2(p.x, p.y);
            }
        }

        public void Use() => type = EventType.Used;

        internal static void Begin(int clicked)
        {
            var m = Input.mousePosition;
            current = new Event
            {
                type = clicked >= 0 ? EventType.MouseDown : EventType.Repaint,
                button = Math.Max(clicked, 0),
                Screen = new Vector2(m.x, UnityEngine.Screen.height - m.y),
            };
        }
    }

    // One thing drawn in the last OnGUI pass. Look is the name of the style's background, such as "on" for a button shown as picked.
    public sealed record Drawn(string Kind, Rect Rect, string Text, string Tooltip, bool Image, string Style, string Look, bool Enabled);

    public static class GUI
    {
        static List<Drawn> _pass = new();
        static GUISkin _skin;

        public static bool enabled { get; set; } = true;
        public static GUISkin skin => _skin ??= new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // What the last finished pass drew, in order.
        public static IReadOnlyList<Drawn> Drawn { get; private set; } = new List<Drawn>();

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, new GUIContent(text), style);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", position, content, style);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Record("Button", position, content, style);

        /// <summary>
        /// In this stub the state is shown by putting "[x]" or "[ ]" in front of the text, whereas
        /// Unity draws a checkbox image and leaves the text unchanged.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) =>
            Record("Toggle", position, new GUIContent((value ? "[x]" : "[ ]") + text), style) ? !value : value;

        static bool Record(string kind, Rect rect, GUIContent content, GUIStyle style)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(rect.x, rect.y, 0f));
            var b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
            var screen = new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
            _pass.Add(new Drawn(kind, screen, content.text, content.tooltip, content.image != null, style?.name, style?.normal.background?.name, enabled));
            var e = Event.current;
            // In this stub a control fires on the mouse-down event itself, whereas Unity's
            // GUI.Button returns true only when the button is released over the control it was
            // pressed on.
            if (kind is "Label" or "Box" || !enabled || e.type != EventType.MouseDown || !screen.Contains(e.Screen)) return false;
            e.Use();
            return true;
        }

        internal static void BeginPass(int clicked)
        {
            _pass = new List<Drawn>();
            matrix = Matrix4x4.identity;
            enabled = true;
            Event.Begin(clicked);
        }

        internal static void EndPass() => Drawn = _pass;
    }
}
