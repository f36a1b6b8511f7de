// Stand-in for the Unity engine (not Unity): the Input System's devices and controls (InputDevice, Mouse,
// Gamepad, ButtonControl, ...). Keyboard and mouse read the host's feed; no gamepad is attached.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Each control reads its state through delegates fixed at construction. Mouse controls query
    /// Keys and so change only when Keys.BeginFrame runs, while every gamepad control reads false
    /// or zero.
    /// </summary>
    public abstract class InputControl
    {
        internal InputControl(string name, InputControl parent)
        {
            this.name = name;
            this.parent = parent;
        }

        public string name { get; }

        /// <summary>
        /// Unity gives a readable label such as Left Button here, while this stub returns the raw
        /// name.
        /// </summary>
        public string displayName => name;

        public InputControl parent { get; }

        /// <summary>
        /// Gives only the path, as /Mouse/leftButton, without the layout prefix Unity prints, as
        /// Button:/Mouse/leftButton.
        /// </summary>
        public override string ToString() => (parent != null ? parent + "/" : "/") + name;
    }

    public abstract class InputDevice : InputControl
    {
        internal readonly List<InputControl> StandInControls = new List<InputControl>();

        internal InputDevice(string layout)
            : base(layout, null)
        {
            this.layout = layout;
        }

        public string layout { get; }

        /// <summary>
        /// Lists only the controls the device added itself, not nested ones such as position's x
        /// and y, which Unity's allControls includes.
        /// </summary>
        public IReadOnlyList<InputControl> allControls => StandInControls;
    }

    public class Mouse : InputDevice
    {
        // The host always has a mouse.
        public static Mouse current { get; } = new Mouse();

        Mouse()
            : base("Mouse")
        {
            position = Add(new Vector2Control("position", this, () => Keys.MousePosition));
            delta = Add(new Vector2Control("delta", this, () => Keys.MouseDelta));
            // Always zero here, while Unity reports wheel movement.
            scroll = Add(new Vector2Control("scroll", this, () => Vector2.zero));
            leftButton = Add(Button("leftButton", KeyCode.Mouse0));
            rightButton = Add(Button("rightButton", KeyCode.Mouse1));
            middleButton = Add(Button("middleButton", KeyCode.Mouse2));
        }

        public Vector2Control position { get; }

        public Vector2Control delta { get; }

        public Vector2Control scroll { get; }

        public ButtonControl leftButton { get; }

        public ButtonControl rightButton { get; }

        public ButtonControl middleButton { get; }

        ButtonControl Button(string name, KeyCode code)
        {
            return new ButtonControl(name, this, () => Keys.Held(code), () => Keys.Pressed(code), () => Keys.Released(code));
        }

        T Add<T>(T c) where T : InputControl
        {
            StandInControls.Add(c);
            return c;
        }
    }

    public class Gamepad : InputDevice
    {
        // No gamepad is attached to the host, so there is never a current one.
        public static Gamepad current => null;

        internal float lowMotor, highMotor;

        /// <summary>
        /// Only stores the speeds, while in Unity the rumble reaches a device.
        /// </summary>
        public void SetMotorSpeeds(float low, float high)
        {
            lowMotor = low;
            highMotor = high;
        }

        internal Gamepad(string layout)
            : base(layout)
        {
            buttonNorth = Button("buttonNorth");
            buttonSouth = Button("buttonSouth");
            buttonEast = Button("buttonEast");
            buttonWest = Button("buttonWest");
            leftShoulder = Button("leftShoulder");
            rightShoulder = Button("rightShoulder");
            leftTrigger = Button("leftTrigger");
            rightTrigger = Button("rightTrigger");
            leftStickButton = Button("leftStickButton");
            rightStickButton = Button("rightStickButton");
            startButton = Button("start");
            selectButton = Button("select");
            leftStick = new StickControl("leftStick", this);
            rightStick = new StickControl("rightStick", this);
            dpad = new DpadControl("dpad", this);
            StandInControls.Add(leftStick);
            StandInControls.Add(rightStick);
            StandInControls.Add(dpad);
        }

        public ButtonControl buttonNorth { get; }

        public ButtonControl buttonSouth { get; }

        public ButtonControl buttonEast { get; }

        public ButtonControl buttonWest { get; }

        public ButtonControl leftShoulder { get; }

        public ButtonControl rightShoulder { get; }

        public ButtonControl leftTrigger { get; }

        public ButtonControl rightTrigger { get; }

        public ButtonControl leftStickButton { get; }

        public ButtonControl rightStickButton { get; }

        public ButtonControl startButton { get; }

        public ButtonControl selectButton { get; }

        public StickControl leftStick { get; }

        public StickControl rightStick { get; }

        public DpadControl dpad { get; }

        ButtonControl Button(string name)
        {
            var b = new ButtonControl(name, this, () => false, () => false, () => false);
            StandInControls.Add(b);
            return b;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
        internal DualShockGamepad()
            : base("DualShockGamepad")
        {
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl
    {
        readonly Func<float> _value;

        internal AxisControl(string name, InputControl parent, Func<float> value)
            : base(name, parent)
        {
            _value = value;
        }

        public float ReadValue() => _value();

        public float ReadUnprocessedValue() => _value();
    }

    public class ButtonControl : AxisControl
    {
        readonly Func<bool> _held;
        readonly Func<bool> _pressed;
        readonly Func<bool> _released;

        internal ButtonControl(string name, InputControl parent, Func<bool> held, Func<bool> pressed, Func<bool> released)
            : base(name, parent, () => held() ? 1f : 0f)
        {
            _held = held;
            _pressed = pressed;
            _released = released;
        }

        public bool isPressed => _held();

        public bool wasPressedThisFrame => _pressed();

        public bool wasReleasedThisFrame => _released();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name, InputControl parent, Key key, KeyCode code)
            : base(name, parent, () => Keys.Held(code), () => Keys.Pressed(code), () => Keys.Released(code))
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl
    {
        readonly Func<Vector2> _value;

        internal Vector2Control(string name, InputControl parent, Func<Vector2> value)
            : base(name, parent)
        {
            _value = value;
            x = new AxisControl("x", this, () => _value().x);
            y = new AxisControl("y", this, () => _value().y);
        }

        public AxisControl x { get; }

        public AxisControl y { get; }

        public Vector2 ReadValue() => _value();

        public Vector2 ReadUnprocessedValue() => _value();
    }

    // A stick of a gamepad; none is attached, so it rests at the centre.
    public class StickControl : Vector2Control
    {
        internal StickControl(string name, InputControl parent)
            : base(name, parent, () => Vector2.zero)
        {
            up = Rest("up");
            down = Rest("down");
            left = Rest("left");
            right = Rest("right");
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        ButtonControl Rest(string name) => new ButtonControl(name, this, () => false, () => false, () => false);
    }

    // A gamepad's d-pad; none is attached, so nothing is pressed.
    public class DpadControl : Vector2Control
    {
        internal DpadControl(string name, InputControl parent)
            : base(name, parent, () => Vector2.zero)
        {
            up = Rest("up");
            down = Rest("down");
            left = Rest("left");
            right = Rest("right");
        }

        public ButtonControl up { get; }

        public ButtonControl down { get; }

        public ButtonControl left { get; }

        public ButtonControl right { get; }

        ButtonControl Rest(string name) => new ButtonControl(name, this, () => false, () => false, () => false);
    }
}

namespace UnityEngine.InputSystem.UI
{
    // The Input System's UI input module; the stand-in has no UI event system to drive.
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.InputSystem.Interactions
{
    // A press held for a duration; named by the game's usings only.
    public class HoldInteraction
    {
    }
}
