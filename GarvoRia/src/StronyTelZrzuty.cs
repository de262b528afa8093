/*
 * Coroutine helpers that put the menu into a given state before a UI screenshot, picked by a
 * number, and store the shot's name in Nazwa for the caller to read. Przygotuj hides the login,
 * shows the menu, then per number opens settings, sensors or profile, selects a group, and ends by
 * scrolling every list to the bottom or swapping the screen's width and height; the sensors shots
 * first feed made-up device and telemetry messages through the bridge. Number 129 instead walks
 * every page and counts, with Sprawdz, which active buttons actually receive a raycast at their
 * centre. Waits between steps give panels time to open and lay out.
 */
using System.Text;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Przygotowanie stanów ekranów menu do zrzutów UI, po jednym na wywołanie.
    /// Nazwa niesie nazwę bieżącego zrzutu.
    /// </summary>
    public static class StronyTelZrzuty
    {
        /// <summary>
        /// Overwritten by each Przygotuj call with the name of the current shot.
        /// </summary>
        public static string Nazwa = "ui-120-strony";

        /// <summary>
        /// Ustawia ekran zrzutu o numerze nr: ustawienia, czujniki, profil albo test trafień.
        /// </summary>
        public static IEnumerator Przygotuj(int nr, MonoBehaviour host, MainMenuController ctrl,
            GameObject menuCanvas, LoginGate gate)
        {
            // Hiding the login root and showing the menu canvas comes first so every shot starts
            // from the main menu.
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(true);
            yield return new WaitForSeconds(1.5f);

            // Without a controller the name gets the -brak suffix and the routine ends at once,
            // skipping the closing log.
            if (ctrl == null) { Nazwa = "ui-" + nr + "-strony-brak"; yield break; }
            // The sensors panel is closed first because several cases open other panels over the
            // menu.
            if (ctrl.sensorsPanel != null) ctrl.sensorsPanel.SetActive(false);
            if (ctrl.menuRoot != null) ctrl.menuRoot.SetActive(true);

            switch (nr)
            {
                case 120:
                case 121:
                case 127:
                {
                    string g = nr == 120 ? "obraz" : "dzwiek";
                    // Example: nr=121 gives "ui-121-ustawienia-dzwiek-dol", nr=127 gives
                    // "ui-127-ustawienia-dzwiek-obrot".
                    Nazwa = "ui-" + nr + "-ustawienia-" + g + (nr == 127 ? "-obrot" : "-dol");
                    // Toggled only when inactive, so an already open options panel stays open.
                    if (ctrl.optionsPanel != null && !ctrl.optionsPanel.activeSelf)
                        ctrl.UiToggleOptions();
                    yield return new WaitForSeconds(0.6f);
                    var n = ctrl.optionsPanel != null ? ctrl.optionsPanel.GetComponent<UstawieniaNowe>() : null;
                    if (n != null) n.DebugGrupa(g);
                    yield return new WaitForSeconds(0.5f);
                    // Yielding the nested enumerator makes Unity run the rotation and its wait
                    // before this case continues; other numbers scroll to the bottom instead.
                    if (nr == 127) yield return StronyTelZrzuty.Obroc();
                    else StronyTelZrzuty.Przewin(ctrl.optionsPanel);
                    break;
                }
                case 122:
                case 123:
                {
                    Nazwa = "ui-" + nr + (nr == 122 ? "-czujniki-lista" : "-czujniki-dol");
                    // Includes inactive objects so a bridge on a disabled object is still found.
                    var br = Object.FindFirstObjectByType<BridgeClient>(FindObjectsInactive.Include);
                    if (br != null)
                    {
                        // Podstawiamy stan spiętych urządzeń.
                        br.MarkLocalConnected();
                        // A devices message describing a trainer, heart-rate strap and cadence
                        // sensor as connected, injected as if it came from the connection.
                        br.InjectLocal("{\"type\":\"devices\",\"panelVersion\":\"1.1.6\"," +
                            "\"rideOpts\":1,\"kilka\":1,\"trainerStatus\":\"connected\"," +
                            "\"trainerName\":\"TRENAZER 4821\",\"trainerKind\":\"FTMS\",\"trainerErg\":\"yes\"," +
                            "\"hrStatus\":\"connected\",\"hrName\":\"PAS TETNA 0937\",\"cadenceStatus\":\"connected\"}");
                    }
                    // Odświeżenie wymusza ponowne odczytanie stanu przez każdą kartę.
                    if (ctrl.sensorsPanel != null) { ctrl.sensorsPanel.SetActive(false); ctrl.sensorsPanel.SetActive(true); }
                    // Kilka próbek telemetrii, żeby kafle pokazały odczyty.
                    for (int i = 0; i < 8 && br != null; i++)
                    {
                        // Eight samples 0.2 s apart, about 1.6 s in total, with the ride paused at
                        // the start.
                        br.InjectLocal("{\"type\":\"telemetry\",\"power\":214,\"power3s\":214,\"cadence\":88,"
                            + "\"hr\":128,\"v\":0,\"d\":0,\"rd\":0,\"t\":0,\"paused\":true,\"pauseReason\":\"start\","
                            + "\"finished\":false,\"progress\":0,\"kg\":75,\"gear\":12,\"grade\":0,\"powerAge\":40}");
                        yield return new WaitForSeconds(0.2f);
                    }

                    if (nr == 122)
                    {
                        var c = ctrl.sensorsPanel != null
                            ? ctrl.sensorsPanel.GetComponent<CzujnikiNowe>() : null;
                        // Clicks the tile at index 3 when the new sensors screen is present,
                        // otherwise opens pairing through the controller.
                        if (c != null) c.DebugKlikKafla(3);
                        else ctrl.UiPairController();
                        yield return new WaitForSeconds(0.3f);
                        // A Bluetooth device list with two entries, sent after the click so it
                        // fills the list that the click opened.
                        if (br != null)
                            br.InjectLocal("{\"type\":\"btlist\",\"devices\":[" +
                                "{\"deviceId\":\"zrzut1\",\"deviceName\":\"PILOT 7719\"}," +
                                "{\"deviceId\":\"zrzut2\",\"deviceName\":\"ZWIFT CLICK 2231\"}]}");
                        yield return new WaitForSeconds(0.8f);
                    }
                    else StronyTelZrzuty.Przewin(ctrl.sensorsPanel);
                    break;
                }
                case 124:
                case 125:
                case 126:
                case 128:
                {
                    // Example: nr=125 gives "ui-125-profil-polaczenia-dol", nr=128 gives
                    // "ui-128-profil-polaczenia-obrot".
                    string g = nr == 124 ? "dane" : (nr == 126 ? "aktywnosci" : "polaczenia");
                    Nazwa = "ui-" + nr + "-profil-" + g + (nr == 128 ? "-obrot" : "-dol");
                    if (ctrl.profilePanel != null && !ctrl.profilePanel.activeSelf)
                        ctrl.UiToggleProfile();
                    yield return new WaitForSeconds(0.8f);
                    var p = ctrl.profilePanel != null ? ctrl.profilePanel.GetComponent<ProfilNowy>() : null;
                    if (p != null) p.DebugWybor(g);
                    yield return new WaitForSeconds(0.6f);
                    if (nr == 128) yield return StronyTelZrzuty.Obroc();
                    else StronyTelZrzuty.Przewin(ctrl.profilePanel);
                    break;
                }
                case 129:
                {
                    Nazwa = "ui-129-strony-test";
                    // Running totals for all pages, passed by reference to each Sprawdz call.
                    int dobre = 0, zle = 0;

                    if (ctrl.optionsPanel != null && !ctrl.optionsPanel.activeSelf) ctrl.UiToggleOptions();
                    var novoOpt = ctrl.optionsPanel != null ? ctrl.optionsPanel.GetComponent<UstawieniaNowe>() : null;
                    foreach (var grupa in new[] { "obraz", "dzwiek" })
                    {
                        if (novoOpt != null) novoOpt.DebugGrupa(grupa);
                        yield return new WaitForSeconds(0.6f);
                        StronyTelZrzuty.Sprawdz(ctrl.optionsPanel, "USTAWIENIA " + grupa, ref dobre, ref zle);
                    }
                    // Options are closed before the sensors page so they cannot cover its buttons.
                    if (ctrl.optionsPanel != null && ctrl.optionsPanel.activeSelf) ctrl.UiToggleOptions();

                    if (ctrl.sensorsPanel != null)
                    {
                        // The sensors panel is switched on directly and off again after its check.
                        ctrl.sensorsPanel.SetActive(true);
                        yield return new WaitForSeconds(0.8f);
                        StronyTelZrzuty.Sprawdz(ctrl.sensorsPanel, "CZUJNIKI", ref dobre, ref zle);
                        ctrl.sensorsPanel.SetActive(false);
                    }

                    if (ctrl.profilePanel != null && !ctrl.profilePanel.activeSelf) ctrl.UiToggleProfile();
                    var novoProf = ctrl.profilePanel != null
                        ? ctrl.profilePanel.GetComponent<ProfilNowy>() : null;
                    // The profile panel is left open after the last group.
                    foreach (var grupa in new[] { "dane", "polaczenia", "aktywnosci" })
                    {
                        if (novoProf != null) novoProf.DebugWybor(grupa);
                        yield return new WaitForSeconds(0.6f);
                        StronyTelZrzuty.Sprawdz(ctrl.profilePanel, "PROFIL " + grupa, ref dobre, ref zle);
                    }

                    Debug.Log("[strony-test] koniec: " + dobre + " dobrych, " + zle + " złych");
                    break;
                }
                // Unknown numbers still get a name and the final wait, but no state is prepared.
                default:
                    Nazwa = "ui-" + nr + "-strony-brak";
                    Debug.LogError("[ekrany] zrzut " + nr + ": brak stanu");
                    break;
            }

            // Final pause so the last changes are laid out before the shot is logged.
            yield return new WaitForSeconds(0.8f);
            Debug.Log("[ekrany] zrzut " + Nazwa);
        }

        private static void Przewin(GameObject strona)
        {
            if (strona == null) return;
            // Transform.Find looks only at the given path below the page, so the layer must be a
            // direct child named EkranNowy.
            var ekran = strona.transform.Find("EkranNowy");
            if (ekran == null) return;
            // Przewija wszystkie listy strony na sam dół.
            foreach (var sr in ekran.GetComponentsInChildren<ScrollRect>(true))
            {
                sr.verticalNormalizedPosition = 0f;
                sr.velocity = Vector2.zero;
            }
        }

        // --- test trafień: wszystko, co gracz dotknie, musi trafić tam, gdzie stoi palec

        private static readonly List<RaycastResult> trafienia = new List<RaycastResult>();

        /// <summary>
        /// Dla każdego aktywnego przycisku z raycastTarget rzutuje środek elementu na ekran
        /// i puszcza raycast przez EventSystem. Trafienie w sam element albo jego potomka
        /// liczy się jako dobre, wszystko inne jako złe i trafia do logu.
        /// </summary>
        private static void Sprawdz(GameObject strona, string co, ref int dobre, ref int zle)
        {
            // A missing layer or EventSystem counts as one bad result for the page.
            var warstwa = strona != null ? strona.transform.Find("EkranNowy") : null;
            var es = EventSystem.current;
            if (warstwa == null || es == null)
            {
                Debug.LogWarning("[strony-test] " + co + ": brak warstwy albo EventSystem");
                zle++;
                return;
            }

            // Start values let the page log report only this page's counts; entering with 10 good
            // and leaving with 14 logs 4.
            int dobre0 = dobre, zle0 = zle;

            // The false argument skips inactive buttons; buttons whose target graphic does not
            // receive raycasts are skipped too, since they cannot be tapped.
            foreach (var raca in warstwa.GetComponentsInChildren<Button>(false))
            {
                if (!raca.isActiveAndEnabled
                    || raca.targetGraphic == null || !raca.targetGraphic.raycastTarget) continue;

                var rt = (RectTransform)raca.transform;

                // Środek elementu na ekran: płaska warstwa bez kamery, pozostałe kamerą canvasu.
                // Elementy przy samej krawędzi ekranu pomijamy.
                var canvas = rt.GetComponentInParent<Canvas>();
                // Overlay canvases use screen coordinates directly, so the camera stays null
                // there.
                var cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera : null;
                var scr = MenuNowePochyl.PunktEkranu(rt, cam, 0.5f, 0.5f);
                // A 2-pixel margin from every screen edge.
                if (scr.x < 2f || scr.y < 2f || scr.x > Screen.width - 2f || scr.y > Screen.height - 2f)
                    continue;

                // Element, którego środek wypadł poza okno RectMask2D, jest przewinięty
                // poza widok i nie liczy się. Wyjątek: maska na samym elemencie.
                var maska = rt.GetComponentInParent<RectMask2D>();
                if (maska != null && maska.transform != rt
                    && !RectTransformUtility.RectangleContainsScreenPoint(
                        (RectTransform)maska.transform, scr, cam))
                    continue;

                var zd = new PointerEventData(es) { position = scr };
                trafienia.Clear();
                es.RaycastAll(zd, trafienia);
                // EventSystem.RaycastAll sorts its results, so the first entry is the topmost
                // object under the point.
                var czub = trafienia.Count > 0 ? trafienia[0].gameObject : null;

                bool telefonWysla = czub != null
                    && (czub.transform == rt || czub.transform.IsChildOf(rt));
                if (telefonWysla) { dobre++; continue; }

                zle++;
                Debug.LogWarning("[strony-test] " + co + ": " + StronyTelZrzuty.Sciezka(rt, warstwa)
                    + " zasłonięty przez " + (czub != null ? StronyTelZrzuty.Sciezka(czub.transform, null) : "nic"));
            }

            Debug.Log("[strony-test] " + co + ": " + (dobre - dobre0) + " dobrych, "
                + (zle - zle0) + " złych");
        }

        /// <summary>
        /// Example: a button "Btn" under "Lista" under "EkranNowy" with do_ set to EkranNowy gives
        /// "Lista/Btn"; a null do_ walks up to the root, and the walk stops once the path reaches
        /// 120 characters.
        /// </summary>
        private static string Sciezka(Transform t, Transform do_)
        {
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null && p != do_ && sb.Length < 120; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// Obrót ekranu: zamienia szerokość z wysokością, zeruje testowy safe area
        /// i czeka 2,5 s na przeliczenie układu.
        /// </summary>
        private static IEnumerator Obroc()
        {
            int szer = Screen.width;
            int wys = Screen.height;
            // The test safe area is reset to its default value, so it does not shape the rotated
            // layout.
            UiCzytelnosc.DebugSafeArea = default;
            // Example: a 1080×2340 screen becomes 2340×1080, in windowed mode.
            Screen.SetResolution(wys, szer, FullScreenMode.Windowed);
            Debug.Log("[ekrany] zrzut: obrót ekranu " + szer + "×" + wys + " → " + wys + "×" + szer);
            yield return new WaitForSeconds(2.5f);
        }
    }
}
