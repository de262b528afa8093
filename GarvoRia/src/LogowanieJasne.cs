/*
 * Gives the login card a light look by changing only the colours of its existing graphics, and can
 * undo every change afterwards. Zaloz stores the card root and dresses it at once. Krok is then
 * called repeatedly: it rescans the card's graphics on a timer and records each one's original
 * colour in a Wpis. It dresses each graphic when first seen, and again whenever its colour no
 * longer matches the one last applied. Kolor picks the new colour in a fixed order: input fields,
 * small button decorations, buttons by kind, other text, then other shapes. Along the way it may
 * straighten skews and add child layers, which are recorded for cleanup. Zdejmij restores the
 * colours, skews and caret and selection colours, destroys the added layers and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Jasna wersja ekranu logowania. Zmieniają się tylko KOLORY grafik karty
    /// logowania. Układ i wymiary zostają takie, jakie je zbudowała karta.
    /// Zdejmij przywraca pierwotne kolory i usuwa dorzucone warstwy.
    /// </summary>
    public class LogowanieJasne
    {
        /// <summary>Warstwy dorzucane pod grafikami. Przebarwianie je omija.</summary>
        private const string Wnetrze = "JasneWnetrze";
        private const string Pasek = "JasnyPasek";

        // ---------- korzeń skórki ----------

        private Transform karta;

        /// <summary>Czas następnego przeszukania karty. Liczy czas nieskalowany.</summary>
        private float nastepne;

        // ---------- ślady przemiany ----------

        /// <summary>Kolor grafiki z gry i kolor nadany przez skórkę.</summary>
        private readonly Dictionary<Graphic, Wpis> wpisy = new Dictionary<Graphic, Wpis>();

        /// <summary>
        /// Graphics found by the last scan. Krok rechecks colours from this list on every call, so
        /// a graphic that appears between scans is dressed only after the next rescan, up to 0.3 s
        /// later.
        /// </summary>
        private readonly List<Graphic> lista = new List<Graphic>();

        /// <summary>Warstwy tu dorzucone, zdejmowane z ekranem.</summary>
        private readonly List<GameObject> dolozone = new List<GameObject>();

        /// <summary>Pola wpisywania, z ich barwami mrugnika i zaznaczenia.</summary>
        private readonly List<PoleStan> pola = new List<PoleStan>();

        /// <summary>Raz policzone rodzaje przycisków. Rodzaju przycisków RegBtn nie zapamiętuje.</summary>
        private readonly Dictionary<Button, int> rodzaje = new Dictionary<Button, int>();

        /// <summary>
        /// Maps a main button's background to its lime bar, so Krok can keep the bar width in step
        /// when the background's height changes.
        /// </summary>
        private readonly Dictionary<Graphic, RectTransform> paski = new Dictionary<Graphic, RectTransform>();

        /// <summary>
        /// Set in Zaloz from the command line and cleared after the eighth dump.
        /// </summary>
        private bool dziennik;
        /// <summary>
        /// Number of dumps written so far.
        /// </summary>
        private int dziennikIle;

        /// <summary>Ile grafik było widać przy ostatnim wpisie. Dziennik pisze przy zmianie tej liczby, nie co klatkę.</summary>
        private int dziennikWidac = -1;

        /// <summary>Najwcześniejszy czas następnego wpisu dziennika.</summary>
        private float dziennikOd;

        /// <summary>Przycisk do ponownego ubrania po bieżącym Ubierz.</summary>
        private Button ponow;

        private static readonly Color Granat = LogowanieTunel.Granat;
        private static readonly Color Szary = LogowanieTunel.Szary;
        private static readonly Color Ramka = new Color(0.039f, 0.082f, 0.188f, 0.4f);
        private static readonly Color Blad = new Color(0.706f, 0f, 0.165f, 1f);
        private static readonly Color Dobrze = new Color(0.106f, 0.435f, 0.18f, 1f);
        /// <summary>
        /// Same RGB as the selection colour Zapamietaj sets, which uses alpha 0.55 instead.
        /// </summary>
        private static readonly Color LogowanieTunelLimonka = new Color(0.792f, 0.965f, 0.012f, 1f);

        /// <summary>Kolor grafiki przed i po przemianie.</summary>
        private class Wpis
        {
            /// <summary>
            /// The latest colour the game set; Krok overwrites it when the game recolours the
            /// graphic.
            /// </summary>
            public Color gra;
            /// <summary>
            /// Krok compares the live colour against this value to tell whether something else has
            /// recoloured the graphic since it was dressed.
            /// </summary>
            public Color skora;

            public bool bezRamki;

            /// <summary>
            /// Set by Kolor. NaCiemnym counts a parent as a dark backdrop only while this is
            /// Zwykla, and Kolor compares it to spot a button whose kind has changed.
            /// </summary>
            public Rola rola;

            /// <summary>Kąt skosu grafiki przed prostowaniem, NaN gdy go nie zmieniano.</summary>
            public float skos = float.NaN;
        }

        /// <summary>Zdejmuje skos grafiki i pamięta jego pierwotny kąt.</summary>
        private static void Prostuj(Graphic g, Wpis w)
        {
            // Only UiSlantRect graphics with a nonzero skew are touched.
            UiSlantRect s = g as UiSlantRect;
            if (s != null && s.skewDeg != 0f)
            {
                // The NaN check keeps the first recorded angle on repeat calls, so Zdejmij
                // restores the original angle and not 0.
                if (float.IsNaN(w.skos))
                    w.skos = s.skewDeg;
                s.skewDeg = 0f;
                // Marks the mesh for a rebuild so the new skew is drawn.
                s.SetVerticesDirty();
            }
        }

        private enum Rola
        {
            /// <summary>
            /// Default role: no outline, bar or special background.
            /// </summary>
            Zwykla,

            /// <summary>Tło pola z obrysem.</summary>
            PoleTlo,

            /// <summary>Tło przycisku głównego.</summary>
            GlownyTlo,

            /// <summary>Tło przycisku drugorzędnego.</summary>
            DrugiTlo,

            /// <summary>Tło przycisku sprzęgającego.</summary>
            WybranyTlo,
        }

        /// <summary>
        /// True from Zaloz until Zdejmij.
        /// </summary>
        public bool Zalozona
        {
            get { return karta != null; }
        }

        public void Zaloz(Transform kartaLogowania)
        {
            karta = kartaLogowania;
            // Zero puts the next rescan time in the past, so the first Krok scans at once.
            nastepne = 0f;
            // The flag must appear as its own exact argument.
            dziennik = Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-logdump") >= 0;
            Krok();
        }

        public void Krok()
        {
            if (karta == null)
                return;

            if (Time.unscaledTime >= nastepne)
            {
                // Unscaled time keeps rescans running while Time.timeScale is 0.
                nastepne = Time.unscaledTime + 0.3f;
                lista.Clear();
                // Passing true includes inactive children, so hidden parts are already dressed
                // when they are shown.
                karta.GetComponentsInChildren<Graphic>(true, lista);
                foreach (KeyValuePair<Graphic, RectTransform> pozycja in paski)
                {
                    if (pozycja.Key == null || pozycja.Value == null)
                        continue;
                    // Bar width is 16% of the background height, at least 5. A height of 50 gives
                    // 8; a height of 20 gives 3.2, raised to 5.
                    float szerokosc = Mathf.Max(5f, pozycja.Key.rectTransform.rect.height * 0.16f);
                    // The 0.5 tolerance skips tiny differences, so sizeDelta is not rewritten on
                    // every scan.
                    if (Mathf.Abs(pozycja.Value.sizeDelta.x - szerokosc) > 0.5f)
                        pozycja.Value.sizeDelta = new Vector2(szerokosc, 0f);
                }
            }

            for (int i = 0; i < lista.Count; i++)
            {
                Graphic g = lista[i];
                if (g == null)
                    continue;
                string nazwa = g.name;
                // The added layers and TMP sub-meshes are never recoloured here.
                if (nazwa == Wnetrze || nazwa == Pasek || g is TMP_SubMeshUI)
                    continue;
                Wpis w;
                if (!wpisy.TryGetValue(g, out w))
                {
                    // The colour seen on first encounter counts as the game's colour.
                    w = new Wpis { gra = g.color };
                    wpisy[g] = w;
                    Ubierz(g, w);
                }
                else if (g.color != w.skora)
                {
                    // The colour differs from the one applied, so the game changed it. The new
                    // value becomes the game colour and the graphic is dressed again.
                    w.gra = g.color;
                    Ubierz(g, w);
                }
            }

            if (dziennik && lista.Count > 0)
            {
                int widac = 0;
                foreach (Graphic g in lista)
                {
                    if (g != null && g.gameObject.activeInHierarchy)
                        widac++;
                }
                // A dump is written only when the number of active graphics has changed and at
                // least 0.4 s have passed since the last dump.
                if (widac != dziennikWidac && Time.unscaledTime > dziennikOd)
                {
                    dziennikWidac = widac;
                    dziennikOd = Time.unscaledTime + 0.4f;
                    dziennikIle++;
                    // The eighth dump is still written, because Dziennik runs after the flag is
                    // cleared.
                    if (dziennikIle >= 8)
                        dziennik = false;
                    Dziennik();
                }
            }
        }

        public void Zdejmij()
        {
            foreach (KeyValuePair<Graphic, Wpis> pozycja in wpisy)
            {
                Graphic g = pozycja.Key;
                if (g == null)
                    continue;
                // Restores the game colour last recorded, which may be newer than the colour seen
                // when the card was first dressed.
                g.color = pozycja.Value.gra;

                // Skos zdjęty przy prostowaniu wraca przed wyjściem z ekranu.
                if (!float.IsNaN(pozycja.Value.skos))
                {
                    UiSlantRect s = g as UiSlantRect;
                    if (s != null)
                    {
                        s.skewDeg = pozycja.Value.skos;
                        s.SetVerticesDirty();
                    }
                }
            }
            wpisy.Clear();
            lista.Clear();
            rodzaje.Clear();
            paski.Clear();
            foreach (GameObject g in dolozone)
            {
                if (g == null)
                    continue;
                // Destroy takes effect later in the frame. Renaming stops Find(Wnetrze) or
                // Find(Pasek) from matching the dying object, and deactivating hides it at once.
                g.name = "JasneDoUsuniecia";
                g.SetActive(false);
                UnityEngine.Object.Destroy(g);
            }
            dolozone.Clear();
            foreach (PoleStan p in pola)
            {
                if (p.p != null)
                {
                    p.p.caretColor = p.kursor;
                    p.p.selectionColor = p.zaznaczenie;
                }
            }
            pola.Clear();
            // With no card, Krok does nothing and Zalozona reports false.
            karta = null;
        }

        private static float Jasnosc(Color c)
        {
            // Weighted sum of the raw channels with Rec. 709 coefficients. White gives 1 and pure
            // green gives 0.7152.
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        /// <summary>Czysty, nieprzezroczysty akcent limonkowy.</summary>
        private static bool Limonka(Color c)
        {
            // LogowanieTunelLimonka passes: alpha 1, g 0.965, r 0.792, b 0.012, and g − b = 0.953.
            return c.a > 0.6f && c.g > 0.7f && c.r > 0.55f && c.b < 0.35f && c.g - c.b > 0.45f;
        }

        /// <summary>Półprzezroczysta limonka.</summary>
        private static bool Miekka(Color c)
        {
            // Same hue tests as Limonka, but alpha must be in [0.06, 0.45).
            return c.a >= 0.06f && c.a < 0.45f && c.g > 0.7f && c.r > 0.55f && c.b < 0.35f;
        }

        /// <summary>Nieprzezroczysty niebieski.</summary>
        private static bool Niebieski(Color c)
        {
            return c.a > 0.6f && c.b > 0.8f && c.r < 0.25f;
        }

        /// <summary>Wyraźna czerwień.</summary>
        private static bool Czerwien(Color c)
        {
            // For example (0.9, 0.3, 0.3) passes, since r − g = 0.6.
            return c.r > 0.7f && c.g < 0.55f && c.b < 0.55f && c.r - c.g > 0.25f;
        }

        /// <summary>Kolor z podaną przezroczystością.</summary>
        private static Color Z(Color c, float alfa)
        {
            return new Color(c.r, c.g, c.b, alfa);
        }

        /// <summary>Ubiera jedną grafikę.</summary>
        private void Ubierz(Graphic g, Wpis w)
        {
            Color o = w.gra;
            // Cleared first so that only a role change found during this call triggers the redress
            // below.
            ponow = null;

            Color n = Kolor(g, w, o);
            w.skora = n;
            // Assigns only on a change, so an unchanged graphic is not dirtied.
            if (g.color != n)
                g.color = n;

            if (ponow != null)
            {
                Button b = ponow;
                ponow = null;
                // The button's other graphics take their colours from its kind, so they are
                // recoloured after its background changes role.
                OdNowaPod(b);
            }
        }

        /// <summary>Rodzaj przycisku, 0 bez rodzaju, 1 główne, 2 drugorzędne, 3 sprzęgające.</summary>
        private int Rodzaj(Button b)
        {
            // Buttons whose names start with RegBtn are never cached, so their kind follows the
            // game's current colour and can switch between 3 and 2.
            bool reg = b.name.StartsWith("RegBtn");
            int wynik;
            if (!reg && rodzaje.TryGetValue(b, out wynik))
                return wynik;

            Graphic t = b.targetGraphic;
            Color tc;
            Wpis tw;
            // Uses the recorded game colour, because the live colour may already be the skin's
            // Granat.
            tc = t != null ? (wpisy.TryGetValue(t, out tw) ? tw.gra : t.color) : Color.clear;

            // Opaque lime gives 1. An opaque blue RegBtn gives 3. Any other target with alpha ≥
            // 0.06 gives 2. A missing or near-transparent target gives 0.
            wynik = t != null && tc.a >= 0.06f
                && Limonka(tc) ? 1
                : reg && Niebieski(tc) ? 3
                : t != null && tc.a >= 0.06f ? 2
                : 0;

            if (!reg)
                rodzaje[b] = wynik;
            return wynik;
        }

        /// <summary>Pokazuje lub ukrywa pasek i wnętrze dorzucone pod grafiką.</summary>
        private void Czesci(Graphic g, bool pasek, bool wnetrze)
        {
            // Only toggles layers that already exist; missing ones are ignored.
            Transform ko = g.transform.Find(Pasek);
            if (ko != null && ko.gameObject.activeSelf != pasek)
                ko.gameObject.SetActive(pasek);
            Transform w = g.transform.Find(Wnetrze);
            if (w != null && w.gameObject.activeSelf != wnetrze)
                w.gameObject.SetActive(wnetrze);
        }

        /// <summary>Ubiera na nowo wszystkie grafiki przycisku poza jego tłem.</summary>
        private void OdNowaPod(Button b)
        {
            // Recolours only graphics already in wpisy, starting again from their game colour.
            foreach (Graphic g in b.GetComponentsInChildren<Graphic>(true))
            {
                if (g == b.targetGraphic || g.name == Wnetrze || g.name == Pasek)
                    continue;
                if (g is TMP_SubMeshUI)
                    continue;
                Wpis w;
                if (!wpisy.TryGetValue(g, out w))
                    continue;
                Color n = Kolor(g, w, w.gra);
                w.skora = n;
                if (g.color != n)
                    g.color = n;
            }
        }

        /// <summary>
        /// The first matching branch wins, so the order of the checks decides a graphic's look.
        /// Besides returning a colour, branches may set the role, add an outline or bar, straighten
        /// a skew, or set ponow.
        /// </summary>
        private Color Kolor(Graphic g, Wpis w, Color o)
        {
            TMP_Text t = g as TMP_Text;
            TMP_InputField p = g.GetComponentInParent<TMP_InputField>(true);
            if (p != null)
            {
                Zapamietaj(p);
                if (t != null)
                    return g == p.placeholder ? Z(Szary, 0.78f) : Granat;
                // A field background is the field's target graphic, a graphic named SlantBg, or
                // the field's first direct child.
                if (g == p.targetGraphic || g.name == "SlantBg"
                    || (g.transform.parent == p.transform && g.transform.GetSiblingIndex() == 0))
                {
                    w.rola = Rola.PoleTlo;
                    // The white interior is inset by 2 on every side, so Ramka shows only as a
                    // 2-unit border.
                    Obwiedz(g, w, 2f);
                    return Ramka;
                }
                if (g.name == "Edge")
                    return Z(o, 0f);
                // Near-invisible pieces keep their colour; visible ones become Szary at their own
                // alpha.
                return o.a < 0.06f ? o : Z(Szary, o.a);
            }

            Button bt = g.GetComponentInParent<Button>(true);
            // Small non-text decorations inside a button, at most 64 wide, other than its
            // background.
            if (t == null && bt != null && g != bt.targetGraphic && g.rectTransform.rect.width <= 64f)
            {
                if (Miekka(o))
                {
                    w.rola = Rola.PoleTlo;
                    Obwiedz(g, w, 2f);
                    Czesci(g, false, true);
                    return Z(Granat, 0.6f);
                }
                if (Niebieski(o))
                {
                    Czesci(g, false, false);
                    return Granat;
                }
            }

            if (bt != null)
            {
                int r = Rodzaj(bt);
                bool cel = (g == bt.targetGraphic);
                Rola wlasciwie = r == 1 ? Rola.GlownyTlo
                    : r == 3 ? Rola.WybranyTlo
                    : Rola.DrugiTlo;

                // The background already has a role for a different kind, for example a RegBtn
                // that changed from 3 to 2. The role is reset and Ubierz is told to redress the
                // button's other graphics.
                if (cel && r != 0 && w.rola != Rola.Zwykla && w.rola != wlasciwie)
                {
                    w.rola = Rola.Zwykla;
                    ponow = bt;
                }

                if (r == 1 || r == 3)
                {
                    if (cel)
                    {
                        w.rola = wlasciwie;
                        Prostuj(g, w);
                        if (r == 1) PasekLimonki(g);
                        // The lime bar is shown only for main buttons; the white interior is
                        // always hidden.
                        Czesci(g, r == 1, false);
                        return Granat;
                    }
                    if (t != null)
                        return UnityEngine.Color.white;
                    if (o.a >= 0.06f)
                        return Limonka(o) ? o : Z(UnityEngine.Color.white, o.a);
                    return o;
                }

                if (r == 2)
                {
                    if (cel)
                    {
                        w.rola = Rola.DrugiTlo;
                        Obwiedz(g, w, 2.5f);
                        Czesci(g, false, true);
                        return Granat;
                    }
                    if (t != null)
                        return Granat;
                    // Anything whose name, or one of its three nearest ancestors' names, contains
                    // Google keeps its colour.
                    if (o.a < 0.06f || (W(g.transform, "Google")))
                        return o;
                    // Dark pieces stay; light ones become Granat at their own alpha.
                    return Jasnosc(o) <= 0.7f ? o : Z(Granat, o.a);
                }

                // Kind 0: the background keeps its colour and only text and light shapes change.
                if (cel)
                    return o;
                if (t != null)
                    return Napis(g, o);
                if (o.a >= 0.06f)
                    return (Jasnosc(o) <= 0.6f && !Limonka(o)) ? o : Z(Granat, o.a);
                return o;
            }

            // --- reszta tekstu ---
            if (t != null)
            {
                // Text over a dark dressed parent keeps the dark look: bright text becomes lime
                // and dark text stays.
                if (NaCiemnym(g))
                {
                    if (Jasnosc(o) > 0.5f)
                        return LogowanieTunelLimonka;
                    return o;
                }
                return Napis(g, o);
            }

            string nazwa = g.name;
            if (o.a < 0.06f)
                return o;

            // && binds tighter than ||, so Bg is hidden only as a direct child of the card, while
            // Krawedz is hidden anywhere.
            if (g.transform.parent == karta && nazwa == "Bg" || nazwa == "Krawedz")
                return Z(o, 0f);
            if (nazwa == "Avatar" || nazwa.StartsWith("Avatar"))
                return Granat;

            Rect pr = g.rectTransform.rect;
            // Thin lines, 3.5 or less in either dimension, become Granat with alpha capped at
            // 0.28.
            if (pr.height <= 3.5f || pr.width <= 3.5f)
                return Z(Granat, Mathf.Min(0.28f, o.a));
            if (Limonka(o))
                return Z(Granat, o.a);
            if (Niebieski(o))
            {
                if (nazwa == "Spinner")
                    return o;
                Czesci(g, false, false);
                return Granat;
            }
            if (Miekka(o))
            {
                w.rola = Rola.PoleTlo;
                Obwiedz(g, w, 2f);
                Czesci(g, false, true);
                return Ramka;
            }
            if (Jasnosc(o) < 0.36f)
                return (pr.width > 60f && pr.height > 60f) ? Z(o, 0f) : Z(Granat, Mathf.Min(o.a, 0.9f));
            return o;
        }

        /// <summary>Kolor napisu na skórce jasnej. Czerwony zostaje czerwony, zielony w statusie zielony.</summary>
        private Color Napis(Graphic g, Color o)
        {
            if (o.a < 0.06f)
                return o;
            if (Czerwien(o))
                return Z(Blad, o.a);
            // The second test catches plain greens that are not lime.
            if (Limonka(o) || (o.g > 0.6f && o.r < 0.5f && o.b < 0.5f))
            {
                return (g.name == "Status" || W(g.transform, "Status")) ? Z(Dobrze, o.a) : Z(Granat, o.a);
            }
            float j = Jasnosc(o);
            // Luminance 0.9 gives Granat, 0.5 gives Szary with alpha at least 0.85, and 0.3 or
            // below stays as it is.
            if (j > 0.82f)
                return Z(Granat, o.a);

            if (j > 0.3f)
                return Z(Szary, Mathf.Max(o.a, 0.85f));
            return o;
        }

        /// <summary>Czy grafika leży na ciemnym tle: sprawdza dwa najbliższe poziomy rodziców wewnątrz karty.</summary>
        private bool NaCiemnym(Graphic g)
        {
            Transform t = g.transform.parent;
            // Checks at most two ancestors and stops at the card. A parent with no Wpis yet does
            // not count as dark.
            for (int i = 0; i < 2 && t != null && t != karta; i++, t = t.parent)
            {
                Graphic p = t.GetComponent<Graphic>();
                Wpis w;
                if (p != null && wpisy.TryGetValue(p, out w)
                    && w.skora.a > 0.5f && Jasnosc(w.skora) < 0.25f && w.rola == Rola.Zwykla)
                    return true;
            }
            return false;
        }

        /// <summary>Czy nazwa obiektu lub jednego z trzech jego rodziców zawiera fragment.</summary>
        private static bool W(Transform t, string fragment)
        {
            // Four steps cover the object itself and up to three ancestors, compared without
            // regard to case.
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
                if (t.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>Zapamiętuje kolory mrugnika i zaznaczenia pola i ustawia jasne, raz na pole.</summary>
        private void Zapamietaj(TMP_InputField p)
        {
            // Saves the original colours only once, so a second call cannot store the
            // already-light colours as originals.
            foreach (PoleStan z in pola)
                if (z.p == p)
                    return;
            pola.Add(new PoleStan { p = p, kursor = p.caretColor, zaznaczenie = p.selectionColor });
            p.caretColor = Granat;
            p.selectionColor = new Color(0.792f, 0.965f, 0.012f, 0.55f);
        }

        /// <summary>Pole tekstowe z pierwotnymi kolorami mrugnika i zaznaczenia.</summary>
        private class PoleStan
        {
            public TMP_InputField p;
            public Color kursor;
            public Color zaznaczenie;
        }

        /// <summary>Dorzuca pod grafiką białe wnętrze, tak że z grafiki zostaje obrys o podanej grubości.</summary>
        private void Obwiedz(Graphic g, Wpis w, float grubosc)
        {
            // Straightened first so the rectangular inset lines up with the shape. An existing
            // interior is reused, so the thickness from the first call stays.
            Prostuj(g, w);
            if (g.transform.Find(Wnetrze) != null)
                return;
            RectTransform r = EventUi.Rect(Wnetrze, g.transform);
            // As the first child it is drawn over the graphic itself but under the graphic's other
            // children.
            r.SetAsFirstSibling();
            r.anchorMin = UnityEngine.Vector2.zero;
            r.anchorMax = UnityEngine.Vector2.one;
            r.offsetMin = new UnityEngine.Vector2(grubosc, grubosc);
            r.offsetMax = new UnityEngine.Vector2(-grubosc, -grubosc);
            // ignoreLayout keeps layout groups from moving or sizing the layer.
            r.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Graphic obraz = r.gameObject.AddComponent<Image>();
            obraz.color = Color.white;
            // raycastTarget is off so clicks go through the layer.
            obraz.raycastTarget = false;
            dolozone.Add(r.gameObject);
        }

        /// <summary>Limonkowy pasek na lewej krawędzi grafiki.</summary>
        private void PasekLimonki(Graphic g)
        {
            if (g.transform.Find(Pasek) != null)
                return;
            RectTransform r = EventUi.Rect(Pasek, g.transform);
            r.SetAsFirstSibling();
            r.anchorMin = UnityEngine.Vector2.zero;
            // Anchored to the left edge at full height with a left pivot, so only its width is
            // set. Krok keeps that width updated through paski.
            r.anchorMax = new UnityEngine.Vector2(0f, 1f);
            r.pivot = new UnityEngine.Vector2(0f, 0.5f);
            r.anchoredPosition = UnityEngine.Vector2.zero;
            r.sizeDelta = new UnityEngine.Vector2(Mathf.Max(5f, g.rectTransform.rect.height * 0.16f), 0f);
            r.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Graphic obraz = r.gameObject.AddComponent<Image>();
            obraz.color = LogowanieTunelLimonka;
            obraz.raycastTarget = false;
            dolozone.Add(r.gameObject);
            paski[g] = r;
        }

        private void Dziennik()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[logjasne] ").Append("karta, grafik ").Append(lista.Count).Append('\n');
            foreach (Graphic g in lista)
            {
                if (g == null)
                    continue;
                Wpis w;
                if (!wpisy.TryGetValue(g, out w))
                    continue;
                // Path of up to four ancestors below the card, joined with slashes.
                string ścieżka = g.name;
                Transform rodzic = g.transform.parent;
                for (int i = 0; i < 4 && rodzic != null && rodzic != karta; i++, rodzic = rodzic.parent)
                    ścieżka = rodzic.name + "/" + ścieżka;
                Rect r = g.rectTransform.rect;
                // Inactive graphics are left out of the dump.
                if (!g.gameObject.activeInHierarchy)
                    continue;
                // Each line gives the path, type, rounded size, game and skin colours as RGBA hex,
                // and the role.
                sb.Append("[logjasne] + ").Append(ścieżka).Append(" | ")
                  .Append(g.GetType().Name).Append(" | ")
                  .Append(Mathf.RoundToInt(r.width)).Append('×').Append(Mathf.RoundToInt(r.height)).Append(" | ")
                  .Append("gra ").Append(ColorUtility.ToHtmlStringRGBA(w.gra)).Append(" | ")
                  .Append("skórka ").Append(ColorUtility.ToHtmlStringRGBA(w.skora)).Append(" | ")
                  .Append(w.rola).Append('\n');
            }
            Debug.Log(sb.ToString());
        }
    }
}
