/*
 * Resolves HUD fonts lazily for code without serialized references: the first access scans loaded
 * TMP_Text components for Montserrat variants and loads the Unbounded assets from Resources. Each
 * getter falls back through Any to any scene font or the TextMeshPro default.
 */
using TMPro;
using UnityEngine;

namespace GarvoRia
{
    /// Fonty HUD dla kodu bez serialized reference.
    /// Display/DisplaySemi: Unbounded SDF z Resources (HudSkin), z fallbackiem na fonty sceny.
    /// Body/Bold: Montserrat ze sceny.
    internal static class UiRuntimeFonts
    {
        /// true = nagłówki HUD w Unbounded.
        public const bool HeadUnbounded = true;

        private static TMP_FontAsset display, displaySemi, body, bold;
        private static bool scanned;

        private static TMP_FontAsset FromScene(string nameContains)
        {
            // Returns the first matching font found; the search includes inactive objects, and its
            // order is unspecified because sorting is off.
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.font != null && t.font.name.IndexOf(nameContains, System.StringComparison.OrdinalIgnoreCase) >= 0) return t.font;
            return null;
        }

        private static void Scan()
        {
            // The full scan repeats on every access until a body font is found, so fonts from a
            // scene loaded later are still picked up.
            if (scanned && body != null) return; // re-scan dopóki sceny nie ma fontów
            scanned = true;
            body = FromScene("Montserrat-Medium") ?? FromScene("Montserrat");
            bold = FromScene("Montserrat-SemiBold") ?? FromScene("Montserrat") ?? body;
            display = Resources.Load<TMP_FontAsset>("HudSkin/Unbounded-Bold SDF");
            displaySemi = Resources.Load<TMP_FontAsset>("HudSkin/Unbounded-SemiBold SDF");
            // Display falls back to Montserrat-Black, then to bold, and the semibold slot falls
            // back to display.
            if (display == null) display = FromScene("Montserrat-Black") ?? bold;
            if (displaySemi == null) displaySemi = display;
        }

        public static TMP_FontAsset Any()
        {
            Scan();
            if (body != null) return body;
            foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.font != null) return t.font;
            return TMP_Settings.defaultFontAsset;
        }

        /// Display-hero (Unbounded-Bold).
        public static TMP_FontAsset Display { get { Scan(); return display ?? Any(); } }
        /// SemiBold-display.
        public static TMP_FontAsset DisplaySemi { get { Scan(); return displaySemi ?? Any(); } }
        public static TMP_FontAsset Body { get { Scan(); return body ?? Any(); } }
        public static TMP_FontAsset Bold { get { Scan(); return bold ?? Any(); } }
    }
}
