/*
 * Defines the bodies a giant can take and the abstract Body contract that callers use to steer,
 * resize, animate and remove them. Four sealed bodies (eagle, crocodile, big cat, snake) map the
 * same calls onto their own rigs. The crocodile does the most work itself: it turns its action
 * state and phase weights into targets for the reptile rig and then steps it. The cat and snake
 * mostly forward to their components. Die plays a death and puts the object away, while Gone
 * either removes it at once or only puts it away, depending on `now`.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        /// <summary>
        /// Plain mutable record of four floats with no logic; every field starts at zero.
        /// </summary>
        public sealed class Lens
        {
            public float back, up;
            public float wider;
            public float at;

            public Lens() { }
        }

        /// <summary>
        /// Mutable description of one body choice. `make` is a factory taking a Vector3 and a
        /// float, the same shape as the (feet, yaw) constructors of the bodies below.
        /// </summary>
        public sealed class Form
        {
            public string name;
            public string icon;
            public bool water;
            public bool ready;
            public Func<Vector3, float, Body> make;
            public string x;
            public string b;
            public string rt;
            public string lt;
            /// <summary>
            /// Only numeric field with a non-zero default; the strings stay null and the bools
            /// false until set.
            /// </summary>
            public float reach = 1f;

            public Form() { }
        }

        sealed partial class EagleBody : Body
        {
            /// The air it has to spread into.
            void WingRoom(float s, Quaternion q, float semi, float lift, float handLift, int mask,
                          out float floor, out float foldMin)
            {
                // Wing direction at elevation l degrees: half of handLift is added, s scales the x
                // part, and q rotates the result into the body frame. For example, l = 30 with
                // handLift = 20 gives a 40 degree angle.
                Vector3 Dir(float l) { var j = (l + 0.5f * handLift) * Mathf.Deg2Rad;
                    return q * new Vector3(s * Mathf.Cos(j), Mathf.Sin(j), 0f); }

                // These defaults mean no limit: a floor of -90 never raises the Mathf.Max(lift,
                // floor) below, and a foldMin of 0 asks for no folding.
                floor = -90f; foldMin = 0f;
                // Shoulder point offset from _pos in the body frame, scaled by _r.k, with its x
                // side set by s.
                var shoulder = _pos + q * (new Vector3(s * 0.068f, 0.055f, 0.1f) * _r.k);

                // Ground is a wall too, so the wing rides the slope the
                // eagle is standing on instead of clipping through it.
                var tip = shoulder + Dir(lift) * semi;
                // The wingtip must stay one unit above the ground height sampled under the tip.
                var floorY = GroundAt(tip) + 1f;
                // Only searches when the tip is under that floor and the shoulder is over it. If
                // the shoulder itself is below, no angle can clear, so floor stays at -90.
                if (tip.y < floorY && shoulder.y > floorY)
                {
                    // Bisection between the current lift and 85 degrees, assuming the tip rises as
                    // the angle grows. Eight halvings leave a span of (85 - lift) / 256; with lift
                    // 5 that is about 0.31 degrees.
                    var lo = lift; var hi = 85f;
                    for (int i = 0; i < 8; i++)
                    {
                        var m = 0.5f * (lo + hi);
                        if ((shoulder + Dir(m) * semi).y < floorY) lo = m; else hi = m;
                    }
                    // hi is the lowest angle tested whose tip still clears the floor.
                    floor = hi;
                }

                // Casts along the wing at the angle already raised by the floor, out to full
                // length. foldMin grows as the hit comes nearer, by 1 / (0.75 * semi) per unit of
                // distance, and is clamped to 0..1. With semi = 4, each unit closer adds a third.
                if (Physics.Raycast(shoulder, Dir(Mathf.Max(lift, floor)), out var h, semi, mask,
                                    QueryTriggerInteraction.Ignore))
                    foldMin = Mathf.Clamp01((semi - h.distance + AimHold) / (0.75f * semi));
            }

            /// Walking feels like walking only if the feet lift over what
            /// stands between them. The strides scale with the step and its
            /// own speed.
            void Steps(Vector3 street, Vector3 side, Vector3 hv, float hs, float dt)
            {
                // Stride length taken from the rig's leg length.
                float reach = Oswald * _r.LegMax;
                // A step takes half a stride divided by horizontal speed, with speed floored at
                // 0.5 so a near stop cannot stretch a step without limit. The result is clamped,
                // then scaled by the square root of _rk. For example, reach 2 and hs 2 give 0.5
                // before the clamp.
                float dur = Mathf.Clamp(0.5f * reach / Mathf.Max(0.5f, hs), 0.26f, SwallowFor) * Mathf.Sqrt(_rk);

                // On the first call the planted feet are seeded from the rig's foot transforms, or
                // from the rest spots if those are missing.
                if (!_footSet)
                {
                    _footSet = true;
                    for (int i = 0; i < 2; i++)
                    {
                        // Foot 0 rests on the -side offset and foot 1 on +side.
                        Vector3 rest = street + (i == 0 ? -side : side);
                        Vector3 gl = i == 0 ? _r.footL != null ? _r.footL.position : rest
                            : _r.footR != null ? _r.footR.position : rest;
                        gl.y = street.y;
                        // A seeded foot more than two strides from its rest spot (compared
                        // squared, 4 * reach²) is snapped to the rest spot.
                        if ((gl - rest).sqrMagnitude > 4f * reach * reach) gl = rest;

                        // A phase of 1 marks a planted foot, not one mid-step.
                        _foot[i] = gl; _footT[i] = 1f;
                    }
                }

                // At a sprint: no step, the body just outruns its own feet.
                if (hs > 7f * Mathf.Sqrt(_rk))
                {
                    for (int i = 0; i < 2; i++)
                    { _foot[i] = street + (i == 0 ? -side : side) + hv * 0.1f; _footT[i] = 1f; }
                    return;
                }

                for (int i = 0; i < 2; i++)
                {
                    var rest = street + (i == 0 ? -side : side);

                    // Mid-step: the phase advances by dt / dur, so a step lasts dur seconds. It is
                    // eased with SmoothStep and lifted on a sine arc that peaks at half phase, at
                    // a height of JumpCoilRun * _r.k.
                    if (_footT[i] < 1f)
                    {
                        _footT[i] = Mathf.Min(1f, _footT[i] + dt / dur);
                        var u = Mathf.SmoothStep(0f, 1f, _footT[i]);
                        _foot[i] = Vector3.Lerp(_footFrom[i], _footTo[i], u)
                                 + Vector3.up * (JumpCoilRun * _r.k * Mathf.Sin(Mathf.PI * _footT[i]));
                    }
                    else
                    {
                        // A planted foot eases toward street height. At dt = 1/60, 1 - e^(-1/3)
                        // closes about 28% of the gap each frame.
                        _foot[i].y = Mathf.Lerp(_foot[i].y, street.y, 1f - Mathf.Exp(-20f * dt));

                        var lag = rest - _foot[i]; lag.y = 0f;
                        // Above AimHold speed a foot waits for half a stride of lag before
                        // stepping; below it, for 0.35 of a stride.
                        var trigger = hs > AimHold ? 0.5f * reach : 0.35f * reach;

                        // A foot lifts only while the other is planted. At speed the feet
                        // alternate through _footNext, while below AimHold either foot may go.
                        if (lag.magnitude > trigger && _footT[1 - i] >= 1f && (_footNext == i || hs < AimHold))
                        {
                            _footFrom[i] = _foot[i];
                            // The target leads the rest spot by half a step's worth of velocity,
                            // so the foot lands ahead of the moving body, at street height.
                            _footTo[i] = rest + hv * (0.5f * dur);
                            _footTo[i].y = street.y;
                            _footT[i] = 0f; _footNext = 1 - i;
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing without a rig. A real size always sets full scale; otherwise size is
            /// floored at CD0.
            /// </summary>
            public override void Grow(float size, bool real)
            {
                if (_r == null) return;
                _grow = real ? 1f : Mathf.Max(CD0, size);
                _r.Grow(_grow);

                // The _burst flag keeps this to one time: the first non-real grow past 0.25 while
                // _it exists sheds 24 feathers and plays a cry.
                if (!real && !_burst && size > 0.25f && _it != null)
                { _burst = true; _it.Feather(_pos, 24); SwingSfx.Animal("eagle_cry", _pos, 1.4f, 30f, 0.75f, -1f); }
            }

            public override void Act(int move)
            {
                // Every move value plays the same cry; move is not read.
                if (_r != null) SwingSfx.Animal("eagle_cry", _pos, ApeFlipFor, 30f, 0.75f, 0.5f);
            }

            /// <summary>
            /// Restores full scale before building gore so the ragdoll matches the real body.
            /// Existing gore is reused before a new one is made.
            /// </summary>
            public override void Die(Vector3 from)
            {
                if (_r == null || _r.root == null) return;
                _r.Grow(1f);
                var g = _r.gore ?? _r.MakeGore("his giant eagle");
                // Converts the point by U, samples ground from one unit above it, and converts the
                // height back.
                g.GroundAt = p => SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1f) * U) / U;
                var d = _pos - from; d.y = 0f;
                // Horizontal direction away from `from`. It falls back to forward when the two
                // points are within 0.01 horizontally, so normalizing never sees a zero vector.
                d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
                // Impulse of three units outward plus two down.
                g.Die(d * 3f + Vector3.down * 2f, false, d);
                SwingSfx.Animal("eagle_die", _pos, 1.4f, 30f, 0.75f, -1f);
                SwingUnseen.PutAway(_r.root.gameObject, null);
            }

            public override void Gone(bool now)
            {
                if (_r == null || _r.root == null) return;
                if (now) _r.Destroy(); else SwingUnseen.PutAway(_r.root.gameObject, null);
            }
        }

        sealed class CrocBody : Body
        {
            /// <summary>
            /// Reptile rig that all of this body's poses and queries go through.
            /// </summary>
            readonly SwingReptileRig _c;
            /// <summary>
            /// Base scale, fixed at construction; Grow and Die resize relative to it.
            /// </summary>
            readonly float _s;
            /// <summary>
            /// high forces full lift on land; air only counts as flying when the body is not wet,
            /// with airVel setting the flight pitch.
            /// </summary>
            public bool high, air;
            public Vector3 airVel;

            /// <summary>
            /// Water inputs: sink depth, sinkRate, lurkAt as the depth unit for the lurk blend, and
            /// swim as a speed scale.
            /// </summary>
            public float sink, sinkRate, lurkAt, swim;
            public CrocDo doing;
            /// <summary>
            /// Action phase weights: windK for wind-up, hitK for the strike and followK for the
            /// follow-through. `on` fades the whole action pose in or out.
            /// </summary>
            public float windK, hitK, followK;
            /// <summary>
            /// A NaN rollDeg means no set roll: RollDeg reads it as 0, and Drive passes it to the
            /// rig unchanged, as Die also sets.
            /// </summary>
            public float on, side = 1f, rollDeg = float.NaN;

            public CrocBody(Vector3 feet, float yaw)
            {
                // Scale is clamped to 1..12 before the rig is built and resized.
                _s = Mathf.Clamp(CrocScale, 1f, 12f);
                _c = new SwingReptileRig(SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile), Root, feet, yaw, 9600);
                _c.Resize(_s);
                _c.driven = true;
                _c.driveAt = feet;
                _c.liftTo = 0.15f;
                _c.groundAt = p => Ground(p);
                var pace = PaceOf("CROCODILE");
                // The turn rate comes from the crocodile pace entry when there is one, else 160.
                _c.driveTurn = pace != null ? BwFat * pace.spin : 160f;
            }

            static float Ground(Vector3 p)
            {
                // Over water, meaning off land or inside the park pond with a surface found,
                // ground sits 3 below the surface, the same depth Drive uses for driveAt.
                // Everywhere else the city ground is sampled from 2 above p.
                if ((!SwingOcean.IsLand(p.x * U, p.z * U) || SwingCentralPark.IsInPond(p.x * U, p.z * U))
                    && SwingSwim.SurfaceAt(p, out var surface, out _))
                    return surface - 3f;
                return SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 2f) * U) / U;
            }

            public float RollDeg { get { return !float.IsNaN(rollDeg) ? rollDeg : 0f; } }
            public SwingReptileRig Rig { get { return _c; } }
            /// <summary>
            /// With no rig these fall back to 0, 0.5 and 1.
            /// </summary>
            public float SwipeStrikeIn { get { return _c != null ? _c.SwipeStrikeIn : 0f; } }
            public float SwipeChainIn { get { return _c != null ? _c.SwipeChainIn : 0.5f; } }
            public float SwipeFor { get { return _c != null ? _c.SwipeFor : 1f; } }

            public void Swipe(float side, float size)
            { if (_c != null) _c.TailSwipe(side, size); }

            public void Flinch(float side, float k)
            { if (_c != null) _c.Flinch(side, k); }

            public void Land(float down)
            { if (_c != null) _c.Land(down); }

            public override void Face(float yaw)
            { if (_c != null) _c.faceTo = yaw; }

            public override float Height { get { return _c.spec.highH + 2f * _c.spec.trunkH; } }
            public override float Length { get { return _c.spec.Length; } }
            public override Vector3 Middle
            {
                get
                {
                    // A floating body is centred on the loin; on land, on the crawl height plus
                    // the trunk height.
                    return _c.floating
                        ? _c.Loin + Vector3.up * (0.5f * _c.spec.trunkH)
                        : _c.pos + Vector3.up * (_c.spec.crawlH + _c.spec.trunkH);
                }
            }
            public override Vector3 Forward
            { get { return Quaternion.Euler(0f, _c.yaw, 0f) * Vector3.forward; } }
            public override Vector3 Jaws { get { return _c.Snout; } }
            /// <summary>
            /// Overrides the default Body.Eye using head dimensions from the rig spec.
            /// </summary>
            public override Vector3 Eye
            { get { return _c.HeadAt + Vector3.up * (1.6f * _c.spec.headH) - Forward * (0.2f * _c.spec.head); } }

            public override void Drive(Vector3 at, Vector3 vel, bool inAir, float dt)
            {
                // Skips zero or negative time steps, so the rig is never stepped backwards.
                if (_c == null || _c.root == null || dt <= 0f) return;

                // Wet when _it exists and either swimming is held or _it is wet. The water level
                // falls back to at.y if no surface is found.
                var wet = _it != null && (SwingSwim.Holding || _it.Wet);
                float waterY = 0f;
                if (wet && !SwingSwim.SurfaceAt(at, out waterY, out _)) waterY = at.y;
                _c.floating = wet;
                _c.waterY = waterY;

                var flat = vel; flat.y = 0f;
                var speed = flat.magnitude;
                var scale = _s;
                // Lift is 0 in water. On land it is 1 when high or fast, else 0.12. The speed
                // threshold is 3.5 * sqrt(scale / 5): 3.5 at scale 5, about 5.4 at scale 12.
                _c.liftTo = wet ? 0f : (high || speed > 3.5f * Mathf.Sqrt(scale / 5f)) ? 1f : 0.12f;
                _c.driveAt = wet ? new Vector3(at.x, waterY - 3f, at.z) : at;
                _c.driveVel = vel;

                // Floored so the lurk ramps below never divide by zero.
                var lurk = Mathf.Max(0.001f, lurkAt);
                // The lurk blend is the product of two ramps: it rises as sink passes 0.15 of the
                // lurk depth, over a span of 0.35 of it, and falls again past ApeCarTop of it. It
                // is always 0 on land.
                var lurkK = wet ? Smooth((sink - 0.15f * lurk) / (0.35f * lurk))
                                  * (1f - Smooth((sink - ApeCarTop * lurk) / (SpinCatch * lurk))) : 0f;
                // Dive strength is |sinkRate| against half of CrocDiveRate, scaled by sqrt(scale /
                // 5) and floored at 0.2.
                var diveK = wet ? Mathf.Clamp01(Mathf.Abs(sinkRate)
                                  / Mathf.Max(0.2f, 0.5f * CrocDiveRate * Mathf.Sqrt(scale / 5f))) : 0f;
                var swimK = wet ? Mathf.Clamp01(speed / Mathf.Max(0.5f, AimHold * swim)) : 0f;
                var tuck = wet ? Mathf.Max(swimK, Mathf.Max(diveK, SpinCatch * Mathf.Clamp01((sink - ApeFlipFor * lurk) / lurk))) : 0f;
                // The body pitches 8 degrees per unit of sinkRate, nose down when sinking.
                // sinkRate 1 gives -8; sinkRate -2 would give 16 and is clamped to 12.
                var pitch = wet ? Mathf.Clamp(-sinkRate * 8f, -14f, 12f) : 0f;

                var flying = air && !wet;
                // In flight the pitch is half the climb angle, with horizontal speed floored at 1.
                // For airVel (0, 10, 0), atan2(10, 1) is about 84 degrees, halved to 42 and
                // clamped to 22.
                if (flying)
                    pitch = Mathf.Clamp(Mathf.Atan2(airVel.y, Mathf.Max(1f, new Vector2(airVel.x, airVel.z).magnitude))
                                        * Mathf.Rad2Deg * 0.5f, -22f, 22f);

                float front = 0f, gape = 0f, cock = 0f, headPitch = 0f, crouch = 0f, pitchAdd = 0f;
                var scull = diveK;
                var wind = windK;
                var hit = hitK;
                var follow = followK;
                var onK = on;

                // Each action blends the three phase weights into pose offsets. Most shapes open
                // or load during wind-up, swap at the hit and let go over the follow-through. None
                // leaves every offset at zero.
                switch (doing)
                {
                    case CrocDo.Snap:
                        gape = wind * (1f - hit);
                        cock = Mathf.Lerp(wind, -0.8f, hit) * (1f - follow);
                        // Head bob peaks at 10 degrees when follow is 0.5.
                        headPitch = 10f * Mathf.Sin(follow * Mathf.PI);
                        front = 0.04f * scale * wind * (1f - hit);
                        break;
                    case CrocDo.Lunge:
                        crouch = GrabHunt * wind * (1f - hit);
                        // The body shifts back slightly while winding, then forward to 0.17 *
                        // scale at the hit.
                        front = scale * Mathf.Lerp(-0.02f * wind, 0.17f, hit) * (1f - SpinCatch * follow);
                        gape = Smooth(2f * wind - 1f) * (1f - hit);
                        cock = Mathf.Lerp(0.5f * wind, -1f, hit) * (1f - follow);
                        pitchAdd = 6f * hit * (1f - follow);
                        break;
                    case CrocDo.Burst:
                        scull = Mathf.Max(scull, wind * (1f - follow));
                        tuck = Mathf.Max(tuck, 1f - follow);
                        // Lurking is suppressed while winding or striking so the burst rises out
                        // of it.
                        lurkK *= 1f - Mathf.Max(wind, hit);
                        pitchAdd = Mathf.Lerp(-8f * wind, 30f, hit) * (1f - Oswald * follow);
                        front = 0.34f * scale * hit * (1f - follow);
                        gape = Smooth(2f * wind - 1f) * (1f - hit);
                        cock = Mathf.Lerp(AimHold * wind, -1f, hit) * (1f - follow);
                        break;
                    case CrocDo.Roll:
                        gape = 0.15f;
                        if (!wet) crouch = 0.35f * wind * (1f - follow);
                        break;
                    case CrocDo.Jump:
                        crouch = wind * (1f - hit);
                        break;
                }

                // While held, the jaw stays at least slightly open.
                if (_it != null && _it._wHeld) gape = Mathf.Max(gape, 0.22f);

                // Action offsets are scaled by onK, so on = 0 hides the action pose. Gape is
                // exempt when doing is None, so a held gape still shows.
                _c.sinkTo = wet ? sink : 0f;
                _c.lurkTo = lurkK;
                _c.tuckTo = tuck;
                _c.scullTo = scull;
                _c.airTo = flying ? 1f : 0f;
                _c.pitchTo = pitch + pitchAdd * onK;
                _c.frontTo = front * onK;
                _c.gapeTo = gape * (doing == CrocDo.None ? 1f : onK);
                _c.cockTo = cock * onK;
                _c.headPitchTo = headPitch * onK;
                _c.crouchTo = crouch * onK;
                _c.rollAt = rollDeg;
                // Every target is set before the rig is stepped, so it reads this frame's values.
                _c.Step(dt, true);
            }

            public override void Grow(float size, bool real)
            {
                // Resizes from the base scale; real restores it, otherwise size is floored at
                // 0.05.
                if (_c != null) _c.Resize(_s * (real ? 1f : Mathf.Max(0.05f, size)));
            }

            public override void Act(int move)
            {
                if (_c == null) return;
                // Moves of 2 or less go to _it.CrocAct when _it exists; anything else, or any move
                // when _it is missing, just growls.
                if (move <= 2 && _it != null) { _it.CrocAct(move); return; }
                SwingSfx.Animal("croc_growl", _c.HeadAt, ApeFlipFor, 20f, SpinCatch, 0.5f);
            }

            /// <summary>
            /// Restores base scale, stops and clears roll, and takes the rig off drive so the
            /// ragdoll takes over. The limp state is fed back to the rig.
            /// </summary>
            public override void Die(Vector3 from)
            {
                if (_c == null || _c.root == null) return;
                _c.Resize(_s);
                _c.rollRate = 0f;
                _c.rollAt = float.NaN;
                _c.driven = false;
                var g = _c.body ?? _c.MakeBody("his giant crocodile", () => true);
                g.OnLimp = (gb, limp) => { _c.limp = limp; };
                var dir = _c.pos - from; dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                // Impulse of two units away from `from` plus one up.
                g.Die(dir * 2f + Vector3.up, false, dir);
                SwingUnseen.PutAway(_c.root.gameObject, null);
            }

            public override void Gone(bool now)
            {
                if (_c == null || _c.root == null) return;
                // Immediate removal disposes the ragdoll if any, hands the root to the replay
                // ghost, then destroys it.
                if (now)
                {
                    _c.body?.Dispose();
                    SwingReplay.Ghost(_c.root.gameObject);
                    Destroy(_c.root.gameObject);
                    return;
                }
                SwingUnseen.PutAway(_c.root.gameObject, null);
            }
        }

        sealed class CatBody : Body
        {
            readonly SwingBigCat _cat;
            /// <summary>
            /// Holds the scaling of the skinned mesh for Grow; it is dropped on death and removal.
            /// </summary>
            readonly Baker _bake = new Baker();
            readonly SkinnedMeshRenderer _smr;
            readonly float _scale, _len;
            /// <summary>
            /// Last arguments given to Grow, kept even when no renderer exists.
            /// </summary>
            float _grow = 1f;
            bool _real = true;

            public CatBody(Vector3 feet, float yaw)
            {
                // Scale is clamped between RoomHeadroom and 12. A CatKind of 1 makes a tiger; any
                // other value makes a lion.
                _scale = Mathf.Clamp(CatScale, RoomHeadroom, 12f);
                var kind = CatKind == 1 ? SwingBigCat.Kind.Tiger : SwingBigCat.Kind.Lion;
                _cat = SwingBigCat.Make(kind, Root, feet, yaw, 9100, _scale);
                _cat.shootable = false;
                _cat.Show(true);
                _len = SwingBigCat.LengthOf(kind) * _scale;
                // The search includes inactive children, so the mesh is found even while hidden.
                _smr = _cat.GetComponentInChildren<SkinnedMeshRenderer>(true);

                // The callback is stored, so Look is evaluated each time the cat asks, not once
                // here.
                _cat.LookAt(() => Look());
            }

            Vector3 Look()
            {
                var c = UnityEngine.Camera.main;
                var dir = c != null ? c.transform.forward : Forward;
                // The vertical part of the view is clamped to -0.3..0.2 before normalizing,
                // keeping the gaze from going steeply up or down. With _len 4 the target is 8
                // ahead and 1.2 up.
                dir.y = Mathf.Clamp(dir.y, -0.3f, 0.2f);
                return _cat.Middle + dir.normalized * (_len * 2f) + Vector3.up * (0.3f * _len);
            }

            public override float Height { get { return 0.42f * _len; } }
            public override float Length { get { return _len; } }
            public override Vector3 Middle
            { get { return _cat != null ? _cat.Middle : Vector3.zero; } }
            public override Vector3 Forward
            {
                get
                {
                    return Quaternion.Euler(0, _cat != null ? _cat.Yaw : 0, 0) * Vector3.forward;
                }
            }
            public override Vector3 Jaws
            {
                get
                {
                    // Without a cat, the mouth is estimated from length.
                    return _cat != null ? _cat.Mouth
                                        : Middle + Forward * (0.5f * _len) + Vector3.up * (0.08f * _len);
                }
            }

            /// <summary>
            /// The time step is not passed on; the cat's Drive gets none.
            /// </summary>
            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            { if (_cat != null) _cat.Drive(at, vel, air); }

            public SwingBigCat Cat { get { return _cat; } }

            /// <summary>
            /// Defaults to 1 without a cat.
            /// </summary>
            public float MoveK { get { return _cat != null ? _cat.MoveK : 1f; } }

            public override void Face(float yaw)
            { if (_cat != null) _cat.Face(yaw); }

            public void Turn(float rearLag, float lead)
            { if (_cat != null) _cat.Turn(rearLag, lead); }

            /// Crouch before a jump, then spring from it.
            public void Coil(float seconds, float deep)
            { if (_cat != null) _cat.Coil(seconds, deep); }

            public void Spring()
            { if (_cat != null) _cat.Spring(); }

            public void Flight(float vUp, bool pounce = false, float ease = 0f)
            { if (_cat != null) _cat.Flight(vUp, pounce, ease); }

            public void Cling(bool on, float pitch, float cycles, float climbing)
            { if (_cat != null) _cat.Cling(on, pitch, cycles, climbing); }

            /// <summary>
            /// Without a cat, falls back to 0.36 of the body length.
            /// </summary>
            public float ClingOff(float pitch)
            { return _cat != null ? _cat.ClingOff(pitch) : 0.36f * _len; }

            public void Swipe(int side)
            { if (_cat != null) _cat.Swipe(side); }

            public void Pin(float from = 0f)
            { if (_cat != null) _cat.Pin(from); }

            public void Give(float down)
            { if (_cat != null) _cat.Give(down); }

            public void Bite()
            { if (_cat != null) _cat.Bite(); }

            public void RoarWind(float k)
            { if (_cat != null) _cat.RoarWind(k); }

            public void StalkLow(bool on)
            { if (_cat != null) _cat.StalkLow(on); }

            public void Flinch(Vector3 from, float k)
            { if (_cat != null) _cat.Flinch(from, k); }

            public void Growl()
            { if (_cat != null) _cat.Growled(); }

            public override void Grow(float size, bool real)
            {
                // Stored before the null checks, so the values persist either way.
                _grow = size; _real = real;
                if (_smr == null || _cat == null) return;
                _bake.Grow(_smr, _cat.Feet, size, real);
            }

            public override void Act(int move)
            {
                if (_cat == null) return;
                // Move 3 roars, move 2 does nothing, and every other move growls, with 0 adding a
                // swipe and 1 a bite.
                if (move == 3) { _cat.Roar(); return; }
                if (move == 2) return;
                _cat.Growl();
                if (move == 0) _cat.Swipe(); else if (move == 1) _cat.Bite();
            }

            public override void Die(Vector3 from)
            {
                if (_cat == null) return;
                // The baked scaling is dropped and rendering forced back on before the death blow,
                // so the ragdoll is visible.
                _bake.Drop();
                if (_smr != null) _smr.forceRenderingOff = false;
                _cat.Undrive();
                var dir = _cat.Feet - from; dir.y = 0f;
                // Same horizontal away-from-killer direction as the other bodies, with forward as
                // the fallback.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                _cat.Struck(dir.x, dir.z, 300f, MegaLine, true, _cat.Middle, "his last wound", false);
                _cat.PutAway();
            }

            public override void Gone(bool now)
            {
                // The bake is dropped even when no cat exists.
                _bake.Drop();
                if (_cat == null) return;
                if (now) _cat.Strike();
                else _cat.PutAway();
            }
        }

        /// A giant snake.
        sealed class SnakeBody : Body
        {
            /// <summary>
            /// Snake component that every call forwards to.
            /// </summary>
            readonly SwingSnake _s;
            public SwingSnake Snake { get { return _s; } }

            /// <summary>
            /// Wall normal kept between calls; FaceBeside casts back along it while a climb is
            /// recent.
            /// </summary>
            public Vector3 lastN;

            /// <summary>
            /// Starts nine seconds before time zero so no earlier climb is assumed.
            /// </summary>
            public float lastClimbAt = -9f;

            /// <summary>
            /// Looks for a wall beside the chest. Within SpinCatch seconds of the last climb, with
            /// a stored normal, it casts back into that wall out to 3. Otherwise it casts along yaw
            /// out to 1.4, from 0.2 above the chest.
            /// </summary>
            public bool FaceBeside(Vector3 chest, float yaw,
                                   int mask, out Vector3 cp, out Vector3 n)
            {
                // On a false return the outputs keep the chest point and straight up.
                cp = chest; n = Vector3.up;

                var holding = Time.time - lastClimbAt < SpinCatch && lastN.sqrMagnitude > 0.5f;
                var toward = holding
                    ? -lastN
                    : Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                if (!Physics.Raycast(chest + Vector3.up * 0.2f, toward,
                                     out var h, holding ? 3f : 1.4f, mask,
                                     QueryTriggerInteraction.Ignore)) return false;
                // Rejects hits with |normal.y| above 0.55, that is, surfaces tilted more than
                // about 57 degrees from vertical, such as floors and ceilings.
                if (Mathf.Abs(h.normal.y) > 0.55f) return false;

                cp = h.point; n = h.normal; return true;
            }

            public SnakeBody(Vector3 feet, float yaw)
            {
                // Length is clamped to 6..60.
                _s = SwingSnake.Make(Root, SwingSnake.Look.Python,
                                     Mathf.Clamp(SnakeLength, 6f, 60f), feet, yaw, 9200);
            }

            public override void Face(float yaw)
            { if (_s != null) _s.Face(yaw); }

            public override float Height { get { return 0.05f * _s.Length + 0.6f; } }
            public override float Length { get { return _s != null ? _s.Length : 1f; } }
            /// <summary>
            /// Placed a fifth of the body length behind the head.
            /// </summary>
            public override Vector3 Middle
            { get { return _s != null ? _s.Head - Forward * (0.2f * Length) : Vector3.zero; } }
            public override Vector3 Forward
            {
                get
                {
                    if (_s == null) return Vector3.forward;
                    // Flattened head-to-snout direction, with forward as the fallback when it is
                    // near zero.
                    var f = _s.Snout - _s.Head; f.y = 0f;
                    return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
                }
            }
            public override Vector3 Jaws
            { get { return _s != null ? _s.Snout : Vector3.zero; } }

            /// <summary>
            /// Only position and velocity are passed on; air and dt are not read.
            /// </summary>
            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            { if (_s != null) _s.Drive(at, vel); }

            /// <summary>
            /// The real flag is not read; size is applied as given.
            /// </summary>
            public override void Grow(float size, bool real)
            { if (_s != null) _s.Size = size; }

            public override void Act(int move)
            {
                if (_s == null) return;
                // Moves 0 and 2 strike a quarter length past the snout, move 3 hisses, and move 1
                // does nothing.
                if (move == 0 || move == 2) _s.Strike(_s.Snout + Forward * (0.25f * Length), null);
                if (move == 3) SwingSfx.Scene("cat_hiss", _s.Head, BwFat, 30f, 22000f);
            }

            public override void Die(Vector3 from)
            { if (_s != null) { _s.Undrive(); _s.Kill(); _s.PutAway(); } }

            public override void Gone(bool now)
            { if (_s != null) { if (now) _s.Gone(); else _s.PutAway(); } }
        }

        /// <summary>
        /// Contract every body keeps. Size queries, Middle and Jaws are per body, while Eye and
        /// Face have defaults.
        /// </summary>
        public abstract class Body
        {
            public abstract void Drive(Vector3 at, Vector3 vel, bool air, float dt);

            public abstract void Grow(float size, bool real);

            public abstract void Act(int move);

            public abstract void Die(Vector3 from);

            /// `now` removes it outright rather than putting it away.
            public abstract void Gone(bool now);

            protected Body() { }

            public abstract float Height { get; }

            public abstract float Length { get; }

            public abstract Vector3 Middle { get; }

            /// <summary>
            /// Default eye sits behind the jaws by JumpCoilRun body lengths and a tenth of the
            /// height up.
            /// </summary>
            public virtual Vector3 Eye
            { get { return Jaws - Forward * (JumpCoilRun * Length) + Vector3.up * (0.1f * Height); } }

            public abstract Vector3 Forward { get; }

            /// <summary>
            /// Bodies without an override ignore facing requests.
            /// </summary>
            public virtual void Face(float yaw) { }
            public abstract Vector3 Jaws { get; }
        }
    }
}
