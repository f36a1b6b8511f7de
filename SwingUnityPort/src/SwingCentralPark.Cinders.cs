/*
 * Simulates up to 160 glowing cinders and flakes on the CPU and draws them through one particle
 * system that never emits on its own. The static Shed and Burst calls append records into a fixed
 * array owned by the single component that Boot creates. Each frame, Update ages, cools, moves and
 * collides every record, removing expired ones, then Draw copies the live records into particle
 * slots. A cinder that lands slowly on a fairly flat surface rests and follows the transform it
 * hit, and water removes it. The meshes and crack texture are generated procedurally once and held
 * in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

    public static partial class SwingCentralPark {
        struct Slab { public float x, z, len, wid, hgt, yaw, dip, sink; public int seed; }
        struct TreeRec { public float x, z, cr, tr, h, lift; }
        struct CartRec { public float x, z, yaw; }
        struct GateRec { public float x, z, side; public bool dressed; }
        struct RockRec { public float x, z, r; }

        internal struct PostSpot { public Vector3 at; public float yaw; public bool feeder; }
        struct NightSurface { public Material m; public Color day; public float k; }

        struct Site { public string what; public float x, z, r; }

        struct Spot { public float x, z, h, s; public int k; }
        struct LinkRec { public Vector2 a, b; public float half; }

        internal struct SeatRec {
            public Vector2 at, front, benchAt;
            public float yaw, top;
            public bool back, stone, plaza;
            public int bench, path, pt, dir;
        }
        struct Knoll { public float x, z, rx, rz, h, cs, sn, p1, p2; }
    }

    public sealed class SwingCinders : MonoBehaviour {
        /// <summary>
        /// Capacity of both arrays and of the particle system; once it is reached, Shed and Burst
        /// silently drop new cinders.
        /// </summary>
        const int Max = 160;
        /// <summary>
        /// Set only by Boot; while it is null, every static entry point does nothing.
        /// </summary>
        static SwingCinders _it;
        readonly Bit[] _b = new Bit[Max];
        readonly ParticleSystem.Particle[] _pp = new ParticleSystem.Particle[Max];
        /// <summary>
        /// Entries [0, _n) are live. Removal moves the last entry into the hole, so order is not
        /// kept.
        /// </summary>
        int _n;
        ParticleSystem _ps;
        static Mesh[] _meshes;
        static Material _mat;
        /// <summary>
        /// Raycast mask covering every layer except 2, 5, 6 and 30.
        /// </summary>
        static readonly int Env = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
        /// <summary>
        /// Per-cinder state: heat runs from 1 down to 0 at rate cool per second, trail and wisp
        /// accumulate fractional emission, and on/local anchor a resting cinder.
        /// </summary>
        struct Bit {
            public Vector3 p, v, rot, spin, local;
            public float size, heat, cool, age, life, trail, wisp, seed;
            public int mesh;
            public bool flake, rest, hit;
            public Transform on;
        }

        const float U = 6.76f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            // Runs after the first scene loads and keeps a single pool alive across later loads.
            if (FindFirstObjectByType<SwingCinders>() != null) return;
            var go = new GameObject("~SwingCinders");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingCinders>();
        }

        public static void Shed(Vector3 at, Vector3 v, float size, bool flake = false) {
            if (_it == null || _it._n >= Max) return;
            // Flakes cool fast and die young: a flake at heat 0.9 with cool 0.5 goes dark in about
            // 1.8 s and lives 2.2 to 3.6 s. A lump at cool 0.13 glows about 7 s of its 7 to 11 s
            // life.
            _it.Add(at, v, size, flake, flake ? Random.Range(0.45f, 0.7f)
                                              : Random.Range(0.1f, 0.17f), flake ? Random.Range(2.2f, 3.6f) : Random.Range(7f, 11f));
        }

        public static void Burst(Vector3 at, int count, float speed, float minSize,
                                 float maxSize) {
            if (_it == null) return;
            // Stops as soon as the pool fills, so fewer than count cinders may be added.
            for (int i = 0; i < count && _it._n < Max; i++) {
                Vector3 d = Random.onUnitSphere;
                // Forces the vertical part into [0.25, 1.05] before normalising, so bursts fly
                // upward. A straight-down (0, -1, 0) becomes (0, 1.05, 0).
                d.y = Mathf.Abs(d.y) * 0.8f + 0.25f;
                _it.Add(at + d * 0.4f, d.normalized * speed * Random.Range(0.35f, 1f), Random.Range(minSize, maxSize), false, Random.Range(0.08f, 0.14f), Random.Range(8f, 12f));
            }
        }

        /// <summary>
        /// Does not check capacity; callers check _n against Max first. Mesh indices 0 to 1 are
        /// lumps and 2 to 3 are flakes, matching the order Build fills. Random trail and wisp
        /// starts stagger emission.
        /// </summary>
        void Add(Vector3 at, Vector3 v, float size, bool flake, float cool, float life) {
            _b[_n++] = new Bit {
                p = at, v = v, size = size, flake = flake,
                heat = Random.Range(0.8f, 1f), cool = cool, life = life,
                rot = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f),
                    Random.Range(0f, 360f)), spin = Random.insideUnitSphere *
                    (flake ? 260f : 540f), seed = Random.Range(0f, 100f),
                mesh = flake ? Random.Range(2, 4) : Random.Range(0, 2),
                trail = Random.value, wisp = Random.value };
        }

        void Update() {
            float dt = Time.deltaTime;
            // An empty pool or a paused frame changes nothing and skips the redraw. The particle
            // system is built lazily on the first frame with live cinders.
            if (_n == 0 || dt <= 0f) return;
            if (_ps == null) Build();
            float now = Time.time;
            float storm = Mathf.Clamp01(SwingWeather.Rain + SwingWeather.Storm * 0.5f);
            Vector3 wind = SwingFire.WindNow;
            // Thins emission when crowded: up to 40 cinders gives 1, 110 gives 0.5, and 138 or
            // more hits the 0.3 floor.
            float trailScale = Mathf.Clamp(1f - (_n - 40f) / 140f, 0.3f, 1f);
            // Walks backwards so the entry swapped into slot i has already been processed this
            // frame.
            for (int i = _n - 1; i >= 0; i--) {
                ref Bit b = ref _b[i];
                b.age += dt;
                if (b.age >= b.life) {
                    _b[i] = _b[--_n];
                    continue;
                }
                // Resting lumps cool at 55% speed, and full rain or storm triples the rate. For
                // example, cool 0.15 with storm 1 gives 0.45 per second.
                b.heat = Mathf.Max(0f, b.heat - dt * b.cool * ((b.rest && !b.flake)
                    ? 0.55f : 1f) * (1f + storm * 2f));
                if (!b.rest) {
                    // Smaller cinders feel more drag. The 0.02 size floor caps it.
                    float drag = (b.flake ? 0.035f : 0.006f) / Mathf.Max(0.02f, b.size);
                    b.v.y -= 9.81f * dt;
                    Vector3 rel = b.v - wind * (b.flake ? 1f : 0.3f);
                    // The Min(1, …) clamp keeps one step from overshooting the wind speed. Flakes
                    // follow the full wind, lumps 30% of it.
                    b.v -= rel * Mathf.Min(1f, rel.magnitude * drag * dt);
                    if (b.flake) {
                        float n = now * 3.1f + b.seed;
                        // Perlin flutter adds up to ±4.5 units per second² sideways to flakes
                        // only.
                        b.v += new Vector3(Mathf.PerlinNoise(n, b.seed) - 0.5f, 0f,
                            Mathf.PerlinNoise(b.seed, n) - 0.5f) * (9f * dt);
                    }
                    Vector3 step = b.v * dt;
                    float slen = step.magnitude;
                    float r = b.size * 0.4f;
                    // The ray is lengthened by the radius r so the cinder stops r short of the
                    // surface. Trigger colliders are ignored.
                    if (slen > 1e-5f && Physics.Raycast(b.p, step / slen,
                            out RaycastHit hit, slen + r, Env, QueryTriggerInteraction.Ignore)) {
                        Vector3 n = hit.normal;
                        float vn = Vector3.Dot(b.v, n);
                        Vector3 tang = b.v - n * vn;
                        float speed = b.v.magnitude;
                        b.p = hit.point + n * r;
                        // Lumps keep 55% of their sliding speed and bounce back 30% of the normal
                        // speed; flakes keep 20% and do not bounce. A lump at (3, −5, 0) hitting a
                        // floor leaves at (1.65, 1.5, 0).
                        b.v = tang * (b.flake ? 0.2f : 0.55f) - n * vn * (b.flake ? 0f : 0.3f);
                        b.spin *= 0.5f;
                        // Sparks fire only on a lump's first impact, and only when it is fast and
                        // still hot.
                        if (!b.hit && speed > 4f && b.heat > 0.4f && !b.flake)
                            SwingFire.Sparks(b.p, 3 + (int)(b.size * 25f), 1.5f + speed * 0.2f);
                        b.hit = true;
                        // Settles when the post-bounce speed is under 0.8 and the normal's y
                        // exceeds 0.55, a slope under about 57°. The lump above, at speed about
                        // 2.2, bounces again.
                        if (b.v.magnitude < 0.8f && n.y > 0.55f) {
                            b.rest = true;
                            b.v = Vector3.zero;
                            b.spin = Vector3.zero;
                            Rigidbody prb = hit.collider.attachedRigidbody;
                            // Anchors to the rigidbody's transform when there is one, storing a
                            // local position so the cinder rides along with moving objects.
                            b.on = prb != null ? prb.transform : hit.collider.transform;
                            b.local = b.on.InverseTransformPoint(b.p);
                        }
                    } else {
                        b.p += step;
                    }
                    b.rot += b.spin * dt;
                    // Culls cinders that fall out of the world.
                    if (b.p.y < -50f) {
                        _b[i] = _b[--_n];
                        continue;
                    }
                }
                else if (!ReferenceEquals(b.on, null)) {
                    if (b.on == null || !b.on.gameObject.activeInHierarchy) {
                        b.rest = false;
                        b.on = null;
                    }
                    else b.p = b.on.TransformPoint(b.local);
                }
                // Applies to flying and resting cinders alike; only ones still above heat 0.2
                // douse.
                if (SwingFire.InWater(b.p)) {
                    if (b.heat > 0.2f) SwingFire.Douse(b.p, b.size * 3f);
                    _b[i] = _b[--_n];
                    continue;
                }
                if (b.heat > 0.3f && !b.rest) {
                    // One ember is emitted per whole unit accumulated; a lump at heat 1 with
                    // trailScale 1 emits about 11 per second.
                    b.trail += dt * (b.flake ? 5f : 11f) * b.heat * trailScale;
                    while (b.trail >= 1f) {
                        b.trail -= 1f;
                        SwingFire.EmberAt(b.p, b.v * 0.25f + Random.insideUnitSphere * 0.6f);
                    }
                }
                if (b.heat > 0.12f && (b.size > 0.05f || b.flake)) {
                    // Resting cinders smoke at under a quarter of the airborne rate.
                    b.wisp += dt * (b.rest ? 0.9f : 4f) * b.heat * trailScale;
                    while (b.wisp >= 1f) {
                        b.wisp -= 1f;
                        SwingFire.Wisp(b.p + Vector3.up * b.size * 0.5f,
                            Vector3.up * 0.5f + wind * 0.3f, 0.1f + b.size * 1.6f,
                            Random.Range(1.2f, 2.2f), Random.Range(0.1f, 0.17f));
                    }
                }
                // A hot resting cinder throws sparks on average about 0.35 times per second.
                if (b.rest && b.heat > 0.45f && Random.value < dt * 0.35f)
                    SwingFire.Sparks(b.p, 2 + (int)(b.size * 12f), 1.2f);
            }
            Draw(now);
        }

        /// <summary>
        /// Rebuilds every particle each frame. The long lifetime and zero velocity stop Unity from
        /// ageing or moving them itself.
        /// </summary>
        void Draw(float now) {
            for (int i = 0; i < _n; i++) {
                ref Bit b = ref _b[i];
                // Deep red only when near-cool: red->orange->gold, as hot iron.
                float t = b.heat * (0.82f + 0.18f * Mathf.PerlinNoise(now * 5f + b.seed,
                    b.seed));
                // The last band is multiplied by t/0.22 again, so it dims quadratically. At t =
                // 0.11 the colour is a quarter of the deep red.
                Color c = t > 0.6f
                    ? Color.Lerp(new Color(1f, 0.42f, 0.1f), new Color(1f, 0.78f, 0.45f), (t - 0.6f) / 0.4f)
                    : t > 0.22f
                        ? Color.Lerp(new Color(0.65f, 0.08f, 0.02f), new Color(1f, 0.42f, 0.1f), (t - 0.22f) / 0.38f)
                        : Color.Lerp(Color.black, new Color(0.65f, 0.08f, 0.02f), t / 0.22f) * (t / 0.22f);
                // Flakes shrink to 35% as they cool. Every cinder shrinks to nothing over its
                // final 0.8 s.
                float s = b.size * (b.flake ? 0.35f + 0.65f * Mathf.Clamp01(b.heat * 1.5f)
                    : 1f) * Mathf.Clamp01((b.life - b.age) / 0.8f);
                _pp[i] = new ParticleSystem.Particle {
                    position = b.p, velocity = Vector3.zero,
                    rotation3D = b.rot, startSize3D = new Vector3(s, s, s),
                    startColor = c, startLifetime = 100f, remainingLifetime = 100f,
                    randomSeed = (uint)(b.seed * 1000f) };
                _pp[i].SetMeshIndex(b.mesh);
            }
            // Only the first _n slots are handed over, so removed cinders disappear.
            _ps.SetParticles(_pp, _n);
        }

        /// <summary>
        /// The static meshes and material are shared and built once. The particle system is a child
        /// of this component.
        /// </summary>
        void Build() {
            if (_meshes == null) {
                _meshes = new Mesh[4];
                for (int i = 0; i < 4; i++) _meshes[i] = Lump(i, i >= 2);
            }
            if (_mat == null) {
                Shader sh = Shader.Find("Swing/Cinder");
                // Falls back to Standard when the custom shader is missing or unsupported.
                if (sh == null || !sh.isSupported) sh = Shader.Find("Standard");
                _mat = new Material(sh) { name = "Cinder", mainTexture = Cracks() };
            }
            var go = new GameObject("FireCinders");
            go.transform.SetParent(transform, false);
            _ps = go.AddComponent<ParticleSystem>();
            // Emission and shape are disabled below, so SetParticles in Draw is the only source of
            // particles.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = Max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;                    // everything here is driven per frame
            main.startSpeed = 0f;
            main.startRotation3D = true;
            main.startSize3D = true;
            main.startLifetime = 100f;
            var em = _ps.emission;
            em.enabled = false;
            var sp = _ps.shape;
            sp.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.SetMeshes(_meshes);
            r.alignment = ParticleSystemRenderSpace.World;
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _ps.Play();
        }

        // Subdivided icosahedron, jittered and squashed deterministically per seed.
        static Mesh Lump(int seed, bool flake) {
            // p is the golden ratio, which places the 12 icosahedron corners; f lists its 20
            // faces.
            float p = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var v = new List<Vector3> {
                new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0),
                new Vector3(1, -p, 0), new Vector3(0, -1, p), new Vector3(0, 1, p),
                new Vector3(0, -1, -p), new Vector3(0, 1, -p), new Vector3(p, 0, -1),
                new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1) };
            int[] f = {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11,
                10, 2, 10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4,
                9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
            var mid = new Dictionary<long, int>();
            // Caches one midpoint per unordered edge, keyed by the smaller index in the high 32
            // bits, so neighbouring faces share the same new vertex.
            int Mid(int a, int b) {
                long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mid.TryGetValue(k, out int m)) return m;
                v.Add((v[a] + v[b]) * 0.5f);
                mid[k] = v.Count - 1;
                return v.Count - 1;
            }
            var tris = new List<int>(240);
            for (int i = 0; i < f.Length; i += 3) {
                int a = f[i], b = f[i + 1], c = f[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Splits each face into four, giving 80 triangles and 240 indices, matching the
                // list capacity.
                tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            // A fixed seed per index makes each mesh identical on every run.
            var rng = new System.Random(1234 + seed * 77);
            // Flakes are squashed to 0.16 to 0.24 in height; lumps to 0.55 to 0.9.
            Vector3 sq = flake ? new Vector3(1f, 0.16f + 0.08f * (float)rng.NextDouble(),
                0.7f + 0.3f * (float)rng.NextDouble()) : new Vector3(1f,
                0.55f + 0.35f * (float)rng.NextDouble(), 0.7f + 0.3f * (float)rng.NextDouble());
            for (int i = 0; i < v.Count; i++) {
                Vector3 dir = v[i].normalized;
                // Radius ranges from 0.36 to 0.61, so a lump is about one unit across and the
                // particle size roughly sets its world size.
                float r = 0.5f * (0.72f + 0.5f * (float)rng.NextDouble()); // per-vertex jag
                v[i] = Vector3.Scale(dir * r, sq);
            }
            // Every corner gets its own vertex, which gives 240 unshared vertices and hard edges.
            var verts = new Vector3[tris.Count];
            var norms = new Vector3[tris.Count];
            var uvs = new Vector2[tris.Count];
            var idx = new int[tris.Count];
            for (int i = 0; i < tris.Count; i += 3) {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                // Flips the winding whenever the normal points toward the centre, using the face's
                // vertex sum as its direction.
                if (Vector3.Dot(n, a + b + c) < 0f) { Vector3 s = b; b = c; c = s; n = -n; }
                // flat facets: each corner carries its own face normal
                Vector3 an = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                var cs = new[] { a, b, c };
                for (int j = 0; j < 3; j++) {
                    Vector3 pnt = cs[j];
                    verts[i + j] = pnt;
                    norms[i + j] = n;
                    idx[i + j] = i + j;
                    // Projects onto the plane facing the dominant normal axis, then scales by 1.6
                    // and offsets per seed so the meshes show different parts of the crack
                    // texture.
                    uvs[i + j] = (an.x > an.y && an.x > an.z ? new Vector2(pnt.z, pnt.y)
                        : an.y > an.z ? new Vector2(pnt.x, pnt.z) : new Vector2(pnt.x, pnt.y))
                        * 1.6f + new Vector2(seed * 0.37f, seed * 0.61f);
                }
            }
            var m = new Mesh { name = flake ? "CinderFlake" : "CinderLump",
                hideFlags = HideFlags.HideAndDontSave, vertices = verts,
                normals = norms, uv = uvs, triangles = idx };
            m.RecalculateBounds();
            return m;
        }

        // Tiling Voronoi crack mask.
        static Texture2D Cracks() {
            // A fixed seed makes the texture identical on every run.
            var rng = new System.Random(99);
            var seeds = new Vector2[49];             // repeating Voronoi diagram
            // Places one seed at a random point inside each cell of a 7×7 grid.
            for (int j = 0; j < 7; j++) for (int i = 0; i < 7; i++)
                seeds[j * 7 + i] = new Vector2(i + (float)rng.NextDouble(),
                    j + (float)rng.NextDouble());
            var t = new Texture2D(64, 64, TextureFormat.R8, true) { name = "CinderCracks",
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Repeat };
            var px = new byte[64 * 64];              // single-channel mask
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) {
                // Maps each pixel centre into [0, 7) cell units.
                Vector2 u = new Vector2((x + 0.5f) / 64f * 7f, (y + 0.5f) / 64f * 7f);
                float d0 = 99f, d1 = 99f;
                // Tests each seed and its eight copies shifted by 7, so distances wrap and the
                // texture tiles. d0 tracks the nearest distance and d1 the second nearest.
                for (int k = 0; k < seeds.Length; k++) for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++) {
                        float d = (u - seeds[k] - new Vector2(ox * 7f, oy * 7f)).magnitude;
                        if (d < d0) { d1 = d0; d0 = d; } else if (d < d1) d1 = d;
                    }
                // d1 − d0 is near zero on cell borders. A gap of 0.08 gives 0.5, stored as 127; a
                // gap of 0.16 or more gives 0.
                float w = 1f - Mathf.SmoothStep(0f, 0.16f, d1 - d0); // hairline along edges
                px[y * 64 + x] = (byte)(w * 255f);
            }
            // Builds mipmaps from the mask and releases the CPU copy.
            t.SetPixelData(px, 0); t.Apply(true, true);
            return t;
        }
    }
}
