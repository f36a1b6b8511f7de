using UnityEngine;

namespace Swing.UnityPort
{
    // Puts the player at the job site while the view is already black: every ride, rope
    // and trick is released, he is set on his feet at `feet`, and both he and the camera
    // are turned toward `look`.
    internal static class SwingJobCut
    {
        public static void Put(SwingPlayerMotor motor, Vector3 feet, Vector3 look)
        {
            if (motor == null) return;
            // Leaving the drive first, before the stand-up and the let-go calls.
            if (SwingDriver.Active || SwingDriver.Transitioning)
                if (SwingDriver.Instance) SwingDriver.Instance.ExitNow();
            if (motor.Seated) motor.StandUp();
            SwingBoats.LetGo();
            SwingAircraft.LetGo();
            SwingParachute.LetGo();
            SwingShark.Cancel();
            var webs = motor.GetComponent<SwingWebSystem>();
            if (webs) webs.ReleaseAll();
            var tricks = motor.GetComponent<SwingAirTricks>();
            if (tricks) tricks.Clear();
            motor.ResetTraversalState();
            motor.ForgetSafePosition();
            motor.ClearFall();
            // Set 0.06 above the given feet so the body does not start inside the ground.
            var at = feet + Vector3.up * 0.06f;
            var body = motor.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                // Velocities are only written on a non-kinematic body.
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
            motor.transform.position = at;
            // Aim is taken from eye height 1.65 above the feet, not from the feet.
            var d = look - (feet + Vector3.up * 1.65f);
            float flat = new Vector2(d.x, d.z).magnitude;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            motor.FaceYaw(yaw);
            var rig = Object.FindFirstObjectByType<SwingCameraRig>();
            // The horizontal distance has a floor of 0.1 so a look point straight overhead gives a
            // finite pitch.
            if (rig != null) rig.SnapLook(yaw, Mathf.Atan2(d.y, Mathf.Max(0.1f, flat)) * Mathf.Rad2Deg);
            motor.FilmPlaced();
        }
    }

    // Runs after everything that aims the camera, so its look is the last thing written.
    [DefaultExecutionOrder(10000)]
    public sealed class SwingJobEyes : MonoBehaviour
    {
        public System.Action look;
        /// <summary>
        /// Nothing is written while a cutscene plays.
        /// </summary>
        void LateUpdate() { if (look != null && !SwingCutscene.Playing) look(); }
    }

    // Shot placement and occlusion scoring for the job-site camera: subjects in view,
    // nothing standing on the line between the eye and the face.
    internal static class SwingJobFrame
    {
        public const float EyeUp = 1.8f;           // eye height above the feet
        const float U = 6.76f;                     // world units per metre
        const float NearBody = 2.2f;               // how near the lens a body counts as in the frame
        const float NearCar = 3.4f;
        const float Aspect = 16f / 9f;

        static SwingPlayerMotor _motor;

        // ---------------------------------------------------------------- placement

        // The standing shot on `subject`, placed toward `other` and turned to `side`.
        //   angle: degrees off the line to the other body · dist: metres
        public static Vector3 Single(Vector3 subject, Vector3 other, float angle, float dist, float side, float eyeUp = 1.8f)
        {
            // With the two bodies on the same spot, forward is used so the shot still has a
            // direction.
            var away = other - subject; away.y = 0; away = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
            // Only the sign of `side` matters; zero counts as positive.
            var aside = Vector3.Cross(Vector3.up, away) * (side >= 0f ? 1f : -1f);   // the other body's side
            float a = angle * Mathf.Deg2Rad;
            var dir = away * Mathf.Cos(a) + aside * Mathf.Sin(a);
            return subject + dir * dist + Vector3.up * eyeUp;
        }

        // The side that clears more: both scored with the same two tests (an equal pair
        // keeps `want`).
        public static float Roomier(Vector3 a, Vector3 b, float angle, float dist, float want, float eyeUp = 1.8f, float fov = 30f)
        {
            int Score(float s) => Blocked(Single(a, b, angle, dist, s, eyeUp), a + Vector3.up * eyeUp, 0.9f, fov)
                                + Blocked(Single(b, a, angle, dist, -s, eyeUp), b + Vector3.up * eyeUp, 0.9f, fov);
            // Ties keep `want`, since the opposite side wins only when it scores strictly lower.
            return Score(-want) >= Score(want) ? want : -want;
        }

        // Like Single, but: allowed-box enforced on every angle tried, the whole frame
        // scored, and the angle fanned outward until the shot clears; otherwise the
        // least blocked one.
        public static Vector3 BestSingle(Vector3 subject, Vector3 other, float angle, float dist, float side, float fov,
            System.Func<Vector3, bool> allowed = null, float eyeUp = 1.8f)
        {
            var lookP = subject + Vector3.up * eyeUp;
            var best = Single(subject, other, angle, dist, side, eyeUp);
            int bestB = int.MaxValue;
            // Angle offsets try the requested angle first, then alternate sides widening; within
            // each angle the distance tries as-is, nearer, then farther.
            foreach (float sign in new[] { 0f, 7f, -6f, 13f })
                foreach (float push in new[] { 0f, -0.4f, 0.5f })   // one step nearer/farther when still boxed
                {
                    var c = Single(subject, other, angle + sign, dist + push, side, eyeUp);
                    // A candidate rejected by `allowed` is never returned, but if every one is
                    // rejected the plain Single shot is returned unchecked.
                    if (allowed != null && !allowed(c)) continue;
                    int bl = Blocked(c, lookP, 0.9f, fov);
                    // The first shot with no penalty wins at once; otherwise the lowest score,
                    // with earlier candidates winning ties.
                    if (bl == 0) return c;
                    if (bl < bestB) { bestB = bl; best = c; }
                }
            return best;
        }

        // The locked shot's only motion: when something has moved INTO the line, try the
        // eye nearer, to the sides and further back, and take the first clean line;
        // if nothing clears, the least blocked one.
        public static Vector3 Clear(Vector3 eye, Vector3 look, float keep = 0.9f, float fov = 40f)
        {
            int Score(Vector3 p) => Blocked(p, look, keep, fov);
            var best = eye;
            int bestB = int.MaxValue;
            var off = look - eye; off.y = 0;
            var side = off.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, off.normalized) : Vector3.right;
            // With the eye straight above or below the look point there is no back direction, so
            // the back candidates repeat side ones.
            var back = off.sqrMagnitude > 0.0001f ? -off.normalized : Vector3.zero;
            foreach (var c in Candidates())
            {
                // too close to the subject to make a shot
                var td = look - c;
                // Candidates within keep + 0.6 of the look point are skipped; the unchanged eye is
                // skipped too if it is that close.
                if (td.magnitude < keep + 0.6f) continue;
                int b = Score(c);
                if (b == 0) return c;
                if (b < bestB) { bestB = b; best = c; }
            }
            return best;
            System.Collections.Generic.IEnumerable<Vector3> Candidates()
            {
                yield return eye;                                   // unchanged is a candidate too
                // Moves in along the line by 12%, 24%, 36% and 48% of the way to the subject.
                for (int i = 1; i <= 4; i++) yield return Vector3.Lerp(eye, look, i * 0.12f);
                foreach (float s in new[] { 0.6f, -0.6f, 1.2f, -1.2f }) yield return eye + side * s;
                yield return eye + back * 1.0f;
                foreach (float s in new[] { 0.7f, -0.7f }) yield return eye + back * 1.0f + side * s;
            }
        }

        // True when nothing at all blocks the shot.
        public static bool Free(Vector3 eye, Vector3 look, float keep = 0.9f, float fov = 40f) =>
            Blocked(eye, look, keep, fov) == 0;

        // How much stands between the camera and the picture; the penalties add up.
        //   20 — the eye is inside a wall.
        //    8 — a wall on the line from the eye to `keep` short of the face.
        //    4 — another body or car crosses the line.
        //    2 — another body or car stands in the frame near the lens.
        // Bodies and cars within `keep` of the subject are left alone.
        public static int Blocked(Vector3 eye, Vector3 look, float keep = 0.9f, float fov = 40f)
        {
            int worst = 0;
            if (Physics.CheckSphere(eye, 0.22f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                worst += 20;
            var off = look - eye;
            float dist = off.magnitude;
            // With eye and look nearly together there is no direction, so only the inside-a-wall
            // penalty applies.
            if (dist < 0.05f) return worst;
            var fwd = off / dist;
            // The ray stops `keep` short of the face so the subject's own collider does not count
            // as a wall; within keep + 0.05 no ray is cast.
            if (dist > keep + 0.05f && Physics.Raycast(eye, fwd, dist - keep, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                worst += 8;
            float tanV = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad), tanH = tanV * Aspect;
            Gather();
            for (int i = 0; i < _bodies.Count; i++)
            {
                var b = _bodies[i];
                if (new Vector2(b.x - look.x, b.z - look.z).magnitude < keep) continue;   // your own subject
                bool crosses = false, framed = false;
                // Samples from 0.5 up to the body's height, at most about four heights; for height
                // 1.9 the step is 0.47, giving 0.5, 0.97, 1.43, 1.9.
                for (float lift = 0.5f; lift <= b.w + 0.01f; lift += Mathf.Max(0.3f, (b.w - 0.5f) / 3f))
                {
                    var sp = new Vector3(b.x, b.y + lift, b.z);
                    // u is the sample's projection onto the eye-to-look segment, clamped so points
                    // behind the eye or past the face measure to the nearest end.
                    float u = Mathf.Clamp01(Vector3.Dot(sp - eye, off) / (dist * dist));
                    if ((eye + off * u - sp).magnitude < 0.35f) crosses = true;
                    if (InFrame(eye, fwd, sp, tanV, tanH, Mathf.Min(NearBody, dist * 0.7f), 0.3f)) framed = true;
                }
                if (crosses) worst += 4;
                else if (framed) worst += 2;
            }
            var traffic = SwingTraffic.Instance;
            if (traffic != null)
                foreach (var c in traffic.Cars)
                {
                    if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                    var p = c.root.position;
                    // Cars more than 30 m (900 squared) from both the eye and the look point are
                    // skipped.
                    if ((p - eye).sqrMagnitude > 900f && (p - look).sqrMagnitude > 900f) continue;
                    if (new Vector2(p.x - look.x, p.z - look.z).magnitude < keep) continue;   // around your own subject
                    var heading = c.root.forward; heading.y = 0; heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.forward;
                    // Car sizes are in world units and divided by U to get metres; the height has
                    // a floor of 1.2 so a low or zero-height kind is still sampled.
                    float hl = c.kind.l * 0.5f / U, hw = c.kind.w * 0.5f / U, hh = Mathf.Max(1.2f, c.kind.h / U);
                    bool crosses = false, framed = false;
                    foreach (float sl in new float[] { -0.6f, 0f, 0.6f })
                        foreach (float lift in new float[] { 0.5f, hh * 0.85f })
                        {
                            var sp = p + heading * (hl * sl) + Vector3.up * lift;
                            float u = Mathf.Clamp01(Vector3.Dot(sp - eye, off) / (dist * dist));
                            // A car only counts as crossing when its sample lies strictly between
                            // the eye and the point `keep` short of the face; with dist 5 and keep
                            // 0.9 that is u in (0.02, 0.82).
                            if (u > 0.02f && u < 1f - keep / dist && (eye + off * u - sp).magnitude < hw + 0.15f) crosses = true;
                            if (InFrame(eye, fwd, sp, tanV, tanH, Mathf.Min(NearCar, dist * 0.7f), hw)) framed = true;
                        }
                    if (crosses) worst += 4;
                    else if (framed) worst += 2;
                }
            return worst;
        }

        // True when a capsule of radius r swept from a to b, stacked up to `high`, meets no
        // structure and no other body (the one standing at `self` excluded).
        public static bool Room(Vector3 a, Vector3 b, float r, float high, Vector3 self)
        {
            float low = r + 0.04f;                                          // structure from the floor up
            float top = Mathf.Max(low, high - r);
            // Capsules are stacked every r from just above the floor to high - r; the loop always
            // runs at least once, at `top` when high is low.
            for (float h = low; ; h = Mathf.Min(h + r, top))
            {
                if (Physics.CheckCapsule(a + Vector3.up * h, b + Vector3.up * h, r, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    return false;
                if (h >= top) break;
            }
            Gather();
            var flat = b - a; flat.y = 0;
            float l2 = flat.sqrMagnitude;
            for (int i = 0; i < _bodies.Count; i++)
            {
                var p = _bodies[i];
                // Any body within 0.1 of `self` on the ground plane is treated as the mover
                // itself.
                if (new Vector2(p.x - self.x, p.z - self.z).sqrMagnitude < 0.01f) continue;
                // Bodies more than 1.6 above or below the start are on another floor and ignored.
                if (Mathf.Abs(p.y - a.y) > 1.6f) continue;
                var w = new Vector3(p.x - a.x, 0, p.z - a.z);
                // A zero-length sweep tests the distance to a alone.
                float t = l2 > 1e-6f ? Mathf.Clamp01(Vector3.Dot(w, flat) / l2) : 0f;
                if ((w - flat * t).magnitude < r + 0.3f) return false;
            }
            return true;
        }

        public static void Forget() { _gathered = -1; }   // the living have new places by the next shot

        // ---------------------------------------------------------------- the living

        static readonly System.Collections.Generic.List<Vector4> _bodies = new(256);
        static int _gathered = -1;

        // Everyone worth shooting, Unity-space: xyz at the feet, w the body's height in metres.
        static void Gather()
        {
            // Gathered at most once per frame; Forget resets the stamp so the next call rebuilds
            // even within the same frame.
            if (_gathered == Time.frameCount) return;
            _gathered = Time.frameCount;
            _bodies.Clear();
            foreach (var p in SwingActor.All)
                if (p != null && p.isActiveAndEnabled) { var f = p.Feet; _bodies.Add(new Vector4(f.x, f.y, f.z, 1.95f)); }
            var bys = SwingBystanders.Instance;
            if (bys != null)
                foreach (var c in bys.Civs)
                {
                    if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) continue;
                    // Bystander and opponent positions are in world units and are divided by U
                    // into Unity space.
                    var f = c.pos / U; _bodies.Add(new Vector4(f.x, f.y, f.z, 1.9f));
                }
            var opp = SwingOpponentDirector.Live;
            if (opp != null)
                foreach (var o in opp.Opponents)
                {
                    if (SwingOpponentDirector.Off(o)) continue;
                    // The feet are taken 1.3 below this node's position.
                    var f = o.N[1].pos / U; _bodies.Add(new Vector4(f.x, f.y - 1.3f, f.z, 1.9f));
                }
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            // The player counts as a body unless the cutscene hides him.
            if (_motor != null && !SwingCutscene.HidesHim)
            {
                var f = _motor.transform.position;
                _bodies.Add(new Vector4(f.x, f.y, f.z, 1.95f));
            }
        }

        // Does point p, closer than `near`, lie inside the eye's view frustum?
        // (tanV/tanH = tan(fovV/2), tan(fovH/2); pad widens the halves by metres.)
        static bool InFrame(Vector3 eye, Vector3 f, Vector3 p, float tanV, float tanH, float near, float pad)
        {
            var w = p - eye;
            float d = Vector3.Dot(w, f);
            if (d <= 0.05f || d > near) return false;
            var r = Vector3.Cross(Vector3.up, f);
            if (r.sqrMagnitude < 0.0001f) r = Vector3.right;
            r.Normalize();
            var u = Vector3.Cross(f, r);
            return Mathf.Abs(Vector3.Dot(w, r)) < d * tanH + pad && Mathf.Abs(Vector3.Dot(w, u)) < d * tanV + pad;
        }

        // An eye filter with memory: when another body crowds the frame near the lens, the
        // eye eases forward along its line just past it, never nearer than 1.4 to the
        // subject, and never moves back again.
        public static System.Func<Vector3, Vector3, float, Vector3> Keeper()
        {
            float step = 0f;
            return (eye, look, fov) =>
            {
                var v = look - eye;
                float d = v.magnitude;
                // Inside 1.6 there is no room to pull forward, and the step is left as it is.
                if (d < 1.6f) return eye;
                var f = v / d;
                // Never come nearer than 1.4 to the look point; with d 4 the pull is capped at
                // 2.6.
                float maxPull = Mathf.Max(0f, d - 1.4f);
                float want = step;
                float tanV = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad), tanH = tanV * Aspect;
                Gather();
                for (int i = 0; i < _bodies.Count; i++)
                {
                    var b = _bodies[i];
                    if (new Vector2(b.x - look.x, b.z - look.z).magnitude < 1.1f) continue;     // the subject
                    for (float lift = 0.6f; lift <= b.w + 0.01f; lift += 0.4f)
                    {
                        var sp = new Vector3(b.x, b.y + lift, b.z);
                        // The frame is tested from the already pulled eye, so bodies the lens has
                        // passed stop counting.
                        if (!InFrame(eye + f * step, f, sp, tanV, tanH, Mathf.Min(1.6f, d * 0.5f), 0.25f)) continue;
                        // Pull the lens 0.55 past the body's depth along the line, measured from
                        // the unmoved eye, so the want stays stable while step grows.
                        float need = Vector3.Dot(sp - eye, f) + 0.55f;                          // lens clears past the body
                        if (need > want) want = need;
                    }
                }
                want = Mathf.Min(want, maxPull);
                // Step only grows, easing toward want at rate 5 per second; at 60 fps each frame
                // closes about 8% of the gap, so a body that leaves the frame does not pull the
                // eye back.
                if (want > step) step = Mathf.Lerp(step, want, 1f - Mathf.Exp(-Time.deltaTime * 5f));
                return eye + f * Mathf.Min(step, maxPull);
            };
        }
    }
}
