using UnityEngine;

namespace Swing.UnityPort
{
    // SwingParkSpot: the bay a delivery keeps its vehicle in, laid on the kerb
    // beside the door, marked, and cleared of loose objects once each time it is
    // placed. It can be kept clear of the door along the kerb, or slid toward a
    // given point.
    public static class SwingParkSpot
    {
        private static Transform _root;
        private static Material _line, _fill;
        private static Mesh _quad;
        private static Vector3 _door, _at;
        private static float _yaw;
        private static bool _ok, _cleared, _have;

        private const float Len = 9.2f, Wid = 3.4f, Bar = .2f;

        /// When the bay was accepted: for AcceptFor seconds after, Hide fades the
        /// marking out in green instead of dropping it at once.
        private static float _acceptedAt = -10f;
        private const float AcceptFor = .9f;

        // Statics can outlive a play mode; each play mode starts from a fresh spot.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _root = null; _fill = _line = null; _quad = null; _cleared = _ok = _have = false; }

        /// True while the bay's marking is shown.
        public static bool Up => _root != null && _root.gameObject.activeSelf;
        /// Where the bay sits, whatever state it is in.
        public static Vector3 At => _at;

        /// Works out where the bay goes for a door. The answer is cached while the
        /// door stays within one unit of the last one asked for.
        public static bool For(Vector3 door, out Vector3 at, out float yaw, float clearOf = 0, Vector3? near = null)
        {
            // Moving the door more than one unit (squared distance over 1) rebuilds the spot and
            // arms a fresh clear; smaller drifts reuse it.
            if (!_have || (door - _door).sqrMagnitude > 1f)
            {
                _have = true; _door = door; _cleared = false;
                bool junction; float halfW;
                _ok = SwingDepot.KerbSpot(door, out _at, out _yaw, out junction, out halfW);
                // Slide the bay along the kerb to where 'near' falls on it, as long as
                // the kerb there still gives the same spot.
                bool flushed = false;
                if (_ok && near.HasValue)
                {
                    Vector3 ax = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    Vector3 onto = _at + ax * Vector3.Dot(near.Value - _at, ax);
                    // The slid spot is kept only if the kerb lookup there lands within one unit,
                    // so the bay never leaves the kerb line or turns a corner.
                    if (SwingDepot.KerbSpot(onto, out var eased, out _, out junction, out _) &&
                        new Vector2(eased.x - onto.x, eased.z - onto.z).sqrMagnitude < 1f)
                    { _at = onto; flushed = true; }
                }
                if (_ok && clearOf > 0 && !flushed)
                {
                    // Keep the bay at least clearOf from the door along the kerb: step
                    // on past it, or to the other side if the kerb there does not hold.
                    Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                    float along = Vector3.Dot(_at - door, fwd);
                    if (Mathf.Abs(along) < clearOf)
                    {
                        float dir = along >= 0f ? 1f : -1f;
                        // With along 1 and clearOf 4, cand steps 3 further on to end 4 past the
                        // door, and safe steps 5 back to end 4 on the other side.
                        Vector3 cand = _at + fwd * (dir * (clearOf - Mathf.Abs(along)));
                        Vector3 safe = _at - fwd * (dir * (clearOf + Mathf.Abs(along)));
                        // safe is taken without checking the kerb at its point.
                        _at = SwingDepot.KerbSpot(cand, out var eased, out _, out _, out _) &&
                              new Vector2(eased.x - cand.x, eased.z - cand.z).sqrMagnitude < 1f ? cand : safe;
                    }
                }
                // A bay that may have moved takes the street surface height where it
                // now stands.
                if (_ok && (flushed || clearOf > 0))
                    _at.y = SwingCityBoxes.StreetSurfaceHeightAt(_at.x * 6.76f, _at.z * 6.76f) / 6.76f;
            }
            at = _at; yaw = _yaw;
            return _ok;
        }

        /// Whether a point stands on the bay, with slack around its edges.
        public static bool Inside(Vector3 p, float slack)
        {
            if (!_ok) return false;
            // Undoing the yaw puts the point in bay space, where x runs across the 3.4 width and z
            // along the 9.2 length.
            Vector3 d = Quaternion.Inverse(Quaternion.Euler(0, _yaw, 0)) * (p - _at);
            return Mathf.Abs(d.x) < Wid / 2 + slack && Mathf.Abs(d.z) < Len / 2 + slack;
        }

        public static void Show(Vector3 door, float clearOf = 0, Vector3? near = null)
        {
            if (!For(door, out var at, out var yaw, clearOf, near)) { Hide(); return; }
            if (_root == null) Build();
            // A small lift keeps the marking above the road surface so it does not flicker against
            // it.
            _root.SetPositionAndRotation(_at + Vector3.up * .04f, Quaternion.Euler(0, _yaw, 0));
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            // The clear runs once per placement, not every frame the bay is shown; For resets
            // _cleared when the door moves.
            if (!_cleared)
            {
                _cleared = true;
                // Clear loose objects off the bay once per placement.
                SwingSpotClear.Clear(_at, _yaw, Len / 2, Wid / 2,
                    "the parking bay at a delivery", 0.6f);
            }
            // Showing again cancels a pending fade, so a later Hide drops the bay at once.
            _acceptedAt = -10f;   // a freshly laid bay is not a withdrawn one
            Color sigC = SwingUI.HeroC;
            if (_line != null) _line.color = sigC;
            // Fill alpha pulses between 0.04 and 0.16 at 2.4 radians per second.
            if (_fill != null) _fill.color = new Color(sigC.r, sigC.g, sigC.b, .1f + .06f * Mathf.Sin(Time.time * 2.4f));
        }

        /// The handover was taken: Hide then fades the bay out instead of dropping it.
        public static void Accept() { if (Up) _acceptedAt = Time.time; }

        public static void Hide()
        {
            if (_root == null || !_root.gameObject.activeSelf) return;
            // Just after Accept the bay does not vanish: the marking turns green and
            // the fill fades out over AcceptFor seconds.
            float t = (Time.time - _acceptedAt) / AcceptFor;
            // t runs 0 to 1 over AcceptFor; the reset value -10 makes t negative, so a bay never
            // accepted is dropped straight away.
            if (t >= 0f && t < 1f)
            {
                Color ok = SwingUI.GoodC;
                if (_line != null) _line.color = ok;
                // Hide must be called each frame during the fade for the alpha to fall from 0.32
                // to zero.
                if (_fill != null) _fill.color = new Color(ok.r, ok.g, ok.b, .32f * (1f - t));
            }
            else _root.gameObject.SetActive(false);
        }

        private static void Build()
        {
            Color c = SwingUI.HeroC;
            // Materials and the quad are kept across rebuilds; only the root object is created
            // again.
            if (_line == null) _line = SwingCourseMission.Solid("ParkBayLine", c);
            if (_fill == null) _fill = SwingCourseMission.Glow("ParkBayFill", new Color(c.r, c.g, c.b, .12f), null);
            if (_quad == null)
            {
                _quad = new Mesh { name = "ParkBayQuad", hideFlags = HideFlags.DontSave };
                _quad.vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(-.5f, 0, .5f), new Vector3(.5f, 0, .5f), new Vector3(.5f, 0, -.5f) };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.RecalculateNormals(); _quad.RecalculateBounds();
            }
            _root = new GameObject("~ParkBay~nomerge").transform;
            void Piece(string name, Material m, float x, float z, float sx, float sz, float lift)
            {
                var p = SwingCourseMission.Part(_root, name, _quad, m, lift);
                p.localPosition = new Vector3(x, lift, z);
                p.localScale = new Vector3(sx, 1, sz);
            }
            Piece("Fill", _fill, 0, 0, Wid, Len, 0);
            const float off = Wid / 2;
            // Side lines run Len plus Bar and end lines Wid plus Bar so the corners overlap, and
            // the 0.01 lift draws lines over the fill.
            Piece("Left", _line, -off, 0, Bar, Len + Bar, .01f);
            Piece("Right", _line, off, 0, Bar, Len + Bar, .01f);
            Piece("Front", _line, 0, Len / 2, Wid + Bar, Bar, .01f);
            Piece("Back", _line, 0, -Len / 2, Wid + Bar, Bar, .01f);
        }
    }
}
