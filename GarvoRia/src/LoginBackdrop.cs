/*
 * Shows a login backdrop in the Bg image, picked from four Resources sprites by screen orientation
 * and by the DyscyplinaGry.Bieganie flag, and falls back to the scene's own sprite. Awake loads
 * the sprites, subscribes to DyscyplinaGry.Changed, sets the scrim alpha and forces a first Apply.
 * After that, Update calls Apply every frame. Apply returns early unless the screen size or the
 * bieg state has changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Wypełnia loginRoot/Bg tapetą: poziomą lub pionową zależnie od orientacji ekranu.
    /// </summary>
    public class LoginBackdrop : MonoBehaviour
    {
        public const string LandscapeRes = "LoginBg/login_bg_poziom";
        public const string PortraitRes  = "LoginBg/login_bg_pion";
        public const string LandscapeResBieg = "LoginBg/login_bieg_poziom";
        public const string PortraitResBieg  = "LoginBg/login_bieg_pion";

        /// <summary>Przezroczystość warstwy Scrim nad tapetą.</summary>
        public const float ScrimAlpha = 0.45f;

        Image bg;
        AspectRatioFitter fit;
        Sprite landscape, portrait, original;
        Sprite landscapeBieg, portraitBieg;
        /// <summary>
        /// Together with biegShown, these remember what the last Apply saw so that unchanged frames
        /// can be skipped.
        /// </summary>
        int lastW = -1, lastH = -1;
        float originalAspect;
        bool portraitShown;
        bool biegShown;

        void Awake()
        {
            var bgTr = transform.Find("Bg");
            bg = bgTr != null ? bgTr.GetComponent<Image>() : null;
            if (bg == null)
            {
                Debug.LogWarning("[bramka] tapeta: brak loginRoot/Bg — zostaje tło ze sceny");
                // Disabling stops Update, so Apply never runs against a missing Bg image. It also
                // returns before the event subscription is made.
                enabled = false;
                return;
            }

            fit = FullScreenCover.EnsureCover(bg);
            FullScreenCover.Wrap(bg.rectTransform);
            original = bg.sprite;
            // Without a fitter, 16:9 is kept as the fallback ratio.
            originalAspect = fit != null ? fit.aspectRatio : 16f / 9f;

            landscape = Resources.Load<Sprite>(LandscapeRes);
            portrait  = Resources.Load<Sprite>(PortraitRes);
            landscapeBieg = Resources.Load<Sprite>(LandscapeResBieg);
            portraitBieg  = Resources.Load<Sprite>(PortraitResBieg);
            // The subscription is removed again in OnDestroy.
            DyscyplinaGry.Changed += ZmianaDyscypliny;

            // The bieg sprites alone do not keep the component enabled; at least one plain sprite
            // must load.
            if (landscape == null && portrait == null)
            {
                Debug.LogWarning("[bramka] tapeta: brak Resources/LoginBg/login_bg_poziom i LoginBg/login_bg_pion — zostaje tło ze sceny");
                enabled = false;
                return;
            }

            var scrimTr = transform.Find("Scrim");
            var scrim = scrimTr != null ? scrimTr.GetComponent<Image>() : null;
            if (scrim != null)
            {
                var c = scrim.color; c.a = ScrimAlpha; scrim.color = c;
            }

            Apply(force: true);

            Debug.Log("[bramka] tapeta: poziom " +
                      (landscape != null ? landscape.texture.width + "×" + landscape.texture.height : "brak") +
                      $" · pion {(portrait != null ? portrait.texture.width + "×" + portrait.texture.height : "brak")}" +
                      $" · scrim {ScrimAlpha:P0}");
        }

        void Update() { Apply(force: false); }

        void ZmianaDyscypliny()
        {
            if (bg != null) Apply(force: true);   // bieg ma osobną tapetę, bez zmiany rozmiaru ekranu
        }

        void OnDestroy() { DyscyplinaGry.Changed -= ZmianaDyscypliny; }

        void Apply(bool force)
        {
            int w = Screen.width, h = Screen.height;
            // Bieg only takes effect if at least one bieg sprite has loaded.
            bool bieg = DyscyplinaGry.Bieganie && (landscapeBieg != null || portraitBieg != null);
            if (!force && w == lastW && h == lastH && bieg == biegShown) return;
            lastW = w; lastH = h;
            biegShown = bieg;

            bool vertical = h > w;   // portrait aspect → portrait
            Sprite lands = bieg && landscapeBieg != null ? landscapeBieg : landscape;
            Sprite port = bieg && portraitBieg != null ? portraitBieg : portrait;
            // The other orientation's sprite is the fallback. For example, at 1080×1920 with no
            // portrait sprite loaded, the landscape sprite is shown.
            Sprite want = vertical ? (port != null ? port : lands) : (lands != null ? lands : port);
            if (want == null) want = original;   // never blank if a sprite slot is empty
            // A resize from 1920×1080 to 1600×900 keeps the same orientation and sprite, so the
            // sprite and fitter are not reassigned.
            if (!force && vertical == portraitShown && bg.sprite == want) return;
            portraitShown = vertical;
            bg.sprite = want;
            bg.color = Color.white;
            UiTla.Przyciemnij(bg);
            bg.preserveAspect = false;   // the fitter crops (fit-and-crop), nothing stretches
            if (fit != null)
            {
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;   // fill, keep ratio, crop overflow
                // For a 1920×1080 texture the ratio is about 1.78. Mathf.Max keeps the divisor at
                // least 1.
                fit.aspectRatio = want != null && want.texture != null
                    ? (float)want.texture.width / Mathf.Max(1, want.texture.height)
                    : originalAspect;
            }
        }
    }
}
