// Stand-in for the Unity engine (not Unity): the old Input class, read from the host's feed (StandIn.Keys).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Input
    {
        // Mouse axes report the pointer's movement this frame scaled like a default mouse sensitivity.
        const float MouseSensitivity = 0.1f;

        public static bool GetKey(KeyCode key) => Keys.Held(key);

        public static bool GetKeyDown(KeyCode key) => Keys.Pressed(key);

        public static bool GetMouseButton(int button) => Keys.Held(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => Keys.Pressed(KeyCode.Mouse0 + button);

        public static Vector3 mousePosition
        {
            get
            {
                Vector2 p = Keys.MousePosition;
                return new Vector3(p.x, p.y, 0f);
            }
        }

        // No wheel is fed.
        public static Vector2 mouseScrollDelta => Vector2.zero;

        public static bool anyKeyDown => Keys.AnyPressed(true);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X":
                    return Keys.MouseDelta.x * MouseSensitivity;
                case "Mouse Y":
                    return Keys.MouseDelta.y * MouseSensitivity;
                case "Mouse ScrollWheel":
                    return 0f;
                case "Horizontal":
                    return Pair(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical":
                    return Pair(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                // Only these five axis names are known here, unlike Unity, whose axes come from
                // the Input Manager settings; any other name throws.
                default:
                    throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Pair(KeyCode plus, KeyCode plusAlt, KeyCode minus, KeyCode minusAlt)
        {
            float v = 0f;
            if (Keys.Held(plus) || Keys.Held(plusAlt)) v += 1f;
            if (Keys.Held(minus) || Keys.Held(minusAlt)) v -= 1f;
            return v;
        }
    }
}
