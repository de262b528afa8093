/*
 * Draws a horizontal strip as a UI mesh of 121 vertical slices. Each slice's alpha fades in behind
 * a soft front and pulses along a repeating wave. Callers drive it through Ustaw with a reveal
 * amount and a phase, and OnPopulateMesh rebuilds the strip from those two values. Nothing is
 * drawn until a texture is set and the reveal is above 0.001.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Pasek dymu przesuwany po ekranie. Faza cykliczna => wzor plynie w jedna strone bez szwu;
    // im wieksza "odslona", tym dalej wypelza front przejscia.
    public class TunelDym : MaskableGraphic
    {
        public float odslona = 1f; // 0..1 jak daleko sie podciagnal
        public float faza;         // 0..1, stale ruchu ciagu (repeat)
        public Texture tekstura;

        const int Pasy = 120;
        const float Miekkosc = 0.12f;
        const float Spokojny = 0.74f;

        public float okres = 0.30f;

        public override Texture mainTexture => tekstura != null ? tekstura : s_WhiteTexture;

        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        public void Ustaw(float nowaOdslona, float nowaFaza)
        {
            // Changes under 0.0005 in both values are ignored, so the mesh is not rebuilt every
            // frame for motion nobody can see.
            if (Mathf.Abs(nowaOdslona - odslona) < 0.0005f && Mathf.Abs(nowaFaza - faza) < 0.0005f) return;
            odslona = nowaOdslona;
            faza = nowaFaza;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (tekstura == null || odslona <= 0.001f) return;

            Rect r = GetPixelAdjustedRect();
            // At odslona 1 the front is -0.12, so even slice 0 gets kreska (0+0.12)/0.12 = 1. At
            // odslona 0.5 the front is 0.44: slices left of it are invisible and alpha ramps up to
            // full by 0.56.
            float front = 1f - odslona * 1.12f;
            // The 0.02 floor keeps the division below finite.
            float dlugosc = Mathf.Max(0.02f, okres);

            for (int i = 0; i <= Pasy; i++)
            {
                float linia = i / (float)Pasy;
                float kreska = Mathf.Clamp01((linia - front) / Miekkosc);
                float sen = linia / dlugosc + faza;
                // Only the fractional part is kept. With okres 0.3 the wave repeats every 0.3 of
                // the width, and faza 0 and 1 give the same pattern.
                sen -= Mathf.Floor(sen);
                // The peak is a triangle: 0.95 at sen 0.5, falling to 0 once sen is 0.24 or more
                // away from the centre.
                float szczyt = Mathf.Clamp01(1f - Mathf.Abs(sen - 0.5f) / 0.24f) * 0.95f;

                Color kolor = color;
                // Outside a peak, alpha is 0.74 of the front value. At the peak it is 0.74 +
                // 0.26·0.95 ≈ 0.987.
                kolor.a = color.a * kreska * Mathf.Lerp(Spokojny, 1f, szczyt);
                float x = Mathf.Lerp(r.xMin, r.xMax, linia);
                vh.AddVert(new Vector3(x, r.yMin, 0), kolor, new Vector2(linia, 0));
                vh.AddVert(new Vector3(x, r.yMax, 0), kolor, new Vector2(linia, 1));
            }
            // Each quad joins bottom p, top p+1, next bottom p+2 and next top p+3, which is the
            // order the loop above adds them.
            for (int i = 0; i < Pasy; i++)
            { int p = i * 2; vh.AddTriangle(p, p + 1, p + 3); vh.AddTriangle(p, p + 3, p + 2); }
        }
    }
}
