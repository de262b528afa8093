/*
 * Builds the ride-options menu in Unity UI for several screen formats chosen by fmt: phone
 * landscape, phone portrait and the wide Biegacz/Tablet layouts. BudujRameTel must run first. It
 * sets FW, FH, X0 and X1, creates the header (back button, title, two tabs, mode chip) and returns
 * the container the pages go into. In portrait that container is the content of a vertical scroll
 * column, whose height DopasujKolumne derives from the active page height recorded by
 * UstawWysokoscStrony. BudujRower fills the bike page: photo preview with hover highlight, four
 * option rows, a defaults button, a panel and a GO button; it hands phone formats to
 * BudujRowerTel. When bieg is set, the tabs are hidden and the titles change.
 */
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Opcje jazdy.</summary>
    public partial class MenuJazdy : MonoBehaviour
    {
        private FormatMenu fmt;
        /// <summary>
        /// Phone metrics in reference units: TelGora is where the landscape option rows start,
        /// TelDol is a small edge margin, PionNaglowek is the fixed portrait header height and
        /// PionJedz is the portrait GO button height.
        /// </summary>
        private const float TelGora = 76f, TelDol = 8f, PionNaglowek = 86f, PionJedz = 84f;
        /// <summary>
        /// PionOdstep is the gap kept above an item scrolled into view, and between the landscape
        /// panel and its GO button.
        /// </summary>
        private const float PionKafel = 210f, PionOdstep = 12f;
        /// <summary>
        /// Preview rectangle of the wide layout; its 1120:900 ratio also fixes the aspect of the
        /// phone previews.
        /// </summary>
        private const float PodX = 400f, PodY = 112f, PodW = 1120f, PodH = 900f;
        /// <summary>
        /// Width of the right-hand panel in the wide layout; BudujRower also uses it as the default
        /// PW.
        /// </summary>
        private const float JedzW = 424f;
        private const string SortKlucz = "menu2_trasy_sort";
        public const int Sort = 44;
        /// <summary>
        /// User-facing Polish notices: one asks the user to update the app for a newer panel, the
        /// other says the option has no effect because the power meter cannot change resistance.
        /// </summary>
        private const string NPanel = "Wymaga nowego panelu GarvoRia (zaktualizuj aplikację).";
        private const string NCps = "Twój miernik mocy nie zmienia oporu, więc ta opcja nic nie zmieni.";
        public static bool DebugBezBypass;
        /// <summary>
        /// Running mode: hides both tabs, switches the title to the running text and lets portrait
        /// pages start right at TelDol.
        /// </summary>
        private bool bieg;
        private MainMenuController menu;
        private Canvas canvas;
        private RectTransform rama, stronaR, stronaT;
        private int builtW, builtH;
        private float nextTick;
        private RideOptsState st;
        private int strona;
        private RouteEntry wpis;
        private int obrotNa;
        private bool lastOk;
        private float lastM;
        private long lastAt;
        private RideStartMode stMode;
        private float stM;
        private int segsVer;
        private bool segLap;
        private float segLapM;
        private bool kilkaOn, treningNaWejsciu;
        private BridgeClient wkBridge;
        private MenuNoweTlo tloRuchome;
        private bool tabSceny;
        private Vector4 tabScenaR, tabScenaT;
        private System.Func<string> opisKlatek;
        private bool glebiaRower;
        private Poz pelnaWyb;
        private bool widokTrasy, wskazuje;
        private RectTransform srodek, prawa;
        private TMP_InputField pole;
        private RectTransform lewaOpcje, przeplyw;
        private bool przewinDoOkna, pionWidok;
        private TMP_Text dolProc;
        private Vector2[] ksztalt;
        private float[] ksztaltCum;
        private SortWyboru sortW;
        private bool sortWczytany;
        private bool tylkoPobrane;
        private string sygFiltr;
        private float krojJedzT, tabOy;
        private RectTransform blok, wybLewa, wybChipy, wybRzad, wybTresc, wybProfil, wybDol, rozwWarstwa, guzikCykl, guzikSort;
        private ScrollRect wybScroll;
        private TMP_Text wybLicz, wybLiczOs;
        private UiZnak wybLiczZn;
        private Image zamykacz;
        private bool listaZalegla, listaKilka;
        private TMP_Text pobProc, pobIle;
        private RectTransform pobPasek;
        private float pobPasekW;
        private TrasyMapaPolska mapaW;
        private RectTransform mapaBox, mapaWarstwa;
        private bool mapaBrudna, mapaZalegla;
        private float mapaZoomW, mapaZoomH;
        private Nakladka mapaDym;
        private UiSlantRect zakR, zakT;
        private TMP_Text zakRT, zakTT, chipT, podsT, jedzRT, jedzTT;
        private bool Tel => fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion;
        private ScrollRect kolumna;
        private RectTransform kolumnaTresc;
        private float pionOpcjeY, pionOknoY;
        /// <summary>
        /// Top of the page area inside the portrait column. Outside running mode, the tabs (y
        /// 8..72) and summary (78..102) sit above it, so pages start at 86 + 22 = 108.
        /// </summary>
        private float PionStrony => bieg ? TelDol : PionNaglowek + 22f;
        /// <summary>
        /// Returns pionOknoY when okno has entries, otherwise pionOpcjeY.
        /// </summary>
        private float DolTrasy() => okno.Length > 0 ? pionOknoY : pionOpcjeY;
        /// <summary>
        /// Moves a rect horizontally by dx; a null rect is ignored, so callers need no checks.
        /// </summary>
        private static void Przesun(RectTransform rt, float dx)
        { if (rt != null) rt.anchoredPosition += new Vector2(dx, 0); }
        /// <summary>
        /// Shifts the tablet layout sideways by dx. The tabs and summary move by half of dx, the
        /// mode chip found by its "Tryb" name moves by all of it, and each page's central content
        /// is regrouped and scaled.
        /// </summary>
        private void StrefyTabletu(RectTransform R, float dx)
        {
            // Offsets under half a unit are ignored, so nothing is moved or regrouped.
            if (Mathf.Abs(dx) < 0.5f) return;
            Przesun(zakR.GetComponent<RectTransform>(), dx * 0.5f);
            Przesun(zakT.GetComponent<RectTransform>(), dx * 0.5f);
            Przesun(podsT.rectTransform, dx * 0.5f);
            var chip = R.Find("Tryb") as RectTransform;
            if (chip != null) Przesun(chip, dx);
            SrodekStrony(stronaR, dx, 0.82f);
            SrodekStrony(stronaT, dx, 0.87f);
        }
        /// <summary>
        /// Gathers a page's central children into a new "Srodkowe" group that is shifted by half of
        /// dx and scaled down, while right-column items move by the full dx.
        /// </summary>
        private static void SrodekStrony(RectTransform S, float dx, float skala)
        {
            if (S == null) return;
            var dzieci = new List<RectTransform>();
            for (int i = 0; i < S.childCount; i++) if (S.GetChild(i) is RectTransform r) dzieci.Add(r);
            RectTransform srodek = null;
            foreach (var d in dzieci)
            {
                string n = d.name;
                // The left block and the frame block stay where they are.
                if (n == "BlokLewy" || n == "BlokRama") continue;
                if (n == "BlokPrawy") { Przesun(d, dx); continue; }
                // Callout parts and the scene/marker blocks always join the central group,
                // wherever they sit.
                bool etykieta = n.StartsWith("Kreska_") || n.StartsWith("Punkt_") || n.StartsWith("Podpis_") || n == "BlokScena" || n == "BlokZnaczniki";
                float x = d.anchoredPosition.x, w = d.sizeDelta.x, cx = x + w * 0.5f;
                // A non-label item that starts at x 1400 or further belongs to the right column
                // and takes the full shift.
                if (!etykieta && x >= 1400f) { Przesun(d, dx); continue; }
                // A non-label item whose centre lies outside 480..1400 stays put. For example, x
                // 1300 with width 300 gives a centre of 1450, so the item is neither moved nor
                // grouped.
                if (!etykieta && (cx < 480f || cx > 1400f)) continue;
                // The group is created lazily, at the sibling index of the first child that joins
                // it, so draw order is kept.
                if (srodek == null)
                {
                    srodek = MenuNowe.Pusty(S, "Srodkowe", 0f, 0f, 1920f, 1080f);
                    srodek.SetSiblingIndex(d.GetSiblingIndex());
                }
                // worldPositionStays is false, so each child keeps its anchored position, now
                // measured inside the full 1920×1080 group.
                d.SetParent(srodek, false);
            }
            // If no child qualified, the page is left untouched.
            if (srodek == null) return;
            // A pivot y of 0.46296299 × 1080 is about 500 units from the bottom, which is 580 from
            // the top. That matches the −580 y below, so the scale is applied about that point.
            srodek.pivot = new Vector2(0.5f, 0.46296299f);
            srodek.anchoredPosition = new Vector2(960f + dx * 0.5f, -580f);
            // The scale comes from the caller: 0.82 for the bike page and 0.87 for the route page.
            srodek.localScale = new Vector3(skala, skala, 1f);
        }
        /// <summary>
        /// Builds the phone frame and header. It returns the parent for the pages and outputs
        /// through yStron the y at which pages start.
        /// </summary>
        private RectTransform BudujRameTel(Vector2 cv, out float yStron)
        {
            // Safe-area insets; from their use here, x and z are the left and right sides, y and w
            // the top and bottom.
            Vector4 bez = MenuNowe.InsetyBezpieczne((RectTransform)canvas.transform);
            Vector2 wn = new Vector2(cv.x - bez.x - bez.z, cv.y - bez.y - bez.w);
            // The scale is picked from the format and the size left after the insets; FW and FH
            // come back in reference units.
            float sk = MenuNowe.SkalaFormatu(fmt, wn);
            rama = MenuNowe.RamaFormatu(canvas.transform, cv, bez, sk, out FW, out FH);
            var R = rama;
            // The larger side inset, converted to reference units.
            float bokD = Mathf.Max(bez.x, bez.z) / sk;
            if (fmt == FormatMenu.TelPoz)
            {
                // The side margin shrinks as the notch grows, but never below 18. With no inset it
                // is 40; an inset of 30 gives max(18, 10) = 18.
                float L = Mathf.Max(18f, 40f - bokD); X0 = L; X1 = FW - L;
                var wst = MenuNowe.Skos(R, "Wstecz", X0, TelDol + 2f, 148f, 56f, MenuNowe.Oliwka, 14f, true, true);
                MenuNowe.Znak(wst.transform, "lewo", 24f, 20f, 16f, Color.white);
                MenuNowe.Napis(wst.transform, "T", "WSTECZ", 46f, 0, 92f, 56f, 16f, Color.white, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft).characterSpacing = 4f;
                MenuNowe.Klik(wst, Cancel);
                MenuNowe.Napis(R, "Tytul", bieg ? "OPCJE BIEGU" : "OPCJE JAZDY", X0 + 166f, TelDol + 2f, 232f, 56f, 26f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
                // The tabs start after the back button (148) and the title (X0+166, width 232,
                // ending at X0+398), with a 14-unit gap.
                Zakladki(R, X0 + 412f, TelDol + 2f, 202f, 56f, 19f, 20f, 8f);
                Chip(R, X1 - 168f, TelDol + 8f, 168f, 44f, 13f);
                // The landscape summary is created inactive and tiny, so podsT always exists for
                // code such as StrefyTabletu that moves it.
                podsT = MenuNowe.Napis(R, "Podsumowanie", "", 0, 0, 10f, 10f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
                podsT.gameObject.SetActive(false);
                // In landscape the pages start at the top of the frame itself.
                yStron = 0;
                UnityEngine.Debug.Log("[menu2] menu jazdy: telefon poziomo " + FW.ToString("0") + "×" + FH.ToString("0") + " ×" + sk.ToString("0.00"));
                return R;
            }
            X0 = 24f; X1 = FW - 24f;
            float sz = X1 - X0;
            // The scroll column fills everything below the fixed header.
            kolumnaTresc = MenuNowe.Przewijana(R, "Kolumna", PionNaglowek, FH - PionNaglowek, out kolumna);
            // The header strip reaches up past the top inset, so it covers the notch area. Its
            // raycast target blocks clicks on column content scrolled beneath it.
            MenuNowe.Prost(R, "Pasek", 0f, -bez.y / sk - 4f, FW, PionNaglowek + bez.y / sk + 4f, new Color(0.020f, 0.043f, 0.118f, 0.97f)).raycastTarget = true;
            var wstP = MenuNowe.Skos(R, "Wstecz", X0, 14f, 148f, 60f, MenuNowe.Oliwka, 14f, true, true);
            MenuNowe.Znak(wstP.transform, "lewo", 24f, 22f, 16f, Color.white);
            MenuNowe.Napis(wstP.transform, "T", "WSTECZ", 46f, 0, 92f, 60f, 16f, Color.white, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft).characterSpacing = 4f;
            MenuNowe.Klik(wstP, Cancel);
            // The title width leaves room for the back button (166) and the chip (142 plus
            // spacing).
            MenuNowe.Napis(R, "Tytul", bieg ? "OPCJE BIEGU" : "OPCJE JAZDY", X0 + 166f, 14f, sz - 166f - 152f, 60f, 26f, MenuNowe.Tekst, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft);
            Chip(R, X1 - 142f, 22f, 142f, 44f, 12f);
            var S = kolumnaTresc;
            // The tabs split the width in two with a 10-unit gap; for sz 1032, each is floor(1022
            // / 2) = 511 wide.
            Zakladki(S, X0, TelDol, Mathf.Floor((sz - 10f) * 0.5f), 64f, 19f, 22f, 10f);
            podsT = MenuNowe.Napis(S, "Podsumowanie", "", X0, 78f, sz, 24f, 15f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
            // Portrait pages start at PionStrony inside the column, and the column content is
            // returned as their parent.
            yStron = PionStrony;
            UnityEngine.Debug.Log("[menu2] menu jazdy: telefon pionowo " + FW.ToString("0") + "×" + FH.ToString("0") + " ×" + sk.ToString("0.00"));
            return S;
        }
        /// <summary>
        /// Creates the two page tabs: ROWER styled as selected and TRASA as idle. Clicks switch
        /// pages through Strona(0) and Strona(1).
        /// </summary>
        private void Zakladki(RectTransform R, float x, float y, float w, float h, float kroj, float skos, float odstep)
        {
            zakR = MenuNowe.Skos(R, "ZakRower", x, y, w, h, MenuNowe.Lim, skos, true, true);
            zakRT = MenuNowe.Napis(zakR.transform, "T", "ROWER", skos, 0, w - 2 * skos, h, kroj, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center);
            MenuNowe.Klik(zakR, () => Strona(0));
            zakT = MenuNowe.Skos(R, "ZakTrasa", x + w + odstep, y, w, h, MenuNowe.Panel, skos, true, true);
            zakTT = MenuNowe.Napis(zakT.transform, "T", "TRASA", skos, 0, w - 2 * skos, h, kroj, MenuNowe.Jasny, MenuNowe.Tytul, TextAlignmentOptions.Center);
            MenuNowe.Klik(zakT, () => Strona(1));
            // In running mode the tabs still exist, so zakR and zakT stay usable, but they are
            // hidden.
            if (bieg) { zakR.gameObject.SetActive(false); zakT.gameObject.SetActive(false); }
        }
        /// <summary>
        /// Mode chip named "Tryb", the name StrefyTabletu looks it up by. Its text starts empty and
        /// is filled elsewhere.
        /// </summary>
        private void Chip(RectTransform R, float x, float y, float w, float h, float kroj)
        {
            var c = MenuNowe.Skos(R, "Tryb", x, y, w, h, MenuNowe.Niebieski, 12f, false, true);
            chipT = MenuNowe.Napis(c.transform, "T", "", 14f, 0f, w - 28f, h, kroj, Color.white, MenuNowe.Tytul, TextAlignmentOptions.Center);
            chipT.characterSpacing = 2f;
        }
        /// <summary>
        /// Page container with a centre pivot. Portrait pages start 600 high and are resized later
        /// by UstawWysokoscStrony; landscape pages take the full frame height.
        /// </summary>
        private RectTransform StronaTel(RectTransform rodzic, string nazwa, float y)
        {
            var S = MenuNowe.Pusty(rodzic, nazwa, 0, y, FW, fmt == FormatMenu.TelPion ? 600f : FH);
            S.pivot = new Vector2(0.5f, 0.5f);
            // With a centre pivot the position is the page centre: FW / 2 across, and the top y
            // plus half the height downwards.
            S.anchoredPosition = new Vector2(FW * 0.5f, -(y + S.sizeDelta.y * 0.5f));
            return S;
        }
        /// <summary>
        /// Portrait only: sets a page's height (at least 100), remembers it per page, keeps its top
        /// at PionStrony and then resizes the scroll content.
        /// </summary>
        private void UstawWysokoscStrony(RectTransform s, float h)
        {
            if (fmt != FormatMenu.TelPion || s == null) return;
            h = Mathf.Max(100f, h);
            if (s == stronaR) wysR = h; else if (s == stronaT) wysT = h;
            s.sizeDelta = new Vector2(FW, h);
            s.anchoredPosition = new Vector2(FW * 0.5f, -(PionStrony + h * 0.5f));
            var p = s.GetComponent<MenuNowePochyl>();
            // The tilt component, if present, recomputes its placement for the new size.
            if (p != null) p.MiejsceOdNowa();
            DopasujKolumne();
        }
        private void DopasujKolumne()
        {
            if (kolumnaTresc == null) return;
            // Column height is the page top plus the active page height plus the GO button plus
            // 28. For PionStrony 108 and wysR 900 this gives 108 + 900 + 84 + 28 = 1120.
            float tresc = PionStrony + (strona == 0 ? wysR : wysT) + PionJedz + 28f;
            kolumnaTresc.sizeDelta = new Vector2(0f, tresc);
        }
        /// <summary>
        /// Scrolls the portrait column so that page-relative y sits PionOdstep below the viewport
        /// top, clamped to the scroll range.
        /// </summary>
        private void PokazWKolumnie(float y)
        {
            if (kolumna == null || kolumnaTresc == null) return;
            float okno = ((RectTransform)kolumna.transform).rect.height;
            float max = Mathf.Max(0f, kolumnaTresc.sizeDelta.y - okno);
            // Example: content 1120 in an 800 viewport gives a max of 320; y 300 asks for 108 +
            // 300 − 12 = 396, so the column stops at 320.
            kolumnaTresc.anchoredPosition = new Vector2(0f, Mathf.Clamp(PionStrony + y - PionOdstep, 0f, max));
            // Stops any inertia, so the jump is not carried on by earlier scrolling.
            kolumna.velocity = Vector2.zero;
        }
        /// <summary>
        /// The portrait GO button sits on the frame, not in the column, so it stays fixed at the
        /// bottom above the scrolling content.
        /// </summary>
        private TMP_Text JedzPion()
        {
            float jy = FH - TelDol - PionJedz;
            Color tlo = new Color(0.020f, 0.043f, 0.118f, 0.96f);
            // A 20-unit fade above the opaque strip blends scrolled content into it. The strip
            // starts at the button's middle and is 250 high, so it reaches past the frame bottom.
            MenuNowe.Grad(rama, "PodJedzZanik", 0, jy + 42 - 20, FW, 20, new Color(tlo.r, tlo.g, tlo.b, 0), tlo, false);
            MenuNowe.Prost(rama, "PodJedz", 0, jy + 42, FW, 250f, tlo);
            return DuzyJedz(rama, X0, jy, X1 - X0, PionJedz, 22f, MenuNowe.LimJedz);
        }
        /// <summary>
        /// Scales the icon and the label from a 390×108 reference. With 424×84, sx ≈ 1.087 and sy ≈
        /// 0.778, so the text is about 35.8. A click calls Go.
        /// </summary>
        private TMP_Text DuzyJedz(RectTransform strona, float x, float y, float w, float h, float skos, Color kolor)
        {
            var j = MenuNowe.Skos(strona, "Jedz", x, y, w, h, kolor, skos, true, true);
            float sx = w / 390f, sy = h / 108f;
            MenuNowe.Znak(j.transform, "graj", 100f * sx, (h - 30f * sy) * 0.5f, 30f * sy, MenuNowe.Granat);
            var t = MenuNowe.Napis(j.transform, "T", "JEDŹ", 40f * sx, 0f, w - 80f * sx, h, 46f * sy, MenuNowe.Granat, MenuNowe.Tytul, TextAlignmentOptions.Center);
            MenuNowe.Klik(j, Go).jasnosc = 1.08f;
            return t;
        }
        private RectTransform panelR;
        private UnityEngine.Texture mapaTex;
        private UnityEngine.Rect mapaUv;
        private RawImage podglad;
        private bool podgladJest;
        private float podgladProba;
        private bool kompakt;
        private float panelDol;
        private ScrollRect panelSc;
        private RectTransform domyslneR;
        private float panelY;
        private float oknoDol, oknoWys;
        /// <summary>
        /// Rebuilds the bike page. Each call clears the row and label lists and resets the preview
        /// box to the wide defaults before choosing a layout.
        /// </summary>
        private void BudujRower()
        {
            wierszeR.Clear(); etykiety.Clear(); panelSc = null; domyslneR = null; PW = JedzW;
            kompakt = false; podX = 400f; podY = 112f; podW = 1120f; podH = 900f;
            if (fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion) { BudujRowerTel(); return; }
            var S = stronaR;
            // podpozioma poświata głębi pod rowerem (tryb 3D)
            var pop1 = MenuNowe.Znak(S, "elipsaKropki", 0, 0, 10, new Color(0.792f, 0.965f, 0.012f, 0.55f), 2.6f);
            EventUi.TopLeft(pop1.rectTransform, 420f, 838f, 1080f, 190f);
            var pop2 = MenuNowe.Znak(S, "elipsaKropki", 0, 0, 10, new Color(0.35f, 0.55f, 1f, 0.35f), 1.8f);
            EventUi.TopLeft(pop2.rectTransform, 530f, 866f, 860f, 134f);
            // With a moving background in Biegacz/Tablet, the scene background is used instead and
            // both glow ellipses are hidden.
            if (tloRuchome != null) if (fmt == FormatMenu.Biegacz || fmt == FormatMenu.Tablet)
            {
                UstawSceneTla();
                pop1.gameObject.SetActive(false); pop2.gameObject.SetActive(false);
            }
            podglad = MenuNowe.Foto(S, "Kolarz", PodX, PodY, PodW, PodH);
            // The preview state flags are reset for the new image.
            podgladJest = false; podgladProba = 0;
            ZalozBlask();
            string[] klucze = { "prz", "man", "opor", "poz" };
            string[] napisy = { "PRZEŁOŻENIA", "MANETKI", "OPÓR PRZEWYŻSZEŃ", "POZYCJA" };
            for (int i = 0; i < 4; i++)
            {
                // Rows sit at y 188, 326, 464 and 602; the last ends at 726, just above the
                // defaults button at 748.
                var w = NowyWierszR(S, klucze[i], napisy[i], 64f, 188f + i * 138f, 424f, 124f, false);
                wierszeR.Add(w);
            }
            MenuNowe.Guzik(S, "Domyslne", "PRZYWRÓĆ DOMYŚLNE", 64f, 748f, 206f, 34f, MenuNowe.Oliwka, Color.white, 11f, Defaults, 9f);
            // podpisy na chipach: pozycja, manetki, przełożenia, następnie opór
            etykiety.Add(NowaEtykieta(S, "poz", "klatka", "POZYCJA", 636f, 176f, 196f, new Vector2(806f, 246f), new Vector2(918f, 303f)));
            etykiety.Add(NowaEtykieta(S, "man", "dlon", "MANETKI", 1222f, 214f, 194f, new Vector2(1300f, 284f), new Vector2(1281f, 385f)));
            etykiety.Add(NowaEtykieta(S, "prz", "korba", "PRZEŁOŻENIA", 702f, 969f, 266f, new Vector2(862f, 969f), new Vector2(908f, 770f)));
            etykiety.Add(NowaEtykieta(S, "opor", "styk_przod", "OPÓR PRZEWYŻSZEŃ", 1074f, 969f, 374f, new Vector2(1248f, 969f), new Vector2(1243f, 922f)));
            // Right-hand panel, the same width as the GO button laid out after it.
            panelR = MenuNowe.Pusty(S, "Panel", 1432f, 176f, JedzW, 600f);
            jedzRT = DuzyJedz(S, 790f, 104f);
            // model 3D widoczny — wiersze/panel/JEDŹ w osobnym pochyleniu, podpisy na znaczniki
            glebiaRower = false;
            // Only when tilt is enabled in Biegacz/Tablet: the children are regrouped into scene,
            // left, marker and right blocks, each with its own tilt role.
            if (fmt == FormatMenu.Biegacz || fmt == FormatMenu.Tablet) { if (MenuNowePochyl.Wlaczona)
            {
                var scB = MenuNowe.Pusty(S, "BlokScena", 0, 0, 1920f, 1080f);
                var lewyB = MenuNowe.Pusty(S, "BlokLewy", 0, 0, 1920f, 1080f);
                var znBlok = MenuNowe.Pusty(S, "BlokZnaczniki", 0, 0, 1920f, 1080f);
                var prawyB = MenuNowe.Pusty(S, "BlokPrawy", 0, 0, 1920f, 1080f);
                // Children are copied first, because reparenting during iteration would change the
                // list being walked.
                var dzieci = new List<Transform>();
                for (int i = 0; i < S.childCount; i++) dzieci.Add(S.GetChild(i));
                foreach (Transform c in dzieci)
                {
                    if (c == scB || c == lewyB || c == znBlok || c == prawyB) continue;
                    string nm = c.name;
                    // Callout parts go to the marker block, rows and the defaults button to the
                    // left block, the panel and GO to the right block, and everything else to the
                    // scene.
                    RectTransform cel = nm.StartsWith("Podpis_") ? znBlok
                        : (nm.StartsWith("Wiersz_") || nm == "Domyslne") ? lewyB
                        : (nm == "Panel" || nm == "Jedz") ? prawyB : scB;
                    // worldPositionStays is true, so nothing moves on screen when a child changes
                    // parent.
                    c.SetParent(cel, true);
                }
                MenuNowePochyl.Zaloz(scB, MenuNowePochyl.Rola.Srodek);
                // The left and right blocks get the regions their content occupies, which the tilt
                // uses.
                MenuNowePochyl.Zaloz(lewyB, MenuNowePochyl.Rola.L, 64f, 188f, 424, 640f);
                MenuNowePochyl.Zaloz(znBlok, MenuNowePochyl.Rola.Zn);
                MenuNowePochyl.Zaloz(prawyB, MenuNowePochyl.Rola.P, 1432f, 176f, 424, 760f);
                // Set only after regrouping, so it reports whether the bike page is split into
                // tilt blocks.
                glebiaRower = true;
            } }
        }
        private MenuJazdyBlask blask;
        /// <summary>
        /// Attaches the hover/click highlight to the preview; if none is created, the preview has
        /// no interaction.
        /// </summary>
        private void ZalozBlask()
        {
            blask = MenuJazdyBlask.Zaloz(podglad);
            if (blask == null) return;
            // A hover with an empty id passes the current najechana as the second argument instead
            // of an empty one.
            blask.Najechanie = (id) => Najechana(id, id.Length > 0 ? id : najechana);
            // A click selects that part and refreshes the menu.
            blask.Klik = (id) => { czesc = id; Odswiez(); };
        }
        /// <summary>
        /// Scrolling panel: a masked viewport with a 4-unit lime top line, holding top-left
        /// anchored content. The content starts at the viewport's height, so it only scrolls once
        /// its height is increased.
        /// </summary>
        private RectTransform PanelPrzewijany(RectTransform S, float x, float y, float w, float h)
        {
            var obszar = MenuNowe.Pusty(S, "PanelPole", x, y, w, h);
            var obraz = obszar.gameObject.AddComponent<Image>();
            obraz.color = MenuNowe.Panel; obraz.raycastTarget = true;
            obszar.gameObject.AddComponent<RectMask2D>();
            MenuNowe.Prost(obszar, "Gora", 0, 0, w, 4f, MenuNowe.Lim, false);
            var tresc = EventUi.Rect("Panel", obszar);
            tresc.anchorMin = new Vector2(0, 1); tresc.anchorMax = new Vector2(0, 1);
            tresc.pivot = new Vector2(0, 1); tresc.anchoredPosition = Vector2.zero;
            tresc.sizeDelta = new Vector2(w, h);
            panelSc = obszar.gameObject.AddComponent<ScrollRect>();
            panelSc.viewport = obszar; panelSc.content = tresc; panelSc.horizontal = false;
            panelSc.vertical = true; panelSc.movementType = ScrollRect.MovementType.Clamped;
            panelSc.scrollSensitivity = 40f;
            return tresc;
        }
        /// <summary>
        /// Phone version of the bike page, laid out from X0, X1, FW and FH set by BudujRameTel.
        /// </summary>
        private void BudujRowerTel()
        {
            var S = stronaR;
            podgladJest = false; podgladProba = 0;
            string[] klucze = { "prz", "man", "opor", "poz" };
            string[] napisy = { "PRZEŁOŻENIA", "MANETKI", "OPÓR PRZEWYŻSZEŃ", "POZYCJA" };
            if (fmt == FormatMenu.TelPoz)
            {
                kompakt = true;
                // Row width is 24% of the usable width, clamped to 250..300; 1200 gives 288.
                float pw = Mathf.Round(Mathf.Clamp((X1 - X0) * 0.24f, 250f, 300f));
                float hChip = 72f, gapC = 10f, gT = TelGora;
                // Rows are 72 high with 10-unit gaps from TelGora: 76, 158, 240, 322.
                for (int i = 0; i < 4; i++) wierszeR.Add(NowyWierszR(S, klucze[i], napisy[i], X0, gT + i * (hChip + gapC), pw, hChip, true));
                MenuNowe.Guzik(S, "Domyslne", "PRZYWRÓĆ DOMYŚLNE", X0, FH - TelDol - 50f, Mathf.Min(pw, 240f), 50f, MenuNowe.Oliwka, Color.white, 13f, Defaults, 10f);
                // Panel width is 35.5% of the usable width, clamped to 360..420; 1200 gives 426,
                // clamped to 420.
                PW = Mathf.Round(Mathf.Clamp((X1 - X0) * 0.355f, 360f, 420f));
                float rx = X1 - PW, btnH = 70f, btnY = FH - TelDol - btnH;
                // The preview gets the gap between the rows and the panel, vertically from TelGora
                // to the button bottom.
                float lolX = X0 + pw + 16f, szer = rx - 16f - lolX, gornaV = btnY + btnH - gT;
                // Fits the preview at 1120:900. For X0 40, X1 1240 and FH 720: szer 460 and gornaV
                // 636, so podW = min(460, 791) = 460, podH ≈ 370 and podY ≈ 209.
                podW = Mathf.Min(szer, gornaV * PodW / PodH); podH = podW * PodH / PodW;
                podX = lolX + (szer - podW) * 0.5f; podY = gT + (gornaV - podH) * 0.5f;
                podglad = MenuNowe.Foto(S, "Kolarz", podX, podY, podW, podH);
                ZalozBlask();
                // The panel fills from TelGora down to PionOdstep above the GO button.
                panelR = PanelPrzewijany(S, rx, gT, PW, btnY - PionOdstep - gT);
                jedzRT = DuzyJedz(S, rx, btnY, PW, btnH, 14f, MenuNowe.LimJedz);
                return;
            }
            float x0 = X0, xw = X1 - X0;
            // Portrait preview width is 86% of the usable width, capped at 470. It starts 6% of
            // its height above the page top.
            float y = 0f; podW = Mathf.Min(xw * 0.86f, 470f); podH = podW * PodH / PodW;
            podX = x0 + (xw - podW) * 0.5f; podY = y - podH * 0.06f;
            podglad = MenuNowe.Foto(S, "Kolarz", podX, podY, podW, podH);
            ZalozBlask();
            // The rows begin at 89% of the preview height plus 6, so they overlap the preview's
            // lower edge.
            y += podH * 0.89f + 6f;
            float kw = Mathf.Floor((xw - 8f) * 0.5f), rh = 74f;
            for (int i = 0; i < 4; i++)
                wierszeR.Add(NowyWierszR(S, klucze[i], napisy[i], x0 + (i % 2) * (kw + 8f), y + (i / 2) * (rh + 8f), kw, rh, true));
            y += 2f * rh + 8f + 14f;
            PW = xw;
            panelY = y;
            // The panel spans the full width at panelY, which is kept for later layout.
            panelR = MenuNowe.Pusty(S, "Panel", x0, y, PW, PodX);
            domyslneR = MenuNowe.Guzik(S, "Domyslne", "PRZYWRÓĆ DOMYŚLNE", x0, y + 414f, 260f, 52f, MenuNowe.Oliwka, Color.white, 13f, Defaults, 10f).rectTransform;
            // The portrait GO button lives on the frame (see JedzPion), so the page keeps no label
            // for it.
            jedzRT = null;
        }
    }
}
