/*
 * Makes car windows, windscreens and lamps breakable by rounds, blast paths and thrown objects. A
 * pane either shatters at once, or gathers damage and crack webs until its hold is used up and
 * then shatters, with shards and sound, and ends up hidden, crazed or webbed. Panes for a shot are
 * found through a spatial index. Panes riding on a moving body sit in knots, which are spheres in
 * that body's local space, grouped under a Carrier; the rest are filed in 16 m x-z grid columns.
 * Every public sweep first calls Ask, which makes carriers re-read their positions and, once a
 * frame, runs Tend to place new panes, refile moved ones and widen knots. When the index can't be
 * used, because too many panes wait, the segment is very long or sweeps nest too deep, every
 * enabled pane is checked instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// One window or windscreen that a bullet can go through.
    /// </summary>
    public sealed class SwingCarGlass : MonoBehaviour
    {
        /// <summary>
        /// Every enabled pane, added in OnEnable and removed in OnDisable; BreakAlongAll, InReach
        /// and BreakInFront scan it from the end.
        /// </summary>
        static readonly List<SwingCarGlass> _all =
            new List<SwingCarGlass>();
        /// <summary>
        /// Set by Shatter and cleared by Restore. A broken pane can still be on screen, crazed or
        /// webbed, so Intact rather than this flag decides whether a pane can still shatter.
        /// </summary>
        bool _broken;
        /// <summary>
        /// Set by Tag. Whole-cabin glass stays on screen when it breaks, as webs or a crazed
        /// material, instead of being hidden.
        /// </summary>
        bool _wholeCabin;
        /// <summary>
        /// True only while Shatter has turned the renderer off, so Restore re-enables only a
        /// renderer it turned off itself.
        /// </summary>
        bool _hid;
        Renderer _renderer;
        MeshFilter _mesh;
        /// <summary>
        /// The material the renderer had in Awake, put back by Restore after a switch to the crazed
        /// material.
        /// </summary>
        Material _intact;
        // The body that carries the glass, and whichever Car it is, looked up
        // once and kept.
        Transform _carRoot;
        SwingTraffic.Car _car;
        /// <summary>
        /// One translucent material, built the first time a whole-cabin pane with no hold shatters
        /// and shared by all such panes after that.
        /// </summary>
        static Material _crazed;

        /// <summary>
        /// Extra colliders this pane's shards may pass through, added in Throw to the car's own;
        /// disabled, trigger or inactive ones are skipped.
        /// </summary>
        public Collider[] passThrough;
        /// <summary>
        /// A lamp schedules its own mending through SwingFarRepair when it shatters, and
        /// HoldAsTruck leaves its hold untouched.
        /// </summary>
        public bool lamp;
        /// <summary>
        /// How much damage the pane takes before it goes. Zero or less breaks
        /// it on the first hit.
        /// </summary>
        public float holds;
        /// <summary>
        /// Windscreen hold. At 0.4 per rifle round, spread-out hits need seven to reach it (2.4
        /// after six, 2.8 after seven); hits near earlier holes need fewer.
        /// </summary>
        public const float WindscreenHolds = 2.6f;
        /// <summary>
        /// Hold for the other truck panes: three spread-out pellets at 0.34 each make 1.02 and
        /// break the window.
        /// </summary>
        public const float WindowHolds = 1f;

        /// <summary>
        /// Damage summed by Shot since the last ClearWebs and compared with holds.
        /// </summary>
        float _damage;
        /// <summary>
        /// Together with _struckFrame, the last hit, which lets Shot drop the same hit when it is
        /// reported again.
        /// </summary>
        Vector3 _struckAt;
        /// <summary>
        /// Created on first use by Web or LayWeb. _holes holds the strike points checked for extra
        /// damage; _webs holds the crack objects that ClearWebs destroys.
        /// </summary>
        List<Vector3> _holes;
        List<GameObject> _webs;
        /// <summary>
        /// Time of the last crack, used to space out pellet crack sounds.
        /// </summary>
        private float _heardAt = -1f;
        /// <summary>
        /// Starts at -9 so that no first hit is taken for a repeat; ClearWebs sets it back.
        /// </summary>
        private int _struckFrame = -9;
        /// <summary>
        /// A radius around the transform's position that covers the pane's bounds plus half a
        /// metre, worked out once by InReach; -1 until then.
        /// </summary>
        float _reachFrom = -1f;

        /// <summary>
        /// The pane Take last handled and the frame in which it did so, read by JustBehind.
        /// </summary>
        static SwingCarGlass _lastStruck;
        static int _lastStruckFrame = -9;
        /// <summary>
        /// True while BreakAlongPath sweeps its segments over the shared _pathNear list.
        /// </summary>
        static bool _pathing;

        // ---- Spatial index -------------------------------------------------

        const float Column = 16f;
        /// <summary>
        /// FileMargin widens a filed pane's bounds by a metre on each x and z side before its cells
        /// are chosen. Column is the cell width; y plays no part, so each cell is a vertical
        /// column.
        /// </summary>
        const float FileMargin = 1f;
        /// <summary>
        /// How far, in centre or in extents, a filed pane may move from where it was filed before
        /// Tend takes it out of the grid.
        /// </summary>
        const float Drift = 0.1f;
        /// <summary>
        /// A pane joins an existing knot whose centre lies within this many metres of the pane's
        /// bounds centre.
        /// </summary>
        const float KnotReach = 4f;
        /// <summary>
        /// Extra reach added each time a knot is made or widened, so small movements don't force a
        /// widening at every check.
        /// </summary>
        const float Slack = 3f;
        /// <summary>
        /// Segments longer than this, and paths whose half-diagonal is longer, don't use the index.
        /// </summary>
        const float WalkMost = 2000f;
        /// <summary>
        /// With more panes than this still waiting to be placed, Gather gives up and the caller
        /// checks every pane.
        /// </summary>
        const int UnplacedMost = 64;
        /// <summary>
        /// The most panes Tend places in one frame.
        /// </summary>
        const int PlaceEach = 64;
        /// <summary>
        /// Panes each of Tend's round-robin passes checks per frame; Crazing also uses it as its
        /// cap on tries.
        /// </summary>
        const int CheckEach = 16;

        /// <summary>
        /// Order of the latest enable, higher meaning newer; Gather sorts its candidates by it.
        /// </summary>
        int _seq;
        /// <summary>
        /// True while the pane sits in _unplaced, so it is never queued twice.
        /// </summary>
        bool _waiting;
        // 0 = not placed, 1 = filed in the world grid, 2 = carried by a body.
        byte _at;
        /// <summary>
        /// Set once a filed pane has moved; from then on Place makes the pane its own carrier, so
        /// it follows its own transform instead of being refiled.
        /// </summary>
        bool _wanders;
        /// <summary>
        /// The root Tag was run on, recorded only when the renderer sits below that root. Place and
        /// Face prefer it as the body the pane belongs to.
        /// </summary>
        Transform _taggedOn;
        /// <summary>
        /// The bounds as filed. Unplace uses these rather than the current bounds, so it clears
        /// exactly the cells File filled.
        /// </summary>
        Bounds _filed;
        Knot _knot;
        /// <summary>
        /// The last Gather stamp this pane received, so a pane filed in several cells is added only
        /// once per gather.
        /// </summary>
        int _stamp;

        /// <summary>
        /// Number of live entries at the front of _carriersNow.
        /// </summary>
        static int _carrierN;
        static int _seqNext;
        static int _stampNext;
        /// <summary>
        /// How many Sweeps are running inside each other; each level uses its own list from
        /// _nearBy.
        /// </summary>
        static int _depth;
        /// <summary>
        /// Round-robin cursors into _filedAll and _carried for Tend's two checks.
        /// </summary>
        static int _driftAt;
        static int _reachAt;
        /// <summary>
        /// Increased by every Ask. A Carrier whose asked value equals it has already read its
        /// position for the current query.
        /// </summary>
        static int _asked;
        /// <summary>
        /// The frame Tend last ran in; it starts at -1 so the first Ask always runs Tend.
        /// </summary>
        static int _tended = -1;

        /// <summary>
        /// Scratch buffers, emptied after each use, so hot paths don't allocate.
        /// </summary>
        static readonly List<Transform> _under = new List<Transform>(256);
        static readonly List<Collider> _own = new List<Collider>(4);
        static readonly List<Collider> _found = new List<Collider>(4);
        static readonly List<Carrier> _pathNear = new List<Carrier>(16);
        /// <summary>
        /// Panes waiting to be placed. Gather adds all of them to every candidate list, since
        /// neither the grid nor any knot holds them.
        /// </summary>
        static readonly List<SwingCarGlass> _unplaced = new List<SwingCarGlass>(256);
        /// <summary>
        /// Grid cells keyed by Key(x, z), each listing the panes filed in it; a pane spanning
        /// several cells is listed in each.
        /// </summary>
        static readonly Dictionary<long, List<SwingCarGlass>> _grid =
            new Dictionary<long, List<SwingCarGlass>>(1024);
        /// <summary>
        /// All panes filed in the grid, walked by Tend's drift check.
        /// </summary>
        static readonly List<SwingCarGlass> _filedAll = new List<SwingCarGlass>(1024);
        /// <summary>
        /// Carriers keyed by the instance ID of their transform.
        /// </summary>
        static readonly Dictionary<int, Carrier> _carriers = new Dictionary<int, Carrier>(256);
        /// <summary>
        /// Dense array of active carriers, doubled in size by Enlist and compacted by a swap in
        /// Discharge; the entry at index i has at == i.
        /// </summary>
        static Carrier[] _carriersNow = new Carrier[256];
        /// <summary>
        /// All panes held by a knot, walked by Tend's reach check.
        /// </summary>
        static readonly List<SwingCarGlass> _carried = new List<SwingCarGlass>(1024);
        /// <summary>
        /// Per-frame cache from a transform's instance ID to its carrier, or null, filled by
        /// CarriedBy and cleared at the start of Tend.
        /// </summary>
        static readonly Dictionary<int, Transform> _carrierAbove = new Dictionary<int, Transform>(1024);
        static readonly List<Transform> _climb = new List<Transform>(16);
        /// <summary>
        /// Four candidate lists, one for each level of nested sweeps.
        /// </summary>
        static readonly List<SwingCarGlass>[] _nearBy = new List<SwingCarGlass>[4];
        /// <summary>
        /// Vertex and index arrays, read once per mesh and kept until Forget removes them.
        /// </summary>
        static readonly Dictionary<Mesh, (Vector3[], int[])> _tris =
            new Dictionary<Mesh, (Vector3[], int[])>();

        /// <summary>
        /// A moving body that carries panes. Its reach is a radius around the body's origin that
        /// holds every one of its knot spheres.
        /// </summary>
        sealed class Carrier
        {
            public Transform t;
            public int id;
            public int at;
            public Vector3 pos;
            /// <summary>
            /// Read fills m only while the carrier has more than one knot; with a single knot,
            /// Gather takes that knot's panes without placing the knot in the world.
            /// </summary>
            public Matrix4x4 m;
            /// <summary>
            /// The knot when the carrier has exactly one, else null.
            /// </summary>
            public Knot only;
            public float reach;
            /// <summary>
            /// The _asked value for which pos and m were last read; -1 forces a first read.
            /// </summary>
            public int asked = -1;
            public readonly List<Knot> knots = new List<Knot>(2);
        }

        /// <summary>
        /// A sphere fixed in the carrier's local space holding nearby panes. local is its centre
        /// and reach its radius; fromOrigin is reach plus the centre's distance from the carrier's
        /// origin.
        /// </summary>
        sealed class Knot
        {
            public Carrier c;
            public Vector3 local;
            public float reach;
            public float fromOrigin;
            public readonly List<SwingCarGlass> panes = new List<SwingCarGlass>(8);
        }

        void OnEnable()
        {
            // Each enable gets a fresh, higher number, so a pane that is turned back on counts as
            // the newest.
            _seq = ++_seqNext;
            _all.Add(this);
            // Queues the pane for Tend to place; _waiting keeps it from being added twice.
            if (!_waiting)
            {
                _waiting = true;
                _unplaced.Add(this);
            }
        }

        void OnDisable()
        {
            _all.Remove(this);
            if (_waiting)
            {
                _waiting = false;
                _unplaced.Remove(this);
            }
            // Takes the pane out of the grid or its knot, so disabled panes are never gathered.
            Unplace();
        }

        void Awake()
        {
            // Cached once. A pane on an object with no renderer stays inert: Place skips it,
            // sweeps skip it and Intact is false.
            _renderer = GetComponent<Renderer>();
            _mesh = GetComponent<MeshFilter>();
            if (_renderer) _intact = _renderer.sharedMaterial;
        }

        public bool Broken => _broken;

        /// <summary>
        /// True only when the pane is not broken, its renderer is enabled and its object is active;
        /// Shatter requires this.
        /// </summary>
        public bool Intact => !_broken
            && _renderer != null && _renderer.enabled
            && gameObject.activeInHierarchy;

        // ---- Tagging ---------------------------------------------------------

        public static readonly string[] TruckGlassNames =
        {
            "Windscreen", "DoorGlass", "DoorWindow", "TruckGlass",
            "Engine glass", "Side window", "Door window", "door window",
        };

        public void Mend() => Restore();

        /// <summary>
        /// Tag one renderer as glass. Idempotent: a piece that's already
        /// tagged is left alone, so the sweep can run over a whole
        /// prefab a second time without doubling the components up.
        /// </summary>
        public static void Tag(Transform root, bool wholeCabin, params string[] names)
        {
            // Inactive children are included. Names match by case-sensitive substring, so "Side
            // window" doesn't match a renderer named "side window".
            if (root == null) return;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                string n = renderers[i].transform.name;
                bool want = false;
                foreach (string w in names) if (n.Contains(w)) { want = true; break; }
                if (!want) continue;
                // A renderer that already carries the component is left alone; this is what makes
                // a second pass over the same prefab harmless.
                if (renderers[i].GetComponent<SwingCarGlass>() != null) continue;
                var g = renderers[i].gameObject.AddComponent<SwingCarGlass>();
                g._wholeCabin = wholeCabin;
                // _taggedOn records the root only for renderers below it.
                if (renderers[i].transform != root) g._taggedOn = root;
            }
        }

        /// <summary>
        /// Give the truck's glass its hold: the windscreen (or the engine
        /// glass sitting straight under the root) takes WindscreenHolds,
        /// every other truck pane WindowHolds.
        /// </summary>
        public static void HoldAsTruck(Transform root,
            System.Collections.Generic.List<SwingCarGlass> into = null)
        {
            if (root == null) return;
            // into is cleared first and ends up holding only the panes given a hold here.
            if (into != null) into.Clear();
            var gs = root.GetComponentsInChildren<SwingCarGlass>(true);
            for (int c = 0; c < gs.Length; c++)
            {
                // Lamps keep whatever hold they already have.
                if (gs[c] == null || gs[c].lamp) continue;
                string n = gs[c].name;
                bool truckGlass = false;
                foreach (string w in TruckGlassNames)
                    if (n.Contains(w)) { truckGlass = true; break; }
                // Panes whose names match no truck glass name keep their hold; if it is zero, they
                // shatter on the first hit.
                if (!truckGlass) continue;
                // An "Engine glass" pane counts as windscreen only when it is a direct child of
                // the root; deeper ones get WindowHolds.
                bool windscreen = n.Contains("Windscreen")
                    || (n.Contains("Engine glass") && gs[c].transform.parent == root);
                gs[c].holds = windscreen ? WindscreenHolds : WindowHolds;
                if (into != null) into.Add(gs[c]);
            }
        }

        public static void RestoreAll(Transform root)
        {
            if (root == null) return;
            // Restore runs on every pane, broken or not, so crack webs and damage on unbroken
            // panes are wiped as well.
            foreach (var g in root.GetComponentsInChildren<SwingCarGlass>(true))
                g.Restore(); // idempotent, harmless on intact panes
        }

        void Restore()
        {
            // Runs before the broken check, so even an unbroken pane loses its webs and its
            // built-up damage.
            ClearWebs();
            if (!_broken) return;
            _broken = false;
            if (_renderer != null)
            {
                // Only a renderer that Shatter hid is turned back on.
                if (_hid) _renderer.enabled = true;
                if (_intact) _renderer.sharedMaterial = _intact;
            }
            _hid = false;
        }

        /// <returns>true if it actually takes a newly shattered window, so
        /// the caller can fall back to the generic break for the rest.</returns>
        public bool Shatter(Vector3 at, Vector3 dir, bool pieces = true)
        {
            // A pane that is already broken, hidden or inactive returns false, so the caller can
            // use its own break instead.
            if (!Intact) return false;
            _broken = true;
            // SwingReplay is told about the transform and materials both before and after the
            // change in look.
            SwingReplay.Touch(transform);
            SwingReplay.NoteMaterials(_renderer, true);
            var b = _renderer.bounds;

            // A lamp is mended again later.
            if (lamp)
            {
                // The callback checks me against Unity's null, so a lamp destroyed before the
                // repair runs is skipped.
                SwingCarGlass me = this;
                SwingFarRepair.Later(this, 0, b.center, () =>
                {
                    if (me != null) me.Restore();
                }, transform);
            }

            var car = CarRoot();

            if (pieces)
            {
                // With pieces false there are no shards, effects or spark; only the look changes.
                Throw(b, at, dir, car);
                SwingFx.Glass(b, at, dir);
            }

            // There are three outcomes. Whole-cabin glass with a hold gets crazing webs and keeps
            // its material. Whole-cabin glass with no hold switches to the shared crazed material.
            // Any other pane is hidden.
            if (_wholeCabin && holds > 0f)
            {
                // Crazing lays a web at the strike point plus up to 3 more, or 1 more when pieces
                // is false.
                Crazing(at, dir, pieces ? 3 : 1);
            }
            else if (_wholeCabin)
            {
                if (_crazed == null)
                {
                    // Built from the Standard shader with alpha blending, no depth writes and the
                    // transparent queue, tinted pale and partly see-through.
                    _crazed = new Material(Shader.Find("Standard")) { name = "CarGlassCrazed" };
                    _crazed.color = new Color(0.86f, 0.90f, 0.92f, 0.72f);
                    _crazed.SetFloat("_Mode", 2f);
                    _crazed.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                    _crazed.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                    _crazed.SetInt("_ZWrite", 0);
                    _crazed.EnableKeyword("_ALPHABLEND_ON");
                    _crazed.renderQueue = (int)RenderQueue.Transparent;
                    _crazed.SetFloat("_Glossiness", 0.25f);
                }
                _renderer.sharedMaterial = _crazed;
            }
            else
            {
                _renderer.enabled = false;
                _hid = true;
                // Blood splats lying over the now hidden pane go, along with any webs.
                WipeSplats(car, b);
                ClearWebs();
            }

            SwingReplay.NoteMaterials(_renderer, false);
            SwingReplay.Touch(transform);
            if (pieces && SwingBulletMark.Instance != null)
                SwingBulletMark.Instance.SpawnSpark(at, -dir);
            return true;
        }

        // ---- Taking a round --------------------------------------------------

        /// <summary>
        /// A round hits the pane: it cracks until the damage reaches
        /// <see cref="holds"/>, then it shatters.
        /// </summary>
        public bool Shot(Vector3 at, Vector3 dir, SwingGlassCracks.Round round)
        {
            // A pane with no hold shatters outright, skipping damage counting and the repeat
            // check.
            if (holds <= 0f) return Shatter(at, dir, true);
            // After this check, a second report in the same or the next frame within 12 cm of the
            // last hit (0.0144 is 0.12 squared) is dropped.
            if (!Intact) return false;
            // The same hit reported twice in a row is taken once.
            if (Time.frameCount - _struckFrame <= 1
                && (at - _struckAt).sqrMagnitude < 0.0144f)
                return false;
            _struckFrame = Time.frameCount;
            _struckAt = at;

            float damage;
            switch (round)
            {
                // Damage per round: pellet 0.34, rifle 0.4, sniper 0.5, any other 0.55.
                case SwingGlassCracks.Round.Pellet: damage = 0.34f; break;
                case SwingGlassCracks.Round.Rifle: damage = 0.4f; break;
                case SwingGlassCracks.Round.Sniper: damage = 0.5f; break;
                default: damage = 0.55f; break;
            }
            // A hit close to an earlier hole weakens the glass more.
            if (_holes != null)
            {
                foreach (var h in _holes)
                {
                    // 0.0625 is 0.25 squared: a hit within 25 cm of any earlier hole does 1.5
                    // times the damage, applied once however many holes are near. For example,
                    // with a hold of 1, two pellets 10 cm apart make 0.34 + 0.51 = 0.85, and a
                    // third near pellet (1.36) breaks the pane.
                    if ((h - at).sqrMagnitude < 0.0625f)
                    {
                        damage *= 1.5f;
                        break;
                    }
                }
            }
            _damage += damage;
            if (_damage >= holds)
            {
                // The shatter sound plays only if Shatter actually took the pane.
                bool shattered = Shatter(at, dir, true);
                if (shattered) SwingSfx.WindowShatter(at);
                return shattered;
            }
            // Below the hold the pane cracks. A hit whose surface Face can't find adds neither a
            // web nor a hole.
            Web(at, dir, round);
            // Non-pellet cracks always sound. _heardAt moves on every crack, so after a first
            // pellet sound, pellets spaced less than 0.08 s apart stay silent until a gap of more
            // than 0.08 s.
            if (round != SwingGlassCracks.Round.Pellet || Time.time - _heardAt > 0.08f)
                SwingSfx.GlassCrack(at, round == SwingGlassCracks.Round.Pellet ? 0.7f : 1f);
            _heardAt = Time.time;
            return false;
        }

        void Web(Vector3 at, Vector3 dir, SwingGlassCracks.Round round)
        {
            // Face supplies the surface point and the outward normal; without them nothing is
            // recorded.
            if (_renderer == null || !Face(at, dir, out var on, out var n)) return;
            if (_holes == null)
            {
                _holes = new List<Vector3>(8);
                _webs = new List<GameObject>(8);
            }
            // The hole is recorded at the raw strike point, not at the surface point.
            _holes.Add(at);
            LayWeb(on, n, round);
        }

        void LayWeb(Vector3 on, Vector3 n, SwingGlassCracks.Round round)
        {
            // The lists are created here too, because Crazing calls LayWeb without going through
            // Web.
            if (_webs == null)
            {
                _holes = new List<Vector3>(8);
                _webs = new List<GameObject>(8);
            }
            var b = _renderer.bounds;
            // The signed distance from the bounds centre to the struck surface along n, plus 4 mm,
            // so the web sits just off the glass on its outer side.
            float offset = Vector3.Dot(on - b.center, n) + 0.004f;
            // The web is parented to the pane's parent and given the pane's bounds moved onto the
            // struck plane.
            var web = SwingGlassCracks.Hole(transform.parent,
                new Bounds(b.center + n * offset, b.size), n, on + n * 0.004f, round);
            if (web == null) return;
            _webs.Add(web);
            // One SwingCarGlassWebs per pane, handed each web's renderer, its normal in the pane's
            // local frame and its offset.
            var webs = GetComponent<SwingCarGlassWebs>();
            if (webs == null) webs = gameObject.AddComponent<SwingCarGlassWebs>();
            webs.Add(web.GetComponent<Renderer>(), transform.InverseTransformDirection(n), offset);
        }

        /// <summary>A web where the round struck, and a few more about the pane.</summary>
        void Crazing(Vector3 at, Vector3 dir, int more)
        {
            if (_renderer == null) return;
            // When Face misses, the strike point and the reversed ray direction serve as surface
            // point and normal.
            if (!Face(at, dir, out var on, out var n))
            {
                on = at;
                n = -dir;
            }
            // The strike point gets the largest web.
            LayWeb(on, n, SwingGlassCracks.Round.Sniper);
            var b = _renderer.bounds;
            // At most 16 random tries to lay `more` webs, so unlucky tries can leave fewer.
            for (int laid = 0, tries = 0; tries < CheckEach && laid < more; tries++)
            {
                var p = new Vector3(
                    UnityEngine.Random.Range(b.min.x, b.max.x),
                    UnityEngine.Random.Range(b.min.y, b.max.y),
                    UnityEngine.Random.Range(b.min.z, b.max.z));
                // Takes a random point in the bounds and flattens it onto the strike plane.
                p -= n * Vector3.Dot(p - on, n);
                // 0.0324 is 0.18 squared: points within 18 cm of the strike are dropped.
                if ((p - on).sqrMagnitude < 0.0324f) continue;
                // A 40 cm ray from 20 cm off the plane, back along -n, finds the real surface
                // there, so curved glass gets its web on the glass.
                var from = p + n * 0.2f;
                if (Cross(new Ray(from, -n), 0.4f, out float dist, out var normal))
                {
                    // The first extra web is Sniper-sized; the rest are Rifle-sized.
                    LayWeb(from - n * dist, normal,
                        laid == 0 ? SwingGlassCracks.Round.Sniper : SwingGlassCracks.Round.Rifle);
                    laid++;
                }
            }
        }

        void ClearWebs()
        {
            // Resets the damage and the repeat-hit guard, empties the holes, and passes each web
            // to SwingReplay.Ghost before destroying it.
            _damage = 0f;
            _struckFrame = -9;
            if (_holes != null) _holes.Clear();
            if (_webs == null || _webs.Count == 0) return;
            foreach (var w in _webs)
            {
                if (w != null)
                {
                    SwingReplay.Ghost(w);
                    Destroy(w);
                }
            }
            _webs.Clear();
        }

        /// <summary>
        /// The point on the pane's surface the round struck and the face's
        /// normal, turned to face out of the car.
        /// </summary>
        bool Face(Vector3 at, Vector3 dir, out Vector3 on, out Vector3 n)
        {
            on = at;
            n = -dir;
            // The cast starts 25 cm before the strike and runs 50 cm, so the surface is found
            // whichever side of it the strike point lies on.
            Vector3 from = at - dir * 0.25f;
            if (!Cross(new Ray(from, dir), 0.5f, out float dist, out var normal)) return false;
            on = from + dir * dist;
            n = normal;
            // The body used to tell inside from outside: the tagged root, or else the car root.
            Transform body = _taggedOn != null ? _taggedOn : CarRoot();
            // A normal pointing towards the body's origin means the near face is the inner one.
            // The ray then steps 2 mm in and looks up to 30 cm for the far face, using that face's
            // point and its normal turned to run with the ray; with no far face, the normal is
            // simply flipped.
            if (body != null && body != transform && Vector3.Dot(n, on - body.position) < 0f)
            {
                Vector3 inside = on + dir * 0.002f;
                if (Cross(new Ray(inside, dir), 0.3f, out float back, out var backNormal))
                {
                    on = inside + dir * back;
                    n = -backNormal;
                }
                else
                {
                    n = -n;
                }
            }
            return true;
        }

        /// <summary>
        /// Ray against this pane's own surface, with the normal turned
        /// against the ray. Without a readable mesh the pane is taken as a
        /// unit cube in its own frame.
        /// </summary>
        bool Cross(Ray ray, float len, out float dist, out Vector3 normal)
        {
            // Default outputs: no distance, and a normal against the ray.
            dist = 0f;
            normal = -ray.direction;
            var mf = OwnMesh;
            var mesh = mf != null ? mf.sharedMesh : null;
            // With no readable mesh, and for static-batched panes, the ray is tested against the
            // cube from -0.5 to 0.5 on each local axis, one pair of planes per axis.
            if (mesh == null || !mesh.isReadable)
            {
                Vector3 o = transform.InverseTransformPoint(ray.origin);
                // Origin and direction go through the same transform, so t along the local
                // direction equals metres along the world ray.
                Vector3 v = transform.InverseTransformVector(ray.direction);
                float tIn = float.NegativeInfinity;
                float tOut = float.PositiveInfinity;
                int axisIn = -1;
                int axisOut = -1;
                for (int k = 0; k < 3; k++)
                {
                    float p = o[k];
                    float q = v[k];
                    // A ray parallel to an axis's planes misses unless its origin lies between
                    // them.
                    if (Mathf.Abs(q) < 1e-9f)
                    {
                        if (p < -0.5f || p > 0.5f) return false;
                        continue;
                    }
                    // t0 and t1 are where the ray meets the two planes of axis k. tIn ends as the
                    // latest entry and tOut as the earliest exit, each remembering its axis.
                    float t0 = (-0.5f - p) / q;
                    float t1 = (0.5f - p) / q;
                    if (Mathf.Min(t0, t1) > tIn) { tIn = Mathf.Min(t0, t1); axisIn = k; }
                    if (Mathf.Max(t0, t1) < tOut) { tOut = Mathf.Max(t0, t1); axisOut = k; }
                }
                // The entry comes after the exit, so the three ranges don't overlap and the cube
                // is missed.
                if (tIn > tOut) return false;
                // With the origin inside the cube (tIn < 0), the exit face is used. For example,
                // an origin at local 0 going along +x gives t0 = -0.5 and t1 = 0.5, so the x face
                // at 0.5 is taken.
                int axis = tIn >= 0f ? axisIn : axisOut;
                float t = tIn >= 0f ? tIn : tOut;
                // A hit behind the origin or beyond len counts as a miss.
                if (axis < 0 || t < 0f || t > len) return false;
                Vector3 local = Vector3.zero;
                local[axis] = 1f;
                // The transpose of worldToLocal (the inverse transpose of localToWorld) keeps the
                // face normal perpendicular under non-uniform scale.
                normal = transform.worldToLocalMatrix.transpose.MultiplyVector(local).normalized;
                if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
                dist = t;
                return true;
            }

            // Mesh path: every triangle is tested in world space, and the nearest hit within len
            // is kept.
            var tris = Triangles(mesh);
            var m = transform.localToWorldMatrix;
            float best = float.MaxValue;
            Vector3 bestCross = Vector3.zero;
            for (int i = 0; i + 2 < tris.Item2.Length; i += 3)
            {
                Vector3 p0 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i]]);
                Vector3 p1 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i + 1]]);
                Vector3 p2 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i + 2]]);
                Vector3 e1 = p1 - p0;
                Vector3 e2 = p2 - p0;
                if (!RayTriangle(ray, p0, e1, e2, len, out float t)) continue;
                if (t < best)
                {
                    best = t;
                    bestCross = Vector3.Cross(e1, e2);
                }
            }
            // A degenerate nearest triangle, whose edge cross product is near zero, counts as a
            // miss.
            if (best == float.MaxValue || bestCross.sqrMagnitude < 1e-12f) return false;
            normal = bestCross.normalized;
            if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            dist = best;
            return true;
        }

        static (Vector3[], int[]) Triangles(Mesh mesh)
        {
            // mesh.vertices and mesh.triangles each return new arrays, so they are read once per
            // mesh and kept; Forget drops an entry.
            if (!_tris.TryGetValue(mesh, out var tris))
            {
                tris = (mesh.vertices, mesh.triangles);
                _tris[mesh] = tris;
            }
            return tris;
        }

        // Ray against one triangle given by a corner and its two edges.
        static bool RayTriangle(Ray ray, Vector3 p0, Vector3 e1, Vector3 e2, float len, out float t)
        {
            t = 0f;
            // Ray against triangle by barycentric coordinates. A determinant near zero means the
            // ray runs parallel to the plane, and taking its absolute value lets both faces be
            // hit.
            Vector3 pv = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, pv);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            Vector3 tv = ray.origin - p0;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Vector3.Cross(tv, e1);
            float v = Vector3.Dot(ray.direction, qv) * inv;
            // u and v must each be at least 0 and sum to at most 1. For example, with corner
            // (0,0,1), edges (1,0,0) and (0,1,0), and a ray from (0.25,0.25,0) along +z, this
            // gives u = 0.25, v = 0.25 and t = 1.
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0f && t <= len;
        }

        public bool Across(Ray ray, float len, out float dist)
        {
            dist = 0f;
            // Needs only a renderer and an active object, so broken panes still answer. The bounds
            // are grown by 2 cm on each side as a cheap reject before the exact test.
            if (_renderer == null || !gameObject.activeInHierarchy) return false;
            var b = _renderer.bounds;
            b.Expand(0.04f);
            float d;
            if (!b.IntersectRay(ray, out d) || d > len) return false;
            Vector3 n;
            return Cross(ray, len, out dist, out n);
        }

        /// <summary>
        /// Whether the pane a round struck in this or the last frame sits in
        /// <paramref name="c"/> close to <paramref name="at"/>.
        /// </summary>
        public static bool JustBehind(Collider c, Vector3 at)
        {
            var g = _lastStruck;
            // Holds only within one frame of the hit; c's transform must be the pane's own or one
            // of its ancestors.
            if (g == null || c == null || Time.frameCount - _lastStruckFrame > 1 || g._renderer == null) return false;
            if (!g.transform.IsChildOf(c.transform)) return false;
            var b = g._renderer.bounds;
            // Expand grows the whole size, so 0.6 adds 30 cm on each side.
            b.Expand(0.6f);
            return b.Contains(at);
        }

        // ---- Shards ------------------------------------------------------------

        /// <summary>The shards fly off with the car's velocity and pass
        /// through the car's own colliders.</summary>
        void Throw(Bounds b, Vector3 at, Vector3 dir, Transform car)
        {
            // Shards take on the velocity of the Car for this root.
            Vector3 velocity = SwingCarParts.VelocityOf(CarOf(car));
            // The car's solid colliders from the pane up to the root, with passThrough added and
            // no duplicates. This is the shared list from OwnColliders, which is why it is added
            // to in place.
            var colliders = OwnColliders(transform, car);
            if (passThrough != null)
            {
                for (int i = 0; i < passThrough.Length; i++)
                {
                    var c = passThrough[i];
                    if (c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy
                        && !colliders.Contains(c))
                        colliders.Add(c);
                }
            }
            // Spread factor of 0.7 for whole-cabin glass and 0.5 otherwise.
            SwingGlassShards.Break(b, at, dir, _wholeCabin ? 0.7f : 0.5f, true, null,
                SwingGlassShards.Style.Plain, OwnMesh, velocity, colliders, null);
        }

        public void ThrowLate(Bounds b, Vector3 at, Vector3 dir)
        {
            // Only for a pane already broken, with a renderer, on an active object; adds the
            // shards and spark that Shatter leaves out when pieces is false.
            if (!_broken || _renderer == null || !gameObject.activeInHierarchy) return;
            Throw(b, at, dir, CarRoot());
            if (SwingBulletMark.Instance != null)
                SwingBulletMark.Instance.SpawnSpark(at, -dir);
        }

        static void WipeSplats(Transform car, Bounds pane)
        {
            // Only active children are searched. Expand(0.06) adds 3 cm on each side, and splats
            // are recognised by the exact name and tested by position alone.
            if (car == null) return;
            pane.Expand(0.06f);
            car.GetComponentsInChildren(false, _under);
            for (int i = 0; i < _under.Count; i++)
            {
                var t = _under[i];
                if (t != null && t.name == "~bloodSplat" && pane.Contains(t.position))
                    Destroy(t.gameObject);
            }
            _under.Clear();
        }

        Transform CarRoot()
        {
            // Kept once found. First choice is the parent of the nearest ancestor named
            // driverFidelityRoot or StreetBody, then the nearest ancestor that
            // SwingVanController.TruckOf recognises, and otherwise the parent, or the pane itself
            // when it has no parent.
            if (_carRoot != null) return _carRoot;
            for (var t = transform.parent; t != null; t = t.parent)
            {
                if ((t.name == "driverFidelityRoot" || t.name == "StreetBody") && t.parent != null)
                    return _carRoot = t.parent;
            }
            for (var t = transform.parent; t != null; t = t.parent)
            {
                if (SwingVanController.TruckOf(t) != null)
                    return _carRoot = t;
            }
            return _carRoot = transform.parent != null ? transform.parent : transform;
        }

        SwingTraffic.Car CarOf(Transform root)
        {
            // The cached Car is reused only while its root matches. Lookup order: the player's
            // car, then the cruisers' shells, then traffic, then the van; null when none matches.
            if (_car != null && _car.root == root) return _car;
            var driver = SwingDriver.Instance;
            if (driver != null && driver.Car != null && driver.Car.root == root)
                return _car = driver.Car;
            var cruisers = SwingCopCars.AllCruisers;
            if (cruisers != null)
            {
                for (int i = 0; i < cruisers.Count; i++)
                {
                    if (cruisers[i] != null && cruisers[i].root == root && cruisers[i].shell != null)
                        return _car = cruisers[i].shell;
                }
            }
            var traffic = SwingTraffic.Instance;
            if (traffic != null)
            {
                var cars = traffic.Cars;
                for (int i = 0; i < cars.Count; i++)
                {
                    if (cars[i] != null && cars[i].root == root)
                        return _car = cars[i];
                }
            }
            var van = SwingVanController.TruckOf(root);
            if (van != null) return _car = van.AsCar();
            return null;
        }

        /// <summary>
        /// The solid colliders from <paramref name="from"/> up to the car's
        /// root. The list is shared and refilled on every call.
        /// </summary>
        public static List<Collider> OwnColliders(Transform from, Transform carRoot)
        {
            // Returns the shared _own, so a caller must finish with it before the next call.
            _own.Clear();
            if (carRoot == null) return _own;
            // If from isn't under carRoot, the walk starts at carRoot itself. GetComponents reads
            // each transform only, not its children, up to and including carRoot.
            if (from == null || !from.IsChildOf(carRoot)) from = carRoot;
            for (var t = from; t != null; t = t.parent)
            {
                t.GetComponents(_found);
                for (int i = 0; i < _found.Count; i++)
                {
                    var c = _found[i];
                    if (c != null && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy)
                        _own.Add(c);
                }
                if (t == carRoot) break;
            }
            _found.Clear();
            return _own;
        }

        // ---- Sweeps --------------------------------------------------------------

        public static bool BreakAlong(Vector3 a, Vector3 b)
        {
            // Round -1: every pane on the segment shatters outright.
            Ask();
            return Sweep(a, b, null, -1);
        }

        public static bool ShootAlong(Vector3 a, Vector3 b, SwingGlassCracks.Round round)
        {
            // Panes with a hold crack and take this round's damage instead of shattering.
            Ask();
            return Sweep(a, b, null, (int)round);
        }

        public static void BreakAlongPath(List<Vector3> points, List<bool> broke)
        {
            BreakAlongPath(points, broke, -1);
        }

        /// <param name="round">-1 for the blast path: every pane on it breaks
        /// outright.</param>
        public static void BreakAlongPath(List<Vector3> points, List<bool> broke, int round)
        {
            // broke gets one entry per segment; with fewer than two points it stays empty.
            broke.Clear();
            if (points.Count < 2) return;
            // A nested call while a path is running can't use _pathNear, so each segment does its
            // own Ask and a plain sweep.
            if (_pathing)
            {
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    Ask();
                    broke.Add(Sweep(points[i], points[i + 1], null, round));
                }
                return;
            }
            // One Ask for the whole path, so carrier positions are read once and shared by all its
            // segments.
            Ask();
            // The carriers near the whole path are found once for all its segments.
            var lo = points[0];
            var hi = points[0];
            for (int i = 1; i < points.Count; i++)
            {
                lo = Vector3.Min(lo, points[i]);
                hi = Vector3.Max(hi, points[i]);
            }
            // Centre and half-diagonal of the points' box. For example, points (0,0,0) and
            // (30,0,40) give centre (15,0,20) and radius 25, so a carrier with reach 6 is kept if
            // it lies within 31.
            var hull = (lo + hi) * 0.5f;
            float hullR = (hi - lo).magnitude * 0.5f;
            List<Carrier> near = null;
            // For a longer path, near stays null and each Sweep reads every carrier itself.
            if (hullR <= WalkMost)
            {
                near = _pathNear;
                near.Clear();
                for (int i = 0; i < _carrierN; i++)
                {
                    var cr = _carriersNow[i];
                    // Read fails when the carrier's transform is gone. Orphaned then swaps the
                    // last carrier into slot i, so i steps back to read that slot again.
                    if (!Read(cr)) { i--; continue; }
                    float r = hullR + cr.reach;
                    if ((cr.pos - hull).sqrMagnitude <= r * r) near.Add(cr);
                }
            }
            // The flag and list are reset in finally, even if a sweep throws.
            _pathing = true;
            try
            {
                for (int i = 0; i + 1 < points.Count; i++)
                    broke.Add(Sweep(points[i], points[i + 1], near, round));
            }
            finally { _pathing = false; _pathNear.Clear(); }
        }

        static void Ask()
        {
            // Every query increases _asked so carriers re-read their position. Tend runs at most
            // once a frame, from the first query in that frame.
            _asked++;
            int frame = Time.frameCount;
            if (frame != _tended)
            {
                _tended = frame;
                Tend();
            }
        }

        static bool Read(Carrier cr)
        {
            // Already read for this query.
            if (cr.asked == _asked) return true;
            var t = cr.t;
            if (t == null)
            {
                // The transform is destroyed: its panes go back to waiting and the carrier is
                // removed.
                Orphaned(cr);
                return false;
            }
            cr.pos = t.position;
            cr.asked = _asked;
            // The matrix is only needed when knots must be placed one by one.
            if (cr.only == null) cr.m = t.localToWorldMatrix;
            return true;
        }

        static bool Sweep(Vector3 a, Vector3 b, List<Carrier> carriers, int round)
        {
            Vector3 dir = b - a;
            float len = dir.magnitude;
            // Segments shorter than 0.1 mm hit nothing.
            if (len < 0.0001f) return false;
            dir /= len;
            var ray = new Ray(a, dir);
            bool took = false;
            // Written as !(len <= WalkMost) so that a NaN length also takes the full scan.
            if (!(len <= WalkMost)) return BreakAlongAll(a, dir, len, ray, round);
            // More than four nested sweeps fall back to the full scan.
            if (_depth >= _nearBy.Length) return BreakAlongAll(a, dir, len, ray, round);
            var near = _nearBy[_depth] ?? (_nearBy[_depth] = new List<SwingCarGlass>(32));
            // _depth rises before any pane is touched, so a sweep started from inside Take gets
            // the next list.
            _depth++;
            try
            {
                if (!Gather(a, dir, len, near, carriers))
                    return BreakAlongAll(a, dir, len, ray, round);
                for (int i = 0; i < near.Count; i++)
                {
                    var g = near[i];
                    // Panes not visible to any camera are skipped, and broken panes are skipped
                    // unless they are crazed glass that can still be hit.
                    if (g == null || g._renderer == null || !g._renderer.isVisible) continue;
                    if (g._broken && !g.Crazed(round)) continue;
                    var bb = g._renderer.bounds;
                    // Quick reject: a pane whose bounds centre lies farther from a than len plus
                    // its extents can't touch the segment.
                    float r = len + bb.extents.magnitude;
                    if ((bb.center - a).sqrMagnitude > r * r) continue;
                    bb.Expand(0.04f);
                    // Bounds grown 2 cm on each side, then the exact Through test, then Take at
                    // that point; took becomes true if any Take returned true.
                    if (bb.IntersectRay(ray, out _) && g.Through(ray, len, out float d)
                        && g.Take(ray.GetPoint(d), dir, round))
                        took = true;
                }
            }
            finally
            {
                near.Clear();
                _depth--;
            }
            return took;
        }

        bool Take(Vector3 at, Vector3 dir, int round)
        {
            // A blast path (round < 0) or a pane with no hold shatters outright.
            if (round < 0 || holds <= 0f) return Shatter(at, dir, true);
            // Recorded before the broken check, so a crazed pane that can take no more still
            // counts for JustBehind.
            _lastStruck = this;
            _lastStruckFrame = Time.frameCount;
            if (_broken) return false;
            return Shot(at, dir, (SwingGlassCracks.Round)round);
        }

        bool Crazed(int round)
        {
            // True for a broken pane that rounds can still reach: whole-cabin glass with a hold
            // that isn't hidden.
            return round >= 0 && holds > 0f && _wholeCabin && !_hid;
        }

        static bool BreakAlongAll(Vector3 a, Vector3 dir, float len, Ray ray, int round)
        {
            bool took = false;
            // The same tests as Sweep, run over every enabled pane.
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var g = _all[i];
                if (g == null || g._renderer == null || !g._renderer.isVisible) continue;
                if (g._broken && !g.Crazed(round)) continue;
                var bb = g._renderer.bounds;
                float r = len + bb.extents.magnitude;
                if ((bb.center - a).sqrMagnitude > r * r) continue;
                bb.Expand(0.04f);
                if (bb.IntersectRay(ray, out _) && g.Through(ray, len, out float d)
                    && g.Take(ray.GetPoint(d), dir, round))
                    took = true;
            }
            return took;
        }

        /// <summary>
        /// The panes near the segment, newest first. False when too many
        /// panes still wait to be placed and the caller has to look at all.
        /// </summary>
        static bool Gather(Vector3 a, Vector3 dir, float len, List<SwingCarGlass> into, List<Carrier> carriers)
        {
            if (_unplaced.Count > UnplacedMost) return false;
            // A fresh stamp so that each pane is added only once in this gather.
            int stamp = ++_stampNext;
            // Grid panes come first, from the columns the segment crosses.
            Walk(a, a + dir * len, stamp, into);
            float ax = a.x, ay = a.y, az = a.z;
            float dx = dir.x, dy = dir.y, dz = dir.z;
            int count = carriers != null ? carriers.Count : _carrierN;
            for (int k = 0; k < count; k++)
            {
                Carrier cr;
                if (carriers != null)
                {
                    cr = carriers[k];
                }
                else
                {
                    cr = _carriersNow[k];
                    if (!Read(cr)) { k--; count--; continue; }
                }
                Vector3 pos = cr.pos;
                float px = pos.x - ax, py = pos.y - ay, pz = pos.z - az;
                // Clamped projection gives the nearest point of the segment to the carrier origin.
                // For example, with a at 0, direction +x, len 10 and a carrier at (12,0,3), t
                // clamps to 10, leaving (2,0,3) at about 3.6, so the carrier is kept only if its
                // reach is at least 3.6.
                float t = px * dx + py * dy + pz * dz;
                t = t < 0f ? 0f : t > len ? len : t;
                px -= dx * t; py -= dy * t; pz -= dz * t;
                if (px * px + py * py + pz * pz > cr.reach * cr.reach) continue;
                // A single knot's panes are taken without testing the knot itself.
                var knot = cr.only;
                if (knot != null)
                {
                    for (int p = knot.panes.Count - 1; p >= 0; p--) into.Add(knot.panes[p]);
                    continue;
                }
                for (int s = 0; s < cr.knots.Count; s++)
                {
                    knot = cr.knots[s];
                    // Each knot's centre is moved into the world by m and tested the same way
                    // against its own reach.
                    Vector3 kp = cr.m.MultiplyPoint3x4(knot.local);
                    float qx = kp.x - ax, qy = kp.y - ay, qz = kp.z - az;
                    float u = qx * dx + qy * dy + qz * dz;
                    u = u < 0f ? 0f : u > len ? len : u;
                    qx -= dx * u; qy -= dy * u; qz -= dz * u;
                    if (qx * qx + qy * qy + qz * qz <= knot.reach * knot.reach)
                        for (int p = knot.panes.Count - 1; p >= 0; p--) into.Add(knot.panes[p]);
                }
            }
            // All waiting panes are added, since neither the grid nor any knot holds them.
            for (int i = _unplaced.Count - 1; i >= 0; i--) into.Add(_unplaced[i]);
            // Newest pane first.
            for (int i = 1; i < into.Count; i++)
            {
                var g = into[i];
                int j = i - 1;
                // Insertion sort on _seq, highest first, so the most recently enabled pane is
                // tried first.
                for (; j >= 0 && into[j]._seq < g._seq; j--) into[j + 1] = into[j];
                into[j + 1] = g;
            }
            return true;
        }

        /// <summary>
        /// Floors, so negative values round down: -1 gives -1, 15.9 gives 0 and 16 gives 1.
        /// </summary>
        static int Col(float v) => Mathf.FloorToInt(v / Column);

        /// <summary>
        /// x goes in the high 32 bits and z, as unsigned, in the low 32 bits, so a negative z
        /// doesn't spill into x. For example, (1, -1) becomes 0x00000001FFFFFFFF.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        /// <summary>Every grid column the segment crosses, in order.</summary>
        static void Walk(Vector3 a, Vector3 b, int stamp, List<SwingCarGlass> into)
        {
            int x = Col(a.x);
            int z = Col(a.z);
            int endX = Col(b.x);
            int endZ = Col(b.z);
            // The starting cell is taken even when the segment never leaves it.
            Take(x, z, stamp, into);
            if (x == endX && z == endZ) return;
            float spanX = b.x - a.x;
            float spanZ = b.z - a.z;
            int stepX = spanX > 0f ? 1 : -1;
            int stepZ = spanZ > 0f ? 1 : -1;
            float absX = Mathf.Abs(spanX);
            float absZ = Mathf.Abs(spanZ);
            // deltaX is the fraction of the segment per x column, and nextX the fraction at which
            // the next x boundary is met. For example, with a.x = 10 and b.x = 40: absX = 30,
            // deltaX ≈ 0.533 and nextX = 0.2, so x steps from 0 to 1 at 0.2 and to 2 at about
            // 0.733.
            float deltaX = absX > 0f ? Column / absX : float.PositiveInfinity;
            float deltaZ = absZ > 0f ? Column / absZ : float.PositiveInfinity;
            float nextX = absX > 0f ? (stepX > 0 ? (x + 1) * Column - a.x : a.x - x * Column) / absX : float.PositiveInfinity;
            float nextZ = absZ > 0f ? (stepZ > 0 ? (z + 1) * Column - a.z : a.z - z * Column) / absZ : float.PositiveInfinity;
            while (x != endX || z != endZ)
            {
                // Steps along whichever axis meets its boundary first. Once one axis reaches its
                // end cell only the other moves, and a tie steps z.
                if (x != endX && (z == endZ || nextX < nextZ))
                {
                    x += stepX;
                    nextX += deltaX;
                }
                else
                {
                    z += stepZ;
                    nextZ += deltaZ;
                }
                Take(x, z, stamp, into);
            }
        }

        static void Take(int x, int z, int stamp, List<SwingCarGlass> into)
        {
            // Cells with no entry are skipped, and so is a pane already stamped in this gather.
            if (!_grid.TryGetValue(Key(x, z), out var list)) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var g = list[i];
                if (g._stamp != stamp)
                {
                    g._stamp = stamp;
                    into.Add(g);
                }
            }
        }

        /// <summary>
        /// Once a frame: place waiting panes, refile panes in the grid that
        /// have moved, and widen knots whose panes drifted out of reach.
        /// </summary>
        static void Tend()
        {
            // CarriedBy's answers are kept for one frame only.
            _carrierAbove.Clear();
            for (int i = 0; i < PlaceEach && _unplaced.Count > 0; i++)
            {
                // Taken from the end, so the most recently queued pane goes first; anything beyond
                // 64 waits for the next frame.
                var g = _unplaced[_unplaced.Count - 1];
                _unplaced.RemoveAt(_unplaced.Count - 1);
                g._waiting = false;
                if (g != null && g._at == 0) g.Place();
            }
            for (int i = 0; i < CheckEach && _filedAll.Count > 0; i++)
            {
                // The cursor wraps, checking 16 filed panes a frame, so 1024 filed panes are all
                // checked every 64 frames.
                if (_driftAt >= _filedAll.Count) _driftAt = 0;
                var g = _filedAll[_driftAt++];
                var r = g._renderer;
                if (r == null) continue;
                var b = r.bounds;
                if ((b.center - g._filed.center).sqrMagnitude <= Drift * Drift
                    && (b.extents - g._filed.extents).sqrMagnitude <= Drift * Drift)
                    continue;
                // A moved pane leaves the grid and is queued again; _wanders makes it its own
                // carrier when it is next placed.
                g.Unplace();
                g._wanders = true;
                if (!g._waiting)
                {
                    g._waiting = true;
                    _unplaced.Add(g);
                }
            }
            for (int i = 0; i < CheckEach && _carried.Count > 0; i++)
            {
                if (_reachAt >= _carried.Count) _reachAt = 0;
                var g = _carried[_reachAt++];
                var knot = g._knot;
                var t = knot.c.t;
                var r = g._renderer;
                if (t == null || r == null) continue;
                var b = r.bounds;
                // The reach a pane needs is the distance from the knot's current world centre to
                // the pane's bounds centre, plus its extents, plus 1 m; if that exceeds the knot's
                // reach, the knot is widened to it plus Slack.
                float need = (b.center - t.localToWorldMatrix.MultiplyPoint3x4(knot.local)).magnitude
                             + b.extents.magnitude + 1f;
                if (need > knot.reach) Widen(knot, need + Slack);
            }
        }

        static void Widen(Knot kn, float reach)
        {
            // Reach only grows. fromOrigin grows by the same amount and the carrier's reach rises
            // to cover it; for example, reach 5 with fromOrigin 7, widened to 8, gives fromOrigin
            // 10 and a carrier reach of at least 10.
            if (reach <= kn.reach) return;
            kn.fromOrigin += reach - kn.reach;
            kn.reach = reach;
            if (kn.fromOrigin > kn.c.reach) kn.c.reach = kn.fromOrigin;
        }

        void Place()
        {
            // Without a renderer the pane stays unplaced and is not queued again.
            if (_renderer == null) return;
            var b = _renderer.bounds;
            Transform carrier = _wanders ? transform : CarriedBy(transform);
            // For a pane tagged under a root and not static-batched, that root replaces a missing
            // carrier or one lying strictly inside it, so panes on a car's sub-bodies group under
            // the tagged root.
            if (!_wanders && _taggedOn != null && !_renderer.isPartOfStaticBatch)
            {
                if (carrier == null || (carrier != _taggedOn && carrier.IsChildOf(_taggedOn)))
                    carrier = _taggedOn;
            }
            // With no carrier the pane is treated as fixed and filed in the grid.
            if (carrier == null)
            {
                File(b);
                return;
            }
            int id = carrier.GetInstanceID();
            // The first pane for a body creates its carrier and adds it to the active array.
            if (!_carriers.TryGetValue(id, out var cr))
            {
                cr = new Carrier { t = carrier, id = id };
                _carriers[id] = cr;
                Enlist(cr);
            }
            var m = carrier.localToWorldMatrix;
            var origin = carrier.position;
            // The pane's bounds radius plus 1 m.
            float size = b.extents.magnitude + 1f;
            Knot knot = null;
            // The first knot within KnotReach of the pane's centre is used and widened to d + size
            // + Slack.
            for (int i = 0; i < cr.knots.Count && knot == null; i++)
            {
                float d = (m.MultiplyPoint3x4(cr.knots[i].local) - b.center).magnitude;
                if (d <= KnotReach)
                {
                    knot = cr.knots[i];
                    Widen(knot, d + size + Slack);
                }
            }
            if (knot == null)
            {
                // A new knot is centred on the pane. For example, extents of magnitude 0.8 at 2 m
                // from the origin give reach 4.8 and fromOrigin 6.8.
                knot = new Knot { c = cr, local = carrier.InverseTransformPoint(b.center), reach = size + Slack };
                knot.fromOrigin = knot.reach + (b.center - origin).magnitude;
                cr.knots.Add(knot);
                // only is set only when this is the carrier's sole knot.
                cr.only = cr.knots.Count == 1 ? knot : null;
                if (knot.fromOrigin > cr.reach) cr.reach = knot.fromOrigin;
            }
            knot.panes.Add(this);
            _knot = knot;
            _at = 2;
            _carried.Add(this);
        }

        void File(Bounds b)
        {
            _filed = b;
            _at = 1;
            _filedAll.Add(this);
            // Cells cover the bounds grown by FileMargin. For example, x from 15.5 to 16.5 spans
            // Col(14.5) = 0 to Col(17.5) = 1, so two columns in x.
            int x0 = Col(b.min.x - FileMargin);
            int x1 = Col(b.max.x + FileMargin);
            int z0 = Col(b.min.z - FileMargin);
            int z1 = Col(b.max.z + FileMargin);
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    long key = Key(x, z);
                    if (!_grid.TryGetValue(key, out var list))
                    {
                        list = new List<SwingCarGlass>(8);
                        _grid[key] = list;
                    }
                    list.Add(this);
                }
            }
        }

        void Unplace()
        {
            // A filed pane is removed from every cell File used, found from the stored bounds.
            if (_at == 1)
            {
                var b = _filed;
                int x0 = Col(b.min.x - FileMargin);
                int x1 = Col(b.max.x + FileMargin);
                int z0 = Col(b.min.z - FileMargin);
                int z1 = Col(b.max.z + FileMargin);
                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        if (_grid.TryGetValue(Key(x, z), out var list)) list.Remove(this);
                    }
                }
                _filedAll.Remove(this);
            }
            else if (_at == 2)
            {
                var knot = _knot;
                knot.panes.Remove(this);
                _carried.Remove(this);
                // An empty knot is dropped, and a carrier left with no knots leaves both the
                // dictionary and the active array.
                if (knot.panes.Count == 0)
                {
                    var cr = knot.c;
                    cr.knots.Remove(knot);
                    cr.only = cr.knots.Count == 1 ? cr.knots[0] : null;
                    if (cr.knots.Count == 0)
                    {
                        _carriers.Remove(cr.id);
                        Discharge(cr);
                    }
                }
                _knot = null;
            }
            _at = 0;
        }

        /// <summary>
        /// The moving body a transform rides on: a car's root, a rigidbody,
        /// an aircraft or a truck. Answers are kept for the frame.
        /// </summary>
        static Transform CarriedBy(Transform from)
        {
            _climb.Clear();
            Transform carrier = null;
            bool known = false;
            for (var t = from; t != null; t = t.parent)
            {
                // Climbs until it reaches a transform with a cached answer, recording each
                // transform passed on the way.
                if (_carrierAbove.TryGetValue(t.GetInstanceID(), out carrier))
                {
                    known = true;
                    break;
                }
                _climb.Add(t);
            }
            if (!known) carrier = null;
            // Walks back down from the topmost climbed transform. The first match from the top is
            // passed to everything below, so the outermost body wins; a pane under a Rigidbody
            // that itself sits under another Rigidbody maps to the outer one.
            for (int i = _climb.Count - 1; i >= 0; i--)
            {
                var t = _climb[i];
                if (carrier == null)
                {
                    string n = t.name;
                    if ((n == "driverFidelityRoot" || n == "StreetBody") && t.parent != null)
                        carrier = t.parent;
                    else if (t.TryGetComponent<Rigidbody>(out _) || t.TryGetComponent<SwingAircraft>(out _)
                             || SwingVanController.TruckOf(t) != null)
                        carrier = t;
                }
                // Every climbed transform caches the answer, null included, so later panes under
                // the same body stop early.
                _carrierAbove[t.GetInstanceID()] = carrier;
            }
            _climb.Clear();
            return carrier;
        }

        static void Orphaned(Carrier cr)
        {
            // Every pane of every knot goes back to waiting, unless it is already queued.
            for (int k = cr.knots.Count - 1; k >= 0; k--)
            {
                var knot = cr.knots[k];
                for (int p = knot.panes.Count - 1; p >= 0; p--)
                {
                    var g = knot.panes[p];
                    _carried.Remove(g);
                    g._knot = null;
                    g._at = 0;
                    if (!g._waiting)
                    {
                        g._waiting = true;
                        _unplaced.Add(g);
                    }
                }
            }
            cr.knots.Clear();
            cr.only = null;
            _carriers.Remove(cr.id);
            Discharge(cr);
        }

        static void Enlist(Carrier cr)
        {
            // Doubles the array when it is full.
            if (_carrierN == _carriersNow.Length)
                Array.Resize(ref _carriersNow, _carrierN * 2);
            cr.at = _carrierN;
            _carriersNow[_carrierN++] = cr;
        }

        static void Discharge(Carrier cr)
        {
            int at = cr.at;
            // A carrier that is stale or already removed is ignored; otherwise the last carrier is
            // swapped into its slot.
            if (at < 0 || at >= _carrierN || _carriersNow[at] != cr) return;
            var last = _carriersNow[--_carrierN];
            _carriersNow[at] = last;
            last.at = at;
            _carriersNow[_carrierN] = null;
            cr.at = -1;
        }

        public static void Forget(Mesh mesh)
        {
            // The next ray test against this mesh reads its arrays afresh.
            if (mesh != null) _tris.Remove(mesh);
        }

        /// <summary>
        /// Static-batched panes are given no mesh, so the ray tests fall back to the cube or the
        /// bounds.
        /// </summary>
        MeshFilter OwnMesh =>
            _renderer != null && _renderer.isPartOfStaticBatch ? null : _mesh;

        /// <summary>
        /// Nearest point along the ray where it crosses the pane's mesh, or
        /// its bounds where the mesh can't be read.
        /// </summary>
        bool Through(Ray ray, float len, out float dist)
        {
            dist = 0f;
            var mf = OwnMesh;
            var mesh = mf != null ? mf.sharedMesh : null;
            // Like Cross but returns distance only; without a readable mesh it uses the renderer's
            // world bounds, not the unit cube.
            if (mesh == null || !mesh.isReadable)
                return _renderer.bounds.IntersectRay(ray, out dist) && dist <= len;
            var tris = Triangles(mesh);
            var m = transform.localToWorldMatrix;
            float best = float.MaxValue;
            for (int i = 0; i + 2 < tris.Item2.Length; i += 3)
            {
                Vector3 p0 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i]]);
                Vector3 p1 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i + 1]]);
                Vector3 p2 = m.MultiplyPoint3x4(tris.Item1[tris.Item2[i + 2]]);
                if (RayTriangle(ray, p0, p1 - p0, p2 - p0, len, out float t) && t < best)
                    best = t;
            }
            if (best == float.MaxValue) return false;
            dist = best;
            return true;
        }

        // ---- Area queries ----------------------------------------------------------

        /// <summary>
        /// Every intact pane within <paramref name="reach"/> of
        /// <paramref name="at"/>, with its closest point and distance.
        /// </summary>
        public static void InReach(Vector3 at, float reach,
            List<(SwingCarGlass, Vector3, float)> into)
        {
            // Results are appended to into, which is not cleared first.
            float r2 = reach * reach;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var g = _all[i];
                if (g == null || g._broken || g._renderer == null) continue;
                // Worked out once, the first time the pane is seen intact, and used from then on
                // as a cheap reject on the transform's position.
                if (g._reachFrom < 0f)
                {
                    if (!g.Intact) continue;
                    var bb = g._renderer.bounds;
                    g._reachFrom = (bb.center - g.transform.position).magnitude
                                 + bb.extents.magnitude + 0.5f;
                }
                var to = g.transform.position - at;
                float nd = reach + g._reachFrom;
                // Skips the pane when its transform lies farther than reach plus _reachFrom.
                if (to.sqrMagnitude > nd * nd) continue;
                if (!g.Intact) continue;
                // The distance is measured to the bounds, and is 0 when at lies inside them.
                Vector3 p = g._renderer.bounds.ClosestPoint(at);
                float d2 = (p - at).sqrMagnitude;
                if (d2 <= r2) into.Add((g, p, Mathf.Sqrt(d2)));
            }
        }

        /// <summary>
        /// Shatter every intact pane near a point in front of the thrower.
        /// </summary>
        public static void BreakInFront(Vector3 from, float yawDeg, float reachMetres, float power = 1f)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            // Yaw 0 faces +z and 90 faces +x.
            Vector3 fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            Vector3 c = from + fwd * (reachMetres * 0.5f);
            // For example, reach 4 and power 1 put the centre 2 m ahead with a radius of 2.4 m.
            float dist = reachMetres * 0.6f * power;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var g = _all[i];
                if (g == null || !g.Intact) continue;
                var b = g._renderer.bounds;
                Vector3 p = b.ClosestPoint(c);
                // Shattered with shards, at the bounds point nearest the centre and in the forward
                // direction.
                if ((p - c).sqrMagnitude <= dist * dist)
                    g.Shatter(p, fwd);
            }
        }
    }
}
