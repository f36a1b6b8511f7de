/*
 * Ends burning, chars the renderers of burnt things and emits the fire's particles and sounds for
 * SwingFire. Finish and Smolder wind a blaze down, and Finish may restore or keep its charred
 * look. Char and CharOpp gather opaque renderers, and CharRenderers swaps their materials for
 * charred ones, saves the originals in the blaze and adds it to _cooling; Uncharr puts the
 * originals back. The emit helpers mostly reuse the shared _ep EmitParams for one particle each,
 * and several first hand the particle to SwingFx or to the Tongue/Puff paths. The public static
 * entry points return early when _it is null and call Build before emitting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Fire: flames, smoke, embers, sparks, steam and heat haze, charred materials that glow
    /// as they cool, and scorch marks.
    /// </summary>
    public sealed partial class SwingFire : MonoBehaviour
    {
        /// <summary>
        /// The index must be the blaze's position in _blazes, because RemoveAt(i) removes by
        /// position without checking. A charred Civ blaze gets its original materials back first. A
        /// charred Rival blaze goes to _burnt instead, which skips both the _blazeOf removal and
        /// the _player reset below.
        /// </summary>
        void Finish(Blaze b, int i)
        {
            if (b.charred && b.kind == Kind.Civ)
            {
                Uncharr(b);
            }

            _blazes.RemoveAt(i);
            b.done = true;
            if (b.charred && b.kind == Kind.Rival)
            {
                _burnt.Add(b);
            }
            else
            {
                // The key is the object the blaze is registered under in _blazeOf: for Stuff it is
                // the prop when one exists, otherwise the stuff. An unlisted kind gives null, so
                // nothing is removed.
                object key = b.kind switch
                {
                    Kind.Civ => b.civ,
                    Kind.Opp => b.opp,
                    Kind.Stuff => b.prop != null
                        ? (object)b.prop
                        : b.stuff,
                    Kind.Actor => b.actor,
                    Kind.Rival => b.rival,
                    Kind.Animal => b.animal,
                    _ => null
                };
                if (key != null)
                {
                    _blazeOf.Remove(key);
                }
                if (b == _player)
                {
                    _player = null;
                }
            }
        }

        /// <summary>
        /// Finds a point on whatever is burning. Civ chest, opponent node 1 and rival chest
        /// positions are divided by U, while actor and animal positions are used as they are. When
        /// no target resolves, the point stays zero and the after-smoke is skipped; a target
        /// sitting exactly at the origin is skipped the same way.
        /// </summary>
        void Smolder(Blaze b)
        {
            Vector3 at = b.kind == Kind.Stuff && b.box != null
                ? b.box.bounds.center
                : b.kind == Kind.Civ && b.civ != null
                    ? b.civ.chest / U
                    : b.kind == Kind.Opp && b.opp != null
                        ? b.opp.N[1].pos / U
                        : b.kind == Kind.Actor && b.actor != null
                            ? b.actor.Body
                            : b.kind == Kind.Rival && b.rival != null
                                ? b.rival.ChestPos / U
                                : b.kind == Kind.Animal && b.animal != null
                                    ? b.animal.Middle
                                    : Vector3.zero;
            if (at != Vector3.zero)
            {
                // Six after-smoke puffs, each jittered within 0.4 of the point.
                for (int k = 0; k < 6; k++)
                {
                    AfterSmoke(at + Random.insideUnitSphere * 0.4f,
                               Vector3.up * 0.6f, 0.8f, 4f);
                }
            }

            if (b == _player)
            {
                _player = null;
            }
        }

        /// <summary>
        /// The body flames are queued as a BodyQ entry rather than emitted here. The ash chance per
        /// call is dt*1.5*k, so at dt 0.02 and k 1 it is 3%, which comes to about 1.5 flakes a
        /// second at any frame rate.
        /// </summary>
        void EmitBody(Blaze b, float dt, Vector3 wind, float k)
        {
            Build();
            _bodyQ.Add(new BodyQ { b = b, k = k, dt = dt });
            if (b.pts != null && Random.value < dt * 1.5f * k)
            {
                // Picks a random attachment point; a destroyed transform in pts skips the flake
                // for this call.
                Transform at = b.pts[Random.Range(0, b.pts.Length)];
                if (at != null)
                {
                    Shed(at.position, 0.25f);
                }
            }
        }

        /// <summary>
        /// Three quarters of the flakes are larger (0.04–0.08) and flagged true, and the rest are
        /// smaller (0.025–0.05) and flagged false. The position scatter is 0.6*spread, so spread
        /// 0.25 gives a radius of 0.15. The drift is a random vector within 0.9 plus 0.4 upward.
        /// </summary>
        static void Shed(Vector3 at, float spread)
        {
            Vector3 ash = Random.insideUnitSphere * 0.9f + Vector3.up * 0.4f;
            if (Random.value < 0.75f)
            {
                SwingCinders.Shed(
                    at + Random.insideUnitSphere * spread * 0.6f, ash,
                    Random.Range(0.04f, 0.08f), true);
            }
            else
            {
                SwingCinders.Shed(
                    at + Random.insideUnitSphere * spread * 0.6f, ash,
                    Random.Range(0.025f, 0.05f), false);
            }
        }

        void EmitNodes(SwingOpponent o, float dt, Vector3 wind)
        {
            Build();
            // b stays null when the opponent has no blaze registered; the entry still carries the
            // opponent itself in o, with k fixed at 1.
            _blazeOf.TryGetValue(o, out Blaze b);
            _bodyQ.Add(new BodyQ { b = b, o = o, k = 1f, dt = dt });
            if (Random.value < dt * 1.5f)
            {
                // Sheds from a random opponent node, converting its position by U as Smolder does.
                Shed(o.N[Random.Range(0, o.N.Length)].pos / U, 0.25f);
            }
        }

        void Char(Blaze b, Transform root)
        {
            // An already charred blaze returns here, which keeps the saved original materials in
            // b.mats from being overwritten with charred ones that Uncharr would later restore.
            if (b.charred || root == null)
            {
                return;
            }
            _rtmp.Clear();
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Inactive children are included. Only a renderer whose first shared material sits
                // below render queue 2450 (Unity's AlphaTest queue) is kept, which leaves out
                // alpha-tested and transparent materials.
                if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.renderQueue < 2450)
                {
                    _rtmp.Add(mr);
                }
            }
            foreach (SkinnedMeshRenderer sr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sr != null && sr.sharedMaterial != null && sr.sharedMaterial.renderQueue < 2450)
                {
                    _rtmp.Add(sr);
                }
            }
            CharRenderers(b, _rtmp);
        }

        void CharOpp(Blaze b, SwingOpponent o)
        {
            _rtmp.Clear();
            _dir.RenderersOf(o, _rtmp);
            // Filters the opponent's renderers in place, iterating backwards so that RemoveAt does
            // not shift entries still to be checked. Unlike Char, this has no already-charred
            // check.
            for (int j = _rtmp.Count - 1; j >= 0; j--)
            {
                Renderer x = _rtmp[j];
                if (x == null || !(x is MeshRenderer || x is SkinnedMeshRenderer)
                    || x.sharedMaterial == null || x.sharedMaterial.renderQueue >= 2450)
                {
                    _rtmp.RemoveAt(j);
                }
            }
            CharRenderers(b, _rtmp);
        }

        void CharRenderers(Blaze b, List<Renderer> list)
        {
            // Copies the list to an array, because _rtmp is a reused scratch list.
            b.rends = list.ToArray();
            b.mats = new Material[b.rends.Length][];
            // Stuff chars as what it is made of; everything else chars as ash.
            Burnt kind = b.kind == Kind.Stuff
                ? (b.prop != null
                    ? BurntOf(b.prop.burnStuff)
                    : b.stuff != null
                        ? BurntOf(b.stuff.stuff)
                        : Burnt.Metal)
                : Burnt.Flesh;
            for (int i = 0; i < b.rends.Length; i++)
            {
                // Each material swap is bracketed by NoteMaterials true before and false after,
                // matching Uncharr.
                SwingReplay.NoteMaterials(b.rends[i], true);
                // Keeps the renderer's original material array so that Uncharr can restore it slot
                // for slot.
                b.mats[i] = b.rends[i].sharedMaterials;
                var nm = new Material[b.mats[i].Length];
                for (int j = 0; j < nm.Length; j++)
                {
                    nm[j] = CharredAs(kind, b.mats[i][j]);
                }
                b.rends[i].sharedMaterials = nm;
                SwingReplay.NoteMaterials(b.rends[i], false);
            }
            // Marks the charred state, records the time it began in glowFrom, starts the glow at
            // full 1 and registers the blaze in _cooling.
            b.charred = true;
            b.glowFrom = Time.time;
            SetGlow(b, 1f);
            _cooling.Add(b);
        }

        void Uncharr(Blaze b)
        {
            // Returns when nothing was charred, so calling this twice does no harm.
            if (b.rends == null)
            {
                return;
            }
            for (int i = 0; i < b.rends.Length; i++)
            {
                if (b.rends[i] != null)
                {
                    SwingReplay.NoteMaterials(b.rends[i], true);
                    b.rends[i].sharedMaterials = b.mats[i];
                    // Clearing the property block drops the glow value set by SetGlow along with
                    // any other overrides.
                    b.rends[i].SetPropertyBlock(null);
                    SwingReplay.NoteMaterials(b.rends[i], false);
                }
            }
            // Resets the blaze so that Char can char it again later.
            b.rends = null;
            b.mats = null;
            b.charred = false;
            _cooling.Remove(b);
        }

        static void SetGlow(Blaze b, float glow)
        {
            if (b.rends == null)
            {
                return;
            }
            // One static property block is created lazily and reused. Each renderer's block is
            // read first, so that only GlowId is replaced and its other overrides stay.
            _mpb ??= new MaterialPropertyBlock();
            for (int i = 0; i < b.rends.Length; i++)
            {
                Renderer r = b.rends[i];
                if (r == null)
                {
                    continue;
                }
                r.GetPropertyBlock(_mpb);
                _mpb.SetFloat(GlowId, glow);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Built once and cached. When the Swing/Charred shader is missing or unsupported, a dark
        /// Standard material with gloss 0.14 is used; otherwise the custom shader gets the
        /// procedural char texture and _Kind 0.
        /// </summary>
        public static Material Charred
        {
            get
            {
                if (_charred != null)
                {
                    return _charred;
                }
                Shader sh = Shader.Find("Swing/Charred");
                if (sh == null || !sh.isSupported)
                {
                    _charred = new Material(Shader.Find("Standard")) { name = "Charred", color = new Color(0.045f, 0.04f, 0.036f) };
                    _charred.SetFloat("_Glossiness", 0.14f);
                    return _charred;
                }
                _charred = new Material(sh) { name = "Charred" };
                _charred.SetTexture("_CharTex", CharTexture());
                _charred.SetFloat("_Kind", 0f);
                return _charred;
            }
        }

        /// <summary>
        /// Builds a 256x256 cellular-noise texture over a 9x9 grid with one jittered site per cell.
        /// The jitter keeps each site in the middle 70% of its cell, and the fixed seed makes every
        /// call give the same pattern.
        /// </summary>
        static Texture2D CharTexture()
        {
            const int cells = 9;
            var site = new Vector2[cells * cells];
            var rnd = new System.Random(4231);
            for (int y = 0; y < cells; y++)
            {
                for (int x = 0; x < cells; x++)
                {
                    site[y * cells + x] = new Vector2(
                        (x + 0.15f + 0.7f * (float)rnd.NextDouble()) / cells,
                        (y + 0.15f + 0.7f * (float)rnd.NextDouble()) / cells);
                }
            }
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    var uv = new Vector2((x + 0.5f) / 256f, (y + 0.5f) / 256f);
                    float f1 = cells, f2 = cells;
                    // Each pixel checks its own cell and the eight around it, tracking the nearest
                    // (f1) and second-nearest (f2) site distance.
                    int cx = (int)(uv.x * cells);
                    int cy = (int)(uv.y * cells);
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int nx = cx + ox, ny = cy + oy;
                            var off = new Vector2(Mathf.Floor(nx / (float)cells), Mathf.Floor(ny / (float)cells));
                            // Wrapping makes the texture tile. In cell column 0 with ox -1, nx is
                            // -1, wx becomes 8 and off.x is -1, so column 8's site is placed one
                            // whole tile to the left.
                            int wx = ((nx % cells) + cells) % cells, wy = ((ny % cells) + cells) % cells;
                            float d = (site[wy * cells + wx] + off - uv).magnitude;
                            if (d < f1) { f2 = f1; f1 = d; }
                            else if (d < f2) { f2 = d; }
                        }
                    }
                    // f2-f1 is near zero on cell borders. membrane is 1 at a border and falls to 0
                    // once the gap reaches 1/(9*5.5), about 0.02 in UV. It is then squared and
                    // scaled by noise between 0.6 and 1.2, and clamped when written.
                    float border = f2 - f1;
                    float membrane = Mathf.Clamp01(1f - border * cells * 5.5f);
                    membrane *= membrane * (0.6f + 0.6f * Mathf.PerlinNoise(x * 0.07f + 11f, y * 0.07f + 3f));
                    float glow = Mathf.Clamp01(0.35f + 0.65f * Mathf.PerlinNoise(x * 0.045f + 2.1f, y * 0.045f + 7.7f) + f1 * 1.2f - 0.3f);
                    // Soot is zero for noise below 0.58 and full at about 0.89 (0.58 + 1/3.2).
                    float soot = Mathf.Clamp01((Mathf.PerlinNoise(x * 0.025f + 31f, y * 0.025f + 17f) - 0.58f) * 3.2f);
                    // The channels pack glow in R, soot in G and membrane in B, with alpha fixed
                    // at 255.
                    px[y * 256 + x] = new Color32((byte)(glow * 255f), (byte)(soot * 255f), (byte)(Mathf.Clamp01(membrane) * 255f), 255);
                }
            }
            // Linear (not sRGB) data, so the shader reads the channel values as stored.
            // Apply(true, true) builds mipmaps and makes the pixels non-readable afterwards.
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { hideFlags = HideFlags.HideAndDontSave };
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.SetPixels32(px);
            t.Apply(true, true);
            return t;
        }

        void Mark(Patch p)
        {
            // A patch is marked at most once, and patches smaller than 0.2 are skipped.
            if (p.marked || p.maxSize < 0.2f)
            {
                return;
            }
            p.marked = true;
            if (_markMat == null)
            {
                // Irregular-edged scorch disc in a decal transparent queue.
                var disc = new Texture2D(128, 128, TextureFormat.RGBA32, true) { hideFlags = HideFlags.HideAndDontSave };
                disc.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[128 * 128];
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // u and v span -1..1. The edge radius ranges from 0.62 to 0.92 by angle,
                        // with noise sampled around a circle so the outline closes without a seam.
                        // The mask is 1 inside edge-0.38 and fades to 0 at the edge, is then
                        // broken up by noise, and caps alpha at 230. Grey runs from 8 to 38,
                        // lighter toward the rim.
                        float u = (x + 0.5f) / 128f * 2f - 1f, v = (y + 0.5f) / 128f * 2f - 1f;
                        float ang = Mathf.Atan2(v, u);
                        float r = Mathf.Sqrt(u * u + v * v);
                        float edge = 0.62f + 0.3f * Mathf.PerlinNoise(Mathf.Cos(ang) * 2.4f + 9f, Mathf.Sin(ang) * 2.4f + 4f);
                        float mask = Mathf.Clamp01((edge - r) / 0.38f);
                        mask *= 0.5f + 0.5f * Mathf.PerlinNoise(x * 0.11f, y * 0.11f);
                        float g = 8f + 30f * Mathf.PerlinNoise(x * 0.2f + 5f, y * 0.2f + 5f) * (1f - mask);
                        px[y * 128 + x] = new Color32((byte)g, (byte)g, (byte)g, (byte)(Mathf.Clamp01(mask) * 230f));
                    }
                }
                disc.SetPixels32(px);
                disc.Apply(true, true);
                // Falls back to Sprites/Default if the particle shader is missing. _Mode 2 is set
                // only where the shader has it.
                _markMat = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default")) { name = "BurnMark" };
                _markMat.mainTexture = disc;
                _markMat.color = Color.white;
                if (_markMat.HasProperty("_Mode"))
                {
                    _markMat.SetFloat("_Mode", 2f);
                }
                // Alpha blending without depth writes, in queue 2980, just below Unity's
                // Transparent queue of 3000.
                _markMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _markMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _markMat.SetInt("_ZWrite", 0);
                _markMat.EnableKeyword("_ALPHABLEND_ON");
                _markMat.renderQueue = 2980;
            }
            Transform t = SwingPrimitives.Create(
                null, "BurnMark~nomerge",
                PrimitiveType.Quad, _markMat);
            GameObject go = t.gameObject;
            // The lift along the normal steps by 0.0012 across ten consecutive marks, so
            // overlapping marks sit at different heights; with 12 marks already laid, the new one
            // sits at 0.0124. The quad faces the normal and gets a random spin.
            t.SetPositionAndRotation(p.pos + p.n * (0.01f + _marks.Count % 10 * 0.0012f),
                                     Quaternion.LookRotation(-p.n) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)));
            t.localScale = Vector3.one * p.maxSize * 1.5f;
            // Keeps the world pose and parents the mark to the surface it landed on, so it moves
            // with that object.
            t.SetParent(p.on != null ? p.on : transform, true);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _markMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _marks.Add(t);
            SwingReplay.NoteLaid(go);
            // Trims the oldest marks first. A mark is destroyed only when KeepQuad returns false,
            // but it leaves the list either way.
            while (_marks.Count > MaxMarks)
            {
                if (_marks[0] != null && !SwingFx.KeepQuad(_marks[0].GetComponent<MeshRenderer>(), null, transform))
                {
                    SwingReplay.Ghost(_marks[0].gameObject);
                    Destroy(_marks[0].gameObject);
                }
                _marks.RemoveAt(0);
            }
        }

        void Flame(Vector3 at, Vector3 v, float size, float life)
        {
            // The tongue path replaces the billboard and passes 0.6x and 1.1x of the size.
            if (_tongues)
            {
                Tongue(at, v, v, size * 0.6f, size * 1.1f, life, Fuel.Fuel, 1f);
                return;
            }
            _ep.position = at;
            _ep.velocity = v;
            // The size varies by ±20% and is 1.4x larger when Flipbook is set.
            _ep.startSize = size * Random.Range(0.8f, 1.2f) * (Flipbook ? 1.4f : 1f);
            _ep.startLifetime = life;
            _ep.rotation = Random.Range(-14f, 14f);
            _ep.startColor = new Color32(255, 255, 255, 255);
            _flames.Emit(_ep, 1);
        }

        void Smoke(Vector3 at, Vector3 v, float size, float life, float glow = 0.6f)
        {
            // The puff path replaces the billboard smoke.
            if (_puffs)
            {
                Puff(at, v, size, life, 0.03f, glow, 0f, 0.85f);
                return;
            }
            _ep.position = at;
            _ep.velocity = v;
            _ep.startSize = size * Random.Range(0.8f, 1.25f);
            _ep.startLifetime = life;
            _ep.rotation = Random.Range(0f, 360f);
            // A near-black tint, slightly warm, at 0.85 alpha.
            float c = Random.Range(0.016f, 0.045f);
            _ep.startColor = new Color(c * 1.05f, c * 0.95f, c * 0.85f, 0.85f);
            _smoke.Emit(_ep, 1);
        }

        void Ember(Vector3 at, Vector3 v)
        {
            // A true result from SwingFx means it handled the ember, and nothing is emitted here.
            if (SwingFx.FireEmber(at, v))
            {
                return;
            }
            _ep.position = at;
            _ep.velocity = v;
            _ep.startSize = Random.Range(0.007f, 0.014f);
            _ep.startLifetime = Random.Range(0.8f, 1.8f);
            _ep.rotation = 0f;
            _ep.startColor = new Color32(255, 255, 255, 255);
            _embers.Emit(_ep, 1);
        }

        /// <summary>A small, brief, fast spark.</summary>
        void Spark(Vector3 at, Vector3 v, float life)
        {
            // SwingFx gets the first chance at the spark; without it, and without a spark system,
            // the spark is dropped.
            if (SwingFx.FireSpark(at, v, life))
            {
                return;
            }
            if (_sparks == null)
            {
                return;
            }
            _ep.position = at;
            _ep.velocity = v;
            _ep.startSize = Random.Range(0.005f, 0.010f);
            _ep.startLifetime = life;
            _ep.rotation = 0f;
            _ep.startColor = new Color32(255, 255, 255, 255);
            _sparks.Emit(_ep, 1);
        }

        void Pop(Vector3 at)
        {
            // The integer Random.Range excludes its upper bound, so a pop gives 4 to 9 sparks.
            int n = Random.Range(4, 10);
            for (int k = 0; k < n; k++)
            {
                Spark(at, Vector3.up * Random.Range(3f, 6.5f) + Random.insideUnitSphere * 2.5f,
                      Random.Range(0.4f, 0.9f));
            }
        }

        void Shimmer(Vector3 at, float size)
        {
            // Without a haze system the shimmer is skipped silently.
            if (_haze == null)
            {
                return;
            }
            // Rises on the draught and washes downwind.
            _ep.position = at;
            _ep.velocity = Vector3.up * Random.Range(1.3f, 2.1f) + WindNow * 0.5f;
            _ep.startSize = size * Random.Range(0.9f, 1.3f);
            _ep.startLifetime = Random.Range(1.1f, 1.8f);
            _ep.rotation = Random.Range(0f, 360f);
            _ep.startColor = new Color32(255, 255, 255, 255);
            _haze.Emit(_ep, 1);
        }

        /// <summary>Rising heat haze at a point.</summary>
        public static void Haze(Vector3 at, float size, float rate, float dt)
        {
            if (_it == null)
            {
                return;
            }
            _it.Build();
            // Emits with probability rate*dt per call: rate 5 at dt 0.02 gives 10%, and rate*dt of
            // 1 or more emits on every call.
            if (_it._haze == null || Random.value > rate * dt)
            {
                return;
            }
            // The particle size is 0.9 plus the haze size.
            _it.Shimmer(at + Random.insideUnitSphere * size * 0.3f, 0.9f + size);
        }

        /// <summary>A smoke puff at a point, drifting on the wind.</summary>
        public static void Plume(Vector3 at, float size)
        {
            if (_it == null)
            {
                return;
            }
            _it.Build();
            Vector3 wind = Wind();
            // Rises at 1.6–2.4 and drifts with 0.55 of the current Wind(), lasting 5–8 seconds,
            // with a lower glow of 0.25 than the default 0.6.
            _it.Smoke(at, Vector3.up * Random.Range(1.6f, 2.4f) + wind * 0.55f, size,
                      Random.Range(5f, 8f), 0.25f);
        }

        void Hiss(Vector3 at, float size)
        {
            // The count is 6 plus floor(size*6), so size 0.5 gives 9 steam puffs.
            for (int k = 0; k < 6 + (int)(size * 6); k++)
            {
                _ep.position = at + Random.insideUnitSphere * size * 0.5f;
                _ep.velocity = Vector3.up * Random.Range(1.5f, 3f) + Random.insideUnitSphere;
                _ep.startSize = Random.Range(0.5f, 1.2f) * (0.6f + size);
                _ep.startLifetime = Random.Range(1.2f, 2.5f);
                _ep.rotation = Random.Range(0f, 360f);
                _ep.startColor = new Color32(235, 240, 245, 140);
                if (_puffs)
                {
                    _ep.startColor = new Color32(0, 0, 255, 217);
                }
                _steam.Emit(_ep, 1);
            }
            // The hiss sound is throttled to once per 0.3 seconds, through _hissAt shared with
            // Douse.
            if (Time.time > _hissAt)
            {
                _hissAt = Time.time + 0.3f;
                SwingSfx.Sea("fire_hiss", at, 1f, 10f);
            }
        }

        public static void EmberAt(Vector3 at, Vector3 v)
        {
            if (_it == null) return;
            _it.Build();
            // Routed through Spark, so SwingFx can take it, with a short life of 0.25–0.6.
            _it.Spark(at, v, Random.Range(0.25f, 0.6f));
        }

        public static void Sparks(Vector3 at, int n, float speed)
        {
            if (_it == null) return;
            _it.Build();
            // A true result from HotSparks means SwingFx emitted the sparks itself. Otherwise
            // speed sets both the upward push (0.4–1.2x) and the scatter (0.9x).
            if (SwingFx.HotSparks(at, n, speed)) return;
            for (int k = 0; k < n; k++)
            {
                Vector3 v = Vector3.up * speed * Random.Range(0.4f, 1.2f)
                          + Random.insideUnitSphere * speed * 0.9f;
                _it.Spark(at, v, Random.Range(0.3f, 0.85f));
            }
        }

        /// <summary>A pale puff at a point, grey-level 0..1.</summary>
        public static void Wisp(Vector3 at, Vector3 v, float size, float life, float grey)
        {
            if (_it == null) return;
            _it.Build();
            var ep = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = v,
                startSize = size * Random.Range(0.8f, 1.2f),
                startLifetime = life,
                rotation = Random.Range(0f, 360f),
                startColor = new Color(grey, grey * 0.97f, grey * 0.93f, 0.6f)
            };
            if (_it._puffs)
            {
                // The puff path replaces the colour: alpha is grey mapped onto 0.03–0.85, and blue
                // is 1 only when grey is above 0.7.
                ep.startColor = new Color(0f, 0f, grey > 0.7f ? 1f : 0f, Mathf.Lerp(0.03f, 0.85f, Mathf.Clamp01(grey)));
            }
            _it._smoke.Emit(ep, 1);
        }

        /// <summary>Is a point under water?</summary>
        internal static bool InWater(Vector3 p) { return Underwater(p); }

        /// <summary>Steam and a hiss at a point.</summary>
        public static void Douse(Vector3 at, float size)
        {
            if (_it == null) return;
            _it.Build();
            // The count is 2 plus floor(size*4), so size 1 gives 6 steam puffs.
            for (int k = 0; k < 2 + (int)(size * 4); k++)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = at + Random.insideUnitSphere * size * 0.3f,
                    velocity = Vector3.up * Random.Range(1f, 2f) + Random.insideUnitSphere * 0.5f,
                    startSize = Random.Range(0.25f, 0.5f) * (0.5f + size),
                    startLifetime = Random.Range(0.8f, 1.6f),
                    rotation = Random.Range(0f, 360f),
                    startColor = new Color(0.92f, 0.94f, 0.96f, 0.5f)
                };
                if (_it._puffs)
                {
                    ep.startColor = new Color32(0, 0, 255, 217);
                }
                _it._steam.Emit(ep, 1);
            }
            if (Time.time > _it._hissAt)
            {
                _it._hissAt = Time.time + 0.3f;
                // Quieter and shorter-ranged than Hiss's sound, but it shares the same 0.3-second
                // throttle.
                SwingSfx.Sea("fire_hiss", at, 0.45f, 8f);
            }
        }

        void Catch(Vector3 at)
        {
            // Throttles the catch sound to once per 0.25 seconds; calls inside that window are
            // ignored.
            if (Time.time < _catchAt)
                return;
            _catchAt = Time.time + 0.25f;
            SwingSfx.Sea("fire_catch", at, 1f, 12f);
        }
    }
}
