/*
 * Wall contact for the giant player body: clawing onto a near-vertical face and hanging there,
 * sliding down it, pouncing off it, the wolf's brief strike-and-kick touches, the ape's hang, and
 * the gate that decides when a buffered cat move may start. ClawOn and WolfRicochet fill the
 * shared cling state (_cling, _clingP, _clingN, _clingAt, _slideV) and call ImpactOn to size the
 * crouch, absorb time and standoff. Cling or WolfTouch then rewrite _rb.linearVelocity every step
 * until contact is lost or the body lets go. Slide turns a long hang into gathering downward
 * speed. WallGives breaks glass and breakables at a landing point and raises dust and impact
 * effects.
 */
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingApexGiant : MonoBehaviour {
        /// <summary>
        /// Sizes the landing from the speed into the face. With height 4, crouchK 0.35 and into 6,
        /// the crouch is 0.35*4*clamp(0.5) = 0.7 m and the raw absorb time is 2*0.7/6 ≈ 0.23 s
        /// before the JumpCoilRun..AimHold clamp. _clingAlong is the speed along the horizontal
        /// tangent up×n, and _clingHold is the body's current standoff from the hit point, clamped.
        /// </summary>
        void ImpactOn(Vector3 at, Vector3 n, Vector3 vIn, float into, float crouchK) {
            float a = _body != null ? Mathf.Max(0.5f, _body.Height) : 4f;
            _clingVin = into;
            _clingAlong = Vector3.Dot(vIn, Vector3.Cross(Vector3.up, n));
            _crouchD = crouchK * a * Mathf.Clamp(into / 12f, 0.35f, 1f);
            _absorbT = Mathf.Clamp(2f * _crouchD / Mathf.Max(3f, into), JumpCoilRun, AimHold);
            _clingHold = Mathf.Clamp(Vector3.Dot(_rb.position - at, n), SwallowFor, _body != null ? 0.6f * _body.Length : 6f);
        }
        /// <summary>
        /// Clings and hangs on the face. The velocity is read before anything overwrites it,
        /// because both ImpactOn and the along-face speed kept below depend on it.
        /// </summary>
        void ClawOn(Vector3 at, Vector3 n, float into) {
            var v = _rb.linearVelocity;
            _cling = true;
            _clingP = at;
            _clingN = n;
            _clingAt = Time.time;
            _faceSince = Time.time;
            _slideV = 0f;
            _slid = 0f;
            _leapLastP = at;
            _leapLastN = n;
            _facePush = 0f;
            _facePushV = 0f;
            ImpactOn(at, n, v, into, 0.35f);
            var vAlong = Vector3.ProjectOnPlane(v, n);
            // Any downward speed is dropped, and only 30% of any upward speed is kept.
            vAlong.y = Mathf.Max(vAlong.y, 0f) * 0.3f;
            // When n is horizontal, this removes the sideways run along the face that ImpactOn
            // measured, so the body stops on the face instead of skating across it.
            vAlong -= Vector3.Cross(Vector3.up, n) * _clingAlong;
            _rb.linearVelocity = vAlong;
            WallGives(at, n, LeaperKg, Mathf.Clamp01(AimHold + into / 25f));
            SwingSfx.Scene(_form.name == "CAT" ? "big_cat_land" : "land_heavy", at, _form.name == "CAT" ? 1.4f : 1f, 30f, 22000f);
            SwingSfx.Scene("dog_claws", at, BwFat, 18f, 22000f);
            WallLanded(true);
            if (_body is CatBody clingCat) {
                clingCat.Growl();
                clingCat.Give(Mathf.Min(into, 12f));
                _wpAt = -9f;
                // The cat's flight pose lasts a little longer than the absorb crouch: 0.6 of it
                // plus 0.05 s.
                clingCat.Flight(1f, false, 0.6f * _absorbT + 0.05f);
            }
            Shake(0.35f + Mathf.Clamp01(into / 30f) * AimHold);
            Say($"clawed on at {into:0.0} m/s into the face ({_clingAlong:0.0} along): its crouch {_crouchD:0.00} m in {_absorbT:0.00} s, held {HangFor:0.00} s");
        }
        /// <summary>
        /// Runs each step while clinging. The ray starts 1 m up and 0.5 m out along the stored
        /// normal and looks back into the face. The cling ends if the face is gone, or if it tilts
        /// so that |normal.y| &gt; 0.42, which is about 25° off vertical.
        /// </summary>
        void Cling(float dt) {
            if (!Physics.Raycast(_rb.position + Vector3.up * 1f + _clingN * 0.5f, -_clingN, out var h, _clingHold + 1.7f, EnvMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(h.normal.y) > 0.42f) {
                _cling = false;
                return;
            }
            // Ground contact counts only after a 0.2 s grace period, so a cling begun just above
            // the floor is not dropped on its first frames.
            if (_motor.Grounded && Time.time - _clingAt > 0.2f) {
                _cling = false;
                return;
            }
            _clingP = h.point;
            // The normal is flattened so that the pull toward the face stays horizontal on
            // slightly sloped walls.
            _clingN = new Vector3(h.normal.x, 0f, h.normal.z).normalized;
            Slide(dt, _clingP, _clingN);
            // Subtracting the 0.5 m origin offset gives the horizontal gap from the body to the
            // face. That gap is compared with the standoff chosen at impact.
            var gap = h.distance - 0.5f;
            // k is a frame-rate-independent blend factor at a rate of 12 per second.
            var k = 1f - Mathf.Exp(-dt * 12f);
            var vv = _rb.linearVelocity;
            // During the absorb window, the vertical speed eases toward zero. After it, only the
            // slide speed moves the body down.
            var fall = Time.time - _clingAt < _absorbT ? Mathf.Lerp(vv.y, 0f, k) : 0f;
            // Horizontal speed is replaced by a spring toward the standoff. With a gap of 2 and a
            // hold of 1.5, the body moves 4 m/s toward the face. Any along-face motion is
            // therefore zeroed.
            _rb.linearVelocity = new Vector3(0f, fall - _slideV, 0f) - _clingN * ((gap - _clingHold) * 8f);
        }
        void Slide(float dt, Vector3 at, Vector3 n) {
            // The hang timer starts after the absorb window while clinging, and from _faceSince
            // otherwise. A negative start, such as the -1 set by WolfLetGo, disables sliding.
            var since = _cling ? _clingAt + _absorbT : _faceSince;
            if (since < 0 || Time.time - since < Mathf.Max(0.3f, _cling ? HangFor : CatClingFor)) return;
            // When the climbing motor has sped past 0.5 m/s and finds ground within 0.75 m below,
            // the slide resets and the hang timer restarts.
            if (_slideV > 0.5f && _motor.Climbing && _rb != null && Physics.Raycast(_rb.position + Vector3.up * AimHold, Vector3.down, 0.75f, EnvMask, QueryTriggerInteraction.Ignore)) {
                Say($"cat's slide ends at the face's foot ({_slideV:0.0} m/s): its claws take the face again"); _slideV = 0f; _slid = 0f; _faceSince = Time.time;
                return;
            }
            // The slide accelerates at 4 m/s² below BwFat and at 9 m/s² above it, and it is capped
            // at 14*LeaperK.
            _slideV = Mathf.Min(14f * LeaperK, _slideV + dt * (_slideV < BwFat ? 4f : 9f));
            // Only the climbing motor needs its fall speed forced here. Cling already builds
            // -_slideV into its velocity.
            if (_motor.Climbing) {
                var v = _rb.linearVelocity;
                v.y = Mathf.Min(v.y, -_slideV);
                _rb.linearVelocity = v;
            }
            _slid += _slideV * dt;
            // After every BwFat*LeaperK of distance slid, the face breaks again at low strength, a
            // little above the contact point.
            if (_slid > BwFat * LeaperK) {
                _slid = 0f;
                WallGives(at + Vector3.up * 0.5f, n, CatKg * 0.3f, 0.35f);
            }
            // _scraping also stops WolfTouch from replaying its one-shot claw sound.
            if (!_scraping) _scraping = true;
            SwingSfx.LoopAt("car_scrape", Mathf.Clamp01(AimHold + _slideV / 14f), at, 20f, 0.55f, 0.2f);
        }
        /// <summary>
        /// Returns the nearest living, uncarried civilian or opponent within reach and inside a
        /// horizontal cone. Targets more than maxUp above the start point are excluded. Opponents
        /// have to beat the closest civilian because both loops share best. A target straight above
        /// or below has a zero flat direction, so it passes only when cosHalf ≤ 0.
        /// </summary>
        bool PreyAhead(Vector3 from, Vector3 dir, float reach, float cosHalf, float maxUp, out Vector3 at) {
            at = Vector3.zero; var best = reach; var found = false;
            // A vertical direction falls back to world forward.
            dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null) for (var i = 0; i < civs.Count; i++) {
                var civ = civs[i];
                if (civ == null || civ.root == null || !civ.root.gameObject.activeInHierarchy || civ.isDead || civ.carried) continue;
                var p = civ.pos / U;
                var t = p - from;
                if (t.y > maxUp) continue;
                var flat = new Vector3(t.x, 0f, t.z);
                if (Vector3.Dot(flat.normalized, dir) < cosHalf) continue;
                if (t.magnitude >= best) continue;
                best = t.magnitude; at = p; found = true;
            }
            // The director is looked up lazily and cached. While none exists, the lookup repeats
            // on every call.
            if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
            var opps = _dir != null ? _dir.Opponents : null;
            if (opps != null) for (var i = 0; i < opps.Count; i++) {
                var o = opps[i];
                if (SwingOpponentDirector.Off(o) || o.Dead || o.carried) continue;
                var p = o.N[0].pos / U;
                var t = p - from;
                if (t.y > maxUp) continue;
                var flat = new Vector3(t.x, 0f, t.z);
                if (Vector3.Dot(flat.normalized, dir) < cosHalf) continue;
                if (t.magnitude >= best) continue;
                best = t.magnitude; at = p; found = true;
            }
            return found;
        }
        void Pounce(Vector3 p, Vector3 n) {
            // A normal with no horizontal part cancels the pounce, so no cooldown is set.
            n.y = 0f; if (n.sqrMagnitude < 1e-4f) return; n.Normalize();
            // _rtReady is the cooldown that CatCanStart checks before allowing another pounce.
            var now = Time.time; _rtReady = now + 1.4f;
            var from = _rb.position + n * 0.35f;
            // The prey search uses a cone with a half-angle of about 78° (cos 0.2) and looks at
            // most 2 m above the launch point.
            var prey = PreyAhead(from, n, MegaLine * LeaperK, 0.2f, 2f, out var at);
            var g = Mathf.Max(5f, _motor.gravity);
            Vector3 velocity;
            if (prey) {
                var d = at - _rb.position; var dy = d.y; d.y = 0f;
                var tt = Mathf.Clamp(d.magnitude / (PlungeClimb * LeaperK), SwallowFor, 1.4f);
                // This is a ballistic aim that lands at the prey after tt seconds. For a flat
                // distance of 10, dy of -3, g of 20 and tt of 1, the launch is 10 out and
                // (-3+10)/1 = 7 up.
                velocity = d / tt + Vector3.up * ((dy + .5f * g * tt * tt) / tt);
            } else velocity = n * (14f * LeaperK) + Vector3.up * (0.25f * g);
            LeapLaunch(velocity, n, from, 0f);
            _leapPounce = true;
            _pouncing = true;
            _pounceAt = now;
            if (_body is CatBody cat) {
                cat.Flight(velocity.y, true, 0.12f * cat.MoveK);
                _wpPounce = true;
            } else _body?.Act(2);
            Say(prey ? "a pounce off the face onto one below" : "a pounce off the face");
        }
        /// <summary>
        /// True when no leaper setting exists, when chain ≤ 0 (unlimited touches), or while
        /// _wrTouches is below chain.
        /// </summary>
        bool WolfCanCling { get { var wl = LeaperNow; return wl == null || wl.chain <= 0 || _wrTouches < wl.chain; } }
        /// <summary>
        /// A timing scale relative to scale 6, which gives 1 when the clamped scale is 6.
        /// </summary>
        float WolfK { get => SwingHeave.MoveTime(Mathf.Clamp(WolfScale, RoomHeadroom, 12f)) / SwingHeave.MoveTime(6f); }
        /// <summary>
        /// Detects a steep face ahead of a wolf moving at ≥3 m/s horizontally. It is skipped for
        /// 0.35 s after a let-go. The sphere cast covers this step's travel plus a margin. A second
        /// ray, raised by SpinCatch times body height, must also hit a steep face within the
        /// clearance, so low obstacles are ignored.
        /// </summary>
        void WolfStrike(float dt) {
            if (Time.time - _wallLetGoAt < .35f || _rb == null) return;
            var v = _rb.linearVelocity;
            var flat = new Vector3(v.x, 0f, v.z);
            var spd = flat.magnitude;
            if (spd < 3f) return;
            var origin = _rb.position + Vector3.up * 1f;
            if (!Physics.SphereCast(origin, SwallowFor, flat / spd, out var h, spd * dt + GrabHunt + SwallowFor * CatLen, EnvMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(h.normal.y) > 0.42f) return;
            var n = h.normal; n.y = 0f; n.Normalize();
            var into = -Vector3.Dot(flat, n);
            if (into < 3f) return;
            var clearance = h.distance + RoomHeadroom;
            if (!Physics.Raycast(origin + Vector3.up * (SpinCatch * _body.Height), flat / spd, out var lo, clearance, EnvMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(lo.normal.y) > 0.42f) return;
            // Once the touch count reaches the chain limit, the wolf glances off instead of
            // clinging.
            if (WolfCanCling) WolfRicochet(h.point, n, into);
            else WolfGlances(n, into);
        }
        void WolfRicochet(Vector3 at, Vector3 n, float into) {
            var v = _rb.linearVelocity;
            _cling = true;
            _wrOn = true;
            _clingP = at;
            _clingN = n;
            _clingAt = Time.time;
            _faceSince = Time.time;
            _slideV = 0;
            _slid = 0;
            _leapLastP = at;
            _leapLastN = n;
            _wrVin = v;
            _wrTouches++;
            ImpactOn(at, n, v, into, ShrinkFor);
            // This overrides ImpactOn's absorb time with a fixed short touch scaled by WolfK.
            _absorbT = 0.12f * WolfK;
            // Remembers which way the wolf was running along the face, with a default of +1 below
            // 0.5 m/s. WolfKick uses it to choose the yaw direction.
            _wrSide = Mathf.Abs(_clingAlong) > 0.5f ? Mathf.Sign(_clingAlong) : 1f;
            _rb.linearVelocity = Vector3.ProjectOnPlane(v, n) * Oswald;
            WallGives(at, n, LeaperKg, Mathf.Clamp01(0.3f + into / 30f));
            SwingSfx.Scene("dog_claws", at, ApeFlipFor, 20f, 22000f);
            SwingSfx.Scene("land_heavy", at, SpinCatch, 22f, 22000f);
            WallLanded(true);
            Shake(.25f + Mathf.Clamp01(into / 30f) * .3f);
            Say($"the wolf strikes the face at {into:0.0} m/s ({v.magnitude:0.0} in all): its touch, {_absorbT:0.00} s down, kick by {.25f * WolfK:0.00} s");
        }
        /// <summary>
        /// A wolf touch has two phases. Until kick = 0.25*WolfK, the along-face speed decays, the
        /// fall eases to no faster than 1 m/s, and a 0.3 push holds the wolf on the face. After
        /// that it slides down, accelerating at 14 m/s² up to 10 m/s. Past kick + 0.35*WolfK, it
        /// lets go.
        /// </summary>
        void WolfTouch(float dt) {
            if (_motor.Grounded && Time.time - _clingAt > .1f) {
                _cling = false;
                _wrOn = false;
                return;
            }
            var t = Time.time - _clingAt;
            var kick = .25f * WolfK;
            var v = _rb.linearVelocity;
            var along = Vector3.ProjectOnPlane(v, _clingN); along.y = 0f;
            along *= Mathf.Exp(-dt * 6f);
            if (t <= kick) {
                v = along + Vector3.up * Mathf.Lerp(v.y, Mathf.Max(v.y, -1f), 1f - Mathf.Exp(-dt * 10f)) - _clingN * 0.3f;
            }
            else {
                _slideV = Mathf.Min(10f, _slideV + dt * 14f);
                v = along * 0.5f + Vector3.down * _slideV - _clingN * .2f;
                if (!_scraping) {
                    _scraping = true;
                    SwingSfx.Scene("dog_claws", _clingP, ApeSpinFor, PlungeClimb, 22000f);
                }
                SwingSfx.LoopAt("car_scrape", Mathf.Clamp01(0.3f + _slideV / 12f), _clingP, 18f, GrabHunt, 0.2f);
                if (t > kick + .35f * WolfK) {
                    WolfLetGo();
                    return;
                }
            }
            _rb.linearVelocity = v;
        }
        /// <summary>
        /// Kick speed is at least 0.6 of the incoming speed, or half the into-face speed plus 6k,
        /// within 9k..max(0.65v, 9k). With k of 1, v of 20 and an into-face speed of 10, want is
        /// 11, and the result is clamp(12, 9, 13) = 12.
        /// </summary>
        void WolfKick() {
            var v = _wrVin.magnitude;
            var k = LeaperK;
            var home = Mathf.Max(0f, -Vector3.Dot(_wrVin, _clingN));
            var want = 0.5f * home + 6f * k;
            var speed = Mathf.Clamp(Mathf.Max(0.6f * v, want), 9f * k, Mathf.Max(0.65f * v, 9f * k));
            var t = Time.time - _clingAt;
            // A near-zero yaw offset steps 20° against _wrSide. Otherwise it grows by 20° in its
            // own direction.
            _wrYawOff += 20f * (Mathf.Abs(_wrYawOff) < 1f ? (_wrSide >= 0f ? -1f : 1f) : Mathf.Sign(_wrYawOff));
            var p = _clingP;
            var n = _clingN;
            // _wrOn is cleared before WallLeap runs.
            _wrOn = false;
            WallLeap(p, n, false, false, speed * Oswald);
            _wrYawOff *= SpinCatch;
            Say($"the wolf kicks off at {_rb.linearVelocity.magnitude:0.0} m/s ({v:0.0} in): {t:0.00} s on the face, {_wrYawOff:0} deg it can't right");
        }
        /// <summary>
        /// Cancels any speed into the face and leaves RoomHeadroom of outward speed, then drops any
        /// upward speed. Setting _wallLetGoAt stops WolfStrike from firing again for 0.35 s.
        /// </summary>
        void WolfGlances(Vector3 n, float into) {
            var v = _rb.linearVelocity;
            var speedIn = -Vector3.Dot(v, n);
            if (speedIn > 0) v += n * (speedIn + RoomHeadroom);
            v.y = Mathf.Min(v.y, 0f);
            _rb.linearVelocity = v;
            _wallLetGoAt = Time.time;
            SwingSfx.Scene("dog_claws", _rb.position + Vector3.up, 1f, PlungeClimb, 22000f);
            Shake(.25f + Mathf.Clamp01(into / 30f) * .3f);
            Say("the wolf's third face: a scrape, and it falls");
        }
        void WolfLetGo() {
            _cling = false;
            _wrOn = false;
            _faceSince = -1f;
            _wallLetGoAt = Time.time;
            // Setting 99 touches makes WolfCanCling false for any chain limit up to 99, so later
            // strikes glance off.
            _wrTouches = 99;
            // Pushes the body out along the normal at PlungePullG and down at no less than 2 m/s.
            _rb.linearVelocity = _clingN * PlungePullG + Vector3.down * Mathf.Max(2f, _slideV);
            _slideV = 0f;
            SwingSfx.Scene("dog_claws", _clingP, 0.9f, PlungeClimb, 22000f);
        }
        /// <summary>Both faces share this one stamp, as the shared _wallSince does.</summary>
        void WallLanded(bool face) { _wallLandedAt = Time.time; _wallLandedFace = face; }
        /// <summary>
        /// The default hang point sits just off the face and 0.3 gs up. A downward probe starting
        /// 0.3 m behind the face surface looks for an upward-facing top above the hit point and, if
        /// it finds one, moves the hang point to that ledge height.
        /// </summary>
        void ApeGrabFace(Vector3 at, Vector3 n, float into) {
            var gs = ApeS;
            var hang = at + n * 0.05f + Vector3.up * (0.3f * gs);
            if (Physics.Raycast(at - n * 0.3f + Vector3.up * (0.6f * gs), Vector3.down, out var ft, 0.6f * gs, EnvMask, QueryTriggerInteraction.Ignore) && ft.normal.y > 0.6f && ft.point.y > at.y) {
                hang = new Vector3(at.x, ft.point.y, at.z) + n * 0.05f;
            }
            _apeHangAt = hang;
            // The rope length is at least 0.35 gs.
            _apeRope = Mathf.Max(0.35f * gs, Vector3.Distance(_rb.position, _apeHangAt));
            _apeHanging = true;
            _apeHangSince = Time.time;
            _apeLastWallN = n;
            _apeLastWallP = at;
            Ape?.Hang(_apeHangAt, n);
            var v = _rb.linearVelocity;
            var push = -Vector3.Dot(v, n);
            // Speed into the face is removed and turned partly into downward speed, at AimHold per
            // unit.
            if (push > 0) v += n * push + Vector3.down * (AimHold * push);
            _rb.linearVelocity = v;
            Planted(hang, n);
            WallGives(at, n, ApeKg, Mathf.Clamp01(.5f + into / 25f));
            Shake(AimHold + Mathf.Clamp01(into / 30f) * .5f);
            _wpCam = false;
            WallLanded(true);
            Say("the ape takes the face across");
        }
        /// <summary>
        /// Returns false when not hanging. Otherwise it returns whatever WallLeap reports.
        /// </summary>
        bool WallLeapFromHang() {
            if (!_apeHanging) return false;
            return WallLeap(_apeHangAt, _apeLastWallN, false, true, -1f);
        }
        /// <summary>
        /// The breaking strength runs from 1.6 to 3 as k goes from 0 to 1 and is multiplied by
        /// LeaperK, which is floored at 1. The breakers probe BwFat out from the face, facing into
        /// it. The concrete sound plays only when k exceeds 0.5.
        /// </summary>
        void WallGives(Vector3 at, Vector3 n, float kg, float k) {
            var face = YawOf(-n);
            var hp = Mathf.Lerp(1.6f, 3f, k) * Mathf.Max(1f, LeaperK);
            SwingWindowBreak.BreakInFront(at + n * BwFat, face, hp, (LayerMask)EnvMask);
            SwingApartmentGlass.BreakInFront(at + n * BwFat, face, hp, RoomHeadroom);
            SwingBreakable.BreakInFront(at + n * BwFat, face, hp, RoomHeadroom);
            SwingElephantFx.Dust(at, n, Mathf.Lerp(120f, 320f, k), .1f, false);
            SwingBodyImpacts.Landing(at, kg * 0.05f, Mathf.Lerp(2f, 6f, k), false);
            if (k > 0.5f) {
                SwingSfx.Scene("impact_concrete", at, SpinCatch + .6f * k, 22f, 22000f);
            }
        }
        bool CatOwnJump {
            get => CatUp && _phase == Phase.Giant && _motor != null && _motor.Grounded
                && !_motor.Climbing && !_cling && !_leaping && !Wet;
        }
        /// <summary>
        /// Returns early when no cat move, buffer, turn, stalk, held trigger or seen body is
        /// pending, so idle frames do not reset the body.
        /// </summary>
        void CatReset() {
            if (_cmv == CatMv.None && _cBuf == CatMv.None && !_turning && !_stalkOn && _ltDownReal < 0 && _catSeen == null) return;
            _cmv = CatMv.None; _cBuf = CatMv.None; _turning = false; _cLaunched = false; _combo = -1; _rootV = Vector3.zero;
            _ltDownReal = -1f;
            _roarWindK = 0;
            if (_body is CatBody c) {
                c.Face(float.NaN); c.Turn(0, 0); c.RoarWind(0);
                if (_stalkOn) c.StalkLow(false);
                c.Spring();
            }
            _stalkOn = false; _catSeen = null;
        }
        /// <summary>
        /// A sin² speed pulse between a and b. It peaks at 2*dist/(b-a) at the midpoint and
        /// integrates to exactly dist over the window. It is 0 outside the window or when b ≤ a.
        /// </summary>
        static float Bell(float t, float a, float b, float dist) {
            if (t <= a || t >= b || b <= a) return 0; var u = (t - a) / (b - a); var s = Mathf.Sin(Mathf.PI * u);
            return dist / (b - a) * 2f * s * s;
        }
        /// <summary>
        /// Handles cat moves each frame. Presses are ignored while climbing or clinging. A buffered
        /// move expires 0.36*tk after it was pressed, or starts as soon as CatCanStart allows it.
        /// CatTick runs last, so a move started this frame is ticked in the same frame.
        /// </summary>
        void CatMovesNow(float now) {
            if (!(_body is CatBody cat) || _motor == null) return;
            var tk = cat.MoveK;
            var busy = _motor.Climbing || _cling;
            // When the body changes, the current hurt time is recorded as a baseline.
            if (_catSeen != _body) { _catSeen = _body; _catHurtSeen = SwingPlayerDamage.HurtAt; }
            if (_input.GiantSwipePressed && !busy) CatWant(CatMv.Swipe, now, tk, cat);
            if (_input.GiantBitePressed && !busy) CatWant(CatMv.Bite, now, tk, cat);
            if (_input.GiantPouncePressed && !busy) CatWant(CatMv.Pounce, now, tk, cat);
            if (_input.GiantJumpPressed && !busy && _motor.Grounded) CatWant(CatMv.Jump, now, tk, cat);
            CatLt(now, tk, cat);
            if (_cBuf != CatMv.None) {
                if (now - _cBufAt > 0.36f * tk) _cBuf = CatMv.None;
                else if (CatCanStart(_cBuf, now, tk)) {
                    var m = _cBuf; _cBuf = CatMv.None; CatStart(m, now, tk, cat);
                }
            }
            CatTick(now, tk, cat);
        }
        /// <summary>
        /// A move starts at once when allowed. Otherwise it replaces whatever was buffered.
        /// </summary>
        void CatWant(CatMv m, float now, float tk, CatBody cb) {
            if (CatCanStart(m, now, tk)) { _cBuf = CatMv.None; CatStart(m, now, tk, cb); } else { _cBuf = m; _cBufAt = now; }
        }
        /// <summary>
        /// Pounce and Jump need firm ground, and Pounce and Roar wait out their cooldowns. During a
        /// launched pounce or jump, a swipe is allowed once SwipeHold*tk has passed since the last
        /// air swipe. Otherwise each current move sets how long it blocks the next one, and a
        /// running Pounce or Jump blocks all of them.
        /// </summary>
        bool CatCanStart(CatMv m, float now, float tk) {
            if (SwingPlayerDamage.Dead) return false;
            var grounded = _motor.Grounded && !_motor.Climbing && !_cling;
            if ((m == CatMv.Pounce || m == CatMv.Jump) && !grounded) return false;
            if (m == CatMv.Pounce && now < _rtReady) return false;
            if (m == CatMv.Roar && now < _ltReady) return false;
            if (m == CatMv.Swipe && (_cmv == CatMv.Pounce || _cmv == CatMv.Jump) && _cLaunched)
                return now - _airSwipeAt >= SwingBigCatRig.SwipeHold * tk;
            var e = now - _cmvAt;
            switch (_cmv) {
                case CatMv.None: return true;
                case CatMv.Swipe:
                    if (m == CatMv.Bite) {
                        return e >= (SwingBigCatRig.SwipeHit + JumpCoilRun) * tk;
                    }
                    if (m == CatMv.Swipe) {
                        return e >= SwingBigCatRig.SwipeHold * tk;
                    }
                    return e >= SwingBigCatRig.SwipeHit * tk;
                case CatMv.Pin: return e >= SwingBigCatRig.PinHold * tk;
                case CatMv.Bite:
                    if (m == CatMv.Jump || m == CatMv.Pounce) {
                        return e >= (SwingBigCatRig.BiteHit + .1f) * tk;
                    }
                    return e >= (_cmvHeld ? SwingBigCatRig.BiteShake : SwingBigCatRig.BiteHit + .2f) * tk;
                case CatMv.Pounce:
                case CatMv.Jump: return false; case CatMv.Land: return e >= 0.12f * tk;
                // The pivot wait scales with the pivot's own duration, not with tk.
                case CatMv.Pivot: return e >= 0.6f * _pvFor;
                case CatMv.Roar: return e >= 0.32f * tk;
                default: return false;
            }
        }
    }
}
