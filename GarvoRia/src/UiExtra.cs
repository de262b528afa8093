/*
 * Purely visual UI helpers: several components animate a Graphic or RectTransform every frame on
 * unscaled time, so they keep moving while Time.timeScale is 0. One pointer handler repeats an
 * action while a button is held. A static pass darkens background images, picked out by texture
 * name. Two MaskableGraphic subclasses build pill and dot meshes themselves. The pulse and
 * panel-entry components cache their starting colour, scale or position and derive every frame
 * from that base, so outside changes to those values are overwritten while they run.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GarvoRia
{
    // =====================================================================
    // DROBNE EFEKTY UI — CZYSTO WIZUALNE
    // =====================================================================

    // ---------------------------------------------------------------------
    // Puls / oddychanie — spokojne, bez "efektu dyskotekowego"
    // 3 parametry: okres, amplituda skali, amplituda jasności
    // ---------------------------------------------------------------------
    public class UiPulse : MonoBehaviour
    {
        /// <summary>
        /// Full cycle length in seconds; Update clamps it to at least 0.2 s, so zero or a negative
        /// value cannot divide by zero.
        /// </summary>
        public float period = 1.8f;
        public float scaleAmp = 0.04f;
        public float alphaAmp = 0.28f;

        Graphic g;
        float baseA;
        Vector3 baseS;

        void Awake()
        {
            g = GetComponent<Graphic>();
            if (g != null) baseA = g.color.a;
            baseS = transform.localScale;
        }

        void Update()
        {
            // t runs 0..1 along a sine; with period 1.8 it peaks every 1.8 s of unscaled time.
            float t = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f / Mathf.Max(0.2f, period)) + 1f) * 0.5f; // 0..1
            if (g != null)
            {
                var c = g.color;
                // Alpha dips to baseA*(1-alphaAmp) at t=0 and returns to baseA at t=1; with 0.28
                // and baseA 1 it swings between 0.72 and 1 and never rises above the original.
                c.a = baseA * (1f - alphaAmp * (1f - t));
                g.color = c;
            }
            // Scale swings symmetrically around the cached base: 0.04 gives ±2%, i.e. 0.98..1.02
            // of baseS.
            transform.localScale = baseS * (1f + scaleAmp * (t - 0.5f));
        }
    }

    // ---------------------------------------------------------------------
    // Wjazd panelu: powiększenie + poślizg + zanik. Działa przy każdym
    // włączeniu panelu.
    // ---------------------------------------------------------------------
    public class UiPanelFx : MonoBehaviour
    {
        public float delay; // opóźnienie startu [s]
        public float duration = 0.22f;
        public float fromScale = 0.94f;
        public Vector2 slide = new Vector2(0f, -16f);
        /// <summary>
        /// Multiplies the final scale; Apply writes localScale directly, so a scale set elsewhere
        /// is overwritten unless it is passed in here.
        /// </summary>
        [NonSerialized] public float baseScale = 1f; // skala bazowa

        CanvasGroup cg;
        RectTransform rt;
        Vector2 basePos;
        bool posCached;
        float t;
        bool done;

        void Awake()
        {
            cg = GetComponent<CanvasGroup>();
            if (cg == null) cg = gameObject.AddComponent<CanvasGroup>();
            rt = transform as RectTransform;
            // Position is cached only here; if layout moves the panel later, Rebase is needed,
            // otherwise each entry slides back to the old position.
            if (rt != null) { basePos = rt.anchoredPosition; posCached = true; }
        }

        void OnEnable()
        {
            // Starting at -delay keeps k clamped to 0 (hidden, shrunk, offset) until delay seconds
            // have passed.
            t = -delay;
            done = false;
            // Applying 0 at once avoids one frame of the panel shown in its final state before the
            // first Update.
            Apply(0f);
        }

        /// Wołane po ustawieniu pozycji z zewnątrz — aktualna pozycja
        /// staje się bazową pozycją poślizgu.
        public void Rebase()
        {
            if (rt != null) { basePos = rt.anchoredPosition; posCached = true; }
        }

        void Update()
        {
            if (done) return;
            t += Time.unscaledDeltaTime;
            float k = duration <= 0f ? 1f : Mathf.Clamp01(t / duration);
            // Cubic ease-out: k=0.5 gives e=0.875, so most of the motion happens early.
            float e = 1f - Mathf.Pow(1f - k, 3f); // ease-out
            Apply(e);
            // Once done, Update stops writing alpha, scale and position until the next OnEnable.
            if (k >= 1f) done = true;
        }

        void Apply(float e)
        {
            if (cg != null) cg.alpha = e;
            float s = Mathf.Lerp(fromScale, 1f, e) * baseScale;
            transform.localScale = new Vector3(s, s, 1f);
            // The slide offset shrinks to zero as e reaches 1; with (0,-16) the panel starts 16
            // units below its base.
            if (posCached) rt.anchoredPosition = basePos + slide * (1f - e);
        }
    }

    // ---------------------------------------------------------------------
    // Przewijający się napis — gdy tekst nie mieści się w ramce rodzica,
    // przewija się w lewo i wraca, z postojem na obu końcach.
    // ---------------------------------------------------------------------
    [RequireComponent(typeof(TMP_Text))]
    public class UiMarquee : MonoBehaviour
    {
        [Tooltip("Prędkość przewijania [jednostki canvasu / s]")]
        public float speed = 26f;
        [Tooltip("Postój na początku i na końcu [s]")]
        public float pause = 1.1f;
        [Tooltip("Zapas za końcem tekstu, żeby ostatnia litera nie stykała się z krawędzią")]
        public float pad = 4f;

        TMP_Text text;
        RectTransform rt;
        RectTransform clip;
        string lastText;
        float x, wait;
        int dir = -1; // -1 = w lewo, 1 = w prawo
        /// <summary>
        /// Overflow width; -1 means not yet measured, and while it stays negative it is re-measured
        /// every frame.
        /// </summary>
        float over = -1f;

        void Awake()
        {
            text = GetComponent<TMP_Text>();
            rt = transform as RectTransform;
            clip = transform.parent as RectTransform;
        }

        void OnEnable() { Reset(); }

        void Reset()
        {
            x = 0f; dir = -1; wait = pause; over = -1f;
            if (rt != null) rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
        }

        void LateUpdate()
        {
            if (text == null || rt == null || clip == null) return;
            if (text.text != lastText)
            {
                lastText = text.text;
                Reset();
                // Example: preferred width 200, pad 4 and parent width 150 give over 54, the
                // distance the text scrolls left.
                over = text.preferredWidth + pad - clip.rect.width;
            }
            else if (over < 0f) over = text.preferredWidth + pad - clip.rect.width;

            // The text fits to within half a unit: pin it at x 0 and skip scrolling.
            if (over <= 0.5f)
            {
                if (x != 0f) { x = 0f; rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y); }
                return;
            }

            float dt = Time.unscaledDeltaTime;
            if (wait > 0f) { wait -= dt; return; }

            // At speed 26 an overflow of 54 takes about 2.1 s each way, with pause seconds of rest
            // at both ends.
            x += dir * speed * dt;
            if (x <= -over) { x = -over; dir = 1; wait = pause; }
            else if (x >= 0f) { x = 0f; dir = -1; wait = pause; }

            rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
        }
    }

    // ---------------------------------------------------------------------
    // Przytrzymanie przycisku = ciągła zmiana (lewo/prawo i podobne)
    // Krótki klik daje jeden krok; po `delay` sekundach trzymania akcja się
    // powtarza, a po `fastAfter` przyspiesza. Gdy przycisk jest nieaktywny
    // (interactable = false), nic się nie dzieje.
    // ---------------------------------------------------------------------
    public class UiHoldRepeat : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public float delay = 0.45f;
        public float interval = 0.08f;
        public float fastAfter = 2f;
        public float fastInterval = 0.04f;
        /// <summary>
        /// Invoked once on press and again on each repeat; if it is null, presses only track the
        /// hold.
        /// </summary>
        public Action action;

        bool held;
        float t0, next;

        public void OnPointerDown(PointerEventData e)
        {
            var b = GetComponent<Button>();
            // interactable is checked only at press time; a hold already in progress keeps
            // repeating.
            if (b != null && !b.interactable) return;
            held = true;
            t0 = Time.unscaledTime;
            // The first repeat comes delay seconds after the immediate call on press.
            next = t0 + delay;
            action?.Invoke();
        }

        public void OnPointerUp(PointerEventData e) { held = false; }
        public void OnPointerExit(PointerEventData e) { held = false; }
        void OnDisable() { held = false; }

        void Update()
        {
            if (!held) return;
            float t = Time.unscaledTime;
            if (t < next) return;
            action?.Invoke();
            // The interval switches once the hold passes fastAfter since the press: with defaults,
            // calls come at 0, 0.45, 0.53, … and then every 0.04 s after 2 s.
            next = t + ((t - t0) > fastAfter ? fastInterval : interval);
        }
    }

    // ---------------------------------------------------------------------
    // Przyciemnienie grafik TŁA — rozpoznawanych po prefiksie nazwy
    // tekstury. Zachowuje aktualną alfę elementu.
    // ---------------------------------------------------------------------
    public static class UiTla
    {
        public const float Jasnosc = 0.6f; // mnożnik jasności tła

        /// <summary>
        /// Each entry is matched case-insensitively against the start of the texture name.
        /// </summary>
        static readonly string[] Prefiksy = { "menu_bg", "page_bg", "sensors_bg", "login_bg", "events_bg" };

        /// <summary>
        /// Neutral grey at Jasnosc with the given alpha; it is used as the absolute target colour,
        /// not as a multiplier of the existing one.
        /// </summary>
        public static Color Kolor(float alpha = 1f) => new Color(Jasnosc, Jasnosc, Jasnosc, alpha);

        public static bool JestTlem(Texture t)
        {
            if (t == null) return false;
            string n = t.name;
            foreach (var p in Prefiksy)
                if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// Zwraca true, gdy na elemencie jest tło (i przyciemnił go).
        public static bool Przyciemnij(Graphic g)
        {
            if (g == null) return false;
            Texture tex = null;
            // Only Image (through its sprite's texture) and RawImage are recognised; other Graphic
            // types yield null and are skipped.
            if (g is Image img) tex = img.sprite != null ? img.sprite.texture : null;
            else if (g is RawImage raw) tex = raw.texture;
            if (!JestTlem(tex)) return false;
            var c = Kolor(g.color.a);          // zachowuje aktualną alfę
            // Writing only on change means repeated calls leave an already darkened graphic's
            // colour unassigned.
            if (g.color != c) g.color = c;
            return true;
        }

        public static int PrzyciemnijWszystkie()
        {
            int n = 0;
            // Includes inactive objects, so backgrounds on hidden panels are darkened before they
            // appear; the result counts graphics recognised as backgrounds.
            foreach (var img in UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (Przyciemnij(img)) n++;
            foreach (var raw in UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (Przyciemnij(raw)) n++;
            return n;
        }
    }

    // ---------------------------------------------------------------------
    // Przesuwający się połysk — smuga przelatuje w poprzek elementu,
    // potem czeka do końca cyklu.
    // ---------------------------------------------------------------------
    public class UiSheen : MonoBehaviour
    {
        public float period = 4.2f;
        public float travel = 1.4f;
        public RectTransform strip;

        RectTransform rt;

        void Awake() { rt = transform as RectTransform; }

        void Update()
        {
            if (strip == null || rt == null) return;
            float w = rt.rect.width;
            // The cycle phase in 0..1 is stretched by 2.4: the sweep uses the first 1/2.4 of
            // period (about 1.75 s of 4.2 s), then ct stays at 1 and the strip rests at the far
            // side.
            float ct = Mathf.Clamp01(Time.unscaledTime % period / period * 2.4f);
            float st = ct * ct * (3f - 2f * ct); // postój po przelocie (smoothstep)
            // Half the travel distance; width 200 and travel 1.4 sweep from -140 to 140, past both
            // edges.
            float span = w * travel * 0.5f;
            strip.anchoredPosition = new Vector2(Mathf.Lerp(-span, span, st), strip.anchoredPosition.y);
        }
    }

    // ---------------------------------------------------------------------
    // Pigułka (prostokąt z półokrągłymi końcami) rysowana proceduralnie,
    // z opcjonalnym obrysem i miękką krawędzią.
    // ---------------------------------------------------------------------
    public class UiPigulka : MaskableGraphic
    {
        public Color ring = Color.clear;
        /// <summary>
        /// Extra radius of the outline; it is drawn only when both this and the ring alpha are
        /// positive.
        /// </summary>
        public float ringW;
        const int SegKonca = 14;
        const float Piorko = 1f; // szerokość miękkiej krawędzi

        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            // Rects under one unit in either direction produce no geometry.
            if (r.width < 1f || r.height < 1f) return;
            float rad = r.height * 0.5f;
            // The outline is the same shape with a larger radius, drawn first, so the fill added
            // afterwards covers all but a ringW-wide border.
            if (ringW > 0f && ring.a > 0f) Ksztalt(vh, r, rad + ringW, ring);
            Ksztalt(vh, r, rad, color);
        }

        static void Ksztalt(VertexHelper vh, Rect r, float rr, Color kolor)
        {
            float half = r.height * 0.5f;
            float cy = r.center.y;
            float xl = r.xMin + half;
            float xr = r.xMax - half;
            // When the rect is narrower than it is tall, both end centres collapse to the middle
            // and the shape becomes a circle of radius rr.
            if (xr < xl) xl = xr = r.center.x;
            Color32 solid = kolor;
            Color32 clear = kolor;
            clear.a = 0;
            int n = (SegKonca + 1) * 2;
            int i0 = vh.currentVertCount;
            vh.AddVert(new Vector2((xl + xr) * 0.5f, cy), solid, Vector2.zero);
            // The edge is spread across Piorko: solid points sit half a unit inside rr and
            // transparent points half a unit outside, which softens the outline.
            float rIn = Mathf.Max(0.1f, rr - Piorko * 0.5f);
            float rOut = rr + Piorko * 0.5f;
            for (int k = 0; k < n; k++)
            {
                bool prawy = k <= SegKonca;
                int m = prawy ? k : k - (SegKonca + 1);
                // The right cap sweeps -90..90 degrees around xr and the left cap 90..270 around
                // xl; the straight sides come from triangles joining the cap ends.
                float ang = (prawy ? -90f : 90f) + 180f * m / SegKonca;
                Vector2 d = new Vector2(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad));
                Vector2 p = new Vector2(prawy ? xr : xl, cy);
                vh.AddVert(p + d * rIn, solid, Vector2.zero);
                vh.AddVert(p + d * rOut, clear, Vector2.zero);
            }
            for (int q = 0; q < n; q++)
            {
                int a = i0 + 1 + q * 2;
                // Wrapping with % n joins the last segment back to the first and closes the
                // outline.
                int b = i0 + 1 + (q + 1) % n * 2;
                vh.AddTriangle(i0, a, b);
                // These two triangles form the feather quad between the inner solid points and the
                // outer transparent points.
                vh.AddTriangle(a, a + 1, b + 1);
                vh.AddTriangle(a, b + 1, b);
            }
        }
    }

    // Kropka (koło) rysowana proceduralnie, z opcjonalnym pierścieniem.
    public class UiKropka : MaskableGraphic
    {
        public Color ring = Color.clear; // kolor pierścienia
        public float ringW;
        const int Seg = 40;

        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            // The radius comes from the shorter side, so a non-square rect still gives a circle.
            float rad = Mathf.Min(r.width, r.height) * 0.5f;
            if (rad <= 0.5f) return;
            Vector2 c = r.center;
            // With a ring width set, the fill shrinks by ringW even when the ring colour is clear,
            // which leaves the outer band empty.
            float inner = ringW > 0f ? Mathf.Max(0f, rad - ringW) : rad;
            Disc(vh, c, inner, color);
            if (ringW > 0f && ring.a > 0f) Ring(vh, c, inner, rad, ring);
        }

        static void Disc(VertexHelper vh, Vector2 c, float rad, Color col)
        {
            int i0 = vh.currentVertCount;
            vh.AddVert(c, col, Vector2.zero);
            // Seg+1 rim points: the last repeats the first angle to close the fan.
            for (int i = 0; i <= Seg; i++)
            {
                float a = i * Mathf.PI * 2f / Seg;
                vh.AddVert(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad, col, Vector2.zero);
            }
            for (int i = 1; i <= Seg; i++) vh.AddTriangle(i0, i0 + i, i0 + i + 1);
        }

        static void Ring(VertexHelper vh, Vector2 c, float r0, float r1, Color col)
        {
            int i0 = vh.currentVertCount;
            for (int i = 0; i <= Seg; i++)
            {
                float a = i * Mathf.PI * 2f / Seg;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                vh.AddVert(c + d * r0, col, Vector2.zero);
                vh.AddVert(c + d * r1, col, Vector2.zero);
            }
            for (int i = 0; i < Seg; i++)
            {
                int a = i0 + i * 2;
                // Each consecutive pair of inner/outer points forms a quad of two triangles; Seg+1
                // pairs close the ring.
                vh.AddTriangle(a, a + 1, a + 3);
                vh.AddTriangle(a, a + 3, a + 2);
            }
        }
    }
}
