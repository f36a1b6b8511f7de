using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // hide things outside the player's line of sight (wait until they look away)
    [DefaultExecutionOrder(10000)]
    public sealed class SwingUnseen : MonoBehaviour
    {
        private const float U = 6.76f;
        private const float NeverM = 6f;               // closer than this always empties
        private const float NearM  = 20f;              // ...so does this

        private static SwingUnseen _it;
        private static SwingPlayerMotor _motor;
        private static float _findAt;
        private static readonly List<Waiting> _waiting = new List<Waiting>(32);
        private static readonly List<Waiting> _ready = new List<Waiting>(16);
        private static readonly List<Renderer> _rends = new List<Renderer>(64);
        private static readonly Plane[] _frame = new Plane[6];
        private static readonly Vector3[] _points = new Vector3[9];
        private static readonly RaycastHit[] _between = new RaycastHit[24];
        // see-through bits, by name, for tiling-freed props
        private static readonly string[] Thin = {"glass", "pane", "skylight", "gate", "bar", "rail", "post",
            "fence", "paling", "barrier", "wire", "pole", "lamp", "cable", "wheel"};

        /// <summary>
        /// Clears the statics at startup, so a play session run without a domain reload starts with
        /// an empty queue.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
            _motor = null;
            _findAt = 0f;
            _waiting.Clear();
            _ready.Clear();
        }

        private static void Ensure()
        {
            // Outside play mode no host object is created.
            if (_it != null || !Application.isPlaying) return;
            var go = new GameObject("~SwingUnseen");
            // The host survives scene loads, so queued entries outlive the scene that queued them.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingUnseen>();
        }

        /// <summary>Run <paramref name="act"/> once this thing can no longer be seen (or never could). Give
        /// <paramref name="own"/> if it has a body that frees itself: flats owned by a truck that already
        /// drove away must not wait forever.</summary>
        public static void When(Func<Bounds> bounds, Action act, Transform own = null, Func<bool> stay = null)
        {
            // A null bounds or act is ignored and nothing is queued.
            if (bounds == null || act == null) return;
            Ensure();
            _waiting.Add(new Waiting { bounds = bounds, act = act, own = own, owned = own != null, stay = stay });
        }

        /// <summary>Destroy the game object when it leaves the player's view.</summary>
        public static void PutAway(GameObject go, Func<bool> stay = null)
        {
            if (go == null) return;
            var t = go.transform;
            When(() => Of(t), () => { if (t != null) Destroy(t.gameObject); }, t, stay);
        }

        /// <summary>Box that covers a transform and everything drawn under it.</summary>
        public static Bounds Of(Transform t)
        {
            if (t == null) return new Bounds(Vector3.zero, Vector3.zero);

            _rends.Clear();
            t.GetComponentsInChildren(false, _rends);
            bool any = false;
            // With no usable renderer the result is a zero-size box at the transform's position.
            var b = new Bounds(t.position, Vector3.zero);
            foreach (var r in _rends)
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;  // burst stutters vanish
                if (!any) { b = r.bounds; any = true; } else { b.Encapsulate(r.bounds); }
            }
            return b;
        }

        /// <summary>Box around an opponent as it stands (its parts, or the level capsule).</summary>
        public static Bounds Of(SwingOpponent o)
        {
            // With no parts the fallback is a 1.2 by 2.2 by 1.2 box, its centre lifted one unit
            // above the scaled anchor.
            if (o.N == null) return new Bounds(o.anchor / U + Vector3.up, new Vector3(1.2f, 2.2f, 1.2f));
            var b = new Bounds(o.N[0].pos / U, Vector3.zero);
            for (var i = 1; i < o.N.Length; i++) b.Encapsulate(o.N[i].pos / U);
            // This adds 0.5 to the full size, so 0.25 on each side.
            b.Expand(0.5f);
            return b;
        }

        private void LateUpdate()
        {
            // Nothing is released while a cutscene plays. Entries stay queued until it ends.
            if (_waiting.Count == 0 || SwingCutscene.Playing) return;
            var cam = Camera.main;
            if (cam == null) return;
            if (_motor == null && Time.unscaledTime >= _findAt)
            {
                // Search at most once a second of unscaled time, so a missing motor costs little
                // and the search still runs while time is scaled to zero.
                _findAt = Time.unscaledTime + 1f;
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
            }
            GeometryUtility.CalculateFrustumPlanes(cam, _frame);
            var eye = cam.transform.position;

            _ready.Clear();
            // Walk backwards so RemoveAt(i) never shifts an entry that hasn't been checked yet.
            for (var i = _waiting.Count - 1; i >= 0; i--)
            {
                var w = _waiting[i];
                try
                {
                    // The owned flag tells a transform that was never given apart from one that
                    // has since been destroyed. A destroyed owner drops the entry without running
                    // its act.
                    if (w.owned && w.own == null) { _waiting.RemoveAt(i); continue; }  // transport owns it now
                    if (w.stay != null && w.stay()) continue;
                    // An owner that is inactive in the hierarchy counts as unseen, so its act runs
                    // without any ray test.
                    if (!w.owned || w.own.gameObject.activeInHierarchy)
                    {
                        var b = w.bounds();
                        // A zero box, such as Of on a transform with no drawn parts, gets a 0.1
                        // size so the nine points still spread.
                        if (b.size == Vector3.zero) b.size = Vector3.one * 0.1f;
                        if (!CannotBeSeen(b, eye, w.own)) continue;
                    }
                }
                catch (Exception ex) { Debug.LogException(ex); _waiting.RemoveAt(i); continue; }
                _ready.Add(w);
            }
            // Acts run only after the scan. An act may call When, and Going reads _waiting during
            // the scan, so the list must not change mid-loop.
            foreach (var w in _ready)
            {
                _waiting.Remove(w);
                // The entry is already removed, so an act that throws is not retried and does not
                // stop the rest.
                try { w.act(); } catch (Exception ex) { Debug.LogException(ex); }
            }
            _ready.Clear();
        }

        /// <summary>Not visible from the camera: behind it, outside its view, or behind things.</summary>
        private static bool CannotBeSeen(Bounds b, Vector3 eye, Transform own)
        {
            var d2 = b.SqrDistance(eye);
            if (d2 < NeverM * NeverM) return false;                      // in the player's face
            if (_motor != null && b.SqrDistance(_motor.transform.position + Vector3.up) < NeverM * NeverM)
                return false;                                            // ...or at their back

            // Within NearM the view test is skipped, so only occlusion can hide a close object,
            // whatever the camera angle.
            if (d2 >= NearM * NearM)                                     // close by, bodies count regardless of angle
            {
                var box = b;
                // Bounds.Expand adds to the full size, so this widens each side by 0.75.
                box.Expand(1.5f);                                        // avoid popping at the frustum edge
                if (!GeometryUtility.TestPlanesAABB(_frame, box)) return true;  // outside the view
            }

            var lo = b.min;
            var hi = b.max;
            // Raise the low corners 0.2 so their rays don't graze the floor. Capping at the centre
            // keeps lo.y at or below hi.y on boxes under 0.4 tall.
            lo.y = Mathf.Min(lo.y + 0.2f, b.center.y);                   // just above the floor
            // centre plus the eight corners: a slim crate between the camera and half one corner must
            // not read as "the whole bloody thing is walled off".
            _points[0] = b.center;
            for (var c = 0; c < 8; c++)
                _points[c + 1] = new Vector3((c & 1) == 0 ? lo.x : hi.x, (c & 2) == 0 ? lo.y : hi.y, (c & 4) == 0 ? lo.z : hi.z);
            foreach (var p in _points)
                if (!Walled(eye, p, own)) return false;
            return true;
        }

        /// <summary>True when something solid (and not a thin one slips past) is between the eye and here.</summary>
        private static bool Walled(Vector3 eye, Vector3 p, Transform own)
        {
            var seg = p - eye;
            var len = seg.magnitude;
            // A point within 0.4 of the eye is never treated as blocked.
            if (len < 0.4f) return false;
            // Stopping 0.1 short keeps the target's own surface at p from counting. Only the first
            // 24 hits fit in the buffer, in no set order, and any beyond that are not checked.
            var n = Physics.RaycastNonAlloc(eye, seg / len, _between, len - 0.1f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var col = _between[i].collider;
                if (col == null || col.attachedRigidbody != null) continue;      // a crate slid aside is fine
                var t = col.transform;
                if (own != null && t.IsChildOf(own)) continue;                   // our own body: a met target is seen
                if (_motor != null && t.IsChildOf(_motor.transform)) continue;   // the player's own standing legs
                if (col.GetComponent<SwingApartmentGlass>() != null) continue;   // walk-through panes
                if (SeeThrough(t)) continue;                                     // railings, poles, wires, glass
                if (Moves(t)) continue;                                        // another truck frees the road ahead
                if (Going(t)) continue;                                        // true of it too, seen or not
                var r = col.GetComponent<Renderer>();
                // Queues from AlphaTest upward, including transparent, are let through.
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.AlphaTest)
                    continue;                                                    // a see-through material
                return true;
            }
            return false;
        }

        private static bool SeeThrough(Transform t)
        {
            var n = t.name;
            foreach (var word in Thin) if (n.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Part of someone else's truck: whatever blocks the sightline is about to be moved aside.</summary>
        private static bool Moves(Transform t)
        {
            var tN = SwingTraffic.Instance;
            if (tN != null && t.IsChildOf(tN.transform)) return true;
            var trucks = SwingArmy.Trucks;
            for (var i = 0; i < trucks.Count; i++)
                if (trucks[i] != null && trucks[i].root != null && t.IsChildOf(trucks[i].root)) return true;
            return false;
        }

        /// <summary>Part of thing already scheduled to go (a level's sets, say), whether it still stands.</summary>
        private static bool Going(Transform t)
        {
            foreach (var w in _waiting)
                if (w.owned && w.own != null && t.IsChildOf(w.own)) return true;
            return false;
        }

        private sealed class Waiting
        {
            public Func<Bounds> bounds;
            public Action act;
            public Transform own;
            public bool owned;
            public Func<bool> stay;
        }
    }
}
