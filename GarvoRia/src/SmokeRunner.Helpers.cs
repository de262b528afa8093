using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace GarvoRia
{
    /// Wspólne kroki automatu: wybór trasy z czekaniem, pomocnicze reel/fps/lookshot.
    public partial class SmokeRunner : MonoBehaviour
    {
        /// Wybór trasy i czekanie (do limit s), aż trasa stoi, a rider jest na jej osi — jak w teście dymnym.
        IEnumerator SelectWait(RouteManager rm, int i, float limit)
        {
            float t0 = Time.realtimeSinceStartup;
            bool wydany = false;
            while (Time.realtimeSinceStartup - t0 < limit)
            {
                // w trakcie zmiany trasy wybór jest tłumiony: ponawiamy, aż zostanie przyjęty
                if (!wydany && !rm.Switching) { rm.Select(i); wydany = rm.Switching || rm.Selected == i; }
                RoadPath p = rm.rider != null ? rm.rider.path : null;
                if (rm.Ready && rm.Selected == i && p != null && p == rm.CurrentPath && p.TotalLength > 1f) yield break;
                yield return null;
            }
            Debug.LogWarning($"[smoke] trasa #{i} nie wczytała się w {limit:F0} s");
        }

        /// Zasięg szczegółów na nagranie reel (reelZasieg: lodBias, trawa, drzewa, teren); 0 nic nie zmienia.
        void PrzygotujTrase()
        {
            if (reelZasieg <= 0f) return;
            RemoteRiders.FilmDoOsi = true; QualitySettings.lodBias = reelZasieg;
            QualitySettings.maximumLODLevel = 0;
            int n = 0;
            foreach (var tt in Terrain.activeTerrains)
            {
                if (tt == null) continue;
                tt.detailObjectDistance = 250f; tt.treeDistance = 5000f; tt.treeBillboardDistance = 600f;
                tt.treeCrossFadeLength = 80f; tt.treeMaximumFullLODCount = 5000; tt.treeLODBiasMultiplier = 4f;
                tt.basemapDistance = 5000f;
                n++;
            }
            Debug.Log($"[reel] ZASIĘG: lodBias {QualitySettings.lodBias:F2}, trawa 250 m, drzewa 3D 600 m, terenów {n}");
        }

        /// Sumy czasów z n klatek (cpu, główny, czekanie, render, karta) jako średnie na klatkę.
        static string OpisCzasow(double[] t, int n)
        {
            var ic = CultureInfo.InvariantCulture;
            return n <= 0 ? "-" : "cpu " + (t[0] / n).ToString("F1", ic) + " ms (glowny " + (t[1] / n).ToString("F1", ic) + ", czekanie na ekran " + (t[2] / n).ToString("F1", ic) + ", render " + (t[3] / n).ToString("F1", ic) + "), karta " + (t[4] / n).ToString("F1", ic) + " ms";
        }

        /// Kamera nie przebija powierzchni: co najmniej zapas m nad terenem, pod którym stoi.
        static Vector3 NadTerenem(Vector3 p, float zapas)
        {
            foreach (var tt in Terrain.activeTerrains)
            {
                if (tt == null || tt.terrainData == null) continue;
                var to = tt.transform.position; var ts = tt.terrainData.size;
                if (p.x < to.x || p.z < to.z || p.x > to.x + ts.x || p.z > to.z + ts.z) continue;
                float g = tt.SampleHeight(p) + to.y + zapas;
                if (p.y < g) p.y = g;
            }
            return p;
        }

        /// Serie raportu z syntetycznej jazdy: s = sekunda próbki (1 Hz), tętno, moc.
        static void SyntheticRide(out double[] s, out double[] hr, out double[] w)
        {
            SyntheticRide(out BridgeMsg _, out float[] fw, out float[] fh);
            s = Sekundy(fw.Length); hr = System.Array.ConvertAll(fh, x => (double)x); w = System.Array.ConvertAll(fw, x => (double)x);
        }

        /// Serie raportu z syntetycznego biegu: s = sekunda próbki, tętno, moc (0), prędkość m/s.
        static void SyntheticRun(out double[] s, out double[] hr, out double[] w, out double[] v)
        {
            SyntheticRun(out BridgeMsg _, out float[] fw, out float[] fh, out float[] fv);
            s = Sekundy(fw.Length); hr = System.Array.ConvertAll(fh, x => (double)x);
            w = System.Array.ConvertAll(fw, x => (double)x); v = System.Array.ConvertAll(fv, x => (double)x);
        }

        static double[] Sekundy(int n) { var s = new double[n]; for (int i = 0; i < n; i++) s[i] = i; return s; }

        /// Rywal do wiadomości "world": dz metrów przed poprzednim (z przesuwa się dalej), stoi w miejscu.
        static string Arc(int id, string name, float dz, ref float z)
        {
            z += dz;
            return "{\"id\":" + id + ",\"userId\":0,\"name\":\"" + name + "\",\"d\":" + z.ToString("F1", CultureInfo.InvariantCulture)
                 + ",\"v\":0,\"power\":0,\"wkg\":0,\"cadence\":0}";
        }

        /// Stan wyglądu rywali w scenie (RemoteRider_*): tekstury na ich materiałach.
        static void LookShotReport(string kiedy)
        {
            var sb = new StringBuilder("[lookshot] ").Append(kiedy).Append(':');
            int n = 0;
            foreach (var tr in FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!tr.name.StartsWith("RemoteRider_")) continue;
                var tex = new SortedSet<string>();
                foreach (var rd in tr.GetComponentsInChildren<Renderer>())
                    foreach (var m in rd.sharedMaterials)
                        if (m != null && m.mainTexture != null)
                            tex.Add(m.mainTexture.name != "" ? m.mainTexture.name : m.mainTexture.width + "x" + m.mainTexture.height);
                sb.Append(' ').Append(tr.name.Substring(12)).Append('=').Append(tex.Count > 0 ? string.Join("/", tex) : "bez tekstur");
                n++;
            }
            Debug.Log(sb.Append(n == 0 ? " brak rywali w scenie" : "").ToString());
        }
    }
}
