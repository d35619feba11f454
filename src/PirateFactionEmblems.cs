using System;
using System.Collections.Generic;

namespace AtlasPirateShips
{
    /// <summary>
    /// The 128x128 emblem mask of each faction that the sails colour, one byte a pixel, row by row
    /// from the top: 1 paints the dark backing, 2 the light sigil, 0 leaves the cloth. The emblem
    /// art is not here: each faction has a blank placeholder mask.
    /// </summary>
    internal static class PirateFactionEmblems
    {
        internal const int Size = 128;

        private static readonly Dictionary<string, byte[]> Masks = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        static PirateFactionEmblems()
        {
            foreach (string faction in new[] { "skeleton", "draugr", "surtling", "fuling", "dvergr", "charred", "fenring", "frysling", "jotun" })
            {
                Masks[faction] = new byte[Size * Size];
            }
        }

        internal static bool TryGet(string faction, out byte[] mask)
        {
            mask = null;
            return faction != null && Masks.TryGetValue(faction, out mask);
        }

        internal static int GetPixelState(byte[] mask, int x, int y)
        {
            int index = y * Size + x;
            return mask == null || x < 0 || y < 0 || x >= Size || y >= Size || index >= mask.Length ? 0 : mask[index];
        }
    }
}
