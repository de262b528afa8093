/*
 * Keeps the route list in sync with route cards served as asset bundles: at startup it loads cards
 * already stored in the maps folder, then starts a coroutine that fetches the server index,
 * downloads changed cards, checks their SHA-256 and size, and stores each one next to a .sha file
 * (and, for routes built into the game, a .kiedy date file). A card for a route the game does not
 * know is added as a new list entry through Dopisz. A card for a built-in route goes through
 * Podmien, which either overwrites the catalog entry or only fills stub images, depending on
 * whether the card is newer than the build stamp. The static sets zKart and podmienione, together
 * with the trwa flag, are shared by the startup and refresh paths. Uruchom must run first so that
 * the disk pass has filled zKart before a refresh sorts the index entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>
    /// Karty tras z serwera. Indeks mapek (pole <c>card</c>) wskazuje paczkę z <see cref="KartaTrasy"/>.
    /// Pobrana karta jest sprawdzana sumą SHA-256 i zapisywana w MapsDir. Trasa spoza binarki trafia
    /// na listę od razu. Karta trasy z gry podmienia jej kadr i dane, gdy jest nowsza niż gra.
    /// </summary>
    public static class KatalogZdalny
    {
        /// <summary>
        /// Every stored card is named Prefiks + route id + ".bundle", and WczytajZPamieci strips
        /// exactly Prefiks.Length characters to get the id back, so the two must stay in step.
        /// </summary>
        const string Prefiks = "karta_";

        /// <summary>Jak często, gdy gra wraca na pierwszy plan.</summary>
        const float OdswiezCoSek = 600f;

        /// <summary>
        /// Ids of routes added by Dopisz and not built into the game; CoOdswiez reads it to tell a
        /// new version of an added route apart from a built-in route.
        /// </summary>
        static readonly HashSet<string> zKart = new HashSet<string>();
        /// <summary>
        /// Ids of built-in routes whose entry was changed by Podmien in either mode, read through
        /// Podmieniona.
        /// </summary>
        static readonly HashSet<string> podmienione = new HashSet<string>();
        /// <summary>
        /// Starts far in the past so the first unforced Odswiez passes the 600 s check: at
        /// unscaledTime 5, 5 − (−9999) = 10004 ≥ 600.
        /// </summary>
        static float ostatnieOdswiezenie = -9999f;
        /// <summary>
        /// Cached build stamp. It stays null until StempelGry first runs, and after that it is
        /// never null.
        /// </summary>
        static string stempelGry;
        /// <summary>
        /// True while a CoOdswiez coroutine is running, so Odswiez cannot start a second one that
        /// would write the same files at the same time.
        /// </summary>
        static bool trwa;
        /// <summary>
        /// Set only by TestSpozaBinarki. When true, Wczytaj accepts cards whose minGame is above
        /// this build.
        /// </summary>
        static bool testBezMinGame;

        /// <summary>Trasa o statycznych danych pochodzi z karty z pracowni, nie z binarki.</summary>
        public static bool ZKarty(string routeId)
        {
            // A null or empty id is rejected up front and never treated as a card route.
            return !string.IsNullOrEmpty(routeId) && zKart.Contains(routeId);
        }

        /// <summary>Karta pracowni zastąpiła kartę z gry.</summary>
        public static bool Podmieniona(string routeId)
        {
            // Same guard as ZKarty. The set only gains ids during a session and is never cleared.
            return !string.IsNullOrEmpty(routeId) && podmienione.Contains(routeId);
        }

        /// <summary>Stempel wersji gry z zasobu builda.</summary>
        static string StempelGry()
        {
            // The resource is loaded at most once per session; later calls return the cached
            // string.
            if (stempelGry != null) return stempelGry;
            // Assigning before the load means that if the asset is missing or the load throws, the
            // cached value is set anyway, so the load is not retried.
            stempelGry = "";
            try
            {
                TextAsset t = Resources.Load<TextAsset>("GarvoRiaBuildStamp");
                if (t != null) stempelGry = t.text.Trim();
            }
            catch (Exception) { }
            return stempelGry;
        }

        /// <summary>
        /// Builds the card path, for example id "abc" gives MapsDir/karta_abc.bundle; the .part,
        /// .sha and .kiedy companions are this path plus a suffix.
        /// </summary>
        static string Plik(string id)
        {
            return Path.Combine(WorldBundleManager.MapsDir, Prefiks + id + ".bundle");
        }

        /// <summary>Na starcie: karty z dysku + zapytanie do serwera.</summary>
        public static void Uruchom(RouteManager rm)
        {
            // The order matters. The test hook removes a route first so it counts as unknown, the
            // disk pass then registers cards in zKart, and only after that does the forced refresh
            // compare the server index with that state.
            if (rm == null) return;
            TestSpozaBinarki(rm);
            WczytajZPamieci(rm);
            Odswiez(rm, true);
        }

        /// <summary>Rzadko (także na pierwszy plan), wymuszenie przy starcie.</summary>
        public static void Odswiez(RouteManager rm, bool wymus = false)
        {
            // A refresh already in flight causes the call to be dropped, even when it is forced;
            // the request is not queued.
            if (rm == null || trwa) return;
            // Example: if the last refresh was at 100 s and now is 650 s, 550 < 600 so the call
            // returns; at 700 s it goes ahead.
            if (!wymus && Time.unscaledTime - ostatnieOdswiezenie < OdswiezCoSek) return;
            // The timestamp is taken before the coroutine starts, so a failed index fetch still
            // waits another 600 s before an unforced retry.
            ostatnieOdswiezenie = Time.unscaledTime;
            rm.StartCoroutine(CoOdswiez(rm));
        }

        /// <summary>
        /// Prefers the browser referenced by RouteGate; otherwise it searches the scene, inactive
        /// objects included. It can return null, and every caller checks for that.
        /// </summary>
        static RouteBrowser Przegladarka()
        {
            if (RouteGate.I != null && RouteGate.I.browser != null) return RouteGate.I.browser;
            return UnityEngine.Object.FindFirstObjectByType<RouteBrowser>(FindObjectsInactive.Include);
        }

        /// <summary>
        /// Returns the token that follows the named flag. The loop stops at i + 1 &lt; Length, so a
        /// flag given as the last argument yields null instead of reading past the array.
        /// </summary>
        static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        // ---- karty z dysku (MapsDir) ----

        static void WczytajZPamieci(RouteManager rm)
        {
            // If the maps folder does not exist, nothing is loaded and the method returns without
            // logging.
            string dir = WorldBundleManager.MapsDir;
            if (!Directory.Exists(dir)) return;
            string[] pliki;
            try { pliki = Directory.GetFiles(dir, Prefiks + "*.bundle"); }
            catch (Exception e)
            {
                Debug.LogWarning("[katalog] odczyt " + dir + ": " + e.Message);
                return;
            }
            // deterministyczna kolejność: alfabetycznie
            Array.Sort(pliki, StringComparer.Ordinal);
            int podmienionych = 0;
            foreach (string plik in pliki)
            {
                // Keeps only names that end exactly in ".bundle" before the prefix and suffix are
                // cut off to get the id.
                if (!plik.EndsWith(".bundle", StringComparison.Ordinal)) continue;
                // Example: "karta_abc.bundle" gives "abc". A file named "karta_.bundle" gives an
                // empty id and is skipped on the next line.
                string id = Path.GetFileNameWithoutExtension(plik).Substring(Prefiks.Length);
                if (string.IsNullOrEmpty(id)) continue;
                // A route known to RouteManager is treated as built in and goes through Podmien;
                // any other id goes through Dopisz.
                bool gra = Zna(rm, id);
                // karta trasy z gry nie nowsza niż gra kasuje się, chyba że trasie brakuje kadru
                if (gra && !NowszaNaDysku(plik, id, Brakuje(rm, id))) continue;
                byte[] bytes;
                try { bytes = File.ReadAllBytes(plik); }
                catch (Exception e)
                {
                    Debug.LogWarning("[katalog] karta " + id + ": " + e.Message);
                    continue;
                }
                if (gra)
                {
                    // Passing false here selects the full-overwrite path. Podmien itself still
                    // drops to stub-only filling when the card's own date is not newer than the
                    // game.
                    if (Podmien(rm, bytes, id, false)) podmienionych++;
                }
                else
                {
                    Dopisz(rm, bytes, id, "dysk");
                }
            }
            // The menu backdrop is refreshed once after the whole pass, and only if at least one
            // built-in entry was actually changed.
            if (podmienionych > 0)
            {
                MainMenuController mm = UnityEngine.Object.FindFirstObjectByType<MainMenuController>(FindObjectsInactive.Include);
                if (mm != null) mm.RefreshBackdrop();
            }
        }

        static bool Zna(RouteManager rm, string id)
        {
            // Linear lookup in routeIds. A null array means no route is known.
            return rm.routeIds != null && Array.IndexOf(rm.routeIds, id) >= 0;
        }

        /// <summary>
        /// Trasa z gry, której kadru brak albo której kadr, mapa lub minimapa to zaślepka.
        /// </summary>
        static bool Brakuje(RouteManager rm, string id)
        {
            // Only the first entry with this id and a non-negative routeIndex is checked. Entries
            // marked −1, such as those removed by the test hook, are ignored.
            RouteCatalog cat = rm != null ? rm.GetComponent<RouteCatalog>() : null;
            if (cat == null || cat.entries == null) return false;
            foreach (RouteEntry e in cat.entries)
                if (e != null && e.routeId == id && e.routeIndex >= 0)
                    return e.povImage == null || Zaslepka(e.povImage) || Zaslepka(e.mapImage) || Zaslepka(e.minimapImage);
            return false;
        }

        /// <summary>Obraz nie większy niż 64 px — zaślepka.</summary>
        static bool Zaslepka(Sprite s)
        {
            // The larger side decides: 64×32 is a stub, 65×10 is not. A null sprite or texture is
            // not a stub.
            return s != null && s.texture != null && Mathf.Max(s.texture.width, s.texture.height) <= 64;
        }

        /// <summary>Pełny obraz, nie zaślepka.</summary>
        static bool Pelny(Sprite s)
        {
            // Needs a real texture larger than 64 px on its longer side; a null sprite counts as
            // neither full nor a stub.
            return s != null && s.texture != null && !Zaslepka(s);
        }

        static bool Ma(Vector2[] a)
        {
            // A shape needs at least two points to be used; a single point or null leaves the
            // current shape in place.
            return a != null && a.Length > 1;
        }

        /// <summary>
        /// Podmienia dane wpisu danymi z karty: opis, miasto i region, położenie, fakty z odcinka,
        /// kształt, profil, mapa i minimapa, GPS. Zwraca listę tego, co się zmieniło.
        /// </summary>
        static List<string> PodmienWpis(RouteEntry e, RouteEntry z)
        {
            // Names of the changed parts, which Podmien adds to its log line. Region, position,
            // gain, grade, route type and laps are copied without being listed.
            var zmienio = new List<string>();
            if (!string.IsNullOrEmpty(z.description) && z.description != e.description)
            {
                e.description = z.description;
                zmienio.Add("opis");
            }
            if (!string.IsNullOrEmpty(z.city) && z.city != e.city)
            {
                e.city = z.city;
                zmienio.Add("miasto");
            }
            if (!string.IsNullOrEmpty(z.region)) e.region = z.region;
            // Latitude and longitude are copied as a pair; both being zero is read as no position
            // in the card.
            if (z.lat != 0f || z.lon != 0f) { e.lat = z.lat; e.lon = z.lon; }
            // A positive distance is required before any route facts are copied, so a card without
            // facts leaves km, elevation, laps and meta untouched.
            if (z.km > 0f)
            {
                // Only distance, elevation, turnarounds, lead-in and loop decide whether "fakty"
                // is reported; the other fields in this block are overwritten silently.
                bool fakty = z.km != e.km || z.elevM != e.elevM || z.turnarounds != e.turnarounds
                             || z.leadInKm != e.leadInKm || z.loopKm != e.loopKm;
                e.km = z.km;
                e.elevM = z.elevM;
                e.elevGainM = z.elevGainM;
                e.maxGradePct = z.maxGradePct;
                e.routeType = z.routeType;
                e.turnarounds = z.turnarounds;
                // A null laps value from the card is stored as an empty string instead of null.
                e.laps = z.laps ?? "";
                e.leadInKm = z.leadInKm;
                e.loopKm = z.loopKm;
                if (fakty) zmienio.Add("fakty");
                // A positive meta is reported as a position in the loop. Example: metaM 2500 gives
                // RouteEntry.Km(2.5) km. Zero or less is reported as a finish at the end of the
                // route.
                if (z.metaM != e.metaM)
                    zmienio.Add(z.metaM > 0f ? "meta w pętli " + RouteEntry.Km(z.metaM / 1000f) + " km" : "meta na końcu trasy");
                e.metaM = z.metaM;
            }
            if (Ma(z.shape)) e.shape = z.shape;
            if (z.elevation != null && z.elevation.Length > 1) e.elevation = z.elevation;
            // A map shape is taken only together with a full-size map image, so the shape and the
            // image it is drawn on stay matched.
            if (Pelny(z.mapImage))
            {
                e.mapImage = z.mapImage;
                if (Ma(z.shapeOnMap)) e.shapeOnMap = z.shapeOnMap;
                zmienio.Add("mapa");
            }
            if (Pelny(z.minimapImage))
            {
                e.minimapImage = z.minimapImage;
                if (Ma(z.minimapShape)) e.minimapShape = z.minimapShape;
                zmienio.Add("minimapa");
            }
            if (z.geoValid)
            {
                // GPS is reported only when the entry had no valid origin or the origin moved; a
                // change in the altitude offset alone is applied without being reported.
                if (!e.geoValid || z.geoE0 != e.geoE0 || z.geoN0 != e.geoN0) zmienio.Add("GPS");
                e.geoValid = true;
                e.geoE0 = z.geoE0;
                e.geoN0 = z.geoN0;
                e.geoAltOffset = z.geoAltOffset;
            }
            return zmienio;
        }

        /// <summary>
        /// Czy karta na dysku jest nowsza niż gra (wg zapisanego <c>.kiedy</c>). Karta bez daty liczy się
        /// jako nowsza. Gdy nie jest nowsza, a <paramref name="zostaw"/> jest fałszem, karta jest kasowana.
        /// </summary>
        static bool NowszaNaDysku(string plik, string id, bool zostaw)
        {
            // The date sidecar is written by CoOdswiez only for cards of built-in routes.
            string s = plik + ".kiedy";
            // A missing or unreadable date file makes the card count as newer, so it is kept and
            // loaded.
            if (!File.Exists(s)) return true;
            string kiedy;
            try { kiedy = File.ReadAllText(s).Trim(); }
            catch { return true; }
            if (global::GarvoRia.Core.KartaWersja.NowszaOdGry(kiedy, StempelGry())) return true;
            // zostaw keeps an older card on disk and reports it as newer. Podmien still applies
            // its own date check to what the card contains.
            if (zostaw) return true;
            try
            {
                // The bundle, its .sha and its .kiedy are removed together. The next refresh then
                // finds no stored hash, and the index date check decides whether to download
                // again.
                File.Delete(plik);
                foreach (string p in new[] { plik + ".sha", s })
                    if (File.Exists(p)) File.Delete(p);
                Debug.Log("[katalog] " + id + ": karta z serwera (" + kiedy + ") nie nowsza niż gra ("
                          + StempelGry() + ") — kadr z gry, karta skasowana");
            }
            catch (Exception e) { Debug.LogWarning("[katalog] kasowanie starej karty " + id + ": " + e.Message); }
            // Returns false even when deletion failed, so the old card is still not applied in
            // this session.
            return false;
        }

        static KartaTrasy Wczytaj(byte[] bytes, string id, string skad)
        {
            AssetBundle ab = null;
            // Failures here come back as a null bundle or as an exception; both end in the same
            // warning and a null result below.
            try { ab = AssetBundle.LoadFromMemory(bytes); }
            catch (Exception e) { Debug.LogWarning("[katalog] karta " + id + " (" + skad + "): " + e.Message); }
            if (ab == null)
            {
                Debug.LogWarning("[katalog] karta " + id + " (" + skad + "): paczka nieczytelna (inna wersja Unity / uszkodzona)");
                return null;
            }
            KartaTrasy kt = null;
            try
            {
                var xs = ab.LoadAllAssets<KartaTrasy>();
                if (xs != null && xs.Length > 0) kt = xs[0];
            }
            finally { ab.Unload(false); }
            if (kt == null || kt.entry == null)
            {
                Debug.LogWarning("[katalog] karta " + id + " (" + skad + "): brak KartaTrasy w paczce");
                return null;
            }
            // Only card formats up to 1 are read; a higher format returns null so the caller skips
            // the card.
            if (kt.format > 1)
            {
                Debug.Log(string.Format("[katalog] karta {0} ({1}): format {2} > {3} — potrzebna nowsza gra",
                    id, skad, kt.format, 1));
                return null;
            }
            // In test mode the version requirement is logged and ignored instead of rejecting the
            // card.
            if (!MapDownloader.GraNajmniej(kt.minGame))
            {
                if (!testBezMinGame)
                {
                    Debug.Log("[katalog] karta " + id + " (" + skad + "): od gry " + kt.minGame +
                              ", ta gra " + Application.version + " — pomijam");
                    return null;
                }
                Debug.Log("[katalog] TEST: karta " + id + " od gry " + kt.minGame + ", ta gra " + Application.version +
                          " — wymóg wersji pominięty (-garvoria-katalog-test)");
            }
            // The route id inside the card must match the id taken from the file name or index, so
            // a card cannot land on another route's entry.
            if (kt.entry.routeId != id)
            {
                Debug.LogWarning("[katalog] karta " + id + " (" + skad + "): w środku trasa „" +
                                 kt.entry.routeId + "” — pomijam");
                return null;
            }
            // Race frames are handed to KadryBiegu as soon as the card is read, before callers
            // decide whether to use the entry.
            if (kt.kadrBieg != null) KadryBiegu.ZKarty(id, kt.kadrBieg);
            return kt;
        }

        /// <summary>
        /// Returns true only when the catalog entry was changed. The source label is always "dysk",
        /// including when CoOdswiez calls this with freshly downloaded data.
        /// </summary>
        static bool Podmien(RouteManager rm, byte[] bytes, string id, bool tylkoBraki = false)
        {
            KartaTrasy kt = Wczytaj(bytes, id, "dysk");
            if (kt == null) return false;
            string stempel = StempelGry();
            // The decision uses the date stored inside the card, not the .kiedy sidecar or the
            // index date.
            bool nowszaOdGry = global::GarvoRia.Core.KartaWersja.NowszaOdGry(kt.kiedy, stempel);
            RouteCatalog rc = rm.GetComponent<RouteCatalog>();
            int idx = -1;
            if (rc != null && rc.entries != null)
                for (int i = 0; i < rc.entries.Length; i++)
                {
                    RouteEntry x = rc.entries[i];
                    // The catalog index is found by route id, skipping entries whose routeIndex is
                    // negative. That index is what the browser refresh calls receive.
                    if (x != null && x.routeId == id && x.routeIndex >= 0) { idx = i; break; }
                }
            if (idx < 0)
            {
                Debug.LogWarning("[katalog] " + id + ": karta trasy wbudowanej, ale brak wpisu w katalogu — pomijam");
                return false;
            }
            RouteEntry e = rc.entries[idx];
            // karta nie nowsza niż gra (albo tylko braki): podmieniają się wyłącznie zaślepki i brakujące obrazy
            if (!nowszaOdGry || tylkoBraki)
            {
                bool obraz = false, napis = false, kafelek = false;
                // The previous texture is captured first so the browser can be given the old
                // image; it is passed on only if a POV or thumbnail image was actually replaced.
                Texture poprzednia = e.povImage != null ? e.povImage.texture : null;
                if (e.povImage == null || Zaslepka(e.povImage))
                    if (Pelny(kt.entry.povImage)) { e.povImage = kt.entry.povImage; obraz = true; }
                if (e.thumb == null || Zaslepka(e.thumb))
                    if (Pelny(kt.entry.thumb)) { e.thumb = kt.entry.thumb; obraz = true; }
                if (e.cycleLogo == null && kt.entry.cycleLogo != null) { e.cycleLogo = kt.entry.cycleLogo; napis = true; }
                if (Zaslepka(e.mapImage) && Pelny(kt.entry.mapImage))
                {
                    e.mapImage = kt.entry.mapImage;
                    if (Ma(kt.entry.shapeOnMap)) e.shapeOnMap = kt.entry.shapeOnMap;
                    kafelek = true;
                }
                if (Zaslepka(e.minimapImage) && Pelny(kt.entry.minimapImage))
                {
                    e.minimapImage = kt.entry.minimapImage;
                    if (Ma(kt.entry.minimapShape)) e.minimapShape = kt.entry.minimapShape;
                    kafelek = true;
                }
                // If nothing was missing or the card had nothing full-size to offer, the entry is
                // left alone and the id is not added to podmienione.
                if (!obraz && !napis && !kafelek)
                {
                    Debug.Log("[katalog] " + id + ": karta (" + (string.IsNullOrEmpty(kt.kiedy) ? "bez daty" : kt.kiedy) +
                              ") nie nowsza niż gra (" + stempel + ") — kadr z gry");
                    return false;
                }
                podmienione.Add(id);
                RouteBrowser rb = Przegladarka();
                if (rb != null) { rb.OdswiezTrase(idx, obraz ? poprzednia : null); if (napis) rb.OdswiezLogo(idx, null); }
                var zrobilo = new List<string>();
                if (obraz) zrobilo.Add("kadr");
                if (kafelek) zrobilo.Add("mapa i minimapa");
                if (napis) zrobilo.Add("logo cyklu");
                Debug.Log("[katalog] " + id + ": brakujący " + String.Join(", ", zrobilo) + " z karty z serwera (karta " +
                          kt.kiedy + ", gra " + stempel + "; nazwa i opis z gry)");
                return true;
            }
            // wcześniejszy kadr (z gry) przekazywany przeglądarce przy odświeżeniu
            Texture poprzedniTekst = e.povImage != null ? e.povImage.texture : null;
            string poprzedniaNazwa = e.name;
            Sprite poprzedniLogo = e.cycleLogo;
            if (Pelny(kt.entry.povImage)) e.povImage = kt.entry.povImage;
            if (Pelny(kt.entry.thumb)) e.thumb = kt.entry.thumb;
            if (kt.entry.cycleLogo != null) e.cycleLogo = kt.entry.cycleLogo;
            if (!string.IsNullOrEmpty(kt.entry.name)) e.name = kt.entry.name;
            if (!string.IsNullOrEmpty(kt.entry.note)) e.note = kt.entry.note;
            // Runs after name and note so that every field the card provides overwrites the entry,
            // with PodmienWpis returning the list of changed parts.
            var zmienilo = PodmienWpis(e, kt.entry);
            int lis = rm.routeIds != null ? Array.IndexOf(rm.routeIds, id) : -1;
            // The separate routeNames array is updated only when the id is listed and the index is
            // within its bounds.
            if (lis >= 0 && !string.IsNullOrEmpty(kt.routeName) && rm.routeNames != null && lis < rm.routeNames.Length)
                rm.routeNames[lis] = kt.routeName;
            // Competitions are read before and after DodajZawody, so the log mentions them only if
            // the stored value really changed.
            string stareZawody = RouteExtras.ZawodyDla(id);
            if (!string.IsNullOrEmpty(kt.zawody)) RouteExtras.DodajZawody(id, kt.zawody);
            podmienione.Add(id);
            RouteBrowser browser = Przegladarka();
            bool logoZmienione = poprzedniLogo != e.cycleLogo;
            if (browser != null)
            {
                browser.OdswiezTrase(idx, poprzedniTekst);
                // The logo refresh receives the old logo and runs only when the sprite reference
                // differs.
                if (logoZmienione) browser.OdswiezLogo(idx, poprzedniLogo);
            }
            // The log always starts with "kadr", even when the card had no full-size POV image.
            string co = "kadr";
            if (poprzedniaNazwa != e.name) co += " i nazwa „" + e.name + "”";
            string noweZawody = RouteExtras.ZawodyDla(id);
            if (noweZawody != stareZawody) co += " i zawody „" + noweZawody + "”";
            if (logoZmienione) co += " i logo cyklu";
            if (zmienilo.Count > 0) co += " i " + String.Join(", ", zmienilo);
            Debug.Log("[katalog] " + id + ": " + co + " z karty z serwera (karta " + kt.kiedy +
                      " > gra " + stempel + ")");
            return true;
        }

        /// <summary>Karta spoza binarki: dodaje wpis do RouteManager/RouteCatalog i do RouteGate.</summary>
        static bool Dopisz(RouteManager rm, byte[] bytes, string id, string skad)
        {
            // Source text is passed so warnings from Wczytaj name where the bytes came from.
            KartaTrasy kt = Wczytaj(bytes, id, skad);
            if (kt == null) return false;
            // A route that is already known is never added twice; this covers both built-in ids
            // and ids added earlier this session.
            if (Zna(rm, id)) return false;
            RouteCatalog rc = rm.GetComponent<RouteCatalog>();
            // When the catalog's Cycles() does not contain the card's cycle, every occurrence of
            // that cycle name is removed from cycleOrder before the route is added.
            if (rc != null && rc.cycleOrder != null && !rc.Cycles().Contains(kt.entry.cycle))
                rc.cycleOrder = Array.FindAll(rc.cycleOrder, c => c != kt.entry.cycle);
            // DodajTrase returns a negative value on failure; in that case nothing else is
            // registered and zKart stays unchanged.
            int lis = rm.DodajTrase(kt);
            if (lis < 0) return false;
            zKart.Add(id);
            RouteBrowser rb = Przegladarka();
            // The browser is given the last index of rc.entries as the row to show for the new
            // route.
            if (rb != null && rc != null && rc.entries != null)
                rb.DodajTrase(rc.entries.Length - 1);
            if (RouteGate.I != null)
                RouteGate.I.ZastosujPonownie();
            Debug.Log("[katalog] " + id + ": karta z " + (skad == "dysk" ? "dysku" : "serwera") +
                      " → trasa na liście (cykl „" + kt.entry.cycle + "”, " + RouteEntry.Km(kt.entry.km) + " km)");
            return true;
        }

        // ---- indeks + dociąganie ----

        static IEnumerator CoOdswiez(RouteManager rm)
        {
            // Every early exit below resets this flag; if it stayed true, later refreshes would be
            // blocked for the rest of the session.
            trwa = true;
            MapDownloader.MapIndex idx = null;
            yield return MapDownloader.CoFetchIndex(i => idx = i, 10);
            if (idx == null || idx.maps == null) { trwa = false; yield break; }
            int nowe = 0, aktualizacje = 0, podmiany = 0;
            foreach (var m in idx.maps)
            {
                // Index entries without an id, card path or hash are skipped, because the hash is
                // required both to verify and to compare against the stored file.
                if (m == null || string.IsNullOrEmpty(m.id) || string.IsNullOrEmpty(m.card) || string.IsNullOrEmpty(m.card_sha256)) continue;
                if (!MapDownloader.BezpiecznaSciezka(m.card))
                {
                    Debug.LogWarning("[katalog] " + m.id + ": zła ścieżka karty „" + m.card + "”");
                    continue;
                }
                bool zKartyJuz = zKart.Contains(m.id);
                // A route added from a card is not treated as built in, even though Zna now knows
                // it.
                bool binarka = Zna(rm, m.id) && !zKartyJuz;
                // trasie z gry bez kadru karta się przyda nawet, gdy nie jest nowsza niż gra
                bool brak = binarka && Brakuje(rm, m.id);
                // A built-in route with complete images is downloaded only when the index date is
                // newer than the game stamp.
                if (binarka && !brak && !global::GarvoRia.Core.KartaWersja.NowszaOdGry(m.card_kiedy, StempelGry())) continue;
                string plik = Plik(m.id);
                // An unchanged card is not downloaded again. A missing file or unreadable hash
                // gives null, which never equals the non-empty index hash.
                if (ShaPliku(plik) == m.card_sha256) continue;
                byte[] data = null;
                yield return CoPobierz(m, d => data = d);
                if (data == null) continue;
                try
                {
                    Directory.CreateDirectory(WorldBundleManager.MapsDir);
                    // The data is written to a .part file first and then moved into place, so an
                    // interrupted write does not leave a partial bundle under the real name.
                    File.WriteAllBytes(plik + ".part", data);
                    if (File.Exists(plik)) File.Delete(plik);
                    File.Move(plik + ".part", plik);
                    File.WriteAllText(plik + ".sha", m.card_sha256);
                    // Only built-in routes get a date file; added routes are never checked against
                    // the game stamp on disk.
                    if (binarka) File.WriteAllText(plik + ".kiedy", m.card_kiedy ?? "");
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[katalog] zapis karty " + m.id + ": " + e.Message);
                    continue;
                }
                // If stub-only filling fails for a route that is missing images, control falls
                // through to the next branch and the card is counted as waiting for the next
                // start.
                if (binarka && brak && Podmien(rm, data, m.id, tylkoBraki: true)) podmiany++;
                // nowsza karta trasy z gry — wejdzie od następnego startu
                else if (binarka)
                {
                    podmiany++;
                    Debug.Log("[katalog] " + m.id + ": nowa karta trasy z gry (" + m.card_kiedy + ") — kadr, nazwa i logo od następnego startu");
                }
                else if (zKartyJuz) { aktualizacje++; Debug.Log("[katalog] " + m.id + ": nowa wersja karty pobrana — w menu od następnego startu"); }
                else if (Dopisz(rm, data, m.id, "serwer")) nowe++;
            }
            if (nowe + aktualizacje + podmiany > 0)
                Debug.Log("[katalog] z serwera: " + nowe + " nowych tras, " + aktualizacje + " nowych wersji kart, "
                          + podmiany + " nowych kadrów tras z gry");
            trwa = false;
        }

        /// <summary>
        /// The done callback is called exactly once, with the bytes only when the download
        /// succeeded and matched the index.
        /// </summary>
        static IEnumerator CoPobierz(MapDownloader.MapEntry m, Action<byte[]> done)
        {
            using (var req = UnityWebRequest.Get(MapDownloader.AdresPlatformy + m.card))
            {
                // The request gives up after 60 seconds and is then treated like any other failed
                // download.
                req.timeout = 60;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[katalog] karta " + m.id + " (" + m.card + "): " + req.error);
                    done(null);
                    yield break;
                }
                byte[] data = req.downloadHandler.data;
                string sha = Sha(data);
                // The hash must always match. The size is checked only when the index gives a
                // positive size.
                if (sha != m.card_sha256 || (m.card_size > 0 && data.LongLength != m.card_size))
                {
                    // Only the first 12 characters of each hash are logged, through Krotka.
                    Debug.LogWarning("[katalog] karta " + m.id + ": suma " + Krotka(sha) + "… / " + data.LongLength +
                                     " B ≠ indeks " + Krotka(m.card_sha256) + "… / " + m.card_size + " B — pomijam");
                    done(null);
                    yield break;
                }
                done(data);
            }
        }

        /// <summary>
        /// Suma pliku karty z zapisu obok (<c>.sha</c>) albo liczona raz i tam zapisywana.
        /// </summary>
        static string ShaPliku(string plik)
        {
            // A missing card gives null, and CoOdswiez then downloads it.
            if (!File.Exists(plik)) return null;
            string s = plik + ".sha";
            try
            {
                // A stored .sha is trusted without reading the bundle; it is rewritten whenever
                // CoOdswiez saves a new card.
                if (File.Exists(s))
                    return File.ReadAllText(s).Trim();
                // The hash is computed at most once per card when no sidecar exists, then cached
                // next to the file.
                string sha = Sha(File.ReadAllBytes(plik));
                File.WriteAllText(s, sha);
                return sha;
            }
            catch { return null; }
        }

        static string Sha(byte[] data)
        {
            using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static string Krotka(string sha)
        {
            // Example: a 64-character hash becomes its first 12 characters; a null or empty input
            // prints "?".
            return string.IsNullOrEmpty(sha) ? "?" : (sha.Length > 12 ? sha.Substring(0, 12) : sha);
        }

        /// <summary>Test -garvoria-katalog-test: wyjmuje ostatnią trasę z binarki, by wróciła tylko z karty.</summary>
        static void TestSpozaBinarki(RouteManager rm)
        {
            // The flag's value is the route id to take out; without the flag, the method does
            // nothing.
            string id = Arg("-garvoria-katalog-test");
            if (string.IsNullOrEmpty(id) || rm.routeIds == null) return;
            int i = Array.IndexOf(rm.routeIds, id);
            if (i < 0) { Debug.LogWarning("[katalog] TEST: binarka nie zna trasy " + id); return; }
            // Only the last route can be removed, because Array.Resize below truncates the arrays
            // at its index. Example: with 5 routes, the id must be at index 4, and the arrays are
            // resized to 4.
            if (i != rm.routeIds.Length - 1)
            {
                Debug.LogError("[katalog] TEST: " + id + " nie jest ostatnią trasą binarki (" + (i + 1) + "/" +
                               rm.routeIds.Length + ") — test tylko dla ostatniej");
                return;
            }
            Array.Resize(ref rm.routeIds, i);
            if (rm.routeNames != null && rm.routeNames.Length > i) Array.Resize(ref rm.routeNames, i);
            RouteCatalog rc = rm.GetComponent<RouteCatalog>();
            RouteBrowser browser = Przegladarka();
            if (rc != null && rc.entries != null)
                for (int k = 0; k < rc.entries.Length; k++)
                {
                    RouteEntry e = rc.entries[k];
                    if (e == null || e.routeId != id) continue;
                    if (browser != null) browser.UsunWiersz(k);
                    // A negative routeIndex and the "~" prefix hide the entry from Zna, Brakuje
                    // and Podmien, so a card for this id goes through Dopisz as a new route.
                    e.routeIndex = -1;
                    e.routeId = "~" + id;
                }
            // The minGame bypass is enabled only after the route was actually removed.
            testBezMinGame = true;
            Debug.Log("[katalog] TEST: trasa " + id + " wyjęta z binarki (lista tras, katalog, wiersz) — wraca tylko z karty");
        }
    }
}
