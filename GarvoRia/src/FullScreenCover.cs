using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Tło na cały ekran bez pasów: obraz kadrowany (envelope) w proporcji sprite'a.</summary>
    public static class FullScreenCover
    {
        public static AspectRatioFitter EnsureCover(Image img)
        {
            if (img == null) return null;
            var fit = img.GetComponent<AspectRatioFitter>();
            if (fit == null) fit = img.gameObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            var sp = img.sprite;
            fit.aspectRatio = sp != null && sp.texture != null ? (float)sp.texture.width / Mathf.Max(1, sp.texture.height) : 16f / 9f;
            return fit;
        }

        /// <summary>Wkłada rozciągnięty obraz w przycinającego rodzica na jego miejscu, żeby nadmiar nie wystawał.</summary>
        public static void Wrap(RectTransform rt)
        {
            if (rt == null || rt.parent == null || rt.parent.name == rt.name + "Cover") return;
            var box = EventUi.Rect(rt.name + "Cover", rt.parent);
            box.SetSiblingIndex(rt.GetSiblingIndex());
            box.gameObject.AddComponent<RectMask2D>();
            rt.SetParent(box, false);
        }
    }
}
