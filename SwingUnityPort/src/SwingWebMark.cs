/*
 * Leaves faded splat stamps at impact points, using a pool of up to 16 quads. The shared material
 * and mesh are built lazily on the first Spawn, and the texture comes from the SwingWebBurst
 * singleton. Each Spawn places a stamp slightly off the surface, facing along the impact normal,
 * and logs its start time with its duration. Update fades live stamps quadratically from 0.85
 * opacity and hides them when their duration runs out. During replay, PoseBlocks works out the
 * same opacity from the log at SwingReplay.PoseTime.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Web dot stuck at an impact point: spawned at the burst point with the impact
// normal, a splat stamp (3.4–4.6 u wide) that fades 0.85 → 0 over 6 s by default.
namespace Swing.UnityPort
{
    public sealed class SwingWebMark : MonoBehaviour
    {
        const float U = 6.76f;
        const int PoolMax = 16;

        Material _material;
        Mesh _quad;

        static SwingWebMark _instance;
        public static SwingWebMark Instance
        {
            // Finds a scene instance, or else creates one on demand.
            get { if (!_instance) { _instance = FindFirstObjectByType<SwingWebMark>(); if (!_instance) _instance = new GameObject("SwingWebMark").AddComponent<SwingWebMark>(); } return _instance; }
        }

        void Awake()
        {
            if (_instance && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
            // The material is created in Build, so it is destroyed here with the component.
            if (_material) Destroy(_material);
        }

        void Build()
        {
            // Build runs once. A non-null mesh means the material already exists too.
            if (_quad != null) return;
            var shader = Shader.Find("Sprites/Default");
            if (!shader) shader = Shader.Find("Unlit/Transparent");
            // 3001 is one past Unity's Transparent queue value of 3000, so marks draw after
            // materials in that queue.
            _material = new Material(shader) { renderQueue = 3001 };
            // Reading Instance can create the burst singleton, which builds the splat texture in
            // its own Awake.
            var burst = SwingWebBurst.Instance;
            if (burst) _material.mainTexture = burst.SplatTexture; // white soft disc
            _quad = new Mesh { name = "WebMarkQuad" };
            _quad.SetVertices(new List<Vector3> { new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(0.5f, 0.5f, 0), new(-0.5f, 0.5f, 0) });
            _quad.SetUVs(0, new List<Vector2> { new(0, 0), new(1, 0), new(1, 1), new(0, 1) });
            _quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            _quad.RecalculateBounds();
        }

        sealed class Mark
        {
            public Transform quad;
            public MeshRenderer renderer;
            public MaterialPropertyBlock block;
            public float t, dur;
            public bool active;
            /// <summary>
            /// Each entry holds (Time.time at spawn, duration in seconds), so replay fades each
            /// spawn over its own length.
            /// </summary>
            public readonly List<Vector2> born = new();
        }
        readonly List<Mark> _pool = new();

        public void Spawn(Vector3 position, Vector3 normal, float durSeconds)
        {
            Build();
            Mark m = null;
            foreach (var q in _pool) if (!q.active) { m = q; break; }
            if (m == null && _pool.Count < PoolMax)
            {
                var go = new GameObject("WebMark");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _material;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                m = new Mark { quad = go.transform, renderer = mr, block = new MaterialPropertyBlock() };
                _pool.Add(m);
            }
            if (m == null)
            {
                // All PoolMax slots live: recycle the closest-to-fading stamp.
                float best = -1f;
                foreach (var q in _pool)
                {
                    // Slots are ranked by the fraction of their life used, not by raw age. A 5
                    // s-old stamp of a 6 s mark (0.83) is recycled before a 5 s-old stamp of a 10
                    // s mark (0.5). The 0.001 floor avoids dividing by zero.
                    float frac = q.t / Mathf.Max(0.001f, q.dur);
                    if (frac > best) { best = frac; m = q; }
                }
            }
            if (m == null) return;

            var nrm = normal.sqrMagnitude > 0.5f ? normal.normalized : Vector3.forward;
            // The width is random in 3.4–4.6 divided by U.
            float size = (3.4f + Random.value * 1.2f) / U;
            var tr = m.quad;
            SwingReplay.Touch(tr);
            m.t = 0f;
            // A zero or negative duration falls back to 6 seconds.
            m.dur = durSeconds > 0f ? durSeconds : 6f;
            // This offset is smaller than the burst's, so a mark sits just behind a burst spawned
            // at the same point.
            tr.position = position + nrm * 0.011834319f;
            tr.rotation = Quaternion.FromToRotation(Vector3.forward, nrm);
            tr.localScale = new Vector3(size, size, 1f);
            m.active = true;
            m.quad.gameObject.SetActive(true);
            m.block.SetColor("_Color", new Color(1, 1, 1, 0.85f));
            m.renderer.SetPropertyBlock(m.block);
            SwingReplay.Touch(tr);
            float fmNow = Time.time;
            while (m.born.Count > 0 && m.born[0].x < fmNow - 200f) m.born.RemoveAt(0);
            m.born.Add(new Vector2(fmNow, m.dur));
        }

        void PoseBlocks()
        {
            float t = SwingReplay.PoseTime;
            foreach (var m in _pool)
            {
                // The default entry gives tt=+∞ when no spawn precedes the pose time, so that slot
                // is left unchanged.
                Vector2 best = new Vector2(float.NegativeInfinity, 1f);
                for (int k = m.born.Count - 1; k >= 0; k--)
                    if (m.born[k].x <= t) { best = m.born[k]; break; }
                float tt = (t - best.x) / Mathf.Max(0.001f, best.y);
                if (tt < 0f || tt >= 1f) continue;
                float alpha = 0.85f * (1f - tt) * (1f - tt);
                m.block.SetColor("_Color", new Color(1, 1, 1, alpha));
                m.renderer.SetPropertyBlock(m.block);
            }
        }

        void Update()
        {
            if (SwingReplay.Replaying) { PoseBlocks(); return; }
            float dt = Time.deltaTime;
            foreach (var m in _pool)
            {
                if (!m.active) continue;
                m.t += dt;
                float ft = m.t / Mathf.Max(0.001f, m.dur);
                if (ft >= 1f) { m.active = false; SwingReplay.Touch(m.quad); m.quad.gameObject.SetActive(false); SwingReplay.Touch(m.quad); continue; }
                // easeOut quad opacity.
                float alpha = 0.85f * (1f - ft) * (1f - ft);
                m.block.SetColor("_Color", new Color(1, 1, 1, alpha));
                m.renderer.SetPropertyBlock(m.block);
            }
        }
    }
}
