/*
 * Keeps one district's bulb renderers lit or dark from three causes: a per-bulb shot-out flag, a
 * per-bulb timed blackout, and SwingJobPowerGrid.DarkAt tested at the bulb's centre. Bind loads
 * the bulbs and makes this component the one every static entry point acts on. Each of those entry
 * points changes state and then calls Refresh, which sends only changed glow states to
 * SwingBlackout.Glow. A shot-out bulb is handed to SwingFarRepair with a callback that clears its
 * flag. Timed blackouts are re-checked every frame only while one is still running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Drives the warehouse's hanging bulbs together: each glows unless it is shot out (until
    /// the far repair mends it), inside a blackout box, or on a cut of the power grid.
    /// </summary>
    public sealed class SwingWarehouseLamps : MonoBehaviour
    {
        /// <summary>
        /// Shoot counts a bulb as passed only when its centre lies within this distance of the shot
        /// segment; the test compares squares (0.36).
        /// </summary>
        private const float HitR = 0.6f;

        /// <summary>
        /// The one instance the static methods act on. Bind sets it, and OnDestroy clears it only
        /// if it still points here.
        /// </summary>
        private static SwingWarehouseLamps _it;

        private readonly List<Renderer> _bulbs = new List<Renderer>(37);
        /// <summary>
        /// The arrays run parallel to _bulbs. Bind re-creates them at its count, so an index means
        /// the same bulb in every array.
        /// </summary>
        private bool[] _shot = new bool[0];
        /// <summary>
        /// Holds the glow last sent to Glow, so Refresh can skip bulbs whose state has not changed.
        /// </summary>
        private bool[] _shown = new bool[0];
        /// <summary>
        /// Holds the Time.time at which a bulb's blackout ends; 0 means no blackout.
        /// </summary>
        private float[] _outUntil = new float[0];
        /// <summary>
        /// True while any blackout is still running, which keeps Update refreshing; Refresh
        /// recomputes it on every pass.
        /// </summary>
        private bool _outs;

        /// <summary>Takes the district's bulbs; the latest district built is the one driven.</summary>
        public void Bind(List<Transform> bulbs)
        {
            _bulbs.Clear();
            // A null transform keeps its slot with a null renderer, so indices still match the
            // list passed in. Lit is always false for that slot, and At falls back to this
            // object's position.
            foreach (var t in bulbs) _bulbs.Add(t != null ? t.GetComponent<Renderer>() : null);
            _shot = new bool[_bulbs.Count];
            _shown = new bool[_bulbs.Count];
            _outUntil = new float[_bulbs.Count];
            // Every bulb starts marked as shown lit, so the first Refresh calls Glow only for
            // bulbs that start dark.
            for (int i = 0; i < _shown.Length; i++) _shown[i] = true;
            _it = this;
            Refresh();
            Debug.Log("[SWING] warehouse lamps · " + _bulbs.Count + " bulbs");
        }

        private void OnDestroy()
        {
            if (_it == this) _it = null;
            // Repairs that Out queued against this instance are forgotten along with it.
            SwingFarRepair.Forget(this);
        }

        private void Update()
        {
            // Blackouts end by the clock, so they need polling. Grid changes instead arrive
            // through GridChanged.
            if (_outs) Refresh();
        }

        private Vector3 At(int i) => _bulbs[i] != null ? _bulbs[i].bounds.center : transform.position;

        /// <summary>
        /// A bulb whose blackout time is 0 or already past is not blocked by it. The grid test runs
        /// last, only for bulbs that pass the cheaper checks.
        /// </summary>
        private bool Lit(int i) => _bulbs[i] != null && !_shot[i] && _outUntil[i] <= Time.time && !SwingJobPowerGrid.DarkAt(At(i));

        /// <summary>Sets every bulb's glow to its state, touching only those that changed.</summary>
        private void Refresh()
        {
            _outs = false;
            for (int i = 0; i < _bulbs.Count; i++)
            {
                // This check comes before Lit, so a running blackout keeps the frame loop going
                // even when the bulb is also shot or grid-dark.
                if (_outUntil[i] > Time.time) _outs = true;
                bool lit = Lit(i);
                if (lit == _shown[i]) continue;
                _shown[i] = lit;
                SwingBlackout.Glow(_bulbs[i], lit);
            }
        }

        private void Out(int i, Vector3 dir)
        {
            _shot[i] = true;
            Vector3 at = At(i);
            // The length check stops the repair callback from indexing past arrays that a later
            // Bind replaced with shorter ones.
            SwingFarRepair.Later(this, i, at, () => { if (i < _shot.Length) { _shot[i] = false; Refresh(); } });
            SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 0.8f);
            // dir is the shot's direction, so -dir points the spark back toward the shooter.
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, -dir);
            Refresh();
            Debug.Log("[SWING] warehouse bulb " + i + " shot out");
        }

        /// <summary>A shot along a→b breaks the nearest lit bulb it passes.</summary>
        public static bool Shoot(Vector3 a, Vector3 b)
        {
            var it = _it;
            Vector3 ray = b - a;
            float len = ray.magnitude;
            // A zero-length shot has no direction to divide by.
            if (it == null || len < 0.001f) return false;
            Vector3 dir = ray / len;
            int best = -1;
            float bestS = float.MaxValue;
            for (int i = 0; i < it._bulbs.Count; i++)
            {
                Vector3 rel = it.At(i) - a;
                // The bulb is projected onto the shot and clamped to the segment. Example: with a
                // at the origin, b at (10,0,0) and a bulb at (12,0.3,0), s clamps to 10. The
                // offset is then (2,0.3,0), squared 4.09 > 0.36, so the bulb is missed.
                float s = Mathf.Clamp(Vector3.Dot(rel, dir), 0f, len);
                // Keeps the qualifying bulb nearest a along the shot. Unlit bulbs are skipped, so
                // a shot passes through ones already broken.
                if (s >= bestS || (rel - dir * s).sqrMagnitude > HitR * HitR || !it.Lit(i)) continue;
                best = i; bestS = s;
            }
            if (best < 0) return false;
            it.Out(best, dir);
            return true;
        }

        public static void Blackout(Vector3 centre, Vector3 half, float seconds)
        {
            var it = _it;
            if (it == null) return;
            for (int i = 0; i < it._bulbs.Count; i++)
            {
                Vector3 rel = it.At(i) - centre;
                // Faces count as outside because the tests are strict. Each bulb gets its own
                // length, 0.8–1.25 × seconds, and Max never shortens a longer blackout already
                // running.
                if (Mathf.Abs(rel.x) < half.x && Mathf.Abs(rel.y) < half.y && Mathf.Abs(rel.z) < half.z)
                    it._outUntil[i] = Mathf.Max(it._outUntil[i], Time.time + seconds * UnityEngine.Random.Range(0.8f, 1.25f));
            }
            it.Refresh();
        }

        public static void InReach(Vector3 at, float reach, List<ValueTuple<int, float>> into)
        {
            var it = _it;
            if (it == null) return;
            // Distances are compared squared; the square root is taken only for bulbs added.
            // Matches are appended to into, which is never cleared here.
            float r2 = reach * reach;
            for (int i = 0; i < it._bulbs.Count; i++)
            {
                float d2 = (it.At(i) - at).sqrMagnitude;
                if (d2 <= r2 && it.Lit(i)) into.Add(new ValueTuple<int, float>(i, Mathf.Sqrt(d2)));
            }
        }

        public static void BlastOut(int i, Vector3 from)
        {
            var it = _it;
            // Only a lit bulb can be blasted out.
            if (it == null || i < 0 || i >= it._bulbs.Count || !it.Lit(i)) return;
            Vector3 d = it.At(i) - from;
            // The spark points away from the blast centre. At the centre itself there is no
            // direction, so up is used.
            it.Out(i, d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up);
        }

        /// <summary>The power grid changed: bulbs on a cut go dark, those back on glow.</summary>
        public static void GridChanged()
        {
            if (_it != null) _it.Refresh();
        }

        public static void MendAll()
        {
            var it = _it;
            if (it == null) return;
            // Queued repairs are dropped first, since every flag is cleared here anyway.
            SwingFarRepair.Forget(it);
            for (int i = 0; i < it._shot.Length; i++) { it._shot[i] = false; it._outUntil[i] = 0f; }
            it.Refresh();
        }
    }
}
