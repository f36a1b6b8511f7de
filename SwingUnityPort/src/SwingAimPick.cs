/*
 * Picks the single nearest target along a ray and lets later code re-read it. Pick tests animals,
 * then flocks, then people, and each hit lowers `b`, so later tests only accept something closer.
 * It then drops the pick if SwingJobUnseen.Hidden says it cannot be seen, which resets the range.
 * Last, it casts against physics for vehicles within whatever range is left. RootOf, Here and Name
 * read a Target back by casting `who` according to `of`. The hit buffer, the scratch list, the
 * rival cache and the node pool are static and shared by every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // WHAT A CLICK MEANS depends on what is under it. One pick per press; every firing state reads it.
    //
    // ANIMALS: capsule cast (HitTest or PlanHit), with an analytic fallback for small bodies.
    // FLOCKS: per-bird sphere test.
    // PEOPLE: opponents and knocked walkers by a slab around their joints, standing walkers by a box,
    //   cast members through SwingActor.Hit, the rival by a box around his chest.
    // A pick the player cannot see is dropped. VEHICLES: the nearest car or truck along the ray,
    //   stopped by a static wall.
    public static class SwingAimPick
    {
        /// <summary>
        /// RootOf, Here and Name cast `who` by this tag, so a Target must always pair each tag with
        /// the matching object type.
        /// </summary>
        public enum Of : byte { None, Animal, Bird, Man, Walker, Actor, Rival, Car, Truck }
        /// <summary>
        /// Values are distinct bits, so callers can OR kinds together and Pick tests each bit on
        /// its own.
        /// </summary>
        [System.Flags]
        public enum Kinds { Animals = 1, Flocks = 2, People = 4, Vehicles = 8 }

        /// <summary>
        /// `who` is the picked object, `at` the hit point and `dist` its distance along the ray;
        /// `id` is set only for birds and walkers.
        /// </summary>
        public struct Target
        {
            public Of of;
            public object who;
            public int id;
            public Vector3 at;
            public float dist;

            public bool None { get { return of == Of.None; } }

            public bool Same(in Target o)
            {
                // `&&` binds tighter than `||`, so `id` is compared only for walkers and birds. A
                // bird's `who` is its whole flock, so only `id` tells two birds apart. `who` is
                // compared by reference.
                return of == o.of && who == o.who && (of != Of.Walker && of != Of.Bird || id == o.id);
            }

            public bool IsAnimal { get { return of == Of.Animal || of == Of.Bird; } }
        }

        /// <summary>
        /// Hits past the 16th are not returned by RaycastNonAlloc, so a crowded ray can miss a far
        /// vehicle.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[16];
        /// <summary>
        /// Handed to IFlockDrawn.Drawn and cleared before each use in RootOf.
        /// </summary>
        private static readonly List<SwingInteract.HandDrawn> _scratch = new List<SwingInteract.HandDrawn>(2);
        /// <summary>
        /// Cached rival, looked up again only while this is null.
        /// </summary>
        private static SwingRival _rival;
        /// <summary>
        /// Starts at -10 so the first Pick looks the rival up at once, since unscaledTime + 10 &gt;
        /// 2.
        /// </summary>
        private static float _rivalAt = -10f;

        /// <summary>
        /// Reusable node arrays indexed by node count. A body with 96 or more nodes uses g.Nodes
        /// instead.
        /// </summary>
        private static readonly Vector3[][] _bodyAt = new Vector3[96][];

        // The composites' authored units per world unit.
        private const float U = 6.76f;

        /// <summary>
        /// `b` is the distance to the nearest hit so far. The method returns true only when `best`
        /// holds a target.
        /// </summary>
        public static bool Pick(Ray ray, float range, Kinds kinds, out Target best)
        {
            best = default;
            float b = range;
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            // ANIMALS — capsule cast (PlanHit) with small-body analytic fallback.
            if ((kinds & Kinds.Animals) != 0)
            {
                List<SwingGoreBody> all = SwingAnimals.Bodies;
                for (int q = 0; q < all.Count; q++)
                {
                    SwingGoreBody g = all[q];
                    if (g == null || g.Dead || !g.There) continue;
                    float fx;
                    Vector3 bc = BodyAt(g, out fx);
                    // Broad phase: `mx` is the body centre's projection on the ray, and `mc` is
                    // its reach plus 1, plus 1% of that distance. For example, reach 0.5 at mx =
                    // 20 gives mc = 1.7.
                    float det; Vector3 mv = bc - o; float mx = Vector3.Dot(mv, d);
                    float mc = fx + 1f + 0.01f * Mathf.Max(0f, mx);
                    // Skip a body whose centre lies more than `mc` before the origin or beyond
                    // `b`.
                    if (mx < -mc || mx > b + mc) continue;
                    // Skip a body whose centre is farther than `mc` from the ray line.
                    if ((mv - d * mx).sqrMagnitude > mc * mc) continue;
                    Vector3 en = o + d * b;
                    float clv = 1f; Vector3 mh = en;
                    int he;
                    // HitTest is tried first, else PlanHit. `clv` is the hit's fraction of the
                    // segment from `o` to `en`, so clv × b gives its distance.
                    if (g.HitTest != null ? g.HitTest(o, en, out clv, out he, out mh, out _) : g.PlanHit(o, en, out clv, out he, out mh, out _)) det = clv * b;
                    else
                    {
                        // Only small bodies get the fallback. It accepts a centre within 0.12 +
                        // 0.008 × distance of the ray, so at 10 units the limit is 0.2.
                        if (!g.plan.Small) continue;
                        float mx2 = Vector3.Dot(bc - o, d); if (mx2 <= 0f || mx2 >= b) continue;
                        Vector3 mv2 = bc - o - d * mx2; if (mv2.magnitude > 0.12f + 0.008f * mx2) continue;
                        det = mx2; mh = bc;
                    }
                    // Strictly closer only, so on equal distance the earlier body keeps the pick.
                    if (det < b) { best = new Target { of = Of.Animal, who = g, at = mh, dist = det }; b = det; }
                }
            }
            // FLOCKS — a sphere per live bird.
            if ((kinds & Kinds.Flocks) != 0)
            {
                List<SwingAnimals.IFlock> fl = SwingAnimals.Flocks;
                for (int k = 0; k < fl.Count; k++)
                {
                    SwingAnimals.IFlock f = fl[k];
                    // Only flocks that can report a drawn transform are pickable, which RootOf
                    // relies on.
                    if (!(f is SwingAnimals.IFlockDrawn)) continue;
                    UnityEngine.Object fo = f as UnityEngine.Object;
                    // A destroyed Unity object is not a null reference but compares equal to null;
                    // such flocks are skipped.
                    if (!ReferenceEquals(fo, null) && fo == null) continue;
                    for (int n = f.Count, i = 0; i < n; i++)
                    {
                        if (!f.Live(i)) continue;
                        Vector3 at = f.At(i);
                        float det = Vector3.Dot(at - o, d); if (det <= 0f || det >= b) continue;
                        Vector3 sep = at - o - d * det;
                        // The bird's radius widens by 0.03 + 0.004 × distance, so far birds stay
                        // clickable.
                        if (sep.magnitude <= f.Radius(i) + 0.03f + 0.004f * det) { best = new Target { of = Of.Bird, who = f, id = i, at = at, dist = det }; b = det; }
                    }
                }
            }
            // PEOPLE — opponents, bystander walkers, the cast and the rival.
            if ((kinds & Kinds.People) != 0)
            {
                // Opponents: a slab through the live joints, read through U.
                {
                    SwingOpponentDirector dir = SwingOpponentDirector.Live;
                    if (dir != null) foreach (var man in dir.Opponents)
                    {
                        // Opponent joints are in authored units, so they are divided by U.
                        if (SwingOpponentDirector.Off(man) || man.vanPassenger || man.Dead || man.N == null || man.N.Length == 0) continue;
                        Vector3 chest = man.N[1].pos / U;
                        float ac = Vector3.Dot(chest - o, d);
                        // Broad phase on the chest joint: skip it if it is behind the origin, or
                        // more than 2 past `b`.
                        if (ac <= 0f || ac > b + 2f) continue;
                        // A squared gap of 6 means a chest more than about 2.45 from the ray is
                        // skipped.
                        if ((chest - o - d * ac).sqrMagnitude > 6f) continue;
                        Bounds bb = new Bounds(man.N[0].pos / U, Vector3.zero);
                        for (int i = 1; i < man.N.Length; i++) bb.Encapsulate(man.N[i].pos / U);
                        // Enlarges the joint box by 0.3 so thin limbs still catch the ray.
                        bb.Expand(0.3f);
                        if (!bb.IntersectRay(ray, out float s2) || s2 >= b) continue;
                        SwingEnemyMesh m = dir.MeshOf(man);
                        // An opponent whose mesh is missing or inactive cannot be picked, even if
                        // the joints were hit.
                        if (m == null || m.root == null || !m.root.gameObject.activeInHierarchy) continue;
                        best = new Target { of = Of.Man, who = man, at = ray.GetPoint(s2), dist = s2 };
                        b = s2;
                    }
                }
                // WALKERS — the street's own people.
                {
                    SwingBystanders by = SwingBystanders.Instance;
                    if (by != null) foreach (var c in by.Civs)
                    {
                        // A knocked walker is tested by the slab around his ragdoll.
                        if (c != null && !c.isDead && !c.carried && (c.state == "ragdoll" || c.state == "recover")
                            && c.rag != null && c.rag.N != null && c.rag.N.Length > 0 && c.root != null && c.root.gameObject.activeInHierarchy)
                        {
                            Vector3 chest = c.rag.N[0].pos / U;
                            float ac = Vector3.Dot(chest - o, d);
                            // The lower bound of -2 lets a ragdoll whose first joint lies just
                            // behind the origin still be boxed.
                            if (ac <= -2f || ac > b + 2f) continue;
                            Bounds bb = new Bounds(chest, Vector3.zero);
                            for (int i = 1; i < c.rag.N.Length; i++) bb.Encapsulate(c.rag.N[i].pos / U);
                            bb.Expand(0.3f);
                            if (!bb.IntersectRay(ray, out float s3) || s3 >= b) continue;
                            best = new Target { of = Of.Walker, who = c, id = c.id, at = ray.GetPoint(s3), dist = s3 };
                            b = s3;
                            // A knocked walker is never also tested as standing. If his box
                            // misses, this `continue` is also reached, before the standing test.
                            continue;
                        }
                        // A standing walker is tested by a box scaled to him.
                        if (c == null || !c.routeActive || c.isDead || c.seated || c.carried || c.state != "stand" || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                        Vector3 f = c.pos / U;
                        float a3 = Vector3.Dot(f - o, d);
                        if (a3 <= 0f || a3 > b + 2f) continue;
                        // Scale is floored at 0.5. With scale 1.2, the box is 2.232 tall and
                        // centred 1.104 up, so its base sits at the feet.
                        float sn = Mathf.Max(0.5f, c.scale);
                        Bounds wb = new Bounds(f + Vector3.up * 0.92f * sn, new Vector3(0.62f, 1.86f, 0.62f) * sn);
                        if (!wb.IntersectRay(ray, out float s4) || s4 >= b) continue;
                        best = new Target { of = Of.Walker, who = c, id = c.id, at = ray.GetPoint(s4), dist = s4 };
                        b = s4;
                    }
                }
                // The cast.
                {
                    Vector3 m;
                    // Searches only up to the current `b` with a 0.18 radius. The distance is then
                    // recomputed by projecting the returned point onto the ray.
                    SwingActor a = SwingActor.Hit(o, o + d * b, 0.18f, out m);
                    if (a != null)
                    {
                        float det = Vector3.Dot(m - o, d);
                        if (det < b) { best = new Target { of = Of.Actor, who = a, at = m, dist = det }; b = det; }
                    }
                }
                // The rival: a box around his chest, looked up at most every two seconds.
                if (_rival == null && Time.unscaledTime - _rivalAt > 2f) { _rivalAt = Time.unscaledTime; _rival = Object.FindFirstObjectByType<SwingRival>(); }
                if (_rival != null && _rival.isActiveAndEnabled && !_rival.Defeated && _rival.Takes)
                {
                    Vector3 cp = _rival.ChestPos / U;
                    // The box is centred 0.35 below the chest, 0.75 wide and 1.95 tall, so it
                    // reaches down past the hips.
                    Bounds rb = new Bounds(cp + Vector3.down * 0.35f, new Vector3(0.75f, 1.95f, 0.75f));
                    if (rb.IntersectRay(ray, out float t) && t < b) { best = new Target { of = Of.Rival, who = _rival, at = ray.GetPoint(t), dist = t }; b = t; }
                }
            }
            // A pick the player cannot see is no pick.
            if (!best.None && SwingJobUnseen.Hidden(o, best.at, RootOf(in best)))
            {
                // Restoring `range` gives the vehicle cast the full distance again once a hidden
                // pick is dropped.
                best = default;
                b = range;
            }
            // VEHICLES — the nearest car or truck, unless a static wall comes first.
            if ((kinds & Kinds.Vehicles) != 0)
            {
                // The mask leaves out layer 2, Unity's Ignore Raycast layer, and triggers are
                // ignored. Because the length is `b`, a vehicle found here is closer than any
                // living pick and replaces it.
                int n = Physics.RaycastNonAlloc(o, d, _hits, b, ~(1 << 2), QueryTriggerInteraction.Ignore);
                // Insertion sort by distance, because RaycastNonAlloc does not order its results
                // and the loop below must meet the nearest hit first.
                for (int i = 1; i < n; i++) { RaycastHit h = _hits[i]; int j = i - 1; while (j >= 0 && _hits[j].distance > h.distance) _hits[j + 1] = _hits[j--]; _hits[j + 1] = h; }
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _hits[i]; if (h.collider == null) continue;
                    SwingTraffic.Car car = CarOf(h.collider.transform);
                    if (car != null) { best = new Target { of = Of.Car, who = car, at = h.point, dist = h.distance }; break; }
                    SwingVan truck = TruckOf(h.collider.transform);
                    if (truck != null) { best = new Target { of = Of.Truck, who = truck, at = h.point, dist = h.distance }; break; }
                    // A collider with no rigidbody stops the search, unless it is see-through cage
                    // or belongs under SwingInteract.Him. Hits on rigidbodies pass through.
                    if (h.collider.attachedRigidbody == null && !SwingBigCatCage.SeeThrough(h.collider) && !Behind(h.collider))
                        break;
                }
            }
            return !best.None;
        }

        /// <summary>
        /// Returns node 0 as the body's centre. `reach` is the farthest remaining node's distance
        /// from node 0, plus the first radius in world units, or 0.2 without radii.
        /// </summary>
        public static Vector3 BodyAt(SwingGoreBody g, out float reach) {
            int count = g.plan != null ? g.plan.Count : 0;
            Vector3[] now;
            // Fresh nodes are read only when the body is neither limp nor active. The pooled array
            // for a given count is overwritten on every such call.
            if (!g.Limp && !g.Active && g.ReadNodes != null && count > 0 && count < _bodyAt.Length)
            {
                now = _bodyAt[count] ?? (_bodyAt[count] = new Vector3[count]);
                g.ReadNodes(now);
            }
            else now = g.Nodes;
            float span = 0f;
            // Parts reported gone are left out, so a body that lost a limb has a shorter reach.
            for (int i = 1; i < now.Length; i++) if (!g.PartGone(i)) span = Mathf.Max(span, (now[i] - now[0]).sqrMagnitude);
            reach = Mathf.Sqrt(span) + (g.plan != null && g.plan.R != null && g.plan.R.Length > 0 ? g.plan.R[0] / U : 0.2f);
            // With no nodes, the root's position is used, or the origin if there is no root.
            return now.Length > 0 ? now[0] : (g.root != null ? g.root.position : Vector3.zero);
        }

        /// <summary>
        /// Colliders under SwingInteract.Him never block the vehicle cast.
        /// </summary>
        private static bool Behind(Collider c)
        {
            Transform t = c.transform;
            return SwingInteract.Him != null && t.IsChildOf(SwingInteract.Him);
        }

        /// <summary>
        /// Scans every car. IsChildOf also holds for the root itself, so a collider on the root
        /// matches.
        /// </summary>
        public static SwingTraffic.Car CarOf(Transform t)
        {
            SwingTraffic tr = SwingTraffic.Instance;
            if (tr == null || t == null) return null;
            foreach (var c in tr.Cars) if (c != null && c.root != null && t.IsChildOf(c.root)) return c;
            return null;
        }

        public static SwingVan TruckOf(Transform t)
        {
            // Checks the transform itself and up to seven ancestors.
            for (int n = 0; t != null && n < 8; n++, t = t.parent)
            { var T = SwingVanController.TruckOf(t); if (T != null) return T; }
            return null;
        }

        /// <summary>
        /// Gives the transform Hidden tests for visibility. For a bird it is whatever Drawn
        /// reports, or null.
        /// </summary>
        public static Transform RootOf(in Target t)
        {
            switch (t.of)
            {
                case Of.Animal: return ((SwingGoreBody)t.who).root;
                case Of.Bird: _scratch.Clear();
                    Transform hit = null;
                    if (t.who is SwingAnimals.IFlockDrawn dr && dr.Drawn(t.id, out hit, _scratch)) return hit;
                    return null;
                case Of.Man: var man = (SwingOpponent)t.who; var m = SwingOpponentDirector.Live != null ? SwingOpponentDirector.Live.MeshOf(man) : null; return m == null ? null : m.root;
                case Of.Walker: return ((SwingBystanders.Civ)t.who).root;
                case Of.Actor: var actor = (SwingActor)t.who; return actor == null ? null : actor.transform;
                case Of.Rival: var rival = (SwingRival)t.who; return rival == null ? null : rival.transform;
                case Of.Car: return ((SwingTraffic.Car)t.who).root;
                case Of.Truck: return ((SwingVan)t.who).root;
            }
            return null;
        }

        // Where the target stands right now; false once it can no longer be had.
        public static bool Here(in Target t, out Vector3 world)
        {
            // `world` is left at zero whenever the method returns false.
            world = Vector3.zero;
            switch (t.of)
            {
                case Of.Animal: var a = (SwingGoreBody)t.who; if (a.Dead || a.Gone || a.root == null) return false; world = a.Middle; return true;
                // Parsed as (destroyed flock) or (id out of range) or (bird not live); the index
                // check covers a flock that has shrunk.
                case Of.Bird: var f = (SwingAnimals.IFlock)t.who; if (f is UnityEngine.Object fo && fo == null || t.id >= f.Count || !f.Live(t.id)) return false; world = f.At(t.id); return true;
                case Of.Man: var m = (SwingOpponent)t.who;
                    if (m == null || m.Dead || m.corpseRemoved || m.populationDisabled || m.N == null || m.N.Length == 0) return false;
                    world = m.N[1].pos / U; return true;
                case Of.Walker: var w = (SwingBystanders.Civ)t.who;
                    if (w == null || w.id != t.id || !w.routeActive || w.isDead || w.root == null) return false;
                    // A standing walker, or one without a ragdoll, is aimed 1.2 × scale above his
                    // feet; otherwise the ragdoll's first joint is used.
                    world = w.state == "stand" || w.rag == null ? w.pos / U + Vector3.up * 1.2f * Mathf.Max(0.5f, w.scale) : w.rag.N[0].pos / U;
                    return true;
                case Of.Actor:
                    var ac = (SwingActor)t.who; if (ac == null || !ac.isActiveAndEnabled || ac.DownDead) return false;
                    world = ac.Down ? ac.Body : ac.Chest; return true;
                case Of.Rival:
                    var rv = (SwingRival)t.who; if (rv == null || !rv.isActiveAndEnabled || rv.Defeated) return false;
                    world = rv.ChestPos / U; return true;
                case Of.Car:
                    var cr = (SwingTraffic.Car)t.who; if (cr.root == null || !cr.root.gameObject.activeInHierarchy) return false;
                    // Cars are aimed 0.9 above their root, trucks 1.4 above.
                    world = cr.root.position + Vector3.up * 0.9f; return true;
                case Of.Truck:
                    var tk = (SwingVan)t.who; if (tk.root == null || !tk.root.gameObject.activeInHierarchy) return false;
                    world = tk.root.position + Vector3.up * 1.4f; return true;
            }
            return false;
        }

        /// <summary>
        /// Gives a readable label; an animal without `what` falls back to a generic phrase.
        /// </summary>
        public static string Name(in Target t) {
            switch (t.of)
            {
                case Of.Animal: { string what = ((SwingGoreBody)t.who).what; return what ?? "an animal"; }
                case Of.Bird: return "a bird";
                case Of.Man: return "a man of the roster";
                case Of.Walker: return "one of the street's";
                case Of.Actor: var ac = (SwingActor)t.who; return ac == null ? "one of the cast" : ((Object)ac).name;
                case Of.Rival: return "the rival";
                case Of.Car: return "a car";
                case Of.Truck: return "a truck";
            }
            return "nothing";
        }
    }

}
