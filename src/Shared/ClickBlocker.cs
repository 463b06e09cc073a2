using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OnTogetherMods.Shared
{
    // Keeps the world from taking clicks over an open window (through IconBar.Patch's input patch).
    public sealed class ClickBlocker
    {
        private static readonly List<ClickBlocker> Open = new List<ClickBlocker>();
        private Rect _screenRect;

        // The name is for a scene object in a canvas; drawn with the immediate-mode GUI there is none.
        public ClickBlocker(string name) { }

        // Once a frame: whether the window is open, and where it is in screen pixels.
        public void Update(bool open, Rect screenRect)
        {
            _screenRect = screenRect;
            if (!open) Open.Remove(this);
            else if (!Open.Contains(this)) Open.Add(this);
        }

        public void Destroy() => Open.Remove(this);

        // Screen pixels from the top left, where the engine's mouse counts from the bottom left.
        public static bool MouseIn(Rect screenRect)
        {
            var mouse = Input.mousePosition;
            return screenRect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        internal static bool Blocks() => Open.Any(b => MouseIn(b._screenRect));
    }
}
