using UnityEngine;

namespace GarvoRia
{
    /// <summary>
    /// Komponent na KAŻDEJ scenie-mapie (World_*) — wszystko eksportuje
    /// 3ds Maxem i ustawia tu (meta): id, bazowy spline, linia minimapy.
    ///
    /// Po załadowaniu scena szuka RouteManagera na scenie bazowej i
    /// wypełnia mu referencje trasy (PoliceCar, wyścig, replay czytają).
    /// Dlatego mapy to TYLKO scenery — logika jest wspólna.
    /// </summary>
    public class WorldBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Used in the error log and to find the scene World_&lt;id&gt; or the file
        /// world_&lt;id&gt;.bundle.
        /// </summary>
        [Tooltip("Symbol mapy, np. TatraTriangle")]
        public string routeId;

        [Tooltip("Bazowy krajobraz trasy — na nim jedzie wyścig (pojazdy + oś ruchu)")]
        public RoadPath roadPath;

        [Tooltip("Root (meta) linii tej trasy na minimapie — jest JEDNA na mapę (sama oś) i atlasowana w scenie 'minimap'")]
        public GameObject minimapLine;

        private void Awake()
        {
            // Sceny eksportu 3ds Maxa mogą mieć wyłączone rooty — gra wymaga
            // AKTYWNYCH rootów, więc włączamy wszystkie.
            foreach (GameObject r in gameObject.scene.GetRootGameObjects())
                if (!r.activeSelf) r.SetActive(true);
            // The first RouteManager found is used, so the base scene must hold exactly one and be
            // loaded before this world.
            RouteManager rm = Object.FindFirstObjectByType<RouteManager>();
            if (rm != null)
            {
                // Binding happens in Awake, after the roots are switched on, so objects read
                // through roadPath and minimapLine are already active.
                rm.BindWorld(this);
            }
            else
                Debug.LogError("[WorldBootstrap] " + routeId + ": brak RouteManagera w scenie bazowej");
        }
    }
}
