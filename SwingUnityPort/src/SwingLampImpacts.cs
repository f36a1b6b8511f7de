/*
 * Adds a collision and destruction layer over the city's lamps. Street lamps share one pole mesh,
 * one bulb mesh and one mesh collider, while traffic-light, park, plaza and lot posts are plain
 * records kept per kind. Bind must run after the floor is rebuilt: it takes the street-lamp meshes
 * and puts every lamp foot into a grid of 420-unit cells. AddPost fills the post lists, and their
 * grid is rebuilt when it is next queried. Car contact (ResolveCar), swept bodies (ResolveBody),
 * lasers, bullets and network messages all end in KnockDown or KnockPost, which mark the pole
 * down, broadcast it and spawn a loose faller. Street-lamp edits go to vertex copies in memory,
 * and the hidden Runner writes them back in LateUpdate and re-cooks the pole collider after a
 * delay.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Turns the city's lamps into things the player can drive into — street lamps
    /// (one shared pole mesh), traffic-light posts, the park's lamps, the plaza's and
    /// the lot's poles. Hitting one at SPEED knocks it down into a loose faller; a slower
    /// contact pushes the car away. Lasers and bullets find, fell or break the same lamps.
    /// Repair puts it all back.
    /// </summary>
    public static class SwingLampImpacts
    {
        /// <summary>
        /// Source units per metre: a metre position times U gives the floor's source space (as in
        /// LaserFind), and a source position divided by U gives metres (as for lamp feet).
        /// </summary>
        const float U = 6.76f;
        /// <summary>Source radius of a plain STREET lamp.</summary>
        public const float PoleRadius = 1.15f;
        /// <summary>
        /// Outside its name, this is only used as the factor on the upward part of a shot-off
        /// lantern's kick; a shot direction with y of 0.5 gives an upward part of 0.1 before the
        /// 2.4 scale.
        /// </summary>
        public const float ScrapeMargin = 0.2f;
        /// <summary>
        /// Speed at or above which contact fells a lamp or post instead of pushing the car out;
        /// ResolveCar compares the passed speed and ResolveBody the body's horizontal speed, both
        /// with &gt;=.
        /// </summary>
        public const float KnockdownSpeed = 120f;
        /// <summary>
        /// Share of the inward velocity returned as a bounce: removing (1 + 0.35) times the inward
        /// speed turns 10 toward a pole into 3.5 away from it.
        /// </summary>
        const float Restitution = 0.35f;
        /// <summary>
        /// Applied to horizontal velocity once per pole knocked down in one resolve, so felling two
        /// poles in one call keeps 0.81 of the speed.
        /// </summary>
        const float KnockdownDrag = 0.9f;
        /// <summary>
        /// Side of one square grid cell in source units; feet are bucketed by floor(x / 420) and
        /// floor(z / 420), so x = 900 lands in cell 2 and x = -10 in cell -1.
        /// </summary>
        const float CellSource = 420f;
        /// <summary>Source length of the falling pole.</summary>
        public const float LampLengthSource = 620f / 10f;

        /// <summary>
        /// Number of post kinds, matching PostKind and the sizes of _posts, _carIgnore and
        /// _darkened; codes whose kind is 0 to Kinds - 1 name posts.
        /// </summary>
        const int Kinds = 4;
        /// <summary>
        /// Kind field of a street lamp's code, one past the last post kind, so a code's top bits
        /// tell street lamps and posts apart.
        /// </summary>
        const int LampCode = 4;
        /// <summary>
        /// Public copy of LampCode for callers outside this class that build or test codes.
        /// </summary>
        public const int StreetLampCode = 4;
        /// <summary>
        /// Total shot force at which ShootPost fells a street lamp.
        /// </summary>
        const float PostGivesAt = 14f;

        // ---- The shared street-lamp meshes, rewritten as lamps fall ---------
        static Mesh _poleMesh, _bulbMesh;
        /// <summary>
        /// The collider shared by every street lamp; its instance ID is cached so CarIgnores and
        /// LaserFind can match a hit by ID, and 0 means none is bound.
        /// </summary>
        static MeshCollider _poleCollider;
        static int _poleColliderId;
        /// <summary>
        /// The pole's shared material, reused for fallen poles and for shot-off lanterns.
        /// </summary>
        static Material _poleMat;
        /// <summary>
        /// _poleV and _bulbV are the live vertex arrays edited when a lamp falls or loses its
        /// lantern; _poleV0 and _bulbV0 are rest copies taken at Bind and read for fallers and
        /// repairs. KnockDown writes metre positions into them.
        /// </summary>
        static Vector3[] _poleV, _bulbV, _poleV0, _bulbV0;
        /// <summary>
        /// One flag per street lamp, indexed like SwingStreetLamps.Lamps; null until Bind finds a
        /// pole mesh, and the lamp queries treat null as nothing to hit.
        /// </summary>
        static bool[] _down;
        /// <summary>
        /// _meshDirty asks Runner to write the vertex arrays back; _colliderDirty asks it to
        /// re-cook the pole collider after a delay.
        /// </summary>
        static bool _meshDirty, _colliderDirty;

        /// <summary>
        /// Each street lamp's bulb light position from before it was parked out of sight, keyed by
        /// lamp index, so a repair or relight can put it back; NetLantern also reads an entry here
        /// as "lantern already out".
        /// </summary>
        static readonly Dictionary<int, Vector3> _bulbWas = new Dictionary<int, Vector3>();
        /// <summary>
        /// The debris object spawned when a lamp's lantern was shot off, keyed by lamp index.
        /// </summary>
        static readonly Dictionary<int, GameObject> _lantern = new Dictionary<int, GameObject>();
        /// <summary>
        /// Rigidbodies of dropped lanterns, which Runner checks once a second and removes once they
        /// fall below the floor or are lost.
        /// </summary>
        static readonly List<Rigidbody> _dropped = new List<Rigidbody>();
        /// <summary>
        /// The loose faller spawned for each felled street lamp, so LaserFell can return it and
        /// RepairAll can destroy it.
        /// </summary>
        static readonly Dictionary<int, SwingLooseLamp> _faller = new Dictionary<int, SwingLooseLamp>();
        /// <summary>
        /// Street-lamp indices grouped by cell key; only Bind fills it.
        /// </summary>
        static readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();
        /// <summary>
        /// Shot force landed so far on each standing street lamp, cleared when it falls or is
        /// repaired.
        /// </summary>
        static readonly Dictionary<int, float> _shot = new Dictionary<int, float>();

        // POSTS — the traffic-light posts AND the park's, plaza's and lot's lamps —
        // each in ITS OWN list; a Post's INDEX is the identity.
        public enum PostKind { Signal, Park, Plaza, Lot }
        /// <summary>
        /// One post record: its foot in source space, its radius and top height in source units,
        /// the owner's own index passed to that owner's fell call, and whether it is down. Because
        /// it is a struct, changing a flag means reading the list entry, editing it and writing it
        /// back.
        /// </summary>
        struct Post { public Vector3 baseSource; public float radius, top; public int index; public bool down; }
        /// <summary>
        /// One list per PostKind, in enum order; a post's position in its list is what its code
        /// carries.
        /// </summary>
        static readonly List<Post>[] _posts = {
            new List<Post>(1024), new List<Post>(128), new List<Post>(64), new List<Post>(8) };
        /// <summary>
        /// Instance IDs of each kind's standing colliders, as given to AddPost, which CarIgnores
        /// and LaserFind match against.
        /// </summary>
        static readonly HashSet<int>[] _carIgnore = { new HashSet<int>(), new HashSet<int>(), new HashSet<int>(), new HashSet<int>() };
        /// <summary>
        /// Per kind, bulb index mapped to the position that bulb had before DarkenBulb parked it,
        /// used to relight it.
        /// </summary>
        static readonly Dictionary<int, Vector3>[] _darkened =
            { new Dictionary<int, Vector3>(), new Dictionary<int, Vector3>(), new Dictionary<int, Vector3>(), new Dictionary<int, Vector3>() };
        /// <summary>
        /// Post codes (kind &lt;&lt; 24 | list position) grouped by the same cell keys as _grid;
        /// EnsurePostGrid rebuilds it when _postGridDirty is set.
        /// </summary>
        static readonly Dictionary<long, List<int>> _postGrid = new Dictionary<long, List<int>>();
        static bool _postGridDirty;
        /// <summary>
        /// Largest post radius in the grid, used to widen every post search so a post whose circle
        /// reaches into the searched area from a neighbouring cell is still scanned.
        /// </summary>
        static float _postRadiusMax;
        /// <summary>
        /// Cut pieces per kind, indexed 0 to 4 so that the street lamps' kind, LampCode, has a list
        /// of its own.
        /// </summary>
        static readonly List<GameObject>[] _cuts =
            { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
        /// <summary>
        /// Scratch list of candidate codes that each ResolveBody call reuses.
        /// </summary>
        static readonly List<int> _cand = new List<int>(16);

        /// <summary>
        /// Cell key of a source-space point: the x cell goes in the high 32 bits, XORed with the z
        /// cell read as unsigned so a negative z cell spreads no sign bits into x. For example, x =
        /// 900 and z = -10 give cells 2 and -1, and the key (2 &lt;&lt; 32) ^ 0xFFFFFFFF. The
        /// search loops build the same key inline from cell numbers.
        /// </summary>
        static long Key(float x, float z) { return ((long)Mathf.FloorToInt(x / CellSource) << 32) ^ (uint)Mathf.FloorToInt(z / CellSource); }

        /// <summary>(Re)binds to the rebuilt floor's street-lamp meshes.</summary>
        public static void Bind(Transform root, GameObject poleGo, GameObject bulbGo)
        {
            // Fallers owned by a post kind (owner >= 0) survive the rebind; street-lamp fallers
            // and null entries are removed, walking backwards so RemoveAt skips nothing.
            var loose = SwingLooseLamp.All;
            for (int r = loose.Count - 1; r >= 0; r--)
            {
                if (loose[r] != null && loose[r].owner >= 0) continue;
                if (loose[r]) UnityEngine.Object.Destroy(loose[r].gameObject);
                loose.RemoveAt(r);
            }
            // The darkened record is emptied and then refilled from the park and plaza posts
            // (kinds 1 and 2) that are still down, the only kinds for which BulbOf gives a bulb;
            // DarkenBulb skips bulbs already at the parked height.
            for (int k = 0; k < _darkened.Length; k++) _darkened[k].Clear();
            for (int i = 1; i <= 2; i++)
                for (int j = 0; j < _posts[i].Count; j++)
                    if (_posts[i][j].down) DarkenBulb((PostKind)i, BulbOf((PostKind)i, _posts[i][j].index));
            // All street-lamp state is reset before the new meshes are read, so a missing pole
            // object or mesh leaves _down null and no street lamp can be hit, shot or found.
            ClearCuts(LampCode);
            _grid.Clear();
            _poleMesh = _bulbMesh = null; _poleCollider = null; _poleColliderId = 0;
            _bulbV0 = _bulbV = null; _poleV0 = _poleV = null; _down = null;
            _bulbWas.Clear();
            _lantern.Clear(); _faller.Clear(); _shot.Clear();
            if (!poleGo) return;
            // The mesh objects are shared, so the vertex writes later change what every street
            // lamp on this floor draws.
            _poleMesh = poleGo.GetComponent<MeshFilter>().sharedMesh;
            _poleCollider = poleGo.GetComponent<MeshCollider>();
            if (_poleCollider) _poleColliderId = _poleCollider.GetInstanceID();
            var rend = poleGo.GetComponent<MeshRenderer>();
            _poleMat = rend ? rend.sharedMaterial : null;
            if (bulbGo) _bulbMesh = bulbGo.GetComponent<MeshFilter>().sharedMesh;
            if (!_poleMesh) return;
            // The live arrays come from the meshes; the rest copies are cloned so that later
            // collapses never touch them.
            _poleV = _poleMesh.vertices; _poleV0 = (Vector3[])_poleV.Clone();
            _bulbV = _bulbMesh ? _bulbMesh.vertices : null;
            _bulbV0 = _bulbV?.Clone() as Vector3[];
            var lamps = SwingStreetLamps.Lamps;
            // Each lamp's foot goes into its grid cell; lamp i of SwingStreetLamps.Lamps matches
            // _down[i].
            _down = new bool[lamps.Count];
            for (int i = 0; i < lamps.Count; i++)
            {
                long k = Key(lamps[i].baseSource.x, lamps[i].baseSource.z);
                if (!_grid.TryGetValue(k, out var cell)) _grid[k] = cell = new List<int>(16);
                cell.Add(i);
            }
            // Creates the Runner if it doesn't exist yet.
            Runner.Ensure();
        }

        /// <summary>
        /// Circle of radius r against the car's box (halfW across, halfL along). The
        /// normal points AT the pole, for pushing the car away.
        /// </summary>
        static bool Contact(float bx, float bz, float fx, float fz, float halfW, float halfL, float px, float pz, float r, out float nx, out float nz, out float d, out bool inside)
        {
            // Works in the car's frame: the pole centre is projected onto ahead and right, clamped
            // to the box, and the distance from the clamped point decides contact.
            nx = nz = d = 0f;
            // The car's local basis (right, ahead) in the floor's source-space plane.
            float rx = -fz, rz = fx;
            float u = px - bx, c = pz - bz;
            float lx = u * fx + c * fz;       // ahead
            float lz = u * rx + c * rz;       // right
            // inside is set before the distance test, so callers get it whatever the function
            // returns.
            inside = Mathf.Abs(lx) <= halfL && Mathf.Abs(lz) <= halfW;
            float qx = Mathf.Clamp(lx, -halfL, halfL);
            float qz = Mathf.Clamp(lz, -halfW, halfW);
            float dx = lx - qx, dz = lz - qz;
            float s = dx * dx + dz * dz;
            // Worked case: a car at the origin facing +x with halfL 2 and halfW 1, and a pole at
            // (3, 0) with r 1.15. Then lx is 3, clamped to 2, and s = 1 < 1.3225, so d = 1 and the
            // normal is (1, 0), toward the pole.
            if (s >= r * r) return false;
            d = Mathf.Sqrt(s);
            float ux = d > 1e-4f ? dx / d : 0f;
            // Pole sits inside the box — still needs SOME consistent side;
            // "the short way out" keeps it deterministic.
            float uz = d > 1e-4f ? dz / d : (lz >= 0 ? 1f : -1f);
            // Turns the local unit offset back into world x and z.
            nx = fx * ux + rx * uz; nz = fz * ux + rz * uz;
            return true;
        }

        /// <summary>
        /// Pushes the car out of standing street lamps and posts, knocks down those hit
        /// at or above KnockdownSpeed and bumps loose lamps. True when something was knocked down.
        /// </summary>
        public static bool ResolveCar(ref Vector3 carW, ref Vector3 vel, float yaw, float halfW, float halfL, float speed, float heightSource = 0f)
        {
            // Forward and right come from yaw; this right equals Contact's (-fz, fx), so both
            // agree on which side is which.
            float fwdX = -Mathf.Sin(yaw), fwdZ = -Mathf.Cos(yaw);
            float rightX = Mathf.Cos(yaw), rightZ = -Mathf.Sin(yaw);
            // carR is the box's half-diagonal; a pole farther than carR plus its radius from the
            // car centre can't touch the box, and that bound limits both the cells scanned and the
            // poles passed to Contact.
            float carR = Mathf.Sqrt(halfW * halfW + halfL * halfL);
            float outR = carR + PoleRadius;
            var lamps = SwingStreetLamps.Lamps;
            bool hit = false;
            int cox = Mathf.FloorToInt((carW.x - outR) / CellSource), cex = Mathf.FloorToInt((carW.x + outR) / CellSource);
            int coz = Mathf.FloorToInt((carW.z - outR) / CellSource), cez = Mathf.FloorToInt((carW.z + outR) / CellSource);
            // Lamp cells are skipped until Bind has built _down and the grid.
            bool haveDown = _down != null && _grid.Count > 0;
            for (int gx = cox; gx <= cex; gx++)
            for (int gz = coz; gz <= cez; gz++)
            {
                if (!haveDown || !_grid.TryGetValue(((long)gx << 32) ^ (uint)gz, out var cell)) continue;
                for (int ci = 0; ci < cell.Count; ci++)
                {
                    int i = cell[ci];
                    if (_down[i]) continue;
                    Vector3 p = lamps[i].baseSource;
                    float dxp = p.x - carW.x, dzp = p.z - carW.z;
                    if (dxp * dxp + dzp * dzp > outR * outR) continue;
                    if (!Contact(carW.x, carW.z, fwdX, fwdZ, halfW, halfL, p.x, p.z, PoleRadius,
                             out float nx, out float nz, out float d, out bool inside)) continue;
                    // At knockdown speed the lamp falls and the car only loses speed; it is not
                    // pushed out, and the hit is reported.
                    if (speed >= KnockdownSpeed)
                    {
                        KnockDown(i, nx, nz, speed);
                        vel.x *= KnockdownDrag; vel.z *= KnockdownDrag;
                        hit = true; continue;
                    }
                    // The car is pushed out along the normal by the overlap plus 0.02: with d = 1
                    // and a radius of 1.15 it moves 0.17 away from the pole.
                    float pen = PoleRadius - d;
                    carW.x -= nx * (pen + 0.02f); carW.z -= nz * (pen + 0.02f);
                    // Only velocity heading into the pole is bounced; velocity already moving away
                    // is left as it is.
                    float vOut = vel.x * nx + vel.z * nz;
                    if (vOut > 0) { float kk = vOut * (1f + Restitution); vel.x -= nx * kk; vel.z -= nz * kk; }
                }
            }
            // The POSTS — traffic lights and the park's, plaza's and lot's lamps. One
            // the car stands above, or whose foot is above the car's top, is skipped.
            EnsurePostGrid();
            // Posts use their own radii, so the cell range is widened by the largest of them.
            if (_postGrid.Count > 0)
            {
                float pAll = carR + _postRadiusMax;
                int px0 = Mathf.FloorToInt((carW.x - pAll) / CellSource), px1 = Mathf.FloorToInt((carW.x + pAll) / CellSource);
                int pz0 = Mathf.FloorToInt((carW.z - pAll) / CellSource), pz1 = Mathf.FloorToInt((carW.z + pAll) / CellSource);
                for (int gx = px0; gx <= px1; gx++)
                for (int gz = pz0; gz <= pz1; gz++)
                {
                    if (!_postGrid.TryGetValue(((long)gx << 32) ^ (uint)gz, out var cell)) continue;
                    for (int ci = 0; ci < cell.Count; ci++)
                    {
                        int code = cell[ci];
                        // Codes carry the kind in the top bits and the list position in the low 24
                        // bits.
                        int kind = code >> 24, pi = code & 0xFFFFFF;
                        Post q = _posts[kind][pi];
                        // A post is skipped when it is down, when the car's y is above its top,
                        // or, when a height is given, when the car's top is still below its foot.
                        if (q.down || carW.y > q.top || (heightSource > 0f && carW.y + heightSource < q.baseSource.y)) continue;
                        float dxp = q.baseSource.x - carW.x, dzp = q.baseSource.z - carW.z;
                        float reach = carR + q.radius;
                        if (dxp * dxp + dzp * dzp > reach * reach) continue;
                        if (!Contact(carW.x, carW.z, fwdX, fwdZ, halfW, halfL, q.baseSource.x, q.baseSource.z, q.radius,
                                     out float qx, out float qz, out float d, out bool inside)) continue;
                        // A post whose centre lies inside the car's box is ignored rather than
                        // pushed against, unlike a street lamp, which takes the deterministic side
                        // from Contact.
                        if (inside) continue;
                        if (speed >= KnockdownSpeed)
                        {
                            KnockPost((PostKind)kind, pi, qx, qz, speed);
                            vel.x *= KnockdownDrag; vel.z *= KnockdownDrag;
                            hit = true; continue;
                        }
                        float ppen = q.radius - d;
                        carW.x -= qx * (ppen + 0.02f); carW.z -= qz * (ppen + 0.02f);
                        float vOut = vel.x * qx + vel.z * qz;
                        if (vOut > 0) { float kk = vOut * (1f + Restitution); vel.x -= qx * kk; vel.z -= qz * kk; }
                    }
                }
            }
            // Loose fallers are treated as flat segments: the point of the faller's source-space
            // segment closest to the car centre, clamped to its ends, is tested against the box
            // with PoleRadius.
            for (int i = 0; i < SwingLooseLamp.All.Count; i++)
            {
                var l = SwingLooseLamp.All[i];
                if (l == null || l.body == null) continue;
                // The point of the loose lamp's segment closest to the car.
                l.SegmentSource(out Vector3 from, out Vector3 to);
                float lx = to.x - from.x, lz = to.z - from.z, len2 = lx * lx + lz * lz;
                // along is the projection parameter clamped to 0..1; a car centre beyond the "to"
                // end gives 1, so the end point is used, and a segment of near-zero length uses
                // "from".
                float along = len2 > 1e-6f ? Mathf.Clamp01(((carW.x - from.x) * lx + (carW.z - from.z) * lz) / len2) : 0f;
                float nx0 = from.x + lx * along, nz0 = from.z + lz * along;
                float ddx = nx0 - carW.x, ddz = nz0 - carW.z;
                if (ddx * ddx + ddz * ddz > outR * outR) continue;
                float fx = ddx * fwdX + ddz * fwdZ, rz = ddx * rightX + ddz * rightZ;
                float la = Mathf.Clamp(fx, -halfL, halfL), lb = Mathf.Clamp(rz, -halfW, halfW);
                float dx = fx - la, dz = rz - lb;
                float s = dx * dx + dz * dz;
                if (s >= PoleRadius * PoleRadius) continue;
                float d = Mathf.Sqrt(s);
                float ux = d > 1e-4f ? dx / d : 0f;
                float uz = d > 1e-4f ? dz / d : (rz >= 0 ? 1f : -1f);
                float qx = fwdX * ux + rightX * uz, qz = fwdZ * ux + rightZ * uz;
                // Each touched faller gets the contact point and the direction toward it; the car
                // loses 0.3% of its horizontal speed per faller, is not pushed out, and the result
                // is unchanged.
                l.Bump(new Vector3(nx0, 0f, nz0), new Vector3(qx, 0f, qz), speed);
                vel.x *= 0.997f; vel.z *= 0.997f;
            }
            return hit;
        }

        /// <summary>
        /// Drops every post of one kind: its loose fallers and cut pieces go and its
        /// darkened bulbs are lit again.
        /// </summary>
        public static void ClearPosts(PostKind kind)
        {
            // This kind's fallers are removed from SwingLooseLamp.All, and nulls are dropped on
            // the way; objects are destroyed only in play mode, but their entries are removed
            // either way.
            int w = (int)kind;
            var outs = SwingLooseLamp.All;
            for (int r = outs.Count - 1; r >= 0; r--)
            {
                if (outs[r] == null) { outs.RemoveAt(r); continue; }
                if (outs[r].owner != w) continue;
                if (Application.isPlaying) UnityEngine.Object.Destroy(outs[r].gameObject);
                outs.RemoveAt(r);
            }
            // Only bulbs still at the parked height get their remembered position back, so a bulb
            // moved since then is left alone.
            var bulbsP = SwingStreetLamps.BulbsSource;
            foreach (var kv in _darkened[w])
                if (kv.Key >= 0 && kv.Key < bulbsP.Count && bulbsP[kv.Key].y < -100000f) bulbsP[kv.Key] = kv.Value;
            _darkened[w].Clear();
            // Removing the posts makes every code of this kind stale, so the grid is marked for
            // rebuild and the ignored colliders are forgotten too.
            _posts[w].Clear(); _carIgnore[w].Clear(); _postGridDirty = true;
            ClearCuts(w);
        }

        /// <summary>
        /// The counterpart of ClearPosts: every post of one kind stands again, its
        /// fallers and cut pieces go and its bulbs are lit again.
        /// </summary>
        public static void StandPosts(PostKind kind)
        {
            // Does the same removal and relighting as ClearPosts, but the posts stay listed and
            // only their down flags are reset, so existing codes and the grid still name the same
            // posts.
            int w = (int)kind;
            var outs = SwingLooseLamp.All;
            for (int r = outs.Count - 1; r >= 0; r--)
            {
                if (outs[r] == null) { outs.RemoveAt(r); continue; }
                if (outs[r].owner != w) continue;
                if (Application.isPlaying) UnityEngine.Object.Destroy(outs[r].gameObject);
                outs.RemoveAt(r);
            }
            var bulbs = SwingStreetLamps.BulbsSource;
            foreach (var kv in _darkened[w])
                if (kv.Key >= 0 && kv.Key < bulbs.Count && bulbs[kv.Key].y < -100000f) bulbs[kv.Key] = kv.Value;
            _darkened[w].Clear();
            var list = _posts[w];
            for (int i = 0; i < list.Count; i++)
            {
                var q = list[i];
                // The edited struct copy is written back after its flag is cleared.
                if (q.down) { q.down = false; list[i] = q; }
            }
            ClearCuts(w);
        }

        /// <summary>
        /// Registers one post. Its code will be kind &lt;&lt; 24 | its position in the kind's list,
        /// while index is the owner's own number, passed back in KnockPost. top is the foot's y
        /// plus the given height, and the standing collider, if any, joins the kind's ignore set.
        /// The grid is only marked, so many adds cost one rebuild.
        /// </summary>
        public static void AddPost(PostKind kind, Vector3 baseSource, float radiusSource, float heightSource, int index, Collider standing)
        {
            _posts[(int)kind].Add(new Post { baseSource = baseSource, radius = radiusSource, top = baseSource.y + heightSource, index = index });
            if (standing != null) _carIgnore[(int)kind].Add(standing.GetInstanceID());
            _postGridDirty = true;
        }

        /// <summary>
        /// When dirty, rebuilds the whole post grid from all four lists; posts that are down stay
        /// in it and are filtered out at query time.
        /// </summary>
        static void EnsurePostGrid()
        {
            if (!_postGridDirty) return;
            _postGridDirty = false; _postGrid.Clear(); _postRadiusMax = 0f;
            for (int k = 0; k < Kinds; k++)
                for (int i = 0; i < _posts[k].Count; i++)
                {
                    var q = _posts[k][i];
                    long key = Key(q.baseSource.x, q.baseSource.z);
                    if (!_postGrid.TryGetValue(key, out var cell)) _postGrid[key] = cell = new List<int>(8);
                    cell.Add((k << 24) | i);
                    _postRadiusMax = Mathf.Max(_postRadiusMax, q.radius);
                }
        }

        /// <summary>True for colliders a driving body must never test: the street lamps'
        /// shared pole collider and the posts' standing colliders.</summary>
        public static bool CarIgnores(Collider col)
        {
            // Null gives false; a pole collider ID of 0 means none is bound, so it never matches.
            if (col == null) return false;
            int id = col.GetInstanceID();
            if (_poleColliderId != 0 && id == _poleColliderId) return true;
            for (int k = 0; k < Kinds; k++)
                if (_carIgnore[k].Contains(id)) return true;
            return false;
        }

        /// <summary>Replicated knock-down — the code is kind &lt;&lt; 24 | index (LampCode
        /// for a street lamp). False = the pole isn't there HERE.</summary>
        public static bool NetKnock(int code, float nx, float nz, float speed)
        {
            // For street lamps, false means this side has no such lamp bound; KnockDown itself
            // ignores one already down, so a repeated message changes nothing.
            int kind = code >> 24, i = code & 0xFFFFFF;
            if (kind == LampCode)
            {
                if (_down == null || SwingStreetLamps.Lamps == null || i >= _down.Length) return false;
                KnockDown(i, nx, nz, speed);
                return true;
            }
            if (kind < 0 || kind >= Kinds) return true;               // a kind this build lacks
            // A post position beyond the local list gives false; KnockPost ignores posts that are
            // already down.
            if (i >= _posts[kind].Count) return false;
            KnockPost((PostKind)kind, i, nx, nz, speed);
            return true;
        }

        /// <summary>Replicated lantern shot. A lamp whose bulb is already out, or that has
        /// fallen, is left as it is.</summary>
        public static bool NetLantern(int i, Vector3 along)
        {
            // Returns false only when lamps or bulb vertices aren't bound; an out-of-range index,
            // a lantern already out (its key is in _bulbWas) or a fallen lamp each return true
            // with nothing changed.
            var lamps = SwingStreetLamps.Lamps;
            if (lamps == null || _bulbV == null) return false;
            if (i < 0 || i >= lamps.Count || _bulbWas.ContainsKey(i))
                return true;
            if (_down != null && i < _down.Length && _down[i]) return true;
            ShootLantern(i, along);
            return true;
        }

        /// <summary>Knocks a standing post down — what KnockDown does for a street lamp,
        /// per kind.</summary>
        static void KnockPost(PostKind kind, int i, float nx, float nz, float speed)
        {
            var list = _posts[(int)kind];
            // A second knock on a post that is already down returns before broadcasting, so each
            // fall is sent once.
            if (i < 0 || i >= list.Count || list[i].down) return;
            var q = list[i]; q.down = true; list[i] = q;
            // The broadcast carries the list position, while the owner's fell call gets q.index,
            // the owner's own number.
            SwingNet.PostDown((int)kind << 24 | i, nx, nz, speed);
            switch (kind)
            {
                case PostKind.Signal: SwingTrafficLights.Fell(q.index, nx, nz, speed); break;
                case PostKind.Park: SwingCentralPark.FellLamp(q.index, nx, nz, speed); break;
                case PostKind.Plaza: SwingPocketPlaza.FellLamp(q.index, nx, nz, speed); break;
                case PostKind.Lot: SwingLotFill.FellPole(q.index, nx, nz, speed); break;
            }
        }

        /// <summary>
        /// The loose pole a felled post becomes, owned by its kind and adopted by the replay.
        /// </summary>
        public static SwingLooseLamp SpawnPostFaller(PostKind kind, Mesh mesh, Material mat, Vector3 footMetres, float lengthSource,
                                                       float radiusSource, float nx, float nz, float speed, IList<Transform> parts)
        {
            // owner is set to the kind's number, so ClearPosts, StandPosts and LaserFell can find
            // this faller, and Bind and RepairAll keep it.
            var lamp = SwingLooseLamp.Spawn(mesh, mat, footMetres, lengthSource, radiusSource, new Vector3(nx, 0f, nz), speed, parts);
            lamp.owner = (int)kind;
            SwingReplay.Adopt(lamp.gameObject);
            return lamp;
        }

        /// <summary>
        /// Black OUT the post's own lit bulb — parked far below, its position remembered
        /// for a later relight.
        /// </summary>
        public static void DarkenBulb(PostKind kind, int bulbIndex)
        {
            var bulbs = SwingStreetLamps.BulbsSource;
            // An out-of-range index, or a bulb already parked (y below -100000), is ignored, so a
            // second darken can't record the parked position as the one to restore.
            if (bulbIndex < 0 || bulbIndex >= bulbs.Count || bulbs[bulbIndex].y < -100000f) return;
            _darkened[(int)kind][bulbIndex] = bulbs[bulbIndex];
            bulbs[bulbIndex] = new Vector3(0f, -1e6f, 0f);
        }

        /// <summary>The bulb index of one post's own lit bulb — only the park's and the
        /// plaza's lamps have one.</summary>
        static int BulbOf(PostKind kind, int index)
        {
            // Signal and lot posts get -1, which DarkenBulb rejects.
            switch (kind)
            {
                case PostKind.Plaza: return SwingStreetLamps.PlazaBulb(index);
                case PostKind.Park: return SwingStreetLamps.ParkBulb(index);
                default: return -1;
            }
        }

        /// <summary>
        /// Every TRIANGLE of a baked triangle range that uses only this slice's
        /// vertices, re-based to the slice.
        /// </summary>
        public static Mesh Slice(Vector3[] verts, int[] tris, int v0, int vn, Vector3 origin, string name)
        {
            // Copies vn vertices starting at v0, shifted so that origin becomes the slice's zero.
            var v = new Vector3[Mathf.Max(0, vn)];
            for (int i = 0; i < v.Length; i++) v[i] = verts[v0 + i] - origin;
            var t = new List<int>(vn * 6);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                // Indices are made slice-relative, and the uint casts turn a negative result into
                // a huge value, so one comparison per index checks 0 <= x < vn. With v0 = 100 and
                // vn = 8, triangle (101, 102, 107) becomes (1, 2, 7) and is kept, while an index
                // of 99 or 108 drops its triangle.
                int a = tris[i] - v0, b = tris[i + 1] - v0, c = tris[i + 2] - v0;
                if ((uint)a < (uint)vn && (uint)b < (uint)vn && (uint)c < (uint)vn)
                { t.Add(a); t.Add(b); t.Add(c); }
            }
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            // Normals and bounds are computed from the slice alone.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // ---- Lasers and shots ------------------------------------------------

        /// <summary>The lamp or post a laser hit on <paramref name="col"/> at
        /// <paramref name="at"/> (metres) belongs to, as kind &lt;&lt; 24 | index.</summary>
        public static bool LaserFind(Collider col, Vector3 at, out int code)
        {
            code = -1;
            if (col == null) return false;
            int id = col.GetInstanceID();
            // The hit point in source units is used for the grid and post feet; the street-lamp
            // box test below uses the metre point directly, like the vertex arrays.
            Vector3 src = at * U;
            if (_poleColliderId != 0 && id == _poleColliderId && _poleV != null && _down != null)
            {
                // The shared pole collider: the nearest standing lamp whose own vertex box
                // lies within a metre of the hit.
                var lamps = SwingStreetLamps.Lamps;
                // best starts at 1, so a lamp whose box is a metre or more from the hit is never
                // chosen.
                float best = 1f;
                for (int gx = -1; gx <= 1; gx++)
                for (int gz = -1; gz <= 1; gz++)
                {
                    // Searches the hit's cell and its eight neighbours.
                    if (!_grid.TryGetValue(Key(src.x + gx * CellSource, src.z + gz * CellSource), out var cell)) continue;
                    for (int ci = 0; ci < cell.Count; ci++)
                    {
                        int i = cell[ci];
                        if (i >= _down.Length || _down[i] || i >= lamps.Count) continue;
                        var lamp = lamps[i];
                        // Each lamp's box is built from its live vertices, which a collapse would
                        // shrink to the foot; lamps already down have been skipped.
                        if (lamp.poleVN < 4 || lamp.poleV0 + lamp.poleVN > _poleV.Length) continue;
                        Vector3 lo = _poleV[lamp.poleV0], hi = lo;
                        for (int v = lamp.poleV0 + 1; v < lamp.poleV0 + lamp.poleVN; v++)
                        {
                            lo = Vector3.Min(lo, _poleV[v]);
                            hi = Vector3.Max(hi, _poleV[v]);
                        }
                        // Clamping the hit into the box gives the box's nearest point, so this is
                        // the distance to the box, and 0 when the hit is inside it.
                        float dist = (Vector3.Max(lo, Vector3.Min(hi, at)) - at).magnitude;
                        if (dist < best) { best = dist; code = LampCode << 24 | i; }
                    }
                }
                return code >= 0;
            }
            // For post colliders, the first kind that claims the collider decides the result, even
            // when no post in its list matches.
            for (int k = 0; k < Kinds; k++)
            {
                int signal = -1;
                bool mine = _carIgnore[k].Contains(id);
                // A traffic-light collider that isn't in the ignore set can still be recognised
                // through SwingTrafficLights.SignalOf, and then the post is picked by the owner's
                // index rather than by distance.
                if (!mine && k == 0)
                {
                    signal = SwingTrafficLights.SignalOf(col.transform);
                    mine = signal >= 0;
                }
                if (!mine) continue;
                var list = _posts[k];
                int found = -1;
                float bestD = float.MaxValue;
                for (int j = 0; j < list.Count; j++)
                {
                    var q = list[j];
                    if (signal >= 0)
                    {
                        if (q.index != signal) continue;
                        found = j; bestD = 0f;
                        break;
                    }
                    float dx = q.baseSource.x - src.x, dz = q.baseSource.z - src.z;
                    float d2 = dx * dx + dz * dz;
                    if (d2 < bestD) { bestD = d2; found = j; }
                }
                if (found < 0 || list[found].down) return false;
                // Without a signal match, the nearest foot must lie within the post's radius plus
                // 1.5 m, measured in source units.
                float reach = list[found].radius + 1.5f * U;
                if (signal < 0 && bestD > reach * reach) return false;
                code = k << 24 | found;
                return true;
            }
            // A small static collider near a post's foot — one of its dressing pieces.
            if (col.attachedRigidbody != null) return false;
            Vector3 size = col.bounds.size;
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) > 3f) return false;
            EnsurePostGrid();
            // Only posts in the hit's own cell are considered.
            if (!_postGrid.TryGetValue(Key(src.x, src.z), out var near)) return false;
            float bestN = float.MaxValue;
            for (int ci = 0; ci < near.Count; ci++)
            {
                int pc = near[ci];
                int kind = pc >> 24, pi = pc & 0xFFFFFF;
                // Signal posts (kind 0) are left out here. The hit must lie between 0.2 m below
                // the foot and 1.2 m above the top, and within the radius plus 0.6 m of the foot;
                // the nearest such post wins.
                if (kind == 0 || pi >= _posts[kind].Count) continue;
                var q = _posts[kind][pi];
                if (q.down || src.y > q.top + 1.2f * U || src.y < q.baseSource.y - 0.2f * U) continue;
                float dx = q.baseSource.x - src.x, dz = q.baseSource.z - src.z;
                float d2 = dx * dx + dz * dz;
                float reach = q.radius + 0.6f * U;
                if (d2 > reach * reach || d2 >= bestN) continue;
                bestN = d2; code = pc;
            }
            return code >= 0;
        }

        /// <summary>Every standing lamp and post whose foot lies in the box lo..hi (metres).
        /// A box spanning more than 36 cells yields nothing.</summary>
        public static void LaserNear(Vector3 lo, Vector3 hi, List<int> codes)
        {
            codes.Clear();
            // The metre box becomes source units, and then cell ranges.
            Vector3 a = lo * U, b = hi * U;
            int x0 = Mathf.FloorToInt(a.x / CellSource), x1 = Mathf.FloorToInt(b.x / CellSource);
            int z0 = Mathf.FloorToInt(a.z / CellSource), z1 = Mathf.FloorToInt(b.z / CellSource);
            // More than 36 cells, such as a 7 × 6 span, returns with the list empty; a 6 × 6 span
            // is still scanned.
            if ((long)(x1 - x0 + 1) * (long)(z1 - z0 + 1) > 36L) return;
            EnsurePostGrid();
            var lamps = SwingStreetLamps.Lamps;
            for (int gx = x0; gx <= x1; gx++)
            for (int gz = z0; gz <= z1; gz++)
            {
                // The cell centre is passed through Key, which maps it back to cell (gx, gz).
                float cx = (gx + 0.5f) * CellSource, cz = (gz + 0.5f) * CellSource;
                if (_down != null && _grid.TryGetValue(Key(cx, cz), out var cell))
                {
                    for (int ci = 0; ci < cell.Count; ci++)
                    {
                        int i = cell[ci];
                        if (i >= _down.Length || _down[i] || i >= lamps.Count) continue;
                        Vector3 p = lamps[i].baseSource;
                        // Only feet inside the box, edges included, are added, lamps before posts
                        // within each cell.
                        if (p.x >= a.x && p.x <= b.x && p.z >= a.z && p.z <= b.z) codes.Add(LampCode << 24 | i);
                    }
                }
                if (_postGrid.TryGetValue(Key(cx, cz), out var posts))
                {
                    for (int ci = 0; ci < posts.Count; ci++)
                    {
                        int pc = posts[ci];
                        int kind = pc >> 24, pi = pc & 0xFFFFFF;
                        if (pi >= _posts[kind].Count) continue;
                        var q = _posts[kind][pi];
                        if (!q.down && q.baseSource.x >= a.x && q.baseSource.x <= b.x && q.baseSource.z >= a.z && q.baseSource.z <= b.z)
                            codes.Add(pc);
                    }
                }
            }
        }

        /// <summary>The upright axis of a lamp or post, foot to top, in metres.</summary>
        public static bool LaserAxis(int code, out Vector3 foot, out Vector3 top)
        {
            foot = top = Vector3.zero;
            int kind = code >> 24, i = code & 0xFFFFFF;
            // A street lamp's top is its foot plus LampLengthSource / U, which is 62 / 6.76, about
            // 9.17 m.
            if (kind == LampCode)
            {
                var lamps = SwingStreetLamps.Lamps;
                if (lamps == null || i >= lamps.Count) return false;
                foot = lamps[i].baseSource / U;
                top = foot + Vector3.up * (LampLengthSource / U);
                return true;
            }
            if (kind < 0 || kind >= Kinds || i >= _posts[kind].Count) return false;
            var q = _posts[kind][i];
            foot = q.baseSource / U;
            // A post's top uses its stored top height, at the foot's x and z.
            top = new Vector3(q.baseSource.x, q.top, q.baseSource.z) / U;
            return true;
        }

        /// <summary>TRUE while the lamp or post is still standing.</summary>
        public static bool LaserStanding(int code)
        {
            // An unbound lamp set or an out-of-range index counts as not standing.
            int kind = code >> 24, i = code & 0xFFFFFF;
            if (kind == LampCode)
                return _down != null && i >= 0 && i < _down.Length && !_down[i];
            return kind >= 0 && kind < Kinds && i >= 0 && i < _posts[kind].Count && !_posts[kind][i].down;
        }

        /// <summary>The standing collider a code's street lamp shares; null for posts.</summary>
        public static Collider LaserStood(int code)
        {
            // Only street lamps share a collider; posts return null.
            if (code >> 24 != LampCode) return null;
            return _poleCollider;
        }

        /// <summary>Fells a standing lamp or post along the laser and returns its faller.</summary>
        public static SwingLooseLamp LaserFell(int code, Vector3 along)
        {
            int kind = code >> 24, i = code & 0xFFFFFF;
            // The laser direction is flattened, and a nearly vertical one falls back to +z before
            // normalising.
            Vector3 dir = new Vector3(along.x, 0f, along.z);
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            dir.Normalize();
            if (kind == LampCode)
            {
                if (_down == null || i < 0 || i >= _down.Length || _down[i]) return null;
                // Felled with speed 0; the faller is read back from _faller, which holds nothing
                // when SpawnFaller returned null.
                KnockDown(i, dir.x, dir.z, 0f);
                return _faller.TryGetValue(i, out var fell) ? fell : null;
            }
            if (!LaserStanding(code)) return null;
            var all = SwingLooseLamp.All;
            // A faller spawned while KnockPost runs is appended to SwingLooseLamp.All; the newest
            // entry of this kind past the old count is returned, or null if none was added.
            int before = all.Count;
            KnockPost((PostKind)kind, i, dir.x, dir.z, 0f);
            for (int j = all.Count - 1; j >= before && j >= 0; j--)
                if (all[j] != null && all[j].owner == kind) return all[j];
            return null;
        }

        /// <summary>Records a cut piece of a lamp or post so a clear or repair removes it.</summary>
        public static void AddCut(int code, GameObject piece)
        {
            int kind = code >> 24;
            // Pieces go in the list for the code's kind, with street lamps in list 4; null pieces
            // and unknown kinds are dropped.
            if (piece != null && kind >= 0 && kind < _cuts.Length) _cuts[kind].Add(piece);
        }

        static void ClearCuts(int kind)
        {
            // Destroys pieces only in play mode, but always empties the list.
            if (kind < 0 || kind >= _cuts.Length) return;
            var list = _cuts[kind];
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && Application.isPlaying) UnityEngine.Object.Destroy(list[i]);
            list.Clear();
        }

        /// <summary>
        /// Sweeps a body's box from <paramref name="from"/> to <paramref name="pos"/> through
        /// the standing lamps and posts: the first one met is pushed out of (or knocked down
        /// at KnockdownSpeed). One the body already overlaps at its start is ignored.
        /// </summary>
        public static bool ResolveBody(Vector3 from, ref Vector3 pos, ref Vector3 lv, float fwdX, float fwdZ, float halfW, float halfL, float heightSource)
        {
            // The post grid must be current before the emptiness check below.
            EnsurePostGrid();
            bool haveLamps = _down != null && _grid.Count > 0;
            if (!haveLamps && _postGrid.Count == 0) return false;
            // reach pads the swept path by the half-diagonal plus the larger of the lamp and post
            // radii.
            float reach = Mathf.Sqrt(halfW * halfW + halfL * halfL) + Mathf.Max(PoleRadius, _postRadiusMax);
            float minX = Mathf.Min(from.x, pos.x) - reach, maxX = Mathf.Max(from.x, pos.x) + reach;
            float minZ = Mathf.Min(from.z, pos.z) - reach, maxZ = Mathf.Max(from.z, pos.z) + reach;
            int x0 = Mathf.FloorToInt(minX / CellSource), x1 = Mathf.FloorToInt(maxX / CellSource);
            int z0 = Mathf.FloorToInt(minZ / CellSource), z1 = Mathf.FloorToInt(maxZ / CellSource);
            // The body occupies lowY to highY over the move. Lamps span foot to foot plus
            // LampLengthSource, posts span foot to top, and only those that overlap become
            // candidates.
            float lowY = Mathf.Min(from.y, pos.y), highY = Mathf.Max(from.y, pos.y) + heightSource;
            float mx = pos.x - from.x, mz = pos.z - from.z;
            _cand.Clear();
            var lamps = SwingStreetLamps.Lamps;
            for (int gx = x0; gx <= x1; gx++)
            for (int gz = z0; gz <= z1; gz++)
            {
                long key = ((long)gx << 32) ^ (uint)gz;
                if (haveLamps && _grid.TryGetValue(key, out var cell))
                {
                    for (int ci = 0; ci < cell.Count; ci++)
                    {
                        int i = cell[ci];
                        if (_down[i]) continue;
                        Vector3 p = lamps[i].baseSource;
                        if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ || lowY > p.y + LampLengthSource || highY < p.y) continue;
                        _cand.Add(LampCode << 24 | i);
                    }
                }
                if (_postGrid.TryGetValue(key, out var posts))
                {
                    for (int ci = 0; ci < posts.Count; ci++)
                    {
                        var q = _posts[posts[ci] >> 24][posts[ci] & 0xFFFFFF];
                        if (q.down || q.baseSource.x < minX || q.baseSource.x > maxX || q.baseSource.z < minZ || q.baseSource.z > maxZ
                            || lowY > q.top || highY < q.baseSource.y) continue;
                        _cand.Add(posts[ci]);
                    }
                }
            }
            // Candidates that already overlap the box's centre at the start are marked -1 and
            // never tested, so a body that begins over a pole can drive off it.
            if (_cand.Count == 0) return false;
            for (int c = 0; c < _cand.Count; c++)
            {
                Candidate(_cand[c], out float cx, out float cz, out float cr);
                Contact(from.x, from.z, fwdX, fwdZ, halfW, halfL, cx, cz, cr, out _, out _, out _, out bool inside);
                if (inside) _cand[c] = -1;
            }
            bool hit = false;
            // Samples the straight path at most 0.75 source units apart, with 1 to 48 samples: a
            // move of 10 gives ceil(13.3) = 14 samples, and a move of 100 is capped at 48.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(mx * mx + mz * mz) / 0.75f), 1, 48);
            for (int s = 1; s <= steps; s++)
            {
                float t = (float)s / steps;
                float sx = from.x + mx * t, sz = from.z + mz * t;
                for (int c = 0; c < _cand.Count; c++)
                {
                    int code = _cand[c];
                    if (code < 0) continue;
                    // A candidate found already down is dropped.
                    if (CandidateDown(code)) { _cand[c] = -1; continue; }
                    Candidate(code, out float px, out float pz, out float r);
                    if (!Contact(sx, sz, fwdX, fwdZ, halfW, halfL, px, pz, r, out float nx, out float nz, out float d, out bool inside)) continue;
                    // A pole that comes inside the box partway is dropped rather than resolved.
                    if (inside) { _cand[c] = -1; continue; }
                    float vOut = lv.x * nx + lv.z * nz;
                    // Only motion into the pole counts; contact while moving away is passed
                    // through.
                    if (vOut <= 0f) continue;
                    hit = true;
                    float flat = Mathf.Sqrt(lv.x * lv.x + lv.z * lv.z);
                    // Knockdown uses the body's horizontal speed from lv, not a passed value, and
                    // the sweep goes on with the reduced velocity.
                    if (flat >= KnockdownSpeed)
                    {
                        if (code >> 24 == LampCode) KnockDown(code & 0xFFFFFF, nx, nz, flat);
                        else KnockPost((PostKind)(code >> 24), code & 0xFFFFFF, nx, nz, flat);
                        lv.x *= KnockdownDrag; lv.z *= KnockdownDrag;
                        _cand[c] = -1;
                        continue;
                    }
                    // Below knockdown speed, the first contact ends the sweep: the body is set at
                    // that sample, pushed out by the overlap plus 0.02, its velocity is bounced,
                    // and the call returns true.
                    float pen = r - d;
                    pos.x = sx - nx * (pen + 0.02f); pos.z = sz - nz * (pen + 0.02f);
                    float kk = vOut * (1f + Restitution);
                    lv.x -= nx * kk; lv.z -= nz * kk;
                    return true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Decodes a candidate into centre and radius without range checks, so codes must come from
        /// the grids.
        /// </summary>
        static void Candidate(int code, out float x, out float z, out float r)
        {
            int kind = code >> 24, i = code & 0xFFFFFF;
            if (kind == LampCode)
            {
                Vector3 p = SwingStreetLamps.Lamps[i].baseSource;
                x = p.x; z = p.z; r = PoleRadius;
                return;
            }
            var q = _posts[kind][i];
            x = q.baseSource.x; z = q.baseSource.z; r = q.radius;
        }

        /// <summary>
        /// A street lamp counts as down when _down is missing or too short for it.
        /// </summary>
        static bool CandidateDown(int code)
        {
            int kind = code >> 24, i = code & 0xFFFFFF;
            if (kind == LampCode) return _down == null || i >= _down.Length || _down[i];
            return _posts[kind][i].down;
        }

        /// <summary>Knocks a street lamp down: a loose faller takes its place, its pole and
        /// bulb vertices collapse to its foot and its light goes out.</summary>
        static void KnockDown(int i, float nx, float nz, float speed)
        {
            // Returns with no effect when unbound, out of range or already down, so each fall is
            // broadcast once.
            if (_down == null || i < 0 || i >= _down.Length || _down[i]) return;
            _down[i] = true;
            SwingNet.PostDown(LampCode << 24 | i, nx, nz, speed);
            var lamp = SwingStreetLamps.Lamps[i];
            // The faller is built from the rest vertices, before the live ones collapse.
            var fell = SpawnFaller(lamp, nx, nz, speed);
            if (fell != null) _faller[i] = fell;
            Vector3 foot = lamp.baseSource / U;
            // Every pole and bulb vertex of this lamp moves to its foot in metres, so its
            // triangles become zero-sized in the shared mesh.
            for (int v = lamp.poleV0; v < lamp.poleV0 + lamp.poleVN; v++) _poleV[v] = foot;
            if (_bulbV != null)
                for (int v = lamp.bulbV0; v < lamp.bulbV0 + lamp.bulbVN; v++) _bulbV[v] = foot;
            var bulbs = SwingStreetLamps.BulbsSource;
            if (lamp.bulbIndex >= 0 && lamp.bulbIndex < bulbs.Count)
            {
                // The light position is stored only if it isn't parked already, so a lamp whose
                // lantern was shot off keeps its first position for repair.
                if (bulbs[lamp.bulbIndex].y > -100000f) _bulbWas[i] = bulbs[lamp.bulbIndex];
                bulbs[lamp.bulbIndex] = new Vector3(0f, -1e6f, 0f);
            }
            _meshDirty = true;
            // Both mesh and collider need rewriting; Runner does both, the collider after its
            // delay.
            _colliderDirty = true;
            Runner.Ensure();
        }

        /// <summary>Adds a shot's force to a street lamp; once enough has landed it falls
        /// along the shot.</summary>
        public static void ShootPost(int lampIndex, Vector3 alongUnity, float force)
        {
            if (lampIndex < 0 || SwingStreetLamps.Lamps == null || lampIndex >= SwingStreetLamps.Lamps.Count) return;
            if (_down != null && lampIndex < _down.Length && _down[lampIndex]) return;
            _shot.TryGetValue(lampIndex, out float taken);
            // Each hit adds at least 0.5: hits of force 3 reach 14 on the fifth (15), and weak
            // hits need 28.
            float total = taken + Mathf.Max(0.5f, force);
            _shot[lampIndex] = total;
            SwingSfx.BulletImpact(SwingStreetLamps.Lamps[lampIndex].baseSource / U + Vector3.up * 1.2f, SwingSfx.Surface.Steel, 0.7f);
            if (total < PostGivesAt) return;
            _shot.Remove(lampIndex);
            Vector3 dir = alongUnity;
            dir.y = 0f;
            // With no horizontal part, a random direction is used; KnockDown reads only its x and
            // z.
            if (dir.sqrMagnitude < 1e-4f) dir = Random.insideUnitSphere;
            dir.Normalize();
            // Falls with a speed of 26.
            KnockDown(lampIndex, dir.x, dir.z, 26f);
        }

        /// <summary>Shoots a street lamp's lantern off: the bulb goes dark and a small
        /// piece of debris drops from where it hung.</summary>
        public static void ShootLantern(int lampIndex, Vector3 alongUnity)
        {
            var lamps = SwingStreetLamps.Lamps;
            if (lamps == null || lampIndex < 0 || lampIndex >= lamps.Count) return;
            if (_down != null && lampIndex < _down.Length && _down[lampIndex]) return;
            var lamp = lamps[lampIndex];
            // Needs bound bulb vertices, and at least 4 of them for this lamp.
            if (_bulbV == null || lamp.bulbVN < 4) return;
            Vector3 centre = Vector3.zero;
            // The centre is the mean of the lamp's live bulb vertices, in metres.
            for (int v = lamp.bulbV0; v < lamp.bulbV0 + lamp.bulbVN; v++) centre += _bulbV[v];
            centre /= lamp.bulbVN;
            // A centre at the origin returns with nothing changed.
            if (centre.sqrMagnitude < 1e-6f) return;
            // The shot is broadcast before the local changes are made.
            SwingNet.LanternShot(lampIndex, alongUnity);
            Vector3 foot = lamp.baseSource / U;
            // Only the bulb collapses to the foot; the pole stays, and the light is parked as in
            // KnockDown.
            for (int v = lamp.bulbV0; v < lamp.bulbV0 + lamp.bulbVN; v++) _bulbV[v] = foot;
            var bulbs = SwingStreetLamps.BulbsSource;
            if (lamp.bulbIndex >= 0 && lamp.bulbIndex < bulbs.Count)
            {
                if (bulbs[lamp.bulbIndex].y > -100000f) _bulbWas[lampIndex] = bulbs[lamp.bulbIndex];
                bulbs[lamp.bulbIndex] = new Vector3(0f, -1e6f, 0f);
            }
            // Only the mesh changes here, so the collider is not re-cooked.
            _meshDirty = true;
            Runner.Ensure();
            var go = new GameObject("FallenLantern", typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider), typeof(Rigidbody));
            go.transform.position = centre;
            go.transform.rotation = Random.rotation;
            // Scale of 1.5 × 3 × 1.5 source units, converted to metres.
            go.transform.localScale = new Vector3(1.5f, 3f, 1.5f) / U;
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _poleMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var rb = go.GetComponent<Rigidbody>();
            rb.mass = 6f;
            // The kick follows the shot direction, or a random one; its vertical part is made
            // non-negative and scaled by ScrapeMargin, then the whole vector is multiplied by 2.4.
            Vector3 kick = alongUnity.sqrMagnitude > 1e-4f ? alongUnity.normalized : Random.onUnitSphere;
            kick.y = Mathf.Abs(kick.y) * ScrapeMargin;
            rb.linearVelocity = kick * 2.4f;
            rb.angularVelocity = Random.insideUnitSphere * 6f;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            go.AddComponent<SwingDebris>().stuff = SwingBreakable.Stuff.Metal;
            SwingReplay.Adopt(go);
            // Registered in _lantern for RestoreLantern and RepairAll, and in _dropped for
            // Runner's fall-out check.
            _lantern[lampIndex] = go;
            _dropped.Add(rb);
            SwingBulletMark.ClearNear(centre, 0.6f);
            SwingSfx.GlassTinkle(centre);
            SwingSfx.BulletImpact(centre, SwingSfx.Surface.SheetMetal, 0.8f);
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(centre, Vector3.down);
        }

        /// <summary>The loose pole a felled street lamp becomes, built from its own rest
        /// vertices as a strip; the quad where the strip's two halves meet is skipped.</summary>
        static SwingLooseLamp SpawnFaller(SwingStreetLamps.Lamp lamp, float nx, float nz, float speed)
        {
            // Needs the rest vertices and at least 4 pole vertices.
            if (_poleV0 == null || lamp.poleVN < 4) return null;
            Vector3 foot = lamp.baseSource / U;
            var v = new Vector3[lamp.poleVN];
            // Vertices are taken from the rest copy, relative to the foot, so the faller's pivot
            // is its foot.
            for (int j = 0; j < lamp.poleVN; j++) v[j] = _poleV0[lamp.poleV0 + j] - foot;
            var t = new List<int>(lamp.poleVN * 3);
            int mid = lamp.poleVN / 2;
            // The strip pairs vertices (j, j+1) with (j+2, j+3) as two triangles. With 8 vertices,
            // mid is 4 and j runs 0, 2, 4; j = 2 would join vertices 2 and 3 of the first half to
            // 4 and 5 of the second, so it is skipped, leaving quads at 0 and 4.
            for (int j = 0; j + 3 < lamp.poleVN; j += 2)
            {
                if (j == mid - 2) continue;
                t.Add(j); t.Add(j + 1); t.Add(j + 2);
                t.Add(j + 2); t.Add(j + 1); t.Add(j + 3);
            }
            var m = new Mesh { name = "FallenLamp" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Spawned with no extra parts, and no owner is set here.
            return SwingLooseLamp.Spawn(m, _poleMat, foot, LampLengthSource, PoleRadius, new Vector3(nx, 0f, nz), speed, null);
        }

        /// <summary>Relights a standing street lamp's shot-off lantern.</summary>
        public static void RestoreLantern(int i)
        {
            var lamps = SwingStreetLamps.Lamps;
            // A fallen lamp is not relit; only RepairAll stands it up.
            if (lamps == null || i < 0 || i >= lamps.Count || (_down != null && i < _down.Length && _down[i])) return;
            var lamp = lamps[i];
            // Bulb vertices go back to their rest copy, with a check that the lamp's range fits
            // the array.
            if (_bulbV != null && _bulbV0 != null && lamp.bulbV0 + lamp.bulbVN <= _bulbV.Length)
            {
                for (int v = lamp.bulbV0; v < lamp.bulbV0 + lamp.bulbVN; v++) _bulbV[v] = _bulbV0[v];
                _meshDirty = true;
                Runner.Ensure();
            }
            var bulbs = SwingStreetLamps.BulbsSource;
            // The light goes back only if a position was remembered, and the shot tally is cleared
            // as well.
            if (_bulbWas.TryGetValue(i, out var was) && lamp.bulbIndex >= 0 && lamp.bulbIndex < bulbs.Count)
                bulbs[lamp.bulbIndex] = was;
            _bulbWas.Remove(i);
            _shot.Remove(i);
            if (_lantern.TryGetValue(i, out var go))
            {
                // The debris goes to SwingPieces when it is set to stay, or is destroyed only
                // while SwingBystanders reports its position hidden; otherwise it stays in the
                // world. Either way it leaves _lantern but stays in _dropped for Runner's check.
                if (go != null && SwingPieces.Stay)
                    SwingPieces.Track(go);
                else if (go != null && SwingBystanders.HiddenFromView(go.transform.position * U))
                {
                    SwingBulletMark.ClearFor(go.transform);
                    UnityEngine.Object.Destroy(go);
                }
                _lantern.Remove(i);
            }
        }

        /// <summary>Stands every street lamp up again, relights every bulb and removes all
        /// fallers, lanterns and cut pieces; traffic lights stand too.</summary>
        public static void RepairAll()
        {
            var lamps = SwingStreetLamps.Lamps;
            if (_poleV != null && _poleV0 != null && _down != null)
            {
                // Only fallen lamps get their pole vertices back, and each one marks the collider
                // for re-cooking.
                for (int i = 0; i < _down.Length && i < lamps.Count; i++)
                {
                    if (!_down[i]) continue;
                    var lamp = lamps[i];
                    for (int v = lamp.poleV0; v < lamp.poleV0 + lamp.poleVN && v < _poleV.Length; v++) _poleV[v] = _poleV0[v];
                    _down[i] = false;
                    _colliderDirty = true;
                }
            }
            // All bulb vertices are copied from rest at once, which also restores shot-off
            // lanterns on standing lamps.
            if (_bulbV != null && _bulbV0 != null)
                System.Array.Copy(_bulbV0, _bulbV, Mathf.Min(_bulbV.Length, _bulbV0.Length));
            var bulbs = SwingStreetLamps.BulbsSource;
            // Every remembered light goes back, guarded by both index ranges.
            foreach (var kv in _bulbWas)
                if (kv.Key >= 0 && kv.Key < lamps.Count && lamps[kv.Key].bulbIndex >= 0 && lamps[kv.Key].bulbIndex < bulbs.Count)
                    bulbs[lamps[kv.Key].bulbIndex] = kv.Value;
            _bulbWas.Clear();
            _shot.Clear();
            foreach (var kv in _lantern)
            {
                if (kv.Value == null) continue;
                SwingBulletMark.ClearFor(kv.Value.transform);
                UnityEngine.Object.Destroy(kv.Value);
            }
            _lantern.Clear();
            // Street-lamp fallers are destroyed by their own record, before the general sweep
            // below.
            foreach (var kv in _faller)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            _faller.Clear();
            ClearCuts(LampCode);
            // Any remaining loose lamp without a post owner is destroyed too; post fallers (owner
            // >= 0) are kept.
            var outs = SwingLooseLamp.All;
            for (int r = outs.Count - 1; r >= 0; r--)
            {
                if (outs[r] == null) { outs.RemoveAt(r); continue; }
                if (outs[r].owner >= 0) continue;
                UnityEngine.Object.Destroy(outs[r].gameObject);
                outs.RemoveAt(r);
            }
            _meshDirty = true;
            Runner.Ensure();
            // Traffic lights are stood up last.
            SwingTrafficLights.StandAll();
        }

        /// <summary>Writes the changed meshes once a frame, re-cooks the pole collider a
        /// little later, and clears away dropped lanterns that fell out of the world.</summary>
        sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// The single instance, created when Ensure is first called.
            /// </summary>
            static Runner _self;
            /// <summary>
            /// Counts down the delay before re-cooking the collider.
            /// </summary>
            float _cook;
            const float FloorY = -200f;
            /// <summary>
            /// Next unscaled time at which the dropped lanterns are checked.
            /// </summary>
            float _floorAt;

            public static void Ensure()
            {
                if (_self) return;
                // Hidden, not saved, and kept across scene loads, so pending writes are still
                // applied after a load.
                var go = new GameObject("~SwingLampImpacts") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _self = go.AddComponent<Runner>();
            }

            void LateUpdate()
            {
                // Runs once per second of unscaled time.
                if (Time.unscaledTime >= _floorAt && _dropped.Count > 0)
                {
                    _floorAt = Time.unscaledTime + 1f;
                    for (int i = _dropped.Count - 1; i >= 0; i--)
                    {
                        var rb = _dropped[i];
                        if (rb == null) { _dropped.RemoveAt(i); continue; }
                        // A lantern is kept while it is above y = -200 and SwingBreakable doesn't
                        // report it lost.
                        if (rb.position.y >= FloorY && !SwingBreakable.Lost(rb)) continue;
                        _dropped.RemoveAt(i);
                        var go = rb.gameObject;
                        // Removes the matching lantern entry; the loop breaks straight after
                        // Remove, so the enumerator is never advanced over the changed dictionary.
                        foreach (var kv in _lantern)
                        {
                            if (kv.Value != go) continue;
                            _lantern.Remove(kv.Key);
                            break;
                        }
                        SwingBulletMark.ClearFor(go.transform);
                        SwingReplay.Ghost(go);
                        Destroy(go);
                    }
                }
                if (_meshDirty)
                {
                    _meshDirty = false;
                    if (_poleMesh && _poleV != null)
                    {
                        // Each vertex write is bracketed by NoteVerts calls before and after, for
                        // the replay.
                        SwingReplay.NoteVerts(_poleMesh, true);
                        _poleMesh.SetVertices(_poleV);
                        _poleMesh.RecalculateBounds();
                        SwingReplay.NoteVerts(_poleMesh, false);
                    }
                    if (_bulbMesh && _bulbV != null)
                    {
                        SwingReplay.NoteVerts(_bulbMesh, true);
                        _bulbMesh.SetVertices(_bulbV);
                        _bulbMesh.RecalculateBounds();
                        SwingReplay.NoteVerts(_bulbMesh, false);
                    }
                    // Every mesh write resets the delay to 0.45 s, so re-cooking waits until 0.45
                    // s after the latest write.
                    _cook = 0.45f;
                }
                if (!_colliderDirty) return;
                _cook -= Time.unscaledDeltaTime;
                if (_cook > 0f) return;
                _colliderDirty = false;
                if (_poleCollider && _poleMesh)
                {
                    _poleCollider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation
                                                 | MeshColliderCookingOptions.EnableMeshCleaning
                                                 | MeshColliderCookingOptions.WeldColocatedVertices
                                                 | MeshColliderCookingOptions.UseFastMidphase;
                    // Setting sharedMesh to null and then back makes the collider re-cook from the
                    // edited vertices.
                    _poleCollider.sharedMesh = null;
                    _poleCollider.sharedMesh = _poleMesh;
                }
            }
        }
    }
}
