/*
 * Overlays a redesigned login screen on this object's RectTransform and fits the existing login
 * card into it. Update rebuilds the generated layer through Zdejmij then Zbuduj whenever the menu
 * format, canvas size or safe-area insets change, and Zbuduj picks one layout routine per format
 * and tunnel flag. Each layout routine sets the target rectangles celKarty and celWejdz and the
 * measurement set mk. LateUpdate then calls UlozKarte, which scales and moves the card's anchor
 * and, for the classic card variants, lays out the card's own children from mk. Changes to the
 * card's children are recorded first, so Przywroc and OddajUchwyt can undo them when the variant
 * changes or the layer is removed. Odswiez runs at most every 0.3 s and copies texts from named
 * sibling nodes into the new view.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    public class LogowanieNowe : MonoBehaviour
    {
        /// <summary>
        /// Three feature-point text rows and their marker squares, indexed in parallel. Plyta
        /// creates them and Odswiez re-stacks them by measured text height.
        /// </summary>
        readonly TMP_Text[] punkty = new TMP_Text[3];
        readonly RectTransform[] kwadraty = new RectTransform[3];
        /// <summary>
        /// Current photo frame size. Kadr sets it, UstawKadrWys keeps kadrH in step after a resize,
        /// and UstawKadr uses the ratio kadrW / kadrH to crop the texture.
        /// </summary>
        float kadrW = 836f, kadrH = 584f;
        /// <summary>
        /// Width given to a feature-point row when Odswiez measures its preferred height. Plyta
        /// computes it as w - 2·pad - 20, for example 440 - 44 - 20 = 376.
        /// </summary>
        float plytaPunktyW = 396f;
        /// <summary>
        /// When StanKarty returns a different string, UlozKarte restores every recorded change
        /// before it applies the new variant. Zdejmij resets this to empty, so the first placement
        /// after a rebuild also starts from restored objects.
        /// </summary>
        string stanUkladu = "";                      // jaki wariant karty był brany pod uwagę
        /// <summary>
        /// Snapshots of foreign rects and texts taken before they are changed. Zapisz and ZapiszT
        /// skip objects that are already listed, so the first captured state is the one restored,
        /// and Przywroc clears both lists.
        /// </summary>
        readonly List<RtStan> rtStany = new List<RtStan>();
        readonly List<TxtStan> txtStany = new List<TxtStan>();
        /// <summary>
        /// schowane holds canvas groups that Schowaj made invisible; Przywroc sets them back to
        /// alpha 1 with raycasts on. dolozone holds objects this class added under the card, and
        /// Przywroc destroys them.
        /// </summary>
        readonly List<CanvasGroup> schowane = new List<CanvasGroup>();
        readonly List<GameObject> dolozone = new List<GameObject>();
        /// <summary>
        /// The value -1 means nothing is saved; Przywroc writes the skew back only when the value
        /// is 0 or more.
        /// </summary>
        float tloSkosBaza = -1f;                     // skos tła przycisku wejdź w chwili przejęcia, do przywrócenia
        /// <summary>
        /// Name-to-node cache for Wezel. Zbuduj clears it, because a rebuild can find a different
        /// card.
        /// </summary>
        readonly Dictionary<string, RectTransform> wezly = new Dictionary<string, RectTransform>();

        /// <summary>
        /// Scratch buffers for GetWorldCorners, reused so no array is allocated per frame. rogi2
        /// lets a second rectangle be read while rogi still holds the first.
        /// </summary>
        static readonly Vector3[] rogi = new Vector3[4], rogi2 = new Vector3[4];

        /// <summary>
        /// A non-null warstwa means the view is built. rama is the frame inside which the layouts
        /// place elements. celKarty and celWejdz are the rectangles that the card and its enter
        /// button are fitted into; both stay null in the TelPion layout.
        /// </summary>
        RectTransform warstwa, rama, celKarty, celWejdz;
        /// <summary>
        /// kotwica is the transform that is scaled and moved to place the card: CardScale when
        /// present, otherwise the card itself.
        /// </summary>
        Transform karta, kotwica;
        RectTransform kartaRt;
        LoginGate gate;
        Vector2 rozmiar;
        FormatMenu fmt;
        /// <summary>
        /// Insets the layer was built with. A squared difference above 1 from the current insets
        /// triggers a rebuild.
        /// </summary>
        Vector4 insetyZbudowane;
        /// <summary>
        /// Set by Awaria. After that, Update and LateUpdate return at once, and no code in this
        /// class clears it.
        /// </summary>
        bool awaria;

        TMP_Text podpisT, hasloT, tagT, kadrNazwaT, kadrOpisT, kadrIleT;
        RawImage kadr;
        RectTransform odznaka;
        TMP_Text odznakaT;
        Image[] ramkaPl, ramkaEn;
        Image tloPl, tloEn;
        /// <summary>
        /// kadrBieg is the discipline the photo was loaded for. Clearing kadrJest forces UstawKadr
        /// to reload and re-crop the photo.
        /// </summary>
        bool kadrBieg, kadrJest;
        /// <summary>
        /// Unscaled time of the next Odswiez. A flag click sets it to 0 so the next Update
        /// refreshes at once.
        /// </summary>
        float nastepny;
        /// <summary>
        /// True only after Plyta has run, which guards Odswiez's use of hasloT, tagT and punkty;
        /// those stay unassigned in the tunnel layouts.
        /// </summary>
        bool plytaJest;

        // tunel
        LogowanieTunel tunel;
        LogowanieJasne jasne;
        TMP_Text hasloTunel, napisPl, napisEn;
        /// <summary>
        /// Set only by TunelPion. It turns off the row layout in UlozKarte and selects the 24 font
        /// size in UlozHaslo.
        /// </summary>
        bool bezWierszy;
        const string HasloTunelu = "Polski symulator kolarski";
        /// <summary>
        /// Right edge of the card column and two card widths for the tunnel layouts. UlozTunel uses
        /// tunelKW2 while the wider registration or verification card is shown.
        /// </summary>
        float tunelX1, tunelKW, tunelKW2;
        /// <summary>
        /// Whether UlozKarte applied the row layout this frame. UlozHaslo reads it to align the
        /// slogan with the mk title position.
        /// </summary>
        bool wierszeMakiety;

        TMP_Text verT;
        Color verKolor;
        bool verZapis;

        /// <summary>
        /// Card measurements in mock-up units. w and h are the card's own size, the …Y fields are
        /// row tops, the …H fields are row heights and the …K fields are font sizes. Poloz and Kroj
        /// scale every value by the actual card width divided by w.
        /// </summary>
        struct Miary
        {
            public float w, h, pad, tY, tK, sY, sK, lMailY, polMailY, lPassY, polPassY, lK,
                polH, polK, webY, webW, webH, webK, regY, regH, regK, stY, stH, wejdzY, wejdzH, wejdzK;
        }

        /// <summary>
        /// Original anchors, pivot, position and size of one rect, as captured by Zapisz.
        /// </summary>
        class RtStan
        {
            public RectTransform rt;
            public Vector2 aMin, aMax, piv, poz, roz;
        }

        /// <summary>
        /// Original font sizing, alignment, wrapping and text of one label. When zTekstem is set,
        /// Przywroc puts the old text back only if the label still shows NowySub.
        /// </summary>
        class TxtStan
        {
            public TMP_Text t;
            public float roz, min, max;
            public bool auto;
            public TextAlignmentOptions wyr;
            public TextWrappingModes zaw;
            public string tekst;
            public bool zTekstem;
        }

        /// <summary>
        /// Subtitle text that UlozWiersze writes in place of the exact lowercase original.
        /// </summary>
        const string NowySub = "Kontem Ligi Triathlonu.";
        Miary mk;
        /// <summary>
        /// Card size before UlozWiersze changed its height. kartaZapis marks that it is saved and
        /// tells Przywroc to write it back.
        /// </summary>
        Vector2 kartaRozBaza;
        bool kartaZapis;
        Color wejdzKolor;
        bool wejdzZapis;

        /// <summary>
        /// Anchor state of kotwica before UlozKarte first moved it. uchwytZapis marks the save, and
        /// uchwytRuszony marks that the anchor is currently displaced, so OddajUchwyt restores it
        /// once.
        /// </summary>
        Vector2 uAMin, uAMax, uPiv, uPoz;
        Vector3 uSkala;
        bool uchwytZapis, uchwytRuszony;

        /// <summary>
        /// wejdzT and wejdzZnak are the label and icon added inside the enter button. wejdzUlozony
        /// says the icon is already placed for the current text, and wejdzEn is the language the
        /// label was laid out for.
        /// </summary>
        TMP_Text wejdzT;
        UiZnak wejdzZnak;
        bool wejdzUlozony;
        bool wejdzEn;

        void OnDisable()
        {
        }

        void Update()
        {
            // After a failure nothing else runs.
            if (awaria) return;
            FormatMenu format = MenuNowe.Format;
            // The view is removed while the menu is inactive, or in computer format on a portrait
            // screen.
            if (!MenuNowe.Aktywne || format == FormatMenu.Komputer && Screen.width < Screen.height)
            {
                Zdejmij();
                return;
            }
            RectTransform rt = (RectTransform)transform;
            Vector2 cv = rt.rect.size;
            // A canvas under 10 units on either axis is ignored, so no layout is built for a
            // degenerate rect.
            if (cv.x < 10f || cv.y < 10f) return;
            // Computer and Tablet ignore safe areas; the phone formats use the insets reported by
            // MenuNowe.
            Vector4 ins = format == FormatMenu.Komputer || format == FormatMenu.Tablet ? Vector4.zero : MenuNowe.InsetyBezpieczne(rt);
            // Rebuild when nothing is built, the format changed, either canvas axis moved by more
            // than 0.5, or the insets changed. For example, a width change from 1920 to 1920.4
            // keeps the layer, while 1921 rebuilds it.
            if (warstwa == null || format != fmt || Mathf.Abs(cv.x - rozmiar.x) > 0.5f || Mathf.Abs(cv.y - rozmiar.y) > 0.5f
                || (ins - insetyZbudowane).sqrMagnitude > 1f)
            {
                // Any exception during teardown or build enters failure mode through Awaria, which
                // also removes a partly built layer.
                try
                {
                    MenuNowe.ProbaAwarii("logowanie");
                    Zdejmij();
                    Zbuduj(format, cv, ins);
                }
                catch (Exception e)
                {
                    Awaria(e);
                    return;
                }
            }
            // Keeps warstwa just before the card anchor among siblings, so the card draws above
            // the new background. The check repeats each frame until the indices settle.
            if (kotwica != null && kotwica.parent == transform && warstwa.GetSiblingIndex() != kotwica.GetSiblingIndex() - 1)
                warstwa.SetSiblingIndex(Mathf.Max(0, kotwica.GetSiblingIndex()));
            // The old JezykFlagi object stays hidden while this view shows its own flags; Zdejmij
            // shows it again.
            Transform flagi = transform.Find("JezykFlagi");
            if (flagi != null && flagi.gameObject.activeSelf) flagi.gameObject.SetActive(false);
            // Texts refresh at most every 0.3 s of unscaled time. Unlike build errors, refresh
            // errors only log a warning.
            if (Time.unscaledTime < nastepny) return;
            nastepny = Time.unscaledTime + 0.3f;
            try
            {
                Odswiez();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ekrany] logowanie: " + e);
            }
        }

        /// <summary>
        /// Card placement runs after every Update, so it uses this frame's layout. An exception
        /// here enters failure mode.
        /// </summary>
        void LateUpdate()
        {
            if (awaria || warstwa == null) return;
            try
            {
                UlozKarte();
                if (jasne != null) jasne.Krok();
            }
            catch (Exception e)
            {
                Awaria(e);
            }
        }

        /// <summary>
        /// Puts recorded card changes and the anchor back first, while gate and the card references
        /// are still set, and then destroys the generated objects. Every reference is null-checked,
        /// so the method also works when nothing is built. Clearing warstwa makes the next Update
        /// rebuild.
        /// </summary>
        void Zdejmij()
        {
            Przywroc();
            OddajUchwyt();
            if (jasne != null)
            {
                jasne.Zdejmij();
                jasne = null;
            }
            if (verZapis && verT != null) verT.color = verKolor;
            verZapis = false;
            verT = null;
            if (warstwa != null)
            {
                Destroy(warstwa.gameObject);
                warstwa = null;
                rama = null;
                celKarty = celWejdz = null;
            }
            if (hasloTunel != null)
            {
                // Destroy takes effect at the end of the frame, so the rename stops the
                // still-present object from matching the name HasloTunel until then.
                hasloTunel.name = "HasloDoUsuniecia";
                Destroy(hasloTunel.gameObject);
            }
            tunel = null;
            hasloTunel = null;
            napisPl = napisEn = null;
            kadr = null;
            bezWierszy = false;
            Transform flagi = transform.Find("JezykFlagi");
            if (flagi != null && !flagi.gameObject.activeSelf) flagi.gameObject.SetActive(true);
            // With the variant empty, the first UlozKarte after a rebuild restores and then
            // re-applies the card layout.
            stanUkladu = "";
        }

        /// <summary>
        /// Logs the error, sets the failure flag and then tries to tear down. A second exception
        /// during cleanup is only logged, so failure mode is still entered.
        /// </summary>
        void Awaria(Exception e)
        {
            Debug.LogError("[ekrany] AWARIA logowanie: " + e);
            awaria = true;
            try
            {
                Zdejmij();
            }
            catch (Exception e2)
            {
                Debug.LogError("[ekrany] AWARIA logowanie, sprzątanie: " + e2);
            }
        }

        /// <summary>
        /// Stores the build parameters that Update compares against, finds the card, creates the
        /// layer, background and optional tunnel, and runs the layout routine for the format.
        /// </summary>
        void Zbuduj(FormatMenu f, Vector2 cv, Vector4 ins)
        {
            fmt = f;
            rozmiar = cv;
            insetyZbudowane = ins;
            // Uses LoginGate.Current when no LoginGate sits among the ancestors.
            gate = GetComponentInParent<LoginGate>(true);
            if (gate == null) gate = LoginGate.Current;
            wezly.Clear();
            // Under CardScale the card is searched in depth; without CardScale only a direct child
            // named Card is taken, and that card then doubles as the anchor.
            kotwica = transform.Find("CardScale");
            karta = kotwica != null ? EventUi.FindDeep(kotwica, "Card") : transform.Find("Card");
            if (kotwica == null) kotwica = karta;
            kartaRt = karta as RectTransform;
            if (karta == null) Debug.LogWarning("[ekrany] logowanie: brak karty loginRoot/CardScale/Card");

            warstwa = MenuNowe.WarstwaNowa((RectTransform)transform, "EkranNowy");
            // The layer takes the anchor's sibling index, which places it behind the card.
            if (kotwica != null) warstwa.SetSiblingIndex(kotwica.GetSiblingIndex());
            MenuNowe.Tlo(warstwa, cv, true, new Vector4(960f, 720f, 560f, 170f));
            tunel = LogowanieTunel.Wlaczony ? LogowanieTunel.Zaloz(warstwa, f == FormatMenu.TelPion) : null;
            string opis;
            if (tunel != null)
            {
                // The background goes first and the tunnel second, so the tunnel draws over the
                // background but under the layout elements.
                Transform tlo = warstwa.Find("Tlo");
                if (tlo != null) tlo.SetAsFirstSibling();
                tunel.transform.SetSiblingIndex(tlo != null ? 1 : 0);
            }
            plytaJest = false;
            // Computer uses a frame laid out for a width of 1920. The other formats get a frame
            // scaled by SkalaFormatuPx, whose size fw × fh is returned through out parameters.
            if (f == FormatMenu.Komputer)
            {
                rama = MenuNowe.Rama(warstwa, cv);
                if (tunel != null) TunelSzeroki(rama, 1920f, 0f);
                else Szeroki(rama, 1920f, 0f, true);
                opis = tunel != null ? "komputer, tunel" : "komputer";
            }
            else
            {
                MenuNowe.NaCalyEkran(warstwa.Find("Tlo") as RectTransform);
                // Tablet measures the whole canvas. The phone formats subtract ins.x and ins.z
                // from the width and ins.y and ins.w from the height.
                Vector2 obszar = f == FormatMenu.Tablet ? cv : new Vector2(cv.x - ins.x - ins.z, cv.y - ins.y - ins.w);
                float sk = MenuNowe.SkalaFormatuPx(f, (RectTransform)transform, obszar);
                float fw, fh;
                rama = MenuNowe.RamaFormatu(warstwa, cv, ins, sk, out fw, out fh);
                if (f == FormatMenu.Tablet)
                {
                    // On tablet the content shifts down by half of the frame height above 1080,
                    // floored and clamped to 0–58. For example, fh = 1160 gives 40, fh = 1300
                    // gives 110, which is clamped to 58, and fh = 1000 gives 0.
                    float oy = Mathf.Clamp(Mathf.Floor((fh - 1080f) * 0.5f), 0f, 58f);
                    if (tunel != null) TunelSzeroki(rama, fw, oy);
                    else Szeroki(rama, fw, oy, false);
                }
                else if (f == FormatMenu.TelPoz)
                {
                    // The larger horizontal inset is divided by sk to convert it into frame units.
                    if (tunel != null) TunelPoz(rama, fw, fh, Mathf.Max(ins.x, ins.z) / sk);
                    else TelPoz(rama, fw, fh, Mathf.Max(ins.x, ins.z) / sk);
                }
                else if (tunel != null) TunelPion(rama, fw, fh);
                else TelPion(rama, fw, fh);
                // opis is used only in the log line below.
                opis = f.ToString() + " " + fw.ToString("0") + "×" + fh.ToString("0") + " ×" + sk.ToString("0.00");
            }
            // The card restyle runs once per card; see UbierzKarte.
            UbierzKarte();
            // When jasne is set, the version label's colour is saved and greyed, and Zdejmij puts
            // it back.
            if (jasne != null)
            {
                Transform ver = EventUi.FindDeep(transform, "Ver");
                verT = ver != null ? ver.GetComponent<TMP_Text>() : null;
                if (verT != null)
                {
                    verKolor = verT.color;
                    verZapis = true;
                    verT.color = new Color(LogowanieTunel.Szary.r, LogowanieTunel.Szary.g, LogowanieTunel.Szary.b, 0.9f);
                }
            }
            // Forces Odswiez to reload and crop the photo for the new frame size.
            kadrJest = false;
            Odswiez();
            Debug.Log("[ekrany] logowanie w nowym wyglądzie zbudowane (" + opis + "), płótno " + cv.x.ToString("0") + "×" + cv.y.ToString("0"));
        }

        /// <summary>
        /// Wide layout without the tunnel, all in frame units with a vertical offset oy: logo,
        /// centred caption and flags along the top, text panel on the left, photo in the middle,
        /// and card targets on the right. For example, W = 1920 puts the card target at x = 1920 -
        /// 64 - 424 = 1432, with the enter target at y = 660.
        /// </summary>
        void Szeroki(RectTransform R, float W, float oy, bool komputer)
        {
            MenuNowe.Logo(R, 64f, 38f + oy, 300f, 62f);
            podpisT = MenuNowe.Napis(R, "Pods", "", (W - 1000f) * 0.5f, 114f + oy, 1000f, 26f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center, false);
            // When the quit button is visible, the flags' right edge moves 60 to the left to make
            // room for it.
            float x1 = W - 64f - (ZamknijWidac ? 60f : 0f);
            Jezyki(R, x1, 46f + oy, 48f, 13f, false);
            // od and R.childCount bracket exactly the children that Plyta just added, and
            // MenuNowePochyl.Blok receives that range.
            int od = R.childCount;
            Plyta(R, 64f, 300f + oy, 440f, 297f, 22f, 30f, 17f, 16f, false);
            MenuNowePochyl.Blok(R, "KolL", 64f, 300f + oy, 440f, 600f, od, R.childCount, MenuNowePochyl.Rola.L);
            // Computer and tablet place the photo at different x positions and widths.
            float kx = komputer ? 548f : 540f;
            float kw = komputer ? 836f : 660f;
            od = R.childCount;
            Kadr(R, kx, 176f + oy, kw, 584f, 22f, 12f, 22f, 17f, true);
            MenuNowePochyl.Blok(R, "BlokKadr", kx, 176f + oy, kw, 620f, od, R.childCount, MenuNowePochyl.Rola.Plyta);
            celKarty = MenuNowe.Pusty(R, "CelKarty", W - 64f - 424f, 176f + oy, 424f, 470f);
            celWejdz = MenuNowe.Pusty(R, "CelWejdz", W - 64f - 424f, 660f + oy, 424f, 104f);
            mk = MiaryKomputera;
        }

        /// <summary>
        /// Measurements for a 424-wide card, shared by Szeroki and TunelSzeroki.
        /// </summary>
        static Miary MiaryKomputera
        {
            get
            {
                return new Miary
                {
                    w = 424f, h = 470f, pad = 22f, tY = 24f, tK = 25f, sY = 59f, sK = 16f, lMailY = 98f, polMailY = 122f,
                    lPassY = 184f, polPassY = 208f, lK = 12.5f, polH = 46f, polK = 15f, webY = 268f, webW = 327f, webH = 48f,
                    webK = 13.5f, regY = 328f, regH = 42f, regK = 14.5f, stY = 380f, stH = 40f, wejdzY = 484f, wejdzH = 104f, wejdzK = 46f
                };
            }
        }

        /// <summary>
        /// Tunnel variant of the wide layout. It has no panel or photo and a hidden caption, and
        /// puts the card column at the right edge. It stores that edge and the card widths for
        /// UlozTunel, and creates the slogan hidden until UlozHaslo shows it.
        /// </summary>
        void TunelSzeroki(RectTransform R, float W, float oy)
        {
            MenuNowe.Logo(R, 64f, 38f + oy, 300f, 62f);
            // podpisT is still created as a hidden 10×10 label, as in the other compact layouts,
            // so Odswiez has a target for the caption.
            podpisT = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            podpisT.gameObject.SetActive(false);
            Jezyki(R, W - 64f - (ZamknijWidac ? 60f : 0f), 46f + oy, 48f, 13f, false);
            float x = W - 64f - 424f;
            tunelX1 = W - 64f;
            tunelKW = 424f;
            tunelKW2 = 424f;
            celKarty = MenuNowe.Pusty(R, "CelKarty", x, 176f + oy, 424f, 470f);
            celWejdz = MenuNowe.Pusty(R, "CelWejdz", x, 660f + oy, 424f, 104f);
            hasloTunel = MenuNowe.Napis(R, "HasloTunel", HasloTunelu, x, 176f + oy, 424f, 60f, 22f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
            hasloTunel.fontStyle = FontStyles.Bold;
            hasloTunel.raycastTarget = false;
            hasloTunel.gameObject.SetActive(false);
            mk = MiaryKomputera;
        }

        /// <summary>
        /// Landscape phone layout. The side margin shrinks by the safe inset but never below 18: an
        /// inset of 0 gives 40, and an inset of 30 gives 18. The photo fills the space left of a
        /// 430-wide card column with a gap of 16.
        /// </summary>
        void TelPoz(RectTransform R, float FW, float FH, float insL)
        {
            float margines = Mathf.Max(18f, 40f - insL);
            float x0 = margines;
            float x1 = FW - margines;
            MenuNowe.Logo(R, x0, 12f, 228f, 47f);
            podpisT = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            podpisT.gameObject.SetActive(false);
            Jezyki(R, x1 - (ZamknijWidac ? 60f : 0f), 14f, 48f, 13f, false);
            float kw = 430f;
            float kx = x1 - kw;
            // Column height is at least 300. For example, FH = 500 gives 418, a card target 338
            // high, and an enter target 70 high at y = 424.
            float wys = Mathf.Max(300f, FH - 6f - 76f);
            int od = R.childCount;
            Kadr(R, x0, 76f, kx - 16f - x0, wys, 22f, 13f, 19f, 15f, false);
            MenuNowePochyl.Blok(R, "BlokKadr", x0, 76f, kx - 16f - x0, wys, od, R.childCount, MenuNowePochyl.Rola.Srodek);
            celKarty = MenuNowe.Pusty(R, "CelKarty", kx, 76f, kw, wys - 70f - 10f);
            celWejdz = MenuNowe.Pusty(R, "CelWejdz", kx, 76f + wys - 70f, kw, 70f);
            // Measurements for a 430-wide card with larger fields and fonts than on computer.
            mk = new Miary
            {
                w = 430f, h = 413f, pad = 16f, tY = 16f, tK = 22f, sY = 43f, sK = 15f, lMailY = 73f, polMailY = 97f,
                lPassY = 155f, polPassY = 179f, lK = 15f, polH = 50f, polK = 17f, webY = 239f, webW = 356f, webH = 50f,
                webK = 15f, regY = 297f, regH = 44f, regK = 15f, stY = 343f, stH = 30f, wejdzY = 423f, wejdzH = 70f, wejdzK = 31f
            };
        }

        /// <summary>
        /// Portrait phone layout without the tunnel: photo and panel are stacked, and no card
        /// targets are created, so UlozKarte calls DopasujPion to fit the photo above the card
        /// instead. The logo is smaller when the quit button is visible.
        /// </summary>
        void TelPion(RectTransform R, float FW, float FH)
        {
            float w = FW - 48f;
            bool zamknij = ZamknijWidac;
            MenuNowe.Logo(R, 24f, zamknij ? 22f : 18f, zamknij ? 170f : 228f, zamknij ? 35f : 47f);
            podpisT = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            podpisT.gameObject.SetActive(false);
            Jezyki(R, FW - 24f - (zamknij ? 60f : 0f), 20f, 48f, 13f, false);
            Kadr(R, 24f, 86f, w, 300f, 22f, 13f, 19f, 15f, false);
            Plyta(R, 24f, 400f, w, 113f, 18f, 23f, 15f, 0f, true);
            celKarty = null;
            celWejdz = null;
        }

        /// <summary>
        /// Tunnel layout for landscape phones. The card column is min(320, 40% of FW) wide, and
        /// min(430, 52% of FW) for the wide variant. For example, FW = 900 gives 320 and 430, since
        /// 468 is capped.
        /// </summary>
        void TunelPoz(RectTransform R, float FW, float FH, float insL)
        {
            float margines = Mathf.Max(18f, 40f - insL);
            float x0 = margines;
            float x1 = FW - margines;
            MenuNowe.Logo(R, x0 + 8f, 14f, 204f, 42f);
            podpisT = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            podpisT.gameObject.SetActive(false);
            Jezyki(R, x1 - (ZamknijWidac ? 60f : 0f), 12f, 44f, 13f, false);
            float kw = Mathf.Min(320f, FW * 0.4f);
            float kx = x1 - kw;
            float ky = 64f;
            // Column height is at least 240. The card target ends 8 above the 62-high enter
            // target.
            float wys = Mathf.Max(240f, FH - ky - 6f);
            tunelX1 = x1;
            tunelKW = kw;
            tunelKW2 = Mathf.Min(430f, FW * 0.52f);
            celKarty = MenuNowe.Pusty(R, "CelKarty", kx, ky, kw, wys - 62f - 8f);
            celWejdz = MenuNowe.Pusty(R, "CelWejdz", kx, ky + wys - 62f, kw, 62f);
            hasloTunel = MenuNowe.Napis(R, "HasloTunel", HasloTunelu, kx, ky, kw, 48f, 19f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
            hasloTunel.fontStyle = FontStyles.Bold;
            hasloTunel.raycastTarget = false;
            hasloTunel.gameObject.SetActive(false);
            mk = new Miary
            {
                w = 430f, h = 413f, pad = 16f, tY = 16f, tK = 22f, sY = 43f, sK = 15f, lMailY = 73f, polMailY = 97f,
                lPassY = 155f, polPassY = 179f, lK = 15f, polH = 50f, polK = 17f, webY = 239f, webW = 356f, webH = 50f,
                webK = 15f, regY = 297f, regH = 44f, regK = 15f, stY = 343f, stH = 30f, wejdzY = 423f, wejdzH = 70f, wejdzK = 31f
            };
        }

        /// <summary>
        /// Tunnel layout for portrait phones. The card target fills the lower half of the frame,
        /// the enter target has zero height at the bottom, and the flags use short labels.
        /// UlozTunel moves the card target's top each frame relative to the tunnel.
        /// </summary>
        void TunelPion(RectTransform R, float FW, float FH)
        {
            bool zamknij = ZamknijWidac;
            MenuNowe.Logo(R, 28f, zamknij ? 22f : 18f, zamknij ? 170f : 204f, zamknij ? 35f : 42f);
            podpisT = MenuNowe.Napis(R, "Pods", "", 0f, 0f, 10f, 10f, 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft, false);
            podpisT.gameObject.SetActive(false);
            Jezyki(R, FW - 20f - (zamknij ? 60f : 0f), 16f, 44f, 13f, true);
            // For example, FH = 1600 gives polowa = 800 and a card target 1600 - 800 - 8 = 792
            // high.
            float polowa = Mathf.Round(FH * 0.5f);
            celKarty = MenuNowe.Pusty(R, "CelKarty", 20f, polowa, FW - 40f, FH - polowa - 8f);
            celWejdz = MenuNowe.Pusty(R, "CelWejdz", 20f, FH - 8f, FW - 40f, 0f);
            hasloTunel = MenuNowe.Napis(R, "HasloTunel", HasloTunelu, 20f, polowa, FW - 40f, 34f, 24f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.TopLeft, true);
            hasloTunel.fontStyle = FontStyles.Bold;
            hasloTunel.raycastTarget = false;
            hasloTunel.gameObject.SetActive(false);
            // Turns off the row layout for this format; see UlozKarte.
            bezWierszy = true;
        }

        /// <summary>
        /// False on mobile platforms. Otherwise true when a BtnQuit child exists and is active, and
        /// the layouts then reserve 60 units for it.
        /// </summary>
        bool ZamknijWidac
        {
            get
            {
                if (BramevelPlatforma.Mobilna) return false;
                Transform btn = transform.Find("BtnQuit");
                return btn != null && btn.gameObject.activeSelf;
            }
        }

        /// <summary>
        /// x1 is the right edge of the flag pair: EN sits at the right and PL to its left. Short
        /// labels use two 98-wide flags with a gap of 10. Full labels use 156 and 142 with a gap of
        /// 12, so x1 = 1856 puts EN at 1700 and PL at 1546.
        /// </summary>
        void Jezyki(RectTransform R, float x1, float y, float h, float kroj, bool krotkie = false)
        {
            if (krotkie)
            {
                tloEn = Flaga(R, x1 - 98f, y, h, "EN", true, out ramkaEn, 98f, kroj);
                tloPl = Flaga(R, x1 - 98f - 10f - 98f, y, h, "PL", false, out ramkaPl, 98f, kroj);
                return;
            }
            tloEn = Flaga(R, x1 - 156f, y, h, "ENGLISH", true, out ramkaEn, 156f, kroj);
            tloPl = Flaga(R, x1 - 156f - 12f - 142f, y, h, "POLSKI", false, out ramkaPl, 142f, kroj);
        }

        /// <summary>
        /// Builds one language flag from a background, a 2-wide border, a flag image and a label,
        /// and returns the background with the border through ramka. A click sets the language,
        /// refreshes all flags and zeroes nastepny, so colours and texts update on the next Update.
        /// </summary>
        Image Flaga(RectTransform R, float x, float y, float h, string napis, bool en, out Image[] ramka, float w, float kroj)
        {
            Image tlo = MenuNowe.Prost(R, en ? "FlagaEN" : "FlagaPL", x, y, w, h, MenuNowe.Pole, true);
            ramka = MenuNowe.Obwodka(tlo.transform, MenuNowe.Ramka, 2f);
            // The 24-high flag image is centred vertically: h = 48 puts it at 12.
            Image obraz = MenuNowe.Pusty(tlo.transform, "Obraz", 14f, (h - 24f) * 0.5f, 38f, 24f).gameObject.AddComponent<Image>();
            obraz.sprite = en ? JezykFlagi.ObrazAngielski : JezykFlagi.ObrazPolski;
            obraz.raycastTarget = false;
            TMP_Text t = MenuNowe.Napis(tlo.transform, "T", napis, 62f, 0f, w - 72f, h, kroj, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            t.gameObject.AddComponent<JezykBez>();
            if (en) napisEn = t;
            else napisPl = t;
            MenuNowe.Klik(tlo, new UnityAction(() =>
            {
                Jezyk.Ustaw(en);
                JezykFlagi.OdswiezWszystkie();
                nastepny = 0f;
            }));
            return tlo;
        }

        /// <summary>
        /// Text panel with slogan, tag and three feature points. Portrait mode centres the text,
        /// uses tighter heights and hides the points, which are also hidden when krojP is 0. Point
        /// positions set here are only initial; Odswiez re-stacks them.
        /// </summary>
        void Plyta(RectTransform R, float x, float y, float w, float h, float pad, float krojH, float krojT, float krojP, bool pion)
        {
            Transform p = MenuNowe.Plyta(R, "Haslo", x, y, w, h, 0.94f, 0.9f, false).transform;
            plytaJest = true;
            plytaPunktyW = w - 2f * pad - 20f;
            TextAlignmentOptions wyr = pion ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
            hasloT = MenuNowe.Napis(p, "Haslo", "", pad, pion ? 16f : 22f, w - 2f * pad, pion ? 56f : 70f, krojH, MenuNowe.Tekst, MenuNowe.Tytul, wyr, true);
            hasloT.enableAutoSizing = true;
            hasloT.fontSizeMin = krojH * 0.6f;
            hasloT.fontSizeMax = krojH;
            hasloT.lineSpacing = -8f;
            tagT = MenuNowe.Napis(p, "Tag", "", pad, pion ? 76f : 105f, w - 2f * pad, pion ? 24f : 50f, krojT, MenuNowe.Jasny, MenuNowe.Tekstowy,
                pion ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft, !pion);
            tagT.enableAutoSizing = true;
            tagT.fontSizeMin = krojT * 0.65f;
            tagT.fontSizeMax = krojT;
            for (int i = 0; i < 3; i++)
            {
                // Rows start at 170 with a step of 31, and each square sits 6 below its row's top.
                kwadraty[i] = MenuNowe.Prost(p, "Kw" + i, pad, 170f + i * 31f + 6f, 9f, 9f, MenuNowe.Lim, false).rectTransform;
                punkty[i] = MenuNowe.Napis(p, "P" + i, "", pad + 20f, 170f + i * 31f, w - 2f * pad - 20f, 40f, Mathf.Max(10f, krojP), MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.TopLeft, true);
                punkty[i].enableAutoSizing = true;
                punkty[i].fontSizeMin = 10f;
                punkty[i].fontSizeMax = Mathf.Max(10f, krojP);
                bool widac = !pion && krojP > 0f;
                kwadraty[i].gameObject.SetActive(widac);
                punkty[i].gameObject.SetActive(widac);
            }
        }

        /// <summary>
        /// Photo frame: a 3-wide border, a black background, the photo, a 157-high gradient at the
        /// bottom, a badge, the route-name strip, a description line and a count line under the
        /// photo. The size is stored so that DopasujPion can resize the frame later.
        /// </summary>
        void Kadr(RectTransform R, float x, float y, float w, float h, float pad, float krojOdz, float krojN, float krojO, bool ile)
        {
            kadrW = w;
            kadrH = h;
            MenuNowe.Prost(R, "KadrRama", x - 3f, y - 3f, w + 6f, h + 6f, new Color(0.77f, 0.83f, 1f, 0.55f), false);
            MenuNowe.Prost(R, "KadrTlo", x, y, w, h, Color.black, false);
            kadr = MenuNowe.Foto(R, "Kadr", x, y, w, h);
            RawImage zanik = MenuNowe.Foto(R, "Zanik", x, y + h - 157f, w, 157f);
            zanik.texture = MenuNowe.GradTex(new Color(0.02f, 0.043f, 0.118f, 0f), new Color(0.02f, 0.043f, 0.118f, 0.9f), false);
            zanik.color = Color.white;
            // Badge height is 2.15 times its font size: 12 gives 25.8.
            float odzH = krojOdz * 2.15f;
            odznaka = MenuNowe.Skos(R, "Odznaka", x, y + 18f, 155f, odzH, new Color(0.02f, 0.043f, 0.118f, 0.86f), MenuNowe.SkosDla(odzH), false, false, true).rectTransform;
            odznakaT = MenuNowe.Napis(odznaka, "T", "KADR Z TRASY", 16f, 0f, 150f, odzH, krojOdz, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            odznakaT.characterSpacing = 4f;
            odznakaT.enableAutoSizing = false;
            // The description ends 20 above the photo's bottom, and the name strip ends 6 above
            // the description. For example, krojO = 17 and krojN = 22 give a description top at h
            // - 40 and a name strip 41 high at h - 87. The strip is at most 21 font sizes wide.
            float nazwaH = Mathf.Round(krojN * 1.87f);
            UiSlantRect nazwa = MenuNowe.Skos(R, "Nazwa", x + pad, y + h - 20f - Mathf.Round(krojO * 1.18f) - 6f - nazwaH, Mathf.Min(w - 2f * pad, krojN * 21f), nazwaH,
                MenuNowe.Lim, MenuNowe.SkosDla(nazwaH), false, false, true);
            kadrNazwaT = MenuNowe.Napis(nazwa.transform, "T", "", 16f, 0f, nazwa.rectTransform.sizeDelta.x - 32f, nazwaH, krojN, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
            kadrNazwaT.enableAutoSizing = true;
            kadrNazwaT.fontSizeMin = krojN * 0.55f;
            kadrNazwaT.fontSizeMax = krojN;
            kadrNazwaT.gameObject.AddComponent<JezykBez>();
            kadrOpisT = MenuNowe.Napis(R, "Opis", "", x + pad, y + h - 20f - Mathf.Round(krojO * 1.18f), w - 2f * pad, Mathf.Round(krojO * 1.25f), krojO, MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft, false);
            kadrIleT = MenuNowe.Napis(R, "Ile", "", x, y + h + 14f, w, 22f, 16f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.Center, false);
            kadrIleT.gameObject.SetActive(ile);
        }

        /// <summary>
        /// The order of the checks sets the priority: verification first, then the native flags,
        /// then the classic form, then the remembered-account group. UlozKarte and UlozHaslo
        /// compare the returned strings.
        /// </summary>
        string StanKarty()
        {
            if (gate == null) return "brak";
            if (LoginGate.VerifyShown) return "potwierdzenie";
            if (LoginGate.NativeUi || LoginGate.RegisterOpen || LoginGate.TabsShown) return "natywny";
            if (gate.formGroup != null && gate.formGroup.activeSelf) return "klasyczny";
            if (gate.rememberedGroup != null && gate.rememberedGroup.activeSelf) return "klasyczny-konto";
            return "inny";
        }

        /// <summary>
        /// Scales and moves the card anchor so the card fits celKarty, and also the enter area
        /// unless the row layout is used. Along the way it applies the variant's row layout, tunnel
        /// bounds and slogan.
        /// </summary>
        void UlozKarte()
        {
            RectTransform uchwyt = kotwica as RectTransform;
            if (uchwyt == null || kartaRt == null) return;
            string st = StanKarty();
            // Restoring before applying a new variant means each snapshot comes from an untouched
            // object and no changes from two variants mix.
            if (st != stanUkladu)
            {
                Przywroc();
                stanUkladu = st;
            }
            // Without card targets (TelPion) the photo is fitted above the card instead of moving
            // the card.
            if (celKarty == null)
            {
                DopasujPion();
                return;
            }
            if (tunel != null) UlozTunel(st);
            // The row layout applies only to the classic variants and never in TunelPion.
            bool wiersze = st == "klasyczny" || st == "klasyczny-konto";
            if (bezWierszy) wiersze = false;
            wierszeMakiety = wiersze;
            if (wiersze) UlozWiersze();

            RectTransform rodzic = uchwyt.parent as RectTransform;
            if (rodzic == null) return;
            // Unity returns world corners in the order bottom-left, top-left, top-right,
            // bottom-right, so index 1 is the top-left corner and index 3 the bottom-right.
            celKarty.GetWorldCorners(rogi);
            Vector3 lewaGora = rogi[1];
            Vector3 prawyDol = rogi[3];
            // The parent's world scale converts world sizes into the anchor's local scale; a
            // near-zero scale falls back to 1 to avoid dividing by zero.
            float skalaRodzica = Mathf.Abs(rodzic.lossyScale.x) > 1e-06f ? Mathf.Abs(rodzic.lossyScale.x) : 1f;
            Vector2 roz = kartaRt.rect.size;
            if (roz.x < 10f || roz.y < 10f) return;
            float szer = prawyDol.x - lewaGora.x;
            celWejdz.GetWorldCorners(rogi2);
            // Without rows, the card may extend down to the bottom of the enter target. With rows,
            // it stops at the card target's bottom, because UlozWiersze places the enter button
            // itself.
            float dol = wiersze ? prawyDol.y : rogi2[0].y;
            // The card is scaled to the target's width and, when not using rows and too tall, to
            // the free height instead. For example, a 424-wide target with a 530 × 700 card and
            // parent scale 1 gives 0.8 and a height of 560; with only 500 free, the scale becomes
            // 500 / 700 ≈ 0.714.
            float skala = szer / (roz.x * skalaRodzica);
            float wys = roz.y * skala * skalaRodzica;
            float miejsce = lewaGora.y - dol;
            if (!wiersze && wys > miejsce && miejsce > 10f)
            {
                skala = miejsce / (roz.y * skalaRodzica);
                wys = miejsce;
            }
            // The anchor's original state is saved once, before its first change, so OddajUchwyt
            // can restore it.
            if (!uchwytZapis)
            {
                uchwytZapis = true;
                uAMin = uchwyt.anchorMin;
                uAMax = uchwyt.anchorMax;
                uPiv = uchwyt.pivot;
                uPoz = uchwyt.anchoredPosition;
                uSkala = uchwyt.localScale;
            }
            uchwytRuszony = true;
            // Centred anchors and pivot let the position below set the card's centre: the target's
            // horizontal middle, and the target's top minus half the scaled height.
            Vector2 srodek = new Vector2(0.5f, 0.5f);
            if (uchwyt.anchorMin != srodek || uchwyt.anchorMax != srodek)
            {
                uchwyt.anchorMin = srodek;
                uchwyt.anchorMax = srodek;
            }
            if (uchwyt.pivot != srodek) uchwyt.pivot = srodek;
            // Each property is written only when it differs beyond a small tolerance, so an
            // unchanged layout is not touched every frame.
            if (Mathf.Abs(uchwyt.localScale.x - skala) > 0.0001f) uchwyt.localScale = new Vector3(skala, skala, 1f);
            Vector3 poz = new Vector3((lewaGora.x + prawyDol.x) * 0.5f, lewaGora.y - wys * 0.5f, uchwyt.position.z);
            if ((uchwyt.position - poz).sqrMagnitude > 0.0001f) uchwyt.position = poz;
            // The slogan is placed after the card because it reads the card's new world corners.
            if (tunel != null) UlozHaslo(st);
        }

        /// <summary>
        /// Adjusts the card targets to the tunnel and tells the tunnel where the card column
        /// begins. szeroka is true while registration is open or verification is shown.
        /// </summary>
        void UlozTunel(string st)
        {
            RectTransform tr = (RectTransform)tunel.transform;
            float tw = tr.rect.width;
            float th = tr.rect.height;
            if (tw < 10f || th < 10f || rama == null || celKarty == null) return;
            bool szeroka = LoginGate.RegisterOpen || st == "potwierdzenie";

            if (fmt == FormatMenu.TelPion)
            {
                float ramaH = rama.sizeDelta.y;
                Vector3 rolki = rama.InverseTransformPoint(tunel.DolRolekSwiat);
                // The card target's top goes 8 below the bottom of the tunnel's rollers, but at
                // least 70 and leaving at least 300 for the card; with szeroka it is fixed at 68.
                // For example, ramaH = 1600 and rollers at -900 give min(908, 1292) = 908.
                float gora = szeroka ? 68f : Mathf.Max(70f, Mathf.Min(-rolki.y + 8f, ramaH - 8f - 300f));
                Vector2 poz = new Vector2(celKarty.anchoredPosition.x, -gora);
                Vector2 roz = new Vector2(celKarty.sizeDelta.x, ramaH - 8f - gora);
                if ((celKarty.anchoredPosition - poz).sqrMagnitude > 0.01f) celKarty.anchoredPosition = poz;
                if ((celKarty.sizeDelta - roz).sqrMagnitude > 0.01f) celKarty.sizeDelta = roz;
                celKarty.GetWorldCorners(rogi);
                Vector3 lg = tr.InverseTransformPoint(rogi[1]);
                // The bound is the card top's distance from the tunnel's top as a fraction of
                // tunnel height, plus 0.045, or 0.01 for the wide card.
                tunel.UstawGranice((tr.rect.yMax - lg.y) / th + (szeroka ? 0.01f : 0.045f), 0.17f);
                return;
            }

            // Both targets are moved so they end at tunnelX1 with the chosen width; their vertical
            // placement is kept.
            float kw = szeroka ? tunelKW2 : tunelKW;
            float kx = tunelX1 - kw;
            foreach (RectTransform r in new RectTransform[] { celKarty, celWejdz })
            {
                if (r == null) continue;
                if (Mathf.Abs(r.anchoredPosition.x - kx) > 0.01f) r.anchoredPosition = new Vector2(kx, r.anchoredPosition.y);
                if (Mathf.Abs(r.sizeDelta.x - kw) > 0.01f) r.sizeDelta = new Vector2(kw, r.sizeDelta.y);
            }
            celKarty.GetWorldCorners(rogi);
            float lewaX = tr.InverseTransformPoint(rogi[0]).x;
            // u is the card's left edge as a fraction of tunnel width. For example, 1432 in a
            // 1920-wide tunnel gives about 0.746.
            float u = (lewaX - tr.rect.xMin) / tw;
            if (fmt == FormatMenu.Komputer || fmt == FormatMenu.Tablet)
            {
                // On wide formats the bound sits 1.5% right of the card edge. The rider limit is
                // bound - 0.17, or 1 for the wide card. The band runs from the rider's right edge
                // to the bound, clamped to 0.06–0.17. For example, u = 0.746 gives a bound of
                // 0.761 and a limit of 0.591, and PrawaZawodnika = 0.6 gives a band of 0.151.
                float granica = u + 0.015f;
                tunel.ZawodnikNaLewoOd(szeroka ? 1f : granica - 0.17f);
                float pas = szeroka ? 0.17f : Mathf.Clamp(granica - tunel.PrawaZawodnika - 0.01f, 0.06f, 0.17f);
                tunel.UstawGranice(granica, pas);
                return;
            }
            tunel.UstawGranice(u + 0.015f, 0.17f);
            tunel.ZawodnikNaLewoOd(szeroka ? 1f : u - 0.02f);
        }

        /// <summary>
        /// Shows the tunnel slogan only for the remembered-account variants, hides the card's
        /// title, accent bar and subtitle, and moves the slogan into the card. Its font size is
        /// divided by the card's on-screen scale, so the slogan keeps a fixed screen size: 22 at
        /// scale 0.8 becomes 27.5, and the scale is floored at 0.2.
        /// </summary>
        void UlozHaslo(string st)
        {
            if (hasloTunel == null || kartaRt == null || rama == null) return;
            bool widac = st == "klasyczny-konto" || st == "natywny" && LoginGate.RememberedShown && !LoginGate.RegisterOpen && !LoginGate.TabsShown;
            if (hasloTunel.gameObject.activeSelf != widac) hasloTunel.gameObject.SetActive(widac);
            if (!widac) return;
            Schowaj(Wezel("Title"));
            Schowaj(Wezel("AccentBar"));
            Schowaj(Wezel("Sub"));
            kartaRt.GetWorldCorners(rogi);
            Vector3 lg = rama.InverseTransformPoint(rogi[1]);
            float szer = rama.InverseTransformPoint(rogi[2]).x - lg.x;
            if (szer < 10f || kartaRt.rect.width < 10f) return;
            float skala = szer / kartaRt.rect.width;
            RectTransform rt = hasloTunel.rectTransform;
            // Reparented once. SetParent with false keeps the local values, and the scale is then
            // reset to 1.
            if (rt.parent != karta)
            {
                rt.SetParent(karta, false);
                rt.SetAsLastSibling();
                rt.localScale = Vector3.one;
            }
            bool szeroki = fmt == FormatMenu.Komputer || fmt == FormatMenu.Tablet;
            float kroj = (bezWierszy ? 24f : szeroki ? 22f : 19f) / Mathf.Max(0.2f, skala);
            if (hasloTunel.textWrappingMode != TextWrappingModes.NoWrap) hasloTunel.textWrappingMode = TextWrappingModes.NoWrap;
            float krojMin = kroj * (szeroki ? 0.6f : 0.5f);
            if (Mathf.Abs(hasloTunel.fontSizeMax - kroj) > 0.05f || Mathf.Abs(hasloTunel.fontSizeMin - krojMin) > 0.05f)
            {
                hasloTunel.enableAutoSizing = true;
                hasloTunel.fontSizeMax = kroj;
                hasloTunel.fontSize = kroj;
                hasloTunel.fontSizeMin = krojMin;
            }
            // By default the slogan sits 40 in from the left and 18 down, with the card width
            // minus 80. With rows it follows mk: a 530-wide card and mk.w = 424 give 1.25, so x =
            // 27.5 and y = -(24 - 4)·1.25 = -25.
            Vector2 poz = new Vector2(40f, -18f);
            Vector2 roz = new Vector2(kartaRt.rect.width - 80f, 100f);
            if (wierszeMakiety && mk.w > 1f)
            {
                float sk = kartaRt.rect.width / mk.w;
                poz = new Vector2(mk.pad * sk, -(mk.tY - 4f) * sk);
                roz = new Vector2((mk.w - 2f * mk.pad) * sk, 100f);
            }
            Vector2 lewaGora = new Vector2(0f, 1f);
            // Only anchorMin is checked, but all three values are written together.
            if (rt.anchorMin != lewaGora)
            {
                rt.pivot = lewaGora;
                rt.anchorMax = lewaGora;
                rt.anchorMin = lewaGora;
            }
            if ((rt.anchoredPosition - poz).sqrMagnitude > 0.01f) rt.anchoredPosition = poz;
            if ((rt.sizeDelta - roz).sqrMagnitude > 0.01f) rt.sizeDelta = roz;
        }

        /// <summary>
        /// Restores the saved anchor state once after UlozKarte moved it. uchwytZapis stays set, so
        /// the first snapshot is reused.
        /// </summary>
        void OddajUchwyt()
        {
            RectTransform uchwyt = kotwica as RectTransform;
            if (!uchwytRuszony || !uchwytZapis || uchwyt == null) return;
            uchwytRuszony = false;
            uchwyt.anchorMin = uAMin;
            uchwyt.anchorMax = uAMax;
            uchwyt.pivot = uPiv;
            uchwyt.anchoredPosition = uPoz;
            uchwyt.localScale = uSkala;
        }

        /// <summary>
        /// Portrait layout without card targets. gora is the card's top measured down from the
        /// frame's top, minus 14. The photo starts at 86. The 113-high panel, with a gap of 14, is
        /// kept only if the photo would still be at least 160 high.
        /// </summary>
        void DopasujPion()
        {
            if (kartaRt == null || rama == null) return;
            kartaRt.GetWorldCorners(rogi);
            float gora = -rama.InverseTransformPoint(rogi[1]).y - 14f;
            RectTransform kadrRama = rama.Find("KadrRama") as RectTransform;
            RectTransform plyta = rama.Find("Haslo") as RectTransform;
            if (kadrRama == null) return;
            float kadrY = 86f;
            // For example, gora = 700 gives 487 ≥ 160, so the panel stays and the photo is 487
            // high. gora = 350 gives 123, so the panel is hidden and the photo is max(120, 264) =
            // 264 high.
            bool zPlyta = plyta != null && gora - kadrY - 113f - 14f >= 160f;
            float dol = zPlyta ? gora - 113f - 14f : gora;
            float wys = Mathf.Max(120f, dol - kadrY);
            if (Mathf.Abs(wys - kadrH) > 1f) UstawKadrWys(wys);
            if (plyta != null)
            {
                if (plyta.gameObject.activeSelf != zPlyta) plyta.gameObject.SetActive(zPlyta);
                if (zPlyta && Mathf.Abs(-plyta.anchoredPosition.y - (kadrY + wys + 14f)) > 0.5f)
                    plyta.anchoredPosition = new Vector2(plyta.anchoredPosition.x, -(kadrY + wys + 14f));
            }
        }

        /// <summary>
        /// Grows the frame, background and photo by the difference and moves the bottom-aligned
        /// gradient, name strip and description by the same amount. Positions are negative
        /// downward, so subtracting moves them down. Clearing kadrJest makes the next refresh
        /// re-crop the photo.
        /// </summary>
        void UstawKadrWys(float h)
        {
            float roznica = h - kadrH;
            kadrH = h;
            foreach (string n in new string[] { "KadrRama", "KadrTlo", "Kadr" })
            {
                RectTransform rt = rama.Find(n) as RectTransform;
                if (rt != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, rt.sizeDelta.y + roznica);
            }
            foreach (string n in new string[] { "Zanik", "Nazwa", "Opis" })
            {
                RectTransform rt = rama.Find(n) as RectTransform;
                if (rt != null) rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - roznica);
            }
            kadrJest = false;
        }

        /// <summary>
        /// Returns a cached node while it still exists; destroyed or missing entries are searched
        /// again under the card, and failed lookups are not cached.
        /// </summary>
        RectTransform Wezel(string nazwa)
        {
            if (karta == null) return null;
            RectTransform rt;
            if (wezly.TryGetValue(nazwa, out rt) && rt != null) return rt;
            rt = EventUi.FindDeep(karta, nazwa) as RectTransform;
            if (rt != null) wezly[nazwa] = rt;
            return rt;
        }

        /// <summary>
        /// A linear search keeps one snapshot per rect, and the first one wins.
        /// </summary>
        void Zapisz(RectTransform rt)
        {
            if (rt == null) return;
            foreach (RtStan s in rtStany)
                if (s.rt == rt) return;
            rtStany.Add(new RtStan { rt = rt, aMin = rt.anchorMin, aMax = rt.anchorMax, piv = rt.pivot, poz = rt.anchoredPosition, roz = rt.sizeDelta });
        }

        void ZapiszT(TMP_Text t, bool zTekstem = false)
        {
            if (t == null) return;
            foreach (TxtStan s in txtStany)
                if (s.t == t) return;
            txtStany.Add(new TxtStan
            {
                t = t, roz = t.fontSize, min = t.fontSizeMin, max = t.fontSizeMax, auto = t.enableAutoSizing,
                wyr = t.alignment, zaw = t.textWrappingMode, tekst = t.text, zTekstem = zTekstem
            });
            UiCzytelnosc.SkipBoost(t);
        }

        /// <summary>
        /// Undoes everything recorded: rects, text sizing and wrapping, the replaced subtitle,
        /// hidden groups (set to alpha 1 with raycasts on), added objects, card size, and the enter
        /// button colour and skew. Destroying the added objects also removes the enter label, so
        /// UbierzWejdz creates it again on its next call.
        /// </summary>
        void Przywroc()
        {
            foreach (RtStan s in rtStany)
            {
                if (s.rt == null) continue;
                s.rt.anchorMin = s.aMin;
                s.rt.anchorMax = s.aMax;
                s.rt.pivot = s.piv;
                s.rt.anchoredPosition = s.poz;
                s.rt.sizeDelta = s.roz;
            }
            rtStany.Clear();
            foreach (TxtStan s in txtStany)
            {
                if (s.t == null) continue;
                s.t.enableAutoSizing = s.auto;
                s.t.fontSize = s.roz;
                s.t.fontSizeMin = s.min;
                s.t.fontSizeMax = s.max;
                s.t.alignment = s.wyr;
                s.t.textWrappingMode = s.zaw;
                if (s.zTekstem && s.t.text == NowySub) s.t.text = s.tekst;
            }
            txtStany.Clear();
            foreach (CanvasGroup g in schowane)
            {
                if (g != null)
                {
                    g.alpha = 1f;
                    g.blocksRaycasts = true;
                }
            }
            schowane.Clear();
            foreach (GameObject go in dolozone)
                if (go != null) Destroy(go);
            dolozone.Clear();
            if (kartaZapis && kartaRt != null) kartaRt.sizeDelta = kartaRozBaza;
            kartaZapis = false;
            Button wejdz = gate != null ? gate.enterButton : null;
            if (wejdzZapis && wejdz != null)
            {
                Graphic g = wejdz.targetGraphic;
                if (g != null) g.color = wejdzKolor;
                UiSlantRect skos = g as UiSlantRect;
                if (skos != null && tloSkosBaza >= 0f)
                {
                    skos.maxSkew = tloSkosBaza;
                    skos.SetVerticesDirty();
                }
            }
            wejdzZapis = false;
            tloSkosBaza = -1f;
        }

        /// <summary>
        /// Hides a node through a CanvasGroup instead of deactivating it, so the object stays
        /// active. A group is added when missing, and only alpha and raycast blocking are restored
        /// later.
        /// </summary>
        void Schowaj(Transform t)
        {
            if (t == null) return;
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            if (g == null) g = t.gameObject.AddComponent<CanvasGroup>();
            if (!schowane.Contains(g)) schowane.Add(g);
            if (g.alpha != 0f) g.alpha = 0f;
            g.blocksRaycasts = false;
        }

        /// <summary>
        /// Places rt at x, y, w, h, given in mock-up units from the card's top-left corner. dx and
        /// dy are the offset of the parent's top-left corner from the card's top-left, so the
        /// position is converted into the parent's own top-left coordinates. For example, with a
        /// scale of 1.25 and a parent 10 right of the card, x = 22 gives 27.5 - 10 = 17.5.
        /// </summary>
        void Poloz(RectTransform rt, float x, float y, float w, float h)
        {
            if (rt == null || kartaRt == null) return;
            Zapisz(rt);
            float sk = kartaRt.rect.width / mk.w;
            RectTransform rodzic = rt.parent as RectTransform;
            Vector3 rogRodzica = rodzic.TransformPoint(new Vector3(rodzic.rect.xMin, rodzic.rect.yMax, 0f));
            Vector3 wKarcie = kartaRt.InverseTransformPoint(rogRodzica);
            float dx = wKarcie.x - kartaRt.rect.xMin;
            float dy = kartaRt.rect.yMax - wKarcie.y;
            Vector2 lewaGora = new Vector2(0f, 1f);
            if (rt.anchorMin != lewaGora || rt.anchorMax != lewaGora)
            {
                rt.anchorMin = lewaGora;
                rt.anchorMax = lewaGora;
            }
            if (rt.pivot != lewaGora) rt.pivot = lewaGora;
            Vector2 poz = new Vector2(x * sk - dx, -(y * sk - dy));
            if ((rt.anchoredPosition - poz).sqrMagnitude > 0.01f) rt.anchoredPosition = poz;
            Vector2 roz = new Vector2(w * sk, h * sk);
            if ((rt.sizeDelta - roz).sqrMagnitude > 0.01f) rt.sizeDelta = roz;
        }

        /// <summary>
        /// The font size is mock-up units times the card width over mk.w, and autosizing may shrink
        /// it to 60%. For example, 16 on a 530-wide card with mk.w = 424 gives 20, with a minimum
        /// of 12. Alignment and wrapping change only when they are given.
        /// </summary>
        void Kroj(TMP_Text t, float kroj, TextAlignmentOptions? wyr = null, bool? zawijaj = null)
        {
            if (t == null || kartaRt == null) return;
            ZapiszT(t, false);
            float rozm = kroj * kartaRt.rect.width / mk.w;
            if (!t.enableAutoSizing || Mathf.Abs(t.fontSizeMax - rozm) > 0.01f)
            {
                t.enableAutoSizing = true;
                t.fontSizeMax = rozm;
                t.fontSizeMin = rozm * 0.6f;
                t.fontSize = rozm;
            }
            if (wyr.HasValue && t.alignment != wyr.Value) t.alignment = wyr.Value;
            if (zawijaj.HasValue)
            {
                TextWrappingModes tryb = zawijaj.Value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
                if (t.textWrappingMode != tryb) t.textWrappingMode = tryb;
            }
        }

        /// <summary>
        /// Takes the label on the node itself, otherwise the first one among its children, inactive
        /// ones included.
        /// </summary>
        static TMP_Text Napis(RectTransform rt)
        {
            if (rt == null) return null;
            TMP_Text t = rt.GetComponent<TMP_Text>();
            if (t == null) return rt.GetComponentInChildren<TMP_Text>(true);
            return t;
        }

        /// <summary>
        /// Lays out the classic card by rows. The card's height is set to mk.h in card scale, with
        /// the original size saved once, and then each label, field, button and link is placed and
        /// sized from mk.
        /// </summary>
        void UlozWiersze()
        {
            if (kartaRt == null || gate == null) return;
            float sk = kartaRt.rect.width / mk.w;
            if (!kartaZapis)
            {
                kartaRozBaza = kartaRt.sizeDelta;
                kartaZapis = true;
            }
            Vector2 rozKarty = new Vector2(kartaRt.sizeDelta.x, mk.h * sk);
            if ((kartaRt.sizeDelta - rozKarty).sqrMagnitude > 0.01f) kartaRt.sizeDelta = rozKarty;
            float pad = mk.pad;
            float szer = mk.w - 2f * pad;

            RectTransform tytul = Wezel("Title");
            Poloz(tytul, pad, mk.tY - 3f, szer, mk.tK * 1.3f);
            Kroj(Napis(tytul), mk.tK);
            Schowaj(Wezel("AccentBar"));
            RectTransform sub = Wezel("Sub");
            Poloz(sub, pad, mk.sY - 2f, szer, mk.sK * 1.5f);
            TMP_Text subT = Napis(sub);
            Kroj(subT, mk.sK);
            // The subtitle text is replaced only when it matches this exact lowercase text.
            if (subT != null && subT.text == "kontem Ligi Triathlonu")
            {
                ZapiszT(subT, true);
                subT.text = NowySub;
            }
            RectTransform lblMail = Wezel("LblMail");
            Poloz(lblMail, pad, mk.lMailY - 2f, szer, mk.lK * 1.6f);
            Kroj(Napis(lblMail), mk.lK);
            RectTransform lblPass = Wezel("LblPass");
            Poloz(lblPass, pad, mk.lPassY - 2f, szer, mk.lK * 1.6f);
            Kroj(Napis(lblPass), mk.lK);
            foreach (TMP_InputField pole in new TMP_InputField[] { gate.emailInput, gate.passInput })
            {
                if (pole == null) continue;
                RectTransform prt = (RectTransform)pole.transform;
                Poloz(prt, pad, pole == gate.emailInput ? mk.polMailY : mk.polPassY, szer, mk.polH);
                TMP_Text tekst = pole.textComponent;
                if (tekst != null) Kroj(tekst, mk.polK, null, false);
                TMP_Text ph = pole.placeholder as TMP_Text;
                if (ph != null) Kroj(ph, mk.polK, null, false);
            }
            Schowaj(Wezel("Divider"));
            RectTransform web = gate.webButton != null ? (RectTransform)gate.webButton.transform : null;
            Poloz(web, pad, mk.webY, mk.webW, mk.webH);
            if (web != null)
                foreach (TMP_Text t in web.GetComponentsInChildren<TMP_Text>(true))
                    Kroj(t, mk.webK);

            float regY = mk.regY;
            float regH = mk.regH;
            float stY = mk.stY;
            float stH = mk.stH;
            // With the remembered account shown, registration moves to 6 below the BtnNotMe button
            // at 82% height, and the status line follows with at most 24 in height. For example, a
            // bottom of 300 and regH = 42 give regY = 306, a height of 34 and stY = 342.
            if (gate.rememberedGroup != null && gate.rememberedGroup.activeSelf)
            {
                float dolNieJa = DolOdGory(Wezel("BtnNotMe"));
                if (dolNieJa > 0f)
                {
                    regY = dolNieJa + 6f;
                    regH = Mathf.Round(mk.regH * 0.82f);
                    stY = regY + regH + 2f;
                    stH = Mathf.Min(mk.stH, 24f);
                }
            }
            RectTransform rej = Wezel("BtnRegister");
            Poloz(rej, pad, regY, szer, regH);
            if (rej != null)
            {
                foreach (TMP_Text t in rej.GetComponentsInChildren<TMP_Text>(true))
                {
                    Kroj(t, mk.regK, TextAlignmentOptions.TopLeft, true);
                    RectTransform trt = t.rectTransform;
                    // Child labels are stretched to fill the button, so the button's size sets the
                    // text area.
                    if (trt != rej)
                    {
                        Zapisz(trt);
                        Vector2 zero = Vector2.zero;
                        if (trt.anchorMin != zero || trt.anchorMax != Vector2.one)
                        {
                            trt.anchorMin = zero;
                            trt.anchorMax = Vector2.one;
                        }
                        if (trt.offsetMin != zero || trt.offsetMax != zero)
                        {
                            trt.offsetMin = zero;
                            trt.offsetMax = zero;
                        }
                    }
                }
            }
            RectTransform status = Wezel("Status");
            Poloz(status, pad, stY, szer, stH);
            Kroj(Napis(status), Mathf.Min(14f, mk.regK), TextAlignmentOptions.TopLeft, true);
            RectTransform warunki = Wezel("BtnTerms");
            RectTransform prywatnosc = Wezel("BtnPrivacy");
            // Terms and privacy share the row under the status, each half the width and 26 high.
            if (warunki != null) Poloz(warunki, pad, stY + stH, szer * 0.5f, 26f);
            if (prywatnosc != null) Poloz(prywatnosc, pad + szer * 0.5f, stY + stH, szer * 0.5f, 26f);
            Button wejdz = gate.enterButton;
            if (wejdz != null)
            {
                RectTransform wrt = (RectTransform)wejdz.transform;
                // The enter button spans the whole card width. mk.wejdzY lies below mk.h (484
                // against 470), so the button sits outside the card's bottom edge.
                Poloz(wrt, 0f, mk.wejdzY, mk.w, mk.wejdzH);
                UbierzWejdz(wejdz, wrt);
            }
        }

        /// <summary>
        /// Distance from the card's top to the node's bottom, in mock-up units. It returns 0 for a
        /// missing or inactive node, and the caller treats 0 as absent.
        /// </summary>
        float DolOdGory(RectTransform rt)
        {
            if (rt == null || !rt.gameObject.activeInHierarchy || kartaRt == null) return 0f;
            rt.GetWorldCorners(rogi2);
            Vector3 lewyDol = kartaRt.InverseTransformPoint(rogi2[0]);
            return (kartaRt.rect.yMax - lewyDol.y) / Mathf.Max(0.01f, kartaRt.rect.width / mk.w);
        }

        /// <summary>
        /// Restyles the gate's enter button. Colour and skew are recorded once, and without jasne
        /// the button becomes lime with a 45° skew. All other children are hidden, and a new icon
        /// and label are added and placed.
        /// </summary>
        void UbierzWejdz(Button we, RectTransform wrt)
        {
            Graphic tlo = we.targetGraphic;
            if (!wejdzZapis)
            {
                wejdzZapis = true;
                wejdzKolor = tlo != null ? tlo.color : Color.white;
                UiSlantRect skosBaza = tlo as UiSlantRect;
                if (skosBaza != null) tloSkosBaza = skosBaza.maxSkew;
            }
            if (jasne == null && tlo != null && tlo.color != MenuNowe.Lim) tlo.color = MenuNowe.Lim;
            if (jasne == null)
            {
                UiSlantRect skos = tlo as UiSlantRect;
                if (skos != null)
                {
                    float maks = MenuNowe.SkosDla(wrt.rect.height);
                    if (skos.skewDeg != 45f || Mathf.Abs(skos.maxSkew - maks) > 0.5f)
                    {
                        skos.skewDeg = 45f;
                        skos.maxSkew = maks;
                        skos.SetVerticesDirty();
                    }
                }
            }
            for (int i = 0; i < wrt.childCount; i++)
            {
                Transform dziecko = wrt.GetChild(i);
                if (dziecko.name != "WejdzNowy" && dziecko.name != "JasnyPasek" && dziecko.name != "JasneWnetrze") Schowaj(dziecko);
            }
            // The label is created again when it is missing, after Przywroc destroyed it, or when
            // it is no longer under this button through WejdzNowy.
            if (wejdzT == null || wejdzT.transform.parent == null || wejdzT.transform.parent.parent != wrt)
            {
                RectTransform nowy = EventUi.Rect("WejdzNowy", wrt);
                dolozone.Add(nowy.gameObject);
                float h = wrt.rect.height;
                // For example, wejdzK = 46 on a 530-wide card gives a font of 57.5 and an icon of
                // about 40.3, centred vertically.
                float kroj = mk.wejdzK * kartaRt.rect.width / mk.w;
                wejdzZnak = MenuNowe.Znak(nowy, "graj", 0f, (h - kroj * 0.7f) * 0.5f, kroj * 0.7f, MenuNowe.Granat, 2.4f);
                wejdzT = MenuNowe.Napis(nowy, "T", "WEJDŹ", 0f, 0f, wrt.rect.width, h, kroj, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center, false);
                wejdzT.fontStyle = FontStyles.Bold;
                wejdzT.raycastTarget = false;
                UiCzytelnosc.SkipBoost(wejdzT);
                wejdzUlozony = false;
            }
            // Shows ZALOGUJ when the gate's own label says so, otherwise WEJDŹ. A text or language
            // change triggers a new icon placement.
            string napis = gate.enterLabel != null && gate.enterLabel.text == "ZALOGUJ" ? "ZALOGUJ" : "WEJDŹ";
            if (wejdzT.text != napis || Jezyk.En != wejdzEn)
            {
                wejdzT.text = napis;
                wejdzEn = Jezyk.En;
                wejdzUlozony = false;
            }
            // The left text margin reserves the icon width plus a 45% gap; a 40-wide icon gives a
            // gap of 18 and a margin of 58. After a mesh update the icon goes just left of the
            // text bounds. Bounds 1 or less wide leave it unplaced, so the next call tries again.
            if (wejdzZnak != null && !wejdzUlozony)
            {
                RectTransform znakRt = wejdzZnak.rectTransform;
                float znakW = znakRt.sizeDelta.x;
                float odstep = znakW * 0.45f;
                Vector4 margines = new Vector4(znakW + odstep, 0f, 0f, 0f);
                if (wejdzT.margin != margines) wejdzT.margin = margines;
                wejdzT.ForceMeshUpdate(false, false);
                Bounds granice = wejdzT.textBounds;
                if (granice.size.x > 1f)
                {
                    wejdzUlozony = true;
                    float x = wejdzT.rectTransform.anchoredPosition.x + granice.min.x - odstep - znakW;
                    if (Mathf.Abs(znakRt.anchoredPosition.x - x) > 0.5f) znakRt.anchoredPosition = new Vector2(x, znakRt.anchoredPosition.y);
                }
            }
        }

        /// <summary>
        /// One-time restyle of the card: background colour, no skew and a 4-high lime top edge,
        /// plus colours for the input fields and the web button. The Krawedz node marks a card as
        /// already done, and Przywroc does not undo these changes.
        /// </summary>
        void UbierzKarte()
        {
            if (karta == null || karta.Find("Bg/Krawedz") != null) return;
            Transform bg = karta.Find("Bg");
            Image bgImg = bg != null ? bg.GetComponent<Image>() : null;
            if (bgImg != null)
            {
                bgImg.color = new Color(0.047f, 0.094f, 0.235f, 0.94f);
                UiSlantRect skos = bgImg as UiSlantRect;
                if (skos != null)
                {
                    skos.skewDeg = 0f;
                    skos.SetVerticesDirty();
                }
                RectTransform krawedz = MenuNowe.Pusty(bg, "Krawedz", 0f, 0f, 10f, 4f);
                krawedz.anchorMin = new Vector2(0f, 1f);
                krawedz.anchorMax = new Vector2(1f, 1f);
                krawedz.sizeDelta = new Vector2(0f, 4f);
                krawedz.anchoredPosition = Vector2.zero;
                Graphic krawedzImg = krawedz.gameObject.AddComponent<Image>();
                krawedzImg.color = MenuNowe.Lim;
                krawedzImg.raycastTarget = false;
            }
            if (gate == null) return;
            foreach (TMP_InputField pole in new TMP_InputField[] { gate.emailInput, gate.passInput })
            {
                if (pole == null) continue;
                Transform sb = pole.transform.Find("SlantBg");
                Image sbImg = sb != null ? sb.GetComponent<Image>() : null;
                if (sbImg != null)
                {
                    sbImg.color = MenuNowe.Oliwka;
                    UiSlantRect skos = sbImg as UiSlantRect;
                    if (skos != null)
                    {
                        skos.skewDeg = 0f;
                        skos.SetVerticesDirty();
                    }
                }
                TMP_Text ph = pole.placeholder as TMP_Text;
                if (ph != null) ph.color = new Color(1f, 1f, 1f, 0.62f);
                if (pole.textComponent != null) pole.textComponent.color = Color.white;
                pole.caretColor = MenuNowe.Lim;
                pole.selectionColor = new Color(0.792f, 0.965f, 0.012f, 0.35f);
            }
            if (gate.webButton != null)
            {
                Image webImg = gate.webButton.GetComponent<Image>();
                if (webImg != null) webImg.color = MenuNowe.Oliwka;
                foreach (TMP_Text t in gate.webButton.GetComponentsInChildren<TMP_Text>(true)) t.color = Color.white;
            }
        }

        /// <summary>
        /// Reloads only when forced or when the discipline changed. Running uses its own texture,
        /// with a fallback texture otherwise; if neither loads, the photo becomes a solid colour.
        /// </summary>
        void UstawKadr()
        {
            bool bieg = DyscyplinaGry.Bieganie;
            if (kadrJest && bieg == kadrBieg) return;
            kadrJest = true;
            kadrBieg = bieg;
            Texture2D tex = bieg ? Resources.Load<Texture2D>("KadryBieg/malbork") : null;
            // The object cast makes this a plain reference check instead of Unity's overloaded
            // comparison.
            if ((object)tex == null) tex = Resources.Load<Texture2D>("OpcjePodglad/malbork_pusto");
            if (tex != null)
            {
                // The photo is cropped to the frame's aspect ratio; the height is floored at 1 to
                // avoid dividing by zero.
                MenuNowe.UstawFoto(kadr, tex, RouteEntry.CoverUv(tex, kadrW / Mathf.Max(1f, kadrH)), 0.5f, 1f);
                return;
            }
            kadr.color = MenuNowe.Granat;
        }

        /// <summary>
        /// Text of a direct child's label, or an empty string when the child or its label is
        /// missing.
        /// </summary>
        static string Tekst(Transform r, string nazwa)
        {
            Transform t = r.Find(nazwa);
            TMP_Text txt = t != null ? t.GetComponent<TMP_Text>() : null;
            if (txt == null) return "";
            return txt.text;
        }

        /// <summary>
        /// Turns text into sentence case: all lowercase, then the one phrase capitalised again,
        /// then an uppercase first letter. For example, ZALOGUJ SIĘ becomes Zaloguj się.
        /// </summary>
        static string Zdanie(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string m = s.ToLowerInvariant();
            m = m.Replace("ligi triathlonu", "Ligi Triathlonu");
            return string.Concat(char.ToUpperInvariant(m[0]).ToString(), m.Substring(1));
        }

        /// <summary>
        /// Copies texts from named direct children of this object into the new view and re-stacks
        /// the visible feature points. Each row's height is its preferred height (of the translated
        /// text in English), clamped to 22–44, with a gap of 9 and a start at 170. For example,
        /// heights of 22 and 44 give rows at 170, 201 and 254.
        /// </summary>
        void Odswiez()
        {
            Transform r = transform;
            if (podpisT != null) podpisT.text = Zdanie(Tekst(r, "Kicker"));
            if (plytaJest)
            {
                string haslo = Tekst(r, "Hero");
                if (hasloT.text != haslo) hasloT.text = haslo;
                tagT.text = Tekst(r, "Tag");
                float y = 170f;
                for (int i = 0; i < 3; i++)
                {
                    if (!punkty[i].gameObject.activeSelf) continue;
                    string p = Tekst(r, "Feat" + i);
                    punkty[i].text = p;
                    float h = Mathf.Clamp(punkty[i].GetPreferredValues(Jezyk.En ? Jezyk.T(p) : p, plytaPunktyW, 0f).y, 22f, 44f);
                    RectTransform prt = punkty[i].rectTransform;
                    prt.anchoredPosition = new Vector2(prt.anchoredPosition.x, -y);
                    prt.sizeDelta = new Vector2(prt.sizeDelta.x, h + 2f);
                    if (kwadraty[i] != null) kwadraty[i].anchoredPosition = new Vector2(kwadraty[i].anchoredPosition.x, -(y + 6f));
                    y += h + 9f;
                }
            }
            if (kadr != null) OdswiezKadr();
            OdswiezJezyki();
        }

        /// <summary>
        /// Fits the badge to its translated text plus 36 and keeps the badge label 16 narrower. The
        /// route name and description are filled only while the name is still empty.
        /// </summary>
        void OdswiezKadr()
        {
            UstawKadr();
            float odzW = Mathf.Ceil(odznakaT.GetPreferredValues(Jezyk.T("KADR Z TRASY")).x) + 36f;
            if (Mathf.Abs(odznaka.sizeDelta.x - odzW) > 1f)
            {
                odznaka.sizeDelta = new Vector2(odzW, odznaka.sizeDelta.y);
                odznakaT.rectTransform.sizeDelta = new Vector2(odzW - 16f, odznaka.sizeDelta.y);
            }
            if (kadrNazwaT.text.Length != 0) return;
            RouteEntry trasa = null;
            int ile = 0;
            // The search includes inactive objects. The count covers only routes not marked
            // tylkoBieg, and the first route whose normalised id contains the key or whose city
            // equals it is shown.
            RouteCatalog katalog = FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
            if (katalog != null && katalog.entries != null)
            {
                foreach (RouteEntry e in katalog.entries)
                {
                    if (e == null) continue;
                    if (!e.tylkoBieg) ile++;
                    if (trasa == null && (RouteCatalog.Norm(e.routeId).Contains("malbork") || RouteCatalog.Norm(e.city) == "malbork")) trasa = e;
                }
            }
            if (trasa != null)
            {
                kadrNazwaT.text = trasa.name.ToUpperInvariant();
                kadrOpisT.text = DyscyplinaGry.Bieganie ? trasa.city : (trasa.city.Length > 0 ? trasa.city + " · " : "") + RouteEntry.Km(trasa.km) + " km";
            }
            else
            {
                kadrNazwaT.text = "MALBORK";
            }
            // The count line stays empty for running or when no route was counted.
            if (kadrIleT != null) kadrIleT.text = ile > 0 && !DyscyplinaGry.Bieganie ? ile + " tras do jazdy." : "";
        }

        /// <summary>
        /// Highlights the flag of the active language and dims the other. There are two palettes:
        /// one used when jasne is set, the other otherwise.
        /// </summary>
        void OdswiezJezyki()
        {
            bool en = Jezyk.En;
            if (jasne != null)
            {
                Color jasny = new Color(1f, 1f, 1f, 0.8f);
                Color przygaszony = new Color(LogowanieTunel.Granat.r, LogowanieTunel.Granat.g, LogowanieTunel.Granat.b, 0.3f);
                MenuNowe.Kolor(ramkaPl, en ? przygaszony : LogowanieTunel.Granat);
                MenuNowe.Kolor(ramkaEn, en ? LogowanieTunel.Granat : przygaszony);
                if (tloPl != null) tloPl.color = en ? jasny : LogowanieTunel.Granat;
                if (tloEn != null) tloEn.color = en ? LogowanieTunel.Granat : jasny;
                if (napisPl != null) napisPl.color = en ? LogowanieTunel.Granat : Color.white;
                if (napisEn != null) napisEn.color = en ? Color.white : LogowanieTunel.Granat;
                return;
            }
            MenuNowe.Kolor(ramkaPl, en ? MenuNowe.Ramka : MenuNowe.Lim);
            MenuNowe.Kolor(ramkaEn, en ? MenuNowe.Lim : MenuNowe.Ramka);
            if (tloPl != null) tloPl.color = en ? MenuNowe.Pole : new Color(0.2f, 0.24f, 0.1f, 0.9f);
            if (tloEn != null) tloEn.color = en ? new Color(0.2f, 0.24f, 0.1f, 0.9f) : MenuNowe.Pole;
        }

        /// <summary>
        /// One-line status with the build state, the card variant and the format.
        /// </summary>
        internal string DebugStan()
        {
            return (warstwa != null ? "warstwa TAK" : "warstwa NIE") + ", wariant " + StanKarty() + ", format " + fmt;
        }
    }
}
