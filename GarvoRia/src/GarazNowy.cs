/*
 * Mirrors a legacy garage controller's category buttons, item rows and preview image into a
 * restyled page, laid out three ways: desktop or tablet, phone landscape and phone portrait. Buduj
 * picks the layout and creates the widgets. PrzyWejsciu moves the controller's preview image into
 * this page's preview field, and OddajPodglad puts it back before rebuilds, after a failure and on
 * disable. Odswiez finds the legacy buttons by the method names in their onClick listeners, copies
 * their texts and selection into rows and callouts, and rebuilds the item list only when a
 * signature of the source rows changes. Update re-aims callout lines each frame and lays out the
 * reflection strips.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Strona GARAŻ / GARDEROBA nowego menu. Guziki kategorii i wiersze listy wydaje stary
    /// <see cref="GarageController"/>; ta strona tylko je czyta (nazwa, detal, zaznaczenie, miniatura)
    /// i pokazuje w nowej skórze, razem z podglądem, podpisami na zdjęciu i odbiciem w tafli.
    /// </summary>
    public class GarazNowy : EkranStrona
    {
        /// <summary>
        /// Persistent method names looked up in legacy button listeners; the index of a match is
        /// the category index 0–4 shared by kafleZrodla, wiersze and podpisy.
        /// </summary>
        private static readonly string[] Metody = {"UiTabStroj", "UiTabKask", "UiTabSkora",
                                                   "UiTabRower", "UiTabKola"};
        /// <summary>
        /// Icon keys for the five category rows on the bike page, in category order; ZnakiBiegu
        /// replaces it when the controller reports the running page.
        /// </summary>
        private static readonly string[] Znaki  = {"stroj", "kask", "skora", "rower", "kolo"};
        private static readonly string[] ZnakiBiegu = {"stroj", "kask", "skora", "okulary", "but"};
        /// <summary>
        /// Legacy category buttons, filled lazily by Szukaj; a slot keeps the first button found,
        /// so later duplicates with the same method name are ignored.
        /// </summary>
        private readonly Button[]      kafleZrodla = new Button[5];
        /// <summary>
        /// This page's own category rows, recreated by whichever layout Buduj runs.
        /// </summary>
        private readonly MenuNowe.WierszUi[] wiersze = new MenuNowe.WierszUi[5];

        /// <summary>
        /// Resolved in Buduj; every refresh path returns early while it is null.
        /// </summary>
        private GarageController gc;

        private TMP_Text panN;
        private TMP_Text panOpis;
        private RectTransform listaR;
        private RectTransform podgladPole;
        private RectTransform panelR;
        private RectTransform gotoweR;
        private RectTransform okno;
        private ScrollRect listaSr;
        private RawImage panelTlo;

        /// <summary>
        /// Legacy preview image while it is borrowed; the fields below record its parent, sibling
        /// index, anchors, position, size, pivot and raycast flag so OddajPodglad can restore it
        /// exactly.
        /// </summary>
        private RawImage podglad;
        private Transform podgladRodzic;
        private int podgladIndeks;
        private Vector2 podgladMin;
        private Vector2 podgladMax;
        private Vector2 podgladPoz;
        private Vector2 podgladRozm;
        private Vector2 podgladPiwot;
        private bool podgladKlik;
        /// <summary>
        /// True only when the desktop layout attached the parallax tilt and it reported itself
        /// enabled; Kreski then shifts line starts by the parallax amount.
        /// </summary>
        private bool glebiaPlany;

        /// <summary>
        /// List geometry set per layout: LW width, LX and LY the list origin inside the panel,
        /// strojW tile width, kolStroj tiles per row, strojImg and strojPod the tile image and
        /// caption heights, wierszH plain row height, krojW row font size.
        /// </summary>
        private float LW;
        private float LX;
        private float LY;
        private float strojW;
        private int kolStroj = 2;
        private float strojImg = 126f;
        private float strojPod = 42f;
        private float wierszH = 59f;
        private float krojW = 15.5f;

        /// <summary>Pole podglądu na płótnie 1920 × 1080.</summary>
        private const float PodX = 400f;
        /// <summary>
        /// Kreski maps a normalised point (u, v) with v counted from the bottom into this rectangle
        /// as x = PodX + u·PodW, y = PodY + (1 − v)·PodH; for example (0.5, 0.25) lands at (960,
        /// 725).
        /// </summary>
        private const float PodY = 50f;
        private const float PodW = 1120f;
        private const float PodH = 900f;

        /// <summary>
        /// Shared across instances; loaded once, on the first list row whose text contains the
        /// brand string, and reused afterwards.
        /// </summary>
        private static Sprite omiusLogo;

        /// <summary>
        /// Signature of the last built list; setting it to empty forces Lista to rebuild. katListy
        /// holds the category of that build, and -1 makes the next build count as a category
        /// change.
        /// </summary>
        private string sygListy = "";
        private int katListy = -1;
        /// <summary>
        /// odbicie holds the reflection strips; zblizenie is the close-up image, which exists only
        /// while Lista has built a close-up block.
        /// </summary>
        private RawImage[] odbicie;
        private RawImage zblizenie;
        /// <summary>
        /// Desktop panel height, recomputed by Lista within 600–658.
        /// </summary>
        private float panelH = 600f;
        private readonly List<Podpis> podpisy = new List<Podpis>();

        /// <summary>Podpisy kategorii na zdjęciu roweru: środek podpisu, zapasowy koniec kreski,
        /// bok, z którego wychodzi kreska, i jej przesunięcie.</summary>
        private static readonly (int kat, string punkt, float x, float y, float zapX, float zapY,
                                 char bok, (float x, float y) przes)[] ZnRower =
        {
            (0, "klatka",      650f,  232.5f,  919f, 305f, 'r', (-9f, 12f)),
            (1, "glowa",       1330f, 232.5f,  1156f, 230f, 'l', (-22f, 0f)),
            (2, "golen",       640f,  520.5f,  948f, 586f, 'r', (11f, 9f)),
            (3, "korba",       760.5f,964.5f,  882f, 741f, 't', (25.5f, -3f)),
            (4, "styk_przod",  1200f, 964.5f,  1244f, 919f, 't', (16f, -1f)),
        };
        /// <summary>
        /// Both tables list entries in category order with kat equal to the array index, which
        /// Odswiez relies on when it pairs podpisy[i] with category i.
        /// </summary>
        private static readonly (int kat, string punkt, float x, float y, float zapX, float zapY,
                                 char bok, (float x, float y) przes)[] ZnBieg =
        {
            (0, "klatka",  650f,  300f,  930f, 420f, 'r', (-9f, 12f)),
            (1, "glowa",   1300f, 200f,  990f, 230f, 'l', (-22f, 0f)),
            (2, "golen",   640f,  600f,  930f, 700f, 'r', (11f, 9f)),
            (3, "oczy",    1310f, 340f,  1000f, 285f, 'l', (-22f, 0f)),
            (4, "stopa",   1200f, 964.5f,1000f, 930f, 't', (16f, -1f)),
        };

        /// <summary>Jeden podpis na zdjęciu i jego kreska.</summary>
        private class Podpis
        {
            public int kat;
            public string punkt;
            public Vector2 srodek;        // środek podpisu w układzie płótna
            /// <summary>
            /// Line end in canvas coordinates, used when the controller reports no point for punkt.
            /// </summary>
            public Vector2 zapas;
            public char bok;              // 'r' / 'l' = kreska od prawej / lewej krawędzi, inaczej od góry
            /// <summary>
            /// Offset added to the line start after it is placed on the chosen edge of the label.
            /// </summary>
            public Vector2 przes;
            public UiSlantRect ramka, tlo;
            public TMP_Text n, w;
            public RectTransform kreska;
            /// <summary>
            /// Current label width; starts at 160 and is remeasured by UstawPodpis whenever the
            /// texts change.
            /// </summary>
            public float szer;
            /// <summary>
            /// Cached highlight state: -1 is unknown so the first UstawPodpis always applies
            /// colours, then 0 or 1 for off or on.
            /// </summary>
            public int swieci = -1;
        }

        /// <summary>Dziesięć pasków odbicia podglądu w tafli.</summary>
        private void Odbicie(RectTransform S)
        {
            // Strip count comes from this array's length, so UstawOdbicie adapts to it.
            odbicie = new RawImage[10];
            for (int i = 0; i < 10; i++)
            {
                odbicie[i] = MenuNowe.Foto(S, "Odbicie" + i, 0, 0, 10, 10);
                // Strips are decorative and must not swallow clicks meant for controls beneath
                // them.
                odbicie[i].raycastTarget = false;
            }
        }

        /// <summary>
        /// Układa paski odbicia pod podglądem, od punktu styku roweru (albo stopy) w dół. Każdy pasek
        /// bierze kolejny wycinek zdjęcia odwrócony w pionie, a krycie słabnie z głębokością.
        /// </summary>
        private void UstawOdbicie()
        {
            // Does nothing until a layout has created the strips and the preview field.
            if (odbicie == null || podgladPole == null) return;

            // Uses the preview texture only while the preview is actually parented under this
            // page's field; otherwise every strip is hidden.
            Texture t = podglad != null && podglad.transform.parent == podgladPole ? podglad.texture : null;

            float stopa = 0.05f;
            // stopa is the contact height as a fraction from the bottom of the preview: the front
            // wheel contact point if known, else the foot point lowered by 0.012, else 0.05.
            if (GarageController.NowyPunkt("styk_przod", out var ogniw)) stopa = ogniw.y;
            else if (GarageController.NowyPunkt("stopa", out var s)) stopa = s.y - 0.012f;

            var pr = podgladPole;
            float px = pr.anchoredPosition.x;
            float py = -pr.anchoredPosition.y;
            float szer = pr.sizeDelta.x, wys = pr.sizeDelta.y;

            // Converts the contact height to a top-down canvas y; with py = 50, wys = 900 and
            // stopa = 0.05 the strips start at 50 + 0.95·900 = 905.
            float start = py + (1f - stopa) * wys;
            const float Siegniecie = 0.29f;
            // The reflection covers 29% of the preview height split across the strips: with wys =
            // 900 and ten strips each is 26.1 px tall and samples 0.029 of the texture.
            float krok = Siegniecie * wys / odbicie.Length;
            float pasKrok = Siegniecie / odbicie.Length;
            for (int i = 0; i < odbicie.Length; i++)
            {
                var p = odbicie[i];
                if (t == null) { if (p.enabled) p.enabled = false; continue; }
                if (!p.enabled) p.enabled = true;
                p.texture = t;
                p.rectTransform.anchoredPosition = new Vector2(px, -(start + i * krok));
                // Each strip is 0.6 px taller than its step so neighbouring strips overlap and
                // leave no seams.
                p.rectTransform.sizeDelta = new Vector2(szer, krok + 0.6f);   // zakłady sklejają pasy
                // The negative uv height flips each band vertically; strip 0 samples from 0.079
                // down to 0.05 when stopa is 0.05, so the band just above the contact appears just
                // below it.
                p.uvRect = new Rect(0, stopa + (i + 1) * pasKrok, 1, -pasKrok);
                // Opacity fades with depth: 0.247·(1 − (i + 0.5)/10) gives about 0.235 for the
                // first strip and 0.012 for the last.
                p.color = new Color(1, 1, 1, 0.247f * (1f - (i + 0.5f) / odbicie.Length));
            }
        }

        /// <summary>Dwie elipsy pod rowerem, gdy nie ma sceny tła.</summary>
        private static void Elipsy(RectTransform S)
        {
            // Fallback decoration used when the menu background scene component cannot be found.
            EventUi.TopLeft(MenuNowe.Znak(S, "elipsaKropki", 0, 0, 10, new Color(.792f, .965f, .012f, .55f), 2.6f).rectTransform,
                420, 838, 1080, 190);
            EventUi.TopLeft(MenuNowe.Znak(S, "elipsaKropki", 0, 0, 10, new Color(.35f, .55f, 1f, .35f), 1.8f).rectTransform,
                530, 866, 860, 134);
        }

        /// <summary>
        /// Page label, presumably read by the base class; it also makes this page available on
        /// devices and requests the bike scene ellipse as its background.
        /// </summary>
        protected override string Nazwa { get { return "strona GARAŻ"; } }
        protected override bool NaUrzadzeniach { get { return true; } }
        protected override Vector4 ScenaTla { get { return ScenaRower; } }

        /// <summary>Scena tła na rowerze: środek i promienie elipsy w pikselach płótna.</summary>
        private static readonly Vector4 ScenaRower = new Vector4(960, 928, 540, 96);

        /// <summary>
        /// Runs for every build or rebuild, so per-build references are cleared first and then
        /// recreated by the chosen layout.
        /// </summary>
        protected override void Buduj(RectTransform R)
        {
            // Prefers the controller's static Current and otherwise searches the scene, including
            // inactive objects.
            gc = GarageController.Current != null ? GarageController.Current
                                                  : Object.FindFirstObjectByType<GarageController>(FindObjectsInactive.Include);
            podpisy.Clear();
            glebiaPlany = false;
            okno = null;
            panelTlo = null;
            listaSr = null;
            odbicie = null;
            zblizenie = null;
            // Cleared so layouts other than portrait never read a panel left over from an earlier
            // portrait build.
            pionPanel = null;

            Naglowek(R, "GARAŻ", "Strój, kask i rower widzą też inni zawodnicy.", Zamknij);

            // Komp or Tab selects the desktop layout, Poz the phone landscape layout, and anything
            // else the portrait layout.
            if (Komp || Tab) BudujKomputer(R);
            else if (Poz) BudujPoz(R);
            else BudujPion(R);

            // Empty signature and -1 category make the next Odswiez rebuild the list and treat it
            // as a category change, which resets scrolling.
            sygListy = "";
            katListy = -1;
        }

        /// <summary>Komputer i tablet: kolumna pięciu kategorii po lewej, duży podgląd z podpisami
        /// pośrodku, panel z listą i GOTOWE po prawej.</summary>
        private void BudujKomputer(RectTransform R)
        {
            // Chooses both the icon set and the callout table for the running page.
            bool stronaBiegu = gc != null && gc.StronaBiegu;

            RectTransform kolL = MenuNowe.Pusty(R, "KolL", 64, 188, 424, 640);
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                // Rows are 108 px tall on a 122 px pitch, leaving 14 px gaps; idx is copied per
                // iteration so each click closure keeps its own category.
                wiersze[i] = MenuNowe.WierszWyboru(kolL, "Kat" + i, (stronaBiegu ? ZnakiBiegu : Znaki)[i], "", 0, i * 122f,
                    424, 108, () => KlikKategorii(idx));
                wiersze[i].n.fontSizeMax = 14f;
                wiersze[i].n.rectTransform.sizeDelta = new Vector2(
                    wiersze[i].n.rectTransform.sizeDelta.x, 18);
                wiersze[i].w.fontSizeMax = 21f;
                wiersze[i].w.rectTransform.sizeDelta = new Vector2(
                    wiersze[i].w.rectTransform.sizeDelta.x, 27);
                wiersze[i].w.fontStyle = FontStyles.Bold;
            }

            RectTransform sc, zn;
            if (Tab)
            {
                // na tablecie scena siedzi w przeskalowanym oknie
                float wz = 0.84f * FW / 1728f;
                okno = MenuNowe.Pusty(R, "Okno", 58f * FW / 1728f, 93, 1920f, 1080f);
                okno.localScale = new Vector3(wz, wz, 1f);
                sc = MenuNowe.Pusty(okno, "Scena", 0, 0, 1920f, 1080f);
                zn = MenuNowe.Pusty(okno, "Znaczniki", 0, 0, 1920f, 1080f);
                Transform ZnTloLtab = warstwa != null ? warstwa.Find("Tlo") : null;
                MenuNoweTlo ScenaLtab = ZnTloLtab != null ? ZnTloLtab.GetComponent<MenuNoweTlo>() : null;
                if (ScenaLtab != null)
                {
                    float ScY = -Tresc.anchoredPosition.y;
                    float ScX = 58f * FW / 1728f;
                    // The background scene is told where the ellipse falls on screen, so
                    // ScenaRower is scaled by wz and shifted by the window origin; at FW = 1728
                    // the centre x is 58 + 960·0.84 = 864.4 and the horizontal radius 453.6.
                    ScenaLtab.ScenaWprost(new Vector4(ScX + ScenaRower.x * wz,
                        ScY + 93 + ScenaRower.y * wz, ScenaRower.z * wz, ScenaRower.w * wz), true);
                }
                else
                {
                    Elipsy(sc);
                }
            }
            else
            {
                sc = MenuNowe.Pusty(R, "Scena", 0, 0, 1920f, 1080f);
                zn = MenuNowe.Pusty(R, "Znaczniki", 0, 0, 1920f, 1080f);

                // scena menu (tło pokoju)
                Transform TloPokoj = warstwa != null ? warstwa.Find("Tlo") : null;
                MenuNoweTlo Scena = TloPokoj != null ? TloPokoj.GetComponent<MenuNoweTlo>() : null;
                // Without scaling, ScenaRower goes to the background scene unchanged.
                if (Scena != null) Scena.Scena(ScenaRower, true);
                else Elipsy(sc);
            }
            // Strips are created before the preview field, so as earlier siblings they render
            // behind the preview.
            Odbicie(sc);

            podgladPole = MenuNowe.Pusty(sc, "Podglad", PodX, PodY, PodW, PodH);
            var zr = stronaBiegu ? ZnBieg : ZnRower;
            // Callout lines are created in the scene layer and the labels in the marker layer, so
            // labels draw above all lines.
            for (int i = 0; i < zr.Length; i++)
                podpisy.Add(NowyPodpis(sc, zn, zr[i]));

            RectTransform kolP2 = MenuNowe.Pusty(R, "KolP",
                1432f + DX, 176, 424, 780);
            // Panel starts 600 px tall; Lista later resizes it and moves GOTOWE to match the
            // content.
            panelTlo = MenuNowe.Plyta(kolP2, "Panel", 0, 0, 424, 600f, .94f, .9f, true);
            panelR = panelTlo.rectTransform;
            panN = MenuNowe.Napis(panelR, "Naglowek", "", 22, 21, 380, 33, 25, MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft);
            panOpis = MenuNowe.Napis(panelR, "Opis", "", 22, 59, 380, 23, 16, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                TextAlignmentOptions.MidlineLeft);
            // Desktop list sits 22 px in and 97 px down, below the header and description.
            LW = 380f; LX = 22f; LY = 97f;
            kolStroj = 2;
            // Two tile columns: floor((380 − 10)/2) = 185 px each, leaving a 10 px gap.
            strojW = Mathf.Floor((LW - 10f) / 2f);
            strojImg = 126f; strojPod = 42f;
            wierszH = 59f;
            krojW = 15.5f;
            // Scroll area height is 600 − 97 − 22 = 481 until Lista recomputes it.
            listaR = MenuNowe.Przewijana(panelR, "Lista", LX, LY, LW, 600f - LY - 22f, out listaSr);
            var g = MenuNowe.GuzikKonca(kolP2, "Gotowe", "ptaszek", "GOTOWE", 0, 614f, 424, 104, 46,
                MenuNowe.SkosDla(104), MenuNowe.Lim, Zamknij);
            gotoweR = g.tlo.rectTransform;
            // Each column gets its parallax role; the returned enabled state is recorded below for
            // Kreski.
            MenuNowePochyl.Zaloz(kolL, MenuNowePochyl.Rola.L);
            MenuNowePochyl.Zaloz(sc, MenuNowePochyl.Rola.Srodek);
            MenuNowePochyl.Zaloz(zn, MenuNowePochyl.Rola.Zn);
            MenuNowePochyl.Zaloz(kolP2, MenuNowePochyl.Rola.P);
            glebiaPlany = MenuNowePochyl.Wlaczona;
        }

        /// <summary>Jeden podpis na zdjęciu: skośna ramka z nazwą i detalem oraz kreska do punktu
        /// na podglądzie. Klik w podpis wybiera jego kategorię.</summary>
        private Podpis NowyPodpis(RectTransform S2, RectTransform Z,
            (int kat, string punkt, float x, float y, float zapX, float zapY, char bok, (float x, float y) przes) d)
        {
            var p = new Podpis
            {
                kat = d.kat, punkt = d.punkt,
                srodek = new Vector2(d.x, d.y), zapas = new Vector2(d.zapX, d.zapY),
                bok = d.bok, przes = new Vector2(d.przes.x, d.przes.y)
            };
            // The line is a 2 px rectangle with its pivot at the left middle, so setting its width
            // and rotation draws it outward from the start point.
            var k = MenuNowe.Prost(S2, "Kreska_" + d.kat, 0, 0, 10, 2, MenuNowe.Alfa(MenuNowe.Lim, .85f), false);
            p.kreska = k.rectTransform;
            p.kreska.pivot = new Vector2(0, .5f);
            p.szer = 160f;
            float pochylPod = MenuNowe.SkosDla(71f);
            // The label starts centred on (x, y) at 160 × 71; UstawPodpis later resizes it and
            // clamps its position.
            p.ramka = MenuNowe.Skos(Z, "Podpis_" + d.kat, d.x - p.szer * .5f,
                d.y - 71f * .5f, p.szer, 71, MenuNowe.Lim, pochylPod, true, true, true);
            // The inner fill is inset by 3 px on each side so the outer frame shows as a border.
            p.tlo = MenuNowe.Skos(p.ramka.transform, "Tlo", 3, 3, p.szer - 6f, 71 - 6f,
                MenuNowe.Granat, pochylPod - .6f, false, true, true);
            p.n = MenuNowe.Napis(p.ramka.transform, "N", "", 29, 12, p.szer - 58f, 26, 23f,
                MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            p.w = MenuNowe.Napis(p.ramka.transform, "W", "", 29, 39, p.szer - 58f, 19, 15f,
                MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            p.w.fontStyle = FontStyles.Bold;
            // Category copied into a local so the click closure keeps this label's category.
            int klat = d.kat;
            MenuNowe.Klik(p.ramka, () => KlikKategorii(klat)).jasnosc = 1.06f;
            return p;
        }

        /// <summary>Pozioma na telefonie: zakładki po lewej, podgląd pośrodku, przewijany panel
        /// z listą po prawej i GOTOWE pod nim.</summary>
        private void BudujPoz(RectTransform R)
        {
            RectTransform kolL = MenuNowe.Pusty(R, "KolL", X0, 76, 230, FH - 6 - 76);
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                // Tabs are 70 px tall on a 78 px pitch.
                wiersze[i] = MenuNowe.Zakladka(kolL, "Kat" + i, "", 0, i * 78f,
                    230, 70, () => KlikKategorii(idx));
            }

            // The right panel is PodX (400) wide, ending at X1; the preview spans from X0 + 246 to
            // 16 px left of the panel. With X1 = 1800 the panel starts at 1400.
            float pz = X1 - PodX;
            float px = X0 + 246;
            float dz = pz - 16 - px;
            float wyso = FH - 6 - 76;
            Odbicie(R);
            podgladPole = MenuNowe.Pusty(R, "Podglad", px, 76, dz, wyso);

            // Panel height leaves room for GOTOWE (70 px) plus a 10 px gap beneath it.
            float wys = FH - 6 - 70 - 10 - 76;
            listaR = MenuNowe.PlytaPrzewijana(R, "Panel", pz, 76,
                PodX, wys, out listaSr);
            // PlytaPrzewijana returns the scroll content; its grandparent is the panel itself.
            panelR = (RectTransform)listaR.parent.parent;
            // Header and description sit inside the scrolling content, so they scroll with the
            // list, which starts below them at LY = 89.
            panN = MenuNowe.Napis(listaR, "Naglowek", "", 18, 18, 364, 29, 22f, MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft);
            panOpis = MenuNowe.Napis(listaR, "Opis", "", 18, 52, 364, 22, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                TextAlignmentOptions.MidlineLeft);
            LW = 364f; LX = 18f; LY = 89f;
            kolStroj = 3;
            // Three tile columns: floor((364 − 16)/3) = 116 px each.
            strojW = Mathf.Floor((LW - 16f) / 3f);
            strojImg = 126f; strojPod = 54f;
            wierszH = 64f;
            krojW = 15f;

            var g = GotoweStrony("ptaszek", "GOTOWE", Zamknij, new Rect(pz, FH - 6 - 70, PodX, 70));
            gotoweR = g.tlo.rectTransform;

            MenuNowePochyl.Zaloz(kolL, MenuNowePochyl.Rola.Srodek);
        }

        private void Zamknij()
        {
            // Closes through the controller's own toggle, and only while its panel is open, since
            // toggling a closed panel would open it.
            if (gc != null && gc.panel != null && gc.panel.activeSelf) gc.UiToggle();
        }

        private void KlikKategorii(int i)
        {
            // Forwards the click to the legacy button only when it was found and is interactable;
            // the list signature is still cleared and a refresh requested either way.
            var a = kafleZrodla[i];
            if (a != null && a.interactable) a.onClick.Invoke();
            sygListy = "";
            Teraz();
        }

        /// <summary>Pion na telefonie: zakładki u góry, podgląd pod nimi, niżej panel z listą
        /// i przyklejone GOTOWE.</summary>
        private void BudujPion(RectTransform R)
        {
            float zakY = 122f;                        // górna krawędź zakładek
            float szer = X1 - X0;
            // Everything scales with column width against a 559 px reference: at 559 px skala is
            // 0.3796, the preview is about 425 × 342 and the scene block about 294 px tall.
            float skala = 0.3796f * szer / 559f;
            // Scene starts 5 px below the tabs (122 + 60 + 14 = 196, then 201); the preview is
            // centred 11·skala below the scene's middle, about y 352 at the reference width.
            float podZakladkami = zakY + 60 + 14;
            float scenaH = 774f * skala;
            float scenaY = podZakladkami + 5;
            float pw = PodW * skala;
            float ph = PodH * skala;
            float srodekY = scenaY + scenaH * .5f + 11f * skala;
            podgladPole = MenuNowe.Pusty(R, "Podglad", X0 + (szer - pw) * .5f, srodekY - ph * .5f, pw, ph);

            // Five square-ish tabs with 6 px gaps must fit the width: 5·Km + 24 ≤ X1 − X0; at 559
            // px Km = floor(535/5) = 107.
            float Km = Mathf.Floor((X1 - X0 - 24f) / 5f);                     // bok zakładki
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                MenuNowe.WierszUi r = MenuNowe.Zakladka(R, "Kat" + i, "",
                    X0 + i * (Km + 6), zakY, Km, 60, () => KlikKategorii(idx));
                // Portrait tabs show only the centred name; the detail text is hidden.
                r.w.gameObject.SetActive(false);
                r.n.alignment = TextAlignmentOptions.Center;
                r.n.rectTransform.anchoredPosition = new Vector2(4f, -20f);
                r.n.rectTransform.sizeDelta = new Vector2(Km - 8, 22);
                wiersze[i] = r;
            }

            // Panel top is 378 px below the tabs' top edge, at 500, and is kept for height updates
            // in Lista.
            zakY += 378f;
            pionPanelY = zakY;
            // Initial panel height is PodX; Lista resizes it to the list content.
            RawImage panel = MenuNowe.Plyta(R, "Panel", X0, zakY, X1 - X0, PodX, .94f, .9f, true);
            pionPanel = panel.rectTransform;
            panelR = pionPanel;
            // In portrait the panel itself is the list container with no inner scroll view; the
            // page column scrolls instead.
            listaR = pionPanel;
            panN = MenuNowe.Napis(pionPanel, "Naglowek", "", 18, 18, X1 - X0 - 36, 29, 22f, MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft);
            panOpis = MenuNowe.Napis(pionPanel, "Opis", "", 18, 52, X1 - X0 - 36, 22, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                TextAlignmentOptions.MidlineLeft);
            LW = X1 - X0 - 36; LX = 18; LY = 89;
            kolStroj = 3;
            strojW = Mathf.Floor((LW - 16f) / 3f);
            strojImg = 126f; strojPod = 42f;
            wierszH = 64f;
            krojW = 15f;
            var gtu = GotowePrzyklejony("ptaszek", "GOTOWE", Zamknij);
            gotoweR = gtu.tlo.rectTransform;

            // Reports the total column height so the base page can size its scroll area.
            WysokoscKolumny(zakY + PodX);
        }

        private RectTransform pionPanel;
        private float pionPanelY;

        /// <summary>
        /// Entering resets the list state, tells the controller a new view is shown, and borrows
        /// the preview image.
        /// </summary>
        protected override void PrzyWejsciu()
        {
            sygListy = "";
            katListy = -1;
            if (gc != null) gc.NowyWidok(true);
            PrzeniesPodglad();
        }

        /// <summary>
        /// Returns the borrowed image to its own parent before this page's widgets are rebuilt.
        /// </summary>
        protected override void PrzedPrzebudowa()
        {
            OddajPodglad();
        }

        protected override void PoAwarii()
        {
            OddajPodglad();
            if (gc != null) gc.NowyWidok(false);
        }

        /// <summary>
        /// Also clears any close-up request by passing a null tag.
        /// </summary>
        private void OnDisable()
        {
            OddajPodglad();
            GarageController.NowyZbliska(null);
        }

        /// <summary>Przenosi podgląd ze starego panelu garażu do pola podglądu tej strony,
        /// zapamiętując jego miejsce i ułożenie.</summary>
        private void PrzeniesPodglad()
        {
            if (gc == null || gc.previewImage == null || podgladPole == null) return;
            var rt = gc.previewImage.rectTransform;
            // podgląd już siedzi w polu — poprawia tylko rozciągnięcie
            if (rt.parent == podgladPole)
            {
                // Already placed: only re-stretches it when its anchors drifted or an offset
                // exceeds 0.1 px.
                if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one
                    || rt.offsetMin.sqrMagnitude > .01f || rt.offsetMax.sqrMagnitude > .01f)
                    EventUi.Stretch(rt, 0, 0, 0, 0);
                return;
            }
            // Borrows only while the image still lives under the legacy panel.
            if (gc.panel == null || !rt.IsChildOf(gc.panel.transform)) return;

            podglad = gc.previewImage;
            podgladRodzic = rt.parent;
            podgladIndeks = rt.GetSiblingIndex();
            podgladMin = rt.anchorMin;
            podgladMax = rt.anchorMax;
            podgladPoz = rt.anchoredPosition;
            podgladRozm = rt.sizeDelta;
            podgladPiwot = rt.pivot;

            // Reparented without keeping world position, then stretched to fill the field.
            rt.SetParent(podgladPole, false);
            EventUi.Stretch(rt, 0, 0, 0, 0);
            podgladKlik = podglad.raycastTarget;
            // Raycasts are enabled only in portrait, where GarazObrot is added; the original flag
            // is kept for OddajPodglad.
            podglad.raycastTarget = Pion;
            if (Pion && podglad.GetComponent<GarazObrot>() == null)
                podglad.gameObject.AddComponent<GarazObrot>();
        }

        /// <summary>Oddaje podgląd na jego dawne miejsce w starym panelu.</summary>
        private void OddajPodglad()
        {
            if (podglad == null || podgladRodzic == null) return;
            var rt = podglad.rectTransform;
            // Returns only while the image is still in this page's field, so repeated calls do
            // nothing.
            if (rt.parent != podgladPole) return;             // już oddany
            var obrot = podglad.GetComponent<GarazObrot>();
            // The GarazObrot added for portrait is removed so it does not stay on the legacy
            // image.
            if (obrot != null) Object.Destroy(obrot);
            rt.SetParent(podgladRodzic, false);
            // Sibling index is clamped in case the old parent now has fewer children.
            rt.SetSiblingIndex(Mathf.Min(podgladIndeks, podgladRodzic.childCount - 1));
            rt.anchorMin = podgladMin; rt.anchorMax = podgladMax;
            rt.pivot = podgladPiwot;
            rt.anchoredPosition = podgladPoz; rt.sizeDelta = podgladRozm;
            podglad.raycastTarget = podgladKlik;
        }

        /// <summary>Znajduje w starym panelu guziki kategorii po nazwach metod w ich onClick.</summary>
        private void Szukaj()
        {
            // Scans every button under the legacy panel, including inactive ones, and every
            // persistent listener on each.
            if (gc == null || gc.panel == null) return;
            foreach (var b in gc.panel.GetComponentsInChildren<Button>(true))
            {
                for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                {
                    int k = System.Array.IndexOf(Metody, b.onClick.GetPersistentMethodName(i));
                    if (k >= 0 && kafleZrodla[k] == null) kafleZrodla[k] = b;
                }
            }
        }

        /// <summary>
        /// Returns the text of a named child's TMP_Text, or an empty string when the parent, child
        /// or component is missing.
        /// </summary>
        private static string Tekst(Transform t, string nazwa)
        {
            Transform d = t != null ? t.Find(nazwa) : null;
            TMP_Text x = d != null ? d.GetComponent<TMP_Text>() : null;
            return x != null ? x.text : "";
        }

        protected override void Odswiez()
        {
            if (gc == null) return;
            // Keeps searching on each refresh while slot 0 is still empty.
            if (kafleZrodla[0] == null) Szukaj();
            PrzeniesPodglad();

            bool bieg = gc.StronaBiegu;
            tytulT.text = bieg ? "GARDEROBA" : "GARAŻ";
            podsT.text = bieg ? "Strój, okulary i buty widzą też inni zawodnicy."
                              : "Strój, kask i rower widzą też inni zawodnicy.";

            // Active category from the controller, used for the row highlight, callouts,
            // description and close-up.
            int aktywna = (int)gc.NowaZakladka;
            for (int i = 0; i < 5; i++)
            {
                Button b = kafleZrodla[i];
                var w = wiersze[i];

                // A row and its callout are hidden while the legacy button is missing or inactive
                // in the hierarchy.
                bool widoczna = b != null && b.gameObject.activeInHierarchy;
                if (w.tlo.gameObject.activeSelf != widoczna) w.tlo.gameObject.SetActive(widoczna);

                // nazwa: pierwszy widoczny, niepusty napis guzika poza detalem „S”
                string nazwa = "";
                if (b != null)
                {
                    TMP_Text[] ts = b.GetComponentsInChildren<TMP_Text>(true);
                    for (int t = 0; t < ts.Length; t++)
                    {
                        // Skips the detail text "S", inactive texts and empty ones, so a hidden or
                        // empty label never becomes the name.
                        if (ts[t].name == "S" || !ts[t].gameObject.activeInHierarchy || ts[t].text.Length == 0) continue;
                        nazwa = ts[t].text;
                        break;
                    }
                }
                // Detail comes from the child named "S", uppercased culture-invariantly; it is
                // empty when there is no button.
                string deta = b != null ? Tekst(b.transform, "S").ToUpperInvariant() : "";

                // Assignments here and below are guarded by comparisons so unchanged texts are not
                // rewritten on every refresh.
                if (w.n.text != nazwa) w.n.text = nazwa;
                if (Komp || Tab)
                {
                    Sprite ko = MenuNoweZnaki.Daj((bieg ? ZnakiBiegu : Znaki)[i]);
                    if (w.ik != null && w.ik.sprite != ko) w.ik.sprite = ko;
                    MenuNowe.UstawWiersz(w, deta, "");
                }
                else if (Poz)
                {
                    MenuNowe.UstawZakladke(w, deta);
                }
                MenuNowe.UstawWybrany(w, i == aktywna);

                // Phone layouts create no callouts, so this only runs on desktop and tablet.
                if (i < podpisy.Count)
                    UstawPodpis(podpisy[i], nazwa, deta, i == aktywna, widoczna);
            }

            string tyt = gc.listHead != null ? gc.listHead.text : "";
            if (panN.text != tyt) panN.text = tyt;
            string opis = Opis(aktywna, bieg);
            if (panOpis.text != opis) panOpis.text = opis;

            // Lista runs before the close-up check because it is what creates or clears zblizenie.
            Lista();

            // zbliżenie tylko dla roweru i kół, poza biegiem
            string tag = null;
            // A close-up tag is chosen only while the close-up block exists on the bike page:
            // category 4 asks for the rear wheel and 3 for the cockpit.
            if (zblizenie != null && !bieg) switch (aktywna)
            {
                case 4: tag = "kolo_tyl"; break;
                case 3: tag = "kokpit"; break;
            }
            // Called on every refresh; a null tag clears the request.
            Texture zb = GarageController.NowyZbliska(tag);
            if (zblizenie != null)
            {
                zblizenie.texture = zb;
                // Fully transparent when the controller returns no texture.
                zblizenie.color = zb != null ? Color.white : new Color(1, 1, 1, 0);
            }
        }

        /// <summary>Ustawia treść, szerokość, położenie i podświetlenie jednego podpisu.</summary>
        private void UstawPodpis(Podpis p, string n, string w, bool on, bool jest)
        {
            // Frame and line are shown or hidden together.
            var ramka = p.ramka.gameObject;
            if (ramka.activeSelf != jest) { ramka.SetActive(jest); p.kreska.gameObject.SetActive(jest); }
            if (!jest) return;

            // Remeasures only when either text changes.
            if (p.n.text != n || p.w.text != w)
            {
                p.n.text = n; p.w.text = w;
                // Width is the wider of the two texts after Jezyk.T plus 58 px of padding (29 each
                // side), clamped to 120–320; a 90 px name gives 148.
                float szer = Mathf.Max(p.n.GetPreferredValues(Jezyk.T(n), 2000f, 26f).x,
                                       p.w.GetPreferredValues(Jezyk.T(w), 2000f, 19f).x);
                szer = Mathf.Clamp(Mathf.Ceil(szer) + 58f, 120f, 320f);
                p.szer = szer;
                // Left edge is kept between 500 and 1420 − width; with a centre at 1330 and width
                // 200 the ideal 1230 is clamped to 1220.
                float lewy = Mathf.Clamp(p.srodek.x - szer * .5f, 500f, 1420f - szer);
                // The label is 71 px tall, so its top sits 35.5 px above the centre; y is negated
                // for top-down anchoring.
                p.ramka.rectTransform.anchoredPosition = new Vector2(lewy, -(p.srodek.y - 35.5f));
                p.ramka.rectTransform.sizeDelta = new Vector2(szer, 71);
                p.tlo.rectTransform.sizeDelta = new Vector2(szer - 6f, 71 - 6f);
                p.n.rectTransform.sizeDelta = new Vector2(szer - 58f, 26);
                p.w.rectTransform.sizeDelta = new Vector2(szer - 58f, 19);
            }
            // Colours are written only when the highlight state changes; highlighted labels swap
            // to a lime fill with dark text.
            if (p.swieci != (on ? 1 : 0))
            {
                p.swieci = on ? 1 : 0;
                p.tlo.color = on ? MenuNowe.Lim : MenuNowe.Granat;
                p.n.color = on ? MenuNowe.Granat : MenuNowe.Tekst;
                p.w.color = on ? MenuNowe.Granat : MenuNowe.Lim;
            }
        }

        /// <summary>Co klatkę prowadzi kreski podpisów i układa odbicie, gdy strona jest widoczna.</summary>
        protected override void Update()
        {
            // Skips the per-frame work while this page's layer is hidden.
            base.Update();
            if (warstwa == null || !warstwa.gameObject.activeInHierarchy) return;
            if (podpisy.Count > 0) Kreski();
            UstawOdbicie();
        }

        /// <summary>Kreska od podpisu do punktu na podglądzie; gdy kontroler nie zna punktu,
        /// kreska idzie do zapasowego końca.</summary>
        private void Kreski()
        {
            // When parallax is on, line starts shift by −14 and −8 times its current amount so
            // they follow the tilted label layer.
            Vector2 nast = glebiaPlany ? new Vector2(-14f * MenuNoweRuch.Par.x, -8f * MenuNoweRuch.Par.y) : Vector2.zero;
            foreach (var p in podpisy)
            {
                if (!p.ramka.gameObject.activeSelf) continue;
                Vector2 st = p.zapas;
                // Uses the controller's normalised point when it knows one, mapped into the
                // preview rectangle; otherwise the fixed fallback end.
                if (GarageController.NowyPunkt(p.punkt, out var znak))
                    st = new Vector2(PodX + znak.x * PodW, PodY + (1f - znak.y) * PodH);

                var rt = p.ramka.rectTransform;
                float x = rt.anchoredPosition.x, y = -rt.anchoredPosition.y;
                float w = rt.sizeDelta.x;
                // Line start is the middle of the right edge for 'r', of the left edge for 'l',
                // otherwise the top centre, plus przes; 35.5 is half the label height.
                Vector2 od = p.bok == 'r' ? new Vector2(x + w + p.przes.x, y + 35.5f + p.przes.y)
                           : p.bok == 'l' ? new Vector2(x + p.przes.x, y + 35.5f + p.przes.y)
                           : new Vector2(x + w * .5f + p.przes.x, y + p.przes.y);
                od += nast;
                // The vector is flipped to y-up so Atan2 yields the counterclockwise angle UI
                // rotation uses: from (1000, 300) to (900, 400) on the canvas, d is (−100, −100)
                // and the angle −135°, pointing down and left.
                Vector2 d = new Vector2(st.x - od.x, -(st.y - od.y));
                p.kreska.anchoredPosition = new Vector2(od.x, -od.y);
                // Width is the line length.
                p.kreska.sizeDelta = new Vector2(Mathf.Max(0, d.magnitude), 2);
                p.kreska.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            }
        }

        /// <summary>
        /// Any index other than 0–3 falls to the default, the last category's text.
        /// </summary>
        private static string Opis(int i, bool bieg)
        {
            switch (i)
            {
                case 0: return "Stroje z tras Ligi i Twoich zawodów.";
                case 1: return bieg ? "Czapka, opaska albo nic." : "Kask albo opaska, do tego okulary.";
                case 2: return bieg ? "Odcień skóry." : "Odcień skóry kolarza.";
                case 3: return bieg ? "Okulary do biegu." : "Rodzaj roweru i malowanie ramy.";
                default: return bieg ? "Buty do biegu." : "Koła Twojego roweru.";
            }
        }

        /// <summary>Przepisuje wiersze ze starej listy do panelu: nagłówki sekcji, kartę OMIUS,
        /// kafelki z miniaturą i zwykłe wiersze wyboru.</summary>
        private void Lista()
        {
            // Without source rows or a list container nothing is built.
            RectTransform zrodlo = gc.contentRoot;
            if (zrodlo == null || listaR == null) return;
            // aktywne wiersze źródła i ich sygnatura — lista przebudowuje się tylko po zmianie
            var zrod = new List<Transform>();
            var syg = new System.Text.StringBuilder();
            for (int e = 0; e < zrodlo.childCount; e++)
            {
                Transform t = zrodlo.GetChild(e);
                // Skips the row template and inactive rows.
                if (t.gameObject == gc.rowTemplate || !t.gameObject.activeSelf) continue;
                zrod.Add(t);
                TMP_Text un = t.GetComponentInChildren<TMP_Text>(true);
                Transform ch = t.Find("Chk");
                Transform th = t.Find("Thumb3D");
                RawImage tri = th != null ? th.GetComponent<RawImage>() : null;
                // Each row adds its text, "*" if checked, "#" if it has a 3D thumbnail texture,
                // then "|", for example "Red*#|Blue|".
                syg.Append(un != null ? un.text : "").Append(ch != null && ch.gameObject.activeSelf ? "*" : "")
                   .Append(tri != null && tri.texture != null ? "#" : "").Append('|');
            }
            // Language state is appended so switching language also rebuilds the list.
            string sygN = syg + Jezyk.En.ToString();
            if (sygN == sygListy) return;
            // Compared before katListy is updated; a change drives the scroll reset below.
            bool nowaKategoria = !(katListy == (int)gc.NowaZakladka);
            katListy = (int)gc.NowaZakladka;
            sygListy = sygN;

            // Removes only elements named "El", walking backwards; each is deactivated first
            // because Destroy takes effect only at the end of the frame.
            for (int i = listaR.childCount - 1; i >= 0; i--)
            {
                Transform c = listaR.GetChild(i);
                if (c.name != "El") continue;
                c.gameObject.SetActive(false);
                Object.Destroy(c.gameObject);
            }

            bool komp = Komp || Tab;
            // Desktop places items from 0 in the scroll content; phone layouts start below the
            // header at LY.
            float topY = komp ? 0 : LY;
            float y = topY;
            float szer = LW;
            float px = komp ? 0 : LX;
            float wybranyY = -1f, wybranyH = 0f;     // pierwszy zaznaczony element listy
            float odstep = Tel ? 8f : 10f;
            // Tile height: 2 + image + caption + 3, which is 173 px on desktop and 185 px in phone
            // landscape.
            float kafelW = 2 + strojImg + strojPod + 3;

            // Items other than tiles first close any partly filled tile row by advancing y.
            int wRzedzie = 0;                       // ile kafelków stoi w bieżącym rzędzie
            foreach (var t in zrod)
            {
                Button b = t.GetComponent<Button>();
                TMP_Text n = t.GetComponentInChildren<TMP_Text>(true);
                string txt = n != null ? n.text : "";

                // nagłówek sekcji
                if (b == null || (!b.interactable && (t.GetComponent<Image>() == null || t.GetComponent<Image>().color.a < .02f)))
                {
                    if (wRzedzie > 0) { y += kafelW + odstep; wRzedzie = 0; }
                    if (txt.Length > 0)
                    {
                        // Gets an 8 px gap above it unless it is the first item, and takes 24 px.
                        MenuNowe.Napis(El(px, y + (y > topY ? 8f : 0), szer, 24), "Sekcja", txt.ToUpperInvariant(), 0, 0,
                            szer, 20, Tel ? 13.5f : 12.5f, MenuNowe.Podpis, MenuNowe.Tytul,
                            TextAlignmentOptions.MidlineLeft).characterSpacing = 3f;
                        y += (y > topY ? 8f : 0) + 24;
                    }
                    continue;
                }
                // karta OMIUS: opis z logo
                if (t.name == "OmiusKarta")
                {
                    if (wRzedzie > 0) { y += kafelW + odstep; wRzedzie = 0; }
                    Transform ln = t.Find("Logo");
                    Image limg = ln != null ? ln.GetComponent<Image>() : null;
                    Sprite ls = limg != null ? limg.sprite : null;
                    // A 26 px logo band is reserved above the text only when the source card has a
                    // logo sprite.
                    float cX = ls != null ? 26f : 0f;
                    float tX = szer - 28;
                    RectTransform ok = El(px, y, szer, 10f);
                    TMP_Text omiusOpis = MenuNowe.Napis(ok, "Opis", txt, 14,
                        14 + (cX > 0 ? cX + 10 : 0), tX, 40, Tel ? 14.5f : 14f, MenuNowe.Tekst2,
                        MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                    omiusOpis.enableAutoSizing = false;
                    omiusOpis.fontSize = Tel ? 14.5f : 14f;
                    omiusOpis.overflowMode = TextOverflowModes.Overflow;
                    // Measures wrapped text height at the text width, so the card grows with the
                    // description.
                    float h = Mathf.Ceil(omiusOpis.GetPreferredValues(Jezyk.T(txt), tX, 0).y);
                    omiusOpis.rectTransform.sizeDelta = new Vector2(tX, h + 2);
                    // Card height is 14 top, plus the logo band and 10 px gap, plus the text, plus
                    // 14 bottom; with a logo and 40 px of text that is 104.
                    float hK = 14 + (cX > 0 ? cX + 10 : 0) + h + 14;
                    ok.sizeDelta = new Vector2(szer, hK);
                    var okBg = MenuNowe.Prost(ok, "Tlo", 0, 0, szer, hK, new Color(.02f, .043f, .118f, .6f), false);
                    okBg.raycastTarget = false;
                    // Background moved to the first sibling so it draws behind the text.
                    okBg.transform.SetAsFirstSibling();
                    MenuNowe.Prost(ok, "Lewa", 0, 0, 3, hK, MenuNowe.Lim, false).raycastTarget = false;
                    if (ls != null)
                    {
                        // Logo keeps its aspect ratio at the band height, capped at the text
                        // width; Max(1, …) guards a zero-height rect.
                        float lw = Mathf.Min(tX, cX * ls.rect.width / Mathf.Max(1, ls.rect.height));
                        RawImage i1 = MenuNowe.Foto(ok, "Logo", 14, 14, lw, cX);
                        i1.texture = ls.texture;
                        i1.color = Color.white;
                        i1.raycastTarget = false;
                        Rect ur = ls.textureRect;
                        Texture2D zr2 = ls.texture;
                        // Converts the sprite's pixel rect in its texture into 0–1 UVs, so only
                        // that sprite is shown when the texture holds more.
                        i1.uvRect = new Rect(ur.x / zr2.width, ur.y / zr2.height,
                            ur.width / zr2.width, ur.height / zr2.height);
                    }
                    y += hK + 8;
                    continue;
                }

                Transform chk = t.Find("Chk");
                // A row counts as selected while its "Chk" child is active.
                bool wybrany = chk != null && chk.gameObject.activeSelf;

                Transform thumbT = t.Find("Thumb3D");
                Transform thumb = t.Find("Thumb");
                Button bt = b;
                // Forwards the click to the legacy row button when interactable, then forces a
                // rebuild and refresh.
                UnityEngine.Events.UnityAction wybranie = () =>
                {
                    if (bt != null && bt.interactable) bt.onClick.Invoke();
                    sygListy = "";
                    Teraz();
                };

                // kafelek z renderem i nazwą pod spodem
                if (thumbT != null)
                {
                    // Tiles sit side by side in the current row, one tile width plus gap apart.
                    float kafDx = wRzedzie * (strojW + odstep);
                    RectTransform kafRect = El(px + kafDx, y, strojW, kafelW);
                    Image kaf = MenuNowe.Prost(kafRect, "Kafel", 0, 0, strojW, kafelW,
                        MenuNowe.Hex2(0x53, 0x6F, 0x16, 1f), true);
                    // Selected tiles get a 3 px lime border; others a transparent 2 px one that
                    // turns lime on hover.
                    Image[] ramka = MenuNowe.Obwodka(kaf.transform, wybrany ? MenuNowe.Lim : new Color(1, 1, 1, 0), wybrany ? 3 : 2);
                    MenuNowe.Klik(kaf, wybranie).Zmiana = nad => MenuNowe.Kolor(ramka, nad || wybrany ? MenuNowe.Lim : new Color(1, 1, 1, 0));

                    RawImage render = thumbT.GetComponent<RawImage>();
                    RectTransform pole = MenuNowe.Pusty(kaf.transform, "Pole", 2, 2, strojW - 4, strojImg);
                    // The mask clips the render, which the fitter below enlarges to cover the
                    // field.
                    pole.gameObject.AddComponent<RectMask2D>();
                    RawImage wz = MenuNowe.Foto(pole, "Render", 0, 0, strojW - 4, strojImg);
                    if (render != null && render.texture != null) { wz.texture = render.texture; wz.uvRect = render.uvRect; wz.color = Color.white; }
                    else wz.color = new Color(1, 1, 1, 0);

                    var aspect = wz.gameObject.AddComponent<AspectRatioFitter>();
                    // EnvelopeParent fills the field while keeping the render's aspect ratio; the
                    // ratio falls back to 1 without a texture.
                    aspect.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                    aspect.aspectRatio = render != null && render.texture != null ? (float)render.texture.width / render.texture.height : 1f;

                    if (wybrany)
                    {
                        // A selected tile gets a lime caption bar, and its caption switches to the
                        // dark colour.
                        MenuNowe.Prost(kaf.transform, "Pasek", 2, 2 + strojImg, strojW - 4, kafelW - 4 - strojImg, MenuNowe.Lim, false);
                        // Recorded for scrolling to the selection after a category change.
                        wybranyY = y;
                        wybranyH = kafelW;
                    }

                    TMP_Text kn = MenuNowe.Napis(kaf.transform, "N", txt, 8, 2 + strojImg, strojW - 16, kafelW - 4 - strojImg,
                        Tel ? 12.5f : 13.5f, wybrany ? MenuNowe.Granat : MenuNowe.Tekst, MenuNowe.Gruby,
                        TextAlignmentOptions.Center, true);
                    kn.fontStyle = FontStyles.Bold;
                    kn.fontSizeMin = 9f;
                    kn.gameObject.AddComponent<JezykBez>();
                    wRzedzie++;
                    // Wraps to a new row after kolStroj tiles.
                    if (wRzedzie == kolStroj) { wRzedzie = 0; y += kafelW + odstep; }
                    continue;
                }

                // zwykły wiersz wyboru
                if (wRzedzie > 0) { y += kafelW + odstep; wRzedzie = 0; }
                float wy = wierszH;
                Image tlo = MenuNowe.Prost(El(px, y, szer, wy), "W", 0, 0, szer, wy,
                    wybrany ? new Color(.792f, .965f, .012f, .05f)
                            : new Color(.039f, .082f, .204f, .88f), true);
                Image[] rr = MenuNowe.Obwodka(tlo.transform, wybrany ? MenuNowe.Lim : MenuNowe.Ramka, 2);
                var mysz = MenuNowe.Klik(tlo, wybranie);
                mysz.Zmiana = nad => MenuNowe.Kolor(rr, nad || wybrany ? MenuNowe.Lim : MenuNowe.Ramka);

                float tx = 16;
                RawImage probka = thumb != null ? thumb.GetComponent<RawImage>() : null;
                if (probka != null)
                {
                    // A 26 px swatch centred vertically pushes the name to x = 54.
                    RawImage p = MenuNowe.Foto(tlo.transform, "Probka", 16, (wy - 26) * .5f, 26, 26);
                    p.texture = probka.texture;
                    p.color = probka.color;
                    tx = 54;
                }

                // logo OMIUS przy nazwie
                float omiusW = 0;
                // Case-insensitive check for the brand string in the row text.
                if (txt.IndexOf("OMIUS", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (omiusLogo == null)
                        omiusLogo = Resources.Load<Sprite>("BiegGlowa/omius_logo");
                    if (omiusLogo != null)
                    {
                        // oW is the logo height, at most 18 px, and oH its width from the sprite's
                        // aspect ratio; it sits left of the space reserved on the right, 132 px
                        // when selected, else 16.
                        float oW = Mathf.Min(18f, wy - 16f);
                        float oH = oW * omiusLogo.rect.width / Mathf.Max(1, omiusLogo.rect.height);
                        RawImage i = MenuNowe.Foto(tlo.transform, "Logo", szer - (wybrany ? 132f : 16f) - oH, (wy - oW) * .5f, oH, oW);
                        i.texture = omiusLogo.texture;
                        i.color = Color.white;
                        i.raycastTarget = false;
                        omiusW = oH + 12;
                    }
                }

                // Name width subtracts the left inset, the reserved right space and the logo width
                // with its 12 px gap.
                TMP_Text n2 = MenuNowe.Napis(tlo.transform, "N", txt, tx, 0,
                    szer - tx - (wybrany ? 132f : 16f) - omiusW, wy, krojW, MenuNowe.Tekst, MenuNowe.Gruby,
                    TextAlignmentOptions.MidlineLeft);
                n2.fontStyle = FontStyles.Bold;
                n2.fontSizeMin = 10f;
                n2.gameObject.AddComponent<JezykBez>();

                if (wybrany)
                {
                    MenuNowe.Wybrane(tlo.transform, 16, (wy - 22) * .5f);
                    // For plain rows only the first selected row is recorded.
                    if (wybranyY < 0) { wybranyY = y; wybranyH = wy; }
                }

                // Non-interactable rows are dimmed and their click handler flagged disabled.
                if (b != null && !b.interactable)
                {
                    n2.color = MenuNowe.Tekst2;
                    mysz.wylaczony = true;
                }

                y += wy + 8;
            }
            // Closes a final partly filled tile row.
            if (wRzedzie > 0) y += kafelW + odstep;

            // zbliżenie roweru lub koła pod listą
            zblizenie = null;
            int tabN = (int)gc.NowaZakladka;
            if (!gc.StronaBiegu && (tabN == 3 || tabN == 4))
            {
                RectTransform rz = El(px, y + 6, szer, 170);
                MenuNowe.Prost(rz, "Tlo", 0, 0, szer, 170, MenuNowe.Granat, false);
                zblizenie = MenuNowe.Foto(rz, "Obraz", 0, 0, szer, 170);
                zblizenie.uvRect = new Rect(0, 0, 1, 1);
                MenuNowe.Obwodka(rz, MenuNowe.Lewa, 1.5f);
                Image eti = MenuNowe.Prost(rz, "Tag", 8, 8, 84, 20, MenuNowe.Lim, false);
                TMP_Text et = MenuNowe.Napis(eti.transform, "T", "Z BLISKA", 8, 0, 68, 20, 12f,
                    MenuNowe.Granat, MenuNowe.Gruby, TextAlignmentOptions.Center);
                et.fontStyle = FontStyles.Bold;
                et.characterSpacing = 4f;
                // Tag width follows the measured text plus 4 px, with 8 px of padding each side on
                // the backing.
                float ew = Mathf.Ceil(et.GetPreferredValues(Jezyk.T("Z BLISKA")).x) + 4;
                eti.rectTransform.sizeDelta = new Vector2(ew + 16, 20);
                et.rectTransform.sizeDelta = new Vector2(ew, 20);
                y += 170 + 14;
            }

            // Content height measured from the list's starting y.
            float tresc = y - topY;

            if (komp)
            {
                // Panel height is LY + content + 36, clamped to 600–658; 400 px of content gives
                // 533, raised to 600, while 600 px gives 733, capped at 658.
                panelH = Mathf.Clamp(LY + tresc + 14 + 22f, 600f, 700f - 42f);
                panelR.sizeDelta = new Vector2(panelR.sizeDelta.x, panelH);
                float obszar = panelH - LY - 22;
                ((RectTransform)listaR.parent).sizeDelta = new Vector2(LW, obszar);
                // The viewport is panelH − LY − 22, and the content is never shorter than it. On a
                // category change the list scrolls to 12 px above the selection only when the
                // selection ends below the viewport, for example selection at 600 with a viewport
                // of 539.
                listaR.sizeDelta = new Vector2(0, Mathf.Max(obszar, tresc));
                // GOTOWE sits 14 px below the panel's new bottom.
                gotoweR.anchoredPosition = new Vector2(gotoweR.anchoredPosition.x, -(panelH + 14));
                // po zmianie kategorii przewija do zaznaczonego, jeśli nie mieści się w widoku
                if (nowaKategoria)
                    listaR.anchoredPosition = new Vector2(0,
                        wybranyY + wybranyH > obszar
                            ? Mathf.Clamp(wybranyY - 12, 0, Mathf.Max(0, tresc - obszar))
                            : 0);
            }
            else if (Poz)
            {
                // Landscape content height is the list end plus 18 px; a category change scrolls
                // back to the top.
                MenuNowe.WysokoscTresci(listaR, y + 18f);
                if (nowaKategoria) listaR.anchoredPosition = Vector2.zero;
            }
            else
            {
                // Portrait grows the panel to fit everything and reports the new column height.
                float vh = y + 18f;
                pionPanel.sizeDelta = new Vector2(pionPanel.sizeDelta.x, vh);
                WysokoscKolumny(pionPanelY + vh);
            }

            DotykOdNowa();
        }

        /// <summary>Wybiera kategorię o danym numerze (0–4), szukając guzików, jeśli jeszcze ich nie ma.</summary>
        public void DebugKategoria(int i)
        {
            // Searches for the legacy buttons if needed and clamps the index to 0–4 before
            // forwarding.
            if (kafleZrodla[0] == null) Szukaj();
            KlikKategorii(Mathf.Clamp(i, 0, 4));
        }

        /// <summary>
        /// Every list element is an "El" child of listaR, which is the name the cleanup loop in
        /// Lista removes.
        /// </summary>
        private RectTransform El(float x, float y, float w, float h)
        {
            return MenuNowe.Pusty(listaR, "El", x, y, w, h);
        }
    }
}
