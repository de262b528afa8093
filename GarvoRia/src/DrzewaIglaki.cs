/*
 * Builds two grid-bucketed indexes over a road path's sampled points, plus a helper that scans LOD
 * levels for billboard renderers. `Os` samples the path every 1 unit and answers how far a point
 * is from the nearest sample within 12 units. `PrzyTrasie` samples every 10 units, keeping each
 * sample's distance along the path. It tallies added points into 250-unit stretches by their
 * nearest sample and formats the busiest stretches as text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarvoRia
{
    public static partial class DrzewaIglaki
    {
        const float Daleko = 0f, OdJezdni = 5f;
        const float Skala = 1.0f, Bill = 0f;

        /// <summary>
        /// Returns the index of the first LOD level holding a BillboardRenderer, or -1 if none
        /// does; the last level is never checked, and a null renderers array counts as empty.
        /// </summary>
        static int ZepsutyBillboard(LOD[] lods)
        {
            for (int i = 0; i < lods.Length - 1; i++)
            {
                foreach (var r in lods[i].renderers ?? System.Array.Empty<Renderer>())
                    if (r is BillboardRenderer) return i;
            }
            return -1;
        }

        static readonly HashSet<GameObject> wczesniej = new HashSet<GameObject>();

        static readonly float[] Progi = { 2f, 3f, 4f, 5f, 6f, 8f, 10f };

        class Os
        {
            public const float Zasieg = 12f;
            readonly Dictionary<long, List<Vector2>> siatka = new Dictionary<long, List<Vector2>>();

            public Os(RoadPath path)
            {
                for (float km = 0f; km <= path.TotalLength; km += 1f)
                {
                    var p = path.SamplePos(km);
                    long k = Klucz(Mathf.FloorToInt(p.x / Zasieg), Mathf.FloorToInt(p.z / Zasieg));
                    if (!siatka.TryGetValue(k, out var l)) siatka[k] = l = new List<Vector2>();
                    l.Add(new Vector2(p.x, p.z));
                }
            }

            /// <summary>
            /// Puts cx in the high 32 bits and cz in the low 32; the uint cast stops a negative cz
            /// from sign-extending over cx, so (1, -1) gives 0x1FFFFFFFF.
            /// </summary>
            static long Klucz(int cx, int cz) { return (((long)cx) << 32) ^ ((uint)cz); }

            /// <summary>
            /// Cell size equals the search radius, so the 3x3 block of cells around the point holds
            /// every sample that can be within 12 units; a sample at offset (3, 4) gives d = 25 and
            /// returns 5.
            /// </summary>
            public float Odleglosc(float x, float z)
            {
                int cx = Mathf.FloorToInt(x / Zasieg), cz = Mathf.FloorToInt(z / Zasieg);
                float best = Zasieg * Zasieg, znal = 0f;
                bool ok = false;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (siatka.TryGetValue(Klucz(cx + dx, cz + dz), out var l))
                            foreach (var v in l)
                            {
                                float a = v.x - x, b = v.y - z, d = a * a + b * b;
                                if (d < best) { best = d; ok = true; znal = d; }
                            }
                // With no sample strictly closer than 12 units, the float.MaxValue sentinel is
                // returned.
                return ok ? Mathf.Sqrt(znal) : float.MaxValue;
            }
        }

        class PrzyTrasie
        {
            public const float Promien = 120f;
            public const float Odcinek = 250f;
            readonly Dictionary<long, List<Vector3>> siatka = new Dictionary<long, List<Vector3>>();
            readonly int[] licznik;

            public PrzyTrasie(RoadPath path)
            {
                // One counter per started 250-unit stretch, with at least one: a length of 1000
                // gives 4 and 1001 gives 5.
                licznik = new int[Mathf.Max(1, Mathf.CeilToInt(path.TotalLength / Odcinek))];
                for (float km = 0f; km <= path.TotalLength; km += 10f)
                {
                    var p = path.SamplePos(km);
                    long k = Klucz(Mathf.FloorToInt(p.x / Promien), Mathf.FloorToInt(p.z / Promien));
                    if (!siatka.TryGetValue(k, out var l)) siatka[k] = l = new List<Vector3>();
                    // The z component carries the sample's distance along the path, not a
                    // coordinate.
                    l.Add(new Vector3(p.x, p.z, km));
                }
            }

            static long Klucz(int cx, int cz) { return (((long)cx) << 32) ^ ((uint)cz); }

            /// <summary>
            /// Counts the point toward the stretch of its nearest sample within 120 units; points
            /// farther away leave znal at -1 and are dropped.
            /// </summary>
            public void Dodaj(float x, float z)
            {
                int cx = Mathf.FloorToInt(x / Promien), cz = Mathf.FloorToInt(z / Promien);
                float best = Promien * Promien, znal = -1f;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (siatka.TryGetValue(Klucz(cx + dx, cz + dz), out var l))
                            foreach (var v in l)
                            {
                                float a = v.x - x, b = v.y - z, d = a * a + b * b;
                                if (d < best) { best = d; znal = v.z; }
                            }
                if (znal < 0f) return;
                // The clamp keeps a sample at exactly the end of a stretch-aligned path in range:
                // with length 1000, km 1000 maps to index 4, clamped to 3.
                licznik[Mathf.Min(licznik.Length - 1, (int)(znal / Odcinek))]++;
            }

            /// <summary>
            /// Reports the total, then up to 14 stretches by descending count, stopping at the
            /// first empty one; each is labelled by its start in thousands of units, so index 3
            /// prints "km 0.75". A trailing ", " is left on the string.
            /// </summary>
            public string Opis()
            {
                var idx = new List<int>();
                int suma = 0;
                for (int i = 0; i < licznik.Length; i++) { idx.Add(i); suma += licznik[i]; }
                idx.Sort((a, b) => licznik[b].CompareTo(licznik[a]));
                var sb = new System.Text.StringBuilder();
                sb.Append("razem ").Append(suma).Append("; najwięcej: ");
                for (int i = 0; i < Mathf.Min(14, idx.Count); i++)
                {
                    if (licznik[idx[i]] == 0) break;
                    sb.Append("km ").Append((idx[i] * Odcinek / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(" = ").Append(licznik[idx[i]]).Append(", ");
                }
                return sb.ToString();
            }
        }
    }
}
