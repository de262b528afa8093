/*
 * Shows a Profile card for linking an intervals.icu account and keeps it in step with the server's
 * status. Ensure attaches the component to a host, Build clones a template card once into the
 * static Card, and Refresh asks the status endpoint. Apply stores the answer in st and shows or
 * hides the card, and ApplyLabels turns st and the waiting and compact flags into status text and
 * a button. A click posts to the link endpoint and opens the returned page through BramevelSafari;
 * for a new connection it also polls Refresh every 3 seconds until the account reports connected
 * or five minutes pass. LateUpdate re-lays the card's insides when its size changes, switching
 * between a side-by-side row and a stacked column.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// Połączenie z intervals.icu — jazdy wysyłają się same.
    ///
    /// Karta Profilu składana z kopii szablonu; ProfileScreen.RelayoutCards układa ją wśród kart.
    ///
    /// Stan czerpiemy z `/ride/intervals/status`. Gra pyta o niego po wejściu na Profil, po powrocie z Safari,
    /// po powrocie do aplikacji i co kilka sekund, póki trwa łączenie konta.
    public class IntervalsIcuTile : MonoBehaviour
    {
        public static int DebugShot; // 0 off · 1 brak połączenia · 2 połączono
        public const string CardName = "CardIntervals";

        public const float DeskW = 520f, DeskH = 212f, MinStackH = 144f;
        public const float RowMinW = 560f;
        public const float RowH = 132f;

        /// <summary>
        /// Static, so once one card exists, later Ensure calls and other instances reuse it instead
        /// of cloning again.
        /// </summary>
        public static RectTransform Card { get; private set; }
        public static bool CardVisible => Card != null && Card.gameObject.activeSelf;

        /// <summary>
        /// Uses the same threshold as LayoutInside: a width of 560 or more gets the one-row height
        /// 132, and anything narrower gets the stacked height 188, so a width of 500 gives 188.
        /// </summary>
        public static float HeightFor(float w) => w >= RowMinW ? RowH : 188f;

        // ---------------------------------------------------------------- serwis / DTO
        const string StatusPath = "/ride/intervals/status";
        const string LinkPath = "/ride/intervals/link";
        const string UrlPrefix = "https://league-portal.example/";

        /// <summary>
        /// Parsed with JsonUtility, so field names must match the JSON keys exactly, including the
        /// snake_case auto flags; keys the server leaves out stay false or null.
        /// </summary>
        [Serializable] class StatusMsg
        {
            public bool ok;
            public bool allowed;       // serwer daje dostęp do karty
            public bool ready;         // połączenie jest już dostępne
            public bool connected;     // konto połączone
            public bool lost;          // kiedyś połączone, dostęp cofnięty
            public string athlete;
            public bool auto_rides;
            public bool auto_workouts;
        }
        /// <summary>
        /// Reply to the link POST; only ok and url are checked before a page is opened.
        /// </summary>
        [Serializable] class LinkMsg
        {
            public bool ok;
            public string url;
            public string code;
            public string message;
        }

        BridgeClient bridge;

        // Widok
        RectTransform statusRt, btnRt;
        TMP_Text statusT, btnLbl;
        Button btn;

        /// <summary>
        /// st is the last accepted status, and null means the card is hidden. asking blocks
        /// overlapping GETs. waiting is true from opening the connect page until the account shows
        /// as connected. pollCo holds the running poll so it can be stopped.
        /// </summary>
        StatusMsg st;
        bool asking, waiting;
        Coroutine pollCo;
        /// <summary>
        /// Set by LayoutInside from the status box height and read by ApplyLabels to pick the short
        /// texts.
        /// </summary>
        bool compact; // jeden wiersz zamiast dwóch

        static bool Phone => UiCzytelnosc.Phone;
        static float BtnH => Phone ? 44f : 48f;

        // ---------------------------------------------------------------- budowa
        /// Składa się sama z szablonu (kopia karty — ten sam panel i pasek nagłówka). ProfileScreen
        /// woła raz po rozbudowaniu Content; potem to bieżący stan serwera decyduje, czy karta jest widoczna.
        public static IntervalsIcuTile Ensure(RectTransform host, RectTransform template, BridgeClient bridge)
        {
            // A null host yields null and nothing is built.
            if (host == null) return null;
            var tile = host.GetComponent<IntervalsIcuTile>();
            // Reuses a component already on the host, so repeated calls don't stack components,
            // but the bridge is replaced each time.
            if (tile == null) tile = host.gameObject.AddComponent<IntervalsIcuTile>();
            tile.bridge = bridge;
            // Build must come before Refresh, because Apply only stores st and skips all
            // visibility and label work while Card is null.
            tile.Build(template);
            tile.Refresh();
            return tile;
        }

        void Build(RectTransform template)
        {
            if (Card != null || template == null) return;
            // Cloned into the template's own parent so it sits among the other cards, keeping its
            // local layout values.
            var go = Instantiate(template.gameObject, template.parent, false);
            go.name = CardName;
            go.SetActive(false); // pierwszy odczyt stanu włączy kartę tylko gdy serwer ją przyzwoli

            // Zdejmij z kopii wszystko poza blaszką i paskiem nagłówka.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var ch = go.transform.GetChild(i);
                // Walks the children backwards so destroying one doesn't shift the indices still
                // to visit; children are kept only by the names Bg, Head and HeadMark.
                if (ch.name != "Bg" && ch.name != "Head" && ch.name != "HeadMark") Destroy(ch.gameObject);
            }
            Card = (RectTransform)go.transform;
            // Top-left anchor and pivot, like the status text below, so every offset is measured
            // down and right from the card's top-left corner.
            Card.anchorMin = Card.anchorMax = Card.pivot = new Vector2(0, 1);
            var head = Card.Find("Head")?.GetComponent<TMP_Text>();
            if (head != null) head.text = "INTERVALS.ICU";

            // Status — do dwóch wierszy.
            statusT = EventUi.Text(Card, "IcuStatus", "", Phone ? 16f : 15f, HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.Ellipsis(statusT);
            statusT.lineSpacing = 4f;
            statusRt = statusT.rectTransform;
            statusRt.anchorMin = statusRt.anchorMax = statusRt.pivot = new Vector2(0, 1);
            UiCzytelnosc.SkipBoost(statusT);

            // Przycisk — UPPERCASE, większa czcionka na telefonie.
            btn = EventUi.Button(Card, "BtnIcu", "POŁĄCZ", EventUi.BtnStyle.Primary, OnClick, out btnLbl,
                fs: Phone ? 18f : 17f, padPx: 12f);
            btnRt = (RectTransform)btn.transform;
            UiCzytelnosc.SkipBoost(btnLbl);

            // force skips the size check, so both new children are placed right after creation.
            LayoutInside(force: true);
        }

        // ---------------------------------------------------------------- stan
        void OnEnable()
        {
            // Subscribed while enabled and removed in OnDisable, so a disabled tile doesn't
            // refresh when the browser closes.
            BramevelSafari.Dismissed += OnSafariDismissed;
            if (Card != null) Refresh();
        }
        void OnDisable()
        {
            BramevelSafari.Dismissed -= OnSafariDismissed;
            // Disabling stops the poll and clears waiting, so a later enable starts from the
            // plain, not-waiting texts.
            StopPoll();
            waiting = false;
        }
        void OnApplicationFocus(bool focus)
        {
            // Wróciliśmy do gry — sprawdź, czy intervals.icu nie powiedział „tak", póki nas nie było.
            if (focus && isActiveAndEnabled && Card != null) Refresh();
        }
        void OnSafariDismissed() { if (isActiveAndEnabled) Refresh(); }

        public void Refresh()
        {
            if (DebugShot > 0)
            {
                // Applies a fixed status with code 200 and sends no request; DebugShot 2 shows the
                // connected state and 1 the unconnected one.
                Apply(new StatusMsg { ok = true, allowed = true, ready = true,
                    connected = DebugShot == 2, athlete = DebugShot == 2 ? "Jan Kowalski" : "",
                    auto_rides = true, auto_workouts = true }, 200);
                return;
            }
            // Only one GET runs at a time; a Refresh arriving while one is pending is dropped, not
            // queued.
            if (bridge == null || asking) return; // odczyt już trwa
            asking = true;
            bridge.SendWpApi("GET", StatusPath, null, (code, body) =>
            {
                asking = false;
                StatusMsg m = null;
                // Only a 200 is parsed, and JSON that fails to parse counts the same as no answer.
                if (code == 200)
                    try { m = JsonUtility.FromJson<StatusMsg>(body); } catch (Exception) { m = null; }
                // A reply that isn't ok or doesn't allow the card becomes null, which hides the
                // card in Apply.
                Apply(m != null && m.ok && m.allowed ? m : null, code);
            });
        }

        void Apply(StatusMsg m, int code)
        {
            // Serwer nie odpowiedział, ale mieliśmy ważną prawdę — przez chwilę ją trzymaj.
            if (m == null && st != null) { if (code == 0 || code >= 500) return; }

            // was records whether a status was held before this call, and it drives the one-off
            // log lines.
            bool was = st != null;
            st = m;
            if (Card == null) return;

            if (Card.gameObject.activeSelf != (st != null))
            {
                Card.gameObject.SetActive(st != null);
                // Resetting lastSize makes the next LateUpdate lay the card out again even if its
                // size didn't change.
                lastSize = new Vector2(-1, -1);
                OnVisibilityChanged();
            }

            if (st == null)
            {
                // Hiding the card also ends any connect wait and its poll.
                StopPoll();
                waiting = false;
                if (was) Debug.Log($"[icu] karta schowana (HTTP {code})");
                return;
            }
            if (!was) Debug.Log($"[icu] karta: ready={st.ready} connected={st.connected}{(st.lost ? " lost" : "")}");

            // The browser is closed only in the connect flow. A status read while the user manages
            // an existing link leaves the page open.
            if (st.connected && waiting)
            {
                // Połączono — zamknij Safari.
                waiting = false;
                StopPoll();
                BramevelSafari.Close();
                Debug.Log($"[icu] połączono z intervals.icu: {st.athlete}");
            }
            ApplyLabels();
        }

        /// ProfileScreen czyta wysokość karty w swoim składaniu rzędów.
        static void OnVisibilityChanged()
        {
            // Found by search on each visibility flip, because the card keeps no reference to the
            // screen.
            var p = FindFirstObjectByType<ProfileScreen>();
            if (p != null) p.RelayoutCards();
        }

        void ApplyLabels()
        {
            // Does nothing while no status is held or before Build has made the button.
            if (st == null || btnLbl == null) return;

            if (st.connected)
            {
                string who = string.IsNullOrEmpty(st.athlete) ? "Twoje konto" : st.athlete;
                Jezyk.Chron(st.athlete);   // the athlete's name stays whole in English beside "Połączono:"
                // The discipline flag swaps rides for runs in every text below.
                bool run = DyscyplinaGry.Bieganie;
                // Three cases: both auto flags on; only auto_rides on; anything else, including
                // only auto_workouts, reports automatic sending as off.
                string sync = st.auto_rides && st.auto_workouts
                    ? (run ? "Biegi" : "Jazdy") + " wysyłamy same, treningi z najbliższych 7 dni są w TRENINGACH."
                    : st.auto_rides ? (run ? "Biegi wysyłamy same." : "Jazdy wysyłamy same.")
                    : run ? "Automatyczna wysyłka biegów jest wyłączona." : "Automatyczna wysyłka jazd jest wyłączona.";
                // Compact mode drops the sync sentence and keeps only the name.
                SetStatus(compact ? $"Połączono: <b>{who}</b>" :
                    $"Połączono: <b>{who}</b>. {sync}");
                SetBtn("ZARZĄDZAJ", EventUi.BtnStyle.Ghost, true);
            }
            else if (!st.ready)
            {
                // Reached only when not connected, so a connected account is shown even when ready
                // is false; here the button is turned off.
                SetStatus(compact ? "Połączenie już wkrótce." :
                    "Połączenie z intervals.icu będzie dostępne wkrótce.");
                SetBtn("WKRÓTCE", EventUi.BtnStyle.Ghost, false);
            }
            else if (waiting)
            {
                SetStatus(compact ? "Potwierdź na stronie i wróć do gry." :
                    "Potwierdź połączenie na stronie intervals.icu i wróć do gry.");
                // Stays clickable while waiting, so another tap requests a fresh link and restarts
                // the poll.
                SetBtn("CZEKAM…", EventUi.BtnStyle.Ghost, true);
            }
            else
            {
                // lost is checked first, then the discipline, and compact picks the short variant
                // inside each branch.
                SetStatus(st.lost ? compact ? "Dostęp cofnięty, połącz ponownie." :
                    "intervals.icu cofnęło dostęp. Połącz konto jeszcze raz." :
                    DyscyplinaGry.Bieganie ? compact ? "Biegi i treningi same w intervals.icu." :
                    "Połącz konto, a biegi same trafią do intervals.icu, a treningi dnia do TRENINGÓW." :
                    compact ? "Jazdy i treningi same w intervals.icu." :
                    "Połącz konto, a jazdy same trafią do intervals.icu, a treningi dnia do TRENINGÓW.");
                SetBtn(st.lost ? "POŁĄCZ PONOWNIE" : "POŁĄCZ", EventUi.BtnStyle.Primary, true);
            }
        }

        void SetStatus(string s) { if (statusT != null) statusT.text = s; }
        void SetBtn(string label, EventUi.BtnStyle style, bool on)
        {
            if (btnLbl != null) btnLbl.text = label;
            EventUi.Restyle(btn, style, on);
        }

        // ---------------------------------------------------------------- akcja
        void OnClick()
        {
            // Ignored in debug shots, without a bridge, or before any status has arrived.
            if (DebugShot > 0 || bridge == null || st == null) return;
            if (!st.ready && !st.connected) return; // połączenie jeszcze niedostępne

            // Decided before the request, so the callback knows whether to start waiting once the
            // page opens.
            bool connect = !st.connected; // inaczej otwieramy na zarządzanie połączeniem
            // The button is switched off while the link request is in flight, which blocks double
            // posts.
            SetBtn("OTWIERAM…", EventUi.BtnStyle.Ghost, false);
            bridge.SendWpApi("POST", LinkPath, "{}", (code, body) =>
            {
                LinkMsg m = null;
                if (code == 200)
                    try { m = JsonUtility.FromJson<LinkMsg>(body); } catch (Exception) { m = null; }
                // Only a 200 reply that parses, has ok set and has a url starting with UrlPrefix
                // (compared ordinally) opens a page; anything else shows the retry texts.
                if (m == null || !m.ok || string.IsNullOrEmpty(m.url) || !m.url.StartsWith(UrlPrefix, StringComparison.Ordinal))
                {
                    // The body is cut to 160 characters for the log.
                    Debug.LogWarning($"[icu] link: HTTP {code} {(body != null && body.Length > 160 ? body.Substring(0, 160) : body)}");
                    SetStatus("Nie udało się otworzyć strony intervals.icu. Spróbuj jeszcze raz.");
                    SetBtn("SPRÓBUJ PONOWNIE", EventUi.BtnStyle.Primary, true);
                    return;
                }
                Debug.Log($"[icu] otwieram stronę intervals.icu ({(connect ? "połączenie" : "zarządzanie")})");
                BramevelSafari.Open(m.url);

                // Only a new connection waits and polls; managing an existing link just opens the
                // page.
                if (connect)
                {
                    waiting = true;
                    StartPoll();
                }
                // Replaces the temporary OTWIERAM… label with the waiting texts, or with the
                // connected ones again.
                ApplyLabels();
            });
        }

        // Sportowiec potwierdza w Safari — dopytujemy co kilka sekund przez pięć minut.
        void StartPoll() { StopPoll(); pollCo = StartCoroutine(CoPoll()); }
        /// <summary>
        /// Can be called with no poll running.
        /// </summary>
        void StopPoll()
        {
            if (pollCo == null) return;
            StopCoroutine(pollCo);
            pollCo = null;
        }
        IEnumerator CoPoll()
        {
            // Unscaled time, so a paused or slowed game doesn't stretch the 300-second window;
            // with a 3-second wait that is about 100 refreshes at most.
            float until = Time.unscaledTime + 300f;
            while (waiting && Time.unscaledTime < until)
            {
                yield return new WaitForSecondsRealtime(3f);
                // A tick during a pending GET does nothing, and once the account is connected
                // Apply clears waiting and stops this coroutine.
                Refresh();
            }
            // Reached when time runs out or waiting was cleared elsewhere; on a timeout the labels
            // fall back to the connect texts.
            pollCo = null;
            if (waiting) { waiting = false; ApplyLabels(); }
        }

        // ---------------------------------------------------------------- wnętrze
        Vector2 lastSize = new Vector2(-1, -1);
        /// <summary>
        /// Runs every frame, but LayoutInside returns early unless the card's size has changed.
        /// </summary>
        void LateUpdate() => LayoutInside(force: false);

        void LayoutInside(bool force)
        {
            if (Card == null || statusRt == null || btnRt == null) return;
            Vector2 sz = Card.rect.size;
            if (!force && sz == lastSize) return;
            lastSize = sz;

            // Wąska kolumna — przycisk pod statusem.
            float w = sz.x, h = sz.y, pad = 24f, gap = 16f, top = 56f, btnH = BtnH;
            // Uses the same 560 threshold as HeightFor, so the layout and the reported height
            // agree.
            bool row = w >= RowMinW;

            float btnW;
            if (row)
            {
                // With w 600 and h 132, the button is 240 wide at the top right, and the status
                // box is 600-48-240-16 = 296 wide and max(24, 132-56-24+4) = 56 tall, so the texts
                // aren't compact.
                btnW = 240f;
                btnRt.anchorMin = btnRt.anchorMax = btnRt.pivot = new Vector2(1, 1);
                btnRt.anchoredPosition = new Vector2(-pad, -52f);
                btnRt.sizeDelta = new Vector2(btnW, btnH);

                statusRt.anchoredPosition = new Vector2(pad, -top);
                statusRt.sizeDelta = new Vector2(w - pad * 2 - btnW - gap, Mathf.Max(pad, h - top - pad + 4));
            }
            else
            {
                // On a phone with w 400 and h 188, the button is min(352, 320) = 320 wide at the
                // bottom-left, 16 up, and the status box is 352 wide and max(22,
                // 188-56-4-16-44-10) = 58 tall.
                btnW = Mathf.Min(w - pad * 2, 320f);
                btnRt.anchorMin = btnRt.anchorMax = btnRt.pivot = new Vector2(0, 0);
                btnRt.anchoredPosition = new Vector2(pad, gap);
                btnRt.sizeDelta = new Vector2(btnW, btnH);

                statusRt.anchoredPosition = new Vector2(pad, -52f);
                statusRt.sizeDelta = new Vector2(w - pad * 2, Mathf.Max(22f, h - top - 4 - gap - btnH - 10));
            }

            // Mało miejsca na status — krótszy tekst.
            bool compactNow = statusRt.sizeDelta.y < 42f;
            if (compactNow != compact) { compact = compactNow; ApplyLabels(); }
        }
    }
}
