/*
 * Keeps a shared register of gore bodies and animal flocks and routes every rounds, dart, blow,
 * blast, cone, fire, SPEED and car hit to the nearest or earliest of them. Registration through
 * List, Flock or Died calls Boot. Boot hooks PushHoles onto camera pre-cull once and makes sure
 * one persistent SwingAnimalsDriver object exists. Frame is the per-frame step: it ticks every
 * body, then its coat, then separates overlapping bodies, applies traffic-car strikes, and twice a
 * second sweeps old corpses away. Flock hits that carry the player's flag go through Take, which
 * reports a kill when no body was listed for it. One cooldown table per body is shared by SPEED
 * strikes, traffic cars and CarHitNow, so any of them blocks the others for a second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    /// <summary>
    /// The register of gore bodies and animal flocks, and the hits, blasts and
    /// car strikes that reach them.
    /// </summary>
    public static class SwingAnimals {
        /// <summary>
        /// Public and writable; every loop in this class skips null entries, so a destroyed body
        /// left in the list is harmless to them.
        /// </summary>
        public static readonly List<SwingGoreBody> Bodies = new List<SwingGoreBody>(64);   // ALL bodies, alive or not
        /// <summary>
        /// Only bodies whose corpse does not stay are queued here; Lying removes entries as it lets
        /// them go.
        /// </summary>
        static readonly List<SwingGoreBody> _dead = new List<SwingGoreBody>(32);  // the ones that have died, for the sweep
        /// <summary>
        /// U scales body centres before the sight test and scales SPEED force; ManKg is the
        /// reference mass that SpeedCross divides by heavy body masses.
        /// </summary>
        const float U = 6.76f, ManKg = 80f;
        /// <summary>
        /// Cap on queued corpses; Lying exceeds it when every queued corpse is in view.
        /// </summary>
        public const int MostDead = 24;
        /// <summary>
        /// Seconds a corpse must have lain, measured against Time.time and the body's DiedAt.
        /// </summary>
        public const float LiesFor = 30f;
        /// <summary>
        /// Bodies heavier than this are struck by SpeedCross; lighter ones are handed back to its
        /// caller.
        /// </summary>
        public const float SpeedMostKg = 260f;
        /// <summary>
        /// Counts successful List additions only; Take compares it before and after a flock hit to
        /// learn whether a body was listed meanwhile.
        /// </summary>
        static int _listed;
        /// <summary>
        /// Snapshot of Bodies for Frame, so a body listed or unlisted during its own Tick does not
        /// disturb the loop.
        /// </summary>
        static readonly List<SwingGoreBody> _tick = new List<SwingGoreBody>(64);
        /// <summary>
        /// Each car root's position last step, from which Cars derives its velocity.
        /// </summary>
        static readonly Dictionary<Transform, Vector3> _carAt = new Dictionary<Transform, Vector3>(64);
        /// <summary>
        /// Time.time before which a body may not be struck again by a car or a SPEED strike;
        /// SpeedCross, Cars and CarHitNow all read and write it.
        /// </summary>
        static readonly Dictionary<SwingGoreBody, float> _carHit = new Dictionary<SwingGoreBody, float>(16);
        /// <summary>
        /// Scratch list of destroyed car roots, collected before removal because a dictionary
        /// cannot be edited while its keys are enumerated.
        /// </summary>
        static readonly List<Transform> _carGone = new List<Transform>(16);

        /// <summary>
        /// Payload handed to IFlock.Take. his marks the player as the cause; lethal is true from
        /// Ring, FireOnFlocks and SpeedCross, false from blows and darts, and left false by
        /// RoundAlong.
        /// </summary>
        public struct Hit {
            public HitKind kind;
            public Vector3 at;
            public Vector3 dir;
            public float force;
            public float up;
            public bool lethal;
            public bool his;
            public string by;
        }

        /// <summary>
        /// Round comes from RoundAlong, Blow from Strike, Ring and DartAlong, Burn from
        /// FireOnFlocks, Gone from SpeedCross.
        /// </summary>
        public enum HitKind { Round, Blow, Burn, Gone }

        /// <summary>
        /// A flock is a set of members addressed by index from 0 to Count-1; every test here first
        /// checks Live and then reads At and Radius.
        /// </summary>
        public interface IFlock {
            int Count { get; }
            bool Live(int i);
            Vector3 At(int i);
            float Radius(int i);
            void Take(int i, Hit h);
        }

        /// <summary>
        /// Optional second interface: Apart separates only the grounded members of flocks that also
        /// implement it.
        /// </summary>
        public interface IFlockApart {
            bool Grounded(int i);
            void Shove(int i, Vector3 d);
        }

        public interface IFlockDrawn {
            bool Drawn(int i, out Transform root, List<SwingInteract.HandDrawn> into);
        }

        /// <summary>
        /// Adds only if absent, and counts the addition for Take; Boot runs even when b is null or
        /// already listed.
        /// </summary>
        public static void List(SwingGoreBody b) {
            if (b != null && !Bodies.Contains(b)) { Bodies.Add(b); _listed++; }
            Boot();
        }
        /// <summary>
        /// Removes the body from both the register and the corpse queue.
        /// </summary>
        public static void Unlist(SwingGoreBody b) { Bodies.Remove(b); _dead.Remove(b); }

        public static readonly List<IFlock> Flocks = new List<IFlock>(8);

        /// <summary>A hit on a flock member. A member killed by his hand, without a body
        /// being listed for it, is reported as an animal killed.</summary>
        static void Take(IFlock fl, int i, Hit h) {
            // Hits not caused by the player go straight through and are never reported here.
            if (!h.his) { fl.Take(i, h); return; }
            // Liveness and position are read before the hit, so the report uses the state the
            // member was in when struck.
            int listed = _listed;
            bool was = fl.Live(i);
            var where = fl.At(i);
            fl.Take(i, h);
            // Reported only on a transition from alive to dead, and only when no body was listed
            // during Take; a listed body is left to report its own death.
            if (was && _listed == listed && !fl.Live(i)) SwingMorality.Animal(null, true, true, FlockWhat(fl), where);
        }
        /// <summary>
        /// Any flock type other than the three tested is named "a fish".
        /// </summary>
        static string FlockWhat(IFlock f) {
            if (f is SwingPigeons) return "a pigeon";
            if (f is SwingSeagulls) return "a gull";
            if (f is SwingParkLife) return "a park animal";
            return "a fish";
        }
        /// <summary>
        /// Ignores null and duplicates, then boots the driver and camera hook.
        /// </summary>
        public static void Flock(IFlock f) { if (f != null && !Flocks.Contains(f)) Flocks.Add(f); Boot(); }
        public static void Unflock(IFlock f) { Flocks.Remove(f); }

        /// <summary>
        /// Corpses that stay are never queued for the sweep, but a body dying unlisted is still
        /// added to Bodies; that addition does not advance _listed.
        /// </summary>
        internal static void Died(SwingGoreBody b) {
            if (b != null && !b.corpseStays && !_dead.Contains(b)) _dead.Add(b);
            if (b != null && !Bodies.Contains(b)) Bodies.Add(b);
            Boot();
        }

        /// <summary>Dead bodies that are not carried, not burning and not in sight are let go
        /// once they have lain long enough; past the cap, the oldest unseen ones go too.</summary>
        static void Lying() {
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = _dead.Count - 1; i >= 0; i--) {
                var b = _dead[i];
                if (b == null || b.Gone) { _dead.RemoveAt(i); continue; }
                // Carried, young, burning or visible corpses are kept for a later sweep.
                if (b.Carried || Time.time - b.DiedAt < LiesFor || b.Burning || !Unseen(b)) continue;
                _dead.RemoveAt(i);
                b.Let();
            }
            // Only bodies OUT OF SIGHT are dropped, oldest first.
            while (_dead.Count > MostDead) {
                // Each pass of the while loop drops one corpse, the one with the smallest DiedAt
                // among those unseen, and rescans.
                int worst = -1; float oldest = float.MaxValue;
                for (int i = 0; i < _dead.Count; i++)
                    if (_dead[i].DiedAt < oldest && Unseen(_dead[i])) { oldest = _dead[i].DiedAt; worst = i; }
                // Every remaining corpse is in sight, so the cap is left exceeded until some leave
                // view.
                if (worst < 0) break;
                var out_ = _dead[worst];
                _dead.RemoveAt(worst);
                out_.Let();
            }
        }
        /// <summary>Out of the player's view.</summary>
        static bool Unseen(SwingGoreBody b) {
            // The body's centre is multiplied by U before the view test.
            return SwingBystanders.HiddenFromView(b.Middle * U);
        }

        /// <summary>Every body's holes and coat are pushed once per frame, before any camera draws.</summary>
        static int _holesFrame = -1;
        static void PushHoles(Camera cam) {
            if (Time.frameCount == _holesFrame || Bodies.Count == 0) return;
            _holesFrame = Time.frameCount;
            // The main camera's position wins when there is one; the culling camera is only the
            // fallback, then the origin.
            var cam2 = cam != null ? cam.transform.position : Vector3.zero;
            var main = Camera.main;
            if (main != null) cam2 = main.transform.position;
            // Holes are pushed for bodies that have any, then a second pass pushes every body's
            // coat.
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                if (b == null || b.HoleCount <= 0) continue;
                b.PushHoles(cam2);
            }
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                if (b != null) b.PushCoat(cam2);
            }
        }

        static void Boot() {
            // The pre-cull handler is added once, guarded by _preCull, so repeated Boot calls do
            // not stack handlers.
            if (!_preCull) { _preCull = true; Camera.onPreCull += PushHoles; }
            // Once a driver is known, Boot does nothing more.
            if (_driver != null) return;
            // A driver that survived a reload is reused rather than spawning a second one.
            _driver = Object.FindFirstObjectByType<SwingAnimalsDriver>();
            if (_driver != null) return;
            // DontDestroyOnLoad keeps the driver across scene loads, so later
            // FindFirstObjectByType calls find it.
            var go = new GameObject("~SwingAnimals");
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<SwingAnimalsDriver>();
        }

        /// <summary>
        /// Returns false when nothing lies on the span. Otherwise at is the hit point and killed is
        /// true only when this round turned a live target dead.
        /// </summary>
        public static bool RoundAlong(Vector3 from, Vector3 stepEnd, Vector3 stopAt,
            Collider stopCol, Vector3 dir, float hole, bool his, out Vector3 at, out bool killed) {
            killed = false;
            SwingGoreBody body; int part; Vector3 norm; bool piece; IFlock fl; int idx;
            if (!FirstAlong(from, stepEnd, stopAt, stopCol, his, out body, out part, out at, out norm, out piece,
                    out fl, out idx)) return false;
            if (fl != null) {
                // Radius is read before the hit and passed to the impact effects.
                float r = fl.Radius(idx);
                Take(fl, idx, new Hit {
                    kind = HitKind.Round, at = at, dir = dir, force = hole, his = his });
                // FirstAlong only picks live members, so not live afterwards means this round
                // killed it.
                killed = !fl.Live(idx);
                SwingBodyImpacts.RoundIntoFlock(at, dir, hole, r);
                return true;
            }
            // Dead state is sampled first so that hitting a corpse never reports a kill.
            bool was = body.Dead;
            // Pieces take the shared handler; only hits on the body itself reach SwingGiantRide.
            if (piece) body.RoundShared(at, dir, hole, his, part, norm);
            else body.Round(at, dir, hole, his, part, norm);
            killed = !was && body.Dead;
            SwingBodyImpacts.Round(body, at, dir, hole);
            if (!piece) SwingGiantRide.RoundIn(body, at, dir, his);
            return true;
        }

        /// <summary>The earliest thing along a span: a body (by its own hit test or its plan),
        /// a body's piece, or a live flock member.</summary>
        static bool FirstAlong(Vector3 from, Vector3 stepEnd, Vector3 stopAt, Collider stopCol, bool his,
            out SwingGoreBody body, out int part, out Vector3 at, out Vector3 normal, out bool piece,
            out IFlock flock, out int animal) {
            // A see-through stop collider (tested by SwingBigCatCage) lets the span run on to
            // stepEnd instead of ending at stopAt.
            var to = stopCol != null && SwingBigCatCage.SeeThrough(stopCol) ? stepEnd : stopAt;
            body = null; part = -1; at = to; normal = Vector3.zero; piece = false; flock = null; animal = -1;
            // best is the parameter along the span of the earliest hit so far; bodies, pieces and
            // flock members all compete for it.
            float best = float.MaxValue;
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                // Player shots pass through carried bodies.
                if (b == null || b.Gone || !b.There || (his && b.Carried)) continue;
                // Coarse reject: bodies whose centre is farther from the span than Reach plus 0.3
                // are not hit-tested.
                if (SegDist(b.Middle, from, to) > b.Reach + 0.3f) continue;
                float t; int p; Vector3 a, n;
                // A body's own HitTest delegate is used when set; otherwise its plan is tested.
                if (b.HitTest != null ? b.HitTest(from, to, out t, out p, out a, out n) : b.PlanHit(from, to, out t, out p, out a, out n))
                    if (t < best) {
                        body = b; best = t; part = p; at = a; normal = n;
                        // Plan hits on a part that is not on the body count as pieces.
                        piece = b.HitTest == null && !b.OnBody(p);
                    }
                // Family pieces: tested only when this body has any.
                if (b.HasPieces && b.HitTest != null) {
                    float pt; int pp; Vector3 pa, pn;
                    // Piece hits replace a body hit only when strictly earlier.
                    if (b.PieceHit(from, to, out pt, out pp, out pa, out pn) && pt < best) {
                        body = b; best = pt; part = pp; at = pa; normal = pn; piece = true;
                    }
                }
            }
            // Flocks are tested only on a span of non-zero length, since t divides by sl.
            var seg = to - from; float sl = seg.sqrMagnitude;
            if (sl >= 1e-8f)
                for (int k = 0; k < Flocks.Count; k++) {
                    var f = Flocks[k]; if (f == null) continue;
                    for (int i = 0; i < f.Count; i++) {
                        if (!f.Live(i)) continue;
                        var P = f.At(i);
                        // t is the projection of the member onto the span, clamped. From (0,0,0)
                        // to (10,0,0) with a member at (4,0.3,0) and radius 0.5: t is 0.4, the
                        // closest point (4,0,0) lies 0.3 away, so it is hit at t 0.4.
                        float t = Mathf.Clamp01(Vector3.Dot(P - from, seg) / sl);
                        float r = f.Radius(i);
                        if ((from + seg * t - P).sqrMagnitude > r * r || t >= best) continue;
                        // A flock member earlier than any body replaces it, so body is cleared.
                        best = t; flock = f; animal = i; at = from + seg * t; body = null;
                    }
                }
            return flock != null || body != null;
        }

        public static bool DartAlong(Vector3 from, Vector3 stepEnd, Vector3 stopAt, Collider stopCol,
            Vector3 dir, out SwingGoreBody body, out int part, out Vector3 at, out bool piece) {
            // Darts always count as the player's, and body is forced to null when nothing is hit.
            if (!FirstAlong(from, stepEnd, stopAt, stopCol, true, out body, out part, out at, out var norm,
                    out piece, out var fl, out var idx)) { body = null; return false; }
            // Only pigeons, gulls and park animals take the zero-force, non-lethal blow; members
            // of other flocks stop the dart without being hit. Body hits are left to the caller.
            if (fl != null && (fl is SwingPigeons || fl is SwingSeagulls || fl is SwingParkLife))
                fl.Take(idx, new Hit { kind = HitKind.Blow, at = at, dir = dir,
                    force = 0f, up = 0f, lethal = false, by = "a dart", his = true });
            return true;
        }

        /// <summary>
        /// Distance from p to segment a..b; a segment of near-zero length becomes the distance to
        /// a.
        /// </summary>
        static float SegDist(Vector3 p, Vector3 a, Vector3 b) {
            var d = b - a; float len2 = d.sqrMagnitude;
            float s = len2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / len2) : 0f;
            return Vector3.Distance(p, a + d * s);
        }

        /// <summary>
        /// Returns the live, present, uncarried body whose nearest part lies closest to p and
        /// within reach, or null.
        /// </summary>
        public static SwingGoreBody Near(Vector3 p, float reach) {
            SwingGoreBody best = null;
            float bd = reach;
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                if (b == null || b.Dead || b.Gone || !b.There || b.Carried) continue;
                // Coarse reject on the centre, widened by the body's own Reach.
                if (Vector3.Distance(p, b.Middle) > reach + b.Reach) continue;
                float d; b.NearestPart(p, out d);
                if (d < bd) { bd = d; best = b; }
            }
            return best;
        }

        /// <summary>The body the last blow struck.</summary>
        public static SwingGoreBody LastBlown { get; private set; }
        /// <summary>Strike the nearest body or flock member within reach of p, pushing away from 'from'.</summary>
        public static bool Blow(Vector3 p, float reach, Vector3 from, float force, float up,
            string by, bool his = true, HashSet<object> skip = null) {
            return Strike(p, reach, from, false, 0, 0, force, up, by, his, skip);
        }
        /// <summary>Strike with the push direction given directly, for shockwaves where there is
        /// no single point of origin to push away from.</summary>
        public static bool BlowAlong(Vector3 p, float reach, float nx, float nz,
            float force, float up, string by, bool his = true) {
            return Strike(p, reach, Vector3.zero, true, nx, nz, force, up, by, his, null);
        }
        /// <summary>
        /// Picks a single target: the nearest body part or flock surface within reach, with bodies
        /// and flocks compared on the same distance.
        /// </summary>
        static bool Strike(Vector3 p, float reach, Vector3 from, bool along, float nx, float nz,
            float force, float up, string by, bool his, HashSet<object> skip) {
            // Cleared first, so LastBlown is null after any blow that struck no body.
            LastBlown = null;
            SwingGoreBody best = null; float bd = reach;
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                // Player blows skip carried bodies; skip holds bodies the caller has already
                // struck.
                if (b == null || b.Gone || !b.There || (his && b.Carried)) continue;
                if (skip != null && skip.Contains(b)) continue;
                if (Vector3.Distance(p, b.Middle) > reach + b.Reach) continue;
                float d; b.NearestPart(p, out d);
                // The corpse yields: whatever is standing nearby takes the blow instead.
                if (b.Dead) d += 0.05f;
                // Example: a corpse at 0.30 counts as 0.35, so a live body at 0.32 takes the blow.
                if (d < bd) { bd = d; best = b; }
            }
            IFlock bestFlock = null; int bestIdx = -1;
            for (int k = 0; k < Flocks.Count; k++) {
                var f = Flocks[k]; if (f == null) continue;
                for (int i = 0; i < f.Count; i++) {
                    if (!f.Live(i)) continue;
                    // Flock distance is to the member's surface; a member nearer than the best
                    // body replaces it.
                    float d = Vector3.Distance(p, f.At(i)) - f.Radius(i);
                    if (d < bd) { bd = d; bestFlock = f; bestIdx = i; best = null; }
                }
            }
            if (best == null && bestFlock == null) return false;
            Vector3 at = bestFlock != null ? bestFlock.At(bestIdx) : best.Middle;
            // The push is horizontal: the given direction for BlowAlong, otherwise from 'from'
            // toward the target.
            var dir = along ? new Vector3(nx, 0, nz) : at - from; dir.y = 0f;
            // A zero push, such as the target standing at 'from', falls back to world forward
            // before normalising.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward; dir.Normalize();
            if (bestFlock != null) {
                Take(bestFlock, bestIdx, new Hit {
                    kind = HitKind.Blow, at = at, dir = dir,
                    force = force, up = up, lethal = false, by = by, his = his });
                return true;
            }
            // If the body refuses the strike, nothing else happens and the call reports false.
            if (!best.Struck(dir.x, dir.z, force, up, false, p, by, his)) return false;
            SwingGiantRide.BlowOn(best, p, reach, by, his);
            // The struck body is added to the caller's skip set so a later call in the same sweep
            // passes it over.
            skip?.Add(best);
            LastBlown = best;
            return true;
        }

        /// <summary>Bodies and flock members in a horizontal ring around where a blast went off:
        /// nearer ones are hit harder.</summary>
        public static System.Action<Vector3, float> Blasted;
        public static int Ring(Vector3 centre, float radius, float forceRim, float forceMid, float upRim,
            float upMid, string by, float lethalPast = 2f, bool downToo = false) {
            // A non-positive radius hits nothing and raises no Blasted event.
            if (radius <= 0f) return 0;
            int hit = 0;
            // A blast counts as his only when his own round set it off; anything else goes through as his.
            bool his = SwingCabCrew.HisRound || by == null || !by.Contains("blast");
            // Blasted is raised only for hits named as blasts, before any body is struck.
            if (by != null && by.Contains("blast")) Blasted?.Invoke(centre, radius);
            for (int i = Bodies.Count - 1; i >= 0; i--) {
                var b = Bodies[i];
                if (b == null || b.Gone || !b.There) continue;
                // Corpses are left alone unless downToo is set.
                if (b.Dead && !downToo) continue;
                if (his && b.Carried) continue;
                // Horizontal distance drives the fall-off: blasts sit on the ground.
                var m = b.Middle;
                float dx = m.x - centre.x, dz = m.z - centre.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // Beyond the horizontal radius, or farther vertically than the larger of radius
                // and 2.5, is out of the blast.
                if (d > radius || Mathf.Abs(m.y - centre.y) > Mathf.Max(radius, 2.5f)) continue;
                // A body exactly at the centre gets a zero push direction.
                float inv = d > 0.001f ? 1f / d : 0f;
                // t runs from 1 at the centre to 0 at the rim. Radius 10, distance 4 gives t 0.6.
                // With the default lethalPast of 2 the strike is never lethal, because t never
                // exceeds 1.
                float t = 1f - d / radius;
                // A body mostly hidden from the blast takes less of it, or none.
                float see = 1f;
                // With blast sight on, see is the fraction that SwingBlastSight.Points returns for
                // the body's nodes.
                if (SwingBlastSight.On) { var n = b.Nodes; see = SwingBlastSight.Points(n, n != null ? n.Length : 0, b.root); }
                if (see < 0.05f) continue;
                // Sight scales t, and the force and lift are scaled again by min(1, 0.4 + see).
                // Example: see 0.5 halves t and multiplies the result by 0.9.
                t *= see;
                // hit counts only bodies whose Struck accepted the blast.
                if (b.Struck(dx * inv, dz * inv, Mathf.Lerp(forceRim, forceMid, t) * Mathf.Min(1f, 0.4f + see),
                    Mathf.Lerp(upRim, upMid, t) * Mathf.Min(1f, 0.4f + see), t > lethalPast, m, by, his)) hit++;
            }
            for (int k = 0; k < Flocks.Count; k++) {
                var f = Flocks[k]; if (f == null) continue;
                for (int i = 0; i < f.Count; i++) {
                    if (!f.Live(i)) continue;
                    var P = f.At(i);
                    float dx = P.x - centre.x, dz = P.z - centre.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > radius || Mathf.Abs(P.y - centre.y) > Mathf.Max(radius, 2.5f)) continue;
                    // Members get a single-point sight test that only decides hit or miss; unlike
                    // bodies, their force is not scaled by sight.
                    if (SwingBlastSight.On && SwingBlastSight.Point(P, null) < 0.05f) continue;
                    float inv = d > 0.001f ? 1f / d : 0f;
                    float t = 1f - d / radius;
                    // Flock members caught in a ring are always marked lethal.
                    Take(f, i, new Hit {
                        kind = HitKind.Blow, at = P, dir = new Vector3(dx * inv, 0, dz * inv),
                        force = Mathf.Lerp(forceRim, forceMid, t), up = Mathf.Lerp(upRim, upMid, t),
                        lethal = true, by = by, his = his });
                    // Every member reached is counted, whether or not Take killed it.
                    hit++;
                }
            }
            return hit;
        }

        /// <summary>Strike live bodies in a cone along a direction, at most max of them; reel pulls
        /// them toward the origin instead of pushing them away.</summary>
        public static int Cone(Vector3 origin, Vector3 dir, float near, float far, float cosHalf, int max,
            float force, float up, bool reel, string by) {
            int hit = 0;
            // Walks from the end of the list and stops once max bodies have been struck
            // successfully.
            for (int i = Bodies.Count - 1; i >= 0 && hit < max; i--) {
                var b = Bodies[i];
                if (b == null || b.Dead || b.Gone || !b.There || b.Carried) continue;
                var off = b.Middle - origin;
                float d = off.magnitude;
                // Keeps bodies between near and far whose angle from dir has a cosine of at least
                // cosHalf; the test divides only by d, so dir must be unit length.
                if (d < near || d > far || Vector3.Dot(off, dir) / Mathf.Max(0.0001f, d) < cosHalf) continue;
                float s = reel ? -1f : 1f;
                // The push is horizontal only.
                float g = Mathf.Max(0.0001f, new Vector2(off.x, off.z).magnitude);
                if (b.Struck(s * off.x / g, s * off.z / g, force, up, false, b.Middle, by, true)) {
                    hit++;
                    // Big cats hit by the cone are also marked webbed.
                    if (b.keeper is SwingBigCat cat) cat.Webbed();
                }
            }
            return hit;
        }

        /// <summary>Bodies close enough for fire to catch that are not already burning or charred.</summary>
        public static void Burnable(Vector3 me, float within, List<SwingGoreBody> into) {
            // Appends to into without clearing it, so the caller owns clearing between calls.
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                if (b == null || b.Gone || b.Burning || b.Charred || !b.There || b.Carried) continue;
                // Strictly nearer than within.
                if ((b.Middle - me).sqrMagnitude >= within * within) continue;
                into.Add(b);
            }
        }

        /// <summary>A torch stroke into the flocks: anything within radius of the segment a..b is burned.</summary>
        public static void FireOnFlocks(Vector3 a, Vector3 b, float radius, bool his) {
            for (int k = 0; k < Flocks.Count; k++) {
                var f = Flocks[k]; if (f == null) continue;
                for (int i = 0; i < f.Count; i++) {
                    if (!f.Live(i)) continue;
                    var P = f.At(i);
                    // The torch radius is widened by each member's radius.
                    float rr = radius + f.Radius(i);
                    if (SegDist(P, a, b) > rr) continue;
                    Take(f, i, new Hit { kind = HitKind.Burn, at = P, dir = Vector3.up,
                        force = 1f, lethal = true, by = "burned", his = his });
                }
            }
        }

        /// <summary>SPEED's sweep from a to b: heavy bodies crossed are struck, at most once a second;
        /// lighter ones are collected into bodies for the caller. Flock members crossed are taken.</summary>
        public static void SpeedCross(Vector3 a, Vector3 b, float reach, float reachUp,
            List<SwingGoreBody> bodies, Vector3 way, float speed) {
            // Bodies already in the caller's list are skipped, so keeping the list across steps
            // collects each body once.
            for (int i = 0; i < Bodies.Count; i++) {
                var body = Bodies[i];
                if (body == null || body.Gone || !body.There || body.Carried || bodies.Contains(body)) continue;
                var m = body.Middle;
                // Reach is widened by half the body's Reach.
                if (!Crossed(a, b, m, reach + body.Reach * 0.5f, reachUp)) continue;
                if (body.plan.kg > SpeedMostKg) {
                    // A heavy body struck within the last second, by SPEED or by a car, is passed
                    // over.
                    if (_carHit.TryGetValue(body, out var shut) && Time.time < shut) continue;
                    _carHit[body] = Time.time + 1f;
                    // Example: speed 10 into 520 kg gives 10 × 6.76 × 0.9 × (80/520) × 3 ≈ 28.1,
                    // with lift 0.2 of that ≈ 5.6; bodies at or under 80 kg would not reach this
                    // branch.
                    float f = speed * U * 0.9f * Mathf.Min(1f, ManKg / body.plan.kg) * 3f;
                    body.Struck(way.x, way.z, f, f * 0.2f, false, m, "run into at SPEED", true);
                    continue;
                }
                // Bodies of SpeedMostKg or less are only collected; striking them is left to the
                // caller.
                bodies.Add(body);
            }
            for (int k = 0; k < Flocks.Count; k++) {
                var f = Flocks[k]; if (f == null) continue;
                for (int i = 0; i < f.Count; i++) {
                    // Members crossed are taken with HitKind.Gone, always lethal and always the
                    // player's.
                    if (!f.Live(i) || !Crossed(a, b, f.At(i), reach, reachUp)) continue;
                    Take(f, i, new Hit { kind = HitKind.Gone, at = f.At(i),
                        dir = way, force = speed, lethal = true, by = "SPEED", his = true });
                }
            }
        }

        /// <summary>Between two consecutive centre positions, within reach horizontally and reachUp
        /// vertically. A body that stayed put is the point test, exactly.</summary>
        static bool Crossed(Vector3 a, Vector3 b, Vector3 p, float reach, float reachUp) {
            // The vertical test uses only the end position b.
            if (p.y - b.y > reachUp || b.y - p.y > reachUp) return false;
            float abx = b.x - a.x, abz = b.z - a.z;
            float aa = abx * abx + abz * abz;
            // t is the horizontal projection of p onto a..b, clamped; zero movement sets t to 0,
            // so the test is the distance from a. Example: a (0,0,0), b (4,0,0), p (2,0,0.5),
            // reach 0.6: t 0.5, distance 0.5, crossed.
            float t = aa > 1e-6f ? Mathf.Clamp01(((p.x - a.x) * abx + (p.z - a.z) * abz) / aa) : 0f;
            float dx = p.x - (a.x + abx * t), dz = p.z - (a.z + abz * t);
            return dx * dx + dz * dz <= reach * reach;
        }

        /// <summary>How far from the camera bodies are still kept apart.</summary>
        public static float ApartRange = 160f;

        /// <summary>
        /// The live driver object found or made by Boot.
        /// </summary>
        static SwingAnimalsDriver _driver;
        static bool _preCull;
        /// <summary>
        /// Unscaled time of the next corpse sweep.
        /// </summary>
        static float _deadAt;
        // Scratch for Apart, so the per-frame pass allocates nothing.
        static readonly List<SwingGoreBody> _apB = new List<SwingGoreBody>(64);
        /// <summary>
        /// Flock interfaces and member indices for the agents stored after the bodies in the Apart
        /// arrays.
        /// </summary>
        static readonly List<IFlockApart> _apF = new List<IFlockApart>(32);
        static readonly List<int> _apFi = new List<int>(32);

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so registries and caches are
        /// emptied when static state survives between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Bodies.Clear(); _dead.Clear(); Flocks.Clear(); _carAt.Clear(); _carHit.Clear(); _driver = null; }

        internal static void Frame(float dt) {
            // The snapshot is refreshed every frame.
            _tick.Clear(); _tick.AddRange(Bodies);
            for (int i = 0; i < _tick.Count; i++) {
                var b = _tick[i];
                if (b != null) b.Tick(dt);
            }
            // Order: every body ticks, then coat blood steps, then every coat ticks, so coats see
            // this frame's poses.
            SwingCoatBlood.Step(dt);
            for (int i = 0; i < _tick.Count; i++) {
                var b = _tick[i];
                if (b != null) b.CoatTick(dt);
            }
            // Separation and car strikes follow the ticks and use the bodies' updated node
            // positions.
            Apart(dt);
            // The corpse sweep's cadence follows unscaled time, while corpse age is still measured
            // in Time.time.
            Cars(dt);
            // Dead bodies are swept twice a second.
            if (Time.unscaledTime >= _deadAt) { _deadAt = Time.unscaledTime + 0.5f; Lying(); }
        }

        /// <summary>Standing non-human bodies near the camera, and grounded flock members, that
        /// overlap are pushed apart, a little each step. Bodies with no way to be shoved, or limp
        /// ones, hold still.</summary>
        static void Apart(float dt) {
            // Nothing is separated while paused (zero dt) or during a replay.
            if (dt <= 0f || SwingReplay.Replaying) return;
            // Distances are taken from the main camera, or from the origin without one.
            var cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            float keep = ApartRange * ApartRange;
            float span = 4f;
            _apB.Clear(); _apF.Clear(); _apFi.Clear();
            int n = 0;
            for (int i = 0; i < Bodies.Count; i++) {
                var b = Bodies[i];
                // Only standing, non-human bodies with a plan are separated.
                if (b == null || b.Gone || b.Dead || b.plan == null || b.plan.human) continue;
                if (b.root == null || !b.root.gameObject.activeInHierarchy) continue;
                // The range check uses SwingAimPick.BodyAt rather than Middle.
                if ((SwingAimPick.BodyAt(b, out _) - cam).sqrMagnitude > keep) continue;
                var plan = b.plan; var V = b.Nodes;
                // Each body is modelled as a horizontal capsule from its back node to its front
                // node, so both indices must be valid.
                if (V == null || plan.front < 0 || plan.back < 0 || plan.front >= V.Length || plan.back >= V.Length) continue;
                // Arrays are grown before writing slot n.
                if (n >= _apA.Length) Grow();
                var back = V[plan.back]; var fr = V[plan.front];
                // Half the width across the lat nodes, or the plan's radius at the front.
                float w = 0f;
                // Width comes from the two lat nodes when both exist.
                if (plan.latL >= 0 && plan.latR >= 0 && plan.latL < V.Length && plan.latR < V.Length) {
                    var lat = V[plan.latL] - V[plan.latR]; lat.y = 0f;
                    w = 0.5f * lat.magnitude;
                }
                // Without usable lat nodes, the plan's radius at the front node is divided by U.
                if (w < 1e-3f && plan.R != null && plan.front < plan.R.Length) w = plan.R[plan.front] / U;
                w = Mathf.Max(0.05f, w);
                var dir = fr - back; dir.y = 0f; float len = dir.magnitude;
                // The weight used for sharing pushes is the larger of plan.kg and an estimate
                // grown from w and len.
                float rad = Mathf.Max(0.05f, Mathf.Max(plan.kg, 1884.9557f * w * w * (len + 1.33f * w)));
                dir = len > 1e-4f ? dir / len : Vector3.forward;
                var cen = 0.5f * (back + fr);
                // Velocity comes from the capsule centre's change since last step; a body seen for
                // the first time has none.
                var vel = _apWas.TryGetValue(b, out var was) ? (cen - was) / dt : Vector3.zero;
                vel.y = 0f;
                _apWas[b] = cen;
                _apA[n] = back; _apE[n] = fr; _apR[n] = w; _apKg[n] = rad;
                _apY[n] = cen.y;
                _apV[n] = vel;
                // Bodies without a Shoved callback, or limp ones, are fixed: they push others but
                // never move.
                _apH[n] = dir; _apD[n] = Vector3.zero; _apFix[n] = b.Shoved == null || b.Limp;
                // Cap on how far a body moves per step. Example: len 1, w 0.25, dt 0.02 gives (2.5
                // + 0.4 × 1.5) × 0.02 = 0.062.
                _apStep[n] = Mathf.Max(0.02f, (2.5f + 0.4f * (len + 2f * w)) * dt);
                // The grid cell grows to the largest capsule length, never below 4.
                span = Mathf.Max(span, len + 2f * w);
                _apB.Add(b); n++;
            }
            int nB = n; // grounded flock members go in after the bodies
            // With no bodies there is nothing to push agents, so the pass ends and remembered
            // centres are dropped.
            if (nB == 0) {
                if (_apWas.Count > 0) _apWas.Clear();
                return;
            }
            for (int f = 0; f < Flocks.Count; f++) {
                // Only flocks that also implement IFlockApart take part.
                if (!(Flocks[f] is IFlockApart ap)) continue;
                var fl = Flocks[f];
                for (int i = 0; i < fl.Count; i++) {
                    if (!fl.Live(i) || !ap.Grounded(i)) continue;
                    var P = fl.At(i);
                    if ((P - cam).sqrMagnitude > keep) continue;
                    if (n >= _apA.Length) Grow();
                    float r = Mathf.Max(0.05f, fl.Radius(i));
                    // Agents are point capsules of weight 1 that are never fixed.
                    _apA[n] = P; _apE[n] = P; _apR[n] = r; _apKg[n] = 1f; _apY[n] = P.y;
                    _apV[n] = Vector3.zero; _apH[n] = Vector3.forward; _apD[n] = Vector3.zero; _apFix[n] = false;
                    // Agents move at most 3 × dt per step, never below 0.02.
                    _apStep[n] = Mathf.Max(0.02f, 3f * dt);
                    _apF.Add(ap); _apFi.Add(i); n++;
                }
            }
            // Cells are no larger than 40 m.
            span = Mathf.Min(span, 40f);
            // Spatial hash: _apCell holds the latest slot per cell and _apNext chains to the
            // earlier slots in that cell, ending at -1.
            _apCell.Clear();
            for (int i = 0; i < n; i++) {
                var at = 0.5f * (_apA[i] + _apE[i]);
                long k = Key(Mathf.FloorToInt(at.x / span), Mathf.FloorToInt(at.z / span));
                // Each slot becomes its cell's head and links to the previous head.
                _apNext[i] = _apCell.TryGetValue(k, out int head) ? head : -1;
                _apCell[k] = i;
            }
            // Only bodies drive the pair loop, so agent-to-agent overlaps are never resolved.
            for (int i = 0; i < nB; i++) {
                var at0 = 0.5f * (_apA[i] + _apE[i]);
                int cx = Mathf.FloorToInt(at0.x / span), cz = Mathf.FloorToInt(at0.z / span);
                // Each body checks its own cell and the eight around it; cells are at least as
                // wide as the longest capsule, so overlapping pairs share or neighbour a cell.
                bool aFix = _apFix[i];
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++) {
                        if (!_apCell.TryGetValue(Key(cx + x, cz + z), out int j)) continue;
                        for (; j >= 0; j = _apNext[j]) {
                            if (j == i) continue;
                            // Bodies are [0,nB); agents are [nB,n) and are only ever pushed by bodies.
                            bool aAgent = j >= nB;
                            // Each body pair is resolved once; agent pairs are not skipped this
                            // way, because agents never lead the loop.
                            if (!aAgent && j < i) continue; // body pairs are handled from the lower index
                            bool bFix = _apFix[j];
                            // Two fixed bodies are left overlapping.
                            if (aFix && bFix) continue;
                            float r = _apR[i] + _apR[j];
                            // Capsules too far apart vertically for their radii are ignored.
                            if (Mathf.Abs(_apY[i] - _apY[j]) > 1.5f * r + 0.5f) continue;
                            Vector3 pa, pb;
                            Closest(_apA[i], _apE[i], _apA[j], _apE[j], out pa, out pb);
                            // The separation is horizontal; capsule overlap is the radius sum
                            // minus their closest distance.
                            var d = pa - pb; d.y = 0f;
                            float dl = d.magnitude;
                            float ov = r - dl;
                            if (ov <= 0f) continue;
                            // Coincident centres push sideways, perpendicular to body i's heading.
                            d = dl > 1e-4f ? d / dl
                                    : new Vector3(_apH[i].z, 0f, -_apH[i].x);
                            // Shares follow weight: i weighing 100 and j weighing 300 gives i 0.75
                            // and j 0.25, so the heavier moves less; a fixed side hands its whole
                            // share to the other.
                            float sa = aFix ? 0f : bFix ? 1f : _apKg[j] / (_apKg[i] + _apKg[j]);
                            float sb = bFix ? 0f : 1f - sa;
                            // Each step closes half the overlap. Example: overlap 0.2 moves i by
                            // 0.075 and j by 0.025.
                            float pen = 0.5f * ov;
                            _apD[i] += d * (pen * sa);
                            _apD[j] -= d * (pen * sb);
                            // Two bodies closing head-on also step sideways past each other.
                            if (!aAgent && dl > 1e-4f && Vector3.Dot(_apV[i] - _apV[j], d) < 0f &&
                                Mathf.Abs(Vector3.Dot(_apH[i], d)) > 0.6f && Mathf.Abs(Vector3.Dot(_apH[j], d)) > 0.6f) {
                                // Both sidestep to their own right by half the push share.
                                _apD[i] += new Vector3(_apH[i].z, 0f, -_apH[i].x) * (0.5f * pen * sa);
                                _apD[j] += new Vector3(_apH[j].z, 0f, -_apH[j].x) * (0.5f * pen * sb);
                            }
                        }
                    }
            }
            // Pushes add up over all pairs and are applied once per slot after every pair is
            // resolved.
            for (int b = 0; b < n; b++) {
                if (_apFix[b]) continue; // fixed bodies are not moved
                var D = _apD[b]; D.y = 0f;
                if (D.sqrMagnitude < 1e-8f) continue;
                // The summed push is clamped to that slot's step.
                D = Vector3.ClampMagnitude(D, _apStep[b]);
                // An exception thrown by a shove callback is swallowed, so the remaining bodies
                // are still moved.
                try {
                    if (b < nB) _apB[b].Shoved?.Invoke(D);
                    else _apF[b - nB].Shove(_apFi[b - nB], D);
                } catch { }
            }
            // Once the remembered centres outgrow this step's bodies, drop those not seen this step.
            if (_apWas.Count > nB + 16) {
                // Centres of bodies absent from this step are dropped, but only once the table
                // exceeds this step's body count by 16.
                _apDrop.Clear();
                foreach (var kv in _apWas) if (!_apB.Contains(kv.Key)) _apDrop.Add(kv.Key);
                for (int i = 0; i < _apDrop.Count; i++) _apWas.Remove(_apDrop[i]);
            }
        }

        /// <summary>
        /// Packs the cell x into the high 32 bits and z, taken as unsigned, into the low 32, so
        /// negative cells do not collide.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// All parallel arrays are doubled together so every slot index stays valid in each.
        /// </summary>
        static void Grow() {
            int size = _apA.Length * 2;
            System.Array.Resize(ref _apA, size);
            System.Array.Resize(ref _apE, size);
            System.Array.Resize(ref _apD, size);
            System.Array.Resize(ref _apV, size);
            System.Array.Resize(ref _apH, size);
            System.Array.Resize(ref _apR, size);
            System.Array.Resize(ref _apKg, size);
            System.Array.Resize(ref _apY, size);
            System.Array.Resize(ref _apStep, size);
            System.Array.Resize(ref _apFix, size);
            System.Array.Resize(ref _apNext, size);
        }

        /// <summary>
        /// Initial slot count of the Apart arrays; Grow doubles them as needed.
        /// </summary>
        const int _apCap0 = 96;
        static Vector3[] _apA = new Vector3[_apCap0], _apE = new Vector3[_apCap0];
        static Vector3[] _apD = new Vector3[_apCap0], _apV = new Vector3[_apCap0], _apH = new Vector3[_apCap0];
        static float[] _apR = new float[_apCap0], _apKg = new float[_apCap0], _apY = new float[_apCap0], _apStep = new float[_apCap0];
        static bool[] _apFix = new bool[_apCap0];
        static int[] _apNext = new int[_apCap0];
        /// <summary>
        /// Cell key to head slot, rebuilt each Apart pass.
        /// </summary>
        static readonly Dictionary<long, int> _apCell = new Dictionary<long, int>(128);
        // Each body's centre last step, for its speed.
        static readonly Dictionary<SwingGoreBody, Vector3> _apWas = new Dictionary<SwingGoreBody, Vector3>(64);
        /// <summary>
        /// Scratch for removing stale keys from _apWas outside its enumeration.
        /// </summary>
        static readonly List<SwingGoreBody> _apDrop = new List<SwingGoreBody>(8);

        /// <summary>Closest points between segments a0a1 and b0b1, measured horizontally.</summary>
        static void Closest(Vector3 a0, Vector3 a1, Vector3 b0, Vector3 b1, out Vector3 pa, out Vector3 pb) {
            // Works in the horizontal plane only; the parameters found are applied to the original
            // 3D segments.
            var pA = new Vector2(a0.x, a0.z); var pB = new Vector2(a1.x, a1.z);
            var qA = new Vector2(b0.x, b0.z); var qB = new Vector2(b1.x, b1.z);
            var d1 = pB - pA; var d2 = qB - qA; var r = pA - qA;
            float aa = Vector2.Dot(d1, d1), ee = Vector2.Dot(d2, d2), f = Vector2.Dot(d2, r);
            float s, u;
            // Both segments are points, so both parameters are 0.
            if (aa <= 1e-8f && ee <= 1e-8f) { s = u = 0f; }
            else if (aa <= 1e-8f) { s = 0f; u = Mathf.Clamp01(f / ee); }
            else {
                // A point first segment clamps u alone; a point second segment clamps s alone.
                float c = Vector2.Dot(d1, r);
                if (ee <= 1e-8f) { u = 0f; s = Mathf.Clamp01(-c / aa); }
                else {
                    // Parallel segments (den near 0) start from s = 0.
                    float b = Vector2.Dot(d1, d2), den = aa * ee - b * b;
                    s = den > 1e-8f ? Mathf.Clamp01((b * f - c * ee) / den) : 0f;
                    u = (b * s + f) / ee;
                    // When u falls outside 0..1 it is clamped and s is recomputed for that
                    // endpoint.
                    if (u < 0f) { u = 0f; s = Mathf.Clamp01(-c / aa); }
                    else if (u > 1f) { u = 1f; s = Mathf.Clamp01((b - c) / aa); }
                }
            }
            // Heights are interpolated on the original segments, but Apart uses only their
            // horizontal difference.
            pa = a0 + (a1 - a0) * s;
            pb = b0 + (b1 - b0) * u;
        }

        /// <summary>Traffic cars moving at speed strike the bodies in their path, each at most
        /// once a second.</summary>
        static void Cars(float dt) {
            // No strikes while paused, with no bodies, or during a replay.
            if (dt <= 0f || Bodies.Count == 0 || SwingReplay.Replaying) return;
            var traffic = SwingTraffic.Instance;
            // The car the player is driving, if any, so CarStruck can tell whether it was the
            // player's car.
            var mine = SwingDriver.Active && SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            var cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            bool near = false;
            // Cars are checked only when some body is within 90 units of the camera (8100 is 90
            // squared).
            for (int i = 0; i < Bodies.Count && !near; i++) {
                var b = Bodies[i];
                if (b == null || b.Gone) continue;
                if ((b.Middle - cam).sqrMagnitude < 8100f) near = true;
            }
            if (!near || traffic == null) return;
            var cars = traffic.Cars;
            for (int i = 0; i < cars.Count; i++) {
                var car = cars[i];
                // Jets and boats are skipped.
                if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy || car.jet != null || car.boat != null) continue;
                var pos = car.root.position;
                // Cars beyond 100 units are forgotten, so on coming back in range they need one
                // step to get a velocity.
                if ((pos - cam).sqrMagnitude > 10000f) { _carAt.Remove(car.root); continue; }
                bool had = _carAt.TryGetValue(car.root, out var was);
                _carAt[car.root] = pos;
                // A car's first step only records its position.
                if (!had) continue;
                var vel = (pos - was) / dt;
                float speed = new Vector2(vel.x, vel.z).magnitude;
                // Only horizontal speeds between 3 and 90 strike.
                if (speed < 3f || speed > 90f) continue;
                // Half-width and half-length of the car's footprint; trucks are larger.
                float halfW = car.truck != null ? 1.3f : 1f;
                float halfL = car.truck != null ? 4.6f : 2.4f;
                var fwd = car.root.forward; var right = car.root.right;
                for (int k = 0; k < Bodies.Count; k++) {
                    var b = Bodies[k];
                    if (b == null || b.Gone || !b.There || b.Carried) continue;
                    if (_carHit.TryGetValue(b, out var shut) && Time.time < shut) continue;
                    var off = b.Middle - pos;
                    // Coarse reject: more than 2 apart vertically or more than 6 apart overall.
                    if (Mathf.Abs(off.y) > 2f || off.sqrMagnitude > 36f) continue;
                    float pad = Mathf.Min(0.6f, b.Reach * 0.35f);
                    // The footprint box is padded by 0.35 of the body's Reach, at most 0.6.
                    if (Mathf.Abs(Vector3.Dot(off, right)) > halfW + pad || Mathf.Abs(Vector3.Dot(off, fwd)) > halfL + pad) continue;
                    // Only bodies ahead of the car's motion are struck, not those it is leaving.
                    if (Vector3.Dot(vel, off) < 0f) continue;
                    // The cooldown is set before the strike, so the body cannot be hit again by
                    // any car for a second.
                    _carHit[b] = Time.time + 1f;
                    b.CarStruck(car.root, vel, mine == car);
                }
            }
            // Destroyed car roots compare equal to null under Unity's rules; they are purged only
            // once the table passes 200 entries.
            if (_carAt.Count > 200) {
                _carGone.Clear();
                foreach (var t in _carAt.Keys) if (t == null) _carGone.Add(t);
                for (int i = 0; i < _carGone.Count; i++) _carAt.Remove(_carGone[i]);
            }
        }

        /// <summary>True at most once a second per body: the car hit is taken now.</summary>
        public static bool CarHitNow(SwingGoreBody b) {
            // Uses the same cooldown as Cars and SpeedCross, so a true result also blocks them for
            // a second.
            if (b == null) return false;
            if (_carHit.TryGetValue(b, out var next) && Time.time < next) return false;
            _carHit[b] = Time.time + 1f;
            return true;
        }
    }
}
