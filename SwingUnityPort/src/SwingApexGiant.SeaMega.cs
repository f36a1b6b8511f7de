using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class SeaMega
        {
            public static float Size = 3.2f;
            public static float Cruise = 11f;
            public static float HarmMost = 100f;
            public static float BaitRange = 150f;

            private static readonly int IdPhase = Shader.PropertyToID("_Phase");
            private static readonly int IdSwim = Shader.PropertyToID("_Swim");
            private static readonly int IdBend = Shader.PropertyToID("_Bend");
            private static readonly int IdStun = Shader.PropertyToID("_Stun");
            private static readonly int IdArch = Shader.PropertyToID("_Arch");
            private static readonly int IdWave = Shader.PropertyToID("_Wave");
            private static readonly int IdShadow = Shader.PropertyToID("_SwingShark");
            private static readonly int IdShadowDir = Shader.PropertyToID("_SwingSharkDir");
            private static readonly int IdBlood = Shader.PropertyToID("_SwingBlood");

            // ridden: it swims on ahead along its way, thrashes now and then (harder and sooner while he pours into it),
            // and every ten seconds, deep enough and not being poured into, leaps forward with him on it
            #region methods

            private void StepRidden(float dt)
            {
                bool pouring = _pourFor >= 0f;
                // The carrot sits at least MegaLine ahead, and further at speed: 3.5 s of travel.
                SwimTo(Carrot(Mathf.Max(MegaLine, 3.5f * _speed)), pouring ? 15f : LeapMin, LeapMin, ApeFlipFor, 4f, dt);
                if (_now >= _thrashAt && _rollT < 0f)
                {
                    _rollT = 0f;
                    _rollSide = Random.value < 0.5f ? -1f : 1f;
                    _rollAmp = Random.Range(70f, 120f) * (pouring ? BwFat : 1f);
                    _thrashAt = _now + (pouring ? Random.Range(1f, RoomHeadroom) : Random.Range(2.4f, 3.8f));
                    SwingSfx.Sea("splash", TopPoint, 0.5f, 20f);
                }
                // Leaps with the rider need 10 s since the last, more than 3 depth, and no pour.
                if (_now - _rideAt > 10f && BackDepth > 3f && !pouring)
                {
                    Launch(_p + FwdOf(_yaw) * 30f, 0.35f * _L, false);
                    _rideAt = _now;
                }
            }

            // dead: slows to a stop and sinks, coming to rest just above the bed
            private void StepDead(float dt)
            {
                _deadT += dt;
                _speed = Mathf.MoveTowards(_speed, 0f, 3f * dt);
                _vy = Mathf.MoveTowards(_vy, -1.6f, 0.8f * dt);
                _p += FwdOf(_yaw) * (_speed * dt) + Vector3.up * (_vy * dt);
                // A dead body rests AimHold heights above the bed, and its sink speed is zeroed
                // there.
                float bed = Bed(_p) + AimHold * _H;
                if (_p.y < bed)
                {
                    _p.y = bed;
                    _vy = 0f;
                }
                _v = FwdOf(_yaw) * _speed + Vector3.up * _vy;
            }
            
            // swim: turn toward a point as fast as the body's length allows at this speed,
            // ease to a speed, and hold a depth under the surface and above the bed
            private void SwimTo(Vector3 want, float speedTo, float depthTo, float turnK, float accel, float dt)
            {
                Vector3 dir = want - _p; dir.y = 0f;
                // Within 1 m of the target the bearing is undefined, so the current heading is
                // kept.
                float bearing = dir.sqrMagnitude > 1f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : _yaw;
                // Turning authority grows with length and speed and shrinks with turnK, which is
                // kept at 0.3 or more. Long, fast bodies therefore turn wider.
                float authority = _L * (GrabHunt + 0.035f * _speed) / Mathf.Max(0.3f, turnK);
                // The turn rate is speed over authority, treating speeds below 3 as 3 so a near
                // stop can still turn. It is capped at 75 degrees per second.
                float maxTurn = Mathf.Min(75f, Mathf.Max(_speed, 3f) / authority * Mathf.Rad2Deg);
                float head = Mathf.MoveTowardsAngle(_yaw, bearing, maxTurn * dt);
                // land in the way of the head: turn toward the path further along and slow down,
                // nearly stopping when the shore is right at the nose
                if (Land(_p + FwdOf(head) * (GrabHunt * _L + _speed)))
                {
                    Vector3 along = PathAt(_s + 60f) - _p; along.y = 0f;
                    // With no usable path direction, it turns square to its own heading instead.
                    float beam = along.sqrMagnitude > 1f ? Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg : _yaw + 90f;
                    head = Mathf.MoveTowardsAngle(_yaw, beam, 2f * maxTurn * dt);
                    speedTo = Mathf.Min(speedTo, 6f);
                    // The shore is within about half a length of the nose, so the speed drops
                    // almost to nothing.
                    if (Land(_p + FwdOf(head) * (0.55f * _L))) { speedTo = 1f; }
                }
                _yaw = head;
                _speed = Mathf.MoveTowards(_speed, speedTo, accel * dt);
                float surf = Top(_p);
                float floor = Bed(_p);
                float want2 = surf - depthTo;
                // under a bridge or swimming toward one it goes deeper,
                // so the body passes below instead of clipping through it
                Vector3 nose = _p + FwdOf(_yaw) * (0.5f * _L + RoomHeadroom * _speed);
                // Both the body and a point ahead of the nose are tested, so the dive starts
                // before the bridge is reached. The coordinates are scaled by 6.76 before the
                // lookup.
                if (SwingDam.OnBridge(_p.x * U, _p.z * U) || SwingDam.OnBridge(nose.x * U, nose.z * U))
                {
                    want2 = Mathf.Min(want2, surf - 4f - 0.6f * _H);
                }
                // Both depth limits below are applied in this order on purpose. The bed limit
                // comes last, so in water too shallow for both, it wins and the body stays above
                // the bottom rather than below the surface.
                want2 = Mathf.Min(want2, surf - 0.62f * _S);
                want2 = Mathf.Max(want2, floor + 0.6f * _H);
                float pull = PlungePullG + 0.2f * _speed;
                // The climb or sink rate aims at 0.9 of the depth error per second, but stays
                // within ±pull. The rate itself changes by at most 6 m/s per second.
                _vy = Mathf.MoveTowards(_vy, Mathf.Clamp((want2 - _p.y) * 0.9f, -pull, pull), 6f * dt);
                _v = FwdOf(_yaw) * _speed + Vector3.up * _vy;
                _p += _v * dt;
                // A hard floor under the eased depth, so a large downward speed in one frame still
                // cannot sink the body into the bed.
                _p.y = Mathf.Max(_p.y, floor + SwallowFor * _H);
            }

            // clear sea: no land at the point nor at six points around it at the given reach
            private static bool ClearSea(Vector3 p, float r)
            {
                // Seven probes: the point itself, then six around it spaced 60 degrees apart at
                // reach r.
                if (Land(p)) { return false; }
                for (int k = 0; k < 6; k++)
                {
                    float ang = k * Mathf.PI / 3f;
                    if (Land(p + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * r)) { return false; }
                }
                return true;
            }
            #endregion

            // leap: rise to a height over the surface, with the speed across chosen so the flight reaches the aim
            // air: a thrown body follows its arc, its heading following its velocity
            #region methods

            private void Launch(Vector3 aim, float apexH, bool atHim)
            {
                float surf = Top(_p);
                // The rise is never less than 1 m, so even a body already above the aim height
                // still leaves the water.
                float rise = Mathf.Max(1f, surf + apexH - _p.y);
                // The upward speed needed to climb the rise under 9.81 m/s² gravity is
                // sqrt(2·g·rise). A 5 m rise gives about 9.9 m/s up and about 1.01 s to the top.
                float vy = Mathf.Sqrt(2f * G * rise);
                float upTime = vy / G;
                Vector3 dir = aim - _p; dir.y = 0f;
                float d = dir.magnitude;
                Vector3 fwd = d > 0.5f ? dir / d : FwdOf(_yaw);
                // The across speed is spread over the time to the top, but never below 7 m/s and
                // never above LeapMin. A far aim therefore lands short, and a near one lands long.
                float vxy = Mathf.Clamp(d / Mathf.Max(AimHold, upTime), 7f, LeapMin);
                // a leap is not aimed at the beach: with land at or around the landing point,
                // cut the throw back to the slowest leap on the same bearing
                if (!ClearSea(_p + fwd * (vxy * 2f * upTime), AimHold * _L)) { vxy = 7f; }
                _v = fwd * vxy + Vector3.up * vy;
                _breachAt = _now; _outYet = false;
                _atHim = atHim;
                Go(Mode.Air);
                // Zeroing the jaw's smoothing speed makes the breach's open-jaw pose start from
                // rest. The bite window stays open from 0.15 s to Oswald seconds into the flight.
                if (atHim) { _jawV = 0f; Bite(0.15f, Oswald, 360f, 60f, "the megalodon's breach"); }
                SwingSfx.Sea("shark_breach", new Vector3(_p.x, surf, _p.z), 1.4f, 60f);
                Say("breach" + (atHim ? " at him" : " with him on it") + ": " + Mathf.RoundToInt(vy) + " m/s up, " + Mathf.RoundToInt(vxy) + " across, " + apexH.ToString("0") + " m over the top, " + (2f * upTime).ToString("0.0") + " s out");
            }

            // falling out of the water: straight, no turn, then it drops back into the water and goes down
            private void StepAir(float dt)
            {
                _v.y -= G * dt;
                _p += _v * dt;
                float surf = Top(_p);
                // The leaving splash and rumble happen only once per flight; the flag is cleared
                // by Launch.
                if (!_outYet && _p.y > surf)
                {
                    _outYet = true;
                    SwingBoats.Splash(new Vector3(_p.x, surf, _p.z), _v * AimHold, (3.5f * _S) / 2.6f);
                    SwingRumble.Pulse(0.5f, GrabHunt, 0.25f, 0f, 0f);
                }
                Vector3 h = new Vector3(_v.x, 0f, _v.z);
                if (h.sqrMagnitude > 0.25f) { _yaw = Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg; }
                _speed = h.magnitude; _vy = _v.y;
                // Re-entry counts only on the way down, once the body is 0.15 of a size below the
                // surface. This keeps the rising exit from counting as a landing.
                if (_v.y < 0f && _p.y < surf - 0.15f * _S)
                {
                    Vector3 at = new Vector3(_p.x, surf, _p.z);
                    SwingBoats.Splash(at, _v * 0.3f, (2.2f + 0.05f * _v.magnitude) * _S / 2.6f);
                    SwingSfx.Sea("splash", at, ApeFlipFor, 50f);
                    SwingSfx.Sea("impact_water", at, 1f, MegaLine);
                    _v *= 0.9f; // velocity keeps part of it on impact
                    Go(Mode.Plunge);
                }
            }

            // plunge: the speed dies away under water, after a while a pull brings it back up, and it never goes through the bed
            private void StepPlunge(float dt)
            {
                float K = 0.9f + 0.03f * _v.magnitude;
                _v *= Mathf.Exp(-K * dt);
                // After SwallowFor seconds under water, a constant 7 m/s² upward pull starts.
                if (_modeT > SwallowFor) { _v.y += 7f * dt; }
                _p += _v * dt;
                float floor = Bed(_p) + 0.6f * _H;
                bool hitBottom = _p.y < floor + 1f;
                if (_p.y < floor) { _p.y = floor; if (_v.y < 0f) { _v.y = 0f; } }
                Vector3 h = new Vector3(_v.x, 0f, _v.z);
                if (h.sqrMagnitude > 0.25f) { _yaw = Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg; }
                // Speed is floored at 4 so the swim that follows starts moving.
                _speed = Mathf.Max(4f, h.magnitude); _vy = _v.y;
                // The plunge ends on a timeout, near the bed, or once rising faster than 0.5 m/s.
                // It goes to Rise if ridden and to Glide otherwise.
                if (_modeT > ApeFlipFor || hitBottom || _v.y > 0.5f) { Go(_ridden ? Mode.Rise : Mode.Glide); }
            }
            
            // the bite: a contact window on the jaws that hurts him and knocks him back, unless he is riding it
            private void Bite(float from, float until, float force, float up, string by)
            {
                if (_root == null) { return; }
                SwingContact.Window w = SwingContact.Animal(_root, Jaws(), from, until, force, up,
                    400f, by, false,
                    t =>
                    {
                        // Blows are ignored while the player is dead, during cutscenes, and while
                        // this body is ridden or dead.
                        if (SwingPlayerDamage.Dead || SwingCutscene.Playing || _ridden || _dead) { return; }
                        SwingPlayerCombatState c = UnityEngine.Object.FindFirstObjectByType<SwingPlayerCombatState>();
                        Vector3 way = t.vel; way.y = 0f;
                        way = way.sqrMagnitude > 0.0001f ? way.normalized : FwdOf(_yaw);
                        if (c != null) { c.TakeRivalBlow(way.x, way.z, true); c.AddShake(ApeFlipFor); }
                        SwingPlayerDamage.Hurt(_root, 1.8f, "the man's megalodon");
                        SwingSfx.Scene("shark_chomp", t.at, RoomHeadroom, 30f, 22000f); SwingRumble.Pulse(0.8f, 0.6f, 0.35f, 0f, 0f);
                        Say("its jaws on him");
                    }, 1f);
                // The window closes itself as soon as the rig is gone, the body dies, or a
                // cutscene starts.
                if (w != null) { w.alive = () => _root != null && !_dead && !SwingCutscene.Playing; }
            }

            private SwingContact.Part[] Jaws()
            {
                // The jaw part is built once and reused on every later bite.
                if (_jaws != null) { return _jaws; }
                _jaws = new[] { SwingContact.Custom("jaws", SwingContact.Edge.Bite, JawLine) };
                return _jaws;
            }

            // the jaws' reach: from the back of the mouth to the snout, lower and wider as the jaw opens
            private bool JawLine(out Vector3 from, out Vector3 to, out float radius)
            {
                // A jaw angle of 52 degrees counts as fully open, and anything wider is clamped.
                float open = Mathf.Clamp01(_jaw / 52f);
                from = _dp + _rot * (SwingApexMegalodons.Swum(new Vector3(0f, -0.3f, 1.95f), _ph, _swim, _bend, _arch, _wave) * _S);
                to = _dp + _rot * (SwingApexMegalodons.Swum(new Vector3(0f, -0.3f - 0.35f * open, 3f), _ph, _swim, _bend, _arch, _wave) * _S);
                radius = (SwallowFor + 0.22f * open) * _S;
                // The line reports no contact once there is no rig or the body is dead.
                return _root != null && !_dead;
            }

            // the bar: hits count only while it is up or ridden; a hit by him goes in full,
            // any other counts a little, and a hard enough one makes it flinch away
            private void Hurt(float k, bool his, Vector3 way)
            {
                // Hits on a body that is neither up nor ridden, or that is already dead or beaten,
                // are dropped entirely and fire no event.
                if (_dead || _beaten || (!Up && !_ridden)) { return; }
                // Others' hits count at 35 percent. A 1.0 hit from elsewhere holds back 0.35,
                // which then drains in just over a second.
                if (his) { _harmHis += k; } else { _harmAny += k * 0.35f; }
                if (k >= 0.3f && _flinchT < 0f)
                {
                    Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
                    _flinchT = 0f; _flinchSide = Vector3.Dot(way, right) >= 0f ? 1f : -1f;
                }
                if (onHurt != null) { onHurt(k, his); }
            }

            // the bar fills bit by bit from the hits held back, more while it burns,
            // and steadily while he pours into it from on its back
            private void StepHarm(float dt)
            {
                if (_beaten) { return; }
                if (_gore != null && _gore.Burning) { if (Up || _ridden) { _harmHis += 0.8f * dt; } }
                // Held-back harm drains into the bar at 1.6 per second for his hits and 0.3 per
                // second for any other. A single big hit therefore shows as a fill over time, not
                // a jump.
                float hisTake = Mathf.Min(_harmHis, 1.6f * dt);
                float anyTake = Mathf.Min(_harmAny, 0.3f * dt);
                _harm += hisTake + anyTake;
                // The held-back buffers are capped after the drain at 2.4 and 0.45. Anything
                // landed beyond these is lost, so a burst of hits fills at most 1.5 s of his rate.
                _harmHis = Mathf.Min(_harmHis - hisTake, 2.4f);
                _harmAny = Mathf.Min(_harmAny - anyTake, 0.45000002f);
                // a pour from on its back fills the bar over the pour's length, and while it goes in
                // it thrashes, flinches from side to side and keeps lunging
                string pourBy = null;
                bool pouring = _ridden && SwingGiantRide.PouringInto(_root, out pourBy);
                if (pouring)
                {
                    if (_pourFor < 0f)
                    {
                        // The start of a pour pulls the next thrash to within 0.6 s.
                        _pourFor = 0f; _thrashAt = Mathf.Min(_thrashAt, _now + 0.6f);
                        Say(pourBy + " poured into it from on it (its bar at " + Mathf.RoundToInt(Harm01 * BlowWeightFrom) + "%)");
                    }
                    _pourFor += dt;
                    // While pouring, the bar fills from empty to HarmMost over PourSecs, and that
                    // length is never taken as under 0.5 s. The bar is clamped at HarmMost.
                    _harm = Mathf.Min(HarmMost, _harm + HarmMost / Mathf.Max(0.5f, SwingGiantRide.PourSecs) * dt);
                    // During a pour the flinch restarts every 0.2 s on the opposite side, giving a
                    // side-to-side shudder.
                    if (_flinchT < 0f || _flinchT > 0.2f) { _flinchT = 0f; _flinchSide = -_flinchSide; }
                    if (_now >= _pourRoarAt)
                    {
                        _pourRoarAt = _now + Random.Range(BwFat, 1.8f); _biteT = 0f;
                    }
                }
                else if (_pourFor >= 0f)
                {
                    Say("the pour stopped after " + _pourFor.ToString("0.0") + " s (its bar at " + Mathf.RoundToInt(Harm01 * BlowWeightFrom) + "%)");
                    // -1 marks "not pouring"; 0 or more is the time the pour has lasted.
                    _pourFor = -1f;
                }
                // A HarmMost of zero or less means the bar can never count as full.
                if (HarmMost > 0f && _harm >= HarmMost) { _beaten = true; _beatenBy = pouring ? pourBy + " poured in from on it" : "worn down from off it"; Say("its bar is full (" + _beatenBy + ")"); }
            }
            private void Pose(float dt)
            {
                float wantYaw = _yaw;
                float horiz = new Vector2(_v.x, _v.z).magnitude;
                float wantPitch = Mathf.Atan2(_v.y, Mathf.Max(1f, horiz)) * Mathf.Rad2Deg;
                if (mode == Mode.Air && _v.y < 0f) { wantPitch -= 5f * Mathf.Clamp01(-_v.y / 10f); }
                if (_dead) { wantPitch = Mathf.Lerp(wantPitch, -10f, Mathf.Clamp01(_deadT / 3f)); }
                float prevYaw = _dYaw, prevPitch = _dPitch;
                _dYaw = Mathf.SmoothDampAngle(_dYaw, wantYaw, ref _dYawV, mode == Mode.Air ? 0.08f : 0.16f, float.PositiveInfinity, dt);
                _dPitch = Mathf.SmoothDampAngle(_dPitch, Mathf.Clamp(wantPitch, -85f, 85f), ref _dPitchV, mode == Mode.Air ? GrabClose : 0.2f, float.PositiveInfinity, dt);
                // The rates divide by dt, so dt must be above zero.
                _yawRate = Mathf.DeltaAngle(prevYaw, _dYaw) / dt; _pitchRate = Mathf.DeltaAngle(prevPitch, _dPitch) / dt;
                float sp = Mathf.Max(3f, _v.magnitude);
                // the bank into the turn: a tenth of the yaw rate plus most of what the turn's
                // sideways pull at this speed asks for, capped
                float wantRoll = Mathf.Clamp(-(0.1f * _yawRate + 0.9f * sp * _yawRate * Mathf.Deg2Rad), -40f, MegaLine);
                // a thrash of the ride: the body rolling to one side and back
                if (_rollT >= 0f)
                {
                    _rollT += dt;
                    // A thrash lasts 1.6 s, rolling out to its full amplitude at 0.8 s and back by
                    // a half sine. -1 marks none running.
                    float k = _rollT / 1.6f;
                    if (k >= 1f) { _rollT = -1f; }
                    else { wantRoll += _rollSide * _rollAmp * Mathf.Sin(Mathf.PI * k); }
                }
                // a shake: a quick rocking that dies away
                if (_shakeK > 0f) { wantRoll += Mathf.Sin(_now * 31f) * 9f * _shakeK; _shakeK = Mathf.MoveTowards(_shakeK, 0f, dt * PlungePullG); }
                if (_dead) { wantRoll = _deadRoll * 150f * S01(_deadT / 3.5f); }
                _dRoll = Mathf.SmoothDamp(_dRoll, wantRoll, ref _dRollV, _dead ? 0.6f : 0.22f, float.PositiveInfinity, dt);
                _bend = Mathf.SmoothDamp(_bend, Mathf.Clamp(0.5f * _yawRate * Mathf.Deg2Rad / sp * _S, -0.07f, GrabClose), ref _bendV, 0.2f, float.PositiveInfinity, dt);
                // the arch follows the curve of the path: in the air the arc's own bend, in the water the pitch rate
                float wantArch = mode == Mode.Air
                    ? Mathf.Clamp(-4.905f * Mathf.Cos(wantPitch * Mathf.Deg2Rad) / (sp * sp) * _S, -0.045f, 0.045f)
                    : Mathf.Clamp(0.5f * _pitchRate * Mathf.Deg2Rad / sp * _S, -0.06f, JumpCoilRun);
                _arch = Mathf.SmoothDamp(_arch, wantArch, ref _archV, mode == Mode.Air ? JumpCoilRun : 0.1f, float.PositiveInfinity, dt);
                float effort = _dead ? 0f : Mathf.Clamp01(_speed / Rush + (mode == Mode.Rise ? 0.35f : 0f) + (_rollT >= 0f ? 0.3f : 0f) + (_pourFor >= 0f ? 0.3f : 0f));
                if (mode == Mode.Air) { effort *= 0.35f; }
                _swim = Mathf.SmoothDamp(_swim, _dead ? 0f : 0.35f + 0.65f * effort, ref _swimV, 0.3f, float.PositiveInfinity, dt);
                _wave = Mathf.Lerp(_wave, 0.42f * (0.55f + 0.6f * effort), 1f - Mathf.Exp(-dt * 3f));
                // Once dead, the tail beat winds down to zero over RoomHeadroom seconds.
                float cyc = _dead ? Mathf.Max(0f, RoomHeadroom - _deadT) : (1.6f + 0.55f * _speed * (0.6f + 0.6f * effort)) * (mode == Mode.Air ? AimHold : 1f);
                // Dividing by the square root of the size makes larger bodies beat their tail more
                // slowly at the same speed.
                _ph += dt * cyc / Mathf.Sqrt(_S);
                // the flinch: the lean the hits it is taking put in, decaying; the yaw is overwritten every frame, so the offset rides on top
                float flinchN = 0f;
                // A flinch is a 7 degree yaw lean away from the hit, out and back over 0.35 s.
                if (_flinchT >= 0f) { _flinchT += dt; float q = _flinchT / 0.35f; if (q >= 1f) { _flinchT = -1f; } else { flinchN = -_flinchSide * 7f * Mathf.Sin(Mathf.PI * q); } }
                // the pose the draw uses
                _dp = _p; _rot = Quaternion.Euler(-_dPitch, _dYaw + flinchN, 0f) * Quaternion.Euler(0f, 0f, _dRoll);
                Rig(dt, effort, horiz);
            }

            // head, jaw, eye, gill and fin state: a bite lunges the head and opens the jaw wide,
            // a breach at him holds it open, and the fins sweep with speed and turn
            private void Rig(float dt, float effort, float spd)
            {
                float headK = 0f, upperK = 0f, eyeK = _dead ? 1f : 0f, jawK = _dead ? 12f : 4f * effort, outK = 0f;
                bool bowedDown = false;
                if (_biteT >= 0f)
                {
                    _biteT += dt;
                    float t = _biteT;
                    if (t < 0.35f) { float w = t / 0.35f; headK = 16f * w; jawK = 52f * w; upperK = w; eyeK = 1f; bowedDown = true; }
                    else if (t < 0.5f) { headK = 6f; jawK = 0f; upperK = 0.6f; eyeK = 1f; }
                    else if (t < 1f) { headK = 3f * Mathf.Sin((t - 0.5f) * 25f); jawK = 2f; upperK = 0.3f; eyeK = 0.6f; }
                    else { _biteT = -1f; }
                    // The bite's contact fires once, on the frame its time crosses 0.3 s, and
                    // never while it is ridden.
                    if (t - dt < 0.3f && t >= 0.3f && !_ridden) { Bite(0f, 0.25f, 300f, MegaLine, "the megalodon's bite"); }
                }
                else if (mode == Mode.Air && _atHim && _modeT < ApeSpinFor)
                {
                    float u = _modeT / ApeSpinFor;
                    // The jaw holds 46 degrees open for the first three quarters of the leap
                    // window, then closes linearly to shut at its end.
                    jawK = u < 0.75f ? 46f : 46f * (1f - (u - 0.75f) / 0.25f); headK = 10f; upperK = u < 0.75f ? 0.8f : 0.3f; eyeK = 1f;
                }
                else if (mode == Mode.Air) { headK = 4f; jawK = 10f; }
                _head = Mathf.SmoothDamp(_head, headK, ref _headV, JumpCoilRun, float.PositiveInfinity, dt);
                _upper = Mathf.SmoothDamp(_upper, upperK, ref _upperV, JumpCoilRun, float.PositiveInfinity, dt);
                _eye = Mathf.SmoothDamp(_eye, eyeK, ref _eyeV, 0.08f, float.PositiveInfinity, dt);
                // The jaw shuts in 0.03 s but opens at the slower GrabClose rate, so a closing
                // snap reads sharper than the gape.
                _jaw = Mathf.SmoothDamp(_jaw, jawK, ref _jawV, jawK < _jaw ? 0.03f : GrabClose, float.PositiveInfinity, dt);
                _jawOut = Mathf.MoveTowards(_jawOut, Mathf.Max(outK, 0.8f * _upper), dt * 6f);
                for (int i = 0; i < 5; i++)
                {
                    float g = _dead ? 0.05f : (0.15f + 0.6f * effort) * (0.75f + 0.25f * Mathf.Sin(_ph * 0.5f - i * 0.6f));
                    _gill[i] = Mathf.MoveTowards(_gill[i], g, dt * 3f);
                }
                // pectoral fins: spread when slow and on the outside of a turn, angled with the pitch,
                // unfurled with speed; tucked in the air, down in a bite, limp when dead
                float rise = 1f - Mathf.Clamp01(spd / RiseMost);
                float ramp = Mathf.Clamp01((spd - 12f) / 12f);
                float s = Mathf.Clamp(_yawRate / 30f, -1f, 1f);
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? -s : s;
                    float spread = 4f + 8f * rise - 10f * Mathf.Max(0f, side) + 4f * Mathf.Max(0f, -side);
                    float attack = Mathf.Clamp(AimHold * _dPitch, -10f, RiseMost) + 10f * Mathf.Clamp01(-(_speed - spd) * 0.1f);
                    float unfurl = 6f + 26f * ramp;
                    if (mode == Mode.Air) { spread = RiseMost; attack = 6f; unfurl = 2f; }
                    if (bowedDown) { spread = -18f; }
                    if (_dead) { spread = -12f; attack = 0f; unfurl = 4f; }
                    _pd[i] = Mathf.MoveTowards(_pd[i], spread, dt * 60f); _pa[i] = Mathf.MoveTowards(_pa[i], attack, dt * 60f); _ps[i] = Mathf.MoveTowards(_ps[i], unfurl, dt * 60f);
                }
            }
            #endregion

            // the wake: near the surface a bow touch and, at speed, a second touch and spray thrown out to the side;
            // deeper down only a faint trail
            #region methods

            private void Wake(float dt)
            {
                // Nothing is left on the water in the air, or more than 3 s after death.
                if (mode == Mode.Air || (_dead && _deadT > 3f)) { return; }
                float depth = BackDepth;
                float spd = _speed;
                Vector3 fwd = FwdOf(_yaw);
                Vector3 back = _p + fwd * (0.2f * _L);
                if (depth < BwFat)
                {
                    float sub = Mathf.Clamp01(spd / RiseMost);
                    Vector3 out0 = _p - fwd * (0.25f * _S);
                    SwingBoats.AddTouch(new Vector2(out0.x, out0.z), new Vector2(fwd.x, fwd.z), (0.35f + 0.05f * spd) * _S, ThrowStrike * _S, 0.25f + SwallowFor * sub, 0.2f * sub);
                    // The second touch ramps in from 7 m/s and is full at 27.
                    float hand = Mathf.Clamp01((spd - 7f) / 20f);
                    if (hand > 0f)
                    {
                        SwingBoats.AddTouch(new Vector2(back.x, back.z), new Vector2(fwd.x, fwd.z), Oswald * _L, 0.42f * _S, hand, 0.6f * hand);
                        if (SwingBoats.CanSpray && spd > 12f && Random.value < 0.5f)
                        {
                            Vector3 tip = _p + fwd * (SwallowFor * _L); tip.y = Top(tip);
                            Vector3 right = Vector3.Cross(Vector3.up, fwd);
                            float s = Random.value < 0.5f ? 1f : -1f;
                            Vector3 outv = right * s * (2f + spd * 0.14f) + Vector3.up * (2f + spd * 0.12f) + fwd * (spd * 0.35f);
                            SwingBoats.DiveDrop(tip + right * s * 0.3f * _S, outv, Random.Range(0.12f, 0.3f) * _S / 2.6f, Random.Range(GrabHunt, ApeFlipFor), 0.8f, true, -1f);
                            // A frame that throws spray leaves no other wake.
                            return;
                        }
                    }
                }
                else
                {
                    // Deeper wakes fade to 0.12 strength at RiseMost depth and beyond.
                    float comb = 0.12f + 0.3f * Mathf.Clamp01(1f - depth / RiseMost);
                    SwingBoats.AddTouch(new Vector2(back.x, back.z), new Vector2(fwd.x, fwd.z), GrabHunt * _L, 0.3f * _S, comb * _vis, 0.05f);
                }
            }
            #endregion

            // draw at a share of full size, for the growing in
        #region methods

            internal void DrawChange(float scale)
            {
                // The scale is kept between zero and full size.
                Draw(Mathf.Clamp01(scale));
            }
            #endregion

            // the rig, its body, and the shadow on the beach
        #region methods

            private void Draw(float scale = 1f)
            {
                if (_root == null) { return; }
                _vis = scale; // its shadow and wake show as much of it as is drawn
                _root.SetPositionAndRotation(_dp, _rot);
                _root.localScale = Vector3.one * (_S * scale);
                SwingSharkBody.Swim(_pieces, _jaw, _ph, _swim, _bend, _wave);
                Camera cam = UnityEngine.Camera.main;
                if (cam == null || _body == null) { return; }
                Matrix4x4 mtx = Matrix4x4.TRS(_dp, _rot, Vector3.one * (_S * scale));
                _mpb.SetFloat(IdPhase, _ph); _mpb.SetFloat(IdSwim, _swim); _mpb.SetFloat(IdBend, _bend);
                _mpb.SetFloat(IdStun, 0f); _mpb.SetFloat(IdArch, _arch); _mpb.SetFloat(IdWave, _wave);
                if (_gore != null && !_gore.Gone) { _gore.WoundsOnto(_mpb); }
                // the skinned mesh, posed with head, jaw, eyes, gills and fins, when there is one
                Mesh m = _body;
                // The plain body mesh is used when there is no working skin.
                if (_skin != null && _skin.Ok) { _skin.Pose(_head, _upper, _eye, _gill, _pd, _pa, _ps); m = _skin.mesh; }
                Graphics.DrawMesh(m, mtx, _bodyMat, 0, cam, 0, _mpb, ShadowCastingMode.Off, false);
                Matrix4x4 jm = mtx * JawFor(_ph, _swim, _bend, _arch, _wave, _jaw, _jawOut, _head, _upper);
                _jmpb.SetFloat(IdPhase, _ph); _jmpb.SetFloat(IdSwim, _swim); _jmpb.SetFloat(IdStun, 0f);
                Graphics.DrawMesh(_jawMesh, jm, _jawMat, 0, cam, 0, _jmpb, ShadowCastingMode.Off, false);
            }

            // its shadow for the water and ground passes: where it is, how deep, how strong, its heading,
            // swim phase and length; off in the air and fading once dead. it also spreads and fades its blood patch
            public void Late()
            {
                if (_root == null) { return; }
                // another creature holds the shadow: give it up
                Vector4 live = Shader.GetGlobalVector(IdShadow);
                // The global shadow slot is shared by every creature. If it holds a lit value that
                // is not the one written here last, another creature owns it, so this one forgets
                // its own write and draws no shadow this frame.
                if (live.w > 0.001f && live != _shadowSet) { _shadowSet = Vector4.zero; return; }
                float reach = Mathf.Max(0.3f, Top(_p) - _p.y);
                float s = _vis;
                if (mode == Mode.Air) { s = 0f; }
                // A dead body's shadow fades as it sinks past 3 deep, and fades with time from 8 s
                // to 14 s after death.
                if (_dead) { s *= Mathf.Clamp01(1f - (reach - 3f) / RiseMost) * Mathf.Clamp01(1f - (_deadT - 8f) / 6f); }
                Vector4 sh = new Vector4(_p.x, _p.z, Mathf.Min(reach, 5.5f), s);
                float hd = _dYaw * Mathf.Deg2Rad;
                Vector4 dir = new Vector4(Mathf.Sin(hd), Mathf.Cos(hd), _ph, _L / 5.6f);
                Shader.SetGlobalVector(IdShadow, sh);
                Shader.SetGlobalVector(IdShadowDir, dir);
                // Replay records only changes, not every frame.
                if (sh != _shadowSet) { SwingReplay.NoteGlobal(IdShadow, sh); SwingReplay.NoteGlobal(IdShadowDir, dir); }
                _shadowSet = sh;
                if (_bloodOn)
                {
                    _bloodT += Time.deltaTime;
                    // The blood patch grows from 2 toward 3.2 sizes, with a 3 s time constant. Its
                    // strength fades in over 0.6 s, and out between 10 s and 20 s.
                    float rr = Mathf.Lerp(2f, 3.2f * _S, 1f - Mathf.Exp(-_bloodT / 3f));
                    float st = Mathf.Clamp01(_bloodT / 0.6f) * Mathf.Clamp01(1f - (_bloodT - 10f) / 10f);
                    Vector4 bl = new Vector4(_bloodAt.x, _bloodAt.y, rr, 0.8f * st);
                    Shader.SetGlobalVector(IdBlood, bl);
                    if (bl != _bloodSet) { _bloodSet = bl; SwingReplay.NoteGlobal(IdBlood, bl); }
                    // The time check keeps the zero strength at the very start from ending the
                    // patch.
                    if (st <= 0f && _bloodT > 1f) { BloodOff(); }
                }
            }

            // hand the shadow back, clearing it only if the value out there is still ours
        private void ShadowOff()
            {
                // Nothing to hand back when no lit shadow was written.
                if (_shadowSet.w <= 0f) { return; }
                if (Shader.GetGlobalVector(IdShadow) == _shadowSet)
                {
                    Shader.SetGlobalVector(IdShadow, Vector4.zero); SwingReplay.NoteGlobal(IdShadow, Vector4.zero);
                }
                _shadowSet = Vector4.zero;
            }

            // the blood patch off: the write is retracted, but only over our own value
        private void BloodOff()
            {
                if (!_bloodOn) { return; }
                _bloodOn = false;
                if (Shader.GetGlobalVector(IdBlood) == _bloodSet)
                {
                    Shader.SetGlobalVector(IdBlood, Vector4.zero); SwingReplay.NoteGlobal(IdBlood, Vector4.zero);
                }
                _bloodSet = Vector4.zero;
            }

            #endregion
        }
    }
}
