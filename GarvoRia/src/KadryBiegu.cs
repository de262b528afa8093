using UnityEngine;
using System.Collections.Generic;

namespace GarvoRia
{
    /// <summary>
    /// Kadry trasy z biegaczami do menu trasy: z karty trasy (przez <see cref="ZKarty"/>)
    /// albo z <c>Resources/KadryBieg/&lt;id&gt;</c>.
    /// </summary>
    public static class KadryBiegu
    {
        private static readonly Dictionary<string, Texture2D> zKart = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> zBinarki = new Dictionary<string, Texture2D>();

        /// <summary>Kadr z karty trasy: ma pierwszeństwo przed kadrem z Resources.</summary>
        public static void ZKarty(string routeId, Texture2D tex)
        {
            if (string.IsNullOrEmpty(routeId) || tex == null) return;
            zKart[routeId] = tex;
        }

        /// <summary>Kadr trasy: z karty, inaczej z binarki (<c>KadryBieg/&lt;id&gt;</c> w Resources).</summary>
        public static Texture2D Dla(string routeId)
        {
            if (string.IsNullOrEmpty(routeId)) return null;
            // A card frame always wins; a null entry left in the card map falls through to
            // Resources.
            if (zKart.TryGetValue(routeId, out var z) && z != null) return z;
            // Misses are cached too, so a route without a Resources frame is looked up on disk
            // only once.
            if (!zBinarki.TryGetValue(routeId, out var tex))
            {
                tex = Resources.Load<Texture2D>("KadryBieg/" + routeId);
                zBinarki[routeId] = tex;
            }
            return tex;
        }

        /// <summary>Kadr wpisu na ekranie: biegowy w trybie biegu; bez kadru biegowego = kadr rowerowy.</summary>
        public static Texture Kadr(RouteEntry e)
        {
            if (e == null) return null;
            // Runner frame only in running mode and only when the entry is not marked tylkoBieg;
            // any miss falls back to the cycling POV image.
            if (DyscyplinaGry.Bieganie && !e.tylkoBieg)
            {
                var tex = Dla(e.routeId);
                if (tex != null) return tex;
            }
            return e.povImage != null ? e.povImage.texture : null;
        }
    }
}
