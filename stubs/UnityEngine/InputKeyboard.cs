// Stand-in for the Unity engine (not Unity): the Input System's Key enum and Keyboard device, read from the host's feed.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public class Keyboard : InputDevice
    {
        // The host always has a keyboard.
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// This is built once, for current, so the keyboard exists from the start here, unlike
        /// Unity, where keyboards are added through the input system and Keyboard.current is null
        /// while none is present.
        /// </summary>
        Keyboard()
            : base("Keyboard")
        {
            anyKey = new ButtonControl("anyKey", this, () => Keys.AnyHeld(false), () => Keys.AnyPressed(false), () => false);
            Make(Key.Space, "space", KeyCode.Space);
            Make(Key.Enter, "enter", KeyCode.Return);
            Make(Key.Tab, "tab", KeyCode.Tab);
            Make(Key.Backquote, "backquote", KeyCode.BackQuote);
            Make(Key.Quote, "quote", KeyCode.Quote);
            Make(Key.Semicolon, "semicolon", KeyCode.Semicolon);
            Make(Key.Comma, "comma", KeyCode.Comma);
            Make(Key.Period, "period", KeyCode.Period);
            Make(Key.Slash, "slash", KeyCode.Slash);
            Make(Key.Backslash, "backslash", KeyCode.Backslash);
            Make(Key.LeftBracket, "leftBracket", KeyCode.LeftBracket);
            Make(Key.RightBracket, "rightBracket", KeyCode.RightBracket);
            Make(Key.Minus, "minus", KeyCode.Minus);
            Make(Key.Equals, "equals", KeyCode.Equals);
            Make(Key.A, "a", KeyCode.A);
            Make(Key.B, "b", KeyCode.B);
            Make(Key.C, "c", KeyCode.C);
            Make(Key.D, "d", KeyCode.D);
            Make(Key.E, "e", KeyCode.E);
            Make(Key.F, "f", KeyCode.F);
            Make(Key.G, "g", KeyCode.G);
            Make(Key.H, "h", KeyCode.H);
            Make(Key.I, "i", KeyCode.I);
            Make(Key.J, "j", KeyCode.J);
            Make(Key.K, "k", KeyCode.K);
            Make(Key.L, "l", KeyCode.L);
            Make(Key.M, "m", KeyCode.M);
            Make(Key.N, "n", KeyCode.N);
            Make(Key.O, "o", KeyCode.O);
            Make(Key.P, "p", KeyCode.P);
            Make(Key.Q, "q", KeyCode.Q);
            Make(Key.R, "r", KeyCode.R);
            Make(Key.S, "s", KeyCode.S);
            Make(Key.T, "t", KeyCode.T);
            Make(Key.U, "u", KeyCode.U);
            Make(Key.V, "v", KeyCode.V);
            Make(Key.W, "w", KeyCode.W);
            Make(Key.X, "x", KeyCode.X);
            Make(Key.Y, "y", KeyCode.Y);
            Make(Key.Z, "z", KeyCode.Z);
            Make(Key.Digit1, "digit1", KeyCode.Alpha1);
            Make(Key.Digit2, "digit2", KeyCode.Alpha2);
            Make(Key.Digit3, "digit3", KeyCode.Alpha3);
            Make(Key.Digit4, "digit4", KeyCode.Alpha4);
            Make(Key.Digit5, "digit5", KeyCode.Alpha5);
            Make(Key.Digit6, "digit6", KeyCode.Alpha6);
            Make(Key.Digit7, "digit7", KeyCode.Alpha7);
            Make(Key.Digit8, "digit8", KeyCode.Alpha8);
            Make(Key.Digit9, "digit9", KeyCode.Alpha9);
            Make(Key.Digit0, "digit0", KeyCode.Alpha0);
            Make(Key.LeftShift, "leftShift", KeyCode.LeftShift);
            Make(Key.RightShift, "rightShift", KeyCode.RightShift);
            Make(Key.LeftAlt, "leftAlt", KeyCode.LeftAlt);
            Make(Key.RightAlt, "rightAlt", KeyCode.RightAlt);
            Make(Key.LeftCtrl, "leftCtrl", KeyCode.LeftControl);
            Make(Key.RightCtrl, "rightCtrl", KeyCode.RightControl);
            Make(Key.LeftMeta, "leftMeta", KeyCode.LeftCommand);
            Make(Key.RightMeta, "rightMeta", KeyCode.RightCommand);
            Make(Key.ContextMenu, "contextMenu", KeyCode.Menu);
            Make(Key.Escape, "escape", KeyCode.Escape);
            Make(Key.LeftArrow, "leftArrow", KeyCode.LeftArrow);
            Make(Key.RightArrow, "rightArrow", KeyCode.RightArrow);
            Make(Key.UpArrow, "upArrow", KeyCode.UpArrow);
            Make(Key.DownArrow, "downArrow", KeyCode.DownArrow);
            Make(Key.Backspace, "backspace", KeyCode.Backspace);
            Make(Key.PageDown, "pageDown", KeyCode.PageDown);
            Make(Key.PageUp, "pageUp", KeyCode.PageUp);
            Make(Key.Home, "home", KeyCode.Home);
            Make(Key.End, "end", KeyCode.End);
            Make(Key.Insert, "insert", KeyCode.Insert);
            Make(Key.Delete, "delete", KeyCode.Delete);
            Make(Key.CapsLock, "capsLock", KeyCode.CapsLock);
            Make(Key.NumLock, "numLock", KeyCode.Numlock);
            Make(Key.PrintScreen, "printScreen", KeyCode.Print);
            Make(Key.ScrollLock, "scrollLock", KeyCode.ScrollLock);
            Make(Key.Pause, "pause", KeyCode.Pause);
            Make(Key.NumpadEnter, "numpadEnter", KeyCode.KeypadEnter);
            Make(Key.NumpadDivide, "numpadDivide", KeyCode.KeypadDivide);
            Make(Key.NumpadMultiply, "numpadMultiply", KeyCode.KeypadMultiply);
            Make(Key.NumpadPlus, "numpadPlus", KeyCode.KeypadPlus);
            Make(Key.NumpadMinus, "numpadMinus", KeyCode.KeypadMinus);
            Make(Key.NumpadPeriod, "numpadPeriod", KeyCode.KeypadPeriod);
            Make(Key.NumpadEquals, "numpadEquals", KeyCode.KeypadEquals);
            Make(Key.Numpad0, "numpad0", KeyCode.Keypad0);
            Make(Key.Numpad1, "numpad1", KeyCode.Keypad1);
            Make(Key.Numpad2, "numpad2", KeyCode.Keypad2);
            Make(Key.Numpad3, "numpad3", KeyCode.Keypad3);
            Make(Key.Numpad4, "numpad4", KeyCode.Keypad4);
            Make(Key.Numpad5, "numpad5", KeyCode.Keypad5);
            Make(Key.Numpad6, "numpad6", KeyCode.Keypad6);
            Make(Key.Numpad7, "numpad7", KeyCode.Keypad7);
            Make(Key.Numpad8, "numpad8", KeyCode.Keypad8);
            Make(Key.Numpad9, "numpad9", KeyCode.Keypad9);
            Make(Key.F1, "f1", KeyCode.F1);
            Make(Key.F2, "f2", KeyCode.F2);
            Make(Key.F3, "f3", KeyCode.F3);
            Make(Key.F4, "f4", KeyCode.F4);
            Make(Key.F5, "f5", KeyCode.F5);
            Make(Key.F6, "f6", KeyCode.F6);
            Make(Key.F7, "f7", KeyCode.F7);
            Make(Key.F8, "f8", KeyCode.F8);
            Make(Key.F9, "f9", KeyCode.F9);
            Make(Key.F10, "f10", KeyCode.F10);
            Make(Key.F11, "f11", KeyCode.F11);
            Make(Key.F12, "f12", KeyCode.F12);
        }

        public ButtonControl anyKey { get; }

        /// <summary>
        /// Key.None, or any key without a control, gives null here, unlike Unity, which throws
        /// ArgumentOutOfRangeException for a key outside its range.
        /// </summary>
        public KeyControl this[Key key] => _keys.TryGetValue(key, out KeyControl c) ? c : null;

        public KeyControl spaceKey => _keys[Key.Space];

        public KeyControl enterKey => _keys[Key.Enter];

        public KeyControl tabKey => _keys[Key.Tab];

        public KeyControl backquoteKey => _keys[Key.Backquote];

        public KeyControl quoteKey => _keys[Key.Quote];

        public KeyControl semicolonKey => _keys[Key.Semicolon];

        public KeyControl commaKey => _keys[Key.Comma];

        public KeyControl periodKey => _keys[Key.Period];

        public KeyControl slashKey => _keys[Key.Slash];

        public KeyControl backslashKey => _keys[Key.Backslash];

        public KeyControl leftBracketKey => _keys[Key.LeftBracket];

        public KeyControl rightBracketKey => _keys[Key.RightBracket];

        public KeyControl minusKey => _keys[Key.Minus];

        public KeyControl equalsKey => _keys[Key.Equals];

        public KeyControl aKey => _keys[Key.A];

        public KeyControl bKey => _keys[Key.B];

        public KeyControl cKey => _keys[Key.C];

        public KeyControl dKey => _keys[Key.D];

        public KeyControl eKey => _keys[Key.E];

        public KeyControl fKey => _keys[Key.F];

        public KeyControl gKey => _keys[Key.G];

        public KeyControl hKey => _keys[Key.H];

        public KeyControl iKey => _keys[Key.I];

        public KeyControl jKey => _keys[Key.J];

        public KeyControl kKey => _keys[Key.K];

        public KeyControl lKey => _keys[Key.L];

        public KeyControl mKey => _keys[Key.M];

        public KeyControl nKey => _keys[Key.N];

        public KeyControl oKey => _keys[Key.O];

        public KeyControl pKey => _keys[Key.P];

        public KeyControl qKey => _keys[Key.Q];

        public KeyControl rKey => _keys[Key.R];

        public KeyControl sKey => _keys[Key.S];

        public KeyControl tKey => _keys[Key.T];

        public KeyControl uKey => _keys[Key.U];

        public KeyControl vKey => _keys[Key.V];

        public KeyControl wKey => _keys[Key.W];

        public KeyControl xKey => _keys[Key.X];

        public KeyControl yKey => _keys[Key.Y];

        public KeyControl zKey => _keys[Key.Z];

        public KeyControl digit1Key => _keys[Key.Digit1];

        public KeyControl digit2Key => _keys[Key.Digit2];

        public KeyControl digit3Key => _keys[Key.Digit3];

        public KeyControl digit4Key => _keys[Key.Digit4];

        public KeyControl digit5Key => _keys[Key.Digit5];

        public KeyControl digit6Key => _keys[Key.Digit6];

        public KeyControl digit7Key => _keys[Key.Digit7];

        public KeyControl digit8Key => _keys[Key.Digit8];

        public KeyControl digit9Key => _keys[Key.Digit9];

        public KeyControl digit0Key => _keys[Key.Digit0];

        public KeyControl leftShiftKey => _keys[Key.LeftShift];

        public KeyControl rightShiftKey => _keys[Key.RightShift];

        public KeyControl leftAltKey => _keys[Key.LeftAlt];

        public KeyControl rightAltKey => _keys[Key.RightAlt];

        public KeyControl leftCtrlKey => _keys[Key.LeftCtrl];

        public KeyControl rightCtrlKey => _keys[Key.RightCtrl];

        public KeyControl leftMetaKey => _keys[Key.LeftMeta];

        public KeyControl rightMetaKey => _keys[Key.RightMeta];

        public KeyControl contextMenuKey => _keys[Key.ContextMenu];

        public KeyControl escapeKey => _keys[Key.Escape];

        public KeyControl leftArrowKey => _keys[Key.LeftArrow];

        public KeyControl rightArrowKey => _keys[Key.RightArrow];

        public KeyControl upArrowKey => _keys[Key.UpArrow];

        public KeyControl downArrowKey => _keys[Key.DownArrow];

        public KeyControl backspaceKey => _keys[Key.Backspace];

        public KeyControl pageDownKey => _keys[Key.PageDown];

        public KeyControl pageUpKey => _keys[Key.PageUp];

        public KeyControl homeKey => _keys[Key.Home];

        public KeyControl endKey => _keys[Key.End];

        public KeyControl insertKey => _keys[Key.Insert];

        public KeyControl deleteKey => _keys[Key.Delete];

        public KeyControl capsLockKey => _keys[Key.CapsLock];

        public KeyControl numLockKey => _keys[Key.NumLock];

        public KeyControl printScreenKey => _keys[Key.PrintScreen];

        public KeyControl scrollLockKey => _keys[Key.ScrollLock];

        public KeyControl pauseKey => _keys[Key.Pause];

        public KeyControl numpadEnterKey => _keys[Key.NumpadEnter];

        public KeyControl numpadDivideKey => _keys[Key.NumpadDivide];

        public KeyControl numpadMultiplyKey => _keys[Key.NumpadMultiply];

        public KeyControl numpadPlusKey => _keys[Key.NumpadPlus];

        public KeyControl numpadMinusKey => _keys[Key.NumpadMinus];

        public KeyControl numpadPeriodKey => _keys[Key.NumpadPeriod];

        public KeyControl numpadEqualsKey => _keys[Key.NumpadEquals];

        public KeyControl numpad0Key => _keys[Key.Numpad0];

        public KeyControl numpad1Key => _keys[Key.Numpad1];

        public KeyControl numpad2Key => _keys[Key.Numpad2];

        public KeyControl numpad3Key => _keys[Key.Numpad3];

        public KeyControl numpad4Key => _keys[Key.Numpad4];

        public KeyControl numpad5Key => _keys[Key.Numpad5];

        public KeyControl numpad6Key => _keys[Key.Numpad6];

        public KeyControl numpad7Key => _keys[Key.Numpad7];

        public KeyControl numpad8Key => _keys[Key.Numpad8];

        public KeyControl numpad9Key => _keys[Key.Numpad9];

        public KeyControl f1Key => _keys[Key.F1];

        public KeyControl f2Key => _keys[Key.F2];

        public KeyControl f3Key => _keys[Key.F3];

        public KeyControl f4Key => _keys[Key.F4];

        public KeyControl f5Key => _keys[Key.F5];

        public KeyControl f6Key => _keys[Key.F6];

        public KeyControl f7Key => _keys[Key.F7];

        public KeyControl f8Key => _keys[Key.F8];

        public KeyControl f9Key => _keys[Key.F9];

        public KeyControl f10Key => _keys[Key.F10];

        public KeyControl f11Key => _keys[Key.F11];

        public KeyControl f12Key => _keys[Key.F12];

        public KeyControl leftCommandKey => _keys[Key.LeftMeta];

        public KeyControl rightCommandKey => _keys[Key.RightMeta];

        void Make(Key key, string name, KeyCode code)
        {
            var c = new KeyControl(name, this, key, code);
            _keys[key] = c;
            StandInControls.Add(c);
        }
    }
}
