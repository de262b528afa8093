/*
 * Draws chart dots as triangle fans inside one UI mesh: each Kropka call appends a centre vertex,
 * a ring of vertices and their triangle indices to shared lists. Gotowe marks the graphic dirty,
 * and OnPopulateMesh then copies the accumulated lists into the mesh, so dots appear only after
 * Gotowe.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia.Grafika
{
	/// <summary>Kropki wykresu jako wierzchołki jednej siatki zamiast osobnych obiektów.</summary>
	[ExecuteAlways]
	public class GrafikaKropki : MaskableGraphic
	{
		private const int MaxWierzcholkow = 60000;   // limit siatki w Unity

		private readonly List<UIVertex> vs  = new List<UIVertex>();
		private readonly List<int>      ids = new List<int>();
		public int  Ile   { get; private set; }
		public bool Pelny => vs.Count >= MaxWierzcholkow - 16;

		protected override void OnPopulateMesh(VertexHelper vh)
		{
			vh.Clear();
			if (vs.Count == 0) return;
			vh.AddUIVertexStream(vs, ids);
		}

		public void Gotowe() => SetVerticesDirty();

		public void Kropka(float x, float y, float r, Color32 c)
		{
			// Radii of 0.15 or less add nothing and are not counted in Ile.
			if (r <= .15f) return;
			Rect rc = rectTransform.rect;
			// x runs from the left edge, y downward from the top edge.
			float cx = rc.xMin + x, cy = rc.yMax - y;
			// Larger dots get more segments; r = 2 gives 8 segments, so 9 vertices and 24 indices.
			int seg = r < 1.6f ? 6 : r < 3 ? 8 : r < 6 ? 12 : 18;
			Vector2[] ps = Okrag(seg);
			var v = UIVertex.simpleVert;
			v.color = GrafikaUi.Wierzcholek(c);
			int start = vs.Count;
			v.position = new Vector3(cx, cy);
			vs.Add(v);                                // środek
			for (int i = 0; i < seg; i++) { v.position = new Vector3(cx + ps[i].x * r, cy + ps[i].y * r); vs.Add(v); }
			for (int i = 0; i < seg; i++)             // wachlarz od środka po obwodzie
			{ ids.Add(start); ids.Add(start + 1 + i); ids.Add(start + 1 + (i + 1) % seg); }
			Ile++;
		}

		// okręgi liczone raz na liczbę segmentów, nie przy każdej kropce
		private static readonly Dictionary<int, Vector2[]> Okregi = new Dictionary<int, Vector2[]>();
		private static Vector2[] Okrag(int seg)
		{
			if (Okregi.TryGetValue(seg, out var hit)) return hit;
			var ps = new Vector2[seg];
			// Scales the unit ring so the polygon's area equals the circle's; for 6 segments k ≈
			// 1.10.
			float k = Mathf.Sqrt(Mathf.PI * 2 / (seg * Mathf.Sin(Mathf.PI * 2 / seg)));  // pole = π·r²
			for (int i = 0; i < seg; i++)
			{
				float a = i * Mathf.PI * 2 / seg;
				ps[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * k;
			}
			Okregi[seg] = ps;
			return ps;
		}
	}
}
