/*
 * Holds the per-plate and per-sliver records of a breakable wall, plus the small components that
 * live on the pieces and drops once they break loose. SwingBreakablePart passes its collisions to
 * its owner's Struck, and two drivers call static SwingBreakable methods every frame. SwingDebris
 * puts a fast body on continuous collision detection with hysteresis and plays a landing sound
 * chosen by material or by its Lands kind. It also flattens Drop pieces into a stain on static
 * ground and returns a sleeping body to cheap physics settings. SwingDrop stretches a falling drop
 * along its velocity, and SwingPoolSpread grows a pool to full size and then removes itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        /// <summary>
        /// Material of a piece; a plain SwingDebris picks its landing sound from it, and Soft and
        /// Foliage land silently.
        /// </summary>
        public enum Stuff { Wood, Soft, Metal, Stone, Appliance, Foliage, Screen, Flesh, Bone }

        // One plate of a wall.
        private sealed class Part
        {
            public Transform t;
            public Renderer r;
            public Collider col;
            public bool alive = true;
            public bool held;
            public Sliver[] slivers;
            public int sliversAlive;
            public readonly System.Collections.Generic.List<int> touching = new System.Collections.Generic.List<int>(4);
            public readonly System.Collections.Generic.List<float> bond = new System.Collections.Generic.List<float>(4);
            public int thin, cross, grain;
            public float wear;
            public bool dented;
            public bool bracketed;
            public Bounds wallSeam;
            public readonly System.Collections.Generic.List<Bounds> seam = new System.Collections.Generic.List<Bounds>(4);
            public bool door, hinged;
            public Vector3 hingeA, hingeB, doorOut;
            public int hingeOn = -1;
            public float swing;
        }
        private sealed class Sliver
        {
            public Transform t;
            public bool alive = true;
            public int strip;
            public float s0, s1;
            public float from, to;
            public readonly System.Collections.Generic.List<int> touching = new System.Collections.Generic.List<int>(4);
            public readonly System.Collections.Generic.List<float> bond = new System.Collections.Generic.List<float>(4);
        }

        private struct Bleeding {
            public Vector3 at, d, carry;
            public float force;
            public int n;
            public List<Collider> not;
            public SwingGoreBody from;
        }
    }
    public sealed class SwingBreakableStuff : MonoBehaviour
    {
        public SwingBreakable.Stuff stuff;
    }
    public sealed class SwingDebrisFloor : MonoBehaviour
    {
        private void Update() => SwingBreakable.SweepFallen();
    }
    public sealed class SwingGoreDriver : MonoBehaviour
    {
        private void Update() => SwingBreakable.Bleed(32);
    }
    public sealed class SwingBreakablePart : MonoBehaviour
    {
        public SwingBreakable owner;

        private void OnCollisionEnter(Collision c)
        {
            // A part with no owner ignores hits.
            if (owner != null) owner.Struck(c);
        }
    }

    public sealed class SwingLeaf : MonoBehaviour
    {
        private void Awake()
        {
            // A leaf becomes foliage debris, whose plain landing makes no sound; this component
            // then switches itself off.
            gameObject.AddComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Foliage;
            enabled = false;
        }
    }
    public sealed class SwingDebris : MonoBehaviour
    {
        // How a splinter reacts to the ground it lands on. Plain ones just stop.
        public enum Lands { Plain, CarPart, Panel, Wheel, Drop, Sound, Shadow, Tumble }
        public Lands lands;
        public SwingBreakable.Stuff stuff;

        private bool _landed;
        private int _bounces;

        private float _heardAt;
        private Rigidbody _rb;
        /// <summary>
        /// Entering fast mode takes more than 40 m/s and leaving it takes less than 20, so a body
        /// near one threshold does not flip every step.
        /// </summary>
        private const float FastIn = 40f, FastOut = 20f;   // m/s
        private bool _fast;
        private CollisionDetectionMode _ownMode;
        public float air;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
        }

        private void Start()
        {
            SwingReplay.Adopt(gameObject);
        }

        private void FixedUpdate()
        {
            if (_rb == null || _rb.isKinematic) return;
            float v2 = _rb.linearVelocity.sqrMagnitude;
            if (!_fast)
            {
                // Speeds are compared squared; 45 m/s gives 2025, which exceeds 1600.
                if (v2 <= FastIn * FastIn) return;
                _fast = true;
                // The mode from before the switch is kept so it can be restored on leaving fast
                // mode.
                _ownMode = _rb.collisionDetectionMode;
            }
            else if (v2 < FastOut * FastOut)
            {
                _fast = false;
                _rb.collisionDetectionMode = _ownMode;
                return;
            }
            // Only a Discrete body is upgraded, so a continuous mode already set, as by Shove,
            // stays.
            if (_rb.collisionDetectionMode == CollisionDetectionMode.Discrete)
                _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (air > 0f)
                _rb.AddForce(_rb.linearVelocity * (-Mathf.Sqrt(v2) * air), ForceMode.Acceleration);
        }

        public void Shot(Collider col, Vector3 at, Vector3 dir, float force)
        {
            // The body is looked up again if Awake found none; without one the shot is dropped.
            if (!SwingBreakable.Destruction || col == null || force <= 0f) return;
            if (_rb == null) _rb = GetComponent<Rigidbody>();
            if (_rb == null) return;
            SwingBreakable.ShootDebris(this, _rb, col, at, dir, force);
        }

        /// <summary>
        /// Wakes the piece and pushes it at the given point; a kinematic or missing body is left alone.
        /// </summary>
        public void Shove(Vector3 at, Vector3 dir, float force)
        {
            if (_rb == null) _rb = GetComponent<Rigidbody>();
            if (_rb == null || _rb.isKinematic) return;
            SwingReplay.Touch(transform);
            // Precise settings while moving; re-enabling lets Update restore the cheap ones once
            // the body sleeps.
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _rb.WakeUp();
            enabled = true;
            if (force <= 0f) return;
            // Force is clamped to 0.2–6, scaled by 1.2, divided by mass (at least 0.02) and capped
            // at 6 m/s; force 3 on mass 2 gives 1.8 m/s, an impulse of 3.6.
            float dv = Mathf.Min(Mathf.Clamp(force, 0.2f, 6f) * 1.2f / Mathf.Max(0.02f, _rb.mass), 6f);
            _rb.AddForceAtPosition(dir * (dv * _rb.mass), at, ForceMode.Impulse);
        }
        private void Splat(ContactPoint ct, Vector3 rel)
        {
            // A degenerate contact normal falls back to straight up.
            Vector3 n = ct.normal.sqrMagnitude > 0.5f ? ct.normal.normalized : Vector3.up;
            Vector3 d = Vector3.ProjectOnPlane(rel, n);
            float sp = d.magnitude;
            // The stain's long axis follows the sliding direction; below 0.05 m/s a random
            // in-plane direction is used.
            Vector3 fwd = sp > 0.05f ? d / sp : Vector3.ProjectOnPlane(Random.onUnitSphere, n);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right);      // dead-on: no direction comes out of the impact
            SwingDrop drop = GetComponent<SwingDrop>();
            float size = drop != null ? drop.size : Mathf.Max(transform.localScale.x, transform.localScale.z);
            if (drop != null) drop.enabled = false;
            // Freezing the body and disabling its collider stop further contacts, so the stain
            // stays where it landed.
            if (_rb != null) { _rb.isKinematic = true; _rb.detectCollisions = false; }
            Collider cl = GetComponent<Collider>();
            if (cl != null) cl.enabled = false;
            float side = size * Random.Range(1.7f, 2.6f);
            // Only on ground facing mostly up is the paving lift added; the 0.0025 offset along
            // the normal keeps the stain off the surface.
            float drift = n.y > 0.6f ? SwingZooLand.PavingLift(ct.point.x, ct.point.z) : 0f;
            transform.SetPositionAndRotation(ct.point + n * 0.0025f + Vector3.up * drift,
                Quaternion.LookRotation(fwd.normalized, n));
            // Width is 1.7–2.6 drop sizes, and length grows by 0.12 per m/s up to 1.8 extra; at 5
            // m/s the stain is 1.6 times as long as wide.
            transform.localScale = new Vector3(side, 0.0012f, side * (1f + Mathf.Min(sp * 0.12f, 1.8f)));
            if (n.y > 0.6f) SwingCarGore.Wet(ct.point, side, 0.5f, 60f);      // scales with the spatter
        }

        private void OnCollisionEnter(Collision c)
        {
            // Drops don't bounce: they land once on static ground and flatten into a stain.
            if (lands == Lands.Drop)
            {
                // Only the first contact with a collider that has no rigidbody, which is static
                // ground, makes a stain.
                if (_landed || c.contactCount == 0 || c.rigidbody != null) return;
                _landed = true;
                Splat(c.GetContact(0), c.relativeVelocity);
                return;
            }
            // Non-plain kinds go to Arrive, which can sound on several bounces.
            if (lands != Lands.Plain) { Arrive(c); return; }
            if (_landed) return;
            // 4.84 is 2.2 squared.
            if (c.relativeVelocity.sqrMagnitude < 4.84f) return;   // ~2.2 m/s
            // Marked before the sound, so a plain piece sounds only on its first hard landing.
            _landed = true;
            switch (stuff)
            {
                case SwingBreakable.Stuff.Metal: case SwingBreakable.Stuff.Appliance:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.SheetMetal, 0.35f);
                    break;
                case SwingBreakable.Stuff.Stone:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.Ceramic, 0.3f);
                    break;
                case SwingBreakable.Stuff.Screen:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.Plastic, 0.3f);
                    break;
                case SwingBreakable.Stuff.Flesh:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.Body, 0.25f);
                    break;
                case SwingBreakable.Stuff.Bone:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.Ceramic, 0.2f);
                    break;
                case SwingBreakable.Stuff.Soft: case SwingBreakable.Stuff.Foliage:
                    break;
                default:
                    SwingSfx.BulletImpact(transform.position, SwingSfx.Surface.Wood, 0.3f);
                    break;
            }
        }
        private void Arrive(Collision c)
        {
            Vector3 rel = c.relativeVelocity;
            float sp = rel.magnitude;
            if (sp < 1.8f || c.contactCount == 0) return;
            // One sound per landing.
            float now = Time.time;
            // Contacts within 0.12 s of the last sound are treated as the same landing.
            if (now - _heardAt < 0.12f) return;
            // Slow landings stop sounding after a few bounces; the wheel keeps a higher cap.
            if (_bounces >= (lands == Lands.Wheel ? 6 : 3) && sp < 5f) return;
            _heardAt = now;
            _bounces++;
            ContactPoint ct = c.GetContact(0);
            // Volume maps 1.8–14 m/s onto 0–1; 7.9 m/s gives 0.5.
            float a = Mathf.InverseLerp(1.8f, 14f, sp);
            // CarPart and Wheel stop after their sound; every other kind reaching here plays the
            // panel sound and may shatter.
            switch (lands)
            {
                case Lands.CarPart:
                    SwingSfx.DebrisMetal(ct.point, a);
                    return;
                case Lands.Wheel:
                    SwingSfx.WheelBounce(ct.point, a);
                    return;
                default:
                    SwingSfx.PanelSmash(ct.point, a);
                    break;
            }
            // A panel landing hard on static ground shatters where it hit, once.
            if (sp > 8f && SwingBreakable.Destruction && ct.thisCollider != null
                && _rb != null && c.rigidbody == null)
            {
                // Switching to Plain first routes later collisions away from Arrive, so this runs
                // once; force is a quarter of the speed clamped to 1.5–4, so 10 m/s gives 2.5,
                // aimed into the ground.
                lands = Lands.Plain;
                SwingBreakable.ShootDebris(this, _rb, ct.thisCollider, ct.point,
                    -ct.normal, Mathf.Clamp(sp * 0.25f, 1.5f, 4f));
            }
        }
        private void Update()
        {
            // Without a body there is nothing to settle.
            if (_rb == null) { enabled = false; return; }
            // Once asleep, the piece drops back to the cheap physics settings.
            if (!_rb.IsSleeping()) return;
            // Asleep: the body goes back to discrete detection without interpolation, and the
            // component stops until Shove enables it again.
            _rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.sleepThreshold = 0.08f;
            enabled = false;
        }
    }

    public sealed class SwingDrop : MonoBehaviour
    {
        public float size = 0.015f;

        private Rigidbody _rb;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
        }

        // A falling drop is stretched along its velocity; a slow one stays nearly round.
        private void LateUpdate()
        {
            // Once kinematic, as after a splat, the drop stops reshaping itself.
            if (_rb == null || _rb.isKinematic) { enabled = false; return; }
            Vector3 v = _rb.linearVelocity;
            float sp = v.magnitude;
            if (sp < 0.3f)
            {
                // A slow drop stays round, slightly squashed.
                transform.localScale = new Vector3(size, size * 0.85f, size);
                return;
            }
            // Stretch rises by 0.12 per m/s up to 3.2, and width shrinks by its square root so the
            // volume stays the same; at 10 m/s stretch is 2.2 and width 0.674 of size.
            float stretch = Mathf.Clamp(1f + sp * 0.12f, 1f, 3.2f);
            float thin = 1f / Mathf.Sqrt(stretch);
            transform.rotation = Quaternion.LookRotation(v / sp);
            transform.localScale = new Vector3(size * thin, size * thin, size * stretch);
        }
    }

    public sealed class SwingPoolSpread : MonoBehaviour
    {
        public Vector3 full = Vector3.one;
        public float wait;          // s
        public float spread = 2.5f; // s

        private float _t;
        private void Update()
        {
            _t += Time.deltaTime;
            // k runs from 0 to 1 over spread seconds once wait has passed; spread is floored at
            // 0.05 to avoid dividing by zero.
            float k = (_t - wait) / Mathf.Max(0.05f, spread);
            // Before the wait ends the pool is kept nearly invisible.
            if (k <= 0f) { transform.localScale = full * 0.001f; return; }
            // At full size only this component is destroyed, not the pool.
            if (k >= 1f) { transform.localScale = full; Destroy(this); return; }
            // Cubic ease-out of width from 0.2 to 1 while height stays full; at k = 0.5, g is 0.9.
            float o = 1f - k, g = Mathf.Lerp(0.2f, 1f, 1f - o * o * o);
            transform.localScale = new Vector3(full.x * g, full.y, full.z * g);
        }
    }
}
