/*
 * Draws the map as a separate textured mesh built by p.Siatka. mainTexture falls back to the white
 * texture when p or p.tex is missing. The mesh stays empty without p or a map.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    // Mapa bitowa przelotu jako osobny mesh z teksturą mapy.
    public class PrzelotMapa : MaskableGraphic
    {
        internal MenuNowePrzelot p;

        public override Texture mainTexture
        {
            get { return p != null && p.tex != null ? p.tex : s_WhiteTexture; }
        }

        protected override void OnEnable()
        {
            if (GetComponent<CanvasRenderer>() == null)
                gameObject.AddComponent<CanvasRenderer>();
            base.OnEnable();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (p == null || !p.MaMape) return;
            Rect r = rectTransform.rect;
            p.Siatka(vh, new Vector2(r.xMin, r.yMax), new UnityEngine.Color32(0xb8, 0xcc, 0xff, 0xff), 0.92f, true);
        }
    }
}
