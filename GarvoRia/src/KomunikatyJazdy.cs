/*
 * Builds the notification cards shown after a ride is saved and while the main menu is open, and
 * records per user in PlayerPrefs what has already been shown so each item appears once. KomPamiec
 * stores comma-separated id lists under keys that include the stored user id; the other classes
 * use it for routes, crowns and new-route ids. A ride flow takes a StanPrzed snapshot before
 * saving and passes it to PoZapisie afterwards, so kilometre thresholds are compared before and
 * after the ride. KomunikatyMenu creates itself at startup and polls every 2 s, showing new routes
 * locally and fetching cabinet cards and lost crowns over the network at most every 20 minutes.
 * KomunikatyOdcinkow works out segment podium places, updates the podium data in place and formats
 * segment cards; every card goes through Komunikaty.Pokaz.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    /// <summary>Pamiec komunikatow per uzytkownik w PlayerPrefs (listy id po przecinku).</summary>
    internal static class KomPamiec
    {
        /// <summary>
        /// Read on every access; 0 means no user is stored, and callers treat any value of 0 or
        /// below as logged out.
        /// </summary>
        public static int Uid => PlayerPrefs.GetInt("bramevel.userId", 0);

        /// <summary>
        /// The uid is part of the key, so each user has separate lists, e.g. uid 7 and "komTrasy"
        /// give "bramevel.u7.komTrasy".
        /// </summary>
        public static string K(string s) => "bramevel.u" + Uid + "." + s;

        /// <summary>
        /// Wrapping both the stored list and the id in commas makes only whole entries match, so
        /// "12" is not found in "112,5".
        /// </summary>
        public static bool Ma(string klucz, string id)
            => ("," + PlayerPrefs.GetString(K(klucz), "") + ",").Contains("," + id + ",");

        /// <summary>
        /// Appends an id unless it is already present and keeps at most max entries; ids trimmed
        /// from the front are forgotten, and Ma reports them as unseen again.
        /// </summary>
        public static void Dodaj(string klucz, string id, int max = 80)
        {
            string zapis = PlayerPrefs.GetString(K(klucz), "");
            // An empty stored string would split into one empty entry, so it becomes an empty list
            // instead.
            List<string> lista = new List<string>(zapis.Length == 0 ? new string[0] : zapis.Split(','));
            if (lista.Contains(id)) return;
            lista.Add(id);
            while (lista.Count > max) lista.RemoveAt(0);
            PlayerPrefs.SetString(K(klucz), string.Join(",", lista));
            // Writes to disk at once, so the memory survives a crash right after a card is shown.
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Komunikaty po zapisie jazdy: pierwszy przejazd trasy/biegu, progi km w grze (od 1000 km
    /// duza zlota karta), nowe FTP i wynik fali wydarzenia.
    /// </summary>
    public static class KomunikatyJazdy
    {
        /// <summary>Flagi przed zapisem.</summary>
        public struct Przed { public float km; public bool veteran; }

        /// <summary>
        /// Must be called before the ride is saved, because Licznik compares the saved totals
        /// against this snapshot. veteran is true if either counter is above 1 or any recent ride
        /// exists.
        /// </summary>
        public static Przed StanPrzed(bool bieg)
        {
            float km = bieg ? RideLog.RunXp : RideLog.Xp;
            // The counter is divided by 10 to get km, the same scale Licznik uses, e.g. 12345
            // gives 1234.5 km.
            return new Przed { km = km / 10f, veteran = RideLog.Xp > 1f || RideLog.RunXp > 1f || RideLog.Recent().Count > 0 };
        }

        /// <summary>
        /// Must stay ascending: Prog keeps the last threshold reached and Licznik picks the first
        /// larger one as the next goal.
        /// </summary>
        static readonly int[] Progi = { 100, 250, 500, 1000, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000 };

        /// <summary>
        /// Returns the highest threshold reached, 0 below 100 km, and multiples of 5000 from 10000
        /// upward, e.g. 730 gives 500, 12600 gives 10000 and 15000 gives 15000.
        /// </summary>
        public static int Prog(float km)
        {
            if (km >= 10000f) return Mathf.FloorToInt(km / 5000f) * 5000;
            int najwyzszy = 0;
            foreach (int p in Progi) if (km >= p) najwyzszy = p;
            return najwyzszy;
        }

        /// <summary>Wolane po zapisie jazdy. Bledy lapane w catch.</summary>
        public static void PoZapisie(Przed przed, string routeId, string nazwa, BridgeMsg r, bool bieg)
        {
            // No report or no logged-in user means nothing to announce.
            if (r == null || KomPamiec.Uid <= 0) return;
            // Either condition alone is enough to skip, e.g. 3 km ridden in 45 s is skipped.
            if (r.distanceM < 500f || r.timeSec < 60f) return;   // smieciowe jazdy nie zasluguja na komunikat
            // Each card has its own try, so an error in the first-route check still lets the km
            // counter run.
            try { PierwszyPrzejazd(przed, routeId, nazwa, r, bieg); }
            catch (Exception e) { Debug.Log("[komunikaty] pierwszy przejazd: " + e.Message); }
            try { Licznik(przed, bieg); }
            catch (Exception e) { Debug.Log("[komunikaty] licznik km: " + e.Message); }
        }

        /// <summary>Pierwszy przejazd trasy/biegu. Komunikat dostaje tylko gracz, ktory przy pierwszym
        /// wywolaniu nie mial jeszcze jazd (tryb "n"); trasy zapamietywane sa zawsze.</summary>
        static void PierwszyPrzejazd(Przed przed, string routeId, string nazwa, BridgeMsg r, bool bieg)
        {
            // Only completed rides on a known route count as a route ride.
            if (!r.completed || string.IsNullOrEmpty(routeId)) return;
            // The mode is decided once per user, on the first qualifying call, and never changes;
            // a user who already had rides then never gets first-route cards.
            string tryb = PlayerPrefs.GetString(KomPamiec.K("komTrasyTryb"), "");
            if (tryb.Length == 0)
            {   // pierwszy raz: nowy gracz ("n") albo weteran ("v")
                tryb = przed.veteran ? "v" : "n";
                PlayerPrefs.SetString(KomPamiec.K("komTrasyTryb"), tryb);
            }
            // The prefix keeps a run and a bike ride on the same route as separate entries.
            string klucz = (bieg ? "b:" : "r:") + routeId;
            bool ma = KomPamiec.Ma("komTrasy", klucz);
            // Routes are remembered even when no card follows, with room for 400; older entries
            // drop out and could count as new again.
            if (!ma) KomPamiec.Dodaj("komTrasy", klucz, 400);   // kazda trasa, tez u weterana
            if (ma || tryb != "n") return;                      // znana trasa albo weteran = bez komunikatu
            // Fmt takes milliseconds, so the seconds are scaled by 1000 and rounded.
            string czas = Odcinki.Fmt(Mathf.RoundToInt(r.timeSec * 1000f));
            // Decimal comma for display, e.g. 12345 m gives "12,3".
            string km = (r.distanceM / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
            string tytul = bieg ? "PIERWSZY BIEG NA TEJ TRASIE" : "PIERWSZY PRZEJAZD TEJ TRASY";
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Flaga,
                jazda = false, tytul = tytul,
                linia = (nazwa ?? "").ToUpperInvariant() + " · " + km + " KM · " + czas
            });
        }

        /// <summary>Licznik km w grze: komunikat tylko przy nowym progu, przekroczonym w tej jezdzie.</summary>
        static void Licznik(Przed przed, bool bieg)
        {
            // Uses the totals after saving; the before value comes from the StanPrzed snapshot.
            float km = (bieg ? RideLog.RunXp : RideLog.Xp) / 10f;
            string klucz = bieg ? "komKmBieg" : "komKmRower";
            // ostOd is the last threshold announced for this kind of activity, stored per user.
            int prog = Prog(km), ostOd = PlayerPrefs.GetInt(KomPamiec.K(klucz), 0);
            // A card needs a real threshold that is above the last one announced and was not
            // already reached before this ride. E.g. 480 km before (threshold 250) and 520 after
            // (threshold 500) shows 500; a jump from 90 to 600 km shows only 500.
            if (prog <= 0 || prog <= ostOd || prog <= Prog(przed.km)) return;
            // The threshold is stored before showing, so the same one is never announced twice.
            PlayerPrefs.SetInt(KomPamiec.K(klucz), prog);
            PlayerPrefs.Save();
            // The next goal is the first larger entry, e.g. 1500 gives 2000; from 10000 it grows
            // by 5000, so 10000 gives 15000.
            int dalej = prog >= 10000 ? prog + 5000 : System.Array.Find(Progi, x => x > prog);
            // Below 500 the card is lime, 500 and 750 are not in the list so 500 is silver, and
            // 1000 and above are the large gold card.
            bool tys = prog >= 1000;   // od 1 tys. = duza zlota karta; mniejsze progi srebrna/limonka
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = tys ? KomRodzaj.Duza : KomRodzaj.Karta,
                kolor = tys ? KomKolor.Zloto : (prog >= 500 ? KomKolor.Srebro : KomKolor.Limonka),
                ikona = KomIkona.Liczba, liczba = prog.ToString(), jednostka = "KM",
                jazda = false, tytul = (bieg ? Komunikaty.Kobieta ? "PRZEBIEGŁAŚ" : "PRZEBIEGŁEŚ" : Komunikaty.Przejechal) + " " + prog.ToString() + " KM W GRZE",
                linia = "LICZNIK GARVORIA · KOLEJNY PRÓG " + dalej + " KM"
            });
        }

        /// <summary>Nowe FTP z raportu. stare = dotychczasowe FTP (ponizej 50 = brak).</summary>
        public static void NoweFtp(int ftpW, float stare)
        {
            // A zero or negative FTP is ignored.
            if (ftpW <= 0) return;
            // Power per kilo is added only if a weight above 20 kg is stored, e.g. 250 W at 70 kg
            // gives "3,57 W/KG".
            float waga = PlayerPrefs.GetFloat("bramevel.weightKg", 0f);
            string wper = waga > 20f ? " · " + (ftpW / waga).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " W/KG" : "";
            // The old value is rounded before comparing, e.g. old 240.4 and new 250 give "O 10 W
            // WIĘCEJ"; old 249.6 and new 250 count as unchanged.
            string opis = stare < 50f ? "PIERWSZE FTP W GRZE"
                : Mathf.RoundToInt(stare) == ftpW ? "BEZ ZMIANY WZGLĘDEM DOTYCHCZASOWEGO"
                : "O " + Mathf.Abs(ftpW - Mathf.RoundToInt(stare)) + " W " + (ftpW > stare ? "WIĘCEJ" : "MNIEJ") + " NIŻ DOTĄD";
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = KomRodzaj.Duza, kolor = KomKolor.Limonka, ikona = KomIkona.Liczba,
                liczba = ftpW.ToString(), jednostka = "W", jazda = false, tytul = "NOWE FTP USTAWIONE",
                linia = opis + wper
            });
        }

        /// <summary>
        /// Static and not stored, so it only stops repeats within one run of the game.
        /// </summary>
        static string ostatniaFala = "";   // klucz ostatnio pokazanego wyniku fali

        /// <summary>Wynik fali z odpowiedzi FinishJob: karta z miejscem w fali, czasem i miejscem generalnym.</summary>
        public static void WynikFali(EvFinishResp r)
        {
            // Only successful responses with a positive wave place produce a card.
            if (r == null || !r.ok || r.place_wave <= 0) return;
            // The key comes from the current EventRun state, so it must still describe the
            // finished wave when this is called.
            string klucz = EventRun.EventId + "|" + EventRun.StartId + "|" + EventRun.WaveId;
            if (klucz == ostatniaFala) return;   // ten sam wynik pokazany tylko raz
            ostatniaFala = klucz;
            string nazwaMat = string.IsNullOrEmpty(EventRun.WaveLabel) ? "" : " " + EventRun.WaveLabel.ToUpperInvariant();
            string czas = string.IsNullOrEmpty(r.time_str) ? "" : "CZAS " + r.time_str;
            // E.g. time "1:02:03", place 15 of 200 gives "CZAS 1:02:03 · GENERALNIE 15 Z 200"; the
            // rider count is left out when not positive.
            if (r.place_all > 0) czas += (czas.Length > 0 ? " · " : "") + "GENERALNIE " + r.place_all + (r.riders_all > 0 ? " Z " + r.riders_all : "");
            // Places 1 to 3 in the wave get a lime card, the rest white.
            Komunikat pierwszy = new Komunikat
            {
                rodzaj = KomRodzaj.Karta, kolor = r.place_wave <= 3 ? KomKolor.Limonka : KomKolor.Biel, ikona = KomIkona.Klocek,
                liczba = r.place_wave.ToString(), jazda = false,
                tytul = "MIEJSCE " + r.place_wave + (r.riders_wave > 0 ? " Z " + r.riders_wave : "") + " W FALI" + nazwaMat, linia = czas
            };
            Komunikaty.Pokaz(pierwszy);
        }
    }

    /// <summary>
    /// Komunikaty w MENU (nie w gierce): nowe trasy, nowe karty w gablocie i utracone korony
    /// (zapytanie przez bridge). Sprawdzane co 2 s, siec co 20 min, tylko gdy menu jest otwarte
    /// od 10 s i nie zaslania go okno ani raport jazdy.
    /// </summary>
    public class KomunikatyMenu : MonoBehaviour
    {
        /// <summary>
        /// Seconds: poll every 2 s, wait 10 s after the menu appears, and call the network at most
        /// every 1200 s, i.e. 20 minutes.
        /// </summary>
        const float CoSek = 2f, PoWejsciuSek = 10f, CoMinSiec = 1200f;
        /// <summary>
        /// 3 days in seconds, 259200, compared with Unix timestamps in Korony.
        /// </summary>
        const long KoronaSwiezaSek = 3L * 24 * 3600;   // starsze niz 3 dni pomijam

        /// <summary>
        /// Unity runs this after the first scene loads; the object survives scene changes, so
        /// polling goes on in every scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Uruchom()
        {
            var go = new GameObject("KomunikatyMenu");
            DontDestroyOnLoad(go);
            go.AddComponent<KomunikatyMenu>();
        }

        MainMenuController menu;
        BridgeClient bridge;
        /// <summary>
        /// nast is the next poll time, menuOd when the menu became visible (-1 while hidden), gabOd
        /// and koronyOd when each fetch last started; -9999 lets the first fetch start at once.
        /// </summary>
        float nast, menuOd = -1f, gabOd = -9999f, koronyOd = -9999f;
        /// <summary>
        /// Set while a request is running, so a slow request is never started twice.
        /// </summary>
        bool gabBiegnie, koronyBiegna;
        int uidPoprzedni;

        void Update()
        {
            // Unscaled time, so polling goes on when timeScale is 0.
            float t = Time.unscaledTime;
            if (t < nast) return;
            nast = t + CoSek;
            if (LoginGate.TestMode) return;       // atrapa logowania nie puszcza zadnego ruchu
            int uid = KomPamiec.Uid;
            if (uid <= 0) return;
            // A new user resets both fetch timers so their data is fetched at the next allowed
            // tick.
            if (uid != uidPoprzedni) { uidPoprzedni = uid; gabOd = koronyOd = -9999f; }
            // Looked up again whenever the cached reference is gone, e.g. after a scene change
            // destroys it.
            if (menu == null) menu = FindFirstObjectByType<MainMenuController>();
            if (menu == null) return;
            // Hiding the menu resets menuOd, so the 10-second wait starts again each time the menu
            // reappears.
            if (menu.menuRoot == null || !menu.menuRoot.activeInHierarchy)
            { menuOd = -1f; return; }              // komunikaty tylko w MENU, nie w gierce
            if (menuOd < 0f) menuOd = t;
            if (t - menuOd < PoWejsciuSek) return;
            if (InfoModal.AnyOpen) return;
            RideReport raport = RideReport.Current;
            if (raport != null && raport.IsShown) return;
            // Local only, so it runs on every allowed tick.
            NoweTrasy();
            if (!gabBiegnie && t - gabOd >= CoMinSiec)
            { gabOd = t; StartCoroutine(Gablota(uid)); }
            if (!koronyBiegna && t - koronyOd >= CoMinSiec)
            {
                if (bridge == null) bridge = FindFirstObjectByType<BridgeClient>();
                // The crown timer is set only when the bridge is connected, so until then it is
                // retried on every tick.
                if (bridge != null && bridge.Connected) { koronyOd = t; StartCoroutine(Korony(uid)); }
            }
        }

        /// <summary>
        /// Nowe trasy z RouteGate.Nowe: kazda pokazana raz (pamiec komNoweTrasy), nazwa i miasto
        /// z katalogu tras, najwyzej trzy w linii.
        /// </summary>
        void NoweTrasy()
        {
            // Returns early when there are no new routes; RouteGate.Nowe is read every poll.
            if (RouteGate.Nowe.Count == 0) return;
            RouteCatalog cat = FindFirstObjectByType<RouteCatalog>();
            List<string> nazwy = new List<string>();
            foreach (string id in RouteGate.Nowe)
            {
                if (string.IsNullOrEmpty(id) || KomPamiec.Ma("komNoweTrasy", id)) continue;
                // Falls back to the bare route id when the catalog has no entry with a name.
                string miasto = id;
                if (cat != null && cat.entries != null)
                    foreach (RouteEntry e in cat.entries)
                        if (e != null && e.routeId == id && !string.IsNullOrEmpty(e.name))
                        { miasto = e.name + (string.IsNullOrEmpty(e.city) ? "" : " · " + e.city); break; }
                nazwy.Add(miasto.ToUpperInvariant());
                // Marked as shown before the card appears; the memory holds 60 ids.
                KomPamiec.Dodaj("komNoweTrasy", id, 60);
            }
            if (nazwy.Count == 0) return;
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Flaga, jazda = false,
                tytul = nazwy.Count == 1 ? "NOWA TRASA W GRZE" : nazwy.Count + " NOWE TRASY W GRZE",
                linia = string.Join(" · ", nazwy.GetRange(0, Math.Min(3, nazwy.Count))) + (nazwy.Count > 3 ? " · I INNE" : "")
            });
        }

        /// <summary>Gablota: GET /wp-json/bramevel/v1/gablota/{uid}; nowe sa karty, ktorych ilosc wzrosla wzgledem
        /// pamietanej (komGablota jako "id:ilosc;"). Przy pierwszym pobraniu tylko zapamietuje stan.</summary>
        IEnumerator Gablota(int uid)
        {
            gabBiegnie = true;
            string json = null;
            using (UnityWebRequest req = UnityWebRequest.Get("https://league-portal.example/wp-json/bramevel/v1/gablota/" + uid))
            {
                // Request timeout in seconds.
                req.timeout = 12;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) json = req.downloadHandler.text;
                else Debug.Log("[komunikaty] gablota: " + req.error);
            }
            gabBiegnie = false;
            if (json == null) yield break;
            // The user changed during the request, so the data would belong to the wrong account.
            if (uid != KomPamiec.Uid) yield break;
            GabOdp o = null;
            // An unreadable response is treated like no response.
            try { o = JsonUtility.FromJson<GabOdp>(json); } catch (Exception) { }
            if (o == null || o.zdobyte == null) yield break;
            string klucz = KomPamiec.K("komGablota");
            // No stored key means first fetch: the state is saved but nothing counts as new, so
            // existing cards are not announced.
            bool znany = PlayerPrefs.HasKey(klucz);
            Dictionary<int, int> bylo = new Dictionary<int, int>();
            // Entries have the form "id:count;"; malformed ones are skipped.
            foreach (string wpis in PlayerPrefs.GetString(klucz, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = wpis.Split(':');
                if (p.Length == 2 && int.TryParse(p[0], out int id) && int.TryParse(p[1], out int ile)) bylo[id] = ile;
            }
            List<GabZdobyta> nowe = new List<GabZdobyta>();
            StringBuilder nowyStan = new StringBuilder();
            foreach (GabZdobyta z in o.zdobyte)
            {
                if (z == null || z.ile <= 0) continue;
                // A card is new if its id was unknown or its count grew, e.g. stored "5:1;" and
                // response 5×2 and 9×1 make both new.
                if (znany && (!bylo.TryGetValue(z.karta_id, out int dotad) || z.ile > dotad)) nowe.Add(z);
                // Only positive counts go into the new state; cards missing from the response drop
                // out.
                nowyStan.Append(z.karta_id).Append(':').Append(z.ile).Append(';');
            }
            // The stored state is replaced on every successful fetch, even when nothing is new.
            PlayerPrefs.SetString(klucz, nowyStan.ToString());
            PlayerPrefs.Save();
            if (nowe.Count == 0) yield break;
            Komunikat kom = new Komunikat { rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Klocek,
                liczba = "+" + nowe.Count, jazda = false,
                tytul = nowe.Count == 1 ? "NOWA KARTA W GABLOCIE" : nowe.Count + " NOWE KARTY W GABLOCIE",
                linia = NazwyKart(nowe) };
            Komunikaty.Pokaz(kom);
        }

        /// <summary>
        /// Up to three names, " · I INNE" when there are more, then a pointer to the profile.
        /// </summary>
        static string NazwyKart(List<GabZdobyta> l)
        {
            List<string> nazwy = new List<string>();
            foreach (GabZdobyta z in l.GetRange(0, Math.Min(3, l.Count))) nazwy.Add((z.nazwa ?? "").ToUpperInvariant());
            return string.Join(" · ", nazwy) + (l.Count > 3 ? " · I INNE" : "") + " · ZOBACZ W PROFILU NA LEAGUE-PORTAL.EXAMPLE";
        }

        /// <summary>
        /// Utracone korony: GET przez bridge. Kazda korona komunikowana raz (pamiec komKoronyUtr);
        /// starsze niz 3 dni pomijam. Jedna korona = karta z metalem, kilka naraz = jedna zbiorcza karta.
        /// </summary>
        IEnumerator Korony(int uid)
        {
            koronyBiegna = true;
            int st = 0;
            string body = null;
            bool koniec = false;
            // The callback only stores status and body; the coroutine checks once per frame until
            // it has run.
            bridge.SendWpApi("GET", "/ride/segments/utracone-korony", null, (s, b) =>
            { st = s; body = b; koniec = true; });
            while (!koniec) yield return null;
            koronyBiegna = false;
            // Anything but HTTP 200, or a user change during the wait, ends without a card.
            if (st != 200 || uid != KomPamiec.Uid) yield break;
            KoronyOdp o = null;
            try { o = JsonUtility.FromJson<KoronyOdp>(body); } catch (Exception) { }
            if (o == null || !o.ok || o.utracone == null) yield break;
            long teraz = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<KoronaUtracona> swieze = new List<KoronaUtracona>();
            foreach (KoronaUtracona u in o.utracone)
            {
                if (u == null || string.IsNullOrEmpty(u.id)
                    || KomPamiec.Ma("komKoronyUtr", u.id)) continue;
                // Every unseen crown is remembered, even one too old to show, so old losses are
                // used up without a card.
                KomPamiec.Dodaj("komKoronyUtr", u.id, 120);
                // A missing or zero timestamp counts as fresh.
                if (u.ts <= 0 || teraz - u.ts <= KoronaSwiezaSek) swieze.Add(u);
            }
            if (swieze.Count == 0) yield break;
            foreach (var u in swieze) Jezyk.Chron(u.odcinek);   // nazwa odcinka jest Ligi: po angielsku zostaje cała
            if (swieze.Count == 1)
            {
                KoronaUtracona u = swieze[0];
                // Place 1 is gold, 2 silver and any other value bronze.
                string metal = u.miejsce == 1 ? "ZŁOTĄ" : u.miejsce == 2 ? "SREBRNĄ" : "BRĄZOWĄ";
                Komunikaty.Pokaz(new Komunikat
                {
                    rodzaj = KomRodzaj.Karta, kolor = KomKolor.Czerwien, ikona = KomIkona.KoronaSzara,
                    jazda = false, tytul = "ODEBRANO CI " + metal + " KORONĘ",
                    linia = ((u.odcinek ?? "").ToUpperInvariant()) + " · KTOŚ POBIŁ TWÓJ CZAS · " + Okres(u.okres)
                });
            }
            else
            {
                // The summary card names only the first segment.
                Komunikaty.Pokaz(new Komunikat
                {
                    rodzaj = KomRodzaj.Karta, kolor = KomKolor.Czerwien, ikona = KomIkona.KoronaSzara,
                    jazda = false, tytul = "ODEBRANO CI " + swieze.Count + " KORON",
                    linia = (swieze[0].odcinek ?? "").ToUpperInvariant()
                        + " · I INNE ODCINKI · KTOŚ POBIŁ TWOJE CZASY"
                });
            }
        }

        /// <summary>
        /// Any other value, including null, is shown as today.
        /// </summary>
        static string Okres(string o)
        {
            switch (o) { case "month": return "OSTATNIE 30 DNI"; case "all": return "WSZECH CZASÓW"; default: return "DZISIAJ"; }
        }

        /// <summary>
        /// Field names match the JSON keys; JsonUtility fills only public fields of [Serializable]
        /// classes.
        /// </summary>
        [Serializable] class KoronaUtracona { public string id, odcinek, trasa, okres; public int miejsce; public long ts; }
        [Serializable] class KoronyOdp { public bool ok; public KoronaUtracona[] utracone; }
        [Serializable] class GabZdobyta { public int karta_id; public string nazwa; public int ile; }
        [Serializable] class GabOdp { public GabZdobyta[] zdobyte; }
    }

    /// <summary>
    /// Komunikaty z odcinkow: korona (miejsce na podium odcinka), rekord osobisty i wynik przejazdu.
    /// </summary>
    public static class KomunikatyOdcinkow
    {
        /// <summary>
        /// Index order matches the loop in Korona: 0 all time, 1 month, 2 today.
        /// </summary>
        static readonly string[] Okresy = { "all", "month", "today" };

        public static bool MaPodium(SegDto s) => s != null && s.podium != null && s.podium.ok;

        /// <summary>Sprawdza, czy czas ms daje miejsce na podium (wszech czasow, miesiac, dzis) lepsze niz dotad,
        /// i lokalnie wstawia go do podium (najwyzej 3 wpisy). Zwraca pierwsze zdobyte miejsce i jego okres.</summary>
        public static bool Korona(SegDto s, int ms, out int miejsce, out string okres)
        {
            // out values for the case where no place was won.
            miejsce = 0; okres = null;
            if (!MaPodium(s)) return false;
            bool zdobyteMiejsce = false;
            // Every period's podium is updated, but only the first period that gives a better
            // place is returned.
            for (int i = 0; i < 3; i++)
            {
                SegPodiumWpis[] podium = i == 1 ? s.podium.month
                    : i == 0 ? s.podium.all : s.podium.today;
                var rywale = new List<int>();
                // najw is the player's own podium time; int.MaxValue when absent, so any time
                // counts as an improvement.
                int miejsceDotad = -1, najw = int.MaxValue;
                if (podium != null)
                    for (int j = 0; j < podium.Length; j++) if (podium[j] != null)
                    {
                        // The array index is taken as the place, so the podium must arrive in
                        // place order.
                        if (podium[j].me) { miejsceDotad = j + 1; najw = podium[j].ms; }
                        else rywale.Add(podium[j].ms);
                    }
                // Not faster than the player's own podium time: this period stays as it was.
                if (ms >= najw) continue;
                // Place = 1 + rivals at or below ms, so a tie goes to the rival, e.g. rivals 60000
                // and 65000 with 62000 give place 2.
                int now = 1; foreach (int r in rywale) if (r <= ms) now++;
                // Counts only within the top 3 and better than the earlier place, if any.
                if (!zdobyteMiejsce && now <= 3 && (miejsceDotad < 0 || now < miejsceDotad))
                { zdobyteMiejsce = true; miejsce = now; okres = Okresy[i]; }
                // The list is rebuilt from rivals only, dropping the player's old entry and
                // inserting the new time before the first slower rival, which assumes rivals are
                // in ascending order.
                var nowi = new List<SegPodiumWpis>();
                bool wstawiony = false;
                foreach (int r in rywale)
                {
                    if (!wstawiony && ms < r) { nowi.Add(new SegPodiumWpis { ms = ms, me = true }); wstawiony = true; }
                    nowi.Add(new SegPodiumWpis { ms = r, me = false });
                }
                if (!wstawiony) nowi.Add(new SegPodiumWpis { ms = ms, me = true });
                // Keeps the top three; a time in fourth place is cut here.
                if (nowi.Count > 3) nowi.RemoveRange(3, nowi.Count - 3);
                // Writes back into the DTO, so later calls in the same session see the new time.
                if (i == 0) s.podium.all = nowi.ToArray(); else if (i == 1) s.podium.month = nowi.ToArray();
                else s.podium.today = nowi.ToArray();
            }
            return zdobyteMiejsce;
        }

        /// <summary>
        /// Uses the id when there is no name; pass 0 adds nothing and pass 1 adds "2. OKR.".
        /// </summary>
        static string Nazwa(SegDto s, int pass)
            => (s.name ?? s.id ?? "").ToUpperInvariant() + (pass > 0 ? " · " + (pass + 1) + ". OKR." : "");

        static string Okres(string o)
        {
            switch (o) { case "month": return "OSTATNIE 30 DNI"; case "all": return "WSZECH CZASÓW"; default: return "DZISIAJ"; }
        }

        /// <summary>12345 ms -> "12,3 S"; od minuty Odcinki.Fmt.</summary>
        public static string Sekundy(int ms)
        {
            // The absolute value is used, so a negative difference prints like a positive one;
            // from 60000 ms the minute format is used.
            ms = Math.Abs(ms);
            if (ms >= 60000) return Odcinki.Fmt(ms);
            return (ms / 1000f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " S";
        }

        public static void PokazKorone(SegDto s, int pass, int ms, int miejsce, string okres)
        {
            string metal = miejsce == 1 ? "ZŁOTĄ" : miejsce == 2 ? "SREBRNĄ" : "BRĄZOWĄ";
            string linia = Nazwa(s, pass) + " · " + Odcinki.Fmt(ms) + " · " + miejsce + " MIEJSCE " + Komunikaty.Wsrod;
            // Only all-time gold gets the large card; its line omits the period, while liniaKarty
            // always keeps it.
            bool tarcza = miejsce == 1 && okres == "all";
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = tarcza ? KomRodzaj.Duza : KomRodzaj.Karta,
                kolor = miejsce == 1 ? KomKolor.Zloto : miejsce == 2 ? KomKolor.Srebro : KomKolor.Braz,
                ikona = KomIkona.Korona,
                tytul = Komunikaty.Zdobyl + " " + metal + " KORONĘ",
                linia = tarcza ? linia : linia + " · " + Okres(okres),
                liniaKarty = linia + " · " + Okres(okres)
            });
        }

        /// <summary>
        /// poprawa is in milliseconds and printed through Sekundy.
        /// </summary>
        public static void PokazRekord(SegDto s, int pass, int ms, int poprawa)
        {
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = KomRodzaj.Karta, kolor = KomKolor.Limonka, ikona = KomIkona.Stoper,
                tytul = "NOWY REKORD OSOBISTY",
                linia = Nazwa(s, pass) + " · " + Odcinki.Fmt(ms)
                    + " · O " + Sekundy(poprawa) + " SZYBCIEJ NIŻ DOTĄD"
            });
        }

        /// <summary>Wynik przejazdu odcinka; wyroznij = karta limonkowa zamiast bialej.</summary>
        public static void PokazWynik(SegDto s, int pass, int ms, string porownanie, bool wyroznij, string staty)
        {
            // With both texts the line is "porownanie · staty"; with one, just that one; with
            // neither, empty.
            Komunikaty.Pokaz(new Komunikat
            {
                rodzaj = KomRodzaj.Karta,
                kolor = wyroznij ? KomKolor.Limonka : KomKolor.Biel,
                ikona = KomIkona.Stoper,
                // "nazwa pass · czas" (np. "GLOWNA GORKA · 2. OKR. · 1:23")
                tytul = Nazwa(s, pass) + " · " + Odcinki.Fmt(ms),
                linia = string.IsNullOrEmpty(staty) ? (porownanie ?? "")
                    : (string.IsNullOrEmpty(porownanie) ? staty : porownanie + " · " + staty)
            });
        }
    }
}
