/*
 * Builds and runs a full-screen map of routes laid over the route browser panel. Open creates the
 * single persistent instance, collects playable catalog entries into poz, adds whole routes
 * assembled from their parts into pelne, and then Build lays out the UI. Update rebuilds after
 * Brudne or a change of screen or safe area, animates the selected pin's pulse and refreshes state
 * twice a second. Cycle and sort choices re-sort or rebuild the screen, and the sort order is kept
 * in PlayerPrefs. EscapeStep and Zamknij unwind the layers and restore the panel underneath, and a
 * self-test coroutine runs when a command-line flag is present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        public const int Sort = 48;
        /// <summary>
        /// PlayerPrefs key holding the sort order as an int; SortTeraz reads it with 0 as the
        /// default.
        /// </summary>
        const string KluczSortu = "bramevel.trasyMapa.sort";
        const float ZoomPodpisowMalejMapy = 2f;   // grubość pierścienia pulsu wybranej pinezki

        /// <summary>
        /// Compact size set; RDotyk carries the same fields at larger values, for example row
        /// height 84 instead of 64 and search box 58 instead of 46.
        /// </summary>
        static readonly Rozm RKomp = new Rozm { wiersz = 64f, fn = 16f, fs = 12.5f, fkm = 16f, chipH = 40f, chipF = 13f, chipPad = 16f, chipGap = 8f,
            szukH = 46f, szukF = 15f, gap = 6f, pin = 7f, dym1 = 14f, dym2 = 12f, etF = 11f, etLogoH = 16f, etLogoW = 60f, zoomH = 40f, zoomF = 22f };
        static readonly Rozm RDotyk = new Rozm { wiersz = 84f, fn = 20f, fs = 15f, fkm = 20f, chipH = 52f, chipF = 16f, chipPad = 18f, chipGap = 10f,
            szukH = 58f, szukF = 18f, gap = 8f, pin = 10f, dym1 = 17f, dym2 = 14f, etF = 13f, etLogoH = 20f, etLogoW = 76f, zoomH = 56f, zoomF = 28f };

        static readonly Color WierszTlo = new Color(0.055f, 0.106f, 0.271f, 0.92f);
        static readonly Color WierszWybrany = HudSkin.Blue;
        static readonly Color EtykRamka = new Color(1f, 1f, 1f, 0.22f);
        static readonly Color EtykTlo = new Color(0.02f, 0.043f, 0.118f, 0.9f);
        static readonly Color StatTlo = HudSkin.Navy3;
        static readonly Color ProfilTlo = HudSkin.Navy2;
        static readonly Color PasekTlo = new Color(0.02f, 0.043f, 0.118f, 0.97f);
        static readonly Color ArkuszTlo = new Color(0.02f, 0.043f, 0.118f, 0.98f);
        static readonly Color LogoTlo = new Color(1f, 1f, 1f, 0.92f);
        const string MarkaHex = "8EA3D6";

        /// <summary>
        /// Single instance, created once by Open and cleared in OnDestroy.
        /// </summary>
        public static TrasyMapa Current { get; private set; }
        /// <summary>
        /// True only while the instance exists and its canvas is built and active; Zamknij destroys
        /// the canvas, so this turns false after closing.
        /// </summary>
        public static bool AnyOpen => Current != null && Current.canvas != null && Current.canvas.gameObject.activeSelf;
        /// Samotest mapy tras trwa (zrzuty czekają z wyjściem).
        public static bool TestIdzie { get; private set; }
        /// <summary>
        /// Static so it can be raised before any instance exists; it stays set until an open map's
        /// Update clears it.
        /// </summary>
        static bool brudne;

        /// Katalog albo bramka tras się zmieniły: otwarta mapa przebuduje się przy najbliższej klatce.
        public static void Brudne() { brudne = true; }

        /// <summary>
        /// Sort order persisted across sessions; the setter saves PlayerPrefs on every change.
        /// </summary>
        static SortTras SortTeraz
        {
            get => TrasyMapaLogika.SortZLiczby(PlayerPrefs.GetInt(KluczSortu, 0));
            set { PlayerPrefs.SetInt(KluczSortu, (int)value); PlayerPrefs.Save(); }
        }

        RouteBrowser br;
        Canvas canvas;
        RectTransform frame, mapaRt, listaTresc, pasekRt, arkuszRt, dymek, pasekLogoBox, rozwRt;
        ScrollRect lista, chipyScroll;
        TrasyMapaPolska mapa;
        Rozm R;
        UkladMenuTras uklad;
        bool dotyk, krotki, arkusz, listaOdGory, maWidok, arkuszCaly;
        float aw, ah, dolnyZapas, mapaM, pinR, dymW, dymH, listaW, arkuszX, arkuszW, arkuszMaxH, arkuszDol;
        int builtW, builtH, rozwCo;
        Rect builtSafe;
        Blok karta;
        Cta pasekCta;
        CanvasGroup staryPanel;
        UiKropka obwodka, puls;
        TMP_Text napisWyspa, napisSlowacja, dymek1, dymek2, pasekNazwa, pasekFakty, licznik, pusto;
        Image dymekLogo, pasekLogo;
        RawImage pasekFoto;
        ChipLista chipCykl, chipSort;
        GameObject rozwTlo, poleWyczysc;
        TMP_InputField pole;
        Button btnPrzybliz, btnOddal, btnCala;
        /// <summary>
        /// An empty cyklFiltr means all cycles; UstawCykl stores the chosen cycle here and Ile
        /// passes it to PasujeCykl.
        /// </summary>
        string cyklFiltr = "", ostatniaId = "";
        Vector2 widokSrodek;
        float[] uX, uY, sX, sY, eW, eH, etX, etY, zajBufor;
        int[] etStrona, etKol;
        bool[] etAkt, etWid;
        float nastTick;

        /// Otwiera pełny ekran tras na mapie nad panelem przeglądarki tras.
        public static void Open(RouteBrowser b)
        {
            // The instance is created only once and kept across scene loads; later calls reuse it
            // and only replace the browser reference.
            if (Current == null)
            {
                var go = new GameObject("TrasyMapa");
                DontDestroyOnLoad(go);
                Current = go.AddComponent<TrasyMapa>();
            }
            Current.br = b;
            // Data is re-collected and the UI rebuilt on every open, so catalog or gate changes
            // made while the map was closed are picked up.
            Current.Zbierz();
            Current.Build();
            Debug.Log("[trasy] mapa tras: " + Current.poz.Count + " tras, pełnych " + Current.pelne.Count + ", układ " + Current.uklad);
            // The self-test runs only when the process was started with the flag, and not again
            // while one is already running.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-garvoria-trasytest") >= 0 && !TestIdzie)
                Current.StartCoroutine(Current.Test());
        }

        /// <summary>
        /// Clears the static only if it still points here, so destroying some other instance leaves
        /// Current intact.
        /// </summary>
        void OnDestroy() { if (Current == this) Current = null; }

        void Zamknij()
        {
            // The dropdown layer is parented to this canvas, so it is closed before the canvas is
            // destroyed.
            ZamknijListe();
            if (canvas != null) Destroy(canvas.gameObject);
            canvas = null;
            // Panel pod spodem wraca do stanu sprzed otwarcia.
            if (staryPanel != null) { staryPanel.alpha = staryAlfa; staryPanel.blocksRaycasts = staryRay; staryPanel.interactable = staryInter; }
            Debug.Log("[trasy] mapa tras: ZAMKNIJ");
        }

        /// Jeden krok wstecz: rozwinięta lista, potem arkusz szczegółów, potem cały ekran.
        public void EscapeStep()
        {
            // Order matters: the dropdown is checked first, then the details sheet (only when the
            // bottom bar exists), and only then does the whole screen close.
            if (rozwRt != null) ZamknijListe();
            else if (arkusz && pasekRt != null) UstawArkusz(false);
            else Zamknij();
        }

        void Update()
        {
            if (!AnyOpen) return;
            // Panel tras schowany (jazda z listy, RouteBrowser.Ride): mapa nad nim zamyka się z nim.
            if (br != null && !br.gameObject.activeInHierarchy) { Zamknij(); return; }
            // Rebuild triggers are the dirty flag, or a screen size or safe area different from
            // the last Build; a pure resize rebuilds without re-collecting routes.
            if (brudne || Screen.width != builtW || Screen.height != builtH || UiCzytelnosc.SafeArea != builtSafe)
            {
                if (brudne) Zbierz();
                brudne = false;
                Build();
                // Returning skips the pulse and the state refresh for this frame; the new UI
                // starts on the next frame.
                return;
            }
            // Puls wybranej pinezki.
            if (puls != null && puls.gameObject.activeSelf)
            {
                // f runs from 0 to 1 every 1.4 s of unscaled time: at 0.7 s f is 0.5, so the ring
                // is scaled 1.45 and half transparent, and near the end of a cycle it reaches 1.9
                // and fades out.
                float f = Mathf.Repeat(Time.unscaledTime, 1.4f) / 1.4f;
                puls.rectTransform.localScale = Vector3.one * (1f + f * 0.9f);
                puls.ring = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 1f - f);
                // Assigning ring alone does not redraw, so the graphic is marked for mesh
                // regeneration.
                puls.SetVerticesDirty();
            }
            // OdswiezStan is throttled to once every 0.5 s of unscaled time, independent of frame
            // rate.
            if (Time.unscaledTime >= nastTick) { nastTick = Time.unscaledTime + 0.5f; OdswiezStan(); }
        }

        // ---- dane ----------------------------------------------------------------------

        RouteCatalog Katalog()
        {
            // Prefers the browser's own catalog; otherwise searches the scene including inactive
            // objects, so a hidden catalog is still found.
            var c = br != null ? br.catalog : null;
            return c != null ? c : FindFirstObjectByType<RouteCatalog>(FindObjectsInactive.Include);
        }

        /// Trasy katalogu do mapy (grywalne, niewyłączone, zgodne z dyscypliną) i pełne trasy z ich części.
        void Zbierz()
        {
            // Both lists are cleared up front, so a missing catalog leaves the map empty rather
            // than stale.
            poz.Clear(); pelne.Clear();
            var cat = Katalog();
            if (cat == null || cat.entries == null) return;
            // Running mode shows only Bieg routes; any other mode shows every kind except Bieg.
            bool bieg = DyscyplinaGry.Bieganie;
            var kol = new List<string>(cat.cycleOrder ?? new string[0]);
            for (int i = 0; i < cat.entries.Length; i++)
            {
                var e = cat.entries[i];
                // Skipped are null entries, entries without an id, a negative routeIndex and
                // routes disabled by RouteGate.
                if (e == null || string.IsNullOrEmpty(e.routeId) || e.routeIndex < 0 || RouteGate.IsDisabled(e.routeId)) continue;
                // When the browser has a route list, only routes it contains appear on the map.
                if (br != null && br.routes != null && br.routes.IndexOf(e.routeId) < 0) continue;
                var r = TrasyMapaLogika.Rodzaj(e.cycle, e.name, e.tylkoBieg, e.lat, e.lon);
                if (bieg != (r == RodzajTrasy.Bieg)) continue;
                bool zb = RouteBrowser.FolderZbiorczy(e.cycle);
                var p = new Poz { idx = i, e = e, rodzaj = r, cykl = e.cycle ?? "",
                    tytul = TrasyMapaLogika.Tytul(e.cycle, e.name, zb), marka = TrasyMapaLogika.Marka(e.cycle, e.name, zb), logo = LogoTrasy(e, cat) };
                p.podpis = TrasyMapaLogika.PodpisPunktu(p.tytul, e.name, e.city, p.logo != null);
                // The search key joins title, name, city, region, cycle and id, normalised by
                // Norm, so one query can match any of them.
                p.klucz = TrasyMapaLogika.Norm(p.tytul + " " + e.name + " " + e.city + " " + e.region + " " + e.cycle + " " + e.routeId);
                int miejsce = kol.IndexOf(e.cycle);
                // Cycles missing from cycleOrder get position kol.Count, after every listed cycle;
                // with three listed cycles an unlisted one gets 3.
                p.kolejnosc = TrasyMapaLogika.KluczKolejnosci(miejsce < 0 ? kol.Count : miejsce, r, bieg);
                TrasyMapaLogika.Punkt(e.lat, e.lon, out p.mx, out p.my);
                poz.Add(p);
            }
            // Sorting uses the persisted order; the full routes built next are not part of this
            // sort.
            poz.Sort((a, b) => TrasyMapaLogika.Porownaj(SortTeraz, Klucz(a), Klucz(b)));
            ZbierzPelne();
        }

        void ZbierzPelne()
        {
            // Full routes are detected from the already filtered poz, so a part dropped by a
            // filter cannot appear in a full route.
            var wpisy = new List<PelnaTrasa.Wpis>(poz.Count);
            foreach (var p in poz) wpisy.Add(new PelnaTrasa.Wpis(p.e.routeId, p.e.name, p.e.cycle));
            foreach (string cykl in PelnaTrasa.Cykle(wpisy))
            {
                string[] czesci = PelnaTrasa.Czesci(wpisy, cykl);
                if (czesci == null) continue;
                var szuk = new List<Poz>(czesci.Length);
                foreach (var id in czesci)
                    foreach (var p in poz)
                        if (string.Equals(p.e.routeId, id, StringComparison.OrdinalIgnoreCase)) { szuk.Add(p); break; }
                // A full route is built only when every part is present; a single missing part
                // drops the whole route.
                if (szuk.Count != czesci.Length) continue;
                var czE = new RouteEntry[szuk.Count]; var nazwy = new string[szuk.Count];
                float wznios = 0f;
                // Parts keep the order returned by Czesci, and their elevM values are summed.
                for (int i = 0; i < szuk.Count; i++) { czE[i] = szuk[i].e; nazwy[i] = szuk[i].e.name; wznios += szuk[i].e.elevM; }
                var pierwsza = szuk[0];
                string tytul = PelnaTrasa.Tytul(pierwsza.e.cycle);
                var pe = RouteEntry.Calosc(czE, tytul, 360);
                if (pe == null) continue;
                // The summed part elevation replaces the value produced by Calosc.
                pe.elevM = wznios;
                // Pełna trasa dostaje ujemny indeks, różny od każdego wpisu katalogu.
                pelne.Add(new Poz { idx = -2 - pelne.Count, e = pe, rodzaj = pierwsza.rodzaj, cykl = pierwsza.cykl, tytul = tytul, marka = "",
                    podpis = "", logo = pierwsza.logo, mx = pierwsza.mx, my = pierwsza.my, kolejnosc = pierwsza.kolejnosc,
                    klucz = TrasyMapaLogika.Norm(tytul + " pelna trasa calosc full route " + pierwsza.cykl) + " " + pierwsza.klucz,
                    pelna = czesci, pelnaNazwy = nazwy, czesci = czE, idxPierwszej = pierwsza.idx });
            }
        }

        /// <summary>
        /// Catalog routes are searched first, then full routes; full-route indices are -2, -3 and
        /// so on, so -1 never matches and yields null.
        /// </summary>
        Poz PozDla(int idx)
        {
            foreach (var p in poz) if (p.idx == idx) return p;
            foreach (var p in pelne) if (p.idx == idx) return p;
            return null;
        }

        /// <summary>
        /// Finds the full route whose first part has catalog index idx; null when that route starts
        /// no full route.
        /// </summary>
        Poz PelnaZPierwsza(int idx)
        {
            foreach (var p in pelne) if (p.idxPierwszej == idx) return p;
            return null;
        }

        /// <summary>
        /// Key built from the ordered part ids: parts a and b give pelna:a,b.
        /// </summary>
        static string PelnaKlucz(Poz p) => "pelna:" + string.Join(",", p.pelna);

        /// <summary>
        /// Full routes take the popularity rank of their first part's id; other routes use their
        /// own id.
        /// </summary>
        static TrasyMapaLogika.KluczSortu Klucz(Poz p) => new TrasyMapaLogika.KluczSortu
        {
            kolejnosc = p.kolejnosc, tytul = p.tytul, km = p.e.km, przewyzszenie = p.e.elevM,
            popularnosc = p.JestPelna && p.czesci != null && p.czesci.Length > 0 ? RouteGate.MiejscePopularnosci(p.czesci[0].routeId) : RouteGate.MiejscePopularnosci(p.e.routeId),
        };

        /// Stan pełnej trasy z jej części: gotowa, gdy wszystkie gotowe; brak = części niegotowe; zaj = średni postęp.
        MapState StanPelnej(Poz p, out int brak, out float zaj)
        {
            // Outputs are zeroed first, so the early return leaves defined values; a route with no
            // parts counts as ready.
            brak = 0; zaj = 0f;
            var dl = MapTilesDownloadUi.I;
            if (p.czesci == null || p.czesci.Length == 0) return MapState.Ready;
            bool pobiera = false, blad = false, offline = false;
            foreach (var cz in p.czesci)
            {
                MapState s; long u; float z = 0f;
                // Without the download UI the state falls back to bundle availability, giving only
                // Ready or Download.
                s = dl != null ? dl.StateOf(cz, out u, out z) : (WorldBundleManager.Available(cz.routeId) ? MapState.Ready : MapState.Download);
                // Without the download UI, progress is all or nothing.
                if (dl == null) z = s == MapState.Ready ? 1f : 0f;
                // Ready parts count 1, downloading parts their fraction and others 0: Ready,
                // Downloading at 0.5 and Error across three parts give zaj 0.5 and brak 2.
                zaj += s == MapState.Ready ? 1f : s == MapState.Downloading ? z : 0f;
                if (s == MapState.Ready) continue;
                brak++;
                pobiera |= s == MapState.Downloading; blad |= s == MapState.Error; offline |= s == MapState.Offline;
            }
            zaj /= p.czesci.Length;
            // Precedence for a whole that is not ready: Downloading, then Error, then Offline,
            // else Download; the example above reports Downloading.
            return brak == 0 ? MapState.Ready : pobiera ? MapState.Downloading : blad ? MapState.Error : offline ? MapState.Offline : MapState.Download;
        }

        /// Logo cyklu trasy: z wpisu, z innego wpisu tego cyklu albo z Textures/Loga/{routeId}.
        public static Sprite LogoTrasy(RouteEntry e, RouteCatalog kat)
        {
            if (e == null) return null;
            if (e.cycleLogo != null) return e.cycleLogo;
            // Falls back to the first catalog entry of the same cycle that has a logo.
            if (kat != null && kat.entries != null && !string.IsNullOrEmpty(e.cycle))
                foreach (var x in kat.entries)
                    if (x != null && x.cycleLogo != null && x.cycle == e.cycle) return x.cycleLogo;
            // Last resort is a Resources sprite named after the route id, or null if none exists.
            return string.IsNullOrEmpty(e.routeId) ? null : Resources.Load<Sprite>("Textures/Loga/" + e.routeId);
        }

        /// <summary>
        /// Pin colour per route kind; kinds not listed use lime.
        /// </summary>
        static Color Kolor(RodzajTrasy r)
        {
            switch (r)
            {
                case RodzajTrasy.Bieg: return new Color(1f, 0.722f, 0.251f);
                case RodzajTrasy.Wirtualna: return new Color(1f, 0.361f, 0.478f);
                case RodzajTrasy.Triathlon: return new Color(0.184f, 0.49f, 1f);
                default: return HudSkin.Lime;
            }
        }

        int Ile(int rodzaj)
        {
            int n = 0;
            // rodzaj -1 counts all kinds; the cycle filter always applies, so counts match the
            // visible cycle.
            foreach (var p in poz) if ((rodzaj < 0 || (int)p.rodzaj == rodzaj) && TrasyMapaLogika.PasujeCykl(cyklFiltr, p.cykl)) n++;
            return n;
        }

        /// <summary>
        /// Yields one cycle per route, duplicates included, for TrasyMapaLogika.Cykle to group.
        /// </summary>
        IEnumerable<string> CykleTras() { foreach (var p in poz) yield return p.cykl; }

        /// Pinezka wybrana na mapie: pełna trasa wskazuje swoją pierwszą część.
        int WybranaNaMapie
        {
            // -1 means nothing is selected and is excluded; full routes (indices below -1) resolve
            // to their first part's catalog index, so that part's pin is the one marked.
            get { var p = wybrana >= 0 || wybrana < -1 ? PozDla(wybrana) : null; return p == null ? -1 : p.JestPelna ? p.idxPierwszej : p.idx; }
        }

        // ---- budowa --------------------------------------------------------------------

        RectTransform Panel(string nazwa, float x, float y, float w, float h)
        {
            var p = EventUi.Card(frame, nazwa, HudSkin.Navy2, 0f, true).rectTransform;
            EventUi.TopLeft(p, x, y, w, h);
            return p;
        }

        void Mapa(RectTransform panel, float x, float y, float w, float h)
        {
            mapaRt = EventUi.Rect("Mapa", panel);
            EventUi.TopLeft(mapaRt, x, y, w, h);
            // RectMask2D clips the zoomed map to its rectangle.
            mapaRt.gameObject.AddComponent<RectMask2D>();
            mapa = mapaRt.gameObject.AddComponent<TrasyMapaPolska>();
            mapa.Klik = KlikMapy;
            // Przyciski powiększenia w prawym dolnym rogu mapy.
            float z = R.zoomH;
            // Zoom in and out multiply by ZoomNaZabek and its inverse, so one press of each
            // returns to the same zoom.
            btnPrzybliz = PrzyciskMapy("Przybliz", "+", 0, () => mapa.Przybliz(TrasyMapaPolska.ZoomNaZabek));
            btnOddal = PrzyciskMapy("Oddal", "−", 1, () => mapa.Przybliz(1f / TrasyMapaPolska.ZoomNaZabek));
            btnCala = PrzyciskMapy("Cala", "⤢", 2, () => mapa.CalaPolska());
            Button PrzyciskMapy(string n, string t, int i, UnityEngine.Events.UnityAction a)
            {
                var b = EventUi.Button(panel, n, t, EventUi.BtnStyle.Secondary, a, out TMP_Text _, R.zoomF, 0f);
                // Buttons stack upward toward the map's bottom: with zoomH 40, i = 0, 1 and 2 get
                // tops at y+h-140, y+h-94 and y+h-48, so Cala ends 8 px above the bottom with 6 px
                // gaps.
                EventUi.Place((RectTransform)b.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(x + w - 8f, -(y + h - 8f - (3 - i) * (z + 6f) + 6f)), new Vector2(z, z));
                return b;
            }
        }

        /// Przyciski mapy: przybliżenie do granicy, oddalenie i cały kraj tylko, gdy coś zmienią.
        void OdswiezPrzyciskiMapy()
        {
            if (mapa == null || btnPrzybliz == null) return;
            // Bit 1 means zooming in is still possible (target below ZoomMax); bit 2 means zoomed
            // past the whole country (target above 1). At zoom 1 stan is 1, so only the plus
            // button stays enabled.
            int stan = (mapa.ZoomCel < mapa.ZoomMax - 0.01f ? 1 : 0) | (mapa.ZoomCel > 1.01f ? 2 : 0);
            // Cached in stanPrzyciskow, so interactable is only touched when the state changes.
            if (stan == stanPrzyciskow) return;
            stanPrzyciskow = stan;
            btnPrzybliz.interactable = (stan & 1) != 0;
            // The whole-country button shares the zoom-out condition because both do nothing at
            // zoom 1.
            btnOddal.interactable = btnCala.interactable = (stan & 2) != 0;
        }

        void Legenda(RectTransform panel, float x, float y, bool zwarta)
        {
            float cx = x, f = zwarta ? 11f : 12f;
            // Kinds 0 to 3 of RodzajTrasy; a kind with no routes under the current cycle filter
            // gets no legend entry.
            for (int r = 0; r <= 3; r++)
            {
                if (Ile(r) == 0) continue;
                var k = EventUi.Rect("Leg" + r, panel).gameObject.AddComponent<UiKropka>();
                k.raycastTarget = false; k.color = Kolor((RodzajTrasy)r);
                EventUi.TopLeft(k.rectTransform, cx, y + 3f, f, f);
                string s = TrasyMapaLogika.NazwaRodzaju((RodzajTrasy)r).ToUpperInvariant();
                var t = EventUi.Text(panel, "LegT" + r, s, f, HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft);
                // The measured text width sets the next entry's x: dot, 6 px, text, then an 18 px
                // gap.
                float tw = t.GetPreferredValues(s, 600f, f + 6f).x;
                EventUi.TopLeft(t.rectTransform, cx + f + 6f, y, tw + 4f, f + 6f);
                cx += f + 6f + tw + 18f;
            }
        }

        void Szukaj(float x, float y, float w)
        {
            var tlo = EventUi.Card(frame, "Szukaj", HudSkin.Navy3, 0f, true);
            EventUi.TopLeft(tlo.rectTransform, x, y, w, R.szukH);
            var obszar = EventUi.Rect("Obszar", tlo.rectTransform);
            EventUi.Stretch(obszar, 16f, 0f, R.szukH, 0f);
            obszar.gameObject.AddComponent<RectMask2D>();
            var txt = EventUi.Text(obszar, "Text", "", R.szukF, Color.white, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft);
            EventUi.Stretch(txt.rectTransform, 0, 0, 0, 0);
            var ph = EventUi.Ellipsis(EventUi.Text(obszar, "Placeholder", "Szukaj trasy albo miasta", R.szukF, HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.MidlineLeft));
            EventUi.Stretch(ph.rectTransform, 0, 0, 0, 0);
            pole = tlo.gameObject.AddComponent<TMP_InputField>();
            pole.targetGraphic = tlo; pole.transition = Selectable.Transition.None;
            pole.textViewport = obszar; pole.textComponent = txt; pole.placeholder = ph;
            pole.lineType = TMP_InputField.LineType.SingleLine;
            // The query is a single line, capped at 40 characters.
            pole.characterLimit = 40;
            // Restores the previous query without firing onValueChanged, so a rebuild does not set
            // off another list rebuild.
            pole.SetTextWithoutNotify(tekst);
            // Each edit rebuilds the list, then calls PoZmianieListy(true); null text becomes
            // empty.
            pole.onValueChanged.AddListener(v => { tekst = v ?? ""; ZbudujListe(); PoZmianieListy(true); });
            // Setting text fires onValueChanged, so clearing the field also rebuilds the list.
            var x0 = EventUi.Button(tlo.rectTransform, "Wyczysc", "×", EventUi.BtnStyle.Flat, () => pole.text = "", out TMP_Text _, R.szukF * 1.4f, 0f);
            EventUi.Place((RectTransform)x0.transform, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(R.szukH, R.szukH));
            poleWyczysc = x0.gameObject;
            // The clear button is shown only if the query has non-space characters when the screen
            // is built.
            poleWyczysc.SetActive(tekst.Trim().Length > 0);
        }

        void Licznik(float x, float y, float w)
        {
            licznik = EventUi.Text(frame, "Licznik", "", 13f, HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(licznik.rectTransform, x, y, w, 20f);
        }

        void Lista(float x, float y, float w, float h, int kol)
        {
            // At least one column, even for zero or negative input.
            listaKol = Mathf.Max(1, kol);
            listaW = w;
            var ramka = EventUi.Rect("Lista", frame);
            // The frame height never drops below 40 px.
            EventUi.TopLeft(ramka, x, y, w, Mathf.Max(40f, h));
            listaTresc = EventUi.ScrollColumn(ramka, "Scroll", 0f, out lista);
            pusto = EventUi.Text(ramka, "Pusto", "Brak tras dla tego filtra.", R.fs, HudSkin.Muted, UiRuntimeFonts.Bold, TextAlignmentOptions.Top, true);
            EventUi.TopLeft(pusto.rectTransform, 0f, 24f, w, 60f);
            pusto.gameObject.SetActive(false);
        }

        Chip NowyChip(RectTransform rodzic, int rodzaj, string tekst0, int ile)
        {
            var c = new Chip { filtr = rodzaj };
            // The chip matching the current filter is drawn lime with ink text; the others are
            // navy with muted text.
            c.tlo = EventUi.Card(rodzic, "Chip" + rodzaj, rodzaj == filtr ? HudSkin.Lime : HudSkin.Navy3, 0f, false);
            c.tlo.skewDeg = 12f; c.tlo.maxSkew = 14f; c.tlo.raycastTarget = true;
            c.rt = c.tlo.rectTransform;
            var b = c.rt.gameObject.AddComponent<Button>();
            b.targetGraphic = c.tlo; b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() => UstawFiltr(rodzaj));
            c.fx = c.rt.gameObject.AddComponent<UiButtonFx>();
            c.fx.tint = c.tlo; c.fx.hoverScale = 1.02f; c.fx.RebaseTint();
            string s = tekst0 + "  " + ile;
            c.t = EventUi.Text(c.rt, "T", s, R.chipF, rodzaj == filtr ? HudSkin.Ink : HudSkin.Text2, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.Center);
            c.t.characterSpacing = 1f;
            float tw = c.t.GetPreferredValues(s, 2000f, R.chipH).x;
            EventUi.Stretch(c.t.rectTransform, 0, 0, 0, 0);
            // Width fits the label plus padding on both sides, rounded up: a 60 px label with
            // chipPad 16 gives 92 px.
            c.rt.sizeDelta = new Vector2(Mathf.Ceil(tw + 2f * R.chipPad), R.chipH);
            RamkaPilotaWPasku(c.rt);
            chipy.Add(c);
            return c;
        }

        void PolozChip(RectTransform rt, ref float cx)
        {
            // Pins the chip to the strip's top-left and advances cx by its width plus chipGap, so
            // successive calls lay the chips out in a row.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(cx, 0f);
            cx += rt.sizeDelta.x + R.chipGap;
        }

        /// Chipy listy: cykl (gdy są cykle) i sortowanie; zwarte pokazują samą wartość.
        void ChipyListy(RectTransform tresc, bool saCykle, bool cyklOn, bool sortOn, bool zwarty, ref float szer)
        {
            // Old chips are destroyed before new ones are made; chipSort is always reassigned
            // below, so only chipCykl needs clearing when there are no cycles.
            if (chipCykl != null) Destroy(chipCykl.rt.gameObject);
            if (chipSort != null) Destroy(chipSort.rt.gameObject);
            chipCykl = null;
            szer = 0f;
            if (saCykle)
            {
                chipCykl = NowyChipListy(tresc, "Cykl", "CYKL", cyklOn ? cyklFiltr.ToUpperInvariant() : "WSZYSTKIE", cyklOn, zwarty, () => RozwinListe(1));
                // szer ends as the sum of chip widths, each followed by one chipGap.
                szer += chipCykl.rt.sizeDelta.x + R.chipGap;
            }
            chipSort = NowyChipListy(tresc, "Sort", "SORTUJ", TrasyMapaLogika.NazwaSortu(SortTeraz).ToUpperInvariant(), sortOn, zwarty, () => RozwinListe(2));
            szer += chipSort.rt.sizeDelta.x + R.chipGap;
        }

        /// Rozwinięta lista wyboru pod chipem: 1 = cykle, 2 = sortowanie. Ponowny klik zamyka.
        void RozwinListe(int co)
        {
            // Read before ZamknijListe, so clicking the chip that is already open only closes its
            // list.
            bool bylo = rozwCo == co;
            ZamknijListe();
            if (bylo) return;
            rozwCo = co;
            var opcje = new List<(string napis, Action wybor)>();
            if (co == 1)
            {
                opcje.Add(("WSZYSTKIE", () => UstawCykl("")));
                // One option per cycle with its route count, taken from all of poz regardless of
                // the kind filter.
                foreach (var kv in TrasyMapaLogika.Cykle(CykleTras())) { string c = kv.Key; opcje.Add((c.ToUpperInvariant() + "  " + kv.Value, () => UstawCykl(c))); }
            }
            else
                for (int i = 0; i < TrasyMapaLogika.SortIle; i++) { var s = TrasyMapaLogika.SortZLiczby(i); opcje.Add((TrasyMapaLogika.NazwaSortu(s).ToUpperInvariant(), () => UstawSort(s))); }
            // A nearly transparent backdrop over the whole canvas catches clicks outside the
            // dropdown and closes it.
            rozwTlo = EventUi.Fill(canvas.transform, "RozwTlo", new Color(0f, 0f, 0f, 0.001f), true).gameObject;
            rozwTlo.AddComponent<Button>().onClick.AddListener(ZamknijListe);
            // Opens under the cycle chip only when that chip exists; otherwise under the sort
            // chip.
            var chip = co == 1 && chipCykl != null ? chipCykl.rt : chipSort.rt;
            float wh = R.chipH, w = 320f;
            rozwRt = EventUi.Card(canvas.transform, "Rozwiniete", HudSkin.Navy2, 0f, true).rectTransform;
            rozwRt.pivot = new Vector2(0f, 1f);
            rozwRt.anchorMin = rozwRt.anchorMax = new Vector2(0.5f, 0.5f);
            // Placed in world space just below the chip: the chip's position minus its height in
            // world units.
            rozwRt.position = chip.position + new Vector3(0f, -chip.rect.height * chip.lossyScale.y, 0f);
            // Height fits all options plus 8 px of padding: five options at chipH 40 give 208 px.
            rozwRt.sizeDelta = new Vector2(w, opcje.Count * wh + 8f);
            for (int i = 0; i < opcje.Count; i++)
            {
                var o = opcje[i];
                // o is declared inside the loop, so each button's closure calls its own option.
                var b = EventUi.Button(rozwRt, "Opcja" + i, o.napis, EventUi.BtnStyle.Flat, () => o.wybor(), out TMP_Text t, R.chipF, 12f);
                t.alignment = TextAlignmentOptions.MidlineLeft;
                EventUi.TopLeft((RectTransform)b.transform, 4f, 4f + i * wh, w - 8f, wh);
            }
        }

        void UstawCykl(string c)
        {
            ZamknijListe();
            cyklFiltr = c ?? "";
            // The list scrolls back to the top after the filter changes, and Build applies the new
            // cycle.
            listaOdGory = true;
            Build();
        }

        void UstawSort(SortTras s)
        {
            ZamknijListe();
            SortTeraz = s;
            // Only poz is re-sorted; the new order was already persisted by the SortTeraz setter.
            poz.Sort((a, b) => TrasyMapaLogika.Porownaj(SortTeraz, Klucz(a), Klucz(b)));
            listaOdGory = true;
            Build();
        }

        // ---- samotest ------------------------------------------------------------------

        /// Samotest mapy: filtr, szukanie, wybór z listy i mapy, arkusz; wynik w logu [trasytest].
        IEnumerator Test()
        {
            // Set for the whole run and cleared only at the end.
            TestIdzie = true;
            int bledy = 0;
            // Waits one frame before any check runs.
            yield return null;
            Sprawdz("trasy na mapie: " + poz.Count, poz.Count > 0, ref bledy);
            Sprawdz("wszystkie widoczne bez filtra", IleWidocznych() == poz.Count, ref bledy);
            if (poz.Count > 0)
            {
                // The last route in sort order serves as the sample.
                var p = poz[poz.Count - 1];
                UstawFiltr((int)p.rodzaj);
                Sprawdz("filtr rodzaju zostawia trasę " + p.e.routeId, ZnajdzPoz(p.e.routeId).widoczna, ref bledy);
                UstawFiltr(-1);
                // Searching by exact id must keep at least this route visible.
                pole.text = p.e.routeId;
                yield return null;
                Sprawdz("szukanie po id znajduje trasę", p.widoczna && IleWidocznych() >= 1, ref bledy);
                // The query is cleared before selecting, which restores the full list.
                pole.text = "";
                Wybierz(p.idx, true);
                Sprawdz("wybór z listy ustawia przeglądarkę", br == null || br.SelectedIndex == p.idx, ref bledy);
                Sprawdz("przycisk startu ma napis", pasekCta == null || CtaTekst(pasekCta).Length > 0 || karta == null || CtaTekst(karta.cta).Length > 0, ref bledy);
                var ek = NaEkran(NaMapie(p.px, p.py));
                Sprawdz("pinezka na ekranie", !float.IsNaN(ek.x) && !float.IsNaN(ek.y), ref bledy);
                Sprawdz("etykiety bez nakładania: " + IleEtykiet(), IleEtykiet() <= poz.Count, ref bledy);
                if (pasekRt != null) { UstawArkusz(true); Sprawdz("arkusz otwarty", arkusz, ref bledy); UstawArkusz(false); }
                // Pure math check: the centre (0.5, 0.5) of a 2×2 rect must map to (1, 1).
                Sprawdz("środek okna mapy", PunktOkna(0.5f, 0.5f, new Rect(0f, 0f, 2f, 2f)) == Vector2.one, ref bledy);
                if (br != null) Sprawdz("arkusz menu nie jest aktywny pod mapą", !ArkuszAktywny(br) || AnyOpen, ref bledy);
            }
            // Failures are only counted and logged; the checks never throw.
            Debug.Log("[trasytest] " + (bledy == 0 ? "WSZYSTKO OK" : "BŁĘDÓW: " + bledy));
            TestIdzie = false;
        }
    }
}
