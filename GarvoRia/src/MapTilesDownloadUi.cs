/*
 * Shows and drives per-route map package downloads on the route screen. A half-second real-time
 * loop repaints three views from one source, StateOf. That method picks each route's MapState from
 * debug overrides, running downloads, scenes in the build, failed attempts, files on disk and the
 * fetched map index. The views are row badges, cycle tiles, and the selected route's CTA with its
 * status line. Player actions start downloads as coroutines, request cancels through a flag set
 * that the downloader polls, or delete package files, and each ends with a Refresh so the screen
 * follows at once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Osobne pobieranie map na ekranie tras:
    ///  - wiersz trasy: plakietka stanu paczki (POBIERZ / n % / POBRANO / BŁĄD),
    ///  - kafelek cyklu: zbiorczy stan map cyklu (POBIERZ / n/m POBRANE / POBIERANIE n %),
    ///  - CTA (POBIERZ → POBIERANIE n % → JEDŹ) i tekst pod CTA z opisem stanu,
    ///  - indeks map (rozmiary) pobierany na starcie.
    ///
    /// Wabik do sprawdzenia wygladu stanow: z linii komend
    ///   -garvoria-dlfake "routeId=ready,url=download,paris=update:42,lug=downloading:33,kr=error"
    /// stan wpisywany na sztywno (bez dysku, bez sieci). Udawany jest tylko stan wymienionych
    /// tras: pozostale pobieraja sie normalnie.
    /// </summary>
    public class MapTilesDownloadUi : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so a
        /// newer instance is never wiped by an older one being destroyed.
        /// </summary>
        public static MapTilesDownloadUi I { get; private set; }

        /// <summary>
        /// Map index keyed by map id; StateOf looks it up by routeId, so a route and its map share
        /// one id. Filled only from a successful index response.
        /// </summary>
        private readonly Dictionary<string, MapDownloader.MapEntry> index = new Dictionary<string, MapDownloader.MapEntry>();
        private const float IndexRetrySec = 30f;
        /// <summary>
        /// Starts far in the past so the first RefetchIndex call is never held back by the
        /// IndexRetrySec throttle.
        /// </summary>
        private float indexTriedAt = -999f;
        /// <summary>
        /// Download progress per routeId in the 0..1 range, written by the downloader callbacks and
        /// read by StateOf while the id is in downloading.
        /// </summary>
        private readonly Dictionary<string, float> progress = new Dictionary<string, float>();
        private readonly HashSet<string> downloading = new HashSet<string>();
        private readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Cancel requests per routeId; CoDownload's stop delegate polls this set, and an entry
        /// present when the download ends marks the result as a cancel, not an error.
        /// </summary>
        private readonly HashSet<string> anulowane = new HashSet<string>();
        /// <summary>
        /// Debug overrides from the command line; a route listed here never touches disk or
        /// network, and StateOf returns its state first.
        /// </summary>
        private readonly Dictionary<string, Fake> fake = new Dictionary<string, Fake>();
        /// <summary>
        /// RouteGate on the same GameObject, the only way this class reaches the route browser and
        /// catalog; without it Refresh does nothing.
        /// </summary>
        private RouteGate gate;
        private bool indexLoaded, indexFailed, indexFetching;
        /// <summary>
        /// Cast from -1, which is not a real state, so the first UpdateCta always sees a change and
        /// paints the button background.
        /// </summary>
        private MapState ctaState = (MapState)(-1);

        /// <summary>
        /// One override: the state to report and the progress fraction StateOf hands back with it.
        /// </summary>
        private struct Fake { public MapState st; public float p; }
        /// <summary>
        /// Size reported for an overridden route when the index has no size for it, so size labels
        /// still show up in previews.
        /// </summary>
        private const long FakeBytes = 220200960L;

        void Awake()
        {
            I = this;
            gate = GetComponent<RouteGate>();
            // Overrides are read once per instance, before any loop or button can ask for a state.
            ParseFake();
        }

        void OnDestroy()
        {
            if (I == this) I = null;
        }

        void OnEnable()
        {
            // A new loop starts on each enable; the one from an earlier enable exits its while
            // once it sees the component disabled.
            StartCoroutine(CoTick());
        }

        IEnumerator CoTick()
        {
            // The index is fetched once per session from here; after a failure only RefetchIndex
            // tries again.
            if (!indexLoaded && !indexFetching) StartCoroutine(CoIndex());
            // Repaints every half second in unscaled time, so the screen keeps updating when the
            // game's timeScale is zero.
            while (enabled)
            {
                Refresh();
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        IEnumerator CoIndex()
        {
            // indexTriedAt is stamped before the request, so the RefetchIndex throttle counts from
            // the start of this attempt.
            indexFetching = true;
            indexTriedAt = Time.unscaledTime;
            bool ok = false;
            yield return MapDownloader.CoFetchIndex(idx =>
            {
                // A null response or one without a maps array leaves ok false and keeps the
                // entries from any earlier successful fetch.
                if (idx == null || idx.maps == null) return;
                // The old entries are cleared only when a usable response has arrived, and entries
                // with no id are dropped.
                index.Clear();
                foreach (var m in idx.maps)
                    if (m != null && !string.IsNullOrEmpty(m.id)) index[m.id] = m;
                ok = true;
            }, 15);
            indexFetching = false;
            // Set even on failure: from now on a route without an index entry reads as Offline,
            // not Download, and indexFailed chooses OFFLINE over NIEDOSTĘPNA in the labels.
            indexLoaded = true;
            indexFailed = !ok;
            Refresh();
        }

        /// <summary>Indeks siadl (siec/serwer lezy) — ponowna proba najwyzej co IndexRetrySec.
        /// To nie „trwale offline”: bez niego kazda paczka z indeksu zostawalaby na OFFLINE
        /// do konca sesji, choc siec juz by wrocila.</summary>
        public void RefetchIndex()
        {
            // Nothing to do while a fetch is running or after one has succeeded; only a failed
            // index is fetched again.
            if (indexFetching || (indexLoaded && !indexFailed)) return;
            if (Time.unscaledTime - indexTriedAt < IndexRetrySec) return;
            StartCoroutine(CoIndex());
        }

        /// <summary>Mapa jest w buildzie, gdy scena World_&lt;id&gt; da sie zaladowac.
        /// Trasa z wabika nigdy nie liczy sie jako mapa z buildu.</summary>
        private bool InBuild(string id)
        {
            // An overridden route is treated as not in the build even if its scene exists, so the
            // override text is not blanked out.
            if (fake.ContainsKey(id)) return false;
            return Application.CanStreamedLevelBeLoaded("World_" + id);
        }

        /// <summary>Stan mapy trasy. Wabik (dlfake) najwyzej,
        /// potem aktywne pobieranie, potem build, potem blad pobierania, potem plik na dysku
        /// porownany z wpisem indeksu; bez wpisu — „niedostepna”, gdy indeks juz doszedl.</summary>
        public MapState StateOf(RouteEntry e, out long bytes, out float prog)
        {
            bytes = 0;
            prog = 0f;
            // A null entry or one with no routeId reads as Ready with zero bytes, so callers show
            // the normal ride state.
            if (e == null || string.IsNullOrEmpty(e.routeId)) return MapState.Ready;
            string rid = e.routeId;
            // The size is taken from the index before any other check, so every branch below,
            // override included, reports the same byte count.
            if (index.TryGetValue(rid, out var m)) bytes = m.size;
            if (fake.TryGetValue(rid, out var f))
            {
                if (bytes <= 0) bytes = FakeBytes;
                prog = f.p;
                return f.st;
            }
            if (downloading.Contains(rid))
            {
                progress.TryGetValue(rid, out prog);
                return MapState.Downloading;
            }
            // A scene in the build beats an earlier failure and a stale file: such a route is
            // always Ready.
            if (Application.CanStreamedLevelBeLoaded("World_" + rid)) return MapState.Ready;
            bool have = File.Exists(WorldBundleManager.BundlePath(rid));
            // A failed download shows as Error even when an older file is still on disk, until a
            // new start, a success or a delete clears the mark.
            if (failed.Contains(rid)) return MapState.Error;
            if (m != null)
            {
                // File present and matching the index entry gives Ready; present but not current
                // gives Update; missing gives Download.
                if (have && MapDownloader.IsCurrent(m)) return MapState.Ready;
                return have ? MapState.Update : MapState.Download;
            }
            // Before the index arrives, a route without an entry is still offered as Download;
            // once the index has loaded without it, it becomes Offline unless a file is already on
            // disk.
            if (!indexLoaded) return have ? MapState.Ready : MapState.Download;
            return have ? MapState.Ready : MapState.Offline;
        }

        public void StartDownload(RouteEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.routeId)) return;
            string rid = e.routeId;
            // Overridden routes only log, so the override state stays as given.
            if (fake.ContainsKey(rid))
            {
                Debug.Log("[mapy] dlfake: " + rid + " — stan udawany, pobierania nie ma");
                return;
            }
            // A second click while a download runs does not start a second coroutine for the same
            // id.
            if (downloading.Contains(rid)) return;
            if (Application.CanStreamedLevelBeLoaded("World_" + rid)) return;
            // The error mark is cleared before the coroutine starts, so a retry from the Error CTA
            // does not keep showing BŁĄD.
            failed.Remove(rid);
            StartCoroutine(CoDownload(e));
        }

        /// <summary>Przerywa pobieranie mapy: wpis w anulowane zatrzymuje pobieranie, a jego
        /// wynik nie jest liczony jako blad — kafelek wraca do stanu sprzed pobierania.</summary>
        public bool Anuluj(RouteEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.routeId)) return false;
            string rid = e.routeId;
            // An override can only be cancelled while it reads as Downloading; it then falls back
            // to Download at 0 %.
            if (fake.TryGetValue(rid, out var f))
            {
                if (f.st != MapState.Downloading) return false;
                fake[rid] = new Fake { st = MapState.Download, p = 0f };
                Debug.Log("[mapy] dlfake: " + rid + " — pobieranie anulowane");
                return true;
            }
            if (!downloading.Contains(rid)) return false;
            // Only marks the request; the download stops when the downloader next calls the stop
            // delegate, and CoDownload sorts out the outcome. True means the request was recorded.
            anulowane.Add(rid);
            return true;
        }

        /// <summary>Paczka da sie usunac, gdy lezy na dysku, a mapa nie jest ani pobierana,
        /// ani w buildzie, ani otwarta przez WorldBundleManager.</summary>
        public bool MoznaUsunac(RouteEntry e)
        {
            if (e == null || string.IsNullOrEmpty(e.routeId)) return false;
            string rid = e.routeId;
            // Override: deletable only when it pretends a package is on disk, that is Ready or
            // Update.
            if (fake.TryGetValue(rid, out var f))
                return f.st == MapState.Ready || f.st == MapState.Update;
            if (downloading.Contains(rid)) return false;
            if (Application.CanStreamedLevelBeLoaded("World_" + rid)) return false;
            // A bundle that WorldBundleManager holds open is never offered for deletion.
            if (WorldBundleManager.IsOpen(rid)) return false;
            // Either the current bundle or the pending new one on disk is enough to allow
            // deletion.
            return File.Exists(WorldBundleManager.BundlePath(rid))
                || File.Exists(WorldBundleManager.NewPath(rid));
        }

        /// <summary>Usuwa lokalna paczke mapy z dysku (razem z plikami .sha i .part) — gracz
        /// odzyskuje miejsce. Sciezki sa budowane z routeId przez WorldBundleManager.BundlePath/NewPath;
        /// plik z indeksu przechodzi przez BezpiecznaSciezka.</summary>
        public bool Usun(RouteEntry e)
        {
            // MoznaUsunac is checked again here, so a stale button cannot delete a bundle that is
            // open, downloading or in the build.
            if (!MoznaUsunac(e)) return false;
            string rid = e.routeId;
            if (fake.ContainsKey(rid))
            {
                // Override deletion only moves the pretend state back to Download.
                fake[rid] = new Fake { st = MapState.Download, p = 0f };
                Debug.Log("[mapy] dlfake: " + rid + " — paczka „usunięta”");
                Refresh();
                return true;
            }
            var sciezki = new List<string> { WorldBundleManager.BundlePath(rid), WorldBundleManager.NewPath(rid) };
            // The index file name is added as a third path only if BezpiecznaSciezka accepts it,
            // so that name alone never picks where a delete happens.
            if (index.TryGetValue(rid, out var m) && m != null && !string.IsNullOrEmpty(m.file)
                && MapDownloader.BezpiecznaSciezka(m.file))
                sciezki.Add(Path.Combine(WorldBundleManager.MapsDir, m.file));
            bool czysto = true;
            foreach (var p in sciezki)
            {
                // Each path is tried with its .sha and .part companions, up to nine files in all;
                // one failing delete is logged and the rest are still tried.
                foreach (var plik in new[] { p, p + ".sha", p + ".part" })
                {
                    try { if (File.Exists(plik)) File.Delete(plik); }
                    catch (System.Exception ex)
                    {
                        czysto = false;
                        Debug.LogWarning("[mapy] usuwanie " + plik + ": " + ex.Message);
                    }
                }
            }
            // The error mark goes too, so the route reads as Download, not BŁĄD.
            failed.Remove(rid);
            Debug.Log("[mapy] " + rid + ": paczka usunięta z urządzenia" + (czysto ? "" : " (nie wszystkie pliki)"));
            Refresh();
            // False means some file stayed; the player then still sees the package, and
            // MoznaUsunac keeps allowing another try.
            return czysto;
        }

        private IEnumerator CoDownload(RouteEntry e)
        {
            string rid = e.routeId;
            downloading.Add(rid);
            // A stale cancel left over from an earlier run must not stop this one at once.
            anulowane.Remove(rid);
            progress[rid] = 0f;
            // Repaint right away so the CTA switches to POBIERANIE 0 % before the first progress
            // callback.
            Refresh();
            bool ok = false;
            // Pobranie moze sie wywalic na chwilowym braku sieci — pojedyncza proba zostawia
            // gracza na bledzie, choc siec tylko mignela. 1 ponowna proba po 2 s.
            System.Func<bool> stop = () => anulowane.Contains(rid);
            // Routes in the index are downloaded from their entry; others go through CoEnsureMap
            // with just the id.
            if (index.TryGetValue(rid, out var m))
                yield return MapDownloader.CoDownload(m, p => progress[rid] = p, r => ok = r, stop);
            else
                yield return MapDownloader.CoEnsureMap(rid, p => progress[rid] = p, r => ok = r, stop);
            // The single retry runs only for a real failure, never for a cancel.
            if (!ok && !stop())
            {
                Debug.LogWarning("[mapy] " + rid + ": 1. próba padła — ponawiam za 2 s");
                yield return new WaitForSecondsRealtime(2f);
                // The progress bar restarts from zero for the second attempt, and the cancel flag
                // is checked again after the 2 s wait.
                progress[rid] = 0f;
                if (!stop())
                {
                    // The entry is looked up again, since the index may have arrived or changed
                    // during the first attempt.
                    if (index.TryGetValue(rid, out m))
                        yield return MapDownloader.CoDownload(m, p => progress[rid] = p, r => ok = r, stop);
                    else
                        yield return MapDownloader.CoEnsureMap(rid, p => progress[rid] = p, r => ok = r, stop);
                }
            }
            downloading.Remove(rid);
            progress.Remove(rid);
            // Removing the cancel entry tells whether the player cancelled and also clears it for
            // the next download.
            bool wCelu = anulowane.Remove(rid);
            // Anulowane pobieranie NIE jest porazka: bez czerwonego kafelka, trasa wraca
            // do stanu sprzed pobierania.
            if (!ok && wCelu)
            {
                Debug.Log("[mapy] " + rid + ": pobieranie anulowane przez gracza");
                Refresh();
                yield break;
            }
            if (ok)
            {
                failed.Remove(rid);
                Debug.Log("[mapy] " + rid + " pobrana z ekranu tras");
                // jesli wlasnie ta trasa jest zaznaczona — przerysuj informator na pelny stan.
                var br = gate != null ? gate.browser : null;
                // The selected route is re-selected only when it is the same entry object as the
                // downloaded one, so the info panel is redrawn with the map now in place.
                if (br != null && br.catalog != null && br.catalog.entries != null
                    && br.SelectedIndex >= 0 && br.SelectedIndex < br.catalog.entries.Length
                    && ReferenceEquals(br.catalog.entries[br.SelectedIndex], e))
                    br.SelectRoute(br.SelectedIndex);
            }
            else
            {
                // The route stays in failed, so StateOf shows Error and the CTA offers a retry
                // that goes through StartDownload.
                failed.Add(rid);
                Debug.LogWarning("[mapy] " + rid + ": pobieranie nie powiodlo sie — CTA ponawia po kliknieciu");
            }
            Refresh();
        }

        /// <summary>Przerysowuje plakietki wierszy tras, kafelki cyklu, CTA i linie stanu pod CTA.
        /// Dziala tylko, gdy przegladarka tras jest aktywna; przypisuje tylko zmiany.</summary>
        public void Refresh()
        {
            var browser = gate != null ? gate.browser : null;
            var catalog = gate != null ? gate.catalog : null;
            // Quiet no-op until the gate has a browser and catalog; the tick loop keeps calling,
            // so painting resumes once they exist.
            if (browser == null || catalog == null || catalog.entries == null) return;
            // Skipped while the browser is hidden, so the loop costs almost nothing during a ride.
            if (!browser.gameObject.activeInHierarchy) return;
            RefreshRows(browser, catalog);
            RefreshCycles(browser, catalog);
            UpdateCta(browser, catalog);
        }

        /// <summary>Plakietka stanu w kazdym aktywnym wierszu trasy: istniejacy tekst „Stan”
        /// albo doklejona plakietka DlBadge.</summary>
        private void RefreshRows(RouteBrowser browser, RouteCatalog catalog)
        {
            // Each list is walked only over its direct children, and only active rows named Row_
            // that carry a non-cycle RouteClick get a badge.
            if (browser.routeLists == null) return;
            foreach (var plansza in browser.routeLists)
            {
                if (plansza == null || !plansza.activeSelf) continue;
                Transform content = plansza.transform;
                foreach (Transform t in content)
                {
                    string n = t.name;
                    if (!n.StartsWith("Row_")) continue;
                    if (!t.gameObject.activeSelf) continue;
                    var marker = t.GetComponent<RouteClick>();
                    if (marker == null || marker.isCycle) continue;
                    int idx = marker.index;
                    // The row's index points into catalog.entries; out of range rows and entries
                    // with a negative routeIndex or no routeId are left alone.
                    if (idx < 0 || idx >= catalog.entries.Length) continue;
                    RouteEntry e = catalog.entries[idx];
                    if (e == null || e.routeIndex < 0 || string.IsNullOrEmpty(e.routeId)) continue;
                    long b;
                    float p;
                    MapState st = StateOf(e, out b, out p);
                    string txt;
                    Color col;
                    RowText(st, e.routeId, b, p, out txt, out col);
                    // A row's own Stan text is reused when present; otherwise a DlBadge is created
                    // once and reused on later ticks.
                    var badge = t.Find("Stan");
                    var tmp = badge != null
                        ? badge.GetComponent<TMP_Text>()
                        : EnsureBadge((RectTransform)t);
                    if (tmp == null) continue;
                    if (tmp.text != txt) tmp.text = txt;
                    if (tmp.color != col) tmp.color = col;
                    // Only the created badge is hidden when the text is empty, as for a build map
                    // that is Ready; a row's own Stan text stays active with empty text.
                    if (badge == null && tmp.gameObject.activeSelf != (txt.Length > 0))
                        tmp.gameObject.SetActive(txt.Length > 0);
                }
            }
        }

        /// <summary>Tekst i kolor plakietki wiersza trasy dla stanu paczki.</summary>
        private void RowText(MapState st, string id, long bytes, float p, out string txt, out Color col)
        {
            // An empty size string drops the size suffix, so a route missing from the index shows
            // just POBIERZ.
            string mb = Mb(bytes);
            switch (st)
            {
                case MapState.Ready:
                    // mapa z buildu nie dostaje plakietki
                    txt = InBuild(id) ? "" : "POBRANO";
                    col = HudSkin.Lime;
                    break;
                case MapState.Download:
                    txt = mb.Length > 0 ? "POBIERZ · " + mb : "POBIERZ";
                    col = HudSkin.BlueHover;
                    break;
                case MapState.Update:
                    txt = mb.Length > 0 ? "AKTUALIZUJ · " + mb : "AKTUALIZUJ";
                    col = HudSkin.BlueHover;
                    break;
                case MapState.Downloading:
                    // Progress 0.333 gives 33 %.
                    txt = Mathf.RoundToInt(p * 100f).ToString() + " %";
                    col = HudSkin.TextHi;
                    break;
                case MapState.Error:
                    txt = "BŁĄD";
                    col = HudSkin.Red;
                    break;
                default: // Offline
                    // Offline reads OFFLINE only when the index fetch failed; with a loaded index
                    // it means the map is simply not offered.
                    txt = indexFailed ? "OFFLINE" : "NIEDOSTĘPNA";
                    col = HudSkin.Muted;
                    break;
            }
        }

        /// <summary>Kafelki cyklu niosa zbiorczy stan wlasnych map (w tekscie „Stan” kafelka).</summary>
        private void RefreshCycles(RouteBrowser browser, RouteCatalog catalog)
        {
            // Runs only while the cycles view is visible; each tile maps by its RouteClick index
            // into catalog.Cycles().
            if (browser.cyclesRow == null || browser.cyclesView == null
                || !browser.cyclesView.activeSelf)
                return;
            List<string> cy = catalog.Cycles();
            foreach (Transform t in browser.cyclesRow)
            {
                var marker = t.GetComponent<RouteClick>();
                if (marker == null || !marker.isCycle) continue;
                int idx = marker.index;
                if (idx < 0 || idx >= cy.Count) continue;
                var badge = t.Find("Stan");
                var tmp = badge != null ? badge.GetComponent<TMP_Text>() : null;
                if (tmp == null) continue;
                int n = 0, rdy = 0, rdyInBuild = 0, dl = 0;
                long mbSum = 0;
                float pSum = 0f;
                bool anyUpd = false, anyDl = false, anyErr = false;
                // Counts the cycle's enabled routes by state: Ready routes, build maps among them,
                // downloads with summed progress, and the byte total of Download and Update
                // routes.
                foreach (var e in catalog.InCycle(cy[idx]))
                {
                    // Wylaczone trasy nie wchodza do licznika n/m ani do sumy MB —
                    // gracz nie pobiera mapy, ktorej nie odpali.
                    if (e == null || e.routeIndex < 0 || RouteGate.IsDisabled(e.routeId)) continue;
                    n++;
                    long b;
                    float p;
                    MapState st = StateOf(e, out b, out p);
                    switch (st)
                    {
                        case MapState.Ready:
                            rdy++;
                            if (InBuild(e.routeId)) rdyInBuild++;
                            break;
                        case MapState.Downloading:
                            pSum += p;
                            dl++;
                            break;
                        case MapState.Update:
                            anyUpd = true;
                            mbSum += b;
                            break;
                        case MapState.Download:
                            anyDl = true;
                            mbSum += b;
                            break;
                        case MapState.Error:
                            anyErr = true;
                            break;
                    }
                }
                string txt;
                Color col;
                // Priority: none counted, then any download, all ready, some ready, update,
                // download, error, offline. For example, three routes at Ready, Ready and Download
                // give 2/3 POBRANE.
                if (n == 0)
                {
                    txt = "";
                    col = HudSkin.Muted;
                }
                else if (dl > 0)
                {
                    // The percent averages only the routes downloading now: two at 0.2 and 0.6
                    // give 40 %, whatever the state of the rest.
                    txt = "POBIERANIE " + Mathf.RoundToInt(pSum / dl * 100f).ToString() + " %";
                    col = HudSkin.TextHi;
                }
                else if (rdy == n)
                {
                    // Empty text when every counted map ships in the build, so only downloaded
                    // packages are called POBRANE.
                    txt = rdyInBuild == n ? "" : "POBRANE"; // same mapy z buildu — bez plakietki
                    col = HudSkin.Lime;
                }
                else if (rdy > 0)
                {
                    txt = rdy.ToString() + "/" + n.ToString() + " POBRANE";
                    col = HudSkin.TextHi;
                }
                else if (anyUpd)
                {
                    // The size is the summed size of all routes still needing a download or
                    // update, so it is the total the player would fetch for the cycle.
                    txt = "AKTUALIZUJ" + (mbSum > 0 ? " · " + Mb(mbSum) : "");
                    col = HudSkin.BlueHover;
                }
                else if (anyDl)
                {
                    txt = "POBIERZ" + (mbSum > 0 ? " · " + Mb(mbSum) : "");
                    col = HudSkin.BlueHover;
                }
                else if (anyErr)
                {
                    txt = "BŁĄD";
                    col = HudSkin.Red;
                }
                else // Offline
                {
                    txt = indexFailed ? "OFFLINE" : "NIEDOSTĘPNA";
                    col = HudSkin.Muted;
                }
                if (tmp.text != txt) tmp.text = txt;
                if (tmp.color != col) tmp.color = col;
            }
        }

        /// <summary>CTA wybranej trasy: POBIERZ / POBIERANIE n% / JEDŹ, z linia stanu pod spodem.</summary>
        private void UpdateCta(RouteBrowser browser, RouteCatalog catalog)
        {
            GameObject go = browser.rideButton;
            if (go == null) return;
            int idx = browser.SelectedIndex;
            // With no valid selection the status line is cleared and the button is left as it was.
            if (idx < 0 || idx >= catalog.entries.Length)
            {
                if (browser.stanInfo != null && browser.stanInfo.text.Length > 0)
                    browser.stanInfo.text = "";
                return;
            }
            RouteEntry e = catalog.entries[idx];
            if (e == null || e.routeIndex < 0) return;
            long bytes;
            float prog;
            MapState st = StateOf(e, out bytes, out prog);
            string mb = Mb(bytes);
            string txt;
            Color bg, fg;
            bool inter;
            // Downloading and Offline disable the button; Error stays clickable so a click can
            // retry.
            switch (st)
            {
                case MapState.Ready:
                    // w trybie biegania CTA czyta „BIEGNIJ”
                    txt = DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ";
                    bg = HudSkin.Lime;
                    fg = HudSkin.Ink;
                    inter = true;
                    break;
                case MapState.Download:
                    txt = mb.Length > 0 ? "POBIERZ · " + mb : "POBIERZ";
                    bg = HudSkin.Blue;
                    fg = Color.white;
                    inter = true;
                    break;
                case MapState.Update:
                    txt = mb.Length > 0 ? "AKTUALIZUJ · " + mb : "AKTUALIZUJ";
                    bg = HudSkin.Blue;
                    fg = Color.white;
                    inter = true;
                    break;
                case MapState.Downloading:
                    txt = "POBIERANIE " + Mathf.RoundToInt(prog * 100f).ToString() + " %";
                    bg = HudSkin.NavyLight;
                    fg = HudSkin.TextHi;
                    inter = false;
                    break;
                case MapState.Error:
                    txt = "BŁĄD — PONÓW";
                    bg = HudSkin.Red;
                    fg = Color.white;
                    inter = true;
                    break;
                default: // Offline / brak wpisu w indeksie
                    txt = indexFailed ? "OFFLINE — BRAK PACZKI" : "TRASA NIEDOSTĘPNA";
                    bg = HudSkin.NavyLight;
                    fg = HudSkin.Muted;
                    inter = false;
                    break;
            }
            var rt = (RectTransform)go.transform;
            var btn = go.GetComponent<Button>();
            var img = go.GetComponent<Image>();
            var lbl = rt.Find("Label");
            var label = lbl != null ? lbl.GetComponent<TMP_Text>() : null;
            var fill = rt.Find("Fill") as RectTransform;
            if (label != null)
            {
                if (label.text != txt) label.text = txt;
                if (label.color != fg) label.color = fg;
            }
            if (btn != null && btn.interactable != inter) btn.interactable = inter;
            if (fill != null)
            {
                bool act = st == MapState.Downloading;
                // The fill bar grows with progress over the button width: 0.25 on a 400 px button
                // gives 100 px. Changes under half a pixel are ignored.
                float w = act ? Mathf.Clamp01(prog) * rt.rect.width : 0f;
                if (Mathf.Abs(fill.sizeDelta.x - w) > 0.5f)
                    fill.sizeDelta = new Vector2(w, fill.sizeDelta.y);
                if (fill.gameObject.activeSelf != act) fill.gameObject.SetActive(act);
            }
            // The background is set only when the state changes, since the button effect then
            // rebases its tint on the new colour; painting every tick would reset that base each
            // time.
            if (img != null && st != ctaState)
            {
                img.color = bg;
                // nowy kolor tla — efekt przycisku przejmuje go jako bazowy
                var fx = go.GetComponent<UiButtonFx>();
                if (fx != null) fx.RebaseTint();
            }
            ctaState = st;
            if (browser.stanInfo != null)
            {
                string info = StanInfoText(st, e.routeId, mb);
                if (browser.stanInfo.text != info) browser.stanInfo.text = info;
            }
        }

        /// <summary>Opis CTA dla dowolnej trasy (tekst, kolory, aktywnosc, postep, linia stanu)
        /// bez ruszania przycisku.</summary>
        public MapState OpisCta(RouteEntry e, out string txt, out Color bg, out Color fg, out bool inter, out float p, out string info)
        {
            long bytes;
            MapState st = StateOf(e, out bytes, out p);
            string mb = Mb(bytes);
            inter = true;
            switch (st)
            {
                case MapState.Ready:
                    txt = DyscyplinaGry.Bieganie ? "BIEGNIJ" : "JEDŹ";
                    bg = HudSkin.Lime;
                    fg = HudSkin.Ink;
                    break;
                case MapState.Download:
                    txt = mb.Length > 0 ? "POBIERZ · " + mb : "POBIERZ";
                    bg = HudSkin.Blue;
                    fg = Color.white;
                    break;
                case MapState.Update:
                    txt = mb.Length > 0 ? "AKTUALIZUJ · " + mb : "AKTUALIZUJ";
                    bg = HudSkin.Blue;
                    fg = Color.white;
                    break;
                case MapState.Downloading:
                    txt = "POBIERANIE " + Mathf.RoundToInt(p * 100f).ToString() + " %";
                    bg = HudSkin.NavyLight;
                    fg = HudSkin.TextHi;
                    inter = false;
                    break;
                case MapState.Error:
                    txt = "BŁĄD · PONÓW";
                    bg = HudSkin.Red;
                    fg = Color.white;
                    break;
                default:
                    txt = indexFailed ? "OFFLINE · BRAK PACZKI" : "TRASA NIEDOSTĘPNA";
                    bg = HudSkin.NavyLight;
                    fg = HudSkin.Muted;
                    inter = false;
                    break;
            }
            // Dashes in the status line become colons, so the Error line reads "...się:
            // kliknij..."; a null entry gives an empty line.
            info = e != null ? StanInfoText(st, e.routeId, mb).Replace(" — ", ": ") : "";
            return st;
        }

        /// <summary>Jedna linia pod CTA: co oznacza stan i co zrobi klik.</summary>
        private string StanInfoText(MapState st, string id, string mb)
        {
            switch (st)
            {
                case MapState.Ready:
                    // A build map has no package, so its Ready line is empty.
                    return InBuild(id)
                        ? ""
                        : (mb.Length > 0 ? "Paczka " + mb + " · pobrana" : "Paczka pobrana");
                case MapState.Download:
                    return mb.Length > 0 ? "Paczka " + mb + " do pobrania" : "Paczka do pobrania";
                case MapState.Update:
                    return mb.Length > 0 ? "Nowa wersja paczki · " + mb : "Nowa wersja paczki";
                case MapState.Downloading:
                    return mb.Length > 0 ? "Pobieranie paczki · " + mb : "Pobieranie paczki";
                case MapState.Error:
                    return "Pobieranie nie powiodło się — kliknij, żeby ponowić";
                default:
                    return indexFailed ? "Brak połączenia — paczkę pobierzesz później" : "Tej trasy nie ma jeszcze do pobrania";
            }
        }

        /// <summary>Etykieta rozmiaru — 0 (brak w indeksie) ⇒ brak etykiety.</summary>
        private static string Mb(long bytes)
        {
            // Zero or negative means no size is known and no label is shown.
            if (bytes <= 0) return "";
            // Rounded to whole mebibytes: 52,428,800 bytes gives "50 MB"; under half a mebibyte
            // gives "0 MB", which is still shown.
            return Mathf.RoundToInt(bytes / (1024f * 1024f)).ToString() + " MB";
        }

        // Format: -garvoria-dlfake "id=stan,id2=stan:nn" w pojedynczym argumencie; stan =
        // ready | download | update | downloading[:procent] | error | offline.
        private void ParseFake()
        {
            string[] av = System.Environment.GetCommandLineArgs();
            // Stops one short of the end because the flag needs a value after it; a flag given as
            // the last argument is ignored. A repeated flag is parsed again, and later pairs
            // overwrite earlier ones for the same id.
            for (int i = 0; i < av.Length - 1; i++)
            {
                if (av[i] != "-garvoria-dlfake") continue;
                foreach (var kv in av[i + 1].Split(','))
                {
                    // A pair without exactly one '=' is skipped without a warning.
                    var pa = kv.Trim().Split('=');
                    if (pa.Length != 2) continue;
                    string rid = pa[0].Trim();
                    string val = pa[1].Trim().ToLowerInvariant();
                    float p = 0f;
                    // "downloading:33" splits into the state "downloading" and 33, stored as 0.33;
                    // a number that fails to parse leaves 0.
                    int c = val.IndexOf(':');
                    if (c >= 0)
                    {
                        float.TryParse(val.Substring(c + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out p);
                        p /= 100f;
                        val = val.Substring(0, c);
                    }
                    MapState st;
                    switch (val)
                    {
                        case "ready": st = MapState.Ready; break;
                        case "download": st = MapState.Download; break;
                        case "update": st = MapState.Update; break;
                        case "downloading": st = MapState.Downloading; break;
                        case "error": st = MapState.Error; break;
                        case "offline": st = MapState.Offline; break;
                        default:
                            Debug.LogWarning("[mapy] dlfake: nieznany stan '" + val + "' dla " + rid);
                            continue;
                    }
                    // Progress is clamped to 0..1, so "downloading:150" shows 100 %.
                    fake[rid] = new Fake { st = st, p = Mathf.Clamp01(p) };
                }
                Debug.Log("[mapy] dlfake: " + fake.Count + " udawanych stanow (" + av[i + 1] + ")");
            }
        }

        /// <summary>Plakietka stanu doklejana do wiersza bez tekstu „Stan”: tworzona raz,
        /// z fontem Montserrat z tekstow wiersza (w razie braku — z pierwszego tekstu z fontem).</summary>
        private static TMP_Text EnsureBadge(RectTransform row)
        {
            var old = row.Find("DlBadge");
            // An earlier badge is reused, so repeated refreshes never add a second one.
            if (old != null) return old.GetComponent<TMP_Text>();
            // Font Montserrat z tekstow wiersza; inaczej pierwszy tekst, ktory ma font.
            TMP_Text numer = null;
            // The badge takes its font from the row's texts, inactive ones included: a font whose
            // name contains the wanted face wins, otherwise the first text that has any font.
            foreach (var r in row.GetComponentsInChildren<TMP_Text>(true))
            {
                if (r.font == null) continue;
                if (numer == null) numer = r; // pierwszy zywy jako awaryjny
                if (r.font.name.Contains("Montserrat")) { numer = r; break; }
            }
            var go = new GameObject("DlBadge", typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(row, false);
            // Anchored and pivoted at the middle of the right edge, 14 px inside it, so the
            // right-aligned text lines up with the row's right side.
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-14f, 0f);
            rt.sizeDelta = new Vector2(340f, 26f);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (numer != null) tmp.font = numer.font;
            tmp.fontSize = 15f;
            tmp.color = HudSkin.Lime;
            tmp.alignment = TextAlignmentOptions.Right;
            tmp.fontStyle = FontStyles.Bold;
            // Not a raycast target, so clicks on the badge still reach the row.
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            return tmp;
        }
    }
}
