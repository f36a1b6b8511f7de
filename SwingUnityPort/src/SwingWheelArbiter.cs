using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Several wheels open on the one held button: the gun wheel, a giant's form wheel. The arbiter
    /// lets one wheel own the button at a time, opening on a fresh press only, and swallows a hold
    /// that began while a choice card was up (that press answered the card).
    /// </summary>
    public static class SwingWheelArbiter
    {
        /// The wheel that owns the button (0: none) and the last frame it stepped.
        static int _owner;
        static int _ownerFrame = -10;

        /// The button as a wheel should see it: a hold that answered a choice card stays swallowed
        /// until it is let go.
        public static bool Gate(bool held, ref bool swallow)
        {
            if (!held) { swallow = false; return false; }
            if (SwingChoice.Showing) swallow = true;
            return !swallow;
        }

        /// Whether this wheel is open this frame. rawPrev is the caller's own last button state.
        public static bool Step(int wheel, bool raw, ref bool rawPrev)
        {
            bool pressed = raw && !rawPrev;
            rawPrev = raw;
            // A wheel that stopped stepping gives the button up.
            if (_owner != 0 && _ownerFrame < Time.frameCount - 1) _owner = 0;
            if (!raw)
            {
                if (_owner == wheel) _owner = 0;
                return false;
            }
            if (_owner == 0 && pressed && !SwingAbilityWheel.Open) _owner = wheel;
            if (_owner != wheel) return false;
            _ownerFrame = Time.frameCount;
            return true;
        }
    }
}
