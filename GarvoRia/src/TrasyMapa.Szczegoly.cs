/*
 * Builds and refreshes the route details on the map screen: a collapsed strip with a cover image,
 * a name, facts and a go button, and an expandable sheet that holds one detail block. Pasek and
 * Arkusz create the widgets and keep them in fields. Wypelnij pushes the selected position into
 * the strip and the block, sets layout flags, then calls UlozBlok and, if the sheet is open,
 * UlozArkusz. OdswiezStan repaints button and list-row states from download status and re-lays out
 * the block when the status line or the rankings button appears or disappears. UstawArkusz keeps
 * either the strip or the sheet visible, never both.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GarvoRia.Core;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        /// <summary>
        /// Creates the collapsed strip and stores its widgets (pasekRt, pasekFoto, pasekLogo,
        /// pasekCta, pasekNazwa, pasekFakty) for Wypelnij and OdswiezStan. Left to right it holds
        /// the cover frame, a text column and the CTA button on the right edge. Tapping the cover
        /// or the underlined details link calls UstawArkusz(true).
        /// </summary>
        private void Pasek(RectTransform rodzic, float x, float y, float w, float h, float padBok, float fotoW, float jedzW, int linieNazwy)
        {
            UiSlantRect pasekBg = EventUi.Card(rodzic, "Pasek", PasekTlo, cutOverride: 0);
            pasekRt = pasekBg.rectTransform;
            // Na tile-panelu (rodzic==frame) pasek rośnie o dolny zapas
            EventUi.TopLeft(pasekRt, x, y, w, h + (rodzic == frame ? dolnyZapas : 0f));
            Graphic linia = EventUi.Fill(pasekRt, "Linia", new Color(1f, 1f, 1f, 0.24f), false);
            linia.rectTransform.anchorMin = new Vector2(0f, 1f);
            linia.rectTransform.anchorMax = new Vector2(1f, 1f);
            linia.rectTransform.pivot = new Vector2(0.5f, 1f);
            linia.rectTransform.sizeDelta = new Vector2(0f, 1f);
            linia.rectTransform.anchoredPosition = Vector2.zero;
            // The side padding is never below 12. Otherwise it follows padBok plus 14.
            float pad = Mathf.Max(12f, padBok + 14f);
            float e = krotki && linieNazwy == 1 ? 12f : 14f;
            // The photo keeps 16:9. Its height is the smaller of the inner strip height and the
            // 16:9 height of the requested width, and the width is then recomputed from that
            // height. Example: h=100, e=14, fotoW=160 gives jh=min(72, 90)=72 and fotoW=128.
            float jh = Mathf.Min(h - 2f * e, Mathf.Round(fotoW * 9 / 16));
            fotoW = Mathf.Round(jh * 16 / 9);
            RectTransform foto = EventUi.Rect("Foto", pasekRt);
            EventUi.TopLeft(foto, pad, (h - jh) * 0.5f, fotoW, jh);
            pasekFoto = foto.gameObject.AddComponent<RawImage>();
            pasekFoto.color = Color.white;
            pasekFoto.raycastTarget = true;
            Button fotoBtn = foto.gameObject.AddComponent<Button>();
            fotoBtn.targetGraphic = pasekFoto;
            // No colour transition and no navigation mode, so the cover works only as a click
            // target. It never takes keyboard or controller focus.
            fotoBtn.transition = Selectable.Transition.None;
            fotoBtn.onClick.AddListener(() => UstawArkusz(true));
            Navigation fotoNav = fotoBtn.navigation;
            fotoNav.mode = Navigation.Mode.None;
            fotoBtn.navigation = fotoNav;
            // logo marki na kadrze; ukryte, dopóki trasa nie ma logo
            UiSlantRect logoBg = EventUi.Card(foto, "Logo", LogoTlo, cutOverride: 0, outline: false);
            pasekLogoBox = logoBg.rectTransform;
            pasekLogo = EventUi.Rect("Znak", pasekLogoBox).gameObject.AddComponent<Image>();
            pasekLogo.preserveAspect = true;
            pasekLogo.raycastTarget = false;
            // Stays hidden until Wypelnij receives a route with a logo.
            pasekLogoBox.gameObject.SetActive(false);
            // The CTA height is capped by the inner strip height: 72 on touch or short layouts, 56
            // otherwise.
            float ch = Mathf.Min(h - 2f * e, dotyk || krotki ? 72f : 56f);
            pasekCta = new Cta();
            NowyCta(pasekCta, pasekRt, fontSize: dotyk || krotki ? 21f : 18f);
            // Anchored top-right, inset by pad, and centred vertically by offsetting (h-ch)/2 down
            // from the top.
            EventUi.Place(pasekCta.btn.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-pad, -(h - ch) * 0.5f), new Vector2(jedzW, ch));
            float textX = pad + fotoW + 16f;
            // The text column is whatever remains between the photo and the button, with a 16 gap
            // on each side.
            float textW = w - textX - jedzW - pad - 16f;
            float fNazwa = dotyk || krotki ? 19f : 17f;
            float fMeta = dotyk || krotki ? 18f : 16f;
            float fAction = dotyk || krotki ? 14.5f : 12f;
            bool jednaNazwa = linieNazwy <= 1;
            // A single-line name reserves 1.5 line heights so that auto-sizing has room. A
            // multi-line name reserves exactly linieNazwy lines. Example: fNazwa=17 on one line
            // gives 17*1.22*1.5≈31.1.
            float nazwaH = jednaNazwa ? fNazwa * 1.22f * 1.5f : fNazwa * 1.22f * linieNazwy;
            float linia2H = fMeta * 1.3f;
            float actionH = fAction * 1.9f;
            // Nazwa, fakty i akcja tworzą jeden blok wyśrodkowany pionowo w pasku
            float blockTop = Mathf.Max(4f, (h - (nazwaH + 3f + linia2H + actionH)) * 0.5f);
            pasekNazwa = EventUi.Ellipsis(EventUi.Text(pasekRt, "Nazwa", "", fNazwa, HudSkin.TextHi, UiRuntimeFonts.Display,
                jednaNazwa ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.TopLeft, true));
            pasekNazwa.lineSpacing = -8f;
            pasekNazwa.maxVisibleLines = 2;
            if (jednaNazwa)
            {
                // Only a single-line name auto-sizes, and it may shrink to 70% of the base size to
                // fit.
                pasekNazwa.enableAutoSizing = true;
                pasekNazwa.fontSizeMax = fNazwa;
                pasekNazwa.fontSizeMin = fNazwa * 0.7f;
            }
            EventUi.TopLeft(pasekNazwa.rectTransform, textX, blockTop, textW, nazwaH + 2f);
            pasekFakty = EventUi.Text(pasekRt, "Fakty", "", fMeta, HudSkin.Lime, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft, false);
            EventUi.TopLeft(pasekFakty.rectTransform, textX, blockTop + nazwaH + 3f, textW, linia2H + 2f);
            Button tapelista = EventUi.Button(pasekRt, "Szczegoly", "<u>SZCZEGÓŁY TRASY</u>", EventUi.BtnStyle.Flat, () => UstawArkusz(true), out TMP_Text tapT, fAction, 0f);
            tapT.alignment = TextAlignmentOptions.Left;
            EventUi.Stretch(tapT.rectTransform, 0f, 0f, 0f, 0f);
            // The link width is the measured width of the label plus 16. It is clamped to textW so
            // it cannot run under the CTA.
            float tapW = tapT.GetPreferredValues("SZCZEGÓŁY TRASY", 600f, actionH).x + 16f;
            EventUi.TopLeft(tapelista.transform as RectTransform, textX, blockTop + nazwaH + 3f + linia2H, Mathf.Min(textW, tapW), actionH);
        }

        /// <summary>
        /// Creates the sheet and its foldable detail block (karta), then hides them. It stores x,
        /// w, maxH and caly, because UlozArkusz re-positions the sheet every time it opens or its
        /// content changes. On the tile panel in a non-short layout the block is inset by 36.
        /// Otherwise the inset is pad.
        /// </summary>
        private void Arkusz(RectTransform rodzic, float x, float yGora, float w, float maxH, bool caly, bool szeroki, float fotoW)
        {
            UiSlantRect arkuszBg = EventUi.Card(rodzic, "Arkusz", ArkuszTlo, cutOverride: 0);
            arkuszRt = arkuszBg.rectTransform;
            Graphic linia = EventUi.Fill(arkuszRt, "Linia", new Color(1f, 1f, 1f, 0.24f), false);
            linia.rectTransform.anchorMin = new Vector2(0f, 1f);
            linia.rectTransform.anchorMax = new Vector2(1f, 1f);
            linia.rectTransform.pivot = new Vector2(0.5f, 1f);
            linia.rectTransform.sizeDelta = new Vector2(0f, 1f);
            linia.rectTransform.anchoredPosition = Vector2.zero;
            float pad = krotki ? 14f : 20f;
            float tileInset = (rodzic == frame && !krotki) ? 36f : pad;
            // NowyBlok gets the inner width, and this inset is later read back by UlozArkusz from
            // karta.rt.anchoredPosition.x.
            karta = NowyBlok(arkuszRt, "Karta", w - 2f * tileInset, szeroki, zwijany: true);
            karta.fotoW = fotoW;
            arkuszX = x;
            arkuszW = w;
            arkuszMaxH = maxH;
            arkuszCaly = caly;
            // Tile-panel: arkusz sięga spodu panelu
            arkuszDol = rodzic == frame ? dolnyZapas : 0f;
            // UlozBlok never makes the block taller than this. Content beyond it scrolls.
            karta.maxH = maxH - 2f * tileInset;
            EventUi.TopLeft(karta.rt, tileInset, tileInset, w - 2f * tileInset, karta.maxH);
            // The sheet stays hidden until UstawArkusz(true) is called.
            arkuszRt.gameObject.SetActive(false);
        }

        private void UstawArkusz(bool on)
        {
            // The sheet can only count as open when it was actually built. A call before Arkusz
            // leaves arkusz false and changes nothing else.
            arkusz = on && arkuszRt != null;
            if (arkuszRt == null) return;
            arkuszRt.gameObject.SetActive(arkusz);
            if (pasekRt != null) pasekRt.gameObject.SetActive(!arkusz);
            if (arkusz)
            {
                // Moving the sheet to the end of its parent draws it over its siblings. It is then
                // sized to the current block.
                arkuszRt.SetAsLastSibling();
                UlozArkusz();
            }
        }

        /// <summary>
        /// Sizes the sheet to its block. With arkuszCaly it always takes the full arkuszMaxH.
        /// Otherwise it takes the block height plus the inset above and below, capped at
        /// arkuszMaxH.
        /// </summary>
        private void UlozArkusz()
        {
            if (arkuszRt == null || karta == null) return;
            var sheetParent = (RectTransform)arkuszRt.parent;
            // The inset is recovered from the block's left offset, which Arkusz set equal to the
            // top inset.
            float inset = karta.rt.anchoredPosition.x;
            float hPotrzebna = arkuszCaly ? arkuszMaxH : Mathf.Min(arkuszMaxH, karta.rt.sizeDelta.y + 2f * inset);
            float panelH = sheetParent.rect.height;
            // The top offset is panel height minus needed height, so the needed part ends at the
            // panel's bottom edge, and arkuszDol adds extra height past it on the tile panel.
            // Example: panel 800, block 400, inset 20 gives height 440 at y=360.
            EventUi.TopLeft(arkuszRt, arkuszX, panelH - hPotrzebna, arkuszW, hPotrzebna + arkuszDol);
        }

        /// <summary>
        /// Fills the strip and the block from a position. A null position, or one without a route,
        /// shows a prompt in the strip, clears the facts, hides the CTA, and hides the block's
        /// content and bottom area. After the fields are written it stores flags for UlozBlok, lays
        /// out the block and re-sizes the sheet if it is open.
        /// </summary>
        private void Wypelnij(Poz p)
        {
            RouteEntry r = p?.e;
            Texture okladka = r != null ? KadryBiegu.Kadr(r) : null;
            // pasek (zwinięty stan) dostaje to samo co karta w arkuszu
            if (pasekRt != null)
            {
                pasekNazwa.text = r != null ? p.tytul : "Wybierz trasę z listy albo punkt na mapie.";
                pasekFakty.text = r != null ? RouteEntry.Km(r.km) + " <size=75%><color=#8B97B4>km</color></size>    ↑ " +
                                       Mathf.RoundToInt(r.elevM) + " <size=75%><color=#8B97B4>m</color></size>" : "";
                pasekFoto.texture = okladka;
                pasekFoto.enabled = okladka != null;
                Rect fotoRect = pasekFoto.rectTransform.rect;
                if (okladka != null)
                    pasekFoto.uvRect = RouteEntry.CoverUv(okladka, fotoRect.height > 1f ? fotoRect.width / fotoRect.height : 16f / 9f);
                // bez kadru logo leży na środku ramki; z kadrem — małe w lewym dolnym rogu
                Sprite pasekLogoS = p?.logo;
                // SetActive is called only when the visibility actually changes.
                if (pasekLogoBox.gameObject.activeSelf != (pasekLogoS != null))
                    pasekLogoBox.gameObject.SetActive(pasekLogoS != null);
                if (pasekLogoS != null)
                {
                    bool noPhoto = okladka == null;
                    // The logo fits by height first, then shrinks to the width limit while keeping
                    // its aspect. Example: no photo, frame 128x72, sprite aspect 2 gives maxW=114
                    // and maxH=58. Then lw=116 exceeds the limit, so it becomes 114x57, and the
                    // backing box is 124x65.
                    float aspect = pasekLogoS.rect.height > 0 ? pasekLogoS.rect.width / pasekLogoS.rect.height : 1f;
                    float maxW = noPhoto ? fotoRect.width - 14f : fotoRect.width * 0.62f;
                    float maxH = noPhoto ? fotoRect.height - 14f : Mathf.Min(fotoRect.height * 0.36f, 34f);
                    float lw = maxH * aspect;
                    float lh = maxH;
                    if (lw > maxW) { lw = maxW; lh = lw / aspect; }
                    pasekLogo.sprite = pasekLogoS;
                    Vector2 anchor = noPhoto ? new Vector2(0.5f, 0.5f) : Vector2.zero;
                    EventUi.Place(pasekLogoBox, anchor, anchor, noPhoto ? Vector2.zero : new Vector2(4f, 4f), new Vector2(lw + 10f, lh + 8f));
                    EventUi.Place(pasekLogo.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(lw, lh));
                }
                pasekCta.btn.gameObject.SetActive(r != null);
            }
            if (karta == null) return;
            Blok d = karta;
            bool drukuj = r != null;
            d.tresc.gameObject.SetActive(drukuj);
            d.dol.gameObject.SetActive(drukuj);
            // Stops here so that no route field is read when there is no route.
            if (!drukuj) return;
            d.foto.texture = okladka;
            d.foto.enabled = okladka != null;
            d.nazwa.text = p.tytul;
            d.typKropka.color = Kolor(p.rodzaj);
            // Uses the brand when it is non-empty, otherwise the kind name, then appends the city
            // when present. Example: brand empty, kind name "Gravel", city "Kraków" gives "GRAVEL
            // · KRAKÓW".
            d.typ.text = ((p.marka.Length > 0 ? p.marka : TrasyMapaLogika.NazwaRodzaju(p.rodzaj)) + (string.IsNullOrEmpty(r.city) ? "" : " · " + r.city)).ToUpperInvariant();
            string faktyBuf = r.FactsLine();
            d.fakty.text = faktyBuf;
            d.statV[0].text = RouteEntry.Km(r.km) + " <size=52%><color=#8B97B4>km</color></size>";
            d.statV[1].text = Mathf.RoundToInt(r.elevM) + " <size=52%><color=#8B97B4>m</color></size>";
            // Grades of 0.05% or less show "brak". Other values keep one decimal with a comma, so
            // 7.34 shows as "7,3%".
            d.statV[2].text = r.maxGradePct > 0.05f ? r.maxGradePct.ToString("F1").Replace('.', ',') + "%" : "brak";
            d.gradeLabel.text = DyscyplinaGry.Bieganie ? "MAX NACHYLENIE" : "MAX PODJAZD";
            d.statV[3].text = r.routeType != RouteType.Unknown ? r.TypeLabel : "brak danych";
            // A profile needs at least two samples. Without one, profilInfo keeps its old text but
            // UlozBlok hides it through jestProfil.
            bool maP = r.elevation != null && r.elevation.Length > 1;
            if (maP)
            {
                d.profil.SetProfile(r.elevation);
                float min = float.MaxValue, max = float.MinValue;
                foreach (float e in r.elevation) { if (e < min) min = e; if (e > max) max = e; }
                d.profilInfo.text = "min " + Mathf.RoundToInt(min) + " · max " + Mathf.RoundToInt(max) + " m n.p.m.";
            }
            string zawodyBuf = "";
            var znane = RouteExtras.DaysFor(r.routeId);
            if (znane != null && znane.Count > 0)
            {
                // The first day's tentative flag decides the header label and colour for the whole
                // list. Every day, including the first, then gets its own line with a date and its
                // distances.
                bool wTym = znane[0].tentative;
                zawodyBuf = "<color=#CEF714><b>ZAWODY REALNE</b></color>  " + znane[0].name +
                     "\n<color=#" + (wTym ? "FFB840" : "CEF714") + ">" + (wTym ? "PRAWDOPODOBNA DATA" : "DATA POTWIERDZONA") + "</color>";
                foreach (RouteExtras.Dzien dz in znane)
                    zawodyBuf += "\n" + dz.date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) +
                        (dz.dists != null && dz.dists.Length > 0 ? "  <color=#8B97B4>" + string.Join(" · ", dz.dists) + "</color>" : "");
            }
            d.zawody.text = zawodyBuf;
            Sprite logoSpr = p.logo;
            // The logo overlay on the photo is shown only when there is both a logo and a cover.
            // Without a cover the logo goes above the name through logoBezS.
            d.logoBox.gameObject.SetActive(logoSpr != null && okladka != null);
            if (logoSpr != null)
            {
                d.logo.sprite = logoSpr;
                d.logoBez.sprite = logoSpr;
            }
            // The facts line is shown only when it holds a " · " separator and the block is not
            // compact.
            d.saFakty = faktyBuf.Contains(" · ") && !d.zwarty;
            d.jestProfil = maP;
            d.saZawody = zawodyBuf.Length > 0;
            // logo na zdjęciu, gdy jest zdjęcie; bez zdjęcia — osobno nad nazwą
            d.logoS = okladka != null ? logoSpr : null;
            d.logoBezS = okladka == null ? logoSpr : null;
            UlozBlok(d);
            // The sheet height depends on the block height just computed, so the block must be
            // laid out first.
            if (arkusz) UlozArkusz();
        }

        /// <summary>
        /// Stacks the block's content top-down in d.tresc coordinates, adding each part's height to
        /// top. It then places the status line and the buttons in the bottom area (d.dol) and sets
        /// the total height, capped at d.maxH. The scroll viewport takes whatever height the bottom
        /// area leaves. It reads the flags stored by Wypelnij, so OdswiezStan can re-run it without
        /// refilling.
        /// </summary>
        private void UlozBlok(Blok d)
        {
            bool saFakty = d.saFakty;
            bool jestProfil = d.jestProfil;
            bool saZawody = d.saZawody;
            Sprite logoSpr = d.logoS;
            float w = d.w, gap = d.gap;
            float xo = 0f, tw = w; // prostokąt treści
            float top = 0f;
            float fh = 0f;
            bool saFoto = d.foto.texture != null;
            // The photo sits beside the text only in a wide block that has a positive photo width
            // and a texture. Otherwise a photo spans the full width above the text.
            bool obok = d.szeroki && d.fotoW > 0 && saFoto;
            d.fotoRt.gameObject.SetActive(saFoto);
            if (obok)
            {
                // zdjęcie po lewej, treść w prawej kolumnie od tej samej górnej krawędzi
                fh = Mathf.Round(d.fotoW * 9 / 16);
                EventUi.TopLeft(d.fotoRt, 0f, 0f, d.fotoW, fh);
                xo = d.fotoW + 18f;
                tw = w - xo;
            }
            else if (saFoto)
            {
                // A foldable block uses a 2:1 photo, others 16:9. Example: w=400 gives 200 or 225.
                fh = Mathf.Round(w * (d.zwijany ? 0.5f : 0.5625f));
                EventUi.TopLeft(d.fotoRt, 0f, 0f, w, fh);
                top = fh + gap;
            }
            // Unity UI nie ma object-fit, więc kadr "cover" wyliczamy z aspektu zdjęcia i prostokąta
            if (saFoto)
                d.foto.uvRect = RouteEntry.CoverUv(d.foto.texture, d.fotoRt.sizeDelta.x / Mathf.Max(1f, d.fotoRt.sizeDelta.y));
            if (logoSpr != null && saFoto)
            {
                // The logo base height is the smaller of 44 and 30% of the photo height. Its width
                // is capped at the smaller of 120 and 45% of the photo width. Example: fh=180 and
                // a 400-wide photo with sprite aspect 3 gives 132 wide, which is capped to 120x40,
                // in a 136x52 box.
                float bazowo = Mathf.Min(44f, fh * 0.3f);
                float maxSz = Mathf.Min(120f, d.fotoRt.sizeDelta.x * 0.45f);
                float aspect = logoSpr.rect.height > 0 ? logoSpr.rect.width / logoSpr.rect.height : 1f;
                float w0 = bazowo * aspect, h0 = bazowo;
                if (w0 > maxSz) { w0 = maxSz; h0 = maxSz / aspect; }
                d.logoBox.sizeDelta = new Vector2(w0 + 16f, h0 + 12f);
                EventUi.Place(d.logo.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(w0, h0));
            }
            bool showLogoBez = d.logoBezS != null && !saFoto;
            if (d.logoBez.gameObject.activeSelf != showLogoBez)
                d.logoBez.gameObject.SetActive(showLogoBez);
            if (showLogoBez)
            {
                float a = d.logoBezS.rect.height > 0 ? d.logoBezS.rect.width / d.logoBezS.rect.height : 1f;
                // The standalone logo is 2.6 times the name font tall and at most 70% of the text
                // column wide, keeping its aspect when capped.
                float h = d.fNazwa * 2.6f;
                float lw = h * a;
                float maxLw = tw * 0.7f;
                if (lw > maxLw) { lw = maxLw; h = lw / a; }
                EventUi.TopLeft(d.logoBez.rectTransform, xo, top, lw, h);
                top += h + gap;
            }
            // Nazwa: mierzony wrap, maksymalnie trzy linie
            float yn = Mathf.Min(d.nazwa.GetPreferredValues(d.nazwa.text, tw, 0f).y, d.fNazwa * 1.24f * 3f);
            EventUi.TopLeft(d.nazwa.rectTransform, xo, top, tw, yn + 2f);
            top += yn + 5f;
            float sw = d.fTyp * 0.85f;
            // The colour dot is a square of 0.85 times the type font, centred in the 1.3-line type
            // row.
            EventUi.TopLeft(d.typKropka.rectTransform, xo, top + (d.fTyp * 1.3f - sw) * 0.5f, sw, sw);
            EventUi.TopLeft(d.typ.rectTransform, xo + sw + 7f, top, tw - sw - 7f, d.fTyp * 1.3f + 2f);
            // The gap is a tighter 6 when the facts line follows, the normal gap otherwise.
            top += d.fTyp * 1.3f + (saFakty ? 6f : gap);
            d.fakty.gameObject.SetActive(saFakty);
            if (saFakty)
            {
                float yf = d.fakty.GetPreferredValues(d.fakty.text, tw, 0f).y;
                EventUi.TopLeft(d.fakty.rectTransform, xo, top, tw, yf + 2f);
                top += yf + gap;
            }
            // The four stats form a 2x2 grid: i%2 picks the column and i/2 the row, with 8 between
            // cells. This assumes d.stat and d.statV have at least four entries.
            float statW = (tw - 8f) * 0.5f;
            for (int i = 0; i < 4; i++)
                EventUi.TopLeft(d.stat[i], xo + (i % 2) * (statW + 8f), top + (i / 2) * (d.statH + 8f), statW, d.statH);
            top += 2 * d.statH + 8f + gap;
            // With the photo beside the text, a short text column must not let the profile overlap
            // the photo.
            if (obok) top = Mathf.Max(top, fh + gap); // dalsza treść zaczyna się pod zdjęciem
            d.profilBox.gameObject.SetActive(jestProfil);
            d.profilInfo.gameObject.SetActive(jestProfil && !d.zwarty);
            if (jestProfil)
            {
                // The profile and competitions use the full block width, not the text column,
                // because they sit below the photo.
                EventUi.TopLeft(d.profilBox, 0f, top, w, d.profilH);
                top += d.profilH + (d.zwarty ? gap : 4f);
                if (!d.zwarty)
                {
                    EventUi.TopLeft(d.profilInfo.rectTransform, 0f, top, w, d.fStatL * 1.4f + 2f);
                    top += d.fStatL * 1.4f + gap;
                }
            }
            d.zawody.gameObject.SetActive(saZawody);
            if (saZawody)
            {
                float yz = d.zawody.GetPreferredValues(d.zawody.text, w, 0f).y;
                EventUi.TopLeft(d.zawody.rectTransform, 0f, top, w, yz + 2f);
                top += yz + gap;
            }
            // This is the full height of the scrollable content.
            float sumaTresci = top;
            d.tresc.sizeDelta = new Vector2(0f, sumaTresci);
            bool showRank = d.rank.gameObject.activeSelf;
            bool maStan = d.stan.text.Length > 0;
            // Stan pobrania/błędu nad przyciskami — przyciski schodzą pod etykietę
            float stanH = maStan ? d.fStatL * 1.6f + 4f : 0f;
            d.stan.gameObject.SetActive(maStan);
            EventUi.TopLeft(d.stan.rectTransform, 0f, 0f, w, stanH);
            float btnY = maStan ? stanH + 6f : 0f;
            var jedzRT = d.cta.btn.transform as RectTransform;
            var rankRT = d.rank.transform as RectTransform;
            float sumaDol;
            // There are three bottom layouts. sumaDol collects the bottom area's height for the
            // block height below.
            if (!d.zwijany)
            {
                // JEDŹ na całą szerokość, RANKINGI pod nim
                EventUi.TopLeft(jedzRT, 0f, btnY, w, d.btnH);
                EventUi.TopLeft(rankRT, 0f, btnY + d.btnH + 8f, w, 48f);
                // The rankings button is always positioned, but its 48 plus 8 gap counts only
                // while it is visible.
                sumaDol = btnY + d.btnH + (showRank ? 56f : 0f);
            }
            else if (d.szeroki)
            {
                // szeroki: przełącznik zwijania | RANKINGI | JEDŹ w jednym rzędzie
                var trackRT = (RectTransform)d.zwin.transform;
                // Example: w=800 gives a 208 toggle, a 580 row, 232 for rankings and 336 for the
                // go button. Without rankings the go button takes all 580.
                float trackW = Mathf.Min(230f, w * 0.26f);
                float rowW = w - trackW - 12f;
                float rankW = showRank ? Mathf.Round(rowW * 0.4f) : 0f;
                float jedzW = rowW - rankW - (showRank ? 12f : 0f);
                EventUi.TopLeft(trackRT, 0f, btnY, trackW, d.btnH);
                EventUi.TopLeft(rankRT, trackW + 12f, btnY, rankW, d.btnH);
                EventUi.TopLeft(jedzRT, trackW + 12f + (showRank ? rankW + 12f : 0f), btnY, jedzW, d.btnH);
                sumaDol = btnY + d.btnH;
            }
            else
            {
                // wąski: RANKINGI | JEDŹ w rzędzie, przełącznik zwijania pod nimi
                var trackRT = (RectTransform)d.zwin.transform;
                // Example: w=360 with rankings gives 144 for rankings and 204 for the go button.
                float rankW = showRank ? Mathf.Round(w * 0.4f) : 0f;
                float jedzW = w - rankW - (showRank ? 12f : 0f);
                EventUi.TopLeft(rankRT, 0f, btnY, rankW, d.btnH);
                EventUi.TopLeft(jedzRT, showRank ? rankW + 12f : 0f, btnY, jedzW, d.btnH);
                EventUi.TopLeft(trackRT, 0f, btnY + d.btnH + 6f, w, 44f);
                sumaDol = btnY + d.btnH + 6f + 44f;
            }
            // Example: content 600, gap 12, bottom 60 and maxH 500 give a block of 500 and a
            // scroll viewport of 428. The viewport is never below 40.
            float tresc = Mathf.Min(d.maxH, sumaTresci + gap + sumaDol);
            d.rt.sizeDelta = new Vector2(d.rt.sizeDelta.x, tresc);
            float przewijaj = Mathf.Max(40f, tresc - sumaDol - gap);
            var scrollRT = (RectTransform)d.scroll.transform;
            scrollRT.anchorMin = new Vector2(0f, 1f); scrollRT.anchorMax = new Vector2(1f, 1f);
            scrollRT.pivot = new Vector2(0.5f, 1f); scrollRT.anchoredPosition = Vector2.zero;
            scrollRT.sizeDelta = new Vector2(0f, przewijaj);
            // Each layout scrolls the content back to the top.
            d.tresc.anchoredPosition = Vector2.zero;
            // The bottom area is pinned to the block's lower edge, below the scroll viewport.
            EventUi.TopLeft(d.dol, 0f, tresc - sumaDol, w, sumaDol);
        }

        /// <summary>
        /// Repaints dynamic state. For the selected position it starts from the default label and
        /// lime colours, then takes the state either from the full-route description or from the
        /// tile download UI, and paints both CTAs. It then rewrites each list row's caption and
        /// presence badges. It does nothing until the canvas exists.
        /// </summary>
        private void OdswiezStan()
        {
            if (canvas == null) return;
            var mt = MapTilesDownloadUi.I;
            Poz sel = wybrana != -1 ? PozDla(wybrana) : null;
            if (sel != null)
            {
                string jedz = DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ";
                string pasekAlert = "";
                Color bgC = HudSkin.Lime;
                Color fgC = HudSkin.Ink;
                bool inter = true;
                float prog = 0f;
                MapState st = MapState.Ready;
                if (sel.JestPelna)
                    st = OpisPelnej(sel, out jedz, out bgC, out fgC, out inter, out prog, out pasekAlert);
                else if (mt != null)
                    st = mt.OpisCta(sel.e, out jedz, out bgC, out fgC, out inter, out prog, out pasekAlert);
                if (pasekCta != null)
                    MalujCta(pasekCta, st, jedz, bgC, fgC, inter, prog);
                if (karta != null)
                {
                    MalujCta(karta.cta, st, jedz, bgC, fgC, inter, prog);
                    // This is computed before the text changes. The status line appearing or
                    // disappearing shifts the buttons and so needs a relayout.
                    bool stanZmiana = (karta.stan.text.Length > 0) != (pasekAlert.Length > 0);
                    if (karta.stan.text != pasekAlert)
                        karta.stan.text = pasekAlert;
                    // RANKINGI tylko dla zwykłej trasy rowerowej z policzonymi rankingami
                    var sc = SegmentsBootstrap.Client;
                    // The count is 0 when there is no segments client, in running mode, or for a
                    // full route. A negative count still shows the button, labelled without a
                    // number.
                    int nR = sc != null && !DyscyplinaGry.Bieganie && !sel.JestPelna ? sc.CountFor(sel.e.routeId) : 0;
                    bool ranking = nR != 0;
                    if (karta.rank.gameObject.activeSelf != ranking)
                    {
                        karta.rank.gameObject.SetActive(ranking);
                        stanZmiana = true; // szerokość JEDŹ/RANKINGI się zmienia
                    }
                    string rankTxt = nR > 0 ? "RANKINGI · " + nR : "RANKINGI";
                    if (karta.rankT.text != rankTxt) karta.rankT.text = rankTxt;
                    if (stanZmiana)
                    {
                        UlozBlok(karta);
                        if (arkusz) UlozArkusz();
                    }
                }
            }
            foreach (Wiersz w in wiersze)
            {
                // Alerts on the selected row are drawn in white. Other rows use their state's own
                // colour via the ?? fallback.
                bool zaznaczony = w.p.idx == wybrana;
                string alert = "";
                if (w.p.JestPelna)
                {
                    MapState pstan = StanPelnej(w.p, out int pobPausa, out float pobProg);
                    string hexB = zaznaczony ? "FFFFFF" : null;
                    switch (pstan)
                    {
                        case MapState.Download: alert = "<color=#" + (hexB ?? "2F7DFF") + ">części do pobrania: " + pobPausa + "</color>"; break;
                        case MapState.Downloading: alert = "<color=#" + (hexB ?? "F4F7FF") + ">pobieranie części " + Mathf.RoundToInt(pobProg * 100f) + " %</color>"; break;
                        case MapState.Error: alert = "<color=#" + (hexB ?? "FD2F5A") + ">błąd pobierania</color>"; break;
                    }
                }
                else if (mt != null)
                {
                    MapState rowOk = mt.StateOf(w.p.e, out long _, out float rowProg);
                    string hexBl = zaznaczony ? "FFFFFF" : null;
                    switch (rowOk)
                    {
                        case MapState.Download: alert = "<color=#" + (hexBl ?? "2F7DFF") + ">do pobrania</color>"; break;
                        case MapState.Update: alert = "<color=#" + (hexBl ?? "2F7DFF") + ">nowa wersja do pobrania</color>"; break;
                        case MapState.Downloading: alert = "<color=#" + (hexBl ?? "F4F7FF") + ">pobieranie " + Mathf.RoundToInt(rowProg * 100f) + " %</color>"; break;
                        case MapState.Error: alert = "<color=#" + (hexBl ?? "FD2F5A") + ">błąd pobierania</color>"; break;
                    }
                }
                // The same presence count goes to the row badge and, if one exists for this index,
                // to the map pin badge.
                int routePres = RoutePresence.Na(w.p.e.routeId);
                UstawZnaczek(w.znTlo, w.znT, routePres);
                if (pinyGracze.TryGetValue(w.p.idx, out var pin))
                    UstawZnaczek(pin.Item1, pin.Item2, routePres);
                string alertTxt = PodpisWiersza(w, alert, routePres, zaznaczony);
                // podTekst caches the last caption so the text is assigned only on change.
                if (alertTxt != w.podTekst)
                {
                    w.podTekst = alertTxt;
                    w.pod.text = alertTxt;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the CTA or its label is missing.
        /// </summary>
        private static string CtaTekst(Cta c) => c != null && c.label != null ? c.label.text : "";

        /// <summary>
        /// Writes every property only when it differs, because it runs on each refresh. The
        /// progress fill shows only while downloading. Its width is the clamped progress times the
        /// button width, so 0.4 on a 250-wide button gives 100. Changes under 0.5 are skipped.
        /// </summary>
        private static void MalujCta(Cta c, MapState st, string txt, Color bg, Color fg, bool inter, float prog)
        {
            if (c == null || c.btn == null) return;
            if (c.label.text != txt) c.label.text = txt;
            if (c.label.color != fg) c.label.color = fg;
            if (c.btn.interactable != inter) c.btn.interactable = inter;
            bool pobiera = st == MapState.Downloading;
            if (c.fill.gameObject.activeSelf != pobiera) c.fill.gameObject.SetActive(pobiera);
            if (pobiera)
            {
                float fillW = Mathf.Clamp01(prog) * ((RectTransform)c.btn.transform).rect.width;
                if (Mathf.Abs(c.fill.sizeDelta.x - fillW) > 0.5f)
                    c.fill.sizeDelta = new Vector2(fillW, 0f);
            }
            // tło przycisku zmienia się tylko przy zmianie stanu
            if (st != c.stan)
            {
                // The background is keyed on the state alone, so a different colour passed for the
                // same state is not applied.
                c.stan = st;
                c.tlo.color = bg;
                c.fx.RebaseTint();
            }
        }

        /// <summary>
        /// Needs a controller and a selection. Full routes go to JedzPelna. Other routes are
        /// selected in the controller by index and then started.
        /// </summary>
        private void Jedz()
        {
            if (br == null || wybrana == -1) return;
            Poz sel = PozDla(wybrana);
            if (sel != null && sel.JestPelna) { JedzPelna(sel); return; }
            br.SelectRoute(wybrana);
            br.Ride();
        }
    }
}
