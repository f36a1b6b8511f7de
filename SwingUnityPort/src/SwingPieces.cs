/*
 * Takes small physics debris that has come to rest and lays it down: turns its rigidbody
 * kinematic, switches its colliders off and draws its meshes through shared combined meshes, so
 * that many resting pieces cost few draw calls. Everything runs only while Stay is on, from one
 * Tick per frame. Track puts a piece on a watch list. Look moves a piece from that list to laid
 * (merged into buckets) or kept (left physical but counted). Sweep, LookUnder, Wake and Moved send
 * pieces back to the watch list, Trim destroys distant unseen pieces over a triangle ceiling, and
 * Rebuild recombines changed buckets within a time budget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingPieces
    {
        /// <summary>
        /// One tracked object. state is SWatch, SKept or SLaid, and the index fields supAt, fineAt,
        /// watchAt and downAt hold its slot in each list it sits in, or -1 when it is not in that
        /// list.
        /// </summary>
        sealed class Piece
        {
            public GameObject go; public Transform t; public Rigidbody rb;
            /// <summary>
            /// tries counts failed lay-down attempts, tris is what the piece adds to _tris while in
            /// _down, order is its current stamp in _age, and undrawn counts parts not yet built
            /// into a bucket mesh.
            /// </summary>
            public int id, state, tries, order, tris, undrawn;
            /// <summary>
            /// restSince is -1 until the body is seen asleep, and lookAt is the earliest Time.time
            /// for the next look.
            /// </summary>
            public float lookAt, restSince = -1f;
            public Vector3 pos, was;
            public int still;
            public bool wasKinematic;
            public CollisionDetectionMode mode;
            public RigidbodyInterpolation interp;
            /// <summary>
            /// fine is the key of the piece's bin in _fine and sup is the collider it was found
            /// resting on.
            /// </summary>
            public Support sup; public long fine;
            public readonly List<MeshRenderer> rends = new List<MeshRenderer>(2);
            public readonly List<Collider> cols = new List<Collider>(2);
            public readonly List<Behaviour> offs = new List<Behaviour>(1);
            public readonly List<Part> parts = new List<Part>(2);
            public int supAt = -1, fineAt = -1, watchAt = -1, downAt = -1;
        }
        /// <summary>
        /// One submesh of one renderer of a laid piece, with the world matrix captured at lay-down.
        /// at is its slot in b.parts, and drawn turns true once a Build has included it.
        /// </summary>
        sealed class Part
        {
            public Piece owner; public Bucket b; public Mesh mesh;
            public int sub, verts; public Matrix4x4 m; public bool drawn;
            public int at = -1;
        }
        /// <summary>
        /// One combined mesh with its own GameObject and renderer. verts sums the vertex counts of
        /// its parts, and queued says it is already in _dirty.
        /// </summary>
        sealed class Bucket
        {
            public Material mat; public GameObject go; public MeshRenderer mr; public Mesh mesh;
            /// <summary>
            /// urgent marks a bucket that lost a part, so it is rebuilt before buckets that only
            /// gained parts.
            /// </summary>
            public int verts; public bool urgent, queued;
            public readonly List<Part> parts = new List<Part>(64);
        }
        /// <summary>
        /// A collider that laid pieces rest on, with its position p and rotation r recorded when it
        /// was first used, so that LookUnder can spot when it moves.
        /// </summary>
        sealed class Support
        {
            public Collider c; public Transform t; public Vector3 p; public Quaternion r;
            public readonly List<Piece> on = new List<Piece>(8);
            public int at = -1;
        }

        /// <summary>
        /// Sizes in metres and times in seconds. Pieces must be under SmallM on every bounds axis
        /// to be merged, buckets are grouped in Cell by CellY by Cell boxes, and Wake searches
        /// Fine-sized columns.
        /// </summary>
        public const float SmallM = 0.6f;
        const int PartVertsMost = 2000;
        const int BucketVerts = 8192;
        const int BucketParts = 256;
        const float Cell = 10f;
        const float CellY = 4f;
        const float Fine = 2f;
        const float RestFor = 1f;
        public const int Ceiling = 500000;
        const double BudgetMs = 1.5;
        const float FarM = 60f;
        const float FloorY = -200f;

        static bool _stay;
        /// <summary>
        /// Turning this on adopts the debris already in the scene, and turning it off hands every
        /// laid and kept piece back to physics and clears all state.
        /// </summary>
        public static bool Stay
        {
            get { return _stay; }
            set
            {
                if (_stay == value) return;
                _stay = value;
                if (value) AdoptAll();
                else LetGoAll();
            }
        }
        /// <summary>
        /// Any value other than 1 switches the system off.
        /// </summary>
        public static int Mode { get { return _stay ? 1 : 0; } set { Stay = value == 1; } }
        public static int Lying { get { return _down.Count; } }
        public static int LaidCount { get { return _laidN; } }
        public static int KeptCount { get { return _keptN; } }
        public static int WatchedCount { get { return _watch.Count; } }
        public static int Triangles { get { return _tris; } }
        /// <summary>
        /// Counts only buckets that currently hold parts, since emptied buckets are kept for reuse.
        /// </summary>
        public static int Meshes { get { int n = 0; for (int i = 0; i < _buckets.Count; i++) if (_buckets[i].parts.Count > 0) n++; return n; } }
        public static int PutAway { get { return _putAway; } }
        public static float OwnMs, WorstMs, RebuildWorstMs;

        /// <summary>
        /// Piece by the GameObject's instance id, so one object is tracked at most once.
        /// </summary>
        static readonly Dictionary<int, Piece> _byId = new Dictionary<int, Piece>(4096);
        static readonly List<Piece> _watch = new List<Piece>(1024);
        /// <summary>
        /// Laid and kept pieces together. Sweep walks it round-robin, and its pieces' tris sum into
        /// _tris.
        /// </summary>
        static readonly List<Piece> _down = new List<Piece>(4096);
        /// <summary>
        /// Append-only log of (piece, order) in lay-down order. An entry is stale once the piece's
        /// order no longer matches, which happens after it leaves _down or lays down again.
        /// </summary>
        static readonly List<(Piece, int)> _age = new List<(Piece, int)>(4096);
        /// <summary>
        /// Buckets keyed by spatial cell, material id and packed layer and shadow settings. Each
        /// key can hold several buckets once earlier ones are full.
        /// </summary>
        static readonly Dictionary<(long, int, int), List<Bucket>> _bucketsBy = new Dictionary<(long, int, int), List<Bucket>>(256);
        static readonly List<Bucket> _buckets = new List<Bucket>(256);
        static readonly List<Bucket> _dirty = new List<Bucket>(64);
        static readonly Dictionary<Collider, Support> _supBy = new Dictionary<Collider, Support>(256);
        static readonly List<Support> _sups = new List<Support>(256);
        /// <summary>
        /// Laid pieces binned into Fine by Fine columns on x and z for Wake.
        /// </summary>
        static readonly Dictionary<long, List<Piece>> _fine = new Dictionary<long, List<Piece>>(1024);
        /// <summary>
        /// Running estimate of rebuild milliseconds per vertex, updated by Build and used by
        /// Rebuild to predict whether the next bucket fits the budget.
        /// </summary>
        static double _msPerVert = 0.00012;
        /// <summary>
        /// Restarted at the start of each Tick, so every time budget in a tick counts all the work
        /// done earlier in that tick.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Scratch lists reused to avoid allocation. _woke also gives a stable copy while Back
        /// edits the lists being iterated.
        /// </summary>
        static readonly List<Piece> _woke = new List<Piece>(64);
        static readonly List<Renderer> _rAll = new List<Renderer>(8);
        static readonly List<MeshRenderer> _rs = new List<MeshRenderer>(8);
        static readonly List<Collider> _cAll = new List<Collider>(8);
        static readonly List<MonoBehaviour> _mbs = new List<MonoBehaviour>(8);
        static readonly List<Material> _mats = new List<Material>(4);
        static readonly RaycastHit[] _hits = new RaycastHit[12];
        static readonly List<Piece> _old = new List<Piece>(64);
        const int SWatch = 0, SKept = 1, SLaid = 2;
        static int _ageHead, _ageScan, _watchNext, _downNext, _supNext, _order, _laidN, _keptN, _tris, _putAway;
        static bool _replaying;
        static float _trimAt;
        static SwingPiecesDriver _driver;
        static Transform _root;
        /// <summary>
        /// CombineInstance arrays cached by length, because CombineMeshes uses the whole array and
        /// so needs one of exactly the part count.
        /// </summary>
        static readonly Dictionary<int, CombineInstance[]> _ciBy = new Dictionary<int, CombineInstance[]>(64);

        /// <summary>
        /// Unity calls this before a scene loads in play mode, so static state left over from an
        /// earlier play session without a domain reload is cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _stay = false; Forget(); }

        /// <summary>
        /// Starts watching an object. The first look waits half a second, and objects with a
        /// LaserFloat component or an id already tracked are ignored.
        /// </summary>
        public static void Track(GameObject go)
        {
            if (!_stay || go == null) return;
            if (go.GetComponent<SwingBoats.LaserFloat>() != null) return;
            int id = go.GetInstanceID();
            if (_byId.ContainsKey(id)) return;
            Ensure();
            var p = new Piece { go = go, t = go.transform, rb = go.GetComponent<Rigidbody>(), id = id, lookAt = Time.time + 0.5f };
            _byId[id] = p;
            AddWatch(p);
        }
        /// <summary>
        /// For other code that has moved an object. A laid piece goes back to physics and is woken,
        /// and any other state is left alone.
        /// </summary>
        public static void Moved(GameObject go)
        {
            if (!_stay || go == null) return;
            Piece p;
            if (!_byId.TryGetValue(go.GetInstanceID(), out p) || p.state != SLaid) return;
            Back(p, wake: true);
        }
        /// <summary>
        /// Returns laid pieces within radius of at to physics and counts them. When push is
        /// non-zero it also gives each dynamic body a velocity change that falls off linearly with
        /// distance: at radius 4, a piece 1 m away gets 0.75 of push plus a random spread of up to
        /// 35% of its length.
        /// </summary>
        public static int Wake(Vector3 at, float radius, Vector3 push = default(Vector3))
        {
            if (!_stay || _laidN == 0 || radius <= 0f) return 0;
            // Capping the radius bounds the bin loop to at most 65 by 65 Fine columns.
            radius = Mathf.Min(radius, 64f);
            int x0 = Mathf.FloorToInt((at.x - radius) / Fine), x1 = Mathf.FloorToInt((at.x + radius) / Fine);
            int z0 = Mathf.FloorToInt((at.z - radius) / Fine), z1 = Mathf.FloorToInt((at.z + radius) / Fine);
            float r2 = radius * radius;
            // Hits are collected first because Back swap-removes pieces from the same _fine bins
            // being scanned.
            _woke.Clear();
            for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++)
            {
                List<Piece> bin;
                if (!_fine.TryGetValue(FineKey(x, z), out bin)) continue;
                for (int i = 0; i < bin.Count; i++) if ((bin[i].pos - at).sqrMagnitude <= r2) _woke.Add(bin[i]);
            }
            bool shove = push.sqrMagnitude > 1e-6f;
            for (int i = 0; i < _woke.Count; i++)
            {
                Piece p = _woke[i];
                Back(p, wake: true);
                if (!shove || p.rb == null || p.rb.isKinematic) continue;
                float f = 1f - Mathf.Clamp01((p.pos - at).magnitude / radius);
                p.rb.AddForce((push + Random.insideUnitSphere * (push.magnitude * 0.35f)) * f, ForceMode.VelocityChange);
            }
            int n = _woke.Count;
            _woke.Clear();
            return n;
        }
        /// <summary>
        /// A light, local wake: a 0.3 m sphere pushed mostly upward and partly along dir.
        /// </summary>
        public static void Kick(Vector3 at, Vector3 dir)
        {
            if (!_stay || _laidN == 0) return;
            Wake(at, 0.30f, Vector3.up * 1.6f + dir * 0.7f);
        }
        /// <summary>
        /// Hands laid and kept pieces back to physics asleep, then destroys every bucket and
        /// forgets all state while Stay stays on. Returns how many buckets held parts.
        /// </summary>
        public static int Clear()
        {
            int n = 0;
            for (int i = 0; i < _down.Count; i++)
            {
                Piece p = _down[i];
                if ((p.state != SLaid && p.state != SKept) || p.go == null) continue;
                Restore(p, wake: false);
            }
            for (int i = 0; i < _buckets.Count; i++) if (_buckets[i].parts.Count > 0) n++;
            Forget();
            return n;
        }

        /// <summary>
        /// Order within a tick: supports are checked before new pieces are laid, and Rebuild runs
        /// last so it gets whatever time is left of the budget.
        /// </summary>
        internal static void Tick()
        {
            if (!_stay) return;
            _sw.Restart();
            bool rep = SwingReplay.Replaying;
            // On entering replay, buckets are hidden and originals shown, and the reverse happens
            // on leaving it. While replaying, nothing else runs.
            if (rep != _replaying) ShowPieces(rep);
            if (!rep)
            {
                LookUnder();
                Look();
                Sweep();
                Trim();
                Rebuild();
            }
            OwnMs = (float)_sw.Elapsed.TotalMilliseconds;
            if (OwnMs > WorstMs) WorstMs = OwnMs;
        }

        /// <summary>
        /// Creates the hub object and driver on first use. When the driver is gone but lists still
        /// hold pieces or buckets, that old state is cleared first.
        /// </summary>
        static void Ensure()
        {
            if (_driver != null) return;
            if (_byId.Count > 0 || _buckets.Count > 0) Forget();
            var hub = new GameObject("~SwingPieces");
            _root = hub.transform;
            _driver = hub.AddComponent<SwingPiecesDriver>();
        }
        /// <summary>
        /// Checks up to 256 watched pieces per tick, stopping early once the tick has used 0.6 ms.
        /// </summary>
        static void Look()
        {
            float now = Time.time;
            int n = Mathf.Min(_watch.Count, BucketParts);
            for (int i = 0; i < n && _watch.Count > 0; i++)
            {
                if (_sw.Elapsed.TotalMilliseconds > 0.6) break;
                if (_watchNext >= _watch.Count) _watchNext = 0;
                Piece p = _watch[_watchNext];
                bool stay = LookAt(p, now);
                // A piece that left the list through Drop, or was swap-removed here, is replaced
                // at the same index by the last entry, so the cursor only advances when the piece
                // stays put.
                if (p.watchAt >= 0)
                {
                    if (stay) RemoveWatch(p);
                    else _watchNext++;
                }
            }
        }
        /// <summary>
        /// Returns true once the piece should leave the watch list. That happens when it is laid or
        /// kept, or when LayDown drops it for having no visible renderer.
        /// </summary>
        static bool LookAt(Piece p, float now)
        {
            if (p.go == null) { Drop(p); return false; }
            if (now < p.lookAt) return false;
            if (p.rb == null) p.rb = p.go.GetComponent<Rigidbody>();
            if (p.rb == null) { Drop(p); return false; }        // lost its body
            // A parented or kinematic body is retried every RestFor and is dropped after 40 tries.
            if (p.t.parent != null || p.rb.isKinematic) { p.restSince = -1f; p.lookAt = now + RestFor; if (++p.tries > 40) Drop(p); return false; }
            if (!p.rb.IsSleeping())
            {
                p.restSince = -1f; p.lookAt = now + 0.5f;
                Vector3 at = p.rb.position;
                // Bodies below FloorY, or falling and reported lost by SwingBreakable, are
                // forgotten now, and their objects are destroyed once SwingUnseen reports them
                // unseen.
                if (at.y < FloorY || (p.rb.linearVelocity.y < -0.5f && SwingBreakable.Lost(p.rb)))
                {
                    GameObject go = p.go;
                    Drop(p);
                    var mark = go.transform;
                    SwingUnseen.When(() => SwingUnseen.Of(mark),
                        () => { if (mark != null) { SwingReplay.Ghost(mark.gameObject); Object.Destroy(mark.gameObject); } },
                        mark,
                        null);
                    return false;
                }
                // Two looks in a row that see under 1 cm of movement put an awake body to sleep.
                if ((at - p.was).sqrMagnitude < 0.0001f && ++p.still >= 2) { p.rb.Sleep(); p.still = 0; }
                else if ((at - p.was).sqrMagnitude >= 0.0001f) p.still = 0;
                p.was = at;
                return false;
            }
            // The body must stay asleep for RestFor. The first sighting only starts the clock, and
            // a wake-up in between resets restSince in the branch above.
            if (p.restSince < 0f) { p.restSince = now; p.lookAt = now + RestFor; return false; }
            if (now - p.restSince < RestFor) { p.lookAt = p.restSince + RestFor; return false; }
            return LayDown(p, now);
        }
        /// <summary>
        /// Decides between laying down, keeping and retrying. Returns true when the piece leaves
        /// the watch list and false to look again later.
        /// </summary>
        static bool LayDown(Piece p, float now)
        {
            p.go.GetComponentsInChildren(false, _rAll);
            _rs.Clear();
            bool ok = true, any = false;
            var box = new Bounds();
            int tris = 0;
            for (int i = 0; i < _rAll.Count; i++)
            {
                Renderer r = _rAll[i];
                if (r == null || !r.enabled || r.forceRenderingOff) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
                Mesh m = null;
                var mr0 = r as MeshRenderer;
                if (mr0 != null) { var mf = mr0.GetComponent<MeshFilter>(); if (mf != null) m = mf.sharedMesh; }
                else if (r is SkinnedMeshRenderer sk) m = sk.sharedMesh;
                // The triangle count covers every enabled mesh or skinned renderer, even ones that
                // cannot be merged, because kept pieces also count toward Ceiling.
                if (m != null) for (int s = 0; s < m.subMeshCount; s++) tris += (int)(m.GetIndexCount(s) / 3);
                var single = r as MeshRenderer;
                // A piece can be merged only if every enabled renderer is a MeshRenderer with a
                // readable mesh of at most PartVertsMost vertices, not static-batched, without a
                // property block, not mirrored, and with one non-null material per submesh. Once
                // ok is false it stays false, but the loop still finishes the bounds and triangle
                // count.
                if (single == null || m == null || r.isPartOfStaticBatch || r.HasPropertyBlock() || !m.isReadable ||
                    m.vertexCount > PartVertsMost || r.localToWorldMatrix.determinant < 0f) { ok = false; continue; }
                r.GetSharedMaterials(_mats);
                if (_mats.Count != m.subMeshCount) { ok = false; continue; }
                for (int s = 0; s < _mats.Count; s++) if (_mats[s] == null) ok = false;
                if (ok) _rs.Add(single);
            }
            _rAll.Clear();
            // No visible renderer at all: the piece is forgotten.
            if (!any) { Drop(p); return true; }
            float big = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
            // Pieces with a SmallM-or-larger bounds side, an unmergeable renderer or other scripts
            // are kept instead of laid.
            if (!ok || big >= SmallM || !OnlyPieceScripts(p.go)) { KeepIt(p, tris); return true; }

            Collider under = null;
            float best = float.MaxValue;
            // Ray from the bounds centre down to 0.35 m past the bottom. The nearest hit that is
            // not part of the piece itself is taken as its support.
            int hits = Physics.RaycastNonAlloc(box.center, Vector3.down, _hits, box.extents.y + 0.35f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null || c.transform.IsChildOf(p.t) || _hits[i].distance >= best) continue;
                best = _hits[i].distance; under = c;
            }
            // With nothing below, the body is woken and retried every 0.5 s, and kept after 12
            // tries.
            if (under == null) { p.rb.WakeUp(); p.restSince = -1f; p.lookAt = now + 0.5f; if (++p.tries > 12) { KeepIt(p, tris); return true; } return false; }
            // Resting on another rigidbody is retried every 3 s and kept after 6 tries, since the
            // support can move on its own.
            if (under.attachedRigidbody != null) { p.restSince = -1f; p.lookAt = now + 3f; if (++p.tries > 6) { KeepIt(p, tris); return true; } return false; }

            Rigidbody rb = p.rb;
            // The original body settings are saved so Restore can put them back.
            p.wasKinematic = rb.isKinematic; p.mode = rb.collisionDetectionMode; p.interp = rb.interpolation;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.isKinematic = true;
            // Only enabled colliders are switched off and remembered, so Restore re-enables
            // exactly these.
            p.go.GetComponentsInChildren(false, _cAll);
            p.cols.Clear();
            for (int i = 0; i < _cAll.Count; i++)
            {
                Collider c = _cAll[i];
                if (c == null || !c.enabled) continue;
                c.enabled = false;
                p.cols.Add(c);
            }
            _cAll.Clear();
            Quiet(p);
            p.pos = box.center;

            // Every part of a piece goes to buckets of the cell holding its bounds centre, even
            // when a part's own mesh extends into a neighbouring cell.
            long cell = CellKey(box.center);
            p.rends.Clear(); p.parts.Clear();
            for (int i = 0; i < _rs.Count; i++)
            {
                MeshRenderer mr = _rs[i];
                var mf = mr.GetComponent<MeshFilter>();
                Mesh m = mf.sharedMesh;
                mr.GetSharedMaterials(_mats);
                var world = mr.localToWorldMatrix;
                // Packs the layer (low 5 bits), receiveShadows (bit 5) and shadowCastingMode (bits
                // 6 and up). For example, layer 8 with shadows received and casting On gives 8 |
                // 32 | 64 = 104.
                int pack = (mr.gameObject.layer & 31) | (mr.receiveShadows ? 32 : 0) | (int)mr.shadowCastingMode << 6;
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    var part = new Part { owner = p, mesh = m, sub = s, verts = m.vertexCount, m = world };
                    var b = BucketFor(cell, _mats[s], pack, mr, part.verts);
                    part.b = b; part.at = b.parts.Count; b.parts.Add(part); b.verts += part.verts;
                    Dirty(b, false);
                    p.parts.Add(part);
                }
                p.rends.Add(mr);
            }
            _rs.Clear(); _mats.Clear();
            // The original renderers stay visible until Build has drawn every part, so the piece
            // never vanishes before its merged copy appears.
            p.undrawn = p.parts.Count;
            p.state = SLaid; p.tries = 0; p.tris = tris; p.order = ++_order;
            AddSupport(under, p); AddFine(p); AddDown(p);
            _laidN++;
            return true;
        }
        /// <summary>
        /// The piece stays fully physical. It only joins _down, so its triangles count toward
        /// Ceiling and Trim can remove it, and Sweep can return it to watching.
        /// </summary>
        static void KeepIt(Piece p, int tris)
        {
            p.state = SKept; p.tries = 0; p.tris = tris; p.order = ++_order;
            if (p.go != null)
            {
                p.pos = p.t.position;
                Quiet(p);
            }
            AddDown(p);
            _keptN++;
        }
        /// <summary>
        /// Disables an enabled CutGlow on the root and remembers it in offs so Restore can
        /// re-enable it.
        /// </summary>
        static void Quiet(Piece p)
        {
            p.offs.Clear();
            var glow = p.go.GetComponent<SwingPlaneCut.CutGlow>();
            if (glow != null && glow.enabled) { glow.enabled = false; p.offs.Add(glow); }
        }
        /// <summary>
        /// True only if every MonoBehaviour in the hierarchy, inactive ones included, is a known
        /// debris type or a type named OwnMesh. Null entries are skipped.
        /// </summary>
        static bool OnlyPieceScripts(GameObject go)
        {
            go.GetComponentsInChildren(true, _mbs);
            bool ok = true;
            for (int i = 0; i < _mbs.Count && ok; i++)
            {
                MonoBehaviour b = _mbs[i];
                if (b == null) continue;
                ok = b is SwingDebris || b is SwingShard || b is SwingBreakableStuff || b is SwingLeaf ||
                     b is SwingPlaneCut.CutGlow || b.GetType().Name == "OwnMesh";
            }
            _mbs.Clear();
            return ok;
        }
        /// <summary>
        /// Takes a laid piece out of its buckets, support, bin and _down, restores it and puts it
        /// back on the watch list with its retry counters reset. Other states are ignored.
        /// </summary>
        static void Back(Piece p, bool wake)
        {
            if (p.state != SLaid) return;
            for (int i = 0; i < p.parts.Count; i++) if (p.parts[i].b != null) RemovePart(p.parts[i]);
            p.parts.Clear();
            Restore(p, wake);
            RemoveFine(p); RemoveSupport(p); RemoveDown(p);
            _laidN--;
            p.tris = 0; p.state = SWatch; p.restSince = -1f; p.tries = 0;
            p.lookAt = Time.time + 0.5f;
            AddWatch(p);
        }
        /// <summary>
        /// Re-enables renderers, colliders and behaviours for any state. Body settings are restored
        /// only for a laid piece, so Back and Drop must change state afterwards.
        /// </summary>
        static void Restore(Piece p, bool wake)
        {
            for (int i = 0; i < p.rends.Count; i++) if (p.rends[i] != null) p.rends[i].forceRenderingOff = false;
            for (int i = 0; i < p.cols.Count; i++) if (p.cols[i] != null) p.cols[i].enabled = true;
            p.cols.Clear();
            for (int i = 0; i < p.offs.Count; i++) if (p.offs[i] != null) p.offs[i].enabled = true;
            p.offs.Clear();
            Rigidbody rb = p.rb;
            // Kept pieces never had their body changed, so they stop here.
            if (rb == null || p.state != SLaid) return;
            rb.isKinematic = p.wasKinematic;
            rb.collisionDetectionMode = p.mode;
            rb.interpolation = p.interp;
            if (rb.isKinematic) return;
            if (!wake) { rb.Sleep(); return; }
            rb.WakeUp();
            var deb = p.go.GetComponent<SwingDebris>();
            if (deb != null) deb.Shove(rb.worldCenterOfMass, Vector3.zero, 0f);
        }
        /// <summary>
        /// Reuses one Support per collider. The first piece laid on a collider records where it was
        /// at that moment.
        /// </summary>
        static void AddSupport(Collider c, Piece p)
        {
            Support s;
            if (!_supBy.TryGetValue(c, out s))
            {
                _supBy[c] = s = new Support { c = c, t = c.transform, p = c.transform.position, r = c.transform.rotation, at = _sups.Count };
                _sups.Add(s);
            }
            p.sup = s; p.supAt = s.on.Count; s.on.Add(p);
        }
        /// <summary>
        /// Swap-removes the piece from its support's list and drops the support once no pieces rest
        /// on it.
        /// </summary>
        static void RemoveSupport(Piece p)
        {
            Support s = p.sup;
            if (s == null) return;
            int i = p.supAt, last = s.on.Count - 1;
            if (i >= 0 && i <= last && s.on[i] == p)
            {
                Piece other = s.on[last]; s.on[i] = other; other.supAt = i; s.on.RemoveAt(last);
            }
            p.sup = null; p.supAt = -1;
            if (s.on.Count == 0) DropSupport(s);
        }
        /// <summary>
        /// Swap-removes from _sups. s.at of -1 means it is already removed, so a second call does
        /// nothing.
        /// </summary>
        static void DropSupport(Support s)
        {
            if (s.at < 0) return;
            int last = _sups.Count - 1;
            Support t = _sups[last]; _sups[s.at] = t; t.at = s.at; _sups.RemoveAt(last);
            // ReferenceEquals is used so a destroyed collider, which compares equal to null in
            // Unity, is still removed from the dictionary.
            if (!ReferenceEquals(s.c, null)) _supBy.Remove(s.c);
            s.at = -1;
        }
        /// <summary>
        /// Checks up to 24 supports per tick, round-robin. When one is destroyed, disabled while
        /// active, moved by 1 cm or more, or turned by 0.3 degrees or more, every piece on it
        /// returns to physics.
        /// </summary>
        static void LookUnder()
        {
            int n = Mathf.Min(_sups.Count, 24);
            for (int i = 0; i < n && _sups.Count > 0; i++)
            {
                if (_supNext >= _sups.Count) _supNext = 0;
                Support s = _sups[_supNext];
                // gone means destroyed, or disabled while its object is active. An inactive object
                // is treated as unchanged.
                bool gone = s.c == null || (!s.c.enabled && s.c.gameObject.activeInHierarchy);
                bool home = !gone && !s.c.gameObject.activeInHierarchy;
                if (!gone && (home ||
                    ((s.t.position - s.p).sqrMagnitude < 0.0001f &&
                     Quaternion.Angle(s.t.rotation, s.r) < 0.3f))) { _supNext++; continue; }
                _woke.Clear();
                _woke.AddRange(s.on);
                // Back empties s.on, so the support is usually dropped inside RemoveSupport, and
                // the swap brings a new support to _supNext without advancing it.
                for (int k = 0; k < _woke.Count; k++) Back(_woke[k], wake: true);
                _woke.Clear();
                if (s.at >= 0) DropSupport(s);
            }
        }
        /// <summary>
        /// Visits up to 64 entries of _down per tick. Kept pieces whose body is awake and not
        /// kinematic go back to the watch list, and pieces with destroyed objects are forgotten.
        /// </summary>
        static void Sweep()
        {
            int n = Mathf.Min(_down.Count, 64);
            for (int i = 0; i < n && _down.Count > 0; i++)
            {
                if (_downNext >= _down.Count) _downNext = 0;
                Piece p = _down[_downNext];
                if (p.go == null) { Drop(p); continue; }
                // Laid pieces are kinematic, so only kept pieces get past this check.
                if (p.state != SKept || p.rb == null || p.rb.isKinematic || p.rb.IsSleeping()) { _downNext++; continue; }
                Restore(p, wake: false);
                RemoveDown(p);
                _keptN--;
                p.tris = 0; p.state = SWatch; p.restSince = -1f; p.tries = 0;
                p.lookAt = Time.time + 0.5f;
                AddWatch(p);
            }
        }
        /// <summary>
        /// At most every 0.5 s while _tris exceeds Ceiling, destroys up to 16 laid or kept pieces
        /// that are at least FarM from the main camera and out of sight, farthest first, so the
        /// oldest pieces are looked at first.
        /// </summary>
        static void Trim()
        {
            if (_tris <= Ceiling || Time.time < _trimAt) return;
            _trimAt = Time.time + 0.5f;
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            const float Far2 = FarM * FarM;
            _old.Clear();
            // The scan cursor restarts from the head when compaction or a shorter log has left it
            // outside the live range.
            if (_ageScan < _ageHead || _ageScan >= _age.Count) _ageScan = _ageHead;
            int looked = 0;
            while (looked < 192 && _ageScan < _age.Count)
            {
                var e = _age[_ageScan++];
                Piece p = e.Item1;
                // Skips stale log entries, watched pieces and destroyed objects, so a piece laid
                // twice is only considered through its newest entry.
                if (e.Item2 != p.order || p.state == SWatch || p.downAt < 0 || p.go == null) { looked++; continue; }
                if ((p.t.position - eye).sqrMagnitude >= Far2) _old.Add(p);
                looked++;
            }
            if (_ageScan >= _age.Count) _ageScan = _ageHead;
            // Farthest from the camera first.
            _old.Sort((a, b) => ((b.t.position - eye).sqrMagnitude).CompareTo((a.t.position - eye).sqrMagnitude));
            int put = 0, looked2 = 0;
            for (int i = 0; i < _old.Count && put < 16 && looked2 < 32 && _tris > Ceiling; i++)
            {
                Piece p = _old[i];
                looked2++;
                // Checks at most 32 candidates per call, so out-of-sight tests stay bounded even
                // when most pieces are visible.
                if (!SwingBystanders.OutOfSight(p.t.position * 6.76f, 0.4f)) continue;
                GameObject go = p.go;
                Drop(p);
                SwingBulletMark.ClearFor(go.transform);
                SwingReplay.Ghost(go);
                Object.Destroy(go);
                put++; _putAway++;
            }
            _old.Clear();
            // Moves the head past stale entries. When more than 4096 stale entries make up over
            // half the log, they are cut off and both cursors are shifted down.
            while (_ageHead < _age.Count)
            {
                var e = _age[_ageHead];
                if (e.Item2 == e.Item1.order && e.Item1.downAt >= 0) break;
                _ageHead++;
            }
            if (_ageHead > 4096 && _ageHead > _age.Count / 2) { _age.RemoveRange(0, _ageHead); _ageScan = Mathf.Max(0, _ageScan - _ageHead); _ageHead = 0; }
        }

        /// <summary>
        /// 10 m by 4 m by 10 m cells, with each index masked to 20 bits so negatives fit. For
        /// example, (25, -3, 7) gives cx 2, cy -1 and cz 0, that is (2 &lt;&lt; 40) | (0xFFFFF
        /// &lt;&lt; 20).
        /// </summary>
        static long CellKey(Vector3 at)
        {
            long cx = Mathf.FloorToInt(at.x / Cell), cy = Mathf.FloorToInt(at.y / CellY), cz = Mathf.FloorToInt(at.z / Cell);
            return ((cx & 0xFFFFF) << 40) | ((cy & 0xFFFFF) << 20) | (cz & 0xFFFFF);
        }
        /// <summary>
        /// Returns the newest bucket for this cell, material and settings that still has room for
        /// verts within BucketVerts and fewer than BucketParts parts, or creates one under the hub.
        /// </summary>
        static Bucket BucketFor(long cell, Material mat, int pack, MeshRenderer like, int verts)
        {
            var key = (cell, mat.GetInstanceID(), pack);
            List<Bucket> list;
            if (!_bucketsBy.TryGetValue(key, out list)) _bucketsBy[key] = list = new List<Bucket>(1);
            // Buckets whose GameObject was destroyed are passed over, and a new one is made next
            // to them.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Bucket b = list[i];
                if (b.go != null && b.verts + verts <= BucketVerts && b.parts.Count < BucketParts) return b;
            }
            var go = new GameObject("Laid pieces · " + mat.name);
            go.layer = like.gameObject.layer;
            go.transform.SetParent(_root, false);
            var bucket = new Bucket { mat = mat, go = go, mesh = new Mesh { name = "Laid pieces" } };
            go.AddComponent<MeshFilter>().sharedMesh = bucket.mesh;
            bucket.mesh.MarkDynamic();
            bucket.mr = go.AddComponent<MeshRenderer>();
            bucket.mr.sharedMaterial = mat;
            bucket.mr.shadowCastingMode = like.shadowCastingMode;
            bucket.mr.receiveShadows = like.receiveShadows;
            bucket.mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            // Kept disabled until Build gives it a mesh.
            bucket.mr.enabled = false;
            list.Add(bucket);
            _buckets.Add(bucket);
            return bucket;
        }
        /// <summary>
        /// Swap-removes the part and marks the bucket urgent, because the removed geometry stays on
        /// screen until the bucket is rebuilt.
        /// </summary>
        static void RemovePart(Part part)
        {
            Bucket b = part.b;
            if (b == null) return;
            int i = part.at, last = b.parts.Count - 1;
            if (i >= 0 && i <= last && b.parts[i] == part)
            {
                Part other = b.parts[last]; b.parts[i] = other; other.at = i; b.parts.RemoveAt(last);
                b.verts -= part.verts;
            }
            part.b = null; part.at = -1;
            Dirty(b, urgent: true);
        }
        /// <summary>
        /// Queues a bucket at most once. urgent only ever turns on here and is cleared when the
        /// bucket is taken off the queue.
        /// </summary>
        static void Dirty(Bucket b, bool urgent)
        {
            b.urgent |= urgent;
            if (!b.queued) { b.queued = true; _dirty.Add(b); }
        }
        /// <summary>
        /// Pass 0 builds urgent buckets, always at least 4 of them, and pass 1 builds the rest, at
        /// least one if nothing was built yet. After that, building stops once the predicted cost
        /// no longer fits BudgetMs. For example, 1.2 ms spent plus 4000 vertices at 0.00012 ms each
        /// gives 1.68 ms, which is over 1.5, so the bucket waits.
        /// </summary>
        static void Rebuild()
        {
            int done = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < _dirty.Count;)
                {
                    Bucket b = _dirty[i];
                    if (pass == 0 && !b.urgent) { i++; continue; }
                    if (pass == 0 && done >= 4 && _sw.Elapsed.TotalMilliseconds + _msPerVert * b.verts > BudgetMs) break;
                    if (pass == 1 && done > 0 && _sw.Elapsed.TotalMilliseconds + _msPerVert * b.verts > BudgetMs) return;
                    // Swap-remove: the last queued bucket moves into slot i, so i is not advanced.
                    int last = _dirty.Count - 1; _dirty[i] = _dirty[last]; _dirty.RemoveAt(last);
                    b.queued = false; b.urgent = false;
                    Build(b);
                    done++;
                }
            }
        }
        /// <summary>
        /// Drops parts whose owner or mesh is gone, then combines the remaining parts into the
        /// bucket mesh. On the first build that covers all of a piece's parts, it hides the piece's
        /// original renderers.
        /// </summary>
        static void Build(Bucket b)
        {
            // If the bucket's objects were destroyed, owners are forgotten one at a time until no
            // parts remain. Each Drop removes that owner's parts from the list.
            while (b.go == null || b.mesh == null || b.mr == null)
            {
                if (b.parts.Count == 0) return;
                Drop(b.parts[b.parts.Count - 1].owner);
            }
            // Drop can remove several parts from this bucket, so the index is clamped to the
            // shrinking list.
            for (int i = b.parts.Count - 1; i >= 0; i = Mathf.Min(i - 1, b.parts.Count - 1))
            {
                Part p = b.parts[i];
                if (p.mesh == null || p.owner.go == null) Drop(p.owner);
            }
            double t0 = _sw.Elapsed.TotalMilliseconds;
            int n = b.parts.Count;
            if (n == 0) { b.mesh.Clear(); b.mr.enabled = false; return; }
            CombineInstance[] ci;
            // The cached array may hold meshes from an earlier bucket of the same size, and every
            // slot is overwritten below.
            if (!_ciBy.TryGetValue(n, out ci)) _ciBy[n] = ci = new CombineInstance[n];
            for (int i = 0; i < n; i++)
            {
                Part p = b.parts[i];
                ci[i] = new CombineInstance { mesh = p.mesh, subMeshIndex = p.sub, transform = p.m };
            }
            b.mesh.Clear();
            b.mesh.CombineMeshes(ci, true, true, false);
            b.mesh.RecalculateBounds();
            // Clearing the mesh references stops the cached arrays from keeping source meshes
            // alive.
            for (int i = 0; i < n; i++) ci[i].mesh = null;
            b.mr.enabled = !_replaying;
            for (int i = 0; i < n; i++)
            {
                Part p = b.parts[i];
                if (p.drawn) continue;
                p.drawn = true;
                // The original renderers are hidden only when the last part of the piece is drawn.
                if (--p.owner.undrawn == 0)
                    for (int k = 0; k < p.owner.rends.Count; k++) if (p.owner.rends[k] != null) p.owner.rends[k].forceRenderingOff = true;
            }
            double ms = _sw.Elapsed.TotalMilliseconds - t0;
            // Exponential average weighted 0.8 old to 0.2 new, and only from buckets over 500
            // vertices. For example, 0.9 ms for 6000 vertices moves 0.00012 to 0.000126.
            if (b.verts > 500) _msPerVert = _msPerVert * 0.8 + 0.2 * (ms / b.verts);
            if (ms > RebuildWorstMs) RebuildWorstMs = (float)ms;
        }
        /// <summary>
        /// During replay every bucket is hidden and every laid piece's renderers are shown.
        /// Afterwards non-empty buckets come back and fully drawn pieces are hidden again.
        /// </summary>
        static void ShowPieces(bool rep)
        {
            _replaying = rep;
            for (int i = 0; i < _buckets.Count; i++) if (_buckets[i].mr != null) _buckets[i].mr.enabled = !rep && _buckets[i].parts.Count > 0;
            for (int i = 0; i < _down.Count; i++)
            {
                Piece p = _down[i];
                if (p.state != SLaid || p.go == null) continue;
                bool hide = !rep && p.undrawn == 0;
                for (int k = 0; k < p.rends.Count; k++) if (p.rends[k] != null) p.rends[k].forceRenderingOff = hide;
            }
        }
        /// <summary>
        /// x fills the high 32 bits and z the low 32 as unsigned, so negative z cannot spill into
        /// x.
        /// </summary>
        static long FineKey(int x, int z) { return ((long)x << 32) ^ (uint)z; }
        /// <summary>
        /// Bins by the position recorded at lay-down, which Wake also measures distances from.
        /// </summary>
        static void AddFine(Piece p)
        {
            long key = FineKey(Mathf.FloorToInt(p.pos.x / Fine), Mathf.FloorToInt(p.pos.z / Fine));
            List<Piece> bin;
            if (!_fine.TryGetValue(key, out bin)) _fine[key] = bin = new List<Piece>(16);
            p.fine = key; p.fineAt = bin.Count; bin.Add(p);
        }
        static void RemoveFine(Piece p)
        {
            List<Piece> bin;
            if (p.fineAt < 0 || !_fine.TryGetValue(p.fine, out bin)) { p.fineAt = -1; return; }
            int i = p.fineAt, last = bin.Count - 1;
            if (i <= last && bin[i] == p) { Piece other = bin[last]; bin[i] = other; other.fineAt = i; bin.RemoveAt(last); }
            p.fineAt = -1;
        }
        /// <summary>
        /// Each of these list helpers keeps the piece's slot index so removal is an O(1) swap with
        /// the last entry. The removals check the slot still holds this piece and always reset the
        /// index to -1.
        /// </summary>
        static void AddWatch(Piece p) { if (p.watchAt >= 0) return; p.watchAt = _watch.Count; _watch.Add(p); }
        static void RemoveWatch(Piece p)
        {
            int i = p.watchAt, last = _watch.Count - 1;
            if (i >= 0 && i <= last && _watch[i] == p) { Piece other = _watch[last]; _watch[i] = other; other.watchAt = i; _watch.RemoveAt(last); }
            p.watchAt = -1;
        }
        static void AddDown(Piece p)
        {
            if (p.downAt < 0) { p.downAt = _down.Count; _down.Add(p); }
            // Every lay-down or keep appends a log entry, even for a piece already in _down, and
            // its order stamp marks older entries stale.
            _age.Add((p, p.order));
            _tris += p.tris;
        }
        /// <summary>
        /// Triangles are subtracted only if the piece was in _down, so a second call does not
        /// subtract them twice.
        /// </summary>
        static void RemoveDown(Piece p)
        {
            int i = p.downAt, last = _down.Count - 1;
            if (i >= 0 && i <= last && _down[i] == p) { Piece other = _down[last]; _down[i] = other; other.downAt = i; _down.RemoveAt(last); }
            if (p.downAt >= 0) _tris -= p.tris;
            p.downAt = -1;
        }
        /// <summary>
        /// Removes the piece from every list, bucket and counter and stamps order -1 so its _age
        /// entries go stale. It does not undo the component changes that Restore undoes.
        /// </summary>
        static void Drop(Piece p)
        {
            for (int i = 0; i < p.parts.Count; i++) if (p.parts[i].b != null) RemovePart(p.parts[i]);
            p.parts.Clear();
            if (p.state == SLaid) _laidN--; else if (p.state == SKept) _keptN--;
            RemoveFine(p); RemoveSupport(p); RemoveDown(p); RemoveWatch(p);
            _byId.Remove(p.id);
            p.state = SWatch; p.tris = 0; p.order = -1;
        }
        /// <summary>
        /// Tracks root-level debris already in the scene: every SwingDebris, disabled SwingShards,
        /// and CutGlows without keep set.
        /// </summary>
        static void AdoptAll()
        {
            Ensure();
            foreach (var e in Object.FindObjectsByType<SwingDebris>(FindObjectsSortMode.None))
                if (e != null && e.transform.parent == null) Track(e.gameObject);
            foreach (var e in Object.FindObjectsByType<SwingShard>(FindObjectsSortMode.None))
                if (e != null && e.transform.parent == null && !e.enabled) Track(e.gameObject);
            foreach (var e in Object.FindObjectsByType<SwingPlaneCut.CutGlow>(FindObjectsSortMode.None))
                if (e != null && e.transform.parent == null && !e.keep) Track(e.gameObject);
        }
        /// <summary>
        /// Wakes nothing: laid and kept pieces get their components back and their bodies are left
        /// asleep before all state is cleared.
        /// </summary>
        static void LetGoAll()
        {
            for (int i = 0; i < _down.Count; i++)
            {
                Piece p = _down[i];
                if (p.go == null) continue;
                if (p.state == SLaid || p.state == SKept) Restore(p, wake: false);
            }
            Forget();
        }
        /// <summary>
        /// Destroys bucket meshes and objects and empties every collection and counter. _stay, the
        /// driver and the hub object are left as they are.
        /// </summary>
        static void Forget()
        {
            for (int i = 0; i < _buckets.Count; i++)
            {
                Bucket b = _buckets[i];
                if (b.mesh != null) Object.Destroy(b.mesh);
                if (b.go != null) Object.Destroy(b.go);
            }
            _buckets.Clear(); _bucketsBy.Clear(); _dirty.Clear();
            _byId.Clear(); _watch.Clear(); _down.Clear(); _age.Clear();
            _sups.Clear(); _supBy.Clear(); _fine.Clear();
            _ciBy.Clear();
            _ageScan = _ageHead = _supNext = _downNext = _watchNext = _tris = _keptN = _laidN = 0;
            _replaying = false;
        }
    }
}
