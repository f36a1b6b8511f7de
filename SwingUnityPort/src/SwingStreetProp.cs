using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One loose thing on the sidewalk or on a roof: a trash can, a newspaper box, a hydrant,
    /// a water tank. It starts as a kinematic (bolted) or sleeping body, takes wear from shots,
    /// blasts and shoves, and comes loose or loses pieces once it has had enough.
    /// </summary>
    public sealed class SwingStreetProp : MonoBehaviour
    {
        public enum Kind
        {
            TrashCan, Lid, Dumpster, NewsBox, MailBox, Cone, Meter, Hydrant,
            Cart, Banner, CafeTable, CafeChair, Umbrella, Planter, Board, ShedPost,
            WorkLight, Hoop, Bike, Sign, Bench,
            // Roof-top fixtures. Appended so the ordinals above never move.
            WaterTank, AcUnit, Duct, Vent, Hatch, Aerial, Dish,
        }

        public Kind kind;
        public Rigidbody body;
        public float radius = 0.4f;
        public float _carHitAt = -9f, walkerBumpAt = -9f;
        private bool _fixed, _plumed, _far;
        private SwingDynamicLightProbe _probe;

        public const float FloorY = -200f;
        private Vector3 _home;
        private Vector3 _homeUp = Vector3.up;
        private float _wear;
        public Transform burnable;
        public SwingBreakable.Stuff burnStuff;
        public bool onRoof;
        public bool roofTouched;
        private float _struckAt = -9f;

        public static readonly List<SwingStreetProp> All = new List<SwingStreetProp>();
        public static readonly List<SwingStreetProp> Roofs = new List<SwingStreetProp>(256);
        private static readonly Collider[] _over = new Collider[24];

        /// <summary>
        /// Puts a far-away prop to rest: its light probe is switched off and, unless it is
        /// bolted, its body goes kinematic. Coming back near undoes both.
        /// </summary>
        public void FarSleep(bool far)
        {
            // Only a change of state does anything, so repeated calls with the same value cost
            // nothing.
            if (far == _far || body == null) return;
            // An awake dynamic body is not put to rest from here.
            if (far && !body.IsSleeping() && !body.isKinematic) return;
            _far = far;
            // Bolted props are kinematic anyway; waking one must not make it dynamic, so their
            // kinematic flag is left alone either way.
            if (!_fixed) body.isKinematic = far;
            if (_probe == null) _probe = GetComponent<SwingDynamicLightProbe>();
            if (_probe != null) _probe.enabled = !far;
        }

        /// <summary>
        /// The resting form a prop takes once it has fallen below the level: stopped,
        /// kinematic and without its light probe.
        /// </summary>
        public void Fell()
        {
            // A kinematic body is already at rest, and setting velocity on it is not allowed, so
            // it is skipped.
            if (body == null || body.isKinematic) return;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
            // Marking it far means a later knock runs FarSleep(false), which turns it dynamic
            // again.
            _far = true;
            if (_probe == null) _probe = GetComponent<SwingDynamicLightProbe>();
            if (_probe != null) _probe.enabled = false;
        }

        private void OnEnable()
        {
            // A roof prop that has come down onto the street counts as a street prop.
            if (onRoof && !_roofStreet) Roofs.Add(this);
            else All.Add(this);
        }

        /// <summary>
        /// Removing from both lists is harmless when the prop is only in one of them.
        /// </summary>
        private void OnDisable() { All.Remove(this); Roofs.Remove(this); }

        /// <summary>
        /// Whether anything has happened to it at all: it was switched off, took wear, lost
        /// a piece, sprayed water, was touched on a roof, or has moved or leaned off where it
        /// was built.
        /// </summary>
        public bool Disturbed
        {
            get
            {
                // The 0.6 m drift allowance lets a prop settle a little without counting as
                // disturbed. `!(_wear > 0f)` also counts NaN wear as wear.
                if (enabled && !(_wear > 0f) && _gone.Count <= 0 && !_plumed && !roofTouched
                    && (transform.position - _home).sqrMagnitude <= 0.6f * 0.6f)
                    return Vector3.Dot(transform.up, _homeUp) < 0.8f;
                return true;
            }
        }

        public void Configure(Kind k, float mass, float r, bool bolted)
        {
            // The home position and up direction are taken at configure time, so the prop has to
            // be placed before this is called.
            kind = k; radius = r; _fixed = bolted; _home = transform.position; _homeUp = transform.up;
            body = gameObject.AddComponent<Rigidbody>();
            body.mass = mass;
            body.isKinematic = bolted;
            body.interpolation = RigidbodyInterpolation.None;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            body.sleepThreshold = 0.08f;
            body.linearDamping = 0.15f;
            body.angularDamping = 0.8f;
            // A bolted body is kinematic and never sleeps, so it returns here.
            if (bolted) return;
            // Asleep until something hits it.
            body.Sleep();
        }

        // Mass cap for a shove: anything lighter can be knocked loose by a strong shove.
        private const float QuietMass = 60f;

        /// <summary>
        /// Another peer knocked a bolted prop loose: find the bolted one of that kind standing
        /// at <paramref name="foot"/> and knock it the same way. Returns true when one was found.
        /// </summary>
        public static bool NetLoose(int kind, Vector3 foot, Vector3 impulse, Vector3 at)
        {
            for (int i = 0; i < All.Count; i++)
            {
                SwingStreetProp p = All[i];
                if (p == null || (int)p.kind != kind || !p._fixed || p.body == null) continue;
                // Peers only agree on a position to within about a metre and a half, so the first
                // bolted prop of that kind in that range is taken.
                if ((p.transform.position - foot).sqrMagnitude > 1.5f * 1.5f) continue;
                // Passing hard as true sets _fixed to false, which keeps the same prop from
                // matching a second message. It also calls SwingNet.PropLoose again here.
                p.Knock(impulse, at, true);
                return true;
            }
            return false;
        }

        /// <summary>Whether this one is still held in its place.</summary>
        public bool Bolted { get { return _fixed; } }

        /// <summary>
        /// Cuts the whole prop away: every renderer and collider goes off, the body stops
        /// colliding, and the stump left behind is parented to it. A bolted hydrant sprays.
        /// </summary>
        public void CutAway(Vector3 along, GameObject stump)
        {
            // A hydrant sprays only when it is cut while still bolted, and only once, because
            // _plumed is shared with Knock.
            if (kind == Kind.Hydrant && _fixed && !_plumed)
            {
                _plumed = true;
                Plume(along);
            }
            if (onRoof) roofTouched = true;
            foreach (Renderer r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Collider c in GetComponentsInChildren<Collider>()) c.enabled = false;
            if (body != null)
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            enabled = false;
            // The stump is kept at its world position while being parented, so it stays where it
            // was cut.
            if (stump != null) stump.transform.SetParent(transform, true);
        }

        /// <summary>
        /// Pushes the prop. A bolted one only comes loose on a hard knock, which is also
        /// reported to the network; a hydrant that comes loose sprays.
        /// </summary>
        public void Knock(Vector3 impulse, Vector3 at, bool hard)
        {
            if (body == null) return;
            // Waking a far-asleep prop first makes its body dynamic again, so the impulse below is
            // not lost on a kinematic body; a bolted prop stays kinematic.
            if (_far) FarSleep(false);
            // Roof fixtures decide for themselves: a false return means the knock was absorbed
            // (too weak, or spent popping a hatch or tearing off a duct run) and no impulse is
            // applied.
            if (onRoof && !RoofKnock(impulse, at, hard)) return;
            if (_fixed)
            {
                if (!hard) return;
                // Coming loose only ever happens one way: nothing here bolts the prop again.
                _fixed = false;
                body.isKinematic = false;
                if (kind == Kind.Hydrant && !_plumed)
                {
                    _plumed = true;
                    Plume(impulse);
                }
                // Only the peer that actually frees the prop reports it; a non-hard knock on a
                // bolted prop returned above.
                SwingNet.PropLoose((int)kind, transform.position, impulse, at);
            }
            // Sleeping bodies ignore impulses until woken, and street props start asleep in
            // Configure.
            body.WakeUp();
            body.AddForceAtPosition(impulse, at, ForceMode.Impulse);
        }

        /// <summary>A bullet hit at <paramref name="at"/>, travelling along <paramref name="dir"/>.</summary>
        public void Shot(Vector3 at, Vector3 dir, float force)
        {
            if (!SwingBreakable.Destruction || body == null) return;
            if (_far) FarSleep(false);
            // Wear builds up from every shot, whatever it hit, so many small hits add up to the
            // kind's threshold.
            _wear += force;
            // Roof fixtures share the total wear but break along their own rules.
            if (onRoof) { RoofShot(at, dir, force); return; }
            switch (kind)
            {
                case Kind.Hydrant:
                    if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, -dir);
                    SwingSfx.BulletImpact(at, SwingSfx.Surface.Steel, 0.9f);
                    // At four points of total wear a bolted hydrant is torn off with a fixed 220
                    // impulse, tilted a quarter upward.
                    if (_fixed && _wear >= 4f)
                    {
                        Knock((dir + Vector3.up * 0.25f).normalized * 220f, transform.position + Vector3.up * 0.5f, true);
                        SwingSfx.CarCrunch(at, 0.6f);
                    }
                    break;
                case Kind.NewsBox:
                    // The window goes on the first hit that reaches one point of wear or lands
                    // within 25 cm of the glass, and only once.
                    if (!_gone.Contains("Window") && (_wear >= 1f || Near(at, "Window", 0.25f)))
                    {
                        Shatter("Window", at, dir);
                        SwingBreakable.Paper(transform.TransformPoint(new Vector3(0f, 0.85f, -0.25f)), -transform.forward, 6);
                        // Each break ends the shot, so one bullet takes at most one piece.
                        break;
                    }
                    if (!_gone.Contains("Body") && _wear >= 4f)
                    {
                        SwingBreakable.DropPiece("NewsBox front", transform.TransformPoint(new Vector3(0f, 0.6f, -0.23f)),
                            transform.rotation, new Vector3(0.48f, 1.1f, 0.02f), MaterialOf("Body"), SwingBreakable.Stuff.Metal,
                            -transform.forward * 1.5f + dir * 0.5f + Vector3.up * 0.5f, Random.insideUnitSphere * 3f, 0.3f);
                        _gone.Add("Body");
                        SwingBreakable.Paper(transform.TransformPoint(new Vector3(0f, 0.6f, -0.2f)), -transform.forward + Vector3.up * 0.3f, 14);
                        SwingSfx.BulletImpact(at, SwingSfx.Surface.SheetMetal, 1f);
                        break;
                    }
                    if (Random.value < 0.4f) SwingBreakable.Paper(at, dir, 2);
                    break;
                case Kind.Meter:
                    // The head can go early on a heavy shot (force 1.4 or more) near it; otherwise
                    // it goes at two points of total wear.
                    if (!_gone.Contains("Head") && (_wear >= 2f || force >= 1.4f && Near(at, "Head", 0.2f)))
                    {
                        Transform head = Piece("Head");
                        Renderer r = head != null ? head.GetComponent<Renderer>() : null;
                        Vector3 coinsFrom = r != null ? r.bounds.center : transform.TransformPoint(new Vector3(0f, 1.25f, 0f));
                        Drop("Head", SwingBreakable.Stuff.Metal, dir * 1.2f + Vector3.up * 1.5f, 2.5f);
                        SwingBreakable.Coins(coinsFrom, dir + Vector3.up * 0.5f, Random.Range(12, 22));
                        SwingSfx.BulletImpact(at, SwingSfx.Surface.SheetMetal, 1f);
                        break;
                    }
                    // Only once the head is gone do later shots count toward knocking the pole
                    // loose at five.
                    if (_fixed && _wear >= 5f)
                    {
                        Knock((dir + Vector3.up * 0.2f).normalized * 40f, transform.position + Vector3.up * 0.9f, true);
                        break;
                    }
                    if (SwingBulletMark.Instance != null && Random.value < 0.5f) SwingBulletMark.Instance.SpawnSpark(at, -dir);
                    break;
                case Kind.Cart:
                    if (Wears("Awning", at, force, 0.3f, 1.5f))
                        Drop("Awning", SwingBreakable.Stuff.Wood, dir * 0.6f + Vector3.up * 0.4f, 4f);
                    break;
                case Kind.Banner:
                    if (!_gone.Contains("Banner") && Near(at, "Banner", 0.2f))
                    {
                        // The banner keeps its own wear, so only hits near it bring it down, after
                        // two points.
                        if (Wear("Banner", force) >= 2f)
                            Drop("Banner", SwingBreakable.Stuff.Soft, dir * 0.8f + Vector3.up * 0.2f, 1.5f);
                    }
                    else if (_fixed && _wear >= 5f)
                        Knock((dir + Vector3.up * 0.2f).normalized * 60f, transform.position + Vector3.up * 2.4f, true);
                    else if (SwingBulletMark.Instance != null && Random.value < 0.5f)
                        SwingBulletMark.Instance.SpawnSpark(at, -dir);
                    break;
                case Kind.CafeTable:
                case Kind.CafeChair:
                case Kind.Umbrella:
                case Kind.Planter:
                case Kind.Board:
                case Kind.ShedPost:
                case Kind.WorkLight:
                case Kind.Hoop:
                case Kind.Bike:
                case Kind.Sign:
                case Kind.Bench:
                    ShotFurniture(at, dir, force);
                    break;
            }
        }

        /// <summary>
        /// A blast from <paramref name="from"/>. <paramref name="k"/> is the nearness factor
        /// (1 at the middle, 0 at the edge); it is turned into shots at the prop's parts.
        /// </summary>
        public void Blasted(Vector3 from, float k)
        {
            if (body == null) return;
            if (_far) FarSleep(false);
            // Roof props run their blast before the Destruction check because the knock part of a
            // roof blast happens even without destruction.
            if (onRoof) { RoofBlasted(from, k); return; }
            if (!SwingBreakable.Destruction || k <= 0f) return;
            // Nearness becomes a shot of force 0 to 5. At k = 0.5 the force is 2.5, which already
            // passes the meter's two-point head wear in one blast.
            float force = 5f * Mathf.Clamp01(k);
            switch (kind)
            {
                case Kind.Cart:    ShotAt("Awning", from, force); break;
                // A named part and the body are each shot at, so one blast adds wear twice to the
                // same total.
                case Kind.Banner:  ShotAt("Banner", from, force); ShotAt(null, from, force); break;
                case Kind.NewsBox: ShotAt("Window", from, force); ShotAt(null, from, force); break;
                case Kind.Meter:   ShotAt("Head", from, force); ShotAt(null, from, force); break;
                case Kind.Hydrant: ShotAt(null, from, force); break;
                default:           BlastedFurniture(from, force); break;
            }
        }

        /// <summary>A shot at a named part's centre (or the body, for null) from the blast point.
        /// The part has to be there and showing to count.</summary>
        private void ShotAt(string name, Vector3 from, float force)
        {
            Vector3 at;
            // The body is aimed at 0.6 m above the prop's origin.
            if (name == null) at = transform.position + Vector3.up * 0.6f;
            else
            {
                Transform t = Piece(name);
                Renderer r = t ? t.GetComponent<Renderer>() : null;
                // A part already gone, hidden or missing gives no shot, so its wear is not counted
                // again.
                if (r == null || !r.enabled || _gone.Contains(name)) return;
                at = r.bounds.center;
            }
            Vector3 along = at - from;
            // A blast centred on the aim point has no direction, so the shot falls back to
            // straight up.
            Shot(at, along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.up, force);
        }

        private Transform Piece(string name)
        {
            return transform.Find(name);
        }

        /// <summary>The shared material of a named part, or null.</summary>
        private Material MaterialOf(string name)
        {
            Transform t = Piece(name);
            Renderer r = t ? t.GetComponent<Renderer>() : null;
            return r ? r.sharedMaterial : null;
        }

        /// <summary>A renderer, held (or not) within <paramref name="reach"/> of a world point.</summary>
        private bool Near(Vector3 at, string name, float reach)
        {
            Transform t = Piece(name);
            Renderer r = t ? t.GetComponent<Renderer>() : null;
            // A switched-off renderer counts as not near, so hidden or dropped parts cannot be
            // hit.
            return r != null && r.enabled && r.bounds.SqrDistance(at) < reach * reach;
        }

        /// <summary>
        /// Takes one piece off: a loose clone of it is thrown, and the original's renderer
        /// and collider are switched off.
        /// </summary>
        private void Drop(string name, SwingBreakable.Stuff stuff, Vector3 velocity, float kg)
        {
            Transform t = Piece(name);
            if (t == null) return;
            // The name is marked gone before the clone is made, so a repeated call on the same
            // part stops at the callers' Contains checks.
            _gone.Add(name);
            // The clone inherits the body's own velocity so a moving prop throws its piece along
            // with it.
            SwingBreakable.DropClone(t, stuff, velocity + body.linearVelocity,
                Random.insideUnitSphere * 4f, kg, false);
            Renderer r = t.GetComponent<Renderer>(); if (r) r.enabled = false;
            Collider c = t.GetComponent<Collider>(); if (c) c.enabled = false;
        }

        /// <summary>Takes a window out of its frame as glass shards.</summary>
        private void Shatter(string name, Vector3 at, Vector3 dir)
        {
            Transform t = Piece(name);
            Renderer r = t ? t.GetComponent<Renderer>() : null;
            if (r == null) return;
            _gone.Add(name);
            // The shard strength grows with the window's size: a 1 m diagonal gives 0.5, and 2 m
            // or more gives 1.
            SwingGlassShards.Break(r.bounds, at, dir, Mathf.Clamp01(r.bounds.size.magnitude / 2f));
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 1f);
            r.enabled = false;
            Collider c = t.GetComponent<Collider>(); if (c) c.enabled = false;
        }

        private void Plume(Vector3 blow)
        {
            SwingHydrantWater.Burst(transform.position, blow, MaterialOf("Barrel"), this);
        }

        /// <summary>
        /// Shoves every prop within <paramref name="radiusM"/> of a point, street and roof.
        /// A strong shove can knock a light bolted prop loose.
        /// </summary>
        public static void Shove(Vector3 at, Vector3 dir, float radiusM, float power)
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                SwingStreetProp p = All[i];
                if (p == null || p.body == null) continue;
                Vector3 from = p.transform.position - at;
                float d = from.magnitude;
                // The prop's own radius widens the reach, so a large prop is shoved from further
                // out.
                if (d > radiusM + p.radius) continue;
                // falloff by how far out of the shove it is
                float k = 1f - Mathf.Clamp01(d / (radiusM + p.radius));
                // Mass is capped at 60 so heavy props are not pushed in proportion to their
                // weight. A 60 kg prop at k = 1 and power 1 gets 12 × 60^0.6, about 140.
                float F = (3f + 9f * k) * power * Mathf.Pow(Mathf.Min(p.body.mass, QuietMass), 0.6f);
                // Only a shove of power 1.25 or more on a prop under 60 kg can free a bolted one.
                p.Knock((dir + Vector3.up * 0.3f).normalized * F, at, power >= 1.25f && p.body.mass < QuietMass);
            }
            ShoveRoofs(at, dir, radiusM, power);
        }

        /// <summary>
        /// A shove that is a <b>line</b>, not a point: everything within reach of the segment
        /// from <paramref name="a"/> to <paramref name="b"/> is knocked hard along it, boats,
        /// street props and roof props alike.
        /// </summary>
        public static void ShoveAlong(Vector3 a, Vector3 b, float power)
        {
            SwingBoats.ShoveAlong(a, b, power);
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // A zero-length line has no direction, so only the boats are shoved.
            if (len < 0.001f) return;
            axis /= len;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                SwingStreetProp p = All[i];
                if (p == null || p.body == null) continue;
                Vector3 w = p.transform.position - a;
                // t is the closest point on the segment, clamped so the ends act as round caps.
                float t = Mathf.Clamp(Vector3.Dot(w, axis), 0f, len);
                if ((w - axis * t).magnitude > p.radius + 0.5f) continue;
                // Always hard, so a line shove frees any bolted prop it reaches. Mass is capped at
                // 300; a 300 kg prop at power 1 gets about 6 × 72, about 430.
                p.Knock((axis + Vector3.up * 0.5f).normalized * (6f * power * Mathf.Pow(Mathf.Min(p.body.mass, 300f), 0.75f)), p.transform.position, true);
            }
            ShoveRoofsAlong(a, axis, len, power);
        }

        // ---- furniture: only the part that was hit changes ----

        private void ShotFurniture(Vector3 at, Vector3 dir, float force)
        {
            switch (kind)
            {
                case Kind.CafeTable:
                    if (!_gone.Contains("Top") && _wear >= 3f && Near(at, "Top", 0.35f))
                        DropAll("Top", SwingBreakable.Stuff.Metal, dir * 0.8f + Vector3.up * 0.8f, 5f);
                    break;
                case Kind.CafeChair:
                    if (Wears("Back", at, force, 0.2f, 1.5f))
                        DropAll("Back", SwingBreakable.Stuff.Metal, dir * 0.8f + Vector3.up * 0.5f, 1.2f);
                    break;
                case Kind.Umbrella:
                    if (Wears("Canopy", at, force, 0.4f, 2f))
                        DropAll("Canopy", SwingBreakable.Stuff.Soft, dir * 0.6f + Vector3.up * 0.3f, 3f);
                    break;
                case Kind.Planter:
                    if (Wears("Hedge", at, force, 0.3f, 4f))
                        DropAll("Hedge", SwingBreakable.Stuff.Foliage, dir * 0.5f + Vector3.up * 0.8f, 6f);
                    break;
                case Kind.Bike:
                    if (Wears("Saddle", at, force, 0.2f, 1.2f))
                        DropAll("Saddle", SwingBreakable.Stuff.Soft, dir * 1.2f + Vector3.up * 1.2f, 0.6f);
                    break;
                case Kind.Bench:
                    if (Wears("Back", at, force, 0.25f, 3f))
                        DropAll("Back", SwingBreakable.Stuff.Wood, dir * 0.6f + Vector3.up * 0.5f, 8f);
                    break;
                case Kind.Sign:
                    // a shot at the panel takes the panel; enough wear elsewhere knocks the post over
                    if (Wears("Panel", at, force, 0.3f, 2.5f))
                        DropAll("Panel", SwingBreakable.Stuff.Metal, dir * 1f + Vector3.up * 0.6f, 6f);
                    else if (_fixed && _wear >= 6f) Knock((dir + Vector3.up * 0.2f).normalized * 60f, transform.position + Vector3.up * 1.5f, true);
                    break;
                case Kind.ShedPost:
                case Kind.Hoop:
                    // The hoop needs nine wear to fall and a shed post six.
                    if (_fixed && _wear >= (kind == Kind.Hoop ? 9f : 6f))
                        Knock((dir + Vector3.up * 0.2f).normalized * 50f,
                            transform.position + Vector3.up * 0.8f, true);
                    break;
                case Kind.WorkLight:
                    // the lamp shatters once and gives the light a small push
                    if (!_gone.Contains("Lamp") && Near(at, "Lamp", 0.3f))
                    {
                        _gone.Add("Lamp");
                        // Near above is only true when the lamp's renderer exists, so this lookup
                        // is not null here.
                        Renderer r = Piece("Lamp").GetComponent<Renderer>();
                        SwingGlassShards.Break(r.bounds, at, dir, 0.25f);
                        SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, 1f);
                        // The small push is hard, so it also unbolts the light and reports it.
                        Knock(dir * 1.5f, at, true);
                    }
                    break;
                case Kind.Board:
                    break;
            }
        }

        /// <summary>A blast has no point of contact: each part it could have hit is shot at
        /// from the blast point.</summary>
        private void BlastedFurniture(Vector3 from, float force)
        {
            switch (kind)
            {
                case Kind.CafeTable: ShotAt("Top", from, force); break;
                case Kind.CafeChair: case Kind.Bench: ShotAt("Back", from, force); break;
                case Kind.Umbrella: ShotAt("Canopy", from, force); break;
                case Kind.Planter: ShotAt("Hedge", from, force); break;
                case Kind.Bike: ShotAt("Saddle", from, force); break;
                case Kind.Sign: ShotAt("Panel", from, force); ShotAt(null, from, force); break;
                case Kind.ShedPost: case Kind.Hoop: ShotAt(null, from, force); break;
                case Kind.WorkLight: ShotAt("Lamp", from, force); break;
                case Kind.Board: break;
            }
        }

        /// <summary>Gives one part some of its wear, and says whether it has had enough.</summary>
        private bool Wears(string name, Vector3 at, float force, float reach, float need)
        {
            if (_gone.Contains(name) || !Near(at, name, reach)) return false;
            // A part with no wear yet starts from zero.
            float w; _partWear.TryGetValue(name, out w);
            w += force; _partWear[name] = w;
            return w >= need;
        }

        /// <summary>Like <see cref="Drop"/>, but switches off every renderer and collider under the part.</summary>
        private void DropAll(string name, SwingBreakable.Stuff stuff, Vector3 velocity, float kg)
        {
            Transform t = Piece(name);
            // The gone check is here as well as in the callers because BlastedFurniture reaches
            // this through Shot.
            if (t == null || _gone.Contains(name)) return;
            _gone.Add(name);
            SwingBreakable.DropClone(t, stuff, velocity + body.linearVelocity,
                Random.insideUnitSphere * 4f, kg, false);
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (Collider c in t.GetComponentsInChildren<Collider>()) c.enabled = false;
        }

        // ---------------- the roof ----------------
        //
        // Roof fixtures are machinery: what a kind weighs and how hard it has to be hit
        // before it comes loose is set in RoofConfigure.

        /// <summary>The roof spot this fixture was placed at.</summary>
        public int roofSpot = -1;
        /// <summary>Whether a loose roof prop has come down to the street and now counts as a street prop.</summary>
        private bool _roofStreet;
        private readonly HashSet<string> _gone = new HashSet<string>();
        private readonly Dictionary<string, float> _partWear = new Dictionary<string, float>();
        /// <summary>How hard a shove has to be (in velocity change) before the bolts let go of the roof at all.</summary>
        private float _unbolt = 1f;

        // World units per size unit of the roof layout.
        private const float RU = 6.76f;
        // The geometry as configured.
        private Vector4 _size;
        private float _standKg;
        private float _dryKg;
        private float _waterKg;

        // How long the gush of a burst tank lasts.
        private const float Gushed = 2.6f;

        /// <summary>How full the tank is, from 0 to 1.</summary>
        private float _water;
        private bool _burst;
        private int _legsGone;
        /// <summary>Holes in the tank's staves, in its local space.</summary>
        private List<Vector3> _holes;
        private float _gush;
        private float _gushLevel;
        private bool _opened;
        private bool _popped;

        /// <summary>Sets up a roof fixture of the given kind and size: mass, reach and how hard it is bolted.</summary>
        public void RoofConfigure(Kind k, Vector4 size)
        {
            _size = size;
            float mass, reach;
            switch (k)
            {
                case Kind.WaterTank:
                {
                    float tankR = size.x / RU, legs = size.y / RU, tankH = size.z / RU;
                    // Water weighs 1000 kg per cubic metre: a tank 1 m in radius and 2 m tall
                    // holds about 6283 kg.
                    _waterKg = Mathf.PI * tankR * tankR * tankH * 1000f;
                    _standKg = 0.504184f * legs * 620f + 1.5f * tankR * (1.5f * tankR) * 0.23668638f * 620f;
                    _dryKg = _standKg + 2f * Mathf.PI * tankR * tankH * 0.07f * 620f + Mathf.PI * tankR * tankR * 25f;
                    // Tanks start nine tenths full, so the starting mass counts 90% of the water
                    // weight.
                    _water = 0.9f;
                    mass = _dryKg + _waterKg * _water;
                    reach = tankR * 1.1f;
                    // The tank's unbolt is a velocity change, so a loaded tank needs an impulse of
                    // 1.5 × its full mass.
                    _unbolt = 1.5f;
                    burnable = Piece("Stand");
                    burnStuff = SwingBreakable.Stuff.Wood;
                    break;
                }
                case Kind.AcUnit:
                {
                    float w = size.x / RU, h = size.y / RU;
                    // An air-con unit never weighs less than 400 kg.
                    mass = Mathf.Max(400f, w * w * h * 70f);
                    reach = w * 0.7f;
                    _unbolt = 1.2f;
                    break;
                }
                case Kind.Duct:
                {
                    float len = size.x / RU, h = size.y / RU;
                    mass = len * 18f + 3f * h * 6f + 14f;
                    reach = len * 0.5f;
                    _unbolt = 2f;
                    break;
                }
                case Kind.Vent:
                {
                    float r = size.x / RU, h = size.y / RU;
                    mass = Mathf.Max(8f, 2f * Mathf.PI * r * h * 12f);
                    reach = r;
                    _unbolt = 1f;
                    break;
                }
                case Kind.Hatch:
                    mass = 40f;
                    reach = 0.9f;
                    _unbolt = 2.5f;
                    break;
                case Kind.Aerial:
                    mass = Mathf.Max(30f, size.x / RU * 9f);
                    reach = 0.3f;
                    _unbolt = 0.6f;
                    break;
                default:
                    mass = 50f;
                    reach = 1f;
                    _unbolt = 0.6f;
                    break;
            }
            // Every roof fixture starts bolted; _unbolt decides when it lets go.
            Configure(k, mass, reach, true);
            // The roof gear is added after Configure because it needs the body Configure creates.
            gameObject.AddComponent<SwingRoofGear>().prop = this;
        }

        /// <summary>
        /// Decides what a knock does to a roof fixture. Returns whether the knock should go on
        /// to push the body; a bolted one only comes loose past <see cref="_unbolt"/>.
        /// </summary>
        private bool RoofKnock(Vector3 impulse, Vector3 at, bool hard)
        {
            // A loose fixture takes every knock; soft ones included.
            if (!_fixed) { roofTouched = true; return true; }
            if (!hard || body == null) return false;
            float strength = impulse.magnitude;
            // The unbolt check is velocity change, impulse over mass, with mass floored at 1 so a
            // tiny body cannot divide toward infinity.
            float dv = strength / Mathf.Max(1f, body.mass);
            if (dv < _unbolt) return false;
            roofTouched = true;
            Vector3 dir = impulse / Mathf.Max(0.0001f, strength);
            switch (kind)
            {
                case Kind.Hatch:
                    Pop(dir * Mathf.Min(dv, 8f));
                    // A popped hatch or a torn-off duct run takes the whole knock; the base stays
                    // bolted.
                    return false;
                case Kind.Duct:
                    if (!_gone.Contains("Run"))
                    {
                        RunOff(dir * Mathf.Min(dv, 10f));
                        return false;
                    }
                    // A duct whose run is already gone falls through and comes loose as a whole.
                    break;
                case Kind.AcUnit:
                    // The fan only flies off a knock past four metres per second, whatever unbolts
                    // the unit.
                    if (dv > 4f && !_gone.Contains("Fan")) FanOff(Vector3.up * 3f + dir * 2f);
                    break;
                case Kind.WaterTank:
                    if (!_burst && dv > 3f) Burst(dir);
                    break;
            }
            Loosen();
            return true;
        }

        /// <summary>Lets a roof fixture go: dynamic, interpolated, and no longer stuck in what it stood in.</summary>
        private void Loosen()
        {
            // It runs once: after the first call the body is dynamic and no longer fixed.
            if (body == null || !_fixed && !body.isKinematic) return;
            _fixed = false;
            roofTouched = true;
            body.isKinematic = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // A loose fixture can fall off a roof at speed, so it gets interpolation and
            // speculative continuous collision the bolted one did not have.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // A fixture built overlapping the roof or its own neighbours would be thrown out by
            // depenetration the moment it went dynamic.
            IgnoreWhatItStandsIn();
            body.WakeUp();
        }

        /// <summary>Ignores collisions with every static or kinematic collider its boxes overlap now.</summary>
        private void IgnoreWhatItStandsIn()
        {
            Collider[] own = GetComponentsInChildren<Collider>();
            foreach (Collider col in own)
            {
                BoxCollider box = col as BoxCollider;
                if (box == null || !box.enabled) continue;
                Transform t = box.transform;
                // Each box is shrunk by 2 cm so colliders merely touching it are not ignored.
                Vector3 half = Vector3.Scale(box.size, t.lossyScale) * 0.5f - Vector3.one * 0.02f;
                if (half.x <= 0f || half.y <= 0f || half.z <= 0f) continue;
                // The shared buffer keeps at most 24 overlaps per box; any more are left
                // colliding.
                int n = Physics.OverlapBoxNonAlloc(t.TransformPoint(box.center), half, _over, t.rotation, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider other = _over[i];
                    if (other == null || other.transform.IsChildOf(transform)) continue;
                    Rigidbody rb = other.attachedRigidbody;
                    // Only static and kinematic colliders are ignored, so loose bodies around it
                    // still hit it.
                    if (rb != null && !rb.isKinematic) continue;
                    foreach (Collider c in own)
                        if (c != null) Physics.IgnoreCollision(c, other, true);
                }
            }
        }

        private void RoofShot(Vector3 at, Vector3 dir, float force)
        {
            roofTouched = true;
            switch (kind)
            {
                case Kind.WaterTank:
                    TankShot(at, dir, force);
                    break;
                case Kind.AcUnit:
                    UnitShot(at, dir, force);
                    break;
                case Kind.Duct:
                    if (!_gone.Contains("Elbow") && Near(at, "Elbow", 0.25f))
                    {
                        // The elbow has its own wear: two points near it bring it down.
                        if (Wear("Elbow", force) >= 2f)
                            Drop("Elbow", SwingBreakable.Stuff.Metal, dir * 1.2f + Vector3.up, 14f);
                    }
                    else if (!_gone.Contains("Run") && Near(at, "Run", 0.25f) && Wear("Run", force) >= 5f)
                        RunOff(dir + Vector3.down * 0.2f);
                    break;
                case Kind.Vent:
                    if (!_gone.Contains("Cowl") && Piece("Cowl") != null && (Near(at, "Cowl", 0.25f) || _wear >= 2f))
                        Drop("Cowl", SwingBreakable.Stuff.Metal, dir * 1.5f + Vector3.up * 3f, 4f);
                    // A vent snaps at three and a half wear, pushed over at 80% of its height.
                    if (_fixed && _wear >= 3.5f) Snap(dir, _size.y / RU * 0.8f);
                    break;
                case Kind.Hatch:
                    // One heavy shot of force 3 or more pops a hatch alone.
                    if (_wear >= 2.5f || force >= 3f) Pop(dir * 2f);
                    break;
                case Kind.Aerial:
                    if (_fixed && _wear >= 4f) Snap(dir, _size.x / RU * 0.75f);
                    break;
                case Kind.Dish:
                    if (_fixed && (_wear >= 4f || _wear >= 3f && Near(at, "Dish", 0.2f)))
                        Snap(dir, 2.0710058f);
                    break;
            }
        }

        /// <summary>Adds wear to one part and returns its total.</summary>
        private float Wear(string part, float force)
        {
            float w; _partWear.TryGetValue(part, out w);
            w += force; _partWear[part] = w;
            return w;
        }

        /// <summary>Snaps a fixture off its mount, pushing it over at <paramref name="height"/>.</summary>
        private void Snap(Vector3 dir, float height)
        {
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : transform.forward;
            SwingSfx.CarCrunch(transform.position + Vector3.up * 0.3f, 0.3f);
            // The impulse scales with mass and is at least 2.5 times it, and twice _unbolt, so the
            // knock always clears the unbolt threshold in RoofKnock.
            Knock((flat + Vector3.up * 0.15f).normalized * body.mass * Mathf.Max(2.5f, _unbolt * 2f),
                transform.TransformPoint(0f, height, 0f), true);
        }

        // ------------ a water tank on a wooden stand ------------

        private float TankR { get { return _size.x / RU; } }
        private float TankLegs { get { return _size.y / RU; } }
        private float TankH { get { return _size.z / RU; } }
        /// <summary>
        /// The tank sits on top of the legs, 1.6 layout units higher; with legs of 10.24 that is
        /// 1.75 m.
        /// </summary>
        private float TankY0 { get { return (_size.y + 1.6f) / RU; } }

        private void TankShot(Vector3 at, Vector3 dir, float force)
        {
            Vector3 lp = transform.InverseTransformPoint(at);
            // A shot into the tank wears it until it bursts; below the water line it makes a hole.
            if (!_burst && lp.y >= TankY0 - 0.05f && Near(at, "Tank", 0.3f))
            {
                float w = Wear("Tank", force);
                // Seven wear bursts it, or four if this shot is heavy (2.5 or more).
                if (w >= 7f || force >= 2.5f && w >= 4f) Burst(dir);
                else if (lp.y < TankY0 + TankH * _water) Hole(lp);
                return;
            }
            // Hits more than 30 cm under the tank floor wear the stand; at six a leg goes and the
            // wear starts over.
            if (lp.y < TankY0 - 0.3f && Wear("Stand", force) >= 6f)
            {
                _partWear["Stand"] = 0f;
                // The leg index is the quadrant of the hit: bit 0 for +x, bit 1 for +z, matching
                // the foot positions in LegOff.
                LegOff((lp.x >= 0f ? 1 : 0) | (lp.z >= 0f ? 2 : 0), dir, true);
            }
        }

        /// <summary>Punches a hole into the stave nearest a local point; up to twelve.</summary>
        private void Hole(Vector3 lp)
        {
            if (_holes == null) _holes = new List<Vector3>(8);
            // At most twelve holes; later shots still wear the tank but make no new hole.
            if (_holes.Count >= 12) return;
            Vector3 flat = new Vector3(lp.x, 0f, lp.z);
            // A hit on the tank's axis has no side to hole, so it is dropped.
            if (flat.sqrMagnitude < 0.0001f) return;
            // The hole is put at the stave's flat face, cos 18° inside the radius, the same inset
            // as the staves in Burst.
            _holes.Add(flat.normalized * TankR * Mathf.Cos(0.31415927f) + Vector3.up * lp.y);
            SwingSfx.BulletImpact(transform.TransformPoint(lp), SwingSfx.Surface.Water, 0.6f);
            Wet();
        }

        /// <summary>A hole on the side facing a blast, somewhere below the water line.</summary>
        private void BlastHole(Vector3 from)
        {
            Vector3 lp = transform.InverseTransformPoint(from);
            lp.y = 0f;
            // With no side to face the hole goes at a random angle; otherwise it is within 0.7
            // rad, about 40°, of the blast's side.
            float angle = (lp.sqrMagnitude > 0.0001f ? Mathf.Atan2(lp.x, lp.z) : Random.value * Mathf.PI * 2f)
                + Random.Range(-0.7f, 0.7f);
            // The height is kept between 5% and 95% of the water so every blast hole leaks.
            float y = TankY0 + Random.Range(0.05f, 0.95f) * TankH * _water;
            Hole(new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * TankR + Vector3.up * y);
        }

        /// <summary>Wakes the roof gear that runs the water.</summary>
        private SwingRoofGear Wet()
        {
            SwingRoofGear gear = GetComponent<SwingRoofGear>();
            if (gear != null) gear.enabled = true;
            return gear;
        }

        /// <summary>
        /// Bursts the tank: ten staves fly off with their hoops, the cap drops, the water
        /// gushes out and damps any fire nearby. The stand stays.
        /// </summary>
        private void Burst(Vector3 dir)
        {
            if (_burst || kind != Kind.WaterTank) return;
            _burst = true;
            roofTouched = true;
            // The level is read before the water is emptied, so the staves and damping below scale
            // with how full it was.
            float r = TankR, h = TankH, y0 = TankY0, level = _water;
            Material staveMat = MaterialOf("Tank");
            Material bandMat = MaterialOf("Bands");
            // Ten staves each span 36°, so the half angle is 18° in radians.
            float halfAngle = 0.31415927f;
            float width = 2f * r * Mathf.Sin(halfAngle);
            float inset = r * Mathf.Cos(halfAngle);
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            for (int s = 0; s < 10; s++)
            {
                // Staves are set at half steps, so the first is centred 18° off the local z axis.
                float angle = (s + 0.5f) / 10f * Mathf.PI * 2f;
                Vector3 n = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 pos = transform.TransformPoint(n * inset + Vector3.up * (y0 + h * 0.5f));
                Quaternion rot = transform.rotation * Quaternion.LookRotation(n);
                // A fuller tank throws its staves harder: an empty one at 0.4 times speed, a 90%
                // full one at 1.3.
                Vector3 v = transform.TransformDirection(n) * Random.Range(1.5f, 4.5f) * (0.4f + level)
                    + flat * 0.8f + Vector3.up * Random.Range(0.2f, 1.4f);
                Rigidbody stave = SwingBreakable.DropPiece("Tank stave", pos, rot, new Vector3(width, h, 0.07f), staveMat,
                    SwingBreakable.Stuff.Wood, v, Random.insideUnitSphere * 1.5f, 1f);
                // Without a band material the staves fly off bare.
                if (stave == null || bandMat == null) continue;
                for (int b = 0; b < 2; b++)
                {
                    GameObject hoop = new GameObject("Hoop", typeof(MeshFilter), typeof(MeshRenderer));
                    hoop.transform.SetParent(stave.transform, false);
                    hoop.transform.SetPositionAndRotation(
                        pos + rot * new Vector3(0f, h * ((b == 0 ? 0.3f : 0.7f) - 0.5f) + 0.10355029f, 0.045f), rot);
                    hoop.transform.localScale = new Vector3(width * 1.02f, 0.20710059f, 0.02f);
                    hoop.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                    MeshRenderer mr = hoop.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = bandMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            Hide("Tank");
            Hide("Bands");
            Drop("Cap", SwingBreakable.Stuff.Wood, flat * 0.4f + Vector3.down * 0.5f, Mathf.PI * r * r * 25f);
            _gush = Gushed;
            _gushLevel = level;
            _water = 0f;
            if (_holes != null) _holes.Clear();
            // A burst tank weighs only its stand from now on.
            body.mass = _standKg;
            Wet();
            Vector3 at = transform.TransformPoint(0f, y0, 0f);
            SwingSfx.Sea("splash", at, 1.6f, 30f);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Wood, 1.3f);
            // Only a tank with more than 5% water puts fires out, up to 3 m past its radius.
            if (level > 0.05f) SwingFire.Damp(transform.position + Vector3.up * 0.5f, r + 3f, 40f * level);
        }

        /// <summary>Switches a part's own renderers and colliders off.</summary>
        private void Hide(string name)
        {
            Transform t = Piece(name);
            if (t == null) return;
            _gone.Add(name);
            foreach (Renderer r in t.GetComponents<Renderer>()) r.enabled = false;
            foreach (Collider c in t.GetComponents<Collider>()) c.enabled = false;
        }

        /// <summary>
        /// Knocks leg <paramref name="i"/> out of the stand: the stand's mesh is rebuilt without
        /// it, its box goes off, a loose leg drops, and the tank comes loose (and tips, if asked).
        /// </summary>
        private void LegOff(int i, Vector3 dir, bool tip)
        {
            // Each leg is a bit in _legsGone, so losing the same leg twice does nothing.
            if ((_legsGone & 1 << i) != 0) return;
            Transform stand = Piece("Stand");
            // The mesh is rebuilt from the untouched original each time, so legs lost earlier drop
            // out together with this one.
            Mesh original = SwingRooftops.OriginalPart(roofSpot, "Stand");
            if (stand == null || original == null) return;
            _legsGone |= 1 << i;
            roofTouched = true;

            Vector3[] verts = original.vertices;
            int[] tris = original.triangles;
            List<Vector3> keptVerts = new List<Vector3>(verts.Length);
            List<int> keptTris = new List<int>(tris.Length);
            int[] remap = new int[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                // The first four groups of 24 vertices are the four legs; anything past them is
                // always kept.
                int leg = v / 24;
                if (leg < 4 && (_legsGone & 1 << leg) != 0) remap[v] = -1;
                else
                {
                    remap[v] = keptVerts.Count;
                    keptVerts.Add(verts[v]);
                }
            }
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                // Any triangle touching a dropped vertex is dropped whole.
                if (remap[tris[t]] < 0 || remap[tris[t + 1]] < 0 || remap[tris[t + 2]] < 0) continue;
                keptTris.Add(remap[tris[t]]);
                keptTris.Add(remap[tris[t + 1]]);
                keptTris.Add(remap[tris[t + 2]]);
            }
            Mesh mesh = new Mesh { name = "RoofGear Stand (short of a leg)" };
            mesh.SetVertices(keptVerts);
            mesh.SetTriangles(keptTris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The new mesh is handed to SwingRooftops, which owns meshes made at runtime.
            SwingRooftops.Made(mesh);
            stand.GetComponent<MeshFilter>().sharedMesh = mesh;
            BoxCollider[] boxes = stand.GetComponents<BoxCollider>();
            // Box i is the collider of leg i; a stand with fewer boxes keeps its colliders.
            if (i < boxes.Length) boxes[i].enabled = false;

            float r = TankR, legs = TankLegs;
            // Feet stand at 62% of the tank radius out on each axis, on the quadrant that chose i.
            Vector3 foot = new Vector3((i & 1) == 0 ? -r * 0.62f : r * 0.62f, 0f, (i & 2) == 0 ? -r * 0.62f : r * 0.62f);
            Vector3 legMid = transform.TransformPoint(foot + Vector3.up * legs * 0.5f);
            SwingBreakable.DropPiece("Tank leg", legMid, transform.rotation, new Vector3(0.35502958f, legs, 0.35502958f),
                MaterialOf("Stand"), SwingBreakable.Stuff.Wood, new Vector3(dir.x, 0f, dir.z) * 1.5f + Vector3.up * 0.3f,
                Random.insideUnitSphere * 2f, 1f);
            SwingSfx.BulletImpact(legMid, SwingSfx.Surface.Wood, 1.2f);
            // Losing any leg frees the whole tank.
            Loosen();
            if (tip)
                body.AddForceAtPosition(transform.TransformDirection(foot.normalized) * body.mass * 0.8f,
                    transform.TransformPoint(0f, TankY0 + TankH, 0f), ForceMode.Impulse);
        }

        // ------------ an air-con unit: a fan on top, four side panels ------------

        private float UnitW { get { return _size.x / RU; } }
        private float UnitH { get { return _size.y / RU; } }

        private void UnitShot(Vector3 at, Vector3 dir, float force)
        {
            Vector3 lp = transform.InverseTransformPoint(at);
            // Hits in the top 30 cm or near the fan go to the fan, which goes at 1.6 wear.
            if (!_gone.Contains("Fan") && (lp.y > UnitH - 0.3f || Near(at, "Fan", 0.3f)))
            {
                if (Wear("Fan", force) >= 1.6f)
                    FanOff(Vector3.up * Random.Range(2.5f, 4.5f) + dir * 1.2f);
                return;
            }
            int face = Face(lp);
            // Each side panel keeps its own wear under its face name and goes at 2.5.
            if (Wear("Panel" + face, force) >= 2.5f) PanelOff(face, dir);
        }

        /// <summary>Which side a local point is on: 0 +X, 1 -X, 2 +Z, 3 -Z.</summary>
        private static int Face(Vector3 lp)
        {
            // Ties between x and z go to the x faces.
            if (Mathf.Abs(lp.x) >= Mathf.Abs(lp.z)) return lp.x >= 0f ? 0 : 1;
            return lp.z >= 0f ? 2 : 3;
        }

        private void FanOff(Vector3 v)
        {
            if (_gone.Contains("Fan")) return;
            Drop("Fan", SwingBreakable.Stuff.Metal, v, 22f);
            SwingSfx.BulletImpact(transform.TransformPoint(0f, UnitH, 0f), SwingSfx.Surface.SheetMetal, 1f);
        }

        private void PanelOff(int face, Vector3 dir)
        {
            string name = "Panel" + face;
            if (_gone.Contains(name)) return;
            // The casing is one mesh, so it is swapped for separate panels before the first one
            // comes off.
            if (!_opened) OpenCasing();
            Vector3 side;
            switch (face)
            {
                case 0: side = Vector3.right; break;
                case 1: side = Vector3.left; break;
                case 2: side = Vector3.forward; break;
                default: side = Vector3.back; break;
            }
            Vector3 outward = transform.TransformDirection(side);
            Drop(name, SwingBreakable.Stuff.Metal, outward * 1.6f + dir * 0.8f + Vector3.up * 0.8f, 28f);
            SwingSfx.BulletImpact(transform.TransformPoint(outward * UnitW * 0.5f + Vector3.up * UnitH * 0.5f),
                SwingSfx.Surface.SheetMetal, 1f);
        }

        /// <summary>Swaps the single casing for a core, a top and four separate side panels.</summary>
        private void OpenCasing()
        {
            _opened = true;
            Transform casing = Piece("Casing");
            Renderer r = casing != null ? casing.GetComponent<Renderer>() : null;
            // A unit with no casing renderer is still marked opened, so the swap is never tried
            // again.
            if (r == null) return;
            Material mat = r.sharedMaterial;
            Transform anchor = r.probeAnchor;
            r.enabled = false;
            float w = UnitW, h = UnitH, skin = 0.035f, top = 0.05f, side = h - top;
            // The core is set 12 cm in from each side, so it shows behind a missing panel.
            Cube("Core", SwingRooftops.GrateMat, new Vector3(w - 0.24f, h - 0.12f, w - 0.24f), new Vector3(0f, (h - 0.12f) * 0.5f, 0f), anchor);
            Cube("Top", mat, new Vector3(w, top, w), new Vector3(0f, h - top * 0.5f, 0f), anchor);
            Cube("Panel0", mat, new Vector3(skin, side, w), new Vector3((w - skin) * 0.5f, side * 0.5f, 0f), anchor);
            Cube("Panel1", mat, new Vector3(skin, side, w), new Vector3(-(w - skin) * 0.5f, side * 0.5f, 0f), anchor);
            // The z panels are shorter by two skins so they fit between the x panels.
            Cube("Panel2", mat, new Vector3(w - 2f * skin, side, skin), new Vector3(0f, side * 0.5f, (w - skin) * 0.5f), anchor);
            Cube("Panel3", mat, new Vector3(w - 2f * skin, side, skin), new Vector3(0f, side * 0.5f, -(w - skin) * 0.5f), anchor);
        }

        private Transform Cube(string name, Material m, Vector3 size, Vector3 local, Transform anchor, bool collide = false)
        {
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            // New cubes share the light probe anchor of what they replace so they are lit the
            // same.
            mr.probeAnchor = anchor;
            if (collide) go.AddComponent<BoxCollider>();
            return go.transform;
        }

        // ------------ a duct: the run and its elbow ------------

        private void RunOff(Vector3 v)
        {
            if (_gone.Contains("Run")) return;
            roofTouched = true;
            // The elbow hangs off the run, so it goes first if it is still there.
            if (!_gone.Contains("Elbow")) Drop("Elbow", SwingBreakable.Stuff.Metal, v + Vector3.up * 0.5f, 14f);
            Drop("Run", SwingBreakable.Stuff.Metal, v, Mathf.Max(20f, _size.x / RU * 18f));
            // Without the run only the duct's small base weight is left, at least 6 kg.
            body.mass = Mathf.Max(6f, 3f * _size.y / RU * 6f);
            SwingSfx.DebrisMetal(transform.position + Vector3.up, 0.7f);
        }

        // ------------ a hatch: the lid pops, a curb and a well stay ------------

        private void Pop(Vector3 v)
        {
            if (_popped) return;
            _popped = true;
            roofTouched = true;
            Transform lid = Piece("Lid");
            Renderer r = lid != null ? lid.GetComponent<Renderer>() : null;
            // A hatch without a lid renderer is still marked popped, so it is never popped again.
            if (r == null) return;
            Material mat = r.sharedMaterial;
            Transform anchor = r.probeAnchor;
            Hide("Lid");
            float w = _size.x / RU, h = _size.y / RU, d = _size.z / RU;
            float curb = 0.06f, lidT = 0.05f, wall = h - lidT;
            Vector3 at = transform.TransformPoint(0f, h - lidT * 0.5f, 0f);
            SwingBreakable.DropPiece("Hatch lid", at, transform.rotation, new Vector3(w, lidT, d), mat, SwingBreakable.Stuff.Metal,
                v + Vector3.up * Random.Range(3.5f, 6f), Random.insideUnitSphere * 5f, 0.35f);
            // The curb walls collide, so things can fall into the well left behind.
            Cube("Curb", mat, new Vector3(curb, wall, d), new Vector3((w - curb) * 0.5f, wall * 0.5f, 0f), anchor, true);
            Cube("Curb", mat, new Vector3(curb, wall, d), new Vector3(-(w - curb) * 0.5f, wall * 0.5f, 0f), anchor, true);
            Cube("Curb", mat, new Vector3(w - 2f * curb, wall, curb), new Vector3(0f, wall * 0.5f, (d - curb) * 0.5f), anchor, true);
            Cube("Curb", mat, new Vector3(w - 2f * curb, wall, curb), new Vector3(0f, wall * 0.5f, -(d - curb) * 0.5f), anchor, true);
            Cube("Well", SwingRooftops.WellMat, new Vector3(w - 2f * curb, 0.01f, d - 2f * curb), new Vector3(0f, 0.03f, 0f), anchor);
            SwingSfx.DebrisMetal(at, 0.8f);
        }

        /// <summary>A blast at a roof fixture: parts come off by nearness, and a bolted one is knocked.</summary>
        private void RoofBlasted(Vector3 from, float k)
        {
            if (k <= 0f || body == null) return;
            roofTouched = true;
            Vector3 centre = body.worldCenterOfMass;
            Vector3 away = centre - from;
            Vector3 dir = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.up;
            if (SwingBreakable.Destruction)
            {
                switch (kind)
                {
                    case Kind.WaterTank:
                        if (_burst) break;
                        // Past 0.3 nearness a tank bursts; weaker blasts punch 1 hole, plus one
                        // per tenth of nearness, so k = 0.25 gives 3.
                        if (k >= 0.3f) Burst(dir);
                        else
                            for (int n = 1 + Mathf.FloorToInt(k * 10f); n > 0; n--) BlastHole(from);
                        break;
                    case Kind.AcUnit:
                        if (k >= 0.15f) FanOff(Vector3.up * (3f + 5f * k) + dir * 2f);
                        // From 0.35 the panel facing the blast goes; from 0.6 every panel goes.
                        if (k >= 0.35f) PanelOff(Face(transform.InverseTransformPoint(from)), dir);
                        if (k >= 0.6f)
                            for (int f = 0; f < 4; f++) PanelOff(f, dir);
                        break;
                    case Kind.Duct:
                        if (k >= 0.2f && !_gone.Contains("Elbow"))
                            Drop("Elbow", SwingBreakable.Stuff.Metal, dir * 3f + Vector3.up * 2f, 14f);
                        if (k >= 0.4f) RunOff(dir * (2f + 6f * k) + Vector3.up * 2f);
                        break;
                    case Kind.Vent:
                        if (k >= 0.1f && Piece("Cowl") != null && !_gone.Contains("Cowl"))
                            Drop("Cowl", SwingBreakable.Stuff.Metal, dir * 3f + Vector3.up * 4f, 4f);
                        break;
                    case Kind.Hatch:
                        if (k >= 0.2f) Pop(dir * (2f + 6f * k));
                        break;
                }
            }
            if (_fixed)
            {
                float mass = body.mass;
                // The push is 40 times mass for light fixtures and 900 × √mass for heavy ones;
                // they cross at about 506 kg. A 100 kg vent at k = 1 gets 4000.
                float push = Mathf.Min(900f * Mathf.Sqrt(mass), 40f * mass) * k;
                Knock((dir + Vector3.up * 0.4f).normalized * push,
                    centre + Vector3.up * (centre.y - transform.position.y) * 0.5f, true);
            }
        }

        // ------------ web lines ------------

        /// <summary>Whether a web line can pull this one: a roof prop of at most four tonnes.</summary>
        public bool Webbable
        {
            get { return onRoof && body != null && body.mass <= 4000f; }
        }

        private float WebShare
        {
            // A web pulls at most 1.2 times a velocity; above 1250 kg the share shrinks, to 0.375
            // at four tonnes.
            get { return Mathf.Min(1.2f, 1500f / Mathf.Max(1f, body.mass)); }
        }

        public void WebTug(Vector3 v, Vector3 at)
        {
            if (body == null) return;
            roofTouched = true;
            // Multiplying by mass makes the knock a velocity change, so the unbolt check in
            // RoofKnock compares the share itself.
            Knock(v * WebShare * body.mass, at, true);
        }

        public void WebLift(float dy)
        {
            if (body == null || body.isKinematic) return;
            body.AddForce(Vector3.up * dy * WebShare, ForceMode.VelocityChange);
        }

        /// <summary>Caps the body's horizontal speed at <paramref name="max"/>.</summary>
        public void WebCap(float max)
        {
            if (body == null || body.isKinematic) return;
            Vector3 v = body.linearVelocity;
            // Only the horizontal part is capped, so falling speed is left alone.
            float flat = Mathf.Sqrt(v.x * v.x + v.z * v.z);
            if (flat > max)
            {
                float s = max / flat;
                body.linearVelocity = new Vector3(v.x * s, v.y, v.z * s);
            }
        }

        // ------------ fire ------------

        public void Alight()
        {
            if (onRoof) roofTouched = true;
        }

        /// <summary>A water tank whose wooden stand has burnt out loses all four legs.</summary>
        public void BurntOut()
        {
            if (!onRoof || kind != Kind.WaterTank) return;
            roofTouched = true;
            // Random directions are used because no hit gave a direction, and no tipping is added.
            for (int i = 0; i < 4; i++) LegOff(i, Random.insideUnitSphere, false);
        }

        /// <summary>
        /// Runs the tank's water for one step: the gush of a burst, and a jet out of every
        /// hole below the water line. Returns whether any water is flowing.
        /// </summary>
        internal bool RoofWaterStep(float dt)
        {
            if (kind != Kind.WaterTank) return false;
            bool flowing = false;
            float T = TankR, Y = TankH, Y0 = TankY0;
            if (_gush > 0f)
            {
                _gush -= dt;
                // The gush fades out over Gushed seconds, from the level the tank had when it
                // burst.
                SwingRoofWater.Flood(transform, T, Y0, _gushLevel * Y, dt, Mathf.Clamp01(_gush / Gushed));
                flowing = true;
            }
            if (!_burst && _holes != null && _water > 0f)
            {
                // A hole above the water taps nothing.
                float level = Y0 + Y * _water;
                float spilled = 0f;
                for (int i = 0; i < _holes.Count; i++)
                {
                    Vector3 h = _holes[i];
                    float head = level - h.y;
                    // Under 2 cm of head a hole only drips, and is skipped.
                    if (head <= 0.02f) continue;
                    flowing = true;
                    // Outflow grows with the square root of the head: a hole at the bottom of a
                    // full tank drains 1.2% of the tank a second.
                    spilled += 0.012f * Mathf.Sqrt(head / Y);
                    Vector3 tan = new Vector3(h.x, 0f, h.z).normalized;
                    SwingRoofWater.Jet(transform.TransformPoint(h + tan * 0.03f),
                        transform.TransformDirection(tan), Mathf.Min(9f, Mathf.Sqrt(19.62f * head)), dt);
                }
                _water = Mathf.Max(0f, _water - spilled * dt);
                // Mass follows the water so the tank gets lighter as it drains.
                body.mass = _dryKg + _waterKg * _water;
            }
            return flowing;
        }

        /// <summary>
        /// A loose roof fixture hit something: a full enough tank bursts on a hard landing,
        /// an air-con unit loses its fan and a panel on a very hard one.
        /// </summary>
        internal void RoofStruck(Collision c)
        {
            if (body == null || body.isKinematic) return;
            float v = c.relativeVelocity.magnitude;
            // Slow contacts and repeats within a quarter second are ignored so one landing counts
            // once.
            if (v < 3f || Time.time - _struckAt < 0.25f) return;
            _struckAt = Time.time;
            Vector3 p = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            // Strength goes from 0 at 3 m/s to 1 at 15 m/s.
            float k = Mathf.Clamp01((v - 3f) / 12f);
            if (kind == Kind.WaterTank)
            {
                SwingSfx.BulletImpact(p, SwingSfx.Surface.Wood, 0.6f + k);
                // A tank bursts on any landing faster than 5 m/s, unless nearly empty.
                if (!_burst && _water > 0.05f && v > 5f)
                    Burst(body.linearVelocity.sqrMagnitude > 0.01f ? body.linearVelocity.normalized : Vector3.down);
                return;
            }
            SwingSfx.DebrisMetal(p, k);
            if (kind == Kind.AcUnit && v > 10f)
            {
                FanOff(Vector3.up * 2f);
                PanelOff(Face(transform.InverseTransformPoint(p)), -c.relativeVelocity.normalized);
            }
        }

        /// <summary>Moves a loose roof prop that has come down near street level over to the street props.</summary>
        internal void RoofTick()
        {
            if (_roofStreet || _fixed || body == null) return;
            Vector3 p = transform.position;
            // The street height is looked up in layout units, so the position is scaled up and the
            // answer scaled back.
            float street = SwingCityBoxes.StreetSurfaceHeightAt(p.x * RU, p.z * RU) / RU;
            // A prop within 4 m of the street counts as on the street.
            if (p.y > street + 4f) return;
            _roofStreet = true;
            Roofs.Remove(this);
            // From here a point shove walks it in All, not in Roofs.
            if (!All.Contains(this)) All.Add(this);
        }

        /// <summary>Whether the body is at rest: missing, kinematic or asleep.</summary>
        public bool RoofAtRest
        {
            get
            {
                return body == null || body.isKinematic || body.IsSleeping();
            }
        }

        /// <summary>Knocks aside whatever else is up there, the way the street does.</summary>
        private static void ShoveRoofs(Vector3 at, Vector3 dir, float radiusM, float power)
        {
            for (int i = Roofs.Count - 1; i >= 0; i--)
            {
                SwingStreetProp p = Roofs[i];
                if (p == null || p.body == null) continue;
                float d = (p.transform.position - at).magnitude;
                if (d > radiusM + p.radius) continue;
                float k = 1f - Mathf.Clamp01(d / (radiusM + p.radius));
                // The roof shove matches the street one, with 60 kg as the mass cap and unbolt
                // limit.
                float F = (3f + 9f * k) * power * Mathf.Pow(Mathf.Min(p.body.mass, 60f), 0.6f);
                p.Knock((dir + Vector3.up * 0.3f).normalized * F, at, power >= 1.25f && p.body.mass < 60f);
            }
        }

        /// <summary>
        /// The line shove for roof props: everything within reach of the segment starting at
        /// <paramref name="a"/> along unit direction <paramref name="d"/> for <paramref name="len"/>.
        /// </summary>
        private static void ShoveRoofsAlong(Vector3 a, Vector3 d, float len, float power)
        {
            for (int i = Roofs.Count - 1; i >= 0; i--)
            {
                SwingStreetProp p = Roofs[i];
                if (p == null || p.body == null) continue;
                Vector3 w = p.transform.position - a;
                float t = Mathf.Clamp(Vector3.Dot(w, d), 0f, len);
                if ((w - d * t).magnitude > p.radius + 0.5f) continue;
                // The roof line shove matches the street one: always hard, mass capped at 300.
                p.Knock((d + Vector3.up * 0.5f).normalized * (6f * power * Mathf.Pow(Mathf.Min(p.body.mass, 300f), 0.75f)), p.transform.position, true);
            }
        }
    }
}
