using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The things he can reach and use (Y / F): each registers itself while enabled, the nearest usable
    /// one in reach is the focus, its prompt is shown and a press uses it. Also keeps this frame's
    /// outlines (focus, aim, tags) for the outline pass.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class SwingInteract : MonoBehaviour
    {
        /// <summary>The outline colours.</summary>
        public enum Ink { Focus, Aim, Tagged, Danger }

        /// <summary>A piece drawn by hand (not by a renderer): its mesh and where it's drawn.</summary>
        public struct HandDrawn { public Mesh mesh; public Matrix4x4 matrix; }

        public static readonly Color TagInk = new Color(1f, 0.86f, 0.3f);
        public static readonly Color DangerInk = new Color(1f, 0.3f, 0.22f);

        static readonly List<ISwingInteractable> _all = new List<ISwingInteractable>(64);
        static readonly List<(Transform root, Ink ink)> _outlines = new List<(Transform, Ink)>(16);
        static readonly List<HandDrawn> _aimHand = new List<HandDrawn>(2);
        static SwingInteract _it;
        static ISwingPersonHold _person;
        static float _personHold = -1f;
        static int _personFrame = -1;
        static string _said; static float _saidUntil;
        SwingPlayerMotor _motor;
        SwingInput _input;

        /// <summary>What a press would use now, or null.</summary>
        public static ISwingInteractable Focus { get; private set; }
        /// <summary>The player's root.</summary>
        public static Transform Him { get; private set; }
        /// <summary>A person's hold is on offer this frame and the button is down on it.</summary>
        public static bool Holding => _personFrame >= Time.frameCount - 1 && _it != null && _it._input != null && _it._input.InteractHeld;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _all.Clear(); _outlines.Clear(); Focus = null; Him = null; _person = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingInteract") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingInteract>();
        }

        public static void Register(ISwingInteractable thing) { if (thing != null && !_all.Contains(thing)) _all.Add(thing); }
        public static void Unregister(ISwingInteractable thing)
        {
            _all.Remove(thing);
            if (Focus == thing) Focus = null;
        }

        /// <summary>Adds every renderer under a root (its own included) to the list.</summary>
        public static void RenderersUnder(Transform root, List<Renderer> into)
        {
            if (root == null || into == null) return;
            into.AddRange(root.GetComponentsInChildren<Renderer>());
        }

        /// <summary>The ray from the camera through the middle of the screen, where the crosshair sits.</summary>
        public static bool CrosshairRay(out Ray ray)
        {
            var cam = Camera.main;
            ray = cam != null ? cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)) : default;
            return cam != null;
        }

        /// <summary>Whether something usable is in his reach, which the Y button belongs to before other uses.</summary>
        public static bool NearerThingHasY(SwingPlayerMotor motor)
        {
            if (motor == null) return false;
            return Nearest(motor.transform.position, out _) != null;
        }

        public static void Outline(Transform root, Ink ink) { if (root != null) _outlines.Add((root, ink)); }
        public static void OutlineAlso(Transform root) => Outline(root, Ink.Focus);
        /// <summary>Outlines what he aims at: a root's renderers, or the pieces drawn by hand.</summary>
        public static void OutlineAim(Transform root, List<HandDrawn> hand)
        {
            Outline(root, Ink.Aim);
            _aimHand.Clear();
            if (hand != null) _aimHand.AddRange(hand);
        }

        /// <summary>A person's tap and hold are offered; <paramref name="held"/> is how far the hold is, below 0 for not begun.</summary>
        public static void SayPersonHold(ISwingPersonHold person, float held)
        {
            _person = person;
            _personHold = held;
            _personFrame = Time.frameCount;
        }

        /// <summary>A press on a person: their tap, and what they say back.</summary>
        public static void PressPerson(ISwingPersonHold person)
        {
            if (person == null) return;
            _said = person.Tap();
            _saidUntil = Time.unscaledTime + 2.5f;
            Debug.Log("[SWING] interact · " + person.TapVerb + (string.IsNullOrEmpty(_said) ? "" : ": " + _said));
        }

        static ISwingInteractable Nearest(Vector3 me, out float best)
        {
            ISwingInteractable pick = null;
            best = float.MaxValue;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var t = _all[i];
                if (t == null || t is Object o && o == null) { _all.RemoveAt(i); continue; }
                if (!t.CanInteract) continue;
                float d = Vector3.Distance(t.InteractBounds.ClosestPoint(me), me);
                if (d <= t.InteractReach && d < best) { best = d; pick = t; }
            }
            return pick;
        }

        void Update()
        {
            _outlines.Clear();
            if (_motor == null) { _motor = FindAnyObjectByType<SwingPlayerMotor>(); _input = _motor != null ? _motor.GetComponent<SwingInput>() : null; }
            Him = _motor != null ? _motor.transform : null;
            Focus = Him != null && !SwingHomeScreen.Active ? Nearest(Him.position, out _) : null;
            if (Focus == null) return;
            if (Focus.InteractRoot != null) OutlineAlso(Focus.InteractRoot);
            if (_input != null && _input.InteractPressed && !_input.MenuOpen && !_input.SettingsOpen)
            {
                _input.ConsumeInteract();
                Debug.Log("[SWING] interact · " + Focus.InteractVerb);
                Focus.Interact();
            }
        }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || SwingHomeScreen.HudSuppressed) return;
            float y = Screen.height * 0.78f;
            if (_person != null && _personFrame >= Time.frameCount - 1)
                SwingUI.HintLine(y, "Y · " + _person.TapVerb + "   HOLD Y · " + _person.HoldVerb, SwingUI.Ink, _personHold >= 0f ? 0.6f : 1f);
            else if (Focus != null) SwingUI.HintLine(y, "Y · " + Focus.InteractVerb, SwingUI.Ink);
            if (_said != null && Time.unscaledTime < _saidUntil) SwingUI.HintLine(y - 48f * SwingUI.K, _said, SwingUI.Paper);
        }
    }
}
