// Stand-in for the Unity engine: legacy Input and UnityEngine.InputSystem with plain, settable state (nothing pressed unless a host sets it).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static readonly HashSet<string> s_ButtonsHeld = new HashSet<string>(), s_ButtonsDown = new HashSet<string>(), s_ButtonsUp = new HashSet<string>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;

        // Stand-in only: press (true) or release (false) a key; GetKeyDown/Up are true until the end of the next Step.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { if (s_Held.Add(key)) s_Down.Add(key); }
            else if (s_Held.Remove(key)) s_Up.Add(key);
        }
        // Stand-in only: press or release a named button (GetButton*).
        public static void SetButton(string name, bool pressed)
        {
            if (pressed) { if (s_ButtonsHeld.Add(name)) s_ButtonsDown.Add(name); }
            else if (s_ButtonsHeld.Remove(name)) s_ButtonsUp.Add(name);
        }
        // Stand-in only: set an axis value (GetAxis / GetAxisRaw).
        public static void SetAxis(string name, float value) => s_Axes[name] = value;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        /// <summary>
        /// Key names are parsed as KeyCode enum names, case-insensitively, and an unknown name
        /// gives false. Unity uses its own key names, such as "left shift", and throws
        /// ArgumentException for a name it does not know, while here "left shift" fails to parse
        /// and reads false.
        /// </summary>
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// A button name that was never set reads false here, whereas Unity throws
        /// ArgumentException for a button not set up in its input settings.
        /// </summary>
        public static bool GetButton(string name) => s_ButtonsHeld.Contains(name);
        public static bool GetButtonDown(string name) => s_ButtonsDown.Contains(name);
        public static bool GetButtonUp(string name) => s_ButtonsUp.Contains(name);
        /// <summary>
        /// An axis that was never set reads 0 rather than throwing as Unity does. The value comes
        /// back exactly as SetAxis stored it, without the keyboard smoothing Unity applies to
        /// GetAxis, so GetAxisRaw below returns the same number.
        /// </summary>
        public static float GetAxis(string name) => s_Axes.TryGetValue(name, out var v) ? v : 0f;
        public static float GetAxisRaw(string name) => GetAxis(name);

        internal static void EndFrame()
        {
            s_Down.Clear(); s_Up.Clear(); s_ButtonsDown.Clear(); s_ButtonsUp.Clear();
            Keyboard.s_Current?.EndFrame();
            Mouse.s_Current?.EndFrame();
        }
        internal static void ResetAll()
        {
            s_Held.Clear(); s_Axes.Clear(); s_ButtonsHeld.Clear(); mousePosition = default; mouseScrollDelta = default;
            EndFrame();
            Keyboard.s_Current = new Keyboard(); Mouse.s_Current = new Mouse();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        /// <summary>
        /// The path here is just "/" plus the control name. Unity's control paths also name the
        /// device, as in "/Keyboard/space".
        /// </summary>
        public string path => "/" + name;
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
    public class ButtonControl : InputControl<float>
    {
        bool m_Pressed, m_Down, m_Up;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_Down;
        public bool wasReleasedThisFrame => m_Up;
        public override float ReadValue() => m_Pressed ? 1f : 0f;
        // Stand-in only: press (true) or release (false); wasPressed/ReleasedThisFrame hold until the end of the next Step.
        public void SetPressed(bool pressed)
        {
            if (pressed && !m_Pressed) m_Down = true;
            if (!pressed && m_Pressed) m_Up = true;
            m_Pressed = pressed;
        }
        internal void EndFrame() { m_Down = false; m_Up = false; }
    }
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        public string displayName => keyCode.ToString();
    }
    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2 value;
        public override Vector2 ReadValue() => value;
    }
    public class AxisControl : InputControl<float>
    {
        public float value;
        public override float ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice
    {
        public string name { get; protected set; }
        /// <summary>
        /// The device always reports itself as enabled and added, whatever the host does.
        /// </summary>
        public bool enabled => true;
        public bool added => true;
    }

    public class Keyboard : InputDevice
    {
        internal static Keyboard s_Current = new Keyboard();
        public static Keyboard current => s_Current;
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        public Keyboard() { name = "Keyboard"; }
        public KeyControl this[Key key]
        {
            get
            {
                if (!m_Keys.TryGetValue(key, out var k)) m_Keys[key] = k = new KeyControl { keyCode = key, name = key.ToString().ToLowerInvariant() };
                return k;
            }
        }
        /// <summary>
        /// Each read builds a new control, and SetPressed(true) marks it as just pressed. So
        /// wasPressedThisFrame stays true for as long as any key is held, not only on the frame it
        /// went down as in Unity.
        /// </summary>
        public ButtonControl anyKey { get { var b = new ButtonControl(); foreach (var k in m_Keys.Values) if (k.isPressed) b.SetPressed(true); return b; } }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl wKey => this[Key.W];
        public KeyControl aKey => this[Key.A];
        public KeyControl sKey => this[Key.S];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl fKey => this[Key.F];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl backquoteKey => this[Key.Backquote];
        internal void EndFrame() { foreach (var k in m_Keys.Values) k.EndFrame(); }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta" };
    }

    public class Mouse : Pointer
    {
        internal static Mouse s_Current = new Mouse();
        public static Mouse current => s_Current;
        public Mouse() { name = "Mouse"; }
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public ButtonControl forwardButton { get; } = new ButtonControl { name = "forwardButton" };
        public ButtonControl backButton { get; } = new ButtonControl { name = "backButton" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        internal void EndFrame() { leftButton.EndFrame(); rightButton.EndFrame(); middleButton.EndFrame(); forwardButton.EndFrame(); backButton.EndFrame(); }
    }

    public class InputAction
    {
        public string name { get; }
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null) { this.name = name; }
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>
        /// Actions never see input here. They never trigger, always read as not pressed, and
        /// ReadValue always gives default. The performed, started and canceled events are never
        /// raised.
        /// </summary>
        public bool triggered => false;
        public bool IsPressed() => false;
        public bool WasPressedThisFrame() => false;
        public bool WasReleasedThisFrame() => false;
        public TValue ReadValue<TValue>() where TValue : struct => default;
        public event Action<CallbackContext> performed, started, canceled;
        public struct CallbackContext { public TValue ReadValue<TValue>() where TValue : struct => default; public InputAction action => null; }
    }
    public enum InputActionType { Value, Button, PassThrough }
    public class InputActionMap
    {
        readonly Dictionary<string, InputAction> m_Actions = new Dictionary<string, InputAction>();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }
        /// <summary>
        /// Any name, unknown or not, silently creates and caches a new action, and throwIfNotFound
        /// is ignored. Unity returns null, or throws when asked to.
        /// </summary>
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false) { if (!m_Actions.TryGetValue(nameOrId, out var a)) m_Actions[nameOrId] = a = new InputAction(nameOrId); return a; }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId);
        /// <summary>
        /// Enable and Disable do nothing on the map; an action's enabled flag changes only through
        /// its own methods.
        /// </summary>
        public void Enable() { } public void Disable() { }
    }
    public class InputActionAsset : ScriptableObject
    {
        readonly Dictionary<string, InputActionMap> m_Maps = new Dictionary<string, InputActionMap>();
        /// <summary>
        /// Like InputActionMap.FindAction, this creates a map for any name and ignores
        /// throwIfNotFound, where Unity returns null or throws.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) { if (!m_Maps.TryGetValue(nameOrId, out var m)) m_Maps[nameOrId] = m = new InputActionMap(nameOrId); return m; }
        /// <summary>
        /// Only the map named "default" is searched, and "map/action" names are not split. Unity
        /// searches every map in the asset.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) => FindActionMap("default").FindAction(actionNameOrId);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId);
        public void Enable() { } public void Disable() { }
    }
    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
        public InputActionMap currentActionMap { get; set; }
    }
}
