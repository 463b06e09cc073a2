namespace BuddyUp
{
    // A buddy's sit as heard in the lobby. Each SIT makes a new one, so a new object is a new sit.
    internal sealed class Sit
    {
        public bool Seat { get; set; }          // on a seat or focus area: never joined
        public FocusType Type { get; set; }
        public int Anim { get; set; }           // their sitting animation
        public bool Desk { get; set; }
        public float At { get; set; }           // unscaled time it was heard
    }

    // Where to walk with a buddy. The names are what the config file stores.
    internal enum WalkSpot { Beside, Behind }
}
