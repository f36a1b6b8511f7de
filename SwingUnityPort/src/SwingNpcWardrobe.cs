/*
 * Assigns outfit looks to street characters: each look's textures are painted by
 * SwingCharacterSkin.PaintNpc on a thread-pool task, then turned into textures and materials on
 * the main thread by Update, a few milliseconds per frame. Callers use the static Wear, WearNow
 * and Ahead, which reach one lazily found or created component instance. Wear queues the mesh in a
 * waiting list that Update dresses once its look is ready, while WearNow paints and uploads on the
 * spot. The _painting flag lets only one background paint run at a time, and Update starts the
 * next one for the first waiting look. Dressing swaps each character part's materials to the set's
 * cloth, gives surfaces the set lacks a shared tinted skin material, and rebuilds head or back
 * gear from shared meshes and cached materials.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Dresses the road's pedestrians, crooks and police in painted cloth — one texture
    /// set per look, painted off the main thread the first time that look shows up
    /// (see SwingCharacterSkin.PaintNpc).
    /// </summary>
    public sealed class SwingNpcWardrobe : MonoBehaviour
    {
        /// <summary>
        /// Set ids of the two police looks; a set id is an index into Sets, or SpecialFirst onward
        /// for Specials.
        /// </summary>
        public const int Cop = 0, Swat = 1;
        /// <summary>
        /// Index ranges in Sets: crooks occupy 2..7, men pedestrians 8..28 (8 + 21), and women run
        /// from 29 to the table's end, which PedestrianVariant and Womens read from Sets.Length.
        /// </summary>
        const int CrookFirst = 2, CrookCount = 6,
                  PedFirst = 8, PedMenCount = 21, PedWomenFirst = 29,
                  Skirt = 2, Tails = 8;

        /// <summary>
        /// Ids from here on are not table indices; V subtracts this to index Specials, so the two
        /// id ranges stay apart while Sets has fewer than 1000 rows.
        /// </summary>
        const int SpecialFirst = 1000;
        public const int ConciergeVariant = SpecialFirst,
            CrewVariant = SpecialFirst + 1,
            DeliveryVariant = SpecialFirst + 2,
            SoldierVariant = SpecialFirst + 3, GuardVariant = SpecialFirst + 4,
            DetectiveVariant = SpecialFirst + 5, SuitVariant = SpecialFirst + 6;

        /// <summary>
        /// Every gear position, size and rounded-box extent below is given in source units and
        /// divided by this, e.g. a bill 1.9 wide becomes 1.9 / 6.76 ≈ 0.281 local units.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// Cached by Instance(); ClothOf reads it directly, so it finds no bare material until an
        /// instance exists.
        /// </summary>
        static SwingNpcWardrobe _inst;
        Dictionary<int, Set> _sets;          // outfit id -> texture set (guarded on read by Ready)
        /// <summary>
        /// Meshes asked for a look that is not ready yet; Request keeps at most one entry per mesh,
        /// and Update dresses and removes entries when their set finishes, or drops them once their
        /// mesh or root is gone.
        /// </summary>
        List<Waiting> _waiting;
        /// <summary>
        /// One block reused by every Dress call; it is cleared and refilled each time, so its
        /// contents only matter between those two steps.
        /// </summary>
        MaterialPropertyBlock _mpb;
        /// <summary>
        /// Shared bare-skin material, built on first need by Bare and coloured per renderer through
        /// the _SkinColor value in a property block.
        /// </summary>
        Material _bare;
        /// <summary>
        /// Found by Ready; if the shader can't be found, Ready returns false and every dressing
        /// path does nothing.
        /// </summary>
        Shader _shader;
        /// <summary>
        /// Whether the cloth materials use GPU instancing; flipped live, Update re-applies it.
        /// </summary>
        public static bool Instanced = true;
        /// <summary>
        /// Set when Kick starts a task and cleared by Update once that task's data or failure is
        /// seen; it gates Kick, Ahead and Update's next start.
        /// </summary>
        bool _painting;                     // one background paint at a time

        /// <summary>
        /// Sampling recipe for one look: the look id, its primary colour (0xRRGGBB) and extra flags.
        /// </summary>
        public struct Variant
        {
            /// <summary>
            /// extras is passed to PaintNpc as it is; its bit 1 also makes GearFor give a pack.
            /// </summary>
            public int look; public uint primary; public int extras;
            public Variant(int look, uint primary, int extras = 0) { this.look = look; this.primary = primary; this.extras = extras; }
        }

        /// <summary>
        /// Per-look state shared by the main thread and one paint task: the task writes only
        /// painted or failed, and the main thread reads them in Update.
        /// </summary>
        sealed class Set
        {
            public int id;
            /// <summary>
            /// True once a paint has started, or was done inline by WearNow; Update resets it after
            /// a failure so the look can be tried again.
            /// </summary>
            public bool requested;
            /// <summary>
            /// True only after every painted surface has become a material.
            /// </summary>
            public bool ready;
            /// <summary>
            /// Index of the next painted surface to upload; it persists across frames so Update's
            /// time-boxed loop resumes where it stopped.
            /// </summary>
            public int uploaded;
            /// <summary>
            /// Pixel data for each surface, written by the task and set back to null once every
            /// surface is uploaded, freeing it.
            /// </summary>
            public List<SwingCharacterSkin.NpcSurface> painted;
            public Exception failed;
            /// <summary>
            /// Cloth material per surface key, matched against SwingCharacterPart.KeyAt when
            /// dressing.
            /// </summary>
            public readonly Dictionary<string, Material> mats = new Dictionary<string, Material>(40);
        }

        /// <summary>
        /// One pending Wear call, kept until its set is ready.
        /// </summary>
        struct Waiting
        {
            public SwingEnemyMesh mesh;
            public int set;
            public Color skin;
            public Gear gear;
        }

        /// <summary>
        /// The row index is the set id; the trailing comments mark the group edges used by
        /// CrookFirst, PedFirst and PedWomenFirst, so inserting a row shifts every later id and
        /// those ranges.
        /// </summary>
        static readonly Variant[] Sets = {
        new Variant(1, 0x182A42u),                     // 0  COP
        new Variant(36, 0x151C27u),                    // 1  SWAT
        new Variant(24, 0x5E2A2Eu),                    // 2  crook
        new Variant(27, 0x24303Fu),                    // 3  crook
        new Variant(26, 0x141417u),                    // 4  crook
        new Variant(29, 0x33343Au),                    // 5  crook
        new Variant(24, 0x3C2A46u),                    // 6  crook
        new Variant(34, 0x2F6D5Au),                    // 7  crook
        new Variant(34, 0x2B4970u, 1), new Variant(34, 0xB44536u), new Variant(34, 0xEAEFF7u),  // 8..10 peds
        new Variant(24, 0x8C9096u, 1), new Variant(24, 0x3D7C47u), new Variant(25, 0x4F7099u), new Variant(26, 0x151518u),
        new Variant(27, 0x4C5A3Bu), // 15
        new Variant(28, 0x2D3137u), // 16
        new Variant(28, 0x202737u), // 17
        new Variant(35, 0xBFD2E6u), new Variant(29, 0x9D2F52u), new Variant(30, 0x18191Cu), new Variant(31, 0xA8232Au),
        new Variant(38, 0xB8946Au, 8),      // 22
        new Variant(8, 0xFF6A13u),          // 23
        new Variant(37, 0xE2C24Au),         // 24
        new Variant(9, 0xC22A2Eu),          // 25
        new Variant(18, 0x958862u),         // 26
        new Variant(38, 0x2B2E33u, 24),     // 27
        new Variant(38, 0x6B5A3Eu, 24),     // 28
        new Variant(39, 0x7A2E45u, 2),      // 29 women from here
        new Variant(39, 0x2F4A6Du, 6),      // 30
        new Variant(42, 0xE6E2D2u, 2),      // 31
        new Variant(40, 0xE9EEF3u, 6),      // 32
        new Variant(40, 0xD8C0CCu, 34),     // 33
        new Variant(41, 0x2B2E33u),         // 34
        new Variant(41, 0x6A3F5Bu),         // 35
        new Variant(24, 0xC08A9Eu),         // 36
        new Variant(34, 0xE2C24Au, 1),      // 37
        new Variant(30, 0x3A2A3Eu),         // 38
        new Variant(38, 0x9E6B5Au, 25),     // 39
        new Variant(35, 0xF0E8E2u),         // 40
        new Variant(39, 0x1F1F24u, 6),      // 41
        new Variant(42, 0x2F5D50u, 2),      // 42
        new Variant(38, 0xB8946Au, 24),     // 43
        new Variant(40, 0x9CB4CCu, 34),     // 44
        new Variant(42, 0x9E3B4Cu, 2),      // 45
        };

        /// <summary>
        /// Looks beyond the main table, addressed from SpecialFirst on.
        /// </summary>
        static readonly Variant[] Specials = {
            new Variant(45, 0xF4F4F0u),        // Concierge
            new Variant(46, 0x141519u),        // Crew
            new Variant(44, 0x21528Fu),        // Delivery
            new Variant(33, 0x4C533Eu),        // Soldier
            new Variant(33, 0x22324Au),        // Guard
            new Variant(38, 0x5E4E3Cu, 8),     // Detective
            new Variant(28, 0x2D3137u),        // Suit
        };

        /// <summary>
        /// Gear laid over a character's head or back.
        /// </summary>
        public enum Gear { None, Cap, Helmet, Pack, Eyes, Hood, Katanuki }

        /// <summary>Sets flagged with extras bit 1 carry a pack.</summary>
        public static Gear GearFor(int variant)
        {
            // Only Sets rows can yield a pack; Specials and out-of-range ids give None. For
            // example set 8 (extras 1) and set 39 (extras 25) give Pack, while set 33 (extras 34)
            // gives None.
            return variant >= 0 && variant < Sets.Length && (Sets[variant].extras & 1) != 0
                ? Gear.Pack : Gear.None;
        }

        /// <summary>
        /// Clamps the index into the six crook rows, so teeIdx 9 maps to set 7 and -3 maps to set
        /// 2.
        /// </summary>
        public static int CrookVariant(int teeIdx) { return CrookFirst + Mathf.Clamp(teeIdx, 0, CrookCount - 1); }

        /// <summary>
        /// Accepts 0..Sets.Length-1 and SpecialFirst..SpecialFirst+Specials.Length-1, which is
        /// 0..45 and 1000..1006 with the tables as they stand.
        /// </summary>
        static bool Valid(int set) { return set >= 0 && set < Sets.Length || set >= SpecialFirst && set < SpecialFirst + Specials.Length; }

        /// <summary>A set's recipe, without exposing the table.</summary>
        public static bool LookOf(int set, out int look, out uint primary, out int extras)
        {
            // Outputs are zeroed first so a false return still leaves defined values.
            look = 0; primary = 0; extras = 0;
            if (!Valid(set)) return false;
            Variant v = V(set); look = v.look; primary = v.primary; extras = v.extras;
            return true;
        }

        /// <summary>Whether this set is in the women's range.</summary>
        public static bool Womens(int set)
        {
            // Specials fall outside this range, so none of them counts as a women's set.
            return set >= SwingNpcWardrobe.PedWomenFirst && set < Sets.Length;
        }

        /// <summary>Whether this set is a crook's.</summary>
        public static bool IsCrook(int set)
        {
            // With the constants as they stand this is sets 2 through 7; specials are never
            // crooks.
            return set >= 2 && set < SwingNpcWardrobe.CrookFirst + SwingNpcWardrobe.CrookCount;
        }

        /// <summary>
        /// The caller must pass a Valid id; anything under SpecialFirst indexes Sets directly with
        /// no bounds check here.
        /// </summary>
        static Variant V(int set) { return set < SpecialFirst ? Sets[set] : Specials[set - SpecialFirst]; }

        /// <summary>
        /// Hashes an id to a stable pedestrian row: the same id always gets the same look, with
        /// women landing in 29..45 (17 rows) and men in 8..28 (21 rows).
        /// </summary>
        public static int PedestrianVariant(int id, bool woman = false)
        {
            int first = woman ? PedWomenFirst : PedFirst, count = woman ? Sets.Length - PedWomenFirst : PedMenCount;
            // The long multiply and truncation keep the low 32 bits for any int, negatives
            // included; the xor and the shift-multiply-shift steps then spread the bits so
            // consecutive ids don't pick consecutive rows.
            uint h = unchecked((uint)((long)id * 2654435761L)) ^ 2654435769u;
            h ^= h >> 15; h *= 0x2545F491u; h ^= h >> 13;
            return first + (int)(h % (uint)count);
        }

        // ── Instancing ───────────────────────────────────────────────────────────────

        void Instance(Material m) { if (m != null) m.enableInstancing = Instanced; }
        /// <summary>
        /// The flag value last applied to materials; Update compares it with Instanced each frame,
        /// so a change is applied once.
        /// </summary>
        bool _instancedNow = true;

        /// <summary>
        /// New materials pick up the flag through Instance(Material), so this only revisits the
        /// ones already built: every set's cloth and the bare skin. Gear materials from Solid are
        /// not touched.
        /// </summary>
        void ApplyInstanced()
        {
            _instancedNow = Instanced;
            if (_sets != null)
                foreach (var s in _sets.Values)
                {
                    if (s.mats == null) continue;
                    foreach (var m in s.mats.Values) Instance(m);
                }
            Instance(_bare);
        }

        /// <summary>
        /// Lazily creates the containers and finds the shader; every entry point calls it first, so
        /// the fields are never used unset and nothing runs while the shader is absent.
        /// </summary>
        bool Ready()
        {
            if (_sets == null) _sets = new Dictionary<int, Set>(32);
            if (_waiting == null) _waiting = new List<Waiting>(64);
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            if (!_shader) _shader = Shader.Find("Swing/ClothingNpc");
            return _shader;
        }

        /// <summary>
        /// Returns the cached component, else one found in the scene (inactive objects included),
        /// else a new one on a hidden GameObject marked DontSave so it is not written into a saved
        /// scene.
        /// </summary>
        static SwingNpcWardrobe Instance()
        {
            if (_inst) return _inst;
            _inst = FindAnyObjectByType<SwingNpcWardrobe>(FindObjectsInactive.Include);
            if (_inst) return _inst;
            var go = new GameObject("SwingNpcWardrobe") { hideFlags = HideFlags.DontSave };
            _inst = go.AddComponent<SwingNpcWardrobe>();
            return _inst;
        }

        /// <summary>Ask for a look; it lands when the texture set is ready (or now if it already is).</summary>
        public static void Wear(SwingEnemyMesh mesh, int set, Color skin, Gear gear)
        {
            // Meshes without a root, and ids outside both tables, are ignored silently.
            if (mesh == null || mesh.root == null) return;
            if (!Valid(set)) return;
            Instance().Request(mesh, set, skin, gear);
        }

        /// <summary>
        /// Whether this look's wardrobe is ready NOW — warming on a background thread
        /// otherwise.
        /// </summary>
        public static bool Ahead(int set, SwingEnemyMesh any)
        {
            // Invalid ids and a missing shader report true, so a caller waiting on this does not
            // wait forever.
            if (!Valid(set)) return true;
            var self = Instance();
            if (!self.Ready()) return true;
            // Creating the entry here lets Update and later calls share the same state for this
            // id.
            if (!self._sets.TryGetValue(set, out var s)) self._sets[set] = s = new Set { id = set };
            if (s.ready) return true;
            // Starts a paint only when none is running and the sample mesh's rig frames can be
            // read; otherwise it just reports not ready, and a later call tries again.
            if (!s.requested && !self._painting && any != null && any.Rig != null && SwingCharacterSkin.ReadFrames(any.Rig))
                self.Kick(s);   // paint it AHEAD of when it's asked for, not when it's first seen
            return false;
        }

        /// <summary>
        /// Synchronous counterpart of Wear: when the set isn't ready, it paints on the calling
        /// thread if needed, uploads every remaining surface with no time limit, then dresses the
        /// mesh and its garments in the same frame.
        /// </summary>
        public static void WearNow(SwingEnemyMesh mesh, int set, Color skin, Gear gear)
        {
            if (mesh == null || mesh.root == null) return;
            if (!Valid(set)) return;
            var self = Instance();
            if (!self.Ready()) return;
            if (!self._sets.TryGetValue(set, out var s)) self._sets[set] = s = new Set { id = set };
            if (!s.ready)
            {
                // If a background paint has already delivered data, that data is reused and
                // uploading continues from s.uploaded instead of painting again.
                if (s.painted == null)
                {
                    // Without readable rig frames nothing is painted and the mesh is left as it
                    // was.
                    if (mesh.Rig == null || !SwingCharacterSkin.ReadFrames(mesh.Rig)) return;
                    var v0 = V(set);
                    try { s.painted = SwingCharacterSkin.PaintNpc(v0.look, SwingOutfits.RGB.Hex(v0.primary), v0.extras); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); return; }
                    // Marks the set as started so Kick and Update won't queue another paint for
                    // it.
                    s.requested = true;
                }
                while (s.uploaded < s.painted.Count) self.UploadOne(s, s.painted[s.uploaded++]);
                // Finished the WHOLE set this frame, outside the timed loop:
                s.painted = null;
                s.ready = true;
                // Clears the global flag so Update may start the next waiting look.
                self._painting = false;
            }
            self.Dress(mesh, s, skin, gear);
            SwingGarments.Dress(mesh, set);
        }

        /// <summary>
        /// Main-thread side of Wear: a set that is already ready dresses at once; otherwise the
        /// mesh waits in _waiting.
        /// </summary>
        void Request(SwingEnemyMesh mesh, int id, Color skin, Gear gear)
        {
            if (!Ready()) return;
            if (!_sets.TryGetValue(id, out var s)) _sets[id] = s = new Set { id = id };
            // One pedestrian can only be in one look — drop any stale entry for this mesh.
            for (int i = _waiting.Count - 1; i >= 0; i--)
                if (_waiting[i].mesh == mesh || _waiting[i].mesh == null || _waiting[i].mesh.root == null) _waiting.RemoveAt(i);
            // The stale-entry sweep runs before this, so even an immediate dress clears an older
            // pending look for the mesh that would otherwise overwrite it later.
            if (s.ready) { Dress(mesh, s, skin, gear); return; }
            _waiting.Add(new Waiting { mesh = mesh, set = id, skin = skin, gear = gear });
            // Kick refuses while another paint runs, so the entry then waits until Update picks it
            // up after that paint ends.
            if (!s.requested && mesh.Rig != null && SwingCharacterSkin.ReadFrames(mesh.Rig)) Kick(s);
        }

        /// <summary>
        /// Starts the thread-pool paint for one set; apart from the set itself only values are
        /// captured, and the task writes nothing but capture.painted or capture.failed.
        /// </summary>
        void Kick(Set set)
        {
            // Blocks a second paint for this set and two paints at once.
            if (set.requested || _painting) return;
            set.requested = true;
            _painting = true;
            var v = V(set.id);
            var col = SwingOutfits.RGB.Hex(v.primary);   // value type — off-thread safe
            int look = v.look;
            var capture = set;
            // The task is never awaited; Update polls the set's fields each frame instead.
            Task.Run(() =>
            {
                try { capture.painted = SwingCharacterSkin.PaintNpc(look, col, v.extras); }
                catch (Exception e) { capture.failed = e; }     // surface it on the main thread; never vanish on the pool
            });
        }

        // ── Main-thread tick: pull a finished set off when its turn comes ────────────

        void Update()
        {
            if (!Ready()) return;
            if (_instancedNow != Instanced) ApplyInstanced();

            // Picks the first set whose paint has produced data that isn't uploaded yet; at most
            // one set is uploaded per frame.
            Set pull = null;
            foreach (var s in _sets.Values)
            {
                if (s.failed != null)
                {
                    UnityEngine.Debug.LogException(s.failed);
                    // Resetting requested lets Update or Ahead start the same look again later.
                    s.failed = null; s.painted = null; s.requested = false; _painting = false;   // a broken set can't wedge the queue
                    continue;
                }
                // Clearing _painting here, before the upload finishes, lets the next paint start
                // on the pool while this set still uploads over later frames.
                if (s.painted != null && !s.ready) { pull = s; _painting = false; break; }
            }

            if (pull != null)
            {
                var sw = Stopwatch.StartNew();
                // Uploads as many surfaces as fit a 4 ms budget, checked before each one: if each
                // takes 1.5 ms, uploads start at 0, 1.5 and 3 ms, so three go per frame and ten
                // surfaces take four frames.
                while (pull.uploaded < pull.painted.Count && sw.Elapsed.TotalMilliseconds < 4)
                    UploadOne(pull, pull.painted[pull.uploaded++]);
                if (pull.uploaded >= pull.painted.Count)
                {
                    pull.painted = null;    // done — free the pixel data
                    pull.ready = true;
                    // Walks backward so RemoveAt skips no entries; entries for other sets stay,
                    // and destroyed meshes are dropped on the way.
                    for (int i = _waiting.Count - 1; i >= 0; i--)
                    {
                        var w = _waiting[i];
                        if (w.mesh == null || w.mesh.root == null) { _waiting.RemoveAt(i); continue; }
                        if (w.set != pull.id) continue;
                        Dress(w.mesh, pull, w.skin, w.gear);
                        _waiting.RemoveAt(i);
                    }
                }
            }

            // Then the next waiting look can start.
            if (_painting) return;
            // Starts at most one paint, for the first waiting look that is neither ready nor
            // started and whose mesh's rig frames can be read.
            for (int i = 0; i < _waiting.Count; i++)
            {
                var w = _waiting[i];
                if (w.mesh == null || w.mesh.root == null) continue;
                if (!_sets.TryGetValue(w.set, out var s)) _sets[w.set] = s = new Set { id = w.set };
                if (!s.ready && !s.requested && w.mesh.Rig != null && SwingCharacterSkin.ReadFrames(w.mesh.Rig))
                {
                    Kick(s);
                    break;
                }
            }
        }

        // ── Main-thread: cook and upload one finished set ────────────────────────────

        static void FinishTexture(Texture2D texture, bool compress)
        {
            // Builds mipmaps; when not compressing it also marks the texture non-readable, which
            // drops its CPU-side copy.
            texture.Apply(true, !compress);
            // Compression needs the pixels still readable, so the release waits for the second
            // Apply, which uploads the compressed data without rebuilding mipmaps.
            if (compress) { texture.Compress(false); texture.Apply(false, true); }
        }

        void UploadOne(Set set, SwingCharacterSkin.NpcSurface s)
        {
            // DXT5 support decides compression for both the colour and the relief texture.
            bool compress = SystemInfo.SupportsTextureFormat(TextureFormat.DXT5);
            // Colour texture with mipmaps, created with linear=false; the relief below is created
            // with linear=true.
            var tex = new Texture2D(s.size, s.size, TextureFormat.RGBA32, true, false)
            {
                name = "Npc " + s.key, wrapModeU = s.wraps ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
                wrapModeV = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4,
            };
            // SetPixels32 takes size × size entries, so the painted arrays must match s.size and
            // s.detailSize.
            tex.SetPixels32(s.colour);
            FinishTexture(tex, compress);

            // Shirts, sleeves and trousers carry real relief, not a flat drawing.
            var detail = new Texture2D(s.detailSize, s.detailSize, TextureFormat.RGBA32, true, true)
            {
                name = "Npc relief " + s.key, wrapModeU = tex.wrapModeU, wrapModeV = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            detail.SetPixels32(s.detail);
            FinishTexture(detail, compress);

            // One material per surface; a later surface with the same key replaces the earlier
            // entry in set.mats.
            var mat = new Material(_shader) { name = "NpcCloth " + set.id + " " + s.key };
            mat.mainTexture = tex;
            mat.SetTexture("_DetailTex", detail);
            mat.SetColor("_EmissionColor", new Color(.1f, .1f, .1f));
            Instance(mat);
            set.mats[s.key] = mat;
            // The mean is recorded against the material so ClothOf can report a renderer's garment
            // colour.
            _tint[mat] = Mean(s.colour);
        }

        /// <summary>
        /// Each cloth material's average colour — its texture's own mean, recorded at
        /// upload so callers can read the garment's colour off a renderer.
        /// </summary>
        static readonly Dictionary<Material, Color> _tint = new Dictionary<Material, Color>();
        /// <summary>
        /// Returns gray and false for a null renderer, a renderer without a material, or a material
        /// not made here; a match on the bare material returns that renderer's own skin tone.
        /// </summary>
        public static bool ClothOf(Renderer r, out Color colour)
        {
            colour = Color.gray;
            var m = r != null ? r.sharedMaterial : null;
            if (m == null) return false;
            if (_tint.TryGetValue(m, out colour)) return true;
            // Bare skin shares one material recoloured by property block, so its colour
            // is read back from the renderer's block.
            var self = _inst;
            if (self != null && self._bare != null && m == self._bare)
            {
                if (_probe == null) _probe = new MaterialPropertyBlock();
                r.GetPropertyBlock(_probe);
                colour = _probe.GetColor("_SkinColor");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Averages only opaque pixels, over a sparse sample.
        /// </summary>
        static Color Mean(Color32[] px)
        {
            if (px == null || px.Length == 0) return Color.gray;
            long r = 0, g = 0, b = 0, n = 0;
            // Caps the sample near 4096 pixels: a 512×512 texture (262144 pixels) gives step 64
            // and 4096 samples, while anything up to 8191 pixels uses step 1.
            int step = Mathf.Max(1, px.Length / 4096);      // sparse sampling
            for (int i = 0; i < px.Length; i += step)
            {
                var c = px[i];
                if (c.a < 128) continue;                    // skip transparent padding
                r += c.r; g += c.g; b += c.b; n++;
            }
            // If every sampled pixel has alpha under 128, the result falls back to gray, as for an
            // empty array.
            return n == 0 ? Color.gray : new Color(r / (255f * n), g / (255f * n), b / (255f * n));
        }
        /// <summary>
        /// Scratch block for ClothOf, created once and reused.
        /// </summary>
        static MaterialPropertyBlock _probe;

        // ── Bare skin: one shared material, tinted per renderer ──────────────────────

        Material Bare()
        {
            // Built once and reused; Unity's implicit bool check also rebuilds it if the material
            // was destroyed.
            if (_bare) return _bare;
            if (!Ready()) return null;
            // A plain white 4×4 base and a flat, neutral relief.
            var v = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "Npc bare" };
            var px = new Color32[16]; for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            // Apply(false, true) skips mipmaps and frees the CPU copy, since these pixels never
            // change.
            v.SetPixels32(px); v.Apply(false, true);
            var detail = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "Npc bare relief" };
            var neutral = new Color32[16];
            for (int i = 0; i < neutral.Length; i++) neutral[i] = new Color32(107, 128, 0, 128);
            detail.SetPixels32(neutral); detail.Apply(false, true);

            // The white base lets the per-renderer _SkinColor give the skin its tone.
            _bare = new Material(_shader) { name = "NpcSkin" };
            Instance(_bare);
            _bare.mainTexture = v;
            _bare.SetTexture("_DetailTex", detail);
            _bare.SetColor("_EmissionColor", new Color(.1f, .1f, .1f));
            return _bare;
        }

        // ── Dress the body: each surface in its own cloth, bare ones in skin ─────────

        void Dress(SwingEnemyMesh mesh, Set set, Color skin, Gear gear)
        {
            // A null mesh, root or set just returns with nothing changed.
            if (mesh == null || mesh.root == null || set == null || set.mats == null) return;
            if (!Ready()) return;
            var bare = Bare();
            if (!bare) return;
            // Inactive children are included, so hidden parts are dressed too.
            var renderers = mesh.root.GetComponentsInChildren<Renderer>(true);
            var plan = new List<(Renderer r, Material[] ms)>(renderers.Length);     // decide every material BEFORE touching anything, so a
            foreach (var r in renderers)                                           // missing one leaves the body as it was
            {
                if (!r) continue;
                // Only renderers carrying SwingCharacterPart are changed.
                var part = r.GetComponent<SwingCharacterPart>();
                if (!part) continue;                        // accessories keep their own look
                int n = part.SurfaceCount;
                var ms = new Material[n];
                for (int i = 0; i < n; i++)
                {
                    // A surface key with no cloth in this set falls back to bare skin.
                    if (!set.mats.TryGetValue(part.KeyAt(i), out var mat)) mat = bare;
                    if (!mat) return;                       // one surface's cloth is missing — never half a body
                    ms[i] = mat;
                }
                plan.Add((r, ms));
            }
            // The same block goes on every dressed part: bare-skin surfaces take their tone from
            // _SkinColor, and it replaces any block the renderer had.
            _mpb.Clear();
            _mpb.SetColor("_SkinColor", skin);      // the bare skin's tone
            foreach (var (r, ms) in plan)
            {
                r.sharedMaterials = ms;
                r.SetPropertyBlock(_mpb);
            }
            BuildGear(mesh, gear);
            mesh.RenderersChanged();    // these renderers changed — refresh the mesh's renderer list
            // Logged once per run, on the first dress.
            if (!_said) { _said = true; UnityEngine.Debug.Log("[SWING] wardrobe · the street is being dressed in painted cloth (" + Sets.Length + " outfits)."); }
        }
        static bool _said;

        // ── Gear: a cap on the cop's head bone, a helmet with its rails on the swat's, a pack on the body ─

        static Material _capCloth, _capDark, _capBadge, _helmet;
        static Material _packBody, _packTrim, _packMetal;
        /// <summary>
        /// Creates a Standard material the first time its slot is empty and caches it in that
        /// static slot; later calls return the cached one and ignore their colour and finish
        /// arguments.
        /// </summary>
        static Material Solid(ref Material slot, string name, Color c, float smooth, float metal)
        {
            if (slot) return slot;
            slot = new Material(Shader.Find("Standard")) { name = name, color = c };
            slot.SetFloat("_Glossiness", smooth); slot.SetFloat("_Metallic", metal);
            return slot;
        }

        /// <summary>
        /// Rebuilds the gear child from scratch each time a mesh is dressed.
        /// </summary>
        void BuildGear(SwingEnemyMesh mesh, Gear gear)
        {
            var old = mesh.root.Find("NpcGear");            // EndlessRoad pools and re-dresses
            // Destroy takes effect at the end of the frame, so the old child briefly exists beside
            // the new one of the same name.
            if (old) UnityEngine.Object.Destroy(old.gameObject);
            // A pack goes on the body bone and any other gear on the head bone; with Gear.None or
            // no bone, the mesh is left with no gear at all.
            var bone = gear == Gear.Pack ? mesh.BodyBone : mesh.HeadBone;
            if (gear == Gear.None || bone == null) return;

            var root = new GameObject("NpcGear").transform;
            // Parented to the mesh root with the root's layer, so it lives and is destroyed with
            // the character.
            root.SetParent(mesh.root, false);
            root.gameObject.layer = mesh.root.gameObject.layer;
            // A FOLLOWER, not a child: at full skeleton detail the crook's body is
            // pose-baked verts (SwingMeshSkinner.BindPoseBaked), so a cap parented to his
            // head bone would sit fixed while the head moves under it.
            root.gameObject.AddComponent<SwingCharacterAccessoryFollower>().target = bone;
            // Placed at the bone's current pose on creation; the follower's target is that same
            // bone.
            root.position = bone.position;
            root.rotation = bone.rotation;
            if (gear == Gear.Cap)
            {
                var cloth = Solid(ref _capCloth, "CopCap", new Color32(0x14, 0x1E, 0x33, 0xFF), .25f, 0.02f);
                var dark = Solid(ref _capDark, "CopCapBand", new Color32(0x0A, 0x0C, 0x10, 0xFF), .35f, 0.04f);
                var badge = Solid(ref _capBadge, "CopCapBadge", new Color32(0xC3, 0x9A, 0x45, 0xFF), .62f, 0.80f);
                // A crown on a darker band, a bill jutting forward from the band, and a badge on the front.
                Cyl(root, "Crown", 1.12f, 0.52f, new Vector3(0, 0.92f, 0), cloth);
                Cyl(root, "Band", 1.17f, 0.2f, new Vector3(0, 0.68f, 0), dark);
                Box(root, "Bill", new Vector3(1.9f, 0.1f, 0.9f), new Vector3(0, 0.62f, 0.85f), new Vector3(-7f, 0, 0), dark);
                Box(root, "Badge", new Vector3(0.3f, 0.34f, 0.08f), new Vector3(0, 0.78f, 1.02f), default, badge);
            }
            else if (gear == Gear.Pack) BuildPack(root);
            else
            {
                // Built once and shared by every swat that spawns.
                var black = Solid(ref _helmet, "SwatHelmet", new Color32(0x0D, 0x10, 0x14, 0xFF), .45f, 0.30f);
                // Every gear other than None, Cap and Pack reaches this branch and gets the
                // helmet, Eyes, Hood and Katanuki included. The shell's diameter is 1.24 × 2 /
                // 6.76 ≈ 0.367, squashed to about 0.323 tall and 0.389 deep.
                Ball(root, "Shell", 1.24f, new Vector3(0, 0.22f, 0), new Vector3(1f, 0.88f, 1.06f), black);
                Box(root, "Brim", new Vector3(2.1f, 0.24f, 0.7f), new Vector3(0, 0.1f, 0.9f), default, black);
                Box(root, "Mount", new Vector3(0.48f, 0.42f, 0.44f), new Vector3(0, 0.72f, 0.86f), default, black);
                // The side rails mirror each other at x = ±1.02 source units.
                Box(root, "RailL", new Vector3(0.12f, 0.5f, 1.2f), new Vector3(-1.02f, 0.18f, 0), default, black);
                Box(root, "RailR", new Vector3(0.12f, 0.5f, 1.2f), new Vector3(1.02f, 0.18f, 0), default, black);
            }
        }

        // One set of pack meshes shared by every pack.
        static Mesh _packMesh, _pocketMesh, _lidMesh, _tabMesh;

        /// <summary>
        /// Builds the pack pieces under root; it is internal, so other classes in the assembly can
        /// call it with their own root.
        /// </summary>
        internal static void BuildPack(Transform root)
        {
            var body = Solid(ref _packBody, "NpcPack", new Color32(0x2A, 0x2E, 0x35, 0xFF), .3f, 0.04f);
            var trim = Solid(ref _packTrim, "NpcPackTrim", new Color32(0x15, 0x17, 0x1B, 0xFF), .36f, 0.06f);
            var metal = Solid(ref _packMetal, "NpcPackMetal", new Color32(0x9A, 0x9E, 0xA4, 0xFF), .6f, 0.8f);
            // The four meshes are built together the first time and shared by every later pack;
            // checking only _packMesh is enough because they are always set together.
            if (_packMesh == null)
            {
                // RoundedBox takes half extents, so this body spans 2.44 by 3.3 by 1.04 source
                // units before dividing by U.
                _packMesh = RoundedBox(new Vector3(1.22f, 1.65f, 0.52f) / U, 0.4f / U);
                _pocketMesh = RoundedBox(new Vector3(0.86f, 0.82f, 0.2f) / U, 0.18f / U);
                _lidMesh = RoundedBox(new Vector3(1.24f, 0.3f, 0.56f) / U, 0.22f / U);
                _tabMesh = RoundedBox(new Vector3(0.3f, 0.12f, 0.22f) / U, 0.07f / U);
            }
            Part(_packMesh, "Pack", new Vector3(0, -0.75f, -1.55f), body);
            Part(_lidMesh, "PackLid", new Vector3(0, 0.72f, -1.5f), trim, new Vector3(-7f, 0, 0));
            Part(_pocketMesh, "PackPocket", new Vector3(0, -1.15f, -2.12f), body, new Vector3(4f, 0, 0));
            Part(_tabMesh, "PackHandle", new Vector3(0, 1.02f, -1.18f), trim, new Vector3(-20f, 0, 0));
            // side takes -1 and then 1, mirroring each strap tab and buckle across x.
            for (int side = -1; side <= 1; side += 2)
            {
                Part(_tabMesh, "PackStrapTab", new Vector3(side * 1.18f, -0.5f, -1.55f), trim, new Vector3(0, 0, 90f));
                var buckle = Piece(root, "PackBuckle", SwingPrimitives.Cube, metal);
                buckle.localPosition = new Vector3(side * 0.55f, -1.72f, -2.12f) / U;
                buckle.localScale = new Vector3(0.22f, 0.16f, 0.1f) / U;
            }

            // Local helper that places a shared mesh under root at a source-unit position; unlike
            // Box it leaves the scale at one, because the mesh is already built to size.
            Transform Part(Mesh m, string name, Vector3 posSrc, Material mat, Vector3 euler = default)
            {
                var t = Piece(root, name, m, mat);
                t.localPosition = posSrc / U;
                t.localEulerAngles = euler;
                return t;
            }
        }

        /// <summary>
        /// Builds a rounded box as a latitude-longitude sphere whose vertices are pushed out along
        /// each direction onto the box surface; half is the half extent and radius the corner
        /// rounding.
        /// </summary>
        static Mesh RoundedBox(Vector3 half, float radius, int lat = 12, int lon = 20)
        {
            // Caps the radius at 95% of the smallest half extent so the inner box keeps a positive
            // size; for the tab, the smallest half extent 0.12/U gives a cap of 0.114/U, above the
            // 0.07/U asked, so it passes unchanged.
            radius = Mathf.Min(radius, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.95f);
            var inner = half - Vector3.one * radius;
            var vs = new Vector3[(lat + 1) * (lon + 1)]; var ns = new Vector3[vs.Length]; var uv = new Vector2[vs.Length];
            for (int a = 0; a <= lat; a++)
            {
                // la runs from 0 to π between the poles and lo from 0 to 2π around; the b = lon
                // column repeats b = 0 so the UV seam has its own vertices.
                float la = Mathf.PI * a / lat;
                for (int b = 0; b <= lon; b++)
                {
                    float lo = 2f * Mathf.PI * b / lon;
                    var d = new Vector3(Mathf.Sin(la) * Mathf.Sin(lo), Mathf.Cos(la), Mathf.Sin(la) * Mathf.Cos(lo));
                    // Find the rounded-box support point along this normal by bisection.
                    float lo0 = 0, hi = half.magnitude + radius;
                    // The bracket starts at 0 (inside) and half.magnitude + radius (surely
                    // outside); 22 halvings shrink it by 2^22, about four million times.
                    for (int iter = 0; iter < 22; iter++)
                    {
                        float mid = (lo0 + hi) * .5f; var pt = d * mid;
                        // q is the offset from the nearest point of the inner box, so |q| - radius
                        // is the signed distance to the rounded surface; a positive value means
                        // outside.
                        var q = new Vector3(pt.x - Mathf.Clamp(pt.x, -inner.x, inner.x), pt.y - Mathf.Clamp(pt.y, -inner.y, inner.y), pt.z - Mathf.Clamp(pt.z, -inner.z, inner.z));
                        if (q.magnitude - radius > 0) hi = mid; else lo0 = mid;
                    }
                    var v = d * ((lo0 + hi) * .5f);
                    var g = new Vector3(v.x - Mathf.Clamp(v.x, -inner.x, inner.x), v.y - Mathf.Clamp(v.y, -inner.y, inner.y), v.z - Mathf.Clamp(v.z, -inner.z, inner.z));
                    // The normal points away from the nearest inner-box point, which gives face
                    // normals on flat sides and rounded ones at edges and corners; it falls back
                    // to the direction when the point lies inside the inner box.
                    int i = a * (lon + 1) + b; vs[i] = v; ns[i] = g.sqrMagnitude > 1e-9f ? g.normalized : d; uv[i] = new Vector2((float)b / lon, 1 - (float)a / lat);
                }
            }
            // Two triangles per grid cell: with the defaults, 12 × 20 cells give 480 triangles and
            // 1440 indices.
            var ix = new List<int>(lat * lon * 6);
            for (int a = 0; a < lat; a++)
                for (int b = 0; b < lon; b++)
                {
                    int i0 = a * (lon + 1) + b, i1 = i0 + lon + 1;
                    ix.Add(i0); ix.Add(i1); ix.Add(i0 + 1); ix.Add(i0 + 1); ix.Add(i1); ix.Add(i1 + 1);
                }
            var mesh = new Mesh { name = "RoundedBox", vertices = vs, normals = ns, uv = uv };
            // Normals come from the loop above, so only bounds are recalculated.
            mesh.SetTriangles(ix, 0); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Each gear piece is assigned its mesh and material through sharedMesh and sharedMaterial,
        /// so pieces share them without per-piece instances.
        /// </summary>
        static Transform Piece(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            // Copies the parent's layer so pieces render and cull like the character.
            go.layer = parent.gameObject.layer;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        /// <summary>
        /// A unit-cube piece placed and sized in source units divided by U, e.g. the bill's 1.9,
        /// 0.1, 0.9 becomes about 0.281, 0.015, 0.133.
        /// </summary>
        static void Box(Transform parent, string name, Vector3 sizeSrc, Vector3 posSrc, Vector3 euler, Material mat)
        {
            var t = Piece(parent, name, SwingPrimitives.Cube, mat);
            t.localPosition = posSrc / U;
            t.localEulerAngles = euler;
            // A unit cube is 1 tall — source sizes scale by the same U as positions.
            t.localScale = sizeSrc / U;
        }

        /// <summary>
        /// Scales the cylinder mesh to radius × 2 across and height × 0.5 tall, then divides by U;
        /// the crown's 1.12 and 0.52 give about 0.331 across and 0.038 tall.
        /// </summary>
        static void Cyl(Transform parent, string name, float radiusSrc, float heightSrc, Vector3 posSrc, Material mat)
        {
            var t = Piece(parent, name, SwingPrimitives.Cylinder, mat);
            t.localPosition = posSrc / U;
            t.localScale = new Vector3(radiusSrc * 2f, heightSrc * .5f, radiusSrc * 2f) / U;
        }
        /// <summary>
        /// Scales the sphere mesh to a diameter of radius × 2 / U, then stretches each axis by
        /// squash.
        /// </summary>
        static void Ball(Transform parent, string name, float radiusSrc, Vector3 posSrc, Vector3 squash, Material mat)
        {
            var t = Piece(parent, name, SwingPrimitives.Sphere, mat);
            t.localPosition = posSrc / U;
            t.localScale = Vector3.Scale(Vector3.one * (radiusSrc * 2f / U), squash);
        }
    }
}
