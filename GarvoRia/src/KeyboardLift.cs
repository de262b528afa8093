using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GarvoRia
{
    /// <summary>Unosi podaną warstwę okna nad klawiaturę ekranową, gdy w jej zakresie jest aktywne pole edycji. Ruch jest wygładzany, a po wyłączeniu warstwa wraca na miejsce.</summary>
    public class KeyboardLift : MonoBehaviour
    {
        public RectTransform target;
        public Transform scope;                       // zakres szukania pola edycji (okno); gdy brak — target

        public static float DebugKeyboardPx;          // > 0: wysokość klawiatury w px zamiast odczytu z systemu lub szacunku
        static readonly Vector3[] corners = new Vector3[4];
        static readonly System.Collections.Generic.List<TMP_InputField> fields = new System.Collections.Generic.List<TMP_InputField>();
        float lift,
            vel;

        /// <summary>Zawija kartę w pełną warstwę "KbLift" w tym samym miejscu drzewa i dołącza do niej unoszenie. Powtórne wywołanie zwraca istniejącą. Zwraca null, gdy karta nie ma rodzica.</summary>
        public static KeyboardLift Wrap(RectTransform child)
        {
            if (child == null || child.parent == null)
            {
                return null;
            }

            // A card already wrapped returns its existing layer instead of nesting another one.
            if (child.parent is RectTransform ex && ex.name == "KbLift")
            {
                return ex.GetComponent<KeyboardLift>();
            }

            GameObject go = new GameObject("KbLift", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(child.parent, false);
            // Taking the card's sibling index keeps the draw order among siblings unchanged.
            rt.SetSiblingIndex(child.GetSiblingIndex());
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            // Local values are kept, so the card keeps its layout relative to a layer that fills
            // the old parent.
            child.SetParent(rt, false);
            return On(rt, child);
        }

        /// <summary>Dołącza unoszenie do podanej warstwy; pola edycji są szukane tylko w zakresie (gdy nie podano — w samej warstwie).</summary>
        public static KeyboardLift On(RectTransform target, Transform scope)
        {
            if (target == null)
            {
                return null;
            }

            KeyboardLift kl = target.GetComponent<KeyboardLift>();
            if (kl == null)
            {
                kl = target.gameObject.AddComponent<KeyboardLift>();
            }

            kl.target = target;
            // Without a scope, fields are looked for inside the layer itself.
            kl.scope = scope != null ? scope : target;
            return kl;
        }

        void OnDisable()
        {
            // Po wyłączeniu warstwa zawsze wraca na dół.
            lift = 0f;
            vel = 0f;
            if (target != null)
            {
                target.anchoredPosition = new Vector2(target.anchoredPosition.x, 0);
            }
        }

        void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            float want = 0;
            // Off mobile, the lift runs only when a test keyboard height is set.
            TMP_InputField f = UiCzytelnosc.Mobile || DebugKeyboardPx > 0 ? FocusedField() : null;
            if (f != null)
            {
                want = Needed(f.transform as RectTransform);
            }

            // smooth damp: łagodne dojście do wymaganej wysokości
            lift = Mathf.SmoothDamp(lift, want, ref vel, 0.1f, float.PositiveInfinity, Time.unscaledDeltaTime);
            // Snapping within half a unit ends the damping instead of creeping forever.
            if (Mathf.Abs(lift - want) < 0.5f)
            {
                lift = want;
                vel = 0;
            }

            Vector2 api = target.anchoredPosition;
            // Writing only on a real change avoids dirtying the layout every frame.
            if (Mathf.Abs(api.y - lift) > 0.01f)
            {
                target.anchoredPosition = new Vector2(api.x, lift);
            }
        }

        /// <summary>Pierwsze aktywne pole edycji w zakresie albo null.</summary>
        TMP_InputField FocusedField()
        {
            if (scope == null)
            {
                return null;
            }

            // The shared list is refilled on each call and includes only active fields.
            scope.GetComponentsInChildren(false, fields);
            foreach (TMP_InputField f in fields)
            {
                if (f != null && f.isFocused)
                {
                    return f;
                }
            }

            return null;
        }

        /// <summary>O ile jednostek rodzica trzeba unieść warstwę, by pole stało nad klawiaturą z marginesem, nie wychodząc górą poza bezpieczny obszar ekranu. Przeliczenie działa w każdym trybie Canvas.</summary>
        float Needed(RectTransform f)
        {
            RectTransform parent = target.parent as RectTransform;
            Canvas c = target.GetComponentInParent<Canvas>();
            if (parent == null || c == null)
            {
                return 0;
            }

            // Overlay canvases map to the screen without a camera.
            Camera cam = c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            Vector2 o = RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(Vector3.zero));
            // Screen pixels per parent unit, measured over 100 units; if 100 units span 250 px,
            // scale is 2.5.
            float scale = Mathf.Abs(RectTransformUtility.WorldToScreenPoint(cam, parent.TransformPoint(Vector3.up * 100f)).y - o.y) / 100f;
            if (scale < 0.0001f)
            {
                return 0;
            }

            f.GetWorldCorners(corners);
            float mn = float.MaxValue, mx = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float y = RectTransformUtility.WorldToScreenPoint(cam, corners[i]).y;
                mn = Mathf.Min(mn, y);
                mx = Mathf.Max(mx, y);
            }

            // The current lift is subtracted so the field's resting position is measured and the
            // result does not feed back on itself.
            float rise = lift * scale;
            float bot = mn - rise, top = mx - rise;
            float pad = 16f * scale;

            // The rise is what clears the keyboard, capped by the room left below the safe area's
            // top; both are at least 0 and converted back to parent units.
            return Mathf.Min(Mathf.Max(0, KeyboardTopPx() + pad - bot), Mathf.Max(0, UiCzytelnosc.SafeArea.yMax - pad - top)) / scale;
        }

        /// <summary>Górna krawędź klawiatury w pikselach ekranu: wartość testowa, TouchScreenKeyboard.area, a gdy ta jest pusta — szacunek z wysokości ekranu zależny od orientacji.</summary>
        static float KeyboardTopPx()
        {
            if (DebugKeyboardPx > 0)
            {
                return DebugKeyboardPx;
            }

            float raw = 0;
            // Any failure reading the system value counts as no report.
            try { raw = TouchScreenKeyboard.area.height; } catch { raw = 0; }
            if (raw > 1)
            {
                return raw;
            }

            bool landscape = Screen.width > Screen.height;
            // Estimated height: a 1920 px tall portrait screen gives 864 px, a landscape screen
            // 60% of its height.
            return Screen.height * (landscape ? 0.6f : 0.45f);
        }
    }
}
