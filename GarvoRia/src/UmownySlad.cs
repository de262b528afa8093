using System;
using System.Collections.Generic;
using GarvoRia.Core;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Umowny ślad GPS dla przejazdu: pętla trasy z zasobów (Resources/GarvoRiaGeo),
    /// z której punkt wybiera się po przejechanym dystansie.
    /// </summary>
    public static class UmownySlad
    {
        private const string ResDir = "GarvoRiaGeo/";
        private static readonly Dictionary<string, GeoLoop> cache = new Dictionary<string, GeoLoop>();

        public static GeoLoop For(string routeId)
        {
            if (string.IsNullOrEmpty(routeId)) return null;
            // A failed lookup is cached as null too, so a missing or bad asset is loaded and
            // logged only once per route.
            if (cache.TryGetValue(routeId, out GeoLoop hit)) return hit;
            GeoLoop loop = null;
            try
            {
                TextAsset ta = Resources.Load<TextAsset>(ResDir + routeId);
                if (ta != null) loop = GeoLoop.Parse(ta.text);
                if (loop != null)
                    Debug.Log($"[fit] umowny ślad GPS dla '{routeId}': {loop.Count} punktów, pętla {loop.Length / 1000.0:F2} km");
            }
            catch (Exception e) { Debug.LogWarning($"[fit] umowny ślad '{routeId}' nieczytelny: {e.Message}"); }
            cache[routeId] = loop;
            return loop;
        }

        /// <summary>Punkt po dystansie przejazdu (m) na pętli (lap — obwód pętli trasy; 0 = bez zawijania).</summary>
        public static bool Sample(string routeId, float distM, float lapM, out double lat, out double lon)
        {
            // Outputs are zeroed first so the caller gets defined values even when false is
            // returned.
            lat = lon = 0;
            GeoLoop loop = For(routeId);
            if (loop == null) return false;
            return loop.SampleByDistance(distM, lapM, out lat, out lon);
        }
    }
}
