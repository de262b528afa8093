using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Panel TRASY: kafle cykli (RouteCatalog.Cycles), po kliknięciu lista tras cyklu (wiersze Row_*
    /// z RouteClick) i szczegóły wybranej trasy z profilem wysokości i przyciskiem JEDŹ / POBIERZ
    /// (stan paczki rysuje MapTilesDownloadUi). Ride() oddaje wybraną trasę menu głównemu.
    /// </summary>
    public class RouteBrowser : MonoBehaviour
    {
        public RouteCatalog catalog;
        public RouteManager routes;
        public MainMenuController menu;
        [Tooltip("Rząd kafli cykli (RouteClick.isCycle, index = pozycja w RouteCatalog.Cycles)")]
        public Transform cyclesRow;
        public GameObject cyclesView;
        [Tooltip("Listy tras, jedna na cykl, w kolejności RouteCatalog.Cycles")]
        public List<GameObject> routeLists = new List<GameObject>();
        [Tooltip("Tła wierszy tras; rowEntries = ich pozycje w RouteCatalog.entries")]
        public List<Image> rowBgs = new List<Image>();
        public List<int> rowEntries = new List<int>();
        public GameObject rideButton;
        public TMP_Text stanInfo;

        /// <summary>Wybrany wpis (pozycja w RouteCatalog.entries); -1 = brak.</summary>
        public int SelectedIndex { get; private set; } = -1;
        /// <summary>Otwarty cykl: lista tras i szczegóły zamiast kafli.</summary>
        public bool InDetail => widokCyklu != null && widokCyklu.activeSelf;
        public string Filter { get; private set; } = "";

        const float KafelW = 360f, KafelH = 150f, Odstep = 20f, WierszW = 540f, WierszH = 68f, Krok = 76f, Gora = -16f;
        static readonly Color TloWiersza = new Color(1f, 1f, 1f, 0.05f);
        static readonly Color TloWybranego = new Color(0.79f, 0.96f, 0.01f, 0.18f);

        RectTransform korzen;
        GameObject widokCyklu;
        TMP_InputField szukaj;
        TMP_Text tytulCyklu, dNazwa, dFakty, dOpis;
        ElevationGraphic dProfil;
        readonly HashSet<int> gateOff = new HashSet<int>();
        List<string> cykle = new List<string>();
        int zbudowane = -1, otwartyCykl = -1;

        /// <summary>Cykl-folder zbierający różne trasy („Trasy …”), a nie marka jednego cyklu zawodów.</summary>
        public static bool FolderZbiorczy(string cycle)
        {
            return RouteCatalog.Norm(cycle).StartsWith("trasy");
        }

        void Awake()
        {
            if (routes == null) routes = FindFirstObjectByType<RouteManager>(FindObjectsInactive.Include);
            if (catalog == null && routes != null) catalog = routes.GetComponent<RouteCatalog>();
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
            if (cyclesView == null) Zbuduj();
        }

        void OnEnable()
        {
            Uzgodnij();
            LayoutGrid();
            RoutePresence.Ensure(this);
            // Konfiguracja menu_tras: panel tras otwiera się jako pełny ekran tras na mapie.
            if (RideConfig.MenuTrasMapa) TrasyMapa.Open(this);
        }

        RouteEntry Wpis(int i)
        {
            return catalog != null && catalog.entries != null && i >= 0 && i < catalog.entries.Length ? catalog.entries[i] : null;
        }

        // ---------------- budowa widoku ----------------

        void Zbuduj()
        {
            Transform t = transform;
            if (GetComponentInParent<Canvas>() == null) t = EventUi.MakeCanvas("TrasyCanvas", 20, transform).transform;
            korzen = EventUi.Rect("Trasy", t);
            EventUi.Stretch(korzen, 0, 0, 0, 0);
            EventUi.Fill(korzen, "Tlo", new Color(HudSkin.Navy.r, HudSkin.Navy.g, HudSkin.Navy.b, 0.96f), true);
            Tekst(korzen, "Tytul", "TRASY", 34f, HudSkin.TextHi, 40, 28, 400, 44);
            Szukajka();
            RectTransform cv = EventUi.Rect("Cykle", korzen);
            EventUi.Stretch(cv, 40, 140, 40, 40);
            cyclesView = cv.gameObject;
            RectTransform rz = EventUi.Rect("Kafle", cv);
            EventUi.Stretch(rz, 0, 0, 0, 0);
            cyclesRow = rz;
            RectTransform wc = EventUi.Rect("Cykl", korzen);
            EventUi.Stretch(wc, 40, 140, 40, 40);
            widokCyklu = wc.gameObject;
            Przycisk(wc, "Wstecz", "‹ CYKLE", 0, 0, 160, 44, HudSkin.NavyLight, HudSkin.TextHi, ShowCycles);
            tytulCyklu = Tekst(wc, "NazwaCyklu", "", 26f, HudSkin.TextHi, 180, 6, 560, 36);
            RectTransform sz = EventUi.Rect("Szczegoly", wc);
            EventUi.TopLeft(sz, 600, 60, 760, 600);
            dNazwa = Tekst(sz, "Nazwa", "", 30f, HudSkin.TextHi, 0, 0, 760, 40);
            dFakty = Tekst(sz, "Fakty", "", 18f, HudSkin.Lime, 0, 46, 760, 28);
            RectTransform pr = EventUi.Rect("Profil", sz);
            EventUi.TopLeft(pr, 0, 84, 760, 140);
            dProfil = pr.gameObject.AddComponent<ElevationGraphic>();
            dProfil.color = new Color(HudSkin.Lime.r, HudSkin.Lime.g, HudSkin.Lime.b, 0.35f);
            dProfil.ridgeColor = HudSkin.Lime;
            dProfil.raycastTarget = false;
            dOpis = Tekst(sz, "Opis", "", 17f, HudSkin.Text2, 0, 236, 760, 160);
            Button jedz = Przycisk(sz, "Jedz", "JEDŹ", 0, 420, 360, 64, HudSkin.Lime, HudSkin.Ink, KlikJedz);
            rideButton = jedz.gameObject;
            RectTransform fill = EventUi.Rect("Fill", rideButton.transform);
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = new Vector2(0f, 1f);
            fill.pivot = new Vector2(0f, 0.5f);
            fill.sizeDelta = Vector2.zero;
            fill.gameObject.AddComponent<Image>().color = new Color(HudSkin.Blue.r, HudSkin.Blue.g, HudSkin.Blue.b, 0.6f);
            fill.SetAsFirstSibling();
            fill.gameObject.SetActive(false);
            stanInfo = Tekst(sz, "StanInfo", "", 15f, HudSkin.Muted, 0, 492, 760, 24);
            widokCyklu.SetActive(false);
        }

        static TMP_Text Tekst(Transform p, string nazwa, string txt, float size, Color c, float x, float y, float w, float h)
        {
            TMP_Text t = EventUi.Text(p, nazwa, txt, size, c, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(t.rectTransform, x, y, w, h);
            return t;
        }

        static Button Przycisk(Transform p, string nazwa, string napis, float x, float y, float w, float h, Color bg, Color fg, UnityAction klik)
        {
            Image img = EventUi.Fill(p, nazwa, bg, true);
            EventUi.TopLeft(img.rectTransform, x, y, w, h);
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(klik);
            TMP_Text l = EventUi.Text(img.transform, "Label", napis, 20f, fg, UiRuntimeFonts.Bold, TextAlignmentOptions.Center);
            EventUi.Stretch(l.rectTransform, 0, 0, 0, 0);
            return b;
        }

        void Szukajka()
        {
            var go = new GameObject("Szukaj", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            go.transform.SetParent(korzen, false);
            go.GetComponent<Image>().color = HudSkin.Navy3;
            EventUi.TopLeft((RectTransform)go.transform, 40, 80, 420, 44);
            RectTransform obszar = EventUi.Rect("Text Area", go.transform);
            EventUi.Stretch(obszar, 14, 8, 14, 8);
            szukaj = go.GetComponent<TMP_InputField>();
            szukaj.textViewport = obszar;
            szukaj.textComponent = EventUi.Text(obszar, "Text", "", 18f, HudSkin.TextHi, UiRuntimeFonts.Body, TextAlignmentOptions.MidlineLeft);
            TMP_Text ph = EventUi.Text(obszar, "Placeholder", "Szukaj: trasa, miasto, region", 18f, HudSkin.Muted, UiRuntimeFonts.Body, TextAlignmentOptions.MidlineLeft);
            EventUi.Stretch(szukaj.textComponent.rectTransform, 0, 0, 0, 0);
            EventUi.Stretch(ph.rectTransform, 0, 0, 0, 0);
            szukaj.placeholder = ph;
            szukaj.lineType = TMP_InputField.LineType.SingleLine;
            szukaj.onValueChanged.AddListener(SetFilter);
        }

        Image Kafel(Transform p, string nazwa, int index, bool cykl, float w, float h)
        {
            Image img = EventUi.Fill(p, nazwa, TloWiersza, true);
            EventUi.TopLeft(img.rectTransform, 0, 0, w, h);
            img.gameObject.AddComponent<Button>();
            RouteClick rc = img.gameObject.AddComponent<RouteClick>();
            rc.browser = this;
            rc.index = index;
            rc.isCycle = cykl;
            return img;
        }

        static void Usun(GameObject g)
        {
            // odpięty od razu: RouteGate i MapTilesDownloadUi nie widzą go do końca klatki
            g.transform.SetParent(null, false);
            Destroy(g);
        }

        /// <summary>Kafle cykli i listy tras od nowa z katalogu.</summary>
        void Przebuduj()
        {
            var stare = new List<GameObject>();
            foreach (Transform k in cyclesRow) stare.Add(k.gameObject);
            foreach (GameObject g in routeLists) if (g != null) stare.Add(g);
            foreach (GameObject g in stare) Usun(g);
            routeLists.Clear();
            rowBgs.Clear();
            rowEntries.Clear();
            cykle = catalog.Cycles();
            zbudowane = catalog.entries.Length;
            for (int c = 0; c < cykle.Count; c++)
            {
                Image kafel = Kafel(cyclesRow, "Cycle_" + c, c, true, KafelW, KafelH);
                Tekst(kafel.transform, "Nazwa", cykle[c].ToUpperInvariant(), 24f, HudSkin.TextHi, 16, 14, KafelW - 32, 60);
                Tekst(kafel.transform, "Info", "", 15f, HudSkin.Text2, 16, 80, KafelW - 32, 24);
                Tekst(kafel.transform, "Stan", "", 15f, HudSkin.Lime, 16, 112, KafelW - 32, 24);
                RectTransform lista = EventUi.Rect("Trasy_" + c, widokCyklu.transform);
                EventUi.TopLeft(lista, 0, 60, WierszW, 600);
                int r = 0;
                for (int i = 0; i < catalog.entries.Length; i++)
                    if (catalog.entries[i] != null && catalog.entries[i].cycle == cykle[c]) DodajWiersz(lista, i, r++);
                lista.gameObject.SetActive(c == otwartyCykl);
                routeLists.Add(lista.gameObject);
            }
            if (otwartyCykl >= cykle.Count) ShowCycles();
            OdswiezPodpisyCykli();
            LayoutGrid();
        }

        void DodajWiersz(Transform lista, int i, int r)
        {
            RouteEntry e = catalog.entries[i];
            Image bg = Kafel(lista, "Row_" + r, i, false, WierszW, WierszH);
            bg.rectTransform.anchoredPosition = new Vector2(0f, Gora - r * Krok);
            if (i == SelectedIndex) bg.color = TloWybranego;
            Tekst(bg.transform, "Nazwa", e.name, 20f, HudSkin.TextHi, 14, 8, 360, 28);
            Tekst(bg.transform, "Info", Fakty(e), 14f, HudSkin.Text2, 14, 38, 360, 22);
            if (e.routeIndex < 0) bg.GetComponent<Button>().interactable = false;
            rowBgs.Add(bg);
            rowEntries.Add(i);
        }

        /// <summary>„4,4 KM · +38 M · PĘTLA” — WKROTCE dla pozycji nieklikalnej.</summary>
        static string Fakty(RouteEntry e)
        {
            if (e.routeIndex < 0) return "WKROTCE";
            string t = e.TypeLabel;
            return RouteEntry.Km(e.km) + " KM · +" + Mathf.RoundToInt(e.elevM) + " M" + (t.Length > 0 ? " · " + t : "");
        }

        static string Trasy(int n)
        {
            if (n == 1) return "TRASA";
            int m10 = n % 10, m100 = n % 100;
            return m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "TRASY" : "TRAS";
        }

        // ---------------- uzgodnienie z katalogiem i bramką ----------------

        /// <summary>Kafle i listy zgodne z katalogiem (nowe wpisy z kart), wybór w zasięgu katalogu.</summary>
        public void Uzgodnij()
        {
            if (korzen == null || catalog == null || catalog.entries == null) return;
            if (zbudowane != catalog.entries.Length || !RowneCykle(catalog.Cycles())) Przebuduj();
            if (SelectedIndex >= catalog.entries.Length) SelectedIndex = -1;
        }

        bool RowneCykle(List<string> c)
        {
            if (c.Count != cykle.Count) return false;
            for (int i = 0; i < c.Count; i++) if (c[i] != cykle[i]) return false;
            return true;
        }

        public void SetGateOff(int cycleIdx, bool off)
        {
            if (off) gateOff.Add(cycleIdx); else gateOff.Remove(cycleIdx);
        }

        /// <summary>Podpisy kafli: „2 TRASY · 10,5 KM · MIASTO” z tras grywalnych i niewyłączonych.</summary>
        public void OdswiezPodpisyCykli()
        {
            if (cyclesRow == null || catalog == null) return;
            foreach (Transform t in cyclesRow)
            {
                RouteClick rc = t.GetComponent<RouteClick>();
                Transform inf = t.Find("Info");
                TMP_Text info = inf != null ? inf.GetComponent<TMP_Text>() : null;
                if (rc == null || !rc.isCycle || info == null || rc.index < 0 || rc.index >= cykle.Count) continue;
                int n = 0;
                float km = 0f;
                foreach (RouteEntry e in catalog.InCycle(cykle[rc.index]))
                    if (e.routeIndex >= 0 && !RouteGate.IsDisabled(e.routeId)) { n++; km += e.km; }
                var xs = new List<string> { n + " " + Trasy(n), RouteEntry.Km(km) + " KM" };
                foreach (string m in catalog.CitiesOf(cykle[rc.index])) xs.Add(m.ToUpperInvariant());
                info.text = string.Join(" · ", xs);
            }
        }

        /// <summary>Siatka kafli: widoczne (niewyłączone, pasujące do wyszukiwania) jeden za drugim.</summary>
        public void LayoutGrid()
        {
            if (cyclesRow == null || catalog == null) return;
            float szer = ((RectTransform)cyclesRow).rect.width;
            int kol = szer > KafelW ? Mathf.Max(1, Mathf.FloorToInt((szer + Odstep) / (KafelW + Odstep))) : 3;
            int k = 0;
            foreach (Transform t in cyclesRow)
            {
                RouteClick rc = t.GetComponent<RouteClick>();
                if (rc == null || !rc.isCycle) continue;
                bool widac = rc.index >= 0 && rc.index < cykle.Count && !gateOff.Contains(rc.index) && catalog.Matches(cykle[rc.index], Filter);
                if (t.gameObject.activeSelf != widac) t.gameObject.SetActive(widac);
                if (!widac) continue;
                ((RectTransform)t).anchoredPosition = new Vector2(k % kol * (KafelW + Odstep), -(k / kol) * (KafelH + Odstep));
                k++;
            }
        }

        public void SetFilter(string q)
        {
            Filter = q ?? "";
            if (szukaj != null && szukaj.text != Filter) szukaj.text = Filter;
            LayoutGrid();
            // otwarty cykl spoza wyników: z powrotem do kafli
            if (InDetail && otwartyCykl >= 0 && otwartyCykl < cykle.Count && !catalog.Matches(cykle[otwartyCykl], Filter)) ShowCycles();
        }

        // ---------------- nawigacja ----------------

        void Otworz(int ci)
        {
            otwartyCykl = ci;
            for (int k = 0; k < routeLists.Count; k++) if (routeLists[k] != null) routeLists[k].SetActive(k == ci);
            cyclesView.SetActive(false);
            widokCyklu.SetActive(true);
            tytulCyklu.text = cykle[ci].ToUpperInvariant();
        }

        /// <summary>Lista tras cyklu; zaznaczona zostaje trasa z tego cyklu, inaczej pierwsza grywalna.</summary>
        public void OpenCycle(int ci)
        {
            Uzgodnij();
            if (ci < 0 || ci >= routeLists.Count) return;
            Otworz(ci);
            RouteEntry w = Wpis(SelectedIndex);
            if (w != null && w.cycle == cykle[ci]) { SelectRoute(SelectedIndex); return; }
            for (int i = 0; i < catalog.entries.Length; i++)
            {
                RouteEntry e = catalog.entries[i];
                if (e != null && e.cycle == cykle[ci] && e.routeIndex >= 0 && !RouteGate.IsDisabled(e.routeId)) { SelectRoute(i); return; }
            }
        }

        public void ShowCycles()
        {
            otwartyCykl = -1;
            foreach (GameObject l in routeLists) if (l != null) l.SetActive(false);
            if (widokCyklu != null) widokCyklu.SetActive(false);
            if (cyclesView != null) cyclesView.SetActive(true);
            LayoutGrid();
        }

        /// <summary>Szczegóły trasy (wpis katalogu) i wybór jej w RouteManagerze.</summary>
        public void SelectRoute(int entryIdx)
        {
            Uzgodnij();
            RouteEntry e = Wpis(entryIdx);
            if (e == null || korzen == null) return;
            int ci = cykle.IndexOf(e.cycle);
            if (ci >= 0 && (ci != otwartyCykl || !InDetail)) Otworz(ci);
            SelectedIndex = entryIdx;
            for (int r = 0; r < rowBgs.Count && r < rowEntries.Count; r++)
                if (rowBgs[r] != null) rowBgs[r].color = rowEntries[r] == entryIdx ? TloWybranego : TloWiersza;
            string f = e.FactsLine();
            dNazwa.text = e.name;
            dFakty.text = e.routeIndex < 0 ? "WKROTCE" : RouteEntry.Km(e.km) + " KM · +" + Mathf.RoundToInt(e.elevM) + " M · MAX "
                + e.maxGradePct.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " %" + (f.Length > 0 ? " · " + f : "");
            dProfil.SetProfile(e.elevation);
            dOpis.text = (string.IsNullOrEmpty(e.city) ? "" : e.city.ToUpperInvariant() + "\n") + e.description;
            if (routes != null && e.routeIndex >= 0 && e.routeIndex != routes.Selected) routes.SelectNoDownload(e.routeIndex);
            if (MapTilesDownloadUi.I != null) MapTilesDownloadUi.I.Refresh();
        }

        /// <summary>Przycisk pod szczegółami: gotowa mapa = jazda, inaczej pobranie paczki.</summary>
        void KlikJedz()
        {
            RouteEntry e = Wpis(SelectedIndex);
            if (e == null || e.routeIndex < 0) return;
            MapTilesDownloadUi dl = MapTilesDownloadUi.I;
            long b;
            float p;
            MapState st = dl != null ? dl.StateOf(e, out b, out p) : MapState.Ready;
            if (st == MapState.Ready) Ride();
            else if (st != MapState.Downloading && st != MapState.Offline) dl.StartDownload(e);
        }

        /// <summary>Wybrana trasa do menu głównego (UiRideFromRoutes); panel tras się chowa.</summary>
        public void Ride()
        {
            RouteEntry e = Wpis(SelectedIndex);
            if (e == null || e.routeIndex < 0 || menu == null) return;
            if (routes != null) routes.StartCoroutine(CoRide(e, otwartyCykl, SelectedIndex));
            else { menu.UiRideFromRoutes(this, otwartyCykl, SelectedIndex); gameObject.SetActive(false); }
        }

        IEnumerator CoRide(RouteEntry e, int ci, int ei)
        {
            // trasa z listy musi być wybrana w RouteManagerze, zanim menu zacznie na nią czekać
            while (routes.Switching) yield return null;
            if (routes.Selected != e.routeIndex) routes.SelectNoDownload(e.routeIndex);
            Debug.Log("[trasy] jazda z listy tras: " + e.routeId);
            menu.UiRideFromRoutes(this, ci, ei);
            gameObject.SetActive(false);
        }

        /// <summary>Powrót z opcji jazdy: panel z tym samym cyklem i trasą.</summary>
        public void WrocDoTrasy(int cycleIdx, int entryIdx)
        {
            gameObject.SetActive(true);
            if (Wpis(entryIdx) != null) SelectRoute(entryIdx);
            else if (cycleIdx >= 0) OpenCycle(cycleIdx);
        }

        // ---------------- zmiany z kart tras (KatalogZdalny) ----------------

        /// <summary>Nowy wpis katalogu (karta spoza binarki): listy od nowa, otwarty cykl zostaje.</summary>
        public void DodajTrase(int entryIdx)
        {
            Uzgodnij();
            if (entryIdx == SelectedIndex) SelectRoute(entryIdx);
        }

        public void UsunWiersz(int entryIdx)
        {
            for (int r = rowEntries.Count - 1; r >= 0; r--)
            {
                if (rowEntries[r] != entryIdx) continue;
                if (r < rowBgs.Count)
                {
                    if (rowBgs[r] != null) Usun(rowBgs[r].gameObject);
                    rowBgs.RemoveAt(r);
                }
                rowEntries.RemoveAt(r);
            }
            if (SelectedIndex == entryIdx) SelectedIndex = -1;
        }

        /// <summary>Nazwa, fakty i szczegóły trasy po podmianie danych z karty (kadrów ten panel nie pokazuje).</summary>
        public void OdswiezTrase(int idx, Texture previous)
        {
            RouteEntry e = Wpis(idx);
            if (e == null) return;
            for (int r = 0; r < rowBgs.Count && r < rowEntries.Count; r++)
            {
                if (rowEntries[r] != idx || rowBgs[r] == null) continue;
                Transform n = rowBgs[r].transform.Find("Nazwa"), i = rowBgs[r].transform.Find("Info");
                if (n != null) n.GetComponent<TMP_Text>().text = e.name;
                if (i != null) i.GetComponent<TMP_Text>().text = Fakty(e);
            }
            if (idx == SelectedIndex && InDetail) SelectRoute(idx);
        }

        /// <summary>Logo cyklu z karty: podpisy kafli od nowa (logo ten panel rysuje tekstem).</summary>
        public void OdswiezLogo(int idx, Sprite previous)
        {
            OdswiezPodpisyCykli();
        }
    }
}
