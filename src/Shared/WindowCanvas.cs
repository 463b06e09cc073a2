using System.Text.RegularExpressions;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // A window's background and its rich-text names, drawn with the immediate-mode GUI.
    public sealed class WindowCanvas
    {
        private static readonly Color Panel = new Color(0.08f, 0.09f, 0.12f, 0.9f);
        private static readonly Regex Alpha = new Regex("<alpha=#([0-9A-Fa-f]{2})>(.*)$");

        private GUIStyle _back;
        private GUIStyle _text;
        private Texture2D _texture;
        private bool _drawn;

        public WindowCanvas(string name) { }

        // A plain texture of one colour, for a background.
        internal static Texture2D Fill(Color color)
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        public void Back(Rect window)
        {
            if (_texture == null)
            {
                _texture = Fill(Panel);
                _back = new GUIStyle(GUI.skin.box) { name = "window", normal = { background = _texture } };
            }
            _drawn = true;
            GUI.Box(window, new GUIContent(""), _back);
        }

        // TextMesh Pro's <alpha=#xx> becomes a colour of that alpha to the end, which the GUI knows.
        public void Name(Rect rect, string text, Color color)
        {
            if (_text == null) _text = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, richText = true, clipping = TextClipping.Clip };
            _text.normal.textColor = color;
            var rgb = $"{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}";
            GUI.Label(rect, Alpha.Replace(text, m => $"<color=#{rgb}{m.Groups[1].Value}>{m.Groups[2].Value}</color>"), _text);
        }

        // After a frame in which the window wasn't drawn, its background is let go.
        public void LateUpdate()
        {
            if (!_drawn) Destroy();
            _drawn = false;
        }

        public void Destroy()
        {
            if (_texture != null) Object.Destroy(_texture);
            _texture = null;
        }
    }
}
