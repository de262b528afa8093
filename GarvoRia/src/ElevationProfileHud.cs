using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GarvoRia
{
    /// <summary>
    /// Profil wysokosciowy na dole ekranu.
    /// Tablica wysokosci liczona RAZ na trase (ponowne liczenie tylko gdy hud.path
    /// wskazuje inny RoadPath). Update tylko odczytuje gotowy profil, bez Sample() per klatka.
    /// </summary>
    public class ElevationProfileHud : MonoBehaviour
    {
        public HudV3Controller hud;
        // RawImage z profilem — wypelnienie runtime Texture2D, zero assetow
        public RawImage profileImg;
        // Znacznik pozycji zawodnika na krzywej (anchoredPosition)
        public RectTransform marker;
        // Napis wysokosci LIVE
        public TMP_Text altText;
        // Pozostale przewyzszenie do konca trasy
        public TMP_Text remainText;
        // Napisy osi X, od startu do mety
        public TMP_Text[] axisTexts;

        // rozmiar tekstury profilu
        private const int W = 512;
        private const int H = 96;
        // kolor linii i jasne wypelnienie pod nia
        private static readonly Color ColLine = new Color(0.792f, 0.965f, 0.012f, 1f);
        private static readonly Color ColFill = new Color(0.55f, 0.72f, 0.05f, 0.55f);  // zolty, wyblakly pod linia
        private static readonly Color ColBg   = new Color(0f, 0f, 0f, 0f);              // przezroczyste — tylko krzywa

        private RoadPath baked;
        private Texture2D tex;
        /// <summary>
        /// Filled only by Bake; stays null until a path has been seen, which Update checks before
        /// indexing.
        /// </summary>
        private float[] profile;   // wysokosc w metrach, 360 probek wzdluz trasy
        private float minH, maxH;
        private float totalLen;
        /// <summary>
        /// Starts at int.MinValue so the first real altitude always differs and the text is set
        /// once.
        /// </summary>
        private int lastAltM = int.MinValue;

        /// <summary>Slupek mety z napisem META, tworzony przy pierwszej potrzebie.</summary>
        private RectTransform finishMark;

        void Update()
        {
            var path = hud != null ? hud.path : null;
            if (path == null) return;
            // Reference comparison: baking runs once per RoadPath object, not per frame.
            if (path != baked) Bake(path);
            if (profile == null) return;

            float cur = hud.LastDistance; // odczyt bez drugiego FindObjects/Sample
            // Loops wrap distance through the path; open routes use Repeat, so distance past the
            // end starts over at 0. Under 1 m of length pins the marker to the start.
            float frac = totalLen > 1f ? (path.loop ? path.Wrap(cur) : Mathf.Repeat(cur, totalLen)) / totalLen : 0f;

            UpdateFinishMark(path);

            if (marker != null && profileImg != null)
            {
                var rt = profileImg.rectTransform;
                float w = rt.rect.width;
                // Nearest sample to the fraction; with 360 samples, frac 0.5 gives index 180.
                int idx = Mathf.Clamp(Mathf.RoundToInt(frac * (profile.Length - 1)), 0, profile.Length - 1);
                // Same 0.08 + 0.84 * norm mapping as the texture in Bake, so the marker sits on
                // the drawn curve; a route under 1 m of spread is shown mid-height.
                float norm = (maxH - minH) > 1f ? (profile[idx] - minH) / (maxH - minH) : 0.5f;
                // znacznik siedzi na krzywej profilu w miejscu zawodnika
                marker.anchoredPosition = new Vector2(frac * w - w * 0.5f,
                    rt.rect.height * (0.08f + 0.84f * norm) - rt.rect.height * 0.5f);

                int altM = Mathf.RoundToInt(profile[idx]); // wysokosc w metrach
                if (altText != null && altM != lastAltM) { lastAltM = altM; altText.SetText("{0} m", altM); }

                // The climb sum walks the rest of the profile, so it runs only every 30th frame
                // and the text can lag.
                if (remainText != null && Time.frameCount % 30 == 0)
                {
                    // pozostale przewyzszenie: suma podejsc do konca profilu
                    float remainUp = 0f;
                    // Only rises count; descents do not reduce the remaining climb.
                    for (int i = idx; i < profile.Length - 1; i++)
                        if (profile[i + 1] > profile[i]) remainUp += profile[i + 1] - profile[i];
                    remainText.text = "+" + Mathf.RoundToInt(remainUp) + " m";
                }
            }
        }

        /// <summary>Ustawia slupek mety na osi profilu; ukrywa go, gdy meta nie jest znana.</summary>
        private void UpdateFinishMark(RoadPath path)
        {
            if (profileImg == null) return;

            float finishDist = 0f;
            // A zero-length route hides the finish mark even if a finish spot exists.
            bool has = totalLen > 1f && FinishGate.Spot(path, out finishDist);
            if (!has)
            {
                if (finishMark != null && finishMark.gameObject.activeSelf) finishMark.gameObject.SetActive(false);
                return;
            }

            if (finishMark == null) finishMark = BuildFinishMark();
            if (!finishMark.gameObject.activeSelf) finishMark.gameObject.SetActive(true);
            var rt = profileImg.rectTransform;
            float w = rt.rect.width;
            finishMark.sizeDelta = new Vector2(3f, rt.rect.height);
            // With a centred anchor, x runs from -w/2 to +w/2; a finish at a quarter of the route
            // lands at -w/4.
            finishMark.anchoredPosition = new Vector2(finishDist / totalLen * w - w * 0.5f, 0f);
        }

        /// <summary>Slupek meta, anchorMin/Max 0.5/0.5 zeby suwak x = udzialu szerokosci wykresu.</summary>
        private RectTransform BuildFinishMark()
        {
            // Built on first need and parented to the profile image, so it moves and scales with
            // it.
            var go = new GameObject("MetaWydarzenia", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(profileImg.rectTransform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var img = go.GetComponent<Image>();
            img.color = Color.white;
            img.raycastTarget = false;

            var txt = new GameObject("Napis", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var trt = (RectTransform)txt.transform;
            trt.SetParent(rt, false);
            trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 1f);
            trt.pivot = new Vector2(0.5f, 0f);
            trt.sizeDelta = new Vector2(80f, 22f);
            trt.anchoredPosition = new Vector2(0f, 2f);
            // Font size follows altText at three quarters, never below 12.
            if (altText != null) { txt.font = altText.font; txt.fontSize = Mathf.Max(12f, altText.fontSize * 0.75f); }
            else txt.fontSize = 14f;
            txt.alignment = TextAlignmentOptions.Bottom;
            txt.color = Color.white;
            txt.raycastTarget = false;
            txt.text = "META";
            return rt;
        }

        private void Bake(RoadPath path)
        {
            baked = path;
            totalLen = path.TotalLength;
            if (axisTexts != null && axisTexts.Length > 1)
                for (int i = 0; i < axisTexts.Length; i++)
                {
                    if (axisTexts[i] == null) continue;
                    // Labels spread evenly from 0 to the full length; 4 labels on 12 km give 0,
                    // 4,0, 8,0 and 12,0 KM, using a comma as the decimal mark.
                    float km = totalLen / 1000f * i / (axisTexts.Length - 1f);
                    axisTexts[i].text = i == 0 ? "0 KM" : km.ToString("0.0").Replace('.', ',') + " KM";
                }

            // jeden raz na trase: 360 probek rowno rozlozonych wzdluz trasy
            int n = 360;
            profile = new float[n];
            minH = float.MaxValue; maxH = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                // Divisor n - 1 makes the last sample land exactly at totalLen.
                float d = totalLen * i / (n - 1f);
                path.Sample(d, out Vector3 p, out _);
                profile[i] = p.y;
            }
            // odszumienie (srednia kroczaca z 7 probek, dla petli zawija sie) + zakres
            var raw = (float[])profile.Clone();
            for (int i = 0; i < n; i++)
            {
                float s = 0f; int c = 0;
                for (int k = -3; k <= 3; k++)
                {
                    // Loops wrap the 7 sample window across the seam; open routes repeat the end
                    // samples instead.
                    int j = path.loop ? ((i + k) % n + n) % n : Mathf.Clamp(i + k, 0, n - 1);
                    s += raw[j]; c++;
                }
                profile[i] = s / c;
                if (profile[i] < minH) minH = profile[i];
                if (profile[i] > maxH) maxH = profile[i];
            }

            // The texture is created once and reused for later routes; only its pixels are
            // rewritten.
            if (tex == null)
            {
                tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                if (profileImg != null) profileImg.texture = tex;
            }
            var px = new Color[W * H];
            for (int i = 0; i < px.Length; i++) px[i] = ColBg;
            // At least 1 m, so a flat route does not divide by zero and draws at the 0.08 floor.
            float range = Mathf.Max(1f, maxH - minH);
            int lastY = -1;
            for (int x = 0; x < W; x++)
            {
                int idx = Mathf.Clamp(Mathf.RoundToInt(x / (float)(W - 1) * (n - 1)), 0, n - 1);
                float norm = (profile[idx] - minH) / range;
                // 8 % margin top and bottom keeps the line inside the texture; norm 1 gives y
                // about 87 of 95.
                int y = Mathf.RoundToInt((0.08f + 0.84f * norm) * (H - 1)); // poziom x, pole pod krzywa
                for (int by = 0; by <= y; by++) px[by * W + x] = ColFill;
                // krzywa nie moze przeskakiwac pikseli: pionowy odcinek miedzy sasiednimi kolumnami
                int y0 = lastY < 0 ? y : Mathf.Min(lastY, y);
                int y1 = lastY < 0 ? y : Mathf.Max(lastY, y);
                // A second pixel above each line pixel gives a 2 pixel thick line.
                for (int ly = y0; ly <= y1; ly++) { px[Mathf.Clamp(ly, 0, H - 1) * W + x] = ColLine; if (ly + 1 < H) px[(ly + 1) * W + x] = ColLine; }
                lastY = y;
            }
            tex.SetPixels(px);
            tex.Apply();
        }
    }
}
