using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // The mods' windows, laid out in a space 1080 high, stacked down the right side by order.
    public static class PanelStack
    {
        private const float LayoutHeight = 1080f;
        private const float Top = 80f;
        private const float Margin = 24f;
        private const float Gap = 12f;

        private static readonly Dictionary<string, (int Order, Vector2 Size, int Frame)> Panels = new Dictionary<string, (int, Vector2, int)>();

        // Follows the game's switch that hides its interface.
        public static bool Hidden => MonoSingleton<UIManager>.I is var ui && ui != null && ui.IsHidden;

        private static float Scale => Screen.height / LayoutHeight;

        // Scales the GUI into the layout space until End; width is the layout's width.
        public static Matrix4x4 Begin(out float width)
        {
            var old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1f));
            width = Screen.width / Scale;
            return old;
        }

        public static void End(Matrix4x4 old) => GUI.matrix = old;

        // The panel's place this frame, below the panels of a lower order shown this frame or the last.
        public static Rect Place(string id, int order, Vector2 size)
        {
            Panels[id] = (order, size, Time.frameCount);
            var y = Top + Panels.Where(p => p.Key != id && Time.frameCount - p.Value.Frame <= 1
                && (p.Value.Order < order || p.Value.Order == order && string.CompareOrdinal(p.Key, id) < 0)).Sum(p => p.Value.Size.y + Gap);
            return new Rect(Screen.width / Scale - Margin - size.x, y, size.x, size.y);
        }
    }
}
