using GarvoRia.Core;
using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Mgła trasy z ustawień mapy (MapaUstawienia.MglaUst): widoczność mglistego dnia, profil gęstości
    /// wzdłuż trasy (km → k), prześwity i dolna granica kMin; liczona przez MglaProfil od pozycji
    /// zawodnika (albo obserwatora ObserverD) i wygładzana w czasie.
    /// </summary>
    public static class GarvoRiaMgla
    {
        /// <summary>Dystans trasy, od którego liczyć mgłę; NaN = pozycja zawodnika.</summary>
        public static float ObserverD = float.NaN;

        public static bool Active { get; private set; }

        static RiderController rider;
        static WorldBootstrap swiat;
        static MapaUstawienia.MglaUst ust;
        static float widokCzysty = 5000f, k = -1f, cel, widok, dOst, szukajPo;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start0()
        {
            var go = new GameObject("GarvoRiaMgla");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Zegar>();
        }

        sealed class Zegar : MonoBehaviour
        {
            void LateUpdate() { Krok(Time.unscaledDeltaTime, false); }
        }

        /// <summary>Od razu stan docelowy, bez wygładzania.</summary>
        public static void Settle() { Krok(0f, true); }

        public static string StateLine()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "mgła {0}: k {1:F2} (cel {2:F2}), widoczność {3:F0} m z {4:F0}, d {5:F0} m",
                swiat != null ? swiat.routeId : "-", k, cel, widok, widokCzysty, dOst);
        }

        static void Krok(float dt, bool odRazu)
        {
            if ((rider == null || swiat == null) && Time.unscaledTime >= szukajPo)
            {
                szukajPo = Time.unscaledTime + 1f;
                rider = Object.FindFirstObjectByType<RiderController>();
                var nowy = Swiat(rider);
                if (nowy != swiat) { swiat = nowy; Wczytaj(); }
            }
            else if (swiat != null && rider != null && swiat.roadPath != rider.path)
            {
                swiat = Swiat(rider); Wczytaj();
            }
            Active = ust != null && ust.jest && ust.widocznosc > 0f && rider != null && rider.path != null;
            if (!Active) return;

            RoadPath p = rider.path;
            dOst = float.IsNaN(ObserverD) ? rider.VisualDistance : ObserverD;
            float dl = p.LoopLength > 1f ? p.LoopLength : p.TotalLength;
            float s = MglaProfil.SClimb(dOst, dl, ust.outAndBack);
            float kTrasy = 1f;
            if (ust.profilJest && ust.km != null)
            {
                var sM = new float[ust.km.Length];
                for (int i = 0; i < sM.Length; i++) sM[i] = ust.km[i] * 1000f;
                kTrasy = MglaProfil.K(sM, ust.k, s);
            }
            // Prześwity: szum wzdłuż trasy (okres ok. 700 m) rozrzedza mgłę o gapDepth.
            float gap = ust.noGap ? 0f : MglaProfil.Gap(Mathf.PerlinNoise(s / 700f, 0.37f), 0.55f, 0.8f);
            cel = Mathf.Max(ust.kMin, MglaProfil.Effective(kTrasy, gap, ust.gapDepth));
            k = k < 0f || odRazu ? cel : Mathf.MoveTowards(k, cel, dt * 0.08f);
            widok = MglaProfil.LerpLog(widokCzysty, ust.widocznosc, k);

            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = widok * 0.05f;
            RenderSettings.fogEndDistance = widok;
            if (ust.kolor.a > 0f) RenderSettings.fogColor = ust.kolor;
        }

        static WorldBootstrap Swiat(RiderController r)
        {
            if (r == null) return null;
            foreach (var bs in Object.FindObjectsByType<WorldBootstrap>(FindObjectsSortMode.None))
                if (bs != null && bs.roadPath == r.path) return bs;
            return null;
        }

        static void Wczytaj()
        {
            ust = null; k = -1f; widokCzysty = 5000f;
            if (swiat == null) return;
            var m = MapaUstawienia.Dla(swiat.routeId) ?? MapaUstawienia.Zamelduj(swiat);
            if (m == null || m.dane == null) return;
            ust = m.dane.mgla;
            var w = m.dane.widok;
            if (w != null && w.jest && w.fogEnd > 0f) widokCzysty = w.fogEnd;
        }
    }
}
