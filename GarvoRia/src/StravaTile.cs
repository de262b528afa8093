/*
 * Builds and drives the Strava card on the profile's connected-services screen. Ensure attaches
 * the component to a host, clones the card once from a template into the static Card, then calls
 * Refresh, which asks the bridge for the status; Apply stores that status, shows or hides the
 * card, asks ProfileScreen to relayout, and ApplyLabels picks the text and button for it. A click
 * requests a link from the bridge, opens it with BramevelSafari and, when connecting, starts a
 * coroutine that calls Refresh every few seconds until the status reports connected or time runs
 * out. Refresh also runs on regaining focus and when the browser is dismissed, and LateUpdate
 * relays out the inside whenever the card's size changes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Karta "STRAVA" na ekranie połączonych usług profilu. Podpina się do gotowego
    /// slotu plat-cardtpl (ProfileScreen.RelayoutCards ustawia pozycję od wysokości)
    /// i sam dorabia wszystko, co wewnątrz.
    ///
    /// Klik otwiera stronę połączenia w zamykanym Safari i odpytuje status co kilka sekund.
    /// Po zamknięciu Safari (sukces i wycofanie dają tak samo) widok odświeża się sam.
    /// </summary>
    public class StravaTile : MonoBehaviour
    {
        /// <summary>
        /// When above zero, Refresh skips the bridge and applies a made-up allowed, ready status,
        /// and OnClick ignores clicks; the value 2 shows the connected state, any other positive
        /// value the not-connected one.
        /// </summary>
        public static int DebugShot;

        /// <summary>
        /// JsonUtility fills these fields by name, so they must match the keys of the status
        /// response.
        /// </summary>
        [System.Serializable]
        private class StatusMsg
        {
            public bool ok;
            public bool allowed;
            public bool ready;
            public bool connected;
            public string athlete;
            public bool auto;
        }

        /// <summary>
        /// Only ok and url are read by the shown code; the link is rejected unless ok is true and
        /// url is non-empty with the expected prefix.
        /// </summary>
        [System.Serializable]
        private class LinkMsg
        {
            public bool ok;
            public string url;
            public string code;
            public string message;
        }

        private const string StatusPath = "/ride/strava/status";
        private const string LinkPath = "/ride/strava/link";
        /// <summary>
        /// A returned link is opened only if it starts with this prefix, compared ordinally, so a
        /// link pointing anywhere else ends in the retry state.
        /// </summary>
        private const string UrlPrefix = "https://tri-portal.example/ride-strava/";

        public const string CardName = "CardStrava";
        public const float DeskW = 520f;
        public const float DeskH = 212f;

        public const float MinStackH = 144f;

        /// <summary>Od tej szerokości przycisk stoi obok statusu.</summary>
        public const float RowMinW = 560f;
        /// <summary>
        /// Not read by the shown code.
        /// </summary>
        public const float RowH = 132f;

        private static bool Phone => UiCzytelnosc.Phone;
        /// <summary>
        /// Phone layouts get a 44-unit button, others 48; LayoutInside reads it on each relayout,
        /// so a change is picked up the next time the card's size changes.
        /// </summary>
        private static float BtnH => Phone ? 44f : 48f;

        /// <summary>
        /// Layout constants for LayoutInside: side padding, top offset below the title, spacing,
        /// and the poll period in seconds.
        /// </summary>
        private const float Pad = 24f;
        private const float Top = 56f;
        private const float Gap = 16f;
        private const float PollSec = 3f;

        /// <summary>Połączenie otwiera Safari, gra ląduje w tle; tyle czekamy na odpowiedź.</summary>
        private const float PollMaxSec = 300f;

        /// <summary>
        /// Set on every Ensure call; while null, Refresh and OnClick do nothing.
        /// </summary>
        private BridgeClient bridge;

        /// <summary>Kafel klonowany z plat-cardtpl; szablon zostaje nietknięty.</summary>
        public static RectTransform Card { get; private set; }

        public static bool CardVisible => Card != null && Card.gameObject.activeSelf;

        /// <summary>
        /// The card takes the same height as the intervals tile for a given width.
        /// </summary>
        public static float HeightFor(float w) => IntervalsIcuTile.HeightFor(w);

        private RectTransform statusRt;
        private RectTransform btnRt;

        /// <summary>
        /// Safe to call repeatedly: the component is reused if already on the host, Build does
        /// nothing once Card exists, and each call refreshes the status.
        /// </summary>
        public static StravaTile Ensure(RectTransform host, RectTransform template, BridgeClient bridge)
        {
            if (host == null) return null;
            var tile = host.GetComponent<StravaTile>();
            if (tile == null) tile = host.gameObject.AddComponent<StravaTile>();
            tile.bridge = bridge;
            tile.Build(template);
            tile.Refresh();
            return tile;
        }

        private void Build(RectTransform template)
        {
            // A null template leaves Card null, and every later step that needs the card then
            // returns early.
            if (Card != null || template == null) return;

            var go = Object.Instantiate(template.gameObject, template.parent, false);
            go.name = CardName;
            // The clone starts hidden; Apply shows it only after a status with ok and allowed
            // arrives.
            go.SetActive(false);

            // Zostawiamy tylko tło, tytuł i znacznik tytułu.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var child = go.transform.GetChild(i);
                if (child.name == "Bg" || child.name == "Head" || child.name == "HeadMark") continue;
                Object.Destroy(child.gameObject);
            }

            Card = (RectTransform)go.transform;
            // Top-left anchor and pivot let ProfileScreen place the card by its top-left corner.
            Card.anchorMin = Card.anchorMax = new Vector2(0f, 1f);
            Card.pivot = new Vector2(0f, 1f);

            var head = Card.Find("Head") != null ? Card.Find("Head").GetComponent<TMP_Text>() : null;
            if (head != null) head.text = "STRAVA";

            // Sama informacja o statusie, przycięta wielokropkiem.
            statusT = EventUi.Text(Card, "StravaStatus", "", Phone ? Gap : 15f, HudSkin.Text2,
                UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.Ellipsis(statusT);
            statusT.lineSpacing = 4f;
            statusRt = statusT.rectTransform;
            statusRt.anchorMin = statusRt.anchorMax = new Vector2(0f, 1f);
            statusRt.pivot = new Vector2(0f, 1f);
            UiCzytelnosc.SkipBoost(statusT);

            btn = EventUi.Button(Card, "BtnStrava", "POŁĄCZ",
                EventUi.BtnStyle.Primary, OnClick, out btnLbl, Phone ? 18f : 17f, 12f);
            btnRt = (RectTransform)btn.transform;
            UiCzytelnosc.SkipBoost(btnLbl);

            // Forced so the first layout runs even if the size matches lastSize.
            LayoutInside(force: true);
        }

        // --- stan --------------------------------------------------------------

        private TMP_Text statusT;
        private TMP_Text btnLbl;
        private Button btn;
        /// <summary>
        /// Last accepted status; null means the card is hidden.
        /// </summary>
        private StatusMsg st;
        /// <summary>
        /// True while a status request is in flight, so repeated Refresh calls do not stack
        /// requests.
        /// </summary>
        private bool asking;
        /// <summary>
        /// True after a connect link was opened and until the status reports connected, the poll
        /// times out, or the card is disabled or hidden.
        /// </summary>
        private bool waiting;
        private Coroutine pollCo;

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled tile never reacts to the browser
            // closing.
            BramevelSafari.Dismissed += OnSafariDismissed;
            if (Card != null) Refresh();
        }

        private void OnDisable()
        {
            BramevelSafari.Dismissed -= OnSafariDismissed;
            StopPoll();
            // Clearing waiting here means a poll is not resumed on re-enable; OnEnable only
            // refreshes.
            waiting = false;
        }

        /// <summary>Odpowiedź przyszła zza Safari: wracamy do gry.</summary>
        private void OnApplicationFocus(bool focus)
        {
            if (focus && isActiveAndEnabled && Card != null) Refresh();
        }

        private void OnSafariDismissed()
        {
            if (isActiveAndEnabled) Refresh();
        }

        /// <summary>
        /// In the callback, anything other than HTTP 200 with parseable JSON whose ok and allowed
        /// are both true is passed to Apply as null, which hides the card unless the code is 0 or
        /// 500 and above.
        /// </summary>
        public void Refresh()
        {
            if (DebugShot > 0)
            {
                Apply(new StatusMsg
                {
                    ok = true, allowed = true, ready = true, connected = DebugShot == 2, auto = true
                }, 200);
                return;
            }

            if (bridge == null || asking) return;
            asking = true;
            bridge.SendWpApi("GET", StatusPath, null, (code, body) =>
            {
                // Cleared before Apply so a Refresh triggered from inside Apply is not blocked.
                asking = false;
                StatusMsg m = null;
                if (code == 200)
                {
                    try { m = JsonUtility.FromJson<StatusMsg>(body); } catch (System.Exception) { m = null; }
                }
                Apply(m != null && m.ok && m.allowed ? m : null, code);
            });
        }

        /// <summary>Chwilowa utrata łączności nie chowa już pokazanej karty: zostaje ostatni status.</summary>
        private void Apply(StatusMsg m, int code)
        {
            // Example: the card is shown and a poll gets code 503 or 0; the old status stays. A
            // 404 or 403 instead gets past this check and hides the card.
            if (m == null && st != null && (code == 0 || code >= 500)) return;

            bool wasVisible = st != null;
            st = m;
            if (Card == null) return;

            // Only an actual change of visibility triggers a relayout of the neighbouring cards;
            // lastSize is reset so LateUpdate lays the inside out again for the new size.
            if (Card.gameObject.activeSelf != (st != null))
            {
                Card.gameObject.SetActive(st != null);
                lastSize = new Vector2(-1f, -1f);
                OnVisibilityChanged();
            }

            if (st == null)
            {
                // A hidden card cannot finish a connection, so polling and waiting stop with it.
                StopPoll();
                waiting = false;
                if (wasVisible)
                    Debug.Log("[strava] karta schowana (HTTP " + code + ")");
                return;
            }

            if (!wasVisible)
                Debug.Log("[strava] karta: ready=" + st.ready + " connected=" + st.connected);

            // This is how polling ends successfully: the first poll that sees connected stops the
            // coroutine and closes the browser.
            if (st.connected && waiting)
            {
                waiting = false;
                StopPoll();
                BramevelSafari.Close();
                Debug.Log("[strava] połączono ze Stravą");
            }

            ApplyLabels();
        }

        /// <summary>Karta wchodzi albo schodzi w szeregu usług: sąsiedzi odstępują własnym układem.</summary>
        private static void OnVisibilityChanged()
        {
            var profile = Object.FindFirstObjectByType<ProfileScreen>();
            if (profile != null) profile.RelayoutCards();
        }

        private void ApplyLabels()
        {
            // Order of checks matters: connected wins over not-ready, and not-ready over waiting,
            // so a connected account never shows the waiting text.
            if (st == null || btnLbl == null) return;
            // Picks wording for running or riding; the status text is rebuilt on every call, so a
            // discipline change shows after the next ApplyLabels.
            bool runDiscipline = DyscyplinaGry.Bieganie;

            if (st.connected)
            {
                string autoDesc = st.auto
                    ? (runDiscipline ? "Biegi lecą same na Stravę zaraz po mecie."
                                     : "Jazdy lecą same na Stravę zaraz po mecie.")
                    : (runDiscipline
                        ? "Automatyczna wysyłka jest wyłączona, biegi wyślesz ze strony."
                        : "Automatyczna wysyłka jest wyłączona, jazdy wyślesz ze strony.");
                SetStatus(compact
                    ? (st.auto ? "Połączono ze Stravą." : "Połączono, wysyłka wyłączona.")
                    : "Połączono. " + autoDesc);
                // Connected accounts keep the button enabled; a click then opens the page in
                // manage mode without polling.
                SetBtn("ZARZĄDZAJ", EventUi.BtnStyle.Ghost, true);
                return;
            }

            if (!st.ready)
            {
                SetStatus(compact ? "Połączenie już wkrótce." : "Połączenie ze Stravą będzie dostępne wkrótce.");
                // The button is disabled here, and OnClick also rejects clicks when neither ready
                // nor connected.
                SetBtn("WKRÓTCE", EventUi.BtnStyle.Ghost, false);
                return;
            }

            if (waiting)
            {
                SetStatus(compact
                    ? "Potwierdź na stronie i wróć do gry."
                    : "Na stronie kliknij Connect with Strava, potwierdź i wróć do gry.");
                SetBtn("CZEKAM…", EventUi.BtnStyle.Ghost, true);
                return;
            }

            SetStatus(runDiscipline
                ? (compact ? "Biegi same na Stravie."
                           : "Połącz konto, a biegi same trafią na Stravę zaraz po mecie.")
                : (compact ? "Jazdy same na Stravie."
                           : "Połącz konto, a jazdy same trafią na Stravę zaraz po mecie."));
            SetBtn("POŁĄCZ", EventUi.BtnStyle.Primary, true);
        }

        private void SetStatus(string s) { if (statusT != null) statusT.text = s; }

        private void SetBtn(string label, EventUi.BtnStyle style, bool on)
        {
            if (btnLbl != null) btnLbl.text = label;
            // Called even when btnLbl is null, so btn must exist before any SetBtn call;
            // ApplyLabels checks btnLbl first.
            EventUi.Restyle(btn, style, on);
        }

        // --- klik --------------------------------------------------------------

        private void OnClick()
        {
            if (DebugShot > 0 || bridge == null || st == null) return;
            if (!st.ready && !st.connected) return;

            // Decided before the request so the callback knows whether to start waiting, even if a
            // Refresh changes st in the meantime.
            bool connect = !st.connected;
            // The button is disabled while the link request runs, which blocks double clicks.
            SetBtn("OTWIERAM…", EventUi.BtnStyle.Ghost, false);

            bridge.SendWpApi("POST", LinkPath, "{}", (code, body) =>
            {
                LinkMsg m = null;
                if (code == 200)
                {
                    try { m = JsonUtility.FromJson<LinkMsg>(body); } catch (System.Exception) { m = null; }
                }

                if (m == null || !m.ok || string.IsNullOrEmpty(m.url) || !m.url.StartsWith(UrlPrefix, System.StringComparison.Ordinal))
                {
                    // The response body is cut to its first 160 characters to keep the log line
                    // short.
                    Debug.LogWarning("[strava] link: HTTP " + code + " "
                        + (body != null && body.Length > 160 ? body.Substring(0, 160) : body));
                    SetStatus("Nie udało się otworzyć strony połączenia ze Stravą. Spróbuj jeszcze raz.");
                    SetBtn("SPRÓBUJ PONOWNIE", EventUi.BtnStyle.Primary, true);
                    return;
                }

                Debug.Log("[strava] otwieram stronę połączenia ("
                    + (connect ? "połączenie" : "zarządzanie") + ")");
                BramevelSafari.Open(m.url);

                // Only a connect needs polling; in manage mode the next focus or dismiss event
                // refreshes the view.
                if (connect)
                {
                    waiting = true;
                    StartPoll();
                }
                // Restores the normal labels after the disabled opening state, now with the
                // waiting text when connecting.
                ApplyLabels();
            });
        }

        // --- odpytywanie statusu po otwarciu strony ----------------------------

        private void StartPoll()
        {
            // Stopping first keeps at most one poll coroutine running.
            StopPoll();
            pollCo = StartCoroutine(CoPoll());
        }

        private void StopPoll()
        {
            if (pollCo == null) return;
            StopCoroutine(pollCo);
            pollCo = null;
        }

        // --- układ wnętrza karty -----------------------------------------------

        private Vector2 lastSize = new Vector2(-1f, -1f);

        private void LateUpdate()
        {
            LayoutInside(false);
        }

        private void LayoutInside(bool force)
        {
            if (Card == null || statusRt == null || btnRt == null) return;

            var size = Card.rect.size;
            // Without force, nothing is recomputed while the card keeps its size.
            if (!force && size == lastSize) return;
            lastSize = size;

            float w = size.x, h = size.y, btnH = BtnH;

            // Wide card: a 240-wide button at the top right beside the status. Example: w=600,
            // h=212 gives a status 600-48-240-16=296 wide and max(24, 212-56-24+4)=136 high.
            if (w >= RowMinW)
            {
                float bw = 240f;
                btnRt.anchorMin = btnRt.anchorMax = new Vector2(1f, 1f);
                btnRt.pivot = new Vector2(1f, 1f);
                btnRt.anchoredPosition = new Vector2(-Pad, -52f);
                btnRt.sizeDelta = new Vector2(bw, btnH);
                statusRt.anchoredPosition = new Vector2(Pad, -Top);
                statusRt.sizeDelta = new Vector2(w - Pad * 2f - bw - Gap,
                    Mathf.Max(Pad, h - Top - Pad + 4f));
            }
            else
            {
                // Narrow card: the button sits at the bottom left, at most 320 wide; w=300 gives
                // 252. With h=212 and a 48-high button the status is 212-56-4-16-48-10=78 high.
                float bw = Mathf.Min(w - Pad * 2f, 320f);
                btnRt.anchorMin = btnRt.anchorMax = new Vector2(0f, 0f);
                btnRt.pivot = new Vector2(0f, 0f);
                btnRt.anchoredPosition = new Vector2(Pad, Gap);
                btnRt.sizeDelta = new Vector2(bw, btnH);
                statusRt.anchoredPosition = new Vector2(Pad, -52f);
                statusRt.sizeDelta = new Vector2(w - Pad * 2f,
                    Mathf.Max(22f, h - Top - 4f - Gap - btnH - 10f));
            }

            // Example: at h=144 the narrow status height is max(22, 10)=22, below 42, so compact
            // texts are used; labels are rebuilt only when the mode flips.
            bool tight = statusRt.sizeDelta.y < 42f;
            if (tight != compact)
            {
                compact = tight;
                ApplyLabels();
            }
        }

        /// <summary>Krótsze teksty statusu, gdy pionowo nie starcza miejsca na pełny opis.</summary>
        private bool compact;

        private System.Collections.IEnumerator CoPoll()
        {
            // Unscaled time and WaitForSecondsRealtime keep the 3 s period and 300 s limit
            // independent of the game's time scale.
            float until = Time.unscaledTime + PollMaxSec;
            while (waiting && Time.unscaledTime < until)
            {
                yield return new WaitForSecondsRealtime(PollSec);
                Refresh();
            }
            // Cleared before the timeout handling so a later StopPoll does not stop a coroutine
            // that has ended.
            pollCo = null;
            // Reached with waiting still set only on timeout; the labels then fall back to the
            // connect state.
            if (waiting)
            {
                waiting = false;
                ApplyLabels();
            }
        }
    }
}
