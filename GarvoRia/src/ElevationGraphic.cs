/*
 * Draws an elevation profile as a UI mesh: a filled area rising from the bottom of the rect to the
 * height curve, with a ridge strip of fixed thickness laid over it. SetProfile replaces the array
 * and marks the vertices dirty, so Unity rebuilds the mesh through OnPopulateMesh. Samples are
 * spread evenly across the rect width and scaled vertically from the lowest sample over the
 * computed range.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Wypelnione pole pod linia z tablicy wysokosci, z linia grzbietu na wierzchu.
    /// </summary>
    public class ElevationGraphic : MaskableGraphic
    {
        [Tooltip("Wysokosci w metrach z RouteEntry.elevation")]
        public float[] elevation = new float[0];

        [Tooltip("Kolor linii grzbietu (wypelnienie bierze color)")]
        public Color ridgeColor = Color.white;

        [Tooltip("Grubosc linii grzbietu w pikselach")]
        public float ridge = 2f;

        [Tooltip("Minimalny zakres pionowy w metrach — plaska trasa ma wygladac plasko")]
        public float minRangeM = 120f;

        protected override void OnEnable()
        {
            // RequireComponent tylko przy AddComponent — prefab ze starym skryptem
            // bez komponentu ma sie sam naprawic zamiast milczec.
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        public void SetProfile(float[] elev)
        {
            // A null input becomes an empty array, which OnPopulateMesh draws as nothing.
            elevation = elev ?? new float[0];
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Fewer than two samples form no segment, and n - 1 would be zero in the dx division.
            if (elevation == null || elevation.Length < 2) return;

            var r = GetPixelAdjustedRect();
            float min = float.MaxValue, max = float.MinValue;
            foreach (float v in elevation) { if (v < min) min = v; if (v > max) max = v; }
            // Example: heights from 100 to 130 m span 30 m, but the range becomes 120, so the peak
            // sits a quarter of the way up the rect.
            float range = Mathf.Max(max - min, minRangeM);

            int n = elevation.Length;
            // n samples leave n - 1 gaps, so the first sample lands on the left edge and the last
            // on the right.
            float dx = r.width / (n - 1);
            int vi = 0;

            // Wypelnienie pod linia, od dolu prostokata do krzywej.
            for (int i = 0; i < n - 1; i++)
            {
                float x0 = r.x + i * dx;
                float x1 = r.x + (i + 1) * dx;
                float y0 = r.y + (elevation[i] - min) / range * r.height;
                float y1 = r.y + (elevation[i + 1] - min) / range * r.height;

                // Each segment is a quad made of two bottom corners and two curve points, split
                // into two triangles.
                vh.AddVert(new Vector3(x0, r.y),  color, Vector2.zero);
                vh.AddVert(new Vector3(x0, y0),   color, Vector2.zero);
                vh.AddVert(new Vector3(x1, y1),   color, Vector2.zero);
                vh.AddVert(new Vector3(x1, r.y),  color, Vector2.zero);
                vh.AddTriangle(vi, vi + 1, vi + 2);
                vh.AddTriangle(vi, vi + 2, vi + 3);
                // Indices count over the whole vertex list, so the ridge loop continues from where
                // the fill loop stopped.
                vi += 4;
            }

            // Linia grzbietu jako pas o zadanej grubosci (Graphic nie ma LineRenderer).
            float half = ridge * 0.5f;
            // The ridge quads are added after the fill, so they draw over it.
            for (int i = 0; i < n - 1; i++)
            {
                float x0 = r.x + i * dx;
                float x1 = r.x + (i + 1) * dx;
                float y0 = r.y + (elevation[i] - min) / range * r.height;
                float y1 = r.y + (elevation[i + 1] - min) / range * r.height;

                // The thickness is applied vertically around each end point.
                vh.AddVert(new Vector3(x0, y0 - half), ridgeColor, Vector2.zero);
                vh.AddVert(new Vector3(x0, y0 + half), ridgeColor, Vector2.zero);
                vh.AddVert(new Vector3(x1, y1 + half), ridgeColor, Vector2.zero);
                vh.AddVert(new Vector3(x1, y1 - half), ridgeColor, Vector2.zero);
                vh.AddTriangle(vi, vi + 1, vi + 2);
                vh.AddTriangle(vi, vi + 2, vi + 3);
                vi += 4;
            }
        }
    }
}
