// Stand-in for Unity's UI controls: Selectable, Button, Toggle, Slider, Scrollbar and ScrollRect with their events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock = new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        public enum Transition { None, ColorTint }
        static readonly List<Selectable> all = new List<Selectable>();
        public static Selectable[] allSelectablesArray => all.ToArray();
        public static int allSelectableCount => all.Count;
        public static int AllSelectablesNoAlloc(Selectable[] selectables)
        {
            int n = Math.Min(selectables.Length, all.Count);
            all.CopyTo(0, selectables, 0, n);
            return n;
        }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Neither transition nor colors is applied anywhere in this stub, so targetGraphic is
        /// never tinted; Unity's Selectable tints it from the colour block on each state change.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        protected override void OnEnable() { base.OnEnable(); all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }

        // Interactable, and every CanvasGroup above (up to one that ignores its parents) lets it be.
        public virtual bool IsInteractable() => interactable && CanvasGroup.Interactable(transform);
        public virtual void Select() { var es = EventSystem.current; if (es != null) es.SetSelectedGameObject(gameObject); }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable() && navigation.mode != Navigation.Mode.None) Select();
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool _isOn;
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            // This stub sets the alpha at once; Unity's Toggle fades the graphic with
            // CrossFadeAlpha, over 0.1 s in its default Fade mode.
            if (graphic != null) graphic.canvasRenderer.SetAlpha(value ? 1f : 0f);
            if (notify) onValueChanged.Invoke(value);
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    // The value follows the pointer across the slider's own rect.
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        float _value;
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (_value == v) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
        void Follow(PointerEventData e)
        {
            var rt = (RectTransform)transform;
            // A null camera is passed, so the point is mapped as for an overlay canvas; Unity's
            // Slider passes the event's press camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, null, out var p);
            var r = rt.rect;
            float t = Mathf.InverseLerp(r.xMin, r.xMax, p.x);
            if (direction == Direction.RightToLeft) t = 1f - t;
            value = Mathf.Lerp(minValue, maxValue, t);
        }
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (IsActive() && IsInteractable()) Follow(eventData);
        }
        public virtual void OnDrag(PointerEventData eventData) { if (IsActive() && IsInteractable()) Follow(eventData); }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }

    /// <summary>
    /// Unlike Unity's Scrollbar, this one has no value, size or onValueChanged, so nothing moves it
    /// and it reports nothing.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    // Scrolls its content inside the viewport with the wheel and drags, kept inside the viewport unless Unrestricted.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// velocity, inertia and decelerationRate are stored but never applied, so movement stops
        /// as soon as input stops; Unity's ScrollRect keeps moving by the velocity and slows it
        /// every frame.
        /// </summary>
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        Vector2 startCursor, startContent;
        bool dragging;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;
        public void StopMovement() => velocity = Vector2.zero;

        // The content's rect in the viewport's space.
        Rect ContentInView()
        {
            var c = new Vector3[4];
            content.GetWorldCorners(c);
            Vector2 a = View.InverseTransformPoint(c[0]), b = View.InverseTransformPoint(c[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        public float verticalNormalizedPosition
        {
            set
            {
                if (content == null) return;
                var v = View.rect; var c = ContentInView();
                float want = v.yMin - Mathf.Max(0f, c.height - v.height) * Mathf.Clamp01(value);
                Move(new Vector2(0f, want - c.yMin));
            }
        }

        Vector2 normalizedPosition
        {
            get
            {
                var v = View.rect; var c = ContentInView();
                float x = c.width <= v.width ? 0f : (v.xMin - c.xMin) / (c.width - v.width);
                float y = c.height <= v.height ? 1f : (c.yMin - v.yMin) / (v.height - c.height);
                return new Vector2(x, y);
            }
        }

        void Move(Vector2 d)
        {
            if (content == null) return;
            if (!horizontal) d.x = 0f;
            if (!vertical) d.y = 0f;
            var before = content.anchoredPosition;
            var s = content.lossyScale; var vs = View.lossyScale;
            content.anchoredPosition = before + new Vector2(d.x * vs.x / s.x, d.y * vs.y / s.y);
            // Elastic clamps at once here, just like Clamped; in Unity, Elastic content can be
            // dragged past the edge and springs back over time.
            if (movementType != MovementType.Unrestricted) Clamp();
            if (content.anchoredPosition != before) onValueChanged.Invoke(normalizedPosition);
        }

        // A content smaller than the viewport keeps to the side its pivot names; a larger one may not leave a gap.
        void Clamp()
        {
            var v = View.rect; var c = ContentInView(); var p = content.pivot;
            var d = Vector2.zero;
            if (horizontal) d.x = Offset(c.xMin, c.xMax, v.xMin, v.xMax, p.x);
            if (vertical) d.y = Offset(c.yMin, c.yMax, v.yMin, v.yMax, p.y);
            if (d == Vector2.zero) return;
            var s = content.lossyScale; var vs = View.lossyScale;
            content.anchoredPosition += new Vector2(d.x * vs.x / s.x, d.y * vs.y / s.y);
        }
        static float Offset(float min, float max, float vmin, float vmax, float pivot)
        {
            float excess = (vmax - vmin) - (max - min);
            if (excess > 0f) { min -= excess * pivot; max += excess * (1f - pivot); }
            if (max < vmax) return vmax - max;
            if (min > vmin) return vmin - min;
            return 0f;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var d = data.scrollDelta;
            d.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x; d.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y; d.y = 0f; }
            Move(d * scrollSensitivity);
        }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            // No mouse button is checked in this stub; Unity's ScrollRect begins and follows a
            // drag only for the left button.
            if (!IsActive() || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out startCursor);
            startContent = ContentInView().min;
            dragging = true;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !IsActive() || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, eventData.position, null, out var cur);
            Move(startContent + (cur - startCursor) - ContentInView().min);
        }
        public virtual void OnEndDrag(PointerEventData eventData) => dragging = false;

        void LateUpdate()
        {
            if (content == null || verticalScrollbar == null || verticalScrollbarVisibility == ScrollbarVisibility.Permanent) return;
            bool need = ContentInView().height > View.rect.height + 0.01f;
            if (verticalScrollbar.gameObject.activeSelf != need) verticalScrollbar.gameObject.SetActive(need);
        }
    }
}
