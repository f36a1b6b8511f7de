using UnityEngine;
using Swing.Net;

namespace Swing.UnityPort
{
    /// Slow-mo replay after a shot: the old game's bullet cam, in beats.
    /// Slow in → the camera flies with the bullet → let-go orbit on the body.
    [DefaultExecutionOrder(2000)]
    public sealed class SwingBulletCam : MonoBehaviour
    {
        public delegate bool Probe(out Vector3 pos, out Vector3 vel);

        public static bool Active => _inst && _inst._on;
        public static int Mode = 2;
        public static bool Music = true;
        public static bool Riding => Active && !_inst._still; // the camera is actually being driven
        /// <summary>
        /// Fire stays held for 0.35 s of real time after the cut ends; _endedAt starts far back so
        /// nothing is held at startup.
        /// </summary>
        public static bool HoldsFire => Active || Time.unscaledTime - _endedAt < 0.35f; // and a moment after: no stray shot on the way out
        private static float _endedAt = -9f;
        public static bool HoldUntilPressed;
        private bool _still;
        private float _prevScale = 1f;

        private const float PointBlank = 12f; // shots aimed closer than this keep the shooter's own camera


        private const float Slow = 0.2f;
        private const float Hold = 4.5f;
        private const float KillCooldown = 10f;
        private const float KillLength = 1.3f;
        private const float Clearance = 0.45f;
        private const float MinOrbit = 2.2f;
        private static float _lastKillShot = -99f;
        private static float _stungAt = -9f;
        private static SwingBulletCam _inst;
        private bool _on, _landed, _killShot;
        private Probe _probe;
        private bool _rtWas;
        private float _landedAt, _killAt, _fov0;
        private float _swingAt;
        private Vector3 _pos, _vel, _hit, _dir = Vector3.forward, _camPos, _killSide;
        private Camera _cam;
        private SwingInput _input;
        private bool _orbitSet, _touched;
        private float _orbYaw, _orbPitch, _orbDist;
        private System.Func<Vector3> _focus; // the dropped body, when there is one
        private Vector3 _focusPos, _off;
        private SwingCameraRig _rig;
        private Vector2 _look0; // the player's own camera look, restored after the ride

        // Shared buffer for the ray and sphere casts.
        private static readonly RaycastHit[] _hits = new RaycastHit[32];
        private const float StingGap = 3f;   // and not again inside this: a burst is one sting

        /// The kill hit: slide sideways around the dropped body instead of chasing the bullet.
        public static void KillShot(Vector3 at, Vector3 shotDir, bool head)
        {
            // The kill cut needs the full bullet-cam mode, and never runs in a networked room.
            if (Mode < 2 || SwingNet.InRoom || Active || Time.unscaledTime - _lastKillShot < KillCooldown) return;
            if (!head && Random.value > 0.34f) return; // a body kill only sometimes gets the cut
            if (!_inst) _inst = new GameObject("~SwingBulletCam").AddComponent<SwingBulletCam>();
            _lastKillShot = Time.unscaledTime;
            _inst.BeginKill(at, shotDir);
        }

        // The body nearest the hit, as a function that keeps tracking it; null when there is none.
        private static System.Func<Vector3> FindBody(Vector3 hit)
        {
            // Distances are compared squared; each later group only wins if it is closer than the
            // best so far.
            float best = 9f; // 3 m, squared: beyond that it's another body over there
            System.Func<Vector3> pick = null;
            foreach (var dm in Object.FindObjectsByType<SwingFleshDummy>(FindObjectsSortMode.None))
            {
                float d = Mathf.Min((dm.Head - hit).sqrMagnitude, (dm.Feet + Vector3.up - hit).sqrMagnitude);
                // The closure re-reads the dummy every frame and falls back to the hit point once
                // the object is destroyed.
                if (d < best) { best = d; var keep = dm; pick = () => keep ? keep.Head + Vector3.down * 0.45f : hit; }
            }
            // Opponents, downed actors and bystanders, all in body units scaled to metres.
            var dir = Object.FindAnyObjectByType<SwingOpponentDirector>();
            if (dir != null && dir.Opponents != null) foreach (var o in dir.Opponents)
            {
                if (o == null || o.populationDisabled) continue;
                // Opponent and bystander positions are in body units; dividing by 6.76 gives
                // metres, the inverse of the scaling in RoomFor.
                float d = (o.N[1].pos / 6.76f - hit).sqrMagnitude; // node 1: the torso
                if (d < best) { best = d; var keep = o; pick = () => keep.N[1].pos / 6.76f; }
            }
            foreach (var a in SwingActor.All)
            {
                if (a == null || !a.Down) continue;
                float d = Mathf.Min((a.Body - hit).sqrMagnitude, (a.Chest - hit).sqrMagnitude);
                if (d < best) { best = d; var keep = a; pick = () => keep ? keep.Body : hit; }
            }

            var civs = SwingBystanders.Instance ? SwingBystanders.Instance.Civs : null;
            if (civs != null) foreach (var c in civs)
            {
                if (c == null || !c.root) continue;
                // A chest near the origin (squared length up to 1) is treated as unset, and the
                // feet position lifted 1.2 m stands in for it.
                float d = ((c.chest.sqrMagnitude > 1f ? c.chest / 6.76f : c.pos / 6.76f + Vector3.up * 1.2f) - hit).sqrMagnitude;
                if (d < best) { best = d; var keep = c; pick = () => keep.chest.sqrMagnitude > 1f ? keep.chest / 6.76f : keep.pos / 6.76f + Vector3.up * 1.2f; }
            }
            return pick;
        }

        private static void Sting()
        {
            if (!Music || Time.unscaledTime - _stungAt < StingGap) return; // close hits are one sting between them
            _stungAt = Time.unscaledTime;
            SwingSfx.KillSting();
        }

        private void BeginKill(Vector3 at, Vector3 shotDir)
        {
            _cam = Camera.main;
            if (!_cam) return;
            Sting();
            // Only the first start of a ride saves time scale, field of view and look, so a cut
            // that interrupts a ride still restores the player's original view.
            if (!_on)
            {
                _prevScale = Time.timeScale;
                _fov0 = _cam.fieldOfView;
                if (!_rig) _rig = FindFirstObjectByType<SwingCameraRig>();
                if (_rig) _look0 = _rig.LookNow;
            }
            _on = true;
            _still = false;
            _killShot = true;
            _landed = true;
            _killAt = _landedAt = Time.unscaledTime;
            _hit = at;
            _focus = FindBody(at);
            _focusPos = at;

            Vector3 flat = shotDir;
            flat.y = 0f;
            // The side is perpendicular to the flattened shot and picked left or right at random;
            // a vertical shot falls back to world forward.
            _killSide = Vector3.Cross(Vector3.up, flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward).normalized * (Random.value < 0.5f ? 1f : -1f);
            _camPos = at + _killSide * 3.2f + Vector3.up * 0.9f - (flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward) * 1.2f;

            Time.timeScale = 0.25f;
            // The physics step shrinks with the time scale so simulation stays smooth in slow
            // motion: 0.005 s at 0.25 is 0.02 s of real time.
            Time.fixedDeltaTime = 0.005f;
            if (!_input) { var m = FindFirstObjectByType<SwingPlayerMotor>(); if (m) _input = m.GetComponent<SwingInput>(); }
        }

        public static void Follow(Probe probe, float aimDistance = 999f)
        {
            if (Mode < 1 || SwingNet.InRoom) return; // no bullet cam in a networked room
            if (!_inst) _inst = new GameObject("~SwingBulletCam").AddComponent<SwingBulletCam>();
            // Set before Begin so a point-blank shot runs the timing but never moves the camera.
            _inst._still = aimDistance < PointBlank;
            _inst.Begin(probe);
        }

        private void Begin(Probe probe)
        {
            _cam = Camera.main;
            if (!_cam || probe == null) return;
            if (!probe(out _pos, out _vel)) return; // gone already: nothing worth watching

            if (!_on)
            {
                _prevScale = Time.timeScale;
                _fov0 = _cam.fieldOfView;
                if (!_rig) _rig = FindFirstObjectByType<SwingCameraRig>();
                if (_rig) _look0 = _rig.LookNow;
            }
            _probe = probe;
            _on = true;
            _landed = false;
            _orbitSet = false;
            // Starting as held means a trigger still down from the shot doesn't count as a fresh
            // press and end the ride at once.
            _rtWas = true;
            _dir = _vel.sqrMagnitude > 0.0001f ? _vel.normalized : _cam.transform.forward;
            _camPos = _pos - _dir * 2.5f;

            Time.timeScale = Slow;
            Time.fixedDeltaTime = 0.004f;
            if (!_input) { var m = FindFirstObjectByType<SwingPlayerMotor>(); if (m) _input = m.GetComponent<SwingInput>(); }
        }

        private void End()
        {
            if (!_on) return;
            var keepView = !_still; // the ride took over the camera: give the shooter's own view back
            _on = false;
            _probe = null;
            // Backdating by 0.3 s leaves only about 0.05 s of held fire after a kill cut.
            _endedAt = _killShot ? Time.unscaledTime - 0.3f : Time.unscaledTime; // a kill cut holds fire for less time after it
            _killShot = false;
            if (_rig && keepView) _rig.SnapLook(_look0.x, _look0.y);
            // A saved scale near zero, such as a paused game, would leave the world frozen, so it
            // restores to 1 instead.
            Time.timeScale = _prevScale <= 0.01f ? 1f : _prevScale;
            Time.fixedDeltaTime = 0.02f * Time.timeScale;
            if (_cam && keepView) _cam.fieldOfView = _fov0;
        }

        private void LateUpdate()
        {
            if (!_on) return;
            if (!_cam) { End(); return; }

            if (_killShot)
            {
                float age = Time.unscaledTime - _killAt;
                // Presses in the first 0.15 s are ignored so the shot's own button can't skip the
                // cut.
                if ((age > 0.15f && AnyPressed()) || age > KillLength) { End(); return; }
                // 1 - exp(-dt*k) gives smoothing that doesn't depend on frame rate.
                if (_focus != null) _focusPos = Vector3.Lerp(_focusPos, _focus(), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));
                Vector3 kAnchor = _focusPos + _killSide * Mathf.Lerp(3.2f, 2.4f, age / KillLength) + Vector3.up * 0.8f;
                _camPos = Vector3.Lerp(_camPos, KeepClear(_focusPos, kAnchor, Clearance), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));
                _camPos = KeepClear(_focusPos, _camPos, 0f); // and never inside a wall
                _cam.transform.SetPositionAndRotation(_camPos, Quaternion.LookRotation((_focusPos - _camPos).normalized, Vector3.up));
                _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, 50f, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));
                return; // the fly and orbit states don't run for this flavor of cut
            }
            // A fresh press of the right trigger ends the cut at once.
            bool bossSwing = _input && _input.WallRunRightHeld;
            bool cut = bossSwing && !_rtWas; // only the press counts, not a trigger still held from the shot
            _rtWas = bossSwing;
            if (cut) { End(); return; }
            // The 0.25 s wait after landing likewise keeps a press from the flight from ending the
            // orbit.
            if (_landed && Time.unscaledTime - _landedAt > 0.25f && AnyPressed()) { End(); return; }

            float dt = Time.unscaledDeltaTime;
            if (!_landed)
            {
                bool alive = _probe(out Vector3 np, out Vector3 nv);
                if (nv.sqrMagnitude > 0.0001f) _dir = Vector3.Slerp(_dir, nv.normalized, 1f - Mathf.Exp(-dt * 10f));
                _pos = np;

                if (!alive) // hit something: begin the stop and lock the eye on it
                {
                    _landed = true; _landedAt = Time.unscaledTime; _hit = np;
                    _focus = FindBody(np);
                    _focusPos = np;
                    if (_focus != null) Sting(); // a body was hit: play the sting
                    _off = Vector3.zero;
                    // With no body, the orbit is offset 0.5 m off the struck surface so it doesn't
                    // centre inside the wall.
                    if (_focus == null && Physics.Raycast(np - _dir * 0.6f, _dir, out var hhit, 1.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        _off = hhit.normal * 0.5f;
                    Time.timeScale = 0.15f;
                    Time.fixedDeltaTime = 0.003f;
                }
            }

            Vector3 side = Vector3.Cross(Vector3.up, _dir).normalized; // to the right of the flight line
            Vector3 tgt, look, anchor;
            if (!_landed)
            {
                tgt = _pos - _dir * 2.2f + side * 0.45f + Vector3.up * 0.25f; // alongside, flying with it
                look = _pos + _dir * 6f;
                anchor = _pos;
                _camPos = Vector3.Lerp(_camPos, KeepClear(_pos, tgt, Clearance), 1f - Mathf.Exp(-dt * 25f));
            }
            else
            {
                float age = Time.unscaledTime - _landedAt;
                if (!_orbitSet) // start behind the flight line and to its right, a little above the body
                {
                    _orbitSet = true;
                    _touched = false;
                    Vector3 start = -_dir * 4.8f + side * 1.6f;
                    // Yaw is taken from the start offset so Quaternion.Euler(pitch, yaw)
                    // reproduces that direction.
                    _orbYaw = Mathf.Atan2(start.x, start.z) * Mathf.Rad2Deg;
                    _orbPitch = -14f;
                    _orbDist = 5.2f;
                }

                Vector2 look2 = _input ? _input.Look : Vector2.zero;
                if (look2.sqrMagnitude > 0.01f) _touched = true;
                if (_touched) // the player has the shot: their right stick turns the orbit
                {
                    _orbYaw += look2.x * 140f * dt;
                    // Pitch is held between -75 and 8 degrees so the camera can't flip over the
                    // top or dig far below the body.
                    _orbPitch = Mathf.Clamp(_orbPitch - look2.y * 100f * dt, -75f, 8f);
                }
                else _orbYaw += 10f * dt;

                if (_focus != null) _focusPos = Vector3.Lerp(_focusPos, _focus(), 1f - Mathf.Exp(-dt * 6f));
                anchor = _focusPos + _off;
                // Outdoors, when something cuts the orbit short, swing it round to a more open side.
                bool atHole = !_touched && Time.unscaledTime >= _swingAt && !RoomFor(anchor, out _);
                if (atHole && Reach(anchor, _focusPos + Quaternion.Euler(_orbPitch, _orbYaw, 0f) * (Vector3.forward * _orbDist)) < MinOrbit)
                {
                    _swingAt = Time.unscaledTime + 0.25f; // turn in steps, not every frame
                    float keepYaw = _orbYaw, keepPitch = _orbPitch, best = 0f;
                    // walk round the compass and up: the most open direction gets the camera
                    for (int step = 1; step <= 6 && best < _orbDist - 0.1f; step++)
                    for (int s = -1; s <= 1; s += 2)
                    foreach (float p in new[] { _orbPitch, -35f })
                    {
                        float y = _orbYaw + s * step * 30f;
                        float r = Reach(anchor, _focusPos + Quaternion.Euler(p, y, 0f) * (Vector3.forward * _orbDist));
                        if (r > best + 0.05f) { best = r; keepYaw = y; keepPitch = p; }
                    }
                    _orbYaw = keepYaw; _orbPitch = keepPitch;
                }

                Vector3 orbit = Quaternion.Euler(_orbPitch, _orbYaw, 0f) * (Vector3.forward * _orbDist);
                tgt = _focusPos + orbit;
                look = _focusPos;

                bool viewing = HoldUntilPressed || _touched;
                // Time returns to normal over the last second of the hold: at 4.0 s the scale is
                // 0.15, at 4.5 s it is 1, eased by the square.
                float rampDown = viewing ? 0f : Mathf.InverseLerp(Hold - 1f, Hold, age);
                Time.timeScale = Mathf.Lerp(0.15f, 1f, rampDown * rampDown);
                Time.fixedDeltaTime = 0.02f * Time.timeScale;
                _camPos = Vector3.Lerp(_camPos, KeepClear(anchor, tgt, Clearance), 1f - Mathf.Exp(-dt * (_touched ? 14f : 4f)));

                // While held or steered by the player the ride never times out; only a press ends
                // it.
                if (age > Hold && !viewing) { End(); return; }
            }

            if (_still) return; // point blank: the shooter's own camera stays on
            _camPos = KeepClear(anchor, _camPos, 0f); // no pose ever sits inside a wall
            _cam.transform.SetPositionAndRotation(_camPos, Quaternion.LookRotation((look - _camPos).normalized, Vector3.up));
            _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, 58f, 1f - Mathf.Exp(-dt * 8f));
        }

        // The city-box room the point (in metres) stands in, if any.
        private static bool RoomFor(Vector3 metres, out SwingCityBoxes.Room room)
        {
            // Room lookup works in body units, so metres are scaled up by 6.76 with a 3-unit
            // tolerance.
            room = SwingCityBoxes.RoomAt(metres * 6.76f, 3f);
            return room != null;
        }

        // How far the camera can sit from the anchor before the world stops it.
        private float Reach(Vector3 anchor, Vector3 cam)
        {
            // The probe sphere is at least 0.16 m and wider than the near clip, so the near plane
            // can't poke through geometry.
            float r = Mathf.Max(0.16f, _cam.nearClipPlane * 1.8f);
            Vector3 v = cam - anchor;
            float total = v.magnitude, free = total;
            if (total < 1e-3f) return 0f;
            int n = Physics.SphereCastNonAlloc(anchor, r, v / total, _hits, total, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_hits[i].distance > 0f && _hits[i].distance < free && IsWorld(_hits[i])) free = _hits[i].distance;
            return free;
        }

        // Keeps the camera out of walls: inside a room it is clamped to the room, open on the window
        // side; outdoors it stays above ground and water and short of anything between it and the anchor.
        private Vector3 KeepClear(Vector3 anchor, Vector3 cam, float over)
        {
            float r = Mathf.Max(0.16f, _cam.nearClipPlane * 1.8f); // the swept sphere's radius
            if (RoomFor(anchor, out var room))
            {
                float pad = r + 0.05f;
                // A positive margin marks the soft target pass; the zero-margin final pass is the
                // one that may leave through the window.
                bool outside = over > 0f;
                // the ride clamps in at every wall of its room but its own window; the orbit only where it would leave through one
                cam.x = room.window == 0 && !outside ? Mathf.Min(cam.x, room.maxX / 6.76f - pad) : room.window == 1 && !outside ? Mathf.Max(cam.x, room.minX / 6.76f + pad) : Mathf.Clamp(cam.x, room.minX / 6.76f + pad, room.maxX / 6.76f - pad);
                cam.z = room.window == 2 && !outside ? Mathf.Min(cam.z, room.maxZ / 6.76f - pad) : room.window == 3 && !outside ? Mathf.Max(cam.z, room.minZ / 6.76f + pad) : Mathf.Clamp(cam.z, room.minZ / 6.76f + pad, room.maxZ / 6.76f - pad);
                cam.y = Mathf.Clamp(cam.y, room.floor / 6.76f + pad, room.ceil / 6.76f - pad); // between the room's floor and ceiling
                return cam;
            }
            // Outdoors the camera keeps at least its sphere's radius above the ground.
            over = Mathf.Max(over, r); // outside the box the whole swept sphere stands on the surface, not on the centre line
            // The ground under the camera: the highest world hit straight down from above the higher of the two ends.
            float floor = float.NegativeInfinity;
            float top = Mathf.Max(cam.y, anchor.y) + 0.1f;
            int dn = Physics.RaycastNonAlloc(new Vector3(cam.x, top, cam.z), Vector3.down, _hits, top - cam.y + over, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < dn; i++) if (IsWorld(_hits[i])) floor = Mathf.Max(floor, _hits[i].point.y);
            float ground = SwingCityBoxes.StreetSurfaceHeightAt(cam.x * 6.76f, cam.z * 6.76f) / 6.76f;
            // The street floor only applies when the anchor itself is at street level, so a target
            // below it, such as underwater, can still be reached.
            if (anchor.y > ground - 0.5f) floor = Mathf.Max(floor, ground); // on the street: don't drop below it
            // over water: stay above the sunken waterline
            if (!SwingOcean.IsLand(cam.x * 6.76f, cam.z * 6.76f) && !SwingStoryLair.DryAt(cam))
            {
                floor = Mathf.Max(floor, -2.0710058f + SwingOcean.HeightAt(cam.x, cam.z));
            }
            if (cam.y < floor + over) cam.y = floor + over;

            Vector3 v = cam - anchor;
            float total = v.magnitude;
            if (total < 1e-3f) return cam;
            float free = total;
            int n = Physics.SphereCastNonAlloc(anchor, r, v / total, _hits, total, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_hits[i].distance > 0f && _hits[i].distance < free && IsWorld(_hits[i])) free = _hits[i].distance;
            // The negated test also returns early if free is NaN.
            if (!(free < total)) return cam;
            // At least 0.1 m is kept from the anchor so the look direction never goes to zero.
            return anchor + v / total * Mathf.Max(0.1f, free);
        }

        private static bool IsWorld(RaycastHit h)
        {
            // Small loose physics props don't count, and neither do the stand-in dummies.
            if (h.rigidbody != null && !h.rigidbody.isKinematic && h.collider.bounds.size.sqrMagnitude < 4f) return false;
            return h.collider.GetComponentInParent<SwingFleshDummy>() == null;
        }

        // Any button or key the players reach for cuts the ride short, like the old game.
        private static bool AnyPressed()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.anyKey.wasPressedThisFrame) return true;
            var mo = UnityEngine.InputSystem.Mouse.current;
            if (mo != null && (mo.leftButton.wasPressedThisFrame || mo.rightButton.wasPressedThisFrame)) return true;
            var gp = UnityEngine.InputSystem.Gamepad.current;
            if (gp != null)
            {
                foreach (var c in gp.allControls)
                    if (c is UnityEngine.InputSystem.Controls.ButtonControl b && b.wasPressedThisFrame
                        && c.parent is not UnityEngine.InputSystem.Controls.StickControl) return true;
            }
            return false;
        }

        private void Update()
        {
            if (!_on || _killShot) return; // the kill cut has no prompt to offer
            SwingHud.Prompt(_landed ? SwingAsk.Press(SwingBtn.Any, "ANY", "BACK") : SwingAsk.Fire("BACK"), SwingHud.Pri.Interact);
        }

        /// <summary>
        /// Disabling mid-ride still restores time scale and camera.
        /// </summary>
        private void OnDisable() => End();
    }
}
