#define UNITY_STANDALONE   // the port builds as a standalone player, so the guard below holds
#if UNITY_EDITOR || UNITY_STANDALONE || UNITY_ANDROID || UNITY_IOS
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant
    {
        private void ApeFistPlan()
        {
            SwingPrimate pr = Ape.Primate;
            float s = ApeS;
            int kind = _apeKind;
            if (kind < 0) return;
            bool both = kind == 2;
            bool hook = kind == 1;
            int side = _apeKindSide;
            float sign = side == 0 ? -1f : 1f;
            float tW = _apeTw, tS = _apeTs, tF = _apeTf, tR = _apeTr;
            float T = _apeT, strike = tW + tS;
            Vector3 up = Vector3.up;
            Vector3 fwd = _body.Forward;
            Vector3 right = Vector3.Cross(up, fwd).normalized;
            Vector3 root = _rig.transform.position;
            float arm = pr.ArmBones, palm = pr.PalmLen;

            if (_apeHanging)
            {
                ApeArmPath hang = _apeArm[side];
                if (!hang.on) return;
                Vector3 shoulder = pr.ShoulderPos(side);
                Vector3 mid = _body.Middle;
                Vector3 cocked = hook ? right * (sign * 0.24f * s) - fwd * (0.02f * s)
                                      : up * (0.07f * s) + fwd * (0.05f * s) + right * (sign * 0.05f * s);
                Vector3 hit = ApeWithin(shoulder, hook ? mid + fwd * (0.42f * s)
                                                       : mid + fwd * (0.5f * s) + right * (sign * 0.03f * s), 0.985f) - shoulder;
                Vector3 dir = (hit - cocked).normalized;
                Vector3 vel = dir * (1.6f * (hit - cocked).magnitude / tS);
                Vector3 past = ApeWithin(shoulder, shoulder + hit
                                         + (hook ? -right * (sign * 0.16f * s) : dir * (0.05f * s)), 0.985f) - shoulder;
                hang.Move(1, cocked);
                hang.Move(2, hit, vel, Vector3.ClampMagnitude(vel, 2.6f * (past - hit).magnitude / tF));
                hang.Move(3, past);
                hang.Move(4, -up * (0.2f * s) + fwd * (0.12f * s));
                return;
            }

            SwingPrimate.BlowPose pose = _abPose;
            ApePoseClear(pose);
            Vector3 shL = pr.BlowShoulder(0, pose);
            Vector3 shR = pr.BlowShoulder(1, pose);
            Vector3 shMid = 0.5f * (shL + shR);
            Vector3 sh = both ? shMid : side == 0 ? shL : shR;
            if (!_apeHitHas || T < tW + 0.6f * tS)
            {
                Vector3 guess = both ? new Vector3(shMid.x, root.y + 0.03f * s, shMid.z) + fwd * (0.42f * s)
                              : hook ? shMid + fwd * (0.4f * s) - up * (0.12f * s)
                              : sh + fwd * (0.36f * s) - up * (0.02f * s) - right * (sign * 0.05f * s);
                Vector3 mark;
                bool aimed = StrikeTarget(out mark);
                if (!aimed) mark = guess;
                else if (_stkKind == Mark.Car)
                {
                    if (both) mark.y += ApeCarTop;
                    else mark = ApeCarFlank(_stkWho as SwingTraffic.Car, sh, mark);
                }
                _apeHitAt = ApeMarkClear(sh, mark);
                _apeHitHas = true;
                _apeAimed = aimed;
            }
            Vector3 target = _apeHitAt;
            bool car = _apeAimed && _stkKind == Mark.Car;
            float drop = Mathf.Clamp01((sh.y - target.y) / arm);
            float reach = 0.985f * arm + 0.5f * palm;
            int commitSide = both ? -1 : side;
            if (!_apeCSet || T < tW)
            {
                float shortest;
                float c = ApeCommit(kind, commitSide, sign, target, reach, drop,
                                    Mathf.Clamp01(0.4f * ApeCommitK), out shortest);
                _apeC = _apeCSet ? Mathf.MoveTowards(_apeC, c, 4f * Time.deltaTime) : c;
                _apeCSet = true;
                if (T < AimHold * tW || _apeGlideD <= 0f) _apeShort = shortest;
                if (T < AimHold * tW)
                {
                    _apeGlideD = _apeAimed && shortest > 0.05f ? Mathf.Min(shortest + 0.3f, ApeGlideLeft()) : 0f;
                    Vector3 flat = FlatV(target - shMid);
                    _apeGlideDir = flat.sqrMagnitude > 0.0001f ? flat.normalized : fwd;
                }
            }
            float yaw = 0f;
            Vector3 toMark = FlatV(target - shMid);
            if (toMark.sqrMagnitude > 0.25f)
                yaw = 0.6f * Mathf.Clamp(Vector3.SignedAngle(fwd, toMark, up), -24f, 24f);
            if (T < strike + tF)
            {
                bool late = T >= tW - 0.3f * tS;
                bool struck = T >= tW;
                ApeWindPose(kind, sign, pose);
                pose.yaw += 0.4f * yaw;
                ApeBlowTo(pose, !late, !struck);
                ApeStrikePose(kind, sign, _apeC, drop, pose);
                pose.yaw += yaw;
                ApeBlowTo(pose, late, struck);
                _abW = struck ? 4.4f / tS : 3.6f / tW;
                _abZeta = struck ? 0.72f : 0.9f;
            }
            else
            {
                _abW = 3.4f / tR;
                _abZeta = 0.8f;
            }

            for (int hand = 0; hand < 2; hand++)
            {
                if (!both && hand != side) continue;
                ApeArmPath path = _apeArm[hand];
                if (!path.on || path.n < 7) continue;
                float hs = hand == 0 ? -1f : 1f;
                ApeStrikePose(kind, sign, _apeC, drop, pose);
                pose.yaw += yaw;
                Vector3 shoulder = pr.BlowShoulder(hand, pose);
                Vector3 armBase = ApeArmBase(hand);
                Vector3 goal = both ? target + right * (hs * 0.055f * s) : target;
                Vector3 cock = both ? up * (0.34f * s) - fwd * (0.03f * s) - right * (hs * 0.02f * s)
                             : hook ? right * (sign * 0.24f * s) - fwd * (0.02f * s) - up * (0.14f * s)
                             : up * (0.09f * s) + fwd * (0.09f * s) + right * (sign * 0.07f * s);
                Vector3 cockAt = armBase + cock;
                Vector3 aim = goal - shoulder;
                float aimLen = aim.magnitude;
                aim = aimLen > 0.001f ? aim / aimLen : fwd;
                Vector3 fist = shoulder + aim * Mathf.Min(Mathf.Max(0.2f * arm, aimLen - 0.5f * palm), 0.985f * arm);
                Vector3 drive = fist - cockAt;
                float driveLen = drive.magnitude;
                drive = driveLen > 0.001f ? drive / driveLen : fwd;
                Vector3 cockVel = Vector3.zero;
                Vector3 hitAt, hitIn, hitOut, after;
                if (car && !both)
                {
                    Vector3 flat = FlatV(goal - shoulder);
                    flat = flat.sqrMagnitude > 0.04f ? flat.normalized : fwd;
                    Vector3 push = hook ? (flat * 0.6f - right * (sign * 0.8f)).normalized : flat;
                    if (hook)
                        cockVel = (fwd * 0.8f + right * (sign * 0.2f)).normalized * (0.45f * driveLen / tS);
                    hitAt = ApeFloor(fist, push);
                    hitIn = push * (1.5f * driveLen / tS);
                    after = ApeFloor(ApeWithin(shoulder, hitAt + push * (0.13f * s), 0.985f), push);
                    hitOut = Vector3.ClampMagnitude(hitIn, 2.6f * (after - hitAt).magnitude / tF);
                }
                else if (hook)
                {
                    Vector3 sweep = (-right * (sign * 0.9f) + fwd * 0.25f - up * 0.08f).normalized;
                    cockVel = (fwd * 0.8f + right * (sign * 0.2f)).normalized * (0.45f * driveLen / tS);
                    hitAt = ApeFloor(fist, aim);
                    hitIn = (drive * 0.5f + sweep * 0.5f).normalized * (1.45f * driveLen / tS);
                    after = ApeFloor(ApeWithin(shoulder, hitAt + sweep * (0.13f * s), 0.985f), aim);
                    hitOut = Vector3.ClampMagnitude(hitIn, 2.6f * (after - hitAt).magnitude / tF);
                }
                else
                {
                    bool down = drive.y < -0.3f || both;
                    hitAt = ApeFloor(ApeWithin(shoulder,
                                fist + drive * ((both || car ? 0.02f : down ? 0.085f : 0.045f) * s), 0.985f), drive);
                    hitIn = (hitAt - cockAt).normalized * (1.6f * (hitAt - cockAt).magnitude / tS);
                    bool stay = both || _apeAimed || down;
                    after = stay
                        ? hitAt + (both ? up * (0.006f * s) : -drive * (0.01f * s))
                        : ApeFloor(ApeWithin(shoulder, hitAt + (drive * 0.6f - up * 0.4f - right * (sign * 0.2f)).normalized
                                                            * (0.08f * s), 0.985f), drive);
                    hitOut = stay ? Vector3.zero
                                  : Vector3.ClampMagnitude(hitIn, 2.6f * (after - hitAt).magnitude / tF);
                }
                Vector3 home = ApeHomeOf(hand) - armBase;
                Vector3 settle = Vector3.down * (0.056f * s / Mathf.Max(0.05f, 0.4f * tR));
                Vector3 lift = cock - path.p[0];
                Vector3 wind = path.p[0] + up * (0.22f * Mathf.Max(0.06f * s, lift.y)) + FlatV(lift) * 0.13f;
                Vector3 windVel = (cock - wind) / (0.7f * tW);
                if (both)
                {
                    wind = fwd * (0.2f * s) - up * (0.04f * s) + right * (hs * 0.05f * s);
                    windVel = (up * 0.9f - fwd * 0.3f).normalized * (0.9f * (cock - wind).magnitude / (0.6f * tW));
                }
                path.Move(1, wind, windVel, windVel);
                path.Move(2, cock, cockVel, cockVel);
                path.Move(3, hitAt - armBase, hitIn, hitOut);
                path.Move(4, after - armBase);
                path.Move(5, home + up * (0.07f * s), settle, settle);
                path.Move(6, home);
                if (_apeFistW != null && T >= AimHold * tW
                    && (T < tW ? _apeShort - _apeGlideD : aimLen - 0.5f * palm - 0.985f * arm) > 0.4f)
                    _apeFistW.assist = null;
            }
        }

        private void ApeFists(float now, float dt, Vector3 fwd, Vector3 right,
                              Vector3 chest, Vector3 feet)
        {
            ApeBlowFrame();
            if (_apeKind < 0 || _apeSmashT >= 0f) return;
            int kind = _apeKind;
            _apeT += dt;
            float tW = _apeTw, tS = _apeTs, tF = _apeTf, tR = _apeTr;
            float T = _apeT, strike = tW + tS;
            float total = strike + tF + tR;
            float shownF = T - (strike + tF);
            bool cancel = !_apeHanging && shownF > 0.3f * tR
                       && _motor.InputMagnitude > 0.5f && !_apeQueued;
            if (T >= total || (_apeQueued && shownF > 0.2f * tR) || cancel)
            {
                int next = (kind + 1) % 3;
                bool pressed = _apeQueued, pressed2 = _apeQueue2;
                _apeKind = -1;
                _apeCombo = next;
                _apeQueue2 = false;
                if (!pressed) return;
                ApeSwing(next);
                _apeQueued = pressed2;
                kind = _apeKind; T = _apeT; tW = _apeTw; tS = _apeTs; tF = _apeTf;
                strike = tW + tS;
            }
            else ApeFistPlan();
            if (!_apeHanging)
            {
                int shares = ApeTurning ? 0 : (kind == 2 ? ApeSearchesPerFrame
                                                         : 15 & ~(1 << _apeKindSide));
                Vector3 purpose = Vector3.zero;
                float toS = AimHold * tW, toE = strike;
                if (_apeGlideD > 0f && T >= toS && T < toE)
                    purpose = _apeGlideDir
                            * (_apeGlideD / (toE - toS) * (1f - Mathf.Cos(
                                6.2831855f * (T - toS) / (toE - toS))));
                ApeBlowPlant(dt, shares, purpose);
                if (T < strike + tF) _apLook = _apeHitAt;
            }
            if (!_apeLanded && T >= strike) ApeBlow(kind);
        }

        private void ApePunch(int kind, Vector3 at, Vector3 fwd)
        {
            float s = ApeS;
            _apeLastHit = Time.time;
            bool both = kind == 2;
            float reach = both ? 0.9f * s : 0.36f * s;
            SwingHeliDamage.StrikeAt(at * U, (reach + 0.5f * s + 3f) * U, _body.Middle * U,
                                     900f, both ? 120f : 90f, true, true);
            float yaw = YawOf(fwd);
            Vector3 mid = _body.Middle;
            SwingBreakable.BreakInFront(mid, yaw, 0.75f * s, 3f);
            SwingWindowBreak.BreakInFront(mid, yaw, 0.75f * s, EnvMask);
            SwingApartmentGlass.BreakInFront(mid, yaw, 0.75f * s, 3f);
            SwingCarGlass.BreakInFront(mid, yaw, 0.75f * s, 3f);
            RaycastHit wall;
            if (!both && Physics.Raycast(mid, fwd, out wall, 0.8f * s, EnvMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(wall.normal.y) < 0.5f)
            {
                SwingElephantFx.Dust(wall.point, wall.normal, 500f, 0.1f, false);
                SwingWindowBreak.BreakInFront(wall.point + wall.normal * 1.5f, yaw, 3f, EnvMask);
                SwingApartmentGlass.BreakInFront(wall.point + wall.normal * 1.5f, yaw, 3f, 3f);
                SwingSfx.Scene("impact_concrete", wall.point, 1.4f, 30f, 22000f);
                Shake(0.6f);
            }
            if (both)
            {
                for (int i = 0; i < 8; i++)
                    SwingElephantFx.Dust(at + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (0.4f * s),
                                         Vector3.up, 260f, 0.1f, false);
                for (int i = 0; i < 4; i++)
                    SwingBreakable.BreakInFront(at + Vector3.up, i * 90f, 0.8f * s, 2.5f);
                SwingRumble.Slam();
            }
            SwingBodyImpacts.Landing(at, ApeKg * (both ? 0.3f : 0.12f), both ? 12f : 9f, false);
            SwingSfx.Scene(both ? "land_heavy" : "kick_hit", at, both ? 1.6f : 1.3f, both ? 36f : 26f, 22000f);
            if (both) Shake(1.1f);
        }

        private void ApeSmash(bool onGround)
        {
            _body.Act(1);
            _apeSmashLanded = false;
            if (onGround)
            {
                _apeSmashT = 0f;
                _apeSmashAir = false;
                _apeSmashOld = false;
                float t = ApeT;
                _apeSmUp = 0.36f * t * Mathf.Clamp(ApeWindK, 0.3f, 3f);
                _apeSmDn = 0.14f * t;
                _apeSmRec = ApeSmashRecover * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f);
                float strike = _apeSmUp + _apeSmDn;
                float hold = 0.2f * t;
                _apeAimed = ApeBlowAim(70f, 0.72f * ApeS, _apeSmUp);
                _apeHitHas = false;
                _apeCSet = false;
                _apeSmashN++;
                _apeSmashW = Contact(strike, 0f, 0.5f * hold, SwingContact.Strikes.Fists, 420f, 90f, 260f, true,
                                     "his fists' smash", null, true);
                for (int hand = 0; hand < 2; hand++)
                {
                    ApeArmPath path = ApeArmStart(hand);
                    path.Knot(AimHold * _apeSmUp, path.at);
                    path.Knot(_apeSmUp, path.at);
                    path.Knot(strike, path.at);
                    path.Knot(strike + hold, path.at);
                    path.Knot(strike + hold + 0.6f * _apeSmRec, path.at);
                    path.Knot(strike + hold + _apeSmRec, path.at);
                    path.setDown = true;
                }
                ApeSmashPlan();
                return;
            }
            if (_apeHanging) ApeLetGoAll(false, false);
            _apeSmashAir = true;
            _apeSmashT = 0f;
            _apeSmashOld = true;
            if (_rb != null)
            {
                Vector3 v = _rb.linearVelocity;
                v.y = Mathf.Min(v.y, -24f - 2f * Mathf.Sqrt(ApeS));
                _rb.linearVelocity = v;
            }
        }

        private void ApeSmashPlan()
        {
            SwingPrimate pr = Ape.Primate;
            float s = ApeS;
            float T = _apeSmashT;
            float tUp = _apeSmUp, tDn = _apeSmDn, tHold = 0.2f * ApeT, tRec = _apeSmRec;
            Vector3 up = Vector3.up;
            Vector3 fwd = _body.Forward;
            Vector3 right = Vector3.Cross(up, fwd).normalized;
            Vector3 root = _rig.transform.position;
            float arm = pr.ArmBones, palm = pr.PalmLen;
            SwingPrimate.BlowPose pose = _abPose;
            ApePoseClear(pose);
            Vector3 shMid = 0.5f * (pr.BlowShoulder(0, pose) + pr.BlowShoulder(1, pose));
            if (!_apeHitHas || T < tUp + 0.6f * tDn)
            {
                Vector3 guess = new Vector3(shMid.x, root.y + 0.03f * s, shMid.z) + fwd * (0.4f * s);
                Vector3 mark;
                if (!StrikeTarget(out mark)) mark = guess;
                else mark.y = Mathf.Min(mark.y, root.y + 0.06f * s);
                _apeHitAt = mark;
                _apeHitHas = true;
            }
            Vector3 target = _apeHitAt;
            if (!_apeCSet || T < tUp)
            {
                float shortest;
                _apeC = ApeCommit(3, -1, 1f, target, 0.985f * arm + 0.5f * palm, 1f, 0.5f, out shortest);
                _apeCSet = true;
            }
            if (T < tUp + tDn + tHold)
            {
                bool late = T >= tUp - 0.3f * tDn;
                bool struck = T >= tUp;
                ApeWindPose(3, 1f, pose);
                ApeBlowTo(pose, !late, !struck);
                ApeStrikePose(3, 1f, _apeC, 1f, pose);
                ApeBlowTo(pose, late, struck);
                _abW = struck ? 4.4f / tDn : 3.6f / tUp;
                _abZeta = struck ? 0.7f : 0.9f;
            }
            else
            {
                _abW = 3.4f / tRec;
                _abZeta = 0.8f;
            }
            for (int hand = 0; hand < 2; hand++)
            {
                ApeArmPath path = _apeArm[hand];
                if (!path.on || path.n < 7) continue;
                float hs = hand == 0 ? -1f : 1f;
                ApeStrikePose(3, 1f, _apeC, 1f, pose);
                Vector3 shoulder = pr.BlowShoulder(hand, pose);
                Vector3 armBase = ApeArmBase(hand);
                Vector3 cock = up * (0.34f * s) - fwd * (0.04f * s) - right * (hs * 0.02f * s);
                Vector3 cockAt = armBase + cock;
                Vector3 aim = target + right * (hs * 0.06f * s) - shoulder;
                float aimLen = aim.magnitude;
                aim = aimLen > 0.001f ? aim / aimLen : -up;
                Vector3 fist = ApeFloor(shoulder + aim * Mathf.Min(Mathf.Max(0.2f * arm, aimLen - 0.5f * palm), 0.985f * arm), aim);
                Vector3 hitIn = (fist - cockAt).normalized * (1.6f * (fist - cockAt).magnitude / tDn);
                Vector3 home = ApeHomeOf(hand) - armBase;
                Vector3 settle = Vector3.down * (0.056f * s / Mathf.Max(0.05f, 0.4f * tRec));
                Vector3 wind = fwd * (0.2f * s) - up * (0.04f * s) + right * (hs * 0.05f * s);
                Vector3 windVel = (up * 0.9f - fwd * 0.3f).normalized * (0.9f * (cock - wind).magnitude / (0.6f * tUp));
                path.Move(1, wind, windVel, windVel);
                path.Move(2, cock);
                path.Move(3, fist - armBase, hitIn, Vector3.zero);
                path.Move(4, fist - armBase + up * (0.006f * s));
                path.Move(5, home + up * (0.07f * s), settle, settle);
                path.Move(6, home);
            }
        }

        private void ApeSmashStep(float dt, Vector3 fwd, Vector3 right, Vector3 chest, Vector3 feet)
        {
            if (_apeSmashT < 0f) return;
            float s = ApeS;
            float t = ApeT;
            _apeSmashT += dt;
            if (_apeSmashOld)
            {
                Vector3 overhead = chest + Vector3.up * (0.55f * s) - fwd * (0.05f * s);
                if (_apeSmashAir)
                {
                    float k = Smooth(_apeSmashT / (0.2f * t));
                    _apF[0] = overhead - right * (0.1f * s);
                    _apF[1] = overhead + right * (0.1f * s);
                    _apRear = Mathf.Max(_apRear, k);
                    _apPitch = -8f * k;
                    return;
                }
                float oldUp = 0.36f * t, oldDn = 0.14f * t, oldHold = 0.2f * t, oldRec = ApeSmashRecover * t;
                Vector3 ground = feet + fwd * (0.5f * s) + Vector3.up * (0.04f * s);
                if (_apeSmashT < oldUp + oldDn + oldHold)
                {
                    _apPitch = 16f;
                    _apCrouch = Mathf.Max(_apCrouch, 0.7f);
                }
                else if (_apeSmashT < oldUp + oldDn + oldHold + oldRec)
                {
                    float k = Smooth((_apeSmashT - oldUp - oldDn - oldHold) / oldRec);
                    _apPitch = 16f * (1f - k);
                    _apCrouch = Mathf.Max(_apCrouch, 0.7f * (1f - k));
                    if (k > 0.5f) return;
                }
                else
                {
                    _apeSmashT = -1f;
                    _apeSmashOld = false;
                    return;
                }
                _apF[0] = ground - right * (0.1f * s);
                _apF[1] = ground + right * (0.1f * s);
                return;
            }
            float strike = _apeSmUp + _apeSmDn;
            float hold = 0.2f * t;
            if (_apeSmashT >= strike + hold + _apeSmRec)
            {
                _apeSmashT = -1f;
                return;
            }
            ApeSmashPlan();
            ApeBlowPlant(dt, ApeTurning ? 0 : ApeSearchesPerFrame, Vector3.zero);
            if (_apeSmashT < strike + hold) _apLook = _apeHitAt;
            if (!_apeSmashLanded && _apeSmashT >= strike)
            {
                _apeSmashLanded = true;
                SwingPrimate pr = Ape.Primate;
                Vector3 at = 0.5f * (pr.HandPos(0) + pr.HandPos(1));
                at.y = feet.y + 0.04f * s;
                ApeSmashDown(at, fwd, 1f);
                Ape.Squash(0.4f);
            }
        }

        private void ApeSmashDown(Vector3 at, Vector3 fwd, float k)
        {
            float s = ApeS;
            float radius = Mathf.Max(10f, 1.4f * s) * Mathf.Sqrt(k);
            if (_apeSmashW == null || _apeSmashW.over)
                Contact(0f, 0f, 0.22f, Both(Parts(SwingContact.Strikes.Fists), Parts(SwingContact.Strikes.Feet)),
                        420f * k, 90f * k, 260f * k, true, "his fists' smash", null, true);
            _apeSmashW = null;
            Roar(at, 0.5f * Mathf.Sqrt(k));
            SwingHeliDamage.StrikeAt(at * U, radius * U, at * U, 700f * k, 60f * k, true, true);
            for (int i = 0; i < 10; i++)
                SwingElephantFx.Dust(at + Quaternion.Euler(0f, i * 36f, 0f) * Vector3.forward * (0.25f * radius),
                                     Vector3.up, 420f * k, 0.1f, false);
            for (int i = 0; i < 8; i++)
                SwingBreakable.BreakInFront(at + Vector3.up, i * 45f, radius, 3f);
            SwingBystanders.TriggerAlert(at.x * U, at.z * U, 8f, 4f);
            SwingBodyImpacts.Landing(at, ApeKg * 0.5f, 14f * k, false);
            SwingSfx.Scene("land_heavy", at, 1.8f, 44f, 22000f);
            SwingSfx.Scene("impact_concrete", at, 1.6f, 36f, 22000f);
            SwingRumble.Slam();
            Shake(1.4f * Mathf.Min(1.5f, k));
            Say("the fists' smash (×" + k.ToString("0.0") + ")");
        }

        private void ApeGrab(float now)
        {
            if (now < _bReady || _apeGrabKind >= 0 || _apeSmashT >= 0f || _apeH[1].state != 0) return;
            if (!ApeCancellable) return;
            ApeCut();
            _bReady = now + 0.3f;
            _apeGrabT = 0f;
            _apeGrabDone = false;
            _apeGrabFrom = Ape.Hand(1);
            _apeGrabThrown = false;
            _apeGrabKind = Held ? 1 : 0;
            _body.Act(1);
            float t = ApeT;
            int grab = ++_apeGrabN;
            _apeHitHas = false;
            _apeCSet = false;
            if (_apeGrabKind == 1)
            {
                float tW = 0.24f * t * Mathf.Clamp(ApeWindK, 0.3f, 3f);
                float tS = ThrowStrike * t;
                float tF = 0.14f * t;
                float tR = 0.34f * t * Mathf.Clamp(ApeRecoverK, 0.3f, 3f);
                _apeTw = tW;
                _apeTs = tS;
                _apeTf = tF;
                _apeTr = tR;
                ApeBlowAim(40f, 5f * ApeS, 0f);
                ApeArmPath throwArm = ApeArmStart(1);
                throwArm.Knot(tW, throwArm.at);
                throwArm.Knot(tW + tS, throwArm.at);
                throwArm.Knot(tW + tS + tF, throwArm.at);
                throwArm.Knot(tW + tS + tF + 0.6f * tR, throwArm.at);
                throwArm.Knot(tW + tS + tF + tR, throwArm.at);
                throwArm.setDown = true;
                throwArm.open = 0.3f;
                ApeThrowPlan();
                return;
            }
            float reachW = 0.1f * t, reachS = 0.2f * t, close = GrabClose * t;
            _apeTw = reachW;
            _apeTs = reachS;
            _apeTf = close;
            ApeBlowAim(45f, 0.8f * ApeS, reachW + 0.5f * reachS);
            _apeTouchedCar = null;
            SwingContact.Window hand = Contact(reachW + reachS, 0f, close + 0.06f * t, SwingContact.Strikes.FistR,
                                               30f, 6f, 10f, false, "his hand",
                                               new System.Func<SwingContact.Touch, bool>(ApeGripHand), false);
            if (hand != null)
            {
                hand.animals = false;
                hand.things = false;
                System.Func<bool> was = hand.alive;
                hand.alive = () => was() && grab == _apeGrabN && _apeGrabKind == 0;
                hand.assist = null;
            }
            ApeArmPath reachArm = ApeArmStart(1);
            reachArm.Knot(reachW, reachArm.at);
            reachArm.Knot(reachW + reachS, reachArm.at);
            reachArm.Knot(reachW + reachS + close, reachArm.at);
            ApeReachPlan();
        }
    }
}
#endif
