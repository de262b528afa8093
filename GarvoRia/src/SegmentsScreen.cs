/*
 * Shows a full-screen modal with a route's segment leaderboards. Open rebuilds the canvas if the
 * screen resolution changed since Build, shows a loading status, clears old rows and asks the
 * client for the route. The reply is drawn only if the modal is still open and the same route is
 * still current. The static Current tracks the open instance so other code can test AnyOpen or
 * call CloseCurrent, and SegRankRows draws the rows.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace GarvoRia
{
    /// <summary>
    /// Modal "Rankingi odcinków" trasy: lista odcinków z najszybszymi czasami zawodników.
    /// </summary>
    public class SegmentsScreen : MonoBehaviour
    {
        public SegmentsClient client;
        /// <summary>
        /// Set by Open and cleared by Close only when this instance is the current one.
        /// </summary>
        public static SegmentsScreen Current { get; private set; }
        /// <summary>
        /// True only while the canvas is active, not merely while Current is set.
        /// </summary>
        public static bool AnyOpen { get { return Current != null && Current.canvas != null && Current.canvas.gameObject.activeSelf; } }

        Canvas canvas;
        RectTransform card, rows;
        TMP_Text eyebrow, title, status;
        string rid = "", rname = "";
        ScrollRect scroll;
        /// <summary>
        /// Screen size in pixels when the canvas was built, compared on each Open.
        /// </summary>
        int builtW, builtH;
        public static void CloseCurrent() { if (AnyOpen) Current.Close(); }

        public void Open(string routeId, string routeName)
        {
            // A null route name falls back to the upper-cased id.
            rid = routeId ?? ""; rname = routeName ?? rid.ToUpperInvariant();
            // canvas zbudowany na poprzedniej rozdzielczości -> budowa od nowa
            if (canvas != null && (Screen.width != builtW || Screen.height != builtH))
            { Destroy(canvas.gameObject); canvas = null; }
            if (canvas == null) Build();
            canvas.gameObject.SetActive(true);
            Current = this;
            title.text = rname; status.text = "Wczytuję odcinki…";
            // Clears the previous route's rows so they don't show while loading; with no client,
            // the loading status stays.
            foreach (Transform ch in rows) Destroy(ch.gameObject);
            if (client != null) client.Route(rid, true, delegate(SegRouteResp r)
            {
                if (canvas == null || !canvas.gameObject.activeSelf) return; // modal już zamknięty
                // A reply is ignored when another route has been opened since this request.
                if (rid != (routeId ?? "")) return; // już otwarto inną trasę
                Render(r);
            });
        }

        public void Close()
        {
            if (canvas != null) canvas.gameObject.SetActive(false);
            if (Current == this) Current = null;
        }

        /// <summary>
        /// The card is at most 1280×820 and otherwise keeps 64 units of margin plus safe insets, so
        /// a 1000-wide canvas with no insets gives a 936-wide card. Build leaves the canvas
        /// inactive for Open to activate.
        /// </summary>
        void Build()
        {
            builtW = Screen.width; builtH = Screen.height;
            canvas = EventUi.MakeCanvas("OdcinkiCanvas", 46, transform);
            var shade = EventUi.Fill(canvas.transform, "Tlo", new Color(0, 0, 0, 0.62f), true);
            EventUi.Stretch(shade.rectTransform, 0, 0, 0, 0);

            var cs = EventUi.CanvasSize(); var sa = EventUi.SafeInsets();
            float cw = Mathf.Min(1280f, cs.x - 64f - sa.x - sa.z);
            float ch = Mathf.Min(820f, cs.y - 64f - sa.y - sa.w);
            card = EventUi.Rect("Karta", canvas.transform);
            EventUi.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(cw, ch));
            EventUi.Stretch(EventUi.Card(card, "Bg", EventUi.CardBg, 0f, true).rectTransform, 0, 0, 0, 0);
            var stripe = EventUi.Card(card, "Znacznik", HudSkin.Lime, 12f, false);
            EventUi.TopLeft(stripe.rectTransform, 40f, 38f, 30f, 12f);

            eyebrow = EventUi.Text(card, "Eyebrow", "RANKINGI ODCINKÓW", 15f, HudSkin.Lime, UiRuntimeFonts.DisplaySemi, TextAlignmentOptions.TopLeft);
            EventUi.TopLeft(eyebrow.rectTransform, 82f, 30f, 600f, 24f); eyebrow.characterSpacing = 1.5f;
            title = EventUi.Ellipsis(EventUi.Text(card, "Tytul", "", 40f, HudSkin.TextHi, UiRuntimeFonts.Display, TextAlignmentOptions.TopLeft));
            EventUi.TopLeft(title.rectTransform, 40f, 62f, cw - 260f, 56f);
            status = EventUi.Text(card, "Status", "", 15f, HudSkin.Text2, UiRuntimeFonts.Body, TextAlignmentOptions.TopLeft, true);
            EventUi.TopLeft(status.rectTransform, 40f, 124f, cw - 80f, 44f);

            TMP_Text bt;
            var close = EventUi.Button(card, "Zamknij", "ZAMKNIJ", EventUi.BtnStyle.Ghost, Close, out bt, 14f, 12f);
            EventUi.Place(close.GetComponent<RectTransform>(), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-32f, -32f), new Vector2(170f, 46f));

            // The list starts 176 units from the card top, below the status text.
            rows = EventUi.ScrollColumn(card, "Lista", 176f, out scroll);
            canvas.gameObject.SetActive(false);
        }

        void Render(SegRouteResp r)
        {
            foreach (Transform ch in rows) Destroy(ch.gameObject);
            // A null reply means the request failed; a reply with no segments means the route has
            // none.
            if (r == null || r.segments == null || r.segments.Length == 0)
            {
                status.text = r == null ? "Rankingi są niedostępne: brak połączenia z kontem Ligi. Zaloguj się w GarvoRia i sprawdź internet." : "Ta trasa nie ma jeszcze odcinków.";
                return;
            }
            status.text = "Najszybszy przejazd każdego zawodnika z jazd na trenażerze. Odcinki liczą się same, gdy przed jazdą zostawisz WSZYSTKIE ODCINKI (OPCJE JAZDY). Średnią moc i W/kg widzisz tylko swoje." + (r.logged ? "" : " Nazwiska i Twoje miejsce widać po zalogowaniu.");
            // Before layout, the card width can still be near zero, so 1200 is assumed. The rows
            // get the width minus 48, matching the 24-unit left offset, and widths under 900 use
            // the narrow layout.
            float cw = card.rect.width > 10 ? card.rect.width : 1200f;
            SegRankRows.Render(rows, r, rname, cw - 48f, cw < 900f);
            rows.anchoredPosition = new Vector2(24f, rows.anchoredPosition.y); // odsunięcie listy od lewej krawędzi karty
        }
    }
}
