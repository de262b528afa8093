/*
 * Renders one graphic off-screen. A hidden root on layer Warstwa holds a manually driven
 * orthographic camera and a camera-space canvas. Buduj picks the style builder that fills a
 * 1080-wide card, which is drawn at double size and downsampled into an RGB24 Texture2D. Gamma is
 * true only during a render in a Linear colour-space project. The finally block resets Gamma and
 * restores the active render texture, then releases the temporaries and destroys the root.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static GarvoRia.Grafika.GrafikaUi;

namespace GarvoRia.Grafika
{
    public static class GrafikaRender
    {
        public const int Warstwa = 29;  // User Layer 29

        // Render 2x i usrednienie do 1x (wygladzanie krawedzi).
        const int Mnoznik = 2;

        public const int Szerokosc = 1080;
        public const int Szer = Szerokosc;

        /// <summary>
        /// Post is 1440 px tall and Relacja 1920 px; every other format, including Kwadrat, is a
        /// 1080 px square.
        /// </summary>
        public static int Wysokosc(GrafikaFormat f) => f switch
        {
            GrafikaFormat.Post => 1440,
            GrafikaFormat.Relacja => 1920,
            _ => Szerokosc,
        };

        public static bool Gamma { get; private set; }

        /// <summary>Buduje grafike i renderuje ja do Texture2D (RGB24, bez mipow).</summary>
        public static Texture2D Renderuj(GrafikaDane d, GrafikaStyl styl, GrafikaFormat f, GrafikaOpcje o)
        {
            int w = Szerokosc, h = Wysokosc(f);
            var z = GrafikaZasoby.Wczytaj();

            var roze = new GameObject("GrafikaRender") { hideFlags = HideFlags.HideAndDontSave, layer = Warstwa };
            RenderTexture luz = null, rt = null;
            var prev = RenderTexture.active;
            Gamma = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // Render textures use linear read/write in a Linear project and sRGB otherwise; the
            // canvas keeps vertex colours in gamma space in the Linear case.
            var trybRw = Gamma ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB;

            try
            {
                roze.transform.position = new Vector3(0f, -20000f, 0f);  // poza widokiem sceny

                var kamGo = new GameObject("kamera") { hideFlags = HideFlags.HideAndDontSave, layer = Warstwa };
                kamGo.transform.SetParent(roze.transform, false);
                var kam = kamGo.AddComponent<Camera>();
                kam.enabled = false;                     // renderowana recznie
                kam.clearFlags = CameraClearFlags.SolidColor;
                kam.backgroundColor = Color.black;
                kam.cullingMask = 1 << Warstwa;
                kam.orthographic = true;
                // Orthographic size is half the view height, so the camera frames 2h units,
                // matching the doubled canvas and render target.
                kam.orthographicSize = h * Mnoznik * 0.5f;
                kam.nearClipPlane = 0.01f;
                kam.farClipPlane = 50f;
                kam.allowHDR = false;
                kam.allowMSAA = false;
                kam.useOcclusionCulling = false;

                // Double-size target, 2w × 2h, with a 24-bit depth buffer.
                luz = RenderTexture.GetTemporary(w * Mnoznik, h * Mnoznik, 24, RenderTextureFormat.ARGB32, trybRw);
                kam.targetTexture = luz;

                var coGo = new GameObject("plotno", typeof(RectTransform)) { hideFlags = HideFlags.HideAndDontSave, layer = Warstwa };
                coGo.transform.SetParent(roze.transform, false);
                var canvas = coGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = kam;
                canvas.planeDistance = 1f;
                // With scaleFactor 2, builders lay out in 1080-wide units while drawing at the
                // doubled resolution.
                canvas.scaleFactor = Mnoznik;
                canvas.pixelPerfect = false;
                canvas.vertexColorAlwaysGammaSpace = Gamma;

                var karta = Box(coGo.transform, "karta", 0, 0, w, h);
                Buduj(styl, karta, d, f, o, z);

                // Text is encoded and canvases laid out. Then every TMP text, including inactive
                // ones, rebuilds its mesh, and the canvases update again, so the single Render
                // call sees final geometry.
                KodujTeksty(karta);
                Canvas.ForceUpdateCanvases();
                foreach (var txt in karta.GetComponentsInChildren<TMPro.TMP_Text>(true)) txt.ForceMeshUpdate(true, true);
                Canvas.ForceUpdateCanvases();
                kam.Render();

                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, trybRw);
                Graphics.Blit(luz, rt);  // 2x -> 1x: usrednienie probek
                RenderTexture.active = rt;
                // The last constructor argument marks the texture as linear in a Linear project.
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false, Gamma) { name = $"Grafika {styl} {f}" };
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                tex.Apply(false, false);
                // The camera is detached from luz before luz is released in finally.
                kam.targetTexture = null;

                // W Linear: te same bajty przepisane do tekstury sRGB.
                if (!Gamma) return tex;
                var srgb = new Texture2D(w, h, TextureFormat.RGB24, false, false) { name = tex.name };
                srgb.LoadRawTextureData(tex.GetRawTextureData<byte>());
                srgb.Apply(false, false);
                UnityEngine.Object.DestroyImmediate(tex);
                return srgb;
            }
            finally
            {
                // Outside a render call, other code always reads Gamma as false.
                Gamma = false;
                GrafikaUi.ZwolnijSurowe();
                RenderTexture.active = prev;
                if (luz != null) RenderTexture.ReleaseTemporary(luz);
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // Destroy is used in play mode; outside it, DestroyImmediate is used, because
                // deferred destruction needs the player loop.
                if (Application.isPlaying) UnityEngine.Object.Destroy(roze);
                else UnityEngine.Object.DestroyImmediate(roze);
            }
        }

        static void Buduj(GrafikaStyl styl, RectTransform karta, GrafikaDane d, GrafikaFormat f, GrafikaOpcje o, GrafikaZasoby z)
        {
            // Styles not listed here fall back to the report builder.
            switch (styl)
            {
                case GrafikaStyl.Transmisja: GrafikaTransmisja.Zbuduj(karta, d, f, o, z); break;
                case GrafikaStyl.Telemetria: GrafikaTelemetria.Zbuduj(karta, d, f, o, z); break;
                case GrafikaStyl.Plakat: GrafikaPlakat.Zbuduj(karta, d, f, o, z); break;
                case GrafikaStyl.Led: GrafikaLed.Zbuduj(karta, d, f, o, z); break;
                default: GrafikaRaport.Zbuduj(karta, d, f, o, z); break;
            }
        }
    }
}
