/*
 * Builds a seeded park as one tree of meshes under a new root transform, and answers ground-height
 * and pond questions for walkers. Build first fixes the footprint from the caller's cell and
 * sidewalk sizes and clears the static state left by any earlier build. It then lays ground,
 * paths, pond and lawns, rasterises paths and lawns into a coarse height grid, and runs the
 * planning and building steps in a fixed order. Every query reads the statics that Build fills,
 * and most return defaults while _ready is false. SetNight and SetWet later re-tint every ground
 * material that NightGreen registered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Central Park: the grid cells GX0..GX1 by GZ0..GZ1 plus the sidewalk
    /// frame around them. It is built from ground, paths, lawns, a pond, a
    /// wall, trees and furniture. Every placement is seeded, so the
    /// same seed always plants the same park. The caller passes the exact park
    /// cell and surrounding sidewalk extents.
    /// </summary>
    public static partial class SwingCentralPark
    {
        /// <summary>
        /// Vertex positions in the meshes built here are divided by U before they are emitted.
        /// </summary>
        const float U = 6.76f;

        /// <summary>The park's grid cells, inclusive.</summary>
        public const int GX0 = -1, GX1 = 1, GZ0 = 2, GZ1 = 4;
        /// <summary>
        /// Tests against the inclusive 3 by 3 block of cells. For example, (0, 3) is inside and (2,
        /// 3) is outside.
        /// </summary>
        public static bool IsParkCell(int gx, int gz)
        {
            return gx >= GX0 && gx <= GX1 && gz >= GZ0 && gz <= GZ1;
        }

        // World-unit footprint equal to the park cells plus the caller's
        // sidewalk frame.
        static float _x0, _x1, _z0, _z1, _cx, _cz, _w, _d;
        /// <summary>
        /// Base ground height, taken from the sidewalk top. Lawn, path and water heights are
        /// offsets from it.
        /// </summary>
        static float _top;
        static bool _ready;
        /// <summary>
        /// Pond centre, base radius and water height, read by the pond queries. A radius of zero or
        /// less means no pond.
        /// </summary>
        static float _pondX, _pondZ, _pondR, _pondY;
        static float _night;
        /// <summary>
        /// Surface grid of SurfCell-sized cells, stored row-major with rows along z: 0 is bare
        /// ground, 1 is lawn and 2 is path.
        /// </summary>
        static byte[] _surf;
        static int _surfW, _surfH;
        const float SurfCell = 2f;
        /// <summary>
        /// Paths and lawns from the current build, kept so BuildSurfaceRaster can stamp them.
        /// </summary>
        static List<Path> _rasterPaths;
        static List<Lawn> _rasterLawns;
        /// <summary>
        /// Last wetness in 0..1, kept so SetNight can combine wetness with the night tint.
        /// </summary>
        static float _wet;

        const float PierTop = 9.2f;
        const float LampPostH = 17f;
        const float LampPostR = 0.75f;
        const float LampPostTopR = 0.55f;
        const float LampGlobeY = 18.2f;
        const float LampGlobeR = 1.7f;

        static Mesh _headLit, _headDark;
        static Vector3[] _headRest, _headLitV, _headDarkV;
        static int[] _headV0;
        static UnityEngine.Bounds _headBounds;
        static bool _headDirty;
        static int[] _headTris;
        static Material _headDarkMat;
        static bool[] _headFelled;

        static Mesh _postMesh;
        static MeshCollider _postCol;
        static Material _postMat;
        static Vector3[] _postRest, _postLive;
        static int[] _postTris, _postV0;
        static Vector3[] _postFoot;
        static bool[] _postFelled;
        static int _postsStanding;

        const float UvTileSource = 54f;
        static Texture2D _grass, _mown, _gravel;
        const int TexSize = 128;
        static Texture2D _pond;

        static Material _mStone, _mPave, _mTimber, _mPaint, _mRoof, _mColour,
            _mGlow, _mFall, _mRubber, _mIron, _mPath;
        static Texture2D _fallTex;

        const float Rp = 64f;
        const float TerHalf = 80f;
        const float TerH = 8f;
        const float TerDeep = 54f;
        const float NorthRun = 14f;
        const float SouthRun = 16f;
        const float NorthHalf = 26f;
        const float SouthHalf = 22f;
        static bool _terOK, _spur;
        static float _ox, _oz, _zN, _zS, _shore, _spurZ0;
        static bool _playOK, _caroOK;
        static Vector2 _play, _caro;
        static int _playSide;
        const float PlayHX = 56f;
        const float PlayHZ = 40f;
        const float CaroR = 34f;
        const float CaroApron = 50f;
        const float CaroDeckY = 2.4f;
        const float GateHalf = 15f;
        const float ApronIn = 20f;
        static float _cellX, _cellZ;

        static Kit _kStone, _kPave, _kTimber, _kPaint, _kRoof, _kColour, _kIron,
            _kRubber, _kSolid, _kWater, _kFall, _kGravel;
        static Kit[] _kGlow;
        static Transform _jet, _caroSpin, _horsesA, _horsesB;
        static Renderer _caroBulbs;
        static Transform _boatsA, _boatsB;
        static Kit _kHedge;
        static Material _mHedge;

        const float TrunkCell = 40f;
        static List<Vector3> _willowV, _blossomV, _beechV;
        static List<int> _willowI, _blossomI, _beechI;

        const float MapCell = 2f;
        const float MapEnc = 0.4f;
        static int _mapW, _mapH;
        static float[] _mapTint, _mapWear;
        static byte[] _mapKind;
        static Texture2D _mapTex;
        static Material _turfMat, _lawnMat;
        static Shader _surfShader;
        const float TurfLift = 0.35f;
        const float TurfCell = 8f;
        static Texture2D _schist;
        static UnitMesh _unitIco;
        public const float WornGrassUnworn = 0.4f;
        static float _snX0, _snX1, _snZ0, _snZ1;
        static byte[] _knollR;
        static int _knollW, _knollH;
        const float KnollCell = 4f;
        const float KnollQ = 0.1f;

        public static Transform Root { get; private set; }

        /// <summary>True when the point lies inside the park's footprint.</summary>
        public static bool IsParkWorld(float x, float z)
        {
            // The footprint includes the sidewalk frame, and the edges count as inside.
            return _ready && x >= _x0 && x <= _x1 && z >= _z0 && z <= _z1;
        }

        public static float SurfaceTop { get { return _top; } }

        public static float SurfaceHeightAt(float x, float z)
        {
            // Before any Build the footprint is unset, so every point reports the base height.
            if (!_ready) return _top;
            float pr;
            // Pads first: a pad's surface overrides the raster grade.
            if (_pads.Count > 0 && PadAt(x, z, out pr)) return pr;
            if (_surf != null)
            {
                // For example, a point 5 units east of _x0 falls in column 2 (5 / 2 truncated).
                int ix = (int)((x - _x0) / SurfCell);
                int iz = (int)((z - _z0) / SurfCell);
                if (ix >= 0 && iz >= 0 && ix < _surfW && iz < _surfH)
                {
                    // Points off the grid, or any point when no grid exists, fall through to the
                    // base height.
                    byte c = _surf[iz * _surfW + ix];
                    if (c == 0 && _knollR != null)
                        return _top + KnollFast(x, z);
                    // Code 2 gives +1.6 and code 1 gives +1, the same offsets Build uses for path
                    // and lawn heights. Code 0 takes the knoll height where knoll data exists.
                    return _top + (c == 2 ? 1.6f : c == 1 ? 1f : 0f);
                }
            }
            return _top;
        }

        internal static bool HasPond { get { return _ready && _pondR > 0f; } }

        /// <summary>A point inside the pond: u picks the bearing (0..1),
        /// v the distance out from the centre (0..1).</summary>
        internal static Vector2 PondPoint(float u, float v)
        {
            // Taking the square root of v spreads points evenly by area rather than bunching them
            // at the centre. The 0.7 factor keeps them inside the rim: v = 0.25 lands 0.35 of the
            // rim radius out on that bearing.
            float a = u * Mathf.PI * 2f;
            float rr = PondRadius(_pondR, a) * Mathf.Sqrt(v) * 0.7f;
            // The x offset is stretched by 1.55 to match the squashed outline that IsInPond tests.
            return new Vector2(_pondX + Mathf.Cos(a) * rr * 1.55f,
                               _pondZ + Mathf.Sin(a) * rr);
        }

        static void BuildSurfaceRaster()
        {
            // One extra column and row cover the partial cell at the far edge. For example, a
            // 220-unit width gives ceil(110) + 1 = 111 columns.
            _surfW = Mathf.CeilToInt(_w / SurfCell) + 1;
            _surfH = Mathf.CeilToInt(_d / SurfCell) + 1;
            _surf = new byte[_surfW * _surfH];
            // Lawns are stamped first so the path pass can overwrite them, which makes path height
            // win where the two overlap.
            if (_rasterLawns != null) foreach (Lawn lw in _rasterLawns)
            {
                // The scan box reaches 1.5 times each half-size, giving room for the lawn's R to
                // bulge past 1 before the shape test below.
                float ex = lw.w * 0.5f * 1.5f, ez = lw.d * 0.5f * 1.5f;
                int i0 = Mathf.Max(0, (int)((lw.x - ex - _x0) / SurfCell));
                int i1 = Mathf.Min(_surfW - 1, (int)((lw.x + ex - _x0) / SurfCell));
                int j0 = Mathf.Max(0, (int)((lw.z - ez - _z0) / SurfCell));
                int j1 = Mathf.Min(_surfH - 1, (int)((lw.z + ez - _z0) / SurfCell));
                for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++)
                {
                    float x = _x0 + (i + 0.5f) * SurfCell;
                    float z = _z0 + (j + 0.5f) * SurfCell;
                    float hx = (x - lw.x) / (lw.w * 0.5f), hz = (z - lw.z) / (lw.d * 0.5f);
                    // Offsets are normalised by the half-sizes, so a cell is lawn when its
                    // unit-space distance is within the lawn's R at that bearing.
                    if (Mathf.Sqrt(hx * hx + hz * hz) > lw.R(Mathf.Atan2(hz, hx))) continue;
                    // Cells over a subway opening stay 0, which leaves ground height there.
                    if (NearOpening(x, z, 0f)) continue;
                    _surf[j * _surfW + i] = 1;
                }
            }
            if (_rasterPaths != null) foreach (Path path in _rasterPaths)
            {
                float half = path.width * 0.5f, rr = half;
                // rc is the neighbourhood reach in cells. For example, a 17-wide path has half
                // 8.5, so rc = 5 and each sample scans 11 by 11 cells.
                int rc = Mathf.CeilToInt(rr / SurfCell);
                for (int s = 0; s + 1 < path.pts.Count; s++)
                {
                    Vector2 a = path.pts[s], b = path.pts[s + 1];
                    // Segments whose box touches an opening are left out, the same test BuildPaths
                    // uses to drop their ribbon triangles.
                    if (SegmentOverOpening(a, b, half)) continue;
                    float leg = Vector2.Distance(a, b);
                    // Samples are spaced at most one cell apart, so the stamped discs overlap
                    // without gaps.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(leg / SurfCell));
                    for (int n = 0; n <= steps; n++)
                    {
                        Vector2 p = Vector2.Lerp(a, b, n / (float)steps);
                        int cx = (int)((p.x - _x0) / SurfCell);
                        int cz = (int)((p.y - _z0) / SurfCell);
                        for (int oz = -rc; oz <= rc; oz++) for (int ox = -rc; ox <= rc; ox++)
                        {
                            int i = cx + ox, j = cz + oz;
                            if (i < 0 || j < 0 || i >= _surfW || j >= _surfH) continue;
                            float px = _x0 + (i + 0.5f) * SurfCell, pz = _z0 + (j + 0.5f) * SurfCell;
                            // Only cell centres within half the path width of the sample become
                            // path.
                            if ((px - p.x) * (px - p.x) + (pz - p.y) * (pz - p.y) <= rr * rr)
                                _surf[j * _surfW + i] = 2;
                        }
                    }
                }
            }
        }
        public static float PondWaterY { get { return _pondY; } }

        // The pond's outline, for pushing walkers off the water. It is the
        // same squashed shape the pond is built from.
        public static bool IsInPond(float x, float z)
        {
            // Before Build, or with no pond, nothing is water.
            if (!_ready || _pondR <= 0f) return false;
            // Dividing dx by 1.55 undoes the pond's east-west stretch, so the wobbly radius can be
            // compared as if the outline were round.
            float dx = (x - _pondX) / 1.55f, dz = z - _pondZ;
            return Mathf.Sqrt(dx * dx + dz * dz) <
                   PondRadius(_pondR, Mathf.Atan2(dz, dx));
        }
        /// <summary>
        /// Returns a point 14 units past the rim, in squashed space, on the walker's bearing from
        /// the centre.
        /// </summary>
        public static Vector2 PondEscape(float x, float z)
        {
            float a = (x - _pondX) / 1.55f, b = z - _pondZ;
            // At the exact centre there is no bearing, so bearing 0 (due east) is used.
            float ang = Mathf.Sqrt(a * a + b * b) < 1e-4f ? 0f : Mathf.Atan2(b, a);
            float r = PondRadius(_pondR, ang) + 14f;
            return new Vector2(_pondX + Mathf.Cos(ang) * r * 1.55f,
                               _pondZ + Mathf.Sin(ang) * r);
        }
        /// <summary>
        /// Returns the footprint. Before any Build all four values are the static defaults of zero.
        /// </summary>
        public static void Bounds(out float x0, out float x1, out float z0, out float z1)
        {
            x0 = _x0; x1 = _x1; z0 = _z0; z1 = _z1;
        }

        /// <summary>
        /// The footprint spans from the western cell times the cell size to the eastern one, plus
        /// half a sidewalk each side. With 100-unit cells and a 20-unit sidewalk, x runs from -110
        /// to 110. The steps below run in dependency order: openings feed the path and raster
        /// clipping, the raster needs the stored paths and lawns, and the later planning reads the
        /// raster. rng is passed by ref through paths, pond, lawns, trees and furniture, so
        /// reordering those calls changes the park a given seed produces.
        /// </summary>
        public static void Build(
            Transform parent,
            int seed,
            float cellXSource,
            float cellZSource,
            float sidewalkXSource,
            float sidewalkZSource,
            float sidewalkTopSource,
            List<Mesh> ownedMeshes)
        {
            _x0 = GX0 * cellXSource - sidewalkXSource * 0.5f;
            _x1 = GX1 * cellXSource + sidewalkXSource * 0.5f;
            _z0 = GZ0 * cellZSource - sidewalkZSource * 0.5f;
            _z1 = GZ1 * cellZSource + sidewalkZSource * 0.5f;
            _cx = (_x0 + _x1) * 0.5f;
            _cz = (_z0 + _z1) * 0.5f;
            _w = _x1 - _x0;
            _d = _z1 - _z0;
            _top = sidewalkTopSource;
            // _ready is set before building so the queries answer with the new footprint while the
            // later steps run.
            _ready = true;
            SwingWalkBlockers.Clear(4);
            SwingAlleyCourse.PlanParkLeg(_x0, _x1, _z0, _z1, _top,
                cellXSource, sidewalkXSource);
            // Openings must be collected before paths and lawns are laid, because both are clipped
            // against them.
            CollectOpenings();
            _nightGreens.Clear();
            _cellX = cellXSource;
            _cellZ = cellZSource;
            // Every static list and reference from an earlier build is cleared here, so a rebuild
            // starts from empty state.
            ResetBuilt();
            ResetGround();
            _sites.Clear();
            _clumpShrubs.Clear();
            _planterBalls.Clear();
            _jet = null; _horsesB = null; _horsesA = null; _caroSpin = null;
            _caroBulbs = null; _boatsB = null; _boatsA = null;
            _rasterPaths = null; _rasterLawns = null; _surf = null;
            _mPath = null;
            _mIron = null;

            GameObject rootObject = new GameObject("CentralPark");
            Transform root = rootObject.transform;
            Root = root;
            root.SetParent(parent, false);

            // Two independent streams come from one seed. Draws made on citeRng (knolls, trees,
            // furniture, developed pieces) do not shift the values that the main rng gives the
            // layout.
            SwingSeededRng rng = new SwingSeededRng((uint)(seed ^ 0x43706172));
            SwingSeededRng citeRng = new SwingSeededRng((uint)(seed ^ 0x50415243));

            // World heights. The lawn is a working surface, the path lifts
            // above it, and the pond floor keeps a small water body.
            float lawnY = _top + 1.0f;
            // These offsets of 1 and 1.6 match the heights SurfaceHeightAt returns for raster
            // codes 1 and 2.
            float pathY = _top + 1.6f;
            float waterY = _top + 2.2f;

            Material grass = NightGreen(
                Textured(Mat("ParkGround", 0x4F7A3D, 1f, 0f), GrassTexture()),
                0x4F7A3D, 1f);
            // Without slab pieces one box covers the park; otherwise the
            // ground is laid piece by piece.
            List<SwingSubway.Rect2> groundPieces = SwingSubway.SlabPieces(_cx, _cz, _w, _d);
            // The ground box is _top tall and centred at _top * 0.5, so it fills from y = 0 up to
            // the surface.
            if (groundPieces == null)
                Box(root, "ParkGround", _cx, _top * 0.5f, _cz,
                    _w, _top, _d, grass, true, true);
            else
                for (int g = 0; g < groundPieces.Count; g++)
                {
                    SwingSubway.Rect2 piece = groundPieces[g];
                    Box(root, "ParkGround_" + g,
                        (piece.x0 + piece.x1) * 0.5f, _top * 0.5f,
                        (piece.z0 + piece.z1) * 0.5f,
                        piece.x1 - piece.x0, _top, piece.z1 - piece.z0,
                        grass, true, true);
                }

            List<Vector2> allPts;
            float mallX, mallZ0, mallZ1;
            List<Path> paths;
            // BuildPaths also stores its paths in _rasterPaths for the raster step.
            BuildPaths(root, ref rng, pathY, ownedMeshes,
                out allPts, out mallX, out mallZ0, out mallZ1, out paths);

            float pondX, pondZ, pondR;
            BuildPond(root, ref rng, waterY, ownedMeshes,
                out pondX, out pondZ, out pondR);

            List<Lawn> lawns = BuildLawns(root, lawnY, ref rng, ownedMeshes);
            // The raster must come after both paths and lawns. _rasterLawns was nulled above, so
            // lawns are only stamped if they were set during this build.
            BuildSurfaceRaster();
            PlanKeepOuts();
            PlanSites();
            PlanKnolls(ref citeRng);
            PlanAfterKnolls();
            BuildWall(root, ownedMeshes);
            BuildTrees(root, ref rng, allPts, lawns,
                pondX, pondZ, pondR, mallX, mallZ0, mallZ1,
                ownedMeshes, ref citeRng);
            BuildFurniture(root, ref rng, paths, pondX, pondZ, pondR,
                ownedMeshes, ref citeRng);
            BuildStationApron(root, pathY, ownedMeshes);
            BuildDeveloped(root, ref citeRng, ownedMeshes);
            // With a time-of-day object present, its current lamp-night value and park settings
            // apply. Otherwise the stored values are reapplied, so the newly registered materials
            // still pick up the current tint.
            SwingTimeOfDay lamps = UnityEngine.Object.FindAnyObjectByType<SwingTimeOfDay>();
            if (lamps)
            {
                SetNight(SwingTimeOfDay.LampNight, lamps.parkNightDim, lamps.parkNightDesaturate);
            }
            else
            {
                SetNight(_night, _nightDim, _nightDesat);
            }
        }

        /// <summary>
        /// Keeps only the subway holes that overlap the footprint. The strict comparisons drop
        /// holes that merely touch an edge.
        /// </summary>
        static void CollectOpenings()
        {
            _openings.Clear();
            System.Collections.Generic.IReadOnlyList<SwingSubway.Rect2> all =
                SwingSubway.Holes;
            for (int i = 0; i < all.Count; i++)
            {
                SwingSubway.Rect2 r = all[i];
                if (r.x1 <= _x0 || r.x0 >= _x1 ||
                    r.z1 <= _z0 || r.z0 >= _z1) continue;
                _openings.Add(r);
            }
        }

        /// <summary>
        /// Tests the point against each opening grown by pad on every side, with strict bounds.
        /// </summary>
        static bool NearOpening(float x, float z, float pad)
        {
            for (int i = 0; i < _openings.Count; i++)
            {
                SwingSubway.Rect2 r = _openings[i];
                if (x > r.x0 - pad && x < r.x1 + pad && z > r.z0 - pad && z < r.z1 + pad)
                    return true;
            }
            return false;
        }

        static bool SegmentOverOpening(Vector2 a, Vector2 b, float halfWidth)
        {
            if (_openings.Count == 0) return false;
            // This is a box test: the segment's bounds, grown by halfWidth, are checked against
            // each opening. A diagonal segment counts as over an opening whenever its box overlaps
            // one, even if the strip itself misses it.
            float l = Mathf.Min(a.x, b.x) - halfWidth;
            float rr = Mathf.Max(a.x, b.x) + halfWidth;
            float near = Mathf.Min(a.y, b.y) - halfWidth;
            float far = Mathf.Max(a.y, b.y) + halfWidth;
            for (int i = 0; i < _openings.Count; i++)
            {
                SwingSubway.Rect2 r = _openings[i];
                if (r.x1 > l && r.x0 < rr && r.z1 > near && r.z0 < far) return true;
            }
            return false;
        }

        /// <summary>
        /// A gravel apron ringing each subway opening inside the park, laid
        /// just under the path level and clipped to the park. The opening
        /// itself stays open.
        /// </summary>
        static void BuildStationApron(Transform root, float pathY, List<Mesh> owned)
        {
            if (_openings.Count == 0) return;
            // The apron sits just below path height, so paths crossing it draw on top.
            float y = pathY - 0.015f;
            List<Vector3> V = new List<Vector3>();
            List<int> I = new List<int>();
            // Each quad is clipped to the footprint, and quads under 0.01 units on either side are
            // skipped.
            void Quad(float x0, float x1, float z0, float z1)
            {
                x0 = Mathf.Max(x0, _x0); x1 = Mathf.Min(x1, _x1);
                z0 = Mathf.Max(z0, _z0); z1 = Mathf.Min(z1, _z1);
                if (x1 - x0 < 0.01f || z1 - z0 < 0.01f) return;
                int b = V.Count;
                V.Add(new Vector3(x0, y, z0) / U);
                V.Add(new Vector3(x1, y, z0) / U);
                V.Add(new Vector3(x0, y, z1) / U);
                V.Add(new Vector3(x1, y, z1) / U);
                I.Add(b); I.Add(b + 2); I.Add(b + 1);
                I.Add(b + 1); I.Add(b + 2); I.Add(b + 3);
            }
            for (int i = 0; i < _openings.Count; i++)
            {
                SwingSubway.Rect2 r = _openings[i];
                // The ring is 26 units wide. For an opening spanning x 100..120 and z 200..230,
                // the apron covers x 74..146 and z 174..256.
                float ax = r.x0 - 26f;
                float bx = r.x1 + 26f;
                float az = r.z0 - 26f;
                float cz = r.z1 + 26f;
                // The north and south strips run the full ring width, while the east and west
                // strips span only the opening's z range, so the corners are not laid twice.
                Quad(ax, bx, az, r.z0);
                Quad(ax, bx, r.z1, cz);
                Quad(ax, r.x0, r.z0, r.z1);
                Quad(r.x1, bx, r.z0, r.z1);
            }
            EmitMesh(root, "ParkStationApron", V, I,
                Textured(Mat("ParkApron", 0xB8AA91, 0.98f, 0f), GravelTexture()),
                owned, false, false);
            Debug.Log("[SWING] park · " + _openings.Count +
                " subway opening(s) inside the park · " +
                "ground punched, paths clipped, apron laid");
        }

        /// <summary>Registers a ground material for the night and wet tint
        /// and returns it.</summary>
        static Material NightGreen(Material m, int dayRgb, float strength)
        {
            // A null material is passed back unregistered.
            if (m)
            {
                _nightGreens.Add(new NightSurface
                {
                    m = m,
                    day = Rgb(dayRgb),
                    k = strength
                });
            }
            return m;
        }

        /// <summary>
        /// Wet darkens the tinted ground down to 0.72 of its night colour
        /// and raises its gloss up to 0.5.
        /// </summary>
        public static void SetWet(float wet)
        {
            // Changes under 0.01 are ignored, which avoids re-tinting every material for tiny
            // steps.
            if (Mathf.Abs(wet - _wet) < 0.01f) return;
            _wet = Mathf.Clamp01(wet);
            SetNight(_night, _nightDim, _nightDesat);
        }

        public static void SetNight(float night, float dim, float desaturate)
        {
            _night = Mathf.Clamp01(night);
            _nightDim = Mathf.Clamp01(dim);
            _nightDesat = Mathf.Clamp01(desaturate);
            // Each registered material is recomputed from its stored day colour rather than its
            // current colour, so repeated calls do not compound.
            for (int i = 0; i < _nightGreens.Count; i++)
            {
                NightSurface surface = _nightGreens[i];
                if (!surface.m) continue;
                // Local strength × overall amount, Rec-709 luma, then dim.
                float s = _night * surface.k;
                // For example, with night 1, strength 1, dim 0.3 and desaturate 0.5, the colour
                // sits halfway to its grey and is then scaled by 0.7 when dry, or by 0.7 × 0.72
                // when fully wet.
                Color day = surface.day;
                float grey = day.r * 0.2126f +
                    day.g * 0.7152f + day.b * 0.0722f;
                Color color = Color.Lerp(day,
                    new Color(grey, grey, grey), _nightDesat * s);
                float multiplier = Mathf.Lerp(1f, 1f - _nightDim, s) *
                    Mathf.Lerp(1f, 0.72f, _wet);
                color = new Color(color.r * multiplier,
                    color.g * multiplier, color.b * multiplier, 1f);
                // Each property is set only if the shader has it, so the same code covers shaders
                // that use either _Color or _BaseColor.
                if (surface.m.HasProperty("_Glossiness"))
                    surface.m.SetFloat("_Glossiness", 0.5f * _wet);
                if (surface.m.HasProperty("_Color"))
                    surface.m.SetColor("_Color", color);
                if (surface.m.HasProperty("_BaseColor"))
                    surface.m.SetColor("_BaseColor", color);
            }
        }

        static void BuildPaths(
            Transform root,
            ref SwingSeededRng rng,
            float pathY,
            List<Mesh> ownedMeshes,
            out List<Vector2> allPts,
            out float mallX, out float mallZ0, out float mallZ1,
            out List<Path> outPaths)
        {
            List<Path> ps = new List<Path>();
            // The loop: a closed drive around the park.
            ps.Add(SampledPath("loop", t =>
            {
                // The loop is an ellipse with radii of 0.33 of the width and 0.41 of the depth,
                // wobbled by small third and second harmonics.
                float a = t * Mathf.PI * 2f;
                return new Vector2(
                    _cx + _w * 0.33f * Mathf.Sin(a) * (1f + 0.11f * Mathf.Sin(3f * a + 0.7f)),
                    _cz + _d * 0.41f * Mathf.Cos(a) * (1f + 0.05f * Mathf.Cos(2f * a)));
            }, 96, SouthHalf));

            // The Mall: one wide straight walk south of the park's centre.
            mallZ0 = _cz - _d * 0.30f; mallZ1 = _cz - _d * 0.04f;
            // The Mall runs north along x = centre minus 0.1 width, from 0.30 to 0.04 of the depth
            // south of centre.
            mallX = _cx - _w * 0.1f;
            float mx = mallX, mz0 = mallZ0, mz1 = mallZ1;
            ps.Add(SampledPath("mall", t => new Vector2(mx, Mathf.Lerp(mz0, mz1, t)), 24, 34f));

            // Three cross walks spanning the park's width, each bowed by
            // its own offset.
            float[][] spurs = { new float[] { -0.34f, NorthHalf }, new float[] { -0.02f, -30f }, new float[] { 0.30f, SouthHalf } };
            // Each spur holds a z offset as a fraction of depth and a bow amount. The cross walk
            // runs from 18 units inside the west edge to 18 inside the east edge, bowed by sin(πt)
            // times that amount; the negative -30 bows the middle walk the other way.
            for (int i = 0; i < spurs.Length; i++)
            {
                float sx = spurs[i][0], sb = spurs[i][1];
                ps.Add(SampledPath("cross", t =>
                    new Vector2(_x0 + 18f + (_w - 36f) * t,
                        _cz + _d * sx + Mathf.Sin(Mathf.PI * t) * sb), 28, 17f));
            }
            // Meander foot paths (the ramble).
            for (int i = 0; i < 5; i++)
            {
                // Each foot path draws four values in a fixed order (s0, s1, s2, then the
                // direction sign), so later consumers of rng depend on this count.
                float s0 = rng.Next01(), s1 = rng.Next01(), s2 = rng.Next01();
                float amp = _w * (0.14f + s2 * 0.13f);
                // Foot paths start at least 120 units inside the north and south edges and run 220
                // to 740 units in either z direction.
                float zA = _z0 + 120f + s0 * (_d - 240f);
                float zB = zA + (220f + s1 * 520f) * (rng.Next01() < 0.5f ? -1f : 1f);
                ps.Add(SampledPath("foot", t =>
                    new Vector2(_cx + Mathf.Sin(t * Mathf.PI * (1.1f + s1) + s0 * 6f) * amp
                        + (s2 - 0.5f) * _w * 0.16f, zA + (zB - zA) * t), 22, 12f));
            }
            // Bend every path clear of the water, keeping its width, so the
            // walks frame the pond instead of running through it.
            foreach (Path path in ps) DetourPond(path.pts, path.width * 0.5f);
            // Sidewalk ribbons.
            List<Vector3> W = new List<Vector3>();
            List<int> I = new List<int>();
            foreach (Path path in ps)
            {
                // Every path's points get two vertices each. Because of this, the triangle indices
                // b0 + k * 2 stay valid even when segments are skipped.
                int b0 = W.Count;
                int n = path.pts.Count;
                float rr = path.width * 0.5f;
                for (int k = 0; k < n; k++)
                {
                    Vector2 p = path.pts[k];
                    // The tangent is a central difference, and the end points fall back to
                    // one-sided differences.
                    Vector2 prev = path.pts[Mathf.Max(0, k - 1)], next = path.pts[Mathf.Min(n - 1, k + 1)];
                    Vector2 t = next - prev; float tl = t.magnitude;
                    // Repeated points give no tangent, so +x is used in their place.
                    t = tl < 1e-5f ? Vector2.right : t / tl;
                    // Left normal in x/z.
                    W.Add(new Vector3(p.x + t.y * rr, pathY, p.y - t.x * rr) / U);
                    W.Add(new Vector3(p.x - t.y * rr, pathY, p.y + t.x * rr) / U);
                }
                for (int k = 0; k < n - 1; k++)
                {
                    // Segments over an opening get no triangles, which leaves a gap in the ribbon.
                    // Their vertices are still emitted.
                    if (SegmentOverOpening(path.pts[k], path.pts[k + 1], rr)) continue;
                    int b = b0 + k * 2;
                    I.Add(b); I.Add(b + 1); I.Add(b + 2); I.Add(b + 1); I.Add(b + 3); I.Add(b + 2);
                }
            }
            // Gravel paths.
            _mPath = Textured(Mat("ParkPath", 0xB8AA91, 0.98f, 0f), GravelTexture());
            EmitMesh(root, "ParkPaths", W, I, _mPath, ownedMeshes, false, true);

            // The list is shared as-is with the raster, the callers and ParkPaths, not copied.
            _rasterPaths = ps;
            allPts = new List<Vector2>(); foreach (Path path in ps) allPts.AddRange(path.pts);
            outPaths = ps;
            // ParkPaths holds every path except the foot paths.
            ParkPaths = new List<List<Vector2>>();
            foreach (Path path in ps) if (path.tag != "foot") ParkPaths.Add(path.pts);
        }

        /// <summary>
        /// The radius is wobbled by two sine terms, so it stays between 0.55 and 1.45 times r. At
        /// bearing 0 it is r × (1 + 0.30·sin 0.6 + 0.15·sin(-1.2)), about 1.03 r.
        /// </summary>
        static float PondRadius(float r, float a)
        {
            return r * (1f + 0.30f * Mathf.Sin(a * 2f + 0.6f)
                + 0.15f * Mathf.Sin(a * 3f - 1.2f));
        }

        /// <summary>
        /// The pond sits 0.19 of the width east and 0.13 of the depth north of the centre, with a
        /// base radius of 0.14 of the shorter side.
        /// </summary>
        static void PondPlace(out float x, out float z, out float r)
        {
            x = _cx + _w * 0.19f; z = _cz + _d * 0.13f;
            r = Mathf.Min(_w, _d) * 0.14f;
        }

        /// <summary>Bend the polyline around the pond. Every wet run gets
        /// an arc over its DETOUR CHORD — the whole span between the two
        /// dry points — not per vertex. Width is untouched; only the
        /// centre line moves.</summary>
        static void DetourPond(List<Vector2> pts, float halfWidth)
        {
            // DetourPond recomputes the pond's placement rather than reading the stored pond
            // fields, so it matches PondPlace.
            float pr; float pz; float px; PondPlace(out px, out pz, out pr);
            // The clearance adds the path's half width, so the ribbon's edge stays off the water.
            // For example, half width 8.5 gives 21.3.
            float clear = 4.8f + halfWidth + 8f;
            float Keep(float a)
            {
                // Dividing by the squashed direction length turns a world clearance into squashed
                // units: along x it adds clear / 1.55, and along z it adds the full clear.
                float ca = 1.55f * Mathf.Cos(a), sa = Mathf.Sin(a);
                return PondRadius(pr, a) + clear / Mathf.Sqrt(ca * ca + sa * sa);
            }
            float Bearing(Vector2 q) { return Mathf.Atan2(q.y - pz, (q.x - px) / 1.55f); }
            bool Wet(Vector2 q)
            {
                float dx = (q.x - px) / 1.55f, dz = q.y - pz;
                return Mathf.Sqrt(dx * dx + dz * dz) < Keep(Mathf.Atan2(dz, dx));
            }
            int n0 = pts.Count;
            List<Vector2> out0 = new List<Vector2>(n0 + 48);
            bool touched = false;
            int i = 0;
            while (i < n0)
            {
                // Dry points are copied through. A wet point starts a run that is extended to its
                // last consecutive wet point.
                if (!Wet(pts[i])) { out0.Add(pts[i]); i++; continue; }
                int j = i;
                while (j + 1 < n0 && Wet(pts[j + 1])) j++;
                // A wet run at the very start or end of the polyline has no dry point on one side,
                // so it is dropped without an arc.
                touched = true;
                if (i > 0 && j < n0 - 1)
                {
                    float a0 = Bearing(pts[i - 1]);
                    float a1 = Bearing(pts[j + 1]);
                    // DeltaAngle takes the shorter way round, so the arc goes from the bearing
                    // before the run to the bearing after it across at most half the pond.
                    float da = Mathf.DeltaAngle(a0 * Mathf.Rad2Deg, a1 * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                    float arc = Mathf.Abs(da) * Keep(a0);
                    // Arc points are roughly 18 / 1.3 units apart, with at least 2 segments. For
                    // example, a 100-unit arc gives ceil(7.2) = 8 segments, or 9 points.
                    int seg = Mathf.Max(2, Mathf.CeilToInt(arc * 1.3f / 18f));
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = a0 + da * s / seg;
                        float rr = Keep(a);
                        out0.Add(new Vector2(px + Mathf.Cos(a) * rr * 1.55f, pz + Mathf.Sin(a) * rr));
                    }
                }
                i = j + 1;
            }
            // When no point was wet, the original list is left untouched.
            if (!touched) return;
            pts.Clear(); pts.AddRange(out0);
        }

        public static Material PondWater { get; private set; }

        public static float PondWaterAboveTop { get { return 0.32544377f; } }
    }
}
