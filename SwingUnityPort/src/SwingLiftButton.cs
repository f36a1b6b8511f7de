using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// A call button in the swing's lift hall / a floor-select button in its car.
    /// One script -> both panels. Each is Configure()'d by the SwingApartment builder
    /// with its SwingApartmentLift and its stop index; Press() requests that stop and
    /// lights.
    public sealed class SwingLiftButton : MonoBehaviour, ISwingInteractable
    {
        public string Label { get; set; } = "";

        /// <summary>
        /// Reach converts with ft * 2.421 / U, so 4.5 gives about 1.61 units.
        /// </summary>
        const float U = 6.76f;
        const float ReachFt = 4.5f;

        const float ReachMetres = 1.2f;
        const float AimDegrees  = 22f;
        float _reachFt = 4.5f;

        bool _carPanel;
        static Transform _player;
        /// <summary>
        /// Any call marks this as a car panel; the foot value itself is unused.
        /// </summary>
        public void SetReachFt(float ft) { _carPanel = true; }
        public bool CanInteract { get { return isActiveAndEnabled && _lift != null; } }
        public string InteractVerb
        {
            get
            {
                if (!_carPanel) return "CALL THE ELEVATOR";
                return Label == "L" ? "GO TO THE LOBBY"
                     : Label == "R" ? "GO TO THE ROOF"
                     : "GO TO FLOOR " + Label;
            }
        }
        public float       InteractReach    { get { return ReachMetres; } }
        public Transform   InteractRoot     { get { return transform; } }
        public Bounds      InteractBounds
        {
            get
            {
                return _renderer != null ? _renderer.bounds
                    : new Bounds(transform.position, Vector3.one * 0.08f);
            }
        }
        public void InteractRenderers(List<Renderer> into)
        {
            if (_renderer != null) into.Add(_renderer);
        }
        public void Interact() { Press(); }

        public bool InCar { get { return _carPanel; } }
        public int  Stop  { get { return _stop; } }

        public static SwingLiftButton Nearest(Vector3 worldPos, float metres, bool inCar)
        {
            SwingLiftButton best = null;
            float bestD = metres;
            foreach (SwingLiftButton b in _all)
            {
                // Hall and car panels are searched apart, so a car key never answers a hall query;
                // a button must be strictly nearer than metres.
                if (b == null || b._carPanel != inCar) continue;
                float d = Vector3.Distance(worldPos, b.transform.position);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        public static IReadOnlyList<SwingLiftButton> All { get { return _all; } }

        // Home is the lift's stop nearest your apartment's storey; -1 when there is none.
        static int HomeStop(SwingApartmentLift lift)
        {
            int h = SwingApartment.HomeStorey;
            if (lift == null || h < 0) return -1;
            Vector3 p;
            // -1 when the storey has no world position, so no key matches it.
            return SwingApartment.StoreyWorld(h, 0f, 0f, 0f, out p) ? lift.StopNear(p.y) : -1;
        }
        public static SwingLiftButton HomeKey(Vector3 near, float metres = 4f)
        {
            SwingLiftButton best = null;
            float bestD = metres;
            foreach (SwingLiftButton b in _all)
            {
                if (b == null || !b._carPanel || b._stop != HomeStop(b._lift)) continue;
                float d = Vector3.Distance(near, b.transform.position);
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        int    _stop;

        // A press that is not aimed at a key goes to the Home key, or to the lobby key
        // when the car is already parked at home.
        SwingLiftButton KeyWhenNotAimed()
        {
            int h = HomeStop(_lift);
            if (h < 0) return null;
            // Car parked at home and idle: send it to stop 0, the lobby; otherwise home.
            int want = (_lift.CurrentStopIndex == h && !_lift.IsMoving) ? 0 : h;
            foreach (SwingLiftButton b in _all)
                if (b != null && b._carPanel && b._lift == _lift && b._stop == want) return b;
            return null;
        }
        SwingApartmentLift _lift;
        // Idle material swapped to a yellow lit one on the button the car is heading for.
        MeshRenderer         _renderer;
        Material             _idle;
        static Material      _lit;

        public void Configure(SwingApartmentLift lift, int stopIndex)
        {
            _lift = lift;
            _stop = stopIndex;
            _renderer = GetComponent<MeshRenderer>();
            if (_renderer != null) _idle = _renderer.sharedMaterial;
            if (_lit == null)
            {
                _lit = new Material(Shader.Find("Standard")) { name = "LiftButtonLit" };
                _lit.color = new Color(1.0f, 0.86f, 0.35f);
                _lit.EnableKeyword("_EMISSION");
                _lit.SetColor("_EmissionColor", new Color(1.0f, 0.75f, 0.2f) * 1.6f);
            }
        }

        /// <summary>
        /// _all only holds enabled buttons, so the static lists never keep disabled or destroyed
        /// ones.
        /// </summary>
        void OnEnable() { _all.Add(this); SwingInteract.Register(this); }
        void OnDisable() { _all.Remove(this); SwingInteract.Unregister(this); }

        // Poll the keys: read the local player's Interact, and aim + reach
        // pick which button -- you can stand close to two panels at once.
        static readonly List<SwingLiftButton> _all = new List<SwingLiftButton>();
        static int _resolvedFrame = -1;

        void Update()
        {
            if (_renderer != null && _lift != null)
            {
                Material m = _lift.IsHeadingTo(_stop) ? _lit : _idle;
                // Assigns only on change to avoid touching the renderer every frame.
                if (_renderer.sharedMaterial != m) _renderer.sharedMaterial = m;
            }
            // The lamps are per instance; reading the key is global, so it is too.
            // Every panel asks, and the frame stamp means only the first one reads.
            if (_resolvedFrame == Time.frameCount) return;
            // Stamping before Resolve means a press is handled at most once per frame even if
            // several buttons update.
            _resolvedFrame = Time.frameCount;
            Resolve();
        }

        public static bool AnyInReach(Vector3 worldPos)
        {
            float r2 = ReachFt * 2.421f / U;
            // Measured from a point 1.3 above the feet, the same eye height Resolve uses.
            Vector3 eye = worldPos + Vector3.up * 1.3f;
            foreach (SwingLiftButton b in _all)
                if (Vector3.Distance(eye, b.transform.position) <= r2) return true;
            return false;
        }

        static void Resolve()
        {
            // The player transform is found once and cached for every button.
            if (_player == null)
            {
                SwingPlayerMotor m = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (m == null) return;
                _player = m.transform;
            }
            SwingInput input = _player.GetComponent<SwingInput>();
            if (input == null || !input.InteractPressed) return;

            Vector3 eyePos = _player.position + Vector3.up * 1.3f;
            Camera  cam = Camera.main;
            Vector3 ro = Vector3.zero, rd = Vector3.zero;
            if (cam != null)
            {
                SwingGunner g = _player.GetComponent<SwingGunner>();
                // The aim ray uses the gunner's crosshair height, the centre when scoped, or 0.66
                // with no gunner.
                float y = g != null ? (g.Scoped ? 0.5f : g.aimViewportY) : 0.66f;
                Ray r = cam.ViewportPointToRay(new Vector3(0.5f, y, 0));
                ro = r.origin; rd = r.direction;
            }

            SwingLiftButton best = null;
            float bestDist = float.MaxValue, bestOff = float.MaxValue;
            foreach (SwingLiftButton b in _all)
            {
                float reach = b._reachFt * 2.421f / U;
                float d = Vector3.Distance(eyePos, b.transform.position);
                if (d > reach) continue;
                // Rank by distance off the aim ray: ranking by distance alone would keep
                // whichever button was nearer while the crosshair was plainly over the
                // other. A button behind the camera never ranks; without a camera the
                // rank is distance alone.
                float rank = d, off = float.MaxValue;
                if (cam != null)
                {
                    Vector3 to = b.transform.position - ro;
                    float along = Vector3.Dot(to, rd);
                    if (along > 0f)
                    {
                        // Off stays at MaxValue for buttons behind the camera, so they only win
                        // when nothing else is in reach.
                        off = (to - rd * along).magnitude;
                    }
                    rank = off;
                }
                if (rank < bestDist) { bestDist = rank; bestOff = off; best = b; }
            }
            if (best == null)
            {
                Debug.Log("[SWING] lift: interact pressed but no lift button within reach.");
                return;
            }
            // A third of the reach, about 0.54 units; a car panel press further off the aim ray is
            // treated as not aimed.
            float limit = ReachFt * 2.421f / U / 3f;
            if (best._carPanel && bestOff > limit)
            {
                SwingLiftButton key = best.KeyWhenNotAimed();
                if (key == null) { Debug.Log("[SWING] lift: aim at a panel button and press again."); return; }
                Debug.Log("[SWING] lift: Y off the keys: " + (key._stop == 0 ? "the lobby" : "his floor"));
                key.Press();
                return;
            }
            best.Press();
        }

        void Press()
        {
            // An unconfigured button makes no sound and requests nothing.
            if (_lift == null) return;
            SwingSfx.LiftButton(transform.position);
            _lift.RequestStop(_stop);
            Debug.Log(string.Format("[SWING] lift button '{0}' pressed -> stop {1} (car {2} at stop {3}).",
                name, _stop, _lift.IsMoving ? "moving" : "parked", _lift.CurrentStopIndex));
        }
    }
}
