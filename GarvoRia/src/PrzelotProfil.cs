/*
 * Draws the elevation profile panel: a dark strip, the filled shape of p.prof, the travelled part
 * up to u in lime, a white cursor line and dot, and a dark fade over the left side. Postep stores
 * u and requests a rebuild, then OnPopulateMesh draws from it. Q and Kolo measure y downward from
 * o, which OnPopulateMesh sets first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Profil wysokości trasy z zaznaczonym przejechanym odcinkiem i aktualnym punktem.
    public class PrzelotProfil : MaskableGraphic
    {
        internal MenuNowePrzelot p;
        /// <summary>
        /// A value of -1 means no progress has been set yet, and it is drawn as 0.
        /// </summary>
        private float u = -1f;
        private UnityEngine.Vector2 o;

        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null)
                gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        internal void Postep(float nowy)
        {
            if (p == null) return;
            // Here a equals the plot width pw, so the change in u times a is how far the cursor
            // moves. Example: with a=500, a change of 0.0005 moves 0.25 units and is skipped.
            float a = p.W - 14f * p.k - 150f * p.k;
            if (this.u >= 0f && Mathf.Abs((nowy - this.u) * a) < 0.5f) return;
            this.u = nowy;
            SetVerticesDirty();
        }

        /// <summary>
        /// Quad from (x0,y0) to (x1,y1). With poziomo set, a is on the left and b on the right;
        /// otherwise a is at the top and b at the bottom.
        /// </summary>
        private void Q(VertexHelper vh, float x0, float y0, float x1, float y1,
            Color32 a, Color32 b, bool poziomo)
        {
            int pod = vh.currentVertCount;
            vh.AddVert(new Vector3(o.x + x0, o.y - y0), a, Vector2.zero);
            vh.AddVert(new Vector3(o.x + x1, o.y - y0), poziomo ? b : a, Vector2.zero);
            vh.AddVert(new Vector3(o.x + x1, o.y - y1), b, Vector2.zero);
            vh.AddVert(new Vector3(o.x + x0, o.y - y1), poziomo ? a : b, Vector2.zero);
            vh.AddTriangle(pod, pod + 1, pod + 2);
            vh.AddTriangle(pod, pod + 2, pod + 3);
        }

        private static readonly UnityEngine.Color32 Pasek = new UnityEngine.Color32(0x05, 0x0B, 0x1E, 0xff);
        private static readonly UnityEngine.Color32 Ksztalt = new UnityEngine.Color32(0x78, 0x96, 0xff, 0x3d);
        private static readonly UnityEngine.Color32 Przejechane = new UnityEngine.Color32(0xca, 0xf6, 0x03, 0x9e);
        private static readonly UnityEngine.Color32 Bialy = new UnityEngine.Color32(0xff, 0xff, 0xff, 0xff);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (p == null) return;
            Rect r = rectTransform.rect;
            o = new UnityEngine.Vector2(r.xMin, r.yMax);
            float k = p.k, w = p.W, mh = p.MH, ph = p.PH;
            Q(vh, 0f, mh, w, mh + ph, Pasek, Pasek, false);
            float[] b = p.prof;
            float u2 = Mathf.Clamp01(u < 0f ? 0f : u);
            if (b != null && b.Length > 1)
            {
                int nb = b.Length;
                float px0 = 14f * k, pw = w - 14f * k - 150f * k;
                float dol = mh + ph - 5f * k;
                float wys = ph - 8f * k - 5f * k;
                // PX maps a sample index, fractional ones too, onto the plot width. PY raises a
                // height from the baseline by its share of pmin..pmax, with the range floored at
                // 0.01 for flat profiles. Example: pmin 100, pmax 200, height 150 sits at
                // dol-wys/2.
                Func<float, float> PX = (ad) => px0 + (pw * ad / (nb - 1));
                Func<float, float> PY = (ah) => dol - wys * (ah - p.pmin) / Mathf.Max(0.01f, p.pmax - p.pmin);
                int pod = vh.currentVertCount;
                for (int i = 0; i < nb; i++)
                {
                    vh.AddVert(new Vector3(o.x + PX(i), o.y - PY(b[i])), Ksztalt, Vector2.zero);
                    vh.AddVert(new Vector3(o.x + PX(i), o.y - dol), Ksztalt, Vector2.zero);
                }
                for (int i = 0; i < nb - 1; i++)
                {
                    int b0 = pod + 2 * i;
                    vh.AddTriangle(b0, b0 + 2, b0 + 3);
                    vh.AddTriangle(b0, b0 + 3, b0 + 1);
                }
                // Example: with nb=11 and u2=0.37, pos=3.7, ii=3 and jj=4, so
                // ah=b[3]+0.7·(b[4]-b[3]). At u2=1, jj is clamped to stay in range.
                float pos = u2 * (nb - 1);
                int ii = Mathf.FloorToInt(pos), jj = Mathf.Min(nb - 1, ii + 1);
                float ah = b[ii] + (b[jj] - b[ii]) * (pos - ii);
                pod = vh.currentVertCount;
                int ile = 0;
                // Columns for the passed samples plus one interpolated column at pos; ile counts
                // them.
                for (int i = 0; i <= ii; i++)
                {
                    vh.AddVert(new Vector3(o.x + PX(i), o.y - PY(b[i])), Przejechane, Vector2.zero);
                    vh.AddVert(new Vector3(o.x + PX(i), o.y - dol), Przejechane, Vector2.zero);
                    ile++;
                }
                vh.AddVert(new Vector3(o.x + PX(pos), o.y - PY(ah)), Przejechane, Vector2.zero);
                vh.AddVert(new Vector3(o.x + PX(pos), o.y - dol), Przejechane, Vector2.zero);
                ile++;
                for (int i = 0; i < ile - 1; i++)
                {
                    int b0 = pod + 2 * i;
                    vh.AddTriangle(b0, b0 + 2, b0 + 3);
                    vh.AddTriangle(b0, b0 + 3, b0 + 1);
                }
                // Equals PX(pos), since pos/(nb-1)=u2.
                float xx = px0 + pw * u2;
                float g = 0.8f * k;
                Q(vh, xx - g, mh + 3f * k, xx + g, dol, Bialy, Bialy, false);
                Kolo(vh, new Vector2(xx, PY(ah)), 3.6f * k, Bialy);
            }
            Color32 czarny = new Color32(0x05, 0x0B, 0x1E, 0xdb);
            Color32 polprzez = new Color32(0x05, 0x0B, 0x1E, 0x8c);
            Color32 przezr = new Color32(0x05, 0x0B, 0x1E, 0x00);
            // Drawn last so it covers the rest: alpha 219 fades to 140 across the first 34% of the
            // width, then to 0 by 62%.
            Q(vh, 0f, 0f, w * 0.34f, mh + ph, czarny, polprzez, true);
            Q(vh, w * 0.34f, 0f, w * 0.62f, mh + ph, polprzez, przezr, true);
        }

        /// <summary>
        /// 18-segment fan, with y flipped inline from o.
        /// </summary>
        private void Kolo(VertexHelper vh, Vector2 c, float rad, Color32 kol)
        {
            int pod = vh.currentVertCount;
            vh.AddVert(new Vector3(o.x + c.x, o.y - c.y), kol, Vector2.zero);
            for (int j = 0; j <= 18; j++)
            {
                float a = j * 2f * Mathf.PI / 18;
                vh.AddVert(new Vector3(o.x + c.x + Mathf.Cos(a) * rad, o.y - c.y - Mathf.Sin(a) * rad), kol, Vector2.zero);
            }
            for (int j = 0; j < 18; j++) vh.AddTriangle(pod, pod + 1 + j, pod + 2 + j);
        }

    }
}
