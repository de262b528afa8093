using UnityEngine;

namespace GarvoRia
{
    // Losowa tablica rejestracyjna: wybiera jeden slot z atlasu tekstury
    // (kolumn slotów w wierszu, wysokoscSlotu na wiersz).
    public class GarvoRiaRejestracja : MonoBehaviour
    {
        public Renderer[] tablice;
        public int slotow = 288;
        public int kolumn = 8;
        public float wysokoscSlotu = 0.02734375f;

        private void Awake()
        {
            // Max keeps Range valid when slotow is 0 or negative; the result is always slot 0.
            Ustaw(Random.Range(0, Mathf.Max(1, slotow)));
        }

        // Wektor (skala x, skala y, przesunięcie x, przesunięcie y) dla slotu atlasu;
        // wiersze liczone od góry tekstury.
        public static Vector4 St(int slot, int kolumn, float wys)
        {
            // Slot 10 with 8 columns gives column 2, row 1; the scale is (0.125, wys) and the
            // offset is (0.25, 1 - 2*wys).
            int kol = slot % kolumn;
            int wier = slot / kolumn;
            // The y offset is measured from the bottom of the texture, so row 0 is the top strip.
            return new Vector4(1f / kolumn, wys, (float)kol / kolumn, 1f - (wier + 1) * wys);
        }

        public void Ustaw(int slot)
        {
            if (tablice == null)
                return;
            Vector4 st = St(slot, kolumn, wysokoscSlotu);
            foreach (var r in tablice)
            {
                if (r == null)
                    continue;
                // .material tworzy osobną kopię materiału dla tej tablicy.
                var mat = r.material;
                mat.SetTextureScale("_BaseMap", new Vector2(st.x, st.y));
                mat.SetTextureOffset("_BaseMap", new Vector2(st.z, st.w));
            }
        }
    }
}
