// Stand-in for the Unity engine (not Unity): the host's key and mouse feed (UnityEngine.StandIn.Keys), which
// both Input and UnityEngine.InputSystem read.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Host calls to Down, Up, MouseMove and MouseButton only append to a queue, and BeginFrame
    /// replays that queue in order. So the held set, this frame's pressed and released sets, the
    /// mouse delta and the event list change only there and stay fixed until the next call. A press
    /// of a key already held, or a release of one not held, adds nothing. A move makes a drag event
    /// only when some button is held and the point changed.
    /// </summary>
    public static class Keys
    {
        enum Kind
        {
            Key,
            Move
        }

        struct Change
        {
            public Kind Kind;
            public KeyCode Code;
            public bool Down;
            public Vector2 Position;
        }

        static readonly List<Change> _queue = new List<Change>();
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _released = new HashSet<KeyCode>();
        static readonly List<Event> _events = new List<Event>();
        static readonly Vector2[] _pressedAt = new Vector2[7];
        static Vector2 _mouse;
        static Vector2 _delta;

        public static void Down(KeyCode k)
        {
            _queue.Add(new Change { Kind = Kind.Key, Code = k, Down = true });
        }

        public static void Up(KeyCode k)
        {
            _queue.Add(new Change { Kind = Kind.Key, Code = k, Down = false });
        }

        // Screen point, origin bottom left (as Input.mousePosition).
        public static void MouseMove(Vector2 screenPos)
        {
            _queue.Add(new Change { Kind = Kind.Move, Position = screenPos });
        }

        public static void MouseButton(int button, bool down)
        {
            if (button < 0 || button > 6) return;
            _queue.Add(new Change { Kind = Kind.Key, Code = KeyCode.Mouse0 + button, Down = down });
        }

        // Applies the changes fed since the last frame: this frame's presses and releases, the
        // mouse delta, and the IMGUI events that GuiPass hands out.
        public static void BeginFrame()
        {
            _pressed.Clear();
            _released.Clear();
            _events.Clear();
            Vector2 before = _mouse;
            foreach (Change c in _queue)
            {
                if (c.Kind == Kind.Move)
                {
                    Vector2 from = _mouse;
                    _mouse = c.Position;
                    int b = HeldButton();
                    if (b >= 0 && (from.x != _mouse.x || from.y != _mouse.y))
                    {
                        _events.Add(MouseEvent(EventType.MouseDrag, b));
                    }
                    continue;
                }
                bool mouse = c.Code >= KeyCode.Mouse0 && c.Code <= KeyCode.Mouse6;
                if (c.Down && _held.Add(c.Code))
                {
                    _pressed.Add(c.Code);
                    if (mouse)
                    {
                        int b = c.Code - KeyCode.Mouse0;
                        _pressedAt[b] = GuiMouse;
                        _events.Add(MouseEvent(EventType.MouseDown, b));
                    }
                    else
                    {
                        _events.Add(KeyEvent(EventType.KeyDown, c.Code));
                    }
                }
                else if (!c.Down && _held.Remove(c.Code))
                {
                    _released.Add(c.Code);
                    if (mouse) _events.Add(MouseEvent(EventType.MouseUp, c.Code - KeyCode.Mouse0));
                    else _events.Add(KeyEvent(EventType.KeyUp, c.Code));
                }
            }
            _queue.Clear();
            _delta = _mouse - before;
        }

        // ---- read by Input, InputSystem and the GUI ----

        internal static bool Held(KeyCode k) => _held.Contains(k);

        internal static bool Pressed(KeyCode k) => _pressed.Contains(k);

        internal static bool Released(KeyCode k) => _released.Contains(k);

        internal static bool AnyHeld(bool withMouse)
        {
            foreach (KeyCode k in _held)
            {
                if (withMouse || !IsMouse(k)) return true;
            }
            return false;
        }

        internal static bool AnyPressed(bool withMouse)
        {
            foreach (KeyCode k in _pressed)
            {
                if (withMouse || !IsMouse(k)) return true;
            }
            return false;
        }

        internal static Vector2 MousePosition => _mouse;

        internal static Vector2 MouseDelta => _delta;

        // The pointer in GUI screen space (origin top left, y down).
        internal static Vector2 GuiMouse => new Vector2(_mouse.x, Screen.height - _mouse.y);

        // Where (GUI screen space) the given button last went down.
        internal static Vector2 PressedAt(int button) => button >= 0 && button < _pressedAt.Length ? _pressedAt[button] : default;

        internal static IReadOnlyList<Event> FrameEvents => _events;

        static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        static int HeldButton()
        {
            for (int b = 0; b < 7; b++)
            {
                if (_held.Contains(KeyCode.Mouse0 + b)) return b;
            }
            return -1;
        }

        static bool ShiftHeld => _held.Contains(KeyCode.LeftShift) || _held.Contains(KeyCode.RightShift);

        static Event MouseEvent(EventType type, int button)
        {
            return new Event(type)
            {
                button = button,
                screenPosition = GuiMouse
            };
        }

        static Event KeyEvent(EventType type, KeyCode k)
        {
            return new Event(type)
            {
                keyCode = k,
                character = type == EventType.KeyDown ? CharacterOf(k) : '\0',
                screenPosition = GuiMouse
            };
        }

        // The character a key types on a plain US layout (letters upper-case under Shift).
        static char CharacterOf(KeyCode k)
        {
            int v = (int)k;
            if (k >= KeyCode.A && k <= KeyCode.Z) return ShiftHeld ? (char)(v - 32) : (char)v;
            if (v >= 32 && v < 127) return (char)v;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            switch (k)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return '\n';
                case KeyCode.Tab:
                    return '\t';
                case KeyCode.KeypadPeriod:
                    return '.';
                case KeyCode.KeypadDivide:
                    return '/';
                case KeyCode.KeypadMultiply:
                    return '*';
                case KeyCode.KeypadMinus:
                    return '-';
                case KeyCode.KeypadPlus:
                    return '+';
                case KeyCode.KeypadEquals:
                    return '=';
                default:
                    return '\0';
            }
        }
    }
}
