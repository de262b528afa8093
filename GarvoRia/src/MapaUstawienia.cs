/*
 * Holds one route's scene-stored settings in a serialized Dane object and shares them through a
 * static registry keyed by route id. Zamelduj reads the component from a WorldBootstrap object,
 * rejects data whose format is newer than FormatKodu, and stores the component under the data's
 * own route id, or the bootstrap's id if that is empty. Dla looks the id up and drops entries
 * whose component is gone. OnDestroy removes the entry only while it still points to this
 * instance. Zasob resolves each name-plus-asset pair, and Opis builds the one-line summary that
 * Zamelduj logs.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarvoRia
{
    /// <summary>
    /// Ustawienia trasy zapisane w scenie (niebo, widok, panorama, odbicia, światło,
    /// wydajność, słońce bazy, mgła, nachylenie), niesione razem z paczką trasy.
    /// <see cref="Zamelduj"/> na starcie trasy rejestruje je pod identyfikatorem trasy,
    /// <see cref="Dla"/> zwraca je innym skryptom. Ustawienia w nowszym formacie niż
    /// <see cref="FormatKodu"/> są pomijane — wtedy obowiązują tabele binarki.
    /// </summary>
    public class MapaUstawienia : MonoBehaviour
    {
        /// <summary>Format sekcji. Starsza gra ignoruje ustawienia z nowszym formatem i bierze tabele binarki.</summary>
        public const int FormatKodu = 1;

        /// <summary>
        /// Every shortcut property below reads through this object on each access, with no null
        /// check. Dla and Zamelduj both refuse a component whose dane is null.
        /// </summary>
        public Dane dane = new Dane();

        public NieboUst niebo => dane.niebo;
        public WidokUst widok => dane.widok;
        public WidokUst widokBezPanoramy => dane.widokBezPanoramy;
        public PanoramaUst panorama => dane.panorama;
        public OdbiciaUst odbicia => dane.odbicia;
        public SwiatloUst swiatlo => dane.swiatlo;
        public PerfUst perf => dane.perf;
        public SlonceBazyUst slonceBazy => dane.slonceBazy;
        public MglaUst mgla => dane.mgla;
        public NachylenieUst nachylenie => dane.nachylenie;

        [System.Serializable]
        public class NieboUst
        {
            /// <summary>
            /// When jest is false, the section counts as not filled in. Opis skips it in the
            /// summary.
            /// </summary>
            public bool jest;
            /// <summary>
            /// Each name-and-asset pair is resolved through Zasob. An asset from the bundle wins;
            /// otherwise the name is loaded from Resources.
            /// </summary>
            public string skyMat = "";
            public Material skyMatPaczka;
            public string flare = "";
            public LensFlareDataSRP flarePaczka;
            public float flareIntensity;
            public string volume = "";
            public VolumeProfile volumePaczka;
        }

        [System.Serializable]
        public class WidokUst
        {
            public bool jest;
            public float far;
            public float fogStart;
            public float fogEnd;
            public bool fogColorJest;
            public Color fogColor = Color.white;
        }

        [System.Serializable]
        public class PanoramaUst
        {
            public bool jest;
            /// <summary>zasięg kamery głównej przy dwóch kamerach (PanoramaPerRoute)</summary>
            [Tooltip("zasięg kamery głównej przy dwóch kamerach (PanoramaPerRoute)")]
            public float farGlownej;
        }

        [System.Serializable]
        public class OdbiciaUst
        {
            public bool jest;
            public Color skyTint = Color.white;
            public float skyExposure = 1f;
            public Color ambientMul = Color.white;
        }

        [System.Serializable]
        public class SwiatloUst
        {
            public bool jest;
            public float sunYaw;
            public float sunPitch;
            public float sunInt;
            public Color sunColor = Color.white;
            public float skyC;
            public int cascades;
            public int shadowRes;
            public Vector3 split4;
            public float shadowMul = 1f;
            public Color ambient = Color.white;
            public float ssaoInt;
            public float ssaoRad;
            public float ssaoFall;
            public float shafts;
            public string volume = "";
            public VolumeProfile volumePaczka;
        }

        [System.Serializable]
        public class PerfUst
        {
            public bool jest;
            public float shadow;
            public float billboard;
            public float treeDist;
            public float lodBias;
            public float grassDist;
            public float grassDens;
        }

        [System.Serializable]
        public class SlonceBazyUst
        {
            public bool jest;
            public float sunYaw;
            public float sunPitch = 38f;
            public bool obrotJest;
            public float skyRotation;
            public bool kolorJest;
            public Color sunColor = Color.white;
            public bool natezenieJest;
            public float sunIntensity = 1f;
        }

        [System.Serializable]
        public class MglaUst
        {
            public bool jest;
            [Tooltip("widoczność mglistego dnia w m; 0 = bez mgły")]
            public float widocznosc;
            public bool profilJest;
            public bool outAndBack;
            /// <summary>
            /// The arrays start empty rather than null, so a fresh instance can be iterated without
            /// a null check.
            /// </summary>
            public float[] km = new float[0];
            public bool noGap;
            public float veilK;
            public float kMin;
            public Color kolor;
            public bool ground;
            public float gapDepth;
            public float[] k = new float[0];
        }

        [System.Serializable]
        public class NachylenieUst
        {
            public bool jest;
            public float gain;
        }

        /// <summary>Ustawienia zarejestrowane dla trasy o tym identyfikatorze; null, gdy ich nie ma.</summary>
        public static MapaUstawienia Dla(string id)
        {
            // Returning early keeps a null key away from TryGetValue, which would throw
            // ArgumentNullException on it.
            if (string.IsNullOrEmpty(id)) return null;
            if (!rejestr.TryGetValue(id, out var m)) return null;
            // Unity's overloaded equality makes a destroyed component compare equal to null. Such
            // stale entries are removed on the first lookup after destruction.
            if (m == null || m.dane == null) { rejestr.Remove(id); return null; }
            return m;
        }

        /// <summary>
        /// The registry is static, so it survives scene changes. Each id holds one component, and a
        /// later Zamelduj for the same id replaces the earlier one.
        /// </summary>
        static readonly Dictionary<string, MapaUstawienia> rejestr = new Dictionary<string, MapaUstawienia>();

        /// <summary>Rejestruje ustawienia z komponentu na obiekcie startowym trasy pod identyfikatorem trasy. Ustawienia w nowszym formacie są pomijane.</summary>
        public static MapaUstawienia Zamelduj(WorldBootstrap bs)
        {
            if (bs == null) return null;
            var m = bs.GetComponent<MapaUstawienia>();
            if (m == null || m.dane == null) return null;
            // For example, dane.format 2 with FormatKodu 1 logs a warning and returns null without
            // registering anything.
            if (m.dane.format > FormatKodu)
            {
                Debug.LogWarning($"[mapa] {bs.routeId}: ustawienia w paczce w formacie {m.dane.format} > {FormatKodu} — biorę tabele binarki");
                return null;
            }
            // A non-empty id in the data wins. With dane.routeId "" and bs.routeId "A1", the key
            // is "A1".
            string id = string.IsNullOrEmpty(m.dane.routeId) ? bs.routeId : m.dane.routeId;
            if (string.IsNullOrEmpty(id)) return null;
            rejestr[id] = m;
            Debug.Log($"[mapa] {id}: ustawienia z paczki (format {m.dane.format}, zbudowano {m.dane.zbudowano}): " + m.dane.Opis());
            return m;
        }

        void OnDestroy()
        {
            // A component registered under the bootstrap's id has an empty dane.routeId, so it is
            // not removed here. Dla drops it later, once it compares equal to null.
            if (dane == null || string.IsNullOrEmpty(dane.routeId)) return;
            // Removing only a matching instance keeps a newer registration under the same id
            // intact.
            if (rejestr.TryGetValue(dane.routeId, out var m) && m == this) rejestr.Remove(dane.routeId);
        }

        /// <summary>Zasób: z paczki, a bez niej — wbudowany z <c>Resources</c> po nazwie.</summary>
        public static T Zasob<T>(T zPaczki, string nazwa) where T : Object
        {
            // This uses Unity null semantics, so a destroyed bundle asset also falls back to
            // Resources. An empty name returns null without calling Resources.Load.
            if (zPaczki != null) return zPaczki;
            return string.IsNullOrEmpty(nazwa) ? null : Resources.Load<T>(nazwa);
        }

        public string Opis()
        {
            if (dane == null) return "(puste)";
            return dane.Opis();
        }

        // ------------------------------------------------------------------

        [System.Serializable]
        public class Dane
        {
            /// <summary>
            /// A new Dane starts at the current format. A serialized scene keeps the value stored
            /// with it, which Zamelduj compares against FormatKodu.
            /// </summary>
            public int format = FormatKodu;
            public string routeId = "";
            [Tooltip("Wersja gry, którą zbudowano paczkę (PlayerSettings.bundleVersion edytora) — do logu")]
            public string zbudowano = "";

            public NieboUst niebo = new NieboUst();
            public WidokUst widok = new WidokUst();
            public WidokUst widokBezPanoramy = new WidokUst();
            public PanoramaUst panorama = new PanoramaUst();
            public OdbiciaUst odbicia = new OdbiciaUst();
            public SwiatloUst swiatlo = new SwiatloUst();
            public PerfUst perf = new PerfUst();
            public SlonceBazyUst slonceBazy = new SlonceBazyUst();
            public MglaUst mgla = new MglaUst();
            public NachylenieUst nachylenie = new NachylenieUst();

            public string Opis()
            {
                var sb = new StringBuilder();
                // Sections are appended in a fixed order, each followed by a space, and the
                // trailing space is trimmed at the end.
                if (niebo.jest) sb.Append("niebo ").Append(niebo.skyMat).Append(niebo.skyMatPaczka != null ? " (paczka)" : "").Append(' ');
                // F0 rounds to whole units. For example, far 1500.4, fogStart 200 and fogEnd 900
                // give "widok 1500/200/900".
                if (widok.jest) sb.Append($"widok {widok.far:F0}/{widok.fogStart:F0}/{widok.fogEnd:F0} ");
                if (widokBezPanoramy.jest) sb.Append("bez-panoramy ");
                if (panorama.jest) sb.Append($"panorama {panorama.farGlownej:F0} ");
                if (odbicia.jest) sb.Append("odbicia ");
                if (swiatlo.jest) sb.Append($"słońce {swiatlo.sunYaw:F0}/{swiatlo.sunPitch:F0} ").Append(swiatlo.volume).Append(swiatlo.volumePaczka != null ? " (paczka)" : "").Append(' ');
                if (perf.jest) sb.Append("perf ");
                if (slonceBazy.jest) sb.Append("słońce-bazy ");
                if (mgla.jest) sb.Append($"mgła {mgla.widocznosc:F0}{(mgla.profilJest ? " z profilem" : "")} ");
                if (nachylenie.jest) sb.Append($"nachylenie {nachylenie.gain:F1} ");
                // When no section has jest set, the text matches the null-dane case in
                // MapaUstawienia.Opis.
                return sb.Length == 0 ? "(puste)" : sb.ToString().Trim();
            }
        }
    }
}
