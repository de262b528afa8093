/*
 * Shows a burst of raindrops over the whole screen. The static Show creates one persistent overlay
 * object on first use, clamps the intensity to 0..1 and spawns a batch of image drops. Each drop
 * stays hidden until its own random start time. Update then fades and shrinks it, slides large
 * drops downward, and destroys each drop when its lifetime ends. Repeated calls add batches to the
 * same list, so overlapping showers pile up. Timing uses unscaled time, so drops keep animating
 * while the game's time scale is zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Krople na szybie podczas ulewy: kropelki na overlayu ekranu, zanik po
    /// kilku sekundach. Intensywność 0..1 skaluje liczbę kropel.
    /// </summary>
    public class RuchKrople : MonoBehaviour
    {
        /// <summary>
        /// Single instance shared by every Show call; it is created on the first call and survives
        /// scene loads.
        /// </summary>
        static RuchKrople inst;
        class Kropla
        {
            public RectTransform rt;
            public Image img;
            /// <summary>
            /// t0 is the unscaled time the drop appears, life its duration in seconds, slide the
            /// downward travel in reference pixels (zero for small drops).
            /// </summary>
            public float t0, life, slide;
            public Color c; public Vector2 p0;
        }
        readonly List<Kropla> drops = new List<Kropla>();
        readonly System.Random rnd = new System.Random();
        Sprite sprite;
        /// <summary>
        /// Reference resolution given to the scaler, so all positions and sizes below are in these
        /// units whatever the real screen size.
        /// </summary>
        const float W = 1920, H = 1080;

        public static void Show(float intensity)
        {
            if (inst == null)
            {
                var g = new GameObject("RuchKrople");
                DontDestroyOnLoad(g);
                inst = g.AddComponent<RuchKrople>();
            }
            inst.Spawn(Mathf.Clamp01(intensity));
        }

        void Awake()
        {
            var cv = gameObject.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the drops above overlay canvases that have a lower order.
            cv.sortingOrder = 5000;
            var sc = gameObject.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(W, H);
            sc.matchWidthOrHeight = 0.5f;

            // Without the texture, sprite stays null and the Image components draw plain tinted
            // rectangles.
            var tex = Resources.Load<Texture2D>("Ruch/kropla");
            if (tex != null)
                sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                       new Vector2(0.5f, 0.5f), 100f);
            else
                Debug.LogWarning("[ruch] brak Resources/Ruch/kropla — krople na ekranie bez sprite'a");
        }

        void Spawn(float k)
        {
            // Drop count grows linearly with intensity: 50 at 0, 90 at 0.5, 130 at 1.
            int n = Mathf.RoundToInt(50 + 80 * k);
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("kropla");
                go.transform.SetParent(transform, false);
                var img = go.AddComponent<Image>();
                img.sprite = sprite;
                // Drops never catch clicks meant for the UI underneath.
                img.raycastTarget = false;
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                bool big = rnd.NextDouble() < 0.15; // kilka okazałych kropel
                float s = big ? 90f + (float)rnd.NextDouble() * 70f
                              : 12f + (float)rnd.NextDouble() * 50f;
                // Height is 0.9 to 1.4 times the width; a 30-unit drop gets a height between 27
                // and 42.
                rt.sizeDelta = new Vector2(s, s * (0.9f + (float)rnd.NextDouble() * 0.5f));
                // With a centred anchor, offsets run from -960 to 960 horizontally and -540 to 540
                // vertically, which covers the reference screen.
                Vector2 p = new Vector2((float)(rnd.NextDouble() - 0.5f) * W,
                                        (float)(rnd.NextDouble() - 0.5f) * H);
                rt.anchoredPosition = p;
                var c = new Color(0.85f, 0.93f, 1f, big ? 0.38f : 0.22f + (float)rnd.NextDouble() * 0.3f);
                img.color = c;
                img.enabled = false; // ujawni się ze swoim t0
                drops.Add(new Kropla
                {
                    rt = rt, img = img, c = c, p0 = p,
                    t0 = Time.unscaledTime + (float)rnd.NextDouble() * 0.45f,
                    life = 2.5f + (float)rnd.NextDouble() * 3.5f,
                    slide = big ? 40f + (float)rnd.NextDouble() * 120f : 0f,
                });
            }
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                float u = (now - d.t0) / d.life;
                if (u < 0) continue; // jeszcze niewidoczna (delay)
                if (u >= 1f) { Destroy(d.rt.gameObject); drops.RemoveAt(i); continue; }
                if (!d.img.enabled) d.img.enabled = true;
                // alpha: długo trzyma, pod koniec opada
                float a = u < 0.45f ? 1f : 1f - (u - 0.45f) / 0.55f;
                a = Mathf.SmoothStep(0f, 1f, a);
                var c = d.c; c.a *= a;
                d.img.color = c;
                // skala maleje lekko; duże krople zjeżdżają po szybie
                float scl = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((u - 0.4f) / 0.6f));
                d.rt.localScale = new Vector3(scl, scl, 1f);
                // The eased slide reaches its full distance exactly as the drop's life ends.
                if (d.slide > 0f)
                    d.rt.anchoredPosition = d.p0
                        + Vector2.down * (d.slide * Mathf.SmoothStep(0f, 1f, u));
            }
        }
    }
}
