// Stand-in for Unity's Input System: keyboard, mouse, touchscreen and gamepads whose state the host sets (InputHost).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array ?? new TValue[0]; }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string product { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Pressed from the frame after Press until the frame after Release; wasPressedThisFrame in the first of them.
    public class ButtonControl : InputControl<float>
    {
        internal int downFrame = -1, upFrame = -1;
        internal virtual void Press() { downFrame = Time.frameCount + 1; upFrame = -1; device?.Touch(); }
        internal virtual void Release() { if (upFrame < downFrame) upFrame = Math.Max(Time.frameCount + 1, downFrame + 1); device?.Touch(); }
        public virtual bool isPressed => downFrame >= 0 && Time.frameCount >= downFrame && (upFrame < downFrame || Time.frameCount < upFrame);
        public virtual bool wasPressedThisFrame => Time.frameCount == downFrame;
        /// <summary>
        /// Reads only 0 or 1 here. Unity's button controls can also read analog values in between,
        /// such as a partly pulled trigger, and isPressed there depends on a press point.
        /// </summary>
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl { }

    // A vector value; a transient one (delta, scroll) reads only in the frame after it was set.
    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 value;
        int frame = -1;
        readonly bool transient;
        public Vector2Control(bool transient = false) { this.transient = transient; }
        internal void Set(Vector2 v) { value = v; frame = Time.frameCount + 1; device?.Touch(); }
        public override Vector2 ReadValue() => !transient || Time.frameCount == frame ? value : Vector2.zero;
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }

    public class TouchControl : InputControl<Vector2>
    {
        public ButtonControl press { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public override Vector2 ReadValue() => position.ReadValue();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputDevice device;
        public string displayName { get; internal set; }
        public virtual string layout { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public enum InputDeviceChange { Added, Removed }

    public class InputDevice : InputControl
    {
        public InputDeviceDescription description { get; internal set; }
        public double lastUpdateTime { get; private set; }
        internal void Touch() => lastUpdateTime = Time.realtimeSinceStartupAsDouble;
        // The controls below belong to this device (their state changes stamp lastUpdateTime).
        protected T Own<T>(T c) where T : InputControl { c.device = this; if (c is DpadControl d) { Own(d.up); Own(d.down); Own(d.left); Own(d.right); } if (c is TouchControl t) { Own(t.press); Own(t.position); } return c; }
        internal InputDevice(string layout, string product)
        {
            this.layout = layout; displayName = product;
            description = new InputDeviceDescription { interfaceName = "HID", deviceClass = layout, product = product };
        }
    }

    public static class InputSystem
    {
        /// <summary>
        /// The device list always starts with one keyboard and one mouse, whatever the platform;
        /// Unity adds only the devices it finds.
        /// </summary>
        internal static readonly List<InputDevice> list = new List<InputDevice> { new Keyboard(), new Mouse() };
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(list.ToArray());
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        internal static T Add<T>(T d) where T : InputDevice { list.Add(d); onDeviceChange?.Invoke(d, InputDeviceChange.Added); return d; }
        internal static void Remove(InputDevice d) { if (list.Remove(d)) onDeviceChange?.Invoke(d, InputDeviceChange.Removed); }
        /// <summary>
        /// Picks the device of that type that was added last. Unity's current properties instead
        /// give the device of that type that was used most recently, so in this stub pressing a
        /// button on an older gamepad does not make it current.
        /// </summary>
        internal static T Current<T>() where T : InputDevice { for (int i = list.Count - 1; i >= 0; i--) if (list[i] is T t) return t; return null; }
    }

    /// <summary>
    /// Holds nothing in this stub; in Unity it refers to an InputAction kept in an input actions
    /// asset.
    /// </summary>
    public class InputActionReference : ScriptableObject { }

    /// <summary>
    /// Only these keys exist here, and their numbers follow this list. Unity's Key enum has many
    /// more keys, and most of them have other numbers, so casting a Key to int gives different
    /// values.
    /// </summary>
    public enum Key { None, Space, Enter, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, PageUp, PageDown, NumpadEnter, H, M, P, Z }

    public class Keyboard : InputDevice
    {
        internal readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        internal Keyboard() : base("Keyboard", "Keyboard") { foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = Own(new KeyControl { displayName = k.ToString() }); anyKey = Own(new AnyKeyControl(this)); }
        public static Keyboard current => InputSystem.Current<Keyboard>();
        public ButtonControl anyKey { get; }
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl pageUpKey => keys[Key.PageUp];
        public KeyControl pageDownKey => keys[Key.PageDown];
        public KeyControl hKey => keys[Key.H];
        public KeyControl mKey => keys[Key.M];
        public KeyControl pKey => keys[Key.P];
        public KeyControl zKey => keys[Key.Z];

        sealed class AnyKeyControl : ButtonControl
        {
            readonly Keyboard kb;
            public AnyKeyControl(Keyboard kb) { this.kb = kb; }
            public override bool isPressed { get { foreach (var k in kb.keys.Values) if (k.isPressed) return true; return false; } }
            public override bool wasPressedThisFrame { get { foreach (var k in kb.keys.Values) if (k.wasPressedThisFrame) return true; return false; } }
        }
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string layout, string product) : base(layout, product) { position = Own(new Vector2Control()); delta = Own(new Vector2Control(true)); press = Own(new ButtonControl()); }
        public static Pointer current => InputSystem.Current<Pointer>();
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
    }

    public class Mouse : Pointer
    {
        internal Mouse() : base("Mouse", "Mouse") { leftButton = Own(new ButtonControl()); rightButton = Own(new ButtonControl()); scroll = Own(new Vector2Control(true)); }
        public static new Mouse current => InputSystem.Current<Mouse>();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control scroll { get; }
        public void WarpCursorPosition(Vector2 position) => InputHost.MoveMouse(position);
    }

    public class Pen : Pointer
    {
        internal Pen() : base("Pen", "Pen") { tip = Own(new ButtonControl()); }
        public static new Pen current => InputSystem.Current<Pen>();
        public ButtonControl tip { get; }
    }

    public class Touchscreen : Pointer
    {
        internal Touchscreen() : base("Touchscreen", "Touchscreen") { primaryTouch = Own(new TouchControl()); }
        public static new Touchscreen current => InputSystem.Current<Touchscreen>();
        public TouchControl primaryTouch { get; }
    }

    public class Gamepad : InputDevice
    {
        internal Gamepad(string product) : base("Gamepad", product)
        {
            buttonSouth = Own(new ButtonControl()); buttonEast = Own(new ButtonControl()); buttonWest = Own(new ButtonControl()); buttonNorth = Own(new ButtonControl());
            leftShoulder = Own(new ButtonControl()); rightShoulder = Own(new ButtonControl()); leftTrigger = Own(new ButtonControl()); rightTrigger = Own(new ButtonControl());
            leftStickButton = Own(new ButtonControl()); rightStickButton = Own(new ButtonControl()); startButton = Own(new ButtonControl()); selectButton = Own(new ButtonControl());
            dpad = Own(new DpadControl()); leftStick = Own(new Vector2Control());
        }
        public static Gamepad current => InputSystem.Current<Gamepad>();
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(InputSystem.list.FindAll(d => d is Gamepad).ConvertAll(d => (Gamepad)d).ToArray());
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public DpadControl dpad { get; }
        public Vector2Control leftStick { get; }
    }

    // The host's side (the Player): presses and moves take effect in the next frame (PlayerHost.Frame).
    public static class InputHost
    {
        public static Keyboard Keyboard => Keyboard.current ?? InputSystem.Add(new Keyboard());
        public static Mouse Mouse => Mouse.current ?? InputSystem.Add(new Mouse());
        public static void Press(Key k) => Keyboard.keys[k].Press();
        public static void Release(Key k) => Keyboard.keys[k].Release();
        public static void Tap(Key k) { Press(k); Release(k); }
        public static void Press(ButtonControl b) => b.Press();
        public static void Release(ButtonControl b) => b.Release();
        public static void MoveMouse(Vector2 position) { var m = Mouse; m.delta.Set(position - m.position.ReadValue()); m.position.Set(position); }
        public static void ScrollMouse(Vector2 delta) => Mouse.scroll.Set(delta);
        public static Gamepad AddGamepad(string product) => InputSystem.Add(new Gamepad(product));
        public static Touchscreen AddTouchscreen() => InputSystem.Add(new Touchscreen());
        public static void Touch(Vector2 position, bool down) { var t = Touchscreen.current ?? AddTouchscreen(); t.primaryTouch.position.Set(position); t.position.Set(position); if (down) t.primaryTouch.press.Press(); else t.primaryTouch.press.Release(); }
        public static void RemoveDevice(InputDevice d) => InputSystem.Remove(d);
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>
        /// These action references are only stored. Unity's module reads pointer, click, scroll and
        /// navigation input through its actions, while this stub's Update sends nothing but submit
        /// events.
        /// </summary>
        public InputActionReference point { get; set; }
        public InputActionReference leftClick { get; set; }
        public InputActionReference rightClick { get; set; }
        public InputActionReference middleClick { get; set; }
        public InputActionReference scrollWheel { get; set; }
        /// <summary>
        /// Both values are only stored and change nothing in this stub.
        /// </summary>
        public bool deselectOnBackgroundClick { get; set; } = true;
        public float scrollDeltaPerTick { get; set; } = 6f;

        // Submit (Enter, keypad Enter, a gamepad's south button) goes to the selected object.
        void Update()
        {
            var kb = Keyboard.current;
            bool submit = kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame);
            foreach (var g in Gamepad.all) submit |= g.buttonSouth.wasPressedThisFrame;
            var es = GetComponent<EventSystem>();
            if (submit && es != null && es.currentSelectedGameObject != null)
                ExecuteEvents.Execute<ISubmitHandler>(es.currentSelectedGameObject, new BaseEventData(es), (h, d) => h.OnSubmit(d));
        }
    }
}
