/*
 * Lays out and animates a right-aligned button panel on the HUD. UlozTelefon derives the panel
 * height from how many grid buttons are active and whether the gear block is allowed. It then
 * positions the inner screen, button grid, gear block, show tile, radio info line and a toggle,
 * and hands the gear and per-button inner layout to UlozBiegTel and UlozGuzikTel. OdswiezTelefon
 * runs each frame: it handles the slide and fade toward telCel and the show tile, then calls
 * OdswiezGuziki and OdswiezBieg. The layout methods clear the change caches (zrBieg, zrZnak,
 * zrPod, zrOn) so the next refresh repaints, and Bez supplies cubic-bezier easing for the
 * animations.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        private readonly Color SterTlo = Hex(528684, 0.88f);
        private readonly Color TelRama = Hex(395279, 0.94f);
        private readonly Color TelObwodka = Hex(3752021, 1f);
        private readonly Color TelEkranA = Hex(1056334, 0.95f);
        private readonly Color TelEkranB = Hex(528684, 0.93f);
        /// <summary>
        /// Resting background colour of grid buttons; OdswiezGuziki swaps it for Nieb while a
        /// button reports it is on, and UlozGuzikTel uses it when creating a background.
        /// </summary>
        private readonly Color TelGuzik = Hex(1847408, 0.92f);

        private int slad = -1;
        private readonly Vector2[] poczatek = new Vector2[5];
        private readonly List<CanvasGroup> mojeGrupy = new List<CanvasGroup>();
        private readonly List<Rzad> rzedy = new List<Rzad>();
        private int rozmiarZFlagi = -1;
        private readonly Dictionary<string, RectTransform> znalezione = new Dictionary<string, RectTransform>();
        private readonly Dictionary<string, float> nastSzukanie = new Dictionary<string, float>();
        private readonly Vector3[] rogi = new Vector3[4];

        private readonly Sr[] dSr = new Sr[4];

        private readonly HudNowySkos[] dKol = new HudNowySkos[3];
        private readonly HudNowySkos[] dStrefy = new HudNowySkos[4];
        private readonly TextMeshProUGUI[] dKolTxt = new TextMeshProUGUI[3];
        private readonly HudNowySkos[] dG = new HudNowySkos[3];
        private readonly Image[] dGZnak = new Image[3];
        private readonly TextMeshProUGUI[] dGTxt = new TextMeshProUGUI[3];
        private readonly Rzad[] rzG = new Rzad[3];
        private float zrSrV = -1f;
        private int zrTrybDol = -1;
        private float pasekT0 = -1f;
        private float przywrocT0 = -1f;
        private readonly HudNowySkos[] gPole = new HudNowySkos[7];
        private readonly HudNowySkos[] gPoleCien = new HudNowySkos[7];
        private readonly TextMeshProUGUI[] gPoleTxt = new TextMeshProUGUI[7];
        private int strefaTeraz = -2;
        private float znacznik = -1f;
        private float zrPoz = -1f;
        private int zrNachG = -1;
        private float korbaKat = 330f;
        private float zmianaStrefyT = -1f;

        private int zrStanRodzaj = -1;
        private int zrStanA = int.MinValue;
        private int zrStanB = int.MinValue;
        private int cyfraSkok = -1;
        private readonly Stat[] lStat = new Stat[3];

        private readonly Wiersz[] lWiersz = new Wiersz[6];

        private readonly HudNowySkos[] lSt = new HudNowySkos[3];
        private readonly TextMeshProUGUI[] lStTxt = new TextMeshProUGUI[3];
        private readonly Image[] lStZnak = new Image[3];
        private readonly float[] lStW = new float[3];
        private float lStH = 34f;

        private float zwinT0 = -1f;
        private float kafelT0 = -1f;
        private int zrOdcinki = -1;
        private int odcWidziane = -1;
        private int zrBlok = -2;
        private int zrBlokOd = -1;
        private int zrIntens = -1;
        private int zrBlokSek = -1;
        private float kmWjazdT = -1f;
        private float zrTrasaDl = -1f;
        private float[] statWart = { -1f, -1f, -1f };
        private int[] statRodzaj = new int[3];
        private string trasaNazwa = "";
        private string trasaOpis = "";
        private int chwilaKm = -1;
        private float chwilaT = -1f;
        private readonly OWiersz[] oW = new OWiersz[5];
        private bool oPasek = true;
        private int zrOChip = -1;

        private readonly List<Zaw> pZaw = new List<Zaw>();
        private int pWierszy = 6;
        private bool pZLista = true;
        private bool pZProfilem = true;
        private float awansT = -1f;
        private int zrMiejsce = -1;
        private int zrLista = -1;
        private int rezerwa = 1;
        private int mojeMiejsce = -1;
        private float mapaW = -1f;
        private float mapaH = -1f;
        private int zrStrz = -9;

        private int zrMinuta = -1;
        private int pasekPoz = 2;
        private int pasekOst = 2;
        private Pas pas = new Pas(0, 1f, false);
        private int stanFormat = -1;
        private int stanProby = int.MinValue;

        /// <summary>
        /// Scale of the panel when positioned with PolozAbs; wt and hTel stay in unscaled units and
        /// are multiplied by kt only when converted to parent coordinates.
        /// </summary>
        private float kt = 1f;

        /// <summary>
        /// Panel width in unscaled units; the inner screen is wt - 15 wide, leaving 7.5 on each
        /// side to match the screen's 7.5 offset.
        /// </summary>
        private float wt = 250f;
        /// <summary>
        /// Panel height recomputed by UlozTelefon; 226 is what the full-size layout yields with the
        /// gear block shown and two button rows (211 screen + 15).
        /// </summary>
        private float hTel = 226f;

        /// <summary>
        /// One bar per gear position in the 24-tooth cassette strip; OdswiezBieg sizes and colours
        /// them, index i standing for gear i + 1.
        /// </summary>
        private readonly HudNowySkos[] tZeby = new HudNowySkos[24];

        private readonly List<CanvasGroup> wlasnaAlfa = new List<CanvasGroup>();
        /// <summary>
        /// Grid buttons in display order; each Guz finds its RectTransform by nazwa on first layout
        /// and caches its background, icon, label and last-painted state. Order here decides grid
        /// placement among the active ones.
        /// </summary>
        private readonly Guz[] pGuz = new Guz[]
        {
            new Guz{ nazwa = "FotoBtn" },
            new Guz{ nazwa = "RadioBtn" },
            new Guz{ nazwa = "SettingsBtn" },
            new Guz{ nazwa = "MenuBtn" },
            new Guz{ nazwa = "hnUstawienia" }
        };

        /// <summary>
        /// Current panel alpha and the alpha the running animation started from; telT0 is that
        /// animation's start time, negative when none runs.
        /// </summary>
        private float telA = 1f;
        private float telA0 = 1f;
        private float telT0 = -1f;
        /// <summary>
        /// Start time of the show tile's slide-in, negative when finished or not started.
        /// </summary>
        private float pokazT0 = -1f;
        /// <summary>
        /// Last gear value painted into the cassette; -1 forces a repaint and marks the next change
        /// as the first, which suppresses the flip animation.
        /// </summary>
        private int zrBieg = -1;
        /// <summary>
        /// Start of the gear digit flip animation, negative when idle.
        /// </summary>
        private float biegZmianaT = -1f;
        /// <summary>
        /// Font size of the gear digit set by UlozBiegTel, read back by OdswiezBieg to compute the
        /// flip's drop and rest position.
        /// </summary>
        private float nrKroj = 50f;

        // ── Telefon ───────────────────────────────────────────────
        private void UlozTelefon()
        {
            // Without the panel container nothing can be laid out.
            if (kTel == null) return;
            // t1 selects the compact set of sizes used throughout both layout methods.
            t1 = g >= 1;
            // The gear block is taken as the parent of the gear text the first time it is needed.
            if (pBieg == null && hud.gearText != null)
                pBieg = hud.gearText.rectTransform.parent as RectTransform;
            // The gear block counts toward the panel height only while the HUD allows it.
            biegJest = pBieg != null && hud.PanelBieguDozwolony;
            Odstaw(Szukaj("ErgBtn"));

            // First pass moves every found button into the grid container and counts the active
            // ones, which Miejsce needs up front to choose a grid pattern.
            int widoczne = 0;
            for (int i = 0; i < pGuz.Length; i++)
            {
                Guz gz = pGuz[i];
                if (gz.rt == null) gz.rt = Szukaj(gz.nazwa);
                if (gz.rt == null) continue;
                if (gz.rt.parent != tSiatka) gz.rt.SetParent(tSiatka, false);
                if (gz.rt.gameObject.activeSelf) widoczne++;
            }

            // Compact and full sizes: padding, inner gap, top bar height, gear block height, gear
            // offset, bottom margin, grid gap and button height.
            float poc = t1 ? 7f : 9f;
            float wnetrze = t1 ? 6f : 8f;
            float wGorze = t1 ? 20f : 24f;
            float statH = t1 ? 58f : 62f;
            float nadBiegiem = t1 ? -3f : -4f;
            float max = t1 ? 12f : 15f;
            float szcz = t1 ? 4f : 6f;
            float wys = t1 ? 44f : 46f;
            // Up to three buttons fit one row; more need two.
            int rz = widoczne <= 3 ? 1 : 2;
            float ew = wt - 15f;
            // Vertical stacking inside the screen. Full-size example with the gear block and five
            // buttons: doSiatki = 24 + 8 - 4 = 28, nadSiatka = 28 + 62 + 8 = 98, wysSiatki = 2 *
            // 46 + 6 = 98, bloczek = 98 + 98 + 15 = 211, hTel = 226.
            float doSiatki = wGorze + wnetrze + nadBiegiem;
            float nadSiatka = biegJest ? doSiatki + statH + wnetrze : wGorze + wnetrze;
            float wysSiatki = rz * wys + (rz - 1) * szcz;
            float bloczek = nadSiatka + wysSiatki + max;
            hTel = bloczek + 15f;

            // Right edge sits at the right margin and bottom edge on dolnaLinia, both after
            // scaling by kt.
            PolozAbs(kTel, W - mr - wt * kt, dolnaLinia - hTel * kt, wt, hTel, kt);
            tRuch.sizeDelta = new Vector2(wt, hTel);

            // The screen is inset 7.5 on each side, which is where the 15 in ew and hTel comes
            // from.
            P(tEkran, 7.5f, 7.5f, ew, bloczek);

            float wyspaW = t1 ? 54f : 62f;
            float wyspaOd = t1 ? 5f : 7f;
            // A small bar centred at the top of the screen and a 60-wide bar 9 above its bottom
            // edge.
            P(tWyspa, (ew - wyspaW) / 2f, wyspaOd, wyspaW, t1 ? 9f : 11f);
            P(tDom, (ew - 60f) / 2f, bloczek - 5f - 4f, 60f, 4f);

            // uZ is the right edge for the top-right text; its size is fixed before measuring, so
            // its box grows leftward by width plus 20, and tUk reaches from just left of it to the
            // screen's right edge as a larger touch target.
            float uZ = ew - poc - 3f;
            float pasek = t1 ? 2f : 3f;
            float wierszH = pasek + (wGorze - pasek) / 2f;
            KrojStaly(tUkTxt, 8.5f);
            float ukD = Szer(tUkTxt);
            P(tUkTxt, uZ - ukD - 20f, wierszH - 8f, ukD + 20f, 16f);
            P(tUk, uZ - ukD - 10f - 8f, 0f, ew - (uZ - ukD - 18f), wGorze + 2f);
            StrefaDotyku(tUk, 6f, 8f);

            // When allowed, the gear block moves into the screen below the top bar and is laid
            // out; when not allowed but still active inside the screen, it only keeps its
            // rectangle.
            if (pBieg != null)
            {
                if (biegJest)
                {
                    if (pBieg.parent != tEkran) pBieg.SetParent(tEkran, false);
                    P(pBieg, 0f, doSiatki, ew, statH);
                    Skala1(pBieg);
                    UlozBiegTel(ew, statH, poc);
                }
                else if (pBieg.parent == tEkran && pBieg.gameObject.activeSelf)
                    P(pBieg, 0f, doSiatki, ew, statH);
            }

            // Six equal columns with five gaps; full-size example: szer = 235 - 18 = 217, sz =
            // (217 - 30) / 6 ≈ 31.17.
            float szer = ew - 2f * poc;
            float sz = (szer - 5f * szcz) / 6f;
            P(tSiatka, poc, nadSiatka, szer, wysSiatki);

            // i2 counts only active buttons so hidden ones leave no hole; widoczne from the first
            // pass must equal this count for Miejsce to pick the right pattern.
            int i2 = 0;
            for (int i = 0; i < pGuz.Length; i++)
            {
                Guz gz = pGuz[i];
                if (gz.rt == null || !gz.rt.gameObject.activeSelf) continue;
                Miejsce(i2, widoczne, out int wiersz, out int od, out int span);
                // A button spanning three columns is 3 * 31.17 + 2 * 6 ≈ 105.5 wide and starts at
                // od * (sz + szcz).
                float w = span * sz + (span - 1) * szcz;
                P(gz.rt, od * (sz + szcz), wiersz * (wys + szcz), w, wys);
                Skala1(gz.rt);
                UlozGuzikTel(gz, w, wys);
                i2++;
            }

            // Hidden panel: the show tile is sized to its text (42 + text width + 18), lifted 8
            // when the bar below is visible, and right-aligned like the panel.
            if (telUkryty)
            {
                KrojStaly(tPokazTxt, 11.5f);
                float kk = 42f + Szer(tPokazTxt) + 18f;
                float dolUPokazu = dolnaLinia - (pasekWidac ? 8f : 0f);
                PolozAbs(kTelPokaz, W - mr - kk * kt, dolUPokazu - 40f * kt, kk, 40f, kt);
                tPokazTresc.sizeDelta = new Vector2(kk, 40f);
                rzPokaz.Pole(16f, kk - 18f, 24.347f, 0);
            }

            // The radio info line is right-aligned, 640 wide, just left of the panel, or left of a
            // 260-wide region when the panel is hidden. While the panel is shown it is centred on
            // the first grid row, whose centre lies 7.5 + nadSiatka + wys / 2 below the panel top.
            RectTransform rri = Szukaj("RadioInfo");
            if (rri != null)
            {
                float gora = telUkryty
                    ? (dolnaLinia - (pasekWidac ? 8f : 0f)) - 20f * kt
                    : dolnaLinia - hTel * kt + (7.5f + nadSiatka + wys / 2f) * kt;
                float lewa = telUkryty ? W - mr - 260f * kt : W - mr - wt * kt;
                PolozAbs(rri, lewa - OdstepKolumn - 640f * kt, gora - 11f * kt, 640f, 22f, kt);
                TMP_Text rt = rri.GetComponent<TMP_Text>();
                if (rt != null) rt.alignment = TextAlignmentOptions.Right;
            }

            // This toggle moves to rodzic and is centred between both margins with scale k rather
            // than kt; its background is added only once.
            RectTransform dd = Szukaj("DevDriveToggle");
            if (dd != null)
            {
                if (dd.parent != rodzic) dd.SetParent(rodzic, false);
                float szDd = 340f * k;
                PolozAbs(dd, ml + (W - ml - mr - szDd) / 2f, dolnaLinia - 34f * k, 340f, 26f, k);
                if (dd.Find("hnTlo") == null) TloPod(dd, "hnTlo", SekTlo, SekTlo, false);
            }
        }

        /// <summary>
        /// Maps the nr-th active button of ile onto the six-column grid. Up to three share one row:
        /// three get span 2 at columns 0, 2 and 4, two get span 3, one fills the row. Four form two
        /// rows of two, five put three on top and two wider ones below, and more go three per row.
        /// </summary>
        private static void Miejsce(int nr, int ile, out int rzad, out int start, out int span)
        {
            if (ile <= 3)
            {
                rzad = 0;
                // Max keeps ile 0 from dividing by zero.
                span = 6 / Mathf.Max(1, ile);
                start = nr * span;
                return;
            }
            if (ile == 4)
            {
                rzad = nr / 2;
                span = 3;
                start = (nr % 2) * 3;
                return;
            }
            if (ile == 5)
            {
                if (nr < 3) { rzad = 0; span = 2; start = nr * 2; }
                else { rzad = 1; span = 3; start = (nr - 3) * 3; }
                return;
            }
            rzad = nr / 3;
            span = 2;
            start = (nr % 3) * 2;
        }

        /// <summary>
        /// Rebuilds the gear block inside the screen: hides its own backgrounds and caption, builds
        /// extra parts once, puts minus and plus on either side with the digit between, and records
        /// where the digit rests for OdswiezBieg.
        /// </summary>
        private void UlozBiegTel(float ew, float hb, float pad)
        {
            foreach (string s in TloSzklane)
            {
                Transform st = pBieg.Find(s);
                if (st != null) Widac(st, false);
            }
            Transform lbl = pBieg.Find("Label");
            if (lbl != null) Widac(lbl, false);
            Transform ukr = pBieg.Find("BiegUkryj");
            if (ukr != null) Widac(ukr, false);

            // A null tPrz means the extra parts have not been built yet.
            if (tPrz == null) BudujBiegTel();

            float przW = t1
                ? (g >= 2 ? 56f : 62f)
                : 58f;
            float przH = t1 ? 54f : 56f;
            float spod = t1 ? 5f : 8f;
            float sz = t1 ? 38f : 34f;
            // Buttons are vertically centred in the block of height hb.
            float gora = (hb - przH) / 2f;

            RectTransform mn = pBieg.Find("BtnDown") as RectTransform;
            RectTransform pl = pBieg.Find("BtnUp") as RectTransform;
            if (mn != null)
            {
                P(mn, pad, gora, przW, przH);
                StylBiegGuzik(mn, "−", sz);
            }
            if (pl != null)
            {
                P(pl, ew - pad - przW, gora, przW, przH);
                StylBiegGuzik(pl, "+", sz);
            }

            // modu and mtpr bound the middle area between the buttons, keeping a gap spod from
            // each.
            float modu = pad + przW + spod;
            float mtpr = ew - pad - przW - spod;
            bool duzy = !t1;
            float krojL = t1 && g >= 2 ? 46f : 50f;
            float krojPod = !t1 ? 27f : (g >= 2 ? 25f : 30f);
            float krojZeb = !t1 ? 38f : (g >= 2 ? 35f : 42f);
            float centrum = duzy ? 23f : hb / 2f;

            TMP_Text txt = hud.gearText;
            txt.font = fLicz;
            txt.color = Lim;
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            txt.overflowMode = TextOverflowModes.Overflow;
            txt.characterSpacing = 0f;
            KrojStaly(txt, krojL);

            KrojStaly(tZ24, 13f);
            Widac(tZ24, duzy);
            Widac(tKaseta, duzy);

            // Baseline offset from the reference line scales with font size; it is stored with the
            // size so the flip animation can restore the rest position.
            float bazaNr = centrum + LiniaLicz * krojL;
            nrBaza = bazaNr;
            nrKroj = krojL;
            rzNr.ZmienZnak(0, krojPod, krojZeb, bazaNr - centrum, 0f);
            rzNr.ZmienOdstep(1, duzy ? 7f : 4f);
            rzNr.Pole(modu, mtpr, bazaNr, 1);

            if (duzy)
            {
                // The cassette is at most 156 wide and centred between the buttons.
                float szK = Mathf.Min(156f, mtpr - modu);
                P(tKaseta, (modu + mtpr - szK) / 2f, 51f, szK, 10f);
            }
            // Makes OdswiezBieg repaint the cassette for the new width without playing the flip.
            zrBieg = -1;
        }

        /// <summary>
        /// Gives a gear button a rounded Nieb background with an enlarged touch area and turns its
        /// label into a large white fixed-size glyph; JezykBez is added to a label only once.
        /// </summary>
        private void StylBiegGuzik(RectTransform przycisk, string znak, float krojZnaku)
        {
            StrefaDotyku(TloPrzycisku(przycisk, Nieb, 10f), 10f, 8f);
            Skala1(przycisk);
            Transform podpT = przycisk.Find("Label");
            TMP_Text podp = podpT != null ? podpT.GetComponent<TMP_Text>() : null;
            if (podp == null) return;
            Rozciagnij(podp.rectTransform);
            podp.font = fCzarny;
            KrojStaly(podp, krojZnaku);
            podp.alignment = TextAlignmentOptions.Capline;
            podp.color = Color.white;
            podp.enableAutoSizing = false;
            podp.characterSpacing = 0f;
            if (podp.GetComponent<JezykBez>() == null) podp.gameObject.AddComponent<JezykBez>();
            Ustaw(podp, znak);
        }

        /// <summary>
        /// Stacks icon and label centred in the button's size and tints the original Ico white.
        /// </summary>
        private void UlozGuzikTel(Guz gz, float w, float h)
        {
            // First call creates the background and finds or creates the hnZnak icon and hnPod
            // label, caching the original Txt and Ico. Later calls reapply the background in its
            // current colour, so an on-state highlight survives a relayout.
            if (gz.tlo == null)
            {
                gz.tlo = TloPrzycisku(gz.rt, TelGuzik, 10f);
                Transform tZ = gz.rt.Find("hnZnak");
                Transform tP = gz.rt.Find("hnPod");
                gz.znak = tZ != null ? tZ.GetComponent<Image>() : null;
                gz.pod = tP != null ? tP.GetComponent<TextMeshProUGUI>() : null;
                if (gz.znak == null) gz.znak = Znak(gz.rt, "hnZnak", "menu", Color.white);
                if (gz.pod == null) gz.pod = Podpis(gz.rt, "hnPod", 8.5f, C1, TextAlignmentOptions.Capline, "");
                gz.pod.characterSpacing = 5f;
                Transform tS = gz.rt.Find("Txt");
                gz.stary = tS != null ? tS.GetComponent<TMP_Text>() : null;
                Transform tIco = gz.rt.Find("Ico");
                gz.staryZnak = tIco != null ? tIco.GetComponent<Image>() : null;
            }
            else TloPrzycisku(gz.rt, gz.tlo.color, 10f);

            StrefaDotyku(gz.tlo, 2f, 2f);
            float podSz = t1 ? 8f : 8.5f;
            float ikona = 19f;
            // Top of the icon-gap-label stack; with h 46 and label 8.5 the stack is 32.5 tall, so
            // it starts at 6.75.
            float rzad = (h - (ikona + 5f + podSz)) / 2f;
            Widac(gz.pod, true);
            P(gz.pod, 3f, rzad + ikona + 5f + podSz / 2f - 7f, w - 6f, 14f);
            Kroj(gz.pod, podSz);
            P(gz.znak, (w - ikona) / 2f, rzad, ikona, ikona);
            if (gz.staryZnak != null && gz.staryZnak.gameObject.activeSelf)
            {
                P(gz.staryZnak.rectTransform, (w - ikona) / 2f, rzad, ikona, ikona);
                gz.staryZnak.color = Color.white;
            }
            if (gz.stary != null)
            {
                // Only the settings button keeps its original text visible, drawn over the icon
                // area in place of an icon.
                bool staryWidac = gz.nazwa == "SettingsBtn";
                if (gz.stary.enabled != staryWidac) gz.stary.enabled = staryWidac;
                if (staryWidac)
                {
                    gz.stary.font = fLicz;
                    gz.stary.color = Color.white;
                    gz.stary.alignment = TextAlignmentOptions.Capline;
                    gz.stary.textWrappingMode = TextWrappingModes.NoWrap;
                    gz.stary.characterSpacing = 0f;
                    gz.stary.enableAutoSizing = false;
                    KrojStaly(gz.stary, 17f);
                    P(gz.stary.rectTransform, 0f, rzad - 1f, w, ikona + 2f);
                    if (gz.stary.GetComponent<JezykBez>() == null)
                        gz.stary.gameObject.AddComponent<JezykBez>();
                }
            }
            // Clearing the cache makes OdswiezGuziki repaint icon, label and colours on its next
            // pass.
            gz.zrZnak = null;
            gz.zrPod = null;
            gz.zrOn = -1;
        }

        /// <summary>
        /// Opacity factor for the buttons: 1 normally, the HUD's own value in BezHud mode.
        /// </summary>
        private float AlfaPrzyciskow()
        {
            if (!HudV3Controller.BezHud) return 1f;
            return hud.AlfaPrzyciskowBezHud;
        }

        private void OdswiezTelefon()
        {
            if (kTel == null) return;
            float teraz = Time.unscaledTime;
            // Eases telF from telF0 toward telCel and alpha toward 1 - telCel over CzasTel, so
            // target 0 ends fully shown and 1 fully faded; the animation ends once u reaches 1.
            if (telT0 >= 0f)
            {
                float u = Mathf.Clamp01((teraz - telT0) / CzasTel);
                telF = Mathf.Lerp(telF0, telCel, Bez(0.3f, 0.8f, 0.3f, 1f, u));
                telA = Mathf.Lerp(telA0, 1f - telCel, Bez(0.25f, 0.1f, 0.25f, 1f, u));
                if (u >= 1f) telT0 = -1f;
            }
            // Horizontal offset proportional to telF over the panel width plus 40; kt is floored
            // at 0.1 for the division.
            Vector2 poz = new Vector2(telF * (wt + 40f) / Mathf.Max(0.1f, kt), 0f);
            // Values are written only past small thresholds, so an idle panel does not reassign
            // the same values every frame.
            if ((tRuch.anchoredPosition - poz).sqrMagnitude > 0.0001f) tRuch.anchoredPosition = poz;
            float alfy = AlfaPrzyciskow();
            float alfa = telA * alfy;
            if (Mathf.Abs(cgTel.alpha - alfa) > 0.001f) cgTel.alpha = alfa;
            // Input is accepted only while the panel targets the shown state and button alpha is
            // not near zero.
            bool celne = telCel == 0 && alfy > 0.01f;
            if (cgTel.blocksRaycasts != celne)
            {
                cgTel.blocksRaycasts = celne;
                cgTel.interactable = celne;
            }

            Widac(kTelPokaz, telUkryty);
            if (telUkryty)
            {
                // The tile slides up from 70 below while fading in over CzasKafla; with no
                // animation running it rests at full opacity.
                float n = pokazT0 >= 0f ? Bez(0.2f, 0.9f, 0.2f, 1f, Mathf.Clamp01((teraz - pokazT0) / CzasKafla)) : 1f;
                if (n >= 1f) pokazT0 = -1f;
                Vector2 pp = new Vector2(0f, -70f * (1f - n) / Mathf.Max(0.1f, kt));
                if ((tPokazTresc.anchoredPosition - pp).sqrMagnitude > 0.0001f) tPokazTresc.anchoredPosition = pp;
                float a2 = n * alfy;
                if (Mathf.Abs(cgTelPokaz.alpha - a2) > 0.001f) cgTelPokaz.alpha = a2;
                bool cel = alfy > 0.01f;
                if (cgTelPokaz.blocksRaycasts != cel)
                {
                    cgTelPokaz.blocksRaycasts = cel;
                    cgTelPokaz.interactable = cel;
                }
            }
            OdswiezGuziki();
            OdswiezBieg();
        }

        /// <summary>
        /// Chooses icon, caption and on-state for each active button and repaints only when one of
        /// them differs from what was last painted.
        /// </summary>
        private void OdswiezGuziki()
        {
            for (int i = 0; i < pGuz.Length; i++)
            {
                Guz gz = pGuz[i];
                if (gz.tlo == null || gz.rt == null || !gz.rt.gameObject.activeSelf) continue;
                string zn, podp;
                bool na;
                bool mamZnak = true;
                switch (gz.nazwa)
                {
                    case "MenuBtn":
                        podp = hud.NowyZnakPauzy ? "PAUZA" : "MENU";
                        na = false;
                        // The menu button draws its own icon only when the original Ico is missing
                        // or inactive.
                        mamZnak = gz.staryZnak == null || !gz.staryZnak.gameObject.activeSelf;
                        zn = mamZnak ? (hud.NowyZnakPauzy ? "pauza" : "menu") : null;
                        break;
                    case "SettingsBtn":
                        zn = null;
                        podp = "ROZMIAR";
                        na = false;
                        mamZnak = false;
                        break;
                    case "RadioBtn":
                        // The radio button counts as on when its original text has high green and
                        // low blue (g > 0.85, b < 0.3).
                        na = gz.stary != null && gz.stary.color.g > 0.85f && gz.stary.color.b < 0.3f;
                        zn = "muzyka";
                        podp = "MUZYKA";
                        break;
                    case "hnUstawienia":
                        zn = "tryb";
                        podp = "USTAWIENIA";
                        na = false;
                        break;
                    // Any other name, which among the listed buttons is FotoBtn, gets the camera
                    // icon.
                    default:
                        zn = "aparat";
                        podp = "ZDJĘCIE";
                        na = false;
                        break;
                }
                Widac(gz.znak, mamZnak && zn != null);

                // Compares against the cached values, which UlozGuzikTel clears on every layout.
                string zr = mamZnak ? zn : null;
                if (zr != gz.zrZnak || podp != gz.zrPod || (na ? 1 : 0) != gz.zrOn)
                {
                    gz.zrZnak = zr;
                    gz.zrPod = podp;
                    gz.zrOn = na ? 1 : 0;
                    if (mamZnak && zn != null) gz.znak.sprite = HudNowyIkony.Daj(zn);
                    Ustaw(gz.pod, podp);
                    Kolor(gz.tlo, na ? Nieb : TelGuzik);
                    Kolor(gz.pod, na ? Color.white : C1);
                }
            }
        }

        /// <summary>
        /// Reads the gear from the gear text, repaints the cassette on change and plays a vertical
        /// flip of the digit.
        /// </summary>
        private void OdswiezBieg()
        {
            if (pBieg == null || tPrz == null || !pBieg.gameObject.activeInHierarchy) return;
            int bieg;
            // Text that does not parse counts as gear 0, which lights no tooth.
            if (!int.TryParse(hud.gearText.text, out bieg)) bieg = 0;
            if (bieg != zrBieg)
            {
                bool pierwszy = zrBieg < 0;
                zrBieg = bieg;
                if (tKaseta != null && tKaseta.gameObject.activeSelf)
                {
                    // Tooth width chosen so 24 teeth with 2-unit gaps span the strip exactly: 24 *
                    // (z + 2) - 2 = (width - 46) + 48 - 2 = width.
                    float z = (tKaseta.rect.width - 46f) / 24f;
                    for (int i = 0; i < 24; i++)
                    {
                        bool wl = i + 1 == bieg;
                        // The active tooth is 10 tall in Lim; the others rise from 4.25 for the
                        // first to 10 for the last, all bottom-aligned at 10.
                        float wy = wl ? 10f : 4f + (i + 1) * 0.25f;
                        P(tZeby[i], i * (z + 2f), 10f - wy, z, wy);
                        Kolor(tZeby[i], wl ? Lim : Alfa(Tx, 0.26f));
                    }
                }
                // The first paint after a reset does not animate.
                if (!pierwszy && Efekty) biegZmianaT = Time.unscaledTime;
            }

            if (biegZmianaT >= 0f)
            {
                float u = Mathf.Clamp01((Time.unscaledTime - biegZmianaT) / CzasTel);
                float prog = Bez(0.2f, 0.8f, 0.2f, 1f, u);
                RectTransform txt = hud.gearText.rectTransform;
                // The digit grows from 3.5% height to full while rising from below its rest
                // position; at the start with size 50, zwis = 0.64 * 50 * 0.965 + 10 ≈ 40.9.
                float s = Mathf.Lerp(0.035f, 1f, prog);
                txt.localScale = new Vector3(1f, s, 1f);
                float kroj = nrKroj;
                float zwis = 0.64f * kroj * (1f - s) + 10f * (1f - prog);
                Vector2 lp = txt.anchoredPosition;
                float cel = -(nrBaza - kroj);
                txt.anchoredPosition = new Vector2(lp.x, cel - zwis);
                hud.gearText.alpha = Mathf.Lerp(0.2f, 1f, prog);
                // The end state is written exactly so no easing residue stays on scale, position
                // or alpha.
                if (u >= 1f)
                {
                    biegZmianaT = -1f;
                    txt.localScale = Vector3.one;
                    txt.anchoredPosition = new Vector2(lp.x, cel);
                    hud.gearText.alpha = 1f;
                }
            }
        }

        /// <summary>
        /// Cubic-bezier easing with endpoints (0,0), (1,1) and control points (x1,y1), (x2,y2). It
        /// finds t where the x curve equals u with up to eight Newton steps starting at t = u,
        /// clamping t to 0..1, then returns the y curve at t.
        /// </summary>
        private static float Bez(float x1, float y1, float x2, float y2, float u)
        {
            if (u <= 0f) return 0f;
            if (u >= 1f) return 1f;
            float t = u;
            for (int i = 0; i < 8; i++)
            {
                float blad = Krzywa(x1, x2, t) - u;
                if (Mathf.Abs(blad) < 0.0001f) break;
                float pochodna = Pochodna(x1, x2, t);
                // A near-flat slope stops the iteration rather than dividing by almost zero.
                if (Mathf.Abs(pochodna) < 0.00001f) break;
                t = Mathf.Clamp01(t - blad / pochodna);
            }
            return Krzywa(y1, y2, t);
        }

        /// <summary>
        /// One coordinate of the bezier whose first point is 0, last point 1 and inner points a and
        /// b.
        /// </summary>
        private static float Krzywa(float a, float b, float t)
        {
            float o = 1f - t;
            return 3f * o * o * t * a + 3f * o * t * t * b + t * t * t;
        }

        /// <summary>
        /// Derivative of Krzywa with respect to t, used as the Newton step's slope.
        /// </summary>
        private static float Pochodna(float a, float b, float t)
        {
            float o = 1f - t;
            return 3f * o * o * a + 6f * o * t * (b - a) + 3f * t * t * (1f - b);
        }
    }
}
