/*
 * Turns a giant body round on the spot or pivots it at speed, sets which wall moves the hero may
 * use while a giant is up, sets up the wild eagle and crocodile forms, and drives the eagle's
 * wings, rolls, loops and talon strikes. TurnStep runs the turn and pivot state each frame,
 * TurnFixed then bends the motor's heading and wanted speed, and TurnFace pushes the turn yaw onto
 * the motor and the body. The turn state is tied to the body in _tnBody, so swapping bodies drops
 * it. EagleInput feeds stick values, auto strokes and forced strokes through Wing for each side,
 * then handles tricks, grabs, swoops and hurt reactions.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // turning on the spot, the wall rules of each body, the wild creatures' own moves and the eagle's wings.
    public sealed partial class SwingApexGiant
    {
        // ---- turning on the spot and pivoting --------------------------------------------------------

        private void TurnStep(float dt) {
            // Turn and pivot state belong to one body; when _body changes, both flags drop
            // silently and _tnBody records the new body, which TurnFixed checks as well.
            if (!ReferenceEquals(_body, _tnBody)) {
                _tnOn = false;
                _tnPv = false;
                _tnBody = _body;
            }
            Pace pace = _form != null ? PaceOf(_form.name) : null;
            // A missing pace ends any turn, but zero dt or a replay only skips the frame and keeps
            // the state as it is.
            if (pace == null || dt <= 0f || SwingReplay.Replaying) {
                if (pace == null) TurnEnd(null);
                return;
            }
            if (!TurnCan()) {
                if (_tnOn || _tnPv) TurnEnd("stood down (its move, a face or its feet off the ground)");
                return;
            }
            float now = Time.time;
            Vector3 wish = _motor.WishDirection;
            wish.y = 0f;
            float push = Mathf.Clamp01(_motor.InputMagnitude);
            // The stick counts only past 0.12 push with a non-zero flat direction; without it
            // wishYaw keeps the current target _tnTo.
            bool wishes = push > 0.12f && wish.sqrMagnitude > 0.0001f;
            float wishYaw = wishes ? TnYawOf(wish) : _tnTo;
            Vector3 vel = _motor.Velocity;
            vel.y = 0f;
            float speed = vel.magnitude;
            float cruise = CruiseOf(_form, pace);
            // The slow speed is 22% of cruise, at least 0.5: a cruise of 4 gives 0.88.
            float slow = Mathf.Max(0.5f, 0.22f * cruise);
            float yaw = TnYawOf(_body.Forward);
            float lightPush = Mathf.Clamp(_motor.walkZone, 0.05f, 0.95f);
            bool snake = _form.name == "SNAKE";
            string who = _form.name.ToLowerInvariant();
            // off is the angle between the flat velocity and the stick, and is only measured above
            // 0.3 m/s.
            float off = wishes && speed > 0.3f ? Vector3.Angle(vel, wish) : 0f;
            // A pivot needs no turn or pivot already running, a push over 0.5, a non-snake body,
            // speed above SwallowFor times slow, and the stick more than PivotAt degrees off the
            // velocity; a cat moving faster than 55% of cruise never pivots.
            if (!_tnOn && !_tnPv && wishes && push > 0.5f && !snake && speed > SwallowFor * slow && off > PivotAt) {
                if (_form.name != "CAT" || !(speed > 0.55f * cruise)) {
                    _tnPv = true;
                    _tnPvAt = now;
                    Say(string.Format("turn · {0} pivots at {1:0.0} m/s, the stick {2:0} deg behind its way", who, speed, off));
                }
            }
            if (_tnPv) {
                // The pivot ends when the stick drops or goes light, speed falls under 30% of
                // slow, the velocity comes within 25 degrees of the stick, or PlungePullG seconds
                // pass; _tnPvEnd lets a turn begun within 0.3 s count as coming off the pivot.
                if (!wishes || push < 0.3f || speed < 0.3f * slow || off < 25f || now - _tnPvAt > PlungePullG) {
                    _tnPv = false;
                    _tnPvEnd = now;
                    Say(string.Format("turn · {0}'s pivot done after {1:0.00} s ({2:0.0} m/s, {3:0} deg off)", who, now - _tnPvAt, speed, off));
                }
            }
            if (!_tnOn && !_tnPv && wishes) {
                // An on-the-spot turn starts only near standstill (35% of slow, 50% for the snake)
                // with facing and stick apart by more than TurnAt clamped to 10..120: facing 0,
                // stick 150 and TurnAt 45 starts one.
                if (speed < (snake ? 0.5f : 0.35f) * slow && Mathf.Abs(Mathf.DeltaAngle(yaw, wishYaw)) > Mathf.Clamp(TurnAt, 10f, 120f)) {
                    _tnOn = true;
                    _tnYaw = yaw;
                    _tnTo = wishYaw;
                    _tnW = 0f;
                    _tnGo = 0f;
                    _tnAt = now;
                    // A turn coming off a pivot uses ApeFlipFor on its rate and GrabHunt on its
                    // rise time.
                    _tnPivoted = now - _tnPvEnd < 0.3f;
                    _tnLight = push <= lightPush;
                    Say(string.Format("turn · {0} round on the spot {1:0} deg at {2:0} deg/s ({3})", who, Mathf.DeltaAngle(yaw, wishYaw),
                        TurnRateOf(pace) * (_tnPivoted ? ApeFlipFor : 1f), _tnPivoted ? "off its pivot" : _tnLight ? "a light push" : "a full push"));
                }
            }
            if (!_tnOn) return;
            if (wishes) {
                // The target follows the stick when pushed firmly or when the new aim lies within
                // 60 degrees of the old one, so a soft flick to the far side does not retarget.
                if (push >= 0.35f || Mathf.Abs(Mathf.DeltaAngle(_tnTo, wishYaw)) < 60f) _tnTo = wishYaw;
                _tnLight = push <= lightPush;
            } else {
                _tnLight = true;
            }
            float rate = TurnRateOf(pace) * (_tnPivoted ? ApeFlipFor : 1f);
            float rise = TurnUpOf(pace) * (_tnPivoted ? GrabHunt : 1f);
            // accel, in deg/s², reaches the full rate in rise seconds; rise is floored at 0.04 s.
            float accel = rate / Mathf.Max(0.04f, rise);
            float left = Mathf.DeltaAngle(_tnYaw, _tnTo);
            // If over 150 degrees remain and the body already spins the other way faster than 20%
            // of rate, it keeps its way round: left -170 with _tnW +50 and rate 100 becomes +190.
            if (Mathf.Abs(left) > 150f && Mathf.Abs(_tnW) > 0.2f * rate && Mathf.Sign(left) != Mathf.Sign(_tnW)) {
                left += 360f * Mathf.Sign(_tnW);
            }
            // The snake turns on a radius of turnR, or GrabClose, times its length, at least 0.5.
            float radius = snake ? Mathf.Max(0.5f, (pace.turnR > 0f ? pace.turnR : GrabClose) * _body.Length) : 0f;
            // The speed is capped so it can brake to zero exactly at the target,
            // sqrt(2·accel·|left|): accel 200 and 9 degrees left give 60 deg/s.
            float spin = Mathf.Min(rate, Mathf.Sqrt(2f * accel * Mathf.Abs(left)));
            float target = Mathf.Sign(left) * spin;
            if (snake) {
                // The snake may not spin faster than its flat speed covers on that radius, plus 5
                // deg/s: speed 1 on radius 2 gives about 33.6 deg/s.
                float cap = speed / radius * Mathf.Rad2Deg + 5f;
                target = Mathf.Clamp(target, -cap, cap);
            }
            _tnW = Mathf.MoveTowards(_tnW, target, accel * dt);
            float step = _tnW * dt;
            // A step past the target lands on it and stops the spin.
            if (Mathf.Sign(step) == Mathf.Sign(left) && Mathf.Abs(step) > Mathf.Abs(left)) {
                step = left;
                _tnW = 0f;
            }
            // Keeps the yaw wrapped to -180..180.
            _tnYaw = Mathf.Repeat(_tnYaw + step + 180f, 360f) - 180f;
            left -= step;
            // Readiness to move off: with a full push it rises from 0 at max(15, TurnGoFrom)
            // degrees left to 1 at 10 degrees, smoothed; a light push keeps it at 0.
            float go = _tnLight ? 0f : Smooth(Mathf.InverseLerp(Mathf.Max(15f, TurnGoFrom), 10f, Mathf.Abs(left)));
            // _tnGo moves its whole range in RoomHeadroom times rise seconds, at least 0.1 s.
            _tnGo = Mathf.MoveTowards(_tnGo, go, dt / Mathf.Max(0.1f, RoomHeadroom * rise));
            _tnCoil = snake ? spin * Mathf.Deg2Rad * radius : 0f;
            // The turn is done within 3 degrees once the spin has slowed under 35% of rate.
            if (Mathf.Abs(left) < 3f && Mathf.Abs(_tnW) < 0.35f * rate) {
                TurnFace();
                TurnEnd("round");
                return;
            }
            // With a full push, near-full readiness and under 12 degrees left, the turn hands over
            // to the motor early.
            if (!_tnLight && _tnGo > 0.95f && Mathf.Abs(left) < 12f) {
                TurnFace();
                TurnEnd("round and away");
                return;
            }
            // A non-snake body driven faster than max(slow, RoomHeadroom) before it is ready to go
            // leaves the turn.
            if (!snake && speed > Mathf.Max(slow, RoomHeadroom) && _tnGo < 0.3f) {
                TurnEnd("shoved off its turn");
                return;
            }
            TurnFace();
        }

        /// <summary>
        /// The motor always takes the turn yaw; each body type then faces in its own way, the ape
        /// also looking ahead toward the target, and the elephant stores the yaw and raises its
        /// spin speed to at least RoomHeadroom times its turn rate.
        /// </summary>
        private void TurnFace() {
            if (_body == null || _motor == null) return;
            _motor.FaceYaw(_tnYaw);
            Body body = _body;
            if (body is CatBody cat) {
                cat.Face(_tnYaw);
            } else if (body is BeastBody beast) {
                if (beast.Beast != null) beast.Beast.FaceYaw(_tnYaw);
            } else if (body is ApeBody ape) {
                ape.Face(_tnYaw);
                if (ape.Primate != null) {
                    ape.Look(ape.Primate.HeadPos + TnDir(_tnTo) * (RoomHeadroom * _body.Length));
                }
            } else if (body is ElephantBody) {
                _elFaceYaw = _tnYaw;
                _elSpinNow = Mathf.Max(_elSpinNow, RoomHeadroom * TurnRateOf(PaceOf("ELEPHANT")));
            } else if (body is CrocBody croc) {
                croc.Face(_tnYaw);
            }
        }

        /// <summary>
        /// Only while a turn runs, a beast body's Lead is set to how far its own yaw is from the
        /// target, clamped to ±120 degrees.
        /// </summary>
        private void TurnAfter() {
            if (!_tnOn || _body == null) return;
            BeastBody beast = _body as BeastBody;
            if (beast != null && beast.Beast != null) {
                beast.Beast.Lead = Mathf.Clamp(Mathf.DeltaAngle(beast.Beast.Yaw, _tnTo), -120f, 120f);
            }
        }

        /// <summary>
        /// A null or empty reason ends the turn without a log line; a pivot's end time is still
        /// kept. _tnYaw and _tnTo keep their values.
        /// </summary>
        private void TurnEnd(string why) {
            if (_tnOn && !string.IsNullOrEmpty(why)) {
                Say(string.Format("turn · {0} {1} after {2:0.00} s", _form != null ? _form.name.ToLowerInvariant() : "its", why, Time.time - _tnAt));
            }
            if (_tnPv) _tnPvEnd = Time.time;
            _tnOn = false;
            _tnPv = false;
            _tnGo = 0f;
            _tnW = 0f;
            _tnCoil = 0f;
        }

        /// <summary>
        /// Returns true when it has changed the motor's heading or wanted speed for this step;
        /// outside the Giant phase, or after a body swap, any turn or pivot ends silently.
        /// </summary>
        private bool TurnFixed(Pace p, float sp, bool wishes, Vector3 wish, ref Vector3 dir, ref float want, ref float brakeK, float dt) {
            if (_phase != Phase.Giant || !ReferenceEquals(_body, _tnBody)) {
                if (_tnOn || _tnPv) TurnEnd(null);
                return false;
            }
            if (_tnOn) {
                dir = TnDir(_tnYaw);
                // During a turn the heading is the turn yaw and speed is scaled by readiness, but
                // never below _tnCoil, so the snake keeps crawling round its arc.
                want = Mathf.Max(want * Mathf.Clamp01(_tnGo), _tnCoil);
                return true;
            }
            if (_tnPv && wishes) {
                float off = Vector3.SignedAngle(dir, wish, Vector3.up);
                // The pivot's turn rate is the smaller of ApeFlipFor times the turn rate and a
                // grip limit: sideways acceleration max(0.5, PivotGrip)·grip·G divided by speed
                // (at least 1), turned from rad/s to deg/s.
                float most = Mathf.Min(ApeFlipFor * TurnRateOf(p), Mathf.Max(0.5f, PivotGrip) * p.grip * G / Mathf.Max(1f, sp) * Mathf.Rad2Deg);
                dir = Quaternion.Euler(0f, Mathf.Clamp(off, -most * dt, most * dt), 0f) * dir;
                // Wanted speed drops by no fraction at 30 degrees off, rising to an Oswald
                // fraction at BlowWeightFrom degrees off.
                want *= 1f - Oswald * Mathf.InverseLerp(30f, BlowWeightFrom, Mathf.Abs(off));
                // The elephant brakes at 1; other forms use PivotBrake clamped to 1..3.
                brakeK = _form != null && _form.name == "ELEPHANT" ? 1f : Mathf.Clamp(PivotBrake, 1f, 3f);
                return true;
            }
            return false;
        }

        // ---- what the hero's wall moves may do while a giant is up ----------------------------------

        private static bool GiantUp {
            // A giant counts as up when the static _it has a body and a form and its phase is not
            // the default.
            get { return _it != null && _it._body != null && _it._form != null && _it._phase != default(Phase); }
        }

        /// <summary>
        /// Returns true when the move is refused; with no giant up nothing is refused. Climb,
        /// regrab, kick-off and roof mantle suit the cat, bear, ape and snake, gather only the cat,
        /// ape and snake, and every other move is refused, with a log line.
        /// </summary>
        public static bool Refuses(Wall m) {
            if (!GiantUp) return false;
            string form = _it._form.name;
            bool allowed;
            switch (m) {
                case Wall.Climb:
                case Wall.Regrab:
                case Wall.KickOff:
                case Wall.RoofMantle:
                    allowed = form == "CAT" || form == "BEAR" || form == "APE" || form == "SNAKE";
                    break;
                case Wall.Gather:
                    allowed = form == "CAT" || form == "APE" || form == "SNAKE";
                    break;
                default:
                    allowed = false;
                    break;
            }
            if (!allowed) WallSaid(m, form);
            return !allowed;
        }

        public static float WallPushK {
            // Wall pushes shrink to 12% while a giant is up.
            get { return GiantUp ? 0.12f : 1f; }
        }

        private static void WallSaid(Wall m, string f) {
            // Each refused move is logged once per body; the set is cleared when the body changes.
            if (!ReferenceEquals(_wallSaidFor, _it._body)) {
                _wallSaidFor = _it._body;
                _wallSaid.Clear();
            }
            if (!_wallSaid.Add(m)) return;
            Debug.Log(string.Format("[SWING] giant · body · wall rule: the hero's {0} asked for the {1}: refused", m, f.ToLowerInvariant()));
        }

        public static bool TakesY {
            // Only the eagle and crocodile forms report true.
            get { return _it != null && _it._body != null && _it._form != null && (_it._form.name == "EAGLE" || _it._form.name == "CROCODILE"); }
        }

        // ---- the wild creatures' own bodies and moves -----------------------------------------------

        private static void WildMoves(SwingApexBeasts.Animal a, Form f) {
            // Raptor and reptile makers get their body factory and button labels; any other maker
            // leaves the form untouched.
            switch (a.maker) {
                case SwingApexBeasts.Maker.Raptor:
                    f.make = (at, yaw) => new EagleBody(at, yaw);
                    f.x = null;
                    f.b = null;
                    f.lt = "LEFT WING";
                    f.rt = "RIGHT WING";
                    return;
                case SwingApexBeasts.Maker.Reptile:
                    f.make = (at, yaw) => new CrocBody(at, yaw);
                    f.x = "TAIL";
                    f.b = "SNAP";
                    f.rt = "LUNGE";
                    f.lt = "HIGH WALK";
                    return;
            }
        }

        private static float WildSize(string form) {
            if (form == "EAGLE") return EagleScale;
            if (form == "CROCODILE") return CrocScale;
            return 1f;
        }

        private static bool WildBoth(Form f) {
            return f != null && f.name == "CROCODILE";
        }

        private bool WildNoJump {
            get { return _form != null && (_form.name == "EAGLE" || _form.name == "CROCODILE"); }
        }

        private bool IsEagle {
            get { return _body is EagleBody && _form != null && _form.name == "EAGLE"; }
        }

        private bool IsCroc {
            get { return _body is CrocBody && _form != null && _form.name == "CROCODILE"; }
        }

        /// <summary>
        /// Returns true when the form's own move code ran this frame; both the name and the body
        /// type must match.
        /// </summary>
        private bool WildMovesNow(string f, float now) {
            if (f == "EAGLE" && IsEagle) {
                EagleInput(now);
                StepTalons(Time.deltaTime);
                ShedFeathers(Time.deltaTime);
                return true;
            }
            if (f == "CROCODILE" && IsCroc) {
                CrocMoves(now);
                StepTalons(Time.deltaTime);
                return true;
            }
            if (f == "SNAKE" && _body is SnakeBody) {
                SnakeMoves(now);
                return true;
            }
            return false;
        }

        // ---- the eagle's wings ------------------------------------------------------------------------

        private float StrokeDown {
            get {
                EagleBody eagle = _body as EagleBody;
                // Falls back to 0.5 s when the body is not an eagle.
                return eagle == null ? 0.5f : eagle.DownFor;
            }
        }

        private void Stroke(bool right, out float x, out float xv, out float active) {
            x = right ? _xR : _xL;
            xv = right ? _xvR : _xvL;
            active = right ? _actR : _actL;
        }

        /// <summary>
        /// Steps one wing from its wanted lift (0..1): x is its position, hold how far it is held
        /// still, act how active it is, imp the lift gathered on raises, up the fall gathered on
        /// lowers, and rel whether a held wing has been let go.
        /// </summary>
        private void Wing(ref float x, ref float xv, ref float hold, ref float holdV, ref float act, ref float imp, ref float up, ref float said, ref float holdT, ref bool rel, float want, float dt, bool right) {
            // The stroke time is floored at 0.12 s, so rate stays at or under about 8.3 strokes
            // per second.
            float down = Mathf.Max(0.12f, StrokeDown);
            float rate = 1f / down;
            bool analog = _input.GiantWingsAnalog;
            float wasX = x;
            float wasV = xv;
            float smoothFor = analog ? JumpCoilRun : ShrinkFor * down;
            // In analog mode the wing smooths over JumpCoilRun and may move faster by WingQuick;
            // otherwise it smooths over ShrinkFor strokes with ApeFlipFor as the speed cap.
            x = Mathf.Clamp01(Mathf.SmoothDamp(x, Mathf.Clamp01(want), ref xv, smoothFor, (analog ? Mathf.Max(1f, WingQuick) : ApeFlipFor) * rate, dt));
            float speed = dt > 0f ? (x - wasX) / dt : 0f;
            // A wing raised past 0.08 and moving under 20% of rate is still; it counts as held
            // after 0.35 s above Oswald, or 0.1 s below.
            bool still = Mathf.Abs(speed) < 0.2f * rate && x > 0.08f;
            holdT = still ? holdT + dt : 0f;
            bool holding = still && holdT > (x > Oswald ? 0.35f : 0.1f);
            hold = Mathf.Clamp01(Mathf.SmoothDamp(hold, holding ? 1f : 0f, ref holdV, holding ? 0.12f : 0.05f, float.PositiveInfinity, dt));
            // When the wing starts to lower, rel records whether it was held; a new raise or a
            // nearly closed wing clears it.
            if (speed < -0.05f * rate && wasV >= -0.05f * rate) {
                rel = hold > 0.5f;
            } else if (speed > 0.05f * rate || x < 0.03f) {
                rel = false;
            }
            float on = (x > 0.04f || Mathf.Abs(speed) > 0.1f * rate) && !rel ? 1f : 0f;
            if (on > act) {
                // Activity rises at least at 2 per second, or jumps to the smoothed share of x
                // over 0.5.
                act = Mathf.Min(1f, Mathf.Max(act + dt / 0.5f, Mathf.SmoothStep(0f, 1f, x / 0.5f)));
            } else {
                act = Mathf.MoveTowards(act, on, dt / (rel ? 0.3f : AimHold));
            }
            if (speed > 0f && dt > 0f) {
                // Each raise adds to the impulse, weighted by k = sqrt(speed/rate) clamped to
                // 0.6..1.4 (speed equal to rate gives 1) and cut by SpinCatch times hold.
                float k = Mathf.Clamp(Mathf.Sqrt(speed / rate), 0.6f, 1.4f);
                imp += (x - wasX) * k * (1f - SpinCatch * hold);
                // A fast raise crossing 0.82 plays a wingbeat at most every 0.2 s, 0.3 body
                // lengths out on that wing's side, pitched up with k.
                if (x > 0.82f && wasX <= 0.82f && speed > 0.5f * rate && Time.time - said > 0.2f) {
                    said = Time.time;
                    Vector3 at = _body.Middle + Vector3.Cross(Vector3.up, _body.Forward) * ((right ? 1f : -1f) * 0.3f * _body.Length);
                    SwingSfx.Animal("eagle_wingbeat", at, Mathf.Lerp(0.9f, 1.35f, Mathf.InverseLerp(0.6f, 1.4f, k)), 18f, 0.68f, 0.05f);
                }
            } else if (speed < 0f && dt > 0f && !rel) {
                up += wasX - x;
            }
            // The stored velocity becomes the measured one, replacing SmoothDamp's own.
            xv = speed;
        }

        private void EagleInput(float now) {
            float dt = Time.deltaTime;
            float wantL = _input.GiantWingL;
            float wantR = _input.GiantWingR;
            // Jump queues bit 4 in _beatQ; in flight it also starts an auto stroke and ends any
            // override.
            if (_input.GiantJumpPressed) {
                if (_eFly) {
                    _aStroke = 0f;
                    _fsOver = false;
                }
                _beatQ |= 4;
            }
            if (_aStroke >= 0f) {
                _aStroke += dt;
                // The auto stroke holds both wings at full for StrokeDown / max(1, WingQuick) +
                // 0.12 s: 0.5, 1 gives 0.62 s; -1 marks it off.
                float strokeFor = StrokeDown / Mathf.Max(1f, WingQuick) + 0.12f;
                if (_aStroke < strokeFor) {
                    wantL = Mathf.Max(wantL, 1f);
                    wantR = Mathf.Max(wantR, 1f);
                } else {
                    _aStroke = -1f;
                }
            }
            float forced = ForcedWant(now);
            // While a forced stroke overrides input, the lowest input per wing is tracked; raising
            // either 0.35 above it hands control back.
            if (_fsOver) {
                _fsMinL = Mathf.Min(_fsMinL, wantL);
                _fsMinR = Mathf.Min(_fsMinR, wantR);
                if (wantL > _fsMinL + 0.35f || wantR > _fsMinR + 0.35f) _fsOver = false;
            }
            // A forced value of 0 or more means a stroke runs: it replaces the input while
            // overriding, otherwise the higher of the two wins.
            if (forced >= 0f) {
                if (_fsOver) {
                    wantL = forced;
                    wantR = forced;
                } else {
                    wantL = Mathf.Max(wantL, forced);
                    wantR = Mathf.Max(wantR, forced);
                }
            }
            Wing(ref _xL, ref _xvL, ref _holdL, ref _holdLV, ref _actL, ref _impL, ref _upL, ref _wingSaidL, ref _holdTL, ref _relL, wantL, dt, false);
            Wing(ref _xR, ref _xvR, ref _holdR, ref _holdRV, ref _actR, ref _impR, ref _upR, ref _wingSaidR, ref _holdTR, ref _relR, wantR, dt, true);
            // Tuck needs both wings held and both raised between 0.55 and 0.9; it is off during
            // auto or forced strokes.
            float tuck = Mathf.Min(_holdL, _holdR) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.9f, Mathf.Min(_xL, _xR)));
            if (_aStroke >= 0f || _fsAt >= 0f) tuck = 0f;
            _tuckWant = tuck;
            _foldWantL = _holdL * _xL * (1f - tuck);
            _foldWantR = _holdR * _xR * (1f - tuck);

            Vector2 trick = _input.Trick;
            int ask = 0;
            // Each trick direction fires on its edge past 0.5: right 1, left 2, up 3, down 4, at
            // most one per frame in that order.
            if (trick.x > 0.5f && _trickWas.x <= 0.5f) ask = 1;
            else if (trick.x < -0.5f && _trickWas.x >= -0.5f) ask = 2;
            else if (trick.y > 0.5f && _trickWas.y <= 0.5f) ask = 3;
            else if (trick.y < -0.5f && _trickWas.y >= -0.5f) ask = 4;
            _trickWas = trick;
            // In flight a trick starts a spin or queues the next one, the latest winning; a queued
            // spin starts when the current one ends and is dropped on landing.
            if (ask != 0 && _eFly) {
                if (!_spinOn) StartSpin(ask, now);
                else _spinNext = ask;
            }
            if (_spinOn) StepSpin(now);
            if (!_spinOn && _spinNext != 0) {
                int next = _spinNext;
                _spinNext = 0;
                if (_eFly) StartSpin(next, now);
            }
            if (!_eFly) _spinNext = 0;

            EagleBody eagle = (EagleBody)_body;
            if (_input.GiantGrabPressed) {
                // Grab while holding drops the prey with the current velocity; otherwise a new
                // grab needs none pending and the eagle flying.
                if (_wHeld) {
                    Release(_eVel, true);
                    _dropAt = now;
                } else if (_grabAt < 0f && _eFly) {
                    _grabAt = now;
                    _huntKind = Mark.None;
                    _huntWho = null;
                    Vector3 aim;
                    // The reach grows with speed so a target met during the grab delay still
                    // counts.
                    if (AimAtBest(MegaLine, TalonReach + _eSpeed * (GrabIn + 0.35f), out aim, 0f)) {
                        SteerTo(aim, 25f);
                        _huntKind = _aimKind;
                        _huntWho = _aimWho;
                    }
                    SwingSfx.Scene("whoosh", eagle.Talons, 0.9f, 14f, 22000f);
                    SwingContact.Window grab = Contact(GrabIn, 0.6f * GrabIn, GrabHunt + TalonTail, SwingContact.Strikes.Talons, 30f, 6f, 10f, false, "his talons", GripTalons, false);
                    if (grab != null) {
                        Func<bool> was = grab.alive;
                        // The contact window stays alive only while the grab is pending or
                        // something is held.
                        grab.alive = () => was() && (_grabAt >= 0f || _wHeld);
                    }
                    // If the strike cannot be scheduled the grab is cancelled at once.
                    if (!Strike(GrabIn, () => Take(false))) _grabAt = -9f;
                }
            }
            if (_grabAt >= 0f) {
                float since = now - _grabAt;
                // After GrabIn, a take is tried each frame for GrabHunt seconds; after that, or on
                // landing, the grab counts as a miss.
                if (since > GrabIn && since <= GrabIn + GrabHunt) {
                    Take(false);
                } else if (since > GrabIn + GrabHunt || !_eFly) {
                    _grabAt = -9f;
                    _missAt = now;
                }
            }

            // A swoop arms when the tuck rises past 0.5 and leaves the swoop below 0.3, so one
            // tuck arms only once.
            if (_tuck > 0.5f && !_swoopIn) {
                _swoopIn = true;
                _swoopArmed = true;
            } else if (_tuck < 0.3f) {
                _swoopIn = false;
            }
            if (_swoopArmed) {
                // It disarms on landing, or after the swoop when not pulling out and either level
                // and well above RakeLow or 4 s past its end.
                if (!_eFly || !_swoopIn && !_pullOut && (_ePitch > -5f && _clear > RakeLow + 30f || now - _swoopEnd > 4f)) {
                    _swoopArmed = false;
                }
            }
            // The rake fires when clearance falls below RakeLow + 2 plus the distance flown in a
            // quarter of StrikeIn, and pitch is above -35.
            if (_swoopArmed && _eFly && _clear < RakeLow + 2f + 0.25f * _eSpeed * StrikeIn && _ePitch > -35f) {
                _swoopArmed = false;
                if (!_wHeld && _grabAt < 0f) {
                    _strikeAt = now;
                    _rakeNext = now + StrikeIn;
                    Vector3 aim;
                    if (AimAtBest(35f, 4f + _eSpeed * (StrikeIn + 0.3f), out aim, 0f)) SteerTo(aim, 20f);
                    SwingSfx.Scene("whoosh", eagle.Talons, 1f, PlungeClimb, 22000f);
                    SwingContact.Window rake = Contact(StrikeIn, GrabHunt * StrikeIn, 0.6f + TalonTail, SwingContact.Strikes.Talons, 170f, PlungeClimb, 70f, true, "his talons", null, true);
                    if (rake != null) {
                        Func<bool> was = rake.alive;
                        // The rake window dies once prey is held or a grab starts.
                        rake.alive = () => was() && !_wHeld && _grabAt < 0f;
                    }
                    Strike(StrikeIn, Rake);
                }
            }
            // For 0.6 s after the strike lands, Rake runs again on each frame that has reached
            // _rakeNext.
            if (_strikeAt >= 0f && now - _strikeAt > StrikeIn && now - _strikeAt <= StrikeIn + 0.6f && now >= _rakeNext) {
                Rake();
            }

            float hurtAt = SwingPlayerDamage.HurtAt;
            // Each new hurt time is seen once and answered only if under 0.5 s old; the flinch
            // side alternates and the cry waits RoomHeadroom seconds between calls.
            if (hurtAt > _eHurtSeen) {
                _eHurtSeen = hurtAt;
                if (now - hurtAt < 0.5f) {
                    _reactAt = now;
                    _reactSide = -_reactSide;
                    _reactDue = true;
                    Feather(_body.Middle, 8);
                    if (now - _criedAt > RoomHeadroom) {
                        _criedAt = now;
                        SwingSfx.Animal("eagle_cry", _body.Middle, 1.35f, 30f, 0.75f, 0.3f);
                    }
                }
            }
            // The gauge counts unscaled time only while the HUD is in play.
            if (SwingHud.Play) _gaugeFor += Time.unscaledDeltaTime;
        }

        // ---- a forced wing stroke: down, a short hold, back up --------------------------------------

        private void StartForced(float now, float down, float up, bool over) {
            // A chained stroke starts from where the running one is, so the wing does not jump; an
            // override always starts from 0. Both phases last at least 0.08 s.
            _fsFrom = over ? 0f : Mathf.Clamp01(_fsAt >= 0f ? _fsWas : 0f);
            _fsAt = now;
            _fsDown = Mathf.Max(0.08f, down);
            _fsUp = Mathf.Max(0.08f, up);
            _fsOver = over;
            _fsMinL = _fsMinR = 1f;
        }

        /// <summary>
        /// Returns -1 when no stroke runs; otherwise a sin² ease from _fsFrom up to 1, 0.04 s at
        /// the top, then cos² back to 0. With down 0.2 and from 0, t 0.1 gives 0.5.
        /// </summary>
        private float ForcedWant(float now) {
            if (_fsAt < 0f) return -1f;
            float t = now - _fsAt;
            float want;
            if (t < _fsDown) {
                float s = Mathf.Sin(1.5707964f * t / _fsDown);
                want = _fsFrom + (1f - _fsFrom) * s * s;
            } else if (t < _fsDown + 0.04f) {
                want = 1f;
            } else if (t < _fsDown + 0.04f + _fsUp) {
                float c = Mathf.Cos(1.5707964f * (t - _fsDown - 0.04f) / _fsUp);
                want = c * c;
            } else {
                _fsAt = -9f;
                _fsWas = 0f;
                _fsOver = false;
                return -1f;
            }
            _fsWas = want;
            return want;
        }

        // ---- rolls and loops ----------------------------------------------------------------------

        private void StartSpin(int ask, float now) {
            // Asks 1 and 2 roll about forward and 3 and 4 loop about right; 1 and 3 turn positive.
            // A roll lasts 1.7 and a loop 2 times EagleRk, and the entry speed is kept clamped to
            // 6..30.
            bool roll = ask <= 2;
            _spinAxis = roll ? Vector3.forward : Vector3.right;
            _spinSign = ask == 1 || ask == 3 ? 1f : -1f;
            _spinDur = (roll ? 1.7f : 2f) * EagleRk;
            _spinAt = now;
            _spinOn = true;
            _spinBeat = false;
            _spinV0 = Mathf.Clamp(_eSpeed, 6f, 30f);
            StartForced(now, 0.16f * _spinDur, 0.3f * _spinDur, false);
            SwingSfx.Scene("whoosh", _body.Middle, ApeSpinFor, 20f, 22000f);
            Feather(_body.Middle, 6);
        }

        private void StepSpin(float now) {
            float u = (now - _spinAt) / Mathf.Max(0.1f, _spinDur);
            // Past SpinCatch a second, shorter forced beat catches the air once.
            if (!_spinBeat && u >= SpinCatch) {
                _spinBeat = true;
                StartForced(now, SpinCatch * StrokeDown, GrabHunt * StrokeDown, false);
            }
            if (u >= 1f) _spinOn = false;
        }

        private static float SpinCurve(float u, out float tucked, out float caught) {
            // tucked rises over 0.11..0.3 and falls over 0.64..0.82; caught rises from 0.68 to
            // SpinCatch and falls over 0.83..1.
            tucked = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.11f, 0.3f, u)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.82f, 0.64f, u));
            caught = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.68f, SpinCatch, u)) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 0.83f, u));
            if (u <= 0f) return 0f;
            if (u >= 1f) return 360f;
            // A windup dips to -10 degrees by u = 0.16.
            if (u < 0.16f) {
                float s = Mathf.Sin(1.5707964f * u / 0.16f);
                return -10f * s * s;
            }
            if (u < SpinCatch) {
                float mid = (u - 0.16f) / 0.64f;
                // The main turn climbs 379 degrees from -10 to 369, so the settle, which starts at
                // 369 and eases down to 360, carries on from it.
                return -10f + 379f * Plateau(mid);
            }
            float settle = (u - SpinCatch) / 0.19999999f;
            return 360f + 4.5f * (1f + Mathf.Cos(3.1415927f * settle));
        }

        /// <summary>
        /// Eases in with a cubic-quartic over the first 0.3, runs linearly to GrabHunt and eases
        /// out mirrored; at 0.3 both sides give 0.15 with slope 1. Dividing by GrabHunt makes 1 the
        /// end value.
        /// </summary>
        private static float Plateau(float t) {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float v;
            if (t < 0.3f) {
                float s = t / 0.3f;
                v = 0.3f * (s * s * s - 0.5f * s * s * s * s);
            } else if (t <= GrabHunt) {
                v = 0.15f + (t - 0.3f);
            } else {
                float s = (1f - t) / 0.3f;
                v = GrabHunt - 0.3f * (s * s * s - 0.5f * s * s * s * s);
            }
            return v / GrabHunt;
        }

        private Quaternion SpinTurn(float now, out float tucked, out float caught, out float phi, out Vector3 axis) {
            axis = _spinAxis;
            tucked = 0f;
            caught = 0f;
            phi = 0f;
            // With no spin it returns identity and zero angle.
            if (!_spinOn) return Quaternion.identity;
            phi = SpinCurve((now - _spinAt) / Mathf.Max(0.1f, _spinDur), out tucked, out caught) * _spinSign;
            return Quaternion.AngleAxis(phi, _spinAxis);
        }

        private Vector3 SpinPath(float dt) {
            if (!_spinOn) {
                // With no spin the leftover roll drift decays by e^(-3·dt) each step.
                _rollV *= Mathf.Exp(-3f * dt);
                return _rollV;
            }
            float tucked, caught;
            float phi = SpinCurve((Time.time - _spinAt) / Mathf.Max(0.1f, _spinDur), out tucked, out caught) * _spinSign * Mathf.Deg2Rad;
            Quaternion look = Quaternion.Euler(-_ePitch, _eYaw, 0f);
            Vector3 fwd = look * Vector3.forward;
            Vector3 up = look * Vector3.up;
            Vector3 side = look * Vector3.right;
            if (_spinAxis.x > 0.5f) {
                // A loop moves the eagle round a circle of radius 0.55 times the entry speed in
                // its forward-up plane.
                return _rollV + 0.55f * _spinV0 * (fwd * (Mathf.Cos(phi) - 1f) - up * Mathf.Sin(phi));
            }
            Vector3 upNow = up * Mathf.Cos(phi) - side * Mathf.Sin(phi);
            // A roll adds drift as the up vector turns to the side, scaled by 3.4335.
            _rollV += 3.4335f * (upNow - up) * dt;
            return _rollV;
        }

        // ---- talon timings --------------------------------------------------------------------------

        private float GrabIn {
            // With EagleRk 1 and EagleWindK 1 this is 0.35 s; StrikeIn has the same timing.
            get { return 0.35f * Mathf.Sqrt(EagleRk) * Mathf.Clamp(EagleWindK, 0.3f, 3f); }
        }

        private float StrikeIn {
            get { return 0.35f * Mathf.Sqrt(EagleRk) * Mathf.Clamp(EagleWindK, 0.3f, 3f); }
        }

        private float TalonsBack {
            get { return 0.3f * Mathf.Clamp(EagleRecoverK, 0.3f, 3f); }
        }

        private static float TalonReach {
            // Talon reach grows with the eagle's scale.
            get { return PlungePullG + AimHold * EagleScale; }
        }
    }
}
