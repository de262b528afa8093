/*
 * Swaps a stage tile's photo, labels and icons between a runner version and the original, per UI
 * component. The first time a setter touches a component, it records that component's original
 * value in a static dictionary. After that it shows either the runner value or the recorded
 * original, so calling it again with bieg false restores the tile. Napis registers its labels in
 * napisy so that JedzNaBiegnij skips them. Images come from Obrazek, which caches sprites by name,
 * and elements are located by Znajdz.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Podmiana kafli na etap dla biegacza: zdjęcie, napisy i ikony z Resources/BiegKafle.
    // Oryginały są zapamiętywane, żeby po powrocie do kolarza przywrócić kafel.
    public static class BiegKafle
    {
        /// <summary>
        /// Original photo state. An aspect of 0 means the photo had no AspectRatioFitter; Zdjecie
        /// only writes positive ratios, so in that case the ratio is left alone.
        /// </summary>
        struct Oryg
        {
            public Sprite sprite;
            public float aspect;
        }

        static readonly Dictionary<Image, Oryg> orygZdjec = new Dictionary<Image, Oryg>();

        static readonly Dictionary<Image, Sprite> orygIkon = new Dictionary<Image, Sprite>();
        static readonly Dictionary<TMP_Text, string> orygTekstow = new Dictionary<TMP_Text, string>();
        static readonly HashSet<TMP_Text> napisy = new HashSet<TMP_Text>();
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        // Zdjęcie zmiennika z Resources/BiegKafle/<nazwa>.
        public static Sprite Obrazek(string nazwa)
        {
            if (string.IsNullOrEmpty(nazwa))
                return null;
            Sprite sprite;
            // The null test uses Unity's overloaded comparison, so a cached sprite that has since
            // been destroyed is rebuilt instead of returned.
            if (cache.TryGetValue(nazwa, out sprite) && sprite != null)
                return sprite;
            var tex = Resources.Load<Texture2D>("BiegKafle/" + nazwa);
            // Missing textures are not cached, so every call for such a name loads again and logs
            // the warning again.
            if (tex == null)
            {
                Debug.LogWarning("[bieg] brak obrazka Resources/BiegKafle/" + nazwa);
                return null;
            }
            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "bieg_" + nazwa;
            cache[nazwa] = sprite;
            return sprite;
        }

        // Zdjęcie na kaflu wraz z proporcjami AspectRatioFitter; bez obrazka zmiennika
        // wraca oryginalne zdjęcie i jego proporcje.
        public static void Zdjecie(Transform karta, string nazwa, bool bieg)
        {
            Transform element = Znajdz(karta, "Photo");
            var image = element != null ? element.GetComponent<Image>() : null;
            if (image == null)
                return;
            var fitter = element.GetComponent<AspectRatioFitter>();
            // The original is captured only on the first visit, so later calls never overwrite it
            // with a runner image that is already showing.
            if (!orygZdjec.ContainsKey(image))
                orygZdjec[image] = new Oryg
                {
                    sprite = image.sprite,
                    aspect = fitter != null ? fitter.aspectRatio : 0f
                };
            Sprite sprite = bieg ? Obrazek(nazwa) : null;
            float proporcja;
            if (sprite != null)
                proporcja = sprite.rect.width / sprite.rect.height;
            else
            {
                Oryg oryg = orygZdjec[image];
                sprite = oryg.sprite;
                proporcja = oryg.aspect;
            }
            if (image.sprite != sprite)
                image.sprite = sprite;
            // Skips the write when the ratio already matches within 0.001. A ratio of 0 keeps the
            // current fitter value.
            if (fitter != null && proporcja > 0f && Mathf.Abs(fitter.aspectRatio - proporcja) > 0.001f)
                fitter.aspectRatio = proporcja;
        }

        public static void Tytul(Transform karta, string tekst, bool bieg)
        {
            Napis(karta, "Title", tekst, bieg);
        }

        public static void Napis(Transform root, string nazwa, string tekst, bool bieg)
        {
            Transform element = Znajdz(root, nazwa);
            var text = element != null ? element.GetComponent<TMP_Text>() : null;
            if (text == null)
                return;
            // The same dictionary is used by JedzNaBiegnij, so a label recorded there is restored
            // here too; labels set here are left alone by JedzNaBiegnij.
            if (!orygTekstow.ContainsKey(text))
                orygTekstow[text] = text.text;
            // Marks the label as explicitly set, so JedzNaBiegnij will not apply its word
            // replacement on top of this text.
            napisy.Add(text);
            // With bieg false, the text recorded on the first visit comes back and tekst is
            // ignored.
            string docelowy = bieg ? tekst : orygTekstow[text];
            if (text.text != docelowy)
                text.text = docelowy;
        }

        public static void Ikona(Transform karta, string nazwa, bool bieg)
        {
            IkonaObiektu(karta, "Ico", nazwa, bieg);
        }

        public static void IkonaObiektu(Transform root, string obiekt, string nazwa, bool bieg)
        {
            Transform element = Znajdz(root, obiekt);
            var image = element != null ? element.GetComponent<Image>() : null;
            if (image == null)
                return;
            // As with photos, the original icon is captured once. A false bieg, or a missing
            // runner image, falls back to it.
            if (!orygIkon.ContainsKey(image))
                orygIkon[image] = image.sprite;
            Sprite sprite = bieg ? Obrazek(nazwa) : null;
            if (sprite == null)
                sprite = orygIkon[image];
            if (image.sprite != sprite)
                image.sprite = sprite;
        }

        // Zachęty tekstowe "JEDŹ" — na etapie dla biegacza "BIEGNIJ".
        public static void JedzNaBiegnij(Transform root, bool bieg)
        {
            if (root == null)
                return;
            // The true argument makes the search include inactive children, so hidden labels are
            // converted too.
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                string oryginal;
                if (napisy.Contains(text))
                    continue;
                // A label already recorded is rebuilt from its stored original even though its
                // current text may read BIEGNIJ and no longer contain the word.
                if (!orygTekstow.TryGetValue(text, out oryginal))
                {
                    // The match is ordinal and covers only "JEDŹ" and "Jedź". Labels with other
                    // casing, and empty labels, are never recorded.
                    if (string.IsNullOrEmpty(text.text)
                        || (text.text.IndexOf("JEDŹ", System.StringComparison.Ordinal) < 0
                            && text.text.IndexOf("Jedź", System.StringComparison.Ordinal) < 0))
                        continue;
                    oryginal = text.text;
                    orygTekstow[text] = oryginal;
                }
                // Replacement always starts from the original, so repeated calls do not compound;
                // for example "Jedź dalej" becomes "Biegnij dalej" and returns to "Jedź dalej".
                string docelowy = bieg
                    ? oryginal.Replace("JEDŹ", "BIEGNIJ").Replace("Jedź", "Biegnij")
                    : oryginal;
                if (text.text != docelowy)
                    text.text = docelowy;
            }
        }

        // Szukacz po nazwie, także wśród nieaktywnych dzieci.
        // GameObject.Find nie — szuka tylko obiektów aktywnych.
        static Transform Znajdz(Transform root, string name)
        {
            if (root == null)
                return null;
            // Depth-first and pre-order: the root is checked first, then each child subtree in
            // index order, and the first match wins.
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = Znajdz(root.GetChild(i), name);
                if (child != null)
                    return child;
            }
            return null;
        }
    }
}
