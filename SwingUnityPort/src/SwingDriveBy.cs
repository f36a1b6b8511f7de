using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingDriveBy
    {
        public enum Pose { None, Window, Screen, Across, Back, Roof }

        /// <summary>
        /// Frame units per local unit. P() and the bone length sources divide by it, so every rest
        /// point and length here is in his local frame.
        /// </summary>
        private const float U = 6.76f;
        private const float DrawTime = 0.16f;
        private const float HolsterTime = 0.3f;
        private const float HoldAfter = 1f;
        private const float SwapTime = 0.22f;
        /// <summary>
        /// 3.2 / 6.76: the upper arm length in his frame. Fore is 2.8 / 6.76 and Reach is 6.0 /
        /// 6.76, so Reach is exactly Upper + Fore, the arm's full stretch.
        /// </summary>
        private const float Upper = 0.47337276f;
        private const float Fore = 0.41420117f;
        private const float Reach = 0.88757396f;

        private static SwingTraffic.Car _car;
        private static Transform _man;
        private static bool _van;
        private static Cab _cab;
        private static Bones _b;
        private static float _draw, _kick, _reload, _kickDeg, _kickBack;
        private static Pose _pose, _from, _blocked;
        private static Vector3 _evalDir;
        private static SwingGunner.Weapon _weapon;
        private static Transform _holder;
        private static bool _gunShown, _said;
        private static Pose _clearPose;
        private static bool _forced;
        private static Vector3 _forcedAt;
        private static float _screenLift;

        public static bool Up => _draw > 0.02f;
        public static float Drawn => _draw;
        public static SwingGunProp Gun => _draw > 0.5f && _gunShown ? _guns[(int)_weapon] : null;
        public static Vector3 Muzzle => Gun is SwingGunProp g ? g.MuzzleWorld / U : Vector3.zero;
        public static bool InCab => _draw > 0.5f && _pose is Pose.Screen or Pose.Across or Pose.Back;
        public static float SeatTurn => Mathf.Lerp(110f, 168f, _draw);
        public static float Grip => _draw > 0.02f ? Mathf.Lerp(1f, _pose == Pose.Roof ? 0.8f : 0.92f, _draw) : 1f;
        public static string PoseName => _draw > 0.02f ? $"{_pose}{(_blend < 1f ? "<" + _from : "")}@{_draw:0.00}" : "away";
        public static Transform Man => _man;

        // how much of each hold is in play right now
        public static float Weight(Pose c)
        {
            // Holds get no weight until the draw passes 0.4, when the arms start to move. For
            // example, draw 0.7 gives (0.3 / 0.6) = 0.5 and a smoothed value of 0.5.
            if (_man == null || _draw <= 0.4f) return 0f;
            float d = Smooth((_draw - 0.4f) / 0.6f);
            float b = Smooth(_blend);
            // During a swap the old hold fades by (1 - b) and the new one rises by b, so the two
            // weights always add up to the draw weight.
            if (_pose != c) return _from == c && _blend < 1f ? (1f - b) * d : 0f;
            // A hold that is both old and new (no swap in progress) carries the full draw weight.
            return (_from == c ? 1f : b) * d;
        }

        public static bool RightHasGun => _pose != Pose.Window;

        public static float SillY => _cab.sillY;
        public static float RoofY => _cab.roofY;
        public static float RoofXL => _cab.roofXL;

        /// <summary>
        /// Frame-unit points into his local frame, with z negated. For example, P(-3.28, 1.64,
        /// 1.18) gives about (-0.485, 0.243, -0.175).
        /// </summary>
        private static Vector3 P(float x, float y, float z) => new Vector3(x, y, -z) / U;

        /// <summary>Main thread only. <paramref name="aim"/> is the point the gun should face.</summary>
        public static void Step(SwingGunner.Weapon weapon, Vector3 aim, bool held, bool reloading, float dt)
        {
            using var _ = _mark.Auto();

            // which car and whose man: the driven car first, otherwise the ride's
            SwingDriver drv = SwingDriver.Instance;
            // The ride is used only when no driver is active.
            bool rideNight = (drv == null || !SwingDriver.Active) && SwingRide.On;
            SwingTraffic.Car car = drv != null && SwingDriver.Active ? drv.Car : rideNight ? SwingRide.Car : null;
            Transform man = car == null || car.root == null ? null :
                rideNight ? SwingRide.Twin :
                car.truck != null
                    ? (car.truck.root != null ? car.truck.root.Find("vanDriverSeat/seatedPlayerCharacter") : null)
                    : SwingFidelityCar.SeatedDriverTransform(car);
            if (man == null || !man.gameObject.activeInHierarchy) { Away(); return; }
            // A new seated man releases the old one first, so his bones aren't left posed.
            if (man != _man) { Away(); Take(car, man); }
            // Take drops the man when required bones are missing, so nothing is posed.
            if (_b == null) { Away(); return; }

            // the engagement timing: key down draws, and a held trigger keeps him out with a short grace after
            float now = Time.unscaledTime;
            // The trigger keeps him out for one second after it is last held.
            if (held) _holdUntil = now + 1.0f;
            bool want = held || now < _holdUntil;
            // A weapon change while drawn holsters first. The new weapon is taken only once the
            // draw is at or below 0.35, so the old gun is never swapped in the hand while fully
            // out.
            if (weapon != _weapon && _draw > 0f)
            {
                want = false; // ease the current one away, then switch
                if (_draw <= 0.35f) _weapon = weapon;
            }
            else if (_draw <= 0f) _weapon = weapon;
            // Draw and holster rates differ: 0.16 s out and 0.3 s away at a steady rate.
            _draw = Mathf.MoveTowards(_draw, want ? 1f : 0f, dt / (want ? DrawTime : HolsterTime));
            _reload = Mathf.MoveTowards(_reload, reloading ? 1f : 0f, dt * 6f);
            // Exponential decay. After 0.1 s the kick is e^-1.6 ≈ 0.2 of its peak, whatever the
            // frame rate.
            _kick *= Mathf.Exp(-dt * 16f);

            // hand each bone back to rest first
            if (_van) Restore(false); else { RestoreTorso(); RestoreLegs(); }

            // Fully holstered: the hold is cleared so the next draw chooses afresh.
            if (_draw <= 0f) { ShowGun(false); _pose = Pose.None; _blend = 1f; _stuckSince = -1f; _forced = false; return; }

            SwingGunProp gun = GunFor(_weapon);
            Vector3 aimL = _man.InverseTransformPoint(aim);
            float lg = Length(gun);
            bool fp = SwingDriverCamera.Mode == (int)SwingDriverCamera.View.FirstPerson;

            // which hold, decided by where you are looking - and only again when the aim has swung round
            // or a quarter second has passed, so he doesn't flip his hand every frame
            Vector3 dirL = (aimL - Chest0);
            if (dirL.sqrMagnitude < 1e-4f) dirL = Vector3.forward;
            dirL.Normalize();

            // Re-evaluate when there is no hold, after 0.25 s, or once the aim has swung more than
            // 4°. Between these, the hold is fixed so the hand doesn't swap every frame.
            if (_pose == Pose.None || now - _evalAt > 0.25f || Vector3.Angle(dirL, _evalDir) > 4f)
            {
                _evalAt = now; _evalDir = dirL;
                Pose next = Choose(aimL, dirL, lg, fp);
                if (next != _pose)
                {
                    // out of pocket there's no arm to move from - so that one draws straight into the new hold
                    if (_pose == Pose.None || _draw < 0.4f) { _from = next; _blend = 1f; }
                    else { _from = _pose; _blend = 0f; }
                    _pose = next;
                }
            }
            _blend = Mathf.MoveTowards(_blend, 1f, dt / SwapTime);

            // When the chosen hold can't be built this frame, Choose is forced to run again next
            // Step. Meanwhile the fallback is the window in first person and the roof otherwise.
            // The roof is built with fp false as a last resort because it always succeeds.
            if (!Make(_pose, aimL, dirL, lg, fp, out Plan plan))
            {
                // the hold you're in can't quite reach - give way to one that can, so the arm stays sensible
                _evalAt = -9f;
                if (!Make(fp ? Pose.Window : Pose.Roof, aimL, dirL, lg, fp, out plan)) Make(Pose.Roof, aimL, dirL, lg, false, out plan);
            }

            // mid-swap, the old arrangement is still blended in - so no hand ever teleports between holds
            if (_blend < 1f && Make(_from, aimL, dirL, lg, fp, out Plan from))
                plan = Mix(from, plan, Smooth(_blend));

            Apply(plan, gun, aim, aimL, dt);

            if (!_said)
            {
                _said = true;
                Debug.Log($"[SWING] drive-by · the gun out from the {(car.truck != null ? "truck's" : "car's")} seat: {_pose}" + (fp ? " (first person)" : ""));
            }
        }

        // why the last Ready() said no
        public static string NotReady { get; private set; } = "";

        /// <summary>Is the muzzle's line to the aim clear of his own car? If not, the shot waits a quarter
        /// second for his hold to change, then is forced round him (see <see cref="Forced"/>).</summary>
        public static bool Ready(Vector3 aim)
        {
            // Cleared on every call, so Forced only ever describes the latest Ready.
            _forced = false;
            SwingGunProp g = Gun;
            // A shot is allowed only with the gun fully out (draw ≥ 0.97), the swap almost done
            // (blend ≥ 0.9) and the reload mostly eased off (≤ 0.2). Without these, the muzzle
            // would still be moving along its path.
            if (g == null || _draw < 0.97f || _blend < 0.9f || _reload > 0.2f)
            {
                NotReady = g == null ? (_man == null ? "no man in the seat to hold it" : "not in his hand yet")
                   : _draw < 0.97f ? "still drawing" : _blend < 0.9f ? "changing his hold" : "the reload";
                return false;
            }
            NotReady = "every hold's line through his own car";

            Vector3 from = g.MuzzleWorld / U;
            // The test runs in his local frame because every cab measurement was taken in that
            // frame in MeasureCab.
            if (_man != null && Through(_man.InverseTransformPoint(from), _man.InverseTransformPoint(aim)))
            {
                // The blocked timer starts on the first blocked frame only. It resets to -1 once a
                // clear shot goes out or he holsters.
                if (_stuckSince < 0f) _stuckSince = Time.unscaledTime;
                // For the first 0.25 s the shot is refused and the hold re-chosen. Only after that
                // is the origin moved (Clear). This gives a better hold the chance to win first.
                if (Time.unscaledTime - _stuckSince < 0.25f)
                {
                    // waiting rather than forcing: mark this hold blocked and re-choose
                    _blocked = _pose; _blockedAt = Time.unscaledTime; _evalAt = -9f;
                    return false;
                }
                Clear(aim);
                return true;
            }
            _stuckSince = -1f;
            _forced = false;
            // Recorded so that Choose keeps a hold that has just fired clear for 0.35 s. That
            // stops it flipping away from a hold that works.
            _clearPose = _pose; _clearAt = Time.unscaledTime;
            return true;
        }

        /// <summary>True when the last Ready was a shot forced round the man (<see cref="ForcedMuzzle"/> is its origin).</summary>
        public static bool Forced => _forced;
        public static Vector3 ForcedMuzzle => _forcedAt;

        /// <summary>Does this ray - from the gun's muzzle, in world space - run into his own car within the cab's reach?</summary>
        public static bool HitsHisCar(Vector3 from, Vector3 dir)
        {
            if (_man == null || _car == null || dir.sqrMagnitude < 1e-8f) return false;
            Vector3 m = _man.InverseTransformPoint(from);
            return Through(m, m + _man.InverseTransformDirection(dir.normalized) * _cab.reach);
        }

        // Move the shot's origin off his own car: step along the line to the aim until the rest of it is clear.
        private static void Clear(Vector3 aim)
        {
            Vector3 from = Muzzle;
            Vector3 d = aim - from;
            float range = d.magnitude;
            // With no line to walk along, the origin stays at the muzzle and the shot is not
            // marked forced.
            if (range < 0.001f) { _forced = false; return; } // the muzzle IS the aim - nowhere to move a shot from here
            d /= range;
            // The walk is capped at the cab's reach plus one. Beyond that the car can no longer be
            // in the way, so a long-range aim doesn't walk the origin out to the target.
            float reach = Mathf.Min(range, _cab.reach + 1f); // a shot reaches a target, not the far range of a gun

            // Fallback when no step clears: the origin goes to the far end of the walk.
            _forcedAt = from + d * reach;
            Vector3 aimL = _man.InverseTransformPoint(aim);
            // Steps are 0.4 units. The first point whose remaining line to the aim clears the car
            // becomes the new origin.
            for (float s = 0.4f; s <= reach; s += 0.4f)
            {
                Vector3 p = from + d * s;
                if (Through(_man.InverseTransformPoint(p), aimL)) continue;
                _forcedAt = p;
                break;
            }
            _forced = true;
        }

        public static void Shot(SwingGunner.Weapon w)
        {
            // flash and kick on the held gun, then the camera's recoil
            var gun = _guns[(int)w];
            if (gun != null) gun.flashT = w == SwingGunner.Weapon.Shotgun ? 0.09f : 0.06f;
            _kick = 1f;
            switch (w)
            {
                case SwingGunner.Weapon.Shotgun: _kickDeg = 17f; _kickBack = 0.07f; break;
                case SwingGunner.Weapon.Sniper:  _kickDeg = 13f; _kickBack = 0.08f; break;
                case SwingGunner.Weapon.Pistol:  _kickDeg = 12f; _kickBack = 0.035f; break;
                case SwingGunner.Weapon.Dart:    _kickDeg = 4f; _kickBack = 0.02f; break;
                default:                         _kickDeg = 5.5f; _kickBack = 0.03f; break;
            }
            SwingDriverCamera.Recoil(w == SwingGunner.Weapon.Dart ? 0.35f : w == SwingGunner.Weapon.Pistol ? 0.9f
                : w == SwingGunner.Weapon.Sniper ? 1.8f : w == SwingGunner.Weapon.Shotgun ? 2.2f : 0.55f);
        }

        /// <summary>Hand everything back: off his torso, his arms and his gun.</summary>
        public static void Away()
        {
            if (_man == null && !_gunShown && _car == null) return;
            if (_man != null) Restore(true);
            ShowGun(false);
            _man = null; _car = null; _b = null; _draw = 0f; _pose = Pose.None; _from = Pose.None; _blend = 1f;
            _kick = 0f; _holdUntil = -9f; _said = false; _forced = false; _stuckSince = -1f;
        }

        /// <summary>If the aim point sits inside his own car's body, carry it on along the shot to the first
        /// hit outside the body (or to the end of the range).</summary>
        public static Vector3 PastHisCar(Vector3 from, Vector3 aim, float range, int mask)
        {
            SwingDriver drv = SwingDriver.Instance;
            SwingTraffic.Car car = drv != null && SwingDriver.Active ? drv.Car : SwingRide.On ? SwingRide.Car : null;
            if (car == null || car.root == null || !InBody(car, aim)) return aim;
            Vector3 d = aim - from;
            float dist = d.magnitude;
            if (dist < 0.001f) return aim;
            d /= dist;
            // Each ray starts 0.02 past the last point, so it doesn't hit the same surface again
            // at distance zero.
            Vector3 origin = aim + d * 0.02f;
            // At least 1 unit of travel is left, even when the aim already sits at or beyond the
            // range.
            float left = Mathf.Max(1f, range - dist);
            // At most four surfaces inside his own body are passed through. After that the point
            // is carried on by the remaining distance.
            for (int n = 0; n < 4; n++)
            {
                if (!Physics.Raycast(origin, d, out RaycastHit h, left, mask, QueryTriggerInteraction.Ignore))
                    return origin + d * left;
                if (!InBody(car, h.point)) return h.point;
                left -= h.distance + 0.02f;
                origin = h.point + d * 0.02f;
                if (left <= 0f) break;
            }
            return origin + d * Mathf.Max(1f, left);
        }

        private static bool InBody(SwingTraffic.Car car, Vector3 p)
        {
            Vector3 l = car.root.InverseTransformPoint(p);
            // Half-extents with a 0.15 margin. Sizes are floored (width 10, length 20 frame
            // units), so a small or unset kind still gets a usable box. For example, w = 10 gives
            // 5 / 6.76 + 0.15 ≈ 0.89.
            float w = Mathf.Max(car.kind.w, 10f) * 0.5f / U + 0.15f;
            float len = Mathf.Max(car.kind.l, 20f) * 0.5f / U + 0.15f;
            float top = (car.truck != null ? 20.6f : Mathf.Max(car.kind.h, 7f) * 1.75f) / U + 0.2f;
            return Mathf.Abs(l.x) < w && Mathf.Abs(l.z) < len && l.y > -0.2f && l.y < top;
        }

        // ---- which hold ----------------------------------------------------------------------

        private static Pose Choose(Vector3 aimL, Vector3 d, float lg, bool fp)
        {
            float th = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float el = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;

            int n = 0;
            void Add(Pose p)
            {
                // Each hold is added once. The list has five slots, one per hold besides None, so
                // it can't overflow.
                if (p == Pose.Back && !_cab.back) return;   // no rear hold on the truck
                if (p == Pose.Roof && fp) return;           // no roof hold in first person
                for (int i = 0; i < n; i++) if (_cands[i] == p) return;
                _cands[n++] = p;
            }

            // the candidate holds for this bearing, cheapest first

            // aiming steeply up: out over the roof first
            if (el > (_pose == Pose.Roof ? 34f : 40f))
            {
                Add(Pose.Roof);
                if (th < 0f) Add(Pose.Window);
                Add(Pose.Screen);
            }

            if (th >= -150f && th <= -35f) // to, over or just behind his left shoulder: the window
            {
                Add(Pose.Window);
                if (th > -60f) Add(Pose.Screen);
                if (th < -125f) Add(Pose.Back);
            }
            else if (th > -35f && th < 35f) // ahead or slightly to either side: the windscreen
            {
                Add(Pose.Screen);
                Add(th < 0f ? Pose.Window : Pose.Across);
            }
            else if (th >= 35f && th <= 140f)
            {
                Add(Pose.Across);
                if (th < 60f) Add(Pose.Screen);
                if (th > 115f) Add(Pose.Back);
            }
            else
            {
                Add(Pose.Back);
                Add(th < 0f ? Pose.Window : Pose.Across);
            }
            Add(Pose.Roof);

            // The current hold is kept before the cheapest-first search. This avoids a swap to a
            // cheaper hold when the current one still covers the bearing.
            if (_pose != Pose.None && _pose != Pose.Roof && _clearPose == _pose && Time.unscaledTime - _clearAt < 0.35f && Near(_pose, th))
                return _pose; // a hold that just fired clear is kept while the aim stays within its arc
            // Otherwise the current hold is still preferred over cheaper candidates, provided it
            // is a candidate, isn't blocked and still gives a clear line.
            if (_pose != Pose.None && _pose != Pose.Roof && Near(_pose, th))
                for (int i = 0; i < n; i++) if (_cands[i] == _pose && !Blocked(_pose) && Clear(_pose, aimL, d, lg, fp)) return _pose;

            for (int i = 0; i < n; i++)
                if (!Blocked(_cands[i]) && Clear(_cands[i], aimL, d, lg, fp)) return _cands[i];

            // When no candidate clears, the fallback is the window in first person and the roof
            // otherwise.
            return fp ? Pose.Window : Pose.Roof;
        }

        // a hold whose line just came back through his own car isn't chosen again for a moment
        private static bool Blocked(Pose c)
            => c == _blocked && Time.unscaledTime - _blockedAt < 0.4f;

        // the bearings a hold still covers once he's in it
        private static bool Near(Pose c, float theta) => c switch
        {
            Pose.Window => theta >= -168f && theta <= -20f,
            Pose.Screen => theta > -52f && theta < 52f,
            Pose.Across => theta > 25f && theta < 155f,
            Pose.Back => theta > 125f || theta < -140f,
            _ => true,
        };

        // would this hold put the gun's mouth somewhere the shot to the aim leaves clear of his own car?
        // The windscreen hold tries a few hand heights before giving up.
        private static bool Clear(Pose c, Vector3 aimL, Vector3 d, float lg, bool fp)
        {
            if (c == Pose.Screen)
            {
                // Hand lifts are tried from lowest to highest. The first that clears stays in
                // _screenLift, so the Make calls that follow place the grip at that height.
                for (int i = 0; i < ScreenLifts.Length; i++)
                {
                    _screenLift = ScreenLifts[i];
                    if (Make(c, aimL, d, lg, fp, out Plan p0)
                        && !Through(p0.grip + (aimL - p0.grip).normalized * lg, aimL)) return true;
                }
                _screenLift = 0f;
                return false;
            }
            if (!Make(c, aimL, d, lg, fp, out Plan p)) return false;
            return !Through(p.grip + (aimL - p.grip).normalized * lg, aimL);
        }

        // whether his own car is in the way of a shot from m towards the aim, within the cab's reach.
        // True = his own car would stop the shot.
        private static bool Through(Vector3 m, Vector3 aimL)
        {
            Vector3 s = aimL - m;
            // Only the part of the line within the cab's reach is tested. The car can't be hit
            // beyond that.
            float len = Mathf.Min(s.magnitude, _cab.reach);
            // Start and aim coincide, so there is no line and nothing is blocked.
            if (len < 0.001f) return false;
            if (ThroughOne(m, s / s.magnitude, len)) return true;
            // a second ray a tenth of a degree off in pitch, so a line grazing an edge can't slip through
            Vector3 tilted = Quaternion.AngleAxis(0.1f, Vector3.Cross(Vector3.up, s).normalized) * (s / s.magnitude);
            return ThroughOne(m, tilted, len);
        }

        private static bool ThroughOne(Vector3 m, Vector3 d, float len)
        {
            if (len < 0.001f) return false;
            d.Normalize();

            // the door planes either side: a shot crossing one below the sill hits the door
            foreach (int side in new[] { -1, 1 })
            {
                float x = side < 0 ? _cab.sideL : _cab.sideR;
                if (Mathf.Abs(d.x) < 0.0001f) continue;
                float k = (x - m.x) / d.x;
                // Only crossings in front of the start and within the tested length count.
                if (k <= 0f || k > len) continue;
                Vector3 at = m + d * k;
                // A door band is hit from 0.02 to 0.75 below the sill and between the door's front
                // and rear planes. Above the sill the line passes through the window opening.
                if (at.y < _cab.sillY - 0.02f && at.y > _cab.sillY - 0.75f && at.z > _cab.doorZ0 && at.z < _cab.doorZ1)
                    return true;
            }
            // then the car's own bodywork hit test
            SwingBulletMark proto = SwingBulletMark.Instance;
            if (proto == null || _car == null || _car.root == null) return false;
            if (_car.truck != null && !_car.truck.bodywork) return false;
            // The ray starts 0.2 behind the point and is 0.2 longer, so a start already touching
            // the body still reports the hit.
            Vector3 wp = _man.TransformPoint(m - d * 0.2f);
            Vector3 wd = _man.TransformDirection(d);
            return proto.TryHitCar(_car, wp, wd, len + 0.2f, out _, out _);
        }

        /// <summary>
        /// Window edge x, interpolated from sill to head height and clamped at each end by
        /// InverseLerp.
        /// </summary>
        private static float WinX(float y) => Mathf.Lerp(_cab.xSill, _cab.xHead, Mathf.InverseLerp(_cab.sillY, _cab.headY, y));
        private static float WinFront(float y) => Mathf.Lerp(_cab.frontZSill, _cab.frontZHead, Mathf.InverseLerp(_cab.sillY, _cab.headY, y));

        // ---- the lean ------------------------------------------------------------------------

        // Tip the up axis by `deg` toward `toward` (horizontal).
        private static Quaternion Tilt(Vector3 toward, float deg)
        {
            toward.y = 0f;
            if (toward.sqrMagnitude < 1e-6f || Mathf.Abs(deg) < 0.001f) return Quaternion.identity;
            float a = deg * Mathf.Deg2Rad;
            // Rotates up onto a vector tipped `deg` toward the horizontal direction. For example,
            // 18° toward -x gives up ≈ (-0.31, 0.95, 0).
            return Quaternion.FromToRotation(Vector3.up, Vector3.up * Mathf.Cos(a) + toward.normalized * Mathf.Sin(a));
        }

        // a rest point pushed through the plan: the shift, and the lean about the pelvis
        private static Vector3 T(in Plan p, Vector3 rest) => Pelvis0 + p.shift + p.torso * (rest - Pelvis0);

        // ---- the plans -----------------------------------------------------------------------

        private static bool Make(Pose c, Vector3 aimL, Vector3 d, float lg, bool fp, out Plan p)
        {
            p = new Plan { pose = c, torso = Quaternion.identity };
            float th = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

            switch (c)
            {
                case Pose.Window:
                {
                    // turn with the bearing and lean out toward the window
                    p.torso = Quaternion.AngleAxis(Mathf.Clamp((th + 90f) * 0.35f, -28f, 22f), Vector3.up)
                        * Tilt(new Vector3(-1f, 0f, 0.3f), fp ? 7f : 18f);
                    p.shift = new Vector3(-0.03f, 0f, 0.02f);

                    // the grip in the window opening, between sill and head, behind the windscreen
                    Vector3 sh = T(in p, ShL0);
                    float wy = Mathf.Clamp(sh.y + 0.04f + d.y * 0.2f, _cab.sillY + 0.10f, _cab.headY - 0.11f);
                    float wrist = _cab.rearZ + 0.15f;
                    float hold = Mathf.Max(wrist, WinFront(wy) - DrawTime);
                    float z = Mathf.Clamp(sh.z + HolsterTime + d.z * DrawTime, wrist, hold);
                    Vector3 grip = new Vector3(WinX(wy) - (lg < 0.4f ? HolsterTime : SwapTime), wy, z);
                    // The grip is kept within 95% of full reach, so the IK always has some bend.
                    if ((grip - sh).magnitude > Reach * 0.95f) grip = sh + (grip - sh).normalized * (Reach * 0.95f);

                    p.grip = grip;
                    p.right = false; // the left hand holds the gun out of the window
                    p.poleT = sh + new Vector3(-0.12f, -0.55f, -0.25f);
                    // The window hold is valid only if the grip ends at least 0.06 outside the
                    // window's edge.
                    return grip.x < WinX(wy) - 0.06f;
                }
                case Pose.Screen:
                {
                    p.torso = Quaternion.AngleAxis(Mathf.Clamp(th * 0.3f, -14f, 18f), Vector3.up) * Tilt(Vector3.forward, 7f);
                    Vector3 sh = T(in p, ShR0);
                    Vector3 grip = sh + new Vector3(0.07f, -0.03f + _screenLift, 0.24f);
                    // The windscreen hold fires through the glass. The grip stays 0.08 short of
                    // the pane, and it must sit at least DrawTime out from the shoulder along the
                    // line.
                    return Inside(ref p, sh, grip, aimL, lg, _cab.screen, 0.08f, new Vector3(0.28f, -0.5f, -0.1f), DrawTime);
                }
                case Pose.Across:
                {
                    p.torso = Quaternion.AngleAxis(Mathf.Clamp((th - 90f) * 0.3f + 18f, -10f, 36f), Vector3.up)
                        * Tilt(Vector3.right, fp ? 4f : 9f);
                    Vector3 sh = T(in p, ShR0);
                    Vector3 grip = sh + new Vector3(0.10f, -0.04f, 0.10f);
                    return Inside(ref p, sh, grip, aimL, lg, _cab.right, 0.10f, new Vector3(0.05f, -0.55f, -0.20f), 0.12f);
                }
                case Pose.Back:
                {
                    // The truck cab has no rear screen, so this hold cannot be built there.
                    if (!_cab.back) return false;
                    // turned round in the seat towards the rear screen
                    p.torso = Quaternion.AngleAxis(th > 0f ? 62f : 70f, Vector3.up) * Tilt(Vector3.back, 6f);
                    Vector3 sh = T(in p, ShR0);
                    Vector3 grip = sh + new Vector3(0.14f, 0f, -0.1f);
                    return Inside(ref p, sh, grip, aimL, lg, _cab.rear, 0.12f, new Vector3(0.25f, -0.45f, 0.15f), 0.10f);
                }
                case Pose.Roof:
                {
                    // sat up on the sill, out of the window and over the roof, both hands on the gun
                    float rest = _cab.sillY + 0.07f;
                    float rx = WinX(_cab.sillY + 0.15f) - 0.07f;
                    float rz = Mathf.Clamp(Pelvis0.z + DrawTime, _cab.rearZ + 0.2f, Mathf.Max(_cab.rearZ + 0.2f,
                        WinFront(rest + 0.2f) - HolsterTime));
                    p.shift = new Vector3(rx, rest, rz) - Pelvis0;

                    Vector3 latD = new Vector3(d.x, 0f, d.z);
                    if (latD.sqrMagnitude < 1e-4f) latD = Vector3.forward;
                    latD.Normalize();
                    float turn = Mathf.Clamp(th * 0.5f, -55f, 70f);

                    p.torso = Tilt(Vector3.right, 16f) * Quaternion.AngleAxis(turn, Vector3.up);
                    Vector3 ch = T(in p, Chest0), r = T(in p, ShR0), l = T(in p, ShL0);
                    Vector3 latOut = Vector3.Cross(Vector3.up, latD).normalized;
                    Vector3 g = ch + latD * 0.22f
                        + Vector3.up * (DrawTime + Mathf.Clamp(d.y, -0.4f, 0.8f) * DrawTime)
                        + latOut * 0.06f;
                    // The grip is held above and outside the roof edge, so on the roof the gun is
                    // always over the roofline.
                    g.x = Mathf.Max(g.x, _cab.roofXL + DrawTime);
                    g.y = Mathf.Max(g.y, _cab.roofY + 0.1f);
                    if ((g - r).magnitude > Reach * 0.95f) g = r + (g - r).normalized * Reach * 0.95f;

                    p.grip = g; p.right = true; p.both = true;
                    p.poleT = r + latOut * 0.2f - Vector3.up * 0.45f + Vector3.right * 0.1f;
                    p.poleS = l - latOut * 0.25f - Vector3.up * 0.45f;
                    // The roof hold always succeeds, which is why it is the last fallback.
                    return true;
                }
                default: return false;
            }
        }

        // one hold's check through a pane of glass: the line from the hand to the aim has to cross the
        // glass at a sensible distance, and the grip sits just short of it, within arm's reach
        private static bool Inside(ref Plan p, Vector3 s, Vector3 b, Vector3 aimL, float lg, Plane glass, float shy, Vector3 pole, float before)
        {
            Vector3 to = aimL - b;
            float range = to.magnitude;
            // The aim must be at least HolsterTime from the hand. Closer than that, the line
            // through the glass is meaningless.
            if (range < HolsterTime) return false;
            to /= range;
            // The glass must be crossed ahead of the hand, between 0.15 and 3.2 away, and before
            // the aim. An aim on this side of the glass is not a shot through it.
            if (!glass.Raycast(new Ray(b, to), out float gk) || gk < 0.15f || gk > 3.2f || gk > range) return false;

            // Muzzle just short of the glass, then back one gun length to the rear grip.
            Vector3 grip = b + to * (gk - shy) - to * lg;
            if ((grip - s).magnitude > Reach * 0.93f) grip = s + (grip - s).normalized * (Reach * 0.93f);
            // the grip must sit far enough out from the shoulder along the line
            if (Vector3.Dot(grip - s, to) < before) return false;

            p.grip = grip; p.right = true; p.poleT = s + pole;
            return true;
        }

        // ---- applying ------------------------------------------------------------------------

        private static Plan Mix(Plan a, Plan b, float w) => new Plan
        {
            pose = b.pose,
            shift = Vector3.Lerp(a.shift, b.shift, w), torso = Quaternion.Slerp(a.torso, b.torso, w),
            grip = Vector3.Lerp(a.grip, b.grip, w),
            poleT = Vector3.Lerp(a.poleT, b.poleT, w), poleS = Vector3.Lerp(a.poleS, b.poleS, w),
            right = w < 0.5f ? a.right : b.right, both = w < 0.5f ? a.both : b.both,
        };

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep with clamped input. For example, t = 0.25 gives 0.0625 × 2.5 = 0.15625.
            return t * t * (3f - 2f * t);
        }

        private static void Apply(Plan p, SwingGunProp gun, Vector3 aimW, Vector3 aimL, float dt)
        {
            Bones O = _b;
            float draw = _draw;
            // The torso leans over the first 40% of the draw, and the arms ease out over the
            // remaining 60%.
            float torsoAmt = Smooth(draw / 0.4f);
            float armAmt = Smooth((draw - 0.4f) / 0.6f);

            var rest = O.rest;
            Plan pa = p; // the pose, eased in with the arms
            pa.shift = p.shift * armAmt; pa.torso = Quaternion.Slerp(Quaternion.identity, p.torso, armAmt);

            // ---- torso ----
            foreach (var name in Torso)
            {
                Transform t = Bone(name);
                if (t == null || !rest.TryGetValue(name, out Rest r)) continue;
                // The pelvis only shifts. It is the pivot of the lean, so rotating it would turn
                // the lean twice.
                if (name == "driverPelvis") { t.localPosition = r.p + pa.shift; continue; }
                t.localPosition = T(in pa, r.p);
                t.localRotation = pa.torso * r.r;
            }

            // and the head turns towards the aim, relative to where the torso now faces
            if (O.head != null && rest.TryGetValue("driverHead", out Rest hr))
            {
                Vector3 across = aimL - T(in pa, Head0); across.y = 0f;
                Vector3 f = pa.torso * Vector3.forward; f.y = 0f;
                float look = across.sqrMagnitude > 1e-4f && f.sqrMagnitude > 1e-4f
                    ? Mathf.Clamp(Vector3.SignedAngle(f, across, Vector3.up), -75f, 75f) * armAmt : 0f;
                O.head.localRotation = Quaternion.AngleAxis(look, Vector3.up) * pa.torso * hr.r;
            }

            // ---- arm ----
            // the gun's rear grip eases from beside the seat out to the plan's grip
            Vector3 g = Vector3.Lerp(p.right ? P(-2.7f, 2.6f, -1.6f) : P(-3.9f, 2.6f, -1.6f), p.grip, armAmt);
            Vector3 gw = _man.TransformPoint(g);
            Vector3 axis = aimW - gw;
            if (axis.sqrMagnitude < 1e-4f) axis = _man.TransformDirection(Vector3.forward);
            Quaternion wrist = Quaternion.LookRotation(_man.TransformDirection(new Vector3(p.right ? 0.2f : -0.2f, -0.55f, 0.8f)), _man.TransformDirection(Vector3.up));
            Quaternion aimed = Quaternion.LookRotation(axis.normalized, Vector3.up);

            ShowGun(draw > HolsterTime);
            if (gun != null && gun.root != null)
            {
                gun.root.rotation = Quaternion.Slerp(wrist, aimed, armAmt);
                // The gun is positioned after it is rotated, so its rear grip lands exactly on the
                // hand point.
                gun.root.position += gw - gun.RearGripWorld;
                gun.AimAt(aimW, armAmt);
                // Kick pitches the muzzle up by the weapon's degrees, and reload tips it 32° the
                // other way. Both turn about the grip.
                float rk = -_kickDeg * _kick + 32f * _reload;
                if (Mathf.Abs(rk) > 0.01f) gun.root.RotateAround(gw, gun.root.right, rk);
                gun.root.position -= gun.root.forward * (_kickBack * _kick + 0.08f * _reload);
                gun.StepFlash(dt);
            }

            Vector3 wristL = gun != null && gun.root != null ? _man.InverseTransformPoint(gun.RearGripWorld) : g;
            // fore hand onto the fore-grip on a rifle; on the pistol just below and beside the firing hand
            Vector3 foreL = gun != null && gun.root != null
                ? (gun.IsRifle
                    ? _man.InverseTransformPoint(gun.ForeGripWorld)
                    : wristL + _man.InverseTransformDirection(-gun.root.right * 0.03f - gun.root.up * 0.04f))
                : wristL;

            Vector3 sR = T(in pa, ShR0), sL = T(in pa, ShL0);

            // Current hand and elbow positions, already reset to rest this frame, are the starting
            // point the arm eases from.
            Vector3 handR = O.handR.localPosition, handL = O.handL.localPosition;
            Vector3 elR = O.elR.localPosition, elL = O.elL.localPosition;

            // the firing hand goes to the rear grip; on a two-handed hold the other hand comes up to the fore-grip
            if (p.right)
            {
                Arm(O.upperR, O.foreR, O.handR, O.shR, O.elR, sR, Vector3.Lerp(handR, wristL, torsoAmt), Vector3.Lerp(elR, p.poleT, torsoAmt));
                // The second hand joins later than the first, over draw 0.55 to 1.
                float two = p.both ? Smooth((draw - 0.55f) / 0.45f) : 0f;
                Arm(O.upperL, O.foreL, O.handL, O.shL, O.elL, sL, Vector3.Lerp(handL, foreL, two), Vector3.Lerp(elL, p.poleS, two));
            }
            else
            {
                Arm(O.upperL, O.foreL, O.handL, O.shL, O.elL, sL, Vector3.Lerp(handL, wristL, torsoAmt), Vector3.Lerp(elL, p.poleT, torsoAmt));
                Arm(O.upperR, O.foreR, O.handR, O.shR, O.elR, sR, handR, elR); // the other hand is left alone
            }

            // The legs are reposed only once the pelvis has moved more than 0.02.
            if (pa.shift.sqrMagnitude > 0.0004f) Legs(pa.shift);
        }

        private static Transform Bone(string n) => n switch
        {
            "driverChest" => _b.chest, "driverWaist" => _b.waist, "driverPelvis" => _b.pelvis,
            "driverNeck" => _b.neck, "driverHead" => _b.head, _ => null,
        };

        // Closed-form two-bone IK: each straight mesh is scaled along its length between the two
        // points it should span.
        private static void Arm(Transform upper, Transform fore, Transform hand, Transform sh, Transform el, Vector3 s, Vector3 h, Vector3 pole)
        {
            if (upper == null || fore == null || hand == null) return;
            Vector3 to = h - s;
            float len = to.magnitude;
            if (len < 0.0001f) return;
            Vector3 u = to / len;
            // Reach equals Upper + Fore, so a target past it is pulled in to just short of full
            // extension; otherwise sinA would be 0 and the elbow would have no bend direction.
            if (len > Reach * 0.999f) { len = Reach * 0.999f; h = s + u * len; }

            float a = Upper, b = Fore;
            // Law of cosines for the shoulder angle: with a = 0.473, b = 0.414 and len = 0.6, cosA
            // = (0.224 + 0.36 - 0.172) / 0.568 ≈ 0.726. The clamp keeps Acos-range values when
            // rounding pushes the ratio just past ±1.
            float cosA = Mathf.Clamp((a * a + len * len - b * b) / (2f * a * len), -1f, 1f);
            float sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));
            // The elbow bends toward the pole, taken square to the shoulder-hand line. If the pole
            // lies on that line, it falls back to down, then to right, so `along` is never
            // zero-length when normalised.
            Vector3 along = Vector3.ProjectOnPlane(pole - s, u);
            if (along.sqrMagnitude < 1e-6f) along = Vector3.ProjectOnPlane(Vector3.down, u);
            if (along.sqrMagnitude < 1e-6f) along = Vector3.ProjectOnPlane(Vector3.right, u);
            along.Normalize();
            Vector3 E = s + u * (a * cosA) + along * (a * sinA);

            PlaceBetween(upper, s, E, 0.42f, 3.04f);
            PlaceBetween(fore, E, h, 0.40f, 2.64f);
            if (sh != null) sh.localPosition = s;
            if (el != null) el.localPosition = E;
            hand.localPosition = h;
        }

        private static void Legs(Vector3 shift)
        {
            Bones O = _b;
            foreach (int side in new[] { 0, 1 })
            {
                Transform hip = side == 0 ? O.hipL : O.hipR, kn = side == 0 ? O.knL : O.knR;
                Transform thigh = side == 0 ? O.thighL : O.thighR, shin = side == 0 ? O.shinL : O.shinR;
                Transform foot = side == 0 ? O.footL : O.footR;
                if (hip == null || kn == null || thigh == null || shin == null) continue;

                Vector3 HIP = hip.localPosition, kn0 = kn.localPosition;
                Vector3 hip1 = HIP + shift;
                // The knee follows the hip 55% of the way across, and the foot hangs forward and
                // down from it.
                Vector3 knee1 = new Vector3(Mathf.Lerp(kn0.x, hip1.x, 0.55f), HIP.y - 0.02f, HIP.z + 0.10f);
                Vector3 foot1 = knee1 + new Vector3(0.04f, -0.06f, -0.34f);

                PlaceBetween(thigh, hip1, knee1, 0.62f, 3.84f);
                PlaceBetween(shin, knee1, foot1, 0.60f, 3.3f);
                hip.localPosition = hip1; kn.localPosition = knee1;
                if (foot != null) { foot.localPosition = foot1 + new Vector3(0f, -0.02f, -0.06f); foot.localRotation = Quaternion.Euler(70f, 0f, 0f); }
            }
        }

        // Stretch a straight mesh so it spans between two points: `thickness` scales the two
        // cross-sections, `baseLengthSource` is the mesh's own length in frame units.
        private static void PlaceBetween(Transform mesh, Vector3 a, Vector3 b, float thickness, float baseLengthSource)
        {
            if (!mesh) return;
            Vector3 d = b - a;
            float len = d.magnitude;
            // A span shorter than a thousandth of a frame unit would give a zero or undefined
            // scale and rotation, so the mesh is left as it is.
            if (len < 0.001f / U) return;
            // Y scale is the span over the mesh's own length. For example, an upper arm span of
            // 0.473 against 3.04 / 6.76 = 0.45 gives a scale of about 1.05.
            mesh.localScale = new Vector3(thickness, len / (baseLengthSource / U), thickness);
            mesh.localPosition = (a + b) * 0.5f;
            mesh.localRotation = Quaternion.FromToRotation(Vector3.up, d / len);
        }

        // ---- the seat ------------------------------------------------------------------------

        private static void Take(SwingTraffic.Car car, Transform man)
        {
            _car = car;
            _man = man;
            _van = car.truck != null;
            _b = new Bones
            {
                chest = man.Find("driverChest"), waist = man.Find("driverWaist"), pelvis = man.Find("driverPelvis"), neck = man.Find("driverNeck"), head = man.Find("driverHead"),
                shL = man.Find("shL"), elL = man.Find("elL"), upperL = man.Find("upperL"), foreL = man.Find("foreL"), handL = man.Find("handL"),
                shR = man.Find("shR"), elR = man.Find("elR"), upperR = man.Find("upperR"), foreR = man.Find("foreR"), handR = man.Find("handR"),
                thighL = man.Find("thighL"), shinL = man.Find("shinL"), footL = man.Find("footL"), hipL = man.Find("hipL"), knL = man.Find("knL"),
                thighR = man.Find("thighR"), shinR = man.Find("shinR"), footR = man.Find("footR"), hipR = man.Find("hipR"), knR = man.Find("knR"),
            };
            // Without these bones neither arm can be posed, so the man is not taken.
            if (_b.chest == null || _b.upperL == null || _b.upperR == null || _b.handL == null || _b.handR == null || _b.elL == null || _b.elR == null)
            { _b = null; _man = null; _car = null; return; }

            // his rest pose, captured once per instance
            int id = man.GetInstanceID();
            // The rest pose is captured from the first sight of each man. Later takes reuse it, so
            // a pose left part-applied is never captured as rest.
            if (!_rests.TryGetValue(id, out var rest))
            {
                rest = new Dictionary<string, Rest>(Parts.Length);
                foreach (var name in Parts)
                {
                    Transform t = man.Find(name);
                    if (t != null) rest[name] = new Rest { p = t.localPosition, r = t.localRotation, s = t.localScale };
                }
                // The whole cache is dropped once it passes 32 men, which keeps it bounded.
                if (_rests.Count > 32) _rests.Clear();
                _rests[id] = rest;
            }
            _b.rest = rest;
            _cab = MeasureCab(car, man);
            _draw = 0f; _pose = Pose.None; _blend = 1f; _said = false;
        }

        // every torso bone back to its own rest
        private static void RestoreTorso()
        {
            if (_b == null) return;
            foreach (var name in Torso)
            {
                Transform t = Bone(name);
                if (t == null || !_b.rest.TryGetValue(name, out Rest r)) continue;
                t.localPosition = r.p; t.localRotation = r.r; t.localScale = r.s;
            }
        }

        // every leg bone back to its own rest
        private static void RestoreLegs()
        {
            if (_man == null || _b == null) return;
            foreach (var name in LegParts)
            {
                Transform t = _man.Find(name);
                if (t == null || !_b.rest.TryGetValue(name, out Rest r)) continue;
                t.localPosition = r.p; t.localRotation = r.r; t.localScale = r.s;
            }
        }

        private static void Restore(bool all)
        {
            if (_man == null || _b == null) return;
            foreach (var kv in _b.rest)
            {
                Transform t = _man.Find(kv.Key);
                if (t == null) continue;
                t.localPosition = kv.Value.p; t.localRotation = kv.Value.r; t.localScale = kv.Value.s;
            }
        }

        private static Cab MeasureCab(SwingTraffic.Car car, Transform man)
        {
            var cab = new Cab();
            // Hit-test reach is the larger of the car's length and width in local units plus one,
            // but never under 3.2.
            cab.reach = Mathf.Max(3.2f, Mathf.Max(car.kind.l, car.kind.w) / U + 1f); // this car's own reach

            if (car.truck != null)
            {
                // the truck: its own cab points, through its cab shift, in his frame
                SwingVan van = car.truck;
                Vector3 sh = van.cabShift;
                Vector3 Vn(float x, float y, float z) => man.InverseTransformPoint(van.root.TransformPoint((new Vector3(x, y, z) + sh) / U));

                cab.truck = true;
                cab.back = false;
                const float winX = -7.25f;
                cab.sillY = Vn(winX, 12.5f, 4.3f).y;
                cab.headY = Vn(winX, 16.1f, 4.3f).y;
                cab.rearZ = Vn(winX, 12.5f, 4.3f).z;
                // The truck window has a vertical front edge, so the sill and head share one z.
                cab.frontZSill = cab.frontZHead = Vn(winX, 12.5f, 10.9f).z;
                cab.xSill = Vn(winX, 12.5f, 4.3f).x;
                cab.xHead = Vn(winX, 16.1f, 4.3f).x;

                cab.screen = Facing(new Plane(Vn(-6f, 12.2f, 12.2f), Vn(6f, 12.2f, 12.2f), Vn(6f, 16.4f, 12.2f)), Vector3.forward);
                cab.right = Facing(new Plane(Vn(7.25f, 12.5f, 4.3f), Vn(7.25f, 12.5f, 10.9f), Vn(7.25f, 16.1f, 4.3f)), Vector3.right);
                cab.roofY = Vn(0f, 17.3f, 6f).y;
                cab.roofXL = Vn(-7f, 17.3f, 6f).x;
                cab.sideL = Vn(-7.4f, 10f, 6f).x;
                cab.sideR = Vn(7.4f, 10f, 6f).x;
                cab.doorZ0 = Vn(0f, 10f, 1.0f).z;
                cab.doorZ1 = Vn(0f, 10f, 12.2f).z;
                cab.ok = true;
                return cab;
            }

            // the saloon: points on its exterior, in his frame
            Transform ext = car.root.Find("driverFidelityRoot/driverFidelityVisual/driverExterior");
            // Without the exterior, the cab stays unmeasured (ok false) and every field keeps its
            // default.
            if (ext == null) return cab;
            Vector3 Cx(float x, float y, float z) => man.InverseTransformPoint(ext.TransformPoint(P(x, y, z)));

            Vector3 pSill = Cx(-7.1f, 3.01f, -0.12f);
            Vector3 pHead = Cx(-5.62f, 6.04f, -0.12f);
            Vector3 pR0 = Cx(-6.5f, 3.01f, -7.28f);
            Vector3 pF1 = Cx(-5.35f, 6.16f, -4.83f);

            cab.sillY = pSill.y; cab.headY = pHead.y;
            cab.rearZ = pSill.z; cab.frontZSill = pR0.z; cab.frontZHead = pF1.z;
            cab.xSill = pSill.x; cab.xHead = pHead.x;
            bool squared = car.kind.k == "super";
            cab.screen = squared ? Facing(new Plane(Cx(-6.02f, 2.08f, -11.2f), Cx(6.02f, 2.08f, -11.2f), Cx(5.18f, 6.28f, -4.86f)), Vector3.forward)
                : Facing(new Plane(Cx(-6.25f, 2.94f, -7.55f), Cx(6.25f, 2.94f, -7.55f), Cx(5.18f, 6.28f, -4.86f)), Vector3.forward);
            cab.right = Facing(new Plane(Cx(7.1f, 3.01f, -0.12f), Cx(6.5f, 3.01f, -7.28f), Cx(5.62f, 6.04f, -0.12f)), Vector3.right);
            cab.rear = squared ? Facing(new Plane(Cx(-5.6f, 3.12f, 13.9f), Cx(5.6f, 3.12f, 13.9f), Cx(4.86f, 6f, 5.42f)), Vector3.back)
                : Facing(new Plane(Cx(-5.82f, 2.96f, 7.92f), Cx(5.82f, 2.96f, 7.92f), Cx(4.86f, 6f, 5.42f)), Vector3.back);
            cab.back = true;
            cab.roofY = Cx(0f, 6.36f, 0f).y;
            cab.roofXL = Cx(-4.98f, 6.28f, 0f).x;
            cab.sideL = Cx(-7.16f, 2f, 0f).x; // the door planes
            cab.sideR = Cx(7.16f, 2f, 0f).x;
            cab.doorZ0 = Cx(0f, 2f, 7.46f).z;
            cab.doorZ1 = Cx(0f, 2f, -7.44f).z;
            cab.ok = true;
            return cab;
        }

        private static Plane Facing(Plane p, Vector3 outward)
        {
            // Each pane's normal is turned to face out of the cab, so Raycast distances and sides
            // are consistent whichever way the points were wound.
            if (Vector3.Dot(p.normal, outward) < 0f) p.Flip();
            return p;
        }

        private static SwingGunProp GunFor(SwingGunner.Weapon w)
        {
            if (_holder == null)
            {
                _holder = new GameObject("~DriveByGun").transform;
                // The holder survives scene loads, so the guns under it are built only once.
                Object.DontDestroyOnLoad(_holder.gameObject);
                SwingReplay.Container(_holder);
            }
            int i = (int)w;
            // A gun is rebuilt if it has never been made or if its object was destroyed.
            if (_guns[i] == null || _guns[i].root == null)
            {
                _guns[i] = w switch
                {
                    SwingGunner.Weapon.Shotgun => SwingGunProp.Shotgun(_holder),
                    SwingGunner.Weapon.Sniper => SwingGunProp.Sniper(_holder),
                    SwingGunner.Weapon.Pistol => SwingGunProp.Pistol(_holder),
                    SwingGunner.Weapon.Dart => SwingGunProp.DartPistol(_holder, isolated: true),
                    _ => SwingGunProp.Rifle(_holder),
                };
                if (_guns[i] != null) _guns[i].MountLight();
                if (_guns[i] != null && _guns[i].root != null) SwingReplay.Adopt(_guns[i].root.gameObject);
            }
            return _guns[i];
        }

        private static float Length(SwingGunProp g) => g == null || g.root == null
            ? HolsterTime : Vector3.Distance(g.RearGripWorld, g.MuzzleWorld / U);

        private static void ShowGun(bool on)
        {
            for (int i = 0; i < _guns.Length; i++)
            {
                var g = _guns[i];
                if (g == null || g.root == null) continue;
                bool want = on && i == (int)_weapon;
                // The replay hears about the change before and after it, and only on a real
                // change.
                if (g.root.gameObject.activeSelf != want)
                {
                    SwingReplay.Touch(g.root);
                    g.SetVisible(want);
                    SwingReplay.Touch(g.root);
                }
            }
            _gunShown = on;
        }

        private static float _holdUntil = -9f;
        private static float _blend = 1f, _evalAt = -9f, _blockedAt = -9f;
        /// <summary>
        /// Indexed by the weapon's integer value, one slot per weapon kind.
        /// </summary>
        private static readonly SwingGunProp[] _guns = new SwingGunProp[5]; // one per kind

        private static readonly Dictionary<int, Dictionary<string, Rest>> _rests = new Dictionary<int, Dictionary<string, Rest>>();
        private static readonly ProfilerMarker _mark = new ProfilerMarker("SwingDriveBy.Step");
        private static readonly Vector3 Pelvis0 = P(-3.28f, 1.64f, 1.18f);
        private static readonly Vector3 Chest0 = P(-3.28f, 3.34f, 0.83f);
        private static readonly Vector3 Head0 = P(-3.28f, 5.2f, 0.33f);
        private static readonly Vector3 ShL0 = P(-4.22f, 3.76f, 0.72f);
        private static readonly Vector3 ShR0 = P(-2.18f, 3.76f, 0.72f);
        private static readonly string[] Parts = { "driverChest", "driverWaist", "driverPelvis", "driverNeck", "driverHead", "shL", "elL", "upperL", "foreL", "handL", "shR", "elR", "upperR", "foreR", "handR", "thighL", "shinL", "footL", "hipL", "knL", "thighR", "shinR", "footR", "hipR", "knR" };
        private static readonly string[] Torso = { "driverChest", "driverWaist", "driverPelvis", "driverNeck", "driverHead" };
        private static readonly string[] LegParts = { "thighL", "shinL", "footL", "hipL", "knL", "thighR", "shinR", "footR", "hipR", "knR" };
        private static float _stuckSince = -1f, _clearAt = -9f;
        // candidate holds, sized once so Choose never allocates
        private static readonly Pose[] _cands = new Pose[5];
        /// <summary>
        /// Heights the windscreen hold tries in turn, from the rest height up to 0.24 higher.
        /// </summary>
        private static readonly float[] ScreenLifts = { 0f, 0.06f, 0.12f, 0.18f, 0.24f };
        private sealed class Bones
        {
            public Transform chest, waist, pelvis, neck, head;
            public Transform shL, elL, upperL, foreL, handL;
            public Transform shR, elR, upperR, foreR, handR;
            public Transform thighL, shinL, footL, hipL, knL;
            public Transform thighR, shinR, footR, hipR, knR;
            public Dictionary<string, Rest> rest;
        }
        private struct Cab
        {
            public bool ok, back, truck;
            public float sillY, headY, rearZ, frontZSill, frontZHead, xSill, xHead;
            public Plane screen, right, rear;
            public float roofY, roofXL, sideL, sideR, doorZ0, doorZ1, reach;
        }
        private struct Plan
        {
            public Pose pose;
            public Vector3 shift;           // how far his pelvis moves
            public Quaternion torso;        // the lean, about his pelvis
            public Vector3 grip;            // the firing arm's target grip, in his own frame
            public Vector3 poleT, poleS;    // where each elbow droops to
            public bool right, both;        // the firing side / whether the other hand comes up too
        }
        private struct Rest { public Vector3 p, s; public Quaternion r; }
    }
}
