/*
 * Builds the running workout catalogue. Its base is the server list, or the built-in workouts when
 * that list is empty. Imported entries come first, then the account's own "wb-" workouts. State
 * lives in static fields tied to the account id in PlayerPrefs, and Kopie reloads the cached lists
 * and the pending-upload flag whenever that id changes; each public entry point calls it first.
 * Zapisz and Usun edit the own list, save it locally, raise Changed and hand off to Wyslij, which
 * marks an upload pending before POSTing. PokazTymczasowo swaps in a preview list and blocks
 * saving and uploading until it is called with null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GarvoRia
{
    // Biegowy katalog treningow: wbudowane rodzaje, lista z serwera
    // (GET /ride/workouts?sport=run) i wlasne treningi konta, wysylane na serwer (POST).
    //
    // BIEG I TEMPO: wartosci to SEKUNDY NA KILOMETR (390, czyli 6:30/km), nie km/h.
    public static class WorkoutBieg
    {
        /// <summary>
        /// The cap applies only when adding a new id; replacing an existing one still works at the
        /// limit.
        /// </summary>
        public const int MaxWlasnych = 20;
        /// <summary>
        /// Own workouts are recognised only by this id prefix; Zapisz adds it to any id that lacks
        /// it, so "tempo" becomes "wb-tempo" and an empty id becomes "wb-t".
        /// </summary>
        public const string PrefiksWlasnych = "wb-";

        // ---- dekoder kroku ---------------------------------------------------

        public static bool Jest(WorkoutDef d) => d != null && d.sport == "run";

        // step.w to SEKUNDY NA KILOMETR, step.durSec sekundy.
        static WorkoutSeg S(int durSec, int pace, int pace2 = -1) => new WorkoutSeg { dur = durSec, w = pace, w2 = pace2 };

        static WorkoutBlock Staly(int durSec, int pace)
            => new WorkoutBlock { type = 0, reps = 1, segs = new[] { S(durSec, pace) } };

        /// <summary>
        /// A ramp stores the end pace in w2, e.g. 405 to 315 runs from 6:45/km down to 5:15/km.
        /// </summary>
        static WorkoutBlock Rampa(int durSec, int paceOd, int paceDo)
            => new WorkoutBlock { type = 1, reps = 1, segs = new[] { S(durSec, paceOd, paceDo) } };

        /// <summary>
        /// Segment A then segment B, repeated reps times; Interwal(6, 180, 300, 120, 420) is 6 × (3
        /// min at 5:00/km + 2 min at 7:00/km), 30 minutes in all.
        /// </summary>
        static WorkoutBlock Interwal(int reps, int durA, int paceA, int durB, int paceB)
            => new WorkoutBlock { type = 2, reps = reps, segs = new[] { S(durA, paceA), S(durB, paceB) } };

        /// <summary>
        /// Builds a new list on every call; Lista falls back to it only while the server cache is
        /// empty.
        /// </summary>
        public static List<WorkoutDef> Wbudowane() => new List<WorkoutDef>
        {
            new WorkoutDef { id="bieg_rozbieganie", name="Rozbieganie 30 min", sport="run", blocks=new[] {
                Staly(30*60, 390) }},
            new WorkoutDef { id="bieg_interwaly", name="Interwały 6 × 3 min", sport="run", blocks=new[] {
                Staly(10*60, 390), Interwal(6, 180, 300, 120, 420), Staly(5*60, 405) }},
            new WorkoutDef { id="bieg_tempo", name="Tempo 20 min", sport="run", blocks=new[] {
                Staly(10*60, 390), Staly(20*60, 320), Staly(5*60, 405) }},
            new WorkoutDef { id="bieg_progresja", name="Progresja 40 min", sport="run", blocks=new[] {
                Rampa(40*60, 405, 315) }},
            new WorkoutDef { id="bieg_dlugie", name="Długie wybieganie 60 min", sport="run", blocks=new[] {
                Staly(60*60, 380) }},
            new WorkoutDef { id="bieg_interwaly_1min", name="Interwały 10 × 1 min", sport="run", blocks=new[] {
                Staly(10*60, 390), Interwal(10, 60, 270, 60, 420), Staly(5*60, 405) }},
            new WorkoutDef { id="bieg_progowy", name="Bieg progowy 2 × 10 min", sport="run", blocks=new[] {
                Staly(10*60, 390), Interwal(2, 10*60, 315, 3*60, 420), Staly(5*60, 405) }},
            new WorkoutDef { id="bieg_przebiezki", name="Rozbieganie z przebieżkami", sport="run", blocks=new[] {
                Staly(20*60, 390), Interwal(6, 20, 240, 60, 420), Staly(5*60, 405) }},
        };

        // Dystans: czas odcinka podzielony przez srednie tempo odcinka (s/km)
        // (WorkoutMath.Flatten rozwija interwaly na odcinki).
        public static float DystansKm(WorkoutDef d)
        {
            // Seconds divided by seconds per km gives km, e.g. 1800 s at 390 s/km adds about 4.6
            // km.
            float sum = 0f;
            foreach (WorkoutStep s in WorkoutMath.Flatten(d))
            {
                // Free steps have no target pace, so they add no distance.
                if (s.free) continue;
                // Ramps use the mean of start and end pace: 405 and 315 give 360, so 2400 s adds
                // about 6.67 km.
                float v = (s.wA + s.wB) * 0.5f;
                // A mean of 30 s/km or less counts as no pace and is skipped, which also keeps
                // zero out of the divisor.
                if (v > 30f) sum += (s.t1 - s.t0) / v;
            }
            return sum;
        }

        // „8,9 KM": jedno miejsce dziesietne, przecinek.
        public static string FmtKm(float km) => km.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " KM";

        // ---- lista: wbudowane + serwer + wlasne tego konta -------------------
        public static event Action Changed;

        // Treningi z intervals.icu rozpoznawane po prefiksie id.
        private static bool ZIntervals(WorkoutDef d) => d != null && d.id != null && d.id.StartsWith("icub", StringComparison.Ordinal);

        public static bool JestWlasny(WorkoutDef d) => d != null && d.id != null && d.id.StartsWith(PrefiksWlasnych, StringComparison.Ordinal);
        /// <summary>
        /// zSerwera caches the server list; wlasne holds the own list, or the preview list while
        /// pokaz is set. Both stay null until Kopie runs.
        /// </summary>
        static List<WorkoutDef> zSerwera, wlasne;
        /// <summary>
        /// The account the caches were loaded for; -1 forces the next Kopie to reload.
        /// </summary>
        static int dlaKonta = -1;
        /// <summary>
        /// Set when an upload starts and cleared only when a POST for the same account succeeds; it
        /// is mirrored in PlayerPrefs, so it survives a restart.
        /// </summary>
        static bool zapisCzeka;
        /// <summary>
        /// Upload counter: only the reply to the latest upload clears wLocie and the pending flag,
        /// so a late older reply cannot mark newer edits as sent.
        /// </summary>
        static int wysylka;
        /// <summary>
        /// Keeps Pobierz from starting a retry while a POST is still in flight.
        /// </summary>
        static bool wLocie;
        static bool pokaz; // lista wlasnych zastapiona tymczasowo (PokazTymczasowo): kopii konta NIE ruszamy

        /// <summary>
        /// Read from PlayerPrefs on every access (0 when absent), so an account switch shows up at
        /// once in every key below.
        /// </summary>
        static int Konto { get => PlayerPrefs.GetInt("bramevel.userId", 0); }
        static string KluczKopii { get => "bramevel.u" + Konto + ".bieg.workouts"; }
        static string KluczWlasnych { get => "bramevel.u" + Konto + ".bieg.wlasne"; }
        static string KluczCzeka { get => "bramevel.u" + Konto + ".bieg.wlasne.czeka"; }

        static void Kopie()
        {
            // Reloads only after an account change or before the first load.
            if (dlaKonta == Konto && zSerwera != null && wlasne != null) return;
            dlaKonta = Konto;
            // A missing or unreadable stored value gives an empty list, never null.
            zSerwera = Wczytaj(PlayerPrefs.GetString(KluczKopii, "")) ?? new List<WorkoutDef>();
            wlasne = Wczytaj(PlayerPrefs.GetString(KluczWlasnych, "")) ?? new List<WorkoutDef>();
            zapisCzeka = PlayerPrefs.GetInt(KluczCzeka, 0) == 1;
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public static List<WorkoutDef> Wlasne() { Kopie(); return wlasne; }

        // Kolejnosc: z intervals.icu, potem wlasne, potem reszta listy z serwera
        // (albo wbudowane, gdy serwer nic nie dal).
        public static List<WorkoutDef> Lista()
        {
            Kopie();
            // A non-empty server list replaces the built-in workouts entirely.
            List<WorkoutDef> bazowa = zSerwera.Count > 0 ? zSerwera : Wbudowane();
            var w = new List<WorkoutDef>();
            foreach (WorkoutDef d in bazowa) if (ZIntervals(d)) w.Add(d);

            // Own workouts come from the local list rather than the server list, so unsent edits
            // still appear.
            w.AddRange(wlasne);

            // Own entries in the server list are skipped here because they were already added from
            // wlasne.
            foreach (WorkoutDef d in bazowa)
                if (!ZIntervals(d) && !JestWlasny(d)) w.Add(d);
            return w;
        }

        // ---- pobranie z serwera ---------------------------------------------
        public static void Pobierz(BridgeClient bridge)
        {
            if (bridge == null) return;
            // Captured before the request so the reply can be checked against the account active
            // when it arrives.
            int konto = Konto;
            bridge.SendWpApi("GET", "/ride/workouts?sport=run", null, (st, body) =>
            {
                if (st != 200)
                {
                    UnityEngine.Debug.Log("[treningi] lista biegowa z serwera: HTTP " + st + " (zostaje kopia albo wbudowane)");
                    return;
                }
                if (Konto != konto || pokaz) return;           // odpowiedz dla innego konta albo lista zastapiona (PokazTymczasowo)
                List<WorkoutDef> l = Wczytaj(body);
                // An empty or unreadable reply leaves the cache and built-ins in place.
                if (l == null || l.Count == 0) return;         // serwer nie ma listy — wbudowane zostaja
                Kopie();
                zSerwera = l;
                // The raw body is stored and parsed again by Kopie on a later load.
                PlayerPrefs.SetString(KluczKopii, body);
                // With no pending upload the server's own entries replace the local ones.
                // Otherwise the local edits win and are resent, unless a POST is already in
                // flight.
                if (!zapisCzeka)
                {
                    wlasne = l.FindAll(JestWlasny);
                    ZapiszLokalnie();
                }
                else if (!wLocie)
                    Wyslij(bridge, null);                      // zapis nie doszedl — sprobuj jeszcze raz
                PlayerPrefs.Save();
                int iCub = 0; foreach (WorkoutDef dd in l) { if (ZIntervals(dd)) iCub++; }
                UnityEngine.Debug.Log("[treningi] lista biegowa z serwera: " + l.Count + " (własne " + wlasne.Count + ", z intervals.icu " + iCub + ")");
                if (Changed != null) Changed();
            });
        }

        // ---- wlasne: zapis i usuniecie ---------------------------------------
        // wynik(ok, info) — info idzie do statusu; lokalnie zapisane juz sa, gdy wywolanie wraca.
        public static bool Zapisz(WorkoutDef def, BridgeClient bridge, Action<bool, string> wynik)
        {
            // Returns false without calling wynik for null input; the limit case below also calls
            // wynik.
            if (def == null) return false;
            Kopie();
            def = WorkoutMath.Clone(def);
            def.sport = "run";
            if (!JestWlasny(def)) def.id = PrefiksWlasnych + (string.IsNullOrEmpty(def.id) ? "t" : def.id);
            // An existing id is replaced in place, keeping its position; a new one goes to the
            // front.
            int i = wlasne.FindIndex(x => x.id == def.id);
            if (i < 0 && wlasne.Count >= MaxWlasnych)
            {
                if (wynik != null) wynik(false, "limit " + MaxWlasnych + " własnych treningów biegowych — usuń któryś, żeby dodać nowy");
                return false;
            }
            if (i >= 0) wlasne[i] = def; else wlasne.Insert(0, def);
            ZapiszLokalnie();
            if (Changed != null) Changed();
            // Returns true once saved locally; the server result arrives later through wynik.
            Wyslij(bridge, wynik);
            return true;
        }

        public static void Usun(string id, BridgeClient bridge, Action<bool, string> wynik)
        {
            Kopie();
            // An unknown id changes nothing, uploads nothing and does not call wynik.
            if (wlasne.RemoveAll(x => x.id == id) == 0) return;
            ZapiszLokalnie();
            if (Changed != null) Changed();
            Wyslij(bridge, wynik);
        }

        // ---- tymczasowe zastapienie listy wlasnych ----------------------------
        // Po wywolaniu ani ZapiszLokalnie, ani Wyslij nie ruszaja kopii konta.
        public static void PokazTymczasowo(List<WorkoutDef> l)
        {
            // Resetting dlaKonta makes Kopie reload the account's list from PlayerPrefs, which
            // discards the preview.
            if (l == null) dlaKonta = -1; // null konczy podglad: kopia konta wczytana od nowa
            Kopie();
            pokaz = l != null;
            wlasne = l ?? wlasne;
            if (Changed != null) Changed();
        }
        static void ZapiszLokalnie()
        {
            if (pokaz) return; // patrz PokazTymczasowo
            // Wrapped in the same shape as the server reply, so Wczytaj reads it back the same
            // way.
            PlayerPrefs.SetString(KluczWlasnych, "{\"ok\":true,\"sport\":\"run\",\"workouts\":" + TablicaJson(wlasne) + "}");
            PlayerPrefs.Save();
        }
        static string TablicaJson(List<WorkoutDef> l)
        {
            // The list is serialised inside a wrapper object; the array is then cut out from the
            // first '[' to the last ']', with "[]" when no such pair is found.
            string j = JsonUtility.ToJson(new WorkoutList { items = l.ToArray() });
            int a = j.IndexOf('['), b = j.LastIndexOf(']');
            return a < 0 || b <= a ? "[]" : j.Substring(a, b - a + 1);
        }

        // ---- wysylka -----------------------------------------------------------
        static void Wyslij(BridgeClient bridge, Action<bool, string> wynik)
        {
            // During a preview nothing is uploaded and the pending flag is left alone.
            if (pokaz) return;
            zapisCzeka = true;
            // The key is captured so the callback clears the flag of the account that started the
            // upload, even after a switch.
            string czeka = KluczCzeka;
            int nr = ++wysylka;
            PlayerPrefs.SetInt(czeka, 1);
            PlayerPrefs.Save();                               // najpierw — bez tego zmiana moglaby nie przetrwac wylaczenia
            // Without a bridge the pending flag stays set, so the next successful Pobierz resends.
            if (bridge == null)
            {
                if (wynik != null) wynik(false, "zapisano na tym urządzeniu — brak połączenia z serwerem");
                return;
            }
            wLocie = true;

            // Sends the whole own list each time.
            bridge.SendWpApi("POST", "/ride/workouts?sport=run", "{\"workouts\":" + TablicaJson(wlasne) + "}", (st, resp) =>
            {
                // Success needs both HTTP 200 and "ok":true in the body.
                bool ok = st == 200 && resp != null && resp.Contains("\"ok\":true");
                if (nr == wysylka) wLocie = false;
                // The in-memory flag is cleared only if the current account is still the one that
                // uploaded.
                if (ok && nr == wysylka) { PlayerPrefs.DeleteKey(czeka); PlayerPrefs.Save(); if (KluczCzeka == czeka) zapisCzeka = false; }
                UnityEngine.Debug.Log("[treningi] własne biegowe na konto: HTTP " + st + (ok ? " (" + wlasne.Count + ")" : ""));
                // Status 0 is reported as no connection.
                if (wynik != null) wynik(ok, ok ? "zapisano na koncie Ligi" : "zapisano na tym urządzeniu — " + (st == 0 ? "brak połączenia z serwerem" : "serwer: HTTP " + st));
            });
        }

        // ---- JSON -------------------------------------------------------------
        [Serializable] class ListaMsg { public bool ok; public string sport; public WorkoutDef[] workouts; }
        static List<WorkoutDef> Wczytaj(string json)
        {
            // Returns null for an empty string, unparsable JSON or a missing workouts array;
            // callers treat null as nothing received.
            if (string.IsNullOrEmpty(json)) return null;
            ListaMsg m = null; try { m = JsonUtility.FromJson<ListaMsg>(json); } catch (Exception) {}
            if (m == null || m.workouts == null) return null;
            var l = new List<WorkoutDef>();
            foreach (WorkoutDef d in m.workouts)
                if (d != null && d.blocks != null && d.blocks.Length > 0) { if (string.IsNullOrEmpty(d.sport)) d.sport = "run"; l.Add(d); }
            return l;
        }
    }
}
