/*
 * Builds one mesh holding a small cube per beacon point on the first frame a SwingCityGenerator
 * with points exists. After that, each frame it rewrites the cubes' vertex colours when the blink
 * phase flips, when a beacon's state changes, or while any timed outage runs. Two per-beacon
 * arrays share the point order: _shot marks beacons put out by ShootAlong or BlastOut until
 * SwingFarRepair calls back, and _outUntil holds the time a BlackoutBox outage ends. Lit combines
 * both, and every query and recolour reads it. So one index names the same beacon in _at, in both
 * arrays and in the vertex block starting at index times eight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The red warning beacons on the tall roofs (the city generator's beacon points): one
    /// shared mesh of small lamps that blink together, brighter at night. A shot or a blast puts
    /// one out until the far repair mends it; a blackout darkens a box of them for a while.
    /// </summary>
    public sealed class SwingBeacons : MonoBehaviour
    {
        /// <summary>
        /// Size is each cube's edge; HitR is how close a shot's line must pass a beacon's centre.
        /// Each blink cycle lasts Period seconds and is on for the first OnFor of them, so 0.9 of
        /// every 1.6.
        /// </summary>
        private const float Size = 0.45f, HitR = 0.4f, Period = 1.6f, OnFor = 0.9f;

        public static SwingBeacons Instance { get; private set; }

        private readonly List<Vector3> _at = new List<Vector3>(256);
        private bool[] _shot = new bool[0];
        private float[] _outUntil = new float[0];
        private Mesh _mesh;
        private Material _mat;
        private float _night;
        private bool _built, _blinkWas, _dirty;

        private void Awake()
        {
            // The last instance to wake is the one Instance returns; OnDestroy clears it only
            // while it still points here.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            SwingFarRepair.Forget(this);
        }

        private void Update()
        {
            if (!_built)
            {
                var gen = FindFirstObjectByType<SwingCityGenerator>();
                // Until the generator exists and has points this returns early and tries again
                // next frame; once built, Build never runs again.
                if (gen == null || gen.BeaconPoints.Count == 0) return;
                Build(gen.BeaconPoints);
            }
            // Time 2.0 is 0.4 into the cycle, so on; time 2.6 is 1.0 into it, so off.
            bool blink = Mathf.Repeat(Time.time, Period) < OnFor;
            bool outs = false;
            for (int i = 0; i < _outUntil.Length; i++) if (_outUntil[i] > Time.time) { outs = true; break; }
            // _dirty takes the value of outs, so colours are rewritten every frame while an outage
            // runs. The frame after the last outage ends still recolours once, which relights
            // those beacons.
            if (blink != _blinkWas || _dirty || outs) { _blinkWas = blink; _dirty = outs; Recolour(blink); }
        }

        private void Build(IReadOnlyList<Vector3> points)
        {
            _built = true;
            _at.Clear();
            var v = new List<Vector3>(points.Count * 8);
            var t = new List<int>(points.Count * 36);
            // Six faces of four corner indices, where corner i takes bit 0 for x, bit 1 for y and
            // bit 2 for z. Each face becomes the triangles f0,f1,f2 and f0,f2,f3, so each beacon
            // adds 36 indices.
            int[] q = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            foreach (Vector3 p in points)
            {
                _at.Add(p);
                int b = v.Count;
                for (int i = 0; i < 8; i++)
                    v.Add(p + new Vector3((i & 1) == 0 ? -Size : Size, (i & 2) == 0 ? -Size : Size, (i & 4) == 0 ? -Size : Size) * 0.5f);
                for (int f = 0; f < 24; f += 4)
                {
                    t.Add(b + q[f]); t.Add(b + q[f + 1]); t.Add(b + q[f + 2]);
                    t.Add(b + q[f]); t.Add(b + q[f + 2]); t.Add(b + q[f + 3]);
                }
            }
            _shot = new bool[_at.Count];
            _outUntil = new float[_at.Count];
            // 32-bit indices, because 16-bit ones would cap the mesh at 65536 vertices, which is
            // 8192 beacons at eight vertices each.
            _mesh = new Mesh { name = "Beacons", indexFormat = IndexFormat.UInt32 };
            _mesh.SetVertices(v);
            _mesh.SetTriangles(t, 0);
            _mesh.RecalculateNormals();
            var go = new GameObject("Beacons", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = _mesh;
            _mat = new Material(Shader.Find("Standard")) { name = "Beacon", color = new Color(0.5f, 0.05f, 0.05f) };
            _mat.EnableKeyword("_EMISSION");
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Applies a night level that was set before the material existed.
            SetNight(_night);
            Recolour(true);
            Debug.Log("[SWING] beacons · " + _at.Count + " on the roofs");
        }

        /// <summary>
        /// An _outUntil of zero, its starting value, never counts as out.
        /// </summary>
        private bool Lit(int i) => !_shot[i] && _outUntil[i] <= Time.time;

        /// <summary>Each beacon's vertex colour: red while lit and in the blink, black otherwise.</summary>
        private void Recolour(bool blink)
        {
            if (_mesh == null) return;
            // Eight colours per beacon, in the same order as the vertices Build added.
            var c = new Color[_at.Count * 8];
            for (int i = 0; i < _at.Count; i++)
            {
                Color k = blink && Lit(i) ? new Color(1f, 0.06f, 0.04f) : Color.black;
                for (int j = 0; j < 8; j++) c[i * 8 + j] = k;
            }
            _mesh.colors = c;
        }

        public void SetNight(float night)
        {
            _night = Mathf.Clamp01(night);
            // Emission strength runs from 0.6 at night 0 to 4.6 at night 1.
            if (_mat != null) _mat.SetColor("_EmissionColor", new Color(1f, 0.06f, 0.04f) * (0.6f + 4f * _night));
        }

        /// <summary>A shot along a→b puts out the nearest lit beacon it passes.</summary>
        public bool ShootAlong(Vector3 a, Vector3 b)
        {
            Vector3 ray = b - a;
            float len = ray.magnitude;
            if (!_built || len < 0.001f) return false;
            Vector3 dir = ray / len;
            int best = -1;
            float bestS = float.MaxValue;
            for (int i = 0; i < _at.Count; i++)
            {
                Vector3 rel = _at[i] - a;
                // s is the distance along the shot to the point nearest the beacon, clamped to the
                // segment. A beacon 4 along a shot of length 10 and 0.3 off it passes, since 0.3
                // is under HitR. The smallest s wins, and on a tie the lower index wins.
                float s = Mathf.Clamp(Vector3.Dot(rel, dir), 0f, len);
                if (s >= bestS || (rel - dir * s).sqrMagnitude > HitR * HitR || !Lit(i)) continue;
                best = i; bestS = s;
            }
            if (best < 0) return false;
            ShootOut(best, dir);
            return true;
        }

        private void ShootOut(int i, Vector3 dir)
        {
            _shot[i] = true;
            Vector3 at = _at[i];
            // The callback relights the beacon only if its index still fits the current array, and
            // it sets _dirty so that Update recolours.
            SwingFarRepair.Later(this, i, at, () => { if (i < _shot.Length) { _shot[i] = false; _dirty = true; } });
            SwingSfx.BulletImpact(at, SwingSfx.Surface.GlassSmall, 0.8f);
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(at, -dir);
            _dirty = true;
            // Recolours at once with the last blink phase instead of waiting for Update.
            Recolour(_blinkWas);
            Debug.Log("[SWING] beacon " + i + " shot out");
        }

        public void InReach(Vector3 at, float reach, List<ValueTuple<int, float>> into)
        {
            float r2 = reach * reach;
            for (int i = 0; i < _at.Count; i++)
            {
                float d2 = (_at[i] - at).sqrMagnitude;
                if (d2 <= r2 && Lit(i)) into.Add(new ValueTuple<int, float>(i, Mathf.Sqrt(d2)));
            }
        }

        public void BlastOut(int i, Vector3 from)
        {
            if (i < 0 || i >= _at.Count || !Lit(i)) return;
            Vector3 d = _at[i] - from;
            // A blast centred exactly on the beacon has no direction, so the spark direction falls
            // back to Vector3.up.
            ShootOut(i, d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up);
        }

        public void BlackoutBox(Vector3 centre, Vector3 half, float seconds)
        {
            for (int i = 0; i < _at.Count; i++)
            {
                Vector3 rel = _at[i] - centre;
                // The box test is strict. Each beacon gets its own length of 0.8 to 1.25 times
                // seconds, so 10 gives 8 to 12.5, and Max keeps any longer outage already running.
                if (Mathf.Abs(rel.x) < half.x && Mathf.Abs(rel.y) < half.y && Mathf.Abs(rel.z) < half.z)
                    _outUntil[i] = Mathf.Max(_outUntil[i], Time.time + seconds * UnityEngine.Random.Range(0.8f, 1.25f));
            }
            _dirty = true;
        }

        /// <summary>Every beacon lit again.</summary>
        public void MendAll()
        {
            // Forget is called with the same key ShootOut passes to Later.
            SwingFarRepair.Forget(this);
            for (int i = 0; i < _shot.Length; i++) { _shot[i] = false; _outUntil[i] = 0f; }
            _dirty = true;
        }
    }
}
