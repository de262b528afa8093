/*
 * Finds the events tile in the menu by name and keeps its look in step with EventsClient. Update
 * re-binds every 2 s while the tile is missing and refreshes once a second, because the badge text
 * depends on the clock. Refresh takes the featured event, builds the badge text, switches the tile
 * between a dimmed preview and a clickable state, and SetBadge colours and sizes the badge to fit
 * the space up to the tile's edge. A click opens the events screen, first offering to switch to
 * cycling when running is the chosen discipline.
 */
using GarvoRia.Events;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Kafel WYDARZENIA w menu. Kafel szukamy po nazwie i ustawiamy na nim plakietkę:
    /// bez logowania szara zapowiedź, po zalogowaniu klik otwiera ekran Wydarzeń.
    /// </summary>
    public class EventsMenuCard : MonoBehaviour
    {
        public const string CardName = "CardWydarzenia";
        /// <summary>Plakietka, gdy nie ma etapu do pokazania.</summary>
        private const string SoonBadge = "SEZON 2026/27";

        public EventsClient client;
        public EventsScreen screen;
        public MainMenuController menu;

        RectTransform card;
        CanvasGroup group;
        Button button;
        RectTransform badge;
        TMP_Text badgeText;
        string badgeShown;
        /// <summary>
        /// Font size and tile width at the last layout; a change in either triggers a new layout.
        /// </summary>
        float badgeFontShown, badgeCardW;
        bool badgeOn, hotBadge;

        bool live;
        float nextFind, nextTick;

        /// <summary>
        /// Defaults only; Bind replaces both with the tile's own badge colours.
        /// </summary>
        Color soonBg = new Color(0.067f, 0.122f, 0.247f, 1f);
        Color soonFg = HudSkin.Muted;

        /// <summary>
        /// Subscribes only if client is assigned when enabled; the once-a-second Refresh in Update
        /// still runs without it.
        /// </summary>
        private void OnEnable() { if (client != null) client.Changed += Refresh; }
        private void OnDisable() { if (client != null) client.Changed -= Refresh; }

        private void Update()
        {
            float t = Time.unscaledTime;
            // Bind returns at once while the tile is still valid, so this costs little.
            if (card == null || t >= nextFind) { nextFind = t + 2f; Bind(); }
            if (t >= nextTick) { nextTick = t + 1f; Refresh(); }
            else if (badgeShown != null && badgeText != null && card != null
                     && (Mathf.Abs(BadgeFontKey() - badgeFontShown) > 0.01f
                         || Mathf.Abs(card.rect.width - badgeCardW) > .5f))
                SetBadge(badgeShown, badgeOn);   // skala kafla po Bind albo zmiana czcionki gry — szerokość i ucięcie liczymy od nowa
        }

        /// <summary>Kafel szukamy od nowa, gdy go nie ma albo nie należy już do sceny.</summary>
        void Bind()
        {
            // The cached tile is kept only while its GameObject belongs to a valid scene.
            if (card != null && card.gameObject.scene.IsValid()) return;
            // Najpierw w drzewie menu, dopiero potem po całej scenie.
            Transform menuT = menu != null && menu.menuRoot != null ? menu.menuRoot.transform : null;
            Transform any = menuT != null ? EventUi.FindDeep(menuT, CardName) : null;
            // GameObject.Find returns only active objects, so an inactive tile is found only
            // through the menu tree.
            if (any == null) { GameObject g = GameObject.Find(CardName); any = g != null ? g.transform : null; }
            // A tile without a RectTransform gives null here, and Bind tries again 2 s later.
            card = any as RectTransform;
            if (card == null) return;
            group = card.GetComponent<CanvasGroup>();
            Transform b = card.Find("Badge");
            badge = b as RectTransform;
            badgeText = badge != null ? badge.GetComponentInChildren<TMP_Text>(true) : null;
            // Kolory zapowiedzi bierzemy z kafla.
            Graphic bg0 = badge != null ? badge.GetComponent<Graphic>() : null;
            if (bg0 != null) soonBg = bg0.color;
            if (badgeText != null) soonFg = badgeText.color;

            button = card.GetComponent<Button>();
            // SetLive is called here so the newly found card is always set up, logged in or not.
            SetLive(client != null && EventsClient.Supported && client.Logged);
            // Cleared so the Refresh below always lays out the badge for the new tile.
            badgeShown = null;
            Refresh();
        }

        void Refresh()
        {
            if (card == null) return;
            bool on = client != null && EventsClient.Supported && client.Logged;
            EvEventDto ev = on ? client.Featured() : null;

            if (on != live) SetLive(on);

            string txt = ev != null ? BadgeFor(ev) : SoonBadge;
            // Tested on BadgeFor's own text, before the count and discipline prefixes are added
            // and would break StartsWith.
            hotBadge = ev != null && (txt.StartsWith("WYŚCIG OTWARTY") || txt.StartsWith("TRWA") || txt.StartsWith("ZAPISZ SIĘ"));

            // Kafel pokazuje wyróżniony etap; liczba wszystkich przed nim.
            int nEv = ev != null && client.Events != null ? client.Events.Length : 0;
            // Polish plural: 3 gives "3 WYDARZENIA · …", 5 gives "WYDARZEŃ", 12 gives "WYDARZEŃ"
            // (ends in 2 but 12 is excluded), and 22 gives "WYDARZENIA".
            if (nEv > 1) txt = nEv + " " + (nEv % 10 >= 2 && nEv % 10 <= 4 && (nEv % 100 < 12 || nEv % 100 > 14) ? "WYDARZENIA" : "WYDARZEŃ") + " · " + txt;
            if (DyscyplinaGry.Bieganie)
            {
                txt = ev != null ? "NA ROWERZE · " + txt : "NA ROWERZE";   // kafel żyje dalej
                hotBadge = false;
            }

            // BadgeFor zależy od czasu; przeliczamy też przy zmianie czcionki i szerokości kafla
            if (txt != badgeShown || ev != null != badgeOn
                    || Mathf.Abs(BadgeFontKey() - badgeFontShown) > 0.01f
                    || Mathf.Abs(card.rect.width - badgeCardW) > .5f)
                SetBadge(txt, ev != null);
        }

        void SetLive(bool on)
        {
            live = on;
            if (group == null)
                group = card.GetComponent<CanvasGroup>();
            // Adds a CanvasGroup when the tile has none, so the dimming always works.
            if (group == null)
                group = card.gameObject.AddComponent<CanvasGroup>();
            // Zapowiedź przygaszona, ale dalej przyjmuje kliknięcia.
            group.alpha = on ? 1f : 0.60f;
            group.interactable = true;
            group.blocksRaycasts = true;

            Transform bgT = card.Find("Bg");
            Image bg = bgT != null ? bgT.GetComponent<Image>() : card.GetComponent<Image>();
            if (on)
            {
                // A button is created only once and only when signed in; OnClick is attached only
                // to a button created here.
                if (button == null)
                {
                    button = card.gameObject.AddComponent<Button>();
                    button.transition = Selectable.Transition.None;  // efekt kliku robi UiButtonFx
                    button.onClick.AddListener(OnClick);
                    if (card.GetComponent<UiButtonFx>() == null)
                    {
                        var fx = card.gameObject.AddComponent<UiButtonFx>();
                        fx.tint = null;
                        fx.glow = null;
                    }
                }
                // The Bg child's Image is preferred as click target, falling back to the tile's
                // own Image.
                if (bg != null) { bg.raycastTarget = true; button.targetGraphic = bg; }
                button.enabled = true;
            }
            else if (button != null)
            {
                button.enabled = false;   // do zalogowania kafel nie reaguje
            }

            Debug.Log("[event] kafel WYDARZENIA " + (on ? "AKTYWNY" : "zapowiedź"));
        }

        /// <summary>Rozmiar czcionki plakietki: przy autosize fontSizeMax, inaczej fontSize.</summary>
        float BadgeFontKey()
        {
            return badgeText == null ? 0f : (badgeText.enableAutoSizing ? badgeText.fontSizeMax : badgeText.fontSize);
        }

        void SetBadge(string txt, bool on)
        {
            // State is recorded even when the badge is missing, so Refresh does not retry the
            // layout every second.
            badgeShown = txt; badgeOn = on; badgeFontShown = BadgeFontKey(); badgeCardW = card != null ? card.rect.width : 0f;
            if (badge == null || badgeText == null) return;
            Graphic bg = badge.GetComponent<Graphic>();
            bool hot = on && hotBadge;
            if (bg != null)
                bg.color = hot ? HudSkin.Lime : (on ? HudSkin.Blue : soonBg);
            // „Zapisz się” i „trwa” MUSZĄ bić w oczy.
            badgeText.color = hot ? HudSkin.Ink : (on ? HudSkin.TextHi : soonFg);

            // Cały napis na jednej linii; pudło rośnie do dostępnego miejsca.
            float room = BadgeRoom();
            // Preferred single-line width plus 22 units of padding.
            float pw = badgeText.GetPreferredValues(txt, 2000f, 40f).x + 22f;
            // Brak miejsca: najpierw odpada liczba wydarzeń, potem ucinamy trójkropkiem.
            int dot = txt.IndexOf(" · ");
            // Only a count prefix is removed: the text must start with a digit and contain " · ".
            // Example: "3 WYDARZENIA · TRWA · ETAP" becomes "TRWA · ETAP".
            if (pw > room && dot > 0 && char.IsDigit(txt[0])) { txt = txt.Substring(dot + 3); pw = badgeText.GetPreferredValues(txt, 2000f, 40f).x + 22f; }
            badgeText.overflowMode = pw > room ? TMPro.TextOverflowModes.Ellipsis : TMPro.TextOverflowModes.Overflow;
            pw = Mathf.Min(pw, room);
            badgeText.text = txt;
            // The badge is at least 56 wide, and the text box is 8 narrower than the badge.
            badge.sizeDelta = new Vector2(Mathf.Max(56f, pw), badge.sizeDelta.y);
            badgeText.rectTransform.sizeDelta = new Vector2(badge.sizeDelta.x - 8f, badgeText.rectTransform.sizeDelta.y);
        }

        /// <summary>Szerokość od lewej krawędzi plakietki do prawej krawędzi kafla, z marginesem.</summary>
        float BadgeRoom()
        {
            if (card == null || badge == null) return 2000f;
            var bc = new Vector3[4]; card.GetWorldCorners(bc);
            var ff = new Vector3[4]; badge.GetWorldCorners(ff);
            float s = Mathf.Abs(badge.lossyScale.x) > 1e-5f ? Mathf.Abs(badge.lossyScale.x) : 1f;
            // Corners 0 and 3 are bottom-left and bottom-right. Example: tile right edge at 900,
            // badge left at 500, scale 2 gives 400 / 2 - 48 = 152.
            float room = (bc[3].x - ff[0].x) / s - 48f;
            return room > 80f ? room : 2000f;   // za mało miejsca: bez limitu
        }

        public static string BadgeFor(EvEventDto ev)
        {
            string lbl = string.IsNullOrEmpty(ev.badge) ? "ETAP" : ev.badge.ToUpperInvariant();
            string phase = EventsClient.LivePhase(ev);
            long now = ServerClock.NowMs();

            // Order of checks: finished events show results first, then unsigned events, then a
            // finished ride, then the wave state.
            if (phase == "done") return "WYNIKI · " + lbl;
            if (!EventsClient.IsSigned(ev))
                return !string.IsNullOrEmpty(ev.me?.signup_url) ? "ZAPISZ SIĘ · " + lbl
                    : phase == "live" ? "TRWA · "    + lbl
                    : "NADCHODZI · " + lbl;
            if (ev.me != null && ev.me.finished == 1) return "ROWER UKOŃCZONY · " + lbl;

            if (phase == "live" && ev.waves != null)
            {
                var starts = new long[ev.waves.Length];
                for (int i = 0; i < starts.Length; i++) starts[i] = ev.waves[i].StartMs;
                // Wave starts are taken straight from the list here, without the null check
                // EventsClient uses.
                int nx = EventMath.NextWaveIndex(now, starts, ev.late_join_sec);
                if (nx >= 0)
                {
                    var w = ev.waves[nx];
                    if (!EventMath.LineOpen(now, w.StartMs, ev.grid_open_sec, ev.late_join_sec))
                        return "NASTĘPNA FALA " + w.label + " · " + EventMath.Countdown(w.StartMs - now);
                    return "WYŚCIG OTWARTY · FALA " + w.label;
                }
                return "TRWA · " + lbl;
            }

            long fs = EventsClient.FirstStart(ev);
            // Without waves the badge falls back to the event's short date instead of a countdown.
            string when = fs < long.MaxValue ? EventMath.Countdown(fs - now) : EvJson.DateShort(ev.date);
            // "START ZA " is added unless the countdown text already begins with "ZA ".
            if (!when.StartsWith("ZA ")) when = "START ZA " + when;
            return "NADCHODZI · " + when;
        }

        void OnClick()
        {
            if (screen == null) return;
            // While running is chosen, both choices open the list; only the first one switches the
            // discipline to cycling.
            if (DyscyplinaGry.Bieganie)
            {
                // Przy bieganiu pytamy, czy przełączyć na rower.
                var scr = screen;
                InfoModal.Show("WYDARZENIA NA ROWERZE",
                    "Etapy wirtualne i wyścigi Ligi jedzie się na rowerze. Bieg nie liczy się do etapów.\n\n"
                    + "Przełączyć na JAZDĘ ROWEREM? Menu i czujniki ułożą się pod rower.",
                    null, null, "PRZEŁĄCZ NA ROWER", null, null, "ZOBACZ LISTĘ",
                    () => { DyscyplinaGry.Ustaw(GarvoRia.Core.Dyscyplina.Rower); scr.Open(); },
                    () => { scr.Open(); },
                    0f, true, null, null, false, false);
                return;
            }
            screen.Open();
        }
    }
}
