/*
 * A wall light switch that turns a set of numbered light fixtures on or off and swaps their panel
 * materials between a lit and an unlit look. Enabled switches sit in a static list, and a static
 * map from fixture index to panel renderers is shared by all of them. Shot uses that map to drop a
 * fixture's panels as falling debris, and Wiring and Rewire use it to move fixtures between
 * switches. Configure and AddFixture set a switch up before its Update runs. Update then sets the
 * switch on at night and off by day, and handles the player's interact press through InReach.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingLightSwitch : MonoBehaviour, ISwingInteractable
    {
        private const float U = 6.76f;
        /// <summary>
        /// ReachMetres is what the interaction system is told. FallbackReach is the tighter
        /// horizontal limit used by this class's own InReach test.
        /// </summary>
        private const float ReachMetres = 2.2f;
        private const float FallbackReach = 1.2f;

        private SwingApartmentLights _lights;
        private Material _onMat;
        /// <summary>
        /// Shared by every switch and created on first use inside Apply.
        /// </summary>
        private static Material _offMat;
        private Transform _rocker;
        /// <summary>
        /// The axis is in the rocker's local space. Apply tilts the rocker 14 degrees one way or
        /// the other around it.
        /// </summary>
        private Vector3 _rockerAxis = Vector3.right;
        private Vector3 _normal;
        private bool _night;
        /// <summary>
        /// Stays false until Update or AllOffNear first applies a state. Rewire only re-applies
        /// once it is set.
        /// </summary>
        private bool _init;

        private Transform _player;
        private Renderer[] _plateRs;

        private Transform _led;
        private static Material _ledLit;
        private static Material _ledDark;

        /// <summary>
        /// Fixture indices this switch drives. While the list is empty, CanInteract is false.
        /// </summary>
        private readonly List<int> _fixtures = new List<int>();
        private readonly List<Renderer> _panels = new List<Renderer>();
        private static readonly List<SwingLightSwitch> _all = new List<SwingLightSwitch>();

        /// <summary>
        /// Keyed by fixture index and shared across switches. Each list holds the panels that Shot
        /// would detach for that fixture.
        /// </summary>
        private static readonly Dictionary<int, List<Renderer>> _byFixture =
            new Dictionary<int, List<Renderer>>();

        public bool On { get; private set; }
        public bool Hidden { get; set; }
        private void OnEnable() { _all.Add(this); SwingInteract.Register(this); }

        private void OnDisable() { _all.Remove(this); SwingInteract.Unregister(this); }

        public bool CanInteract => isActiveAndEnabled && !Hidden && _fixtures.Count > 0;
        public string InteractVerb => On ? "TURN OFF THE LIGHTS" : "TURN ON THE LIGHTS";
        public float InteractReach => ReachMetres;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds
        {
            get
            {
                // The renderer array is gathered once and cached, so children added later, apart
                // from the LED, are not included. The LED is skipped so it does not widen the box.
                // With no usable renderer the result is a 10 cm box at the switch.
                if (_plateRs == null) _plateRs = GetComponentsInChildren<Renderer>();
                Bounds b = new Bounds(transform.position, Vector3.zero);
                bool any = false;
                foreach (var r in _plateRs)
                {
                    if (r == null || r.transform == _led) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                return any ? b : new Bounds(transform.position, Vector3.one * 0.1f);
            }
        }

        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);

        /// <summary>
        /// Toggles without any reach check. The Update path tests InReach before calling this.
        /// </summary>
        public void Interact()
        {
            On = !On;
            Apply();
            SwingSfx.LightSwitch(transform.position);
        }

        private void BuildLed()
        {
            // Builds the locator only once, and only when a rocker with a renderer exists to place
            // it on. Its materials are static and shared.
            if (_led != null || _rocker == null) return;
            Renderer plate = _rocker.GetComponent<Renderer>();
            if (plate == null) return;

            if (_ledLit == null)
            {
                Shader sh = Shader.Find("Standard");
                _ledLit = new Material(sh) { name = "SwitchLocatorLit", color = new Color(1.0f, 0.55f, 0.15f) };
                _ledLit.EnableKeyword("_EMISSION");
                _ledLit.SetColor("_EmissionColor", new Color(1.0f, 0.45f, 0.08f) * 3.2f);
                _ledDark = new Material(sh) { name = "SwitchLocatorDark", color = new Color(0.55f, 0.5f, 0.45f) };
            }

            Bounds b = plate.bounds;
            // Uses the configured normal when it is non-zero, otherwise the switch's -forward.
            Vector3 face = (_normal.sqrMagnitude > 1e-4f ? _normal.normalized : -transform.forward);
            // Gives the plate's half-thickness along the face. For example, extents (0.04, 0.06,
            // 0.01) with face (0, 0, 1) give 0.01.
            float depth = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(face.x), Mathf.Abs(face.y),
                                                                        Mathf.Abs(face.z))));

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Locator";
            Destroy(go.GetComponent<Collider>());
            go.GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            _led = go.transform;
            // Placed 2 mm proud of the plate face and 55% of the plate's half-height below its
            // centre.
            _led.position = b.center + face * (depth + 0.002f) + Vector3.down * (b.extents.y * 0.55f);
            _led.rotation = Quaternion.LookRotation(face, Vector3.up);
            _led.SetParent(transform, true);
            Vector3 ls = transform.lossyScale;
            Vector3 want = new Vector3(0.018f, 0.007f, 0.003f);
            // Dividing by the parent's lossy scale keeps the world size at 18 x 7 x 3 mm. A scale
            // of 2 gives a local x of 0.009. The Max guards against a zero scale.
            _led.localScale = new Vector3(want.x / Mathf.Max(0.0001f, ls.x),
                                           want.y / Mathf.Max(0.0001f, ls.y),
                                           want.z / Mathf.Max(0.0001f, ls.z));
            _led.rotation = Quaternion.LookRotation(face, Vector3.up);
        }

        public void Configure(SwingApartmentLights lights, Vector3 normal, Transform rocker,
                              Vector3 rockerAxisLocal)
        {
            _lights = lights;
            _normal = normal;
            _rocker = rocker;
            _rockerAxis = rockerAxisLocal;
        }

        /// <summary>
        /// The index is recorded even when the panel is null. The first non-null panel's shared
        /// material becomes the "on" material.
        /// </summary>
        public void AddFixture(int index, Renderer panel)
        {
            _fixtures.Add(index);
            if (panel != null)
            {
                _panels.Add(panel);
                if (_onMat == null) _onMat = panel.sharedMaterial;
                if (!_byFixture.TryGetValue(index, out var list))
                    _byFixture[index] = list = new List<Renderer>(2);
                list.Add(panel);
            }
        }

        /// <summary>
        /// Unparents each panel of the fixture and gives it a collider, a rigidbody and debris
        /// behaviour. Mass scales with bounds volume but is at least 0.3, so a 0.1 m cube (0.24)
        /// gets 0.3. Then Forget removes the index from every switch. An unmapped index goes
        /// straight to Forget.
        /// </summary>
        public static void Shot(int fixtureIndex)
        {
            if (!_byFixture.Remove(fixtureIndex, out var panels)) { Forget(fixtureIndex); return; }
            foreach (Renderer r in panels)
            {
                if (r == null) continue;
                GameObject go = r.gameObject;
                Bounds b = r.bounds;
                go.transform.SetParent(null, true);
                if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>().size = Vector3.one;
                Rigidbody rb = go.GetComponent<Rigidbody>(); if (rb == null) rb = go.AddComponent<Rigidbody>();
                rb.mass = Mathf.Max(0.3f, b.size.x * b.size.y * b.size.z * 240f);
                rb.linearVelocity = Vector3.down * 0.5f;
                rb.angularVelocity = Random.insideUnitSphere * 3f;
                if (go.GetComponent<SwingDebris>() == null) go.AddComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Metal;
                SwingBulletMark.ClearFor(go.transform);
            }
            Forget(fixtureIndex);
        }

        /// <summary>
        /// For each registered switch driving the index, pairs it with those of its own panels that
        /// the shared map still lists under that index. The result can be passed back through
        /// Rewire.
        /// </summary>
        public static List<(SwingLightSwitch sw, List<Renderer> panels)> Wiring(int fixtureIndex)
        {
            var w = new List<(SwingLightSwitch, List<Renderer>)>(2);
            _byFixture.TryGetValue(fixtureIndex, out var lit);
            foreach (SwingLightSwitch s in _all)
            {
                if (s == null || !s._fixtures.Contains(fixtureIndex)) continue;
                var mine = new List<Renderer>(1);
                if (lit != null)
                    foreach (Renderer r in s._panels)
                        if (r != null && lit.Contains(r)) mine.Add(r);
                w.Add((s, mine));
            }
            return w;
        }

        /// <summary>
        /// Adds the index only if it is absent and skips panels this switch already owns. Each
        /// newly added panel is also appended to the shared map.
        /// </summary>
        public void Rewire(int fixtureIndex, List<Renderer> panels)
        {
            if (!_fixtures.Contains(fixtureIndex)) _fixtures.Add(fixtureIndex);
            if (panels != null)
                foreach (Renderer r in panels)
                {
                    if (r == null || _panels.Contains(r)) continue;
                    _panels.Add(r);
                    if (_onMat == null) _onMat = r.sharedMaterial;
                    if (!_byFixture.TryGetValue(fixtureIndex, out var list))
                        _byFixture[fixtureIndex] = list = new List<Renderer>(2);
                    list.Add(r);
                }
            if (_init) Apply();
        }

        /// <summary>
        /// Also prunes destroyed panels, which Unity reports as null, from every switch.
        /// </summary>
        private static void Forget(int fixtureIndex)
        {
            foreach (SwingLightSwitch s in _all)
            {
                if (s == null) continue;
                s._fixtures.Remove(fixtureIndex);
                s._panels.RemoveAll(r => r == null);
            }
        }

        public int FixtureCount => _fixtures.Count;

        /// <summary>
        /// Forces matching switches off using a squared-distance compare. It also records the
        /// current night flag so Update keeps this state until day or night next flips.
        /// </summary>
        public static void AllOffNear(Vector3 p, float radius)
        {
            foreach (SwingLightSwitch s in _all)
            {
                if (s == null || s.Hidden) continue;
                if ((s.transform.position - p).sqrMagnitude > radius * radius) continue;
                s._init = true; s._night = SwingTimeOfDay.LampNight > 0.5f;
                s.On = false; s.Apply();
            }
        }

        public static bool AnyInReach(Vector3 playerPos, Vector3 facing)
        {
            foreach (SwingLightSwitch s in _all)
                if (s != null && !s.Hidden && s.InReach(playerPos, facing)) return true;
            return false;
        }

        private bool InReach(Vector3 playerPos, Vector3 facing)
        {
            Vector3 to = transform.position - playerPos;
            // Rejects switches more than 1.6 m above or below the player. The remaining test uses
            // horizontal distance only.
            if (Mathf.Abs(to.y) > 1.6f) return false;
            to.y = 0f;
            float d = to.magnitude;
            // Too far, or practically on top of the player, where the direction cannot be
            // normalised.
            if (d > FallbackReach || d < 1e-3f) return false;
            // The player must face the switch (dot with facing above 0.45) and stand on its front
            // side (dot with the normal above 0.2).
            return Vector3.Dot(to / d, facing) > 0.45f && Vector3.Dot(_normal, -(to / d)) > 0.2f;
        }

        /// <summary>
        /// Pushes On to the fixtures, the panel materials, the rocker tilt and the LED. The LED
        /// uses the bright material when the switch is off and the dark one when it is on.
        /// </summary>
        private void Apply()
        {
            if (_offMat == null)
            {
                _offMat = new Material(Shader.Find("Standard")) { name = "FixtureOff" };
                _offMat.color = new Color(0.82f, 0.80f, 0.76f);
                _offMat.SetFloat("_Glossiness", 0.3f);
            }
            foreach (int fi in _fixtures)
                if (_lights != null) _lights.SetFixtureOn(fi, On);
            foreach (Renderer r in _panels)
                if (r != null) r.sharedMaterial = On ? _onMat : _offMat;
            if (_rocker != null)
                _rocker.localRotation = Quaternion.AngleAxis(On ? -14f : 14f, _rockerAxis);
            BuildLed();
            if (_led != null)
                _led.GetComponent<Renderer>().sharedMaterial = On ? _ledDark : _ledLit;
        }

        private void Update()
        {
            bool night = SwingTimeOfDay.LampNight > 0.5f;
            // Runs on the first frame and whenever night crosses the 0.5 threshold. It overrides
            // any manual toggle made since.
            if (!_init || night != _night)
            {
                _init = true;
                _night = night;
                On = night;
                Apply();
            }

            if (Hidden) return;
            if (_player == null)
            {
                SwingPlayerMotor pm = FindFirstObjectByType<SwingPlayerMotor>();
                if (pm == null) return;
                _player = pm.transform;
            }
            // Input and motor are looked up every frame; only the player transform is cached.
            SwingInput input = _player.GetComponent<SwingInput>();
            if (input == null || !input.InteractPressed) return;
            SwingPlayerMotor motor = _player.GetComponent<SwingPlayerMotor>();
            // FacingYaw is in degrees. Its sine and cosine give a horizontal forward where yaw 0
            // points along +Z, and a missing motor counts as yaw 0.
            float yaw = (motor ? motor.FacingYaw : 0f) * Mathf.Deg2Rad;
            if (!InReach(_player.position, new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)))) return;
            Interact();
        }
    }
}
