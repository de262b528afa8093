/*
 * Sets up numbered phone screenshot scenarios (130 to 138) and checks whether the on-screen
 * elements can really be tapped. Each case first yields EkranyZrzuty.Przygotuj with a base state
 * number. Some cases then rotate the screen by swapping width and height, fill in fields, or hide
 * and show report buttons. Results go only to Debug.Log, and the screenshot name chosen by the
 * case is left in the static Nazwa. Przygotuj is a Unity coroutine and yields nested enumerators,
 * so it must run under StartCoroutine, which also steps those nested enumerators. Command-line
 * flags pick the variant of each scenario.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Nowa jazda i dyscyplina w drugim obrocie telefonu.</summary>
    public static class JazdaTelZrzuty
    {
        /// <summary>
        /// Looks for an exact match anywhere in the command-line arguments, including the first
        /// entry (the program path), so a flag counts no matter where it appears.
        /// </summary>
        private static bool Flaga(string f)
            => Array.IndexOf(Environment.GetCommandLineArgs(), f) >= 0;

        /// <summary>
        /// Returns the token after the first occurrence of the flag, for example "web" from
        /// "-garvoria-logwar web". The loop stops one short of the end, so a flag given as the last
        /// argument has no value and yields null.
        /// </summary>
        private static string Arg(string flaga)
        {
            var a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++)
                if (a[i] == flaga) return a[i + 1];
            return null;
        }

        // Rozmiar bierzemy z samego ekranu.
        private static void Obroc()
        {
            // The size is read before the resize so the new resolution is the old one transposed,
            // for example 1080×2340 becomes 2340×1080, always in windowed mode.
            int w = Screen.width, h = Screen.height;
            UiCzytelnosc.DebugSafeArea = new Rect();
            Screen.SetResolution(h, w, FullScreenMode.Windowed);
            Debug.Log($"[jazda] zrzut: obrót ekranu {w}×{h} → {h}×{w}");
        }

        // Obrót; z flagą -garvoria-obrot2 drugi obrót wraca do pozycji pierwszej.
        private static IEnumerator ObrotZPowrotem()
        {
            // Each rotation is followed by a 2.5 s real-time wait, which ignores Time.timeScale,
            // so the layout can react before anything is measured. With -garvoria-obrot2 a second
            // swap restores the starting size, so 1080×2340 goes to 2340×1080 and back to
            // 1080×2340.
            Obroc();
            yield return new WaitForSecondsRealtime(2.5f);
            if (Flaga("-garvoria-obrot2"))
            {
                Obroc();
                yield return new WaitForSecondsRealtime(2.5f);
            }
        }

        /// <summary>
        /// nr selects the scenario. Callers read the resulting name from Nazwa only after this
        /// enumerator has finished, because each case assigns it late and some cases assign it just
        /// before an early break.
        /// </summary>
        public static IEnumerator Przygotuj(int nr, MonoBehaviour host,
            MainMenuController ctrl, GameObject hud, GameObject menuCanvas,
            LoginGate gate)
        {
            // The suffix records whether the double rotation runs. Only cases 130, 131, 135 and
            // 138 add it to their names.
            string sufiks = Flaga("-garvoria-obrot2") ? "-obrot2" : "-obrot";
            switch (nr)
            {
                case 130:
                    // Pauza po obrocie.
                    yield return EkranyZrzuty.Przygotuj(80, host, ctrl, hud, menuCanvas, gate);
                    yield return ObrotZPowrotem();
                    Nazwa = "ui-130-pauza" + sufiks;
                    Debug.Log("[ui2] jazda pauza po obrocie: nowa warstwa " +
                        (PauzaNowa.Aktywna ? "TAK" : "NIE") + ", ekran " +
                        Screen.width + "×" + Screen.height);
                    break;
                case 131:
                    // Raport po obrocie, z wpisaną opinią.
                    yield return EkranyZrzuty.Przygotuj(81, host, ctrl, hud, menuCanvas, gate);
                    // The text is written before the rotation, so the log afterwards shows whether
                    // it survived and which parent the field ended up under.
                    var rep131 = hud != null ? hud.GetComponent<RideReport>() : null;
                    if (rep131 != null && rep131.feedbackInput != null)
                        rep131.feedbackInput.SetTextWithoutNotify("Próba opinii przed obrotem");
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return ObrotZPowrotem();
                    Nazwa = "ui-131-raport" + sufiks;
                    Debug.Log("[ui2] jazda raport po obrocie: nowa warstwa " +
                        (RaportNowy.Aktywny ? "TAK" : "NIE") + ", ekran " +
                        Screen.width + "×" + Screen.height + ", pole opinii " +
                        (rep131 != null && rep131.feedbackInput != null
                            ? "„" + rep131.feedbackInput.text + "” pod " +
                              rep131.feedbackInput.transform.parent.name
                            : "BRAK"));
                    break;
                case 132:
                    yield return EkranyZrzuty.Przygotuj(81, host, ctrl, hud, menuCanvas, gate);
                    // Both components are looked up on the HUD. The old RideReport provides the
                    // input field, and RaportNowy, when present, is asked to bring the field into
                    // view.
                    var rep132 = hud != null ? hud.GetComponent<RideReport>() : null;
                    var na132 = hud != null ? hud.GetComponent<RaportNowy>() : null;
                    // The name is set before the null check so a failed run still leaves a
                    // distinct name for the screenshot.
                    Nazwa = "ui-132-raport-opinia";
                    if (rep132 == null || rep132.feedbackInput == null)
                    {
                        Debug.LogError("[jazda] 132: brak raportu");
                        break;
                    }
                    if (na132 != null) na132.DebugPokaz(rep132.feedbackInput.gameObject);
                    yield return new WaitForSecondsRealtime(0.3f);
                    // The hit test runs before focusing, so it measures whether the field itself
                    // is reachable rather than whatever opens on focus.
                    bool traf = Trafia(rep132.feedbackInput.gameObject, out var wierzch,
                        out var punkt);
                    // On mobile the text is not prefilled and the field is not activated. Only
                    // selection and OnSelect run there, which leaves opening the feedback window
                    // to the code reacting to selection.
                    if (!UiCzytelnosc.Mobile)
                        rep132.feedbackInput.SetTextWithoutNotify("Próba kursora w pochylonym polu");
                    if (EventSystem.current != null)
                        EventSystem.current.SetSelectedGameObject(rep132.feedbackInput.gameObject);
                    rep132.feedbackInput.OnSelect(null);
                    if (!UiCzytelnosc.Mobile)
                    {
                        rep132.feedbackInput.ActivateInputField();
                        rep132.feedbackInput.MoveTextEnd(false);
                    }
                    // Simulated keyboard height: 60% of the screen height in landscape, 45% in
                    // portrait. For example, 2340 px tall portrait gives 2340 × 0.45 = 1053 px.
                    KeyboardLift.DebugKeyboardPx =
                        Screen.height * (Screen.width > Screen.height ? 0.6f : 0.45f);
                    yield return new WaitForSecondsRealtime(0.8f);
                    // After the 0.8 s wait, the presence of any OpiniaSheet in the scene is taken
                    // as the feedback window having opened.
                    var sh = UnityEngine.Object.FindFirstObjectByType<OpiniaSheet>();
                    Debug.Log("[ui2] jazda raport opinia: trafienie pola " +
                        (traf ? "TAK" : "NIE (wierzch: " + wierzch + ")") +
                        ", okno opinii " + (sh != null ? "OTWARTE" : "BRAK"));
                    break;
                case 133:
                    // Meta: zostaje JEDŹ DALEJ; Zapisz/Zamknij/Wyślij i pole opinii znikają.
                    yield return EkranyZrzuty.Przygotuj(81, host, ctrl, hud, menuCanvas, gate);
                    var rep133 = hud != null ? hud.GetComponent<RideReport>() : null;
                    Nazwa = "ui-133-raport-meta";
                    if (rep133 == null)
                    {
                        Debug.LogError("[jazda] 133: brak raportu");
                        break;
                    }
                    // The old Save, Close and Export buttons plus the feedback field and send
                    // button are hidden, and Continue is forced on, reproducing the finish-line
                    // state. Missing references are skipped one by one.
                    foreach (var dawny in new[] { rep133.saveBtn, rep133.closeBtn, rep133.exportBtn })
                        if (dawny != null) dawny.SetActive(false);
                    if (rep133.continueBtn != null) rep133.continueBtn.SetActive(true);
                    if (rep133.feedbackInput != null) rep133.feedbackInput.gameObject.SetActive(false);
                    if (rep133.feedbackSendBtn != null) rep133.feedbackSendBtn.SetActive(false);
                    yield return new WaitForSecondsRealtime(0.8f);
                    Debug.Log("[ui2] jazda raport meta: JEDŹ DALEJ " +
                        (rep133.continueBtn != null && rep133.continueBtn.activeSelf
                            ? "w stanie mety" : "BRAK"));
                    break;
                case 134:
                {
                    // Trafienia w przyciski raportu; flaga -garvoria-pozapisie bierze stan po zapisie.
                    bool pozapisie = Flaga("-garvoria-pozapisie");
                    yield return EkranyZrzuty.Przygotuj(pozapisie ? 82 : 81, host, ctrl,
                        hud, menuCanvas, gate);
                    var raport = hud != null ? hud.GetComponent<RaportNowy>() : null;
                    Nazwa = "ui-134-raport-trafienia" + (pozapisie ? "-po-zapisie" : "");
                    if (raport == null || !RaportNowy.Aktywny)
                    {
                        Debug.Log("[ui2] jazda raport trafienia: BRAK nowej warstwy");
                        break;
                    }
                    int dobre = 0, zle = 0;
                    foreach (var kv in raport.DebugPrzyciski())
                    {
                        // Buttons that are null or inactive in the hierarchy are only logged and
                        // count neither as good nor bad.
                        if (kv.Value == null || !kv.Value.activeInHierarchy)
                        {
                            Debug.Log("[ui2] jazda trafienie " + kv.Key + ": niewidoczny w tym stanie");
                            continue;
                        }
                        raport.DebugPokaz(kv.Value);
                        // Two frames pass after DebugPokaz so the reveal can take effect before
                        // the centre point is measured.
                        yield return null;
                        yield return null;
                        bool t = Trafia(kv.Value, out var w, out var p);
                        if (t) dobre++; else zle++;
                        Debug.Log("[ui2] jazda trafienie " + kv.Key + ": " + (t ? "TAK" : "NIE (wierzch: " + w + ")") +
                                  " w " + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y));
                    }
                    Debug.Log("[ui2] jazda trafienia raportu: dobre " + dobre + ", złe " + zle);
                    yield return new WaitForSecondsRealtime(0.3f);
                    break;
                }
                // Base state is 92 with -garvoria-zmenu, otherwise 91. The rotation happens after
                // an extra 0.8 s wait.
                case 135:
                    // Dyscyplina: wariant 92 z menu (flaga -garvoria-zmenu), inaczej 91.
                    bool zMenu = Flaga("-garvoria-zmenu");
                    yield return EkranyZrzuty.Przygotuj(zMenu ? 92 : 91, host, ctrl, hud, menuCanvas, gate);
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return ObrotZPowrotem();
                    Nazwa = "ui-135-dyscyplina" + (zMenu ? "-z-menu" : "") + sufiks;
                    foreach (var nazwa in new[] { "Karta_Rower", "Karta_Bieganie", "Wstecz" })
                    {
                        GameObject cel = null;
                        // Every Canvas named DyscyplinaCanvas is searched. If several contain the
                        // element, the last one found wins because the loop keeps overwriting cel.
                        foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                        {
                            if (c.name != "DyscyplinaCanvas") continue;
                            var t = EventUi.FindDeep(c.transform, nazwa);
                            if (t != null) cel = t.gameObject;
                        }
                        if (cel == null) { Debug.Log("[ui2] jazda dyscyplina " + nazwa + ": brak (w tym stanie)"); continue; }
                        bool trafil = Trafia(cel, out var w, out var p);
                        Debug.Log("[ui2] jazda dyscyplina trafienie " + nazwa + ": " + (trafil ? "TAK" : "NIE (wierzch: " + w + ")"));
                    }
                    break;
                case 136:
                case 137:
                case 138:
                {
                    // Logowanie. Wariant w -garvoria-logwar
                    // (remembered|web|register|onboarding, domyślnie formularz).
                    string wariant = Arg("-garvoria-logwar") ?? "formularz";
                    yield return EkranyZrzuty.Przygotuj(96, host, ctrl, hud, menuCanvas, gate);
                    if (gate == null)
                    {
                        Debug.LogError("[jazda] logowanie: brak LoginGate");
                        break;
                    }
                    switch (wariant)
                    {
                        case "remembered": gate.DebugShowRemembered("Zawodnik Ligi"); break;
                        case "web": gate.DebugShowWebWait("E377-CS3E"); break;
                        case "register": gate.DebugShowRegister(false); break;
                        case "onboarding": gate.DebugShowRegister(true); break;
                        default: gate.DebugShowForm(); break;
                    }
                    yield return new WaitForSecondsRealtime(1.0f);
                    var ln = gate.loginRoot != null ? gate.loginRoot.GetComponent<LogowanieNowe>() : null;
                    var napisyCanvas = gate.loginRoot != null
                        ? gate.loginRoot.GetComponentInParent<Canvas>() : null;
                    // Captions go on the root canvas above loginRoot, not on the nearest nested
                    // canvas.
                    if (napisyCanvas != null)
                    {
                        napisyCanvas = napisyCanvas.rootCanvas;
                        MenuJazdyTest.Napisy(napisyCanvas.transform, "logowanie " + wariant);
                    }
                    // Only 138 appends the rotation suffix. It also prefills the e-mail before
                    // rotating so the log can show whether the text survived.
                    Nazwa = "ui-" + nr + "-logowanie-" + wariant + (nr == 138 ? sufiks : "");
                    if (nr == 138)
                    {
                        if (gate.emailInput != null)
                            gate.emailInput.SetTextWithoutNotify("proba@poczta.example");
                        yield return ObrotZPowrotem();
                        Debug.Log("[ui2] jazda logowanie po obrocie: " +
                            (ln != null ? ln.DebugStan() : "bez LogowanieNowe") +
                            ", e-mail „" + (gate.emailInput != null ? gate.emailInput.text : "") + "”");
                    }
                    // Cases 136 and 138 only log the login state. Only 137 goes on to the hit
                    // tests.
                    if (nr != 137)
                    {
                        Debug.Log("[ui2] jazda logowanie " + wariant + ": " +
                                  (ln != null ? ln.DebugStan() : "bez LogowanieNowe"));
                        break;
                    }
                    var przyciski = new[]
                    {
                        "InEmail", "InPass", "BtnEnter", "BtnWeb", "BtnRegister", "BtnNotMe",
                        "BtnWebOpen", "BtnWebCancel", "RegSubmit", "RegBack", "FlagaPL", "FlagaEN",
                        "BtnQuit"
                    };
                    int trafil = 0, miss = 0;
                    foreach (var nazwa in przyciski)
                    {
                        Transform cel = null;
                        // GetComponentsInChildren(false) skips inactive objects, so a button
                        // hidden in this variant is reported as not visible. The first active
                        // object with a matching name is used.
                        foreach (var t in gate.loginRoot.GetComponentsInChildren<Transform>(false))
                            if (t.name == nazwa) { cel = t; break; }
                        if (cel == null) { Debug.Log("[ui2] jazda logowanie " + nazwa + ": niewidoczny w tym wariancie"); continue; }
                        bool t2 = Trafia(cel.gameObject, out var w2, out var p2);
                        if (t2) trafil++; else miss++;
                        Debug.Log("[ui2] jazda logowanie trafienie " + nazwa + ": " +
                                  (t2 ? "TAK" : "NIE (wierzch: " + w2 + ")") +
                                  " w " + Mathf.RoundToInt(p2.x) + "," + Mathf.RoundToInt(p2.y));
                    }
                    Debug.Log("[ui2] jazda logowanie trafienia (" + wariant + "): " +
                              "dobre " + trafil + ", złe " + miss + "; " +
                              (ln != null ? ln.DebugStan() : "bez LogowanieNowe"));
                    break;
                }
                // Unknown numbers still set a name containing the number, so the capture is not
                // mistaken for a valid state.
                default:
                    Nazwa = "ui-" + nr + "-jazda-tel-brak";
                    Debug.LogError("[jazda] zrzut " + nr + ": brak stanu");
                    break;
            }
            Debug.Log("[jazda] zrzut " + Nazwa);
        }

        // trafienie sprawdzane jak w Unity: raycast przez EventSystem
        internal static bool Trafia(GameObject cel, out string wierzch, out Vector2 punkt)
        {
            wierzch = "nic";
            punkt = Vector2.zero;
            var es = EventSystem.current;
            if (cel == null || es == null || !cel.activeInHierarchy)
            {
                wierzch = cel == null ? "brak elementu" : es == null ? "brak EventSystem" : "nieaktywny";
                return false;
            }
            var rt = cel.transform as RectTransform;
            var c = cel.GetComponentInParent<Canvas>();
            // Overlay canvases map directly to screen space and need no camera. Camera and
            // world-space canvases use their worldCamera to convert the rect to screen pixels.
            var kam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            punkt = MenuNowePochyl.PunktEkranu(rt, kam, 0.5f, 0.5f);
            var ev = new PointerEventData(es) { position = punkt };
            var hits = new List<RaycastResult>();
            es.RaycastAll(ev, hits);
            // EventSystem.RaycastAll sorts results so the first entry is the topmost object.
            // wierzch reports it even on a miss, which names whatever covers the target.
            var top = hits.Count > 0 ? hits[0].gameObject : null;
            wierzch = top != null ? top.name : "nic";
            // A hit on a descendant counts as a hit, for example a button's label text catching
            // the raycast still counts for the button.
            return top != null && (top == cel || top.transform.IsChildOf(cel.transform));
        }

        /// <summary>
        /// Default name, overwritten by every branch of Przygotuj, including the default branch.
        /// </summary>
        public static string Nazwa = "ui-130-jazda-tel";
    }
}
