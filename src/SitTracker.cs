using UnityEngine;

namespace BuddyUp
{
    // The game shares where a seated player is only when they sit down. When the mod moves the seated
    // local player (onto a head, beside a buddy), this tells the game the seat moved, so the other
    // players see them there too.
    internal sealed class SitTracker
    {
        private PlayerFocusController _moving;   // who BeforeMove was told about since the last Update
        private Vector3? _shared;                // where the seat was last shared, while seated

        // Right before the mod moves the seated local player.
        public void BeforeMove(PlayerFocusController me) => _moving = me;

        // Once a frame. A seat that was moved, and is somewhere new, is shared once.
        public void Update(PlayerFocusController me)
        {
            var moved = _moving;
            _moving = null;
            // Standing up ends the seat; the game shares the next one itself when they sit down.
            if (me == null || !me.IsFocus) { _shared = null; return; }
            if (moved != me || _shared is Vector3 at && (me.transform.position - at).sqrMagnitude < 0.0001f) return;
            _shared = me.transform.position;
            me.ShareSeat();
        }
    }
}
