/*
 * Puts a recorded take on screen in place of the live scene. BeginFile refuses when playback is
 * already on, builds a player object and streams the gzip file into LoadAndBegin. If loading
 * throws, the half-built player is ended and destroyed. LoadAndBegin hides the live renderers,
 * makes a root for the take's objects under the player, reads the take and then marks playback on.
 * FileTime maps a time in the file to the game time it was recorded at, using the player's sorted
 * key arrays.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        // ---- a take the game recorded, played as this scene ----

        /// <summary>Begins playing a recorded take from a gzip-compressed file. False if there's no file, it isn't a valid take, or playback is
        /// already on.</summary>
        public static bool BeginFile(string path)
        {
            if (_it == null || _it._replaying || _play != null || string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
            // Stopwatch ticks at the start, so the load time can be logged in milliseconds.
            long t0 = Clock;
            var p = MakePlay(false);
            try
            {
                // LoadAndBegin only ever returns true, so the code after this block runs only when
                // something in here throws.
                using (var fs = System.IO.File.OpenRead(path))
                using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
                using (var br = new System.IO.BinaryReader(gz))
                    if (p.LoadAndBegin(br, System.IO.Path.GetFileName(path), null, t0)) return true;
            }
            catch (System.Exception e) { Debug.LogWarning("[SWING] tape · couldn't play the take's world: " + e); }
            // Ending a partly loaded player may itself throw; that is swallowed so the reset and
            // the destroy below still happen.
            try { p.EndFileReplay(); } catch { }
            // With _play null again, the guard in BeginFile lets a later call try again.
            _play = null;
            Destroy(p.gameObject);
            return false;
        }

        /// <summary>The game time the take's world was recorded at, for this file time, interpolated between the recorded keys.</summary>
        public static bool FileTime(float t, out float gameT)
        {
            gameT = 0f;
            var s = _play;
            // With no player, no file world or no keys, the result is false and gameT stays 0.
            if (s == null || !s._fileWorld || s._fwT == null || s._fwT.Length == 0) return false;
            var xs = s._fwT;
            int n = xs.Length;
            // Times before the first key or after the last clamp to the end values rather than
            // extrapolating.
            if (t <= xs[0]) { gameT = s._fwG[0]; return true; }
            if (t >= xs[n - 1]) { gameT = s._fwG[n - 1]; return true; }
            int lo = 0, hi = n - 1;
            // The binary search needs _fwT ascending, and it ends with xs[lo] <= t < xs[hi] and hi
            // = lo + 1. With keys 0, 2, 4 and t = 3: m = 1, and since 2 <= 3, lo = 1, which stops
            // the loop at lo 1, hi 2.
            while (hi - lo > 1) { int m = (lo + hi) >> 1; if (xs[m] <= t) lo = m; else hi = m; }
            // Two keys at the same time give f = 0 instead of a division by zero. Continuing the
            // example with game times 10, 11, 15: f = (3 − 2) / (4 − 2) = 0.5, so gameT = Lerp(11,
            // 15, 0.5) = 13.
            float f = xs[hi] > xs[lo] ? (t - xs[lo]) / (xs[hi] - xs[lo]) : 0f;
            gameT = Mathf.Lerp(s._fwG[lo], s._fwG[hi], f);
            return true;
        }

        /// <summary>
        /// Only returns true, so BeginFile treats any exception out of here as a failed load.
        /// </summary>
        bool LoadAndBegin(System.IO.BinaryReader b, string label, WWorld live, long t0)
        {
            // The hidden lists are emptied first so they hold only what is hidden for this take.
            _hiddenLive.Clear();
            _hiddenWas.Clear();
            _hiddenIds.Clear();
            _fileWorld = true;
            _looks0 = 0;
            HideLive();
            // The take's objects are built under this root, which sits under the player, so
            // destroying the player removes them too.
            _fileRoot = new GameObject("~SwingReplayWorld (a take's)").transform;
            _fileRoot.SetParent(transform, false);
            Read(b, live);
            SaveGore();
            SaveSky();
            _replaying = true;
            _poseT = _lastT;
            // Unscaled time, so the one-second deadline runs even while timeScale is slowed or
            // zero.
            _rehideAt = Time.unscaledTime + 1f;
            // Ticks divided by Stopwatch.Frequency give seconds; for example, 5,000,000 ticks at
            // 10,000,000 per second logs 500 ms.
            Debug.Log($"[SWING] tape · {label}: {_lastT - _firstT:0.0} s, {_byId.Count} parts, {_psf.Count} particle frames, {_lns.Count} lines, {_lts.Count} lights, "
                + $"{_svs.Count} sounds, {_sky.Count} sky keys, {_meshLogs.Count + _matLogs.Count + _blockLogs.Count + _floatLogs.Count + _fadeLogs.Count + _holes.Count + _shapes.Count + _vertLogs.Count} change logs, "
                + $"{_hiddenLive.Count} live things hidden{(_room ? ", the room going on under it" : "")} ({(Clock - t0) * 1000f / System.Diagnostics.Stopwatch.Frequency:0} ms)");
            return true;
        }

        /// <summary>Takes this scene's own renderers off screen while the take's world is up, leaving the motor's own untouched.</summary>
        void HideLive()
        {
            var it = _it;
            if (it == null) return;
            // The motor's transform is handed to HideUnder as the subtree to spare.
            var me = Motor != null ? _motor.transform : null;

            // Player units are skipped, as are entries whose root is gone.
            foreach (var u in it._units)
                if (!u.player && u.root != null) HideUnder(u.root, me);
            foreach (var L in it._laid)
                if (L.rs != null) foreach (var r in L.rs) Hide(r);
            foreach (var k in it._kinds)
                foreach (var o in k.found)
                {
                    var tr = o as Component;
                    if (tr == null) continue;
                    // With fleet set, only the named child subtree is hidden; Find returns null
                    // when that child is absent, and the object is passed over.
                    var root = k.fleet != null ? tr.transform.Find(k.fleet) : tr.transform;
                    if (root != null) HideUnder(root, me);
                }
            foreach (var c in it._containers)
                if (c.Item1 != null) HideUnder(c.Item1, me);
            foreach (var k in it._keeps)
                if (k.Item1 != null) HideUnder(k.Item1, me);

            // Either van list may be null and may hold destroyed entries, so both are checked.
            var vans = SwingVanController.AllVans;
            if (vans != null)
                foreach (var v in vans)
                    if (v != null && v.root != null) HideUnder(v.root, me);
            var owned = SwingVanController.OwnedVans;
            if (owned != null)
                foreach (var v in owned)
                    if (v != null && v.root != null) HideUnder(v.root, me);

            foreach (var ac in SwingAircraft.All) if (ac != null) HideUnder(ac.transform, me);
            foreach (var act in SwingActor.All) if (act != null) HideUnder(act.transform, me);

            if (SwingSub.Root != null) HideUnder(SwingSub.Root, me);
            if (SwingParachute.ChuteRoot != null) HideUnder(SwingParachute.ChuteRoot, me);

            // Particles: the renderer alone.
            foreach (var p in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
                if (Ours(p.transform) && p.TryGetComponent(out ParticleSystemRenderer r)) Hide(r);
            // Line and trail renderers found scene-wide are hidden only when Ours accepts them.
            foreach (var l in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
                if (Ours(l.transform)) Hide(l);
            foreach (var t in Object.FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None))
                if (Ours(t.transform)) Hide(t);

            foreach (var ln in it._lns)
                if (ln.r != null) Hide(ln.r);

            HideOverlays();
            HideLiveLights(it);
        }

        void HideUnder(Transform root, Transform him)
        {
            // The _untaped check runs only when that set has entries, and a root it matches keeps
            // all its renderers.
            if (_untaped.Count > 0 && Untaped(root)) return;
            // Inactive children are included, and the same _hideTmp list is reused between calls.
            root.GetComponentsInChildren(true, _hideTmp);
            for (int i = 0; i < _hideTmp.Count; i++)
            {
                var r = _hideTmp[i];
                if (r == null) continue;
                // IsChildOf is true for him itself as well as for its descendants, so the motor's
                // own renderers stay up.
                if (him != null && r.transform.IsChildOf(him)) continue;
                Hide(r);
            }
        }
    }
}
