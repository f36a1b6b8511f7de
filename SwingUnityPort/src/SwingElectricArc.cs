using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// ELECTRIC: while a web trigger is held each hand throws a bolt down the crosshair. Every
    /// pulse zaps the opponents near the bolt's line and shoves him off the surface it strikes;
    /// the dive slam bursts a ring that throws the men around it. The counters let the jobs and
    /// the story see holds, pulses, zaps and blasts without reaching in. The start makes it; it
    /// moves itself onto the player, where the others look for it.
    /// </summary>
    public sealed class SwingElectricArc : MonoBehaviour
    {
        /// <summary>Metres to the units the opponents use.</summary>
        const float U = 6.76f;
        const float Tail = 0.15f;   // the bolt shows a moment after the hand closes

        public static bool StoryNoShove;
        /// <summary>Fresh presses of the trigger.</summary>
        public static int HoldCount;
        /// <summary>Bolts thrown, one per hand per cooldown.</summary>
        public static int PulseCount;
        /// <summary>Bolts that struck at least one man.</summary>
        public static int ZapCount;
        /// <summary>Slams burst, and where the last one was.</summary>
        public static int BlastCount;
        public static Vector3 BlastAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            StoryNoShove = false;
            HoldCount = PulseCount = ZapCount = BlastCount = 0;
            BlastAt = Vector3.zero;
        }

        public Camera aimCamera;
        [Header("The bolt")]
        [Range(5f, 80f)] public float range = 40f;
        [Tooltip("How far off the bolt's line a man is still struck, metres.")]
        [Range(0.5f, 8f)] public float zapRadius = 2.5f;
        [Range(1f, 60f)] public float zapDamage = 12f;
        [Range(0f, 200f)] public float zapForce = 40f;
        [Range(0.05f, 1.5f)] public float cooldown = 0.2f;
        [Range(0f, 1f)] public float aimViewportY = 0.66f;
        [Header("The shove")]
        [Range(2f, 60f)] public float pushRange = 24f;
        [Range(2f, 60f)] public float pushSpeed = 14f;
        [Range(5f, 90f)] public float pushSpeedCap = 30f;
        [Header("The slam")]
        [Range(1f, 20f)] public float slamRadius = 7f;
        [Range(10f, 600f)] public float slamForce = 160f;
        [Range(0f, 200f)] public float slamUp = 50f;
        [Range(1f, 100f)] public float slamDamage = 40f;

        public const float HoverReach = 40f;
        /// <summary>How far a hover target may be to be locked.</summary>
        public float HoverReachNow => Mathf.Max(range, HoverReach);

        /// <summary>Is he playing ELECTRIC with the trigger held.</summary>
        public bool Holding { get; private set; }

        /// <summary>How far the hand's bolt still shows: 1 while throwing, down to 0.</summary>
        public float FireAnim(bool left) => Mathf.Clamp01(((left ? _l : _r).until - Time.unscaledTime) / Tail);

        /// <summary>Where the given hand's bolt lands.</summary>
        public Vector3 AimPoint(bool left) => left ? _l.to : _r.to;

        /// <summary>The slam's weight, 1 at the burst and fading over a moment.</summary>
        public float SlamAnim => Mathf.Clamp01(1f - (Time.unscaledTime - _slamAt) / 0.22f);

        sealed class Hand { public float ready, until, dist; public Vector3 to, normal; public bool hit; }
        readonly Hand _l = new Hand(), _r = new Hand();
        float _slamAt = -9f;
        SwingInput _input;
        SwingPlayerMotor _motor;
        SwingWebSystem _webs;
        SwingCombat _combat;
        Rigidbody _rb;
        SwingOpponentDirector _director;

        void Awake()
        {
            _motor = GetComponent<SwingPlayerMotor>();
            _input = GetComponent<SwingInput>();
            _webs = GetComponent<SwingWebSystem>();
            _combat = GetComponent<SwingCombat>();
            _rb = GetComponent<Rigidbody>();
        }

        void LateUpdate()
        {
            if (!aimCamera) aimCamera = _webs && _webs.aimCamera ? _webs.aimCamera : Camera.main;
            if (_webs) aimViewportY = _webs.aimViewportY;
            bool live = SwingAbilityWheel.ElectricEnabled && _input != null && !_input.MenuOpen && !_input.SettingsOpen
                        && !SwingDirector.On && !SwingSwim.Wet;
            bool held = live && (_input.WallRunLeftHeld || _input.WallRunRightHeld);
            if (held && !Holding) HoldCount++;
            Holding = held;
            float now = Time.unscaledTime;
            if (live && _input.WallRunLeftHeld) Step(_l, true, now);
            if (live && _input.WallRunRightHeld) Step(_r, false, now);
        }

        void Step(Hand h, bool left, float now)
        {
            Ray ray = aimCamera != null ? aimCamera.ViewportPointToRay(new Vector3(0.5f, aimViewportY, 0f))
                                        : new Ray(transform.position + Vector3.up, transform.forward);
            int mask = _motor != null ? (int)_motor.environmentMask : Physics.DefaultRaycastLayers;
            Vector3 chest = transform.position + Vector3.up * 1.2f;
            if (Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore))
            {
                h.to = hit.point; h.normal = hit.normal; h.hit = true; h.dist = (hit.point - chest).magnitude;
            }
            else { h.to = ray.origin + ray.direction * range; h.hit = false; }
            h.until = now + Tail;
            if (now < h.ready) return;
            h.ready = now + cooldown;
            PulseCount++;
            if (Zap(chest, h.to)) ZapCount++;
            if (h.hit && h.dist <= pushRange) Shove(h);
            if (h.hit) SwingProp.Shove(h.to, ray.direction, 1.2f, SwingPropForce.Bolt);
            SwingSfx.Zap(h.to, false);
            SwingRumble.Zap(left, h.hit);
        }

        /// <summary>Strikes every man within zapRadius of the bolt's line; true if any was struck.</summary>
        bool Zap(Vector3 from, Vector3 to)
        {
            IReadOnlyList<SwingOpponent> men = Men();
            if (men == null) return false;
            Vector3 a = from * U, b = to * U;
            Vector3 ab = b - a;
            float len2 = Mathf.Max(ab.sqrMagnitude, 1e-6f), reach = zapRadius * U;
            bool any = false;
            string cause = SwingArmy.Cause;
            SwingArmy.Cause = "electric";
            for (int i = 0; i < men.Count; i++)
            {
                SwingOpponent o = men[i];
                if (SwingOpponentDirector.Off(o) || o.Dead) continue;
                Vector3 p = o.N[1].pos;
                Vector3 near = a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
                if ((p - near).sqrMagnitude > reach * reach) continue;
                Vector3 push = ab; push.y = 0f;
                if (push.sqrMagnitude < 1e-6f) push = Vector3.forward;
                push.Normalize();
                SwingOpponentDamage.Hit(o, push.x, push.z, zapForce, zapForce * 0.3f, null, zapDamage);
                any = true;
            }
            SwingArmy.Cause = cause;
            return any;
        }

        /// <summary>The bolt's kick pushes him away from the surface it struck.</summary>
        void Shove(Hand h)
        {
            if (_rb == null || (_motor != null && _motor.Floating)) return;
            if (StoryNoShove && _motor != null && _motor.Grounded) return;
            Vector3 dir = (_rb.worldCenterOfMass - h.to).normalized;
            if (dir.sqrMagnitude < 0.5f) dir = h.normal;
            // No upward pop off the floor while he stands on it.
            if (dir.y > 0.2f && _motor != null && _motor.Grounded) return;
            Vector3 v = _rb.linearVelocity + dir * pushSpeed;
            if (v.magnitude > pushSpeedCap) v = v.normalized * pushSpeedCap;
            _rb.linearVelocity = v;
            if (_motor != null && dir.y > 0.2f) _motor.LeaveGroundForImpulse();
        }

        /// <summary>ELECTRIC's slam: a burst at the landing that throws every man inside slamRadius.</summary>
        public void FireSlam(Vector3 center, Vector3 normal, float at)
        {
            _slamAt = at;
            BlastCount++;
            BlastAt = center;
            SwingSfx.Zap(center, true);
            SwingRumble.Slam();
            if (_combat != null) _combat.RaiseShake(0.5f);
            IReadOnlyList<SwingOpponent> men = Men();
            if (men == null) return;
            Vector3 ep = center * U;
            float rr = slamRadius * U;
            string cause = SwingArmy.Cause;
            SwingArmy.Cause = "blast";
            for (int i = 0; i < men.Count; i++)
            {
                SwingOpponent o = men[i];
                if (SwingOpponentDirector.Off(o)) continue;
                Vector3 hp = o.N[1].pos;
                float dx = hp.x - ep.x, dz = hp.z - ep.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > rr || Mathf.Abs(hp.y - ep.y) > rr) continue;
                float dd = d < 0.0001f ? 1f : d, s = 1f - Mathf.Clamp01(d / rr);
                SwingOpponentDamage.Hit(o, dx / dd, dz / dd, slamForce * Mathf.Lerp(0.4f, 1f, s),
                    slamUp * Mathf.Lerp(0.5f, 1f, s), null, slamDamage * Mathf.Lerp(0.35f, 1f, s));
            }
            SwingArmy.Cause = cause;
        }

        IReadOnlyList<SwingOpponent> Men()
        {
            if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
            return _director != null ? _director.Opponents : null;
        }
    }
}
