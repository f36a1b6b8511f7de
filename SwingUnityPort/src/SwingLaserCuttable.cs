using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>A part the laser can cut. The test passes when a real beam
    /// cuts it, through this object's own <see cref="cut"/> action, and it
    /// checks only its own end.
    ///
    /// The point of cutting something is the sight of it: the thing rests
    /// still while the laser works `seconds` of beam on it, sparks from where
    /// it's held, and goes the instant the beam has been steady that long.</summary>
    public sealed class SwingLaserCuttable : MonoBehaviour
    {
        public Action<SwingLaserCuttable> cut;
        public float seconds = 2.5f;

        /// <summary>
        /// Zero or negative seconds counts as fully cut; otherwise beam time over seconds, held to
        /// 0..1, so 1.25 s of 2.5 reads 0.5.
        /// </summary>
        public float Progress01 =>
            seconds <= 0f ? 1f : Mathf.Clamp01(_taken / seconds);

        public bool Done { get; private set; }
        /// <summary>
        /// Stays true for 0.12 s after the last Beam call, so one skipped frame doesn't drop it.
        /// </summary>
        public bool Taking => Time.time - _lastAt < 0.12f;

        static readonly List<SwingLaserCuttable> _all = new List<SwingLaserCuttable>(8);

        public static IReadOnlyList<SwingLaserCuttable> All => _all;

        public static SwingLaserCuttable Make(GameObject go, float seconds,
            Action<SwingLaserCuttable> onCut)
        {
            if (go == null) return null;
            var c = go.GetComponent<SwingLaserCuttable>();
            if (c == null) c = go.AddComponent<SwingLaserCuttable>();
            // Held at 0.05 s or more; reuses a component already on the object instead of adding a
            // second.
            c.seconds = Mathf.Max(0.05f, seconds);
            c.cut = onCut;
            return c;
        }

        /// <summary>
        /// The Contains check keeps a re-enable from listing the part twice.
        /// </summary>
        void OnEnable() { if (!_all.Contains(this)) _all.Add(this); }
        void OnDisable() { _all.Remove(this); }

        float _taken, _lastAt = -9f;

        /// <summary>What the laser charges into you, this fixed frame (never
        /// called by this script itself). True ONLY on the frame the beam has
        /// been on this part long enough to cut it.</summary>
        public bool Beam(float dt, Vector3 at, Vector3 normal)
        {
            // Once Done, further beam does nothing, so the burst, sound and cut action run only
            // once.
            if (Done || dt <= 0f) return false;
            _taken += dt;
            _lastAt = Time.time;
            // Roughly 60% of beam frames throw a small spark burst, nudged 0.02 off the surface
            // along the normal.
            if (UnityEngine.Random.value < 0.6f)
                SwingCinders.Burst(at + normal * 0.02f, 2, 3.5f, 0.015f, 0.05f);
            if (_taken < seconds) return false;
            Done = true;
            SwingCinders.Burst(at, 18, 6f, 0.02f, 0.08f);
            SwingSfx.Scene("impact_sheetmetal", at, 0.9f, 8f, 22000f);
            Debug.Log("[SWING] laser · cut through " + name + " after " + seconds.ToString("0.0")
                + " s of beam");
            // A throwing end action is logged, not passed on, so Beam still returns true and Done
            // stays set.
            try { cut?.Invoke(this); }
            catch (Exception e) { Debug.LogWarning("[SWING] laser · a cut part's own end threw: " + e); }
            return true;
        }
    }
}
