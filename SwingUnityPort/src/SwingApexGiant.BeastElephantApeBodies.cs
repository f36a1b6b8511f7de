/*
 * Three kinds of giant body (a beast that takes bear or wolf form, an elephant, and a gorilla)
 * each fill the same Body contract: aim points such as Forward and Jaws, per-frame Drive and Face,
 * growth, actions, death and removal. The beast's Drive decides each frame whether its rig is
 * posed against a vertical face: the bear climbing with the motor, rearing onto a wall ahead, or
 * carried over its lip, and the wolf clinging during a wall leap. The decision is then written
 * into the rig's face fields before the body is driven. The elephant and ape mostly pass calls
 * through to their own rigs.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        private sealed partial class BeastBody : Body
        {
            /// <summary>
            /// Built from the rig's yaw alone, so pitch and roll never tilt the aim; with no rig it
            /// points along world forward.
            /// </summary>
            public override Vector3 Forward => Quaternion.Euler(0f, _b != null ? _b.Yaw : 0f, 0f) * Vector3.forward;
            /// <summary>
            /// A little ahead of the head, scaled by body length; with no rig it falls back to the
            /// world origin.
            /// </summary>
            public override Vector3 Jaws => _b != null ? _b.HeadAt + Forward * (0.08f * _len) : Vector3.zero;

            /// <summary>
            /// The bone four past the leg's first bone stands for that leg's paw; with no rig it
            /// returns Jaws.
            /// </summary>
            public Vector3 Paw(int leg) => _b != null && _b.Rig != null ? _b.Rig.pos[SwingBeastRig.LegBone(leg) + 4] : Jaws;
            public float Tk => _b != null ? _b.MovePace : 1f;

            /// <summary>
            /// Each frame one of three face cases is chosen in priority order (rear-up, bear climb,
            /// wolf cling); if none holds, the over-the-lip, slide, vault-haul and reset cases are
            /// tried. Watch collects the head-lead angle and is NaN until some case sets it.
            /// </summary>
            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            {
                if (_b == null) return;
                SwingApexGiant it = _it;
                SwingPlayerMotor m = it != null ? it._motor : null;
                SwingBeastRig r = _b.Rig;
                // Only the non-bear form reads wall-leap state; for the bear it stays default, so
                // its form never matches and look stays false.
                WallLeapInfo wl = _bear ? default : WallLeapNow;
                bool cat = wl.form == "WOLF";
                bool chase = _bear && m != null && m.Climbing,
                    look = cat && wl.clinging;
                float watch = float.NaN;
                bool bip = false;
                Vector3 beater = default, bepar = default;
                float bepaw = 1;
                // Rearing is only tested for the bear on foot: not climbing, not already over a
                // lip, pushing the stick, no move playing, and grounded or within a short drop of
                // ground.
                if (_bear && r != null && m != null && it != null && !chase && !_over && m.InputMagnitude > 0.2f && it._bm == SwingBeastRig.Move.None
                    && (m.Grounded || Physics.Raycast(m.transform.position + Vector3.up * 0.3f,
                        Vector3.down, 0.3f + 0.3f * _len, (int)m.environmentMask, QueryTriggerInteraction.Ignore)))
                {
                    // the face ahead is read from the same scan along his wished direction
                    Vector3 mv = m.WishDirection; mv.y = 0f;
                    int lay = (int)m.environmentMask;
                    // Reach grows with horizontal speed; for length 2 and speed 4, run = 1.6 and
                    // rise = 1.6 + 1.1 = 2.7.
                    float run = 0.6f + 0.25f * new Vector2(vel.x, vel.z).magnitude;
                    float rise = run + 0.55f * _len;
                    Vector3 o = m.transform.position;
                    if (mv.sqrMagnitude > 0.01f)
                    {
                        mv.Normalize();
                        // The wall must be near vertical and faced head-on, a second ray higher up
                        // must also hit so the face is tall enough, and RearFace must accept the
                        // collider.
                        if (Physics.Raycast(o + Vector3.up * 1f, mv, out RaycastHit wh, rise,
                                lay, QueryTriggerInteraction.Ignore)
                            && Mathf.Abs(wh.normal.y) < 0.38f && Vector3.Dot(mv, -wh.normal) > 0.6f
                            && Physics.Raycast(o + Vector3.up * (1f + 0.5f * _len), mv,
                                rise + 1f, lay, QueryTriggerInteraction.Ignore)
                            && RearFace(it, wh))
                        {
                            beater = wh.normal; beater.y = 0f;
                            if (beater.sqrMagnitude > 1e-4f)
                            {
                                beater.Normalize();
                                bepar = wh.point;
                                bip = true;
                                // The rear amount is 1 at distance run and 0 at distance rise; in
                                // the example a hit at 2.15 gives (2.15 − 1.6) / 1.1 = 0.5 before
                                // Smooth.
                                bepaw = Smooth(1f - (wh.distance - run) / (0.55f * _len));
                            }
                            if (bip && !_rearSaid)
                            {
                                // _rearSaid holds last frame's bip, so the message is logged only
                                // on the frame rearing begins.
                                SwingApexGiant.Say(string.Format("bear rears onto the face {0:0.0} m ahead of him", wh.distance));
                            }
                        }
                    }
                }
                _rearSaid = bip;
                if (r != null && m != null && (chase || look || bip))
                {
                    // Point and normal come from the rear hit first, then the climb contact, then
                    // the leap's face; the normal is flattened, and a degenerate one becomes world
                    // forward.
                    Vector3 fa = bip ? bepar : chase ? m.ClimbContactPoint : wl.facePoint;
                    Vector3 fn = bip ? beater : chase ? m.ClimbNormal : wl.faceNormal; fn.y = 0f;
                    fn = fn.sqrMagnitude > 1e-4f ? fn.normalized : Vector3.forward;
                    float up = m.Velocity.y;
                    r.faceCap = bip ? bepaw : 1f;
                    if (bip)
                    {
                        r.faceHitch = true;
                        r.faceReach = 0f; r.faceHug = 0f; r.faceGo = 0f; r.faceSlide = 0f; r.faceGather = 0f;
                    }
                    else if (chase)
                    {
                        if (it != null && it._bhOn)
                        {
                            // When the owner runs a hitch, the phase is copied from it rather than
                            // advanced here.
                            _faceCyc = it._bhPh;
                            r.faceHitch = true;
                            r.faceReach = 0.5f * it.BearHitchM;
                            r.faceHug = it._bhHug;
                            r.faceHugSide = it._bhHugSide;
                        }
                        else
                        {
                            // Without a hitch the cycle advances with vertical speed over stride
                            // length, so it stops when the climb stops and runs backward when
                            // sliding down.
                            _faceCyc += up * dt / Mathf.Max(0.1f, r.FaceStride);
                            r.faceHitch = false;
                            r.faceReach = 0f; r.faceHug = 0f;
                        }
                        // Effort follows vertical speed, reaching 1 at 2 m/s, with a floor of 0.5
                        // while a hitch runs.
                        r.faceGo = Mathf.Clamp01(Mathf.Max(Mathf.Abs(up) / 2f, it != null && it._bhOn ? 0.5f : 0f));
                        r.faceSlide = 0f; r.faceGather = 0f;
                    }
                    else
                    {
                        // The cling time comes from the WOLF leaper entry, 0.25 if absent, and is
                        // never below 0.1.
                        float c0 = Mathf.Max(0.1f,
                            WallLeapers.TryGetValue("WOLF", out WallLeaper cc) ? cc.cling : 0.25f);
                        // Grip ramps from 0 at the cling time to 1 after a further 0.35·c0 + 0.2;
                        // with c0 = 0.25, at 0.4 s grip is 0.15 / 0.2875 ≈ 0.52.
                        float grip = Mathf.Clamp01((wl.since - c0) / (0.35f * c0 + 0.2f));
                        _faceCyc += dt * (grip > 0f ? 3.2f : SpinCatch);
                        r.faceGo = grip > 0f ? 0.6f : 0.2f;
                        r.faceSlide = grip;
                        r.faceGather = Mathf.Clamp01(wl.squash);
                        if (wl.dir.sqrMagnitude > 0.0001f)
                            watch = Mathf.DeltaAngle(_b.Yaw, Mathf.Atan2(wl.dir.x, wl.dir.z) * Mathf.Rad2Deg);
                    }
                    r.face = true;
                    Vector3 rest = fa + Vector3.up * (0.1f * _len);
                    r.faceAt = rest;
                    r.faceN = fn;
                    r.faceCyc = _faceCyc;
                    r.faceHaul = 0f;
                    if (chase || bip)
                    {
                        // Climbing and rearing measure the face's extent and clear any pushed-out
                        // offset, and end any over-the-lip phase.
                        FaceShape(fa, fn, m); r.faceY = at.y; r.faceOver = false; r.faceOut = 0;
                        _faceOut = 0f; _faceOutV = 0f; _over = false;
                    }
                    else
                    {
                        // one persistent outward offset, raised only by actual penetration
                        float pen = Mathf.Max(0f, _faceOut + FacePen(fa, fn));
                        _faceOut = Mathf.SmoothDamp(_faceOut, pen, ref _faceOutV,
                            pen > _faceOut ? CD0 : 0.25f,
                            float.PositiveInfinity, Mathf.Max(1e-4f, dt));
                        r.faceOut = _faceOut;
                    }
                    // A landing jolt is only sent on the first face frame, when the leap landed on
                    // the face within 0.2 s, strong enough to cover the fall speed plus 2 with a
                    // minimum of 3.
                    if (!_onFace && look && wl.landedOnFace && Time.time - wl.landedAt < 0.2f)
                        r.Land(Mathf.Max(3f, Mathf.Abs(m.Velocity.y) + 2f));
                    _onFace = true;
                    _onFaceAt = Time.time;
                    _faceN = fn; _faceAt = fa;
                    // A ricochet aims partly off the face and partly sideways, to the side the
                    // leap's side value gives.
                    Vector3 want = look && wl.ricochet
                        ? -fn * 0.55f + Vector3.Cross(Vector3.up, fn) * (Oswald * (wl.side >= 0f ? 1f : -1f))
                        : -fn;
                    // The rig is pushed into the face with the motor's vertical speed; rearing
                    // keeps the true velocity.
                    if (!bip)
                        _b.Drive(at, want + Vector3.up * up, false);
                    else
                        _b.Drive(at, vel, false);
                    if ((chase || bip) && it != null)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // Only the first two paws count; each planted one presses the wall
                            // with force growing as the cube of the clamped bear scale, e.g.
                            // 280·2³ = 2240 for scale 2 within the clamp.
                            if (r.landed[i])
                                it.WallGives(r.pawAt[i], fn,
                                    280f * Mathf.Pow(Mathf.Clamp(BearScale, RoomHeadroom, 12f), 3f),
                                    0.35f);
                        }
                    }
                }
                else
                {
                    bool again = false;
                    float rideOut = 0f;
                    Vector3 rideFrom = at;
                    if (_bear && r != null && m != null)
                    {
                        rideFrom = m.transform.position;
                        // If the bear leaves the face with his feet near the top of the face, the
                        // over-the-lip phase begins.
                        if (_onFace && !_over
                            && rideFrom.y > r.faceTop - 0.6f && rideFrom.y < r.faceTop + BwFat)
                        {
                            // coming off the face over its top: he follows over
                            _over = true;
                            _overAt = Time.time;
                            _overAir = -1f;
                            SwingApexGiant.Say(string.Format("bear over the lip {0:0.0} m up: its trunk follows him over",
                                r.faceTop - r.faceBase));
                        }
                        // Positive once he is past the face plane, into the top; negative while he
                        // is still out in front.
                        rideOut = Vector3.Dot(_faceAt - rideFrom, _faceN);
                        if (air || !m.Grounded)
                        {
                            // The time he left the ground is kept while airborne; -1 marks
                            // grounded.
                            if (_overAir < 0f) _overAir = Time.time;
                        }
                        else
                            _overAir = -1f;
                        if (_over)
                        {
                            // Over ends on a long airtime, a drop well below the top, the rig
                            // finishing, a timeout scaled by pace, falling 1.5 m back out, or any
                            // owner move.
                            if (_over && ((_overAir >= 0f && Time.time - _overAir > AimHold)
                                || rideFrom.y < r.faceTop - RoomHeadroom || r.FaceOverDone
                                || Time.time - _overAt > 2.2f * Tk || rideOut < -1.5f
                                || (it != null && it._bm != SwingBeastRig.Move.None)))
                            {
                                SwingApexGiant.Say(string.Format("bear over the top: {0} after {1:0.00} s, {2:0.0} m in from the lip",
                                    r.FaceOverDone ? "all of it up" : "handed back early",
                                    Time.time - _overAt, rideOut));
                                _over = false;
                            }
                        }
                        again = _over;
                    }
                    // Sliding keeps the face pose for up to 0.3 s after contact while he stays
                    // near the foot of the face, close to it, not moving off it, and pushing into
                    // it.
                    bool slide = !again && _bear && r != null && m != null && _onFace && r.face && !r.faceOver
                        && Time.time - _onFaceAt < 0.3f && Vector3.Dot(vel, _faceN) < BwFat
                        && Vector3.Dot(rideFrom - _faceAt, _faceN) < 1.6f
                        && rideFrom.y - r.faceBase < 0.6f * _len
                        && m.InputMagnitude > 0.2f && Vector3.Dot(m.WishDirection, -_faceN) > AimHold;
                    // A vault just after the face contact starts the haul instead.
                    bool vslip = !again && !slide && r != null && m != null && _bear
                        && m.Vaulting && Time.time - _onFaceAt < BwFat;
                    if (slide)
                    {
                        r.faceY = rideFrom.y;
                        FaceEdges(r);
                    }
                    else if (again)
                    {
                        float along = new Vector2(vel.x, vel.z).magnitude;
                        _faceCyc += along * dt / Mathf.Max(0.5f, it != null ? it.BearHitchM : 3.8f);
                        r.face = true; r.faceOver = true; r.faceCap = 1f;
                        r.faceN = _faceN;
                        // Stepping rideOut along the normal from his position lands on the face
                        // plane level with him.
                        r.faceAt = rideFrom + _faceN * rideOut;
                        r.faceY = r.faceTop + rideOut;
                        r.faceCyc = _faceCyc; r.faceHitch = true; r.faceGo = 0.5f;
                        r.faceHaul = 0f; r.faceHug = 0f; r.faceOut = 0f;
                        FaceEdges(r);
                        // Over the lip the rig is driven into the face at least 0.5 m/s; this case
                        // skips the ordinary drive below.
                        _b.Drive(at, -_faceN * Mathf.Max(0.5f, along), false);
                    }
                    else if (vslip)
                    {
                        if (_haul < 0f) _haul = 0f;
                        // The haul ramps 0 to 1 over SwallowFor seconds; at 1 the face pose drops,
                        // and refreshing the contact time keeps this case alive while vaulting
                        // lasts.
                        _haul = Mathf.Min(1f, _haul + dt / SwallowFor);
                        r.face = _haul < 1f;
                        r.faceHaul = Smooth(_haul);
                        r.faceN = _faceN; r.faceGo = 0f;
                        r.faceAt = new Vector3(_faceAt.x,
                            Mathf.Max(_faceAt.y, at.y + AimHold * _h), _faceAt.z);
                        _onFaceAt = Time.time;
                    }
                    else
                    {
                        // -1 makes the next vault restart the haul from zero.
                        _haul = -1;
                        if (r != null)
                        {
                            r.face = false; r.faceOver = false; r.faceHaul = 0; r.faceHitch = false;
                            r.faceReach = 0f; r.faceHug = 0f;
                        }
                        _faceOut = 0f; _faceOutV = 0f;
                    }
                    // Sliding is driven as grounded even when airborne.
                    if (!again) _b.Drive(at, vel, air && !slide);
                    if (r != null && cat && wl.leaping)
                    {
                        if (_onFace) { r.faceN = _faceN; r.PushOff(); }
                        if (wl.spin >= 0f)
                        {
                            float to = wl.spinFromYaw + wl.spinDelta + wl.yawOff;
                            // The spin eases from its start yaw through the full turn plus offset;
                            // watch keeps the angle still to go.
                            _b.FaceYaw(wl.spinFromYaw + (wl.spinDelta + wl.yawOff) * Smooth(Mathf.Clamp01(wl.spin)));
                            watch = Mathf.DeltaAngle(_b.Yaw, to);
                        }
                        else if (Mathf.Abs(wl.yawOff) > 0.5f)
                        {
                            // Without a spin the yaw follows horizontal travel plus the offset,
                            // only above 1 m/s.
                            if (new Vector2(vel.x, vel.z).sqrMagnitude > 1f)
                                _b.FaceYaw(Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg + wl.yawOff);
                        }
                    }
                    // Only a slide carries the on-face mark into the next frame.
                    _onFace = slide;
                }
                // When no case set a lead, the head leads toward the wished direction, or straight
                // with little input.
                if (float.IsNaN(watch))
                {
                    watch = 0f;
                    if (m != null && m.InputMagnitude > 0.15f)
                    {
                        Vector3 mv = m.WishDirection; mv.y = 0f;
                        if (mv.sqrMagnitude > 0.0001f)
                            watch = Mathf.DeltaAngle(_b.Yaw, Mathf.Atan2(mv.x, mv.z) * Mathf.Rad2Deg);
                    }
                }
                _b.Lead = watch;
            }
            public bool BearOnFace => _bear && _b != null && _b.Rig != null && _b.Rig.face;

            /// <summary>
            /// The face's top and side edges are measured again only when the last measurement is
            /// over 0.2 s old, the point moved over 3 m, or the normal turned by more than about
            /// 11°.
            /// </summary>
            private void FaceShape(Vector3 c, Vector3 n, SwingPlayerMotor m)
            {
                SwingBeastRig r = _b.Rig;
                int lay = (int)m.environmentMask;
                if (!(Time.time - _fsAt > 0.2f) && !((c - _fsC).sqrMagnitude > 9f) && !(Vector3.Dot(n, _fsN) < 0.98f))
                {
                    // kept
                }
                else
                {
                    _fsAt = Time.time; _fsC = c; _fsN = n;
                    // Sentinels leave the face unbounded when nothing is found.
                    _fsTop = 1e9f; _fsLo = -1e9f; _fsHi = 1e9f;
                    // Horizontal axis along the face, used for the side edges.
                    Vector3 e = Vector3.Cross(Vector3.up, -n);
                    SwingBodyWorld.Face f = SwingBodyWorld.FaceAt(c, lay, Root, m.transform);
                    if (f.ok)
                    {
                        _fsTop = f.c.y + f.h.y;
                        // the face's own horizontal half-extents along the approach axis
                        Vector3 s = f.q * new Vector3(f.h.x, 0f, 0f);
                        Vector3 d = f.q * new Vector3(0f, 0f, f.h.z);
                        // The box half-extents are projected on that axis, giving the face's span
                        // around its centre.
                        float rad = Mathf.Abs(Vector3.Dot(s, e)) + Mathf.Abs(Vector3.Dot(d, e));
                        float m0 = Vector3.Dot(f.c, e);
                        _fsLo = m0 - rad; _fsHi = m0 + rad;
                    }
                    else if (Physics.Raycast(c - n * 0.6f + Vector3.up * 400f, Vector3.down, out RaycastHit hh, 402f, lay, QueryTriggerInteraction.Ignore)
                        && hh.point.y > c.y - 1f)
                    {
                        _fsTop = hh.point.y;
                    }
                    // The base is the ground out in front of the face, or 200 m below the contact
                    // if none.
                    _fsBase = Physics.Raycast(c + n * BwFat + Vector3.up * 0.5f,
                        Vector3.down, out RaycastHit g, 600f, lay, QueryTriggerInteraction.Ignore)
                        ? g.point.y : c.y - 200f;
                }
                r.faceTop = _fsTop; r.faceBase = _fsBase;
                FaceEdges(r);
            }
            /// <summary>
            /// Caches the collider check for 0.2 s per collider; a different collider is checked at
            /// once, and a zero result accepts the face.
            /// </summary>
            private bool RearFace(SwingApexGiant it, RaycastHit wh)
            {
                if (!ReferenceEquals(wh.collider, _rfC) || Time.time - _rfAt > 0.2f)
                {
                    _rfC = wh.collider; _rfAt = Time.time;
                    _rfOk = it.BwNoFace(wh.collider, wh.point, wh.normal) == 0;
                }
                return _rfOk;
            }
            private void FaceEdges(SwingBeastRig r)
            {
                // Left and right are the distances from the rig's face point to the measured edges
                // along the face.
                float along = Vector3.Dot(r.faceAt, Vector3.Cross(Vector3.up, -r.faceN));
                r.faceLeft = _fsLo - along; r.faceRight = _fsHi - along;
            }
            // How far the whole body comes out past the face's skin, off the rig's own bones
            private float FacePen(Vector3 c, Vector3 n)
            {
                Transform[] bn = _b != null ? _b.Bones : null;
                if (bn == null) return 0f;
                // With height 2 the skin is 0.1, so a bone 0.04 m in front gives 0.06.
                float skin = 0.05f * _h;
                float pen = -1e9f;
                for (int i = 0; i < bn.Length; i++)
                {
                    if (bn[i] == null) continue;
                    string nm = bn[i].name;
                    if (nm.StartsWith("forepaw") || nm.StartsWith("hind paw")
                        || nm.StartsWith("metacarpus") || nm.StartsWith("metatarsus")) continue;
                    pen = Mathf.Max(pen, skin - Vector3.Dot(bn[i].position - c, n));
                }
                return pen < -1e8f ? 0f : pen;
            }

            public override void Face(float yaw)
            {
                if (_b == null || float.IsNaN(yaw)) return;
                // The turn speed resets when Face has not run for over three frames, so an old
                // spin does not carry into a new turn.
                if (Time.frameCount - _faceFrame > 3) _faceYV = 0f;   // a fresh phase
                _faceFrame = Time.frameCount;
                // The bear turns more slowly than the wolf, both scaled by pace.
                float w = (_bear ? 0.075f : 0.05f) * Tk;
                _b.FaceYaw(Mathf.SmoothDampAngle(_b.Yaw, yaw, ref _faceYV, w,
                    float.PositiveInfinity, Mathf.Max(1e-4f, Time.deltaTime)));
            }
            public void Play(SwingBeastRig.Move m) { if (_b != null) _b.Play(m); }
            public void Cut(SwingBeastRig.Move m) { if (_b != null) _b.Cut(m); }
            public void Flinch(float side) { if (_b != null) _b.Flinch(side); }
            public void Burst() { if (_b != null) _b.Burst(); }
            public void StrikeAt(bool on, Vector3 at) { if (_b != null) _b.StrikeAt(on, at); }
            public void Stalk(float k) { if (_b != null && _b.Rig != null) _b.Rig.stalk = k; }
            public void Say(string call, float loud) { if (_b != null) _b.Say(call, loud); }
            public override void Grow(float size, bool real) { if (_b != null) _bake.Grow(_smr, _b.Feet, size, real); }
            public override void Act(int move) { }
            public override void Die(Vector3 from)
            {
                if (_b == null) return;
                _bake.Drop();
                if (_smr != null) _smr.forceRenderingOff = false;
                _b.Undrive();
                // The corpse is thrown away from the killer and upward.
                Vector3 o = Away(_b.Feet, from);
                if (_b.Gore != null) _b.Gore.Die(o * 4f + Vector3.up * 2f, false, o);
                _b.PutAway();
            }
            public override void Gone(bool now)
            {
                _bake.Drop();
                if (_b == null) return;
                // Strike is used for immediate removal, PutAway otherwise.
                if (now) _b.Strike();
                else _b.PutAway();
            }
        }

        private sealed class ElephantBody : Body
        {
            private readonly SwingElephant _e;
            private readonly float _s;
            private readonly Baker _bake = new Baker();
            public bool gripping;

            public ElephantBody(Vector3 feet, float yaw)
            {
                // The scale is held to 1–6.
                _s = Mathf.Clamp(ElephantScale, 1f, 6f);
                _e = SwingElephant.Make(SwingElephant.Kind.Cow, Root, feet, yaw, 9400, _s);
                _e.fullRate = true;
                // Driving once at spawn poses the body before the first update.
                _e.Drive(feet, Vector3.zero, yaw, false);   // he poses from the first frame
            }

            public SwingElephant E => _e;
            public SwingElephantRig Rig => _e != null ? _e.Rig : null;
            public Vector3 Tusks => _e != null ? _e.Tusks : Jaws;
            public Vector3 TrunkTip => _e != null ? _e.TrunkTip : Jaws;
            public override float Height => _e != null ? _e.Height : 3f * _s;
            public override float Length => 6f * _s;
            public override Vector3 Middle => _e != null ? _e.Middle : Vector3.zero;
            public override Vector3 Forward => Quaternion.Euler(0f, _e != null ? _e.Yaw : 0f, 0f) * Vector3.forward;
            // mouth ahead of him; once he has the trunk, where it stands now
            public override Vector3 Jaws => _e == null ? Vector3.zero
                : gripping ? _e.TrunkTip : _e.Mouth + Forward * (AimHold * _s);
            public override Vector3 Eye => Middle + Forward * (0.42f * Length) + Vector3.up * (SwallowFor * Height);
            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            {
                if (_e == null) return;
                // A NaN yaw is handed through, leaving heading to faceYaw set by Face.
                _e.Drive(at, vel, float.NaN, air);
            }
            public override void Face(float yaw) { if (_e != null) _e.faceYaw = yaw; }
            public override void Grow(float size, bool real) { if (_e != null) _bake.Grow(_e.SkinRenderer, _e.Feet, size, real); }
            private float _gore = 1f;
            /// <summary>
            /// Moves 0–4 map to whip, hook, build, trumpet and stomp; other values do nothing.
            /// </summary>
            public override void Act(int move)
            {
                if (_e == null || _e.Rig == null) return;
                if (move == 3) _e.Rig.Play(SwingElephantRig.Move.Trumpet);
                else if (move == 2) _e.Rig.Play(SwingElephantRig.Move.Build);
                else if (move == 0) _e.Rig.Play(SwingElephantRig.Move.Whip, _gore = -_gore);
                else if (move == 1) _e.Rig.Play(SwingElephantRig.Move.Hook, _gore = -_gore);
                else if (move == 4) _e.Stomp();
            }
            public override void Die(Vector3 from)
            {
                if (_e == null) return;
                _bake.Drop();
                SkinnedMeshRenderer sm = _e.SkinRenderer;
                if (sm != null) sm.forceRenderingOff = false;
                _e.Undrive();
                Vector3 o = Away(_e.Feet, from);
                if (_e.Gore != null) _e.Gore.Die(o * 3f + Vector3.up, false, o);
            }
            public override void Gone(bool now)
            {
                _bake.Drop();
                if (_e == null) return;
                if (now) _e.Strike();
                else SwingUnseen.PutAway(_e.gameObject, null);
            }
        }

        private sealed partial class ApeBody : Body
        {
            private readonly SwingPrimate _p;
            private readonly float _s;
            public bool Carrying;
            public Vector3 beatHoldAt;
            public int beatHold = -1;
            private float _beatPh;
            private float _beatUntil = -1f;
            private int _beatN = -1;
            private float _rear;        // stand on two legs
            private float _rearV;
            private float _rearTo;
            private float _lean;        // lean across two legs: -1 left, 0 centre, 1 right
            private Vector3? _fl;
            private Vector3? _fr;
            private float _crouch;
            private float _crouchV;
            private float _crouchTo;
            private float _squash;
            private float _pitchA;
            private float _pitchAV;
            private float _pitchTo;
            private float _twist;
            private float _twistV;
            private float _twistTo;
            private float _flinch;
            private float _flinchSide = 1f;
            private float _airFor;
            private float _fwdSpd;
            private float _fwdSpdV;
            private float _fwdSpdWas;
            private float _accLean;
            private float _accLeanV;
            private float _turnTwist;
            private float _turnTwistV;
            private bool _offHands;
            private Vector3? _look;
            private float _faceYaw;
            private float _faceUntil = -9f;
            private float _landX;
            private float _landV;
            private const float BeatRise = 0.28f;
            private readonly Baker _bake = new Baker();

            public ApeBody(Vector3 feet, float yaw)
            {
                // The ape's scale is held to 4–30, and height and length are fixed fractions of
                // it.
                _s = Mathf.Clamp(ApeScale, 4f, 30f);
                _p = SwingPrimate.Make(Root, SwingPrimateBody.Kind.Gorilla, 0, _s,
                    1f, 9500, "His giant gorilla", null, feet, yaw);
                _p.Ridden = true;
                _p.knuckles = true;
                _p.Drive(feet, yaw);
            }

            public SwingPrimate Primate => _p;
            public override float Height => 0.5f * _s;
            public override float Length => 0.62f * _s;
            public override Vector3 Middle => _p != null ? _p.ChestPos : Vector3.zero;
            public override Vector3 Forward => Quaternion.Euler(0f, _p != null ? _p.Yaw : 0f, 0f) * Vector3.forward;
            // out in front of the chest, where the fists go
            public override Vector3 Jaws => _p != null
                ? (Carrying ? _p.HandPos(1) : _p.ChestPos + Forward * (0.32f * _s) + Vector3.down * (0.12f * _s))
                : Vector3.zero;
            public override Vector3 Eye => _p == null ? Vector3.zero
                : _p.HeadPos + Forward * (JumpCoilRun * _s) + Vector3.up * (0.04f * _s);
            /// <summary>
            /// A null side leaves that fist free.
            /// </summary>
            public void Fists(Vector3? left, Vector3? right) { _fl = left; _fr = right; }
            private float _openL, _openR;
            public void Open(float left, float right) { _openL = Mathf.Clamp01(left); _openR = Mathf.Clamp01(right); }
            public void Rear(float k) { _rearTo = Mathf.Clamp01(k); }
            public void Lean(float k) { _lean = Mathf.Clamp(k, -1f, 1f); }
            public void Crouch(float k) { _crouchTo = Mathf.Clamp01(k); }
            /// <summary>
            /// Squash only ever rises here, keeping the strongest request.
            /// </summary>
            public void Squash(float k) { _squash = Mathf.Max(_squash, Mathf.Clamp01(k)); }
            /// <summary>
            /// Adds to the landing velocity, so landings in quick succession stack.
            /// </summary>
            public void Land(float k) { _landV += Mathf.Clamp01(k) * LandW * 2.17f; }
            /// <summary>
            /// The figure falls with the square root of scale: at scale 8.8, 1.11 / (0.15·2) = 3.7,
            /// so Land(1) adds about 8.0.
            /// </summary>
            private float LandW => 1.11f / (0.15f * Mathf.Sqrt(Mathf.Max(0.2f, _s / 2.2f)));
            public void Pitch(float deg) { _pitchTo = deg; }
            public void Twist(float deg) { _twistTo = deg; }
            public void Look(Vector3? at) { _look = at; }
        }
    }
}
