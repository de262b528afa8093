/*
 * Shows gamification messages as UI built at runtime: a large centre celebration followed by a
 * card, a card alone near the top, or a one-line strip at the bottom. Pokaz puts each Komunikat on
 * one of two first-in-first-out queues, one for the strip and one for everything else. A
 * persistent component is created on first use and builds its canvases on its first Update. From
 * then on, each frame it starts, animates and ends at most one top message and one strip, and the
 * two run independently. Zacznij and ZacznijPasek set content and layout once per message, the
 * Animuj methods only fade, scale and move through keyframe curves from K, and after each message
 * a short gap must pass before the next one on the same side.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// KOMUNIKATY GAMIFIKACJI.
    ///
    /// Jeden klocek na ekranie naraz. Nowy przychodzi dopiero, gdy poprzedni zejdzie
    /// i minie krótka przerwa. Góra (duża i karta) czeka też, dopóki widać toast SEG.
    /// Pasek u dołu ma własną kolejkę i gra niezależnie od góry.
    ///
    /// Komunikaty z jazdy nie grają, gdy HUD jest schowany.
    /// </summary>
    public class Komunikaty : MonoBehaviour
    {
        // Singleton — grają zwykłe klasy usług, nie obiekty sceny.
        static Komunikaty inst;

        /// <summary>
        /// Created lazily on first access and marked DontDestroyOnLoad, so it survives scene loads
        /// and callers never need an object placed in a scene.
        /// </summary>
        static Komunikaty Inst
        {
            get
            {
                if (inst == null)
                {
                    var go = new GameObject("Komunikaty");
                    DontDestroyOnLoad(go);
                    inst = go.AddComponent<Komunikaty>();
                }
                return inst;
            }
        }

        /// <summary>
        /// A null message is ignored. Pasek messages go to the strip queue and every other kind
        /// goes to the top queue. Nothing is deduplicated, so the same message queued twice plays
        /// twice.
        /// </summary>
        public static void Pokaz(Komunikat k)
        {
            if (k == null) return;
            if (k.rodzaj == KomRodzaj.Pasek) Inst.kolejkaPaska.Enqueue(k);
            else Inst.kolejka.Enqueue(k);
        }

        /// <summary>Góra zajęta bieżącym komunikatem.</summary>
        public static bool ZajetaGora => inst != null && inst.biezacy != null;

        /// <summary>Czy karta albo środek są właśnie widoczne.</summary>
        public static bool KartaWidac => inst != null && inst.grKarta != null && inst.grKarta.alpha > 0.05f;
        /// <summary>
        /// These status properties read the inst field, not Inst, so checking them never creates
        /// the component; before it exists they return false. Visibility is judged by CanvasGroup
        /// alpha, with a lower threshold for the centre than for the card.
        /// </summary>
        public static bool SrodekWidac => inst != null && inst.grSrodek != null && inst.grSrodek.alpha > 0.02f;

        // ─── ZAIMKI ────────────────────────────────────────────────────────────
        //
        // Płeć z ustawień gracza (bramevel.gender), chyba że PlecModelu.Wymus ją narzuca.
        public static bool Kobieta
        {
            get
            {
                // A value of zero or above in PlecModelu.Wymus wins over the stored player
                // preference, and only 1 counts as Kobieta; a negative value falls back to the
                // PlayerPrefs string, where only "K" counts.
                if (PlecModelu.Wymus >= 0) return PlecModelu.Wymus == 1;
                return PlayerPrefs.GetString("bramevel.gender", "M") == "K";
            }
        }

        /// <summary>
        /// These are evaluated on every read, so strings built from them take the setting in force
        /// at the moment they are built.
        /// </summary>
        public static string Zdobyl      => Kobieta ? "ZDOBYŁAŚ"      : "ZDOBYŁEŚ";
        public static string Przejechal  => Kobieta ? "PRZEJECHAŁAŚ"  : "PRZEJECHAŁEŚ";
        public static string Wsrod       => Kobieta ? "WŚRÓD KOBIET" : "WŚRÓD MĘŻCZYZN";

        // ────────────────────────────────┐
        static readonly Kol Szara = new Kol
        {
            baza = new Color(.29f, .333f, .439f),
            jasny = new Color(.42f, .463f, .565f),
            ciemny = new Color(.22f, .255f, .353f)
        };
        /// <summary>
        /// Card distance from the top edge and strip distance from the bottom edge, in canvas
        /// units; both are reused by the animations each frame.
        /// </summary>
        const float GoraKarty = 230f, DolPaska = 120f;
        // Żeby człowiek zdążył zjechać wzrokiem i przeczytać.
        const float CzasDuzej = 7.6f, CzasKarty = 6.4f, CzasPaska = 3.2f, CzasProblemu = 6f;
        /// <summary>
        /// Przerwa is the gap in seconds after any message before the next one on the same side may
        /// start; DuzaCoSek is the minimum spacing between two Duza messages played during riding.
        /// </summary>
        const float Przerwa = 0.35f, DuzaCoSek = 60f;
        // ────────────────────────────────┘

        internal struct Kol
        {
            public Color baza;
            public Color jasny;
            public Color ciemny;
        }

        /// <summary>
        /// Top messages (Duza and Karta) and Pasek messages have separate queues, so a strip never
        /// waits for the top and the reverse.
        /// </summary>
        readonly Queue<Komunikat> kolejka = new Queue<Komunikat>();
        readonly Queue<Komunikat> kolejkaPaska = new Queue<Komunikat>();
        /// <summary>
        /// Null means that side is free; a non-null value is the message being animated, and its
        /// fields are read again every frame.
        /// </summary>
        Komunikat biezacy, biezacyPasek;
        /// <summary>
        /// start is when the current top message began; wolneOd is the earliest time the next top
        /// message may start. Both use Time.unscaledTime.
        /// </summary>
        float start, wolneOd;
        float startPaska, wolnyPasekOd;
        KomRodzaj grany;                 // realna wielkość tego komunikatu
        /// <summary>
        /// -999 keeps the first Duza message from being turned into a card, because the elapsed
        /// time from -999 is always above 60 seconds. problemPaska keeps Problem() of the current
        /// strip for AnimujPasek.
        /// </summary>
        float ostatniaDuza = -999f; bool problemPaska;

        // Góra ekranu — duża w środku i karta.
        Canvas canvas;
        /// <summary>
        /// grSrodek fades the whole centre group, grTekst fades only its title and line, and
        /// grKarta fades the card; the animations drive them separately.
        /// </summary>
        CanvasGroup grSrodek, grTekst, grKarta;
        RectTransform srodek, promienieRt, karta;
        /// <summary>
        /// Procedural shapes whose shape and colours are set per message through Ustaw in Zacznij
        /// and ZacznijPasek.
        /// </summary>
        KomunikatGrafika cien, blask, promienie, koronaDuza, koronaMala, stoperMaly, flagaMala;
        TMP_Text tytul, linia, kTytul, kLinia, liczbaDuza, liczbaMala;
        TMP_Text klocekDuzyNr, klocekMalyNr;
        RectTransform ikDuzaRt, ikMalaRt;
        UiSlantRect kPas, klocekDuzy, klocekMaly, pTlo;

        // Przycisk na karcie (Zostań drugi / Jedź odebrać).
        Button kPrzycisk; TMP_Text kPrzyciskT; RectTransform kPrzyciskRt;

        // Dół ekranu — pasek z ikoną i jedną linią tekstu.
        Canvas canvasPaska; CanvasGroup grPasek;
        RectTransform pasek;
        KomunikatGrafika okPasek; TMP_Text pTekst;

        /// <summary>
        /// The result of the parse is not checked, so a string that fails to parse yields whatever
        /// Color the out parameter holds.
        /// </summary>
        static Color H(string hex)
        {
            Color c;
            ColorUtility.TryParseHtmlString(hex, out c);
            return c;
        }

        /// <summary>
        /// Builds a base, light and dark triple for each colour; the default branch covers Limonka
        /// and any other value.
        /// </summary>
        internal static Kol Kolory(KomKolor k)
        {
            switch (k)
            {
                case KomKolor.Zloto:
                    return new Kol { baza = H("#F5B400"), jasny = H("#FFD84D"), ciemny = H("#C48A00") };
                case KomKolor.Srebro:
                    return new Kol { baza = H("#C2CAD6"), jasny = H("#F4F6FA"), ciemny = H("#8C96A6") };
                case KomKolor.Braz:
                    return new Kol { baza = H("#CF7838"), jasny = H("#F3A56A"), ciemny = H("#97521E") };
                case KomKolor.Czerwien:
                    return new Kol { baza = HudSkin.Red, jasny = H("#FF8FA6"), ciemny = H("#B81E40") };
                case KomKolor.Neutralny:
                    return new Kol { baza = HudSkin.Text2, jasny = HudSkin.TextHi, ciemny = HudSkin.Muted };
                default:
                    return new Kol { baza = HudSkin.Lime, jasny = H("#E3FF6B"), ciemny = H("#9DBB0E") };
            }
        }

        /// <summary>
        /// Runs once from Update when canvas is still null. Every field it assigns is used without
        /// further null checks by Zacznij, ZacznijPasek and the animations.
        /// </summary>
        void Build()
        {
            // The top elements share this canvas, and the strip gets its own canvas further down,
            // so Zacznij and ZacznijPasek can give each side its own sortingOrder.
            canvas = EventUi.MakeCanvas("KomunikatyCanvas", 33, transform);
            var corner = EventUi.Rect("Root", canvas.transform);

            // ── DUŻA: świętowanie w samym środku ───────────────────────────────
            srodek = EventUi.Rect("Srodek", corner);
            // The centre is a 1920 by 1080 box hung from the top middle of the canvas, and its
            // children are placed with W inside that box, so an x of 960 is its horizontal middle.
            EventUi.Place(srodek, new Vector2(.5f, 1), new Vector2(.5f, .6944444f),
                          new Vector2(0, -330), new Vector2(1920, 1080));
            grSrodek = srodek.gameObject.AddComponent<CanvasGroup>();
            // The group starts hidden and never takes clicks; AnimujDuza raises its alpha.
            grSrodek.blocksRaycasts = false; grSrodek.alpha = 0;

            // All three shapes share the centre x of 960; the glow and rays sit at the same point
            // as the large icon, and the shadow sits lower, under the text.
            cien      = Grafika(srodek, "Cien", 960, 510, 1260, 260);
            blask     = Grafika(srodek, "Blask", 960, 330, 600, 600);
            promienie = Grafika(srodek, "Promienie", 960, 330, 800, 800);
            promienieRt = promienie.rectTransform;

            // Ikona albo liczba nad tytułem.
            ikDuzaRt = EventUi.Rect("IkonaDuza", srodek);
            // Holds whichever of the crown, number or block is active; Zacznij switches them per
            // message through SetActive.
            W(ikDuzaRt, 960, 330, 600, 290);
            koronaDuza = Grafika(ikDuzaRt, "Korona", 300, 145, 240, 195);

            liczbaDuza = EventUi.Text(ikDuzaRt, "Liczba", "", 170, HudSkin.Lime, UiRuntimeFonts.Display,
                                      TextAlignmentOptions.Center);
            W(liczbaDuza.rectTransform, 300, 150, 600, 200);
            liczbaDuza.fontStyle = FontStyles.Italic;

            // The block card and its number are centred in the icon box, which is 600 wide, at
            // (300, 150).
            klocekDuzy = EventUi.Card(ikDuzaRt, "Klocek", HudSkin.Lime, 10);
            klocekDuzy.maxSkew = 40; W(klocekDuzy.rectTransform, 300, 150, 210, 200);
            klocekDuzyNr = EventUi.Text(klocekDuzy.rectTransform, "Nr", "", 150, HudSkin.Ink, UiRuntimeFonts.Display,
                                        TextAlignmentOptions.Center);
            klocekDuzyNr.fontStyle = FontStyles.Italic;

            // Title and line live under their own CanvasGroup so AnimujDuza can fade and slide
            // them in after the icon.
            var tekstS = EventUi.Rect("Tekst", srodek); W(tekstS, 960, 525, 1440, 140);
            grTekst = tekstS.gameObject.AddComponent<CanvasGroup>();
            tytul = EventUi.Text(tekstS, "Tytul", "", 68, HudSkin.TextHi, UiRuntimeFonts.Display,
                                 TextAlignmentOptions.Center);
            EventUi.TopLeft(tytul.rectTransform, 0, 0, 1440, 84); tytul.fontStyle = FontStyles.Italic;
            // Auto-sizing shrinks long titles down to 68% of the given size instead of
            // overflowing.
            Dopasuj(tytul, 68);
            linia = EventUi.Text(tekstS, "Linia", "", 22, HudSkin.Lime, UiRuntimeFonts.DisplaySemi,
                                 TextAlignmentOptions.Center);
            EventUi.TopLeft(linia.rectTransform, 0, 98, 1440, 30); linia.characterSpacing = 3;
            Dopasuj(linia, 22);
            // Bez obrysu — cień pod literą.
            foreach (var t in new[] { tytul, linia }) { t.outlineWidth = 0; Cien(t); }

            // ── KARTA: u góry ekranu ───────────────────────────────────────────
            karta = EventUi.Rect("Karta", corner);
            grKarta = karta.gameObject.AddComponent<CanvasGroup>();
            grKarta.alpha = 0; grKarta.blocksRaycasts = false;

            // The card background is stretched to the whole card, so it follows the width that
            // Zacznij sets per message.
            var tlo = EventUi.Card(karta, "Tlo", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, .94f), 10);
            EventUi.Stretch(tlo.rectTransform, 0, 0, 0, 0);
            kPas = EventUi.Card(karta, "Pas", HudSkin.Lime, 10);
            kPas.maxSkew = 40; EventUi.Place(kPas.rectTransform, Vector2.zero, Vector2.zero,
                                             new Vector2(9, 0), new Vector2(11, 110));

            ikMalaRt = EventUi.Rect("IkonaMala", karta);
            EventUi.TopLeft(ikMalaRt, 40, 15, 84, 80);
            koronaMala = Grafika(ikMalaRt, "Korona", 42, 40, 72, 58);
            stoperMaly = Grafika(ikMalaRt, "Stoper", 42, 40, 62, 62);
            flagaMala = Grafika(ikMalaRt, "Flaga", 42, 40, 62, 62);
            // The small number is wider than its icon box and offset by -10, and its negative line
            // spacing pulls the unit line that Zacznij adds closer to the digits.
            liczbaMala = EventUi.Text(ikMalaRt, "Liczba", "", 30, HudSkin.Lime, UiRuntimeFonts.Display,
                                      TextAlignmentOptions.Center);
            EventUi.TopLeft(liczbaMala.rectTransform, -10, 8, 104, 64);
            liczbaMala.fontStyle = FontStyles.Italic; liczbaMala.lineSpacing = -20;
            klocekMaly = EventUi.Card(ikMalaRt, "Klocek", HudSkin.Lime, 10);
            klocekMaly.maxSkew = 20; W(klocekMaly.rectTransform, 42, 40, 58, 58);
            klocekMalyNr = EventUi.Text(klocekMaly.rectTransform, "Nr", "", 40, HudSkin.Ink, UiRuntimeFonts.Display,
                                        TextAlignmentOptions.Center);
            klocekMalyNr.fontStyle = FontStyles.Italic;

            kTytul = EventUi.Text(karta, "Tytul", "", 32, HudSkin.TextHi, UiRuntimeFonts.Display,
                                  TextAlignmentOptions.Left);
            kTytul.fontStyle = FontStyles.Italic; Dopasuj(kTytul, 32);
            kLinia = EventUi.Text(karta, "Linia", "", 15, HudSkin.Text2, UiRuntimeFonts.DisplaySemi,
                                  TextAlignmentOptions.Left);
            kLinia.characterSpacing = 1.5f; Dopasuj(kLinia, 15);

            // Przycisk (Zostań drugi / Jedź odebrać) na karcie.
            kPrzycisk = EventUi.Button(karta, "Przycisk", "", EventUi.BtnStyle.Primary, () => {
                // Snapuj callback i tylko potem chowaj karte. Jesli akcja wyrzuci wyjatek, nie wolno jej polknac w milczeniu.
                System.Action akcja = biezacy != null ? biezacy.akcja : null;
                // The action is read before Zakoncz because Zakoncz sets biezacy to null. The card
                // is hidden before the action runs, so the action may queue new messages, and an
                // exception from it is only logged with its message.
                Zakoncz();
                try { if (akcja != null) akcja(); }
                catch (System.Exception e) { Debug.Log("[komunikaty] przycisk: " + e.Message); }
            }, out kPrzyciskT, 20, 12);
            // The rectangle is kept so Zacznij can pin the button to the card's top-right corner
            // and size it to its label.
            kPrzyciskRt = kPrzycisk.transform as RectTransform;
            kPrzyciskT.fontStyle = FontStyles.Italic | FontStyles.UpperCase;
            // Hidden by default; Zacznij shows it only for messages with a button label that are
            // not jazda.
            kPrzycisk.gameObject.SetActive(false);

            // ── PASEK: dół ekranu ──────────────────────────────────────────────
            canvasPaska = EventUi.MakeCanvas("KomunikatyPasekCanvas", 33, transform);
            // The strip has a separate canvas from the top, so ZacznijPasek can change its
            // sortingOrder alone.
            var pole = EventUi.Rect("Root", canvasPaska.transform);
            pasek = EventUi.Rect("Pasek", pole);
            grPasek = pasek.gameObject.AddComponent<CanvasGroup>();
            grPasek.alpha = 0; grPasek.blocksRaycasts = false;

            // The background stretches to the whole strip, whose width ZacznijPasek sets from the
            // text.
            pTlo = EventUi.Card(pasek, "Tlo", new Color(HudSkin.Navy2.r, HudSkin.Navy2.g, HudSkin.Navy2.b, .96f), 10);
            EventUi.Stretch(pTlo.rectTransform, 0, 0, 0, 0);

            // The icon centre sits 37 units from the strip's left edge, and the text starts at 66,
            // which ZacznijPasek also uses for its width sum.
            okPasek = Grafika(pasek, "Ok", 0, 0, 30, 30);
            EventUi.Place(okPasek.rectTransform, new Vector2(0, .5f), new Vector2(.5f, .5f),
                          new Vector2(37, 0), new Vector2(30, 30));
            pTekst = EventUi.Text(pasek, "Tekst", "", 18, HudSkin.TextHi, UiRuntimeFonts.DisplaySemi,
                                  TextAlignmentOptions.Left);
            EventUi.Place(pTekst.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f),
                          new Vector2(66, 0), new Vector2(900, 40));
            pTekst.characterSpacing = 3;
        }

        /// <summary>
        /// Adds a CanvasRenderer only when missing and turns off raycastTarget, so the decorative
        /// shapes never catch clicks meant for the button or the game.
        /// </summary>
        internal static KomunikatGrafika Grafika(RectTransform parent, string name, float cx, float cy, float w, float h)
        {
            var rt = EventUi.Rect(name, parent);
            if (rt.GetComponent<CanvasRenderer>() == null) rt.gameObject.AddComponent<CanvasRenderer>();
            var g = rt.gameObject.AddComponent<KomunikatGrafika>();
            g.raycastTarget = false;
            W(rt, cx, cy, w, h);
            return g;
        }

        /// <summary>Środek (cx, cy) liczony od lewego górnego rogu rodzica.</summary>
        internal static void W(RectTransform rt, float cx, float cy, float w, float h)
        {
            // Anchors sit at the parent's top-left and the pivot at the centre, so the given point
            // is the element's middle. The y value is negated because UI y grows upward; for
            // example, (960, 330) becomes anchoredPosition (960, -330).
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(.5f, .5f);
            rt.anchoredPosition = new Vector2(cx, -cy);
            rt.sizeDelta = new Vector2(w, h);
        }

        internal static void Dopasuj(TMP_Text t, float size)
        {
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            // The minimum is 68% of the maximum; for example, a size of 68 gives a minimum of
            // 46.24.
            t.fontSizeMin = size * 0.68f;
        }

        static void Cien(TMP_Text t)
        {
            var m = t.fontMaterial;
            // The underlay is applied only when the material's shader has the underlay colour
            // property; otherwise the text is left as it was.
            if (m != null && m.HasProperty(ShaderUtilities.ID_UnderlayColor))
            {
                m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0, 0, 0, .65f));
                m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -.6f);
                m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, .6f);
                t.fontMaterial = m;
            }
        }

        // ───────────────────────────────────────────────────────────────────────
        // CZAS, KOLEJKA I CIĄG WEJŚCIA
        // ───────────────────────────────────────────────────────────────────────

        void Update()
        {
            // The UI is built on the first frame rather than on creation, so Pokaz can queue
            // messages before any canvas exists.
            if (canvas == null) Build();
            // Unscaled time keeps message timing independent of Time.timeScale, so pausing or
            // slowing the game does not stretch it.
            float teraz = Time.unscaledTime;

            if (biezacy == null)
            {
                // A new top message waits for three things: the top must be free, the gap after
                // the last one must have passed, and no SEG toast may be visible.
                if (kolejka.Count > 0 && teraz >= wolneOd && !SegToast.Widac)
                {
                    var k = kolejka.Dequeue();
                    // A jazda message taken from the queue while the HUD is hidden is dropped, not
                    // requeued. wolneOd is not advanced, so the next message may start on the next
                    // frame.
                    if (!k.jazda || !HudV3Controller.BezHud) Zacznij(k);
                }
            }
            else
            {
                // Elapsed seconds since Zacznij; the Duza animation turns them into a fraction of
                // its duration itself.
                float t = teraz - start;
                float czas = CzasGory();
                if (grany == KomRodzaj.Duza) AnimujDuza(t);
                else AnimujKarte(t, czas);
                // A jazda message ends early as soon as the HUD is hidden.
                if (t >= czas || (biezacy.jazda && HudV3Controller.BezHud)) Zakoncz();
            }

            if (biezacyPasek == null)
            {
                // The strip needs only its own gap and ignores the SEG toast, unlike the top.
                if (kolejkaPaska.Count > 0 && teraz >= wolnyPasekOd)
                {
                    var k = kolejkaPaska.Dequeue();
                    // The same drop rule as for the top: a jazda strip dequeued while the HUD is
                    // hidden is discarded.
                    if (!k.jazda || !HudV3Controller.BezHud) ZacznijPasek(k);
                }
            }
            else
            {
                float t = teraz - startPaska;
                // Worked out every frame from the message itself.
                float czas = CzasPaskaDla(biezacyPasek);
                AnimujPasek(t, czas);
                if (t >= czas || (biezacyPasek.jazda && HudV3Controller.BezHud)) ZakonczPasek();
            }
        }

        /// <summary>
        /// A message played as Duza always lasts CzasDuzej and ignores czas. A card, including a
        /// Duza turned into a card, uses its own positive czas, otherwise CzasKarty.
        /// </summary>
        float CzasGory()
        {
            if (grany == KomRodzaj.Duza) return CzasDuzej;
            return biezacy != null && biezacy.czas > 0f ? biezacy.czas : CzasKarty;
        }

        static bool Problem(Komunikat k)
        {
            // Only these two colours count as a problem; they give a strip the exclamation icon
            // and the longer duration.
            return k.kolor == KomKolor.Czerwien || k.kolor == KomKolor.Zloto;
        }

        /// <summary>
        /// For example, a strip with czas 0 and KomKolor.Czerwien lasts 6 s, one with
        /// KomKolor.Limonka lasts 3.2 s, and a positive czas always wins.
        /// </summary>
        static float CzasPaskaDla(Komunikat k)
        {
            if (k.czas > 0f) return k.czas;
            return Problem(k) ? CzasProblemu : CzasPaska;
        }

        /// <summary>Co narysować dla danego rodzaju. Tu żyje WSZYSTKO wiedzące o
        /// kolorach, żeby w Update było tylko animowanie.</summary>
        void Zacznij(Komunikat k)
        {
            // start is what Update subtracts from the current time, so it must be set before the
            // first animated frame.
            biezacy = k; start = Time.unscaledTime;
            // W trakcie jazdy duża gra co najwyżej raz na minutę; częstsza
            // zostaje zagrana jako sama karta.
            grany = k.rodzaj;
            // For example, a jazda Duza at 100 s plays as Duza; the next at 130 s plays as a card
            // and leaves ostatniaDuza at 100; the one at 165 s plays as Duza again. A Duza that is
            // not jazda always plays big, but it still updates the timestamp.
            if (grany == KomRodzaj.Duza && k.jazda && Time.unscaledTime - ostatniaDuza < DuzaCoSek)
                grany = KomRodzaj.Karta;
            if (grany == KomRodzaj.Duza) ostatniaDuza = Time.unscaledTime;

            // Jazda messages draw at order 33 and the rest at 45, so messages that are not jazda
            // draw above canvases with a lower order.
            canvas.sortingOrder = k.jazda ? 33 : 45;
            var c = Kolory(k.kolor);
            // Only the crown colours switch to Szara for KoronaSzara; the glow, rays, stripe and
            // numbers still use the colours of k.kolor.
            var ik = k.ikona == KomIkona.KoronaSzara ? Szara : c;
            // Both crown icon kinds show the same crown shape and differ only in colour.
            bool korona = k.ikona == KomIkona.Korona || k.ikona == KomIkona.KoronaSzara;

            // Góra — duża.
            blask.Ustaw(KomunikatGrafika.Ksztalt.Poswiata, Alfa(c.baza, k.kolor == KomKolor.Srebro ? .45f : .5f), c.jasny, c.ciemny);
            // The centre graphics are set even when the message plays as a card; grSrodek stays at
            // alpha 0 then, so they stay unseen.
            promienie.Ustaw(KomunikatGrafika.Ksztalt.Promienie, Alfa(c.baza, .5f), c.jasny, c.ciemny);
            cien.Ustaw(KomunikatGrafika.Ksztalt.Cien, new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, .78f), Color.clear, Color.clear);
            koronaDuza.Ustaw(KomunikatGrafika.Ksztalt.Korona, ik.baza, ik.jasny, ik.ciemny);
            koronaDuza.gameObject.SetActive(korona);

            liczbaDuza.gameObject.SetActive(k.ikona == KomIkona.Liczba);
            liczbaDuza.text = k.liczba + (string.IsNullOrEmpty(k.jednostka) ? "" : "<size=40%> " + k.jednostka + "</size>");
            liczbaDuza.color = c.baza;
            klocekDuzy.gameObject.SetActive(k.ikona == KomIkona.Klocek);
            klocekDuzy.color = c.baza; klocekDuzyNr.text = k.liczba;

            // Null title or line become empty strings, so the previous message's text never
            // lingers.
            tytul.text = k.tytul ?? ""; linia.text = k.linia ?? ""; linia.color = c.jasny;

            // Karta. Przycisk (Zostań drugi / Jedź odebrać) poszerza ją o swoją szerokość.
            bool zPrzyciskiem = !string.IsNullOrEmpty(k.przycisk) && !k.jazda;
            // kw stays 0 without a button, which keeps the width sums below unchanged.
            float kw = 0f;
            kPrzycisk.gameObject.SetActive(zPrzyciskiem);
            if (zPrzyciskiem)
            {
                kPrzyciskT.text = k.przycisk;
                kPrzyciskT.ForceMeshUpdate(false, false);
                // ForceMeshUpdate makes preferredWidth reflect the new label. The button is at
                // least 170 wide, and otherwise 52 wider than its text.
                kw = Mathf.Max(170f, kPrzyciskT.preferredWidth + 52f);
            }
            // For example, a label 180 wide gives kw 232 and a card 932 wide; a narrow label gives
            // kw 170 and 900; without a button the card is 800.
            float kSx = zPrzyciskiem ? 900f + Mathf.Max(0f, kw - 200f) : 800f;
            kPas.color = c.baza;

            koronaMala.Ustaw(KomunikatGrafika.Ksztalt.Korona, ik.baza, ik.jasny, ik.ciemny);
            koronaMala.gameObject.SetActive(korona);
            stoperMaly.Ustaw(KomunikatGrafika.Ksztalt.Stoper, c.baza, c.jasny, c.ciemny);
            stoperMaly.gameObject.SetActive(k.ikona == KomIkona.Stoper);
            flagaMala.Ustaw(KomunikatGrafika.Ksztalt.Flaga, c.baza, c.jasny, new Color(HudSkin.Ink.r, HudSkin.Ink.g, HudSkin.Ink.b, .35f));
            flagaMala.gameObject.SetActive(k.ikona == KomIkona.Flaga);
            liczbaMala.gameObject.SetActive(k.ikona == KomIkona.Liczba);
            liczbaMala.text = k.liczba + (string.IsNullOrEmpty(k.jednostka) ? "" : "\n<size=45%>" + k.jednostka + "</size>");
            liczbaMala.color = c.baza;
            klocekMaly.gameObject.SetActive(k.ikona == KomIkona.Klocek);
            klocekMaly.color = c.baza; klocekMalyNr.text = k.liczba;

            // The left text margin is 140 when an icon is shown and 44 when there is none.
            float kLw = k.ikona != KomIkona.Brak ? 140f : 44f;
            // The right margin reserves the button plus 36 and 28 of padding. For example, with kw
            // 232 it is 296, leaving 932 - 140 - 296 = 496 for text.
            float kLog = zPrzyciskiem ? 36f + kw + 28f : 40f;
            // The title and the line share the same left edge and width and differ only in
            // vertical position and height.
            EventUi.TopLeft(kTytul.rectTransform, kLw, 20, kSx - kLw - kLog, 42);
            EventUi.TopLeft(kLinia.rectTransform, kLw, 68, kSx - kLw - kLog, 22);

            // Karta dołączona do dużej ma własne, krótsze teksty, jeśli są.
            bool grInf = k.rodzaj == KomRodzaj.Duza;
            // Together with the condition below, a card prefers tytulKarty and liniaKarty for both
            // Duza and Karta messages, then falls back to tytul and linia, then to an empty
            // string.
            kTytul.text = (grInf ? k.tytulKarty : null) ?? k.tytul ?? "";
            kLinia.text = (grInf ? k.liniaKarty : null) ?? k.linia ?? "";
            if (grany == KomRodzaj.Karta && k.rodzaj == KomRodzaj.Karta)
            { kTytul.text = k.tytulKarty ?? k.tytul ?? ""; kLinia.text = k.liniaKarty ?? k.linia ?? ""; }

            if (zPrzyciskiem)
                EventUi.Place(kPrzyciskRt, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-36, -30), new Vector2(kw, 50));

            // Only a card with a button blocks raycasts; otherwise clicks pass through the card to
            // what lies beneath.
            grKarta.blocksRaycasts = zPrzyciskiem;
            // Jazda cards are moved down by SegUi.Shift(); the animations add the same offset
            // again on every frame.
            float przesuniecie = (k.jazda ? SegUi.Shift() : 0f);
            EventUi.Place(karta, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -(GoraKarty + przesuniecie)), new Vector2(kSx, 110));
            // AnimujKarte never touches the card scale, so this value is kept for a plain card;
            // AnimujDuza multiplies its own pop by the same factor.
            float sEc = k.jazda ? SegPanele.Skala : 1f;
            // Both groups restart at zero, so nothing shows at the previous message's alpha before
            // the next Update animates them.
            karta.localScale = new Vector3(sEc, sEc, 1); grKarta.alpha = 0; grSrodek.alpha = 0;
            UnityEngine.Debug.Log("[komunikaty] " + grany + (grany != k.rodzaj ? " (zamiast " + k.rodzaj + ")" : "") + ": " + k.tytul + " · " + k.linia);
        }

        // ───────────────────────────────────────────────────────────────────────
        // PASEK
        // Wyśrodkowany u dołu ekranu, szeroki na tyle, ile tekst.
        // ───────────────────────────────────────────────────────────────────────

        void ZacznijPasek(Komunikat k)
        {
            // Problem (czerwony lub złoty) dostaje wykrzyknik i dłuższy czas.
            biezacyPasek = k; startPaska = Time.unscaledTime;
            // The same order rule as the top canvas: 33 for jazda and 45 otherwise.
            canvasPaska.sortingOrder = k.jazda ? 33 : 45;
            var c = Kolory(k.kolor);
            // Kept in a field because AnimujPasek chooses its icon pulse from it every frame.
            problemPaska = Problem(k);
            // The first two colours are both the base colour; the third colour for the mark is
            // TextHi for KomKolor.Czerwien and Ink for all others.
            okPasek.Ustaw(problemPaska ? KomunikatGrafika.Ksztalt.Wykrzyknik : KomunikatGrafika.Ksztalt.Odhaczenie,
                          c.baza, c.baza,
                          k.kolor == KomKolor.Czerwien ? HudSkin.TextHi : HudSkin.Ink);
            pTekst.text = k.tytul ?? "";

            // Pasek ma szerokość tekstu.
            pTekst.ForceMeshUpdate(false, false);
            // ForceMeshUpdate refreshes preferredWidth for the new text; 4 units of slack are
            // added and the width is capped at 1500.
            float szer = Mathf.Min(pTekst.preferredWidth + 4, 1500);
            EventUi.Place(pTekst.rectTransform, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(66, 0), new Vector2(szer, 40));
            // Anchored at the bottom centre, 120 units up. The width is the 66 left margin plus
            // the text plus 30; for example, text 400 wide gives szer 404 and a strip 500 wide.
            EventUi.Place(pasek, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, DolPaska), new Vector2(66 + szer + 30, 60));
            // Jazda strips are scaled by SegPanele.Skala and all others stay at 1.
            float s = k.jazda ? SegPanele.Skala : 1f;
            pasek.localScale = new Vector3(s, s, 1);
            grPasek.alpha = 0;
            Debug.Log("[komunikaty] Pasek" + (problemPaska ? " (problem)" : "") + ": " + k.tytul);
        }

        /// <summary>
        /// Ends the top message from Update or from the button. The null checks let it run before
        /// Build has created the groups.
        /// </summary>
        void Zakoncz()
        {
            biezacy = null;
            if (grSrodek != null) { grSrodek.alpha = 0; grKarta.alpha = 0; grKarta.blocksRaycasts = false; }
            // Guzik znika razem z kartą.
            if (kPrzycisk != null) kPrzycisk.gameObject.SetActive(false);
            // Starts the gap that Update waits for before it takes the next top message.
            wolneOd = Time.unscaledTime + Przerwa;
        }

        void ZakonczPasek()
        {
            biezacyPasek = null;
            if (grPasek != null) grPasek.alpha = 0;
            // The strip's own gap, independent of the top.
            wolnyPasekOd = Time.unscaledTime + Przerwa;
        }

        static Color Alfa(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Krzywa z par (czas, wartość): między kolejnymi punktami wygładzenie ease-out
        /// (sześcienne), przed pierwszym i po ostatnim wartość skrajna.
        /// </summary>
        internal static float K(float p, params float[] kv)
        {
            // Keys come as time and value pairs in ascending time, and the array needs an even
            // length. Before the first time the first value is returned, and after the last time
            // the last value.
            if (p <= kv[0]) return kv[1];
            // Takes the first segment whose end time reaches p.
            for (int i = 2; i < kv.Length; i += 2)
            {
                if (p <= kv[i])
                {
                    // The local fraction within the segment; the 1e-05 floor avoids dividing by
                    // zero when two keys share a time.
                    float u = (p - kv[i - 2]) / Mathf.Max(1e-05f, kv[i] - kv[i - 2]);
                    // For example, on keys (0, 0) to (0.06, 1) at p 0.03: u is 0.5, eased it is 1
                    // - 0.125 = 0.875, so the value is 0.875.
                    u = 1f - Mathf.Pow(1f - u, 3f);
                    return Mathf.Lerp(kv[i - 1], kv[i + 1], u);
                }
            }
            // Reached only when p is past the last key time.
            return kv[kv.Length - 1];
        }

        // ───────────────────────────────────────────────────────────────────────
        // ANIMACJA: DUŻA
        // ───────────────────────────────────────────────────────────────────────

        /// <summary>
        /// DUŻA: środek wskakuje z lekkim przeskokiem, tekst dochodzi chwilę później,
        /// po zejściu środka pojawia się karta. Czasy to ułamki CzasDuzej.
        /// </summary>
        void AnimujDuza(float t)
        {
            // Keys below are fractions of 7.6 s; for example, 0.38 is about 2.89 s, by which point
            // the centre is gone.
            float u = t / CzasDuzej;
            // The scale grows from 0.3 to an overshoot of 1.1 at 0.06, settles to 1 at 0.095,
            // holds until 0.3 and shrinks to 0.35 at 0.38. At u 0.03 (0.228 s), K gives 0.3 + 0.8
            // × 0.875 = 1.0.
            float ck = K(u, 0f, .3f, .06f, 1.1f, .095f, 1f, .3f, 1f, .38f, .35f);
            // Zero until 0.3, then rising 120 units by 0.38 while the centre fades, added to the
            // base y of -330.
            float cy = K(u, 0f, 0f, .3f, 0f, .38f, 120f);   // wyjście: uniesienie w górę
            srodek.localScale = new Vector3(ck, ck, 1);
            srodek.anchoredPosition = new Vector2(0, -330 + cy);
            // Fades in by 0.456 s, holds until 2.28 s and is fully out at about 2.89 s.
            grSrodek.alpha = K(u, 0f, 0f, .06f, 1f, .3f, 1f, .38f, 0f);
            // Turns the rays linearly through 50 degrees over the whole duration.
            promienieRt.localEulerAngles = new Vector3(0, 0, -50 * u);

            // The text starts 0.38 s later and is fully in at about 0.84 s; at the same time it
            // slides 18 units up into place.
            grTekst.alpha = K(u, .05f, 0f, .11f, 1f);
            ((RectTransform)grTekst.transform).anchoredPosition = new Vector2(960, -525 - K(u, .05f, 18f, .11f, 0f));

            // The card fades in between about 2.58 s and 3.04 s, overlapping the end of the
            // centre, and fades out between about 6.38 s and 6.80 s.
            grKarta.alpha = K(u, .34f, 0f, .40f, 1f, .84f, 1f, .895f, 0f);
            // Pops from 0.94 through 1.03 to 1 and is multiplied by SegPanele.Skala for jazda
            // messages, which replaces the scale set in Zacznij.
            float kk = K(u, .34f, .94f, .40f, 1.03f, .43f, 1f) * (biezacy != null && biezacy.jazda ? SegPanele.Skala : 1f);
            karta.localScale = new Vector3(kk, kk, 1);
            var kp = karta.anchoredPosition;
            // The jazda shift is read again every frame rather than taken from Zacznij; the x set
            // by Zacznij is kept.
            float kGb = GoraKarty + (biezacy != null && biezacy.jazda ? SegUi.Shift() : 0f);
            karta.anchoredPosition = new Vector2(kp.x,
                -kGb + K(u, .34f, 14f, .40f, 0f, .84f, 0f, .895f, 8f));
        }

        // ───────────────────────────────────────────────────────────────────────
        // ANIMACJA: KARTA
        // ───────────────────────────────────────────────────────────────────────

        void AnimujKarte(float t, float czas)
        {
            // Keys are fractions of the duration; with 6.4 s the card fades in by about 0.35 s,
            // holds until about 5.50 s and is gone by about 5.89 s.
            float u = t / czas;

            // The card's alpha follows these keys: it fades in quickly, holds, then fades out
            // shortly before the message ends.
            grKarta.alpha = K(u, 0f, 0f, .055f, 1f, .86f, 1f, .92f, 0f);
            // The card starts 26 units below its rest position, slides up, and lifts 10 units
            // while it fades out.
            float kGb = GoraKarty + (biezacy != null && biezacy.jazda ? SegUi.Shift() : 0f);
            karta.anchoredPosition = new Vector2(0,
                -kGb + K(u, 0f, 26f, .055f, 0f, .86f, 0f, .92f, 10f));

            // Ikona wskakuje z lekkim przeskokiem.
            float ik = K(u, .04f, 0f, .09f, 1.22f, .12f, 1f);
            // The icon scale is 0 until 0.04, overshoots to 1.22 at 0.09 and settles at 1 at 0.12;
            // with 6.4 s those are about 0.26, 0.58 and 0.77 s.
            ikMalaRt.localScale = new Vector3(ik, ik, 1);
        }

        /// <summary>
        /// Unlike the top animations, these keys are in seconds, so the fade-out timing is counted
        /// back from czas.
        /// </summary>
        void AnimujPasek(float t, float czas)
        {
            // With 3.2 s the strip fades in by 0.26 s, holds until 2.7 s and is out by 3.02 s. The
            // key times stay in ascending order only while czas is at least 0.76 s.
            grPasek.alpha = K(t, 0f, 0f, .26f, 1f, czas - .5f, 1f, czas - .18f, 0f);
            pasek.anchoredPosition = new Vector2(0,
                DolPaska - K(t, 0f, 24f, .26f, 0f, czas - .5f, 0f, czas - .18f, -10f));
            // Both icons pop from 0.4 through about 1.2 to 1 within the first half second. A
            // problem strip also bumps to 1.22 between 0.9 and 1.04 s and settles back at 1.18 s.
            float p = problemPaska
                ? K(t, .12f, .4f, .30f, 1.25f, .44f, 1f, .90f, 1f, 1.04f, 1.22f, 1.18f, 1f)
                : K(t, .12f, .4f, .30f, 1.2f, .42f, 1f);
            okPasek.rectTransform.localScale = new Vector3(p, p, 1);
        }

        // ===================================================================
        // SONDA: uruchomienie z argumentem -garvoria-komunikaty odgrywa po kolei
        // wszystkie przykładowe komunikaty.
        // ===================================================================
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Argumenty()
        {
            // Runs once after the first scene loads. Without the switch it returns before touching
            // Inst, so no component is created.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-garvoria-komunikaty") < 0) return;
            // The coroutine runs on the persistent component, so it keeps going across scene
            // loads.
            Inst.StartCoroutine(Inst.Probki());
        }

        /// <summary>
        /// Plays the sample list 100 times, one message at a time.
        /// </summary>
        System.Collections.IEnumerator Probki()
        {
            // Waits 4 s of real time before the first sample.
            yield return new UnityEngine.WaitForSecondsRealtime(4);
            for (int runda = 0; runda < 100; runda++)
            {
                foreach (var k in PrzykladoweKomunikaty())
                {
                    ostatniaDuza = -999;       // każde ogłoszenie jest u siebie, bez wzajemnego tłumienia
                    Pokaz(k);
                    // Waits until both queues are empty and neither side is showing, so each
                    // sample plays alone, followed by another 0.8 s.
                    while (kolejka.Count > 0 || biezacy != null || kolejkaPaska.Count > 0 || biezacyPasek != null)
                        yield return null;
                    yield return new UnityEngine.WaitForSecondsRealtime(.8f);
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call; the texts built from Zdobyl, Przejechal and Wsrod take
        /// the current Kobieta setting at that moment.
        /// </summary>
        public static List<Komunikat> PrzykladoweKomunikaty()
        {
            var p = new List<Komunikat>();
            // The samples cover Duza, Karta and Pasek messages, every icon kind, a card with a
            // button, and problem and plain strips.
            p.Add(new Komunikat { rodzaj = KomRodzaj.Duza, kolor = KomKolor.Zloto, ikona = KomIkona.Korona,
                tytul = Zdobyl + " ZŁOTĄ KORONĘ", linia = "WARSZAWSKA · 1:27,0 · 1 MIEJSCE " + Wsrod,
                liniaKarty = "WARSZAWSKA · 1:27,0 · 1 MIEJSCE " + Wsrod + " · WSZECH CZASÓW" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Srebro, ikona = KomIkona.Korona,
                tytul = Zdobyl + " SREBRNĄ KORONĘ", linia = "SZOSA TURECKA · 0:39,8 · 2 MIEJSCE " + Wsrod + " · 0,3 S DO ZŁOTEJ" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Stoper,
                tytul = "NOWY REKORD OSOBISTY", linia = "SKARSZEW · 1:12,6 · O 2,4 S SZYBCIEJ NIŻ DOTĄD" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Flaga,
                tytul = "PIERWSZY PRZEJAZD TRASY", linia = "CALISIA TRIATHLON KALISZ · 21,6 KM · 38:12" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Liczba,
                liczba = "1000", jednostka = "KM",
                tytul = Przejechal + " 1000 KM W GARVORIA", linia = "41 JAZD NA 12 TRASACH" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Duza, kolor = KomKolor.Limonka, ikona = KomIkona.Liczba,
                liczba = "265", jednostka = "W",
                tytul = "NOWE FTP", linia = "TEST FTP · BYŁO 253 W · +12 W",
                tytulKarty = "NOWE FTP: 265 W" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Duza, kolor = KomKolor.Braz,
                ikona = KomIkona.Klocek, liczba = "3",
                tytul = "3 MIEJSCE W FALI",
                linia = "META ETAPU 6 · ROWER 34:12 · GENERALNA 7 / 23" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Czerwien, ikona = KomIkona.KoronaSzara,
                jazda = false, przycisk = "JEDŹ ODEBRAĆ",
                tytul = "ODEBRANO CI ZŁOTĄ KORONĘ", linia = "WARSZAWSKA · NOWA KORONA 1:26,4 · TWÓJ CZAS 1:27,0" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Pasek, jazda = false, tytul = "JAZDA ZAPISANA NA KONCIE LIGI" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Czerwien, tytul = "PAS TĘTNA NIE NADAJE · ŁĄCZĘ PONOWNIE" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Neutralny, ikona = KomIkona.Stoper,
                tytul = "SKARSZEW · 1:15,2", linia = "+2,6 S DO TWOJEGO REKORDU · 245 W · 3,3 W/KG · 35,2 KM/H" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Neutralny, ikona = KomIkona.Stoper,
                tytul = "KANION · 5:05,4", linia = "Z PAUZĄ · POZA RANKINGIEM · 238 W · 31,0 KM/H" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Pasek, tytul = "TRENAŻER ZNÓW NADAJE" });
            p.Add(new Komunikat { rodzaj = KomRodzaj.Pasek, kolor = KomKolor.Zloto, jazda = false,
                tytul = "JAZDA W KOLEJCE · WYŚLE SIĘ, GDY WRÓCI INTERNET" });
            return p;
        }
    }
}
