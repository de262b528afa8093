/*
 * Builds the download block for the selected route in the ride menu, for either a single map
 * package or a route made of parts. The block shows one of three layouts depending on the map
 * state: downloaded (possibly with a newer version), downloading, or a download button. While
 * downloading, the block keeps its progress label, counter and bar in the fields pobProc, pobIle,
 * pobPasek and pobPasekW, so OdswiezPostep can later update them in place without rebuilding the
 * menu. The rest builds the tablet elevation profile panel, the step-1 map with its zoom buttons
 * and legend, and the people-count pill used by the legend.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using GarvoRia.Core;
using GarvoRia.Events;
using GarvoRia.Ftp;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Draws the block at (x, y) inside P and returns the y just below what it drew, so callers
        /// can stack further content. The caption below the block is added only for the
        /// download-button layout.
        /// </summary>
        private float BlokPaczki(RectTransform P, float x, float y, float w, float h, float f, bool krotko, bool opis, float g)
        {
            // Routes made of parts are drawn by BlokPaczekPelnej instead, which uses part-based
            // state and progress.
            if (pelnaWyb != null) return BlokPaczekPelnej(P, x, y, w, h, f, krotko, opis, g);
            MapState St = StanPaczki(wpis, out long bytes, out float prog);
            string ile = Rozmiar(bytes);
            MapTilesDownloadUi du = MapTilesDownloadUi.I;
            // Ready and Update share one layout. Update only changes the caption and offers an
            // update button in place of the remove button.
            if (St == MapState.Ready || St == MapState.Update)
            {
                bool nowsza = St == MapState.Update;
                Image paczka = MenuNowe.Prost(P, "Paczka", x, y, w, h, PobOkTlo);
                MenuNowe.Prost(paczka.transform, "Lewa", 0f, 0f, 4f, h, MenuNowe.Lim);
                // The icon is capped at 24 and shrinks for short blocks, so it keeps 8 px above
                // and below. For example, h = 32 gives 16.
                float znak = Mathf.Min(24f, h - 16f);
                MenuNowe.Znak(paczka.transform, "ok", 16f, (h - znak) * 0.5f, znak, MenuNowe.Lim, 2.8f);
                float tekstX = 16f + znak + PionOdstep;
                // usunW stays 0 when krotko is set or no button applies, so the text then gets the
                // full remaining width.
                float usunW = 0f;
                if (!krotko)
                {
                    // The callbacks read MapTilesDownloadUi.I again at click time instead of using
                    // the captured du. Each one calls Odswiez so the block is rebuilt in its new
                    // state. The remove button appears only when du reports the package can be
                    // removed.
                    if (nowsza) usunW = MalyGuzik(paczka.transform, "AKTUALIZUJ", w - 16f, h,
                        () => { if (MapTilesDownloadUi.I != null) MapTilesDownloadUi.I.StartDownload(wpis); Odswiez(); });
                    else if (du != null && du.MoznaUsunac(wpis)) usunW = MalyGuzik(paczka.transform, "USUŃ", w - 16f, h,
                        () => { var u = MapTilesDownloadUi.I; if (u != null && wpis != null) Debug.Log("[menu2] menu jazdy: USUŃ paczkę " + wpis.routeId + (u.Usun(wpis) ? "" : " nie udało się")); Odswiez(); });
                }
                // The size is appended only when Rozmiar returned text, giving something like
                // "POBRANA · 120 MB"; an empty size leaves just "POBRANA".
                string podIle = "POBRANA" + (ile.Length > 0 ? " · " + ile : "");
                string podOpis = nowsza ? "jest nowsza wersja mapy" : krotko ? "bez internetu" : "pojedziesz bez internetu";
                // The text width is what is left after the icon, a 16 px right margin, and the
                // button plus its gap when a button exists.
                Pobo(paczka.transform, tekstX, h, w - tekstX - 16f - (usunW > 0f ? usunW + PionOdstep : 0f), f, podIle, podOpis, MenuNowe.Lim);
                return y + h;
            }
            if (St == MapState.Downloading)
            {
                Image paczka = MenuNowe.Prost(P, "Paczka", x, y, w, h, PobTrwaTlo);
                MenuNowe.Prost(paczka.transform, "Lewa", 0f, 0f, 4f, h, MenuNowe.Niebieski);
                // In the short variant there is no cancel button, and anulujW = 0 lets the
                // progress text span the block.
                float anulujW = krotko ? 0f : MalyGuzik(paczka.transform, "ANULUJ", w - 16f, h,
                    () => { if (MapTilesDownloadUi.I != null && wpis != null) MapTilesDownloadUi.I.Anuluj(wpis); Odswiez(); });
                var (proc, ileT) = Pobo(paczka.transform, 16f, h, w - 32f - (anulujW > 0f ? anulujW + PionOdstep : 0f), f, "POBIERANIE", "", Color.white);
                proc.text = ProcentPob(prog);
                ileT.text = IlePob(bytes, prog);
                // These references let OdswiezPostep update the percentage, counter and bar each
                // refresh without redrawing the block.
                pobProc = proc;
                pobIle = ileT;
                // A 5 px track runs along the bottom edge. The fill is at least 1 px wide, so it
                // still exists at zero progress. For example, w = 300 and prog = 0.4 give a 120 px
                // fill.
                Image pasek = MenuNowe.Prost(paczka.transform, "Pasek", 0f, h - 5f, w, 5f, new Color(1f, 1f, 1f, 0.12f), false);
                pobPasekW = w;
                pobPasek = MenuNowe.Prost(pasek.transform, "Postep", 0f, 0f, Mathf.Max(1f, w * Mathf.Clamp01(prog)), 5f, MenuNowe.Lim, false).rectTransform;
                return y + h;
            }
            // Every remaining state (Error, Offline or any other) falls through to the download
            // button. Error switches the label to a retry text and turns the caption amber.
            bool blad = St == MapState.Error, brak = St == MapState.Offline;
            var b = MenuNowe.Skos(P, "Pobierz", x, y, w, h, PobDoTlo, PionOdstep, true, true, true);
            float znakP = Mathf.Min(24f, h - 16f);
            // The label is created at x = 0 so its width can be measured first; its position is
            // set only after the whole group is centred.
            var tekst = NapisW(b.transform, "T", blad ? "SPRÓBUJ JESZCZE RAZ" : "POBIERZ TRASĘ", 0f, h, f, MenuNowe.Tekst, false, 3f, false, MenuNowe.Tytul, 0f);
            float tekstW = tekst.rectTransform.sizeDelta.x;
            float rozmW = 0f;
            TMPro.TMP_Text rozm = null;
            // The size is shown only when known and not in error. Its font is 0.86 of f, rounded
            // to half points; for example, f = 16 gives 13.76, which becomes 14.
            if (ile.Length > 0 && !blad)
            {
                rozm = NapisW(b.transform, "R", ile, 0f, h, Mathf.Round(f * 0.86f * 2f) / 2f, MenuNowe.Tekst2, true, 0f, true, null, 0f);
                rozmW = 8f + rozm.rectTransform.sizeDelta.x;
            }
            // The icon, gap, label and optional size form one group, centred in the button. gx =
            // round((w − grupaW) / 2), and each piece is then placed left to right from gx.
            float grupaW = znakP + PionOdstep + tekstW + rozmW;
            float gx = Mathf.Round((w - grupaW) * 0.5f);
            MenuNowe.Znak(b.transform, "pobierz", gx, (h - znakP) * 0.5f, znakP, MenuNowe.Lim, 2.6f);
            tekst.rectTransform.anchoredPosition = new Vector2(gx + znakP + PionOdstep, 0f);
            if (rozm != null) rozm.rectTransform.anchoredPosition = new Vector2(gx + znakP + PionOdstep + tekstW + 8f, 0f);
            MenuNowe.Klik(b, () => { if (MapTilesDownloadUi.I != null && wpis != null) { Debug.Log("[menu2] menu jazdy: POBIERZ TRASĘ " + wpis.routeId + " (bez trenażera)"); MapTilesDownloadUi.I.StartDownload(wpis); } Odswiez(); }).jasnosc = 1.30f;
            y += h;
            // The caption appears when the caller asks for it, and always in the error and offline
            // states so the reason is visible.
            if (opis || blad || brak)
            {
                string op = blad ? "Pobieranie się nie udało. Sprawdź internet." : brak ? "Bez internetu tej trasy nie pobierzesz." : "Pojedziesz bez internetu. Trenażer podłączysz później.";
                // The gap before the caption is g minus 4.
                y += g - 4f;
                var pod = MenuNowe.Napis(P, "PobierzOpis", op, x, y, w, 40f, 12.5f, blad ? Bursztyn : MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.Top, true);
                pod.enableAutoSizing = false; pod.fontSize = 12.5f;
                // Auto-sizing is turned off so the font stays at 12.5. The translated text is
                // measured wrapped at width w, the rect is sized to that height plus 1, and y
                // advances by the same height.
                float podH = Mathf.Ceil(pod.GetPreferredValues(Jezyk.T(op), w, 0f).y);
                pod.rectTransform.sizeDelta = new Vector2(w, podH + 1f);
                y += podH;
            }
            return y;
        }
        /// <summary>Blok POBRANIA dla trasy z <b>częściami</b> — to samo co dla zwykłej paczki,
        /// ale zlicza <b>części</b>.</summary>
        private float BlokPaczekPelnej(RectTransform P, float x, float y, float w, float h, float f, bool krotko, bool opis, float g)
        {
            var t = pelnaWyb;
            int n = t.czesci.Length;
            // StanPelnej returns the state plus braki (the number of parts not yet on disk), the
            // progress, the total bytes, and brak2, which this method shows as the size on the
            // download button.
            MapState St = StanPelnej(t, out int braki, out float prog, out long bytes, out long brak2);
            string ile = Rozmiar(bytes);
            // Pobrana decides which states count as downloaded. There is no remove button here;
            // only a route in the Update state gets the AKTUALIZUJ button, which re-downloads the
            // parts with aktualizuj: true.
            if (Pobrana(St))
            {
                bool nowsza = St == MapState.Update;
                Image paczka = MenuNowe.Prost(P, "Paczka", x, y, w, h, PobOkTlo);
                MenuNowe.Prost(paczka.transform, "Lewa", 0f, 0f, 4f, h, MenuNowe.Lim);
                float znak = Mathf.Min(24f, h - 16f);
                MenuNowe.Znak(paczka.transform, "ok", 16f, (h - znak) * 0.5f, znak, MenuNowe.Lim, 2.8f);
                float tekstX = 16f + znak + PionOdstep;
                float usunW = 0f;
                if (!krotko && nowsza) usunW = MalyGuzik(paczka.transform, "AKTUALIZUJ", w - 16f, h,
                    () => { if (pelnaWyb != null) PobierzCzesci(pelnaWyb, aktualizuj: true); Odswiez(); });
                string podIle = "POBRANA" + (ile.Length > 0 ? " · " + ile : "");
                string podOpis = nowsza ? "jest nowsza wersja mapy" : krotko ? "bez internetu" : "pojedziesz bez internetu";
                Pobo(paczka.transform, tekstX, h, w - tekstX - 16f - (usunW > 0f ? usunW + PionOdstep : 0f), f, podIle, podOpis, MenuNowe.Lim);
                return y + h;
            }
            if (St == MapState.Downloading)
            {
                Image paczka = MenuNowe.Prost(P, "Paczka", x, y, w, h, PobTrwaTlo);
                MenuNowe.Prost(paczka.transform, "Lewa", 0f, 0f, 4f, h, MenuNowe.Niebieski);
                float anulujW = krotko ? 0f : MalyGuzik(paczka.transform, "ANULUJ", w - 16f, h,
                    () => { if (pelnaWyb != null) AnulujCzesci(pelnaWyb); Odswiez(); });
                var (proc, ileT) = Pobo(paczka.transform, 16f, h, w - 32f - (anulujW > 0f ? anulujW + PionOdstep : 0f), f, "POBIERANIE CZĘŚCI", "", Color.white);
                proc.text = ProcentPelnej(prog);
                // The counter shows the parts on disk as n − braki. For example, 5 parts with 2
                // missing give "3 z 5 części na dysku".
                ileT.text = IleCzesci(n - braki, n);
                pobProc = proc;
                pobIle = ileT;
                Image pasek = MenuNowe.Prost(paczka.transform, "Pasek", 0f, h - 5f, w, 5f, new Color(1f, 1f, 1f, 0.12f), false);
                pobPasekW = w;
                pobPasek = MenuNowe.Prost(pasek.transform, "Postep", 0f, 0f, Mathf.Max(1f, w * Mathf.Clamp01(prog)), 5f, MenuNowe.Lim, false).rectTransform;
                return y + h;
            }
            bool blad = St == MapState.Error, brak = St == MapState.Offline;
            var b = MenuNowe.Skos(P, "Pobierz", x, y, w, h, PobDoTlo, PionOdstep, true, true, true);
            float znakP = Mathf.Min(24f, h - 16f);
            var tekst = NapisW(b.transform, "T", blad ? "SPRÓBUJ JESZCZE RAZ" : "POBIERZ CZĘŚCI", 0f, h, f, MenuNowe.Tekst, false, 3f, false, MenuNowe.Tytul, 0f);
            float tekstW = tekst.rectTransform.sizeDelta.x;
            float rozmW = 0f;
            TMPro.TMP_Text rozm = null;
            // Unlike the single package, the button shows the brak2 size rather than the total
            // bytes.
            string rozmTxt = Rozmiar(brak2);
            if (rozmTxt.Length > 0 && !blad)
            {
                rozm = NapisW(b.transform, "R", rozmTxt, 0f, h, Mathf.Round(f * 0.86f * 2f) / 2f, MenuNowe.Tekst2, true, 0f, true, null, 0f);
                rozmW = 8f + rozm.rectTransform.sizeDelta.x;
            }
            float grupaW = znakP + PionOdstep + tekstW + rozmW;
            float gx = Mathf.Round((w - grupaW) * 0.5f);
            MenuNowe.Znak(b.transform, "pobierz", gx, (h - znakP) * 0.5f, znakP, MenuNowe.Lim, 2.6f);
            tekst.rectTransform.anchoredPosition = new Vector2(gx + znakP + PionOdstep, 0f);
            if (rozm != null) rozm.rectTransform.anchoredPosition = new Vector2(gx + znakP + PionOdstep + tekstW + 8f, 0f);
            MenuNowe.Klik(b, () => { if (pelnaWyb != null) { Debug.Log("[menu2] menu jazdy: POBIERZ CZĘŚCI " + pelnaWyb.Id + " (bez trenażera)"); PobierzCzesci(pelnaWyb, aktualizuj: false); } Odswiez(); }).jasnosc = 1.30f;
            y += h;
            if (opis || blad || brak)
            {
                string op = blad ? "Pobieranie się nie udało. Sprawdź internet."
                    : brak ? "Bez internetu tej trasy nie pobierzesz."
                    : "Pełna trasa jedzie, gdy wszystkie części są na dysku.";
                y += g - 4f;
                var pod = MenuNowe.Napis(P, "PobierzOpis", op, x, y, w, 40f, 12.5f, blad ? Bursztyn : MenuNowe.Tekst2, MenuNowe.Gruby, TextAlignmentOptions.Top, true);
                pod.enableAutoSizing = false; pod.fontSize = 12.5f;
                float podH = Mathf.Ceil(pod.GetPreferredValues(Jezyk.T(op), w, 0f).y);
                pod.rectTransform.sizeDelta = new Vector2(w, podH + 1f);
                y += podH;
            }
            return y;
        }
        /// <summary>
        /// Clamps the progress and rounds it to a whole percent. For example, prog = 0.456 gives
        /// the translated heading followed by "46 %".
        /// </summary>
        private static string ProcentPelnej(float prog) => Jezyk.T("POBIERANIE CZĘŚCI") + " " + Mathf.RoundToInt(Mathf.Clamp01(prog) * 100f) + " %";
        /// <summary>
        /// Uses the English wording when Jezyk.En is set, otherwise Polish.
        /// </summary>
        private static string IleCzesci(int k, int n) => Jezyk.En ? k + " of " + n + " parts on disk" : k + " z " + n + " części na dysku";
        /// <summary>
        /// Updates the live progress without rebuilding. Each text is assigned only when it
        /// differs, so frames with no change leave the labels untouched.
        /// </summary>
        private void OdswiezPostep()
        {
            // A selected full route takes precedence. If it is not downloading, the single-package
            // branch is skipped because of the else-if.
            if (pelnaWyb != null && pobProc != null)
            {
                if (StanPelnej(pelnaWyb, out int braki, out float p, out _, out _) == MapState.Downloading)
                {
                    string tekst = ProcentPelnej(p);
                    if (pobProc.text != tekst) pobProc.text = tekst;
                    if (pobIle != null)
                    {
                        string il = IleCzesci(pelnaWyb.czesci.Length - braki, pelnaWyb.czesci.Length);
                        if (pobIle.text != il) pobIle.text = il;
                    }
                    if (pobPasek != null) pobPasek.sizeDelta = new Vector2(Mathf.Max(1f, pobPasekW * Mathf.Clamp01(p)), pobPasek.sizeDelta.y);
                }
            }
            else if (wpis != null && pobProc != null && StanPaczki(wpis, out long bytes, out float prog) == MapState.Downloading)
            {
                string tekst = ProcentPob(prog);
                if (pobProc.text != tekst) pobProc.text = tekst;
                if (pobIle != null)
                {
                    string il = IlePob(bytes, prog);
                    if (pobIle.text != il) pobIle.text = il;
                }
                if (pobPasek != null) pobPasek.sizeDelta = new Vector2(Mathf.Max(1f, pobPasekW * Mathf.Clamp01(prog)), pobPasek.sizeDelta.y);
            }
            // Rows in the list have their own percentage label and bar. Rows without a label are
            // skipped, and a row is updated only while its route is downloading.
            foreach (var wiersz in wiersze.Values)
            {
                if (wiersz.proc == null) continue;
                var pz = PozId(wiersz.id);
                if (pz != null && StanPoz(pz, out float postep) == MapState.Downloading)
                {
                    string procTxt = Mathf.RoundToInt(Mathf.Clamp01(postep) * 100f) + " %";
                    if (wiersz.proc.text != procTxt)
                    {
                        wiersz.proc.text = procTxt;
                        if (wiersz.procTlo != null)
                        {
                            // The label and its background are resized to fit the new text. The
                            // background width is the label's x + text width + 8, and it is
                            // anchored so its right edge meets the list's right edge.
                            float procW = Mathf.Ceil(wiersz.proc.GetPreferredValues(procTxt, PodX, 19f).x) + 1f;
                            wiersz.proc.rectTransform.sizeDelta = new Vector2(procW, wiersz.proc.rectTransform.sizeDelta.y);
                            float tloW = wiersz.proc.rectTransform.anchoredPosition.x + procW + 8f;
                            wiersz.procTlo.rectTransform.sizeDelta = new Vector2(tloW, wiersz.procTlo.rectTransform.sizeDelta.y);
                            wiersz.procTlo.rectTransform.anchoredPosition = new Vector2(U.lista.width - tloW, 0f);
                        }
                    }
                    // The row bar spans the list width scaled by the progress, with a 2 px
                    // minimum.
                    if (wiersz.procPasek != null) wiersz.procPasek.sizeDelta = new Vector2(Mathf.Max(2f, U.lista.width * Mathf.Clamp01(postep)), wiersz.procPasek.sizeDelta.y);
                }
            }
            // Runs after all progress updates on every call, even when nothing was downloading.
            OdswiezDolPion();
        }
        /// <summary>Wiersz trasy po <i>id</i> — zwykłej albo pełnej.</summary>
        private MenuJazdy.Poz PozId(string id)
        {
            // Regular routes are searched first, so if a full route shares an id, the regular one
            // is returned.
            foreach (var p in poz)  { if (p.e.routeId == id) return p; }
            foreach (var p in pelne) { if (p.Id == id) return p; }
            return null;
        }

        /// <summary>
        /// Rebuilds the tablet profile area. The old content is cleared before the wpis check, so
        /// with no route selected the area stays empty.
        /// </summary>
        private void BudujProfilTabletu()
        {
            if (wybProfil == null) return;
            Wyczysc(wybProfil);
            if (wpis == null) return;
            var a = U;
            float pw = a.profT.width, ph = a.profT.height, py = a.profT.y;
            if (widokTrasy)
            {
                // In route view the panel may grow upward so it starts just under the view. For
                // example, py = 700 and top = 650 give ph += 50 and py = 650. It only grows and
                // never moves down.
                float top = a.krokTop + 58f + (bieg ? bokWidoku : Mathf.Max(bokWidoku, 492f)) + 16f;
                if (top < py) { ph += py - top; py = top; }
            }
            EventUi.TopLeft(wybProfil, a.profT.x, py, pw, ph);
            // Route view uses BudujProfil across the whole area and skips the header, chart and
            // axis labels built below.
            if (widokTrasy) { BudujProfil(wybProfil, 0, 0, pw, ph); return; }
            var panel = MenuNowe.Prost(wybProfil, "Profil", 0, 0, pw, ph, PolePanel, true);
            bool ok = ZakresProfilu(out float mn, out float mx);
            NapisW(panel.transform, "N", "PROFIL TRASY", 20f, 18f, 14f, MenuNowe.Podpis, false, 5f, false, MenuNowe.TytulLzejszy, 15f);
            // When ZakresProfilu finds a range, the caption shows the height difference and the
            // length, such as "różnica wysokości 340 m · 42.5 km"; otherwise it shows a translated
            // note that the profile appears after the map is downloaded.
            string opis = ok ? (Jezyk.En ? "elevation range " : "różnica wysokości ") + Mathf.RoundToInt(mx - mn) + " m · " + Jezyk.Liczba(KartaWpis.km, "0.0") + " km" : Jezyk.T("profil pojawi się po pobraniu mapy");
            var opisT = NapisW(panel.transform, "O", opis, 0f, 19f, 15f, MenuNowe.Tekst2, false, 0f, true, null, 15f);
            // The caption is right-aligned 20 px from the edge after its width is measured.
            opisT.rectTransform.anchoredPosition = new Vector2(pw - 20f - opisT.rectTransform.sizeDelta.x, -15f);
            // The chart height leaves room for a 10 px gap and two 14 px amounts below it for the
            // axis labels, and never drops below 20.
            float wtop = 44f, wys = Mathf.Max(20f, ph - wtop - 10f - 14f - 14f);
            if (ok) WykresProfilu(panel.transform, 20f, wtop, pw - 40f, wys);
            float osiY = wtop + wys + 10f;
            // Five distance labels at 0, 25, 50, 75 and 100 %. The first is left-aligned at 20,
            // the last is right-aligned, and the middle ones are centred. For example, pw = 440
            // and j = 2 centre the label on x = 220.
            for (int j = 0; j < 5; j++)
            {
                float t = j / 4f;
                var kt = NapisW(panel.transform, "Km" + j, Jezyk.Liczba(KartaWpis.km * t, "0.0") + " km", 0f, 18f, 14f, MenuNowe.Tekst2, false, 0f, true, null, osiY);
                float szk = kt.rectTransform.sizeDelta.x;
                float kx = j == 0 ? 20f : (j == 4 ? pw - 20f - szk : 20f + t * (pw - 40f) - szk * 0.5f);
                kt.rectTransform.anchoredPosition = new Vector2(kx, -osiY);
            }
            // The whole panel acts as a button that opens the route view.
            MenuNowe.Klik(panel, PokazTrase).jasnosc = 1.15f;
        }
        /// <summary>Mapa Polski — krok 1.</summary>
        private void BudujMapeKroku1(RectTransform rodzic)
        {
            // Resets the map caches and flags, because the map widget is rebuilt from scratch on
            // each call.
            var a = U;
            mapaIle.Clear();
            mapaEtk.Clear();
            mapaDym = null;
            mapaZalegla = false;
            mapaBrudna = false;
            mapaWybOst = "";
            float w = a.mapa.width, h = a.mapa.height;
            float dh = h - a.legH;
            mapaBox = MenuNowe.Pusty(rodzic, "MapaPolski", a.mapa.x, a.mapa.y, w, h);
            var okno = MenuNowe.Pusty(mapaBox, "Okno", 0f, 0f, w, dh);
            // The separate Canvas with RectMask2D clips the map to the window above the legend.
            // Its own GraphicRaycaster lets clicks reach graphics on that nested canvas.
            okno.gameObject.AddComponent<Canvas>();
            okno.gameObject.AddComponent<GraphicRaycaster>();
            okno.gameObject.AddComponent<RectMask2D>();
            // The map starts a.gora below the window top and keeps a minimum height of 40.
            var mob = MenuNowe.Pusty(okno, "Mapa", 0f, a.gora, w, Mathf.Max(40f, dh - a.gora));
            mapaW = mob.gameObject.AddComponent<TrasyMapaPolska>();
            mapaW.raycastTarget = true;
            mapaW.kropkiPlaskie = true;
            mapaW.margines = 0f;
            mapaW.wypelnienie = new Color32(14, 29, 80, 255);
            mapaW.granica = new Color32(52, 71, 133, 255);
            mapaW.granicaGr = 1.2f;
            mapaW.obrys = MenuNowe.Lim;
            mapaW.obrysGr = a.obrys;
            mapaW.Klik = KlikMapyPolski;
            // A view change only marks the map as dirty; other code acts on the flag.
            mapaW.Widok = () => { mapaBrudna = true; };
            mapaWarstwa = MenuNowe.Pusty(okno, "Nakladki", 0f, 0f, w, dh);
            // The zoom buttons are placed right to left from the right edge, ODDAL first and
            // PRZYBLIŻ 8 px to its left. mapaZoomW holds the total width of the pair.
            float zx = w;
            float zh = a.zh;
            var caly = PrzyciskMapy(mapaBox, "Oddal", "ODDAL", zh, a.zf,
                () => { if (mapaW != null) mapaW.CalaPolska(); });
            zx -= caly.sizeDelta.x;
            caly.anchoredPosition = new Vector2(zx, 0f);
            var przybl = PrzyciskMapy(mapaBox, "Przybliz", "PRZYBLIŻ", zh, a.zf,
                () => PrzyblizMape(1.7f));
            zx -= 8f + przybl.sizeDelta.x;
            przybl.anchoredPosition = new Vector2(zx, 0f);
            mapaZoomW = w - zx;
            mapaZoomH = zh;
            Legenda(mapaBox, w, h);
        }
        /// <summary>
        /// The button is created 40 wide, then resized to fit its label with 14 px padding on each
        /// side.
        /// </summary>
        private RectTransform PrzyciskMapy(RectTransform rodzic, string nazwa, string napis, float h, float f, UnityAction akcja)
        {
            var btn = MenuNowe.Skos(rodzic, nazwa, 0f, 0f, 40f, h, ChipTlo, 7f, true, true, true);
            var tx = NapisW(btn.transform, "T", napis, 14f, h, f, MenuNowe.Tekst, true, 8f, false, null, 0f);
            float bw = 14f + tx.rectTransform.sizeDelta.x + 14f;
            btn.rectTransform.sizeDelta = new Vector2(bw, h);
            MenuNowe.Klik(btn, akcja).jasnosc = 1.30f;
            return btn.rectTransform;
        }
        /// <summary>
        /// Draws one coloured dot and name for each of the first four RodzajTrasy values, then a
        /// sample pill with the count 3 and its explanation. If the row is wider than w it is
        /// scaled down evenly; for example, lx = 600 and w = 480 give a scale of 0.8.
        /// </summary>
        private void Legenda(RectTransform rodzic, float w, float h)
        {
            var a = U;
            var leg = MenuNowe.Pusty(rodzic, "Legenda", 0f, h - 20f, w, 20f);
            float lx = 0f;
            float f = a.lf;
            for (int i = 0; i < 4; i++)
            {
                var rodzaj = (RodzajTrasy)i;
                var kr = MenuNowe.Pusty(leg, "K_" + i, lx, 5f, 10f, 10f).gameObject.AddComponent<UiKropka>();
                kr.color = KolorRodzaju(rodzaj);
                kr.raycastTarget = false;
                lx += 18f;
                var t = NapisW(leg, "T_" + i, NazwaLegendy(rodzaj), lx, 20f, f, MenuNowe.Tekst2, false, 0f, false, null, 0f);
                lx += t.rectTransform.sizeDelta.x + 22f;
            }
            float pigW = Pigulka(leg, "Przyklad", lx, 0f, 20f, PionOdstep, 3, 4f, 0f).sizeDelta.x;
            lx += pigW + 8f;
            var osT = NapisW(leg, "T_osoby", "osoby na trasie teraz", lx, 20f, f, MenuNowe.Tekst2, false, 0f, false, null, 0f);
            lx += osT.rectTransform.sizeDelta.x;
            if (lx > w) leg.localScale = new Vector3(w / lx, w / lx, 1f);
        }
        private static string NazwaLegendy(RodzajTrasy r)
        {
            // Any value other than the first three is labelled Triathlon.
            return r == RodzajTrasy.Wirtualne ? "Wirtualne" : r == RodzajTrasy.Kolarskie ? "Kolarskie" : r == RodzajTrasy.Biegowe ? "Biegowe" : "Triathlon";
        }
        /// <summary>
        /// Builds a pill with a person icon and a count; counts above 99 show as "99+". The width
        /// is at least h and the content is centred. For example, f = 10, a text width of 12 and
        /// pad = 4 give ikona = 9, trescW = 22 and a width of 30.
        /// </summary>
        private RectTransform Pigulka(RectTransform rodzic, string nazwa, float x, float y, float h, float f, int n, float pad, float ring)
        {
            var pig = MenuNowe.Pusty(rodzic, nazwa, x, y, h, h).gameObject.AddComponent<UiPigulka>();
            pig.color = MenuNowe.Lim;
            pig.raycastTarget = false;
            // The ring is set only for a positive width; otherwise the pill keeps its default ring
            // settings.
            if (ring > 0f) { pig.ring = MenuNowe.Granat; pig.ringW = ring; }
            string txt = n > 99 ? "99+" : n.ToString();
            float ikona = Mathf.Round(f * 0.9f);
            var liczba = NapisW(pig.transform, "T", txt, 0f, h, f, Granat2, true, 0f, true, null, 0f);
            float lw = liczba.rectTransform.sizeDelta.x;
            float trescW = ikona - 1f + 2f + lw;
            float szer = Mathf.Max(h, trescW + pad * 2f);
            float gx = (szer - trescW) * 0.5f;
            MenuNowe.Znak(pig.transform, "osoba", gx - 1f, (h - ikona) * 0.5f, ikona, Granat2, 2.4f);
            liczba.rectTransform.anchoredPosition = new Vector2(gx - 1f + ikona + 2f, 0f);
            ((RectTransform)pig.transform).sizeDelta = new Vector2(szer, h);
            return pig.rectTransform;
        }
    }
}
