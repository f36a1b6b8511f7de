using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Keeps the slice parked on the street when it reaches it through a rotated limb.
    /// </summary>
    public sealed class SwingPieceGround : MonoBehaviour
    {
        /// <summary>
        /// At most this many pieces are looked at per physics step; with 40 pieces and 16 per step,
        /// each is revisited every third step.
        /// </summary>
        public static int PerStep = 16;
        /// <summary>
        /// How far above a piece's top a remembered ground may sit and still be used to lift the
        /// piece back onto it.
        /// </summary>
        public static float Through = 2.5f;
        /// <summary>
        /// Counts every lift made, never reset here.
        /// </summary>
        public static int Lifted;

        /// <summary>
        /// Shared by every query on the main thread; more than 12 hits under a point are not seen.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[12];
        private static SwingPieceGround _it;

        private readonly Dictionary<SwingAnatomySlice.SlicePiece, float> _ground = new Dictionary<SwingAnatomySlice.SlicePiece, float>(64);
        private readonly List<SwingAnatomySlice.SlicePiece> _gone = new List<SwingAnatomySlice.SlicePiece>(16);
        private int _next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // One instance for the whole run; it survives scene loads, so a second scene load does
            // not add another.
            if (_it != null)
                return;
            var go = new GameObject("~SwingPieceGround");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingPieceGround>();
        }

        private void FixedUpdate()
        {
            var pieces = SwingAnatomySlice.All;
            int n = pieces.Count;
            if (n == 0)
            {
                if (_ground.Count > 0) _ground.Clear();
                return;
            }
            int step = Mathf.Min(PerStep, n);
            for (int k = 0; k < step; k++)
            {
                // The list can shrink between steps, so the cursor wraps before reading rather
                // than after.
                if (_next >= pieces.Count) _next = 0;
                var p = pieces[_next++];
                if (p != null) Look(p);
            }
            // pieces destroyed or switched off are dropped once the table has grown well past the live count.
            if (_ground.Count > n + 32)
            {
                _gone.Clear();
                foreach (var kv in _ground)
                    if (kv.Key == null || !kv.Key.isActiveAndEnabled)
                        _gone.Add(kv.Key);
                foreach (var p in _gone)
                    _ground.Remove(p);
            }
        }

        private void Look(SwingAnatomySlice.SlicePiece p)
        {
            var c = p.GetComponent<Collider>();
            var rb = p.GetComponent<Rigidbody>();
            if (c == null || !c.enabled || rb == null || rb.isKinematic)
                return;
            // a floating piece is held up on purpose; leave it be.
            if (p.GetComponent<SwingBoats.LaserFloat>() != null) { _ground.Remove(p); return; }
            var b = c.bounds;
            var ctr = b.center;
            // a remembered ground above the piece counts only while it is still there and no more
            // than Through above the piece's top.
            if (_ground.TryGetValue(p, out float hg) && hg > b.max.y + 0.05f && hg - b.max.y <= Through
                && Static(new Vector3(ctr.x, hg + 1f, ctr.z), hg + 1f - b.max.y, p.transform, out RaycastHit sh)
                && sh.normal.y >= 0.6f && Mathf.Abs(sh.point.y - hg) <= 0.4f && sh.point.y > b.max.y)
            {
                // the highest level ground under the four corners, near the remembered height, wins.
                float top = sh.point.y;
                // Corners at 80% of the extents; bits 0 and 1 of k pick the sign on x and z.
                for (int k = 0; k < 4; k++)
                {
                    var q = new Vector3(ctr.x + b.extents.x * 0.8f * ((k & 1) == 0 ? -1f : 1f), hg + 1.2f,
                                        ctr.z + b.extents.z * 0.8f * ((k & 2) == 0 ? -1f : 1f));
                    // Only higher hits below hg + 0.8 count, so a wall or a shelf above the
                    // remembered ground is not picked.
                    if (Static(q, 1.8f, p.transform, out var sk) && sk.normal.y >= 0.6f && sk.point.y > top && sk.point.y < hg + 0.8f)
                        top = sk.point.y;
                }
                // A 0.03 margin sets the bottom just above the ground so it does not start out
                // touching.
                var lift = Vector3.up * (top - b.min.y + 0.03f);
                rb.position += lift;
                // The transform is moved too, so the new place shows this frame rather than after
                // the next sync.
                p.transform.position += lift;
                // the vertical speed is dropped and the rest damped, so the lift does not bounce the piece.
                var v = rb.linearVelocity;
                rb.linearVelocity = new Vector3(v.x * 0.3f, 0f, v.z * 0.3f);
                rb.angularVelocity *= 0.3f;
                rb.WakeUp();
                Lifted++;
                if (SwingLaserEyes.Trace)
                    Debug.Log("[SWING] laser · a piece gone through the street put back on it: " + p.name + " from "
                              + b.min.y.ToString("F2") + " to " + top.ToString("F2"));
                return;
            }
            // the reach covers how far the piece falls before the sweep comes round again.
            float gap = Mathf.Max(1f, Mathf.Ceil(SwingAnatomySlice.All.Count / (float)Mathf.Max(1, PerStep))) * Time.fixedDeltaTime;
            // Double the drop at the current fall speed over that gap, so a quick faller still has
            // ground recorded under it.
            float extra = Mathf.Max(0f, -rb.linearVelocity.y) * gap * 2f;
            // Cast from just above the top down the full height plus 1.5, so ground the piece is
            // already sinking into is still found.
            if (Static(new Vector3(ctr.x, b.max.y + 0.05f, ctr.z), b.size.y + 1.5f + extra, p.transform, out RaycastHit h))
                _ground[p] = h.point.y;
        }

        // the first thing below that is not the body's own bones and is standing still.
        private static bool Static(Vector3 from, float reach, Transform self, out RaycastHit hit)
        {
            hit = default;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, _hits, Mathf.Max(0.05f, reach), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int k = 0; k < n; k++)
            {
                var h = _hits[k];
                // Anything with a rigidbody counts as moving and is skipped, as are the piece's
                // own child colliders.
                if (h.collider == null || h.collider.attachedRigidbody != null || h.collider.transform.IsChildOf(self))
                    continue;
                // Non-alloc hits come in no set order, so the nearest is picked by distance.
                if (h.distance < best) { best = h.distance; hit = h; found = true; }
            }
            return found;
        }
    }
}
