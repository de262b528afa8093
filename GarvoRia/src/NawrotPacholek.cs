/*
 * Decides whether a turnaround arc should be re-centred on a nearby cone or palm, by drawing a
 * top-down road mask on the GPU and sampling arcs on it. Dla is the entry point: it checks the
 * option, re-scans the scene when the scene changes, and returns Zapytanie as the callback.
 * Zapytanie finds the cone, reuses or makes a per-cone decision, and calls LukNaJezdni.
 * LukNaJezdni renders the mask through Mapa and tests it with ProbaNaMasce and ProcentyLuku. All
 * state is static and shared, and decyzje keys are indices into pacholki, so the two lists and the
 * cache are always cleared together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using GarvoRia.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using static GarvoRia.Core.TorJazdy;

namespace GarvoRia
{
    /// Nawrót wokół pachołka: gdy przy nawrocie stoi pachołek, na masce jezdni rysowanej na karcie
    /// sprawdza, czy łuk wokół niego mieści się na jezdni i omija przeszkody; wtedy środek łuku
    /// zostaje przesunięty na pachołek.

    public static class NawrotPacholek
    {
        /// <summary>
        /// Shader global set per mask as (x0, z0, 1/Bok, y): the window's corner, its inverse size
        /// and its height.
        /// </summary>
        static readonly int OknoId = Shader.PropertyToID("_LRMaskaOkno");
        /// <summary>
        /// The mask window is Bok metres square and Px pixels wide, so one pixel covers 0.25 m.
        /// </summary>
        const float Bok      = 28f;
        const int   Px       = 112;
        /// <summary>
        /// Metres the window centre is pushed ahead of the cone along the travel direction.
        /// </summary>
        const float OknoPrzed = 2.5f;

        static Shader sh;
        static Material mat;
        /// <summary>
        /// Set after the first load attempt, so a missing or unsupported shader is never looked up
        /// again.
        /// </summary>
        static bool zasobyProba;

        /// <summary>
        /// Index positions in this list are the keys of decyzje.
        /// </summary>
        static readonly List<Transform> pacholki = new List<Transform>();
        sealed class Decyzja   // decyzja jest pamiętana dla spójności kolejnych zapytań
        {
            public bool przesun;
            public Vector3 c;
        }
        /// <summary>
        /// Cached outcome per pacholki index, so repeated queries for the same cone get the same
        /// answer.
        /// </summary>
        static readonly Dictionary<int, Decyzja> decyzje = new Dictionary<int, Decyzja>();
        static readonly List<Wpis> jezdnia = new List<Wpis>();
        /// <summary>
        /// Log lines already written, stored as key plus text, so each one is printed once.
        /// </summary>
        static readonly HashSet<string> zalogowane = new HashSet<string>();

        /// <summary>
        /// One submesh of a road or surroundings renderer; przebieg selects the drawing order and
        /// also the shader pass used in Mapa.
        /// </summary>
        struct Wpis
        {
            public Renderer r;
            public int sub;
            public int przebieg;
        }

        /// <summary>
        /// Sampling context shared by the mask probes; it is passed by ref so the pixel array
        /// reference and vectors are not copied on each probe.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        struct Wb
        {
            public float x0, z0;
            public Color32[] pix;
            public Vector2 t, prawo;   // wersor jazdy i wersor w prawo względem niej
        }

        /// <summary>
        /// Result of one probe; Poza means the point falls outside the rendered window.
        /// </summary>
        enum MaskaTrasy
        {
            Poza = -1,
            Brak = 0,
            Jezdnia = 1,
            Przeszkoda = 2
        }

        static Scene scena;
        /// <summary>
        /// Scene name with a leading "World_" removed, used only as a prefix in log lines.
        /// </summary>
        static string trasa;

        public static bool Wl
        {
            // The "pacholek" option overrides RideConfig when it is 0 or more, with values above
            // 0.5 meaning on; the default of -1 falls back to the config.
            get
            {
                float v = TorOpcje.V("pacholek", -1);
                return v >= 0 ? v > 0.5f : RideConfig.NawrotPacholek;
            }
        }

        /// <summary>
        /// Returns null when the feature is off, the path or scene is unusable, or the scan throws;
        /// otherwise it returns Zapytanie, which reads the inventory built here.
        /// </summary>
        public static Func<NawrotZapytanie, NawrotOdpowiedz> Dla(RoadPath path)
        {
            if (path == null || !Wl)
            {
                return null;
            }

            try
            {
                Scene now = path.gameObject.scene;
                if (!now.IsValid() || !now.isLoaded)
                {
                    return null;
                }

                // Re-scans on a scene change, and also on every call while both lists are empty,
                // so a scene with nothing to find is scanned each time.
                if (now != scena || (pacholki.Count == 0 && jezdnia.Count == 0))
                {
                    scena = now;
                    // For example "World_X" becomes "X"; 6 is the length of the prefix.
                    trasa = now.name.StartsWith("World_") ? now.name.Substring(6) : now.name;
                    Zbierz(now);
                }

                return Zapytanie;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[nawrot] spis pachołków i jezdni: " + e.Message);
                // Clearing everything leaves no cached decision pointing at stale list indices.
                pacholki.Clear();
                jezdnia.Clear();
                decyzje.Clear();
                return null;
            }
        }

        // ---------------------------------------------------------------- inwentaryzacja sceny

        static void Zbierz(Scene sc)
        {
            // The only place the lists are filled; clearing decyzje here keeps its index keys
            // consistent with the new pacholki order.
            pacholki.Clear();
            jezdnia.Clear();
            decyzje.Clear();
            zalogowane.Clear();
            // Cones are found in "Nawrotki" groups, as roots themselves, or one level below
            // another root; deeper children are not searched.
            foreach (GameObject r in sc.GetRootGameObjects())
            {
                if (r == null) { continue; }
                string n = r.name;
                if (n.StartsWith("Nawrotki", StringComparison.OrdinalIgnoreCase))
                {
                    DodajDzieci(r.transform);
                }
                else if (CzyPacholek(n))
                {
                    Dodaj(r.transform);
                }
                else
                {
                    foreach (Transform c in r.transform)
                    {
                        if (c.name.StartsWith("Nawrotki", StringComparison.OrdinalIgnoreCase)) { DodajDzieci(c); }
                        else if (CzyPacholek(c.name)) { Dodaj(c); }
                    }
                }

                // Road meshes are classified by root name prefix; one root can contribute both
                // cones and meshes.
                bool jezdniowa = n.StartsWith("SiecDrog", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Droga", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("DrogiPoboczne", StringComparison.OrdinalIgnoreCase);
                bool rondo = n.StartsWith("Ronda", StringComparison.OrdinalIgnoreCase) ||
                             n.StartsWith("Parking", StringComparison.OrdinalIgnoreCase) ||
                             n.StartsWith("Rynek", StringComparison.OrdinalIgnoreCase);
                bool otoczenie = n.StartsWith("Kraweznik", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Chodnik", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Wyspy", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Mediana", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Tram", StringComparison.OrdinalIgnoreCase) ||
                                 n.StartsWith("Bariery", StringComparison.OrdinalIgnoreCase);

                if (jezdniowa || rondo || otoczenie)
                {
                    foreach (MeshRenderer m in r.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Disabled or inactive renderers are skipped at scan time, and Mapa checks
                        // enabled again when drawing.
                        if (m == null || !m.enabled || !m.gameObject.activeInHierarchy) { continue; }
                        Material[] mats = m.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            Material mm = mats[i];
                            if (mm == null || mm.shader == null) { continue; }
                            // farba na rondach i parkingach nie trafia do mapy jezdni
                            if (rondo && (mm.name.Contains("Farba") || mm.shader.name == "GarvoRia/Farba")) { continue; }
                            // Roots from the first group count as road for every material, roots
                            // from the last group never do, and the middle group counts only
                            // asphalt-like materials.
                            bool asfalt = jezdniowa || (!otoczenie && Asfalt(mm));
                            // przebieg 0 to jezdnia, przebieg 1 to przeszkody i otoczenie
                            jezdnia.Add(new Wpis { r = m, sub = i, przebieg = asfalt ? 0 : 1 });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "PacholekStryszek" is matched exactly and case-sensitively, unlike the other two
        /// prefixes.
        /// </summary>
        static bool CzyPacholek(string n) =>
            n.StartsWith("PacholekNawrotka", StringComparison.OrdinalIgnoreCase) ||
            n == "PacholekStryszek" ||
            n.StartsWith("PalmaNawrot", StringComparison.OrdinalIgnoreCase);

        static void DodajDzieci(Transform t)
        {
            foreach (Transform c in t) { Dodaj(c); }
        }

        static void Dodaj(Transform t)
        {
            // Inactive transforms and duplicates reached through several scan paths are ignored.
            if (t != null && t.gameObject.activeInHierarchy && !pacholki.Contains(t))
            {
                pacholki.Add(t);
            }
        }

        static bool Asfalt(Material m)
        {
            // The road shader counts as asphalt only when its "LrJezdniaNakladka" pass is enabled;
            // other shaders are judged by the base texture name prefix.
            if (m.shader.name == "GarvoRia/Jezdnia")
            {
                return m.GetShaderPassEnabled("LrJezdniaNakladka");
            }
            Texture t = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
            return t != null && (t.name.StartsWith("BR_Asphalt", StringComparison.OrdinalIgnoreCase) ||
                                 t.name.StartsWith("CH_Asfalt", StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------------ zapytanie

        static NawrotOdpowiedz Zapytanie(NawrotZapytanie q)
        {
            // Answer that keeps the existing arc centre.
            var nic = new NawrotOdpowiedz { przesun = false };
            // Position in km with a comma, e.g. s = 1500 gives "1,50"; it also serves as the log
            // dedup key.
            string km = (q.s / 1000.0).ToString("F2", CultureInfo.InvariantCulture).Replace('.', ',');

            // Najbliższy pachołek w pasie przed środkiem łuku: wzdłuż jazdy od -0,6 do 4 m,
            // w poprzek do 1 m, w pionie do 3 m.
            int best = -1;
            double bd = double.MaxValue, bNajblizszy = double.MaxValue;
            for (int i = 0; i < pacholki.Count; i++)
            {
                Transform t = pacholki[i];
                if (t == null) { continue; }
                Vector3 p = t.position;
                double dx = p.x - q.px, dz = p.z - q.pz;
                double d = Math.Sqrt(dx * dx + dz * dz);
                // Tracks the nearest cone regardless of the strip, used only in the "no cone" log.
                bNajblizszy = Math.Min(bNajblizszy, d);
                // Projections onto the travel direction and its perpendicular, e.g. t = (0,1) and
                // a cone at dx = 0.5, dz = 2 gives wzdluz 2 and wPoprzek 0.5, which passes.
                double wzdluz = dx * q.tx + dz * q.tz;
                double wPoprzek = dx * q.tz - dz * q.tx;
                if (wzdluz < -0.6 || wzdluz > 4) { continue; }
                if (Math.Abs(wPoprzek) > 1) { continue; }
                if (Math.Abs(p.y - q.py) > 3) { continue; }
                // Among cones in the strip, the one with the smallest plane distance wins.
                if (d < bd) { bd = d; best = i; }
            }

            if (best < 0)
            {
                // Under 1e6 means at least one cone exists; MaxValue means the list was empty.
                Log(km, "km " + km + ": przy nawrocie nie ma pachołka (najbliższy " +
                        (bNajblizszy < 1e6 ? bNajblizszy.ToString("F1") + " m" : "brak w scenie") +
                        "), łuk jak dotąd");
                return nic;
            }
            // A cached decision wins even if this query's position or radius differs from the
            // first one.
            if (decyzje.TryGetValue(best, out Decyzja zapis))
            {
                return zapis.przesun ? new NawrotOdpowiedz { przesun = true, x = zapis.c.x, z = zapis.c.z } : nic;
            }

            Vector3 c = pacholki[best].position;
            var decyzja = new Decyzja { przesun = false, c = c };
            // Stored before any test, so a cone rejected once stays rejected for this scene.
            decyzje[best] = decyzja;
            // Within 5 cm the arc is already centred on the cone.
            if (bd < 0.05)
            {
                Log(km, "km " + km + ": pachołek " + pacholki[best].name + " już w środku łuku toru jazdy, bez zmian");
                return nic;
            }

            bool przesun = LukNaJezdni(q, c, out string powod);
            Log(km, string.Format("km {0}: pachołek {1} {2:F2} m od środka łuku, ",
                km, pacholki[best].name, bd) + (przesun ? "ŁUK WOKÓŁ PACHOŁKA" : "łuk jak dotąd") +
                " (" + powod + ")");
            if (!przesun)
            {
                return nic;
            }

            // Updates the object already in decyzje, so later lookups see the move.
            decyzja.przesun = true;
            return new NawrotOdpowiedz { przesun = true, x = c.x, z = c.z };
        }

        static void Log(string klucz, string tekst)
        {
            // The same message at a different km is logged again, because the key differs.
            if (!zalogowane.Add(klucz + "|" + tekst)) { return; }
            Debug.Log("[nawrot] " + trasa + " " + tekst);
        }

        static bool Zasoby()
        {
            if (zasobyProba)
            {
                return mat != null;
            }
            zasobyProba = true;
            // The material is hidden and not saved, and is reused for every later mask.
            sh = Resources.Load<Shader>("Pobocze/GarvoRiaMaskaJezdni");
            if (sh == null || !sh.isSupported)
            {
                sh = null;
                return false;
            }
            mat = new Material(sh) { name = "LR nawrót mapa jezdni", hideFlags = HideFlags.HideAndDontSave };
            return true;
        }

        static bool LukNaJezdni(NawrotZapytanie q, Vector3 c, out string opis)
        {
            opis = "";
            // Without road renderers there is nothing to draw, so the arc is left unchanged.
            if (jezdnia.Count == 0)
            {
                opis = "w scenie nie ma siatek drogi, nie umiem sprawdzić jezdni";
                return false;
            }
            if (!Zasoby())
            {
                opis = "brak shadera mapy jezdni w binarce albo karta go nie obsługuje";
                return false;
            }

            var w = new Wb();
            float tx = (float)q.tx, tz = (float)q.tz;
            w.t = new Vector2(tx, tz);
            // Right-hand perpendicular: t = (0,1) gives prawo = (1,0).
            w.prawo = new Vector2(tz, -tx);

            // okno maski jest wysunięte o OknoPrzed w kierunku jazdy względem pachołka
            var srodek = new Vector2(c.x, c.z);
            Vector2 srodekOkna = srodek + w.t * OknoPrzed;
            // Lower-left corner of the window; a cone at (100,50) with t = (0,1) gives centre
            // (100,52.5), x0 = 86 and z0 = 38.5.
            w.x0 = srodekOkna.x - Bok / 2;
            w.z0 = srodekOkna.y - Bok / 2;
            if (!Mapa(w.x0, w.z0, c.y, out w.pix, out int narysowane))
            {
                opis = "odczyt mapy jezdni z karty nie wyszedł";
                return false;
            }
            // Only road (pass 0) renderers are counted, so this means no road mesh touches the
            // window.
            if (narysowane == 0)
            {
                opis = "przy nawrocie nie ma siatek drogi";
                return false;
            }
            // Sanity check: 12 probes 2 to 8 m behind the old arc centre at -1, 0 and 1 m
            // sideways; at least 10 must land on road, or the mask is treated as misaligned.
            var os = new Vector2((float)q.px, (float)q.pz);
            int osTrue = 0, osFalse = 0;
            float[] odsunieciaOsi = { 2f, 4f, 6f, 8f };
            float[] boczne = { -1f, 0f, 1f };
            foreach (float dd in odsunieciaOsi)
            {
                foreach (float bb in boczne)
                {
                    osFalse++;
                    if (ProbaNaMasce(os - w.t * dd + w.prawo * bb, ref w) == MaskaTrasy.Jezdnia) { osTrue++; }
                }
            }
            if (osTrue < osFalse - 2)
            {
                opis = "mapa jezdni nie zgadza się z osią trasy: oś przed nawrotem na jezdni " + osTrue +
                       " z " + osFalse + " próbek";
                return false;
            }

            float r = (float)q.rho;
            // Inner, middle and outer test radii; for r = 3 they are 2.1, 3.3 and 3.75, and the
            // inner one never goes below 0.6.
            float rWew = Mathf.Max(0.6f, r - 0.9f), rMid = r + 0.3f, rZew = r + 0.75f;
            float pn, jn, ns;
            {
                float przeszkodySr;
                pn = ProcentyLuku(srodek, rWew, out _, ref w);
                jn = ProcentyLuku(srodek, rMid, out przeszkodySr, ref w);
                ns = ProcentyLuku(srodek, rZew, out _, ref w);
                // Arcs around the old centre only go into the description; they do not affect the
                // result.
                float pnSrodek = ProcentyLuku(os, rWew, out _, ref w);
                float jnSrodek = ProcentyLuku(os, rMid, out _, ref w);
                float ncSrodek = ProcentyLuku(os, rZew, out _, ref w);
                opis =
                    string.Format("promień {0:F2} m, jezdnia na łuku wokół pachołka {1:F0}/{2:F0}/{3:F0} %, ",
                        r, pn * 100, jn * 100, ns * 100) +
                    string.Format("wokół dawnego środka {0:F0}/{1:F0}/{2:F0} %, przeszkody {3:F0} %, siatek {4}",
                        pnSrodek * 100, jnSrodek * 100, ncSrodek * 100, przeszkodySr * 100, narysowane);
                // Moving needs nearly all of the inner and middle arcs on road, three quarters of
                // the outer arc, and at most 3 % of the middle arc on obstacles.
                return pn >= 0.95f && jn >= 0.95f && ns >= 0.75f && przeszkodySr <= 0.03f;
            }
        }

        static MaskaTrasy ProbaNaMasce(Vector2 p, ref Wb w)
        {
            // World to pixel at 4 px per metre; with x0 = 86 and z0 = 38.5, the point (93,45) maps
            // to ix 28 and iz 26.
            int ix = Mathf.FloorToInt((p.x - w.x0) / Bok * Px);
            int iz = Mathf.FloorToInt((p.y - w.z0) / Bok * Px);
            if (ix < 0 || iz < 0 || ix >= Px || iz >= Px)
            {
                return MaskaTrasy.Poza;
            }
            Color32 k = w.pix[iz * Px + ix];
            // Green is checked first, so obstacles drawn in the second pass win over road.
            if (k.g > 127)
            {
                return MaskaTrasy.Przeszkoda;
            }
            return k.r > 127 ? MaskaTrasy.Jezdnia : MaskaTrasy.Brak;
        }

        // Łuk od -100° do 100° względem kierunku jazdy, 41 próbek: udział jezdni i przeszkód.
        static float ProcentyLuku(Vector2 srodekLuku, float r, out float przeszkody, ref Wb w)
        {
            // Samples outside the window count in the total but as neither road nor obstacle,
            // which lowers both ratios.
            int naJezdni = 0, wszystkie = 0, naPrzeszkodzie = 0;
            for (int i = 0; i <= 40; i++)
            {
                // i = 0 is -100°, i = 20 is straight ahead and i = 40 is +100°, in 5° steps.
                float kat = Mathf.Deg2Rad * (-100f + 200f * i / 40f);
                // Subtracting prawo means positive angles sweep to the left of the travel
                // direction.
                Vector2 kierunek = w.t * Mathf.Cos(kat) - w.prawo * Mathf.Sin(kat);
                MaskaTrasy m = ProbaNaMasce(srodekLuku + kierunek * r, ref w);
                wszystkie++;
                if (m == MaskaTrasy.Jezdnia) { naJezdni++; }
                else if (m == MaskaTrasy.Przeszkoda) { naPrzeszkodzie++; }
            }
            przeszkody = (float)naPrzeszkodzie / wszystkie;
            return (float)naJezdni / wszystkie;
        }

        static bool Mapa(float x0, float z0, float y, out Color32[] pix, out int narysowane)
        {
            pix = null;
            narysowane = 0;
            RenderTexture rt = null;
            Texture2D t = null;

            // The active target is saved and restored, including in finally, because ReadPixels
            // needs rt to be active.
            RenderTexture prev = RenderTexture.active;
            CommandBuffer cb = null;
            try
            {
                rt = RenderTexture.GetTemporary(Px, Px, 0, RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.sRGB);
                // Point filtering keeps each pixel a hard mask value without blending.
                rt.filterMode = FilterMode.Point;
                cb = new CommandBuffer { name = "LR nawrót mapa jezdni" };
                cb.SetRenderTarget(rt);

                // Clearing to transparent makes undrawn pixels read as Brak.
                cb.ClearRenderTarget(false, true, Color.clear);
                cb.SetGlobalVector(OknoId, new Vector4(x0, z0, 1f / Bok, y));
                // A box 400 m tall around the window culls renderers by their bounds before
                // drawing.
                var stref = new Bounds(new Vector3(x0 + Bok / 2, y, z0 + Bok / 2), new Vector3(Bok, 400, Bok));

                // All road submeshes are drawn before any obstacle submesh, so obstacles overwrite
                // road, and the loop index also selects the shader pass.
                for (int przebieg = 0; przebieg < 2; przebieg++)
                {
                    foreach (Wpis wpis in jezdnia)
                    {
                        if (wpis.przebieg != przebieg || wpis.r == null || !wpis.r.enabled) { continue; }

                        if (!wpis.r.bounds.Intersects(stref)) { continue; }
                        cb.DrawRenderer(wpis.r, mat, wpis.sub, przebieg);
                        if (przebieg == 0) { narysowane++; }
                    }
                }
                Graphics.ExecuteCommandBuffer(cb);

                // Created as linear and without mipmaps, so the bytes read back match what was
                // rendered.
                t = new Texture2D(Px, Px, TextureFormat.RGBA32, false, true);
                RenderTexture.active = rt;
                t.ReadPixels(new Rect(0, 0, Px, Px), 0, 0, false);
                RenderTexture.active = prev;
                pix = t.GetPixels32();
                // Fails when the readback has an unexpected size, so probes never index past the
                // array.
                return pix != null && pix.Length == Px * Px;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[nawrot] mapa jezdni: " + e.Message);
                return false;
            }
            finally
            {
                // The temporary texture, command buffer and readback texture are released on every
                // exit path.
                RenderTexture.active = prev;
                if (cb != null) { cb.Release(); }
                if (rt != null) { RenderTexture.ReleaseTemporary(rt); }
                if (t != null)
                {
                    if (Application.isPlaying) { UnityEngine.Object.Destroy(t); }
                    else { UnityEngine.Object.DestroyImmediate(t); }
                }
            }
        }
    }
}
