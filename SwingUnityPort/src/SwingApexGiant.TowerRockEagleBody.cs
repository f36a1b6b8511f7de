/*
 * Drives the giant's thrown tower chunks and the pose of its giant eagle. A TowerRock is set up by
 * Hold with pendulum values around the grip point. Launch then either solves a ballistic velocity
 * that it integrates itself in Step, or hands that velocity to the prop's Rigidbody. Step returns
 * false once the chunk hits the player, tower geometry or the street, or ages out; Burst plays the
 * impact effects and Gone releases the object. EagleBody.Drive runs every frame and reads flight,
 * stroke and event state from the shared SwingApexGiant._it instance, smooths it through damped
 * values and springs, and writes one SwingRaptorRig.Pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class TowerRock
        {
            /// <summary>
            /// Calls the two-argument Hold first, then adds the swing state. _swL is the distance
            /// from the grip to the centre of all child renderer bounds, floored at 0.5. For
            /// example, a grip 0.2 above that centre still gives 0.5.
            /// </summary>
            public static TowerRock Hold(SwingStreetProp prop, List<TowerRock> list, Vector3 grip, Vector3 axis)
            {
                TowerRock towerRock = Hold(prop, list);
                Transform transform = prop.transform;
                towerRock._swing = true;
                towerRock._rot0 = transform.rotation;
                towerRock._gripL = transform.InverseTransformPoint(grip);
                // The bounds are seeded as a zero-size box at the grip. If the prop has no live
                // renderer, the centre stays at the grip, so the distance is zero and _swL falls
                // back to its 0.5 floor.
                Bounds bounds = new Bounds(grip, Vector3.zero);
                bool found = false;
                Renderer[] renderers = prop.GetComponentsInChildren<Renderer>();
                foreach (Renderer rend in renderers)
                {
                    // Destroyed renderers compare equal to null and are skipped. The first live
                    // renderer replaces the seed box, so the grip point itself is not folded into
                    // the bounds.
                    if (!((UnityEngine.Object)rend == (UnityEngine.Object)null))
                    {
                        if (!found)
                        {
                            bounds = rend.bounds;
                            found = true;
                        }
                        else
                        {
                            bounds.Encapsulate(rend.bounds);
                        }
                    }
                }
                towerRock._swL = Mathf.Max(0.5f, (grip - bounds.center).magnitude);
                // The swing axis is flattened onto the horizontal plane. An axis that was vertical
                // or near zero falls back to Vector3.right, so normalized never runs on a zero
                // vector.
                axis.y = 0f;
                towerRock._swAx = ((axis.sqrMagnitude > 0.0001f) ? axis.normalized : Vector3.right);
                towerRock._sw = 0f;
                // The swing starts with a random direction at rate 1.4, either sign with equal
                // odds.
                towerRock._swV = ((UnityEngine.Random.value < 0.5f) ? (-1.4f) : 1.4f);
                towerRock._handWas = grip;
                towerRock._handV = Vector3.zero;
                return towerRock;
            }

            /// <summary>
            /// Returns at once when the transform is gone. The flight time is distance divided by
            /// speed, with speed floored at 5 and the result clamped to the range from AimHold to
            /// 4.5. For example, a target 20 away at speed 10 gives 2 s, provided AimHold is at
            /// most 2.
            /// </summary>
            public void Launch(Vector3 at, Vector3 lead, float speed)
            {
                if ((UnityEngine.Object)_t == (UnityEngine.Object)null)
                {
                    return;
                }
                Vector3 toTarget = at - _p;
                float flightTime = Mathf.Clamp(toTarget.magnitude / Mathf.Max(5f, speed), AimHold, 4.5f);
                // The target's lead is extrapolated over 60% of the flight time, not all of it.
                Vector3 aimAt = at + lead * (flightTime * 0.6f);
                // Solves aimAt = _p + v·t + ½·g·t² for v. With Unity's default gravity of −9.81
                // and t = 2, this adds +9.81 upward to the straight-line velocity.
                _v = (aimAt - _p) / flightTime - 0.5f * Physics.gravity * flightTime;
                _spinAx = UnityEngine.Random.onUnitSphere;
                // The spin rate is drawn between 200 and 460 degrees per second. It is used
                // directly by the kinematic path and, scaled down, by the Rigidbody path.
                _spin = 200f + UnityEngine.Random.value * 260f;
                _flying = true;
                _age = 0f;
                // For a prop with a Rigidbody, physics takes over. The body is made non-kinematic,
                // its velocity is cleared, and Knock receives the velocity times the mass, with
                // mass floored at 1. Angular velocity is set only if Knock left the body
                // non-kinematic. For example, a spin of 300 deg/s becomes 5.24 rad/s, times 0.3
                // gives about 1.57.
                if ((UnityEngine.Object)_prop != (UnityEngine.Object)null && (UnityEngine.Object)_prop.body != (UnityEngine.Object)null)
                {
                    Rigidbody body = _prop.body;
                    body.isKinematic = false;
                    body.linearVelocity = Vector3.zero;
                    _prop.Knock(_v * Mathf.Max(1f, body.mass), _p, true);
                    if (!body.isKinematic)
                    {
                        body.angularVelocity = _spinAx * (_spin * ((float)Math.PI / 180f) * 0.3f);
                    }
                }
            }

            /// <summary>
            /// Launches toward a point 3 below the current position, at speed 3 with no lead. 3 /
            /// max(5, 3) gives 0.6 s, which is then clamped to at least AimHold, so the chunk
            /// leaves with a velocity that lands near that point.
            /// </summary>
            public void Drop()
            {
                if (!((UnityEngine.Object)_t == (UnityEngine.Object)null))
                {
                    Launch(_p + Vector3.down * 3f, Vector3.zero, 3f);
                }
            }

            /// <summary>
            /// True means the chunk is still live and should be stepped again. A chunk that is held
            /// and not yet flying returns true without moving.
            /// </summary>
            public bool Step(float dt)
            {
                if ((UnityEngine.Object)_t == (UnityEngine.Object)null)
                {
                    return false;
                }
                if (!_flying)
                {
                    return true;
                }
                _age += dt;
                // For a physics prop, the position is read back from its transform. The player
                // test uses a segment reconstructed by stepping back one frame of velocity. A
                // player hit ends the chunk without Burst; otherwise the chunk lives for 4 s.
                if ((UnityEngine.Object)_prop != (UnityEngine.Object)null)
                {
                    _p = _prop.transform.position;
                    if (HitHim(((UnityEngine.Object)_prop.body != (UnityEngine.Object)null) ? (_p - _prop.body.linearVelocity * dt) : _p, _p))
                    {
                        return false;
                    }
                    return _age < 4f;
                }
                // Kinematic path, semi-implicit Euler: velocity is updated first, and the new
                // velocity then moves the position.
                Vector3 was = _p;
                _v += Physics.gravity * dt;
                _p += _v * dt;
                _t.position = _p;
                // Left-multiplying applies the spin of _spin·dt degrees about a fixed world-space
                // axis.
                _t.rotation = Quaternion.AngleAxis(_spin * dt, _spinAx) * _t.rotation;
                // The player is tested before geometry, so when both lie on the same segment the
                // player hit wins and its burst faces back along the velocity.
                if (HitHim(was, _p))
                {
                    Burst(_p, -_v.normalized, false);
                    return false;
                }
                // Tower geometry on TwrMask is ignored for the first 0.2 s of flight. A hit snaps
                // the chunk to the contact point and bursts along the surface normal.
                if (_age > 0.2f && Physics.Linecast(was, _p, out RaycastHit hitInfo, TwrMask, QueryTriggerInteraction.Ignore))
                {
                    _p = hitInfo.point;
                    Burst(hitInfo.point, hitInfo.normal, true);
                    return false;
                }
                // The street height is queried with x and z multiplied by U, and the result is
                // divided back by U. Falling below that height clamps y to the surface and bursts
                // with an upward normal.
                float ground = SwingCityBoxes.StreetSurfaceHeightAt(_p.x * U, _p.z * U) / U;
                if (_p.y < ground)
                {
                    _p.y = ground;
                    Burst(_p, Vector3.up, true);
                    return false;
                }
                // Kinematic chunks expire after 9 s, compared with 4 s for Rigidbody props.
                return _age < 9f;
            }

            /// <summary>
            /// Tests the segment from a to b against a sphere around a point 1 above the player
            /// motor. The closest point uses a parameter clamped to 0..1, and a zero-length segment
            /// uses a. For example, a = (0,1,−2), b = (0,1,2) and chest (0,1,0) give along = 0.5
            /// and a distance of 0, which is a hit.
            /// </summary>
            private bool HitHim(Vector3 a, Vector3 b)
            {
                if (SwingPlayerDamage.Dead)
                {
                    return false;
                }
                // The motor is taken from the shared giant when one exists, and is otherwise
                // searched for in the scene.
                SwingPlayerMotor swingPlayerMotor = ((UnityEngine.Object)SwingApexGiant._it != (UnityEngine.Object)null) ? SwingApexGiant._it._motor : UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                if ((UnityEngine.Object)swingPlayerMotor == (UnityEngine.Object)null)
                {
                    return false;
                }
                Vector3 chest = swingPlayerMotor.transform.position + Vector3.up * 1f;
                Vector3 seg = b - a;
                float sqrMagnitude = seg.sqrMagnitude;
                float along = ((sqrMagnitude > 1E-06f) ? Mathf.Clamp01(Vector3.Dot(chest - a, seg) / sqrMagnitude) : 0f);
                // Squared distances are compared, so the radius sum _r + GrabHunt is squared
                // rather than taking a square root.
                if ((a + seg * along - chest).sqrMagnitude > (_r + GrabHunt) * (_r + GrabHunt))
                {
                    return false;
                }
                SwingPlayerCombatState swingPlayerCombatState = UnityEngine.Object.FindFirstObjectByType<SwingPlayerCombatState>();
                Vector3 push = _v;
                push.y = 0f;
                // The knockdown direction is the horizontal part of the chunk's velocity. A purely
                // vertical throw falls back to world forward.
                push = ((push.sqrMagnitude > 0.0001f) ? push.normalized : Vector3.forward);
                // Damage, knockdown and shake need a combat state. The sounds and the TwrSay
                // message play either way, and the method still reports a hit.
                if ((UnityEngine.Object)swingPlayerCombatState != (UnityEngine.Object)null)
                {
                    SwingPlayerDamage.Hurt(swingPlayerCombatState, 1.6f, "a piece of the tower the gorilla threw");
                    swingPlayerCombatState.Knockdown(push.x, push.z, ApeSpinFor, 34f, 90f);
                    swingPlayerCombatState.AddShake(1f);
                }
                SwingSfx.Scene("impact_concrete", chest, 1.4f, 20f, 22000f);
                SwingSfx.Scene("impact_body", chest, BwFat, 14f, 22000f);
                SwingApexGiant.TwrSay("a thrown piece of the tower struck him");
                return true;
            }

            /// <summary>
            /// n is the surface normal at the impact. Window and breakable checks start
            /// RoomHeadroom out along n and face the yaw of −n, back into the surface.
            /// </summary>
            private void Burst(Vector3 at, Vector3 n, bool world)
            {
                SwingSfx.Scene("impact_concrete", at, 1.4f, MegaLine, 22000f);
                SwingSfx.Scene("debris_rain", at, ApeSpinFor, 30f, 22000f);
                SwingBreakable.Flakes(at + n * 0.3f, n, BSway, _grit, 0.3f);
                SwingElephantFx.Dust(at, n, 400f, 0.1f);
                float yawDeg = SwingApexGiant.YawOf(-n);
                SwingWindowBreak.BreakInFront(at + n * RoomHeadroom, yawDeg, 3f, TwrMask);
                SwingBreakable.BreakInFront(at + n * RoomHeadroom, yawDeg, 3f, BwFat);
                // Only world hits, meaning tower geometry or the street, add the area Blow; the
                // player-hit burst passes false.
                if (world)
                {
                    SwingApexGiant.Blow(at, Vector3.zero, 3.5f, -1f, 180f, 60f, 70f, true, "a piece of the tower");
                }
                // Gone runs last, so the caller's false return from Step and the released
                // transform happen together.
                Gone();
            }

            public void Gone()
            {
                // A chunk backed by a prop only drops its references, and the prop object stays in
                // the scene. A plain chunk destroys its own GameObject. In both cases _t ends
                // null, so later Launch, Drop or Step calls return early.
                if ((UnityEngine.Object)_prop != (UnityEngine.Object)null)
                {
                    _prop = null;
                    _t = null;
                }
                else
                {
                    if ((UnityEngine.Object)_t != (UnityEngine.Object)null)
                    {
                        UnityEngine.Object.Destroy(_t.gameObject);
                    }
                    _t = null;
                }
            }
        }

        private sealed class Dropped
        {
            public SwingBystanders.Civ civ;

            public SwingOpponent opp;

            public float at;

            public Vector3 lastP;

            public Vector3 lastV;

            public bool have;

            public bool haveV;
        }

        private sealed partial class EagleBody : Body
        {
            /// <summary>
            /// The rig this body poses. _s is EagleScale clamped to 2..20, and _rk is √(_s/8):
            /// scale 8 gives 1, 2 gives 0.5, and 20 gives about 1.58. Time constants are multiplied
            /// by √_rk and rates divided by it.
            /// </summary>
            private readonly SwingRaptorRig _r;

            private readonly float _s;

            private readonly float _rk;

            private SwingWingbeat _wbL;

            private SwingWingbeat _wbR;

            private float _curl = 0.4f;

            private float _reach;

            /// <summary>
            /// Each field ending in V is the velocity partner that SmoothDamp or
            /// SwingFeathers.Spring keeps for the field of the same name without the V.
            /// </summary>
            private float _reachV;

            private float _curlV;

            private float _stand = 1f;

            private float _grow = 1f;

            private float _tail;

            private float _tailV;

            private float _standV;

            private float _wfold = 1f;

            private float _wfoldV;

            private Quaternion _flightQ = Quaternion.identity;

            private float _climb;

            private float _climbV;

            private float _raise;

            private float _raiseV;

            private float _kp;

            private float _kpV;

            private float _kr;

            private float _krV;

            private float _heave;

            private float _heaveV;

            private float _dip;

            private float _dipV;

            private float _flinch;

            private float _flinchV;

            /// <summary>
            /// The Vis fields copy the giant's flare, angle of attack, bank and yaw rate while
            /// flying, and decay toward zero after landing.
            /// </summary>
            private float _flareVis;

            private float _aoaVis;

            private float _bankVis;

            private float _yawRateVis;

            /// <summary>
            /// The Seen fields hold the last event time already reacted to. An event fires once
            /// when the giant's matching timestamp passes its value. The constructor sets them all
            /// to the current time, so events from before the eagle existed are ignored.
            /// </summary>
            private float _clutchSeen;

            private float _dropSeen;

            private float _reactSeen;

            private float _landSeen;

            /// <summary>
            /// Smoothed up-down stroke values for each wing, which replace the raw Stroke output
            /// before the wingbeats are driven.
            /// </summary>
            private float _xvsL;

            private float _xvsLV;

            private float _xvsR;

            private float _xvsRV;

            /// <summary>
            /// DownFor uses these same two values as the literals 2.5 and 2.
            /// </summary>
            private const float RefHz = 2.5f;

            private const float RefSpan = 2f;

            private Vector3 _fSmL;

            private Vector3 _fSmR;

            private Vector3 _fSmLV;

            private Vector3 _fSmRV;

            private bool _fSmoothSet;

            private float _crouch;

            private float _crouchV;

            private float _faceVis;

            private float _faceVisV;

            /// <summary>
            /// −90 acts as no lift floor. These values reset to −90, and the fold minimums to 0,
            /// whenever the wing clearance check does not run.
            /// </summary>
            private float _liftFloorL = -90f;

            private float _liftFloorR = -90f;

            private float _liftFloorLV;

            private float _liftFloorRV;

            private float _foldMinL;

            private float _foldMinR;

            private float _foldMinLV;

            private float _foldMinRV;

            /// <summary>
            /// Index 0 is the left foot and 1 the right. A _footT of 1 means that foot is planted
            /// and not mid-step.
            /// </summary>
            private readonly Vector3[] _foot = new Vector3[2];

            private readonly Vector3[] _footFrom = new Vector3[2];

            private readonly Vector3[] _footTo = new Vector3[2];

            private readonly float[] _footT = new float[] { 1f, 1f };

            /// <summary>
            /// While false, the feet are placed at footBase plus or minus the side offset instead
            /// of at the stored _foot positions.
            /// </summary>
            private bool _footSet;

            private int _footNext;

            private Vector3 _pos;

            private Vector3 _posV;

            private Quaternion _q = Quaternion.identity;

            private bool _burst;

            public Quaternion Turn => _q;

            /// <summary>
            /// 0.55 / (2.5·√(2/span)), with the span floored at 0.5 and the denominator at 0.05.
            /// Span 2 gives 0.22 and span 8 gives 0.44. Drive inverts it into wMax, the stroke rate
            /// limit.
            /// </summary>
            public float DownFor
            {
                get
                {
                    if (_r == null)
                    {
                        return 0.5f;
                    }
                    return 0.55f / Mathf.Max(0.05f, 2.5f * Mathf.Sqrt(2f / Mathf.Max(0.5f, _r.Span)));
                }
            }

            public SwingRaptorRig Rig => _r;

            public override float Height => 0.5f * _r.Length;

            public override float Length => _r.Length;

            public override Vector3 Middle => _pos;

            /// <summary>
            /// The body forward flattened onto the ground plane. A near-vertical forward falls back
            /// to world forward.
            /// </summary>
            public override Vector3 Forward
            {
                get
                {
                    Vector3 vector = _q * Vector3.forward;
                    vector.y = 0f;
                    return (!(vector.sqrMagnitude > 0.0001f)) ? Vector3.forward : vector.normalized;
                }
            }

            public override Vector3 Jaws
            {
                get
                {
                    if ((UnityEngine.Object)_r.head != (UnityEngine.Object)null)
                    {
                        // The mouth point sits 0.05·k ahead of the head bone along the body's
                        // facing.
                        return _r.head.position + _q * Vector3.forward * (0.05f * _r.k);
                    }
                    return _pos;
                }
            }

            /// <summary>
            /// The midpoint of the two foot bones. When the left foot bone is missing, it uses a
            /// point LegStand below the body.
            /// </summary>
            public Vector3 Talons
            {
                get
                {
                    if (!((UnityEngine.Object)_r.footL != (UnityEngine.Object)null))
                    {
                        return _pos + Vector3.down * _r.LegStand;
                    }
                    return (_r.footL.position + _r.footR.position) * 0.5f;
                }
            }

            public override Vector3 Eye
            {
                get
                {
                    if ((UnityEngine.Object)_r.head != (UnityEngine.Object)null)
                    {
                        return _r.head.position + _q * new Vector3(0f, 0.04f, JumpCoilRun) * _r.k;
                    }
                    return _pos;
                }
            }

            /// <summary>
            /// Multiplies x, z and a height 1 above p.y by U for the query, and divides the
            /// returned height by U.
            /// </summary>
            private static float GroundAt(Vector3 p)
            {
                return SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 1f) * U) / U;
            }

            /// <summary>
            /// The body starts LegStand above the given feet, facing yaw, with the flight rotation
            /// and visible facing matching that yaw. The giant is then told through EagleFresh.
            /// </summary>
            public EagleBody(Vector3 feet, float yaw)
            {
                _s = Mathf.Clamp(SwingApexGiant.EagleScale, 2f, 20f);
                _rk = Mathf.Sqrt(_s / 8f);
                _r = SwingRaptorRig.Make(SwingApexGiant.Root, SwingRaptorRig.Kind.BaldEagle, _s, "His giant eagle");
                _pos = feet + Vector3.up * _r.LegStand;
                _q = Quaternion.Euler(0f, yaw, 0f);
                _flightQ = _q;
                _faceVis = yaw;
                _clutchSeen = (_dropSeen = (_reactSeen = (_landSeen = Time.time)));
                if ((UnityEngine.Object)SwingApexGiant._it != (UnityEngine.Object)null)
                {
                    SwingApexGiant._it.EagleFresh();
                }
            }

            /// <summary>
            /// Builds one rig pose per call from the giant's state. It does nothing without a rig,
            /// rig root or giant, or when dt is not positive.
            /// </summary>
            public override void Drive(Vector3 at, Vector3 vel, bool air, float dt)
            {
                if (_r == null || (UnityEngine.Object)_r.root == (UnityEngine.Object)null || (UnityEngine.Object)SwingApexGiant._it == (UnityEngine.Object)null || dt <= 0f)
                {
                    return;
                }
                SwingApexGiant swingApexGiant = SwingApexGiant._it;
                SwingRaptorRig.Species species = _r.sp;
                // turnAhead picks how the spin shows. When the turn faces mostly forward, spinNod
                // goes to head roll and the spin feeds tail roll; otherwise spinNod goes to head
                // pitch and the spin feeds tail pitch.
                Quaternion flyTurn = swingApexGiant.EagleTurn(out var hLift, out var bankLift, out var noseDown, out var fly);
                Quaternion spinTurn = swingApexGiant.SpinTurn(Time.time, out var spinK, out var spinTuck, out var spinDeg, out var turnFwd);
                bool turnAhead = turnFwd.z > 0.5f;
                if (fly)
                {
                    _flightQ = flyTurn;
                    _flareVis = swingApexGiant.FlareNow;
                    _aoaVis = swingApexGiant.AoANow;
                    _bankVis = swingApexGiant.BankNow;
                    _yawRateVis = swingApexGiant.YawRateNow;
                }
                else
                {
                    // On the ground, flare fades out over SwallowFor seconds. Angle of attack
                    // fades at 60°/s, bank at 120°/s and yaw rate at 300/s.
                    _flareVis = Mathf.MoveTowards(_flareVis, 0f, dt / SwallowFor);
                    _aoaVis = Mathf.MoveTowards(_aoaVis, 0f, dt * 60f);
                    _bankVis = Mathf.MoveTowards(_bankVis, 0f, dt * 120f);
                    _yawRateVis = Mathf.MoveTowards(_yawRateVis, 0f, dt * 300f);
                }
                float load = swingApexGiant._eLoad;
                float talons = (fly ? swingApexGiant.TalonsOut(Time.time) : 0f);
                // Each event only kicks spring velocities, so the springs return the value to its
                // goal afterward. A clutch drops heave by 5·_rk and pitches by −70.
                if (swingApexGiant._clutchAt > _clutchSeen)
                {
                    _clutchSeen = swingApexGiant._clutchAt;
                    _heaveV -= 5f * _rk;
                    _kpV -= 70f;
                }
                if (swingApexGiant._dropAt > _dropSeen)
                {
                    _dropSeen = swingApexGiant._dropAt;
                    _heaveV += 3.5f * _rk;
                    _kpV += 45f;
                }
                if (swingApexGiant._reactAt > _reactSeen)
                {
                    _reactSeen = swingApexGiant._reactAt;
                    _krV += 170f * swingApexGiant._reactSide;
                    _kpV += 95f;
                    _flinchV += 14f;
                    _heaveV -= 2f * _rk;
                }
                // The landing kick grows with _landHit. For example, a hit of 1 adds BwFat + 2.6
                // to the dip velocity and −190 to the pitch velocity.
                if (swingApexGiant._landAt > _landSeen)
                {
                    _landSeen = swingApexGiant._landAt;
                    float landHit = swingApexGiant._landHit;
                    _dipV += BwFat + 2.6f * landHit;
                    _kpV -= 70f + 120f * landHit;
                }
                // The crouch ramps from 0 to 1 along a smoothstep over CrouchFor seconds after
                // _toAt, and a negative _toAt means no crouch. It rises with a 0.03 time constant
                // and relaxes with 0.12.
                float crouchGoal = ((swingApexGiant._toAt >= 0f) ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - swingApexGiant._toAt) / Mathf.Max(0.05f, swingApexGiant.CrouchFor))) : 0f);
                _crouch = Mathf.SmoothDamp(_crouch, crouchGoal, ref _crouchV, (crouchGoal > _crouch) ? 0.03f : 0.12f, float.PositiveInfinity, dt);
                float crouchD = _crouch;
                // _stand is 1 when standing and 0 in flight, and flyMix is its complement. Most
                // flight-only terms below are scaled by flyMix so they fade in and out with
                // takeoff and landing.
                _stand = Mathf.SmoothDamp(_stand, fly ? 0f : 1f, ref _standV, fly ? 0.1f : 0.16f, float.PositiveInfinity, dt);
                float flyMix = 1f - _stand;
                if (fly)
                {
                    _faceVis = Mathf.LerpAngle(swingApexGiant._eYaw0, swingApexGiant._eYaw, SwingApexGiant.FixedA);
                    _faceVisV = 0f;
                }
                else
                {
                    // On the ground the facing follows the motor yaw, with the turn rate capped at
                    // 220/√_rk degrees per second.
                    _faceVis = Mathf.SmoothDampAngle(_faceVis, swingApexGiant._motor.FacingYaw, ref _faceVisV, 0.16f * Mathf.Sqrt(_rk), 220f / Mathf.Sqrt(_rk), dt);
                }
                float faceYaw = _faceVis;
                // The standing body pitch goes from −30 when upright to −6 at full crouch.
                float xDeg = Mathf.Lerp(-30f, -6f, crouchD);
                Quaternion standQ = Quaternion.Euler(xDeg, faceYaw, 0f);
                float wMax = 1f / Mathf.Max(0.12f, DownFor);
                // Climb follows PathNow through a smoothstep between 3 and ApeAimPlant, and only
                // while flying.
                _climb = Mathf.SmoothDamp(_climb, fly ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, ApeAimPlant, swingApexGiant.PathNow)) : 0f, ref _climbV, 0.3f, float.PositiveInfinity, dt);
                // With no climb or load the amplitude is 35. Full climb and a load of 1 give 53.
                float strokeAmp = 35f + 12f * _climb + 6f * load;
                float strokeBias = 8f + 5f * _climb + 3f * load - 4f * _flareVis;
                float strokeFold = flyMix * (5f - 6f * hLift + PlungeClimb * _flareVis);
                // false gives the left stroke and true the right, matching _wbL and _wbR below.
                swingApexGiant.Stroke(false, out var phase, out var ud, out var sweep);
                swingApexGiant.Stroke(true, out var phase2, out var ud2, out var sweep2);
                _xvsL = Mathf.SmoothDamp(_xvsL, ud, ref _xvsLV, 0.08f * Mathf.Sqrt(_rk), float.PositiveInfinity, dt);
                ud = _xvsL;
                _xvsR = Mathf.SmoothDamp(_xvsR, ud2, ref _xvsRV, 0.08f * Mathf.Sqrt(_rk), float.PositiveInfinity, dt);
                ud2 = _xvsR;
                // The sweep is scaled by flyMix, so it is zero while standing.
                sweep *= flyMix;
                sweep2 *= flyMix;
                _wbL.Drive(phase, ud, wMax, strokeAmp, strokeBias, strokeFold, sweep);
                _wbR.Drive(phase2, ud2, wMax, strokeAmp, strokeBias, strokeFold, sweep2);
                float push = 0.5f * (_wbL.push + _wbR.push);
                float flex = 0.5f * (_wbL.flex + _wbR.flex);
                float pitchGoal = flyMix * ((3f + 9f * _climb) * push + 5f * load + 6f * talons);
                // The pitch, roll, heave and dip spring parameters are divided by √_rk, so
                // response changes with scale. The flinch spring is left unscaled.
                SwingFeathers.Spring(ref _kp, ref _kpV, pitchGoal, 1.6f / Mathf.Sqrt(_rk), 0.55f, dt);
                SwingFeathers.Spring(ref _kr, ref _krV, 0f, 1.4f / Mathf.Sqrt(_rk), SwallowFor, dt);
                SwingFeathers.Spring(ref _heave, ref _heaveV, 0f, RoomHeadroom / Mathf.Sqrt(_rk), 0.5f, dt);
                SwingFeathers.Spring(ref _dip, ref _dipV, 0f, 2f / Mathf.Sqrt(_rk), GrabHunt, dt);
                SwingFeathers.Spring(ref _flinch, ref _flinchV, 0f, 2.4f, 0.65f, dt);
                // The body rotation blends from flight to standing by _stand, then applies spring
                // pitch (−_kp) and roll (_kr), then the spin.
                Quaternion bodyQ = Quaternion.Slerp(_flightQ, standQ, _stand) * Quaternion.Euler(0f - _kp, 0f, _kr) * spinTurn;
                _q = bodyQ;
                float stepArc = 0f;
                // stepArc is the largest sin(π·t) among feet mid-step, peaking at 1 halfway
                // through a step. It lowers the legs by up to 5% while standing.
                for (int i = 0; i < 2; i++)
                {
                    if (_footT[i] < 1f)
                    {
                        stepArc = Mathf.Max(stepArc, Mathf.Sin((float)Math.PI * _footT[i]));
                    }
                }
                float legH = _r.LegStand * 0.95f * Mathf.Clamp(1f - 0.32f * crouchD - AimHold * _dip - 0.05f * stepArc * _stand, SwallowFor, ApeSpinFor);
                Vector3 hips = at + Vector3.up * legH - _r.HipsOffset(xDeg, faceYaw, 0f);
                // The body eases from 1 above at in flight to the hip point when standing.
                _pos = Vector3.SmoothDamp(_pos, Vector3.Lerp(at + Vector3.up * 1f, hips, _stand), ref _posV, 0.03f, float.PositiveInfinity, dt);
                float bob = flyMix * (0.03f * _s * push - 0.012f * _s * flex) + _heave;
                // For 0.3·√_rk s after landing, the fold goal is 0.12, leaving the wings nearly
                // open. After that the wings fold as 1 − crouch.
                bool justLanded = !fly && Time.time - swingApexGiant._landAt < 0.3f * Mathf.Sqrt(_rk);
                float foldGoal = (fly ? 0f : (justLanded ? 0.12f : (1f - crouchD)));
                _wfold = Mathf.SmoothDamp(_wfold, foldGoal, ref _wfoldV, (foldGoal < _wfold) ? 0.1f : 0.24f, float.PositiveInfinity, dt);
                _raise = Mathf.SmoothDamp(_raise, crouchD, ref _raiseV, (crouchD > _raise) ? 0.05f : 0.14f, float.PositiveInfinity, dt);
                // Bank splits by sign. For example, +30 gives bankL 6 and bankR 0, so the left
                // wing drops 6 and the right rises AimHold·6.
                float bankL = 12f * Mathf.Clamp01(_bankVis / 60f);
                float bankR = 12f * Mathf.Clamp01((0f - _bankVis) / 60f);
                // _raise follows the crouch and pulls both wing lifts toward 80.
                float liftL = Mathf.Lerp(_wbL.lift - bankL + AimHold * bankR + 32f * _flinch, 80f, _raise);
                float liftR = Mathf.Lerp(_wbR.lift - bankR + AimHold * bankL + 32f * _flinch, 80f, _raise);
                float handLiftL = flyMix * (sweep * 14f * Mathf.Clamp(ud / wMax, -1.5f, RoomHeadroom) + (1f - sweep) * 3f - 22f * _flareVis);
                float handLiftR = flyMix * (sweep2 * 14f * Mathf.Clamp(ud2 / wMax, -1.5f, RoomHeadroom) + (1f - sweep2) * 3f - 22f * _flareVis);
                float tuck = Mathf.Max(flyMix * hLift * ApeTrkFitMost, 0.55f * spinK);
                // Left fold draws on bankLift and right fold on noseDown. Both take the larger of
                // the fold, that value and the tuck, plus the flinch, clamped to 0..1.
                float foldL = Mathf.Clamp01(Mathf.Max(_wfold, Mathf.Max(flyMix * bankLift * 0.75f, tuck)) + ShrinkFor * _flinch);
                float foldR = Mathf.Clamp01(Mathf.Max(_wfold, Mathf.Max(flyMix * noseDown * 0.75f, tuck)) + ShrinkFor * _flinch);
                float sweepAll = flyMix * (MegaLine * hLift - 18f * _flareVis) + 26f * spinK - 12f * spinTuck;
                float twist = flyMix * (-2f - 6f * hLift - 10f * _flareVis) - 8f * spinTuck;
                // WingRoom takes +1 for the right wing and −1 for the left, and returns a lift
                // floor and fold floor against the motor's environment mask. A rising lift floor
                // applies at once and a falling one eases over 0.25 s. A fold minimum rises within
                // 0.05 and relaxes within 0.3.
                if (flyMix > 0.05f && (UnityEngine.Object)_r.armL != (UnityEngine.Object)null)
                {
                    int mask = (int)swingApexGiant._motor.environmentMask;
                    float wingReach = ApeSmashRecover * _r.Span * _grow;
                    WingRoom(1f, bodyQ, wingReach, liftR, handLiftR, mask, out var liftFloorR, out var foldFloorR);
                    WingRoom(-1f, bodyQ, wingReach, liftL, handLiftL, mask, out var liftFloorL, out var foldFloorL);
                    _liftFloorL = ((liftFloorL > _liftFloorL) ? liftFloorL : Mathf.SmoothDamp(_liftFloorL, liftFloorL, ref _liftFloorLV, 0.25f, float.PositiveInfinity, dt));
                    _liftFloorR = ((liftFloorR > _liftFloorR) ? liftFloorR : Mathf.SmoothDamp(_liftFloorR, liftFloorR, ref _liftFloorRV, 0.25f, float.PositiveInfinity, dt));
                    _foldMinL = Mathf.SmoothDamp(_foldMinL, foldFloorL, ref _foldMinLV, (foldFloorL > _foldMinL) ? 0.05f : 0.3f, float.PositiveInfinity, dt);
                    _foldMinR = Mathf.SmoothDamp(_foldMinR, foldFloorR, ref _foldMinRV, (foldFloorR > _foldMinR) ? 0.05f : 0.3f, float.PositiveInfinity, dt);
                    liftL = Mathf.Max(liftL, _liftFloorL);
                    liftR = Mathf.Max(liftR, _liftFloorR);
                    foldL = Mathf.Max(foldL, flyMix * _foldMinL);
                    foldR = Mathf.Max(foldR, flyMix * _foldMinR);
                }
                else
                {
                    _liftFloorL = (_liftFloorR = -90f);
                    _foldMinL = (_foldMinR = 0f);
                }
                // Tail spread in flight mixes bank, nose-down, flare, climb, spin, flinch and
                // flex. On the ground it follows the crouch and flare. The goal is clamped to 0..1
                // before smoothing.
                float tailGoal = (fly ? (0.3f + 0.5f * Mathf.Max(bankLift, noseDown) - 0.25f * hLift + GrabHunt * _flareVis + 0.25f * _climb + 0.6f * Mathf.Max(spinK, spinTuck) + AimHold * _flinch + 0.25f * flex * (1f - hLift)) : (0.05f + 0.5f * crouchD + 0.6f * _flareVis));
                _tail = Mathf.SmoothDamp(_tail, Mathf.Clamp01(tailGoal), ref _tailV, 0.12f, float.PositiveInfinity, dt);
                float tailPitch = flyMix * (6f - (4f + 8f * _climb) * push + 7f * flex + 35f * _flareVis - 12f * hLift) + _stand * (18f + 10f * crouchD) - (turnAhead ? 0f : (swingApexGiant._spinSign * 18f * spinK));
                float tailYaw = flyMix * Mathf.Clamp((0f - _yawRateVis) * GrabClose, -14f, 14f);
                float tailRoll = flyMix * Mathf.Clamp(0.3f * _bankVis, -22f, 22f) + (turnAhead ? (-swingApexGiant._spinSign * 26f * spinK) : 0f) + 10f * _flinch * swingApexGiant._reactSide;
                // While something is held, the legs reach to 0.55 and curl fully. Otherwise flare
                // or talons extend the legs and uncurl them.
                float reachGoal = (fly ? Mathf.Max(Mathf.Max(_flareVis, talons), swingApexGiant._wHeld ? 0.55f : 0f) : 0f);
                float curlGoal = (fly ? (swingApexGiant._wHeld ? 1f : (1f - Mathf.Max(_flareVis, talons))) : AimHold);
                _reach = Mathf.SmoothDamp(_reach, reachGoal, ref _reachV, 0.1f * Mathf.Sqrt(_rk), float.PositiveInfinity, dt);
                _curl = Mathf.SmoothDamp(_curl, curlGoal, ref _curlV, 0.05f, float.PositiveInfinity, dt);
                // The legs drop as clearance falls from 1.6·LegMax toward 0.2, but only while
                // flaring in flight.
                float flareStand = (fly ? (_flareVis * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.6f * _r.LegMax, 0.2f, swingApexGiant._clear))) : 0f);
                float stdMix = flyMix * _aoaVis + _stand * (0f - xDeg) + _kp;
                // A spin of 90° gives −75, and 0° or 180° give 0.
                float spinNod = -75f * Mathf.Sin(spinDeg * ((float)Math.PI / 180f));
                float headPitch = 8f + 12f * hLift * flyMix + Oswald * stdMix + 10f * _flareVis + (turnAhead ? 0f : spinNod);
                float headRoll = -0.7f * _bankVis * flyMix - SpinCatch * _kr + (turnAhead ? spinNod : 0f);
                // The head offset lerps by flare or standing, pulls back 0.025 with flinch, and is
                // scaled by the species' neckK.
                Vector3 headAt = (Vector3.Lerp(new Vector3(0f, 0.035f, 0.1f), new Vector3(0f, 0.05f, 0.085f), Mathf.Max(_flareVis, _stand)) - new Vector3(0f, 0f, 0.025f) * _flinch) * species.neckK;
                Vector3 side = Quaternion.Euler(0f, faceYaw, 0f) * Vector3.right * (0.055f * _r.k);
                Vector3 footBase = at + Vector3.up * 0.05f;
                Vector3 flatVel = vel;
                flatVel.y = 0f;
                float speed = flatVel.magnitude;
                // In full flight the stored footholds are dropped and the feet hang below at by
                // the clearance minus 0.05. On the ground Steps places the feet. Mid-transition
                // neither branch runs.
                if (fly && _stand < 0.05f)
                {
                    _footSet = false;
                    footBase = at - Vector3.up * Mathf.Max(0f, swingApexGiant._clear - 0.05f);
                }
                else if (!fly)
                {
                    Steps(footBase, side, flatVel, speed, dt);
                }
                Vector3 footL = (_footSet ? _foot[0] : (footBase - side));
                Vector3 footR = (_footSet ? _foot[1] : (footBase + side));
                // The snap distance is 3·_rk, squared to compare with squared offsets. A foot
                // target moving further than that jumps there instead of being smoothed.
                float snap = 3f * _rk;
                snap *= snap;
                if (!_fSmoothSet || (fly && _stand < 0.05f) || (footL - _fSmL).sqrMagnitude > snap || (footR - _fSmR).sqrMagnitude > snap)
                {
                    _fSmL = footL;
                    _fSmR = footR;
                    _fSmoothSet = true;
                    _fSmLV = (_fSmRV = Vector3.zero);
                }
                else
                {
                    float maxSpeed = 14f * Mathf.Sqrt(_rk);
                    // The fifth SmoothDamp argument caps foot speed at 14·√_rk per second.
                    _fSmL = Vector3.SmoothDamp(_fSmL, footL, ref _fSmLV, 0.035f, maxSpeed, dt);
                    _fSmR = Vector3.SmoothDamp(_fSmR, footR, ref _fSmRV, 0.035f, maxSpeed, dt);
                    footL = _fSmL;
                    footR = _fSmR;
                }
                // Step values are sent only for feet mid-step on the ground. The floor heights
                // come from the rig's current foot bones plus 0.04.
                _r.Apply(new SwingRaptorRig.Pose
                {
                    pos = _pos + Vector3.up * bob,
                    useRot = true,
                    rot = bodyQ,
                    sides = true,
                    liftL = liftL,
                    liftR = liftR,
                    bendL = _wbL.flex,
                    bendR = _wbR.flex,
                    pushL = _wbL.push,
                    pushR = _wbR.push,
                    handLiftL = handLiftL,
                    handLiftR = handLiftR,
                    foldL = foldL,
                    foldR = foldR,
                    sweep = sweepAll,
                    twist = twist,
                    tailSpread = _tail,
                    tailPitch = tailPitch,
                    tailYaw = tailYaw,
                    tailRoll = tailRoll,
                    stand = Mathf.Max(_stand, Oswald * flareStand),
                    reach = _reach,
                    curl = _curl,
                    stepL = ((!fly && _footSet && _footT[0] < 1f) ? _footT[0] : 0f),
                    stepR = ((!fly && _footSet && _footT[1] < 1f) ? _footT[1] : 0f),
                    footAtR = footR,
                    headAt = headAt,
                    headYaw = 0f,
                    headPitch = headPitch,
                    headRoll = headRoll,
                    gape = ApeAimPlant * Mathf.Clamp01(_flinch),
                    footAtL = footL,
                    dt = dt,
                    bob = bob,
                    headRate = 480f / Mathf.Sqrt(_rk),
                    floorOn = true,
                    floorL = GroundAt(_r.footL.position) + 0.04f,
                    floorR = GroundAt(_r.footR.position) + 0.04f
                });
            }
        }
    }
}
