using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A dead body falling limp where it sat or stood in a vehicle: its fifteen joints move as
    /// points held at their bone lengths, fall under gravity in the vehicle's frame and rest on
    /// the cabin's boxes, and the civilian's rig is posed from them every frame. It is over once
    /// it is released, discarded or thrown out, or its frame is gone.
    /// </summary>
    public sealed class SwingSeatBody
    {
        private const float U = 6.76f, R = 0.08f, G = 9.8f;
        private static readonly int[] Bones =
        {
            0, 1, 1, 2, 1, 3, 3, 4, 4, 5, 1, 6, 6, 7, 7, 8, 0, 9, 9, 10, 10, 11, 0, 12, 12, 13, 13, 14,
            9, 12, 3, 6, 3, 9, 6, 12,
        };
        private static readonly List<SwingSeatBody> _all = new List<SwingSeatBody>(16);

        /// <summary>A solid cabin holds the body within its boxes' bounds, unless it is open on a side.</summary>
        public bool solid;
        public bool open;

        private Transform _frame;
        private SwingBystanders.Civ _civ;
        private (Vector3 pos, Vector3 size, Quaternion rot)[] _boxes;
        private readonly Vector3[] _p = new Vector3[15], _q = new Vector3[15];
        private float[] _len;
        private float _still;
        private bool _over;

        public bool Over => _over || _frame == null;
        /// <summary>The body that falls.</summary>
        internal SwingBystanders.Civ Civ => _civ;
        public bool Gone => _civ == null || !_civ.root;
        public Vector3 PelvisWorld => _frame != null ? _frame.TransformPoint(_p[0]) : Vector3.zero;

        /// <summary>Starts the fall from the body's joints (world metres) in frame, knocked
        /// along dir from at; null when there is no body to fall.</summary>
        public static SwingSeatBody Begin(Transform frame, SwingBystanders.Civ civ, Vector3[] jointsWorld,
            (Vector3 pos, Vector3 size, Quaternion rot)[] boxes, Vector3 dir, Vector3 at, bool standing)
        {
            if (frame == null || civ == null || !civ.root || jointsWorld == null || jointsWorld.Length < 15) return null;
            var b = new SwingSeatBody { _frame = frame, _civ = civ, _boxes = boxes ?? System.Array.Empty<(Vector3, Vector3, Quaternion)>() };
            b._len = new float[Bones.Length / 2];
            for (int i = 0; i < 15; i++) b._p[i] = b._q[i] = frame.InverseTransformPoint(jointsWorld[i]);
            for (int k = 0; k < b._len.Length; k++) b._len[k] = (b._p[Bones[2 * k]] - b._p[Bones[2 * k + 1]]).magnitude;
            // The shot's knock: joints near where it struck take the most, a standing body more.
            Vector3 d = frame.InverseTransformDirection(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down);
            b.Push(frame.InverseTransformPoint(at), d * (standing ? 2.5f : 1.2f) / 60f);
            _all.Add(b);
            Ticker.Ensure();
            return b;
        }

        /// <summary>A round into the falling body: it is knocked and marked.</summary>
        public void Shot(Vector3 at, Vector3 dir, float force, bool killing, Vector3? carry)
        {
            if (Over || Gone) return;
            Vector3 d = _frame.InverseTransformDirection(dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down);
            Push(_frame.InverseTransformPoint(at), d * Mathf.Clamp(force, 0.2f, 4f) * (killing ? 1.5f : 1f) / 60f);
            if (_civ.mesh != null)
                SwingFleshDummy.Shot(_civ.mesh, at, dir, force, _civ.shirt != null ? _civ.shirt.color : new Color(0.3f, 0.3f, 0.32f), null, null, carry);
        }

        /// <summary>Stops the fall and leaves the body as it lies, for its owner to move on.</summary>
        public void Release() => Stop();

        public void Discard()
        {
            if (_over) return;
            Stop();
            SwingBystanders.DiscardSeated(_civ);
        }

        /// <summary>Hands the body to the street, thrown out along outward from where it lies.</summary>
        public void Eject(Vector3 shiftMetres, Vector3 inheritedSource, Vector3 outward, float force, float up)
        {
            if (Over || Gone) { Stop(); return; }
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(_civ, false);
            for (int i = 0; i < 15; i++)
            {
                Vector3 w = _frame.TransformPoint(_p[i]) * U;
                rag.N[i].pos = rag.N[i].prev = rag.N[i].lastGood = w;
            }
            Stop();
            SwingBystanders.Unseat(_civ, shiftMetres, inheritedSource, outward, force, up);
        }

        /// <summary>Every falling body a blow reaches is knocked; returns how many.</summary>
        public static int Struck(in SwingBystanders.SeatBlow b)
        {
            int n = 0;
            for (int i = _all.Count - 1; i >= 0; i--)
            {
                var s = _all[i];
                if (s.Over || s.Gone || (b.only != null && b.only != s._civ) || (b.not != null && s._frame.IsChildOf(b.not))) continue;
                Vector3 at = s.PelvisWorld;
                float k = b.only != null ? 0f : b.Near(at, 0.3f, !s.open);
                if (k < 0f || !SwingBystanders.SeatReady(s, in b)) continue;
                Vector3 way = b.dir.sqrMagnitude > 1e-6f ? b.dir.normalized : (at - b.at).normalized;
                s.Push(s._p[0], s._frame.InverseTransformDirection(way * b.force + Vector3.up * b.up) * (1f - k) * 0.01f);
                n++;
            }
            return n;
        }

        /// <summary>Throws every body still held away; returns how many.</summary>
        public static int DiscardAll()
        {
            int n = 0;
            foreach (var s in _all.ToArray()) if (!s.Over) { s.Discard(); n++; }
            _all.Clear();
            return n;
        }

        private void Stop()
        {
            _over = true;
            _all.Remove(this);
        }

        /// <summary>Moves joints near p by a step (a change of position this frame), falling off with distance.</summary>
        private void Push(Vector3 p, Vector3 step)
        {
            for (int i = 0; i < 15; i++)
                _q[i] -= step / (1f + 4f * (_p[i] - p).sqrMagnitude);
            _still = 0f;
        }

        private void Tick(float dt)
        {
            if (_still < 2f)
            {
                Vector3 g = _frame.InverseTransformDirection(Vector3.down) * G * dt * dt;
                float moved = 0f;
                for (int i = 0; i < 15; i++)
                {
                    Vector3 v = (_p[i] - _q[i]) * 0.98f;
                    _q[i] = _p[i];
                    _p[i] += v + g;
                    moved += v.magnitude;
                }
                for (int it = 0; it < 6; it++)
                {
                    for (int k = 0; k < _len.Length; k++)
                    {
                        int a = Bones[2 * k], c = Bones[2 * k + 1];
                        Vector3 d = _p[c] - _p[a];
                        float m = d.magnitude;
                        if (m < 1e-5f) continue;
                        Vector3 fix = d * (0.5f * (m - _len[k]) / m);
                        _p[a] += fix;
                        _p[c] -= fix;
                    }
                    for (int i = 0; i < 15; i++) Collide(ref _p[i]);
                }
                _still = moved < 0.002f * 15f ? _still + dt : 0f;
            }
            if (_civ.mesh == null || _civ.mesh.Rig == null) return;
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(_civ, false);
            for (int i = 0; i < 15; i++) rag.N[i].pos = _frame.TransformPoint(_p[i]) * U;
            _civ.mesh.Rig.PoseFromRagdoll(rag);
        }

        /// <summary>Pushes a joint out of any box it sank into, along the shallowest way out.</summary>
        private void Collide(ref Vector3 p)
        {
            for (int b = 0; b < _boxes.Length; b++)
            {
                var box = _boxes[b];
                Quaternion inv = Quaternion.Inverse(box.rot);
                Vector3 q = inv * (p - box.pos), h = box.size * 0.5f + Vector3.one * R;
                if (Mathf.Abs(q.x) >= h.x || Mathf.Abs(q.y) >= h.y || Mathf.Abs(q.z) >= h.z) continue;
                float ox = h.x - Mathf.Abs(q.x), oy = h.y - Mathf.Abs(q.y), oz = h.z - Mathf.Abs(q.z);
                if (ox <= oy && ox <= oz) q.x = Mathf.Sign(q.x) * h.x;
                else if (oy <= oz) q.y = Mathf.Sign(q.y) * h.y;
                else q.z = Mathf.Sign(q.z) * h.z;
                p = box.pos + box.rot * q;
            }
            if (solid && !open && _boxes.Length > 0)
            {
                var all = new Bounds(_boxes[0].pos, _boxes[0].size);
                for (int b = 1; b < _boxes.Length; b++) all.Encapsulate(new Bounds(_boxes[b].pos, _boxes[b].size));
                p = all.ClosestPoint(p);
            }
        }

        /// <summary>Steps every falling body once a frame.</summary>
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker _it;

            public static void Ensure()
            {
                if (_it != null) return;
                var go = new GameObject("~SwingSeatBody") { hideFlags = HideFlags.HideInInspector };
                DontDestroyOnLoad(go);
                _it = go.AddComponent<Ticker>();
            }

            private void Update()
            {
                float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
                for (int i = _all.Count - 1; i >= 0; i--)
                {
                    if (i >= _all.Count) continue;
                    var s = _all[i];
                    if (s.Over || s.Gone) { _all.RemoveAt(i); continue; }
                    s.Tick(dt);
                }
            }
        }
    }
}
