/*
 * Lights the flat's fixtures, which are registered once and then referred to by the index the Add
 * methods return. Each fixture is a struct in _fixtures that is copied out, changed and written
 * back. Every frame Update first runs TickReal: fixtures passed to MakeReal get their own light,
 * switched by which rooms of the home storey are in sight, using the grid from SetHomeStorey and
 * the portals from AddPortal. Every quarter second Update then binds the nearest other lit
 * fixtures to a fixed pool of point lights, which fade in and out. Shooting or blasting a fitting
 * destroys or drops its glass and glow; a fixed fitting first keeps inactive twins, and Mend swaps
 * them in later through SwingFarRepair. A live blackout darkens glows and keeps affected fixtures
 * out of both the pool and the real lights.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// <summary>
    /// Lights the placed fixtures of the flat. A pool of point lights follows the nearest
    /// lit fixtures; fixtures made real get their own light, shown only for rooms in sight
    /// while the player is on their storey. Fixtures can be switched off, shot out (and
    /// mended later), or darkened by a blackout.
    /// </summary>
    public sealed class SwingApartmentLights : MonoBehaviour
    {
        /// <summary>
        /// Positions are multiplied by U before the tower test and the room-grid lookup. Pool
        /// ranges given in feet are multiplied by 2.421 and divided by U.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Sets the number of pooled point lights, which is also the most candidates the
        /// nearest-fixture scan keeps.
        /// </summary>
        const int PoolSize = 14;
        /// <summary>
        /// Default pool range, used when a fixture's rangeFt is 0. It is converted in Update, for
        /// example 26 × 2.421 / 6.76 ≈ 9.31.
        /// </summary>
        const float RangeFt = 26f;
        /// <summary>
        /// Default pool intensity, used when a fixture's own intensity is 0.
        /// </summary>
        const float Intensity = 0.85f;
        /// <summary>
        /// Pool range for windows, converted the same way: 30 × 2.421 / 6.76 ≈ 10.74.
        /// </summary>
        const float WindowRangeFt = 30f;
        /// <summary>
        /// Colour of every non-window light, in the pool and among the real lights.
        /// </summary>
        static readonly Color Warm = new Color(1.0f, 0.92f, 0.78f);
        // Window tint tracks the hour: cool by day, blue-lilac by night.
        static readonly Color Day = new Color(0.82f, 0.9f, 1f);
        /// <summary>
        /// Night end of the window tint. The day end is Day, and the blend factor is the clamped
        /// SwingTimeOfDay.LampNight.
        /// </summary>
        static readonly Color NightSky = new Color(0.55f, 0.65f, 0.92f);
        /// <summary>
        /// The four horizontal offsets RoomNear probes when a point falls outside every room.
        /// </summary>
        static readonly Vector3[] Around = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };

        /// <summary>
        /// Fixtures are only appended, never removed, so every index handed out stays valid.
        /// </summary>
        readonly List<Fixture> _fixtures = new List<Fixture>();
        /// <summary>
        /// Cleared once that fixture is bound to a slot.
        /// </summary>
        int _snap = -1;                 // a fixture just switched on: it gets a light first, at full level
        /// <summary>
        /// Bounding box of the fixed fixture points, grown by Fixed. It starts inverted so the
        /// first point sets both corners. Windows and moving fixtures never extend it.
        /// </summary>
        Vector3 _fixMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 _fixMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        // Fixtures that follow a transform instead of hanging at a fixed point.
        readonly List<int> _moving = new List<int>(2);
        /// <summary>
        /// Indices of the nearest lit fixtures from the last scan, nearest first, reused each scan.
        /// </summary>
        readonly List<int> _nearest = new List<int>(PoolSize);
        const float ShotReach = 0.55f;    // distance from the aim line to a bulb's centre

        /// <summary>
        /// Created in Start. Update does nothing until it exists.
        /// </summary>
        Light[] _pool;
        /// <summary>
        /// Found on first need by searching for SwingPlayerMotor.
        /// </summary>
        Transform _player;
        /// <summary>
        /// Time of the next nearest-fixture scan. Setting it to 0 forces a scan on the next Update.
        /// </summary>
        float _next;
        /// <summary>
        /// Static, so it is shared by every instance. The holder object is inactive, so clones
        /// built under it stay inactive in the hierarchy.
        /// </summary>
        static Transform _spares;         // parked copies of shot fittings (inactive)
        /// <summary>
        /// Fade rates in level per second: a full fade up takes 1/3 s, a full fade down 0.4 s.
        /// </summary>
        const float FadeUp = 3.0f;
        const float FadeDown = 2.5f;
        /// <summary>
        /// For each pool slot: the bound fixture index (-1 when free), its fade level from 0 to 1,
        /// and whether it is still among the nearest.
        /// </summary>
        int[] _bound;
        float[] _level;
        bool[] _wanted;
        /// <summary>
        /// The blackout state at the last TickGrid, so that one more pass runs after a blackout
        /// ends and restores the glows.
        /// </summary>
        bool _gridWasOut;

        // Room grid of the home storey.
        Transform _plan;
        /// <summary>
        /// Room ids by grid cell. 0 means no room, and RoomAt also returns 0 outside the grid.
        /// </summary>
        int[,] _rooms;
        /// <summary>
        /// Grid origin and cell size are in plan-local coordinates scaled by U. Floor and ceiling
        /// are world heights compared against the player and used for standing tests.
        /// </summary>
        float _gx0, _gz0, _cell, _floorY, _ceilY;
        /// <summary>
        /// Time of the next sight recompute in TickReal, every 0.1 s.
        /// </summary>
        float _nextSight;
        /// <summary>
        /// True while the player is on the home storey and real lights may be on.
        /// </summary>
        bool _realLive;
        bool _sightLost;
        bool _sightStale;
        /// <summary>
        /// Held as a class so TickReal can change entries inside foreach loops.
        /// </summary>
        readonly List<Real> _real = new List<Real>();
        readonly List<Portal> _portals = new List<Portal>();
        /// <summary>
        /// Rooms counted as known to the player, replaced by SetHomeStorey. _seen holds the rooms
        /// in sight, and _grow holds one step of portal growth.
        /// </summary>
        readonly HashSet<int> _walked = new HashSet<int>();
        readonly HashSet<int> _seen = new HashSet<int>();
        readonly List<int> _grow = new List<int>();

        /// <summary>
        /// Settings for real lights, already in metres with no conversion.
        /// </summary>
        const float CeilingRangeM = 9f;
        const float CeilingIntensity = 0.9f;
        const float WindowRangeM = 11f;
        const float WindowAngle = 150f;
        const float LampRangeM = 12f;
        const float LampIntensity = 0.8f;
        /// <summary>
        /// A point light costs 6 faces and a spot light costs 1, as counted in DealShadows.
        /// </summary>
        const int ShadowBudget = 26;         // cube faces allowed to draw shadows at once
        float _nextShadowDeal;
        /// <summary>
        /// Pairs of squared distance to the eye and the real light, sorted nearest first.
        /// </summary>
        readonly List<(float, Real)> _shadowOrder = new List<(float, Real)>(32);

        // Ceiling bounce light.
        const float BounceMax = 0.32f;
        /// <summary>
        /// Last bounce weight applied to the ceilings, kept so small changes can be skipped.
        /// </summary>
        float _bounceShown;
        float _nextBounce;
        MaterialPropertyBlock _bounceBlock;
        /// <summary>
        /// Parallel to _ceilingUse. Each ceiling's original lightProbeUsage is stored at the same
        /// index and restored when the bounce drops to zero.
        /// </summary>
        readonly List<UnityEngine.Renderer> _ceilings = new List<UnityEngine.Renderer>();
        readonly List<LightProbeUsage> _ceilingUse = new List<LightProbeUsage>();
        /// <summary>
        /// One-element array, as CopySHCoefficientArraysFrom takes an array.
        /// </summary>
        readonly SphericalHarmonicsL2[] _bounceSh = new SphericalHarmonicsL2[1];

        /// <summary>
        /// Set by the last Awake, and cleared only by that same instance.
        /// </summary>
        public static SwingApartmentLights Instance { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            // Removes this component from SwingFarRepair, where Shoot schedules its mends.
            SwingFarRepair.Forget(this);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A fixture at exactly Vector3.zero is treated as unplaced: it stays out of the bounds,
        /// cannot be shot or reached, and never gets a pool light.
        /// </summary>
        public int AddFixture(Vector3 worldMetres)   { _fixtures.Add(new Fixture { pos = worldMetres }); Fixed(worldMetres); return _fixtures.Count - 1; }
        // Fixtures may carry their own range and intensity (0 = defaults).
        public int AddFixture(Vector3 worldMetres, Renderer glow, Transform cover = null, float rangeFt = 0f, float intensity = 0f)
        { _fixtures.Add(new Fixture { pos = worldMetres, glow = glow, cover = cover, rangeFt = rangeFt, intensity = intensity }); Fixed(worldMetres); return _fixtures.Count - 1; }

        /// <summary>Switches a fixture on or off. Off releases any pool light bound to it at
        /// once; on gets it a light on the next scan.</summary>
        public void SetFixtureOn(int index, bool on)
        {
            // Out-of-range indices are ignored without error.
            if (index < 0 || index >= _fixtures.Count) return;
            var f = _fixtures[index];
            f.off = !on;
            // Fixture is a struct, so the changed copy has to be written back.
            _fixtures[index] = f;
            // Marking the fixture's real lights dirty makes TickReal reapply their colour and
            // intensity.
            for (int r = 0; r < _real.Count; r++)
                if (_real[r].fixture == index) _real[r].dirty = true;
            // Before the first Update the slot arrays do not exist yet, so there is nothing to
            // release.
            if (_bound == null) return;
            if (!on)
            {
                // Every slot bound to this fixture goes dark at once instead of fading down.
                for (int s = 0; s < _bound.Length; s++)
                    if (_bound[s] == index)
                    {
                        _bound[s] = -1;
                        _level[s] = 0f;
                        if (_pool != null && _pool[s] != null) _pool[s].intensity = 0f;
                    }
                return;
            }
            // The fixture is snapped: the forced scan on the next frame binds it at level 1,
            // skipping the fade in. It may also take a still-lit unwanted slot.
            _snap = index;
            _next = 0f;
        }

        /// <summary>A window: the sky behind the glass, tinted by the hour.</summary>
        public int AddWindow(Vector3 worldMetres)
        { _fixtures.Add(new Fixture { pos = worldMetres, window = true }); return _fixtures.Count - 1; }

        /// <summary>A fixture that follows a transform.</summary>
        public void AddMovingFixture(Transform t)
        {
            // Its pos stays zero, so it never joins the fixed bounds. ShootAlong reaches it
            // through _moving.
            _fixtures.Add(new Fixture { follow = t });
            _moving.Add(_fixtures.Count - 1);
        }

        void Fixed(Vector3 p)
        {
            // Zero marks an unplaced fixture, so it must not stretch the bounds.
            if (p == Vector3.zero) return;
            _fixMin = Vector3.Min(_fixMin, p);
            _fixMax = Vector3.Max(_fixMax, p);
        }

        /// <summary>Shoots out the first fixture along the segment from <paramref name="a"/> to
        /// <paramref name="b"/>, tested against the fixture points by distance from the aim line.
        /// Returns whether one was hit.</summary>
        public bool ShootAlong(Vector3 a, Vector3 b)
        {
            // A segment shorter than 0.0001 cannot give a direction, so it hits nothing.
            Vector3 av = b - a; float len = av.magnitude; if (len < 0.0001f) return false;
            Vector3 d = av / len;
            int best = -1; float bestT = float.MaxValue; Vector3 bestAt = Vector3.zero;
            // Padding for the bounds test only. It is wider than ShotReach so that bulbs near the
            // box edge are not missed.
            float reach = 0.8f;

            // A segment whose padded bounds miss every fixed fixture only needs the followers tested.
            Vector3 rmn = Vector3.Min(a, b) - Vector3.one * reach;
            Vector3 rmx = Vector3.Max(a, b) + Vector3.one * reach;
            // If the padded segment box misses the fixed box on any one axis, no fixed fixture can
            // be within reach. For example, a segment at y 10–12 against fixtures spanning y 0–3
            // gives 9.2 > 3, so only movers are tested.
            if (rmn.x > _fixMax.x || rmx.x < _fixMin.x || rmn.y > _fixMax.y || rmx.y < _fixMin.y || rmn.z > _fixMax.z || rmx.z < _fixMin.z)
                for (int m = 0; m < _moving.Count; m++) Nearer(_moving[m], a, d, len, ref best, ref bestT, ref bestAt);
            else
                for (int i = 0; i < _fixtures.Count; i++) Nearer(i, a, d, len, ref best, ref bestT, ref bestAt);
            // With no hit, nothing is changed.
            if (best < 0) return false;
            Shoot(best, bestAt, d);
            return true;
        }

        /// <summary>The nearer of a segment's contacts (see <see cref="ShootAlong"/>).</summary>
        void Nearer(int i, Vector3 a, Vector3 d, float len, ref int best, ref float bestT, ref Vector3 bestAt)
        {
            // Projects the fixture point onto the aim line: t is the distance along it from a. For
            // a = (0,0,0), b = (10,0,0) and a bulb at (4,0.3,0), t = 4 and the miss distance is
            // 0.3 < 0.55, so this is a hit at t = 4.
            Fixture f = _fixtures[i];
            if (f.window || f.broken) return;
            const float reach = ShotReach;
            Vector3 p = f.follow != null ? f.follow.position : f.pos;
            if (f.follow == null && f.pos == Vector3.zero) return;
            float t = Vector3.Dot(p - a, d);
            // Points behind the muzzle are rejected, as are points more than 0.25 beyond the
            // segment's end.
            if (t < 0f || t > len + 0.25f) return;
            Vector3 closest = a + d * t;
            if ((p - closest).sqrMagnitude > reach * reach) return;
            // Only the nearest contact is kept. On equal t the lower index wins, because the loops
            // run upward.
            if (t > bestT || (t == bestT && i > best)) return;
            bestT = t; best = i; bestAt = p;
        }

        /// <summary>The fixtures whose point is within <paramref name="reach"/> of
        /// <paramref name="at"/>, with their distances.</summary>
        public void InReach(Vector3 at, float reach, List<(int fixture, float reachM)> into)
        {
            // Appends to into without clearing it. Distances are returned in world units, not
            // squared.
            float sq = reach * reach;
            for (int i = 0; i < _fixtures.Count; i++)
            { var f = _fixtures[i];
              if (f.window || f.broken) continue;
              if (f.follow == null && f.pos == Vector3.zero) continue;
              float sqDist = ((f.follow != null ? f.follow.position : f.pos) - at).sqrMagnitude;
              if (sqDist <= sq) into.Add((i, Mathf.Sqrt(sqDist))); }
        }

        /// <summary>Shatters a fixture where it hangs, blown away from <paramref name="from"/>.</summary>
        public void BlastOut(int i, Vector3 from)
        {
            // Broken fixtures and windows are skipped, as are bad indices.
            if (i < 0 || i >= _fixtures.Count || _fixtures[i].broken || _fixtures[i].window) return;
            var f = _fixtures[i]; Vector3 pos = f.follow != null ? f.follow.position : f.pos;
            // Pushes the shards away from the blast. A blast at the fixture's own point falls back
            // to pushing straight up.
            Vector3 away = pos - from; Shoot(i, pos, away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up);
        }

        public void BreakFixture(int index)
        {
            // Passes mend = false, so no twin is kept and the fixture stays broken.
            if (index < 0 || index >= _fixtures.Count || _fixtures[index].broken) return;
            var f = _fixtures[index]; Shoot(index, f.follow != null ? f.follow.position : f.pos, Vector3.up, false);
        }

        // Keep-and-swap: Keep(i) copies the fixture's cover, glow and switch renders into
        // inactive twins placed exactly where the originals sit; Mend(i, sp) destroys the
        // originals and activates the twins.
        sealed class Spare
        {
            /// <summary>
            /// Each row is a switch with the renderers it drives, resolved inside the twins.
            /// </summary>
            public List<(SwingLightSwitch sw, List<UnityEngine.Renderer> renders)> wiring;
            public Transform cover; public UnityEngine.Renderer glow;
            /// <summary>
            /// was and copy are parallel: copy[k] is the twin of the original root was[k].
            /// </summary>
            public readonly List<GameObject> was = new List<GameObject>(3);
            public readonly List<GameObject> copy = new List<GameObject>(3);
        }
        // What gets copied is the top-most root of each component, so a subtree is copied once.
        struct RootSet
        { public List<GameObject> roots; }
        /// <summary>
        /// Skips duplicates and anything under an existing root. A new ancestor replaces the roots
        /// beneath it; for example, a glow that is a child of the cover leaves only the cover to
        /// copy.
        /// </summary>
        static void AddRoot(GameObject go, ref RootSet a)
        { if (go == null || a.roots.Contains(go)) return;
          for (int i = 0; i < a.roots.Count; i++) if (go.transform.IsChildOf(a.roots[i].transform)) return;
          for (int i = a.roots.Count - 1; i >= 0; i--) if (a.roots[i].transform.IsChildOf(go.transform)) a.roots.RemoveAt(i);
          a.roots.Add(go); }

        /// <summary>
        /// Collects the roots of the cover, the glow and every wired switch renderer, and clones
        /// each root as an inactive twin. It must run while the originals are intact.
        /// </summary>
        Spare Keep(int index)
        {
            Fixture f = _fixtures[index];
            var r = new Spare();
            var wiring = SwingLightSwitch.Wiring(index);
            RootSet sr; sr.roots = new List<GameObject>(3);
            if (f.cover != null) AddRoot(f.cover.gameObject, ref sr);
            if (f.glow != null) AddRoot(f.glow.gameObject, ref sr);
            foreach (var row in wiring)
                foreach (var x in row.Item2) if (x != null) AddRoot(x.gameObject, ref sr);
            // Created once, already inactive, so that clones instantiated under it do not start
            // up.
            if (_spares == null)
            { var sparesObj = new GameObject("~SwingAptSpares"); sparesObj.SetActive(false); _spares = sparesObj.transform; }
            foreach (var root in sr.roots)
            {
                var orig = root.transform;
                var clone = UnityEngine.Object.Instantiate(root, _spares, false);  // under the inactive holder while it is built
                // The twin stays inactive after it leaves the holder, until Mend activates it.
                clone.SetActive(false);
                // Passing false keeps the local values, which the next lines then copy exactly.
                clone.transform.SetParent(orig.parent, false);                      // same parent…
                // Instantiate adds a "(Clone)" suffix to the name, so the original name is
                // restored.
                clone.name = root.name;
                clone.transform.localPosition = orig.localPosition;                 // …same local transform
                clone.transform.localRotation = orig.localRotation;
                clone.transform.localScale = orig.localScale;
                r.was.Add(root); r.copy.Add(clone);
            }
            // Resolve the same components inside the copies now, while the originals still exist.
            r.cover = InCopy(r, f.cover);
            r.glow = InCopy(r, f.glow);
            // Switch rows keep their order. Renderers with no match in the twins are dropped.
            r.wiring = new List<(SwingLightSwitch sw, List<UnityEngine.Renderer> renders)>(wiring.Count);
            foreach (var row in wiring)
            {
                var rows = new List<UnityEngine.Renderer>(row.Item2.Count);
                foreach (var x in row.Item2)
                {
                    var o = InCopy(r, x);
                    if (o != null) rows.Add(o);
                }
                r.wiring.Add((row.Item1, rows));
            }
            return r;
        }
        /// <summary>The component matching <paramref name="o"/> inside the kept copy of its
        /// subtree, found by the sibling-index path from the copied root.</summary>
        static T InCopy<T>(Spare sp, T o) where T : Component
        {
            // Builds the sibling-index path from o up to its kept root, then walks the copy down
            // in reverse order. If o is child 2 of child 0 of the root, the path is [2,0], and the
            // copy is walked with GetChild(0) and then GetChild(2).
            if (o == null) return null;
            for (int k = 0; k < sp.was.Count; k++)
            {
                // IsChildOf is also true for the root itself, which gives an empty path and
                // returns the copy's root.
                if (sp.was[k] == null || sp.copy[k] == null || !o.transform.IsChildOf(sp.was[k].transform)) continue;
                var path = new List<int>(4);
                for (Transform t = o.transform; t != sp.was[k].transform; t = t.parent) path.Add(t.GetSiblingIndex());
                Transform c = sp.copy[k].transform;
                for (int i = path.Count - 1; i >= 0 && c != null; i--)
                    c = path[i] < c.childCount ? c.GetChild(path[i]) : null;
                return c != null ? c.GetComponent<T>() : null;
            }
            // o lies in no kept subtree.
            return null;
        }
        void Mend(int index, Spare sp)
        {
            // this == null is true once the component is destroyed, so a late mend does nothing. A
            // fixture that is no longer broken is left alone.
            if (this == null || index < 0 || index >= _fixtures.Count || !_fixtures[index].broken) return;
            Transform cover = sp.cover;
            UnityEngine.Renderer glow = sp.glow;
            // Destroys each original and activates its twin.
            for (int i = 0; i < sp.was.Count; i++)
            {
                if (sp.was[i] != null)
                { SwingBulletMark.ClearFor(sp.was[i].transform);
                  SwingReplay.Ghost(sp.was[i]);
                  UnityEngine.Object.Destroy(sp.was[i]); }
                if (sp.copy[i] != null) sp.copy[i].SetActive(true);
            }
            // The fixture now points at the twins' cover and glow.
            var f0 = _fixtures[index];
            f0.broken = false;
            f0.cover = cover; f0.glow = glow;
            _fixtures[index] = f0;
            // Mended during a blackout: the glow stays dark.
            if (glow != null && f0.gridDark)
            { var mi = new MaterialPropertyBlock(); glow.GetPropertyBlock(mi); mi.SetColor("_EmissionColor", Color.black); glow.SetPropertyBlock(mi); }
            // Rewire the switches and lamps onto the twins.
            foreach (var row in sp.wiring)
                if (row.sw != null) row.sw.Rewire(index, row.renders);
            // Lamps bound to this fixture get the new glow and the cover's renderer.
            foreach (var lmp in SwingLamp.All)
                if (lmp != null && lmp.Fixture == index)
                    lmp.Rewire(glow, cover != null ? cover.GetComponent<UnityEngine.Renderer>() : null);
            // Real lights reapply their settings now that the fixture is unbroken.
            for (int i = 0; i < _real.Count; i++)
                if (_real[i].fixture == index) _real[i].dirty = true;
            // Forces a rescan so the pool can light the mended fixture again.
            _next = 0f;
        }

        void Shoot(int index, Vector3 at, Vector3 dir, bool mend = true)
        {
            Spare sp = null;
            var f0 = _fixtures[index];
            // A fixed fitting keeps a hidden copy and is mended later.
            if (mend && f0.follow == null) { sp = Keep(index); SwingFarRepair.Later(this, index, at, () => Mend(index, sp), null); }
            // Broken fixtures drop out of the pool scan, ShootAlong, InReach and the real lights.
            // A pool slot bound to this one fades out after the next scan.
            f0.broken = true;
            _fixtures[index] = f0;
            var f = f0;
            SwingLightSwitch.Shot(index);
            bool hadCover = f.cover != null;        // remembered BEFORE the cover dies
            // 1) The cover glass shatters first.
            if (f.cover != null)
            {
                // Without a renderer on the cover, the shards come from a 0.3 m cube at the cover.
                var cr = f.cover.GetComponent<UnityEngine.Renderer>();
                SwingApartmentGlass.SpawnShards(cr != null ? cr.bounds : new Bounds(f.cover.position, Vector3.one * 0.3f), at, dir, 1f);
                SwingBulletMark.ClearFor(f.cover);
                SwingReplay.Touch(f.cover);                                                        // the destroy would read as a vanish
                SwingReplay.Ghost(f.cover.gameObject);                                          // …and as a ghost when rolling backwards
                UnityEngine.Object.Destroy(f.cover.gameObject);
                // The destroyed cover is cleared from the stored struct straight away.
                f.cover = null; _fixtures[index] = f;
                SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 0.9f);
                SwingSfx.GlassTinkle(at);
            }
            // With a cover, the glow is destroyed too, and the method returns before the shared
            // ending, whose sounds the cover branch already played.
            if (hadCover && f.glow != null)
            {   // A covered fitting's glow shatters with its cover.
                var rl = f.glow;
                SwingApartmentGlass.SpawnShards(rl.bounds, at, dir, 0.5f);
                SwingBulletMark.ClearFor(rl.transform);
                SwingReplay.Touch(rl.transform);
                SwingReplay.Ghost(rl.gameObject);
                UnityEngine.Object.Destroy(rl.gameObject);
                f.glow = null; _fixtures[index] = f;
                if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, Vector3.down);
                SwingLightSwitch.Shot(index);
                return;
            }
            // 2) A coverless glow is blacked out, then shattered (glass) or dropped as debris.
            if (f.glow != null)
            {
                // The emission is set to black through a property block, so the shared material is
                // not changed.
                var mi = new MaterialPropertyBlock();
                SwingReplay.NoteBlock(f.glow, true);
                f.glow.GetPropertyBlock(mi);
                mi.SetColor("_EmissionColor", Color.black);
                f.glow.SetPropertyBlock(mi);
                SwingReplay.NoteBlock(f.glow, false);
                // Glassy: a glass shader or material name, or a translucent colour.
                var mat = f.glow.sharedMaterial;
                // Counts as glass if the shader or material name contains "Glass" in any case, or
                // if _Color has alpha below 0.92.
                bool emissiveGlass = mat != null
                    && ((mat.shader != null && mat.shader.name.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        || mat.name.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || (mat.HasProperty("_Color") && mat.GetColor("_Color").a < 0.92f));
                // Glassy glows pass 1 as the last argument, as the cover does; other glows pass
                // 0.45.
                SwingApartmentGlass.SpawnShards(f.glow.bounds, at, dir, emissiveGlass ? 1f : 0.45f);
                if (emissiveGlass)
                {
                    // Clears marks within the larger of 0.25 and 0.6 × the bounds diagonal. A 0.4
                    // m cube has a diagonal of about 0.69, which gives a radius of about 0.42.
                    SwingBulletMark.ClearNear(f.glow.bounds.center, Mathf.Max(0.25f, f.glow.bounds.size.magnitude * 0.6f));
                    UnityEngine.Object.Destroy(f.glow.gameObject);
                    f.glow = null; _fixtures[index] = f;
                    if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, Vector3.down);
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 0.8f);
                    SwingSfx.GlassTinkle(at);
                    return;
                }
                // Not glass: the dark lamp falls as debris.
                var glow = f.glow.gameObject;
                // Detached so it falls freely instead of moving with its parent.
                glow.transform.SetParent(null);
                // A unit box collider is added only when it has no collider.
                if (glow.GetComponent<Collider>() == null) glow.AddComponent<BoxCollider>().size = Vector3.one;
                var rb = glow.GetComponent<Rigidbody>(); if (rb == null) rb = glow.AddComponent<Rigidbody>();
                Vector3 sz = f.glow.bounds.size;
                // Mass is the bounds volume × 260, at least 0.4. For 0.3 × 0.2 × 0.3 that is 0.018
                // × 260 = 4.68.
                rb.mass = Mathf.Max(0.4f, sz.x * sz.y * sz.z * 260f);
                // Starts at 0.8 along the shot plus 0.4 downward.
                rb.linearVelocity = (dir.sqrMagnitude > 1e-6f ? dir.normalized * 0.8f : Vector3.zero) + Vector3.down * 0.4f;
                rb.angularVelocity = Random.insideUnitSphere * 4.5f;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                if (glow.GetComponent<SwingDebris>() == null) glow.AddComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Metal;
                SwingBulletMark.ClearFor(f.glow.transform);
                // The glow object survives as debris, but the fixture no longer refers to it, so
                // TickGrid and later shots leave it alone.
                f.glow = null; _fixtures[index] = f;
            }
            // Shared ending for a glow dropped as debris and for a fixture with neither cover nor
            // glow.
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, Vector3.down);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 0.7f);
            SwingSfx.GlassTinkle(at);
        }

        void Start()
        {
            // Builds the pool as children of this object. Every light starts at intensity 0 and is
            // lit only by Update.
            _pool = new Light[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("AptLight" + i);
                go.transform.SetParent(transform, false);
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = Warm;
                l.intensity = Intensity;
                l.range = RangeFt * 2.421f / U;
                l.shadows = LightShadows.None;
                l.intensity = 0f;
                l.enabled = true;
                _pool[i] = l;
            }
        }

        // Blackout: fixtures inside a live blackout go dark and come back when it ends.
        void TickGrid()
        {
            // Runs once per quarter-second scan. With no blackout now and none at the last pass,
            // it returns without touching any fixture.
            bool gridOut = SwingBlackout.AnyLive();
            if (!gridOut && !_gridWasOut) return;
            _gridWasOut = gridOut;
            for (int i = 0; i < _fixtures.Count; i++)
            {
                var f = _fixtures[i];
                // Windows and moving fixtures are never darkened.
                if (f.window || f.follow != null) continue;
                bool dark = gridOut && SwingBlackout.Inside(f.pos);
                // Only fixtures whose dark state changed are touched.
                if (dark == f.gridDark) continue;
                f.gridDark = dark;
                _fixtures[i] = f;
                // gridDark is stored even without a glow or when broken, so the pool and the real
                // lights still respect it, and Mend keeps a mended glow dark.
                if (f.glow == null || f.broken) continue;
                if (dark)
                {
                    var mi = new MaterialPropertyBlock();
                    f.glow.GetPropertyBlock(mi);
                    mi.SetColor("_EmissionColor", Color.black);
                    f.glow.SetPropertyBlock(mi);
                }
                else f.glow.SetPropertyBlock(null);
            }
        }

        void Update()
        {
            // Waits for Start to build the pool.
            if (_pool == null) return;
            // The slot arrays are created on the first Update. Until then SetFixtureOn skips
            // releasing slots.
            if (_bound == null)
            {
                _bound = new int[PoolSize];
                _level = new float[PoolSize];
                _wanted = new bool[PoolSize];
                for (int s = 0; s < PoolSize; s++) _bound[s] = -1;
            }
            if (_player == null)
            {
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                // With no player motor yet, nothing is lit this frame.
                if (motor == null) return;
                _player = motor.transform;
            }
            Vector3 p = _player.position;
            // The tower test takes scaled coordinates.
            Vector3 scaled = p * U;
            bool inside = SwingApartment.IsInsideTower(scaled.x, scaled.y, scaled.z);
            // Real lights update every frame, before the pool scan.
            TickReal(p, inside);

            // Every quarter second: pick the nearest lit fixtures and bind them to pool slots.
            if (Time.time >= _next)
            {
                // Next scan in a quarter second.
                _next = Time.time + 0.25f;
                // Runs first so gridDark is current for the candidate filter below.
                TickGrid();
                _nearest.Clear();
                // Outside the tower no candidates are found, so every slot fades out.
                if (inside)
                {
                    var best = new List<(float, int)>(PoolSize + 1);
                    // Fixtures further than this from the player's height are skipped.
                    float band = 5.0139055f;
                    for (int i = 0; i < _fixtures.Count; i++)
                    {
                        var f = _fixtures[i];
                        Vector3 at = f.follow != null ? f.follow.position : f.pos;
                        if (f.follow == null && f.pos == Vector3.zero) continue;
                        // Real fixtures have their own light, and ignored fixtures get none, so
                        // neither takes a pool slot.
                        if (f.off || f.broken || f.gridDark || f.real || f.ignored || Mathf.Abs(at.y - p.y) > band) continue;
                        float d = (at - p).sqrMagnitude;
                        // Windows are scored on squared distance × 1.3. A window at 4 m scores
                        // 20.8, so a lamp at 4.5 m (20.25) ranks ahead of it.
                        if (f.window) d *= 1.3f;
                        // Keeps a sorted list of at most PoolSize. When it is full, a nearer
                        // fixture replaces the last entry and the list is sorted again.
                        if (best.Count < PoolSize)
                        {
                            best.Add((d, i));
                            best.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                        }
                        else if (d < best[best.Count - 1].Item1)
                        {
                            best[best.Count - 1] = (d, i);
                            best.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                        }
                    }
                    foreach (var e in best) _nearest.Add(e.Item2);
                }
                for (int s = 0; s < PoolSize; s++)
                    _wanted[s] = _bound[s] >= 0 && _nearest.Contains(_bound[s]);
                foreach (int fi in _nearest)
                {
                    bool bound = false;
                    for (int s = 0; s < PoolSize; s++)
                        if (_bound[s] == fi) { bound = true; break; }
                    // Already has a slot, which keeps fading up.
                    if (bound) continue;
                    // A free slot, else the dimmest slot no longer wanted.
                    int slot = -1; float lowest = float.MaxValue;
                    // The first free slot is taken at once. Otherwise the unwanted slot with the
                    // lowest level is chosen. Wanted slots are never taken.
                    for (int s = 0; s < PoolSize; s++)
                    {
                        if (_bound[s] < 0) { slot = s; break; }
                        if (!_wanted[s] && _level[s] < lowest) { lowest = _level[s]; slot = s; }
                    }
                    // No slot is available, so the remaining candidates wait for a later scan.
                    if (slot < 0) break;
                    // A still-lit unwanted slot is taken only once it has faded to 0.02 or below,
                    // unless the fixture is snapped. Otherwise it keeps fading and is retried next
                    // scan. New bindings start at 0; a snapped one starts at 1.
                    if (_bound[slot] < 0 || _level[slot] <= 0.02f || fi == _snap)
                    {
                        _bound[slot] = fi;
                        _wanted[slot] = true;
                        _level[slot] = fi == _snap ? 1f : 0f;
                        if (fi == _snap) _snap = -1;
                    }
                }
            }

            // Every frame: fade the slots and place their lights.
            float night = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            float day = 1f - night;
            Color sky = Color.Lerp(Day, NightSky, night);
            float skyIntensity = 0.3f + 0.7f * day;
            for (int s = 0; s < PoolSize; s++)
            {
                Light l = _pool[s];
                // Free slots, and slots whose index is past the list, are kept dark.
                if (_bound[s] < 0 || _bound[s] >= _fixtures.Count)
                {
                    _bound[s] = -1;
                    if (l != null && l.intensity != 0f) l.intensity = 0f;
                    continue;
                }
                var f = _fixtures[_bound[s]];
                bool want = _wanted[s];
                // The level moves toward 1 or 0 at the fade rate. At 60 fps, a fade up gains 0.05
                // per frame.
                _level[s] = Mathf.MoveTowards(_level[s], want ? 1f : 0f, Time.deltaTime * (want ? FadeUp : FadeDown));
                // A slot is released once it has fully faded out.
                if (_level[s] <= 0f && !want)
                {
                    _bound[s] = -1;
                    l.intensity = 0f;
                    continue;
                }
                Vector3 at = f.follow != null ? f.follow.position : f.pos;
                // Non-window lights sit 0.15 below the fixture point.
                l.transform.position = at - (f.window ? Vector3.zero : Vector3.up * 0.15f);
                l.color = f.window ? sky : Warm;
                // Smoothstep easing: level 0.5 stays 0.5, and level 0.25 becomes 0.0625 × 2.5 ≈
                // 0.156.
                float eased = _level[s] * _level[s] * (3f - 2f * _level[s]);
                l.intensity = (f.window ? skyIntensity : f.intensity > 0f ? f.intensity : Intensity) * eased;
                // Feet are converted every frame, so per-fixture ranges need no separate pass.
                l.range = (f.window ? WindowRangeFt : f.rangeFt > 0f ? f.rangeFt : RangeFt) * 2.421f / U;
                if (!l.enabled) l.enabled = true;
            }
        }

        /// <summary>
        /// Replaces the grid and the walked rooms. Each real light's room is reset so TickReal
        /// looks it up again, and sight is recomputed at the next tick.
        /// </summary>
        public void SetHomeStorey(Transform planSpace, int[,] rooms, float x0, float z0, float cell, IEnumerable<int> walked, float floorY, float ceilY)
        {
            _plan = planSpace;
            _rooms = rooms;
            _gx0 = x0;
            _gz0 = z0;
            _cell = cell;
            _floorY = floorY;
            _ceilY = ceilY;
            _walked.Clear();
            foreach (int room in walked) _walked.Add(room);
            foreach (var r in _real) r.room = -1;
            _nextSight = 0f;
            _sightStale = true;
        }
        public void ClearPortals() { _portals.Clear(); }
        /// <summary>
        /// An always portal counts as open without a door lookup.
        /// </summary>
        public void AddPortal(int roomA, int roomB, Vector3 world, bool always)
        {
            _portals.Add(new Portal { a = roomA, b = roomB, at = world, always = always });
        }
        /// <summary>Gives a fixture its own light, shown while its room is in sight.</summary>
        public void MakeReal(int index, RealKind kind, Vector3 dir = default)
        {
            // Marks the fixture real so the pool scan skips it, and clears ignored. The direction
            // defaults to down, normalized otherwise.
            if (index < 0 || index >= _fixtures.Count) return;
            var f = _fixtures[index];
            f.real = true; f.ignored = false;
            _fixtures[index] = f;
            _real.Add(new Real { fixture = index, kind = kind, dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down });
        }
        /// <summary>
        /// Real fixtures cannot be ignored.
        /// </summary>
        public void Ignore(int index)
        { if (index < 0 || index >= _fixtures.Count) return; var f = _fixtures[index]; if (f.real) return; f.ignored = true; _fixtures[index] = f; }
        /// <summary>Ignores every fixed fixture between the floor and the ceiling that is not real.</summary>
        public void IgnoreRestOfStorey(float floorY, float ceilY)
        {
            // Tolerance of 0.2 below the floor and 0.3 above the ceiling. Moving fixtures are left
            // as they are.
            for (int i = 0; i < _fixtures.Count; i++)
            {
                var f = _fixtures[i];
                if (f.real || f.follow != null || f.pos.y < floorY - 0.2f || f.pos.y > ceilY + 0.3f) continue;
                f.ignored = true; _fixtures[i] = f;
            }
        }
        /// <summary>
        /// Maps a world point into plan space, scales by U, and picks the cell with floor((c −
        /// origin) / cell). For c.x = 5.5, x0 = 1 and cell = 1.5, column 3 is used. With no grid or
        /// outside it, 0 is returned.
        /// </summary>
        public int RoomAt(Vector3 world)
        {
            if (_rooms == null || _plan == null) return 0;
            Vector3 c = _plan.InverseTransformPoint(world) * U;
            int x = Mathf.FloorToInt((c.x - _gx0) / _cell);
            int z = Mathf.FloorToInt((c.z - _gz0) / _cell);
            if (x < 0 || z < 0 || x >= _rooms.GetLength(0) || z >= _rooms.GetLength(1)) return 0;
            return _rooms[x, z];
        }
        /// <summary>A standable spot near <paramref name="wanted"/> in a walked room (the same room
        /// if it has one), searched in widening rings.</summary>
        public bool ClearSpotNear(Vector3 wanted, int mask, out Vector3 at)
        {
            at = wanted;
            if (_rooms == null || _plan == null) return false;
            int home = RoomAt(wanted);
            // Rings every 0.18 out to 3. Ring 0 tests the wanted point once. Other rings use the
            // larger of 8 and round(r / 0.18) × 6 points, so r = 0.18 gives 8 points and r = 0.36
            // gives 12.
            for (float r = 0f; r <= 3f; r += 0.18f)
            {
                int n = r <= 0f ? 1 : Mathf.Max(8, Mathf.RoundToInt(r / 0.18f) * 6);
                for (int k = 0; k < n; k++)
                {
                    float ang = k * Mathf.PI * 2f / n;
                    Vector3 q = wanted + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    int room = RoomAt(q);
                    // Only walked rooms count. When the wanted point lies in a room, only that
                    // room is accepted.
                    if (room == 0 || !_walked.Contains(room)) continue;
                    if (home != 0 && room != home) continue;
                    if (StandableAt(q, mask)) { at = q; return true; }
                }
            }
            return false;
        }
        bool StandableAt(Vector3 p, int mask)
        {
            Vector3 floor = new Vector3(p.x, _floorY, p.z);
            // There must be floor within 0.3 above or below the floor height.
            if (!Physics.Raycast(floor + Vector3.up * 0.3f, Vector3.down, 0.6f, mask, QueryTriggerInteraction.Ignore)) return false;
            // A 0.46 radius capsule spanning 0.51 to 1.75 above the floor must be free; its lowest
            // point clears the floor by 0.05.
            return !Physics.CheckCapsule(floor + Vector3.up * 0.51f, floor + Vector3.up * 1.75f, 0.46f, mask, QueryTriggerInteraction.Ignore);
        }

        public bool SightLive => _realLive;      // the real lights are running
        public bool SightLost => _sightLost;     // the player is in no walked room
        public bool SightStale => _sightStale;   // the storey changed and sight has not been recomputed
        public bool RoomInSight(int room) => _seen.Contains(room);

        /// <summary>
        /// Tries the point itself, then 0.18, 0.36 and 0.54 out along each of the four axes, and
        /// returns the first room found.
        /// </summary>
        int RoomNear(Vector3 world)
        {
            int room = RoomAt(world);
            if (room != 0) return room;
            for (int step = 1; step <= 3; step++)
            {
                float d = 0.18f * step;
                foreach (var dir in Around)
                {
                    room = RoomAt(world + dir * d);
                    if (room != 0) return room;
                }
            }
            return 0;
        }

        // The nearest enabled real lights cast shadows, within the cube-face budget.
        void DealShadows()
        {
            // Deals twice a second. Toggling a real light resets the timer to force a redeal.
            if (Time.time < _nextShadowDeal) return;
            _nextShadowDeal = Time.time + 0.5f;
            Camera cam = Camera.main;
            // Falls back to the player, then to the origin, when there is no main camera.
            Vector3 eye = cam != null ? cam.transform.position : _player != null ? _player.position : Vector3.zero;
            _shadowOrder.Clear();
            foreach (var r in _real)
                if (r.light != null && r.light.enabled)
                    _shadowOrder.Add(((r.light.transform.position - eye).sqrMagnitude, r));
            _shadowOrder.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            int faces = 0;
            bool deferred = SwingRenderPath.Deferred;
            foreach (var e in _shadowOrder)
            {
                Real r = e.Item2;
                // For example, with a budget of 26, four point lights use 24 faces; a spot after
                // them fits at 25, but a fifth point light does not.
                int cost = r.light.type == LightType.Point ? 6 : 1;
                // Outside the deferred path no real light casts shadows.
                bool casts = deferred && faces + cost <= ShadowBudget;
                if (casts) faces += cost;
                LightShadows want = casts ? LightShadows.Soft : LightShadows.None;
                if (r.light.shadows != want) r.light.shadows = want;
            }
        }

        /// <summary>
        /// Creates a light placed for its kind, at intensity 0 and disabled. TickReal sets its
        /// colour and intensity and enables it.
        /// </summary>
        Light NewRealLight(Real r)
        {
            var go = new GameObject("FlatLight" + r.fixture);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<Light>();
            l.color = Warm;
            l.shadows = SwingRenderPath.Deferred ? LightShadows.Soft : LightShadows.None;
            l.shadowStrength = 1f;
            l.shadowBias = 0.04f;
            l.shadowNormalBias = 0.35f;
            l.shadowNearPlane = 0.1f;
            l.renderMode = LightRenderMode.ForcePixel;
            var f = _fixtures[r.fixture];
            Vector3 at = f.follow != null ? f.follow.position : f.pos;
            switch (r.kind)
            {
                case RealKind.Ceiling:
                    l.type = LightType.Point;
                    l.range = CeilingRangeM;
                    l.shadowResolution = LightShadowResolution.Low;
                    // A ceiling light hangs 0.08 below the fixture point.
                    go.transform.position = at + Vector3.down * 0.08f;
                    break;
                case RealKind.Lamp:
                    l.type = LightType.Point;
                    l.range = LampRangeM;
                    l.shadowResolution = LightShadowResolution.Medium;
                    go.transform.position = at;
                    break;
                case RealKind.Window:
                    l.type = LightType.Spot;
                    l.spotAngle = WindowAngle;
                    l.range = WindowRangeM;
                    l.shadowResolution = LightShadowResolution.Low;
                    // A window spot points along the Real's direction.
                    go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(r.dir, Vector3.up));
                    break;
            }
            l.intensity = 0f;
            l.enabled = false;
            return l;
        }

        // Real lights: only while the player is on the home storey, and only for rooms in sight
        // (the player's and the camera's rooms, plus up to two steps through open portals).
        void TickReal(Vector3 p, bool inside)
        {
            // With no real fixtures, the bounce is never updated here.
            if (_real.Count == 0) return;
            // Counts as on the storey from 1.5 below the floor to 0.5 above the ceiling.
            bool onStorey = inside && p.y > _floorY - 1.5f && p.y < _ceilY + 0.5f;
            if (!onStorey)
            {
                // On leaving the storey, every real light is switched off once and the bounce
                // fades.
                if (_realLive)
                {
                    foreach (var r in _real)
                        if (r.light != null) r.light.enabled = false;
                    _realLive = false;
                }
                TickBounce(false, p);
                return;
            }
            // On arriving, every real light is marked dirty and sight is recomputed at once.
            if (!_realLive)
            {
                _realLive = true;
                _nextSight = 0f;
                foreach (var r in _real) r.dirty = true;
            }
            if (Time.time >= _nextSight)
            {
                _nextSight = Time.time + 0.1f;
                _seen.Clear();
                _sightStale = false;
                // The body room is probed 1 above the player's position.
                int bodyRoom = RoomNear(p + Vector3.up * 1f);
                Camera cam = Camera.main;
                int eyeRoom = cam != null ? RoomNear(cam.transform.position) : 0;
                // Lost only when neither the body room nor the camera room is a walked room.
                bool lost = (bodyRoom == 0 || !_walked.Contains(bodyRoom)) && (eyeRoom == 0 || !_walked.Contains(eyeRoom));
                _sightLost = lost;
                if (!lost)
                {
                    if (bodyRoom != 0) _seen.Add(bodyRoom);
                    if (eyeRoom != 0) _seen.Add(eyeRoom);
                    // Two growth steps, each adding the rooms across open portals from the rooms
                    // already seen. For a chain A–B–C–D with the player in A, B and C come into
                    // sight but D does not.
                    for (int step = 0; step < 2; step++)
                    {
                        _grow.Clear();
                        for (int k = 0; k < _portals.Count; k++)
                        {
                            var portal = _portals[k];
                            if (!PortalOpen(k)) continue;
                            if (_seen.Contains(portal.a) && !_seen.Contains(portal.b)) _grow.Add(portal.b);
                            if (_seen.Contains(portal.b) && !_seen.Contains(portal.a)) _grow.Add(portal.a);
                        }
                        // Stops early once no portal adds a room.
                        if (_grow.Count == 0) break;
                        foreach (int room in _grow) _seen.Add(room);
                    }
                }
                foreach (var r in _real)
                {
                    // The room is looked up once after a reset. Windows probe 0.6 inward along
                    // their direction; other kinds probe 0.4 below the fixture.
                    if (r.room < 0)
                    {
                        var f = _fixtures[r.fixture];
                        Vector3 at = f.follow != null ? f.follow.position : f.pos;
                        r.room = RoomNear(r.kind == RealKind.Window ? at + r.dir * 0.6f : at + Vector3.down * 0.4f);
                    }
                    bool visible;
                    if (lost)
                    {
                        // No room known: light what is within 14 m.
                        var f = _fixtures[r.fixture];
                        // Compares squared distance against 196, which is 14 squared.
                        visible = ((f.follow != null ? f.follow.position : f.pos) - p).sqrMagnitude < 196f;
                    }
                    else visible = _seen.Contains(r.room);
                    // A change of visibility marks the light dirty so its settings are reapplied.
                    if (visible != r.visible)
                    {
                        r.visible = visible;
                        r.dirty = true;
                    }
                }
            }
            float night = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            float day = 1f - night;
            Color sky = Color.Lerp(Day, NightSky, night);
            float skyIntensity = 0.3f + 0.7f * day;
            foreach (var r in _real)
            {
                var f = _fixtures[r.fixture];
                bool on = r.visible && !f.off && !f.broken && !f.gridDark;
                // Windows follow visibility alone: switching off, breaking and blackouts do not
                // affect them.
                if (r.kind == RealKind.Window) on = r.visible;
                // A light is created the first time it should be on and is kept afterwards.
                if (on && r.light == null) r.light = NewRealLight(r);
                if (r.light == null) continue;
                // Window colour and intensity follow the hour every frame.
                if (r.kind == RealKind.Window)
                {
                    r.light.color = sky;
                    r.light.intensity = skyIntensity;
                }
                else if (r.dirty || r.light.enabled != on)
                {
                    // Warm lights are reset only when dirty or about to toggle.
                    r.light.color = Warm;
                    r.light.intensity = r.kind == RealKind.Lamp ? LampIntensity : CeilingIntensity;
                }
                if (r.light.enabled != on)
                {
                    r.light.enabled = on;
                    // Forces DealShadows to run on this same tick.
                    _nextShadowDeal = 0f;
                }
                r.dirty = false;
            }
            DealShadows();
            TickBounce(true, p);
        }

        /// <summary>
        /// Records the renderer's own probe usage so it can be restored later.
        /// </summary>
        public void AddCeiling(UnityEngine.Renderer r)
        {
            if (r != null && !_ceilings.Contains(r))
            {
                _ceilings.Add(r);
                _ceilingUse.Add(r.lightProbeUsage);
            }
        }

        // Bounce: the enabled real lights (and a nearby lit screen) tint the ceilings from below
        // through custom light-probe coefficients.
        void TickBounce(bool live, Vector3 p)
        {
            // With no ceilings registered there is nothing to tint.
            if (_ceilings.Count == 0) return;
            float weight = 0f;
            Color tint = Color.black;
            if (live)
            {
                int room = RoomNear(p + Vector3.up);
                foreach (var r in _real)
                {
                    if (r.light == null || !r.light.enabled) continue;
                    // Weights: ceiling 0.025, lamp 0.045, window 0.025 × its intensity. Lights
                    // outside the player's room count for 0.3 of their weight.
                    float w = r.kind == RealKind.Ceiling ? 0.025f : r.kind == RealKind.Lamp ? 0.045f : 0.025f * r.light.intensity;
                    if (room != 0 && r.room != room) w *= 0.3f;
                    weight += w;
                    tint += r.light.color * w;
                }
                // An active screen within 9 adds to the tint by its cast strength.
                SwingScreen screen = SwingScreen.Nearest(p, 9f);
                if (screen != null && screen.On)
                {
                    float w = 0.04f * screen.CastStrength;
                    weight += w;
                    tint += screen.CastColor * w;
                }
            }
            // The tint becomes the weighted mean colour, and the weight is capped. A ceiling at
            // 0.025 and a lamp at 0.045, both Warm, give weight 0.07 with tint Warm.
            if (weight > 0.0001f) tint /= weight;
            weight = Mathf.Min(weight, BounceMax);
            // A change below 0.004 is skipped when the weight is 0 or the quarter-second interval
            // has not passed.
            if (Mathf.Abs(weight - _bounceShown) < 0.004f && (weight <= 0f || Time.time < _nextBounce)) return;
            _bounceShown = weight;
            _nextBounce = Time.time + 0.25f;
            // At zero weight, property blocks are cleared and the saved probe usage is restored.
            if (weight <= 0f)
            {
                for (int j = 0; j < _ceilings.Count; j++)
                    if (_ceilings[j] != null)
                    {
                        _ceilings[j].SetPropertyBlock(null);
                        _ceilings[j].lightProbeUsage = _ceilingUse[j];
                    }
                return;
            }
            // Starts from the scene's ambient probe and adds a directional term along Vector3.down
            // with the mean tint at the capped weight.
            SphericalHarmonicsL2 sh = RenderSettings.ambientProbe;
            sh.AddDirectionalLight(Vector3.down, tint, weight);
            _bounceSh[0] = sh;
            if (_bounceBlock == null) _bounceBlock = new MaterialPropertyBlock();
            foreach (var c in _ceilings)
            {
                if (c == null) continue;
                c.GetPropertyBlock(_bounceBlock);
                _bounceBlock.CopySHCoefficientArraysFrom(_bounceSh);
                c.SetPropertyBlock(_bounceBlock);
                // CustomProvided makes the renderer use the coefficients in its property block.
                c.lightProbeUsage = LightProbeUsage.CustomProvided;
            }
        }

        // A portal is open if it is always open, has no door, or its door is ajar. The nearest
        // door is looked up once.
        bool PortalOpen(int k)
        {
            // The door lookup runs once per portal. The nearest door within 1.4 horizontally and
            // 2.5 vertically is kept, and the struct is written back.
            var portal = _portals[k];
            if (portal.always) return true;
            if (!portal.looked)
            {
                portal.looked = true;
                float nearest = 1.4f;
                foreach (var door in SwingApartmentDoor.All)
                {
                    if (door == null) continue;
                    Vector3 d = door.Middle - portal.at;
                    if (Mathf.Abs(d.y) > 2.5f) continue;
                    d.y = 0f;
                    if (d.magnitude < nearest)
                    {
                        nearest = d.magnitude;
                        portal.door = door;
                    }
                }
                _portals[k] = portal;
            }
            // A portal with no door nearby always counts as open.
            return portal.door == null || portal.door.Ajar;
        }

        /// <summary>
        /// A class, so changes made while iterating _real persist.
        /// </summary>
        sealed class Real
        {
            public int fixture;
            public RealKind kind;
            public Vector3 dir;
            public Light light;
            public bool visible;
            /// <summary>
            /// -1 means the room has not been looked up yet.
            /// </summary>
            public int room = -1;
            public bool dirty = true;
        }

        /// <summary>
        /// A value type: every change must be copied back into _fixtures.
        /// </summary>
        struct Fixture
        {
            /// <summary>
            /// Zero with no follow marks an unplaced fixture.
            /// </summary>
            public Vector3 pos;
            public Transform follow;
            public bool window;
            public bool off;
            public bool broken;
            public UnityEngine.Renderer glow;
            public Transform cover;
            public bool gridDark;
            public float rangeFt;
            public float intensity;
            public bool real;
            public bool ignored;
        }

        /// <summary>
        /// door and looked cache the result of PortalOpen's one-time lookup.
        /// </summary>
        struct Portal
        {
            public int a;
            public int b;
            public Vector3 at;
            public bool always;
            public SwingApartmentDoor door;
            public bool looked;
        }

        public enum RealKind
        {
            Ceiling = 0,
            Lamp = 1,
            Window = 2,
        }
    }
}
