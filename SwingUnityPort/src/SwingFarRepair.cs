using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Broken lamps and glass are mended later, out of sight: a repair waits at least MinWait
    /// seconds and then runs once the camera is Far away from it or looking away.
    /// </summary>
    public sealed class SwingFarRepair : MonoBehaviour
    {
        private const float MinWait = 20f, Far = 60f;

        private sealed class Job
        {
            public object owner;
            public int index;
            public Vector3 at;
            public Action mend;
            public Transform follow;
            public bool followed;
            public float due;
        }

        private static SwingFarRepair _it;
        private static readonly List<Job> _jobs = new List<Job>(64);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _jobs.Clear(); }

        private static void Ensure()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingFarRepair") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingFarRepair>();
        }

        /// <summary>Queues owner's repair number index at a world point (following a moving
        /// part when given); a second call for the same owner and index replaces the first.</summary>
        public static void Later(object owner, int index, Vector3 at, Action mend, Transform follow = null)
        {
            if (mend == null) return;
            Ensure();
            _jobs.RemoveAll(j => j.owner == owner && j.index == index);
            _jobs.Add(new Job { owner = owner, index = index, at = at, mend = mend, follow = follow, followed = follow != null, due = Time.time + MinWait });
        }

        /// <summary>Drops every repair still pending for owner.</summary>
        public static void Forget(object owner) => _jobs.RemoveAll(j => j.owner == owner);

        /// <summary>Runs every pending repair now; returns how many ran.</summary>
        public static int FixAll()
        {
            var all = _jobs.ToArray();
            _jobs.Clear();
            foreach (var j in all) Run(j);
            return all.Length;
        }

        private static void Run(Job j)
        {
            try { j.mend(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void Update()
        {
            Camera cam = Camera.main;
            float now = Time.time;
            for (int i = _jobs.Count - 1; i >= 0 && i < _jobs.Count; i--)
            {
                Job j = _jobs[i];
                if (j.followed && j.follow == null) { _jobs.RemoveAt(i); continue; }
                if (now < j.due) continue;
                Vector3 at = j.follow != null ? j.follow.position : j.at;
                if (cam != null)
                {
                    Vector3 d = at - cam.transform.position;
                    if (d.magnitude < Far && Vector3.Dot(d, cam.transform.forward) > 0f) continue;
                }
                _jobs.RemoveAt(i);
                Run(j);
            }
        }
    }
}
