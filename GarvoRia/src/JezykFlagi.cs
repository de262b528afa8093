/*
 * Builds a pair of clickable flags, Polish and English, that switch the game's language, with both
 * flag images drawn in code. Wstaw adds a picker under a parent and reuses any existing child
 * named JezykFlagi. Each flag is a framed button with the flag image inside. A click calls
 * Jezyk.Ustaw, then recolours every picker so the chosen frame is lime. Dopilnuj, which
 * JezykNapisy calls about once a second, places pickers on the player card and the login panel
 * whenever they exist.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    public sealed class JezykFlagi : MonoBehaviour
    {
        /// <summary>
        /// Flag image size. Each frame is 6 larger, leaving a 3-unit border, and the picker is 46·2
        /// + 10 = 102 wide with flag centres at ±28.
        /// </summary>
        const float FlagaW = 46f, FlagaH = 30f;
        const float Odstep = 10f;
        public static JezykFlagi Wstaw(RectTransform rodzic, Vector2 kotwica, Vector2 pozycja, float skala = 1f)
        {
            // A null parent gives null; a parent that already has a JezykFlagi child gets that
            // picker back, so repeated calls never stack pickers.
            if (rodzic == null) return null;
            var istn = rodzic.Find("JezykFlagi");
            if (istn != null) return istn.GetComponent<JezykFlagi>();
            var go = new GameObject("JezykFlagi", typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(rodzic, false);
            rt.anchorMin = rt.anchorMax = kotwica;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pozycja;
            rt.sizeDelta = new Vector2(FlagaW * 2 + Odstep, FlagaH);
            rt.localScale = Vector3.one * skala;
            var f = go.AddComponent<JezykFlagi>();
            f.ramkaPl = f.Flaga(rt, "FlagaPL", -(FlagaW / 2 + Odstep / 2), Polska(), false);
            f.ramkaEn = f.Flaga(rt, "FlagaEN", FlagaW / 2 + Odstep / 2, Angielska(), true);
            f.Zaznacz();
            return f;
        }

        Image ramkaPl, ramkaEn;

        /// <summary>
        /// The frame Image is the button's target, and the flag image ignores raycasts, so clicks
        /// land on the frame. With the transition set to None, Zaznacz's colours are the only
        /// feedback.
        /// </summary>
        Image Flaga(RectTransform rodzic, string nazwa, float x, Sprite obraz, bool en)
        {
            var go = new GameObject(nazwa, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(rodzic, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(FlagaW + 6, FlagaH + 6);
            var ramka = go.GetComponent<Image>();
            var img = new GameObject("Obraz", typeof(RectTransform), typeof(Image));
            var irt = (RectTransform)img.transform;
            irt.SetParent(rt, false);
            irt.anchorMin = irt.anchorMax = irt.pivot = new Vector2(0.5f, 0.5f);
            irt.sizeDelta = new Vector2(FlagaW, FlagaH);
            var grafika = img.GetComponent<Image>(); grafika.sprite = obraz; grafika.raycastTarget = false;
            var przycisk = go.GetComponent<Button>();
            przycisk.targetGraphic = ramka;
            przycisk.transition = Selectable.Transition.None;
            przycisk.onClick.AddListener(() =>
            {
                Jezyk.Ustaw(en);
                // Ustaw re-meshes texts but doesn't touch the pickers, so they are recoloured
                // here.
                OdswiezWszystkie();
            });
            return ramka;
        }

        /// <summary>
        /// Re-applies the highlight when a picker is shown again, since the language may have
        /// changed while it was hidden.
        /// </summary>
        void OnEnable() { Zaznacz(); }

        void Zaznacz()
        {
            // AddComponent runs OnEnable before Wstaw has made the frames, so this returns then;
            // Wstaw calls it again afterwards.
            if (ramkaPl == null || ramkaEn == null) return;
            var limonka = HudSkin.Lime;
            var szara = new Color(0.02f, 0.04f, 0.12f, 0.85f);
            ramkaPl.color = Jezyk.En ? szara : limonka;
            ramkaEn.color = Jezyk.En ? limonka : szara;
        }

        public static Sprite ObrazPolski => Polska();
        public static Sprite ObrazAngielski => Angielska();

        public static void OdswiezWszystkie()
        {
            foreach (var f in Object.FindObjectsByType<JezykFlagi>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                f.Zaznacz();
        }

        public static void Dopilnuj()
        {
            // The player card gets a picker only while MenuGlowne2 isn't active, and its Stripes
            // child is hidden to make room.
            var card = MenuGlowne2.Aktywny ? null : GameObject.Find("PlayerCard");
            if (card != null && card.transform.Find("JezykFlagi") == null)
            {
                var pas = card.transform.Find("Stripes");
                if (pas != null) pas.gameObject.SetActive(false);
                Wstaw((RectTransform)card.transform, new Vector2(1f, 0.5f), new Vector2(-127f, 0), 1f);
            }
            // The login panel is found through LoginGate or, failing that, by the names of scene
            // objects.
            var gate = LoginGate.Current;
            Transform login = gate != null && gate.loginRoot != null ? gate.loginRoot.transform : null;
            var login_canvas = login != null ? login.parent : null;
            if (login_canvas == null)
            {
                var lc = GameObject.Find("LoginCanvas");
                login_canvas = lc != null ? lc.transform : null;
                if (login == null && login_canvas != null) login = login_canvas.Find("LoginRoot");
            }
            // A picker sitting directly on the login canvas, rather than on the login panel, is
            // removed on every pass.
            var blad = login_canvas != null ? login_canvas.Find("JezykFlagi") : null;
            if (blad != null) Destroy(blad.gameObject);
            if (login != null && login.Find("JezykFlagi") == null)
                Wstaw((RectTransform)login, new Vector2(1f, 1f), new Vector2(-160.65f, -62f), 1.15f);
        }

        /// <summary>
        /// Each sprite is made once and shared by all pickers.
        /// </summary>
        static Sprite sprPl, sprEn;

        static Sprite Polska()
        {
            if (sprPl != null) return sprPl;
            var tex = new Texture2D(92, 60, TextureFormat.RGBA32, false) { name = "flaga_pl" };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            var biel = new Color32(245, 247, 250, 255);
            var czer = new Color32(220, 20, 60, 255);
            var px = new Color32[92 * 60];
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 92; x++)
                    px[y * 92 + x] = y >= 30 ? biel : czer;
            tex.SetPixels32(px);
            // Uploads the texture without mipmaps and frees its CPU copy.
            tex.Apply(false, true);
            return sprPl = Sprite.Create(tex, new Rect(0, 0, 92, 60), new Vector2(0.5f, 0.5f), 100f);
        }
        static Sprite Angielska()
        {
            if (sprEn != null) return sprEn;
            var tex = new Texture2D(92, 60, TextureFormat.RGBA32, false) { name = "flaga_en" };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            var biel = new Color32(245, 247, 250, 255);
            var czer = new Color32(200, 16, 46, 255);
            var granat = new Color32(1, 33, 105, 255);
            var px = new Color32[92 * 60];
            const float w = 92f, h = 60f;
            float pal = Mathf.Sqrt(w * w + h * h);
            for (int y = 0; y < 60; y++)
                for (int x = 0; x < 92; x++)
                {
                    float px0 = x + 0.5f, py0 = y + 0.5f;
                    // d1 and d2 are each pixel's distance from the two corner-to-corner diagonals,
                    // divided by the diagonal length √(92²+60²) ≈ 109.8; at the centre (46, 30),
                    // both are zero.
                    float d1 = Mathf.Abs(h * px0 - w * py0) / pal;
                    float d2 = Mathf.Abs(h * px0 + w * py0 - h * w) / pal;
                    float dx = Mathf.Abs(px0 - 92f / 2f), dy = Mathf.Abs(py0 - 60f / 2f);
                    // Later tests overwrite earlier ones: a blue ground, white within 6 of a
                    // diagonal, red within 2.2, then the upright cross, white within 10 and red
                    // within 6 of the centre lines, painted last so it covers the diagonals.
                    var c = granat;
                    if (d1 < 6f || d2 < 6f) c = biel;
                    if (d1 < 2.2f || d2 < 2.2f) c = czer;
                    if (dx < 10f || dy < 10f) c = biel;
                    if (dx < 6f || dy < 6f) c = czer;
                    px[y * 92 + x] = c;
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return sprEn = Sprite.Create(tex, new Rect(0, 0, 92, 60), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
