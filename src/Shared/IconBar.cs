/*
 * Lays out one 16×16 pixel-art button per mod in a shared row at the bottom-right of the screen,
 * and keeps clicks on those buttons from reaching the game. Draw is called from each mod's OnGUI.
 * It stores the icon's order, its frame and its rect in Icons, then places the icon after the
 * other icons stored this frame or the last. A Harmony postfix on InputManager.Update reads the
 * same rects. It clears the left press when the mouse is over one of them or when
 * ClickBlocker.Blocks() is true.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // The row of mod icons at the bottom right of the screen, one button per mod, in order.
    public static class IconBar
    {
        public enum Click { None, Left, Right }

        public enum State { Normal, Occupied, On }

        private const float Size = 40f;
        private const float Gap = 6f;
        private const float Margin = 12f;

        // Case-sensitive letters; '.' is clear and a letter missing here shows magenta.
        private static readonly Dictionary<char, Color> Palette = new Dictionary<char, Color>
        {
            ['K'] = new Color(0.1f, 0.1f, 0.12f), ['W'] = Color.white,
            ['H'] = new Color(0.45f, 0.3f, 0.15f), ['d'] = new Color(0.3f, 0.2f, 0.1f),
            ['P'] = new Color(1f, 0.82f, 0.68f), ['S'] = new Color(0.35f, 0.7f, 0.95f),
            ['U'] = new Color(0.3f, 0.5f, 0.9f), ['u'] = new Color(0.2f, 0.3f, 0.6f),
        };

        /// <summary>
        /// Keyed by mod id. Frame holds Time.frameCount from the last Draw, so an icon a mod stops
        /// drawing leaves the row, and stops swallowing clicks, once a whole frame passes without a
        /// draw.
        /// </summary>
        private static readonly Dictionary<string, (int Order, int Frame, Rect Rect)> Icons = new Dictionary<string, (int, int, Rect)>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<State, GUIStyle> Styles = new Dictionary<State, GUIStyle>();
        private static GUIStyle _tip;
        private static bool _patched;

        // Keeps a click on an icon, or on an open window's blocker, from reaching the world.
        public static void Patch()
        {
            if (_patched) return;
            _patched = true;
            new Harmony("OnTogetherMods.Shared.IconBar").Patch(AccessTools.Method(typeof(InputManager), "Update"),
                postfix: new HarmonyMethod(typeof(IconBar), nameof(SwallowClick)));
        }

        private static void SwallowClick(InputManager __instance)
        {
            // Runs after each InputManager.Update. Setting IsMouseButton0Down back to false
            // through the reflected setter hides the press from whatever reads it afterwards.
            if (__instance.IsMouseButton0Down && (Shown().Any(i => ClickBlocker.MouseIn(i.Rect)) || ClickBlocker.Blocks()))
                AccessTools.PropertySetter(typeof(InputManager), nameof(InputManager.IsMouseButton0Down)).Invoke(__instance, new object[] { false });
        }

        // Icons drawn this frame or the last.
        private static IEnumerable<(int Order, int Frame, Rect Rect)> Shown() =>
            Icons.Values.Where(i => Time.frameCount - i.Frame <= 1);

        // Draws this mod's icon in its place in the row; a hovered icon shows its title, key and hint.
        public static Click Draw(string id, int order, string[] pixels, State state, string title, KeyCode key, string secondary)
        {
            // Counts the icons that sort ahead of this one: a lower order, or an equal order and
            // an ordinally smaller id, so tied orders keep a fixed place. The last frame's draws
            // count too, because mods drawn later in this same pass have not yet refreshed their
            // frame number.
            var before = Icons.Where(i => i.Key != id && Time.frameCount - i.Value.Frame <= 1
                && (i.Value.Order < order || i.Value.Order == order && string.CompareOrdinal(i.Key, id) < 0)).Count();
            // Slots fill leftward from the right margin. On a 1920×1080 screen, before = 2 gives x
            // = 1920 − 12 − 3·40 − 2·6 = 1776 and y = 1080 − 12 − 40 = 1028.
            var rect = new Rect(Screen.width - Margin - (before + 1) * Size - before * Gap, Screen.height - Margin - Size, Size, Size);
            Icons[id] = (order, Time.frameCount, rect);
            if (!Textures.TryGetValue(id, out var texture)) Textures[id] = texture = Paint(pixels);
            var clicked = GUI.Button(rect, new GUIContent(texture, title), StyleOf(state));
            if (rect.Contains(Event.current.mousePosition))
            {
                var tip = new GUIContent(title + (key != KeyCode.None ? $" ({key})" : "") + (secondary != null ? "\n" + secondary : ""));
                // _tip is set by StyleOf, which the button above has already called.
                var size = _tip.CalcSize(tip);
                GUI.Box(new Rect(rect.xMax - size.x, rect.y - Gap - size.y, size.x, size.y), tip, _tip);
            }
            if (!clicked) return Click.None;
            // Button 1 is the right mouse button; any other button, the middle one included,
            // counts as Left.
            return Event.current.button == 1 ? Click.Right : Click.Left;
        }

        /// <summary>
        /// Needs 16 strings of at least 16 letters each, top row first; shorter input throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static Texture2D Paint(string[] pixels)
        {
            var texture = new Texture2D(16, 16);
            for (var row = 0; row < 16; row++)
                for (var x = 0; x < 16; x++)
                {
                    var letter = pixels[row][x];
                    // Texture rows count up from the bottom.
                    texture.SetPixel(x, 15 - row, letter == '.' ? Color.clear : Palette.TryGetValue(letter, out var c) ? c : new Color(1f, 0f, 1f));
                }
            texture.Apply();
            return texture;
        }

        private static GUIStyle StyleOf(State state)
        {
            // Built during the first Draw because GUI.skin can be read only while OnGUI runs; an
            // empty Styles also means _tip has not been made yet.
            if (Styles.Count == 0)
            {
                _tip = new GUIStyle(GUI.skin.box) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                var button = GUI.skin.button;
                Styles[State.Normal] = new GUIStyle(button) { name = "icon" };
                Styles[State.Occupied] = new GUIStyle(button) { name = "icon busy", normal = button.hover };
                Styles[State.On] = new GUIStyle(button) { name = "icon on", normal = button.onNormal, hover = button.onHover };
            }
            return Styles[state];
        }
    }
}
