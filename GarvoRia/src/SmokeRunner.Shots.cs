using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarvoRia
{
    /// Tryby zrzutów: punkty sv, jazda, okno wzrostu, strój, jazda w grupie (pasy).
    public partial class SmokeRunner : MonoBehaviour
    {
        /// Jazda swobodna na trasie idx: wybór z czekaniem, HUD (start ponawiany co 4 s, do 40 s), bez ekranu logowania.
        IEnumerator JazdaNaTrasie(RouteManager rm, int idx)
        {
            var menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null) menu.UiFreeRide();
            yield return new WaitForSeconds(1.5f);
            yield return SelectWait(rm, idx, 60f);
            float tw = 0f, ponow = 4f;
            while (tw < 40f && (rm.hud == null || !rm.hud.gameObject.activeInHierarchy))
            {
                if (menu != null && tw >= ponow) { menu.UiFreeRide(); ponow += 4f; }
                tw += Time.deltaTime;
                yield return null;
            }
            // ekran logowania zasłoniłby zrzuty
            var gate = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (gate != null && gate.loginRoot != null && gate.loginRoot.activeSelf) gate.loginRoot.SetActive(false);
        }

        /// Indeks trasy o danym id; nieznana → pierwsza z listy (jak lookshot).
        static int TrasaLubPierwsza(RouteManager rm, string id, string tag)
        {
            int i = rm.routeIds != null ? Array.IndexOf(rm.routeIds, id) : -1;
            if (i < 0) Debug.LogWarning("[" + tag + "] nie ma trasy '" + id + "', jadę pierwszą z listy");
            return Mathf.Max(0, i);
        }

        IEnumerator Zrzut(string nazwa, string tag)
        {
            string png = Path.Combine(Application.persistentDataPath, nazwa + ".png");
            ScreenCapture.CaptureScreenshot(png);
            Debug.Log("[" + tag + "] zrzut -> " + png);
            yield return new WaitForSeconds(0.5f);
        }

        /// Punkty z pliku svFile (domyślnie sv-&lt;trasa&gt;.txt w persistentDataPath) na trasie svRouteId:
        /// kamera w punkcie (km, wysokość nad osią, yaw/pitch w świecie, FOV), liczba widocznych rendererów
        /// obiektu o nazwie punktu, zdjęcie sv-&lt;trasa&gt;-&lt;nazwa&gt;.png.
        IEnumerator SvShotsRoutine()
        {
            yield return new WaitForSeconds(3f);
            string plik = !string.IsNullOrEmpty(svFile) ? svFile : Path.Combine(Application.persistentDataPath, "sv-" + svRouteId + ".txt");
            var rm = FindFirstObjectByType<RouteManager>();
            int idx = rm != null && rm.routeIds != null ? Array.IndexOf(rm.routeIds, svRouteId) : -1;
            if (idx < 0 || !File.Exists(plik)) { Debug.LogError("[sv] brak trasy '" + svRouteId + "' albo pliku " + plik); Application.Quit(1); yield break; }
            List<SvShot> shots = ReadSvShots(plik);
            yield return JazdaNaTrasie(rm, idx);
            RoadPath path = rm.CurrentPath;
            RiderController rider = rm.rider;
            Camera cam = rm.cameraRig != null ? rm.cameraRig.GetComponent<Camera>() : Camera.main;
            if (path == null || cam == null) { Debug.LogError("[sv] brak trasy/kamery"); Application.Quit(1); yield break; }
            path.Build();
            // kamera i rider ustawiani ręcznie
            if (rider != null) rider.enabled = false;
            if (rm.cameraRig != null) rm.cameraRig.enabled = false;
            foreach (SvShot sp in shots)
            {
                float d = Mathf.Clamp(sp.km * 1000f, 0f, path.TotalLength);
                path.Sample(d, out Vector3 pos, out Quaternion rot);
                if (rider != null) { rider.transform.position = pos + Vector3.up * rider.rideHeight; rider.transform.rotation = rot; }
                GarvoRiaMgla.ObserverD = d;
                GarvoRiaMgla.Settle();
                cam.transform.SetPositionAndRotation(pos + Vector3.up * sp.h, Quaternion.Euler(-sp.pitch, sp.yaw, 0f));
                cam.fieldOfView = sp.fov;
                // czas na doładowanie świata przed zdjęciem
                yield return new WaitForSeconds(1.2f);
                int n = SvCountVisible(cam, sp.name, out float bliz, out float dal);
                Debug.Log(n < 0 ? $"[sv] {sp.name} km {sp.km:F3}: obiektu nie ma w scenie"
                                : $"[sv] {sp.name} km {sp.km:F3}: widocznych rendererów {n}, {bliz:F0}–{dal:F0} m");
                yield return Zrzut("sv-" + svRouteId + "-" + sp.name, "sv");
            }
            Debug.Log($"[sv] koniec: {shots.Count} punktów z {plik}");
            Application.Quit(shots.Count > 0 ? 0 : 1);
        }

        /// Zrzut jazdy: 8 s jazdy (napęd dev) na pierwszej trasie, potem wariant z -garvoria-shotride:
        /// "pauza", "sygnal" (utrata sygnału), "wykres" (wykres mocy na 14 min); nazwa shot-jazda[-wariant].png.
        IEnumerator RideShotRoutine()
        {
            yield return new WaitForSeconds(3f);
            var rm = FindFirstObjectByType<RouteManager>();
            if (rm == null) { Debug.LogError("[shotride] brak RouteManagera"); Application.Quit(1); yield break; }
            yield return JazdaNaTrasie(rm, 0);
            var rider = rm.rider;
            if (rider == null || rm.hud == null || rm.CurrentPath == null) { Debug.LogError("[shotride] brak ridera/HUD/trasy"); Application.Quit(1); yield break; }
            // rowerzysta rusza dopiero po zbudowaniu osi
            rm.CurrentPath.Build();
            rider.enabled = true;
            rider.SetDevDrive(true);
            rider.SetDevThrottle(40);
            yield return new WaitForSeconds(8f);
            if (shotVariant == "pauza") rm.hud.DebugShowPause(true, "manual");
            else if (shotVariant == "sygnal") rm.hud.DebugShowSignalLost(true);
            else if (shotVariant == "wykres")
            {
                var graf = FindFirstObjectByType<LiveGraph>(FindObjectsInactive.Include);
                if (graf != null) graf.DebugDemo(); else Debug.LogError("[shotride] brak LiveGraph");
            }
            yield return new WaitForSeconds(1f);
            Debug.Log($"[shotride] {rider.VisualDistance:F0} m, {rider.SmoothSpeed * 3.6f:F1} km/h, wariant '{shotVariant}'");
            yield return Zrzut("shot-jazda" + (shotVariant == "" ? "" : "-" + shotVariant), "shotride");
            rider.SetDevDrive(false);
            Application.Quit(0);
        }

        /// Okno zgody na wzrost (WzrostGate): krok wpisu i krok potwierdzenia „TO TWÓJ WZROST?”,
        /// bez zatwierdzenia (nic nie idzie na konto); wzrost z -garvoria-wzrost, domyślnie 178 cm.
        IEnumerator ZgodaShotRoutine()
        {
            yield return new WaitForSeconds(3f);
            var bridge = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            var gate = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (gate != null && gate.loginRoot != null && gate.loginRoot.activeSelf) gate.loginRoot.SetActive(false);
            int cm = Mathf.RoundToInt(ArgFloat(Environment.GetCommandLineArgs(), "-garvoria-wzrost", 178f));
            var okno = WzrostGate.Show(bridge, () => Debug.Log("[zgodashot] okno zamknięte z zapisem"));
            yield return new WaitForSeconds(1f);
            yield return Zrzut("zgoda-1-wzrost", "zgodashot");
            okno.DebugEnter(cm);
            yield return new WaitForSeconds(1f);
            yield return Zrzut("zgoda-2-potwierdzenie", "zgodashot");
            WzrostGate.CloseAll();
            yield return new WaitForSeconds(0.5f);
            Application.Quit(0);
        }

        /// Strój bohatera z -garvoria-garderoba / -garvoria-kaskksztalt: bliska kamera w jeździe, bez HUD,
        /// strojshot.png; poprzednie ustawienia garderoby wracają na końcu.
        IEnumerator StrojShotRoutine()
        {
            yield return new WaitForSeconds(3f);
            var rm = FindFirstObjectByType<RouteManager>();
            if (rm == null) { Debug.LogError("[strojshot] brak RouteManagera"); Application.Quit(1); yield break; }
            GarderobaNaZrzut();
            KaskNaZrzut();
            yield return JazdaNaTrasie(rm, 0);
            if (rm.hud != null) rm.hud.gameObject.SetActive(false);
            if (rm.cameraRig != null) rm.cameraRig.SetMode(CameraRig.Mode.Bliska);
            yield return new WaitForSeconds(2f);
            yield return Zrzut("strojshot", "strojshot");
            GarderobaPoZrzucie();
            Application.Quit(0);
        }

        /// Jazda w grupie 8 rywali wokół bohatera na trasie pasShotRoute przez 25 s: rywale mijają się
        /// (różne prędkości), RemoteRiders loguje ruchy w bok co 10 s ([pas]); zrzuty po 8 s i na końcu.
        IEnumerator PasShotRoutine()
        {
            yield return new WaitForSeconds(3f);
            var rm = FindFirstObjectByType<RouteManager>();
            var br = FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
            if (rm == null || br == null) { Debug.LogError("[pas] brak RouteManagera/mostka"); Application.Quit(1); yield break; }
            yield return JazdaNaTrasie(rm, TrasaLubPierwsza(rm, pasShotRoute, "pas"));
            var rider = rm.rider;
            if (rider == null || rm.CurrentPath == null) { Debug.LogError("[pas] brak ridera/trasy"); Application.Quit(1); yield break; }
            rm.CurrentPath.Build();
            rider.enabled = true;
            rider.SetDevDrive(true);
            rider.SetDevThrottle(35);
            // rywale od 6 m za do 10 m przed bohaterem, prędkości ±2 km/h względem niego
            var grupa = new List<ReelRival>();
            for (int i = 0; i < 8; i++)
                grupa.Add(new ReelRival { id = 901 + i, name = "PAS " + (i + 1), suit = "", dd = -6f + i * 2.2f, dv = (i % 2 == 0 ? 1f : -1f) * (0.5f + i * 0.2f), wkg = 3.2f, kobieta = i % 3 == 0 });
            br.InjectLocal(ReelLooksJson(grupa));
            float t = 0f;
            bool pierwszy = false;
            while (t < 25f)
            {
                br.InjectLocal(ReelWorldJson(grupa, rider.VisualDistance, rider.SmoothSpeed, t));
                if (!pierwszy && t > 8f) { pierwszy = true; yield return Zrzut("passhot-" + rm.SelectedId + "-1", "pas"); }
                t += 0.1f;
                yield return new WaitForSeconds(0.1f);
            }
            Debug.Log($"[pas] koniec: {grupa.Count} rywali, gracz {rider.VisualDistance:F0} m");
            yield return Zrzut("passhot-" + rm.SelectedId + "-2", "pas");
            rider.SetDevDrive(false);
            Application.Quit(0);
        }
    }
}
