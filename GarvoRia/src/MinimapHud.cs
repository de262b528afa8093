/*
 * Draws a rotating, zoomable minimap of the current route. Fit solves a linear map between the
 * route's shape points and world XZ each time the path object changes. LateUpdate then uses that
 * map every frame to put the player's point at the mask centre and rotate the map by the player's
 * yaw. Rival dots from npcs and remote are moved at most every 0.083 s of unscaled time. Each dot
 * pass rebuilds dotInfo in the same order the dots are filled, and the hover tooltip relies on
 * that order to match a dot index to its rider data. Zoom is a step from 1 to maxZoom, saved under
 * KeyZoom.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>
    /// Minimapa zawodnika: wycinek mapy trasy w masce, obracany wokół pozycji gracza (ptaszek w środku),
    /// z linią postępu, kropkami rywali, znacznikiem mety i dymkiem po najechaniu na kropkę.
    /// Powiększenie 6× / 9× / 12×, zapamiętywane w PlayerPrefs. Kropki odświeżane co 83 ms.
    /// </summary>
    public class MinimapHud : MonoBehaviour
    {
        /// <summary>
        /// Stores the zoom step (1..maxZoom), not the multiplier.
        /// </summary>
        public const string KeyZoom = "bramevel.minimap.zoom";

        [Header("Dane")]
        public RouteManager routes;
        public RouteCatalog catalog;
        public RiderController player;
        public NpcRiders npcs; // kropki konkurentów
        public RemoteRiders remote; // prawdziwi zawodnicy z BRIDGE

        [Header("UI")]
        public RectTransform mask;
        public RectTransform content;
        public RawImage mapImage;
        public RouteShapeGraphic routeLine;
        public RectTransform arrow;
        public RectTransform dotsRoot; // rodzic kropek
        public GameObject dotTemplate;
        public TMP_Text zoomLabel;

        [Header("Ustawienia")]
        public int maxZoom = 3;
        /// <summary>
        /// Caps the number of visible dots only; Put still records info for every rider past this
        /// limit.
        /// </summary>
        public int maxDots = 24;

        private static readonly float[] ZoomFactor = { 6f, 9f, 12f };
        /// <summary>
        /// Maps the step to a multiplier: zoom 2 gives index 1, so 9×; a step of 0 or 4 is clamped
        /// to 6× or 12×.
        /// </summary>
        private float Factor => ZoomFactor[Mathf.Clamp(zoom, 1, ZoomFactor.Length) - 1];

        private RoadPath fitted;
        private RouteEntry entry;
        /// <summary>
        /// World X equals x0 + side·u and world Z equals z0 + side·v, so one scale (metres per UV
        /// unit) serves both axes.
        /// </summary>
        private float x0, z0, side; // przekształcenie UV -> świat XZ trasy
        /// <summary>
        /// Stays false until Fit succeeds; LateUpdate draws nothing while it is false.
        /// </summary>
        private bool valid;
        private int zoom = 1;
        private float baseSize; // px mapy przy 1×
        private int usedDots;
        private float nextDotsT;
        private Canvas cachedCanvas;
        /// <summary>
        /// A separate flag means a null Canvas lookup result is cached too, so the lookup is not
        /// repeated.
        /// </summary>
        private bool canvasCached;
        private readonly List<RectTransform> dots = new List<RectTransform>();
        private RectTransform finishMark;
        private Vector2 fitCenterUv = new Vector2(0.5f, 0.5f); // środek wykresu w kadrze — gdy nikt nie jedzie

        [Tooltip("Dymek po najechaniu na kropkę zawodnika: imię · W · przejechane km (poza maską, żeby nie był przycinany)")]
        public RectTransform tooltip;
        public TMP_Text tooltipText;

        private readonly List<DotInfo> dotInfo = new List<DotInfo>();
        /// <summary>
        /// bieg marks a runner, which switches the tooltip from watts to pace.
        /// </summary>
        private struct DotInfo { public string name; public float power, total, v; public bool bieg; }

        private void Awake()
        {
            // Mathf.Max(1, maxZoom) keeps the clamp range valid even if maxZoom is set to 0 or
            // below.
            zoom = Mathf.Clamp(PlayerPrefs.GetInt(KeyZoom, 1), 1, Mathf.Max(1, maxZoom));
            if (zoomLabel != null) zoomLabel.text = Factor + "×";
        }

        /// <summary>
        /// Cykl powiększenia 1→2→3→1 (przycisk mapy lub klawisz M).
        /// </summary>
        public void UiCycleZoom() => SetZoom(zoom >= maxZoom ? 1 : zoom + 1);

        /// Wymusza ponowne dopasowanie kadru w następnej klatce.
        internal void NPrzeliczKadr() => fitted = null;

        public void UiZoomIn() => SetZoom(zoom + 1);

        public void UiZoomOut() => SetZoom(zoom - 1);

        /// <summary>
        /// Any non-negative dir counts as +1, so dir 0 zooms in.
        /// </summary>
        public void UiZoomStep(int dir) => SetZoom(zoom + (dir >= 0 ? 1 : -1));

        private void SetZoom(int z)
        {
            zoom = Mathf.Clamp(z, 1, Mathf.Max(1, maxZoom));
            PlayerPrefs.SetInt(KeyZoom, zoom);
            if (zoomLabel != null) zoomLabel.text = Factor + "×";
        }

        private void LateUpdate()
        {
            // If Fit fails, fitted still holds this path, so the failed fit is not retried every
            // frame; it reruns only when the path changes or fitted is cleared.
            var path = routes != null ? routes.CurrentPath : null;
            if (path == null || mask == null || content == null) return;
            if (path != fitted) Fit(path);
            if (!valid) return;

            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.mKey.wasPressedThisFrame) UiCycleZoom();

            // Content size in pixels, for example baseSize 300 at 9× gives 2700 px.
            float size = baseSize * Factor;
            content.sizeDelta = new Vector2(size, size);
            float d = player != null ? player.VisualDistance : 0f;
            if (player != null)
            {
                // Mapa obraca się wokół zawodnika: jego punkt (pivot) w środku maski.
                content.pivot = ToUv(player.transform.position);
                content.anchoredPosition = Vector2.zero;
                // Rotating content by the player's yaw turns the route so the player's heading
                // points up.
                content.localRotation = Quaternion.Euler(0f, 0f, player.transform.eulerAngles.y);
            }
            else
            {
                content.pivot = new Vector2(0.5f, 0.5f);
                content.localRotation = Quaternion.identity;
                // With no player, the map stays unrotated and is shifted so the shape's centre
                // sits mid-mask; for example fitCenterUv.x 0.6 at size 1000 gives −100 px.
                content.anchoredPosition = new Vector2(-(fitCenterUv.x - 0.5f) * size, -(fitCenterUv.y - 0.5f) * size);
            }
            if (routeLine != null && path.TotalLength > 1f)
                routeLine.progress = path.loop ? path.Wrap(d) / path.TotalLength : Mathf.Clamp01(d / path.TotalLength);
            if (arrow != null && player != null)
            {
                // ToLocal gives pixels from the content centre, for example uv (0.75, 0.5) at size
                // 800 gives (200, 0).
                arrow.anchoredPosition = ToLocal(ToUv(player.transform.position), size);
                // If the arrow is a child of content, this cancels the content rotation so the
                // arrow stays upright on screen.
                arrow.localRotation = Quaternion.Euler(0f, 0f, -player.transform.eulerAngles.y);
            }
            UpdateFinishMark(path, size);
            // Unscaled time keeps dots updating while timeScale is 0.
            if (Time.unscaledTime >= nextDotsT) { nextDotsT = Time.unscaledTime + 0.083f; UpdateDots(path, size, d); }
            UpdateTooltip();
        }

        /// <summary>
        /// Dymek zawodnika: najeżdżasz kursorem na kropkę — pokazuje imię · moc (lub tempo) · przejechane km.
        /// Mysz odpytana wprost, trafienie to najbliższa kropka w promieniu.
        /// Dane — ze snapshotu kropek (dotInfo).
        /// </summary>
        private void UpdateTooltip()
        {
            if (tooltip == null || dotsRoot == null || mask == null) return;
            var mouse = Mouse.current;
            if (mouse == null) { tooltip.gameObject.SetActive(false); return; }
            Vector2 screenPos = mouse.position.ReadValue();
            if (!canvasCached) { cachedCanvas = GetComponentInParent<Canvas>(); canvasCached = true; }
            // Screen Space Overlay canvases need a null camera for RectTransformUtility
            // conversions.
            Camera cam = cachedCanvas != null && cachedCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? cachedCanvas.worldCamera : null;
            // Kursor wewnątrz maski? Punkt od razu na lokalne współrzędne kropek.
            if (!RectTransformUtility.RectangleContainsScreenPoint(mask, screenPos, cam)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(dotsRoot, screenPos, cam, out Vector2 local))
            {
                if (tooltip.gameObject.activeSelf) tooltip.gameObject.SetActive(false);
                return;
            }
            int best = -1;
            // The search compares squared distances, so no square root is needed; best stays −1
            // when no dot is within 13 px.
            float bestD2 = 13f * 13f; // promień trafienia 13 px
            for (int i = 0; i < usedDots && i < dots.Count; i++)
            {
                // Dots are children of dotsRoot, so their localPosition shares a space with the
                // converted cursor point.
                float d2 = ((Vector2)dots[i].localPosition - local).sqrMagnitude;
                if (d2 < bestD2) { bestD2 = d2; best = i; }
            }
            // Guards against dotInfo being shorter than the dot list.
            if (best < 0 || best >= dotInfo.Count) { tooltip.gameObject.SetActive(false); return; }
            var info = dotInfo[best];
            // Shows pace when this rider runs or the whole ride is a run, otherwise watts; metres
            // become km with one decimal, so 12345 shows 12.3 km.
            if (tooltipText != null) tooltipText.text = info.bieg || DyscyplinaGry.BiegTejJazdy
                ? $"<b>{info.name}</b>\n<color=#CAF603>{HudV3Controller.Tempo(info.v)} /km</color>   ·   {info.total / 1000f:0.0} km"
                : $"<b>{info.name}</b>\n<color=#CAF603>{info.power:0} W</color>   ·   {info.total / 1000f:0.0} km";
            var parent = tooltip.parent as RectTransform;
            if (parent != null)
            {
                // The tooltip sits outside the mask, so the dot goes through screen space into the
                // tooltip parent's local space.
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, dots[best].position);
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, sp, cam, out Vector2 p))
                {
                    var r = parent.rect;
                    // The tooltip flips below the dot when it would cross the parent's top edge,
                    // keeping a 4 px margin; pivot and offset flip together.
                    bool above = p.y + 14f + tooltip.sizeDelta.y > r.yMax - 4f;
                    tooltip.pivot = new Vector2(0.5f, above ? 1f : 0f);
                    Vector2 pos = p + new Vector2(0f, above ? -12f : 12f);
                    float halfW = tooltip.sizeDelta.x * 0.5f;
                    // Keeps the whole tooltip width at least 4 px inside the parent horizontally.
                    pos.x = Mathf.Clamp(pos.x, r.xMin + halfW + 4f, r.xMax - halfW - 4f);
                    tooltip.localPosition = new Vector3(pos.x, pos.y, 0f);
                }
            }
            tooltip.gameObject.SetActive(true);
        }

        private void UpdateDots(RoadPath path, float P, float myD)
        {
            if (dotsRoot == null || dotTemplate == null) return;
            int used = 0;
            // Records info for every rider and reuses pooled dots, instantiating new ones only
            // when the pool is short.
            void Put(float d, string nm, float pw, float to, float vv, bool bieg)
            {
                dotInfo.Add(new DotInfo { name = nm, power = pw, total = to, v = vv, bieg = bieg });
                if (used >= maxDots) return;
                while (dots.Count <= used)
                {
                    var go = Instantiate(dotTemplate, dotsRoot);
                    go.SetActive(true);
                    dots.Add((RectTransform)go.transform);
                }
                RectTransform dot = dots[used++];
                dot.gameObject.SetActive(true);
                // Places the dot at the rider's distance along the path, using the same UV mapping
                // as the arrow.
                dot.anchoredPosition = ToLocal(ToUv(path.SamplePos(d)), P);
            }
            // dotInfo is cleared and refilled NPCs first, then remote riders, matching the dot
            // order.
            dotInfo.Clear();
            if (npcs != null)
            {
                var shared = npcs.FillShared(out var snaps);
                for (int i = 0; i < shared; i++)
                {
                    Put(snaps[i].d, snaps[i].name, snaps[i].power, snaps[i].total, snaps[i].v, bieg: false);
                }
            }
            if (remote != null)
            {
                var shared = remote.FillShared(out var snaps);
                for (int i = 0; i < shared; i++)
                {
                    Put(snaps[i].d, snaps[i].name, snaps[i].power, snaps[i].total, snaps[i].v,
                        bieg: snaps[i].sport == "run");
                }
            }
            usedDots = used;
            // Surplus pooled dots are hidden, not destroyed.
            for (int i = used; i < dots.Count; i++) if (dots[i] != null) dots[i].gameObject.SetActive(false);
        }

        private void UpdateFinishMark(RoadPath path, float P)
        {
            // The marker is hidden when the path has no finish spot or the gate is not visible at
            // the player's distance.
            if (!FinishGate.Spot(path, out float at) || !FinishGate.VisibleAt(path, player != null ? player.VisualDistance : 0f))
            {
                if (finishMark != null && finishMark.gameObject.activeSelf) finishMark.gameObject.SetActive(false);
                return;
            }
            // The marker is built lazily once; it stays null when content is missing.
            if (finishMark == null) finishMark = BuildFinishMark();
            if (finishMark == null) return;
            if (!finishMark.gameObject.activeSelf) finishMark.gameObject.SetActive(true);
            finishMark.anchoredPosition = ToLocal(ToUv(path.SamplePos(at)), P);
            // The marker is a child of content, so this counter-rotation keeps the marker and its
            // label upright.
            finishMark.localRotation = Quaternion.Euler(0f, 0f, player != null ? -player.transform.eulerAngles.y : 0f);
        }

        private RectTransform BuildFinishMark()
        {
            if (content == null) return null;
            var go = new GameObject("MetaWydarzenia", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(content, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(14f, 14f);
            // Taking the arrow's sibling index inserts the marker before it, so the arrow draws on
            // top.
            if (arrow != null && arrow.parent == content) rt.SetSiblingIndex(arrow.GetSiblingIndex()); // pod ptaszkiem
            var img = go.GetComponent<Image>();
            img.color = new Color(0.792f, 0.965f, 0.012f, 1f);
            // Not a raycast target, so the marker does not take pointer events.
            img.raycastTarget = false;
            var label = new GameObject("Napis", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var lbl = (RectTransform)label.transform;
            lbl.SetParent(rt, false);
            // The label is anchored to the marker's top edge with a bottom pivot, 2 px above it.
            lbl.anchorMin = lbl.anchorMax = new Vector2(0.5f, 1f);
            lbl.pivot = new Vector2(0.5f, 0f);
            lbl.sizeDelta = new Vector2(70f, 20f);
            lbl.anchoredPosition = new Vector2(0f, 2f);
            var src = zoomLabel != null ? zoomLabel : tooltipText; // ten sam font co reszta HUD-u
            if (src != null) label.font = src.font;
            label.fontSize = 14f;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Bottom;
            label.color = Color.white;
            label.outlineWidth = 0.25f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            label.raycastTarget = false;
            label.text = "META";
            return rt;
        }

        /// <summary>
        /// Inverse of the fitted map: with x0 −500 and side 1000, world x 0 gives u 0.5.
        /// </summary>
        private Vector2 ToUv(Vector3 world) => new Vector2((world.x - x0) / side, (world.z - z0) / side);
        private static Vector2 ToLocal(Vector2 uv, float P) => new Vector2((uv.x - 0.5f) * P, (uv.y - 0.5f) * P);

        /// Dopasowanie kadru: regresja liniowa punktów kształtu na mapie do próbek trasy w świecie
        /// (wspólna skala i przesunięcie X/Z).
        private void Fit(RoadPath path)
        {
            // Set before any early return, so a failed fit is not retried for the same path.
            fitted = path;
            valid = false;
            entry = FindEntry();
            if (entry == null || mask == null) return;
            // Uses the dedicated minimap shape and image when present, otherwise the
            // route-selection map.
            bool wide = entry.HasMinimap; // szerokie tło minimapy; inaczej render wyboru trasy
            if (!wide && !entry.HasMap) return;
            var shp = wide ? entry.minimapShape : entry.shapeOnMap;
            Sprite img = wide ? entry.minimapImage : entry.mapImage;
            int n = shp.Length;
            float total = path.TotalLength;
            if (total <= 1f || n < 2) return;
            double sx = 0, sz = 0, sxw = 0, szw = 0, sxx = 0, szz = 0, sxxw = 0, szzw = 0;
            for (int i = 0; i < n; i++)
            {
                // Pairs shape point i with a path sample at evenly spaced distance, from 0 for i =
                // 0 to total for i = n−1.
                Vector3 p = path.SamplePos(total * i / (n - 1f));
                double u = shp[i].x, v = shp[i].y;
                sx += u; sz += v; sxw += p.x; szw += p.z;
                sxx += u * u; szz += v * v; sxxw += u * p.x; szzw += v * p.z;
            }
            // Least squares per axis: slope = (nΣuX − ΣuΣX)/(nΣu² − (Σu)²); a zero determinant
            // means every u (or v) is equal.
            double det = n * sxx - sx * sx, det2 = n * szz - sz * sz;
            if (System.Math.Abs(det) < 1e-9 || System.Math.Abs(det2) < 1e-9) return;
            double ax = (n * sxxw - sx * sxw) / det, az = (n * szzw - sz * szw) / det2;
            // Averaging the two slopes gives one square scale, for example ax 1000 and az 1040
            // give 1020 m.
            side = (float)((ax + az) * 0.5);
            if (Mathf.Abs(side) < 1f) return;
            // The intercept is mean(X) − side·mean(u).
            x0 = (float)((sxw - side * sx) / n);
            z0 = (float)((szw - side * sz) / n);
            float umin = 1f, umax = 0f, vmin = 1f, vmax = 0f;
            foreach (var c in shp)
            {
                umin = Mathf.Min(umin, c.x); umax = Mathf.Max(umax, c.x);
                vmin = Mathf.Min(vmin, c.y); vmax = Mathf.Max(vmax, c.y);
            }
            // A floor of 0.02 prevents division by zero for a shape that is a straight horizontal
            // or vertical line.
            float uw = Mathf.Max(umax - umin, 0.02f), vh = Mathf.Max(vmax - vmin, 0.02f);
            fitCenterUv = new Vector2((umin + umax) * 0.5f, (vmin + vmax) * 0.5f); // środek wykresu (UV) — postój na jego środku
            float w = mask.rect.width, h = mask.rect.height;
            // The largest size at which the shape's bounding box fits the mask, but never below
            // mask height: a 200×150 mask with uw 0.5 and vh 0.4 gives min(400, 375) = 375.
            baseSize = Mathf.Max(Mathf.Min(w / uw, h / vh), h); // 1× domyka maskę
            if (mapImage != null)
            {
                mapImage.texture = img.texture;
                // uvRect limits the raw texture to the sprite's region in its atlas.
                mapImage.uvRect = SpriteUv(img);
                mapImage.color = Color.white;
            }
            if (routeLine != null) { routeLine.stretch = true; routeLine.SetShape(shp); }
            valid = true;
            Debug.Log($"[minimapa] {entry.name}: kadr {side:F0} m ({(wide ? "szerokie tlo" : "render wyboru trasy")}), mapa {baseSize:F0} px, zoom {zoom}x");
        }

        private static Rect SpriteUv(Sprite s)
        {
            var tex = s.texture;
            Rect tr = s.textureRect;
            return new Rect(
                tr.x / tex.width, tr.y / tex.height,
                tr.width / tex.width, tr.height / tex.height);
        }

        private RouteEntry FindEntry()
        {
            // Falls back to a RouteCatalog on the routes object.
            RouteCatalog cat = catalog != null ? catalog : (routes != null ? routes.GetComponent<RouteCatalog>() : null);
            if (cat == null || cat.entries == null || routes == null) return null;
            foreach (var e in cat.entries)
                if (e != null && e.routeIndex == routes.Selected) return e;
            return null;
        }
    }
}
