/*
 * Hooks a click on a UI tile to RouteBrowser: Awake sets up the Button on this object once, with
 * the object's Image as its tinted graphic, and registers OnClick. On a click, OnClick uses
 * isCycle to choose the call: OpenCycle for a cycle tile, or SelectRoute for a route row, each
 * with the same index.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Klikalny kafel: Awake podpina Button.onClick i ustawia Image tego obiektu jako grafike przycisku
    /// z podswietleniem kolorem (rozjasnienie po najechaniu, przyciemnienie po kliknieciu).
    /// Klik otwiera cykl albo pokazuje szczegoly trasy w <see cref="RouteBrowser"/>.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class RouteClick : MonoBehaviour
    {
        public RouteBrowser browser;

        /// <summary>
        /// This value is passed to RouteBrowser unchanged; nothing here checks that it is in range.
        /// </summary>
        [Tooltip("Indeks cyklu (gdy isCycle) albo pozycja wpisu w RouteCatalog.entries")]
        public int index;

        [Tooltip("true = kafel cyklu (otwiera liste), false = wiersz trasy (pokazuje szczegoly)")]
        public bool isCycle;

        [Tooltip("Podswietlenie po najechaniu — zeby bylo widac, ze to klikalne")]
        public Color normalColor = new Color(1f, 1f, 1f, 0.05f);

        public Color hoverColor = new Color(1f, 1f, 1f, 0.12f);

        private void Awake()
        {
            var button = GetComponent<Button>();
            var image = GetComponent<Image>();
            if (image != null)
            {
                // The Image must be a raycast target, or pointer events pass through it and the
                // button never receives hover or clicks.
                image.raycastTarget = true;
                button.targetGraphic = image;
                button.transition = Selectable.Transition.ColorTint;
                var colors = button.colors;
                colors.normalColor = Color.white;
                // Tint channels above 1 brighten the graphic on hover, because ColorTint
                // multiplies the graphic's colour by the tint.
                colors.highlightedColor = new Color(1.35f, 1.35f, 1.35f, 1f);
                colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                colors.fadeDuration = 0.08f;
                button.colors = colors;
            }
            // Clearing first means the OnClick added next is not stacked on top of listeners that
            // scripts added earlier.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            // With no browser assigned, the click is logged as an error and otherwise ignored.
            if (browser == null)
            {
                Debug.LogError("[trasy] RouteClick bez RouteBrowser");
                return;
            }
            if (isCycle)
            {
                browser.OpenCycle(index);
                return;
            }
            browser.SelectRoute(index);
        }
    }
}
