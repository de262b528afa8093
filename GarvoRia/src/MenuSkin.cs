/*
 * Adapts a menu hierarchy to one of two looks. It treats the menu as the newer style if any Image
 * under the root, active or not, uses a sprite named ui_soft3, and runs Legacy only when there is
 * none. Leftovers runs in both cases and its count is logged. Legacy covers title texts with a
 * logo image loaded from Resources and hides older logo images next to them. Leftovers hides or
 * reskins Images still using older sprite names. Exceptions are logged as warnings, and changes
 * made before one stay in place.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Dwa style menu — obecny i nowy (BLUE RACE). Wybór w jednym miejscu:
    /// MenuSkin.Apply(root).
    /// </summary>
    public static class MenuSkin
    {
        private const string LogoRes = "HudSkin/logo_garvoria";
        /// <summary>
        /// The child name doubles as a marker, so calling Apply again does not add a second logo.
        /// </summary>
        private const string LogoGo = "LogoRide";

        /// <summary>
        /// Rozpoznaje styl menu, podmienia logo w starym i zamienia resztki starych grafik.
        /// </summary>
        public static void Apply(Transform root)
        {
            if (root == null) return;
            try
            {
                bool nowy = IsBlueRace(root);
                if (!nowy) Legacy(root);
                int resztki = Leftovers(root);
                Debug.Log("[MenuSkin] " + root.name + ": "
                          + (nowy ? "Blue Race" : "legacy") + ", resztek: " + resztki);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[MenuSkin] " + e);
            }
        }

        private static bool IsBlueRace(Transform root)
        {
            foreach (var im in root.GetComponentsInChildren<Image>(true))
                if (im != null && im.sprite != null && im.sprite.name == "ui_soft3") return true;
            return false;
        }

        private static bool IsOldSprite(Sprite sp)
        {
            if (sp == null) return false;
            string n = sp.name;
            // Matches one exact name plus several name prefixes.
            return n == "ui_gradv" || n.StartsWith("ui_glass") || n.StartsWith("ui_round")
                || n.StartsWith("ui_hairline") || n.StartsWith("ui_shadow")
                || n.StartsWith("ui_sheen") || n.StartsWith("ui_rounded");
        }

        private static int Leftovers(Transform root)
        {
            int n = 0;
            Sprite pokoj = null;
            foreach (var im in root.GetComponentsInChildren<Image>(true))
            {
                // Checks activeSelf, not activeInHierarchy, so active images under inactive
                // parents are still processed.
                if (im == null || !im.gameObject.activeSelf) continue;
                string nazwa = im.gameObject.name;
                // obrysy to za dużo — schodzą
                if ((nazwa == "Shadow" || nazwa == "SheenTop" || nazwa == "Hairline"
                     || nazwa == "TileEdge" || nazwa == "Rim" || nazwa == "Edge" || nazwa == "Glow")
                    && IsOldSprite(im.sprite))
                {
                    im.gameObject.SetActive(false);
                    n++;
                    continue;
                }
                if (!IsOldSprite(im.sprite)) continue;
                // gradient — schodzi
                if (im.sprite.name == "ui_gradv")
                {
                    im.gameObject.SetActive(false);
                    n++;
                    continue;
                }
                // kafelki i panele — na nowy sprite panelu
                if (pokoj == null) pokoj = HudSkin.SoftPanelSprite;
                if (pokoj == null) continue;
                im.sprite = pokoj;
                im.type = Image.Type.Sliced;
                im.pixelsPerUnitMultiplier = 1f;
                n++;
                var fx = im.GetComponent<UiButtonFx>();
                if (fx != null) fx.RebaseTint();
            }
            return n;
        }

        private static void Legacy(Transform root)
        {
            Sprite logo = null;

            // 1. tekstowy napis zastępujemy obrazkiem
            foreach (var tmp in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp == null) continue;
                string n = tmp.gameObject.name;
                if (n != "Hero" && n != "BrandRide") continue;
                // The text is disabled before the duplicate check, so on a repeat call it stays
                // hidden behind the logo that already exists.
                tmp.enabled = false;
                if (tmp.transform.Find(LogoGo) != null) continue;
                if (logo == null) logo = Resources.Load<Sprite>(LogoRes);
                // If the logo cannot be loaded, this text is shown again and Legacy returns at
                // once, skipping the later texts and the old-logo pass below.
                if (logo == null) { tmp.enabled = true; return; }

                var go = new GameObject(LogoGo, typeof(RectTransform), typeof(Image));
                var r = go.GetComponent<RectTransform>();
                r.SetParent(tmp.transform, false);
                // The height is at least 40, otherwise 1.15 times the font size, and the width
                // follows the sprite's aspect. For example, fontSize 60 gives 69 high, and a 360
                // by 100 logo gives a width of 248.4.
                float wys = Mathf.Max(40f, tmp.fontSize * 1.15f);
                float k = logo.rect.height > 0 ? logo.rect.width / logo.rect.height : 3.6f;
                // Anchored and pivoted at the left middle of the text rect, so the logo starts
                // where the text starts.
                r.anchorMin = new Vector2(0f, 0.5f);
                r.anchorMax = new Vector2(0f, 0.5f);
                r.pivot = new Vector2(0f, 0.5f);
                r.anchoredPosition = Vector2.zero;
                r.sizeDelta = new Vector2(wys * k, wys);
                var im = go.GetComponent<Image>();
                im.sprite = logo;
                im.preserveAspect = true;
                im.raycastTarget = false;
                im.color = Color.white;
            }

            // 2. stare obrazkowe logo chowamy
            foreach (var im in root.GetComponentsInChildren<Image>(true))
            {
                if (im == null || im.sprite == null) continue;
                string n = im.gameObject.name;
                if (n != "Logo" && n != "LogoBadge") continue;
                string s = im.sprite.name;
                if (s != "logo_bramevel_badge2" && s != "logo_bramevel_badge3" && s != "logo_garvoria")
                    continue;
                // tylko gdy obok jest napis, który dostał logo
                Transform p = im.transform.parent;
                // && binds tighter than ||, so the image is hidden only when its parent has a
                // child named Hero or BrandRide.
                if (p == null || p.Find("Hero") == null && p.Find("BrandRide") == null) continue;
                im.gameObject.SetActive(false);
            }
        }
    }
}
