using UnityEngine;

namespace GarvoRia
{
    public partial class MenuJazdy : MonoBehaviour
    {
        /// <summary>
        /// Scena tła (x, y środka, półszerokość, wysokość) z układu 1920×1080 przeniesiona do ramy
        /// tabletu: układ stoi wyśrodkowany w pionie (oy), a nadmiar szerokości dx dostaje scena
        /// w części ulamek, żeby rower i mapa nie zostały przy lewej krawędzi.
        /// </summary>
        private static Vector4 BudujTabScene(Vector4 scena, float ulamek, float dx, float oy)
        {
            return new Vector4(scena.x + dx * ulamek, oy + scena.y, scena.z, scena.w);
        }
    }
}
