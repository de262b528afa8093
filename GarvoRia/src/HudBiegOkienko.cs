/*
 * Keeps the gear panel of the HUD hideable and shows a small tab in its place while it is hidden.
 * The hidden state is one static flag for the whole process. It is read lazily from PlayerPrefs on
 * first access, and a command-line flag can override it and also stop further saving. Start builds
 * a clickable "UKRYJ" label inside the panel and a tab beside it; their clicks only flip the
 * static flag, and LateUpdate then shows or hides the panel and the tab each frame from that flag,
 * the HUD's permission and whether the new HUD is active. A clock component shows the wall-clock
 * time or the running race time.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Okienko biegu w HUD-zie, które gracz może schować napisem "UKRYJ". Schowane
    /// zostawia po sobie zakładkę z wartością biegu, która przywraca okienko.
    /// </summary>
    public class HudBiegOkienko : MonoBehaviour
    {
        // Schowanie zapamiętane w PlayerPrefs, per komputer. Flaga z linii poleceń
        // ustawia je przy starcie i wtedy nic nie jest zapisywane.
        public const string Klucz = "bramevel.hud.biegUkryty";
        public const string Flaga = "-garvoria-biegukryty";
        /// <summary>
        /// czytane makes the preference and command-line lookup run only once; zFlagi records that
        /// the command line decided the state.
        /// </summary>
        private static bool czytane, ukryty, zFlagi;

        public static bool Ukryty
        {
            get { Czytaj(); return ukryty; }
        }

        private static void Czytaj()
        {
            if (czytane) return;
            czytane = true;
            // Any stored value above zero counts as hidden; a missing key reads as 0, so the panel
            // is shown by default.
            ukryty = PlayerPrefs.GetInt(Klucz, 0) > 0;
            string[] arg = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(arg, Flaga);
            // The flag counts only when a value follows it: "-garvoria-biegukryty 1" hides the
            // panel, any other value shows it, and a flag given as the last argument is ignored so
            // the stored preference stays.
            if (i >= 0 && i + 1 < arg.Length)
            {
                zFlagi = true;
                ukryty = arg[i + 1] == "1";
                Debug.Log("[hud] -garvoria-biegukryty " + arg[i + 1] + ": okienko biegu " + (ukryty ? "schowane" : "pokazane") + ", bez zapisu");
            }
        }

        private static void Ustaw(bool u)
        {
            // Reading first ensures a later lazy read cannot overwrite the value just set, and
            // that zFlagi is known before deciding whether to save.
            Czytaj();
            ukryty = u;
            if (zFlagi) return; // stanowisko z flagą żyje tym, co poda przy starcie
            // Save writes the preference out at once instead of leaving it to application quit.
            PlayerPrefs.SetInt(Klucz, u ? 1 : 0);
            PlayerPrefs.Save();
        }

        private HudV3Controller hud;
        private RectTransform panel, zakladka;
        private TMP_Text zakladkaTxt;
        private string biegWas;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it in the order bottom-left, top-left,
        /// top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] rogi = new Vector3[4];
        private static readonly Color Szary = new Color(0.6f, 0.64f, 0.67f, 0.85f);
        private static readonly Color Jasny = new Color(0.93f, 0.95f, 0.97f, 1f);

        void Start()
        {
            hud = GetComponent<HudV3Controller>();
            // Bez HUD-u albo napisu biegu nie ma czego chować.
            if (hud == null || hud.gearText == null)
            {
                Debug.LogWarning("[hud] brak HUD albo napisu biegu: okienka biegu nie da się chować");
                enabled = false;
                return;
            }
            // The panel is the direct parent of the gear text; the tab is attached one level
            // higher, so the panel needs a parent as well.
            panel = hud.gearText.rectTransform.parent as RectTransform;
            if (panel == null || panel.parent == null) { enabled = false; return; }
            var font = hud.gearText.font;

            // Napis "UKRYJ" w lewym górnym rogu okienka biegu, działa jak przycisk.
            if (panel.Find("BiegUkryj") == null)
            {
                var w = new GameObject("BiegUkryj", typeof(RectTransform));
                var rt = w.GetComponent<RectTransform>();
                rt.SetParent(panel, false);
                // Anchor and pivot both sit at the top-left, so the offset (14, -8) moves the
                // label right and down from the panel's top-left corner.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(14f, -8f);
                rt.sizeDelta = new Vector2(84f, 22f);
                var t = w.AddComponent<TextMeshProUGUI>();
                if (font != null) t.font = font;
                t.fontSize = 12f;
                t.characterSpacing = 4f;
                t.color = Szary;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.raycastTarget = true;
                t.text = "UKRYJ";
                // Bez nawigacji: przycisk nie przejmuje fokusu.
                var br = w.AddComponent<Button>();
                br.targetGraphic = t;
                br.transition = Selectable.Transition.ColorTint;
                var nav = br.navigation;
                nav.mode = Navigation.Mode.None;
                br.navigation = nav;
                br.onClick.AddListener(Schowaj);
            }

            // Zakładka obok schowanego okienka: tło jak panel, napis z biegiem i "POKAŻ",
            // kliknięcie przywraca okienko.
            zakladka = new GameObject("BiegZakladka", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            // The tab hangs from the panel's parent, not the panel, because the panel is
            // deactivated while hidden and would take any child down with it.
            zakladka.SetParent(panel.parent, false);
            zakladka.anchorMin = zakladka.anchorMax = new Vector2(0.5f, 0.5f);
            zakladka.pivot = new Vector2(1f, 1f); // prawy górny róg
            zakladka.sizeDelta = new Vector2(196f, 30f);
            var tlo = zakladka.GetComponent<Image>();
            var hudTlo = panel.GetComponent<Image>(); // to samo tło co panel
            if (hudTlo != null)
            {
                tlo.sprite = hudTlo.sprite;
                tlo.type = hudTlo.type;
                tlo.color = hudTlo.color;
                tlo.material = hudTlo.material;
            }
            else tlo.color = new Color(0.02f, 0.05f, 0.12f, 0.78f);
            var n = new GameObject("Napis", typeof(RectTransform)).GetComponent<RectTransform>();
            n.SetParent(zakladka, false);
            n.anchorMin = Vector2.zero;
            n.anchorMax = Vector2.one;
            n.offsetMin = new Vector2(8f, 0f);
            n.offsetMax = new Vector2(-8f, 0f);
            zakladkaTxt = n.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) zakladkaTxt.font = font;
            zakladkaTxt.fontSize = 12f;
            zakladkaTxt.color = Jasny;
            zakladkaTxt.alignment = TextAlignmentOptions.Center;
            zakladkaTxt.textWrappingMode = TextWrappingModes.NoWrap;
            zakladkaTxt.raycastTarget = false;
            var b = zakladka.gameObject.AddComponent<Button>();
            b.targetGraphic = tlo;
            var zNav = b.navigation;
            zNav.mode = Navigation.Mode.None;
            b.navigation = zNav;
            b.onClick.AddListener(Pokaz);
            // The tab starts inactive; LateUpdate decides on its first run whether it appears.
            zakladka.gameObject.SetActive(false);
            // Reading Ukryty here also triggers the one-time preference and flag lookup.
            Debug.Log("[hud] okienko biegu: napis UKRYJ i zakładka gotowe, teraz " + (Ukryty ? "schowane" : "pokazane"));
        }

        private void Schowaj()
        {
            // Only the flag changes here; the panel and tab switch on the next LateUpdate.
            Ustaw(true);
            Debug.Log("[hud] okienko biegu schowane przez gracza");
        }

        private void Pokaz()
        {
            Ustaw(false);
            Debug.Log("[hud] okienko biegu przywrócone przez gracza");
        }

        void LateUpdate()
        {
            // Guards against the panel or tab having been destroyed after Start.
            if (panel == null || zakladka == null) return;
            bool dozw = hud.PanelBieguDozwolony;
            // Panel widoczny, gdy dozwolony i nie schowany; nowy HUD pokazuje go zawsze.
            bool widocznyPanel = dozw && (HudNowy.Aktywny || !Ukryty);
            // SetActive is called only on a change, so an unchanged state costs nothing per frame.
            if (panel.gameObject.activeSelf != widocznyPanel)
                panel.gameObject.SetActive(widocznyPanel);
            // Zakładka zastępuje schowany panel, tylko poza nowym HUD-em.
            bool zakladkaWidoczna = dozw && Ukryty && !HudNowy.Aktywny;
            if (zakladka.gameObject.activeSelf != zakladkaWidoczna)
                zakladka.gameObject.SetActive(zakladkaWidoczna);
            if (!zakladkaWidoczna) return;
            if (HudNowy.Aktywny) return;
            // The tab's pivot is its top-right, so placing it at the panel's top-right world
            // corner lines up their top and right edges; copying the scale keeps the tab matched
            // to a scaled panel.
            panel.GetWorldCorners(rogi);
            zakladka.position = rogi[2]; // góra-prawo panelu
            zakladka.localScale = panel.localScale;
            string bieg = hud.gearText.text;
            // The label is rebuilt only when the gear text changes, avoiding a new string and text
            // relayout every frame.
            if (bieg != biegWas)
            {
                biegWas = bieg;
                zakladkaTxt.text = "BIEG " + bieg + "  <color=#99A3AB>· POKAŻ</color>";
            }
        }
    }

    /// <summary>
    /// Zegar w HUD-zie. Poza wyścigiem pokazuje godzinę (odświeżaną co 10 s), w trakcie
    /// wyścigu czas od startu (EventRaceHud), odświeżany co 0.25 s.
    /// </summary>
    public class HudClock : MonoBehaviour
    {
        public TMP_Text clockText;
        private float next;
        private bool wyscig;

        void Update()
        {
            if (clockText == null) return;
            // A negative value means no race is running.
            long ms = EventRaceHud.CzasOdStrzaluMs;
            if (ms >= 0)
            {
                // Wyścig trwa: licznik odświeżany co 0.25 s, nie co klatkę.
                if (wyscig && Time.unscaledTime < next) return;
                wyscig = true;
                next = Time.unscaledTime + 0.25f;
                var txt = GarvoRia.Events.EventMath.Clock(ms);
                if (clockText.text != txt) clockText.text = txt;
                return;
            }
            // Leaving a race clears the timer so the wall-clock time replaces the race counter on
            // this same frame instead of waiting for the pending tick.
            if (wyscig)
            {
                wyscig = false;
                next = 0f;
            }
            if (Time.unscaledTime < next) return;
            // Only hours and minutes are shown, so a 10 s refresh keeps the time at most 10 s
            // behind.
            next = Time.unscaledTime + 10f;
            clockText.text = DateTime.Now.ToString("HH:mm");
        }
    }
}
