using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Wspólne narzędzia UI dla paneli trasowych: przesuwany napis
    /// (marquee), pomiar miejsca nad dolnymi przyciskami i slot listy.
    /// Panele tworzą się same przez FreeRidePanelHud — ten plik dogrywa im
    /// zachowanie bez dotykania ich kodu.
    public static class SegUi
    {
        static float shiftVal;
        static HudV3Controller dolneHud;

        // ---------- Marquee ----------

        /// Przycięty kontener + jeden tekst; ruch napisu robi UiMarquee.
        public static TMP_Text Marquee(Transform parent, string name, string txt,
                                       float size, Color color, TMP_FontAsset font,
                                       float x, float y, float w, float h)
        {
            var box = EventUi.Rect(name, parent);
            EventUi.TopLeft(box, x, y, w, h);
            box.gameObject.AddComponent<RectMask2D>();      // poza boksem nie widać
            var t = EventUi.Text(box, "T", txt, size, color, font,
                                 TextAlignmentOptions.MidlineLeft, false);
            var rt = t.rectTransform;
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, 0f);
            t.gameObject.AddComponent<UiMarquee>();
            return t;
        }

        // ---------- Pomiar miejsca ----------

        /// Prostokąt elementu w px okna (0,0 = lewy góra) — albo false, jeśli
        /// nieaktywny / nieistniejący.
        public static bool RectOnScreen(RectTransform rt, out Rect r)
        {
            r = default;
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use
            // the root canvas camera.
            Canvas cv = rt.GetComponentInParent<Canvas>();
            cv = cv != null ? cv.rootCanvas : null;
            Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay
                       ? cv.worldCamera : null;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);   // lewy dół
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);   // prawy góra
            float s = EventUi.Scale();
            // Flips Unity's bottom-left screen y to top-left and divides by the UI scale, so the
            // result is in UI points; e.g. corners at y 100..300 on a 1080 px screen with scale 2
            // give yMin 390, yMax 490.
            r = Rect.MinMaxRect(a.x / s, (Screen.height - b.y) / s,
                                b.x / s, (Screen.height - a.y) / s);
            // Rects of 4 pt or less count as absent, so collapsed elements never push panels
            // around.
            return r.width > 4f && r.height > 4f;
        }

        /// O ile panele trasowe muszą zjechać w dół, gdy górne paski hudu
        /// (target, FTP) zajmują więcej niż 230 pt.
        public static float Shift() {
            if (HudNowy.Aktywny) {                                // nowy HUD
                // The cached value is shared with the old-HUD branch below through the same
                // shiftFrame, so both paths compute at most once per frame.
                if (shiftFrame == Time.frameCount) return shiftVal;   // raz na klatkę
                shiftFrame = Time.frameCount;
                float shNow = HudNowy.Ja.DolGoryPx() / EventUi.Scale();     // w pt UI
                var ftNow = FtpTestHud.Instance;                           // pasek przebiegu na górze
                if (ftNow != null && FtpTestRun.Active) shNow = Bottom(ftNow.StatusRt, shNow, true);
                // Panels get 230 pt of top space plus about 12 pt of breathing room; e.g. bars
                // ending at 260 pt give a shift of 42, and anything up to 218 gives 0.
                shiftVal = Mathf.Max(0f, shNow + 12f - 230f);   // oddech ~12pt
                return shiftVal;
            }
            // Without an active workout the old HUD has no top bars, so nothing is cached and the
            // shift is always 0.
            if (!WorkoutRun.Active) return 0f;                    // bez treningu nie ruszamy
            // jedno przeliczenie na klatkę — panele pytają o shift kilka razy
            if (shiftFrame == Time.frameCount) return shiftVal;
            shiftFrame = Time.frameCount;
            float sh = 0f;
            var hw = WorkoutHud.Instance;
            if (hw != null) {
                sh = Bottom(hw.TargetBarRt, sh, false);           // pasek targetu
                sh = Bottom(hw.TargetTextRt, sh, true);           // tekst targetu
            }
            var ft = FtpTestHud.Instance;                         // pasek przebiegu na górze
            if (ft != null && FtpTestRun.Active) sh = Bottom(ft.StatusRt, sh, true);   // FTP
            // oddech ~12pt ponad 230 pt wolnego miejsca
            shiftVal = sh > 0f ? Mathf.Max(0f, sh + 12f - 230f) : 0f;
            return shiftVal;
        }

        /// Dół boksu intensywności treningu (pt UI) — 0, gdy go nie ma.
        public static float LeftBottom()
        {
            if (HudNowy.Aktywny) return 0f;   // nowy HUD: nie dotyczy
            if (!WorkoutRun.Active) return 0f;
            var h = WorkoutHud.Instance;
            return h == null ? 0f : Bottom(h.IntensityRt, 0f, false);   // boks intensywności
        }

        /// Dół elementu na ekranie, pt UI (0 = góra).
        static float Bottom(RectTransform rt, float cur, bool text)
        {
            // Inactive, missing or off-screen elements leave the running maximum unchanged, so
            // calls can be chained over several elements.
            if (rt == null || !rt.gameObject.activeInHierarchy) return cur;
            if (text)
            {
                var t = rt.GetComponent<TMP_Text>();
                // An empty text label takes up no visible space even though its rect exists.
                if (t == null || string.IsNullOrEmpty(t.text)) return cur;   // pusty nic nie zajmuje
            }
            Rect r;
            if (!RectOnScreen(rt, out r)) return cur;
            return Mathf.Max(cur, r.yMax);
        }

        /// Najwyższa górna krawędź dolnych elementów hudu w pasie x0..x1
        /// (liczone tylko te poniżej top) — albo dół okna bez safe area.
        public static float BottomLimit(float x0, float x1, float top)
        {
            // The starting limit is the window bottom above the bottom safe-area inset, used when
            // no button overlaps the band.
            float win = EventUi.CanvasSize().y - EventUi.SafeInsets().w;   // dół okna = H - bot
            // The search through the tree is costly, so the element list is rebuilt only every 2 s
            // or when the controller is gone.
            if (dolneHud == null || Time.unscaledTime - dolneAt > 2f)      // odświeżenie listy co 2 s
            {
                dolneAt = Time.unscaledTime;
                dolneHud = UnityEngine.Object.FindFirstObjectByType<HudV3Controller>();
                dolne.Clear();
                if (dolneHud != null)
                    foreach (var n in DolneNazwy)
                    {
                        var rt = FindDeep(dolneHud.transform, n) as RectTransform;
                        if (rt != null) dolne.Add(rt);
                    }
            }
            foreach (var rt in dolne)
            {
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                if (rt.name == "RadioInfo")             // pusty nie zasłania nic
                {
                    var ri = rt.GetComponent<TMPro.TMP_Text>();
                    if (ri == null || string.IsNullOrEmpty(ri.text)) continue;
                }
                if (!RectOnScreen(rt, out var r)) continue;
                // Only elements that overlap the x0..x1 band horizontally can block the panel.
                if (r.xMax <= x0 || r.xMin >= x1) continue;     // poza pasem — nie przeszkadza
                // Elements starting above top are ignored, so only those below the panel's top
                // lower the limit.
                if (r.yMin < top) continue;                     // nad górną granicą — pomijamy
                win = Mathf.Min(win, r.yMin);                   // widoczny w pasie: zabiera miejsce
            }
            return win;
        }

        /// Miejsce na listę w panelu: od dołu tła statystyk (AscBg / AvgSpdBg /
        /// DistBg) do etykiety sumy (TotalL). Nie dla nowego hudu.
        public static bool ListSlot(Transform panelT, Rect panel, out Rect slot)
        {
            slot = default;
            if (panelT == null || HudNowy.Aktywny) return false;
            Rect a, b;
            // The first background found in this order sets the top of the slot.
            var bg = panelT.Find("AscBg") ?? panelT.Find("AvgSpdBg") ?? panelT.Find("DistBg");
            if (!RectOnScreen(bg as RectTransform, out a)
                || !RectOnScreen(panelT.Find("TotalL") as RectTransform, out b)) return false;
            // Leaves 8 pt under the stats background and 6 pt above the total label; a negative
            // height means there is no room.
            slot = Rect.MinMaxRect(panel.xMin, a.yMax + 8f, panel.xMax, b.yMin - 6f);
            return slot.height > 0f;
        }

        /// Szukanie potomka po nazwie w całym drzewie.
        static Transform FindDeep(Transform root, string name)
        {
            // Depth-first search that returns the first match in child order; a duplicate name
            // deeper in an earlier branch wins.
            for (int i = 0; i < root.childCount; i++)
            {
                var ch = root.GetChild(i);
                if (ch.name == name) return ch;
                var found = FindDeep(ch, name);
                if (found != null) return found;
            }
            return null;
        }

        /// Lewa karta nowego hudu albo transform starego panelu.
        public static RectTransform LewyPanel(FreeRidePanelHud stary)
        {
            if (HudNowy.Aktywny && HudNowy.Ja.LewaKartaRt != null) return HudNowy.Ja.LewaKartaRt;
            return stary != null ? stary.transform as RectTransform : null;
        }

        static int shiftFrame = -1;   // jedno przeliczenie na klatkę
        static readonly string[] DolneNazwy = {
            "MenuBtn", "SettingsBtn", "RadioBtn", "ErgBtn", "FotoBtn", "RadioInfo", "GraphPanel", "GearPanel"
        };
        static readonly List<RectTransform> dolne = new List<RectTransform>();
        /// <summary>
        /// Starts more than 2 s in the past, so the first BottomLimit call always builds the list.
        /// </summary>
        static float dolneAt = -10f;
    }
}
