/*
 * Wraps bystanders, opponents, world actors and animals in one Person view, so the flight code can
 * read and write ragdoll nodes without caring which kind it holds. A Flight records one airborne
 * body: whom it already knocked over, how many holds it caught, and its fall data. Sweep tests
 * each step's path segment against standing people, knocks each one over once and damps the body's
 * speed through Bowl. Reach and FindHold steer a falling brain toward a roof edge or solid
 * collider, and WatchFallers opens flights for people dropping from height on their own. Positions
 * are kept in sim units and divided by U to work in metres.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
/// <summary>
/// Thrown and falling bodies: whom they knock over on the way, how much
/// speed they lose doing it, and the holds a falling person reaches for.
/// Everything reads from the ragdoll's pelvis (node 0) and chest (node 1).
/// </summary>
public sealed partial class SwingCarry : MonoBehaviour
{
    // speeds in m/s, distances in m
    public static float ThrowSpeed = 26f;
    public static float HurtImpact = 8f;    // at this impact speed a falling person covers his head
    public static float LethalImpact = 15f;
    public static float GrabHeight = 6f;    // a fall from at least this high above the ground is watched
    public static bool TakeAnimals = false;
    private static readonly int[] KMap = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };

    // ---- a person in the sim: a bystander, an opponent, a world actor or an animal
    private sealed class Person {
        public SwingBystanders.Civ civ;
        public SwingOpponent opp;
        public SwingActor actor;       // a world person
        public SwingGoreBody animal;   // with the animal rule on

        /// <summary>
        /// Each factory returns null for a null argument, so a lookup result can be passed straight
        /// in; a Person built here sets exactly one of its four references.
        /// </summary>
        public static Person Of(SwingBystanders.Civ c) { return c == null ? null : new Person { civ = c }; }
        public static Person Of(SwingOpponent o) { return o == null ? null : new Person { opp = o }; }
        public static Person Of(SwingActor a) { return a != null ? new Person { actor = a } : null; }
        public static Person Of(SwingGoreBody g) { return g != null ? new Person { animal = g } : null; }
        /// <summary>
        /// True only when both wrap the same non-null object of the same kind, so two Persons built
        /// separately for one bystander compare equal here though they are different instances.
        /// </summary>
        public bool Same(Person p) { return p != null && (civ != null && civ == p.civ
            || opp != null && opp == p.opp || actor != null && actor == p.actor
            || animal != null && animal == p.animal); }
        /// <summary>
        /// The wrapped object itself, used as the entry in Flight.struck and as the hitter's
        /// identity, so checks such as struck.Contains(c) match a raw bystander or opponent.
        /// </summary>
        public object Key { get { return civ != null ? (object)civ : opp != null ? (object)opp
            : actor != null ? (object)actor : animal; } }
        /// <summary>
        /// Opponents yield null here; their nodes come from opp.N instead, which is why Pos, Prev,
        /// Radius and Set test opp first.
        /// </summary>
        public SwingRigRagdoll Rag { get { return civ != null ? civ.rag : actor != null ? actor.Rag
            : animal != null ? animal.Ragdoll : null; } }
        public SwingRagdollBrain Brain { get { return opp != null ? opp.Brain : Rag != null ? Rag.Brain : null; } }
        // 15 nodes on a ragdoll, 16 on an opponent, the plan's count on an animal
        public int Count { get { return opp != null ? 16 : animal != null ? animal.plan.Count : 15; } }
        // body index (SwingOpponent.JMap's order) -> node index
        public int NodeOf(int k) { return opp != null ? SwingOpponent.JMap[k]
            : animal != null ? (k == 1 || k == 2 ? animal.plan.front : animal.plan.back) : k; }
        /// <summary>
        /// Pos, Prev and Radius read Rag for every non-opponent, so they need a body; HasBody tells
        /// whether there is one.
        /// </summary>
        public Vector3 Pos(int i) { return opp != null ? opp.N[i].pos : Rag.N[i].pos; }
        public Vector3 Prev(int i) { return opp != null ? opp.N[i].prev : Rag.N[i].prev; }
        public float Radius(int i) { return opp != null ? opp.N[i].r : Rag.N[i].r; }
        /// <summary>
        /// Writes a node's position and previous position, which together carry its velocity, and
        /// moves lastGood to the new position as well.
        /// </summary>
        public void Set(int i, Vector3 pos, Vector3 prev) {
            if (opp != null) { var n = opp.N[i]; n.pos = pos; n.prev = prev; n.lastGood = pos; }
            else { var n = Rag.N[i]; n.pos = pos; n.prev = prev; n.lastGood = pos; }
        }
        public bool HasBody { get { return opp != null ? opp.N != null : Rag != null; } }
        /// <summary>
        /// Pelvis and chest in metres, found through NodeOf so body indices 0 and 1 reach the right
        /// node on each kind.
        /// </summary>
        public Vector3 PelvisM { get { return Pos(NodeOf(0)) / U; } }
        public Vector3 ChestM { get { return Pos(NodeOf(1)) / U; } }
        /// <summary>
        /// With no reference set, every branch fails and Alive is false.
        /// </summary>
        public bool Alive { get { return civ != null ? !civ.isDead
            : opp != null ? !opp.Dead : actor != null ? !actor.DownDead : animal != null && !animal.Dead; } }
        // the person's root, whichever kind: a bystander, an actor, an animal, or an opponent's mesh
        public Transform Root { get {
            if (civ != null) return civ.root;
            if (actor != null) return actor.transform;
            if (animal != null) return animal.root;
            // An opponent's root comes from the live director's mesh for him; with no director or
            // no mesh it is null.
            var dir = SwingOpponentDirector.Live; var m = dir != null ? dir.MeshOf(opp) : null; return m != null ? m.root : null; } }
    }

    private sealed class AirWord { public string say; public float left, max; }
    private static readonly Dictionary<SwingActor, AirWord> _airWords = new Dictionary<SwingActor, AirWord>();
    private static readonly List<SwingActor> _airGone = new List<SwingActor>(4);

    private sealed class Strand {
        public Person who;
        public bool left;
        public bool reel;
        public bool rescue;
        public bool his;
        public float L, t;    // rest length at attach, age
    }
    private sealed class ThingFlight {
        public Transform t;
        public ThingThrow how;
        public Vector3 at, normal, flat;
        public float age, spin;
        public Quaternion rot0, rest;
        public readonly List<Vector3> pts = new List<Vector3>(160);
        public readonly List<float> times = new List<float>(160);
    }
    private sealed class Ride {
        public Person who; public bool job, framed;
        public bool snap;
        public float t, lift;
        public Vector3 from, cA, cV, cW; public Quaternion cQ = Quaternion.identity;
        public SwingRigRagdoll shadow; public float span, under;
        public bool jobAir;
        public float air = 60f, airMax = 60f; public string airSay = "THEIR AIR";
    }
    public sealed class ThingThrow {
        public Action<Vector3, Vector3> thrown, landed; // position, velocity
        public Func<Vector3, bool> counts;
        public Func<Collider, bool> passes;             // what it flies through
    }
    /// <summary>
    /// WatchFallers stops adding flights once this list holds 12.
    /// </summary>
    private readonly List<Flight> _flights = new List<Flight>(12);
    private sealed class Flight {
        public Person who;
        public bool his;      // the player threw this body
        public bool high;     // a fall from height
        public bool hurt;
        public readonly List<object> struck = new List<object>(4);   // whom it already knocked over
        public bool haveV;
        public bool onFloor;
        public float t, still;
        public float peakY;   // highest y it reached
        /// <summary>
        /// Starts at negative infinity so the first height recorded replaces it.
        /// </summary>
        public float topY = float.NegativeInfinity;
        public bool haveLast;
        public Vector3 last, lastV;
        public int look, grabs;
        public int grabsMax = -1;   // how many holds it catches before it stops reaching — 1 or 2; -1 until drawn
        public bool wasGripping;
        public bool killed;
        public bool said;
        public string how;    // how it came to fall
        public float fallMax;
    }
    private struct Turned {
        public Quaternion from;
        public Quaternion @set;
        public bool on;
    }
    private readonly List<Collider> _his = new List<Collider>(4);
    private readonly List<Collider> _scan = new List<Collider>(48);
    private readonly HashSet<Collider> _ghosted = new HashSet<Collider>();
    private float _unghostAt = -1f;
    private readonly List<Vector3> _arcPts = new List<Vector3>(256);
    private readonly List<float> _arcTimes = new List<float>(256);
    private int _arcCounts = -1;
    private float _lookedAt = -10f;
    private int _carFrame = -1;
    private readonly List<Renderer> _carRs = new List<Renderer>(32);
    private readonly Dictionary<object, float> _rescued = new Dictionary<object, float>(8);
    public static float ThrowReach = 32f;

    private static readonly RaycastHit[] _wallHits = new RaycastHit[8];
    private static readonly RaycastHit[] _arcHits = new RaycastHit[12];
    /// <summary>
    /// Shared non-alloc buffers: a query that finds more hits than a buffer's length reports only
    /// that many, so FindHold sees at most 12 nearby colliders.
    /// </summary>
    private static readonly Collider[] _near = new Collider[12];
    private static readonly RaycastHit[] _aimHits = new RaycastHit[24];
    private static int _grenadeMask = -1;
    private float _grenadeThrowT = -1f, _poseT = -1f, _cookT = -1f;
    private static readonly Vector3[] _img = new Vector3[3];
    public static float FlingApex = 1.9f;
    private float _poseEnd = 0.72f;
    private Vector3 _thingSize = new Vector3(0.2f, 0.1f, 0.2f);
    private int _thingThin = 1;
    private readonly List<ThingFlight> _thingFlights = new List<ThingFlight>(4);
    private readonly HashSet<SwingActor> _jobActors = new HashSet<SwingActor>();
    private static int _cookTaught = -1;
    private static readonly float[] Lurch = { 0f, 0.45f, 0.75f, 0.5f, 0.7f, 0.85f, 0.5f, 0.7f, 0.85f, 0.1f, 0.6f, 0.85f, 0.1f, 0.6f, 0.85f };
    private static readonly RaycastHit[] _rays = new RaycastHit[8];

    // a fast body knocks over everyone standing close to its path, once each,
    // and loses speed for every one it hits
    private void Sweep(Flight f, Vector3 from, Vector3 to, Vector3 v) {
        // from and to are this step's path in metres, since SegDist compares them with people's
        // positions divided by U; v is in m/s, as speed is later multiplied by U.
        float speed = v.magnitude;
        // Nothing is struck below 5 m/s or during the first 0.12 s of the flight.
        if (speed < 5f || f.t < 0.12f) return;
        // The knock direction is the horizontal part of the velocity; a drop with almost no
        // horizontal speed pushes along world forward instead.
        Vector3 dir = new Vector3(v.x, 0f, v.z);
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
        if (civs != null) {
            for (int i = 0; i < civs.Count; i++) {
                var c = civs[i];
                // Only upright, active, free-standing bystanders qualify, and each only once per
                // flight thanks to struck.
                if (c == null || c == f.who.civ || !c.routeActive || c.state != "stand" || c.seated || c.carried
                    || c.root == null || !c.root.gameObject.activeInHierarchy || f.struck.Contains(c)) continue;
                // Each bystander is a vertical segment from 0.4 m to 1.6 m above his position and
                // counts as hit when the body's path passes within ThrowAll of it.
                Vector3 feet = c.pos / U + Vector3.up * 0.4f, head = c.pos / U + Vector3.up * 1.6f;
                if (SegDist(from, to, feet, head) > ThrowAll) continue;
                // Recorded first, so later steps of the same flight skip him.
                f.struck.Add(c);
                c.hitCd = 0f;
                // QuietPeople is raised around the blow and lowered in finally, so the counter
                // returns to its old value even when the call throws.
                SwingSfx.QuietPeople++;
                bool blocked;
                try {
                    // Blow strength is 0.8 of the speed in sim units, capped at 160; a fall from
                    // height gets no loft.
                    blocked = SwingBystanders.HisBlow(c, dir.x, dir.z, Mathf.Min(speed * U * 0.8f, 160f), f.high ? 0f : StraightLoft, true, 1f, -1, null);
                    // An unblocked hit on a bystander whose side is the default value is also
                    // booked as hurting an innocent.
                    if (!blocked && c.side == default) SwingBystanders.ByHim(c, false, 0.3f, "innocent hurt", c.pos / U + Vector3.up);
                } finally {
                    SwingSfx.QuietPeople--;
                }
                SwingBodyImpacts.Bodies(f.who.Brain, f.who.Key, c, c.pos / U + Vector3.up * 1.1f, speed, !blocked && !c.isDead);
                // Each person struck leaves the body 0.65 of its speed: after two hits, a 20 m/s
                // body moves at 20 × 0.65 × 0.65 = 8.45 m/s.
                Bowl(f.who, 0.65f);
            }
        }
        var director = SwingOpponentDirector.Live;
        if (director != null) {
            var opps = director.Opponents;
            for (int i = 0; i < opps.Count; i++) {
                var o = opps[i];
                // Opponents qualify only while alive, in play, free and not riding as a van
                // passenger.
                if (o == null || o == f.who.opp || SwingOpponentDirector.Off(o) || o.Dead || o.vanPassenger || o.carried) continue;
                if (o.state != "stand" && o.state != "recover") continue;
                // An opponent is the segment between his nodes 0 and 3, taken in metres.
                if (f.struck.Contains(o) || SegDist(from, to, o.N[0].pos / U, o.N[3].pos / U) > ThrowAll) continue;
                f.struck.Add(o);
                o.cd = 0f;
                SwingSfx.QuietPeople++;
                try {
                    SwingOpponentDamage.Hit(o, dir.x, dir.z, 120f, 20f, null, SwingOpponentDamage.HitDamage(speed * U, 20f, null), SwingMorality.Officer(o), -1, false, false);
                } finally {
                    SwingSfx.QuietPeople--;
                }
                SwingBodyImpacts.Bodies(f.who.Brain, f.who.Key, o, o.N[1].pos / U, speed, !o.Dead);
                Bowl(f.who, 0.65f);
            }
        }
        // Only the one actor that Near returns around the path's end point is tested, not the
        // whole segment.
        var actor = SwingActor.Near(to, ThrowAll);
        if (actor != null && actor != f.who.actor && !f.struck.Contains(actor)) {
            f.struck.Add(actor);
            SwingSfx.QuietPeople++;
            try {
                actor.Struck(dir.x, dir.z, 120f, 20f, false, actor.Chest, "hit by a thrown body", 0f, Vector3.zero, true);
            } finally {
                SwingSfx.QuietPeople--;
            }
            SwingBodyImpacts.Bodies(f.who.Brain, f.who.Key, actor, actor.Chest, speed, !actor.DownDead);
            Bowl(f.who, 0.65f);
        }
    }

    // keeps only k of every node's velocity
    private static void Bowl(Person w, float k) {
        // A wrapper with no body is left alone.
        if (!w.HasBody) return;
        // Velocity is pos minus prev, so moving prev to pos − velocity·k scales it by k while the
        // positions stay put; for example pos 10, prev 8, k 0.65 turns velocity 2 into 1.3, with
        // prev 8.7.
        for (int i = 0; i < w.Count; i++) { Vector3 p = w.Pos(i); w.Set(i, p, p - (p - w.Prev(i)) * k); }
    }

    // shortest distance between the segments p1-q1 and p2-q2
    private static float SegDist(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
        // s and t are the closest-point parameters along each segment, both kept within 0..1.
        Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
        float len1 = Vector3.Dot(d1, d1), len2 = Vector3.Dot(d2, d2), along2 = Vector3.Dot(d2, r);
        // When both segments shrink to points, the result is their plain distance.
        if (len1 <= 1e-08f && len2 <= 1e-08f) return r.magnitude;
        float s, t;
        if (len1 <= 1e-08f) { s = 0f; t = Mathf.Clamp01(along2 / len2); }
        else {
            float along1 = Vector3.Dot(d1, r);
            if (len2 <= 1e-08f) { t = 0f; s = Mathf.Clamp01(-along1 / len1); }
            else {
                float cross = Vector3.Dot(d1, d2);
                float denom = len1 * len2 - cross * cross;
                // denom is zero for parallel segments; s then starts at 0 and t is derived from
                // it.
                s = denom != 0f ? Mathf.Clamp01((cross * along2 - along1 * len2) / denom) : 0f;
                t = (cross * s + along2) / len2;
                // If t falls off the second segment, it is pinned to that end and s is solved
                // again against it. Example: (0,0,0)-(2,0,0) and (1,1,0)-(1,3,0) give s 0.5 and t
                // −0.5, then t 0 and s 0.5, for a distance of 1.
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-along1 / len1); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((cross - along1) / len1); }
            }
        }
        return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
    }

    // a falling person covers his head before a hard landing and, high enough
    // above the ground, reaches for a hold — one or two catches, then no more
    private void Reach(Flight f, Vector3 p, Vector3 v, float over) {
        var brain = f.who.Brain;
        // Only a live person whose brain is in Fall mode is steered; otherwise coverHead and
        // reachAt are left as they are.
        if (brain == null || !f.who.Alive || brain.mode != SwingRagdollBrain.Mode.Fall) return;
        brain.coverHead = v.magnitude >= HurtImpact && over < 2.5f;
        // Drawn once per flight: about two thirds of falls catch one hold, the rest two.
        if (f.grabsMax < 0) f.grabsMax = UnityEngine.Random.value < 0.67f ? 1 : 2;
        bool gripping = brain.Gripping;
        // A catch counts on the frame gripping starts, so a long grip counts once.
        if (gripping && !f.wasGripping) f.grabs++;
        f.wasGripping = gripping;
        // Once the catches are used up, reaching stops, but a grip already held is not released
        // here.
        if (f.grabs >= f.grabsMax && !gripping) { brain.reachAt = null; return; }
        // Holds are sought only on high falls and only while over is at least GaspAfter.
        if (!f.high || over < GaspAfter) { brain.reachAt = null; return; }
        // The hold search runs every third frame, offset by look so several flights spread their
        // searches; on other frames reachAt keeps its last value.
        if ((Time.frameCount + f.look) % 3 != 0) return;
        brain.reachAt = FindHold(f.who.ChestM);
    }

    // the nearest hold to a chest (m): a building's top edge from just below
    // the chest up to CoverTop above it, or a solid static collider within
    // reach; returned in sim units
    private static Vector3? FindHold(Vector3 chest) {
        // best starts at 1.3, so nothing farther than 1.3 m from the chest can become the hold.
        float best = 1.3f; Vector3 hold = default(Vector3); bool found = false;
        // The obstacle cache works in sim units, hence the chest is scaled by U.
        SwingCityBoxes.EnsureObstacleCache(chest.x * U, chest.z * U);
        var boxes = SwingCityBoxes.NearbyObstacles;
        for (int i = 0; i < boxes.Count; i++) {
            var box = boxes[i];
            float top = box.top / U;
            // A box top counts only from 0.3 m below the chest up to CoverTop above it.
            if (top < chest.y - 0.3f || top > chest.y + CoverTop) continue;
            float minX = box.MinX / U, maxX = box.MaxX / U, minZ = box.MinZ / U, maxZ = box.MaxZ / U;
            // When the chest is beside the box, clamping it onto the footprint gives the nearest
            // point of the roof outline.
            float x = Mathf.Clamp(chest.x, minX, maxX), z = Mathf.Clamp(chest.z, minZ, maxZ);
            if (x == chest.x && z == chest.z) {
                // over the roof: the nearest side's edge
                float toMinX = chest.x - minX, toMaxX = maxX - chest.x, toMinZ = chest.z - minZ, toMaxZ = maxZ - chest.z;
                float nearest = Mathf.Min(Mathf.Min(toMinX, toMaxX), Mathf.Min(toMinZ, toMaxZ));
                // Ties resolve in the order min x, max x, min z, max z. Example: box x 0..10, z
                // 0..4, chest at x 3, z 1: the distances are 3, 7, 1 and 3, so z becomes 0 and the
                // edge is (3, top, 0).
                if (nearest == toMinX) x = minX;
                else if (nearest == toMaxX) x = maxX;
                else if (nearest == toMinZ) z = minZ;
                else z = maxZ;
            }
            Vector3 edge = new Vector3(x, top, z);
            float d = Vector3.Distance(edge, chest);
            if (d < best) { best = d; hold = edge; found = true; }
        }
        // Solid colliders are sought in a 1 m sphere centred 0.6 m above the chest, with triggers
        // ignored.
        int n = Physics.OverlapSphereNonAlloc(chest + Vector3.up * 0.6f, 1f, _near, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++) {
            var col = _near[i];
            // Colliders attached to a rigidbody are skipped, leaving static geometry.
            if (col == null || col.attachedRigidbody != null) continue;
            // Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders,
            // so other shapes are skipped.
            if (!(col is BoxCollider) && !(col is SphereCollider) && !(col is CapsuleCollider)) {
                var mesh = col as MeshCollider;
                if ((object)mesh == null || !mesh.convex) continue;
            }
            // Points are measured from 0.9 m above the chest, and any that lie more than 0.2 m
            // below the chest are rejected.
            Vector3 pt = col.ClosestPoint(chest + Vector3.up * 0.9f);
            if (pt.y < chest.y - 0.2f) continue;
            float d = Vector3.Distance(pt, chest);
            if (d < best) { best = d; hold = pt; found = true; }
        }
        // The hold is converted back to sim units, or null when neither pass found anything within
        // 1.3 m.
        return found ? hold * U : (Vector3?)null;
    }

    private string FellHow(object who) {
        // The shoulder drop is credited only when it was this same person less than 6 s ago;
        // anything else gets the generic cause.
        if (_offWho == null || _offWho != who || Time.time - _offAt >= 6f) return "fell (nobody's throw: a blast, a car, off an edge)";
        return "dropped off his shoulder (" + _offWhy + ")";
    }

    // people falling from height without a flight of their own get one, so
    // they reach for holds and land hurt like a thrown body
    private void WatchFallers() {
        // Runs on one frame in four and never lets _flights grow past 12.
        if ((Time.frameCount & 3) != 0 || _flights.Count >= 12) return;
        var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
        if (civs != null) {
            for (int i = 0; i < civs.Count && _flights.Count < 12; i++) {
                var c = civs[i];
                // A bystander qualifies only as a live, uncarried, ungrounded ragdoll whose pelvis
                // is moving down, is at least GrabHeight above the ground, and has no flight
                // already.
                if (c == null || c.state != "ragdoll" || c.rag == null || c.isDead || c.carried || c.rag.Grounded
                    || c.rag.N[0].pos.y >= c.rag.N[0].prev.y || c.root == null || !c.root.gameObject.activeInHierarchy
                    || OverGroundSu(c.rag.N[0].pos) < GrabHeight * U || FlightOf(c) != null) continue;
                // look = i % 3 staggers Reach's hold search between fallers; peakY starts at the
                // current pelvis height in metres.
                _flights.Add(new Flight { who = Person.Of(c), his = false, high = true, look = i % 3, peakY = c.rag.N[0].pos.y / U, how = FellHow(c) });
            }
        }
        var director = SwingOpponentDirector.Live;
        if (director == null) return;
        var opps = director.Opponents;
        for (int i = 0; i < opps.Count && _flights.Count < 12; i++) {
            var o = opps[i];
            // Opponents must sink more than 0.02 sim units since the last step, a stricter test
            // than the bystanders' plain drop.
            if (o == null || o.state != "ragdoll" || o.Dead || o.carried || SwingOpponentDirector.Off(o)
                || o.N[0].pos.y >= o.N[0].prev.y - 0.02f || OverGroundSu(o.N[0].pos) < GrabHeight * U || FlightOf(o) != null) continue;
            _flights.Add(new Flight { who = Person.Of(o), his = false, high = true, look = i % 3, peakY = o.N[0].pos.y / U, how = FellHow(o) });
        }
    }
}
}
