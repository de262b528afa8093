/*
 * Adds a dev checkbox under the HUD's gear panel that switches the rider into keyboard driving. In
 * that mode, the arrow keys set an integer throttle from 0 to 100, and PgUp/PgDn teleport the
 * rider 5000 m along the path. Start builds the checkbox UI. SetActive is the one place that swaps
 * the header and gear texts and tells the rider to enter or leave the mode. While the mode is
 * active, Update reads the keys and hands off at the end of a route. LateUpdate then writes the
 * throttle into the gear field and passes speed and distance to the HUD.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace GarvoRia
{
    /// Sterowanie kursorami (dev): ↑/↓ gaz 0–100, trzymanie po 0.3 s dodaje 40/s.
    /// PgUp/PgDn — skok ±5 km po trasie (TeleportTo).
    public class DevDriveHud : MonoBehaviour
    {
        HudV3Controller hud;
        RiderController rider;
        Toggle toggle;
        TMPro.TMP_Text head;
        /// <summary>
        /// Texts saved when the mode turns on and restored when it turns off; while they are null,
        /// nothing is restored.
        /// </summary>
        string headWas, gearWas;
        /// <summary>
        /// holdT counts unscaled seconds an arrow key has been held; holdAcc collects fractional
        /// auto-repeat steps once the hold passes 0.3 s.
        /// </summary>
        float holdT, holdAcc;

        static readonly Color Lime = new Color(0.79f, 0.96f, 0.01f, 1f);
        static readonly Color Gray = new Color(0.6f, 0.64f, 0.67f, 1f);

        public bool Active { get; private set; }
        /// Gaz 0–100 w trybie jazdy kursorami.
        public int Throttle { get; private set; }

        void Start()
        {
            hud = GetComponent<HudV3Controller>();
            // Without a HUD or gearText, no checkbox is built and hud stays null, so LateUpdate
            // does nothing.
            if (hud == null || hud.gearText == null) { Debug.LogWarning("[devdrive] brak HUD/gearText — bez checkboxa"); return; }
            rider = hud.rider != null ? hud.rider : FindFirstObjectByType<RiderController>(FindObjectsInactive.Include);
            var panel = hud.gearText.rectTransform.parent as RectTransform;
            if (panel == null) return;
            // Nagłówek pola („BIEG”) — w trybie dev podmieniany na „GAZ 0-100”.
            var h = panel.Find("Head");
            head = h != null ? h.GetComponent<TMPro.TMP_Text>() : null;
            // If there is no child named "Head", the fallback is any panel text other than
            // gearText whose trimmed, upper-cased content is "BIEG".
            if (head == null)
                foreach (var tx in panel.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    if (tx != hud.gearText && tx.text.Trim().ToUpperInvariant() == "BIEG") { head = tx; break; }
            // If the panel already has a checkbox, none is added and toggle stays null; SetActive
            // still works, but no UI mirrors it.
            if (panel.Find("DevDriveToggle") != null) return;
            var font = hud.gearText.font;

            var go = new GameObject("DevDriveToggle", typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(panel, false);
            // Anchored at bottom centre, 7 px above the panel's bottom edge, 240×20 px.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 7f);
            rt.sizeDelta = new Vector2(240f, 20f);

            var box = new GameObject("Box", typeof(RectTransform), typeof(Image));
            var brt = box.GetComponent<RectTransform>();
            brt.SetParent(rt, false);
            brt.anchorMin = brt.anchorMax = new Vector2(0f, 0.5f);
            brt.pivot = new Vector2(0f, 0.5f);
            brt.anchoredPosition = new Vector2(14f, 0f);
            brt.sizeDelta = new Vector2(14f, 14f);
            var bimg = box.GetComponent<Image>();
            bimg.color = new Color(1f, 1f, 1f, 0.16f);

            var chk = new GameObject("Check", typeof(RectTransform), typeof(Image));
            var crt = chk.GetComponent<RectTransform>();
            crt.SetParent(brt, false);
            crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 0.5f);
            crt.sizeDelta = new Vector2(8f, 8f);
            var cimg = chk.GetComponent<Image>();
            cimg.color = Lime;
            // The check mark and the label ignore raycasts, so clicks land on the box, which is
            // the toggle's target graphic.
            cimg.raycastTarget = false;

            var lbl = new GameObject("Label", typeof(RectTransform));
            var lrt = lbl.GetComponent<RectTransform>();
            lrt.SetParent(rt, false);
            lrt.anchorMin = new Vector2(0f, 0f);
            lrt.anchorMax = new Vector2(1f, 1f);
            lrt.offsetMin = new Vector2(34f, 0f);
            lrt.offsetMax = new Vector2(-4f, 0f);
            var txt = lbl.AddComponent<TMPro.TextMeshProUGUI>();
            if (font != null) txt.font = font;
            txt.fontSize = 11f;
            txt.color = Gray;
            txt.alignment = TMPro.TextAlignmentOptions.Left;
            txt.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            txt.raycastTarget = false;
            txt.text = "STERUJ KURSORAMI  <color=#6E767C>(dev · PgUp/PgDn ±5 km)</color>";

            toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = bimg;
            toggle.graphic = cimg;
            toggle.isOn = false;
            // Clicks route to SetActive, which also receives the new state.
            toggle.onValueChanged.AddListener(SetActive);
            Debug.Log("[devdrive] checkbox STERUJ KURSORAMI pod panelem BIEG (tryb DEV)");
        }

        public void SetActive(bool on)
        {
            if (rider == null) rider = FindFirstObjectByType<RiderController>(FindObjectsInactive.Include);
            // Returning on an unchanged state keeps the saved texts from being overwritten by the
            // dev texts.
            if (on == Active) return;
            Active = on;
            if (on)
            {
                if (head != null) { headWas = head.text; head.text = "GAZ 0-100"; }
                if (hud != null && hud.gearText != null) gearWas = hud.gearText.text;
                Throttle = 0;
                rider?.SetDevDrive(true);
                rider?.SetDevThrottle(0);
                Debug.Log("[devdrive] ON — ↑/↓ gaz 0–100, ‹ › ±5");
            }
            else
            {
                rider?.SetDevDrive(false);
                if (head != null && headWas != null) head.text = headWas;
                if (hud != null && hud.gearText != null && gearWas != null) hud.gearText.text = gearWas;
                Debug.Log("[devdrive] OFF — wraca telemetria z mostka");
            }
            // SetIsOnWithoutNotify mirrors calls made from code onto the checkbox without firing
            // onValueChanged back into SetActive.
            if (toggle != null && toggle.isOn != on) toggle.SetIsOnWithoutNotify(on);
        }

        public void Step(int delta)
        {
            // Clamped at both ends: for example, 98 + 5 gives 100, and 0 − 1 stays 0.
            Throttle = Mathf.Clamp(Throttle + delta, 0, 100);
            rider?.SetDevThrottle(Throttle);
        }

        void Update()
        {
            if (!Active) return;
            // Koniec trasy w trybie dev: przejście do następnej trasy zestawu
            if (rider != null && rider.path != null && rider.path.TotalLength > 1f
                && rider.VisualDistance >= rider.path.TotalLength - 1f
                && KilkaTrasJazda.MaNastepna && !KilkaTrasJazda.Przejscie && RideReport.Current != null)
                RideReport.Current.KilkaKoniecTrasyDev();
            var kb = Keyboard.current;
            if (kb == null) return;
            int dir = 0;
            // A fresh press steps by exactly one and restarts the hold timer, so auto-repeat waits
            // another 0.3 s.
            if (kb.upArrowKey.wasPressedThisFrame) { Step(+1); holdT = 0f; }
            if (kb.downArrowKey.wasPressedThisFrame) { Step(-1); holdT = 0f; }
            if (kb.pageUpKey.wasPressedThisFrame) Jump(5000f);
            if (kb.pageDownKey.wasPressedThisFrame) Jump(-5000f);
            // When both arrows are held, up wins.
            if (kb.upArrowKey.isPressed) dir = 1;
            else if (kb.downArrowKey.isPressed) dir = -1;
            if (dir != 0)
            {
                holdT += Time.unscaledDeltaTime;
                if (holdT > 0.3f)
                {
                    // The auto-repeat rate is 40 steps/s of unscaled time. At 60 fps, each frame
                    // adds about 0.667, so a step of 1 fires about every second frame, and the
                    // remainder carries over.
                    holdAcc += 40f * Time.unscaledDeltaTime;
                    int n = Mathf.FloorToInt(holdAcc);
                    if (n > 0)
                    {
                        Step(dir * n);
                        holdAcc -= n;
                        return;
                    }
                }
            }
            else { holdT = 0f; holdAcc = 0f; }
        }

        void Jump(float dm)
        {
            if (rider == null || rider.path == null || rider.path.TotalLength <= 0f) return;
            float len = rider.path.TotalLength;
            float cel = rider.VisualDistance + dm;
            // A looped path is only kept from going below zero. An open path is clamped to [0,
            // len−1]: for example, with len 12000 at 9000 and +5000, the target is 11999.
            cel = rider.path.loop ? Mathf.Max(0f, cel) : Mathf.Clamp(cel, 0f, Mathf.Max(0f, len - 1f));
            rider.TeleportTo(cel);
            Debug.Log($"[devdrive] skok {(dm > 0f ? "+" : "")}{dm / 1000f:0} km → km {cel / 1000f:0.00}");
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update of the frame, so this gearText write comes after
            // any Update-time write.
            if (!Active || hud == null) return;
            if (hud.gearText != null) hud.gearText.text = Throttle.ToString();
            if (rider != null) hud.DevShow(rider.SmoothSpeed, rider.VisualDistance);
        }
    }
}
