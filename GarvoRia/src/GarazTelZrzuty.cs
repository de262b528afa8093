/*
 * Prepares fixed UI states for screenshots and a button-reachability self-test. Przygotuj is a
 * coroutine that hides the login root, shows the menu canvas, waits, then picks a state from the
 * number: garage tabs (140–143), garage plus a screen rotation (148), the workouts library,
 * details or creator (144–147), or the self-test (149). The shared static Nazwa is set along the
 * way and logged at the end. The garage and workouts helpers open their panel only when it is
 * closed, because the toggles flip state. Between steps they wait fixed times and yield nested
 * IEnumerators, which Unity's coroutine runner steps into.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Przygotowanie zrzutów ekranu GARAŻ i TRENINGI: chowa bramkę logowania,
    /// odsłania menu i przechodzi do wybranej strony.
    /// </summary>
    public static class GarazTelZrzuty
    {
        /// <summary>
        /// Shared by every run. It keeps the last value set until Przygotuj changes it. It is
        /// logged only when a run reaches the end of Przygotuj.
        /// </summary>
        public static string Nazwa = "ui-140-garaz";

        public static IEnumerator Przygotuj(
            int nr, MonoBehaviour host, MainMenuController ctrl,
            GameObject menuCanvas, LoginGate gate)
        {
            if (gate != null && gate.loginRoot != null) gate.loginRoot.SetActive(false);
            if (menuCanvas != null) menuCanvas.SetActive(true);

            yield return new WaitForSeconds(1.5f);
            // Without a menu controller the name gets the "-brak" suffix. The run then ends before
            // the final wait and log.
            if (ctrl == null) { Nazwa = $"ui-{nr}-garaz-brak"; yield break; }

            // Menu odsłonięte, panel czujników schowany.
            if (ctrl.sensorsPanel != null) ctrl.sensorsPanel.SetActive(false);
            if (ctrl.menuRoot != null) ctrl.menuRoot.SetActive(true);

            switch (nr)
            {
                case 140:
                case 141:
                case 142:
                case 143:
                case 148:
                {
                    // Indexed by nr − 140, so 140→"stroj", 143→"bieg-stroj" and 148→index 8
                    // "obrot". Indexes 4–7 are never read because 144–147 take the other branch.
                    string[] nazw = { "stroj", "kask", "rower", "bieg-stroj", "", "", "", "", "obrot" };
                    Nazwa = $"ui-{nr}-garaz-{nazw[nr - 140]}";
                    // Only 143 switches the discipline to running. The other garage shots use
                    // cycling.
                    DyscyplinaGry.UstawTymczasowo(nr == 143
                        ? GarvoRia.Core.Dyscyplina.Bieg : GarvoRia.Core.Dyscyplina.Kolarstwo);
                    // Maps the shot number to a garage category: 141→1, 142→3, and 140, 143 and
                    // 148→0.
                    yield return Garaz(ctrl, nr == 141 ? 1 : nr == 142 ? 3 : 0);
                    // 148 first shows the garage like 140 and then swaps the screen width and
                    // height.
                    if (nr == 148) yield return Obroc();
                    break;
                }
                case 144:
                case 145:
                case 146:
                case 147:
                {
                    // 144 is the library, 145 the details, 146 the creator and 147 the lower part
                    // of the creator.
                    Nazwa = $"ui-{nr}-" + (nr == 144 ? "treningi-biblioteka" : nr == 145
                        ? "treningi-szczegoly" : nr == 146 ? "kreator" : "kreator-dol");
                    yield return Treningi(ctrl, nr);
                    break;
                }
                case 149:
                {
                    // Test strony — nie zrzut.
                    Nazwa = "ui-149-garaz-test";
                    // Running totals that Sprawdz increments by reference across all five garage
                    // categories and both workout pages.
                    int dobre = 0, zle = 0;
                    DyscyplinaGry.UstawTymczasowo(GarvoRia.Core.Dyscyplina.Kolarstwo);
                    // Walks categories 0–4. When the GarazNowy fallback is used, categories 0, 2
                    // and 4 all open the same tab.
                    for (int k = 0; k < 5; k++)
                    {
                        yield return Garaz(ctrl, k);
                        Sprawdz(ctrl.garagePanel, $"GARAŻ {k}", ref dobre, ref zle);
                    }
                    // GARAŻ zamykamy, żeby nie zasłaniał strony TRENINGI.
                    var gdzie = Gc();
                    // UiToggle flips the panel, so it is called only when the garage is open.
                    if (gdzie != null && gdzie.panel != null && gdzie.panel.activeSelf)
                        gdzie.UiToggle();
                    yield return Treningi(ctrl, 144);
                    Sprawdz(ctrl.workoutsPanel, "TRENINGI", ref dobre, ref zle);
                    yield return Treningi(ctrl, 146);
                    Sprawdz(ctrl.workoutsPanel, "KREATOR", ref dobre, ref zle);
                    UnityEngine.Debug.Log($"[garaz-test] koniec: {dobre} dobrych, {zle} złych");
                    break;
                }
                // Any other number gets a "-brak" name and an error log. The final wait and log
                // still run.
                default:
                    Nazwa = $"ui-{nr}-garaz-brak";
                    UnityEngine.Debug.LogError($"[ekrany] zrzut {nr}: brak stanu");
                    break;
            }

            // Gives the last UI change time to settle before the name is logged.
            yield return new WaitForSeconds(0.8f);
            UnityEngine.Debug.Log($"[ekrany] zrzut {Nazwa}");
        }

        /// <summary>
        /// Prefers GarageController.Current. Otherwise it searches the scene, including inactive
        /// objects. It returns null if neither finds a controller.
        /// </summary>
        static GarageController Gc()
        {
            return GarageController.Current != null ? GarageController.Current
                : Object.FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
        }

        static IEnumerator Garaz(MainMenuController ctrl, int kat)
        {
            GarageController g = Gc();
            if (g == null) { UnityEngine.Debug.LogError("[ekrany] brak GarageController"); yield break; }
            // Opens the garage only when it is closed, because UiToggle would otherwise close it.
            if (g.panel != null && !g.panel.activeSelf) g.UiToggle();
            yield return new WaitForSeconds(1.5f);

            // Looks for GarazNowy first on the garage panel, then on the menu's garage panel. If
            // it is on neither, the category is picked through the old tab buttons instead.
            GarazNowy gn = g.panel != null ? g.panel.GetComponent<GarazNowy>() : null;
            if (gn == null && ctrl.garagePanel != null) gn = ctrl.garagePanel.GetComponent<GarazNowy>();
            if (gn != null) gn.DebugKategoria(kat);
            else
            {
                // In the fallback, 3 is the bike tab and 1 the helmet tab. Any other value falls
                // to the outfit tab.
                if (kat == 3) g.UiTabRower();
                else if (kat == 1) g.UiTabKask();
                else g.UiTabStroj();
            }
            yield return new WaitForSeconds(2.5f);
        }

        /// <summary>
        /// Small builders for test workouts. Staly makes type 0 with one segment. Rampa makes type
        /// 1 with a second value w2. Interwal makes type 2 with n repeats of two segments. For
        /// example, Interwal(4, 180, 288, 180, 125) is one block with reps 4 and two 180-second
        /// segments.
        /// </summary>
        static WorkoutDef Trening(string id, string nazwa, params WorkoutBlock[] b) =>
            new WorkoutDef { id = id, name = nazwa, blocks = b };
        static WorkoutBlock Staly(int s, int w) => new WorkoutBlock
            { type = 0, segs = new[] { new WorkoutSeg { dur = s, w = w } } };
        static WorkoutBlock Rampa(int s, int w, int w2) => new WorkoutBlock
            { type = 1, segs = new[] { new WorkoutSeg { dur = s, w = w, w2 = w2 } } };
        static WorkoutBlock Interwal(int n, int s1, int w1, int s2, int w2) => new WorkoutBlock
            { type = 2, reps = n,
              segs = new[] { new WorkoutSeg { dur = s1, w = w1 }, new WorkoutSeg { dur = s2, w = w2 } } };

        /// <summary>Flaga z polecenia startowego.</summary>
        static bool Flaga(string f)
        {
            // Matches whole arguments exactly and with case, so a form like "-garvoria-bieg=1"
            // does not count.
            foreach (var a in System.Environment.GetCommandLineArgs())
                if (a == f) return true;
            return false;
        }

        static IEnumerator Treningi(MainMenuController ctrl, int nr)
        {
            if (ctrl.workoutsPanel == null) { UnityEngine.Debug.LogError("[ekrany] brak strony TRENINGI"); yield break; }

            // Bez flagi -garvoria-bieg strona dostaje pięć testowych treningów kolarskich,
            // żeby zrzut miał na czym rysować wykres.
            bool bieg = Flaga("-garvoria-bieg");
            DyscyplinaGry.UstawTymczasowo(bieg
                ? GarvoRia.Core.Dyscyplina.Bieg : GarvoRia.Core.Dyscyplina.Kolarstwo);
            if (!bieg)
            {
                // Five cycling workouts given to WorkoutLog.PokazTymczasowo.
                var registry = new List<WorkoutDef>();
                registry.Add(Trening("z1", "Sweet spot 3×10",
                    Rampa(600, 125, 213), Staly(600, 225), Staly(300, 138),
                    Staly(600, 225), Staly(300, 138), Staly(600, 225), Rampa(300, 125, 113)));
                registry.Add(Trening("z2", "Interwały 4×3", Rampa(600, 125, 200),
                    Interwal(4, 180, 288, 180, 125), Staly(240, 120)));
                registry.Add(Trening("icu88", "Próg 2×20", Rampa(720, 125, 213),
                    Staly(1200, 243), Staly(360, 138), Staly(1200, 243), Rampa(420, 138, 113)));
                registry.Add(Trening("icu89", "Wytrzymałość 90 min",
                    Rampa(600, 125, 163), Staly(4200, 170), Rampa(600, 163, 125)));
                registry.Add(Trening("z3", "Rozjazd 30 min", Staly(1800, 125)));
                WorkoutLog.PokazTymczasowo(registry);
            }

            // Opens the workouts page only when it is closed, because UiToggleWorkouts flips it.
            if (!ctrl.workoutsPanel.activeSelf) ctrl.UiToggleWorkouts();
            // Jeśli otwarty jest edytor, strona wraca do listy.
            var wsZarz = ctrl.workoutsPanel.GetComponentInChildren<WorkoutsScreen>(true);
            if (wsZarz != null && wsZarz.editor != null && wsZarz.editor.gameObject.activeSelf) wsZarz.ShowList();
            yield return new WaitForSeconds(0.6f);

            var t = ctrl.workoutsPanel.GetComponent<TreningiNowe>();
            if (t == null) { UnityEngine.Debug.LogError("[ekrany] brak TreningiNowe na stronie TRENINGI"); yield break; }

            // With -garvoria-testftp (and not running) item 5 is picked, page 145 picks item 1,
            // and the rest pick item 0.
            t.DebugWybierz(Flaga("-garvoria-testftp") && !bieg ? 5 : nr == 145 ? 1 : 0);
            // Only 145 opens the details of the picked workout.
            if (nr == 145)
            {
                t.DebugSzczegoly();
            }
            // JEDŹ z polecenia startowego — log pokazuje, czy trening został uzbrojony.
            if (nr <= 145 && Flaga("-garvoria-jedz"))
            {
                // Reached only by 144 and 145 with the -garvoria-jedz flag. DebugBezBypass is set
                // before DebugJedz is called.
                yield return new WaitForSeconds(0.6f);
                MenuJazdy.DebugBezBypass = true;
                t.DebugJedz();
                yield return new WaitForSeconds(2.5f);
                UnityEngine.Debug.Log("[garaz-test] treningi JEDŹ: trening "
                    + (WorkoutRun.Active ? "uzbrojony: " + WorkoutRun.Name : "ROZBROJONY")
                    + ", menu jazdy " + (MenuJazdy.AnyOpen ? "otwarte" : "zamknięte"));
                // The shot name gets "-jedz". The early exit skips the creator steps and the final
                // one-second wait.
                Nazwa += "-jedz";
                yield break;
            }
            // 146 and 147 pick item 1, open the editor and select its first block. 147 also calls
            // DebugDol on KreatorNowy when it is present.
            if (nr >= 146)
            {
                bool dol = nr == 147;
                yield return new WaitForSeconds(0.4f);
                t.DebugWybierz(1);
                yield return new WaitForSeconds(0.3f);
                t.DebugEdytuj();
                yield return new WaitForSeconds(0.4f);
                if (wsZarz != null && wsZarz.editor != null) wsZarz.editor.SelectBlock(0);
                yield return new WaitForSeconds(0.6f);
                if (dol)
                {
                    var kre = ctrl.workoutsPanel.GetComponent<KreatorNowy>();
                    if (kre != null) kre.DebugDol();
                }
            }
            yield return new WaitForSeconds(1.0f);
        }

        /// <summary>
        /// One list reused for every raycast in Sprawdz, cleared before each use.
        /// </summary>
        static readonly List<RaycastResult> trafienia = new List<RaycastResult>();

        /// <summary>
        /// Sprawdza, czy każdy aktywny, klikalny przycisk strony jest trafiany raycastem
        /// w swoim środku.
        /// </summary>
        static void Sprawdz(GameObject strona, string co, ref int dobre, ref int zle)
        {
            EventSystem es = EventSystem.current;
            // A missing page or EventSystem counts as one bad result.
            if (strona == null || es == null)
            { UnityEngine.Debug.LogWarning($"[garaz-test] {co}: brak strony albo EventSystem"); zle++; return; }
            // Saves the starting totals so the closing log reports only this call's share.
            int dobre0 = dobre, zle0 = zle;
            foreach (Transform dziecko in strona.transform)
            {
                // Only direct children named "EkranNowy" that are active in the hierarchy are
                // checked.
                if (dziecko.name != "EkranNowy") continue;
                if (!dziecko.gameObject.activeInHierarchy) continue;
                Button[] przyciski = dziecko.GetComponentsInChildren<Button>(false);
                foreach (var przycisk in przyciski)
                {
                    if (!przycisk.isActiveAndEnabled) continue;
                    if (przycisk.targetGraphic == null || !przycisk.targetGraphic.raycastTarget) continue;
                    RectTransform rt = (RectTransform)przycisk.transform;
                    var canvas = rt.GetComponentInParent<Canvas>();
                    // An overlay canvas needs a null camera for screen-point math. Other render
                    // modes use the root canvas's world camera.
                    Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? canvas.rootCanvas.worldCamera : null;
                    Vector2 punkt = GarvoRia.MenuNowePochyl.PunktEkranu(rt, cam, 0.5f, 0.5f);
                    var punkt3 = new Vector3(punkt.x, punkt.y, 0f);
                    // Button centres within 2 pixels of the screen edge or outside it are skipped,
                    // not counted.
                    if (punkt3.x < 2 || punkt3.y < 2 || punkt3.x > Screen.width - 2 || punkt3.y > Screen.height - 2)
                        continue;
                    // Przycisk schowany za RectMaskiem swojego (pod)ekranu to nie błąd.
                    RectMask2D maska = rt.GetComponentInParent<RectMask2D>();
                    // The mask test is skipped when the button is its own mask. A centre outside
                    // the nearest parent mask is skipped.
                    if (maska != null && maska.transform != rt
                        && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)maska.transform, punkt3, cam))
                        continue;
                    PointerEventData ptr = new PointerEventData(es) { position = punkt3 };
                    trafienia.Clear();
                    es.RaycastAll(ptr, trafienia);
                    // EventSystem.RaycastAll sorts its results, so the first hit is the topmost
                    // object under the centre.
                    GameObject trafiony = trafienia.Count > 0 ? trafienia[0].gameObject : null;
                    // A hit on the button or on any of its children counts as good. Anything else,
                    // or no hit, is logged with both paths.
                    if (trafiony != null && (trafiony.transform == rt || trafiony.transform.IsChildOf(rt))) dobre++;
                    else
                    {
                        zle++;
                        UnityEngine.Debug.LogWarning($"[garaz-test] {co}: {Sciezka(rt, dziecko)} zasłonięty przez {(trafiony != null ? Sciezka(trafiony.transform, null) : "nic")}");
                    }
                }
            }
            UnityEngine.Debug.Log($"[garaz-test] {co}: {dobre - dobre0} dobrych, {zle - zle0} złych");
        }

        /// <summary>
        /// Builds a slash path up to but not including do_, or to the root when do_ is null. For
        /// example, "Btn" under "Row" under "EkranNowy" with do_ = EkranNowy gives "Row/Btn". The
        /// 120-character check runs before each insert, so the result can run somewhat past 120.
        /// </summary>
        static string Sciezka(Transform t, Transform do_)
        {
            StringBuilder sb = new StringBuilder(t.name);
            for (Transform up = t.parent; up != null && up != do_ && sb.Length < 120; up = up.parent)
                sb.Insert(0, up.name + "/");
            return sb.ToString();
        }

        // Obrót ekranu: zamiana szerokości z wysokością, safe area kasujemy.
        static IEnumerator Obroc()
        {
            // The old size is read before SetResolution so the log can show it. For example,
            // 1080×2340 becomes 2340×1080 in a window.
            int w = Screen.width, h = Screen.height;
            UiCzytelnosc.DebugSafeArea = new Rect();
            Screen.SetResolution(h, w, FullScreenMode.Windowed);
            UnityEngine.Debug.Log($"[ekrany] zrzut: obrót ekranu {w}×{h} → {h}×{w}");
            yield return new WaitForSeconds(3.0f);
        }
    }
}
