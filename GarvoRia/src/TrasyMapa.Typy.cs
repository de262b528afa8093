/*
 * Nested types here hold per-route entries, list rows, map labels, filter chips, the action button
 * and the detail panel, alongside the shared selection, filter and cache state of the route map.
 * Full routes built from several parts run through two steps. JedzPelna either queues downloads
 * for missing parts or, once all parts are ready, registers them and starts the ride. OpisPelnej
 * turns the same aggregate state into button text, colours and progress. The small helpers count
 * visible entries and labels, look up entries by routeId, and convert map-local or fractional
 * points to screen or window space.
 */
using System.Collections.Generic;
using GarvoRia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static GarvoRia.EventUi;

namespace GarvoRia
{
    public partial class TrasyMapa : MonoBehaviour
    {
        /// <summary>
        /// One route shown on the map and list; when pelna is set it stands for a full route whose
        /// parts are in czesci, kept in the same order as pelna and pelnaNazwy.
        /// </summary>
        class Poz
        {
            public int idx;
            public RouteEntry e;
            public RodzajTrasy rodzaj;
            public string klucz;
            public float mx, my;
            public float px, py;
            public bool widoczna;
            public int kolejnosc;
            public string tytul, marka, podpis, cykl;
            public Sprite logo;

            /// Części w kolejności — null dla zwykłej, pojedynczej trasy.
            public string[] pelna;
            /// Nazwa każdej części, ta sama kolejność co <see cref="pelna"/>.
            public string[] pelnaNazwy;
            public RouteEntry[] czesci;
            public bool JestPelna => pelna != null;

            /// <summary>
            /// Stays -1 until assigned; JedzPelna passes it straight to SelectRoute, so a full
            /// route needs a real list position here before it can be ridden.
            /// </summary>
            public int idxPierwszej = -1;     // pozycja pierwszej części na liście trasy
        }

        void JedzPelna(Poz p)
        {
            var dl = MapTilesDownloadUi.I;
            int brak; float zaj;
            // Any aggregate state other than Ready means no ride: missing parts are queued, the
            // view refreshes and the method returns.
            if (StanPelnej(p, out brak, out zaj) != MapState.Ready)
            {
                // Wszystkie brakujące naraz.
                if (dl != null && p.czesci != null)
                    foreach (var cz in p.czesci)
                    {
                        long u; float z;
                        // Parts that are ready, already downloading or blocked by no connection
                        // are skipped so nothing restarts; every other state, an error included,
                        // triggers a new download.
                        switch (dl.StateOf(cz, out u, out z))
                        {
                            case MapState.Ready:
                            case MapState.Downloading:
                            case MapState.Offline:
                                break;
                            default:
                                dl.StartDownload(cz);
                                break;
                        }
                    }
                Debug.Log("[pelna] " + p.tytul + ": brakuje " + brak + " części — pobieranie");
                OdswiezStan();
                return;
            }
            // Order matters: the part list is registered first, then the first part is selected
            // and the ride starts.
            KilkaTrasJazda.WybierzPelna(p.pelna, p.pelnaNazwy, p.e.cycle, p.e.km);
            br.SelectRoute(p.idxPierwszej);
            br.Ride();
        }

        /// Tekst, kolor i blokada przycisku dla pełnej trasy — z części.
        /// Zwraca stan.
        MapState OpisPelnej(Poz p, out string txt, out Color bg, out Color fg,
            out bool inter, out float prog, out string info)
        {
            // Defaults are set first, then the download UI's CTA for part f overrides colours and
            // interactivity; its text, progress and info land in locals t, pr and i, so those
            // three come from the switch and from zaj.
            int brak;
            float zaj;
            var st = StanPelnej(p, out brak, out zaj);
            var dl = MapTilesDownloadUi.I;
            int n = p.czesci != null ? p.czesci.Length : 0;

            // Opis przycisku bierze pierwszą niegotową część.
            var f = p.czesci != null && n > 0 ? p.czesci[0] : p.e;
            // The search runs only when the aggregate is not Ready, so a ready full route is
            // described by its first part.
            if (dl != null && st != MapState.Ready && p.czesci != null)
                foreach (var cz in p.czesci)
                {
                    long u; float z;
                    if (dl.StateOf(cz, out u, out z) != MapState.Ready) { f = cz; break; }
                }

            txt = "";
            bg = HudSkin.Lime;
            fg = HudSkin.Ink;
            inter = true;
            prog = zaj;
            info = "";

            if (dl != null)
            {
                string t, i;
                float pr;
                dl.OpisCta(f, out t, out bg, out fg, out inter, out pr, out i);
            }

            // Downloading keeps whatever interactivity the CTA chose. Example: n = 3, brak = 1
            // shows "POBIERANIE CZĘŚCI 2/3".
            switch (st)
            {
                case MapState.Ready:
                    // The verb follows the game discipline: running or riding.
                    txt = (DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ") + " PEŁNĄ TRASĘ";
                    info = n + " części po kolei, jedna jazda i jeden plik .FIT";
                    inter = true;
                    break;

                case MapState.Downloading:
                    txt = "POBIERANIE CZĘŚCI " + (n - brak) + "/" + n;
                    info = "części pobierają się po kolei";
                    break;

                case MapState.Error:
                    txt = "PONÓW POBIERANIE CZĘŚCI";
                    info = "błąd pobierania jednej z części";
                    inter = true;
                    break;

                // The button is disabled only here, since nothing can be fetched without a
                // connection.
                case MapState.Offline:
                    txt = "BRAK POŁĄCZENIA";
                    info = "części do pobrania: " + brak;
                    inter = false;
                    break;

                default:
                    // Covers every remaining state. Example: brak = 2, n = 3 shows "POBIERZ
                    // CZĘŚCI: 2 Z 3".
                    txt = "POBIERZ CZĘŚCI: " + brak + " Z " + n;
                    info = "pełna trasa jedzie, gdy wszystkie części są na dysku";
                    inter = true;
                    break;
            }
            return st;
        }

        void Rankingi()
        {
            // wybrana is -1 when nothing is selected, which leaves p null and skips the ranking.
            var p = wybrana >= 0 ? PozDla(wybrana) : null;
            var seg = SegmentsBootstrap.Screen;
            // Pełna trasa nie ma jednego routeId, więc żaden ranking pod nią
            // nie pasowałby — nie pokazuję go wtedy wcale.
            if (p == null || seg == null || p.JestPelna) return;
            seg.Open(p.e.routeId, p.tytul);
        }

        /// <summary>
        /// A list row bound to one entry, with its vertical position y and height h in the list.
        /// </summary>
        class Wiersz
        {
            public Poz p;
            public RectTransform rt;
            public UiSlantRect tlo;
            public UiButtonFx fx;
            public TMP_Text pod;
            public float y, h;
            public string rodzajTxt, podTekst;
            public UiKropka znTlo;
            public TMP_Text znT;
        }

        /// <summary>
        /// A map label's transform plus its measured width and height.
        /// </summary>
        class Etyk
        {
            public RectTransform rt;
            public float w, h;
        }

        /// <summary>
        /// A filter button; filtr is the filter value it selects.
        /// </summary>
        class Chip
        {
            public int filtr;
            public UiSlantRect tlo;
            public UiButtonFx fx;
            public TMP_Text t;
            public RectTransform rt;
        }

        class ChipLista
        {
            public RectTransform rt;
            public UiSlantRect tlo;
            public UiButtonFx fx;
        }

        /// <summary>
        /// State of the main action button; fill is stretched to show download progress.
        /// </summary>
        class Cta
        {
            public Button btn;
            public UiSlantRect tlo;
            public UiButtonFx fx;
            public TMP_Text label;
            public RectTransform fill;           // postęp pobierania
            public MapState stan = (MapState)(-1);
        }

        /// <summary>
        /// The detail panel for the selected route; stat and statV hold four stat boxes and their
        /// value texts.
        /// </summary>
        class Blok
        {
            public RectTransform rt, tresc, dol;
            public ScrollRect scroll;
            public bool szeroki, zwijany;
            public float w, fotoW, maxH;
            public RawImage foto;
            public RectTransform fotoRt;
            public RectTransform logoBox;
            public Image logo, logoBez;
            public Sprite logoBezS;
            public TMP_Text nazwa, typ, fakty, profilInfo, zawody, stan, rankT, gradeLabel;
            public UiKropka typKropka;
            public RectTransform profilBox;
            public ElevationGraphic profil;
            public Button rank, zwin;
            public float fNazwa, fTyp, fFakty, fStatL, fStatV, statH, profilH, btnH, fBtn, gap;
            public bool saFakty, jestProfil, saZawody;
            public Sprite logoS;
            public bool zwarty;
            public readonly RectTransform[] stat = new RectTransform[4];
            public readonly TMP_Text[] statV = new TMP_Text[4];
            public Cta cta = new Cta();
        }

        string tekst = "";
        /// <summary>
        /// -1 means no filter and no selection.
        /// </summary>
        int filtr = -1;
        int wybrana = -1;

        int listaKol = 1;
        /// <summary>
        /// poz holds every entry; pelne holds only the full routes.
        /// </summary>
        readonly List<Poz> poz = new List<Poz>();
        readonly List<Poz> pelne = new List<Poz>();
        float staryAlfa = 1;
        bool staryRay = true;
        bool staryInter = true;

        readonly List<Wiersz> wiersze = new List<Wiersz>();
        readonly List<Chip> chipy = new List<Chip>();
        readonly Dictionary<int, UiKropka> piny = new Dictionary<int, UiKropka>();
        readonly Dictionary<int, (UiKropka, TMP_Text)> pinyGracze = new Dictionary<int, (UiKropka, TMP_Text)>();
        readonly Dictionary<int, Etyk> etykiety = new Dictionary<int, Etyk>();
        float wyspaKk = 1;
        int stanPrzyciskow = -1;
        readonly List<float> zajeteStale = new List<float>();

        float widokZoom = 1f;

        string odcisk = "";

        /// <summary>
        /// Self-test logger: prints OK or BLAD for each check and counts failures through the ref
        /// counter.
        /// </summary>
        void Sprawdz(string co, bool ok, ref int bledy)
        {
            if (!ok) bledy++;
            Debug.Log("[trasytest] " + (ok ? "OK   " : "BLAD ") + co);
        }

        int IleWidocznych()
        {
            int n = 0;
            foreach (var p in poz) if (p.widoczna) n++;
            return n;
        }

        Poz ZnajdzPoz(string id)
        {
            // Linear search that returns the first entry with this routeId, or null when none
            // matches.
            foreach (var p in poz)
                if (p.e.routeId == id) return p;
            return null;
        }

        int IleEtykiet()
        {
            int ile = 0;
            // Negative slots in etStrona are empty; a null array counts as zero labels.
            if (etStrona != null) foreach (int i in etStrona) if (i >= 0) ile++;
            return ile;
        }

        Vector2 NaEkran(Vector2 lok)
        {
            // A null camera is what RectTransformUtility expects for an overlay canvas; the point
            // is first moved from map-local to world space.
            return RectTransformUtility.WorldToScreenPoint(null, mapaRt.TransformPoint(lok));
        }

        static Vector2 PunktOkna(float fx, float fy, Rect oknoM)
        {
            // fx and fy are fractions of the window. Example: xMin 10, xMax 30, fx 0.5 gives x =
            // 20; Mathf.Lerp clamps fractions to 0..1.
            return new Vector2(Mathf.Lerp(oknoM.xMin, oknoM.xMax, fx),
                               Mathf.Lerp(oknoM.yMin, oknoM.yMax, fy));
        }

        bool ArkuszAktywny(RouteBrowser b)
        {
            // True only when the browser's menu and its HUD canvas exist and the canvas is active
            // in the hierarchy.
            return b.menu != null && b.menu.hudCanvas != null && b.menu.hudCanvas.activeInHierarchy;
        }
    }
}
