/*
 * Builds the route-choice side of the ride menu. ZbierzTrasy turns catalog entries into positions
 * in poz, then ZbierzPelne joins the parts of each multi-part cycle into synthetic full-route
 * positions in pelne. Selection state is kept in wpis (the single entry, or the first part of a
 * full route), pelnaWyb (the selected full route) and pelnaOst (its last id). WybierzTrase and
 * PrzywrocPelna keep the route manager's candidate in step with that state. StanPelnej folds the
 * download state of every part into one state, which NapisPelnej and GoPelna use before a full
 * ride starts. The file also draws the resistance and CdA panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using GarvoRia.Core;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// True only when neither Workout nor Ftp is set; PrzywrocPelna reselects a full route only
        /// in that case.
        /// </summary>
        private bool PelneWidoczne { get { return !Workout && !Ftp; } }

        /// <summary>
        /// When nothing is selected this returns an empty string. WybierzTrase compares it with the
        /// new position's Id to detect a real change.
        /// </summary>
        private string WybranyId()
        {
            return pelnaWyb == null ? (wpis == null ? "" : wpis.routeId) : pelnaWyb.Id;
        }

        /// <summary>
        /// The card shows the combined entry of a selected full route, otherwise the single entry.
        /// </summary>
        private RouteEntry KartaWpis
        {
            get { return pelnaWyb == null ? wpis : pelnaWyb.e; }
        }

        private void PanelOporu(RideOptsCfg c)
        {
            // Without an entry the grade is 0, which drops the example sentence (threshold 0.05).
            // With 8 % and DiffPct 50 the sentence reads 8 → 4, since 8 × 50 / 100 = 4.
            float gr = wpis != null ? wpis.maxGradePct : 0f;
            float r = Naglowek(panelR, "OPÓR PRZEWYŻSZEŃ",
                "Jak mocno trenażer oddaje podjazdy." + (gr > 0.05f ? " Na tej trasie najostrzejsze " + Pl1(gr) + " % poczujesz jak " + Pl1(gr * st.DiffPct / 100f) + " %." : ""));
            // zyw is passed to every preset row and also gates the fine stepper below.
            bool zyw = PanelOk && !Cps && !ErgOn && c.ro_diff_on != 0;
            bool tel = fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion;

            // Presets are limited to the configured range. With min 25 and max 125 this leaves 25,
            // 50, 75, 100 and 125.
            var pr = new List<int>();
            foreach (int v in new[]{0, 25, 50, 75, 100, 125, 150})
                if (v >= c.ro_diff_min && v <= c.ro_diff_max) pr.Add(v);
            // With more than five presets the rows shrink to 44 with a 6 gap so they fit;
            // otherwise they are 54 with an 8 gap.
            float hPr = pr.Count > 5 ? 44f : 54f;
            float odsP = pr.Count > 5 ? 6f : 8f;
            // Phone layouts keep rows at least 48 high with a 6 gap.
            if (tel)
            {
                hPr = Mathf.Max(hPr, 48f);
                odsP = 6f;
            }
            foreach (int v in pr)
            {
                // This local copy is what the click handler captures; it sets DiffPct and redraws.
                int m = v;
                RectTransform z = Pozycja(panelR, 20f, r, PW - 40f, hPr, st.DiffPct == m, zyw, null, m.ToString() + " %", null, null, null, () => { st.DiffPct = m; Odswiez(); }, TelGora);
                MenuNowe.Napis(z, "O", OporOpis(m), 164f, 0f, PW - 216f, hPr, tel ? 15f : 13.5f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.MidlineLeft);
                UiZnak klin = MenuNowe.Znak(z, "klinPelny", 16f, (hPr - 34f) * 0.5f, 44f, st.DiffPct == m ? MenuNowe.Lim : MenuNowe.Jasny, 2f);
                klin.rectTransform.sizeDelta = new Vector2(44f, 34f);
                // The wedge fill grows with the preset: 0 → 0.06, 75 → 0.56, and 150 gives 1.06,
                // which is clamped to 1.
                klin.param = Mathf.Clamp01(m / 150f + 0.06f);
                // r runs down the panel, one row plus its gap per preset.
                r += hPr + odsP;
            }

            // The ±5 stepper appears only when the controls are live.
            if (zyw)
            {
                float h = (fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion) ? 48f : 42f;
                MenuNowe.Napis(panelR, "Dokl", "DOKŁADNIE", 22f, r + 6f, PW - 274f, 40f, tel ? 12.5f : 11f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 3f;
                // The step is clamped to the configured minimum: with min 0 and value 3 the result
                // is 0, not −2.
                MenuNowe.Guzik(panelR, "Mniej", "−", PW - 244f, r + 4f, 52f, h, MenuNowe.Niebieski, Color.white, 22, () => { st.DiffPct = Mathf.Max(c.ro_diff_min, st.DiffPct - 5); Odswiez(); }, 7f);
                MenuNowe.Prost(panelR, "WartTlo", PW - 186f, r + 4f, 104f, h, MenuNowe.Pole);
                MenuNowe.Napis(panelR, "Wart", st.DiffPct + " %", PW - 186f, r + 4f, 104f, h, 22f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.Center);
                // Likewise clamped to the configured maximum.
                MenuNowe.Guzik(panelR, "Wiecej", "+", PW - TelGora, r + 4f, 52f, h, MenuNowe.Niebieski, Color.white, 22, () => { st.DiffPct = Mathf.Min(c.ro_diff_max, st.DiffPct + 5); Odswiez(); }, 7f);
                r += h + PionOdstep;
                // panelDol keeps the largest bottom edge drawn so far, taking r − 8 for this
                // block.
                panelDol = Mathf.Max(panelDol, r - 8f);
            }

            // The reason is picked in priority order: panel, Cps, ERG, config switch. It is empty
            // when everything is live, and then the general note is shown unflagged.
            string p = !PanelOk ? NPanel :
                Cps ? "Twój miernik mocy nie zmienia oporu, ta opcja nic tu nie zmieni." :
                ErgOn ? "W ERG trenażer trzyma moc z treningu. Opór przewyższeń zadziała, gdy wyłączysz ERG." :
                c.ro_diff_on == 0 ? "To ustawienie jest wspólne dla wszystkich zawodników." : "";
            Uwaga(panelR, r + 6f, p.Length > 0 ? p : "Prędkości w grze to nie zmienia: pod górę i tak zwolnisz, bo liczą się Twoje waty i waga.", p.Length > 0);
        }

        private void PanelPozycji()
        {
            // This panel is read-only: it shows st.Cda and has no controls.
            float r = Naglowek(panelR, "POZYCJA", "CdA to opór powietrza sylwetki z rowerem. Wyższy i cięższy zawodnik stawia większy opór.");
            float h = kompakt ? 150f : 196f;
            Image srt = MenuNowe.Prost(panelR, "Stala", 20f, r, PW - 40f, h, MenuNowe.Pole);
            MenuNowe.Obwodka(srt.transform, MenuNowe.Ramka, 2f);
            MenuNowe.Znak(srt.transform, "klodka", 18f, 16f, 18f, MenuNowe.Podpis, 1.8f);
            MenuNowe.Napis(srt.transform, "N", "WARTOŚĆ STAŁA", 44f, 14f, PW - 104f, 22f, (fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion) ? 13f : 12f, MenuNowe.Podpis, MenuNowe.Tytul, TextAlignmentOptions.MidlineLeft).characterSpacing = 3f;
            MenuNowe.Napis(srt.transform, "W", PlCda(st.Cda), 18f, 44f, PW - 76f, kompakt ? 54f : 70f, kompakt ? 44f : 56f, MenuNowe.Lim, MenuNowe.Gruby, TextAlignmentOptions.MidlineLeft);
            // ZSylwetki picks between the per-rider text and the shared-value text, here and in
            // the note below.
            MenuNowe.Napis(srt.transform, "O", ZSylwetki ? "Twoje CdA, policzone z Twojego wzrostu i wagi. Tu się go nie zmienia." : "Takie CdA ma każdy zawodnik. Tu się go nie zmienia.", 18f, kompakt ? 100f : 122f, PW - 76f,
                kompakt ? 44f : 62f, (fmt == FormatMenu.TelPoz || fmt == FormatMenu.TelPion) ? 15f : 14f, MenuNowe.Tekst2, MenuNowe.Tekstowy, TextAlignmentOptions.TopLeft, true);
            // This keeps panelDol at least as low as the card's bottom edge.
            panelDol = Mathf.Max(panelDol, r + h);
            Uwaga(panelR, r + h + 16f, ZSylwetki ? "Z tym CdA jedziesz każdą jazdę i wyścigi Ligi. Wzrost podajesz raz, potem jest zamrożony." : "Na etapach Ligi CdA ustawia się samo z Twojego wzrostu i wagi. Wzrost podajesz raz w profilu na profil-zawodnika.example.", false);
        }

        /// <summary>
        /// Null becomes empty, then the value is trimmed and lower-cased invariantly: "  Tour "
        /// gives "pelna:tour".
        /// </summary>
        static string PelnaId(string cykl) { return "pelna:" + (cykl ?? "").Trim().ToLowerInvariant(); }

        /// <summary>
        /// The default branch covers triathlon and any other enum value.
        /// </summary>
        static Color KolorRodzaju(RodzajTrasy r)
        {
            switch (r)
            {
                case RodzajTrasy.Bieg: return KolBieg;
                case RodzajTrasy.Kolarska: return KolKolarska;
                case RodzajTrasy.Wirtualna: return KolWirtualna;
                default: return KolTriathlon;
            }
        }
        /// <summary>
        /// As above, the default branch is triathlon.
        /// </summary>
        static string RodzajMaly(RodzajTrasy r)
        {
            switch (r)
            {
                case RodzajTrasy.Bieg: return "trasa biegowa";
                case RodzajTrasy.Kolarska: return "trasa kolarska";
                case RodzajTrasy.Wirtualna: return "trasa wirtualna";
                default: return "trasa triathlonu";
            }
        }

        /// <summary>
        /// Both lists are cleared first, so a missing catalog leaves them empty rather than stale.
        /// </summary>
        private void ZbierzTrasy()
        {
            poz.Clear();
            pelne.Clear();
            RouteCatalog cat = Katalog(menu != null ? menu.routeManager : null);
            if (cat == null || cat.entries == null) return;
            for (int i = 0; i < cat.entries.Length; i++)
            {
                RouteEntry e = cat.entries[i];
                // Entries with no routeIndex or routeId are skipped, as are those the gate
                // disables.
                if (e == null || e.routeIndex < 0 || string.IsNullOrEmpty(e.routeId)) continue;
                if (RouteGate.IsDisabled(e.routeId)) continue;
                // Entries from collective folders get an empty cykl, and their title is built with
                // that flag.
                bool zb = RouteBrowser.FolderZbiorczy(e.cycle);
                Poz p = new Poz { idx = i, e = e };
                p.rodzaj = TrasyMapaLogika.Rodzaj(e.cycle, e.name, e.tylkoBieg, e.lat, e.lon);
                p.cykl = zb || e.cycle == null ? "" : e.cycle;
                p.tytul = TrasyMapaLogika.Tytul(e.cycle, e.name, zb);
                // The search key joins title, name, city, cycle, its short form, region and filter
                // name, then normalizes the result.
                p.klucz = TrasyMapaLogika.Norm(p.tytul + " " + e.name + " " + e.city + " " + e.cycle + " " + TrasyMapaLogika.Skrot(e.cycle) + " " + e.region + " " + TrasyMapaLogika.NazwaFiltra(p.rodzaj));
                TrasyMapaLogika.Punkt(e.lat, e.lon, out p.mx, out p.my);
                // ko is the index in KafleGora, -1 when absent. Together with rodzaj and bieg it
                // feeds both the ordering key and the novelty key.
                int ko = RouteGate.KafleGora.IndexOf(e.routeId);
                p.kolejnosc = TrasyMapaLogika.KluczKolejnosci(ko, p.rodzaj, bieg);
                p.nowa = RouteGate.Nowe.Contains(e.routeId);
                p.nowosc = TrasyMapaLogika.KluczNowosci(ko, p.nowa,
                    TrasyMapaLogika.MiejsceWydania(e.routeId, RouteGate.Wydane), p.rodzaj, bieg);
                poz.Add(p);
            }
            // This must run after poz is filled, because full routes are built from it.
            ZbierzPelne();
        }

        internal static float Przewyzszenie(RouteEntry e)
        {
            // elevM wins when above 0.5, else elevGainM is used: elevM 0 with a gain of 420 gives
            // 420. For full routes ZbierzPelne stores the parts' sum in elevM.
            return e.elevM > 0.5f ? e.elevM : e.elevGainM;
        }

        private IEnumerable<string> CykleTras()
        {
            // Yields lazily, including empty cykl values.
            foreach (Poz p in poz) yield return p.cykl;
        }

        private Poz PozWpisu()
        {
            // A selected full route wins. Otherwise the first pass matches by object and the
            // second by routeId, case-sensitively.
            if (pelnaWyb != null) return pelnaWyb;
            if (wpis == null) return null;
            foreach (Poz p in poz)
                if (p.e == wpis) return p;
            foreach (Poz p in poz)
                if (p.e.routeId == wpis.routeId) return p;
            return null;
        }

        private void WybierzTrase(Poz p)
        {
            if (p == null) return;
            // This is computed before pelnaWyb changes, so it compares against the old selection.
            bool nowa = WybranyId() != p.Id;
            pelnaWyb = p.JestPelna ? p : null;
            pelnaOst = p.JestPelna ? p.Id : "";
            // A single route clears any pending full-route choice. A full route carries on as its
            // first part, so wpis, candidate and options all come from part one.
            if (!p.JestPelna) KilkaTrasJazda.ZapomnijPelna();
            else p = p.pierwsza;   // stan trasy i ustawienia to pierwsza czesc
            // Choosing a full route whose first part is already wpis skips the reload block.
            bool nowaTrasa = wpis == null || wpis.routeId != p.e.routeId;
            wpis = p.e;
            RouteManager rm = menu != null ? menu.routeManager : null;
            // kandydat stays empty when the manager already has this routeIndex selected.
            // Otherwise it holds the routeId, which the log calls a candidate loaded after JEDŹ.
            kandydat = rm != null && rm.Selected == p.e.routeIndex ? "" : p.e.routeId;
            // This records the manager's selection at this moment, or -1 without a manager.
            kandydatPrzy = rm != null ? rm.Selected : -1;
            rozw = "";
            wskazuje = false;
            // An open window that is not visible for full routes gets closed.
            if (pelnaWyb != null && okno.Length > 0 && !Widoczna(okno)) okno = "";
            if (nowaTrasa)
            {
                // Outside run mode, the remembered ghost and Trasy are restored for RouteId()
                // before the state-dependent setup.
                if (!bieg) { st.GhostRide = RideOptions.RememberedGhost(RouteId()); st.Trasy = RideOptions.RememberedTrasy(RouteId()); }
                KilkaZeStanu();
                InitStart();
                LoadSegs();
                GarvoRia.Core.RideOptsCfg cfgG = Cfg;
                // The ghost list is requested only when both bots and ghosts are enabled in the
                // config.
                if (cfgG.ro_bots_on != 0 && cfgG.ro_ghost_on != 0)
                    RideGhosts.RequestList(Bridge, RouteId());
                Debug.Log("[menu2] menu jazdy: trasa " + p.e.routeId + (kandydat.Length > 0 ? " (kandydat, świat wczyta się po JEDŹ)" : " (wczytana)"));
            }
            if (nowa && pelnaWyb != null)
                Debug.Log("[menu2] menu jazdy: " + pelnaWyb.Id + ", " + pelnaWyb.pelna.Length + " części od " + p.e.routeId);
            Odswiez();
        }

        private void PokazTrase()
        {
            // Without an entry nothing happens. Otherwise this switches to route view, closing any
            // window and clearing rozw.
            if (wpis == null) return;
            widokTrasy = true;
            okno = "";
            wskazuje = false;
            rozw = "";
            Odswiez();
        }
        private void OtworzOkno(string id)
        {
            // Opening the same id again while in route view closes it. Route view stays on only
            // when there is an entry, and a scroll is requested whenever a window is open.
            okno = okno == id && widokTrasy ? "" : id;
            widokTrasy = wpis != null;
            wskazuje = false;
            rozw = "";
            przewinDoOkna = okno.Length > 0;
            Odswiez();
        }

        private void ZbierzPelne()
        {
            pelne.Clear();
            // These lightweight records are all PelnaTrasa sees of each position.
            List<PelnaTrasa.Wpis> wpisy = new List<PelnaTrasa.Wpis>(poz.Count);
            foreach (Poz p in poz) wpisy.Add(new PelnaTrasa.Wpis(p.e.routeId, p.e.name, p.e.cycle));
            foreach (string klucz in PelnaTrasa.Cykle(wpisy))
            {
                string[] czesci = PelnaTrasa.Czesci(wpisy, klucz);
                // Keys without a part list are skipped.
                if (czesci == null) continue;
                List<Poz> szuk = new List<Poz>(czesci.Length);
                // Each part id is resolved case-insensitively to the first matching position.
                foreach (string czesc in czesci)
                    foreach (Poz p in poz)
                        if (string.Equals(p.e.routeId, czesc, StringComparison.OrdinalIgnoreCase))
                            { szuk.Add(p); break; }
                // If any part is missing from poz, for example one the gate disabled, the whole
                // full route is dropped.
                if (szuk.Count != czesci.Length) continue;
                Poz pierwsza = szuk[0];
                // In run mode only full routes whose first part is a run route are kept.
                if (bieg && pierwsza.rodzaj != RodzajTrasy.Bieg) continue;
                RouteEntry[] czesciE = new RouteEntry[szuk.Count];
                string[] nazwy = new string[szuk.Count];
                float msl = 0f;
                for (int i = 0; i < szuk.Count; i++)
                {
                    czesciE[i] = szuk[i].e;
                    nazwy[i] = szuk[i].e.name;
                    // Two parts climbing 300 and 450 give 750.
                    msl += Przewyzszenie(szuk[i].e);                 // pelna = suma czesci
                }
                // The first part's cycle is used, falling back to the key when it is empty.
                string cyklP = string.IsNullOrEmpty(pierwsza.e.cycle) ? klucz : pierwsza.e.cycle;
                string tytulP = PelnaTrasa.Tytul(cyklP);
                RouteEntry pe = RouteEntry.Calosc(czesciE, tytulP, 360);
                if (pe == null) continue;
                // The climb sum overwrites whatever elevM Calosc produced.
                pe.elevM = msl;
                // idx -1 marks a position with no catalog slot. Map point, ordering and novelty
                // come from the first part. The key adds fixed search words and the first part's
                // key, so its searches also find the full route.
                pelne.Add(new Poz
                {
                    idx = -1, e = pe, rodzaj = pierwsza.rodzaj, cykl = pierwsza.cykl,
                    tytul = tytulP, mx = pierwsza.mx, my = pierwsza.my,
                    kolejnosc = pierwsza.kolejnosc, nowosc = pierwsza.nowosc, nowa = pierwsza.nowa,
                    klucz = TrasyMapaLogika.Norm(tytulP + " pelna trasa calosc cala full route " + cyklP) + " " + pierwsza.klucz,
                    pelna = czesci, pelnaNazwy = nazwy, czesci = czesciE, pierwsza = pierwsza
                });
            }
            if (pelne.Count > 0)
                Debug.Log("[menu2] menu jazdy: pełna trasa na liście: " +
                          string.Join(", ", pelne.ConvertAll(q => q.Id + " (" + q.pelna.Length + " części)").ToArray()));
        }

        /// <summary>
        /// Full-route titles pass through Jezyk.T; single titles are shown as they are.
        /// </summary>
        static string TytulPoz(Poz p) { return p == null ? "" : (p.JestPelna ? Jezyk.T(p.tytul) : p.tytul); }
        static int OsobyPoz(Poz p)
        {
            if (p == null) return 0;
            // Negative counts are clamped to 0, per route and per part: parts at 3, -1 and 2 give
            // 5.
            if (!p.JestPelna) return Mathf.Max(0, RoutePresence.NaSwiezo(p.e.routeId));
            int s = 0;
            foreach (RouteEntry c in p.czesci) s += Mathf.Max(0, RoutePresence.NaSwiezo(c.routeId));
            return s;
        }
        int OsobyWyb()
        {
            // With no selection this is 0; a full route sums its parts.
            return pelnaWyb == null ? (wpis == null ? 0 : Mathf.Max(0, RoutePresence.NaSwiezo(wpis.routeId))) : OsobyPoz(pelnaWyb);
        }

        static MapState StanPelnej(Poz p, out int brak, out float prog, out long bajty, out long bajtyBrak)
        {
            // Every out value starts at zero. bajty then sums every part, while bajtyBrak sums
            // only the parts not yet present.
            brak = 0; prog = 0f; bajty = 0; bajtyBrak = 0;
            // With no parts the state is Download and all outputs are zero.
            if (p == null || p.czesci == null || p.czesci.Length == 0) return MapState.Download;
            bool cAktywne = false, cBlad = false, cOffline = false, cAktual = false;
            float suma = 0f;
            foreach (RouteEntry c in p.czesci)
            {
                long cb; float cp;
                MapState cs = StanPaczki(c, out cb, out cp);
                bajty += cb;
                // A present part counts as 1 toward progress, and one needing an update marks the
                // whole as Update.
                if (Pobrana(cs)) { suma += 1f; cAktual |= cs == MapState.Update; continue; }
                brak++;
                bajtyBrak += cb;
                // A downloading part adds its clamped fraction; error and offline parts add
                // nothing.
                if (cs == MapState.Downloading) { cAktywne = true; suma += Mathf.Clamp01(cp); }
                else if (cs == MapState.Error) cBlad = true;
                else if (cs == MapState.Offline) cOffline = true;
            }
            // Progress is averaged over the parts: two ready and one at 0.5 out of three gives 2.5
            // / 3 ≈ 0.83.
            prog = suma / p.czesci.Length;
            // Priority: all present gives Update or Ready. Otherwise any downloading part gives
            // Downloading, then Error, then Offline, else Download.
            if (brak == 0) return cAktual ? MapState.Update : MapState.Ready;
            if (cAktywne) return MapState.Downloading;
            if (cBlad) return MapState.Error;
            if (cOffline) return MapState.Offline;
            return MapState.Download;
        }

        static MapState StanPoz(Poz p, out float prog)
        {
            if (p.JestPelna) { int b; long bajty, bajtyBr; return StanPelnej(p, out b, out prog, out bajty, out bajtyBr); }
            long cb;
            return StanPaczki(p.e, out cb, out prog);
        }

        MapState StanWyb(out long bajty, out float prog)
        {
            if (pelnaWyb != null) { int b; long bajtyBr; return StanPelnej(pelnaWyb, out b, out prog, out bajty, out bajtyBr); }
            return StanPaczki(wpis, out bajty, out prog);
        }

        // Pobiera tylko to, czego brakuje.
        void PobierzCzesci(Poz p, bool aktualizuj)
        {
            MapTilesDownloadUi ui = MapTilesDownloadUi.I;
            if (ui == null || p == null || p.czesci == null) return;
            int brak = 0;
            foreach (RouteEntry c in p.czesci)
            {
                long cb; float cp;
                MapState s = StanPaczki(c, out cb, out cp);
                // Ready, downloading and offline parts are skipped, and Update parts are skipped
                // unless aktualizuj is set. Parts in Error or Download are started again.
                if (s == MapState.Ready || s == MapState.Downloading || s == MapState.Offline) continue;
                if (s == MapState.Update && !aktualizuj) continue;
                ui.StartDownload(c);
                brak++;
            }
            // brak here counts the downloads started, not all missing parts.
            Debug.Log("[pelna] " + p.tytul + ": pobieram części: " + brak + (aktualizuj ? " (aktualizacja)" : ""));
        }

        void AnulujCzesci(Poz p)
        {
            MapTilesDownloadUi ui = MapTilesDownloadUi.I;
            if (ui == null || p == null || p.czesci == null) return;
            foreach (RouteEntry c in p.czesci)
            {
                long cb; float cp;
                // Only parts still downloading are cancelled; finished parts stay on disk.
                if (StanPaczki(c, out cb, out cp) == MapState.Downloading) ui.Anuluj(c);
            }
            Debug.Log("[pelna] " + p.tytul + ": pobieranie części anulowane");
        }

        string NapisPelnej()
        {
            // This needs pelnaWyb to be set, as it is dereferenced at once.
            Poz p = pelnaWyb; int czesci = p.czesci.Length;
            int brak; float prog; long bajty, bajtyBr;
            MapState s = StanPelnej(p, out brak, out prog, out bajty, out bajtyBr);
            switch (s)
            {
                case MapState.Ready:
                case MapState.Update: return (bieg ? "BIEGNIJ" : "JEDŹ") + " PEŁNĄ TRASĘ";
                // The first number is the parts already present: 4 parts with 1 missing shows 3/4.
                case MapState.Downloading: return "POBIERANIE CZĘŚCI " + (czesci - brak) + "/" + czesci;
                case MapState.Error: return "PONÓW POBIERANIE CZĘŚCI";
                case MapState.Offline: return "BRAK POŁĄCZENIA";
                // This default also covers Download, with brak missing parts out of the total.
                default: return "POBIERZ CZĘŚCI: " + brak + " Z " + czesci;
            }
        }

        bool GoPelna(out RideOptsState ride, out int idx)
        {
            Poz p = pelnaWyb;
            ride = default(RideOptsState); idx = -1;
            if (p == null || wpis == null) return false;
            int brak; float prog; long bajty, bajtyBr;
            MapState mapa = StanPelnej(p, out brak, out prog, out bajty, out bajtyBr);
            // Offline only logs. Any other incomplete state starts the missing downloads without
            // updates, then returns false so no ride begins.
            if (!Pobrana(mapa))
            {
                if (mapa == MapState.Offline)
                    Debug.Log("[pelna] " + p.tytul + ": brakuje " + brak + " części, a nie ma internetu");
                else
                {
                    Debug.Log("[pelna] " + p.tytul + ": brakuje " + brak + " części — pobieranie");
                    PobierzCzesci(p, false);
                }
                Odswiez();
                return false;
            }
            if (bieg) ride = RideOpts.Standard();
            else
            {
                GarvoRia.Core.RideOptsCfg cfg = Cfg;
                // With CdA disabled, the standard value is written into st before clamping, so it
                // is also remembered.
                if (cfg.ro_cda_on == 0) st.Cda = RideOpts.StdCda;
                RideOptsState stn = RideOpts.Clamp(st, cfg);
                // Options are remembered under RouteId() of the first part.
                RideOptions.Remember(stn, RouteId());
                if (stn.EffectiveBots == RideBots.Ghost)
                    RideGhosts.RequestTrack(Bridge, stn.GhostRide, null);
                // Without the panel, the panel options are stripped from the ride.
                ride = PanelOk ? stn : RideOpts.WithoutPanelOpts(stn);
            }
            // A full ride always starts at 0 in automatic mode with no Trasy, whatever the saved
            // options held.
            ride.Trasy = null;
            ride.StartM = 0;
            ride.StartMode = RideStartMode.Automatyczny;
            idx = wpis.routeIndex;
            // The part ids, names, cycle and km are handed to KilkaTrasJazda as the pending full
            // ride; idx is part one's slot.
            KilkaTrasJazda.WybierzPelna(p.pelna, p.pelnaNazwy, p.e.cycle, p.e.km);
            Debug.Log("[menu2] menu jazdy: " + NapisPelnej() + ", " + p.Id + " od części 1 " + wpis.routeId + " (#" + idx + ")");
            return true;
        }

        private void PrzywrocPelna()
        {
            // When nothing is pending, the last full route is reselected only if its first part is
            // still wpis; otherwise pelnaOst is forgotten.
            if (!KilkaTrasJazda.CzekaPelna)
            {
                if (pelnaOst.Length == 0 || wpis == null || !PelneWidoczne) return;
                foreach (Poz p in pelne)
                    if (p.Id == pelnaOst && string.Equals(p.pelna[0], wpis.routeId, StringComparison.OrdinalIgnoreCase))
                    { pelnaWyb = p; Debug.Log("[menu2] menu jazdy: zaznaczona znów " + p.Id + " (wybrana tu ostatnio)"); return; }
                pelnaOst = "";
                return;
            }
            // When a choice is pending, the full route is matched by its first part. That part
            // becomes wpis, and the candidate is set as in WybierzTrase.
            string pierwsza = KilkaTrasJazda.CzekaPelnaPierwsza;
            if (PelneWidoczne)
                foreach (Poz p in pelne)
                    if (string.Equals(p.pelna[0], pierwsza, StringComparison.OrdinalIgnoreCase))
                    {
                        pelnaWyb = p;
                        pelnaOst = p.Id;
                        wpis = p.pierwsza.e;
                        RouteManager rm = menu != null ? menu.routeManager : null;
                        kandydat = rm != null && rm.Selected == wpis.routeIndex ? "" : wpis.routeId;
                        kandydatPrzy = rm != null ? rm.Selected : -1;
                        Debug.Log("[menu2] menu jazdy: wybór całości czekał na start, zaznaczona " + p.Id);
                        break;
                    }
            // The pending choice is cleared whether or not a match was found.
            KilkaTrasJazda.ZapomnijPelna();
        }

        public string DebugPelnaId { get { return pelnaWyb == null ? "" : pelnaWyb.Id; } }
        public List<string> DebugPelne() { List<string> r = new List<string>(); foreach (Poz p in pelne) r.Add(p.Id); return r; }
        public string[] DebugPelnaCzesci(string id)
        {
            foreach (Poz p in pelne)
                if (p.Id == id) return p.pelna;
            return null;
        }
        public bool DebugPelnaKomplet(string id)
        {
            foreach (Poz p in pelne)
                if (p.Id == id) { int b; float pr; long bajty, bajtyBr; return Pobrana(StanPelnej(p, out b, out pr, out bajty, out bajtyBr)); }
            return false;
        }

        public List<string> DebugListaId()
        {
            List<string> r = new List<string>();
            foreach (Poz p in Widoczne()) r.Add(p.Id);
            return r;
        }

        public string DebugJedzNapis { get { return jedzNapis; } }
        public float DebugKm(string id)
        {
            Poz p = PozId(id);
            return p == null ? 0f : p.e.km;
        }

        public void DebugPokazWiersz(string id) { PokazWiersz(id); }

        public bool DebugGoPelna(out RideOptsState ride)
        {
            ride = default(RideOptsState);
            int idx;
            // GoPelna runs only with a full route selected, and it may start downloads as a side
            // effect.
            return pelnaWyb != null && GoPelna(out ride, out idx);
        }

        private void BudujTrase()
        {
            // Every reference to the previous layout's UI objects is dropped before the rebuild.
            przeplyw = null; lewaOpcje = null; prawa = null; srodek = null; pole = null;
            wybLewa = wybChipy = wybRzad = wybTresc = wybProfil = wybDol = rozwWarstwa = guzikCykl = guzikSort = null;
            wybScroll = null; wybLicz = wybLiczOs = null; wybLiczZn = null; zamykacz = null;
            mapaW = null; mapaWarstwa = mapaBox = null;
            wiersze.Clear(); wierszOn = "";
            sygPion = "";
            OX = 558f; OY = 228f; OW = 802f; OH = 532f;
            // The saved sort is read from PlayerPrefs only once per instance.
            if (!sortWczytany)
            {
                sortWczytany = true;
                sortW = TrasyMapaLogika.SortWyboruZLiczby(PlayerPrefs.GetInt(SortKlucz, 0));
            }
            // The phone formats build their own layout; everything else gets the desktop one.
            if (fmt == FormatMenu.TelPoz) { BudujWyborTelPoz(); return; }
            if (fmt == FormatMenu.TelPion) { BudujWyborTelPion(); return; }
            BudujWyborKomputer();
        }

        private void TrasaTick()
        {
            // The map is laid out at most once per tick, only after something set mapaBrudna.
            if (mapaBrudna) { mapaBrudna = false; UkladMapy(); }
        }

        private string StanyPaczek(bool postep)
        {
            // Each position appends its state as an integer. The string changes only when a state
            // changes or, with postep, when progress crosses a 1/20 step: 0.37 becomes 7.
            StringBuilder sb = new StringBuilder(poz.Count * 2);
            foreach (Poz p in poz)
            {
                long bajty; float prog;
                MapState s = StanPaczki(p.e, out bajty, out prog);
                sb.Append((int)s);
                if (postep && s == MapState.Downloading) sb.Append(Mathf.RoundToInt(prog * 20f));
            }
            return sb.ToString();
        }

        private string SygOsob()
        {
            // Returns empty until presence data is fresh. Only routes with a positive count are
            // listed, as routeId:count followed by a comma.
            if (!RoutePresence.Swieze) return "";
            StringBuilder sb = new StringBuilder();
            foreach (Poz p in poz)
            {
                int n = RoutePresence.NaSwiezo(p.e.routeId);
                if (n > 0) sb.Append(p.e.routeId).Append(':').Append(n).Append(',');
            }
            return sb.ToString();
        }
    }
}
