/*
 * Models a destructible object built from one or more Transform parts, plus static helpers that
 * sort a material into a Stuff kind, give it a toughness and turn a gore level into global shader
 * floats. Mark attaches the component; SetParts, or EnsureParts lazily, runs Build, which links
 * touching parts with a bond strength and seam box. Build then runs Brackets, which marks parts
 * held up only by a nearby wall, and Doors, which finds thin leaves flush with the front face and
 * gives them a vertical hinge line. DoorHit and Update open and tear off those leaves, and the
 * lookup methods find a part by its Transform to count, test or remove its slivers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        internal const float ContainedForce = 1.4f;
        internal const int ContainedFleshPerRound = 10;
        internal const int ContainedBonePerRound = 3;
        internal const int ContainedPerFrame = 24;
        private int _containUsed;
        public Stuff stuff;
        public Transform[] alsoTakes;
        public bool hung;
        public Func<Collider, Vector3, Vector3, float, Collider> Redirect;
        public Action<Transform> PartLeaving;
        public Action<Rigidbody> Welded;
        public bool anatomy;
        private SwingBreakable.Part[] _parts;
        private int _alive;
        private bool _built;
        private bool _gone;
        private bool _welded;
        private Material _material;
        private Renderer _renderer;
        private const float StripWidth = 0.055f;
        private const float SplitShort = 0.05f;
        private const float SplitLong = 0.3f;
        private const int MaxStrips = 12;
        private const int MaxCells = 160;
        private const int HardCap = 220;
        private int _cells;
        private Vector3 _size;
        private const int MaxDebris = 3000;
        private float _swingTo;
        private bool _swinging;
        private List<SwingBreakable> _touching;
        private bool _anchored;
        private bool _graphed;
        private bool _loose;
        private GameObject _carrier;
        private const int CrowdChunks = 64;
        private static int _crowdCount;
        internal static bool BlowRound;
        private const float CarryFrom = 1f;
        private const float CarryReach = 3f;
        private static Vector3 _carry;
        private static Vector3 _carryAt;
        private static bool _carrying;
        private static bool _carryKnown;
        private static Transform _carryBody;
        private static Rigidbody _carryRides;
        private const int RetireBatch = 150;
        private const int KeepNewest = 480;
        private static GameObject[] _keptBuf;
        private static float[] _keptScore;
        private static float[] _keptSort;
        private static int _retired;
        private const float FloorY = -200f;
        private const int FloorChecks = 48;
        private static int _fallenHead;
        private static int _fallenSweep;
        private static SwingDebrisFloor _floor;
        private const float LostDepth = 8f;
        private static Mesh _dentCube;
        private const float DentCell = 0.035f;
        private float _damage;
        private float _rock;
        private const float RockSettle = 1f;
        private float _rockAt;
        private float _stripped;
        private static Material _anyLeaf;
        private static Material _blood;
        private static Material _pool;
        private static int _pools;
        private static Mesh _disc;
        private static ParticleSystem _spray;
        private static ParticleSystem _liquid;
        private static SwingGoreDriver _goreDriver;
        private static Material _paper;
        private static Material _coin;
        private static Material _wadding;
        private float _eaten;
        private const float TipAt = 5.5f;
        private float _lean;
        private float _hookWear;
        private const float HookHolds = 1.5f;
        private const int ShapeCount = 12;
        private static Mesh[] _shapes;
        internal const float DebrisLife = float.PositiveInfinity;

        private static bool Brittle(Stuff s)
        {
            switch (s)
            {
                case Stuff.Stone:
                case Stuff.Screen:
                case Stuff.Flesh:
                case Stuff.Bone:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The setter clamps to 1–10 and pushes two shader globals. Level 1 gives soak 1 and inside
        /// 0, level 2 gives 1.7 and 0, level 3 gives 2.3 and 0, level 4 gives 2.3 and 1, levels 5–6
        /// give 2.3 and 2, and level 7 and above give 2.3 and 3.
        /// </summary>
        public static int GoreStyle
        {
            get { return _goreStyle; }
            set
            {
                _goreStyle = Mathf.Clamp(value, 1, 10);
                Shader.SetGlobalFloat("_SwingGoreSoak", _goreStyle >= 3 ? 2.3f : _goreStyle >= 2 ? 1.7f : 1f);
                Shader.SetGlobalFloat("_SwingGoreInside", _goreStyle >= 7 ? 3f : _goreStyle >= 5 ? 2f : _goreStyle == 4 ? 1f : 0f);
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so the shader globals match the stored level even if
        /// nothing ever sets it. Assigning the field to itself through the setter also clamps it
        /// into 1–10.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void GoreGlobals()
        {
            GoreStyle = _goreStyle;
        }

        private static bool Gore2 { get { return _goreStyle >= 2; } }

        private static bool Gore3 { get { return _goreStyle >= 3; } }

        private static bool LiquidBlood { get { return _goreStyle >= 6; } }

        /// <summary>
        /// True only at exactly level 8, so levels 9 and 10 do not count as contained.
        /// </summary>
        internal static bool Contained { get { return _goreStyle == 8; } }

        /// <summary>
        /// Besides the level, this and NoSlamHitch also need GoreOn to be true.
        /// </summary>
        public static bool KeepsBreaking { get { return _goreStyle >= 9 && GoreOn; } }

        public static bool NoSlamHitch { get { return _goreStyle >= 10 && GoreOn; } }

        public static bool UnderSkin { get { return _goreStyle >= 4; } }

        /// <summary>
        /// Adds 5.5 per unit of volume to a per-kind floor and clamps the sum into [floor, cap]. A
        /// 1×1×1 Wood block gives 1.4 + 5.5 = 6.9, capped to 6. A 0.2×0.5×0.1 Metal bar has volume
        /// 0.01, which gives 3.055. Abs keeps mirrored, negative scales from producing a negative
        /// volume.
        /// </summary>
        public static float Toughness(Vector3 size, Stuff stuff)
        {
            float volume = Mathf.Abs(size.x * size.y * size.z);
            float floor;
            switch (stuff)
            {
                case Stuff.Appliance: floor = 6f; break;
                case Stuff.Metal: floor = 3f; break;
                case Stuff.Stone: floor = 1.2f; break;
                case Stuff.Screen: floor = 1.3f; break;
                case Stuff.Flesh: floor = 1.2f; break;
                case Stuff.Bone: floor = 1.6f; break;
                case Stuff.Soft: floor = 1.6f; break;
                case Stuff.Foliage: floor = 1f; break;
                default: floor = 1.4f; break;
            }
            // Every floor is below its cap (Appliance 6 under 9, Metal 3 under 7, the rest at most
            // 1.6 under 6), so the clamp range is never inverted.
            float cap = stuff == Stuff.Appliance ? 9f : stuff == Stuff.Metal ? 7f : 6f;
            return Mathf.Clamp(floor + volume * 5.5f, floor, cap);
        }

        /// <summary>
        /// The checks run in a fixed order: upholstered wins outright, then a green-dominant _Color
        /// gives Foliage, then anything not clearly metallic is Wood. For example, a colour of
        /// (0.2, 0.5, 0.3) passes 0.5 &gt; 0.25, 0.5 &gt; 0.36 and 0.5 &gt; 0.12, so it is Foliage.
        /// A null material fails both property tests and lands on Wood.
        /// </summary>
        public static Stuff What(Material material, Vector3 size, bool upholstered = false)
        {
            if (upholstered)
            {
                return Stuff.Soft;
            }
            if (material != null && material.HasProperty("_Color"))
            {
                Color color = material.GetColor("_Color");
                if (color.g > color.r * 1.25f && color.g > color.b * 1.2f && color.g > 0.12f)
                {
                    return Stuff.Foliage;
                }
            }
            bool metallic = material != null && material.HasProperty("_Metallic") && material.GetFloat("_Metallic") > 0.45f;
            if (!metallic)
            {
                return Stuff.Wood;
            }
            // Metallic objects count as appliances only when taller than 0.9 and thicker than 0.35
            // on both horizontal axes. Anything thinner stays plain Metal.
            bool bulky = Mathf.Abs(size.y) > 0.9f && Mathf.Min(Mathf.Abs(size.x), Mathf.Abs(size.z)) > 0.35f;
            if (!bulky)
            {
                return Stuff.Metal;
            }
            return Stuff.Appliance;
        }

        /// <summary>
        /// Each call adds a fresh component without looking for an existing one. Toughness is
        /// floored at 0.5, and when no material is passed, the renderer's shared material is used
        /// instead.
        /// </summary>
        public static SwingBreakable Mark(Transform t, Material material, Stuff stuff, float toughness)
        {
            if (t == null)
            {
                return null;
            }
            SwingBreakable breakable = t.gameObject.AddComponent<SwingBreakable>();
            breakable.stuff = stuff;
            breakable.toughness = Mathf.Max(0.5f, toughness);
            breakable._material = material;
            breakable._renderer = t.GetComponent<Renderer>();
            if (breakable._material == null && breakable._renderer != null)
            {
                breakable._material = breakable._renderer.sharedMaterial;
            }
            // A part tagged Wood whose material is metallic is promoted to Appliance here when its
            // world scale exceeds 0.35 × 0.5 × 0.25. These limits differ from those in What. The
            // toughness is raised to at least 6 to match the Appliance floor.
            if (breakable.stuff == Stuff.Wood && breakable._material != null && breakable._material.HasProperty("_Metallic") && breakable._material.GetFloat("_Metallic") > 0.45f)
            {
                Vector3 scale = t.lossyScale;
                if (Mathf.Abs(scale.x) > 0.35f && Mathf.Abs(scale.y) > 0.5f && Mathf.Abs(scale.z) > 0.25f)
                {
                    breakable.stuff = Stuff.Appliance;
                    breakable.toughness = Mathf.Max(breakable.toughness, 6f);
                }
            }
            return breakable;
        }

        /// <summary>
        /// A null or empty list leaves the component unbuilt, so a later EnsureParts falls back to
        /// a single part made from its own transform.
        /// </summary>
        public void SetParts(List<Transform> parts)
        {
            if (parts != null && parts.Count > 0)
            {
                Build(parts);
            }
        }

        private void EnsureParts()
        {
            if (!_built)
            {
                List<Transform> own = new List<Transform>();
                own.Add(transform);
                Build(own);
            }
        }

        /// <summary>
        /// Null entries are skipped. A part with no collider gets a unit BoxCollider, whose local
        /// size of one matches the transform's own scale. Every part other than the root gets a
        /// SwingBreakablePart that points back here, and the root is skipped because it already
        /// carries this component.
        /// </summary>
        private void Build(List<Transform> list)
        {
            List<Part> parts = new List<Part>(list.Count);
            foreach (Transform t in list)
            {
                if (t == null)
                {
                    continue;
                }
                Collider col = t.GetComponent<Collider>();
                if (col == null)
                {
                    BoxCollider box = t.gameObject.AddComponent<BoxCollider>();
                    box.size = Vector3.one;
                    col = box;
                }
                if (t != transform && t.GetComponent<SwingBreakablePart>() == null)
                {
                    t.gameObject.AddComponent<SwingBreakablePart>().owner = this;
                }
                parts.Add(new Part { t = t, r = t.GetComponent<Renderer>(), col = col });
            }
            // If every entry was null, this returns before _built is set, so _parts keeps whatever
            // it held before.
            if (parts.Count == 0)
            {
                return;
            }
            // Each unordered pair is tested once. Growing the first box by 0.03 (0.015 per side)
            // lets parts with a small gap between them still count as touching.
            for (int i = 0; i < parts.Count; i++)
            {
                for (int j = i + 1; j < parts.Count; j++)
                {
                    Bounds first = BoundsOf(parts[i]);
                    Bounds second = BoundsOf(parts[j]);
                    first.Expand(0.03f);
                    if (!first.Intersects(second))
                    {
                        continue;
                    }
                    // The seam is the overlap of the grown first box with the second. Its largest
                    // face sets the bond: a 0.1 × 0.1 face gives 1.3 + 0.01 × 90 = 2.2, a 0.05
                    // face area reaches 5.8 and is capped at 4.5, and the result is then scaled by
                    // glue.
                    Bounds seam = default(Bounds);
                    seam.SetMinMax(Vector3.Max(first.min, second.min), Vector3.Min(first.max, second.max));
                    Vector3 size = seam.size;
                    float area = Mathf.Max(size.x * size.y, Mathf.Max(size.y * size.z, size.x * size.z));
                    float bond = Mathf.Clamp(1.3f + area * 90f, 1.3f, 4.5f) * glue;
                    // The seam grows by 0.02 only after the area is taken, so the stored region is
                    // a little larger without changing the bond.
                    seam.Expand(0.02f);
                    // Both parts record the same neighbour, bond and seam at matching positions,
                    // so each part's touching, bond and seam lists stay parallel.
                    parts[i].touching.Add(j);
                    parts[i].bond.Add(bond);
                    parts[i].seam.Add(seam);
                    parts[j].touching.Add(i);
                    parts[j].bond.Add(bond);
                    parts[j].seam.Add(seam);
                }
            }
            // _alive starts at the full part count. Brackets and Doors must run after _parts is
            // assigned, because both read it.
            _parts = parts.ToArray();
            _alive = _parts.Length;
            _built = true;
            Brackets();
            Doors();
        }

        private void Brackets()
        {
            // Transforms are synced so that the overlap queries below see the current poses of
            // freshly built parts.
            Physics.SyncTransforms();
            for (int i = 0; i < _parts.Length; i++)
            {
                Part part = _parts[i];
                if (part.t == null)
                {
                    continue;
                }
                Bounds own = BoundsOf(part);
                if (Grounded(part))
                {
                    continue;
                }
                // The probe grows 0.025 outward on each horizontal side and shrinks in height by
                // at most 0.02 (or by half the part's half-height when that is less). Surfaces
                // that only touch the part's top or bottom then fall outside it.
                Bounds probe = own;
                probe.Expand(new Vector3(0.05f, -Mathf.Min(0.02f, own.extents.y * 0.5f), 0.05f));
                foreach (Collider hit in Physics.OverlapBox(probe.center, probe.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                {
                    // Only outside geometry counts as a wall: the object itself, its children,
                    // other breakables, debris and props are ignored, and so is anything shorter
                    // than 0.5.
                    if (hit == null || hit.transform == transform || hit.transform.IsChildOf(transform)
                        || hit.GetComponentInParent<SwingBreakable>() != null
                        || hit.GetComponentInParent<SwingDebris>() != null
                        || hit.GetComponent<SwingProp>() != null)
                    {
                        continue;
                    }
                    Bounds wall = hit.bounds;
                    if (wall.size.y < 0.5f)
                    {
                        continue;
                    }
                    Bounds overlap = default(Bounds);
                    overlap.SetMinMax(Vector3.Max(probe.min, wall.min), Vector3.Min(probe.max, wall.max));
                    if (overlap.size.x <= 0f || overlap.size.y <= 0f || overlap.size.z <= 0f)
                    {
                        continue;
                    }
                    // An overlap longer in x than in z means the wall runs along x and the part
                    // meets it across z (axis 2), and the reverse otherwise. side is +1 when the
                    // wall lies on the positive side of the part's centre.
                    bool alongX = overlap.size.x >= overlap.size.z;
                    int axis = alongX ? 2 : 0;
                    float side = overlap.center[axis] > own.center[axis] ? 1f : -1f;
                    bool propped = false;
                    // A touching part counts as a prop when its centre lies below this part's
                    // bottom (plus 0.02) and not well away from the wall side. With this part
                    // centred at z = 0, half-width 0.5 and the wall at +z, a neighbour at z =
                    // −0.03 scores −0.06 > −0.1 and props it. One at z = −0.2 scores −0.4 and does
                    // not.
                    foreach (int n in part.touching)
                    {
                        Bounds other = BoundsOf(_parts[n]);
                        if (other.center.y >= own.min.y + 0.02f)
                        {
                            continue;
                        }
                        if ((other.center[axis] - own.center[axis]) / Mathf.Max(0.02f, own.extents[axis]) * side > -0.1f)
                        {
                            propped = true;
                            break;
                        }
                    }
                    if (propped)
                    {
                        continue;
                    }
                    // The wall seam is a strip 0.09 deep inside the part against the wall face. It
                    // spans the part's height plus 0.02 at each end and the overlap's length along
                    // the wall. Min and Max reorder the corners in case the clipped values
                    // crossed.
                    Vector3 min = overlap.min;
                    Vector3 max = overlap.max;
                    if (alongX)
                    {
                        if (overlap.center.z > own.center.z)
                        {
                            min.z = own.max.z - 0.09f;
                        }
                        else
                        {
                            max.z = own.min.z + 0.09f;
                        }
                    }
                    else if (overlap.center.x > own.center.x)
                    {
                        min.x = own.max.x - 0.09f;
                    }
                    else
                    {
                        max.x = own.min.x + 0.09f;
                    }
                    min.y = own.min.y - 0.02f;
                    max.y = own.max.y + 0.02f;
                    part.wallSeam = default(Bounds);
                    part.wallSeam.SetMinMax(Vector3.Min(min, max), Vector3.Max(min, max));
                    part.bracketed = true;
                    // Only the first qualifying wall is used, so a part gets at most one bracket.
                    break;
                }
            }
        }

        private void Doors()
        {
            // Only pieces with at least four parts, at least 0.75 tall and at least 0.25 across
            // both horizontal axes are checked for doors.
            if (_parts.Length < 4)
            {
                return;
            }
            Bounds whole = PieceBounds();
            if (whole.size.y < 0.75f || Mathf.Min(whole.size.x, whole.size.z) < 0.25f)
            {
                return;
            }
            int wallAxis = -1;
            float wallSide = 0f;
            // Stepping axis by 2 tests only x and then z, on the negative side before the
            // positive. Each probe is a 0.1-thick slab 0.06 beyond that face, covering 90% of the
            // other two dimensions, and the first outside wall found decides the back of the
            // piece.
            for (int axis = 0; axis < 3 && wallAxis < 0; axis += 2)
            {
                for (int side = -1; side <= 1 && wallAxis < 0; side += 2)
                {
                    Vector3 center = whole.center;
                    Vector3 half = whole.extents * 0.9f;
                    center[axis] = side > 0 ? whole.max[axis] + 0.06f : whole.min[axis] - 0.06f;
                    half[axis] = 0.05f;
                    foreach (Collider hit in Physics.OverlapBox(center, half, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                    {
                        if (hit == null || hit.transform == transform || hit.transform.IsChildOf(transform)
                            || hit.GetComponentInParent<SwingBreakable>() != null
                            || hit.GetComponentInParent<SwingDebris>() != null
                            || hit.GetComponent<SwingProp>() != null)
                        {
                            continue;
                        }
                        if (hit.bounds.size.y < 0.5f)
                        {
                            continue;
                        }
                        wallAxis = axis;
                        wallSide = side;
                        break;
                    }
                }
            }
            if (wallAxis < 0)
            {
                return;
            }
            // across is the other horizontal axis. face is the side opposite the wall, that is the
            // front, and outward points away from the wall.
            int across = wallAxis == 0 ? 2 : 0;
            float face = wallSide > 0f ? whole.min[wallAxis] : whole.max[wallAxis];
            Vector3 outward = Vector3.zero;
            outward[wallAxis] = -wallSide;
            List<int> leaves = new List<int>(2);
            for (int i = 0; i < _parts.Length; i++)
            {
                Part part = _parts[i];
                if (part.t == null)
                {
                    continue;
                }
                Bounds bounds = BoundsOf(part);
                Vector3 size = bounds.size;
                // A leaf must be no thicker than 0.06 along the wall axis, thinner than 20% of its
                // height and width, and at least 35% of the piece's height. For a piece 1.8 tall,
                // a leaf 0.02 thick, 0.5 wide and 1.7 tall passes every test. It must also sit
                // within 0.05 of the front face.
                if (size[wallAxis] > 0.06f || size[wallAxis] > size.y * 0.2f || size[wallAxis] > size[across] * 0.2f || size.y < whole.size.y * 0.35f)
                {
                    continue;
                }
                if (Mathf.Abs((wallSide > 0f ? bounds.min[wallAxis] : bounds.max[wallAxis]) - face) > 0.05f)
                {
                    continue;
                }
                leaves.Add(i);
            }
            // Zero leaves or more than three leaves means no doors at all.
            if (leaves.Count == 0 || leaves.Count > 3)
            {
                return;
            }
            foreach (int index in leaves)
            {
                Part leaf = _parts[index];
                Bounds bounds = BoundsOf(leaf);
                // A lone leaf hinges on whichever side of the piece its centre falls. With two or
                // three leaves, each hinges on the outer edge it sits closer to. The hinge is a
                // vertical line at that edge, running from the leaf's bottom to its top through
                // the leaf's middle depth.
                bool hingeLow = leaves.Count == 1
                    ? bounds.center[across] <= whole.center[across]
                    : Mathf.Abs(bounds.min[across] - whole.min[across]) < Mathf.Abs(bounds.max[across] - whole.max[across]);
                Vector3 bottom = bounds.center;
                Vector3 top = bounds.center;
                bottom[across] = hingeLow ? bounds.min[across] : bounds.max[across];
                top[across] = bottom[across];
                bottom.y = bounds.min.y;
                top.y = bounds.max.y;
                bottom[wallAxis] = bounds.center[wallAxis];
                top[wallAxis] = bounds.center[wallAxis];
                leaf.door = true;
                leaf.hingeA = bottom;
                leaf.hingeB = top;
                leaf.doorOut = outward;
                // The first touching neighbour narrower than 0.08 across and within 0.08 of the
                // hinge line is recorded as the part the door hangs on.
                foreach (int n in leaf.touching)
                {
                    Bounds other = BoundsOf(_parts[n]);
                    if (other.size[across] < 0.08f && Mathf.Abs(other.center[across] - bottom[across]) < 0.08f)
                    {
                        leaf.hingeOn = n;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The first hit only frees the leaf with Sever and raises the shared target angle to 82–96
        /// degrees. The target never drops, because of the Max. That hit adds no wear.
        /// </summary>
        private void DoorHit(int index, Vector3 at, Vector3 d, float force)
        {
            Part part = _parts[index];
            if (!part.hinged)
            {
                part.hinged = true;
                Sever(index);
                part.swing = 0f;
                _swingTo = Mathf.Max(_swingTo, 82f + Random.Range(0f, 14f));
                _swinging = true;
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Wood, 0.8f);
                return;
            }
            // Later hits add their force to wear. The leaf tears off once the total reaches 1.2 or
            // a single hit reaches 1.4. With repeated hits of 0.5, the second, third and fourth
            // hits bring wear to 0.5, 1.0 and 1.5, and the fourth one tears it off.
            part.wear += force;
            if (part.wear < 1.2f && force < 1.4f)
            {
                return;
            }
            // Launch speed is outward × (0.6 + 0.3 × force clamped to 0.5–3), plus 30% of the hit
            // direction and a small upward push. Spin combines a random turn about the horizontal
            // axis along the face with a random yaw.
            Vector3 velocity = part.doorOut * (0.6f + Mathf.Clamp(force, 0.5f, 3f) * 0.3f) + d * 0.3f + Vector3.up * 0.2f;
            List<int> one = new List<int>();
            one.Add(index);
            WeldParts(one, velocity, Vector3.Cross(Vector3.up, part.doorOut) * Random.Range(-2f, 2f) + Vector3.up * Random.Range(-3f, 3f));
            Sound(at, true);
        }

        /// <summary>
        /// Runs only while a door is opening. Each hinged, living leaf turns toward the shared
        /// target at up to 420 degrees per second about the vertical line through hingeA. At 60 fps
        /// that is 7 degrees per frame, so about 13 frames reach 90 degrees.
        /// </summary>
        private void Update()
        {
            if (!_swinging)
            {
                return;
            }
            bool moved = false;
            if (_parts != null)
            {
                for (int i = 0; i < _parts.Length; i++)
                {
                    Part part = _parts[i];
                    if (!part.alive || !part.hinged || part.t == null || part.swing >= _swingTo)
                    {
                        continue;
                    }
                    float step = Mathf.Min(_swingTo - part.swing, 420f * Time.deltaTime);
                    Vector3 arm = BoundsOf(part).center - part.hingeA;
                    // The sign is picked by trying a positive turn on the arm from hinge to
                    // centre. If that moves the centre along doorOut, the leaf turns positively,
                    // otherwise negatively, so it always opens away from the wall.
                    float sign = Vector3.Dot(Quaternion.AngleAxis(step, Vector3.up) * arm - arm, part.doorOut) >= 0f ? 1f : -1f;
                    part.t.RotateAround(part.hingeA, Vector3.up, step * sign);
                    part.swing += step;
                    moved = true;
                }
            }
            // Once no leaf moves in a frame, swinging stops and Update returns at once until
            // DoorHit starts it again.
            if (!moved)
            {
                _swinging = false;
            }
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// A sliced part with an enabled collider uses the collider. Otherwise the renderer is
        /// used, then an enabled collider, and last a box at the transform's position sized by its
        /// absolute world scale.
        /// </summary>
        private static Bounds BoundsOf(Part p)
        {
            if (p.slivers != null && p.col != null && p.col.enabled)
            {
                return p.col.bounds;
            }
            if (p.r != null)
            {
                return p.r.bounds;
            }
            if (p.col != null && p.col.enabled)
            {
                return p.col.bounds;
            }
            return new Bounds(p.t.position, Abs(p.t.lossyScale));
        }

        /// <summary>
        /// Unions the bounds of living parts. min.x &lt;= max.x holds only when at least one part
        /// was added. If none was, the renderer's bounds are used, and failing that a box from the
        /// transform.
        /// </summary>
        private Bounds PieceBounds()
        {
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            if (_parts != null)
            {
                foreach (Part part in _parts)
                {
                    if (part != null && part.alive && part.t != null)
                    {
                        Bounds bounds = BoundsOf(part);
                        min = Vector3.Min(min, bounds.min);
                        max = Vector3.Max(max, bounds.max);
                    }
                }
            }
            if (min.x <= max.x)
            {
                Bounds result = default(Bounds);
                result.SetMinMax(min, max);
                return result;
            }
            Renderer renderer = _renderer != null ? _renderer : GetComponentInChildren<Renderer>();
            if (renderer != null)
            {
                return renderer.bounds;
            }
            return new Bounds(transform.position, Abs(transform.lossyScale));
        }

        /// <summary>
        /// Returns 0 for an unknown or dead part, the living sliver count for a sliced part, and 1
        /// for an intact one.
        /// </summary>
        public int ChunksLeft(Transform part)
        {
            if (_parts == null)
            {
                return 0;
            }
            foreach (Part p in _parts)
            {
                if (p.t != part)
                {
                    continue;
                }
                if (!p.alive)
                {
                    return 0;
                }
                if (p.slivers != null)
                {
                    return p.sliversAlive;
                }
                return 1;
            }
            return 0;
        }

        public bool Uncut(Transform part)
        {
            if (_parts == null)
            {
                return false;
            }
            foreach (Part p in _parts)
            {
                if (p.t == part)
                {
                    return p.alive && p.slivers == null;
                }
            }
            return false;
        }

        /// <summary>
        /// An intact part is first sliced at the hit point, and nothing is taken if Slice returns
        /// false. Then, up to most times, the living sliver nearest to at is removed and launched.
        /// </summary>
        public int TakeNearest(Transform part, Vector3 at, Vector3 dir, float force, int most)
        {
            if (_parts == null)
            {
                return 0;
            }
            foreach (Part p in _parts)
            {
                if (p.t != part || !p.alive)
                {
                    continue;
                }
                if (p.slivers == null && !Slice(p, at))
                {
                    return 0;
                }
                int taken = 0;
                for (; taken < most && p.sliversAlive > 0; taken++)
                {
                    int nearest = -1;
                    float best = float.MaxValue;
                    for (int i = 0; i < p.slivers.Length; i++)
                    {
                        Sliver sliver = p.slivers[i];
                        if (!sliver.alive || sliver.t == null)
                        {
                            continue;
                        }
                        float distance = (sliver.t.position - at).sqrMagnitude;
                        if (distance < best)
                        {
                            best = distance;
                            nearest = i;
                        }
                    }
                    if (nearest < 0)
                    {
                        break;
                    }
                    // The velocity is dir × 1.4, plus an upward 0.5–1.4 and up to 0.5 of random
                    // scatter, all scaled by the force clamped to 0.6–3. A force of 5 therefore
                    // scales by 3.
                    Vector3 velocity = (dir * 1.4f + Vector3.up * Random.Range(0.5f, 1.4f) + Random.insideUnitSphere * 0.5f) * Mathf.Clamp(force, 0.6f, 3f);
                    // Flesh on an anatomy piece goes to GoneWet when SwingFx.Goop accepts it, and
                    // the current carry velocity is added while carrying. Continue still runs the
                    // loop increment, so these slivers count toward taken.
                    if (anatomy && StuffOf(p) == Stuff.Flesh
                        && SwingFx.Goop(p.slivers[nearest].t, velocity + (_carrying ? _carry : Vector3.zero)))
                    {
                        GoneWet(p, nearest);
                        continue;
                    }
                    List<int> one = new List<int>();
                    one.Add(nearest);
                    WeldSlivers(p, one, velocity, Random.insideUnitSphere * 8f);
                }
                return taken;
            }
            return 0;
        }

        /// <summary>
        /// Intact parts are tested by distance to their bounds. Sliced parts are tested by each
        /// living sliver's pivot position, compared in squared units against the squared radius.
        /// </summary>
        public bool HasChunkNear(Transform part, Vector3 at, float radius)
        {
            if (_parts == null)
            {
                return false;
            }
            foreach (Part p in _parts)
            {
                if (p.t != part)
                {
                    continue;
                }
                if (!p.alive)
                {
                    return false;
                }
                if (p.slivers == null)
                {
                    return BoundsOf(p).SqrDistance(at) < radius * radius;
                }
                float reach = radius * radius;
                foreach (Sliver sliver in p.slivers)
                {
                    if (sliver.alive && sliver.t != null && (sliver.t.position - at).sqrMagnitude < reach)
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Dead or fully consumed parts count as cut, and intact ones do not. Otherwise the living
        /// slivers' spans are sorted by start and walked from 0. A gap wider than 0.012, or
        /// coverage ending below 0.985, means the part is cut through.
        /// </summary>
        public bool CutThrough(Transform part)
        {
            if (_parts == null)
            {
                return false;
            }
            foreach (Part p in _parts)
            {
                if (p.t != part)
                {
                    continue;
                }
                if (!p.alive)
                {
                    return true;
                }
                if (p.slivers == null)
                {
                    return false;
                }
                if (p.sliversAlive <= 0)
                {
                    return true;
                }
                List<(float, float)> spans = new List<(float, float)>(p.slivers.Length);
                foreach (Sliver sliver in p.slivers)
                {
                    if (sliver.alive && sliver.t != null)
                    {
                        spans.Add((sliver.from, sliver.to));
                    }
                }
                spans.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                // For example, spans (0, 0.4), (0.41, 0.7) and (0.75, 1) give: 0.41 is within
                // 0.412, so coverage reaches 0.7. Then 0.75 exceeds 0.712, so the result is true.
                float reached = 0f;
                foreach ((float, float) span in spans)
                {
                    if (span.Item1 > reached + 0.012f)
                    {
                        return true;
                    }
                    if (span.Item2 > reached)
                    {
                        reached = span.Item2;
                    }
                }
                return reached < 0.985f;
            }
            return false;
        }

        /// <summary>
        /// Parts are matched by Transform membership in the list. An intact part gets its collider
        /// re-enabled, and a sliced part's living slivers get a unit BoxCollider if they have none,
        /// before all matches are welded into one body.
        /// </summary>
        public Rigidbody Shed(List<Transform> parts, Vector3 velocity, Vector3 spin)
        {
            if (_parts == null || parts == null)
            {
                return null;
            }
            List<int> indices = new List<int>(parts.Count);
            for (int i = 0; i < _parts.Length; i++)
            {
                Part part = _parts[i];
                if (!part.alive || part.t == null || !parts.Contains(part.t))
                {
                    continue;
                }
                if (part.col != null && part.slivers == null)
                {
                    part.col.enabled = true;
                }
                if (part.slivers != null)
                {
                    foreach (Sliver sliver in part.slivers)
                    {
                        if (sliver.alive && sliver.t != null && sliver.t.GetComponent<Collider>() == null)
                        {
                            sliver.t.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                        }
                    }
                }
                indices.Add(i);
            }
            if (indices.Count == 0)
            {
                return null;
            }
            Rigidbody body = WeldParts(indices, velocity, spin);
            // If welding left no living parts and the piece is not already gone, it finishes at
            // the centre of its remaining bounds.
            if (_alive <= 0 && !_gone)
            {
                Finish(PieceBounds().center, Vector3.down, 1f, 0);
            }
            return body;
        }

        /// <summary>
        /// Returns the first living part whose transform is the collider's transform or one of its
        /// ancestors, so an earlier part wins when parts are nested. Returns -1 when nothing
        /// matches.
        /// </summary>
        private int OwnerOf(Collider col)
        {
            if (col == null || _parts == null)
            {
                return -1;
            }
            Transform hit = col.transform;
            for (int i = 0; i < _parts.Length; i++)
            {
                Part part = _parts[i];
                if (!part.alive || part.t == null)
                {
                    continue;
                }
                if (hit == part.t || hit.IsChildOf(part.t))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Distance is measured to each living part's bounds, so a point inside a part scores 0.
        /// Ties keep the earlier index. The caller must have built _parts, and the result is -1
        /// when no part is alive.
        /// </summary>
        private int Nearest(Vector3 at)
        {
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < _parts.Length; i++)
            {
                Part part = _parts[i];
                if (!part.alive || part.t == null)
                {
                    continue;
                }
                float distance = BoundsOf(part).SqrDistance(at);
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Foliage is the lightest at 40 and Stone the heaviest at 1900. Kinds not listed, such as
        /// Wood, get 620.
        /// </summary>
        private static float Density(Stuff s)
        {
            switch (s)
            {
                case Stuff.Appliance: return 220f;
                case Stuff.Metal: return 900f;
                case Stuff.Stone: return 1900f;
                case Stuff.Screen: return 320f;
                case Stuff.Flesh: return 1000f;
                case Stuff.Bone: return 1800f;
                case Stuff.Soft: return 110f;
                case Stuff.Foliage: return 40f;
                default: return 620f;
            }
        }

        /// <summary>
        /// Returns a random horizontal unit direction. The near-zero guard avoids normalizing a
        /// vector that flattened to almost nothing and returns forward instead.
        /// </summary>
        private static Vector3 RandomFlat()
        {
            Vector3 v = Random.insideUnitSphere;
            v.y = 0f;
            if (v.sqrMagnitude < 0.0001f)
            {
                return Vector3.forward;
            }
            return v.normalized;
        }
    }
}
