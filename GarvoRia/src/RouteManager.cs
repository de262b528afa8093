using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Wybór trasy i świata na scenie bazowej. Lista tras (id, nazwy, typ, długość, podjazdy) z danych
    /// Resources/Routes (Routes.json = kolejność tras, Routes/&lt;id&gt;.json = opis i punkty osi) i z
    /// RouteCatalog na tym samym obiekcie. Scena świata World_&lt;id&gt; (w buildzie albo z paczki
    /// world_&lt;id&gt;.bundle) sama woła BindWorld; bez świata jedzie się po osi z danych trasy.
    /// </summary>
    public class RouteManager : MonoBehaviour
    {
        [Tooltip("Id tras w mostku i WP; RouteEntry.routeIndex indeksuje te tablice")]
        public string[] routeIds = new string[0];
        [Tooltip("Nazwy tras w HUD / mostku / WP")]
        public string[] routeNames = new string[0];
        [Tooltip("Wybrana trasa (indeks w routeIds)")]
        public int routeIndex;
        [Tooltip("Dane tras (Resources/Routes); puste = wczytane w Awake")]
        public TextAsset routesData;
        public GameObject panel;
        public RiderController rider;
        public HudV3Controller hud;
        public CameraRig cameraRig;
        public TMP_Text kickerText;

        const string KeyTrasa = "bramevel.trasa";

        [Serializable] class Lista { public string[] cycleOrder; public string[] routes; }
        [Serializable]
        class Dane
        {
            public string id, name, hudName, cycle, kind, city, region, note, description;
            public float lat, lon, leadInM, slopeGain;
            public float[] pts;     // x,y,z kolejnych punktów osi [m]
        }

        static RouteManager inst;
        static bool pamiecPotwierdzona;
        static Sprite pustaMapa;    // zaślepka obrazu mapy: pusty obraz pod kształtem trasy z jej osi
        /// <summary>-garvoria-noperf: bez strojenia świata (GarvoRiaLowRam.ApplyWorld) po wczytaniu.</summary>
        public static bool PerfDisabled;

        readonly Dictionary<string, Dane> dane = new Dictionary<string, Dane>();
        RoadPath sciezka;           // oś trasy, która stoi (ze świata albo z danych)
        GameObject osDanych;        // obiekt osi z danych; null, gdy jedzie się po świecie
        int wczytana = -1;          // indeks trasy, której oś stoi
        string swiat;               // id świata, którego scena jest wczytana
        string pominieta;           // aktualizacja odłożona przez gracza (do końca sesji)
        readonly HashSet<string> bezSceny = new HashSet<string>();  // paczka bez sceny świata: nie próbujemy znowu
        string seriaId = "";        // seria: następna trasa przygotowana w tle
        GameObject seriaOs;

        public RoadPath CurrentPath => sciezka;
        public int Selected => routeIndex;
        public string SelectedId => routeIds != null && routeIndex >= 0 && routeIndex < routeIds.Length ? routeIds[routeIndex] : "";
        public bool Switching { get; private set; }
        /// <summary>Jakaś trasa stoi i nic się nie wczytuje.</summary>
        public bool Ready => !Switching && sciezka != null;
        /// <summary>Stoi właśnie wybrana trasa.</summary>
        public bool SelectedLoaded => Ready && wczytana == routeIndex;
        /// <summary>Wybraną trasę da się postawić bez pobierania (dane osi albo świat na dysku / w buildzie).</summary>
        public bool SelectedAvailable => SelectedId.Length > 0 && (dane.ContainsKey(SelectedId) || WorldBundleManager.Available(SelectedId));
        public MapDownloader.MapEntry PendingUpdate { get; private set; }

        /// <summary>Mapy wczytywane dopiero na żądanie (telefon, tablet, tryb oszczędny).</summary>
        public static bool LazyMaps => BramevelPlatforma.Mobilna || GarvoRiaLowRam.Active;
        /// <summary>Za mało pamięci na trasy, a gracz jeszcze nie potwierdził, że mimo to próbuje.</summary>
        public static bool PamiecBlokuje => GarvoRiaLowRam.ZaMaloNaTrasy && !pamiecPotwierdzona;

        void Awake()
        {
            inst = this;
            if (routesData == null) routesData = Resources.Load<TextAsset>("Routes");
            if (rider == null) rider = FindFirstObjectByType<RiderController>(FindObjectsInactive.Include);
            if (hud == null) hud = FindFirstObjectByType<HudV3Controller>(FindObjectsInactive.Include);
            if (cameraRig == null) cameraRig = FindFirstObjectByType<CameraRig>(FindObjectsInactive.Include);
            BuildRoutes();
            // trasa wybrana przy poprzednim uruchomieniu
            int z = IndexOf(PlayerPrefs.GetString(KeyTrasa, ""));
            if (z >= 0 && z != routeIndex) { routeIndex = z; PostawDane(z); }
        }

        void Start()
        {
            KatalogZdalny.Uruchom(this);
            // świat wybranej trasy zastępuje oś z danych, gdy jest w buildzie albo na dysku
            if (!LazyMaps && WorldBundleManager.Available(SelectedId) && !bezSceny.Contains(SelectedId)) StartCoroutine(CoZmien(routeIndex, false));
            else StartCoroutine(CoSprawdzAktualizacje(SelectedId));
        }

        void OnDestroy() { if (inst == this) inst = null; }
        void Update() { GameUpdateInvoke(); }
        void LateUpdate() { WhenLateUpdate(); }

        public int IndexOf(string routeId)
        {
            return routeIds == null || string.IsNullOrEmpty(routeId) ? -1 : Array.IndexOf(routeIds, routeId);
        }

        RouteCatalog Katalog()
        {
            var rc = GetComponent<RouteCatalog>();
            return rc != null ? rc : gameObject.AddComponent<RouteCatalog>();
        }

        /// <summary>Lista tras z routesData (i Routes/&lt;id&gt;), wpisy katalogu z faktami policzonymi z osi,
        /// oś wybranej trasy, gdy nie stoi jej świat.</summary>
        public void BuildRoutes()
        {
            dane.Clear();
            Lista lista = null;
            try { lista = routesData != null ? JsonUtility.FromJson<Lista>(routesData.text) : null; }
            catch (Exception x) { Debug.LogError("[trasy] zepsuty Routes: " + x.Message); }
            var ids = new List<string>();
            var nazwy = new List<string>();
            RouteCatalog rc = Katalog();
            var wpisy = new List<RouteEntry>(rc.entries ?? new RouteEntry[0]);
            if (lista != null && lista.routes != null)
                foreach (string id in lista.routes)
                {
                    TextAsset t = Resources.Load<TextAsset>("Routes/" + id);
                    Dane d = null;
                    try { d = t != null ? JsonUtility.FromJson<Dane>(t.text) : null; }
                    catch (Exception x) { Debug.LogError("[trasy] zepsuta trasa Routes/" + id + ": " + x.Message); }
                    if (d == null || d.pts == null || d.pts.Length < 6 || ids.Contains(id))
                    {
                        Debug.LogError("[trasy] Routes/" + id + ": brak punktów osi — trasa pominięta");
                        continue;
                    }
                    d.id = id;
                    dane[id] = d;
                    ids.Add(id);
                    nazwy.Add(string.IsNullOrEmpty(d.hudName) ? d.name : d.hudName);
                    RouteEntry e = wpisy.Find(x => x != null && x.routeId == id);
                    if (e == null) { e = new RouteEntry { routeId = id }; wpisy.Add(e); }
                    Uzupelnij(e, d);
                }
            // trasy spoza danych (karty z serwera, sam świat) zostają za trasami z danych
            if (routeIds != null)
                for (int k = 0; k < routeIds.Length; k++)
                    if (!string.IsNullOrEmpty(routeIds[k]) && !ids.Contains(routeIds[k]))
                    {
                        ids.Add(routeIds[k]);
                        nazwy.Add(routeNames != null && k < routeNames.Length ? routeNames[k] : routeIds[k]);
                    }
            routeIds = ids.ToArray();
            routeNames = nazwy.ToArray();
            foreach (RouteEntry e in wpisy) if (e != null) e.routeIndex = ids.IndexOf(e.routeId);
            rc.entries = wpisy.ToArray();
            if ((rc.cycleOrder == null || rc.cycleOrder.Length == 0) && lista != null && lista.cycleOrder != null)
                rc.cycleOrder = lista.cycleOrder;
            routeIndex = Mathf.Clamp(routeIndex, 0, Mathf.Max(0, routeIds.Length - 1));
            Debug.Log("[trasy] " + dane.Count + " tras z Resources/Routes (" + string.Join(", ", ids) + ")");
            if (swiat == null || swiat != SelectedId) PostawDane(routeIndex);
        }

        /// <summary>Wpis katalogu: opis z danych, gdy wpis go nie ma; długość, podjazdy, profil i kształt z osi.</summary>
        static void Uzupelnij(RouteEntry e, Dane d)
        {
            if (string.IsNullOrEmpty(e.name)) e.name = d.name ?? d.id;
            if (!string.IsNullOrEmpty(d.cycle) && (string.IsNullOrEmpty(e.cycle) || e.cycle == new RouteEntry().cycle)) e.cycle = d.cycle;
            if (string.IsNullOrEmpty(e.city)) e.city = d.city ?? "";
            if (string.IsNullOrEmpty(e.region)) e.region = d.region ?? "";
            if (string.IsNullOrEmpty(e.note)) e.note = d.note ?? "";
            if (string.IsNullOrEmpty(e.description)) e.description = d.description ?? "";
            if (e.lat == 0f && e.lon == 0f) { e.lat = d.lat; e.lon = d.lon; }
            RouteType typ;
            if (!Enum.TryParse(d.kind, out typ)) typ = RouteType.Unknown;
            e.routeType = typ;
            e.turnarounds = typ == RouteType.OutAndBack ? 1 : 0;
            float dl;
            List<Vector3> p = Probki(d.pts, typ == RouteType.Loop, 10f, out dl);
            float gain = 0f, maxPct = 0f;
            for (int k = 1; k < p.Count; k++) if (p[k].y > p[k - 1].y) gain += p[k].y - p[k - 1].y;
            // okno 100 m (10 próbek): przyrost w metrach = nachylenie w procentach
            for (int k = 10; k < p.Count; k++) maxPct = Mathf.Max(maxPct, p[k].y - p[k - 10].y);
            e.km = dl / 1000f;
            e.elevM = e.elevGainM = Mathf.Round(gain);
            e.maxGradePct = Mathf.Round(maxPct * 10f) / 10f;
            e.leadInKm = d.leadInM / 1000f;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector3 v in p) { minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x); minZ = Mathf.Min(minZ, v.z); maxZ = Mathf.Max(maxZ, v.z); }
            float s = Mathf.Max(1f, Mathf.Max(maxX - minX, maxZ - minZ));
            int n = Mathf.Min(p.Count, 120);
            e.elevation = new float[n];
            e.shape = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 v = p[i * (p.Count - 1) / Mathf.Max(1, n - 1)];
                e.elevation[i] = v.y;
                e.shape[i] = new Vector2((v.x - minX) / s, (v.z - minZ) / s);
            }
            // bez obrazu mapy (karta z serwera go podmienia): pusta zaślepka, na niej kształt z osi
            if (e.mapImage == null || e.mapImage == pustaMapa)
            {
                if (pustaMapa == null)
                {
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "mapa_pusta" };
                    t.SetPixels32(new Color32[4]);   // przezroczysta
                    t.Apply();
                    pustaMapa = Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
                }
                e.mapImage = pustaMapa;
                e.shapeOnMap = e.shape;
            }
        }

        /// <summary>Punkty osi co krok metrów wzdłuż łamanej (pętla domknięta do pierwszego punktu).</summary>
        static List<Vector3> Probki(float[] pts, bool petla, float krok, out float dl)
        {
            var v = new List<Vector3>(pts.Length / 3 + 1);
            for (int k = 0; k + 2 < pts.Length; k += 3) v.Add(new Vector3(pts[k], pts[k + 1], pts[k + 2]));
            if (petla) v.Add(v[0]);
            var o = new List<Vector3> { v[0] };
            dl = 0f;
            float nast = krok;
            for (int k = 1; k < v.Count; k++)
            {
                float s = Vector3.Distance(v[k - 1], v[k]);
                for (; s > 0f && nast <= dl + s; nast += krok) o.Add(Vector3.Lerp(v[k - 1], v[k], (nast - dl) / s));
                dl += s;
            }
            if (o[o.Count - 1] != v[v.Count - 1]) o.Add(v[v.Count - 1]);
            return o;
        }

        /// <summary>Oś trasy z danych: obiekt z punktami-dziećmi i RoadPath.</summary>
        RoadPath ZbudujOs(Dane d)
        {
            var go = new GameObject("Trasa_" + d.id);
            for (int k = 0; k + 2 < d.pts.Length; k += 3)
            {
                Transform c = new GameObject("P" + (k / 3)).transform;
                c.SetParent(go.transform, false);
                c.localPosition = new Vector3(d.pts[k], d.pts[k + 1], d.pts[k + 2]);
            }
            RouteType typ;
            Enum.TryParse(d.kind, out typ);
            RoadPath rp = go.AddComponent<RoadPath>();
            rp.loop = typ == RouteType.Loop;
            rp.leadInM = d.leadInM;
            rp.Build();
            return rp;
        }

        /// <summary>Stawia oś z danych trasy i; false, gdy trasa nie ma danych.</summary>
        bool PostawDane(int i)
        {
            Dane d;
            if (routeIds == null || i < 0 || i >= routeIds.Length || !dane.TryGetValue(routeIds[i], out d)) return false;
            ZwolnijSwiat();
            UsunDane();
            RoadPath rp = ZbudujOs(d);
            osDanych = rp.gameObject;
            Ustaw(rp, i, "oś z danych, świat pusty");
            return true;
        }

        void UsunDane()
        {
            if (osDanych != null) Destroy(osDanych);
            osDanych = null;
        }

        void ZwolnijSwiat()
        {
            if (swiat == null) return;
            if (SceneManager.GetSceneByName("World_" + swiat).isLoaded) SceneManager.UnloadSceneAsync("World_" + swiat);
            WorldBundleManager.Release(swiat);
            swiat = null;
            sciezka = null;
            wczytana = -1;
        }

        /// <summary>Oś trasy i do zawodnika, kamery, HUD i wszystkiego, co jedzie po trasie.</summary>
        void Ustaw(RoadPath p, int i, string skad)
        {
            sciezka = p;
            wczytana = i;
            Dane d;
            dane.TryGetValue(routeIds[i], out d);
            if (rider != null) { rider.path = p; rider.ResetToStart(); }
            if (cameraRig != null) { cameraRig.path = p; cameraRig.slopeGain = d != null ? d.slopeGain : 0f; }
            if (hud != null) hud.path = p;
            foreach (NpcRiders x in FindObjectsByType<NpcRiders>(FindObjectsInactive.Include)) x.path = p;
            foreach (RemoteRiders x in FindObjectsByType<RemoteRiders>(FindObjectsInactive.Include)) x.path = p;
            foreach (RidersList x in FindObjectsByType<RidersList>(FindObjectsInactive.Include)) x.path = p;
            foreach (RuchDrogowy x in FindObjectsByType<RuchDrogowy>(FindObjectsInactive.Include)) x.path = p;
            Debug.Log("[trasy] trasa " + routeIds[i] + " (" + (p.TotalLength / 1000f).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " km): " + skad);
        }

        /// <summary>Woła WorldBootstrap.Awake sceny świata: jej oś staje się osią trasy.</summary>
        public void BindWorld(WorldBootstrap wb)
        {
            int i = wb != null ? IndexOf(wb.routeId) : -1;
            if (i < 0 || wb.roadPath == null)
            {
                Debug.LogError("[trasy] świat " + (wb != null ? wb.routeId : "?") + ": spoza listy tras albo bez roadPath");
                return;
            }
            UsunDane();
            swiat = wb.routeId;
            Ustaw(wb.roadPath, i, "świat World_" + wb.routeId);
            if (!PerfDisabled) GarvoRiaLowRam.ApplyWorld();
        }

        public void Select(int i) { Wybierz(i, true); }
        /// <summary>Wybór bez pobierania: to, co da się postawić z dysku (przy mapach na żądanie tylko oś z danych).</summary>
        public void SelectNoDownload(int i) { Wybierz(i, false); }

        /// <summary>Następna trasa serii w trakcie jazdy: oś przygotowana w tle od razu, inaczej zwykłe wczytanie.</summary>
        public void SelectWJezdzie(int i)
        {
            if (routeIds == null || i < 0 || i >= routeIds.Length || Switching) return;
            if (!SeriaWTleGotowa(routeIds[i])) { Wybierz(i, true); return; }
            ZwolnijSwiat();
            UsunDane();
            osDanych = seriaOs;
            osDanych.SetActive(true);
            seriaOs = null;
            seriaId = "";
            routeIndex = i;
            Ustaw(osDanych.GetComponent<RoadPath>(), i, "seria, przygotowana w tle");
        }

        void Wybierz(int i, bool pobieraj)
        {
            if (routeIds == null || i < 0 || i >= routeIds.Length) return;
            // zmiana w toku: wybór stłumiony, wołający ponawia (EventStarter, menu)
            if (Switching) { Debug.Log("[trasy] wczytywanie trasy w toku — wybór " + routeIds[i] + " pominięty"); return; }
            routeIndex = i;
            PlayerPrefs.SetString(KeyTrasa, routeIds[i]);
            if (PendingUpdate != null && PendingUpdate.id != routeIds[i]) PendingUpdate = null;
            if (wczytana == i && sciezka != null) return;
            // mapy na żądanie: bez pobierania staje tylko lekka oś z danych, świat dopiero przy jeździe
            if (!pobieraj && LazyMaps && !dane.ContainsKey(routeIds[i])) return;
            StartCoroutine(CoZmien(i, pobieraj));
        }

        IEnumerator CoZmien(int i, bool pobieraj)
        {
            Switching = true;
            string id = routeIds[i];
            string nazwa = routeNames != null && i < routeNames.Length ? routeNames[i] : id;
            bool jest = (pobieraj || !LazyMaps) && WorldBundleManager.Available(id) && !bezSceny.Contains(id);
            // bez danych osi trasa istnieje tylko jako świat: wtedy paczka z serwera
            if (!jest && pobieraj && !dane.ContainsKey(id))
            {
                MapDownloadOverlay.Show(nazwa);
                bool ok = false;
                yield return MapDownloader.CoEnsureMap(id, p => MapDownloadOverlay.Progress = p, r => ok = r);
                MapDownloadOverlay.Hide();
                jest = ok && WorldBundleManager.Available(id);
            }
            bool swiatOk = false;
            if (jest) yield return CoSwiat(id, r => swiatOk = r);
            if (!swiatOk && !PostawDane(i) && wczytana != i)
            {
                Debug.LogWarning("[trasy] trasa " + id + " nie wstała — zostaje " + (wczytana >= 0 ? routeIds[wczytana] : "brak trasy"));
                if (wczytana >= 0) routeIndex = wczytana;
            }
            Switching = false;
            if (wczytana == i) StartCoroutine(CoSprawdzAktualizacje(id));
        }

        /// <summary>Paczka świata otwarta i scena World_&lt;id&gt; wczytana; true, gdy świat się podpiął.</summary>
        IEnumerator CoSwiat(string id, Action<bool> done)
        {
            bool otw = false;
            yield return WorldBundleManager.CoEnsure(id, r => otw = r);
            string scena = "World_" + id;
            if (!otw || !Application.CanStreamedLevelBeLoaded(scena))
            {
                bezSceny.Add(id);
                Debug.Log("[trasy] " + id + ": brak sceny świata " + scena + " — jazda po osi z danych");
                done(false);
                yield break;
            }
            ZwolnijSwiat();
            AsyncOperation op = SceneManager.LoadSceneAsync(scena, LoadSceneMode.Additive);
            while (op != null && !op.isDone) yield return null;
            done(swiat == id);
        }

        IEnumerator CoSprawdzAktualizacje(string id)
        {
            if (string.IsNullOrEmpty(id) || id == pominieta) yield break;
            MapDownloader.MapEntry e = null;
            yield return MapDownloader.CoCheckUpdate(id, r => e = r);
            if (e != null && id == SelectedId) PendingUpdate = e;
        }

        public void DismissPendingUpdate()
        {
            if (PendingUpdate != null) pominieta = PendingUpdate.id;
            PendingUpdate = null;
        }

        /// <summary>Pobiera aktualizację paczki wybranej trasy (świat zamknięty na czas podmiany) i stawia trasę od nowa.</summary>
        public IEnumerator CoUpdateLoadedMap(Action<bool> done)
        {
            MapDownloader.MapEntry e = PendingUpdate;
            int i = e != null ? IndexOf(e.id) : -1;
            if (i < 0 || Switching) { done?.Invoke(false); yield break; }
            Switching = true;
            if (swiat == e.id) ZwolnijSwiat();
            WorldBundleManager.Close(e.id);
            MapDownloadOverlay.ShowUpdate(routeNames != null && i < routeNames.Length ? routeNames[i] : e.id);
            bool ok = false;
            yield return MapDownloader.CoDownload(e, p => MapDownloadOverlay.Progress = p, r => ok = r);
            MapDownloadOverlay.Hide();
            // nieudana aktualizacja (np. zły sha256) odpada na tę jazdę: jedzie się na poprzedniej wersji
            PendingUpdate = null;
            if (ok) bezSceny.Remove(e.id);
            Switching = false;
            if (i == routeIndex && wczytana != i) yield return CoZmien(i, false);
            done?.Invoke(ok);
        }

        /// <summary>Trasa z konta (inne urządzenie): wybór bez pobierania.</summary>
        public void ApplyAccountRoute(string routeId)
        {
            int i = IndexOf(routeId);
            if (i < 0 || i == routeIndex) return;
            Debug.Log("[trasy] trasa z konta: " + routeId);
            SelectNoDownload(i);
        }

        /// <summary>Trasa z karty serwera (spoza binarki): na koniec listy i katalogu; indeks albo -1.</summary>
        public int DodajTrase(KartaTrasy kt)
        {
            if (kt == null || kt.entry == null || string.IsNullOrEmpty(kt.entry.routeId) || IndexOf(kt.entry.routeId) >= 0) return -1;
            int i = routeIds.Length;
            Array.Resize(ref routeIds, i + 1);
            routeIds[i] = kt.entry.routeId;
            Array.Resize(ref routeNames, i + 1);
            routeNames[i] = string.IsNullOrEmpty(kt.routeName) ? kt.entry.name : kt.routeName;
            kt.entry.routeIndex = i;
            RouteCatalog rc = Katalog();
            var l = new List<RouteEntry>(rc.entries ?? new RouteEntry[0]) { kt.entry };
            rc.entries = l.ToArray();
            if (!string.IsNullOrEmpty(kt.zawody)) RouteExtras.DodajZawody(kt.entry.routeId, kt.zawody);
            return i;
        }

        public bool SeriaWTleGotowa(string routeId)
        {
            return !string.IsNullOrEmpty(routeId) && seriaId == routeId && seriaOs != null;
        }

        public void SeriaWTlePorzuc()
        {
            if (seriaOs != null) Destroy(seriaOs);
            seriaOs = null;
            seriaId = "";
        }

        /// <summary>Co klatkę: karty tras z serwera (rzadko) i następna trasa serii przygotowana w tle.</summary>
        public void GameUpdateInvoke()
        {
            KatalogZdalny.Odswiez(this);
            string nast = KilkaTrasJazda.MaNastepna ? KilkaTrasJazda.NastepnaId : "";
            if (nast == seriaId) return;
            SeriaWTlePorzuc();
            seriaId = nast;
            Dane d;
            // świat na dysku wczyta się przy przejściu; oś z danych stawia się od razu
            if (nast.Length == 0 || WorldBundleManager.Available(nast) || !dane.TryGetValue(nast, out d)) return;
            seriaOs = ZbudujOs(d).gameObject;
            seriaOs.SetActive(false);
            Debug.Log("[trasy] seria: następna trasa " + nast + " przygotowana w tle");
        }

        /// <summary>Po klatce: wyładowany świat = trasa nie stoi; zawodnik i kamera na osi, która stoi.</summary>
        public void WhenLateUpdate()
        {
            if (sciezka == null && wczytana >= 0) { wczytana = -1; swiat = null; }
            if (sciezka == null) return;
            if (rider != null && rider.path != sciezka) rider.path = sciezka;
            if (cameraRig != null && cameraRig.path != sciezka) cameraRig.path = sciezka;
        }

        /// <summary>Ostrzeżenie o zbyt małej pamięci; dalej = gracz bierze ryzyko na siebie (do końca sesji).</summary>
        public static void PokazZaMaloPamieci(Action onContinue, Action onCancel)
        {
            InfoModal.Show("ZA MAŁO PAMIĘCI",
                "To urządzenie ma " + GarvoRiaLowRam.SystemMb + " MB pamięci. Trasa może się nie wczytać albo gra się zamknie.",
                null, null, "SPRÓBUJ MIMO TO", null, null, "WRÓĆ",
                () => { pamiecPotwierdzona = true; onContinue?.Invoke(); }, onCancel,
                0f, true, null, null, false, false);
        }

        /// <summary>Po zmianie jakości grafiki: strojenie wczytanego świata od nowa.</summary>
        public static void OnQualityChanged()
        {
            if (inst != null && inst.swiat != null && !PerfDisabled) GarvoRiaLowRam.ApplyWorld();
        }

        /// <summary>SSAO włączone (metoda &gt; 0) albo wyłączone we wszystkich rendererach URP; zwraca ich liczbę.</summary>
        public static int SsaoMetoda(int method)
        {
            var urp = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            ScriptableRendererData[] list = urp == null ? null : typeof(UniversalRenderPipelineAsset)
                .GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(urp) as ScriptableRendererData[];
            int n = 0;
            if (list == null) return 0;
            foreach (ScriptableRendererData data in list)
            {
                if (data == null) continue;
                n++;
                foreach (ScriptableRendererFeature f in data.rendererFeatures)
                    if (f != null && f.GetType().Name.Contains("ScreenSpaceAmbientOcclusion")) f.SetActive(method > 0);
            }
            return n;
        }
    }
}
