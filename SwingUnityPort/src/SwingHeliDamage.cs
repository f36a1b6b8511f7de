/*
 * Tracks the damage of one helicopter rig and turns bullets, blasts, knocks, collisions, heat and
 * laser cuts into lasting effects on that rig. Entry points such as Shot, StrikeAt, Take, Heat,
 * Knock and the collision relays pick a Zone, and Account adds the force to per-zone totals;
 * crossing a threshold breaks panes, doors, rotors or the pilot, dents the skin meshes, or lights
 * the engine, and many of these paths end in GoesDown. Laser cuts reach LaserTail, LaserFin,
 * LaserMast, LaserBlade or LaserCabin, either through LaserWhere or through a part index, and
 * split meshes with SwingPlaneCut. Wreck crumples, strips and chars the airframe, LateUpdate
 * estimates velocity, applies pending dents, yaws a finless airframe and spawns fire and smoke,
 * and Restore puts all of it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Swing.UnityPort
{
    /// <summary>
    /// Unity will not add a second copy to the same GameObject, so Of, which relies on
    /// GetComponentInParent, finds one damage owner per hierarchy.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingHeliDamage : MonoBehaviour
    {
        /// <summary>
        /// Round is the only cause Account and Dent treat as a bullet: it cracks panes instead of
        /// shattering them, makes shallow dents and counts a quarter against the main rotor. Every
        /// other cause takes the heavier non-bullet path.
        /// </summary>
        public enum Cause { Round, Blast, Power, Blow, Fire, Crash }
        /// <summary>
        /// The members index _hurt through (int)zone, so the twelve members here must match that
        /// array's length of twelve.
        /// </summary>
        public enum Zone { Hull, Glass, Engine, Tail, TailRotor, MainRotor, Cockpit, Searchlight, Skids, Door, Lamp, Gunner }
        /// <summary>
        /// Result of LaserWhere. None means the plane misses the airframe, and LaserCut then looks
        /// for a rotor blade instead.
        /// </summary>
        public enum LaserPart { None, Tail, Mast, Cabin }
        /// <summary>
        /// Payload handed to onHurt through Tell. The collider is left unset on StrikeAt lamp hits
        /// and on Heat hits.
        /// </summary>
        public struct Hit
        {
            public Zone zone;
            public Cause cause;
            public float force;
            public Vector3 at;
            public Vector3 dir;
            public Collider collider;
            public bool byPlayer;
        }
        /// <summary>
        /// Empty mesh that Off puts into a blade's MeshFilter so the renderer draws nothing. It is
        /// created lazily once and shared by every instance.
        /// </summary>
        private static Mesh _nothing;
        /// <summary>
        /// Original blade meshes saved by Off and put back by BladesMended. LaserBox and LaserBlade
        /// read from here first, because the filter may hold the empty mesh by then.
        /// </summary>
        private readonly Mesh[] _bladeFactory = new Mesh[4];
        /// <summary>
        /// Counts laser blade cuts. From the second cut on, LaserBlade marks the whole rotor as
        /// gone.
        /// </summary>
        private int _bladesCut;
        /// <summary>
        /// Time of the last accepted RotorStrike. It starts at -9 so that the 0.25 s gate lets the
        /// first strike through.
        /// </summary>
        private float _strikeAt = -9f;
        public SwingHeliRig rig;
        /// <summary>
        /// Listener for every hit that lands. With no listener, Take returns true only for Gunner
        /// hits, and Ours counts onDown instead.
        /// </summary>
        public Action<Hit> onHurt;
        /// <summary>
        /// A listener here makes Ours true and lets GoesDown call Flight.GoDown even when the
        /// flight does not fly herself.
        /// </summary>
        public Action<Zone> onDown;
        /// <summary>
        /// When false, GoesDown still marks the rig down and burning but never calls Flight.GoDown.
        /// </summary>
        public bool fallsByHerself = true;
        /// <summary>
        /// Fire level from 0 to 1 that drives the flames, smoke, roar and ground scorching in
        /// LateUpdate. It is raised to 0.85 on going down, set to 1 by Wreck and faded afterwards.
        /// </summary>
        public float Burning;
        /// <summary>
        /// A spared rig takes no damage through Account or Heat, cannot be laser-cut, and its crew
        /// is not blasted by StrikeAt.
        /// </summary>
        public bool spared;
        /// <summary>
        /// StrikeAt divides its incoming point, origin and radius by U, and HeliHalf multiplies by
        /// U before asking SwingOcean, so both convert between the two scales with this one value.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// Thresholds in the units of Account's force f. A pane holds 3 points of bullet force, a
        /// door 8, the tail fan 4, the rotor head 6 and the cockpit 1 after crew weighting.
        /// </summary>
        private const float PaneHolds = 3f;
        private const float DoorHolds = 8f;
        private const float FanHolds = 4f;
        private const float HeadHolds = 6f;
        private const float PilotHolds = 1f;
        /// <summary>
        /// Engine damage bands: from 2.5 the engine smokes, from 5 EnginePower falls linearly to
        /// zero at 11, and at 11 Account brings the rig down.
        /// </summary>
        private const float EngineSmokes = 2.5f;
        private const float EngineFails = 5f;
        private const float EngineDead = 11f;
        /// <summary>
        /// Total force, Gunner hits excluded, at which Account brings the rig down, or sets it
        /// alight when the flight is taken. LaserBlade and the fire spawn rate reuse the same
        /// value.
        /// </summary>
        private const float AllOfHer = 34f;
        /// <summary>
        /// Seconds over which a land wreck's Burning falls from 1 to 0.5. It then falls to 0 over
        /// 14 more seconds.
        /// </summary>
        private const float WreckBurns = 26f;
        /// <summary>
        /// Seconds of engine smoke after a land wreck, thinning from full rate to a quarter.
        /// </summary>
        private const float WreckSmokes = 75f;
        /// <summary>
        /// Remaining bullet strength for each pane, sized lazily by Panes(). A value of 0 marks the
        /// pane as shattered or gone with its door.
        /// </summary>
        private float[] _paneLeft;
        /// <summary>
        /// Crack decals for each pane. They are destroyed on shatter, on door loss and in Restore,
        /// so they never outlive their glass.
        /// </summary>
        private List<GameObject>[] _paneCracks;
        /// <summary>
        /// Force accumulated per zone, indexed by (int)Zone. Account reads it against the threshold
        /// constants.
        /// </summary>
        private readonly float[] _hurt = new float[12];
        /// <summary>
        /// Index 0 is the starboard door and index 1 the port door, both here and in _doorGone.
        /// </summary>
        private readonly float[] _doorHurt = new float[2];
        private readonly bool[] _doorGone = new bool[2];
        /// <summary>
        /// Four blade slots. Every blade loop is capped by this length as well as by
        /// rig.blades.Length.
        /// </summary>
        private readonly bool[] _bladeOff = new bool[4];
        private float _total;
        /// <summary>
        /// Builds toward 1. At 1, AddHeat ignites the engine if Ours; otherwise it holds heat at
        /// exactly 1, so the next addition tries again.
        /// </summary>
        private float _heat;
        /// <summary>
        /// Frame of the last accepted Heat call, so Heat counts at most once per frame.
        /// </summary>
        private int _heatFrame = -1;
        private float _litAt;
        /// <summary>
        /// Seconds from ignition until LateUpdate treats the engine fire as finished. Ignite draws
        /// it from 9–14 s.
        /// </summary>
        private float _fuse;
        private float _wreckAt;
        private bool _lit;
        /// <summary>
        /// Set when the wreck is in the sea, which skips charring, wreck smoke and the wreck
        /// burning curve.
        /// </summary>
        private bool _sea;
        /// <summary>
        /// While set, Shatter, LoseDoor, LoseTailRotor, LoseRotor, ThrowBlades and RotorStrike
        /// change state without dropping debris or playing sounds. Wreck sets it only around its
        /// pane loop.
        /// </summary>
        private bool _silent;
        private Quaternion _pilotRest = Quaternion.identity;
        /// <summary>
        /// Attribution flag passed to the crew as his: when they are struck, blasted or the pilot
        /// dies.
        /// </summary>
        private bool _his;
        /// <summary>
        /// Fractional spawn counters: each frame adds rate × dt, and whole units are spent as
        /// particles, so low rates still emit over time.
        /// </summary>
        private float _fireOwed;
        private float _smokeOwed;
        private float _fumeOwed;
        /// <summary>
        /// Last position and whether it is valid. LateUpdate builds _vel from it, and OnDisable
        /// clears the flag so no velocity is taken across the gap.
        /// </summary>
        private Vector3 _was;
        private bool _wasHas;
        /// <summary>
        /// Smoothed world velocity. Dropped parts, laser debris and fire trails inherit it.
        /// </summary>
        private Vector3 _vel;
        /// <summary>
        /// Shared property block, reused for every crack renderer to avoid allocations.
        /// </summary>
        private static MaterialPropertyBlock _block;
        private AudioSource _roar;
        private float _scorchAt;
        /// <summary>
        /// Times of the last blast and the last StrikeAt hit, used as 0.25 s and 0.3 s debounces.
        /// Both start at -9 so the first hit passes.
        /// </summary>
        private float _bigAt = -9f;
        private float _struckAt = -9f;
        /// <summary>
        /// The skin part list is built once, lazily, by Parts().
        /// </summary>
        private bool _partsMade;
        private readonly List<Part> _parts = new List<Part>(6);
        /// <summary>
        /// Set by Blow when a part has impacts not yet applied. LateUpdate then calls Bend.
        /// </summary>
        private bool _bent;
        /// <summary>
        /// At most two skin meshes are copied per frame. Parts beyond that keep _bent set and are
        /// copied on later frames.
        /// </summary>
        private const int CopiesAFrame = 2;
        private int _copyFrame = -1;
        private int _copies;
        /// <summary>
        /// Each charred renderer with its original materials, kept so Restore can put them back.
        /// </summary>
        private readonly List<(MeshRenderer r, Material[] kept)> _burnt = new List<(MeshRenderer r, Material[] kept)>(48);
        /// <summary>
        /// A network puppet is never laser-cut and never brought down locally; NetDown and NetWreck
        /// drive it instead.
        /// </summary>
        public bool netPuppet;
        /// <summary>
        /// Every enabled instance, filled by OnEnable and emptied by OnDisable and OnDestroy. Of
        /// and StrikeAt use it.
        /// </summary>
        public static readonly List<SwingHeliDamage> All = new List<SwingHeliDamage>(8);
        /// <summary>
        /// Scratch collections shared by all instances and used only inside Refine, which clears
        /// them before use; Refine must therefore never run for two parts at once.
        /// </summary>
        private static readonly HashSet<long> _marked = new HashSet<long>();
        private static readonly Dictionary<long, int> _mids = new Dictionary<long, int>(256);
        private static readonly List<int> _work = new List<int>(1024);
        private static readonly List<int> _made = new List<int>(2048);
        private static readonly List<int> _workSm = new List<int>(512);
        private static readonly List<int> _madeSm = new List<int>(1024);
        private const float FinFootY = 1f;
        /// <summary>
        /// Local z behind which tail vertices higher than y 1.0 count toward the fin box in
        /// LaserBox.
        /// </summary>
        private const float FinAftOf = -5.50f;
        /// <summary>
        /// Local probe points. LaserWhere and LaserFin test which side of a cut plane each one lies
        /// on.
        /// </summary>
        private static readonly Vector3 CabinMid = new Vector3(0f, 0f, 0.60f);
        private static readonly Vector3 BoomRoot = new Vector3(0f, 0.35f, -2.30f);
        private static readonly Vector3 MastFoot = new Vector3(0f, 1.25f, 0.35f);
        private static readonly Vector3 FinFoot = new Vector3(0f, 1.00f, -6.30f);
        private static readonly Vector3 FinTip = new Vector3(0f, 1.97f, -6.92f);
        /// <summary>
        /// Local points that must all lie on the fin foot's side of the plane for LaserFin to treat
        /// a cut as cleanly crossing the fin. If one lies across, the cut is moved level across the
        /// fin instead.
        /// </summary>
        private static readonly Vector3[] _finStays = {
            new Vector3(0f, 0.60f, -3.00f), new Vector3(0f, 0.30f, -5.20f),
            new Vector3(1.37f, 0.40f, -5.00f), new Vector3(-1.37f, 0.40f, -5.00f),
            new Vector3(1.31f, 0.75f, -5.15f), new Vector3(-1.31f, 0.75f, -5.15f),
            new Vector3(0f, -0.50f, -6.50f), new Vector3(0f, -0.25f, -6.62f),
            new Vector3(0f, 0.44f, -6.62f), new Vector3(0f, 0.44f, -5.90f),
            new Vector3(0f, 0.44f, -7.34f), new Vector3(0f, 1.10f, -6.62f),
            new Vector3(0f, 1.02f, -4.92f), new Vector3(0f, 0.86f, -7.33f),
        };

        /// <summary>
        /// Set by LaserFin and cleared by LaserMend. While it is set, FinYaw swings the airframe.
        /// </summary>
        public bool FinGone { get; private set; }

        /// <summary>
        /// Signed distance of a local point from the plane through at with normal n (n is expected
        /// to be unit length). Positive means the point lies on the side the normal faces.
        /// </summary>
        private float SideOf(Vector3 local, Vector3 at, Vector3 n)
            => Vector3.Dot(n, transform.TransformPoint(local) - at);

        /// <summary>
        /// Classifies a cut plane by which probe points lie across it from the cabin middle. Fan
        /// across but boom root not gives Tail, a cut through the boom; hub across but mast foot
        /// and fan not gives Mast. Any of fan, hub or boom root across, or the nose or belly probe
        /// across, gives Cabin; otherwise None. For example, a plane at z = -4 facing +z has the
        /// cabin middle (z 0.6) and boom root (z -2.3) on the plus side, so it gives Tail if the
        /// fan lies behind it.
        /// </summary>
        public LaserPart LaserWhere(Vector3 at, Vector3 n)
        {
            n.Normalize();
            float tailFrame = SideOf(SwingHeliShape.Fan, at, n);
            float boomRoot = SideOf(BoomRoot, at, n);
            float fin = SideOf(CabinMid, at, n);
            float hub = SideOf(SwingHeliShape.Hub, at, n);
            float hubFoot = SideOf(MastFoot, at, n);
            bool aft = fin > 0f;
            if (tailFrame > 0f != aft && boomRoot > 0f == aft) return LaserPart.Tail;
            if (hub > 0f != aft && hubFoot > 0f == aft && tailFrame > 0f == aft) return LaserPart.Mast;
            if (tailFrame > 0f != aft || hub > 0f != aft || boomRoot > 0f != aft) return LaserPart.Cabin;
            if (SideOf(new Vector3(0f, 0f, 3.2f), at, n) > 0f != aft) return LaserPart.Cabin;
            return SideOf(new Vector3(0f, -1.627f, 0.2f), at, n) > 0f != aft
                ? LaserPart.Cabin : LaserPart.None;
        }

        /// <summary>
        /// Laser cuts need a rig, an intact and unspared airframe, a local non-puppet outside a
        /// network room, and a flight nobody has taken.
        /// </summary>
        public bool LaserMay => rig != null && !IsWreck && !spared && !netPuppet
                                && !SwingNet.InRoom && (rig.Flight == null || !rig.Flight.Taken);

        /// <summary>
        /// Registers laser targets: the body (part 0) and the tail (part 1) always, and the fin
        /// (part 3) only while neither fin nor tail has been cut. With the rotor turning faster
        /// than 0.1 the rotor is one disc target (part 2); slower, each remaining blade is its own
        /// target, numbered 10 + index.
        /// </summary>
        public void LaserParts(List<SwingLaserTargets.Other> into)
        {
            if (rig == null) return;
            var r = transform;
            into.Add(new SwingLaserTargets.Other { root = r, kind = SwingLaserTargets.Kind.Heli, who = this,
                part = 0, reach = 6f });
            into.Add(new SwingLaserTargets.Other { root = r, kind = SwingLaserTargets.Kind.Heli, who = this,
                part = 1, reach = 9f });
            if (!_laserFinOff && !_laserTailOff) into.Add(new SwingLaserTargets.Other { root = r,
                kind = SwingLaserTargets.Kind.Heli, who = this, part = 3, reach = 9f });
            if (RotorGone || rig.blades == null) return;
            if (rig.Turning > 0.1f)
            {
                into.Add(new SwingLaserTargets.Other { root = r, kind = SwingLaserTargets.Kind.Heli,
                    who = this, part = 2, reach = 8.5f, noCarve = true });
                return;
            }
            for (int i = 0; i < rig.blades.Length && i < _bladeOff.Length; i++)
                if (!_bladeOff[i] && rig.blades[i] != null)
                    into.Add(new SwingLaserTargets.Other { root = rig.blades[i],
                        kind = SwingLaserTargets.Kind.Heli, who = this, part = 10 + i,
                        reach = 6f, noCarve = true });
        }

        /// <summary>
        /// Local bounds for a laser target part. Blade parts use the saved or current blade mesh,
        /// and the disc is a flat 11 × 1 × 11 box on the rotor head. The body, tail and fin boxes
        /// are built once from the readable skin meshes and cached, then clipped to fixed limits on
        /// each call.
        /// </summary>
        public Bounds LaserBox(int part)
        {
            // Without a rig there is nothing to measure, so one fixed box covering the whole
            // airframe is returned.
            if (rig == null) return new Bounds(new Vector3(0f, 0f, -0.8f), new Vector3(3.0f, 3.6f, 12.5f));
            if (part >= 10)
            {
                int i = part - 10;
                var bladeMesh = rig.bladeR != null && i < rig.bladeR.Length && rig.bladeR[i] != null
                    ? rig.bladeR[i].GetComponent<MeshFilter>() : null;
                var bm = i < _bladeFactory.Length && _bladeFactory[i] != null ? _bladeFactory[i]
                       : bladeMesh != null ? bladeMesh.sharedMesh : null;
                return bm != null && bm.vertexCount > 0 ? bm.bounds
                    : new Bounds(new Vector3(3.025f, 0f, 0f), new Vector3(4.95f, 0.12f, 0.50f));
            }
            var rotor = rig.MainRotor != null ? transform.InverseTransformPoint(rig.MainRotor.position)
                      : SwingHeliShape.Hub;
            if (part == 2)
                return new Bounds(rotor, new Vector3(EngineDead, 1f, EngineDead));
            // First call: sort every skin vertex, in heli-local space, into the body (0), tail (1)
            // or fin (2) box.
            if (_laserPartBox == null)
            {
                _laserPartBox = new Bounds[3];
                bool[] ok = new bool[3];
                var w2l = transform.worldToLocalMatrix;
                var vs = new List<Vector3>(4096);
                foreach (var r in new[] { rig.hullSkin, rig.deckSkin, rig.skidSkin,
                                          rig.doorSkinS, rig.doorSkinP, rig.tailSkin })
                {
                    var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    var m = w2l * r.transform.localToWorldMatrix;
                    vs.Clear(); mf.sharedMesh.GetVertices(vs);
                    for (int i = 0; i < vs.Count; i++)
                    {
                        var q = m.MultiplyPoint3x4(vs[i]);
                        // Vertices behind the boom root (z < -2.3) belong to the tail. For
                        // example, (0, 0.5, -4) goes to the tail and (0, 0, 1) to the body.
                        int on = q.z < BoomRoot.z ? 1 : 0;
                        // High vertices far aft also feed the fin box, and those above y 1.1 are
                        // left out of the tail box. A vertex at (0, 1.5, -6) therefore lands in
                        // the fin box only.
                        if (on == 1 && q.y > 1.0f && q.z < FinAftOf)
                        { if (!ok[2]) { _laserPartBox[2] = new Bounds(q, Vector3.zero); ok[2] = true; }
                          else _laserPartBox[2].Encapsulate(q); }
                        if (on == 1 && q.y > 1.1f) continue;
                        if (!ok[on]) { _laserPartBox[on] = new Bounds(q, Vector3.zero); ok[on] = true; }
                        else _laserPartBox[on].Encapsulate(q);
                    }
                }
                // Fallback boxes for any part whose meshes were missing or unreadable.
                if (!ok[0]) _laserPartBox[0] = new Bounds(new Vector3(0f, -0.15f, 0.50f), new Vector3(2.30f, 2.90f, 5.6f));
                if (!ok[1]) _laserPartBox[1] = new Bounds(new Vector3(0f, 0.45f, -4.60f), new Vector3(0.90f, 0.90f, 4.6f));
                if (!ok[2]) _laserPartBox[2] = new Bounds(new Vector3(0f, 1.5f, -6.6f), new Vector3(0.30f, 1.05f, 1.45f));
                // The fin box is stretched up to the beacon top and made at least 0.3 wide, so a
                // thin fin mesh still gives a hittable box.
                var fn = _laserPartBox[2];
                fn.Encapsulate(SwingHeliShape.BeaconTop + Vector3.up * 0.08f);
                fn.SetMinMax(new Vector3(Mathf.Min(fn.min.x, -0.15f), fn.min.y, fn.min.z),
                             new Vector3(Mathf.Max(fn.max.x, 0.15f), fn.max.y, fn.max.z));
                _laserPartBox[2] = fn;
            }
            if (part == 3) return _laserPartBox[2];
            // The returned box is a copy, so the Encapsulate and Within calls below never grow the
            // cache.
            var box = _laserPartBox[part == 1 ? 1 : 0];
            if (part == 1)
            {
                var tr = rig.TailRotor != null ? transform.InverseTransformPoint(rig.TailRotor.position)
                                                : SwingHeliShape.Fan;
                // The tail box takes in the tail rotor, then is clipped from 1.2 behind the fan
                // forward to just past the boom root.
                box.Encapsulate(new Bounds(tr, new Vector3(0.45f, 1.12f, 1.12f)));
                box = Within(box, new Vector3(-1.8f, -0.8f, tr.z - 1.2f), new Vector3(1.8f, 1.2f, BoomRoot.z + 0.1f));
            }
            else
            {
                // The body box takes in the rotor head, then is clipped from just behind the boom
                // root up to 0.4 above the rotor.
                box.Encapsulate(new Bounds(rotor - Vector3.up * 0.25f, new Vector3(0.6f, 0.5f, 0.6f)));
                box = Within(box, new Vector3(-2f, -2.027f, BoomRoot.z - 0.1f),
                             new Vector3(2f, rotor.y + 0.4f, 5f));
            }
            // Asks SwingLaserCarve to keep the rotors, the pilot and the disc, beam and glare
            // renderers whole.
            SwingLaserCarve.KeepWhole(rig.MainRotor); SwingLaserCarve.KeepWhole(rig.TailRotor);
            SwingLaserCarve.KeepWhole(rig.Pilot);
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && (r == rig.disc || r == rig.fanDisc || r == rig.beam || r == rig.glare
                                  || r.name == "Shaft" || r.name == "Glare"))
                    SwingLaserCarve.KeepWhole(r.transform);
            return box;
        }

        /// <summary>
        /// Intersects b with the box lo..hi. When they do not overlap, max is pushed to at least
        /// min + 0.1 so the result is never inverted or empty; for example, b from x -3 to 3
        /// against -1.8 to 1.8 becomes -1.8 to 1.8.
        /// </summary>
        private static Bounds Within(Bounds b, Vector3 lo, Vector3 hi)
        {
            var mn = Vector3.Max(b.min, lo);
            var mx = Vector3.Min(b.max, hi);
            mx = Vector3.Max(mx, mn + Vector3.one * 0.1f);
            var o = new Bounds();
            o.SetMinMax(mn, mx);
            return o;
        }

        /// <summary>
        /// Laser cut against a known target part from LaserParts. Body hits go to the mast or the
        /// cabin, and the disc looks for the blade the plane crosses now or is about to cross. A
        /// blade part whose blade is already off, or whose rotor has gone, falls back to the
        /// generic LaserCut.
        /// </summary>
        public bool LaserCutPart(int part, Vector3 at, Vector3 n, Vector3 along)
        {
            if (!LaserMay || n.sqrMagnitude < 1e-8f) return false;
            n.Normalize();
            switch (part)
            {
                case 0:
                    return LaserWhere(at, n) == LaserPart.Mast ? LaserMast(at, along) : LaserCabin(at, n, along);
                case 1: return LaserTail(at, n, along);
                case 3: return LaserFin(at, n, along);
                case 2:
                    {
                        int b = BladeCrossed(at, n);
                        if (b < 0) b = BladeComingRound(ref at, ref n);
                        return b >= 0 && LaserBlade(b, at, n, along);
                    }
                default:
                    {
                        int i = part - 10;
                        return i >= 0 && rig.blades != null && i < rig.blades.Length && i < _bladeOff.Length
                            && !_bladeOff[i] && !RotorGone ? LaserBlade(i, at, n, along) : LaserCut(at, n, along);
                    }
            }
        }

        /// <summary>
        /// Laser cut with no known part: LaserWhere picks the cut. When the plane misses the
        /// airframe, a blade is tried, and one turning into the plane is searched for only while
        /// the rotor turns faster than 0.05.
        /// </summary>
        public bool LaserCut(Vector3 at, Vector3 n, Vector3 along)
        {
            if (!LaserMay || n.sqrMagnitude < 1e-8f) return false;
            n.Normalize();
            switch (LaserWhere(at, n))
            {
                case LaserPart.Tail: return LaserTail(at, n, along);
                case LaserPart.Mast: return LaserMast(at, along);
                case LaserPart.Cabin: return LaserCabin(at, n, along);
                default:
                    {
                        int b = BladeCrossed(at, n);
                        if (b < 0 && rig.Turning > 0.05f) b = BladeComingRound(ref at, ref n);
                        return b >= 0 && LaserBlade(b, at, n, along);
                    }
            }
        }

        /// <summary>
        /// Cuts the rotor mast: every remaining blade is thrown at a speed scaled by rotor turning,
        /// so Turning 0.5 throws at 16 × 0.7 = 11.2. asked makes GoesDown act even when Ours is
        /// false.
        /// </summary>
        private bool LaserMast(Vector3 at, Vector3 along)
        {
            if (RotorGone) return false;
            var dir = along.sqrMagnitude > 1e-6f ? along.normalized : transform.right;
            RotorGone = true;
            ThrowBlades(4, 16f * Mathf.Clamp01(rig.Turning + 0.2f));
            rig.bladesGone = true;
            if (rig.disc != null) rig.disc.enabled = false;
            SwingFire.Sparks(at, 24, 7f);
            SwingSfx.Scene("car_crash", at, 0.9f, 30f, 22000f);
            Debug.Log("[SWING] heli · the beam cut her mast: her head and blades leave her, and she drops");
            GoesDown(Zone.MainRotor, dir, asked: true);
            return true;
        }

        /// <summary>
        /// A blade counts as crossed when its span from local x 0.7 to 5.4 has its two ends on
        /// opposite sides of the plane. The first such blade index is returned, or -1.
        /// </summary>
        private int BladeCrossed(Vector3 at, Vector3 n)
        {
            if (rig == null || rig.blades == null || RotorGone) return -1;
            for (int i = 0; i < rig.blades.Length && i < _bladeOff.Length; i++)
            {
                if (_bladeOff[i] || rig.blades[i] == null) continue;
                var a = rig.blades[i].TransformPoint(new Vector3(0.7f, 0f, 0f));
                var b = rig.blades[i].TransformPoint(new Vector3(5.4f, 0f, 0f));
                if (Vector3.Dot(n, a - at) > 0f != Vector3.Dot(n, b - at) > 0f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns the cut plane (point and normal) about the rotor axis in 5° steps, up to a full
        /// turn of 72 steps, until it crosses a blade. The turned plane is written back through the
        /// ref parameters so the cut is made where that blade lies now.
        /// </summary>
        private int BladeComingRound(ref Vector3 at, ref Vector3 n)
        {
            if (rig == null || rig.MainRotor == null || rig.blades == null || RotorGone) return -1;
            var hub = rig.MainRotor.position;
            var axis = rig.MainRotor.up;
            const int popsB = 5;
            for (int step = 1; step <= 360 / popsB; step++)
            {
                var rot = Quaternion.AngleAxis(step * popsB, axis);
                var round = hub + rot * (at - hub);
                var dwg = rot * n;
                int b = BladeCrossed(round, dwg);
                if (b >= 0) { at = round; n = dwg; return b; }
            }
            return -1;
        }

        /// <summary>
        /// Cuts one blade. The blade mesh is copied onto a throwaway object posed like the blade
        /// renderer, that object is split, then destroyed. Of the two results, far is stripped of
        /// physics and hung on the blade as a stub that follows its renderer, and near is flung as
        /// debris. Afterwards the blade slot is emptied by Off.
        /// </summary>
        private bool LaserBlade(int k, Vector3 at, Vector3 n, Vector3 along)
        {
            var r = rig.bladeR[k];
            var blade = rig.blades[k];
            if (r == null || blade == null) return false;
            var mf = r.GetComponent<MeshFilter>();
            var mesh = _bladeFactory[k] != null ? _bladeFactory[k] : mf != null ? mf.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) return false;
            var cutter = new GameObject("Rotor blade (stand-in)");
            cutter.layer = r.gameObject.layer == 6 ? 0 : r.gameObject.layer;
            cutter.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
            cutter.transform.localScale = r.transform.lossyScale;
            var skin = new GameObject("Rotor blade steel") { layer = cutter.layer };
            skin.transform.SetParent(cutter.transform, false);
            skin.AddComponent<MeshFilter>().sharedMesh = mesh;
            var skinR = skin.AddComponent<MeshRenderer>();
            skinR.sharedMaterials = r.sharedMaterials;
            SwingAnatomy.MarkOwn(transform, skinR, "rotorBlade");
            bool cut = SwingPlaneCut.Cut(cutter.transform, at, n, _vel, AllOfHer,
                SwingPlaneCut.Inside.Section, -1f, out var aft, out var fore);
            UnityEngine.Object.Destroy(cutter);
            if (!cut || aft == null || fore == null) return false;
            // Decides which piece is near and which is far by the side of the plane the blade's
            // local point x 5.5 lies on.
            bool foreIsPlus = Vector3.Dot(n, blade.TransformPoint(new Vector3(5.5f, 0f, 0f)) - at) > 0f;
            var near = foreIsPlus ? aft : fore;
            var far = foreIsPlus ? fore : aft;
            var fRb = far.GetComponent<Rigidbody>();
            // The body is made kinematic before Destroy so it cannot move during the frame that is
            // left before removal.
            if (fRb != null) { fRb.isKinematic = true; UnityEngine.Object.Destroy(fRb); }
            foreach (var col in far.GetComponentsInChildren<Collider>()) { col.enabled = false; UnityEngine.Object.Destroy(col); }
            var slicePiece = far.GetComponent<SwingAnatomySlice.SlicePiece>();
            if (slicePiece != null) UnityEngine.Object.Destroy(slicePiece);
            var cutGlow = far.GetComponent<SwingPlaneCut.CutGlow>();
            if (cutGlow != null) cutGlow.keep = true;
            far.transform.SetParent(blade, true);
            far.AddComponent<FollowBlade>().blade = r;
            _laserStubs.Add(far);
            Off(k);
            var nearC = near.GetComponentsInChildren<Collider>();
            // The flung piece ignores every live collider of the airframe, so it cannot knock
            // against the helicopter it left.
            foreach (var other in GetComponentsInChildren<Collider>())
                if (SwingLaserTargets.Live(other))
                    for (int j = 0; j < nearC.Length; j++)
                        if (SwingLaserTargets.Live(nearC[j]))
                            Physics.IgnoreCollision(nearC[j], other);
            var rb = near.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var tip = blade.right;
                // Velocity is the heli's own, plus the blade's tangential sweep scaled by the cut
                // radius over 5.5, plus a little outward and upward. At full turning and radius
                // 2.75, the sweep adds 32 × 0.5 × 1.6 = 25.6.
                var sweep = Vector3.Cross(tip, transform.up).normalized;
                float radius = Mathf.Max(0.5f, Vector3.Dot(at - blade.position, tip));
                float sweepSpeed = 32f * Mathf.Clamp01(rig.Turning + 0.15f);
                rb.linearVelocity = _vel + sweep * sweepSpeed * (radius / 5.5f) * 1.6f + tip * 2.5f
                                    + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f);
                rb.angularVelocity = transform.up * UnityEngine.Random.Range(4f, 9f)
                                     + tip * UnityEngine.Random.Range(-3f, 3f);
                var deb = near.AddComponent<SwingDebris>();
                deb.stuff = SwingBreakable.Stuff.Metal; deb.lands = SwingDebris.Lands.CarPart;
            }
            SwingFire.Sparks(at, 18, 7f);
            SwingSfx.Scene("impact_sheetmetal", at, 1f, 30f, 22000f);
            _bladesCut++;
            Debug.Log("[SWING] heli · the beam cut a blade of her rotor"
                      + (_bladesCut >= 2 ? ": nothing holds her up" : ": her rotor shakes itself apart and she goes down"));
            var dir = along.sqrMagnitude > 1e-6f ? along.normalized : transform.right;
            // The first cut blade brings the rig down but leaves RotorGone false; from the second
            // cut on, the whole rotor counts as gone.
            if (_bladesCut >= 2)
            {
                RotorGone = true; rig.bladesGone = true;
                if (rig.disc != null) rig.disc.enabled = false;
            }
            GoesDown(Zone.MainRotor, dir, asked: true);
            return true;
        }

        /// <summary>
        /// Marks the blade slot off and swaps in the empty mesh. The original mesh is saved only
        /// the first time, so a second call cannot save the empty one over it.
        /// </summary>
        private void Off(int k)
        {
            if (rig.bladeR == null || k >= rig.bladeR.Length || rig.bladeR[k] == null) return;
            _bladeOff[k] = true;
            var mf = rig.bladeR[k].GetComponent<MeshFilter>();
            if (mf != null && _bladeFactory[k] == null)
            {
                _bladeFactory[k] = mf.sharedMesh;
                mf.sharedMesh = _nothing != null ? _nothing : (_nothing = new Mesh { name = "no blade" });
            }
        }

        /// <summary>
        /// A blade hit something at at. The remaining blade whose local point x 4.4 is nearest
        /// breaks off, with 0.25 s between strikes. When one or no blade is left, the rest are
        /// thrown and the rotor counts as gone; for example, a third strike on four blades leaves
        /// one, which is then thrown too.
        /// </summary>
        public void RotorStrike(Vector3 at)
        {
            if (rig == null || rig.blades == null || RotorGone || Time.time - _strikeAt < 0.25f) return;
            _strikeAt = Time.time;
            int pick = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < rig.blades.Length && i < _bladeOff.Length; i++)
            {
                if (_bladeOff[i] || rig.blades[i] == null) continue;
                float d = (rig.blades[i].TransformPoint(new Vector3(4.4f, 0f, 0f)) - at).sqrMagnitude;
                if (d < nearest) { nearest = d; pick = i; }
            }
            if (pick < 0) return;
            var blade = rig.blades[pick];
            if (!_silent && rig.bladeR[pick] != null)
            {
                rig.bladeR[pick].enabled = true;
                var tip = blade.right;
                var sweep = Vector3.Cross(tip, transform.up);
                Drop(blade, "Rotor blade steel",
                     sweep * 12f + tip * 4f + Vector3.up * UnityEngine.Random.Range(0f, 3f),
                     transform.up * UnityEngine.Random.Range(4f, 8f), 34f);
            }
            Off(pick);
            SwingFire.Sparks(at, 16, 7f);
            SwingSfx.Scene("impact_sheetmetal", at, 1f, WreckBurns, 22000f);
            // Counts over all four slots; slots with no blade object never become off, so they
            // count as left.
            int left = 0;
            for (int i = 0; i < _bladeOff.Length; i++) if (!_bladeOff[i]) left++;
            Debug.Log($"[SWING] heli · a blade struck and broke off ({left} left)");
            if (left <= 1)
            {
                ThrowBlades(4, 10f);
                RotorGone = true; rig.bladesGone = true;
                if (rig.disc != null) rig.disc.enabled = false;
            }
        }

        /// <summary>
        /// Puts back every blade mesh Off replaced and clears the laser cut count. Blade slots
        /// themselves are re-enabled by Restore.
        /// </summary>
        private void BladesMended()
        {
            _bladesCut = 0;
            if (rig == null || rig.bladeR == null) return;
            for (int i = 0; i < _bladeFactory.Length && i < rig.bladeR.Length; i++)
            {
                if (_bladeFactory[i] == null) continue;
                var mf = rig.bladeR[i] != null ? rig.bladeR[i].GetComponent<MeshFilter>() : null;
                if (mf != null) mf.sharedMesh = _bladeFactory[i];
                _bladeFactory[i] = null;
            }
        }

        /// <summary>
        /// Power fraction from 0 to 1: the lower of engine damage (1 up to 5 damage, 0 at 11) and
        /// fire time left. With a 10 s fuse the fire term reaches 0 after about 8.7 s, because
        /// elapsed/fuse is scaled by 1.15.
        /// </summary>
        public float EnginePower
        {
            get
            {
                if (IsWreck) return 0f;
                float sick = 1f - Mathf.InverseLerp(EngineFails, EngineDead, _hurt[(int)Zone.Engine]);
                float fire = _lit ? Mathf.Clamp01(1f - (Time.time - _litAt) / Mathf.Max(0.5f, _fuse) * 1.15f) : 1f;
                return Mathf.Min(sick, fire);
            }
        }

        public bool OnFire => _lit;
        public bool TailRotorGone { get; private set; }
        public bool RotorGone { get; private set; }
        public bool PilotDown { get; private set; }
        public bool Down { get; private set; }
        public Zone DownBy { get; private set; }
        public bool IsWreck { get; private set; }
        public float Taken => _total;

        /// <summary>
        /// Until this time, Take ignores Round hits travelling away from the heli's centre, so
        /// shots fired from the airframe do not hurt it.
        /// </summary>
        private float _ownFireUntil = -9f;
        public void OwnFire(float seconds = 0.3f) => _ownFireUntil = Time.time + seconds;

        /// <summary>
        /// Joins the All registry and registers this transform with SwingAnatomy under "heli".
        /// </summary>
        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            SwingAnatomy.Register(transform, "heli", SwingAnatomyCar.MakeHeli);
        }

        private void OnDisable() { All.Remove(this); _wasHas = false; }

        /// <summary>
        /// The bent skin meshes are per-instance copies, so they are destroyed with the component,
        /// along with the fire loop's object.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i].owned != null) Destroy(_parts[i].owned);
            if (_roar != null) Destroy(_roar.gameObject);
        }

        /// <summary>
        /// The All.Count check skips the hierarchy walk when no helicopter exists.
        /// </summary>
        public static SwingHeliDamage Of(Collider col) =>
            col == null || All.Count == 0 ? null : col.GetComponentInParent<SwingHeliDamage>();

        /// <summary>
        /// Bullet entry point: a force of 2.5 or more counts as a blast, anything less as a round.
        /// Hits are credited to the player.
        /// </summary>
        public static bool Shot(Collider col, Vector3 at, Vector3 dir, float force)
        {
            var h = Of(col);
            return h != null && h.rig != null && h.Take(col, at, dir, force, force >= 2.5f ? Cause.Blast : Cause.Round, true);
        }

        /// <summary>
        /// Area damage. Each rig within radius + 9 of the point takes its nearest airframe point; a
        /// rig farther than radius, or hit in the last 0.3 s, is skipped. Force is max(0.5, damage)
        /// × clamp(force / 160, 0.1, 1.6), scaled with falloff from 1 at the centre down to 0.4 at
        /// the edge. For example, radius 4, distance 2, damage 6 and force 160 give k 0.7 and f
        /// 4.2.
        /// </summary>
        public static int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource,
                                   float force, float damage, bool falloff, bool byPlayer)
        {
            if (All.Count == 0) return 0;
            var p = pointSource / U;
            var o = originSource / U;
            float radius = radiusSource / U;
            int hit = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var h = All[i];
                if (h == null || h.rig == null || !h.isActiveAndEnabled || h.IsWreck) continue;
                if ((h.transform.position - p).sqrMagnitude > (radius + 9f) * (radius + 9f)) continue;
                var at = h.Nearest(p, out var zone, out var part);
                float dist = (at - p).magnitude;
                if (dist > radius || Time.time - h._struckAt < 0.3f) continue;
                h._struckAt = Time.time;
                float k = falloff ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(dist / radius)) : 1f;
                var dir = at - o;
                dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.down;
                if (h.rig.SearchlightAlive && h.rig.SearchHead != null)
                {
                    var lamp = h.rig.SearchHead.position;
                    // The searchlight is hit within a small radius: with falloff, at most 0.3 ×
                    // radius or 3; without, at most radius or 0.8, plus 0.25 of slack. A
                    // non-falloff strike that hits the lamp goes no further.
                    float lampR = falloff ? Mathf.Min(radius * 0.3f, 3f) : Mathf.Min(radius, 0.8f);
                    if ((lamp - p).magnitude <= lampR + 0.25f)
                    {
                        h.rig.ShootOutSearchlight(lamp, dir);
                        h.Tell(new Hit { zone = Zone.Searchlight, cause = Cause.Power, force = 1f,
                            at = lamp, dir = dir, collider = h.rig.lampCollider, byPlayer = byPlayer });
                        hit++;
                        if (!falloff) continue;
                    }
                }
                float f = Mathf.Max(0.5f, damage) * Mathf.Clamp(force / 160f, 0.1f, 1.6f) * k;
                h._his = byPlayer;
                float burstR = falloff ? Mathf.Min(radius * 0.3f, 2f) : 0.6f;
                // Small lamps and crew within the burst radius are hit as well, and the force then
                // goes through Account and onHurt like any other hit.
                if (h.rig.PutOutLampsNear(p, burstR, dir) > 0)
                    h.Tell(new Hit { zone = Zone.Lamp, cause = Cause.Power, force = 1f, at = p, dir = dir, byPlayer = byPlayer });
                if (h.rig.Crew != null && !h.spared)
                    h.rig.Crew.Blast(p, burstR, dir, Mathf.Max(1f, f), byPlayer);
                h.Account(zone, part, at, dir, f, Cause.Power);
                h.Tell(new Hit { zone = zone, cause = Cause.Power, force = f, at = at, dir = dir, collider = part, byPlayer = byPlayer });
                hit++;
            }
            return hit;
        }

        /// <summary>
        /// Fire damage, taken at most once per frame and ignored on wrecks or spared rigs. The heat
        /// goes to AddHeat, and listeners see it as a Hull fire hit at twice the amount.
        /// </summary>
        public void Heat(float amount, bool player)
        {
            if (IsWreck || spared || amount <= 0f || _heatFrame == Time.frameCount) return;
            _heatFrame = Time.frameCount;
            AddHeat(amount);
            Tell(new Hit { zone = Zone.Hull, cause = Cause.Fire, force = amount * 2f,
                at = transform.position, dir = Vector3.up, byPlayer = player });
        }

        /// <summary>
        /// Applies one hit on a collider. Returns true when the hit belongs to the helicopter.
        /// Every early exit returns true, but once the damage is applied and no onHurt listener
        /// exists, only a Gunner hit returns true.
        /// </summary>
        public bool Take(Collider col, Vector3 at, Vector3 dir, float force, Cause cause, bool byPlayer)
        {
            if (rig == null) return false;
            // Rounds and blasts take their attribution from SwingCabCrew.HisRound; power hits
            // count as his only when byPlayer is set.
            _his = cause == Cause.Round || cause == Cause.Blast ? SwingCabCrew.HisRound
                 : cause == Cause.Power && byPlayer;
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            // A wreck takes no more damage, but its crew bodies can still be struck and killed.
            if (IsWreck)
            {
                if (rig.Crew != null && rig.Crew.Owns(col, out _)) rig.Crew.Struck(col, at, d, force, killing: true, his: _his);
                return true;
            }
            var zone = ZoneOf(col, at);
            if (cause == Cause.Round && Time.time < _ownFireUntil && Vector3.Dot(d, at - transform.position) > 0f)
                return true;
            if (zone == Zone.Searchlight)
            {
                if (rig.SearchlightAlive) { rig.ShootOutSearchlight(at, d); Tell(new Hit { zone = zone, cause = cause, force = force, at = at, dir = d, collider = col, byPlayer = byPlayer }); }
                return true;
            }
            if (zone == Zone.Lamp)
            {
                if (rig.ShootOutLamp(col, at, d)) Tell(new Hit { zone = zone, cause = cause, force = force, at = at, dir = d, collider = col, byPlayer = byPlayer });
                return true;
            }
            // Blasts are debounced to one per 0.25 s, and a blast within 3.2 of the searchlight
            // head also knocks it out.
            if (cause == Cause.Blast)
            {
                if (Time.time - _bigAt < 0.25f) return true;
                _bigAt = Time.time;
                if (rig.SearchlightAlive && rig.SearchHead != null && (rig.SearchHead.position - at).sqrMagnitude < 3.2f * 3.2f)
                    rig.ShootOutSearchlight(rig.SearchHead.position, d);
            }
            SwingAnatomy.HurtAt(transform, at, d, force, round: cause == Cause.Round);
            Account(zone, col, at, d, force, cause);
            if (onHurt == null) return zone == Zone.Gunner;
            Tell(new Hit { zone = zone, cause = cause, force = force, at = at, dir = d, collider = col, byPlayer = byPlayer });
            return true;
        }

        /// <summary>
        /// A listener that throws is logged, and the damage path carries on.
        /// </summary>
        private void Tell(Hit h)
        {
            var act = onHurt;
            if (act == null) return;
            try { act(h); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Maps a collider to a zone. The order matters: the searchlight collider wins over crew,
        /// crew over lamps, and so on down to Hull. On the tail collider, a point within 0.8 of the
        /// fan counts as the tail rotor.
        /// </summary>
        public Zone ZoneOf(Collider col, Vector3 at)
        {
            if (rig == null || col == null) return Zone.Hull;
            if (col == rig.lampCollider) return Zone.Searchlight;
            if (rig.Crew != null && rig.Crew.Owns(col, out var role))
                return role != SwingHeliCrew.Role.Gunner ? Zone.Cockpit : Zone.Gunner;
            if (rig.LampOf(col) != null) return Zone.Lamp;
            if (col == rig.engineSolid) return Zone.Engine;
            if (col == rig.tailSolid)
                return (transform.InverseTransformPoint(at) - SwingHeliShape.Fan).sqrMagnitude < 0.8f * 0.8f
                    ? Zone.TailRotor : Zone.Tail;
            if (col == rig.headSolid) return Zone.MainRotor;
            if (col == rig.pilotSolid) return Zone.Cockpit;
            if (col == rig.skidSolid) return Zone.Skids;
            if (col == rig.doorSolidS || col == rig.doorSolidP) return Zone.Door;
            if (rig.paneSolids.Contains(col)) return Zone.Glass;
            return Zone.Hull;
        }

        /// <summary>
        /// Nearest airframe point for area hits, from two local boxes: a body box and a thin boom
        /// box. The closer clamp wins, and the zone follows from its place. For example, local (0,
        /// 0.5, -5) clamps to (0, 0.5, -1.6) on the body but lies inside the boom box, so it is
        /// Tail, or TailRotor if within 1 of the fan.
        /// </summary>
        private Vector3 Nearest(Vector3 point, out Zone zone, out Collider part)
        {
            var lp = transform.InverseTransformPoint(point);
            var body = new Vector3(Mathf.Clamp(lp.x, -1.15f, 1.15f),
                                   Mathf.Clamp(lp.y, -1.627f, 1.95f),
                                   Mathf.Clamp(lp.z, -1.6f, 4.25f));
            var boom = new Vector3(Mathf.Clamp(lp.x, -0.45f, 0.45f),
                                   Mathf.Clamp(lp.y, -0.1f, 1.75f),
                                   Mathf.Clamp(lp.z, -7.2f, -1.6f));
            bool atBoom = (boom - lp).sqrMagnitude < (body - lp).sqrMagnitude;
            var r = atBoom ? boom : body;
            zone = atBoom
                ? ((r - SwingHeliShape.Fan).sqrMagnitude < 1f ? Zone.TailRotor : Zone.Tail)
                : r.y > 1.05f ? Zone.Engine
                : r.y < -1.2f ? Zone.Skids : Zone.Hull;
            part = atBoom ? rig.tailSolid : zone == Zone.Engine ? rig.engineSolid
                 : zone == Zone.Skids ? rig.skidSolid : rig.hullSolid;
            return transform.TransformPoint(r);
        }

        private bool Aloft => rig.Flight != null && rig.Flight.Aloft;

        /// <summary>
        /// True when this component, not a player flying the rig, owns its fate: when there is a
        /// down listener, no flight, a self-flying flight, or a grounded one. When false, tail,
        /// rotor and pilot losses are skipped, heat is held at 1, and GoesDown waits for asked.
        /// </summary>
        private bool Ours => onDown != null || rig.Flight == null || rig.Flight.FliesHerself || !rig.Flight.Aloft;

        /// <summary>
        /// Adds force f to the zone and applies what crossing each threshold causes. Then it dents
        /// the skin for hull-like zones, and a non-bullet hit also breaks nearby panes and doors,
        /// puts out lamps and blasts the crew. Finally the running total is checked against 34.
        /// </summary>
        private void Account(Zone zone, Collider col, Vector3 at, Vector3 d, float f, Cause cause)
        {
            if (IsWreck || spared || f <= 0f) return;
            if (zone != Zone.Gunner) _total += f;
            bool bullet = cause == Cause.Round;
            switch (zone)
            {
                case Zone.Glass: Pane(rig.paneSolids.IndexOf(col), at, d, f, cause); break;
                case Zone.Engine:
                    // Bullets heat the engine more (0.11 per force point) than other hits (0.07),
                    // so about nine unit rounds ignite it from cold.
                    _hurt[(int)zone] += f; AddHeat(f * (bullet ? 0.11f : 0.07f));
                    if (!Down && _hurt[(int)zone] >= EngineDead) GoesDown(Zone.Engine, d); break;
                case Zone.TailRotor:
                    _hurt[(int)zone] += f; if (_hurt[(int)zone] >= FanHolds) LoseTailRotor(d); break;
                case Zone.Tail:
                    // A quarter of tail damage also counts against the tail rotor, so 16 force on
                    // the boom alone loses the fan.
                    _hurt[(int)zone] += f; _hurt[(int)Zone.TailRotor] += f * 0.25f;
                    if (_hurt[(int)Zone.TailRotor] >= FanHolds) LoseTailRotor(d);
                    AddHeat(f * 0.01f); break;
                // Bullets count a quarter against the rotor head, so it takes 24 bullet force, or
                // 6 of anything else.
                case Zone.MainRotor: _hurt[(int)zone] += bullet ? f * 0.25f : f;
                    if (_hurt[(int)zone] >= HeadHolds) LoseRotor(d); break;
                case Zone.Cockpit:
                    // Cockpit damage is weighted by which crew collider was hit. The crew is
                    // struck as killing only once the pilot is already down.
                    _hurt[(int)zone] += f * SwingHeliCrew.Weight(col);
                    if (_hurt[(int)zone] >= PilotHolds) PilotHit(at, d);
                    if (rig.Crew != null) rig.Crew.Struck(col, at, d, f, killing: PilotDown, his: _his);
                    break;
                case Zone.Gunner:
                    if (rig.Crew != null) rig.Crew.Struck(col, at, d, f, killing: false, his: _his);
                    break;
                case Zone.Door:
                    int side = col == rig.doorSolidP ? 1 : 0;
                    _doorHurt[side] += f;
                    // A door comes off at 8 cumulative force, or at once from any non-bullet hit
                    // of 3.5 or more, and is pushed out at 3 + f/2.
                    if (_doorHurt[side] >= DoorHolds || (!bullet && f >= 3.5f)) LoseDoor(side, d, 3f + f * 0.5f);
                    break;
                default: _hurt[(int)zone] += f; AddHeat(f * 0.012f); break;
            }
            // Glass, cockpit, rotor and gunner hits leave no dent on the skin.
            if (zone != Zone.Glass && zone != Zone.Cockpit && zone != Zone.MainRotor && zone != Zone.Gunner)
                Dent(at, d, f, cause);
            if (!bullet)
            {
                if (cause == Cause.Blast) AddHeat(f * 0.09f);
                // Reach of a non-bullet hit: 2.2 + 0.25 f for blasts and 0.5 + 0.12 f otherwise,
                // so a blast of 4 shatters every pane within 3.2.
                float r = cause == Cause.Blast ? 2.2f + f * 0.25f : 0.5f + f * 0.12f;
                for (int i = 0; i < rig.Panes.Count; i++)
                {
                    var pane = rig.Panes[i];
                    if (pane == null || !pane.enabled) continue;
                    if ((pane.bounds.ClosestPoint(at) - at).sqrMagnitude < r * r) Shatter(i, at, d);
                }
                if (cause == Cause.Blast && f >= 6f)
                    for (int side = 0; side < 2; side++)
                    {
                        var skin = side == 0 ? rig.doorSkinS : rig.doorSkinP;
                        if (skin != null && (skin.bounds.ClosestPoint(at) - at).sqrMagnitude < 3f * 3f)
                            LoseDoor(side, d, 6f);
                    }
                int lamps = rig.PutOutLampsNear(at, r, d);
                if (lamps > 0 && onHurt != null)
                    Tell(new Hit { zone = Zone.Lamp, cause = cause, force = f, at = at, dir = d });
                if (cause == Cause.Blast && zone != Zone.Gunner && rig.Crew != null)
                    rig.Crew.Blast(at, r, d, f, his: _his);
            }
            // Past 34 total, a rig someone has taken only catches fire (9–14 s fuse), so it is not
            // forced down while that flight is taken; any other rig goes down.
            if (_total >= AllOfHer)
            {
                if (rig.Flight != null && rig.Flight.Taken)
                {
                    if (!_lit) Ignite(UnityEngine.Random.Range(9f, 14f));
                }
                else if (!Down) GoesDown(Zone.Hull, d);
            }
        }

        /// <summary>
        /// Heat is ignored once burning or wrecked. Reaching 1 ignites only if Ours; otherwise heat
        /// stays at 1 until it can.
        /// </summary>
        private void AddHeat(float amount)
        {
            if (amount <= 0f || _lit || IsWreck) return;
            _heat += amount;
            if (_heat < 1f) return;
            if (Ours) Ignite(UnityEngine.Random.Range(9f, 14f));
            else _heat = 1f;
        }

        /// <summary>
        /// Starts the engine fire once. LateUpdate then raises Burning over the fuse, and
        /// EnginePower falls to zero.
        /// </summary>
        private void Ignite(float fuse)
        {
            if (_lit || IsWreck) return;
            _lit = true; _litAt = Time.time; _fuse = fuse;
            var eng = transform.TransformPoint(0f, 1.25f, -0.15f);
            SwingSfx.Scene("car_fire_catch", eng, loud: 1f, radius: WreckBurns, cutoff: 22000f);
            SwingFire.Sparks(eng, 10, 4f);
            Debug.Log($"[SWING] heli · on fire: her engine deck alight, {fuse:0} s of her left");
        }

        /// <summary>
        /// Lazily sizes the pane arrays to rig.Panes, all at full strength. Callers invoke it
        /// first, because Pane, Shatter, LoseDoor and Wreck can each be the first to touch panes.
        /// </summary>
        private void Panes()
        {
            if (_paneLeft != null) return;
            int n = rig.Panes.Count;
            _paneLeft = new float[n];
            _paneCracks = new List<GameObject>[n];
            for (int i = 0; i < n; i++) _paneLeft[i] = PaneHolds;
        }

        /// <summary>
        /// Non-bullet hits shatter the pane outright. Bullets wear down its strength of 3 and leave
        /// a crack decal until it reaches 0. Either way, except for non-bullets, the round then
        /// carries on into the cabin, and the first crew member within 3.2 takes 80% of the force.
        /// </summary>
        private void Pane(int i, Vector3 at, Vector3 d, float f, Cause cause)
        {
            Panes();
            if (i < 0 || i >= _paneLeft.Length || rig.Panes[i] == null || !rig.Panes[i].enabled) return;
            if (cause != Cause.Round) { Shatter(i, at, d); return; }
            else
            {
                _paneLeft[i] -= f;
                if (_paneLeft[i] <= 0f) Shatter(i, at, d);
                else
                {
                    var sc = rig.paneSolids[i];
                    var hitDir = -d;
                    // The crack faces the pane's own surface normal when a short ray finds the
                    // glass; otherwise it faces back along the shot.
                    if (sc != null && sc.Raycast(new Ray(at - d * 0.25f, d), out var hit, 0.6f))
                        hitDir = hit.normal;
                    // Crack style by force: below 0.7 Pistol, below 0.95 Autocannon, below 1.3
                    // Shotgun, else Rifle.
                    var r = f < 0.7f ? SwingGlassCracks.Round.Pistol
                        : f < 0.95f ? SwingGlassCracks.Round.Autocannon
                        : f < 1.3f ? SwingGlassCracks.Round.Shotgun
                        : SwingGlassCracks.Round.Rifle;
                    var hole = at + hitDir * 0.004f;
                    var crack = SwingGlassCracks.Hole(rig.Panes[i].transform,
                        new Bounds(hole, Vector3.one * 0.01f), hitDir, hole, r);
                    if (crack != null)
                    {
                        var cr = crack.GetComponent<Renderer>();
                        if (_block == null) _block = new MaterialPropertyBlock();
                        cr.GetPropertyBlock(_block);
                        // Huge pane limits on the crack's property block keep its shader from
                        // clipping the decal.
                        _block.SetVector("_PaneMin", Vector3.one * -1e6f);
                        _block.SetVector("_PaneMax", Vector3.one * 1e6f);
                        cr.SetPropertyBlock(_block);
                        _paneCracks[i] ??= new List<GameObject>(4);
                        _paneCracks[i].Add(crack);
                    }
                }
            }
            if (rig.Crew != null && rig.Crew.Raycast(new Ray(at + d * 0.02f, d), 3.2f, out var inside))
            {
                var seat = ZoneOf(inside.collider, inside.point);
                Account(seat, inside.collider, inside.point, d, f * 0.8f, cause);
                Tell(new Hit { zone = seat, cause = cause, force = f * 0.8f,
                    at = inside.point, dir = d, collider = inside.collider, byPlayer = true });
            }
        }

        /// <summary>
        /// Hides the pane and its collider, removes its cracks and bullet marks and marks it gone.
        /// Shards and sound follow only when not silent. The shard box is the pane bounds flattened
        /// to 0.02 on their thinnest axis; for example, size (1.2, 0.8, 0.05) becomes (1.2, 0.8,
        /// 0.02).
        /// </summary>
        private void Shatter(int i, Vector3 at, Vector3 d)
        {
            Panes();
            if (i < 0 || i >= rig.Panes.Count) return;
            var pane = rig.Panes[i];
            if (pane == null || !pane.enabled) return;
            var bounds = pane.bounds;
            SwingReplay.Touch(pane.transform); pane.enabled = false;
            if (rig.paneSolids[i] != null) rig.paneSolids[i].enabled = false;
            SwingReplay.Touch(pane.transform);
            ClearCracks(i);
            SwingBulletMark.ClearFor(pane.transform);
            _paneLeft[i] = 0f;
            if (_silent) return;
            var size = bounds.size;
            if (size.x <= size.y && size.x <= size.z) size.x = 0.02f;
            else if (size.z <= size.y) size.z = 0.02f;
            else size.y = 0.02f;
            SwingGlassShards.Break(new Bounds(bounds.center, size), at, d, 0.6f, true);
            SwingSfx.WindowShatter(at);
        }

        /// <summary>
        /// Each crack is handed to SwingReplay.Ghost before it is destroyed.
        /// </summary>
        private void ClearCracks(int i)
        {
            if (_paneCracks == null || _paneCracks[i] == null) return;
            foreach (var g in _paneCracks[i])
                if (g != null) { SwingReplay.Ghost(g); Destroy(g); }
            _paneCracks[i].Clear();
        }

        /// <summary>
        /// The first cockpit hit past the threshold slumps the pilot 31° forward with a random
        /// twist, kills him through the crew, and brings the rig down. It is skipped when the
        /// flight is taken or the pilot is hidden. The rest pose is kept for Restore.
        /// </summary>
        private void PilotHit(Vector3 at, Vector3 d)
        {
            if (PilotDown || !Ours || rig.Pilot == null || !rig.Pilot.gameObject.activeInHierarchy) return;
            if (rig.Flight != null && rig.Flight.Taken) return;
            PilotDown = true;
            _pilotRest = rig.Pilot.localRotation;
            rig.Pilot.localRotation = _pilotRest * Quaternion.Euler(31f, UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-14f, 14f));
            rig.Manned = true;
            if (rig.Crew != null) rig.Crew.PilotDies(at, d, his: _his);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Body);
            Debug.Log("[SWING] heli · her pilot is hit: slumped at her controls");
            GoesDown(Zone.Cockpit, d);
        }

        /// <summary>
        /// Drops a metal clone of a part moving at the heli's velocity plus vel. Shed tags it so
        /// Struck ignores it. Any bent copy mesh in the clone is swapped back to the factory mesh,
        /// so the clone never refers to the copies that Restore and OnDestroy destroy.
        /// </summary>
        private Rigidbody Drop(Transform part, string name, Vector3 vel, Vector3 spin, float kg)
        {
            if (part == null) return null;
            var rb = SwingBreakable.DropClone(part, SwingBreakable.Stuff.Metal, _vel + vel, spin, kg, round: false);
            if (rb == null) return null;
            rb.gameObject.AddComponent<Shed>().from = this;
            if (rb.transform.childCount > 0) rb.transform.GetChild(0).name = name;
            foreach (var mf in rb.GetComponentsInChildren<MeshFilter>())
                for (int i = 0; i < _parts.Count; i++)
                    if (_parts[i].owned != null && mf.sharedMesh == _parts[i].owned)
                        mf.sharedMesh = _parts[i].factory;
            return rb;
        }

        /// <summary>
        /// Detaches a door once. Colliders go off first, the clone is dropped while the door is
        /// still shown, then its renderers are hidden. The panes set in the door are cleared and
        /// marked gone without shattering.
        /// </summary>
        private void LoseDoor(int side, Vector3 d, float push)
        {
            if (_doorGone[side]) return;
            var root = side == 0 ? rig.DoorStarboard : rig.DoorPort;
            if (root == null) return;
            _doorGone[side] = true;
            var lat = transform.right * (side == 0 ? 1f : -1f);
            foreach (var c in root.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            if (!_silent)
            {
                Drop(root, "Cabin slider", lat * push + Vector3.up * 1.2f + d * 1.5f,
                     UnityEngine.Random.insideUnitSphere * 3f, 32f);
                SwingSfx.Scene("car_crash", root.position, loud: 0.5f, radius: 16f, cutoff: 22000f);
                Debug.Log($"[SWING] heli · her {(side == 0 ? "starboard" : "port")} door comes off");
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            Panes();
            for (int i = 0; i < rig.Panes.Count; i++)
                if (rig.Panes[i] != null && rig.Panes[i].transform.IsChildOf(root))
                    { ClearCracks(i); _paneLeft[i] = 0f; }
            SwingBulletMark.ClearFor(root);
        }

        /// <summary>
        /// Loses the tail fan once: a clone is dropped, fan and fan disc renderers hidden,
        /// rig.fanGone set. GoesDown then makes the fall spin, because TailRotorGone is already
        /// true.
        /// </summary>
        private void LoseTailRotor(Vector3 d)
        {
            if (TailRotorGone || !Ours) return;
            TailRotorGone = true;
            if (rig.TailRotor != null && !_silent)
            {
                // Enabled just before Drop and disabled right after, so the clone is taken from a
                // shown renderer.
                if (rig.fan != null) rig.fan.enabled = true;
                Drop(rig.TailRotor, "Tail unit fan",
                     d * 3f + transform.right * UnityEngine.Random.Range(-4f, 4f) + Vector3.up * 2f,
                     UnityEngine.Random.insideUnitSphere * 14f, 9f);
                SwingFire.Sparks(rig.TailRotor.position, 18, 6f);
                SwingSfx.Scene("car_crash", rig.TailRotor.position, loud: 0.6f, radius: 22f, cutoff: 22000f);
                Debug.Log("[SWING] heli · her tail rotor is gone: nothing against her rotor's twist — she spins");
            }
            rig.fanGone = true;
            if (rig.fan != null) rig.fan.enabled = false;
            if (rig.fanDisc != null) rig.fanDisc.enabled = false;
            GoesDown(Zone.TailRotor, d);
        }

        /// <summary>
        /// Loses the whole rotor head once: all blades are thrown at a speed scaled by rotor
        /// turning, and the disc is hidden.
        /// </summary>
        private void LoseRotor(Vector3 d)
        {
            if (RotorGone || !Ours) return;
            RotorGone = true;
            ThrowBlades(4, 16f * Mathf.Clamp01(rig.Turning + 0.2f));
            rig.bladesGone = true;
            if (rig.disc != null) rig.disc.enabled = false;
            if (!_silent)
            {
                var head = transform.TransformPoint(SwingHeliShape.Hub);
                SwingFire.Sparks(head, 24, 7f);
                SwingSfx.Scene("car_crash", head, loud: 0.9f, radius: 30f, cutoff: 22000f);
                Debug.Log("[SWING] heli · her rotor head has gone: her blades leave her");
            }
            GoesDown(Zone.MainRotor, d);
        }

        /// <summary>
        /// Throws up to count blades that are still on, in slot order. Each renderer is shown just
        /// long enough to clone it, then hidden, so the blade leaves the rotor either way.
        /// </summary>
        private void ThrowBlades(int count, float speed)
        {
            if (rig.blades == null || rig.bladeR == null) return;
            for (int thrown = 0, i = 0; i < rig.blades.Length && i < _bladeOff.Length && thrown < count; i++)
            {
                var r = rig.bladeR[i];
                if (r == null || rig.blades[i] == null || _bladeOff[i]) continue;
                _bladeOff[i] = true; thrown++;
                if (!_silent)
                {
                    r.enabled = true;
                    var tip = rig.blades[i].right;
                    var sweep = Vector3.Cross(tip, transform.up);
                    Drop(rig.blades[i], "Rotor blade steel",
                         sweep * speed + tip * 3f + Vector3.up * UnityEngine.Random.Range(0f, 3f),
                         transform.up * UnityEngine.Random.Range(3f, 7f), 34f);
                }
                r.enabled = false;
            }
        }

        /// <summary>
        /// Builds the dentable skin list once. Door skins use their door transforms as frame, so
        /// dents stay put when a door moves.
        /// </summary>
        private void Parts()
        {
            if (_partsMade) return;
            _partsMade = true;
            AddSkinPart(rig.hullSkin, transform); AddSkinPart(rig.tailSkin, transform);
            AddSkinPart(rig.deckSkin, transform); AddSkinPart(rig.skidSkin, transform);
            AddSkinPart(rig.doorSkinS, rig.DoorStarboard); AddSkinPart(rig.doorSkinP, rig.DoorPort);
        }

        private void AddSkinPart(MeshRenderer r, Transform frame)
        {
            if (r == null) return;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            _parts.Add(new Part { mf = mf, mr = r, frame = frame, factory = mf.sharedMesh });
        }

        /// <summary>
        /// Dent size from force. A bullet of f 1 gives depth 0.026 and width 0.145. A blast of f 4
        /// gives depth 0.15, width 0.79 and reach into the skin of 0.99.
        /// </summary>
        private void Dent(Vector3 at, Vector3 d, float f, Cause cause)
        {
            bool bullet = cause == Cause.Round;
            float depth, across, into;
            if (bullet)
            {
                depth = Mathf.Clamp(0.012f + f * 0.014f, 0.015f, 0.045f);
                across = into = Mathf.Clamp(0.10f + f * 0.045f, 0.10f, 0.22f);
            }
            else
            {
                depth = Mathf.Clamp(0.03f + f * 0.03f, 0.05f, 0.3f);
                across = Mathf.Clamp(0.35f + f * 0.11f, 0.40f, 1.30f);
                into = across * 1.25f;
            }
            Blow(at, d, depth, across, into, crash: !bullet);
        }

        /// <summary>
        /// Records a dent on every shown skin part whose bounds meet the dent's reach, in that
        /// part's frame space. The mesh itself is changed later, by Bend.
        /// </summary>
        private void Blow(Vector3 at, Vector3 d, float depth, float across, float into, bool crash)
        {
            Parts();
            float reach = Mathf.Max(across, into) + 0.05f;
            var bounds = new Bounds(at, Vector3.one * (reach * 2f));
            for (int p = 0; p < _parts.Count; p++)
            {
                var part = _parts[p];
                if (part.mr == null || !part.mr.enabled || part.frame == null) continue;
                if (!part.mr.bounds.Intersects(bounds)) continue;
                var l = part.frame.InverseTransformPoint(at);
                var n = part.frame.InverseTransformDirection(d);
                // into_ points from the hit toward a line through the frame's middle, so every
                // dent is pushed inward whichever way the shot came. The normal is flipped to
                // agree, and crash dents lean halfway to it.
                var into_ = new Vector3(0f, Mathf.Clamp(l.y, -0.3f, 0.7f) * 0.4f,
                                        Mathf.Clamp(l.z, -6.4f, 2.4f)) - l;
                into_ = into_.sqrMagnitude > 0.0001f ? into_.normalized : Vector3.down;
                if (Vector3.Dot(n, into_) < 0f) n = -n;
                if (crash) { var m = Vector3.Slerp(n, into_, 0.5f); n = m.normalized; }
                // After 36 impacts a part drops its first bullet dent, or its oldest when all are
                // crashes, and marks itself for a full rebuild, because the dropped dent's shape
                // is still in the vertices.
                if (part.impacts.Count >= 36)
                {
                    int drop = part.impacts.FindIndex(x => !x.crash);
                    part.impacts.RemoveAt(drop >= 0 ? drop : 0);
                    part.whole = true;
                }
                part.impacts.Add(new Impact { p = l, d = n, depth = depth, across = across, into = into, crash = crash });
                part.fresh++;
                _bent = true;
            }
        }

        /// <summary>
        /// Applies pending dents. A part's first dent copies its factory mesh, within the per-frame
        /// budget; later frames rebuild only vertices near fresh impacts, unless the part must be
        /// rebuilt whole. Each vertex moved is recomputed from its rest position through all
        /// impacts, so dents add up without drifting.
        /// </summary>
        private void Bend()
        {
            _bent = false;
            if (_copyFrame != Time.frameCount) { _copyFrame = Time.frameCount; _copies = 0; }
            for (int p = 0; p < _parts.Count; p++)
            {
                var part = _parts[p];
                if (part.fresh == 0 && !part.whole) continue;
                if (part.owned == null && _copies >= CopiesAFrame) { _bent = true; continue; }
                SwingReplay.NoteMesh(part.mf, true);
                if (part.owned == null)
                {
                    _copies++;
                    float size = part.factory.bounds.size.magnitude;
                    // Small meshes (under 5000 vertices and over 1.2 across) are subdivided once
                    // before the first dent, so dents have vertices to bend.
                    part.owned = Finer(part.factory, part.factory.vertexCount < 5000 && size > 1.2f ? 1 : 0);
                    part.owned.name = part.factory.name + " (bent)";
                    part.owned.MarkDynamic();
                    part.rest = new List<Vector3>(part.owned.vertices);
                    part.now = new List<Vector3>(part.rest);
                    part.tris = new List<int>[part.owned.subMeshCount];
                    for (int s = 0; s < part.tris.Length; s++)
                        part.tris[s] = new List<int>(part.owned.GetTriangles(s));
                    part.mf.sharedMesh = part.owned;
                    part.whole = true;
                }
                int first = part.whole ? 0 : Mathf.Max(0, part.impacts.Count - part.fresh);
                bool gained = false;
                // Refine adds vertices without UVs, so local refinement only runs on meshes that
                // have none, and never for crash dents or past 30000 vertices.
                if (part.owned.uv == null || part.owned.uv.Length == 0)
                    for (int i = Mathf.Max(first, part.impacts.Count - part.fresh); i < part.impacts.Count; i++)
                    {
                        if (part.impacts[i].crash || part.rest.Count >= 30000) continue;
                        gained |= Refine(part, part.impacts[i].p,
                                         part.impacts[i].across * 0.45f, part.impacts[i].across * 1.10f);
                    }
                // Vertices added by Refine enter the deformed list at rest and are then moved like
                // the rest.
                for (int i = part.now.Count; i < part.rest.Count; i++) part.now.Add(part.rest[i]);
                for (int k = 0; k < part.rest.Count; k++)
                {
                    var a = part.rest[k];
                    if (!part.whole)
                    {
                        bool near = false;
                        for (int i = first; i < part.impacts.Count && !near; i++)
                            near = Touches(part.impacts[i], a);
                        if (!near) continue;
                    }
                    part.now[k] = Moved(part.impacts, a);
                }
                part.fresh = 0; part.whole = false;
                part.owned.SetVertices(part.now);
                // Triangle lists are rewritten only when Refine changed them; otherwise setting
                // the vertices is enough.
                if (gained)
                    for (int s = 0; s < part.tris.Length; s++)
                        part.owned.SetTriangles(part.tris[s], s, false);
                part.owned.RecalculateNormals();
                part.owned.RecalculateBounds();
                SwingReplay.NoteMesh(part.mf, false);
            }
        }

        /// <summary>
        /// True when x lies inside a dent's reach: closer than across to its axis and less than
        /// into along it. Points behind the hit pass the along test at any distance.
        /// </summary>
        private static bool Touches(Impact hit, Vector3 x)
        {
            var r = x - hit.p;
            float t = Vector3.Dot(r, hit.d);
            if (t >= hit.into) return false;
            return (r - hit.d * t).sqrMagnitude < hit.across * hit.across;
        }

        /// <summary>
        /// Sums the offset of every dent at rest point x. Each dent fades with the ellipsoid
        /// distance t (along over into, sideways over across) through a smoothstep. Bullet dents
        /// ripple between 44% and 100% of depth; crash dents add noise crumple that peaks where the
        /// fade is half. At the hit point t is 0, so either kind moves the point by its full depth.
        /// </summary>
        private static Vector3 Moved(List<Impact> impacts, Vector3 x)
        {
            var o = x;
            for (int i = 0; i < impacts.Count; i++)
            {
                var hit = impacts[i];
                var r = x - hit.p;
                float along = Vector3.Dot(r, hit.d);
                var side = r - hit.d * along;
                // Only the inward component counts along the axis, so points on the near side fade
                // with sideways distance alone.
                float pF = Mathf.Max(0f, along) / hit.into;
                float aF = side.magnitude / hit.across;
                float t = Mathf.Sqrt(pF * pF + aF * aF);
                if (t >= 1f) continue;
                float near = 1f - t;
                near = near * near * (3f - 2f * near);
                if (!hit.crash)
                    o += hit.d * (hit.depth * near * (0.72f + 0.28f * Mathf.Cos(t * Mathf.PI * 2.4f)));
                else
                {
                    o += hit.d * (hit.depth * near);
                    float draw = 4f * near * (1f - near);
                    o += new Vector3(Noise(x, 1.7f), Noise(x, 5.3f), Noise(x, 9.1f)) * (hit.depth * 0.34f * draw);
                }
            }
            return o;
        }

        /// <summary>
        /// Returns a value in [-0.5, 0.5) that depends only on position and seed, so a vertex
        /// crumples the same way on every rebuild.
        /// </summary>
        private static float Noise(Vector3 x, float seed)
        {
            float r = Mathf.Sin(x.x * 41.3f + x.y * 67.9f + x.z * 29.7f + seed * 13.1f) * 43758.5453f;
            return r - Mathf.Floor(r) - 0.5f;
        }

        /// <summary>
        /// Order-free 64-bit edge key with the smaller index in the high half, so Edge(5, 2) and
        /// Edge(2, 5) are the same key.
        /// </summary>
        private static long Edge(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>
        /// Splits long edges near at until no triangle in the region has an edge longer than
        /// target. Triangles within a wider halo are pulled out, split in up to five passes, then
        /// put back. It returns whether anything changed, and nothing changes if the longest edge
        /// near the point is already short enough.
        /// </summary>
        private static bool Refine(Part part, Vector3 at, float target, float region)
        {
            var rest = part.rest;
            void Tri(int a, int b, int c, int sm) { _made.Add(a); _made.Add(b); _made.Add(c); _madeSm.Add(sm); }
            // Midpoints are shared through _mids, so neighbouring triangles split on the same edge
            // reuse one new vertex and the surface stays closed.
            int Mid(int a, int b)
            {
                long key = Edge(a, b);
                if (_mids.TryGetValue(key, out int m)) return m;
                rest.Add((rest[a] + rest[b]) * 0.5f);
                m = rest.Count - 1; _mids[key] = m; return m;
            }
            float hi = target * target, inner = region * region;
            float worst = 0f;
            for (int s = 0; s < part.tris.Length; s++)
            {
                var t = part.tris[s];
                for (int i = 0; i < t.Count; i += 3)
                {
                    var a = rest[t[i]]; var b = rest[t[i + 1]]; var c = rest[t[i + 2]];
                    if ((a - at).sqrMagnitude > inner && (b - at).sqrMagnitude > inner && (c - at).sqrMagnitude > inner) continue;
                    worst = Mathf.Max(worst, Mathf.Max((a - b).sqrMagnitude, (b - c).sqrMagnitude, (c - a).sqrMagnitude));
                }
            }
            if (worst <= hi) return false;
            // The halo reaches 2.5 longest edges past the region, so triangles sharing a split
            // edge with the region are split along with it.
            float halo = region + 2.5f * Mathf.Sqrt(worst);
            float wide = halo * halo;
            _work.Clear(); _workSm.Clear();
            for (int s = 0; s < part.tris.Length; s++)
            {
                var t = part.tris[s];
                // Walks backwards and swap-removes, so moving the last triangle into slot i never
                // skips one still to be tested.
                for (int i = t.Count - 3; i >= 0; i -= 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if ((rest[a] - at).sqrMagnitude > wide && (rest[b] - at).sqrMagnitude > wide && (rest[c] - at).sqrMagnitude > wide) continue;
                    _work.Add(a); _work.Add(b); _work.Add(c); _workSm.Add(s);
                    int last = t.Count - 3;
                    t[i] = t[last]; t[i + 1] = t[last + 1]; t[i + 2] = t[last + 2];
                    t.RemoveRange(last, 3);
                }
            }
            bool made = false;
            // The 30000-vertex cap is checked before each pass, so one pass may carry the count
            // past it.
            for (int pass = 0; pass < 5 && rest.Count < 30000; pass++)
            {
                _marked.Clear();
                for (int i = 0; i < _work.Count; i += 3)
                {
                    int a = _work[i], b = _work[i + 1], c = _work[i + 2];
                    var pa = rest[a]; var pb = rest[b]; var pc = rest[c];
                    if ((pa - at).sqrMagnitude > inner && (pb - at).sqrMagnitude > inner && (pc - at).sqrMagnitude > inner) continue;
                    if ((pa - pb).sqrMagnitude <= hi && (pb - pc).sqrMagnitude <= hi && (pc - pa).sqrMagnitude <= hi) continue;
                    _marked.Add(Edge(a, b)); _marked.Add(Edge(b, c)); _marked.Add(Edge(c, a));
                }
                if (_marked.Count == 0) break;
                // A triangle with exactly two marked edges gets its third marked as well. Repeated
                // until stable, this leaves every triangle with 0, 1 or 3 split edges, the only
                // patterns handled below.
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < _work.Count; i += 3)
                    {
                        int a = _work[i], b = _work[i + 1], c = _work[i + 2];
                        bool ab = _marked.Contains(Edge(a, b)), bc = _marked.Contains(Edge(b, c)), ca = _marked.Contains(Edge(c, a));
                        if ((ab ? 1 : 0) + (bc ? 1 : 0) + (ca ? 1 : 0) != 2) continue;
                        _marked.Add(Edge(a, b)); _marked.Add(Edge(b, c)); _marked.Add(Edge(c, a));
                        grew = true;
                    }
                }
                _mids.Clear(); _made.Clear(); _madeSm.Clear();
                for (int i = 0, s = 0; i < _work.Count; i += 3, s++)
                {
                    int a = _work[i], b = _work[i + 1], c = _work[i + 2], sm = _workSm[s];
                    bool ab = _marked.Contains(Edge(a, b)), bc = _marked.Contains(Edge(b, c)), ca = _marked.Contains(Edge(c, a));
                    // Three split edges give four triangles and one gives two, each keeping the
                    // original winding.
                    if (ab && bc && ca)
                    {
                        int ma = Mid(a, b), mb = Mid(b, c), mc = Mid(c, a);
                        Tri(a, ma, mc, sm); Tri(ma, b, mb, sm); Tri(mc, mb, c, sm); Tri(ma, mb, mc, sm);
                    }
                    else if (ab) { int m = Mid(a, b); Tri(a, m, c, sm); Tri(m, b, c, sm); }
                    else if (bc) { int m = Mid(b, c); Tri(a, b, m, sm); Tri(a, m, c, sm); }
                    else if (ca) { int m = Mid(c, a); Tri(a, b, m, sm); Tri(m, b, c, sm); }
                    else Tri(a, b, c, sm);
                }
                _work.Clear(); _work.AddRange(_made); _workSm.Clear(); _workSm.AddRange(_madeSm);
                made = true;
            }
            // New triangles return to the submesh list they came from.
            for (int i = 0, s = 0; i < _work.Count; i += 3, s++)
            {
                var t = part.tris[_workSm[s]];
                t.Add(_work[i]); t.Add(_work[i + 1]); t.Add(_work[i + 2]);
            }
            return made;
        }

        /// <summary>
        /// Uniformly subdivides a mesh: each level splits every triangle into four through shared
        /// edge midpoints, and averages UVs when they exist. For example, 1000 triangles become
        /// 4000 after one level. Above 65000 vertices the mesh switches to 32-bit indices.
        /// </summary>
        private static Mesh Finer(Mesh src, int levels)
        {
            var verts = new List<Vector3>(src.vertices);
            var uv0 = src.uv;
            bool hasUv = uv0 != null && uv0.Length == verts.Count;
            var uvs = hasUv ? new List<Vector2>(uv0) : null;
            int subs = src.subMeshCount;
            var tris = new int[subs][];
            for (int s = 0; s < subs; s++) tris[s] = src.GetTriangles(s);
            for (int lv = 0; lv < levels; lv++)
            {
                var mid = new Dictionary<long, int>(verts.Count * 3);
                int Mid(int a, int b)
                {
                    long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (mid.TryGetValue(k, out int m)) return m;
                    verts.Add((verts[a] + verts[b]) * 0.5f);
                    if (hasUv) uvs.Add((uvs[a] + uvs[b]) * 0.5f);
                    m = verts.Count - 1; mid[k] = m; return m;
                }
                for (int s = 0; s < subs; s++)
                {
                    var t = tris[s];
                    var nt = new int[t.Length * 4];
                    int o = 0, w = 0;
                    while (o < t.Length)
                    {
                        int a = t[o], b = t[o + 1], c = t[o + 2];
                        int ma = Mid(a, b), mb = Mid(b, c), mc = Mid(c, a);
                        nt[w++] = a; nt[w++] = ma; nt[w++] = mc;
                        nt[w++] = ma; nt[w++] = b; nt[w++] = mb;
                        nt[w++] = mc; nt[w++] = mb; nt[w++] = c;
                        nt[w++] = ma; nt[w++] = mb; nt[w++] = mc;
                        o += 3;
                    }
                    tris[s] = nt;
                }
            }
            var mesh = new Mesh();
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            if (hasUv) mesh.SetUVs(0, uvs);
            mesh.subMeshCount = subs;
            for (int s = 0; s < subs; s++) mesh.SetTriangles(tris[s], s);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Shows or hides a laser blade stub with its blade's renderer. It checks every frame and
        /// touches the stub's renderers only when the state changes.
        /// </summary>
        private sealed class FollowBlade : MonoBehaviour
        {
            public Renderer blade;
            private readonly List<Renderer> _mine = new List<Renderer>(4);
            private bool _was = true;
            private void LateUpdate()
            {
                bool on = blade != null && blade.enabled;
                if (on == _was) return;
                _was = on;
                GetComponentsInChildren(true, _mine);
                foreach (var r in _mine) if (r != null) r.enabled = on;
            }
        }

        /// <summary>
        /// Tags debris dropped by a helicopter so that helicopter's Struck ignores hits from it.
        /// </summary>
        private sealed class Shed : MonoBehaviour
        {
            public SwingHeliDamage from;
        }

        /// <summary>
        /// One dentable skin mesh. factory is the shared original and owned the per-instance bent
        /// copy. rest holds the undeformed vertices, which grow with Refine, and now the deformed
        /// ones. fresh counts impacts not yet applied, and whole asks for every vertex to be
        /// rebuilt.
        /// </summary>
        private sealed class Part
        {
            public MeshFilter mf;
            public MeshRenderer mr;
            public Transform frame;
            public Mesh factory;
            public Mesh owned;
            public List<Vector3> rest;
            public List<Vector3> now;
            public List<int>[] tris;
            public int fresh;
            public bool whole;
            public readonly List<Impact> impacts = new List<Impact>(16);
        }

        /// <summary>
        /// One dent in its part's frame space: centre p, inward direction d, depth, sideways radius
        /// across, reach along d into, and whether it is a crash crumple.
        /// </summary>
        private struct Impact { public Vector3 p; public Vector3 d; public float depth; public float across; public float into; public bool crash; }

        /// <summary>
        /// Added to both halves of a laser-cut cabin. Each half trails flames, and lands on a hit
        /// of 5 m/s or after 9 s. Only the first half to land explodes, checked through the other's
        /// _blown flag, and each landed half chars its renderers except the cut faces. A landed
        /// half stops updating 30 s after it appeared.
        /// </summary>
        public sealed class HeliHalf : MonoBehaviour
        {
            public HeliHalf other;
            private bool _down;
            private bool _blown;
            private float _born;

            private void Start() => _born = Time.time;

            private void Update()
            {
                if (_down && Time.time - _born > 30f) { enabled = false; return; }
                var p = transform.position;
                if (UnityEngine.Random.value < (_down ? 0.35f : 0.8f))
                    SwingFire.Lick(p + UnityEngine.Random.insideUnitSphere * 1.1f, Vector3.up * 1.5f,
                                   UnityEngine.Random.Range(0.4f, 0.9f));
                if (!_down && Time.time - _born > 9f) Land(p);
            }

            private void OnCollisionEnter(Collision c)
            {
                if (_down || c.relativeVelocity.magnitude < 5f) return;
                Land(c.contactCount > 0 ? c.GetContact(0).point : transform.position);
            }

            private void Land(Vector3 at)
            {
                _down = true;
                if (other == null || !other._blown)
                {
                    _blown = true;
                    bool sea = !SwingOcean.IsLand(at.x * U, at.z * U) && at.y < 1.5f;
                    bool was = SwingCabCrew.HisRound;
                    // The explosion is credited to the player through HisRound, and the finally
                    // block restores the earlier value even if BlowUp throws.
                    SwingCabCrew.HisRound = true;
                    try { BlowUp(at, sea); } finally { SwingCabCrew.HisRound = was; }
                }
                var charred = SwingFire.Charred;
                if (charred == null) return;
                foreach (var r in GetComponentsInChildren<MeshRenderer>())
                {
                    if (r == null || r.GetComponent<SwingPlaneCut.Face>() != null) continue;
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = charred;
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Brings the rig down on request: asked bypasses Ours, with Hull as the cause.
        /// </summary>
        public void BringDown(Vector3 dir) => GoesDown(Zone.Hull, dir, asked: true);

        /// <summary>
        /// Mirrors a remote rig going down: sets the flags and burning and tells onDown, without
        /// any flight or physics change.
        /// </summary>
        public void NetDown()
        {
            if (Down) return;
            Down = true; DownBy = Zone.Hull;
            Burning = Mathf.Max(Burning, 0.85f);
            var act = onDown;
            if (act != null) { try { act(Zone.Hull); } catch (Exception e) { Debug.LogException(e); } }
        }

        /// <summary>
        /// Mirrors a remote wreck. SwingNet.Echo stays set only while BlowUp runs and is reset even
        /// if it throws.
        /// </summary>
        public void NetWreck(Vector3 at, bool sea)
        {
            if (IsWreck) return;
            Wreck(at, Vector3.up, sea);
            SwingNet.Echo = true;
            try { BlowUp(at, sea); } finally { SwingNet.Echo = false; }
        }

        /// <summary>
        /// Marks the rig down once, logs it and tells onDown, then, while aloft, sets it burning
        /// and lets the flight fall, spinning when the tail rotor is gone. It ignores wrecks and
        /// puppets, and unasked calls when Ours is false. When the flight is taken and the cause is
        /// not the rotor, it stops after the flags, leaving the damaged rig for that flight.
        /// </summary>
        private void GoesDown(Zone why, Vector3 d, bool asked = false)
        {
            if (IsWreck || (!asked && !Ours)) return;
            if (netPuppet) return;
            bool heToo = rig.Flight != null && rig.Flight.Taken && why != Zone.MainRotor && !asked;
            if (!Down)
            {
                Down = true; DownBy = why;
                Debug.Log("[SWING] heli · going down (" + (asked ? "brought down" : why.ToString()) + ")"
                          + (!Aloft ? " — on the ground: she stays where she is"
                              : heToo ? " — in his hands: what is left of her is his to fly" : ", burning"));
                var act = onDown;
                if (act != null) { try { act(why); } catch (Exception e) { Debug.LogException(e); } }
            }
            if (!Aloft) return;
            if (heToo) return;
            Burning = Mathf.Max(Burning, 0.85f);
            if (fallsByHerself && rig.Flight != null && (asked || onDown != null || rig.Flight.FliesHerself))
                rig.Flight.GoDown(d, spin: TailRotorGone);
        }

        /// <summary>
        /// Turns the rig into a wreck once. Panes shatter silently, doors and two to four blades
        /// are thrown, and the tail fan is lost with 60% chance. Lights are put out, the crew is
        /// wrecked, and six fixed crash dents are bent in. A sea wreck stops burning; a land wreck
        /// has its renderers charred, except lamps and rotor discs, with the originals kept for
        /// Restore.
        /// </summary>
        internal void Wreck(Vector3 at, Vector3 normal, bool sea)
        {
            if (IsWreck) return;
            Down = true; _sea = sea; _wreckAt = Time.time;
            _lit = false; _silent = true;
            Panes(); for (int i = 0; i < rig.Panes.Count; i++) Shatter(i, at, normal);
            _silent = false;
            LoseDoor(0, normal, 6f); LoseDoor(1, normal, 6f);
            ThrowBlades(UnityEngine.Random.Range(2, 5), 7f);
            if (!TailRotorGone && UnityEngine.Random.value < 0.6f)
            {
                TailRotorGone = true; rig.fanGone = true;
                if (rig.fan != null) rig.fan.enabled = false;
                if (rig.fanDisc != null) rig.fanDisc.enabled = false;
            }
            rig.dead = true; rig.Searchlight = false; rig.LightBar = false; rig.LandingLight = false;
            if (rig.Crew != null) rig.Crew.Wrecked(at);
            var t = transform;
            // One random side is chosen for the dents, so each wreck crumples toward the left or
            // the right.
            float lean = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            Blow(t.TransformPoint(0f, -1f, 0.9f), t.up, 0.36f, 1.5f, 1.7f, crash: true);
            Blow(t.TransformPoint(0f, -0.25f, 3.9f), -t.forward + t.up * 0.3f, 0.5f, 1.25f, 2.1f, crash: true);
            Blow(t.TransformPoint(lean * 1f, 0.15f, 0.9f), -t.right * lean, 0.3f, 1.2f, 1.2f, crash: true);
            Blow(t.TransformPoint(0f, 0.5f, -3.7f), (-t.up + t.right * lean * 0.7f).normalized, 0.42f, 0.9f, 1.3f, crash: true);
            Blow(t.TransformPoint(0f, 1.55f, 0.2f), -t.up, 0.2f, 1.1f, 0.9f, crash: true);
            Blow(t.TransformPoint(-lean * 1.12f, -1.627f, 0.2f), (t.up + t.right * lean * 0.5f).normalized, 0.4f, 1.6f, 1.2f, crash: true);
            // Bends at once, but the two-copies-per-frame budget still holds; parts over it keep
            // _bent set and are finished by LateUpdate.
            Bend();
            IsWreck = true;
            if (sea) { Burning = 0f; return; }
            var charred = SwingFire.Charred;
            if (charred != null)
                foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!r.enabled || r == rig.glare || r == rig.beam || r == rig.disc || r == rig.fanDisc
                        || r.transform.IsChildOf(rig.SearchLamp)) continue;
                    if (rig.NoseLamp != null && r.transform.IsChildOf(rig.NoseLamp)) continue;
                    SwingReplay.NoteMaterials(r, true);
                    var kept = r.sharedMaterials;
                    _burnt.Add((r, kept));
                    var burn = new Material[kept.Length];
                    for (int i = 0; i < burn.Length; i++) burn[i] = charred;
                    r.sharedMaterials = burn;
                    SwingReplay.NoteMaterials(r, false);
                }
            Burning = 1f;
            Debug.Log($"[SWING] heli · wreck at {at:0}: crumpled, charred, burning");
        }

        /// <summary>
        /// Returns the rig to undamaged state: materials, bent meshes, panes, doors, blades, fan,
        /// pilot pose, every flag and total, fire loop, lamps, laser cuts, crew and fire on the
        /// body. Bent copies are destroyed and rebuilt from the factory mesh on the next dent.
        /// </summary>
        public void Restore()
        {
            for (int i = 0; i < _burnt.Count; i++)
                if (_burnt[i].r != null) _burnt[i].r.sharedMaterials = _burnt[i].kept;
            _burnt.Clear();
            for (int i = 0; i < _parts.Count; i++)
            {
                var part = _parts[i];
                part.impacts.Clear(); part.fresh = 0; part.whole = false;
                if (part.owned != null)
                {
                    if (part.mf != null) part.mf.sharedMesh = part.factory;
                    Destroy(part.owned);
                    part.owned = null; part.rest = part.now = null; part.tris = null;
                }
            }
            _bent = false;
            if (_paneLeft != null)
                for (int i = 0; i < rig.Panes.Count; i++)
                {
                    ClearCracks(i);
                    _paneLeft[i] = PaneHolds;
                    if (rig.Panes[i] != null) rig.Panes[i].enabled = true;
                    if (rig.paneSolids[i] != null) rig.paneSolids[i].enabled = true;
                }
            for (int s = 0; s < 2; s++)
            {
                var root = s == 0 ? rig.DoorStarboard : rig.DoorPort;
                _doorHurt[s] = 0f;
                if (!_doorGone[s] || root == null) continue;
                _doorGone[s] = false;
                foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                foreach (var c in root.GetComponentsInChildren<Collider>(true)) c.enabled = true;
            }
            for (int i = 0; i < _bladeOff.Length; i++)
                if (_bladeOff[i])
                {
                    _bladeOff[i] = false;
                    if (rig.bladeR != null && i < rig.bladeR.Length && rig.bladeR[i] != null) rig.bladeR[i].enabled = true;
                }
            rig.bladesGone = false;
            rig.fanGone = false;
            rig.dead = false;
            if (rig.fan != null) rig.fan.enabled = true;
            if (PilotDown && rig.Pilot != null) rig.Pilot.localRotation = _pilotRest;
            if (PilotDown) rig.Manned = false;
            // Laser cuts set these flags too, and LaserMend below puts back what they hid.
            PilotDown = IsWreck = _lit = _sea = Down = RotorGone = TailRotorGone = false;
            Array.Clear(_hurt, 0, _hurt.Length);
            _total = _heat = 0f;
            Burning = 0f;
            if (_roar != null) { Destroy(_roar.gameObject); _roar = null; }
            rig.RepairSearchlight();
            rig.RepairLamps();
            LaserMend();
            if (rig.Crew != null) rig.Crew.Restore();
            SwingFire.ClearOn(rig.Flight != null && rig.Flight.BodyTransform != null ? rig.Flight.BodyTransform : transform);
        }

        /// <summary>
        /// Per frame: smooth the velocity estimate, apply pending dents and the fin yaw, then
        /// advance the fire and wreck burning. Smoke, flames, sound, scorching and cinders are
        /// spawned only within 900 of the main camera, and at 55% rate beyond 350.
        /// </summary>
        private void LateUpdate()
        {
            var p = transform.position;
            float dt = Time.deltaTime;
            // Each frame moves the estimate 35% toward the measured velocity, which damps
            // frame-time jitter.
            if (_wasHas && dt > 1e-5f) _vel = Vector3.Lerp(_vel, (p - _was) / dt, 0.35f);
            _was = p; _wasHas = true;
            if (_bent) Bend();
            if (dt <= 0f || rig == null) return;
            FinYaw(dt);
            float now = Time.time;
            if (_lit && !IsWreck)
            {
                float age = Mathf.Clamp01((now - _litAt) / Mathf.Max(0.5f, _fuse));
                Burning = Mathf.Max(Burning, Mathf.Lerp(0.4f, 1f, age));
                // When the fuse ends, a rig that is aloft and not taken goes down; otherwise the
                // flight is asked to blow up where it is.
                if (age >= 1f)
                    if (Aloft && !(rig.Flight != null && rig.Flight.Taken)) GoesDown(Zone.Engine, Vector3.down);
                    else if (rig.Flight != null) rig.Flight.BlowUpHere();
            }
            if (IsWreck && !_sea)
            {
                float age = now - _wreckAt;
                // A land wreck burns from 1 to 0.5 over 26 s, then to 0 over 14 more. At 13 s it
                // is 0.75, and at 33 s 0.25.
                Burning = age < WreckBurns ? Mathf.Lerp(1f, 0.5f, age / WreckBurns)
                                           : Mathf.Lerp(0.5f, 0f, Mathf.InverseLerp(WreckBurns, WreckBurns + 14f, age));
            }
            var cam = Camera.main;
            float camD = cam != null ? (cam.transform.position - p).magnitude : 0f;
            if (camD > 900f) return;
            float funnel = camD > 350f ? 0.55f : 1f;
            var eng = transform.TransformPoint(0f, 1.25f, -0.15f);
            var windV = SwingFire.WindNow * 0.4f;
            float emberRate = 0f, padding = 0.30f;
            if (!IsWreck && !_lit)
            {
                // Smoke from a damaged but unburnt engine starts at 2.5 damage, or at half heat,
                // and the puffs grow denser as it worsens. At 6.75 damage the rate is 0.625 of
                // full, about 6.9 puffs a second.
                float sick = Mathf.InverseLerp(EngineSmokes, EngineDead, _hurt[(int)Zone.Engine]);
                float hot = Mathf.InverseLerp(0.45f, 1f, _heat);
                emberRate = Mathf.Max(_hurt[(int)Zone.Engine] >= EngineSmokes ? 0.25f + 0.75f * sick : 0f, hot);
                padding = Mathf.Lerp(0.42f, 0.08f, Mathf.Max(sick, hot));
            }
            else if (IsWreck && !_sea && now - _wreckAt < WreckSmokes)
            {
                emberRate = Mathf.Lerp(1f, 0.25f, (now - _wreckAt) / WreckSmokes);
                padding = 0.07f;
            }
            if (emberRate > 0.01f)
            {
                // Puffs come at 11 × rate per second, at most three per frame, with the remainder
                // kept in _fumeOwed.
                _fumeOwed += dt * EngineDead * emberRate * funnel;
                for (int q = 0; _fumeOwed >= 1f && q < 3; q++)
                {
                    _fumeOwed -= 1f;
                    if (IsWreck)
                        SwingFire.Wisp(eng + transform.TransformVector(UnityEngine.Random.insideUnitSphere * 0.45f),
                                       _vel * 0.15f + windV + Vector3.up * 2.2f + UnityEngine.Random.insideUnitSphere * 0.5f,
                                       UnityEngine.Random.Range(0.9f, 1.9f) * 1.6f, UnityEngine.Random.Range(EngineSmokes, 4.5f)
                                           * 1.5f, padding + UnityEngine.Random.Range(-0.03f, 0.05f));
                    else
                        SwingFire.Trail(this, eng, _vel, 1f, padding, burning: false);
                }
            }
            // The fire loop is created once burning passes 0.05, and its volume follows Burning
            // from then on.
            if (Burning > 0.05f && _roar == null) _roar = SwingSfx.AttachLoop("car_fire", transform, 16f);
            if (_roar != null) _roar.volume = SwingSfx.LevelOf("car_fire") * Mathf.Clamp01(Burning * 1.2f);
            // While burning past 0.3, the ground is scorched every 0.5 s, under the wreck body or
            // under the engine.
            if (Burning > 0.3f && now >= _scorchAt)
            {
                _scorchAt = now + 0.5f;
                SwingFire.Ignite(IsWreck ? transform.TransformPoint(0f, -0.2f, 0.8f) : eng, IsWreck ? 2.3f : 1.3f, 0.5f * Burning);
            }
            if (Burning <= 0.01f) return;
            float scale = Mathf.Clamp01(Burning) * funnel;
            // Flames come at 34 and smoke at 20 per second at full burning, at most six flames and
            // four puffs per frame.
            _fireOwed += dt * AllOfHer * scale;
            _smokeOwed += dt * 20f * scale;
            for (int q = 0; _fireOwed >= 1f && q < 6; q++)
            {
                _fireOwed -= 1f;
                SwingFire.Lick((IsWreck && UnityEngine.Random.value < 0.45f
                                    ? transform.TransformPoint(UnityEngine.Random.Range(-0.6f, 0.6f),
                                          UnityEngine.Random.Range(-0.6f, 0.3f), UnityEngine.Random.Range(-0.4f, 2.6f))
                                    : eng + transform.TransformVector(UnityEngine.Random.insideUnitSphere * 0.55f))
                               - _vel * (UnityEngine.Random.value * dt),
                               _vel * 0.25f + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 1.1f,
                               UnityEngine.Random.Range(0.55f, 1.25f) * Mathf.Lerp(0.7f, 1.15f, scale));
            }
            for (int q = 0; _smokeOwed >= 1f && q < 4; q++)
            {
                _smokeOwed -= 1f;
                var at = eng + transform.TransformVector(UnityEngine.Random.insideUnitSphere * 0.7f) - _vel * (UnityEngine.Random.value * dt);
                // Above 3 m/s smoke is laid as a trail; slower, it drifts up as wisps carried by
                // the wind.
                if (_vel.sqrMagnitude > 9f)
                    SwingFire.Trail(this, at, _vel, 1.6f, UnityEngine.Random.Range(0.03f, 0.08f), burning: true);
                else
                    SwingFire.Wisp(at, _vel * 0.12f + windV + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.6f,
                                   UnityEngine.Random.Range(1.6f, 3.2f), UnityEngine.Random.Range(3.2f, 5.5f), UnityEngine.Random.Range(0.03f, 0.12f));
            }
            if (UnityEngine.Random.value < dt * 5f * scale)
                SwingCinders.Shed(eng, _vel * 0.4f + UnityEngine.Random.insideUnitSphere * 3f, UnityEngine.Random.Range(0.05f, 0.14f));
        }

        /// <summary>
        /// Set after a fin or tail cut. Either one removes the fin from LaserParts and blocks
        /// LaserFin.
        /// </summary>
        private bool _laserFinOff, _laserTailOff;
        /// <summary>
        /// Cached body, tail and fin boxes from LaserBox. LaserFin falls back to a fixed fin box
        /// when this is not built.
        /// </summary>
        private Bounds[] _laserPartBox;
        /// <summary>
        /// Renderers found only in lower LODs, rebuilt before each cut so Cuttable can skip them.
        /// </summary>
        private HashSet<Renderer> _far;
        /// <summary>
        /// What laser cuts hid, disabled or left as stubs, so LaserMend can undo them.
        /// </summary>
        private readonly List<Renderer> _laserHid = new List<Renderer>(16);
        private readonly List<Collider> _laserOff = new List<Collider>(16);
        private readonly List<GameObject> _laserStubs = new List<GameObject>(4);
        /// <summary>
        /// Fin yaw bookkeeping: the rotation written last and the angle added to it, so the offset
        /// can be taken out again before the next one is applied.
        /// </summary>
        private Quaternion _finAfter = Quaternion.identity;
        private float _finAt, _finYawNow, _finApplied;
        private bool _finHas;

        /// <summary>
        /// Collects renderers that appear in LOD 1 or later but not in LOD 0, the ones shown only
        /// at a distance.
        /// </summary>
        private HashSet<Renderer> FarOnly()
        {
            var far = new HashSet<Renderer>();
            foreach (var g in GetComponentsInChildren<LODGroup>())
            {
                var lods = g.GetLODs();
                var full = new HashSet<Renderer>();
                if (lods.Length > 0) foreach (var r in lods[0].renderers) if (r != null) full.Add(r);
                for (int i = 1; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null && !full.Contains(r)) far.Add(r);
            }
            return far;
        }

        /// <summary>
        /// Only renderers that are shown, full-detail, not a rotor disc, beam or glare, not marked
        /// SkipCut and not part of the pilot are cut.
        /// </summary>
        private bool Cuttable(MeshRenderer r)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return false;
            if (_far.Contains(r)) return false;
            if (r == rig.disc || r == rig.fanDisc || r == rig.beam || r == rig.glare) return false;
            if (r.GetComponent<SwingPlaneCut.SkipCut>() != null) return false;
            if (rig.Pilot != null && r.transform.IsChildOf(rig.Pilot)) return false;
            return true;
        }

        /// <summary>
        /// True when all eight corners of the box lie on the chosen side of the plane, so the plane
        /// misses the box.
        /// </summary>
        private static bool AllOn(Bounds b, Vector3 at, Vector3 n, bool plus)
        {
            for (int i = 0; i < 8; i++)
            {
                var c = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                if (Vector3.Dot(n, c - at) > 0f != plus) return false;
            }
            return true;
        }

        /// <summary>
        /// Cuts the tail boom. Every cuttable renderer the plane passes through, main rotor aside,
        /// is split. The far piece stays on the airframe as a stub; the near piece falls with the
        /// heli's velocity. Hit originals and the colliders now wholly on the cabin's far side are
        /// hidden, and the rig loses its tail rotor and goes down spinning.
        /// </summary>
        private bool LaserTail(Vector3 at, Vector3 n, Vector3 along)
        {
            SwingAnatomy.Expose(transform);
            _far = FarOnly();
            // The side of the plane that holds the cabin middle decides which result is near and
            // which is far.
            bool aftIsPlus = SideOf(CabinMid, at, n) > 0f;
            var parts = new List<MeshRenderer>(16);
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
                if (Cuttable(r)
                    && !(rig.MainRotor != null && r.transform.IsChildOf(rig.MainRotor))
                    && !AllOn(r.bounds, at, n, aftIsPlus))
                    parts.Add(r);
            if (parts.Count == 0) return false;
            if (!SwingPlaneCut.Cut(transform, parts, at, n, _vel, 170f,
                    SwingPlaneCut.Inside.Section, -1f, out var aft, out var fore)) return false;
            var near = aftIsPlus ? fore : aft;
            var far = aftIsPlus ? aft : fore;
            Keep(far);
            for (int i = 0; i < parts.Count; i++)
                if (parts[i] != null && parts[i].GetComponent<SwingAnatomy.Piece>() == null)
                    { parts[i].enabled = false; _laserHid.Add(parts[i]); }
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger
                    && (c == rig.tailSolid || AllOn(c.bounds, at, n, !aftIsPlus)))
                { c.enabled = false; _laserOff.Add(c); }
            var nearCols = near.GetComponentsInChildren<Collider>();
            foreach (var r in GetComponentsInChildren<Collider>())
                if (SwingLaserTargets.Live(r))
                    for (int k = 0; k < nearCols.Length; k++)
                        if (SwingLaserTargets.Live(nearCols[k]))
                            Physics.IgnoreCollision(nearCols[k], r);
            var rb = near.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var across = along.sqrMagnitude > 1e-6f ? along.normalized : -transform.forward;
                rb.linearVelocity = _vel + across * 1.5f + Vector3.down * 0.5f;
                rb.angularVelocity = transform.up * UnityEngine.Random.Range(-2f, 2f)
                                     + transform.right * UnityEngine.Random.Range(-1.5f, 1.5f);
                var d = near.AddComponent<SwingDebris>();
                d.stuff = SwingBreakable.Stuff.Metal; d.lands = SwingDebris.Lands.CarPart;
            }
            TailRotorGone = true; rig.fanGone = true; _laserTailOff = true;
            if (rig.fan != null && rig.fan.enabled) { rig.fan.enabled = false; _laserHid.Add(rig.fan); }
            if (rig.fanDisc != null && rig.fanDisc.enabled) { rig.fanDisc.enabled = false; _laserHid.Add(rig.fanDisc); }
            SwingFire.Sparks(at, 22, 6f);
            SwingSfx.Scene("car_crash", at, 0.6f, 22f, 22000f);
            Debug.Log("[SWING] heli · the beam took her tail off: it falls, and she has nothing against her rotor's twist — she spins");
            GoesDown(Zone.TailRotor, along.sqrMagnitude > 1e-6f ? along.normalized : transform.right, asked: true);
            return true;
        }

        /// <summary>
        /// Cuts the fin. A plane that does not cleanly separate fin foot from tip, with every stay
        /// on the foot's side, is replaced by a level plane through where the original meets the
        /// foot–tip line. That point lies 20–85% of the way up; for example, distances 0.3 and -0.1
        /// give 0.75 of the way.
        /// </summary>
        private bool LaserFin(Vector3 at, Vector3 n, Vector3 along)
        {
            if (_laserFinOff || _laserTailOff) return false;
            float foot = SideOf(FinFoot, at, n);
            float tip = SideOf(FinTip, at, n);
            bool crosses = !(foot > 0f == (tip > 0f));
            if (crosses)
            {
                bool plus = foot > 0f;
                foreach (var q in _finStays)
                    if (SideOf(q, at, n) > 0f != plus) { crosses = false; break; }
            }
            if (!crosses)
            {
                var f0 = transform.TransformPoint(FinFoot);
                var f1 = transform.TransformPoint(FinTip);
                float d0 = Vector3.Dot(n, f0 - at);
                float d1 = Vector3.Dot(n, f1 - at);
                float u = Mathf.Abs(d0 - d1) > 1e-4f ? d0 / (d0 - d1)
                        : Mathf.InverseLerp(FinFoot.y, FinTip.y, transform.InverseTransformPoint(at).y);
                at = Vector3.Lerp(f0, f1, Mathf.Clamp(u, 0.2f, 0.85f));
                n = transform.up;
                foot = SideOf(FinFoot, at, n);
            }
            bool aftIsPlus = foot > 0f;
            SwingAnatomy.Expose(transform);
            _far = FarOnly();
            var fin = _laserPartBox != null && _laserPartBox.Length > 2 ? _laserPartBox[2]
                   : new Bounds(new Vector3(0f, 1.5f, -6.6f), new Vector3(0.30f, 1.05f, 1.45f));
            fin.Expand(0.30f);
            var parts = new List<MeshRenderer>(8);
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
            {
                if (!Cuttable(r)) continue;
                if (rig.MainRotor != null && r.transform.IsChildOf(rig.MainRotor)) continue;
                if (rig.TailRotor != null && r.transform.IsChildOf(rig.TailRotor)) continue;
                // Only the tail skin, or renderers centred inside the expanded fin box, are cut,
                // so the boom's other parts stay whole.
                if (r != rig.tailSkin && !fin.Contains(transform.InverseTransformPoint(r.bounds.center))) continue;
                if (AllOn(r.bounds, at, n, aftIsPlus)) continue;
                parts.Add(r);
            }
            if (parts.Count == 0) return false;
            if (!SwingPlaneCut.Cut(transform, parts, at, n, _vel, 25f,
                    SwingPlaneCut.Inside.Section, -1f, out var aft, out var fore)) return false;
            var near = aftIsPlus ? fore : aft;
            var far = aftIsPlus ? aft : fore;
            Keep(far);
            for (int i = 0; i < parts.Count; i++)
                if (parts[i] != null && parts[i].GetComponent<SwingAnatomy.Piece>() == null)
                    { parts[i].enabled = false; _laserHid.Add(parts[i]); }
            var nearCols = near.GetComponentsInChildren<Collider>();
            foreach (var r in GetComponentsInChildren<Collider>())
                if (SwingLaserTargets.Live(r))
                    for (int k = 0; k < nearCols.Length; k++)
                        if (SwingLaserTargets.Live(nearCols[k]))
                            Physics.IgnoreCollision(nearCols[k], r);
            var rb = near.GetComponent<Rigidbody>();
            if (rb != null)
            {
                var across = along.sqrMagnitude > 1e-6f ? along.normalized : transform.right;
                rb.linearVelocity = _vel + across * 1.2f + (aftIsPlus ? -n : n) * 0.8f;
                rb.angularVelocity = transform.forward * UnityEngine.Random.Range(-3f, 3f)
                                     + transform.right * UnityEngine.Random.Range(-2f, 2f);
                var d = near.AddComponent<SwingDebris>();
                d.stuff = SwingBreakable.Stuff.Metal; d.lands = SwingDebris.Lands.CarPart;
            }
            // From here on FinYaw swings the airframe, starting from _finAt.
            _laserFinOff = true; FinGone = true;
            _finAt = Time.time;
            SwingFire.Sparks(at, 16, 5f);
            SwingSfx.Scene("car_crash", at, 0.45f, 20f, 22000f);
            Debug.Log($"[SWING] heli · the beam took her fin off{(crosses ? "" : " (level across it)")}: it falls; her fan still turns, but nothing holds her nose into her way and she yaws ({SwingPlaneCut.LastMs:F1} ms)");
            return true;
        }

        /// <summary>
        /// Swings a finless rig's local yaw while it flies fast. The offset grows with speed (4–22)
        /// and over 1.5 s after the cut, wobbling about 24° by up to ±17°, and changes by at most
        /// 40° a second. Last frame's offset is removed first, but only if nothing else has written
        /// the rotation since, so other writers are not undone. At speed 13, well after the cut, it
        /// swings about 12° ± 8.5°.
        /// </summary>
        private void FinYaw(float dt)
        {
            if (!FinGone && !_finHas && _finYawNow == 0f) return;
            // A self-flying or taken flight steers itself, so the yaw state is dropped without
            // writing the rotation.
            if (rig.Flight != null && (rig.Flight.FliesHerself || rig.Flight.Taken))
            {
                _finHas = false; _finApplied = _finYawNow = 0f; return;
            }
            float frame = 0f;
            if (FinGone && !IsWreck && !netPuppet && _vel.sqrMagnitude > 16f && Aloft)
            {
                float on = Mathf.InverseLerp(4f, 22f, _vel.magnitude) * Mathf.Clamp01((Time.time - _finAt) / 1.5f);
                // Each instance takes its own phase from its instance id, so several finless
                // helicopters do not swing together.
                float t = Time.time + (GetInstanceID() & 255) * 0.37f;
                frame = on * (24f + 12f * Mathf.Sin(t * 0.83f) + 5f * Mathf.Sin(t * 3.4f));
            }
            _finYawNow = Mathf.MoveTowards(_finYawNow, frame, dt * 40f);
            var local = transform.localRotation;
            bool cur = _finHas && Mathf.Abs(Quaternion.Dot(local, _finAfter)) > 0.999999f;
            if (cur) local *= Quaternion.Euler(0f, -_finApplied, 0f);
            _finHas = false; _finApplied = 0f;
            if (Mathf.Abs(_finYawNow) < 0.01f) { if (cur) transform.localRotation = local; return; }
            local *= Quaternion.Euler(0f, _finYawNow, 0f);
            transform.localRotation = local;
            _finAfter = local;
            _finApplied = _finYawNow;
            _finHas = true;
        }

        /// <summary>
        /// Cuts the whole cabin in two. Every cuttable renderer is split, the crew is thrown out,
        /// and all original renderers except skinned ones and all colliders are hidden. Every part
        /// is marked gone and onDown is told, then Wreck runs as a sea wreck, which skips charring
        /// and smoke. Both halves then get a linked HeliHalf to fall and burn on their own.
        /// </summary>
        private bool LaserCabin(Vector3 at, Vector3 n, Vector3 along)
        {
            SwingAnatomy.Expose(transform);
            _far = FarOnly();
            var parts = new List<MeshRenderer>(48);
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
                if (Cuttable(r)) parts.Add(r);
            if (parts.Count == 0) return false;
            if (!SwingPlaneCut.Cut(transform, parts, at, n, _vel, 1450f,
                    SwingPlaneCut.Inside.Section, -1f, out var a, out var b)) return false;
            if (rig.Crew != null) rig.Crew.LaserThrownOut(at, along);
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled && !(r is SkinnedMeshRenderer))
                    { r.enabled = false; _laserHid.Add(r); }
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c != null && c.enabled) { c.enabled = false; _laserOff.Add(c); }
            rig.Searchlight = false; rig.LightBar = false; rig.LandingLight = false; rig.Rotor = 0f;
            for (int i = 0; i < _bladeOff.Length; i++) _bladeOff[i] = true;
            _doorGone[0] = _doorGone[1] = true;
            rig.bladesGone = true; rig.fanGone = true; RotorGone = true; TailRotorGone = true;
            if (!Down)
            {
                Down = true; DownBy = Zone.Hull;
                var act = onDown;
                if (act != null) { try { act(Zone.Hull); } catch (Exception e) { Debug.LogException(e); } }
            }
            // sea: true keeps Wreck from charring the hidden originals; the halves char themselves
            // when they land.
            Wreck(at, Vector3.up, sea: true);
            Burning = 0f;
            var halves = new HeliHalf[2];
            int s = 0;
            foreach (var stub in new[] { a, b })
            {
                var rb = stub.GetComponent<Rigidbody>();
                if (rb != null) rb.angularVelocity += UnityEngine.Random.insideUnitSphere * 0.8f;
                var half = stub.AddComponent<HeliHalf>();
                halves[s++] = half;
            }
            halves[0].other = halves[1];
            halves[1].other = halves[0];
            SwingFire.Sparks(at, 30, 8f);
            SwingSfx.Scene("car_crash", at, 0.9f, 30f, 22000f);
            Debug.Log("[SWING] heli · the beam cut her cabin in two: both halves fall");
            return true;
        }

        /// <summary>
        /// Turns a cut piece into a fixed stub on the airframe: physics and colliders are removed,
        /// its glow is kept, it is parented here and remembered for LaserMend.
        /// </summary>
        private void Keep(GameObject stub)
        {
            if (stub == null) return;
            var rb = stub.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // ContinuousSpeculative is the only continuous mode Unity accepts on a kinematic
                // body, so it is set before isKinematic.
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.isKinematic = true;
                Destroy(rb);
            }
            foreach (var c in stub.GetComponents<Collider>()) { c.enabled = false; Destroy(c); }
            var glow = stub.GetComponent<SwingPlaneCut.CutGlow>();
            if (glow != null) glow.keep = true;
            var slice = stub.GetComponent<SwingAnatomySlice.SlicePiece>();
            if (slice != null) Destroy(slice);
            stub.transform.SetParent(transform, true);
            _laserStubs.Add(stub);
        }

        /// <summary>
        /// Undoes every laser cut: removes any fin yaw still applied, shows hidden renderers,
        /// re-enables colliders, destroys stubs, restores blade meshes and clears SwingLaserCarve
        /// and SwingAnatomy state.
        /// </summary>
        private void LaserMend()
        {
            if (_finHas && Mathf.Abs(Quaternion.Dot(transform.localRotation, _finAfter)) > 0.999999f)
                transform.localRotation = transform.localRotation * Quaternion.Euler(0f, -_finApplied, 0f);
            _finHas = false; _finApplied = _finYawNow = 0f;
            FinGone = false; _laserFinOff = _laserTailOff = false;
            for (int i = 0; i < _laserHid.Count; i++) if (_laserHid[i] != null) _laserHid[i].enabled = true;
            for (int i = 0; i < _laserOff.Count; i++) if (_laserOff[i] != null) _laserOff[i].enabled = true;
            for (int i = 0; i < _laserStubs.Count; i++) if (_laserStubs[i] != null) Destroy(_laserStubs[i]);
            _laserHid.Clear(); _laserOff.Clear(); _laserStubs.Clear();
            BladesMended();
            SwingLaserCarve.Uncarve(transform);
            SwingAnatomy.Forget(transform);
        }

        /// <summary>
        /// Adds a Relay to a separate rigidbody of this helicopter, at most once per body, so
        /// collisions on it also reach Struck.
        /// </summary>
        internal void Bind(Rigidbody body)
        {
            if (body == null || body.gameObject == gameObject) return;
            foreach (var r in body.GetComponents<Relay>()) if (r.to == this) return;
            body.gameObject.AddComponent<Relay>().to = this;
        }

        private void OnCollisionEnter(Collision c) => Struck(c);

        private sealed class Relay : MonoBehaviour
        {
            public SwingHeliDamage to;
            private void OnCollisionEnter(Collision c) { if (to != null) to.Struck(c); }
        }

        /// <summary>
        /// Collision damage from other moving bodies. Player bodies, this rig's own shed parts and
        /// flesh or bone debris are ignored. Weight is sqrt(mass) × speed above 4, and a blow is
        /// weight/16 clamped to 0.2–8, so 100 kg at 8 m/s gives 80 and a blow of 5.
        /// </summary>
        private void Struck(Collision c)
        {
            if (rig == null || IsWreck || c == null || c.contactCount == 0) return;
            var body = c.rigidbody;
            if (body == null || body.isKinematic) return;
            if (body.GetComponent<SwingPlayerMotor>() != null) return;
            var shed = body.GetComponent<Shed>();
            if (shed != null && shed.from == this) return;
            var deb = body.GetComponent<SwingDebris>();
            if (deb != null && (deb.stuff == SwingBreakable.Stuff.Flesh || deb.stuff == SwingBreakable.Stuff.Bone)) return;
            float speed = c.relativeVelocity.magnitude;
            if (speed < 4f) return;
            var at = c.GetContact(0);
            var here = at.thisCollider;
            // Either collider of the contact may be the helicopter's, depending on which body
            // reported it, so both are tried.
            if (here == null || !here.transform.IsChildOf(transform)) here = at.otherCollider;
            if (here == null || !here.transform.IsChildOf(transform)) return;
            float weight = Mathf.Sqrt(Mathf.Max(0.05f, body.mass)) * speed;
            var dir = at.point - body.worldCenterOfMass;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -at.normal;
            // Lamp hits need a weight over 3 and count as a single power point; they bypass the
            // 0.2 s blow debounce below.
            if (here == rig.lampCollider || (rig.SearchHead != null && (at.point - rig.SearchHead.position).sqrMagnitude < 0.34f * 0.34f))
            {
                if (weight > 3f) Take(rig.lampCollider, at.point, dir, 1f, Cause.Blow, true);
                return;
            }
            if (rig.LampOf(here) != null) { if (weight > 3f) Take(here, at.point, dir, 1f, Cause.Blow, true); return; }
            if (Time.time - _blowAt < 0.2f) return;
            _blowAt = Time.time;
            Take(here, at.point, dir, Mathf.Clamp(weight / 16f, 0.2f, 8f), Cause.Blow, true);
        }

        private float _blowAt = -9f;

        /// <summary>
        /// A crash knock of the given force at the airframe point nearest to at.
        /// </summary>
        internal void Knock(Vector3 at, Vector3 dir, float rounds)
        {
            if (IsWreck || rig == null) return;
            var point = Nearest(at, out var zone, out var collider);
            Account(zone, collider, point, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up, rounds, Cause.Crash);
        }

        /// <summary>
        /// Explosion at a landing point: a detonation, then either a splash with five steam puffs
        /// at sea or a flame burst and ground fire on land, and a sky flash.
        /// </summary>
        public static void BlowUp(Vector3 at, bool sea)
        {
            SwingAircraft.Detonate(at, 13f, sea, "jet_explosion");
            if (sea)
            {
                SwingBoats.Splash(at, Vector3.up * 16f, 6.5f);
                for (int i = 0; i < 5; i++)
                    SwingFire.SteamAt(at + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0.4f,
                                      UnityEngine.Random.Range(-3f, 3f)), UnityEngine.Random.Range(EngineSmokes, 5f));
            }
            else
            {
                SwingFire.Burst(at + Vector3.up * 0.6f, Vector3.up, 22, 9f, lit: true);
                SwingFire.Ignite(at, 4.5f, 1.6f);
            }
            SwingTimeOfDay.FlashSky(0.35f);
            Debug.Log($"[SWING] heli · blew up {(sea ? "in the sea" : "where she hit")} at {at:0}");
        }
    }
}
