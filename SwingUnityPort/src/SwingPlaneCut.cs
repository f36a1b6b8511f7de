/*
 * Cuts a model's mesh renderers along a world plane into two new half objects: A on the side the
 * normal points to, B behind it. Cut walks the renderers and sends each one down a path. Renderers
 * the plane misses, and meshes that can't be split, go whole to one half; crossing anatomy pieces
 * are queued on Later; the rest go through Split or SplitKerf, which clip triangles and append cut
 * segments to shared outline lists. Each renderer's outline range is then capped, first by
 * SwingAnatomySection.Cap and otherwise by the fan-building Cap here. The halves then get either
 * anatomy bodies or a box collider and rigidbody sharing the mass. Static scratch lists and flags
 * are filled per mesh by Split and Streams and read by Side.Keep and New.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Splits a model into two objects along a plane. Every triangle that crosses it
    /// is cut into pieces that follow the plane exactly, and the hole it leaves behind
    /// is filled with a face of its own.
    public static class SwingPlaneCut
    {
        /// <summary>
        /// Property IDs are resolved once. Face writes _Glow when the cut-face shader runs and
        /// _Color otherwise, and SkinOf reads _Color.
        /// </summary>
        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Presets for SplitMost; the larger one lets far bigger meshes be split instead of carried
        /// whole.
        /// </summary>
        public const int DefaultSplitMost = 60000;
        public const int BoatSplitMost = 1000000;

        /// Meshes with more vertices than this are carried over whole instead of split.
        public static int SplitMost = DefaultSplitMost;

        /// Scratch buffers shared by every split, so a cut doesn't allocate per mesh.
        private static readonly List<Vector3> _v = new List<Vector3>(4096);
        private static readonly List<Vector3> _n = new List<Vector3>(4096);
        private static readonly List<Vector2> _uv = new List<Vector2>(4096);
        private static readonly List<Color> _c = new List<Color>(4096);
        private static readonly List<Vector2> _uv1 = new List<Vector2>(4096);
        private static readonly List<Vector4> _tan = new List<Vector4>(4096);
        /// <summary>
        /// Set by Streams for the current mesh: true only when that stream has exactly one entry
        /// per vertex, so Side.Keep and New can index it by source vertex.
        /// </summary>
        private static bool _hasC, _hasUv1, _hasTan;

        /// Names of the windscreens the current cut split; their halves are crazed afterwards.
        private static readonly List<string> _screens = new List<string>(2);

        /// <summary>
        /// Reused by Glass to gather window components without allocating, and cleared after each
        /// pass.
        /// </summary>
        private static readonly List<SwingCarGlass> _panes = new List<SwingCarGlass>(16);

        /// Renderers moved whole under a half, with the parents they came from, so a
        /// cut that comes to nothing can put them back.
        private static readonly List<Transform> _moved = new List<Transform>(128);
        private static readonly List<Transform> _movedFrom = new List<Transform>(128);
        /// <summary>
        /// Crossing anatomy pieces, parked under half A during Cut and handed to Later for deferred
        /// splitting.
        /// </summary>
        private static readonly List<MeshRenderer> _later = new List<MeshRenderer>(64);

        /// The cut-face material when its shader is supported, a fading glow otherwise.
        /// The shader is looked up once.
        private static Material _faceMat, _glowMat;
        private static Shader _faceShader;
        /// <summary>
        /// _faceLooked makes the Resources lookup happen at most once even when it finds nothing.
        /// _faceOn records which material the last cut chose, and Face and Cap read it to pick glow
        /// or colour.
        /// </summary>
        private static bool _faceLooked, _faceOn;
        /// <summary>
        /// Built lazily by Crazed and shared by every crazed windscreen.
        /// </summary>
        private static Material _crazedMat;

        /// The two halves tell us about their cut through a property block rather
        /// than their material, so every car's shard still shares the body's one.
        private static MaterialPropertyBlock _mpb, _faceMpb;

        /// Timings and counts of the last cut.
        public static float LastMs, LastExposeMs, LastSplitMs, LastCapMs, LastCopyMs;
        /// <summary>
        /// LastSplit counts renderers sent through Split, LastMoved those reparented whole,
        /// LastCopied those carried by Whole, LastSkipped disabled, inactive or excluded ones,
        /// LastLater the anatomy pieces deferred.
        /// </summary>
        public static int LastSplit, LastLater, LastMoved, LastCopied, LastSkipped;
        /// <summary>
        /// Names of the renderers split by the last cut, space separated; appending stops once the
        /// text reaches 900 characters.
        /// </summary>
        public static readonly StringBuilder LastNames = new StringBuilder(1024);

        /// Spare width left between the halves of an anatomy cut.
        public static float Kerf = 0.025f;

        /// Set on a renderer that must never be split.
        public sealed class SkipCut : MonoBehaviour { }

        /// <summary>
        /// Kind of inside a cut face shows, written into the cap mesh's second UV channel. Refine
        /// turns Auto, or any unlisted value, into Section.
        /// </summary>
        public enum Inside
        {
            Auto = -1,
            Solid = 0,
            Tube = 1,
            Section = 2,
            Cabinet = 3,
            Machine = 4,
        }

        /// <summary>
        /// Cuts every renderer under root, with the inside chosen per loop and the default wall
        /// depth.
        /// </summary>
        public static bool Cut(Transform root, Vector3 point, Vector3 normal, Vector3 velocity, float massKg,
                               out GameObject a, out GameObject b)
        {
            return Cut(root, point, normal, velocity, massKg, Inside.Auto, -1f, out a, out b);
        }

        /// <summary>
        /// Same, with an explicit inside kind and wall depth; a negative wall makes Cap fall back
        /// to WallOf.
        /// </summary>
        public static bool Cut(Transform root, Vector3 point, Vector3 normal, Vector3 velocity, float massKg,
                               Inside inside, float wall, out GameObject a, out GameObject b)
        {
            return Cut(root, (IList<MeshRenderer>)null, point, normal, velocity, massKg, inside, wall, out a, out b);
        }

        /// <summary>
        /// Returns true with both halves only when renderers ended up on both sides and there is
        /// something to cap, a deferred piece or a laser-carved renderer. Otherwise every
        /// reparented renderer is put back, both halves are destroyed, and a and b stay null. When
        /// only is given, it replaces the search under root.
        /// </summary>
        public static bool Cut(Transform root, IList<MeshRenderer> only, Vector3 point, Vector3 normal, Vector3 velocity,
                               float massKg, Inside inside, float wall, out GameObject a, out GameObject b)
        {
            a = null; b = null;
            // A near-zero normal can't define a plane, so nothing is cut.
            if (root == null || normal.sqrMagnitude < 1e-8f) return false;
            normal.Normalize();
            // When SwingAnatomySlice.Again reports true for this plane, the cut is refused before
            // any half exists.
            if (SwingAnatomySlice.Again(root, point, normal)) return false;
            // Every deferred split still pending from earlier cuts is completed synchronously
            // before this cut touches anything.
            Later.Flush();
            // t0 times the whole cut; the expose, split, cap and copy times below are all taken
            // from Stopwatch ticks through Ms.
            var t0 = Stopwatch.GetTimestamp();
            SwingAnatomy.Expose(root);
            LastExposeMs = Ms(t0);
            // anatomy switches the cut to a different path: a kerf gap, window shattering,
            // deferred pieces, and SwingAnatomySlice bodies instead of box colliders.
            bool anatomy = SwingAnatomySlice.Handles(root);
            // When root is itself a slice piece, its uncrossed renderers are reparented rather
            // than copied.
            bool slicePiece = root.GetComponent<SwingAnatomySlice.SlicePiece>() != null;
            // Section bookkeeping in SwingAnatomySection is reset before any renderer is visited.
            SwingAnatomySection.Crossed.Clear();
            SwingAnatomySection.CrossedAt.Clear();
            // The plane's normal points to half A: both a true GetSide and a non-negative distance
            // mean A.
            var plane = new Plane(normal, point);
            var ga = new GameObject(root.name + " (cut A)");
            var gb = new GameObject(root.name + " (cut B)");
            // Both halves start at root's pose, so one world-to-local matrix serves both of them.
            ga.transform.SetPositionAndRotation(root.position, root.rotation);
            gb.transform.SetPositionAndRotation(root.position, root.rotation);
            // A root on layer 6 does not pass that layer on; its halves go to layer 0.
            ga.layer = gb.layer = root.gameObject.layer == 6 ? 0 : root.gameObject.layer;
            // Every new vertex is stored in this frame, which A and B share at creation.
            var toHalf = ga.transform.worldToLocalMatrix;
            // anyA and anyB record whether anything landed in each half. carved records that a
            // laser-carved renderer was met, which lets the cut stand without cap segments.
            bool anyA = false, anyB = false, carved = false;
            // caps holds cut segments as consecutive point pairs in half space. capStart[s] is
            // where split renderer s's segments begin, so each renderer gets its own outline
            // range.
            var caps = new List<Vector3>(256);
            var capStart = new List<int>(16);
            // looks[s] holds split renderer s's colour and axes, used by Cap to orient the face's
            // UVs.
            var looks = new List<Look>(16);
            // One normal per cap point, interpolated from the mesh, for SwingAnatomySection.Cap.
            var capsN = new List<Vector3>(256);
            // Only anatomy cuts leave a gap. With kerf zero SplitKerf is never used and both
            // halves share one outline.
            float kerf = anatomy ? Kerf : 0f;
            // With a kerf, B's outline is kept apart, since the two halves are clipped at
            // different offsets from the plane.
            var capsB = kerf > 0f ? new List<Vector3>(256) : null;
            var capsNB = kerf > 0f ? new List<Vector3>(256) : null;
            var capStartB = new List<int>(16);
            var split = new List<MeshRenderer>(16);
            // _mpb is reused for every GetPropertyBlock read. own below aliases it, so it only
            // holds the current renderer's overrides until the next read.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // Per-cut state is reset here, so a failed cut can only roll back what this cut moved.
            _moved.Clear(); _movedFrom.Clear(); _later.Clear();
            LastSkipped = LastMoved = LastCopied = 0;
            LastCopyMs = 0f;
            LastNames.Length = 0;
            _screens.Clear();
            // Only anatomy cuts shatter crossed windows, and they do it before any mesh is split.
            if (anatomy) Glass(root, plane, normal);

            // Without only, the search takes every MeshRenderer under root that is active in the
            // hierarchy.
            IList<MeshRenderer> renderers = only ?? root.GetComponentsInChildren<MeshRenderer>();
            for (int ri = 0; ri < renderers.Count; ri++)
            {
                var mr = renderers[ri];
                // Destroyed entries are passed over silently; disabled or inactive ones count as
                // skipped.
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy)
                {
                    if (mr != null) LastSkipped++;
                    continue;
                }
                // SkipCut, static batching and an anatomy model's ContactShadow keep a renderer
                // out of both halves; it stays where it is.
                if (mr.GetComponent<SkipCut>() != null || mr.isPartOfStaticBatch || (anatomy && mr.name == "ContactShadow"))
                {
                    LastSkipped++;
                    continue;
                }
                var mf = mr.GetComponent<MeshFilter>();
                // Renderers without a mesh are ignored and not counted.
                if (mf == null || mf.sharedMesh == null) continue;
                var mesh = mf.sharedMesh;
                // carved only ever turns on during a cut.
                if (!carved && mr.GetComponent<SwingLaserCarve.Carved>() != null) carved = true;
                // mw takes the mesh to world space for the plane test; mh takes it straight into
                // the halves' frame, where new vertices are stored.
                var mw = mr.transform.localToWorldMatrix;
                var mh = toHalf * mw;
                mr.GetPropertyBlock(_mpb);
                var own = _mpb.isEmpty ? null : _mpb;
                // Only world bounds are tested, so a renderer whose box touches the plane counts
                // as crossing even if no triangle does. Its split then puts everything on one
                // side.
                bool crosses = Crosses(plane, mr.bounds);
                // Unreadable meshes and meshes over SplitMost can't be split. They, and every
                // uncrossed renderer, go whole to the half holding their bounds centre.
                if (!mesh.isReadable || mesh.vertexCount > SplitMost || !crosses)
                {
                    // true on the normal's side, which is half A.
                    bool front = plane.GetSide(mr.bounds.center);
                    // Anatomy pieces, section faces and anything under a slice piece keep their
                    // own object. It is reparented with its world pose kept and recorded in
                    // _moved, so a failed cut can restore it.
                    if (!crosses && (slicePiece || mr.GetComponent<SwingAnatomy.Piece>() != null
                                     || mr.GetComponent<SwingAnatomySection.SectionFace>() != null))
                    {
                        _moved.Add(mr.transform);
                        _movedFrom.Add(mr.transform.parent);
                        mr.transform.SetParent(front ? ga.transform : gb.transform, true);
                        LastMoved++;
                        if (front) anyA = true; else anyB = true;
                        continue;
                    }
                    var tc = Stopwatch.GetTimestamp();
                    // An uncrossed readable mesh outside anatomy gets its own copy. Crossing but
                    // unsplittable meshes, and anatomy meshes, stay shared with the source.
                    var copy = mesh;
                    if (!crosses && mesh.isReadable && !anatomy)
                    {
                        copy = Object.Instantiate(mesh);
                        copy.name = mesh.name;
                    }
                    // Whole builds the object under the chosen half and may bake a further copy
                    // when a transform can't reproduce mh.
                    var whole = Whole(copy, mr.sharedMaterials, mh, front ? ga.transform : gb.transform, mr.name, own);
                    // The copy is destroyed with the object that shows it. A shared anatomy mesh
                    // is passed to SwingFidelityCar.Lend instead.
                    if (copy != mesh) whole.AddComponent<OwnMesh>().mesh = copy;
                    else if (anatomy) SwingFidelityCar.Lend(whole.transform);
                    LastCopied++;
                    LastCopyMs += Ms(tc);
                    // Section data and a cooling Face, with its original born time, travel with
                    // the copy.
                    SwingAnatomySection.Carry(mr, whole);
                    var face = mr.GetComponent<Face>();
                    if (face != null && whole != null) whole.AddComponent<Face>().born = face.born;
                    if (front) anyA = true; else anyB = true;
                }
                else if (anatomy && mesh.isReadable && mr.GetComponent<SwingAnatomy.Piece>() != null)
                {
                    // A crossing anatomy piece is not split now. It is parked under half A
                    // whatever its side, noted against the plane and queued; both halves count as
                    // used, since Later fills them.
                    _moved.Add(mr.transform);
                    _movedFrom.Add(mr.transform.parent);
                    mr.transform.SetParent(ga.transform, true);
                    SwingAnatomySection.Note(mr, plane);
                    _later.Add(mr);
                    anyA = anyB = true;
                }
                else
                {
                    // Each split renderer's range opens at the current end of the outline lists.
                    // The closing index is appended after the loop, so capStart ends with one
                    // entry more than split.
                    capStart.Add(caps.Count);
                    split.Add(mr);
                    if (capsB != null) capStartB.Add(capsB.Count);
                    // The length check comes before appending, so the text can run a little past
                    // 900.
                    if (LastNames.Length < 900) LastNames.Append(mr.name).Append(' ');
                    // Windscreens are remembered by name; Crazed finds their halves by that name
                    // after capping.
                    if (anatomy && Screen(mr)) _screens.Add(mr.name);
                    // Cap aligns the face's texture axis with whichever of these three axes lies
                    // flattest in the cut plane.
                    looks.Add(new Look
                    {
                        skin = SkinOf(mr, own),
                        ax = toHalf.MultiplyVector(mr.transform.right).normalized,
                        ay = toHalf.MultiplyVector(mr.transform.up).normalized,
                        az = toHalf.MultiplyVector(mr.transform.forward).normalized
                    });
                    var face = mr.GetComponent<Face>();
                    // A faceBorn of -1 means the source had no Face, so its pieces get none.
                    Split(mesh, mw, mh, plane, mr.sharedMaterials, ga.transform, gb.transform, mr.name, caps,
                          ref anyA, ref anyB, own, face != null ? face.born : -1f, capsN, mr, kerf, capsB, capsNB);
                }
            }

            // && binds tighter than ||. The cut fails when either half is empty, or when it
            // produced fewer than three segments and nothing was deferred or carved. For example,
            // a plane grazing one triangle corner yields a single segment, two points, and the cut
            // is undone.
            if (!anyA || !anyB || caps.Count < 6 && _later.Count == 0 && !carved)
            {
                // Reparented renderers go back to their old parents in world space. Ones destroyed
                // meanwhile are skipped, and pieces Split emitted go with the destroyed halves.
                for (int i = 0; i < _moved.Count; i++)
                    if (_moved[i] != null) _moved[i].SetParent(_movedFrom[i], true);
                _moved.Clear(); _movedFrom.Clear(); _later.Clear();
                Object.Destroy(ga);
                Object.Destroy(gb);
                return false;
            }
            // Closing index for the last split renderer's range.
            capStart.Add(caps.Count);
            if (capsB != null) capStartB.Add(capsB.Count);
            // Split time is everything since t0 minus the expose step, so whole copies are
            // included.
            LastSplitMs = Ms(t0) - LastExposeMs;
            LastSplit = split.Count;

            var tCap = Stopwatch.GetTimestamp();
            // The face material is chosen once per cut, and _faceOn is refreshed before any Cap or
            // Face reads it.
            var mat = FaceMaterial(out bool faceOn);
            _faceOn = faceOn;
            // The cut normal in the halves' frame. A's face looks along -local and B's along
            // local, each facing away from its own half.
            var local = ga.transform.InverseTransformDirection(normal);
            // A world point 0.8 along root's up from its position, passed to section caps and
            // Later as the inside reference.
            var inner = root.position + root.up * 0.8f;
            // s walks pairs of consecutive capStart entries, one pair per split renderer.
            for (int s = 0; s + 1 < capStart.Count; s++)
            {
                if (capsB != null)
                {
                    // With a kerf each half has its own outline, so each is sealed on its own:
                    // SwingAnatomySection.Cap first, the fan Cap here when it returns false.
                    bool sealedA = s < split.Count && SwingAnatomySection.Cap(split[s], caps, capsN, capStart[s], capStart[s + 1], normal, ga.transform, gb.transform, inner, true, 1);
                    bool sealedB = s < split.Count && SwingAnatomySection.Cap(split[s], capsB, capsNB, capStartB[s], capStartB[s + 1], normal, ga.transform, gb.transform, inner, false, 2);
                    if (!sealedA) Cap(caps, capStart[s], capStart[s + 1], -local, ga.transform, mat, looks[s], inside, wall);
                    if (!sealedB) Cap(capsB, capStartB[s], capStartB[s + 1], local, gb.transform, mat, looks[s], inside, wall);
                }
                else if (s >= split.Count || !SwingAnatomySection.Cap(split[s], caps, capsN, capStart[s], capStart[s + 1], normal, ga.transform, gb.transform, inner, true, 0))
                {
                    // Without a kerf one outline serves both halves. When the section cap
                    // declines, the same fan is built twice with opposite facings.
                    Cap(caps, capStart[s], capStart[s + 1], -local, ga.transform, mat, looks[s], inside, wall);
                    Cap(caps, capStart[s], capStart[s + 1], local, gb.transform, mat, looks[s], inside, wall);
                }
            }

            // Anatomy halves get their bodies from SwingAnatomySlice.Bodies; the box colliders
            // below are for every other model.
            if (anatomy)
            {
                // Cap time and total time are recorded only on this path.
                LastCapMs = Ms(tCap);
                SwingAnatomySlice.Bodies(root, ga, gb, point, normal, velocity, massKg, kerf);
                if (_screens.Count > 0)
                {
                    Crazed(ga.transform, plane, root);
                    Crazed(gb.transform, plane, root);
                }
                // Parked pieces are queued with the plane taken into A's frame, where Later.Next
                // rebuilds it from A's pose at run time.
                Later.Add(_later, ga, gb, normal, point, inner, kerf);
                LastLater = _later.Count;
                // Effects use the first point of each A-side segment, converted from half space to
                // world space.
                var fx = new List<Vector3>(caps.Count);
                for (int i = 0; i < caps.Count; i += 2) fx.Add(ga.transform.TransformPoint(caps[i]));
                SwingAnatomySlice.Fx(fx, normal);
                ga.AddComponent<CutGlow>();
                gb.AddComponent<CutGlow>();
                a = ga; b = gb;
                LastMs = Ms(t0);
                return true;
            }

            // On top of the shared velocity, the halves are pushed 0.7 apart along the normal: A
            // forward and B back.
            float volA = Body(ga, massKg, velocity + normal * 0.7f);
            float volB = Body(gb, massKg, velocity - normal * 0.7f);
            // Mass is shared by box volume, with a 0.0001 floor on the sum and 0.5 per half. For
            // example, massKg 100 with volumes 0.3 and 0.1 gives 75 and 25. A half without meshes
            // has no rigidbody and is left alone.
            float volAll = Mathf.Max(0.0001f, volA + volB);
            var rbA = ga.GetComponent<Rigidbody>();
            var rbB = gb.GetComponent<Rigidbody>();
            if (rbA != null) rbA.mass = Mathf.Max(0.5f, massKg * volA / volAll);
            if (rbB != null) rbB.mass = Mathf.Max(0.5f, massKg * volB / volAll);
            var colA = ga.GetComponent<Collider>();
            var colB = gb.GetComponent<Collider>();
            // The two boxes start overlapping at the cut, so collisions between them are turned
            // off.
            if (colA != null && colB != null) Physics.IgnoreCollision(colA, colB);
            ga.AddComponent<CutGlow>();
            gb.AddComponent<CutGlow>();
            a = ga; b = gb;
            return true;
        }

        /// <summary>
        /// Returns the shared cut-face material when the SwingCutFace shader loaded and is
        /// supported, and otherwise a shared material from SwingLairKit.Fade; face reports which
        /// one.
        /// </summary>
        private static Material FaceMaterial(out bool face)
        {
            if (!_faceLooked)
            {
                _faceLooked = true;
                _faceShader = Resources.Load<Shader>("SwingCutFace");
            }
            // Support is rechecked on every call, though the load happens once.
            face = _faceShader != null && _faceShader.isSupported;
            if (face)
            {
                if (_faceMat == null) _faceMat = new Material(_faceShader) { name = "Cut face" };
                return _faceMat;
            }
            if (_glowMat == null) _glowMat = SwingLairKit.Fade("Cut glow", null, 3000);
            return _glowMat;
        }

        /// <summary>
        /// The renderer's colour: its property block's _Color first, then its first material's, and
        /// otherwise mid-grey.
        /// </summary>
        private static Color SkinOf(MeshRenderer mr, MaterialPropertyBlock own)
        {
            if (own != null && own.HasColor(ColorId)) return own.GetColor(ColorId);
            var m = mr.sharedMaterial;
            if (m != null && m.HasProperty(ColorId)) return m.GetColor(ColorId);
            return new Color(0.5f, 0.5f, 0.5f, 1f);
        }

        /// Splits anatomy pieces a frame or more after their cut, within a per-frame
        /// budget, so one cut doesn't stall a frame.
        public sealed class Later : MonoBehaviour
        {
            /// <summary>
            /// Plane, normal and inside point are kept relative to A, and Next turns them back into
            /// world space from A's pose when it runs.
            /// </summary>
            private struct Job
            {
                public MeshRenderer mr;
                public GameObject a, b;
                public Vector3 n, p, inside; // in a's frame
                public float kerf;
            }
            /// <summary>
            /// First in, first out: Next always takes index 0.
            /// </summary>
            private static readonly List<Job> _jobs = new List<Job>(128);
            /// <summary>
            /// The single runner object whose LateUpdate drains the queue.
            /// </summary>
            private static Later _it;

            /// Cut outlines and their normals for the A and B sides.
            private static readonly List<Vector3> _c = new List<Vector3>(512), _cn = new List<Vector3>(512),
                                                  _cb = new List<Vector3>(512), _cnb = new List<Vector3>(512);
            public static int Pending { get { return _jobs.Count; } }
            /// <summary>
            /// Time spent on jobs since the last Add, summed across frames by LateUpdate; Flush
            /// does not add to it.
            /// </summary>
            public static float SpentMs;
            /// Per-frame budget. Over it, the rest waits for the next frame.
            public static float BudgetMs = 2.5f;

            /// <summary>
            /// Converts the plane and inside point into A's frame once, then queues one job per
            /// part. The first Add creates the runner, which is kept across scene loads.
            /// </summary>
            public static void Add(List<MeshRenderer> parts, GameObject a, GameObject b,
                                   Vector3 normal, Vector3 point, Vector3 inside, float kerf = 0f)
            {
                // An empty list queues nothing and creates no runner.
                if (parts.Count == 0) return;
                var af = a.transform;
                var n = af.InverseTransformDirection(normal);
                var p = af.InverseTransformPoint(point);
                var ins = af.InverseTransformPoint(inside);
                foreach (var mr in parts)
                    _jobs.Add(new Job { mr = mr, a = a, b = b, n = n, p = p, inside = ins, kerf = kerf });
                SpentMs = 0f;
                if (_it == null)
                {
                    var go = new GameObject("~SwingPlaneCutLater");
                    DontDestroyOnLoad(go);
                    _it = go.AddComponent<Later>();
                }
            }

            /// Build the deferred pieces now, in full.
            public static void Flush()
            {
                while (_jobs.Count > 0) Next();
            }

            /// <summary>
            /// Runs at least one job a frame, then continues while the budget lasts. With BudgetMs
            /// 2.5 and 1 ms jobs, three run in a frame: the third starts at 2 ms, still under
            /// budget.
            /// </summary>
            private void LateUpdate()
            {
                if (_jobs.Count == 0) return;
                var t0 = Stopwatch.GetTimestamp();
                do { Next(); } while (_jobs.Count > 0 && Ms(t0) < BudgetMs);
                SpentMs += Ms(t0);
            }

            /// <summary>
            /// Pops the oldest job, rebuilds the plane in world space, splits the piece into A and
            /// B, and seals its outlines through SwingAnatomySection.Cap. It then removes or hides
            /// the source piece.
            /// </summary>
            private static void Next()
            {
                var j = _jobs[0];
                _jobs.RemoveAt(0);
                var mr = j.mr;
                if (mr == null) return;               // part of a car that was recycled
                if (j.a == null || j.b == null) return; // the halves were put away
                var mf = mr.GetComponent<MeshFilter>();
                // A piece that lost its mesh is dropped without splitting.
                if (mf == null || mf.sharedMesh == null) return;
                var af = j.a.transform; var bf = j.b.transform;
                var normal = af.TransformDirection(j.n);
                var plane = new Plane(normal, af.TransformPoint(j.p));
                var mw = mr.transform.localToWorldMatrix;
                // Vertices go into A's frame, as in Cut.
                var mh = af.worldToLocalMatrix * mw;
                // Shares the outer class's block with Cut.
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                mr.GetPropertyBlock(_mpb);
                var face = mr.GetComponent<Face>();
                _c.Clear(); _cn.Clear(); _cb.Clear(); _cnb.Clear();
                bool any = false, anyB = false;
                // _cb is never null here, so a positive kerf always routes to SplitKerf.
                Split(mf.sharedMesh, mw, mh, plane, mr.sharedMaterials, af, bf, mr.name, _c,
                      ref any, ref anyB, _mpb.isEmpty ? null : _mpb,
                      face != null ? face.born : -1f, _cn, mr, j.kerf, _cb, _cnb);
                // Fewer than six points is fewer than three segments, too few to close a loop, so
                // nothing is capped.
                if (j.kerf > 0f)
                {
                    if (_c.Count >= 6) SwingAnatomySection.Cap(mr, _c, _cn, 0, _c.Count, normal, af, bf, af.TransformPoint(j.inside), false, 1);
                    if (_cb.Count >= 6) SwingAnatomySection.Cap(mr, _cb, _cnb, 0, _cb.Count, normal, af, bf, af.TransformPoint(j.inside), false, 2);
                }
                else if (_c.Count >= 6)
                    SwingAnatomySection.Cap(mr, _c, _cn, 0, _c.Count, normal, af, bf, af.TransformPoint(j.inside), false, 0);
                if (mr.transform.childCount == 0) Destroy(mr.gameObject); // entirely one side
                else mr.enabled = false; // its children are the two halves
            }
        }

        /// An own mesh is a new Instantiate of one a prefab owns, and it is ours to
        /// take down with us.
        private sealed class OwnMesh : MonoBehaviour
        {
            /// <summary>
            /// Every mesh this code creates is attached to one of these, so it is destroyed with
            /// the object showing it.
            /// </summary>
            public Mesh mesh;
            private void OnDestroy() { if (mesh != null) Destroy(mesh); }
        }

        /// One triangle list per sub-mesh, all sharing one vertex list: a
        /// multi-material mesh keeps its materials.
        private sealed class Side
        {
            public readonly List<Vector3> v = new List<Vector3>(2048), n = new List<Vector3>(2048);
            public readonly List<Vector2> uv = new List<Vector2>(2048);
            public readonly List<Color> c = new List<Color>(0);
            public readonly List<Vector2> uv1 = new List<Vector2>(0);
            public readonly List<Vector4> tan = new List<Vector4>(0);
            public readonly List<List<int>> tris = new List<List<int>>(4);
            /// <summary>
            /// map[i] is source vertex i's index on this side, or -1 until Keep first adds it, so a
            /// vertex shared by triangles is added once.
            /// </summary>
            public int[] map;

            /// <summary>
            /// Adds source vertex i on first use with the given position, normal and UV. It copies
            /// colour, second UV and tangent from the scratch streams when present; later calls
            /// return the same index.
            /// </summary>
            public int Keep(int i, Vector3 v0, Vector3 n0, Vector2 uv0)
            {
                if (map[i] >= 0) return map[i];
                int k = v.Count;
                v.Add(v0); n.Add(n0); uv.Add(uv0); map[i] = k;
                if (_hasC) c.Add(_c[i]);
                if (_hasUv1) uv1.Add(_uv1[i]);
                if (_hasTan) tan.Add(_tan[i]);
                return k;
            }
            /// <summary>
            /// Always adds a fresh cut vertex, with the optional streams interpolated between
            /// source vertices a and b by f. Cut points are not deduplicated: neighbouring
            /// triangles that share a cut edge each add their own copy.
            /// </summary>
            public int New(Vector3 v0, Vector3 n0, Vector2 uv0, int a, int b, float f)
            {
                int k = v.Count;
                v.Add(v0); n.Add(n0); uv.Add(uv0);
                if (_hasC) c.Add(Color.Lerp(_c[a], _c[b], f));
                if (_hasUv1) uv1.Add(Vector2.Lerp(_uv1[a], _uv1[b], f));
                if (_hasTan) tan.Add(Vector4.Lerp(_tan[a], _tan[b], f));
                return k;
            }
        }

        /// Colors, second UVs and tangents survive the cut exactly like position and
        /// normal do.
        private static void Streams(Mesh mesh, int vc)
        {
            // A stream counts only with one entry per vertex. An empty or mismatched stream is
            // left out of the pieces rather than misaligned.
            _c.Clear(); _uv1.Clear(); _tan.Clear();
            mesh.GetColors(_c); _hasC = vc > 0 && _c.Count == vc;
            mesh.GetUVs(1, _uv1); _hasUv1 = vc > 0 && _uv1.Count == vc;
            mesh.GetTangents(_tan); _hasTan = vc > 0 && _tan.Count == vc;
        }

        /// One cut. anyA/anyB are passed in because a multi-piece model's pieces are
        /// successive calls describing one operation: each reports into the same two
        /// flags, or a model whose crossing happens to be its least substantial piece
        /// rolls back to whole under its neighbours.
        private static void Split(Mesh mesh, Matrix4x4 mw, Matrix4x4 mh, Plane plane, Material[] mats,
            Transform ha, Transform hb, string name, List<Vector3> caps,
            ref bool anyA, ref bool anyB, MaterialPropertyBlock own, float faceBorn,
            List<Vector3> capsN = null, Renderer src = null, float kerf = 0f, List<Vector3> capsB = null, List<Vector3> capsNB = null)
        {
            // A positive kerf with a B outline list goes to SplitKerf; otherwise the halves meet
            // exactly on the plane.
            if (kerf > 0f && capsB != null)
            {
                SplitKerf(mesh, mw, mh, plane, mats, ha, hb, name, caps, ref anyA, ref anyB, own, faceBorn, capsN, src, kerf, capsB, capsNB);
                return;
            }
            _v.Clear(); _n.Clear(); _uv.Clear();
            // The source streams go into the shared scratch lists, which Keep, New, Tri and Clip
            // index by source vertex.
            mesh.GetVertices(_v); mesh.GetNormals(_n); mesh.GetUVs(0, _uv);
            int vc = _v.Count;
            Streams(mesh, vc);
            // Missing normals become up and missing UVs zero.
            bool nrm = _n.Count == vc, uvs = _uv.Count == vc;

            // hv and hn are in half space. sv is the signed world distance to the plane, positive
            // on A's side.
            var hv = new Vector3[vc];
            var hn = new Vector3[vc];
            var sv = new float[vc];
            for (int i = 0; i < vc; i++)
            {
                hv[i] = mh.MultiplyPoint3x4(_v[i]);
                hn[i] = nrm ? mh.MultiplyVector(_n[i]).normalized : Vector3.up;
                sv[i] = plane.GetDistanceToPoint(mw.MultiplyPoint3x4(_v[i]));
            }

            var A = new Side(); var B = new Side();
            A.map = new int[vc]; B.map = new int[vc];
            for (int i = 0; i < vc; i++) { A.map[i] = -1; B.map[i] = -1; }
            // Every sub-mesh gets a triangle list on both sides, even when skipped, so sub-mesh s
            // still matches material s. Non-triangle topologies are dropped.
            int subs = mesh.subMeshCount;
            for (int s = 0; s < subs; s++)
            {
                var tA = new List<int>(); var tB = new List<int>();
                A.tris.Add(tA); B.tris.Add(tB);
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var t = mesh.GetTriangles(s);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int i0 = t[k], i1 = t[k + 1], i2 = t[k + 2];
                    // A vertex exactly on the plane counts as A's side.
                    bool f0 = sv[i0] >= 0f, f1 = sv[i1] >= 0f, f2 = sv[i2] >= 0f;
                    if (f0 && f1 && f2) { Tri(A, tA, i0, i1, i2, hv, hn, uvs); continue; }
                    if (!f0 && !f1 && !f2) { Tri(B, tB, i0, i1, i2, hv, hn, uvs); continue; }

                    // The vertex alone on its side becomes a, and the source winding is kept as a,
                    // b, c. With f0 true and f1 and f2 false, a is i0; with f1 alone, the order
                    // rotates to i1, i2, i0.
                    int a, b, c; bool aInFront;
                    if (f0 != f1 && f0 != f2) { a = i0; b = i1; c = i2; aInFront = f0; }
                    else if (f1 != f0 && f1 != f2) { a = i1; b = i2; c = i0; aInFront = f1; }
                    else { a = i2; b = i0; c = i1; aInFront = f2; }

                    // d1 and d2 are where the plane meets edges a-b and a-c, as fractions from a.
                    // For example, sv[a] 0.3 and sv[b] -0.1 give 0.3 / 0.4 = 0.75. The signs
                    // differ, so the denominators are never zero.
                    float da = sv[a], d1 = da / (da - sv[b]), d2 = da / (da - sv[c]);
                    var p1 = Vector3.Lerp(hv[a], hv[b], d1); var p2 = Vector3.Lerp(hv[a], hv[c], d2);
                    var n1 = Vector3.Lerp(hn[a], hn[b], d1).normalized; var n2 = Vector3.Lerp(hn[a], hn[c], d2).normalized;
                    var uA = uvs ? _uv[a] : Vector2.zero;
                    var uB = uvs ? _uv[b] : Vector2.zero;
                    var uC = uvs ? _uv[c] : Vector2.zero;
                    var u1 = Vector2.Lerp(uA, uB, d1); var u2 = Vector2.Lerp(uA, uC, d2);

                    // The lone vertex's side gets one triangle; the other side gets the remaining
                    // quad as two.
                    var kA = aInFront ? A : B; var kB = aInFront ? B : A;
                    var tkA = aInFront ? tA : tB; var tkB = aInFront ? tB : tA;
                    // Lone side: the corner a and both cut points, keeping the a-b-c orientation.
                    int ka = kA.Keep(a, hv[a], hn[a], uA);
                    int kA1 = kA.New(p1, n1, u1, a, b, d1);
                    int kA2 = kA.New(p2, n2, u2, a, c, d2);
                    tkA.Add(ka); tkA.Add(kA1); tkA.Add(kA2);
                    // Other side: the quad p1, b, c, p2, as triangles p1-b-c and p1-c-p2.
                    int kB1 = kB.New(p1, n1, u1, a, b, d1);
                    int kB2 = kB.New(p2, n2, u2, a, c, d2);
                    int kb = kB.Keep(b, hv[b], hn[b], uB);
                    int kc = kB.Keep(c, hv[c], hn[c], uC);
                    tkB.Add(kB1); tkB.Add(kb); tkB.Add(kc);
                    tkB.Add(kB1); tkB.Add(kc); tkB.Add(kB2);

                    // Each crossing triangle adds one segment p1-p2 in half space, with its
                    // normals in capsN, to the cap outline.
                    caps.Add(p1); caps.Add(p2);
                    if (capsN != null) { capsN.Add(n1); capsN.Add(n2); }
                }
            }

            // Each non-empty side becomes one object under its half, with section data carried
            // over from the source.
            if (A.v.Count > 0) { SwingAnatomySection.Carry(src, Emit(A, mats, ha, name, own, faceBorn)); anyA = true; }
            if (B.v.Count > 0) { SwingAnatomySection.Carry(src, Emit(B, mats, hb, name, own, faceBorn)); anyB = true; }
        }

        private static void SplitKerf(Mesh mesh, Matrix4x4 mw, Matrix4x4 mh, Plane plane, Material[] mats,
            Transform ha, Transform hb, string name, List<Vector3> caps,
            ref bool anyA, ref bool anyB, MaterialPropertyBlock own, float faceBorn,
            List<Vector3> capsN, Renderer src, float kerf, List<Vector3> capsB, List<Vector3> capsNB)
        {
            _v.Clear(); _n.Clear(); _uv.Clear();
            mesh.GetVertices(_v); mesh.GetNormals(_n); mesh.GetUVs(0, _uv);
            int vc = _v.Count;
            Streams(mesh, vc);
            bool nrm = _n.Count == vc, uvs = _uv.Count == vc;

            var hv = new Vector3[vc];
            var hn = new Vector3[vc];
            var sv = new float[vc];
            var sv2 = new float[vc];
            // Each half is clipped half a kerf short of the plane, leaving a gap of one kerf
            // between them.
            float half = kerf * 0.5f;
            for (int i = 0; i < vc; i++)
            {
                hv[i] = mh.MultiplyPoint3x4(_v[i]);
                hn[i] = nrm ? mh.MultiplyVector(_n[i]).normalized : Vector3.up;
                float d = plane.GetDistanceToPoint(mw.MultiplyPoint3x4(_v[i]));
                // sv keeps what lies beyond +kerf/2, and sv2 flips the sign to keep what lies
                // beyond -kerf/2. With kerf 0.025, a vertex 0.01 in front has sv -0.0025 and sv2
                // -0.0225, so it is in neither half.
                sv[i] = d - half;
                sv2[i] = -d - half;
            }

            var A = new Side(); var B = new Side();
            A.map = new int[vc]; B.map = new int[vc];
            for (int i = 0; i < vc; i++) { A.map[i] = -1; B.map[i] = -1; }
            int subs = mesh.subMeshCount;
            for (int s = 0; s < subs; s++)
            {
                var tA = new List<int>(); var tB = new List<int>();
                A.tris.Add(tA); B.tris.Add(tB);
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var t = mesh.GetTriangles(s);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    // Every triangle is clipped twice, once per half, and each pass writes its own
                    // outline list.
                    Clip(A, tA, t[k], t[k + 1], t[k + 2], sv, hv, hn, uvs, caps, capsN);
                    Clip(B, tB, t[k], t[k + 1], t[k + 2], sv2, hv, hn, uvs, capsB, capsNB);
                }
            }
            if (A.v.Count > 0) { SwingAnatomySection.Carry(src, Emit(A, mats, ha, name, own, faceBorn)); anyA = true; }
            if (B.v.Count > 0) { SwingAnatomySection.Carry(src, Emit(B, mats, hb, name, own, faceBorn)); anyB = true; }
        }

        /// Clip one triangle to the half-space where sv >= 0, emitting the kept part into S.
        private static void Clip(Side S, List<int> t, int i0, int i1, int i2, float[] sv,
            Vector3[] hv, Vector3[] hn, bool hasUV, List<Vector3> caps, List<Vector3> capsN)
        {
            // Picks the lone vertex as Split does, but only the kept side is emitted. A triangle
            // wholly outside adds nothing, not even an outline.
            bool f0 = sv[i0] >= 0f, f1 = sv[i1] >= 0f, f2 = sv[i2] >= 0f;
            if (f0 && f1 && f2) { Tri(S, t, i0, i1, i2, hv, hn, hasUV); return; }
            if (!f0 && !f1 && !f2) return;
            int a, b, c; bool aInFront;
            if (f0 != f1 && f0 != f2) { a = i0; b = i1; c = i2; aInFront = f0; }
            else if (f1 != f0 && f1 != f2) { a = i1; b = i2; c = i0; aInFront = f1; }
            else { a = i2; b = i0; c = i1; aInFront = f2; }
            float da = sv[a], d1 = da / (da - sv[b]), d2 = da / (da - sv[c]);
            var p1 = Vector3.Lerp(hv[a], hv[b], d1); var p2 = Vector3.Lerp(hv[a], hv[c], d2);
            var n1 = Vector3.Lerp(hn[a], hn[b], d1).normalized; var n2 = Vector3.Lerp(hn[a], hn[c], d2).normalized;
            var uA = hasUV ? _uv[a] : Vector2.zero;
            var u1 = Vector2.Lerp(uA, hasUV ? _uv[b] : Vector2.zero, d1);
            var u2 = Vector2.Lerp(uA, hasUV ? _uv[c] : Vector2.zero, d2);
            // Only the lone corner is kept: one triangle.
            if (aInFront)
            {
                int ka = S.Keep(a, hv[a], hn[a], uA);
                int x1 = S.New(p1, n1, u1, a, b, d1);
                int x2 = S.New(p2, n2, u2, a, c, d2);
                t.Add(ka); t.Add(x1); t.Add(x2);
            }
            else
            {
                // The lone corner is cut away and the quad p1, b, c, p2 remains, as two triangles.
                int x1 = S.New(p1, n1, u1, a, b, d1);
                int x2 = S.New(p2, n2, u2, a, c, d2);
                int kb = S.Keep(b, hv[b], hn[b], hasUV ? _uv[b] : Vector2.zero);
                int kc = S.Keep(c, hv[c], hn[c], hasUV ? _uv[c] : Vector2.zero);
                t.Add(x1); t.Add(kb); t.Add(kc);
                t.Add(x1); t.Add(kc); t.Add(x2);
            }
            // The segment is recorded only for triangles that really cross this half's offset
            // plane.
            caps.Add(p1); caps.Add(p2);
            if (capsN != null) { capsN.Add(n1); capsN.Add(n2); }
        }

        /// A triangle wholly to one side keeps its shape.
        private static void Tri(Side s, List<int> t, int i0, int i1, int i2, Vector3[] hv, Vector3[] hn, bool hasUV)
        {
            // Keep reuses vertices this side already holds, so shared corners stay shared.
            t.Add(s.Keep(i0, hv[i0], hn[i0], hasUV ? _uv[i0] : Vector2.zero));
            t.Add(s.Keep(i1, hv[i1], hn[i1], hasUV ? _uv[i1] : Vector2.zero));
            t.Add(s.Keep(i2, hv[i2], hn[i2], hasUV ? _uv[i2] : Vector2.zero));
        }

        /// A copied renderer's own transform can't always express mh exactly, e.g.
        /// under skew. Returns false when the half's mesh already is where it says it is.
        private static bool Skewed(Matrix4x4 mh, Matrix4x4 gotWorld, Transform half)
        {
            // got is what the copy's transform actually places in half space.
            var got = half.worldToLocalMatrix * gotWorld;
            // Compares the three basis columns with a tolerance scaled by each column's squared
            // length, floored at 1e-4. For a unit column, a difference over 0.001 counts as
            // skewed. The translation column is not compared.
            for (int i = 0; i < 3; i++)
            {
                var a = (Vector3)mh.GetColumn(i);
                var g = (Vector3)got.GetColumn(i);
                if ((a - g).sqrMagnitude > 1e-6f * Mathf.Max(1e-4f, a.sqrMagnitude))
                    return true;
            }
            return false;
        }

        /// A windscreen, told by its renderer's name.
        private static bool Screen(Renderer r)
        {
            // Matched case-insensitively on windshield or windscreen anywhere in the name.
            string n = r.name.ToLowerInvariant();
            return n.Contains("windshield") || n.Contains("windscreen");
        }

        /// Shatters every intact car window the plane crosses, windscreens and lamps aside.
        private static void Glass(Transform root, Plane plane, Vector3 normal)
        {
            // Collects only active windows and fills the shared _panes list.
            root.GetComponentsInChildren(false, _panes);
            for (int i = 0; i < _panes.Count; i++)
            {
                var g = _panes[i];
                if (g == null || !g.Intact || g.lamp) continue;
                var gr = g.GetComponent<Renderer>();
                // Windscreens are left out here, since they are split and crazed instead.
                if (gr == null || !Crosses(plane, gr.bounds) || Screen(gr)) continue;
                // Shatters at the point of the plane nearest the window's bounds centre.
                g.Shatter(plane.ClosestPointOnPlane(gr.bounds.center), normal, true);
            }
            _panes.Clear();
        }

        /// Gives the split windscreens under a half a translucent crazed material and
        /// dents their vertices near the cut towards the car's inside.
        private static void Crazed(Transform half, Plane plane, Transform root)
        {
            // The Standard shader is switched to alpha blending by setting its mode, blend
            // factors, depth writes, keyword and render queue directly.
            if (_crazedMat == null)
            {
                _crazedMat = new Material(Shader.Find("Standard")) { name = "Cut windscreen" };
                _crazedMat.color = new Color(0.82f, 0.87f, 0.9f, 0.78f);
                _crazedMat.SetFloat("_Mode", 2f);
                _crazedMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _crazedMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _crazedMat.SetInt("_ZWrite", 0);
                _crazedMat.EnableKeyword("_ALPHABLEND_ON");
                _crazedMat.renderQueue = 3000;
                _crazedMat.SetFloat("_Glossiness", 0.3f);
            }
            var toward = root.position + root.up * 0.9f;
            for (int i = 0; i < half.childCount; i++)
            {
                var child = half.GetChild(i);
                // Children are matched by name against this cut's windscreens, so any child with
                // such a name is crazed.
                if (!_screens.Contains(child.name)) continue;
                var mr = child.GetComponent<MeshRenderer>();
                var mf = child.GetComponent<MeshFilter>();
                if (mr == null || mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                var mats = mr.sharedMaterials;
                // Every material slot is replaced, so the sub-mesh count still matches.
                for (int k = 0; k < mats.Length; k++) mats[k] = _crazedMat;
                mr.sharedMaterials = mats;
                var mesh = mf.sharedMesh;
                // A mesh not yet owned here is copied first, so a shared source mesh isn't bent.
                if (child.GetComponent<OwnMesh>() == null)
                {
                    mesh = Object.Instantiate(mesh);
                    mf.sharedMesh = mesh;
                    child.gameObject.AddComponent<OwnMesh>().mesh = mesh;
                }
                var verts = mesh.vertices;
                var toWorld = child.localToWorldMatrix;
                var toLocal = child.worldToLocalMatrix;
                // Vertices within 0.35 of the plane move towards toward by up to 0.045, with a
                // squared falloff. At 0.1 from the plane, f = (1 - 0.1/0.35)^2 ≈ 0.51, a move of
                // about 0.023.
                for (int k = 0; k < verts.Length; k++)
                {
                    var p = toWorld.MultiplyPoint3x4(verts[k]);
                    float d = Mathf.Abs(plane.GetDistanceToPoint(p));
                    if (d > 0.35f) continue;
                    float f = 1f - d / 0.35f;
                    f *= f;
                    p += (toward - p).normalized * (0.045f * f);
                    verts[k] = toLocal.MultiplyPoint3x4(p);
                }
                mesh.vertices = verts;
                // Normals and bounds are rebuilt after the vertices move.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Milliseconds elapsed since a Stopwatch timestamp.
        /// </summary>
        private static float Ms(long from)
        {
            return (float)((Stopwatch.GetTimestamp() - from) * 1000d / Stopwatch.Frequency);
        }

        /// <summary>
        /// Box-plane test on world bounds. r is the box's half-extent projected on the normal, and
        /// the box crosses when its centre lies within r + 0.0001 of the plane. Extents (1, 2, 0.5)
        /// with a normal along y give r = 2.
        /// </summary>
        private static bool Crosses(Plane plane, Bounds b)
        {
            var center = b.center;
            var e = b.extents;
            var n = plane.normal;
            float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
            return Mathf.Abs(plane.GetDistanceToPoint(center)) <= r + 0.0001f;
        }

        private static GameObject Emit(Side s, Material[] mats, Transform half, string name, MaterialPropertyBlock own, float faceBorn = -1f)
        {
            var m = new Mesh { name = name + " (cut)" };
            // Past 65000 vertices the mesh switches to 32-bit indices.
            if (s.v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(s.v);
            m.SetNormals(s.n);
            m.SetUVs(0, s.uv);
            // Optional streams are written only when they hold one entry per vertex.
            if (s.c.Count == s.v.Count && s.c.Count > 0) m.SetColors(s.c);
            if (s.uv1.Count == s.v.Count && s.uv1.Count > 0) m.SetUVs(1, s.uv1);
            if (s.tan.Count == s.v.Count && s.tan.Count > 0) m.SetTangents(s.tan);
            m.subMeshCount = s.tris.Count;
            // Bounds are skipped per sub-mesh, since RecalculateBounds follows once.
            for (int i = 0; i < s.tris.Count; i++) m.SetTriangles(s.tris[i], i, false);
            m.RecalculateBounds();
            var go = new GameObject(name) { layer = half.gameObject.layer };
            // Identity local pose, since the vertices are already in the half's frame.
            go.transform.SetParent(half, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            if (own != null) mr.SetPropertyBlock(own);
            go.AddComponent<OwnMesh>().mesh = m;
            // Only pieces whose source had a Face keep cooling.
            if (faceBorn >= 0f) go.AddComponent<Face>().born = faceBorn;
            return go;
        }

        /// Carries a renderer over to a half unsplit. Where its transform can't hold
        /// mh, the mesh is baked into the half's frame instead.
        private static GameObject Whole(Mesh mesh, Material[] mats, Matrix4x4 mh, Transform half, string name, MaterialPropertyBlock own)
        {
            var go = new GameObject(name) { layer = half.gameObject.layer };
            go.transform.SetParent(half, false);
            // First tries to express mh as position, rotation and lossy scale on the new
            // transform.
            go.transform.localPosition = (Vector3)mh.GetColumn(3);
            go.transform.localRotation = mh.rotation;
            go.transform.localScale = mh.lossyScale;
            // If that doesn't reproduce mh and the mesh is readable, the mesh is baked instead.
            // Vertices go into the half's frame, normals go through the inverse transpose, and the
            // transform is reset to identity.
            if (mesh.isReadable && Skewed(mh, go.transform.localToWorldMatrix, half))
            {
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                var baked = Object.Instantiate(mesh);
                baked.name = mesh.name;
                // Arrays read from a Mesh are copies, so editing them leaves the source alone
                // until they are assigned to baked.
                var verts = mesh.vertices;
                var norms = mesh.normals;
                var nm = mh.inverse.transpose;
                for (int i = 0; i < verts.Length; i++) verts[i] = mh.MultiplyPoint3x4(verts[i]);
                if (norms != null && norms.Length == verts.Length)
                    for (int i = 0; i < norms.Length; i++) norms[i] = nm.MultiplyVector(norms[i]).normalized;
                baked.vertices = verts;
                if (norms != null && norms.Length == verts.Length) baked.normals = norms;
                baked.RecalculateBounds();
                mesh = baked;
                go.AddComponent<OwnMesh>().mesh = baked;
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            if (own != null) mr.SetPropertyBlock(own);
            return go;
        }

        /// Cools a cut face from glowing to charred over CutGlow.CoolSeconds.
        public sealed class Face : MonoBehaviour
        {
            /// <summary>
            /// Time.time the face was cut. A copy keeps its source's value and cools on the same
            /// clock.
            /// </summary>
            public float born;
            private MeshRenderer _r;

            private void Update()
            {
                if (_r == null) _r = GetComponent<MeshRenderer>();
                if (_r == null) { enabled = false; return; }
                if (_faceMpb == null) _faceMpb = new MaterialPropertyBlock();
                // k runs from 0 at born to 1 after CoolSeconds.
                float k = Mathf.Clamp01((Time.time - born) / CutGlow.CoolSeconds);
                // The block is read first, so other properties already in it are kept.
                _r.GetPropertyBlock(_faceMpb);
                // With the face shader, _Glow falls as (1 - k)^1.4. Otherwise _Color goes Hot to
                // Red over the first 35% and Red to Cold over the rest; k = 0.5 gives Lerp(Red,
                // Cold, 0.23).
                if (_faceOn)
                    _faceMpb.SetFloat(GlowId, Mathf.Pow(1f - k, 1.4f));
                else
                    _faceMpb.SetColor(ColorId, k < 0.35f
                        ? Color.Lerp(CutGlow.Hot, CutGlow.Red, k / 0.35f)
                        : Color.Lerp(CutGlow.Red, CutGlow.Cold, (k - 0.35f) / 0.65f));
                _r.SetPropertyBlock(_faceMpb);
                // Once fully cooled, the component stops updating.
                if (k >= 1f) enabled = false;
            }
        }

        /// Marks a cut half: it is put away after a minute unless pieces are kept, and
        /// is pulled down harder while it moves.
        public sealed class CutGlow : MonoBehaviour
        {
            public const float CoolSeconds = 5f;
            public static readonly Color Hot = new Color(1f, 0.62f, 0.22f, 1f);
            public static readonly Color Red = new Color(0.75f, 0.12f, 0.04f, 1f);
            public static readonly Color Cold = new Color(0.10f, 0.08f, 0.07f, 1f);
            /// Never put away or tracked.
            public bool keep;
            /// No extra gravity.
            public bool plainGravity;
            public float Age { get { return _t; } }
            private float _t;
            private bool _away;
            private Rigidbody _rb;
            private bool _rbLooked, _tracked;

            /// <summary>
            /// Ages the half. Unless kept, it is put away through SwingUnseen after 60 seconds when
            /// SwingPieces.Stay is off, and handed once to SwingPieces.Track when Stay is on.
            /// </summary>
            private void Update()
            {
                _t += Time.deltaTime;
                // -1 means not yet looked up, 0 no LaserFloat, 1 one found.
                if (_afloat < 0) _afloat = GetComponent<SwingBoats.LaserFloat>() != null ? 1 : 0;
                if (_afloat == 1) return; // a float is ours; we don't age it away
                if (!keep && !_away && _t > 60f && !SwingPieces.Stay)
                {
                    _away = true;
                    SwingUnseen.PutAway(gameObject, null);
                }
                if (!keep && !_tracked && SwingPieces.Stay)
                {
                    _tracked = true;
                    SwingPieces.Track(gameObject);
                }
            }

            private int _afloat = -1;

            /// <summary>
            /// The rigidbody is looked up once, so a body added later is never seen. Extra downward
            /// acceleration goes only to awake, non-kinematic bodies moving faster than 0.2.
            /// </summary>
            private void FixedUpdate()
            {
                if (!_rbLooked) { _rbLooked = true; _rb = GetComponent<Rigidbody>(); }
                if (plainGravity || _rb == null || _rb.isKinematic || _rb.IsSleeping() || _rb.linearVelocity.sqrMagnitude < 0.04f) return;
                // extra is SwingTraffic.CarGravity / 6.76 plus Physics.gravity.y, applied only
                // when positive. A CarGravity of 98 with gravity y -9.81 gives about 14.50 - 9.81
                // = 4.69.
                float extra = SwingTraffic.CarGravity / 6.76f + Physics.gravity.y;
                if (extra > 0f) _rb.AddForce(Vector3.down * extra, ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Per split renderer: the face colour and the renderer's right, up and forward axes in
        /// half space.
        /// </summary>
        private struct Look { public Color skin; public Vector3 ax, ay, az; }

        /// Fills the outline a cut left with a fan per closed loop, facing along facing.
        private static void Cap(List<Vector3> caps, int from, int to, Vector3 facing, Transform half,
            Material mat, Look look, Inside want, float wall)
        {
            // cc is the segment count in [from, to). Under three segments no loop can close.
            int cc = (to - from) / 2;
            if (cc < 3) return;

            // Weld coincident corners, so each closed loop of segments is found.
            var par = new int[cc];
            // Union-find over segments: each starts as its own set.
            for (int i = 0; i < cc; i++) par[i] = i;
            var at = new Dictionary<Vector3Int, int>(cc * 2);
            for (int i = 0; i < cc; i++)
                for (int e = 0; e < 2; e++)
                {
                    var p = caps[from + i * 2 + e];
                    // Corners snap to a 1/2000 grid, and endpoints in the same cell join their
                    // segments. Points just either side of a cell boundary do not weld.
                    var q = new Vector3Int(Mathf.RoundToInt(p.x * 2000f), Mathf.RoundToInt(p.y * 2000f), Mathf.RoundToInt(p.z * 2000f));
                    if (at.TryGetValue(q, out int j)) Union(par, i, j);
                    else at[q] = i;
                }
            // Each union-find root collects its segments as one loop; touching loops share a set.
            var loops = new Dictionary<int, List<int>>(4);
            for (int i = 0; i < cc; i++)
            {
                int r = Find(par, i);
                if (!loops.TryGetValue(r, out var lst)) loops[r] = lst = new List<int>(cc);
                lst.Add(i);
            }

            var down = facing.normalized;
            // Picks the renderer axis closest to lying in the plane, the smallest |dot| with the
            // normal. Ties keep the earlier of x, y, z.
            var axis = look.ax; float best = Mathf.Abs(Vector3.Dot(axis, down));
            if (Mathf.Abs(Vector3.Dot(look.ay, down)) < best) { axis = look.ay; best = Mathf.Abs(Vector3.Dot(look.ay, down)); }
            if (Mathf.Abs(Vector3.Dot(look.az, down)) < best) axis = look.az;
            // u is that axis projected into the plane. If it vanishes, the normal crossed with
            // world up, or with right when the normal is near vertical, is used; w completes the
            // in-plane basis.
            var u = axis - down * Vector3.Dot(axis, down);
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(down, Mathf.Abs(down.y) < 0.9f ? Vector3.up : Vector3.right);
            u.Normalize();
            var w = Vector3.Cross(down, u);

            var v = new List<Vector3>(cc * 2 + 8);
            var uv = new List<Vector2>(cc * 2 + 8);
            var uv1 = new List<Vector4>(cc * 2 + 8);
            var tris = new List<int>(cc * 3);
            foreach (var kv in loops)
            {
                var idx = kv.Value;
                // A set with fewer than three segments can't enclose area and is skipped.
                if (idx.Count < 3) continue;
                var cen = Vector3.zero;
                // The centre is the mean of all endpoints, with a shared corner counted once per
                // segment ending there.
                foreach (int i in idx) cen += caps[from + i * 2] + caps[from + i * 2 + 1];
                cen /= idx.Count * 2;
                // r1 and r2 are the loop's half-widths along u and w, and rad its farthest corner.
                // ring is its area summed as triangles from the centre, exact when the loop is
                // convex about it.
                float r1 = 0, r2 = 0, rad = 0, ring = 0;
                foreach (int i in idx)
                {
                    var pa = caps[from + i * 2] - cen; var pb = caps[from + i * 2 + 1] - cen;
                    r1 = Mathf.Max(r1, Mathf.Max(Mathf.Abs(Vector3.Dot(pa, u)), Mathf.Abs(Vector3.Dot(pb, u))));
                    r2 = Mathf.Max(r2, Mathf.Max(Mathf.Abs(Vector3.Dot(pa, w)), Mathf.Abs(Vector3.Dot(pb, w))));
                    rad = Mathf.Max(rad, Mathf.Max(pa.magnitude, pb.magnitude));
                    ring += 0.5f * Vector3.Cross(pa, pb).magnitude;
                }
                // Round when the loop's area nearly fills the circle around it.
                bool round = idx.Count >= 6 && rad > 1e-4f && ring / (Mathf.PI * rad * rad) > 0.75f;
                var inside = Refine(want, round);
                // A non-negative wall from Cut wins over the per-kind default.
                float wallDepth = wall >= 0f ? wall : WallOf(inside);
                // Per-loop data for the face shader. Tubes use the radius of a circle of equal
                // area twice, so area π gives 1; other kinds use r1 and r2 floored at 0.005; then
                // come the kind and the wall depth.
                var info = inside == Inside.Tube
                    ? new Vector4(Mathf.Sqrt(ring / Mathf.PI), Mathf.Sqrt(ring / Mathf.PI), (float)(int)inside, wallDepth)
                    : new Vector4(Mathf.Max(0.005f, r1), Mathf.Max(0.005f, r2), (float)(int)inside, wallDepth);
                int c0 = v.Count;
                // The loop's centre is the shared apex of its fan.
                v.Add(cen); uv.Add(Vector2.zero); uv1.Add(info);
                foreach (int i in idx)
                {
                    var a0 = caps[from + i * 2]; var a1 = caps[from + i * 2 + 1];
                    int b = v.Count;
                    // UVs are each corner's offset from the centre along u and w.
                    v.Add(a0); uv.Add(new Vector2(Vector3.Dot(a0 - cen, u), Vector3.Dot(a0 - cen, w))); uv1.Add(info);
                    v.Add(a1); uv.Add(new Vector2(Vector3.Dot(a1 - cen, u), Vector3.Dot(a1 - cen, w))); uv1.Add(info);
                    // Wind every triangle to face along facing.
                    bool flip = Vector3.Dot(Vector3.Cross(a0 - cen, a1 - cen), facing) < 0f;
                    tris.Add(c0); tris.Add(flip ? b + 1 : b); tris.Add(flip ? b : b + 1);
                }
            }
            // No loop was usable, so no face object is made.
            if (tris.Count == 0) return;
            var m = new Mesh { name = "Cut face" };
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v);
            var nn = new Vector3[v.Count];
            var tan = new Vector4[v.Count];
            var col = new Color[v.Count];
            // Flat normal and tangent for every vertex. The colour is the renderer's skin with the
            // face shader, and white under the glow material, whose colour Face drives.
            for (int i = 0; i < nn.Length; i++)
            {
                nn[i] = down;
                tan[i] = new Vector4(u.x, u.y, u.z, 1f);
                col[i] = _faceOn ? look.skin : Color.white;
            }
            m.normals = nn;
            m.tangents = tan;
            m.colors = col;
            m.SetUVs(0, uv); m.SetUVs(1, uv1);
            m.SetTriangles(tris, 0); m.RecalculateBounds();
            var go = new GameObject("Cut face") { layer = half.gameObject.layer };
            go.transform.SetParent(half, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var rr = go.AddComponent<MeshRenderer>();
            // Cut faces cast no shadows.
            rr.sharedMaterial = mat; rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<OwnMesh>().mesh = m;
            // Starts cooling from the moment it is built.
            go.AddComponent<Face>().born = Time.time;
        }

        /// <summary>
        /// Union-find root with path halving.
        /// </summary>
        private static int Find(int[] parent, int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        private static void Union(int[] parent, int a, int b) { a = Find(parent, a); b = Find(parent, b); if (a != b) parent[a] = b; }

        /// <summary>
        /// Tube and Section become Tube when round, else Section. Cabinet and Machine become Tube
        /// when round and otherwise stay. Solid stays Solid, and Auto or any other value becomes
        /// Section.
        /// </summary>
        private static Inside Refine(Inside want, bool round)
        {
            switch (want)
            {
                case Inside.Tube: case Inside.Section: return round ? Inside.Tube : Inside.Section;
                case Inside.Cabinet: case Inside.Machine: return round ? Inside.Tube : want;
                case Inside.Solid: return Inside.Solid;
                default: return Inside.Section;
            }
        }

        /// <summary>
        /// Default wall depth per kind, used when Cut's wall is negative; Cabinet and Machine fall
        /// to 0.07.
        /// </summary>
        private static float WallOf(Inside k)
        {
            switch (k)
            {
                case Inside.Section: return 0.10f;
                case Inside.Tube: return 0.14f;
                case Inside.Solid: return 0f;
                default: return 0.07f;
            }
        }

        /// Gives a half a box collider fitted to its meshes and a rigidbody. Returns the
        /// box's volume, by which the two halves then share the mass.
        private static float Body(GameObject half, float massKg, Vector3 velocity)
        {
            // Bounds of every mesh's eight bounding-box corners, taken into the half's frame.
            var b = new Bounds();
            bool any = false;
            foreach (var mf in half.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var lb = mf.sharedMesh.bounds;
                var m = half.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var c = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(c);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // A half with no mesh gets no collider or rigidbody, and volume 0.
            if (!any) return 0f;
            var box = half.AddComponent<BoxCollider>();
            box.center = b.center;
            // Each side is at least 0.04, so a flat piece still gets a usable box.
            box.size = Vector3.Max(b.size, Vector3.one * 0.04f);
            var rb = half.AddComponent<Rigidbody>();
            // Provisional mass; Cut replaces it with the volume share.
            rb.mass = Mathf.Max(0.5f, massKg * 0.5f);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rb.linearVelocity = velocity;
            // A small random spin, under 0.6 rad/s.
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 0.6f;
            // Box volume, for example 2 × 1 × 0.5 = 1.
            return box.size.x * box.size.y * box.size.z;
        }
    }
}
