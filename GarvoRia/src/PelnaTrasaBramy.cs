using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarvoRia
{
    /// <summary>
    /// Trasa ciągła: każda etapowa w duecie ma bramy START i META jak samodzielna etapowa, druga
    /// brama w środku ramki to coś jak kolana między odcinkami – uciążliwe i niezgodne z
    /// jazdą na jeden raz. Bramy w jednoczęściowej zostaną, te w środku – znikają.
    /// </summary>
    public static class PelnaTrasaBramy
    {
        static readonly List<GameObject> schowane = new List<GameObject>();

        // w duecie etapowej schowaj z tej sceny tylko bramę, którą przejechał poprzedni
        // (START – gdy to nie pierwsza część), albo tę, do której za chwilę wpadnie (META)
        public static bool Schowaj(string routeId, bool meta)
        {
            // Only joined-route rides hide gates; a route not in the plan, or no plan at all,
            // keeps both gates.
            if (!KilkaTrasJazda.Pelna || string.IsNullOrEmpty(routeId)) return false;
            var plan = KilkaTrasJazda.Plan;
            if (plan == null) return false;
            int i = System.Array.FindIndex(plan, x => string.Equals(x, routeId, System.StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            // A META gate is hidden on every part but the last, a START gate on every part but the
            // first; a single-route plan hides neither.
            return meta ? i < plan.Length - 1 : i > 0;
        }

        // W środku całości chowa w scenie trasy bramy START (gdy to nie pierwsza część) i META
        // (gdy nie ostatnia) oraz flagi z ~Zycia stojące przy nich; Przywroc oddaje je scenie.
        public static void Zastosuj(string routeId)
        {
            if (!KilkaTrasJazda.Pelna || string.IsNullOrEmpty(routeId)) return;
            // The START gate hides when za is true, META when ze is true, which is why the checks
            // below pair startowa with za and meta with ze.
            bool ze = Schowaj(routeId, true), za = Schowaj(routeId, false);
            if (!ze && !za) return;
            Scene scena = SceneManager.GetSceneByName("World_" + routeId);
            if (!scena.IsValid() || !scena.isLoaded) return;
            var miejsca = new List<Vector3>();
            int bramy = 0, inne = 0;
            foreach (GameObject korzen in scena.GetRootGameObjects())
            {
                foreach (var t in korzen.GetComponentsInChildren<Transform>(true))
                {
                    bool startowa = t.name.StartsWith("BramaStartowa", System.StringComparison.Ordinal);
                    bool meta = t.name.StartsWith("BramaMeta", System.StringComparison.Ordinal);
                    if (!((startowa && za) || (meta && ze))) continue;
                    // Objects already inactive are skipped so that Przywroc never activates
                    // something the scene had switched off itself.
                    if (!t.gameObject.activeSelf) continue;
                    var reds = t.GetComponentsInChildren<Renderer>();
                    if (reds.Length > 0)
                    {
                        // The gate's position is the centre of the combined bounds of all its
                        // renderers; a gate with no renderer is hidden but moves no flags.
                        var b = reds[0].bounds;
                        for (int i = 1; i < reds.Length; i++) b.Encapsulate(reds[i].bounds);
                        miejsca.Add(b.center);
                    }
                    t.gameObject.SetActive(false);
                    // The list is static and outlives the scene, so Przywroc can reach objects
                    // from every joined route; destroyed ones turn null and are skipped there.
                    schowane.Add(t.gameObject);
                    bramy++;
                }
            }
            // flagi ze ~Zycia, które stoją przy schowanych bramach
            if (miejsca.Count > 0)
                foreach (GameObject korzen in scena.GetRootGameObjects())
                {
                    if (korzen.name != "~Zycie") continue;
                    foreach (Transform c in korzen.transform)
                    {
                        if (c.name != "Flaga" || !c.gameObject.activeSelf) continue;
                        foreach (Vector3 m in miejsca)
                        {
                            float dx = c.position.x - m.x, dz = c.position.z - m.z;
                            // 196 is 14 squared: a flag within 14 units of a hidden gate on the
                            // horizontal plane is hidden, whatever the height difference.
                            if (dx * dx + dz * dz > 196f) continue;
                            c.gameObject.SetActive(false);
                            schowane.Add(c.gameObject);
                            inne++;
                            // One match is enough; leaving here keeps a flag from being added to
                            // the list twice.
                            break;
                        }
                    }
                }
            if (bramy > 0) Kibice.PoBramach(routeId);
            if (bramy + inne > 0)
                Debug.Log($"[pelna] {routeId}: bramy w środku całości schowane ({(za ? "START" : "")}{(ze && za ? " i " : "")}{(ze ? "META" : "")}, obiektów {bramy}, flag {inne})");
        }

        // oddaje co schowane – gdy całość nie wystartowała albo gracz wrócił do menu
        public static void Przywroc()
        {
            int n = 0;
            foreach (var go in schowane)
                if (go != null) { go.SetActive(true); n++; }
            // Clearing also drops objects destroyed with their scene, so the next ride starts from
            // an empty list.
            schowane.Clear();
            if (n > 0) Debug.Log($"[pelna] bramy i flagi przywrócone: {n}");
        }
    }
}
