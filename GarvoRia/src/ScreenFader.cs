using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Płynne przechodzenie między ekranami: czerń wpływa, na niej napis (tytuł / podpis /
    // uwaga), czerń schodzi i napis znika.
    // Obiekt tworzony w kodzie przy pierwszym użyciu, jeden na całą grę.
    // Użycie z menu:  ScreenFader.FadeThrough(() => { … wsunięcie w czerni … });
    public class ScreenFader : MonoBehaviour
    {
        /// <summary>
        /// Phase timings in seconds, measured with unscaled time so pausing the game does not stall
        /// a fade: fade in 0.18, hold at least 0.05 in black, fade out 0.30.
        /// </summary>
        const float OutSec = 0.18f, HoldSec = 0.05f, InSec = 0.30f;

        static ScreenFader instance;
        Image     black;
        TextMeshProUGUI cap1, cap2, cap3;   // tytuł, podpis, uwaga
        Action pending;
        float t;                    // czas bieżącej fazy
        /// <summary>
        /// Phase only moves 0→1→2→3→0, except FadeThrough and HoldStart can move 3 back to 1 and
        /// HoldStart can start 1 from 0.
        /// </summary>
        int   phase;                // 0 nic, 1 wpływanie, 2 w czerni (czeka), 3 schodzenie
        bool  hold;                 // trzymaj w czerni (dopóki nie puścimy)
        PelnaTrasaPlansza plansza;
        bool  planszaTrwa;
        /// <summary>
        /// Set by PlanszaNaprawa; until then HoldEnd does not drop the hold and only tells the
        /// board the world is ready.
        /// </summary>
        bool  planszaPuszcza;       // zwolnione — napis już nie czeka
        public const int SortNad     = 4090;      // domyślnie: nad całym UI
        /// <summary>
        /// Negative order puts the fader canvas under a HUD canvas at order 0 while staying above
        /// the scene, so the HUD stays visible over the board.
        /// </summary>
        public const int SortPodHudem = -1;       // plansza: NAD sceną, POD kanwą HUD-u

        // Pełna plansza przed jazdą, rysowana na kanwie fadera.
        public static void Plansza(string czesc, string uwaga, TMP_FontAsset font, bool bieg)
        {
            var f = Ensure();
            if (f == null) return;
            // schowaj napisy, gdyby były na ekranie
            if (f.cap1 != null)
            {
                f.cap1.gameObject.SetActive(false);
                f.cap2.gameObject.SetActive(false);
                f.cap3.gameObject.SetActive(false);
            }
            // The board is built once under the fader and reused; later calls only show it again.
            if (f.plansza == null) f.plansza = PelnaTrasaPlansza.Utworz(f.transform);
            f.planszaTrwa = true;
            f.planszaPuszcza = false;
            // KoniecPlanszy sets the order back to SortNad, so every board exit must go through
            // it.
            f.canvas.sortingOrder = SortPodHudem; // nad sceną, pod kanwą HUD-u
            f.plansza.Pokaz(czesc, uwaga, font, bieg);
            // Matches the board to the current black alpha so it does not flash in at full opacity
            // mid-fade.
            f.plansza.Alfa(f.black.color.a);
        }
        public static void PlanszaUwaga(string uwaga)
        { if (instance != null && instance.planszaTrwa) instance.plansza.Uwaga(uwaga); }
        // Plansza puszcza — HoldEnd zdejmie trzymanie czerni; zwraca wynik Naprawa() planszy.
        public static float PlanszaNaprawa()
        {
            if (instance == null || !instance.planszaTrwa) return 0f;
            instance.planszaPuszcza = true;
            // Returns the board's own Naprawa value unchanged; 0 only when no board is up.
            return instance.plansza.Naprawa();
        }
        // Chowa planszę od razu
        public static void PlanszaKoniec()
        { if (instance != null && instance.planszaTrwa) instance.KoniecPlanszy(); }
        public static bool PlanszaTrwa => instance != null && instance.planszaTrwa;
        // true gdy brak planszy albo plansza gotowa
        public static bool PlanszaGotowa
            => instance == null || !instance.planszaTrwa || instance.plansza == null
               || instance.plansza.Gotowa;
        // czas historii planszy; -1 gdy brak
        public static float PlanszaCzas
            => instance != null && instance.planszaTrwa && instance.plansza != null
               ? instance.plansza.CzasHistorii : -1f;
        // t naprawy planszy; -1 gdy brak
        public static float PlanszaNaprawaOd
            => instance != null && instance.planszaTrwa && instance.plansza != null
               ? instance.plansza.NaprawaOd : -1f;
        void KoniecPlanszy()
        {
            planszaTrwa = false;
            planszaPuszcza = false;
            if (plansza != null) plansza.Schowaj();
            if (canvas != null) canvas.sortingOrder = SortNad;
        }

        // inTheDark wykona się gdy czerń jest pełna — tam podmieniasz załadunek / stan menu
        public static void FadeThrough(Action inTheDark)
        {
            var f = Ensure();
            if (f == null) { inTheDark?.Invoke(); return; }
            // A board and a caption fade never overlap; starting a transition removes the board
            // first.
            if (f.planszaTrwa) f.KoniecPlanszy();
            // Actions are chained with +=, so all of them run together once the screen is fully
            // black.
            if (f.phase == 1) { f.pending += inTheDark; return; }       // już wpływa — dołóż akcję
            if (f.phase == 2)   // czerń już trzyma — wykonaj od razu
            {
                // Exceptions are logged, not rethrown, matching Update, so a faulty action cannot
                // leave the fader stuck.
                try { inTheDark?.Invoke(); }
                catch (Exception e) { Debug.LogError("[fader] akcja w czerni: " + e); }
                return;
            }
            if (f.phase == 3)   // schodzi — wróć do wpływania od bieżącej alfy
            { f.pending += inTheDark; f.phase = 1; f.t = Mathf.Clamp01(f.black.color.a) * OutSec; f.black.raycastTarget = true; return; }
            f.pending = inTheDark;
            f.phase = 1; f.t = 0f;
            f.black.raycastTarget = true;
        }

        // trzymaj czerń, dopóki HoldEnd jej nie puści
        public static void HoldStart()
        {
            var f = Ensure(); if (f == null) return;
            f.hold = true;
            // When a fade in or hold is already running only the flag is set; phase 2 then waits
            // until hold clears. A fade out returns to fading in from the current alpha.
            if (f.phase == 0) { f.phase = 1; f.t = 0f; }
            if (f.phase == 3) { f.phase = 1; f.t = Mathf.Clamp01(f.black.color.a) * OutSec; }
            f.black.raycastTarget = true;
        }
        // Puszcza czerń; póki trwa niezwolniona plansza, tylko zgłasza jej gotowość świata.
        public static void HoldEnd()
        {
            if (instance == null) return;
            if (instance.planszaTrwa && !instance.planszaPuszcza)
            {
                if (instance.plansza != null) instance.plansza.SwiatGotowy();
                return;
            }
            instance.hold = false;
        }

        // Napisy na czerni: tytuł, podpis i opcjonalna uwaga
        public static void Napis(string tytul, string podpis, TMP_FontAsset font, string uwaga = null)
        {
            var f = Ensure(); if (f == null) return;
            // Captions replace the board; the board hides its own captions in the same way.
            if (f.planszaTrwa) f.KoniecPlanszy();
            if (f.cap1 == null)
            {
                f.cap1 = f.Linia("Napis", 50f, 34f);
                f.cap2 = f.Linia("Podpis", 30f, -30f);
                f.cap3 = f.Linia("Uwaga", 24f, -80f);
            }
            // A null font keeps each line's current font.
            foreach (var l in new[] { f.cap1, f.cap2, f.cap3 })
                if (font != null) l.font = font;
            f.cap1.text = tytul ?? "";
            f.cap2.text = podpis ?? "";
            f.cap3.text = uwaga ?? "";
            f.cap1.gameObject.SetActive(!string.IsNullOrEmpty(tytul));
            f.cap2.gameObject.SetActive(!string.IsNullOrEmpty(podpis));
            f.cap3.gameObject.SetActive(!string.IsNullOrEmpty(uwaga));
            // New lines start at alpha 0; they are set to the current black alpha so text appears
            // at the same opacity as the screen.
            f.SetAlpha(f.black.color.a); // bieżąca czerń, żeby się nie mignęło
        }
        // czy napis albo plansza jest w użyciu — żeby nie gasić cudzego napisu
        public static bool MaNapis
            => instance != null && (instance.planszaTrwa
               || (instance.cap1 != null && (instance.cap1.gameObject.activeSelf || instance.cap2.gameObject.activeSelf)));
        TextMeshProUGUI Linia(string name, float size, float y)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.04f, 0.5f);   // zostaje centrowane w poziomie
            rt.anchorMax = new Vector2(0.96f, 0.5f);   // niezależnie od rozdzielczości
            // Height is 1.5 times the font size, e.g. 75 for the 50 pt title, leaving room for
            // descenders on one line.
            rt.sizeDelta = new Vector2(0f, size * 1.5f);
            rt.anchoredPosition = new Vector2(0f, y);
            var t = go.GetComponent<TextMeshProUGUI>();
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.color = new Color(1f, 1f, 1f, 0f);
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;   // podpis jednym wierszem, bez skakania
            t.overflowMode    = TextOverflowModes.Ellipsis;  // nadmiar ucięty wielokropkiem
            go.SetActive(false);
            return t;
        }

        static ScreenFader Ensure()
        {
            if (instance != null) return instance;
            var go = new GameObject("ScreenFader", typeof(Canvas), typeof(ScreenFader));
            // One instance survives scene loads; instance only resets to null if this object is
            // destroyed.
            DontDestroyOnLoad(go);
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = SortNad;
            go.AddComponent<GraphicRaycaster>();
            var cs = go.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, 1080);
            // 0.5 weighs width and height equally, so captions scale reasonably on non-16:9
            // screens.
            cs.matchWidthOrHeight = 0.5f;
            var b = new GameObject("Black", typeof(RectTransform), typeof(Image));
            b.transform.SetParent(go.transform, false);
            var rt = (RectTransform)b.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            instance = go.GetComponent<ScreenFader>();
            instance.canvas = c;
            instance.black = b.GetComponent<Image>();
            instance.black.color = new Color(0, 0, 0, 0);
            instance.black.raycastTarget = false;       // przepuszcza kliki, póki nic nie wpływa
            return instance;
        }
        Canvas canvas;

        void Update()
        {
            if (phase == 0) return;
            t += Time.unscaledDeltaTime;
            if (phase == 1)
            {
                SetAlpha(Mathf.Clamp01(t / OutSec));
                if (t >= OutSec)
                {
                    // Cleared, with phase 2 set, before invoking so an action that calls
                    // FadeThrough runs the new action at once instead of rerunning itself.
                    var a = pending; pending = null;
                    phase = 2; t = 0f;
                    try { a?.Invoke(); } catch (Exception e) { Debug.LogError("[fader] akcja w czerni: " + e); }
                }
            }
            else if (phase == 2)
            {
                // Phase 2 lasts at least HoldSec; with hold set it lasts until HoldEnd clears it.
                if (t >= HoldSec && !hold) { phase = 3; t = 0f; }  // hold: trzymaj do puszczenia
            }
            else
            {
                float u = Mathf.Clamp01(t / InSec);
                // Smoothstep 3u²−2u³: the fade out starts and ends slowly, e.g. u = 0.5 gives 0.5
                // and u = 0.25 gives about 0.16.
                float s = u * u * (3 - 2 * u);
                SetAlpha(1f - s);
                if (u >= 1f)
                {
                    phase = 0;
                    // Clicks pass through again only once the black is fully gone.
                    black.raycastTarget = false;
                    if (cap1 != null) { cap1.gameObject.SetActive(false); cap2.gameObject.SetActive(false); cap3.gameObject.SetActive(false); }
                    // koniec przejścia zamyka też planszę
                    if (planszaTrwa) KoniecPlanszy();
                }
            }
        }

        void SetAlpha(float a)
        {
            var c = black.color; c.a = a; black.color = c;
            if (cap1 != null)
            {
                cap1.color = new Color(1f, 1f, 1f, a);
                // The subtitle keeps its own tint; only its alpha follows the fade. The note is
                // drawn at 70 % opacity.
                cap2.color = new Color(0.79f, 0.96f, 0.01f, a);
                cap3.color = new Color(1f, 1f, 1f, a * 0.7f);
            }
            if (planszaTrwa && plansza != null) plansza.Alfa(a);
        }
    }
}
