/*
 * Builds and updates the bike part of the ride menu: a row for each part (gears, shifters,
 * resistance, position), callout labels tied by lines to points on a bike preview, and a side
 * panel whose contents depend on the selected part in czesc. Clicking a row or label sets czesc
 * and calls Odswiez, and hover changes go through Najechana, which keeps one row highlighted at a
 * time. RowerTick runs every frame to retry the preview, move the label dots and lines, and
 * restyle labels when their highlight changes. OdswiezRower restyles rows and labels on every
 * call, but it rebuilds the panel only when a signature string of the settings changes. The Panel*
 * builders stack their items downward with Naglowek, Pozycja and Uwaga, each of which raises
 * panelDol so that DopasujPanel can size the panel to its content.
 */
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Creates one selectable row for part id. zwarty selects a compact two-line layout with no
        /// icon box and no subtitle, so ikonaTlo and p stay null there, and OdswiezRower checks for
        /// that. Only the "poz" row gets a lock sign, and its value text is narrowed to make room
        /// for it (ww - 52 instead of ww - 28, or ww - 163 instead of ww - 129).
        /// </summary>
        WierszR NowyWierszR(RectTransform S, string id, string nazwa, float x, float y, float ww, float wh, bool zwarty)
        {
            WierszR w = new WierszR { id = id };
            w.tlo = MenuNowe.Skos(S, "Wiersz_" + id, x, y, ww, wh, MenuNowe.Wiersz, 0f, true, true);
            w.lewa = MenuNowe.Prost(w.tlo.transform, "Lewa", 0f, 0f, 5f, wh, WierszLewa, false);
            if (zwarty)
            {
                // In compact rows both texts are placed around the row's middle: with wh = 60 the
                // name sits at y 5 and the value at y 31.
                w.n = MenuNowe.Napis(w.tlo.transform, "N", nazwa, 16, wh * .5f - 25, ww - 28, 22, 15, MenuNowe.Jasny, MenuNowe.Tytul,
                    TextAlignmentOptions.MidlineLeft, false);
                w.w = MenuNowe.Napis(w.tlo.transform, "W", "", 16, wh * .5f + 1, id == "poz" ? ww - 52 : ww - 28, 24, 16,
                    MenuNowe.Lim, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
                if (id == "poz")
                    w.klodka = MenuNowe.Znak(w.tlo.transform, "klodka", ww - 34, wh * .5f + 4, 18, MenuNowe.Jasny, 1.8f);
            }
            else
            {
                w.ikonaTlo = MenuNowe.Skos(w.tlo.transform, "IkonaTlo", 27f, 31, 62, 62, MenuNowe.Ciemny, 10, false, true);
                Transform i = w.ikonaTlo.transform;
                // Any id other than prz, man or opor falls to the default icon, and that includes
                // "poz". "man" is the only id that gets two signs, up and down.
                switch (id)
                {
                    case "prz": w.ikony.Add(MenuNowe.Ikona(i, "biegi", 13, 13, 36, MenuNowe.Lim)); break;
                    case "man":
                        w.ikony.Add(MenuNowe.Znak(i, "gora", 20, PionOdstep, 22, MenuNowe.Lim, 2.6f));
                        w.ikony.Add(MenuNowe.Znak(i, "dol", 20, 28, 22, MenuNowe.Lim, 2.6f)); break;
                    case "opor": w.ikony.Add(MenuNowe.Znak(i, "klin", 13, 13, 36, MenuNowe.Lim, 2.6f)); break;
                    default: w.ikony.Add(MenuNowe.Ikona(i, "cda", 13, 13, 36, MenuNowe.Lim)); break;
                }
                w.n = MenuNowe.Napis(w.tlo.transform, "N", nazwa, 107, 24, ww - 129, 22, 15, MenuNowe.Jasny, MenuNowe.Tytul,
                    TextAlignmentOptions.MidlineLeft, false);
                w.w = MenuNowe.Napis(w.tlo.transform, "W", "", 107, 46, id == "poz" ? ww - 163 : ww - 129, 38, 25, MenuNowe.Lim,
                    MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false);
                w.p = MenuNowe.Napis(w.tlo.transform, "P", "", 107, PionNaglowek, ww - 129, 20, 13, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                    TextAlignmentOptions.MidlineLeft, false);
                if (id == "poz")
                    w.klodka = MenuNowe.Znak(w.tlo.transform, "klodka", ww - 42, 56, 18, MenuNowe.Jasny, 1.8f);
            }
            // Entering reports the row's id and leaving reports "". The row's own id is always
            // passed as kto, so Najechana can tell which element a leave event came from.
            w.hover = MenuNowe.Klik(w.tlo, () => { czesc = id; Odswiez(); });
            w.hover.Zmiana = on => Najechana(on ? id : "", id);
            return w;
        }

        /// <summary>
        /// Creates a callout: a line (kreska) running from the anchor kotwica to a ringed dot
        /// placed on the preview point named punkt. zapas is where the dot goes while the preview
        /// gives no point. Every position here is measured with y growing downward, and RowerTick
        /// negates y when it applies them.
        /// </summary>
        Etyk NowaEtykieta(RectTransform S, string id, string punkt, string nazwa,
            float x, float y, float szer, Vector2 kotwica, Vector2 zapas)
        {
            Etyk e = new Etyk { id = id, punktNazwa = punkt, kotwica = kotwica, zapas = zapas };
            Image k = MenuNowe.Prost(S, "Kreska_" + id, 0, 0, 10, 2, MenuNowe.Lim);
            e.kreska = k.rectTransform;
            // The left-middle pivot makes the line grow from its start point and rotate around it
            // when RowerTick sets its length and angle.
            e.kreska.pivot = new Vector2(0f, .5f);
            e.punkt = MenuNowe.Pusty(S, "Punkt_" + id, 0, 0, 26, 26).gameObject.AddComponent<UiKropka>();
            e.punkt.color = new Color(.02f, .043f, .118f, .9f);
            e.punkt.ring = MenuNowe.Lim;
            e.punkt.ringW = 4;
            // Neither dot catches pointer events, so clicks pass through to whatever lies under
            // them.
            e.punkt.raycastTarget = false;
            e.punkt.rectTransform.pivot = new Vector2(.5f, .5f);
            e.srodek = MenuNowe.Pusty(e.punkt.transform, "Srodek", 9, 9, 8, 8).gameObject.AddComponent<UiKropka>();
            e.srodek.color = MenuNowe.Lim;
            e.srodek.raycastTarget = false;

            e.ramka = MenuNowe.Skos(S, "Podpis_" + id, x, y, szer, 70, MenuNowe.Lim, 15);
            e.tlo = MenuNowe.Skos(e.ramka.transform, "Tlo", 3.5f, 2.5f, szer - 7, 65, MenuNowe.Granat, 14, false);
            e.n = MenuNowe.Napis(e.ramka.transform, "N", nazwa, 28, 8, szer - 56, 32, 26, MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft, false);
            e.w = MenuNowe.Napis(e.ramka.transform, "W", "", 28, 40, szer - 56, 22, 15, MenuNowe.Lim, MenuNowe.Gruby,
                TextAlignmentOptions.MidlineLeft, false);
            e.hover = MenuNowe.Klik(e.ramka, () => { czesc = id; Odswiez(); });
            e.hover.jasnosc = 1f;
            e.hover.Zmiana = on => Najechana(on ? id : "", id);
            return e;
        }
        /// <summary>
        /// A leave event (empty id) is ignored unless it comes from the element currently marked as
        /// hovered. Because of this, when the pointer moves from A to B and B's enter arrives
        /// before A's leave, B stays highlighted. Each row is then forced into hover state only if
        /// it matches, so hovering a label also lights the row with the same id.
        /// </summary>
        void Najechana(string id, string kto)
        {
            if (id.Length == 0 && najechana != kto) return;   // zjechal ktoś inny
            najechana = id;
            foreach (WierszR w in wierszeR)
                w.hover.Wymus(w.id == id);
        }
        void RowerTick()
        {
            // Without a preview image there is nothing to place, and the labels are not updated.
            if (podglad == null) return;
            // Until the preview succeeds, GarageController is asked at most once per second.
            // Unscaled time is used, so a zero time scale does not stop the retries. On success
            // the image turns opaque white and shows its full texture.
            if (!podgladJest && Time.unscaledTime >= podgladProba)
            {
                podgladProba = Time.unscaledTime + 1f;
                podgladJest = GarageController.MenuJazdyPodglad(podglad);
                if (podgladJest)
                {
                    podglad.color = Color.white;
                    podglad.uvRect = new Rect(0, 0, 1, 1);
                }
            }
            if (blask != null) blask.Ustaw(czesc, najechana);
            // When glebiaRower is set, the parallax offset moves only the start of each line (by
            // -14 and -8 times MenuNoweRuch.Par), while the dots stay on the bike.
            Vector2 por = glebiaRower ? new Vector2(-14 * MenuNoweRuch.Par.x, -8 * MenuNoweRuch.Par.y) : Vector2.zero;
            foreach (Etyk e in etykiety)
            {
                Vector2 p = e.zapas;
                // The preview UV has its origin at the bottom, so it is flipped into top-down
                // panel space. Example: podX 100, podW 400, podY 50, podH 300 and uv (0.25, 0.8)
                // give p = (200, 110).
                if (podgladJest && GarageController.MenuJazdyPunkt(e.punktNazwa, out Vector2 uv))
                    p = new Vector2(podX + uv.x * podW, podY + (1f - uv.y) * podH);
                e.punkt.rectTransform.anchoredPosition = new Vector2(p.x, -p.y);
                Vector2 k = e.kotwica + por;
                // d is the vector from the start to the dot in Unity's y-up space. The line stops
                // 11 units short of the dot's centre and never goes below 0. Example: k = (0, 0)
                // and p = (30, 40) give d = (30, -40), a length of 50 - 11 = 39 and an angle of
                // about -53.13°.
                Vector2 d = new Vector2(p.x - k.x, -(p.y - k.y));
                e.kreska.anchoredPosition = new Vector2(k.x, -k.y);
                e.kreska.sizeDelta = new Vector2(Mathf.Max(0, d.magnitude - 11), 2);
                e.kreska.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                bool swieci = e.id == czesc || e.id == najechana;
                // Besides a change in highlight, a name text that has become more than half
                // transparent also forces the colours to be applied again.
                if (swieci != e.swieci || e.n.color.a < .5f)   // raz, nie co klatka
                {
                    e.swieci = swieci;
                    e.tlo.color = swieci ? MenuNowe.Lim : MenuNowe.Granat;
                    e.n.color = swieci ? MenuNowe.Granat : MenuNowe.Tekst;
                    e.w.color = swieci ? MenuNowe.Granat : MenuNowe.Lim;
                    e.punkt.ringW = swieci ? 6f : 4f;
                    e.punkt.SetVerticesDirty();
                }
            }
        }
        /// <summary>
        /// Only the exact steps 0, 25, 50 … 150 have their own wording. Any other percent, such as
        /// 60, 200 or a negative value, gets the generic custom-value text.
        /// </summary>
        string OporOpis(int pct)
        {
            switch (pct)
            {
                case 0:
                    return "Płasko";
                case 25:
                    return "Lekko";
                case 50:
                    return "Połowa nachylenia";
                case 75:
                    return "Prawie jak w terenie";
                case 100:
                    return "Jak w terenie";
                case 125:
                    return "Mocniej niż w terenie";
                case 150:
                    return "Dużo mocniej";
                default:
                    return "Własna wartość";
            }
        }
        string WartoscCzesci(string id)
        {
            // Every id that is not prz, man or opor, including "poz", shows the CdA value.
            switch (id)
            {
                case "prz":
                    return NazwaPrzelozen(st.GearStep);
                case "man":
                    return NazwaManetek(st.GearFast);
                case "opor":
                    return st.DiffPct + " %";
                default:
                    return "CdA " + PlCda(st.Cda);
            }
        }
        void OdswiezRower()
        {
            // The selected row gets the blue base, which is also handed to its hover component so
            // hovering brightens from the right colour. It also gets a lime side bar and white
            // icons and texts. Subtitles exist only on full-size rows.
            foreach (WierszR w in wierszeR)
            {
                bool on = w.id == czesc;
                Color baza = on ? MenuNowe.Niebieski : MenuNowe.Wiersz;
                w.tlo.color = baza;
                w.hover.Baza(baza);
                w.lewa.color = on ? MenuNowe.Lim : WierszLewa;
                if (w.ikonaTlo != null)
                    w.ikonaTlo.color = on ? new Color(.02f, .043f, .118f, .35f) : MenuNowe.Ciemny;
                foreach (Graphic g in w.ikony)
                    g.color = on ? Color.white : MenuNowe.Lim;
                w.n.color = on ? Color.white : MenuNowe.Jasny;
                w.w.color = on ? Color.white : MenuNowe.Lim;
                w.w.text = WartoscCzesci(w.id);
                if (w.p != null)
                {
                    w.p.color = on ? new Color(.84f, .886f, 1) : MenuNowe.Tekst2;
                    switch (w.id)
                    {
                        case "prz":
                            // At gear-step level 0 the subtitle describes a fixed addition per
                            // gear. Any other level shows its approximate step percent.
                            w.p.text = GarvoRia.Core.Gears.ClampGearStepLevel(st.GearStep) == 0
                                ? "stały dodatek na bieg" : "skok biegu ok. " + KrokPct(st.GearStep) + " %";
                            break;
                        case "man":
                            w.p.text = "przełożenie";
                            break;
                        case "opor":
                            w.p.text = ErgOn ? "w ERG trenażer trzyma moc" : OporOpis(st.DiffPct).ToLowerInvariant();
                            break;
                        default:
                            w.p.text = "wartość stała";
                            break;
                    }
                }
            }
            foreach (Etyk e in etykiety)
                e.w.text = e.id == "poz" ? "CdA " + PlCda(st.Cda)
                    : e.id == "man" ? NazwaManetek(st.GearFast) : WartoscCzesci(e.id);
            RideOptsCfg c = Cfg;
            // The signature covers everything the panel builders read: selection, gear and
            // resistance settings, flags, route id, config switches and limits, step percents,
            // silhouette and language. When it matches the last build the panel is left alone. A
            // new input read by a builder must be added here, or the panel will keep showing old
            // content.
            string syg = czesc + "|" + st.GearStep + "|" + st.GearFast + "|" + st.DiffPct + "|" + st.Cda
                + "|" + PanelOk + Cps + ErgOn + "|" + (wpis != null ? wpis.routeId : "")
                + "|" + c.ro_gearstep_on + c.ro_gearfast_on + c.ro_diff_on + "|" + c.ro_diff_min + "-" + c.ro_diff_max
                + "|" + KrokPct(1) + KrokPct(2) + KrokPct(3) + ZSylwetki + Jezyk.En;
            if (syg == sygR) return;
            sygR = syg;
            // Children are removed from the end backward. Each one is detached before Destroy,
            // because Destroy only takes effect at the end of the frame. Without the detach, the
            // old "Tlo" could still be found by DopasujPanel in this same frame.
            for (int i = panelR.childCount - 1; i >= 0; i--)
            {
                GameObject stary = panelR.GetChild(i).gameObject;
                stary.transform.SetParent(null, false);
                Destroy(stary);
            }
            // The builders raise panelDol to the lowest content edge they place, so it must start
            // from zero for each build.
            panelDol = 0;
            // Without a scroll view the panel draws its own 600-tall background named "Tlo", which
            // DopasujPanel resizes in portrait phone layout, plus a 4-unit lime strip at the top.
            if (panelSc == null)
            {
                MenuNowe.Prost(panelR, "Tlo", 0, 0, PW, 600, MenuNowe.Panel);
                MenuNowe.Prost(panelR, "Gora", 0, 0, PW, 4, MenuNowe.Lim);
            }
            switch (czesc)
            {
                case "prz":
                    PanelPrzelozen(c);
                    break;
                case "man":
                    PanelManetek(c);
                    break;
                case "opor":
                    PanelOporu(c);
                    break;
                default:
                    PanelPozycji();
                    break;
            }
            DopasujPanel();
        }
        /// <summary>
        /// Sizes the panel to its content plus 20. In a scroll view the height is at least that of
        /// panelSc's RectTransform, and the panel is reset to the top. In portrait phone layout the
        /// panel and its background fit the content exactly, the defaults control sits 14 below,
        /// and the page gets another 52. Example: panelY 200 and panelDol 480 give 500, the
        /// defaults control at y -714 and a page height of 766. Other formats keep their size.
        /// </summary>
        void DopasujPanel()
        {
            float niezbedna = panelDol + 20;
            if (panelSc != null)
            {
                panelR.sizeDelta = new Vector2(PW, Mathf.Max(niezbedna, panelSc.transform.GetComponent<RectTransform>().sizeDelta.y));
                panelR.anchoredPosition = Vector2.zero;
            }
            else if (fmt == FormatMenu.TelPion)
            {
                // Telefon pionowo nie ma strony obok — wszystko siedzi jedno pod drugim.
                panelR.sizeDelta = new Vector2(PW, niezbedna);
                RectTransform tlo = panelR.Find("Tlo") as RectTransform;
                if (tlo != null) tlo.sizeDelta = new Vector2(PW, niezbedna);
                if (domyslneR != null)
                    domyslneR.anchoredPosition = new Vector2(domyslneR.anchoredPosition.x, -(panelY + niezbedna + 14));
                UstawWysokoscStrony(stronaR, panelY + niezbedna + 14 + 52);
            }
        }

        /// <summary>
        /// Draws the title and description and returns the y where content starts. Compact mode
        /// draws the title only and returns 54. In portrait phone layout the description height is
        /// measured from the translated text plus 4, capped at 66: a measured 40 gives h = 44 and a
        /// return of 112. Other formats use a fixed 60-tall description and return 121 for the
        /// default format or Tablet and 128 otherwise.
        /// </summary>
        float Naglowek(RectTransform p, string tytul, string opis)
        {
            if (kompakt)
            {
                MenuNowe.Napis(p, "Tytul", tytul, 18, 14, PW - 36, 30, 22, MenuNowe.Tekst, MenuNowe.Tytul,
                    TextAlignmentOptions.MidlineLeft, false);
                panelDol = Mathf.Max(panelDol, 50);
                return 54;
            }
            bool dzw = fmt == default(FormatMenu) || fmt == FormatMenu.Tablet;
            MenuNowe.Napis(p, "Tytul", tytul, 22, dzw ? 21 : 18, PW - 44, 36, dzw ? 26 : 25, MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft, false);
            float h = 60;
            float opisRoz = 14.5f;
            if (fmt == FormatMenu.TelPion)
            {
                opisRoz = 15f;
                TMP_Text on = MenuNowe.Napis(p, "Opis", opis, 22, 58, PW - 44, h, opisRoz, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                    TextAlignmentOptions.TopLeft, true);
                h = Mathf.Min(66, on.GetPreferredValues(Jezyk.T(opis), PW - 44, 0).y + 4);
                on.rectTransform.sizeDelta = new Vector2(PW - 44, h);
                panelDol = Mathf.Max(panelDol, 58 + h);
                return 58 + h + 10;
            }
            MenuNowe.Napis(p, "Opis", opis, 22, dzw ? 62 : 58, PW - 44, h, dzw ? 14f : opisRoz, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                TextAlignmentOptions.TopLeft, true);
            panelDol = Mathf.Max(panelDol, 118);
            return dzw ? 121 : 128;
        }
        /// <summary>
        /// Adds a note at y, or nothing when the text is empty or null. On phones its height is the
        /// measured translated text, rounded up, plus 4, so the panel ends right below it.
        /// Elsewhere the box stretches down to 594 (at least 34 tall), and panelDol becomes at
        /// least 594. Example: y 500 gives a height of 94 and panelDol ≥ 594, while y 580 gives a
        /// height of 34 and panelDol 614.
        /// </summary>
        void Uwaga(RectTransform p, float y, string tekst, bool ostrzezenie)
        {
            if (string.IsNullOrEmpty(tekst)) return;
            if (fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion)
            {
                // Na telefonie szerokość jest mała, a wysokość nie ucina zdania.
                TMP_Text on = MenuNowe.Napis(p, "Uwaga", tekst, 22, y, PW - 44, 200, 15,
                    ostrzezenie ? new Color(1, .72f, .25f) : MenuNowe.Podpis, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
                float h = Mathf.Ceil(on.GetPreferredValues(Jezyk.T(tekst), PW - 44, 0).y) + 4;
                on.rectTransform.sizeDelta = new Vector2(PW - 44, h);
                panelDol = Mathf.Max(panelDol, y + h);
                return;
            }
            MenuNowe.Napis(p, "Uwaga", tekst, 22, y, PW - 44, Mathf.Max(34, 594 - y), 13.5f, ostrzezenie ? new Color(1, .72f, .25f) : MenuNowe.Podpis, MenuNowe.Tekstowy,
                TextAlignmentOptions.TopLeft, true);
            panelDol = Mathf.Max(panelDol, Mathf.Max(y + 34, 594));
        }
        /// <summary>
        /// Builds one option card. on marks the chosen option and en allows clicking. The text
        /// column starts at lewy and loses 104 in width when right-hand values are shown. The first
        /// text line starts at 9 with a caption, at PionOdstep with only a description, and centred
        /// otherwise. On phones the whole text block is centred instead: caption plus description
        /// gives tlok = 16 + 25 + 20 = 61, so h = 100 gives ty = 19, with a minimum of 6.
        /// </summary>
        RectTransform Pozycja(RectTransform p, float x, float y, float w, float h, bool on, bool en, string maly, string nazwa,
            string opis, string prawa1, string prawa2, System.Action klik, float lewy = 16)
        {
            bool dzw = fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion;
            float malyRoz = dzw ? 12.5f : 10.5f, glowa = dzw ? 16 : 15.5f, opisRoz = dzw ? 15 : 12.5f, wartoscR = 16, odstepR = dzw ? 12.5f : 11;
            Image o = MenuNowe.Prost(p, "Poz", x, y, w, h, on ? MenuNowe.LimTlo : MenuNowe.Pole, true);
            Image[] ramka = MenuNowe.Obwodka(o.transform, on ? MenuNowe.Lim : MenuNowe.Ramka);
            float tn = lewy, tekstSzer = w - lewy - (prawa1 != null ? 104 : 14);
            float tlok = (maly != null ? 16 : 0) + 25 + (opis != null ? (dzw ? 20 : 16) : 0);
            float ty = maly != null ? 9 : (opis != null ? PionOdstep : (h - 24) * .5f);
            if (dzw)
            {
                float dol = h - tlok;
                ty = Mathf.Max(6, Mathf.Floor(dol * .5f));
            }
            if (maly != null)
                MenuNowe.Napis(o.transform, "M", maly, tn, ty, tekstSzer, 14, malyRoz, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft, false).characterSpacing = 3;
            if (maly != null) ty += 16;
            MenuNowe.Napis(o.transform, "N", nazwa, tn, ty, tekstSzer, 24, glowa, on ? MenuNowe.Lim : MenuNowe.Tekst, MenuNowe.Tytul,
                TextAlignmentOptions.MidlineLeft, false);
            ty += 25;
            if (opis != null)
                MenuNowe.Napis(o.transform, "O", opis, tn, ty, tekstSzer, Mathf.Max(16, h - ty - 7), opisRoz, MenuNowe.Tekst2, MenuNowe.Tekstowy,
                    TextAlignmentOptions.TopLeft, true);
            if (prawa1 != null)
            {
                MenuNowe.Napis(o.transform, "P1", prawa1, w - 104, h * .5f - 22, 92, 24, wartoscR, on ? MenuNowe.Lim : MenuNowe.Tekst, MenuNowe.Gruby, TextAlignmentOptions.MidlineRight, false);
                MenuNowe.Napis(o.transform, "P2", prawa2, w - 112, h * .5f + 2, 100, 16, odstepR, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineRight, false);
            }
            if (on)
                MenuNowe.Wybrane(o.transform, 10, -11);
            // The click handler is attached only when the card is enabled and klik is non-null.
            // Disabled cards are marked wylaczony and faded to 0.75 if chosen or 0.42 otherwise.
            // Only enabled cards that are not chosen light their frame on hover, since a chosen
            // card's frame is already lime.
            MenuNoweHover hv = MenuNowe.Klik(o, en && klik != null ? new UnityEngine.Events.UnityAction(() => klik()) : null);
            hv.jasnosc = 1.1f;
            if (!en)
            {
                hv.wylaczony = true;
                o.gameObject.AddComponent<CanvasGroup>().alpha = on ? 0.75f : 0.42f;
            }
            else if (!on)   // ramka reaguje na najechanie
                hv.Zmiana = nad => MenuNowe.Kolor(ramka, nad ? MenuNowe.Lim : MenuNowe.Ramka);
            panelDol = Mathf.Max(panelDol, y + h);
            return o.rectTransform;
        }
        /// <summary>
        /// Sketches a cassette: a wheel sign at the left, then koronki bars 3.6 apart starting at x
        /// 50, centred vertically. Bar heights rise linearly from 10 to 10 + 26 × rozrzut, so 12
        /// bars with rozrzut 1 go from 10 to 36. A single bar gets height 10, and the guard against
        /// koronki - 1 = 0 keeps the division valid.
        /// </summary>
        static void RysunekKasety(RectTransform poz, int koronki, float rozrzut, bool on)
        {
            Color kol = on ? MenuNowe.Lim : MenuNowe.Jasny;
            MenuNowe.Znak(poz, "kolo", PionOdstep, 0, 30, kol, 2).rectTransform.anchoredPosition
                = new Vector2(PionOdstep, -(poz.sizeDelta.y * .5f - 15));
            float x0 = 50, mid = poz.sizeDelta.y * .5f;
            for (int i = 0; i < koronki; i++)
            {
                float wys = Mathf.Lerp(10, 10 + 26 * rozrzut, koronki > 1 ? i / (float)(koronki - 1) : 0f);
                MenuNowe.Prost(poz, "Z" + i, x0 + i * 3.6f, mid - wys * .5f, 2, wys, kol);
            }
        }
        void PanelPrzelozen(RideOptsCfg c)
        {
            float y = Naglowek(panelR, "PRZEŁOŻENIA", "Zestaw decyduje, o ile zmienia się opór po każdym biegu. Wynik i prędkość w grze zostają te same.");
            // The cards can be clicked only when Cps is off and the config enables gear steps.
            // Otherwise they are drawn faded.
            bool on = !Cps && c.ro_gearstep_on != 0;
            int bz = GarvoRia.Core.Gears.ClampGearStepLevel(st.GearStep);
            (int zestaw, string maly, string nazwa, int koronki, float rozrzut)[] aa =
            {
                (1, "MAŁY SKOK", "Ciasna kaseta na płaskie trasy", 11, .45f),
                (2, "ŚREDNI SKOK", "Uniwersalny zestaw szosowy", 12, .7f),
                (3, "DUŻY SKOK", "Szeroka kaseta w góry", 12, 1f)
            };
            float hPoz = kompakt ? 64 : PionNaglowek, krok = kompakt ? 72 : 98;
            foreach ((int zestaw, string maly, string nazwa, int koronki, float rozrzut) in aa)
            {
                int zg = zestaw;
                RectTransform poz = Pozycja(panelR, 20, y, PW - 40, hPoz, bz == zg, on, maly, NazwaPrzelozen(zg),
                    kompakt ? null : nazwa,
                    Jezyk.T("ok.") + " " + KrokPct(zg) + " %", "oporu na bieg", () => { st.GearStep = zg; Odswiez(); }, 104);
                RysunekKasety(poz, koronki, rozrzut, bz == zg);
                y += krok;
            }
            float hZero = kompakt ? 64 : 104;
            RectTransform zero = Pozycja(panelR, 20, y, PW - 40, hZero, bz == 0, on,
                "JAK DO WERSJI 1.1.4", "KLASYCZNE", kompakt ? null : "Bieg dokłada 0,9 % nachylenia. Na płaskim to duży skok, pod górę mały.",
                "stały", "dodatek na bieg", () => { st.GearStep = 0; Odswiez(); }, 104);
            // Seven short bars, each 11 wide and 4 higher than the one before, form a staircase in
            // the classic card. They are lime when level 0 is chosen.
            for (int i = 0; i < 7; i++)
                MenuNowe.Prost(zero, "S" + i, 14 + i * 11, hZero - 42 - i * 4, 11, 2, bz == 0 ? MenuNowe.Lim : MenuNowe.Jasny);
            y += hZero + 8;
            // With Cps the NCps text is shown as a warning. When the config turns gear steps off,
            // a shared-setting note appears. Otherwise the text is empty, and Uwaga adds nothing.
            Uwaga(panelR, y, Cps ? NCps
                : c.ro_gearstep_on == 0 ? "To ustawienie jest wspólne dla wszystkich zawodników." : "", Cps);
        }
        void PanelManetek(RideOptsCfg c)
        {
            float y = Naglowek(panelR, "MANETKI", "Jak szybko poczujesz w nogach nowy bieg po kliknięciu manetki.");
            bool on = !Cps && c.ro_gearfast_on != 0;
            string[] komentarze = { "Trenażer sam dochodzi do nowego oporu", "Nowy bieg czujesz od razu",
                "Dla trenażerów, które długo zmieniają opór" };
            int biez = GarvoRia.Core.Gears.ClampGearFastLevel(st.GearFast);
            // Card height and spacing depend on the format: compact, portrait phone, or the rest.
            float hPoz = kompakt ? 56 : (fmt == FormatMenu.TelPion ? TelGora : 70);
            float krok = kompakt ? 64 : (fmt == FormatMenu.TelPion ? PionNaglowek : PionJedz);
            for (int i = 0; i < 3; i++)
            {
                // The copy is needed because a for-loop variable is shared by every lambda.
                // Without it, every click would store 3.
                int zg = i;
                Pozycja(panelR, 20, y, PW - 40, hPoz, biez == zg, on, null,
                    NazwaManetek(zg) + " PRZEŁOŻENIE", kompakt ? null : komentarze[i], null, null,
                    () => { st.GearFast = zg; Odswiez(); });
                y += krok;
            }
            // The note starts 4 below the last card's step. Unlike the gears panel, this one
            // always has text, so a note is always added.
            Uwaga(panelR, y + 4, Cps ? NCps
                : c.ro_gearfast_on == 0 ? "To ustawienie jest wspólne dla wszystkich zawodników."
                    : "Wynik i prędkość w grze się nie zmieniają, a opcja działa też w etapie.", Cps);
        }
    }
}
