/*
 * Lays out and refreshes the right-hand column of the HUD: the panel found as MinimapPanel, an
 * optional panel found as ElevPanel below it, and the optional list container kLista. UlozPrawa
 * stacks these from the top by adding each section's height and an 8-unit gap to a running offset,
 * gora. It also resets change-tracking fields (zrStrz, zrLista, each z.styl) so the next refresh
 * restyles them. OdswiezPrawa does the recurring work: it moves an external FPS counter, updates
 * the clock once per minute, picks the grade icon from gradeText, samples the path ahead every
 * half second, and then calls OdswiezListe.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class HudNowy : MonoBehaviour
    {
        // =============================== układ

        private void UlozPrawa(int wiersze, bool zLista, bool zProfilem)
        {
            pWierszy = wiersze;
            pZLista = zLista;
            pZProfilem = zProfilem;
            float pr = G.ws;
            float gora = 0f;
            // Assigned only when the value differs, so repeated layout calls leave maxRows
            // untouched.
            if (lista != null && lista.maxRows != wiersze) lista.maxRows = wiersze;

            // The lookup is cached once it succeeds. While it fails, each layout call retries it.
            if (pMapa == null) pMapa = Szukaj("MinimapPanel");
            if (pMapa != null)
            {
                Poloz(pMapa, Rog.PrawyGorny, 0f, 0f, pr, G.mapa);
                Transform bgM = pMapa.Find("Bg");
                if (bgM != null) Widac(bgM, false);
                // The strip is created on the first layout only. Later calls just reposition it.
                if (pMapaPas == null) pMapaPas = Prosty(pMapa, "hnPas", Lim);
                P(pMapaPas, 0f, 0f, pr, 3f);

                RectTransform zMaska = pMapa.Find("MapMask") as RectTransform;
                if (zMaska != null)
                {
                    zMaska.anchorMin = Vector2.zero;
                    zMaska.anchorMax = Vector2.one;
                    zMaska.pivot = new Vector2(.5f, .5f);
                    zMaska.offsetMin = Vector2.zero;
                    // The mask stops 3 units short of the top edge. This matches the 3-unit strip
                    // height above and the extra 3 units the compass is pushed down.
                    zMaska.offsetMax = new Vector2(0f, -3f);
                    float m0 = (g <= 1 ? 10f : 8f);
                    RectTransform so = zMaska.Find("ZoomOut") as RectTransform;
                    RectTransform si = zMaska.Find("ZoomIn") as RectTransform;
                    RectTransform sz = zMaska.Find("ZoomLbl") as RectTransform;
                    // The zoom label shows only when g is 0 or 1. In that case m0 is 10, so minus
                    // sits at x 10, the label at 44 and plus at 44 + 38 = 82. Otherwise m0 is 8
                    // and plus moves left to 42, next to minus.
                    bool pokazZoom = g <= 1;
                    if (so != null) { DolLewy(so, m0, m0, 30f, OWierszH); StylZoom(so, "−"); }
                    if (sz != null)
                    {
                        Widac(sz, pokazZoom);
                        DolLewy(sz, m0 + 30f + 4f, m0, 34f, OWierszH);
                        TMP_Text tl = sz.GetComponent<TMP_Text>();
                        if (tl != null)
                        {
                            tl.font = fPod;
                            KrojStaly(tl, 11f);
                            tl.alignment = TextAlignmentOptions.Capline;
                            tl.color = Tx;
                            tl.textWrappingMode = TextWrappingModes.NoWrap;
                        }
                    }
                    if (si != null) { DolLewy(si, m0 + 30f + 4f + (pokazZoom ? 38f : 0f), m0, 30f, OWierszH); StylZoom(si, "+"); }
                }
                RectTransform comp = pMapa.Find("Compass") as RectTransform;
                if (comp != null)
                {
                    // The compass is pinned to the top-right corner: 30 units square with a 10
                    // margin when g is at most 1, else 26 with 8.
                    float cmp = g <= 1 ? 30f : 26f;
                    float m = g <= 1 ? 10f : 8f;
                    comp.anchorMin = comp.anchorMax = comp.pivot = new Vector2(1f, 1f);
                    comp.anchoredPosition = new Vector2(-m, -m - 3f);
                    comp.sizeDelta = new Vector2(cmp, cmp);
                }
                UlozZegar(pr);

                // The frame is recomputed only when the stored size drifts by more than half a
                // unit. Unchanged layouts therefore skip NPrzeliczKadr.
                if (mapa != null && (Mathf.Abs(mapaW - pr) > 0.5f || Mathf.Abs(mapaH - G.mapa) > 0.5f))
                {
                    mapaW = pr;
                    mapaH = G.mapa;
                    mapa.NPrzeliczKadr();
                }
            }
            // The offset advances by the map height even when the panel is missing, so the
            // sections below keep their positions.
            gora += G.mapa;

            if (pProfil == null) pProfil = Szukaj("ElevPanel");
            float wp = WysProfilu();
            // A hidden profile panel is set aside and adds nothing to gora, so the list moves up
            // into its place.
            if (pProfil != null && !zProfilem) Odstaw(pProfil);
            else if (pProfil != null)
            {
                gora += 8f;
                Poloz(pProfil, Rog.PrawyGorny, 0f, gora, pr, wp);
                Transform bgP = pProfil.Find("Bg");
                if (bgP != null) Widac(bgP, false);
                Transform stP = pProfil.Find("Stripes");
                if (stP != null) Widac(stP, false);
                // The background, captions and lookahead number are created together, keyed on
                // pProfilTlo. Later calls only reposition them.
                if (pProfilTlo == null)
                {
                    pProfilTlo = TloProste(pProfil, "hnTlo", PanA, PanB, false);
                    pNachPod = Podpis(pProfil, "hnNachPod", 9.5f, C1, TextAlignmentOptions.CaplineLeft, "NACHYLENIE");
                    pDalejPod = Podpis(pProfil, "hnDalejPod", 9f, C1, TextAlignmentOptions.CaplineRight, "ZA 300 M");
                    pDalej = Liczba(pProfil, "hnDalej", 15f, Color.white, TextAlignmentOptions.CaplineRight);
                }
                RectTransform gi = pProfil.Find("GradeIco") as RectTransform;
                pStrz = gi != null ? gi.GetComponent<Image>() : null;
                TMP_Text gt = hud.gradeText;
                RectTransform dane = pProfil.Find("Profile") as RectTransform;

                // When g is 0 the full layout shows the captions, lookahead value, profile data
                // and axis labels. The other branches hide them.
                bool spinFocus = g == 0;
                Widac(pNachPod, spinFocus); Widac(pDalejPod, spinFocus); Widac(pDalej, spinFocus);

                if (gt != null)
                {
                    gt.font = fLicz;
                    gt.textWrappingMode = TextWrappingModes.NoWrap;
                    gt.overflowMode = TextOverflowModes.Overflow;
                    KrojStaly(gt, g == 1 ? 32f : 30f);
                    gt.alignment = TextAlignmentOptions.BaselineLeft;
                    if (gt.GetComponent<JezykBez>() == null)
                        gt.gameObject.AddComponent<JezykBez>();
                }
                float liczStr = g == 1 ? 32f : 30f;

                if (spinFocus)
                {
                    if (gi != null) P(gi, OWierszH, 11.25f, 30f, 38f);
                    P(pNachPod, 67f, 9f, 150f, 10f);
                    // The grade text box is twice the font size tall and is shifted down by one
                    // size. With liczStr 30 that gives y 17.25 and height 60.
                    if (gt != null) P(gt.rectTransform, 67f, 47.25f - liczStr, 160f, liczStr * 2f);
                    P(pDalejPod, pr - 20f - 110f, 10f, 110f, 11f);
                    P(pDalej, pr - 20f - 110f, 23f, 110f, 17f);
                    if (dane != null) { Widac(dane, true); P(dane, 16f, 54f, pr - 40f, 32f); }
                }
                else if (g == 1)
                {
                    if (gi != null) P(gi, 26f, 19f, 30f, 38f);
                    if (gt != null) P(gt.rectTransform, 65f, wp / 2f + LiniaLicz * liczStr - liczStr, 150f, liczStr * 2f);
                    if (dane != null) { Widac(dane, true); P(dane, pr - 26f - 112f, 22f, 112f, 32f); }
                }
                else
                {
                    // When g is 2 or more, the icon and number are centred as one group. With
                    // liczStr 30 the group is 39 + 78 = 117 wide and starts at (pr − 117) / 2.
                    float srWz = 39f + liczStr * 2.6f;
                    float srS = (pr - srWz) / 2f;
                    if (gi != null) P(gi, srS, (wp - 34f) / 2f, 30f, 34f);
                    if (gt != null) P(gt.rectTransform, srS + 39f, wp / 2f + LiniaLicz * liczStr - liczStr, liczStr * 3f, liczStr * 2f);
                    if (dane != null) Widac(dane, false);
                }

                Transform mt = dane != null ? dane.Find("MetaWydarzenia") : null;
                RectTransform mtx = mt != null ? mt.Find("Napis") as RectTransform : null;
                if (mtx != null)
                {
                    mtx.anchorMin = mtx.anchorMax = new Vector2(.5f, 1f);
                    mtx.pivot = new Vector2(1f, 1f);
                    mtx.anchoredPosition = new Vector2(-4f, 1f);
                    mtx.sizeDelta = new Vector2(60f, 11f);
                    TMP_Text mtt = mtx.GetComponent<TMP_Text>();
                    if (mtt != null)
                    {
                        mtt.font = fPod;
                        KrojStaly(mtt, 8.5f);
                        mtt.alignment = TextAlignmentOptions.CaplineRight;
                        mtt.textWrappingMode = TextWrappingModes.NoWrap;
                    }
                }

                // The labels Ax0 to Ax4 sit at quarters of pr − 38, starting at x 10. The first is
                // left-aligned at its point, the last ends at its point, and the middle ones are
                // centred. For pr 300, Ax2 has cx 141 and is placed at 141 − 32 = 109.
                for (int ax = 0; ax < 5; ax++)
                {
                    RectTransform axr = pProfil.Find("Ax" + ax) as RectTransform;
                    if (axr == null) continue;
                    Widac(axr, spinFocus);
                    if (!spinFocus) continue;
                    float prw = pr - 38f, pasW = 64f;
                    float cx = 10f + prw * ax / 4f;
                    float korL = ax == 0 ? 0f : (ax == 4 ? pasW : pasW / 2f);
                    P(axr, cx - korL, wp - 5f - 11f, pasW, 11f);
                    TMP_Text axt = axr.GetComponent<TMP_Text>();
                    if (axt != null)
                    {
                        axt.font = fTekst;
                        KrojStaly(axt, 9.5f);
                        axt.color = C2;
                        axt.textWrappingMode = TextWrappingModes.NoWrap;
                        axt.alignment = ax == 0 ? TextAlignmentOptions.CaplineLeft
                            : ax == 4 ? TextAlignmentOptions.CaplineRight : TextAlignmentOptions.Capline;
                    }
                }
                // The value -9 lies outside -1..1, so the next OdswiezPrawa always reapplies the
                // grade icon's sprite and rotation.
                zrStrz = -9;
                gora += wp;
            }

            Widac(kLista, zLista);
            if (zLista)
            {
                gora += 8f;
                // This is a local flag that shadows the mapa field used earlier. It is true when g
                // is 0 or 1, which adds a header row above the list.
                bool mapa = g <= 1;
                // The shown rows are the smaller of wiersze and rezerwa, kept between 1 and
                // wiersze. For example, wiersze 6 with rezerwa 0 shows 1 row.
                int widoczneWiersze = Mathf.Clamp(Mathf.Min(wiersze, rezerwa), 1, wiersze);
                pListaY0 = mapa ? OWierszH + 1f : 0f;
                // Each row takes 37 units, and 3 is trimmed from the final gap. Four rows under a
                // header give OdstepKolumn-independent height OWierszH + 1 + 148 − 3.
                float wl = pListaY0 + widoczneWiersze * 37f - 3f;
                Poloz(kLista, Rog.PrawyGorny, 0f, gora, pr, wl);
                Widac(pListaGl, mapa);
                if (mapa)
                {
                    P(pListaGl, 0f, 0f, pr, 26f);
                    P(pListaZnak, OdstepKolumn, 10f, 16f, 6f);
                    float pKol = pr - 14f;
                    // The pGlCda header shows only when g is 0 and bieg is false. The pGlKm header
                    // needs g to be 0.
                    bool pkTylko = g == 0 && !bieg;
                    Widac(pGlCda, pkTylko);  Widac(pGlKm, g == 0);
                    if (g == 0)
                    {
                        // Header columns are laid right to left from pKol, and the title fills
                        // what is left after x 36. With pr 300, pKol is 286 and the title width is
                        // 286 − 240 = 46.
                        P(pGlKm, pKol - 40f, 0f, 40f, 26f);
                        P(pGlOdst, pKol - 106f, 0f, 66f, 26f);
                        P(pGlCda, pKol - 150f, 0f, 44f, 26f);
                        P(pGlWkg, pKol - 200f, 0f, 50f, 26f);
                        P(pListaTyt, 36f, 0f, pKol - 200f - 40f, 26f);
                    }
                    else
                    {
                        P(pGlOdst, pKol - 70f, 0f, 70f, 26f);
                        P(pGlWkg, pKol - 124f, 0f, 54f, 26f);
                        P(pListaTyt, 36f, 0f, pKol - 124f - 40f, 26f);
                    }
                    Ustaw(pGlWkg, bieg ? "TEMPO" : "W/KG");
                }
                // Both sentinels mark the list rows as unstyled, so the next refresh redraws them.
                zrLista = -1;
                foreach (Zaw z in pZaw) z.styl = -1;
            }
        }

        // =============================== zegar

        private void UlozZegar(float ws)
        {
            // The clock pill and its text are built once. Setting zrMinuta to -1 forces the text
            // to be written on the next refresh.
            if (pZegar == null)
            {
                pZegar = Skos(pMapa, "hnZegar", Alfa(Color.black, 0.58f));
                pZegarTxt = Napis(pZegar.transform, "hnZegarTxt", fTekst, 14f, Color.white, TextAlignmentOptions.Capline, Cy("00:00"));
                pZegarTxt.gameObject.AddComponent<JezykBez>();
                pZegarTxt.fontStyle = FontStyles.Bold;
                pZegarTxt.characterSpacing = 4f;
                zrMinuta = -1;
            }
            // The pill is moved to the last sibling so it draws above the map's other children.
            // The check avoids reordering it on every layout.
            if (pZegar.transform.GetSiblingIndex() != pZegar.transform.parent.childCount - 1)
                pZegar.transform.SetAsLastSibling();
            bool mal = g >= 2;
            float liczStr = mal ? 13f : 14f;
            float wys = mal ? 24f : 26f;
            float odstep = mal ? 11f : 13f;
            float dol = 3f + (mal ? 9f : OdstepKolumn);
            pZegar.Zaokraglij(wys / 2f, 1f, Alfa(Color.white, .10f));
            KrojStaly(pZegarTxt, liczStr);
            // The width is the measured text width rounded up, plus padding on both sides. Text
            // 40.3 wide with odstep 13 gives 41 + 26 = 67, placed at (ws − 67) / 2.
            float sz = Mathf.Ceil(Szer(pZegarTxt)) + 2f * odstep;
            P(pZegar, (ws - sz) / 2f, dol, sz, wys);
            P(pZegarTxt, 0f, 0f, sz, wys);
        }

        // =============================== narzędzia

        private static void DolLewy(RectTransform rt, float x, float y, float w, float h)
        {
            // Anchors and pivot all sit at the parent's bottom-left corner, so x and y are offsets
            // from that corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            if (rt.localScale != Vector3.one) rt.localScale = Vector3.one;
        }

        private void StrefaDotyku(HudNowySkos tlo, float bok, float pion)
        {
            if (tlo == null) return;
            // Negative raycast padding enlarges the clickable area beyond the drawn shape by bok
            // sideways and pion vertically. When format is 0 the padding stays at zero.
            Vector4 za = format == 0 ? Vector4.zero : new Vector4(-bok, -pion, -bok, -pion);
            if (tlo.raycastPadding != za) tlo.raycastPadding = za;
        }
        private void StylZoom(RectTransform przycisk, string znak)
        {
            // The zoom background gets corner radius 3, and its hit area reaches 10 units sideways
            // and 14 vertically beyond it.
            StrefaDotyku(TloPrzycisku(przycisk, AlfaKafla(G9, .86f), 3f), 10f, 14f);
            Transform gt = przycisk.Find("G");
            TMP_Text ztxt = gt != null ? gt.GetComponent<TMP_Text>() : null;
            if (ztxt == null) return;
            Rozciagnij(ztxt.rectTransform);
            ztxt.font = fCzarny;
            KrojStaly(ztxt, 19f);
            ztxt.alignment = TextAlignmentOptions.Capline;
            ztxt.color = Color.white;
            // The marker component is added only once, even though layout runs many times.
            if (ztxt.GetComponent<JezykBez>() == null) ztxt.gameObject.AddComponent<JezykBez>();
            Ustaw(ztxt, znak);
        }
        private HudNowySkos TloPrzycisku(RectTransform przycisk, Color kolor, float promien = -1f)
        {
            // Finding the existing hnTlo child makes this repeatable. Only the first call creates
            // the background, wires the Button tint to it and hides Glow, Edge and Hairline.
            Transform s = przycisk.Find("hnTlo");
            HudNowySkos tlo;
            if (s == null)
            {
                tlo = Skos(przycisk, "hnTlo", kolor);
                Rozciagnij((RectTransform)tlo.transform);
                tlo.transform.SetAsFirstSibling();
                tlo.raycastTarget = true;
                Button b = przycisk.GetComponent<Button>();
                if (b != null) { b.targetGraphic = tlo; b.transition = Selectable.Transition.ColorTint; b.colors = KoloryGuzika(); }
                foreach (string nm in new[] { "Glow", "Edge", "Hairline" })
                {
                    Transform muzg = przycisk.Find(nm);
                    if (muzg != null) Widac(muzg, false);
                }
            }
            else
            {
                tlo = s.GetComponent<HudNowySkos>();
            }
            // The button's own Image is switched off so only the hnTlo background is drawn.
            Image img = przycisk.GetComponent<Image>();
            if (img != null && img.enabled) img.enabled = false;
            if (tlo != null)
            {
                Kolor(tlo, kolor);
                // A negative radius, which is the default, leaves the existing rounding unchanged.
                if (promien >= 0f) tlo.Zaokraglij(promien, 0f, null);
            }
            return tlo;
        }

        private void UlozLicznikFps()
        {
            if (licznikFps == null)
            {
                // While the counter has not been found, the scene search runs at most once every 2
                // seconds of unscaled time.
                if (Time.unscaledTime < nastLicznik) return;
                nastLicznik = Time.unscaledTime + 2f;
                MainMenuController atr = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
                if (atr == null || atr.fpsCounter == null) return;
                licznikFps = atr.fpsCounter.rectTransform;
            }
            // Nothing moves while the map is missing, while the counter is inactive, or when the
            // counter is already inside this HUD.
            if (pMapa == null || !licznikFps.gameObject.activeInHierarchy
                || licznikFps.IsChildOf(transform)) return;
            if (HudV3Controller.BezHud)
            {
                OddajLicznikFps();
                return;
            }
            // The counter's original pivot and position are saved only on the first move.
            // OddajLicznikFps restores that first state, not some later one.
            if (!licznikRuszony)
            {
                licznikRuszony = true;
                licznikPoz = licznikFps.anchoredPosition;
                licznikPivot = licznikFps.pivot;
            }
            pMapa.GetWorldCorners(rogi); // [0]LD [1]LG [2]PG [3]PD
            float s = pMapa.lossyScale.x;
            // Offsets are multiplied by the map's world scale, so OdstepKolumn right and 11 down
            // stay in layout units below the top-left corner.
            Vector3 poz = rogi[1] + new Vector3(OdstepKolumn * s, -11f * s, 0f);
            Vector2 left = new Vector2(0f, 1f);
            if (licznikFps.pivot != left) licznikFps.pivot = left;
            // The counter is moved only when it is more than 0.5 world units (squared distance
            // 0.25) away from the target.
            if ((licznikFps.position - poz).sqrMagnitude > 0.25f) licznikFps.position = poz;
        }
        // licznik wraca na swoje miejsce, gdy kładka jest schowana
        private void OddajLicznikFps()
        {
            // Without a saved position there is nothing to restore, so the counter stays where it
            // is.
            if (licznikFps == null || !licznikRuszony) return;
            licznikRuszony = false;
            licznikFps.pivot = licznikPivot;
            licznikFps.anchoredPosition = licznikPoz;
        }

        // =============================== odświeżanie

        private void OdswiezPrawa()
        {
            UlozLicznikFps();
            if (pZegarTxt != null)
            {
                System.DateTime cz = System.DateTime.Now;
                // The minute of the day (0 to 1439) is the change key, so the clock text is
                // rebuilt once per minute.
                int min = cz.Hour * 60 + cz.Minute;
                if (min != zrMinuta) { zrMinuta = min; Ustaw(pZegarTxt, Cy(cz.Hour.ToString("00") + ":" + cz.Minute.ToString("00"))); }
            }
            TMP_Text gt = hud.gradeText;
            if (pStrz != null && gt != null)
            {
                string s = gt.text ?? "";
                // The text is parsed only when it changes: % is removed and a comma becomes a dot
                // before the invariant parse. If parsing fails, zrNachV becomes 0 and the flat
                // icon is shown.
                if (s != zrNachTxt) { zrNachTxt = s; float.TryParse(s.Replace('%', ' ').Replace(',', '.').Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out zrNachV); }
                float wy = zrNachV;
                // Values above 1 give an upward icon, values below -1 give a downward one, and
                // anything else is flat. For example, "-3,5%" parses to -3.5, which gives -1 and
                // shows the chevrons rotated 180 degrees.
                int st = wy > 1f ? 1 : (wy < -1f ? -1 : 0);
                if (st != zrStrz)
                {
                    zrStrz = st;
                    pStrz.sprite = HudNowyIkony.Daj(st == 0 ? "plasko" : "szewrony");
                    pStrz.preserveAspect = true;
                    UstawPivotSrodek(pStrz.rectTransform);
                    pStrz.transform.localRotation = Quaternion.Euler(0f, 0f, st < 0 ? 180f : 0f);
                }
                if (pStrz.color != gt.color) pStrz.color = gt.color;
            }
            // The lookahead runs at most every 0.5 seconds of unscaled time, and only while its
            // label is visible.
            if (pDalej != null && pDalej.gameObject.activeInHierarchy && Time.unscaledTime >= nastDalej)
            {
                nastDalej = Time.unscaledTime + 0.5f;
                float pat = 0f;
                RoadPath p = hud.path;
                RiderController jz = hud.rider;
                // Paths of 400 length or less leave the lookahead at 0.
                if (p != null && jz != null && p.TotalLength > 400f)
                {
                    // On a path that does not loop, d is capped at TotalLength − 311, so the
                    // farthest sample (d + 310) stays inside the path.
                    float d = jz.VisualDistance; if (!p.loop) d = Mathf.Min(d, p.TotalLength - 311f);
                    // The slope is the height change between 290 and 310 units ahead, divided by
                    // 20 and given as a percent. A rise of 1 gives 5%.
                    pat = (p.SamplePos(d + 310f).y - p.SamplePos(d + 290f).y) / 20f * 100f;
                }
                Ustaw(pDalej, Cy(L(pat, "0.0")) + " %");
                // The colour steps up at -1, 2, 5, 8 and 12, with Czer for 12 and above. For
                // example, 5.0 falls in the Zolty band.
                Kolor(pDalej, pat < -1f ? Hex(0x4D8BFF) : pat < 2f ? Tx
                    : pat < 5f ? Lim : pat < 8f ? Zolty : pat < 12f ? Hex(0xF97316) : Czer);
            }
            // The list is refreshed last, after the column's other elements have been updated.
            OdswiezListe();
        }
    }
}
