/*
 * Polls the world server's HTTP status endpoint, pulls per-route head counts out of the JSON with
 * regular expressions, and keeps them in static state that any screen can read. Two polling paths
 * feed the same Parsuj: a coroutine on a RouteBrowser, started through Ensure, which repaints row
 * and collection-tile captions after each fetch, and the static Pilnuj, which a menu host calls
 * repeatedly and which throttles its own fetches. Wersja is bumped when the room contents change
 * or when freshness flips, so readers can tell when to redraw. Counts more than 60 seconds old
 * count as stale for Swieze and NaSwiezo.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace GarvoRia
{
    // Live-podpis pod opisem trasy. Co OdswiezS pyta serwer o /status, czyta
    // pole `rooms` (routeId -> liczba osob w pokoju) i dopisuje liczbe do
    // wierszy listy tras oraz do kafli kolekcji. Brak pola = brak dopisku.
    public class RoutePresence : MonoBehaviour
    {
        /// <summary>
        /// Seconds between polls, used both by the coroutine wait and by the Pilnuj throttle.
        /// </summary>
        public const float OdswiezS = 20f;

        // routeId -> liczba osob w pokoju.
        public static readonly System.Collections.Generic.Dictionary<string, int> Rooms =
            new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Sum of all counts from the last parse; it is reset to 0 on every parse, even when the
        /// body has no rooms field.
        /// </summary>
        public static int Razem;
        private RouteBrowser browser;
        private Coroutine loop;

        /// <summary>
        /// Can be called again safely: it reuses an existing component, rebinds browser and starts
        /// the loop only if none is running. On an inactive object, OnEnable starts the loop later
        /// because browser is then set.
        /// </summary>
        public static void Ensure(RouteBrowser br)
        {
            if (br == null) return;
            var p = br.GetComponent<RoutePresence>();
            if (p == null) p = br.gameObject.AddComponent<RoutePresence>();
            p.browser = br;
            // Petla startuje od razu, gdy obiekt jest juz aktywny.
            if (p.loop == null && p.isActiveAndEnabled) p.loop = p.StartCoroutine(p.Loop());
        }

        /// <summary>
        /// Captures the body of the rooms object up to the first closing brace, so only a flat
        /// object with no nested braces is captured whole.
        /// </summary>
        private static readonly Regex RxRooms = new Regex("\"rooms\"\\s*:\\s*\\{([^}]*)\\}", RegexOptions.Compiled);
        /// <summary>
        /// Matches each "key": digits pair; values that are not unsigned integer literals are not
        /// matched and are left out.
        /// </summary>
        private static readonly Regex RxPara = new Regex("\"([^\"]+)\"\\s*:\\s*(\\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Realtime milliseconds of the last successful parse; -1 means never, which keeps Swieze
        /// false.
        /// </summary>
        public static float OstatniOkMs = -1f;
        /// <summary>
        /// unscaledTime before which Pilnuj starts no new fetch; it is static, so it is shared by
        /// all hosts.
        /// </summary>
        private static float nastepnyOdczyt = -1f;
        /// <summary>
        /// Freshness seen at the previous Pilnuj call, kept so that changes can be detected.
        /// </summary>
        private static bool bylySwieze;
        public static int Wersja;
        /// <summary>
        /// When set, Pilnuj still tracks freshness but starts no fetch.
        /// </summary>
        public static bool BezOdczytu;

        public static string StatusUrl()
        {
            string ws = PlayerPrefs.GetString("bramevel.worldUrl", "");
            if (string.IsNullOrEmpty(ws)) ws = "wss://ride.world-server.example/ws";
            string http = ws.StartsWith("wss://") ? "https://" + ws.Substring(6)
                       : ws.StartsWith("ws://") ? "http://" + ws.Substring(5) : ws;
            int q = http.IndexOf('?'); if (q >= 0) http = http.Substring(0, q);
            int slash = http.IndexOf('/', http.IndexOf("//") + 2);
            return (slash >= 0 ? http.Substring(0, slash) : http) + "/status";
        }

        // "{n} osob(a|y) na trasie" z poprawna polska odmiana
        // (1 osoba; 2-4 osoby; 0 i 5+ osob). Liczba 11-14 zawsze "osob".
        public static string Dopisek(int n)
        {
            // Zero or negative counts give an empty string, which callers treat as "hide the
            // caption".
            if (n <= 0) return "";
            // Traces: 23 has last digit 3 and last two digits 23, so it gives osoby; 13 has last
            // two digits 13, so it gives osób; 21 gives osób because only n == 1 exactly takes
            // osoba.
            int ostatnie = n % 10, dwa = n % 100;
            string slowo = n == 1 ? "osoba"
                : (ostatnie >= 2 && ostatnie <= 4 && (dwa < 12 || dwa > 14)) ? "osoby" : "osób";
            return n + " " + slowo + " na trasie";
        }

        // Liczba aktualnie na trasie (po routeId).
        public static int Na(string routeId)
        {
            if (string.IsNullOrEmpty(routeId)) return 0;
            int n;
            // Parsuj stores keys lowercased, so the lookup lowercases too, which makes route ids
            // case-insensitive.
            return Rooms.TryGetValue(routeId.ToLowerInvariant(), out n) ? n : 0;
        }

        /// <summary>
        /// Restarts only once Ensure has bound a browser; without one Maluj would have nothing to
        /// paint.
        /// </summary>
        private void OnEnable() { if (loop == null && browser != null) loop = StartCoroutine(Loop()); }
        /// <summary>
        /// Clearing loop lets a later OnEnable or Ensure start a fresh coroutine.
        /// </summary>
        private void OnDisable() { if (loop != null) { StopCoroutine(loop); loop = null; } }

        private IEnumerator Loop()
        {
            while (true)
            {
                // Waits for the fetch to finish or fail before painting. After a failure the
                // previous counts stay and are repainted.
                yield return Pobierz();
                Maluj();
                // Realtime wait, so polling continues while timeScale is 0.
                yield return new WaitForSecondsRealtime(OdswiezS);
            }
        }

        private IEnumerator Pobierz()
        {
            using (var req = UnityWebRequest.Get(StatusUrl()))
            {
                req.timeout = 6;
                yield return req.SendWebRequest();
                // On failure nothing is parsed, so Rooms, Razem and OstatniOkMs keep their old
                // values until they go stale.
                if (req.result != UnityWebRequest.Result.Success) yield break;
                Parsuj(req.downloadHandler.text);
            }
        }

        // Czysta logika (bez MonoBehaviour).
        public static bool Parsuj(string json)
        {
            // An empty body returns false and leaves all state untouched.
            if (string.IsNullOrEmpty(json)) return false;
            var mRooms = RxRooms.Match(json);
            // The signature is taken before clearing so that a real change can be detected
            // afterwards.
            var staraSuma = Podpis();
            // Any non-empty body replaces every count. If rooms is missing, Rooms ends empty and
            // the parse still counts as a success that refreshes OstatniOkMs.
            Rooms.Clear();
            Razem = 0;
            if (mRooms.Success)
            {
                foreach (Match mPara in RxPara.Matches(mRooms.Groups[1].Value))
                {
                    // A digit string beyond the int range makes int.Parse throw an
                    // OverflowException.
                    int n = int.Parse(mPara.Groups[2].Value);
                    // For a repeated key, or keys that differ only in case, Rooms keeps the last
                    // value while Razem adds each occurrence.
                    Rooms[mPara.Groups[1].Value.ToLowerInvariant()] = n;
                    Razem += n;
                }
            }
            OstatniOkMs = Time.realtimeSinceStartup * 1000f;
            // Wersja moves only when the sorted contents differ, not on every poll.
            if (Podpis() != staraSuma) Wersja++;
            return true;
        }

        public static bool Swieze
        {
            get { return OstatniOkMs >= 0f && Time.realtimeSinceStartup * 1000f - OstatniOkMs < 60000f; }
        }

        public static int NaSwiezo(string routeId)
        {
            // Returns 0 once the data is over a minute old, so stale counts read as nobody
            // present.
            return Swieze ? Na(routeId) : 0;
        }

        // Podbija `Wersja`, gdy odpowiedz wygasla lub znow jest swieza, i co OdswiezS
        // odpytuje serwer z podanego hosta.
        public static void Pilnuj(MonoBehaviour host)
        {
            bool swieze = Swieze;
            // Bumps Wersja on every fresh/stale transition, so views that use NaSwiezo redraw when
            // the data expires.
            if (swieze != bylySwieze) { bylySwieze = swieze; Wersja++; }
            if (BezOdczytu || host == null || !host.isActiveAndEnabled || Time.unscaledTime < nastepnyOdczyt)
                return;
            // The next slot is set before the request starts, so a slow or failing request is not
            // launched again every frame.
            nastepnyOdczyt = Time.unscaledTime + OdswiezS;
            // The coroutine runs on the host, so disabling the host stops an in-flight fetch.
            host.StartCoroutine(PobierzDlaMenu());
        }

        // Ladowanie `rooms` poza ekranem katalogu.
        private static IEnumerator PobierzDlaMenu()
        {
            using (var req = UnityWebRequest.Get(StatusUrl()))
            {
                req.timeout = 6;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                Parsuj(req.downloadHandler.text);
            }
        }

        private static string Podpis()
        {
            if (Rooms.Count == 0) return "";
            var keys = new List<string>(Rooms.Count);
            foreach (var kv in Rooms) keys.Add(kv.Key + "=" + kv.Value);
            // An ordinal sort makes the signature independent of dictionary order, e.g. {b=1, a=2}
            // gives "a=2,b=1".
            keys.Sort(System.StringComparer.Ordinal);
            return string.Join(",", keys);
        }

        public void Maluj()
        {
            if (browser == null || browser.catalog == null || browser.catalog.entries == null) return;
            MalujKafle();
            // Rows and rowEntries are paired by position; each rowEntries value is an index into
            // catalog.entries and is bounds-checked below.
            for (int r = 0; r < browser.rowBgs.Count && r < browser.rowEntries.Count; r++)
            {
                var bg = browser.rowBgs[r];
                if (bg == null) continue;
                var row = bg.transform;
                int idx = browser.rowEntries[r];
                if (idx < 0 || idx >= browser.catalog.entries.Length) continue;
                string dop = Dopisek(Na(browser.catalog.entries[idx].routeId));
                // "Osoby" = kopia "Info", wyrownana do prawego gornego rogu wiersza.
                var tOs = row.Find("Osoby");
                TMP_Text txt = tOs != null ? tOs.GetComponent<TMP_Text>() : null;
                if (txt == null)
                {
                    var tInfo = row.Find("Info");
                    if (tInfo == null) continue;
                    // Cloning Info gives the caption Info's font and styling, and it is then
                    // re-anchored to the top-right. A clone without TMP_Text is destroyed and the
                    // row is skipped.
                    var go = Object.Instantiate(tInfo.gameObject, row);
                    go.name = "Osoby";
                    txt = go.GetComponent<TMP_Text>();
                    if (txt == null) { Object.Destroy(go); continue; }
                    var rt = go.GetComponent<RectTransform>();
                    rt.pivot = new Vector2(1, 1);
                    rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
                    rt.anchoredPosition = new Vector2(-14, -9);
                    rt.sizeDelta = new Vector2(200, 24);
                    txt.alignment = TextAlignmentOptions.Right;
                    txt.color = new Color(0.776f, 0.949f, 0.059f, 1f);
                    txt.fontSize = 13f; txt.enableWordWrapping = false; txt.overflowMode = TextOverflowModes.Overflow;
                }
                bool pokaz = dop.Length > 0;
                // Text and active state are written only when they differ from the current ones.
                if (txt.text != dop) txt.text = dop;
                if (txt.gameObject.activeSelf != pokaz) txt.gameObject.SetActive(pokaz);

                // Tytul nie moze wjechac pod dopisek "Osoby".
                var tNaz = row.Find("Nazwa");
                TMP_Text tit = tNaz != null ? tNaz.GetComponent<TMP_Text>() : null;
                if (tit != null)
                {
                    // Rows narrower than 100 px, e.g. before layout has run, fall back to 348 px.
                    float wiersz = bg.rectTransform.rect.width;
                    if (wiersz < 100f) wiersz = 348f;
                    float niedostepna = wiersz - 32f;
                    // Example: a 348 px row with a 110 px caption gives a title width of 348 - 32
                    // - 122 = 194 px.
                    if (pokaz) niedostepna -= txt.GetPreferredValues(dop).x + 12f;
                    var rtT = tit.rectTransform;
                    // The half-pixel tolerance stops the width being reassigned on every repaint.
                    if (Mathf.Abs(rtT.sizeDelta.x - niedostepna) > 0.5f)
                        rtT.sizeDelta = new Vector2(niedostepna, rtT.sizeDelta.y);
                }
            }
        }

        // "Na trasie" przy kolekcji: suma osob z rooms po jej trasach.
        private void MalujKafle()
        {
            if (browser.cyclesRow == null) return;
            var cycles = browser.catalog.Cycles();

            foreach (Transform child in browser.cyclesRow)
            {
                var rc = child.GetComponent<RouteClick>();
                // Only tiles that carry a RouteClick marked as a cycle, with an index valid in
                // Cycles(), get a caption.
                if (rc == null || !rc.isCycle || rc.index < 0 || rc.index >= cycles.Count) continue;

                int suma = 0;
                foreach (var positions in browser.catalog.InCycle(cycles[rc.index]))
                    if (positions != null) suma += Na(positions.routeId);

                // Uppercasing keeps an empty string empty, so a zero sum still hides the caption.
                string dop = Dopisek(suma).ToUpperInvariant();

                // "Osoby" = kopia "Info" kafla, przesunieta o 26 px w dol.
                var tOs = child.Find("Osoby");
                TMP_Text txt = tOs != null ? tOs.GetComponent<TMP_Text>() : null;
                if (txt == null)
                {
                    var tTeren = child.Find("Info");
                    if (tTeren == null) continue;
                    var go = Object.Instantiate(tTeren.gameObject, child);
                    go.name = "Osoby";
                    txt = go.GetComponent<TMP_Text>();
                    if (txt == null) { Object.Destroy(go); continue; }
                    var rt = go.GetComponent<RectTransform>();
                    var src = tTeren.GetComponent<RectTransform>();
                    rt.anchorMin = rt.anchorMax = src.anchorMin;
                    rt.pivot = src.pivot;
                    rt.anchoredPosition = src.anchoredPosition + new Vector2(0f, -26f);
                    // 120 px wider than Info, with wrapping off, so the longer caption overflows
                    // on one line.
                    rt.sizeDelta = new Vector2(src.sizeDelta.x + 120f, src.sizeDelta.y);
                    txt.color = new Color(0.776f, 0.949f, 0.059f, 1f);
                    txt.enableWordWrapping = false; txt.overflowMode = TextOverflowModes.Overflow;
                }
                bool pokaz = dop.Length > 0;
                if (txt.text != dop) txt.text = dop;
                if (txt.gameObject.activeSelf != pokaz) txt.gameObject.SetActive(pokaz);
            }
        }
    }

}
