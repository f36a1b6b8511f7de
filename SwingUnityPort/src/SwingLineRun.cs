using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The rival's web-line swing mover. It fires a line at a building ahead on the way to a goal,
    /// swings on it as a pendulum of fixed length, lets go on the upswing and fires again, and
    /// ends when he is near enough the goal to leap the rest, or when he comes down on the ground.
    /// Positions are world metres at his feet.
    /// </summary>
    public sealed class SwingLineRun
    {
        public enum Result { Running, Failed, Arrived, Landed }

        /// <summary>One hand's line, read by the rival's swing pose.</summary>
        public sealed class Hand
        {
            public bool Out;            // the arm is up: firing or holding a line
            public bool attached;
            public Vector3 anchor;
            public float fireAnim;      // > 0 while the thwip runs
            public int style;           // which of the four thwip shapes
            public float length;
            public LineRenderer line;
        }

        public readonly Hand L = new Hand();
        public readonly Hand R = new Hand();

        // The city's grid unit, as the rival's own U (world metres to city units).
        const float U = 6.76f;
        // The line hangs from his chest, this far over his feet.
        const float Chest = 1.2f;
        const float Gravity = 9.81f;
        // chosen: as far as the player's grapple reaches (91.7 m)
        const float Reach = 90f;
        // chosen: an anchor must be at least this far above his chest to swing under
        const float MinRise = 5f;
        const float MinLine = 6f, MaxLine = 60f;
        // chosen: within this flat distance a leap carries him the rest of the way (a leap of
        // at most 1.4 s at about 10 m/s)
        const float ArriveR = 14f;
        // chosen: the push along the swing toward the goal, about half the player's pump
        const float Pump = 6f;
        // chosen: the player's release boost is 1.13; his is a little less
        const float ReleaseBoost = 1.08f;
        const float MaxSpeed = 40f;
        const float Refire = 0.2f;
        // chosen: the player's reel speed (14 m/s), and 1.5 m of room under the arc
        const float Reel = 14f, Clear = 1.5f;
        // chosen: a swing that has not arrived in this long has failed
        const float GiveUp = 25f;

        readonly Transform _owner;
        readonly Func<Collider, bool> _owns;
        readonly RaycastHit[] _hits = new RaycastHit[16];
        Material _mat;

        Vector3 _p, _v, _at, _goal;
        bool _grounded, _active;
        float _t, _refireAt, _held;
        int _thwip;

        public SwingLineRun(Transform owner, Func<Collider, bool> owns)
        {
            _owner = owner;
            _owns = owns;
        }

        public Vector3 Feet => _p;
        /// <summary>Where he is, or where the swing ended.</summary>
        public Vector3 At => _active ? _p : _at;
        public Vector3 Velocity => _v;
        public bool Grounded => _grounded;
        public Vector3 Goal { get => _goal; set => _goal = value; }
        public bool Active => _active;

        /// <summary>Starts a swing from `feet` with speed `v` toward `goal`. False when the goal is
        /// already in leaping reach or no building ahead takes a line.</summary>
        public bool Begin(Vector3 feet, Vector3 v, bool grounded, Vector3 goal)
        {
            Stop(false);
            _p = feet;
            _at = feet;
            _v = v;
            _goal = goal;
            _grounded = false;
            _t = 0f;
            if (Flat(goal - feet) < ArriveR) return false;
            Vector3 ahead = Ahead();
            if (grounded)
            {
                // Off the ground he springs up and forward into the first swing.
                _v.y = Mathf.Max(_v.y, 7f);
                float fwd = Vector3.Dot(_v, ahead);
                if (fwd < 8f) _v += ahead * (8f - fwd);
            }
            if (!Fire()) { _v = v; return false; }
            _active = true;
            _refireAt = 0f;
            return true;
        }

        public Result Step(float dt)
        {
            Tick(L, dt);
            Tick(R, dt);
            if (!_active) return Result.Failed;
            _t += dt;
            if (dt <= 0f) return Result.Running;

            Vector3 ahead = Ahead();
            bool onLine = L.attached || R.attached;
            _v.y -= Gravity * dt;
            // A push toward the goal while on a line keeps each swing carrying him on.
            if (onLine) _v += ahead * (Pump * dt);
            if (_v.magnitude > MaxSpeed) _v = _v.normalized * MaxSpeed;

            Vector3 next = _p + _v * dt;

            // The line holds him at its length from the anchor: no speed outward along it.
            Hand h = L.attached ? L : R.attached ? R : null;
            if (h != null)
            {
                // The line reels in until the bottom of the arc clears the ground under him.
                float want = Mathf.Max(MinLine, h.anchor.y - (Ground(next) + Chest + Clear));
                if (h.length > want) h.length = Mathf.Max(want, h.length - Reel * dt);
                Vector3 off = next + Vector3.up * Chest - h.anchor;
                float len = off.magnitude;
                if (len > h.length && len > 1e-4f)
                {
                    Vector3 n = off / len;
                    next = h.anchor + n * h.length - Vector3.up * Chest;
                    float outward = Vector3.Dot(_v, n);
                    if (outward > 0f) _v -= n * outward;
                }
            }

            // A wall in the way stops him short of it and takes away the speed into it.
            Vector3 step = next - _p;
            if (step.sqrMagnitude > 1e-6f
                && Cast(_p + Vector3.up * Chest, step.normalized, step.magnitude + 0.4f, out RaycastHit wall))
            {
                Vector3 n = wall.normal;
                float into = Vector3.Dot(_v, n);
                if (into < 0f) _v -= n * into;
                next = _p + step.normalized * Mathf.Max(0f, wall.distance - 0.4f);
            }
            _p = next;
            _held += h != null ? dt : 0f;

            if (h != null)
            {
                // Let go on the upswing once past the anchor toward the goal, or, on a line
                // held long (chosen: 2.5 s), on any upswing that carries him toward the goal.
                Vector3 flat = _p + Vector3.up * Chest - h.anchor;
                flat.y = 0f;
                bool past = Vector3.Dot(flat, ahead) > 0.45f * h.length;
                if (_v.y > 0f && (past || (_held > 2.5f && Vector3.Dot(_v, ahead) > 0f)))
                {
                    h.attached = false;
                    h.Out = false;
                    _v *= ReleaseBoost;
                    _refireAt = _t + Refire;
                }
            }
            else if (_t >= _refireAt && _v.y < 2f && Flat(_goal - _p) >= ArriveR)
            {
                // Near the top of the flight he fires the next line; with none to be had he
                // keeps falling and lands.
                if (!Fire()) _refireAt = _t + 0.5f;
            }

            float ground = Ground(_p);
            bool down = _p.y <= ground && _v.y <= 0f;
            if (down)
            {
                _p.y = ground;
                _v.y = 0f;
                _grounded = true;
            }
            if (Flat(_goal - _p) < ArriveR && (down || !(L.attached || R.attached) || _p.y >= _goal.y - 2f))
            {
                End();
                return Result.Arrived;
            }
            if (down)
            {
                End();
                return Result.Landed;
            }
            if (_t > GiveUp)
            {
                End();
                return Result.Failed;
            }
            return Result.Running;
        }

        /// <summary>Ends the swing and lets go of both lines; with `hide` the lines go at once.</summary>
        public void Stop(bool hide)
        {
            _at = _p;
            _active = false;
            L.attached = R.attached = false;
            L.Out = R.Out = false;
            if (!hide) return;
            if (L.line != null) L.line.enabled = false;
            if (R.line != null) R.line.enabled = false;
        }

        /// <summary>Each held line from its wrist to its anchor, while shown.</summary>
        public void Draw(Vector3 wristL, Vector3 wristR, bool shown)
        {
            DrawHand(L, wristL, shown, "RivalWeb_L");
            DrawHand(R, wristR, shown, "RivalWeb_R");
        }

        void DrawHand(Hand h, Vector3 wrist, bool shown, string name)
        {
            bool on = shown && _active && h.attached;
            if (!on)
            {
                if (h.line != null) h.line.enabled = false;
                return;
            }
            if (h.line == null)
            {
                if (_mat == null)
                {
                    Shader sh = Shader.Find("Sprites/Default");
                    if (!sh) sh = Shader.Find("Standard");
                    _mat = new Material(sh);
                }
                // chosen: the player's line width
                h.line = SwingWebSystem.MakeLine(_owner, name, _mat, 0.065f);
            }
            h.line.SetPosition(0, wrist);
            h.line.SetPosition(1, h.anchor);
            h.line.enabled = true;
        }

        void End()
        {
            Stop(false);
            _at = _p;
        }

        // Fires a line at the best building point ahead and up toward the goal.
        bool Fire()
        {
            Vector3 ahead = Ahead();
            Vector3 chest = _p + Vector3.up * Chest;
            float toGoal = Flat(_goal - _p);
            bool found = false;
            float best = float.MinValue;
            Vector3 pick = Vector3.zero;
            float[] yaws = { 0f, -20f, 20f, -40f, 40f };
            float[] pitches = { 45f, 60f, 35f, 70f };
            foreach (float pitch in pitches)
            {
                foreach (float yaw in yaws)
                {
                    Vector3 flat = Quaternion.Euler(0f, yaw, 0f) * ahead;
                    Vector3 dir = (flat * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad)).normalized;
                    if (!Cast(chest, dir, Reach, out RaycastHit hit)) continue;
                    Vector3 a = hit.point;
                    if (a.y < chest.y + MinRise) continue;
                    float len = Vector3.Distance(chest, a);
                    if (len < MinLine || len > MaxLine) continue;
                    // Forward along the way to the goal, not past it; then straight ahead.
                    float fwd = Vector3.Dot(a - _p, ahead);
                    if (fwd <= 0f) continue;
                    float score = Mathf.Min(fwd, toGoal) - 0.05f * Mathf.Abs(yaw);
                    if (score <= best) continue;
                    best = score;
                    pick = a;
                    found = true;
                }
            }
            if (!found) return false;
            // The hand on the anchor's side fires.
            Vector3 right = new Vector3(ahead.z, 0f, -ahead.x);
            Hand h = Vector3.Dot(pick - _p, right) >= 0f ? R : L;
            Hand other = h == L ? R : L;
            other.attached = false;
            other.Out = false;
            _thwip = (_thwip + 1 + UnityEngine.Random.Range(0, 2)) % 4;
            h.style = _thwip;
            h.fireAnim = SwingWebSystem.ThwipDuration(h.style);
            h.anchor = pick;
            h.length = Mathf.Clamp(Vector3.Distance(chest, pick), MinLine, MaxLine);
            h.attached = true;
            h.Out = true;
            _held = 0f;
            SwingSfx.WebShot(chest);
            return true;
        }

        static void Tick(Hand h, float dt)
        {
            if (h.fireAnim > 0f) h.fireAnim = Mathf.Max(0f, h.fireAnim - dt);
        }

        // The flat way to the goal, else the way he is moving, else world forward.
        Vector3 Ahead()
        {
            Vector3 a = _goal - _p;
            a.y = 0f;
            if (a.sqrMagnitude < 0.01f) { a = _v; a.y = 0f; }
            return a.sqrMagnitude > 0.0001f ? a.normalized : Vector3.forward;
        }

        // The nearest hit that is not his own body.
        bool Cast(Vector3 from, Vector3 dir, float far, out RaycastHit best)
        {
            best = default;
            int n = Physics.RaycastNonAlloc(from, dir, _hits, far, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float near = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n && i < _hits.Length; i++)
            {
                if (_owns != null && _owns(_hits[i].collider)) continue;
                if (_hits[i].distance >= near) continue;
                near = _hits[i].distance;
                best = _hits[i];
                any = true;
            }
            return any;
        }

        static float Ground(Vector3 p) => SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 0.5f) * U) / U;

        static float Flat(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }
}
