using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // A line of text on its own background, such as a notice, drawn with the immediate-mode GUI.
    public sealed class TextBox
    {
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.75f);

        private readonly TextAnchor _alignment;
        private readonly Dictionary<string, Vector2> _sizes = new Dictionary<string, Vector2>();
        private GUIStyle _style;
        private Texture2D _texture;

        public TextBox(string name, TextAlignmentOptions alignment) =>
            _alignment = alignment == TextAlignmentOptions.Left ? TextAnchor.MiddleLeft
                : alignment == TextAlignmentOptions.Right ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;

        private GUIStyle Style()
        {
            if (_texture == null)
            {
                _texture = WindowCanvas.Fill(Back);
                _style = new GUIStyle(GUI.skin.box)
                {
                    name = "notice", fontSize = 20, alignment = _alignment, richText = true, wordWrap = false,
                    padding = new RectOffset(18, 18, 10, 10), normal = { background = _texture, textColor = Color.white },
                };
            }
            return _style;
        }

        // The size the text takes with its padding, in the GUI's current space.
        public Vector2 Measure(string text)
        {
            if (!_sizes.TryGetValue(text, out var size)) _sizes[text] = size = Style().CalcSize(new GUIContent(text));
            return size;
        }

        public void Draw(Rect rect, string text) => GUI.Box(rect, new GUIContent(text), Style());

        // Sizes are measured afresh each frame.
        public void LateUpdate() => _sizes.Clear();

        public void Destroy()
        {
            if (_texture != null) Object.Destroy(_texture);
            _texture = null;
        }
    }
}
