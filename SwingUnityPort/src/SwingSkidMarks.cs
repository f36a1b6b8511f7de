namespace Swing.UnityPort
{
    using System;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>A handbrake turn or a hard slide leaves rubber on the road: flat charcoal beads laid behind both rear tyres, drawn
    /// instanced from a ring buffer of up to 3,200 marks.</summary>
    public static class SwingSkidMarks
    {
        /// <summary>
        /// Positions are worked in units scaled up by U and are divided by U when placed in the
        /// world, so a 1-unit mark length is 1/6.76 of a world unit.
        /// </summary>
        const float U = 6.76f;
        const int Max = 3200;
        /// <summary>
        /// DrawMeshInstanced takes at most 1023 matrices per call, so the marks are submitted in
        /// batches of this size.
        /// </summary>
        const int Batch = 1023;
        static readonly Matrix4x4[] _m = new Matrix4x4[Max];
        static Matrix4x4[] _scratch;
        /// <summary>
        /// Each slot's birth time sits at the same index as its matrix, so the replay pass can
        /// filter marks by when they were laid.
        /// </summary>
        static readonly float[] _born = new float[Max];
        static int _cursor, _count;
        static Mesh _quad;                // a flat wide short beam, stretched by each mark's TRS
        static Material _mat;
        static bool _ready;
        static Vector3 _prevL, _prevR;    // last rear tyre positions a mark was laid up to
        static bool _hasPrev;
        // Shortest stride that lays a mark, and the longest single bead before a drag is split.
        const float MinLen = 0.18f, MaxLen = 7.5f;
        const float TeleportLen = 60f;

        /// <summary>Build the bead mesh and material once (lazy; from Step).</summary>
        static void Ensure()
        {
            if (_ready) return;
            // The flag is set before the shader lookup, so a missing shader is reported once, and
            // Draw stays idle afterwards because _mat is null.
            _ready = true;
            _quad = new Mesh { name = "driverHandbrakeSkidMarks" };
            // Matte charcoal rear mark, six faces so a zero-yaw mark cannot disappear when the camera looks from beneath the road plane.
            // Both tyre tracks use one shared cube so all stamps render as instances.
            float rho = 0.5f / U, zExt = 0.5f / U, yExt = 0.014f / U;
            _quad.vertices = new[]
            {
                new Vector3(-rho, yExt, -zExt), new Vector3(rho, yExt, -zExt), new Vector3(rho, yExt, zExt), new Vector3(-rho, yExt, zExt),
                new Vector3(-rho, -yExt, -zExt), new Vector3(rho, -yExt, -zExt), new Vector3(rho, -yExt, zExt), new Vector3(-rho, -yExt, zExt)
            };
            // Twelve triangles close all six faces of the box, so a mark stays visible even from
            // below the road plane.
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 2, 3, 7, 2, 7, 6, 1, 2, 6, 1, 6, 5, 3, 0, 4, 3, 4, 7 };
            _quad.RecalculateNormals(); _quad.RecalculateBounds();
            Shader sh = Shader.Find("Swing/SkidMarks");
            if (!sh) { Debug.LogError("SWING skid marks: required Swing/SkidMarks shader is missing."); return; }
            _mat = new Material(sh) { name = "SkidRubber" };
            _mat.color = new Color(0.03529412f, 0.039215688f, 0.043137256f, 0.34f);
            // Queue 3002 draws the marks after the default transparent queue of 3000.
            _mat.renderQueue = 3002; _mat.enableInstancing = true;
            _scratch = new Matrix4x4[Batch];
            _cursor = 0; _count = 0;
        }

        /// <summary>No prior mark — the next stamp opens a fresh trail (after a slow/line-up gap, a new entry, or a new track).</summary>
        public static void ResetTrail() { _hasPrev = false; }

        /// <summary>The track changed or is unloading: the old marks disappear, leaving nothing behind for the next circuit.</summary>
        public static void Clear()
        {
            if (!_ready) return;
            // Setting the count to zero is enough; old matrices stay in the arrays but are never
            // drawn and get overwritten as new marks are laid.
            _cursor = 0; _count = 0; ResetTrail();
        }

        /// <summary>Lay marks between the old rear position and the new one; false when the car has not moved far enough yet.</summary>
        static bool AddSegment(Vector3 a, Vector3 b, float slip)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // Returning false keeps the caller's previous end point, so short strides add up until
            // one passes 0.18.
            if (len < MinLen) return false;                                 // the car hardly moved: keep the old end, wait for a datapoint
            // Returning true moves the end point on without stamping, so the next mark starts at
            // the new position.
            if (len > TeleportLen) return true;                             // respawn / new track: a teleport, not a mark
            // Example: a drag of 16 makes ceil(16/7.5) = 3 beads of about 5.33 each.
            for (int seg = Mathf.Max(1, Mathf.CeilToInt(len / MaxLen)), s = 0; s < seg; s++)   // long drags drop several beads
            {
                Vector3 pa = Vector3.LerpUnclamped(a, b, s / (float)seg), pb = Vector3.LerpUnclamped(a, b, (s + 1) / (float)seg);
                Stamp(pa, pb, slip);
            }
            return true;
        }

        /// <summary>One bead: at ground level under the tyre's track, yawed to the direction of travel, widened by slip (write the ring buffer).</summary>
        static void Stamp(Vector3 a, Vector3 b, float slip)
        {
            float dx = b.x - a.x, dz = b.z - a.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            float cx = (a.x + b.x) * 0.5f, cz = (a.z + b.z) * 0.5f, cy = (a.y + b.y) * 0.5f;
            // ground under the marks: the same heightfield the cars ride, so a mark is skipped where the ground found is far from the tyres
            float h = cy + 1.5f;
            float ground = SwingCityBoxes.GroundHeightAt(cx, cz, h);
            // A ground height more than 1.2 from the tyre height, such as under a bridge, lays no
            // bead.
            if (Mathf.Abs(ground - cy) > 1.2f) return;
            float h0 = ground + 0.035f;
            Vector3 pos = new Vector3(cx, h0, cz) / U;
            Quaternion rot = Quaternion.Euler(0f, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 0f);
            // Width grows with slip up to a cap of 0.3: a slip of 25 adds exactly that 0.3, so the
            // width is 0.88. The extra 0.16 in length overlaps neighbouring beads so the trail has
            // no gaps.
            Vector3 sca = new Vector3(0.58f + Mathf.Min(0.3f, slip * 0.012f), 1f, len + 0.16f);
            _m[_cursor] = Matrix4x4.TRS(pos, rot, sca);
            _born[_cursor] = Time.time;
            // Once 3200 marks exist, each new one overwrites the oldest slot, and the count stays
            // at Max.
            _cursor = (_cursor + 1) % Max;
            if (_count < Max) _count++;
        }

        /// <summary>Step one car's two rear stamps: mark on a handbrake or a hard slide at speed.</summary>
        public static void Step(SwingTraffic.Car car, bool hand, float speed, float lateral, float steer, float handPull)
        {
            Ensure();
            if (car == null || !car.root) { ResetTrail(); return; }
            // mark only a DEFINITE slide (handbrake, or |lateral| over a firm breakaway) — not ordinary mild cornering, so smooth driving draws NO marks
            if ((!hand && !(Mathf.Abs(lateral) > 18f && handPull > 0.05f)) || speed < 12f) { ResetTrail(); return; }
            // The tyre offsets scale with the car's size against a reference of width 15.4 and
            // length 38. A zero size uses a factor of 1.
            float model = car.kind.w > 0f ? car.kind.w / 15.4f : 1f, modelLength = car.kind.l > 0f ? car.kind.l / 38f : 1f;
            Vector3 l = car.root.TransformPoint(new Vector3(-7.26f * model, 0f, -11.25f * modelLength) / U) * U, r = car.root.TransformPoint(new Vector3(7.26f * model, 0f, -11.25f * modelLength) / U) * U;
            // Slip grows with sideways speed and with steering at speed.
            float slip = Mathf.Abs(lateral) + Mathf.Abs(steer) * speed * 0.22f;
            SwingFx.Skid(l / U, r / U, slip, speed / U, Time.deltaTime);          // the skid effects for this very slip
            if (_hasPrev)
            {
                // Each end point moves on only when its own side laid a bead or jumped, so the two
                // tracks can advance on different frames.
                if (AddSegment(_prevL, l, slip)) _prevL = l;
                if (AddSegment(_prevR, r, slip)) { _prevR = r; }
            }
            else { _prevL = l; _prevR = r; _hasPrev = true; }
        }

        /// <summary>This frame's marks: live ones draw, a rewound one only those already laid at the scrub time (both by birth stamp).</summary>
        static void Draw()
        {
            if (!_ready || _count == 0 || _mat == null || _quad == null) return;
            // Drawing in replay reads Time.time birth stamps against PoseTime, so both have to use
            // the same clock.
            if (SwingReplay.Replaying) { DrawTaped(SwingReplay.PoseTime); return; }   // a rewound moment redraws ONLY the marks its time had written
            // Live drawing covers slots 0 to count-1. This is valid because slots fill from 0, and
            // once the buffer is full every slot is in use.
            for (int s = 0; s < _count; s += Batch)
            {
                int n = Mathf.Min(Batch, _count - s);
                Array.Copy(_m, s, _scratch, 0, n);
                Graphics.DrawMeshInstanced(_quad, 0, _mat, _scratch, n, null, ShadowCastingMode.Off, false, 0, null,
                    LightProbeUsage.Off, null);
            }
        }

        /// <summary>A rewound moment: only the beads laid by that time — the same order the live pass draws them in.</summary>
        static void DrawTaped(float t)
        {
            int n = 0;
            for (int i = 0; i < _count; i++)
            {
                // Marks laid after the scrub time are left out, and the remaining ones keep their
                // ring-slot order.
                if (_born[i] > t) continue;
                _scratch[n++] = _m[i];
                if (n == Batch) { Submit(n); n = 0; }
            }
            if (n > 0) Submit(n);
        }

        static void Submit(int n) => Graphics.DrawMeshInstanced(_quad, 0, _mat, _scratch, n, null,
            ShadowCastingMode.Off, false, 0, null, LightProbeUsage.Off, null);

        /// <summary>Spawn the draw runner at scene load, no scene edit needed.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void SpawnRunner()
        {
            // The check keeps a second scene load from adding a second runner, which would draw
            // every mark twice.
            if (UnityEngine.Object.FindAnyObjectByType<Runner>()) return;
            var go = new GameObject("~SwingSkidMarks") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }

        sealed class Runner : MonoBehaviour { void LateUpdate() => Draw(); }
    }
}
