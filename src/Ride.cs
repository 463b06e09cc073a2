namespace BuddyUp
{
    // Someone's ride as heard in the lobby: whose head, and how far above it.
    internal sealed class Ride
    {
        public ulong Carrier { get; set; }
        public float Height { get; set; }       // metres
    }

    // How getting off a head ends.
    internal enum Dismount
    {
        None,       // only ends the ride: neither moved nor stood up
        Beside,     // to the spot beside the carrier, standing up if still in the ride's animation
        Stand,      // to the spot beside the carrier, always standing up
    }
}
