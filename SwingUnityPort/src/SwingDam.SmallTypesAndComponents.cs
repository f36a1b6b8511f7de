/*
 * Holds small data types nested in SwingDam, plus four components that attach behaviour to the
 * dam. SwingDamCoreLive creates itself once after the first scene load and checks each frame
 * whether the core should be live. When it should, it lazily builds six line-renderer arcs and a
 * point light, then animates them from the jewel centre to SwingDam.ArcPoints. SwingDamReader and
 * SwingDamButton register with SwingInteract while enabled and send Interact to SwingDam.Swipe or
 * to an injected delegate. SwingDamLamp turns hard non-player collisions into a call to
 * SwingDam.ShootOutSearchlight.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        internal static partial class OpenKit
        {
            internal sealed partial class Reef
            {
                /// <summary>
                /// Each out mesh is built only when its half has at least one entry in v, and is
                /// null otherwise. The two meshes get " hard" and " soft" added to the given name
                /// and differ only in the last Build argument, 0 for hard and 0.3 for soft.
                /// </summary>
                public void Build(string name, out Mesh hard, out Mesh soft)
                {
                    hard = _hard.v.Count > 0 ? Lend<Mesh>(_hard.Build(name + " hard", false, 0f)) : null;
                    soft = _soft.v.Count > 0 ? Lend<Mesh>(_soft.Build(name + " soft", false, 0.3f)) : null;
                }
            }
        }

        private sealed class CountBoard
        {
            public TextMesh head;
            public TextMesh main;
            public float scale;
            public Renderer bar;
        }

        private sealed class HallBloodPatch
        {
            public Transform tf;
            public Renderer r;
            public float t0;
        }

        private sealed class CorrTube
        {
            public int room;
            public Vector3 at;
            public Vector3 fix;
            public Renderer r;
            public bool fitting;
            public bool burst;
            public bool off;
            public SwingCarGlass glass;
        }

        private struct Fixture
        {
            public Vector3 at;
            public Vector3 dir;
            public string zone;
            public float range;
            public float intensity;
            public float angle;
            public Color colour;
            public bool spot;
            public SwingCarGlass[] glass;
        }

        private enum Look
        {
            Warning,
            Danger,
            Restricted,
            KeepOut,
            Notice,
            Deadly,
            Dark,
            Stencil,
        }

        private enum ReefForm
        {
            Rock,
            Table,
            Staghorn,
            Brain,
            Fan,
            Whip,
            Soft,
            Barrel,
            Tubes,
            Fringe,
            Tree,
        }

        private struct ReefPiece
        {
            public ReefForm form;
            public Vector3 foot;
            public Vector3 grow;
            public float size;
            public float wide;
            public float tall;
            public float yaw;
            public float off;
            public float minW;
            public float alpha;
            public float crust;
            public int seed;
            public int tiers;
            public Color tint;
            public bool tube;
            public bool far;
            public bool closed;
        }

        private struct Rock
        {
            public Vector2 c;
            public float hx;
            public float hz;
            public float top;
        }

        private struct RoomSwapOld
        {
            public Renderer r;
            public Material mat;
            public UnityEngine.Rendering.ShadowCastingMode shadows;
            public bool enabled;
            public bool hid;
        }

        private struct SeaWarm
        {
            public Mesh mesh;
            public Material mat;
            public bool inst;
        }

        private struct SiteFrame
        {
            public bool ok;
            public Vector2 bay;
            public Vector2 sea;
            public Vector2 inland;
            public Vector2 right;
            public float avenue;
            public Vector2 cityCoast;
            public Vector3 origin;
        }

        private struct SndShot
        {
            public string name;
            public string say;
            public Vector3 at;
            public float scale;
            public float near;
            public float cutoff;
            public float due;
        }

        public struct Vent
        {
            public Vector3 at;
            public Vector3 facing;
            public bool floor;
        }

        private struct Zone
        {
            public string name;
            public Vector3 a;
            public Vector3 b;
        }
    }

    public sealed class SwingDamCoreLive : MonoBehaviour
    {
        /// <summary>
        /// Camera radius around JewelCentre inside which the effect runs; Want compares squared
        /// distances, so the real test is against 4900.
        /// </summary>
        private const float Near = 70f;
        private static readonly Color ArcColour = new Color(0.62f, 0.78f, 1f);
        private Transform _root;
        private Light _light;
        private readonly List<LineRenderer> _arcs = new List<LineRenderer>(6);
        private Material _mat;
        private Camera _cam;
        private float _nextStrike;
        /// <summary>
        /// Starting at -9 makes t - _strikeAt far above the 0.08 s strike window, so no strike
        /// flash shows before the first real strike.
        /// </summary>
        private float _strikeAt = -9f;

        /// <summary>
        /// Runs after the first scene loads; the lookup stops a second instance, and
        /// DontDestroyOnLoad keeps this one across later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingDamCoreLive>() != null) return;
            var go = new GameObject("~SwingDamCoreLive");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingDamCoreLive>();
        }

        /// <summary>
        /// Either story flag is enough to start, but the dam must be built and not in a cutscene.
        /// Requiring at least one arc point also protects the Random.Range index and the modulo in
        /// Update from an empty list. Camera.main is cached and looked up again only while the
        /// cache is null.
        /// </summary>
        private bool Want()
        {
            if (!SwingStoryGuide.CoreLive && !SwingStoryApex.ReceiverPowered) return false;
            if (!SwingDam.Built || SwingDam.ArcPoints.Count == 0 || SwingCutscene.Playing) return false;
            if (_cam == null) _cam = Camera.main;
            return _cam != null
                && (_cam.transform.position - SwingDam.JewelCentre).sqrMagnitude < Near * Near;
        }

        /// <summary>
        /// Runs only once, because _root stays set after the first call and is later only
        /// deactivated. If the emissive shader is missing, Sprites/Default is used and its main
        /// colour is set to the plain arc colour. The first strike is scheduled 0.4 s after the
        /// build.
        /// </summary>
        private void Build()
        {
            if (_root != null) return;
            _root = new GameObject("Core live").transform;
            _root.SetParent(transform, false);
            var sh = Shader.Find("Swing/Emissive");
            _mat = new Material(sh != null ? sh : Shader.Find("Sprites/Default")) { name = "CoreLiveArc" };
            // Multiplying by 3.2 pushes the colour above 1 so the emissive arcs read brighter than
            // the light.
            _mat.SetColor("_Color", ArcColour * 3.2f);
            if (sh == null) _mat.color = ArcColour;
            for (int i = 0; i < 6; i++)
            {
                var go = new GameObject("Arc");
                go.transform.SetParent(_root, false);
                var lr = go.AddComponent<LineRenderer>();
                // Fourteen points per arc: the two endpoints stay fixed and the twelve inner
                // points are jittered each frame.
                lr.positionCount = 14;
                lr.useWorldSpace = true;
                lr.widthMultiplier = 0.13f;
                lr.numCornerVertices = 2;
                lr.sharedMaterial = _mat;
                lr.startColor = Color.white;
                lr.endColor = Color.white;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                _arcs.Add(lr);
            }
            var lo = new GameObject("Core live light");
            lo.transform.SetParent(_root, false);
            _light = lo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = ArcColour;
            _light.range = 26f;
            _light.shadows = LightShadows.None;
            _nextStrike = Time.time + 0.4f;
        }

        private void Update()
        {
            // Deactivating rather than destroying keeps the built arcs and light for reuse when
            // the conditions return.
            if (!Want())
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            Build();
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            var nodes = SwingDam.ArcPoints;
            var core = SwingDam.JewelCentre + Vector3.up * 0.3f;
            _light.transform.position = core;
            float t = Time.time;
            // Strikes come at random gaps of 0.6 to 2.2 s, each at a random arc node with a crack
            // sound and 18 sparks.
            if (t >= _nextStrike)
            {
                _strikeAt = t;
                _nextStrike = t + Random.Range(0.6f, 2.2f);
                var at = nodes[Random.Range(0, nodes.Count)];
                SwingSfx.Scene("arc_crack", at, Random.Range(0.7f, 1.1f), 16f, 22000f);
                SwingFire.Sparks(at, 18, 3f);
            }
            // For 0.08 s after a strike, every arc that can show is on, widened to 0.24, and the
            // light jumps to 9.
            bool strike = t - _strikeAt < 0.08f;
            // Arcs beyond the node count never show; with 4 nodes, only arcs 0 to 3 can light.
            int on = Mathf.Min(_arcs.Count, nodes.Count);
            for (int i = 0; i < _arcs.Count; i++)
            {
                var lr = _arcs[i];
                // Outside a strike, each eligible arc flickers independently with a 55% chance per
                // frame.
                bool show = i < on && (strike || Random.value < 0.55f);
                if (lr.enabled != show) lr.enabled = show;
                if (!show) continue;
                // Arcs are spaced three nodes apart, and the whole set steps one node every 1/1.3
                // s. For example, at t = 10 arc 2 with 5 nodes gives (6 + 13) % 5 = 4.
                int p = (i * 3 + Mathf.FloorToInt(t * 1.3f)) % nodes.Count;
                var a = core;
                var b = nodes[p];
                for (int k = 0; k < lr.positionCount; k++)
                {
                    // u runs from 0 to 1 along the straight line, and inner points are pushed up
                    // to 0.7 away from it.
                    float u = k / (float)(lr.positionCount - 1);
                    var pt = Vector3.Lerp(a, b, u);
                    if (k > 0 && k < lr.positionCount - 1) pt += Random.insideUnitSphere * 0.7f;
                    lr.SetPosition(k, pt);
                }
                lr.widthMultiplier = strike ? 0.24f : 0.13f;
            }
            _light.intensity = strike ? 9f : Random.Range(1.2f, 3.4f);
        }

        private void OnDestroy()
        {
            // Only the material needs explicit cleanup, because it was created at runtime; the
            // arcs share it through sharedMaterial.
            if (_mat != null) Destroy(_mat);
        }
    }

    public sealed class SwingDamReader : MonoBehaviour, ISwingInteractable, ISwingInteractLine
    {
        public int door;
        private Renderer _r;

        public bool CanInteract => isActiveAndEnabled && SwingDam.Built && !SwingDriver.Active && !SwingCutscene.Playing;
        public string InteractVerb => "SWIPE THE KEYCARD";
        /// <summary>
        /// The lockdown text takes precedence; otherwise the label offers OPEN while the door's
        /// target state is closed and CLOSE while it is open.
        /// </summary>
        public string InteractLine => SwingDam.ReadersLocked ? "{Y} SWIPE KEYCARD · LOCKED DOWN"
                                    : !SwingDam.DoorTargetOpen(door) ? "{Y} SWIPE KEYCARD · OPEN" : "{Y} SWIPE KEYCARD · CLOSE";
        public float InteractReach => 1.6f;
        public Transform InteractRoot => transform;
        /// <summary>
        /// Pads the renderer's bounds by 0.12 in total (0.06 per side); with no renderer, a 0.25
        /// cube at the transform is used instead.
        /// </summary>
        public Bounds InteractBounds => _r != null
            ? new Bounds(_r.bounds.center, _r.bounds.size + Vector3.one * 0.12f)
            : new Bounds(transform.position, Vector3.one * 0.25f);
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact() => SwingDam.Swipe(door, transform.position);

        /// <summary>
        /// Caches the first renderer found on this object or its children for the bounds;
        /// registration follows enable and disable, so only active readers are offered.
        /// </summary>
        private void Awake() => _r = GetComponentInChildren<Renderer>();
        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }

    // The searchlight's lens: a hard hit from a body other than the player shoots out the lamp
    // at index, at the point of contact.
    public sealed class SwingDamLamp : MonoBehaviour
    {
        public int index;

        private void OnCollisionEnter(Collision c)
        {
            if (c.relativeVelocity.sqrMagnitude < 49f) return; // lens's own settling on the deck, 7 m/s
            // Bodies with no rigidbody, and the player's own body, never break the lamp however
            // fast they hit.
            if (c.rigidbody == null || c.rigidbody.GetComponent<SwingPlayerMotor>() != null) return;
            // Uses the first contact point when one exists, and the lens position otherwise.
            var at = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            SwingDam.ShootOutSearchlight(index, at, -c.relativeVelocity);
        }
    }

    public sealed class SwingDamButton : MonoBehaviour, ISwingInteractable
    {
        /// <summary>
        /// Delegates set by whoever builds the button: a null verb shows the default label, a null
        /// can leaves only the built and driver checks, and press may be null.
        /// </summary>
        public System.Func<string> verb;
        public System.Action press;
        public System.Func<bool> can;
        public bool loose;       // grabbable: reach extends
        private Renderer _r;

        public bool CanInteract => isActiveAndEnabled && SwingDam.Built && !SwingDriver.Active && (can == null || can());
        public string InteractVerb => verb == null ? "PRESS THE BUTTON" : verb();
        /// <summary>
        /// Loose buttons get a reach of 2.6 instead of 1.4.
        /// </summary>
        public float InteractReach => loose ? 2.6f : 1.4f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds => _r != null
            ? new Bounds(_r.bounds.center, _r.bounds.size + Vector3.one * 0.12f)
            : new Bounds(transform.position, Vector3.one * 0.25f);
        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);
        public void Interact()
        {
            // The press sound plays even when no press action is assigned.
            SwingSfx.LiftButton(transform.position);
            press?.Invoke();
        }

        private void Awake() => _r = GetComponentInChildren<Renderer>();
        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);
    }
}
