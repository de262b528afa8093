// Stand-in for Unity's event system: events, handler interfaces, ExecuteEvents and the graphic raycast.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub ignores the event system; Unity's BaseEventData keeps it and exposes
        /// currentInputModule and selectedObject through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int pointerId { get; set; } = -1;
        public bool dragging { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        // Screen-space canvases here work in screen pixels, so no camera is involved.
        public Camera enterEventCamera => null;
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public enum EventTriggerType { Select = 9 }

    /// <summary>
    /// This EventTrigger only handles selection, so only Select entries ever fire; Unity's
    /// EventTrigger implements every handler interface and fires entries of every EventTriggerType.
    /// </summary>
    public class EventTrigger : MonoBehaviour, ISelectHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable] public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers { get; set; } = new List<Entry>();
        public virtual void OnSelect(BaseEventData e) { foreach (var t in triggers.ToArray()) if (t.eventID == EventTriggerType.Select) t.callback?.Invoke(e); }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        /// <summary>
        /// In this stub, the most recently enabled system is current; Unity returns the first one
        /// enabled and also lets current be set.
        /// </summary>
        public static EventSystem current => systems.Count > 0 ? systems[systems.Count - 1] : null;
        GameObject selected;
        bool selecting;

        protected override void OnEnable() { base.OnEnable(); systems.Remove(this); systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }

        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject => selected != null ? selected : null;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // In this stub, a call made while a selection is in progress is dropped without a
            // message; Unity logs an error for it.
            if (selecting || selected == currentSelectedGameObject) return;
            selecting = true;
            try
            {
                var old = currentSelectedGameObject;
                if (old != null) ExecuteEvents.Execute<IDeselectHandler>(old, pointer, (h, d) => h.OnDeselect(d));
                this.selected = selected;
                if (selected != null) ExecuteEvents.Execute<ISelectHandler>(selected, pointer, (h, d) => h.OnSelect(d));
            }
            finally { selecting = false; }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Only UI graphics are hit in this stub; Unity asks every registered raycaster,
            // physics ones included, and sorts the hits by raycaster, sorting layer, sorting order
            // and depth.
            raycastResults.AddRange(GraphicRaycast.All(eventData.position));
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
            => data as T ?? throw new ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));

        static bool Valid<T>(Component c) => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled);

        // Sends the event to every active handler of type T on the target; true if there was one.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (var c in target.GetComponents<Component>())
            {
                if (!Valid<T>(c)) continue;
                any = true;
                try { functor((T)(object)c, eventData); } catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            foreach (var c in go.GetComponents<Component>()) if (Valid<T>(c)) return true;
            return false;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    // The graphic raycast: every raycast target of an active canvas with an enabled GraphicRaycaster under the point,
    // through CanvasGroup.blocksRaycasts, RectMask2D/Mask clipping and ICanvasRaycastFilter, topmost first.
    internal static class GraphicRaycast
    {
        public static List<RaycastResult> All(Vector2 sp)
        {
            var hits = new List<(int order, int depth, GameObject go)>();
            foreach (var root in PlayerHost.AllObjects())
            {
                if (root.transform.parent != null || !root.activeInHierarchy) continue;
                int depth = 0;
                Walk(root.transform, sp, hits, ref depth);
            }
            // The order comes from the sort order of the nearest overriding or root canvas, then
            // from the position in the walk, with later objects first; Unity sorts by the canvas
            // renderer's depth instead.
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.depth.CompareTo(a.depth));
            var r = new List<RaycastResult>();
            foreach (var h in hits) r.Add(new RaycastResult { gameObject = h.go });
            return r;
        }

        static void Walk(Transform t, Vector2 sp, List<(int, int, GameObject)> hits, ref int depth)
        {
            if (!t.gameObject.activeInHierarchy) return;
            depth++;
            var g = t.GetComponent<Graphic>();
            if (g != null && Hit(g, sp)) hits.Add((SortOrder(g.canvas), depth, t.gameObject));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), sp, hits, ref depth);
        }

        static int SortOrder(Canvas c)
        {
            for (; c != null; c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null)
                if (c.overrideSorting || c.isRootCanvas) return c.sortingOrder;
            return 0;
        }

        internal static bool Hit(Graphic g, Vector2 sp)
        {
            if (!g.isActiveAndEnabled || !g.raycastTarget) return false;
            var cv = g.canvas;
            if (cv == null) return false;
            var gr = cv.GetComponent<GraphicRaycaster>();
            if (gr == null || !gr.isActiveAndEnabled) return false;
            if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, sp, null, g.raycastPadding)) return false;
            bool groups = true;
            for (var t = g.transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (c is CanvasGroup cg)
                    {
                        if (!groups) continue;
                        if (!cg.blocksRaycasts) return false;
                        if (cg.ignoreParentGroups) groups = false;
                    }
                    else if (c is ICanvasRaycastFilter f && !f.IsRaycastLocationValid(sp, null)) return false;
                    else if (c is RectMask2D m && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, sp, null, m.padding)) return false;
                    else if (c is Mask && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, sp)) return false;
                }
                // In this stub, checks go on up to the root canvas; Unity's Graphic.Raycast stops
                // after the first canvas that has overrideSorting set.
                if (t.GetComponent<Canvas>() is Canvas pc && pc.isRootCanvas) break;
            }
            return true;
        }
    }
}
