/*
 * Draws the sub's sonar scope with immediate-mode GUI, gives network code static hooks to read her
 * screw speed, place her and copy her hull, and runs her scripted exit from the pen. Sonar plots
 * everything by range and bearing through Polar and Dot, on textures built by Disc. Leave starts
 * an exit only at the pen berth; it builds the rounded path with LeavePath and sets _leaveT to 0.
 * StepLeave then lowers her down the shaft for 3.7 s and runs her along the path, with Moved
 * syncing her motion state each step, until EndLeave sets _leaveT back to -1. A cutscene can
 * follow the exit, and skipping it jumps straight to the end through JumpOutOfPen, while
 * KeepUnderTheKeel and UpInThePen hold her under the steamer's keel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        // ---------- her sonar ---------------------------------------------
        private void Sonar(Vector2 c, float R, float K)
        {
            // the sea: a dark disc with its bearing rings, over a frame
            SwingUI.Plate(new Rect(c.x - R - Cell * K, c.y - R - Cell * K, (R + Cell * K) * 2, (R + Cell * K) * 2 + 22 * K), .45f);
            // Three layers share the same centre: the dark disc at full radius, a ring on its rim,
            // and a fainter ring of half the size, which marks half of LeftBehind.
            GUI.color = new Color(.04f, .16f, .20f, .85f);
            GUI.DrawTexture(new Rect(c.x - R, c.y - R, R * 2, R * 2), _disc);
            GUI.color = new Color(.30f, .9f, .75f, .55f);
            GUI.DrawTexture(new Rect(c.x - R, c.y - R, R * 2, R * 2), _ring);
            GUI.color = new Color(.30f, .9f, .75f, .30f);
            GUI.DrawTexture(new Rect(c.x - R * 0.5f, c.y - R * 0.5f, R, R), _ring);

            // Nine rays from -60° to +60° of her bow in 15° steps, each probed at 20, 50, 80, 110
            // and 140 m. The break leaves only the range loop, so each ray marks its nearest hit
            // and no more.
            if (SwingOpenSea.Ready && _ballast > 0.5f)      // only while she's at sea
                for (int k = -60; k <= 60; k += 15)
                    for (int r = 20; r <= 140; r += 30)
                    {
                        // k is already a bearing off her bow, so it goes straight into Polar with
                        // no DeltaAngle; positive k turns toward +x, which Polar draws to the
                        // right.
                        var d = Quaternion.Euler(0, _yaw + k, 0) * Vector3.forward * r;
                        var w = _pos + d;
                        // A hit is where the bed here rises above 3.2 m below her (1.2 + 2), or
                        // where SwingOcean reports land at the position scaled by U.
                        if (SwingOpenSea.BedY(w.x, w.z) > _pos.y - 1.2f - 2f ||    // she's over the wall here
                            SwingOcean.IsLand(w.x * U, w.z * U))
                        { Dot(c + Polar(k, r / LeftBehind * R), 5 * K, new Color(1f, .3f, .22f, .85f)); break; }
                    }

            // _boatsNear is handed to SwingBoats.MapBoats before being read; Free reads the same
            // list.
            SwingBoats.MapBoats(_boatsNear);
            foreach (var b in _boatsNear)
            {
                var d = b.at - _pos; d.y = 0;
                float m = d.magnitude;
                // Boats beyond LeftBehind or closer than 3 m are not drawn.
                if (m > LeftBehind || m < 3f) continue;
                // Atan2(x, z) gives a world bearing with 0 along +z, and DeltaAngle makes it
                // relative to her yaw in -180..180. With yaw 90 and a boat due +z, the bearing is
                // -90 and the dot sits left. Dot size is a quarter of boat length clamped to 3..8,
                // so a 20 m boat gets 5.
                Dot(c + Polar(Mathf.DeltaAngle(_yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg), m / LeftBehind * R),
                    Mathf.Clamp(b.length * .25f, 3, 8) * K, new Color(.9f, .95f, 1, .9f));
            }

            // Mark pins out-of-range positions to the rim, so the old pier and her home berth
            // always show.
            if (OldPier(out Vector3 op, out float oy))
                Mark(c, R, op, LeftBehind, new Color(1f, .78f, .25f), K);
            if (_berthKnown)
                Mark(c, R, _homeBerth, LeftBehind, new Color(.4f, .75f, 1), K);

            // the sweep: fast for a few seconds after a ping, slow otherwise
            float sincePing = Time.unscaledTime - _pingShow;
            // The angle is total unscaled time times the rate, not a running sum, so at 3 s after
            // a ping the line jumps to the slow rate's angle. Slow, at t = 100 s it is 7000 % 360
            // = 160°.
            float sweep = Time.unscaledTime * (sincePing < 3f ? 360f : 70f);
            // The rotation is applied to GUI.matrix, so it must be restored after the sweep line
            // or everything drawn after it would be drawn rotated too.
            var matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(sweep % 360f, c);
            GUI.color = new Color(.4f, 1, .8f, sincePing < 3f ? .8f : .4f);
            GUI.DrawTexture(new Rect(c.x - 1 * K, c.y - R, 2 * K, R), Texture2D.whiteTexture);
            GUI.matrix = matrix;

            GUI.color = Color.white;
            // Her own mark: the disc stretched to 6 by 18 K, long along screen-up, which is her
            // bow.
            GUI.DrawTexture(new Rect(c.x - 3 * K, c.y - 9 * K, 6 * K, 18 * K), _disc);
            var compass = new[] { "N", "E", "S", "W" };
            for (int i = 0; i < 4; i++)
            {
                // Each letter's world bearing (N 0, E 90, ...) is made relative to her yaw, so the
                // card turns as she does; letters sit at about 0.82 R, and N is drawn red.
                Vector2 p = c + Polar(Mathf.DeltaAngle(_yaw, i * 90f), R + .01f) * .82f;
                SwingUI.Text(new Rect(p.x - 12 * K, p.y - 10 * K, 24 * K, 20 * K), compass[i], 16, i == 0 ? new Color(1, .45f, .35f) : new Color(.8f, .92f, .95f, .9f), TextAnchor.MiddleCenter, true);
            }
            GUI.color = Color.white;
            // her heading as a number: the compass card marks N/E/S/W, which is a bearing shape, not a degree.
            SwingUI.Text(new Rect(c.x - 80 * K, c.y + R + 2 * K, 160 * K, 20 * K), "HDG " + Mathf.RoundToInt(Mathf.Repeat(_yaw, 360f)).ToString("000") + "°", 16, new Color(.8f, .92f, .95f, .9f), TextAnchor.MiddleCenter, true);
        }

        /// <summary>A position on the scope: range/bearing from her, clamped to the ring beyond <paramref name="range"/>.</summary>
        private void Mark(Vector2 c, float R, Vector3 at, float range, Color col, float K)
        {
            var d = at - _pos; d.y = 0;
            float dist = d.magnitude;
            float ang = Mathf.DeltaAngle(_yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            // With a range of 200, a target 100 m off lands at R/2; one 300 m off sits on the rim
            // with a 7 K dot instead of 9 K.
            float rr = dist > range ? R : dist / range * R;
            Dot(c + Polar(ang, rr), (dist > range ? 7f : 9f) * K, col);
        }

        /// <summary>Bearing and range → screen offset (bearing 0 is screen-up).</summary>
        private static Vector2 Polar(float bearing, float r)
        {
            float rad = bearing * Mathf.Deg2Rad;
            // Sine gives x and minus cosine gives y because GUI y grows downward: bearing 0 gives
            // (0, -r), and bearing 90 gives (r, 0).
            return new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)) * r;
        }

        /// <summary>
        /// Draws the disc texture as a square of side d centred on p, tinted col, then resets the
        /// tint to white for later draws.
        /// </summary>
        private void Dot(Vector2 p, float d, Color col)
        {
            GUI.color = col;
            GUI.DrawTexture(new Rect(p.x - d * .5f, p.y - d * .5f, d, d), _disc);
            GUI.color = Color.white;
        }

        private static Texture2D Disc(int n, bool ring)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = ring ? "Sonar ring (sub)" : "Sonar disc (sub)" };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance of the pixel centre from the texture centre in units of half the
                    // size: 0 at the middle and 1 at the middle of each edge.
                    float d = new Vector2(x + .5f - n * .5f, y + .5f - n * .5f).magnitude / (n * .5f);
                    // The ring is fully opaque at d = .97 and fades out within 2/n of it, about
                    // one pixel each way; the disc is solid inside and fades over its outer 4/n,
                    // about two pixels. For n = 64 the ring peaks about 31 pixels out.
                    float a = ring ? Mathf.Clamp01(1 - Mathf.Abs(d - .97f) * n * .5f) : Mathf.Clamp01((1 - d) * n * .25f);
                    // White pixels carry only alpha, so GUI.color sets the colour when drawn.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            // Apply uploads the pixel array to the GPU; without it the texture would not show
            // them.
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }

        // ---------- network -----------------------------------------------
        public static float NetRpm => _it != null ? _it._rpm : 0f;

        /// <summary>
        /// Refuses while InUse, and takes only the yaw from rot.
        /// </summary>
        public static bool NetPlace(Vector3 at, Quaternion rot)
        {
            var sub = _it;
            if (sub == null || sub._root == null || sub.InUse) return false;
            sub.Place(at, rot.eulerAngles.y);
            return true;
        }

        /// <summary>A bare visual copy of her hull under <paramref name="parent"/>: no hatch, physics, lights or sound.</summary>
        public static Transform NetCopy(Transform parent)
        {
            var sub = _it;
            if (sub == null || sub._root == null) return null;
            // The source is made inactive before Instantiate so the copy starts inactive and its
            // components do not wake while hatch, physics, lights and sound are still on it. The
            // source then returns to whatever active state it had.
            bool wasActive = sub._root.gameObject.activeSelf;
            sub._root.gameObject.SetActive(false);
            var copy = Instantiate(sub._root.gameObject, parent);
            sub._root.gameObject.SetActive(wasActive);
            copy.name = "NetSub";
            // DestroyImmediate removes these before SetActive(true), so none of them ever runs on
            // the copy.
            foreach (var hatch in copy.GetComponentsInChildren<SwingSubHatch>(true)) DestroyImmediate(hatch);
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
            foreach (var col in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
            foreach (var light in copy.GetComponentsInChildren<Light>(true)) DestroyImmediate(light);
            foreach (var src in copy.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(src);
            copy.SetActive(true);
            Hull(copy.transform);
            return copy.transform;
        }

        // ---------- the pen -----------------------------------------------
        public static bool InPen => _it != null && _it.AtPenBerth();
        /// <summary>
        /// A _leaveT of zero or more marks an exit in progress; -1 means none.
        /// </summary>
        public static bool LeavingPen => _it != null && _it._leaveT >= 0f;

        private bool AtPenBerth()
        {
            // Needs at least three way points: the berth, the shaft foot, and the path end. It is
            // true within 2.5 m of the berth (6.25 is 2.5 squared) and never while an exit runs.
            if (_pen != null && BaseThere && _pen.wayOut != null && _pen.wayOut.Length >= 3 && _root != null && _leaveT < 0f)
                return (_pos - _pen.wayOut[0]).sqrMagnitude < 6.25f;
            return false;
        }

        private void Leave(Drive drive, bool film)
        {
            if (!AtPenBerth()) return;
            // The path is built first because LeaveSeconds, used by the log and by the film's
            // length, measures it.
            LeavePath();
            _leaveDrive = drive;
            _drive = drive;
            _leaveT = 0f;
            _leaveS = 0f;
            _leaveV = 0f;
            _leaveUnder = false;
            _thrSet = 0f;
            _rudSet = 0f;
            _vertSet = 0f;
            _hatchWant = 0f;
            // Ballast is forced full for the exit, and Moved keeps it there each step.
            _ballast = _ballastWant = 1f;
            SwingSfx.Sea("sub_flood", _pos + Vector3.up, AtHelm ? 0.9f : 1f, 18f);
            _ventBurst = 2.6f;
            // end takes -1 and 1: two splashes at the pen's water face, 2.2 m aft and 2.2 m
            // forward of her.
            for (int end = -1; end <= 1; end += 2)
            {
                var at = _root.TransformPoint(new Vector3(0f, 0f, end * 2.2f));
                at.y = _pen.faceY;
                SwingBoats.Splash(at, Vector3.up, 0.5f);
            }
            if (film) PlayPenFilm();
            Debug.Log(string.Format("[SWING] sub · out of the pen: down its shaft, along the pit under the keel, up out of it ({0:0.0} s, {1} at the end)",
                LeaveSeconds(), drive == Drive.Pilot ? "the pilot's" : "his helm"));
        }

        /// <summary>The way out as a polyline, its corners rounded with quadratic curves, and the running length at each point.</summary>
        private void LeavePath()
        {
            // The path starts at the shaft foot, way[1], and leaves out the berth, which StepLeave
            // covers by lerping straight down. Each inner corner way[2..Length-2] becomes nine
            // quadratic curve points; with exactly three way points the loop does not run and the
            // path is just way[1] to way[2].
            _leavePath.Clear();
            _leaveLen.Clear();
            var way = _pen.wayOut;
            _leavePath.Add(way[1]);
            for (int i = 2; i < way.Length - 1; i++)
            {
                var prev = way[i - 1];
                var corner = way[i];
                var next = way[i + 1];
                // Each cut is at most 5 m and 45% of each leg, so two rounded corners on one leg
                // use at most 90% of it and never overlap. With legs of 8 and 20 m, cut = min(5,
                // 3.6, 9) = 3.6.
                float cut = Mathf.Min(5f, Vector3.Distance(prev, corner) * 0.45f, Vector3.Distance(corner, next) * 0.45f);
                var from = corner + (prev - corner).normalized * cut;
                var to = corner + (next - corner).normalized * cut;
                for (int k = 0; k <= 8; k++)
                {
                    float t = k / 8f;
                    _leavePath.Add((1f - t) * (1f - t) * from + 2f * (1f - t) * t * corner + t * t * to);
                }
            }
            _leavePath.Add(way[way.Length - 1]);
            float len = 0f;
            _leaveLen.Add(0f);
            // _leaveLen runs parallel to _leavePath: entry i is the distance along the path from
            // its start to point i.
            for (int i = 1; i < _leavePath.Count; i++)
            {
                len += Vector3.Distance(_leavePath[i - 1], _leavePath[i]);
                _leaveLen.Add(len);
            }
        }

        private float LeaveLength => _leaveLen.Count > 0 ? _leaveLen[_leaveLen.Count - 1] : 0f;

        /// <summary>How long the way out takes: the drop down the shaft, then the path at 2 m/s² up to 5 m/s.</summary>
        private float LeaveSeconds()
        {
            float len = LeaveLength;
            // At 2 m/s² she reaches 5 m/s in 2.5 s, after 6.25 m.
            float tUp = 5f / 2f;
            float sUp = .5f * 2f * tUp * tUp;
            // A 30 m path takes 2.5 + 23.75 / 5 = 7.25 s, so the whole exit takes 10.95 s. A 4 m
            // path ends before top speed, in sqrt(4) = 2 s.
            float run = len <= sUp ? Mathf.Sqrt(2f * len / 2f) : tUp + (len - sUp) / 5f;
            return 3.7f + run;
        }

        private Vector3 LeaveAt(float s, out Vector3 dir)
        {
            // Finds the first segment whose end is at or past s, stopping at the last segment, and
            // needs at least two path points. s past the end clamps to the last point by Clamp01.
            // dir is the segment's unit direction.
            int i = 1;
            while (i < _leaveLen.Count - 1 && _leaveLen[i] < s) i++;
            var a = _leavePath[i - 1];
            var b = _leavePath[i];
            float seg = Mathf.Max(0.0001f, _leaveLen[i] - _leaveLen[i - 1]);
            dir = (b - a) / seg;
            return Vector3.Lerp(a, b, Mathf.Clamp01((s - _leaveLen[i - 1]) / seg));
        }

        private void StepLeave(float dt)
        {
            float sea = SeaLevel;
            var was = _pos;
            _leaveT += dt;
            var berth = _pen.wayOut[0];
            var shaftFoot = _pen.wayOut[1];
            var dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // For the first 3.7 s, the same figure LeaveSeconds adds, she holds at the berth until
            // LeaveHold and then eases down to the shaft foot over 3 s, keeping her heading.
            bool along = _leaveT >= 3.7f;
            if (!along)
                _pos = _leaveT < LeaveHold ? berth : Vector3.Lerp(berth, shaftFoot, Mathf.SmoothStep(0f, 1f, (_leaveT - LeaveHold) / 3f));
            else
            {
                // Speed rises 2 m/s² to a 5 m/s cap, and distance along the path is integrated
                // from it.
                _leaveV = Mathf.Min(5f, _leaveV + 2f * dt);
                _leaveS += _leaveV * dt;
                // At the end she is set on the last point and released, and the method returns
                // before the splash check.
                if (_leaveS >= LeaveLength)
                {
                    _pos = LeaveAt(LeaveLength, out dir);
                    Moved(was, dt, sea, dir, true);
                    EndLeave();
                    return;
                }
                _pos = LeaveAt(_leaveS, out dir);
            }
            Moved(was, dt, sea, dir, along);
            // One splash, latched by _leaveUnder, when a point SailTop up and 0.8 m forward in her
            // frame first goes 5 cm under the pen's water face.
            if (!_leaveUnder && _root.TransformPoint(new Vector3(0f, SailTop, .8f)).y < _pen.faceY - 0.05f)
            {
                _leaveUnder = true;
                var at = new Vector3(_pos.x, _pen.faceY, _pos.z) + dir * .8f;
                SwingSfx.Sea("splash", at, 0.5f, 10f);
                SwingBoats.Splash(at, Vector3.up, .7f);
            }
        }

        private void Moved(Vector3 was, float dt, float sea, Vector3 dir, bool along)
        {
            var flat = new Vector3(dir.x, 0f, dir.z);
            // A framerate-independent blend with a 0.6 s time constant: dt = 0.02 gives about
            // 0.033 of the way per step.
            float k = 1f - Mathf.Exp(-dt / 0.6f);
            // Heading follows the path only in the along-path phase; in the shaft she keeps her
            // yaw and her pitch eases to 0.
            if (along && flat.sqrMagnitude > 0.0001f)
                _yaw = Mathf.LerpAngle(_yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, k);
            float pitch = along ? Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg : 0f;
            _pitch += (pitch - _pitch) * k;
            _roll -= _roll * k;
            _yawRate = 0f;
            // Velocity comes from this step's displacement, so dt must be above zero.
            _vel = (_pos - was) / dt;
            _u = along ? _leaveV : 0f;
            _vy = _vel.y;
            _vTrim = _vy;
            // The throttle shown rises with speed, from 0.25 at rest to 0.8 at 5 m/s.
            _thr = _thrSet = along ? 0.25f + 0.55f * (_leaveV / 5f) : 0f;
            _rudSet = 0f;
            _vertSet = 0f;
            _planeAngle = Mathf.Lerp(_planeAngle, -pitch * 0.6f, k);
            _water = sea + WaveAt(_pos.x, _pos.z);
            _depth = sea - _pos.y;
            _depthOrder = Mathf.Max(3.6f, _depth);
            _ballast = _ballastWant = 1f;
            _wasUnder = _depth > 1.6f;
            _body.MovePosition(_pos);
            _body.MoveRotation(Rot());
        }

        private void EndLeave()
        {
            // Returns when no exit is running, so a second call does nothing.
            if (_leaveT < 0f) return;
            _leaveT = -1f;
            float sea = SeaLevel;
            // She leaves at least as fast as her exit speed, with vertical speed held to ±2 m/s.
            _u = Mathf.Max(_u, _leaveV);
            _vy = Mathf.Clamp(_vy, -2f, 2f);
            _vTrim = _vy;
            _depthOrder = Mathf.Max(3.6f, sea - _pos.y);
            // Hands control back to the drive saved by Leave: a player gets Telegraph[3]; for a
            // pilot, _wp is raised to at least _penRoute, capped at the last index of _route.
            _drive = _leaveDrive;
            if (_drive == Drive.Player)
                _thrSet = Telegraph[3];
            if (_drive == Drive.Pilot)
                _wp = Mathf.Max(_wp, Mathf.Min(_penRoute, _route.Count - 1));
            Debug.Log(string.Format("[SWING] sub · out of the pit: free at ({0:0.0}, {1:0.0}, {2:0.0}), {3:0.0} m down, {4:0.0} m/s",
                _pos.x, _pos.y, _pos.z, sea - _pos.y, _u));
        }

        private void JumpOutOfPen()
        {
            if (_leaveT < 0f) return;
            // Rebuilds the path if it holds fewer than two points, which LeaveAt needs.
            if (_leavePath.Count < 2) LeavePath();
            _pos = LeaveAt(LeaveLength, out Vector3 dir);
            _leaveV = 5f;
            _leaveS = LeaveLength;
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (flat.sqrMagnitude > 0.0001f)
                _yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            _pitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            _roll = 0f;
            _u = 5f;
            _vy = dir.y * 5f;
            _vel = dir * 5f;
            _depth = SeaLevel - _pos.y;
            if (_body != null)
            {
                // Position and rotation are set outright rather than through MovePosition, and the
                // transform too, so she arrives at once.
                _body.position = _pos;
                _body.rotation = Rot();
            }
            _root.SetPositionAndRotation(_pos, Rot());
            if (_in != In.None && _prb != null)
            {
                // A seated player's body is moved to the matching seat, so it is not left behind
                // at the pen.
                _prb.position = _root.TransformPoint(_in == In.Helm ? HelmSeat : RightSeat);
                _seatedAt = Time.time;
            }
            _camHas = false;
            EndLeave();
        }

        private void StopLeaving()
        {
            // Cancels an exit or the film where it stands; unlike JumpOutOfPen it does not move
            // her.
            if (_leaveT < 0f && _penFilm == null) return;
            _leaveT = -1f;
            if (_penFilm != null)
            {
                var film = _penFilm;
                _penFilm = null;
                _filmCam = false;
                if (SwingCutscene.Playing) film.Stop(false);
            }
        }

        /// <summary>Keeps her sail and hull under the old steamer's keel; only up the shaft may she rise, and no higher than her berth.</summary>
        private void KeepUnderTheKeel()
        {
            var p = _pen;
            // Does nothing without a pen, with an empty keel box (max.x <= min.x), or when she is
            // more than 7 m outside the box horizontally.
            if (p == null || !BaseThere || p.keelMax.x <= p.keelMin.x) return;
            if (_pos.x < p.keelMin.x - 7f || _pos.x > p.keelMax.x + 7f || _pos.z < p.keelMin.z - 7f || _pos.z > p.keelMax.z + 7f) return;
            // The ceiling is 12 cm under the keel. With keelMin.y 10 it is 9.88, and a top point
            // at 10.3 pushes her down 0.42.
            float ceiling = p.keelMin.y - 0.12f;
            float push = 0f;
            var rot = Rot();
            for (int i = 0; i < TopPoints.Length; i++)
            {
                var pt = _pos + rot * TopPoints[i];
                if (pt.y <= ceiling || pt.x < p.keelMin.x || pt.x > p.keelMax.x || pt.z < p.keelMin.z || pt.z > p.keelMax.z) continue;
                // The shaft is inset 5 cm, so points right on its walls still count as under the
                // keel.
                bool inShaft = pt.x > p.shaftMin.x + 0.05f && pt.x < p.shaftMax.x - 0.05f && pt.z > p.shaftMin.z + 0.05f && pt.z < p.shaftMax.z - 0.05f;
                if (!inShaft) push = Mathf.Max(push, pt.y - ceiling);
            }
            float berthY = p.wayOut[0].y;
            bool underShaft = _pos.x > p.shaftMin.x && _pos.x < p.shaftMax.x && _pos.z > p.shaftMin.z && _pos.z < p.shaftMax.z;
            // Only when no point pushes and she is inside the shaft above her berth is she pushed
            // back to berth height.
            if (push <= 0f && underShaft && _pos.y > berthY)
                push = _pos.y - berthY;
            if (push <= 0f) return;
            _pos.y -= push;
            // Rising speed is zeroed and the trim held at or below zero so she does not rise
            // straight back into the ceiling.
            if (_vy > 0f)
            {
                _vy = 0f;
                _vTrim = Mathf.Min(0f, _vTrim);
            }
            _depthOrder = Mathf.Max(_depthOrder, SeaLevel - _pos.y);
            // The scrape plays at most once per 1.5 s, and not in the shaft.
            if (!underShaft && (_vy > 0.2f || push > 0.05f) && Time.time - _scrapeAt > 1.5f)
            {
                _scrapeAt = Time.time;
                SwingSfx.Sea("hull_scrape", _pos + rot * TopPoints[0], 0.6f, 14f);
            }
        }

        private bool UpInThePen()
        {
            var p = _pen;
            if (p == null || !BaseThere || _leaveT >= 0f) return false;
            // True inside the shaft's footprint at or above 0.5 m under the berth, and never while
            // an exit runs.
            return _pos.x > p.shaftMin.x && _pos.x < p.shaftMax.x && _pos.z > p.shaftMin.z && _pos.z < p.shaftMax.z && _pos.y > p.wayOut[0].y - 0.5f;
        }

        private void PlayPenFilm()
        {
            // The film runs 0.25 s past the exit's computed time.
            float until = LeaveSeconds() + 0.25f;
            var shots = new List<SwingCutscene.Shot>();
            AddPenShots(shots, until);
            var cues = new List<SwingCutscene.Cue>
            {
                new SwingCutscene.Cue { at = 2f, act = () => { if (_penFilm != null) _penFilm.noSkip = false; } },
            };
            _filmCam = true;
            _penFilm = SwingCutscene.Play("THE SUB · OUT OF THE PEN", shots, cues, null,
                () => _root.TransformPoint(new Vector3(0f, 0.5f, 2.2f)), OnPenFilmEnd, OnPenFilmSkip).Fades(0.3f, 0.35f);
            _penFilm.noSkip = true;
        }

        private void AddPenShots(List<SwingCutscene.Shot> shots, float until)
        {
            var p = _pen;
            Func<Vector3> atTheFace = () => new Vector3(_pos.x, p.faceY, _pos.z);
            // First shot, PenCut long: from the pen's edge, looking at the water face above her as
            // she moves.
            shots.Add(new SwingCutscene.Shot { at = 0f, len = PenCut, fov = 50f, hand = 0.08f, eye = p.edgeEye, look = atTheFace(), lookOn = atTheFace, note = "from the pen's edge: she goes down, the water closes over her" });
            // Second shot from PenCut to the end, at least 1 s long, tracking her from the pit.
            shots.Add(new SwingCutscene.Shot { at = PenCut, len = Mathf.Max(1f, until - PenCut), fov = 55f, hand = 0.12f, eye = p.pitEye, look = p.pitLook, lookOn = () => _pos, note = "off the keel's east face: she comes out from under it, up out of the pit" });
        }

        private void OnPenFilmSkip()
        {
            JumpOutOfPen();
            Debug.Log("[SWING] sub · skipped: out of the pit");
        }

        private void OnPenFilmEnd()
        {
            _penFilm = null;
            _filmCam = false;
            _camHas = false;
            // If the film ends with more than 0.6 s of exit left, StepLeave carries on; closer to
            // the end she jumps out.
            if (_leaveT >= 0f && _leaveT > LeaveSeconds() - 0.6f)
                JumpOutOfPen();
        }

        // ---------- route and old pier --------------------------------------
        public static IReadOnlyList<Vector3> Route => _it == null ? null : _it._route;
        public static float RouteLength { get; private set; }

        /// <summary>Where she lies alongside the old pier, and the way she faces there.</summary>
        public static bool OldPier(out Vector3 at, out float yaw)
        {
            // The outs are set before any early return, so a false result leaves them at zero.
            at = default; yaw = 0;
            if (_it == null || !_it.FindOldPier()) return false;
            at = (_it._alongside); yaw = _it._alongYaw;
            return true;
        }

        /// <summary>The foot of the old pier.</summary>
        public static bool OldPierFeet(out Vector3 at)
        {
            at = default;
            if (_it == null || !_it.FindOldPier()) return false;
            at = _it._pierFeet;
            return true;
        }

        /// <summary>
        /// Free only when she is outside half a boat's length plus 12 m of every boat in
        /// _boatsNear, measured flat (27 m for a 30 m boat), and, while the warehouse dock is
        /// ready, more than 45 m from its berth.
        /// </summary>
        private bool Free(Vector3 at)           // not on a boat, and not at the warehouse dock either
        {
            foreach (var boat in _boatsNear)
            {
                if (new Vector2(boat.at.x - at.x, boat.at.z - at.z).magnitude < boat.length * .5f + 12f) return false;
            }
            if (SwingDam.WarehouseDockReady && (SwingDam.WarehouseDockBerth.position - at).sqrMagnitude < 45f * 45f) return false;
            return true;
        }
    }
}
