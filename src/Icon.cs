/*
 * Holds the icon's pixel art as plain static data, with one string per row.
 */
namespace BuddyUp
{
    // The icon, sixteen pixels on a side, one letter per colour
    internal static class Icon
    {
        /// <summary>
        /// There are sixteen rows of sixteen characters each, matching the size given above, so any
        /// edit to the art keeps both counts.
        /// </summary>
        public static readonly string[] Pixels = new[]
        {
            "......KKKK......",
            ".....KHHHHK.....",
            ".....KPPPPK.....",
            "......KKKK......",
            ".....KSSSSK.....",
            "....KPKSSKPK....",
            "..KPKuuuuuuKPK..",
            "..KUKKKKKKKKUK..",
            "..KUKddddddKUK..",
            "..KUKdPPPPdKUK..",
            "..KUKPPPPPPKUK..",
            "..KUUKKKKKKUUK..",
            "...KUUUUUUUUK...",
            "...KUUUUUUUUK...",
            "...KuuuuuuuuK...",
            "...KuK....KuK...",
        };
    }
}
