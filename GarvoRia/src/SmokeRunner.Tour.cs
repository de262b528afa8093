/*
 * Runs headless automated checks and a screenshot tour, and builds the JSON and HUD state that a
 * recorded fly-through needs. DevTestRoutine and TourRoutine start the same way: they open free
 * ride from the main menu, select a route through SelectWait and wait up to 40 s for the riding
 * HUD, clicking Start again every 4 s. They then hide the login panel, do their work and end the
 * process with Application.Quit, so their results are the exit code, log lines and PNG files in
 * persistentDataPath. The helpers build the rivals' appearance and position messages, fill the
 * free-ride panel's km splits through reflection, test whether companions ride ahead, and read and
 * measure viewpoint shot lists.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace GarvoRia
{
    public partial class SmokeRunner : MonoBehaviour
    {
        // ---------------- Tryb toura (headless fly-through) ----------------

        /// <summary>Wygląd rywala jako "klucz=wartość,klucz=wartość". Na wejściu tylko znaki bezpieczne:
        /// wartość leci do wiadomości JSON, więc cudzysłów/nawias by ją złamał.</summary>
        private static Dictionary<string, string> ReelWyglad(string pole)
        {
            // Parses a list such as "kask=road, skora=2" into {kask: road, skora: 2}. Keys are
            // trimmed and lower-cased, and a repeated key keeps its last value.
            Dictionary<string, string> w = new Dictionary<string, string>();
            foreach (string para in pole.Split(','))
            {
                // The split limit of 2 keeps any later '=' inside the value. That value then fails
                // the character check below and the pair is dropped.
                string[] t = para.Split(new char[] { '=' }, 2);
                // A fragment with no '=' (for example "rower") is skipped without a warning.
                if (t.Length != 2) continue;
                string k = t[0].Trim().ToLowerInvariant();
                string v = t[1].Trim();
                // The pattern uses '*', so an empty value such as "kask=" is accepted and stored
                // as "".
                if (k == "" || !Regex.IsMatch(v, @"^[A-Za-z0-9:_-]*$"))
                {
                    Debug.LogWarning("[reel] wygląd rywala: pomijam " + para);
                    continue;
                }
                w[k] = v;
            }
            return w;
        }

        /// <summary>
        /// Builds one "looks" message covering every rival, then returns it as an escaped string
        /// inside a "worldmsg" envelope.
        /// </summary>
        private string ReelLooksJson(List<ReelRival> rivals)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"type\":\"looks\",\"looks\":[");
            for (int i = 0; i < rivals.Count; i++)
            {
                ReelRival r = rivals[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(r.id).Append(",\"look\":{");
                string suitF;
                // The suit entry is written only when r.suit is found in ReelSuits. The entry
                // holds two parts separated by '|': the first becomes "remote:<name>" and the
                // second becomes suitUrl.
                if (ReelSuits.TryGetValue(r.suit, out suitF))
                {
                    string[] nu = suitF.Split('|');
                    sb.Append("\"suit\":\"remote:").Append(nu[0]).Append("\",\"suitUrl\":\"")
                      .Append(nu[1]).Append("\",");   // stałe z kodu
                }
                // With reelSkora negative, the tint comes from the id. For example, id 902 gives
                // 902 % 4 = 2. The helmet value next to it is "road" for even ids and "tt" for odd
                // ones.
                sb.Append("\"skin\":\"tint:").Append(r.W("skora", reelSkora >= 0 ? reelSkora.ToString() : (r.id % 4).ToString()))
                  .Append("\",\"helmet\":\"").Append(r.W("kask", r.id % 2 == 0 ? "road" : "tt")).Append('"');
                string bik = r.W("rower", "");
                // A bike key is written only when the rival's appearance gives a non-empty value.
                if (bik != "") sb.Append(",\"bike\":\"").Append(bik).Append('"');
                if (r.kobieta) sb.Append(",\"plec\":\"K\"");   // na rowerze i w biegu
                if (r.run)
                {
                    // Each item is picked from the id offset. For ix = 1 the indices are okulary
                    // (1+1) % len, glowa (1*3+1) % len and buty (1*2+1) % len, each modulo its own
                    // array length, so neighbouring runners get different kit.
                    int ix = r.id - 901;
                    sb.Append(",\"sport\":\"run\",\"okulary\":\"")
                      .Append(r.W("okulary", BiegGarderoba.Okulary[(ix + 1) % BiegGarderoba.Okulary.Length].id))
                      .Append("\",\"glowa\":\"").Append(r.W("glowa", BiegGarderoba.Glowa[(ix * 3 + 1) % BiegGarderoba.Glowa.Length].id))
                      .Append("\",\"buty\":\"").Append(r.W("buty", BiegGarderoba.Buty[(ix * 2 + 1) % BiegGarderoba.Buty.Length].id)).Append('"');
                }
                else if (r.wyg != null && r.wyg.ContainsKey("okulary"))
                {
                    sb.Append(",\"okulary\":\"").Append(r.W("okulary", "")).Append('"');
                }
                sb.Append("}}");
            }
            sb.Append("]}");
            string msg = sb.ToString();
            // Backslashes are escaped before quotes. In the other order, the backslashes added for
            // the quotes would be doubled as well.
            return "{\"type\":\"worldmsg\",\"json\":\"" + msg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
        }

        /// <summary>
        /// Returns a "world" message for the rivals, placed relative to the base distance d (m) and
        /// speed v (m/s) after tSeg seconds.
        /// </summary>
        private string ReelWorldJson(List<ReelRival> rivals, float d, float v, float tSeg)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"type\":\"world\",\"riders\":[");
            for (int i = 0; i < rivals.Count; i++)
            {
                ReelRival r = rivals[i];
                // r.dv is in km/h and is converted to m/s; the result is floored at 1 m/s. For
                // example, v = 9, dv = 7.2 gives 11 m/s, and v = 1, dv = -18 gives 1.
                float v2 = Mathf.Max(1f, v + r.dv / 3.6f);
                // The distance adds the fixed gap dd plus the gain from the speed difference over
                // tSeg. For example, dv = 7.2 and tSeg = 10 add 20 m.
                float d2 = d + r.dd + r.dv / 3.6f * tSeg;
                if (i > 0) sb.Append(',');
                // Quotes are removed from the name so it cannot close the JSON string. Numbers are
                // formatted with the invariant culture so the decimal separator is always '.'.
                sb.Append("{\"id\":").Append(r.id).Append(",\"userId\":0,\"name\":\"").Append(r.name.Replace("\"", ""))
                  .Append("\",\"d\":").Append(d2.ToString("F1", inv))
                  .Append(",\"v\":").Append(v2.ToString("F2", inv))
                  .Append(",\"power\":").Append((r.wkg * 72f).ToString("F0", inv))
                  .Append(",\"wkg\":").Append(r.wkg.ToString("F1", inv))
                  .Append(",\"cadence\":").Append((r.run ? 164 + (r.id % 9) : 86 + (r.id % 7)).ToString(inv))
                  .Append(r.run ? ",\"sport\":\"run\"" : "")   // bieg: tempo, nie wat
                  .Append('}');
            }
            // total = rywale + my: inaczej lista rankingowa liczy tylko rywali
            sb.Append("],\"total\":").Append(rivals.Count + 1).Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Packs a split as (km index, speed in km/h, seconds per km). For example, 12 km/h gives
        /// 3600 / 12 = 300 s. Flooring the speed at 1 avoids dividing by zero.
        /// </summary>
        private static Vector3 BiegSplit(int k, float kmh)
        {
            return new Vector3(k, kmh, 3600f / Mathf.Max(kmh, 1f));
        }

        /// <summary>
        /// Writes the free-ride panel's private split fields through reflection, as if the rider
        /// had already covered d metres in tRide seconds. Any field or method that is not found is
        /// skipped by the ?. calls.
        /// </summary>
        private void ReelPrefillSplits(float d, float tRide, float vRef = 9.2f)
        {
            // Without the panel nothing is changed. Inactive objects are included so the panel is
            // found even while it is hidden.
            var hud = FindFirstObjectByType<FreeRidePanelHud>(FindObjectsInactive.Include);
            if (hud == null) return;
            BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var t = typeof(FreeRidePanelHud);
            // Only whole kilometres get splits. For d = 5400, km = 5; for d < 1000, km = 0 and the
            // list stays empty.
            int km = Mathf.FloorToInt(d / 1000f);
            var splits = t.GetField("splits", f)?.GetValue(hud) as List<Vector3>;
            if (splits != null)
            {
                splits.Clear();
                System.Random rk = new System.Random(km * 7919 + 17);  // stałe ziarno = przy tym samym km te same splity
                // Each split is inserted at index 0, so the newest km comes first. In run mode the
                // speed is vRef * 3.6 ± 0.3 km/h (33.12 ± 0.3 for the default vRef). In ride mode
                // the speed is 33.5–36.7 km/h and the third value is power, reelWatts ± 6 W.
                for (int i = 1; i <= km; i++)
                    splits.Insert(0, reelSport == "run"
                        ? BiegSplit(i, vRef * 3.6f - 0.3f + (float)rk.NextDouble() * 0.6f)
                        : new Vector3(i, 33.5f + (float)rk.NextDouble() * 3.2f, reelWatts - 6f + (float)rk.NextDouble() * 12f));
                var rows = t.GetField("splitRows", f)?.GetValue(hud) as System.Array;
                // Oldest splits beyond the number of display rows are removed from the end, which
                // keeps the newest ones.
                if (rows != null && splits.Count > rows.Length) splits.RemoveRange(rows.Length, splits.Count - rows.Length);
            }
            t.GetField("lastKmIdx", f)?.SetValue(hud, km);
            // For d = 5400, tRide = 600 and vRef = 9.2, the 400 m already ridden into the current
            // km took 400 / 9.2 ≈ 43.5 s, so kmStartT ≈ 556.5.
            t.GetField("kmStartT", f)?.SetValue(hud, tRide - (d - km * 1000f) / vRef);  // słupek = ostatni km dokładnie wg vRef
            t.GetField("kmPwSum", f)?.SetValue(hud, 0f);
            t.GetField("kmDt", f)?.SetValue(hud, 0f);
            t.GetField("lastT", f)?.SetValue(hud, tRide);          // bez skoku dt na pierwszej ramce
            // The power sum is set so that sumPwrDt / sumDt equals reelWatts.
            t.GetField("sumPwrDt", f)?.SetValue(hud, reelWatts * tRide); // średnia moc od startu
            t.GetField("sumDt", f)?.SetValue(hud, tRide);
            t.GetMethod("RenderSplits", f)?.Invoke(hud, null);
        }

        /// <summary>
        /// Returns true when at least two companions are between 1 m and 14 m ahead of the rider.
        /// With no NPCs or no rider it also returns true. For example, companions at +3 m, +8 m and
        /// -5 m give c = 2, so the result is true.
        /// </summary>
        private static bool GroupAhead(NpcRiders npcs, RiderController rider)
        {
            if (npcs == null || rider == null) return true;
            NpcRiders.RiderSnapshot[] sh; int n = npcs.FillShared(out sh), c = 0;
            for (int i = 0; i < n; i++)
            {
                float ahead = sh[i].d - rider.VisualDistance;
                if (sh[i].companion && ahead > 1f && ahead < 14f) c++;
            }
            return c >= 2;   // tył nie liczy się do grupy
        }

        // Test trybu dev drive: gaz 60 przez 8 s, potem gaz 0 i wyłączenie; sprawdza checkbox,
        // przejechany dystans, zatrzymanie i obrót kół.
        private IEnumerator DevTestRoutine()
        {
            // Gives the scene time to load before the menu is looked up.
            yield return new WaitForSeconds(3f);
            RouteManager rm = FindFirstObjectByType<RouteManager>();
            if (rm == null) { Debug.LogError("[devtest] brak RouteManagera"); Application.Quit(1); yield break; }
            MainMenuController menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null) menu.UiFreeRide();
            yield return new WaitForSeconds(1.5f);
            // The route index is clamped to the route list. With routeIds null the upper bound is
            // 1 - 1 = 0, so index 0 is used.
            int idx = Mathf.Clamp(tourRoute, 0, (rm.routeIds?.Length ?? 1) - 1);
            yield return SelectWait(rm, idx, 60f);
            // Czekamy na HUD jazdy, ponawiając Start co 4 s.
            float twait = 0, nextClick = 4f;
            while (twait < 40f && (rm.hud == null || !rm.hud.gameObject.activeInHierarchy))
            {
                if (menu != null && twait >= nextClick) { menu.UiFreeRide(); nextClick += 4f; }
                twait += Time.deltaTime;
                yield return null;
            }
            LoginGate gate = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            // The login panel is hidden only if it is currently shown.
            if (gate != null && gate.loginRoot != null && gate.loginRoot.activeSelf) gate.loginRoot.SetActive(false);
            yield return new WaitForSeconds(2.5f);
            RiderController rider = rm.rider;
            HudV3Controller hud = rm.hud;
            var dev = hud != null ? hud.GetComponent<DevDriveHud>() : null;
            if (rider == null || dev == null)
            {
                Debug.LogError("[devtest] BLAD — rider " + (rider != null) + " / DevDriveHud " + (dev != null) + " (tryb DEV? GarvoRiaDev.IsDev=" + GarvoRiaDev.IsDev + ")");
                Application.Quit(1); yield break;
            }
            // checkbox musi istnieć
            bool toggleOk = hud.transform.Find("GearPanel/DevDriveToggle") != null || FindAny("DevDriveToggle") != null;
            float d0 = rider.VisualDistance;
            dev.SetActive(true);
            dev.Step(60);
            yield return new WaitForSeconds(8);
            float d1 = rider.VisualDistance, v1 = rider.SmoothSpeed * 3.6f;
            // Interpolation uses the current culture, so a decimal comma is replaced to keep names
            // such as "devtest-0-km1.2.png".
            string shot = Path.Combine(Application.persistentDataPath, $"devtest-{idx}-km{d1/1000f:F1}.png".Replace(',', '.'));
            ScreenCapture.CaptureScreenshot(shot);
            yield return new WaitForSeconds(0.5f);
            // Koła w ruchu: suma obrotu przedniego koła (wheels[0]) w 30 klatkach musi przekroczyć 90°.
            BikeSync cyc = rider.GetComponentInChildren<BikeSync>();
            Transform wheelT = (cyc != null && cyc.wheels != null && cyc.wheels.Length > 0) ? cyc.wheels[0] : null;
            float spin = 0f;
            if (wheelT != null)
            {
                Quaternion qPrev = wheelT.localRotation;
                // Sums the angle between consecutive frames. A sum above 90° over 30 frames counts
                // as spinning wheels.
                for (int wf = 0; wf < 30; wf++)
                {
                    yield return null;
                    spin += Quaternion.Angle(qPrev, wheelT.localRotation);
                    qPrev = wheelT.localRotation;
                }
            }
            // A missing BikeSync or wheel does not fail the test; the measurement is only logged
            // as skipped.
            bool wheelsOk = wheelT == null || spin > 90f;
            Debug.Log(wheelT == null
                ? "[devtest] kola: BRAK BikeSync/wheels — pomiar pominiety"
                : $"[devtest] kola: {spin:F0} st. obrotu w 30 klatek przy {rider.SmoothSpeed*3.6f:F0} km/h " + (wheelsOk ? "OK" : "BLAD — KOLA STOJA"));
            dev.Step(-60);
            yield return new WaitForSeconds(3f);
            float d2 = rider.VisualDistance, v2 = rider.SmoothSpeed * 3.6f;
            dev.SetActive(false);     // wyjście jak checkbox
            yield return new WaitForSeconds(0.5f);
            // The stopping tolerance is the distance covered in about 2.5 s at the speed measured
            // under throttle, with a minimum of 25 m. At 36 km/h that is 10 m/s × 2.5 = 25 m; at
            // 54 km/h it is 37.5 m.
            float stop = Mathf.Max(25f, v1 / 3.6f * 2.5f);       // horyzont zatrzymania ~2,5 s + zapas
            bool drove = (d1 - d0) > 50f;
            // Stopped means below 2 km/h after 3 s at zero throttle, having rolled less than the
            // tolerance.
            bool stopped = v2 < 2f && Mathf.Abs(d2 - d1) < stop;
            Debug.Log($"[devtest] checkbox={toggleOk} gaz60: {d1-d0:F0} m w 8 s ({v1:F1} km/h) " +
                      $"| gaz0: v={v2:F1} km/h, +{d2-d1:F0} m (tol {stop:F0}) | DevDrive po OFF={rider.DevDrive} | zrzut {shot}  " +
                      (toggleOk && drove && stopped && !rider.DevDrive && wheelsOk ? "OK" : "BLAD"));
            // The exit code is 0 only when every check passes: the toggle exists, more than 50 m
            // were driven, the rider stopped, dev drive is off after the switch and the wheels
            // turned. Otherwise it is 1.
            Application.Quit(toggleOk && drove && stopped && !rider.DevDrive && wheelsOk ? 0 : 1);
        }

        // ---- Tour: zdjęcia w 8 punktach trasy (lub odcinka tourKm0..tourKm1) --------------------------
        private IEnumerator TourRoutine()
        {
            yield return new WaitForSeconds(3f);
            RouteManager rm = FindFirstObjectByType<RouteManager>();
            if (rm == null) { Debug.LogError("[tour] brak RouteManagera"); Application.Quit(1); yield break; }
            MainMenuController menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (menu != null) menu.UiFreeRide();
            yield return new WaitForSeconds(1.5f);
            int idx = Mathf.Clamp(tourRoute, 0, (rm.routeIds?.Length ?? 1) - 1);
            // A non-empty tourRouteId overrides the tourRoute index. An unknown id ends the run
            // with exit code 1.
            if (!string.IsNullOrEmpty(tourRouteId) && rm.routeIds != null)
            {
                int hit = System.Array.IndexOf(rm.routeIds, tourRouteId);
                if (hit < 0) { Debug.LogError("[tour] brak trasy '" + tourRouteId + "'"); Application.Quit(1); yield break; }
                idx = hit;
            }
            yield return SelectWait(rm, idx, 60f);
            // Czekamy na HUD jazdy, ponawiając Start co 4 s.
            float twait = 0f, nextClick = 4f;
            while (twait < 40f && (rm.hud == null || !rm.hud.gameObject.activeInHierarchy))
            {
                if (menu != null && twait >= nextClick) { menu.UiFreeRide(); nextClick += 4f; }
                twait += Time.deltaTime;
                yield return null;
            }
            LoginGate gate = FindFirstObjectByType<LoginGate>(FindObjectsInactive.Include);
            if (gate != null && gate.loginRoot != null && gate.loginRoot.activeSelf) gate.loginRoot.SetActive(false);
            // The rig component is disabled only in look-at mode; the camera transform is then set
            // by hand in the loop.
            if (!string.IsNullOrEmpty(tourLookAt) && rm.cameraRig != null) rm.cameraRig.enabled = false;
            yield return new WaitForSeconds(2.5f);
            RiderController rider = rm.rider;
            RoadPath path = rm.CurrentPath;
            if (rider == null || path == null) { Debug.LogError("[tour] brak ridera/trasy"); Application.Quit(1); yield break; }
            // The path is built before TotalLength and Sample are read below.
            path.Build();
            rider.enabled = false;  // rider stoi, ustawiamy go ręcznie
            float len = path.TotalLength;
            // When there is no name for the index, the label falls back to "#<index>".
            string rname = rm.routeNames != null && idx < rm.routeNames.Length ? rm.routeNames[idx] : "#" + idx;
            Debug.Log($"[tour] {rname}: {len/1000f:F2} km");
            // gasimy nakładki oczekiwania i pauzy
            HudV3Controller hud = rm.hud;
            if (hud != null)
            {
                if (hud.waitingOverlay != null) hud.waitingOverlay.SetActive(false);  // gasimy waitingOverlay
                if (hud.pauseOverlay != null) hud.pauseOverlay.SetActive(false);
            }
            MinimapHud mini = FindFirstObjectByType<MinimapHud>(FindObjectsInactive.Include);
            // zoom minimapy przywracany po serii zdjęć
            int zoomWas = PlayerPrefs.GetInt("bramevel.minimap.zoom", 1);
            // Eight fractions of the route length. The ends are kept just inside the route (0.2 %
            // and 99.5 %).
            float[] frac = { 0.002f, 0.06f, 0.16f, 0.30f, 0.50f, 0.70f, 0.86f, 0.995f };
            bool slice = tourKm0 >= 0f && tourKm1 > tourKm0;  // odcinek km0..km1 zamiast całej trasy
            for (int k = 0; k < frac.Length; k++)
            {
                if (mini != null)
                    if (k == 3 || k == 6) mini.UiCycleZoom();   // zmiana zoomu minimapy w trakcie serii
                // In slice mode the 8 shots are evenly spaced from km0 to km1, clamped to the
                // route. For example, km0 = 2 and km1 = 9 give 2, 3, …, 9 km.
                float d = slice
                    ? Mathf.Clamp(tourKm0 * 1000f + (tourKm1 - tourKm0) * 1000f * k / (frac.Length - 1), 0f, len)
                    : len * frac[k];
                path.Sample(d, out Vector3 pos, out Quaternion rot);
                // The rider is placed rideHeight above the sampled road point and given the road's
                // heading.
                rider.transform.position = pos + UnityEngine.Vector3.up * rider.rideHeight;
                rider.transform.rotation = rot;
                GarvoRiaMgla.ObserverD = d;   // mgła liczona od pozycji obserwatora
                GarvoRiaMgla.Settle();        // od razu stan docelowy mgły
                CameraRig rig = rm.cameraRig;
                if (rig != null)
                {
                    // Kamera zwrócona na obiekt świata tourLookAt; bez niego — za riderem wzdłuż trasy.
                    GameObject tgt = string.IsNullOrEmpty(tourLookAt) ? null : GameObject.Find(tourLookAt);
                    if (tgt != null)
                    {
                        Renderer[] rs = tgt.GetComponentsInChildren<Renderer>();
                        // The bounds start from the first renderer, so the world origin is not
                        // included. With no renderers, a 1 m box at the object's position is used.
                        Bounds b = rs.Length > 0 ? rs[0].bounds : new Bounds(tgt.transform.position, Vector3.one);
                        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                        Debug.Log($"[shotzamek] cel '{tourLookAt}': rendererow {rs.Length}, " +
                                  $"center {b.center}, size {b.size}, rider {pos}, " +
                                  $"dystans {new Vector2(b.center.x - pos.x, b.center.z - pos.z).magnitude:F0} m, " +
                                  $"enabled {(rs.Length>0?rs[0].enabled.ToString():"-")}, visible {(rs.Length>0?rs[0].isVisible.ToString():"-")}");
                        if (k < 4)  // pierwsze 4 ujęcia: z 4 stron, 300 m od celu, 150 m w górze
                        {
                            Vector3[] viewDir = {
                                new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(-1, 0, 0) };
                            // Heights are absolute world y, not relative to the target. The camera
                            // sits 300 m horizontally from the bounds centre on the north, east,
                            // south or west side, at y = 150, aimed at the centre at y = 8.
                            Vector3 camPos = new Vector3(b.center.x, 150f, b.center.z) + viewDir[k] * 300f;
                            rig.transform.position = camPos;
                            rig.transform.rotation = Quaternion.LookRotation(
                                (new Vector3(b.center.x, 8f, b.center.z) - camPos).normalized, Vector3.up);
                        }
                        else    // pozostałe: z wysokości oczu (2,2 m) przy riderze
                        {
                            Vector3 camPos = pos + UnityEngine.Vector3.up * 2.2f;
                            rig.transform.position = camPos;
                            rig.transform.rotation = Quaternion.LookRotation(
                                (new Vector3(b.center.x, 10f, b.center.z) - camPos).normalized, Vector3.up);
                        }
                    }
                    else
                    {
                        // The direction is taken toward a point 40 m ahead. Near the end that
                        // point is clamped to the route end, and when it coincides with pos the
                        // sample's rotation is used instead.
                        Vector3 ahead = path.SamplePos(Mathf.Min(d + 40f, len));
                        Vector3 fwd = ((ahead - pos).sqrMagnitude > 0.01f ? (ahead - pos).normalized : rot * Vector3.forward);
                        Vector3 tgtA = pos + UnityEngine.Vector3.up * 1.15f;
                        // The camera sits 6.8 m behind a point 1.15 m above the rider and 6.8 ×
                        // sin 12° ≈ 1.41 m higher. It looks at a point 2.5 m ahead of that target.
                        Vector3 camPos = tgtA - fwd * 6.8f + UnityEngine.Vector3.up * (6.8f * Mathf.Sin(12f * UnityEngine.Mathf.Deg2Rad));
                        rig.transform.position = camPos;
                        rig.transform.rotation = Quaternion.LookRotation((tgtA + fwd * 2.5f - camPos).normalized, UnityEngine.Vector3.up);
                    }
                }
                // czas na doładowanie świata przed zdjęciem
                yield return new WaitForSeconds(1.2f);
                // -garvoria-hoverdot: kursor na pierwszy widoczny punkt minimapy, by zdjęcie pokazało dymek.
                string plik;
                // The hover step runs only when the flag is on the command line and a mouse device
                // exists.
                if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-hoverdot") >= 0
                    && UnityEngine.InputSystem.Mouse.current != null)
                {
                    MinimapHud mmh = FindFirstObjectByType<MinimapHud>(FindObjectsInactive.Include);
                    if (mmh != null && mmh.dotsRoot != null && mmh.mask != null)
                    {
                        for (int i = 0; i < mmh.dotsRoot.childCount; i++)
                        {
                            Transform t = mmh.dotsRoot.GetChild(i);
                            if (!t.gameObject.activeSelf || t.name == "DotTemplate") continue;
                            // A null camera converts the dot's position for a screen-space overlay
                            // canvas. Only the first active dot inside the minimap mask is used;
                            // the template dot is skipped.
                            Vector2 sp = RectTransformUtility.WorldToScreenPoint(null, t.position);
                            if (RectTransformUtility.RectangleContainsScreenPoint(mmh.mask, sp))
                            {
                                UnityEngine.InputSystem.Mouse.current.WarpCursorPosition(sp);
                                Debug.Log($"[tour] hoverdot: kursor na {t.name} @ {sp}");
                                break;
                            }
                        }
                    }
                    // The pause gives the tooltip time to react before it is logged and captured.
                    yield return new WaitForSeconds(0.4f);
                    if (mmh != null && mmh.tooltip != null)
                        Debug.Log($"[tour] hoverdot: dymek aktywny={mmh.tooltip.gameObject.activeSelf} local={mmh.tooltip.localPosition} parent={mmh.tooltip.parent.name} mouse={UnityEngine.InputSystem.Mouse.current.position.ReadValue()}");
                }
                plik = Path.Combine(Application.persistentDataPath, $"tour-{idx}-{k}-km{d/1000f:F1}.png".Replace(',', '.'));
                ScreenCapture.CaptureScreenshot(plik);
                Debug.Log($"[tour] km {d/1000f:F1} -> {plik}");
                yield return new WaitForSeconds(0.5f);
            }
            // przywracamy zoom minimapy
            PlayerPrefs.SetInt("bramevel.minimap.zoom", zoomWas);
            yield return new WaitForSeconds(1.5f);
            // A finished tour always exits with 0. The early failure paths above exit with 1.
            Application.Quit(0);
        }

        /// <summary>Punkty z pliku: „nazwa, km, yaw, pitch, wysokość, FOV".</summary>
        private static List<SvShot> ReadSvShots(string file)
        {
            // A line such as "A, 12.5, 90, -5, 1.7, 60" becomes one shot. Since commas separate
            // the columns, decimals must use '.', which is why the invariant culture is used.
            List<SvShot> shots = new List<SvShot>();
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            int line = 0;
            foreach (string raw in File.ReadAllLines(file))
            {
                // Blank and '#' lines are counted too, so the logged line number matches the file.
                line++;
                string s = raw.Trim();
                if (s.Length == 0 || s.StartsWith("#")) continue;
                string[] f = s.Split(',');
                // Columns after the sixth are ignored.
                if (f.Length < 6)
                {
                    Debug.LogError($"[sv] {file}:{line} — oczekiwane 6 kolumn, jest {f.Length}: '{s}'");
                    continue;
                }
                var sp = new SvShot { name = f[0].Trim() };
                // A bad number or an empty name skips only that line. Shots already read are kept.
                if (!(float.TryParse(f[1].Trim(), System.Globalization.NumberStyles.Float, inv, out sp.km)
                      && float.TryParse(f[2].Trim(), System.Globalization.NumberStyles.Float, inv, out sp.yaw)
                      && float.TryParse(f[3].Trim(), System.Globalization.NumberStyles.Float, inv, out sp.pitch)
                      && float.TryParse(f[4].Trim(), System.Globalization.NumberStyles.Float, inv, out sp.h)
                      && float.TryParse(f[5].Trim(), System.Globalization.NumberStyles.Float, inv, out sp.fov))
                    || sp.name.Length == 0)
                {
                    Debug.LogError($"[sv] {file}:{line} — nie parsuje: '{s}'");
                    continue;
                }
                shots.Add(sp);
            }
            return shots;
        }

        /// <summary>Liczy włączone renderery pod obiektem rootName, które są w stożku kamery i bliżej niż
        /// farClipPlane; -1 (i odległości -1), gdy obiektu nie ma.</summary>
        private static int SvCountVisible(Camera cam, string rootName, out float nearest, out float farthest)
        {
            // nearest starts at float.MaxValue so that the first visible renderer replaces it.
            nearest = float.MaxValue;
            farthest = 0f;
            GameObject root = GameObject.Find(rootName);
            if (root == null) { nearest = -1f; farthest = -1f; return -1; }
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(cam);
            Vector3 camPos = cam.transform.position;
            int n = 0;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                // Null and disabled renderers are never counted.
                if (r == null || !r.enabled) continue;
                Bounds b = r.bounds;
                if (!GeometryUtility.TestPlanesAABB(planes, b)) continue;
                // The distance is to the nearest point of the bounds, so a camera inside a bounds
                // box gives 0.
                float dist = Mathf.Sqrt(b.SqrDistance(camPos));
                if (dist >= cam.farClipPlane) continue;
                n++;
                if (dist < nearest) nearest = dist;
                if (dist > farthest) farthest = dist;
            }
            // With no visible renderer, both distances are reported as 0. This is different from
            // -1, which means the object does not exist.
            if (n == 0) { nearest = 0f; farthest = 0f; }
            return n;
        }
    }
}
