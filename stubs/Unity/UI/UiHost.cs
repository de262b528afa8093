// Stand-in for Unity's UI input module: the host (the Player) taps, scrolls, drags and types on the screen through it.
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace UnityEngine.EventSystems
{
    public static class UiHost
    {
        // The topmost raycast target under the point, or null.
        public static GameObject Raycast(Vector2 screenPoint)
        {
            var hits = GraphicRaycast.All(screenPoint);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        // Screen position of the centre of the object as drawn: its mesh after the mesh effects (a tilted menu draws its
        // parts away from their rects), else its rect.
        public static Vector2 ScreenCenter(RectTransform rt)
        {
            var g = rt.GetComponent<UI.Graphic>();
            var v = g != null && g.isActiveAndEnabled ? g.Built() : null;
            if (v != null && v.Count > 0)
            {
                Vector2 min = v[0].position, max = min;
                foreach (var p in v) { min = Vector2.Min(min, p.position); max = Vector2.Max(max, p.position); }
                return RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint((min + max) * 0.5f));
            }
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return RectTransformUtility.WorldToScreenPoint(null, (c[0] + c[2]) * 0.5f);
        }

        // A tap: enter, down, up, click and exit, sent as the input module sends them.
        public static void Click(Vector2 screenPoint)
        {
            var e = Press(screenPoint, out var go, out var click);
            if (e == null) return;
            ExecuteEvents.Execute(e.pointerPress, e, ExecuteEvents.pointerUpHandler);
            if (click != null && ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) == click) ExecuteEvents.Execute(click, e, ExecuteEvents.pointerClickHandler);
            Hover(go, e, false);
        }

        public static void Scroll(Vector2 screenPoint, float delta)
        {
            InputHost.MoveMouse(screenPoint);
            InputHost.ScrollMouse(new Vector2(0f, delta));
            var go = Raycast(screenPoint);
            if (go == null) return;
            var e = Event(screenPoint, go);
            e.scrollDelta = new Vector2(0f, delta);
            ExecuteEvents.ExecuteHierarchy(go, e, ExecuteEvents.scrollHandler);
        }

        // Press at from, move to to in eight steps (begin drag, drag ...), release: up and end drag, no click.
        public static void Drag(Vector2 from, Vector2 to)
        {
            var e = Press(from, out var go, out _);
            if (e == null) return;
            var target = e.pointerDrag;
            if (target != null)
            {
                e.dragging = true;
                ExecuteEvents.Execute(target, e, ExecuteEvents.beginDragHandler);
                for (int i = 1; i <= 8; i++)
                {
                    var p = Vector2.Lerp(from, to, i / 8f);
                    e.delta = p - e.position;
                    e.position = p;
                    ExecuteEvents.Execute(target, e, ExecuteEvents.dragHandler);
                }
            }
            InputHost.MoveMouse(to);
            ExecuteEvents.Execute(e.pointerPress, e, ExecuteEvents.pointerUpHandler);
            if (target != null) { ExecuteEvents.Execute(target, e, ExecuteEvents.endDragHandler); e.dragging = false; }
            Hover(go, e, false);
        }

        // Typing into a field: focuses it, sends the characters, and with submit presses Enter (onSubmit, onEndEdit).
        public static void Type(TMP_InputField field, string text, bool submit = true) => field.Type(text, submit);

        static PointerEventData Event(Vector2 p, GameObject hit)
        {
            var r = new RaycastResult { gameObject = hit };
            return new PointerEventData(EventSystem.current) { position = p, button = PointerEventData.InputButton.Left, pointerCurrentRaycast = r, pointerPressRaycast = r };
        }

        // Moves the pointer there, changes the selection as a press does, then enter, down and the potential drag.
        static PointerEventData Press(Vector2 sp, out GameObject go, out GameObject click)
        {
            InputHost.MoveMouse(sp);
            go = Raycast(sp);
            click = null;
            var es = EventSystem.current;
            var module = es != null ? es.currentInputModule as InputSystemUIInputModule : null;
            if (es != null && ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject && (go != null || module == null || module.deselectOnBackgroundClick))
                es.SetSelectedGameObject(null);
            if (go == null) return null;
            var e = Event(sp, go);
            Hover(go, e, true);
            var press = ExecuteEvents.ExecuteHierarchy(go, e, ExecuteEvents.pointerDownHandler);
            click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            e.pointerPress = press != null ? press : click;
            e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(go);
            if (e.pointerDrag != null) ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.initializePotentialDrag);
            return e;
        }

        // Enter (or exit) for the object under the pointer and each of its parents.
        static void Hover(GameObject go, PointerEventData e, bool enter)
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (enter) ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerEnterHandler);
                else ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerExitHandler);
        }
    }
}
