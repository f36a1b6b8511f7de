/*
 * Lays gore on bodies that are hit. Wound and stump spheres are parented to the struck part;
 * sprays, chunks and sounds go out through SwingBreakable, SwingFx and SwingSfx; and procedural
 * meshes are built for torn pieces and carved meat cuts. Materials and meshes are made on first
 * use and kept in static fields and dictionaries, so later calls share them. Pieces followed by
 * PiecesMade, and Bite's own per-frame count, limit how much flesh one frame throws. SeverSkin
 * bakes a skinned body, gives each vertex to a part, splits detached parts and stumps into their
 * own meshes, then shrinks the departed bones and trims the skin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Blood.</summary>
    public static class SwingGore
    {
        /// <summary>
        /// Shared materials built together by Mats. _hole also serves as the test for whether the
        /// set exists.
        /// </summary>
        static Material _hole, _run, _bone, _meat;

        /// <summary>Under GoreStyle 8 a part holds on for the first few rounds -
        /// three for the trunk, two for anything else</summary>
        public static bool SeverHeld(bool trunk, int rounds) => SwingBreakable.GoreStyle == 8 && rounds < (trunk ? 3 : 2);
        /// <summary>Whether the current gore style is at least <paramref name="from"/></summary>
        public static bool Severs(int from) => SwingBreakable.GoreOn && from > 0 && SwingBreakable.GoreStyle >= from;
        public static float K => SwingCarGore.GoreK;

        /// <summary>
        /// Falls back to the Diffuse shader when Standard is not found. Instancing is on so many
        /// pieces sharing one material can batch. Gloss goes into _Glossiness, the Standard
        /// shader's smoothness property.
        /// </summary>
        static Material Mat(string name, Color c, float gloss)
        {
            var m = new Material((Shader.Find("Standard") ?? Shader.Find("Diffuse"))) { name = name, color = c, enableInstancing = true };
            m.SetFloat("_Glossiness", gloss);
            return m;
        }
        static void Mats()
        {
            // Only _hole is tested because the four are made together. A destroyed _hole reads as
            // false through Unity's object test, so all four are rebuilt.
            if (_hole) return;
            _hole = Mat("Gore hole", new Color(0.26f, 0.012f, 0.018f), 0.82f);
            _run = Mat("Gore run", new Color(0.30f, 0.020f, 0.025f), 0.75f);
            _bone = Mat("Gore bone", new Color(0.92f, 0.88f, 0.78f), 0.25f);
            _meat = Mat("Gore meat", new Color(0.55f, 0.07f, 0.08f), 0.7f);
        }

        // the matted patch around a hole - the coat's own colour, darkened
        // towards dried blood
        static readonly Dictionary<int, Material> _matted = new Dictionary<int, Material>();
        /// <summary>
        /// Blends the coat 75% of the way to a dried-blood tone. A white coat (1, 1, 1) gives about
        /// (0.40, 0.276, 0.271).
        /// </summary>
        static Material Matted(Color coat)
        {
            var m = Color.Lerp(coat, new Color(0.20f, 0.035f, 0.028f), 0.75f);
            // Quantises each channel to 0–63 and packs them into 18 bits, so coats that blend to
            // nearly the same colour share one material. The white example gives 25, 17 and 17, so
            // the key is 25<<12 | 17<<6 | 17 = 103505.
            int key = ((int)(m.r * 63) << 12) | ((int)(m.g * 63) << 6) | (int)(m.b * 63);
            // The second test catches an entry whose material has since been destroyed; that entry
            // is rebuilt and overwritten instead of being returned.
            if (_matted.TryGetValue(key, out var cached) && cached) return cached;
            cached = Mat("Gore matted", m, 0.5f);
            _matted[key] = cached;
            return cached;
        }

        /// <summary>A wound on a part: a matted patch, a dark hole and a run of blood
        /// beneath it, all spheres, parented to the part. Once <paramref name="kept"/>
        /// holds <paramref name="most"/> the oldest is thrown away.
        /// <para><paramref name="shown"/> false lays the same pieces but leaves them
        /// unrendered</para></summary>
        public static GameObject Wound(Transform part, Vector3 surf, Vector3 n, float size, Color coat, List<GameObject> kept, int most = 12, bool shown = true)
        {
            // Returns null when gore is off or the part is missing, so callers get nothing to
            // keep.
            if (!SwingBreakable.GoreOn || !part) return null;
            // The effect gets the inward normal and a scale of size / 0.012 held to 0.5–2.5. Size
            // 0.006 gives 0.5, 0.018 gives 1.5 and anything from 0.03 up gives 2.5. Unshown wounds
            // skip it.
            if (shown) SwingFx.Wound(part, surf, -n, Mathf.Clamp(size / 0.012f, 0.5f, 2.5f), false);
            Mats();
            // A near-zero normal would normalise to zero and leave LookRotation without a
            // direction, so it falls back to up.
            if (n.sqrMagnitude < 1e-6f) n = Vector3.up;
            n.Normalize();
            // Drops one entry per call, the oldest at index 0. A list that has reached most
            // therefore stays at that size. Destroy is skipped when the old object is already
            // gone.
            if (kept != null && kept.Count >= most)
            {
                var old = kept[0]; kept.RemoveAt(0);
                if (old) UnityEngine.Object.Destroy(old);
            }
            // The root is placed at surf with local +z along n, so negative local z offsets push
            // the pieces along -n.
            var root = new GameObject("Wound");
            kept?.Add(root);
            var t = root.transform;
            // When n is within about 18 degrees of vertical (|dot| > 0.95), up is nearly parallel
            // to the look direction. Forward is then used as the up hint so the rotation stays
            // well defined.
            var rot = Quaternion.LookRotation(n, Mathf.Abs(Vector3.Dot(n, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
            t.SetPositionAndRotation(surf, rot);
            // the matted patch sits under the hole, just proud of the skin, with a
            // run beneath it
            Piece(t, "Matted", Matted(coat), new Vector3(0f, 0f, -0.006f * Mathf.Clamp(size / 0.030f, 0.2f, 2f)), new Vector3(size * 2.4f, size * 2.4f, Mathf.Max(0.004f, size * 0.5f)));
            // The hole is narrower and relatively deeper than the patch: 1.1 × size wide and 0.66
            // × size deep, at least 5 mm, offset 2 mm along -z.
            Piece(t, "Hole", _hole, new Vector3(0f, 0f, -0.002f), new Vector3(size * 1.1f, size * 1.1f, Mathf.Max(0.005f, size * 0.66f)));
            // gravity, in the skin's own plane - a run runs down the body, not
            // straight through it
            var down = Vector3.ProjectOnPlane(Vector3.down, n);
            // A squared length of 0.04 is a projected length of 0.2. A normal within about 11.5
            // degrees of straight up or down projects shorter than that, so those wounds get no
            // run.
            if (down.sqrMagnitude > 0.04f)
            {
                down.Normalize();
                // Turns the world-space downhill direction into the root's local frame, because
                // the run is laid as a child of the root.
                var local = Quaternion.Inverse(rot) * down;
                // The run is 3 to 6.5 times the size, scaled by 0.7 + 0.6 × GoreForce. At size
                // 0.02 and force 1 it lies between 0.078 and 0.169.
                float len = size * UnityEngine.Random.Range(3f, 6.5f) * (0.7f + 0.6f * SwingBreakable.GoreForce);
                // The centre sits half the length down the slope, so the stretched sphere starts
                // at the hole and reaches downhill, offset 4 mm along -z.
                var run = Piece(t, "Run", _run, local * (len * 0.5f) + new Vector3(0f, 0f, -0.004f), new Vector3(size * 0.7f, len, Mathf.Max(0.004f, size * 0.4f)));
                // Turns the sphere's long local y axis, the len axis of its scale, onto the
                // downhill direction.
                run.localRotation = Quaternion.FromToRotation(Vector3.up, local);
            }
            // Parenting comes last, with the world pose kept. The pose is set in world space
            // first, and the pieces then follow the part as it moves.
            t.SetParent(part, true);
            // Unshown wounds are still built, kept in the list and handed to the replay; only
            // their renderers are switched off.
            if (!shown) foreach (var r in root.GetComponentsInChildren<Renderer>()) r.enabled = false;
            // The replay calls receive the finished root, after parenting and renderer state are
            // settled.
            SwingReplay.NoteLaid(root);
            SwingReplay.Adopt(root);
            return root;
        }
        /// <summary>
        /// Builds a shadowless sphere child from the shared primitive mesh. Because SetParent is
        /// given false, at and size are local to under; this is how Wound and Stump lay pieces in a
        /// frame aligned with the normal.
        /// </summary>
        static Transform Piece(Transform under, string name, Material m, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(under, false);
            g.transform.localPosition = at;
            g.transform.localScale = size;
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            var r = g.GetComponent<MeshRenderer>(); r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g.transform;
        }

        /// <summary>A round on flesh: blood, and feathers or flakes, in proportion to
        /// the size of the shot. <paramref name="feathers"/> false for anything that is
        /// not feathered; <paramref name="coat"/> colours both</summary>
        public static void RoundBlood(Vector3 at, Vector3 d, float force, float size, Color coat, bool feathers)
        {
            if (!SwingBreakable.GoreOn) return;
            float k = SwingBreakable.GoreForce;
            int style = SwingBreakable.GoreStyle;
            // The size is held to 0.15–1.6 before it scales anything, so a size of 3 acts as 1.6.
            size = Mathf.Clamp(size, 0.15f, 1.6f);
            SwingFx.As(SwingFx.Spat.Entry);
            // The gore count is 6 × size from style 3 on, otherwise 4 × size, rounded and at least
            // 1. At size 1.6 and style 3 that is 10; at size 0.15 and style 1, 0.6 rounds to 1.
            SwingBreakable.Gore(at, d, force * k * 1.2f * size, Mathf.Max(1, Mathf.RoundToInt((style >= 3 ? 6 : 4) * size)));
            // The spray goes back out along -d, against the way the shot came.
            SwingBreakable.BloodSpray(at, -d, 14f * k * size);
            // Feathered targets throw at least 2 flakes (6 × size), plus feathers, aimed back and
            // lifted by 0.4 up. Other targets throw 2 to 4 flakes along -d: the integer
            // Random.Range excludes 5. Those flakes are sized 0.02 × size but never under 0.01.
            if (feathers)
            {
                SwingBreakable.Flakes(at, -d + Vector3.up * 0.4f, Mathf.Max(2, Mathf.RoundToInt(6f * size)), coat, 0.025f);
                SwingFx.Feathers(at, -d + Vector3.up * 0.4f, 5f * size, coat, size);
            }
            else SwingBreakable.Flakes(at, -d, UnityEngine.Random.Range(2, 5), coat, 0.020f * Mathf.Max(0.5f, size));
        }
        /// <summary>Where a round left it</summary>
        public static void ExitBlood(Vector3 exit, Vector3 d, float force, float size)
        {
            if (!SwingBreakable.GoreOn) return;
            // Uses the same clamp as the entry. The exit spray follows d, the way the round
            // carried on, and is stronger than the entry's: 26 against 14 for the spray and 1.4
            // against 1.2 for the gore force.
            float k = SwingBreakable.GoreForce; size = Mathf.Clamp(size, 0.15f, 1.6f);
            SwingBreakable.BloodSpray(exit, d, 26f * k * size);
            SwingFx.As(SwingFx.Spat.Exit);
            SwingBreakable.Gore(exit, d, force * k * 1.4f * size, Mathf.Max(1, Mathf.RoundToInt(4f * size)));
        }
        /// <summary>What a round carries on with through a soft target</summary>
        public static float Through(float force) => Mathf.Clamp(0.5f * force, 0.12f, 0.9f);

        /// <summary>A lighter hit: a smaller spray, a few flakes or feathers and a
        /// small pool</summary>
        public static void Cheap(Vector3 at, Vector3 d, float size, Color coat, bool feathers)
        {
            if (!SwingBreakable.GoreOn) return;
            float k = SwingBreakable.GoreForce;
            // The spray strength 10 × GoreForce × size is held to 3–18. The size itself is not
            // clamped here, so only this clamp bounds it.
            SwingBreakable.BloodSpray(at, d, Mathf.Clamp(10f * k * size, 3f, 18f));
            // Feathered hits throw 5–8 flakes of 0.030, and others 2–3 of 0.015. Both aim half
            // along d and are lifted by 0.6 up.
            SwingBreakable.Flakes(at, d * 0.5f + Vector3.up * 0.6f, feathers ? UnityEngine.Random.Range(5, 9) : UnityEngine.Random.Range(2, 4), coat, feathers ? 0.030f : 0.015f);
            if (feathers) SwingFx.Feathers(at, d * 0.5f + Vector3.up * 0.6f, 6f, coat, Mathf.Max(0.5f, size));
            // The pool value rises from 0.05 at size 0 to the 0.14 cap at size 0.9. The pool is
            // laid 0.1 above the hit point.
            SwingBreakable.Pool(at + Vector3.up * 0.1f, Mathf.Clamp(0.05f + 0.10f * size, 0.05f, 0.14f));
        }
        /// <summary>The stump left where a part came off - meat and a bone endcap,
        /// laid on the part</summary>
        public static GameObject Stump(Transform part, Vector3 at, Vector3 outward, float r, List<GameObject> kept)
        {
            if (!SwingBreakable.GoreOn || !part) return null;
            Mats();
            // A zero outward vector would leave LookRotation without a direction, so it falls back
            // to up.
            if (outward.sqrMagnitude < 1e-6f) outward = Vector3.up;
            outward.Normalize();
            var root = new GameObject("Stump");
            var t = root.transform;
            // Local +z points along outward, so the bone's positive z offset below places it on
            // the outward side of the meat.
            t.SetPositionAndRotation(at, Quaternion.LookRotation(outward));
            // The torn effect scales with r / 0.05 held to 0.5–2, so a radius of 0.1 or more gives
            // 2.
            SwingFx.Torn(part, at, Mathf.Clamp(r / 0.05f, 0.5f, 2f));
            // The meat disc is 1.9 r across and 0.5 r deep. The bone is centred 0.18 r outward and
            // is narrower (0.55 r) but deeper (0.7 r), so it reaches about twice as far out as the
            // meat's face.
            Piece(t, "Meat", _meat, Vector3.zero, new Vector3(r * 1.9f, r * 1.9f, r * 0.5f));
            Piece(t, "Bone", _bone, new Vector3(0f, 0f, r * 0.18f), new Vector3(r * 0.55f, r * 0.55f, r * 0.7f));
            t.SetParent(part, true);
            // Unlike in Wound, no limit is applied to kept here, and the stump is added only after
            // parenting.
            kept?.Add(root);
            SwingReplay.NoteLaid(root);
            SwingReplay.Adopt(root);
            return root;
        }
        /// <summary>Blood where a part is cut off, with the snap of the bone</summary>
        public static void SeverBlood(Vector3 at, Vector3 along, float size)
        {
            if (!SwingBreakable.GoreOn) return;
            float k = SwingBreakable.GoreForce;
            size = Mathf.Clamp(size, 0.15f, 1.6f);
            SwingFx.As(SwingFx.Spat.Cut);
            // The gore count is 6 × size and at least 2. At size 1 that is 6, and at the 0.15
            // floor it is 2.
            SwingBreakable.Gore(at, along, 1.6f * k * size, Mathf.Max(2, Mathf.RoundToInt(6f * size)));
            // The spray goes against along, at 30 × GoreForce × size.
            SwingBreakable.BloodSpray(at, -along, 30f * k * size);
            // The volume is 0.4 + 0.4 × size, clamped to 0–1, so sizes from 1.5 up play at full
            // volume.
            SwingSfx.Sea("bone_snap", at, Mathf.Clamp01(0.4f + size * 0.4f), 12f);
        }
        /// <summary>A body come apart under a blow
        /// <para>The blood goes along the way the blow came, and a red mist follows
        /// when the blow was strong enough (<paramref name="man"/> of 1.5 or more)</para></summary>
        public static void Blow(Vector3 at, Vector3 way, float man, float size)
        {
            if (!SwingBreakable.GoreOn) return;
            float k = SwingBreakable.GoreForce;
            size = Mathf.Clamp(size, 0.15f, 1.6f);
            // Normalises the blow direction; a zero vector falls back to up.
            var dir = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.up;
            // Adding half of up before normalising tilts the spray about 27 degrees above a level
            // blow.
            SwingBreakable.BloodSpray(at, (dir + Vector3.up * 0.5f).normalized, 30f * k * size);
            SwingFx.As(SwingFx.Spat.Blow);
            // This gore force is 1.5 × size and leaves out GoreForce, unlike the entry, exit and
            // sever calls.
            SwingBreakable.Gore(at, dir, 1.5f * size, Mathf.Max(1, Mathf.RoundToInt(4f * size)));
            // The mist strength is man − 1, held to 0.2–2.2, times size. Its velocity is dir × (4
            // + 2 × man) plus 2.5 up. At man 2 and size 1 that is strength 1 and a speed of 8
            // along dir.
            if (man >= 1.5f)
                SwingCarGore.RedMist(at, dir * (4f + 2f * man) + Vector3.up * 2.5f, Mathf.Clamp(man - 1f, 0.2f, 2.2f) * size);
            // The snap's volume is 0.35 + 0.15 × man, so it reaches full volume at man 4.33. It
            // plays for every blow, with or without mist.
            SwingSfx.Sea("bone_snap", at, Mathf.Clamp01(0.35f + man * 0.15f), 12f);
        }

        // --- Shot wounds ---
        /// <summary>The radius of the hole a round makes in the skin</summary>
        public static float HoleRadius(float force) => Mathf.Clamp(0.0035f + 0.0025f * Mathf.Clamp(force, 0.4f, 2.5f), 0.003f, 0.012f);
        /// <summary>The radius of the wound around the hole - wider from
        /// <see cref="SwingBreakable.GoreStyle"/> 4 on</summary>
        public static float WoundRadius(float force) => SwingBreakable.GoreStyle >= 4
            ? Mathf.Clamp(0.06f + 0.05f * force, 0.07f, 0.22f)
            : Mathf.Clamp(0.028f + 0.020f * force, 0.030f, 0.090f);

        /// <summary>The wound radius, kept within the body's smallest part from
        /// GoreStyle 7 on</summary>
        public static float WoundRadius(float force, float smallestHalf)
        {
            // From style 7 on, the radius is capped at 90% of smallestHalf. Style 7 at force 1
            // gives 0.11, and a smallestHalf of 0.05 brings that down to 0.045. A smallestHalf of
            // zero or less skips the cap.
            var r = WoundRadius(force);
            if (SwingBreakable.GoreStyle >= 7 && smallestHalf > 0f)
                r = Mathf.Min(r, smallestHalf * 0.9f);
            return r;
        }

        /// <summary>A later point is in a wound that has already been knocked out
        /// of the skin, not into it anew</summary>
        public static bool IntoWound(Vector3 at, Vector3 centre, float r)
            => (at - centre).sqrMagnitude < r * r * 0.85f;

        /// <summary>Chunks of flesh a single round is worth, by
        /// <see cref="SwingBreakable.GoreStyle"/></summary>
        public static int ChunksPerRound
        {
            // The share per round by style is not monotonic: style 8 gets less than styles 3 to 7.
            get
            {
                var style = SwingBreakable.GoreStyle;
                if (style >= 9) return 72;
                // Styles 1 and below give 8, style 2 gives 14, styles 3 to 7 give 24 and style 8
                // gives 10; styles 9 and up returned 72 above.
                return style == 8 ? 10 : style >= 3 ? 24 : style >= 2 ? 14 : 8;
            }
        }
        /// <summary>The most chunks that may be made in one frame, whatever the round</summary>
        public static int ChunksPerFrame => SwingBreakable.GoreStyle == 8 ? 24 : 72;

        /// <summary>
        /// The most chunks the bank can hold, and its starting value.
        /// </summary>
        public const float ChunkBank = 120f;
        /// <summary>
        /// Chunks restored per second of game time.
        /// </summary>
        public const float ChunkRate = 100f;
        /// <summary>
        /// The floor on what Pieces hands out, even from an empty bank or a spent frame.
        /// </summary>
        public const int ChunkLeast = 5;
        /// <summary>
        /// _chunkFrame is the frame that _chunkUsed counts. It starts at −1, so the first call of a
        /// session resets the count.
        /// </summary>
        static int _chunkFrame = -1, _chunkUsed;
        /// <summary>
        /// _chunkAt is the Time.time of the last refill. It is −1 until the first Pieces call, so
        /// no refill is credited for time before it.
        /// </summary>
        static float _chunkBank = ChunkBank, _chunkAt = -1f;

        /// <summary>Chunks this round may make: the bank refills at
        /// <see cref="ChunkRate"/> a second up to <see cref="ChunkBank"/>, and a round
        /// is held to its own and the frame's share, but never below
        /// <see cref="ChunkLeast"/> - see <see cref="PiecesMade"/></summary>
        internal static int Pieces()
        {
            // Pieces only reads the budget. The caller must report what it actually made through
            // PiecesMade, or the bank never drains.
            var now = Time.time;
            // Refills at the elapsed time × 100, capped at 120. A bank at 40 that waits 0.5 s
            // comes back to 90. A second call in the same frame adds nothing, because now does not
            // pass _chunkAt.
            if (_chunkAt >= 0f && now > _chunkAt) _chunkBank = Mathf.Min(ChunkBank, _chunkBank + (now - _chunkAt) * ChunkRate);
            _chunkAt = now;
            // A new frame number resets the frame's count.
            if (_chunkFrame != Time.frameCount) { _chunkFrame = Time.frameCount; _chunkUsed = 0; }
            // Takes the least of three values: the round's share, the whole chunks left in the
            // bank, and what this frame has left. For style 3, a bank of 90.7 and 60 already used
            // this frame, that is min(24, 90, 72 − 60) = 12.
            int n = Mathf.Min(ChunksPerRound, Mathf.FloorToInt(_chunkBank), ChunksPerFrame - _chunkUsed);
            // The floor of 5 still applies when the bank is empty or the frame's share is
            // negative, so each call hands out at least 5.
            return Mathf.Max(ChunkLeast, n);
        }
        internal static void PiecesMade(int n)
        {
            // Repeats the frame check in case this is the first chunk call of the frame, so the
            // count starts from zero.
            if (_chunkFrame != Time.frameCount) { _chunkFrame = Time.frameCount; _chunkUsed = 0; }
            // The bank stops at 0, but _chunkUsed adds the full n, so chunks made beyond the bank
            // still count fully against the frame.
            _chunkBank = Mathf.Max(0f, _chunkBank - n); _chunkUsed += n;
        }
        /// <summary>
        /// SubsystemRegistration runs when play starts, before the first scene loads. It resets the
        /// chunk budget, since statics keep their values between play sessions when Unity's domain
        /// reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshChunks() { _chunkFrame = -1; _chunkUsed = 0; _chunkBank = ChunkBank; _chunkAt = -1f; }
        /// <summary>
        /// Empties the hide-material and meat-cut caches at the same point, so entries from an
        /// earlier session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshTorn() { _hideLook.Clear(); _cuts.Clear(); }

        // --- Carcass mesh - torn, not cut ---
        /// <summary>What a torn-out piece is</summary>
        public enum Torn { Meat, Hide, Bone }
        /// <summary>
        /// Builds one mesh of the given kind from a seed. Hide goes to HideFlap. Meat and bone are
        /// the surface of a subdivided cube with each vertex moved: meat into a lobed blob with
        /// rough torn patches, bone into a shard that tapers towards its ends.
        /// </summary>
        static Mesh TornMesh(Torn kind, int seed)
        {
            // A private System.Random seeded from both seed and kind gives the same shape for the
            // same pair and leaves UnityEngine.Random untouched.
            var rnd = new System.Random(seed * 7919 + (int)kind * 104729);
            float Rn(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // Returns a random direction made by normalising a cube sample; a near-zero sample
            // falls back to up.
            Vector3 Unit() { var v = new Vector3(Rn(-1, 1), Rn(-1, 1), Rn(-1, 1)); return v.sqrMagnitude < 1e-4f ? Vector3.up : v.normalized; }

            var mesh = new Mesh { name = "Torn " + kind };
            if (kind == Torn.Hide) { HideFlap(mesh, Rn); return mesh; }

            // With n = 3 the cube surface has 56 shared grid points and 108 triangles; with n = 2
            // it has 26 and 48.
            int n = kind == Torn.Meat ? 3 : 2;          // cell divisions
            // Maps a grid point to its vertex index, so the edges and corners that several faces
            // visit share one vertex.
            var at = new Dictionary<Vector3Int, int>();
            var verts = new List<Vector3>(kind == Torn.Meat ? 100 : 60);
            var lobe = new Vector3[5]; var lobeK = new float[5];
            // Five lobe directions, each with a weight from −0.26 to 0.34, push the blob out or
            // in.
            for (int i = 0; i < lobe.Length; i++) { lobe[i] = Unit(); lobeK[i] = Rn(-0.26f, 0.34f); }
            var torn = Unit();                          // the flesh is torn most towards this
            var torn2 = Unit();
            // Indices of vertices on torn areas. Their triangles get their own vertices further
            // down.
            var rough = new HashSet<int>();
            int Make(Vector3Int g)
            {
                if (at.TryGetValue(g, out int k)) return k;
                // u is the grid point inside a unit cube centred on the origin, each coordinate in
                // −0.5..0.5.
                var u = new Vector3(g.x / (float)n - 0.5f, g.y / (float)n - 0.5f, g.z / (float)n - 0.5f);
                Vector3 p;
                if (kind == Torn.Meat)
                {
                    var d = u.normalized;
                    float bulge = 1f;
                    // Cubing the dot keeps its sign, so a positive lobe swells its own side and
                    // dents the opposite side.
                    for (int i = 0; i < lobe.Length; i++) { float c = Vector3.Dot(d, lobe[i]); bulge += lobeK[i] * c * c * c; }
                    // where it was torn a lobe collapses and the surface goes rough
                    float reach = Vector3.Dot(d, torn), reach2 = Vector3.Dot(d, torn2), pull = Mathf.Max(reach, reach2);
                    // Past a dot of 0.3 with either torn direction, the point is drawn in by up to
                    // 26% (0.74 at a dot of 1) and jittered by ±0.2. At a pull of 0.65 the scale
                    // is 0.87.
                    if (pull > 0.3f) { bulge *= Mathf.Lerp(1f, 0.74f, (pull - 0.3f) / 0.7f); bulge += Rn(-0.20f, 0.20f); rough.Add(verts.Count); }
                    else bulge += Rn(-0.05f, 0.05f);
                    // Moves the point 72% of the way from the cube surface towards a sphere of
                    // radius 0.55, then lets the bulge scale it.
                    p = Vector3.Lerp(u, d * 0.55f, 0.72f) * bulge;
                }
                else
                {
                    // Bone starts from the cube point scaled by 0.7 to 1.05.
                    p = u * Rn(0.7f, 1.05f);
                    // a bone piece tapers towards its ends
                    float q = Mathf.Abs(p.z) * 2f;
                    // The cross-section shrinks with q squared, from 0.9 at the middle to 0.15 at
                    // q = 1. At z = 0.35 (q = 0.7) it keeps about 0.53. Lerp clamps, so q past 1
                    // stays at 0.15.
                    p.x *= Mathf.Lerp(0.9f, 0.15f, q * q);
                    p.y *= Mathf.Lerp(0.9f, 0.15f, q * q);
                    p += new Vector3(Rn(-0.06f, 0.06f), Rn(-0.06f, 0.06f), Rn(-0.08f, 0.08f));
                }
                // Records the new point's index under its grid key before returning it.
                at[g] = verts.Count; verts.Add(p); return verts.Count - 1;
            }
            var tris = new List<int>(6 * n * n * 6);
            // Walks the cube's six faces: for each axis, side 0 first and then side n.
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side <= n; side += n)
                {
                    var a1 = (axis + 1) % 3; var a2 = (axis + 2) % 3;
                    // Builds a grid point with the face's fixed axis at side and the other two
                    // axes taking u and w, so each face is an (n+1)×(n+1) grid.
                    Vector3Int G(int u, int w) { var g = Vector3Int.zero; g[axis] = side; g[a1] = u; g[a2] = w; return g; }
                    for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
                        {
                            int p00 = Make(G(i, j)), p10 = Make(G(i + 1, j)), p11 = Make(G(i + 1, j + 1)), p01 = Make(G(i, j + 1));
                            // The two sides of an axis use opposite winding order, so their
                            // triangles face opposite ways.
                            if (side == 0) tris.AddRange(new[] { p00, p01, p11, p00, p11, p10 });
                            else tris.AddRange(new[] { p00, p10, p11, p00, p11, p01 });
                        }
                }
            // Bone gives each triangle corner its own vertex, so RecalculateNormals shades each
            // facet flat; 48 triangles become 144 vertices.
            if (kind == Torn.Bone)
            {
                var unwelded = new List<Vector3>(tris.Count);
                for (int i = 0; i < tris.Count; i++) { unwelded.Add(verts[tris[i]]); tris[i] = i; }
                verts = unwelded;
            }
            else
            {
                // Meat keeps shared vertices except where a triangle touches a rough vertex. Those
                // triangles get fresh copies and shade flat, while the rest stays smooth. The
                // original vertices stay in the list.
                for (int t = 0; t + 2 < tris.Count; t += 3)
                    if (rough.Contains(tris[t]) || rough.Contains(tris[t + 1]) || rough.Contains(tris[t + 2]))
                        for (int c = 0; c < 3; c++) { verts.Add(verts[tris[t + c]]); tris[t + c] = verts.Count - 1; }
            }
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A flap of hide - a thin curved sheet with a rim
        /// <para>Two sub-meshes: the outside takes the hide's material, the underside
        /// and the edge the meat's</para></summary>
        static void HideFlap(Mesh mesh, Func<float, float, float> Rn)
        {
            // A 5×5 grid of points (n = 4 cells) spread over a rounded outline.
            const int n = 4, nx = n + 1, ny = n + 1;
            // Index of a grid point; the same layout is used for the top points and, offset by
            // under, for the underside.
            int Idx(int ax, int ay) => ax * ny + ay;
            // Three random phases for the ripples around the rim.
            float fr = Rn(0, 6.283f), fb = Rn(0, 6.283f), fc = Rn(0, 6.283f);
            // flap sets the cupping, bow a tilt along x, and ln the thickness between the top and
            // the underside.
            float flap = Rn(0.55f, 1f), bow = Rn(-0.25f, 0.25f), ln = Rn(0.32f, 0.45f);
            var basePts = new Vector3[nx * ny];
            for (int gx = 0; gx < nx; gx++) for (int gy = 0; gy < ny; gy++)
                {
                    float u = gx / (float)n * 2 - 1, v = gy / (float)n * 2 - 1;
                    // Squeezes the square −1..1 grid towards a disc. The corner (1, 1) lands at
                    // about (0.71, 0.71).
                    float wx = u * Mathf.Sqrt(Mathf.Max(0f, 1 - v * v * 0.5f)), wy = v * Mathf.Sqrt(Mathf.Max(0f, 1 - u * u * 0.5f));
                    float ang = Mathf.Atan2(wy, wx);
                    // The radius factor is 0.80 plus three sine ripples by angle, up to ±0.23 in
                    // all, so the outline is lumpy.
                    float t = 0.80f + 0.11f * Mathf.Sin(2 * ang + fr) + 0.07f * Mathf.Sin(3 * ang + fb) + 0.05f * Mathf.Sin(5 * ang + fc);
                    // Grid points on the border get an extra −0.09..0.06, which makes the edge
                    // ragged.
                    if (gx == 0 || gy == 0 || gx == nx - 1 || gy == ny - 1) t += Rn(-0.09f, 0.06f);
                    wx *= .5f * t; wy *= .5f * t;
                    float r2 = wx * wx + wy * wy;
                    // Height rises with the squared distance from the centre and with x. The ln /
                    // 2 − 0.18 term puts the middle of the sheet's thickness at −0.18 at the
                    // centre, whatever ln is.
                    float lift = ln * .5f - 0.18f + flap * r2 + bow * wx;
                    basePts[gx * ny + gy] = new Vector3(wx, lift + Rn(-0.02f, 0.02f), wy);
                }
            var verts = new List<Vector3>(basePts.Length * 2 + 64);
            var tris = new List<int>(nx * ny * 6);            // outside
            var flip = new List<int>(nx * ny * 6);            // underside and edge
            verts.AddRange(basePts);
            // Underside vertices start at 25. Each is a copy of a top point moved down by ln.
            int under = verts.Count;
            foreach (var p in basePts) verts.Add(p - new Vector3(0, ln, 0));
            for (int gx = 0; gx < n; gx++) for (int gy = 0; gy < n; gy++)
                {
                    int a = Idx(gx, gy), b = Idx(gx + 1, gy), c = Idx(gx + 1, gy + 1), e = Idx(gx, gy + 1);
                    // The top and the underside wind their quads in opposite orders, so each side
                    // faces away from the other.
                    tris.AddRange(new[] { a, e, c, a, c, b });
                    flip.AddRange(new[] { under + a, under + b, under + c, under + a, under + c, under + e });
                }
            // The grid's border taken once around, 16 points, with each corner listed once.
            var ring = new List<int>(nx + n);
            for (int gy = 0; gy < n; gy++) ring.Add(Idx(0, gy));
            for (int gx = 0; gx < n; gx++) ring.Add(Idx(gx, n));
            for (int gy = n; gy > 0; gy--) ring.Add(Idx(n, gy));
            for (int gx = n; gx > 0; gx--) ring.Add(Idx(gx, 0));
            // Each border segment gets four fresh vertices, two on top and two below, so the rim
            // shades apart from both faces. Its quad goes into submesh 1 with the underside.
            for (int i = 0; i < ring.Count; i++)              // the edge between the two sides
            {
                int a = ring[i], b = ring[(i + 1) % ring.Count];
                int v0 = verts.Count; verts.Add(verts[a]); verts.Add(verts[b]); verts.Add(verts[under + b]); verts.Add(verts[under + a]);
                flip.AddRange(new[] { v0, v0 + 2, v0 + 1, v0, v0 + 3, v0 + 2 });
            }
            mesh.SetVertices(verts);
            // Submesh 0 is the outside and submesh 1 the underside and rim, matching the two
            // materials TearPiece assigns.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tris, 0);
            mesh.SetTriangles(flip, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Hide materials keyed by the coat colour quantised to 4 bits per channel.
        /// </summary>
        static readonly Dictionary<int, Material> _hideLook = new Dictionary<int, Material>(16);
        /// <summary>
        /// Runs once, guarded by _tornMeat. It makes 6 meat, 3 hide and 3 bone meshes from fixed
        /// seeds, so the shapes repeat between sessions. _meatLook[0] is the shared _meat, which is
        /// why Mats runs first.
        /// </summary>
        static void TornMade()
        {
            if (_tornMeat != null) return;
            Mats();
            const int each = 6;
            _tornMeat = new Mesh[each]; _tornHide = new Mesh[3]; _tornBone = new Mesh[3];
            for (int i = 0; i < each; i++) _tornMeat[i] = TornMesh(Torn.Meat, i + 1);
            for (int i = 0; i < _tornHide.Length; i++) _tornHide[i] = TornMesh(Torn.Hide, i + 11);
            for (int i = 0; i < _tornBone.Length; i++) _tornBone[i] = TornMesh(Torn.Bone, i + 21);
            _meatLook = new[] { _meat,
                Mat("Gore meat dark", new Color(0.36f, 0.025f, 0.04f), 0.58f),
                Mat("Gore meat pale", new Color(0.66f, 0.2f, 0.18f), 0.4f) };
        }
        static Material HideLook(Color coat)
        {
            // Rounds each channel to 0–15, so coats within about 1/30 of each other share a hide
            // material. Pure red (1, 0, 0) gives 15 << 8 = 3840.
            int key = Mathf.RoundToInt(coat.r * 15) << 8 | Mathf.RoundToInt(coat.g * 15) << 4 | Mathf.RoundToInt(coat.b * 15);
            if (_hideLook.TryGetValue(key, out var m) && m) return m;
            m = Mat("Gore hide", coat, 0.12f);
            _hideLook[key] = m;
            return m;
        }
        /// <summary>Gives a thrown piece the mesh and materials of what it is</summary>
        internal static void TearPiece(Rigidbody rb, Torn kind, Color coat)
        {
            if (!rb) return;
            TornMade();
            var mf = rb.GetComponentInChildren<MeshFilter>();
            var mr = rb.GetComponentInChildren<MeshRenderer>();
            // A piece without both a MeshFilter and a MeshRenderer under its rigidbody keeps its
            // own look.
            if (!mf || !mr) return;
            // Bone pieces get no torn effect.
            if (kind != Torn.Bone) SwingFx.Torn(rb.transform, rb.position, 0.35f);
            switch (kind)
            {
                case Torn.Hide:
                    mf.sharedMesh = _tornHide[UnityEngine.Random.Range(0, _tornHide.Length)];
                    // Two materials in submesh order: the coat on the outside and a random meat
                    // look on the underside and rim.
                    mr.sharedMaterials = new[] { HideLook(coat), _meatLook[UnityEngine.Random.Range(0, _meatLook.Length)] };
                    break;
                case Torn.Bone:
                    mf.sharedMesh = _tornBone[UnityEngine.Random.Range(0, _tornBone.Length)];
                    mr.sharedMaterial = _bone;
                    break;
                default:
                    mf.sharedMesh = _tornMeat[UnityEngine.Random.Range(0, _tornMeat.Length)];
                    // Four outcomes over three looks, with 3 mapped to the dark look. Dark comes
                    // up half the time, and the plain and pale looks a quarter each.
                    int look = UnityEngine.Random.Range(0, 4);
                    mr.sharedMaterial = _meatLook[look == 3 ? 1 : look];
                    break;
            }
        }
        /// <summary>
        /// Filled together by TornMade; a null _tornMeat means none has been made yet.
        /// </summary>
        static Mesh[] _tornMeat, _tornHide, _tornBone;
        static Material[] _meatLook;

        // --- Meat cut - carved, not blocked out ---
        static Material _fat;
        /// <summary>
        /// Meat-cut meshes keyed by seed and size. Once it holds CutsKept entries it is cleared all
        /// at once.
        /// </summary>
        static readonly Dictionary<long, Mesh> _cuts = new Dictionary<long, Mesh>(16);
        const int CutsKept = 64;
        /// <summary>A carved cut of meat as its own object, drawn with flesh, fat and
        /// (sometimes) bone</summary>
        public static GameObject MeatCut(int seed, float size, Transform parent = null)
        {
            // The mesh may come from the cache and be shared with other cuts of the same seed and
            // size, so a change to it shows on all of them.
            var mesh = MeatCutMesh(seed, size, out var faced);
            var g = new GameObject("Meat cut " + seed, typeof(MeshFilter), typeof(MeshRenderer));
            if (parent) g.transform.SetParent(parent, false);
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.GetComponent<MeshRenderer>();
            // faced follows the mesh's submeshes in order: flesh, fat and, when there is one,
            // bone.
            mr.sharedMaterials = faced;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return g;
        }
        /// <summary>The cut's mesh and its materials, not yet wrapped in a GameObject -
        /// see <see cref="MeatCut"/>. Meshes are kept by seed and size, up to
        /// <see cref="CutsKept"/> of them</summary>
        public static Mesh MeatCutMesh(int seed, float size, out Material[] materials)
        {
            // TornMade provides _meatLook and, through Mats, _bone.
            TornMade();
            if (!_fat) _fat = Mat("Gore fat", new Color(0.93f, 0.84f, 0.7f), 0.6f);
            // The size is held to 0.20–0.80 before it is used for the key or the shape.
            size = Mathf.Clamp(size, .20f, .80f);
            // Draws come in a fixed order (meat look, bone, cap, then CutMesh's shape numbers), so
            // a seed gives the same choices each time.
            var rnd = new System.Random(seed * 48271 + 911);
            float Rn(float a, float b) => a + (float)rnd.NextDouble() * (b - a);
            // 55% of cuts take the plain meat look and the rest the dark one.
            var meat = Rn(0, 1) < 0.55f ? _meatLook[0] : _meatLook[1];
            // Half of the cuts get a bone end and 45% get a fat cap.
            bool bone = Rn(0, 1) < 0.5f, cap = Rn(0, 1) < 0.45f;
            // The seed is shifted up 12 bits and XORed with the size in thousandths, which is
            // 200–800 after the clamp. Seed 5 at size 0.5 gives 20480 ^ 500 = 20980.
            long key = ((long)seed << 12) ^ Mathf.RoundToInt(size * 1000);
            // Materials are chosen before the cache check. A cached mesh was built from the same
            // seed with the same bone draw, so its submesh count matches.
            materials = bone ? new[] { meat, _fat, _bone } : new[] { meat, _fat };
            if (_cuts.TryGetValue(key, out var kept) && kept) return kept;
            // The whole cache is emptied at once instead of evicting one entry; the meshes dropped
            // are not destroyed here.
            if (_cuts.Count >= CutsKept) _cuts.Clear();
            var made = CutMesh(size, bone, cap, Rn);
            made.name = "Meat cut " + seed;
            _cuts[key] = made;
            return made;
        }
        /// <summary>
        /// L is the length; W is the width, 0.36–0.50 L, and T the thickness, 0.18–0.27 L.
        /// </summary>
        static Mesh CutMesh(float L, bool bone, bool cap, Func<float, float, float> R)
        {
            float W = L * R(.36f, .50f), T = L * R(.18f, .27f);
            float taper = R(-.35f, .35f), bend = R(-.12f, .12f);
            float round = R(.38f, .55f);
            // 8×5×14 cells across width, thickness and length. The box surface has 444 quads, or
            // 888 triangles, which is why tris starts at 2700 indices.
            const int x = 8, y = 5, z = 14;
            var lobe = new Vector3[6]; var lobeK = new float[6];
            for (int i = 0; i < lobe.Length; i++)
            {
                // Lobe directions are flatter in y (±0.6), and their weights run from −0.10 to
                // 0.16.
                var p = new Vector3(R(-1, 1), R(-.6f, .6f), R(-1, 1));
                lobe[i] = p.sqrMagnitude < 1e-4f ? Vector3.up : p.normalized;
                lobeK[i] = R(-.10f, .16f);
            }
            // Two grain directions, with frequencies gA and gB and phases gC and gD, drive the fat
            // streaks tested further down.
            var grain = new Vector3(R(-1, 1), R(-.4f, .4f), R(-1, 1)).normalized;
            var grain2 = new Vector3(R(-1, 1), R(-1, 1), R(-.5f, .5f)).normalized;
            float gA = R(9, 15), gB = R(13, 22), gC = R(0, 6.28f), gD = R(0, 6.28f);
            float gTh = R(.78f, .88f);
            var cells = new int[] { x, y, z };
            var at = new Dictionary<Vector3Int, int>();
            var verts = new List<Vector3>(600);
            var torn = new HashSet<int>();
            int Make(Vector3Int g)
            {
                if (at.TryGetValue(g, out int k)) return k;
                // u is the grid point in a box centred on the origin, each coordinate in
                // −0.5..0.5.
                var u = new Vector3(g.x / (float)x - .5f, g.y / (float)y - .5f, g.z / (float)z - .5f);
                var d = u.normalized; float s = 1f;
                for (int i = 0; i < lobe.Length; i++) { float c = Vector3.Dot(d, lobe[i]); s += lobeK[i] * c * c * c; }
                // Moves the point round (38–55%) of the way from the box towards a sphere of
                // radius 0.5, then scales it by the lobes.
                var p = Vector3.Lerp(u, d * .5f, round) * s;
                // The far end, u.z above 0.36 (grid rows 13 and 14 of 0–14), is jittered more,
                // pulled back by up to 0.09 and marked torn.
                if (u.z > .36f)
                {
                    p += new Vector3(R(-.05f, .05f), R(-.05f, .05f), R(-.09f, .05f));
                    torn.Add(verts.Count);
                }
                else if (u.z < -.42f) p.z = Mathf.Lerp(p.z, -.5f, .6f);
                p += new Vector3(R(-.012f, .012f), R(-.012f, .012f), R(-.012f, .012f));
                // The taper scales width and thickness linearly along z. With a taper of 0.35 the
                // far end (z ≈ 0.5) is 1.35 times as wide and the near end 0.65 times.
                float tap = 1f + taper * p.z * 2f;
                var o = new Vector3(p.x * W * tap, p.y * T * tap, p.z * L);
                // The bend shifts x along a parabola in z: −0.5 × bend × L at the middle and 0 at
                // z = ±0.5, so the cut curves sideways.
                o.x += bend * L * (p.z * p.z * 4f - 1f) * .5f;
                at[g] = verts.Count; verts.Add(o); return verts.Count - 1;
            }
            var tris = new List<int>(2700);
            for (int axis = 0; axis < 3; axis++)
            {
                int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
                // Side 0 and side cells[axis] are the two opposite faces of the box along this
                // axis.
                for (int side = 0; side <= cells[axis]; side += cells[axis])
                {
                    Vector3Int G(int a, int b) { var g = Vector3Int.zero; g[axis] = side; g[a1] = a; g[a2] = b; return g; }
                    for (int u = 0; u < cells[a1]; u++) for (int v = 0; v < cells[a2]; v++)
                        {
                            int p = Make(G(u, v)), q = Make(G(u + 1, v));
                            int rr = Make(G(u + 1, v + 1)), ss = Make(G(u, v + 1));
                            if (side == 0) tris.AddRange(new[] { p, ss, rr, p, rr, q });
                            else tris.AddRange(new[] { p, q, rr, p, rr, ss });
                        }
                }
            }
            // Triangles touching a torn vertex get their own copies, so the far end shades flat
            // and rough.
            for (int t = 0; t + 2 < tris.Count; t += 3)
                if (torn.Contains(tris[t]) || torn.Contains(tris[t + 1]) || torn.Contains(tris[t + 2]))
                    for (int c = 0; c < 3; c++) { verts.Add(verts[tris[t + c]]); tris[t + c] = verts.Count - 1; }
            var flesh = new List<int>(tris.Count); var fat = new List<int>(tris.Count / 4);
            // Sorts each triangle into flesh or fat by its centroid, measured in units of L.
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                var a = verts[tris[t]]; var b = verts[tris[t + 1]]; var c = verts[tris[t + 2]];
                var m = (a + b + c) / 3f; var mu = new Vector3(m.x / L, m.y / L, m.z / L);
                var n = Vector3.Cross(b - a, c - a);
                // The weighted sines peak at 1, so only bands where both waves line up pass gTh
                // (0.78–0.88); a higher gTh gives thinner streaks.
                bool isFat = Mathf.Abs(Mathf.Sin(Vector3.Dot(mu, grain) * gA + gC) * .65f + Mathf.Sin(Vector3.Dot(mu, grain2) * gB + gD) * .35f) > gTh;
                // With a cap, faces turned within about 57 degrees of straight up (normalised y
                // over 0.55) become fat. They must also sit above 0.18 T and short of z = 0.33 L.
                if (cap && n.y > 0 && n.normalized.y > .55f && m.y > T * .18f && m.z < L * .33f) isFat = true;
                (isFat ? fat : flesh).AddRange(new[] { tris[t], tris[t + 1], tris[t + 2] });
            }
            var boneT = new List<int>(96);
            // BoneEnd adds its end disc to the flesh list as well as filling boneT.
            if (bone) BoneEnd(verts, flesh, boneT, L, W, T, R);
            var mesh = new Mesh { name = "Meat cut" };
            mesh.SetVertices(verts);
            // The submesh count matches the two or three materials MeatCutMesh chose.
            mesh.subMeshCount = bone ? 3 : 2;
            mesh.SetTriangles(flesh, 0);
            mesh.SetTriangles(fat, 1);
            if (bone) mesh.SetTriangles(boneT, 2);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        static void BoneEnd(List<Vector3> v, List<int> meatT, List<int> boneT, float L, float W, float T, Func<float, float, float> R)
        {
            // rb is the bone radius, 22–30% of the smaller of W and T. cn is the inner ring
            // radius, at 55% of rb.
            float rb = Mathf.Min(W, T) * R(.22f, .30f), cn = rb * .55f;
            // c is the bone's axis point, offset sideways a little and set 0.18 L towards the near
            // end.
            var c = new Vector3(R(-.15f, .15f) * W, R(-.1f, .15f) * T, -L * .18f);
            // back lies 6–15% of L beyond the near end at −0.5 L, so the bone sticks out past the
            // meat.
            float back = -L * .5f - L * R(.06f, .15f);
            int s = v.Count;
            // Eight pairs, one point on the ring at c and one at back. Pair i is at indices s + 2i
            // and s + 2i + 1.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 2 / 8;
                var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                v.Add(c + d * rb);
                v.Add(new Vector3(c.x, c.y, back + R(-.02f, .02f) * L) + d * rb * R(.9f, 1.1f));
            }
            // The side wall joins each pair to the next around the ring, wrapping 7 back to 0.
            for (int i = 0; i < 8; i++)
            {
                int p = s + i * 2, q = s + ((i + 1) % 8) * 2;
                boneT.AddRange(new[] { p, p + 1, q + 1, p, q + 1, q });
            }
            // The end face takes a second copy of each back point, so it shades apart from the
            // wall. It adds an inner ring at cn / rb of the offset from the axis, nudged out by up
            // to 0.01 L.
            int onB = v.Count;
            for (int i = 0; i < 8; i++)
            {
                var o = v[s + i * 2 + 1];
                v.Add(o);
                v.Add(new Vector3(c.x, c.y, o.z) + new Vector3(o.x - c.x, o.y - c.y, 0) * (cn / rb) + new Vector3(0, 0, R(0, .01f) * L));
            }
            // The centre of the end face, 0.004 L past back.
            int ctr = v.Count; v.Add(new Vector3(c.x, c.y, back + .004f * L));
            for (int i = 0; i < 8; i++)
            {
                int p = onB + i * 2, q = onB + ((i + 1) % 8) * 2;
                // The band between the outer and inner rings is bone. The inner disc is fanned to
                // the centre into meatT, so it draws with the flesh material.
                boneT.AddRange(new[] { p, q + 1, q, p, p + 1, q + 1 });
                meatT.AddRange(new[] { p + 1, ctr, q + 1 });
            }
        }

        /// <summary>
        /// Both go through Mats, so callers get built materials even before any gore has been laid.
        /// </summary>
        internal static Material MeatMat { get { Mats(); return _meat; } }
        internal static Material BoneMat { get { Mats(); return _bone; } }

        // --- The coat - bitten out, not floating ---
        static Shader _animalSkin;
        /// <summary>
        /// Shader names whose materials can already show holes. HoleMaterials counts them without
        /// making copies.
        /// </summary>
        static readonly HashSet<string> Holed = new HashSet<string>
        { "Swing/Feather", "Swing/ClothingNpc", "Swing/BigCatCoat", "Swing/BigCatFur",
          "Swing/BeastCoat", "Swing/BeastFur", "Swing/ElephantSkin", "Swing/VertexColorLit",
          "Swing/OpenSeaFish", "Swing/AnimalSkin", "Swing/ReptileHide", "Swing/BeastCoatState", "Swing/BeastFurState", "Swing/BigCatCoatState", "Swing/BigCatFurState" };

        /// <summary>
        /// Holed copies keyed by the source material's instance and the vertex-colour flag.
        /// </summary>
        static readonly Dictionary<long, Material> _skinFor = new Dictionary<long, Material>(32);
        /// <summary>Swaps a renderer's plain opaque materials for skinned copies that
        /// can show holes; true when any of its materials can show one</summary>
        public static bool HoleMaterials(Renderer r)
        {
            if (!r) return false;
            // Renderer.sharedMaterials returns a copy of the array, so edits to ms take effect
            // only when it is assigned back below.
            var ms = r.sharedMaterials;
            bool touched = false;                       // it has a hole to be given
            bool fresh = false;                         // we made a skinned copy of one
            // Vertex colours come from the renderer's one mesh, so the same flag picks the copy
            // for each of its materials.
            bool any = HasColours(r);
            for (int i = 0; i < ms.Length; i++)
            {
                var m = ms[i];
                // Skips empty slots, missing shaders and any material at render queue 2450 or
                // later.
                if (!m || !m.shader || m.renderQueue >= 2450) continue;
                var name = m.shader.name;
                // Already able to show holes: it counts for the result but is left in place.
                if (Holed.Contains(name)) { touched = true; continue; }
                // Only these shaders are swapped for a copy; a material on any other shader is
                // left alone and does not count.
                if (name != "Standard" && name != "Standard (Specular setup)" &&
                    name != "Swing/MarinaFinish" && name != "Diffuse" &&
                    name != "Legacy Shaders/Diffuse") continue;
                var skin = SkinFor(m, any);
                // No copy is made when the AnimalSkin shader can't be found, so the slot keeps its
                // material.
                if (!skin) continue;
                ms[i] = skin;
                fresh = true; touched = true;
            }
            // The replay notes bracket the swap, true before the assignment and false after it.
            // Nothing is assigned when no copy was made.
            if (fresh)
            {
                SwingReplay.NoteMaterials(r, true);
                r.sharedMaterials = ms;
                SwingReplay.NoteMaterials(r, false);
            }
            return touched;
        }
        static bool HasColours(Renderer r)
        {
            Mesh mesh = null;
            // A skinned renderer's mesh comes from itself and any other renderer's from its
            // MeshFilter; with neither, the result is false.
            if (r is SkinnedMeshRenderer sm) mesh = sm.sharedMesh;
            else { var mf = r.GetComponent<MeshFilter>(); if (mf) mesh = mf.sharedMesh; }
            return mesh && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color);
        }
        /// <summary>A skinned copy of a material, kept per material and per whether the
        /// mesh carries vertex colours</summary>
        static Material SkinFor(Material m, bool vcol)
        {
            // The instance ID is shifted up one bit with the colour flag in the low bit, so the
            // two copies of one material get different keys. ID 1000 with colours gives 2001.
            long key = ((long)m.GetInstanceID() << 1) | (vcol ? 1L : 0);
            if (_skinFor.TryGetValue(key, out var cached) && cached) return cached;
            if (!_animalSkin) _animalSkin = Shader.Find("Swing/AnimalSkin");
            // Returns null without caching when the shader is missing, so a later call tries to
            // find it again.
            if (!_animalSkin) return null;
            cached = new Material(_animalSkin) { name = m.name + " (holed)", enableInstancing = true };
            if (m.HasProperty("_Color")) cached.SetColor("_Color", m.GetColor("_Color"));
            // The texture is copied with its tiling and offset, and only when the source has one.
            if (m.HasProperty("_MainTex") && m.mainTexture) { cached.mainTexture = m.mainTexture; cached.mainTextureScale = m.mainTextureScale; cached.mainTextureOffset = m.mainTextureOffset; }
            if (m.HasProperty("_Glossiness")) cached.SetFloat("_Glossiness", m.GetFloat("_Glossiness"));
            if (m.HasProperty("_Metallic")) cached.SetFloat("_Metallic", m.GetFloat("_Metallic"));
            // The emission colour is copied only when the source has the emission keyword on.
            if (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor")) cached.SetColor("_EmissionColor", m.GetColor("_EmissionColor"));
            // Tells the skin shader whether to use the mesh's vertex colours.
            cached.SetFloat("_UseVColor", vcol ? 1f : 0f);
            _skinFor[key] = cached;
            return cached;
        }

        /// <summary>
        /// Counts the flesh pieces bitten off this frame; all the bites in one frame share 24.
        /// </summary>
        static int _biteFrame = -1, _biteUsed;
        public static void Bite(Vector3 at, Vector3 d, float force, float scale, int count)
        {
            if (!SwingBreakable.GoreOn) return;
            Mats();
            int style = SwingBreakable.GoreStyle;
            // A positive count overrides the style table. Otherwise it is 3, 2 or 1 pieces by
            // style, times the rounded force, never below 1. Style 3 at force 2.6 gives 9.
            int n = count > 0 ? count : (style >= 3 ? 3 : style >= 2 ? 2 : 1) * Mathf.Max(1, Mathf.RoundToInt(force));
            // Capped at 10 for style 8 and at 16 otherwise.
            n = Mathf.Min(n, style == 8 ? 10 : 16);
            if (_biteFrame != Time.frameCount) { _biteFrame = Time.frameCount; _biteUsed = 0; }
            // Then held to what the frame has left: with 20 already thrown this frame, only 4
            // more.
            n = Mathf.Min(n, 24 - _biteUsed);
            // Once the frame's 24 are spent, a bite throws nothing.
            if (n <= 0) return;
            _biteUsed += n;
            float spread = style == 8 ? 2.2f : 3.5f;
            var dir = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
            for (int i = 0; i < n; i++)
            {
                // Each piece is 0.012–0.030 × scale, with the scale floored at 0.05.
                float s = UnityEngine.Random.Range(0.012f, 0.030f) * Mathf.Max(0.05f, scale);
                // The direction is jittered by up to 0.6, with speed 0.6–1.2 × spread × force held
                // to 0.5–2.5, plus 0.3–1.4 up. Style 8 throws slower: 2.2 against 3.5.
                var v = (dir + UnityEngine.Random.insideUnitSphere * 0.6f) * UnityEngine.Random.Range(0.6f, 1.2f) * spread * Mathf.Clamp(force, 0.5f, 2.5f) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.4f);
                // Pieces are random flattened boxes, placed within their own size of the hit, with
                // spin up to 18 and 0.25 as the last argument.
                SwingBreakable.DropPiece("Flesh", at + UnityEngine.Random.insideUnitSphere * s, UnityEngine.Random.rotation,
                    new Vector3(s, s * UnityEngine.Random.Range(0.5f, 1f), s * UnityEngine.Random.Range(0.6f, 1.2f)),
                    _meat, SwingBreakable.Stuff.Flesh, v, UnityEngine.Random.insideUnitSphere * 18f, 0.25f);
            }
        }
        /// <summary>A body come apart - the bigger the part, the more of it goes</summary>
        public static void PartGone(Vector3 at, Vector3 d, float r, float size, float scale)
        {
            if (!SwingBreakable.GoreOn) return;
            Mats();
            int style = SwingBreakable.GoreStyle;
            // Flesh comes to 3 pieces per 0.025 of r, held to 3–14, or 3–10 at style 8; r = 0.05
            // gives 6.
            int nFlesh = Mathf.Clamp(Mathf.RoundToInt(r / 0.025f * 3f), 3, style == 8 ? 10 : 14);
            // Bone comes to 1 piece per 0.05 of r, held to 1–3.
            int nBone = Mathf.Clamp(Mathf.RoundToInt(r / 0.05f), 1, 3);
            var dir = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
            for (int i = 0; i < nFlesh + nBone; i++)
            {
                // One loop throws flesh first and then bone: any index at or past nFlesh is a
                // bone.
                bool bone = i >= nFlesh;
                // The piece size is 0.35–0.7 r, held to 0.010–0.11; bones are 0.6 of that.
                float s = Mathf.Clamp(r * UnityEngine.Random.Range(0.35f, 0.7f), 0.010f, 0.11f) * (bone ? 0.6f : 1f);
                var v = (dir + UnityEngine.Random.insideUnitSphere * 0.8f) * UnityEngine.Random.Range(1.5f, 4f) + Vector3.up * UnityEngine.Random.Range(0.5f, 2.5f);
                // Bones are long rods of 0.5 × 0.5 × 1.6 s, and flesh is an irregular lump. The
                // last argument is max(0.2, 4 s).
                SwingBreakable.DropPiece(bone ? "Bone" : "Flesh", at + UnityEngine.Random.insideUnitSphere * r * 0.6f, UnityEngine.Random.rotation,
                    bone ? new Vector3(s * 0.5f, s * 0.5f, s * 1.6f) : new Vector3(s * UnityEngine.Random.Range(0.4f, 0.7f), s * UnityEngine.Random.Range(0.35f, 0.6f), s * UnityEngine.Random.Range(0.9f, 1.6f)),
                    bone ? _bone : _meat, bone ? SwingBreakable.Stuff.Bone : SwingBreakable.Stuff.Flesh, v,
                    UnityEngine.Random.insideUnitSphere * 14f, Mathf.Max(0.2f, s * 4f));
            }
            // The gore force uses the size held to 0.3–1.5 and leaves out GoreForce.
            SwingBreakable.Gore(at, dir, 1.6f * Mathf.Clamp(size, 0.3f, 1.5f), Mathf.Max(2, Mathf.RoundToInt(6f * size)));
            SwingSfx.Sea("gore_splat", at, Mathf.Clamp01(0.4f + size * 0.4f), 16f);
        }

        // --- Figure pieces ---
        static Material _figMeat, _figBone;
        /// <summary>A capsule-like sphere of meat or bone from <paramref name="a"/> to
        /// <paramref name="b"/>, parented to <paramref name="on"/></summary>
        public static GameObject FigurePiece(Transform on, Vector3 a, Vector3 b, float r, bool bone)
        {
            // Returns null with no parent or with a radius under 2 mm.
            if (!on || r < 0.002f) return null;
            // Made once. Meat uses the AnimalSkin shader when it is found and the Standard-based
            // Mat otherwise; bone uses Mat.
            if (!_figMeat)
            {
                if (!_animalSkin) _animalSkin = Shader.Find("Swing/AnimalSkin");
                _figMeat = _animalSkin
                    ? new Material(_animalSkin) { name = "Figure meat" }
                    : Mat("Figure meat", new Color(0.55f, 0.07f, 0.08f), 0.7f);
                // Colour and gloss are set here because a material made straight from the
                // AnimalSkin shader did not get them from Mat.
                _figMeat.SetColor("_Color", new Color(0.55f, 0.07f, 0.08f));
                _figMeat.SetFloat("_Glossiness", 0.7f);
                _figBone = Mat("Figure bone", new Color(0.92f, 0.88f, 0.78f), 0.25f);
            }
            var g = new GameObject(bone ? "Figure bone" : "Figure meat", typeof(MeshFilter), typeof(MeshRenderer));
            var span = b - a;
            float len = span.magnitude;
            // Looks along the span, with forward as the up hint when the span is within about 18
            // degrees of vertical. A span under 1e-4 gets no rotation.
            var rot = len > 1e-4f
                ? Quaternion.LookRotation(span / len, Mathf.Abs(span.y) > 0.95f * len ? Vector3.forward : Vector3.up)
                : Quaternion.identity;
            g.transform.SetPositionAndRotation((a + b) * 0.5f, rot);
            // The scale is 2r across, and along the span its length plus r but at least 2r. A 0.1
            // span with r = 0.02 gives a z scale of 0.12.
            g.transform.localScale = new Vector3(r * 2f, r * 2f, Mathf.Max(r * 2f, len + r));
            // The pose is set in world space first and kept when parenting.
            g.transform.SetParent(on, true);
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = bone ? _figBone : _figMeat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = true;
            return g;
        }

        // --- Skinned body: cut pieces out of the skin ---
        /// <summary>Bakes the skinned body and splits off every part that has left it
        /// as its own mesh, with a stump on the body side of each cut; then hides the
        /// bones that went with the parts and trims their skin off the body</summary>
        public static void SeverSkin(SwingGoreBody g, SkinnedMeshRenderer smr, Transform[] bonesHint, Transform parent)
        {
            // Needs a body, a renderer and a mesh; otherwise nothing is changed.
            if (g == null || !smr || !smr.sharedMesh) return;
            var plan = g.plan;
            int count = plan.Count;
            var take = new bool[count];
            bool any = false;
            // The first pass takes parts that are off the body, not yet baked and not gone. The
            // second adds gone parts not yet baked, which are built but hidden further down.
            for (int p = 0; p < count; p++)
                if (!g.OnBody(p) && !g.baked[p] && !g.PartGone(p)) { take[p] = true; any = true; }
            for (int p = 0; p < count; p++)
                if (g.PartGone(p) && !g.baked[p]) { take[p] = true; any = true; }
            if (!any) return;

            var source = smr.sharedMesh;
            var bones = smr.bones;
            var bw = source.boneWeights;
            var baked = new Mesh();
            // BakeMesh with scale applied gives vertices in the renderer's local space, so turning
            // them to world needs only pos and rot below.
            smr.BakeMesh(baked, true);
            var verts = baked.vertices;
            var normals = baked.normals;
            var uvs = baked.uv;
            var colours = baked.colors;
            // An empty bake is destroyed and nothing is cut.
            if (verts.Length == 0) { UnityEngine.Object.Destroy(baked); return; }
            // Attributes are carried only when their arrays match the vertex count; Build
            // recalculates normals when none were carried.
            bool withNormals = normals != null && normals.Length == verts.Length;
            bool withUvs = uvs != null && uvs.Length == verts.Length;
            bool withColours = colours != null && colours.Length == verts.Length;

            var nodes = g.Nodes;
            var pos = smr.transform.position;
            var rot = smr.transform.rotation;

            // each vertex belongs to the nearest part still on the skin
            var owner = new int[verts.Length];
            // Gives each vertex to the nearest node among parts not yet baked. Parts being taken
            // now are still unbaked at this point. If no part is open, the vertex falls to part 0.
            for (int v = 0; v < verts.Length; v++)
            {
                var w = pos + rot * verts[v];
                int best = 0; float bestD = float.MaxValue;
                for (int p = 0; p < count; p++)
                {
                    if (g.baked[p]) continue;
                    float d = (nodes[p] - w).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
                owner[v] = best;
            }

            // the cuts: x the part kept, y the part cut off
            var cuts = new List<Vector3Int>(2);
            var fractions = new List<float>(2);
            // Starts at 1 because part 0 has no parent. A cut needs a fraction of 0 or more, a
            // parent, a severed child and neither end baked.
            for (int p = 1; p < count; p++)
            {
                float f = g.CutFraction(p);
                int up = plan.Parent[p];
                if (f < 0f || up < 0 || !g.Severed(p) || g.baked[p] || g.baked[up]) continue;
                cuts.Add(new Vector3Int(up, p, 0));
                fractions.Add(f);
            }
            var onCut = new int[verts.Length];
            var planes = new Plane[cuts.Count];
            var flip = new bool[cuts.Count];
            var sliced = new bool[cuts.Count];
            // Asks for a slicing plane for each cut. Cuts without one split along the bone at the
            // fraction.
            for (int c = 0; c < cuts.Count; c++)
                sliced[c] = g.SlicePlane(cuts[c].y, out planes[c], out flip[c]);
            // slab holds the 1-based cut whose zone a vertex lies in, 0 for none; onCut marks the
            // vertices on the kept side of that cut.
            var slab = new int[verts.Length];
            // Returns the 1-based sliced cut whose child is this part, or 0.
            int SlicedOf(int part)
            {
                for (int c = 0; c < cuts.Count; c++)
                    if (sliced[c] && cuts[c].y == part) return c + 1;
                return 0;
            }
            bool InSlab(int v, int cut) => slab[v] == cut || onCut[v] == cut;

            // vertices near a cut go to whichever side of it they lie on
            for (int v = 0; v < verts.Length && cuts.Count > 0; v++)
            {
                var w = pos + rot * verts[v];
                for (int c = 0; c < cuts.Count; c++)
                {
                    int up = cuts[c].x, down = cuts[c].y;
                    if (owner[v] != up && owner[v] != down) continue;
                    var from = nodes[up];
                    var span = nodes[down] - from;
                    float len2 = span.sqrMagnitude;
                    if (len2 < 1e-8f) continue;
                    // The projection along the bone: s of 0 is at the parent node and 1 at the
                    // child node.
                    float s = Vector3.Dot(w - from, span) / len2;
                    if (s < 0f || s > 1f) continue;
                    float reach = 2.2f * Mathf.Max(g.RadiusOf(down), g.RadiusOf(up));
                    if ((from + span * s - w).sqrMagnitude > reach * reach) continue;
                    if (sliced[c])
                    {
                        // Reads the side of the plane, with flip reversing which side counts as
                        // the child's. Kept-side vertices also get onCut.
                        bool child = planes[c].GetDistanceToPoint(w) >= 0f == flip[c];
                        owner[v] = child ? down : up;
                        if (!child) onCut[v] = c + 1;
                        slab[v] = c + 1;
                        // Stops at the first cut that matches, so a vertex near two cuts follows
                        // the earlier one.
                        break;
                    }
                    // Without a plane the fraction splits the segment. At a fraction of 0.4, s =
                    // 0.3 stays with the parent and is marked onCut, while s = 0.5 goes with the
                    // child.
                    owner[v] = s < fractions[c] ? up : down;
                    if (s < fractions[c]) onCut[v] = c + 1;
                    break;
                }
            }

            // Each piece and stump keeps the source's submesh count, so its materials line up one
            // to one.
            int subs = source.subMeshCount;
            // Copies a source vertex into a piece once, remapping through map so the triangles
            // that share it share the copy.
            void Take(int src, Dictionary<int, int> map, List<Vector3> pv, List<Vector3> pn, List<Vector2> pu, List<Color> pc, List<int> into)
            {
                if (!map.TryGetValue(src, out int at))
                {
                    at = pv.Count;
                    map[src] = at;
                    pv.Add(verts[src]);
                    if (withNormals) pn.Add(normals[src]);
                    if (withUvs) pu.Add(uvs[src]);
                    if (withColours) pc.Add(colours[src]);
                }
                into.Add(at);
            }
            // Builds a piece mesh from the gathered lists and the per-submesh triangle lists.
            Mesh Build(string name, List<Vector3> pv, List<Vector3> pn, List<Vector2> pu, List<Color> pc, List<int>[] tris)
            {
                var mesh = new Mesh { name = name };
                // Above 65000 vertices it switches to 32-bit indices, since 16-bit ones stop at
                // 65535.
                if (pv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(pv);
                if (pn.Count == pv.Count) mesh.SetNormals(pn);
                if (pu.Count == pv.Count) mesh.SetUVs(0, pu);
                if (pc.Count == pv.Count) mesh.SetColors(pc);
                mesh.subMeshCount = subs;
                for (int s = 0; s < subs; s++) mesh.SetTriangles(tris[s], s);
                mesh.RecalculateBounds();
                if (pn.Count != pv.Count) mesh.RecalculateNormals();
                return mesh;
            }

            // the parts that have left the body, each as its own piece
            for (int p = 0; p < count; p++)
            {
                if (!take[p]) continue;
                int cut = SlicedOf(p);
                var map = new Dictionary<int, int>(512);
                var pv = new List<Vector3>(512);
                var pn = new List<Vector3>(512);
                var pu = new List<Vector2>(512);
                var pc = new List<Color>(512);
                var tris = new List<int>[subs];
                int made = 0;
                for (int s = 0; s < subs; s++)
                {
                    tris[s] = new List<int>(256);
                    var src = baked.GetTriangles(s);
                    for (int t = 0; t + 2 < src.Length; t += 3)
                    {
                        int i0 = src[t], i1 = src[t + 1], i2 = src[t + 2];
                        // A triangle joins part p when its first corner is p's and the other two
                        // belong to parts being taken.
                        bool keep = owner[i0] == p && take[owner[i1]] && take[owner[i2]];
                        // For a sliced cut, a triangle straddling the plane also joins when each
                        // corner is in the slab or taken, one corner is p's and one is on the kept
                        // side. Clip then trims it to the plane.
                        if (!keep && cut > 0
                            && (InSlab(i0, cut) || take[owner[i0]])
                            && (InSlab(i1, cut) || take[owner[i1]])
                            && (InSlab(i2, cut) || take[owner[i2]])
                            && (owner[i0] == p || owner[i1] == p || owner[i2] == p)
                            && (onCut[i0] == cut || onCut[i1] == cut || onCut[i2] == cut))
                            keep = true;
                        if (!keep) continue;
                        for (int k = 0; k < 3; k++) Take(src[t + k], map, pv, pn, pu, pc, tris[s]);
                        made++;
                    }
                }
                // Marked baked even when no triangle matched, so the part is not tried again.
                g.baked[p] = true;
                if (made == 0) continue;

                var mesh = Build("Body piece", pv, pn, pu, pc, tris);
                List<Vector3> rimA = null, rimB = null;
                if (cut > 0)
                {
                    rimA = new List<Vector3>(128);
                    rimB = new List<Vector3>(128);
                    // Clip works with the renderer's pose and fills rimA and rimB, which then go
                    // to SliceFace. When Clip returns nothing, the unclipped mesh stays.
                    var clipped = SwingBodySlice.Clip(mesh, Matrix4x4.TRS(pos, rot, Vector3.one), planes[cut - 1], flip[cut - 1], null, rimA, rimB);
                    if (clipped)
                    {
                        UnityEngine.Object.Destroy(mesh);
                        mesh = clipped;
                        mesh.name = "Body piece";
                    }
                }
                var go = new GameObject("Body piece (" + plan.Names[p] + ")~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
                // Placed at the renderer's pose, which matches the baked vertices in local space.
                go.transform.SetPositionAndRotation(pos, rot);
                go.transform.SetParent(parent ? parent : smr.transform.parent, true);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterials = smr.sharedMaterials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // toward is the first child that is still neither severed nor gone. Failing that,
                // it is the parent, when p is not severed and the parent is not gone; otherwise it
                // is −1.
                int toward = -1;
                for (int q = 0; q < count; q++)
                    if (plan.Parent[q] == p && !g.Severed(q) && !g.PartGone(q)) { toward = q; break; }
                if (toward < 0 && plan.Parent[p] >= 0 && !g.Severed(p) && !g.PartGone(plan.Parent[p])) toward = plan.Parent[p];
                g.Drive(go.transform, p, toward, false);
                g.Own(p, go.transform);
                g.AddDrawn(mr);
                // Gone parts are built, driven and owned like the others but drawn hidden.
                if (g.PartGone(p)) mr.enabled = false;
                if (cut > 0)
                    g.SliceFace(go.transform, rimA, rimB, flip[cut - 1] ? -planes[cut - 1].normal : planes[cut - 1].normal, plan.Parent[p], p);
                SwingReplay.Adopt(go);
            }

            // the stumps left on the body at each cut
            if (cuts.Count > 0 && bw != null && bw.Length == verts.Length && bones != null)
            {
                int body = g.PieceOf(0);
                var offBone = new bool[bones.Length];
                // A vertex is off when any of its four weights over 0.02 is on a bone drawn by a
                // piece other than the body.
                bool Off(int v)
                {
                    var w = bw[v];
                    return (w.weight0 > 0.02f && w.boneIndex0 < offBone.Length && offBone[w.boneIndex0])
                        || (w.weight1 > 0.02f && w.boneIndex1 < offBone.Length && offBone[w.boneIndex1])
                        || (w.weight2 > 0.02f && w.boneIndex2 < offBone.Length && offBone[w.boneIndex2])
                        || (w.weight3 > 0.02f && w.boneIndex3 < offBone.Length && offBone[w.boneIndex3]);
                }
                // Marks each bone that a piece other than the body draws; missing bones count as
                // not off.
                for (int b = 0; b < bones.Length; b++)
                {
                    var bone = bones[b];
                    int piece = bone ? g.PieceOfDrawn(bone) : -1;
                    offBone[b] = bone && piece >= 0 && piece != body;
                }
                for (int c = 0; c < cuts.Count; c++)
                {
                    int up = cuts[c].x;
                    // Only cuts whose kept side still belongs to the body get a stump.
                    if (g.PieceOf(up) != body) continue;
                    int mark = c + 1;
                    var map = new Dictionary<int, int>(256);
                    var pv = new List<Vector3>(256);
                    var pn = new List<Vector3>(256);
                    var pu = new List<Vector2>(256);
                    var pc = new List<Color>(256);
                    var tris = new List<int>[subs];
                    int made = 0;
                    for (int s = 0; s < subs; s++)
                    {
                        tris[s] = new List<int>(128);
                        var src = baked.GetTriangles(s);
                        for (int t = 0; t + 2 < src.Length; t += 3)
                        {
                            int i0 = src[t], i1 = src[t + 1], i2 = src[t + 2];
                            // A sliced stump takes triangles wholly in the slab that touch the
                            // kept side. A triangle wholly on the kept side is taken only when a
                            // corner leans on an off bone.
                            if (sliced[c])
                            {
                                if (!InSlab(i0, mark) || !InSlab(i1, mark) || !InSlab(i2, mark)) continue;
                                if (onCut[i0] != mark && onCut[i1] != mark && onCut[i2] != mark) continue;
                                if (onCut[i0] == mark && onCut[i1] == mark && onCut[i2] == mark && !Off(i0) && !Off(i1) && !Off(i2)) continue;
                            }
                            else if (onCut[i0] != mark || onCut[i1] != mark || onCut[i2] != mark || (!Off(i0) && !Off(i1) && !Off(i2))) continue;
                            for (int k = 0; k < 3; k++) Take(src[t + k], map, pv, pn, pu, pc, tris[s]);
                            made++;
                        }
                    }
                    if (made == 0) continue;

                    var mesh = Build("Body stump", pv, pn, pu, pc, tris);
                    List<Vector3> rimA = null, rimB = null;
                    if (sliced[c])
                    {
                        rimA = new List<Vector3>(128);
                        rimB = new List<Vector3>(128);
                        // Clipped with flip reversed, so it keeps the side opposite to the child
                        // piece.
                        var clipped = SwingBodySlice.Clip(mesh, Matrix4x4.TRS(pos, rot, Vector3.one), planes[c], !flip[c], null, rimA, rimB);
                        if (clipped)
                        {
                            UnityEngine.Object.Destroy(mesh);
                            mesh = clipped;
                            mesh.name = "Body stump";
                        }
                    }
                    var go = new GameObject("Body stump (" + plan.Names[up] + ")~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
                    go.transform.SetPositionAndRotation(pos, rot);
                    go.transform.SetParent(parent ? parent : smr.transform.parent, true);
                    go.GetComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.GetComponent<MeshRenderer>();
                    mr.sharedMaterials = smr.sharedMaterials;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    // Driven from the parent of up when up is not severed, otherwise from its
                    // first child still attached.
                    int toward = plan.Parent[up] >= 0 && !g.Severed(up) ? plan.Parent[up] : -1;
                    if (toward < 0)
                        for (int q = 0; q < count; q++)
                            if (plan.Parent[q] == up && !g.Severed(q) && !g.PartGone(q)) { toward = q; break; }
                    g.Drive(go.transform, up, toward, false);
                    g.AddDrawn(mr);
                    if (sliced[c])
                        g.SliceFace(go.transform, rimA, rimB, flip[c] ? planes[c].normal : -planes[c].normal, up, cuts[c].y);
                    SwingReplay.Adopt(go);
                }
            }
            // The baked mesh is no longer needed once the pieces and stumps have their own meshes.
            UnityEngine.Object.Destroy(baked);

            // bones that mostly carried skin that has left are shrunk away onto the
            // nearest part still on the body
            if (bw != null && bw.Length == verts.Length && bones != null)
            {
                var gone = new int[bones.Length];
                var stayed = new int[bones.Length];
                // For each bone, counts the vertices whose strongest weight is on it that have
                // left (owned by a taken part, or by a baked part off the body) against those that
                // stayed.
                for (int v = 0; v < verts.Length; v++)
                {
                    var w = bw[v];
                    int top = w.boneIndex0; float most = w.weight0;
                    if (w.weight1 > most) { top = w.boneIndex1; most = w.weight1; }
                    if (w.weight2 > most) { top = w.boneIndex2; most = w.weight2; }
                    // On ties between weights the earlier bone keeps the vertex.
                    if (w.weight3 > most) top = w.boneIndex3;
                    if (top < 0 || top >= bones.Length) continue;
                    if (take[owner[v]] || (g.baked[owner[v]] && !g.OnBody(owner[v]))) gone[top]++;
                    else stayed[top]++;
                }
                for (int b = 0; b < bones.Length; b++)
                {
                    var bone = bones[b];
                    // A bone goes when some of its vertices left and they are not outnumbered by
                    // those that stayed; a tie goes.
                    if (!bone || gone[b] == 0 || gone[b] < stayed[b]) continue;
                    // Children that stay are first moved to this bone's parent, keeping their
                    // world pose, so shrinking this bone does not shrink them. Going backwards
                    // keeps the indices valid as children leave.
                    for (int ch = bone.childCount - 1; ch >= 0; ch--)
                    {
                        var child = bone.GetChild(ch);
                        int at = Array.IndexOf(bones, child);
                        if (at >= 0 && (gone[at] == 0 || gone[at] < stayed[at])) child.SetParent(bone.parent, true);
                    }
                    // Finds the nearest part still on the body. If there is none, near stays at 0.
                    int near = 0; float nearD = float.MaxValue;
                    for (int p = 0; p < count; p++)
                    {
                        if (!g.OnBody(p)) continue;
                        float d = (nodes[p] - bone.position).sqrMagnitude;
                        if (d < nearD) { nearD = d; near = p; }
                    }
                    bone.position = nodes[near];
                    // The scale is 0.0001, not zero. TrimSkin treats any bone below 0.001 scale as
                    // hidden.
                    bone.localScale = Vector3.one * 0.0001f;
                    g.Repoint(bone, near, -1, plan.Parts[near] == SwingBodyPlan.Part.Trunk);
                }
                var also = new bool[verts.Length];
                bool anyAlso = false;
                // Slab vertices that went to the child side are also trimmed from the body's skin.
                for (int v = 0; v < verts.Length; v++)
                    if (slab[v] > 0 && onCut[v] == 0) { also[v] = true; anyAlso = true; }
                TrimSkin(g, smr, bones, bw, anyAlso ? also : null);
            }
        }
        /// <summary>Drops from the body's skin every triangle that touches a hidden
        /// bone, a bone of another piece, or a vertex in <paramref name="also"/></summary>
        static void TrimSkin(SwingGoreBody g, SkinnedMeshRenderer smr, Transform[] bones, BoneWeight[] bw, bool[] also = null)
        {
            var mesh = smr.sharedMesh;
            // Does nothing unless the weights match the current shared mesh's vertex count.
            if (!mesh || bones == null || bw == null || bw.Length != mesh.vertexCount) return;
            int body = g.PieceOf(0);
            var off = new bool[bones.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                var bone = bones[b];
                // Missing bones and bones shrunk below 0.001 count as hidden.
                if (!bone || bone.localScale.x < 0.001f) off[b] = true;
                else
                {
                    int piece = g.PieceOfDrawn(bone);
                    off[b] = piece >= 0 && piece != body;
                }
            }
            var drop = new bool[bw.Length];
            bool any = false;
            for (int v = 0; v < bw.Length; v++)
            {
                var w = bw[v];
                // Uses the same 0.02 weight threshold as Off in SeverSkin.
                bool d = (w.weight0 > 0.02f && w.boneIndex0 < off.Length && off[w.boneIndex0])
                    || (w.weight1 > 0.02f && w.boneIndex1 < off.Length && off[w.boneIndex1])
                    || (w.weight2 > 0.02f && w.boneIndex2 < off.Length && off[w.boneIndex2])
                    || (w.weight3 > 0.02f && w.boneIndex3 < off.Length && off[w.boneIndex3]);
                if (also != null && v < also.Length && also[v]) d = true;
                drop[v] = d;
                any |= d;
            }
            if (!any) return;
            // Works on a copy, so the mesh the renderer held is left as it was.
            var trimmed = UnityEngine.Object.Instantiate(mesh);
            // The suffix is added only once, however many trims follow.
            trimmed.name = mesh.name.EndsWith(" (trimmed)") ? mesh.name : mesh.name + " (trimmed)";
            for (int s = 0; s < trimmed.subMeshCount; s++)
            {
                var src = trimmed.GetTriangles(s);
                var keep = new List<int>(src.Length);
                for (int t = 0; t + 2 < src.Length; t += 3)
                {
                    if (drop[src[t]] || drop[src[t + 1]] || drop[src[t + 2]]) continue;
                    keep.Add(src[t]); keep.Add(src[t + 1]); keep.Add(src[t + 2]);
                }
                // Passing false skips recalculating the bounds, so the trimmed mesh keeps the
                // source's bounds. Unused vertices stay in it.
                trimmed.SetTriangles(keep, s, false);
            }
            smr.sharedMesh = trimmed;
            // Only a copy made by an earlier trim is destroyed; the first mesh the renderer held
            // is left alone.
            if (mesh.name.EndsWith(" (trimmed)")) UnityEngine.Object.Destroy(mesh);
        }
    }
}
