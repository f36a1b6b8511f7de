using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        private void BeastRoot(SwingApexGiant.BeastBody bb, float now, float tk, bool grounded)
        {
            if (_rtPushLeft > 0f)
            {
                var f = _body.Forward; f.y = 0f; f.Normalize();
                // The root lunge stops when he is off the ground, more than 1 s past the charge,
                // or after 5 m when less than 35% of what was dealt shows in forward speed — he
                // has hit a desk, kerb or similar.
                if (_rb == null || !grounded || now - _charging > 1f
                    || (_rtPushPut > 5f && Vector3.Dot(_rb.linearVelocity, f) - _rtPushV0
                        < 0.35f * _rtPushPut)) _rtPushLeft = 0f; // desk / kerb / arrest
                else
                {
                    // Deals the lunge out at _rtPushRate per second, never more than what is left.
                    float deal = Mathf.Min(_rtPushLeft, _rtPushRate * Time.deltaTime);
                    _rtPushLeft -= deal; _rtPushPut += deal;
                    Lunge(f, deal);
                }
            }
            if (_bm == SwingBeastRig.Move.None || _rb == null || !grounded) return;
            float u = (now - _bmAt) / tk; float dt = Time.deltaTime;
            // Lunge and root speeds scale with the square root of form size, never below 1: a size
            // 16 form moves 4 times as far.
            float rt = Mathf.Sqrt(Mathf.Max(1f, Size(_form)));
            var fw = _body.Forward; fw.y = 0f; fw.Normalize();
            switch (_bm)
            {
                case SwingBeastRig.Move.Hook: case SwingBeastRig.Move.Cross:
                    PushOver(0, 0, u, 1.6f * rt, SwingBeastRig.Specs[(int)_bm].wind * tk);
                    break;
                case SwingBeastRig.Move.Rake:
                    if (u < 0.24f) RootTo(Vector3.zero, 6f, dt);
                    PushOver(0, 0.24f, u, 3.2f * rt, 0.1f * tk);
                    break;
                case SwingBeastRig.Move.Maul:
                    if (u < 0.22f) RootTo(Vector3.zero, 6f, dt);
                    else if (u < 0.36f) RootTo(fw * (2.6f * rt), 12f, dt);
                    else if (u < 0.9f) RootTo(Vector3.zero, 10f, dt);
                    else if (u < 1f) RootTo(-fw * (0.6f * rt), 8f, dt);
                    else if (u < ApeSpinFor) RootTo(fw * (3f * rt), 14f, dt); break;
                case SwingBeastRig.Move.Rear:
                    RootTo(Vector3.zero, 8f, dt);
                    break;
                case SwingBeastRig.Move.Drop:
                    if (u < 0.32f) RootTo(Vector3.zero, 8f, dt);
                    break;
                case SwingBeastRig.Move.Slam:
                    if (u < 0.2f) RootTo(Vector3.zero, 8f, dt);
                    else if (u < 0.32f) RootTo(fw * (BwFat * rt), 10f, dt);
                    else if (u < 0.55f) RootTo(Vector3.zero, 10f, dt);
                    break;
                case SwingBeastRig.Move.Snap: case SwingBeastRig.Move.Snap2:
                    Push(0, 0, u, fw, 1.4f * rt);
                    break;
                case SwingBeastRig.Move.Hold:
                    if (u < 0.1f) RootTo(Vector3.zero, 6f, dt);
                    else if (u < 0.22f) RootTo(fw * (3.6f * rt), 14f, dt);
                    else if (u < ApeTrkFitMost) RootTo(Vector3.zero, 10f, dt);
                    break;
                case SwingBeastRig.Move.Lunge:
                    // The Lunge move reads its wind-up from the BSway spec rather than from its
                    // own.
                    if (u < SwingBeastRig.Specs[BSway].wind)
                        RootTo(fw * (0.15f * CruiseOf(_form, PaceOf(_form.name) ?? Paces["WOLF"])), 5f, dt);
                    break;
                case SwingBeastRig.Move.Roll:
                    if (u < SwallowFor) RootTo(fw * Mathf.Min(new Vector2(_rb.linearVelocity.x, _rb.linearVelocity.z).magnitude, 0.5f * rt),
                            PlungePullG, dt);
                    break;
                case SwingBeastRig.Move.Howl:
                    RootTo(Vector3.zero, 6f, dt);
                    break;
            }
            if (_bmPushLeft > 0f)
            {
                // The strike travel opened by PushOver is paid out here after the move's root
                // easing, so it adds on top of it.
                float dz = Mathf.Min(_bmPushLeft, _bmPushRate * dt);
                _bmPushLeft -= dz;
                Lunge(fw, dz);
            }
        }

        // The bear climbs a sheer face by hitches; over a lip with flat ground on top he hauls himself up onto it
        /// <summary>Metres risen over one hitch; a hugging bear hauls a bit more</summary>
        private float BearHitchM { get { return AimHold * (_body != null ? _body.Length : 9.5f) * (1f + 0.35f * _bhHug); } }
        /// <summary>Seconds for one hitch, growing with the square root of his scale; a hugging bear is a bit quicker</summary>
        private float BearHitchT { get { return 1.6f * Mathf.Sqrt(Mathf.Clamp(BearScale, RoomHeadroom, 12f) / 5f) * (1f - 0.15f * _bhHug); } }

        /// <summary>The rhythm over one hitch ph in (0,1]: a squared sine rise over 0.43 of the hitch,
        /// then a short small settle back down</summary>
        private static float HitchShape(float ph)
        {
            // Wraps any phase into [0,1), so a climb that has run several hitches (_bhPh 2.3)
            // reads as 0.3 of the current hitch; negative phases from climbing down wrap the same
            // way.
            ph -= Mathf.Floor(ph);
            if (ph >= CD0 && ph < SwallowFor)
            {
                float s = Mathf.Sin(Mathf.PI * (ph - CD0) / 0.43f);
                return 4.8f * s * s;
            }
            if (ph >= 0.5f && ph < 0.92f)
                return -0.12f * Mathf.Sin(Mathf.PI * (ph - 0.5f) / 0.42f);
            return 0f;
        }

        private void BearClimbFixed(float dt)
        {
            if (_form == null || _form.name != "BEAR" || !(_body is SwingApexGiant.BeastBody) || _phase != Phase.Giant
                || _rb == null || _motor == null || dt <= 0f) { _bhOn = false; _bhLipAt = -9f; return; }
            // A haul in progress runs before the Climbing check, because the motor stops reporting
            // Climbing once he swings out over the rim.
            if (_bhLipAt >= 0f && BearLipHaul(dt)) return;          // over the top: hauling himself the rest of the way
            if (!_motor.Climbing)
            {
                _bhOn = false;
                if (_motor.Grounded) { var v = _rb.linearVelocity; _bearRunIn = new Vector2(v.x, v.z).magnitude; }
                return;                                             // climbing only
            }
            var n = _motor.ClimbNormal; n.y = 0f;
            n = n.sqrMagnitude > 0.0001f ? n.normalized : Vector3.forward;  // the face, away from him
            if (!_bhOn)
            {
                _bhOn = true; _bhPh = 0f;                           // a fresh go-up: begin on the rise, not the settle
                _bhCarry = 0.55f * _bearRunIn;                      // the run carries him up the face a little
                BearHugLook(n);
                Say(string.Format("bear up the face: its run carries {0:0.0} m/s up it; a hitch {1:0.0} m in {2:0.00} s ({3:0.0} m/s){4}",
                    _bhCarry, BearHitchM, BearHitchT, BearHitchM / BearHitchT, _bhHug > 0.05f ? ", hugging" : ""));
            }
            else if ((Time.frameCount & 7) == 0) BearHugLook(n);
            float psh = _input != null ? _input.Move.y : 0f;        // climb on the forward-back axis: W / up, never A / D
            float a = Mathf.Clamp01(Mathf.Abs(psh));
            float go = psh > 0.2f ? 1f : (psh < -0.2f ? -1f : 0f);  // up under the drive, settle when it eases to nothing or he turns away

            // The lip over the top: with the stick up, a ledge within reach with flat ground on it ends the climb
            if (go > 0f && Time.time - _bhLipEnd > 1f && BearLipAhead(n)) { BearLipHaul(dt); return; }
            float total = BearHitchT;                               // one full hitch (rise + settle)
            float sp = BearHitchM;                                  // metres up per full hitch
            float front = go * a * dt / total;                      // new hitch progress this frame (sign = direction)
            // Rise is the hitch length times the shape weight times the phase speed; with go or
            // the stick at zero, front is zero and he hangs without rising.
            float rise = sp * HitchShape(_bhPh) * front / dt;       // the hitch's instantaneous rise
            if (_bhCarry > 0f)                                      // the run-in carry decays away
            {
                // Carry falls at 10.791 m/s per second: a 6 m/s run-in gives 3.3 m/s of carry,
                // which is gone in about 0.31 s.
                _bhCarry = Mathf.Max(0f, _bhCarry - 10.791f * dt);
                // The decaying run-in carry overrides the hitch while it is the larger rise, and
                // advances the phase at least as fast as that carry would, so the rhythm is not
                // left behind when the carry runs out.
                if (_bhCarry > rise) { front = Mathf.Max(front, _bhCarry * dt / sp); rise = _bhCarry; }
            }
            _bhPh += front;
            Vector3 v2 = _rb.linearVelocity, lat = Vector3.ProjectOnPlane(v2, n); lat.y = 0f;
            // Only the velocity across the face is halved each step; the component along the face
            // normal is kept whole so the motor's hold against the wall is not disturbed, and
            // vertical speed is replaced by the rise.
            _rb.linearVelocity = lat * 0.5f + Vector3.up * rise + Vector3.Project(v2, n);
        }

        /// <summary>Is there a lip close above his head? A ceiling just over him, a thick enough edge within
        /// reach up the face, and flat ground over the top where his head would end up. False on any miss;
        /// the climb then climbs as usual</summary>
        private bool BearLipAhead(Vector3 n)
        {
            if (_bhCap == null) _bhCap = _motor.GetComponent<CapsuleCollider>();
            if (_bhCap == null) return false;
            var lsc = _motor.transform.lossyScale;
            // Height is never less than his diameter, so a squashed capsule still probes above his
            // head.
            float r = _bhCap.radius * Mathf.Max(lsc.x, lsc.z), H = Mathf.Max(2f * r, _bhCap.height * lsc.y);
            var rb0 = _rb.position;
            // Needs a downward-facing ceiling within 0.35 m above his head; without one the climb
            // simply carries on.
            if (!Physics.SphereCast(rb0 + Vector3.up * (H - r), 0.9f * r, Vector3.up, out var ceil, 0.35f,
                    EnvMask, QueryTriggerInteraction.Ignore) || ceil.normal.y > -0.3f) return false;
            var cp = _motor.ClimbContactPoint;                                // the face point he is climbing
            float d0 = Vector3.Dot(rb0 - cp, n);                              // his stand-off from it
            float h = 0f;                                                     // how far the lip sticks out over the face
            for (int k = 0; k < 3; k++)                                       // three probes, the deepest wins
            {
                if (Physics.Raycast(rb0 + Vector3.up * (H + 0.1f + 0.35f * k) + n * 4f, -n,
                        out var d, 4.5f, EnvMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(d.normal.y) < 0.5f)
                    h = Mathf.Max(h, Vector3.Dot(d.point - cp, n));
            }
            // A lip sticking out under 5 cm is just the flat face continuing; one beyond 3 m is
            // too far for him to reach.
            if (h < 0.05f || h > 3f) return false;                            // not a lip (flat behind it, or out of reach)
            float pull = 0.35f * (_body != null ? _body.Length : 9.5f);
            // Probes for ground half-way across the lip from the face, measured from his own
            // stand-off, d0.
            var q = rb0 + n * (0.5f * h - d0);
            q.y = rb0.y + H + pull;
            if (!Physics.Raycast(q, Vector3.down, out var g, pull + 0.6f, EnvMask, QueryTriggerInteraction.Ignore)
                || g.normal.y < 0.6f || g.point.y < rb0.y + H - 0.2f) return false;   // no flat ground up there
            _bhLipAt = Time.time;
            _bhLipFrom = rb0; _bhLipOut = Mathf.Max(0f, h + r + 0.15f - d0); _bhLipN = n;
            _bhLipD0 = d0; _bhLipR = r;
            _bhLipTop = g.point.y;
            _bhLipT = ApeFlipFor * BearHitchT;
            Say(string.Format("bear under a lip {0:0.00} m out, its top {1:0.0} m over his head: it reaches over and hauls itself up past it",
                h, g.point.y - rb0.y - H));
            return true;
        }

        private bool BearLipHaul(float dt)                              // each frame until the top under him: out past the rim, down onto it
        {
            // The +dt reads progress at the end of this step; the 0.2 s floor keeps a tiny haul
            // time from jumping w straight past 1.
            float w = (Time.time + dt - _bhLipAt) / Mathf.Max(0.2f, _bhLipT);
            // Landing counts only once he is off the climb and grounded, and either the haul time
            // is up or he is more than 5 cm past the face plane toward the top.
            bool over = !_motor.Climbing && _motor.Grounded
                && (w >= 1f || Vector3.Dot(_rb.position - _bhLipFrom, _bhLipN) + _bhLipD0 < -0.05f);
            // 1.4 is a hard time limit: if he has neither landed nor come back past the face by
            // then, the haul is dropped and the normal climb resumes.
            if (over || w > 1.4f)                                       // landed, or the haul ran out of time: the climb ends
            {
                _bhLipAt = -9f; _bhLipEnd = Time.time;
                Say(over ? "bear over the lip: on the top" : "bear's haul over the lip let go");
                return false;
            }
            var n = _bhLipN; var pos = _bhLipFrom;
            float outF = Smooth(Mathf.Clamp01(w / 0.3f));               // the body swings out from the face
            float roll = Smooth(Mathf.Clamp01((w - 0.3f) / 0.42f));      // and rises up to the top
            // Swinging in must cover the outward swing, the stand-off, his radius and 0.6 m more,
            // so the capsule ends fully over the rim.
            float clear = _bhLipOut + _bhLipD0 + _bhLipR + 0.6f;         // then in over the top, past the rim
            float swung = Smooth(Mathf.Clamp01((w - GrabHunt) / 0.3f));
            pos += n * (_bhLipOut * outF - clear * swung);
            pos.y = Mathf.Lerp(_bhLipFrom.y, _bhLipTop + 0.15f, roll);
            // The haul drives the body by velocity toward the scripted point instead of
            // teleporting, so collisions still apply; the 30 m/s clamp limits the jump after a
            // long frame.
            _rb.linearVelocity = Vector3.ClampMagnitude((pos - _rb.position) / Mathf.Max(0.001f, dt), 30f);
            return true;
        }

        private void BearHugLook(Vector3 n)
        {
            // How far the face runs to either side of him: a narrow face he hugs
            float len = _body != null ? _body.Length : 9.5f;
            float reach = SwallowFor * len;
            var o = _rb.position + Vector3.up * 1f;
            var u = Vector3.Cross(Vector3.up, n);                 // across his shoulders
            float[] d = { reach, reach };
            for (int s = 0; s < 2; s++)
                for (int k = 1; k <= 6; k++)
                {
                    float dist = reach * k / 6f;
                    // Each probe steps sideways in sixths of reach; the first probe that misses
                    // the face marks where that side ends, and a side that never misses keeps the
                    // full reach.
                    if (!Physics.Raycast(o + n * SpinCatch + u * ((s == 0 ? -1f : 1f) * dist), -n, 2.2f,
                            EnvMask, QueryTriggerInteraction.Ignore))
                    { d[s] = dist; break; }
                }
            float near = Mathf.Min(d[0], d[1]);
            bool open = d[0] + d[1] < 0.6f * len;
            // An open face (under 0.6 of his body length in all) gets full hug; otherwise the hug
            // grows as the nearer edge comes closer, out to reach.
            _bhHug = open ? 1f : 1f - Smooth(near / reach);
            _bhHugSide = open ? 0f : (d[0] < d[1] ? -1f : 1f);     // the face ends nearer on this side
        }

        /// <summary>Ease the horizontal velocity toward want at rate per second</summary>
        private void RootTo(Vector3 want, float rate, float dt)
        {
            // The exponential keeps easing rate-correct at any dt: rate 6 over 1/60 s covers about
            // 9.5% of the gap; vertical speed is left alone.
            var v = _rb.linearVelocity; float t = 1f - Mathf.Exp(-rate * Mathf.Max(0f, dt));
            v.x = Mathf.Lerp(v.x, want.x, t); v.z = Mathf.Lerp(v.z, want.z, t);
            _rb.linearVelocity = v;
        }

        /// <summary>Open a strike's travel once u reaches at: speed metres spread over the given time.
        /// The bit marks it spent so it does not relaunch within the same move</summary>
        private void PushOver(int bit, float at, float u, float speed, float over)
        {
            // Each bit fires once per move; _bmPushed must be cleared when a new move starts or
            // the strike never launches again.
            if (u < at || (_bmPushed & (1 << bit)) != 0) return;
            // Rate spreads the travel over the given time, with CD0 as the smallest divisor so a
            // zero wind-up cannot divide by zero.
            _bmPushed |= 1 << bit; _bmPushLeft = speed; _bmPushRate = speed / Mathf.Max(CD0, over);
        }

        /// <summary>As PushOver but the whole lunge at once, along fwd, once u reaches at</summary>
        private void Push(int bit, float at, float u, Vector3 fwd, float speed)
        {
            if (u < at || (_bmPushed & (1 << bit)) != 0) return;
            _bmPushed |= 1 << bit; Lunge(fwd, speed);
        }

        /// <summary>The step height of a beast form, from its height (the snake from its length)</summary>
        public static float StepOf(string form, float height, float length)
        {
            switch (form)
            {
                case "CAT": return SwallowFor * height;
                case "BEAR": return SwallowFor * height;
                case "WOLF": return 0.5f * height;
                case "ELEPHANT": return 0.36f * height;
                case "APE": return 0.42f * height;
                case "CROCODILE": return Mathf.Max(BwFat, 0.5f * height);
                case "SNAKE": return Mathf.Max(1.4f, GrabClose * length);     // one very long body
                case "EAGLE": return 0.3f * height;
                default: return 0.35f * height;
            }
        }

        private bool BwPushes(SwingBodyWorld.Cap c)
        {
            var p = c.part;
            if (p == SwingBodyPlan.Part.Tail || p == SwingBodyPlan.Part.Wing || p == SwingBodyPlan.Part.Fin) return false;
            if (_body is SwingApexGiant.SnakeBody) return c.k <= 6;        // only the snake's front capsules
            if (_body is SwingApexGiant.ElephantBody && _bwGore != null
                && _bwGore.plan.Names[c.k].StartsWith("trunk")) return false; // the trunk does not push
            return true;
        }

        private SwingGoreBody BwGoreOf(SwingApexGiant.Body b)
        {
            return GoreOf(b);
        }

        /// <summary>The current giant brain while one stands, else null</summary>
        internal static SwingApexGiant Live { get { return _it; } }

        /// <summary>Is there a standing giant body to carry? A limp, dead or gone one is not</summary>
        private bool BwUp()
        {
            if (_body == null || _form == null || _phase != Phase.Giant || _motor == null || _rb == null || _rig == null) return false;
            if (SwingPlayerDamage.Dead || SwingReplay.Replaying || _takeHeld) return false;
            // A new body clears all cached body-world state so nothing carries over from the
            // previous form.
            if (!ReferenceEquals(_bwFor, _body)) { _bwFor = _body; _bwGore = null; _bwHave = false; _bwDrawnN = -1; _bwKickAt = -9f; _bwStagUntil = -9f; }
            if (_bwGore == null || _bwGore.Gone) _bwGore = BwGoreOf(_body);
            return _bwGore != null && !_bwGore.Gone && !_bwGore.Limp && !_bwGore.Dead && !_bwGore.Active && _bwGore.plan != null;
        }

        /// <summary>The ape is coiling or has just charged</summary>
        private bool ApeChargingNow { get { return _form != null && _form.name == "APE" && (_apeCoiling || Time.time - _charging < ApeSpinFor); } }

        /// <summary>A verb with his body on it this frame (wall run/climb, vault, cling, leap, wall
        /// lunge, hang, swim, sit, a tumble, or an ape move picking him up)</summary>
        private bool BwOwned
        {
            get
            {
                return _motor.Climbing || _motor.WebWallRunning || _motor.RunningUpWall || _motor.Vaulting
                    || _cling || _leaping || _wallLunge || _apeHanging || SwingSwim.Holding || _motor.Seated || Tumbling
                    || (_form != null && _form.name == "APE" && (_apeOntoAt >= 0f || _apeTopAt >= 0f));
            }
        }

        /// <summary>Asked by the climb motor: does the live giant refuse to climb this face? The reason
        /// is said at most once every few seconds</summary>
        public static bool RefusesFace(UnityEngine.RaycastHit hit)
        {
            var g = _it;
            // The climb motor calls this statically; with no live giant nothing is refused.
            if (g == null || g._body == null || g._form == null || g._phase == default(Phase) || g._motor == null) return false;
            int why = g.BwNoFace(hit.collider, hit.point, hit.normal);
            // The message is throttled to once every 3 s because the motor asks every frame it
            // touches a face.
            if (why != 0 && Time.time - g._bwThinSaid > 3f)
            {
                g._bwThinSaid = Time.time;
                Say("body · wall rule: " + (why == 1 ? "a post" : why == 3 ? "a thing lower than its step" : "a thing thinner than it")
                    + " is no face for the " + g._form.name.ToLowerInvariant() + ": not climbed");
            }
            return why != 0;
        }

        /// <summary>A face he will not climb (see BwNoFace)</summary>
        private bool BwThin(Collider c, Vector3 p, Vector3 n)
        {
            return BwNoFace(c, p, n) != 0;
        }

        /// <summary>Why a face is refused: 0 not at all, 1 a post, 2 thinner than him (or no collider),
        /// 3 lower than his step above the ground under him</summary>
        private int BwNoFace(Collider c, Vector3 p, Vector3 n)
        {
            if (c == null) return 2;
            if (SwingLampImpacts.CarIgnores(c)) return 1;
            n.y = 0f;
            // A horizontal-normal floor has no width to measure, so it is allowed.
            if (n.sqrMagnitude < 0.0001f) return 0;                     // a floor, nothing to measure
            n.Normalize();
            var side = Vector3.Cross(n, Vector3.up);
            float reach = Mathf.Clamp(0.12f * Mathf.Max(1f, _body.Length), AimHold, 1.6f);
            int mask = _motor.environmentMask;
            bool thin = false;
            for (int k = 0; k < 2 && !thin; k++)            // at the contact height and once higher
            {
                var q = p + Vector3.up * (k * ApeSpinFor);
                thin = BwFaceAt(q - side * reach, n, mask) || BwFaceAt(q + side * reach, n, mask);
            }
            // No face is found a body-width to either side at either height: the thing is narrower
            // than him.
            if (!thin) return 2;
            float ground = float.NaN;
            if (_motor.Grounded) ground = _rb.position.y;
            else if (Physics.Raycast(_rb.position + Vector3.up * 0.5f, Vector3.down, out var dv,
                    80f, mask, QueryTriggerInteraction.Ignore)) ground = dv.point.y;   // airborne: the ground under him
            if (!float.IsNaN(ground))
            {
                var hi = new Vector3(p.x, ground + BwStep + AimHold, p.z);
                // Nothing to stand against above his step: a desk, a bin, a kerb step
                if (hi.y > p.y + 0.2f && !BwFaceAt(hi, n, mask) && !BwFaceAt(hi - side * reach, n, mask)
                    && !BwFaceAt(hi + side * reach, n, mask)) return 3;
            }
            return 0;
        }

        /// <summary>Is there a steep face just ahead at this point, other than a fixture the car ignores?</summary>
        private static bool BwFaceAt(Vector3 p, Vector3 n, int mask)
        {
            return Physics.Raycast(p + n * 0.6f, -n, out var h, 3.1f, mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(h.normal.y) < GrabHunt && !SwingLampImpacts.CarIgnores(h.collider);
        }

        /// <summary>While giant, his capsule ignores the lamp posts and other such fixtures around his
        /// body; once he is not, they collide with him again</summary>
        private void BwPoles(bool giant)
        {
            if (_motor == null) return;
            if (_bwHisCap == null) _bwHisCap = _motor.GetComponent<CapsuleCollider>();
            if (_bwHisCap == null) return;
            if (!giant)
            {
                if (_bwPolesOff.Count == 0) return;
                for (int i = 0; i < _bwPolesOff.Count; i++)
                    if (_bwPolesOff[i] != null) Physics.IgnoreCollision(_bwHisCap, _bwPolesOff[i], false);
                _bwPolesOff.Clear();
                return;
            }
            // The search radius grows by a tenth of his speed, so fast movement catches posts
            // before he reaches them.
            int n = Physics.OverlapSphereNonAlloc(_rb.position + Vector3.up * 0.9f, PlungePullG + _rb.linearVelocity.magnitude * 0.1f,
                _bwPoleOv, _motor.environmentMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var o = _bwPoleOv[i];
                // Entries already in the list are skipped, so each collider is ignored and later
                // restored once.
                if (o == null || !SwingLampImpacts.CarIgnores(o) || _bwPolesOff.Contains(o)) continue;
                Physics.IgnoreCollision(_bwHisCap, o, true);
                _bwPolesOff.Add(o);
            }
        }

        /// <summary>His step height in the current form</summary>
        private float BwStep => _body == null || _form == null ? AimHold : StepOf(_form.name, Mathf.Max(0.5f, _body.Height), Mathf.Max(1f, _body.Length));
        private float BwKg => _bwGore == null ? 5000f : Mathf.Max(50f, _bwGore.plan.kg);

        internal void BodyWorldFixedLate() { BwSmallOff(_body != null && _form != null && _phase == Phase.Giant && _rb != null); }

        internal void BodyWorldFixed(float dt)
        {
            BwPoles(_body != null && _form != null && _phase == Phase.Giant && _rb != null);
            BwSmallOff(_body != null && _form != null && _phase == Phase.Giant && _rb != null);
            if (SwingBodyWorld.Small == null) SwingBodyWorld.Small = SmallToBody;
            if (!BwUp() || !_bwHave || dt <= 0f || _rb.isKinematic) { BwScrapeEnd(); return; }
            bool owned = BwOwned;
            bool flying = _body is EagleBody && _eFly;   // up over everything
            // A flying eagle keeps the body checks even during owned verbs, since it is over
            // everything.
            if (owned && !flying) { BwScrapeEnd(); return; }   // a climb, vault, leap, hang, swim, sit or tumble has him
            int mask = _motor.environmentMask;
            var root = _root; var plane = _motor.transform;
            var p0 = _rb.position + _bwRigOff;
            Vector3 rigid = p0 - _bwAnchor0;
            Vector3 v = _rb.linearVelocity;
            float yFeet = p0.y, step = flying ? 0f : BwStep;
            float now = Time.time;
            Vector3 pushFwd = Vector3.zero;
            if (!flying && !Refuses(Wall.Climb) && !ApeChargingNow)
            {
                pushFwd = _motor.WishDirection; pushFwd.y = 0f;
                if (pushFwd.sqrMagnitude < 0.25f) pushFwd = Vector3.zero; else pushFwd.Normalize();
            }
            Vector3 speed = _rb.linearVelocity;   // the footprint grows with how fast he is moving
            var bb = new Bounds(_bwN0Mid + rigid, Vector3.one);
            for (int i = 0; i < _bwCaps.Count; i++) { bb.Encapsulate(_bwCaps[i].a + rigid); bb.Encapsulate(_bwCaps[i].b + rigid); }
            // The gather box grows with the distance covered this step plus 3 m of margin, so the
            // sweep has every nearby collider.
            bb.Expand(2f + 2f * speed.magnitude * dt + 1f);
            _bwNearStep.Gather(bb, mask, root, plane, false);
            float bInside = SwingBodyWorld.Inside(_bwNearStep, _bwCaps, rigid, yFeet, step, BwPushes, !flying,
                out Vector3 push, out string bHit, out Vector3 pedalN, out _);
            // A push straight against his own stride is not applied here; the sweep handles that
            // as an arrest.
            bool aloft = pushFwd.sqrMagnitude > 0.5f && push.sqrMagnitude > 0.000001f && Vector3.Dot(push.normalized, pushFwd) < -0.5f;  // the push works against his own stride
            bool footing = !flying && _form != null && (_form.name == "WOLF" || !Refuses(Wall.Climb)) && !ApeChargingNow;
            if (bInside > 0.01f && push.sqrMagnitude > 0.000001f && !aloft && !footing)
            {
                // Push-out is capped at 0.25 m plus 0.6 of this step's horizontal travel, so a
                // deep overlap resolves over several steps rather than in one jump.
                float cap = 0.25f + 0.6f * new Vector2(v.x, v.z).magnitude * dt;  // at most so much per fixed step
                if (push.magnitude > cap) push = push.normalized * cap;
                _rb.position += push; rigid += push;
                Vector3 n1 = push.normalized;
                float bang = Vector3.Dot(v, n1);
                // Only the speed driving into the face is removed; speed away from it and along it
                // is kept.
                if (bang < 0f) v -= n1 * bang;
                if (now - _bwSayAt > 1f) { _bwSayAt = now; Say(string.Format("body · {0} pushed out of {1} {2:0.00} m", _form.name.ToLowerInvariant(), bHit ?? "a face", bInside)); }
            }
            var fwd = _body.Forward;
            if (bInside < 0.05f) { _bwGoodFwd = fwd; _bwJam = false; }   // his own line is clear
            else if (!flying && !footing && bInside > 0.2f && push.magnitude < AimHold * bInside && _bwGoodFwd.sqrMagnitude > 0.5f)  // wedged: hold the last way that was fine
            {
                var kp = new Vector3(v.x, 0f, v.z);
                var ka = _bwGoodFwd * Vector3.Dot(kp, _bwGoodFwd);
                v.x = ka.x; v.z = ka.z;
                _motor.FaceYaw(Mathf.Atan2(_bwGoodFwd.x, _bwGoodFwd.z) * Mathf.Rad2Deg);
                if (!_bwJam) { _bwJam = true; Say(string.Format("body · {0} jammed across the street ({1:0.00} m in both sides): its turn held", _form.name.ToLowerInvariant(), bInside)); }
            }
            // The trace: his travel this fixed step against the world (SwingBodyWorld.Sweep)
            Vector3 u = flying ? v : new Vector3(v.x, 0f, v.z);
            float tTime = float.NaN;
            var tchit = SwingBodyWorld.Sweep(_bwNearStep, _bwCaps, rigid, u * dt, mask, root, plane, yFeet, step, BwPushes, ref tTime);
            bool footCatch = false;
            if (tchit.any && pushFwd.sqrMagnitude > 0.5f)    // walking straight into a steep face: not a stop
            {
                var into = -new Vector3(tchit.n.x, 0f, tchit.n.z).normalized;
                // Walking into a steep face counts as no stop, so the climb motor can take the
                // face instead of the sweep arresting him.
                if (Vector3.Dot(pushFwd, into) > 0.5f && Mathf.Abs(tchit.n.y) < 0.5f) tchit.any = false;
            }
            if (footing) tchit.any = false;
            if (tchit.any)
            {
                var hn = tchit.n; if (!flying) { hn.y = 0f; hn = hn.sqrMagnitude > 0.0001f ? hn.normalized : -u.normalized; }
                float vn = Mathf.Max(0f, -Vector3.Dot(u, hn));              // how hard into the thing
                float want = u.magnitude * dt;
                // Stops 3 cm short of the contact so the next sweep does not start touching the
                // surface.
                float dz = Mathf.Max(0f, tchit.dist - 0.03f);
                Vector3 sliding = u - hn * Vector3.Dot(u, hn);              // the sliding part survives
                Vector3 cont = want > 0.00001f ? u.normalized * dz : Vector3.zero;
                float contIn = Mathf.Max(0f, -Vector3.Dot(cont, hn));
                // Only the advance up to the contact goes inward, so he closes the gap in this
                // step without carrying speed through the face.
                Vector3 speedAfter = sliding - hn * (contIn / dt);          // only the advance up to the contact goes inward
                if (vn > 0.5f) footCatch = true;                            // a real arrest, not a skim
                BwImpact(tchit, hn, vn, u, ref speedAfter);
                if (footCatch) BwScrape(tchit, hn, vn, ref speedAfter, dt);
                if (flying) v = speedAfter;
                else { v.x = speedAfter.x; v.z = speedAfter.z; }
            }
            // The scrape ends only after 0.15 s without a real arrest, so brief skims do not cut
            // it in and out.
            if (!footCatch && now - _bwScrapeSeen > 0.15f) BwScrapeEnd();
            if (!flying)
            {
                BwSmallFixed(ref v, dt);
                if (_motor.Grounded) BwKerb(ref v, dt);
                if (_motor.Grounded) BwStepHim(ref v, yFeet, step, mask, root, plane, dt);
                BwCars(rigid, ref v, yFeet, step);
                BwBodies(rigid, ref v);
            }
            if (now < _bwStagUntil)
            {
                // Ease into the stagger velocity and let go when it is spent
                float age = 1f - (_bwStagUntil - now) / 0.6f;
                Vector3 leave = _bwStagV * Mathf.Clamp01(1f - age);
                v.x = Mathf.Lerp(v.x, leave.x, 0.35f); v.z = Mathf.Lerp(v.z, leave.z, 0.35f);
            }
            _rb.linearVelocity = v;
        }
    }
}
