using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        /// <summary>
        /// Builds the pilot's look only once, from the default skin with preset and colours
        /// overridden and headgear and parts cleared; later calls return the cached _pilotLookData,
        /// so WarmLooks and every pilot actor share one object. A null PilotColour becomes an empty
        /// string.
        /// </summary>
        static SwingCharacterSkinData PilotLookData()
        {
            if (_pilotLookData != null) return _pilotLookData;
            var d = SwingCharacterSkin.Default();
            d.outfitPreset = PilotLook;
            d.skinColor = PilotSkin;
            d.clothingColor = PilotColour ?? "";
            d.headgear = 0;
            d.parts.Clear();
            _pilotLookData = d;
            return d;
        }
        void WarmLooks()
        {
            // Each Warm call has its own try block, so a failure on the pilot's look still lets
            // the loaded skin warm, and neither exception escapes the method.
            try { SwingCharacterSkin.Warm(PilotLookData()); } catch (Exception ex) { Debug.LogException(ex); }
            try { SwingCharacterSkin.Warm(SwingCharacterSkin.Load()); } catch (Exception ex) { Debug.LogException(ex); }
        }
        SwingActor MakeActor(string name, SwingCharacterSkinData look)
        {
            var a = SwingActor.Create(name, look, _pos, _yaw);
            a.transform.SetParent(transform, true);
            a.keepHeight = true;
            a.shotproof = true;
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            return a;
        }
        /// <summary>
        /// Each figure is created the first time it is needed; later calls only toggle visibility
        /// and seat pose. Him uses a clone of the loaded skin, so changing the figure leaves the
        /// stored skin alone. The poses swap with _in: at In.Helm he holds DrivePose and the pilot
        /// RidePose; in any other seat it is the reverse.
        /// </summary>
        void ShowStandIns()
        {
            bool aboard = _in != In.Out;
            if (aboard && _him == null)
            {
                _him = MakeActor("Him (the sub)", SwingCharacterSkin.Load().Clone());
                _himSeat = new SwingStoreFire.Puppet(_him) { calm = true, noFloor = true };
            }
            if (_pilotAboard && _pilot == null)
            {
                _pilot = MakeActor("The pilot (the sub)", PilotLookData());
                _pilotSeat = new SwingStoreFire.Puppet(_pilot) { calm = true, noFloor = true };
            }
            if (_him != null)
            {
                _him.Show(aboard);
                if (aboard) _himSeat.Hold(_in == In.Helm ? DrivePose : RidePose);
            }
            if (_pilot != null)
            {
                _pilot.Show(_pilotAboard);
                if (_pilotAboard) _pilotSeat.Hold(_in == In.Helm ? RidePose : DrivePose);
            }
            // Head renderers get their saved shadow modes back, and the cache is dropped so
            // HideStandInHead rebuilds it from whatever figure _him is at that point.
            HideStandInHead(false);
            _standInHead = null;
        }
        /// <summary>
        /// Does nothing while _it is null; otherwise it stores the flag and refreshes the figures
        /// at once.
        /// </summary>
        public static void PilotAboard(bool aboard)
        {
            if (_it == null) return;
            _it._pilotAboard = aboard;
            _it.ShowStandIns();
        }
        /// <summary>
        /// Foot point in the sub's frame: x is the sideways seat offset, while height and forward
        /// position are fixed.
        /// </summary>
        static Vector3 FeetLocal(float x) { return new Vector3(x, -0.75f, 2.39f); }
        /// <summary>
        /// The seats mirror each other: at the helm he sits at -SeatX and the pilot at +SeatX, and
        /// the other seat swaps them. Only the yaw rotation is used here; pitch and roll are added
        /// afterwards by TiltOnto.
        /// </summary>
        void PlaceStandIns()
        {
            var rot = Quaternion.Euler(0f, _yaw, 0f);
            var port = _root.position;
            float hisX = _in == In.Helm ? -SeatX : SeatX;
            float pilotX = _in == In.Helm ? SeatX : -SeatX;
            if (_him != null && _in != In.Out) _him.Place(port + rot * FeetLocal(hisX), _yaw);
            if (_pilot != null && _pilotAboard) _pilot.Place(port + rot * FeetLocal(pilotX), _yaw);
        }
        void PoseStandIns(float dt)
        {
            // Default gaze target, 14 m ahead of the hull and 0.30 m up, in world space.
            var ahead = _root.TransformPoint(new Vector3(0f, 0.30f, 14f));
            if (_him != null && _in != In.Out && _him.isActiveAndEnabled)
            {
                _himSeat.lookF = () => ahead;
                _himSeat.Apply(dt, Time.time);
                TiltOnto(_him);
                // ShadowsOnly keeps the head's shadow while its meshes are not drawn; this applies
                // only when _helmView is 0 and no film camera is active.
                HideStandInHead(_helmView == 0 && !_filmCam);
            }
            if (_pilot != null && _pilotAboard && _pilot.isActiveAndEnabled)
            {
                // In the passenger seat with no ride running, the pilot looks at his head,
                // otherwise ahead. The point is copied into a local so the lambda returns this
                // frame's value.
                Vector3 look = _in == In.Passenger && _ride == RideKind.None && _him != null ? _him.Head : ahead;
                _pilotSeat.lookF = () => look;
                _pilotSeat.Apply(dt, Time.time);
                TiltOnto(_pilot);
            }
        }
        /// <summary>
        /// Figures are posed in a yaw-only frame. qd is the rotation from that frame to the hull's
        /// full rotation, so rotating the rig's position about _root.position, and its rotation by
        /// qd, tilts it along with the hull's pitch and roll. With zero pitch and roll, qd is
        /// identity and the rig stays put.
        /// </summary>
        void TiltOnto(SwingActor a)
        {
            var rig = a.Rig;
            if (rig == null) return;
            var t = rig.transform;
            var qd = _root.rotation * Quaternion.Inverse(Quaternion.Euler(0f, _yaw, 0f));
            var pivot = _root.position;
            t.SetPositionAndRotation(
                pivot + qd * (t.position - pivot),
                qd * t.rotation);
        }
        /// <summary>
        /// On first use it caches the head renderers and their original shadow modes, and every
        /// later call switches between ShadowsOnly and the saved mode. Renderers destroyed since
        /// caching are skipped.
        /// </summary>
        void HideStandInHead(bool hide)
        {
            if (_him == null || _him.Rig == null || _him.Rig.BoneHead == null) return;
            if (_standInHead == null)
            {
                _standInHead = _him.Rig.BoneHead.GetComponentsInChildren<Renderer>(true);
                _standInHeadMode = new UnityEngine.Rendering.ShadowCastingMode[_standInHead.Length];
                for (int i = 0; i < _standInHead.Length; i++)
                    _standInHeadMode[i] = _standInHead[i].shadowCastingMode;
            }
            for (int i = 0; i < _standInHead.Length; i++)
                if (_standInHead[i] != null)
                    _standInHead[i].shadowCastingMode = hide ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : _standInHeadMode[i];
        }
        /// <summary>
        /// While a leave is running (_leaveT &gt;= 0 with a pen), StepLeave replaces this whole
        /// model. Otherwise it samples the waves 3.6 m ahead and astern along the flat heading and
        /// 1.2 m to each side, for the floating pitch, roll and height.
        /// </summary>
        void Step(float dt)
        {
            if (_leaveT >= 0f && _pen != null) { StepLeave(dt); return; }
            float sea = SeaLevel;
            var rot = Rot();
            var fAim = rot * Vector3.forward;
            var flat = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            var side = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            float waveAhead = WaveAt(_pos.x + flat.x * 3.6f, _pos.z + flat.z * 3.6f);
            float waveAstern = WaveAt(_pos.x - flat.x * 3.6f, _pos.z - flat.z * 3.6f);
            float waveMid = WaveAt(_pos.x, _pos.z);
            float wavePort = WaveAt(_pos.x - side.x * 1.2f, _pos.z - side.z * 1.2f);
            float waveStbd = WaveAt(_pos.x + side.x * 1.2f, _pos.z + side.z * 1.2f);
            _water = sea + waveMid;
            _depth = sea - _pos.y;
            // In Hold, all three controls are zeroed every step, so input has no effect and the
            // berth pull further down steers instead.
            if (_drive == Drive.Hold)
            {
                _thrSet = 0f; _rudSet = 0f; _vertSet = 0f;
            }
            // Throttle slews at 1/0.7 per second, so going from 0 to full takes 0.7 s.
            _thr = Mathf.MoveTowards(_thr, _thrSet, dt / 0.7f);
            float down = _vertSet;
            // Below 0.97 ballast the hull floats on the waves; from 0.97 up it runs submerged and
            // holds _depthOrder.
            bool flooding = _ballast < 0.97f;
            // Inputs within ±0.05 are ignored. A dive command opens the vents while floating, or
            // deepens the order by up to 2.4 m/s while submerged. A rise command blows the tanks
            // while floating, or raises the order while submerged and blows once it passes above
            // BlowAt.
            if (down < -0.05f)
            {
                if (flooding) { if (_ballastWant < 1f) Flood(); }
                else _depthOrder += -down * 2.4f * dt;
            }
            else if (down > 0.05f)
            {
                if (!flooding)
                {
                    _depthOrder -= down * 2.4f * dt;
                    if (_depthOrder < BlowAt && _ballastWant > 0f) Blow();
                }
                else if (_ballastWant > 0f) Blow();
            }
            // Filling runs at 1/3.6 per second, so empty to full takes 3.6 s; emptying takes
            // BlowSeconds.
            _ballast = Mathf.MoveTowards(_ballast, _ballastWant, dt / (_ballastWant > _ballast ? 3.6f : BlowSeconds));
            // Top speed blends from the surface value to the submerged one as depth goes from 1.5
            // m to 4.0 m; at 2.75 m it is halfway.
            float topSpeed = Mathf.Lerp(TopSpeedSurface, TopSpeedUnder, Mathf.Clamp01((_depth - 1.5f) / 2.5f));
            // The drag factor makes quadratic drag equal full drive exactly at topSpeed: Accel −
            // (Accel/top²)·top² = 0, so only the small 0.020 linear term keeps _u a little below
            // it. Astern drive is scaled by AsternK.
            float drag = Accel / (topSpeed * topSpeed);
            float drive = (_thr >= 0f ? _thr : _thr * AsternK) * Accel;
            _u += (drive - drag * _u * Mathf.Abs(_u) - 0.020f * _u) * dt;
            float spd = Mathf.Abs(_u);
            // The turn rate reaches its full-speed value, 18 degrees per second, at 5.5 m/s. Near
            // rest the rudder still gives 7 degrees per second.
            float rudRate = Mathf.Lerp(7f, 18f, Mathf.Clamp01(spd / 5.5f));
            // Yaw rate eases toward rudder × rudRate with a 0.55 s time constant; the exponential
            // factor keeps that independent of frame rate. Repeat keeps _yaw in [0, 360).
            _yawRate += ((_rudSet * rudRate) - _yawRate) * (1f - Mathf.Exp(-dt / 0.55f));
            _yaw = Mathf.Repeat(_yaw + _yawRate * dt, 360f);
            flooding = _ballast < 0.97f;
            float wantPitch, wantRoll;
            Vector3 advance;
            if (flooding)
            {
                // Target height is the averaged wave surface (middle weighted twice: sum/4) minus
                // a draft that grows with ballast; a spring of 1.5 and damping of 1.4 drive _vy,
                // which is clamped to −2.2..3.0.
                float draft = FloatDraft + _ballast * FloodDraft;
                float seaUnder = sea + (waveAhead + waveAstern + 2f * waveMid) * 0.25f;
                float targetY = seaUnder - draft;
                _vy += (((targetY - _pos.y) * 1.5f) - 1.4f * _vy) * dt;
                _vy = Mathf.Clamp(_vy, -2.2f, 3.0f);
                // Pitch follows the wave slope over the 7.2 m between the fore and aft samples,
                // and roll the slope over the 2.4 m between the side samples; both fade to zero as
                // ballast reaches 1. A turning heel capped at ±4° is added to roll.
                wantPitch = Mathf.Atan2(waveAhead - waveAstern, 7.2f) * Mathf.Rad2Deg * 0.85f * (1f - _ballast);
                wantRoll = Mathf.Atan2(waveStbd - wavePort, 2.4f) * Mathf.Rad2Deg * 0.7f * (1f - _ballast)
                         + Mathf.Clamp(_yawRate * spd * 0.03f, -4f, 4f);
                // _vTrim tracks _vy here so that switching to the submerged branch starts from the
                // current vertical motion with no jump.
                _vTrim = _vy;
                // With the vents open and ballast nearly full, the order becomes at least 4.2 m,
                // or 0.4 m below the current depth, so she keeps sinking into the submerged mode;
                // at 3 m deep that is max(3.4, 4.2) = 4.2.
                if (_ballastWant >= 1f && _ballast >= 0.96f)
                    _depthOrder = Mathf.Max(_depth + 0.4f, 4.2f);
            }
            else
            {
                // The order is clamped between 3.6 m and the shallower of MaxDepth and the bed
                // ahead; if the bed limit is under 3.6, the Max keeps the upper bound at 3.6.
                float bed = Mathf.Min(MaxDepth, BedLimit(flat));
                _depthOrder = Mathf.Clamp(_depthOrder, 3.6f, Mathf.Max(3.6f, bed));
                // Depth error × 0.45 gives the wanted vertical rate, ±2.2. Example: depth 10 with
                // order 14 gives −1.8; at spd 4, planes = −0.45, clamped to −0.42, so asin gives
                // about −24.8° with underWay at 1.
                float want = Mathf.Clamp((_depth - _depthOrder) * 0.45f, -2.2f, 2.2f);
                float underWay = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 3.5f, spd));
                float planes = Mathf.Clamp(want / Mathf.Max(0.5f, spd), -0.42f, 0.42f);
                // Sign flips the pitch when going astern, so moving backwards still changes depth
                // in the wanted direction.
                wantPitch = underWay * Mathf.Asin(planes) * Mathf.Rad2Deg * Mathf.Sign(_u == 0f ? 1f : _u);
                // diveRate is the vertical rate the current pitch already gives; _vTrim covers the
                // rest, clamped to ±0.9 and eased with a 1.6 s constant, and it becomes _vy
                // directly.
                float diveRate = _u * Mathf.Sin(_pitch * Mathf.Deg2Rad);
                float rateWant = Mathf.Clamp(want - diveRate, -0.9f, 0.9f);
                _vTrim += (rateWant - _vTrim) * (1f - Mathf.Exp(-dt / 1.6f));
                _vy = _vTrim;
                wantRoll = Mathf.Clamp(_yawRate * spd * 0.07f, -10f, 10f);
            }
            // Pitch and roll ease toward their targets with 0.9 s and 0.7 s constants; _planeAngle
            // leads pitch by its error × 2.5 plus 0.8 × the target, clamped to ±25°.
            _pitch += (wantPitch - _pitch) * (1f - Mathf.Exp(-dt / 0.9f));
            _roll += (wantRoll - _roll) * (1f - Mathf.Exp(-dt / 0.7f));
            _planeAngle = Mathf.Lerp(_planeAngle,
                Mathf.Clamp((wantPitch - _pitch) * 2.5f + wantPitch * 0.8f, -25f, 25f),
                1f - Mathf.Exp(-dt * 4f));
            // The pull toward the berth uses k ≈ 0.35 per second horizontally; LerpAngle turns the
            // short way round. A submerged berth also sets the depth order to the berth's depth.
            if (_drive == Drive.Hold)
            {
                float k = 1f - Mathf.Exp(-dt * 0.35f);
                _pos.x += (_berthAt.x - _pos.x) * k;
                _pos.z += (_berthAt.z - _pos.z) * k;
                _yaw = Mathf.LerpAngle(_yaw, _berthYaw, k);
                if (_berthUnder && !flooding) _depthOrder = sea - _berthAt.y;
            }
            // Rotation is rebuilt after the yaw, pitch and roll changes. While floating, motion
            // follows the flat heading, so wave pitch cannot lift or sink the hull; submerged, it
            // follows the aim, so pitch changes depth.
            rot = Rot();
            fAim = rot * Vector3.forward;
            advance = (flooding ? flat : fAim) * _u;
            Vector3 delta = (advance + Vector3.up * _vy) * dt;
            // Above 0.8 a blocked move plays a scrape at most once per 1.2 s, at full volume from
            // 5 up. _u is reversed at 15 % and only the vertical part of this step is kept.
            if (Mathf.Abs(_u) > 0.05f && Blocked(fAim, advance, dt, out var rockHit))
            {
                if (Mathf.Abs(_u) > 0.8f && Time.time - _scrapeAt > 1.2f)
                {
                    _scrapeAt = Time.time;
                    SwingSfx.Sea("hull_scrape", rockHit.point, Mathf.Clamp01(Mathf.Abs(_u) / 5f), 16f);
                }
                _u = -_u * 0.15f;
                delta = Vector3.up * _vy * dt;
            }
            // _vel is measured from the actual move after the keel and bed corrections, so any
            // lift from them is included.
            Vector3 before = _pos;
            _pos += delta;
            KeepUnderTheKeel();
            KeepOffTheBed(rot);
            _vel = (_pos - before) / dt;
            _depth = sea - _pos.y;
            // Under means deeper than 1.6 m. Splash, drips and sound need rising faster than 0.3
            // and 4 s since the last surfacing, but Surfacing fires on every crossing, with true
            // when coming up. Listener exceptions are only logged.
            bool under = _depth > 1.6f;
            if (under != _wasUnder)
            {
                _wasUnder = under;
                if (!under && _vy > 0.3f && Time.time - _surfaceAt > 4f)
                {
                    _surfaceAt = Time.time;
                    SwingSfx.Sea("sub_surface", _pos + Vector3.up * 1.5f, 1f, 30f);
                    SwingBoats.Splash(new Vector3(_pos.x, _water, _pos.z) + fAim * 1.5f, _vel, 3.2f);
                    for (int i = 0; i < 6; i++)
                        SwingBoats.Drip(_pos + rot * new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 2.55f, UnityEngine.Random.Range(-0.3f, 2.0f)),
                            _vel + Vector3.up * 0.5f, 6, 1.6f);
                }
                try { Surfacing?.Invoke(!under); } catch (Exception ex) { Debug.LogException(ex); }
            }
            _body.MovePosition(_pos);
            _body.MoveRotation(rot);
        }
        /// <summary>
        /// Asks for full ballast; the flood sound is slightly quieter when AtHelm.
        /// </summary>
        void Flood()
        {
            _ballastWant = 1f;
            SwingSfx.Sea("sub_flood", _pos + Vector3.up, AtHelm ? 0.9f : 1f, 18f);
            _ventBurst = 2.6f;
            Debug.Log("[SWING] sub · vents open: diving");
        }
        /// <summary>
        /// Asks for empty ballast, which Step drains over BlowSeconds.
        /// </summary>
        void Blow()
        {
            _ballastWant = 0f;
            SwingSfx.Sea("sub_blow", _pos + Vector3.up, 1f, 22f);
            _ventBurst = 2.2f;
            Debug.Log("[SWING] sub · blowing her tanks at " + _depth.ToString("0.0") + " m");
        }
        /// <summary>
        /// Samples the bed at −4, 0, 4, 8 and 12 m along the flat heading, pushing the forward
        /// points 1.5 × |_u| further, and returns the shallowest bed's depth minus 2.7 m of
        /// clearance; a bed 20 m down gives 17.3. Without open-sea data it returns MaxDepth.
        /// </summary>
        float BedLimit(Vector3 flat)
        {
            if (!SwingOpenSea.Ready) return MaxDepth;
            float sea = SeaLevel;
            float limit = MaxDepth;
            for (int k = -1; k <= 3; k++)
            {
                var ahead = _pos + flat * (k * 4f + (k > 0 ? Mathf.Abs(_u) * 1.5f : 0f));
                float keel = sea - SwingOpenSea.BedY(ahead.x, ahead.z);
                limit = Mathf.Min(limit, keel - 1.2f - 1.5f);
            }
            return limit;
        }
        /// <summary>
        /// Tests three keel points 1.2 m below the centre, at −3.8, 0 and +3.8 m along the hull,
        /// against the bed plus 0.25 m. The whole sub is lifted by the deepest overlap and downward
        /// motion is cancelled. Scrapes share _scrapeAt with Blocked, with a 1.5 s gap.
        /// </summary>
        void KeepOffTheBed(Quaternion rot)
        {
            if (!SwingOpenSea.Ready) return;
            float push = 0f;
            Vector3 at = _pos;
            for (int i = -1; i <= 1; i++)
            {
                var pt = _pos + rot * new Vector3(0f, -1.2f, i * 3.8f);
                float floor = SwingOpenSea.BedY(pt.x, pt.z) + 0.25f;
                float p = floor - pt.y;
                if (p > push) { push = p; at = pt; }
            }
            if (push <= 0f) return;
            _pos.y += push;
            if (_vy < 0f) { _vy = 0f; _vTrim = Mathf.Max(0f, _vTrim); }
            if (Mathf.Abs(_u) > 0.6f || push > 0.15f)
            {
                if (Time.time - _scrapeAt > 1.5f)
                {
                    _scrapeAt = Time.time;
                    SwingSfx.Sea("hull_scrape", at, 0.6f, 14f);
                }
            }
        }
        /// <summary>
        /// A sphere sits at the bow (3.3 m ahead, radius 1.05) or the stern (3.6 m behind, radius
        /// 0.85), depending on whether the motion points along fwd. It sweeps this frame's distance
        /// plus 0.25 m. The land test at the far tip counts only below 1 m above sea and sets only
        /// hit.point.
        /// </summary>
        bool Blocked(Vector3 fwd, Vector3 along, float dt, out RaycastHit hit)
        {
            hit = default;
            var dir = along.normalized;
            bool ahead = Vector3.Dot(along, fwd) >= 0f;
            var centre = _pos + fwd * (ahead ? 3.3f : -3.6f);
            float reach = (ahead ? 1.05f : 0.85f);
            float step = along.magnitude * dt + 0.25f;
            var tip = centre + dir * (reach + step);
            if (SwingOcean.IsLand(tip.x * U, tip.z * U) && tip.y < SeaLevel + 1f)
            { hit.point = tip; return true; }
            // Hits are skipped if at zero distance (overlapping at start), on the hull or the
            // character, or facing up more than 0.75, so floor-like surfaces don't stop her. The
            // number of hits is limited by the size of _hits.
            int n = Physics.SphereCastNonAlloc(centre, reach, dir, _hits, step, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                if (h.collider == null || h.distance <= 0f) continue;
                var t = h.collider.transform;
                if (t.IsChildOf(_root)) continue;
                if (_motor != null && t.IsChildOf(_motor.transform)) continue;
                if (h.normal.y > 0.75f) continue;
                hit = h;
                return true;
            }
            return false;
        }
        /// <summary>
        /// While aboard, the rigidbody is made kinematic and moved to its seat, which is kept no
        /// lower than HisDeepest below sea. If it is over 12 m (144 squared) from the seat more
        /// than 0.5 s after seating, it was moved elsewhere, so he is put out where he stands, with
        /// no fade.
        /// </summary>
        void Pin(float dt)
        {
            if (!Resolve()) return;
            if (_in != In.Out)
            {
                var seatLocal = _in == In.Helm ? HelmSeat : RightSeat;
                var seat = _root.TransformPoint(seatLocal);
                seat.y = Mathf.Max(seat.y, SeaLevel - HisDeepest);
                if ((_prb.position - seat).sqrMagnitude > 12f * 12f && Time.time - _seatedAt > 0.5f)
                {
                    Debug.Log("[SWING] sub · he was moved out of her (a teleport): out where he was put");
                    Out(_prb.position, false, false);
                    return;
                }
                if (!_prb.isKinematic) { _prb.linearVelocity = Vector3.zero; _prb.isKinematic = true; }
                _prb.MovePosition(seat);
                _motor.FaceYaw(_yaw);
                _onDeck = false;
                return;
            }
            // Off board, two boxes in the hull's frame, one for the hull top and one for the sail,
            // decide whether he stands on deck.
            var local = _root.InverseTransformPoint(_prb.position);
            bool body = Mathf.Abs(local.x) < 0.9f && local.z > -3.0f && local.z < 3.3f
                        && local.y > 0.9f && local.y < 2.1f;
            bool sail = Mathf.Abs(local.x) < 0.6f && local.z > -0.7f && local.z < 2.1f
                        && local.y > 2.55f - 0.3f && local.y < 3.45f;
            _onDeck = (body || sail) && !_prb.isKinematic;
            if (_onDeck)
            {
                // Carry velocity is the hull's velocity plus the yaw spin ω × r; at 10°/s and 2 m
                // off the centre that adds about 0.35 m/s.
                var vel = _vel + Vector3.Cross(Vector3.up * (_yawRate * Mathf.Deg2Rad), _prb.position - _pos);
                SwingPlatformCarry.Carry(_prb, vel, _body, local);
            }
        }
        /// <summary>
        /// Boarding needs the sub idle with him outside: no film, fade or leave running, no other
        /// vehicle or seat, alive, and not holding while swimming unless suited.
        /// </summary>
        internal bool CanBoardNow()
        {
            if (_root == null || _in != In.Out || _film != null || _black > 0.01f || _leaveT >= 0f) return false;
            if (!Resolve() || SwingDriver.Active || SwingAircraft.Piloting || _motor.Seated) return false;
            if (SwingPlayerDamage.Dead) return false;
            if (SwingSwim.Holding && !SwingSwim.Suit) return false;
            return true;
        }
        /// <summary>
        /// Hatch box centred 3.375 m up and 0.8 m forward; its height grows with FloodDraft.
        /// </summary>
        internal Bounds HatchBounds() { return new Bounds(_root.TransformPoint(new Vector3(0f, 3.375f, 0.8f)), new Vector3(2.6f, FloodDraft + 0.95f, 3.4f)); }
        internal void BoardFromHatch() { BoardNow(In.Helm, Drive.Player); }
        /// <summary>
        /// Seat and drive are stored in fields that the deferred work reads when it runs. If the
        /// sub is at the pen berth at that moment, Leave starts with the same drive right after
        /// seating.
        /// </summary>
        void BoardNow(In seat, Drive drive)
        {
            if (!Resolve() || _root == null) return;
            if (_cutAway) LaserMend();
            _boardTo = seat;
            _boardDrive = drive;
            Dip(() =>
            {
                bool penBerth = AtPenBerth();
                SeatHim(_boardTo, _boardDrive);
                if (penBerth) Leave(_boardDrive, true);
            });
        }
        /// <summary>
        /// Storing the action replaces any one still pending in _underBlack.
        /// </summary>
        void Dip(Action work) { _underBlack = work; _blackWant = 1f; }
        /// <summary>
        /// Only when coming from outside does it clear lock-on, webs, seating and boats, freeze the
        /// rigidbody and hide his renderers and camera state; switching seats while aboard skips
        /// that. Pilot drive puts the pilot aboard and resets the route. The helm seat zeroes the
        /// controls.
        /// </summary>
        void SeatHim(In seat, Drive drive)
        {
            if (!Resolve()) return;
            if (_in == In.Out)
            {
                var lock0 = _motor.GetComponent<SwingLockOn>();
                if (lock0 != null && lock0.HasPoint) lock0.ClearPoint();
                var web = _motor.GetComponent<SwingWebSystem>();
                if (web != null) web.ReleaseAll();
                if (_motor.Seated) _motor.StandUp();
                SwingBoats.LetGo();
                if (!_prb.isKinematic) _prb.linearVelocity = Vector3.zero;
                _prb.isKinematic = true;
                _motor.ForgetSafePosition();
                HideHim(true);
                SaveCamera();
            }
            _in = seat;
            _drive = drive;
            _seatedAt = Time.time;
            _outPrev = true;
            if (drive == Drive.Pilot)
            {
                _pilotAboard = true;
                _arrived = false;
                _route.Clear();
                _wp = 0;
            }
            if (seat == In.Helm) { _thrSet = 0f; _vertSet = 0f; _rudSet = 0f; }
            _prb.position = _root.TransformPoint(seat == In.Helm ? HelmSeat : RightSeat);
            SwingSfx.Sea("sub_hatch", _root.TransformPoint(HatchLocal), 1f, 10f);
            _hatchWant = 0f; _hatchOpen = 1f;
            ShowStandIns();
            // A negative _helmView becomes 1; otherwise the previous view is kept.
            _helmView = _helmView < 0 ? 1 : _helmView;
            _camHas = false;
            Debug.Log("[SWING] sub · aboard, " + (seat == In.Helm ? "at the helm" : "in the right seat, the pilot driving") + " — W/S throttle, A/D helm, SPACE/SHIFT rise/dive, L lights, C view, F out");
            try { Boarded?.Invoke(drive == Drive.Pilot); } catch (Exception ex) { Debug.LogException(ex); }
        }
        /// <summary>
        /// With dip, it copies at and swim into locals and reruns itself without dip under the
        /// black; the early return makes a second call harmless. Player drive becomes Hold, and the
        /// berth is recorded at the current pose, submerged if ballast &gt; 0.5, so she stays where
        /// she was left.
        /// </summary>
        void Out(Vector3 at, bool swim, bool dip)
        {
            if (_in == In.Out) return;
            if (dip) { var a = at; bool s = swim; Dip(() => Out(a, s, false)); return; }
            StopLeaving();
            _in = In.Out;
            if (_drive == Drive.Player) _drive = Drive.Hold;
            if (_drive == Drive.Hold)
            {
                _berthAt = _pos;
                _berthYaw = _yaw;
                _berthUnder = _ballast > 0.5f;
                _thrSet = 0f;
            }
            _ride = RideKind.None;
            Restore();
            if (_prb != null)
            {
                _prb.isKinematic = false;
                _prb.position = at;
                _motor.transform.position = at;
                _prb.linearVelocity = swim ? Vector3.up * 0.3f : Vector3.zero;
                _motor.ForgetSafePosition();
                _motor.FaceYaw(_yaw);
                // The camera is turned the shortest way to match the hull's heading, as he is.
                if (_camRig != null) _camRig.AddYawDegrees(Mathf.DeltaAngle(_camRig.CameraYawDegrees, _yaw));
            }
            SwingSfx.Sea("sub_hatch", _root.TransformPoint(HatchLocal), 1f, 10f);
            _hatchOpen = 1f; _hatchWant = 0f;
            Debug.Log("[SWING] sub · out, " + (swim ? "into the water" : "on his feet")
                      + " at (" + at.x.ToString("0.0") + ", " + at.y.ToString("0.0") + ", " + at.z.ToString("0.0") + ")");
            try { Left?.Invoke(); } catch (Exception ex) { Debug.LogException(ex); }
        }
        /// <summary>
        /// ShowStandIns runs after the figure is hidden; with _in at Out it keeps him hidden and
        /// only updates the pilot.
        /// </summary>
        void Restore()
        {
            HideHim(false);
            RestoreCamera();
            if (_him != null) _him.Show(false);
            ShowStandIns();
        }
        /// <summary>
        /// Ignored while leaving. In the pen, he goes out at the pen's exit point. Surfaced with
        /// ballast under 0.6, it casts rays down from 4 m up, left side first, at 2.2, 3.0, 3.8,
        /// 4.6 and 5.4 m, for ground not on the hull, 0.3–4 m above water with a normal y ≥ 0.7.
        /// With none found, he steps onto the deck behind the sail.
        /// </summary>
        internal void AskOut()
        {
            if (_leaveT >= 0f) return;
            if (UpInThePen()) { Out(_pen.outAt + Vector3.up * 0.06f, false, true); return; }
            var hatch = _root.TransformPoint(HatchLocal);
            if (hatch.y > _water + 0.15f && _ballast < 0.6f)
            {
                var right = _root.right;
                for (int side = -1; side <= 1; side += 2)
                    for (float reach = 2.2f; reach <= 5.5f; reach += 0.8f)
                    {
                        var at = _pos + right * (side * reach) + Vector3.up * 4f + _root.forward * 0.6f;
                        if (Physics.Raycast(at, Vector3.down, out var hit, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                            && !hit.collider.transform.IsChildOf(_root)
                            && hit.point.y >= _water + 0.3f && hit.point.y <= _water + 4f && hit.normal.y >= 0.7f)
                        { Out(hit.point + Vector3.up * 0.06f, false, true); return; }
                    }
                var wet = _root.TransformPoint(new Vector3(0f, 1.26f, -1.2f));
                Out(wet, false, true);
                return;
            }
            // Submerged, he needs the suit and a hatch no deeper than HisDeepest less 0.5 m;
            // otherwise a message shows for 3 s.
            if (!SwingSwim.Suit) { _sayUntil = Time.unscaledTime + 3f; _say = "SURFACE FIRST: NOT WITHOUT A POWER DOWN HERE"; SwingSfx.Ui("ui_back"); return; }
            if (hatch.y < SeaLevel - HisDeepest + 0.5f) { _sayUntil = Time.unscaledTime + 3f; _say = "TOO DEEP TO GO OUT: TAKE HER UP"; SwingSfx.Ui("ui_back"); return; }
            Out(hatch + Vector3.up * 1.1f, true, true);
            _bubbleBurstAt = hatch;
        }
        /// <summary>
        /// A second hide call returns early, so the saved enabled states are never overwritten by
        /// hidden ones. Unhiding restores each renderer's saved state and drops the cache.
        /// </summary>
        void HideHim(bool hide)
        {
            if (_motor == null) return;
            if (hide)
            {
                if (_hide != null) return;
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++) { _hideWas[i] = _hide[i] != null && _hide[i].enabled; if (_hide[i] != null) _hide[i].enabled = false; }
                SwingCutscene.HidesHim = true;
            }
            else
            {
                if (_hide == null) return;
                for (int i = 0; i < _hide.Length; i++) if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
                _hide = null;
                SwingCutscene.HidesHim = false;
            }
        }
    }
}
