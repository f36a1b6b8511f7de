/*
 * Plays short splat bursts at impact points and keeps a capped pool of reusable quads for them. A
 * scene singleton builds one soft-disc texture, a material and a unit quad mesh in Awake, and
 * every pooled burst shares them. Spawn claims a slot, places and orients it, and logs its start
 * time. Update then grows each live burst, fades it out and disables it after Duration seconds.
 * While SwingReplay.Replaying is set, Update instead works out each slot's opacity from those
 * logged start times at SwingReplay.PoseTime.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Impact burst — fans out along the surface at position + normal·ACTOR_RADIUS,
// sub-units ≈ world/6.76, drawn with a quad mesh and the splat texture. Pooled.
namespace Swing.UnityPort
{
    public sealed class SwingWebBurst : MonoBehaviour
    {
        const float U = 6.76f; // world per sub-unit
        const int PoolMax = 10;
        const float Duration = 0.34f;

        public Texture2D SplatTexture => _splat;

        Texture2D _splat;
        Material _material;
        Mesh _quad;

        static SwingWebBurst _instance;
        public static SwingWebBurst Instance
        {
            // Lazily resolves the singleton: it reuses a component already in the scene, or else
            // creates a host object, whose Awake runs inside AddComponent and builds the assets
            // before the caller uses them.
            get { if (!_instance) { _instance = FindFirstObjectByType<SwingWebBurst>(); if (!_instance) _instance = new GameObject("SwingWebBurst").AddComponent<SwingWebBurst>(); } return _instance; }
        }

        void Awake()
        {
            // A second copy removes its whole GameObject, so only one instance owns the pool and
            // the texture.
            if (_instance && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            BuildAssets();
        }

        void BuildAssets()
        {
            // White soft-edged disc — core → gone by d=1.
            _splat = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _splat.wrapMode = TextureWrapMode.Clamp;
            _splat.filterMode = FilterMode.Bilinear;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The half-pixel offset samples at pixel centres, so d is 0 at the middle and
                    // 1 at the edge of the inscribed circle.
                    float dx = x + 0.5f - 32f, dy = y + 0.5f - 32f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / 32f;
                    // The alpha profile is piecewise linear: at d=0 it is 1, at d=0.45 it is 0.85,
                    // at d=0.725 it is 0.425, and from d=1 outward (the corners) it is 0.
                    float a = d >= 1f ? 0f : d <= 0.45f ? Mathf.Lerp(1f, 0.85f, d / 0.45f) : Mathf.Lerp(0.85f, 0f, (d - 0.45f) / 0.55f);
                    px[y * 64 + x] = new Color(1, 1, 1, a);
                }
            _splat.SetPixels32(px);
            _splat.Apply();

            var shader = Shader.Find("Sprites/Default");
            // If Sprites/Default is not found, Unlit/Transparent is the fallback.
            if (!shader) shader = Shader.Find("Unlit/Transparent");
            _material = new Material(shader) { mainTexture = _splat };
            _quad = new Mesh { name = "WebBurstQuad" };
            // This is a 1×1 quad centred on the origin in the local XY plane, so localScale sets
            // its width directly and its local +Z is the facing axis.
            _quad.SetVertices(new List<Vector3> { new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(0.5f, 0.5f, 0), new(-0.5f, 0.5f, 0) });
            _quad.SetUVs(0, new List<Vector2> { new(0, 0), new(1, 0), new(1, 1), new(0, 1) });
            _quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            _quad.RecalculateBounds();
        }

        /// <summary>
        /// One pooled slot. T is the live age in seconds, Max is the final size, and Born keeps the
        /// Time.time of each spawn so replay can find which spawn was showing at a given moment.
        /// </summary>
        sealed class Burst
        {
            public Transform Quad;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock Block;
            public float T;
            public float Max;
            public bool Active;
            public readonly List<float> Born = new();
        }
        readonly List<Burst> _pool = new();

        public void Spawn(Vector3 position, Vector3 normal, float sizeSource)
        {
            // Reuse the first idle burst.
            Burst b = null;
            foreach (var q in _pool) 
            {
                if (!q.Active) { b = q; break; }
            }
            // A new object is made only when no slot is idle and the pool still holds fewer than
            // PoolMax (10) slots.
            if (b == null && _pool.Count < PoolMax)
            {
                var go = new GameObject("Burst");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _material;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                b = new Burst { Quad = go.transform, Renderer = mr, Block = new MaterialPropertyBlock() };
                _pool.Add(b);
            }
            if (b == null)
            {
                // All PoolMax slots live: recycle the one nearest done (highest t) — a new
                // impact must never be dropped just because ten bursts are still visible.
                float best = -1f;
                foreach (var q in _pool)
                {
                    if (q.T > best) { best = q.T; b = q; }
                }
            }
            if (b == null) return;

            var nrm = normal.sqrMagnitude > 0.5f ? normal.normalized : Vector3.forward;
            var tr = b.Quad;
            SwingReplay.Touch(tr);
            b.T = 0f;
            // For example, sizeSource 10 gives a Max between 10/6.76≈1.48 and 13/6.76≈1.92.
            b.Max = (sizeSource + Random.Range(0f, 3f)) / U;
            tr.position = position + nrm * 0.014792899f; // ACTOR_RADIUS/U
            // Fans along the impact normal.
            tr.rotation = Quaternion.FromToRotation(Vector3.forward, nrm);
            // The burst starts at 10% of Max, which matches Update's scale curve at ft=0.
            tr.localScale = Vector3.one * (b.Max * 0.1f);
            b.Active = true;
            tr.gameObject.SetActive(true);
            SwingReplay.Touch(tr);
            float fbNow = Time.time;
            while (b.Born.Count > 0 && b.Born[0] < fbNow - 200f) b.Born.RemoveAt(0);
            b.Born.Add(fbNow);
        }

        void Start() => SwingReplay.Container(transform);

        void PoseBlocks()
        {
            float t = SwingReplay.PoseTime;
            foreach (var b in _pool)
            {
                // If no spawn is at or before the pose time, born stays −∞. tt then becomes +∞ and
                // the slot is skipped.
                float born = float.NegativeInfinity;
                for (int k = b.Born.Count - 1; k >= 0; k--)
                    if (b.Born[k] <= t) { born = b.Born[k]; break; }
                float tt = (t - born) / Duration;
                if (tt < 0f || tt >= 1f) continue;
                // For example, tt=0.775 gives 1−0.225/0.45=0.5.
                float fade = tt < 0.55f ? 1f : 1f - (tt - 0.55f) / 0.45f;
                b.Block.SetColor("_Color", new Color(1, 1, 1, fade));
                b.Renderer.SetPropertyBlock(b.Block);
            }
        }

        void Update()
        {
            if (SwingReplay.Replaying) { PoseBlocks(); return; }
            float dt = Time.deltaTime;
            foreach (var b in _pool)
            {
                if (!b.Active) continue;
                b.T += dt;
                float ft = b.T / Duration;
                // At the end of its life the slot is marked idle and hidden, and Spawn can reuse
                // it.
                if (ft >= 1f) { b.Active = false; SwingReplay.Touch(b.Quad); b.Quad.gameObject.SetActive(false); SwingReplay.Touch(b.Quad); continue; }
                // easeOut pow4 scale, flat opacity to 55%, linear fade after.
                float p = 1f - Mathf.Pow(1f - ft, 4f);
                b.Quad.localScale = Vector3.one * (b.Max * (0.1f + 0.9f * p));
                float fade = ft < 0.55f ? 1f : 1f - (ft - 0.55f) / 0.45f;
                b.Block.SetColor("_Color", new Color(1, 1, 1, fade));
                b.Renderer.SetPropertyBlock(b.Block);
            }
        }
    }
}
