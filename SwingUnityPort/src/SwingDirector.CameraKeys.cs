/*
 * Works out where the camera sits and looks over time from the user's camera keys, and edits those
 * keys. Him and HimFit sample the subject's point and size from a replay, a recorded take or the
 * motor; Track then interpolates the keys around that time, either as fixed positions or as
 * offsets that ride along with the subject, and can aim at it. AddKey, DeleteKey and CutKey each
 * push an undo snapshot through Remember before changing _keys, then persist with SaveKeys. Undo
 * and Redo swap whole snapshots of keys, ramp and freezes between the two stacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        /// <summary>
        /// Builds a pitch/yaw rotation from `from` that puts `at` at screen point `frame`, in
        /// half-screen units and assuming a 16:9 aspect. w is that point's view-space direction:
        /// with vfov 60, ty = tan 30° ≈ 0.577, so frame (1,0) gives w along (1.026, 0, 1), the
        /// right edge. Pitch is solved so the rotated w has the same elevation as the target and is
        /// clamped to ±89°; yaw then matches the headings.
        /// </summary>
        private static Quaternion Framed(Vector3 from, Vector3 at, float vfov, Vector2 frame)
        {
            Vector3 d0 = at - from; if (d0.sqrMagnitude < 1e-6f) return Quaternion.identity;
            if (frame.sqrMagnitude < 1e-8f) return Quaternion.LookRotation(d0);
            d0.Normalize();
            float ty = Mathf.Tan(Mathf.Clamp(vfov, 1f, 170f) * 0.5f * Mathf.Deg2Rad);
            float tx = ty * (16f / 9f);
            Vector3 w = new Vector3(frame.x * tx, frame.y * ty, 1f).normalized;
            float cM = Mathf.Sqrt(w.y * w.y + w.z * w.z);
            float x = Mathf.Clamp(Mathf.Atan2(w.y, w.z)
                      - Mathf.Asin(Mathf.Clamp(d0.y / Mathf.Max(cM, 1e-4f), -1f, 1f)), -89.0f * Mathf.Deg2Rad, 89.0f * Mathf.Deg2Rad);
            Vector3 fwd = Quaternion.Euler(x * Mathf.Rad2Deg, 0f, 0f) * w;
            float y = Mathf.Atan2(d0.x, d0.z) - Mathf.Atan2(fwd.x, fwd.z);
            return Quaternion.Euler(x * Mathf.Rad2Deg, y * Mathf.Rad2Deg, 0f);
        }

        /// <summary>
        /// With a follow target the stored _followFit wins over the take-derived size.
        /// </summary>
        private float AnchorFit(float t)
        {
            if (_follow != null) return _followFit;
            return HimFit(t);
        }

        private void OrbitHome()
        {
            _lift = 0f; _liftVel = 0f; _liftHome = false;
            _frame = Vector2.zero; _frameHome = false;
        }

        /// <summary>
        /// Gives zero point and velocity when there is no take, no frames and no motor. With a take
        /// it finds the first frame after t: for frames at 0, 0.1 and 0.2 and t = 0.15, i = 2 and u
        /// = 0.5. With a single frame both ends are frame 0 and u is 0. Velocity uses p while the
        /// point blends rp.
        /// </summary>
        private void Him(float t, out Vector3 him, out Vector3 vel)
        {
            him = Vector3.zero; vel = Vector3.zero;
            if (_src == Src.Replay)
            {
                SwingReplay.ShotAt(t, out Vector3 _, out Quaternion _, out float _, out him, out vel);
                return;
            }
            if (_take == null || _take.frames.Count == 0)
            {
                if (_motor) him = _motor.transform.position + Vector3.up * 0.9f;
                return;
            }
            List<Frame> frames = _take.frames;
            int i = 1;
            while (i < frames.Count - 1 && frames[i].t < t) i++;
            Frame f0 = frames[Mathf.Max(0, i - 1)];
            Frame f1 = frames[Mathf.Min(i, frames.Count - 1)];
            float u = f1.t > f0.t ? Mathf.Clamp01((t - f0.t) / (f1.t - f0.t)) : 0f;
            him = Vector3.Lerp(f0.rp, f1.rp, u) + Vector3.up * 0.9f;
            vel = f1.t > f0.t ? (f1.p - f0.p) / (f1.t - f0.t) : Vector3.zero;
            SwingTakeForm.Sample form = u < 0.5f ? f0.form : f1.form;
            // A successful Middle replaces the blended point, which carries no 0.9 lift.
            if (SwingTakeForm.Player.Middle(in form, out Vector3 middle, out float _)) him = middle;
        }

        /// <summary>
        /// Size 4.4 gives 2; anything up to 2.2 gives the floor of 1. Non-take sources, follow mode
        /// and empty takes all give 1.
        /// </summary>
        private float HimFit(float t)
        {
            if (_src != Src.Take || _follow != null || _take == null || _take.frames.Count == 0) return 1f;
            List<Frame> frames = _take.frames;
            int i = 1;
            while (i < frames.Count - 1 && frames[i].t < t) i++;
            Frame f0 = frames[Mathf.Max(0, i - 1)];
            Frame f1 = frames[Mathf.Min(i, frames.Count - 1)];
            float u = f1.t > f0.t ? Mathf.Clamp01((t - f0.t) / (f1.t - f0.t)) : 0f;
            SwingTakeForm.Sample form = u < 0.5f ? f0.form : f1.form;
            if (!SwingTakeForm.Player.Middle(in form, out Vector3 _, out float size)) return 1f;
            return Mathf.Clamp(size / 2.2f, 1f, 12f);
        }

        /// <summary>
        /// Returns false only when there are no keys. i ends at the last key at or before t. Within
        /// a segment span is always positive, because equal times push i past both keys.
        /// </summary>
        private bool Track(float t, Vector3 him, out Vector3 pos, out Quaternion rot, out float fov)
        {
            Vector3 Place(CamKey k) => _ride ? k.off : k.pos;
            Vector3 Forward(CamKey k) => k.rot * Vector3.forward;
            Vector3 Up(CamKey k) => k.rot * Vector3.up;

            pos = default(Vector3); rot = Quaternion.identity; fov = _fov;
            int n = _keys.Count;
            if (n == 0) return false;
            int i = 0;
            while (i + 1 < n && _keys[i + 1].t <= t) i++;
            CamKey k0 = _keys[i];
            // Holds a single key before or at the first key, past the last one, and across a
            // segment ending at a cut key, so the view jumps at the cut's time.
            if (n == 1 || t <= _keys[0].t || i + 1 >= n || _keys[i + 1].cut)
            {
                if (t < _keys[0].t) k0 = _keys[0];
                pos = _ride ? him + k0.off : k0.pos;
                rot = _aim ? Look(pos, him) : k0.rot;
                fov = k0.fov;
                return true;
            }
            CamKey k1 = _keys[i + 1];
            // A neighbour on the far side of a cut is dropped, which gives a zero tangent there,
            // so curves never blend across shots.
            CamKey before = i > 0 && !k0.cut ? _keys[i - 1] : null;
            CamKey after = i + 2 < n && !_keys[i + 2].cut ? _keys[i + 2] : null;
            float span = k1.t - k0.t;
            float u = Mathf.Clamp01((t - k0.t) / span);

            // Tangents follow the slope between the two neighbouring keys, scaled to this
            // segment's length, as with Catmull-Rom.
            Vector3 InTangent(Func<CamKey, Vector3> v) =>
                before != null ? (v(k1) - v(before)) / (k1.t - before.t) * span : Vector3.zero;
            Vector3 OutTangent(Func<CamKey, Vector3> v) =>
                after != null ? (v(after) - v(k0)) / (after.t - k0.t) * span : Vector3.zero;

            Vector3 place = Hermite(Place(k0), InTangent(Place), Place(k1), OutTangent(Place), u);
            pos = _ride ? him + place : place;
            if (_aim)
            {
                rot = Look(pos, him);
            }
            else
            {
                Vector3 fwd = Hermite(Forward(k0), InTangent(Forward), Forward(k1), OutTangent(Forward), u);
                Vector3 up = Hermite(Up(k0), InTangent(Up), Up(k1), OutTangent(Up), u);
                // Blended forward or up vectors can shrink to almost nothing on opposite keys;
                // then a smoothstepped slerp is used instead.
                rot = fwd.sqrMagnitude > 1e-4f && up.sqrMagnitude > 1e-4f
                    ? Quaternion.LookRotation(fwd, up)
                    : Quaternion.Slerp(k0.rot, k1.rot, u * u * (3f - 2f * u));
            }
            float fovIn = before != null ? (k1.fov - before.fov) / (k1.t - before.t) * span : 0f;
            float fovOut = after != null ? (after.fov - k0.fov) / (after.t - k0.t) * span : 0f;
            fov = Hermite1(k0.fov, fovIn, k1.fov, fovOut, u);
            return true;
        }

        /// <summary>
        /// Cubic Hermite basis: u = 0 gives p1 and u = 1 gives p2. The tangents are expected
        /// already scaled to the segment.
        /// </summary>
        private static Vector3 Hermite(Vector3 p1, Vector3 m1, Vector3 p2, Vector3 m2, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * p1 + (u3 - 2f * u2 + u) * m1 + (-2f * u3 + 3f * u2) * p2 + (u3 - u2) * m2;
        }

        private static float Hermite1(float p1, float m1, float p2, float m2, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * p1 + (u3 - 2f * u2 + u) * m1 + (-2f * u3 + 3f * u2) * p2 + (u3 - u2) * m2;
        }

        /// <summary>
        /// Snapshots need their own instances, because CutKey flips cut on keys in _keys in place.
        /// </summary>
        private static CamKey Copy(CamKey k)
        {
            return new CamKey { t = k.t, fov = k.fov, pos = k.pos, off = k.off, rot = k.rot, cut = k.cut };
        }

        private Snap Now(string what)
        {
            return new Snap
            {
                keys = _keys.ConvertAll(Copy),
                ramp = new List<Vector2>(_ramp),
                freezes = new List<float>(_freezes),
                what = what
            };
        }

        /// <summary>
        /// Call this before each edit. The stack keeps the newest 60 entries, and any new edit
        /// clears redo.
        /// </summary>
        private void Remember(string what)
        {
            _undo.Add(Now(what));
            if (_undo.Count > 60) _undo.RemoveAt(0);
            _redo.Clear();
        }

        /// <summary>
        /// Restores copies, so a snapshot stays intact while it sits on the other stack. Grab and
        /// drag references are cleared because they pointed at replaced keys.
        /// </summary>
        private void PutBack(Snap s)
        {
            _keys.Clear(); _keys.AddRange(s.keys.ConvertAll(Copy));
            _ramp.Clear(); _ramp.AddRange(s.ramp);
            _freezes.Clear(); _freezes.AddRange(s.freezes);
            _grab = null; _grabMoved = false; _dragCamKey = null;
            SaveKeys();
        }

        /// <summary>
        /// The current state goes onto redo under the restored label, so Redo names the same
        /// action.
        /// </summary>
        private void Undo()
        {
            if (_undo.Count == 0) { Say("NOTHING TO UNDO", 3f); return; }
            Snap s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _redo.Add(Now(s.what));
            PutBack(s);
            Say("UNDONE: " + s.what, 3f);
        }

        private void Redo()
        {
            if (_redo.Count == 0) { Say("NOTHING TO REDO", 3f); return; }
            Snap s = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _undo.Add(Now(s.what));
            PutBack(s);
            Say("REDONE: " + s.what, 3f);
        }

        /// <summary>
        /// The offset is measured from the subject at the key's own time, for ride mode. The undo
        /// snapshot is taken even when an existing key is only updated.
        /// </summary>
        private void AddKey()
        {
            Remember("KEY");
            Subject(_t, 0f, out Vector3 at, out Vector3 _);
            CamKey key = new CamKey { t = _t, pos = _camPos, rot = _camRot, fov = _camFov, off = _camPos - at };
            int near = KeyNear(_t, 0.12f);
            // A key within 0.12 s is overwritten in place; it keeps its time and cut flag and
            // recomputes the offset at that time.
            if (near >= 0)
            {
                Subject(_keys[near].t, 0f, out Vector3 atNear, out Vector3 _);
                key.t = _keys[near].t;
                key.off = _camPos - atNear;
                key.cut = _keys[near].cut;
                _keys[near] = key;
                Say("KEY " + (near + 1).ToString() + " UPDATED", 3f);
            }
            else
            {
                _keys.Add(key);
                _keys.Sort((x, y) => x.t.CompareTo(y.t));
                int idx = _keys.IndexOf(key);
                // With keys at 1.0 and 1.5, adding 1.3 gives a gap of 0.2, under 0.75, which
                // triggers the too-close hint.
                float gap = float.MaxValue;
                if (idx > 0) gap = Mathf.Min(gap, key.t - _keys[idx - 1].t);
                if (idx + 1 < _keys.Count) gap = Mathf.Min(gap, _keys[idx + 1].t - key.t);
                if (_keys.Count == 1)
                    Say("KEY 1  ·  NOW GO LATER ({RT|RIGHT ARROW}), FRAME THE NEXT VIEW, KEY IT AGAIN", 5f);
                else if (gap < 0.75f)
                    Say("KEY " + (idx + 1).ToString() + " IS ONLY " + gap.ToString("0.0", CultureInfo.InvariantCulture)
                        + " S FROM THE NEXT  ·  GO FURTHER APART FOR A SLOWER MOVE", 5f);
                else
                    Say("KEY " + (idx + 1).ToString() + " OF " + _keys.Count.ToString() + "  ·  PRESS {A} TO PLAY YOUR MOVE", 5f);
            }
            _keyedLast = true;
            SaveKeys();
        }

        /// <summary>
        /// Returns -1 when nothing lies within `within`. Because of &lt;=, an equal distance goes
        /// to the later index.
        /// </summary>
        private int KeyNear(float t, float within)
        {
            int best = -1;
            float bestDist = within;
            for (int i = 0; i < _keys.Count; i++)
            {
                float dist = Mathf.Abs(_keys[i].t - t);
                if (dist <= bestDist) { bestDist = dist; best = i; }
            }
            return best;
        }

        private void DeleteKey()
        {
            // Deleting and cutting use a looser 0.5 s reach than the 0.12 s merge in AddKey.
            int i = KeyNear(_t, 0.5f);
            if (i < 0) { Say("NO KEY HERE", 3f); return; }
            Remember("KEY TAKEN AWAY");
            _keys.RemoveAt(i);
            Say("KEY GONE  ·  " + _keys.Count.ToString() + " LEFT", 3f);
            SaveKeys();
        }

        private void CutKey()
        {
            int i = KeyNear(_t, 0.5f);
            if (i < 0) { Say("NO KEY HERE TO CUT AT", 3f); return; }
            Remember("CUT");
            _keys[i].cut = !_keys[i].cut;
            Say(_keys[i].cut ? "CUT: A NEW SHOT STARTS AT KEY " + (i + 1).ToString() : "NO CUT AT KEY " + (i + 1).ToString(), 3f);
            SaveKeys();
        }

        /// <summary>
        /// Escape or the gamepad select button, pressed this frame. A missing device counts as not
        /// pressed.
        /// </summary>
        private static bool EscPressed()
        {
            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;
            return (kb != null && kb.escapeKey.wasPressedThisFrame) || (pad != null && pad.selectButton.wasPressedThisFrame);
        }
    }
}
