/*
 * Handles damage, lamps, impulses and laser cuts for an aircraft component. Bodywork stores two
 * local panel boxes, builds a SwingTraffic.Car shell that the car damage and fire systems receive,
 * and sets the reach box and the engine bay. The static queries (ShellNear, ShootLampsAlong,
 * StrikeAt, Blasted, HeatNear) loop over the shared All list; ShellNear and ShootLampsAlong first
 * read a per-frame cache of positions and radii that Look fills. Lamps are put out only through
 * Dark and relit by RepairLamps, which Mend calls along with the rest of its damage reset. The
 * laser members list parts 0 to 5, give each a local box, map a part to a LaserPart and classify a
 * cutting plane.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        /// <summary>The two body panels as bounds, the damage shell, the panel list, the
        /// reach box around every panel and the gear, and the engine bay per type.</summary>
        private void Bodywork(BoxCollider a, BoxCollider b)
        {
            // Both panels keep the colliders' own center and size, and Nearest and LaserBox
            // compare them with points moved into this aircraft's local space.
            _boxA = new Bounds(a.center, a.size);
            _boxB = new Bounds(b.center, b.size);
            // The shell's kind takes its width and height from panel A and its length from
            // rig.length, each multiplied by U; StrikeAt, Blasted and HeatNear pass this same
            // shell on.
            _shell = new SwingTraffic.Car
            {
                root = transform,
                jet = this,
                kind = new SwingTraffic.Kind
                {
                    k = "jet",
                    w = _boxA.size.x * U,
                    l = rig.length * U,
                    h = _boxA.max.y * U,
                    top = _boxA.max.y * U,
                    m = _mass,
                    colour = new Color(0.5f, 0.52f, 0.54f)
                }
            };
            // Rebuilt on every call, so calling Bodywork again does not add duplicates; meshes
            // carrying SwingCarGlass are left out even when their name matches.
            _panels.Clear();
            foreach (MeshFilter f in GetComponentsInChildren<MeshFilter>(true))
            {
                if (f == null || f.GetComponent<SwingCarGlass>() != null) continue;
                string n = f.name;
                if (n == "Airframe")
                {
                    _panels.Add(f);
                    _airframe = f;
                }
                else if (n == "Surface" || n == "Leg" || n == "Hook")
                {
                    _panels.Add(f);
                }
            }
            // Starts from the Airframe mesh bounds, or from panel A if there is no Airframe, then
            // reaches down to the wheels; Expand adds 0.4 to the total size, 0.2 per side, so a 10
            // m long box becomes 10.4 m.
            _reach = _airframe != null ? _airframe.sharedMesh.bounds : _boxA;
            _reach.Encapsulate(new Vector3(0f, -rig.wheelDrop, 0f));
            _reach.Expand(0.4f);
            // Each case sets the bay centre and half size; only the default case sets _engTwin,
            // and this method never sets it back to false.
            switch (type)
            {
                case SwingAircraftBuild.Type.SuperHornet:
                    _engAt = new Vector3(0f, 0.1f, -3.6f);
                    _engHalf = new Vector3(1.35f, 0.75f, 5.2f);
                    break;
                case SwingAircraftBuild.Type.Lightning:
                    _engAt = new Vector3(0f, 0.1f, -3.5f);
                    _engHalf = new Vector3(1.3f, 0.75f, 4.8f);
                    break;
                default:
                    _engAt = new Vector3(2.9f, -0.35f, -2f);
                    _engHalf = new Vector3(0.8f, 0.8f, 3.7f);
                    _engTwin = true;
                    break;
            }
        }

        /// <summary>Whether a local point lies inside the engine bay (mirrored for twin engines).</summary>
        public bool InEngines(Vector3 local)
        {
            // For twin engines x is measured from |x|, so both sides share one box: with the
            // default bay, local x = -3.0 gives 3.0 - 2.9 = 0.1, inside the 0.8 half width.
            Vector3 d = local - _engAt;
            if (_engTwin) d.x = Mathf.Abs(local.x) - _engAt.x;
            return Mathf.Abs(d.x) < _engHalf.x && Mathf.Abs(d.y) < _engHalf.y && Mathf.Abs(d.z) < _engHalf.z;
        }

        /// <summary>
        /// For a single engine the point sits 85% of the way to the bay top, slightly aft of the
        /// bay centre: SuperHornet gives y = 0.1 + 0.75 * 0.85 = 0.7375 and z = -3.6 - 5.2 * 0.15 =
        /// -4.38; twin engines use a fixed height of 0.75 on the centreline.
        /// </summary>
        public Vector3 FireAt
        {
            get { return new Vector3(0f, _engTwin ? 0.75f : _engAt.y + _engHalf.y * 0.85f, _engAt.z - _engHalf.z * 0.15f); }
        }

        /// <summary>
        /// The bottom face of the bay; for twin engines it is at the +x engine, otherwise on the
        /// centreline.
        /// </summary>
        public Vector3 LeakAt
        {
            get { return new Vector3(_engTwin ? _engAt.x : 0f, _engAt.y - _engHalf.y, _engAt.z); }
        }

        /// <summary>The closest point on either body panel, in world space.</summary>
        private Vector3 Nearest(Vector3 p, float under = 0f)
        {
            // Clamps the local point into each box and keeps the closer result, so a point inside
            // a box comes back unchanged; ties go to panel A. under lowers only panel A's floor,
            // which HeatNear uses to take in the gear.
            Vector3 local = transform.InverseTransformPoint(p);
            Vector3 min = _boxA.min;
            Vector3 max = _boxA.max;
            min.y -= under;
            Vector3 onA = Vector3.Max(min, Vector3.Min(max, local));
            Vector3 onB = Vector3.Max(_boxB.min, Vector3.Min(_boxB.max, local));
            return transform.TransformPoint((onA - local).sqrMagnitude <= (onB - local).sqrMagnitude ? onA : onB);
        }

        /// <summary>
        /// The static queries drop aircraft that fail this: no shell yet, because Bodywork has not
        /// run, no rig, or inactive in the hierarchy.
        /// </summary>
        private bool Reachable
        {
            get { return _shell != null && rig != null && gameObject.activeInHierarchy; }
        }

        /// <summary>Positions and reach radii of every aircraft, refreshed once per frame.</summary>
        private static void Look()
        {
            // Refills only when the frame or the aircraft count changes, so several queries in one
            // frame share one pass. An entry whose radius is 0 stands for a null or unreachable
            // aircraft.
            if (_lookFrame == Time.frameCount && _lookN == All.Count) return;
            _lookFrame = Time.frameCount;
            _lookN = All.Count;
            // Arrays grow to twice the count and never shrink, so index i always matches All[i]
            // for this frame.
            if (_lookAt.Length < _lookN)
            {
                _lookAt = new Vector3[_lookN * 2];
                _lookR = new float[_lookN * 2];
            }
            for (int i = 0; i < _lookN; i++)
            {
                SwingAircraft a = All[i];
                bool ok = a != null && a.Reachable;
                // Radius is 0.6 of the larger of length and span: an 18 m long, 13 m span rig
                // gives 10.8.
                _lookR[i] = ok ? Mathf.Max(a.rig.length, a.rig.span) * 0.6f : 0f;
                _lookAt[i] = ok ? a.transform.position : Vector3.zero;
            }
        }

        /// <summary>The nearest aircraft's shell within the pad of a point, or null.</summary>
        public static SwingTraffic.Car ShellNear(Vector3 at, float pad, SwingTraffic.Car skip, SwingAircraft not, bool his)
        {
            // best holds the squared distance to the aircraft root, not to its surface, so among
            // several hits the one whose origin is closest wins.
            SwingTraffic.Car hit = null;
            float best = float.MaxValue;
            Look();
            for (int i = 0; i < _lookN && i < All.Count; i++)
            {
                float reach = _lookR[i] + pad;
                if (_lookR[i] <= 0f) continue;
                float d2 = (_lookAt[i] - at).sqrMagnitude;
                // A cheap sphere test on cached values comes first; the checks that follow read
                // live fields.
                if (d2 >= reach * reach || d2 >= best) continue;
                SwingAircraft a = All[i];
                if (a == null || a == not) continue;
                if (his && a == Flown) continue;
                if (!a.Reachable || a._shell == skip) continue;
                // Wrecks can still be found while _wreckStays is set, which GoneUp sets for
                // aircraft that were ready or grounded.
                if (a._mode == SwingAircraft.Mode.Wreck && !a._wreckStays) continue;
                // The precise test uses the local reach box; SqrDistance is 0 for a point inside
                // it, so pad only has to cover the gap outside.
                if (a._reach.SqrDistance(a.transform.InverseTransformPoint(at)) > pad * pad) continue;
                best = d2;
                hit = a._shell;
            }
            return hit;
        }

        /// <summary>A whole segment down every aircraft's lamps. Returns the lamps put out
        /// by this call.</summary>
        public static int ShootLampsAlong(Vector3 a, Vector3 b, SwingAircraft not, bool his)
        {
            // Returns how many lamps went dark on this call; lamps that were already dead do not
            // count.
            int put = 0;
            Vector3 ab = b - a;
            Vector3 mid = (a + b) * 0.5f;
            float span = ab.magnitude * 0.5f;
            float span2 = ab.sqrMagnitude;
            Look();
            for (int i = 0; i < _lookN && i < All.Count; i++)
            {
                if (_lookR[i] <= 0f) continue;
                // A sphere around the segment's midpoint whose radius is the aircraft radius plus
                // half the segment length encloses every point on the segment that could touch it.
                float reach = _lookR[i] + span;
                if ((_lookAt[i] - mid).sqrMagnitude > reach * reach) continue;
                SwingAircraft ac = All[i];
                if (ac == null || ac == not) continue;
                if (his && ac == Flown) continue;
                if (!ac.Reachable || ac._mode == SwingAircraft.Mode.Wreck) continue;
                List<SwingAircraftBuild.Bulb> bulbs = ac.rig.lamps;
                for (int k = 0; k < bulbs.Count; k++)
                {
                    SwingAircraftBuild.Bulb l = bulbs[k];
                    if (l.dead || l.at == null) continue;
                    // Hit tolerance scales with the bulb: size 0.02 gives 0.044, raised to the
                    // 0.08 floor.
                    float t = Mathf.Max(0.08f, l.size * 2.2f);
                    Vector3 p = l.at.position;
                    // u is the clamped projection onto the segment; a zero-length segment falls
                    // back to point a. For a = (0,0,0), b = (10,0,0) and a lamp at (4,0.05,0), u =
                    // 0.4, c = (4,0,0), and the 0.05 gap is within 0.08, so it is hit.
                    float u = span2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / span2) : 0f;
                    Vector3 c = a + ab * u;
                    if ((c - p).sqrMagnitude > t * t) continue;
                    if (ac.PutOut(l, c, ab)) put++;
                }
            }
            return put;
        }

        /// <summary>Puts out the lamps within reach of a point.</summary>
        private int PutOutLampsNear(Vector3 p, float reach, Vector3 dir)
        {
            // Tests lamp world positions against a sphere around p; dir only steers the shards and
            // sparks.
            int put = 0;
            List<SwingAircraftBuild.Bulb> bulbs = rig.lamps;
            for (int i = 0; i < bulbs.Count; i++)
            {
                SwingAircraftBuild.Bulb l = bulbs[i];
                if (l.dead || l.at == null) continue;
                if ((l.at.position - p).sqrMagnitude > reach * reach) continue;
                if (PutOut(l, l.at.position, dir)) put++;
            }
            return put;
        }

        /// <summary>One lamp out - glass shards, a spark, sparks and the impact sound.</summary>
        private bool PutOut(SwingAircraftBuild.Bulb l, Vector3 at, Vector3 dir)
        {
            // Dark is the gate: a lamp that is already dead returns false here, so it never spawns
            // effects or counts twice.
            if (!Dark(l)) return false;
            Vector3 s = l.at != null ? l.at.position : at;
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            float t = Mathf.Max(0.07f, l.size * 3f);
            float adx = Mathf.Abs(d.x), ady = Mathf.Abs(d.y), adz = Mathf.Abs(d.z);
            // The shard slab is thin along the direction's dominant axis: a straight-down shot
            // (0,-1,0) gives (t, 0.02, t), a flat disc facing the shot.
            Vector3 sz = adx > ady && adx > adz ? new Vector3(0.02f, t, t)
                       : ady > adz              ? new Vector3(t, 0.02f, t)
                                                : new Vector3(t, t, 0.02f);
            SwingGlassShards.Break(new Bounds(s, sz), at, d, 0.12f, true, null);
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(s, -d);
            SwingFire.Sparks(s, 5, 2.4f);
            SwingSfx.BulletImpact(s, SwingSfx.Surface.GlassSmall, 0.8f);
            // Counts after Dark, so the logged total includes this lamp.
            int dark = 0;
            for (int i = 0; i < rig.lamps.Count; i++) if (rig.lamps[i].dead) dark++;
            Debug.Log("[SWING] aircraft · lamp shot out: " + label + "'s " + l.name + " (" + dark + " of her " + rig.lamps.Count + " dark)");
            return true;
        }

        /// <summary>The shared dead-cap - renderers off, strobe-slot removed, out-clock
        /// stamped unless a replay is running.</summary>
        private bool Dark(SwingAircraftBuild.Bulb l)
        {
            // Both PutOut and LampsDark go through here; it returns true only when it changes a
            // lamp from lit to dead.
            if (l == null || l.dead) return false;
            l.dead = true;
            // During a replay outAt keeps its earlier value.
            if (!SwingReplay.Replaying) l.outAt = Time.time;
            for (int i = 0; i < l.lit.Length; i++)
            {
                Renderer r = l.lit[i];
                if (r == null) continue;
                r.enabled = false;
                // Strobe renderers leave rig.strobes here, and RepairLamps adds them back.
                if (l.strobe) rig.strobes.Remove(r);
            }
            return true;
        }

        /// <summary>Every lamp of her in one go.</summary>
        private void LampsDark() { for (int i = 0; i < rig.lamps.Count; i++) Dark(rig.lamps[i]); }

        /// <summary>
        /// Only dead lamps are touched; Contains keeps a renderer from being added to rig.strobes
        /// twice, and backAt is not stamped during a replay.
        /// </summary>
        private void RepairLamps()
        {
            for (int i = 0; i < rig.lamps.Count; i++)
            {
                SwingAircraftBuild.Bulb l = rig.lamps[i];
                if (l.dead)
                {
                    l.dead = false;
                    if (!SwingReplay.Replaying) l.backAt = Time.time;
                    for (int k = 0; k < l.lit.Length; k++)
                    {
                        Renderer r = l.lit[k];
                        if (r == null) continue;
                        r.enabled = true;
                        if (l.strobe && !rig.strobes.Contains(r)) rig.strobes.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many aircraft were struck; inputs are divided by U first, so point, origin
        /// and radius are in the aircraft's units.
        /// </summary>
        public static int StrikeAt(Vector3 pointSource, float radiusSource, Vector3 originSource, float force, float lift, bool falloff, bool trueMass)
        {
            if (All.Count == 0 || radiusSource <= 0f) return 0;
            Vector3 point = pointSource / U;
            Vector3 origin = originSource / U;
            float radius = radiusSource / U;
            int hit = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                SwingAircraft f = All[i];
                // The flown aircraft, unreachable ones and every wreck are skipped, whatever
                // _wreckStays holds.
                if (f == null || f == SwingAircraft.Flown || !f.Reachable) continue;
                if (f._mode == SwingAircraft.Mode.Wreck) continue;
                // The same 0.6 radius as Look, recomputed live; it only culls before the exact
                // Nearest test.
                float guard = radius + Mathf.Max(f.rig.length, f.rig.span) * 0.6f;
                if ((f.transform.position - point).sqrMagnitude > guard * guard) continue;
                // the sphere evaluates at the nearest part of the AIRFRAME, not its root.
                Vector3 at = f.Nearest(point);
                float d = (at - point).magnitude;
                if (d > radius) continue;
                // Each aircraft takes at most one strike per 0.3 s; the stamp comes after the
                // radius test, so a miss does not start the cooldown.
                if (Time.time - f._struckAt < 0.3f) continue;
                f._struckAt = Time.time;
                // With falloff, k runs from 1 at the centre to 0.4 at the edge: d = radius / 2
                // gives Lerp(0.4, 1, 0.5) = 0.7.
                float k = falloff ? Mathf.Lerp(0.4f, 1f, 1f - Mathf.Clamp01(d / radius)) : 1f;
                // Push direction runs from the origin to the hit point, then from the blast centre
                // if the two almost meet, then straight down.
                Vector3 n = at - origin;
                if (n.sqrMagnitude < 1e-4f) n = at - point;
                n = n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.down;
                // the bodywork, scaled by how close the centre was
                SwingCarDamage.Struck(f._shell, at, n, Mathf.Clamp(force * k / AssistCruise, 0.35f, 1.6f));
                // With falloff the lamp sphere is 30% of the radius capped at 2; without it, a
                // fixed 0.6.
                f.PutOutLampsNear(point, falloff ? Mathf.Min(radius * 0.3f, 2f) : 0.6f, n);

                // Mass below 1 counts as 1, so the divisor never reaches zero.
                float scale = ShotFar / Mathf.Max(1f, f._mass) * k / U;
                // Only the horizontal part of n pushes; a vertical n leaves only the lift term.
                Vector3 down = new Vector3(n.x, 0f, n.z);
                down = down.sqrMagnitude > 1e-6f ? down.normalized : Vector3.zero;
                f.Shove(down * (force * (trueMass ? 1f : 2.6f) * scale) + Vector3.up * (lift * (trueMass ? 1f : 0.8f) * scale));
                hit++;
            }
            return hit;
        }

        /// <summary>An impulse: a Ready aircraft starts flying, a grounded flying one takes it.</summary>
        private void Shove(Vector3 dv)
        {
            // Impulses under 0.01 in squared size are dropped. Ready aircraft are switched to
            // Flying with their velocities cleared; a Flying one takes the impulse only on the
            // ground, and any other mode ignores it.
            if (_space || Flown == this || dv.sqrMagnitude < 1e-4f) return;
            if (_mode == SwingAircraft.Mode.Ready) { _mode = SwingAircraft.Mode.Flying; _vel = Vector3.zero; _w = Vector3.zero; _alone = 0f; }
            else if (_mode != SwingAircraft.Mode.Flying || !_onGround) return;
            // Every accepted shove sets _adrift, zeroes _throttle and _abK and sets cat to -1
            // before adding dv.
            _adrift = true;
            _throttle = 0f;
            _abK = 0f;
            cat = -1;
            _vel += dv;
        }

        /// <summary>
        /// Ready always qualifies and wrecks only when _wreckStays is set; any other mode needs
        /// _onGround.
        /// </summary>
        public bool Holdable
        {
            get
            {
                if (!Reachable || Flown == this) return false;
                if (_mode == SwingAircraft.Mode.Ready) return true;
                return _mode == SwingAircraft.Mode.Wreck ? _wreckStays : _onGround;
            }
        }

        /// <summary>
        /// Matches the conditions under which Shove accepts an impulse, apart from Shove's minimum
        /// size.
        /// </summary>
        public bool Tuggable
        {
            get { return !_space && Flown != this && (_mode == SwingAircraft.Mode.Ready || _mode == SwingAircraft.Mode.Flying && _onGround); }
        }

        /// <summary>
        /// Panel A stretched down to the wheel drop, the same extension used for the reach box.
        /// </summary>
        public Bounds HoldBox { get { Bounds b = _boxA; b.Encapsulate(new Vector3(0f, -rig.wheelDrop, 0f)); return b; } }
        public Bounds WingBox { get { return _boxB; } }

        public bool Tug(float vx, float vz)
        {
            if (!Tuggable) return false;
            // The same scale StrikeAt uses with k = 1 and the non-true-mass factor of 2.6; it
            // returns true even if Shove then drops a tiny impulse.
            float scale = ShotFar / Mathf.Max(1f, _mass) * 2.6f / U;
            Shove(new Vector3(vx * scale, 0f, vz * scale));
            return true;
        }

        public void GoneUp()
        {
            // Wrecks return at once, so a second call cannot crash the aircraft again.
            if (_mode == SwingAircraft.Mode.Wreck) return;   // already shed
            // Read before Crash runs, since the mode and ground state are looked at before the
            // call.
            bool was = _mode == SwingAircraft.Mode.Ready || _onGround;
            Crash(_pos, Vector3.up, false, true);
            // Set after Crash, so this value is the one that holds; it decides whether the wreck
            // stays holdable and findable by ShellNear.
            _wreckStays = was;
        }

        private static void Blasted(Vector3 at, float radius)
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                SwingAircraft a = All[i];
                if (a == null || a == SwingAircraft.Flown || !a.Reachable) continue;
                if (a._mode == SwingAircraft.Mode.Wreck) continue;
                // The shell that SwingCarFire.Exploding currently holds is passed over.
                if (a._shell == SwingCarFire.Exploding) continue;
                Vector3 p = a.Nearest(at);   // the hull or a wing, whichever is closest
                float d = (p - at).magnitude;
                // Within 1.25 times the radius SwingCarFire.Blasted still gets the distance;
                // damage, lamps and shove need d inside the radius itself.
                if (d > radius * 1.25f) continue;
                SwingCarFire.Blasted(a._shell, d, radius);
                if (d > radius) continue;
                // Damage is 4 + 26t: halfway out, t = 0.5 gives 17.
                float t = 1f - d / radius;
                Vector3 dir = p - at;
                // Falls back from the hit point to the aircraft root, then to straight down, when
                // the blast sits on the point.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : (a.transform.position - at).sqrMagnitude > 1e-4f ? (a.transform.position - at).normalized : Vector3.down;
                SwingCarDamage.Hurt(a._shell, p, dir, 4f + 26f * t, true);
                a.PutOutLampsNear(at, radius * 0.45f, dir);
                // Horizontal push only, with no lift term and no division by U.
                Vector3 dd = new Vector3(dir.x, 0f, dir.z);
                if (dd.sqrMagnitude > 1e-6f)
                    a.Shove(dd.normalized * (11f * t * ShotFar / Mathf.Max(1f, a._mass)));
            }
        }

        /// <summary>Heat near the blasts, passed on to every aircraft within reach.</summary>
        public static void HeatNear(Vector3 at, float radius, float amount, bool player)
        {
            // Unlike StrikeAt and Blasted, the flown aircraft is not skipped here.
            if (amount <= 0f) return;
            for (int i = 0; i < All.Count; i++)
            {
                SwingAircraft a = All[i];
                if (a == null || !a.Reachable || a._mode == SwingAircraft.Mode.Wreck) continue;
                float guard = radius + Mathf.Max(a.rig.length, a.rig.span) * 0.6f;
                if ((a.transform.position - at).sqrMagnitude > guard * guard) continue;
                // The wheel drop lowers panel A's floor, so heat under the fuselage reaches the
                // gear.
                if ((a.Nearest(at, a.rig.wheelDrop) - at).sqrMagnitude > radius * radius) continue;
                SwingCarFire.Heat(a._shell, amount, player);
            }
        }

        /// <summary>Clears the damage, the bullet marks and the dead lamps.</summary>
        private void Mend()
        {
            // SwingCarDamage.Forget is only called when a shell exists, since Bodywork may not
            // have run.
            if (_shell != null) SwingCarDamage.Forget(_shell);
            SwingBulletMark.ClearFor(transform);
            RepairLamps();
            _adrift = false;
            _wreckStays = false;
            // Setting -9 puts the last strike at least 9 s in the past, so the 0.3 s cooldown in
            // StrikeAt never blocks the first strike after mending.
            _struckAt = -9f;
        }

        /// <summary>The aircraft a laser may cut through this collider, or null.</summary>
        public static SwingAircraft LaserJet(Collider col)
        {
            // Inside a SwingNet room no aircraft is returned, so every collider yields null.
            if (col == null || All.Count == 0 || SwingNet.InRoom) return null;
            SwingAircraft a = col.GetComponentInParent<SwingAircraft>();
            if (a == null || a == Flown || a._mode == SwingAircraft.Mode.Wreck || a.rig == null) return null;
            return a;
        }

        /// <summary>
        /// Positive when the local point lies on the side n points to; n is not normalised, so the
        /// value scales with its length.
        /// </summary>
        private float SideOf(Vector3 local, Vector3 at, Vector3 n)
        {
            return Vector3.Dot(n, transform.TransformPoint(local) - at);
        }

        /// <summary>
        /// The same conditions LaserJet checks, read for this aircraft.
        /// </summary>
        public bool LaserMay
        {
            get { return rig != null && this != Flown && _mode != SwingAircraft.Mode.Wreck && !SwingNet.InRoom; }
        }

        /// <summary>
        /// Parts 0 to 3 are always added; 4 and 5 only when the stabiliser exists and its
        /// _laserStab flag is false. Reach is 0.6 of the larger dimension plus 2.
        /// </summary>
        public void LaserParts(List<SwingLaserTargets.Other> into)
        {
            if (rig == null) return;
            float reach = Mathf.Max(rig.span, rig.length) * 0.6f + 2f;
            for (int p = 0; p < 4; p++)
                into.Add(new SwingLaserTargets.Other { root = transform, kind = SwingLaserTargets.Kind.Jet, who = this, part = p, reach = reach });
            if (rig.stabL != null && !_laserStabL)
                into.Add(new SwingLaserTargets.Other { root = transform, kind = SwingLaserTargets.Kind.Jet, who = this, part = 4, reach = reach });
            if (rig.stabR != null && !_laserStabR)
                into.Add(new SwingLaserTargets.Other { root = transform, kind = SwingLaserTargets.Kind.Jet, who = this, part = 5, reach = reach });
        }

        /// <summary>A stabiliser's meshes as one box in this aircraft's local space.</summary>
        private bool StabBox(Transform stab, out Bounds box)
        {
            // All eight corners of each mesh's bounds are moved into aircraft space, so the box
            // encloses rotated meshes; it returns false when no mesh is found.
            box = default(Bounds);
            bool any = false;
            if (stab == null) return false;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            foreach (MeshFilter f in stab.GetComponentsInChildren<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null) continue;
                Bounds mb = f.sharedMesh.bounds;
                Matrix4x4 m = toLocal * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z: i = 5 gives (+1, -1,
                    // +1).
                    Vector3 corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    Vector3 p = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, corner));
                    if (!any)
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(p);
                    }
                }
            }
            return any;
        }

        /// <summary>A stabiliser's inboard root and outboard tip, averaged from its vertices.</summary>
        private void StabEnds(Transform stab, out Vector3 root, out Vector3 tip)
        {
            // Both ends default to the stabiliser's pivot in local space; they stay there when
            // there is no stab or no readable vertices.
            Vector3 at = stab != null ? transform.InverseTransformPoint(stab.position) : Vector3.zero;
            root = at;
            tip = at;
            if (stab == null) return;
            // _stabPts and _stabV are reused buffers, cleared or refilled on each call.
            _stabPts.Clear();
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            foreach (MeshFilter f in stab.GetComponentsInChildren<MeshFilter>())
            {
                if (f == null || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                f.sharedMesh.GetVertices(_stabV);
                Matrix4x4 m = toLocal * f.transform.localToWorldMatrix;
                for (int i = 0; i < _stabV.Count; i++) _stabPts.Add(m.MultiplyPoint3x4(_stabV[i]));
            }
            if (_stabPts.Count == 0) return;
            float inner = float.MaxValue;
            float outer = float.MinValue;
            foreach (Vector3 p in _stabPts)
            {
                float x = Mathf.Abs(p.x);
                inner = Mathf.Min(inner, x);
                outer = Mathf.Max(outer, x);
            }
            Vector3 rootSum = Vector3.zero;
            Vector3 tipSum = Vector3.zero;
            int rootN = 0;
            int tipN = 0;
            foreach (Vector3 p in _stabPts)
            {
                float x = Mathf.Abs(p.x);
                // Root averages the vertices within 0.12 of the smallest |x| and tip those within
                // 0.12 of the largest: with |x| from 0.9 to 3.1, root uses those below 1.02 and
                // tip those above 2.98.
                if (x < inner + 0.12f) { rootSum += p; rootN++; }
                if (x > outer - 0.12f) { tipSum += p; tipN++; }
            }
            if (rootN > 0) root = rootSum / rootN;
            if (tipN > 0) tip = tipSum / tipN;
        }

        /// <summary>The local box a laser part covers: 0 fuselage, 1/2 wings, 3 fin, 4/5 stabilisers.</summary>
        public Bounds LaserBox(int part)
        {
            Bounds body = _boxA;
            Bounds wing = _boxB;
            if (rig != null)
            {
                // Every call marks the flame renderers and the figure with
                // SwingLaserCarve.KeepWhole before the box is worked out.
                foreach (Renderer r in rig.flameR)
                    if (r != null) SwingLaserCarve.KeepWhole(r.transform);
                if (rig.figure != null) SwingLaserCarve.KeepWhole(rig.figure.transform);
            }
            Bounds drawn = Drawn();
            // Drawn is clamped to half the span plus 0.6 on each side and 3.5 above the body top:
            // a 12 m span allows x from -6.6 to 6.6, and 8 is used with no rig.
            float half = rig != null ? rig.span * 0.5f + 0.6f : 8f;
            drawn.SetMinMax(new Vector3(Mathf.Max(drawn.min.x, -half), drawn.min.y, drawn.min.z),
                            new Vector3(Mathf.Min(drawn.max.x, half), Mathf.Min(drawn.max.y, body.max.y + 3.5f), drawn.max.z));
            // Both wing boxes share this slab: at least 0.22 half thick, from 0.5 behind to 0.3
            // ahead of panel B.
            float thick = Mathf.Max(0.22f, wing.extents.y + 0.08f);
            float back = wing.min.z - 0.5f;
            float front = wing.max.z + 0.3f;
            switch (part)
            {
                case 1:
                {
                    // The left wing runs from the outermost left edge in to the body's left side,
                    // never narrower than 0.5.
                    float x0 = Mathf.Min(wing.min.x, drawn.min.x);
                    float x1 = body.min.x;
                    return new Bounds(new Vector3((x0 + x1) * 0.5f, wing.center.y, (back + front) * 0.5f),
                                      new Vector3(Mathf.Max(0.5f, x1 - x0), thick * 2f, front - back));
                }
                case 2:
                {
                    float x0 = body.max.x;
                    float x1 = Mathf.Max(wing.max.x, drawn.max.x);
                    return new Bounds(new Vector3((x0 + x1) * 0.5f, wing.center.y, (back + front) * 0.5f),
                                      new Vector3(Mathf.Max(0.5f, x1 - x0), thick * 2f, front - back));
                }
                case 3:
                {
                    // The fin box stands 12% of the body length forward of its rear end, from just
                    // under the body top to the drawn top but at least 0.6 above the body, and is
                    // a fixed 3.8 by 3.4.
                    float z = body.min.z + body.size.z * 0.12f;
                    float y0 = body.max.y - 0.1f;
                    float y1 = Mathf.Max(drawn.max.y, body.max.y + 0.6f);
                    return new Bounds(new Vector3(body.center.x, (y0 + y1) * 0.5f, z - 0.1f), new Vector3(3.8f, y1 - y0, 3.4f));
                }
                case 4:
                case 5:
                {
                    Transform stab = rig == null ? null : part == 4 ? rig.stabL : rig.stabR;
                    Bounds s;
                    // Without any stabiliser mesh a fixed box at x = ±2.3, z = -7.2 is used.
                    if (!StabBox(stab, out s))
                        s = new Bounds(new Vector3(part == 4 ? -2.3f : 2.3f, 0.05f, -7.2f), new Vector3(2.2f, 0.1f, 2.6f));
                    // The inner edge is clipped to the body side with a 0.05 overlap and the outer
                    // edge padded by 0.15; if clipping leaves less than 0.4, the whole stabiliser
                    // box plus padding is used.
                    float x0 = part == 4 ? s.min.x - 0.15f : Mathf.Max(s.min.x, body.max.x - 0.05f);
                    float x1 = part == 4 ? Mathf.Min(s.max.x, body.min.x + 0.05f) : s.max.x + 0.15f;
                    if (x1 - x0 < 0.4f)
                    {
                        x0 = s.min.x - 0.15f;
                        x1 = s.max.x + 0.15f;
                    }
                    float t = Mathf.Max(0.45f, s.extents.y + 0.3f);
                    return new Bounds(new Vector3((x0 + x1) * 0.5f, s.center.y, s.center.z), new Vector3(x1 - x0, t * 2f, s.size.z + 0.4f));
                }
                default:
                {
                    // The fuselage box rises at least 1.3 above the body centre and is padded 0.2
                    // in width and 0.4 in length.
                    float top = Mathf.Max(body.max.y, body.center.y + 1.3f);
                    return new Bounds(new Vector3(body.center.x, (body.min.y + top) * 0.5f, body.center.z),
                                      new Vector3(body.size.x + 0.2f, top - body.min.y, body.size.z + 0.4f));
                }
            }
        }

        public bool LaserCutPart(int part, Vector3 at, Vector3 n, Vector3 along)
        {
            // Numbers other than 1 to 5 map to Fuselage, but only part 0 sets LaserCut's last
            // flag.
            SwingAircraft.LaserPart which;
            switch (part)
            {
                case 1: which = SwingAircraft.LaserPart.WingL; break;
                case 2: which = SwingAircraft.LaserPart.WingR; break;
                case 3: which = SwingAircraft.LaserPart.Fin; break;
                case 4: which = SwingAircraft.LaserPart.StabL; break;
                case 5: which = SwingAircraft.LaserPart.StabR; break;
                default: which = SwingAircraft.LaserPart.Fuselage; break;
            }
            return LaserCut(at, n, along, which, part == 0);
        }

        /// <summary>Which part a cutting plane through a point with this normal severs.</summary>
        public SwingAircraft.LaserPart LaserWhere(Vector3 at, Vector3 n)
        {
            // Classifies by which side of the plane sample points fall, compared with the body
            // centre. In `tipL > 0f == bodySide` the comparison runs first. With the aircraft
            // unrotated at the origin, a plane at x = -4 with normal (1,0,0) leaves the body
            // centre positive and the left tip at x = -6 negative, while a left root at x = -1 is
            // positive, so WingL is returned.
            Bounds body = _boxA;
            Bounds wing = _boxB;
            bool bodySide = SideOf(body.center, at, n) > 0f;
            float tipL = SideOf(new Vector3(wing.min.x, wing.center.y, wing.center.z), at, n);
            float tipR = SideOf(new Vector3(wing.max.x, wing.center.y, wing.center.z), at, n);
            float rootL = SideOf(new Vector3(body.center.x - body.extents.x * 0.9f, wing.center.y, wing.center.z), at, n);
            float rootR = SideOf(new Vector3(body.center.x + body.extents.x * 0.9f, wing.center.y, wing.center.z), at, n);
            Bounds drawn = Drawn();
            float finZ = body.min.z + body.size.z * 0.12f;
            float finTop = SideOf(new Vector3(body.center.x, drawn.max.y, finZ), at, n);
            float finBase = SideOf(new Vector3(body.center.x, body.center.y + body.extents.y * 0.6f, finZ), at, n);
            bool leftStays = tipL > 0f == bodySide;
            bool rightStays = tipR > 0f == bodySide;
            if (!leftStays && rightStays && rootL > 0f == bodySide) return SwingAircraft.LaserPart.WingL;
            if (!rightStays && leftStays && rootR > 0f == bodySide) return SwingAircraft.LaserPart.WingR;
            // A fin cut needs both wings kept, the fin top across the plane and the fin base on
            // the body's side.
            if (leftStays && rightStays && finTop > 0f != bodySide && finBase > 0f == bodySide) return SwingAircraft.LaserPart.Fin;
            bool noseOff = SideOf(new Vector3(body.center.x, body.center.y, body.max.z), at, n) > 0f != bodySide;
            bool tailOff = SideOf(new Vector3(body.center.x, body.center.y, body.min.z), at, n) > 0f != bodySide;
            // None only when the tips, nose, tail and fin top all stay with the body; any other
            // case counts as a fuselage cut.
            if (leftStays && rightStays && !noseOff && !tailOff && finTop > 0f == bodySide) return SwingAircraft.LaserPart.None;
            return SwingAircraft.LaserPart.Fuselage;
        }
    }
}
