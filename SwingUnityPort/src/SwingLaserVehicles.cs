/*
 * Keeps a registry of objects that the laser can cut, one entry per root transform, each with a
 * permission callback and a cut callback. Register adds an entry or updates the one for the same
 * root. Find, FindRoot and Cut look up an entry and check May before they build a target or call
 * its cut callback. Others lists the active entries with a reach radius. HiddenFrom raycasts for
 * any obstacle between two points, ignoring the entry's own parts. Entries whose root has been
 * destroyed are removed during Of and Others.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingLaserVehicles
    {
        public sealed class Entry
        {
            public Transform root;
            public Func<bool> may;
            public Func<Vector3, Vector3, Vector3, bool> cut;
            public float size = 2f, mass = 3000f, hold = 2f;
            public Transform owner;
            /// <summary>
            /// When null, Box falls back to SwingLaserTargets.BodyBox on the root.
            /// </summary>
            public Bounds? box;
            public bool sight = true;
        }

        static readonly List<Entry> _all = new List<Entry>(4);

        public static void Register(Transform root, Func<bool> may, Func<Vector3, Vector3, Vector3, bool> cut,
                                    float size, float mass, float hold)
        {
            Register(root, may, cut, size, mass, hold, null, null);
        }

        public static void Register(Transform root, Func<bool> may, Func<Vector3, Vector3, Vector3, bool> cut,
                                    float size, float mass, float hold, Transform owner, Bounds? box)
        {
            // Registering a root that is already present replaces may, cut, owner and box, but
            // keeps the size, mass and hold from its first registration.
            if (root == null || cut == null) return;
            for (int i = 0; i < _all.Count; ++i)
                if (_all[i].root == root)
                {
                    _all[i].may = may;
                    _all[i].cut = cut;
                    _all[i].owner = owner;
                    _all[i].box = box;
                    return;
                }
            _all.Add(new Entry { root = root, may = may, cut = cut, size = size, mass = mass,
                                 hold = hold, owner = owner, box = box });
        }

        /// <summary>
        /// Scans from the end so that RemoveAt on dead entries does not skip an index. A transform
        /// matches when it is the root, a descendant of the root, or a descendant of the owner, so
        /// a later registration wins over an earlier one.
        /// </summary>
        static Entry Of(Transform t)
        {
            if (t == null) return null;
            for (int i = _all.Count - 1; i >= 0; --i)
            {
                Entry en = _all[i];
                if (en.root == null) { _all.RemoveAt(i); continue; }
                if (t == en.root || t.IsChildOf(en.root) ||
                    (en.owner != null && t.IsChildOf(en.owner)))
                    return en;
            }
            return null;
        }

        public static bool May(Entry e)
        {
            // Nothing is cuttable while SwingNet.InRoom is true. A null may callback allows the
            // cut, and an exception thrown by it is logged and treated as a refusal.
            if (e == null || e.root == null || !e.root.gameObject.activeInHierarchy || SwingNet.InRoom) return false;
            try { return e.may == null || e.may(); }
            catch (Exception ex) { Debug.LogException(ex); return false; }
        }

        public static bool Find(Collider col, out SwingLaserTargets.Target t)
        {
            t = null;
            if (col == null || _all.Count == 0) return false;
            Entry en = Of(col.transform);
            if (!May(en)) return false;
            t = new SwingLaserTargets.Target {
                kind = SwingLaserTargets.Kind.Other, root = en.root,
                size = en.size, mass = en.mass, hold = en.hold,
                inside = SwingPlaneCut.Inside.Section
            };
            return true;
        }

        public static bool Cut(Transform root, Vector3 at, Vector3 n, Vector3 along)
        {
            Entry en = Of(root);
            if (!May(en)) return false;
            try { return en.cut(at, n, along); }
            catch (Exception ex) { Debug.LogException(ex); return false; }
        }

        /// <summary>
        /// Mask of every layer except 2, 5, 6 and 30.
        /// </summary>
        static readonly int Seen = ~(1 << 2 | 1 << 5 | 1 << 6 | 1 << 30);
        /// <summary>
        /// A shared buffer, so at most 16 hits per ray are examined and calls must not overlap.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[16];

        static bool Hidden(Vector3 e, Vector3 x, Entry en)
        {
            Vector3 v = x - e;
            // The ray stops 0.4 short of x so the target's own surface is not counted. For points
            // 5 apart it is 4.6 long, and dividing v by d + 0.4 normalises it. Points closer than
            // 0.5 never count as hidden.
            float d = v.magnitude - 0.4f;
            if (d <= 0.1f) return false;
            int n = Physics.RaycastNonAlloc(e, v / (d + 0.4f), _hits, d, Seen,
                                            QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; ++i)
            {
                Transform h = _hits[i].collider != null ? _hits[i].collider.transform : null;
                // The entry's own parts, its owner's parts, players and any collider with a
                // rigidbody do not block the view.
                if (h == null || h == en.root || h.IsChildOf(en.root)) continue;
                if (en.owner != null && h.IsChildOf(en.owner)) continue;
                if (h.GetComponentInParent<SwingPlayerMotor>() != null) continue;
                if (_hits[i].collider.attachedRigidbody != null) continue;
                return true;
            }
            return false;
        }

        public static void Others(List<SwingLaserTargets.Other> into)
        {
            for (int i = _all.Count - 1; i >= 0; --i)
            {
                Entry en = _all[i];
                if (en.root == null) { _all.RemoveAt(i); continue; }
                if (!en.root.gameObject.activeInHierarchy) continue;
                Bounds b = Box(en);
                into.Add(new SwingLaserTargets.Other {
                    root = en.root, kind = SwingLaserTargets.Kind.Other,
                    who = en,
                    reach = b.center.magnitude + b.extents.magnitude + 1f,
                    sight = en.sight,
                    draws = en.owner
                });
            }
        }

        public static Bounds Box(Entry en)
        {
            // A null or dead entry gets a unit box at the origin.
            if (en == null || en.root == null) return new Bounds(Vector3.zero, Vector3.one);
            return en.box.HasValue ? en.box.Value : SwingLaserTargets.BodyBox(en.root);
        }

        public static bool FindRoot(Transform root, out SwingLaserTargets.Target t)
        {
            t = null;
            Entry en = null;
            // Needs an exact root match, unlike Find, which also accepts children.
            for (int i = 0; i < _all.Count; ++i)
                if (_all[i].root == root && root != null) { en = _all[i]; break; }
            if (!May(en)) return false;
            t = new SwingLaserTargets.Target {
                kind = SwingLaserTargets.Kind.Other, root = en.root,
                size = en.size, mass = en.mass, hold = en.hold,
                inside = SwingPlaneCut.Inside.Section
            };
            return true;
        }

        public static bool HiddenFrom(Vector3 e, Vector3 x, Transform root)
        {
            // An unregistered root counts as not hidden.
            for (int i = 0; i < _all.Count; ++i)
                if (_all[i].root == root && root != null) return Hidden(e, x, _all[i]);
            return false;
        }
    }
}
